using KingsValley.Core.Common;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Logical cartridge keys of the Engine and what each one selects: graphics flavour,
/// campaign, stage count and content folder.
/// </summary>
public static class CartridgeVariants
{
    /// <summary>
    /// Contest shares the MSX2 flavour but has its own campaign and content folder.
    /// </summary>
    public const string Contest = "msx2-contest";

    /// <summary>Every cartridge identity this Engine build can select, in home-screen order.</summary>
    public static readonly string[] All = ["msx1", "msx2", Contest];

    /// <summary>Graphics flavour of a logical variant. Unknown keys raise, never default silently.</summary>
    public static ArtFlavor Flavor(string variant) => variant switch
    {
        "msx1" => ArtFlavor.Msx1,
        "msx2" or Contest => ArtFlavor.Msx2,
        _ => throw new ArgumentException("Unknown cartridge variant.", nameof(variant)),
    };

    /// <summary>Campaign of a variant: the contest cartridge has its own, every other one plays the original.</summary>
    public static string Campaign(string variant) =>
        variant == Contest ? "contest" : "original";

    /// <summary>Playable stage count of a variant, never a shared constant.</summary>
    public static int StageCount(string variant)
    {
        // Called only so an unknown key throws. Campaign alone would map any unknown key to
        // "original".
        Flavor(variant);
        return Campaigns.StageCount(Campaign(variant));
    }
    /// <summary>Each MSX platform originally shipped only its matching cartridge revision.</summary>
    public static string Original(ArtFlavor flavor) => flavor == ArtFlavor.Msx1 ? "msx1" : "msx2";

    /// <summary>Content folder name RomContent persists extraction into for a variant.</summary>
    public static string ContentFolder(string variant) => variant switch
    {
        "msx1" => "RomMsx1",
        "msx2" => "Rom",
        Contest => "RomContest",
        _ => throw new ArgumentException("Unknown cartridge variant."),
    };
}
