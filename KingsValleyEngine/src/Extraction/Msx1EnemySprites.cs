/*
 * Produces 16 by 16 RGBA enemy sprites by running the native enemy routines on an MSX1 machine
 * that is already booted. For each of four types and 26 frames it clears a 256-byte block at
 * 0xE500 and seeds it, then runs two routines. It checks the four attribute bytes written at
 * 0xE840 against values taken from the ROM and decodes the sprite at (64,64) against a VRAM
 * snapshot. As an iterator it runs nothing, not even the video mode check, until it is enumerated,
 * and each item advances the shared machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Executes the native MSX1 enemy actor for each ROM type and animation frame
/// and decodes the resulting sprite attributes against a pattern snapshot.
/// </summary>
internal static class Msx1EnemySprites
{
    public static IEnumerable<RomDirectExtractor.DirectSprite> Extract(byte[] rom,
        MiniMsx machine, CancellationToken token)
    {
        if (machine.Memory(0xF0F4) != 0)
            throw new InvalidDataException("The enemy recipe requires native MSX1 video mode.");
        // This copy is taken once, before any routine runs, so every frame decodes its patterns
        // from the same VRAM state.
        var patterns = (byte[])machine.Vram.Clone();
        for (var type = 1; type <= 4; type++)
        {
            for (var frame = 0; frame < 26; frame++)
            {
                token.ThrowIfCancellationRequested();
                for (var i = 0; i < 256; i++)
                    machine.Write((ushort)(0xE500 + i), 0);
                var cadence = rom[0x10A83 + type - 0xA000];
                machine.Write(0xE500, (byte)type);
                machine.Write(0xE503, 64);
                machine.Write(0xE505, 64);
                machine.Write(0xE510, machine.Memory(0xE243));
                machine.Write(0xE511, (byte)frame);
                machine.Write(0xE51E, cadence);
                machine.CallAddress(0x4192, 100000);
                machine.CallAddress(0x646E, 100000);
                var actorAttributes = new byte[4];
                for (var i = 0; i < 4; i++)
                    actorAttributes[i] = machine.Memory((ushort)(0xE840 + i));
                var direction = rom[0x25ECF + frame - 0xA000];
                // A Y of 63 lines up with the X of 64 because TMS9918 sprites appear one line
                // below their stored Y. The last two bytes must echo the ROM direction for this
                // frame and the cadence written at 0xE51E.
                var expected = new byte[] { 63, 64, direction, cadence };
                if (!actorAttributes.AsSpan().SequenceEqual(expected))
                    throw new InvalidDataException("The native MSX1 enemy attribute table did not match its ROM recipe.");
                var pixels = Tms9918.DecodeSpriteRegion(patterns, machine.VdpRegisters, actorAttributes, 64, 64, 16, 16);
                var bytes = new byte[16 * 16 * 4];
                var visible = 0;
                for (var y = 0; y < 16; y++)
                    for (var x = 0; x < 16; x++)
                    {
                        var color = pixels[y * 16 + x];
                        var rgb = Tms9918.Palette[color];
                        var o = (y * 16 + x) * 4;
                        bytes[o] = rgb.R;
                        bytes[o + 1] = rgb.G;
                        bytes[o + 2] = rgb.B;
                        // Colour 0 keeps alpha 0 and stays transparent; only the other colours
                        // count towards visible.
                        if (color != 0) { bytes[o + 3] = 255; visible++; }
                    }
                if (visible == 0)
                    throw new InvalidDataException($"Native MSX1 enemy frame {frame} has no visible pattern pixels.");
                // Type 3, frame 7 is named enemy_t3_07; 4 types times 26 frames give 104 sprites.
                yield return new RomDirectExtractor.DirectSprite($"enemy_t{type}_{frame:00}", 16, 16, bytes);
            }
        }
    }
}
