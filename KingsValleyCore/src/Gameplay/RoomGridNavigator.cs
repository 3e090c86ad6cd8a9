namespace KingsValley.Core.Gameplay;

/// Arrow navigation over the real 8×8 room grid (IX+23 map editor, 06D0-0799):
/// move through empty cells toward the arrow, enter the first occupied one.
public static class RoomGridNavigator
{
    const int GridSize = 8;

    /// <summary>
    /// Zero marks an empty cell. Returns room unchanged when it is absent from the grid or no other
    /// occupied cell lies along the line.
    /// </summary>
    public static int Neighbor(int[,] grid, int room, int dx, int dy)
    {
        if (!TryFind(grid, room, out var r, out var c))
            return room;

        for (var step = 1; step <= GridSize; step++)
        {
            // Wrapping continues the search from the opposite edge; after GridSize steps it is
            // back on the start cell, so a lone room finds itself.
            var rr = Wrap(r + dy * step);
            var cc = Wrap(c + dx * step);

            if (grid[rr, cc] != 0)
                return grid[rr, cc];
        }

        return room;
    }

    /// <summary>
    /// Also handles negatives: -1 becomes 7.
    /// </summary>
    static int Wrap(int v) => (v % GridSize + GridSize) % GridSize;

    static bool TryFind(int[,] grid, int room, out int row, out int column)
    {
        for (row = 0; row < GridSize; row++)
            for (column = 0; column < GridSize; column++)
                if (grid[row, column] == room)
                    return true;
        row = column = -1;
        return false;
    }
}
