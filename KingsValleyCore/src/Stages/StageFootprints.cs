/*
 * Gives the pixel rectangles of placed stage objects on an 8-pixel cell grid, and lists the room
 * cells a solid mechanism fills. The cell listing is clipped to a 32-by-24 cell room.
 */
namespace KingsValley.Core.Stages;

public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// The edges are half-open: a rect with X 8 and Width 16 overlaps columns 1 and 2 but not 3,
    /// because 24 &lt; 24 is false.
    /// </summary>
    public bool OverlapsCell(int column, int row)
        => column * 8 < Right && column * 8 + 8 > X && row * 8 < Bottom && row * 8 + 8 > Y;
}

public static class StageFootprints
{
    private const int Cell = 8;

    public static PixelRect Item(ItemDefinition item) => new(item.Position.X, item.Position.Y, 16, 16);
    public static PixelRect SoulStone(StagePoint stone) => new(stone.X, stone.Y, 16, 16);

    /// <summary>
    /// Mummy kinds are three cells tall and reach one cell above Position.Y; other coffins are 2 by
    /// 2 cells.
    /// </summary>
    public static PixelRect Coffin(CoffinDefinition coffin) => coffin.Kind is EnemyKind.Mummy or EnemyKind.GoldMummy
        ? new(coffin.Position.X, coffin.Position.Y - Cell, 2 * Cell, 3 * Cell)
        : new(coffin.Position.X, coffin.Position.Y, 2 * Cell, 2 * Cell);

    public static PixelRect Mechanism(MechanismDefinition mechanism)
        => new(mechanism.Position.X, mechanism.Position.Y,
            Math.Max(1, mechanism.WidthCells) * Cell, Math.Max(1, mechanism.HeightCells) * Cell);

    public static PixelRect PlayerStart(StagePoint start) => new(start.X, start.Y - Cell, 2 * Cell, 3 * Cell);
    public static PixelRect ExitDoor(DoorDefinition door)
        => new(door.Position.X, door.Position.Y, Math.Max(1, door.WidthCells) * Cell, Math.Max(1, door.HeightCells) * Cell);

    public static IEnumerable<(int Column, int Row)> MechanismWallCells(MechanismDefinition mechanism)
    {
        if (!mechanism.IsSolid) yield break;
        // Shifting by 3 divides by 8, turning pixels into a cell column and row.
        int baseColumn = mechanism.Position.X >> 3;
        int row = mechanism.Position.Y >> 3;
        // Unknown2 fills a single column, moved one cell right when Direction is 1.
        int firstColumn = (mechanism.Kind == MechanismKind.Unknown2 && mechanism.Direction == 1) ? baseColumn + 1 : baseColumn;
        int width = mechanism.Kind == MechanismKind.Unknown2 ? 1 : mechanism.WidthCells;
        for (int y = row; y < row + mechanism.HeightCells; y++)
            for (int x = firstColumn; x < firstColumn + width; x++)
                if (y is >= 0 and < 24 && x is >= 0 and < 32) yield return (x, y);
    }
}
