using System.Diagnostics;

namespace KingsValley.Engine.Platform;

/// <summary>
/// The desktop's own file dialog (zenity or kdialog, whichever is installed), run as a child
/// process. Without either, <see cref="IsAvailable"/> is false and callers offer drag-and-drop.
/// </summary>
public static class RomPicker
{
    private static readonly Lazy<string?> Tool = new(() => new[] { "zenity", "kdialog" }.FirstOrDefault(OnPath));

    public static bool IsAvailable => Tool.Value != null;

    /// <summary>Blocks until the player picks a .rom, .bin or .zip file; null when cancelled.</summary>
    public static string? Pick(string title) => Run(title, save: false, "", "*.rom *.ROM *.bin *.BIN *.zip *.ZIP");

    public static Task<string?> PickAsync(string title) => Task.Run(() => Pick(title));

    /// <summary>Runs the dialog and returns the chosen path, or null when it was cancelled or failed.</summary>
    internal static string? Run(string title, bool save, string defaultName, string patterns)
    {
        if (Tool.Value is not { } tool) return null;
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, UseShellExecute = false };
        if (tool == "zenity")
        {
            start.ArgumentList.Add("--file-selection");
            start.ArgumentList.Add("--title=" + title);
            start.ArgumentList.Add("--file-filter=" + patterns);
            if (save) { start.ArgumentList.Add("--save"); start.ArgumentList.Add("--confirm-overwrite"); }
            if (defaultName.Length > 0) start.ArgumentList.Add("--filename=" + defaultName);
        }
        else
        {
            start.ArgumentList.Add(save ? "--getsavefilename" : "--getopenfilename");
            start.ArgumentList.Add(defaultName.Length > 0 ? defaultName : ".");
            start.ArgumentList.Add(patterns);
            start.ArgumentList.Add("--title");
            start.ArgumentList.Add(title);
        }
        try
        {
            using var process = Process.Start(start)!;
            string path = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode == 0 && path.Length > 0 ? path : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RomPicker] {tool} failed: {ex.Message}");
            return null;
        }
    }

    private static bool OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, name)));
}
