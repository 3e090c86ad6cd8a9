/*
 * Assembles a stage as a System.Text.Json tree. The fluent methods collect rooms, grid slots and
 * object nodes in the fields, and ToNode copies them under the keys StageLoader reads; Build gives
 * the text and Load the parsed StageDefinition. Calls may come in any order, and ToNode can run
 * more than once because it attaches clones of the stored arrays rather than the arrays
 * themselves.
 */
using System.Text.Json.Nodes;
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

/// <summary>
/// Builds stage JSON in the shape StageLoader reads, for hand-made test content. Rooms are numbered
/// in the order they are added and placed on the 8x8 room grid; positions are pixels.
/// </summary>
internal sealed class StageJson
{
    private readonly int _number;
    /// <summary>
    /// Grid cells hold 1-based room numbers, and 0 marks an empty slot.
    /// </summary>
    private readonly int[,] _grid = new int[8, 8];
    private readonly List<string[]> _rooms = [];
    private readonly JsonArray _ladders = [], _goldenLadders = [], _items = [], _soulStones = [], _coffins = [], _mechanisms = [];
    /// <summary>
    /// These defaults are used when Start or Exit is never called: the start is room 1 at (32, 160)
    /// and the exit is room 1 at (208, 144), 4 by 4.
    /// </summary>
    private JsonObject _start = Point(1, 32, 160), _exit = Point(1, 208, 144, ("w", 4), ("h", 4));
    /// <summary>
    /// While these are null, the pyramid and music keys are left out of the JSON.
    /// </summary>
    private int? _pyramid, _music;

    public StageJson(int number = 1) => _number = number;

    /// <summary>
    /// A room with a two-cell wall border (floor at rows 22-23, so a player standing on it has
    /// y = 160), with optional rows or part-rows painted over it: (row, column, text).
    /// </summary>
    public static string[] WalledRoom(params (int Row, int Column, string Text)[] paint)
    {
        // A cell is '#' when its column is below 2 or 30 and over, or its row is below 2 or 22 and
        // over; every other cell is '.'.
        var rows = Enumerable.Range(0, StageDocument.Rows).Select(y => Enumerable.Range(0, StageDocument.Columns)
            .Select(x => x < 2 || x >= 30 || y < 2 || y >= 22 ? '#' : '.').ToArray()).ToArray();
        // Paint overwrites characters in place, and a text that runs past the end of its row makes
        // CopyTo throw.
        foreach (var (row, column, text) in paint) text.CopyTo(0, rows[row], column, text.Length);
        return rows.Select(r => new string(r)).ToArray();
    }

    public StageJson Room(int gridColumn, int gridRow, string[]? rows = null)
    {
        _rooms.Add(rows ?? WalledRoom());
        // The new room's number is its 1-based position in the list. Two rooms at the same grid
        // slot both stay in the list, but only the later one stays on the grid.
        _grid[gridRow, gridColumn] = _rooms.Count;
        return this;
    }

    public StageJson Pyramid(int pyramid) { _pyramid = pyramid; return this; }
    public StageJson Music(int music) { _music = music; return this; }
    public StageJson Start(int room, int x, int y) { _start = Point(room, x, y); return this; }
    public StageJson Exit(int room, int x, int y, int w = 4, int h = 4) { _exit = Point(room, x, y, ("w", w), ("h", h)); return this; }
    public StageJson SoulStone(int room, int x, int y) { _soulStones.Add(Point(room, x, y)); return this; }
    public StageJson Item(ItemKind kind, int room, int x, int y) { _items.Add(Point(room, x, y, ("type", (int)kind))); return this; }
    public StageJson Coffin(EnemyKind kind, int room, int x, int y, int level = 1) { _coffins.Add(Point(room, x, y, ("type", (int)kind), ("level", level))); return this; }

    /// <summary>
    /// Golden ladders go to their own list and key, and column, row and length are in cells, not
    /// pixels.
    /// </summary>
    public StageJson Ladder(int room, int column, int row, int length, bool golden = false)
    {
        (golden ? _goldenLadders : _ladders).Add(new JsonObject { ["room"] = room, ["col"] = column, ["row"] = row, ["length"] = length });
        return this;
    }

    /// <summary>raw is the mechanism's hex byte string as StageJsonWriter writes it.</summary>
    public StageJson Mechanism(MechanismKind kind, int room, int x, int y, string raw = "")
    {
        var node = Point(room, x, y, ("type", (int)kind));
        // An empty raw string leaves the key out altogether.
        if (raw.Length > 0) node["raw"] = raw;
        _mechanisms.Add(node);
        return this;
    }

    public JsonObject ToNode()
    {
        var root = new JsonObject { ["stage"] = _number };
        if (_pyramid is int pyramid) root["pyramid"] = pyramid;
        if (_music is int music) root["music"] = music;
        // The outer array holds grid rows and the inner arrays hold columns, so
        // roomGrid[row][column] matches _grid[row, column].
        root["roomGrid"] = new JsonArray(Enumerable.Range(0, 8).Select(row =>
            (JsonNode)new JsonArray(Enumerable.Range(0, 8).Select(column => (JsonNode)_grid[row, column]).ToArray())).ToArray());
        root["rooms"] = new JsonArray(_rooms.Select((rows, index) => (JsonNode)new JsonObject
        {
            ["index"] = index + 1,
            ["rows"] = new JsonArray(rows.Select(row => (JsonNode)row).ToArray())
        }).ToArray());
        // A JsonNode can have only one parent, so the stored arrays are cloned. Attaching them
        // directly would tie them to this root and make a second ToNode call fail.
        root["ladders"] = _ladders.DeepClone();
        root["goldenLadders"] = _goldenLadders.DeepClone();
        root["items"] = _items.DeepClone();
        root["soulStones"] = _soulStones.DeepClone();
        root["exitDoor"] = _exit.DeepClone();
        root["coffins"] = _coffins.DeepClone();
        root["mechanisms"] = _mechanisms.DeepClone();
        root["playerStart"] = _start.DeepClone();
        return root;
    }

    public string Build() => ToNode().ToJsonString();

    public StageDefinition Load() => StageLoader.Parse(Build());

    /// <summary>
    /// Every placed object has room, x and y, and the extra pairs add kind-specific keys such as
    /// type, level, w or h.
    /// </summary>
    private static JsonObject Point(int room, int x, int y, params (string Name, int Value)[] extra)
    {
        var node = new JsonObject { ["room"] = room, ["x"] = x, ["y"] = y };
        foreach (var (name, value) in extra) node[name] = value;
        return node;
    }
}
