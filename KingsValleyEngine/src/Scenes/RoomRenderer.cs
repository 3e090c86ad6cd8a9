/*
 * Draws one frame of the 256x212 play screen from a stage session. The room backdrop comes first,
 * then MSX1 terrain repaints, the dig crumble, door, coffins, items, soul stones, enemies,
 * projectiles, player and target marker. After that come the HUD stripe, the closing curtain, the
 * stage-clear text, the banner and the exit-door flash. Every value is pulled through the
 * constructor's delegates at draw time, so the only state kept between frames is the cached
 * contest clear texture. Draw order decides what covers what, and sprites are looked up by names
 * built from pose, frame and pyramid numbers.
 */
using System;
using System.Linq;
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;

using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;

namespace KingsValley.Engine.Scenes;

public sealed class RoomRenderer : RenderableComponent
{
    /// <summary>
    /// Coffins and the player are drawn 8 pixels above their logical Y, and a right-facing player
    /// is drawn 2 pixels further right.
    /// </summary>
    private const int CoffinRise = 8, PlayerSpriteRise = 8, PlayerFacingShift = 2;
    /// <summary>
    /// Loaded the first time the contest clear page is drawn, then reused until the component is
    /// removed from its entity.
    /// </summary>
    private Texture2D _contestClear;
    public override void OnRemovedFromEntity()
    {
        _contestClear?.Dispose();
        base.OnRemovedFromEntity();
    }

    /// <summary>
    /// Each delegate is called during Render, so changes in the session or run show up on the next
    /// frame; a null session draws only the black canvas, HUD, banner and flash.
    /// </summary>
    private readonly Func<StageSession?> _session;
    private readonly Func<GameRun> _run;
    // Lazily assembled — atlas not ready at construction time.
    private readonly Func<StageSession, Texture2D?> _assembled;
    private readonly Func<string> _banner;
    private readonly Func<Point?>? _targetMarker;
    private readonly Func<int>? _doorFlash;

    public RoomRenderer(Func<StageSession?> session, Func<GameRun> run, Func<StageSession, Texture2D?> assembled, Func<string> banner, Func<Point?>? targetMarker = null, Func<int>? doorFlash = null)
    {
        _session = session; _run = run; _assembled = assembled; _banner = banner; _targetMarker = targetMarker; _doorFlash = doorFlash;
    }

    /// <summary>
    /// Covers the 256x192 room plus the 20-pixel HUD stripe starting at y=192.
    /// </summary>
    public override RectangleF Bounds => new(0, 0, 256, 212);

    public override void OnAddedToEntity()
    {
        base.OnAddedToEntity();
        // Draw over the backdrop/background the scene adds to its own layers.
        RenderLayer = 100;
    }

    public override void Render(Batcher batcher, Camera camera)
    {
        var s = _session();

        // Contest shows its whole completion page plus the HUD.
        if (RomContent.IsContest && s is not null && s.Exit == ExitPhase.ClearScreen)
        {
            // The page fills 0..192 and the HUD fills the stripe below; returning here skips the
            // room, curtain, banner and door flash.
            DrawClearScreen(batcher, s);
            DrawHud(batcher, _run(), s);

            return;
        }

        // 256x192 room plus the 256x20 stripe below = 256x212, exactly the canvas.
        MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black); // narrow-canvas margins
        if (s is not null) DrawRoom(batcher, s);

        // Outside the contest, once the session reaches the clear screen the HUD is left off and
        // the clear text is written over the room after the curtain.
        bool published = s is not null && s.Exit == ExitPhase.ClearScreen;
        if (!published || RomContent.IsContest)
        {
            DrawHud(batcher, _run(), s);
        }

        // The curtain is drawn before the clear text so the text stays on top of the black bands.
        if (s is not null && s.CurtainBands > 0 && s.Exit is ExitPhase.Curtain or ExitPhase.ClearScreen)
        {
            DrawCurtain(batcher, s.CurtainBands);
        }

        if (published) DrawClearScreen(batcher, s!);

