/*
 * Produces opaque RGBA sprites for room objects by having the native MSX1 routines draw them on a
 * machine that is already booted. For each of six themes it loads the theme's first stage, room 1.
 * It then draws doors, a movable block, single cells, coffins and crumble cells, and after each
 * draw RenderScreen2Region crops the screen at pixel (64,64). Door and coffin draws are checked
 * cell by cell against ROM name bytes before they are rendered. As an iterator, it runs the video
 * mode check and all drawing only while the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Renders the original MSX1 object pieces after the original room loader
/// writes their pattern names.
/// </summary>
internal static class Msx1ObjectSprites
{
    public static IEnumerable<RomDirectExtractor.DirectSprite> Extract(byte[] rom,
        MiniMsx machine, CancellationToken token)
    {
        if (machine.Memory(0xF0F4) != 0)
            throw new InvalidDataException("The object recipe requires native MSX1 video mode.");
        for (var theme = 1; theme <= 6; theme++)
        {
            token.ThrowIfCancellationRequested();
            machine.Write(0xE241, (byte)theme);
            machine.Write(0xE242, (byte)(1 + (theme - 1) * 10));
            machine.Write(0xE243, 1);
            RomStageState.LoadMsx1Theme(machine, rom);
            machine.CallAddress(RomStageState.ResolveStageLoader(rom), 2000000);
            machine.CallAddress(0x4192, 100000);

            for (var frame = 0; frame < 3; frame++)
            {
                machine.Write(0xE2F1, 64);
                machine.Write(0xE2F2, 64);
                machine.Write(0xE2F3, machine.Memory(0xE243));
                machine.Write(0xE2F5, 0);
                machine.Write(0xE2F6, (byte)frame);
                machine.CallAddress(0x8C14, 100000);
                var name = (machine.VdpRegisters[2] & 0xF) << 10;
                // Each door frame takes 16 ROM bytes, four rows of four. For frame 1 at y 2, x 3,
                // the read is rom[0xD059 + 16 + 11 - 0x8000] = rom[0x5074].
                for (var y = 0; y < 4; y++) for (var x = 0; x < 4; x++)
                    if (machine.Vram[name + (8 + y) * 32 + 8 + x] != rom[0xD059 + frame * 16 + y * 4 + x - 0x8000])
                        throw new InvalidDataException("The native MSX1 exit-door name table did not match its ROM recipe.");
                yield return new RomDirectExtractor.DirectSprite($"door_f{frame}_p{theme}", 32, 32, RenderScreen2Region(machine, 32, 32));
            }

            machine.CallRoutine(0x53D6, 0, 0x9089, 0x4040, 0x0202, 100000);
            yield return new RomDirectExtractor.DirectSprite($"movable_block_p{theme}", 16, 16, RenderScreen2Region(machine, 16, 16));

            // The cell indices are the ROM bytes at the offsets given here.
            foreach (var (name, cell) in new[] {
                ("door_stud", rom[0x4C72]), ("ladder", rom[0x05EF]),
                ("ladder_alt", rom[0x05F3]), ("soft", rom[0x0573]), ("wall", rom[0x0577]) })
            {
                machine.CallRoutine(0x53EF, (byte)cell, 0, 0x4040, 0, 100000);
                var pixels = RenderScreen2Region(machine, 8, 8);
                // soft and wall yield the same pixel array four times, under the suffixes _0 to
                // _3.
                if (name == "soft" || name == "wall")
                {
                    for (var variant = 0; variant < 4; variant++)
                        yield return new RomDirectExtractor.DirectSprite($"{name}_p{theme}_{variant}", 8, 8, pixels);
                }
                else
                {
                    yield return new RomDirectExtractor.DirectSprite($"{name}_p{theme}", 8, 8, pixels);
                }
            }

            foreach (var (name, cell) in new[] { ("coffin", 0x90C5), ("coffin_ajar", 0x90CB), ("coffin_open", 0x90D1) })
            {
                token.ThrowIfCancellationRequested();
                machine.CallRoutine(0x53D6, 0, (ushort)cell, 0x4040, 0x0302, 100000);
                var base2 = (machine.VdpRegisters[2] & 0xF) << 10;
                // Coffins check three rows of two names, starting at the ROM offset cell - 0x4000;
                // coffin reads from 0x50C5.
                for (var y = 0; y < 3; y++) for (var x = 0; x < 2; x++)
                    if (machine.Vram[base2 + (8 + y) * 32 + 8 + x] != rom[0x4000 + cell + y * 2 + x - 0x8000])
                        throw new InvalidDataException("The native MSX1 coffin name table did not match its ROM recipe.");
                yield return new RomDirectExtractor.DirectSprite($"{name}_p{theme}", 16, 24, RenderScreen2Region(machine, 16, 24));
            }

            // Parts 6 to 23 give 18 crumble sprites. Adding 3 doors, 1 block, 11 single-cell
            // sprites and 3 coffins, each theme yields 36, or 216 over six themes.
            for (var part = 6; part < 24; part++)
            {
                token.ThrowIfCancellationRequested();
                machine.CallRoutine(0x53EF, (byte)part, 0, 0x4040, 0, 100000);
                yield return new RomDirectExtractor.DirectSprite($"crumble_{part}_p{theme}", 8, 8, RenderScreen2Region(machine, 8, 8));
            }
        }
    }

    private static byte[] RenderScreen2Region(MiniMsx machine, int width, int height)
    {
        // The whole Screen 2 is decoded on every call, so the crop reflects the latest draw; every
        // pixel gets alpha 255, colour 0 included.
        var pixels = Tms9918.DecodeScreen2(machine.Vram, machine.VdpRegisters);
        var bytes = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var index = pixels[(64 + y) * 256 + 64 + x];
                var rgb = Tms9918.Palette[index];
                var o = (y * width + x) * 4;
                bytes[o] = rgb.R; bytes[o + 1] = rgb.G; bytes[o + 2] = rgb.B; bytes[o + 3] = 255;
            }
        return bytes;
    }
}
