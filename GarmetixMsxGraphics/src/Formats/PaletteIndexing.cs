/*
 * Maps each RGBA pixel to the index of the first exactly matching colour in a 16-entry palette,
 * producing one byte per pixel.
 */
namespace Garmetix.MsxGraphics.Formats;

public static class PaletteIndexing
{
    public static byte[] FromRgba(ReadOnlySpan<byte> rgba, IReadOnlyList<(byte Red, byte Green, byte Blue)> palette, bool transparentZero)
    {
        if (rgba.Length % 4 != 0 || palette.Count != 16) throw new ArgumentException("Expected RGBA pixels and a sixteen-color palette.");
        byte[] result = new byte[rgba.Length / 4];
        for (int p = 0; p < result.Length; p++)
        {
            ReadOnlySpan<byte> c = rgba.Slice(p * 4, 4);
            // With transparentZero, fully transparent pixels keep the default index 0, and the
            // search below starts at 1 so that index stays reserved for transparency. Without it,
            // alpha 0 fails the opaque check like any partial alpha.
            if (c[3] == 0 && transparentZero) continue;
            if (c[3] != 255) throw new InvalidDataException("The native image cannot represent partial alpha.");
            int index = -1;
            for (int i = transparentZero ? 1 : 0; i < palette.Count; i++)
                if (c[0] == palette[i].Red && c[1] == palette[i].Green && c[2] == palette[i].Blue) { index = i; break; }
            if (index < 0) throw new InvalidDataException("A source pixel is absent from its declared native palette.");
            result[p] = (byte)index;
        }
        return result;
    }
}
