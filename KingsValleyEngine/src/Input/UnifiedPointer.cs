/*
 * Merges touch, an input manager's virtual cursor and the mouse into one pointer expressed in
 * 256×212 design coordinates. Touch state is read at most once per frame and cached in static
 * fields, so every property sees the same snapshot within a frame. Each property checks its
 * sources in a fixed order and the first active source wins: the press properties check the mouse
 * first, while Position checks touch first. Secondary presses come from the right mouse button or
 * from a snapshot with several touches. HasMoved keeps the last position between reads, so its
 * answer depends on how often it is read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Nez;
using Garmetix.MonoGameHelper.Common;
using Garmetix.MonoGameHelper.Input;
using Garmetix.MonoGameHelper.Layout;

namespace KingsValley.Engine.Input;

public static class UnifiedPointer
{
    private static Vector2 _lastDesignPosition;
    private static bool _hasMoved;
    private static TouchCollection _touches;
    /// <summary>
    /// Starts at uint.MaxValue so the first call fetches fresh state instead of returning the
    /// default empty collection.
    /// </summary>
    private static uint _touchFrame = uint.MaxValue;

    private static TouchCollection GetTouches()
    {
        if (_touchFrame != Nez.Time.FrameCount)
        {
            _touches = TouchPanel.GetState();
            _touchFrame = Nez.Time.FrameCount;
        }
        return _touches;
    }

    public static Vector2 Position
    {
        get
        {
            // 1. Check physical touch input first
            var touches = GetTouches();
            foreach (var touch in touches)
            {
                if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                {
                    // Only the first pressed or moved touch counts; touches in the Released state
                    // do not set the pointer position.
                    return ScreenToDesign(touch.Position);
                }
            }

            // 2. Check virtual cursor or mouse
            var manager = InputHelperManager.Instance;
            if (manager != null && manager.ActiveDevice == InputDeviceType.VirtualMouse)
            {
                // The virtual cursor position is returned as-is, without passing through
                // ScreenToDesign.
                return manager.VirtualCursor.Position;
            }

            return ScreenToDesign(Nez.Input.MousePosition);
        }
    }

    public static Vector2 ScreenToDesign(Vector2 screenPoint)
    {
        var scale = DesignViewport.Scale;
        // A zero or negative scale returns the point unchanged instead of dividing by it.
        if (scale <= 0f)
        {
            return screenPoint;
        }

        // The canvas is centred with equal margins. For example, width 1024 at scale 3 leaves
        // (1024 - 768) / 2 = 128, so screen X 428 maps to (428 - 128) / 3 = 100. Points in the
        // margins map outside 0..256 or 0..212.
        var destinationX = (DesignViewport.PixelWidth - (256f * scale)) * 0.5f;
        var destinationY = (DesignViewport.PixelHeight - (212f * scale)) * 0.5f;

        return new Vector2(
            (screenPoint.X - destinationX) / scale,
            (screenPoint.Y - destinationY) / scale
        );
    }

    public static bool HasMoved
    {
        get
        {
            // Each read compares against the previous read and stores the new position. A second
            // read in the same frame therefore returns false, so only one caller per frame gets a
            // meaningful answer.
            var current = Position;
            if (current != _lastDesignPosition)
            {
                _lastDesignPosition = current;
                _hasMoved = true;
            }
            else
            {
                _hasMoved = false;
            }
            return _hasMoved;
        }
    }

    public static bool IsJustPressed
    {
        get
        {
            // The mouse is checked before touch and the virtual cursor; any one source reporting a
            // press is enough.
            if (Nez.Input.LeftMouseButtonPressed) return true;

            var touches = GetTouches();
            foreach (var touch in touches)
            {
                if (touch.State == TouchLocationState.Pressed) return true;
            }

            var manager = InputHelperManager.Instance;
            if (manager != null && manager.ActiveDevice == InputDeviceType.VirtualMouse)
            {
                return manager.VirtualCursor.IsLeftJustPressed;
            }

            return false;
        }
    }

    public static bool IsDown
    {
        get
        {
            if (Nez.Input.LeftMouseButtonDown) return true;

            var touches = GetTouches();
            foreach (var touch in touches)
            {
                // A touch counts as down in both its first frame (Pressed) and while it moves.
                if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                    return true;
            }

            var manager = InputHelperManager.Instance;
            if (manager != null && manager.ActiveDevice == InputDeviceType.VirtualMouse)
            {
                return manager.VirtualCursor.IsLeftDown;
            }

            return false;
        }
    }

    public static bool IsJustReleased
    {
        get
        {
            if (Nez.Input.LeftMouseButtonReleased) return true;

            var touches = GetTouches();
            foreach (var touch in touches)
            {
                // Any touch lifted in this frame's snapshot counts as a release.
                if (touch.State == TouchLocationState.Released) return true;
            }

            var manager = InputHelperManager.Instance;
            if (manager != null && manager.ActiveDevice == InputDeviceType.VirtualMouse)
            {
                return manager.VirtualCursor.IsLeftJustReleased;
            }

            return false;
        }
    }

    public static bool IsSecondaryJustPressed
    {
        get
        {
            if (Nez.Input.RightMouseButtonPressed) return true;

            var touches = GetTouches();
            // Counts only when two or more touches are present. Any newly pressed touch in that
            // snapshot then qualifies, including the first finger if both land in the same frame.
            // The virtual cursor is not consulted.
            if (touches.Count >= 2)
            {
                foreach (var touch in touches)
                {
                    if (touch.State == TouchLocationState.Pressed) return true;
                }
            }

            return false;
        }
    }

    public static bool IsSecondaryDown
    {
        get
        {
            if (Nez.Input.RightMouseButtonDown) return true;

            var touches = GetTouches();
            if (touches.Count >= 2)
            {
                foreach (var touch in touches)
                {
                    // As with the secondary press, a held or moving touch counts only while at
                    // least two touches exist.
                    if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                        return true;
                }
            }

            return false;
        }
    }
}
