/*
 * Converts MsxAudioEngine float output into 16-bit little-endian stereo PCM and submits it to a
 * MonoGame DynamicSoundEffectInstance. Song and sample control calls and Render share one lock, so
 * a control call never runs in the middle of rendering a chunk. Start creates the instance and
 * primes the queue, and Update tops it up, so Update must run often enough that the queue never
 * empties. Stop and Dispose release the instance, and a later Start creates a new one.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using Garmetix.MsxAudio.Playback;

namespace Garmetix.MsxAudio.MonoGame;

/// <summary>
/// Streams MsxAudioEngine through a DynamicSoundEffectInstance.
/// Must be pumped every frame via Update().
/// </summary>
public sealed class MsxAudioPlayer : IDisposable
{
    private readonly MsxAudioEngine _engine;
    /// <summary>
    /// At least 256 frames; both buffers hold interleaved samples for two channels.
    /// </summary>
    private readonly int _chunkFrames;
    private readonly float[] _floatBuffer;
    private readonly byte[] _byteBuffer;

    private DynamicSoundEffectInstance? _instance;
    private readonly object _gate = new();

    /// <summary>
    /// Target count of pending buffers; with 1024-frame chunks at 48000 Hz, three buffers hold 3072
    /// frames, about 64 ms.
    /// </summary>
    public int QueuedBuffers { get; set; } = 3;

    public MsxAudioPlayer(MsxAudioEngine engine, int chunkFrames = 1024)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _chunkFrames = Math.Max(256, chunkFrames);
        _floatBuffer = new float[_chunkFrames * 2];
        // 2 bytes per sample times 2 channels, so 1024 frames need 4096 bytes.
        _byteBuffer = new byte[_chunkFrames * 2 * 2]; // 16-bit stereo
    }

    public bool IsRunning => _instance is not null && _instance.State == SoundState.Playing;
    public string? CurrentSongId => _engine.CurrentSongId;

    public void Start()
    {
        // A second Start while an instance exists does nothing.
        if (_instance is not null)
            return;

        _instance = new DynamicSoundEffectInstance(_engine.SampleRate, AudioChannels.Stereo);
        _instance.Play();
        Fill();
    }

    public void Stop()
    {
        if (_instance is null)
            return;

        // Exceptions from Stop are swallowed so the instance is still disposed and cleared.
        try { _instance.Stop(); } catch { }
        _instance.Dispose();
        _instance = null;
    }

    public void PlaySong(string id, bool loop = true)
    {
        lock (_gate)
        {
            _engine.PlaySong(id, loop);
        }
    }

    public void StopSong()
    {
        lock (_gate)
        {
            _engine.StopSong();
        }
    }

    public void PlaySample(string id, float volume = 1f, float pan = 0f)
    {
        lock (_gate)
        {
            _engine.PlaySample(id, volume, pan);
        }
    }

    public void StopSample(string id)
    {
        lock (_gate)
        {
            _engine.StopSample(id);
        }
    }

    public void StopAllSamples()
    {
        lock (_gate)
        {
            _engine.StopAllSamples();
        }
    }

    public void Update()
    {
        if (_instance is null) return;
        Fill();
    }

    public float MusicVolume
    {
        get => _engine.MusicVolume;
        set => _engine.MusicVolume = value;
    }

    public float SampleVolume
    {
        get => _engine.SampleVolume;
        set => _engine.SampleVolume = value;
    }

    public float MasterVolume
    {
        get => _engine.MasterVolume;
        set => _engine.MasterVolume = value;
    }

    private void Fill()
    {
        if (_instance is null)
            return;

        // Render the engine, convert to 16-bit stereo, and keep the
        // dynamic instance queue topped up.
        int pending = _instance.PendingBufferCount;
        // Caps submissions at 8 per call, so the loop ends even if PendingBufferCount never
        // reaches the target.
        int guard = 0;

        while (pending < QueuedBuffers && guard++ < 8)
        {
            lock (_gate)
            {
                // Only rendering holds the lock; the conversion below uses buffers touched only
                // here.
                _engine.Render(_floatBuffer, _chunkFrames);
            }

            for (int i = 0; i < _floatBuffer.Length; i++)
            {
                float f = _floatBuffer[i];
                // Scales to the short range, rounds and clamps: 0.5 gives 16383.5, which rounds to
                // 16384, and 1.2 gives 39320, clamped to 32767.
                short s = (short)Math.Clamp((int)Math.Round(f * short.MaxValue), short.MinValue, short.MaxValue);
                // Low byte first, giving little-endian PCM.
                _byteBuffer[i * 2] = (byte)(s & 0xff);
                _byteBuffer[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }

            try
            {
                _instance.SubmitBuffer(_byteBuffer);
            }
            catch (InvalidOperationException)
            {
                // A submit failure is taken as a disposed instance and ends this fill.
                return; // disposed
            }

            // Re-read after each submit so the loop stops once the queue reaches QueuedBuffers.
            pending = _instance.PendingBufferCount;
        }
    }

    public void Dispose() => Stop();
}
