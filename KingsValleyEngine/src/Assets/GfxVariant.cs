using KingsValley.Core.SaveSystem;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.Scenes;

namespace KingsValley.Engine.Assets;

/// <summary>Game-side glue for the switchable graphics rip (<see cref="ArtSets"/>).</summary>
public static class GfxVariant
{
    /// <summary>The graphics in use right now.</summary>
    public static ArtSet Current => RomContent.Active;

    /// <summary>What the player can choose between.</summary>
    public static IReadOnlyList<ArtSet> Available => RomContent.Available;
    /// <summary>Applies the persisted/requested cartridge RIP graphics set.</summary>
    public static void Initialize()
    {
        RomContent.Initialize();
        string requested = Environment.GetEnvironmentVariable("KINGSVALLEY_GFX");
        var settings = ProfileSaveService.Load();
        // A non-blank KINGSVALLEY_GFX wins over the saved choice.
        string saved = string.IsNullOrWhiteSpace(requested) ? settings.GfxRom : requested;
        var chosen = ArtSets.Find(RomContent.Available, saved);

        // Default to playable assets if previously selected flavor is missing
        if (chosen != null && !RomContent.IsVariantAvailable(chosen.Variant))
        {
            if (RomContent.CanPlayAny)
            {
                var firstPlayableFlavor = RomContent.GetFirstPlayableFlavor();
                chosen = ArtSets.Find(RomContent.Available, firstPlayableFlavor == ArtFlavor.Msx1 ? "msx1" : "msx2") ?? chosen;
            }
        }

        // When nothing matched, the set picked by RomContent.Initialize stays active.
        if (chosen != null)
        {
            RomContent.Use(chosen);
        }
        Console.WriteLine($"[GfxVariant] art: {Current.Name} ({Current.Id}, {Current.Flavor}, root {Current.Root})");
        Console.WriteLine($"[GfxVariant] sets: {string.Join(", ", Available.Select(s => $"{s.Id}={s.Name}"))}");
    }

    /// <summary>Steps to the next available graphics set.</summary>
    public static void Toggle() => Cycle(1);

    /// <summary>
    /// Steps through the available sets of the current campaign, wrapping at both ends.
    /// Sets whose cartridge was not extracted are skipped, because they cannot draw anything.
    /// Reloads the running scene when asked to.
    /// </summary>
    public static void Cycle(int direction, bool reloadScene = false)
    {
        // Only available sets of the current campaign are candidates; with zero or one, there is
        // nothing to cycle.
        var candidates = Available.Where(s => s.CampaignId == Current.CampaignId && RomContent.IsVariantAvailable(s.Variant)).ToList();
        if (candidates.Count <= 1) return;

        int index = candidates.FindIndex(s => s.Id == Current.Id);
        // If Current is not among the candidates, stepping starts from the first entry.
        if (index < 0) index = 0;

        // Adding Count before the second modulo keeps negative steps in range: with 3 candidates,
        // index 0 and direction -1, ((-1 % 3) + 3) % 3 = 2.
        int next = ((index + direction) % candidates.Count + candidates.Count) % candidates.Count;
        Set(candidates[next].Id, reloadScene);
    }

    public static void Set(string id, bool reloadScene = false, bool save = true)
    {
        var next = ArtSets.Find(RomContent.Available, id);
        if (next == null || next.Id == Current.Id) return;

        if (!RomContent.IsVariantAvailable(next.Variant))
        {
            // Mid-game switch to uninstalled variant:
            // Cancel and redirect to extraction screen, which will return to this scene when done
            Console.WriteLine($"[GfxVariant] Flavor {next.Flavor} ({next.Name}) is not extracted. Redirecting to extraction screen.");
            // Leaves the active set and the saved settings unchanged.
            Nez.Core.Scene = new FirstRunScene($"{next.Name.ToUpperInvariant()} GRAPHICS REQUIRE EXTRACTION - INSERT {next.Name.ToUpperInvariant()} ROM");
            return;
        }

        var previous = Current;
        RomContent.Use(next);

        var settings = ProfileSaveService.Load();
        // OriginalGfxRom tracks the last set used in the "original" campaign, written on leaving
        // and entering it, so a visit to another campaign does not lose it.
        if (previous.CampaignId == "original")
            settings.OriginalGfxRom = previous.Id;
        settings.GfxRom = next.Id;
        if (next.CampaignId == "original")
            settings.OriginalGfxRom = next.Id;
        if (save)
            ProfileSaveService.Save(settings);

        // Cached assets and screen state are dropped so the next draw loads from the new root.
        GameAssets.Unload();
        MsxScreen.Reset();
        Console.WriteLine($"[GfxVariant] art: {Current.Name} ({Current.Id}, root {Current.Root})");

        if (reloadScene)
            ReloadScene();
        else
            (Nez.Core.Scene as SceneBase)?.OnGfxVariantChanged();
    }

    /// <summary>Index of <paramref name="set"/> in <see cref="Available"/>, by id.</summary>
    private static int IndexOf(ArtSet set)
    {
        // A miss returns 0, the same as a match on the first entry.
        var list = RomContent.Available;
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i].Id, set.Id, StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    private static void ReloadScene()
    {
        switch (Nez.Core.Scene)
        {
            case GameScene gameScene:
                // GoToGame(Run) carries the continue/invincible context, so a switch mid-run keeps it.
                GameNavigation.GoToGame(gameScene.Run);
                break;
            case MainMenuScene:
                GameNavigation.GoTo(GameSceneId.MainMenu);
                break;
            case SplashScene:
                GameNavigation.GoTo(GameSceneId.Splash);
                break;
            case WorldMapScene:
                // The world map restarts through the intro with a fresh original-campaign run:
                // hi-score 0, stage 1, rest 0, no invincibility, no continue.
                GameNavigation.GoToIntro(KingsValley.Core.Gameplay.GameRun.New(0, 1, 0, false, false, "original"));
                break;
            default:
                GameNavigation.GoTo(GameSceneId.MainMenu);
                break;
        }
    }
}
