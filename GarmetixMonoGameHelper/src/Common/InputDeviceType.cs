namespace Garmetix.MonoGameHelper.Common;

/// <summary>The kind of device the player used most recently.</summary>
public enum InputDeviceType
{
    Mouse,
    Keyboard,
    /// <summary>Game pad buttons, D-pad or left stick.</summary>
    Gamepad,
    /// <summary>The virtual cursor, steered with a game pad's right stick.</summary>
    VirtualMouse,
    Touch,
}
