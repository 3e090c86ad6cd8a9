/*
 * Defines the fixed geometry and wording of a cartridge setup screen on a 256x212 design surface.
 * LayoutRect is a half-open integer rectangle, used both for the named bands (header, notice,
 * status, ROM list, buttons, footer, dialog) and for item rectangles built on demand. Text is
 * measured in a micro font at 4 pixels per character. FitLine shortens a line to a width, and
 * LeftX, CenterX and RightX place text in a band, all going through ClampX so the result respects
 * the band's padding where the band allows it.
 */
using System.Collections.Generic;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Rectangles are half-open: Contains accepts X up to Right - 1, so Header (6, 7, 244, 10) holds x
/// from 6 to 249.
/// </summary>
public readonly record struct LayoutRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public bool Contains(int x, int y)
        => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>
    /// The comparisons are strict, so two rectangles that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(LayoutRect other)
        => X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>
    /// Width and height floor at zero while X and Y still move, so a 10-wide rectangle inset by 6
    /// becomes zero-wide at X + 6.
    /// </summary>
    public LayoutRect Inset(int amount)
        => new(X + amount, Y + amount, System.Math.Max(0, Width - (2 * amount)), System.Math.Max(0, Height - (2 * amount)));
}

public static class FirstRunLayout
{
    public const int DesignWidth = 256;
    public const int DesignHeight = 212;

    /// <summary>
    /// Panel leaves a 2-pixel margin on each side of the design surface: 2 + 252 = 254, and 2 + 208
    /// = 210.
    /// </summary>
    public static LayoutRect Panel { get; } = new(2, 2, 252, 208);
    public static LayoutRect Header { get; } = new(6, 7, 244, 10);
    public static LayoutRect Notice { get; } = new(6, 23, 244, 16);
    public static LayoutRect Status { get; } = new(6, 43, 244, 29);
    public static LayoutRect RomList { get; } = new(6, 76, 244, 80);
    public static LayoutRect Buttons { get; } = new(6, 160, 244, 36);
    public static LayoutRect Footer { get; } = new(6, 198, 244, 10);
    public static LayoutRect Dialog { get; } = new(12, 38, 232, 140);
    public static LayoutRect DialogBody { get; } = new(24, 66, 208, 72);
    public static LayoutRect DialogPrimary { get; } = new(24, 150, 98, 16);
    public static LayoutRect DialogSecondary { get; } = new(134, 150, 98, 16);

    public static readonly string[] ButtonLabels =
    [
        "BROWSE",
        "FOLDER",
        "SCAN",
        "EXTRACT SELECTED",
        "PLAY",
        "QUIT",
    ];

    /// <summary>
    /// Entries follow ButtonLabels order, so index 3 (EXTRACT SELECTED) and index 4 (PLAY) sit on
    /// the taller upper row at y 161. The other four buttons share the 12-high row at y 183, and
    /// both rows fit inside the Buttons band from 160 to 196.
    /// </summary>
    public static IReadOnlyList<LayoutRect> GetButtonRects()
    {
        return
        [
            new(6, 183, 58, 12),
            new(67, 183, 57, 12),
            new(127, 183, 48, 12),
            new(6, 161, 146, ButtonHeight),
            new(156, 161, 94, ButtonHeight),
            new(178, 183, 72, 12),
        ];
    }

    /// <summary>
    /// The label column starts 6 px into Status at x 12 and ends at 120; the tag column starts 4 px
    /// later at 124 and ends at 244, inside Status's right edge of 250.
    /// </summary>
    public static LayoutRect StatusLabelColumn { get; } = new(Status.X + 6, Status.Y, 108, Status.Height);
    public static LayoutRect StatusTagColumn { get; } = new(StatusLabelColumn.Right + 4, Status.Y, 120, Status.Height);
    public static readonly string[] StatusLabels =
    [
        "MSX1 CARTRIDGE",
        "MSX2 CARTRIDGE",
        "MSX2 CONTEST",
    ];
    public static readonly string[] StatusTags =
    [
        "READY TO PLAY",
        "READY TO EXTRACT",
        "ADD A ROM",
        "AUDIO NOT EXTRACTED",
    ];

    public static readonly string[] FooterLines =
    [
        "ARROWS SELECT  ENTER OK  H ROM GUIDE  ESC BACK",
    ];

    public static readonly string[] EmptyStateLines =
    [
        "NO CARTRIDGES FOUND.",
        "USE BROWSE, OR PLACE YOUR ROM BESIDE THE GAME",
        "OR IN ITS ROMS SUBFOLDER, THEN SELECT SCAN.",
        "MSX1 RC-760, MSX2 SCC AND EDIT CONTEST ARE SUPPORTED.",
        "YOUR ORIGINAL ROM FILES ARE NEVER CHANGED.",
    ];

    public static readonly string[] ExtractionBullets =
    [
        "* EXTRACTING PSG & SCC AUDIO DRIVER TRACKS",
        "* EXTRACTING 60 STAGE LAYOUTS, ITEMS & DOORS",
        "* EXTRACTING FIXED SCREENS & PALETTES",
    ];

    // Micro font: a 4-pixel advance per character.
    public const int MicroCharWidth = 4;

    public const int MicroLineHeight = 5;
    public const int TextPadding = 6;
    public const int PanelWidth = 252;
    public const int PanelHeight = 208;
    private const int BandInset = 4;

