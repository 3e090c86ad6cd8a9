using Garmetix.MsxGraphics.Formats;
using Garmetix.MsxGraphics.Video;
using KingsValley.Core.Screens;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;
using Microsoft.Xna.Framework;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Builds editable MSX1 room images: the native background layer that Msx1EditorBackgrounds wrote
/// beside the murals (Rooms/Backgrounds), with the room's terrain painted over it from the atlas
/// cells of its pyramid (wall_pN_0, soft_pN_0, ladder_pN and ladder_alt_pN).
/// </summary>
public sealed class Msx1EditorRoomAssembler(string atlasPath, string muralsPath)
{
    private const int Width = 256, Height = 192;
    private readonly string _backgrounds = Path.Combine(Path.GetDirectoryName(muralsPath) ?? "", "Backgrounds");
    private Dictionary<string, byte[]>? _cells;

    /// <summary>
    /// The 256x192 palette indices under a room: the stage room's own name table when the
    /// extraction rendered one, otherwise the odd or even stage layer of the pyramid, drawn with the
    /// pyramid's VDP snapshot; without a snapshot, the pyramid's clean mural from murals.bin tiled
    /// over the screen. The current eye and torch frames are painted in when an animator is given.
    /// </summary>
    public byte[] Background(int pyramid, int stage, int room, Msx1PatternAnimator? animator)
    {
        pyramid = Math.Clamp(pyramid, 1, 6);
        string key = $"s{stage:00}_r{room:00}";
        string snapshot = Path.Combine(_backgrounds, $"p{pyramid}.vdp");
        byte[] image;
        if (File.Exists(snapshot))
        {
            string names = Path.Combine(_backgrounds, $"p{pyramid}", key + ".names");
            if (!File.Exists(names))
                names = Path.Combine(_backgrounds, $"p{pyramid}", stage % 2 == 1 ? "odd.names" : "even.names");
            // The snapshot is the 8 VDP registers followed by the 16 KiB VRAM; the chosen name
            // table is put where register 2 places it.
            byte[] vdp = File.ReadAllBytes(snapshot);
            byte[] registers = vdp[..8], vram = vdp[8..];
            File.ReadAllBytes(names).CopyTo(vram, (registers[2] & 0x0F) << 10);
            image = Tms9918.DecodeScreen2(vram, registers);
        }
        else
        {
            // murals.bin holds six 64x32 murals, 4 bits per pixel with the left pixel high.
            byte[] murals = File.ReadAllBytes(muralsPath);
            image = new byte[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int index = (y % 32) * 64 + x % 64;
                    byte packed = murals[(pyramid - 1) * 1024 + index / 2];
                    image[y * Width + x] = (byte)(index % 2 == 0 ? packed >> 4 : packed & 0x0F);
                }
        }
        if (animator is not null)
        {
            // The animator paints colours; an identity palette carries the indices through it.
            var identity = Enumerable.Range(0, 16).Select(i => new Color(i, 0, 0)).ToArray();
            var pixels = image.Select(i => identity[i & 0x0F]).ToArray();
            animator.Apply(key, pyramid, pixels, identity);
            image = pixels.Select(c => c.R).ToArray();
        }
        return image;
    }

    /// <summary>
    /// Paints the room's terrain over the background (mechanism footprints left to the caller),
    /// then the golden ladders, each on the background restored under it.
    /// </summary>
    public ScreenData Assemble(int pyramid, int room, TerrainKind[] map,
        IReadOnlyList<MechanismDefinition>? mechanisms, IReadOnlyList<LadderDefinition>? goldenLadders,
        byte[] background)
    {
        if (background.Length != Width * Height)
            throw new ArgumentException("The background must have native room dimensions.", nameof(background));
        pyramid = Math.Clamp(pyramid, 1, 6);
        var image = (byte[])background.Clone();
        var effective = (TerrainKind[])map.Clone();
        foreach (var mechanism in mechanisms?.Where(m => m.Position.Room == room) ?? [])
            for (int y = mechanism.Position.Y >> 3; y < (mechanism.Position.Y >> 3) + mechanism.HeightCells; y++)
                for (int x = mechanism.Position.X >> 3; x < (mechanism.Position.X >> 3) + mechanism.WidthCells; x++)
                    if (x >= 0 && x < 32 && y >= 0 && y < 24)
                        effective[y * 32 + x] = TerrainKind.Empty;
        bool leftWasLadder = false;
        for (int cell = 0; cell < 32 * 24; cell++)
        {
            int column = cell % 32, row = cell / 32;
            TerrainKind kind = effective[cell];
            // As in the MSX2 assembler, a ladder cell right of a plain ladder cell takes the
            // alternate piece, so a two-cell ladder reads left, right.
            bool alternate = kind == TerrainKind.Ladder && column > 0 && leftWasLadder;
            leftWasLadder = kind == TerrainKind.Ladder && !alternate;
            string? name = kind switch
            {
                TerrainKind.Empty => null,
                TerrainKind.Soft => $"soft_p{pyramid}_0",
                TerrainKind.Wall => $"wall_p{pyramid}_0",
                _ => alternate ? $"ladder_alt_p{pyramid}" : $"ladder_p{pyramid}"
            };
            if (name is not null) Blit(image, name, column * 8, row * 8);
        }
        foreach (var ladder in goldenLadders?.Where(l => l.Room == room) ?? [])
            for (int h = 0; h < ladder.Length; h++)
                for (int side = 0; side < 2; side++)
                {
                    int x = (ladder.Column + side) * 8, y = (ladder.Row + h) * 8;
                    if (x < 0 || y < 0 || x + 8 > Width || y + 8 > Height) continue;
                    for (int line = 0; line < 8; line++)
                        Array.Copy(background, (y + line) * Width + x, image, (y + line) * Width + x, 8);
                    Blit(image, side == 0 ? $"ladder_p{pyramid}" : $"ladder_alt_p{pyramid}", x, y);
                }
        return new ScreenData(Width, Height, false, RomScreens.TmsPalette, image);
    }

    /// <summary>Copies one 8x8 atlas cell, as palette indices, into the image; missing cells draw nothing.</summary>
    private void Blit(byte[] image, string name, int x, int y)
    {
        if (x < 0 || y < 0 || x + 8 > Width || y + 8 > Height || !Cells().TryGetValue(name, out var cell)) return;
        for (int line = 0; line < 8; line++)
            Array.Copy(cell, line * 8, image, (y + line) * Width + x, 8);
    }

    /// <summary>The atlas's 8x8 entries, read once, each converted to TMS9918 palette indices.</summary>
    private Dictionary<string, byte[]> Cells()
    {
        if (_cells is not null) return _cells;
        _cells = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        string texture = Path.ChangeExtension(atlasPath, ".png");
        if (!File.Exists(texture)) return _cells;
        var png = PngRgba.Decode(File.ReadAllBytes(texture));
        foreach (var entry in AtlasFile.Read(atlasPath).Where(e => e.Width == 8 && e.Height == 8
            && e.X >= 0 && e.Y >= 0 && e.X + 8 <= png.Width && e.Y + 8 <= png.Height))
        {
            var cell = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int offset = ((entry.Y + i / 8) * png.Width + entry.X + i % 8) * 4;
                // The object cells are opaque TMS9918 colours; the first exact match is taken.
                cell[i] = (byte)Math.Max(0, Array.FindIndex(RomScreens.TmsPalette, c =>
                    c.R == png.Pixels[offset] && c.G == png.Pixels[offset + 1] && c.B == png.Pixels[offset + 2]));
            }
            _cells.TryAdd(entry.Name, cell);
        }
        return _cells;
    }
}
