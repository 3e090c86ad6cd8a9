/*
 * Builds the list of art sets from the content directory: the built-in MSX2, MSX1 and contest
 * sets, then custom sets under ArtSets, each possibly carrying an artset.json manifest. Find picks
 * the active set from that list by id. Resolve and ResolveDirectory look a relative path up in the
 * active set's root, then along its chain of base sets. AtlasFile separately turns a plain-text
 * atlas listing into named sprite rectangles with origins.
 */
using System.Globalization;
using System.Text.Json;

namespace KingsValley.Engine.Assets;

// Discovery and resolution of the art sets under the content directory.
public static class ArtSets
{
    public const string Msx2Id = "msx2";
    public const string Msx1Id = "msx1";

    /// <summary>
    /// Sets are appended in a fixed order (msx2, msx1, contest, then custom sets sorted by folder
    /// name), so list position is stable between runs. A missing directory only drops that set, so
    /// the result can be empty.
    /// </summary>
    public static IReadOnlyList<ArtSet> Discover(string contentDirectory, string? extractedScreensDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentDirectory);
        List<ArtSet> sets = [];
        // MSX2: the Rom/Art tree, or the placed MSX2 graphics directory.
        string msx2Root = Path.Combine(contentDirectory, "Rom");
        bool msx2Tree = Directory.Exists(Path.Combine(msx2Root, "Art"));
        bool msx2Graphics = Directory.Exists(AudioBootstrap.GraphicsDirectoryFor(ArtFlavor.Msx2));
        if (msx2Tree || msx2Graphics)
        {
            // Built-in sets get no base id, so their fallback chain is empty and only their own
            // root is searched.
            sets.Add(new ArtSet(Msx2Id, "MSX2", msx2Root, ArtFlavor.Msx2, null, msx2Graphics, null));
        }

        // MSX1: the RomMsx1/Art tree, or the extracted screens directory.
        string msx1Root = Path.Combine(contentDirectory, "RomMsx1");
        bool msx1Tree = Directory.Exists(Path.Combine(msx1Root, "Art"));
        bool msx1Graphics = !string.IsNullOrWhiteSpace(extractedScreensDirectory) && Directory.Exists(extractedScreensDirectory);
        if (msx1Tree || msx1Graphics)
        {
            sets.Add(new ArtSet(Msx1Id, "MSX1", msx1Root, ArtFlavor.Msx1, null, true, null));
        }

        // The contest set, only when its graphics are placed.
        if (Directory.Exists(AudioBootstrap.GraphicsDirectoryForVariant("msx2-contest")))
        {
            sets.Add(new ArtSet("msx2-contest", "MSX2 CONTEST", Path.Combine(contentDirectory, "RomContest"),
                ArtFlavor.Msx2, null, true, "msx2-contest"));
        }

