// Stand-in for the Gum UI library (text alignment and bitmap fonts), which no registry here serves:
// only the members this program calls.
using System.Text.RegularExpressions;
using FontStashSharp;
using Microsoft.Xna.Framework.Graphics;

namespace RenderingLibrary.Graphics;

public enum HorizontalAlignment
{
    Left,
    Center,
}

public enum VerticalAlignment
{
    Top,
    Center,
}

/// <summary>A font read from BMFont text whose pages are already textures.</summary>
public sealed partial class BitmapFont
{
    /// <summary>
    /// Parses <paramref name="fntText"/> (BMFont text format); each page line's id indexes
    /// <paramref name="pages"/>.
    /// </summary>
    public BitmapFont(Texture2D[] pages, string fntText)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(fntText);
        var pageOfFile = PageLine().Matches(fntText)
            .ToDictionary(match => match.Groups[2].Value, match => pages[int.Parse(match.Groups[1].Value)]);
        Font = StaticSpriteFont.FromBMFont(fntText, file => new TextureWithOffset(pageOfFile[file]));
    }

    internal SpriteFontBase Font { get; }

    [GeneratedRegex(@"^page\s+id=(\d+)\s+file=""([^""]*)""", RegexOptions.Multiline)]
    private static partial Regex PageLine();
}
