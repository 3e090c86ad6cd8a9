/*
 * Checks that a captured session, saved through SaveStateService or passed directly, restores into
 * a new StageSession. The restored session must then behave like the original, including the
 * terrain under a rock.
 */
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

/// <summary>
/// The collection keeps these tests from running in parallel with others that use the shared
/// user-data folder.
/// </summary>
[Collection(UserDataCollection.Name)]
public class SaveStateTests
{
    /// <summary>
    /// Only the second flag is set. Tick treats that input as moving right.
    /// </summary>
    private static readonly PlayerInput Right = new(false, true, false, false, false);

    [Fact]
    public void ASavedSessionRestoresAndPlaysOnIdentically()
    {
        using var userData = new UserDataFolder();
        var stage = new StageJson().Room(0, 0).Start(1, 32, 160).Item(ItemKind.Pickaxe, 1, 64, 160)
            .SoulStone(1, 200, 160).Coffin(EnemyKind.Mummy, 1, 160, 160).Load();
        var session = new StageSession(stage);
        // After 100 ticks of walking right, the player has picked up the pickaxe at x 64.
        for (int tick = 0; tick < 100; tick++) session.Tick(Right);
        Assert.Equal(ItemKind.Pickaxe, session.Player.Holding);

        SaveStateService.Save(1, new SaveStateData { Slot = 1, Stage = stage.Number, Session = session.CaptureState() }, [1, 2, 3]);
        Assert.True(SaveStateService.SlotExists(1));
        var restored = new StageSession(stage);
        restored.RestoreFrom(SaveStateService.Load(1).Session);

        // Both go on with the same input; the restored one must follow the original exactly.
        for (int tick = 0; tick < 120; tick++)
        {
            // Twenty ticks moving right, then twenty idle, repeated, so both sessions go through
            // starting and stopping.
            session.Tick(tick % 40 < 20 ? Right : PlayerInput.None);
            restored.Tick(tick % 40 < 20 ? Right : PlayerInput.None);
            Assert.Equal((session.Player.X, session.Player.Y, session.Player.State, session.Player.Holding),
                (restored.Player.X, restored.Player.Y, restored.Player.State, restored.Player.Holding));
            Assert.Equal(session.Enemies.Select(e => (e.X, e.Y)), restored.Enemies.Select(e => (e.X, e.Y)));
        }
        Assert.Equal(session.TickCount, restored.TickCount);
    }

    [Fact]
    public void ARockRestingInItsCellsStaysSolidInTheRestoredSession()
    {
        var stage = new StageJson().Room(0, 0).Start(1, 32, 160).Coffin(EnemyKind.Rock, 1, 160, 160).Load();
        var session = new StageSession(stage);
        Enemy? rock = null;
        // Ticks for up to 2000 frames until a rock rests in a Wall cell. Shifting a pixel position
        // right by 3 gives its 8-pixel cell.
        for (int tick = 0; tick < 2000 && rock == null; tick++)
        {
            session.Tick(PlayerInput.None);
            rock = session.Enemies.FirstOrDefault(e => e.Kind == EnemyKind.Rock && session.Room(e.Room).Get(e.X >> 3, e.Y >> 3) == TerrainKind.Wall);
        }
        Assert.NotNull(rock);

        var restored = new StageSession(stage);
        restored.RestoreFrom(session.CaptureState());
        // Restoring must mark the rock's cell as Wall again, not only put the rock back at its
        // position.
        Assert.Equal(TerrainKind.Wall, restored.Room(rock.Room).Get(rock.X >> 3, rock.Y >> 3));
    }
}
