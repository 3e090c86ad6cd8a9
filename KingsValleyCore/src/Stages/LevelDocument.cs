using System.Text.Json;
using System.Text.Json.Nodes;

namespace KingsValley.Core.Stages;

/// <summary>
/// A saved editor level (".kv2level"): the stage JSON with two more keys, "name" and the
/// "editorSourceVariant" it was made for. Plain stage JSON (slots, templates) loads as well.
/// </summary>
public sealed record LevelDocument(string Name, string Variant, string Json)
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The file's own name and variant win; otherwise the file name and the given variant.</summary>
    public static LevelDocument Load(string path, string variant)
        => Read(File.ReadAllText(path), variant, Path.GetFileNameWithoutExtension(path));

    public static LevelDocument Parse(string json, string variant) => Read(json, variant, "Untitled");

    /// <summary>Throws InvalidDataException unless StageLoader can read the JSON.</summary>
    public static void Validate(string json)
    {
        try
        {
            StageLoader.Parse(json);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or IndexOutOfRangeException or ArgumentException)
        {
            throw new InvalidDataException("The level is not valid stage data: " + error.Message, error);
        }
    }

    /// <summary>
    /// Refuses any target inside a protected root (compared ignoring case), then writes through a
    /// temporary file beside the target, so a failed save leaves the old file whole.
    /// </summary>
    public void Save(string path, IReadOnlyList<string> protectedRoots)
    {
        string fullPath = Path.GetFullPath(path);
        foreach (string protectedRoot in protectedRoots.Where(root => !string.IsNullOrEmpty(root)))
        {
            string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedRoot));
            if (fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Operation blocked: {fullRoot} is protected from writing.");
        }
        Validate(Json);
        var root = JsonNode.Parse(Json)!.AsObject();
        root["name"] = Name;
        root["editorSourceVariant"] = Variant;
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, root.ToJsonString(Indented));
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static LevelDocument Read(string json, string variant, string name)
    {
        Validate(json);
        var root = JsonNode.Parse(json)!.AsObject();
        return new(Text(root, "name") ?? name, Text(root, "editorSourceVariant") ?? variant, json);
    }

    private static string? Text(JsonObject root, string key) =>
        root[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}
