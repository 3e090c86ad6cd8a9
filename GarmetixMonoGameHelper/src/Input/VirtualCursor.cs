/*
 * Holds a pointer position clamped to the screen size and a left-button state along with its
 * previous value, from which one-frame press and release edges are derived.
 */
using Microsoft.Xna.Framework;

namespace Garmetix.MonoGameHelper.Input;

/// <summary>A pointer in design units, kept within 0..ScreenWidth × 0..ScreenHeight.</summary>
public sealed class VirtualCursor
{
    private bool _wasDown;

    internal VirtualCursor(int screenWidth, int screenHeight)
    {
        ScreenWidth = screenWidth;
        ScreenHeight = screenHeight;
        Position = new Vector2(screenWidth * 0.5f, screenHeight * 0.5f);
    }

    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public Vector2 Position { get; private set; }

    public bool IsLeftDown { get; private set; }
    public bool IsLeftJustPressed => IsLeftDown && !_wasDown;
    public bool IsLeftJustReleased => !IsLeftDown && _wasDown;

    /// <summary>
    /// Clamping uses the current ScreenWidth and ScreenHeight, so changing them affects only later
    /// calls.
    /// </summary>
    public void SetPosition(Vector2 position) =>
        Position = Vector2.Clamp(position, Vector2.Zero, new Vector2(ScreenWidth, ScreenHeight));

    internal void SetLeft(bool down)
    {
        // The edge properties compare against the value saved here, so this must run once per
        // frame.
        _wasDown = IsLeftDown;
        IsLeftDown = down;
    }
}
