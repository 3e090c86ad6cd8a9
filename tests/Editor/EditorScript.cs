using System.Text.Json;
using KingsValley.Core.Stages;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Editor;

/// <summary>
/// Runs the level editor under its own script driver (KINGSVALLEY_EDITOR_DEMO) and reads what it
/// leaves behind: slots, the performance log (inputs, probes, errors) and the markers file.
/// </summary>
internal static class EditorScript
{
    public static string Click(string target) => $$"""{"click":"{{target}}"}""";
    public static string Drag(string from, string to) => $$"""{"drag":"{{from}}","to":"{{to}}"}""";
    public static string Key(string key) => $$"""{"key":"{{key}}"}""";
    public static string Control(string key) => $$"""{"keys":["LeftControl","{{key}}"]}""";
    public static string Wait(int frames) => $$"""{"wait":{{frames}}}""";
    public static string[] SaveToSlot(int slot) =>
        [Click("button:Slots"), Click("button:Save a copy to slot"), Click($"button:{slot:00}  /  Empty")];

    /// <summary>Runs the steps (strings or arrays of them) in the editor; the run must end by itself, at the end of the script.</summary>
    public static GameResult Run(GameProcess game, params object[] steps)
    {
        string script = Path.Combine(game.Root, "editor-script.json"), markers = Path.Combine(game.Root, "markers.json");
        File.WriteAllText(script, $$"""[{"wait":10},{{string.Join(",", steps.SelectMany(s => s as string[] ?? [(string)s]))}},{"mark":"done"},{"end":1}]""");
        File.Delete(markers);
        game.Environment["KINGSVALLEY_EDITOR_DEMO"] = script;
        game.Environment["KINGSVALLEY_EDITOR_DEMO_MARKERS"] = markers;
        // No screenshot ends the run early.
        game.Environment["KINGSVALLEY_SCREENSHOT"] = Path.Combine(game.Root, "unused.png");
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "1000000";
        var result = game.Run("editor");
        Assert.True(result.ExitCode == 0, result.Log);
        Assert.Contains("\"done\"", File.ReadAllText(markers));
        return result;
    }

    public static StageDefinition Slot(GameProcess game, int slot) =>
        StageLoader.Parse(File.ReadAllText(Path.Combine(game.UserData, "CustomLevels", $"custom_stage_{slot:00}.json")));

    public static TerrainKind Cell(this StageDefinition stage, int room, int column, int row) => stage.Room(room).Cells[row * 32 + column];

    /// <summary>The entries of the editor's performance log: kind, name and context.</summary>
    public static List<(string Kind, string Name, string Context)> PerformanceLog(GameProcess game) =>
        [.. Directory.GetFiles(Path.Combine(game.UserData, "Diagnostics"), "editor-performance-*.jsonl").Order()
            .SelectMany(File.ReadLines).Select(line => JsonDocument.Parse(line).RootElement)
            .Select(e => (e.GetProperty("Kind").GetString()!, e.GetProperty("Name").GetString()!, e.GetProperty("Context").GetString() ?? ""))];
}
