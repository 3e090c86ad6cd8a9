using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using Nez.Sprites;
using Nez.Textures;
using Garmetix.MonoGameHelper.Layout;

namespace KingsValley.Engine.Components;

/// <summary>
/// Stretches a large background to the design height while preserving the horizontal scene.
/// </summary>
public class FitHeightBackground : Component, IUpdatable
{
    private readonly Texture2D _texture;
    private SpriteRenderer _renderer = null!;

    private int _textureWidth;
    private int _textureHeight;

    public FitHeightBackground(Texture2D texture)
    {
        _texture = texture;
        // Texture size is read once here and reused on every per-frame rescale.
        _textureWidth = texture.Width;
        _textureHeight = texture.Height;
    }

    public override void OnAddedToEntity()
    {
        base.OnAddedToEntity();

        // Generic sprite so that it will be rendered by the background RenderLayer.
        _renderer = Entity.AddComponent(new SpriteRenderer(new Sprite(_texture)));
        // In Nez, higher render layers draw behind lower ones, so the background stays at the
        // back.
        _renderer.RenderLayer = 1000;

        UpdatePositionAndScale();
    }

    public void Update()
    {
        // Recompute every frame to handle window resizes.
        UpdatePositionAndScale();
    }

    private void UpdatePositionAndScale()
    {
        // Update can run before the entity is in a scene, when there is nothing to position yet.
        if (Entity == null || Entity.Scene == null)
        {
            return;
        }

        Vector2 view = DesignViewport.DesignSize;
        float viewportWidth = view.X;
        float viewportHeight = view.Y;

        // Center the background in the virtual design viewport.
        Entity.Position = DesignViewport.Center;

        // Scale to fill the design height.
        float scaleY = viewportHeight / _textureHeight;
        float appliedScale = scaleY;

        // Ensure horizontal coverage as well. Maintain aspect ratio by using the
        // larger of the two scales when the scaled texture is narrower than the viewport.
        float requiredScaleX = viewportWidth / _textureWidth;
        // Example: a 1280x720 design with a 1000x720 texture gives scale 1. That leaves the
        // texture 1000 wide, so 1.28 is used on both axes and the 921.6-pixel height overflows
        // instead of leaving side gaps.
        if (viewportWidth > _textureWidth * appliedScale)
        {
            // The texture must be scaled horizontally, so adjust the uniform
            // scale to cover both dimensions.
            appliedScale = scaleY = requiredScaleX;
        }

        // Both components always end up equal, preserving the texture's aspect ratio.
        Entity.Scale = new Vector2(appliedScale, scaleY);
    }
}
