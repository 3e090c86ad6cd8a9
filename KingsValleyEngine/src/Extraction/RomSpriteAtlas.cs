using System.Text.Json;
using System.Text.Json.Nodes;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Video;
using KingsValley.Core.Extraction;
using KingsValley.Core.Screens;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Renders source-derived MSX1 sprite and font atlases from the original
/// cartridge. The entries intentionally use unique native identifiers so no
/// metadata can later promote an unverified region to canonical status.
/// </summary>
public static class RomSpriteAtlas
{
    /// <summary>Builds only sealed-ROM assets that have native recipes.</summary>
    public static void Build(byte[] rom, string extractedDirectory,
        Action<string>? log = null, bool force = false, int poseFrames = 7200,
        CancellationToken token = default)
    {
        RomExtractionProfile? profile = RomExtractionProfiles.FindForRom(rom);
        // A null profile also fails this test, because null never equals the game id.
        if (profile?.GameId != "kings-valley-2" ||
            profile.Variant != "msx1")
            throw new InvalidDataException(
                "The MSX1 atlas recipe requires the verified MSX1 cartridge.");
        token.ThrowIfCancellationRequested();
        MiniMsx machine = RomScreens.BootToGameplay(rom, token);
        List<RomDirectExtractor.DirectSprite> direct = [];
        machine.CallAddress(0x4192, 100_000);
        machine.CallAddress(0x9CA3, 100_000);

        // The sixteen attribute bytes are captured once, after the two calls above, and shared by
        // every pose. Moving this read before those calls changes every decoded pose.
        byte[] attributes = [.. Enumerable.Range(0, 16).Select(Attribute)];
        for (int pose = 0; pose < 7; pose++)
        {
            // Each pose has a two-byte pointer, so pose 3 reads its table pointer from 34013.
            int table = ReadPointer(34007 + pose * 2);
            int maximum = pose == 0 ? 10 : 14;
            for (int visible = 0; visible < maximum; visible++)
            {
                // Visible frames 10–13 reuse table entries 8–11. Pose 0 only has ten entries, so
                // its loop stops at 10.
                int source = visible < 10 ? visible : visible - 2;
                direct.Add(new RomDirectExtractor.DirectSprite(
                    $"vick_s{pose}_{visible:00}", 16, 32,
                    DecodePoseSprite(ReadPointer(table + source * 2), attributes)));
            }
        }
        for (int pose = 0; pose < 7; pose++)
        {
            direct.Add(new RomDirectExtractor.DirectSprite(
                $"vick_x_{pose:00}", 16, 32,
                DecodePoseSprite(ReadPointer(34185 + pose * 2), attributes)));
        }
        // Door-close frames are rendered by the ROM's own routine; the
        // VRAM and player state it touches are restored afterwards.
        byte[] savedVram = (byte[])machine.Vram.Clone();
        // Both bytes and the whole VRAM are restored after the door loop. The extractors below
        // receive this same machine and see the state from before the door frames.
        byte savedLook = machine.Memory(0xE284), savedX = machine.Memory(0xE282);
        machine.CallAddress(0x531F, 500_000);
        machine.Write(0xE284, 80);
        for (int frame = 0; frame < 8; frame++)
        {
            // This byte is rewritten every frame so each call starts from the same value.
            machine.Write(0xE282, 80);
            // Frames 0–7 give 0,0,1,1,2,2,3,3 here, and odd frames use 0x12 instead of 0x02.
            machine.Write(0xE258, (byte)(frame / 2));
            machine.Write(0xE259, (byte)(frame % 2 == 1 ? 0x12 : 0x02));
            machine.CallAddress(0x8CE4, 100_000);
            byte[] doorAttributes = [.. Enumerable.Range(0, 16)
                .Select(i => machine.Memory((ushort)(0xE800 + i)))];
            // The door frames are cut from a 16x32 region at (80,72), using the attribute bytes
            // the routine just left at 0xE800.
            byte[] plane = Tms9918.DecodeSpriteRegion(machine.Vram,
                machine.VdpRegisters, doorAttributes, 80, 72, 16, 32, false);
            direct.Add(new RomDirectExtractor.DirectSprite(
                $"vick_d_{frame:00}", 16, 32, Rgba(plane, true)));
        }
        Array.Copy(savedVram, machine.Vram, savedVram.Length);
        machine.Write(0xE284, savedLook);
        machine.Write(0xE282, savedX);

        for (int index = 0; index < 26; index++)
            direct.Add(new RomDirectExtractor.DirectSprite(
                "font_" + (char)('A' + index), 8, 8, Rgba(Glyph(225 + index), true)));
        for (int digit = 0; digit < 10; digit++)
            direct.Add(new RomDirectExtractor.DirectSprite(
                "digit_" + digit, 8, 8, Rgba(Glyph(208 + digit), true)));
        direct.Add(new RomDirectExtractor.DirectSprite("font_excl", 8, 8, Rgba(Glyph(219), true)));

        // Door states live inside the sixteen-frame opening sequence,
        // selected by the ROM's door frame table.
        int[] doorFrames = [.. Enumerable.Range(0, 16).Select(DoorSourceFrame)];
        byte[] cleanDoorSheet = new byte[1024];
        for (int i = 0; i < doorFrames.Length; i++)
        {
            byte[] pattern = Glyph(doorFrames[i]);
            direct.Add(new RomDirectExtractor.DirectSprite(
                $"door_clean_msx1_{i}", 8, 8, Rgba(pattern, false)));
            for (int row = 0; row < 8; row++)
                Array.Copy(pattern, row * 8,
                    cleanDoorSheet, (i / 4 * 8 + row) * 32 + i % 4 * 8, 8);
        }
        string roomsDirectory = Path.Combine(extractedDirectory, "Rooms");
        Directory.CreateDirectory(roomsDirectory);
        File.WriteAllBytes(Path.Combine(roomsDirectory, "door_clean.bin"),
            ScreenAssembler.Encode(32, 32, RomScreens.TmsPalette,
                cleanDoorSheet, false, ScreenPaletteModel.Tms9918));

        // Native renderer-entry screens are copied, never rotated from
        // another item's member. Their decoder runs in this same publish.
        string nativeDirectory = Path.Combine(extractedDirectory, "Art", "Native");
        // If the directory is absent, no native screens are added.
        if (Directory.Exists(nativeDirectory))
            foreach (string path in Directory.EnumerateFiles(
                nativeDirectory, "*.bin").OrderBy(p => p, StringComparer.Ordinal))
            {
                ScreenData screen = ScreenAssembler.DecodeFile(path);
                string name = Path.GetFileNameWithoutExtension(path);
                direct.Add(new RomDirectExtractor.DirectSprite(name, screen.Width,
                    screen.Height, Rgba(screen.Indices, screen.HasAlpha)));
                // Screens named with the prefix item_ are also registered without those five
                // characters. Both names refer to the same pixels.
                if (name.StartsWith("item_", StringComparison.Ordinal))
                    direct.Add(new RomDirectExtractor.DirectSprite(name[5..],
                        screen.Width, screen.Height,
                        Rgba(screen.Indices, screen.HasAlpha)));
            }
        // Enemy bodies are ordinary ROM bitmaps plus one attribute
        // table per descriptor. No part is copied from another entry.
        string artDirectory = Path.Combine(extractedDirectory, "Art");
        Directory.CreateDirectory(artDirectory);
        direct.AddRange(Msx1EnemySprites.Extract(rom, machine, token));
        direct.AddRange(Msx1ProjectileSprites.Extract(rom, machine, token));
        direct.AddRange(Msx1ObjectSprites.Extract(rom, machine, token));
        // Packing runs only after every region has been added. The intro screen below reads from
        // the same list.
        RomDirectExtractor.PackSprites(direct, artDirectory, "kv2", log);
        RomDirectExtractor.BuildIntroVickScreen(direct,
            Path.Combine(extractedDirectory, "Screens"), RomScreens.TmsPalette,
            ScreenPaletteModel.Tms9918);
        // The verified final-intro movement table, native cell strides,
        // camera pan and five intro music entry points.
        Msx1IntroAnimation.Write(rom, extractedDirectory, log, token);
        log?.Invoke($"MSX1 atlas: {direct.Count} source-derived regions. " +
            "Remaining object families require native recipes; no substitutes were generated.");

        int ReadPointer(int address)
        {
            int offset = MapAddress(address);
            // Pointers are stored little-endian, so the low byte comes first.
            return rom[offset] | rom[offset + 1] << 8;
        }

        byte Attribute(int i) => machine.Memory((ushort)(0xE800 + i));

        byte[] DecodePoseSprite(int pointer, byte[] attributes)
        {
            token.ThrowIfCancellationRequested();
            // 128 bytes is four 32-byte 16x16 sprite patterns.
            byte[] body = KonamiRle.Decode(rom, MapAddress(pointer), 128);
            byte[] boot = new byte[16 * 1024];
            // The register set is cloned so the machine's own VDP state is left unchanged for the
            // later extractors.
            byte[] registers = (byte[])machine.VdpRegisters.Clone();
            // Bit 1 of VDP register 1 selects 16x16 sprites. The magnification bit stays clear.
            registers[1] = 0x02;
            // Patterns at $1800 and attributes at $3B00; use those
            // explicit addresses instead of any default mode-2 table.
            registers[5] = (byte)(0x3B00 >> 7);
            // Register 6 holds the pattern base divided by 2048, here 3.
            registers[6] = (byte)(0x1800 >> 11);
            body.CopyTo(boot, 0x1800);
            attributes.CopyTo(boot, 0x3B00);
            // Offset 0x10 is just past four 4-byte attribute entries, so the decoder sees exactly
            // the sixteen copied bytes.
            boot[0x3B10] = 0xD0;                       // sprite list terminator
            byte[] sprites = Tms9918.DecodeSprites(boot, registers, false);
            // Build the 16x32 plane from the live 16x16 SAT rows, not
            // from unrelated SAT entries at their source offsets.
            int sx = attributes[1];
            int topY = machine.Memory(0xE282) - 8;
            byte[] plane = new byte[16 * 32];
            for (int row = 0; row < 32; row++)
                for (int column = 0; column < 16; column++)
                {
                    int x = sx + column, y = topY + row;
                    // Pixels that fall outside the 256x192 screen stay index 0 and become
                    // transparent.
                    if (x >= 0 && x < 256 && y >= 0 && y < 192)
                        plane[row * 16 + column] = sprites[y * 256 + x];
                }
            return Rgba(plane, true);
        }

        byte[] Glyph(int code)
        {
            byte[] screen = (byte[])machine.Vram.Clone();
            // The name-table base is bits 0–3 of register 2 times 1024. Placing the code in the
            // first cell makes the glyph appear in the top-left 8x8 of the render. The VRAM is
            // cloned so the machine is not modified.
            screen[(machine.VdpRegisters[2] & 0x0F) << 10] = (byte)code;
            byte[] rendered = Tms9918.DecodeScreen2(screen, machine.VdpRegisters, false);
            byte[] glyph = new byte[64];
            for (int row = 0; row < 8; row++)
                Array.Copy(rendered, row * 256, glyph, row * 8, 8);
            return glyph;
        }

        int DoorSourceFrame(int index) => rom[0x5059 + index];
    }
    /// <summary>
    /// Converts a CPU address in the 0x8000 window to a file offset in the cartridge image. For
    /// example, 0x84D7 (34007) maps to 0x1C4D7.
    /// </summary>
    internal static int MapAddress(int address) => 0x1C000 + address - 0x8000;
    internal static byte[] Rgba(byte[] indices, bool alpha)
    {
        byte[] rgba = new byte[indices.Length * 4];
        for (int i = 0; i < indices.Length; i++)
        {
            (byte r, byte g, byte b) = Tms9918.Palette[indices[i]];
            rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b;
            // Only index 0 becomes transparent, and only when the caller asks for alpha.
            rgba[i * 4 + 3] = alpha && indices[i] == 0 ? (byte)0 : (byte)255;
        }
        return rgba;
    }
}

