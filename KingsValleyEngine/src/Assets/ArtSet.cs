using System.IO;

namespace KingsValley.Engine.Assets;

/// <summary>One loadable art flavour — a directory holding atlases/, audio/ and the like.</summary>
/// <param name="Id">Stable identifier of this set.</param>
/// <param name="Name">Human label for logs and display.</param>
/// <param name="Root">Directory containing the assets for this flavour.</param>
/// <param name="Flavor">Art flavour of this set.</param>
/// <param name="BaseId">Id of the set to fall back on.</param>
/// <param name="ExtractedFirst">Whether this set runs with extracted-first behaviour.</param>
/// <param name="CartridgeVariant">Explicit cartridge variant; the flavour's original variant when null.</param>
public sealed record ArtSet(string Id, string Name, string Root, ArtFlavor Flavor, string? BaseId = null,
    bool ExtractedFirst = false, string? CartridgeVariant = null)
{
    /// <summary>
    /// An explicit variant wins. Otherwise the flavour's original variant is used.
    /// </summary>
    public string Variant => CartridgeVariant ?? CartridgeVariants.Original(Flavor);
    /// <summary>
    /// Derived from the resolved variant, so setting CartridgeVariant also changes the campaign.
    /// </summary>
    public string CampaignId => CartridgeVariants.Campaign(Variant);
}
