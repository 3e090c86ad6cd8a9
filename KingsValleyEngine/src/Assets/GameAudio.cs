using System.Diagnostics;
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;
using Garmetix.MsxAudio.MonoGame;
using Garmetix.MsxAudio.Mixing;

namespace KingsValley.Engine.Assets;

/// <summary>
/// Game-side wrapper around <see cref="MsxAudioHost"/> — the PSG+SCC mixer that plays
/// the sounds extracted from the game ROMs. Without a host the profile reports <c>original</c>.
/// </summary>
public static class GameAudio
{
    /// <summary>Stage-dependent overworld themes, in order.</summary>
    private static readonly string[] StageMusic = { "stage_a", "stage_b", "stage_c", "stage_d", "stage_e" };
    /// <summary>
    /// Not used by anything else in this class; the package path comes from
    /// AudioBootstrap.PackagePath.
    /// </summary>
    private const string PackageFile = "audio.msxaudio";

    private static MsxAudioHost _host;
    private static bool _initialized;
    private static string _loadedPackagePath;
    /// <summary>
    /// Last music request, kept even when no host exists, so Initialize can start it once the
    /// package appears or after a package swap.
    /// </summary>
    private static string _requestedMusic;
    private static bool _requestedLoop = true;

    /// <summary>
    /// With no host, the profile reads Original and both toggles read false.
    /// </summary>
    public static AudioProfile Profile => _host?.Profile ?? AudioProfile.Original;
    public static bool MusicEnabled => _host?.MusicEnabled ?? false;
    public static bool SoundEnabled => _host?.SoundEnabled ?? false;

