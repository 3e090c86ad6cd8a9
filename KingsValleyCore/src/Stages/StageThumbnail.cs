namespace KingsValley.Core.Stages;

/// <summary>
/// A schematic map of a stage: the rooms laid out as on the room grid, one pixel per cell, with
/// objects drawn over the terrain. Grid slots without a room are Outside.
/// </summary>
public sealed class StageThumbnail
{
    private const int Columns = StageDocument.Columns, Rows = StageDocument.Rows;

    public int Width { get; }
    public int Height { get; }
    public ThumbnailPixel[] Pixels { get; }

    private StageThumbnail(int width, int height)
    {
        Width = width; Height = height; Pixels = new ThumbnailPixel[width * height];
    }

    public static StageThumbnail Layout(StageDefinition stage)
    {
        // Only the grid rows and columns that hold a room are shown; an empty grid gives one
        // blank room-sized picture.
        var placed = new Dictionary<int, (int Column, int Row)>();
        int left = 7, top = 7, right = 0, bottom = 0;
        for (int row = 0; row < 8; row++)
            for (int column = 0; column < 8; column++)
            {
                int room = stage.RoomGrid[row, column];
                if (room < 1 || room > stage.Rooms.Count || !placed.TryAdd(room, (column, row))) continue;
                left = Math.Min(left, column); top = Math.Min(top, row);
                right = Math.Max(right, column); bottom = Math.Max(bottom, row);
            }
        if (placed.Count == 0) left = top = right = bottom = 0;
        var image = new StageThumbnail((right - left + 1) * Columns, (bottom - top + 1) * Rows);

        void Paint(int room, int column, int row, ThumbnailPixel pixel)
        {
            if (!placed.TryGetValue(room, out var slot) || column is < 0 or >= Columns || row is < 0 or >= Rows) return;
            image.Pixels[((slot.Row - top) * Rows + row) * image.Width + (slot.Column - left) * Columns + column] = pixel;
        }
        void PaintArea(int room, PixelRect area, ThumbnailPixel pixel)
        {
            for (int row = area.Y >> 3; row < (area.Bottom + 7) >> 3; row++)
                for (int column = area.X >> 3; column < (area.Right + 7) >> 3; column++)
                    Paint(room, column, row, pixel);
        }

        foreach (int room in placed.Keys)
        {
            var cells = stage.Room(room).Cells;
            for (int index = 0; index < Columns * Rows; index++)
                Paint(room, index % Columns, index / Columns, cells[index] switch
                {
                    TerrainKind.Ladder => ThumbnailPixel.Ladder,
                    TerrainKind.Soft => ThumbnailPixel.Soft,
                    TerrainKind.Wall => ThumbnailPixel.Wall,
                    _ => ThumbnailPixel.Empty
                });
        }
        // Later layers cover earlier ones, so the player is always visible.
        PaintArea(stage.ExitDoor.Position.Room, StageFootprints.ExitDoor(stage.ExitDoor), ThumbnailPixel.ExitDoor);
        foreach (var item in stage.Items) PaintArea(item.Position.Room, StageFootprints.Item(item), ThumbnailPixel.Item);
        foreach (var stone in stage.SoulStones) PaintArea(stone.Room, StageFootprints.SoulStone(stone), ThumbnailPixel.SoulStone);
        foreach (var coffin in stage.Coffins) PaintArea(coffin.Position.Room, StageFootprints.Coffin(coffin), ThumbnailPixel.Enemy);
        PaintArea(stage.PlayerStart.Room, StageFootprints.PlayerStart(stage.PlayerStart), ThumbnailPixel.Player);
        return image;
    }
}
