using Microsoft.Xna.Framework.Graphics;
using Nez.Sprites;
using Nez.Textures;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Resolves assets for the selected cartridge from the exact per-revision folder
/// <see cref="RomContent"/> imported into. A folder that has not been extracted is just a
/// missing atlas: the loader reports it and the caller falls back gracefully — there is no
/// shared asset root to leak artwork across variants.
/// </summary>
public static class GameAssets
{
    // Cached across screen transitions; Invalidate() flags them for reload after an import
    // (so dropping extracted content works without restarting). Reload is lazy via the
    // Kv2/Ui property getters — they re-read the atlas from disk on the next access.
    private static SpriteAtlas _kv2;   // KV2 atlas: KV2 + KV1 sprites and tiles
    private static SpriteAtlas _sharedKv2; // obsolete compatibility cache, intentionally unused
    private static SpriteAtlas _ui;
    private static SpriteAtlas _transparentMsx1Objects;
    /// <summary>
    /// Volatile because Invalidate is called from the extraction task while the getters run on the
    /// game thread.
    /// </summary>
    private static volatile bool _needsReload;

    /// <summary>
    /// A pending reload runs before the cached value is read. While the atlas stays null, such as
    /// when it is missing, each access tries to load it again.
    /// </summary>
    public static SpriteAtlas Kv2 { get { ReloadIfNeeded(); return _kv2 ??= LoadKv2(); } }

    /// <summary>
    /// MSX1 borrows MSX2 artwork where that firmware shipped its own sprite table (the pit
    /// puzzle box and cannon). Its native atlas is the same file today; the accessor is the
    /// single seam for that dependency.
    /// </summary>
    public static SpriteAtlas SharedKv2 { get { ReloadIfNeeded(); return Kv2; } }

    private static SpriteAtlas LoadKv2() => LoadAbsolute(RomContent.AtlasPath, true);

    public static SpriteAtlas Tiles => Kv2;
    public static SpriteAtlas Sprites => Kv2;
    /// <summary>
    /// Ui ignores the reload flag. It is re-read only after Reload or Unload has cleared it.
    /// </summary>
    public static SpriteAtlas Ui => _ui ??= LoadAbsolute(ArtResolution.ResolveAtlasPath("Atlases/ui.atlas"), false);

    /// <summary>
    /// Prepares the black-key object atlas before CpuDrawable captures Kv2. Capturing a raw Sprite would
    /// keep atlas coordinates after the transparent atlas replaces the visible texture.
    /// </summary>
    public static void PrepareMsx1ObjectBackground()
    {
        // Built once, and only for MSX1 without an opaque backdrop. Reload clears it through
        // Unload.
        if (RomContent.Flavor == ArtFlavor.Msx1 && !RomContent.Msx1OpaqueBackdrop && _transparentMsx1Objects is null)
            _transparentMsx1Objects = LoadAbsolute(RomContent.AtlasPath, true, true);
    }

    public static SpriteAtlas AtlasForSprite(string name)
    {
        var kv2 = Kv2;
        // Every case except a black-backdrop MSX1 sprite uses the shared atlas.
        if (RomContent.Flavor != ArtFlavor.Msx1 || RomContent.Msx1OpaqueBackdrop || !Graphics.Msx1ObjectPresentation.HasBlackBackdrop(name)) return kv2;
        PrepareMsx1ObjectBackground();
        // Falls back to the shared atlas when the transparent one could not be loaded.
        return _transparentMsx1Objects ?? kv2;
    }

