/*
 * Wraps a loaded MsxAudioLibrary, an MsxAudioEngine rendering at 48000 Hz and an MsxAudioPlayer
 * that streams it, exposing music, effect and volume control for a game. Songs and clips carrying
 * an OriginalId are indexed once at construction, so callers can play them by that integer: music
 * entries go through PlayMusic and non-music entries through PlayEffect. Switching profile
 * disposes the player and engine and builds new ones, carrying over the current song, the enable
 * flags and the master volume. Update must be called regularly for the stream to keep sounding.
 */
using System;
using System.Collections.Generic;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.MonoGame;

/// <summary>
/// High-level music and sample-effect host for MonoGame games.
///
/// The host provides basic music/effect control, lookup by original song ID,
/// and switchable runtime profiles.
/// </summary>
public sealed class MsxAudioHost : IDisposable
{
    /// <summary>
    /// Songs and clips share one map; clips are added after songs, so a clip with the same
    /// OriginalId replaces the song, and among duplicates the last one wins.
    /// </summary>
    private readonly Dictionary<int, MsxAudioSong> _byOriginalId = new();
    private readonly MsxAudioLibrary _library;
    private MsxAudioEngine _engine;
    private MsxAudioPlayer _player;

    public MsxAudioHost(string packagePath, AudioProfile? profile = null, bool startStream = true)
        : this(MsxAudioLibrary.Load(packagePath), profile, startStream)
    {
    }

    public MsxAudioHost(MsxAudioLibrary library, AudioProfile? profile = null, bool startStream = true)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        // A null profile falls back to AudioProfile.Original.
        Profile = profile ?? AudioProfile.Original;

        foreach (var song in _library.Songs)
            if (song.OriginalId is int id) _byOriginalId[id] = song;
        foreach (var clip in _library.Clips)
            if (clip.OriginalId is int id) _byOriginalId[id] = clip;

        _engine = new MsxAudioEngine(_library, Profile, 48000);
        _engine.PreloadSamples();
        _player = new MsxAudioPlayer(_engine);

        // With startStream false, no sound instance exists and Update does nothing until a profile
        // change rebuilds the player, which always calls Start.
        if (startStream) _player.Start();
    }

    public MsxAudioLibrary Library => _library;
    public AudioProfile Profile { get; private set; }

    private bool _musicEnabled = true;
    public bool MusicEnabled
    {
        get => _musicEnabled;
        set
        {
            _musicEnabled = value;
            // The flag only sets the engine's music volume to 1 or 0; the song is not stopped.
            _engine.MusicVolume = value ? 1f : 0f;
        }
    }

    private bool _soundEnabled = true;
    public bool SoundEnabled
    {
        get => _soundEnabled;
        set
        {
            _soundEnabled = value;
            _engine.SampleVolume = value ? 1f : 0f;
        }
    }

    public float MasterVolume
    {
        get => _engine.MasterVolume;
        // Out-of-range values are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        set => _engine.MasterVolume = Math.Clamp(value, 0f, 1f);
    }

    public string? CurrentSongId => _engine.CurrentSongId;
    public bool IsMusicPlaying => _engine.IsPlaying;

    public MsxAudioSong? FindByOriginalId(int originalId) =>
        _byOriginalId.TryGetValue(originalId, out var song) ? song : null;

    /// <summary>
    /// Call once per frame (or per update tick) to keep the dynamic audio buffer fed.
    /// Without it the streaming engine starves and audio stutters.
    /// </summary>
    public void Update() => _player.Update();

    public void PlayMusic(string id, bool loop = true, bool restart = false)
    {
        // Asking for the song that is already playing is a no-op unless restart is set.
        if (_engine.CurrentSongId == id && _engine.IsPlaying && !restart)
            return;

        if (restart) _player.StopSong();
        _player.PlaySong(id, loop);
    }

    public bool PlayMusicByOriginalId(int originalId, bool loop = true, bool restart = false)
    {
        var song = FindByOriginalId(originalId);
        // Returns false both for an unknown ID and for an entry that is not flagged as music;
        // PlayEffectByOriginalId applies the opposite test.
        if (song is null || !song.Music) return false;
        PlayMusic(song.Id, loop, restart);
        return true;
    }

    public void StopMusic() => _player.StopSong();

    public void PlayEffect(string id) => _player.PlaySample(id);

    public bool PlayEffectByOriginalId(int originalId)
    {
        var song = FindByOriginalId(originalId);
        if (song is null || song.Music) return false;
        PlayEffect(song.Id);
        return true;
    }

    public void StopEffect(string id) => _player.StopSample(id);

    public void StopAllEffects() => _player.StopAllSamples();

    public void SetProfile(AudioProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Names are compared case-insensitively, so a profile with a matching name causes no
        // rebuild even if its other settings differ.
        if (string.Equals(profile.Name, Profile.Name, StringComparison.OrdinalIgnoreCase))
            return;

        Profile = profile;
        // The state is captured before disposal because the replacement engine is built from
        // scratch.
        var song = _engine.CurrentSongId;
        var wasPlaying = _engine.IsPlaying;
        var musicOn = _musicEnabled;
        var soundOn = _soundEnabled;
        var volume = MasterVolume;

        _player.Dispose();
        _engine.Dispose();

        _engine = new MsxAudioEngine(_library, Profile, 48000);
        _engine.PreloadSamples();
        _player = new MsxAudioPlayer(_engine);
        _player.Start();

        // These go through the property setters so the new engine's volumes match the saved flags.
        MusicEnabled = musicOn;
        SoundEnabled = soundOn;
        MasterVolume = volume;

        // The song is resumed with looping on, whatever loop flag it was started with; effects
        // that were playing are not restored.
        if (song is not null && wasPlaying)
            _player.PlaySong(song, loop: true);
    }

    public void SetProfile(string name) => SetProfile(AudioProfile.ByName(name));

    public AudioProfile NextProfile(int direction = 1)
    {
        SetProfile(AudioProfile.Next(Profile.Name, direction));
        return Profile;
    }

    /// <summary>
    /// The library is disposed as well, so a library passed to the constructor becomes owned by the
    /// host.
    /// </summary>
    public void Dispose()
    {
        _player.Dispose();
        _engine.Dispose();
        _library.Dispose();
    }
}
