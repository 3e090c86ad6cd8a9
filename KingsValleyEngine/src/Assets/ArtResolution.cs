using System;
using System.Globalization;
using System.IO;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Selects the higher-resolution version of a sprite atlas at startup — for example
/// <c>atlases/title-mascot.atlas</c> → <c>atlases/title-mascot@2x.atlas</c> when the process is
/// launched with <c>KINGSVALLEY_ART_SCALE=2</c>.
/// </summary>
public static class ArtResolution
{
    public const string ScaleEnvironmentVariable = "KINGSVALLEY_ART_SCALE";

    /// <summary>Logical-size multiplier applied to the loaded pixels (1 unless a scale is requested).</summary>
    public static float Scale { get; private set; } = 1f;

    /// <summary>Filename infix that was selected, e.g. "@2x"; empty when the default is used.</summary>
    public static string Suffix { get; private set; } = string.Empty;

    /// <summary>
    /// The variable is read once per process. Later changes to it are ignored.
    /// </summary>
    private static bool _resolved;

    /// <summary>
    /// Returns the concrete atlas path to load for a base atlas path, applying the
    /// environment-selected suffix.
    /// </summary>
    public static string ResolveAtlasPath(string baseAtlasPath)
    {
        EnsureResolved();
        if (Suffix.Length == 0) return baseAtlasPath;

        var directory = Path.GetDirectoryName(baseAtlasPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(baseAtlasPath);
        var extension = Path.GetExtension(baseAtlasPath);
        var file = stem + Suffix + extension;
        return directory.Length == 0 ? file : Path.Combine(directory, file);
    }

    private static void EnsureResolved()
    {
        if (_resolved) return;
        _resolved = true;

        var raw = Environment.GetEnvironmentVariable(ScaleEnvironmentVariable);
        // Unset, non-numeric, zero, negative or exactly 1 keep Scale at 1 and the suffix empty.
        if (string.IsNullOrWhiteSpace(raw)
            || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var requested)
            || requested <= 0f || requested == 1f)
            return;

        Scale = requested;
        // The suffix rounds to a whole number: 1.5 gives "@2x" while Scale stays 1.5.
        Suffix = string.Create(CultureInfo.InvariantCulture, $"@{requested:0}x");
        Console.WriteLine($"[ArtResolution] Arte em {requested:0}x (sufixo '{Suffix}').");
    }
}
