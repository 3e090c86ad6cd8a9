using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;

namespace KingsValley.Tests.Audio;

/// <summary>A hand-made package: a one-second PSG tone and a quarter-second SCC clip.</summary>
static class AudioPackages
{
    public const string Msx1Sha1 = "cfd872d005b7bd4cdd6e06c4c0162191f0b0415d";
    // PSG channel A at period 254: 1789772.5 / (16 x 254).
    public const double TonePitch = 3579545.0 / 2 / (16 * 254);

    public static MsxAudioLibrary Build(bool complete = true)
    {
        var tone = new MsxAudioSong
        {
            Id = "tone", Name = "tone", Music = true, OriginalId = 0x05, Seconds = 1,
            Writes = [Psg(0, 254), Psg(1, 0), Psg(7, 0x3E), Psg(8, 15)]
        };
        // A square wave on SCC channel 1.
        var wave = Enumerable.Range(0, 32).Select(i => new MsxRegisterWrite(0, MsxChip.Scc, i, i < 16 ? 100 : 156));
        var blip = new MsxAudioSong
        {
            Id = "blip", Name = "blip", OriginalId = 0x13, Seconds = 0.25,
            Writes = [.. wave, Scc(0x80, 127), Scc(0x81, 0), Scc(0x8A, 15), Scc(0x8F, 1)]
        };
        var identity = new MsxAudioIdentity { GameId = "kings-valley-2", Variant = "msx1", RomSha1 = Msx1Sha1, Complete = complete };
        return new MsxAudioLibrary(new MsxAudioManifest { Identity = identity }, [tone], [blip]);
    }

    static MsxRegisterWrite Psg(int register, int value) => new(0, MsxChip.Psg, register, value);
    static MsxRegisterWrite Scc(int register, int value) => new(0, MsxChip.Scc, register, value);

    /// <summary>Pulls the engine in 1024-frame chunks as MsxAudioPlayer does.</summary>
    public static float[] Render(MsxAudioEngine engine, double seconds)
    {
        var output = new float[(int)(seconds * engine.SampleRate) * 2];
        var chunk = new float[2048];
        for (int done = 0; done < output.Length; done += chunk.Length)
        {
            engine.Render(chunk, 1024);
            Array.Copy(chunk, 0, output, done, Math.Min(chunk.Length, output.Length - done));
        }
        return output;
    }

    /// <summary>Largest absolute value of one channel (0 left, 1 right) from a time on.</summary>
    public static float Peak(float[] stereo, int channel, int sampleRate = 48000, double from = 0)
    {
        float peak = 0;
        for (int i = (int)(from * sampleRate) * 2 + channel; i < stereo.Length; i += 2) peak = Math.Max(peak, Math.Abs(stereo[i]));
        return peak;
    }
}
