// Stand-in for the Gum UI library (texture addressing and element lookup), which no registry here
// serves: only the members this program calls.
using Gum.DataTypes;

namespace Gum.Managers;

public enum TextureAddress
{
    /// <summary>The whole texture is drawn.</summary>
    EntireTexture,

    /// <summary>Only the sprite's SourceRectangle is drawn.</summary>
    Custom,
}

/// <summary>Finds screens and components of the loaded project by name.</summary>
public sealed class ObjectFinder
{
    public static ObjectFinder Self { get; } = new();

    internal GumProjectSave? GumProjectSave { get; set; }

    /// <summary>The screen or component named <paramref name="name"/> (e.g. "Controls/GameButton"), or null.</summary>
    public ElementSave? GetElementSave(string name)
        => (ElementSave?)GumProjectSave?.Screens.FirstOrDefault(screen => screen.Name == name)
            ?? GumProjectSave?.Components.FirstOrDefault(component => component.Name == name);
}
