using System.Text.Json.Nodes;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxGraphics.Formats;
using KingsValley.Core.Stages;
using KingsValley.Tests.Core;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.SystemMenu;

/// <summary>
/// The system menu as a player uses it: Esc, the arrows and Enter pressed on the program's display,
/// or the program's own KINGSVALLEY_SYSMENU script (save: slot 1 saved at frame 75; load: slot 1
/// loaded at frame 75). Rows: CONTINUE, MUSIC, SOUND, AUDIO, GRAPHICS, SCREEN, TITLE LOGO,
/// ROM SETUP, RESET DATA, QUIT GAME; in a stage SAVE STATE, LOAD STATE and RETRY STAGE follow
/// CONTINUE and MAIN MENU comes before QUIT GAME; the setup screen has no ROM SETUP.
/// </summary>
[Collection(ProgramCollection.Name)]
public sealed class SystemMenuTests
{
    /// <summary>Stage 1: soul stones and a pickaxe on the way right, a mummy's coffin further on.</summary>
    private static readonly Dictionary<int, string> Stages = new()
    {
        [1] = new StageJson(1).Room(0, 0).Start(1, 32, 160).SoulStone(1, 64, 160).Item(ItemKind.Pickaxe, 1, 80, 160)
            .SoulStone(1, 120, 160).Coffin(EnemyKind.Mummy, 1, 176, 160).Exit(1, 208, 144).Build(),
    };

