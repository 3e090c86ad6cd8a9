/*
 * Main sends console output to both the console and a log file in the first writable of two
 * directories, hooks unhandled-exception events, logs details of the runtime environment, then
 * runs the game. TeeWriter copies each write to both targets. On macOS a component keeps calling
 * MacDockIcon.TryUseBundleIcon until it succeeds; that method loads the Objective-C runtime
 * directly and messages NSApplication to use a bundle image as the Dock icon. However the game
 * ends, the finally block waits up to 15 seconds for AudioBootstrap to cancel.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using KingsValley.Engine;
using KingsValley.Engine.Assets;
using Microsoft.Xna.Framework;

/// <summary>
/// Application entry point. Tees console output to a log file so players
/// can attach a diagnostics report even when they did not start the
/// executable from a terminal.
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        TextWriter? logFile = null;
        // The application folder is tried first, then LocalApplicationData/KingsValley. If both
        // fail, logFile stays null, console output is left as it was, and every later
        // logFile?.Flush() does nothing.
        foreach (string directory in new[] { AppContext.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KingsValley") })
        {
            try
            {
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "kingsvalley2.log");
                // FileMode.Create truncates the previous run's log. FileShare.ReadWrite lets other
                // programs open the file while the game is still writing to it.
                FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                // AutoFlush puts each write on disk, so the log survives a crash that skips the
                // final Flush.
                logFile = new StreamWriter(fileStream, Encoding.UTF8) { AutoFlush = true };
                // Console.Out is read before SetOut replaces it, so the TeeWriter holds the real
                // console and does not write into itself.
                Console.SetOut(new TeeWriter(Console.Out, logFile));
                Console.WriteLine("[Program] Log of this run: " + path);
                break;
            }
            catch
            {
                // Read-only or unavailable directory: try the next one.
            }
        }

        // This handler can fire on any thread just before the process dies, so it flushes the file
        // right after logging.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { Console.WriteLine("[Program] FATAL UNHANDLED EXCEPTION: " + e.ExceptionObject); logFile?.Flush(); };
        TaskScheduler.UnobservedTaskException += (_, e) => Console.WriteLine("[Program] Unobserved task exception: " + e.Exception);

        Console.WriteLine("[Program] " + Environment.OSVersion + ", .NET " + Environment.Version + ", " + (Environment.Is64BitProcess ? "64" : "32") + "-bit, culture " + System.Globalization.CultureInfo.CurrentCulture.Name);
        Console.WriteLine("[Program] Start: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        try
        {
            using KingsValleyGame game = new KingsValleyGame();
            if (OperatingSystem.IsMacOS())
            {
                game.Components.Add(new MacDockIconComponent(game));
            }
            game.Run();
        }
        catch (Exception exception)
        {
            Console.WriteLine("[Program] FATAL EXCEPTION: " + exception);
            logFile?.Flush();
            // A bare throw keeps the original stack trace, and the finally block below still runs
            // first.
            throw;
        }
        finally
        {
            // CancelAndWait returns false when the 15-second limit is reached.
            if (!AudioBootstrap.CancelAndWait(TimeSpan.FromSeconds(15)))
            {
                Console.WriteLine("[Program] Extraction shutdown reached its time limit; incomplete staging was not published.");
            }
        }

        // This line is reached only after a normal exit, because the catch block rethrows.
        Console.WriteLine("[Program] Finished: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        logFile?.Flush();
    }
}

/// <summary>Writes diagnostics to two targets at once (console plus log file).</summary>
internal sealed class TeeWriter : TextWriter
{
    private readonly TextWriter _console;
    private readonly TextWriter _file;
    public TeeWriter(TextWriter console, TextWriter file) { _console = console; _file = file; }
    /// <summary>
    /// Reports the console's encoding, although the file writer always encodes UTF-8.
    /// </summary>
    public override Encoding Encoding => _console.Encoding;
    /// <summary>
    /// TextWriter overloads that are not overridden here are routed by the base class through these
    /// methods, so both targets receive all text.
    /// </summary>
    public override void Write(char value) { _console.Write(value); _file.Write(value); }
    public override void Write(string? value) { _console.Write(value); _file.Write(value); }
    public override void WriteLine(string? value) { _console.WriteLine(value); _file.WriteLine(value); }
}

/// <summary>
/// Sets the application's Dock icon on macOS. The attempt is repeated on
/// each update until it succeeds, after which the component disables itself.
/// </summary>
internal sealed class MacDockIconComponent : GameComponent
{
    /// <summary>
    /// Set only after the icon has actually been applied.
    /// </summary>
    private bool _applied;

    public MacDockIconComponent(Game game) : base(game)
    {
    }

    public override void Initialize()
    {
        base.Initialize();
        // Tries once at startup; if that fails, Update keeps retrying.
        ApplyOnce();
    }

    public override void Update(GameTime gameTime)
    {
        if (!_applied)
        {
            ApplyOnce();
        }

        base.Update(gameTime);
    }

    private void ApplyOnce()
    {
        if (!MacDockIcon.TryUseBundleIcon())
        {
            return;
        }

        _applied = true;
        // Disabling the component stops MonoGame from calling Update, which ends the retries.
        Enabled = false;
    }
}

/// <summary>
/// Calls the Objective-C runtime through raw function pointers. Each failure returns false instead
/// of throwing.
/// </summary>
internal static class MacDockIcon
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint RegisterSelector([MarshalAs(UnmanagedType.LPStr)] string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint SendMessage0(nint receiver, nint selector);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint SendMessage1(nint receiver, nint selector, nint argument);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SendVoidMessage1(nint receiver, nint selector, nint argument);

    public static bool TryUseBundleIcon()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        try
        {
            // Tries the absolute system path first, then a search by library name.
            if (!NativeLibrary.TryLoad("/usr/lib/libobjc.A.dylib", out nint objc) &&
                !NativeLibrary.TryLoad("libobjc.A.dylib", out objc))
            {
                return false;
            }

            if (!NativeLibrary.TryGetExport(objc, "objc_getClass", out nint getClassPointer) ||
                !NativeLibrary.TryGetExport(objc, "sel_registerName", out nint registerSelectorPointer) ||
                !NativeLibrary.TryGetExport(objc, "objc_msgSend", out nint sendPointer))
            {
                return false;
            }

            // objc_msgSend has no fixed signature, so the same pointer is bound to three delegate
            // types, one for each argument and return shape used.
            GetClass getClass = Marshal.GetDelegateForFunctionPointer<GetClass>(getClassPointer);
            RegisterSelector registerSelector = Marshal.GetDelegateForFunctionPointer<RegisterSelector>(registerSelectorPointer);
            SendMessage0 send0 = Marshal.GetDelegateForFunctionPointer<SendMessage0>(sendPointer);
            SendMessage1 send1 = Marshal.GetDelegateForFunctionPointer<SendMessage1>(sendPointer);
            SendVoidMessage1 sendVoid1 = Marshal.GetDelegateForFunctionPointer<SendVoidMessage1>(sendPointer);

            nint application = getClass("NSApplication");
            nint image = getClass("NSImage");
            nint nsString = getClass("NSString");
            // A zero handle means the class is not present (nil).
            if (application == 0 || image == 0 || nsString == 0)
            {
                return false;
            }

            nint sharedApplication = send0(application, registerSelector("sharedApplication"));
            if (sharedApplication == 0)
            {
                return false;
            }

            // Tries the asset-catalog name first, then the .icns file name.
            nint icon = ImageNamed(image, nsString, registerSelector, send1, "AppIcon");
            if (icon == 0)
            {
                icon = ImageNamed(image, nsString, registerSelector, send1, "AppIcon.icns");
            }
            if (icon == 0)
            {
                return false;
            }

            sendVoid1(sharedApplication, registerSelector("setApplicationIconImage:"), icon);
            return true;
        }
        catch
        {
            // Any failure, including errors while marshalling, becomes false, so the component
            // tries again next frame.
            return false;
        }
    }

    private static nint ImageNamed(nint nsImage, nint nsString, RegisterSelector selector, SendMessage1 send1, string name)
    {
        // The UTF-8 copy lives in unmanaged memory and is freed in finally. By then
        // stringWithUTF8String: has copied the bytes into its own string.
        nint nativeName = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            nint stringValue = send1(nsString, selector("stringWithUTF8String:"), nativeName);
            // A nil NSString yields 0 without sending imageNamed:.
            return stringValue == 0 ? 0 : send1(nsImage, selector("imageNamed:"), stringValue);
        }
        finally
        {
            Marshal.FreeCoTaskMem(nativeName);
        }
    }
}
