using KingsValley.Engine.Extraction;
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Static holder of the content root, the active art set and which cartridge variants are playable;
/// paths resolve from Active.
/// </summary>
public static class RomContent
{
    /// <summary>Content root. Initialized to the default output layout; the Desktop host
    /// calls <see cref="Initialize"/> with its resolved root.</summary>
    public static string ContentDirectory { get; private set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
    private static string Base => ContentDirectory;
    
    /// <summary>
    /// Gets the base directory for shared assets (SFX and Music modes): the active
    /// variant's content folder.
    /// </summary>
    public static string SharedRoot => Path.Combine(ContentDirectory, CartridgeVariants.ContentFolder(Variant));

    /// <summary>
    /// Gets the directory containing the active game's binary Content (VDPP screens, room tile arrays, atlas).
    /// </summary>
    public static string Root => Active.Root;

    /// <summary>The active cartridge variant id (msx2, msx2-contest, msx1).</summary>
    public static string Variant => Active.Variant;

    /// <summary>The active campaign id.</summary>
    public static string CampaignId => Active.CampaignId;

    /// <summary>
    /// True only for the campaign id "contest".
    /// </summary>
    public static bool IsContest => CampaignId == "contest";

    /// <summary>Playable stage levels for the active cartridge.</summary>
    public static int StageCount => CartridgeVariants.StageCount(Variant);

    public static GameRun NewRun(int hiScore, int stage = 1, int rest = 0,
        bool invincible = false, bool continueEnabled = false)
        => GameRun.New(hiScore, stage, rest, invincible, continueEnabled, CampaignId);

    /// <summary>The flavor of the active graphics.</summary>
    public static ArtFlavor Flavor => Active.Flavor;

    /// <summary>The backdrop is drawn opaque for every variant.</summary>
    public static bool Msx1OpaqueBackdrop => true;

    public static void UseTitleLanguage(TitleLanguage language) { TitleArtLanguage = language; }

    /// <summary>Only the persisted token "en" selects English; anything else is Japanese.</summary>
    public static TitleLanguage ParseTitleLanguage(string value) =>
        string.Equals(value?.Trim(), "en", StringComparison.OrdinalIgnoreCase)
            ? TitleLanguage.English : TitleLanguage.Japanese;

    /// <summary>
    /// The generation store is invalidated before any availability check below.
    /// </summary>
    public static void Initialize(string? contentDirectory = null)
    {
        GraphicsGenerationStore.Invalidate();
        if (!string.IsNullOrWhiteSpace(contentDirectory)) ContentDirectory = contentDirectory;

        // Read before Available is replaced, so re-initializing keeps the current set while its
        // variant is still available.
        var preferredId = Active.Id;
        // Discovered sets are filtered by availability, so Available never lists a set whose
        // variant is not extracted or generated.
        Available = ArtSets.Discover(ContentDirectory, Path.Combine(AudioBootstrap.GraphicsDirectoryFor(ArtFlavor.Msx1), "Screens")).Where(set => IsVariantAvailable(set.Variant)).ToArray();
        var preferred = ArtSets.Find(Available, preferredId);
        if (preferred != null && IsVariantAvailable(preferred.Variant)) { Active = preferred; return; }

        var playableFlavor = GetFirstPlayableFlavor();
        var flavorPreferred = playableFlavor == ArtFlavor.Msx1 ? "msx1" : "msx2";
        // Fallback order: the flavor's default id, then the first available set. With nothing
        // available, Active keeps its built-in msx2 default.
        Active = ArtSets.Find(Available, flavorPreferred) ?? preferred ?? (Available.Count > 0 ? Available[0] : Active);
    }

    /// <summary>
    /// An unknown id is ignored. The overload below accepts any non-null set, even one outside
    /// Available.
    /// </summary>
    public static void Use(string id)
    {
        var set = ArtSets.Find(Available, id);
        if (set != null) Active = set;
    }
    public static void Use(ArtSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        Active = set;
    }

    public static string LevelsDirectory => LevelsForVariant(Variant);
    public static string LevelsForVariant(string variant)
    {
        // Generated levels win. Otherwise the content-folder path is returned whether or not it
        // exists.
        var signed = Path.Combine(AudioBootstrap.GraphicsDirectoryForVariant(variant), "Levels");
        if (!Directory.Exists(signed)) return Path.Combine(ContentDirectory, CartridgeVariants.ContentFolder(variant), "Levels");
        return signed;
    }
    public static string LevelsFor(ArtFlavor flavor)
    {
        var signed = Path.Combine(AudioBootstrap.GraphicsDirectoryFor(flavor), "Levels");
        // The fallback folders are "RomMsx1" for MSX1 and "Rom" for MSX2.
        if (!Directory.Exists(signed)) return Path.Combine(ContentDirectory, flavor == ArtFlavor.Msx1 ? "RomMsx1" : "Rom", "Levels");
        return signed;
    }
    public static string CustomLevelsDirectory
    {
        get
        {
            // Lives beside the save file and is created on every access.
            var directory = Path.Combine(Path.GetDirectoryName(ProfileSaveService.SaveFilePath)!, "CustomLevels");
            Directory.CreateDirectory(directory);
            var legacy = Path.Combine(Base, "CustomLevels");
            // Legacy slots are imported only when KINGSVALLEY_USER_DATA is unset. Files already in
            // the target are never overwritten. Each file must load as a stage before it is
            // copied, so a failing file is logged and retried on every access.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("KINGSVALLEY_USER_DATA")) &&
                Directory.Exists(legacy))
            {
                foreach (var source in Directory.EnumerateFiles(legacy, "custom_stage_*.json"))
                {
                    var target = Path.Combine(directory, Path.GetFileName(source));
                    if (File.Exists(target))
                        continue;
                    try
                    {
                        StageLoader.LoadFile(source);
                        File.Copy(source, target);
                    }
                    catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                                  or InvalidOperationException or KeyNotFoundException
                                                  or ArgumentException or FormatException)
                    { Console.WriteLine($"[Editor] Legacy slot import: {ex.Message}"); }
                }
            }
            return directory;
        }
    }

    public static string RoomsDirectory
    {
        get
        {
            // Ripped cartridge backgrounds are generated locally and must override a stale empty folder in a copied signed layer.
            if (Active.ExtractedFirst)
            {
                var extracted = Path.Combine(AudioBootstrap.ExtractedDirectory, "Rooms");
                if (Directory.Exists(extracted)) return extracted;
            }
            return ArtSets.ResolveDirectory(Available, Active, "Rooms");
        }
    }

    public static string RoomSupportPath(string fileName)
    {
        if (Active.ExtractedFirst)
        {
            var extracted = Path.Combine(AudioBootstrap.ExtractedDirectory, "Rooms", fileName);
            if (File.Exists(extracted)) return extracted;
        }
        return Path.Combine(ArtSets.ResolveDirectory(Available, Active, "Rooms"), fileName);
    }

    public static string AtlasPath
    {
        get
        {
            if (Active.ExtractedFirst)
            {
                // The atlas is looked up in the variant's graphics directory, not in
                // ExtractedDirectory.
                var extracted = Path.Combine(AudioBootstrap.GraphicsDirectoryForVariant(Variant), "Art", "kv2.atlas");
                if (File.Exists(extracted)) return extracted;
            }
            return ArtSets.Resolve(Available, Active, Path.Combine("Art", "kv2.atlas"));
        }
    }

    /// <summary>Game SFX/song catalogue and per-song report for the active game's audio folder.</summary>
    public static string AudioDirectory => Path.Combine(SharedRoot, "Audio");

    /// <summary>Backend-free VGM interchange assets. Source/per-game content belongs here, not in gameplay code.</summary>
    public static string VgmDirectory => Path.Combine(AudioDirectory, "Vgm");
    public static string VgmMusicDirectory => Path.Combine(VgmDirectory, "Music");
    public static string VgmSfxDirectory => Path.Combine(VgmDirectory, "Sfx");

    public static string ScreenPath(string name)
    {
        // The English title screen is used when that language is chosen and present.
        if (name == "title" && TitleArtLanguage != TitleLanguage.Japanese)
        {
            var english = ResolveScreen("title_en");
            if (File.Exists(english)) return english;
        }
        return ResolveScreen(name);
    }
    private static string ResolveScreen(string name) => ResolveScreenFile(name + ".bin");
    public static string ScreenMetadataPath(string name) => ResolveScreenFile(name + ".json");
    private static string ResolveScreenFile(string fileName)
    {
        if (Active.ExtractedFirst)
        {
            var extracted = Path.Combine(AudioBootstrap.ExtractedDirectory, "Screens", fileName);
            if (File.Exists(extracted)) return extracted;
        }
        return ArtSets.Resolve(Available, Active, Path.Combine("Art", "Screens", fileName));
    }
    /// <summary>
    /// True when at least one variant is playable (see <see cref="CanPlayAny"/>). Callers
    /// route to extraction when this is false.
    /// </summary>
    public static bool IsAvailable => CanPlayAny;

    public static bool AreStagesAvailable =>
        Enumerable.Range(1, StageCount).All(n => File.Exists(Path.Combine(LevelsDirectory, $"stage{n:00}.json")));

    public static bool IsAudioAvailable => AudioBootstrap.HasPackage;

    // ----- MSX1 / MSX2 mode availability (per-mode, so a single-ROM rip is still playable) -----

    /// <summary>The original MSX1 graphics are available.</summary>
    public static bool IsMsx1Available => HasCompleteGraphics(ArtFlavor.Msx1);

    /// <summary>The original MSX2 graphics are available.</summary>
    public static bool IsMsx2Available => HasCompleteGraphics(ArtFlavor.Msx2);

    private static bool HasCompleteGraphics(ArtFlavor flavor) =>
        IsVariantAvailable(CartridgeVariants.Original(flavor));

    /// <summary>The msx2-contest variant is available.</summary>
    public static bool IsContestAvailable => IsVariantAvailable("msx2-contest");

    /// <summary>A generated graphics set or a verified extraction manifest makes a variant available.</summary>
    public static bool IsVariantAvailable(string variant)
    {
        // Either a current generated set or a manifest that verifies against the content folder is
        // enough.
        if (GraphicsGenerationStore.Current(AudioBootstrap.GraphicsRootForVariant(variant), variant) != null)
            return true;
        var root = Path.Combine(ContentDirectory, CartridgeVariants.ContentFolder(variant));
        return GraphicsExtractionManifest.Read(root)?.Verify(root, variant) == true;
    }

    public static bool IsFlavorAvailable(ArtFlavor flavor) => flavor switch
    {
        ArtFlavor.Msx2 => IsMsx2Available,
        ArtFlavor.Msx1 => IsMsx1Available,
        _ => false,
    };

    /// <summary>True when a flavor is available with its levels, or the contest is available — i.e. can boot to the menu.</summary>
    public static bool CanPlayAny =>
        (IsMsx1Available  && Directory.Exists(LevelsFor(ArtFlavor.Msx1))) ||
        (IsMsx2Available  && Directory.Exists(LevelsFor(ArtFlavor.Msx2))) ||
        IsContestAvailable;

    /// <summary>
    /// Picks the first fully-playable flavor for default fallback.
    /// Prefers MSX2 if installed; otherwise MSX1.
    /// </summary>
    public static ArtFlavor GetFirstPlayableFlavor()
    {
        if (IsMsx2Available) return ArtFlavor.Msx2;
        if (IsMsx1Available) return ArtFlavor.Msx1;
        // Msx2 is returned even when neither flavor is available, so callers always get a default.
        return ArtFlavor.Msx2;
    }
    public static IReadOnlyList<ArtSet> Available { get; private set; } = Array.Empty<ArtSet>();
    /// <summary>
    /// Content/Rom under the base directory, used until Initialize finds a set.
    /// </summary>
    public static ArtSet Active { get; private set; } = new("msx2", "MSX2", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Rom"), ArtFlavor.Msx2, null, false, null);
    /// <summary>Presentation language chosen by the player; defaults to English.</summary>
    public static TitleLanguage TitleArtLanguage { get; private set; } = TitleLanguage.English;
}
