/*
 * Produces an English Contest ROM by checking the input cartridge's SHA-1 against two accepted
 * sources and applying an IPS patch from an archive embedded in the assembly. Prepare chooses the
 * expected output hash from whichever source matched and returns a cached image when its size and
 * hash agree. Otherwise it verifies the embedded archive's SHA-256, writes it to disk, reads the
 * patch entry through VerifiedPatchArchive and calls Apply, which checks both the input and the
 * 131072-byte output. Any other ROM, or the language variable set to "jp", returns the input path
 * unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Engine.Extraction;

/// <summary>Creates the English Contest image from a verified original ROM.</summary>
public static class ContestEnglishPatch
{
    /// <summary>Distributed Contest ROM accepted as a translation source.</summary>
    public const string SourceSha1 = "4a157e6e217f6af4ab3dec5d7dd5188e5cef7954";
    /// <summary>English Contest image produced from <see cref="SourceSha1"/>.</summary>
    public const string EnglishSha1 = "e7b0a7b083d2f5bb12fb4ea6b2e822ee6330a15e";
    /// <summary>Official The MSX Archive Contest ROM.</summary>
    public const string OriginalSourceSha1 = "2e0436303648097e8e936c5467574aff5e3f1517";
    /// <summary>Official English FRS Contest translation.</summary>
    public const string OfficialEnglishSha1 = "376b4785cab7d60cc083f0c03bd5e8ea2fee8205";
    /// <summary>Official FRS 1.1 archive.</summary>
    public const string ArchiveUrl =
        "https://patches.example/files/KingsValley_II_EnhancementPatches.zip";
    public const string ArchiveSha256 = "9CF7DA18F79FA0778A7CFEE0971C434977CEE14E05AFB93B17D11A1A3B8393E4";
    private const string PatchSha256 = "6673E48BA0703965B5F377662BDBDE7909B6F62CFC0BE92504E850E3638D9E6F";

    /// <summary>
    /// Prepares the English Contest image and caches it below the collection root.
    /// </summary>
    public static string Prepare(string resolvedRom, string collectionRoot,
        System.Action<string> status, System.Threading.CancellationToken token)
    {
        byte[] rom = File.ReadAllBytes(resolvedRom);
        string contestHash = Hash(rom);
        // Both an unrecognised hash and the "jp" setting return the caller's own path, so callers
        // always get a usable ROM path back.
        if ((contestHash != SourceSha1 && contestHash != OriginalSourceSha1) ||
            System.Environment.GetEnvironmentVariable("KINGSVALLEY_CONTEST_LANGUAGE") == "jp")
            return resolvedRom;

        string expected = contestHash == OriginalSourceSha1 ? OfficialEnglishSha1 : EnglishSha1;
        string cacheDirectory = Path.Combine(collectionRoot, ".rom-cache", "kings-valley-2", "english");
        string cached = Path.Combine(cacheDirectory, expected + ".rom");
        // A cache hit needs the file to exist, be exactly 131072 bytes and match the expected
        // hash; a truncated or altered file falls through and is regenerated.
        if (File.Exists(cached) && new FileInfo(cached).Length == 131072 &&
            Hash(File.ReadAllBytes(cached)) == expected) return cached;

        status("Preparing English Contest translation: verifying the bundled FRS patch...");
        string archive = Path.Combine(collectionRoot, ".patches", "FRS-KingsValleyII-1.1",
            "KingsValley_II_EnhancementPatches.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        // The resource is buffered in memory so its SHA-256 can be checked before anything reaches
        // disk. A missing resource or a wrong hash throws first, and the archive file on disk is
        // overwritten each time this path runs.
        using (Stream resource = typeof(ContestEnglishPatch).Assembly.GetManifestResourceStream(
            "KingsValley.FRS.Patches.zip") ?? throw new InvalidDataException("The bundled FRS archive is missing."))
        using (MemoryStream copy = new())
        {
            resource.CopyTo(copy);
            byte[] bundled = copy.ToArray();
            if (!Convert.ToHexString(SHA256.HashData(bundled)).Equals(ArchiveSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The bundled FRS archive failed its SHA-256 check.");
            File.WriteAllBytes(archive, bundled);
        }
        // The asynchronous read is waited on synchronously, with the archive hash and the patch
        // entry's own hash both passed in for checking.
        byte[] patch = VerifiedPatchArchive.ReadAsync(new Uri(ArchiveUrl), archive, ArchiveSha256,
            "KVAL2G.IPS", PatchSha256, token).GetAwaiter().GetResult();
        byte[] english = Apply(rom, patch);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(cacheDirectory);
        // Writing to a uniquely named temporary file and then moving it over the cache path means
        // a partial image never sits under the cached name. The finally block removes the leftover
        // file on cancellation or failure.
        string temporary = cached + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, english);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, cached, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return cached;
    }

    /// <summary>
    /// Apply repeats the source checks so it can be called on its own, and it accepts only the
    /// output hash paired with the matched source.
    /// </summary>
    public static byte[] Apply(byte[] source, byte[] patch)
    {
        string sourceHash = Hash(source);
        if (source.Length != 131072 ||
            (sourceHash != SourceSha1 && sourceHash != OriginalSourceSha1))
            throw new InvalidDataException("This cartridge is not a validated Contest translation source.");
        string expectedHash = sourceHash == OriginalSourceSha1 ? OfficialEnglishSha1 : EnglishSha1;
        byte[] english = IpsPatch.Apply(source, patch, 131072);
        if (english.Length != 131072 || Hash(english) != expectedHash)
            throw new InvalidDataException("The English Contest cartridge failed its SHA-1 check.");
        return english;
    }

    /// <summary>
    /// Lowercase hex is needed because the constants are lowercase and are compared with the
    /// case-sensitive == operator.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
}