        string banner = _banner();
        if (!string.IsNullOrEmpty(banner))
        {
            // An opaque bar so the title reads against the room backgrounds.
            MsxScreen.Fill(batcher, new Rectangle(0, 88, 256, 16), Color.Black);
            // Centres 8-pixel glyphs: a 10-character banner gives (256 - 80) / 2 = 88.
            MsxScreen.Text(batcher, banner, (256 - banner.Length * 8) / 2f, 92);
        }

        // Exit-door activation flash (white, decays to nothing). Drawn last = on top of everything.
        int flash = _doorFlash?.Invoke() ?? 0;
        if (flash > 0)
        {
            // Opacity is flash/5 capped at 0.85: a flash of 2 gives 0.4, and 5 or more gives 0.85;
            // multiplying White scales alpha along with colour.
            float a = MathF.Min(0.85f, flash / 5f);
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.White * a);
        }
    }

    private void DrawRoom(Batcher batcher, StageSession s)
    {
        // def.Room gives the room's layout as designed, which is compared with the live map below.
        var def = s.Definition; int pyr = def.Pyramid; var room = def.Room(s.CurrentRoom);
        // When no backdrop is returned yet, everything is drawn over the black fill.
        var backdrop = _assembled?.Invoke(s);
        if (backdrop is not null) batcher.Draw(backdrop, Vector2.Zero, Color.White);

        // MSX1 repaints 8x8 soft and wall cells that were refilled or that sit under the door or a coffin.
        if (RomContent.Flavor == ArtFlavor.Msx1)
            for (int row = 0; row < 24; row++)
                for (int col = 0; col < 32; col++)
                {
                    // 32 columns by 24 rows of 8-pixel cells cover the 256x192 room.
                    int x = col * 8, y = row * 8; var t = s.Map.GetTerrain(col, row);
                    // A cell counts as refilled when the layout has it as something other than
                    // soft but the live map now has it as soft.
                    bool refilled = room.Cells[(row * 32) + col] != TerrainKind.Soft && t is TerrainKind.Soft;
                    var drawPoint = def.ExitDoor.Position;
                    // A coffin's area spans 16 pixels across and Y-8 to Y+16 down; a coffin at
                    // (40,100) covers cells with x 40 or 48 and y 96, 104 or 112.
                    bool coffinFrame = s.Coffins.Any(c => c.Position.Room == s.CurrentRoom &&
                        c.Kind is EnemyKind.Mummy or EnemyKind.GoldMummy && x >= c.Position.X && x < c.Position.X + 16 &&
                        y >= c.Position.Y - CoffinRise && y < c.Position.Y + 16);
                    // && binds tighter than ||, so this is the door's 32x32 area in its own room
                    // or a coffin area, and both count only when the backdrop is not opaque.
                    bool upperColumn = !RomContent.Msx1OpaqueBackdrop && (s.CurrentRoom == drawPoint.Room &&
                        x >= drawPoint.X && x < drawPoint.X + 32 && y >= drawPoint.Y && y < drawPoint.Y + 32 || coffinFrame);
                    // The pattern reads as t being Soft or Wall; a soft cell in pyramid 2 draws
                    // "soft_p2_0".
                    if ((refilled || upperColumn) && t is TerrainKind.Soft or TerrainKind.Wall)
                        MsxScreen.Draw(batcher,
                            $"{(t is TerrainKind.Soft ? "soft" : "wall")}_p{pyr}_0", x, y);
                }

        // From here each draw lands on top of the previous ones, so the player and target marker
        // cover enemies and items.
        DrawCrumble(batcher, s.Crumble, pyr);
        DrawDoor(batcher, s, pyr);
        foreach (var c in s.Coffins)
        {
            if (c.Position.Room != s.CurrentRoom || c.Kind is not (EnemyKind.Mummy or EnemyKind.GoldMummy)) continue;
            // A closed coffin is skipped only on MSX1 with an opaque backdrop; ajar or open
            // coffins are always drawn.
            if (c.Look != CoffinLook.Closed || !RomContent.Msx1OpaqueBackdrop || RomContent.Flavor != ArtFlavor.Msx1)
                MsxScreen.Draw(batcher, CoffinSprite(c.Look, pyr),
                    c.Position.X, c.Position.Y - CoffinRise);
        }

        foreach (var it in s.Items)
        {
            if (it.Room != s.CurrentRoom) continue;
            MsxScreen.Draw(batcher, ItemSprite(it.Kind), it.X, it.Y);
        }
        foreach (var stone in s.SoulStones)
        {
            if (stone.Room != s.CurrentRoom) continue;
            MsxScreen.Draw(batcher, $"soulstone_p{pyr}", stone.X, stone.Y);
        }
        foreach (var e in s.Enemies)
        {
            if (e.Room != s.CurrentRoom) continue;
            DrawEnemy(batcher, e, pyr, s.TickCount);
        }
        // A thrown knife/boomerang cycles through three frames, two sprite numbers apart.
        foreach (var p in s.Projectiles)
        {
            if (p.Room != s.CurrentRoom) continue;
            // Boomerangs use frames 10, 12 and 14 and knives use 4, 6 and 8; a boomerang with Anim
            // 4 gives 10 + 1*2 = "proj_12".
            int frame = p.Kind is ItemKind.Boomerang ? 10 : 4;
            MsxScreen.Draw(batcher, $"proj_{frame + (p.Anim % 3) * 2:00}", p.X, p.Y);
        }
        DrawPlayer(batcher, s);
        if (_targetMarker?.Invoke() is { } marker)
        {
            DrawTargetMarker(batcher, marker, s.TickCount);
        }
    }

    // Pulsing gold frame around the targeted 8x8 cell.
    private static void DrawTargetMarker(Batcher batcher, Point target, int tick)
    {
        // Snaps the point to its 8-pixel cell: (13,21) gives (8,16).
        int x = target.X / 8 * 8, y = target.Y / 8 * 8;
        // Alpha swings between 0.15 and 0.85, one cycle about every 25 ticks.
        float pulse = 0.5f + 0.35f * MathF.Sin(tick * 0.25f);
        Color c = Color.Gold * pulse;
        MsxScreen.Fill(batcher, new Rectangle(x, y, 8, 1), c);
        MsxScreen.Fill(batcher, new Rectangle(x, y + 8 - 1, 8, 1), c);
        MsxScreen.Fill(batcher, new Rectangle(x, y, 1, 8), c);
        MsxScreen.Fill(batcher, new Rectangle(x + 8 - 1, y, 1, 8), c);
    }

    private static void DrawCrumble(Batcher batcher, DigCrumble? crumble, int pyramid)
    {
        // Nothing is drawn with no crumble or a negative stage.
        if (crumble is not { } c || c.Stage < 0) return;
        // The base row is 6 for floor digs, 18 for right-facing digs and 12 otherwise, plus 2 per
        // stage: a right-facing dig at stage 1 draws rows 20 and 21.
        int row =
            (c.Floor ? 6 :
             c.FacingRight ? 18 : 12)
            + c.Stage * 2;
        MsxScreen.Draw(batcher, $"crumble_{row}_p{pyramid}", c.X, c.Y);
        // Floor digs place the second half 8 pixels to the right; other digs place it 8 pixels
        // below.
        MsxScreen.Draw(batcher, $"crumble_{row + 1}_p{pyramid}", c.Floor ? c.X + 8 : c.X, c.Floor ? c.Y : c.Y + 8);
    }

    // Bits 0-1 of a stud entry are the 8-pixel column; bits 2-3 are the row in the 32-pixel door.
    private static void DrawDoor(Batcher batcher, StageSession s, int pyramid)
    {
        var door = s.Definition.ExitDoor.Position; if (door.Room != s.CurrentRoom) return;
        // The stud layout is picked by the stage's soul stone total, and the studs drawn are
        // DoorStuds capped at the layout's length.
        var layout = DoorStudLayouts.For(s.SoulStoneTotal);
        if (RomContent.Flavor == ArtFlavor.Msx1)
        {
            // With an opaque MSX1 backdrop, door frame 0 and all studs are left off and only later
            // door frames are drawn.
            if (s.DoorFrame > 0 || !RomContent.Msx1OpaqueBackdrop)
                MsxScreen.Draw(batcher, $"door_f{s.DoorFrame}_p{pyramid}", door.X, door.Y);
            if (!RomContent.Msx1OpaqueBackdrop)
                for (int i = 0; i < s.DoorStuds && i < layout.Length; i++)
                {
                    int v = layout[i];
                    // For v = 6 (binary 0110) the stud lands at column 2 and row 1, i.e. 16 pixels
                    // right and 8 pixels down from the door corner.
                    MsxScreen.Draw(batcher, $"door_stud_p{pyramid}", door.X + ((v & 3) * 8), door.Y + (((v >> 2) & 3) * 8));
                }
            return;
        }
        MsxScreen.Draw(batcher, $"door_f{s.DoorFrame}_p{pyramid}", door.X, door.Y);
        for (int i = 0; i < s.DoorStuds && i < layout.Length; i++)
        {
            int v = layout[i];
            MsxScreen.Draw(batcher, $"door_stud_p{pyramid}", door.X + ((v & 3) * 8), door.Y + (((v >> 2) & 3) * 8));
        }
    }

    private static void DrawEnemy(Batcher batcher, Enemy e, int pyramid, int tick)
    {
        // Movable blocks use terrain art rather than enemy frames.
        if (e.Kind == EnemyKind.MovableBlock)
        {
            if (RomContent.Flavor == ArtFlavor.Msx1)
            {
                MsxScreen.Draw(batcher, $"movable_block_p{pyramid}", e.X, e.Y);

                return;
            }
            // Other flavors build the block from four soft-brick cells.
            for (int cell = 0; cell < 4; cell++)
                MsxScreen.Draw(batcher, $"soft_p{pyramid}_{cell}", e.X + cell % 2 * 8, e.Y + cell / 2 * 8);

            return;
        }
        int frame = EnemyFrames.For(e, tick); if (frame == -1) return; // inactive cycle slot
        // The colour type depends on whether the art is MSX1; the sprite name ends with the
        // two-digit frame.
        MsxScreen.Draw(batcher, $"enemy_t{EnemyFrames.ColorType(e, RomContent.Flavor == ArtFlavor.Msx1)}_{frame:00}", e.X, e.Y);
    }

    private static void DrawPlayer(Batcher batcher, StageSession s)
    {
        var p = s.Player;
        // On the clear screen the player is shown standing, using the sprite set for the held item
        // and a standing pose for the current facing.
        if (s.Exit == ExitPhase.ClearScreen)
        {
            MsxScreen.Draw(batcher, $"vick_s{(int)p.Holding}_{PlayerPoses.Stand(p.Facing):00}",
                p.X + ((RomContent.Flavor == ArtFlavor.Msx1 && p.Facing == Facing.Right) ? PlayerFacingShift : 0), p.Y - PlayerSpriteRise);
            return;
        }
        int type = (int)p.PoseSet;
        string file = p.PoseSet switch
        {
            PlayerPoseSet.Door => $"vick_x_{p.Pose:00}",
            PlayerPoseSet.Death => $"vick_d_{p.Pose:00}",
            _ => $"vick_s{type}_{p.Pose:00}"
        };
        // Climbing poses get no facing shift, whichever way the player faces.
        int mirror = p.Facing == Facing.Right && p.State != PlayerState.Climbing ? PlayerFacingShift : 0;
        // The MSX1 death strip is not shifted for facing.
        if (RomContent.Flavor == ArtFlavor.Msx1 && p.PoseSet == PlayerPoseSet.Death) mirror = 0;
        MsxScreen.Draw(batcher, file, p.X + mirror, p.Y - PlayerSpriteRise);
    }

    private static string CoffinSprite(CoffinLook look, int pyramid) => look switch
    {
        CoffinLook.Ajar => $"coffin_ajar_p{pyramid}",
        CoffinLook.Open => $"coffin_open_p{pyramid}",
        _ => $"coffin_p{pyramid}",
    };

    /// <summary>
    /// Kinds without a listed sprite get an empty name.
    /// </summary>
    private static string ItemSprite(ItemKind k) => k switch
    {
        ItemKind.Knife => "knife",
        ItemKind.Boomerang => "boomerang",
        ItemKind.Shovel => "shovel",
        ItemKind.Pickaxe => "pickaxe",
        ItemKind.Hammer => "hammer",
        ItemKind.Drill => "drill",
        _ => string.Empty,
    };

    private static void DrawHud(Batcher batcher, GameRun run, StageSession? s)
    {
        // Uses the prebuilt strip when it exists; otherwise it fills a plain panel and prints the
        // four labels itself.
        if (MsxScreen.Get("hud_strip") is not null) MsxScreen.Draw(batcher, "hud_strip", 0, 192);
        else
        {
            MsxScreen.Fill(batcher, new Rectangle(0, 192, 256, 20), new Color(16, 16, 40));
            MsxScreen.Text(batcher, "HI-SCORE", 16, 193); MsxScreen.Text(batcher, "SCORE", 88, 193);
            MsxScreen.Text(batcher, "STAGE", 168, 193); MsxScreen.Text(batcher, "REST", 224, 193);
        }
        // Contest draws two six-digit glyph fields and no stage or rest numbers.
        int score = run.Score + (s?.Score ?? 0);
        // The score shown adds the session's score so far to the run's banked score.
        if (RomContent.IsContest)
        {
            DrawContestScore(System.Math.Max(run.HiScore, score), 80); // High score.
            DrawContestScore(score, 192);                              // The right field is the running player score.
            return;
        }
        // The high score is the larger of the stored high score and the live score, so it climbs
        // during a record run.
        MsxScreen.Number(batcher, System.Math.Max(run.HiScore, score), 6, 24, 202);
        MsxScreen.Number(batcher, score, 6, 88, 202);
        MsxScreen.Number(batcher, run.Stage, 2, 176, 202);
        // Rest is clamped so a negative count shows as 0.
        MsxScreen.Number(batcher, System.Math.Max(0, run.Rest), 2, 224, 202);

        void DrawContestScore(int value, int x)
        {
            // 42 becomes "000042"; 1234567 keeps seven digits here and becomes "234567" on the
            // next line.
            string digits = System.Math.Max(0, value).ToString().PadLeft(6, '0');
            digits = digits[^6..]; // Overflow displays the low digits.
            for (int i = 0; i < 6; i++)
                MsxScreen.Draw(batcher, $"hud_digit_{digits[i]}", x + i * 8, 198);
        }
    }

    // Black bands close in from the top and bottom of the room, 8 pixels per band.
    private static void DrawCurtain(Batcher batcher, int bands)
    {
        // Three bands make 24-pixel bars; the bottom bar ends at y=192, so the HUD stripe stays
        // visible.
        int height = bands * 8;
        MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, height), Color.Black);
        MsxScreen.Fill(batcher, new Rectangle(0, 192 - height, 256, height), Color.Black);
    }

    private void DrawClearScreen(Batcher batcher, StageSession s)
    {
        if (RomContent.IsContest)
        {
            // Contest's completion page ships whole.
            _contestClear ??= ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, RomContent.ScreenPath("contest_clear"));
            // A failed load leaves the field null, so each later frame tries the load again before
            // throwing.
            if (_contestClear is null) throw new InvalidOperationException("Missing native Contest completion screen. Re-extract the Contest cartridge.");
            // Only the top 256x192 of the texture is drawn, leaving the stripe below for the HUD.
            batcher.Draw(_contestClear, Vector2.Zero, new Rectangle(0, 0, 256, 192), Color.White);
            return;
        }

        // The cleared run is computed fresh on each frame for display and is not stored here.
        GameRun result = _run().StageCleared();

        MsxScreen.Text(batcher, "NICE !", 104, 32);
        MsxScreen.Text(batcher, "LETS GO NEXT STAGE", 56, 48);
        MsxScreen.Text(batcher, "SPECIAL BONUS", 72, 80);
        MsxScreen.Text(batcher, "REST", 96, 104);
        MsxScreen.Number(batcher, result.Rest, 2, 136, 104);

        // The password, of the next stage with the Rest shown, is hidden only at the Tail step.
        if (s.ClearStep != ExitClearStep.Tail)
        {
            // Shown at every clear step except Tail.
            MsxScreen.Text(batcher, "PASS WORD", 88, 144);
            MsxScreen.Text(batcher, result.Password, 92, 160);
        }
    }
}
