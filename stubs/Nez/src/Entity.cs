// Stand-in for the Nez framework (entities and components): only the members the game calls.
using Microsoft.Xna.Framework;

namespace Nez;

public class Transform
{
    public Vector2 Position { get; set; }
}

public readonly record struct RectangleF(float X, float Y, float Width, float Height);

public interface IUpdatable
{
    void Update();
}

public class Entity
{
    internal readonly List<Component> Components = new();
    internal readonly string Name;

    public Entity(string name) => Name = name;

    public Scene Scene { get; internal set; }
    public Transform Transform { get; } = new();
    public Vector2 Position { get => Transform.Position; set => Transform.Position = value; }
    public Vector2 Scale { get; set; } = Vector2.One;

    public T AddComponent<T>(T component) where T : Component
    {
        component.Entity = this;
        Components.Add(component);
        component.OnAddedToEntity();
        return component;
    }

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    /// <summary>Removes the entity from its scene now; safe to call from one of its own components' Update.</summary>
    public void Destroy() => Scene?.RemoveEntity(this);

    internal void DetachComponents()
    {
        foreach (var component in Components.ToArray())
        {
            component.OnRemovedFromEntity();
            component.Entity = null;
        }
        Components.Clear();
    }
}

public abstract class Component
{
    public Entity Entity { get; internal set; }

    public virtual void OnAddedToEntity() { }
    public virtual void OnRemovedFromEntity() { }
}

public abstract class RenderableComponent : Component
{
    /// <summary>Higher layers are drawn further back.</summary>
    public int RenderLayer { get; set; }

    public abstract RectangleF Bounds { get; }

    public virtual void Render(Batcher batcher, Camera camera) { }
}

/// <summary>The view: its entity's position is the world point shown at the centre of the viewport.</summary>
public class Camera : Component
{
    public float RawZoom { get; set; } = 1f;

    internal Matrix TransformMatrix(int viewportWidth, int viewportHeight)
    {
        var position = Entity?.Position ?? Vector2.Zero;
        return Matrix.CreateTranslation(-position.X, -position.Y, 0f)
            * Matrix.CreateScale(RawZoom, RawZoom, 1f)
            * Matrix.CreateTranslation(viewportWidth * 0.5f, viewportHeight * 0.5f, 0f);
    }
}
