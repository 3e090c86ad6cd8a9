/*
 * Parses a plain-text atlas listing into named rectangles, each paired with a visible-pixel count
 * measured on the supplied texture. Entries are groups of three lines: a name, then four
 * comma-separated integers taken in order as X, Y, Width and Height, then a third line that is not
 * read.
 */
namespace Garmetix.MsxGraphics.Formats;

public sealed record AtlasRegion(string Name, int X, int Y, int Width, int Height, int VisiblePixels);

public static class AtlasInventory
{
    public static IReadOnlyList<AtlasRegion> Read(string text, PngRgba texture)
    {
        string[] lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
        // Empty text still splits into one empty line, so it also fails here.
        if (lines.Length % 3 != 0) throw new InvalidDataException("Truncated atlas entry.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        var regions = new List<AtlasRegion>();
        for (int index = 0; index < lines.Length; index += 3)
        {
            string name = lines[index].Trim();
            if (name.Length == 0 || !names.Add(name)) throw new InvalidDataException("Empty or duplicate atlas region: " + name);
            string[] values = lines[index + 1].Split(',');
            // All four fields are validated before any is parsed; NumberStyles.Integer accepts
            // surrounding spaces and a leading sign, so " 8" and "-4" both pass.
            if (values.Length != 4 || !values.All(v => int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)))
                throw new InvalidDataException("Malformed atlas rectangle: " + name);
            int[] r = values.Select(v => int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            int visible = texture.VisiblePixels(r[0], r[1], r[2], r[3]);
            regions.Add(new AtlasRegion(name, r[0], r[1], r[2], r[3], visible));
        }
        return regions;
    }
}
