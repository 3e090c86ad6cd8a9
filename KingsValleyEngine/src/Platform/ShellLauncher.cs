using System.Diagnostics;

namespace KingsValley.Engine.Platform;

/// <summary>Opens a file or folder with the desktop's default application.</summary>
public static class ShellLauncher
{
    /// <summary>False when the opener could not be started.</summary>
    public static bool Open(string path)
    {
        try
        {
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(path) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [path]) { UseShellExecute = false };
            using var process = Process.Start(start);
            return process != null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ShellLauncher] cannot open {path}: {ex.Message}");
            return false;
        }
    }
}
