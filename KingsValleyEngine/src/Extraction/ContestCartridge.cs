/*
 * Drives an emulated Contest cartridge to pull out stage layouts, room block graphics, palettes,
 * animations and screen captures. It writes selector bytes into RAM and calls ROM routines
 * directly. Select must run before ReadLevel on the same MiniMsx, because the routines it calls
 * fill the grid, room, item and ladder tables that ReadLevel decodes; WriteStages repeats that
 * pair on one booted machine. Prepare does the same setup for the Msx2VdpRunner used by
 * WriteRooms, WriteScreens and CaptureCompletion. Each of those boots fresh runners and saves
 * VRAM, palette or screen snapshots to files under the given directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using KingsValley.Core.Extraction;
using KingsValley.Core.Screens;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley.Engine.Extraction;

/// <summary>Contest ROM access helpers kept entirely below an ignored original ROM boundary.</summary>
public static class ContestCartridge
{
    public const string Sha1 = "4a157e6e217f6af4ab3dec5d7dd5188e5cef7954";

    /// <summary>
    /// When no profile matches, the null-conditional yields null, which never equals the variant
    /// string, so the result is false.
    /// </summary>
    public static bool Is(byte[] rom) => RomExtractionProfiles.FindForRom(rom)?.Variant == "msx2-contest";

    /// <summary>Selects one 1-based native Contest stage and its ROM-owned layout.</summary>
    public static void Select(MiniMsx machine, int stage, int pyramid = 1)
    {
        // The stage becomes two bytes: (stage-1)/5 and (stage-1)%5. For example, stage 7 gives 1
        // and 1, and stage 20 gives 3 and 4, so the 1..20 check keeps the first byte within 0..3.
        // The pyramid argument is only cast to byte and is not range checked.
        if (stage is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(stage));
        machine.Write(0xE21C, (byte)((stage - 1) / 5));
        machine.Write(0xE21D, (byte)((stage - 1) % 5));
        machine.Write(0xF0F6, 0);
        machine.Write(0xF0F7, 0);
        machine.Write(0xE241, (byte)pyramid);
        machine.Write(0xE242, 1);
        machine.Write(0xE243, 1);
        machine.CallAddress(0x413B, 50000);
        machine.CallAddress(0x5A73, 2000000);
    }

    /// <summary>Reads the native Contest model after its selector has populated memory.</summary>
    public static RomLevel ReadLevel(MiniMsx machine, int stage)
    {
        // The 8x8 grid is read row by row from 0xE788, but only rows 0..6 come from memory and row
        // 7 is always 0, so 56 bytes are read.
        var grid = Enumerable.Range(0, 8).Select(y => Enumerable.Range(0, 8)
            .Select(x => y >= 7 ? 0 : machine.Memory((ushort)(0xE788 + y * 8 + x))).ToArray()).ToArray();
        // The largest cell value is taken as the room count and must equal the number of nonzero
        // cells. Cells 1,2,3 pass with count 3, while cells 1,3 fail (max 3, two cells); an
        // all-zero grid gives max 0 and fails.
        int count = grid.SelectMany(row => row).Max();
        if (count is < 1 or > 8 || grid.SelectMany(row => row).Count(x => x > 0) != count)
            throw new InvalidDataException(
                $"Invalid native Contest room grid for stage {stage}: max {count}, cells {grid.SelectMany(row => row).Count(x => x > 0)}.");
        var rooms = new List<RomRoom>();
        for (int room = 0; room < count; room++)
        {
            // Each room is 24 rows of 32 tiles at 2 bits per tile: 8 bytes per row and 192 bytes
            // per room, starting at 0xE900. Tile x%4==0 takes bits 7-6 and x%4==3 takes bits 1-0,
            // so the byte 0x1B yields lookup characters 0,1,2,3 in order.
            var tiles = new string[24];
            for (int y = 0; y < 24; y++)
                tiles[y] = new string(Enumerable.Range(0, 32).Select(x =>
                {
                    byte packed = machine.Memory((ushort)(0xE900 + room * 192 + y * 8 + x / 4));
                    return ".?=#"[(packed >> (6 - 2 * (x % 4))) & 3];
                }).ToArray());
            rooms.Add(new RomRoom(room + 1, tiles));
        }

        // Items come from 64 records of 8 bytes at 0xE300. A type of 0 skips the slot and a type
        // above 6 aborts the whole read; RomItem receives bytes 3, 1 and 2 in that order after the
        // type.
        var items = new List<RomItem>();
        for (int i = 0; i < 64; i++)
        {
            int a = 0xE300 + i * 8;
            byte type = machine.Memory((ushort)a);
            if (type == 0) continue;
            if (type > 6) throw new InvalidDataException("Invalid Contest item record.");
            items.Add(new RomItem(type,
                machine.Memory((ushort)(a + 3)), machine.Memory((ushort)(a + 1)), machine.Memory((ushort)(a + 2))));
        }
        // Ladders come from 16 records of 4 bytes at 0xE7C0, and a nonzero first byte marks an
        // active record. Byte 2 and then byte 1 are divided by 8, and byte 3 keeps only its low 5
        // bits.
        var ladders = new List<RomLadder>();
        for (int index = 0; index < 16; index++)
        {
            int address = 0xE7C0 + index * 4;
            int active = machine.Memory((ushort)address);
            if (active != 0)
                ladders.Add(new RomLadder(active, machine.Memory((ushort)(address + 2)) / 8,
                    machine.Memory((ushort)(address + 1)) / 8, machine.Memory((ushort)(address + 3)) & 31));
        }
        // Pyramid and Music are fixed at 1 and 0 here, whatever pyramid Select was given.
        return new RomLevel { Stage = stage, Pyramid = 1, RoomGrid = grid, Rooms = rooms,
            RoomCountInGrid = count, Items = items, GoldenLadders = ladders, Music = 0 };
    }

    /// <summary>Exports every native Contest stage with its real grid and references.</summary>
    public static void WriteStages(byte[] rom, string directory, int count)
    {
        // One machine is booted once and reused for every stage, since each Select call rewrites
        // the selector bytes before reading. count is not checked here, so a count above 20 makes
        // Select throw partway through, after earlier stage files are already written.
        var machine = new MiniMsx(rom, RomMapper.Ascii16);
        machine.Boot(2_000_000);
        Directory.CreateDirectory(directory);
        for (int stage = 1; stage <= count; stage++)
        {
            Select(machine, stage);
            File.WriteAllText(Path.Combine(directory, $"stage{stage:00}.json"),
                RomStageJson.Build(ReadLevel(machine, stage), RomStageState.Dump(machine, stage), stage));
        }
    }

    /// <summary>
    /// Mirrors Select's memory writes but has no stage range check: stage 0 gives (byte)0 and
    /// (byte)(-1), which is 255. After 0x413B it calls 0x5A67 instead of 0x5A73.
    /// </summary>
    public static void Prepare(Msx2VdpRunner machine, int stage, int pyramid = 1)
    {
        machine.SetMemory(0xE21C, (byte)((stage - 1) / 5));
        machine.SetMemory(0xE21D, (byte)((stage - 1) % 5));
        machine.SetMemory(0xF0F6, 0);
        machine.SetMemory(0xF0F7, 0);
        machine.SetMemory(0xE241, (byte)pyramid);
        machine.SetMemory(0xE242, 1);
        machine.SetMemory(0xE243, 1);
        machine.Invoke(0x413B);
        machine.Invoke(0x5A67);
    }

    /// <summary>Exports native Contest rooms and determinant mural data from real execution.</summary>
    public static void WriteRooms(byte[] rom, string destination)
    {
        // For each pyramid 1..6, a fresh runner is booted and prepared on stage 1, so VRAM and
        // palette are captured for that pyramid alone.
        string rooms = Path.Combine(destination, "Rooms");
        Directory.CreateDirectory(rooms);
        var murals = new Dictionary<string, object>();
        var palettes = new Dictionary<string, object>();
        var animations = new Dictionary<string, object>();
        var reader = new RomDirectExtractor.RomReader(rom);
        for (int pyramid = 1; pyramid <= 6; pyramid++)
        {
            var machine = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
            machine.BootContest();
            Prepare(machine, 1, pyramid);
            // 256 blocks of 8x8 pixels are gathered from VRAM at 0x8000, where rows are 128 bytes
            // and blocks sit 32 per 8-row band, each block row being 4 bytes. For example, block
            // 33 starts at 0x8000 + 8*128 + 4.
            var blocks = new byte[256 * 32];
            for (int block = 0; block < 256; block++)
                for (int y = 0; y < 8; y++)
                    Array.Copy(machine.Vram, 0x8000 + (block / 32 * 8 + y) * 128 + block % 32 * 4,
                        blocks, block * 32 + y * 4, 4);
            File.WriteAllBytes(Path.Combine(rooms, $"blocks_p{pyramid}.bin"), blocks);
            murals[pyramid.ToString()] = new { odd = RomDirectExtractor.MuralCodes(reader, pyramid, "odd"),
                even = RomDirectExtractor.MuralCodes(reader, pyramid, "even") };
            palettes[pyramid.ToString()] = machine.SnapshotScreen5().Palette
                .Select(c => new int[] { c.R, c.G, c.B }).ToArray();
            // Each pyramid has a 5-byte record at 0x1F6A7 + pyramid*5: frames, delay, repeat, then
            // a little-endian address. Pyramid 1 reads from 0x1F6AC, and the delay byte also sets
            // how many palette entries the sequence reads.
            int e19 = 0x1F6A7 + pyramid * 5, pattern = rom[e19 + 3] | rom[e19 + 4] << 8;
            var actors = new List<object>
            {
                new { frames = rom[e19], delay = rom[e19 + 1], repeat = rom[e19 + 2],
                    sequence = Palette(pattern, rom[e19 + 1]) }
            };
            // Pyramid 4 alone gets a second actor built from fixed values and a fixed ROM address.
            if (pyramid == 4) actors.Add(new { frames = 6, delay = 2, repeat = 5,
                    sequence = Palette(0xB6F1, 2) });
            animations[pyramid.ToString()] = actors;
        }
        Write("murals", murals); Write("palettes", palettes); Write("animations", animations);
        // The decorations file maps keys "1" through "20" to empty arrays.
        Write("decorations", Enumerable.Range(1, 20).ToDictionary(n => n.ToString(), _ => Array.Empty<object>()));
        // Palette reads 16-bit little-endian words, relocating the address by its low 13 bits into
        // 0x1E000, two bytes per step (0xB6F1 maps to 0x1F6F1). Bits 4-6 give red, 8-10 green and
        // 0-2 blue, each scaled by *255/7: the word 0x0725 gives 72, 255, 182.
        int[][] Palette(int address, int length) => Enumerable.Range(0, length).Select(i =>
        {
            int a = 0x1E000 + ((address & 0x1FFF) + i * 2), value = rom[a] | rom[a + 1] << 8;
            return new[] { ((value >> 4) & 7) * 255 / 7, ((value >> 8) & 7) * 255 / 7,
                          (value & 7) * 255 / 7 };
        }).ToArray();
        void Write(string name, object value) => File.WriteAllText(
            Path.Combine(rooms, name + ".json"), JsonSerializer.Serialize(value));
    }

    /// <summary>Exports native Contest frames.</summary>
    public static void WriteScreens(byte[] rom, string destination)
    {
        // Creates each output's parent directory on demand and encodes with the V9938 palette
        // model.
        void Save(string name, ScreenData screen)
        {
            string path = Path.Combine(destination, name + ".bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ScreenAssembler.Encode(screen.Width, screen.Height,
                screen.Palette, screen.Indices, screen.HasAlpha, ScreenPaletteModel.V9938));
        }

        // Steps the per-frame routine at 0x44BC up to 900 times. The konami screen is saved once,
        // the first time E200/E201 read 0/3, and the loop ends when they read 1/0; it throws if
        // either state never appears.
        var sequence = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        sequence.BootContest();
        bool konami = false, title = false;
        for (int frame = 0; frame < 900; frame++)
        {
            sequence.Invoke(0x44BC);
            if (!konami && sequence.Memory(0xE200) == 0 && sequence.Memory(0xE201) == 3)
            {
                Save("Screens/konami", sequence.SnapshotScreen5()); konami = true;
            }
            if (sequence.Memory(0xE200) == 1 && sequence.Memory(0xE201) == 0)
            {
                title = true; break;
            }
        }
        if (!konami || !title) throw new InvalidDataException("Contest title sequence did not complete.");
        Save("Screens/title", sequence.SnapshotScreen5());

        // Forcing the state bytes to 3/0 and running 8 frames moves the sequence to the
        // start-select capture.
        sequence.SetMemory(0xE200, 3);
        sequence.SetMemory(0xE201, 0);
        for (int frame = 0; frame < 8; frame++) sequence.Invoke(0x44BC);
        Save("Screens/start_select", sequence.SnapshotScreen5());

        // Each of the four halls uses a fresh runner, with the hall index written to E21C and E21D
        // zeroed. The author loop then sets E21F to column-1 clamped at 0, so columns 0 and 1 both
        // write 0.
        for (int hall = 0; hall < 4; hall++)
        {
            var publication = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
            publication.BootContest();
            publication.SetMemory(0xF0F6, 0); publication.SetMemory(0xF0F7, 0);
            publication.SetMemory(0xE21C, (byte)hall); publication.SetMemory(0xE21D, 0);
            publication.Invoke(0x4191);
            publication.Invoke(0x5270);
            publication.Invoke(0x41E1);
            publication.SetMemory(0xE21E, 0);
            publication.Invoke(0x5D12);
            Save($"Screens/contest_publication_{hall}", publication.SnapshotScreen5());

            publication.Invoke(0x51AC);
            publication.Invoke(0x5AE9);
            publication.Invoke(0x4AF3);
            publication.Invoke(0x5389);
            publication.Invoke(0x5DD1);
            for (int column = 0; column < 5; column++)
            {
                publication.SetMemory(0xE21D, (byte)column);
                publication.SetMemory(0xE21F, (byte)Math.Max(0, column - 1));
                publication.Invoke(0x5D7D);
                Save($"Screens/contest_author_{hall}_{column}", publication.SnapshotScreen5());
            }
        }

        // One runner is shared by all six theme captures, and only E241 changes between them, so
        // each capture starts from the state the previous pyramid left.
        var themes = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        themes.BootContest();
        themes.Invoke(0x4A60);
        themes.Invoke(0x5888);
        for (int pyramid = 1; pyramid <= 6; pyramid++)
        {
            themes.SetMemory(0xE241, (byte)pyramid);
            themes.Invoke(0x59A9);
            Save($"Screens/contest_theme_{pyramid}", themes.SnapshotScreen5());
        }

        Save("Screens/contest_clear", CaptureCompletion(rom));
    }

    /// <summary>Runs a Contest stage through to its native completion screen.</summary>
    public static ScreenData CaptureCompletion(byte[] rom)
    {
        var machine = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        machine.BootContest();
        // Stage 1 of pyramid 1 is prepared, then E243 is raised from the 1 that Prepare wrote to
        // 3. The state bytes are forced to 9/0 before 48 frames run, and the capture counts only
        // if E200 stays 9, E201 becomes 1 and E204 reads 180.
        Prepare(machine, 1, 1);
        machine.SetMemory(0xE243, 3);
        machine.Invoke(0x434F);
        machine.Invoke(0x5679);
        machine.Invoke(0x4D99, null, 0x5C1A);
        machine.SetMemory(0xE200, 9);
        machine.SetMemory(0xE201, 0);
        machine.SetMemory(0xE257, 3); machine.SetMemory(0xE258, 0);
        machine.SetMemory(0xE259, 4);
        for (int i = 0; i < 48; i++) machine.Invoke(0x44BC);
        if (machine.Memory(0xE200) != 9 || machine.Memory(0xE201) != 1 || machine.Memory(0xE204) != 180)
            throw new InvalidDataException("The Contest cartridge did not reach its native completion screen.");
        return machine.SnapshotScreen5();
    }
}
