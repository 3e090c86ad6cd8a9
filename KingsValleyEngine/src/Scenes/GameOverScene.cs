using KingsValley.Core.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nez;
using KingsValley.Core.Gameplay;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Full-screen game-over window shown before returning to the main menu.
/// It times out after a few seconds, and any key or click dismisses it early.
/// </summary>
public class GameOverScene : SceneBase
{
    private const int WindowTicks = 120; // ~4s at 30Hz ticks
    private readonly GameRun _run;

    public GameOverScene(GameRun run)
    {
        _run = run;
    }

    protected override void OnInitialize()
    {
        GameAudio.Initialize();
        // Stop gameplay music and effects so they do not carry on under this screen.
        GameAudio.StopMusic();
        GameAudio.StopAllEffects();
        AddEntity(new Entity("gameover")).AddComponent(new GameOverRenderer(_run));
    }

    private sealed class GameOverRenderer : RenderableComponent, IUpdatable
    {
        private readonly GameRun _run;
        private int _ticks;
        private float _accum;
        private const float TickSeconds = 1f / 30f; // game logic runs at 30 Hz
        private bool _continueChosen;

        public GameOverRenderer(GameRun run)
        {
            _run = run;
        }

        public override RectangleF Bounds => new(0, 0, GameConstants.DesignWidth, GameConstants.DesignHeight);

        public void Update()
        {
            // ESC dismisses immediately; otherwise the window runs out and the game returns to the menu.
            if (Nez.Input.IsKeyPressed(Keys.Escape))
            {
                GameNavigation.GoTo(GameSceneId.MainMenu);
                Entity?.Destroy();
                return;
            }

            // F5/SPACE/ENTER or a click continues on the same stage with the hi-score kept
            // when continuing is enabled; otherwise it returns to the menu.
            if ((Nez.Input.IsKeyPressed(Keys.F5) || Nez.Input.IsKeyPressed(Keys.Space) || Nez.Input.IsKeyPressed(Keys.Enter) || UnifiedPointer.IsJustPressed) && !_continueChosen)
            {
                if (_run.ContinueEnabled)
                {
                    // Once set, later presses skip this branch, so only one continue run is
                    // started.
                    _continueChosen = true;
                    GameAudio.PlayConfirm();
                    GameNavigation.GoToGame(RomContent.NewRun(_run.HiScore, _run.Stage, 1, _run.Invincible, continueEnabled: true));
                }
                else
                {
                    GameNavigation.GoTo(GameSceneId.MainMenu);
                }
                Entity?.Destroy();
                // Return so the timeout below cannot navigate a second time in this frame.
                return;
            }

            _accum += Time.DeltaTime;
            // Fixed 30 Hz tick independent of frame rate; the loop catches up on slow frames, e.g.
            // a 0.1 s frame advances three ticks. 120 ticks is about 4 s.
            while (_accum >= TickSeconds)
            {
                _accum -= TickSeconds;
                _ticks++;
                if (_ticks >= WindowTicks)
                {
                    GameNavigation.GoTo(GameSceneId.MainMenu);
                    Entity?.Destroy();
                    return;
                }
            }
        }

        public override void Render(Batcher batcher, Camera camera)
        {
            MsxScreen.Fill(batcher, new Rectangle(0, 0, GameConstants.DesignWidth, GameConstants.DesignHeight), Color.Black);
            MsxScreen.Text(batcher, "GAME  OVER", 88, 88, Color.White);
            if (_run.ContinueEnabled) MsxScreen.Text(batcher, "F5  CONTINUE", 80, 104, Color.Gold);
            // D6 zero-pads to six digits, e.g. 4250 shows as 004250; larger values print wider.
            MsxScreen.Text(batcher, $"HISCORE {_run.HiScore:D6}   SCORE {_run.Score:D6}", 16, 160, Color.White);
            MsxScreen.Text(batcher, $"STAGE {_run.Stage:D2}", 16, 176, Color.White);
            var prompt = _run.ContinueEnabled ? "F5/SPACE: CONTINUE  ESC: MENU" : "SPACE/ESC: MENU";
            // Centres the prompt assuming 8 px per character, e.g. "SPACE/ESC: MENU" is 15 chars,
            // so 120 px wide.
            MsxScreen.Text(batcher, prompt, (GameConstants.DesignWidth - prompt.Length * 8) / 2f, 196, Color.Gray);
        }
    }
}
