/*
 * Shows either the world tour map before a stage or the intro walk into the pyramid, then hands
 * the run to the game through GameNavigation. The scene loads its pictures and adds one entity
 * named "worldmap" that holds a WorldMapRenderer. When the graphics variant changes, the scene
 * finds that entity by name and reloads its textures. The renderer turns frame time into fixed
 * ticks of two 60 Hz frames, and on the map every eighth tick moves the dot one step along the
 * WorldTour route until the route's length is reached. The intro is driven either by a frame-timed
 * NativeActorAnimation, when the MSX1 art is in use, or by a built-in timeline of walk, fade and
 * message counted in ticks. In every mode the first skip press jumps to the final phase, and a
 * second press or the timer running out leaves the scene.
 */
using System;
using System.IO;
using KingsValley.Core.Gameplay;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Garmetix.MsxGraphics.Video;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;
using Nez.Textures;

namespace KingsValley.Engine.Scenes;

/// <summary>World tour map or the pyramid intro: the route's dot is drawn
/// over the map picture and advances one step every eighth tick.</summary>
public class WorldMapScene : SceneBase
{
    /// <summary>
    /// The run passed to GameNavigation.GoToGame when the scene ends; its Stage picks the world
    /// shown.
    /// </summary>
    private readonly GameRun _run;
    private readonly bool _intro;

    public WorldMapScene(GameRun run) { _run = run; _intro = false; }
    /// <summary>
    /// With intro true the pyramid intro plays instead of the tour map; the one-argument
    /// constructor always shows the map.
    /// </summary>
    public WorldMapScene(GameRun run, bool intro) { _run = run; _intro = intro; }

    /// <summary>Base intro walk: (tick, Y) points. It begins at the lower
    /// left, enters the small pyramid and stands at the entrance.</summary>
    private static readonly (int X, int Y)[] IntroPath =
    {
        (0, 168), (96, 168),
        (109, 142), (115, 142), (116, 143), (126, 162), (127, 160),
        (338, 160),
    };

    /// <summary>Walk poses 0,1,2,1 in the sprite's own order.</summary>
    private static readonly int[] WalkPoses = { 0, 1, 2, 1 };

    /// <summary>The walk ends at X=216; the figure then fades over 76
    /// ticks before the message screen.</summary>
    private const float TickSeconds = 1f / 60f * 2f;
    /// <summary>
    /// The walk's X starts at 1 and rises one pixel per tick, so the figure reaches 216 at tick 215
    /// and then switches to its two standing poses.
    /// </summary>
    private const int IntroArriveX = 216;
    private const int IntroArriveY = 160;
    /// <summary>
    /// Between these ticks brightness falls linearly from 1 to 0; for example, tick 283 gives 1 -
    /// 38/76 = 0.5.
    /// </summary>
    private const int IntroFadeStart = 245;
    private const int IntroFadeEnd = IntroFadeStart + 76;
    /// <summary>Tick at which the message screen replaces the walk.</summary>
    private const int IntroHideTick = 338;
    /// <summary>
    /// The message stays for 398 - 338 = 60 ticks, two seconds, before the game starts on its own.
    /// </summary>
    private const int IntroMsgEnd = 398;

