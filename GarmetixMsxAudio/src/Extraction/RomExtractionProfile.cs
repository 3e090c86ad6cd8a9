namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// One known cartridge hardware setup of a game variant: the exact images it accepts and the
/// machine they need. Each lookup hands out a fresh copy, so a caller may narrow it
/// (<see cref="Ids"/>, <see cref="PartialExtraction"/>) without touching the table.
/// </summary>
public sealed class RomExtractionProfile
{
    public string GameId { get; set; } = string.Empty;
    public string Variant { get; set; } = string.Empty;
    /// <summary>SHA-1 (lower-case hex) of every accepted image.</summary>
    public IReadOnlyList<string> RomSha1 { get; set; } = [];
    /// <summary>Mapper name, see <see cref="RomMapperNames"/>.</summary>
    public string RomType { get; set; } = string.Empty;
    /// <summary>Slot of an SCC cartridge the image expects beside it; null when the cartridge has its own.</summary>
    public int? ExternalSccSlot { get; set; }
    /// <summary>Sound codes to capture; null for all of them.</summary>
    public IReadOnlyList<int>? Ids { get; set; }
    /// <summary>Set when only some sounds are captured: the package is then marked incomplete.</summary>
    public bool PartialExtraction { get; set; }
}
