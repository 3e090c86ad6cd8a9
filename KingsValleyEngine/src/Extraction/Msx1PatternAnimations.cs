/*
 * Builds and checks a JSON inventory of animated SCREEN 2 tiles for the MSX1 cartridge. Create
 * reads six pyramid eye animations and one torch animation from fixed ROM records, decoding each
 * frame's RLE stream into eight color rows per pattern. CaptureRoom then scans a captured name
 * table for pattern numbers inside those ranges and keeps each matching cell's pattern and color
 * bytes under a stage/room key. Save writes everything to Rooms/animations.json, and ValidateFile
 * re-reads such a file and enforces the same shape and bounds.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Engine.Extraction;

/// <summary>Records the live MSX1 SCREEN 2 cells controlled by the native pyramid eye and torch animations.</summary>
public sealed class Msx1PatternAnimations
{
    /// <summary>
    /// Keyed "1" to "6"; CaptureRoom picks the entry from the stage number.
    /// </summary>
    private readonly Dictionary<string, Animation> _pyramids = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed like "s05_r12"; capturing the same stage and room again replaces the earlier list.
    /// </summary>
    private readonly Dictionary<string, List<Cell>> _rooms = new(StringComparer.Ordinal);

    /// <summary>Creates pyramid metadata and native RLE color-frame streams from the verified Level-2 ROM.</summary>
    public static Msx1PatternAnimations Create(byte[] rom)
    {
        // Little-endian word: bytes 0x34, 0x12 give 0x1234.
        int Word(int offset) => rom[offset] | (rom[offset + 1] << 8);
        int[][][] Frames(int table, int count)
        {
            var frames = new int[count][][];
            for (int f = 0; f < count; f++)
            {
                int value = Word(table + f * 2);
                if (value < 0x6000 || value >= 0xA000) throw new InvalidDataException("Invalid native animation stream pointer.");
                // Maps the pointer to a ROM file offset: 0x6100 gives 0xE100, and 0x8200 gives
                // 0x10200.
                int address = value < 0x8000 ? 0xE000 + value - 0x6000 : 0x10000 + value - 0x8000;
                var colors = KonamiRle.DecodeBounded(rom, address, 128);
                // Each pattern needs exactly eight rows, so 24 decoded bytes become three
                // patterns.
                if (colors.Length == 0 || colors.Length % 8 != 0) throw new InvalidDataException("Native color frames require complete eight-row patterns.");
                frames[f] = Enumerable.Range(0, colors.Length / 8).Select(p => colors.AsSpan(p * 8, 8).ToArray().Select(n => (int)n).ToArray()).ToArray();
            }
            // Every frame must have the same pattern count, because frames[0].Length becomes
            // pattern_count.
            if (frames.Any(o => o.Length != frames[0].Length)) throw new InvalidDataException("Native animation frames have inconsistent pattern counts.");
            return frames;
        }

        var profile = RomExtractionProfiles.FindForRom(rom);
        if (profile?.GameId != "kings-valley-2" || profile.Variant != "msx1") throw new InvalidDataException("The MSX1 pattern animation recipe requires the verified MSX1 cartridge.");
        var result = new Msx1PatternAnimations();
        for (int p = 1; p <= 6; p++) // P1-P6 handlers.
        {
            // Records are 10 bytes: two single bytes, then four word pointers at +2. For example,
            // p = 1 starts at 0x1940, with its pointers at 0x1942.
            int record = 0x1936 + p * 0x0A;
            int count = (int)rom[record];
            int[][][] frames = Frames(record + 2, 4);
            // The record's second byte becomes period, and its first byte becomes base_pattern.
            result._pyramids[p.ToString(CultureInfo.InvariantCulture)] = new(rom[record + 1], count, frames[0].Length, frames);
        }
        var torch = Frames(0x1930, rom[0x1921] + 1);
        // The word is integer-divided by 8, so 0x0400 gives base pattern 128.
        result._torch = new(rom[0x191B] + 1, Word(0x192B) / 8, torch[0].Length, torch);
        return result;
    }

    /// <summary>
    /// Set only by Create; CaptureRoom dereferences it without a check.
    /// </summary>
    private Animation? _torch;

    /// <summary>Captures one native room name table and preserves its 8-row pattern and color bytes.</summary>
    public void CaptureRoom(byte[] vram, byte[] registers, int stage, int room)
    {
        if (stage is < 1 or > 60 || room is < 1 or > 99) throw new ArgumentOutOfRangeException(nameof(stage));
        if (vram.Length < 0x4000 || registers.Length < 8) throw new ArgumentException("Room animation capture requires native SCREEN 2 tables.");
        // Ten stages share a pyramid: stages 1–10 use "1", and stage 60 uses "6".
        var eye = _pyramids[((stage - 1) / 10 + 1).ToString(CultureInfo.InvariantCulture)];
        var torch = _torch!;
        // These are the TMS9918 Graphic II table bases: the name table from R2, the pattern table
        // from bit 2 of R4 (0 or 0x2000), and the color table from bit 7 of R3.
        int name = (registers[2] & 0x0F) << 10, patternBase = (registers[4] & 0x04) << 11, colorBase = (registers[3] & 0x80) << 6;
        // The masks apply the low register bits, so a cell reads from the mirrored tables the VDP
        // itself would use.
        int patternMask = (registers[4] & 0x03) << 11 | (registers[3] & 0x1F) << 6 | 0x3F, colorMask = (registers[3] & 0x7F) << 6 | 0x3F;
        var cells = new List<Cell>();
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 32; x++)
            {
                int p = vram[name + y * 32 + x];
                string type;
                int offset;
                // Eye ranges are tested first, so a pattern inside both ranges counts as an eye;
                // cells in neither range are skipped.
                if (p >= eye.base_pattern && p < eye.base_pattern + eye.pattern_count) { type = "eye"; offset = p - eye.base_pattern; }
                else if (p >= torch.base_pattern && p < torch.base_pattern + torch.pattern_count) { type = "torch"; offset = p - torch.base_pattern; }
                else continue;
                var pat = new int[8]; var col = new int[8];
                // Each third of the screen has its own 0x800-byte table block. For example, y =
                // 10, p = 5, row 3 gives 0x800 + 40 + 3 = 0x82B before masking.
                for (int row = 0; row < 8; row++) { int value = (y / 8 * 0x800) + (p * 8) + row; pat[row] = vram[patternBase | (value & patternMask)]; col[row] = vram[colorBase | (value & colorMask)]; }
                cells.Add(new Cell(x, y, type, offset, pat, col));
            }
        _rooms[$"s{stage:00}_r{room:00}"] = cells;
    }

    public void Save(string destination)
    {
        string folder = Path.Combine(destination, "Rooms"); Directory.CreateDirectory(folder);
        // The record property names (period, base_pattern, offset, pat and so on) become the JSON
        // keys that ValidateFile reads.
        File.WriteAllText(Path.Combine(folder, "animations.json"), JsonSerializer.Serialize(new { pyramids = _pyramids, torch = _torch, rooms = _rooms }, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void ValidateFile(string path, IEnumerable<string> expectedRooms)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        var pyramids = root.GetProperty("pyramids");
        if (pyramids.EnumerateObject().Count() != 6) throw new InvalidDataException("Native animation data must cover six pyramids.");
        // Each pyramid must have four frames; its pattern count later bounds the eye offsets.
        var counts = new int[6]; for (int p = 1; p <= 6; p++) counts[p - 1] = Validate(pyramids.GetProperty(p.ToString(CultureInfo.InvariantCulture)), 4);
        // The torch must have eight frames.
        var torch = Validate(root.GetProperty("torch"), 8);
        var rooms = root.GetProperty("rooms");
        foreach (string room in expectedRooms) if (!rooms.TryGetProperty(room, out _)) throw new InvalidDataException("Native animation cell inventory is missing room " + room);
        foreach (var item in rooms.EnumerateObject())
        {
            // Keys must look like "s05_r12": seven characters, a stage from 1 to 60, and a room of
            // at least 1.
            if (item.Name.Length != 7 || item.Name[0] != 's' || item.Name.Substring(3, 2) != "_r" || !int.TryParse(item.Name.AsSpan(1, 2), out int stage) || stage is < 1 or > 60 || !int.TryParse(item.Name.AsSpan(5, 2), out int room) || room < 1) throw new InvalidDataException("Invalid native animation room key.");
            var positions = new HashSet<int>();
            foreach (var cell in item.Value.EnumerateArray())
            {
                int x = cell.GetProperty("x").GetInt32(), y = cell.GetProperty("y").GetInt32(), offset = cell.GetProperty("offset").GetInt32();
                string type = cell.GetProperty("type").GetString()!;
                // Any type other than "eye" or "torch" gets a bound of 0, so the offset check
                // below rejects it.
                int max = type == "eye" ? counts[(stage - 1) / 10] : type == "torch" ? torch : 0;
                // Positions are indexed as y * 32 + x, so two cells on the same screen position
                // fail.
                if (x is < 0 or >= 32 || y is < 0 or >= 24 || offset < 0 || offset >= max || !positions.Add(y * 32 + x)) throw new InvalidDataException("Invalid or duplicate native animated cell.");
                Rows(cell.GetProperty("pat")); Rows(cell.GetProperty("col"));
            }
        }
    }

    /// <summary>
    /// Returns pattern_count so the caller can bound cell offsets.
    /// </summary>
    internal static int Validate(JsonElement animation, int frameCount)
    {
        int period = animation.GetProperty("period").GetInt32(), basePattern = animation.GetProperty("base_pattern").GetInt32(), count = animation.GetProperty("pattern_count").GetInt32();
        // Limiting base + count to 256 keeps the range inside one name-table byte.
        if (period is < 1 or > 255 || basePattern is < 0 || count is < 1 or > 16 || basePattern + count > 256) throw new InvalidDataException("Invalid native animation dimensions or timing.");
        var frames = animation.GetProperty("frames");
        if (frames.GetArrayLength() != frameCount) throw new InvalidDataException("Native animation frame inventory is incomplete.");
        foreach (var frame in frames.EnumerateArray())
        {
            if (frame.GetArrayLength() != count) throw new InvalidDataException("Native animation pattern count does not match its frames.");
            foreach (var pattern in frame.EnumerateArray()) Rows(pattern);
        }
        return count;
    }

    internal static void Rows(JsonElement rows)
    {
        // Each value must be an integer from 0 to 255, and there must be exactly eight.
        if (rows.GetArrayLength() != 8 || rows.EnumerateArray().Any(v => !v.TryGetInt32(out int b) || b is < 0 or > 0xFF)) throw new InvalidDataException("Native pattern/color data requires eight valid row bytes.");
    }

    private sealed record Animation(int period, int base_pattern, int pattern_count, int[][][] frames);
    private sealed record Cell(int x, int y, string type, int offset, int[] pat, int[] col);
}
