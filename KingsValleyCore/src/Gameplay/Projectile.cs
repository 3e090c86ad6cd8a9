using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// A thrown knife or hammer in flight.
/// </summary>
public sealed class Projectile
{
    /// <summary>
    /// Kind is fixed at creation, while position, phase and timer change in flight.
    /// </summary>
    public required ItemKind Kind { get; init; }
    /// <summary>
    /// There is no Bounds property here, so hit tests must build a Box from X and Y.
    /// </summary>
    public int X { get; internal set; }
    public int Y { get; internal set; }
    public int Room { get; internal set; }
    public Facing Facing { get; internal set; }
    public ProjectilePhase Phase { get; internal set; }
    /// <summary>Source sprite frame.</summary>
    public int Anim { get; internal set; }
    public int Step { get; internal set; }
    public int Timer { get; internal set; }
    /// <summary>
    /// True once the projectile has hit something: it is frozen in place
    /// and only its animation plays out.
    /// </summary>
    public bool HitLocked { get; internal set; }
}
