/*
 * Uses an emulated MSX1, booted to gameplay, to capture the screens of cell names that the native
 * background routines produce for six themes. For each theme it writes the theme number to memory
 * and loads the theme. It then saves two parity screens and one screen per room of every stage
 * read from the Levels folder under destination. Last, it dumps the VDP registers and VRAM. The
 * local Save function reads the machine captured by Write, so each file holds whatever the
 * preceding calls left in VRAM.
 */
using System;
using System.IO;
using System.Threading;
using KingsValley.Core.Stages;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Renders the six theme background layers through the native MSX1 loader,
/// once for each frame parity and once for every stage room.
/// </summary>
public static class Msx1EditorBackgrounds
{
    public static void Write(byte[] rom, string destination, int stages,
        CancellationToken token = default)
    {
        var machine = RomScreens.BootToGameplay(rom, token);
        var directory = Path.Combine(destination, "Rooms", "Backgrounds");
        Directory.CreateDirectory(directory);
        for (var theme = 1; theme <= 6; theme++)
        {
            token.ThrowIfCancellationRequested();
            machine.Write(0xE241, (byte)theme);
            RomStageState.LoadMsx1Theme(machine, rom);
            var themeDirectory = Path.Combine(directory, $"p{theme}");
            Directory.CreateDirectory(themeDirectory);
            for (var parity = 1; parity <= 2; parity++)
            {
                machine.Write(0xE242, (byte)parity);
                machine.CallAddress(0x41D4, 50000);
                machine.CallAddress(0x44FA, 1000000);
                Save(Path.Combine(themeDirectory, parity == 1 ? "odd.names" : "even.names"));
                machine.CallAddress(0x4192, 50000);
            }
            for (var stage = 1; stage <= stages; stage++)
            {
                foreach (var room in StageLoader.Load(Path.Combine(destination, "Levels"), stage).Rooms)
                {
                    token.ThrowIfCancellationRequested();
                    // A stage inside this theme's block of ten is rendered as itself, and any
                    // other stage borrows the block's first stage. For theme 2, stage 15 gives
                    // 14/10+1 = 2, so it renders 15; stage 3 renders 11.
                    var rendered = (stage - 1) / 10 + 1 == theme
                        ? stage : (theme - 1) * 10 + 1;
                    machine.Write(0xE242, (byte)rendered);
                    machine.Write(0xE243, (byte)room.Index);
                    machine.Write(0xE254, 0);
                    machine.CallAddress(0x41D4, 50000);
                    // The stage byte holds the real stage only around the 0x44FA call; the calls
                    // at 0x41D4 and 0x4607 see the rendered value.
                    machine.Write(0xE242, (byte)stage);
                    machine.CallAddress(0x44FA, 1000000);
                    machine.Write(0xE242, (byte)rendered);
                    machine.CallAddress(0x4607, 1000000);
                    var suffix = $"_r{room.Index:00}";
                    Save(Path.Combine(themeDirectory, $"s{stage:00}{suffix}.names"));
                    machine.CallAddress(0x4192, 50000);
                }
            }
            // Eight register bytes followed by 16 KB of VRAM, taken after the theme's last render.
            var vdp = new byte[8 + 0x4000];
            Array.Copy(machine.VdpRegisters, vdp, 8);
            Array.Copy(machine.Vram, 0, vdp, 8, 0x4000);
            File.WriteAllBytes(Path.Combine(directory, $"p{theme}.vdp"), vdp);
        }
        void Save(string path)
        {
            // The low four bits of register 2, times 1024, give the name table base; 32 by 24
            // bytes is one full screen of cell names.
            var name = (machine.VdpRegisters[2] & 0xF) << 10;
            File.WriteAllBytes(path, machine.Vram.AsSpan(name, 32 * 24).ToArray());
        }
    }
}
