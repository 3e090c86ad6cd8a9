namespace KingsValley.Core.Gameplay;

/// <summary>
/// ROM 0x96A7: per-shape tile positions for drawing a door's stud line,
/// leftmost first, in the 16-wide, two-column door art. Counts outside
/// 1..16 give no positions.
/// </summary>
public static class DoorStudLayouts
{
    /// <summary>
    /// Row n-1 lists n distinct tile positions in 0..15; the 16-stud row uses every position once.
    /// </summary>
    private static readonly byte[][] Layouts =
    [
        [5],
        [10, 5],
        [6, 10, 5],
        [10, 5, 15, 0],
        [3, 10, 5, 15, 0],
        [9, 6, 10, 5, 12, 3],
        [0, 9, 6, 10, 5, 12, 3],
        [10, 5, 9, 6, 12, 3, 15, 0],
        [1, 10, 5, 9, 6, 12, 3, 15, 0],
        [10, 5, 0, 15, 4, 11, 8, 7, 12, 3],
        [1, 10, 5, 0, 15, 4, 11, 8, 7, 12, 3],
        [4, 11, 2, 13, 7, 8, 14, 1, 12, 3, 15, 0],
        [5, 4, 11, 2, 13, 7, 8, 14, 1, 12, 3, 15, 0],
        [9, 6, 3, 12, 15, 0, 4, 8, 13, 14, 11, 7, 2, 1],
        [5, 9, 6, 3, 12, 15, 0, 4, 8, 13, 14, 11, 7, 2, 1],
        [12, 9, 6, 3, 15, 10, 5, 0, 14, 13, 2, 1, 11, 8, 7, 4]
    ];

    /// <summary>
    /// The index is total-1, so 1 maps to the first row; 0, negatives and anything above 16 give an
    /// empty array.
    /// </summary>
    public static byte[] For(int total) =>
        total is >= 1 and <= 16 ? Layouts[total - 1] : [];
}
