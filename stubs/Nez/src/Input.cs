// Stand-in for the Nez framework (Input): keyboard, mouse and game pads with per-frame edges.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Nez;

public static class Input
{
    private static KeyboardState _previousKeyboard;
    private static MouseState _previousMouse, _currentMouse;

    public static KeyboardState CurrentKeyboardState { get; private set; }
    public static GamePadData[] GamePads { get; } = Enumerable.Range(0, 4).Select(i => new GamePadData(i)).ToArray();

    internal static void Update()
    {
        _previousKeyboard = CurrentKeyboardState;
        CurrentKeyboardState = Keyboard.GetState();
        _previousMouse = _currentMouse;
        _currentMouse = Mouse.GetState();
        foreach (var pad in GamePads)
            pad.Update();
    }

    public static bool IsKeyPressed(Keys key) => CurrentKeyboardState.IsKeyDown(key) && !_previousKeyboard.IsKeyDown(key);
    public static bool IsKeyDown(Keys key) => CurrentKeyboardState.IsKeyDown(key);

    /// <summary>Window pixels.</summary>
    public static Vector2 MousePosition => new(_currentMouse.X, _currentMouse.Y);
    public static int MouseWheelDelta => _currentMouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;

    public static bool LeftMouseButtonPressed =>
        _currentMouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
    public static bool LeftMouseButtonDown => _currentMouse.LeftButton == ButtonState.Pressed;
    public static bool LeftMouseButtonReleased =>
        _currentMouse.LeftButton == ButtonState.Released && _previousMouse.LeftButton == ButtonState.Pressed;
    public static bool RightMouseButtonPressed =>
        _currentMouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released;
    public static bool RightMouseButtonDown => _currentMouse.RightButton == ButtonState.Pressed;
}

/// <summary>One game pad: held state and the edges of this frame.</summary>
public class GamePadData
{
    private const float DefaultDeadzone = 0.5f;
    private readonly PlayerIndex _index;
    private GamePadState _previous, _current;

    internal GamePadData(int index) => _index = (PlayerIndex)index;

    internal void Update()
    {
        _previous = _current;
        _current = GamePad.GetState(_index);
    }

    public bool IsConnected() => _current.IsConnected;

    public bool IsButtonPressed(Buttons button) => _current.IsButtonDown(button) && !_previous.IsButtonDown(button);

    public bool IsLeftStickUp(float deadzone = DefaultDeadzone) => _current.ThumbSticks.Left.Y > deadzone;
    public bool IsLeftStickDown(float deadzone = DefaultDeadzone) => _current.ThumbSticks.Left.Y < -deadzone;
    public bool IsLeftStickLeft(float deadzone = DefaultDeadzone) => _current.ThumbSticks.Left.X < -deadzone;
    public bool IsLeftStickRight(float deadzone = DefaultDeadzone) => _current.ThumbSticks.Left.X > deadzone;

    public bool IsLeftStickUpPressed(float deadzone = DefaultDeadzone) =>
        _current.ThumbSticks.Left.Y > deadzone && _previous.ThumbSticks.Left.Y <= deadzone;
    public bool IsLeftStickDownPressed(float deadzone = DefaultDeadzone) =>
        _current.ThumbSticks.Left.Y < -deadzone && _previous.ThumbSticks.Left.Y >= -deadzone;
    public bool IsLeftStickLeftPressed(float deadzone = DefaultDeadzone) =>
        _current.ThumbSticks.Left.X < -deadzone && _previous.ThumbSticks.Left.X >= -deadzone;
    public bool IsLeftStickRightPressed(float deadzone = DefaultDeadzone) =>
        _current.ThumbSticks.Left.X > deadzone && _previous.ThumbSticks.Left.X <= deadzone;

    public bool DpadUpPressed => IsButtonPressed(Buttons.DPadUp);
    public bool DpadDownPressed => IsButtonPressed(Buttons.DPadDown);
    public bool DpadLeftPressed => IsButtonPressed(Buttons.DPadLeft);
    public bool DpadRightPressed => IsButtonPressed(Buttons.DPadRight);

    public bool DpadUpDown => _current.IsButtonDown(Buttons.DPadUp);
    public bool DpadDownDown => _current.IsButtonDown(Buttons.DPadDown);
    public bool DpadLeftDown => _current.IsButtonDown(Buttons.DPadLeft);
    public bool DpadRightDown => _current.IsButtonDown(Buttons.DPadRight);
}
