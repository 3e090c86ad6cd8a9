using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>Plays a register stream into a set of chips, applying each write at its sample.</summary>
internal sealed class MsxStreamPlayer
{
    readonly MsxSoundStream _stream;
    readonly MsxSoundChips _chips;
    readonly long[] _writeFrames;
    readonly long _endFrame, _loopFrame;
    readonly int _loopIndex;
    readonly bool _loop;
    long _position;
    int _next;

    /// <summary>
    /// With <paramref name="loop"/> set the stream starts again from its loop point (its start if
    /// it has none) each time it reaches its end; otherwise it finishes there.
    /// </summary>
    public MsxStreamPlayer(MsxSoundStream stream, AudioProfile profile, int sampleRate, bool loop)
    {
        _stream = stream;
        _chips = new MsxSoundChips(profile, sampleRate);
        _writeFrames = [.. stream.Writes.Select(w => (long)Math.Round(w.Time * sampleRate))];
        _endFrame = (long)Math.Round(stream.Seconds * sampleRate);
        _loopFrame = (long)Math.Round((stream.LoopStart ?? 0) * sampleRate);
        _loopIndex = Array.FindIndex(_writeFrames, f => f >= _loopFrame);
        if (_loopIndex < 0) _loopIndex = _writeFrames.Length;
        _loop = loop && _endFrame > _loopFrame;
        Finished = _endFrame <= 0;
    }

    public bool Finished { get; private set; }

    /// <summary>Adds up to <paramref name="frames"/> frames; after the end of a non-looping stream nothing is added.</summary>
    public void Mix(float[] buffer, int offset, int frames, float gainLeft, float gainRight)
    {
        int done = 0;
        while (done < frames && !Finished)
        {
            while (_next < _writeFrames.Length && _writeFrames[_next] <= _position)
            {
                var write = _stream.Writes[_next++];
                _chips.Write(write.Chip, write.Register, write.Value);
            }
            if (_position >= _endFrame)
            {
                if (!_loop) { Finished = true; break; }
                _position = _loopFrame;
                _next = _loopIndex;
                continue;
            }
            long until = Math.Min(_endFrame, _next < _writeFrames.Length ? _writeFrames[_next] : long.MaxValue);
            int count = (int)Math.Min(frames - done, until - _position);
            _chips.Render(buffer, offset + done, count, gainLeft, gainRight);
            done += count;
            _position += count;
        }
    }
}
