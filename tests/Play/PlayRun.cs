using KingsValley.Tests.Program;

namespace KingsValley.Tests.Play;

/// <summary>What a run saved: its log and exit code, the captured frames and the save file.</summary>
internal sealed record PlayResult(GameResult Game, string Frames, string Generation, string SaveFile)
{
    public Shot Frame(int number) => new(Path.Combine(Frames, $"frame_{number:D4}.png"), Generation);

    /// <summary>True when the log holds these lines in this order.</summary>
    public bool Logged(params string[] lines)
    {
        int at = 0;
        foreach (string line in lines)
            if ((at = Game.Log.IndexOf(line, at, StringComparison.Ordinal)) < 0) return false;
        return true;
    }
}

internal static class PlayRun
{
    /// <summary>
    /// Runs the program at the game's own 256x212 size, on the fixed 1/60 s clock that the scripted
    /// driver's variable gives any scene (frames drawn as fast as they can be), with the input
    /// script if one is given, saves the frames from..to and exits.
    /// </summary>
    public static PlayResult Capture(this GameProcess game, string generation, string? startScene, int from, int to, string? input = null)
    {
        string clock = Path.Combine(game.Root, "clock.json");
        string frames = Path.Combine(game.Root, $"frames{Directory.GetDirectories(game.Root, "frames*").Length}");
        File.WriteAllText(clock, $"[{{\"wait\":{to + 600}}},{{\"end\":1}}]");
        game.Environment["KINGSVALLEY_EDITOR_DEMO"] = clock;
        game.Environment["KINGSVALLEY_WINDOW"] = "256x212";
        game.Environment["KINGSVALLEY_CAPTURE_DIR"] = frames;
        game.Environment["KINGSVALLEY_CAPTURE_FROM"] = from.ToString();
        game.Environment["KINGSVALLEY_CAPTURE_TO"] = to.ToString();
        if (input != null)
        {
            File.WriteAllText(Path.Combine(game.Root, "input.txt"), input);
            game.Environment["KINGSVALLEY_INPUT"] = Path.Combine(game.Root, "input.txt");
        }
        var result = game.Run(startScene, 120);
        return new PlayResult(result, frames, generation, Path.Combine(game.UserData, "save.json"));
    }
}
