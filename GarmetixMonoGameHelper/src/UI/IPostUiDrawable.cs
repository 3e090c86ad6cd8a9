using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.UI;

/// <summary>Something drawn after the UI, in design coordinates.</summary>
public interface IPostUiDrawable
{
    /// <summary>Higher layers draw on top.</summary>
    int PostUiLayer { get; }
    bool IsPostUiVisible { get; }
    void DrawPostUi(SpriteBatch spriteBatch);
}
