/*
 * Writes a stage as indented JSON text. Write builds the fields in a fixed order: the header, the
 * 8x8 room grid, each room as 24 strings of 32 terrain characters, the ladders, then the object
 * lists. Every positioned object goes through Point, which writes room, x and y followed by that
 * object's own extra fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KingsValley.Core.Stages;

public static class StageJsonWriter
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static string Write(StageDefinition stage, string? sourceVariant = null)
    {
        var root = new JsonObject
        {
            ["stage"] = stage.Number
        };
        // The key is added only when a variant is given; JsonObject keeps insertion order, so it
        // lands right after "stage".
        if (sourceVariant != null) root["editorSourceVariant"] = sourceVariant;
        root["pyramid"] = stage.Pyramid;
        root["music"] = stage.MusicIndex;
        root["roomGrid"] = Grid(stage.RoomGrid);
        // The written index comes from the list position, not from RoomDefinition.Index.
        root["rooms"] = new JsonArray(stage.Rooms.Select((room, index) => new JsonObject
        {
            ["index"] = index + 1,
            ["rows"] = Rows(room.Cells)
        }).ToArray());
        root["ladders"] = Ladders(stage.Ladders);
        root["goldenLadders"] = Ladders(stage.GoldenLadders);
        // Kinds are cast through byte to int because Point accepts only int or string values.
        root["items"] = new JsonArray(stage.Items.Select(item => Point(item.Position, ("type", (int)(byte)item.Kind))).ToArray());
        root["soulStones"] = new JsonArray(stage.SoulStones.Select(stone => Point(stone)).ToArray());
        root["exitDoor"] = Point(stage.ExitDoor.Position, ("w", stage.ExitDoor.WidthCells), ("h", stage.ExitDoor.HeightCells));
        root["coffins"] = new JsonArray(stage.Coffins.Select(coffin => Point(coffin.Position, ("type", (int)(byte)coffin.Kind), ("level", coffin.Level))).ToArray());
        root["mechanisms"] = new JsonArray(stage.Mechanisms.Select(Mechanism).ToArray());
        root["playerStart"] = Point(stage.PlayerStart);
        return root.ToJsonString(Indented);
    }

    /// <summary>
    /// Any kind not listed maps to '.', so unknown terrain is written the same as empty.
    /// </summary>
    public static char RowChar(TerrainKind kind) => kind switch
    {
        TerrainKind.Ladder => '?',
        TerrainKind.Soft => '=',
        TerrainKind.Wall => '#',
        _ => '.'
    };

    private static JsonArray Rows(TerrainKind[] cells)
    {
        var rows = new JsonArray();
        // Cells are read row-major, 32 per row, so row 2, column 5 is element 69; an array shorter
        // than 768 throws.
        for (int row = 0; row < 24; row++)
        {
            var text = new StringBuilder(32);
            for (int column = 0; column < 32; column++) text.Append(RowChar(cells[row * 32 + column]));
            rows.Add(text.ToString());
        }
        return rows;
    }

    private static JsonArray Grid(int[,] grid)
    {
        var rows = new JsonArray();
        for (int row = 0; row < 8; row++)
        {
            var columns = new JsonArray();
            for (int column = 0; column < 8; column++) columns.Add(grid[row, column]);
            rows.Add(columns);
        }
        return rows;
    }

    private static JsonArray Ladders(IEnumerable<LadderDefinition> ladders)
        => new(ladders.Select(ladder => new JsonObject
        {
            ["room"] = ladder.Room,
            ["col"] = ladder.Column,
            ["row"] = ladder.Row,
            ["length"] = ladder.Length
        }).ToArray());

    private static JsonNode Mechanism(MechanismDefinition mechanism)
    {
        // Each value becomes two uppercase hex digits after ten zeros. Phase 3, direction 1 and
        // height 2 give "000000000003000202", with the direction doubled by the shift.
        string raw = $"0000000000{mechanism.InitialPhase:X2}00{mechanism.Direction << 1:X2}{mechanism.HeightCells:X2}";
        return Point(mechanism.Position, ("type", (int)(byte)mechanism.Kind), ("raw", raw));
    }

    private static JsonObject Point(StagePoint point, params (string Name, object Value)[] extra)
    {
        var node = new JsonObject
        {
            ["room"] = point.Room,
            ["x"] = point.X,
            ["y"] = point.Y
        };
        // Each extra value must be a boxed int or string; a long, an enum or null throws
        // ArgumentException naming the field.
        foreach (var (name, value) in extra)
            node[name] = value switch
            {
                int value32 => JsonValue.Create(value32),
                string text => JsonValue.Create(text),
                _ => throw new ArgumentException($"Unsupported stage field type for '{name}'.", nameof(extra))
            };
        return node;
    }
}