        // The ids taken so far are copied into a set inside DiscoverCustom before any custom set
        // is added, so appending to sets during AddRange does not disturb this Select. Custom
        // folders named msx2, MSX1 and so on are skipped.
        sets.AddRange(DiscoverCustom(contentDirectory, sets.Select(s => s.Id)));
        return sets;
    }

    public static ArtSet? Find(IReadOnlyList<ArtSet> sets, string id)
    {
        // An empty list gives null. A blank or unknown id falls back to the first set, which is
        // MSX2 only when MSX2 was discovered.
        if (sets.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(id))
        {
            // The id is trimmed and compared case-insensitively, so " Msx1 " finds msx1.
            ArtSet? match = sets.FirstOrDefault(s => string.Equals(s.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return sets[0]; // MSX2 is discovered first — the default stays what it always was
    }

    // Where a file lives in the active set, falling back along the base chain.
    public static string Resolve(IReadOnlyList<ArtSet> sets, ArtSet active, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(sets);
        ArgumentNullException.ThrowIfNull(active);
        // For a custom set "retro" based on msx2, Art/x.png is tried under ArtSets/retro first,
        // then under Rom.
        string own = Path.Combine(active.Root, relativePath);
        if (File.Exists(own)) return own;
        foreach (string id in Chain(sets, active))
        {
            ArtSet? candidate = sets.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (candidate == null) continue;
            string path = Path.Combine(candidate.Root, relativePath);
            if (File.Exists(path)) return path;
        }
        // When nothing exists anywhere, the active set's own path is returned, not null.
        return own; // the caller's missing-file path takes over
    }

    // As Resolve, but for a directory.
    public static string ResolveDirectory(IReadOnlyList<ArtSet> sets, ArtSet active, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(sets);
        ArgumentNullException.ThrowIfNull(active);
        string own = Path.Combine(active.Root, relativePath);
        if (Directory.Exists(own)) return own;
        // Walks the same base chain as Resolve, testing for directories instead of files.
        foreach (string id in Chain(sets, active))
        {
            ArtSet? candidate = sets.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (candidate == null) continue;
            string path = Path.Combine(candidate.Root, relativePath);
            if (Directory.Exists(path)) return path;
        }
        return own;
    }

    /// <summary>
    /// Lazily yields base ids nearest first. Each Resolve call walks the chain again.
    /// </summary>
    private static IEnumerable<string> Chain(IReadOnlyList<ArtSet> sets, ArtSet active)
    {
        // Bounded, and stops on a cycle or on a base of another flavour or campaign.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase) { active.Id };
        string? id = active.BaseId;
        int hops = 0;
        while (!string.IsNullOrWhiteSpace(id) && hops < 8)
        {
            // For a→b→a, b is yielded, then a is already visited and the walk ends.
            if (!visited.Add(id)) yield break;
            ArtSet? candidate = sets.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            // A custom set based on msx2-contest stops here, because its null campaign id differs
            // from "msx2-contest".
            if (candidate == null || candidate.Flavor != active.Flavor || candidate.CampaignId != active.CampaignId) yield break;
            yield return id;
            ArtSet? next = sets.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            id = next?.BaseId;
            hops++;
        }
    }

    // Every directory under content/ArtSets/<Id>/ holding an Art/ tree.
    private static IEnumerable<ArtSet> DiscoverCustom(string contentDirectory, IEnumerable<string> taken)
    {
        string directory = Path.Combine(contentDirectory, "ArtSets");
        if (!Directory.Exists(directory)) yield break;
        HashSet<string> ids = new(taken, StringComparer.OrdinalIgnoreCase);
        // Sorting case-insensitively fixes the order whatever order the file system lists folders
        // in.
        foreach (string dir in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            string id = Path.GetFileName(dir);
            // Blank names are skipped, and so are ids already taken, compared case-insensitively.
            if (string.IsNullOrWhiteSpace(id) || ids.Contains(id)) continue;
            if (!Directory.Exists(Path.Combine(dir, "Art"))) continue;
            Manifest manifest = ReadManifest(dir);
            // Any flavour value other than "msx1", including a missing one, makes the set MSX2.
            ArtFlavor flavor = string.Equals(manifest.Flavor, Msx1Id, StringComparison.OrdinalIgnoreCase)
                ? ArtFlavor.Msx1 : ArtFlavor.Msx2;
            string name = string.IsNullOrWhiteSpace(manifest.Name) ? id.ToUpperInvariant() : manifest.Name!;
            // With no base named, the set falls back to the built-in set of its flavour. If that
            // set was not discovered, Chain stops at the unknown id.
            string? baseId = string.IsNullOrWhiteSpace(manifest.Base) ? (flavor == ArtFlavor.Msx1 ? Msx1Id : Msx2Id) : manifest.Base;
            // On a case-sensitive file system, "Foo" and "foo" can both exist; the one sorted
            // second is skipped here.
            ids.Add(id);
            yield return new ArtSet(id, name, dir, flavor, baseId, false, null);
        }
    }

    // artset.json in the set's directory — optional: a set without one gets the flavour's id as
    // base. A malformed manifest warns and falls back rather than failing discovery.
    private static readonly JsonSerializerOptions ManifestOptions = new() { PropertyNameCaseInsensitive = true };

    private static Manifest ReadManifest(string directory)
    {
        string path = Path.Combine(directory, ManifestName);
        if (!File.Exists(path)) return new Manifest();
        // A file holding JSON null deserializes to null and becomes defaults. Only JsonException
        // is caught, so read errors still propagate.
        try { return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), ManifestOptions) ?? new Manifest(); }
        catch (JsonException) { Console.WriteLine($"[ArtSets] warning: {path} is invalid, using the default"); return new Manifest(); }
    }

    public const string ManifestName = "artset.json";

    private sealed class Manifest
    {
        public string? Name { get; set; }
        public string? Flavor { get; set; }
        public string? Base { get; set; }
    }
}

// One named region of the atlas.
public readonly record struct AtlasSpriteEntry(string Name, int X, int Y, int Width, int Height, float OriginX, float OriginY);

public static class AtlasFile
{
    public static IReadOnlyList<AtlasSpriteEntry> Read(string path)
    {
        // A missing atlas file yields an empty list, not an exception.
        if (!File.Exists(path)) return Array.Empty<AtlasSpriteEntry>();
        return Parse(File.ReadAllLines(path));
    }

    /// <summary>
    /// Records are three lines: name, x,y,w,h, then ox,oy. Blank lines between records are skipped.
    /// A malformed or truncated record ends parsing, and the entries before it are kept.
    /// </summary>
    public static IReadOnlyList<AtlasSpriteEntry> Parse(IEnumerable<string> lines)
    {
        List<AtlasSpriteEntry> entries = [];
        // The lines are copied into a list so they can be indexed and read only once.
        List<string> source = new(lines);
        int index = 0;
        // Header: the page name.
        if (source.Count > 0 && source[0].Trim().EndsWith(".png", StringComparison.OrdinalIgnoreCase)) index++;

        while (index < source.Count)
        {
            string name = source[index++].Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The rect and origin lines must both exist, so index and index+1 must be in range.
            if (index + 1 >= source.Count) break;
            if (!TryRect(source[index++], out int x, out int y, out int w, out int h)) break;
            if (!TryOrigin(source[index++], out float ox, out float oy)) break;
            entries.Add(new AtlasSpriteEntry(name, x, y, w, h, ox, oy));
        }
        return entries;
    }

    // <x>,<y>,<w>,<h>
    private static bool TryRect(string line, out int x, out int y, out int w, out int h)
    {
        // All outputs start at zero, so "1,2,3" returns false with x, y, w and h at 0.
        x = y = w = h = 0;
        string[] parts = line.Split(',');
        return parts.Length == 4
            && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
            && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out y)
            && int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
            && int.TryParse(parts[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h);
    }

    // <ox>,<oy>
    private static bool TryOrigin(string line, out float x, out float y)
    {
        x = y = 0f;
        string[] parts = line.Split(',');
        // Invariant culture means "0.5, 1" parses to 0.5 and 1. "0,5" is split at the comma into
        // two parts instead.
        return parts.Length == 2
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }
}
