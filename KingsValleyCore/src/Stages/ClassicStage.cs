/*
 * Declares byte-sized enums for terrain, enemies, items and mechanisms. EnemyKind and
 * MechanismKind start at 1, so zero has no name, while ItemKind uses None for zero.
 */
namespace KingsValley.Core.Stages;

public enum TerrainKind : byte
{
    Empty,
    Ladder,
    Soft,
    Wall,
    Marker
}

public enum EnemyKind : byte
{
    Mummy = 1,
    GoldMummy = 2,
    Guard = 3,
    Rock = 4,
    MovableBlock = 5
}

public enum ItemKind : byte
{
    None,
    Knife,
    Boomerang,
    Shovel,
    Pickaxe,
    Hammer,
    Drill
}

public enum MechanismKind : byte
{
    RotatingDoor = 1,
    Unknown2 = 2,
    FallingWall = 3,
    Unknown4 = 4,
    MovableBlock = 5
}
