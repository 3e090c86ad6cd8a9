/*
 * Each test drives the game through GameProcess and checks what it draws, logs and saves. It
 * writes a content generation with ContentSet and may swap in a ladder or pit stage. It sets
 * KINGSVALLEY_ environment variables for the start page, level, password or graphics variant, then
 * captures a range of frames, sometimes under an input script. Assertions read pixels, sprite
 * names and text at screen positions from the frames, along with lines from the game log and the
 * save file's JSON. The HUD row at y 202 holds the stage number at x 176 and the rest count at x
 * 224. The collection attribute keeps these tests from running in parallel with each other.
 */
using System.Text.Json.Nodes;
using KingsValley.Core.Gameplay;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Play;

/// <summary>
/// The menu and play jobs from the program's start, on the content set, driven by the program's own
/// variables. Frames are numbered on the fixed clock: 60 a second, the play at 30 ticks a second.
/// </summary>
[Collection(ProgramCollection.Name)]
public sealed class JobTests
{
    /// <summary>
    /// The colour passed to Text for gold lines, such as the continue offer and the ending card's
    /// heading.
    /// </summary>
    private static readonly (int, int, int) Gold = (255, 215, 0);
    /// <summary>Walk right onto the knife and to the ladder, climb, walk to the soul stone and the door, press action at the end.</summary>
    private const string LadderScript = "0-29 R\n30-60 U\n61-120 R\n567-640 A\n";
    /// <summary>Walk right onto the pickaxe, then dig the soft floor ahead.</summary>
    private const string PitScript = "0-19 R\n22-23 A\n";
    /// <summary>
    /// Find matches any of these fourteen vick_s1 frame names as the player holding the knife, and
    /// Dying lists the eight death frames.
    /// </summary>
    private static readonly string[] HoldingKnife = [.. Enumerable.Range(0, 14).Select(p => $"vick_s1_{p:00}")];
    private static readonly string[] Dying = [.. Enumerable.Range(0, 8).Select(p => $"vick_d_{p:00}")];

    /// <summary>The placeholder screens' colour 5 (grey 85 in the screen format's 3-bit levels), at x = 5 mod 16.</summary>
    private static readonly (int, int, int) ScreenGrey = (72, 72, 72);

    /// <summary>Starts the stage as the ladder stage and plays it to its clear, saving the one frame given.</summary>
    private static PlayResult ClearLadderStage(GameProcess game, int stage, int frame)
    {
        // Only the given stage is replaced, KINGSVALLEY_LEVEL makes the level start open on it,
        // and the capture covers just the one frame.
        string generation = ContentSet.Write(game, new Dictionary<int, string> { [stage] = ContentSet.LadderStage(stage) });
        game.Environment["KINGSVALLEY_LEVEL"] = stage.ToString();
        return game.Capture(generation, "level", frame, frame, LadderScript);
    }

    /// <summary>
    /// The save file the run left, parsed as JSON, from which the tests read HiScore, TotalScore
    /// and the completed-level lists.
    /// </summary>
    private static JsonNode Save(PlayResult run) => JsonNode.Parse(File.ReadAllText(run.SaveFile))!;

    [Fact]
    public void TheSplashOpensTheTitleMenu()
    {
        using var game = new GameProcess();
        // With no start page the run begins at the splash, read at frame 20, and reaches the title
        // menu by frame 600.
        var run = game.Capture(ContentSet.Write(game), null, 20, 600);

        Assert.True(run.Logged("[Nez] scene: SplashScene", "[Nez] scene: MainMenuScene", "music 'title'"), run.Game.Log);
        Assert.Equal(ScreenGrey, run.Frame(20)[5, 5]);
        var title = run.Frame(600);
        Assert.Equal(ScreenGrey, title[5, 100]);
        Assert.True(title.Shows("title_cursor", 56, 140));
    }

