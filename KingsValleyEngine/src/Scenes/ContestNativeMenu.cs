/*
 * Shows the Contest cartridge's own menu screens as full-screen textures, one at a time. A small
 * page state machine drives it: an optional timed title, then group, entry and pyramid theme
 * pages. Update reads keyboard, gamepad and pointer input into that state, and Refresh swaps the
 * texture whenever the derived screen name changes. Confirming on the theme page starts a Contest
 * run, and cancelling on the group page returns to the campaign selection scene.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using KingsValley.Core.SaveSystem;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Native Contest menu renderer. Each page is a screen extracted from the
/// Contest cartridge; selection state only picks which screen is shown.
/// </summary>
internal sealed class ContestNativeMenu : Component, IUpdatable
{
    private readonly bool _showTitle;
    private int _page;
    private int _group;
    private int _entry;
    private float _titleTime;
    private Texture2D? _texture;
    private Gum.GueDeriving.SpriteRuntime? _visual;
    private int _theme = 1;
    private string _screen = "";
    public ContestNativeMenu(bool showTitle = true) { _showTitle = showTitle; }

    public override void OnAddedToEntity()
    {
        base.OnAddedToEntity();
        _visual = new Gum.GueDeriving.SpriteRuntime(true, true) { Width = 256f, Height = 212f, WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute, HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute, TextureWidth = 256, TextureHeight = 212 };
        // The KINGSVALLEY_CONTEST_MENU environment variable can force a starting page and skip the
        // title. Page -1 is the title and is used only when showTitle is set.
        _page = Environment.GetEnvironmentVariable("KINGSVALLEY_CONTEST_MENU") switch
        {
            "publication" => 0,
            "author" => 1,
            "theme" => 2,
            _ when _showTitle => -1,
            _ => 0
        };
        _visual.AddToRoot();
        Refresh();
    }

    public override void OnRemovedFromEntity()
    {
        _visual?.RemoveFromRoot();
        _texture?.Dispose();
        base.OnRemovedFromEntity();
    }

    private void Refresh()
    {
        // The screen name is derived entirely from the page and its selection, for example
        // contest_author_2_3 or contest_theme_4.
        var name = _page < 0 ? "title" : _page == 0 ? $"contest_publication_{_group}" : _page == 1 ? $"contest_author_{_group}_{_entry}" : $"contest_theme_{_theme}";
        if (_screen == name) return;
        // The new texture is loaded and assigned before the old one is disposed, so the sprite
        // never points at a disposed texture. A missing screen is fatal and will not be skipped.
        var next = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath(name));
        if (next is null) throw new InvalidDataException($"Missing native Contest menu: {name}. Re-extract the Contest cartridge.");
        _visual!.Texture = next;
        _texture?.Dispose();
        _texture = next;
        _screen = name;
        Console.WriteLine($"[ContestMenu] {name}");
    }
    public void Update()
    {
        if (_visual is not null) _visual.Visible = !UI.SystemMenu.IsOpen;
        var game = Nez.Core.Instance;
        if ((game is not null && !game.IsActive) || UI.SystemMenu.IsOpen || Environment.GetEnvironmentVariable("KINGSVALLEY_IGNORE_INPUT") == "1") return;
        var up = Nez.Input.IsKeyPressed(Keys.Up); var down = Nez.Input.IsKeyPressed(Keys.Down); var left = Nez.Input.IsKeyPressed(Keys.Left); var right = Nez.Input.IsKeyPressed(Keys.Right);
        var select = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space); var cancel = Nez.Input.IsKeyPressed(Keys.Escape);
        foreach (var pad in Nez.Input.GamePads)
            if (pad.IsConnected())
            { up |= pad.IsButtonPressed(Buttons.DPadUp); down |= pad.IsButtonPressed(Buttons.DPadDown); left |= pad.IsButtonPressed(Buttons.DPadLeft); right |= pad.IsButtonPressed(Buttons.DPadRight); select |= pad.IsButtonPressed(Buttons.A); cancel |= pad.IsButtonPressed(Buttons.B); }
        if (_page < 0)
        {
            _titleTime += Time.DeltaTime;
            // 64 jiffies is 1.0666667s.
            if (select || UnifiedPointer.IsJustPressed || _titleTime >= 64f / 60f) _page = 0;
            Refresh(); return;
        }
        // Cancel steps back one page, and from the group page it leaves for the campaign cards.
        if (cancel) { if (_page == 0) Nez.Core.Scene = new CampaignSelectionScene(false, true); else { _page--; Refresh(); } return; }
        // Right/Down give +1 and Left/Up give -1, and the value wraps, with groups modulo 4 and
        // entries modulo 5. The theme runs in the opposite direction over 1-6. For example, theme
        // 1 with Right becomes ((0-1+6)%6)+1 = 6.
        var direction = (right | down ? 1 : 0) - (left | up ? 1 : 0); if (_page == 0) _group = (_group + direction + 4) % 4; else if (_page == 1) _entry = (_entry + direction + 5) % 5; else _theme = ((_theme - 1 - direction + 6) % 6) + 1;
        if (_page < 2 && (UnifiedPointer.HasMoved || UnifiedPointer.IsJustPressed))
        {
            var p = UnifiedPointer.Position;
            // These are the hit rows for the pointer: 4 group rows from y 24 spaced 40 px apart,
            // or 5 entry rows from y 32 spaced 32 px apart, each 216x32 at x 24.
            var top = _page == 0 ? 24 : 32; var step = _page == 0 ? 40 : 32; var count = _page == 0 ? 4 : 5;
            for (var i = 0; i < count; i++) { var r = new Microsoft.Xna.Framework.Rectangle(24, top + i * step, 216, 32); if (r.Contains(p)) { if (_page == 0) _group = i; else _entry = i; select |= UnifiedPointer.IsJustPressed; break; } }
        }
        else if (_page == 2 && UnifiedPointer.IsJustPressed)
        {
            var p = UnifiedPointer.Position;
            var back = new Microsoft.Xna.Framework.Rectangle(56, 48, 144, 24); var pyramid = new Microsoft.Xna.Framework.Rectangle(80, 80, 96, 48);
            // On the theme page, a press in the upper rectangle counts as select, and a press on
            // the pyramid area cycles the theme forward, with 6 wrapping to 1.
            if (back.Contains(p)) select = true; else if (pyramid.Contains(p)) _theme = (_theme % 6) + 1;
        }
        if (select)
        {
            // The stage number is group*5 + entry + 1. For example, group 2 and entry 3 give stage
            // 14, and the chosen theme goes in as ContestPyramid.
            if (_page < 2) _page++; else { Navigation.GameNavigation.GoToGame(RomContent.NewRun(ProfileSaveService.Load().ProgressFor("contest").HiScore, (_group * 5) + _entry + 1, 0, false, false) with { ContestPyramid = _theme }); return; }
        }
        Refresh();
    }
}
