// Stand-in for the KernSmith font library (generated bitmap font), which no registry here serves:
// only the members this program calls.
namespace KernSmith.Output;

/// <summary>A generated bitmap font: BMFont text whose page ids index <see cref="Pages"/>.</summary>
public sealed class BmFontResult(IReadOnlyList<BmFontPage> pages, string fntText)
{
    public IReadOnlyList<BmFontPage> Pages { get; } = pages;

    public string FntText { get; } = fntText;
}

/// <summary>One atlas page: premultiplied RGBA bytes, row by row.</summary>
public sealed class BmFontPage(int width, int height, byte[] pixelData)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public byte[] PixelData { get; } = pixelData;
}
