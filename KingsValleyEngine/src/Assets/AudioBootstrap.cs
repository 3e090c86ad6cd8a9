/*
 * Runs a one-at-a-time background import of a cartridge ROM that produces an audio package and a
 * graphics generation, and answers path and "is it current" queries for those outputs. AutoStart,
 * PromptForRom and AcceptDrop all lead to StartFrom and then Start, which loads a profile and
 * launches Run on the thread pool. Gate protects the token source, task, status, progress, report
 * path and validation cache, which Run updates from its worker thread. Run writes audio into a
 * private attempt folder, extracts graphics, and promotes the audio only when the graphics attempt
 * is ready. Its finally block then writes the report, raises Completed, and clears the task so a
 * new Start can succeed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using KingsValley.Engine.Extraction;
using KingsValley.Engine.Platform;
using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Extraction;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Runtime audio from a cartridge supplied through the settings menu.
/// The game remains fully playable without any sound file.
/// </summary>
public static class AudioBootstrap
{
    /// <summary>
    /// Locks every mutable static field below and the AudioValidation cache; UI readers take it
    /// because Run writes these values from another thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set together with _task in Start and cleared together at the end of Run; null means no
    /// extraction is in flight.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static Task<ExtractionResult>? _task;
    private static string _status = string.Empty;
    /// <summary>
    /// Progress is split across the phases: audio extraction fills 0 to 0.4 and graphics fills 0.4
    /// to 1. For example, audio item 5 of 10 gives 0.2, and graphics progress 0.5 gives 0.4 + 0.3 =
    /// 0.7.
    /// </summary>
    private static double _progress;
    private static string? _lastReportPath;

    /// <summary>
    /// Path of the last extraction report, for the on-screen result popup (null until an
    /// extraction has run).
    /// </summary>
    public static string? LastReportPath { get { lock (Gate) return _lastReportPath; } }

    /// <summary>
    /// Development/testing hook confined to Platform: applications use the engine default
    /// MsxAudioPaths.Home root.
    /// </summary>
    public static string? ExtractedDirectoryOverrideForTests { get; set; }

    /// <summary>
    /// Every graphics and audio path below is derived from this root, so setting the override
    /// redirects all of them together.
    /// </summary>
    internal static string CollectionRoot => ExtractedDirectoryOverrideForTests ?? MsxAudioPaths.Home;

    public static string GraphicsRootFor(ArtFlavor flavor)
        => GraphicsRootForVariant(CartridgeVariants.Original(flavor));

    public static string GraphicsRootForVariant(string variant)
        => GraphicsLayout.GetRoot(CollectionRoot, "kings-valley-2", variant);
    /// <summary>Current generation for one original cartridge artwork.</summary>
    public static string GraphicsDirectoryFor(ArtFlavor flavor)
        => GraphicsDirectoryForVariant(CartridgeVariants.Original(flavor));

    public static string GraphicsDirectoryForVariant(string variant)
    {
        string root = GraphicsRootForVariant(variant);
        // When no current generation exists, a fixed "unavailable" subfolder is returned, so
        // callers always receive a path and never null.
        return GraphicsGenerationStore.Current(root, variant) ?? Path.Combine(root, "unavailable");
    }

    /// <summary>Current graphics generation for the active cartridge.</summary>
    public static string ExtractedDirectory => GraphicsDirectoryForVariant(RomContent.Variant);

    /// <summary>An attempt may fail before a current generation exists; this points at its manifest.</summary>
    public static string? LastGraphicsAttemptDirectory { get; private set; }
    /// <summary>
    /// Follows RomContent.Variant, so the result changes whenever the active cartridge changes.
    /// </summary>
    public static string ExtractedPackagePath => AudioPackageForVariant(RomContent.Variant);

    internal static string AudioPackageFor(ArtFlavor flavor)
        => AudioPackageForVariant(CartridgeVariants.Original(flavor));

    internal static string AudioPackageForVariant(string variant)
        => MsxAudioPaths.PackagePath("kings-valley-2", variant, CollectionRoot);

    public static string ContentPackagePath
        => Path.Combine(RomContent.AudioDirectory, "audio.msxaudio");

    // Validation results, cached per path and reused while write time and length are unchanged.
    private static readonly Dictionary<string,(DateTime time,long length,bool valid)> AudioValidation=new();
    /// <summary>
    /// A package is current if any profile registered for the variant accepts it. The result is
    /// cached with the file's write time and length, so rewriting the file forces a fresh check.
    /// Validation runs while Gate is held, so Status and Progress readers wait for it.
    /// </summary>
    private static bool IsCurrentAudio(string path,string variant)
    {
        // A missing file is reported without touching the cache.
        if(!File.Exists(path)) return false;
        var info=new FileInfo(path);
        lock(Gate)
        {
            // Cache hit only when both write time and length match exactly; a different size with
            // the same time still revalidates.
            if(AudioValidation.TryGetValue(path,out var cached)&&cached.time==info.LastWriteTimeUtc&&cached.length==info.Length)
                return cached.valid;
            bool valid=RomExtractionProfiles.FindAllByGameVariant("kings-valley-2",variant)
                .Any(profile=>RomExtractionProfiles.IsCurrentPackage(path,profile,null));
            AudioValidation[path]=(info.LastWriteTimeUtc,info.Length,valid);
            return valid;
        }
    }

    public static bool HasPackageForVariant(string variant)
        => IsCurrentAudio(AudioPackageForVariant(variant), variant);

    /// <summary>
    /// Checks the package of the flavour's original variant ("msx1" or "msx2"), never the contest
    /// one.
    /// </summary>
    public static bool HasPackageFor(ArtFlavor flavor)
        => IsCurrentAudio(AudioPackageFor(flavor), CartridgeVariants.Original(flavor));

    /// <summary>True once this cartridge (active <see cref="RomContent.Variant"/>) has been imported.</summary>
    public static bool HasPackage => IsCurrentAudio(ExtractedPackagePath, RomContent.Variant);

    /// <summary>
    /// Null whenever the active variant's package is missing or no longer valid.
    /// </summary>
    public static string? PackagePath => HasPackage ? ExtractedPackagePath : null;

    /// <summary>
    /// Stays true while Run's finally block invokes Completed, so a handler that calls Start is
    /// refused as "already running".
    /// </summary>
    public static bool IsRunning { get { lock (Gate) return _task is { IsCompleted: false }; } }
    public static double Progress { get { lock (Gate) return _progress; } }
    public static string Status { get { lock (Gate) return _status; } }

    /// <summary>Fired when the extraction finishes.</summary>
    public static event Action<bool>? Completed;

    /// <summary>Starts the background extraction from the given ROM file.</summary>
    public static bool Start(string romPath, out string error)
    {
        error = null;
        // Fast rejection without the lock; the authoritative check is repeated under Gate below.
        if (IsRunning) { error = "extraction already running"; return false; }
        if (!File.Exists(romPath)) { error = "ROM not found: " + romPath; return false; }

        RomExtractionProfile profile;
        // The profile is matched here so that unsupported cartridges fail synchronously with
        // LoadProfile's message instead of starting a task.
        try { profile = LoadProfile(File.ReadAllBytes(RomFile.Resolve(romPath))); }
        catch (Exception ex) { error = ex.Message; return false; }
        // Keeps the caller's path rather than the resolved one; Run resolves it again itself.
        var options = new RomExtractionOptions { RomPath = romPath, Profile = profile };

        var cts = new CancellationTokenSource();
        lock (Gate)
        {
            // Re-checked under the lock: two callers can both pass the first check above, and
            // the losing Start must not leak its CancellationTokenSource.
            if (_task is { IsCompleted: false })
            {
                cts.Dispose();
                error = "extraction already running";
                return false;
            }
            // State is reset before the task starts, so readers never see a previous run's report
            // or progress beside the new task.
            _cts = cts;
            _lastReportPath = null;
            LastGraphicsAttemptDirectory = null;
            _progress = 0;
            _status = "starting...";
            // Assigning _task inside the lock makes a concurrent Start see this run as active.
            _task = Task.Run(() => Run(options, cts.Token));
        }
        return true;
    }

    /// <summary>
    /// Only signals; Run stops at its ThrowIfCancellationRequested points or inside the extractors
    /// that receive the token.
    /// </summary>
    public static void Cancel()
    {
        lock (Gate)
            _cts?.Cancel();
    }

    /// <summary>Cancels the extraction and waits for it to stop writing.</summary>
    public static bool CancelAndWait(TimeSpan timeout)
    {
        // The task is captured under the lock but awaited outside it, because Run's callbacks and
        // finally block take Gate and would deadlock against a waiter holding it.
        Task task;
        lock (Gate)
        {
            _cts?.Cancel();
            task = _task;
        }
        // Null means nothing was started or the last run has already cleaned up.
        if (task is null) return true;
        // A task cannot wait for itself. Calling this from the Completed callback must not
        // convert a successful extraction into a false timeout and swallow the ROM prompt.
        if (Task.CurrentId == task.Id) return false;
        // Returns false if the timeout expires. An exception escaping Run, for example from a
        // Completed handler, arrives as an AggregateException; the task has still stopped, so that
        // path reports true.
        try { return task.Wait(timeout); }
        catch (AggregateException ex)
        {
            Console.WriteLine($"[AudioBootstrap] extraction stopped with an error: {ex.GetBaseException().GetType().Name}");
            return true;
        }
    }

    /// <summary>
    /// Called at startup: imports immediately from a detected ROM when one is available
    /// (KINGSVALLEY_ROM, or any scanned cartridge recognised by its hash); otherwise the
    /// in-game first-run screen asks for the cartridge.
    /// </summary>
    public static void AutoStart()
    {
        // Nothing is imported when the active variant already has a current package and RomContent
        // reports it available.
        if (HasPackage && RomContent.IsVariantAvailable(RomContent.Variant)) { Console.WriteLine($"[AudioBootstrap] package: {PackagePath}"); return; }
        string env = Environment.GetEnvironmentVariable("KINGSVALLEY_ROM");
        // A set environment variable stops the scan even if its path is bad; Start's error is then
        // only logged.
        if (!string.IsNullOrWhiteSpace(env)) { StartFrom(env); return; }
        // Scanned cartridges work with no env var. Match the active variant's own profile
        // rather than accepting any of the cartridge's profiles.
        string want = RomContent.Variant;
        // The first scanned cartridge whose profile matches both the game and the active variant
        // wins; unreadable files are logged and skipped.
        foreach (var rom in RomFolderManager.ScanRoms())
            try
            {
                var profile = RomExtractionProfiles.FindForRom(File.ReadAllBytes(RomFile.Resolve(rom.FilePath)));
                if (profile?.GameId == "kings-valley-2" && profile.Variant == want) { StartFrom(rom.FilePath); return; }
            }
            catch (Exception ex) { Console.WriteLine($"[AudioBootstrap] cartridge probe: {ex.Message}"); }
        Console.WriteLine("[AudioBootstrap] no current audio package: the first-run screen will ask for the ROM.");
    }

    /// <summary>
    /// Opens the system file dialog to pick the cartridge (called by the first-run settings
    /// screen). Cancelling leaves the game playable. F12 asks again later.
    /// </summary>
    public static void PromptForRom()
    {
        // An extraction in progress suppresses the dialog entirely.
        if (IsRunning) return;
        Console.WriteLine("[AudioBootstrap] no audio package: asking for the cartridge.");
        if (!RomPicker.IsAvailable)
        {
            Console.WriteLine("[AudioBootstrap] no file dialog on this system — drop the .rom/.zip on the window or set KINGSVALLEY_ROM=<path>.");
            SdlMessageBox.Show("King's Valley II — cartridge needed",
                "No file dialog is available on this system.\n\n" +
                "Drag the King's Valley II cartridge (.rom or .zip) onto the game window, " +
                "or start the game with KINGSVALLEY_ROM=<path>.", true);
            return;
        }
        string chosen = RomPicker.Pick("Select your King's Valley II cartridge (.rom or .zip)");
        // An empty or blank choice means the dialog was cancelled.
        if (string.IsNullOrWhiteSpace(chosen)) { Console.WriteLine("[AudioBootstrap] cancelled — the game runs without audio; F12 asks again."); return; }
        StartFrom(chosen);
    }

    /// <summary>
    /// Turns Start's error into a log line so interactive callers never see a failure result.
    /// </summary>
    private static void StartFrom(string romPath)
    {
        if (!Start(romPath, out string error)) { Console.WriteLine($"[AudioBootstrap] cannot start: {error}"); return; }
        Console.WriteLine($"[AudioBootstrap] extracting cartridge content from {Path.GetFileName(romPath)} (runs in the background; existing current audio is reused).");
    }

    /// <summary>Dropping a plain cartridge file (.rom or .zip) starts the extraction.</summary>
    public static bool AcceptDrop(string path)
    {
        // Only the existence of the file and its extension are checked here; its contents are
        // judged later by LoadProfile inside Start.
        if (IsRunning || !File.Exists(path)) return false;
        string extension = Path.GetExtension(path);
        if (!extension.Equals(".rom", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)) return false;
        Console.WriteLine($"[AudioBootstrap] cartridge dropped: {Path.GetFileName(path)}");
        StartFrom(path);
        return true;
    }

    /// <summary>
    /// Returns the audio result, or null when audio was skipped, cancelled or failed. Every exit
    /// path passes through the finally block, which publishes the report and releases the task.
    /// </summary>
    private static ExtractionResult Run(RomExtractionOptions options, CancellationToken token)
    {
        // The report is written in finally, so it covers every early exit too.
        var stopwatch = Stopwatch.StartNew();
        // Set only once the working ROM has been read; while it is null, the report records an
        // empty SHA-1.
        byte[] raw = null;
        // Outcome starts as "failed", so any exception other than cancellation is reported that
        // way unless graphics sets a real outcome.
        string pendingPath = null, outcome = "failed";
        string failureReason = null;
        string extractedDirectory = null;
        string romName = Path.GetFileName(options.RomPath);
        string note = null;
        string pendingAudio = null;
        try
        {
            string originalRomPath = RomFile.Resolve(options.RomPath);
            // Prepare may return a different working ROM; status lines from it go to the shared
            // status.
            string workingRomPath = ContestEnglishPatch.Prepare(
                originalRomPath,
                CollectionRoot,
                line => { lock (Gate) _status = line; },
                token);
            byte[] workingRom = File.ReadAllBytes(workingRomPath);
            // Only a changed working ROM gets a note, recording the SHA-1 of both the original and
            // the working file.
            if (!string.Equals(workingRomPath, originalRomPath, StringComparison.Ordinal))
                note =
                    "English translation by Example Translator and contributors (enhancement patch v1.1). Original cartridge preserved: SHA-1 "
                    + Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(originalRomPath))).ToLowerInvariant()
                    + ". Working cartridge SHA-1 "
                    + Convert.ToHexString(SHA1.HashData(workingRom)).ToLowerInvariant()
                    + ". Complete original patch archive and license are bundled. Source: "
                    + ContestEnglishPatch.ArchiveUrl;
            options.RomPath = workingRomPath;
            // The profile is matched again against the working bytes, because they may differ from
            // the file Start checked.
            options.Profile = LoadProfile(workingRom);
            raw = workingRom;
            string packagePath = AudioPackageForVariant(options.Profile.Variant);
            pendingPath = packagePath;
            ExtractionResult result = null;

            // Audio extraction is skipped when the package at the final path is already current
            // for this profile and the working ROM's hash.
            if (!RomExtractionProfiles.IsCurrentPackage(packagePath, options.Profile, Convert.ToHexString(SHA1.HashData(workingRom))))
            {
                result = DirectRomExtractor.Extract(
                    options,
                    line => { lock (Gate) _status = line; Console.WriteLine("[AudioBootstrap] " + line); },
                    (index, count) => { lock (Gate) _progress = Math.Min(0.4, 0.4 * index / Math.Max(1, count)); },
                    token);
                // Cancellation is checked before anything is written, so a cancelled extraction
                // leaves no attempt folder.
                token.ThrowIfCancellationRequested();

                // Each attempt gets its own GUID folder beside the package, so a failed or partial
                // attempt never overwrites the current audio.
                string outcomeRoot = Path.Combine(Path.GetDirectoryName(packagePath), "attempts", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outcomeRoot);
                string attempt = Path.Combine(outcomeRoot, "audio.pending");
                result.Library.Save(attempt);
                pendingAudio = attempt;
                pendingPath = attempt;
                // Diagnostics are stored beside the pending audio so both can be promoted
                // together.
                File.WriteAllText(Path.Combine(outcomeRoot, "capture-report.json"), System.Text.Json.JsonSerializer.Serialize(result.Diagnostics, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            else
            {
                lock (Gate) { _status = "audio already extracted [OK]"; _progress = 0.4; }
            }
            token.ThrowIfCancellationRequested();

            // The environment variable overrides the stage count only when it parses as an
            // integer; otherwise the variant's own campaign count is used.
            int stages = int.TryParse(Environment.GetEnvironmentVariable("KINGSVALLEY_EXTRACT_STAGES"), out int parsed)
                ? parsed : CartridgeVariants.StageCount(options.Profile.Variant);
            var graphics = GraphicsExtractionCoordinator.Extract(
                GraphicsExtractionContext.Create(workingRom, options.Profile.Variant, CollectionRoot, stages), line =>
                { lock (Gate) _status = line; }, token, progress => { lock (Gate) _progress = 0.4 + 0.6 * progress; });
            extractedDirectory = graphics.Directory; LastGraphicsAttemptDirectory = graphics.Directory;
            outcome = graphics.Manifest.Outcome;
            // Only a ready graphics attempt replaces the current audio package.
            if (graphics.Manifest.Ready)
            {
                if (pendingAudio is not null)
                {
                    // Overwriting moves replace the current package and its capture report, and
                    // pendingPath then points the report at the promoted file.
                    File.Move(pendingAudio, packagePath, true);
                    string source = Path.Combine(Path.GetDirectoryName(pendingAudio), "capture-report.json");
                    string destination = Path.Combine(Path.GetDirectoryName(packagePath), "capture-report.json");
                    File.Move(source, destination, true);
                    pendingPath = packagePath;
                }
                // Atlases are only flagged here; GameAssets reloads them lazily on the next
                // access.
                GameAssets.Invalidate();
            }
            // Progress reaches 1 even when graphics is not ready; Status tells the two cases
            // apart.
            lock (Gate) { _progress = 1; _status = graphics.Manifest.Ready ? "Extraction complete" : "Graphics " + outcome + "; see the extraction report for missing components"; }
            Console.WriteLine($"[AudioBootstrap] attempt {outcome}: {_status} -> {packagePath}");
            return result;
        }
        catch (OperationCanceledException) { outcome = "cancelled"; lock (Gate) _status = "cancelled"; Console.WriteLine("[AudioBootstrap] extraction cancelled."); return null; }
        catch (Exception ex) { failureReason = Garmetix.MsxGraphics.Extraction.ExtractionError.Describe(ex); lock (Gate) _status = failureReason; Console.WriteLine($"[AudioBootstrap] extraction failed: {ex}"); return null; }
        finally
        {
            try
            {
                // Start always sets a profile before launching, so the variant is available even
                // after an early failure.
                string variant = options.Profile.Variant;
                // If Run failed before any package path was known, the report falls back to the
                // variant's package path.
                string pendingPackage = pendingPath ?? AudioPackageForVariant(variant);
                // The report folder sits two levels above the package file: a package at
                // root/a/b/audio.msxaudio reports into root/a/Report.
                string reportDirectory = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(AudioPackageForVariant(variant))), "Report");
                string romSha1 = raw is null ? String.Empty : Convert.ToHexString(SHA1.HashData(raw)).ToLowerInvariant();
                string reportPath = ExtractionReportBuilder.Build(
                    new ExtractionReportRequest(
                        extractedDirectory ?? GraphicsDirectoryForVariant(variant),
                        pendingPackage,
                        reportDirectory,
                        romName,
                        romSha1,
                        options.Profile.Variant ?? "unknown",
                        outcome,
                        stopwatch.Elapsed.TotalSeconds,
                        failureReason,
                        note),
                    line => Console.WriteLine("[ExtractionReport] " + line));
                // Published under the lock for the result popup, even when the run failed.
                lock (Gate) _lastReportPath = reportPath;
                // The gallery shows what a completed extraction produced.
                if (outcome == "completed" && extractedDirectory is not null)
                    ExtractionPreview.Build(extractedDirectory, pendingPackage, raw, line => Console.WriteLine("[ExtractionReport] " + line));
            }
            catch (Exception reportEx) { Console.WriteLine("[ExtractionReport] could not write report: " + reportEx.Message); }
            // Handlers receive true only for the "completed" outcome. The inner finally clears and
            // disposes the task state even if a handler throws.
            try { Completed?.Invoke(outcome == "completed"); }
            finally { lock (Gate) { _task = null; _cts?.Dispose(); _cts = null; } }
        }
    }

    /// <summary>
    /// Rejects one specific known hash, any ROM without a registered profile, and profiles for
    /// another game, each with an InvalidDataException whose message becomes Start's error.
    /// </summary>
    internal static RomExtractionProfile LoadProfile(byte[] rom)
    {
        if (Convert.ToHexString(SHA1.HashData(rom)).Equals("c4e138d533525d4b9064b2c265c4d2fdc5fa898d", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This is the known I/O-mapped conversion, with reordered banks and no standard AB cartridge header. Its loader and custom port mapping are not implemented yet. Use a verified original cartridge revision; renaming this file will not change its format.");
        RomExtractionProfile profile = RomExtractionProfiles.FindForRom(rom)
            ?? throw new InvalidDataException("This cartridge revision is not supported yet (SHA-1 " + Convert.ToHexString(SHA1.HashData(rom)) + "). Its sound driver must be verified before extraction.");
        if (profile.GameId != "kings-valley-2") throw new InvalidDataException("Not a King's Valley II audio profile.");

        // An optional comma-separated ID filter turns the run into a partial extraction; for
        // example "3, 7,x" gives IDs 3 and 7, and "x" is skipped.
        string env = Environment.GetEnvironmentVariable("KINGSVALLEY_EXTRACT_IDS");
        if (!string.IsNullOrWhiteSpace(env))
        {
            var ids = new List<int>();
            foreach (string part in env.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(part, out int id)) ids.Add(id);
            // A value in which no entry parses leaves the profile unfiltered.
            if (ids.Count > 0)
            {
                Console.WriteLine("[AudioBootstrap] id filter: " + string.Join(", ", ids));
                profile.Ids = ids;
                profile.PartialExtraction = true;
            }
        }
        return profile;
    }
}
