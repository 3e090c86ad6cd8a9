// Stand-in for the Nez framework (Scene): only the members the game calls.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nez;

public enum SceneResolutionPolicy { None }

/// <summary>Holds entities, updates their components and renders the renderable ones.</summary>
public class Scene
{
    private readonly List<Entity> _entities = new();

    public Camera Camera { get; }
    public Color ClearColor { get; set; } = Color.Black;
    public SamplerState SamplerState { get; set; } = Core.DefaultSamplerState;

    public Scene()
    {
        Camera = CreateEntity("camera").AddComponent(new Camera());
        Initialize();
    }

    public virtual void Initialize() { }
    public virtual void OnStart() { }
    public virtual void Unload() { }

    /// <summary>
    /// Only <see cref="SceneResolutionPolicy.None"/> is used: nothing is rendered off-screen and the
    /// camera zoom does the scaling, so there is nothing to keep.
    /// </summary>
    public void SetDesignResolution(int width, int height, SceneResolutionPolicy policy) { }

    public Entity CreateEntity(string name) => AddEntity(new Entity(name));

    public Entity AddEntity(Entity entity)
    {
        entity.Scene = this;
        _entities.Add(entity);
        return entity;
    }

    public Entity FindEntity(string name) => _entities.Find(e => e.Name == name);

    internal void RemoveEntity(Entity entity)
    {
        if (!_entities.Remove(entity)) return;
        entity.DetachComponents();
        entity.Scene = null;
    }

    /// <summary>Calls <see cref="IUpdatable.Update"/> on every component still attached when its turn comes.</summary>
    public virtual void Update()
    {
        foreach (var entity in _entities.ToArray())
        {
            foreach (var component in entity.Components.ToArray())
            {
                if (component.Entity == entity && entity.Scene == this && component is IUpdatable updatable)
                    updatable.Update();
            }
        }
    }

    internal void Begin() => OnStart();

    internal void End()
    {
        foreach (var entity in _entities.ToArray())
            RemoveEntity(entity);
        Unload();
    }

    /// <summary>Draws renderable components back to front: higher render layers first.</summary>
    internal void Render(Batcher batcher)
    {
        var renderables = _entities.SelectMany(e => e.Components).OfType<RenderableComponent>()
            .OrderByDescending(r => r.RenderLayer).ToArray();
        var viewport = Core.GraphicsDevice.Viewport;
        batcher.Begin(BlendState.AlphaBlend, SamplerState ?? Core.DefaultSamplerState, DepthStencilState.None,
            RasterizerState.CullNone, Camera.TransformMatrix(viewport.Width, viewport.Height));
        foreach (var renderable in renderables)
        {
            if (renderable.Entity?.Scene == this)
                renderable.Render(batcher, Camera);
        }
        batcher.End();
    }
}
