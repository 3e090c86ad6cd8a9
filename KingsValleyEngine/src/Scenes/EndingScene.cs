/*
 * Plays the game's ending sequence. The scene starts the ending music and adds one entity whose
 * renderer both draws and advances the sequence. The renderer steps an integer phase from a title
 * card, through the five EndingTexts pages, to a congratulations screen that shows the run score.
 * Each phase moves on after five seconds or on Enter, Space or a pointer press. From the last
 * screen it goes to the sound test for pyramid 1 or the puzzle stage for pyramid 2, while Escape
 * at any phase stops the music and returns to the main menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using KingsValley.Core.Gameplay;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Nez;

namespace KingsValley.Engine.Scenes;

// ENDING — a title card, five ceremonial text pages and a congratulations
// screen with the run summary, then the bonus stage (pyramid 1 -> sound
// test, 2 -> puzzle game).
public class EndingScene : SceneBase
{
    private const float PageSeconds = 5f;
    private const float BlankSeconds = 4f;

    private readonly GameRun _run;
    private readonly int _pyramid;

    public EndingScene(GameRun run, int pyramid = 1)
    {
        _run = run;
        // Any pyramid other than 1 or 2 falls back to 1, so for example 3 leads to the sound test.
        _pyramid = pyramid is 1 or 2 ? pyramid : 1;
    }

    protected override void OnInitialize()
    {
        GameAudio.Initialize();
        GameAudio.PlayEnding();
        Entity e = AddEntity(new Entity("ending"));
        e.AddComponent(new EndingRenderer(_run, _pyramid));
    }

    // One page at a time: title card, text pages, then the congratulations.
    private sealed class EndingRenderer : RenderableComponent, IUpdatable
    {
        // The ceremonial text pages, in order.
        private static readonly EndingTexts.Line[][] Pages =
        {
            EndingTexts.Boot, EndingTexts.Text2, EndingTexts.Text3,
            EndingTexts.Text4, EndingTexts.Text5,
        };

        /// <summary>
        /// Seconds spent in the current phase; Next resets it to zero.
        /// </summary>
        private float _time;
        private readonly GameRun _run;
        private readonly int _pyramid;
        private int _phase = 1; // 1 title card, 2-6 text, 7+ congratulations

        public EndingRenderer(GameRun run, int pyramid)
        {
            _run = run;
            _pyramid = pyramid;
        }

        /// <summary>
        /// Bounds cover the full 256x212 screen that Render fills with black.
        /// </summary>
        public override RectangleF Bounds => new RectangleF(0f, 0f, 256f, 212f);

        // MUSIC STAGE as the puzzle ending says PUZZLE STAGE.
        private static (string Text, int X) StageText(int pyramid)
            => pyramid == 2 ? ("PUZZLE STAGE", 72) : ("MUSIC STAGE", 80);

        public override void Render(Batcher batcher, Camera camera)
        {
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);
            if (_phase is 1)
            {
                // The title is centred assuming 8 pixels per character: "*** MUSIC STAGE ***" has
                // 19 characters, 152 px, so x = (256 - 152) / 2 = 52.
                string msg = "*** " + StageText(_pyramid).Text + " ***";
                MsxScreen.Text(batcher, msg, (256 - msg.Length * 8) / 2f, 72, Color.Gold);
                MsxScreen.Text(batcher, "SEAL UNLOCKED", 76, 96, Color.White);
                MsxScreen.Text(batcher, "SPACE: NEXT   ESC: MENU", 36, 180, Color.Gray);
            }
            else if (_phase is >= 2 and <= 6)
            {
                // Phase 2 shows Pages[0] (Boot) and phase 6 shows Pages[4] (Text5); each line is
                // upper-cased and centred from its own length, with only its Y taken from the
                // table.
                foreach (var line in Pages[_phase - 2])
                {
                    var s = line.Text.ToUpperInvariant();
                    MsxScreen.Text(batcher, s, (256 - s.Length * 8) / 2f, line.Y, Color.White);
                }
                MsxScreen.Text(batcher, "SPACE: NEXT   ESC: MENU", 36, 180, Color.Gray);
            }
            else
            {
                MsxScreen.Text(batcher, "CONGRATULATIONS", 68, 44, Color.White);
                MsxScreen.Text(batcher, "THE SEAL OF EL GIZA IS OPEN", 20, 68, Color.Gold);
                string score = $"SCORE {_run.Score}";
                // For a score of 12345, "SCORE 12345" is 11 characters, 88 px wide, which gives x
                // = 84.
                MsxScreen.Text(batcher, score, (256 - score.Length * 8) / 2f, 100, Color.White);
                string stage = _pyramid == 1 ? "SOUND TEST" : "PUZZLE GAME";
                string go = "ENTERING " + stage + "...";
                MsxScreen.Text(batcher, go, (256 - go.Length * 8) / 2f, 134, Color.Gold);
                MsxScreen.Text(batcher, "PRESS SPACE", 84, 168, Color.Gray);
                MsxScreen.Text(batcher, "ESC: MENU", 92, 188, Color.Gray);
            }
        }

        private static bool SkipPressed => Nez.Input.IsKeyPressed(Keys.Enter)
            || Nez.Input.IsKeyPressed(Keys.Space) || UnifiedPointer.IsJustPressed;

        public void Update()
        {
            // Escape is checked before the timer advances and returns at once, so no phase change
            // or scene switch follows it in the same frame.
            if (Nez.Input.IsKeyPressed(Keys.Escape))
            {
                GameAudio.StopMusic();
                GameNavigation.GoTo(GameSceneId.MainMenu);
                Entity?.Destroy();
                return;
            }
            _time += Time.DeltaTime;

            // Every page holds for five seconds, but any advance key skips it.
            bool skip = SkipPressed;
            // Phases 1 to 6 are the ceremony; calling Next on phase 6 moves to 7, the
            // congratulations screen.
            bool ceremony = _phase <= 6;

            if (ceremony)
            {
                if (skip || _time >= PageSeconds)
                {
                    Next();
                }
                return;
            }
            // After the ceremony, the same five-second-or-skip rule leaves the ending for the
            // bonus stage chosen by pyramid.
            if (skip || _time >= PageSeconds)
            {
                GameNavigation.GoTo(_pyramid == 1
                    ? GameSceneId.SoundTest : GameSceneId.Puzzle);
            }
        }

        /// <summary>
        /// Each advance restarts the five-second timer and plays the confirm sound, whether it came
        /// from a key or from the timeout.
        /// </summary>
        private void Next()
        {
            _phase++;
            _time = 0;
            GameAudio.PlayConfirm();
        }
    }
}
