/*
 * Renders a rectangle of V9938 sprite mode 2 output into colour indices, one scanline at a time.
 * For each line it collects the sprites that cover it in record order, each with its own colour
 * byte for that line. It then paints them back to front, so lower records win. Where OR-colour
 * sprites follow another sprite, their inks are ORed into that sprite's pixels.
 */
namespace Garmetix.MsxGraphics.Video;

/// <summary>
/// Decodes V9938 sprite mode 2 planes for a region, stops at the attribute
/// terminator, and merges OR-color sprites over the first opaque sprite.
/// </summary>
public static class V9938Sprites
{
    public static byte[] DecodeRegion(
        byte[] vram,
        byte[] registers,
        byte[] attributes,
        byte[] colors,
        int x,
        int y,
        int width,
        int height,
        bool scanlineLimit = false)
    {
        ArgumentNullException.ThrowIfNull(vram);
        ArgumentNullException.ThrowIfNull(registers);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(colors);

        // Each sprite needs 16 colour bytes, one for each pattern row. An empty attribute array is
        // accepted and yields a blank region.
        if (vram.Length != 128 * 1024 || registers.Length < 7 ||
            attributes.Length % 4 != 0 || attributes.Length > 32 * 4 ||
            colors.Length != attributes.Length * 4)
        {
            throw new ArgumentException(
                "Expected 128 KiB VRAM, VDP registers and sixteen color bytes per sprite.");
        }
        if (width <= 0 || height <= 0 || x < 0 || y < 0 ||
            x + width > 256 || y + height > 212)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "The sprite region must fit the native frame.");
        }

        var size = (registers[1] & 0x02) != 0 ? 16 : 8;
        var scale = (registers[1] & 0x01) != 0 ? 2 : 1;
        int patternBase = (registers[6] & 0x3F) * 0x800;
        var result = new byte[width * height];

        for (var scanline = 0; scanline < height; scanline++)
        {
            var active = new List<(int Record, int Line, byte Color, int X)>();
            int recordCount = attributes.Length / 4;
            for (var record = 0; record < recordCount; record++)
            {
                int terminatedY = attributes[record * 4];
                if (terminatedY == 216) break;
                int sy0 = ((y + scanline - terminatedY - 1) & 0xFF);
                int rows = size * scale;
                if (sy0 >= rows) continue;
                /// <summary>
                /// With the limit on, only the first eight sprites found on a line are kept.
                /// </summary>
                if (scanlineLimit && active.Count == 8) break;
                sy0 /= scale;
                /// <summary>
                /// In the per-line colour byte, bit 7 shifts the sprite 32 pixels left, bit 6 marks
                /// it as OR-colour, and the low nibble is the ink.
                /// </summary>
                byte color = colors[record * 16 + sy0];
                active.Add((record, sy0, color,
                    attributes[record * 4 + 1] - ((color & 0x80) != 0 ? 32 : 0)));
            }

            // OR-colour sprites that come before the first opaque sprite on a line are never
            // drawn. If every sprite on the line is OR-colour, the line stays 0.
            int firstOpaque = active.FindIndex(sprite => (sprite.Color & 0x40) == 0);
            if (firstOpaque < 0) continue;
            for (int layer = active.Count - 1; layer >= firstOpaque; layer--)
            {
                var sprite = active[layer];
                var ink = (byte)(sprite.Color & 0x0F);
                if (ink == 0) continue;
                for (var sx = 0; sx < width; sx++)
                {
                    if (!Pixel(sprite, x + sx)) continue;
                    byte merged = ink;
                    // Only the unbroken run of OR-colour sprites right after this layer is merged.
                    // For example, ink 4 overlapped by OR ink 3 gives 7.
                    for (int next = layer + 1; next < active.Count; next++)
                    {
                        if ((active[next].Color & 0x40) == 0) break;
                        if (Pixel(active[next], x + sx))
                            merged |= (byte)(active[next].Color & 0x0F);
                    }
                    result[scanline * width + sx] = merged;
                }
            }
        }
        return result;

        bool Pixel((int Record, int Line, byte Color, int X) sprite, int screenX)
        {
            int sourceX = screenX - sprite.X;
            if (sourceX < 0 || sourceX >= size * scale) return false;
            sourceX /= scale;
            int pattern = attributes[sprite.Record * 4 + 2] &
                (size == 16 ? 0xFC : 0xFF);
            // This uses the same quadrant layout as the TMS9918 path, with the address wrapped to
            // 128 KiB.
            int address = (patternBase + pattern * 8 + sprite.Line +
                (sourceX / 8) * 16) & 0x1FFFF;
            return (vram[address] & (0x80 >> (sourceX & 7))) != 0;
        }
    }
}
