using System.Diagnostics;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Installs the MsxScope PSG/SCC player and opens the game's audio package in it.
///
/// The player is not bundled. On first use its latest release is fetched and installed
/// in the background, after which the button just launches it.
/// </summary>
public static class MusicPlayer
{
    /// <summary>
    /// Guards _progress, which the download's progress callback writes and Status reads.
    /// </summary>
    private static readonly object Gate = new();
    private static Task<string> _task;
    private static CancellationTokenSource _cancel;
    private static double _progress;

    /// <summary>
    /// Read into a local so the null check and IsCompleted see the same task, even if the install's
    /// finally clears the field.
    /// </summary>
    public static bool IsRunning { get { var t = _task; return t is not null && !t.IsCompleted; } }

    /// <summary>What the button says: OPEN when the player is there, GET when it still needs fetching.</summary>
    public static string Status
    {
        get
        {
            lock (Gate)
            {
                if (IsRunning)
                    // ASCII only: the UI font has no braille/ellipsis glyphs and warns on anything missing.
                    return _progress > 0 ? $"{_progress * 100:0}%" : "GETTING";
                return Exists ? "OPEN" : "GET";
            }
        }
    }

    public static bool Exists => FindPlayer() is not null;

    /// <summary>
    /// Opens <paramref name="packagePath"/> in the player, installing the player first if it
    /// is not there yet. Returns immediately; the download runs in the background.
    /// </summary>
    public static bool Open(string packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            Console.WriteLine($"[MusicPlayer] no audio package");
            return false;
        }

        var player = FindPlayer();
        if (player is not null)
        {
            Launch(player, packagePath);
            return true;
        }

        // Where the installer is unsupported, only a player already on disk can be used.
        if (!MsxScopeInstaller.IsSupported)
        {
            Console.WriteLine($"[MusicPlayer] the player is only available on Windows");
            return false;
        }
        // Only one install runs at a time; a repeat call returns true without starting another.
        if (IsRunning) return true;

        lock (Gate) _progress = 0;
        // A fresh source is made for each install; Cancel disposes it and sets the field to null.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _task = Task.Run(async () =>
        {
            try
            {
                var release = await MsxScopeInstaller.GetLatestAsync(token).ConfigureAwait(false);
                // Created inside Task.Run, so no synchronization context is captured and callbacks
                // run on pool threads; hence the lock.
                var progress = new Progress<(long Received, long Total)>(p =>
                {
                    // An unknown total (0) reports 0, which shows "GETTING", instead of dividing
                    // by zero.
                    lock (Gate) _progress = p.Total > 0 ? (double)p.Received / p.Total : 0;
                });
                var exe = await MsxScopeInstaller.InstallAsync(release, progress, token).ConfigureAwait(false);
                Console.WriteLine($"[MusicPlayer] installed {release.Tag} -> {exe}");
                // Opens the package requested when the install started.
                Launch(exe, packagePath);
                return exe;
            }
            catch (OperationCanceledException) { Console.WriteLine($"[MusicPlayer] install cancelled"); return null; }
            catch (Exception ex) { Console.WriteLine($"[MusicPlayer] install failed: {ex.Message}"); return null; }
            finally { lock (Gate) _progress = 0; _task = null; }
        });
        return true;
    }

    public static void Cancel()
    {
        _cancel?.Cancel();
        _cancel?.Dispose();
        _cancel = null;
    }

    private static void Launch(string exe, string packagePath)
    {
        try
        {
            // The path is quoted so spaces in it survive as one argument.
            Process.Start(new ProcessStartInfo(exe, $"\"{packagePath}\"") { UseShellExecute = true });
            Console.WriteLine($"[MusicPlayer] {Path.GetFileName(exe)} <- {Path.GetFileName(packagePath)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MusicPlayer] could not start: {ex.Message}");
        }
    }

    /// <summary>
    /// The player lives where MsxScopeInstaller put it, but KINGSVALLEY_PLAYER or the
    /// game's own folder can provide one instead.
    /// </summary>
    private static string FindPlayer()
    {
        // The override may name the executable itself or the folder holding it.
        var overrideDirectory = Environment.GetEnvironmentVariable("KINGSVALLEY_PLAYER");
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            if (File.Exists(overrideDirectory)) return overrideDirectory;
            var candidate = Path.Combine(overrideDirectory, MsxScopeInstaller.ExecutableName);
            if (File.Exists(candidate)) return candidate;
        }

        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var candidate in new[]
        {
            Path.Combine(baseDirectory, MsxScopeInstaller.ExecutableName),
            Path.Combine(baseDirectory, "player", MsxScopeInstaller.ExecutableName),
        })
            if (File.Exists(candidate)) return candidate;

        // The installer's own location is tried only after the override and the game's folders.
        return MsxScopeInstaller.Locate();
    }
}
