using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using Garmetix.MonoGameHelper.Graphics;
using Garmetix.MonoGameHelper.Layout;
using Garmetix.MonoGameHelper.UI;

namespace KingsValley.Engine.UI
{
    /// <summary>
    /// Base class for the engine's gameplay screen overlays: a Nez <see cref="Component"/> that
    /// draws itself over the rendered world + UI via the shared <see cref="PostUiOverlay"/>.
    /// Owns the registration ONLY — concrete overlays supply the drawing.
    /// </summary>
    public abstract class ScreenOverlay : Component, IUpdatable, IPostUiDrawable
    {
        // Overlay layouts use the design viewport size rather than the window's pixel size.
        protected static float DesignW => DesignViewport.DesignWidth;
        protected static float DesignH => DesignViewport.DesignHeight;

        /// <summary>
        /// The float bounds are truncated toward zero, e.g. x = 10.7 draws from pixel 10.
        /// </summary>
        protected static void Fill(SpriteBatch batch, float x, float y, float w, float h, Color color) =>
            SpriteBatchDrawing.FillRectangle(batch, new Rectangle((int) x, (int) y, (int) w, (int) h), color);

        protected static void Outline(SpriteBatch batch, Rectangle rectangle, Color color, int thickness = 3) =>
            SpriteBatchDrawing.DrawRectangleOutline(batch, rectangle, color, thickness);

        public override void OnAddedToEntity()
        {
            base.OnAddedToEntity();
            // Registration follows base setup, so the overlay joins the post-UI pass only once
            // attached to an entity.
            PostUiOverlay.Register(this);
        }

        public override void OnRemovedFromEntity()
        {
            // Unregistering comes before base teardown, so the overlay drops out of the post-UI
            // pass before it loses its entity.
            PostUiOverlay.Unregister(this);
            base.OnRemovedFromEntity();
        }

        public virtual void Update() { }

        public abstract void DrawPostUi(SpriteBatch spriteBatch);

        public virtual int PostUiLayer => 0;

        public virtual bool IsPostUiVisible => true;
    }
}
