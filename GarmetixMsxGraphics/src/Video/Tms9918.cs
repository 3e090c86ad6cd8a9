/*
 * Renders TMS9918A screens into 256 by 192 arrays of 4-bit colour indices, which Palette can then
 * map to RGB. DecodeScreen2 builds the tile layer from the name, pattern and colour tables that
 * the registers locate. DecodeSprites draws the sprites from the attribute table in VRAM.
 * DecodeSpriteRegion copies VRAM, swaps in a caller's attribute records, runs DecodeSprites on the
 * copy and crops a rectangle.
 */
namespace Garmetix.MsxGraphics.Video;

/// <summary>
/// Standalone TMS9918A SCREEN 2 and sprite-mode-1 renderers. VRAM and VDP
/// registers are supplied externally; nothing is hardcoded for a game or version.
/// </summary>
public static class Tms9918
{
    /// <summary>
    /// Sixteen RGB entries, indexed by the colour numbers the decoders emit. Entries 0 and 1 are
    /// both black.
    /// </summary>
    public static readonly (byte R, byte G, byte B)[] Palette =
    [
        (0,0,0), (0,0,0), (33,200,66), (94,220,120), (84,85,237), (125,118,252),
        (212,82,77), (66,235,245), (252,85,84), (255,121,120), (212,193,84), (230,206,128),
        (33,176,59), (201,91,186), (204,204,204), (255,255,255)
    ];

    public static byte[] DecodeScreen2(ReadOnlySpan<byte> vram, ReadOnlySpan<byte> registers, bool resolveBackdrop = false)
    {
        if (vram.Length < 16384 || registers.Length < 8)
            throw new ArgumentException("SCREEN 2 requires 16 KiB VRAM and eight registers.");
        // The name table sits on 1 KiB steps. The colour and pattern tables each sit at either 0
        // or 0x2000. Their masks come from the low register bits, so clearing a bit makes
        // different tiles or thirds share the same bytes.
        int name = (registers[2] & 0x0F) << 10;
        int color = (registers[3] & 0x80) << 6;
        int colorMask = (registers[3] & 0x7F) << 6 | 0x3F;
        int pattern = (registers[4] & 0x04) << 11;
        int patternMask = (registers[4] & 0x03) << 11 | (registers[3] & 0x1F) << 6 | 0x3F;
        byte[] image = new byte[256 * 192];
        for (int y = 0; y < 192; y++)
        for (int tx = 0; tx < 32; tx++)
        {
            int code = vram[name + (y / 8) * 32 + tx];
            // The screen's vertical third selects one of three 2 KiB pattern blocks, and each tile
            // code has 8 row bytes. For example, y=70 with code 5 gives 2048 + 40 + 6 = 2094
            // before masking.
            int mask = (y / 64) * 2048 + code * 8 + (y & 7);
            byte p = vram[pattern | mask & patternMask];
            byte c = vram[color | mask & colorMask];
            for (int bit = 0; bit < 8; bit++)
            {
                // Pattern bits are read MSB first. A set bit takes the colour byte's high nibble
                // and a clear bit takes the low nibble. With resolveBackdrop, colour 0 becomes the
                // backdrop colour from register 7.
                byte value = (p & (0x80 >> bit)) != 0 ? (byte)(c >> 4) : (byte)(c & 0x0F);
                image[y * 256 + tx * 8 + bit] = value == 0 && resolveBackdrop
                    ? (byte)(registers[7] & 0x0F) : value;
            }
        }
        return image;
    }

    public static byte[] DecodeSpriteRegion(
        ReadOnlySpan<byte> vram, ReadOnlySpan<byte> registers,
        ReadOnlySpan<byte> attributes, int x, int y, int width, int height,
        bool scanlineLimit = false)
    {
        if (vram.Length < 16384 || registers.Length < 8)
            throw new ArgumentException("Sprite decoding requires 16 KiB VRAM and eight registers.");
        if (attributes.Length == 0 || attributes.Length > 32 * 4 ||
            attributes.Length % 4 != 0)
            throw new ArgumentException("An isolated sprite table requires one to thirty-two complete four-byte records.", nameof(attributes));
        if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
            width > 256 || height > 192 || x > 256 - width || y > 192 - height)
            throw new ArgumentOutOfRangeException(nameof(width),
                "The sprite region must fit inside the 256 by 192 display.");
        // The caller's records overwrite only a copy of VRAM, so the input span is never changed.
        var isolated = vram[..16384].ToArray();
        int table = (registers[5] & 0x7F) << 7;
        attributes.CopyTo(isolated.AsSpan(table));
        // A Y of 208 right after the supplied records ends the sprite list. This stops stale
        // records later in VRAM from being drawn.
        if (attributes.Length < 32 * 4) isolated[table + attributes.Length] = 208;
        var full = DecodeSprites(isolated, registers, scanlineLimit);
        var result = new byte[width * height];
        for (var line = 0; line < height; line++)
        {
            full.AsSpan((y + line) * 256 + x, width)
                .CopyTo(result.AsSpan(line * width, width));
        }
        return result;
    }

    public static byte[] DecodeSprites(ReadOnlySpan<byte> vram, ReadOnlySpan<byte> registers, bool scanlineLimit = true)
    {
        if (vram.Length < 16384 || registers.Length < 8)
            throw new ArgumentException("Sprite decoding requires 16 KiB VRAM and eight registers.");
        var image = new byte[256 * 192];
        int attributes = (registers[5] & 0x7F) << 7;
        int patterns = (registers[6] & 7) << 11;
        int size = (registers[1] & 2) != 0 ? 16 : 8;
        int scale = (registers[1] & 1) + 1;
        var lineCount = new int[192];
        for (int i = 0; i < 32; i++)
        {
            int record = (attributes + i * 4) & 0x3FFF;
            int yRaw = vram[record];
            if (yRaw == 208) break;
            int top = yRaw >= 224 ? yRaw - 255 : yRaw + 1;
            int x = vram[(record + 1) & 0x3FFF];
            byte flags = vram[(record + 3) & 0x3FFF]; int color = flags & 0x0F;
            // Bit 7 of the fourth attribute byte moves the sprite 32 pixels left.
            if ((flags & 0x80) != 0) x -= 32;
            int pattern = vram[(record + 2) & 0x3FFF];
            if (size == 16) pattern &= 0xFC;
            for (int py = 0; py < size * scale; py++)
            {
                int line = top + py;
                if (line < 0 || line >= 192) continue;
                // The count rises before the colour test, so transparent sprites still use up one
                // of the four slots a line allows when scanlineLimit is set.
                int count = ++lineCount[line];
                if (scanlineLimit && count > 4) continue;
                if (color == 0) continue;
                for (int px = 0; px < size * scale; px++)
                {
                    int column = x + px;
                    int mask = py / scale, source = px / scale;
                    if (column < 0 || column >= 256) continue;
                    // A pixel already painted by a lower-numbered sprite is kept, which gives
                    // earlier records priority.
                    if (image[line * 256 + column] != 0) continue;
                    // A 16-pixel sprite stores its left column in bytes 0 to 15 and its right
                    // column in bytes 16 to 31. For example, px=10 and py=12 reads byte 28, bit
                    // 0x20.
                    int address = patterns + pattern * 8 + mask + (source / 8) * 16;
                    if ((vram[address & 0x3FFF] & (0x80 >> (source & 7))) != 0)
                        image[line * 256 + column] = (byte)color;
                }
            }
        }
        return image;
    }
}
