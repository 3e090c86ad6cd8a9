/*
 * Feeds StageLoader hand-made stage JSON. It checks that broken or incomplete input throws, and
 * that ladders are written into room cells clipped to the room and under solid mechanisms.
 */
using System.Text.Json;
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

public class StageLoaderTests
{
    [Fact]
    public void BadStageJsonIsRefused()
    {
        var missingKey = new StageJson().Room(0, 0).ToNode();
        missingKey.Remove("soulStones");

        // ThrowsAny is used because the truncated text may be reported as a subclass of
        // JsonException.
        Assert.ThrowsAny<JsonException>(() => StageLoader.Parse("{\"stage\": 1,"));
        Assert.Throws<KeyNotFoundException>(() => StageLoader.Parse(missingKey.ToJsonString()));
        Assert.Throws<FileNotFoundException>(() => StageLoader.Load(Path.GetTempPath(), 99));
        // The editor sees both as invalid data, which it reports instead of crashing.
        Assert.Throws<InvalidDataException>(() => LevelDocument.Validate("{\"stage\": 1,"));
        Assert.Throws<InvalidDataException>(() => LevelDocument.Validate(missingKey.ToJsonString()));
    }

    [Fact]
    public void LaddersAreClippedToTheRoomAndSolidMechanismsOverrideThem()
    {
        // Row 20 is opened across the whole width, border included.
        var stage = new StageJson().Room(0, 0, StageJson.WalledRoom((20, 0, new string('.', 32))))
            .Ladder(1, 31, 20, 6)
            .Ladder(1, 6, 8, 4)
            .Ladder(5, 4, 4, 4)
            .Mechanism(MechanismKind.RotatingDoor, 1, 48, 80, "000000000000000001")
            .Load();
        var cells = stage.Room(1).Cells;

        // The length-6 ladder from row 20 would reach row 25, but only rows 20 to 23 exist, and
        // there it replaces the border wall.
        Assert.Equal([20, 21, 22, 23], Enumerable.Range(0, 24).Where(row => cells[row * 32 + 31] == TerrainKind.Ladder));
        // The door at pixel (48, 80) covers cell (6, 10), within the ladder's rows 8 to 11. It
        // leaves Wall there, while the ladder's second column stays Ladder.
        Assert.Equal(TerrainKind.Wall, cells[10 * 32 + 6]);
        Assert.Equal(TerrainKind.Ladder, cells[11 * 32 + 7]);
        // The ladder in a missing room stays listed, and the session's map clips it the same way.
        Assert.Equal(3, stage.Ladders.Count);
        var map = new RoomMap(stage.Room(1), stage.Ladders);
        Assert.Equal(TerrainKind.Ladder, map.Get(31, 23));
        // Column 32 lies past the room's last column, so the map drops the ladder's second column.
        Assert.Equal(TerrainKind.Empty, map.Get(32, 23));
    }
}
