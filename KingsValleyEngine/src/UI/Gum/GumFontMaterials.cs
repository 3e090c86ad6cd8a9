using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using KernSmith;
using KernSmith.Gum;
using Gum.GueDeriving;
using Gum.Wireframe;
using System;
using System.Collections.Generic;
using System.IO;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using RenderingLibrary.Graphics.Fonts;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Material (gradient, shadow...) applied to texts at runtime: the bitmap font is
/// generated with KernSmith from the family's TrueType file using explicit gradient
/// and shadow options, then assigned to the text's Typeface.
/// </summary>
public static class GumFontMaterials
{
    public enum Kind
    {
        /// <summary>Default orange gradient.</summary>
        Orange,

        /// <summary>Lime -> olive green gradient.</summary>
        WhiteGreen,

        /// <summary>Yellow -> orange gradient (despite its name).</summary>
        Blue,

        /// <summary>Flat dark green.</summary>
        Green,

        /// <summary>No gradient, plain white.</summary>
        Plain,
    }

    private const float ShadowOpacity = 0.55f;
    private const float ShadowBlur = 3f;

    /// <summary>
    /// Channels in 0..1 are scaled to 0..255 and truncated, e.g. 0.847 -&gt; 215.
    /// </summary>
    private static Color Rgb(float r, float g, float b) => new((int)(r * 255), (int)(g * 255), (int)(b * 255));

    /// <summary>
    /// Every Kind needs an entry here: GetOrCreate indexes this table directly, and a missing kind
    /// ends as a logged failure returning null.
    /// </summary>
    private static readonly Dictionary<Kind, (Color Start, Color End)> Gradients = new()
    {
        [Kind.Orange] = (Rgb(1f, 0.847f, 0f), Rgb(1f, 0.557f, 0f)),
        [Kind.WhiteGreen] = (Rgb(0.565f, 1f, 0f), Rgb(0.42f, 0.561f, 0.247f)),
        [Kind.Blue] = (Rgb(1f, 0.725f, 0f), Rgb(0.969f, 0.416f, 0.027f)),
        [Kind.Green] = (Rgb(0.18f, 0.412f, 0.043f), Rgb(0.18f, 0.412f, 0.043f)),
        [Kind.Plain] = (Color.White, Color.White),
    };

    /// <summary>Built once per kind/size/family — switching a screen stays free at runtime.</summary>
    private static readonly Dictionary<(Kind Kind, int Size, string Family), BitmapFont> Cache = [];

    /// <summary>Text instances and the material applied to each of them.</summary>
    private static readonly List<(TextRuntime Text, Kind Kind, string Family, int Size, bool Bold)> Applied = [];

    /// <summary>
    /// Null until SetGraphicsDevice runs; Apply returns false until then.
    /// </summary>
    private static GraphicsDevice? _graphicsDevice;

    /// <summary>
    /// Current zoom of the Gum camera; 1 when no camera is available or the zoom is
    /// not above 0.01.
    /// </summary>
    private static float CurrentZoom
        => (global::Gum.GumService.Default?.Renderer?.Camera?.Zoom) is > 0.01f and var zoom ? zoom : 1f;

    /// <summary>Called by <c>GumFonts.Initialize</c> — the GPU device needed to rasterize.</summary>
    public static void SetGraphicsDevice(GraphicsDevice graphicsDevice) => _graphicsDevice = graphicsDevice;

    /// <summary>Applies the <paramref name="kind"/> font to a TextRuntime (replaces its Typeface).</summary>
    public static bool Apply(TextRuntime text, Kind kind, string family, int fontSize, bool bold = false){
        // Throws on a null text even before the device check.
        ArgumentNullException.ThrowIfNull(text);
        var graphicsDevice = _graphicsDevice;
        if (graphicsDevice is null)
            return false;
        var font = GetOrCreate(graphicsDevice, kind, family, fontSize, bold);
        if (font is null)
            return false;
        text.Typeface = font;
        // Records the instance -> kind binding so that a rebuild of the menus
        // can re-apply the gradient.
        Applied.RemoveAll(a => a.Text == text);
        Applied.Add((text, kind, family, fontSize, bold));
        return true;
    }

