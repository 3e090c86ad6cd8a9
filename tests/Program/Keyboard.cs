using System.Runtime.InteropServices;

namespace KingsValley.Tests.Program;

/// <summary>
/// Runs the program and presses keys in its window as a player at the keyboard would, through the
/// virtual display's XTEST extension. The program takes its screenshot at a late frame and exits.
/// </summary>
internal sealed class Keyboard
{
    private static string LogPath => Path.Combine(GameProcess.ProgramDirectory, "kingsvalley2.log");
    private readonly Task<GameResult> _run;
    private readonly string _display;

    public Keyboard(GameProcess game, string? startScene, int screenshotFrame = 420)
    {
        File.Delete(LogPath);
        game.Environment["KINGSVALLEY_SCREENSHOT"] = Path.Combine(game.Root, "shot.png");
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = screenshotFrame.ToString();
        _run = Task.Run(() => game.Run(startScene));
        WaitFor("[Nez] scene: ");
        // The first frames load content (audio takes a while); a key pressed and released between two frames is lost.
        Thread.Sleep(1500);
        // The program's own environment names its display and the key to it.
        var environment = Directory.EnumerateDirectories("/proc").Select(dir => Read(Path.Combine(dir, "environ")).Split('\0'))
            .First(env => env.Contains("KINGSVALLEY_USER_DATA=" + game.UserData) && env.Any(v => v.StartsWith("DISPLAY=")));
        string Value(string name) => environment.First(v => v.StartsWith(name + "=")).Split('=', 2)[1];
        setenv("XAUTHORITY", Value("XAUTHORITY"), 1);
        _display = Value("DISPLAY");
    }

    /// <summary>The log so far.</summary>
    public static string Log => Read(LogPath);

    /// <summary>Waits until the log shows the text; fails if the program ends first.</summary>
    public void WaitFor(string text)
    {
        for (var start = DateTime.UtcNow; !Log.Contains(text); Thread.Sleep(50))
            Assert.True(!_run.IsCompleted && DateTime.UtcNow - start < TimeSpan.FromSeconds(60), $"the log never showed: {text}\n{Log}");
    }

    /// <summary>Presses and releases each key (X key names: "Return", "Escape", "F12", "r", ...).</summary>
    public void Press(params string[] keys)
    {
        nint display = XOpenDisplay(_display);
        Assert.NotEqual(0, display);
        XSetIOErrorHandler(IgnoreError);
        XSetIOErrorExitHandler(display, KeepRunning, 0);
        foreach (string key in keys)
        {
            uint code = XKeysymToKeycode(display, XStringToKeysym(key));
            foreach (int down in new[] { 1, 0 })
            {
                XTestFakeKeyEvent(display, code, down, 0);
                XFlush(display);
                Thread.Sleep(200);
            }
        }
        XCloseDisplay(display);
    }

    /// <summary>Waits for the program to take its screenshot and exit.</summary>
    public GameResult Finish()
    {
        var result = _run.Result;
        Assert.Equal(0, result.ExitCode);
        return result;
    }

    private static string Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    // Without these a display that went away mid-press (the program exited) would end the test process.
    private delegate int IoError(nint display);
    private delegate void IoErrorExit(nint display, nint data);
    private static readonly IoError IgnoreError = _ => 0;
    private static readonly IoErrorExit KeepRunning = (_, _) => { };

    [DllImport("libX11.so.6")] private static extern nint XSetIOErrorHandler(IoError handler);
    [DllImport("libX11.so.6")] private static extern void XSetIOErrorExitHandler(nint display, IoErrorExit handler, nint data);
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6")] private static extern nuint XStringToKeysym(string name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(nint display, uint keycode, int isPress, nuint delay);
}
