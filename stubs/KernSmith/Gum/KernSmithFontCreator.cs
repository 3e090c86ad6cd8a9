// Stand-in for the KernSmith font library (Gum font creator), which no registry here serves: only
// the members this program calls. FontStashSharp loads and rasterises the fonts.
using FontStashSharp;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Graphics;

namespace KernSmith.Gum;

/// <summary>
/// Turns registered font files into fonts at the sizes Gum's text asks for: one FontStashSharp
/// font system per file, which keeps each size it has built.
/// </summary>
public sealed class KernSmithFontCreator : IInMemoryFontCreator
{
    private static readonly Dictionary<string, string> Families = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontSystem?> _systems = new(StringComparer.Ordinal);

    /// <summary>The device is not needed here: FontStashSharp makes its atlas textures when it draws.</summary>
    public KernSmithFontCreator(GraphicsDevice graphicsDevice) => ArgumentNullException.ThrowIfNull(graphicsDevice);

    /// <summary>Maps <paramref name="family"/> to a font file path relative to Content/Gum.</summary>
    public static void RegisterFont(string family, string relativePath) => Families[family] = relativePath;

    /// <summary>
    /// The font for a registered family, or for a font file path relative to Content/Gum; null
    /// (after one warning) when the file is missing or unreadable.
    /// </summary>
    public SpriteFontBase? GetFont(string family, int size)
    {
        var relativePath = Families.GetValueOrDefault(family, family);
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Gum", relativePath);
        if (!_systems.TryGetValue(path, out var system))
            _systems[path] = system = Load(path);
        return system?.GetFont(Math.Max(1, size));
    }

    private static FontSystem? Load(string path)
    {
        try
        {
            // FontStashSharp adds an atlas page whenever one is full; pages stay within Gum's limit.
            var pageSize = Math.Min(1024, TextRuntime.MaxInMemoryFontAtlasSize);
            var system = new FontSystem(new FontSystemSettings { TextureWidth = pageSize, TextureHeight = pageSize });
            system.AddFont(File.ReadAllBytes(path));
            return system;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[KernSmith] font unavailable ({path}): {exception.Message}");
            return null;
        }
    }
}
