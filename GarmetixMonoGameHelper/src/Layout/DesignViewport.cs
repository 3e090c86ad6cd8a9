using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.Layout;

/// <summary>
/// A fixed design canvas scaled into the back buffer and centred in it. The scale is the largest that
/// fits, floored to a whole number when it is at least 1 so every canvas pixel covers the same
/// number of screen pixels. Design coordinates have their origin at the canvas's top-left corner.
/// </summary>
public static class DesignViewport
{
    private static int _designWidth = 256, _designHeight = 212;

    /// <summary>Design-to-pixel scale; 0 until <see cref="Update"/> has run.</summary>
    public static float Scale { get; private set; }
    public static int PixelWidth { get; private set; }
    public static int PixelHeight { get; private set; }

    /// <summary>The width of the whole back buffer in design units.</summary>
    public static float DesignWidth => Scale > 0f ? PixelWidth / Scale : _designWidth;

    /// <summary>The height of the whole back buffer in design units.</summary>
    public static int DesignHeight => Scale > 0f ? (int)(PixelHeight / Scale) : _designHeight;

    public static Vector2 DesignSize => new(DesignWidth, DesignHeight);

    /// <summary>The design point at the centre of the back buffer (the canvas centre).</summary>
    public static Vector2 Center => new(_designWidth * 0.5f, _designHeight * 0.5f);

    /// <summary>Screen pixels of the canvas's top-left corner.</summary>
    private static Vector2 Offset =>
        new((PixelWidth - _designWidth * Scale) * 0.5f, (PixelHeight - _designHeight * Scale) * 0.5f);

    /// <summary>Design to screen pixels, for drawing in design coordinates.</summary>
    internal static Matrix Transform => Matrix.CreateScale(Scale, Scale, 1f) * Matrix.CreateTranslation(Offset.X, Offset.Y, 0f);

    public static void Configure(int designWidth, int designHeight)
    {
        _designWidth = designWidth;
        _designHeight = designHeight;
    }

    public static void Update(GraphicsDevice device)
    {
        PixelWidth = device.PresentationParameters.BackBufferWidth;
        PixelHeight = device.PresentationParameters.BackBufferHeight;
        var fit = MathF.Min((float)PixelWidth / _designWidth, (float)PixelHeight / _designHeight);
        Scale = fit >= 1f ? MathF.Floor(fit) : fit;
    }

    /// <summary>Screen pixels to design coordinates; unchanged while the scale is unknown.</summary>
    public static Vector2 ToDesign(Vector2 screenPoint) => Scale > 0f ? (screenPoint - Offset) / Scale : screenPoint;

    public static Vector2 ToScreen(Vector2 designPoint) => Scale > 0f ? designPoint * Scale + Offset : designPoint;
}
