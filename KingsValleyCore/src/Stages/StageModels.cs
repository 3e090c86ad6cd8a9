/*
 * Immutable stage models filled by the loader, together with extension predicates that classify
 * terrain, item and enemy kinds.
 */
namespace KingsValley.Core.Stages;

/// <summary>
/// The loader treats Room as 1-based when it looks up the owning room.
/// </summary>
public readonly record struct StagePoint(int Room, int X, int Y);

public sealed record LadderDefinition(int Room, int Column, int Row, int Length);

public sealed record ItemDefinition(ItemKind Kind, StagePoint Position);

/// <summary>
/// IsSolid is false for FallingWall and MovableBlock and for any footprint with a zero or negative
/// dimension, so the default zero sizes never produce walls.
/// </summary>
public sealed record MechanismDefinition(
    MechanismKind Kind,
    StagePoint Position,
    int WidthCells = 0,
    int HeightCells = 0,
    int InitialPhase = 0,
    int Direction = 0)
{
    /// <summary>True if its footprint is raw terrain to carve as wall.</summary>
    public bool IsSolid => Kind is not (MechanismKind.FallingWall
        or MechanismKind.MovableBlock) &&
        (WidthCells > 0 && HeightCells > 0);
}

public static class StageKindExtensions
{
    /// <summary>
    /// Only Soft and Wall count as solid here, so ladder cells painted by the loader are not solid.
    /// </summary>
    public static bool IsSolid(this TerrainKind kind) =>
        kind == TerrainKind.Soft || kind == TerrainKind.Wall;

    public static bool IsWeapon(this ItemKind kind) =>
        kind == ItemKind.Knife || kind == ItemKind.Boomerang;

    public static bool DigsFloor(this ItemKind kind) =>
        kind == ItemKind.Shovel || kind == ItemKind.Pickaxe;

    public static bool DigsWall(this ItemKind kind) =>
        kind == ItemKind.Hammer || kind == ItemKind.Drill;

    /// <summary>Movable blocks in the slot table are not active enemies.</summary>
    public static bool IsHostile(this EnemyKind kind) =>
        kind != EnemyKind.MovableBlock;
}
