/*
 * Turns a stage JSON document into a StageDefinition. Rooms are read as 24-row by 32-column
 * terrain grids built from character rows. Ladders and golden ladders are then painted into their
 * room's grid, and after that solid mechanism footprints are stamped as walls, so a wall replaces
 * a ladder where the two overlap. The remaining sections (items, soul stones, coffins, exit door,
 * room grid and player start) are mapped directly from their properties. LoadFile and Load only
 * locate and read the file before passing its text to Parse.
 */
using System.Text.Json;

namespace KingsValley.Core.Stages;

public static class StageLoader
{
    /// <summary>
    /// A character's index in this string is its TerrainKind value, so '.' is 0 and '#' is 3;
    /// ParseRoom maps any other character to 0.
    /// </summary>
    private const string TerrainChars = ".?=#";

    public static StageDefinition LoadFile(string path)
    {
        // A missing file is reported as a FileNotFoundException carrying the path, and parsing is
        // not attempted.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"Stage not found: '{path}'. Generate the data with " +
                "tools/kv2-extract (see docs/ROM_EXTRACTION.md).", path);
        }

        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Stage numbers are zero-padded to at least two digits: 3 reads stage03.json, 12 reads
    /// stage12.json and 100 reads stage100.json.
    /// </summary>
    public static StageDefinition Load(string levelsDirectory, int number)
        => LoadFile(Path.Combine(levelsDirectory, $"stage{number:D2}.json"));

    public static StageDefinition Parse(string json)
    {
        // The JsonDocument is disposed when Parse returns, so every value is copied into the
        // models first; GetProperty throws KeyNotFoundException for any required key that is
        // missing.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var ladders = ParseLadders(root.GetProperty("ladders"));
        var goldenLadders = ParseLadders(root.GetProperty("goldenLadders"));
        // When there is no mechanisms array, the enemies array is read with the same mechanism
        // parser.
        var mechanisms = (root.TryGetProperty("mechanisms", out var m)
                ? m : root.GetProperty("enemies"))
            .EnumerateArray().Select(ParseMechanism).ToList();
        var rooms = root.GetProperty("rooms").EnumerateArray()
            .Select(ParseRoom).ToList();

        // draw ladders into the owning room grid
        foreach (var ladder in ladders.Concat(goldenLadders))
        {
            // Room numbers are 1-based, and a ladder pointing at room 0 or past the last room is
            // skipped.
            if (ladder.Room < 1 || ladder.Room > rooms.Count)
            {
                continue;
            }
            var room = rooms[ladder.Room - 1];
            for (int row = ladder.Row;
                row < ladder.Row + ladder.Length; row++)
            {
                // Every ladder is two columns wide: column 5, row 10 and length 3 mark indices
                // 325, 326, 357, 358, 389 and 390.
                for (int col = ladder.Column; col < ladder.Column + 2; col++)
                {
                    // Cells outside the 24 by 32 grid are dropped, so a ladder that runs off an
                    // edge is clipped instead of throwing.
                    if (row >= 0 && row < 24 &&
                        col >= 0 && col < 32)
                    {
                        room.Cells[row * 32 + col] =
                            TerrainKind.Ladder;
                    }
                }
            }
        }

        // mechanisms embedded in terrain
        foreach (var mechanism in mechanisms)
        {
            // Only mechanisms whose IsSolid holds are stamped, and because this loop runs after
            // the ladder loop, a wall cell overwrites a ladder cell in the same place.
            if (!mechanism.IsSolid)
            {
                continue;
            }
            if (mechanism.Position.Room < 1 ||
                mechanism.Position.Room > rooms.Count)
            {
                continue;
            }
            var room = rooms[mechanism.Position.Room - 1];
            foreach (var (column, row) in StageFootprints.MechanismWallCells(mechanism))
            {
                room.Cells[row * 32 + column] =
                    TerrainKind.Wall;
            }
        }

        // Pyramid and music are optional and become null when absent. Coffins default to enemy
        // type 1 and level 1 when those keys are missing. Item and coffin types are cast through
        // byte, so only the low eight bits are kept.
        return new StageDefinition
        {
            Number = root.GetProperty("stage").GetInt32(),
            SourcePyramid = root.TryGetProperty("pyramid", out var p)
                ? p.GetInt32() : null,
            SourceMusicIndex = root.TryGetProperty("music", out var mu)
                ? mu.GetInt32() : null,
            RoomGrid = ParseGrid(root.GetProperty("roomGrid")),
            Rooms = rooms,
            Ladders = ladders,
            GoldenLadders = goldenLadders,
            Items = root.GetProperty("items").EnumerateArray()
                .Select(static e => new ItemDefinition(
                    (ItemKind)(byte)e.GetProperty("type").GetInt32(),
                    Point(e))).ToList(),
            SoulStones = root.GetProperty("soulStones").EnumerateArray()
                .Select(Point).ToList(),
            ExitDoor = ParseDoor(root.GetProperty("exitDoor")),
            Coffins = root.GetProperty("coffins").EnumerateArray()
                .Select(static c => new CoffinDefinition(
                    Point(c),
                    (EnemyKind)(byte)(c.TryGetProperty("type", out var t)
                        ? t.GetInt32() : 1),
                    c.TryGetProperty("level", out var level) ? level.GetInt32() : 1))
                .ToList(),
            Mechanisms = mechanisms,
            PlayerStart = Point(root.GetProperty("playerStart")),
        };
    }

    /// <summary>
    /// Shared reader for any object with room, x and y, used for items, soul stones, coffins,
    /// mechanisms, the exit door and the player start.
    /// </summary>
    private static StagePoint Point(JsonElement e) => new(
        e.GetProperty("room").GetInt32(),
        e.GetProperty("x").GetInt32(),
        e.GetProperty("y").GetInt32());

    private static MechanismDefinition ParseMechanism(JsonElement e)
    {
        var kind = (MechanismKind)(byte)e.GetProperty("type").GetInt32();
        // Footprint size by kind: two for RotatingDoor, Unknown2 and MovableBlock, four for
        // Unknown4, and one for every other kind.
        int cells = kind switch
        {
            MechanismKind.RotatingDoor or MechanismKind.Unknown2
                or MechanismKind.MovableBlock => 2,
            MechanismKind.Unknown4 => 4,
            _ => 1,
        };
        // These defaults stay when raw is absent or too short. Raw is read as hex two characters
        // at a time, and a non-hex pair makes Convert.ToInt32 throw FormatException.
        int extent = 1, phase = 0, direction = 0;
        if (e.TryGetProperty("raw", out var raw) &&
            raw.GetString() is { Length: >= 18 } bytes)
        {
            // Characters 16 and 17 give the extent, so 0A there yields 10.
            extent = Convert.ToInt32(bytes.Substring(16, 2), 16);
        }
        if (e.TryGetProperty("raw", out var raw2) &&
            raw2.GetString() is { Length: >= 16 } bytes2)
        {
            int state = Convert.ToInt32(bytes2.Substring(14, 2), 16);
            // Only bit 1 of the state pair matters: 02 or 03 give phase 1, while 01 or 04 give 0.
            phase = (state & 2) != 0 ? 1 : 0;
        }
        if (kind == MechanismKind.RotatingDoor &&
            e.TryGetProperty("raw", out var raw3) &&
            raw3.GetString() is { Length: >= 12 } bytes3)
        {
            direction = Convert.ToInt32(bytes3.Substring(10, 2), 16);
            // Only 0 and 3 are kept; any other value, such as 2, falls back to 0.
            if (direction is not (0 or 3))
            {
                direction = 0;
            }
        }
        return new MechanismDefinition(kind, Point(e), cells, extent, direction,
            phase);
    }

    /// <summary>
    /// Width and height are raised to at least 1, so zero or negative sizes become 1.
    /// </summary>
    private static DoorDefinition ParseDoor(JsonElement e) => new(
        Point(e), Math.Max(1, e.GetProperty("w").GetInt32()),
        Math.Max(1, e.GetProperty("h").GetInt32()));

    private static int[,] ParseGrid(JsonElement grid)
    {
        // A ninth row or column throws IndexOutOfRangeException, and shorter input leaves the
        // remaining cells at 0.
        var result = new int[8, 8];
        int row = 0;
        foreach (var gridRow in grid.EnumerateArray())
        {
            int column = 0;
            foreach (var cell in gridRow.EnumerateArray())
            {
                result[row, column++] = cell.GetInt32();
            }
            row++;
        }
        return result;
    }

    private static RoomDefinition ParseRoom(JsonElement room)
    {
        // 768 cells is 24 rows of 32. Characters past column 32 are ignored, and a null row string
        // is read as empty, leaving its cells at 0. A twenty-fifth row would throw.
        var cells = new TerrainKind[768];
        int row = 0;
        foreach (var text in room.GetProperty("rows").EnumerateArray())
        {
            var line = text.GetString() ?? string.Empty;
            for (int column = 0;
                column < line.Length && column < 32; column++)
            {
                int index = TerrainChars.IndexOf(line[column]);
                cells[row * 32 + column] =
                    (TerrainKind)(byte)(index >= 0 ? index : 0);
            }
            row++;
        }
        return new RoomDefinition
        {
            Index = room.GetProperty("index").GetInt32(),
            Cells = cells,
        };
    }

    private static List<LadderDefinition> ParseLadders(JsonElement list) =>
        list.EnumerateArray().Select(static e => new LadderDefinition(
            e.GetProperty("room").GetInt32(),
            e.GetProperty("col").GetInt32(),
            e.GetProperty("row").GetInt32(),
            e.GetProperty("length").GetInt32())).ToList();
}
