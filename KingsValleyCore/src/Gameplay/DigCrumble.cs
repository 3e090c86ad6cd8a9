/*
 * Records one dig crumble as an immutable value: position, floor flag, stage and facing.
 */
namespace KingsValley.Core.Gameplay;

public readonly record struct DigCrumble(
    int X,
    int Y,
    bool Floor,
    int Stage,
    bool FacingRight);