    private static SpriteAtlas LoadAbsolute(string fullPath, bool premultiplyAlpha, bool clearObjectBackground=false)
    {
        if (!File.Exists(fullPath)) { Console.WriteLine("[GameAssets] atlas not found: " + fullPath); return null; }
        string texturePath = Path.ChangeExtension(fullPath, ".png");
        if (!File.Exists(texturePath)) { Console.WriteLine("[GameAssets] atlas texture not found: " + texturePath); return null; }

        Texture2D texture;
        var entries = AtlasFile.Read(fullPath);
        try
        {
            if (clearObjectBackground)
            {
                var image = Garmetix.MsxGraphics.Formats.PngRgba.Decode(File.ReadAllBytes(texturePath));
                foreach (var entry in entries.Where(e => Graphics.Msx1ObjectPresentation.HasBlackBackdrop(e.Name)))
                {
                    // Each entry is copied out row by row, using the sheet's stride. Example: a
                    // 16x16 entry is 1024 bytes, and each row starts (Y + y) * image.Width * 4 + X
                    // * 4 bytes into the sheet.
                    var pixels = new byte[entry.Width * entry.Height * 4];
                    for (int y = 0; y < entry.Height; y++)
                        Array.Copy(image.Pixels, ((entry.Y + y) * image.Width + entry.X) * 4,
                            pixels, y * entry.Width * 4, entry.Width * 4);
                    // Only black connected to the border is cleared. The result is written back
                    // into the same rectangle of the sheet.
                    pixels = Garmetix.MsxGraphics.Imaging.SpriteBackdrop.RemoveConnectedBlack(pixels, entry.Width, entry.Height);
                    for (int y = 0; y < entry.Height; y++)
                        Array.Copy(pixels, y * entry.Width * 4, image.Pixels,
                            ((entry.Y + y) * image.Width + entry.X) * 4, entry.Width * 4);
                }
                var premultiplied = new Microsoft.Xna.Framework.Color[image.Width * image.Height];
                for (int i = 0; i < premultiplied.Length; i++)
                {
                    // Premultiplied by hand because this texture is built from decoded pixels.
                    // Example: red 200 with alpha 128 becomes 200 * 128 / 255 = 100 in integer
                    // division.
                    int o = i * 4, a = image.Pixels[o + 3];
                    premultiplied[i] = new(image.Pixels[o] * a / 255, image.Pixels[o + 1] * a / 255,
                        image.Pixels[o + 2] * a / 255, a);
                }
                // This path always premultiplies, whatever premultiplyAlpha says.
                texture = new(Nez.Core.GraphicsDevice, image.Width, image.Height);
                texture.SetData(premultiplied);
            }
            else using (var stream = File.OpenRead(texturePath))
            texture = premultiplyAlpha ? Nez.Textures.TextureUtils.TextureFromStreamPreMultiplied(stream) : Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(Nez.Core.GraphicsDevice, stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameAssets] cannot load atlas texture '" + texturePath + "': " + ex.Message);
            return null;
        }

        // No sprite will own the texture, so it is disposed here.
        if (entries.Count == 0) { texture.Dispose(); Console.WriteLine("[GameAssets] atlas has no sprites: " + fullPath); return null; }

        var atlas = new SpriteAtlas { Names = new string[entries.Count], Sprites = new Sprite[entries.Count], AnimationNames = Array.Empty<string>(), SpriteAnimations = Array.Empty<SpriteAnimation>() };
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            atlas.Names[i] = entry.Name;
            // Origin is stored as a fraction of the size. Example: 0.5 on a 16-pixel-wide sprite
            // gives 8 pixels.
            atlas.Sprites[i] = new Sprite(texture, new Microsoft.Xna.Framework.Rectangle(entry.X, entry.Y, entry.Width, entry.Height),
                new Microsoft.Xna.Framework.Vector2(entry.OriginX * entry.Width, entry.OriginY * entry.Height));
        }
        return atlas;
    }

    /// <summary>
    /// Steps that warm the cartridge atlas and the audio during the preparing screen, so the
    /// first real use does not stall on whichever screen asks first.
    /// </summary>
    public static IReadOnlyList<Navigation.LoadStep> CreatePreloadSteps()
        => new Navigation.LoadStep[]
        {
            new("Loading cartridge graphics...", () => { var _ = Kv2; }),
            new("Loading audio...", GameAudio.Initialize),
        };

    /// <summary>Drops atlases so the next access re-reads them (after an extraction changes them).</summary>
    public static void Invalidate() => _needsReload = true;
    private static void ReloadIfNeeded() { if (_needsReload) Reload(); }

    /// <summary>Forces immediate reload of the atlases (disposes the old ones).</summary>
    public static void Reload()
    {
        // The flag is cleared before unloading, so an Invalidate arriving during the reload
        // triggers another one.
        _needsReload = false;
        Unload();
        Graphics.MsxScreen.Reset();
        _kv2 = LoadKv2();
        // The transparent MSX1 object atlas is rebuilt lazily through AtlasForSprite.
    }

    public static void Reset() => Reload();

    /// <summary>
    /// Disposes every atlas texture. Called while the graphics device still exists — a cached
    /// SpriteAtlas holding a Texture2D past the game's dispose faults the native runtime.
    /// </summary>
    public static void Unload()
    {
        // The transparent object atlas is disposed too. AtlasForSprite rebuilds it on demand.
        DisposeAtlas(ref _transparentMsx1Objects);
        DisposeAtlas(ref _kv2); DisposeAtlas(ref _sharedKv2); DisposeAtlas(ref _ui);
    }

    private static void DisposeAtlas(ref SpriteAtlas atlas)
    {
        if (atlas == null) return;
        atlas.Dispose();
        atlas = null;
    }
}
