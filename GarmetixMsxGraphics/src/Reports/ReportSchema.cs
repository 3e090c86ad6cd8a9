/*
 * Sealed immutable records carry report data: sheets as PNG data URIs, pictures with sizes and
 * optional pixel data, and sounds with timing and loop values.
 */
namespace Garmetix.MsxGraphics.Reports;
public sealed record ReportSheet(string Id, string PngDataUri);
/// <summary>
/// Only Name, Category, Width and Height are required; the other fields default to null or zero.
/// </summary>
public sealed record ReportPicture(string Name, string Category, int Width, int Height, string? PackedPixels = null, byte[]? PaletteRgba = null, string? SheetId = null, int X = 0, int Y = 0, int? VisiblePixels = null, string? Issue = null);
public sealed record ReportSound(string Id, string Name, int? OriginalId, bool Music, double Seconds, bool Loop, double LoopStart, double LoopSeconds, string PreviewPath, string Evidence);