    [Fact]
    public void TheStartSelectAndPasswordPagesOpen()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game);
        // KINGSVALLEY_MENU_PAGE picks the page the menu start opens on, and one generation serves
        // both runs.
        game.Environment["KINGSVALLEY_MENU_PAGE"] = "select";
        var select = game.Capture(generation, "menu", 30, 30).Frame(30);
        game.Environment["KINGSVALLEY_MENU_PAGE"] = "password";
        var password = game.Capture(generation, "menu", 30, 30).Frame(30);

        Assert.Equal(ScreenGrey, select[5, 100]);
        // The arrow on one of the three rows (the virtual display's pointer rests on the window's middle row).
        Assert.Contains(new[] { 81, 97, 113 }, y => select.Shows("arrow", 80, y));
        Assert.Equal("INPUT PASSWORD", password.Text(72, 88, 14));
        // The password page is black at the spot where the select page shows the placeholder
        // screen's grey.
        Assert.Equal((0, 0, 0), password[5, 100]);
    }

    [Fact]
    public void ANewGameGoesThroughTheIntroIntoStageOne()
    {
        using var game = new GameProcess();
        var run = game.Capture(ContentSet.Write(game), "intro", 850, 850);

        Assert.True(run.Logged("[Nez] scene: WorldMapScene", "music 'world_map'", "[Nez] scene: GameScene", "[GameScene] stage 1 "), run.Game.Log);
        var stage = run.Frame(850);
        // By frame 850 the intro has handed over to stage 1, whose banner and stage counter are
        // read as text.
        Assert.Equal("STAGE 01", stage.Text(96, 92, 8));
        Assert.Equal("01", stage.Text(176, 202, 2));
    }

    [Fact]
    public void AStagePasswordStartsItsStageAndAWrongOneIsRefused()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game);
        game.Environment["KINGSVALLEY_PASSWORD"] = StagePassword.Encode(3, 2);
        var stage = game.Capture(generation, "level", 60, 60).Frame(60);
        game.Environment["KINGSVALLEY_PASSWORD"] = "WRONGONE";
        var wrong = game.Capture(generation, "level", 60, 60).Frame(60);

        // Encode(3, 2) starts stage 3 with a rest of 02, while a password that does not decode
        // starts stage 1 with a rest of 00.
        Assert.Equal(("STAGE 03", "02"), (stage.Text(96, 92, 8), stage.Text(224, 202, 2)));
        Assert.Equal(("STAGE 01", "00"), (wrong.Text(96, 92, 8), wrong.Text(224, 202, 2)));
    }

    [Fact]
    public void FestivalMakesThePlayerInvincibleAndTryagainOffersAContinue()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game, new Dictionary<int, string> { [1] = ContentSet.PitStage(1) });
        game.Environment["KINGSVALLEY_PASSWORD"] = "FESTIVAL";
        // Both cheat passwords run the same pit stage and script, and TRYAGAIN is read later, past
        // its game over.
        var festival = game.Capture(generation, "level", 1000, 1000, PitScript);
        game.Environment["KINGSVALLEY_PASSWORD"] = "TRYAGAIN";
        var tryAgain = game.Capture(generation, "level", 1750, 1750, PitScript);

        // Past the mummy's attack the invincible player still plays the first life.
        var alive = festival.Frame(1000);
        // By frame 1000 the stage banner is cleared, the rest count is still 01 and no death frame
        // is on screen.
        Assert.Equal(("        ", "01"), (alive.Text(96, 92, 8), alive.Text(224, 202, 2)));
        Assert.Null(alive.Find(Dying));
        // Under TRYAGAIN stage 1 starts twice before the game over scene, which then offers the
        // continue in gold.
        Assert.True(tryAgain.Logged("[GameScene] stage 1 ", "[GameScene] stage 1 ", "[Nez] scene: GameOverScene"), tryAgain.Game.Log);
        Assert.Equal("F5  CONTINUE", tryAgain.Frame(1750).Text(80, 104, 12, Gold));
    }

    [Fact]
    public void AScriptedPlayerWalksPicksUpClimbsAndClearsIntoTheNextStage()
    {
        using var game = new GameProcess();
        // Stage 1 of the default content is played with the ladder script and read from frame 100
        // to the start of stage 2 at frame 1340.
        var run = game.Capture(ContentSet.Write(game), "level", 100, 1340, LadderScript);

        var start = run.Frame(100);
        // At the start the counter at x 88 reads 000000 and the rest reads 00, with the knife
        // lying at (64, 160).
        Assert.Equal(("STAGE 01", "000000", "00"), (start.Text(96, 92, 8), start.Text(88, 202, 6), start.Text(224, 202, 2)));
        Assert.True(start.Shows("knife", 64, 160));
        // On the ladder, above the floor, holding the knife it walked over.
        Assert.Contains(Enumerable.Range(18, 7).Select(f => run.Frame(f * 10).Find(HoldingKnife)),
            found => found is { X: 96, Y: < 152 });
        // By frame 240 the knife is no longer drawn where it lay.
        Assert.Null(run.Frame(240).Find("knife"));
        // The soul stone opened the door, the clear gave a life, and the next stage begins.
        var next = run.Frame(1340);
        // After the clear both six-digit counters read 000500, the stage counter reads 02 and the
        // rest reads 01.
        Assert.Equal(("STAGE 02", "000500", "000500", "02", "01"),
            (next.Text(96, 92, 8), next.Text(24, 202, 6), next.Text(88, 202, 6), next.Text(176, 202, 2), next.Text(224, 202, 2)));
        Assert.True(run.Logged("[GameScene] stage 1 ", "[GameScene] stage 2 "), run.Game.Log);
        var save = Save(run);
        // The save agrees: 500 in both score fields and stage 1 completed.
        Assert.Equal((500, 500, "[1]"), ((int)save["HiScore"]!, (int)save["TotalScore"]!, save["CompletedLevels"]!.ToJsonString()));
    }

    [Fact]
    public void TheClearPagesPasswordHoldsTheStageAndRestTheRunGoesOnWith()
    {
        using var game = new GameProcess();
        var run = game.Capture(ContentSet.Write(game), "level", 1200, 1340, LadderScript);

        var page = run.Frame(1200);
        // The clear page at frame 1200 prints the next stage's password at (92, 160). It must
        // decode to stage 2 with a rest of 1, the rest shows at (136, 104), and the log line for
        // stage 2 quotes the same password.
        string password = page.Text(92, 160, 8);
        Assert.True(StagePassword.TryDecode(password, out int stage, out int rest), password);
        Assert.Equal((2, 1, "01"), (stage, rest, page.Text(136, 104, 2)));
        Assert.True(run.Logged($"[GameScene] stage 2 (pyramid 1) — password {password}"), run.Game.Log);
    }

    [Fact]
    public void DiggingThenAMummyTakeTheLivesUntilTheGameIsOver()
    {
        using var game = new GameProcess();
        // Stage 4 is the pit stage, entered by password with a rest of 1, so the first death
        // leaves 00 and the second ends the game.
        string generation = ContentSet.Write(game, new Dictionary<int, string> { [4] = ContentSet.PitStage(4) });
        game.Environment["KINGSVALLEY_PASSWORD"] = StagePassword.Encode(4, 1);
        var run = game.Capture(generation, "level", 200, 1950, PitScript);

        // By frame 200 the dug floor shows one of the crumble frames 6 to 23 of pyramid 1.
        Assert.NotNull(run.Frame(200).Find([.. Enumerable.Range(6, 18).Select(p => $"crumble_{p}_p1")]));
        Assert.NotNull(run.Frame(700).Find(Dying));
        var retry = run.Frame(850);
        Assert.Equal(("STAGE 04", "00"), (retry.Text(96, 92, 8), retry.Text(224, 202, 2)));
        var over = run.Frame(1750);
        Assert.Equal(("GAME  OVER", "STAGE 04"), (over.Text(88, 88, 10), over.Text(16, 176, 8)));
        // Read in gold, the continue line is blank here, unlike under TRYAGAIN.
        Assert.Equal("            ", over.Text(80, 104, 12, Gold));
        Assert.True(run.Logged("[GameScene] stage 4 ", "[GameScene] stage 4 ", "[Nez] scene: GameOverScene", "[Nez] scene: MainMenuScene"), run.Game.Log);
    }

    [Fact]
    public void TheWorldMapFollowsStageTen()
    {
        using var game = new GameProcess();
        // Clearing stage 10 opens the world map headed PYRAMID 2 STAGE 1, and the save records
        // only stage 10 as completed.
        var run = ClearLadderStage(game, 10, 1400);

        Assert.True(run.Logged("[GameScene] stage 10 ", "[Nez] scene: WorldMapScene", "music 'world_map'"), run.Game.Log);
        Assert.Equal("PYRAMID 2  STAGE 1", run.Frame(1400).Text(60, 8, 18));
        Assert.Equal("[10]", Save(run)["CompletedLevels"]!.ToJsonString());
    }

    [Fact]
    public void TheEndingFollowsTheLastStage()
    {
        using var game = new GameProcess();
        // Clearing stage 60 opens the ending, whose card names the puzzle stage in gold.
        var run = ClearLadderStage(game, 60, 1400);

        Assert.True(run.Logged("[GameScene] stage 60 ", "[Nez] scene: EndingScene", "music 'ending'"), run.Game.Log);
        var card = run.Frame(1400);
        Assert.Equal(("PUZZLE STAGE", "SEAL UNLOCKED"), (card.Text(80, 72, 12, Gold), card.Text(76, 96, 13)));
    }

    [Fact]
    public void ThePuzzleStageFollowsTheEnding()
    {
        using var game = new GameProcess();
        // The same clear, read at frame 3500, after the ending has given way to the puzzle scene.
        var run = ClearLadderStage(game, 60, 3500);

        Assert.True(run.Logged("[Nez] scene: EndingScene", "[Nez] scene: PuzzleScene"), run.Game.Log);
        // The board's cursor frame on its first cell, over the tiles.
        var board = run.Frame(3500);
        // The cursor frame's white pixels run across x 88 to 103 on row 48.
        Assert.All(Enumerable.Range(88, 16), x => Assert.Equal((255, 255, 255), board[x, 48]));
        Assert.Equal(ScreenGrey, board[5, 100]);
    }

    [Fact]
    public void TheAttractDemoPlaysAfterTheTitlesIdleTime()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game);
        // A demo input script for stage 1 goes in the generation's Demos folder. With no input on
        // the menu the demo starts after the idle time and later returns to the menu.
        Directory.CreateDirectory(Path.Combine(generation, "Demos"));
        File.WriteAllText(Path.Combine(generation, "Demos", "stage01.txt"), "0-40 R\n");
        var run = game.Capture(generation, "menu", 3650, 3830);

        Assert.True(run.Logged("[Nez] scene: MainMenuScene", "[Nez] scene: GameScene", "[GameScene] Demo input script", "[Nez] scene: MainMenuScene"), run.Game.Log);
        // Frame 3650 shows the DEMO PLAY banner, and by frame 3790 the scripted walk right has the
        // player holding the knife.
        Assert.Equal("DEMO PLAY", run.Frame(3650).Text(92, 92, 9));
        Assert.NotNull(run.Frame(3790).Find(HoldingKnife));
    }

    [Fact]
    public void TheLoadingScreenLeadsIntoTheStage()
    {
        using var game = new GameProcess();
        var run = game.Capture(ContentSet.Write(game), "loading", 10, 80);

        Assert.True(run.Logged("[Nez] scene: LoadingScene", "[Nez] scene: GameScene"), run.Game.Log);
        // Frame 10 is still the loading screen, recognised by one pixel's colour, and by frame 80
        // stage 1 is showing.
        Assert.Equal((230, 200, 90), run.Frame(10)[60, 110]);
        Assert.Equal("STAGE 01", run.Frame(80).Text(96, 92, 8));
    }

    [Fact]
    public void TheCampaignCardsAndTheContestMenusOpenOnAContestSet()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        // WriteContest builds the contest generation with a ladder stage 1, and the campaign and
        // contest starts then open their menus on it.
        string contest = ContentSet.WriteContest(game, new Dictionary<int, string> { [1] = ContentSet.LadderStage(1) });
        var cards = game.Capture(contest, "campaign", 30, 30);
        var menus = game.Capture(contest, "contest", 120, 120);
        // A contest stage, once cleared, returns to the contest's own menu.
        game.Environment["KINGSVALLEY_GFX"] = "msx2-contest";
        var stage = game.Capture(contest, "level", 1800, 1800, LadderScript);

        Assert.True(cards.Logged("[Nez] scene: CampaignSelectionScene"), cards.Game.Log);
        // Some pixel on row 12 of the campaign cards is gold.
        Assert.Contains(Gold, Enumerable.Range(0, 256).Select(x => cards.Frame(30)[x, 12]));
        Assert.True(menus.Logged("[ContestMenu] title", "[ContestMenu] contest_publication_"), menus.Game.Log);
        Assert.Equal(ScreenGrey, menus.Frame(120)[5, 100]);
        Assert.True(stage.Logged("[GameScene] stage 1 ", "[Nez] scene: CampaignSelectionScene", "[ContestMenu] contest_publication_"), stage.Game.Log);
        // The contest clear is saved under ContestProgress, in a CompletedLevels list of its own.
        Assert.Equal("[1]", Save(stage)["ContestProgress"]!["CompletedLevels"]!.ToJsonString());
    }
}
