using System.Diagnostics;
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
        _display = Find(game, _run).Display;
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
    public void Press(params string[] keys) => Press(_display, keys);

    /// <summary>
    /// Clicks the left mouse button at a point of the window, which SDL centres on the 1280x1024
    /// virtual screen (a KINGSVALLEY_WINDOW of 256x212 puts the game's pixels 1:1 at 512,406).
    /// </summary>
    public void Click(int windowX, int windowY, int windowWidth = 256, int windowHeight = 212) =>
        Click(_display, windowX, windowY, windowWidth, windowHeight);

    /// <summary>Clicks as <see cref="Click(int, int, int, int)"/> does, on the display.</summary>
    public static void Click(string displayName, int windowX, int windowY, int windowWidth = 256, int windowHeight = 212)
    {
        nint display = XOpenDisplay(displayName);
        Assert.NotEqual(0, display);
        XSetIOErrorHandler(IgnoreError);
        XSetIOErrorExitHandler(display, KeepRunning, 0);
        XTestFakeMotionEvent(display, -1, (1280 - windowWidth) / 2 + windowX, (1024 - windowHeight) / 2 + windowY, 0);
        XTestFakeButtonEvent(display, 1, 1, 100);
        XTestFakeButtonEvent(display, 1, 0, 150);
        XSync(display, 0);
        XCloseDisplay(display);
        Thread.Sleep(400);
    }

    /// <summary>Waits for the program to take its screenshot and exit.</summary>
    public GameResult Finish()
    {
        var result = _run.Result;
        Assert.Equal(0, result.ExitCode);
        return result;
    }

    /// <summary>Presses and releases each key in turn on the display, the release sent by the server itself 90 ms later.</summary>
    public static void Press(string displayName, params string[] keys)
    {
        foreach (string key in keys)
        {
            // One connection per key: the program, and its display with it, may end on the key.
            nint display = XOpenDisplay(displayName);
            Assert.NotEqual(0, display);
            XSetIOErrorHandler(IgnoreError);
            XSetIOErrorExitHandler(display, KeepRunning, 0);
            uint code = XKeysymToKeycode(display, XStringToKeysym(key));
            Assert.NotEqual(0u, code);
            XTestFakeKeyEvent(display, code, 1, 0);
            XTestFakeKeyEvent(display, code, 0, 90);
            XSync(display, 0);
            XCloseDisplay(display);
            Thread.Sleep(200);
        }
    }

    /// <summary>The program's process and display: the program whose environment has this run's user data and a display.</summary>
    public static (int Process, string Display) Find(GameProcess game, Task run)
    {
        for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            foreach (string dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!Read(Path.Combine(dir, "cmdline")).Contains("KingsValley2.dll")) continue;
                string[] environment = Read(Path.Combine(dir, "environ")).Split('\0');
                string? Value(string name) => environment.FirstOrDefault(v => v.StartsWith(name + "="))?.Split('=', 2)[1];
                if (Value("KINGSVALLEY_USER_DATA") != game.UserData || Value("DISPLAY") is not { } display) continue;
                // Xlib reads the key file's name from the process environment.
                if (Value("XAUTHORITY") is { } authority) setenv("XAUTHORITY", authority, 1);
                return (int.Parse(Path.GetFileName(dir)), display);
            }
            Assert.True(clock.Elapsed.TotalSeconds < 20 && !run.IsCompleted, "the program's display was not found");
        }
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
    [DllImport("libX11.so.6")] private static extern int XSync(nint display, int discard);
    [DllImport("libX11.so.6")] private static extern nuint XStringToKeysym(string name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(nint display, uint keycode, int isPress, nuint delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(nint display, uint button, int isPress, nuint delay);
}
