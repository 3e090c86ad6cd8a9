/*
 * Declares the enums for player state, pose set, projectile phase, exit phase and exit clear step.
 * ExitPhase and ExitClearStep put None first, so a zero-initialized field of either type reads as
 * None.
 */
namespace KingsValley.Core.Gameplay;

public enum PlayerState
{
    Standing,
    Jumping,
    Falling,
    Climbing,
    Digging,
    Throwing,
    Dying,
    Exiting,
    Lasered,
    RevolvingDoorLift,
    RevolvingDoorSpin,
    RevolvingDoorDrop,
    RevolvingDoorLand,
    VerticalElevator
}

public enum PlayerPoseSet
{
    Empty,
    Knife,
    Boomerang,
    Item3,
    Item4,
    Item5,
    Item6,
    Death,
    Door
}

public enum ProjectilePhase
{
    Go,
    Flying,
    Waiting,
    Falling
}

public enum ExitPhase
{
    None,
    DoorOpening,
    Entering,
    Curtain,
    ClearScreen
}

public enum ExitClearStep
{
    None,
    Texts,
    KeyWait,
    Tail
}
