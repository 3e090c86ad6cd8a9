/*
 * Each Update reads the keyboard, the mouse, the first game pad and the touch panel, picks at most
 * one device to become active, moves the virtual cursor in design coordinates, sets its
 * left-button state and shows or hides it, then stores this frame's states for the next
 * comparison. Initialize must run before Instance is used.
 */
using Garmetix.MonoGameHelper.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Garmetix.MonoGameHelper.Input;

/// <summary>
/// Follows which device the player uses and drives the virtual cursor: a game pad's right stick
/// steers it and A is its primary button; a touch puts it under the finger.
/// </summary>
public sealed class InputHelperManager
{
    private const float StickDeadzone = 0.25f;
    private const float CursorSpeed = 200f; // design units per second at full tilt

    private KeyboardState _previousKeyboard;
    private MouseState _previousMouse;
    private GamePadState _previousPad;

    private InputHelperManager(Game game, int baseWidth, int baseHeight)
    {
        VirtualCursor = new VirtualCursor(baseWidth, baseHeight);
        CursorManager = new CursorManager(game);
        // Seeding the previous states here stops the first Update from treating the mouse's
        // starting position as movement.
        _previousKeyboard = Keyboard.GetState();
        _previousMouse = Mouse.GetState();
        _previousPad = GamePad.GetState(PlayerIndex.One);
    }

    public static InputHelperManager Instance { get; private set; }

    public InputDeviceType ActiveDevice { get; private set; } = InputDeviceType.Mouse;
    public VirtualCursor VirtualCursor { get; }
    public CursorManager CursorManager { get; }

    public static void Initialize(Game game, int baseWidth, int baseHeight) =>
        Instance = new InputHelperManager(game, baseWidth, baseHeight);

    public void Update(GameTime gameTime, Func<Vector2, Vector2> screenToDesign)
    {
        var keyboard = Keyboard.GetState();
        var mouse = Mouse.GetState();
        var pad = GamePad.GetState(PlayerIndex.One);
        var touches = TouchPanel.GetState();
        var seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
        bool virtualDown = false;

        // The checks run in priority order: touch, a mouse change, the right stick, other pad
        // input, then a new keyboard state. When nothing qualifies, ActiveDevice keeps its last
        // value.
        if (touches.Count > 0)
        {
            ActiveDevice = InputDeviceType.Touch;
            VirtualCursor.SetPosition(screenToDesign(touches[0].Position));
            // A released touch gives false, so the virtual button lifts on the frame the finger
            // leaves.
            virtualDown = touches[0].State is TouchLocationState.Pressed or TouchLocationState.Moved;
        }
        else if (mouse.Position != _previousMouse.Position || mouse.LeftButton != _previousMouse.LeftButton
                 || mouse.RightButton != _previousMouse.RightButton)
        {
            ActiveDevice = InputDeviceType.Mouse;
            VirtualCursor.SetPosition(screenToDesign(mouse.Position.ToVector2()));
        }
        else if (pad.IsConnected && pad.ThumbSticks.Right.Length() > StickDeadzone)
        {
            ActiveDevice = InputDeviceType.VirtualMouse;
            var stick = pad.ThumbSticks.Right;
            // Y is negated because pushing the stick up gives a positive Y while design Y grows
            // downward. At full tilt upward for 0.5 s the cursor moves 100 units up, and
            // SetPosition then clamps it.
            VirtualCursor.SetPosition(VirtualCursor.Position + new Vector2(stick.X, -stick.Y) * CursorSpeed * seconds);
        }
        else if (pad.IsConnected && PadUsed(pad))
        {
            ActiveDevice = InputDeviceType.Gamepad;
        }
        else if (keyboard.GetPressedKeyCount() > 0 && keyboard != _previousKeyboard)
        {
            ActiveDevice = InputDeviceType.Keyboard;
        }

        // This also holds when ActiveDevice stayed VirtualMouse from an earlier frame with the
        // stick now centred, so A still clicks. For the mouse, game pad and keyboard, virtualDown
        // stays false.
        if (ActiveDevice == InputDeviceType.VirtualMouse)
            virtualDown = pad.IsButtonDown(Buttons.A);
        // This runs every frame, so the cursor's just-pressed and just-released edges last exactly
        // one Update.
        VirtualCursor.SetLeft(virtualDown);
        CursorManager.SetVirtualCursorVisible(ActiveDevice == InputDeviceType.VirtualMouse);

        _previousKeyboard = keyboard;
        _previousMouse = mouse;
        _previousPad = pad;
    }

    /// <summary>
    /// A newly pressed button other than A (which stays the virtual cursor's button while it is in
    /// use), or the left stick out of its dead zone.
    /// </summary>
    private bool PadUsed(GamePadState pad)
    {
        // The left stick counts on every frame it is past the dead zone, not only when it changes.
        if (pad.ThumbSticks.Left.Length() > StickDeadzone) return true;
        foreach (var button in Enum.GetValues<Buttons>())
        {
            // Only newly pressed buttons count. A is skipped while the virtual mouse is active, so
            // clicking with A does not switch the device to Gamepad.
            if (pad.IsButtonDown(button) && !_previousPad.IsButtonDown(button)
                && !(button == Buttons.A && ActiveDevice == InputDeviceType.VirtualMouse))
                return true;
        }
        return false;
    }
}
