/*
 * Converts between 4-bpp indexed images and the .scr byte layout described below. Decode checks
 * the header, turns the 16 three-bit palette entries into 8-bit colours (or takes the TMS9918
 * table when that flag is set), and unpacks the pixel indices. Encode validates its inputs,
 * reduces each colour back to three bits per channel, writes the header and appends the packed
 * pixels.
 */
using System;
using System.IO;
using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Core.Screens;

/// <summary>
/// MSX2 <c>.scr</c> screens: a 38-byte header (16 two-byte VDP palette
/// entries, little-endian width and height, a flags byte and a zero format
/// revision) followed by the 4-bpp packed pixels.
/// </summary>
public static class ScreenAssembler
{
    public const int HeaderSize = 38;
    public const int PaletteEntries = 16;

    /// <summary>Strict validation and decoding. Invalid data throws.</summary>
    public static ScreenData Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length < HeaderSize)
        {
            throw new System.ArgumentException("Buffer too small for the MSX2 screen header.", nameof(bytes));
        }

        // Bytes 0 to 31 hold the palette, so width and height start at byte 32, low byte first.
        int width = bytes[32] | (bytes[33] << 8);
        int height = bytes[34] | (bytes[35] << 8);
        // Computed as a long so that a size such as 65535 × 65535 can be compared with
        // int.MaxValue without overflow.
        long pixelCount = (long)width * height;
        if (width == 0 || height == 0 || pixelCount > int.MaxValue)
        {
            throw new InvalidDataException("Invalid screen dimensions.");
        }

        byte flags = bytes[36];
        // Only bit 0 (colour 0 transparent) and bit 1 (TMS9918 palette) may be set; any other bit,
        // or a nonzero revision byte, is rejected.
        if ((flags & ~0x03) != 0 || bytes[37] != 0)
        {
            throw new InvalidDataException("Unsupported screen flags or format revision.");
        }

        bool hasAlpha = (flags & 0x01) != 0;
        bool isTms9918 = (flags & 0x02) != 0;
        ScreenColor[] palette = new ScreenColor[PaletteEntries];
        var tmsPalette = Tms9918.Palette;
        for (int slot = 0; slot < PaletteEntries; slot++)
        {
            byte high = bytes[slot * 2];
            byte low = bytes[slot * 2 + 1];
            // The first byte holds red in bits 4 to 6 and blue in bits 0 to 2, and the second byte
            // holds green in bits 0 to 2; all other bits are ignored.
            int red = (high >> 4) & 0x07;
            int blue = high & 0x07;
            int green = low & 0x07;

            // Scales 0–7 to 0–255 with truncation: 7 gives 255 and 3 gives 109.
            byte r = (byte)(red * 255 / 7);
            byte g = (byte)(green * 255 / 7);
            byte b = (byte)(blue * 255 / 7);

            byte alpha = hasAlpha && slot == 0 ? (byte)0 : (byte)255;
            palette[slot] = new ScreenColor(r, g, b, alpha);
            // With the TMS9918 flag, the stored RGB is replaced by the fixed table entry for the
            // slot, but the alpha chosen above is kept.
            if (isTms9918)
            {
                var color = tmsPalette[slot];
                palette[slot] = new ScreenColor(color.Item1, color.Item2, color.Item3, alpha);
            }
        }

        byte[] indices = Packed4Bpp.Unpack(bytes.AsSpan(HeaderSize), (int)pixelCount);
        return new ScreenData(width, height, hasAlpha, palette, indices);
    }

    public static ScreenData DecodeFile(string filePath) => Decode(File.ReadAllBytes(filePath));

    /// <summary>Inverse of <see cref="Decode"/>.</summary>
    public static byte[] Encode(int width, int height, System.Collections.Generic.IReadOnlyList<ScreenColor> palette,
                                byte[] indices, bool hasAlpha = false,
                                ScreenPaletteModel paletteModel = ScreenPaletteModel.V9938)
    {
        System.ArgumentNullException.ThrowIfNull(palette);
        System.ArgumentNullException.ThrowIfNull(indices);
        if (!System.Enum.IsDefined(paletteModel))
            throw new System.ArgumentOutOfRangeException(nameof(paletteModel));
        // Each dimension is limited to 16 bits because the header stores it in two bytes, and the
        // product must equal the number of indices.
        if (width <= 0 || width > ushort.MaxValue || height <= 0 || height > ushort.MaxValue
            || (long)width * height != indices.Length)
            throw new System.ArgumentException("Screen dimensions must match the supplied pixels.");
        if (palette.Count != PaletteEntries)
            throw new System.ArgumentException("A screen needs exactly 16 palette entries.", nameof(palette));

        byte[] packed = Packed4Bpp.Pack(indices);
        byte[] payload = new byte[32];
        for (int slot = 0; slot < PaletteEntries && slot < palette.Count; slot++)
        {
            var c = palette[slot];
            // Rounds to the nearest of 8 levels, reversing Decode's scaling: 109 gives (763 + 127)
            // / 255 = 3 and 255 gives 7, so decoded colours survive a round trip.
            int red = (c.R * 7 + 127) / 255;
            int green = (c.G * 7 + 127) / 255;
            int blue = (c.B * 7 + 127) / 255;
            payload[slot * 2] = (byte)(((red & 7) << 4) | (blue & 7));
            payload[slot * 2 + 1] = (byte)(green & 7);
        }

        byte[] result = new byte[HeaderSize + packed.Length];
        System.Array.Copy(payload, 0, result, 0, 32);
        result[32] = (byte)(width & 0xFF);
        result[33] = (byte)((width >> 8) & 0xFF);
        result[34] = (byte)(height & 0xFF);
        result[35] = (byte)((height >> 8) & 0xFF);
        // The RGB payload is written for both palette models; for Tms9918, only this flag tells
        // Decode to use the fixed table instead.
        result[36] = (byte)((hasAlpha ? 1 : 0) | (paletteModel == ScreenPaletteModel.Tms9918 ? 2 : 0));
        result[37] = 0;
        packed.CopyTo(result, HeaderSize);
        return result;
    }
}
