/*
 * Converts between one-byte 4-bit palette indices and packed bytes that hold two pixels each, with
 * the first pixel in the high nibble.
 */
namespace Garmetix.MsxGraphics.Formats;

public static class Packed4Bpp
{
    public static byte[] Pack(ReadOnlySpan<byte> pixels)
    {
        // An odd count rounds up and leaves the last low nibble zero: pixels 1, 2, 3 pack to 0x12
        // and 0x30.
        byte[] result = new byte[pixels.Length / 2 + pixels.Length % 2];
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i] > 15) throw new ArgumentOutOfRangeException(nameof(pixels), "A 4bpp palette index must be between 0 and 15.");
            if ((i & 1) == 0) result[i / 2] = (byte)(pixels[i] << 4);
            else result[i / 2] |= pixels[i];
        }
        return result;
    }

    public static byte[] Unpack(ReadOnlySpan<byte> packed, int pixelCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pixelCount);
        // The packed length must match exactly. On an odd count the final low nibble is ignored.
        int expected = pixelCount / 2 + pixelCount % 2;
        if (packed.Length != expected) throw new InvalidDataException($"Expected {expected} packed bytes for {pixelCount} pixels; found {packed.Length}.");
        byte[] pixels = new byte[pixelCount];
        for (int i = 0; i < pixelCount; i++)
        {
            byte b = packed[i / 2];
            pixels[i] = (byte)((i & 1) == 0 ? b >> 4 : b & 15);
        }
        return pixels;
    }
}
