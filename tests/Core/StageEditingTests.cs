/*
 * Edits a three-room stage through StageDocument, deletes its first room with
 * StageEditing.RemoveRoom, writes the result with StageJsonWriter and parses it back. Every object
 * should land one room lower, at the pixel position of the cell it was placed on. A cell maps to
 * pixels as (column * 8, row * 8), and rooms are 32 columns wide, so a cell's index is row * 32 +
 * column.
 */
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

public class StageEditingTests
{
    [Fact]
    public void AnEditedStageIsWrittenAndReadBackUnchanged()
    {
        var document = StageDocument.From(new StageJson(7).Room(0, 0).Room(1, 0).Room(2, 0)
            .SoulStone(1, 48, 160).Item(ItemKind.Knife, 1, 64, 160).Load());
        document.Pyramid = 3;
        document.Music = 2;
        document.PaintTerrain(2, 4, 10, 3, 1, TerrainKind.Soft);
        Assert.True(document.PlaceSoulStone(2, 10, 20));
        document.PlaceItem(2, 5, 20, ItemKind.Hammer);
        document.PlaceEnemy(2, 20, 20, EnemyKind.Guard, 2);
        document.PlaceMechanism(2, 8, 5, MechanismPreset.DoorRightLeft, 1);
        document.PlaceMechanism(2, 16, 5, MechanismPreset.TrapRightLeft, 1);
        document.PlaceMechanism(2, 24, 4, MechanismPreset.TemporaryLadder, 6);
        // A golden ladder painted over on one side is not kept.
        document.PlaceMechanism(3, 10, 4, MechanismPreset.TemporaryLadder, 6);
        document.PaintTerrain(3, 11, 6, 1, 1, TerrainKind.Wall);
        document.Move(new StageObject(StageObjectKind.PlayerStart), 2, 40, 160);
        document.PlaceExitDoor(3, 20, 14);
        // Rooms 1 to 3 sit in grid columns 0 to 2, so a room added at column 3 becomes room 4.
        Assert.Equal(4, document.AddRoom(3, 0));

        // Room 1 goes, with its soul stone and knife, and rooms 2, 3 and 4 become 1, 2 and 3. That
        // is why the checks below expect room 1 where the edits named room 2.
        var edited = StageEditing.RemoveRoom(document.ToDefinition(), 1);
        string json = StageJsonWriter.Write(edited, "msx2");
        var loaded = StageLoader.Parse(json);

        Assert.Contains("\"editorSourceVariant\": \"msx2\"", json);
        Assert.Equal((7, 3, 2), (loaded.Number, loaded.Pyramid, loaded.MusicIndex));
        // Grid column 0 held the removed room and is now empty.
        Assert.Equal(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(column => loaded.RoomGrid[0, column]));
        Assert.Equal(3, loaded.Rooms.Count);
        for (int room = 1; room <= 3; room++) Assert.Equal(edited.Room(room).Cells, loaded.Room(room).Cells);
        Assert.Equal(TerrainKind.Soft, loaded.Room(1).Cells[10 * 32 + 5]);
        Assert.Equal([new LadderDefinition(1, 24, 4, 6)], loaded.GoldenLadders);
        // Placed at cell (10, 20) of old room 2: 10 * 8 = 80 and 20 * 8 = 160.
        Assert.Equal([new StagePoint(1, 80, 160)], loaded.SoulStones);
        Assert.Equal([new ItemDefinition(ItemKind.Hammer, new StagePoint(1, 40, 160))], loaded.Items);
        Assert.Equal([new CoffinDefinition(new StagePoint(1, 160, 160), EnemyKind.Guard, 2)], loaded.Coffins);
        Assert.Equal(
            [new MechanismDefinition(MechanismKind.RotatingDoor, new StagePoint(1, 64, 40), 2, 1, 3, 0),
             new MechanismDefinition(MechanismKind.Unknown2, new StagePoint(1, 128, 40), 2, 2, 0, 1)],
            loaded.Mechanisms);
        Assert.Equal(new StagePoint(1, 40, 160), loaded.PlayerStart);
        // The exit placed at cell (20, 14) of old room 3 comes back in room 2 at (160, 112), with
        // its 4x4 size.
        Assert.Equal(new DoorDefinition(new StagePoint(2, 160, 112), 4, 4), loaded.ExitDoor);
    }
}
