using System;
using System.Collections.Generic;

namespace KingsValley.Core.Rooms;

/// <summary>
/// Assembles the 256×192 native game image of a pyramid room: the mural
/// background and the room's decorations, then the traversable 8×8 terrain,
/// then the golden-ladder columns painted on top.
/// </summary>
/// <remarks>
/// When a prepared background is supplied it is copied as is and only the
/// terrain and golden ladders are drawn over it. Blocks use 4-bpp palette
/// indices; the renderer resolves them through the active 16 colours.
/// </remarks>
public static class RoomAssembler
{
    public const int Width = 256;
    public const int Height = 192;
    public const int BlockSize = 8;

    /// <summary>Pixel of a decoded 8×8 block at (x, y).</summary>
    public static byte BlockPixel(byte[] blocks, int code, int x, int y)
    {
        // Each block is 32 bytes: 8 rows of 4 bytes, two pixels per byte, with the left pixel in
        // the high nibble. Code 2 at (5, 3) reads byte 64 + 12 + 2 = 78, low nibble.
        int address = code * 32;
        // The coordinates are masked, so any x and y wrap into the block.
        int row = y & 7, col = x & 7;
        byte value = blocks[address + row * 4 + col / 2];
        return (byte)((col % 2) == 0 ? value >> 4 : value & 0x0F);
    }

