/*
 * Runs the front menu: a title page, a start-select page and a password-entry page, drawn at the
 * 256x212 screen size. In contest builds the scene immediately replaces itself with campaign
 * selection. Otherwise it starts the title music and adds one "menu" entity whose MenuRenderer
 * both updates and draws. Each frame the renderer reads keyboard, connected gamepads and the
 * unified pointer, counts idle time on the title page to start a demo, and dispatches to the
 * handler for the current page. Starting a game always goes through Start, which passes a GameRun
 * to the intro via GameNavigation.
 */
using System.Text;
using System.IO;
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

public class MainMenuScene : SceneBase
{
    /// <summary>
    /// When true, the menu opens on the start-select page instead of the title or the
    /// environment-chosen page.
    /// </summary>
    private readonly bool _startSelect;

    public MainMenuScene(bool startSelect = false)
    {
        _startSelect = startSelect;
    }

    protected override void OnInitialize()
    {
        // Contest build: no main menu – go straight to campaign select.
        if (RomContent.IsContest)
        {
            // Returning here skips the music and the menu entity, so this scene never gets a
            // MenuRenderer.
            Nez.Core.Scene = new CampaignSelectionScene(stages: true, showContestTitle: true);
            return;
        }
        // The title-screen loop (main theme) belongs to the menu music,
        // restart it whenever we return to the menu.
        GameAudio.Initialize();
        GameAudio.PlayTitle();
        var e = AddEntity(new Entity("menu"));
        e.AddComponent(new MenuRenderer(this));
    }

    /// <summary>
    /// Looks the renderer up through the "menu" entity name used in OnInitialize. In the contest
    /// path no such entity exists, so this does nothing.
    /// </summary>
    public override void OnGfxVariantChanged()
    {
        var e = FindEntity("menu");
        var mr = e?.GetComponent<MenuRenderer>();
        if (mr == null) return;
        mr.ReloadGraphics();
    }

