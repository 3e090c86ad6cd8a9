// Stand-in for the Nez framework (Nez.Sprites): sprite atlas container and sprite renderer.
using Microsoft.Xna.Framework;
using Nez.Textures;

namespace Nez.Sprites;

public class SpriteAnimation { }

/// <summary>Named sprites on one or more textures; <see cref="Names"/> and <see cref="Sprites"/> run in parallel.</summary>
public class SpriteAtlas : IDisposable
{
    public string[] Names { get; set; }
    public Sprite[] Sprites { get; set; }
    public string[] AnimationNames { get; set; }
    public SpriteAnimation[] SpriteAnimations { get; set; }

    public Sprite GetSprite(string name) => Sprites[Array.IndexOf(Names, name)];

    public void Dispose()
    {
        foreach (var texture in Sprites.Where(s => s != null).Select(s => s.Texture2D).Distinct())
            texture.Dispose();
    }
}

/// <summary>Draws a sprite at its entity's position and scale.</summary>
public class SpriteRenderer : RenderableComponent
{
    private readonly Sprite _sprite;

    public SpriteRenderer(Sprite sprite) => _sprite = sprite;

    public override RectangleF Bounds
    {
        get
        {
            var scale = Entity?.Scale ?? Vector2.One;
            var topLeft = (Entity?.Position ?? Vector2.Zero) - _sprite.Origin * scale;
            return new RectangleF(topLeft.X, topLeft.Y, _sprite.SourceRect.Width * scale.X, _sprite.SourceRect.Height * scale.Y);
        }
    }

    public override void Render(Batcher batcher, Camera camera) =>
        batcher.Draw(_sprite.Texture2D, Entity.Position, _sprite.SourceRect, Color.White, 0f, _sprite.Origin,
            Entity.Scale, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0f);
}
