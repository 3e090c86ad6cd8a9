/*
 * Immutable data bundle naming output locations, ROM identity, variant, outcome, timing and
 * optional failure or preparation notes.
 */
namespace KingsValley.Engine.Extraction;

/// <summary>
/// Failure and PreparationNotice default to null, so callers may omit them; equality compares all
/// ten values.
/// </summary>
public sealed record ExtractionReportRequest(
    string GraphicsDirectory,
    string AudioPackagePath,
    string ReportDirectory,
    string RomName,
    string RomSha1,
    string Variant,
    string Outcome,
    double ElapsedSeconds,
    string? Failure = null,
    string? PreparationNotice = null);
