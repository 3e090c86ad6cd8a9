/*
 * Runs a piano-keyboard sound test. The scene loads a backdrop and a cursor texture and passes
 * them to one renderer component, which also reads a list of sound entries from GameAudio. On each
 * frame, Update moves the selected key with the keyboard, gamepads or pointer, and plays the entry
 * for that key. Escape stops the music and returns to the main menu. Render draws the backdrop, a
 * press highlight and a cursor over the selected key, and a caption. The static KeyX table and
 * IsBlackKey serve both pointer hit-testing and drawing, so they must stay in step.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Nez;

namespace KingsValley.Engine.Scenes;

public class SoundTestScene : SceneBase
{
    /// <summary>
    /// Cursor top for a white key on non-MSX1 art, measured from the backdrop's top. The other
    /// three cursor rows are literals in Render.
    /// </summary>
    private const int CursorY = 122;

    protected override void OnInitialize()
    {
        // Audio is set up before AddComponent builds the renderer, whose constructor reads
        // GameAudio.SoundTestEntries.
        GameAudio.Initialize();

        string path = RomContent.ScreenPath("sound_select");
        var background = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, path);
        string cursorPath = RomContent.ScreenPath("sound_select_cursor");
        // Either texture may be null; the renderer skips drawing whatever is missing.
        Texture2D? cursor = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, cursorPath);
        // The entity name "soundtest" is what OnGfxVariantChanged looks up, so the two must match.
        AddEntity(new Entity("soundtest")).AddComponent(new SoundTestRenderer(background, cursor));
    }

    public override void OnGfxVariantChanged()
    {
        // If the entity or component is missing, the null-conditionals make this a no-op.
        var r = FindEntity("soundtest")?.GetComponent<SoundTestRenderer>();
        r?.ReloadGraphics();
    }

    /// <summary>Key x positions, left→right; arrows step through them.</summary>
    private static readonly int[] KeyX = new[] { 44, 51, 60, 69, 76, 85, 92, 108, 115, 124, 133, 140, 156, 163, 172, 181, 188, 197, 204 };

    /// <summary>
    /// Marks which KeyX slots are black keys: 8 of the 19, leaving 11 white.
    /// </summary>
    private static bool IsBlackKey(int index) => index is 1 or 3 or 5 or 8 or 10 or 13 or 15 or 17;

    private sealed class SoundTestRenderer : RenderableComponent, IUpdatable
    {
        /// <summary>Backdrop loaded via <see cref="ScreenBuilder"/>.</summary>
        private Texture2D? _background;

        /// <summary>Key-row highlighter.</summary>
        private Texture2D? _cursor;

        /// <summary>
        /// Indexed by the selected key in PlayCurrent and Render.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<(int Index, string Name, bool IsBgm)> _entries;

        /// <summary>
        /// Selected key, kept within 0..KeyX.Length-1 by the arrow clamps and the hit-test.
        /// </summary>
        private int _index;

        /// <summary>
        /// Frames left of the press highlight and cursor lift. PlayCurrent sets it to 10, and
        /// Update counts it down.
        /// </summary>
        private int _pressAnim;

        /// <summary>
        /// Centres the backdrop vertically in the 212-pixel screen. For example, a 192-high
        /// backdrop gives (212-192)/2 = 10. It is 0 when there is no backdrop.
        /// </summary>
        private int ScreenOffsetY => _background != null ? (212 - _background.Height) / 2 : 0;

        public SoundTestRenderer(Texture2D? background, Texture2D? cursor)
        {
            _background = background;
            _cursor = cursor;
            _entries = GameAudio.SoundTestEntries();
        }

        /// <summary>
        /// The old textures are disposed before reloading. A reload may return null, which Render
        /// tolerates.
        /// </summary>
        public void ReloadGraphics()
        {
            _background?.Dispose();
            _cursor?.Dispose();

            string path = RomContent.ScreenPath("sound_select");
            _background = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, path);
            string cursorPath = RomContent.ScreenPath("sound_select_cursor");
            _cursor = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, cursorPath);
        }

        public override RectangleF Bounds => new(0, 0, 256, 212);

        public void Update()
        {
            if (_pressAnim > 0)
                _pressAnim--;

            bool next = Nez.Input.IsKeyPressed(Keys.Right) || Nez.Input.IsKeyPressed(Keys.D) ||
                        Nez.Input.IsKeyPressed(Keys.Down) || Nez.Input.IsKeyPressed(Keys.S);
            bool prev = Nez.Input.IsKeyPressed(Keys.Left) || Nez.Input.IsKeyPressed(Keys.A) ||
                        Nez.Input.IsKeyPressed(Keys.Up) || Nez.Input.IsKeyPressed(Keys.W);

            // Every connected pad adds to the same next/prev flags, with a 0.1 stick threshold.
            for (int p = 0; p < Nez.Input.GamePads.Length; p++)
            {
                var pad = Nez.Input.GamePads[p];
                if (!pad.IsConnected()) continue;
                next |= pad.DpadRightPressed || pad.DpadDownPressed || pad.IsLeftStickRightPressed(0.1f) || pad.IsLeftStickDownPressed(0.1f);
                prev |= pad.DpadLeftPressed || pad.DpadUpPressed || pad.IsLeftStickLeftPressed(0.1f) || pad.IsLeftStickUpPressed(0.1f);
            }

            // Movement stops at either end instead of wrapping. Arrow moves only play the cursor
            // blip, not the key's sound.
            if (next && _index < KeyX.Length - 1)
            {
                _index++;
                GameAudio.PlayCursor();
            }

            if (prev && _index > 0)
            {
                _index--;
                GameAudio.PlayCursor();
            }

            if (UnifiedPointer.IsJustPressed)
            {
                var m = UnifiedPointer.Position;
                // Converts the pointer to backdrop coordinates so the key rail test works with or
                // without letterboxing.
                m.Y -= ScreenOffsetY;
                // Presses outside rows 60–150 of the backdrop are ignored.
                if (m.Y >= 60f && m.Y <= 150f)
                {
                    // Black keys are shorter: only take the nearest black key centre if clicking the
                    // upper part of the rail (where the white keys hang below them). Otherwise
                    // the lower rail belongs to the white key and its sound wins.
                    bool upper = m.Y < 108;
                    int nearest = -1;
                    if (upper)
                    {
                        for (int i = 0; i < KeyX.Length; i++)
                        {
                            if (!IsBlackKey(i)) continue;
                            // A black key's centre is KeyX+4, and it accepts presses within 6 px.
                            // For example, x=55 hits key 1 (51+4) exactly. The first match wins.
                            if (Math.Abs((int)m.X - (KeyX[i] + 4)) <= 6)
                            {
                                nearest = i;
                                break;
                            }
                        }
                    }

                    if (nearest < 0)
                    {
                        // Starting at 16 means a white key wins only within 15 px of its centre at
                        // KeyX+5. For example, x=60 picks key 2 (centre 65, d=5) over key 0
                        // (centre 49, d=11). Ties keep the earlier key.
                        int best = 16;
                        for (int i = 0; i < KeyX.Length; i++)
                        {
                            if (IsBlackKey(i)) continue;
                            int d = Math.Abs((int)m.X - (KeyX[i] + 5));
                            if (d < best)
                            {
                                best = d;
                                nearest = i;
                            }
                        }
                    }

                    // A press near no key leaves the selection unchanged.
                    if (nearest >= 0)
                    {
                        // A pointer press selects the key and plays it at once.
                        _index = nearest;
                        PlayCurrent();
                    }
                }
            }

            if (Nez.Input.IsKeyPressed(Keys.Space) || Nez.Input.IsKeyPressed(Keys.Enter))
                PlayCurrent();

            if (Nez.Input.IsKeyPressed(Keys.Escape))
            {
                GameAudio.StopMusic();
                GameNavigation.GoTo(GameSceneId.MainMenu);
            }
        }

        private void PlayCurrent()
        {
            // The highlight starts even when there are no entries to play.
            _pressAnim = 10;

            if (_entries.Count == 0) return;
            // The modulo wraps when there are fewer entries than keys. For example, with 15
            // entries, key 17 plays entry 2.
            var e = _entries[_index % _entries.Count];
            GameAudio.PlaySoundTest(e.Index, e.Name, e.IsBgm);
        }

        public override void Render(Batcher batcher, Camera camera)
        {
            int oy = ScreenOffsetY;

            // Clears the whole screen so the letterbox bands are black.
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);

            if (_background != null)
                batcher.Draw(_background, new Vector2(0, oy), Color.White);

            if (_index >= 0 && _index < KeyX.Length)
            {
                bool black = IsBlackKey(_index);
                if (_pressAnim > 0)
                {
                    // Black keys get a narrower, shorter highlight: 8×40 against 12×62, both
                    // starting 66 rows below the backdrop top.
                    var keyRect = black
                        ? new Rectangle(KeyX[_index] - 1, oy + 66, 8, 40)
                        : new Rectangle(KeyX[_index] - 2, oy + 66, 12, 62);
                    MsxScreen.Fill(batcher, keyRect, Color.Gold * 0.45f);
                }

                if (_cursor != null)
                {
                    // The cursor row depends on the art flavor and key colour. For example, a
                    // white key on MSX1 art is drawn at oy+121.
                    int cursorY = oy + (RomContent.Flavor == ArtFlavor.Msx1 ? (black ? 97 : 121) : (black ? 98 : CursorY));
                    // Lifts the cursor 3 px while the press highlight is showing.
                    if (_pressAnim > 0)
                        cursorY -= 3;
                    batcher.Draw(_cursor, new Vector2(KeyX[_index], cursorY), Color.White);
                }
            }

            // The caption appears only when the key has its own entry, so here the modulo never
            // wraps. The "/19" total is fixed to match KeyX.
            if (_entries.Count > 0 && _index < _entries.Count)
            {
                var e = _entries[_index % _entries.Count];
                string tag = e.IsBgm ? "BGM" : "SFX";
                string line = $"[{_index + 1:D2}/19] {e.Name.ToUpperInvariant()} ({tag})";
                // Centring assumes 8 px per character. For example, a 20-character line starts at
                // (256-160)/2 = 48.
                MsxScreen.Text(batcher, line, (256 - line.Length * 8) / 2f, oy + 36, Color.Gold);
            }

            string hint = "ARROWS / CLICK: SELECT KEY";
            // The hint sits lower when the backdrop is letterboxed.
            MsxScreen.Text(batcher, hint, (256 - hint.Length * 8) / 2f, oy > 0 ? 204 : 196, Color.White);
        }
    }
}
