/*
 * Checks the binary format readers against input built by hand. Covered are IPS patches taken from
 * a zip archive whose SHA-256 is checked, Konami run-length data, PNG images made by the test
 * PngWriter and decoded back, and the root directories of FAT12 floppy images. Each test builds
 * its bytes in memory or in a temporary folder and feeds them to the reader. It asserts the
 * decoded result and that damaged input raises InvalidDataException. The disk test calls DiskImage
 * first and then SetFat, which edits the FAT of an image DiskImage has laid out.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Garmetix.MsxGraphics.Disks;
using Garmetix.MsxGraphics.Formats;

namespace KingsValley.Tests.Graphics;

public class FormatTests
{
    /// <summary>
    /// An IPS patch made of the PATCH header, a record writing abc at offset 2, a record of size
    /// zero that repeats 0xEE four times at offset 8, and the EOF marker.
    /// </summary>
    private static readonly byte[] Patch =
    [
        .."PATCH"u8,
        0x00, 0x00, 0x02, 0x00, 0x03, .."abc"u8,
        0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0x04, 0xEE,
        .."EOF"u8
    ];

    /// <summary>A cached patch archive holding the patch as game.ips, and its SHA-256.</summary>
    private static (string Path, string Sha256) CachedArchive(string folder)
    {
        string cache = Path.Combine(folder, "patches.zip");
        // The inner using closes the entry before the archive is disposed, and the zip is complete
        // on disk only after both close, so the hash taken at the return covers the finished file.
        using (var zip = new ZipArchive(File.Create(cache), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("game.ips").Open())
            entry.Write(Patch);
        return (cache, Sha256(File.ReadAllBytes(cache)));
    }

    [Fact]
    public async Task APatchFromAVerifiedArchiveIsApplied()
    {
        string folder = Directory.CreateTempSubdirectory("kv-patch-").FullName;
        try
        {
            var (cache, archiveSha) = CachedArchive(folder);
            // The cached archive matches its hash, so nothing is downloaded.
            var uri = new Uri("https://example.invalid/patches.zip");

            byte[] patch = await VerifiedPatchArchive.ReadAsync(uri, cache, archiveSha, "game.ips", Sha256(Patch));
            byte[] patched = IpsPatch.Apply("123456"u8, patch);

            // Applied to 123456, offset 2 becomes abc, giving 12abc6. The run at offset 8 grows
            // the output to 12 bytes, so offsets 6 and 7 are zero-filled before the four 0xEE
            // bytes.
            Assert.Equal([.."12abc6"u8, 0, 0, 0xEE, 0xEE, 0xEE, 0xEE], patched);
            // Three bytes after EOF give a truncation length, and 0x000005 cuts the result to its
            // first five bytes.
            Assert.Equal("12abc"u8.ToArray(), IpsPatch.Apply("123456"u8, [.. Patch, 0x00, 0x00, 0x05]));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task APatchWithABadHashOrBadRecordsIsRefused()
    {
        string folder = Directory.CreateTempSubdirectory("kv-patch-").FullName;
        try
        {
            var (cache, archiveSha) = CachedArchive(folder);
            var uri = new Uri("https://example.invalid/patches.zip");

            // A matching archive is refused when its entry has the wrong SHA-256 or when it lacks
            // the named entry.
            var entryError = await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedPatchArchive.ReadAsync(uri, cache, archiveSha, "game.ips", new string('0', 64)));
            Assert.Contains("SHA-256", entryError.Message);
            await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedPatchArchive.ReadAsync(uri, cache, archiveSha, "other.ips", Sha256(Patch)));
            // A cached archive with the wrong hash is not used; fetching again needs HTTPS.
            var archiveError = await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedPatchArchive.ReadAsync(
                new Uri("http://example.invalid/patches.zip"), cache, new string('0', 64), "game.ips", Sha256(Patch)));
            Assert.Contains("HTTPS", archiveError.Message);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
        // The header must read PATCH and the EOF marker must be present. An output that would grow
        // past maximumSize is refused: this patch needs 12 bytes and the limit is 8.
        Assert.Throws<InvalidDataException>(() => IpsPatch.Apply("1"u8, "PATCX\0\0\0EOF"u8));
        Assert.Throws<InvalidDataException>(() => IpsPatch.Apply("1"u8, Patch.AsSpan(0, Patch.Length - 3)));
        Assert.Throws<InvalidDataException>(() => IpsPatch.Apply("1"u8, Patch, maximumSize: 8));
    }

    [Fact]
    public void KonamiRleDecodesRunsAndLiterals()
    {
        // Decoding starts at offset 1, past the leading 0xFF. Then 0x83 copies the three literals
        // ABC, 0x04 repeats 0x7E four times and 0x00 ends the stream, seven bytes in all.
        byte[] rom = [0xFF, 0x83, (byte)'A', (byte)'B', (byte)'C', 0x04, 0x7E, 0x00];

        Assert.Equal([.."ABC"u8, 0x7E, 0x7E, 0x7E, 0x7E], KonamiRle.Decode(rom, 1, 7));
        // The bounded form stops at the end code and returns what it decoded.
        Assert.Equal(7, KonamiRle.DecodeBounded(rom, 1, 100).Length);
        // Each of these is refused: asking for more bytes than the stream yields, a bound below
        // the decoded length, a stream cut before its end code, and the code 0x80 (a literal count
        // of zero under the pattern above).
        Assert.Throws<InvalidDataException>(() => KonamiRle.Decode(rom, 1, 8));
        Assert.Throws<InvalidDataException>(() => KonamiRle.DecodeBounded(rom, 1, 6));
        Assert.Throws<InvalidDataException>(() => KonamiRle.DecodeBounded(rom[..^1], 1, 100));
        Assert.Throws<InvalidDataException>(() => KonamiRle.DecodeBounded([0x80, 0x00], 0, 100));
    }

    [Fact]
    public void APngIsWrittenAndReadBack()
    {
        // Five rows so that every filter type is used; both colour types are read.
        byte[] rgba = Enumerable.Range(0, 7 * 5 * 4).Select(i => (byte)(i * 37 % 256)).ToArray();
        // The same pixels without their alpha bytes; decoding the RGB image must give them back
        // with alpha 255.
        byte[] rgb = rgba.Where((_, i) => i % 4 != 3).ToArray();

        var image = PngRgba.Decode(PngWriter.Write(7, 5, rgba, alpha: true));
        var opaque = PngRgba.Decode(PngWriter.Write(7, 5, rgb, alpha: false));

        Assert.Equal((7, 5), (image.Width, image.Height));
        Assert.Equal(rgba, image.Pixels);
        Assert.Equal(rgba.Select((value, i) => i % 4 == 3 ? (byte)255 : value), opaque.Pixels);
        // VisiblePixels over the whole 7 by 5 image counts the pixels whose alpha byte, every
        // fourth byte from index 3, is non-zero.
        Assert.Equal(rgba.Skip(3).Where((_, i) => i % 4 == 0).Count(a => a != 0), image.VisiblePixels(0, 0, 7, 5));
    }

    [Fact]
    public void ADamagedPngIsRefused()
    {
        // A 2 by 2 RGB image of zeros. Its IHDR data spans bytes 16 to 28, after the 8-byte
        // signature and the chunk's length and type.
        byte[] png = PngWriter.Write(2, 2, new byte[12], alpha: false);

        // Trailing bytes after IEND are refused, and so is a file cut by 12 bytes, the size of the
        // empty IEND chunk.
        Assert.Throws<InvalidDataException>(() => PngRgba.Decode([.. png, 0]));
        Assert.Throws<InvalidDataException>(() => PngRgba.Decode(png[..^12]));
        // Byte 20 is the first byte of the height, and changing it without updating the chunk's
        // CRC must be reported as a checksum failure.
        png[20]++;
        Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => PngRgba.Decode(png)).Message);
    }

    /// <summary>
    /// A 7-sector floppy: boot sector, two one-sector FATs, a one-sector root directory, then
    /// data clusters 2-4.
    /// </summary>
    private static byte[] DiskImage(params (string Name, byte Attributes, int Cluster, int Length)[] entries)
    {
        var image = new byte[7 * 512];
        // The boot sector sets 512 bytes per sector, one sector per cluster, one reserved sector,
        // two FATs, 16 root entries (one sector) and one sector per FAT. Data therefore starts at
        // sector 4, and cluster n lies in sector n + 2.
        image[11] = 0x00; image[12] = 0x02; image[13] = 1; image[14] = 1; image[16] = 2; image[17] = 16; image[22] = 1;
        for (int i = 0; i < entries.Length; i++)
        {
            var (name, attributes, cluster, length) = entries[i];
            // Root entries are 32 bytes each, starting at sector 3: the name fills 11 bytes, the
            // attributes byte follows, the start cluster is at 26 and the length at 28.
            int entry = 3 * 512 + i * 32;
            System.Text.Encoding.ASCII.GetBytes(name.PadRight(11)).CopyTo(image, entry);
            image[entry + 11] = attributes;
            image[entry + 26] = (byte)cluster;
            BitConverter.GetBytes(length).CopyTo(image, entry + 28);
        }
        return image;
    }

    private static void SetFat(byte[] image, int cluster, int next)
    {
        // FAT12 packs two 12-bit entries into three bytes, so entry n starts at byte n * 3 / 2 of
        // the first FAT. An even entry takes the low 12 bits of the little-endian word and an odd
        // one the high 12, keeping the neighbour's nibble; cluster 3, for example, sits at byte
        // 516 in bits 4 to 15.
        int offset = 512 + cluster * 3 / 2;
        int word = image[offset] | image[offset + 1] << 8;
        word = (cluster & 1) == 0 ? word & 0xF000 | next : word & 0x000F | next << 4;
        image[offset] = (byte)word; image[offset + 1] = (byte)(word >> 8);
    }

    [Fact]
    public void AFat12DiskImageIsRead()
    {
        // Entries in order are a volume label (attribute 0x08), HELLO.TXT, OLD.BIN and GAME.BIN,
        // and only the two live files must come back.
        var image = DiskImage(("KV2     ", 0x08, 0, 0), ("HELLO   TXT", 0, 2, 700), ("OLD     BIN", 0, 3, 10), ("GAME    BIN", 0, 3, 10));
        image[3 * 512 + 64] = 0xE5; // OLD.BIN is deleted
        // HELLO.TXT is split: cluster 2, then 4; GAME.BIN is cluster 3 alone.
        SetFat(image, 2, 4); SetFat(image, 4, 0xFFF); SetFat(image, 3, 0xFFF);
        // Cluster 2 (sector 4) is filled with a, cluster 4 (sector 6) with b and cluster 3 (sector
        // 5) with g.
        for (int i = 0; i < 512; i++) { image[4 * 512 + i] = (byte)'a'; image[6 * 512 + i] = (byte)'b'; image[5 * 512 + i] = (byte)'g'; }

        var files = Fat12DiskImage.ReadRootFiles(image);

        // The keys keep directory order, and the label and the deleted entry are skipped.
        Assert.Equal(["HELLO.TXT", "GAME.BIN"], files.Keys);
        // The lower-case lookup shows names match regardless of case. The 700 bytes take all of
        // cluster 2 and 188 bytes of cluster 4.
        Assert.Equal(new string('a', 512) + new string('b', 188), System.Text.Encoding.ASCII.GetString(files["hello.txt"]));
        Assert.Equal(new string('g', 10), System.Text.Encoding.ASCII.GetString(files["GAME.BIN"]));

        // Pointing cluster 4 back to 2 makes the chain a loop, and a 2000-byte length needs more
        // than the three data clusters, so the read must fail. A single zero sector is refused
        // too.
        SetFat(image, 4, 2);
        BitConverter.GetBytes(2000).CopyTo(image, 3 * 512 + 32 + 28);
        Assert.Throws<InvalidDataException>(() => Fat12DiskImage.ReadRootFiles(image));
        Assert.Throws<InvalidDataException>(() => Fat12DiskImage.ReadRootFiles(new byte[512]));
    }

    /// <summary>
    /// Upper-case hex SHA-256, the form the hash arguments above take.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
