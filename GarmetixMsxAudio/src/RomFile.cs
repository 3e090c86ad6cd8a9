using System.IO.Compression;
using System.Security.Cryptography;

namespace Garmetix.MsxAudio;

/// <summary>Resolves a cartridge file (.rom, .bin, or a .zip holding one) to the path of its raw image.</summary>
public static class RomFile
{
    static readonly string[] ImageExtensions = [".rom", ".bin", ".mx1", ".mx2"];

    /// <summary>
    /// A plain image is returned as its full path. A zip (recognised by its signature, whatever its
    /// extension) is unpacked once into the temporary folder, named by the SHA-1 of the image.
    /// </summary>
    public static string Resolve(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        if (!IsZip(full)) return full;

        using var archive = ZipFile.OpenRead(full);
        var entry = archive.Entries
            .Where(e => ImageExtensions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Length)
            .FirstOrDefault()
            ?? throw new InvalidDataException("The archive " + Path.GetFileName(full) + " holds no .rom or .bin image.");
        if (entry.Length is <= 0 or > 16 * 1024 * 1024)
            throw new InvalidDataException("The image in " + Path.GetFileName(full) + " has an invalid size.");

        byte[] image = new byte[entry.Length];
        using (var stream = entry.Open()) stream.ReadExactly(image);
        string directory = Path.Combine(Path.GetTempPath(), "Garmetix.MsxAudio", "roms");
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, Convert.ToHexString(SHA1.HashData(image)).ToLowerInvariant() + ".rom");
        if (!File.Exists(target) || new FileInfo(target).Length != image.Length)
        {
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, image);
            File.Move(temporary, target, true);
        }
        return target;
    }

    static bool IsZip(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[4];
        return stream.Read(header) == 4 && header[0] == (byte)'P' && header[1] == (byte)'K' && header[2] == 3 && header[3] == 4;
    }
}
