// Stand-in for the Gum UI library (element tree), which no registry here serves: only the members
// this program calls. Every element is laid out in absolute canvas units.
using Gum.DataTypes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gum.Wireframe;

/// <summary>
/// A node of the UI tree: a position relative to its parent, a size, and children drawn in the
/// order they were added, each over the ones before it.
/// </summary>
public class GraphicalUiElement
{
    private readonly List<GraphicalUiElement> _children = [];
    private GraphicalUiElement? _parent;

    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public DimensionUnitType WidthUnits { get; set; }
    public DimensionUnitType HeightUnits { get; set; }

    /// <summary>False hides the element and its whole subtree.</summary>
    public bool Visible { get; set; } = true;

    public string? Name { get; set; }

    public IReadOnlyList<GraphicalUiElement> Children => _children;

    /// <summary>Puts the element on the root, over every root element added before it.</summary>
    public void AddToRoot()
    {
        Detach();
        GumService.Default.Roots.Add(this);
    }

    /// <summary>Takes the element off the root; does nothing when it is not there.</summary>
    public void RemoveFromRoot() => GumService.Default.Roots.Remove(this);

    /// <summary>Appends <paramref name="child"/>, taking it from wherever it was before.</summary>
    public void AddChild(GraphicalUiElement child)
    {
        ArgumentNullException.ThrowIfNull(child);
        child.Detach();
        child._parent = this;
        _children.Add(child);
    }

    /// <summary>Depth-first search of the descendants for an exact name.</summary>
    public GraphicalUiElement? GetGraphicalUiElementByName(string name)
    {
        foreach (var child in _children)
        {
            if (child.Name == name)
                return child;
            if (child.GetGraphicalUiElementByName(name) is { } found)
                return found;
        }
        return null;
    }

    internal void Draw(GumDrawContext context, Vector2 parentPosition)
    {
        if (!Visible)
            return;
        var position = parentPosition + new Vector2(X, Y);
        Render(context, position);
        foreach (var child in _children)
            child.Draw(context, position);
    }

    /// <summary>Draws this element alone at <paramref name="position"/> (canvas units).</summary>
    private protected virtual void Render(GumDrawContext context, Vector2 position)
    {
    }

    private void Detach()
    {
        _parent?._children.Remove(this);
        _parent = null;
        GumService.Default.Roots.Remove(this);
    }
}

/// <summary>An element that can carry a Forms control.</summary>
public class InteractiveGue : GraphicalUiElement
{
    public object? FormsControlAsObject { get; internal set; }
}

/// <summary>What one draw pass shares: the batch (scaled by the zoom) and a white pixel.</summary>
internal sealed record GumDrawContext(SpriteBatch Batch, Texture2D White, float Zoom);
