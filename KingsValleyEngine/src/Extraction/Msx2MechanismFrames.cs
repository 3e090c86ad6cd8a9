/*
 * Renders mechanism frames for six pyramids by running the cartridge's own drawing routines on an
 * MSX2 VDP runner and cutting a 16x24 or 32x8 window from the screen-5 snapshot. For each pyramid
 * the runner is prepared once, then for every state a 256-byte block at 0xE600 is cleared, filled
 * with type, phase, direction and other fields, and three routine calls draw it. The contest
 * cartridge uses its own boot, preparation and routine addresses. Frames are packed to 4 bits per
 * pixel into a dictionary, and files are written only after all pyramids finish.
 */
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Engine.Extraction;

public static class Msx2MechanismFrames
{
    public static void Write(byte[] rom, string destination, Action<string>? log = null,
        CancellationToken token = default)
    {
        var profile = RomExtractionProfiles.FindForRom(rom);
        if (profile?.GameId != "kings-valley-2" || profile.Variant is not ("msx2" or "msx2-contest"))
            throw new InvalidDataException("The MSX2 mechanism recipe requires the verified MSX2 cartridge.");

        var contest = ContestCartridge.Is(rom);
        var machine = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
        if (contest) machine.BootContest(); else machine.BootVerified();

        var files = new Dictionary<string, byte[]>();
        for (var pyramid = 1; pyramid <= 6; pyramid++)
        {
            token.ThrowIfCancellationRequested();
            if (contest) ContestCartridge.Prepare(machine, 1, pyramid);
            else machine.PrepareAndPaint((pyramid - 1) * 10 + 1, 1);
            // States per pyramid: type 1 has four phases, type 2 has two directions of four
            // phases, and type 4 has one, giving 13 and 6 × 13 = 78 frames.
            foreach (var type in new[] { 1, 2, 4 })
            for (var direction = 0; direction < (type == 2 ? 2 : 1); direction++)
            for (var phase = 0; phase < (type == 4 ? 1 : 4); phase++)
            {
                token.ThrowIfCancellationRequested();
                // Clearing all 256 bytes keeps values from the previous state out of the block
                // later passed as ix.
                for (var i = 0; i < 0x100; i++) machine.SetMemory((ushort)(0xE600 + i), 0x00);
                machine.SetMemory(0xE600, (byte)type);
                machine.SetMemory(0xE602, 0x40);
                machine.SetMemory(0xE603, 0x40);
                machine.SetMemory(0xE604, 1);
                machine.SetMemory(0xE605, (byte)phase);
                machine.SetMemory(0xE607, (byte)(direction * 2));
                machine.SetMemory(0xE608, 3);
                machine.Invoke((ushort)(contest ? 0x413B : 0x418A));
                machine.Invoke((ushort)(contest ? 0x4BB6 : 0x4FED), b: 0, hl: 0x4040, de: 0, bc: 0x2018);

                if (type != 4)
                {
                    // Type 1 passes one address in hl, de and bc; type 2 adds 24 per direction and
                    // passes base, base + 8 and base + 16, so direction 1 on the verified
                    // cartridge gives 37780, 37788 and 37796.
                    var sprPage = type == 1 ? (contest ? 26933 : 37748) :
                        (contest ? 26941 : 37756) + direction * 24;
                    machine.Invoke(contest ? (ushort)0x8D23 : (ushort)0xBB63,
                        hl: (ushort)sprPage, de: (ushort)(sprPage + (type == 1 ? 0 : 8)),
                        bc: (ushort)(sprPage + (type == 1 ? 0 : 16)), ix: 0xE600);
                }
                else machine.Invoke(contest ? (ushort)0x8F80 : (ushort)0xBDC0, ix: 0xE600);
                var width = type == 4 ? 32 : 16;
                var height = type == 4 ? 8 : 24;
                var provisional = machine.SnapshotScreen5();
                var frame = new byte[width * height];
                for (var row = 0; row < height; row++)
                    Array.Copy(provisional.Indices, (64 + row) * 256 + 64, frame, row * width, width);
                if (!frame.Any(pixel => pixel >= 2))
                    throw new InvalidDataException($"The native MSX2 mechanism frame was blank: pyramid {pyramid}, type {type}, direction {direction}, phase {phase}.");
                var name = type == 4 ? "mechanism_t4.bin" :
                    type == 1 ? $"mechanism_t1_p{phase}.bin" : $"mechanism_t2_d{direction}_p{phase}.bin";
                files[$"p{pyramid}/{name}"] = Packed4Bpp.Pack(frame.AsSpan());
            }
        }
        var directory = Path.Combine(destination, "Rooms");
        Directory.CreateDirectory(directory);
        // Nothing reaches disk until every frame has rendered and passed the blank check, so a
        // failure leaves no partial set.
        foreach (var file in files)
        {
            var path = Path.Combine(directory, "Mechanisms", file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.Value);
        }
        log?.Invoke($"MSX2 mechanisms: 13 native states extracted independently for each of six pyramids (78 frames).");
    }
}