    /// <summary>
    /// Resolves a screen image name to a path for the current content and loads it as a texture.
    /// Render treats a null texture as missing.
    /// </summary>
    private Texture2D LoadScreen(string name)
    {
        var path = RomContent.ScreenPath(name);
        return ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, path);
    }

    /// <summary>
    /// Holds all menu state and is updated and rendered by the same entity. Update decides the page
    /// logic, and Render draws whatever page and cursor that logic left.
    /// </summary>
    private sealed class MenuRenderer : RenderableComponent, IUpdatable
    {
        /// <summary>
        /// Y of the first title option for non-MSX1 art; the second option sits 16 pixels below.
        /// </summary>
        private const int TitleCursorY = 140;

        private enum Page { Title, StartSelect, Password }

        private readonly MainMenuScene _scene;
        /// <summary>
        /// Row Y positions of the three start-select options. ConfirmSelect maps index 0 to a new
        /// run, 1 to the password page and 2 to the user-level path.
        /// </summary>
        private static readonly int[] OptionY = { 82, 98, 114 };
        private static readonly int[] DemoStages = {1, 3, 19, 27, 41, 49, 54};
        /// <summary>
        /// Static, so the demo rotation continues across menu instances within one process.
        /// </summary>
        private static int _demoIndex = 0;
        private Texture2D? _title;
        private Texture2D? _select;
        private Page _page;
        private int _option;
        private int _titleOption;
        private readonly StringBuilder _password = new StringBuilder();
        private string _message = string.Empty;
        private bool _pointerMoved;
        private int _idleTicks;

        /// <summary>
        /// Reads KINGSVALLEY_MENU_PAGE, trimmed and lower-cased. "select" or "password" open that
        /// page, and anything else, including unset, opens the title.
        /// </summary>
        private static Page DebugPage
        {
            get
            {
                switch (System.Environment.GetEnvironmentVariable("KINGSVALLEY_MENU_PAGE")?.Trim().ToLowerInvariant())
                {
                    case "select":   return Page.StartSelect;
                    case "password": return Page.Password;
                    default:         return Page.Title;
                }
            }
        }

        public MenuRenderer(MainMenuScene scene)
        {
            _scene = scene;
        }

        public override RectangleF Bounds => new RectangleF(0, 0, 256, 212);

        public override void OnAddedToEntity()
        {
            base.OnAddedToEntity();
            RenderLayer = 100;
            _title = _scene.LoadScreen("title");
            _select = _scene.LoadScreen("start_select");
            _page = _scene._startSelect ? Page.StartSelect : DebugPage;
        }

        /// <summary>
        /// Disposes the current textures before loading replacements, so switching art variants
        /// does not keep the old ones alive.
        /// </summary>
        public void ReloadGraphics()
        {
            _title?.Dispose();
            _select?.Dispose();
            _title = _scene.LoadScreen("title");
            _select = _scene.LoadScreen("start_select");
        }

        /// <summary>
        /// Returns stages in table order but wraps to index 1, not 0. Calls give 1, 3, 19, 27, 41,
        /// 49, 54, then 3, 19 and so on, so stage 1 plays only on the first demo.
        /// </summary>
        private static int NextDemoStage()
        {
            int stage = DemoStages[_demoIndex];
            _demoIndex++;
            if (_demoIndex >= DemoStages.Length) _demoIndex = 1;
            return stage;
        }

        private void CheckPointerMoved()
        {
            _pointerMoved = UnifiedPointer.HasMoved;
        }

        /// <summary>
        /// Does nothing while the system menu is open. Otherwise it measures activity, runs the
        /// idle-demo timer, handles Cancel for every page, then dispatches to the page handler.
        /// </summary>
        public void Update()
        {
            if (SystemMenu.IsOpen) return;

            CheckPointerMoved();
            // Activity: a confirm/cancel press, pointer movement or a
            // cursor key counts as input.
            bool active = Confirm() || Cancel() || _pointerMoved ||
                Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) ||
                Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) ||
                Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Left) ||
                Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Right);

            // Uses the held d-pad state rather than new presses, so holding a direction also keeps
            // resetting the idle count.
            for (int i = 0; i < Nez.Input.GamePads.Length; i++)
            {
                var gp = Nez.Input.GamePads[i];
                if (gp.IsConnected())
                {
                    if (gp.DpadLeftDown || gp.DpadRightDown || gp.DpadUpDown || gp.DpadDownDown)
                        active = true;
                }
            }

            // A demo starts only from the main menu: after a minute
            // without input there, hand over to a recorded demo.
            if (_page == Page.Title)
            {
                // The counter advances once per Update, so 3600 frames of no activity on the title
                // page trigger the next demo. Any other page keeps it at zero.
                if (active) _idleTicks = 0;
                else if (++_idleTicks >= 3600) // ~60s at 60 Hz
                {
                    _idleTicks = 0;
                    GameNavigation.GoToDemo(NextDemoStage());
                    return;
                }
            }
            else
            {
                _idleTicks = 0;
            }

            if (Cancel())
            {
                // Back: on the main menu a further press does nothing (the
                // original stays put); deeper pages return to the menu.
                if (_page == Page.Title) return;
                // Cancel steps back one level: password goes to start-select, and start-select
                // goes to the title. Returning here skips the page handler for this frame.
                _page = _page == Page.Password ? Page.StartSelect : Page.Title;
                return;
            }

            switch (_page)
            {
                case Page.Title: UpdateTitle(); break;
                case Page.StartSelect: UpdateSelect(); break;
                case Page.Password: UpdatePassword(); break;
            }
        }

        /// <summary>
        /// Edge-triggered confirm: Space or Enter, or A or Start on any connected gamepad.
        /// </summary>
        private static bool Confirm()
        {
            if (Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Space) ||
                Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Enter)) return true;
            for (int i = 0; i < Nez.Input.GamePads.Length; i++)
            {
                var gp = Nez.Input.GamePads[i];
                if (gp.IsConnected())
                {
                    if (gp.IsButtonPressed(Microsoft.Xna.Framework.Input.Buttons.A) ||
                        gp.IsButtonPressed(Microsoft.Xna.Framework.Input.Buttons.Start)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Edge-triggered back: Escape, or B or Back on any connected gamepad.
        /// </summary>
        private static bool Cancel()
        {
            if (Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Escape)) return true;
            for (int i = 0; i < Nez.Input.GamePads.Length; i++)
            {
                var gp = Nez.Input.GamePads[i];
                if (gp.IsConnected())
                {
                    if (gp.IsButtonPressed(Microsoft.Xna.Framework.Input.Buttons.B) ||
                        gp.IsButtonPressed(Microsoft.Xna.Framework.Input.Buttons.Back)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a cursor by one step and clamps it to [0, count-1] without wrapping. With count 3,
        /// Down from 2 stays at 2 and makes no sound. If up and down are both pressed, up is
        /// applied last and wins, so 1 becomes 0. The left stick counts past a 0.1 deflection.
        /// </summary>
        private static int MoveCursor(int current, int count)
        {
            int next = current;
            bool down = Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) ||
                        Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.S);
            bool up = Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) ||
                      Nez.Input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.W);
            for (int i = 0; i < Nez.Input.GamePads.Length; i++) {
                var gp = Nez.Input.GamePads[i];
                if (gp.IsConnected()) {
                    down |= gp.DpadDownPressed ||
                            gp.IsLeftStickDownPressed(0.1f);
                    up |= gp.DpadUpPressed ||
                          gp.IsLeftStickUpPressed(0.1f);
                }
            }
            if (down) next = System.Math.Min(current + 1, count - 1);
            if (up) next = System.Math.Max(current - 1, 0);
            if (next != current) GameAudio.PlayCursor();
            return next;
        }

        /// <summary>
        /// Option 1 opens the editor. Option 0 goes to campaign selection when contest content is
        /// available, and to the start-select page otherwise.
        /// </summary>
        private void ConfirmTitle()
        {
            GameAudio.PlayConfirm();
            if (_titleOption == 1)
                GameNavigation.GoTo(GameSceneId.Editor);
            else if (RomContent.IsContestAvailable)
                Nez.Core.Scene = new CampaignSelectionScene(stages: false, showContestTitle: true);
            else
                _page = Page.StartSelect;
        }

        private void UpdateTitle()
        {
            // Resuming from a game stage: the title theme belongs to the menu.
            if (!GameAudio.IsMusicPlaying)
                GameAudio.PlayMenu();

            var p = UnifiedPointer.Position;
            bool clicked = UnifiedPointer.IsJustPressed;

            // The title menu cursors ("WORLD CONTEST" / "MAP EDITOR") are
            // pointer-aware like the start-select rows: hover moves the
            // arrow, a click on a row confirms it.
            int titleCursorY = RomContent.Flavor == ArtFlavor.Msx1 ? 146 : TitleCursorY;
            for (int i = 0; i < 2; i++)
            {
                // Each row hit box starts 4 pixels above the cursor line. For i = 0 at 140, it
                // spans x 50–150 and y 136–152.
                var rowRect = new Rectangle(50, titleCursorY + i * 16 - 4, 100, 16);
                if (rowRect.Contains(p.X, p.Y))
                {
                    if (_pointerMoved && _titleOption != i)
                    {
                        _titleOption = i;
                        GameAudio.PlayCursor();
                    }
                    if (clicked)
                    {
                        _titleOption = i;
                        ConfirmTitle();
                        return;
                    }
                }
            }

            // Keyboard and gamepad movement run after the pointer pass, so both can change the
            // option in one frame.
            _titleOption = MoveCursor(_titleOption, 2);
            if (Confirm()) ConfirmTitle();
        }

        /// <summary>
        /// Clears any password message, then acts on _option. Both new-game paths seed the run with
        /// the saved hi-score for the current campaign.
        /// </summary>
        private void ConfirmSelect()
        {
            GameAudio.PlayConfirm();
            _message = string.Empty;
            switch (_option)
            {
                case 0:
                    Start(RomContent.NewRun(
                        ProfileSaveService.Load().ProgressFor(RomContent.CampaignId).HiScore));
                    break;
                case 1:
                    // The typed password is cleared on every entry to the page.
                    _page = Page.Password;
                    _password.Clear();
                    break;
                default:
                {
                    // Editor modes: skip the level select and use the user folder.
                    string? userLevel = null;
                    // Picks the first existing file from custom_stage_01.json to
                    // custom_stage_10.json in the user folder. It falls back to the bundled editor
                    // stage only if none exists.
                    for (int n = 1; n <= 10; n++)
                    {
                        var cand = Path.Combine(RomContent.CustomLevelsDirectory, $"custom_stage_{n:D2}.json");
                        if (File.Exists(cand)) { userLevel = cand; break; }
                    }
                    if (userLevel == null)
                    {
                        var embedded = Path.Combine(RomContent.LevelsDirectory, "editor_stage_01.json");
                        if (File.Exists(embedded)) userLevel = embedded;
                    }
                    if (userLevel != null)
                    {
                        StageDefinition stage;
                        try
                        {
                            stage = StageLoader.Parse(File.ReadAllText(userLevel));
                        }
                        catch (System.Exception)
                        {
                            // A level that can't be read or parsed opens the editor instead.
                            GameNavigation.GoTo(GameSceneId.Editor);
                            // This break leaves the switch case, so a parse failure never reaches
                            // the Start call below.
                            break;
                        }
                        // The override is set before Start, so the run can use this stage. A stage
                        // number of zero or less starts the run at stage 1.
                        GameNavigation.StageOverride = stage;
                        Start(RomContent.NewRun(
                            ProfileSaveService.Load().ProgressFor(RomContent.CampaignId).HiScore,
                            stage.Number > 0 ? stage.Number : 1));
                    }
                    else
                    {
                        GameNavigation.GoTo(GameSceneId.Editor);
                    }
                    break;
                }
            }
        }

        private void UpdateSelect()
        {
            var p = UnifiedPointer.Position;
            bool clicked = UnifiedPointer.IsJustPressed;

            for (int i = 0; i < OptionY.Length; i++)
            {
                // Row hit boxes are 120x16, starting 4 pixels above each option. Option 1 at 98
                // spans x 76–196 and y 94–110.
                var rowRect = new Rectangle(76, OptionY[i] - 4, 120, 16);
                if (rowRect.Contains(p.X, p.Y))
                {
                    if (_pointerMoved && _option != i)
                    {
                        _option = i;
                        GameAudio.PlayCursor();
                    }
                    if (clicked)
                    {
                        _option = i;
                        ConfirmSelect();
                        return;
                    }
                }
            }

            // A secondary (right) click on this page also returns to the title.
            bool rightClicked = UnifiedPointer.IsSecondaryJustPressed;
            if (rightClicked || Cancel())
            {
                _page = Page.Title;
                return;
            }

            _option = MoveCursor(_option, OptionY.Length);
            if (Confirm()) ConfirmSelect();
        }

        /// <summary>
        /// Ignores input that is not exactly 8 letters. "FESTIVAL" is tested before decoding and
        /// "TRYAGAIN" only after decoding fails. A decoded password starts at its stage and tablet
        /// values, and anything else shows an error.
        /// </summary>
        private void TrySubmitPassword()
        {
            if (_password.Length != 8) return;
            var password = _password.ToString();
            var hiScore = ProfileSaveService.Load().ProgressFor(RomContent.CampaignId).HiScore;

            if (password == "FESTIVAL")
            {
                GameAudio.PlayConfirm();
                Start(GameRun.Cheat(hiScore, true, false, RomContent.CampaignId));
                return;
            }

            if (StagePassword.TryDecode(password, out int stage, out int tablet))
            {
                GameAudio.PlayConfirm();
                Start(RomContent.NewRun(hiScore, stage, tablet));
            }
            else if (password == "TRYAGAIN")
            {
                GameAudio.PlayConfirm();
                Start(GameRun.Cheat(hiScore, false, true, RomContent.CampaignId));
            }
            else
            {
                // The message stays on screen until ConfirmSelect clears it the next time an
                // option is confirmed.
                _message = "WRONG PASSWORD";
            }
        }

        /// <summary>
        /// Pointer clicks are checked first, in order: BACK, DEL, then OK. OK is active only when 8
        /// letters are entered, which matches when Render shows it.
        /// </summary>
        private void UpdatePassword()
        {
            bool rightClicked = UnifiedPointer.IsSecondaryJustPressed;
            if (rightClicked || Cancel()) { _page = Page.StartSelect; return; }

            var p = UnifiedPointer.Position;

            if (UnifiedPointer.IsJustPressed)
            {
                // [BACK] at (56, 146), width 60, height 16
                var backRect = new Rectangle(56, 146, 60, 16);
                if (backRect.Contains(p.X, p.Y))
                {
                    GameAudio.PlayCursor();
                    _page = Page.StartSelect;
                    return;
                }
                
                // [DEL] at (144, 146), width 52, height 16
                var delRect = new Rectangle(144, 146, 52, 16);
                if (delRect.Contains(p.X, p.Y))
                {
                    if (_password.Length > 0) { _password.Length--; GameAudio.PlayCursor(); }
                    return;
                }
                
                // [ OK ] at (104, 130), width 48, height 16
                if (_password.Length == 8)
                {
                    var okRect = new Rectangle(104, 130, 48, 16);
                    if (okRect.Contains(p.X, p.Y))
                    {
                        TrySubmitPassword();
                        return;
                    }
                }
            }

            // Walks every held key but acts only on those newly pressed this frame. A letter maps
            // by its offset from Keys.A, so Keys.C (offset 2) appends 'C'. Input stops at 8
            // characters.
            var keys = Nez.Input.CurrentKeyboardState.GetPressedKeys();
            foreach (var k in keys)
            {
                if (Nez.Input.IsKeyPressed(k))
                {
                    if (k >= Keys.A && k <= Keys.Z && _password.Length < 8)
                    {
                        _password.Append((char)('A' + (k - Keys.A)));
                        GameAudio.PlayCursor();
                    }
                    else if (k == Keys.Back && _password.Length > 0)
                    {
                        _password.Length--;
                    }
                }
            }

            // Enter with fewer than 8 letters reaches TrySubmitPassword and is ignored there.
            if (Nez.Input.IsKeyPressed(Keys.Enter))
            {
                TrySubmitPassword();
            }
        }

        private static void Start(GameRun run)
        {
            GameNavigation.GoToIntro(run);
        }

        /// <summary>
        /// Clears to black, then draws only the current page. The title and start-select branches
        /// return early, and the password page is the fall-through.
        /// </summary>
        public override void Render(Batcher batcher, Camera camera)
        {
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);

            if (_page == Page.Title)
            {
                // Keep the title's own top margin so the screen stays
                // vertically centered.
                int top = _title != null ? (212 - _title.Height) / 2 : 0;
                if (_title != null)
                    batcher.Draw(_title, new Vector2(0, top), Color.White);
                else
                    MsxScreen.Text(batcher, "NO ROM DATA", 84, 100);
                if (RomContent.Flavor == ArtFlavor.Msx1)
                {
                    // MSX1 title: the cursor follows the title's top margin.
                    MsxScreen.Draw(batcher, "title_cursor", 56, top + 136 + _titleOption * 16);
                }
                else
                {
                    MsxScreen.Draw(batcher, "title_cursor",56,  TitleCursorY + _titleOption * 16);
                }
                DrawMessage(batcher, top + 184);
                return;
            }

            if (_page == Page.StartSelect)
            {
                int top = _select != null ? (212 - _select.Height) / 2 : 0;
                if (_select != null)
                    batcher.Draw(_select, new Vector2(0, top), Color.White);
                MsxScreen.Draw(batcher, "arrow", 80, top + 81 + _option * 16);
                DrawMessage(batcher, top + 150);
                return;
            }

            MsxScreen.Text(batcher, "INPUT PASSWORD", 72, 88);
            // Pads to 8 characters and blanks the padding, so "ABC" draws as "ABC" followed by
            // spaces. The eight 7-pixel underlines at 8-pixel steps mark every slot.
            string pass = _password.ToString().PadRight(8, '_');
            MsxScreen.Text(batcher, pass.Replace('_', ' '),  96, 106);
            for (int i = 0; i < 8; i++)
            {
                MsxScreen.Fill(batcher, new Rectangle(96 + i * 8, 114, 7, 1), Color.White);
            }
            if (_password.Length == 8)
            {
                MsxScreen.Text(batcher, "[ OK ]", 104, 130);
            }
            // Drawn slightly inside the click boxes checked in UpdatePassword, which start at (56,
            // 146) and (144, 146).
            MsxScreen.Text(batcher, "[BACK]", 60, 148);
            MsxScreen.Text(batcher, "[DEL]", 148, 148);
            DrawMessage(batcher, 170);
        }

        /// <summary>
        /// Centers using 8 pixels per character. "WRONG PASSWORD" has 14 characters and is drawn at
        /// x = (256 - 112) / 2 = 72.
        /// </summary>
        private void DrawMessage(Batcher batcher, int y)
        {
            if (_message.Length > 0)
                MsxScreen.Text(batcher, _message, (256 - _message.Length * 8) / 2, y);
        }
    }
}
