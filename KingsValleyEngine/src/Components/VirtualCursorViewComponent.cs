using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using Nez.Textures;
using Garmetix.MonoGameHelper.Input;
using Garmetix.MonoGameHelper.Layout;
using Garmetix.MonoGameHelper.UI;

namespace KingsValley.Engine.Components;

/// <summary>
/// Draws the virtual cursor ABOVE the UI so it always wins over panels, buttons and labels at the
/// same position. This component draws directly in design-viewport coordinates after every UI
/// element, which makes the cursor the top-most visual.
/// </summary>
public class VirtualCursorViewComponent : Component, IUpdatable, IPostUiDrawable
{
    private readonly Sprite _cursorSprite;
    private Vector2 _designPosition;

    public VirtualCursorViewComponent(Sprite cursorSprite)
    {
        _cursorSprite = cursorSprite;
    }

    public int PostUiLayer => 1000;

    public bool IsPostUiVisible { get; private set; }

    public override void OnAddedToEntity()
    {
        base.OnAddedToEntity();
        // Paired with Unregister on removal, so the overlay never keeps drawing a detached
        // component.
        PostUiOverlay.Register(this);
    }

    public override void OnRemovedFromEntity()
    {
        PostUiOverlay.Unregister(this);
        base.OnRemovedFromEntity();
    }

    public void Update()
    {
        var manager = InputHelperManager.Instance;
        var cursor = manager.VirtualCursor;

        int designWidth = (int)DesignViewport.DesignWidth;
        int designHeight = DesignViewport.DesignHeight;
        // Keeps the cursor's bounds in design units. Setting the current position again makes the
        // cursor apply it against the new size.
        if (cursor.ScreenWidth != designWidth || cursor.ScreenHeight != designHeight)
        {
            cursor.ScreenWidth = designWidth;
            cursor.ScreenHeight = designHeight;
            cursor.SetPosition(cursor.Position);
        }

        // Cached here and drawn later in DrawPostUi, so the cursor appears where the last update
        // left it.
        _designPosition = cursor.Position;
        IsPostUiVisible = manager.CursorManager.IsVirtualCursorVisible;
    }

    public void DrawPostUi(SpriteBatch spriteBatch)
    {
        // A zero origin puts the sprite's top-left at the cursor point, at scale 1 in design
        // coordinates.
        spriteBatch.Draw(
            _cursorSprite.Texture2D,
            _designPosition,
            _cursorSprite.SourceRect,
            Color.White,
            0f,
            Vector2.Zero,
            1f,
            SpriteEffects.None,
            0f);
    }
}
