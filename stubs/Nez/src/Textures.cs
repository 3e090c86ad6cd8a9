// Stand-in for the Nez framework (Nez.Textures): sprites and premultiplied texture loading.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nez.Textures;

/// <summary>A region of a texture with a pixel origin.</summary>
public class Sprite
{
    public readonly Texture2D Texture2D;
    public readonly Rectangle SourceRect;
    internal readonly Vector2 Origin;

    /// <summary>The whole texture, with the origin at its centre.</summary>
    public Sprite(Texture2D texture)
        : this(texture, texture.Bounds, new Vector2(texture.Width * 0.5f, texture.Height * 0.5f)) { }

    public Sprite(Texture2D texture, Rectangle sourceRect, Vector2 origin)
    {
        Texture2D = texture;
        SourceRect = sourceRect;
        Origin = origin;
    }
}

public static class TextureUtils
{
    /// <summary>Decodes an image on the game's device with its colour premultiplied by alpha.</summary>
    public static Texture2D TextureFromStreamPreMultiplied(Stream stream) =>
        Texture2D.FromStream(Core.GraphicsDevice, stream, DefaultColorProcessors.PremultiplyAlpha);
}
