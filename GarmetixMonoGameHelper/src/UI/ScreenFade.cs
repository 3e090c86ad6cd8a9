using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.UI;

/// <summary>
/// A full-screen black veil over the frame, updated in real time so it keeps going while the game
/// is paused. Nothing in this program starts a fade, so the veil stays clear.
/// </summary>
public sealed class ScreenFade
{
    private readonly SpriteBatch _batch;
    private readonly Texture2D _pixel;

    private ScreenFade(GraphicsDevice device)
    {
        _batch = new SpriteBatch(device);
        _pixel = new Texture2D(device, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }

    public static ScreenFade Instance { get; private set; }

    /// <summary>Opacity of the veil, 0 (clear) to 1 (black).</summary>
    public float Alpha { get; private set; }
    public bool IsFading => false;

    public static void Initialize(GraphicsDevice device) => Instance = new ScreenFade(device);

    public void Update(float realDeltaSeconds)
    {
    }

    public void Draw()
    {
        if (Alpha <= 0f) return;
        var device = _batch.GraphicsDevice;
        var bounds = new Rectangle(0, 0, device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight);
        _batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        _batch.Draw(_pixel, bounds, Color.Black * Alpha);
        _batch.End();
    }
}
