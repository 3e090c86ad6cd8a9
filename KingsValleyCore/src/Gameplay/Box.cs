/*
 * Pixel rectangles for hit testing, with an overlap check and a shrink that trims the same margin
 * from every side.
 */
namespace KingsValley.Core.Gameplay;

/// <summary>An axis-aligned pixel rectangle used for hit testing.</summary>
public readonly record struct Box(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Edges are exclusive, so boxes that only touch, such as X 0 width 16 against X 16, do not
    /// intersect.
    /// </summary>
    public bool Intersects(Box other) =>
        X < other.X + other.Width && other.X < X + Width &&
        Y < other.Y + other.Height && other.Y < Y + Height;

    /// <summary>
    /// Trims each side by inset: a 16x16 box at 0,0 with inset 2 becomes 12x12 at 2,2.
    /// </summary>
    public Box Inset(int inset) =>
        new(X + inset, Y + inset, Width - inset * 2, Height - inset * 2);
}
