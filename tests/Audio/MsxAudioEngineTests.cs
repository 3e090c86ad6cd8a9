/*
 * Checks the engine end to end on the hand-built package from AudioPackages: a save and load round
 * trip, the pitch of the PSG tone, mixing of a clip over a song, the end of a song that does not
 * loop, and audio profiles. Each test pulls audio through AudioPackages.Render. That helper always
 * renders whole 1024-frame chunks, so an engine is advanced past the requested length. For 0.1 s
 * at 48 kHz, 4800 frames round up to 5 chunks, or 5120 frames.
 */
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;

namespace KingsValley.Tests.Audio;

public class MsxAudioEngineTests
{
    /// <summary>
    /// Builds the engine at 48 kHz, which is the default rate that AudioPackages.Peak assumes. The
    /// profile defaults to Original.
    /// </summary>
    static MsxAudioEngine Engine(MsxAudioLibrary library, AudioProfile? profile = null)
    {
        var engine = new MsxAudioEngine(library, profile ?? AudioProfile.Original, 48000);
        engine.PreloadSamples();
        return engine;
    }

    [Fact]
    public void SavedPackagePlaysItsToneAtItsPitch()
    {
        // Uses a fresh folder under the temp path, which the finally block deletes with everything
        // inside it.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "audio.msxaudio");
        try
        {
            AudioPackages.Build().Save(path);
            using var library = MsxAudioLibrary.Load(path);
            Assert.Equal(AudioPackages.Msx1Sha1, library.Manifest.Identity!.RomSha1);
            Assert.Equal(0x13, library.Find("blip")!.OriginalId);

            using var engine = Engine(library);
            engine.PlaySong("tone", loop: false);
            var samples = AudioPackages.Render(engine, 1);
            Assert.True(AudioPackages.Peak(samples, 0) > 0.05f);

            // Two zero crossings per cycle, counted after the coupling filter has settled.
            int crossings = 0;
            // Starts 4800 frames (0.1 s) in, on the left channel, and adds 2 so that samples[i -
            // 2] is always a valid left sample.
            for (int i = 4800 * 2 + 2; i < samples.Length; i += 2)
                if (samples[i] > 0 != samples[i - 2] > 0) crossings++;
            // The count covers the remaining 0.9 s, so crossings / 2 / 0.9 is in Hz. TonePitch is
            // 1789772.5 / 4064, about 440.4 Hz, with 1% allowed either way.
            Assert.InRange(crossings / 2.0 / 0.9, AudioPackages.TonePitch * 0.99, AudioPackages.TonePitch * 1.01);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void ClipPlaysOverTheSongAndStopSongLeavesOnlyTheClip()
    {
        // Three engines on one library: song only, clip only, and both. This lets the mixed output
        // be compared with the sum of the other two.
        var library = AudioPackages.Build();
        using var song = Engine(library);
        using var clip = Engine(library);
        using var both = Engine(library);
        song.PlaySong("tone", true);
        both.PlaySong("tone", true);
        clip.PlaySample("blip", 1, 0);
        both.PlaySample("blip", 1, 0);

        var songOnly = AudioPackages.Render(song, 0.1);
        var clipOnly = AudioPackages.Render(clip, 0.1);
        var mixed = AudioPackages.Render(both, 0.1);
        Assert.True(AudioPackages.Peak(clipOnly, 0) > 0.05f);
        // Mixing must be plain addition, within 1e-4 per sample.
        for (int i = 0; i < mixed.Length; i++) Assert.Equal(songOnly[i] + clipOnly[i], mixed[i], 1e-4f);

        both.StopSong();
        Assert.False(both.IsPlaying);
        Assert.Null(both.CurrentSongId);
        // The clip ends at 0.25 s; after it nothing sounds.
        var rest = AudioPackages.Render(both, 0.3);
        // The clip-only and mixed engines have both rendered 5120 frames, so they line up. After
        // StopSong, the mixed engine must match the clip alone exactly.
        Assert.Equal(AudioPackages.Render(clip, 0.3), rest);
        // The rest starts at 5120 / 48000, about 0.107 s. The clip ends at 0.25 s, which is about
        // 0.143 s into rest, so checking from 0.16 leaves a margin.
        Assert.Equal(0f, AudioPackages.Peak(rest, 0, from: 0.16));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyALoopingSongPlaysPastItsEnd(bool loop)
    {
        using var engine = Engine(AudioPackages.Build());
        // The tone lasts 1 s. Rendering 1.2 s and testing the peak after 1.05 s shows whether it
        // kept sounding.
        engine.PlaySong("tone", loop);
        var samples = AudioPackages.Render(engine, 1.2);
        Assert.Equal(loop, engine.IsPlaying);
        Assert.Equal(loop, AudioPackages.Peak(samples, 0, from: 1.05) > 0.05f);
    }

    [Fact]
    public void ProfilesAreChosenByNameCycleAndRenderDifferently()
    {
        // ByName trims and ignores case. An unknown name or null falls back to Original.
        Assert.Same(AudioProfile.Soft, AudioProfile.ByName(" SOFT "));
        Assert.Same(AudioProfile.Original, AudioProfile.ByName("no-such-profile"));
        Assert.Same(AudioProfile.Original, AudioProfile.ByName(null));

        var cycle = new List<AudioProfile> { AudioProfile.Original };
        // Three forward steps return to Original with three distinct profiles on the way. A step
        // of -1 from Original therefore gives the third one.
        for (int i = 0; i < 3; i++) cycle.Add(AudioProfile.Next(cycle[^1].Name, 1));
        Assert.Same(AudioProfile.Original, cycle[3]);
        Assert.Equal(3, cycle.Take(3).Distinct().Count());
        Assert.Same(cycle[2], AudioProfile.Next(AudioProfile.Original.Name, -1));

        float[] Tone(AudioProfile profile)
        {
            using var engine = Engine(AudioPackages.Build(), profile);
            engine.PlaySong("tone", false);
            return AudioPackages.Render(engine, 0.1);
        }
        var original = Tone(AudioProfile.Original);
        Assert.Contains(original.Zip(Tone(AudioProfile.Soft)), pair => Math.Abs(pair.First - pair.Second) > 0.01f);
        // Channel A sits on the left in the stereo profile.
        var stereo = Tone(AudioProfile.Stereo);
        Assert.True(AudioPackages.Peak(stereo, 0) > 2 * AudioPackages.Peak(stereo, 1));
        // Original puts channel A equally on both sides.
        Assert.Equal(AudioPackages.Peak(original, 0), AudioPackages.Peak(original, 1));
    }
}
