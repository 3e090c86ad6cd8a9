/*
 * Each test writes a small content set, picks the program's start scene or menu page through
 * environment variables, and drives its window with real key presses or a click through a
 * Keyboard. The Keyboard constructor starts the run, and WaitFor reads the log to show that a
 * press took effect before the next one is sent. Finish then waits for the screenshot frame to end
 * the run and returns the whole log for the checks.
 */
using KingsValley.Core.Gameplay;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Play;

/// <summary>The menu pages that only keys reach, pressed in the program's window.</summary>
[Collection(ProgramCollection.Name)]
public sealed class MenuKeyTests
{
    /// <summary>
    /// Letter keys are named by their lowercase X keysyms, so "ABC" becomes "a", "b", "c".
    /// </summary>
    private static string[] Letters(string word) => [.. word.Select(c => char.ToLowerInvariant(c).ToString())];

    [Fact]
    public void ATypedWrongPasswordIsRefusedAndAStagePasswordStartsItsStage()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        game.Environment["KINGSVALLEY_MENU_PAGE"] = "password";
        var keyboard = new Keyboard(game, "menu", screenshotFrame: 1500);
        keyboard.Press([.. Letters("WRONGONE"), "Return"]);
        // Eight BackSpaces, one for each letter of WRONGONE, clear the field before the stage's
        // password is typed.
        keyboard.Press([.. Enumerable.Repeat("BackSpace", 8), .. Letters(StagePassword.Encode(3, 2)), "Return"]);
        keyboard.WaitFor("[Nez] scene: WorldMapScene");
        // The world map answers two Returns before the stage starts.
        keyboard.Press("Return", "Return");
        keyboard.WaitFor("[GameScene] stage 3 ");
        var log = keyboard.Finish().Log;

        // The wrong word started nothing: one run, the stage's own, with its rest.
        Assert.Single(log.Split('\n'), l => l.StartsWith("[Nez] scene: WorldMapScene"));
        Assert.Contains($"password {StagePassword.Encode(3, 2)}", log);
    }

    [Fact]
    public void TheCustomLevelRowPlaysTheFirstSavedSlot()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string slots = Path.Combine(game.UserData, "CustomLevels");
        Directory.CreateDirectory(slots);
        // The only saved file is slot 02, and it holds stage 7, so the log line "stage 7 " shows
        // that the row played the first slot that exists, not a fixed slot 01.
        File.WriteAllText(Path.Combine(slots, "custom_stage_02.json"), ContentSet.TwoRoomStage(7));
        game.Environment["KINGSVALLEY_MENU_PAGE"] = "select";
        var keyboard = new Keyboard(game, "menu", screenshotFrame: 1500);
        // Three Downs move from the first row to the custom level row.
        keyboard.Press("Down", "Down", "Down", "Return");
        keyboard.WaitFor("[Nez] scene: WorldMapScene");
        keyboard.Press("Return", "Return");
        keyboard.WaitFor("[GameScene] stage 7 ");
        Assert.Contains("[Nez] scene: GameScene", keyboard.Finish().Log);
    }

    [Fact]
    public void ACustomLevelThatCannotBeParsedOpensTheEditor()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string slots = Path.Combine(game.UserData, "CustomLevels");
        Directory.CreateDirectory(slots);
        // The text is not valid JSON, so the stage cannot be parsed.
        File.WriteAllText(Path.Combine(slots, "custom_stage_01.json"), "{ not a stage");
        game.Environment["KINGSVALLEY_MENU_PAGE"] = "select";
        var keyboard = new Keyboard(game, "menu", screenshotFrame: 1500);
        keyboard.Press("Down", "Down", "Down", "Return");
        keyboard.WaitFor("[Nez] scene: EditorScene");
        Assert.DoesNotContain("[Nez] scene: GameScene", keyboard.Finish().Log);
    }

    [Fact]
    public void EscapeLeavesTheSoundTestForAMainMenuThatAnswersKeys()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        var keyboard = new Keyboard(game, "soundtest", screenshotFrame: 1500);
        keyboard.Press("Escape");
        keyboard.WaitFor("[Nez] scene: MainMenuScene");
        keyboard.Press("Return", "Return");
        keyboard.WaitFor("[Nez] scene: WorldMapScene");
        // Escape must leave the sound test without also opening the system menu.
        Assert.DoesNotContain("[SystemMenu] opened", keyboard.Finish().Log);
    }
}

/// <summary>Play with the mouse, clicked in the program's window.</summary>
[Collection(ProgramCollection.Name)]
public sealed class MouseTests
{
    [Fact]
    public void ClickingTheSoftFloorWithAPickaxeWalksThereAndDigsIt()
    {
        using var game = new GameProcess();
        string generation = ContentSet.Write(game, new Dictionary<int, string> { [1] = ContentSet.PitStage(1) });
        // Click's default size is also 256x212, so the window coordinates below are the game's own
        // pixels.
        game.Environment["KINGSVALLEY_WINDOW"] = "256x212";
        game.Environment["KINGSVALLEY_PLAYER"] = "1,64,160,pickaxe";
        // The same driver serves the mouse, since Click finds the window on the program's display.
        var mouse = new Keyboard(game, "level", screenshotFrame: 600);
        // Past the stage's opening, the soft floor two cells ahead of the player.
        Thread.Sleep(5000);
        mouse.Click(92, 180);
        var dug = new Shot(mouse.Finish().Screenshot, generation);

        // The player walked to the soft floor and dug it: the cell under the click shows the room behind it.
        Assert.Equal(dug[120, 100], dug[92, 180]);
    }
}
