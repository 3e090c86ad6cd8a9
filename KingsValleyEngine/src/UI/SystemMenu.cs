/*
 * Runs a pause-style settings and save-state menu over the current Nez scene, driven by a static
 * Update that must be called once per frame from outside the menu component. Opening creates one
 * entity holding a View component, and a non-null _view is the open flag. Static fields carry the
 * screenshot bytes captured at open, the per-direction hold timers and the pointer tracking until
 * Close clears them. Each frame Update reads keyboard and gamepad state, turns held directions
 * into auto-repeat and handles back first. It then forwards moves, value changes, confirms and
 * pointer hover or clicks to the View. The View builds its main item list when it is constructed,
 * switches between the main page and two three-slot save/load pages, and draws the main page
 * through an off-screen canvas and the slot pages straight to the batcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Mixing;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.Scenes;
using KingsValley.Core.SaveSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.UI;

/// <summary>
/// In-game system menu, opened with Esc.
/// <para>
/// Two pages share one full-screen panel: the main menu (settings + save/load
/// entries) and the save/load sub-menu (3 slots, with thumbnail preview of the
/// highlighted slot).
/// </para>
/// </summary>
public static class SystemMenu
{
    /// <summary>
    /// The menu entity created in the current scene by Open; Update compares its Scene with
    /// Nez.Core.Scene to notice that the game moved to another scene while the menu was up.
    /// </summary>
    private static Entity? _entity;
    /// <summary>
    /// Non-null exactly while the menu is open; IsOpen, the private helpers and Update all test it,
    /// and Close nulls it before destroying the entity.
    /// </summary>
    private static View? _view;
    /// <summary>
    /// Screenshot bytes taken in Open before the view exists, so they hold a frame from before the
    /// menu appeared; a save made during this opening stores them as its preview, and Close drops
    /// them.
    /// </summary>
    private static byte[]? _capturedThumbnail;
    /// <summary>
    /// Seconds each direction has been held, advanced by CheckRepeatedInput; Open zeroes all four
    /// so a key held from before does not fire an instant repeat.
    /// </summary>
    private static float _upHoldTimer;
    private static float _downHoldTimer;
    private static float _leftHoldTimer;
    private static float _rightHoldTimer;
    /// <summary>
    /// Set when the pointer moves more than 2 px or clicks, and cleared by any keyboard or pad
    /// action; while it is clear, hovering does not change the selection, so a resting mouse cursor
    /// cannot undo keyboard moves.
    /// </summary>
    private static bool _pointerMovedSinceKeyboard;

    public static bool IsOpen => _view != null;

    /// <summary>
    /// Time.FrameCount at the moment of opening; Update ignores input on that frame so the Escape
    /// press that opened the menu is not read again as a close.
    /// </summary>
    public static uint OpenedFrame { get; private set; }

    /// <summary>
    /// Opens the menu when it is closed and closes it when it is open, with the sounds those
    /// methods play.
    /// </summary>
    public static void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }
        Open();
    }

    public static void Open()
    {
        // A second Open while the menu is open is ignored, so the screenshot and entity are not
        // replaced. Without a current scene there is nowhere to attach the entity, and the menu
        // stays closed.
        if (IsOpen) return;
        var scene = Nez.Core.Scene;
        if (scene == null) return;

        _capturedThumbnail = ScreenshotHelper.CaptureThumbnail(Nez.Core.GraphicsDevice);
        _view = new View();
        _entity = scene.CreateEntity("system-menu");
        _entity.AddComponent(_view);
        OpenedFrame = Time.FrameCount;
        _upHoldTimer = 0f;
        _downHoldTimer = 0f;
        _leftHoldTimer = 0f;
        _rightHoldTimer = 0f;
        // Using the current position as the baseline means a cursor that is merely resting
        // somewhere does not count as movement on the first Pointer call.
        _lastPointerPosition = UnifiedPointer.Position;
        _pointerMovedSinceKeyboard = false;
        GameAudio.PlayConfirm();
        Console.WriteLine($"[SystemMenu] opened (frame {OpenedFrame})");
    }

    public static void Close()
    {
        // When the menu is already closed this returns without sound, so calling Close twice plays
        // the cursor sound once.
        if (_view == null) return;
        _capturedThumbnail = null;
        _view = null;
        // Destroying the entity removes the View component, whose OnRemovedFromEntity disposes the
        // canvas and the slot textures.
        _entity?.Destroy();
        _entity = null;
        GameAudio.PlayCursor();
        Console.WriteLine($"[SystemMenu] closed (frame {Time.FrameCount})");
    }

    public static void Update()
    {
        // A menu whose scene is gone (the scene moved on by itself) closes with it.
        if (_entity != null && _entity.Scene != Nez.Core.Scene) Close();
        // While the game window is inactive no input is read, so keys typed into another window
        // neither open nor drive the menu; the scene check above still runs.
        var game = Nez.Core.Instance;
        if (game != null && !game.IsActive) return;

        if (_view == null)
        {
            // While the menu is closed only Escape matters, and it opens the menu only when
            // CanOpen allows it for the current scene.
            if (CanOpen() && Pressed(Keys.Escape)) Open();
            return;
        }

        if (Time.FrameCount == OpenedFrame) return;

        // The "Down" flags are held state used for auto-repeat, and the "Pressed" flags are
        // just-pressed edges that fire immediately; arrows, WASD and the numpad all map to the
        // same four directions.
        bool upDown = IsKey(Keys.Up) || IsKey(Keys.W) || IsKey(Keys.NumPad8);
        bool downDown = IsKey(Keys.Down) || IsKey(Keys.S) || IsKey(Keys.NumPad2);
        bool leftDown = IsKey(Keys.Left) || IsKey(Keys.A) || IsKey(Keys.NumPad4);
        bool rightDown = IsKey(Keys.Right) || IsKey(Keys.D) || IsKey(Keys.NumPad6);
        bool upPressed = Pressed(Keys.Up) || Pressed(Keys.W) || Pressed(Keys.NumPad8);
        bool downPressed = Pressed(Keys.Down) || Pressed(Keys.S) || Pressed(Keys.NumPad2);
        bool leftPressed = Pressed(Keys.Left) || Pressed(Keys.A) || Pressed(Keys.NumPad4);
        bool rightPressed = Pressed(Keys.Right) || Pressed(Keys.D) || Pressed(Keys.NumPad6);

        bool padUpPressed = false;
        bool padDownPressed = false;
        bool padLeftPressed = false;
        bool padRightPressed = false;
        bool padUpDown = false;
        bool padDownDown = false;
        bool padLeftDown = false;
        bool padRightDown = false;
        bool padConfirm = false;
        bool padBack = false;

        // Every connected gamepad is OR-ed in, so any pad can drive the menu; 0.1f is the stick
        // value handed to Nez for both the edge checks and the held checks.
        foreach (var pad in Nez.Input.GamePads)
        {
            if (!pad.IsConnected()) continue;
            padUpPressed |= pad.IsButtonPressed(Buttons.DPadUp) || pad.IsLeftStickUpPressed(0.1f);
            padDownPressed |= pad.IsButtonPressed(Buttons.DPadDown) || pad.IsLeftStickDownPressed(0.1f);
            padLeftPressed |= pad.IsButtonPressed(Buttons.DPadLeft) || pad.IsLeftStickLeftPressed(0.1f);
            padRightPressed |= pad.IsButtonPressed(Buttons.DPadRight) || pad.IsLeftStickRightPressed(0.1f);
            padUpDown |= pad.DpadUpDown || pad.IsLeftStickUp(0.1f);
            padDownDown |= pad.DpadDownDown || pad.IsLeftStickDown(0.1f);
            padLeftDown |= pad.DpadLeftDown || pad.IsLeftStickLeft(0.1f);
            padRightDown |= pad.DpadRightDown || pad.IsLeftStickRight(0.1f);
            padConfirm |= pad.IsButtonPressed(Buttons.A);
            // B, Back and Start all count as back.
            padBack |= pad.IsButtonPressed(Buttons.B) || pad.IsButtonPressed(Buttons.Back) || pad.IsButtonPressed(Buttons.Start);
        }

        // Keyboard and pad share one timer per direction, so holding either one auto-repeats at
        // the same rate.
        bool up = CheckRepeatedInput(upPressed || padUpPressed, upDown || padUpDown, ref _upHoldTimer);
        bool down = CheckRepeatedInput(downPressed || padDownPressed, downDown || padDownDown, ref _downHoldTimer);
        bool left = CheckRepeatedInput(leftPressed || padLeftPressed, leftDown || padLeftDown, ref _leftHoldTimer);
        bool right = CheckRepeatedInput(rightPressed || padRightPressed, rightDown || padRightDown, ref _rightHoldTimer);
        // Confirm has no auto-repeat, so holding Enter activates only once.
        bool confirm = Pressed(Keys.Enter) || Pressed(Keys.Space) || Pressed(Keys.Z) ||
                       Pressed(Keys.J) || Pressed(Keys.K) || padConfirm;

        // Back is handled before any navigation and returns. On a save/load page it goes back to
        // the main page; on the main page it closes the menu.
        if (Pressed(Keys.Escape) || Pressed(Keys.Back) || padBack)
        {
            if (_view.Page != MenuPage.Main)
            {
                _view.SwitchToMain();
                GameAudio.PlayCursor();
                return;
            }
            Close();
            return;
        }

        // Any keyboard or pad action takes control back from the pointer and rebases its position
        // (see _pointerMovedSinceKeyboard).
        if (up || down || left || right || confirm)
        {
            _pointerMovedSinceKeyboard = false;
            _lastPointerPosition = UnifiedPointer.Position;
        }

        // When opposite directions fire in one frame, both calls run and the selection ends where
        // it started.
        if (up) Move(-1);
        if (down) Move(1);
        if (left) Change(-1);
        if (right) Change(1);
        // Activate runs after the moves, so a confirm in the same frame as a move acts on the
        // newly selected row.
        if (confirm) Activate();

        // The confirm flag is passed on so that a click in the same frame as a key confirm does
        // not activate a second time.
        Pointer(confirm);
    }

    /// <summary>
    /// -1 while the menu is closed.
    /// </summary>
    public static int SelectedIndex => _view?.Selected ?? -1;

    /// <summary>
    /// These entry points use the same helpers as keyboard input, so Select also plays the cursor
    /// sound, and all three do nothing while the menu is closed.
    /// </summary>
    public static void Select(int direction) => Move(direction);

    public static void Cycle(int direction) => Change(direction);

    public static void Confirm() => Activate();

    private static bool Pressed(Keys key) => Nez.Input.IsKeyPressed(key);

    private static bool IsKey(Keys key) => Nez.Input.IsKeyDown(key);

    /// <summary>
    /// A fresh press fires at once and restarts the timer. A held input adds frame time and fires
    /// when the total reaches 0.28 s, then subtracts 0.08 s so that later repeats come every 0.08
    /// s. At a steady 0.02 s per frame, a press fires on frame 0, the first repeat comes around
    /// frame 14, the timer drops to 0.20, and repeats follow around frames 18 and 22. Releasing the
    /// input resets the timer to zero.
    /// </summary>
    private static bool CheckRepeatedInput(bool isPressed, bool isDown, ref float holdTimer)
    {
        if (isPressed)
        {
            holdTimer = 0f;
            return true;
        }

        if (isDown)
        {
            holdTimer += Time.DeltaTime;
            if (holdTimer >= 0.28f)
            {
                // Subtracting instead of zeroing keeps the leftover time, so uneven frame times do
                // not stretch the repeat interval.
                holdTimer -= 0.08f;
                return true;
            }
        }
        else
        {
            holdTimer = 0f;
        }
        return false;
    }

    /// <summary>
    /// Refuses the campaign selection, editor, sound test and game-over scenes, and the first-run
    /// scene while it is extracting or showing a dialog; every other scene allows the menu.
    /// </summary>
    private static bool CanOpen()
    {
        var scene = Nez.Core.Scene;
        if (scene is CampaignSelectionScene || scene is EditorScene || scene is SoundTestScene || scene is GameOverScene) return false;
        if (Nez.Core.Scene is FirstRunScene firstRun && (firstRun.IsExtracting || firstRun.HasDialog))
            return false;
        return true;
    }

    /// <summary>
    /// Wraps through View.Move and plays the cursor sound on every step, including steps that come
    /// from Select.
    /// </summary>
    private static void Move(int direction)
    {
        if (_view == null) return;
        _view.Move(direction);
        GameAudio.PlayCursor();
    }

    /// <summary>
    /// Whether a sound plays is decided per item inside View.Change.
    /// </summary>
    private static void Change(int direction)
    {
        if (_view == null) return;
        _view.Change(direction);
    }

    private static void Activate()
    {
        if (_view == null) return;
        _view.Activate();
    }

    /// <summary>
    /// Tracks pointer movement, applies hover selection, and turns a fresh press into a click on
    /// the row under the pointer.
    /// </summary>
    private static void Pointer(bool confirmHandled)
    {
        if (_view == null) return;

        Vector2 pointer = UnifiedPointer.Position;
        // 4 is a squared distance, so only movement beyond 2 px counts and smaller jitter is
        // ignored.
        if (Vector2.DistanceSquared(pointer, _lastPointerPosition) > 4f)
        {
            _lastPointerPosition = pointer;
            _pointerMovedSinceKeyboard = true;
        }

        // Hover returns true only when the row under the pointer differs from the selection, so
        // the sound plays once per row change.
        if (_pointerMovedSinceKeyboard && _view.Hover(pointer))
            GameAudio.PlayCursor();

        if (!confirmHandled && UnifiedPointer.IsJustPressed)
        {
            _pointerMovedSinceKeyboard = true;
            _lastPointerPosition = pointer;
            // Hovering first makes the clicked row the selection, which HandleClickAt requires
            // before it acts; a click outside every row selects and activates nothing.
            _view.Hover(pointer);
            _view.HandleClickAt(pointer);
        }
    }

    /// <summary>
    /// One main-page row. Label is drawn on the left, and Value, when set, supplies the right-hand
    /// text on every frame. Activate runs on confirm, and Change receives -1 or +1 from left/right
    /// or from a click. A CanChange that returns false blocks both, draws the value in HintColor,
    /// hides the arrows and puts UnavailableHint in the footer.
    /// </summary>
    private sealed class Item
    {
        public string Label = string.Empty;
        public Func<string>? Value;
        public Action? Activate;
        public Action<int>? Change;
        public Func<bool>? CanChange;
        public string UnavailableHint = string.Empty;
        public bool PlayChangeSound = true;
    }

    /// <summary>
    /// Starts far off-screen; Open and every keyboard action overwrite it with the real pointer
    /// position.
    /// </summary>
    private static Vector2 _lastPointerPosition = new(-1000, -1000);

    /// <summary>
    /// Main shows the item list; SaveState and LoadState share the slot layout and differ only in
    /// titles, hints and what confirming a slot does.
    /// </summary>
    private enum MenuPage
    {
        Main,
        SaveState,
        LoadState
    }

    /// <summary>
    /// Holds the selection, page and slot data for one opening; it is created in Open and discarded
    /// with its entity on Close. As an IUpdatable its Update only ages the status message, while
    /// all input arrives through the static class.
    /// </summary>
    private sealed class View : RenderableComponent, IUpdatable
    {
        /// <summary>
        /// Off-screen drawing surface for the main page, created on the first main-page render and
        /// disposed when the component is removed.
        /// </summary>
        private ApplicationMenuCanvas? _canvas;
        /// <summary>
        /// True only during a main-page Render; Fill, MiniText and DrawText check it to draw into
        /// the canvas instead of through the batcher.
        /// </summary>
        private bool _drawingCanvas;
        private static readonly Color BackdropDim = new(0, 0, 0, 160);
        private static readonly Color PanelBg = new(6, 18, 64);
        private static readonly Color OuterBorder = new(88, 172, 255);
        private static readonly Color InnerBorder = new(0, 56, 136);
        private static readonly Color DividerColor = new(0, 72, 160);
        private static readonly Color TitleColor = new(255, 224, 70);
        private static readonly Color HighlightBg = new(0, 70, 170);
        private static readonly Color AccentBar = new(255, 224, 70);
        private static readonly Color TextSelected = Color.White;
        private static readonly Color TextNormal = new(190, 215, 245);
        private static readonly Color ValueSelected = new(255, 224, 70);
        private static readonly Color ValueNormal = new(225, 225, 170);
        private static readonly Color ArrowSelected = new(255, 224, 70);
        private static readonly Color ArrowNormal = new(80, 120, 175);
        private static readonly Color HintColor = new(130, 180, 255);

        private readonly Item[] _mainItems;
        /// <summary>
        /// Row index on the current page; Move keeps it within 0 to TotalRows - 1, and page
        /// switches reset it.
        /// </summary>
        private int _selected;

        private MenuPage _page = MenuPage.Main;

        /// <summary>
        /// Index i holds slot i + 1 and null marks an empty slot. ReloadSlots fills these arrays on
        /// entry to a save/load page, and a successful save updates them in place.
        /// </summary>
        private readonly SaveStateData?[] _slotData = new SaveStateData?[3];
        private readonly Texture2D?[] _slotTextures = new Texture2D?[3];
        /// <summary>
        /// Shown on slot pages until _statusTimer counts down to zero in Update.
        /// </summary>
        private string _statusMessage = string.Empty;
        private float _statusTimer;

        /// <summary>
        /// Campaign id that the cached count belongs to; a different current id triggers a recount.
        /// </summary>
        private string _graphicsCampaign = string.Empty;
        private int _playableGraphicsCount;

        /// <summary>
        /// Counts the graphics sets of the current campaign whose variant is available, caching the
        /// count until the campaign id changes; cycling is allowed only when at least two sets
        /// exist.
        /// </summary>
        private bool CanChangeGraphics()
        {
            if (_graphicsCampaign != RomContent.CampaignId)
            {
                _graphicsCampaign = RomContent.CampaignId;
                _playableGraphicsCount = RomContent.Available.Count(s =>
                    s.CampaignId == RomContent.CampaignId &&
                    RomContent.IsVariantAvailable(s.Variant));
            }
            return _playableGraphicsCount > 1;
        }

        /// <summary>
        /// Panel and row sizes in pixels, for a panel placed at (20, 10) on a 256×212 screen; RowAt
        /// and the render methods both read them, so hit testing and drawing stay aligned only
        /// while they change together.
        /// </summary>
        private const int PanelWidth  = 216;
        private const int PanelHeight = 192;
        private const int RowHeightMain = 10;
        private const int FirstRowYMain = 18;

        private const int RowHeightSlot = 12;
        private const int FirstRowYSlot = 23;

        /// <summary>
        /// Builds the main list once per opening from the scene that is current at that moment.
        /// SAVE STATE, LOAD STATE and RETRY STAGE appear only in a GameScene. ROM SETUP is left out
        /// on the first-run scene and MAIN MENU on the main menu scene. CONTINUE is always first
        /// and QUIT GAME always last.
        /// </summary>
        public View()
        {
            bool inGame = Nez.Core.Scene is GameScene;
            var items = new List<Item>
            {
                new() { Label = "CONTINUE", Activate = Close },
            };

            if (inGame)
            {
                items.Add(new Item { Label = "SAVE STATE", Activate = () => SwitchToPage(MenuPage.SaveState) });
                items.Add(new Item { Label = "LOAD STATE", Activate = () => SwitchToPage(MenuPage.LoadState) });
                items.Add(new Item { Label = "RETRY STAGE", Activate = RestartStage });
            }

            items.Add(new Item { Label = "MUSIC",
                Value = () => GameAudio.MusicEnabled ? "ON" : "OFF",
                Change = _ => ToggleMusic(), Activate = ToggleMusic });
            items.Add(new Item { Label = "SOUND",
                Value = () => GameAudio.SoundEnabled ? "ON" : "OFF",
                Change = _ => ToggleSound(), Activate = ToggleSound });
            items.Add(new Item { Label = "AUDIO",
                Value = () => GameAudio.Profile.Name.ToUpperInvariant(),
                Change = CycleProfile, Activate = () => CycleProfile(1) });
            items.Add(new Item { Label = "GRAPHICS",
                Value = () => GfxVariant.Current.Name,
                CanChange = CanChangeGraphics,
                UnavailableHint = "ONE GRAPHICS SET FOR THIS CAMPAIGN",
                Change = CycleGraphics, Activate = () => CycleGraphics(1) });
            items.Add(new Item { Label = "SCREEN",
                Value = () => IsFullScreen ? "FULL" : "WINDOW",
                Change = _ => ToggleFullScreen(), Activate = ToggleFullScreen });
            items.Add(new Item { Label = "TITLE LOGO",
                Value = () => !System.IO.File.Exists(RomContent.ScreenPath("title_en"))
                    ? "NATIVE"
                    : RomContent.TitleArtLanguage == TitleLanguage.Japanese ? "JP" : "EN",
                CanChange = () => System.IO.File.Exists(RomContent.ScreenPath("title_en")),
                UnavailableHint = "THIS CARTRIDGE HAS ONE TITLE LOGO",
                Change = _ => ToggleTitleLanguage(), Activate = ToggleTitleLanguage });

            if (Nez.Core.Scene is not Scenes.FirstRunScene)
            {
                // Both entries close the menu before replacing the scene; they differ only in the
                // boolean passed to FirstRunScene.
                items.Add(new Item { Label = "ROM SETUP", Activate = () =>
                {
                    Close(); Nez.Core.Scene = new Scenes.FirstRunScene(null, false); } });
            }
            items.Add(new Item { Label = "RESET DATA", Activate = () =>
            {
                Close(); Nez.Core.Scene = new Scenes.FirstRunScene(null, true);
            } });

            if (Nez.Core.Scene is not Scenes.MainMenuScene)
                items.Add(new Item { Label = "MAIN MENU", Activate = QuitToTitle });

            items.Add(new Item { Label = "QUIT GAME", Activate = () => { Close(); Nez.Core.Exit(); } });

            _mainItems = items.ToArray();
        }

        public MenuPage Page => _page;
        public int Selected => _selected;

        /// <summary>
        /// Nez uses Bounds for visibility culling; covering the full 256×212 screen keeps the
        /// full-screen backdrop from being culled.
        /// </summary>
        public override RectangleF Bounds => new(0, 0, 256, 212);

        public override void OnAddedToEntity()
        {
            base.OnAddedToEntity();
            // In Nez lower render layers draw in front, so -200 places the menu over layers with
            // higher numbers.
            RenderLayer = -200;
        }

        public override void OnRemovedFromEntity()
        {
            _canvas?.Dispose();
            base.OnRemovedFromEntity();
            DisposeSlotTextures();
        }

        public void Update()
        {
            if (_statusTimer > 0)
            {
                _statusTimer -= Time.DeltaTime;
                if (_statusTimer <= 0) _statusMessage = string.Empty;
            }
        }

        /// <summary>
        /// Returns to the main list with row 1 selected; slot pages exist only in a GameScene,
        /// where row 1 is SAVE STATE. Slot data and textures stay loaded until the next page entry
        /// or until the component is removed.
        /// </summary>
        public void SwitchToMain()
        {
            _page = MenuPage.Main;
            _selected = 1;
            _statusMessage = string.Empty;
        }

        /// <summary>
        /// Every entry to a slot page starts on slot 1 and rereads all three slots, so the list
        /// shows what SaveStateService returns at that moment.
        /// </summary>
        private void SwitchToPage(MenuPage page)
        {
            _page = page;
            _selected = 0;
            _statusMessage = string.Empty;
            ReloadSlots();
            GameAudio.PlayConfirm();
        }

        /// <summary>
        /// Disposes the old textures first, then loads each slot's data and PNG preview for the
        /// current campaign. A missing file or graphics device leaves the texture null, and so does
        /// a failed decode, which is also logged; the preview box shows a null texture as NO
        /// PREVIEW.
        /// </summary>
        private void ReloadSlots()
        {
            DisposeSlotTextures();
            var device = Nez.Core.GraphicsDevice;
            for (int i = 0; i < 3; i++)
            {
                int slot = i + 1;
                _slotData[i] = SaveStateService.Load(slot, RomContent.CampaignId);
                string pngPath = SaveStateService.GetPngPath(slot, RomContent.CampaignId);
                if (System.IO.File.Exists(pngPath) && device != null)
                {
                    try
                    {
                        using var fs = System.IO.File.OpenRead(pngPath);
                        _slotTextures[i] = Texture2D.FromStream(device, fs);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SystemMenu] Failed to load slot {slot} preview: {ex.Message}");
                    }
                }
            }
        }

        private void DisposeSlotTextures()
        {
            for (int i = 0; i < _slotTextures.Length; i++)
            {
                _slotTextures[i]?.Dispose();
                _slotTextures[i] = null;
            }
        }

        /// <summary>
        /// Slot pages always have 4 rows: the three slots and the back entry at index 3.
        /// </summary>
        private int TotalRows => _page == MenuPage.Main ? _mainItems.Length : 4;

        /// <summary>
        /// Adds total before taking the modulo so a step of -1 from row 0 wraps: with 4 rows, (0 -
        /// 1 + 4) % 4 = 3, the back entry. Callers pass -1 or +1.
        /// </summary>
        public void Move(int direction)
        {
            int total = TotalRows;
            _selected = (_selected + direction + total) % total;
        }

        /// <summary>
        /// On slot pages left and right move the selection like up and down. On the main page the
        /// item's Change runs only if the item has one and CanChange does not return false.
        /// </summary>
        public void Change(int direction)
        {
            if (_page != MenuPage.Main)
            {
                Move(direction);
                return;
            }

            Item item = _mainItems[_selected];
            if (item.Change == null || item.CanChange?.Invoke() == false) return;
            if (item.PlayChangeSound) GameAudio.PlayCursor();
            item.Change(direction);
        }

        /// <summary>
        /// On the main page confirm runs the item's Activate, or Change(1) for items without one.
        /// On slot pages row 3 goes back, and rows 0 to 2 save or load slots 1 to 3, but only
        /// inside a GameScene.
        /// </summary>
        public void Activate()
        {
            if (_page == MenuPage.Main)
            {
                Item active = _mainItems[_selected];
                if (active.CanChange?.Invoke() == false) return;
                if (active.Activate != null) active.Activate();
                else Change(1);
            }
            else
            {
                if (_selected == 3)
                {
                    SwitchToMain();
                    GameAudio.PlayCursor();
                    return;
                }

                int slot = _selected + 1;
                if (Nez.Core.Scene is GameScene gameScene)
                {
                    if (_page == MenuPage.SaveState)
                    {
                        // A null result from CreateSaveState leaves the slot, message and sound
                        // untouched.
                        var saveData = gameScene.CreateSaveState(slot);
                        if (saveData != null)
                        {
                            SaveStateService.Save(slot, saveData, _capturedThumbnail, RomContent.CampaignId);
                            _slotData[_selected] = saveData;
                            // The preview is rebuilt from the thumbnail bytes captured at Open
                            // instead of being reread from disk; without bytes or a device the
                            // slot shows NO PREVIEW until the next reload.
                            _slotTextures[_selected]?.Dispose();
                            _slotTextures[_selected] = null;

                            if (_capturedThumbnail != null && _capturedThumbnail.Length > 0 && Nez.Core.GraphicsDevice != null)
                            {
                                using var ms = new System.IO.MemoryStream(_capturedThumbnail);
                                _slotTextures[_selected] = Texture2D.FromStream(Nez.Core.GraphicsDevice, ms);
                            }

                            GameAudio.PlayConfirm();
                            _statusMessage = $"SAVED TO SLOT {slot}!";
                            _statusTimer = 2.0f;
                        }
                    }
                    else if (_page == MenuPage.LoadState)
                    {
                        var saveData = _slotData[_selected];
                        // Emptiness is judged from the data loaded on page entry or written by a
                        // save during this opening.
                        if (saveData == null)
                        {
                            GameAudio.PlayCursor();
                            _statusMessage = "SLOT IS EMPTY!";
                            _statusTimer = 1.5f;
                        }
                        else
                        {
                            // A failed load keeps the menu open on the same page without a
                            // message; a successful one closes the menu.
                            bool loadSuccess = gameScene.LoadSaveState(saveData);
                            if (loadSuccess)
                            {
                                GameAudio.PlayConfirm();
                                Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects the row under the pointer. Returns true only when that changed the selection,
        /// and false when the pointer is outside every row or already on the selected one.
        /// </summary>
        public bool Hover(Vector2 pointer)
        {
            int row = RowAt(pointer);
            if (row < 0 || row == _selected) return false;
            _selected = row;
            return true;
        }

        /// <summary>
        /// The row under the pointer, or -1. The band starts 2 px above the first row: on the main
        /// page (10 px rows, first row at Y 28) a Y of 26 to 35 is row 0 and 36 is row 1; slot rows
        /// are 12 px from Y 31, and row 3 is the back entry.
        /// </summary>
        private int RowAt(Vector2 pointer)
        {
            const int x = 20;
            const int y = 10;
            int rowHeight = _page == MenuPage.Main ? RowHeightMain : RowHeightSlot;
            int top = y + (_page == MenuPage.Main ? FirstRowYMain : FirstRowYSlot) - 2;
            // Only the panel's inner width counts horizontally, X from 24 to 232.
            if (pointer.X < x + 4 || pointer.X > x + PanelWidth - 4 || pointer.Y < top) return -1;
            // On a slot page, Y 50 gives (50 - 31) / 12 = 1.58, which truncates to row 1. Rows
            // past the last one return -1.
            int row = (int)((pointer.Y - top) / rowHeight);
            return row < TotalRows ? row : -1;
        }

        /// <summary>
        /// Acts only when the click lands on the selected row, and slot rows simply activate. Main
        /// items that have Activate but no Change run it. Items with a Change handler treat the
        /// click as left or right by side: X below 196 gives -1, otherwise +1, so a click at X 200
        /// on MUSIC calls Change(1).
        /// </summary>
        public void HandleClickAt(Vector2 pointer)
        {
            if (RowAt(pointer) != _selected) return;
            if (_page != MenuPage.Main)
            {
                Activate();
                return;
            }

            const int panelX = 20;
            Item active = _mainItems[_selected];
            if (active.Activate != null && active.Change == null)
            {
                active.Activate();
                return;
            }
            if (pointer.X < panelX + PanelWidth - 40) Change(-1);
            else Change(1);
        }

        public override void Render(Batcher batcher, Camera camera)
        {
            // Only the main page goes through the canvas; slot pages draw directly, which the
            // thumbnail needs because it is drawn with batcher.Draw.
            _drawingCanvas = _page == MenuPage.Main;
            if (_drawingCanvas)
            {
                _canvas ??= new ApplicationMenuCanvas();
                // Cleared on every frame because values and the selection are redrawn from
                // scratch.
                _canvas.Clear(Color.Transparent);
            }

            // Flushes so the sprites batched before the menu are submitted before the menu's own
            // drawing.
            batcher.FlushBatch();

            // Dims the whole screen behind the panel.
            Fill(batcher, new Rectangle(0, 0, 256, 212), BackdropDim);

            const int x = 20;
            const int y = 10;
            // Panel fill followed by a two-pixel frame, a light outer line and a dark inner line.
            Fill(batcher, new Rectangle(x, y, PanelWidth, PanelHeight), PanelBg);
            Fill(batcher, new Rectangle(x, y, PanelWidth, 1), OuterBorder);
            Fill(batcher, new Rectangle(x, y + PanelHeight - 1, PanelWidth, 1), OuterBorder);
            Fill(batcher, new Rectangle(x, y, 1, PanelHeight), OuterBorder);
            Fill(batcher, new Rectangle(x + PanelWidth - 1, y, 1, PanelHeight), OuterBorder);
            Fill(batcher, new Rectangle(x + 1, y + 1, PanelWidth - 2, 1), InnerBorder);
            Fill(batcher, new Rectangle(x + 1, y + PanelHeight - 2, PanelWidth - 2, 1), InnerBorder);
            Fill(batcher, new Rectangle(x + 1, y + 1, 1, PanelHeight - 2), InnerBorder);
            Fill(batcher, new Rectangle(x + PanelWidth - 2, y + 1, 1, PanelHeight - 2), InnerBorder);

            if (_page == MenuPage.Main)
            {
                RenderMainMenu(batcher, x, y);
            }
            else
            {
                RenderSlotMenu(batcher, x, y);
            }

            if (_drawingCanvas)
            {
                // On the main page every Fill and text call above went into the canvas, so this
                // single draw at the origin puts the whole menu on screen.
                _canvas!.Commit();
                batcher.Draw(_canvas.Texture, Vector2.Zero, Color.White);
                _drawingCanvas = false;
            }
            batcher.FlushBatch();
        }

        private void RenderMainMenu(Batcher batcher, int x, int y)
        {
            // 11 characters × 8 px = 88, and (216 - 88) / 2 = 64, so the title starts at X 84.
            float titleX = x + (PanelWidth - "SYSTEM MENU".Length * 8) / 2f;
            DrawText(batcher, "SYSTEM MENU", titleX, y + 6, TitleColor);
            Fill(batcher, new Rectangle(x + 6, y + 16, PanelWidth - 12, 1), DividerColor);

            for (int i = 0; i < _mainItems.Length; i++)
            {
                int rowY = y + FirstRowYMain + i * RowHeightMain;
                bool sel = i == _selected;
                if (sel)
                {
                    Fill(batcher, new Rectangle(x + 4, rowY - 1, PanelWidth - 8, RowHeightMain), HighlightBg);
                    Fill(batcher, new Rectangle(x + 4, rowY - 1, 2, RowHeightMain), AccentBar);
                    MiniText(batcher, "►", x + 9, rowY + 1, TitleColor);
                }

                Color labelColor = sel ? TextSelected : TextNormal;
                DrawText(batcher, _mainItems[i].Label, x + 22, rowY, labelColor);

                // Items without Value get no value column and no arrows.
                string value = _mainItems[i].Value?.Invoke() ?? string.Empty;
                if (value.Length > 0)
                {
                    // Only an explicit false disables the item; items without CanChange count as
                    // changeable.
                    bool canChange = _mainItems[i].CanChange?.Invoke() != false;
                    Color valueColor = !canChange ? HintColor : sel ? ValueSelected : ValueNormal;
                    Color arrowColor = sel ? ArrowSelected : ArrowNormal;
                    int panelRight = x + PanelWidth - 14;
                    // Fit places the value between the label start and panelRight (222), possibly
                    // as compact mini text; the arrows go 7 px left of it and at X 225.
                    SystemMenuValueLayout layout = SystemMenuValueLayout.Fit(
                        _mainItems[i].Label, value, x + 22, panelRight);
                    int left = layout.X;
                    if (canChange)
                        MiniText(batcher, "◄", left - 7, rowY + 1, arrowColor);
                    if (layout.Compact)
                        MiniText(batcher, layout.Text, left, rowY + 1, valueColor);
                    else
                        DrawText(batcher, layout.Text, left, rowY, valueColor);
                    if (canChange)
                        MiniText(batcher, "►", panelRight + 3, rowY + 1, arrowColor);
                }
            }

            Fill(batcher, new Rectangle(x + 6, y + PanelHeight - 16, PanelWidth - 12, 1), DividerColor);
            Item active = _mainItems[_selected];
            // The footer shows why the selected item is locked when its CanChange returns false;
            // otherwise it lists the controls.
            string hint = active.CanChange?.Invoke() == false
                ? active.UnavailableHint
                : "▲▼ SELECT  ◄► CHANGE  ENTER OK  ESC RESUME";
            MiniText(batcher, hint, x + RowHeightMain, y + PanelHeight - 11, HintColor);
        }

        /// <summary>
        /// Fill, MiniText and DrawText send output to the canvas during a main-page render and to
        /// MsxScreen through the batcher otherwise.
        /// </summary>
        private void Fill(Batcher batcher, Rectangle rectangle, Color color)
        {
            if (_drawingCanvas) _canvas!.Fill(rectangle, color);
            else MsxScreen.Fill(batcher, rectangle, color);
        }

        private void MiniText(Batcher batcher, string text, float x, float y, Color color)
        {
            if (_drawingCanvas) _canvas!.Mini(text, (int)x, (int)y, color);
            else MsxScreen.MiniText(batcher, text, x, y, color);
        }

        private void DrawText(Batcher batcher, string text, float x, float y, Color color)
        {
            if (_drawingCanvas)
            {
                _canvas!.Text(text, (int)x, (int)y, color, 1, 8, true);
                return;
            }
            // The batcher path uppercases the text and draws each non-space glyph twice, 1 px
            // apart, for a heavier stroke. It advances 8 px per character, spaces included.
            string upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c != ' ')
                {
                    MsxScreen.DrawFallbackChar(batcher, c, x, y, color, 1f);
                    MsxScreen.DrawFallbackChar(batcher, c, x + 1f, y, color, 1f);
                }
                x += 8f;
            }
        }

        private void RenderSlotMenu(Batcher batcher, int x, int y)
        {
            string pageTitle = _page == MenuPage.SaveState ? "SAVE STATE" : "LOAD STATE";
            // "SAVE STATE" is 10 characters, so (216 - 80) / 2 = 68 and the title starts at X 88.
            float titleX = x + (PanelWidth - (pageTitle.Length * 8)) / 2f;
            DrawText(batcher, pageTitle, titleX, y + 6, TitleColor);
            Fill(batcher, new Rectangle(x + 6, y + 16, PanelWidth - 12, 1), DividerColor);

            for (int i = 0; i < 4; i++)
            {
                int rowY = y + FirstRowYSlot + i * RowHeightSlot;
                bool sel = i == _selected;
                if (sel)
                {
                    Fill(batcher, new Rectangle(x + 4, rowY - 2, PanelWidth - 8, 11), HighlightBg);
                    Fill(batcher, new Rectangle(x + 4, rowY - 2, 2, 11), AccentBar);
                    MiniText(batcher, "►", x + 9, rowY + 2, TitleColor);
                }

                Color color = sel ? TextSelected : TextNormal;
                if (i < 3)
                {
                    var data = _slotData[i];
                    // Stage is zero-padded to two digits and the time shows hours and minutes, so
                    // stage 3 reads STAGE 03.
                    string label = data != null
                        ? $"SLOT {i + 1}: STAGE {data.Stage:D2}  {data.Timestamp:HH:mm}"
                        : $"SLOT {i + 1}: -- EMPTY --";

                    Color itemCol = sel ? TextSelected : (data != null ? TextNormal : HintColor);
                    DrawText(batcher, label, x + 22, rowY, itemCol);
                }
                else
                {
                    DrawText(batcher, "◄ BACK TO MENU", x + 22, rowY, color);
                }
            }

            Fill(batcher, new Rectangle(x + 6, y + 73, PanelWidth - 12, 1), DividerColor);

            // Detail pane for the highlighted slot; the back row shows a single line of text
            // instead.
            if (_selected < 3)
            {
                int slotIdx = _selected;
                var data = _slotData[slotIdx];
                var thumb = _slotTextures[slotIdx];
                int px = x + 8;
                int py = y + 77;
                int tw = 84;
                int th = 70;

                // One-pixel border around the 84×70 preview box at (28, 87).
                Fill(batcher, new Rectangle(px - 1, py - 1, tw + 2, th + 2), OuterBorder);
                if (thumb != null)
                {
                    batcher.Draw(thumb, new Rectangle(px, py, tw, th), Color.White);
                }
                else
                {
                    Fill(batcher, new Rectangle(px, py, tw, th), Color.Black);
                    MiniText(batcher, "NO PREVIEW", px + 16, py + 31, HintColor);
                }
                int ix = px + tw + 8;
                if (data != null)
                {
                    MiniText(batcher, $"DATE: {data.Timestamp:yyyy-MM-dd}", ix, py + 2, TextNormal);
                    MiniText(batcher, $"TIME: {data.Timestamp:HH:mm:ss}", ix, py + 13, TextNormal);
                    MiniText(batcher, $"STAGE: {data.Stage:D2} (PYR {data.Pyramid})", ix, py + 24, ValueSelected);
                    MiniText(batcher, $"ROOM:  {data.Room:D2}", ix, py + 35, TextNormal);
                    MiniText(batcher, $"SCORE: {data.Score}", ix, py + 46, TitleColor);
                    // A total of 10 with 3 remaining shows 7/10; Max keeps the count at 0 if the
                    // remaining number ever exceeds the total.
                    int soulsFound = Math.Max(0, data.TotalSoulStones - data.SoulStonesRemaining);
                    MiniText(batcher, $"REST: {data.Lives}   SOULS: {soulsFound}/{data.TotalSoulStones}", ix, py + 57, TextNormal);
                }
                else
                {
                    DrawText(batcher, "EMPTY SLOT", ix + 4, py + 20, HintColor);
                    string action = _page == MenuPage.SaveState ? "ENTER TO SAVE" : "NO SAVE DATA";
                    MiniText(batcher, action, ix + 4, py + 36, ArrowNormal);
                }
            }
            else
            {
                DrawText(batcher, "RETURN TO MAIN MENU", x + 34, y + 105, TextNormal);
            }

            if (!string.IsNullOrEmpty(_statusMessage))
            {
                float msgX = x + (PanelWidth - (_statusMessage.Length * 8)) / 2f;
                Fill(batcher, new Rectangle(x + 6, y + 149, PanelWidth - 12, 10), HighlightBg);
                Fill(batcher, new Rectangle(x + 6, y + 149, PanelWidth - 12, 1), AccentBar);
                DrawText(batcher, _statusMessage, msgX, y + 150, TitleColor);
            }

            Fill(batcher, new Rectangle(x + 6, y + PanelHeight - 16, PanelWidth - 12, 1), DividerColor);
            string hint = _page == MenuPage.SaveState ? "▲▼ SELECT   ENTER SAVE   ESC BACK" : "▲▼ SELECT   ENTER LOAD   ESC BACK";
            MiniText(batcher, hint, x + 16, y + PanelHeight - 11, HintColor);
        }
    }

    /// <summary>
    /// Flips music, writes the audio settings to the profile, then plays the confirm sound.
    /// </summary>
    private static void ToggleMusic()
    {
        GameAudio.SetMusicEnabled(!GameAudio.MusicEnabled);
        SaveSettings();
        GameAudio.PlayConfirm();
    }

    private static void ToggleSound()
    {
        GameAudio.SetSoundEnabled(!GameAudio.SoundEnabled);
        SaveSettings();
        GameAudio.PlayConfirm();
    }

    /// <summary>
    /// AudioProfile.Next picks the profile next to the current name in the given direction, and the
    /// new name is persisted. No sound plays here; on the Change path View.Change plays the cursor
    /// sound.
    /// </summary>
    private static void CycleProfile(int direction)
    {
        GameAudio.SetProfile(AudioProfile.Next(GameAudio.Profile.Name, direction).Name);
        SaveSettings();
    }

    /// <summary>Switches the title logo language at runtime and persists it.</summary>
    private static void ToggleTitleLanguage()
    {
        // The profile stores the opposite of the running language ("en" or "jp") and RomContent
        // then switches to the same language, so the saved and the running values agree; any
        // non-Japanese language counts as English and toggles to Japanese.
        var data = ProfileSaveService.Load();
        bool wasJapanese = RomContent.TitleArtLanguage == TitleLanguage.Japanese;
        data.TitleLanguage = wasJapanese ? "en" : "jp";
        ProfileSaveService.Save(data);
        RomContent.UseTitleLanguage(wasJapanese ? TitleLanguage.English : TitleLanguage.Japanese);
        GameAudio.PlayConfirm();
        Console.WriteLine($"[SystemMenu] titulo: {RomContent.TitleArtLanguage}");
    }

    /// <summary>Cycles the gameplay graphics set.</summary>
    private static void CycleGraphics(int direction)
    {
        // Passes the step straight to GfxVariant; nothing is written to the profile here.
        GfxVariant.Cycle(direction, false);
    }

    /// <summary>Whether the device currently runs full screen, read live from
    /// Nez; false when no graphics device manager exists.</summary>
    private static bool IsFullScreen =>
        Nez.Screen.GraphicsDeviceManager?.IsFullScreen ?? false;

    /// <summary>
    /// Asks the game to flip mode, then reads IsFullScreen again to store the mode actually in
    /// effect; if the running game is not a KingsValleyGame nothing switches and the unchanged mode
    /// is stored.
    /// </summary>
    private static void ToggleFullScreen()
    {
        (Nez.Core.Instance as KingsValleyGame)?.SetFullScreen(!IsFullScreen);

        var data = ProfileSaveService.Load();
        data.FullScreen = IsFullScreen;
        ProfileSaveService.Save(data);
        GameAudio.PlayConfirm();
    }

    /// <summary>
    /// Closes the menu first, then restarts only when the current scene is a GameScene; elsewhere
    /// it just closes.
    /// </summary>
    private static void RestartStage()
    {
        Close();
        if (Nez.Core.Scene is GameScene gameScene) gameScene.RestartStage();
    }

    /// <summary>
    /// Closes the menu, then navigates to the editor when a stage override is set, clearing it on
    /// the way, or to the main menu otherwise.
    /// </summary>
    private static void QuitToTitle()
    {
        Close();
        // Test stages opened from the stage editor return to it.
        if (GameNavigation.StageOverride != null)
        {
            GameNavigation.StageOverride = null;
            GameNavigation.GoTo(GameSceneId.Editor);
            return;
        }

        GameNavigation.GoTo(GameSceneId.MainMenu);
    }

    /// <summary>
    /// Load, modify, save: only the audio profile name and the music and sound flags are
    /// overwritten, so the full-screen and title-language values written by the other methods are
    /// kept.
    /// </summary>
    private static void SaveSettings()
    {
        var data = ProfileSaveService.Load();
        data.AudioProfile = GameAudio.Profile.Name;
        data.MusicEnabled = GameAudio.MusicEnabled;
        data.SfxEnabled = GameAudio.SoundEnabled;
        ProfileSaveService.Save(data);
    }
}
