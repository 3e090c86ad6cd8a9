using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxGraphics.Reports;

namespace KingsValley.Engine.Extraction;

public static partial class ExtractionReportBuilder
{
    /// <summary>
    /// Lists every file of the graphics directory except its manifest, named by its path relative
    /// to the directory with '/' separators (the form of the manifest's artifact paths), with its
    /// size and SHA-256, and adds the sheet and pictures of each atlas.
    /// </summary>
    static void CollectGraphics(string graphicsDirectory, ExtractionReportDocument report)
    {
        if (!Directory.Exists(graphicsDirectory))
        {
            report.Notices.Add("No graphics files were found for this attempt.");
            return;
        }
        foreach (var path in Directory.EnumerateFiles(graphicsDirectory, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal))
        {
            var name = Path.GetRelativePath(graphicsDirectory, path).Replace('\\', '/');
            if (name == GraphicsExtractionManifest.FileName) continue;
            var group = name.Contains('/') ? name[..name.IndexOf('/')] : "";
            report.Files.Add(Artifact(path, name, Category(group), "Graphics file"));
            if (!name.EndsWith(".atlas", StringComparison.Ordinal)) continue;
            try { CollectAtlas(path, report, name); }
            catch (InvalidDataException error) { report.Notices.Add("Atlas " + name + ": " + ExtractionError.Describe(error)); }
        }
    }
}
