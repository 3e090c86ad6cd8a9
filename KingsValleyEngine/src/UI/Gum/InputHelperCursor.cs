using System;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Garmetix.MonoGameHelper.Common;
using Garmetix.MonoGameHelper.Input;
using Garmetix.MonoGameHelper.Layout;
using Nez;
using KingsValley.Engine.Input;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Keeps Gum as the UI layout/styling engine while MonoGameHelper owns
/// keyboard/mouse/touch/controller input and virtual-pointer policy.
/// </summary>
internal sealed class InputHelperCursor : ICursor
{
    private const float DoubleClickSeconds = 0.25f;
    private readonly InputHelperManager _input;
    private double _gameTime;
    private bool _doubleClick;
    private int _lastX;
    private int _lastY;
    /// <summary>
    /// Starting far in the past means the first click can never count as a double click.
    /// </summary>
    private double _lastClickTime = -999;

    public InputHelperCursor(InputHelperManager input)
    {
        ArgumentNullException.ThrowIfNull(input);
        _input = input;
    }

    private bool VirtualPointer =>
        _input.ActiveDevice is InputDeviceType.Touch or InputDeviceType.Gamepad;

    // Design-space cursor position taken from the unified pointer.
    private Vector2 DesignPosition => UnifiedPointer.Position;

    /// <summary>
    /// X and Y are rounded screen pixels set in Activity. The Respecting methods below return
    /// design-space coordinates instead.
    /// </summary>
    public int X { get; private set; }
    public int Y { get; private set; }
    public int XChange => X - _lastX;
    public int YChange => Y - _lastY;
    public int ScrollWheelChange { get; private set; }
    public float ZVelocity => ScrollWheelChange;
    public bool PrimaryPush => UnifiedPointer.IsJustPressed;
    public bool PrimaryDown => UnifiedPointer.IsDown;

    // Keep release as the button activation edge.
    public bool PrimaryClick => UnifiedPointer.IsJustReleased;
    /// <summary>
    /// There is no slide threshold, so any release counts.
    /// </summary>
    public bool PrimaryClickNoSlide => PrimaryClick;
    public bool PrimaryDoubleClick => _doubleClick;
    /// <summary>
    /// Only the primary button is reported. Secondary and middle are always false.
    /// </summary>
    public bool PrimaryDoublePush => false;
    public bool SecondaryPush => false;
    public bool SecondaryDown => false;
    public bool SecondaryClick => false;
    public bool SecondaryDoubleClick => false;
    public bool MiddlePush => false;
    public bool MiddleDown => false;
    public bool MiddleClick => false;
    public bool MiddleDoubleClick => false;
    public Cursors? CustomCursor { get => null; set { } }
    /// <summary>
    /// Any device other than touch, including a gamepad, reports as Mouse.
    /// </summary>
    public InputDevice LastInputDevice => _input.ActiveDevice == InputDeviceType.Touch ? InputDevice.TouchScreen : InputDevice.Mouse;

    public InteractiveGue WindowPushed { get; set; }
    public InteractiveGue VisualRightPushed { get; set; }
    [Obsolete("Use VisualOver")]
    public InteractiveGue WindowOver { get => VisualOver; set => VisualOver = value; }
    public InteractiveGue VisualOver { get; set; }

    public float XRespectingGumZoomAndBounds() => DesignPosition.X;
    public float YRespectingGumZoomAndBounds() => DesignPosition.Y;

    public void Activity(double currentGameTimeTotalSeconds)
    {
        var p = DesignPosition;
        // The previous position is kept before X and Y move, so XChange and YChange give the
        // movement since the last call.
        _lastX = X;
        _lastY = Y;
        // Preserve Gum's integer pixel cursor rather than passing fractional
        // touch coordinates downstream.
        X = (int)MathF.Round(DesignViewport.ToScreen(p).X);
        Y = (int)MathF.Round(DesignViewport.ToScreen(p).Y);
        // Gum's ZVelocity is used for ScrollViewer and ListBox wheel handling.
        // Forward Nez's mouse wheel delta instead of permanently leaving it 0.
        ScrollWheelChange = Nez.Input.MouseWheelDelta;
        // This is computed before _lastClickTime is updated, so it compares against the previous
        // click. Clicks at 10.00 and 10.20 give 0.20 ≤ 0.25, which is a double click. A third
        // click at 10.40 is also double, because it is compared with 10.20.
        _doubleClick = PrimaryClick && currentGameTimeTotalSeconds - _lastClickTime <= DoubleClickSeconds;
        if (PrimaryClick)
        {
            _lastClickTime = currentGameTimeTotalSeconds;
        }

        _gameTime = currentGameTimeTotalSeconds;
    }

    public double CurrentTime => _gameTime;
    public double LastPrimaryClickTime => _lastClickTime;
    public double LastPrimaryPushTime => _lastClickTime;
}

public static class UiSounds
{
    public static void PlayClick() => Assets.GameAudio.PlayCursor();
}
