using Garmetix.MsxAudio;
using Garmetix.MsxAudio.Songs;
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;
using KingsValley.Tests.Core;
using KingsValley.Tests.Extraction;

namespace KingsValley.Tests.Program;

/// <summary>
/// A small content set where the program looks for extracted content: a current msx2 graphics
/// generation (placeholder pixels) with a few distinct hand-made stages, and an audio package,
/// both naming a cartridge of the profile table. No cartridge is involved.
/// </summary>
internal static class ContentSet
{
    /// <summary>Music the game asks for by name, and the menu clips.</summary>
    public static readonly string[] Music = ["title", "menu", "stage_a", "stage_b", "stage_c", "stage_d", "stage_e", "world_map", "ending"];
    public static readonly string[] Clips = ["menu_confirm", "password_key"];
    /// <summary>The music's original sound codes, in the order of Music (the sound test lists songs by them).</summary>
    public static readonly int[] MusicIds = [0x03, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0D, 0x0E];
    /// <summary>The sound codes of play; each has a clip "id_&lt;code in decimal&gt;" (0x13 is "id_19").</summary>
    public static readonly int[] SoundIds = [.. typeof(OriginalSounds).GetFields().Select(f => (int)f.GetRawConstantValue()!)];

    /// <summary>Stage 1: a knife, a ladder up to a ledge with the soul stone and the exit door (as in the Core tests).</summary>
    public static string LadderStage(int number) => new StageJson(number)
        .Room(0, 0, StageJson.WalledRoom((14, 14, new string('#', 16)), (15, 14, new string('#', 16))))
        .Start(1, 32, 160).Item(ItemKind.Knife, 1, 64, 160).Ladder(1, 12, 14, 8)
        .SoulStone(1, 200, 96).Exit(1, 208, 80).Build();

    /// <summary>Stage 2: a mummy's coffin between the player and the soul stone.</summary>
    public static string MummyStage(int number) => new StageJson(number).Room(0, 0)
        .Start(1, 32, 160).Coffin(EnemyKind.Mummy, 1, 96, 160).SoulStone(1, 200, 160).Exit(1, 208, 144).Build();

    /// <summary>Stage 3: two rooms side by side, a pickaxe and a soul stone in each.</summary>
    public static string TwoRoomStage(int number) => new StageJson(number)
        .Room(0, 0, OpenRight(StageJson.WalledRoom()))
        .Room(1, 0, OpenLeft(StageJson.WalledRoom()))
        .Start(1, 32, 160).Item(ItemKind.Pickaxe, 1, 96, 160).SoulStone(1, 160, 160)
        .SoulStone(2, 120, 160).Exit(2, 208, 144).Build();

    /// <summary>A pickaxe before a patch of soft floor, and a mummy's coffin beyond it.</summary>
    public static string PitStage(int number) => new StageJson(number)
        .Room(0, 0, StageJson.WalledRoom((22, 10, "===="), (23, 10, "====")))
        .Start(1, 32, 160).Item(ItemKind.Pickaxe, 1, 64, 160).Coffin(EnemyKind.Mummy, 1, 160, 160)
        .SoulStone(1, 216, 160).Exit(1, 208, 144).Build();

    /// <summary>Writes a current msx2-contest generation (its 20 stages, native menu screens) and returns its folder.</summary>
    public static string WriteContest(GameProcess game, IReadOnlyDictionary<int, string>? stages = null)
        => TestContent.WriteGeneration(game.CollectionRoot, "msx2-contest", stages);

    /// <summary>Writes the content set for the process and returns the generation folder.</summary>
    public static string Write(GameProcess game, IReadOnlyDictionary<int, string>? stages = null)
    {
        stages ??= new Dictionary<int, string> { [1] = LadderStage(1), [2] = MummyStage(2), [3] = TwoRoomStage(3) };
        string generation = TestContent.WriteMsx2Generation(game.CollectionRoot, stages);
        WriteAudio(game.CollectionRoot);
        return generation;
    }

    /// <summary>
    /// One short PSG tone per music name and one per clip, each at its own pitch. Display names
    /// differ from ids ("stage_a" is shown as "STAGE A").
    /// </summary>
    public static void WriteAudio(string collectionRoot, string variant = "msx2")
    {
        MsxAudioSong Tone(string id, bool music, int period, int? originalId = null) => new()
        {
            Id = id, Name = id.Replace('_', ' ').ToUpperInvariant(), Music = music, OriginalId = originalId,
            Seconds = music ? 2 : 0.2, Loop = music, LoopSeconds = music ? 2 : 0,
            Writes = [Psg(0, period & 0xFF), Psg(1, period >> 8), Psg(7, 0x3E), Psg(8, 15)]
        };
        var identity = new MsxAudioIdentity { GameId = "kings-valley-2", Variant = variant, RomSha1 = TestContent.Msx2Sha1, Complete = true };
        using var library = new MsxAudioLibrary(new MsxAudioManifest { Identity = identity },
            Music.Select((id, i) => Tone(id, true, 200 + i * 20, MusicIds[i])),
            Clips.Select((id, i) => Tone(id, false, 80 + i * 10)).Concat(SoundIds.Select((code, i) => Tone($"id_{code}", false, 100 + i * 3, code))));
        string path = MsxAudioPaths.PackagePath("kings-valley-2", variant, collectionRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        library.Save(path);
    }

    private static MsxRegisterWrite Psg(int register, int value) => new(0, MsxChip.Psg, register, value);

    private static string[] OpenRight(string[] rows) => [.. rows.Select((r, y) => y is >= 18 and < 22 ? r[..30] + ".." : r)];
    private static string[] OpenLeft(string[] rows) => [.. rows.Select((r, y) => y is >= 18 and < 22 ? ".." + r[2..] : r)];
}
