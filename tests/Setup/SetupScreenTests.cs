/*
 * Drives the built program on its setup scene through Keyboard, then checks the log lines it wrote
 * and pixels of its final screenshot. Pixel maps a point of the design area onto the screenshot's
 * scale, and Button reads a point just inside a button's rectangle. Because of that mapping, the
 * colour checks hold at any window size. Image and Zip make cartridge files whose content differs
 * with each seed. CartridgeFileTests and ExtractionRunTests use them too.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Garmetix.MsxGraphics.Formats;
using KingsValley.Engine.Extraction;
using KingsValley.Engine.Scenes;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Setup;

/// <summary>The CARTRIDGE SETUP screen, run as a player runs it: keys in the window, then its log and screenshot.</summary>
[Collection(ProgramCollection.Name)]
public sealed class SetupScreenTests
{
    /// <summary>
    /// Expected RGB fills: Green for a READY TO PLAY status tag, DisabledFill for a disabled
    /// button, and Selected for the highlighted ROM row.
    /// </summary>
    private static readonly (byte, byte, byte) Green = (96, 255, 96), DisabledFill = (10, 16, 44), Selected = (0, 70, 180);

    [Fact]
    public void StatusRowsShowWhatIsExtractedAndScanListsTheRomFolderAgain()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        File.WriteAllBytes(Path.Combine(game.RomDirectory, "mystery.rom"), Image(1));
        var keyboard = new Keyboard(game, "firstrun");
        // later.zip is written only after the screen has opened, so the notice counting 2 ROMs
        // shows that r rescanned the folder.
        Zip(Path.Combine(game.RomDirectory, "later.zip"), Image(2));
        keyboard.Press("r");
        keyboard.WaitFor("[FirstRun] notice: REFRESHED: 2 ROM(S) DETECTED.");
        var shot = Screenshot(keyboard.Finish());

        // Only the MSX2 row is READY TO PLAY (green), from the content set.
        bool GreenRow(int row) => Enumerable.Range(FirstRunLayout.StatusTagColumn.X, FirstRunLayout.StatusTagColumn.Width)
            .Any(x => Enumerable.Range(0, 7).Any(y => Pixel(shot, x, FirstRunLayout.Status.Y + 2 + row * 9 + y) == Green));
        Assert.Equal([false, true, false], new[] { GreenRow(0), GreenRow(1), GreenRow(2) });
        // Both files are listed by name (later.zip first) and the selection stayed on mystery.rom;
        // neither can be extracted, and PLAY is on.
        var rows = FirstRunLayout.GetRomItemRects(3);
        // Row 0 (later.zip) has an unselected fill, row 1 (mystery.rom) has the Selected fill, and
        // row 2, past the two files, has another fill. Each row is sampled one pixel inside its
        // corner.
        Assert.Equal((0, 0, 56), Pixel(shot, rows[0].X + 1, rows[0].Y + 1));
        Assert.Equal(Selected, Pixel(shot, rows[1].X + 1, rows[1].Y + 1));
        Assert.Equal((0, 0, 40), Pixel(shot, rows[2].X + 1, rows[2].Y + 1));
        Assert.Equal(DisabledFill, Button(shot, FirstRunLayout.ExtractButtonIndex));
        Assert.NotEqual(DisabledFill, Button(shot, FirstRunLayout.PlayButtonIndex));
    }

    [Fact]
    public void TheRomGuideOpensAtTheRequestedPageAndPagesOn()
    {
        using var game = new GameProcess();
        // Asking for page 99 opens the guide on its last page, 18 of 18, and Return then wraps to
        // page 1.
        game.Environment["KINGSVALLEY_ROM_GUIDE"] = "99";
        var keyboard = new Keyboard(game, "firstrun");
        keyboard.WaitFor("[FirstRun] dialog: ROM GUIDE 18/18");
        keyboard.Press("Return");
        keyboard.WaitFor("[FirstRun] dialog: ROM GUIDE 1/18");
        // Return moves to page 2, Escape closes the guide, and h opens it again at page 1, as the
        // page list below records.
        keyboard.Press("Return", "Escape", "h");
        var result = keyboard.Finish();

        // l[19..] drops the 19-character "[FirstRun] dialog: " prefix, and the split at ':' drops
        // the page text, leaving names such as "ROM GUIDE 2/18".
        string[] pages = [.. result.Log.Split('\n').Where(l => l.StartsWith("[FirstRun] dialog: ROM GUIDE")).Select(l => l[19..].Split(':')[0])];
        Assert.Equal(["ROM GUIDE 18/18", "ROM GUIDE 1/18", "ROM GUIDE 2/18", "ROM GUIDE 1/18"], pages);
        // Page 2 shows GuidePage(1), so GuidePage counts from zero.
        Assert.Contains("ROM GUIDE 2/18: " + SupportedCartridges.GuidePage(1), result.Log);
        Assert.Contains(SupportedCartridges.ConvertedIoSha1.ToUpperInvariant(), result.Log);
        // Escape closed the page and left the setup screen to the keyboard.
        Assert.DoesNotContain("[SystemMenu] opened", result.Log);
        Assert.Equal((255, 224, 96), Pixel(Screenshot(result), FirstRunLayout.Dialog.X, FirstRunLayout.Dialog.Y + 10));
    }

    /// <summary>
    /// The dialog is answered by a shell script that is given its mode through UnixFileMode, so the
    /// test is marked unsupported on Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void ABrowsedFileThatCannotBeReadOrIsUnknownIsRefusedAndCannotBeExtracted()
    {
        using var game = new GameProcess();
        // The desktop's file dialog, answered by the player: first an empty file, then an unknown image.
        string picks = Path.Combine(game.Root, "picks"), empty = Path.Combine(game.Root, "empty.rom"), unknown = Path.Combine(game.Root, "mine.rom");
        File.WriteAllBytes(empty, []);
        File.WriteAllBytes(unknown, Image(3));
        File.WriteAllLines(picks, [empty, unknown]);
        string bin = Directory.CreateDirectory(Path.Combine(game.Root, "bin")).FullName, zenity = Path.Combine(bin, "zenity");
        // Each call of the zenity script prints the first line of picks and then deletes that line
        // with sed. Successive browses therefore get the empty file first and mine.rom second.
        File.WriteAllText(zenity, $"#!/bin/sh\nhead -n1 '{picks}'\nsed -i 1d '{picks}'\n");
        File.SetUnixFileMode(zenity, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // bin goes first on PATH, so the program finds this script before any other zenity.
        game.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");

        var keyboard = new Keyboard(game, "firstrun");
        keyboard.Press("s");
        keyboard.WaitFor("[FirstRun] dialog: CANNOT READ CARTRIDGE");
        keyboard.Press("Return", "s");
        keyboard.WaitFor("[FirstRun] dialog: UNSUPPORTED CARTRIDGE: THIS REVISION HAS NOT BEEN VERIFIED YET. SHA-1: " +
            Convert.ToHexString(SHA1.HashData(Image(3))));
        // OK, then EXTRACT SELECTED (where the focus went), then SCAN: the picked file stays listed.
        keyboard.Press("Return", "Return", "r");
        keyboard.WaitFor("[FirstRun] notice: REFRESHED: 1 ROM(S) DETECTED.");
        var result = keyboard.Finish();

        Assert.Contains("[FirstRun] button: EXTRACT SELECTED", result.Log);
        // The button was pressed, yet no AudioBootstrap line was logged, so the unsupported file
        // did not start an extraction.
        Assert.DoesNotContain("[AudioBootstrap]", result.Log);
        var shot = Screenshot(result);
        // The single row holds the browsed file, which is still selected after the scan.
        Assert.Equal(Selected, Pixel(shot, FirstRunLayout.GetRomItemRects(1)[0].X + 1, FirstRunLayout.GetRomItemRects(1)[0].Y + 1));
        Assert.Equal(DisabledFill, Button(shot, FirstRunLayout.ExtractButtonIndex));
    }

    [Fact]
    public void F12OpensTheSetupScreenFromAnotherScene()
    {
        using var game = new GameProcess();
        var keyboard = new Keyboard(game, "gameover");
        keyboard.WaitFor("[Nez] scene: GameOverScene");
        keyboard.Press("F12");
        keyboard.WaitFor("[Nez] scene: FirstRunScene");
        var result = keyboard.Finish();
        Assert.Contains("[Debug] F12 shortcut", result.Log);
        // No content was written, so the setup screen reached through F12 shows PLAY disabled.
        Assert.Equal(DisabledFill, Button(Screenshot(result), FirstRunLayout.PlayButtonIndex));
    }

    [Fact]
    public void ResetDataRemovesTheExtractedContentOnlyOnceConfirmedAndKeepsTheRoms()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string rom = Path.Combine(game.RomDirectory, "mine.rom"), cartridge = Path.Combine(game.CollectionRoot, "kings-valley-2");
        File.WriteAllBytes(rom, Image(4));
        var keyboard = new Keyboard(game, "firstrun");
        // The confirmation starts on CANCEL.
        keyboard.Press("Delete");
        keyboard.WaitFor("[FirstRun] dialog: RESET EXTRACTED DATA?");
        // Return picks CANCEL and closes the dialog. Delete opens it again, Left moves off CANCEL,
        // and Return confirms.
        keyboard.Press("Return", "Delete", "Left", "Return");
        keyboard.WaitFor("[FirstRun] notice: EXTRACTED DATA RESET.");
        var result = keyboard.Finish();

        // CANCEL kept the content: the confirmed reset found it still there and removed graphics and audio.
        Assert.Equal(2, result.Log.Split("[FirstRun] dialog: RESET EXTRACTED DATA?").Length - 1);
        // The msx2 folder must still exist, since enumerating it would throw otherwise, but it
        // holds no subfolders after the reset.
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(cartridge, "msx2")));
        Assert.True(File.Exists(rom));
        Assert.Equal(DisabledFill, Button(Screenshot(result), FirstRunLayout.PlayButtonIndex));
    }

    [Fact]
    public void PlayLeadsFromTheSetupScreenToTheGameOnceContentIsThere()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        var keyboard = new Keyboard(game, "firstrun", screenshotFrame: 240);
        keyboard.Press("p");
        keyboard.WaitFor("[Nez] scene: MainMenuScene");
        var result = keyboard.Finish();
        Assert.Contains("[FirstRun] Launching game with MSX2", result.Log);
        Assert.True(result.ScreenshotHasDetail);
    }

    /// <summary>
    /// Each image is 0x20000 bytes (131072), and byte i is i * (2 * seed + 1) + seed truncated to a
    /// byte. For example, seed 1 starts 1, 4, 7 and seed 2 starts 2, 7, 12, so each seed gives its
    /// own content and SHA-1.
    /// </summary>
    internal static byte[] Image(int seed) => [.. Enumerable.Range(0, 0x20000).Select(i => (byte)(i * (2 * seed + 1) + seed))];

    /// <summary>
    /// Writes a single entry, KV2.ROM, that holds the image; InspectRomFile reports its size and
    /// SHA-1 for the whole zip.
    /// </summary>
    internal static void Zip(string path, byte[] image)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var entry = archive.CreateEntry("KV2.ROM").Open();
        entry.Write(image);
    }

    private static PngRgba Screenshot(GameResult result) => PngRgba.Decode(File.ReadAllBytes(result.Screenshot));

    /// <summary>The colour at a point of the 256x212 design area.</summary>
    private static (byte, byte, byte) Pixel(PngRgba png, int x, int y)
    {
        // scale is the screenshot width over the design width, and adding scale / 2 samples the
        // middle of the block. At scale 3, design point (10, 5) reads screen pixel (31, 16); the
        // index is multiplied by 4 for RGBA, and alpha is dropped.
        int scale = png.Width / FirstRunLayout.DesignWidth, at = ((y * scale + scale / 2) * png.Width + x * scale + scale / 2) * 4;
        return (png.Pixels[at], png.Pixels[at + 1], png.Pixels[at + 2]);
    }

    private static (byte, byte, byte) Button(PngRgba png, int index) =>
        Pixel(png, FirstRunLayout.GetButtonRects()[index].X + 2, FirstRunLayout.GetButtonRects()[index].Y + 2);
}
