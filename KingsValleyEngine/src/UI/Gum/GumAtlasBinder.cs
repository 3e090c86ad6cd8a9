using KingsValley.Engine.Assets;
using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Wireframe;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Rebinds the decorative sprites of a Gum screen to the game's own atlases.
/// The Gum JSON points at the original slice names, which exist in no in-memory
/// atlas — without this the box/title/icon art stays on the preview coordinates.
///
/// The name -> atlas-sprite tables live in Content/Gum/atlas-bindings.json.
/// </summary>
internal static class GumAtlasBinder
{
    /// <summary>
    /// Outer keys (atlas names) compare case-insensitively and inner sprite names ordinally. The
    /// map is loaded on first use and never reloaded, so an empty map from a missing file stays
    /// empty.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>>? _map;

    private static Dictionary<string, Dictionary<string, string>> Map => _map ??= LoadMap();

    /// <summary>
    /// Binds every sprite of the tree rooted at <paramref name="root"/>.
    /// </summary>
    public static void Bind(GraphicalUiElement root)
    {
        // A null root is ignored rather than thrown on.
        if (root is null)
            return;
        BindRecursive(root);
    }

    private static void BindRecursive(GraphicalUiElement element)
    {
        if (element is SpriteRuntime sprite)
            BindSprite(sprite);
        foreach (var child in element.Children)
            BindRecursive(child);
    }

    private static void BindSprite(SpriteRuntime sprite)
    {
        var atlasKey = AtlasKeyOf(sprite);
        if (atlasKey is null || !Map.TryGetValue(atlasKey, out var names))
            return;
        // Sprites absent from this atlas's table keep the art set in Gum.
        if (!names.TryGetValue(sprite.Name ?? string.Empty, out var spriteName))
            return;
        // No natural-size scaling: the MSX box art is tiny and must stay that way.
        GumUiFactory.ApplySprite(sprite, AtlasOf(atlasKey), spriteName);
    }

    /// <summary>Detects the original atlas from the GraphicalUiElement texture (width/height).</summary>
    private static string? AtlasKeyOf(SpriteRuntime sprite)
    {
        var texture = sprite.Texture;
        if (texture is null)
            return null;
        // Matching is by page size only, against the first sprite of each atlas. The first key in
        // map order with the same width and height wins, so atlases of equal size can't be told
        // apart.
        foreach (var key in Map.Keys)
        {
            var atlas = AtlasOf(key);
            if (atlas is null)
                continue;
            var first = atlas.Sprites is { Length: > 0 } sprites ? sprites[0] : null;
            if (first is not null
                && first.Texture2D.Width == texture.Width
                && first.Texture2D.Height == texture.Height)
                return key;
        }
        return null;
    }

    /// <summary>
    /// Unknown keys fall back to the UI atlas.
    /// </summary>
    private static Nez.Sprites.SpriteAtlas? AtlasOf(string key) => key switch
    {
        "ui" => GameAssets.Ui,
        "sprites" => GameAssets.Sprites,
        "tiles" => GameAssets.Tiles,
        _ => GameAssets.Ui,
    };

    private static Dictionary<string, Dictionary<string, string>> LoadMap()
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(AppContext.BaseDirectory, "Content", "Gum", "atlas-bindings.json");
        // Falls back to a path relative to the working directory when the file isn't beside the
        // executable.
        if (!File.Exists(path))
            path = Path.Combine("Content", "Gum", "atlas-bindings.json");
        if (!File.Exists(path))
        {
            Console.WriteLine("[GumAtlasBinder] atlas-bindings.json not found — the art stays at the preview coordinates.");
            return result;
        }
        // Unreadable or malformed JSON is logged and yields an empty map instead of failing the
        // caller.
        try
        {
            using var stream = File.OpenRead(path);
            var file = JsonSerializer.Deserialize<BindingsFile>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            if (file?.AtlasBindings is not null)
            {
                foreach (var (key, names) in file.AtlasBindings)
                    result[key] = new Dictionary<string, string>(names, StringComparer.Ordinal);
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[GumAtlasBinder] failed to read atlas-bindings.json: {exception.Message}");
        }
        return result;
    }

    private sealed class BindingsFile
    {
        [JsonPropertyName("atlasBindings")]
        public Dictionary<string, Dictionary<string, string>>? AtlasBindings { get; set; }
    }
}
