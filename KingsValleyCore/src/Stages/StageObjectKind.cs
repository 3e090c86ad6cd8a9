/*
 * Names six kinds of stage object; PlayerStart is the default value.
 */
namespace KingsValley.Core.Stages;

public enum StageObjectKind
{
    PlayerStart,
    ExitDoor,
    SoulStone,
    Item,
    Enemy,
    Mechanism
}
