/*
 * Checks how RomFolderManager.InspectRomFile describes a file and whether AudioBootstrap.Start
 * accepts it. The images come from SetupScreenTests.Image, written loose or zipped into a
 * temporary folder for each test. Support is asserted to follow the image's SHA-1 alone. A zip is
 * described by the image inside it, a file with no image inspects as null, and a cartridge-like
 * name changes only the label.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;

namespace KingsValley.Tests.Setup;

/// <summary>How a file the player offers is read: what the setup screen lists and what extraction accepts.</summary>
public sealed class CartridgeFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("kv-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AZipIsKnownByTheImageItHolds()
    {
        byte[] image = SetupScreenTests.Image(6);
        string zip = Path.Combine(_folder, "cartridge.zip"), sha1 = Convert.ToHexString(SHA1.HashData(image));
        SetupScreenTests.Zip(zip, image);

        var info = RomFolderManager.InspectRomFile(zip)!;
        // The size and the SHA-1 are those of the image inside the archive, not of the zip file
        // itself.
        Assert.Equal(("cartridge.zip", image.Length, sha1, "[ZIP ARCHIVE]"), (info.FileName, info.SizeBytes, info.Sha1, info.DisplayTag));
        Assert.False(info.IsSupported);
        Assert.False(AudioBootstrap.Start(zip, out string error));
        Assert.Contains("(SHA-1 " + sha1 + ")", error);
    }

    [Fact]
    public void AFileThatHoldsNoImageCannotBeReadAndOtherBytesAreUnsupported()
    {
        string empty = Path.Combine(_folder, "empty.rom"), notes = Path.Combine(_folder, "notes.zip"), text = Path.Combine(_folder, "text.rom");
        File.WriteAllBytes(empty, []);
        using (var archive = ZipFile.Open(notes, ZipArchiveMode.Create)) archive.CreateEntry("readme.txt");
        File.WriteAllText(text, "not a cartridge");

        Assert.Null(RomFolderManager.InspectRomFile(empty));
        // A zip whose only entry is readme.txt counts as holding no image, just as a zero-byte
        // file does.
        Assert.Null(RomFolderManager.InspectRomFile(notes));
        Assert.False(AudioBootstrap.Start(notes, out string error));
        Assert.Equal("The archive notes.zip holds no .rom or .bin image.", error);
        // Text that is not a cartridge still inspects to a non-null entry, only with the Unknown
        // flavour.
        var info = RomFolderManager.InspectRomFile(text)!;
        Assert.Equal((ScannedRomFlavor.Unknown, false), (info.Flavor, info.IsSupported));
    }

    [Fact]
    public void ANameDoesNotMakeACartridgeSupported()
    {
        byte[] image = SetupScreenTests.Image(7);
        string named = Path.Combine(_folder, "King's Valley II MSX2 RC-761 SCC.rom");
        File.WriteAllBytes(named, image);

        // The name earns an MSX2 label, never support: that follows the SHA-1 alone.
        var info = RomFolderManager.InspectRomFile(named)!;
        Assert.Equal((ScannedRomFlavor.Msx2, "[MSX2 CUSTOM]", false, null), (info.Flavor, info.DisplayTag, info.IsSupported, info.Variant));
        Assert.False(AudioBootstrap.Start(named, out string error));
        Assert.StartsWith("This cartridge revision is not supported yet (SHA-1 " + Convert.ToHexString(SHA1.HashData(image)), error);
    }
}
