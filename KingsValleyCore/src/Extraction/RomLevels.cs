/*
 * Reads stage data from a 128 KB cartridge image and turns it into plain records. For one stage,
 * Read gathers run-length terrain cells, the room occupancy grid, two ladder lists from different
 * pointer tables and an item list. Each of these is located through a per-stage pointer table that
 * TablePointer resolves. Terrain is cut into 32x24 rooms and rendered as character rows by Encode.
 * The only state is the image array, so the public readers can be called in any order.
 */
using System.Text;

namespace KingsValley.Core.Extraction;

public sealed class RomLevels
{
    private const int Bank10 = 0x14000;
    private const int Bank13 = 0x1A000;
    private const int RoomWidth = 32;
    private const int RoomHeight = 24;
    private readonly byte[] _rom;

    public const int StageCount = 60;

    public RomLevels(byte[] rom)
    {
        _rom = rom ?? throw new ArgumentNullException(nameof(rom));
        if (rom.Length < 0x20000) throw new ArgumentException("King's Valley II needs the 128 KB cartridge image.", nameof(rom));
    }

    public RomLevel Read(int stage)
    {
        if (stage is < 1 or > StageCount) throw new ArgumentOutOfRangeException(nameof(stage));
        var cells = Terrain(stage);
        var (roomGrid, roomCount) = RoomGrid(stage);
        var rooms = new List<RomRoom>();
        var roomSize = RoomWidth * RoomHeight;
        // Rooms take 768 (32 * 24) cells each, and the integer division drops any trailing partial
        // room. Room indexes are 1-based, matching the numbering used in the ladder and room-grid
        // data.
        for (var room = 0; room < cells.Length / 768; room++) rooms.Add(new(room + 1, Enumerable.Range(0, RoomHeight).Select(row => Encode(cells, room * roomSize + row * RoomWidth, RoomWidth)).ToArray()));
        // Pyramid groups stages by ten, and Music pairs stages within a pyramid, giving 0 to 4.
        // Example: stage 23 gives pyramid 3 and music 22 % 10 / 2 = 1.
        return new()
        {
            Stage = stage,
            Pyramid = (stage - 1) / 10 + 1,
            RoomGrid = roomGrid,
            Rooms = rooms,
            Ladders = Ladders(stage, 0x6078),
            GoldenLadders = Ladders(stage, 0x60C0),
            Items = Items(stage),
            Music = (stage - 1) % 10 / 2,
            RoomCountInGrid = roomCount
        };
    }

    /// <summary>
    /// Decodes a zero-terminated run-length stream. Each byte holds a run length (0-63) in its low
    /// six bits and a tile code (0-3) in its top two bits. Example: 0xC5 adds five cells of tile 3.
    /// Decoding also stops at the end of the image.
    /// </summary>
    public int[] Terrain(int stage)
    {
        var offset = TablePointer(0x6000, stage, Bank10);
        var cells = new List<int>(8 * 32 * 24);
        while (offset < _rom.Length && _rom[offset] != 0)
        {
            var run = _rom[offset] & 0x3F;
            var tile = _rom[offset] >> 6;
            for (var i = 0; i < run; i++) cells.Add(tile);
            offset++;
        }

        return [.. cells];
    }

    /// <summary>
    /// Walks the ladder stream behind the given pointer table. A 0xFF byte moves to the next room,
    /// starting from room 1, a 0 byte ends the list, and any other byte starts a two-byte
    /// little-endian entry.
    /// </summary>
    public List<RomLadder> Ladders(int stage, int table)
    {
        var offset = TablePointer(table, stage, Bank10);
        var ladders = new List<RomLadder>();
        for (var room = 1; offset + 1 < _rom.Length;)
        {
            if (_rom[offset] == 0xFF)
            {
                room++;
                offset++;
            }
            else if (_rom[offset] == 0) break;
            else
            {
                var word = _rom[offset + 1] << 8 | _rom[offset];
                var position = word >> 7;
                // The word's top nine bits give a position. The column is position % 8 times 4
                // plus bits 5-6 of the first byte, the row is position / 8, and the length is the
                // first byte's low five bits. Example: bytes 0x65, 0x01 give word 0x0165 and
                // position 2, so column 2*4+3 = 11, row 0 and length 5.
                ladders.Add(new(room, position % 8 * 4 + (_rom[offset] >> 5 & 3), position / 8, _rom[offset] & 31));
                offset += 2;
            }
        }

        return ladders;
    }

