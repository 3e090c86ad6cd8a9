/*
 * Drives an emulated MSX1 cartridge through fixed ROM entry points and memory writes, then decodes
 * the TMS9918 screen-2 image or sprite data and writes each capture as an encoded file under the
 * destination. One machine booted to gameplay gives the title cursor, start-select, arrow and
 * world map captures. A second fresh boot gives the intro message, sound select, puzzle and puzzle
 * tiles. A separately created machine is stepped call by call until three memory bytes match, and
 * only then is the logo captured.
 */
using KingsValley.Core.Screens;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

public static class Msx1SupplementalScreens
{
    public static void Write(byte[] rom, string destination, Action<string>? log = null,
        CancellationToken token = default)
    {
        var profile = RomExtractionProfiles.FindForRom(rom);
        // A null profile makes the first comparison true, so the throw happens before
        // profile.Variant is read.
        if (profile?.GameId != "kings-valley-2" || profile.Variant != "msx1")
            throw new InvalidDataException("The supplemental screen recipe requires the verified MSX1 cartridge.");
        var machine = RomScreens.BootToGameplay(rom, token);
        machine.CallAddress(0x4192, 50000);
        machine.CallAddress(0x5D84, 2000000);
        machine.CallAddress(0x5DA1, 2000000);
        machine.Write(0xE222, 0x00);
        machine.CallRoutine(0x4D62, 0, 0, 0, 0x00FF, 200000);
        // Copies a 16x8 block at (56,136) out of the screen decoded after the preceding calls and
        // the zero written to 0xE222.
        Write("Art/Native/title_cursor", 16, 8, CropScreen2(machine, 56, 136, 16, 8), alpha: false);
        machine.CallAddress(0x6588, 500000);
        WriteScreen(machine, "start_select");
        machine.CallRoutine(0x65CF, 0, 0xE24B, 0, 0, 200000);
        // Four bytes from 0xE800, the size of one TMS9918 sprite attribute entry, are the
        // attribute data for a 16x16 region at (80,81).
        var primary = Enumerable.Range(0, 4).Select(i => machine.Memory((ushort)(0xE800 + i))).ToArray();
        Write("Art/Native/arrow", 16, 16,
            Tms9918.DecodeSpriteRegion(machine.Vram, machine.VdpRegisters, primary, 80, 81, 16, 16, false),
            alpha: true);
        machine.Write(0xE241, 0x01);
        machine.CallAddress(0x6DEE, 2000000);
        WriteScreen(machine, "world_map");

        // Booting again drops all memory and VRAM changes made by the calls above, so the
        // following captures start from a fresh gameplay state.
        machine = RomScreens.BootToGameplay(rom, token);
        machine.CallAddress(0x6611, 2000000);
        machine.CallAddress(0x6752, 2000000);
        WriteScreen(machine, "intro_msg");

        machine.CallAddress(0x41BD, 50000);
        machine.Write(0xEF10, 0x01);
        machine.Write(0xEF11, 0x00);
        machine.Write(0xEF12, 0x00);
        machine.Write(0xE20C, 0x00);
        machine.CallAddress(0xB530, 2000000);
        WriteScreen(machine, "sound_select");
        machine.CallAddress(0x41BD, 50000);
        machine.CallAddress(0xB530, 500000);
        // 24 bytes cover six four-byte attribute entries; byte 1 of the first is used as x and
        // byte 0 plus one as y, following TMS9918 attribute order where a sprite shows one line
        // below its stored Y.
        var cursorTable = Enumerable.Range(0, 24).Select(i => machine.Memory((ushort)(0xE800 + i))).ToArray();
        Write("Screens/sound_select_cursor", 16, 32,
            Tms9918.DecodeSpriteRegion(machine.Vram, machine.VdpRegisters, cursorTable,
                cursorTable[1], cursorTable[0] + 1, 16, 32, false),
            alpha: true);
        machine.CallAddress(0x41BD, 50000);
        machine.Write(0xEF10, 0x02);
        machine.Write(0xEF11, 0x00);
        machine.Write(0xE20C, 0x00);
        machine.CallAddress(0xB530, 2000000);
        WriteScreen(machine, "puzzle");
        // Each pass packs one cell of a five-by-five grid into a word, x high and y low; for i =
        // 7, x = 88 + 2*16 = 120 and y = 48 + 16 = 64, giving 0x7840, inside the 80x80 area at
        // (88,48) cropped below.
        for (var i = 0; i < 25; i++)
        {
            token.ThrowIfCancellationRequested();
            machine.CallRoutine(0xB7E8, 0, 0,
                (ushort)((88 + (i % 5) * 16 << 8) | (48 + (i / 5) * 16)), 0, 200000);
        }
        WriteScreen(machine, "puzzle_bg");
        for (var i = 0; i < 25; i++)
        {
            token.ThrowIfCancellationRequested();
            // Cell i gets (i + 1) % 25, so cells 0 to 23 get 1 to 24 and the last cell gets 0.
            machine.CallRoutine(0xB7E8, (byte)((i + 1) % 25), 0,
                (ushort)((88 + (i % 5) * 16 << 8) | (48 + (i / 5) * 16)), 0, 200000);
        }
        Write("Screens/puzzle_tiles", 80, 80, CropScreen2(machine, 88, 48, 80, 80), alpha: false);

        // The MSX1 logo is a paced sequence in the ROM. Snapshot only once the game's own
        // completion state is reached.
        var logoMachine = CartridgeMachines.Create(rom);
        logoMachine.SetBiosByte(0x002B, 0x00);
        if (!logoMachine.Boot(2000000))
            throw new InvalidDataException("The MSX1 logo machine did not boot.");
        var completedLogo = false;
        // The logo is written after the first call that leaves the three bytes matching; if 650
        // calls pass without a match, the check below throws.
        for (var frame = 0; frame < 650; frame++)
        {
            token.ThrowIfCancellationRequested();
            logoMachine.CallAddress(0x46DB, 200000);
            if (logoMachine.Memory(0xE200) == 0 &&
                logoMachine.Memory(0xE201) == 0x03 && logoMachine.Memory(0xE20F) == 0x06)
            {
                WriteScreen(logoMachine, "konami");
                completedLogo = true;
                break;
            }
        }
        if (!completedLogo)
            throw new InvalidDataException("The MSX1 cartridge did not complete its native Konami logo reveal.");

        void Write(string relative, int width, int height, byte[] pixels, bool alpha = false)
        {
            token.ThrowIfCancellationRequested();
            // Indices that are all 0 or 1, or an empty array, count as blank and stop the whole
            // extraction.
            if (!pixels.Any(pixel => pixel >= 2))
                throw new InvalidDataException("The native screen recipe produced blank content: " + relative);
            var path = Path.Combine(destination, relative + ".bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ScreenAssembler.Encode(
                width, height, RomScreens.TmsPalette, pixels, alpha,
                ScreenPaletteModel.Tms9918));
            log?.Invoke("MSX1 native screen: " + relative);
        }

        void WriteScreen(MiniMsx source, string name)
        {
            Write("Screens/" + name, 256, 192,
                Tms9918.DecodeScreen2(source.Vram, source.VdpRegisters, true), alpha: false);
        }
    }

    /// <summary>
    /// Rows are indexed 256 pixels wide, so a crop at (56,136) starts at 136*256 + 56 = 34872.
    /// </summary>
    internal static byte[] CropScreen2(MiniMsx machine, int x, int y, int width, int height)
    {
        var full = Tms9918.DecodeScreen2(machine.Vram, machine.VdpRegisters, resolveBackdrop: true);
        var result = new byte[width * height];
        for (var row = 0; row < height; row++)
            Array.Copy(full, (y + row) * 256 + x, result, row * width, width);
        return result;
    }
}
