using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.UI;

/// <summary>
/// A full-screen black veil whose opacity moves towards a target in real time, so it keeps going
/// while the game is paused.
/// </summary>
public sealed class ScreenFade
{
    private readonly SpriteBatch _batch;
    private readonly Texture2D _pixel;
    private float _target;
    private float _speed;

    private ScreenFade(GraphicsDevice device)
    {
        _batch = new SpriteBatch(device);
        _pixel = new Texture2D(device, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }

    public static ScreenFade Instance { get; private set; }

    /// <summary>Opacity of the veil, 0 (clear) to 1 (black).</summary>
    public float Alpha { get; private set; }
    public bool IsFading => Alpha != _target;

    public static void Initialize(GraphicsDevice device) => Instance = new ScreenFade(device);

    /// <summary>Moves the veil to <paramref name="alpha"/> over <paramref name="seconds"/> (at once when 0).</summary>
    public void FadeTo(float alpha, float seconds)
    {
        _target = Math.Clamp(alpha, 0f, 1f);
        if (seconds <= 0f) Alpha = _target;
        else _speed = MathF.Abs(_target - Alpha) / seconds;
    }

    public void Update(float realDeltaSeconds)
    {
        if (!IsFading) return;
        var step = _speed * realDeltaSeconds;
        Alpha = Alpha < _target ? MathF.Min(_target, Alpha + step) : MathF.Max(_target, Alpha - step);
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
