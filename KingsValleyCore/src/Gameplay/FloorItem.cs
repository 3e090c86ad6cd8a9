using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>Something lying in a room waiting to be picked up.</summary>
public sealed class FloorItem
{
    public int X { get; internal set; }
    public int Y { get; internal set; }
    public required ItemKind Kind { get; init; }
    /// <summary>
    /// Room and Kind are fixed at creation; only the position can change.
    /// </summary>
    public required int Room { get; init; }
    public Box Bounds => new(X, Y, 16, 16);
}
