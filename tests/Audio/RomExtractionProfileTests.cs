/*
 * Checks how cartridges are matched to extraction profiles and how ROM files are found. The tests
 * cover an unknown image, the hashes each variant lists, the rules for an existing package to
 * count as current, and finding a ROM inside a zip.
 */
using System.IO.Compression;
using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Extraction;

namespace KingsValley.Tests.Audio;

public class RomExtractionProfileTests
{
    [Fact]
    public void UnknownRomIsRefusedAndEachVariantListsItsCartridges()
    {
        // 128 KiB of counting bytes matches no profile and gives null.
        Assert.Null(RomExtractionProfiles.FindForRom([.. Enumerable.Range(0, 0x20000).Select(i => (byte)i)]));

        string[] Hashes(string variant) =>
            [.. RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", variant).SelectMany(p => p.RomSha1)];
        Assert.Equal(4, Hashes("msx1").Length);
        Assert.Equal(8, Hashes("msx2").Length);
        Assert.Equal(4, Hashes("msx2-contest").Length);
        // 4 + 8 + 4 = 16 distinct hashes, so no cartridge hash appears under two variants.
        Assert.Equal(16, Hashes("msx1").Concat(Hashes("msx2")).Concat(Hashes("msx2-contest")).Distinct().Count());
        Assert.Contains(AudioPackages.Msx1Sha1, Hashes("msx1"));
        // An unknown variant gives an empty list rather than throwing.
        Assert.Empty(Hashes("msx3"));
    }

    [Fact]
    public void OnlyACompleteCaptureOfAnAcceptedImageIsCurrent()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string complete = Path.Combine(directory, "complete.msxaudio"), partial = Path.Combine(directory, "partial.msxaudio");
        try
        {
            AudioPackages.Build().Save(complete);
            AudioPackages.Build(complete: false).Save(partial);
            var msx1 = RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", "msx1")
                .Single(p => p.RomSha1.Contains(AudioPackages.Msx1Sha1));
            var msx2 = RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", "msx2")[0];

            Assert.True(RomExtractionProfiles.IsCurrentPackage(complete, msx1, null));
            // A null ROM hash is accepted, and hashes compare regardless of case.
            Assert.True(RomExtractionProfiles.IsCurrentPackage(complete, msx1, AudioPackages.Msx1Sha1.ToUpperInvariant()));
            Assert.False(RomExtractionProfiles.IsCurrentPackage(complete, msx1, msx1.RomSha1[1]));
            Assert.False(RomExtractionProfiles.IsCurrentPackage(complete, msx2, null));
            // A package whose identity is not Complete is not current.
            Assert.False(RomExtractionProfiles.IsCurrentPackage(partial, msx1, null));
            File.WriteAllText(partial, "{ not a package");
            // An unreadable or missing file gives false instead of throwing.
            Assert.False(RomExtractionProfiles.IsCurrentPackage(partial, msx1, null));
            Assert.False(RomExtractionProfiles.IsCurrentPackage(Path.Combine(directory, "missing"), msx1, null));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void ZippedCartridgeResolvesToItsImage()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            byte[] image = [.. Enumerable.Range(0, 0x4000).Select(i => (byte)(i * 7))];
            string zip = Path.Combine(directory, "cartridge.zip"), plain = Path.Combine(directory, "cartridge.rom");
            File.WriteAllBytes(plain, image);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The archive holds an unrelated entry first, and the ROM sits in a subfolder with
                // an upper-case extension.
                archive.CreateEntry("readme.txt");
                archive.CreateEntryFromFile(plain, "game/KV2.ROM");
            }
            Assert.Equal(plain, RomFile.Resolve(plain));
            // A zip resolves to a file whose bytes are the image, while a plain ROM resolves to
            // its own path.
            Assert.Equal(image, File.ReadAllBytes(RomFile.Resolve(zip)));
        }
        finally { Directory.Delete(directory, true); }
    }
}
