namespace Garmetix.MsxAudio.Mixing;

/// <summary>Rendered sound: interleaved float samples, nominally in [-1, 1].</summary>
public sealed class RenderedAudio
{
    internal RenderedAudio(float[] samples, int channels, int sampleRate)
    {
        Samples = samples;
        Channels = channels;
        SampleRate = sampleRate;
        Peak = samples.Length == 0 ? 0 : samples.Max(MathF.Abs);
    }

    internal float[] Samples { get; }
    public int Channels { get; }
    public int SampleRate { get; }
    /// <summary>Largest absolute sample; 0 means silence.</summary>
    public float Peak { get; }

    /// <summary>16-bit little-endian PCM, clipped to the 16-bit range.</summary>
    public byte[] ToPcmBytes()
    {
        var bytes = new byte[Samples.Length * 2];
        for (int i = 0; i < Samples.Length; i++)
        {
            short value = (short)Math.Clamp((int)MathF.Round(Samples[i] * short.MaxValue), short.MinValue, short.MaxValue);
            bytes[i * 2] = (byte)value;
            bytes[i * 2 + 1] = (byte)(value >> 8);
        }
        return bytes;
    }
}
