/*
 * Publishes extraction outputs into a store root and resolves which verified output is current.
 * Begin creates a staging directory for the caller to fill. Finish validates it, moves it under a
 * fresh name and, when the manifest is ready, repoints current.json to it. Current follows that
 * pointer, verifies the named directory and caches the result.
 */
using System.Collections.Concurrent;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Publishes verified graphics generations atomically. Current ownership points to an immutable
/// generation directory. No current graphics are destroyed until a replacement has been fully verified.
/// </summary>
public static class GraphicsGenerationStore
{
    private sealed record Pointer(string Generation);
    /// <summary>
    /// Keyed by full root plus variant, each entry holds the pointer write time, manifest write
    /// time and directory seen at the last successful verification.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime, DateTime, string)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static string? Current(string root, string variant)
    {
        try
        {
            var pointer = System.Text.Json.JsonSerializer.Deserialize<Pointer>(
                File.ReadAllText(Path.Combine(root, "current.json")));
            if (pointer is null || !Guid.TryParseExact(pointer.Generation, "N", out _)) return null;
            string dir = Path.Combine(root, "generations", pointer.Generation);
            DateTime pointerTime = File.GetLastWriteTimeUtc(Path.Combine(root, "current.json"));
            DateTime manifestTime = File.GetLastWriteTimeUtc(Path.Combine(dir, GraphicsExtractionManifest.FileName));
            string key = Path.GetFullPath(root) + "|" + variant;
            // A cache hit returns without rehashing artifacts. Only a changed timestamp or
            // directory, or a call to Invalidate, forces full verification again.
            if (Cache.TryGetValue(key, out var cached) && cached.Item1 == pointerTime &&
                cached.Item2 == manifestTime && cached.Item3 == dir) return dir;
            if (GraphicsExtractionManifest.Read(dir)?.Verify(dir, variant) != true) return null;
            Cache[key] = (pointerTime, manifestTime, dir);
            return dir;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { return null; }
    }

    public static void Invalidate() => Cache.Clear();

    public static string Begin(string root)
    {
        string staging = Path.Combine(root, ".staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        return staging;
    }

    public static string Finish(string root, string staging, GraphicsExtractionManifest manifest)
    {
        string stagingRoot = Path.GetFullPath(Path.Combine(root, ".staging")) +
            Path.DirectorySeparatorChar;
        // Throws unless the staging path resolves under this store's .staging directory.
        if (!Path.GetFullPath(staging).StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Staging directory is outside this graphics store.");
        manifest.Save(staging);
        // Verification runs before the move, so on failure the staging directory stays where it
        // is. A manifest not marked Ready skips verification and goes to attempts, leaving
        // current.json untouched.
        if (manifest.Ready && !manifest.Verify(staging, manifest.Variant, manifest.RomSha1))
            throw new InvalidDataException("Graphics generation failed publication validation.");
        string generation = Guid.NewGuid().ToString("N");
        string final = Path.Combine(root, manifest.Ready ? "generations" : "attempts", generation);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        Directory.Move(staging, final);
        if (manifest.Ready)
        {
            // The new pointer is fully written to a temporary file before it replaces
            // current.json, and only after the generation directory has already been moved into
            // place.
            string temp = Path.Combine(root, "current." + generation + ".tmp");
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(new Pointer(generation)));
            File.Move(temp, Path.Combine(root, "current.json"), true);
        }
        return final;
    }
}