    [Fact]
    public void MusicSoundAndAudioProfileAreKeptForTheNextStart()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string next = AudioProfile.Next("original", 1).Name;
        PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Down", "Return", "Down", "Return", "Down", "Right");
            keys.WaitFor($"[GameAudio] audio profile: {next}");
            keys.Press("Up", "Up", "Up", "Up", "Return");
        });
        var save = SaveJson(game);
        Assert.False(save["MusicEnabled"]!.GetValue<bool>());
        Assert.False(save["SfxEnabled"]!.GetValue<bool>());
        Assert.Equal(next, save["AudioProfile"]!.GetValue<string>());

        // The next start plays with the kept profile, and MUSIC turns on again from its kept OFF.
        var result = PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Down", "Return", "Up", "Up", "Return");
        });
        Assert.Contains($"(profile {next})", result.Log);
        save = SaveJson(game);
        Assert.True(save["MusicEnabled"]!.GetValue<bool>());
        Assert.False(save["SfxEnabled"]!.GetValue<bool>());
    }

    [Fact]
    public void GraphicsAndF11CycleToACustomArtSetThatIsKeptForTheNextStart()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        // A custom set beside the extracted one: the program reads its Content folder only from
        // beside itself (RomContent.Initialize is called without a folder).
        string custom = Path.Combine(GameProcess.ProgramDirectory, "Content", "ArtSets", "sysmenu-test");
        Directory.CreateDirectory(Path.Combine(custom, "Art"));
        try
        {
            var result = PlayerKeys.Run(game, "menu", keys =>
            {
                OpenMenu(keys, "MainMenuScene");
                keys.Press("Down", "Down", "Down", "Down", "Right");
                keys.WaitFor("[GfxVariant] art: SYSMENU-TEST (sysmenu-test, root");
                keys.Press("Escape");
                keys.WaitFor("[SystemMenu] closed");
                keys.Press("F11");
                keys.WaitFor("[GfxVariant] art: MSX2 (msx2, root");
                keys.Press("F11");
                keys.WaitFor("[GfxVariant] art: SYSMENU-TEST (sysmenu-test, root", 2);
                OpenMenu(keys, "MainMenuScene", 2);
                keys.Press("Up", "Return");
            });
            Assert.Contains("[GfxVariant] sets: msx2=MSX2, sysmenu-test=SYSMENU-TEST", result.Log);
            Assert.Equal("sysmenu-test", SaveJson(game)["GfxRom"]!.GetValue<string>());
            Assert.Equal("sysmenu-test", SaveJson(game)["OriginalGfxRom"]!.GetValue<string>());

            result = game.Run("menu");
            Assert.Contains("[GfxVariant] art: SYSMENU-TEST (sysmenu-test, Msx2, root", result.Log);
        }
        finally
        {
            Directory.Delete(custom, recursive: true);
            if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(custom)!).Any())
                Directory.Delete(Path.GetDirectoryName(custom)!);
        }
    }

    [Fact]
    public void ScreenGoesFullScreenAndIsKeptForTheNextStart()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Down", "Down", "Down", "Down", "Down", "Return");
            keys.WaitFor("Full screen (borderless window): True");
            // Closed and opened again: the window's change moves the pointer over another row.
            keys.Press("Escape");
            OpenMenu(keys, "MainMenuScene", 2);
            keys.Press("Up", "Return");
        });
        Assert.True(SaveJson(game)["FullScreen"]!.GetValue<bool>());

        // A screenshot run ignores the saved mode; a run that ends by its keys does not.
        var result = PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Up", "Return");
        });
        Assert.Contains("Full screen (borderless window): True", result.Log);
    }

    [Fact]
    public void TitleLogoSwitchesToEnglishAndIsKeptForTheNextStart()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game);
        File.Copy(Path.Combine(generation, "Screens", "title.bin"), Path.Combine(generation, "Screens", "title_en.bin"));
        PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Down", "Down", "Down", "Down", "Down", "Down", "Return");
            keys.WaitFor("[SystemMenu] titulo: English");
            keys.Press("Up", "Up", "Up", "Up", "Up", "Up", "Up", "Return");
        });
        Assert.Equal("en", SaveJson(game)["TitleLanguage"]!.GetValue<string>());

        var result = game.Run("menu");
        Assert.Contains("[RomContent] title: English", result.Log);
    }

    [Fact]
    public void SaveStateWritesTheSlotJsonAndItsThumbnailOfTheScreen()
    {
        using var game = new GameProcess();
        ContentSet.Write(game, Stages);
        Play(game, "0-200 R");
        game.Environment["KINGSVALLEY_SYSMENU"] = "save";
        game.Environment["KINGSVALLEY_CAPTURE_DIR"] = Path.Combine(game.Root, "frames");
        game.Environment["KINGSVALLEY_CAPTURE_FROM"] = "0";
        game.Environment["KINGSVALLEY_CAPTURE_TO"] = "90";
        Assert.Equal(0, game.Run("level").ExitCode);

        // The player walked right over the first soul stone and the pickaxe before the menu opened.
        var slot = Slot(game, 1);
        Assert.Equal((1, 1, "original"), (slot["Slot"]!.GetValue<int>(), slot["Stage"]!.GetValue<int>(),
            slot["Run"]!["CampaignId"]!.GetValue<string>()));
        Assert.True(slot["Score"]!.GetValue<int>() > 0);
        Assert.True(slot["Session"]!["Player"]!["X"]!.GetValue<int>() > 80);
        Assert.Equal((int)ItemKind.Pickaxe, slot["Session"]!["Player"]!["Holding"]!.GetValue<int>());
        Assert.Single(slot["Session"]!["SoulStones"]!.AsArray());

        // The thumbnail is the screen as it was (one of the frames before the menu), the right way up.
        var thumb = PngRgba.Decode(File.ReadAllBytes(Path.Combine(game.UserData, "savestates", "slot1.png")));
        Assert.Equal((128, 106), (thumb.Width, thumb.Height));
        var frames = Directory.GetFiles(Path.Combine(game.Root, "frames")).Select(f => PngRgba.Decode(File.ReadAllBytes(f))).ToList();
        double upright = frames.Min(f => Mismatch(thumb, f, flipped: false)), flipped = frames.Min(f => Mismatch(thumb, f, flipped: true));
        Assert.True(upright < 0.01 && flipped > 0.05, $"upright {upright:P1}, upside down {flipped:P1}");
    }

    [Fact]
    public void LoadStateOnTheNextStartPutsTheStageBackAsSaved()
    {
        using var game = new GameProcess();
        var saved = SavedStage(game);

        // A fresh start, the player standing at the stage's start: slot 1 is loaded at frame 75, then
        // saved again to slot 2 at once.
        game.Environment.Remove("KINGSVALLEY_INPUT");
        game.Environment.Remove("KINGSVALLEY_SCREENSHOT_FRAME");
        game.Environment["KINGSVALLEY_SYSMENU"] = "load";
        var result = PlayerKeys.Run(game, "level", keys =>
        {
            keys.WaitFor("[GameScene] Restored SaveState slot 1");
            keys.PressUntil("Escape", "[SystemMenu] opened", 2);
            SaveTo(keys, game, 2);
            keys.Press("Escape", "Up", "Up", "Return");
        });
        Assert.Contains($"Restored SaveState slot 1: Stage 1, Room 1, Score {saved["Score"]}", result.Log);
        AssertSameStage(saved, Slot(game, 2));
    }

    [Fact]
    public void AStateOfAnotherCampaignIsRefused()
    {
        using var game = new GameProcess();
        var saved = SavedStage(game);
        saved["Run"]!["CampaignId"] = "contest";
        File.WriteAllText(Path.Combine(game.UserData, "savestates", "slot1.json"), saved.ToJsonString());

        game.Environment["KINGSVALLEY_SYSMENU"] = "load";
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "120";
        var result = game.Run("level");
        Assert.Equal(0, result.ExitCode);
        Assert.DoesNotContain("Restored SaveState", result.Log);
        Assert.DoesNotContain("[SystemMenu] closed", result.Log);
        Assert.DoesNotContain("Failed to load", result.Log);
    }

    [Fact]
    public void RetryStageRestartsTheStage()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        // A stage without enemies and a run with one rest to spare, so the retry is the only death
        // and not the last life.
        game.Environment["KINGSVALLEY_PASSWORD"] = "TRYAGAIN";
        var result = PlayerKeys.Run(game, "level", keys =>
        {
            keys.WaitFor("[GameScene] stage 1 ");
            keys.PressUntil("Escape", "[SystemMenu] opened");
            keys.Press("Down", "Down", "Down", "Return");
            keys.WaitFor("[GameScene] stage 1 ", 2);
            keys.PressUntil("Escape", "[SystemMenu] opened", 2);
            keys.Press("Up", "Return");
        });
        Assert.DoesNotContain("GameOverScene", result.Log);
    }

    [Fact]
    public void MainMenuRomSetupAndQuitGameGoWhereTheySay()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        var result = PlayerKeys.Run(game, "level", keys =>
        {
            keys.WaitFor("[GameScene] stage 1 ");
            keys.PressUntil("Escape", "[SystemMenu] opened");
            keys.Press("Up", "Up", "Return");
            OpenMenu(keys, "MainMenuScene", 2);
            keys.Press("Up", "Up", "Up", "Return");
            OpenMenu(keys, "FirstRunScene", 3);
            keys.Press("Up", "Return");
        });
        Assert.Contains("[Program] Finished", result.Log);
        Assert.DoesNotContain("GameOverScene", result.Log);
    }

    [Fact]
    public void AClickOnTheRowThePointerMovedOntoActivatesIt()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        game.Environment["KINGSVALLEY_WINDOW"] = "256x212";
        var result = PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            // QUIT GAME, the tenth row: the pointer's move selects it, then the click activates it.
            keys.Click(60, 120);
        });
        Assert.Contains("[Program] Finished", result.Log);
    }

    [Fact]
    public void ResetDataAsksAndOnYesRemovesTheExtractedDataOfEveryVariant()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string[] variants = ["msx1", "msx2", "msx2-contest"];
        foreach (string variant in variants.Except(["msx2"]))
        {
            ContentSet.WriteAudio(game.CollectionRoot, variant);
            Directory.CreateDirectory(GraphicsLayout.GetRoot(game.CollectionRoot, "kings-valley-2", variant));
        }
        string[] Remaining() => [.. Directory.GetFileSystemEntries(Path.Combine(game.CollectionRoot, "kings-valley-2"), "*", SearchOption.AllDirectories)
            .Where(path => Path.GetFileName(path) is "Audio" or "Graphics")];
        Assert.Equal(6, Remaining().Length);

        PlayerKeys.Run(game, "menu", keys =>
        {
            OpenMenu(keys, "MainMenuScene");
            keys.Press("Up", "Up", "Return");
            // It asks, CANCEL first: Enter keeps everything.
            keys.WaitFor("[Nez] scene: FirstRunScene");
            Thread.Sleep(500);
            keys.Press("Return");
            Thread.Sleep(500);
            Assert.Equal(6, Remaining().Length);
            // RESET DATA again, and yes.
            keys.PressUntil("Escape", "[SystemMenu] opened", 2);
            keys.Press("Up", "Up", "Up", "Return");
            keys.WaitFor("[Nez] scene: FirstRunScene", 2);
            Thread.Sleep(500);
            keys.Press("Left", "Return");
            keys.WaitFor("[RomFolderManager] Removed extracted data", 6);
            keys.PressUntil("Escape", "[SystemMenu] opened", 3);
            keys.Press("Up", "Return");
        });
        Assert.Empty(Remaining());
    }

    [Fact]
    public void ALoadAfterTheStageChangedBringsBackTheSlotItWasAskedFor()
    {
        using var game = new GameProcess();
        ContentSet.Write(game, Stages);
        // Invincible, so the mummy that comes out of its coffin (at tick 80) can't end the run. The
        // player starts on the first soul stone (not where the stage puts him), and walks right from
        // tick 100.
        game.Environment["KINGSVALLEY_PASSWORD"] = "FESTIVAL";
        game.Environment["KINGSVALLEY_PLAYER"] = "1,56,160";
        Play(game, "100-150 R");
        PlayerKeys.Run(game, "level", keys =>
        {
            keys.WaitFor("[GameScene] stage 1 ");
            keys.PressUntil("Escape", "[SystemMenu] opened");
            SaveTo(keys, game, 1);
            keys.Press("Escape", "Escape");
            // The stage changes: the mummy comes out, the player takes the soul stone and the pickaxe.
            Thread.Sleep(8000);
            keys.PressUntil("Escape", "[SystemMenu] opened", 2);
            SaveTo(keys, game, 3);
            keys.Press("Escape", "Down", "Return", "Return");
            keys.WaitFor("[GameScene] Restored SaveState slot 1");
            keys.PressUntil("Escape", "[SystemMenu] opened", 3);
            SaveTo(keys, game, 2);
            keys.Press("Escape", "Up", "Up", "Return");
        });
        var (first, changed, loaded) = (Slot(game, 1), Slot(game, 3), Slot(game, 2));
        Assert.Equal([1, 3, 2], new[] { first, changed, loaded }.Select(s => s["Slot"]!.GetValue<int>()));
        Assert.All(new[] { 1, 2, 3 }, n => Assert.True(File.Exists(Path.Combine(game.UserData, "savestates", $"slot{n}.png"))));
        Assert.NotEqual(first["Score"]!.GetValue<int>(), changed["Score"]!.GetValue<int>());
        Assert.NotEqual(Player(first), Player(changed));
        Assert.NotEmpty(changed["Session"]!["Enemies"]!.AsArray());
        AssertSameStage(first, loaded);
    }

    [Fact]
    public void ADamagedSlotFileLoadsNothingAndIsSavedOverWhole()
    {
        using var game = new GameProcess();
        ContentSet.Write(game, Stages);
        string slots = Path.Combine(game.UserData, "savestates");
        Directory.CreateDirectory(slots);
        File.WriteAllText(Path.Combine(slots, "slot1.json"), "{\"Slot\": 1, \"Session\": {\"Player\": ");
        File.WriteAllText(Path.Combine(slots, "slot1.png"), "not a picture");
        game.Environment["KINGSVALLEY_SYSMENU"] = "load";
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "120";
        var result = game.Run("level");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("[SaveStateService] Failed to load slot 1", result.Log);
        Assert.Contains("[SystemMenu] Failed to load slot 1 preview", result.Log);
        Assert.DoesNotContain("Restored SaveState", result.Log);

        game.Environment["KINGSVALLEY_SYSMENU"] = "save";
        game.Run("level");
        Assert.Equal(1, Slot(game, 1)["Slot"]!.GetValue<int>());
        Assert.Equal(128, PngRgba.Decode(File.ReadAllBytes(Path.Combine(slots, "slot1.png"))).Width);
    }

    private static void OpenMenu(PlayerKeys keys, string scene, int times = 1)
    {
        keys.WaitFor($"[Nez] scene: {scene}");
        keys.PressUntil("Escape", "[SystemMenu] opened", times);
    }

    /// <summary>From the open in-stage menu: SAVE STATE, the slot, Enter; waits for its file.</summary>
    private static void SaveTo(PlayerKeys keys, GameProcess game, int slot)
    {
        string path = Path.Combine(game.UserData, "savestates", $"slot{slot}.json");
        if (File.Exists(path)) File.Delete(path);
        keys.Press("Down", "Return");
        for (int i = 1; i < slot; i++) keys.Press("Down");
        keys.Press("Return");
        PlayerKeys.WaitForFile(path);
    }

    /// <summary>A stage run with no stage intro and the scripted input.</summary>
    private static void Play(GameProcess game, string input)
    {
        string path = Path.Combine(game.Root, "input.txt");
        File.WriteAllText(path, input);
        game.Environment["KINGSVALLEY_INPUT"] = path;
        game.Environment["KINGSVALLEY_SKIP_LEVELSTART"] = "1";
    }

    private static JsonNode SaveJson(GameProcess game) => JsonNode.Parse(File.ReadAllText(Path.Combine(game.UserData, "save.json")))!;

    /// <summary>Plays the stage a little, saves it to slot 1 with the code's own script, and returns the slot.</summary>
    private static JsonNode SavedStage(GameProcess game)
    {
        ContentSet.Write(game, Stages);
        Play(game, "0-200 R");
        game.Environment["KINGSVALLEY_SYSMENU"] = "save";
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "90";
        game.Run("level");
        return Slot(game, 1);
    }

    private static JsonNode Slot(GameProcess game, int slot) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(game.UserData, "savestates", $"slot{slot}.json")))!;

    private static string Player(JsonNode slot) =>
        string.Join(",", new[] { "X", "Y", "Holding" }.Select(key => slot["Session"]!["Player"]![key]!.ToJsonString()));

    /// <summary>
    /// The same player, items, soul stones, enemies, score, room, run and coffins (the stage ran on
    /// for a moment between the load and the second save: the coffin's count went on).
    /// </summary>
    private static void AssertSameStage(JsonNode expected, JsonNode actual)
    {
        string Part(JsonNode slot, string path) => path.Split('.').Aggregate(slot, (node, key) => node[key]!).ToJsonString();
        foreach (string path in new[] { "Score", "Room", "Lives", "Run.Stage", "Run.StageScore", "Session.Items", "Session.SoulStones",
                     "Session.Enemies", "Session.DoorOpen" })
            Assert.True(Part(expected, path) == Part(actual, path), $"{path}: {Part(expected, path)} then {Part(actual, path)}");
        Assert.Equal(Player(expected), Player(actual));
        string Coffins(JsonNode slot) => string.Join(";", slot["Session"]!["Coffins"]!.AsArray().Select(c => $"{c!["X"]},{c["Armed"]},{c["Open"]}"));
        Assert.Equal(Coffins(expected), Coffins(actual));
    }

    /// <summary>The share of thumbnail pixels unlike the frame sampled as the thumbnail samples it (256x212 design area, centred).</summary>
    private static double Mismatch(PngRgba thumb, PngRgba frame, bool flipped)
    {
        int scale = Math.Min(frame.Width / 256, frame.Height / 212);
        int left = (frame.Width - 256 * scale) / 2, top = (frame.Height - 212 * scale) / 2, unlike = 0;
        for (int y = 0; y < thumb.Height; y++)
            for (int x = 0; x < thumb.Width; x++)
            {
                int sy = top + (flipped ? thumb.Height - 1 - y : y) * 212 * scale / thumb.Height, sx = left + x * 256 * scale / thumb.Width;
                if (!thumb.Pixels.AsSpan((y * thumb.Width + x) * 4, 3).SequenceEqual(frame.Pixels.AsSpan((sy * frame.Width + sx) * 4, 3))) unlike++;
            }
        return unlike / (double)(thumb.Width * thumb.Height);
    }
}
