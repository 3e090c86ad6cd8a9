/*
 * Provides small MSX-screen drawing helpers. A 256×212 software canvas is filled pixel by pixel
 * with rectangles and two bitmap fonts, then uploaded to a texture. A camera component zooms to
 * the design viewport scale and applies itself again whenever the viewport's pixel size changes.
 * Two small lookups pick intro door sprites by recorded pose and decide which object names get a
 * black backdrop.
 */
using KingsValley.Core.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using System.Runtime.InteropServices;

namespace KingsValley.Engine.Graphics;

/// <summary>
/// Clear, Fill, Text and Mini only write the managed array. Nothing appears on the texture until
/// Commit copies the whole array in one SetData call, so Commit must follow a batch of drawing.
/// </summary>
internal sealed class ApplicationMenuCanvas : IDisposable
{
    public Texture2D Texture { get; } = new(Nez.Core.GraphicsDevice, 256, 212);
    /// <summary>
    /// Row-major with index y * 256 + x, matching the texture's 256×212 size so SetData can copy it
    /// directly.
    /// </summary>
    private readonly Color[] _pixels = new Color[256 * 212];

    public void Clear(Color color)
    {
        Array.Fill(_pixels, color);
    }

    public void Fill(Rectangle rect, Color color)
    {
        // Clips the rectangle to the canvas, so glyph pixels that fall partly or fully offscreen
        // are dropped rather than indexing out of range. An empty or negative-size rectangle draws
        // nothing.
        for (var py = Math.Max(0, rect.Y); py < Math.Min(212, rect.Bottom); py++)
        {
            for (var px = Math.Max(0, rect.X); px < Math.Min(256, rect.Right); px++)
            {
                _pixels[(py * 256) + px] = color;
            }
        }
    }

    public void Text(string text, int x, int y, Color color, int scale = 1, int advance = 6, bool bold = false)
    {
        var upper = text.ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var glyph = MsxScreen.GetFallbackGlyph(upper[i]);
            if (glyph != null)
            {
                for (var row = 0; row < 7; row++)
                {
                    var bits = glyph[row];
                    for (var column = 0; column < 5; column++)
                    {
                        // Each row uses its low five bits, with the highest of them as the
                        // leftmost column; for example, bits 0b10001 light columns 0 and 4. Each
                        // lit bit becomes a scale×scale block, one pixel wider when bold.
                        if ((bits & (1 << (5 - 1 - column))) != 0)
                        {
                            Fill(new Rectangle(x + (column * scale), y + (row * scale), scale + (bold ? 1 : 0), scale), color);
                        }
                    }
                }
            }

            // The advance is applied even when no glyph exists, so unknown characters leave a
            // blank gap. With advance 6 and scale 2, each character moves 12 pixels.
            x += advance * scale;
        }
    }

    public void Mini(string text, int x, int y, Color color)
    {
        var upper = text.ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var glyph = MsxScreen.GetMiniGlyph(upper[i]);
            for (var row = 0; row < 5; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    // The glyph packs 5 rows of 3 bits into 15 bits, with row 0 column 0 at bit 14
                    // and each later row three bits lower. For example, row 1 column 2 tests bit
                    // 15 - 1 - 3 - 2 = 9.
                    if ((glyph & (1 << ((5 * 3) - 1 - (row * 3) - column))) != 0)
                    {
                        Fill(new Rectangle(x + column, y + row, 1, 1), color);
                    }
                }
            }

            // A fixed 4-pixel advance: 3 glyph columns plus a 1-pixel gap.
            x += 4;
        }
    }

    public void Commit() => Texture.SetData(_pixels);
    public void Dispose() => Texture.Dispose();
}

public class DesignViewportCamera : Component, IUpdatable
{
    private Point _lastPixelSize;
    private bool _applied;

    public override void OnAddedToEntity()
    {
        base.OnAddedToEntity();
        Apply();
    }

    public void Apply()
    {
        var scene = Entity?.Scene;
        if (scene?.Camera == null)
        {
            // Returns without setting _applied, so Update keeps retrying every frame until the
            // entity sits in a scene that has a camera.
            return;
        }

        // Zoom the camera by the design viewport scale.
        scene.Camera.RawZoom = Garmetix.MonoGameHelper.Layout.DesignViewport.Scale;

        // The centre of the 256×212 canvas, half of each dimension.
        Entity.Transform.Position = new Vector2(128f, 106f);

        _lastPixelSize = new Point(
            Garmetix.MonoGameHelper.Layout.DesignViewport.PixelWidth,
            Garmetix.MonoGameHelper.Layout.DesignViewport.PixelHeight);
        _applied = true;
    }

    public void Update()
    {
        var currentPixelSize = new Point(
            Garmetix.MonoGameHelper.Layout.DesignViewport.PixelWidth,
            Garmetix.MonoGameHelper.Layout.DesignViewport.PixelHeight);

        // Applying again on resize keeps the zoom in step with the current viewport scale.
        if (!_applied || currentPixelSize != _lastPixelSize)
        {
            Apply();
        }
    }
}

public static class Msx1IntroPresentation
{
    public const int DoorTopPadding = 7;

    /// <summary>
    /// Pose 4 draws one pixel left of the trimmed X; every other pose keeps it unchanged.
    /// </summary>
    public static int DoorX(int recordedPose, int trimmedX) => trimmedX - (recordedPose == 4 ? 1 : 0);

    /// <summary>
    /// Only poses 3 and 4 have a door sprite; every other pose returns null.
    /// </summary>
    public static string? DoorSprite(int recordedPose) => recordedPose switch
    {
        3 => "vick_d_00",
        4 => "vick_d_01",
        _ => null,
    };
}

public static class Msx1ObjectPresentation
{
    /// <summary>
    /// Matches by ordinal prefix or by exact name, so a name like "coffin_open" or "drill"
    /// qualifies but "Drill" does not, because the comparisons are case-sensitive.
    /// </summary>
    public static bool HasBlackBackdrop(string name) =>
        name.StartsWith("item_", StringComparison.Ordinal)
        || name is "knife" or "boomerang" or "shovel" or "pickaxe" or "hammer" or "drill"
        || name.StartsWith("soulstone_", StringComparison.Ordinal)
        || name.StartsWith("coffin_", StringComparison.Ordinal)
        || name.StartsWith("door_f", StringComparison.Ordinal)
        || name.StartsWith("door_stud_", StringComparison.Ordinal);
}
