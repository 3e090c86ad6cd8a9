/*
 * Builds an extraction report for one ROM and variant, writes it as indented JSON and as HTML into
 * the report directory, and returns the HTML path. Build gathers notices from the request, the
 * supported-cartridge table and the graphics manifest. It then fills files, pictures and sheets
 * through CollectGraphics and re-hashes the manifest's listed artifacts. Last, CollectAudio
 * renders WAV previews into a media subfolder. Every step mutates one shared
 * ExtractionReportDocument, so the integrity pass must follow CollectGraphics. Output files go
 * through a temporary file and a replacing move.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garmetix.MsxAudio.Songs;
using KingsValley.Core.Screens;
using Garmetix.MsxGraphics;
using Garmetix.MsxGraphics.Extraction;
using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Reports;

namespace KingsValley.Engine.Extraction;

public static partial class ExtractionReportBuilder
{
    /// <summary>
    /// The optional log receives progress lines. The return value is the full path of the
    /// index.html written at the end.
    /// </summary>
    public static string Build(ExtractionReportRequest request, Action<string>? log = null)
    {
        var report = new ExtractionReportDocument {
            GameTitle = "King's Valley II",
            Variant = request.Variant,
            RomName = request.RomName,
            RomSha1 = request.RomSha1,
            Outcome = request.Outcome,
            ElapsedSeconds = request.ElapsedSeconds
        };
        // Created first so that both report files and CollectAudio's media subfolder have a parent
        // directory.
        Directory.CreateDirectory(request.ReportDirectory);
        // The hash is matched ignoring case. An unknown ROM yields null, so no source-limitation
        // notice is added.
        var entry = SupportedCartridges.All.FirstOrDefault(entry => entry.Sha1.Equals(request.RomSha1, StringComparison.OrdinalIgnoreCase));
        if (entry?.SourceWarning is not null) report.Notices.Add("Source cartridge limitation: " + entry.SourceWarning);
        if (request.PreparationNotice is not null) report.Notices.Add(request.PreparationNotice);
        if (request.Variant == "msx2-contest") {
            report.Notices.Add("Contest contains four publications with five independent author challenges each. " +
                               "Its native publication, author and SCREEN SELECT menus are extracted as thirty binary frames, including six visual themes. " +
                               "The native CONGRATULATION screen follows door entry and the closing curtain, preserves the live score HUD, " +
                               "and returns to publication selection after 360 logic calls. " +
                               "The framed artwork is the edition title, not a separate winner certificate.");
        }
        if (request.Variant == "msx2")
        {
            // One specific ROM hash selects the first wording; every other msx2 ROM gets the
            // generic text.
            report.Notices.Add(request.RomSha1.Equals("89d96d4b92d9a1c220cae0240cf0c00f310d14aa", StringComparison.OrdinalIgnoreCase)
                ? "The FRS MSX2 revision supplies its own English title artwork. The native title is extracted from this cartridge; no MSX1 title is borrowed."
                : "This MSX2 revision supplies its native title artwork. Optional title-language selection uses only the screens available in the current cartridge generation.");
        }
        if (request.Outcome is "existing")
            report.Notices.Add("This report was rebuilt from available files. No new extraction was performed to generate this view.");
        if (!string.IsNullOrWhiteSpace(request.Failure))
            report.Notices.Add("The run did not finish: " + request.Failure);
        var manifest = GraphicsExtractionManifest.Read(request.GraphicsDirectory);
        // The manifest counts only when variant and SHA-1 both match exactly and case-sensitively,
        // unlike the case-insensitive lookup above. A missing manifest also takes this branch.
        if (manifest is null || manifest.Variant != request.Variant || manifest.RomSha1 != request.RomSha1) {
            report.Notices.Add("These graphics have no matching cartridge manifest. Their individual origin is unverified; legacy cache files are shown only for inspection.");
        } else {
            report.Notices.Add("Graphics were produced in a cartridge-specific generation. Structural checks do not establish pixel fidelity against the original.");
            foreach (var check in manifest.Checks)
                report.Checks.Add(new ReportCheck(check.Component, check.State, check.Detail));
            // Any state other than "valid" is counted. For example, two "warning" checks and one
            // "invalid" check give 3.
            var uncertain = manifest.Checks.Count(c => c.State != "valid");
            if (uncertain > 0) report.Notices.Add($"{uncertain} graphics checks need attention. Expand the validation details below for the complete inventory.");
            if (!manifest.Ready) report.Notices.Add("Incomplete graphics were not published as a playable generation.");
        }
        // This must run before the integrity loop below, because that loop reads report.Files.
        CollectGraphics(request.GraphicsDirectory, report);
        if (manifest is not null && manifest.Variant == request.Variant && manifest.RomSha1 == request.RomSha1) {
            // File names in report.Files must be unique here, or ToDictionary throws.
            var artifacts = report.Files.ToDictionary(f => f.Name, StringComparer.Ordinal);
            foreach (var expected in manifest.Artifacts) {
                // An artifact stays unflagged only when found by exact path with the same byte
                // count and the same SHA-256, ignoring case. Files absent from the manifest are
                // not checked.
                if (!artifacts.TryGetValue(expected.Path, out var actual) || actual.Bytes != expected.Bytes ||
                    !string.Equals(actual.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    report.Checks.Add(new ReportCheck("integrity-" + expected.Path, "invalid", "The file is missing or differs from its generation hash."));
            }
            if (report.Checks.Any(c => c.Component.StartsWith("integrity-", StringComparison.Ordinal)))
                report.Notices.Add("Some files changed after this generation was created. See the integrity checks below; the snapshot's original validation no longer establishes their current integrity.");
        }
        CollectAudio(request, report, log);
        // Rendering happens before either write, so a rendering exception leaves any earlier
        // report files untouched.
        var html = HtmlExtractionReport.Render(report);
        AtomicWrite(Path.Combine(request.ReportDirectory, "report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        var htmlPath = Path.Combine(request.ReportDirectory, "index.html");
        AtomicWrite(htmlPath, html);
        log?.Invoke($"report: {report.Pictures.Count} previews, {report.Sounds.Count} sounds, {report.Files.Count} files → {htmlPath}");
        return htmlPath;
    }

    /// <summary>
    /// Any other group, null included, falls into characters and objects.
    /// </summary>
    static string Category(string group) => group switch {
        "Levels" => "Stages",
        "Rooms" => "Rooms and scenery",
        "Screens" => "Screens",
        _ => "Characters and objects"
    };

    /// <summary>
    /// The length comes from the open stream, and hashing reads the same stream from its start. The
    /// digest is stored as lowercase hex.
    /// </summary>
    static ReportArtifact Artifact(string path, string name, string category, string detail)
    {
        using var stream = File.OpenRead(path);
        return new(
            name,
            category,
            stream.Length,
            Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
            detail);
    }

    /// <summary>
    /// The atlas text file holds three-line records: a name, an "x,y,width,height" line and a third
    /// line that is never read. The whole PNG at the same path is embedded once as a data-URI sheet
    /// under key, and each region becomes a picture that refers to that key with its offsets.
    /// </summary>
    static void CollectAtlas(string file, ExtractionReportDocument report, string key)
    {
        var texture = Path.ChangeExtension(file, ".png");
        if (!File.Exists(texture)) throw new InvalidDataException("The atlas texture was not found.");
        var bytes = File.ReadAllBytes(texture);
        // The file is rejected before decoding if it is shorter than 24 bytes or its first eight
        // bytes differ from the fixed signature.
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new InvalidDataException("The atlas texture is not a valid PNG.");
        var pixels = PngRgba.Decode(bytes);
        var width = pixels.Width;
        var height = pixels.Height;
        report.Sheets.Add(new ReportSheet(key, "data:image/png;base64," + Convert.ToBase64String(bytes)));
        var names = new HashSet<string>(StringComparer.Ordinal);
        var transparent = new List<string>();
        var duplicates = new List<string>();
        var lines = File.ReadAllLines(file);
        var count = 0;
        for (var i = 0; i + 2 < lines.Length; i += 3)
        {
            var name = lines[i].Trim();
            var parts = lines[i + 1].Split(',');
            // Malformed coordinate lines are skipped silently and not counted, while well-formed
            // but out-of-range regions throw below.
            if (parts.Length != 4) continue;
            if (!parts.All(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) continue;
            var numbers = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            // The long casts keep the sums from wrapping. For a 256-wide texture, x=250 with width
            // 8 gives 258 > 256 and throws.
            if (numbers[0] < 0 || numbers[1] < 0 || numbers[2] <= 0 || numbers[3] <= 0 || numbers[0] + (long)numbers[2] > width || numbers[1] + (long)numbers[3] > height)
                throw new InvalidDataException("An atlas region extends beyond its texture.");
            var opaque = pixels.VisiblePixels(numbers[0], numbers[1], numbers[2], numbers[3]);
            // The first use of a name is not flagged, only later repeats. A duplicate notice takes
            // precedence over the transparent one, but both lists still record the name.
            var duplicate = !names.Add(name);
            string? notice = duplicate ? "Duplicate atlas name; runtime lookup is ambiguous" : opaque == 0 ? "Fully transparent sprite; review required" : null;
            if (opaque == 0) transparent.Add(name);
            if (duplicate) duplicates.Add(name);
            report.Pictures.Add(new ReportPicture(name, "Characters and objects · " + Path.GetFileName(Path.GetDirectoryName(file)), numbers[2], numbers[3], null, null, key, numbers[0], numbers[1], opaque, notice));
            count++;
        }
        if (transparent.Count > 0)
            report.Notices.Add($"Atlas {Path.GetFileName(Path.GetDirectoryName(file))}: {transparent.Count} fully transparent regions: {string.Join(", ", transparent)}. Blankness alone does not establish that an animation slot is intentionally unused.");
        if (duplicates.Count > 0)
            report.Notices.Add($"Atlas {Path.GetFileName(Path.GetDirectoryName(file))}: {duplicates.Count} duplicate names. New generations reject ambiguous atlases.");
        // This notice uses the atlas file name, while the two above use its directory name.
        if (count == 0) report.Notices.Add("Atlas " + Path.GetFileName(file) + " contains no recognized regions.");
    }

    /// <summary>
    /// Audio is listed only from a package whose identity matches this game, variant and ROM. Each
    /// problem becomes a notice instead of stopping the report.
    /// </summary>
    static void CollectAudio(ExtractionReportRequest request, ExtractionReportDocument report, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(request.AudioPackagePath) || !File.Exists(request.AudioPackagePath))
        {
            report.Notices.Add("The audio package is not yet available for this version.");
            return;
        }
        try
        {
            using var package = MsxAudioLibrary.Load(request.AudioPackagePath);
            var identity = package.Manifest.Identity;
            // A null identity fails the first comparison, so the later checks never dereference
            // it.
            if (identity?.GameId != "kings-valley-2" || identity.Variant != request.Variant ||
                !string.Equals(identity.RomSha1, request.RomSha1, StringComparison.OrdinalIgnoreCase))
            {
                report.Notices.Add("The audio package does not match this ROM and version. It was not included in the catalog.");
                return;
            }
            if (!identity.Complete) report.Notices.Add("This audio package is a partial diagnostic extraction.");
            // The package entry is added just before it is read back through [^1]. The first 16
            // hex characters of its SHA-256 prefix every WAV name, so a changed package produces
            // new preview files instead of reusing old ones.
            report.Files.Add(Artifact(request.AudioPackagePath, "Audio/audio.msxaudio", "Audio", "Package identified by ROM and version"));
            var version = report.Files[^1].Sha256[..16];
            var mediaDirectory = Path.Combine(request.ReportDirectory, "media");
            Directory.CreateDirectory(mediaDirectory);
            // Songs come first, then clips. Each gets a ReportSound even when its preview fails.
            foreach (var song in package.Songs.Concat<MsxAudioSong>(package.Clips))
            {
                string? media = null;
                try
                {
                    // The file name comes from a hash of the id, so the id's characters never
                    // reach the file system.
                    var songHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(song.Id))).ToLowerInvariant();
                    var fileName = version + "_" + songHash[..16] + ".wav";
                    var wavePath = Path.Combine(mediaDirectory, fileName);
                    var reportType = request.Outcome;
                    // Previews are rendered only for "completed" or "existing" runs, and only when
                    // the WAV is missing or no larger than the 44-byte header WriteWave emits.
                    if (reportType is "completed" or "existing" && (!File.Exists(wavePath) || new FileInfo(wavePath).Length <= 44))
                    {
                        log?.Invoke("audio preview: " + song.Name);
                        var vgm = package.LoadVgm(song);
                        // A looping song renders its intro plus one loop. For example, LoopStart
                        // 3.5 and LoopSeconds 20 give 23.5 seconds. NaN, zero and anything over
                        // 600 seconds are rejected.
                        var requestedDuration = song.Loop ? song.LoopStart + song.LoopSeconds : song.Seconds;
                        if (!double.IsFinite(requestedDuration) || requestedDuration <= 0 || requestedDuration > 600)
                            throw new InvalidDataException("Preview duration is outside the supported limit.");
                        var audio = Garmetix.MsxAudio.Mixing.MsxSoundRenderer.Render(vgm, Garmetix.MsxAudio.Mixing.AudioProfile.Original.WithOversample(1), 22050,
                            0, requestedDuration);
                        // A peak of zero means a silent render, which is treated as a failure.
                        if (audio.Peak <= 0) throw new InvalidDataException("The preview produced no audio.");
                        WriteWave(wavePath, audio);
                    }
                    // A usable file from an earlier run is also linked, using a path relative to
                    // the report directory.
                    if (File.Exists(wavePath) && new FileInfo(wavePath).Length > 44)
                        media = "media/" + fileName;
                }
                catch (Exception error) when (error is InvalidDataException or IOException or ArgumentException or InvalidOperationException)
                {
                    // Only these exception types are caught per song, so one failed preview does
                    // not stop the remaining songs.
                    report.Notices.Add("The preview for " + song.Name + " could not be generated: " + ExtractionError.Describe(error));
                }
                // Null tags become an empty string.
                report.Sounds.Add(new ReportSound(song.Id, FriendlySound(song.Id), song.OriginalId, song.Music, song.Seconds, song.Loop, song.LoopStart, song.LoopSeconds, media, string.Join(" · ", song.Tags ?? [])));
            }
            // The diagnostics file sits beside the package, and its root must be a JSON array. Any
            // other root makes EnumerateArray throw InvalidOperationException, which the outer
            // catch reports even though the sounds are already listed.
            var diagnostics = Path.Combine(Path.GetDirectoryName(request.AudioPackagePath)!, "capture-report.json");
            if (File.Exists(diagnostics))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(diagnostics));
                var silent = document.RootElement.EnumerateArray()
                    .Count(e => e.TryGetProperty("Silent", out var flag) && flag.ValueKind == JsonValueKind.True);
                if (silent > 0) report.Notices.Add($"{silent} control commands or silent entries were recorded in diagnostics and are not listed as playable sounds.");
            }
        }
        catch (Exception error) when (error is InvalidDataException or IOException or ArgumentException or InvalidOperationException or JsonException)
        {
            // An exception outside these types propagates out of Build.
            report.Notices.Add("Could not open the audio catalog: " + ExtractionError.Describe(error));
        }
    }

    /// <summary>
    /// Exact ids are matched before the stage_ guard. Stage ids use only their last character, so
    /// "stage_b" gives "Stage theme · B" and "stage_10" gives "Stage theme · 0". Other ids are
    /// title-cased in en-US, so "boss_alarm" becomes "Boss Alarm".
    /// </summary>
    static string FriendlySound(string id) => id switch
    {
        "title" => "Opening",
        "menu" => "Menu",
        "pickup" => "Item pickup",
        "jump" => "Jump",
        "enemy_fall" => "Enemy falling",
        "enemy_land" => "Enemy landing",
        "ending" => "Ending",
        "player_land" => "Explorer landing",
        "dig_shovel" => "Shovel digging",
        "puzzle" => "Puzzle",
        "dig_drill" => "Drilling",
        "dig_pickaxe" => "Pickaxe digging",
        "dig_hammer" => "Hammer strike",
        "extra_life" => "Extra life",
        "pick_soulstone" => "Soulstone pickup",
        "ending_final" => "Final sequence theme",
        "ending_flash" => "Ending flash",
        "ending_stamp" => "Ending stamp",
        "ending_count" => "Ending count",
        "ending_danger" => "Ending danger",
        "ending_key" => "Ending key",
        "enemy_spawn" => "Enemy spawning",
        "player_fall" => "Explorer falling",
        "enemy_hit" => "Enemy impact",
        "coffin_pull" => "Pulling the sarcophagus",
        "coffin_open" => "Sarcophagus opening",
        "coffin_close" => "Sarcophagus closing",
        "door_enter" => "Entering the door",
        "door_unlocked" => "Door unlocked",
        "secret_reveal" => "Secret revealed",
        "unused_click" => "Unused effect",
        "unused_jingle" => "Unused jingle",
        "unused_tone_02" => "Unused tone · 02",
        "world_map" => "World map",
        "play_start" => "Game start",
        "game_over" => "Game Over",
        _ when id.StartsWith("stage_", StringComparison.Ordinal) => "Stage theme · " + id[^1].ToString().ToUpperInvariant(),
        _ => CultureInfo.GetCultureInfo("en-US").TextInfo.ToTitleCase(id.Replace('_', ' '))
    };

    /// <summary>
    /// The method writes a 44-byte canonical RIFF header declaring 16-bit PCM. The RIFF size is 36
    /// plus the data length. The byte rate is rate × channels × 2, so mono at 22050 Hz gives 44100.
    /// The block align is channels × 2.
    /// </summary>
    static void WriteWave(string path, Garmetix.MsxAudio.Mixing.RenderedAudio pcm)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The using block closes the writer, flushing the data and releasing the handle before
            // the move.
            using (var output = new BinaryWriter(File.Create(temporary)))
            {
                var bytes = pcm.ToPcmBytes();
                output.Write("RIFF"u8);
                output.Write(36 + bytes.Length);
                output.Write("WAVE"u8);
                output.Write("fmt "u8);
                output.Write(16);
                output.Write((short)1);
                output.Write((short)pcm.Channels);
                output.Write(pcm.SampleRate);
                output.Write(pcm.SampleRate * pcm.Channels * 2);
                output.Write((short)(pcm.Channels * 2));
                output.Write((short)16);
                output.Write("data"u8);
                output.Write(bytes.Length);
                output.Write(bytes);
            }
            // An existing preview is replaced. After a successful move the temporary file is gone,
            // so the finally block deletes it only after a failure.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Contents are written as UTF-8 without a byte-order mark, then moved over the target so it
    /// never holds a partially written file.
    /// </summary>
    static void AtomicWrite(string path, string contents)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, contents, new UTF8Encoding(false)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