    /// <summary>
    /// Re-applies the material of each bound text after a rebuild of the Gum screens.
    /// </summary>
    public static void ReapplyAll(){
        // Iterates a snapshot because Apply removes and re-adds entries in Applied.
        foreach (var (text, kind, family, size, bold) in Applied.ToArray())
            Apply(text, kind, family, size, bold);
    }

    /// <summary>Shortcut: applies to the text instance nested under its name.</summary>
    public static bool ApplyTo(GraphicalUiElement root, string instanceName, Kind kind, int fontSize, bool bold = false)
        => root?.GetGraphicalUiElementByName(instanceName) is TextRuntime text
            && Apply(text, kind, "Berlin Sans FB Demi", fontSize, bold);

    public static BitmapFont? GetOrCreate(GraphicsDevice graphicsDevice, Kind kind, string family, int fontSize, bool bold = false){
        // The cache key includes the family and the weight with the gradient kind, otherwise a
        // text with the same size but another family/weight would reuse the first font built.
        var key = (kind, fontSize, family + (bold ? "|bold" : ""));
        if (Cache.TryGetValue(key, out var cached))
            return cached;
        // Any failure (unknown kind, missing font file, rasterizer error) returns null and is not
        // cached, so the next call tries again.
        try{
            var (start, end) = Gradients[kind];
            var command = new BmfcSave { FontName = family, FontSize = fontSize, IsBold = bold };
            var options = KernSmith.Gum.GumFontGenerator.BuildOptions(command);
            options.GradientStartR = start.R;
            options.GradientStartG = start.G;
            options.GradientStartB = start.B;
            options.GradientEndR = end.R;
            options.GradientEndG = end.G;
            options.GradientEndB = end.B;
            options.GradientAngle = 90f;
            options.GradientMidpoint = 0.5f;
            options.Outline = 0; // no black outline
            options.ShadowR = 0;
            options.ShadowG = 0;
            options.ShadowB = 0;
            // Black soft shadow offset 2px straight down, at 55% opacity with a 3px blur.
            options.ShadowOffsetX = 0;
            options.ShadowOffsetY = 2;
            options.ShadowOpacity = ShadowOpacity;
            options.ShadowBlur = (int)ShadowBlur;
            options.HardShadow = false;
            options.Channels = null; // full RGBA coloring (not just the default white channel)
            // 4px on every side of each glyph, so the blurred, offset shadow is not clipped by its
            // neighbours.
            options.Padding = new KernSmith.Padding(4, 4, 4, 4);
            // The file comes from GumFonts.FileOf, so an unmapped family is looked up as
            // Fonts/<family>.ttf under Content/Gum.
            var result = KernSmith.BmFont.Generate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Gum", GumFonts.FileOf(family)), options);
            var font = CreateBitmapFont(result, graphicsDevice);
            Cache[key] = font;
            return font;
        }
        catch (Exception exception){
            Console.WriteLine($"[GumFontMaterials] failed to generate '{kind}' {fontSize}px: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Converts a KernSmith layout (.fnt + atlas pages) into a RenderingLibrary BitmapFont : the
    /// pages are loaded as Texture2D and the FNTText parsed by the BitmapFont constructor.
    /// </summary>
    private static BitmapFont CreateBitmapFont(KernSmith.Output.BmFontResult result, GraphicsDevice graphicsDevice)
    {
        // One texture per atlas page, kept in page order because the .fnt text refers to pages by
        // index.
        var texturePages = new Texture2D[result.Pages.Count];
        for (var i = 0; i < result.Pages.Count; i++)
        {
            var page = result.Pages[i];
            // No mipmaps, 32-bit colour: PixelData must hold Width * Height RGBA pixels.
            var texture = new Texture2D(graphicsDevice, page.Width, page.Height, false, SurfaceFormat.Color);
            texture.SetData(page.PixelData);
            texturePages[i] = texture;
        }
        return new BitmapFont(texturePages, result.FntText);
    }
}
