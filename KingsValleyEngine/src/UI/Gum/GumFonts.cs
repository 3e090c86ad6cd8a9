using Microsoft.Xna.Framework.Graphics;
using KernSmith.Gum;
using System;
using System.IO;
using RenderingLibrary.Graphics.Fonts;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Enregistre les polices TrueType du projet Gum pour la generation de polices bitmap en memoire.
///
/// KernSmith rasterise les fichiers TTF/OTF directement depuis Content/Gum/Fonts via son
/// createur de polices en memoire.
/// </summary>
public static class GumFonts
{
    /// <summary>display.fontDisplay : menus des reglages systeme.</summary>
    public const string Display = "Raspoutine DemiBold";

    /// <summary>ui.fontDemi / display.fontAttract : textes des menus et annonces.</summary>
    public const string Ui = "Berlin Sans FB Demi";

    /// <summary>enigma.fontEnigma : indices et messages d'enigme.</summary>
    public const string Comic = "Komika Axis";

    /// <summary>Polices natives CJK (japonais/coreen/chinois).</summary>
    private const string UiJa = "KozGoPro Bold";
    private const string UiKo = "NotoSansKR";
    private const string UiZh = "SourceHanSans SC";

    private const string FontsFolder = "Fonts";

    private static bool _initialized;

    /// <summary>
    /// Branche KernSmith comme createur de polices en memoire et enregistre les familles TrueType
    /// du projet. Doit etre appele avant le premier acces aux assets Gum.
    /// </summary>
    /// <param name="graphicsDevice">Device graphique (requis par le createur KernSmith MonoGame).</param>
    public static void Initialize(GraphicsDevice graphicsDevice)
    {
        // Checked before the _initialized test, so a null device throws even on a repeated call.
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        // Only the first call has any effect; devices passed later are ignored, GumFontMaterials'
        // device included.
        if (_initialized)
            return;
        // Set before the work below, so a failure part way through is not retried by a later call.
        _initialized = true;

        // KernSmith comme createur de polices en memoire — le backend de rasterisation par
        // defaut est choisi automatiquement.
        var fontCreator = new KernSmithFontCreator(graphicsDevice);

        // Raspoutine DemiBold (display.fontDisplay) est un fichier distinct de la police Berlin Sans.
        Register(Display, "RaspoutineDemiBold_TB.otf");
        Register(Ui, "Berlin Sans FB Demi Bold.ttf");
        Register(Comic, "KOMIKAX_.ttf");
        Register(UiJa, "KozGoPro-Bold.ttf");
        Register(UiKo, "NotoSansKR-Regular.ttf");
        Register(UiZh, "SourceHanSansSC-Medium.ttf");

        global::Gum.Wireframe.CustomSetPropertyOnRenderable.InMemoryFontCreator = fontCreator;
        // Materiaux (degrade, ombre) : generes a part par GumFontMaterials.
        GumFontMaterials.SetGraphicsDevice(graphicsDevice);

        // Lets in-memory font atlases grow as new glyphs appear, bounded by the size below.
        global::Gum.GueDeriving.TextRuntime.UseAutomaticFontGrowth = true;
        global::Gum.GueDeriving.TextRuntime.MaxInMemoryFontAtlasSize = 4096;
        // UseFontOversampling mis a true : le canvas MSX (256x192) est agrandi a l'ecran,
        // les glyphes sont dessines a la resolution reelle du rendu.
        global::Gum.GueDeriving.TextRuntime.UseFontOversampling = true;

        Console.WriteLine("[GumFonts] Dynamic fonts registered: Raspoutine DemiBold, Berlin Sans FB Demi, Komika Axis, KozGoPro Bold, NotoSansKR, SourceHanSans SC.");
    }

    /// <summary>Police d'interface Gum pour une culture — <see cref="Ui"/> par defaut, les polices CJK pour le japonais/coreen/chinois.</summary>
    public static string ForCulture(string? culture)
    {
        // Null, empty or blank cultures get the default UI family.
        culture = culture?.Trim() ?? string.Empty;
        if (culture.Length == 0)
            return Ui;
        // The language is the text before the first '-' or '_', e.g. "ja-JP" -> "ja" and
        // "zh_Hans_CN" -> "zh"; with no separator the whole string is used.
        var separator = 0;
        while (separator < culture.Length && culture[separator] != '-' && culture[separator] != '_')
            separator++;
        var language = culture[..separator];
        // Compared ignoring case, so "JA" matches too; any other language gets Ui.
        if (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase))
            return UiJa;
        if (string.Equals(language, "ko", StringComparison.OrdinalIgnoreCase))
            return UiKo;
        if (string.Equals(language, "zh", StringComparison.OrdinalIgnoreCase))
            return UiZh;
        return Ui;
    }

    /// <summary>Fichier source d'une famille, chemin relatif (combine a la racine des contenus Gum).</summary>
    public static string FileOf(string family) => family switch
    {
        Display => "Fonts/RaspoutineDemiBold_TB.otf",
        Ui => "Fonts/Berlin Sans FB Demi Bold.ttf",
        Comic => "Fonts/KOMIKAX_.ttf",
        _ => $"Fonts/{family}.ttf",
    };

    private static void Register(string family, string fileName)
    {
        // The registered path is relative to the Gum content root, while existence is checked on
        // the full path under the executable's directory.
        var relativePath = $"{FontsFolder}/{fileName}";
        var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Gum", FontsFolder, fileName);
        // A missing file only logs: that family stays unregistered and initialization carries on.
        if (!File.Exists(fullPath))
        {
            Console.WriteLine($"[GumFonts] WARNING: font not found ({fullPath}). '{family}' will be unavailable.");
            return;
        }
        KernSmithFontCreator.RegisterFont(family, relativePath);
    }
}
