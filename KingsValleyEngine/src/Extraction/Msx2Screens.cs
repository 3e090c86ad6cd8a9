/*
 * Captures MSX2 screens by running cartridge routines on V9938 runners and saving screen-5
 * snapshots, cropped regions or decoded sprites. Four runners are booted from the same execution
 * image. The first steps the boot sequence to capture the logo, then draws the title, cursor,
 * start-select and arrow. The second captures the world map, the third the pyramid and intro
 * message, and the fourth the sound select, its cursor and the puzzle states. Every capture goes
 * through WriteScreen, which rejects blank images and encodes the rest with the V9938 palette
 * model.
 */
using KingsValley.Core.Screens;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// The real MSX2 boot and UI routines are executed on the V9938; the pixels are snapshotted
/// rather than recreated or substituted.
/// </summary>
public static class Msx2Screens
{
    public static void WriteSupported(byte[] rom, string directory, Action<string>? log = null,
        CancellationToken token = default)
    {
        var profile = RomExtractionProfiles.FindForRom(rom);
        if (profile?.GameId != "kings-valley-2" || profile.Variant != "msx2")
            throw new InvalidDataException("The MSX2 screen recipe requires the verified MSX2 cartridge.");
        var machine = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        machine.BootVerified();

        var konami = false;
        var title = false;
        // The logo is saved the first time the bytes at 57856 and 57857 read 0 and 3, and the loop
        // ends when they read 1 and 0; missing either state within 650 calls throws.
        for (var frame = 0; frame < 650; frame++)
        {
            token.ThrowIfCancellationRequested();
            machine.Invoke(18138);
            if (!konami && machine.Memory(57856) == 0 && machine.Memory(57857) == 3)
            {
                WriteScreen("Screens/konami", machine.SnapshotScreen5()); konami = true;
            }
            if (machine.Memory(57856) == 1 && machine.Memory(57857) == 0) { title = true; break; }
        }
        if (!konami || !title) throw new InvalidDataException("The MSX2 cartridge did not complete its title sequence.");

        machine.Invoke(19829, de: 14476, bc: 0);
        machine.Invoke(19829, de: 14492, bc: 0);
        WriteScreen("Screens/title", machine.SnapshotScreen5());
        machine.Invoke(19829, de: 14476, bc: 255);
        WriteScreen("Art/Native/title_cursor",CropScreen5(machine, 56, 140, 16, 8));
        machine.Invoke(26494);
        WriteScreen("Screens/start_select", machine.SnapshotScreen5());
        machine.SetMemory(57863, 0);
        machine.Invoke(26516);
        WriteScreen("Art/Native/arrow", CropSprites(machine, 1, 80, 81, 16, 16));

        // A fresh runner keeps the world map independent of the title and arrow calls made on the
        // first runner.
        var demo = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        demo.BootVerified(); demo.SetMemory(57921, 1); demo.Invoke(28548);
        WriteScreen("Screens/world_map", demo.SnapshotScreen5());

        var play = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        play.BootVerified();
        play.Invoke(23531);
        play.Invoke(26631);
        WriteScreen("Screens/pyramid", play.SnapshotScreen5());
        play.Invoke(26949);
        WriteScreen("Screens/intro_msg", play.SnapshotScreen5());

        var ui = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        ui.BootVerified(); ui.PrepareAndPaint(1, 1); ui.Invoke(23531);
        ui.Invoke(16821);
        ui.SetMemory(61200, 1);
        ui.SetMemory(61201, 0); ui.SetMemory(61202, 0);
        ui.Invoke(46388); WriteScreen("Screens/sound_select", ui.SnapshotScreen5());
        ui.Invoke(16821);
        ui.Invoke(46388);
        // These are the x and y bytes of the first attribute entry that CropSprites reads from
        // 59392, with y moved down one line to where the sprite is drawn.
        var cx = ui.Memory(59393); var cy = ui.Memory(59392) + 1;
        WriteScreen("Screens/sound_select_cursor", CropSprites(ui, 4, cx, cy, 16, 32));
        ui.Invoke(16821);
        ui.SetMemory(61200, 2);
        ui.SetMemory(61201, 0); ui.SetMemory(57868, 0);
        ui.Invoke(46388); WriteScreen("Screens/puzzle", ui.SnapshotScreen5());
        for (var i = 0; i < 25; i++)
        {
            token.ThrowIfCancellationRequested();
            // Each cell's x = 88 + 16 × column goes in the high byte of de and y = 48 + 16 × row
            // in the low byte; the second loop passes (i + 1) % 25 in b instead of 0.
            ui.Invoke(47084, b: 0, de: (ushort)(88 + (i % 5) * 16 << 8 | 48 + (i / 5) * 16));
        }
        WriteScreen("Screens/puzzle_bg", ui.SnapshotScreen5());
        for (var i = 0; i < 25; i++)
        {
            token.ThrowIfCancellationRequested();
            ui.Invoke(47084, b: (byte)((i + 1) % 25), de: (ushort)(88 + (i % 5) * 16 << 8 | 48 + (i / 5) * 16));
        }
        WriteScreen("Screens/puzzle_tiles", CropScreen5(ui, 88, 48, 80, 80));

        void WriteScreen(string relative, ScreenData image)
        {
            token.ThrowIfCancellationRequested();
            // Indices that are all 0 or 1, or no pixels at all, count as blank and end the
            // extraction.
            if (!image.Indices.Any(pixel => pixel >= 2))
                throw new InvalidDataException("Native MSX2 content was blank: " + relative);
            var path = Path.Combine(directory, relative + ".bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ScreenAssembler.Encode(
                image.Width, image.Height, image.Palette, image.Indices, image.HasAlpha,
                ScreenPaletteModel.V9938));
            log?.Invoke("MSX2 native screen: " + relative);
        }
    }

    /// <summary>
    /// Copies rows from the 256-wide snapshot and returns them without alpha but with the
    /// snapshot's palette.
    /// </summary>
    internal static ScreenData CropScreen5(Msx2VdpRunner machine, int x, int y, int width, int height)
    {
        var full = machine.SnapshotScreen5();
        var pixels = new byte[width * height];
        for (var row = 0; row < height; row++)
            Array.Copy(full.Indices, (y + row) * 256 + x, pixels, row * width, width);
        return new ScreenData(width, height, false, full.Palette, pixels);
    }

    /// <summary>
    /// Reads count four-byte attribute entries from 59392 and count 16-byte definitions from 53760,
    /// so a count of 4 gives 16 and 64 bytes; a second snapshot is taken only for its palette, and
    /// the result is marked as having alpha.
    /// </summary>
    internal static ScreenData CropSprites(Msx2VdpRunner machine, int count, int x, int y, int width, int height)
    {
        var attributes = Enumerable.Range(0, count * 4).Select(i => machine.Memory((ushort)(59392 + i))).ToArray();
        var definitions = Enumerable.Range(0, count * 16).Select(i => machine.Memory((ushort)(53760 + i))).ToArray();
        var pixels = Garmetix.MsxGraphics.Video.V9938Sprites.DecodeRegion(
            machine.Vram, machine.VdpRegisters, attributes, definitions, x, y, width, height, scanlineLimit: false);
        return new ScreenData(width, height, true, machine.SnapshotScreen5().Palette, pixels);
    }
}