    /// <summary>
    /// Reads three-byte entries until a 0xFF byte. The first byte's low nibble is the type and its
    /// high nibble is the room, followed by a Y byte and an X byte. Example: 0x32 means type 2 in
    /// room 3.
    /// </summary>
    public List<RomItem> Items(int stage)
    {
        var offset = TablePointer(0xAFB1, stage, Bank13);
        var items = new List<RomItem>();
        for (; offset + 2 < _rom.Length && _rom[offset] != 0xFF; offset += 3)
        {
            var type = _rom[offset];
            items.Add(new(type & 15, type >> 4, _rom[offset + 1], _rom[offset + 2]));
        }

        return items;
    }

    /// <summary>
    /// Reads eight bitmask bytes per stage from a fixed offset. Bits are scanned most significant
    /// first, giving columns left to right, and each set bit numbers that cell from 1 in reading
    /// order, while zero cells have no room. Example: row bytes 0xC0 then 0x80 give cells (0,0)=1,
    /// (0,1)=2 and (1,0)=3, with a count of 3.
    /// </summary>
    public (int[][] Grid, int Rooms) RoomGrid(int stage)
    {
        var offset = 0x1AB5A + 8 * (stage - 1);
        var grid = new int[8][];
        var room = 1;
        for (var row = 0; row < 8; row++)
        {
            grid[row] = new int[8];
            var bits = _rom[offset + row];
            for (var column = 0; column < 8; column++) if ((bits & (0x80 >> column)) != 0) grid[row][column] = room++;
        }

        return (grid, room - 1);
    }

    /// <summary>
    /// Rebases a logical table address into an image offset, subtracting 0x6000 for Bank10 or
    /// 0xA000 otherwise. It then reads the stage's little-endian word and rebases that pointer the
    /// same way. Example: table 0x6078 in Bank10 starts at 0x14078, so stage 2 reads its word at
    /// 0x1407A.
    /// </summary>
    private int TablePointer(int table, int stage, int bank)
    {
        var logicalBase = bank == Bank10 ? 0x6000 : 0xA000;
        var romOffset = bank + (table - logicalBase);
        var pointer = ReadWord(romOffset + 2 * (stage - 1));
        return bank + (pointer - logicalBase);
    }

    private int ReadWord(int offset) => _rom[offset] | (_rom[offset + 1] << 8);

    /// <summary>
    /// Renders one row of tile codes as characters. Codes outside 0-3 and cells past the end of the
    /// array both become '.'.
    /// </summary>
    private static string Encode(int[] cells, int start, int length)
    {
        var text = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            var value = start + i < cells.Length ? cells[start + i] : 0;
            text.Append(value switch
            {
                0 => '.',
                1 => '?',
                2 => '=',
                3 => '#',
                _ => '.'
            });
        }

        return text.ToString();
    }
}

public sealed record RomRoom(int Index, string[] Rows);

public sealed record RomLadder(int Room, int Column, int Row, int Length);

public sealed record RomItem(int Type, int Room, int Y, int X);

/// <summary>
/// Holds one stage as filled by Read. Its collections default to empty, so a default-constructed
/// instance has no null members.
/// </summary>
public sealed class RomLevel
{
    public int Stage { get; init; }
    public int Pyramid { get; init; }
    public int Music { get; init; }
    public int RoomCountInGrid { get; init; }
    public int[][] RoomGrid { get; init; } = [];
    public List<RomRoom> Rooms { get; init; } = [];
    public List<RomLadder> Ladders { get; init; } = [];
    public List<RomLadder> GoldenLadders { get; init; } = [];
    public List<RomItem> Items { get; init; } = [];
}
