/*
 * Records the MSX1 intro actor as a per-vblank animation plus a strip of unique poses. After it
 * confirms the ROM profile, it boots the machine: through RomScreens for one exact SHA-1, and by
 * hand for any other ROM. It then steps up to 2400 frames. Each frame it decodes four sprites into
 * a full screen, crops their bounding box into a 16 by 32 cell and deduplicates cells by content.
 * It appends the position, pose index and background flag for that frame. Afterwards the poses are
 * laid side by side into intro_vick.bin and the frame list is saved as intro_vick.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;
using KingsValley.Core.Screens;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Runs the original MSX1 intro frame by frame and stores every distinct pattern pose
/// with its exact position in Screens/intro_vick.* for the runtime.
/// </summary>
public static class Msx1IntroAnimation
{
    public static void Write(byte[] rom, string destination, Action<string> log = null,
        CancellationToken token = default)
    {
        var profile = RomExtractionProfiles.FindForRom(rom);
        if (profile?.GameId != "kings-valley-2" || profile.Variant != "msx1")
            throw new InvalidDataException("The intro recipe requires the verified MSX1 cartridge.");
        MiniMsx machine;
        if (Convert.ToHexString(SHA1.HashData(rom)) == "CB612CBFDF79DABE55164B386CA956A3E187BEF7")
        {
            machine = RomScreens.BootToIntro(rom, token);
        }
        else
        {
            machine = CartridgeMachines.Create(rom);
            machine.SetBiosByte(0x002B, 0);
            if (!machine.Boot(2000000)) throw new InvalidDataException("The native intro machine did not boot.");
            machine.CallAddress(0x4192, 50000);
            machine.CallAddress(0x6611, 2000000);
            machine.MainRunning = false;
            // The frame loop compares against these three values; once any of them changes, it
            // treats the scene as complete.
            machine.Write(0xE200, 3);
            machine.Write(0xE201, 6);
            machine.Write(0xE24A, 0);
        }
        var animation = new NativeActorAnimation { FramesPerSecond = machine.FramesPerSecond };
        var sourceTileBanks = new List<byte[]>();
        const int frames = 2400;
        var tileBankSequences = new Dictionary<string, int>(StringComparer.Ordinal);
        var sawCompletedScene = false;
        for (var frame = 0; frame < frames; frame++)
        {
            token.ThrowIfCancellationRequested();
            machine.Frame(200000);
            // The intro scene has finished.
            if (machine.Memory(0xE200) != 3 || machine.Memory(0xE201) != 6 ||
                machine.Memory(0xE24A) != 0)
            {
                sawCompletedScene = true;
                break;
            }
            // The low seven bits of register 5, times 128, give the sprite attribute table.
            // Skipping 16 bytes starts the read at entry 4, and the next 16 bytes cover entries 4
            // to 7.
            var screenActorName = (machine.VdpRegisters[5] & 0x7F) << 7;
            var actorNames = machine.Vram.AsSpan(screenActorName + 4 * 4, 4 * 4).ToArray();
            var screenPixels = Tms9918.DecodeSpriteRegion(machine.Vram, machine.VdpRegisters,
                actorNames, 0, 0, 256, 192);
            // The bounds start inverted, so minX < maxX holds only when some pixel is non-zero;
            // the max values are exclusive.
            var minX = 256;
            var minY = 192;
            var maxX = 0;
            var maxY = 0;
            for (var i = 0; i < screenPixels.Length; i++)
            {
                if (screenPixels[i] == 0) continue;
                var x = i % 256;
                var y = i / 256;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x + 1);
                maxY = Math.Max(maxY, y + 1);
            }
            var pose = -1;
            if (minX < maxX)
            {
                if (maxX - minX > 16 || maxY - minY > 32)
                    throw new InvalidDataException("The native intro actor exceeded its sprite-strip cell.");
                var bank = new byte[16 * 32];
                for (var y = minY; y < maxY; y++)
                    Array.Copy(screenPixels, y * 256 + minX, bank, (y - minY) * 16, maxX - minX);
                // The hex of the whole cell is the dedupe key, so a pose index is the order in
                // which that pose was first seen.
                var key = Convert.ToHexString(bank);
                if (!tileBankSequences.TryGetValue(key, out pose))
                {
                    pose = sourceTileBanks.Count;
                    tileBankSequences.Add(key, pose);
                    sourceTileBanks.Add(bank);
                }
            }
            // Frames where the byte at 0xE257 reaches 10 get background 1, and the check after the
            // loop requires at least one such frame.
            var phase = machine.Memory(0xE257) >= 10 ? 1 : 0;
            var background = phase == 1 ? 1 : 0;
            // When nothing is visible, the frame stores position (0,0) and pose -1.
            animation.Frames.Add(new NativeActorFrame(
                (minX < maxX ? minX : 0), (minX < maxX ? minY : 0),
                pose, background));
        }
        if (!sawCompletedScene ||
            !animation.Frames.Any(f => f.Pose >= 0) ||
            !animation.Frames.Any(f => f.Background == 1))
            throw new InvalidDataException("The native intro did not complete its actor and message phases within the frame bound.");
        animation.PoseCount = sourceTileBanks.Count;
        // Each pose occupies a 16-pixel column of a 32-row strip. With 3 poses the strip is 48
        // wide, and row 5 of pose 1 lands at 5*48+16 = 256.
        var stripCells = new byte[sourceTileBanks.Count * 16 * 32];
        for (var pose = 0; pose < sourceTileBanks.Count; pose++)
            for (var row = 0; row < 32; row++)
                Array.Copy(sourceTileBanks[pose], row * 16, stripCells, row * sourceTileBanks.Count * 16 + pose * 16, 16);
        var folder = Path.Combine(destination, "Screens");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "intro_vick.bin"),
            ScreenAssembler.Encode(sourceTileBanks.Count * 16, 32,
                RomScreens.TmsPalette, stripCells, true,
                ScreenPaletteModel.V9938));
        animation.Save(Path.Combine(folder, "intro_vick.json"));
        log?.Invoke($"MSX1 intro: {animation.Frames.Count} native vblanks, {sourceTileBanks.Count} sprite poses, exact positions and visibility.");
    }
}
