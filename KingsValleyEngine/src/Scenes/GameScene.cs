/*
 * Runs one stage of play. A StageSession is fed player input in fixed 30 Hz ticks, and a phase
 * value (intro, playing, paused, cleared, death hold, game over) decides what each tick does.
 * Update reads keyboard, gamepad and pointer once per display frame. It latches action presses,
 * turns clicks into navigator targets or tool actions, then drains the frame time through
 * StepTick. StartStage, NextStage and OnDeath rebuild the session and replace _run with values
 * returned by its methods. Environment variables can seed the run and trigger diagnostic
 * shortcuts, and save states capture or restore both the run and the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KernSmith;
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// The playfield: one screen stepped at 30 ticks per second over the native
/// 32×24 canvas.
///
/// Controls: Left/Right/Up/Down (arrows or WASD), F1/P for pause,
/// F5 to restart the stage, and SPACE/Z/J/K for action.
/// </summary>
public class GameScene : SceneBase
{
    /// <summary>
    /// NoData is entered only when ROM content is missing. Paused is reached only from Playing.
    /// DeathHold delays OnDeath after the session reports the player dead.
    /// </summary>
    private enum Phase { NoData, Intro, Playing, Cleared, GameOver, Paused, DeathHold }

    /// <summary>
    /// Length of one simulation step. Update runs as many steps as the accumulated frame time
    /// covers, so at 60 display frames per second a tick runs about every second frame.
    /// </summary>
    private const float TickSeconds = 1f / 30f;
    /// <summary>
    /// 60 ticks is two seconds at 30 ticks per second.
    /// </summary>
    private const int IntroTicks = 60;
    /// <summary>
    /// 120 ticks, four seconds at 30 ticks per second.
    /// </summary>
    private const int GameOverTicks = 12 * 10;
    /// <summary>
    /// One tick, so NextStage runs on the first Cleared tick after the clear is detected.
    /// </summary>
    private const int ClearedTicks = 1;

    /// <summary>
    /// Run handed to the constructor; when it is null, OnInitialize builds the run from environment
    /// variables instead.
    /// </summary>
    private readonly GameRun _requested;
    /// <summary>
    /// Stays null when ROM data is missing, which is why every use goes through a null-conditional
    /// call.
    /// </summary>
    private RoomBackgroundBuilder _roomBackgrounds;

    private StageSession _session;
    private Phase _phase = Phase.Intro;
    private int _introTicks = IntroTicks;
    /// <summary>
    /// Carries leftover frame time between Update calls, so fractional ticks are not lost.
    /// </summary>
    private float _accumulator;
    /// <summary>
    /// Counts ticks inside the current phase. Each phase entry resets it to 0.
    /// </summary>
    private int _phaseTicks;
    private readonly PointAndClickNavigator _navigator = new();
    /// <summary>
    /// Set on press edges in Update and cleared once PlayTick has built its input. A press between
    /// two ticks therefore reaches exactly one tick.
    /// </summary>
    private bool _actionLatched;
    /// <summary>
    /// Set to 8 on DoorOpened and decremented in PlayTick. The renderer reads it, so the flash
    /// freezes while play is paused.
    /// </summary>
    private int _doorFlashTicks;

    /// <summary>CI screenshot verification: jump the stage immediately to the
    /// door exit frame.</summary>
    private bool _exitDiagnostic;
    /// <summary>Hold the door frame after a diagnostic exit instead of
    /// continuing into the next stage.</summary>
    private bool _exitHold;
    /// <summary>
    /// Initial run the renderer reads if OnInitialize returns early without ROM data.
    /// </summary>
    private GameRun _run = RomContent.NewRun(0, 1, 0);
    private readonly bool _isDemo;
    /// <summary>
    /// Marks that loading was attempted, so a missing script is looked up once and _script then
    /// stays null.
    /// </summary>
    private bool _scriptLoaded;
    private InputScript _script;

    public GameRun Run => _run;

    /// <summary>Restart the current stage by forcing the player's death. No-op
    /// outside play.</summary>
    public void RestartStage()
    {
        // Restarts by killing the player, so the restart goes through the normal death path.
        // PlayTick sees the Dead status, enters DeathHold and then OnDeath.
        if (_phase is Phase.Intro or Phase.Playing or Phase.Paused)
        {
            if (_session != null)
            {
                // Unpausing lets PlayTick run again and notice the death.
                if (_phase == Phase.Paused) _phase = Phase.Playing;
                _session.Suicide();
            }
        }
    }

    /// <summary>Capture a snapshot of the current game state (SaveState). Returns null
    /// if there is no active session.</summary>
    public KingsValley.Core.SaveSystem.SaveStateData CreateSaveState(int slot)
    {
        // No session exists before a stage starts or when ROM data is missing.
        if (_session == null)
        {
            return null;
        }
        return new KingsValley.Core.SaveSystem.SaveStateData
        {
            Slot = slot,
            Timestamp = DateTime.Now,
            Stage = _run.Stage,
            Pyramid = _session.Definition.Pyramid,
            Room = _session.CurrentRoom,
            Score = _run.Score + _session.Score,
            Lives = _run.Rest,
            SoulStonesRemaining = _session.DoorStuds,
            TotalSoulStones = _session.SoulStoneTotal,
            GfxRom = GfxVariant.Current.Name,
            Run = new KingsValley.Core.SaveSystem.GameRunData
            {
                CampaignId = _run.CampaignId,
                ContestPyramid = _run.ContestPyramid,
                Stage = _run.Stage,
                Lives = _run.Rest,
                HiScore = _run.HiScore,
                StageScore = _run.Score,
                Invincible = _run.Invincible,
                ContinueEnabled = _run.ContinueEnabled,
            },
            Session = _session.CaptureState(),
        };
    }

    /// <summary>Load a SaveState snapshot. Returns false if the campaign does not match
    /// or the snapshot cannot be restored.</summary>
    public bool LoadSaveState(KingsValley.Core.SaveSystem.SaveStateData data)
    {
        try
        {
            // A snapshot from another campaign is rejected before any scene state is replaced. Any
            // exception later in the block is caught below and also returns false.
            if (data.Run.CampaignId != RomContent.CampaignId)
            {
                return false;
            }
            // Reconstruct the run and load the stage.
            var definition = GameNavigation.StageOverride ?? KingsValley.Core.Stages.StageLoader.Load(RomContent.LevelsDirectory, data.Run.Stage);
            if (RomContent.IsContest)
            {
                // The contest pyramid is clamped to 1..6, so a stored 9 loads pyramid 6.
                definition = definition.WithPyramid(Math.Clamp(data.Run.ContestPyramid, 1, 6));
            }
            // The session is first built fresh from the definition, then overwritten with the
            // captured session state.
            _session = new StageSession(definition, data.Run.CampaignId) { Invincible = data.Run.Invincible };
            // Restore session state from the snapshot.
            _session.RestoreFrom(data.Session);
            // Restore run state.
            _run = new GameRun(data.Run.Stage, data.Run.Lives, data.Run.StageScore, data.Run.HiScore, data.Run.Invincible, data.Run.ContinueEnabled, data.Run.CampaignId) { ContestPyramid = Math.Clamp(data.Run.ContestPyramid, 1, 6) };
            // A restored game always resumes in Playing, skipping the intro, whatever phase was
            // active when it was saved.
            _phase = Phase.Playing;
            _phaseTicks = 0;
            _actionLatched = false;
            _navigator.Cancel();
            // Invalidating forces the room background to be rebuilt for the restored room.
            _roomBackgrounds?.Invalidate();
            GameAudio.PlayStage(definition);
            Console.WriteLine($"[GameScene] Restored SaveState slot {data.Slot}: Stage {_run.Stage}, Room {_session.CurrentRoom}, Score {_run.Score + _session.Score}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameScene] Failed to load SaveState: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// <paramref name="run"/> is null for direct runs: the run then comes
    /// from the environment (stage from KINGSVALLEY_LEVEL, default 1).
    /// </summary>
    public GameScene() : this(null) { }
    /// <summary>
    /// Both constructors only store arguments; all setup waits for OnInitialize.
    /// </summary>
    public GameScene(GameRun run, bool isDemo = false) { _requested = run; _isDemo = isDemo; }

    /// <summary>
    /// The renderer entity is added before the ROM check, so the NoData banner can still be drawn.
    /// Its callbacks read the fields on every call, so later reassignments of _session and _run are
    /// seen.
    /// </summary>
    protected override void OnInitialize()
    {
        GameAssets.PrepareMsx1ObjectBackground();
        var room = new Entity("room");
        AddEntity(room);
        room.AddComponent(new RoomRenderer(
            () => _session,
            () => _run,
            s => _roomBackgrounds?.Update(s),
            Banner,
            () => _navigator.TargetPixel,
            () => _doorFlashTicks));
        // Without ROM data the scene stays in NoData and never creates a session.
        if (!RomContent.IsAvailable)
        {
            _phase = Phase.NoData;
            Console.WriteLine($"[GameScene] ROM data missing at {RomContent.Root} — run tools/kv2-extract.");
            return;
        }
        _roomBackgrounds = new RoomBackgroundBuilder(Nez.Core.GraphicsDevice);
        GameAudio.Initialize();
        // An explicit run from the caller wins over the environment.
        _run = _requested ?? RunFromEnvironment();
        StartStage();
    }

    /// <summary>
    /// Honours the quick-start variables:
    /// KINGSVALLEY_LEVEL=N enters at stage N, and
    /// KINGSVALLEY_PASSWORD=... decodes a stage password (or the FESTIVAL and
    /// TRYAGAIN cheats). Unset/unparsable: stage 1, fresh run.
    /// </summary>
    private static GameRun RunFromEnvironment()
    {
        // The profile's hi-score seeds every fresh run.
        int carriedHi = ProfileSaveService.Load().ProgressFor(RomContent.CampaignId).HiScore;
        // Order of precedence: editor stage override, FESTIVAL and TRYAGAIN cheats, a decodable
        // stage password, KINGSVALLEY_LEVEL, then a default run. The first match returns.
        if (GameNavigation.StageOverride != null)
        {
            return RomContent.NewRun(carriedHi, GameNavigation.StageOverride.Number);
        }
        // Null when the variable is unset, so the case-insensitive checks below all fail and
        // TryDecode is skipped.
        string password = Environment.GetEnvironmentVariable("KINGSVALLEY_PASSWORD")?.Trim();
        if (string.Equals(password, "FESTIVAL", StringComparison.OrdinalIgnoreCase))
        {
            return GameRun.Cheat(carriedHi, invincible: true, continueEnabled: false, RomContent.CampaignId);
        }
        if (string.Equals(password, "TRYAGAIN", StringComparison.OrdinalIgnoreCase))
        {
            return GameRun.Cheat(carriedHi, invincible: false, continueEnabled: true, RomContent.CampaignId);
        }
        if (password != null
            && StagePassword.TryDecode(password, out int stage, out int score))
        {
            return RomContent.NewRun(carriedHi, stage, score);
        }
        // An unset, non-numeric, zero or negative level falls back to the default run. For example
        // KINGSVALLEY_LEVEL=0 gives the same run as no variable.
        if (!int.TryParse(Environment.GetEnvironmentVariable("KINGSVALLEY_LEVEL"), out int level) || level <= 0)
        {
            return RomContent.NewRun(carriedHi);
        }
        return RomContent.NewRun(carriedHi, level);
    }

    /// <summary>
    /// Builds a fresh session for _run.Stage and resets the per-stage scene state (phase, tick
    /// counter, latch, navigation, sound effects). It then applies the diagnostic shortcuts read
    /// from the environment.
    /// </summary>
    private void StartStage(bool retryAfterDeath = false)
    {
        var definition = GameNavigation.StageOverride ?? StageLoader.Load(RomContent.LevelsDirectory, _run.Stage);
        if (RomContent.IsContest)
        {
            // Unlike LoadSaveState, the run's contest pyramid is used here without clamping.
            definition = definition.WithPyramid(_run.ContestPyramid);
        }
        _session = new StageSession(definition, _run.CampaignId) { Invincible = _run.Invincible };
        // KINGSVALLEY_SKIP_LEVELSTART=1 skips the stage intro.
        bool skipStart = Environment.GetEnvironmentVariable("KINGSVALLEY_SKIP_LEVELSTART") == "1";
        _phase = skipStart ? Phase.Playing : Phase.Intro;
        // A retry after death holds the intro longer.
        _introTicks = retryAfterDeath ? 121 : IntroTicks;
        _phaseTicks = 0;
        _actionLatched = false;
        _navigator.Cancel();
        GameAudio.StopAllEffects();
        GameAudio.PlayStage(definition);
        Console.WriteLine($"[GameScene] stage {_run.Stage} (pyramid {definition.Pyramid}) — password {_run.Password}");
        // Only the first call does anything, and it may switch the phase straight to Playing and
        // advance the session.
        ApplyExitDiagnostic();

        // CI-only verification shortcuts.
        string debugPlayer = Environment.GetEnvironmentVariable("KINGSVALLEY_PLAYER");
        if (!string.IsNullOrWhiteSpace(debugPlayer))
        {
            // room,x,y[,held[,facing]]
            string[] parts = debugPlayer.Split(',');
            // Needs room, x and y as integers or the whole variable is ignored. For example
            // "3,40,64,Pickaxe,Left" places the player in room 3 at (40,64) holding a Pickaxe and
            // facing left. A fourth or fifth part that does not parse is skipped.
            if (parts.Length >= 3
                && int.TryParse(parts[0], out int dr)
                && int.TryParse(parts[1], out int dx)
                && int.TryParse(parts[2], out int dy))
            {
                _session.PlacePlayer(dr, dx, dy);
                if (parts.Length >= 4 && Enum.TryParse(parts[3], true, out ItemKind held))
                {
                    _session.Player.Holding = held;
                }
                if (parts.Length >= 5 && Enum.TryParse(parts[4], true, out Facing face))
                {
                    _session.Player.Facing = face;
                }
                Console.WriteLine($"[GameScene] KINGSVALLEY_PLAYER -> room {dr} ({dx},{dy}), holding {_session.Player.Holding}, facing {_session.Player.Facing}");
            }
        }
        string debugItem = Environment.GetEnvironmentVariable("KINGSVALLEY_ITEM");
        if (!string.IsNullOrWhiteSpace(debugItem))
        {
            // An item name is tried first (case-insensitive), then a number. The number is cast
            // through byte, so 260 wraps to 4 before becoming an ItemKind.
            if (Enum.TryParse(debugItem, true, out ItemKind item))
            {
                _session.Player.Holding = item;
            }
            else if (int.TryParse(debugItem, out int raw))
            {
                _session.Player.Holding = (ItemKind)(byte)raw;
            }
        }
    }

    /// <summary>
    /// KINGSVALLEY_EXIT=N: enter the door state, advance it N ticks, and
    /// optionally hold that frame (KINGSVALLEY_EXIT_HOLD=1) for screenshot
    /// verification of the door pass.
    /// </summary>
    private void ApplyExitDiagnostic()
    {
        // The flag is set even when the value does not parse. The shortcut is tried only once per
        // scene, and NextStage then skips saving profile progress.
        string env = Environment.GetEnvironmentVariable("KINGSVALLEY_EXIT");
        if (_exitDiagnostic || env == null)
        {
            return;
        }
        _exitDiagnostic = true;
        if (!int.TryParse(env, out int ticks) || ticks < 0)
        {
            return;
        }
        _phase = Phase.Playing;
        _phaseTicks = 0;
        _session.DebugEnterDoor();
        // For example KINGSVALLEY_EXIT=10 runs up to ten no-input ticks after forcing the door
        // entry. It stops early if the stage status leaves Playing.
        for (int i = 0; i < ticks && _session.Status == StageStatus.Playing; i++)
        {
            _session.Tick(PlayerInput.None);
        }
        // With hold set, StepTick stops calling PlayTick, so the door frame stays on screen.
        _exitHold = Environment.GetEnvironmentVariable("KINGSVALLEY_EXIT_HOLD") == "1";
        Player p = _session.Player;
        Console.WriteLine(
            $"[GameScene] KINGSVALLEY_EXIT={ticks} -> phase {_session.Exit}, " +
            $"door frame {_session.DoorFrame}, curtain {_session.CurtainBands}, " +
            $"Vick ({p.X},{p.Y}) pose {p.PoseSet}/{p.Pose} (hold: {_exitHold})");
    }

    /// <summary>
    /// Playing, Cleared and DeathHold return null.
    /// </summary>
    private string Banner() => _phase switch
    {
        Phase.NoData => "NO ROM DATA",
        Phase.Intro => _isDemo ? "DEMO PLAY" : $"STAGE {_run.Stage:D2}",
        Phase.Paused => "PAUSE",
        Phase.GameOver => "GAME OVER",
        _ => null,
    };

    public override void Update()
    {
        base.Update();

        // While the SystemMenu is open the game is paused — clicks belong to the
        // menu, keys don't advance the game.
        if (UI.SystemMenu.IsOpen)
        {
            return;
        }

        // The pause key is a one-shot toggle captured once per display frame.
        bool pausePressed = Nez.Input.IsKeyPressed(Keys.F1) || Nez.Input.IsKeyPressed(Keys.P);
        // Action key presses count here too, so they cancel click navigation and skip the demo
        // just like movement.
        bool movementHeld = Nez.Input.IsKeyDown(Keys.Left) || Nez.Input.IsKeyDown(Keys.Right)
            || Nez.Input.IsKeyDown(Keys.Up) || Nez.Input.IsKeyDown(Keys.Down)
            || Nez.Input.IsKeyDown(Keys.A) || Nez.Input.IsKeyDown(Keys.D)
            || Nez.Input.IsKeyDown(Keys.W) || Nez.Input.IsKeyDown(Keys.S)
            || Nez.Input.IsKeyPressed(Keys.Space) || Nez.Input.IsKeyPressed(Keys.Z)
            || Nez.Input.IsKeyPressed(Keys.J) || Nez.Input.IsKeyPressed(Keys.K);
        // Gamepad action buttons latch directly here. Keyboard action keys are latched further
        // down, after the NoData check.
        for (int i = 0; i < Nez.Input.GamePads.Length; i++)
        {
            var pad = Nez.Input.GamePads[i];
            if (!pad.IsConnected())
            {
                continue;
            }
            pausePressed |= pad.IsButtonPressed(Buttons.Start);
            bool actionPressed = pad.IsButtonPressed(Buttons.A)
                || pad.IsButtonPressed(Buttons.B)
                || pad.IsButtonPressed(Buttons.X)
                || pad.IsButtonPressed(Buttons.Y);
            _actionLatched |= actionPressed;
            movementHeld |= actionPressed || pad.DpadLeftDown || pad.DpadRightDown
                || pad.DpadUpDown || pad.DpadDownDown
                || pad.IsLeftStickLeft() || pad.IsLeftStickRight()
                || pad.IsLeftStickUp() || pad.IsLeftStickDown();
        }
        // Any direct input overrides an active click-to-move path.
        if (movementHeld)
        {
            _navigator.Cancel();
        }

        // Demo mode checks only for skipping. The pointer branches below are not reached in a
        // demo.
        if (_isDemo)
        {
            // Any movement, mouse click, ESC, ENTER, or SPACE skips the demo back to title
            bool skipDemo = movementHeld
                || UnifiedPointer.IsJustPressed
                || UnifiedPointer.IsSecondaryJustPressed
                || Nez.Input.IsKeyPressed(Keys.Escape)
                || Nez.Input.IsKeyPressed(Keys.Enter)
                || Nez.Input.IsKeyPressed(Keys.Space);
            if (!skipDemo)
            {
                for (int i = 0; i < Nez.Input.GamePads.Length; i++)
                {
                    var pad = Nez.Input.GamePads[i];
                    if (pad.IsConnected() &&
                           (pad.IsButtonPressed(Buttons.Start)
                            || pad.IsButtonPressed(Buttons.Back)
                            || pad.IsButtonPressed(Buttons.A)
                            || pad.IsButtonPressed(Buttons.B)))
                    {
                        skipDemo = true;
                        break;
                    }
                }
            }
            if (skipDemo)
            {
                GameAudio.StopMusic();
                GameNavigation.GoTo(GameSceneId.MainMenu);
                return;
            }
        }
        else if (UnifiedPointer.IsSecondaryJustPressed
            && _phase == Phase.Playing
            && _phaseTicks > 1)
        {
            _actionLatched = true;
            _navigator.Cancel();
        }
        else if (UnifiedPointer.IsJustPressed && _phase == Phase.Playing && _phaseTicks > 1)
        {
            Vector2 pointer = UnifiedPointer.Position;
            // Ignore clicks in the HUD below the 24 playfield rows.
            if (pointer.Y < 24 * 8 && _session != null)
            {
                Player p = _session.Player;
                // Tests a box reaching 16 pixels from the sprite centre at (X+8, Y+8). For
                // example, with the player at (40,64) the centre is (48,72), so a click at (60,80)
                // counts.
                bool overPlayer = Math.Abs(pointer.X - (p.X + 8)) <= 16
                              && Math.Abs(pointer.Y - (p.Y + 8)) <= 16;
                // Only live enemies in the current room count, and movable blocks are never
                // clickable targets.
                var hoveredEnemy = _session.Enemies.FirstOrDefault(e =>
                e.Alive && e.Kind != EnemyKind.MovableBlock && e.Room == _session.CurrentRoom &&
                Math.Abs(pointer.X - (e.X + 8)) <= 16 &&
                Math.Abs(pointer.Y - (e.Y + 8)) <= 16);
                // Clicking an enemy on the player's level turns to it and uses
                // the carried weapon.
                if (hoveredEnemy != null
                    && p.Holding.IsWeapon()
                    && Math.Abs(hoveredEnemy.Y - p.Y) <= 16)
                {
                    p.Facing = hoveredEnemy.X < p.X ? Facing.Left : Facing.Right;
                    _actionLatched = true;
                    _navigator.Cancel();
                }
                else if (overPlayer && p.Holding is not ItemKind.None)
                {
                    _actionLatched = true;
                    _navigator.Cancel();
                }
                else if (!TryHandleToolClick(_session, (int)pointer.X, (int)pointer.Y))
                {
                    _navigator.SetTarget(_session, (int)pointer.X, (int)pointer.Y);
                }
            }
        }

        // Input is still read above for demo skipping and pad latches, but nothing advances
        // without a session.
        if (_phase == Phase.NoData || _session == null)
        {
            return;
        }

        // Toggles only between Playing and Paused. A press in any other phase changes nothing.
        if (pausePressed)
        {
            _phase = _phase == Phase.Paused ? Phase.Playing :
                     _phase == Phase.Playing ? Phase.Paused : _phase;
        }

        // F5 restarts the current stage. The action keys are edge-latched
        // into the next tick.
        if (_phase == Phase.Playing && Nez.Input.IsKeyPressed(Keys.F5)) RestartStage();
        _actionLatched |= Nez.Input.IsKeyPressed(Keys.Space) || Nez.Input.IsKeyPressed(Keys.Z)
            || Nez.Input.IsKeyPressed(Keys.J) || Nez.Input.IsKeyPressed(Keys.K);

        _accumulator += Time.DeltaTime;
        // A long frame runs several ticks back to back. At 0.05 s per frame, ticks alternate
        // between about one and two per frame. Paused has no StepTick case, so the time is
        // consumed without effect.
        while (_accumulator >= TickSeconds)
        {
            _accumulator -= TickSeconds;
            StepTick();
        }
    }

    private void StepTick()
    {
        switch (_phase)
        {
            case Phase.Intro:
                // Moves to Playing without resetting _phaseTicks, so Playing starts with the intro
                // count still in it.
                if (++_phaseTicks >= _introTicks)
                {
                    _phase = Phase.Playing;
                }
                break;

            case Phase.Playing:
                // A held diagnostic exit freezes the session while the scene keeps rendering.
                if (!_exitHold)
                {
                    PlayTick();
                }
                break;

            case Phase.Cleared:
                // A timed clear, not cancellable by input.
                if (++_phaseTicks >= ClearedTicks)
                {
                    NextStage();
                }
                break;

            case Phase.DeathHold:
                // Hold the death until its timing for the remaining rest has passed.
                if (++_phaseTicks >= NativeDeathTiming.DecisionTicks(_run.Rest))
                {
                    OnDeath();
                }
                break;

            case Phase.GameOver:
                if (++_phaseTicks >= GameOverTicks)
                {
                    // From the editor: back to the selector.
                    if (GameNavigation.StageOverride != null)
                    {
                        // The override is cleared before leaving, so later runs load normal
                        // stages.
                        GameNavigation.StageOverride = null;
                        GameNavigation.GoTo(GameSceneId.Editor);
                        break;
                    }
                    GameNavigation.GoTo(GameSceneId.MainMenu);
                }
                break;
        }
    }

    private void PlayTick()
    {
        // Counted down only in PlayTick, so the flash pauses with the game.
        if (_doorFlashTicks > 0)
        {
            _doorFlashTicks--;
        }

        // Scripted input (demo playback or KINGSVALLEY_INPUT=file).
        var script = ScriptedInput;
        // Demo playback ticks here; a KINGSVALLEY_INPUT script feeds the play tick below, so its
        // clear and death are handled like a player's.
        if (script != null && _isDemo)
        {
            // Demo playback reads the scripted input for the session's tick count and takes events
            // from Events, not from Tick's return value.
            var scripted = script.At(_session.TickCount);
            _session.Tick(scripted);
            foreach (GameEvent e in _session.Events)
            {
                HandleEvent(e);
            }
            // End demo playback if the script duration is over
            if (_isDemo &&
                (_session.TickCount >= script.LastTick || _session.Status != StageStatus.Playing))
            {
                GameAudio.StopMusic();
                GameNavigation.GoTo(GameSceneId.MainMenu);
            }
            return;
        }

        // Directions are read as held state at tick time, while the action comes only from the
        // edge latch.
        bool left = Nez.Input.IsKeyDown(Keys.Left) || Nez.Input.IsKeyDown(Keys.A);
        bool right = Nez.Input.IsKeyDown(Keys.Right) || Nez.Input.IsKeyDown(Keys.D);
        bool up = Nez.Input.IsKeyDown(Keys.Up) || Nez.Input.IsKeyDown(Keys.W);
        bool down = Nez.Input.IsKeyDown(Keys.Down) || Nez.Input.IsKeyDown(Keys.S);
        for (int i = 0; i < Nez.Input.GamePads.Length; i++)
        {
            var pad = Nez.Input.GamePads[i];
            if (pad.IsConnected())
            {
                left  |= pad.DpadLeftDown  || pad.IsLeftStickLeft();
                right |= pad.DpadRightDown || pad.IsLeftStickRight();
                up    |= pad.DpadUpDown    || pad.IsLeftStickUp();
                down  |= pad.DpadDownDown  || pad.IsLeftStickDown();
            }
        }

        PlayerInput manual;
        // Input priority: a non-demo script, then direct keys or a latched action, then navigator
        // steering, then no input.
        if (script != null)
        {
            manual = script.At(_session.TickCount);
        }
        else if (left || right || up || down || _actionLatched)
        {
            _navigator.Cancel();
            manual = new PlayerInput(left, right, up, down, _actionLatched);
        }
        else if (_navigator.HasPath && _session != null)
        {
            PlayerInput steered = _navigator.Update(_session);
            // A latched action is merged into the steered input, so a click action made while
            // walking is not lost.
            manual = new PlayerInput(steered.Left, steered.Right, steered.Up, steered.Down, _actionLatched || steered.Action);
        }
        else
        {
            manual = PlayerInput.None;
        }
        // Clearing after use makes each press count for one tick only.
        _actionLatched = false;
        foreach (GameEvent e in _session.Tick(manual))
        {
            HandleEvent(e);
        }

        // Status is checked after the events are handled, so an ExtraLife from this tick is
        // already in _run before a death is processed.
        if (_session.Status == StageStatus.Cleared)
        {
            _phase = Phase.Cleared;
            _phaseTicks = 0;
        }
        else if (_session.Status == StageStatus.Dead)
        {
            GameAudio.StopMusic();
            _phase = Phase.DeathHold;
            _phaseTicks = 0;
        }
    }

    private void HandleEvent(GameEvent e)
    {
        // Every event is passed to audio. Only DoorOpened and ExtraLife change scene state.
        GameAudio.Play(e);
        if (e.Kind == GameEventKind.DoorOpened)
        {
            _doorFlashTicks = 8;
        }

        if (e.Kind == GameEventKind.ExtraLife)
        {
            // Replaces _run with the value GainLife returns.
            _run = _run.GainLife();
        }
    }

    /// <summary>Loads the input script once: the stage's demo tape in demo mode,
    /// otherwise the file named by KINGSVALLEY_INPUT.</summary>
    private InputScript ScriptedInput
    {
        get
        {
            // Runs on the first access from PlayTick. The demo file is chosen from _run.Stage at
            // that moment and is not reloaded for later stages.
            if (!_scriptLoaded)
            {
                _scriptLoaded = true;
                if (_isDemo)
                {
                    // For stage 3 this is Demos/stage03.txt under the ROM root. The extracted data
                    // directory is tried when that file is missing.
                    string path = Path.Combine(RomContent.Root, "Demos", $"stage{_run.Stage:D2}.txt");
                    if (!File.Exists(path))
                    {
                        // Fallback: the extracted data directory.
                        string fallbackPath = Path.Combine(AudioBootstrap.ExtractedDirectory, "Demos", $"stage{_run.Stage:D2}.txt");
                        if (File.Exists(fallbackPath)) path = fallbackPath;
                    }
                    if (File.Exists(path))
                    {
                        _script = InputScript.Load(path);
                        Console.WriteLine($"[GameScene] Demo input script: {path} ({_script.LastTick} ticks)");
                    }
                }
                else
                {
                    string path = Environment.GetEnvironmentVariable("KINGSVALLEY_INPUT");
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        _script = InputScript.Load(path);
                        Console.WriteLine($"[GameScene] input script: {path} ({_script.LastTick} ticks)");
                    }
                }
            }
            return _script;
        }
    }

    /// <summary>
    /// Starts a new run one stage lower, never below stage 1. Only the hi-score is kept from the
    /// current run.
    /// </summary>
    private void PreviousStage()
    {
        // From the editor: ◄ returns to the selector.
        if (GameNavigation.StageOverride != null)
        {
            GameNavigation.StageOverride = null;
            GameNavigation.GoTo(GameSceneId.Editor);
            return;
        }
        int stage = System.Math.Max(1, _run.Stage - 1);
        _run = RomContent.NewRun(_run.HiScore, stage);
        StartStage();
    }

    private void NextStage()
    {
        // From the editor (StageOverride set): return to the selector, not the title.
        if (GameNavigation.StageOverride != null)
        {
            GameNavigation.StageOverride = null;
            GameNavigation.GoTo(GameSceneId.Editor);
            return;
        }
        // Both values are read before StageCleared replaces _run, since they must describe the
        // stage just cleared.
        bool finished = _run.IsLastStage;
        int clearedForSave = _run.Stage;
        // The session score is folded into the run before the stage is marked cleared.
        _run = _run.AddScore(_session.Score).StageCleared();
        // Diagnostic exits leave the saved profile untouched.
        if (!_exitDiagnostic)
        {
            // Persist progress and hi-score for the campaign.
            ProfileSaveService.CompleteLevel(clearedForSave, _session.Score, _run.CampaignId);
            ProfileSaveService.UpdateHiScore(_run.HiScore, _run.CampaignId);
        }
        // The contest check comes before the last-stage check, so contest play never reaches the
        // ending from here.
        if (RomContent.IsContest)
        {
            // Contest mode returns to the campaign selection after each stage.
            Nez.Core.Scene = new CampaignSelectionScene(stages: true, showContestTitle: false);
            return;
        }
        if (finished)
        {
            GameNavigation.GoToEnding(_run, StageFx.Ef10At(_run.Stage));
            return;
        }

        // World map after every tenth stage.
        if (clearedForSave % 10 == 0)
        {
            GameNavigation.GoToWorldMap(_run);
            return;
        }

        StartStage();
    }

    private void OnDeath()
    {
        // From the editor: death returns to the selector, not the title.
        if (GameNavigation.StageOverride != null)
        {
            GameNavigation.StageOverride = null;
            GameNavigation.GoTo(GameSceneId.Editor);
            return;
        }
        // The session score is kept even on death, and the hi-score is saved on every death, not
        // only at game over.
        _run = _run.AddScore(_session.Score).Died();
        ProfileSaveService.UpdateHiScore(_run.HiScore, _run.CampaignId);
        if (_run.IsGameOver)
        {
            GameAudio.StopMusic();
            GameNavigation.GoToGameOver(_run);
            return;
        }
        // A surviving player restarts the same stage with the longer intro.
        StartStage(retryAfterDeath: true);
    }

    /// <summary>
    /// Turns a click into a tool action. Returns true when the click was handled, either by acting
    /// at once or by walking to a digging spot, and false so the caller falls back to plain
    /// navigation. It first tries the block right beside or below the player, then searches for the
    /// nearest soft tile around the click, builds standing spots for it, and acts at once or
    /// pathfinds to the closest reachable spot.
    /// </summary>
    private bool TryHandleToolClick(StageSession session, int clickX, int clickY)
    {
        Player player = session.Player;
        ItemKind tool = player.Holding;
        // This range check relies on the ItemKind order: every tool lies between Pickaxe and
        // Drill.
        if (tool is < ItemKind.Pickaxe or > ItemKind.Drill)
        {
            return false;
        }

        RoomMap map = session.Map;
        int tileX = RoomMap.FloorDiv(clickX);
        int tileY = RoomMap.FloorDiv(clickY);
        // The click's side of the player's centre (X+8) decides the facing used for the immediate
        // checks.
        Facing facing = clickX < player.X + 8 ? Facing.Left : Facing.Right;
        // Direct actions on the block right beside or below the player.
        if (tool.DigsWall())
        {
            int cell = RoomMap.FloorDiv(facing == Facing.Right
                ? player.X + 16 + 4
                : player.X - 4);
            int feetTileY = RoomMap.FloorDiv(player.Y);
            int torsoTileY = RoomMap.FloorDiv(player.Y + 8);
            if (cell >= 0 && cell < 32
                && (map.Get(cell, feetTileY) == TerrainKind.Soft
                    || map.Get(cell, torsoTileY) == TerrainKind.Soft)
                && Math.Abs(tileY - feetTileY) <= 3)
            {
                player.Facing = facing;
                _actionLatched = true;
                _navigator.Cancel();
                return true;
            }
        }
        else if (tool.DigsFloor())
        {
            // A floor tool checks the tile under the feet (pixel Y+16), offset 8 pixels toward the
            // click side. The click must be within 2 rows or 2 columns of that tile.
            int feetTileY = RoomMap.FloorDiv(player.Y + 16);
            int cell = RoomMap.FloorDiv(facing == Facing.Right
                ? player.X + 8
                : player.X - 8);
            if (feetTileY < 24 && cell is >= 0
                and < 32
                && map.Get(cell, feetTileY) == TerrainKind.Soft
                && (Math.Abs(tileY - feetTileY) <= 2 || Math.Abs(tileX - cell) <= 2))
            {
                player.Facing = facing;
                _actionLatched = true;
                _navigator.Cancel();
                return true;
            }
        }
        // Find the nearest block around the clicked cell.
        (int X, int Y)? target = null;
        // Rows are searched in the order 0, +1, -1, +2, -2, and columns within each row as 0, -1,
        // +1, -2, +2. The first soft tile wins, so the clicked row is preferred. For click tile
        // (10,5) the order is (10,5), (9,5), (11,5), (8,5), (12,5), then row 6.
        int[] rows = { 0, 1, -1, 2, -2 };
        int[] priority = { 0, -1, 1, -2, 2 };
        foreach (int dy in rows)
        {
            foreach (int index in priority)
            {
                int cx = tileX + index, ty = tileY + dy;
                if (cx is < 0 or >= 32
                    || ty is < 0 or >= 24)
                {
                    continue;
                }
                if (map.Get(cx, ty) == TerrainKind.Soft)
                {
                    target = (cx, ty);
                    break;
                }
            }
            if (target.HasValue) break;
        }
        if (!target.HasValue)
        {
            return false;
        }

        int targetX = target.Value.X, targetY = target.Value.Y;
        var standCandidates = new List<(int X, int Y, Facing Facing)>();
        if (tool.DigsFloor())
        {
            // Floor digging stands two tile rows above the target: left of it facing right, or on
            // it or right of it facing left.
            int y = (targetY - 2) * 8;
            standCandidates.Add(((targetX - 1) * 8, y, Facing.Right));
            standCandidates.Add((targetX * 8, y, Facing.Left));
            standCandidates.Add(((targetX + 1) * 8, y, Facing.Left));
        }
        else if (tool.DigsWall())
        {
            // Clearing the low bit rounds the row down to an even row, so row 7 becomes row 6,
            // pixel 48. One scan finds the right end of the soft run and stands one tile past it
            // facing left. The other finds the left end and stands two tiles before it facing
            // right. The loop bounds keep cx+1 and cx-2 inside the map.
            int y = (targetY & ~1) * 8;
            for (int cx = targetX; cx < 30; ++cx)
            {
                if (map.Get(cx, targetY) == TerrainKind.Soft
                    && map.Get(cx + 1, targetY) != TerrainKind.Soft)
                {
                    standCandidates.Add(((cx + 1) * 8, y, Facing.Left));
                    break;
                }
            }
            for (int cx = targetX; cx >= 2; --cx)
            {
                if (map.Get(cx, targetY) == TerrainKind.Soft
                    && map.Get(cx - 1, targetY) != TerrainKind.Soft)
                {
                    standCandidates.Add(((cx - 2) * 8, y, Facing.Right));
                    break;
                }
            }
        }
        if (standCandidates.Count == 0)
        {
            return false;
        }

        foreach (var candidate in standCandidates)
        {
            // A player already within 12 pixels horizontally and 8 vertically of a spot acts at
            // once without walking.
            if (Math.Abs(player.X - candidate.X) <= 12
                && Math.Abs(player.Y - candidate.Y) <= 8)
            {
                player.Facing = candidate.Facing;
                _actionLatched = true;
                _navigator.Cancel();
                return true;
            }
        }

        List<NavWaypoint> bestPath = null;
        (int X, int Y, Facing Facing)? best = null;
        foreach (var stand in standCandidates)
        {
            int standTileX = RoomMap.FloorDiv(stand.X);
            int standTileY = RoomMap.FloorDiv(stand.Y);
            // Spots whose tile falls outside columns 0..30 or rows 0..22 are skipped.
            if (standTileX is < 0 or > 30
                || standTileY is < 0 or > 22)
            {
                continue;
            }
            List<NavWaypoint> path = RoomPathfinder.FindPath(
                map,
                player.X,
                player.Y,
                stand.X,
                stand.Y,
                canJump: false,
                isSolidExtra: null,
                doors: session.GetRevolvingDoorPassages());
            // The path with the fewest waypoints wins. On a tie the earlier spot in the list is
            // kept.
            if (path != null && (bestPath == null || path.Count < bestPath.Count))
            {
                bestPath = path;
                best = stand;
            }
        }
        if (best.HasValue && bestPath != null)
        {
            this._navigator.SetTarget(session, best.Value.X, best.Value.Y);
            // When the navigator arrives, the player is turned to the chosen spot's facing and the
            // action is latched for the next tick.
            this._navigator.OnArrival = s =>
            {
                s.Player.Facing = best.Value.Facing;
                _actionLatched = true;
            };
            return true;
        }
        return false;
    }

    /// <summary>Rebuilds the room background when the graphics variant changes.</summary>
    public override void OnGfxVariantChanged()
    {
        // Null-conditional because no builder exists without ROM data.
        _roomBackgrounds?.Reset();
    }
}
