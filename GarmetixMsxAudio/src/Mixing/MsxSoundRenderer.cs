using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>Renders a whole register stream offline, for previews and for pre-rendered clips.</summary>
public static class MsxSoundRenderer
{
    /// <summary>
    /// Stereo samples from <paramref name="startSeconds"/> for <paramref name="durationSeconds"/>.
    /// The chips run from the start of the stream so that the state at the start time is right;
    /// a looping stream keeps looping, any other falls silent at its end.
    /// </summary>
    public static RenderedAudio Render(MsxSoundStream stream, AudioProfile profile, int sampleRate,
        double startSeconds, double durationSeconds)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (!double.IsFinite(startSeconds) || startSeconds < 0 || !double.IsFinite(durationSeconds) || durationSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));

        var player = new MsxStreamPlayer(stream, profile, sampleRate, stream.LoopStart is not null);
        int skip = (int)Math.Round(startSeconds * sampleRate);
        int frames = (int)Math.Round(durationSeconds * sampleRate);
        var scratch = new float[Math.Min(Math.Max(skip, 1), 4096) * 2];
        while (skip > 0 && !player.Finished)
        {
            int n = Math.Min(skip, scratch.Length / 2);
            player.Mix(scratch, 0, n, 0, 0);
            skip -= n;
        }
        var samples = new float[frames * 2];
        player.Mix(samples, 0, frames, 1, 1);
        return new RenderedAudio(samples, 2, sampleRate);
    }
}
