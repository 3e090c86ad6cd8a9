using System.Text;
using System.Text.Json;
using KingsValley.Core.Screens;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Packs recipe-rendered sprites into the kv2 atlas and runs the MSX2 room and atlas steps. Steps
/// that need cartridge table addresses this build does not have throw NotSupportedException naming
/// what is missing, which the coordinator records as an "unsupported" check.
/// </summary>
public static class RomDirectExtractor
{
    private const string MissingMsx2RoomTables =
        "The MSX2 room recipe needs the cartridge addresses of the mural code, decoration and " +
        "palette-animation tables, which this build does not have; murals.json, decorations.json " +
        "and animations.json were not written.";
    private const string MissingMsx2AtlasTables =
        "The MSX2 atlas recipe needs the cartridge addresses of the sprite tables (Vick pose sets, " +
        "enemies, items, projectiles, doors, coffins, crumble pieces, font and HUD), which this " +
        "build does not have; no atlas was written.";
    private const string MissingMuralTable =
        "The mural codes need the cartridge address of the mural code table, which this build " +
        "does not have.";

    /// <summary>One named region of Width x Height RGBA pixels.</summary>
    public sealed record DirectSprite(string Name, int Width, int Height, byte[] Rgba);

    /// <summary>The cartridge image handed to the table readers.</summary>
    public sealed class RomReader(byte[] rom)
    {
        public byte[] Rom { get; } = rom ?? throw new ArgumentNullException(nameof(rom));
    }

