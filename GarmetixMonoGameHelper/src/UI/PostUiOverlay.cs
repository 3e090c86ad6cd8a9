using Garmetix.MonoGameHelper.Layout;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.UI;

/// <summary>The registry and final drawing pass for what goes above the UI.</summary>
public static class PostUiOverlay
{
    private static readonly List<IPostUiDrawable> Items = new();
    private static SpriteBatch _batch;

    public static void Initialize(GraphicsDevice device) => _batch = new SpriteBatch(device);

    public static void Register(IPostUiDrawable item)
    {
        if (!Items.Contains(item)) Items.Add(item);
    }

    public static void Unregister(IPostUiDrawable item) => Items.Remove(item);

    public static void Clear() => Items.Clear();

    /// <summary>Draws the visible items in ascending layer, in design coordinates with point sampling.</summary>
    public static void Draw()
    {
        var visible = Items.Where(i => i.IsPostUiVisible).OrderBy(i => i.PostUiLayer).ToArray();
        if (visible.Length == 0 || DesignViewport.Scale <= 0f) return;
        _batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, DesignViewport.Transform);
        foreach (var item in visible)
            item.DrawPostUi(_batch);
        _batch.End();
    }
}