    /// <summary>Builds the host once. Safe to call repeatedly; later scenes do not re-parse.</summary>
    public static void Initialize()
    {
        var packagePath = AudioBootstrap.PackagePath;
        // Repeat calls are a no-op while the package path is unchanged; a changed path disposes
        // the old host first, so only one host is ever alive.
        if (_initialized && packagePath == _loadedPackagePath)
            return;
        if (_initialized)
            Unload();

        var settings = ProfileSaveService.Load();
        // A set KINGSVALLEY_AUDIO_PROFILE overrides the saved profile.
        var profile = AudioProfile.ByName(
            Environment.GetEnvironmentVariable("KINGSVALLEY_AUDIO_PROFILE") ?? settings.AudioProfile);

        // ROM extraction is an in-game process: until it has produced the package the
        // game just runs silent, and Update() picks the audio up the moment it appears.
        if (packagePath is null)
        {
            // Initialize runs on every play call while waiting, so the message is printed only
            // once per process.
            if (!_warnedMissing)
            {
                _warnedMissing = true;
                Console.WriteLine("[GameAudio] no audio package yet — waiting for the ROM extraction.");
            }
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        _host = new MsxAudioHost(packagePath, profile)
        {
            MusicEnabled = settings.MusicEnabled,
            SoundEnabled = settings.SfxEnabled,
        };
        _loadedPackagePath = packagePath;
        _initialized = true;
        // Replays the track requested before a host existed. A failure is reported once and does
        // not stop initialization.
        if (_requestedMusic is not null)
        {
            try { _host.PlayMusic(_requestedMusic, _requestedLoop); }
            catch (Exception ex) { WarnOnce($"music '{_requestedMusic}': {ex.Message}"); }
        }
        Console.WriteLine(
            $"[GameAudio] PSG+SCC chips (profile {_host.Profile.Name}): {_host.Library.Songs.Count} songs, {_host.Library.Clips.Count} effects " +
            $"(ready in {stopwatch.ElapsedMilliseconds} ms, from {Path.GetFileName(packagePath)}).");
    }

    public static void SetMusicEnabled(bool enabled)
    {
        Initialize();
        if (_host != null) _host.MusicEnabled = enabled;
    }

    public static void SetSoundEnabled(bool enabled)
    {
        Initialize();
        if (_host != null) _host.SoundEnabled = enabled;
    }

    public static void Update()
    {
        // A changed package path drops the old host, so the block below rebuilds it from the new
        // package.
        if (_initialized && _loadedPackagePath != AudioBootstrap.PackagePath)
            Unload();

        // Audio is not required for the game, and not present before the package exists.
        if (!_initialized)
        {
            // Initialize is only attempted once a package exists, so waiting frames cost one
            // check.
            if (AudioBootstrap.HasPackage)
                Initialize();
            else
                return;
        }
        _host?.Update();
    }

    /// <summary>Switches profile or blend at run time (debug/settings).</summary>
    public static void SetProfile(string profile)
    {
        Initialize();
        _host?.SetProfile(profile);
        Console.WriteLine($"[GameAudio] audio profile: {Profile.Name}");
    }

    public static void PlayTitle() => PlayMusic("title", loop: false);
    public static void PlayMenu() => PlayMusic("menu");
    public static void PlayWorldMap() => PlayMusic("world_map");
    public static void PlayEnding() => PlayMusic("ending", loop: false);

    /// <summary>
    /// The per-stage overworld melody. Fall and dig sounds still ringing are stopped
    /// first — see <see cref="StopFallSounds"/>.
    /// </summary>
    public static void PlayStage(StageDefinition stage)
    {
        StopFallSounds();
        // MusicIndex must be 0 to 4; any other value throws IndexOutOfRangeException.
        PlayMusic(StageMusic[stage.MusicIndex]);
    }

    public static void PlayMusic(string name, bool loop = true, bool restart = true)
    {
        // Recorded before Initialize, so the request survives a missing host and is replayed when
        // one is built.
        _requestedMusic = name;
        _requestedLoop = loop;
        Initialize();
        try
        {
            if (_host is not null)
            {
                // The world map theme may be packaged under either name.
                if (name == "music_13" && _host.Library.Find("music_13") is null && _host.Library.Find("world_map") is not null)
                    name = "world_map";
                else if (name == "world_map" && _host.Library.Find("world_map") is null && _host.Library.Find("music_13") is not null)
                    name = "music_13";
                // The alias swap happens only when the requested name is missing and the other
                // name is present; otherwise the name goes through unchanged.
                _host.PlayMusic(name, loop, restart);
            }
        }
        catch (Exception ex) { WarnOnce($"music '{name}': {ex.Message}"); return; }
        Console.WriteLine($"[GameAudio] music '{name}' (loop={loop}) playing={IsMusicPlaying}");
    }
    public static void StopMusic()
    {
        // Cleared so a later rebuild of the host does not restart the stopped track.
        _requestedMusic = null;
        Initialize();
        _host?.StopMusic();
    }
    public static bool IsMusicPlaying => _host?.IsMusicPlaying ?? false;

    /// <summary>The password-entry cursor sound.</summary>
    public static void PlayCursor() => PlayEffect("password_key");
    /// <summary>The menu confirm sound.</summary>
    public static void PlayConfirm() => PlayEffect("menu_confirm");

    /// <summary>Plays a synthesised clip by name, warning once if the clip isn't in the package.</summary>
    private static void PlayEffect(string name)
    {
        Initialize();
        try { _host?.PlayEffect(name); }
        catch (Exception ex) { WarnOnce($"effect '{name}': {ex.Message}"); }
    }

    private static readonly HashSet<string> _warned = new();
    private static void WarnOnce(string message)
    {
        // HashSet.Add returns false for a message already seen, so each distinct text prints once
        // per process.
        if (_warned.Add(message)) Console.WriteLine($"[GameAudio] skipped {message}");
    }

    private static bool _warnedMissing;

    private static void StopEffect(string name)
    {
        _host?.StopEffect(name);
    }

    /// <summary>Stops the effect with the given original clip id, if the package has one.</summary>
    public static void StopSound(int originalId)
    {
        // Does not call Initialize; with no host it does nothing.
        var clip = _host?.FindByOriginalId(originalId);
        if (clip is not null) _host.StopEffect(clip.Id);
    }

    /// <summary>Stops the player/enemy fall and dig sounds.</summary>
    public static void StopFallSounds()
    {
        // Stopped both by clip name and by original id (60, 44).
        _host?.StopEffect("step_b");
        _host?.StopEffect("player_fall");
        _host?.StopEffect("id_44");
        _host?.StopEffect("enemy_fall");
        StopSound(60);
        StopSound(44);
    }

    public static void StopAllEffects()
    {
        Initialize();
        _host?.StopAllEffects();
    }

    /// <summary>The sounds the Sound Test lists, in selector order.</summary>
    private static readonly int[] SoundSelectIds =
    {
        0x03, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B,
        0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x16, 0x27, 0x28, 0x1D
    };

    /// <summary>(id, display name, is music) for every sound the Sound Test lists, in selector order.</summary>
    public static IReadOnlyList<(int Id, string Name, bool Music)> SoundTestEntries()
    {
        Initialize();
        var entries = new List<(int, string, bool)>();
        foreach (var id in SoundSelectIds)
        {
            var song = _host?.FindByOriginalId(id);
            // An id with no clip still gets an entry, named from the id in decimal (0x05 gives
            // "id_05"), and it is treated as an effect.
            entries.Add((id, song?.Name ?? $"id_{id:00}", song?.Music ?? false));
        }
        return entries;
    }

    /// <summary>Plays one Sound Test entry — songs through the music player, sounds through the mixer.</summary>
    public static void PlaySoundTest(int id, string name, bool music)
    {
        // The listed name is the entry's display name; the engine plays it by the id of the entry
        // with this original id.
        name = _host?.FindByOriginalId(id)?.Id ?? name;
        // Music entries go through PlayMusic and become the requested track, so they are replayed
        // after a host rebuild; effects are not.
        if (!music) { PlayEffect(name); return; }
        PlayMusic(name);
    }

    /// <summary>
    /// Plays the original sound for a game event by its original id. Events without a
    /// sound stay silent; some sounds stop the fall sounds (and one the music) first.
    /// </summary>
    public static void Play(GameEvent e)
    {
        // Sound 0 means silence and returns before any initialization.
        if (e.Sound == 0) return;
        Initialize();
        if (_host is null) return;
        // This sound also clears the requested music, so no rebuild brings the track back.
        if (e.Sound == 0x23) { StopFallSounds(); StopMusic(); }
        if (e.Sound is 0x14 or 0x24 or 0x25 or 0x26 or 0x28 or 0x29 or 0x2C or 0x2D or 0x38 or 0x3C)
            StopFallSounds();
        // A missing sound is logged on every event, not through WarnOnce.
        if (!_host.PlayEffectByOriginalId(e.Sound))
            Console.WriteLine($"[GameAudio] sound {e.Sound} (0x{e.Sound:X2}) not extracted");
    }

    public static void Unload()
    {
        // _requestedMusic is kept, so the current track restarts on the next host.
        _host?.Dispose();
        _host = null;
        _loadedPackagePath = null;
        _initialized = false;
    }
}
