// Stand-in for the Gum UI library (cursor and font hooks), which no registry here serves: only
// the members this program calls.
using FontStashSharp;

namespace Gum.Wireframe;

/// <summary>The pointer Gum reads once per frame; the program supplies its own.</summary>
public interface ICursor
{
    void Activity(double currentGameTimeTotalSeconds);
}

public enum InputDevice
{
    TouchScreen,
    Mouse,
}

/// <summary>A system cursor shape; the program never sets one, so no shape is listed.</summary>
public enum Cursors
{
}

/// <summary>Builds the font for a family (or a font file path under Content/Gum) at a pixel size.</summary>
public interface IInMemoryFontCreator
{
    SpriteFontBase? GetFont(string family, int size);
}

public static class CustomSetPropertyOnRenderable
{
    /// <summary>Where <see cref="GueDeriving.TextRuntime"/> gets its fonts; with none, text draws nothing.</summary>
    public static IInMemoryFontCreator? InMemoryFontCreator { get; set; }
}
