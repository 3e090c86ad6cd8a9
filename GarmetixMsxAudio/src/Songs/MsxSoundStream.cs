namespace Garmetix.MsxAudio.Songs;

/// <summary>
/// A sound as the renderer plays it: the register writes of one pass, the pass length and, for a
/// looping song, the time the pass starts again from.
/// </summary>
public sealed class MsxSoundStream
{
    public MsxSoundStream(IReadOnlyList<MsxRegisterWrite> writes, double seconds, double? loopStart)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
            throw new InvalidDataException("A sound stream needs a finite, non-negative length.");
        if (loopStart is double start && (!double.IsFinite(start) || start < 0 || start >= seconds))
            throw new InvalidDataException("A loop must start inside its sound.");
        Writes = writes;
        Seconds = seconds;
        LoopStart = loopStart;
    }

    public IReadOnlyList<MsxRegisterWrite> Writes { get; }
    public double Seconds { get; }
    public double? LoopStart { get; }
}
