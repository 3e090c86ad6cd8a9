/*
 * Runs the campaign choice and sends the player on to the right scene. When no Contest content is
 * available, OnInitialize never shows a menu: it picks an Original graphics set and goes straight
 * to the main menu, or to first-run setup if there is none. Otherwise it adds one entity. In stage
 * mode that entity holds the native Contest menu. In card mode it holds the nested Menu, which
 * keeps its selection in a few fields and takes keyboard, gamepad and pointer input in Update.
 * Menu redraws an off-screen 256x212 canvas only when that state changes, and Gum shows the canvas
 * as a sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Core.SaveSystem;

namespace KingsValley.Engine.Scenes;

public sealed class CampaignSelectionScene : SceneBase
{
    private readonly bool _stages;
    private readonly bool _showContestTitle;
    /// <summary>
    /// stages picks the native Contest menu over the campaign cards, and showContestTitle is handed
    /// to that menu.
    /// </summary>
    public CampaignSelectionScene(bool stages = false, bool showContestTitle = true)
    {
        _stages = stages;
        _showContestTitle = showContestTitle;
    }

    protected override void OnInitialize()
    {
        // One extracted cartridge cannot make the other campaign valuable.
        // Never automatically select Contest; require its own visible card.
        if (!RomContent.IsContestAvailable)
        {
            // Only Original sets whose variant is actually present count, so the fallback never
            // selects graphics that cannot load.
            var originalSets = RomContent.Available
                .Where(set => set.CampaignId == "original" && RomContent.IsVariantAvailable(set.Variant))
                .ToArray();
            // The sets are tried in order: the one already active, then the one saved in the
            // profile, then the first that is available.
            var selected = originalSets.FirstOrDefault(set => set.Id == RomContent.Active.Id)
                ?? originalSets.FirstOrDefault(set => set.Id == ProfileSaveService.Load().OriginalGfxRom)
                ?? originalSets.FirstOrDefault();
            // With no usable set at all, the player is sent to extraction setup instead of a menu
            // that could not draw.
            if (selected is null)
            {
                Nez.Core.Scene = new FirstRunScene();
                return;
            }
            GfxVariant.Set(selected.Id);
            Nez.Core.Scene = new MainMenuScene(true);
            return;
        }

        var entity = AddEntity(new Entity("campaign-selection"));
        // Stage mode skips the cards entirely and opens the Contest screens directly.
        if (_stages)
        {
            // The native menu draws the Contest cartridge's own screens, as after the Contest card.
            GfxVariant.Set("msx2-contest");
            entity.AddComponent(new ContestNativeMenu(_showContestTitle));
        }
        else
        {
            entity.AddComponent(new Menu(false));
        }
    }

    private sealed class Menu : RenderableComponent, IUpdatable
    {
        private bool _stages;
        private int _selected;   // campaigns 0/1; stages 0-19
        private bool _back;
        private ApplicationMenuCanvas? _canvas;
        private Gum.GueDeriving.SpriteRuntime? _visual;

        public override void OnAddedToEntity()
        {
            base.OnAddedToEntity();
            _canvas = new ApplicationMenuCanvas();
            _visual = new Gum.GueDeriving.SpriteRuntime(true, true) { Width = 256, Height = 212, WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute, HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute, Texture = _canvas.Texture, TextureWidth = 256, TextureHeight = 212 };
            _visual.AddToRoot();
        }

        public override void OnRemovedFromEntity()
        {
            _visual?.RemoveFromRoot();
            _canvas?.Dispose();
            base.OnRemovedFromEntity();
        }
        private string _renderKey = "";

        /// <summary>
        /// On the campaign cards, the Contest card starts selected when Contest content is the
        /// active set; otherwise the Original card does. A render layer of -200 keeps the menu
        /// behind other renderables.
        /// </summary>
        public Menu(bool stages) { _stages = stages; _selected = stages || !RomContent.IsContest ? 0 : 1; RenderLayer = -200; }
        public override RectangleF Bounds => new(0, 0, 256, 212);

        /// <summary>
        /// This lays stages 1-20 on a 5-column grid of 40x20 cells, with columns 46 px apart and
        /// rows 32 px apart. For example, stage 7 is column 1, row 1, at (62, 84).
        /// </summary>
        private Microsoft.Xna.Framework.Rectangle StageRect(int stage) => new(16 + ((stage - 1) % 5) * 46, 52 + ((stage - 1) / 5) * 32, 40, 20);
        /// <summary>
        /// The two campaign cards are stacked 48 px apart, at y 62 and y 110.
        /// </summary>
        private Microsoft.Xna.Framework.Rectangle ChoiceRect(int i) => new(16, 62 + i * 48, 224, 36);
        private static Microsoft.Xna.Framework.Rectangle BackRect => new(16, 187, 72, 16);

        public void Update()
        {
            // The canvas sprite is hidden while the system menu is open, and input is ignored then
            // so that it goes only to that menu.
            if (_visual is not null) _visual.Visible = !UI.SystemMenu.IsOpen;
            var game = Nez.Core.Instance;
            if ((game is not null && !game.IsActive) || Environment.GetEnvironmentVariable("KINGSVALLEY_IGNORE_INPUT") == "1")
            {
                return;
            }
            if (UI.SystemMenu.IsOpen)
            {
                return;
            }
            var up = Nez.Input.IsKeyPressed(Keys.Up);
            var down = Nez.Input.IsKeyPressed(Keys.Down);
            var left = Nez.Input.IsKeyPressed(Keys.Left);
            var right = Nez.Input.IsKeyPressed(Keys.Right);
            var select = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space);
            var cancel = Nez.Input.IsKeyPressed(Keys.Escape);
            foreach (var pad in Nez.Input.GamePads)
            {
                if (!pad.IsConnected()) continue;
                up |= pad.IsButtonPressed(Buttons.DPadUp); down |= pad.IsButtonPressed(Buttons.DPadDown);
                left |= pad.IsButtonPressed(Buttons.DPadLeft); right |= pad.IsButtonPressed(Buttons.DPadRight);
                select |= pad.IsButtonPressed(Buttons.A);
                cancel |= pad.IsButtonPressed(Buttons.B);
            }
            // Cancel is checked before any movement, so Back takes priority over navigation on the
            // same frame.
            if (cancel) { Back(); return; }
            if (_stages)
            {
                // While BACK is focused, only Up leaves it, landing on stage 16 (index 15) in the
                // bottom row.
                if (_back && up) { _back = false; _selected = 15; }
                else if (!_back) {
                if (up) _selected = Math.Max(0, _selected - 5);
                // Down from the bottom row (indexes 15-19) moves focus to BACK, and from other
                // rows it moves one row down. Left and Right step through the linear index, so
                // they wrap across rows, clamped to 0-19.
                if (down) { if (_selected >= 15) _back = true; else _selected += 5; }
                if (left) _selected = Math.Max(0, _selected - 1);
                if (right) _selected = Math.Min(19, _selected + 1); }
            }
            else if (up | down) _selected = 1 - _selected;

            var p = UnifiedPointer.Position;
            var click = UnifiedPointer.IsJustPressed;
            // Pointer hover only moves the highlight, while a press on an item is turned into a
            // select. Hovering over empty space leaves the current focus unchanged.
            if (UnifiedPointer.HasMoved || click)
            {
                if (BackRect.Contains(p))
                {
                    _back = true;
                    if (click) { Back(); return; }
                }
                else for (var i = 0; i < (_stages ? 20 : 2); i++)
                {
                    var hit = (_stages ? StageRect(i + 1) : ChoiceRect(i));
                    if (hit.Contains(p)) { _back = false; _selected = i; if (click) { select = true; } break; }
                }
            }
            if (!select) return;
            // Selecting while BACK is focused acts exactly like cancel.
            if (_back) { Back(); return; }
            if (_stages)
            {
                // Stage index 0-19 becomes stage number 1-20, and the run is seeded with the saved
                // Contest hi-score.
                Navigation.GameNavigation.GoToGame(RomContent.NewRun(ProfileSaveService.Load().ProgressFor("contest").HiScore, _selected + 1));
                return;
            }
            var campaign = _selected == 0 ? "original" : "contest";
            // The card's campaign is checked again at selection time, and only sets whose variant
            // is present are kept.
            var available = RomContent.Available.Where(s => s.CampaignId == campaign && RomContent.IsVariantAvailable(s.Variant)).ToArray();
            if (available.Length == 0)
            {
                Nez.Core.Scene = new FirstRunScene($"Extract a cartridge for this campaign first. Use BROWSE, then EXTRACT SELECTED.");
                return;
            }
            // The preferred set is the profile's saved Original ROM or the MSX2 Contest set, and
            // the first available set is used if that one is missing.
            var preferred = campaign == "original" ? ProfileSaveService.Load().OriginalGfxRom : "msx2-contest";
            var chosen = available.FirstOrDefault(s => s.Id == preferred) ?? available[0];
            GfxVariant.Set(chosen.Id);
            // A campaign card is application navigation. Do not start scene/music/
            // HUD/gameplay components from Nez component update iteration.
            if (campaign == "contest")
            {
                // Picking Contest rebuilds this scene in stage mode, which opens the native
                // Contest menu with its title screen.
                Nez.Core.Scene = new CampaignSelectionScene(true, true);
                return;
            }
            Nez.Core.Scene = new MainMenuScene(true);
        }

        private void Back()
        {
            // Inside stage mode, Back returns to the cards with the Contest card selected and does
            // not leave the scene.
            if (_stages) { _stages = false; _selected = 1; _back = false; return; }
            // Leaving the cards switches to the first Original set found and goes to the main
            // menu, or to first-run setup if none exists.
            var original = RomContent.Available.FirstOrDefault(s => s.CampaignId == "original");
            if (original is not null) { GfxVariant.Set(original.Id); Navigation.GameNavigation.GoTo(Navigation.GameSceneId.MainMenu); }
            else Nez.Core.Scene = new FirstRunScene();
        }
        /// <summary>
        /// Box fills the rectangle, then draws a one-pixel border on each edge. The border is gold
        /// when the box is selected, blue when it is enabled and dim gray when it is disabled.
        /// </summary>
        private void Box(Microsoft.Xna.Framework.Rectangle r, bool selected, bool enabled = true)
        {
            _canvas!.Fill(r, selected ? new(40, 75, 140) : new(12, 24, 72));
            var c = selected ? Color.Gold : enabled ? new(90, 120, 180) : Color.DimGray;
            _canvas.Fill(new(r.X, r.Y, r.Width, 1), c); _canvas.Fill(new(r.X, r.Bottom - 1, r.Width, 1), c);
            _canvas.Fill(new(r.X, r.Y, 1, r.Height), c); _canvas.Fill(new(r.Right - 1, r.Y, 1, r.Height), c);
        }
        public override void Render(Batcher b, Camera camera)
        {
            // The key holds every value the drawing reads from Menu and RomContent, so the canvas
            // is rebuilt and committed only when one of them changes.
            var key = $"{_stages}/{_selected}/{_back}/{RomContent.IsContestAvailable}/{RomContent.IsMsx1Available}/{RomContent.IsMsx2Available}";
            if (_renderKey == key) return; _renderKey = key;
            _canvas!.Clear(new(0, 0, 40));
            string title = _stages ? "CONTEST STAGES" : "SELECT CAMPAIGN";
            // Title text at scale 2 is taken as 12 px per character for centering. For example,
            // SELECT CAMPAIGN has 15 characters, which is 180 px, so it starts at x 38.
            _canvas.Text(title, (256 - title.Length * 12) / 2, 12, Color.Gold, 2);
            _canvas.Mini(_stages ? "FOUR GROUPS. FIVE CHALLENGES EACH." : "CHOOSE WHICH CARTRIDGE'S STAGES TO PLAY.", 24, 32, Color.White);
            Box(BackRect, _back); _canvas.Mini("BACK", 40, 193, Color.White);
            _canvas.Mini("ARROWS SELECT  ENTER PLAY", 112, 193, Color.LightBlue);
            if (_stages)
            {
                var completed = ProfileSaveService.Load().ProgressFor("contest").CompletedLevels;
                // Each group label sits 8 px above its row of five stage cells.
                for (var g = 0; g < 4; g++) _canvas.Mini($"GROUP {g + 1}", 16, 44 + g * 32, Color.LightBlue);
                for (var stage = 1; stage <= 20; stage++)
                {
                    var cell = StageRect(stage);
                    Box(cell, !_back && _selected == stage - 1);
                    var label = stage.ToString("00");
                    _canvas.Text(label, cell.X + 14, cell.Y + 4, Color.White, 1);
                    if (completed.Contains(stage)) _canvas.Mini("DONE", cell.X + 12, cell.Bottom - 6, Color.LimeGreen);
                }
            }
            else
            {
                for (var i = 0; i < 2; i++)
                {
                    // The Original card is enabled if either the MSX1 or the MSX2 graphics are
                    // present.
                    var enabled = i == 0 ? RomContent.IsMsx1Available || RomContent.IsMsx2Available : RomContent.IsContestAvailable;
                    var r = ChoiceRect(i); Box(r, !_back && _selected == i, enabled);
                    _canvas.Text(i == 0 ? "ORIGINAL" : "CONTEST", r.X + 12, r.Y + 5, enabled ? Color.White : Color.Gray, 2);
                    _canvas.Mini((i == 0 ? "60 ORIGINAL STAGES" : "20 CONTEST CHALLENGES") + (enabled ? "  READY" : "  EXTRACT ROM FIRST"), r.X + 12, r.Y + 23, Color.LightBlue);
                }
            }
            // Commit pushes the finished drawing to the texture that the Gum sprite shows.
            _canvas.Commit();
        }
    }
}
