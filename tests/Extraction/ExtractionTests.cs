/*
 * Tests extraction: whether a published graphics generation stays current, the manifest check
 * against the cartridge hash, the refusal of an unknown cartridge image, sprite atlas packing, and
 * the report for a failed attempt. Each test instance gets its own temporary folder, which Dispose
 * deletes, because xUnit builds a new instance for each test. RomFolderTests runs in the user-data
 * collection and scans a folder named by KINGSVALLEY_ROM_DIR.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxGraphics.Formats;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;
using KingsValley.Tests.Core;

namespace KingsValley.Tests.Extraction;

public class ExtractionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("kv-extraction-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void APublishedGenerationIsCurrentUntilOneOfItsFilesChanges()
    {
        string generation = TestContent.WriteMsx2Generation(_folder);
        string root = GraphicsLayout.GetRoot(_folder, "kings-valley-2", "msx2");

        // A freshly written generation is current for its variant.
        Assert.Equal(generation, GraphicsGenerationStore.Current(root, "msx2"));
        string blocks = Path.Combine(generation, "Rooms", "blocks_p3.bin");
        byte[] changed = File.ReadAllBytes(blocks);
        // Flipping all bits of one byte changes the file's content without changing its length.
        changed[100] ^= 0xFF;
        File.WriteAllBytes(blocks, changed);
        GraphicsGenerationStore.Invalidate();
        Assert.Null(GraphicsGenerationStore.Current(root, "msx2"));
    }

    [Fact]
    public void AManifestNamingAnUnknownCartridgeIsRefused()
    {
        string generation = TestContent.WriteMsx2Generation(_folder);
        var manifest = GraphicsExtractionManifest.Read(generation)!;
        Assert.True(manifest.Verify(generation, "msx2"));

        // The replacement hash is the SHA-1 of a short text, written in lower-case hex.
        manifest.RomSha1 = Convert.ToHexString(SHA1.HashData("not a cartridge"u8)).ToLowerInvariant();
        Assert.False(manifest.Verify(generation, "msx2"));
    }

    [Fact]
    public void AnUnknownCartridgeCannotStartAnExtraction()
    {
        // A 32 KiB image built from a simple byte pattern.
        byte[] image = [.. Enumerable.Range(0, 0x8000).Select(i => (byte)(i * 13))];
        string rom = Path.Combine(_folder, "unknown.rom");
        File.WriteAllBytes(rom, image);

        Assert.False(AudioBootstrap.Start(rom, out string error));
        // The error gives the image's SHA-1 in upper-case hex, as Convert.ToHexString produces it.
        Assert.Equal("This cartridge revision is not supported yet (SHA-1 " + Convert.ToHexString(SHA1.HashData(image)) +
            "). Its sound driver must be verified before extraction.", error);
        // A refused start leaves nothing running.
        Assert.False(AudioBootstrap.IsRunning);
    }

    [Fact]
    public void PackedSpritesReadBackFromBothAtlasReaders()
    {
        List<RomDirectExtractor.DirectSprite> sprites =
        [
            TestContent.Sprite("wide", 24, 8, 1), TestContent.Sprite("tall", 8, 32, 2),
            TestContent.Sprite("dot", 1, 1, 3), TestContent.Sprite("clear", 16, 16, 0), TestContent.Sprite("square", 16, 16, 5)
        ];
        RomDirectExtractor.PackSprites(sprites, _folder, "kv2", null);

        var texture = PngRgba.Decode(File.ReadAllBytes(Path.Combine(_folder, "kv2.png")));
        var entries = AtlasFile.Read(Path.Combine(_folder, "kv2.atlas"));
        var regions = AtlasInventory.Read(File.ReadAllText(Path.Combine(_folder, "kv2.atlas")), texture);
        Assert.Equal(sprites.Select(s => s.Name), entries.Select(e => e.Name));
        Assert.Equal(sprites.Select(s => s.Name), regions.Select(r => r.Name));
        // Each sprite's rows are read from the texture at its entry's X and Y, four bytes per RGBA
        // pixel, and must equal the sprite's own pixels.
        foreach (var (sprite, entry) in sprites.Zip(entries))
        {
            Assert.Equal((sprite.Width, sprite.Height, 0f, 0f), (entry.Width, entry.Height, entry.OriginX, entry.OriginY));
            // Every sprite's pixels come back intact, so no two regions overlap.
            byte[] pixels = [.. Enumerable.Range(0, sprite.Height).SelectMany(row =>
                texture.Pixels.Skip(((entry.Y + row) * texture.Width + entry.X) * 4).Take(sprite.Width * 4))];
            Assert.Equal(sprite.Rgba, pixels);
        }
        // The visible pixel counts are 24 * 8 = 192, 8 * 32 = 256, 1, 0 for the clear sprite, and
        // 16 * 16 = 256.
        Assert.Equal([192, 256, 1, 0, 256], regions.Select(r => r.VisiblePixels));

        sprites.Add(TestContent.Sprite("dot", 2, 2, 7));
        // A second sprite named "dot" repeats a name, and PackSprites refuses the list.
        Assert.Throws<InvalidDataException>(() => RomDirectExtractor.PackSprites(sprites, _folder, "kv2", null));
    }

    [Fact]
    public void AFailedAttemptIsReportedWithItsFilesAndTheirIntegrity()
    {
        string attempt = Path.Combine(_folder, "attempt");
        // Packing writes kv2.atlas and kv2.png into Art, the two names the manifest lists below.
        RomDirectExtractor.PackSprites([TestContent.Sprite("title_cursor", 16, 8, 3)], Path.Combine(attempt, "Art"), "kv2", null);
        string stage = Path.Combine(attempt, "Levels", "stage01.json");
        Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
        File.WriteAllText(stage, new StageJson().Room(0, 0).Build());
        // The manifest names the files as the attempt wrote them, except the stage, which changed since.
        var manifest = new GraphicsExtractionManifest { Variant = "msx2", RomSha1 = TestContent.Msx2Sha1, Outcome = "partial" };
        foreach (string name in new[] { "Art/kv2.atlas", "Art/kv2.png", "Levels/stage01.json" })
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(attempt, name));
            // Hashes are stored in upper-case hex as Convert.ToHexString gives them, while the
            // report's hashes are compared in lower case.
            manifest.Artifacts.Add(new GraphicsArtifact(name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), ""));
        }
        manifest.Save(attempt);
        // One trailing space changes the stage file after the manifest recorded it, so only that
        // file should fail its integrity check.
        File.AppendAllText(stage, " ");

        // Nothing is ever written at audio.msxaudio, and the audio notice checked below refers to
        // that.
        string html = ExtractionReportBuilder.Build(new ExtractionReportRequest(attempt, Path.Combine(_folder, "audio.msxaudio"),
            Path.Combine(_folder, "Report"), "game.rom", TestContent.Msx2Sha1, "msx2", "failed", 2.5, "The processor stopped."));

        Assert.True(File.Exists(html));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder, "Report", "report.json")));
        var root = report.RootElement;
        Assert.Equal("failed", root.GetProperty("Outcome").GetString());
        var notices = root.GetProperty("Notices").EnumerateArray().Select(n => n.GetString()).ToList();
        Assert.Contains("The run did not finish: The processor stopped.", notices);
        Assert.Contains("The audio package is not yet available for this version.", notices);
        var files = root.GetProperty("Files").EnumerateArray().ToList();
        Assert.Equal(["Art/kv2.atlas", "Art/kv2.png", "Levels/stage01.json"], files.Select(f => f.GetProperty("Name").GetString()));
        foreach (var file in files)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(attempt, file.GetProperty("Name").GetString()!));
            // The report gives each file's size and SHA-256 as they are now on disk, after the
            // change.
            Assert.Equal(bytes.Length, file.GetProperty("Bytes").GetInt64());
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), file.GetProperty("Sha256").GetString());
        }
        var integrity = root.GetProperty("Checks").EnumerateArray().Select(c => c.GetProperty("Component").GetString())
            .Where(c => c!.StartsWith("integrity-", StringComparison.Ordinal));
        Assert.Equal(["integrity-Levels/stage01.json"], integrity);
        Assert.Single(root.GetProperty("Sheets").EnumerateArray());
    }
}

[Collection(UserDataCollection.Name)]
public class RomFolderTests
{
    [Fact]
    public void AScannedFolderListsItsCartridgesAndMarksAnUnknownOneWithItsSha1()
    {
        // The scanned folder is made fresh, so the scan sees only the two files written here.
        string folder = Directory.CreateTempSubdirectory("kv-roms-").FullName;
        // The current value is kept and put back in finally, so the setting does not leak into
        // later tests.
        string? previous = Environment.GetEnvironmentVariable("KINGSVALLEY_ROM_DIR");
        try
        {
            // A 128 KiB image built from a simple byte pattern.
            byte[] image = [.. Enumerable.Range(0, 0x20000).Select(i => (byte)(i * 31 + 7))];
            File.WriteAllBytes(Path.Combine(folder, "mystery.rom"), image);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a cartridge");
            Environment.SetEnvironmentVariable("KINGSVALLEY_ROM_DIR", folder);

            // The text file is not listed; only the .rom file comes back.
            var rom = Assert.Single(RomFolderManager.ScanRoms());
            Assert.Equal("mystery.rom", rom.FileName);
            Assert.Equal(ScannedRomFlavor.Unknown, rom.Flavor);
            Assert.False(rom.IsSupported);
            // An unknown image still carries its SHA-1, in upper-case hex.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(image)), rom.Sha1);
        }
        finally
        {
            Environment.SetEnvironmentVariable("KINGSVALLEY_ROM_DIR", previous);
            Directory.Delete(folder, recursive: true);
        }
    }
}
