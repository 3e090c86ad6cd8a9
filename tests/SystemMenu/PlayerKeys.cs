using System.Diagnostics;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.SystemMenu;

/// <summary>
/// Presses keys on the program's virtual display as a player would (through the X server's XTest
/// extension, libXtst), and waits for lines of the program's log.
/// </summary>
internal sealed class PlayerKeys
{
    private static string LogPath => Path.Combine(GameProcess.ProgramDirectory, "kingsvalley2.log");
    private readonly string _display;

    private PlayerKeys(string display) => _display = display;

    /// <summary>
    /// Runs the program and plays on it; the keys end the run (QUIT GAME). A failed step, or a
    /// program that does not end by itself, fails the test.
    /// </summary>
    public static GameResult Run(GameProcess game, string? startScene, Action<PlayerKeys> play)
    {
        // The log of the last run must not answer for this one.
        File.Delete(LogPath);
        // A capture that never starts keeps GameProcess from asking for its screenshot (and exit).
        string[] capture = ["KINGSVALLEY_CAPTURE_DIR", "KINGSVALLEY_CAPTURE_FROM", "KINGSVALLEY_CAPTURE_TO"];
        foreach (string name in capture) game.Environment[name] = name.EndsWith("DIR") ? Path.Combine(game.Root, "frames") : "100000";
        var run = Task.Run(() => game.Run(startScene, 60));
        var (program, display) = Keyboard.Find(game, run);
        foreach (string name in capture) game.Environment.Remove(name);
        try
        {
            play(new PlayerKeys(display));
            Assert.True(run.Wait(TimeSpan.FromSeconds(20)), $"the program did not end; the log:\n{Log}");
        }
        catch
        {
            if (!run.IsCompleted) Process.GetProcessById(program).Kill();
            run.Wait();
            throw;
        }
        Assert.Equal(0, run.Result.ExitCode);
        return run.Result;
    }

    /// <summary>Presses and releases each key in turn (X key names: Escape, Return, Up, Down, Left, Right, F11).</summary>
    public void Press(params string[] keys) => Keyboard.Press(_display, keys);

    /// <summary>Clicks at a point of a window of KINGSVALLEY_WINDOW 256x212, the game's own pixels.</summary>
    public void Click(int windowX, int windowY) => Keyboard.Click(_display, windowX, windowY);

    /// <summary>Waits until the log holds the text count times.</summary>
    public void WaitFor(string text, int count = 1, int seconds = 20) =>
        Assert.True(Waited(text, count, seconds), $"no '{text}' (x{count}) in the log:\n{Log}");

    /// <summary>Presses the key until the log holds the text count times (a window that just opened may not have the keyboard yet).</summary>
    public void PressUntil(string key, string text, int count = 1)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Press(key);
            if (Waited(text, count, 1)) return;
        }
        WaitFor(text, count, 0);
    }

    /// <summary>Waits until the file exists.</summary>
    public static void WaitForFile(string path)
    {
        for (var clock = Stopwatch.StartNew(); !File.Exists(path); Thread.Sleep(100))
            Assert.True(clock.Elapsed.TotalSeconds < 20, $"no {path}; the log:\n{Log}");
    }

    public static string Log => Keyboard.Log;

    private static bool Waited(string text, int count, int seconds)
    {
        for (var clock = Stopwatch.StartNew(); Log.Split(text).Length - 1 < count; Thread.Sleep(100))
            if (clock.Elapsed.TotalSeconds >= seconds) return false;
        return true;
    }
}
