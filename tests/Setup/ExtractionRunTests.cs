/*
 * Runs GraphicsExtractionCoordinator.Extract on generated bytes, with a context built by hand from
 * CartridgeVariants. Its attempt folder is then fed to ExtractionReportBuilder. Progress lines
 * reach a list through the callback, and lines without a colon are the step names. The first run
 * ends partial and must publish no generation. The second run cancels its own token from inside
 * the callback and must leave the earlier current generation in place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio;
using Garmetix.MsxGraphics.Extraction;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;
using KingsValley.Tests.Extraction;

namespace KingsValley.Tests.Setup;

/// <summary>
/// The extraction behind the SHA-1 check, as AudioBootstrap.Run joins it (coordinator, then the
/// report), on made-up bytes: no cartridge exists here, so a context is built directly.
/// </summary>
public sealed class ExtractionRunTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("kv-run-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AnExtractionEndsInItsFailurePathThroughTheStandInsPublishesNothingAndReportsWhy()
    {
        byte[] rom = SetupScreenTests.Image(5);
        string sha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant(), variant = "msx2-contest";
        string root = GraphicsLayout.GetRoot(_folder, "kings-valley-2", variant);
        var steps = new List<string>();
        var result = GraphicsExtractionCoordinator.Extract(new GraphicsExtractionContext(rom, CartridgeVariants.Flavor(variant), sha1, root,
            CartridgeVariants.StageCount(variant), variant), steps.Add);

        // Filtering out lines that contain ':' leaves the five step names of the contest variant,
        // in order.
        Assert.Equal(["stages", "contest rooms", "contest screens", "contest mechanisms", "contest atlas"],
            steps.Where(s => !s.Contains(':')));
        // The MSX machine and the Z80 stand in for hardware that would run the cartridge's code.
        var checks = result.Manifest.Checks.ToDictionary(c => c.Component);
        // The dictionary built above throws on a repeated component, so getting here means each
        // component reported one check.
        Assert.Equal(("unsupported", "The MSX machine in this build is a stand-in without a Z80 processor, so it cannot run cartridge code."),
            (checks["stages"].State, checks["stages"].Detail));
        Assert.Equal(("unsupported", "The Z80 processor in this build is a stand-in and cannot execute instructions."),
            (checks["contest rooms"].State, checks["contest rooms"].Detail));
        // A partial run stays in its own folder under attempts: no current generation is returned
        // and no current.json is written at the root.
        Assert.Equal(("partial", false), (result.Manifest.Outcome, result.Manifest.Ready));
        Assert.Equal(Path.Combine(root, "attempts"), Path.GetDirectoryName(result.Directory));
        Assert.Null(GraphicsGenerationStore.Current(root, variant));
        Assert.False(File.Exists(Path.Combine(root, "current.json")));

        // The report goes into a Report folder under the variant's folder. Build returns the path
        // of the HTML page it wrote, and report.json lands in the same directory.
        string reportDirectory = Path.Combine(_folder, "kings-valley-2", variant, "Report");
        string html = ExtractionReportBuilder.Build(new ExtractionReportRequest(result.Directory,
            MsxAudioPaths.PackagePath("kings-valley-2", variant, _folder), reportDirectory, "made-up.rom", sha1, variant,
            result.Manifest.Outcome, 1.0, null));
        // The detail text of the unsupported check reaches the HTML page.
        Assert.Contains("stand-in without a Z80 processor", File.ReadAllText(html));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(reportDirectory, "report.json")));
        Assert.Equal("partial", report.RootElement.GetProperty("Outcome").GetString());
        Assert.Contains("Incomplete graphics were not published as a playable generation.",
            report.RootElement.GetProperty("Notices").EnumerateArray().Select(n => n.GetString()));
        Assert.Contains(report.RootElement.GetProperty("Checks").EnumerateArray(), c =>
            c.GetProperty("Component").GetString() == "contest rooms" && c.GetProperty("State").GetString() == "unsupported");

        // A run cancelled halfway leaves the generation that was current before.
        string current = TestContent.WriteMsx2Generation(_folder);
        string msx2 = GraphicsLayout.GetRoot(_folder, "kings-valley-2", "msx2");
        using var cancel = new CancellationTokenSource();
        steps.Clear();
        // The callback cancels the token as soon as the msx2 rooms step is reported.
        var cancelled = GraphicsExtractionCoordinator.Extract(new GraphicsExtractionContext(rom, ArtFlavor.Msx2, sha1, msx2, 60, "msx2"),
            line => { steps.Add(line); if (line == "msx2 rooms") cancel.Cancel(); }, cancel.Token);
        // Cancellation takes effect right after the step that asked for it, so exactly two step
        // names are logged.
        Assert.Equal(["stages", "msx2 rooms"], steps.Where(s => !s.Contains(':')));
        Assert.Equal(("cancelled", false), (cancelled.Manifest.Outcome, cancelled.Manifest.Ready));
        // Even a cancelled run keeps its attempt folder under attempts.
        Assert.Equal(Path.Combine(msx2, "attempts"), Path.GetDirectoryName(cancelled.Directory));
        Assert.Equal(current, GraphicsGenerationStore.Current(msx2, "msx2"));
    }
}
