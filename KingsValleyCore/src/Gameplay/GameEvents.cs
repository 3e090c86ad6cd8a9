/*
 * Lists the kinds of game event. It also names score values for soul stones (500) and enemies
 * (100).
 */
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

public enum GameEventKind
{
    PlayerAppeared,
    Jumped,
    Step,
    PickedItem,
    CollectedSoulStone,
    DoorOpened,
    Dug,
    Threw,
    ProjectileStopped,
    EnemyKilled,
    EnemyVanished,
    CoffinOpened,
    PlayerDied,
    RoomChanged,
    DoorEntered,
    Sound,
    StageCleared,
    ExtraLife
}

public static class Scoring
{
    public const int SoulStone = 500;
    public const int Enemy = 100;
}
