// Stand-in for the Gum UI library (GumService), which no registry here serves: only the members
// this program calls, drawing with MonoGame's SpriteBatch.
using Gum.DataTypes;
using Gum.Forms;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;

namespace Gum;

/// <summary>
/// Holds the root elements and draws them, later roots over earlier ones, with the camera zoom
/// scaling canvas units to back-buffer pixels.
/// </summary>
public sealed class GumService
{
    private readonly List<GraphicalUiElement> _roots = [];
    private SpriteBatch? _batch;
    private Texture2D? _white;

    /// <summary>Exists before <see cref="Initialize"/>, so the viewport can be read early.</summary>
    public static GumService Default { get; } = new();

    public bool IsInitialized { get; private set; }

    public GumRenderer Renderer { get; } = new();

    /// <summary>Logical canvas size. Every element is laid out in absolute units, so nothing reads it.</summary>
    public float CanvasWidth { get; set; }

    public float CanvasHeight { get; set; }

    internal GraphicsDevice? GraphicsDevice { get; private set; }

    internal List<GraphicalUiElement> Roots => _roots;

    /// <summary>
    /// Takes the game's device and loads the project at <paramref name="projectPath"/>, relative
    /// to the content root. A missing or unreadable project gives null.
    /// </summary>
    public GumProjectSave? Initialize(Game game, string projectPath)
    {
        ArgumentNullException.ThrowIfNull(game);
        GraphicsDevice = game.GraphicsDevice;
        _batch = new SpriteBatch(GraphicsDevice);
        _white = new Texture2D(GraphicsDevice, 1, 1);
        _white.SetData([Color.White]);
        var contentRoot = string.IsNullOrEmpty(game.Content.RootDirectory) ? "Content" : game.Content.RootDirectory;
        var project = GumProjectSave.Load(Path.Combine(AppContext.BaseDirectory, contentRoot, projectPath));
        ObjectFinder.Self.GumProjectSave = project;
        IsInitialized = true;
        return project;
    }

    /// <summary>Lets the installed cursor read its input once per frame.</summary>
    public void Update(GameTime gameTime)
        => FormsUtilities.Cursor?.Activity(gameTime.TotalGameTime.TotalSeconds);

    /// <summary>Draws every root element and its subtree in the order they were added.</summary>
    public void Draw()
    {
        if (_batch is null || _white is null)
            return;
        var zoom = Renderer.Camera.Zoom > 0.01f ? Renderer.Camera.Zoom : 1f;
        _batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, Matrix.CreateScale(zoom, zoom, 1f));
        var context = new GumDrawContext(_batch, _white, zoom);
        // A snapshot, so an element removed while drawing does not break the loop.
        foreach (var root in _roots.ToArray())
            root.Draw(context, Vector2.Zero);
        _batch.End();
    }
}
