// Stand-in for the KernSmith font library (bitmap font generation), which no registry here serves:
// only the members this program calls. FontStashSharp's StbTrueType loader measures and rasterises the
// glyphs; the gradient, outline and shadow are composed here.
using System.Globalization;
using System.Numerics;
using System.Text;
using FontStashSharp.Rasterizers.StbTrueTypeSharp;
using KernSmith.Output;

namespace KernSmith;

/// <summary>Space kept around each glyph in its cell, in pixels.</summary>
public readonly record struct Padding(int Up, int Right, int Down, int Left);

[Flags]
public enum ColorChannels
{
    Red = 1,
    Green = 2,
    Blue = 4,
    Alpha = 8,
    All = Red | Green | Blue | Alpha,
}

/// <summary>What <see cref="BmFont.Generate"/> builds: the font, its colours and its effects.</summary>
public sealed class FontGeneratorOptions
{
    public string FontName { get; set; } = string.Empty;
    public int Size { get; set; }
    public bool Bold { get; set; }
    public byte GradientStartR { get; set; } = 255;
    public byte GradientStartG { get; set; } = 255;
    public byte GradientStartB { get; set; } = 255;
    public byte GradientEndR { get; set; } = 255;
    public byte GradientEndG { get; set; } = 255;
    public byte GradientEndB { get; set; } = 255;

    /// <summary>Direction of the gradient in degrees; 90 runs from the top of the line to its bottom.</summary>
    public float GradientAngle { get; set; } = 90f;

    /// <summary>Where along the gradient the colour is halfway, 0..1.</summary>
    public float GradientMidpoint { get; set; } = 0.5f;

    /// <summary>Width of a black outline in pixels; 0 draws none.</summary>
    public int Outline { get; set; }

    public byte ShadowR { get; set; }
    public byte ShadowG { get; set; }
    public byte ShadowB { get; set; }
    public int ShadowOffsetX { get; set; }
    public int ShadowOffsetY { get; set; }

    /// <summary>0 draws no shadow.</summary>
    public float ShadowOpacity { get; set; }

    /// <summary>Box-blur radius of the shadow in pixels.</summary>
    public int ShadowBlur { get; set; }

    /// <summary>True keeps the shadow sharp whatever <see cref="ShadowBlur"/> says.</summary>
    public bool HardShadow { get; set; }

    /// <summary>Null (or All) for full RGBA glyphs, the only layout generated.</summary>
    public ColorChannels? Channels { get; set; }

    public Padding Padding { get; set; }
}

public static class BmFont
{
    private const int PageSize = 512;
    private const int Spacing = 1;

    /// <summary>
    /// Rasterises printable ASCII and Latin-1 from the font file into RGBA pages and describes them
    /// in BMFont text format, page ids indexing <see cref="BmFontResult.Pages"/>.
    /// </summary>
    public static BmFontResult Generate(string fontPath, FontGeneratorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Channels is { } channels && channels != ColorChannels.All)
            throw new NotSupportedException("Only full RGBA glyphs are generated (Channels null or All).");
        if (options.Size <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "The font size must be positive.");
        var source = new StbTrueTypeSharpLoader(new StbTrueTypeSharpSettings()).Load(File.ReadAllBytes(fontPath));
        var size = (float)options.Size;
        source.GetMetricsForSize(size, out var ascent, out var descent, out var lineHeight);

        var glyphs = new List<Glyph>();
        foreach (var code in Enumerable.Range(32, 95).Concat(Enumerable.Range(160, 96)))
        {
            if (source.GetGlyphId(code) is not int id)
                continue;
            source.GetGlyphMetrics(id, size, out var advance, out var x0, out var y0, out var x1, out var y1);
            int width = Math.Max(0, x1 - x0), height = Math.Max(0, y1 - y0);
            var coverage = new byte[width * height];
            if (coverage.Length > 0)
                source.RasterizeGlyphBitmap(id, size, coverage, 0, width, height, width);
            if (options.Bold)
            {
                coverage = Embolden(coverage, width, height);
                width++;
                advance++;
            }
            var top = ascent + y0;
            glyphs.Add(new Glyph(code, id, x0 - options.Padding.Left, top - options.Padding.Up, advance,
                Compose(coverage, width, height, x0, top, ascent - descent, options)));
        }

