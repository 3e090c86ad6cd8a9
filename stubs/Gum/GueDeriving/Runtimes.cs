// Stand-in for the Gum UI library (containers, rectangles, sprites and text), which no registry
// here serves: only the members this program calls, drawn with MonoGame's SpriteBatch.
using FontStashSharp;
using FontStashSharp.RichText;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;

namespace Gum.GueDeriving;

/// <summary>Draws nothing itself; only groups its children.</summary>
public class ContainerRuntime : InteractiveGue
{
}

/// <summary>A texture, or a slice of it, stretched to the element's bounds.</summary>
public class SpriteRuntime : InteractiveGue
{
    public SpriteRuntime(bool fullInstantiation = true, bool tryCreateFormsObject = true)
    {
    }

    /// <summary>Null draws nothing. It may be a render target that is redrawn or swapped at any time.</summary>
    public Texture2D? Texture { get; set; }

    /// <summary>Size of the whole texture; with absolute units it changes nothing on screen.</summary>
    public int TextureWidth { get; set; }

    public int TextureHeight { get; set; }

    /// <summary>The slice drawn, in texture pixels, when <see cref="TextureAddress"/> is Custom.</summary>
    public Rectangle? SourceRectangle { get; set; }

    public TextureAddress TextureAddress { get; set; }

    private protected override void Render(GumDrawContext context, Vector2 position)
    {
        if (Texture is null || Texture.IsDisposed)
            return;
        var source = TextureAddress == TextureAddress.Custom && SourceRectangle is { } slice ? slice : Texture.Bounds;
        if (source.Width <= 0 || source.Height <= 0)
            return;
        context.Batch.Draw(Texture, position, source, Color.White, 0f, Vector2.Zero,
            new Vector2(Width / source.Width, Height / source.Height), SpriteEffects.None, 0f);
    }
}

/// <summary>A filled rectangle, or its outline when not filled.</summary>
public class RectangleRuntime : InteractiveGue
{
    public RectangleRuntime(bool fullInstantiation = true)
    {
    }

    public bool IsFilled { get; set; } = true;

    public float StrokeWidth { get; set; }

    /// <summary>Straight (not premultiplied) colour; its alpha is honoured.</summary>
    public Color FillColor { get; set; } = Color.White;

    private protected override void Render(GumDrawContext context, Vector2 position)
    {
        var color = Color.FromNonPremultiplied(FillColor.R, FillColor.G, FillColor.B, FillColor.A);
        if (IsFilled)
        {
            Fill(context, position, Width, Height, color);
        }
        else if (StrokeWidth > 0f)
        {
            var stroke = StrokeWidth;
            Fill(context, position, Width, stroke, color);
            Fill(context, position + new Vector2(0f, Height - stroke), Width, stroke, color);
            Fill(context, position, stroke, Height, color);
            Fill(context, position + new Vector2(Width - stroke, 0f), stroke, Height, color);
        }
    }

    private static void Fill(GumDrawContext context, Vector2 position, float width, float height, Color color)
    {
        if (width > 0f && height > 0f)
            context.Batch.Draw(context.White, position, null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
    }
}

/// <summary>Text that wraps at the element's width and aligns within its bounds.</summary>
public class TextRuntime : InteractiveGue
{
    private readonly RichTextLayout _layout = new() { SupportsCommands = false };

    public TextRuntime(bool fullInstantiation = true)
    {
    }

    /// <summary>
    /// Font atlases get a new page whenever one is full, so they always grow; this is kept for the
    /// callers that ask for it.
    /// </summary>
    public static bool UseAutomaticFontGrowth { get; set; }

    /// <summary>Largest font atlas page, in pixels.</summary>
    public static int MaxInMemoryFontAtlasSize { get; set; } = 4096;

    /// <summary>Rasterise at the size times the camera zoom and draw at 1/zoom, so text stays sharp.</summary>
    public static bool UseFontOversampling { get; set; }

    public string? Text { get; set; }

    /// <summary>A family registered with the font creator, or a font file path relative to Content/Gum.</summary>
    public string? FontFamily { get; set; }

    /// <summary>Pixel size in canvas units.</summary>
    public int FontSize { get; set; } = 18;

    public Color Color { get; set; } = Color.White;

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>A black outline this many canvas units wide; 0 draws none.</summary>
    public int OutlineThickness { get; set; }

    /// <summary>A prebuilt bitmap font used instead of <see cref="FontFamily"/> and <see cref="FontSize"/>.</summary>
    public BitmapFont? Typeface { get; set; }

    private protected override void Render(GumDrawContext context, Vector2 position)
    {
        if (string.IsNullOrEmpty(Text))
            return;
        var scale = Typeface is null && UseFontOversampling ? context.Zoom : 1f;
        var font = Typeface?.Font ?? (FontFamily is null ? null
            : CustomSetPropertyOnRenderable.InMemoryFontCreator?.GetFont(FontFamily, Math.Max(1, (int)MathF.Round(FontSize * scale))));
        if (font is null)
            return;
        // The layout re-measures only when one of these changes.
        if (_layout.Font != font)
            _layout.Font = font;
        if (_layout.Text != Text)
            _layout.Text = Text;
        int? wrapWidth = Width > 0f ? (int)(Width * scale) : null;
        if (_layout.Width != wrapWidth)
            _layout.Width = wrapWidth;

        var centered = HorizontalAlignment == HorizontalAlignment.Center;
        var x = centered ? position.X + Width / 2f : position.X;
        var y = VerticalAlignment == VerticalAlignment.Center ? position.Y + (Height - _layout.Size.Y / scale) / 2f : position.Y;
        // Whole back-buffer pixels keep the glyphs crisp.
        var at = new Vector2(MathF.Round(x * context.Zoom), MathF.Round(y * context.Zoom)) / context.Zoom;
        var alignment = centered ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Left;
        var drawScale = new Vector2(1f / scale);
        if (OutlineThickness > 0)
        {
            var outline = Color.Black * (Color.A / 255f);
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        _layout.Draw(context.Batch, at + new Vector2(dx, dy) * OutlineThickness, outline, 0f, Vector2.Zero, drawScale, 0f, alignment);
        }
        _layout.Draw(context.Batch, at, Color.FromNonPremultiplied(Color.R, Color.G, Color.B, Color.A), 0f, Vector2.Zero, drawScale, 0f, alignment);
    }
}
