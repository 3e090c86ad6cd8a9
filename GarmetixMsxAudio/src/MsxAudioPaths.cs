namespace Garmetix.MsxAudio;

/// <summary>Where audio packages live inside a per-user collection of extracted cartridges.</summary>
public static class MsxAudioPaths
{
    /// <summary>Default collection root, for example ~/.local/share/Garmetix/MsxAudio on Linux.</summary>
    public static string Home => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Garmetix", "MsxAudio");

    /// <summary>&lt;root&gt;/&lt;gameId&gt;/&lt;variant&gt;/Audio/audio.msxaudio.</summary>
    public static string PackagePath(string gameId, string variant, string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        ArgumentException.ThrowIfNullOrWhiteSpace(variant);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        return Path.Combine(Path.GetFullPath(root), gameId, variant, "Audio", "audio.msxaudio");
    }
}
