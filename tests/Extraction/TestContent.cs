using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Extraction;
using KingsValley.Core.Screens;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;
using KingsValley.Tests.Core;

namespace KingsValley.Tests.Extraction;

/// <summary>
/// Hand-made extracted content behind the product's checks: placeholder pixels in the layout and
/// sizes the graphics validator asks for, and a manifest naming a cartridge of the profile table.
/// </summary>
internal static class TestContent
{
    /// <summary>An MSX2 cartridge SHA-1 from the profile table.</summary>
    public static string Msx2Sha1 => Sha1("msx2");

    /// <summary>A cartridge SHA-1 of the variant from the profile table.</summary>
    public static string Sha1(string variant) =>
        RomExtractionProfiles.FindAllByGameVariant("kings-valley-2", variant)[0].RomSha1[0];

    public static string WriteMsx2Generation(string collectionRoot, IReadOnlyDictionary<int, string>? stageJson = null)
        => WriteGeneration(collectionRoot, "msx2", stageJson);

    /// <summary>
    /// Writes a complete graphics generation of an msx2 or msx2-contest variant under
    /// collectionRoot/kings-valley-2/&lt;variant&gt;/Graphics (every stage one walled room, every
    /// screen, block table, room table, mechanism frame and required sprite, each sprite with its
    /// own pixels, items also under their short names as the extraction registers them),
    /// validates and publishes it as current, and returns its directory.
    /// </summary>
    public static string WriteGeneration(string collectionRoot, string variant, IReadOnlyDictionary<int, string>? stageJson = null)
    {
        string root = GraphicsLayout.GetRoot(collectionRoot, "kings-valley-2", variant);
        string staging = GraphicsGenerationStore.Begin(root);
        int stages = CartridgeVariants.StageCount(variant);
        for (int stage = 1; stage <= stages; stage++)
            Write($"Levels/stage{stage:00}.json", stageJson?.GetValueOrDefault(stage) ?? new StageJson(stage).Room(0, 0).Build());
        var palette = Enumerable.Range(0, 16).Select(i => new ScreenColor((byte)(i * 17), (byte)(i * 17), (byte)(i * 17))).ToArray();
        byte[] screen = ScreenAssembler.Encode(256, 212, palette, [.. Enumerable.Range(0, 256 * 212).Select(i => (byte)(i % 16))]);
        foreach (string name in KingsValleyGraphicsProfiles.RequiredScreens(variant))
            Write($"Screens/{name}.bin", screen);
        for (int pyramid = 1; pyramid <= 6; pyramid++)
        {
            // Block 0 (the empty mural) blank, every other block code a flat colour of its own.
            Write($"Rooms/blocks_p{pyramid}.bin", Enumerable.Range(0, 8192).Select(i => (byte)(i < 32 ? 0 : (i / 32 % 15 + 1) * 0x11)).ToArray());
            string mechanisms = $"Rooms/{KingsValleyGraphicsProfiles.MechanismPath(variant, pyramid, "")}";
            for (int phase = 0; phase < 4; phase++)
            {
                Write($"{mechanisms}mechanism_t1_p{phase}.bin", Filled(192));
                for (int direction = 0; direction < 2; direction++)
                    Write($"{mechanisms}mechanism_t2_d{direction}_p{phase}.bin", Filled(192));
            }
            Write($"{mechanisms}mechanism_t4.bin", Filled(128));
        }
        foreach (string table in new[] { "murals", "decorations", "animations" })
            Write($"Rooms/{table}.json", "{}");
        // Sixteen colours per pyramid, as the room builder reads them.
        Write("Rooms/palettes.json", System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(1, 6).ToDictionary(
            p => p.ToString(), p => Enumerable.Range(0, 16).Select(i => new[] { i * 16, i * 8 + p * 20, 255 - i * 16 }))));
        var sprites = KingsValleyGraphicsProfiles.RequiredSprites(variant).ToList();
        sprites.AddRange([.. sprites.Where(name => name.StartsWith("item_")).Select(name => name[5..])]);
        RomDirectExtractor.PackSprites([.. sprites.Select((name, index) => new RomDirectExtractor.DirectSprite(name, 8, 8,
                [.. Enumerable.Range(0, 256).Select(i => i % 4 == 3 ? (byte)255 : (byte)(i * (index % 251 + 1) + index / 251 * 101))]))],
            Path.Combine(staging, "Art"), "kv2", null);
        var context = new GraphicsExtractionContext([], CartridgeVariants.Flavor(variant), Sha1(variant), root, stages, variant);
        return GraphicsGenerationStore.Finish(root, staging, GraphicsArtifactValidator.Validate(context, staging));

        void Write(string relative, object content)
        {
            string path = Path.Combine(staging, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
            else File.WriteAllText(path, (string)content);
        }
    }

    /// <summary>An opaque sprite whose pixels depend on the seed (seed 0 gives a transparent one).</summary>
    public static RomDirectExtractor.DirectSprite Sprite(string name, int width, int height, int seed) =>
        new(name, width, height, [.. Enumerable.Range(0, width * height * 4)
            .Select(i => seed == 0 ? (byte)0 : i % 4 == 3 ? (byte)255 : (byte)(i * seed + seed))]);

    private static byte[] Filled(int length) => [.. Enumerable.Repeat((byte)0x23, length)];
}
