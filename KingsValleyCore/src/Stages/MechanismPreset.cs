/*
 * Names eight mechanism presets; DoorLeftRight is the default value.
 */
namespace KingsValley.Core.Stages;

public enum MechanismPreset
{
    DoorLeftRight,
    DoorRightLeft,
    TrapLeftRight,
    TrapRightLeft,
    FallingWall,
    FloorTrap,
    PushBlock,
    TemporaryLadder
}
