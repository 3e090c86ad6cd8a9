using Garmetix.MsxGraphics.Formats;
using KingsValley.Engine.Assets;

namespace KingsValley.Tests.Play;

/// <summary>
/// A frame the game saved at its own 256x212 size, read against the content set's atlas: where a
/// sprite is drawn, and the text drawn with the font and digit sprites.
/// </summary>
internal sealed class Shot
{
    private static readonly (string Sprite, char Char)[] Glyphs =
        [.. "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => ($"font_{c}", c)), .. "0123456789".Select(c => ($"digit_{c}", c))];
    private readonly PngRgba _frame, _sheet;
    private readonly Dictionary<string, AtlasSpriteEntry> _sprites;

    public Shot(string frame, string generation)
    {
        _frame = PngRgba.Decode(File.ReadAllBytes(frame));
        _sheet = PngRgba.Decode(File.ReadAllBytes(Path.Combine(generation, "Art", "kv2.png")));
        _sprites = AtlasFile.Read(Path.Combine(generation, "Art", "kv2.atlas")).ToDictionary(e => e.Name);
    }

    /// <summary>The colour at a pixel.</summary>
    public (int R, int G, int B) this[int x, int y]
    {
        get { int o = (y * _frame.Width + x) * 4; return (_frame.Pixels[o], _frame.Pixels[o + 1], _frame.Pixels[o + 2]); }
    }

    /// <summary>True when the sprite is drawn with its top left at (x, y), its colours multiplied by the tint.</summary>
    public bool Shows(string sprite, int x, int y, (int R, int G, int B)? tint = null)
    {
        var entry = _sprites[sprite];
        var (r, g, b) = tint ?? (255, 255, 255);
        if (x < 0 || y < 0 || x + entry.Width > _frame.Width || y + entry.Height > _frame.Height) return false;
        for (int row = 0; row < entry.Height; row++)
            for (int column = 0; column < entry.Width; column++)
            {
                int source = ((entry.Y + row) * _sheet.Width + entry.X + column) * 4;
                var drawn = this[x + column, y + row];
                if (Math.Abs(_sheet.Pixels[source] * r / 255 - drawn.R) > 2 || Math.Abs(_sheet.Pixels[source + 1] * g / 255 - drawn.G) > 2
                    || Math.Abs(_sheet.Pixels[source + 2] * b / 255 - drawn.B) > 2) return false;
            }
        return true;
    }

    /// <summary>Where the first of the sprites is drawn, or null when none is.</summary>
    public (string Sprite, int X, int Y)? Find(params string[] sprites)
    {
        for (int y = 0; y < _frame.Height; y++)
            for (int x = 0; x < _frame.Width; x++)
                foreach (string sprite in sprites)
                    if (Shows(sprite, x, y)) return (sprite, x, y);
        return null;
    }

    /// <summary>The letters and digits drawn from (x, y) on, 8 pixels apart; a space where none is.</summary>
    public string Text(int x, int y, int length, (int R, int G, int B)? tint = null) =>
        new([.. Enumerable.Range(0, length).Select(i => Glyphs.FirstOrDefault(g => Shows(g.Sprite, x + i * 8, y, tint)).Char is var c and not '\0' ? c : ' ')]);
}
