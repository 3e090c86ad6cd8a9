namespace Garmetix.MsxGraphics.Reports;

/// <summary>
/// Named file row for extraction metadata.
/// </summary>
public sealed record ReportArtifact(
    string Name,
    string Category,
    long Bytes,
    string Sha256,
    string Detail);

/// <summary>
/// Verification result for one component.
/// </summary>
public sealed record ReportCheck(string Component, string State, string Detail);

/// <summary>
/// Summary of one extraction run: game and ROM identity, outcome, and the
/// file, picture, sheet, sound and check rows.
/// </summary>
public sealed class ExtractionReportDocument
{
    public string GameTitle { get; set; } = "MSX";
    public string Variant { get; set; } = "";
    public string RomName { get; set; } = "";
    public string RomSha1 { get; set; } = "";
    public string Outcome { get; set; } = "completed";
    public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Set to local time when the object is created, not when the report is written.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public int StageCount { get; set; }
    public int ReferencedRoomCount { get; set; }
    /// <summary>
    /// These get-only lists start empty; rows are added to them, and the lists themselves cannot be
    /// reassigned.
    /// </summary>
    public List<string> Notices { get; } = [];
    public List<ReportArtifact> Files { get; } = [];
    public List<ReportPicture> Pictures { get; } = [];
    public List<ReportSheet> Sheets { get; } = [];
    public List<ReportSound> Sounds { get; } = [];
    public List<ReportCheck> Checks { get; } = [];
}
