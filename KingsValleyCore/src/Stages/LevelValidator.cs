namespace KingsValley.Core.Stages;

/// <summary>
/// The editor's Check: problems that keep a stage from being played (errors, which block Test)
/// or that leave part of it unused (warnings). Errors come first.
/// </summary>
public static class LevelValidator
{
    private const int Width = StageDocument.Columns * 8, Height = StageDocument.Rows * 8;

    public static IReadOnlyList<LevelIssue> Check(StageDefinition stage)
    {
        var issues = new List<LevelIssue>();
        int roomCount = stage.Rooms.Count;
        bool HasRoom(int room) => room >= 1 && room <= roomCount;
        // An issue in a room that does not exist is shown in room 1, with the missing number in
        // its message.
        void Add(LevelIssueSeverity severity, StagePoint at, string message) =>
            issues.Add(HasRoom(at.Room) ? new(severity, at.Room, at.X, at.Y, message) : new(severity, 1, 0, 0, message));
        bool Buried(int room, PixelRect area)
        {
            var cells = stage.Rooms[room - 1].Cells;
            bool any = false;
            for (int row = Math.Max(0, area.Y / 8); row < Math.Min(StageDocument.Rows, (area.Bottom + 7) / 8); row++)
                for (int column = Math.Max(0, area.X / 8); column < Math.Min(StageDocument.Columns, (area.Right + 7) / 8); column++)
                {
                    if (!cells[row * StageDocument.Columns + column].IsSolid()) return false;
                    any = true;
                }
            return any;
        }
        // Checks that an object lies in an existing room and not wholly inside solid terrain.
        void Place(StagePoint at, PixelRect area, string name, LevelIssueSeverity buried)
        {
            if (!HasRoom(at.Room)) Add(LevelIssueSeverity.Warning, at, $"{name} is in room {at.Room:00}, which does not exist.");
            else if (Buried(at.Room, area)) Add(buried, at, $"{name} is inside a wall.");
        }

        var start = stage.PlayerStart;
        var body = StageFootprints.PlayerStart(start);
        if (!HasRoom(start.Room))
            Add(LevelIssueSeverity.Error, start, "Vick has no start position in a room.");
        else if (body.X < 0 || body.Y < 0 || body.Right > Width || body.Bottom > Height)
            Add(LevelIssueSeverity.Error, start, "Vick starts outside the room.");
        else if (Buried(start.Room, body))
            Add(LevelIssueSeverity.Error, start, "Vick starts inside a wall.");

        if (!HasRoom(stage.ExitDoor.Position.Room))
            Add(LevelIssueSeverity.Error, stage.ExitDoor.Position, "The level has no exit door in a room.");
        else
            Place(stage.ExitDoor.Position, StageFootprints.ExitDoor(stage.ExitDoor), "The exit door", LevelIssueSeverity.Warning);

        if (stage.SoulStones.Count == 0)
            Add(LevelIssueSeverity.Error, start, "The level has no soul stones, so the exit never opens.");
        for (int i = 0; i < stage.SoulStones.Count; i++)
        {
            var stone = stage.SoulStones[i];
            // A stone that cannot be collected keeps the exit closed.
            if (!HasRoom(stone.Room))
                Add(LevelIssueSeverity.Error, stone, $"Soul stone {i + 1} is in room {stone.Room:00}, which does not exist.");
            else
                Place(stone, StageFootprints.SoulStone(stone), $"Soul stone {i + 1}", LevelIssueSeverity.Warning);
        }
        for (int i = 0; i < stage.Items.Count; i++)
            Place(stage.Items[i].Position, StageFootprints.Item(stage.Items[i]), $"Item {i + 1} ({stage.Items[i].Kind})", LevelIssueSeverity.Warning);
        for (int i = 0; i < stage.Coffins.Count; i++)
            Place(stage.Coffins[i].Position, StageFootprints.Coffin(stage.Coffins[i]), $"Enemy {i + 1} ({stage.Coffins[i].Kind})", LevelIssueSeverity.Warning);
        // Mechanisms carve their own walls and ladders are painted over terrain, so only their
        // room is checked.
        for (int i = 0; i < stage.Mechanisms.Count; i++)
            if (!HasRoom(stage.Mechanisms[i].Position.Room))
                Add(LevelIssueSeverity.Warning, stage.Mechanisms[i].Position, $"Mechanism {i + 1} is in room {stage.Mechanisms[i].Position.Room:00}, which does not exist.");
        foreach (var ladder in stage.Ladders.Concat(stage.GoldenLadders).Where(l => !HasRoom(l.Room)))
            Add(LevelIssueSeverity.Warning, new StagePoint(ladder.Room, ladder.Column * 8, ladder.Row * 8), $"A ladder is in room {ladder.Room:00}, which does not exist.");

        return issues.OrderByDescending(issue => issue.Severity).ToList();
    }
}