    /// <inheritdoc />
    protected override void OnInitialize()
    {
        GameAudio.Initialize();
        GameAudio.PlayWorldMap();
        // This is the same MSX1 check as in LoadNativeIntro, the only case in which the
        // frame-driven intro runs.
        if (_intro && RomContent.Flavor == ArtFlavor.Msx1)
        {
            _ = GameAssets.Kv2; // Prime the KV2 art before the intro runs.
        }

        // The intro reuses the pyramid picture; the map is the plain run's backdrop.
        string screen = RomContent.ScreenPath(_intro ? "pyramid" : "world_map");
        // Only the map can fall back; the intro path already names the pyramid picture.
        if (!File.Exists(screen) && !_intro)
        {
            // Fall back to the pyramid picture when the map picture is missing.
            screen = RomContent.ScreenPath("pyramid");
        }
        Texture2D picture = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, screen);
        Texture2D vick = ScreenBuilder.LoadTexture(
            Nez.Core.GraphicsDevice,
            RomContent.ScreenPath("world_vick"));
        // The message and intro-figure textures are loaded only for the intro; on the map they
        // stay null and the renderer's null checks skip them.
        Texture2D? intro = null, vickDoor = null;
        if (_intro)
        {
            intro = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath("intro_msg"));
            vickDoor = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath("intro_vick"));
        }
        // OnGfxVariantChanged looks this entity up by the name "worldmap", so both places must use
        // the same name.
        AddEntity(new Entity("worldmap"))
            .AddComponent(new WorldMapRenderer(picture, vick, intro, vickDoor, _run, _intro));
    }

    /// <inheritdoc />
    public override void OnGfxVariantChanged()
    {
        // The null-conditional calls make this a no-op when no such entity or component is found.
        WorldMapRenderer? renderer = FindEntity("worldmap")?.GetComponent<WorldMapRenderer>();
        renderer?.ReloadGraphics();
    }

    /// <summary>Draws the route dot over the map picture and walks it
    /// along the route, one step every eighth tick.</summary>
    private sealed class WorldMapRenderer : RenderableComponent, IUpdatable
    {
        private Texture2D? _screen;
        private Texture2D? _vick;
        private Texture2D? _introMsg, _introVick;
        /// <summary>
        /// When this is non-null, Update and Render take frames from this animation, keyed by
        /// _time, in place of the tick timeline and IntroPath.
        /// </summary>
        private NativeActorAnimation? _nativeIntro;
        /// <summary>
        /// Lets the door-sprite diagnostic line print once per renderer instead of every frame.
        /// </summary>
        private bool _loggedIntroDoor;
        /// <summary>
        /// Disposes the current textures, then repeats the loading done in OnInitialize, including
        /// the map-to-pyramid fallback. It also re-reads RomContent.Flavor, which turns the native
        /// intro on or off to match.
        /// </summary>
        public void ReloadGraphics()
        {
            _screen?.Dispose();
            _vick?.Dispose();
            _introMsg?.Dispose();
            _introVick?.Dispose();
            string path = RomContent.ScreenPath(_intro ? "pyramid" : "world_map");
            if (!File.Exists(path) && !_intro)
            {
                path = RomContent.ScreenPath("pyramid");
            }
            _screen = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, path);
            _vick = ScreenBuilder.LoadTexture(
                Nez.Core.GraphicsDevice,
                RomContent.ScreenPath("world_vick"));
            if (_intro)
            {
                _introMsg = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath("intro_msg"));
                _introVick = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath("intro_vick"));
            }
            LoadNativeIntro();
        }

        private void LoadNativeIntro()
        {
            _nativeIntro = _intro && RomContent.Flavor == ArtFlavor.Msx1
                ? NativeActorAnimation.Load(RomContent.ScreenMetadataPath("intro_vick"))
                : null;
        }
        private readonly GameRun _run;
        private readonly bool _intro;

        /// <summary>World number 1..5 (the intro always shows the first).</summary>
        private int _world;
        /// <summary>Seconds this map stays before the game starts.</summary>
        private float _duration;
        /// <summary>Total seconds since the map appeared.</summary>
        private float _time;
        /// <summary>Unspent time towards the next tick.</summary>
        private float _tickAccum;
        /// <summary>
        /// Whole ticks elapsed; these drive the step advance, Vick's wave and the dot's blinking
        /// after arrival.
        /// </summary>
        private int _ticks;
        /// <summary>Position index along the route.</summary>
        private int _step;
        /// <summary>Tick clock for the intro walk.</summary>
        private int _introTick;

        public WorldMapRenderer(Texture2D screen, Texture2D vick, Texture2D? introMsg, Texture2D? introVick, GameRun run, bool intro)
        {
            _screen = screen;
            _vick = vick;
            _introMsg = introMsg;
            _introVick = introVick;
            _run = run;
            _intro = intro;
            LoadNativeIntro();
            // Ten stages per world: stage 23 gives 22/10 + 1 = 3, and stages past 50 clamp to 5.
            _world = Math.Clamp((run.Stage - 1) / 10 + 1, 1, 5);
            // Eight ticks per step plus a 60-tick hold: world 1, with 88 steps, gives 764 ticks,
            // about 25.5 seconds.
            _duration = (60 + WorldTour.StepsOf(_world) * 8) * TickSeconds;
        }

        public override RectangleF Bounds => new RectangleF(0, 0, 256, 212);

        public void Update()
        {
            if (!_intro)
            {
                for (int n = 1; n <= 5; n++)
                {
                    // Keys 1 to 5 on the main row or the keypad pick a world and restart its route
                    // and timer; Keys.D0 + n relies on the digit keys being consecutive in the
                    // enum.
                    if (Nez.Input.IsKeyPressed(Keys.D0 + n) || Nez.Input.IsKeyPressed(Keys.NumPad0 + n))
                    {
                        _world = n;
                        _step = 0;
                        _ticks = 0;
                        _time = 0f;
                        _duration = (60 + WorldTour.StepsOf(_world) * 8) * TickSeconds;
                        GameAudio.PlayConfirm();
                    }
                }
            }
            // _time advances before the intro branch because the native intro reads its frame from
            // _time.
            _time += Time.DeltaTime;
            if (_intro)
            {
                UpdateIntro();
                return;
            }
            _tickAccum += Time.DeltaTime;
            // A loop, so a long frame still yields every tick it covers and the dot's pace stays
            // tied to real time; any remainder carries over.
            while (_tickAccum >= TickSeconds)
            {
                _tickAccum -= TickSeconds;
                _ticks++;
                if (_ticks % 8 == 0 && _step < WorldTour.StepsOf(_world))
                {
                    _step++;
                }
            }
            int legLength = WorldTour.StepsOf(_world);
            // The first press finishes the route at once, and a press once the dot has arrived
            // starts the game. The timer below keeps running either way.
            if (SkipPressed())
            {
                if (_step < legLength)
                {
                    _step = legLength;
                }
                else
                {
                    GameNavigation.GoToGame(_run);
                    Entity?.Destroy();
                    // Returning here keeps the timer check below from navigating a second time in
                    // the same update.
                    return;
                }
            }
            if (_time >= _duration)
            {
                GameNavigation.GoToGame(_run);
                Entity?.Destroy();
            }
        }

        /// <summary>Follows the base intro walk, then shows the message.</summary>
        private void UpdateIntro()
        {
            if (_nativeIntro is not null)
            {
                if (SkipPressed())
                {
                    // While the first background shows, a skip moves _time to the first frame
                    // whose background is 1, the message; a skip once there leaves.
                    if (_nativeIntro.At(_time).Background == 0)
                    {
                        int packageDoor = _nativeIntro.Frames.FindIndex(f => f.Background == 1);
                        _time = packageDoor / (float)_nativeIntro.FramesPerSecond;
                        return;
                    }
                    GameNavigation.GoToGame(_run);
                    Entity?.Destroy();
                    return;
                }
                // The animation is over once the frame index, _time × FramesPerSecond, reaches the
                // frame count.
                if (_time * _nativeIntro.FramesPerSecond >= _nativeIntro.Frames.Count)
                {
                    GameNavigation.GoToGame(_run);
                    Entity?.Destroy();
                }
                return;
            }
            // This fallback intro reuses _tickAccum from the map clock; a renderer runs only one
            // of the two.
            _tickAccum += Time.DeltaTime;
            while (_tickAccum >= TickSeconds)
            {
                _tickAccum -= TickSeconds;
                _introTick++;
            }
            if (SkipPressed())
            {
                // Before tick 338 a press jumps straight to the message screen; a press on the
                // message starts the game.
                if (_introTick < IntroHideTick)
                {
                    _introTick = IntroHideTick;
                    return;
                }
                GameNavigation.GoToGame(_run);
                Entity?.Destroy();
                return;
            }
            if (_introTick >= IntroMsgEnd)
            {
                GameNavigation.GoToGame(_run);
                Entity?.Destroy();
            }
        }

        /// <summary>Enter, Space, Escape, a pad's A or Start button, or a
        /// tap skips.</summary>
        private static bool SkipPressed()
        {
            bool skip = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space)
                || Nez.Input.IsKeyPressed(Keys.Escape) || UnifiedPointer.IsJustPressed;
            // Every connected pad is checked, so A or Start on any of them skips.
            for (int p = 0; p < Nez.Input.GamePads.Length; p++)
            {
                GamePadData pad = Nez.Input.GamePads[p];
                if (pad.IsConnected())
                {
                    skip |= pad.IsButtonPressed(Buttons.A) || pad.IsButtonPressed(Buttons.Start);
                }
            }
            return skip;
        }

        /// <summary>The intro walk's Y at a tick, interpolated within the
        /// path segment in force at that tick.</summary>
        private static int IntroYAt(int tick)
        {
            (int X, int Y)[] path = IntroPath;
            // IntroPath entries hold (tick, Y), and the first segment whose end tick is at or past
            // the given tick is used. For example, tick 100 lies in (96,168)-(109,142), giving 168
            // + round(4 × -26 / 13) = 160.
            for (int i = 1; i < path.Length; i++)
            {
                (int pX, int pY) = path[i - 1];
                (int nX, int nY) = path[i];
                if (tick <= nX)
                {
                    // A segment whose two ticks are equal would divide by zero, so it returns its
                    // end Y directly.
                    return nX == pX ? nY : pY + (int)MathF.Round((tick - pX) * (nY - pY) / (float)(nX - pX));
                }
            }
            // Past the last entry the figure stays at the final Y, 160.
            return path[^1].Y;
        }

        private void RenderIntro(Batcher batcher)
        {
            if (_nativeIntro is not null)
            {
                NativeActorFrame frame = _nativeIntro.At(_time);
                Texture2D? background = frame.Background == 1 ? _introMsg : _screen;
                // Centres the picture vertically in the 212-pixel screen, and the actor shares
                // that offset to stay aligned with it; with no picture a fixed 10 is used.
                int actorOffset = background is null ? 10 : (212 - background.Height) / 2;
                if (background is not null)
                {
                    batcher.Draw(background, new Vector2(0, actorOffset), Color.White);
                }
                string? doorSprite = Msx1IntroPresentation.DoorSprite(frame.Pose);
                if (doorSprite is not null)
                {
                    // Poses that Msx1IntroPresentation maps to a door sprite draw that sprite in
                    // place of the figure, 7 pixels above the frame's Y.
                    int doorX = Msx1IntroPresentation.DoorX(frame.Pose, frame.X);
                    if (!_loggedIntroDoor)
                    {
                        Sprite? doorFrame = MsxScreen.Get(doorSprite);
                        Console.WriteLine(
                            $"[Intro] Back-facing door: {doorSprite}, source={doorFrame?.SourceRect}, " +
                            $"position=({doorX},{frame.Y + actorOffset}), atlas={RomContent.AtlasPath}");
                        _loggedIntroDoor = true;
                    }
                    MsxScreen.Draw(batcher, doorSprite, doorX, frame.Y + actorOffset - 7);
                }
                else if (frame.Pose >= 0 && _introVick is not null)
                {
                    // The intro-figure strip holds 16×32 cells side by side, with pose n at x =
                    // 16n; a negative pose draws no figure.
                    batcher.Draw(
                        _introVick,
                        new Vector2(frame.X, frame.Y + actorOffset),
                        new Rectangle(frame.Pose * 16, 0, 16, 32),
                        Color.White);
                }
                return;
            }
            // From IntroHideTick on, only the message is drawn.
            if (_introTick >= IntroHideTick && _introMsg is not null)
            {
                // The message screen, centred like every other screen.
                int screenTop = Math.Max(0, (212 - _introMsg.Height) / 2);
                batcher.Draw(_introMsg, new Vector2(0, screenTop), Color.White);
                return;
            }
            // Math.Max pins a picture taller than 212 to the top rather than drawing it above the
            // screen.
            int screenY = _screen is not null ? Math.Max(0, (212 - _screen.Height) / 2) : 0;
            if (_screen is not null)
            {
                batcher.Draw(_screen, new Vector2(0, screenY), Color.White);
            }
            if (_introVick is null)
            {
                return;
            }
            int x = Math.Min(1 + _introTick, IntroArriveX);
            int y = IntroYAt(_introTick) + screenY;
            // While walking, the pose cycles 0,1,2,1 every 8 ticks; after arrival it alternates
            // between 3 and 4. For example, tick 230 gives 3 + 28 % 2 = 3.
            int pose = x < IntroArriveX ? WalkPoses[_introTick / 8 % WalkPoses.Length] : 3 + _introTick / 8 % 2;
            float alpha = 1f;
            if (_introTick > IntroFadeStart)
            {
                alpha = 1f - Math.Clamp((_introTick - IntroFadeStart) / (float)(IntroFadeEnd - IntroFadeStart), 0f, 1f);
            }
            // A Color built from three floats is opaque, so the fade darkens the figure toward the
            // black fill rather than making it transparent.
            batcher.Draw(_introVick, new Vector2(x, y), new Rectangle(pose * 16, 0, 16, 32), new Color(alpha, alpha, alpha));
        }

        public override void Render(Batcher batcher, Camera camera)
        {
            // Clears the whole 256×212 area to black first, so the bands around a shorter picture
            // show black.
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);
            if (_intro)
            {
                RenderIntro(batcher);
                return;
            }
            if (_screen is not null)
            {
                int screenY = Math.Max(0, (212 - _screen.Height) / 2);
                batcher.Draw(_screen, new Vector2(0, screenY), Color.White);
            }
            if (_vick is not null)
            {
                // Vick waves by alternating between two 32×48 cells every 7 ticks.
                int wave = _ticks / 7 % 2;
                var src = new Rectangle(wave * 32, 0, 32, 48);
                batcher.Draw(_vick, new Vector2(168, 104), src, Color.White);
            }
            (int x, int y, int pose) = WorldTour.StateAt(_world, _step);
            int legs = WorldTour.StepsOf(_world);
            // While moving, the dot is always drawn; after arrival it blinks, showing only during
            // even 8-tick periods.
            if (_step < legs || _ticks / 8 % 2 == 0)
            {
                MsxScreen.Fill(batcher, new Rectangle(x, y, 2, 2), Color.Red);
            }
            int stage = (_world - 1) * 10 % 10 + 1;
            MsxScreen.Text(batcher, $"PYRAMID {_world}  STAGE {stage}", 60, 8, Color.White);
        }
    }
}
