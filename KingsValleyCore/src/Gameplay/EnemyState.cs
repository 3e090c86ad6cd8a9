/*
 * Declares enemy states, navigation actions and a facing type whose underlying values are -1 for
 * left and 1 for right.
 */
using KingsValley.Core.Common;

namespace KingsValley.Core.Gameplay;

public enum EnemyState
{
    Emerging,
    Walking,
    Pausing,
    Falling,
    Climbing,
    Airborne,
    Dying
}

public enum NavAction
{
    Walk,
    Climb,
    Fall,
    Jump,
    GoThrough,
    ExitElevator
}

public enum Facing
{
    Left = -1,
    Right = 1
}
