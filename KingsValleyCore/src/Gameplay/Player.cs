using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// The explorer. State, position and held item live here rather than in
/// free-floating engine fields.
/// </summary>
public sealed class Player
{
    public int X { get; internal set; }
    public int Y { get; internal set; }
    public Facing Facing { get; internal set; } = Facing.Right;
    public PlayerState State { get; internal set; }

    /// <summary>
    /// Shared sprite helper selector used by the original player routines.
    /// jump=1, climb=2, fall=3, floor run=4, ladder stop=7.
    /// </summary>
    public int Pose { get; internal set; } = 4;
    /// <summary>ROM countdown delay used by the shared movement helper.</summary>
    internal int AnimTimer { get; set; } = 1;
    /// <summary>
    /// Holding feeds PoseSet, so changing it switches the sprite set unless the player is dying or
    /// exiting.
    /// </summary>
    public ItemKind Holding { get; internal set; }
    internal int JumpDirection { get; set; }
    /// <summary>ROM 8.8 horizontal movement phase.</summary>
    internal int XFraction { get; set; }
    /// <summary>ROM 8.8 vertical phase for arcing jump/fall movement.</summary>
    internal int YFraction { get; set; }
    internal int VelocityY { get; set; }
    internal int AnimPhase { get; set; }
    public int StateTick { get; internal set; }

    /// <summary>
    /// Carry-walk alternation, ROM variable <c>0xE31B</c>: reset on a
    /// direction change, incremented each step, and bit 0 (<c>&amp; 1 == 1</c>)
    /// selects the raised-arm return in <c>sp_232F</c>. Four held steps
    /// therefore play two complete arm cycles with no idle frame between;
    /// picking anything up restarts it.
    /// </summary>
    public int StepCounter { get; internal set; }

    /// <summary>
    /// The hit box is a fixed 16×16 square from the top-left position, the same size as enemies and
    /// floor items.
    /// </summary>
    public Box Bounds => new(X, Y, 16, 16);

    /// <summary>
    /// Dying and Exiting take priority over the held item. Otherwise Holding is cast straight
    /// across, so each ItemKind value must equal its PlayerPoseSet value.
    /// </summary>
    public PlayerPoseSet PoseSet => State switch
    {
        PlayerState.Dying => PlayerPoseSet.Death,
        PlayerState.Exiting => PlayerPoseSet.Door,
        _ => (PlayerPoseSet)Holding,
    };
}
