using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

// One step of a scripted actor's route (0ED3 demo / 17F9 flash / 13D4 death),
// given in room cell coordinates with an action per segment.
public readonly record struct NavWaypoint(int Col, int Row, NavAction Action)
{
    /// <summary>
    /// Cells are 8 pixels wide, so column 3 is x 24.
    /// </summary>
    public int PixelX => Col * 8;
    public int PixelY => Row * 8;
}

// Revolving door passage in a room: its two columns on one row and the
// directions in which it can be pushed.
public readonly record struct RevolvingDoorPassage(
    int LeftCol,
    int RightCol,
    int Row,
    bool CanPushRight,
    bool CanPushLeft);
