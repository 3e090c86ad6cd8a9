/*
 * Checks that a cartridge image matches the requested variant, then runs that variant's extraction
 * steps into a staging directory, validates the result and hands it to the generation store.
 * Create copies the ROM, hashes the copy with SHA-1, and rejects stage limits outside 1 to the
 * variant's stage count. Extract wraps each step so that failures are recorded as checks rather
 * than aborting. Cancellation skips the remaining steps, but validation and Finish still run. The
 * MSX2 and MSX1 pipelines receive Step as a delegate, so their steps share the same failure list
 * and progress counter.
 */
using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

public sealed record GraphicsExtractionContext(
    byte[] Rom,
    KingsValley.Engine.Assets.ArtFlavor Flavor,
    string RomSha1,
    string Root,
    int StageLimit,
    string? CartridgeVariant = null)
{
    /// <summary>
    /// An explicit cartridge variant wins; otherwise one is derived from the art flavor.
    /// </summary>
    public string Variant => CartridgeVariant ?? Assets.CartridgeVariants.Original(Flavor);

    public static GraphicsExtractionContext Create(byte[] rom, string variant,
        string collectionRoot,
        int? stageLimit = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // Without a limit the full stage count is used; zero, negative values, or values above the
        // count throw.
        int scope = stageLimit ?? Assets.CartridgeVariants.StageCount(variant);
        if (scope is < 1 || scope > Assets.CartridgeVariants.StageCount(variant))
            throw new ArgumentOutOfRangeException(nameof(stageLimit));
        var profile = Garmetix.MsxAudio.Extraction.RomExtractionProfiles.FindForRom(rom);
        // A null profile also fails here, because the null-conditional comparison against
        // "kings-valley-2" is true.
        if (profile?.GameId != "kings-valley-2" || profile.Variant != variant)
            throw new InvalidDataException("Graphics cartridge identity does not match the " +
                "requested variant.");
        // The context keeps its own copy, so later changes to the caller's array cannot alter the
        // bytes that were hashed.
        var owned = (byte[])rom.Clone();
        return new GraphicsExtractionContext(owned, Assets.CartridgeVariants.Flavor(variant),
            Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(owned))
                .ToLowerInvariant(),
            GraphicsLayout.GetRoot(collectionRoot, "kings-valley-2", variant), scope, variant);
    }
}

public sealed record GraphicsExtractionResult(string Directory,
    GraphicsExtractionManifest Manifest);

/// <summary>Coordinates complete independent extraction recipes into quarantined staging.</summary>
public static class GraphicsExtractionCoordinator
{
    public static GraphicsExtractionResult Extract(
        GraphicsExtractionContext context,
        Action<string>? log = null,
        CancellationToken token = default,
        Action<double>? progress = null)
    {
        var staging = GraphicsGenerationStore.Begin(context.Root);
        var failures = new List<GraphicsCheck>();
        int steps = 0;
        // Matches the stages step plus the four steps of the contest or MSX2 path, so progress
        // reaches 1.0 after five steps.
        int totalSteps = 5;
        void Step(string name, Action action)
        {
            // Cancellation is checked before each step and rethrown from inside it, unwinding to
            // the outer catch so that later steps are skipped.
            token.ThrowIfCancellationRequested();
            log?.Invoke(name);
            progress?.Invoke((double)steps / totalSteps);
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (NotSupportedException exception)
            {
                // An unsupported feature is recorded as "unsupported", which is distinct from the
                // "failed" state used for other exceptions.
                failures.Add(new GraphicsCheck(name, "unsupported",
                    ExtractionError.Describe(exception)));
                log?.Invoke(name + ": " + ExtractionError.Describe(exception));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                failures.Add(new GraphicsCheck(name, "failed",
                    ExtractionError.Describe(exception)));
                log?.Invoke(name + ": " + ExtractionError.Describe(exception));
            }
            finally
            {
                // Progress advances after every step, whether it succeeded or failed.
                progress?.Invoke(++steps / (double)totalSteps);
            }
        }
        bool cancelled = false;
        try
        {
            Step("stages", () =>
            {
                if (context.Variant == "msx2-contest")
                    ContestCartridge.WriteStages(context.Rom, Path.Combine(staging, "Levels"),
                        context.StageLimit);
                else RomStageJson.WriteAll(context.Rom,
                    Path.Combine(staging, "Levels"), null, context.StageLimit);
            });
            if (context.Variant == "msx2-contest")
            {
                Step("contest rooms", () => ContestCartridge.WriteRooms(context.Rom, staging));
                Step("contest screens", () => ContestCartridge.WriteScreens(context.Rom, staging));
                Step("contest mechanisms", () =>
                    Msx2MechanismFrames.Write(context.Rom, staging, log, token));
                Step("contest atlas", () =>
                    RomDirectExtractor.ExtractMsx2Atlas(context.Rom, staging, log));
            }
            else if (context.Variant == "msx2")
                Msx2GraphicsPipeline.Extract(context, staging, Step, log, token);
            else Msx1GraphicsPipeline.Extract(context, staging, Step, log, token);
            token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        // Validation runs even after failures or cancellation, over whatever the staging directory
        // holds.
        var manifest = GraphicsArtifactValidator.Validate(context, staging);
        manifest.Checks.AddRange(failures);
        // Step failures or cancellation force Ready to false, and this outcome replaces the one
        // the validator set.
        manifest.Ready = manifest.Ready && failures.Count == 0 && !cancelled;
        manifest.Outcome = cancelled ? "cancelled" : manifest.Ready ? "completed" : "partial";
        return new GraphicsExtractionResult(GraphicsGenerationStore.Finish(context.Root, staging,
            manifest), manifest);
    }
}

internal static class Msx2GraphicsPipeline
{
    /// <summary>
    /// Runs four steps in the order rooms, mechanisms, screens, atlas, each through the
    /// coordinator's Step, so a failing step is recorded and the next one still runs.
    /// </summary>
    public static void Extract(GraphicsExtractionContext context, string destination,
        Action<string, Action> step, Action<string>? log, CancellationToken token)
    {
        step("msx2 rooms", () => RomDirectExtractor.ExtractMsx2Rooms(context.Rom, destination, log));
        step("msx2 mechanisms", () =>
            Msx2MechanismFrames.Write(context.Rom, destination, log, token));
        step("msx2 screens", () => Msx2Screens.WriteSupported(context.Rom, destination, log, token));
        step("msx2 atlas", () => RomDirectExtractor.ExtractMsx2Atlas(context.Rom, destination, log));
    }
}
