using Nez;
using KingsValley.Engine.Scenes;

namespace KingsValley.Engine.Navigation;

/// <summary>
/// Every scene the game can be in.
/// </summary>
public enum GameSceneId
{
    /// <summary>
    /// Splash is the zero value, so a default GameSceneId means Splash.
    /// </summary>
    Splash,
    MainMenu,
    Loading,
    Level,
    WorldMap,
    SoundTest,
    Ending,
    Puzzle,
    Editor,
    GameOver,
}
