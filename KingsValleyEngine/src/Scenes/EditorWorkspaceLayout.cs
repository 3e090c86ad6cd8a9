/*
 * Maps between screen pixels, room rectangles and 8-pixel cells for a level editor whose stage is
 * an 8 by 8 grid of room ids, each room 256 by 192 pixels or 32 by 24 cells. EditorWorkspaceLayout
 * places the side panels and one room at an integer zoom, and WorldRooms fits every occupied room
 * of the grid into a canvas. EditorWorldCamera keeps Scale, Translation and Viewport so that
 * screen = Translation + world * Scale. Fit or Restore seeds that state, and the hit, bounds and
 * zoom methods read it. The static helpers convert between room-local and stage-wide cells and
 * draw strokes as straight cell lines.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace KingsValley.Engine.Scenes;

public sealed record EditorWorkspaceLayout(Rectangle Left, Rectangle Right, Rectangle Canvas, Rectangle Room, int Zoom)
{
    /// <summary>
    /// Large back buffers get doubled UI; for example, 2400 by 1400 gives 2 and 1920 by 1080 gives
    /// 1.
    /// </summary>
    public static int UiScale(int width, int height) => width >= 2200 && height >= 1300 ? 2 : 1;

    public static Dictionary<int, Rectangle> WorldRooms(Rectangle canvas, int[,] grid)
    {
        // Starts with an inverted box so that the first occupied cell sets all four edges; with no
        // occupied cell the loops below run zero times and the dictionary comes back empty.
        var left = 7;
        var top = 7;
        var right = 0;
        var bottom = 0;
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
                if (grid[row, column] > 0)
                {
                    left = Math.Min(left, column);
                    top = Math.Min(top, row);
                    right = Math.Max(right, column);
                    bottom = Math.Max(bottom, row);
                }

        var columns = right - left + 1;
        var rows = bottom - top + 1;
        // Leaves a 16-pixel margin on each side, so a 1056 by 800 canvas holding 4 by 3 rooms
        // gives min(1024/4/256, 768/3/192) = 1.
        var fit = Math.Min((canvas.Width - 32) / (float)columns / 256, (canvas.Height - 32) / (float)rows / 192);
        // At 1 or more the scale snaps down to a half step, so 1.7 gives 1.5; below 1 it drops to
        // .5, .25 or .125, so .4 gives .25.
        var scale = fit >= 1 ? Math.Max(1, (float)Math.Floor(fit * 2) / 2) : fit >= .5f ? .5f : fit >= .25f ? .25f : .125f;
        var width = (int)(256 * scale);
        var height = (int)(192 * scale);
        var startX = canvas.Center.X - columns * width / 2;
        var startY = canvas.Center.Y - rows * height / 2;
        var rooms = new Dictionary<int, Rectangle>();
        for (var row = top; row <= bottom; row++)
        for (var column = left; column <= right; column++)
            if (grid[row, column] > 0)
                rooms[grid[row, column]] = new Rectangle(startX + (column - left) * width, startY + (row - top) * height, width, height);
        return rooms;
    }

    /// <summary>
    /// Uses long math to avoid overflow and divides by at least 1 for a zero-sized window; a client
    /// point of (400,300) in an 800 by 600 window over a 2400 by 1400 buffer gives 1200 / 2 = 600.
    /// </summary>
    public static Point ToUiPoint(Point clientPoint, Point clientSize, Point backBuffer)
    {
        var scale = UiScale(backBuffer.X, backBuffer.Y);
        return new Point(
            (int)((long)clientPoint.X * backBuffer.X / Math.Max(1, clientSize.X) / scale),
            (int)((long)clientPoint.Y * backBuffer.Y / Math.Max(1, clientSize.Y) / scale));
    }

    public static EditorWorkspaceLayout Calculate(int width, int height, int requestedZoom = 0)
    {
        var left = width >= 1300 ? 192 : 176;
        var right = width >= 1000 ? 224 : 0;
        // For 1280 by 800 the left panel is 176 and the right panel 224, so the canvas is 848 by
        // 606 at (192,154).
        var canvas = new Rectangle(left + 16, 154, Math.Max(256, width - left - right - 32), Math.Max(192, height - 194));
        var fit = Math.Max(1, Math.Min(canvas.Width / 256, canvas.Height / 192));
        // Zero or less takes the largest fitting zoom; other values are clamped to 1 through that
        // fit, so 5 becomes 3 for the 848 by 606 canvas.
        var zoom = requestedZoom <= 0 ? fit : Math.Clamp(requestedZoom, 1, fit);
        var room = new Rectangle(canvas.Center.X - 128 * zoom, canvas.Center.Y - 96 * zoom, 256 * zoom, 192 * zoom);
        return new EditorWorkspaceLayout(new Rectangle(0, 104, left, height - 140), new Rectangle(width - right, 104, right, height - 140), canvas, room, zoom);
    }

    /// <summary>
    /// Returns a cell from 0 to 31 across and 0 to 23 down, or null outside the room.
    /// </summary>
    public Point? CellAt(Point point) =>
        Room.Contains(point) ? new Point((point.X - Room.X) / Zoom / 8, (point.Y - Room.Y) / Zoom / 8) : null;
}

public readonly record struct EditorWorldHit(int Room, Point Cell);

public readonly record struct EditorWorldCameraState(float Scale, Vector2 Translation, Rectangle Viewport);

/// <summary>
/// Holds a free pan-and-zoom view of the whole stage in which the room at column c and row r covers
/// world pixels (c*256, r*192) to (c*256+256, r*192+192).
/// </summary>
public sealed class EditorWorldCamera
{
    private static readonly float[] Steps = [.125f, .25f, .5f, .75f, 1, 1.5f, 2, 3, 4, 6, 8];
    public float Scale { get; private set; } = 1;
    public Vector2 Translation { get; private set; }
    public Rectangle Viewport { get; private set; }
    /// <summary>
    /// Set only by Restore or by a Fit that finds a room.
    /// </summary>
    public bool Initialized { get; private set; }

    public EditorWorldCameraState Capture() => new(Scale, Translation, Viewport);

    public void Restore(EditorWorldCameraState state)
    {
        Scale = state.Scale;
        Translation = state.Translation;
        Viewport = state.Viewport;
        Initialized = true;
    }

    /// <summary>
    /// Takes the first occupied cell in row-major order and back-solves Translation from its
    /// WorldRooms rectangle; with no room only Viewport changes.
    /// </summary>
    public void Fit(Rectangle viewport, int[,] grid)
    {
        Viewport = viewport;
        var rooms = EditorWorkspaceLayout.WorldRooms(viewport, grid);
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
                if (grid[row, column] > 0 && rooms.TryGetValue(grid[row, column], out var room))
                {
                    Scale = room.Width / 256f;
                    // A room at column 2 with X 300 at scale .5 gives a translation X of 300 -
                    // 2*256*.5 = 44.
                    Translation = new Vector2(room.X - column * 256 * Scale, room.Y - row * 192 * Scale);
                    Initialized = true;
                    return;
                }
    }

    public void Resize(Rectangle viewport)
    {
        // Shifting by the change in centre keeps the same world point in the middle of the view.
        Translation += (viewport.Center - Viewport.Center).ToVector2();
        Viewport = viewport;
    }

    public Vector2 ScreenToWorld(Vector2 point) => (point - Translation) / Scale;

    public void Zoom(bool inward, Vector2 anchor)
    {
        var before = ScreenToWorld(anchor);
        // The .001 margin skips the current step; past either end the last or the first step is
        // used.
        var scale = inward
            ? System.Linq.Enumerable.FirstOrDefault(Steps, (step) => step > Scale + .001f, Steps[^1])
            : System.Linq.Enumerable.LastOrDefault(Steps, (step) => step < Scale - .001f, Steps[0]);
        // Keeps a scale above 8 or below .125, as WorldRooms can give, from moving the wrong way.
        scale = inward ? Math.Max(Scale, scale) : Math.Min(Scale, scale);
        Scale = scale;
        // Solves for Translation so the world point under the anchor stays under it.
        Translation = anchor - before * Scale;
    }

    public void Pan(Point delta) => Translation += delta.ToVector2();

    public Rectangle RoomBounds(int column, int row) => new(
        (int)MathF.Round(Translation.X + column * 256 * Scale),
        (int)MathF.Round(Translation.Y + row * 192 * Scale),
        (int)MathF.Round(256 * Scale),
        (int)MathF.Round(192 * Scale));

    public Dictionary<int, Rectangle> VisibleRooms(int[,] grid)
    {
        var rooms = new Dictionary<int, Rectangle>();
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
            {
                var room = grid[row, column];
                if (room == 0)
                    continue;
                var bounds = RoomBounds(column, row);
                if (bounds.Intersects(Viewport))
                    rooms[room] = bounds;
            }
        return rooms;
    }

    /// <summary>
    /// Scales the cell by the rounded bounds, so at scale .5 a point 40 pixels into a
    /// 128-pixel-wide room is cell 40*32/128 = 10.
    /// </summary>
    public EditorWorldHit? Hit(Point point, int[,] grid)
    {
        if (!Viewport.Contains(point))
            return null;
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
            {
                var room = grid[row, column];
                if (room == 0)
                    continue;
                var bounds = RoomBounds(column, row);
                if (bounds.Contains(point))
                    return new EditorWorldHit(room, new Point((point.X - bounds.X) * 32 / bounds.Width, (point.Y - bounds.Y) * 24 / bounds.Height));
            }
        return null;
    }

    /// <summary>
    /// Centres the first cell holding the id; an absent id leaves the camera unchanged.
    /// </summary>
    public void CenterRoom(int id, int[,] grid)
    {
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
                if (grid[row, column] == id)
                {
                    Translation = Viewport.Center.ToVector2() - new Vector2(column * 256 + 128, row * 192 + 96) * Scale;
                    return;
                }
    }

    public static Point StageCell(int room, Point local, int[,] grid)
    {
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 8; column++)
                if (grid[row, column] == room)
                    return new Point(column * 32 + local.X, row * 24 + local.Y);
        // Stage-wide cells run 0 to 255 across and 0 to 191 down.
        throw new ArgumentException("The room is missing from the stage map.", nameof(room));
    }

    public static EditorWorldHit? HitStageCell(Point cell, int[,] grid)
    {
        if (cell.X is < 0 or >= 256 || cell.Y is < 0 or >= 192)
            return null;
        // Inverse of StageCell: row is Y/24 and column is X/32.
        var room = grid[cell.Y / 24, cell.X / 32];
        return room == 0 ? null : new EditorWorldHit(room, new Point(cell.X % 32, cell.Y % 24));
    }

    /// <summary>
    /// Bresenham line that yields both ends and a single point when from equals to; (0,0) to (3,1)
    /// gives (0,0), (1,0), (2,1), (3,1).
    /// </summary>
    public static IEnumerable<Point> StrokeCells(Point from, Point to)
    {
        var x = from.X;
        var y = from.Y;
        var dx = Math.Abs(to.X - x);
        var dy = -Math.Abs(to.Y - y);
        var sx = x < to.X ? 1 : -1;
        var sy = y < to.Y ? 1 : -1;
        var error = dx + dy;
        while (true)
        {
            yield return new Point(x, y);
            if (x == to.X && y == to.Y)
                yield break;
            // Doubling the error avoids halves; each test steps one axis, and both together step
            // diagonally.
            var e = 2 * error;
            if (e >= dy)
            {
                error += dy;
                x += sx;
            }
            if (e <= dx)
            {
                error += dx;
                y += sy;
            }
        }
    }
}
