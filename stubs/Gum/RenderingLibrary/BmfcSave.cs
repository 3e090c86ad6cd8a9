// Stand-in for the Gum UI library (bitmap font descriptor), which no registry here serves: only the
// members this program calls.
namespace RenderingLibrary.Graphics.Fonts;

/// <summary>Which font a bitmap font is generated from.</summary>
public sealed class BmfcSave
{
    public string FontName { get; set; } = string.Empty;
    public int FontSize { get; set; }
    public bool IsBold { get; set; }
}
