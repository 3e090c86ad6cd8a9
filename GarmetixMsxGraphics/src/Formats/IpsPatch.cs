/*
 * Applies an IPS patch to a copy of the source, keeping every write under maximumSize. After the
 * five-byte PATCH header, records are read until the EOF marker, which may be followed by a
 * three-byte final size. Each record either copies its payload or fills a span with one byte, and
 * the output grows as needed.
 */
namespace Garmetix.MsxGraphics.Formats;

public static class IpsPatch
{
    public static byte[] Apply(ReadOnlySpan<byte> source, ReadOnlySpan<byte> patch, int maximumSize = 8 * 1024 * 1024)
    {
        if (maximumSize < 0 || source.Length > maximumSize) throw new ArgumentOutOfRangeException(nameof(maximumSize));
        // Eight bytes is the header plus EOF, the shortest accepted patch.
        if (patch.Length < 8 || !patch[..5].SequenceEqual("PATCH"u8)) throw new InvalidDataException("Invalid IPS header.");
        var output = source.ToArray();
        int position = 5;
        while (true)
        {
            if (position + 3 > patch.Length) throw new InvalidDataException("Truncated IPS record or missing EOF.");
            // A record whose three-byte offset is 0x454F46 also matches here and is read as the
            // end marker.
            if (patch.Slice(position, 3).SequenceEqual("EOF"u8))
            {
                position += 3;
                if (position == patch.Length)
                    return output;
                if (position + 3 != patch.Length)
                    throw new InvalidDataException("Unexpected bytes after IPS EOF.");
                // Three trailing bytes give a big-endian final length; Array.Resize then truncates
                // the output or zero-pads it.
                int declared = patch[position] << 16 | patch[position + 1] << 8 | patch[position + 2];
                if (declared > maximumSize) throw new InvalidDataException("IPS final size exceeds the configured limit.");
                Array.Resize(ref output, declared);
                return output;
            }
            if (position + 5 > patch.Length) throw new InvalidDataException("Truncated IPS record header.");
            int offset = patch[position] << 16 | patch[position + 1] << 8 | patch[position + 2];
            int count = patch[position + 3] << 8 | patch[position + 4];
            position += 5;
            // A size of zero marks a run record: a two-byte count and one fill byte follow instead
            // of a payload.
            bool run = count == 0;
            if (count == 0)
            {
                if (position + 3 > patch.Length) throw new InvalidDataException("Truncated IPS RLE record.");
                count = patch[position] << 8 | patch[position + 1];
                position += 2;
                if (count == 0) throw new InvalidDataException("Empty IPS RLE record.");
            }
            // Written as a subtraction so offset + count cannot overflow; with the default 8 MiB
            // limit, offset 0x7FFFF0 with count 32 is rejected.
            if (offset > maximumSize - count) throw new InvalidDataException("IPS record exceeds the configured limit.");
            int payload = run ? 1 : count;
            if (position + payload > patch.Length) throw new InvalidDataException("Truncated IPS record payload.");
            // Records only grow the output: offset 16 with count 4 makes it at least 20 bytes.
            if (output.Length < offset + count) Array.Resize(ref output, offset + count);
            if (run) output.AsSpan(offset, count).Fill(patch[position]);
            else patch.Slice(position, count).CopyTo(output.AsSpan(offset, count));
            position += payload;
        }
    }
}
