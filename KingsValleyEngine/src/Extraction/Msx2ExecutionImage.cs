using System.Security.Cryptography;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Produces an execution-only copy of one known cartridge image with its mapper writes redirected
/// to fixed bank addresses; any other image is returned unchanged.
/// </summary>
internal static class Msx2ExecutionImage
{
    public static byte[] For(byte[] source)
    {
        // Any other image is returned as the same array, not a copy. Writing to the result would
        // then change the caller's ROM.
        if (Convert.ToHexString(SHA1.HashData(source)) != "F25628E474035E6BF0440B274C5DF04F94C49FB8")
            return source;

        // The patched copy leaves the source array unchanged.
        var result = (byte[])source.Clone();
        var instructions = new[]
        {
            85, 89, 93, 107, 113, 119, 256, 261, 267, 403, 409, 415, 454, 467,
            474, 815, 819, 823, 835, 840, 845, 5048, 5052, 5056, 5065, 5071, 5077,
            32552
        };
        // Each offset must hold 0x32 (Z80 LD (nn),A) with one of three little-endian targets, or
        // the method throws. For example, target 0x70FF becomes bytes 00 90, which is 0x9000.
        foreach (var i in instructions)
        {
            var target = result[i + 1] | (result[i + 2] << 8);
            var bank = target switch
            {
                0x68FF => 0x7000,
                0x70FF => 0x9000,
                0x78FF => 0xB000,
                _ => throw new InvalidDataException("Unexpected mapper instruction.")
            };
            if (result[i] != 0x32)
                throw new InvalidDataException("Unexpected mapper opcode.");
            result[i + 1] = (byte)bank;
            result[i + 2] = (byte)(bank >> 8);
        }

        return result;
    }
}
