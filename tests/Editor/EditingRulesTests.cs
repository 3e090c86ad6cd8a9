/*
 * Exercises StageEditing.RemoveRoom on a three-room stage, and EditorHistory's undo and redo
 * directly, without the editor running.
 */
using KingsValley.Core.Stages;
using KingsValley.Engine.Scenes;
using KingsValley.Tests.Core;

namespace KingsValley.Tests.Editor;

/// <summary>The editing rules the editor's Delete room and Undo/Redo run through.</summary>
public sealed class EditingRulesTests
{
    [Fact]
    public void ADeletedRoomTakesItsObjectsAlongAndTheRoomsAfterItMoveDown()
    {
        var stage = new StageJson(5).Room(0, 0).Room(1, 0).Room(2, 0)
            .Start(2, 32, 160).Exit(2, 208, 144).SoulStone(1, 40, 160).SoulStone(2, 80, 160).SoulStone(3, 120, 160)
            .Item(ItemKind.Hammer, 2, 64, 160).Coffin(EnemyKind.Guard, 3, 96, 160).Coffin(EnemyKind.Mummy, 2, 96, 160)
            .Ladder(2, 10, 14, 8, golden: true).Ladder(3, 12, 14, 8, golden: true).Load();

        // Removing room 2 drops its soul stone, hammer, mummy and golden ladder, and room 3's
        // objects are renumbered to room 2.
        var edited = StageEditing.RemoveRoom(stage, 2);

        Assert.Equal(2, edited.Rooms.Count);
        // The middle grid slot is emptied, and old room 3 keeps its slot as room 2.
        Assert.Equal(new[] { 1, 0, 2 }, Enumerable.Range(0, 3).Select(column => edited.RoomGrid[0, column]));
        Assert.Equal([new(1, 40, 160), new(2, 120, 160)], edited.SoulStones);
        Assert.Empty(edited.Items);
        Assert.Equal([new CoffinDefinition(new StagePoint(2, 96, 160), EnemyKind.Guard, 1)], edited.Coffins);
        Assert.Equal([new LadderDefinition(2, 12, 14, 8)], edited.GoldenLadders);
        // Vick and the exit cannot be dropped: they wait in room 1.
        Assert.Equal((new StagePoint(1, 32, 160), 1), (edited.PlayerStart, edited.ExitDoor.Position.Room));
        // One more removal leaves a single room, and removing that one throws.
        Assert.Throws<InvalidOperationException>(() => StageEditing.RemoveRoom(StageEditing.RemoveRoom(edited, 1), 1));
    }

    [Fact]
    public void UndoAfterRedoReturnsToTheUndoneEditAndANewEditDropsTheRedo()
    {
        var history = new EditorHistory();
        history.Record("a", "b");
        // A record whose two texts are equal adds nothing; otherwise the second Undo below would
        // return "b" instead of "a".
        history.Record("b", "b");
        history.Record("b", "c");

        Assert.Equal("b", history.Undo("c"));
        Assert.Equal("a", history.Undo("b"));
        // With nothing left to undo, Undo returns the text it was given.
        Assert.Equal("a", history.Undo("a"));
        Assert.Equal("b", history.Redo("a"));
        Assert.Equal("a", history.Undo("b"));
        Assert.Equal(("b", "c"), (history.Redo("a"), history.Redo("b")));
        Assert.Equal("b", history.Undo("c"));
        // A new edit made after an undo clears everything that could have been redone.
        history.Record("b", "d");
        Assert.False(history.CanRedo);
        Assert.Equal(("b", "a"), (history.Undo("d"), history.Undo("b")));
        Assert.False(history.CanUndo);
    }
}
