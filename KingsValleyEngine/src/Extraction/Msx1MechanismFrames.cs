/*
 * Captures mechanism frames by running the native mechanism routine on an emulated MSX1 for six
 * pyramids and writes them as packed 4bpp files under Rooms. Each pyramid loads its first stage,
 * room 1. For every part and frame the code clears and seeds 256 bytes at 0xE600 and runs two
 * routines. It then checks the name cells at (8,8) against ROM bytes, crops the pixels at (64,64)
 * and packs them. Frames are keyed by file name, and each later pyramid must reproduce an earlier
 * one byte for byte. Files are written only after all six pyramids pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Renders each original mechanism frame through the native MSX1 loader for all
/// six pyramids and stores the frames as packed 4bpp cells.
/// </summary>
public static class Msx1MechanismFrames
{
    public static void Write(byte[] rom, string destination, Action<string> log = null,
        CancellationToken token = default)
    {
        var profile = RomExtractionProfiles.FindForRom(rom);
        if (profile?.GameId != "kings-valley-2" || profile.Variant != "msx1")
            throw new InvalidDataException("The MSX1 mechanism recipe requires the verified MSX1 cartridge.");
        token.ThrowIfCancellationRequested();
        var machine = RomScreens.BootToGameplay(rom, token);
        var frames = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Render and equality-check all six pyramids rather than trusting the first.
        for (var pyramid = 1; pyramid <= 6; pyramid++)
        {
            machine.Write(0xE241, (byte)pyramid);
            // This is the first stage of the pyramid's block of ten; pyramid 3 writes 21.
            machine.Write(0xE242, (byte)(1 + (pyramid - 1) * 10));
            machine.Write(0xE243, 1);
            RomStageState.LoadMsx1Theme(machine, rom);
            machine.CallAddress(RomStageState.ResolveStageLoader(rom), 2000000);
            for (var part = 1; part <= 4; part++)
            {
                // Part 3 is skipped. Part 1 yields 4 frames, part 2 two directions of 4 frames,
                // and part 4 one frame, which makes the 13 files the log reports.
                if (part == 3) continue;
                for (var direction = 0; direction < (part == 2 ? 2 : 1); direction++)
                for (var frame = 0; frame < (part == 4 ? 1 : 4); frame++)
                {
                    token.ThrowIfCancellationRequested();
                    for (var i = 0; i < 256; i++) machine.Write((ushort)(0xE600 + i), 0);
                    machine.Write(0xE600, (byte)part);
                    machine.Write(0xE602, 64);
                    machine.Write(0xE603, 64);
                    machine.Write(0xE604, machine.Memory(0xE243));
                    machine.Write(0xE605, (byte)frame);
                    machine.Write(0xE607, (byte)(direction * 2));
                    machine.Write(0xE608, (byte)3);
                    machine.CallAddress(0x4192, 100000);
                    machine.CallAddress(0x6254, 500000);
                    // Part 4 covers 4 by 1 cells; parts 1 and 2 cover 2 by 3 cells.
                    var width = part == 4 ? 32 : 16;
                    var height = part == 4 ? 8 : 24;
                    var name = (machine.VdpRegisters[2] & 0xF) << 10;
                    for (var y = 0; y < height / 8; y++)
                        for (var x = 0; x < width / 8; x++)
                        {
                            var column = part == 1 ? 0x908D : part == 2 ? 0x9095 + direction * 24 + y * 8 : 0;
                            // Part 4 must show cell 0x61 everywhere. The other parts read two
                            // bytes per frame from a ROM column, and part 2 adds 24 per direction
                            // and 8 per cell row. For part 1, frame 2, x 1, the read is rom[0x908D
                            // + 5 - 0x4000] = rom[0x5092].
                            var expected = part == 4 ? (byte)0x61 : rom[0x4000 + column + frame * 2 + x - 0x8000];
                            if (machine.Vram[name + (8 + y) * 32 + 8 + x] != expected)
                                throw new InvalidDataException("The native MSX1 mechanism name table did not match its ROM recipe.");
                        }
                    var pixels = Tms9918.DecodeScreen2(machine.Vram, machine.VdpRegisters);
                    var region = new byte[width * height];
                    for (var y = 0; y < height; y++)
                        Array.Copy(pixels, (64 + y) * 256 + 64, region, y * width, width);
                    // A frame that has no pixel value of 2 or more is rejected.
                    if (!region.Any(v => v >= 2))
                        throw new InvalidDataException("The native MSX1 mechanism frame is blank.");
                    var name2 = part == 4 ? "mechanism_t4.bin"
                        : part == 1 ? $"mechanism_t1_p{frame}.bin"
                        : $"mechanism_t2_d{direction}_p{frame}.bin";
                    var packed = Packed4Bpp.Pack(region);
                    // The frame is expected to be the same for each pyramid; an equality
                    // check turns that assumption into a build failure if a pyramid
                    // ever diverges, instead of silently retaining pyramid 1.
                    if (frames.TryGetValue(name2, out var existing) &&
                        !(existing.AsSpan().SequenceEqual(packed)))
                        throw new NotSupportedException("MSX1 mechanism pixels differ between pyramids; per-pyramid runtime frames are required.");
                    // Keys collide only on later pyramids, so after the check this overwrite
                    // stores identical bytes.
                    frames[name2] = packed;
                }
            }
        }
        var folder = Path.Combine(destination, "Rooms");
        Directory.CreateDirectory(folder);
        foreach (var frame in frames)
            File.WriteAllBytes(Path.Combine(folder, frame.Key), frame.Value);
        log?.Invoke("MSX1 mechanisms: 13 native frames verified across all six pyramids.");
    }
}
