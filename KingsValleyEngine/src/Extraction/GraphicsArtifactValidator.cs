/*
 * Builds a manifest for an extraction output directory by running a series of named checks, chosen
 * by cartridge variant, over stage JSON, screens, block or mural tables, editor backgrounds, the
 * sprite atlas, mechanism frames and MSX1 animation data. Each check is wrapped so that a thrown
 * exception becomes a "missing-or-invalid" entry and validation continues. The stage checks fill
 * animationRooms, and the later MSX1 editor-background and pattern-animation checks read it, so
 * stage checks must run first. Finally every file except the manifest is hashed with SHA-256, and
 * the manifest is ready only if every recorded check is "valid".
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxGraphics.Extraction;
using KingsValley.Core.Screens;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using Garmetix.MsxGraphics.Video;

namespace KingsValley.Engine.Extraction;

/// <summary>Validates structure and records a byte inventory without making a fidelity claim.</summary>
public static class GraphicsArtifactValidator
{
    public static GraphicsExtractionManifest Validate(
        GraphicsExtractionContext context,
        string directory)
    {
        var result = new GraphicsExtractionManifest
        {
            Variant = context.Variant,
            RomSha1 = context.RomSha1,
            StageLimit = context.StageLimit,
            ProfileRevision = KingsValleyGraphicsProfiles.Revision(context.Variant)
        };
        // Room keys such as "s03_r07", added only for MSX1 stages that pass their identity check;
        // for other variants this stays empty, and its only readers are the MSX1-only checks.
        var animationRooms = new HashSet<string>(StringComparer.Ordinal);
        // Runs one check synchronously and records "valid" on success; any other exception except
        // out-of-memory and cancellation is turned into a "missing-or-invalid" entry, so one bad
        // file never stops the remaining checks, while cancellation still escapes from Validate.
        void Check(string name, Action action)
        {
            try
            {
                action();
                result.Checks.Add(new GraphicsCheck(name, "valid",
                    "Structurally validated; pixel fidelity requires a separate reference comparison."));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and
                not OperationCanceledException)
            {
                result.Checks.Add(new GraphicsCheck(name, "missing-or-invalid",
                    ExtractionError.Describe(exception)));
            }
        }
        void RequireScreen(string path)
        {
            var screen = ScreenAssembler.DecodeFile(Path.Combine(directory, path));
            // A screen whose every palette index is 0 or 1 counts as blank.
            if (screen.Indices.All(pixel => pixel < 2)) throw new InvalidDataException(
                "Required screen is blank: " + path);
            // The height rule only applies to 256-pixel-wide screens: for "msx2", 256x212 and
            // 256x32 pass but 256x192 fails, while narrower screens skip the height test entirely.
            int expectedHeight = context.Variant == "msx1" ? 192 : 212;
            if (screen.Width == 256 && screen.Height != expectedHeight && screen.Height != 32) throw new
                InvalidDataException("Unexpected screen height: " + path);
        }
        for (int number = 1; number <= CartridgeVariants.StageCount(context.Variant); number++)
        {
            int localNumber = number;
            Check($"stage-{localNumber:00}", () =>
            {
                var stage = StageLoader.LoadFile(Path.Combine(directory, "Levels",
                    $"stage{localNumber:00}.json"));
                // Each room must hold 32 by 24 = 768 cells, and the number stored in the file must
                // match its file name, so stage03.json holding stage 4 fails.
                if (stage.Number != localNumber || stage.Rooms.Count == 0 ||
                    stage.Rooms.Any(room => room.Cells.Length != 32 * 24))
                    throw new InvalidDataException("Stage identity or room inventory is invalid.");
                // Only MSX1 validates per-room dump screens and records room keys for the later
                // name-table and animation checks.
                if (context.Variant != "msx1") return;
                foreach (var room in stage.Rooms)
                {
                    animationRooms.Add($"s{localNumber:00}_r{room.Index:00}");
                    RequireScreen($"Rooms/dumps/s{stage.Number:00}_r{room.Index:00}.bin");
                }
            });
        }
        foreach (var name in KingsValleyGraphicsProfiles.RequiredScreens(context.Variant))
        {
            string localName = name;
            Check("screen-" + localName, () => RequireScreen("Screens/" + localName + ".bin"));
        }
        if (context.Variant != "msx1")
        {
            for (int pyramid = 1; pyramid <= 6; pyramid++)
            {
                int capturedPyramid = pyramid;
                Check($"blocks-{pyramid}", () =>
                {
                    var data = File.ReadAllBytes(Path.Combine(directory, "Rooms",
                        $"blocks_p{capturedPyramid}.bin"));
                    // Each of the six pyramid block tables must be exactly 8192 bytes and contain
                    // at least one non-zero byte.
                    if (data.Length != 8192 || data.All(value => value == 0)) throw new
                        InvalidDataException("Required block table is missing, truncated or blank.");
                });
            }
            foreach (var name in new[] { "murals", "decorations", "palettes", "animations" })
            {
                string localName = name;
                Check("table-" + localName, () =>
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory,
                        "Rooms", localName + ".json")));
                    // Only the root kind is checked; the table contents are not inspected here.
                    if (document.RootElement.ValueKind != JsonValueKind.Object) throw new
                        InvalidDataException("Invalid room table.");
                });
            }
        }
        else
        {
            Check("murals", () =>
            {
                // The MSX1 mural file must be exactly 6144 bytes, which the message treats as six
                // tables of 1024 bytes each.
                if (File.ReadAllBytes(Path.Combine(directory, "Rooms", "murals.bin")).Length != 6144)
                    throw new InvalidDataException("Expected six native mural tables.");
            });
        }
        if (context.Variant == "msx1")
        {
            Check("editor-backgrounds", () =>
            {
                string backgrounds = Path.Combine(directory, "Rooms", "Backgrounds");
                for (int pyramid = 1; pyramid <= 6; pyramid++)
                {
                    // Each pyramid snapshot must be 0x4000 + 8 = 16392 bytes.
                    if (File.ReadAllBytes(Path.Combine(backgrounds, $"p{pyramid}.vdp")).Length !=
                        0x4000 + 8)
                        throw new InvalidDataException("Invalid native editor VDP snapshot.");
                    // Every pyramid needs a 768-byte name table for each room key gathered by the
                    // stage checks plus "odd" and "even"; if a stage check failed early, its rooms
                    // are not required here.
                    foreach (string phase in animationRooms.Concat(["odd", "even"]))
                    {
                        if (File.ReadAllBytes(Path.Combine(backgrounds, $"p{pyramid}", phase +
                            ".names")).Length != 32 * 24) throw new InvalidDataException("Invalid " +
                            "native editor name table.");
                    }
                }
            });
        }
        Check("atlas", () =>
        {
            // If the image or atlas cannot be read, none of the sprite checks run and only the
            // "atlas" entry records the failure.
            var atlasImage = Garmetix.MsxGraphics.Formats.PngRgba.Decode(File.ReadAllBytes(
                Path.Combine(directory, "Art", "kv2.png")));
            var regions = Garmetix.MsxGraphics.Formats.AtlasInventory.Read(
                File.ReadAllText(Path.Combine(directory, "Art", "kv2.atlas")), atlasImage)
                .ToDictionary(r => r.Name, StringComparer.Ordinal);
            foreach (string name in KingsValleyGraphicsProfiles.RequiredSprites(context.Variant))
            {
                string localName = name;
                // Sprite checks are nested but record their own entries; a missing sprite does not
                // fail the enclosing atlas check, because Check catches it internally.
                Check("sprite-" + localName, () =>
                {
                    if (!regions.TryGetValue(localName, out var region) ||
                        region.VisiblePixels == 0) throw new InvalidDataException(
                        "Required sprite is missing or transparent: " + localName);
                });
            }
            // The marker file fails the atlas check even when every sprite passed, after the
            // sprite entries are already recorded.
            if (File.Exists(Path.Combine(directory, "Art", "kv2.generated")))
                throw new InvalidDataException("Procedural atlas markers are not accepted.");
        });
        // MSX2 variants check six pyramids with per-pyramid names (for example
        // "mechanism-p3-2-1-2" for pyramid 3, direction 1, frame 2); MSX1 checks one set with the
        // shorter prefix.
        for (int pyramid = 1; pyramid <= (context.Variant != "msx1" ? 6 : 1); pyramid++)
        {
            int capturedPyramid = pyramid;
            string prefix = context.Variant != "msx1" ? $"mechanism-p{pyramid}-" : "mechanism-";
            string MechanismPath(string name) => Path.Combine(directory, "Rooms",
                KingsValleyGraphicsProfiles.MechanismPath(context.Variant, capturedPyramid, name));
            // Per pyramid this yields 4 type-1 frames, 8 type-2 frames over two directions, and
            // one type-4 frame, so 13 checks.
            for (int frame = 0; frame < 4; frame++)
            {
                int localFrame = frame;
                Check($"{prefix}1-{frame}", () =>
                {
                    if (File.ReadAllBytes(MechanismPath($"mechanism_t1_p{localFrame}.bin")).Length !=
                        192) throw new InvalidDataException(
                        "Expected a native 16 by 24 mechanism frame.");
                });
                for (int direction = 0; direction < 2; direction++)
                {
                    int localDirection = direction;
                    Check($"{prefix}2-{direction}-{frame}", () =>
                    {
                        if (File.ReadAllBytes(MechanismPath(
                                $"mechanism_t2_d{localDirection}_p{localFrame}.bin")).Length != 192)
                            throw new InvalidDataException(
                                "Expected a native 16 by 24 mechanism frame.");
                    });
                }
            }
            Check(prefix + "4", () =>
            {
                if (File.ReadAllBytes(MechanismPath("mechanism_t4.bin")).Length != 128)
                    throw new InvalidDataException("Expected a native 32 by 8 mechanism frame.");
            });
        }
        if (context.Variant == "msx1")
        {
            Check("pattern-animations", () =>
            {
                Msx1PatternAnimations.ValidateFile(Path.Combine(directory, "Rooms",
                    "animations.json"), animationRooms);
            });
        }
        if (context.Variant == "msx1")
        {
            Check("intro-animation", () =>
            {
                var animation = NativeActorAnimation.Load(Path.Combine(directory, "Screens",
                    "intro_vick.json"));
                var picture = ScreenAssembler.DecodeFile(Path.Combine(directory, "Screens",
                    "intro_vick.bin"));
                // The strip must be 16 pixels wide per pose (5 poses means 80 pixels), 32 high
                // with alpha, and frame backgrounds may only be 0 or 1, with at least one frame
                // using 1.
                if (animation.FramesPerSecond != 60 || animation.FrameWidth != 16 ||
                    animation.FrameHeight != 32 || picture.Width != animation.PoseCount * 16 ||
                    picture.Height != 32 || !picture.HasAlpha ||
                    animation.Frames.Any(frame => frame.Background > 1) ||
                    !animation.Frames.Any(frame => frame.Background == 1))
                    throw new InvalidDataException("The native MSX1 intro timeline does not " +
                        "match its sprite strip.");
            });
        }
        // A reduced stage scope adds a "partial" entry, which is not "valid", so Ready is false
        // whenever StageLimit is below the full stage count.
        if (context.StageLimit != CartridgeVariants.StageCount(context.Variant))
            result.Checks.Add(new GraphicsCheck("scope", "partial",
                "Diagnostic stage subsets never replace a complete generation."));
        // Ordinal sorting keeps the artifact list in the same order regardless of file-system
        // enumeration; paths are stored relative with forward slashes.
        foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal))
        {
            // The manifest file itself is left out of its own inventory.
            if (Path.GetFileName(path) == "graphics-manifest.json") continue;
            using var stream = File.OpenRead(path);
            result.Artifacts.Add(new GraphicsArtifact(Path.GetRelativePath(directory, path)
                .Replace('\\', '/'), stream.Length,
                Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                "Produced by the isolated cartridge recipe; structural validation is recorded " +
                "separately."));
        }
        result.Ready = result.Checks.All(check => check.State == "valid");
        result.Outcome = result.Ready ? "completed" : "partial";
        return result;
    }
}
