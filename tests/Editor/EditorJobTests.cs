/*
 * Starts the built program in editor mode for each job and has EditorScript play clicks, drags,
 * keys and waits into it. The tests then read the slots, level files, console log and performance
 * log that the run leaves. Each test first writes the content set into its own GameProcess, and
 * environment variables choose the opening stage, turn on probes or redirect the file dialog. Slot
 * checks use pixel positions, which are cell positions times 8.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using KingsValley.Core.Stages;
using KingsValley.Tests.Core;
using KingsValley.Tests.Program;
using static KingsValley.Tests.Editor.EditorScript;

namespace KingsValley.Tests.Editor;

/// <summary>The level editor's jobs, each driven through the built program by an editor script.</summary>
[Collection(ProgramCollection.Name)]
public sealed class EditorJobTests
{
    [Fact]
    public void AGameStageIsPaintedFurnishedCopiedAndItsRoomsAddedAndDeletedWithUndoAndRedo()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        game.Environment["KINGSVALLEY_EDITOR_STAGE"] = "3";
        Run(game,
            Click("button:tool.Soft block"), Drag("cell:4,4", "cell:6,4"),
            Click("button:Objects"), Click("button:tool.Soul stone"), Click("cell:10,10"),
            Click("button:tool.Player"), Click("cell:6,18"),
            Click("button:Enemies"), Click("button:tool.Guard"), Click("cell:16,18"),
            Click("button:Mechanisms"), Click("button:tool.Door L/R"), Click("cell:20,8"),
            // Select mode: the soul stone, the guard, the door and Vick are dragged two cells, then a block is copied and pasted.
            Click("button:Select"), Drag("cell:10,10", "cell:12,10"), Drag("cell:16,18", "cell:18,18"), Drag("cell:20,8", "cell:22,8"), Drag("cell:6,18", "cell:4,18"),
            Drag("cell:4,4", "cell:6,5"), Click("button:Copy"), Click("cell:20,14"), Click("button:Paste"),
            Click("button:room_map.2,0.room_0"), Click("button:Terrain"), Click("button:tool.Soft block"), Click("button:Fill"), Click("cell:10,10"),
            Click("button:room_map.3,0.room_0"), Click("button:Enemies"), Click("button:tool.Mummy"), Click("cell:8,18"),
            Click("button:Delete room"), Click("button:Delete"),
            Control("Z"), SaveToSlot(1), Control("Y"), SaveToSlot(2));

        // Slot 1 was saved after Ctrl+Z undid the deletion, so the fourth room and the mummy
        // placed in it are back.
        var undone = Slot(game, 1);
        Assert.Equal(4, undone.Rooms.Count);
        Assert.Contains(undone.Coffins, c => c.Kind == EnemyKind.Mummy && c.Position.Room == 4);

        // Slot 2 was saved after Ctrl+Y redid the deletion, so there are three rooms and grid
        // column 3 is empty again.
        var stage = Slot(game, 2);
        Assert.Equal(3, stage.Rooms.Count);
        Assert.Equal(new[] { 1, 2, 3, 0 }, Enumerable.Range(0, 4).Select(column => stage.RoomGrid[0, column]));
        // The drag painted cells 4 to 6 of row 4. The block selected from (4, 4) to (6, 5) and
        // pasted at (20, 14) repeats that row at columns 20 to 22.
        Assert.All(new[] { (4, 4), (5, 4), (6, 4), (20, 14), (21, 14), (22, 14) }, c => Assert.Equal(TerrainKind.Soft, stage.Cell(1, c.Item1, c.Item2)));
        // Row 5 of the copied block was empty, so the pasted second row stays Empty.
        Assert.Equal(TerrainKind.Empty, stage.Cell(1, 20, 15));
        // Fill in room 3 reached the inner corners (2, 2) and (29, 21) but not the border at (0,
        // 0).
        Assert.All(new[] { (2, 2), (29, 21) }, c => Assert.Equal(TerrainKind.Soft, stage.Cell(3, c.Item1, c.Item2)));
        Assert.Equal(TerrainKind.Wall, stage.Cell(3, 0, 0));
        // The placed soul stone was dragged from cell (10, 10) to (12, 10), which gives (96, 80).
        Assert.Equal([new(1, 160, 160), new(2, 120, 160), new(1, 96, 80)], stage.SoulStones);
        // The player start went from cell (6, 18) to (4, 18): 4 * 8 = 32 and 18 * 8 = 144.
        Assert.Equal(new StagePoint(1, 32, 144), stage.PlayerStart);
        // The guard dragged to cell (18, 18) sits at (144, 144), at the default level 1.
        Assert.Equal([new CoffinDefinition(new StagePoint(1, 144, 144), EnemyKind.Guard, 1)], stage.Coffins);
        Assert.Equal((MechanismKind.RotatingDoor, new StagePoint(1, 176, 64)), (stage.Mechanisms.Single().Kind, stage.Mechanisms.Single().Position));
        // The door's wall cells moved with it: its old cell is Empty, and the two columns at its
        // new place are Wall.
        Assert.Equal((TerrainKind.Empty, TerrainKind.Wall, TerrainKind.Wall), (stage.Cell(1, 20, 8), stage.Cell(1, 22, 8), stage.Cell(1, 23, 8)));
    }

    [Fact]
    public void CheckStepsToEachProblemOfABrokenStageAndAValidStagePassesToTest()
    {
        using var game = new GameProcess();
        // Stage 4: Vick starts inside the wall of room 2 (an error), a knife lies inside the wall of room 1 (a warning).
        ContentSet.Write(game, new Dictionary<int, string>
        {
            [1] = ContentSet.LadderStage(1),
            [4] = new StageJson(4).Room(0, 0).Room(1, 0).Start(2, 0, 160).Item(ItemKind.Knife, 1, 0, 80).SoulStone(1, 200, 160).Build()
        });
        game.Environment["KINGSVALLEY_EDITOR_STAGE"] = "4";
        var result = Run(game,
            Click("button:Check level"), Click("button:Grid: Off"), Key("F7"), Click("button:Grid: On"), Key("F7"), Click("button:Grid: Off"),
            Click("button:Test"), Click("button:Show problem"),
            Click("button:From Game..."), Click("button:template.msx2.01"), Click("button:Check level"), Click("button:Test"), Wait(30));

        // Each click is logged with the room shown before it: Check went to room 2, F7 to room 1, then back to room 2.
        var rooms = PerformanceLog(game).Where(e => e.Kind == "input" && (e.Name == "Check level" || e.Name.StartsWith("Grid")))
            .Select(e => int.Parse(Regex.Match(e.Context, @"room=(\d+)").Groups[1].Value));
        // The fifth entry is the Check level on the template, made while room 1 was shown.
        Assert.Equal([1, 2, 1, 2, 1], rooms);
        // Test refused stage 4 because of its error, and only the template's stage 1 went to play.
        Assert.DoesNotContain("play-test: stage 4", result.Log);
        Assert.Contains("[Editor] play-test: stage 1", result.Log);
        Assert.Contains("[Nez] scene: GameScene", result.Log);
    }

    [Fact, SupportedOSPlatform("linux")]
    public void LevelsAreSavedToFilesAndSlotsOpenedAgainStartedNewAndTakenFromTheGame()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        // The desktop's file dialog (zenity) answers with the next prepared path.
        string levels = Path.Combine(game.Root, "levels"), answers = Path.Combine(game.Root, "answers.txt"), bin = Path.Combine(game.Root, "bin");
        // There are three answers for three dialogs: Save takes "first", to which the editor adds
        // .kv2level, Save As takes second.kv2level, and Open picks first.kv2level again.
        File.WriteAllLines(answers, [Path.Combine(levels, "first"), Path.Combine(levels, "second.kv2level"), Path.Combine(levels, "first.kv2level")]);
        Directory.CreateDirectory(bin);
        // The fake zenity prints the first answer line and then deletes it, so each dialog uses up
        // one answer.
        File.WriteAllText(Path.Combine(bin, "zenity"), "#!/bin/sh\nhead -n1 \"$EDITOR_TEST_ANSWERS\"\nsed -i 1d \"$EDITOR_TEST_ANSWERS\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "zenity"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        game.Environment["EDITOR_TEST_ANSWERS"] = answers;
        // The bin folder goes first in PATH, so this script is found before any other zenity.
        game.Environment["PATH"] = bin + ":" + System.Environment.GetEnvironmentVariable("PATH");
        Run(game,
            Click("cell:10,5"), Click("button:Save"),
            Click("cell:11,5"), Click("button:Save As..."), Click("button:>"), Click("cell:12,5"), Click("button:Save"),
            Click("cell:13,5"), Click("button:New"), Click("button:Discard"), SaveToSlot(1),
            Click("button:Open"), SaveToSlot(2),
            Click("button:From Game..."), Click("button:template.msx2.03"), SaveToSlot(3),
            Click("button:Slots"), Click("button:01  /  Saved level"), SaveToSlot(4));

        // No answer is left over, so the plain Save after Save As wrote to second.kv2level without
        // asking.
        Assert.Empty(File.ReadAllLines(answers));
        var first = LevelDocument.Load(Path.Combine(levels, "first.kv2level"), "");
        var second = LevelDocument.Load(Path.Combine(levels, "second.kv2level"), "");
        Assert.Equal(("first", "msx2", "second", "msx2"), (first.Name, first.Variant, second.Name, second.Variant));
        var (firstStage, secondStage) = (StageLoader.Parse(first.Json), StageLoader.Parse(second.Json));
        // "first" was saved before the click at (11, 5). "second" holds (12, 5) but not (13, 5),
        // which New then discarded, and it records pyramid 2 where "first" has 1.
        Assert.Equal((TerrainKind.Wall, TerrainKind.Empty, 1), (firstStage.Cell(1, 10, 5), firstStage.Cell(1, 11, 5), firstStage.Pyramid));
        Assert.Equal((TerrainKind.Wall, TerrainKind.Empty, 2), (secondStage.Cell(1, 12, 5), secondStage.Cell(1, 13, 5), secondStage.Pyramid));

        var (fresh, opened, template, reopened) = (Slot(game, 1), Slot(game, 2), Slot(game, 3), Slot(game, 4));
        // New gives one room, at grid row 3, column 3, and no soul stones.
        Assert.Equal((1, 0, 1), (fresh.Rooms.Count, fresh.SoulStones.Count, fresh.RoomGrid[3, 3]));
        Assert.Equal(firstStage.Room(1).Cells, opened.Room(1).Cells);
        Assert.Equal((3, 2), (template.Number, template.Rooms.Count));
        // Opening slot 1 brings back the new level saved there.
        Assert.Equal(fresh.Room(1).Cells, reopened.Room(1).Cells);
    }

    [Fact]
    public void TestPlayReturnsToTheEditorAndTheRecoveryWrittenWhileUnsavedIsOfferedOnTheNextOpen()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        string recovery = Path.Combine(game.UserData, "CustomLevels", "Recovery", "editor-recovery.kv2level");
        game.Environment["KINGSVALLEY_EDITOR_STAGE"] = "3";
        // Sixteen seconds of the script's fixed clock, unsaved.
        Run(game, Click("cell:10,5"), Wait(960));
        // The recovery copy was written during the wait, with no save made.
        var recovered = StageLoader.Parse(LevelDocument.Load(recovery, "msx2").Json);
        Assert.Equal((3, TerrainKind.Wall), (recovered.Number, recovered.Cell(1, 10, 5)));

        game.Environment.Remove("KINGSVALLEY_EDITOR_STAGE");
        // The raw step returns from the test play to the editor, and Undo then takes back the
        // click at (11, 5), not the restored one.
        var result = Run(game,
            Click("button:Restore recovery"), Click("cell:11,5"), Click("button:Test"), Wait(60),
            """{"returnFromTest":1}""", Click("button:Undo"), SaveToSlot(1));

        Assert.Contains("[Editor] play-test: stage 3", result.Log);
        Assert.Matches(@"scene: GameScene[\s\S]*scene: EditorScene", result.Log);
        var stage = Slot(game, 1);
        Assert.Equal((3, TerrainKind.Wall, TerrainKind.Empty), (stage.Number, stage.Cell(1, 10, 5), stage.Cell(1, 11, 5)));
        // The recovery file is gone once that run has ended.
        Assert.False(File.Exists(recovery));
    }

    [Fact]
    public void TheEditorsOwnProbesPass()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        game.Environment["KINGSVALLEY_EDITOR_STAGE"] = "3";
        // The first run turns on the review and rebuild probes, and the second only the world edit
        // probe; both runs write to the same diagnostics folder.
        game.Environment["KINGSVALLEY_EDITOR_REVIEW_PROBE"] = "1";
        game.Environment["KINGSVALLEY_EDITOR_REBUILD_PROBE"] = "1";
        Run(game, Wait(240));
        game.Environment.Remove("KINGSVALLEY_EDITOR_REVIEW_PROBE");
        game.Environment.Remove("KINGSVALLEY_EDITOR_REBUILD_PROBE");
        game.Environment["KINGSVALLEY_EDITOR_WORLD_EDIT_PROBE"] = "1";
        Run(game, Wait(150), """{"returnFromTest":1}""", Wait(60));

        var log = PerformanceLog(game);
        Assert.DoesNotContain(log, e => e.Kind == "error");
        // PerformanceLog reads the log files in name order, and the expected names span both runs.
        Assert.Equal(["review_delete_room_pass", "review_drag_pass", "review_check_pass", "ui.rebuild_same_document", "world_edit_pass", "world_return_pass"],
            log.Where(e => e.Kind == "probe").Select(e => e.Name));
    }

    [Fact]
    public void ASlotInsideTheGamesLevelsFolderIsRefused()
    {
        using var game = new GameProcess();
        string levels = Path.Combine(ContentSet.Write(game), "Levels");
        // User data is pointed inside the content's Levels folder, where the editor refuses to
        // write.
        game.Environment["KINGSVALLEY_USER_DATA"] = levels;
        var result = Run(game, Click("cell:10,5"), SaveToSlot(1), Click("button:Close"));

        Assert.Contains("[Editor] Operation blocked: the cartridge levels are protected from writing.", result.Log);
        // No slot file appeared in CustomLevels.
        Assert.Empty(Directory.GetFiles(Path.Combine(levels, "CustomLevels")));
    }
}
