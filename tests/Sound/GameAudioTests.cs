using System.Reflection;
using System.Runtime.InteropServices;
using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.MonoGame;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;
using KingsValley.Core.Gameplay;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Tests.Audio;
using KingsValley.Tests.Core;
using KingsValley.Tests.Program;

namespace KingsValley.Tests.Sound;

/// <summary>
/// The game's sound as GameAudio joins it: the content set's package, found by AudioBootstrap for the
/// active variant, played by the MsxAudioHost GameAudio builds, on OpenAL's null device. Nothing
/// public reaches the rendered samples (MsxAudioPlayer hands them to OpenAL), so the tests read the
/// engine of that host through its private fields and pull it as MsxAudioPlayer does.
/// </summary>
[Collection(UserDataCollection.Name)]
public sealed class GameAudioTests : IDisposable
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    // OpenAL reads its driver from the process environment when MonoGame first opens it.
    static GameAudioTests() => setenv("ALSOFT_DRIVERS", "null", 0);

    private readonly UserDataFolder _user = new();
    private readonly string? _previousRoot = AudioBootstrap.ExtractedDirectoryOverrideForTests;
    // ProfileSaveService keeps the settings it read for the whole process.
    private readonly SaveGameData _previousSettings = ProfileSaveService.Load();
    private readonly MsxAudioLibrary _library;

    public GameAudioTests()
    {
        string root = Path.Combine(_user.Path, "collection");
        ContentSet.WriteAudio(root);
        AudioBootstrap.ExtractedDirectoryOverrideForTests = root;
        ProfileSaveService.Save(new SaveGameData());
        _library = MsxAudioLibrary.Load(MsxAudioPaths.PackagePath("kings-valley-2", "msx2", root));
    }

    public void Dispose()
    {
        GameAudio.StopMusic();
        GameAudio.Unload();
        AudioBootstrap.ExtractedDirectoryOverrideForTests = _previousRoot;
        ProfileSaveService.Save(_previousSettings);
        _user.Dispose();
    }

    /// <summary>The next seconds the engine of GameAudio's host renders.</summary>
    private static float[] Rendered(double seconds = 0.1)
    {
        var host = typeof(GameAudio).GetField("_host", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        Assert.NotNull(host);
        var engine = typeof(MsxAudioHost).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host);
        return AudioPackages.Render((MsxAudioEngine)engine!, seconds);
    }

    /// <summary>What one entry of the package sounds like on its own.</summary>
    private float[] Alone(string id, bool music, double seconds = 0.1)
    {
        using var engine = new MsxAudioEngine(_library, AudioProfile.Original, 48000);
        if (music) engine.PlaySong(id, true);
        else engine.PlaySample(id, 1, 0);
        return AudioPackages.Render(engine, seconds);
    }

    private static float Peak(float[] samples) => AudioPackages.Peak(samples, 0);

    [Fact]
    public void ASongByNameAndAnEffectByItsOriginalIdSound()
    {
        GameAudio.PlayTitle();
        var title = Rendered();
        Assert.True(Peak(title) > 0.05f);
        Assert.Equal(Alone("title", true), title);

        GameAudio.StopMusic();
        GameAudio.Play(new GameEvent(GameEventKind.Jumped, Sound: OriginalSounds.Jump));
        var jump = Rendered();
        Assert.True(Peak(jump) > 0.05f);
        Assert.Equal(Alone("id_19", false), jump);
    }

    [Fact]
    public void TheStageMusicIsChosenByItsMusicIndex()
    {
        // Stage 1 would play stage_a by its number; its music index picks the fourth theme.
        GameAudio.PlayStage(new StageDefinition { Number = 1, SourceMusicIndex = 3 });
        Assert.Equal(Alone("stage_d", true), Rendered());
    }

    [Fact]
    public void MusicAndSoundOffSilenceThem()
    {
        // As the system menu's MUSIC and SOUND items switch them.
        GameAudio.PlayMenu();
        GameAudio.SetMusicEnabled(false);
        Assert.True(GameAudio.IsMusicPlaying);
        Assert.Equal(0f, Peak(Rendered()));

        GameAudio.SetSoundEnabled(false);
        GameAudio.Play(new GameEvent(GameEventKind.PickedItem, Sound: OriginalSounds.PickItem));
        Assert.Equal(0f, Peak(Rendered()));

        GameAudio.SetMusicEnabled(true);
        Assert.True(Peak(Rendered()) > 0.05f);
    }

    [Fact]
    public void TheAudioProfileChangesTheSound()
    {
        GameAudio.PlayMenu();
        var original = Rendered();
        Assert.Equal(AudioPackages.Peak(original, 0), AudioPackages.Peak(original, 1));

        // As the system menu's AUDIO item cycles it: PSG channel A moves to the left.
        GameAudio.SetProfile("stereo");
        Assert.Equal("stereo", GameAudio.Profile.Name);
        var stereo = Rendered();
        Assert.True(AudioPackages.Peak(stereo, 0) > 2 * AudioPackages.Peak(stereo, 1));
    }

    [Fact]
    public void TheSavedSwitchesAndProfileApplyAtTheNextStart()
    {
        ProfileSaveService.Save(new SaveGameData { MusicEnabled = false, SfxEnabled = false, AudioProfile = "soft" });

        GameAudio.PlayMenu();
        Assert.Equal((false, false, "soft"), (GameAudio.MusicEnabled, GameAudio.SoundEnabled, GameAudio.Profile.Name));
        GameAudio.PlayConfirm();
        Assert.Equal(0f, Peak(Rendered()));
    }

    [Fact]
    public void TheSoundTestListsThePackageEntriesAndPlaysTheChosenOne()
    {
        var entries = GameAudio.SoundTestEntries();
        Assert.Equal(19, entries.Count);
        Assert.Equal((0x03, "TITLE", true), entries[0]);
        var door = entries.Single(e => e.Id == OriginalSounds.DoorUnlocked);
        Assert.Equal(("ID 11", false), (door.Name, door.Music));

        // As the sound test scene plays the entry under its cursor.
        GameAudio.PlaySoundTest(entries[0].Id, entries[0].Name, entries[0].Music);
        Assert.Equal(Alone("title", true), Rendered());
        GameAudio.StopMusic();
        GameAudio.PlaySoundTest(door.Id, door.Name, door.Music);
        Assert.Equal(Alone("id_11", false), Rendered());
    }
}
