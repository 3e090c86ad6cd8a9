/*
 * Produces six 16x16 RGBA projectile sprites by running ROM routines on an emulated MSX. For each
 * frame, a 512-byte work area is cleared and seeded with slot, position and frame values, two
 * routines run, and a four-byte attribute entry is read back. That entry must match the ROM's
 * pattern and color tables before the sprite is decoded. Frames are produced lazily, so the
 * machine changes only while the caller enumerates.
 */
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

/// <summary>Evaluates native MSX1 projectile sprite attributes from their ROM routine.</summary>
internal static class Msx1ProjectileSprites
{
    public static IEnumerable<RomDirectExtractor.DirectSprite> Extract(byte[] rom, MiniMsx machine, CancellationToken token)
    {
        if (machine.Memory(0xF0F4) != 0) throw new InvalidDataException("The projectile recipe requires native MSX1 video mode.");
        // The snapshot is taken before any routine runs, so later VRAM writes do not affect
        // decoding.
        var patterns = (byte[])machine.Vram.Clone();
        for (int frame = 0; frame < 6; frame++)
        {
            token.ThrowIfCancellationRequested();
            for (int i = 0; i < 512; i++) machine.Write((ushort)(0xE300 + i), 0);
            // Frames 0–2 use slot 1 and frames 3–5 use slot 2.
            int slot = frame < 3 ? 1 : 2;
            machine.Write((ushort)0xE300, (byte)(0x20 | slot)); machine.Write((ushort)0xE301, 0x3F); machine.Write((ushort)0xE302, 0x40);
            machine.Write((ushort)0xE303, machine.Memory(0xE243)); machine.Write((ushort)0xE304, (byte)frame);
            machine.CallAddress(0x4192, 100_000); machine.CallAddress(0x8ECA, 100_000);
            var attributes = new byte[4];
            for (int i = 0; i < 4; i++) attributes[i] = machine.Memory((ushort)(0xE810 + i));
            // The entry follows TMS9918 order (Y, X, pattern, color): the pattern comes from the
            // ROM byte at 0x8FAF + frame, and the color from 0x8FAC + slot.
            if (attributes[0] != 0x3F || attributes[1] != 0x40 || attributes[2] != rom[RomOffset(0x8FAF + frame)] || attributes[3] != rom[RomOffset(0x8FAC + slot)]) throw new InvalidDataException("The native MSX1 projectile attributes did not match their ROM tables.");
            var sprite = Tms9918.DecodeSpriteRegion(patterns, machine.VdpRegisters, attributes, 0x40, 0x40, 16, 16, false);
            var rgba = new byte[16 * 16 * 4]; int visible = 0;
            for (int i = 0; i < sprite.Length; i++)
            {
                var c = Tms9918.Palette[sprite[i]]; rgba[i * 4] = c.Item1; rgba[i * 4 + 1] = c.Item2; rgba[i * 4 + 2] = c.Item3;
                // Color 0 stays fully transparent; any other color is opaque and counts as
                // visible.
                if (sprite[i] != 0) { rgba[i * 4 + 3] = 255; visible++; }
            }
            if (visible == 0) throw new InvalidDataException($"Native MSX1 projectile frame {frame} has no visible pattern pixels.");
            // Names run proj_04, proj_06, … proj_14.
            yield return new RomDirectExtractor.DirectSprite($"proj_{4 + frame * 2:00}", 16, 16, rgba);
        }
    }

    /// <summary>
    /// Maps a CPU address to a file offset: 0x8FAF gives 0x4FAF.
    /// </summary>
    internal static int RomOffset(int address) => 0x4000 + address - 0x8000;
}
