// STAND-IN for the maker's MsxScope installer, which downloads the external PSG/SCC player from
// the maker's release server. That server is out of reach here, so this one finds no release:
// GetLatestAsync and InstallAsync fail with a clear message. Locate still finds a player that was
// installed by hand. Compiled into Garmetix.MsxAudio (see its csproj).

using System.Runtime.InteropServices;

namespace Garmetix.MsxAudio.Extraction;

public static class MsxScopeInstaller
{
    const string Unreachable = "No MsxScope release is available: the release server cannot be reached from this build.";

    public sealed record Release(string Tag);

    /// <summary>The player is published for Windows only.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    public static string ExecutableName => OperatingSystem.IsWindows() ? "MSXScope.exe" : "MSXScope";

    /// <summary>The release asset for this machine, or null where no player is published.</summary>
    public static string? AssetName => IsSupported
        ? "MSXScope-win-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() + ".zip"
        : null;

    /// <summary>The installed player, or null.</summary>
    public static string? Locate()
    {
        string path = Path.Combine(MsxAudioPaths.Home, "MSXScope", ExecutableName);
        return File.Exists(path) ? path : null;
    }

    public static Task<Release> GetLatestAsync(CancellationToken token) =>
        Task.FromException<Release>(new InvalidOperationException(Unreachable));

    public static Task<string> InstallAsync(Release release, IProgress<(long Received, long Total)>? progress, CancellationToken token) =>
        Task.FromException<string>(new InvalidOperationException(Unreachable));
}
