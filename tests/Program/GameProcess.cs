using System.Diagnostics;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Tests.Program;

/// <summary>Tests that start the built program share one log file beside it, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramCollection
{
    public const string Name = "Program";
}

/// <summary>What one run of the program left behind.</summary>
internal sealed record GameResult(int ExitCode, string Log, string Screenshot)
{
    public bool ScreenshotHasDetail
    {
        get
        {
            if (!File.Exists(Screenshot)) return false;
            var png = PngRgba.Decode(File.ReadAllBytes(Screenshot));
            return png.Pixels.Chunk(4).Select(p => BitConverter.ToUInt32(p)).Distinct().Skip(1).Any();
        }
    }
}

/// <summary>
/// Starts the built program as the README says, under a virtual display, with its own user data,
/// ROM folder and per-user folders in a temporary directory.
/// </summary>
internal sealed class GameProcess : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("kv-game-").FullName;
    public string UserData => Path.Combine(Root, "user");
    public string RomDirectory => Path.Combine(Root, "roms");
    /// <summary>The per-user data folder; the extraction collection lives under it.</summary>
    public string DataHome => Path.Combine(Root, "data");
    public string CollectionRoot => Path.Combine(DataHome, "Garmetix", "MsxAudio");
    public Dictionary<string, string> Environment { get; } = new();

    public GameProcess()
    {
        Directory.CreateDirectory(RomDirectory);
        Environment["KINGSVALLEY_USER_DATA"] = UserData;
        Environment["KINGSVALLEY_ROM_DIR"] = RomDirectory;
        Environment["XDG_DATA_HOME"] = DataHome;
        Environment["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
        Environment["ALSOFT_DRIVERS"] = "null";
    }

    /// <summary>The folder of the built program (KingsValley), in the configuration these tests were built in.</summary>
    public static string ProgramDirectory
    {
        get
        {
            // Built with --artifacts-path, the program sits beside the tests: bin/KingsValley/<configuration>.
            var tests = new DirectoryInfo(AppContext.BaseDirectory);
            string artifacts = Path.Combine(tests.Parent!.Parent!.FullName, "KingsValley", tests.Name);
            if (File.Exists(Path.Combine(artifacts, "KingsValley2.dll"))) return artifacts;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "KingsValley.sln"))) dir = dir.Parent!;
            string configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            return Path.Combine(dir.FullName, "KingsValley", "bin", configuration, "net10.0");
        }
    }

    /// <summary>Runs the program until it exits by itself (a screenshot, a script), or kills it after the timeout.</summary>
    public GameResult Run(string? startScene, int timeoutSeconds = 90)
    {
        string screenshot = Path.Combine(Root, "shot.png");
        var start = new ProcessStartInfo("xvfb-run", ["-a", "-s", "-screen 0 1280x1024x24", "dotnet", "KingsValley2.dll"])
        {
            WorkingDirectory = ProgramDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in Environment) start.Environment[key] = value;
        if (startScene != null) start.Environment["KINGSVALLEY_START_SCENE"] = startScene;
        if (!Environment.ContainsKey("KINGSVALLEY_SCREENSHOT") && !Environment.ContainsKey("KINGSVALLEY_CAPTURE_DIR"))
            start.Environment["KINGSVALLEY_SCREENSHOT"] = screenshot;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(timeoutSeconds))) process.Kill(entireProcessTree: true);
        process.WaitForExit();
        string logPath = Path.Combine(ProgramDirectory, "kingsvalley2.log");
        string log = File.Exists(logPath) ? File.ReadAllText(logPath) : output.Result + errors.Result;
        return new GameResult(process.ExitCode, log, Environment.GetValueOrDefault("KINGSVALLEY_SCREENSHOT", screenshot));
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
