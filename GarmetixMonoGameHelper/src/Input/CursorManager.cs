using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Garmetix.MonoGameHelper.Input;

/// <summary>The operating-system cursor (default or custom image) and whether the virtual cursor shows instead.</summary>
public sealed class CursorManager
{
    private readonly Game _game;
    private MouseCursor _custom;
    private bool _useCustom;

    internal CursorManager(Game game) => _game = game;

    /// <summary>True while the virtual cursor is in use; the system cursor is hidden then.</summary>
    public bool IsVirtualCursorVisible { get; private set; }

    public bool UseCustomHardwareCursor
    {
        get => _useCustom;
        set
        {
            _useCustom = value;
            Mouse.SetCursor(_useCustom && _custom != null ? _custom : MouseCursor.Arrow);
        }
    }

    public void SetCustomHardwareCursor(Texture2D texture, int hotspotX, int hotspotY)
    {
        _custom = MouseCursor.FromTexture2D(texture, hotspotX, hotspotY);
        UseCustomHardwareCursor = _useCustom;
    }

    internal void SetVirtualCursorVisible(bool visible)
    {
        IsVirtualCursorVisible = visible;
        _game.IsMouseVisible = !visible;
    }
}
