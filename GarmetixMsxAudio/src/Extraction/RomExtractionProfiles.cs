using System.Security.Cryptography;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>The table of known cartridges, by game and variant, identified by the SHA-1 of the image.</summary>
public static class RomExtractionProfiles
{
    const string KingsValley2 = "kings-valley-2";

    static IEnumerable<RomExtractionProfile> Table()
    {
        yield return Profile("msx1", "KonamiSCC", null,
            "cfd872d005b7bd4cdd6e06c4c0162191f0b0415d",
            "cb612cbfdf79dabe55164b386ca956a3e187bef7",
            "7f6c5ec94d35981547a277c308ea9c2d2ab92e0f");
        // This dump carries no SCC of its own and needs one in slot 2.
        yield return Profile("msx1", "Konami", 2,
            "f3306e6f25d111da21ce66db3404f5f48acb25a1");
        yield return Profile("msx2", "KonamiSCC", null,
            "0c7e0b618c72e7ca08bd756c3103b46e5c580c04",
            "5ec8811254dc762c6852289a08acf22954404f0d",
            "9ef68fecc91bf5066b9eb9a796412ab00e5746bf",
            "b5acea41aeabb5daa4183953f800d47db0c39fb5",
            "22704b82d159d963f1192d7a81810aa2be8b6042",
            "89d96d4b92d9a1c220cae0240cf0c00f310d14aa",
            "fa750d3f622717fd1dfd0b2740fe69b49ba62ac8");
        yield return Profile("msx2", "Konami", 2,
            "f25628e474035e6bf0440b274c5df04f94c49fb8");
        yield return Profile("msx2-contest", "ASCII16", null,
            "2e0436303648097e8e936c5467574aff5e3f1517",
            "376b4785cab7d60cc083f0c03bd5e8ea2fee8205",
            "4a157e6e217f6af4ab3dec5d7dd5188e5cef7954",
            "e7b0a7b083d2f5bb12fb4ea6b2e822ee6330a15e");
    }

    static RomExtractionProfile Profile(string variant, string romType, int? externalSccSlot, params string[] sha1) => new()
    {
        GameId = KingsValley2,
        Variant = variant,
        RomType = romType,
        ExternalSccSlot = externalSccSlot,
        RomSha1 = sha1
    };

    /// <summary>The profile that lists this image's SHA-1, or null for an image nobody has verified.</summary>
    public static RomExtractionProfile? FindForRom(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        string sha1 = Convert.ToHexString(SHA1.HashData(rom));
        return Table().FirstOrDefault(p => p.RomSha1.Contains(sha1, StringComparer.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<RomExtractionProfile> FindAllByGameVariant(string gameId, string variant) =>
        [.. Table().Where(p => p.GameId == gameId && p.Variant == variant)];

    /// <summary>
    /// True when the package exists, reads, and was completely captured from an image this profile
    /// accepts (and, when <paramref name="romSha1"/> is given, from that very image).
    /// </summary>
    public static bool IsCurrentPackage(string packagePath, RomExtractionProfile profile, string? romSha1)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath)) return false;
        try
        {
            using var library = MsxAudioLibrary.Load(packagePath);
            var identity = library.Manifest.Identity;
            return identity is { Complete: true } &&
                identity.GameId == profile.GameId && identity.Variant == profile.Variant &&
                profile.RomSha1.Contains(identity.RomSha1, StringComparer.OrdinalIgnoreCase) &&
                (romSha1 is null || string.Equals(identity.RomSha1, romSha1, StringComparison.OrdinalIgnoreCase)) &&
                library.Songs.Count + library.Clips.Count > 0;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
