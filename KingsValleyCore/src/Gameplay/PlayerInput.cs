namespace KingsValley.Core.Gameplay;

/// <summary>One frame of player intent. Pressing both neighbours on an axis cancels.</summary>
public readonly record struct PlayerInput(bool Left, bool Right, bool Up, bool Down, bool Action)
{
    public static PlayerInput None => default;
    /// <summary>
    /// Each axis gives -1, 0 or 1; holding both neighbours sums to 0.
    /// </summary>
    public int Horizontal => (Right ? 1 : 0) - (Left ? 1 : 0);
    public int Vertical => (Down ? 1 : 0) - (Up ? 1 : 0);
}