    /// <returns>The room's 49,152 palette-index bytes, row by row.</returns>
    public static byte[] Assemble(int pyramid, int stage, int room,
        byte[] blocks, IReadOnlyList<int> muralCodes,
        IReadOnlyList<DecorationEntry> decorations, Stages.TerrainKind[] map,
        IReadOnlyList<Stages.LadderDefinition> ladders,
        IReadOnlyList<Stages.LadderDefinition> goldenLadders,
        byte[] background = null)
    {
        // A background must hold exactly 256 × 192 = 49,152 indices.
        if (background != null && background.Length != Width * Height)
            throw new ArgumentException("The background must have native room dimensions.", nameof(background));
        // Cloned so the caller's array is left unchanged; step 4 reads the original again.
        byte[] image = background == null ? new byte[Width * Height] : (byte[])background.Clone();
        if (background == null)
        {
            // 1. Mural background: the 8×4 mural repeated 4 across and 6 down.
            for (int blockRow = 0; blockRow < 6; blockRow++)
                for (int subRow = 0; subRow < 4; subRow++)
                for (int blockCol = 0; blockCol < 4; blockCol++)
                for (int colInBlock = 0; colInBlock < 8; colInBlock++)
                {
                    // muralCodes holds 32 codes, 8 per mural row. 6 × 4 rows of 8 px cover 192 and
                    // 4 × 8 columns of 8 px cover 256. The blit is opaque, so index 0 overwrites
                    // as well.
                    int code = muralCodes[subRow * 8 + colInBlock];
                    int destX = (blockCol * 8 + colInBlock) * 8;
                    int destY = (blockRow * 4 + subRow) * 8;
                    BlitBlock(image, blocks, code, destX, destY, true);
                }

            // 2. Decorations are painted before terrain so that floors
            // are drawn over them.
            foreach (var d in decorations)
            {
                if (d.Room != room) continue;
                int nativeRows = d.Shape == "pillar" ? d.Height : d.Rows;
                int nativeColumns = d.Cols;
                // Pillars take their row count from Height and use strip 0 for the top, 2 for the
                // last row and 1 between, so a 4-row single-column pillar uses 0, 1, 1, 2.
                for (int r = 0; r < nativeRows; r++)
                for (int c = 0; c < nativeColumns; c++)
                {
                    // Pillar strips: top (0), shaft (repeated), base (last
                    // row). 'block' strips are read row-major.
                    int stripIndex = d.Shape == "pillar"
                        ? (r == 0 ? 0 : r == nativeRows - 1 ? 2 : 1) + c
                        : r * nativeColumns + c;
                    // Cells past the end of the strip are blank and draw nothing.
                    if (stripIndex >= d.Blocks.Length) continue;
                    int code = d.Blocks[stripIndex];
                    int destX = d.X + c * 8;
                    int destY = d.Y + r * 8;
                    // Transparent blit: index-0 pixels of a decoration keep the mural beneath
                    // them.
                    BlitBlock(image, blocks, code, destX, destY, false);
                }
            }
        }

        // 3. Traversable terrain from the room map.
        int ladderRun = 0;
        // 768 cells = 32 columns × 24 rows, so map needs at least that many entries.
        for (int cell = 0; cell < 768; cell++)
        {
            // Kind 0 draws nothing, and kinds 2 and 3 have fixed codes. Every other kind draws
            // code 3 or 4.
            int kind = (byte)map[cell];
            if (kind == 0) continue;
            int col = cell % 32, row = cell / 32;
            int code;
            if (kind == 2) code = 5;
            else if (kind == 3) code = 94;
            else
            {
                // Code 4 needs a Ladder cell on the left that was drawn with code 3, so a
                // horizontal run alternates 3, 4, 3, 4. The col > 0 test stops a run from carrying
                // over from the previous row.
                bool extends = col > 0 && map[cell - 1] == Stages.TerrainKind.Ladder && ladderRun == 3;
                code = extends ? 4 : 3;
            }
            ladderRun = code;
            BlitBlock(image, blocks, code, col * 8, row * 8, false);
        }

        // 4. Golden ladders are painted on top.
        foreach (var ladder in goldenLadders)
        {
            if (ladder.Room != room) continue;
            int destX = ladder.Column * 8, destY = ladder.Row * 8;
            int height = ladder.Length;
            for (int h = 0; h < height; h++)
            for (int twoRung = 0; twoRung < 2; twoRung++)
            {
                int pairX = destX + twoRung * 8, pairY = destY + h * 8;
                // With a background, each ladder cell (two columns wide) is copied back from it,
                // replacing terrain drawn in step 3.
                if (background != null)
                {
                    // Restore the background under the ladder before the
                    // rungs are drawn.
                    if (pairX >= 0 && pairY >= 0 && pairX + 8 <= Width && pairY + 8 <= Height)
                    {
                        // Only cells wholly inside the image are restored, matching BlitBlock's
                        // skip of partial blocks.
                        for (int yy = 0; yy < 8; yy++)
                            Array.Copy(background, (pairY + yy) * Width + pairX,
                                       image, (pairY + yy) * Width + pairX, 8);
                    }
                }
                else
                {
                    // Without a background, the cell's mural block is redrawn with a transparent
                    // blit.
                    int code = MuralCode(muralCodes, pairX, pairY);
                    BlitBlock(image, blocks, code, pairX, pairY, false);
                }
            }
            for (int h = 0; h < height; h++)
            {
                // Block code 1 fills the left column and code 2 the right one.
                BlitBlock(image, blocks, 1, destX, destY + h * 8, false);
                BlitBlock(image, blocks, 2, destX + 8, destY + h * 8, false);
            }
        }
        return image;
    }

    /// <summary>Mural code for a pixel's 8×8 cell.</summary>
    private static int MuralCode(IReadOnlyList<int> muralCodes, int x, int y)
        => muralCodes[(y & 24) + ((x >> 3) & 7)];

    /// <summary>Blit an 8×8 block; opaque blits replace the entire block.</summary>
    private static void BlitBlock(byte[] img, byte[] blocks, int code, int x, int y, bool opaque)
    {
        // Blocks that lie partly outside the image are skipped whole, not clipped.
        if (x < 0 || y < 0 || x + 8 > Width || y + 8 > Height) return;
        for (int by = 0; by < 8; by++)
        for (int bx = 0; bx < 8; bx++)
        {
            byte v = BlockPixel(blocks, code, bx, by);
            // Non-opaque blits treat index 0 as transparent.
            if (opaque || v != 0) img[(y + by) * Width + (x + bx)] = v;
        }
    }
}
