/*
 * Decodes a non-interlaced 8-bit RGB or RGBA PNG into row-major RGBA bytes, and can count the
 * non-transparent pixels in a rectangle. Decoding walks and checksums every chunk, gathering IDAT
 * data after IHDR. It then inflates the joined data and reverses each row's filter using the
 * previous decoded row. RGB input gets alpha 255.
 */
using System.IO.Compression;
using System.Buffers.Binary;

namespace Garmetix.MsxGraphics.Formats;

/// <summary>Small PNG reader for fixed 8-bit RGB/RGBA atlases.</summary>
public sealed record PngRgba(int Width, int Height, byte[] Pixels)
{
    public static PngRgba Decode(byte[] bytes)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!bytes.AsSpan().StartsWith(signature)) throw new InvalidDataException("Invalid PNG signature.");
        using MemoryStream data = new();
        int width = 0, height = 0, format = 0;
        int bytesPerPixel = 0;
        bool seenEnd = false;
        int position = 8;
        while (position + 12 <= bytes.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(position, 4));
            if (length < 0 || (long)position + length + 12 > bytes.Length) throw new InvalidDataException("Truncated PNG chunk.");
            ReadOnlySpan<byte> kind = bytes.AsSpan(position + 4, 4);
            ReadOnlySpan<byte> chunkData = bytes.AsSpan(position + 8, length);
            // This is standard CRC-32 (reflected polynomial 0xEDB88320) over the chunk type and
            // data, compared after final inversion with the stored big-endian value.
            uint crc = uint.MaxValue;
            foreach (byte value in bytes.AsSpan(position + 4, length + 4))
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
            }
            if (~crc != BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(position + 8 + length, 4)))
                throw new InvalidDataException("PNG checksum mismatch.");
            if (kind.SequenceEqual("IHDR"u8))
            {
                // IHDR must be the first chunk, which also rejects a second IHDR. The pixel cap of
                // 16,777,216 allows, for example, 4096 by 4096.
                if (position != 8 || length != 13) throw new InvalidDataException("Invalid PNG header.");
                width = BinaryPrimitives.ReadInt32BigEndian(chunkData);
                height = BinaryPrimitives.ReadInt32BigEndian(chunkData[4..]);
                // Colour type 2 is RGB with 3 bytes per pixel and type 6 is RGBA with 4. Any other
                // type, a bit depth other than 8, or a nonzero compression, filter or interlace
                // method is refused.
                bytesPerPixel = chunkData[9] switch { 2 => 3, 6 => 4, _ => 0 };
                format = bytesPerPixel;
                if (width <= 0 || height <= 0 || (long)width * height > 16_777_216 || chunkData[8] != 8 || format == 0 ||
                    chunkData[10] != 0 || chunkData[11] != 0 || chunkData[12] != 0)
                    throw new InvalidDataException("Unsupported atlas PNG format or dimensions.");
            }
            else if (kind.SequenceEqual("IDAT"u8))
            {
                if (format == 0) throw new InvalidDataException("PNG data precedes its header.");
                data.Write(chunkData);
            }
            else if (kind.SequenceEqual("IEND"u8))
            {
                if (length != 0) throw new InvalidDataException("Invalid PNG end.");
                seenEnd = true;
                position += length + 12;
                break;
            }
            else if ((kind[0] & 32) == 0 && !kind.SequenceEqual("PLTE"u8))
                throw new InvalidDataException("Unsupported critical PNG chunk.");
            position += length + 12;
        }
        // IEND must be the last bytes of the file.
        if (!seenEnd || position != bytes.Length || format == 0) throw new InvalidDataException("Incomplete PNG.");
        data.Position = 0;
        int row = checked(width * format);
        // Each row is preceded by one filter-type byte, so a 3-pixel-wide RGBA image with 2 rows
        // inflates to (12 + 1) * 2 = 26 bytes. Both a shortfall and a surplus are errors.
        byte[] inflated = new byte[checked((row + 1) * height)];
        using (ZLibStream zlib = new(data, CompressionMode.Decompress, leaveOpen: true))
        {
            zlib.ReadExactly(inflated);
            if (zlib.ReadByte() != -1) throw new InvalidDataException("PNG data exceeds its dimensions.");
        }
        var pixels = new byte[checked(width * height * 4)];
        // previous starts as zeros, as PNG treats the row above the first, and the two buffers
        // swap after each row.
        var previous = new byte[row]; var current = new byte[row];
        for (int y = 0; y < height; y++)
        {
            int source = y * (row + 1), filter = inflated[source];
            if (filter > 4) throw new InvalidDataException("Invalid PNG filter.");
            for (int x = 0; x < row; x++)
            {
                // Neighbours left of the first pixel count as zero, and the byte addition wraps
                // modulo 256 as PNG filtering requires.
                int left = x < format ? 0 : current[x - format], up = previous[x], upperLeft = x < format ? 0 : previous[x - format];
                int predictor = filter switch
                {
                    0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, _ => Paeth(left, up, upperLeft)
                };
                current[x] = (byte)(inflated[source + 1 + x] + predictor);
            }
            for (int x = 0; x < width; x++)
            {
                int target = (y * width + x) * 4, pixel = x * format;
                current.AsSpan(pixel, 3).CopyTo(pixels.AsSpan(target));
                pixels[target + 3] = format == 4 ? current[pixel + 3] : (byte)255;
            }
            (previous, current) = (current, previous);
        }
        return new PngRgba(width, height, pixels);
    }

    /// <summary>
    /// Ties prefer a, then b, then c. For a = 10, b = 20 and c = 5, p = 25 gives distances 15, 5
    /// and 20, so b is chosen.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    public int VisiblePixels(int x, int y, int width, int height)
    {
        // The long casts keep the sums from overflowing before the bounds comparison. Any nonzero
        // alpha counts as visible.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || (long)x + width > Width || (long)y + height > Height)
            throw new InvalidDataException("Atlas region is outside its texture.");
        int count = 0;
        for (int yy = y; yy < y + height; yy++)
            for (int xx = x; xx < x + width; xx++)
                if (Pixels[(yy * Width + xx) * 4 + 3] != 0) count++;
        return count;
    }
}