    /// <summary>
    /// 252 - 2 * 4 = 244, the width of each inner band.
    /// </summary>
    private static int BandWidth => Panel.Width - 2 * BandInset;

    /// <summary>
    /// Null text measures zero; otherwise, for example, "SCAN" is 16 px.
    /// </summary>
    public static int MeasureWidth(string? text)
        => (text?.Length ?? 0) * MicroCharWidth;

    /// <summary>
    /// The drawable width of a band once its padding is removed. Bands that
    /// cannot afford padding get none rather than an inverted rectangle.
    /// </summary>
    public static int TextWidth(LayoutRect band)
        => System.Math.Max(0, band.Width - 2 * TextPadding);

    public static int LeftX(LayoutRect band, int textWidth, int padding = TextPadding)
        => ClampX(band.X + padding, band, textWidth, padding);

    /// <summary>
    /// For Header and "CARTRIDGE SETUP" (60 px): 6 + (244 - 60) / 2 = 98, which lies within the
    /// clamp range 12 to 184, so it is returned unchanged.
    /// </summary>
    public static int CenterX(LayoutRect band, int textWidth, int padding = TextPadding)
        => ClampX(band.X + (band.Width - textWidth) / 2, band, textWidth, padding);

    public static int RightX(LayoutRect band, int textWidth, int padding = TextPadding)
        => ClampX(band.Right - padding - textWidth, band, textWidth, padding);

    /// <summary>
    /// Return <paramref name="text"/> unchanged when it fits, otherwise its
    /// longest leading part that fits followed by an ellipsis. With no room
    /// for an ellipsis, only dots are returned.
    /// </summary>
    public static string FitLine(string text, int maxWidth)
    {
        // Example: a 50-character line (200 px) with maxWidth 100 gives maxChars 25, so its first
        // 22 characters plus "..." are returned, exactly 100 px. A maxWidth of 12 gives "...", and
        // a negative one gives an empty string.
        if (MeasureWidth(text) <= maxWidth)
        {
            return text;
        }
        int maxChars = System.Math.Max(0, maxWidth / MicroCharWidth);
        if (maxChars <= 3)
        {
            return new string('.', maxChars);
        }
        return text[..(maxChars - 3)] + "...";
    }

    // A draw clamp is only light-handed when the band comfortably holds the
    // text; a band that cannot, falls back to a proportional inset so a long
    // line stays balanced instead of piling against one edge.
    private static int ClampX(int preferred, LayoutRect band, int textWidth, int padding)
    {
        // When the slack cannot hold padding on both sides, padding becomes half the slack. For
        // example, a 240 px text in a 244 px band gets padding 2 and lands at X + 2, centred. Text
        // wider than the band gets padding 0 and is pinned to the left edge.
        if (band.Width - textWidth < 2 * padding)
        {
            padding = System.Math.Max(0, (band.Width - textWidth) / 2);
        }
        int lo = band.X + padding;
        // Raising hi to lo keeps the bounds ordered, since Math.Clamp throws when min exceeds max.
        int hi = System.Math.Max(lo, band.Right - padding - textWidth);
        return System.Math.Clamp(preferred, lo, hi);
    }

    public static IReadOnlyList<LayoutRect> GetRomItemRects(int count)
    {
        // At most VisibleRoms items get rectangles, and a negative count yields none.
        int visible = System.Math.Max(0, System.Math.Min(count, VisibleRoms));
        var rects = new System.Collections.Generic.List<LayoutRect>(visible);
        // Items start below the 11-px list header and step by 22: y 87, 109 and 131. The last one
        // ends at 151, inside RomList's bottom at 156.
        int itemY = RomList.Y + RomHeaderHeight;
        for (int i = 0; i < visible; i++)
        {
            rects.Add(new(RomList.X, itemY, RomList.Width, RomItemHeight));
            itemY += RomItemHeight + RomItemGap;
        }
        return rects;
    }

    /// <summary>
    /// ButtonCount matches the six ButtonLabels entries and the six rectangles from GetButtonRects.
    /// </summary>
    public const int ButtonCount = 6;
    public const int PlayButtonIndex = 4;
    public const int ButtonGap = 3;
    public const int ButtonPaddingX = 4;
    public const int ButtonHeight = 16;
    public const int ButtonBandPaddingY = 1;
    public const int ExtractButtonIndex = 3;
    /// <summary>
    /// Two micro characters plus one pixel: 9.
    /// </summary>
    public const int StatusTextStep = MicroCharWidth * 2 + 1;
    public const int StatusLabelColumnWidth = 108;
    public const int StatusTagColumnWidth = 120;
    public const int VisibleRoms = 3;
    public const int RomHeaderHeight = 11;
    public const int RomItemHeight = 20;
    public const int RomItemGap = 2;

    public const string HeaderTitle = "CARTRIDGE SETUP";
    public const string DefaultNotice = "BROWSE FOR YOUR ORIGINAL CARTRIDGE TO BEGIN.";
    public const string NoticeRomReady = "CHOOSE A ROM, THEN SELECT EXTRACT SELECTED.";
    public const string NoticeGameReady = "READY TO PLAY. EXTRACT ANOTHER ROM OR SELECT PLAY.";
    public const string ExtractionTitle = "EXTRACTING DATA FROM YOUR CARTRIDGE...";
    public const string ExtractionCancelHint = "EXTRACTION RUNS ONCE - PRESS ESC TO CANCEL";
}
