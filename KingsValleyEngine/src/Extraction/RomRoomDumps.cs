/*
 * Renders every room of every stage through a small MSX emulator running the game ROM's own
 * routines, and writes each decoded 256×192 screen and a 4bpp mural table to disk. WriteAll boots
 * one emulated machine and walks stages and rooms in ascending order. CaptureRoom and
 * LoadAndDecode poke the pyramid, stage and room bytes into emulated RAM, call ROM routines, and
 * decode the resulting VRAM. The same machine is reused across rooms and replaced only when a
 * capture comes back blank. GenerateMuralsBin repeats the load for the first stage of each of six
 * pyramids and reads mural cells from the patterns left in VRAM.
 */
using Garmetix.MsxAudio.Extraction;
using KingsValley.Core.Screens;
using KingsValley.Core.Stages;
using System.Text.Json;

namespace KingsValley.Engine.Extraction;

public static class RomRoomDumps {
    const ushort LoadRoomAddress = 0x5AAB;
    /// <summary>
    /// Emulated RAM addresses that LoadAndDecode writes before calling the ROM routines and reads
    /// back afterwards to verify the loaded state.
    /// </summary>
    const ushort PyramidVariable = 0xE241;
    const ushort StageVariable = 0xE242;
    const ushort RoomVariable = 0xE243;
    const int SettleFrames = 12;
    /// <summary>
    /// Minimum count of pixels with a palette index of 2 or more, out of 49152 (256×192), for a
    /// capture to count as non-blank. Indices 0 and 1 are both black in TmsPalette.
    /// </summary>
    const int MinimumLitPixels = 1000;
    static readonly ScreenColor[] TmsPalette = BuildTmsPalette();
    /// <summary>
    /// Fails with InvalidDataException if a room stays blank after CaptureRoom's single reboot and
    /// retry. Pattern animations are saved only after every stage succeeds, and murals are
    /// generated last.
    /// </summary>
    public static void WriteAll(byte[] rom, string levelsDirectory, string extractedDirectory, Action<string>? log = null, CancellationToken cancellationToken = default, int stages = 60) {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentException.ThrowIfNullOrWhiteSpace(levelsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(extractedDirectory);
        ArgumentOutOfRangeException.ThrowIfLessThan(stages, 1);
        var directory = Path.Combine(extractedDirectory, "Rooms", "dumps");
        Directory.CreateDirectory(directory);
        // Booted once and passed by ref to CaptureRoom, which may swap in a freshly booted machine
        // that later rooms then keep using.
        var machine = BootToGameplay(rom, cancellationToken);
        var patternAnimations = Msx1PatternAnimations.Create(rom);
        for (var stage = 1; stage <= stages; stage++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var definition = StageLoader.Load(levelsDirectory, stage);
            // Keeps only positive, distinct indices in ascending order. For example, room indices
            // 2, 0, 1, 2 give 1, 2.
            var rooms = definition.Rooms.Select(r => r.Index).Where(index => index > 0).Distinct().OrderBy(index => index).ToArray();
            for (var roomOrdinal = 0; roomOrdinal < rooms.Length; roomOrdinal++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var room = rooms[roomOrdinal];
                log?.Invoke($"room {roomOrdinal + 1}/{rooms.Length} of stage {stage}");
                var pixels = CaptureRoom(ref machine, rom, definition, stage, room, extractedDirectory, cancellationToken);
                var litPixels = pixels.Count(value => value >= 2);
                if (litPixels < MinimumLitPixels)
                    throw new InvalidDataException($"Room s{stage:00}_r{room:00} remained blank after retry ({litPixels} visible pixels).");
                // Reads VRAM as left by LoadAndDecode's final render, so it must run before the
                // next room is loaded.
                patternAnimations.CaptureRoom(machine.Vram, machine.VdpRegisters, stage, room);
                // Output name is zero-padded. For example, stage 7, room 3 is written as
                // s07_r03.bin.
                File.WriteAllBytes(Path.Combine(directory, $"s{stage:00}_r{room:00}.bin"), ScreenAssembler.Encode(256, 192, TmsPalette, pixels, false, ScreenPaletteModel.Tms9918));
            }
        }
        patternAnimations.Save(extractedDirectory);
        log?.Invoke("MSX1 pattern animations: native eye and torch frames with clean-room cell references extracted.");
        // ── Murals extraction ─────────────────────────────────────────────
        try {
            log?.Invoke("murals: extracting clean mural tables");
            // Any failure is logged to the console and rethrown, so a murals error still fails the
            // whole call after all room dumps are written.
            var muralsBin = GenerateMuralsBin(rom, cancellationToken);
            File.WriteAllBytes(Path.Combine(extractedDirectory, "Rooms", "murals.bin"), muralsBin);
            log?.Invoke("murals: 6 pyramids extracted (6144 bytes)");
        } catch (Exception ex) { Console.WriteLine($"[RomRoomDumps] murals extraction: {ex.Message}"); throw; }
    }
    /// <summary>
    /// Retries at most once. The retry reboots the machine and assigns it back through ref,
    /// discarding whatever state the blank attempt left.
    /// </summary>
    static byte[] CaptureRoom(ref MiniMsx machine, byte[] rom, StageDefinition definition, int stage, int room, string destination, CancellationToken token) {
        var pixels = LoadAndDecode(machine, rom, definition, stage, room, destination, token);
        if (pixels.Count(value => value >= 2) >= MinimumLitPixels) return pixels;
        machine = BootToGameplay(rom, token);
        return LoadAndDecode(machine, rom, definition, stage, room, destination, token);
    }
    /// <summary>
    /// Renders the room twice. Native object crops are cut from the first render. The returned
    /// pixels come from a second render made after two RAM ranges are partly cleared.
    /// </summary>
    static byte[] LoadAndDecode(MiniMsx machine, byte[] rom, StageDefinition definition, int stage, int room, string destination, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        machine.Write(PyramidVariable, (byte)definition.Pyramid);
        machine.Write(StageVariable, (byte)stage);
        machine.Write(RoomVariable, (byte)room);
        // The theme is loaded before the stage loader address is resolved and called.
        RomStageState.LoadMsx1Theme(machine, rom);
        machine.CallAddress(RomStageState.ResolveStageLoader(rom));
        // If the byte at 0xE280 holds 14 after the stage loader runs, it is reset to 0. The state
        // check below requires it to be 0.
        if (machine.Memory(0xE280) == 14) machine.Write(0xE280, 0);
        // Written again after the stage loader so the render call at 0x5AEC sees the requested
        // room.
        machine.Write(RoomVariable, (byte)room);
        machine.CallAddress(0x5AEC);
        // Guards against the ROM routines leaving a different stage, room or 0xE280 value than the
        // one requested.
        if (machine.Memory(StageVariable) != stage || machine.Memory(RoomVariable) != room || machine.Memory(0xE280) != 0)
            throw new InvalidDataException($"Native room state mismatch: stage={machine.Memory(StageVariable)}, room={machine.Memory(RoomVariable)}, player={machine.Memory(0xE280)}; expected stage={stage}, room={room}.");
        var original = RomScreens.DecodeScreen2(machine.Vram, machine.VdpRegisters);
        var objects = Path.Combine(destination, "Art", "Native");
        Directory.CreateDirectory(objects);
        // Several items of the same kind share one file name. Save keeps only the first capture it
        // writes.
        foreach (var item in definition.Items.Where(i => i.Position.Room == room))
            Save("item_" + item.Kind.ToString().ToLowerInvariant(), item.Position.X, item.Position.Y, 16, 16);
        foreach (var point in definition.SoulStones.Where(s => s.Room == room))
            Save($"soulstone_p{definition.Pyramid}", point.X, point.Y, 16, 16);
        // Crops a region of the first render. It throws if the region falls outside 256×192; for
        // example, x=248 with width 16 reaches 264. It also throws if every cropped pixel is index
        // 0 or 1.
        void Save(string name, int x, int y, int width, int height) {
            var path = Path.Combine(objects, name + ".bin");
            // An existing file, from an earlier room or an earlier run, is kept and never
            // overwritten.
            if (File.Exists(path)) return;
            if (x < 0 || y < 0 || x + width > 256 || y + height > 192) throw new InvalidDataException("Native object bounds are outside its room: " + name);
            var cropped = new byte[width * height];
            // Copies one row at a time, since the source stride is 256 while the crop stride is
            // its width.
            for (var row = 0; row < height; row++) Array.Copy(original, (y + row) * 256 + x, cropped, row * width, width);
            if (cropped.All(p => p < 2)) throw new InvalidDataException("Native object capture is blank: " + name);
            File.WriteAllBytes(path, ScreenAssembler.Encode(width, height, TmsPalette, cropped, false, ScreenPaletteModel.Tms9918));
            // The sidecar records which stage, room and rectangle produced the crop.
            File.WriteAllText(path + ".source.json", JsonSerializer.Serialize(new { stage, room, x, y, width, height }));
        }
        // Zeroes every eighth byte in 0xE300–0xE4FF and 0xE700–0xE77F, then renders again at
        // 0x5AEC.
        for (ushort address = 0xE300; address < 0xE500; address += 8) machine.Write(address, 0);
        for (ushort address = 0xE700; address < 0xE780; address += 8) machine.Write(address, 0);
        machine.CallAddress(0x5AEC);
        token.ThrowIfCancellationRequested();
        return RomScreens.DecodeScreen2(machine.Vram, machine.VdpRegisters);
    }
    static MiniMsx BootToGameplay(byte[] rom, CancellationToken token) {
        return RomScreens.BootToGameplay(rom, token);
    }
    static void Tap(MiniMsx machine, CancellationToken token) {
        machine.PressKey(8, 0, true); RunFrames(machine, 6, token);
        machine.PressKey(8, 0, false); RunFrames(machine, 4, token);
    }
    static void RunFrames(MiniMsx machine, int frames, CancellationToken token) { for (var index = 0; index < frames; index++) { token.ThrowIfCancellationRequested(); machine.Frame(); } }
    /// <summary>
    /// Sixteen RGB entries indexed by TMS9918 colour number. Entries 0 and 1 are both black, which
    /// is why blank checks use index 2 and above.
    /// </summary>
    static ScreenColor[] BuildTmsPalette() {
        (byte, byte, byte)[] palette = {
            (0, 0, 0), (0, 0, 0), (33, 200, 66), (94, 220, 120),
            (84, 85, 237), (125, 118, 252), (212, 82, 77), (66, 235, 245),
            (252, 85, 84), (255, 121, 120), (212, 193, 84), (230, 206, 128),
            (33, 176, 59), (201, 91, 186), (204, 204, 204), (255, 255, 255),
        };
        var colors = new ScreenColor[palette.Length];
        for (var index = 0; index < palette.Length; index++) { var (red, green, blue) = palette[index]; colors[index] = new ScreenColor(red, green, blue); }
        return colors;
    }
    // ── Murals extraction ──────────────────────────────────────────────────

    // Mural cell index table offsets per pyramid
    static readonly int[] PyrOffsets = { 0x1C104, 0x1C144, 0x1C184, 0x1C1A4, 0x1C204, 0x1C244 };

    /// <summary>
    /// Returns 6144 bytes. Pyramid p occupies bytes (p−1)×1024 up to p×1024, each block holding a
    /// 64×32 image at 4 bits per pixel. A block stays all zeros when its table offset plus 32
    /// exceeds the ROM length.
    /// </summary>
    public static byte[] GenerateMuralsBin(byte[] rom, CancellationToken token) {
        // Boot VDP to create pattern table data in VRAM
        var mm = BootToGameplay(rom, token);

        var muralsBin = new byte[6 * 1024];

        for (int pyr = 1; pyr <= 6; pyr++)
        {
            token.ThrowIfCancellationRequested();
            // First stage of each pyramid, assuming ten stages per pyramid. For example, pyramid 3
            // gives stage 21.
            int firstStage = (pyr - 1) * 10 + 1;
            mm.Write(0xE241, (byte)pyr); mm.Write(0xE242, (byte)firstStage); mm.Write(0xE243, 1);
            var bIprime = RomStageState.ResolveStageLoader(rom);
            RomStageState.LoadMsx1Theme(mm, rom);
            mm.CallAddress(bIprime); // run the stage loader
            mm.Write(0xE243, 1);     // room = 1
            mm.CallAddress(0x5AEC); // renders the native room pixels

            var vram = mm.Vram;
            var regs = mm.VdpRegisters;
            // Pattern and colour table addresses come from VDP registers 4 and 3. For example,
            // register 4 = 0x07 gives (0x04)<<11 = 0x2000. Register 3 with bit 7 set gives a
            // colour table at 0x2000. Missing registers fall back to fixed defaults.
            var patternAddr = regs.Length > 4 ? (regs[4] & 0x3C) << 11 : 0x2000;
            var colorAddr = regs.Length > 3 ? (regs[3] & 0x80) << 6 : 0;
            // Low-bit masks that pick which 2 KB bank a screen third uses. Register 3 only
            // supplies its mask when its low seven bits are below 4; otherwise the mask is 3.
            var patternBase = regs.Length > 4 ? regs[4] & 3 : 3;
            var colorBase = regs.Length > 3 ? (regs[3] & 0x7F) < 4 ? regs[3] & 3 : 3 : 3;

            var room = 1;
            // With the value 1 and a mask of 3, this gives bank offset 2048, the second third. A
            // mask of 0 gives offset 0.
            var pb = (room & patternBase) * 2048;
            var cb = (room & colorBase) * 2048;

            var offset = PyrOffsets[pyr - 1];
            if (offset + 32 <= rom.Length) // 4 strips * 8 = 32 bytes
            {
                // Read raw pixel data: 4 strips × 8 cols = 32 cells, each 8×8
                var rawPixels = new byte[32 * 64];

                for (int str = 0; str < 4; str++)
                    for (int col = 0; col < 8; col++)
                    {
                        // Each ROM byte is a pattern index. Row str, column col of the table sits
                        // at offset + str×8 + col.
                        int cellIdx = rom[offset + str * 8 + col];
                        for (int y = 0; y < 8; y++)
                        {
                            // Addresses wrap with & 0x3FFF to stay inside 16 KB of VRAM.
                            byte px = vram[(patternAddr + pb + cellIdx * 8 + y) & 0x3FFF];
                            byte cv = vram[(colorAddr + cb + cellIdx * 8 + y) & 0x3FFF];
                            // The colour byte's high nibble colours the set bits and its low
                            // nibble colours the clear bits of the same pattern row.
                            byte fg = (byte)((cv >> 4) & 0xF);
                            byte bg = (byte)(cv & 0xF);
                            for (int bit = 0; bit < 8; bit++)
                            {
                                bool on = ((px >> (7 - bit)) & 1) == 1;
                                // Bit 7 is the leftmost pixel. The image is 64 pixels wide: strip
                                // str, cell row y lands on image row str×8 + y.
                                rawPixels[(str * 8 + y) * 64 + (col * 8 + bit)] = on ? fg : bg;
                            }
                        }
                    }

                // Pack 4bpp: high nibble = even X, low nibble = odd X
                int dst = (pyr - 1) * 1024;
                // 2048 pixels pack into 1024 bytes. For example, neighbouring indices 15 and 4
                // become 0xF4.
                for (int i = 0; i < 1024; i++)
                {
                    byte hi = (byte)(rawPixels[i * 2] & 0xF);
                    byte lo = (byte)(rawPixels[i * 2 + 1] & 0xF);
                    muralsBin[dst + i] = (byte)((hi << 4) | lo);
                }
            }
        }

        return muralsBin;
    }
}