    /// <summary>
    /// Shelf-packs the sprites, tallest first and one pixel apart, into {atlasName}.png and writes
    /// {atlasName}.atlas in input order: three lines per sprite, the name, "x,y,w,h" and the origin
    /// "0,0". Duplicate names are refused, because lookups by name would be ambiguous.
    /// </summary>
    public static void PackSprites(List<DirectSprite> sprites, string artDirectory, string atlasName,
        Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(sprites);
        if (sprites.Count == 0) throw new InvalidDataException("There are no sprites to pack.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sprite in sprites)
        {
            if (sprite.Width <= 0 || sprite.Height <= 0 || sprite.Rgba.Length != sprite.Width * sprite.Height * 4)
                throw new InvalidDataException("Sprite pixels do not match its size: " + sprite.Name);
            if (!names.Add(sprite.Name)) throw new InvalidDataException("Duplicate atlas region: " + sprite.Name);
        }
        // About square for the total area, and never narrower than the widest sprite.
        long area = sprites.Sum(s => (long)(s.Width + 1) * (s.Height + 1));
        int width = Math.Max(sprites.Max(s => s.Width), (int)Math.Ceiling(Math.Sqrt(area)));
        var places = new Dictionary<DirectSprite, (int X, int Y)>(ReferenceEqualityComparer.Instance);
        int x = 0, y = 0, shelf = 0;
        foreach (var sprite in sprites.OrderByDescending(s => s.Height))
        {
            if (x + sprite.Width > width) { y += shelf + 1; x = 0; shelf = 0; }
            places[sprite] = (x, y);
            x += sprite.Width + 1;
            shelf = Math.Max(shelf, sprite.Height);
        }
        int height = y + shelf;
        var rgba = new byte[width * height * 4];
        var atlas = new StringBuilder();
        foreach (var sprite in sprites)
        {
            var (left, top) = places[sprite];
            for (int row = 0; row < sprite.Height; row++)
                Array.Copy(sprite.Rgba, row * sprite.Width * 4, rgba, ((top + row) * width + left) * 4, sprite.Width * 4);
            atlas.Append(sprite.Name).Append('\n')
                .Append($"{left},{top},{sprite.Width},{sprite.Height}\n")
                .Append("0,0\n");
        }
        Directory.CreateDirectory(artDirectory);
        ExtractionPreview.WritePngRgba(Path.Combine(artDirectory, atlasName + ".png"), width, height, rgba);
        File.WriteAllText(Path.Combine(artDirectory, atlasName + ".atlas"), atlas.ToString(), new UTF8Encoding(false));
        log?.Invoke($"atlas: {sprites.Count} sprites packed into {atlasName}.png ({width}x{height})");
    }

    /// <summary>
    /// Writes Screens/intro_vick.bin, the strip of 16x32 cells the intro walk draws from: Vick's
    /// plain pose set (vick_s0_*) side by side, colours mapped back to the palette and colour 0
    /// transparent. The MSX1 pipeline then replaces it with the strip it records from the
    /// cartridge's own intro (Msx1IntroAnimation).
    /// </summary>
    public static void BuildIntroVickScreen(List<DirectSprite> sprites, string screensDirectory,
        ScreenColor[] palette, ScreenPaletteModel model)
    {
        var poses = sprites.Where(s => s.Name.StartsWith("vick_s0_", StringComparison.Ordinal)).ToList();
        if (poses.Count == 0 || poses.Any(p => p.Width != 16 || p.Height != 32))
            throw new InvalidDataException("The intro Vick strip needs the 16 by 32 vick_s0 poses.");
        int width = poses.Count * 16;
        var indices = new byte[width * 32];
        for (int pose = 0; pose < poses.Count; pose++)
            for (int row = 0; row < 32; row++)
                for (int column = 0; column < 16; column++)
                    indices[row * width + pose * 16 + column] =
                        PaletteIndex(palette, poses[pose].Rgba, (row * 16 + column) * 4);
        Directory.CreateDirectory(screensDirectory);
        File.WriteAllBytes(Path.Combine(screensDirectory, "intro_vick.bin"),
            ScreenAssembler.Encode(width, 32, palette, indices, true, model));
    }

    /// <summary>Transparent pixels give 0; others the nearest of colours 1-15 (an exact match wins).</summary>
    private static byte PaletteIndex(ScreenColor[] palette, byte[] rgba, int offset)
    {
        if (rgba[offset + 3] == 0) return 0;
        int best = 1, bestDistance = int.MaxValue;
        for (int i = 1; i < palette.Length; i++)
        {
            int r = palette[i].R - rgba[offset], g = palette[i].G - rgba[offset + 1], b = palette[i].B - rgba[offset + 2];
            int distance = r * r + g * g + b * b;
            if (distance < bestDistance) { best = i; bestDistance = distance; }
        }
        return (byte)best;
    }

    /// <summary>The 32 mural codes of a pyramid for odd or even stages.</summary>
    public static int[] MuralCodes(RomReader reader, int pyramid, string parity) =>
        throw new NotSupportedException(MissingMuralTable);

    /// <summary>
    /// Writes Rooms/blocks_p1..6.bin and Rooms/palettes.json from the rendered pyramids, then fails
    /// for the tables whose cartridge addresses are missing.
    /// </summary>
    public static void ExtractMsx2Rooms(byte[] rom, string destination, Action<string>? log)
    {
        string rooms = Path.Combine(destination, "Rooms");
        Directory.CreateDirectory(rooms);
        var palettes = new Dictionary<string, int[][]>();
        for (int pyramid = 1; pyramid <= 6; pyramid++)
        {
            // A fresh machine per pyramid, so no VRAM or palette state leaks between pyramids.
            var machine = new Msx2VdpRunner(Msx2ExecutionImage.For(rom));
            machine.BootVerified();
            File.WriteAllBytes(Path.Combine(rooms, $"blocks_p{pyramid}.bin"), machine.ExtractBlocks(pyramid));
            palettes[pyramid.ToString()] = machine.SnapshotScreen5().Palette
                .Select(c => new int[] { c.R, c.G, c.B }).ToArray();
            log?.Invoke($"MSX2 rooms: pyramid {pyramid} blocks and palette");
        }
        File.WriteAllText(Path.Combine(rooms, "palettes.json"), JsonSerializer.Serialize(palettes));
        throw new NotSupportedException(MissingMsx2RoomTables);
    }

    /// <summary>The MSX2 and Contest sprite atlas.</summary>
    public static void ExtractMsx2Atlas(byte[] rom, string destination, Action<string>? log) =>
        throw new NotSupportedException(MissingMsx2AtlasTables);
}
