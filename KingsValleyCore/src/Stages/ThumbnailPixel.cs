/*
 * Byte-sized pixel classes for stage thumbnails; Outside is zero and the default.
 */
namespace KingsValley.Core.Stages;

public enum ThumbnailPixel : byte
{
    Outside,
    Empty,
    Ladder,
    Soft,
    Wall,
    Item,
    Enemy,
    SoulStone,
    ExitDoor,
    Player
}
