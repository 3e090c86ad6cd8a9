using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Tests.Core;

namespace KingsValley.Tests.Play;

/// <summary>The rules the play jobs rest on.</summary>
[Collection(UserDataCollection.Name)]
public sealed class PlayRuleTests
{
    private static readonly PlayerInput Right = new(false, true, false, false, false);
    private static readonly PlayerInput Left = new(true, false, false, false, false);

    [Fact]
    public void TheDoorOpensOnlyWithTheLastSoulStone()
    {
        // A soul stone before the door and one beyond it.
        var session = new StageSession(new StageJson().Room(0, 0).Start(1, 32, 160)
            .SoulStone(1, 80, 160).Exit(1, 128, 144).SoulStone(1, 216, 160).Load());

        // Past the door with one stone left: it stays shut and the player walks on.
        for (int tick = 0; tick < 120 && session.SoulStones.Count > 0; tick++)
        {
            session.Tick(Right);
            Assert.Equal(session.SoulStones.Count == 0, session.DoorOpen);
            Assert.NotEqual(PlayerState.Exiting, session.Player.State);
        }
        Assert.True(session.DoorOpen);

        // Back through the open door: the player leaves the stage by it.
        for (int tick = 0; tick < 60 && session.Player.State != PlayerState.Exiting; tick++) session.Tick(Left);
        Assert.Equal(PlayerState.Exiting, session.Player.State);
    }

    [Fact]
    public void EachDeathCostsALifeAndOneBeyondTheLastEndsTheGame()
    {
        var run = GameRun.New(0, 4, 1).AddScore(700);
        var first = run.Died();
        Assert.Equal((0, false, 700), (first.Rest, first.IsGameOver, first.HiScore));
        Assert.True(first.Died().IsGameOver);
        // A clear gives a life back and moves on a stage.
        Assert.Equal((5, 1), (first.StageCleared().Stage, first.StageCleared().Rest));
    }

    [Fact]
    public void TheHiScoreIsKeptPerCampaign()
    {
        using var userData = new UserDataFolder();
        ProfileSaveService.UpdateHiScore(1200);
        ProfileSaveService.UpdateHiScore(300);
        ProfileSaveService.UpdateHiScore(900, "contest");

        var save = ProfileSaveService.Load();
        Assert.Equal((1200, 900), (save.ProgressFor("original").HiScore, save.ProgressFor("contest").HiScore));
        // A run carries the kept hi-score and only raises it.
        var run = GameRun.New(save.HiScore).AddScore(500);
        Assert.Equal((1200, 500), (run.HiScore, run.Score));
        Assert.Equal(1500, run.AddScore(1000).HiScore);
    }
}
