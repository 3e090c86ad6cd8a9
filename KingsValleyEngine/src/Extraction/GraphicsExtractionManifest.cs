/*
 * Describes one extraction output as a JSON document and decides whether a directory holding it is
 * complete and unaltered. Read loads the manifest and checks its shape, and Save writes it back as
 * indented JSON. Verify compares the manifest's fields, named checks and artifact list against the
 * inventory that the profile methods derive for a cartridge variant, then rehashes every listed
 * file on disk. Read only rejects malformed data; Verify alone decides whether a directory is
 * publishable.
 */
using Garmetix.MsxAudio.Extraction;
using KingsValley.Engine.Assets;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Path is relative to the manifest's directory, and Bytes and the hex Sha256 must both match the
/// file exactly for Verify to pass.
/// </summary>
public sealed record GraphicsArtifact(string Path, long Bytes, string Sha256, string Evidence);

public sealed record GraphicsCheck(string Component, string State, string Detail);

/// <summary>
/// Exact product contract. Every artifact is hashed and revalidated before publication.
/// </summary>
public sealed class GraphicsExtractionManifest
{
    public const string FileName = "graphics-manifest.json";
    public int Schema { get; set; } = 1;
    public int ProfileRevision { get; set; } = 1;
    public string GameId { get; set; } = "kings-valley-2";
    public string Variant { get; set; } = "";
    public string RomSha1 { get; set; } = "";
    public int StageLimit { get; set; }
    /// <summary>
    /// Verify needs Outcome "completed" and Ready true, so a manifest left at these defaults never
    /// verifies.
    /// </summary>
    public string Outcome { get; set; } = "partial";
    public bool Ready { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<GraphicsCheck> Checks { get; set; } = [];
    public List<GraphicsArtifact> Artifacts { get; set; } = [];

    /// <summary>
    /// Returns null instead of throwing when the file is missing, unreadable or not valid JSON. It
    /// also returns null when either list, or any entry in them, deserializes as null, so callers
    /// can use Checks and Artifacts without null checks.
    /// </summary>
    public static GraphicsExtractionManifest? Read(string directory)
    {
        try
        {
            var manifest = System.Text.Json.JsonSerializer.Deserialize<GraphicsExtractionManifest>(
                File.ReadAllText(Path.Combine(directory, FileName)));
            return manifest?.Checks is null || manifest.Artifacts is null ||
                manifest.Checks.Any(c => c is null) || manifest.Artifacts.Any(a => a is null)
                ? null : manifest;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { return null; }
    }

    public void Save(string directory)
    {
        File.WriteAllText(Path.Combine(directory, FileName),
            System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions
            { WriteIndented = true }));
    }

    /// <summary>
    /// Returns false at the first failed rule, cheapest checks first, so file hashing runs only
    /// after every field and name check has passed. When sha1 is null, RomSha1 must still belong to
    /// a known extraction profile for this game and variant.
    /// </summary>
    public bool Verify(string directory, string variant, string? sha1 = null)
    {
        if (!CartridgeVariants.All.Contains(variant, StringComparer.Ordinal)) return false;
        if (Checks is null || Artifacts is null || Checks.Any(c => c is null) ||
            Artifacts.Any(a => a is null)) return false;
        if (Schema != 1 || ProfileRevision != KingsValleyGraphicsProfiles.Revision(variant) ||
            GameId != "kings-valley-2" || Variant != variant ||
            (sha1 is not null && RomSha1 != sha1) || !Ready || Outcome != "completed" ||
            StageLimit != CartridgeVariants.StageCount(variant) || Artifacts.Count == 0 ||
            Checks.Any(c => c.State != "valid"))
            return false;
        if (!RomExtractionProfiles.FindAllByGameVariant(GameId, variant)
            .Any(profile => profile.RomSha1.Contains(RomSha1, StringComparer.OrdinalIgnoreCase)))
            return false;

        // Components and paths are matched by exact, case-sensitive text, and extra entries beyond
        // the required ones do not cause failure.
        var components = Checks.Select(c => c.Component).ToHashSet(StringComparer.Ordinal);
        if (!components.Contains("atlas") || Enumerable.Range(1, CartridgeVariants.StageCount(variant))
            .Any(n => !components.Contains($"stage-{n:00}")) ||
            KingsValleyGraphicsProfiles.RequiredScreens(variant)
                .Any(n => !components.Contains($"screen-{n}")))
            return false;
        var paths = Artifacts.Select(a => a.Path).ToHashSet(StringComparer.Ordinal);
        if (!paths.Contains("Art/kv2.atlas") || !paths.Contains("Art/kv2.png") ||
            Enumerable.Range(1, CartridgeVariants.StageCount(variant))
                .Any(n => !paths.Contains($"Levels/stage{n:00}.json")) ||
            KingsValleyGraphicsProfiles.RequiredScreens(variant)
                .Any(n => !paths.Contains($"Screens/{n}.bin")))
            return false;
        if (KingsValleyGraphicsProfiles.RequiredSprites(variant)
            .Any(n => !components.Contains($"sprite-{n}")))
            return false;
        // msx1 has one mechanism set with no pyramid prefix, while other variants need one set per
        // pyramid, each with 13 parts. For example, msx2 pyramid 3 with p = 2 and d = 1 needs
        // component mechanism-p3-2-1-2 and file Rooms/Mechanisms/p3/mechanism_t2_d1_p2.bin.
        for (int pyramid = 1; pyramid <= (variant == "msx1" ? 1 : 6); pyramid++)
        {
            string prefix = variant == "msx1" ? "mechanism-" : $"mechanism-p{pyramid}-";
            bool Part(string component, string file) =>
                components.Contains(prefix + component) &&
                paths.Contains("Rooms/" + KingsValleyGraphicsProfiles.MechanismPath(variant, pyramid, file));
            for (int p = 0; p < 4; p++)
            {
                if (!Part($"1-{p}", $"mechanism_t1_p{p}.bin")) return false;
                for (int d = 0; d < 2; d++) if (!Part($"2-{d}-{p}", $"mechanism_t2_d{d}_p{p}.bin")) return false;
            }
            if (!Part("4", "mechanism_t4.bin")) return false;
        }
        if (variant != "msx1")
        {
            for (int i = 1; i <= 6; i++)
                if (!components.Contains("blocks-" + i) || !paths.Contains($"Rooms/blocks_p{i}.bin"))
                    return false;
            foreach (var name in new[] { "murals", "decorations", "palettes", "animations" })
                if (!components.Contains("table-" + name) || !paths.Contains("Rooms/" + name + ".json"))
                    return false;
        }
        else
        {
            if (!components.Contains("murals") || !components.Contains("pattern-animations") ||
                !components.Contains("intro-animation") || !paths.Contains("Rooms/murals.bin") ||
                !paths.Contains("Rooms/animations.json") || !paths.Contains("Screens/intro_vick.json"))
                return false;
        }
        // The trailing separator stops a sibling directory that shares the same name prefix from
        // passing the containment test. Artifact paths that climb out with .. or are rooted
        // resolve outside root and fail.
        string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        try
        {
            foreach (GraphicsArtifact artifact in Artifacts)
            {
                string file = Path.GetFullPath(Path.Combine(directory, artifact.Path));
                if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                    return false;
                using var stream = File.OpenRead(file);
                // Length is compared before hashing. ToHexString yields uppercase hex, and the
                // comparison ignores case, so a lowercase Sha256 still matches.
                if (stream.Length != artifact.Bytes || !string.Equals(Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(stream)), artifact.Sha256,
                    StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
}