        var pages = Pack(glyphs);
        var text = new StringBuilder();
        var padding = options.Padding;
        text.AppendLine(CultureInfo.InvariantCulture, $"info face=\"{options.FontName}\" size={options.Size} bold={(options.Bold ? 1 : 0)} italic=0 charset=\"\" unicode=1 stretchH=100 smooth=1 aa=1 padding={padding.Up},{padding.Right},{padding.Down},{padding.Left} spacing={Spacing},{Spacing} outline={options.Outline}");
        text.AppendLine(CultureInfo.InvariantCulture, $"common lineHeight={lineHeight} base={ascent} scaleW={PageSize} scaleH={PageSize} pages={pages.Count} packed=0");
        for (var i = 0; i < pages.Count; i++)
            text.AppendLine(CultureInfo.InvariantCulture, $"page id={i} file=\"page{i}.png\"");
        text.AppendLine(CultureInfo.InvariantCulture, $"chars count={glyphs.Count}");
        foreach (var glyph in glyphs)
            text.AppendLine(CultureInfo.InvariantCulture, $"char id={glyph.Code} x={glyph.X} y={glyph.Y} width={glyph.Cell.Width} height={glyph.Cell.Height} xoffset={glyph.XOffset} yoffset={glyph.YOffset} xadvance={glyph.Advance} page={glyph.Page} chnl=15");
        var kernings = (from first in glyphs
                        from second in glyphs
                        let amount = source.GetGlyphKernAdvance(first.Id, second.Id, size)
                        where amount != 0
                        select (First: first.Code, Second: second.Code, Amount: amount)).ToList();
        text.AppendLine(CultureInfo.InvariantCulture, $"kernings count={kernings.Count}");
        foreach (var (first, second, amount) in kernings)
            text.AppendLine(CultureInfo.InvariantCulture, $"kerning first={first} second={second} amount={amount}");
        return new BmFontResult(pages.Select(pixels => new BmFontPage(PageSize, PageSize, pixels)).ToList(), text.ToString());
    }

    /// <summary>Widens every stroke by one pixel to the right.</summary>
    private static byte[] Embolden(byte[] coverage, int width, int height)
    {
        var bold = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x <= width; x++)
                bold[y * (width + 1) + x] = Math.Max(x < width ? coverage[y * width + x] : (byte)0, x > 0 ? coverage[y * width + x - 1] : (byte)0);
        return bold;
    }

    /// <summary>
    /// The glyph's padded cell in premultiplied RGBA: shadow, then outline, then the glyph in its
    /// gradient. <paramref name="left"/>/<paramref name="top"/> place the glyph on the line, so the
    /// gradient runs the same way across every glyph.
    /// </summary>
    private static Cell Compose(byte[] coverage, int width, int height, int left, int top, int lineSpan, FontGeneratorOptions options)
    {
        var padding = options.Padding;
        int cellWidth = width + padding.Left + padding.Right, cellHeight = height + padding.Up + padding.Down;
        var glyph = new float[cellWidth * cellHeight];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                glyph[(y + padding.Up) * cellWidth + x + padding.Left] = coverage[y * width + x] / 255f;
        var outline = options.Outline > 0 ? Dilate(glyph, cellWidth, cellHeight, options.Outline) : null;
        var shadow = new float[glyph.Length];
        if (options.ShadowOpacity > 0f)
        {
            var caster = outline ?? glyph;
            for (var y = 0; y < cellHeight; y++)
                for (var x = 0; x < cellWidth; x++)
                {
                    int sx = x - options.ShadowOffsetX, sy = y - options.ShadowOffsetY;
                    if (sx >= 0 && sy >= 0 && sx < cellWidth && sy < cellHeight)
                        shadow[y * cellWidth + x] = caster[sy * cellWidth + sx] * options.ShadowOpacity;
                }
            if (!options.HardShadow && options.ShadowBlur > 0)
                shadow = Blur(shadow, cellWidth, cellHeight, options.ShadowBlur);
        }

        var angle = options.GradientAngle * MathF.PI / 180f;
        float dx = MathF.Cos(angle), dy = MathF.Sin(angle);
        // The projection of the line box (size wide, lineSpan tall) on the direction spans 0..1.
        var low = MathF.Min(0f, options.Size * dx) + MathF.Min(0f, lineSpan * dy);
        var extent = MathF.Max(1f, MathF.Abs(options.Size * dx) + MathF.Abs(lineSpan * dy));
        var midpoint = Math.Clamp(options.GradientMidpoint, 0.01f, 0.99f);
        var pixels = new byte[glyph.Length * 4];
        for (var y = 0; y < cellHeight; y++)
            for (var x = 0; x < cellWidth; x++)
            {
                var i = y * cellWidth + x;
                var a = shadow[i];
                var color = new Vector3(options.ShadowR, options.ShadowG, options.ShadowB) / 255f * a;
                if (outline is not null)
                    (color, a) = (color * (1f - outline[i]), outline[i] + a * (1f - outline[i]));
                var t = Math.Clamp(((x - padding.Left + left) * dx + (y - padding.Up + top) * dy - low) / extent, 0f, 1f);
                t = t < midpoint ? t / midpoint * 0.5f : 0.5f + (t - midpoint) / (1f - midpoint) * 0.5f;
                var fill = Vector3.Lerp(new Vector3(options.GradientStartR, options.GradientStartG, options.GradientStartB),
                    new Vector3(options.GradientEndR, options.GradientEndG, options.GradientEndB), t) / 255f;
                var g = glyph[i];
                color = fill * g + color * (1f - g);
                a = g + a * (1f - g);
                pixels[i * 4] = (byte)(color.X * 255f + 0.5f);
                pixels[i * 4 + 1] = (byte)(color.Y * 255f + 0.5f);
                pixels[i * 4 + 2] = (byte)(color.Z * 255f + 0.5f);
                pixels[i * 4 + 3] = (byte)(a * 255f + 0.5f);
            }
        return new Cell(cellWidth, cellHeight, pixels);
    }

    /// <summary>Largest value within <paramref name="radius"/> pixels (a square neighbourhood).</summary>
    private static float[] Dilate(float[] source, int width, int height, int radius)
    {
        var result = new float[source.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var ny = Math.Max(0, y - radius); ny <= Math.Min(height - 1, y + radius); ny++)
                    for (var nx = Math.Max(0, x - radius); nx <= Math.Min(width - 1, x + radius); nx++)
                        result[y * width + x] = MathF.Max(result[y * width + x], source[ny * width + nx]);
        return result;
    }

    /// <summary>Box blur of the given radius, rows then columns; pixels outside count as empty.</summary>
    private static float[] Blur(float[] source, int width, int height, int radius)
    {
        var rows = new float[source.Length];
        var result = new float[source.Length];
        var span = 2 * radius + 1f;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var k = -radius; k <= radius; k++)
                    if (x + k >= 0 && x + k < width)
                        rows[y * width + x] += source[y * width + x + k] / span;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var k = -radius; k <= radius; k++)
                    if (y + k >= 0 && y + k < height)
                        result[y * width + x] += rows[(y + k) * width + x] / span;
        return result;
    }

    /// <summary>Places the cells on shelves, tallest first, opening a new page when one is full.</summary>
    private static List<byte[]> Pack(List<Glyph> glyphs)
    {
        var pages = new List<byte[]>();
        int x = 0, y = 0, shelf = 0;
        foreach (var glyph in glyphs.OrderByDescending(glyph => glyph.Cell.Height))
        {
            var cell = glyph.Cell;
            if (cell.Width > PageSize || cell.Height > PageSize)
                throw new InvalidOperationException($"Glyph {glyph.Code} ({cell.Width}x{cell.Height}) does not fit a {PageSize}px page.");
            if (x + cell.Width > PageSize)
                (x, y, shelf) = (0, y + shelf + Spacing, 0);
            if (pages.Count == 0 || y + cell.Height > PageSize)
            {
                pages.Add(new byte[PageSize * PageSize * 4]);
                (x, y, shelf) = (0, 0, 0);
            }
            for (var row = 0; row < cell.Height; row++)
                Array.Copy(cell.Pixels, row * cell.Width * 4, pages[^1], ((y + row) * PageSize + x) * 4, cell.Width * 4);
            (glyph.Page, glyph.X, glyph.Y) = (pages.Count - 1, x, y);
            x += cell.Width + Spacing;
            shelf = Math.Max(shelf, cell.Height);
        }
        return pages;
    }

    private sealed record Cell(int Width, int Height, byte[] Pixels);

    private sealed record Glyph(int Code, int Id, int XOffset, int YOffset, int Advance, Cell Cell)
    {
        public int Page { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }
}
