/*
 * Runs the built program on its menu, level, world map and ending scenes with ContentSet content.
 * It then checks the GameAudio log lines that name each piece of music, its loop flag, and whether
 * it is playing.
 */
using KingsValley.Core.Stages;
using KingsValley.Tests.Core;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Sound;

/// <summary>The scenes of the built program ask for their music (and sounds) by the names the package has.</summary>
[Collection(ProgramCollection.Name)]
public sealed class SoundProgramTests
{
    [Fact]
    public void TheTitleMusicGivesWayToTheMenuMusic()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        // The content set's title lasts two seconds.
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "300";
        string log = game.Run("menu").Log;
        Assert.Contains("[GameAudio] music 'title' (loop=False) playing=True", log);
        Assert.Contains("[GameAudio] music 'menu' (loop=True) playing=True", log);
    }

    [Fact]
    public void AStagePlaysTheMusicOfItsIndexAndFindsTheSoundsOfPlay()
    {
        using var game = new GameProcess();
        // Walking right picks up the pickaxe (0x19) and the soul stone (0x1A).
        ContentSet.Write(game, new Dictionary<int, string>
        {
            [1] = new StageJson(1).Music(4).Room(0, 0).Start(1, 32, 160).Item(ItemKind.Pickaxe, 1, 96, 160)
                .SoulStone(1, 160, 160).Exit(1, 208, 144).Build()
        });
        string script = Path.Combine(game.Root, "input.txt");
        // Right is held from tick 0 through 150, carrying the player from x 32 over the pickaxe at
        // 96 and the soul stone at 160.
        File.WriteAllText(script, "0-150 R\n");
        game.Environment["KINGSVALLEY_LEVEL"] = "1";
        game.Environment["KINGSVALLEY_INPUT"] = script;
        game.Environment["KINGSVALLEY_SCREENSHOT_FRAME"] = "400";
        string log = game.Run("level").Log;
        // Music(4) picks stage_e, the fifth theme, by the music index rather than by stage number
        // 1.
        Assert.Contains("[GameAudio] music 'stage_e' (loop=True) playing=True", log);
        Assert.Contains("input script", log);
        // The absence of a "not extracted" line means none of the sounds played during the walk
        // was reported missing from the package.
        Assert.DoesNotContain("not extracted", log);
    }

    [Fact]
    public void TheWorldMapAndTheEndingPlayTheirMusic()
    {
        using var game = new GameProcess();
        ContentSet.Write(game);
        Assert.Contains("[GameAudio] music 'world_map' (loop=True) playing=True", game.Run("worldmap").Log);
        // The same GameProcess runs twice here, and the ending music is the one that does not
        // loop.
        Assert.Contains("[GameAudio] music 'ending' (loop=False) playing=True", game.Run("ending").Log);
    }
}
