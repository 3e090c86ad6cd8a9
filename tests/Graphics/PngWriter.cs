/*
 * Encodes pixel buffers as minimal PNG files so tests can check the decoder. Rows are filtered and
 * compressed with zlib into a single IDAT chunk. That chunk is framed by IHDR and IEND, and Chunk
 * computes the CRC of each. Cycling the filter over the rows lets five rows exercise all five
 * filter types.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace KingsValley.Tests.Graphics;

/// <summary>Writes 8-bit RGB or RGBA PNG files, filtering row y with filter y % 5.</summary>
internal static class PngWriter
{
    public static byte[] Write(int width, int height, byte[] pixels, bool alpha)
    {
        // format is the number of bytes per pixel, and the left neighbours used by the filters lie
        // that many bytes back.
        int format = alpha ? 4 : 3, row = width * format;
        using var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            // The row above the first row is all zeros, as PNG defines.
            var previous = new byte[row];
            for (int y = 0; y < height; y++)
            {
                // The unfiltered copy becomes previous, since filters predict from the original
                // bytes and not the filtered ones.
                var current = pixels.AsSpan(y * row, row).ToArray();
                int filter = y % 5;
                zlib.WriteByte((byte)filter);
                for (int x = 0; x < row; x++)
                {
                    int left = x < format ? 0 : current[x - format], up = previous[x], upperLeft = x < format ? 0 : previous[x - format];
                    int predictor = filter switch { 0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, _ => Paeth(left, up, upperLeft) };
                    // The byte cast keeps the difference modulo 256, which the decoder undoes by
                    // adding.
                    zlib.WriteByte((byte)(current[x] - predictor));
                }
                previous = current;
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        // Colour type 6 is RGBA and 2 is RGB, while the compression, filter and interlace bytes
        // stay zero.
        header[9] = (byte)(alpha ? 6 : 2);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string kind, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(kind).Concat(data).ToArray();
        var buffer = new byte[4];
        // The length counts only the data, while the CRC-32 covers the type and the data.
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        png.Write(buffer);
        png.Write(typed);
        uint crc = uint.MaxValue;
        foreach (byte value in typed)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buffer, ~crc);
        png.Write(buffer);
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Ties go to a, then b. With a=10, b=20, c=15, p is 15, pa and pb are 5 and pc is 0, so c
        // is chosen.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
