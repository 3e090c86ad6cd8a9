/*
 * Finds candidate ROM files in several directories, fingerprints each with SHA-1 and turns it into
 * a ScannedRomInfo with a display tag, description and MSX1/MSX2 flavor. It also deletes extracted
 * graphics and audio output and opens the roms folder in the platform shell. ScanRoms drives the
 * main flow: it builds the directory list, filters files by extension, hands each one to
 * InspectRomFile and sorts the results. InspectRomFile matches the hash against several catalogues
 * in a fixed order, where the first match wins, and otherwise falls back to size, file-name and
 * header heuristics. The set of supported hashes is built lazily once from the extraction profiles
 * of every cartridge variant and is shared with ScannedRomInfo.IsSupported.
 */
using System.Collections.Immutable;
using System.Linq;
using KingsValley.Core;
using KingsValley.Engine.Assets;
using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.MonoGame;

namespace KingsValley.Engine.Extraction;

/// <summary>Represents metadata about an inspected and scanned ROM file in the local folder.</summary>
public sealed record ScannedRomInfo(
    string FilePath,
    string FileName,
    long SizeBytes,
    string Sha1,
    ScannedRomFlavor Flavor,
    string DisplayTag,
    string Description)
{
    /// <summary>Indicates whether this ROM belongs to a revision with verified content extraction profiles.</summary>
    public bool IsSupported => RomFolderManager.SupportsSha1(Sha1);

    /// <summary>Variant of this ROM expressed as either "msx1" or "msx2".</summary>
    public string Variant => (from variant in CartridgeVariants.All
                              let profile = RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", variant)
                              where profile.Any(p => p.RomSha1.Contains(Sha1, StringComparer.OrdinalIgnoreCase))
                              select variant).FirstOrDefault();
}

/// <summary>Centralizes cross-platform creation, scanning, purging, and reporting of the roms folder.</summary>
public static class RomFolderManager
{
    /// <summary>SHA-1 hash of a supported MSX1 ROM image (RC-760).</summary>
    public const string Msx1Rc760Sha1 = "CFD872D005B7BD4CDD6E06C4C0162191F0B0415D";
    /// <summary>SHA-1 hash of a supported MSX1 ROM image (FrS version).</summary>
    public const string Msx1FrsSha1 = "CB612CBFDF79DABE55164B386CA956A3E187BEF7";
    /// <summary>SHA-1 hash of a supported MSX2 ROM image (RC-761).</summary>
    public const string Msx2Rc761Sha1 = "F25628E474035E6BF0440B274C5DF04F94C49FB8";
    /// <summary>SHA-1 hash of a supported MSX2 SCC ROM image.</summary>
    public const string Msx2Rc761SccSha1 = "0C7E0B618C72E7CA08BD756C3103B46E5C580C04";
    /// <summary>SHA-1 hash of a supported MSX2 boot-hack ROM image.</summary>
    public const string Msx2BootHackSha1 = "74EEAA99BFF38B332F64E9E9F7775F834D1842E7";
    /// <summary>
    /// Built on first access and cached for the life of the process; the default Lazy mode makes
    /// that first build thread-safe. Hashes listed for more than one variant collapse into a single
    /// entry. Lookups ignore case, so lowercase profile entries still match the uppercase hex that
    /// ComputeSha1 produces.
    /// </summary>
    private static readonly Lazy<HashSet<string>> SupportedHashes = new(() =>
        CartridgeVariants.All
            .SelectMany(variant => RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", variant))
            .SelectMany(profile => profile.RomSha1)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Depends only on the extraction profiles, so a hash that InspectRomFile recognises through
    /// another catalogue or a constant can still report as unsupported.
    /// </summary>
    internal static bool SupportsSha1(string sha1) => SupportedHashes.Value.Contains(sha1);

    /// <summary>Primary roms directory in the user's application data folder (e.g. %APPDATA% on Windows).</summary>
    public static string DefaultRomsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "KingsValley",
        "roms");

    /// <summary>Portable roms directory located inside the game's install folder (next to .exe).</summary>
    public static string PortableRomsDirectory { get; } = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "roms");

    /// <summary>
    /// Ensures that the primary roms directory is created on the file system if missing.
    /// </summary>
    public static void EnsureDirectories()
    {
        // A failure to create the folder is only logged. Callers carry on: ScanRoms skips the
        // missing folder through its Directory.Exists check, and OpenRomsFolder falls back to the
        // base directory.
        try
        {
            if (!Directory.Exists(DefaultRomsDirectory))
            {
                Directory.CreateDirectory(DefaultRomsDirectory);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RomFolderManager] Failed to create roms directory: {ex.Message}");
        }
    }

