using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Scenes;

namespace KingsValley.Engine.Navigation;

/// <summary>One named piece of work that the loading screen runs before it opens its target.</summary>
public sealed record LoadStep(string Name, Action Work);

/// <summary>
/// Scene router: builds the scene each destination needs and hands it to Nez, which switches at
/// the end of the current frame.
/// </summary>
public static class GameNavigation
{
    /// <summary>Stage under test from the editor; the game plays it instead of the stage files.</summary>
    public static StageDefinition? StageOverride { get; set; }

    public static void GoTo(GameSceneId id) => Show(id switch
    {
        GameSceneId.MainMenu => new MainMenuScene(),
        GameSceneId.Loading => new LoadingScene(),
        GameSceneId.Level => new GameScene(),
        GameSceneId.WorldMap => new WorldMapScene(FreshRun()),
        GameSceneId.SoundTest => new SoundTestScene(),
        GameSceneId.Ending => new EndingScene(FreshRun()),
        GameSceneId.Puzzle => new PuzzleScene(),
        GameSceneId.Editor => new EditorScene(),
        GameSceneId.GameOver => new GameOverScene(FreshRun()),
        _ => new SplashScene(),
    });

    public static void GoToGame(GameRun run) => Show(new GameScene(run));

    public static void GoToWorldMap(GameRun run) => Show(new WorldMapScene(run));

    /// <summary>The pyramid walk and message that open a new run.</summary>
    public static void GoToIntro(GameRun run) => Show(new WorldMapScene(run, intro: true));

    public static void GoToGameOver(GameRun run) => Show(new GameOverScene(run));

    public static void GoToEnding(GameRun run, int pyramid) => Show(new EndingScene(run, pyramid));

    public static void GoToDemo(int stage) => Show(new GameScene(FreshRun(stage), isDemo: true));

    public static void GoToLoading(GameSceneId target, IEnumerable<LoadStep> steps, float minimumDuration)
        => Show(new LoadingScene(target, steps, minimumDuration));

    /// <summary>A new run of the active campaign, carrying the profile's hi-score.</summary>
    private static GameRun FreshRun(int stage = 1)
        => RomContent.NewRun(ProfileSaveService.Load().ProgressFor(RomContent.CampaignId).HiScore, stage);

    private static void Show(Nez.Scene scene) => Nez.Core.Scene = scene;
}
