/*
 * Builds a new stage with one room removed and leaves the input's collections untouched. The
 * returned stage gets new lists and cloned cell arrays. The grid slot that held the room becomes
 * 0, and higher room numbers drop by one. Objects in the removed room are dropped, while the exit
 * door and player start move to room 1.
 */
using KingsValley.Core.Rooms;

namespace KingsValley.Core.Stages;

public static class StageEditing
{
    /// <summary>
    /// Removes a physical room and renumbers every stored room or stage reference.
    /// </summary>
    public static StageDefinition RemoveRoom(StageDefinition stage, int room)
    {
        // Refusing to delete the last room guarantees that room 1 still exists, which KeepOrFirst
        // relies on.
        if (stage.Rooms.Count <= 1)
            throw new InvalidOperationException("A level needs at least one room.");
        // Rooms are numbered from 1, so both 0 and Count + 1 throw.
        if (room is < 1 || room > stage.Rooms.Count)
            throw new ArgumentOutOfRangeException(nameof(room));

        // Removing room 2 of 4 maps 1→1, 3→2 and 4→3; Kept filters out room 2 itself before Shift
        // is applied.
        int Shift(int id) => id > room ? id - 1 : id;
        bool Kept(int id) => id != room;
        StagePoint ShiftPoint(StagePoint point) => point with { Room = Shift(point.Room) };
        // The exit door and player start cannot be dropped, so when they sat in the removed room
        // they move to room 1 with their X and Y unchanged.
        StagePoint KeepOrFirst(StagePoint point) => Kept(point.Room) ? ShiftPoint(point) : point with { Room = 1 };

        int[,] grid = new int[8, 8];
        for (int row = 0; row < 8; row++)
            for (int column = 0; column < 8; column++)
                grid[row, column] = stage.RoomGrid[row, column] == room ? 0 : Shift(stage.RoomGrid[row, column]);

        // The Select index counts only the rooms that pass the filter, so Index comes out as 1 to
        // Count - 1 with no gap.
        List<RoomDefinition> rooms = stage.Rooms
            .Where((_, index) => index + 1 != room)
            .Select((RoomDefinition definition, int index) => new RoomDefinition
            {
                Index = index + 1,
                Cells = (TerrainKind[])definition.Cells.Clone()
            }).ToList();

        return new StageDefinition
        {
            Number = stage.Number,
            SourcePyramid = stage.Pyramid,
            SourceMusicIndex = stage.MusicIndex,
            RoomGrid = grid,
            Rooms = rooms,
            Ladders = stage.Ladders.Where(l => Kept(l.Room)).Select(l => l with { Room = Shift(l.Room) }).ToList(),
            GoldenLadders = stage.GoldenLadders.Where(l => Kept(l.Room)).Select(l => l with { Room = Shift(l.Room) }).ToList(),
            Items = stage.Items.Where(i => Kept(i.Position.Room)).Select(i => i with { Position = ShiftPoint(i.Position) }).ToList(),
            SoulStones = stage.SoulStones.Where(s => Kept(s.Room)).Select(ShiftPoint).ToList(),
            Coffins = stage.Coffins.Where(c => Kept(c.Position.Room)).Select(c => c with { Position = ShiftPoint(c.Position) }).ToList(),
            Mechanisms = stage.Mechanisms.Where(m => Kept(m.Position.Room)).Select(m => m with { Position = ShiftPoint(m.Position) }).ToList(),
            ExitDoor = stage.ExitDoor with { Position = KeepOrFirst(stage.ExitDoor.Position) },
            PlayerStart = KeepOrFirst(stage.PlayerStart)
        };
    }
}