/// <summary>Builds the authoritative generated stage files from the verified MSX1 cartridge.</summary>
public static class RomStageJson
{
    /// <summary>Builds one generated MSX1 stage JSON document.</summary>
    public static string Build(byte[] rom, int stage)
    {
        // Each call boots a fresh machine for this one stage. WriteAll instead reuses one machine
        // across all stages.
        RomLevels levels = new(rom);
        RomStage runtime = RomStageState.Read(rom, stage);
        return Build(levels, runtime, stage);
    }

    /// <summary>Builds the generated document from one loaded level.</summary>
    public static string Build(RomLevels levels, RomStage state, int stage)
    {
        return Build(levels.Read(stage), state, stage);
    }

    /// <summary>Builds the generated document from an already-read level.</summary>
    public static string Build(RomLevel tables, RomStage state, int stage)
    {
        // Backgrounds are named from the stage and room, so stage 3 room 2 gives s03_r2.png.
        JsonArray rooms = new();
        foreach (RomRoom room in tables.Rooms)
        {
            JsonArray rows = new();
            foreach (string row in room.Rows)
            {
                rows.Add(row);
            }

            rooms.Add(new JsonObject
            {
                ["index"] = room.Index,
                ["rows"] = rows,
                ["background"] = $"s{stage:00}_r{room.Index}.png"
            });
        }
        JsonArray roomGrid = new();
        foreach (int[] row in tables.RoomGrid)
        {
            JsonArray numbers = new();
            foreach (int value in row)
            {
                numbers.Add(value);
            }

            roomGrid.Add(numbers);
        }

        JsonArray ladders = new();
        foreach (RomLadder ladder in tables.Ladders)
        {
            ladders.Add(Ladder(ladder));
        }

        JsonArray goldenLadders = new();
        foreach (RomLadder ladder in tables.GoldenLadders)
        {
            goldenLadders.Add(Ladder(ladder));
        }

        JsonArray items = new();
        foreach (RomItem item in tables.Items)
        {
            items.Add(new JsonObject
            {
                ["type"] = item.Type,
                ["room"] = item.Room,
                ["y"] = item.Y,
                ["x"] = item.X
            });
        }

        JsonArray soulStones = new();
        foreach (StagePoint point in state.SoulStones)
        {
            soulStones.Add(Point(point));
        }

        JsonArray coffins = new();
        foreach (StageCoffin coffin in state.Coffins)
        {
            coffins.Add(new JsonObject
            {
                ["type"] = coffin.Type, ["room"] = coffin.Room,
                ["y"] = coffin.Y, ["x"] = coffin.X
            });
        }
        JsonArray mechanisms = new();
        foreach (StageMechanism mechanism in state.Mechanisms)
        {
            mechanisms.Add(new JsonObject
            {
                ["type"] = mechanism.Type, ["y"] = mechanism.Y,
                ["x"] = mechanism.X, ["room"] = mechanism.Room,
                ["raw"] = mechanism.Raw
            });
        }
        JsonObject root = new()
        {
            ["stage"] = stage,
            ["pyramid"] = tables.Pyramid,
            ["roomGrid"] = roomGrid,
            ["rooms"] = rooms,
            ["ladders"] = ladders,
            ["goldenLadders"] = goldenLadders,
            ["items"] = items,
            ["soulStones"] = soulStones,
            ["exitDoor"] = new JsonObject
            {
                ["room"] = state.ExitDoor.Room, ["y"] = state.ExitDoor.Y,
                ["x"] = state.ExitDoor.X, ["w"] = state.ExitDoor.Width,
                ["h"] = state.ExitDoor.Height
            },
            ["coffins"] = coffins,
            ["mechanisms"] = mechanisms,
            ["playerStart"] = Point(state.PlayerStart),
            ["music"] = tables.Music
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Writes all requested stage files atomically.</summary>
    public static void WriteAll(byte[] rom, string directory,
        Action<int, int>? progress = null, int maxStages = 60)
    {
        // Values outside 1–60 are clamped. Zero or a negative value still writes stage 1.
        int count = Math.Clamp(maxStages, 1, 60);
        RomLevels levels = new(rom); MiniMsx machine = CartridgeMachines.Create(rom);
        machine.Boot(2_000_000);
        ushort loader = RomStageState.ResolveStageLoader(rom);
        // Extract into a stable sibling staging directory, then move
        // only the complete generated set into place. A failed dump
        // cannot leave an out-of-order or partial JSON asset tree.
        string staging = directory + ".tmp";
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        for (int stage = 1; stage <= count; stage++)
        {
            // One machine is reused for every stage. Read clears the record areas first, so no
            // stage inherits records from the previous one.
            RomStage state = RomStageState.Read(machine, loader, stage);
            string document = Build(levels, state, stage);
            File.WriteAllText(Path.Combine(staging, $"stage{stage:00}.json"), document);
            progress?.Invoke(stage, count);
        }
        // The existing directory is removed only after every stage has been written. An exception
        // earlier leaves it untouched and leaves the staging directory behind.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.Move(staging, directory);
    }

    private static JsonObject Ladder(RomLadder ladder)
    {
        return new JsonObject
        {
            ["room"] = ladder.Room,
            ["col"] = ladder.Column,
            ["row"] = ladder.Row,
            ["length"] = ladder.Length
        };
    }

    private static JsonObject Point(StagePoint point)
    {
        return new JsonObject { ["room"] = point.Room, ["y"] = point.Y, ["x"] = point.X };
    }
}

/// <summary>
/// Reads per-stage runtime decisions that the source writes to RAM during stage
/// loading. Level cells and ladders remain owned by the data loader; this state is
/// the ROM's current screen layout and placement cursor.
/// </summary>
public sealed class RomStageState
{
    private const ushort StageLoader = 0x5AAB;
    private const int StageVariable = 0xE242, PyramidVariable = 0xE241, RoomVariable = 0xE243;

    /// <summary>Finds the verified MSX1 stage loader by its source byte signature.</summary>
    public static ushort ResolveStageLoader(byte[] rom)
    {
        const byte Msx1LdHlTokenC000 = 0x21, Msx1LdHlTokenCee2 = 0xC0, Msx1SubByte = 0xE2;
        const byte Msx1LdDeTokenCee2 = 0x11, Msx1LdDeTokenCe11 = 0xC1;
        // The end bound keeps i+5 inside the image, and only the first 0x2000 bytes are searched.
        // An image shorter than six bytes skips the loop and gets the fixed address.
        for (int i = 0, end = Math.Min(rom.Length - 6, 0x2000); i <= end; i++)
        {
            if (rom[i] == Msx1LdHlTokenC000 && rom[i + 1] == Msx1LdHlTokenCee2 && rom[i + 2] == Msx1SubByte &&
                rom[i + 3] == Msx1LdDeTokenCee2 && rom[i + 4] == Msx1LdDeTokenCe11 && rom[i + 5] == Msx1SubByte)
            {
                // The offset is returned as a CPU address, with the cartridge mapped at 0x4000.
                return (ushort)(i + 0x4000);
            }
        }
        return StageLoader;
    }

    /// <summary>
    /// Loads the source-verified music bank by calling the ROM's theme
    /// selector, which preserves the saved stage/playback context.
    /// </summary>
    public static void LoadMsx1Theme(MiniMsx machine, byte[] rom)
    {
        const int CallN = 0x4000, CallnOpcode = 0xCD;
        // The CPU address is turned back into a ROM offset. Then 9 bytes are stepped back over
        // three 3-byte CALL instructions.
        int loader = ResolveStageLoader(rom) - CallN - 9;
        // The theme selector is the first of three CALLs that precede
        // the stage loader.
        if (loader < 0 || rom[loader] != CallnOpcode || rom[loader + 3] != CallnOpcode || rom[loader + 6] != CallnOpcode)
        {
            throw new InvalidDataException("The MSX1 theme loader prefix is not recognized.");
        }
        // The CALL operand is little-endian, taken from the two bytes after the first opcode.
        machine.CallAddress((ushort)(rom[loader + 1] | rom[loader + 2] << 8), 2_000_000);
    }

    /// <summary>
    /// Runs the native stage loader and reads the resulting screen rectangles and
    /// player-placement cursor from memory. No coordinates are substituted from a
    /// playfield or another stage.
    /// </summary>
    public static RomStage Read(byte[] rom, int stage)
    {
        ArgumentNullException.ThrowIfNull(rom);
        if (stage is < 1 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }

        // Each stage start uses a fresh cartridge state. The game stores the
        // current screen/stage selectors in RAM, so the shared extraction host
        // must be able to switch between two different stage descriptors without
        // reusing leftover mechanism records or placement state.
        MiniMsx machine = CartridgeMachines.Create(rom);
        machine.Boot(2_000_000);
        ushort loader = ResolveStageLoader(rom);
        return Read(machine, loader, stage);
    }

    /// <summary>Runs the stage loader on an already booted machine and reads the resulting state.</summary>
    public static RomStage Read(MiniMsx machine, ushort stageLoader, int stage)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (stage is < 1 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }
        // This clears the coffin and exit-door bytes that Dump reads. Otherwise records from an
        // earlier stage on a shared machine would be reported again.
        for (int address = 0xE2C0; address < 0xE300; address++)
        {
            machine.Write((ushort)address, 0);
        }
        // This clears the mechanism and stone tables for the same reason.
        for (int address = 0xE600; address < 0xE780; address++)
        {
            machine.Write((ushort)address, 0);
        }

        machine.Write(StageVariable, (byte)stage);

        // Ten stages per pyramid: stages 1–10 give 1, 11 gives 2, and 60 gives 6.
        machine.Write(PyramidVariable, (byte)((stage - 1) / 10 + 1));
        machine.Write(RoomVariable, 1);
        machine.CallAddress(stageLoader, 500_000);

        return Dump(machine, stage);
    }

    internal static RomStage Dump(MiniMsx machine, int stage)
    {
        byte At(int address) => machine.Memory((ushort)address);

        List<StagePoint> stones = [];
        // These are sixteen 8-byte slots. A zero first byte marks an empty slot, and empty slots
        // are skipped rather than ending the scan.
        for (int address = 0xE700; address < 0xE780; address += 8)
        {
            if (At(address) != 0)
            {
                stones.Add(new StagePoint(At(address + 1), At(address + 2), At(address + 3)));
            }
        }

        // Ladder cells are dynamically interleaved with bombs, guardian
        // motion state and castle-door presentation data in a fixed
        // mechanism table. Those extra bytes vary across successful
        // source runs, so each 16-byte record is decoded here rather
        // than keeping noisy fields in the generated stage JSON.
        List<StageMechanism> mechanisms = [];
        // These are sixteen 16-byte records. Only the first ten bytes go into the raw text, as 20
        // hex characters.
        for (int address = 0xE600; address < 0xE700; address += 16)
        {
            if (At(address) != 0)
            {
                static string HexRecord(MiniMsx machine, int address)
                {
                    string raw = string.Empty;
                    for (int i = 0; i < 10; i++) raw += machine.Memory((ushort)(address + i)).ToString("X2");
                    return raw;
                }
                mechanisms.Add(new StageMechanism(At(address), At(address + 2),
                    At(address + 3), At(address + 4), HexRecord(machine, address)));
            }
        }
        List<StageCoffin> coffins = [];
        // Coffins are 5-byte records. The first zero type byte ends the list.
        for (int address = 0xE2C0; address < 0xE2F0; address += 5)
        {
            if (At(address) == 0)
            {
                break;
            }
            // Only the low nibble of the first two bytes is kept.
            coffins.Add(new StageCoffin((byte)(At(address) & 0x0F), (byte)(At(address + 1) & 0x0F),
                At(address + 2), At(address + 3), At(address + 4)));
        }
        StageDoor exit = new(At(0xE2F3), At(0xE2F1), At(0xE2F2), At(0xE2F4), At(0xE2F5));
        // A room byte of 0 is reported as room 1.
        int playerStartRoom = At(RoomVariable) != 0 ? At(RoomVariable) : 1;
        StagePoint start = new(playerStartRoom, At(0xE282), At(0xE284));
        // A start of (0,0) is treated as a failed loader run instead of a real position.
        if (start.X == 0 && start.Y == 0)
        {
            throw new InvalidOperationException(
                "Stage " + stage + " extraction produced invalid player position (0,0). " +
                "Stage extraction requires the MSX1 RC-760 cartridge.");
        }
        return new RomStage(stage, stones, mechanisms, coffins, exit, start);
    }
}

/// <summary>A source stage placement expressed in its original room and tile coordinates.</summary>
public readonly record struct StagePoint(int Room, int Y, int X);
