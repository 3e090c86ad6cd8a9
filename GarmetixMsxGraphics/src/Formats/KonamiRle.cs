/*
 * Decodes a run-length stream from a ROM offset into a bounded buffer. DecodeBounded returns
 * whatever preceded the zero terminator; Decode also requires exactly the expected length.
 */
namespace Garmetix.MsxGraphics.Formats;

public static class KonamiRle
{
    public static byte[] Decode(ReadOnlySpan<byte> rom, int offset, int expectedBytes)
    {
        var bytes = DecodeBounded(rom, offset, expectedBytes);
        if (bytes.Length != expectedBytes) throw new InvalidDataException("RLE stream ended before its expected output.");
        return bytes;
    }
    public static byte[] DecodeBounded(ReadOnlySpan<byte> rom, int offset, int maximumBytes)
    {
        if (offset < 0 || offset >= rom.Length || maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(offset));
        var output = new byte[maximumBytes];
        int written = 0;
        while (offset < rom.Length)
        {
            byte header = rom[offset++];
            if (header == 0) return output[..written];
            // The low seven bits give a count of 1 to 127. A set high bit copies that many literal
            // bytes; otherwise the next byte is repeated. For example, 83 41 42 43 05 FF 00 yields
            // ABC then five FF bytes.
            int count = header & 0x7f;
            if (count == 0 || count > maximumBytes - written) throw new InvalidDataException("RLE stream exceeds its output limit or uses an unsupported address operation.");
            if ((header & 0x80) != 0)
            {
                if (offset + count > rom.Length) throw new InvalidDataException("Truncated RLE literal.");
                rom.Slice(offset, count).CopyTo(output.AsSpan(written));
                offset += count;
            }
            else
            {
                if (offset >= rom.Length) throw new InvalidDataException("Truncated RLE run.");
                output.AsSpan(written, count).Fill(rom[offset++]);
            }
            written += count;
        }
        // Reaching the ROM end without a zero header fails even if the output is full.
        throw new InvalidDataException("RLE terminator is missing.");
    }
}
