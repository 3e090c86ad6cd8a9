/*
 * Draws filled and outlined rectangles by stretching one shared white 1×1 texture tinted by the
 * color, so every call must come between the batch's Begin and End.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.Graphics;

/// <summary>Solid shapes inside an open <see cref="SpriteBatch"/>.</summary>
public static class SpriteBatchDrawing
{
    private static Texture2D _pixel;

    public static void FillRectangle(SpriteBatch spriteBatch, Rectangle rectangle, Color color) =>
        spriteBatch.Draw(Pixel(spriteBatch.GraphicsDevice), rectangle, color);

    /// <summary>The border lies inside <paramref name="rectangle"/>.</summary>
    public static void DrawRectangleOutline(SpriteBatch spriteBatch, Rectangle rectangle, Color color, int thickness)
    {
        // The top and bottom strips span the full width, and the side strips start below the top
        // strip and are Height - 2×thickness tall, so the corners are not drawn twice; a 10×6
        // rectangle with thickness 2 gets side strips 2 wide and 2 tall.
        FillRectangle(spriteBatch, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, thickness), color);
        FillRectangle(spriteBatch, new Rectangle(rectangle.X, rectangle.Bottom - thickness, rectangle.Width, thickness), color);
        FillRectangle(spriteBatch, new Rectangle(rectangle.X, rectangle.Y + thickness, thickness, rectangle.Height - 2 * thickness), color);
        FillRectangle(spriteBatch, new Rectangle(rectangle.Right - thickness, rectangle.Y + thickness, thickness, rectangle.Height - 2 * thickness), color);
    }

    private static Texture2D Pixel(GraphicsDevice device)
    {
        // A new texture is made when there is none yet, when the old one was disposed, or when a
        // different device is passed in.
        if (_pixel == null || _pixel.IsDisposed || _pixel.GraphicsDevice != device)
        {
            _pixel = new Texture2D(device, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }
        return _pixel;
    }
}