    /// <summary>
    /// Scans known roms folder directories and standard fallbacks for compatible ROM files.
    /// </summary>
    /// <returns>List of scanned ROM metadata entries.</returns>
    public static IReadOnlyList<ScannedRomInfo> ScanRoms()
    {
        EnsureDirectories();
        var results = new List<ScannedRomInfo>();
        // Shared across all search directories and keyed on the path string as enumerated,
        // ignoring case. A file reached twice through the same spelling is therefore inspected
        // only once.
        var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The default folder is searched first, then the executable's own folder, so ROMs dropped
        // directly beside the program are also found.
        var searchDirs = new List<string>
        {
            DefaultRomsDirectory,
            AppDomain.CurrentDomain.BaseDirectory
        };

        // The portable folder is added only when it exists and is not the same path as the default
        // folder.
        if (Directory.Exists(PortableRomsDirectory) && !string.Equals(DefaultRomsDirectory, PortableRomsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            searchDirs.Add(PortableRomsDirectory);
        }

        // Developer / Override search directories
        var envRomsDir = Environment.GetEnvironmentVariable("KINGSVALLEY_ROM_DIR");
        if (!string.IsNullOrWhiteSpace(envRomsDir))
        {
            // The override replaces the whole list rather than extending it, so only that one
            // directory is scanned. GetFullPath resolves a relative value against the current
            // working directory.
            searchDirs = [Path.GetFullPath(envRomsDir)];
        }

        // This path points four levels above the base directory. It is searched only when no
        // override is set and the folder exists.
        var devRomsDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..",
            "tools", "kv2-extract", "work", "rom");

        if (string.IsNullOrWhiteSpace(envRomsDir) && Directory.Exists(devRomsDir))
        {
            searchDirs.Add(Path.GetFullPath(devRomsDir));
        }

        foreach (var dir in searchDirs)
        {
            // Covers the default folder when creating it failed, and an override that names a
            // missing directory.
            if (!Directory.Exists(dir))
            {
                continue;
            }

            // One try block wraps the whole enumeration of a directory. An exception here abandons
            // the rest of that directory, but the remaining directories are still scanned. Errors
            // inside InspectRomFile are caught there and do not reach this block.
            try
            {
                // EnumerateFiles with no pattern lists only top-level files, so subfolders are not
                // searched.
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    // Add returns false for a path already seen in an earlier directory.
                    if (!scannedPaths.Add(file))
                    {
                        continue;
                    }

                    var ext = Path.GetExtension(file);
                    // Only these four extensions are inspected, compared without case: "game.ROM"
                    // passes, while "game.dsk" is skipped.
                    if (!ext.Equals(".rom", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".bin", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Unrecognised files still come back as an Unknown record and are listed. Null
                    // means the file was missing, empty or failed to inspect.
                    var romInfo = InspectRomFile(file);
                    if (romInfo is not null)
                    {
                        results.Add(romInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RomFolderManager] Error scanning {dir}: {ex.Message}");
            }
        }

        // MSX1 entries come first, then MSX2, then Unknown. Within each group entries are ordered
        // by file name with the default culture-sensitive comparison, and OrderBy keeps ties in
        // input order.
        return results
            .OrderBy(r => r.Flavor switch
            {
                ScannedRomFlavor.Msx1 => 0,
                ScannedRomFlavor.Msx2 => 1,
                _ => 2
            })
            .ThenBy(r => r.FileName)
            .ToList();
    }

    /// <summary>
    /// Inspects a ROM file by extracting image content (unpacking ZIPs) and verifying its SHA-1 fingerprint.
    /// </summary>
    /// <param name="filePath">Absolute or relative path to the ROM binary or archive.</param>
    /// <returns>Scanned ROM metadata, or null if the file is not a valid ROM.</returns>
    public static ScannedRomInfo? InspectRomFile(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Missing or zero-length files are rejected before any hashing or archive handling.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                return null;
            }

            // 1. Resolve the active ROM image (extracts .zip if applicable)
            var activeRomPath = RomFile.Resolve(filePath);
            
            // 2. Compute SHA-1 fingerprint of the active image
            var sha1Hex = ComputeSha1(activeRomPath);
            // The size comes from the path returned by RomFile.Resolve, which can differ from
            // filePath. FilePath and FileName, however, keep the file that was scanned.
            var activeFileInfo = new FileInfo(activeRomPath);
            var sizeBytes = activeFileInfo.Length;
            var fileName = fileInfo.Name;

            // 3. Check against known fingerprints (Supported declarative catalogue)
            var supported = SupportedCartridges.All.FirstOrDefault(entry => entry.Sha1.Equals(sha1Hex, StringComparison.OrdinalIgnoreCase));
            // The catalogue is checked first. A catalogue Variant of "msx1" maps to Msx1, and any
            // other value maps to Msx2.
            if (supported is not null)
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: supported.Variant == "msx1" ? ScannedRomFlavor.Msx1 : ScannedRomFlavor.Msx2,
                    DisplayTag: $"[{supported.Name}]",
                    Description: supported.Recommendation);
            }

            // This hash is reported as Msx2 with a "not implemented" description. Whether
            // IsSupported is true still depends only on the profile hashes.
            if (sha1Hex.Equals("c4e138d533525d4b9064b2c265c4d2fdc5fa898d", StringComparison.OrdinalIgnoreCase))
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: ScannedRomFlavor.Msx2,
                    DisplayTag: "[CUSTOM I/O CONVERSION]",
                    Description: "CUSTOM LOADER NOT IMPLEMENTED; SEE ROM GUIDE");
            }

            // The named constants are checked only after the catalogue, so a hash present in both
            // gets the catalogue's tag and description.
            if (string.Equals(sha1Hex, Msx1Rc760Sha1, StringComparison.OrdinalIgnoreCase))
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: ScannedRomFlavor.Msx1,
                    DisplayTag: "[MSX1 RC-760]",
                    Description: "ORIGINAL GOODMSX DUMP");
            }

            if (string.Equals(sha1Hex, Msx2Rc761Sha1, StringComparison.OrdinalIgnoreCase))
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: ScannedRomFlavor.Msx2,
                    DisplayTag: "[MSX2 RC-761]",
                    Description: "ORIGINAL KONAMI RC-761");
            }

            if (string.Equals(sha1Hex, Msx2Rc761SccSha1, StringComparison.OrdinalIgnoreCase))
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: ScannedRomFlavor.Msx2,
                    DisplayTag: "[MSX2 RC-761 SCC]",
                    Description: "MSX2 SCC ENHANCED DUMP");
            }

            if (string.Equals(sha1Hex, Msx2BootHackSha1, StringComparison.OrdinalIgnoreCase))
            {
                return new ScannedRomInfo(
                    FilePath: filePath,
                    FileName: fileName,
                    SizeBytes: sizeBytes,
                    Sha1: sha1Hex,
                    Flavor: ScannedRomFlavor.Msx2,
                    DisplayTag: "[MSX2 BOOT PATCH]",
                    Description: "MSX2 BOOT PATCHED DUMP");
            }

            // The last hash check walks the variants in CartridgeVariants.All order, and the first
            // variant whose kings-valley-2 profiles list the hash wins. For example, variant
            // "msx2" gives the tag "[MSX2 VERIFIED REVISION]", and any variant other than "msx1"
            // becomes Msx2.
            foreach (var variant in CartridgeVariants.All)
            {
                var profiles = RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", variant);
                if (profiles.Any(profile => profile.RomSha1.Contains(sha1Hex, StringComparer.OrdinalIgnoreCase)))
                {
                    return new ScannedRomInfo(
                        FilePath: filePath,
                        FileName: fileName,
                        SizeBytes: sizeBytes,
                        Sha1: sha1Hex,
                        Flavor: variant == "msx1" ? ScannedRomFlavor.Msx1 : ScannedRomFlavor.Msx2,
                        DisplayTag: $"[{variant.ToUpperInvariant()} VERIFIED REVISION]",
                        Description: "VERIFIED EXTRACTION PROFILE");
                }
            }

            // 4. Partial/Unsupported detection
            var flavor = ScannedRomFlavor.Unknown;
            var displayTag = "[UNKNOWN ROM]";
            // Integer division truncates the size, so 131071 bytes shows as "127 KB".
            var description = $"ROM FILE ({sizeBytes / 1024} KB)";

            // This tests the extension of the scanned file, not the resolved image. A zip with an
            // unrecognised hash therefore stays Unknown whatever its size.
            if (fileInfo.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                displayTag = "[ZIP ARCHIVE]";
                description = $"COMPRESSED ARCHIVE ({sizeBytes / 1024} KB)";
            }
            else if (sizeBytes == 128 * 1024 || sizeBytes == 256 * 1024)
            {
                // Standard MSX ROM sizes (128KB or 256KB)
                var header = ReadHeader(activeRomPath, 32);
                // Reading the "AB" marker needs at least two header bytes. It is used only when
                // the file name carries no hint, because the name checks below take priority.
                var isAB = header.Length >= 2 && header[0] == (byte)'A' && header[1] == (byte)'B';

                var nameUp = fileName.ToUpperInvariant();
                // The name is upper-cased with the invariant culture, so matching ignores case.
                // MSX1 hints are tested before MSX2 hints, so "kv2-msx1-scc.rom" becomes Msx1. A
                // 262144-byte "kv2_scc.rom" becomes Msx2 with "MSX2 CARTRIDGE (256 KB)".
                if (nameUp.Contains("MSX1") || nameUp.Contains("RC-760") || nameUp.Contains("RC760"))
                {
                    flavor = ScannedRomFlavor.Msx1;
                    displayTag = "[MSX1 CUSTOM]";
                    description = $"MSX1 CARTRIDGE ({sizeBytes / 1024} KB)";
                }
                else if (nameUp.Contains("MSX2") || nameUp.Contains("RC-761") || nameUp.Contains("RC761") || nameUp.Contains("SCC"))
                {
                    flavor = ScannedRomFlavor.Msx2;
                    displayTag = "[MSX2 CUSTOM]";
                    description = $"MSX2 CARTRIDGE ({sizeBytes / 1024} KB)";
                }
                else if (isAB)
                {
                    // An "AB" header with no name hint is classed as Msx1. Non-zip files whose
                    // size is neither 128 KB nor 256 KB keep the Unknown defaults.
                    flavor = ScannedRomFlavor.Msx1;
                    displayTag = "[MSX CARTRIDGE]";
                    description = $"MSX CARTRIDGE ({sizeBytes / 1024} KB)";
                }
            }

            return new ScannedRomInfo(
                FilePath: filePath,
                FileName: fileName,
                SizeBytes: sizeBytes,
                Sha1: sha1Hex,
                Flavor: flavor,
                DisplayTag: displayTag,
                Description: description);
        }
        catch (Exception ex)
        {
            // Any exception, including one from RomFile.Resolve or hashing, is logged and yields
            // null, so the file is left out of the scan results.
            Console.WriteLine($"[RomFolderManager] Failed to inspect {filePath}: {ex.Message}");
            return null;
        }
    }

    private static string ComputeSha1(string filePath)
    {
        // The whole file is hashed as a stream. Convert.ToHexString returns 40 uppercase hex
        // characters with no separators.
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha1.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }

    private static byte[] ReadHeader(string filePath, int bytes)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // The buffer is clipped to the file length, so a file shorter than the request gives a
            // shorter array.
            var buffer = new byte[Math.Min(bytes, stream.Length)];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }
        catch
        {
            // Any failure returns an empty array, which makes the "AB" check in InspectRomFile
            // false.
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Purges extracted graphics and audio folders cached under the engine's assets directory.
    /// </summary>
    public static bool PurgeExtractedContent()
    {
        // Uses AudioBootstrap.CollectionRoot as the root. The internal overload takes the root as
        // a parameter instead.
        return PurgeExtractedContent(AudioBootstrap.CollectionRoot);
    }

    internal static bool PurgeExtractedContent(string collectionRoot)
    {
        var purged = false;

        foreach (var variant in CartridgeVariants.All)
        {
            // For each variant, this removes the graphics package root and the folder that holds
            // the audio package path. The null-forgiving operator asserts that GetDirectoryName
            // returns a parent.
            var packageRoot = GraphicsLayout.GetRoot(collectionRoot, "kings-valley-2", variant);
            var audioRoot = Path.GetDirectoryName(
                MsxAudioPaths.PackagePath("kings-valley-2", variant, collectionRoot))!;

            foreach (var path in new[] { packageRoot, audioRoot })
            {
                if (!Directory.Exists(path)) continue;
                // Deletion is recursive and not caught here, so an IO error propagates to the
                // caller. Folders deleted before that error stay deleted.
                Directory.Delete(path, recursive: true);
                Console.WriteLine($"[RomFolderManager] Removed extracted data: {path}");
                purged = true;
            }
        }

        // True when at least one folder was removed, and false when none of them existed.
        return purged;
    }

    /// <summary>
    /// Opens the primary roms directory in a platform-native file explorer.
    /// </summary>
    /// <returns>true if the directory was opened successfully.</returns>
    public static bool OpenRomsFolder()
    {
        EnsureDirectories();
        // Falls back to the executable's folder when the roms folder could not be created.
        var targetDir = Directory.Exists(DefaultRomsDirectory) ? DefaultRomsDirectory : AppDomain.CurrentDomain.BaseDirectory;

        // Returns whatever ShellLauncher.Open reports for the chosen folder.
        return Engine.Platform.ShellLauncher.Open(targetDir);
    }
}

/// <summary>Enumerates recognized types of scanned ROM files.</summary>
public enum ScannedRomFlavor
{
    /// <summary>Unrecognized binary file.</summary>
    Unknown,
    /// <summary>MSX1 compatible cartridge file.</summary>
    Msx1,
    /// <summary>MSX2 compatible cartridge file.</summary>
    Msx2
}
