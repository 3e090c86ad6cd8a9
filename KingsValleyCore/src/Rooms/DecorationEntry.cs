namespace KingsValley.Core.Rooms;

/// <summary>
/// One decoration building from ROM table B recipes at <c>0x1785A</c>:
/// a kind-14 passage frame (<c>U+2596..2598 / U+2599..259B</c> / 4×
/// <c>U+25AA</c> columns with a blank corner) or an 8-tall (<c>kind 13</c>)
/// / 12-tall (<c>kind 12</c>) column of the per-room <c>U+2580</c> hatch
/// bricks. The engine draws these on top of the background canvas after
/// the room shading pass — every one of them sits over non-floor ink, so
/// they cannot go through <c>DrawFloor</c>'s 8-colour-only path.
/// </summary>
/// <param name="Kind">
/// Slot kind byte: 12 / 13 are hatch columns, 14 passage frames.
/// </param>
/// <param name="Shape">
/// <c>"passage"</c> frames carry their block bytes in <see cref="Blocks"/>;
/// <c>"column"</c> entries leave it empty.
/// </param>
/// <param name="Room">0-based room slot (5 / 11 / 18 / 19).</param>
/// <param name="Y">Top pixel row in the background canvas.</param>
/// <param name="X">Left pixel column in the background canvas.</param>
/// <param name="Rows">Tile rows the entry paints (2/3 for passages).</param>
/// <param name="Cols">Tile column span (4 for passage frames).</param>
/// <param name="Height">Column height (8 / 12); 0 for passage frames.</param>
/// <param name="Blocks">
/// Passage block bytes in engine screen order
/// (<c>uA, uB, u8, u9, u6, u7, u4, u5, u2, u3, u10</c>); empty for columns.
/// </param>
public sealed record DecorationEntry(
    int Kind, string Shape, int Room,
    int Y, int X, int Rows, int Cols,
    int Height, int[] Blocks);
