using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Playback;

/// <summary>
/// Plays a package: one song at a time streamed through its own emulated PSG and SCC, and any
/// number of sound-effect clips, pre-rendered with the same chips, mixed over it. Pull model:
/// <see cref="Render"/> fills the next block of interleaved stereo floats. Not thread-safe; the
/// caller serialises calls.
/// </summary>
public sealed class MsxAudioEngine : IDisposable
{
    readonly MsxAudioLibrary _library;
    readonly AudioProfile _profile;
    readonly Dictionary<string, float[]> _rendered = new(StringComparer.Ordinal);
    readonly List<Voice> _voices = [];
    MsxStreamPlayer? _song;

    public MsxAudioEngine(MsxAudioLibrary library, AudioProfile profile, int sampleRate)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        SampleRate = sampleRate;
    }

    public int SampleRate { get; }
    /// <summary>Id of the last song started; null after <see cref="StopSong"/>.</summary>
    public string? CurrentSongId { get; private set; }
    /// <summary>True while a song is sounding; false once a non-looping song has ended.</summary>
    public bool IsPlaying => _song is not null;
    public float MusicVolume { get; set; } = 1f;
    public float SampleVolume { get; set; } = 1f;
    public float MasterVolume { get; set; } = 1f;

    /// <summary>Renders every clip now, so that starting one later costs nothing.</summary>
    public void PreloadSamples()
    {
        foreach (var clip in _library.Clips) Rendered(clip);
    }

    public void PlaySong(string id, bool loop)
    {
        var song = Entry(id);
        _song = new MsxStreamPlayer(_library.LoadVgm(song), _profile, SampleRate, loop);
        CurrentSongId = id;
    }

    public void StopSong()
    {
        _song = null;
        CurrentSongId = null;
    }

    /// <summary>Starts a clip (again, if it is already sounding). Pan runs from -1 (left) to 1 (right).</summary>
    public void PlaySample(string id, float volume, float pan)
    {
        var samples = Rendered(Entry(id));
        StopSample(id);
        pan = Math.Clamp(pan, -1f, 1f);
        _voices.Add(new Voice(id, samples, volume * (pan > 0 ? 1 - pan : 1), volume * (pan < 0 ? 1 + pan : 1)));
    }

    public void StopSample(string id) => _voices.RemoveAll(v => v.Id == id);

    public void StopAllSamples() => _voices.Clear();

    /// <summary>Fills <c>frames * 2</c> interleaved stereo floats of <paramref name="buffer"/>.</summary>
    public void Render(float[] buffer, int frames)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (frames < 0 || frames * 2 > buffer.Length) throw new ArgumentOutOfRangeException(nameof(frames));
        Array.Clear(buffer, 0, frames * 2);

        if (_song is not null)
        {
            float gain = MusicVolume * MasterVolume;
            _song.Mix(buffer, 0, frames, gain, gain);
            if (_song.Finished) _song = null;
        }

        float sampleGain = SampleVolume * MasterVolume;
        foreach (var voice in _voices)
        {
            int count = Math.Min(frames, voice.Samples.Length / 2 - voice.Frame);
            for (int i = 0; i < count; i++)
            {
                int source = (voice.Frame + i) * 2;
                buffer[i * 2] += voice.Samples[source] * voice.Left * sampleGain;
                buffer[i * 2 + 1] += voice.Samples[source + 1] * voice.Right * sampleGain;
            }
            voice.Frame += count;
        }
        _voices.RemoveAll(v => v.Frame * 2 >= v.Samples.Length);
    }

    public void Dispose()
    {
        StopSong();
        StopAllSamples();
        _rendered.Clear();
    }

    MsxAudioSong Entry(string id) =>
        _library.Find(id) ?? throw new KeyNotFoundException("The audio package has no sound '" + id + "'.");

    float[] Rendered(MsxAudioSong entry)
    {
        if (!_rendered.TryGetValue(entry.Id, out var samples))
        {
            var stream = _library.LoadVgm(entry);
            _rendered[entry.Id] = samples = MsxSoundRenderer.Render(stream, _profile, SampleRate, 0, stream.Seconds).Samples;
        }
        return samples;
    }

    sealed class Voice(string id, float[] samples, float left, float right)
    {
        public string Id { get; } = id;
        public float[] Samples { get; } = samples;
        public float Left { get; } = left;
        public float Right { get; } = right;
        public int Frame { get; set; }
    }
}
