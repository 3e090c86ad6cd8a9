/*
 * Parses an MSX binary with a 7-byte header (marker, start, end and execute addresses) and copies
 * its payload into a 64 KiB memory image at the start address.
 */
using System.Buffers.Binary;

namespace Garmetix.MsxGraphics.Formats;

public sealed record MsxBinaryFile(int Start, int End, int Execute, byte[] Data)
{
    public const byte Header = 0xFE;

    public static MsxBinaryFile Parse(ReadOnlySpan<byte> file)
    {
        if (file.Length < 7 || file[0] != Header) throw new InvalidDataException("Invalid MSX binary header.");
        int start = BinaryPrimitives.ReadUInt16LittleEndian(file[1..]);
        int end = BinaryPrimitives.ReadUInt16LittleEndian(file[3..]);
        int execute = BinaryPrimitives.ReadUInt16LittleEndian(file[5..]);
        // The end address is inclusive: start 0x8000 and end 0x80FF give 256 bytes, so the file
        // must be 263 or 264 bytes long, allowing one trailing byte.
        int length = end - start + 1;
        if (end < start || file.Length < length + 7 || file.Length > length + 8) throw new InvalidDataException("Invalid MSX binary load bounds.");
        return new MsxBinaryFile(start, end, execute, file.Slice(7, length).ToArray());
    }

    public void LoadInto(Span<byte> memory)
    {
        if (memory.Length < 0x10000) throw new ArgumentException("Expected a 64 KiB address space.", nameof(memory));
        // End is at most 0xFFFF and not below start, so the payload always ends within the first
        // 64 KiB.
        Data.CopyTo(memory[Start..]);
    }
}
