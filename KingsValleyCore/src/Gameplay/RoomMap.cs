using System.Collections.Generic;
using System.Linq;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// A 32×24 cell map stored row-major at row * 32 + column; reads outside it return Empty.
/// </summary>
public sealed class RoomMap
{
    public const int Rows = 24, Cols = 32;

    private readonly TerrainKind[] _cells;

    // LD18B rock cells overlay the terrain; when present they are solid to
    // movement, drawing and digging like searched walls.
    private readonly bool[] _rock = new bool[32 * 24];

    // Moving blocks, revolving doors, shifting walls and crushers; these are
    // part of the live collision map (the original syncs them via LD18B).
    private readonly bool[] _mechanism = new bool[32 * 24];

    public int Index { get; }

    // The original re-syncs this working LD18B area before room repaint
    // (`collect_moving_block_cells` writes by `D7F8 + room * $30`). Actors read
    // the current terrain every tick; a version lets the renderer mark only
    // genuinely changed rooms dirty instead of redrawing every frame.
    public int Version { get; private set; }

    public RoomMap(RoomDefinition room, IEnumerable<LadderDefinition> ladders)
    {
        Index = room.Index;
        // Cloned so that ladder stamping and digging leave the shared room definition untouched.
        _cells = (TerrainKind[])room.Cells.Clone();

        // Ladders are two columns wide; Set silently drops any part that falls outside the map.
        foreach (var ladder in ladders.Where(l => l.Room == room.Index))
        {
            for (var row = ladder.Row; row < ladder.Row + ladder.Length; row++)
            {
                Set(ladder.Column, row, TerrainKind.Ladder);
                Set(ladder.Column + 1, row, TerrainKind.Ladder);
            }
        }
    }

    public TerrainKind Get(int column, int row)
    {
        if (column is < 0 or >= 32 || row is < 0 or >= 24)
            return TerrainKind.Empty;

        var i = row * 32 + column;
        // Rock and mechanism overlays take priority and read as Wall whatever terrain lies
        // beneath.
        return _rock[i] || _mechanism[i] ? TerrainKind.Wall : _cells[i];
    }

    public void SetMechanism(int column, int row, bool on)
    {
        if (column is >= 0 and < 32 && row is >= 0 and < 24)
            _mechanism[row * 32 + column] = on;
    }

    public bool IsMechanism(int column, int row)
    {
        if (column is < 0 or >= 32 || row is < 0 or >= 24)
            return false;
        return _mechanism[row * 32 + column];
    }

    /// <summary>
    /// Terrain only, meant for RestoreCells; the overlays are not captured.
    /// </summary>
    public TerrainKind[] Snapshot() => (TerrainKind[])_cells.Clone();

    // Plain terrain, ignoring rock and mechanism overlays.
    public TerrainKind GetTerrain(int column, int row)
    {
        if (column is < 0 or >= 32 || row is < 0 or >= 24)
            return TerrainKind.Empty;
        return _cells[row * 32 + column];
    }

    // Restores only the terrain array; a version bump tells the renderer
    // which rooms to repaint. Mechanism and rock overlays are untouched.
    public void RestoreCells(TerrainKind[] cells)
    {
        // A shorter array restores just a prefix, and extra entries in a longer one are ignored.
        Array.Copy(cells, _cells, Math.Min(cells.Length, _cells.Length));
        Version++;
    }

    void Set(int column, int row, TerrainKind kind)
    {
        if (column is < 0 or >= 32 || row is < 0 or >= 24)
            return;
        var i = row * 32 + column;
        // Version moves only on a real change, so rewriting the same kind repaints nothing.
        if (_cells[i] == kind) return;
        _cells[i] = kind;
        Version++;
    }

    /// <summary>
    /// Pixels map to 8-pixel cells; negative coordinates become negative cells and read as Empty.
    /// </summary>
    public TerrainKind At(int x, int y) => Get(FloorDiv(x), FloorDiv(y));
    public Boolean IsSolid(int x, int y) => At(x, y).IsSolid();
    public Boolean IsLadder(int x, int y) => At(x, y) == TerrainKind.Ladder;

    // Original checks the foot cell's up neighbor (07DF/07F3); a ladder is an
    // exit only when climbing upward leads off it.
    public Boolean IsLadderTop(int x, int y) => IsLadder(x, y) && !IsLadder(x, y - 8);

    public Boolean Dig(int column, int row)
    {
        // A Soft cell under rock or a mechanism reads as Wall here, so it cannot be dug.
        if (Get(column, row) != TerrainKind.Soft)
            return false;
        Set(column, row, TerrainKind.Empty);
        return true;
    }

    public void SetRock(int column, int row, bool on)
    {
        if (column is >= 0 and < 32 && row is >= 0 and < 24)
            _rock[row * 32 + column] = on;
    }

    public void ClearRock() => Array.Clear(_rock, 0, _rock.Length);

    internal void StampTerrain(int column, int row, TerrainKind kind)
        => Set(column, row, kind);

    public void Clear(int column, int row)
    {
        // Rock is left in place; only the terrain and the mechanism flag are cleared.
        Set(column, row, TerrainKind.Empty);
        SetMechanism(column, row, false);
    }

    // Original is `C2AA: sra h/ld b,h/rr l/...`, not an arithmetic truncation
    // toward zero: (-1)>>3 remains cell -1.
    public static int FloorDiv(int pixels)
    {
        // Example: -9 gives -2 and 17 gives 2.
        return pixels >> 3;
    }
}
