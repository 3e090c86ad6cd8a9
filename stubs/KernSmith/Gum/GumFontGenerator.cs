// Stand-in for the KernSmith font library (Gum bitmap font options), which no registry here serves:
// only the members this program calls.
using RenderingLibrary.Graphics.Fonts;

namespace KernSmith.Gum;

public static class GumFontGenerator
{
    /// <summary>Generator options for the font a Gum descriptor names, every effect off.</summary>
    public static FontGeneratorOptions BuildOptions(BmfcSave save)
    {
        ArgumentNullException.ThrowIfNull(save);
        return new FontGeneratorOptions { FontName = save.FontName, Size = save.FontSize, Bold = save.IsBold };
    }
}
