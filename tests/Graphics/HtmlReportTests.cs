/*
 * Renders one extraction report and checks the HTML. The report holds text full of markup, a file,
 * a picture and two sounds. The checks cover escaping, size formatting, the audio player and the
 * picture data embedded as JSON.
 */
using System.Text.Json;
using Garmetix.MsxGraphics.Reports;

namespace KingsValley.Tests.Graphics;

public class HtmlReportTests
{
    [Fact]
    public void AReportIsRenderedIntoItsTemplate()
    {
        var report = new ExtractionReportDocument { GameTitle = "Valley <II>", Variant = "msx2", RomName = "game.rom", Outcome = "partial" };
        report.Notices.Add("<b>check</b>");
        report.Files.Add(new ReportArtifact("atlas.png", "Graphics", 1536, "AB12", ""));
        report.Pictures.Add(new ReportPicture("</script><b>", "Sprites", 16, 8, PackedPixels: "AA=="));
        report.Sounds.Add(new ReportSound("bgm", "Theme", 7, true, 65.2, true, 1, 64, "media/bgm.WAV", "rendered"));
        report.Sounds.Add(new ReportSound("sfx", "Jump", null, false, 0.3, false, 0, 0, "media/../jump.wav", "rendered"));

        string html = HtmlExtractionReport.Render(report);

        // No @@ token may survive from the template.
        Assert.DoesNotContain("@@", html);
        Assert.Contains("<title>Valley &lt;II&gt; &#183; Extraction report</title>", html);
        Assert.Contains("Extraction incomplete", html);
        Assert.Contains("<li>&lt;b&gt;check&lt;/b&gt;</li>", html);
        // 1536 bytes are shown as 1.5 KB.
        Assert.Contains("1.5 KB", html);
        Assert.Contains("<audio controls preload=none src=\"media/bgm.WAV\"", html);
        // The phrase appears exactly once, so only one of the two sounds gets the unavailable
        // placeholder.
        Assert.Single(html.Split("Preview unavailable").Skip(1));
        // The picture data sits in a script element; a name holding "</script>" must not end it.
        const string open = "<script id=\"report-data\" type=\"application/json\">";
        // Reads up to the first closing script tag after the data block. The JSON parses and keeps
        // the name only if the renderer escaped the name's own closing tag.
        int start = html.IndexOf(open, StringComparison.Ordinal) + open.Length;
        using var data = JsonDocument.Parse(html[start..html.IndexOf("</script>", start, StringComparison.Ordinal)]);
        Assert.Equal("</script><b>", data.RootElement.GetProperty("Pictures")[0].GetProperty("Name").GetString());
    }
}
