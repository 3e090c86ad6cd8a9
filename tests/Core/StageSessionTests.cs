/*
 * Drives StageSession tick by tick with held inputs and checks what the player, items, soul
 * stones, score and status reach. Hold is the only driver: it ticks until a condition is met or a
 * limit passes, so each step starts from the state the one before it left.
 */
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

public class StageSessionTests
{
    /// <summary>
    /// The flags are positional: Right sets the second, Up the third and Action the fifth.
    /// </summary>
    private static readonly PlayerInput Right = new(false, true, false, false, false);
    private static readonly PlayerInput Up = new(false, false, true, false, false);
    private static readonly PlayerInput Action = new(false, false, false, false, true);

    /// <summary>
    /// One room: a knife on the floor, a ladder at columns 12-13 up to a ledge at row 14, and on
    /// the ledge a soul stone and the exit door.
    /// </summary>
    internal static StageDefinition LedgeStage() => new StageJson()
        .Room(0, 0, StageJson.WalledRoom((14, 14, new string('#', 16)), (15, 14, new string('#', 16))))
        .Start(1, 32, 160).Item(ItemKind.Knife, 1, 64, 160).Ladder(1, 12, 14, 8)
        .SoulStone(1, 200, 96).Exit(1, 208, 80).Load();

    private static void Hold(StageSession session, PlayerInput input, Func<bool> until, int limit = 600)
    {
        // The condition is tested before each tick, so a condition that is already true costs no
        // ticks. If the limit runs out, the assert message gives the player's position and state.
        for (int tick = 0; tick < limit && !until(); tick++) session.Tick(input);
        Assert.True(until(), $"not reached by tick {session.TickCount}: player at ({session.Player.X},{session.Player.Y}) {session.Player.State}");
    }

    [Fact]
    public void PlayerWalksPicksUpClimbsCollectsAndClearsTheStage()
    {
        var session = new StageSession(LedgeStage());
        var player = session.Player;

        Hold(session, Right, () => player.Holding == ItemKind.Knife);
        Assert.Empty(session.Items);
        Hold(session, Right, () => player.X >= 92);
        Hold(session, Up, () => player.State == PlayerState.Climbing);
        Hold(session, Up, () => player.State == PlayerState.Standing);
        // The ledge's top row is 14. Standing on the floor at row 22 gives y = 160 = 20 * 8, so
        // standing on row 14 gives 12 * 8 = 96.
        Assert.Equal(96, player.Y);
        // Walking onto the only soul stone collects it, and that opens the door.
        Hold(session, Right, () => session.DoorOpen);
        Assert.Empty(session.SoulStones);
        Assert.Equal(500, session.Score);
        Hold(session, Right, () => player.State == PlayerState.Exiting);
        // With no input, the exit sequence runs on by itself until it waits for a key, and Action
        // then finishes the stage.
        Hold(session, PlayerInput.None, () => session.ClearStep == ExitClearStep.KeyWait);
        Hold(session, Action, () => session.Status == StageStatus.Cleared);
    }

    [Fact]
    public void AMummyFromItsCoffinKillsAStandingPlayer()
    {
        var stage = new StageJson().Room(0, 0).Start(1, 32, 160).SoulStone(1, 200, 160)
            .Coffin(EnemyKind.Mummy, 1, 96, 160).Load();
        var session = new StageSession(stage);
        var invincible = new StageSession(stage) { Invincible = true };

        Hold(session, PlayerInput.None, () => session.Status == StageStatus.Dead, 1000);
        // The invincible session gets exactly as many ticks as the first one took to die, so both
        // are compared at the same moment.
        for (int tick = 0; tick < session.TickCount; tick++) invincible.Tick(PlayerInput.None);
        Assert.Equal(StageStatus.Playing, invincible.Status);
    }
}
