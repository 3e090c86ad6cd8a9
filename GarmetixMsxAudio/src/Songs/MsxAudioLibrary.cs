using System.Text.Json;

namespace Garmetix.MsxAudio.Songs;

/// <summary>Who made a package: the cartridge it was captured from, and whether every sound was captured.</summary>
public sealed class MsxAudioIdentity
{
    public string GameId { get; set; } = string.Empty;
    public string Variant { get; set; } = string.Empty;
    /// <summary>SHA-1 of the cartridge image, in hex.</summary>
    public string RomSha1 { get; set; } = string.Empty;
    /// <summary>False for a partial, diagnostic capture.</summary>
    public bool Complete { get; set; }
}

public sealed class MsxAudioManifest
{
    public const string FormatName = "garmetix-msxaudio";
    public const int CurrentVersion = 1;

    public string Format { get; set; } = FormatName;
    public int Version { get; set; } = CurrentVersion;
    public MsxAudioIdentity? Identity { get; set; }
}

/// <summary>
/// An audio package: a manifest, the songs and the sound-effect clips, each clip and song a stream
/// of PSG and SCC register writes. On disk it is one UTF-8 JSON document
/// <c>{ "Manifest": {...}, "Songs": [...], "Clips": [...] }</c>.
/// </summary>
public sealed class MsxAudioLibrary : IDisposable
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public MsxAudioLibrary(MsxAudioManifest manifest, IEnumerable<MsxAudioSong> songs, IEnumerable<MsxAudioSong> clips)
    {
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        Songs = [.. songs];
        Clips = [.. clips];
        Validate();
    }

    public MsxAudioManifest Manifest { get; }
    public IReadOnlyList<MsxAudioSong> Songs { get; }
    public IReadOnlyList<MsxAudioSong> Clips { get; }

    /// <summary>Looks an entry up by id among the songs, then the clips.</summary>
    public MsxAudioSong? Find(string id) =>
        Songs.FirstOrDefault(s => s.Id == id) ?? Clips.FirstOrDefault(s => s.Id == id);

    /// <summary>The entry's register stream. A looping song yields one pass of intro plus loop.</summary>
    public MsxSoundStream LoadVgm(MsxAudioSong song)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (!ReferenceEquals(Find(song.Id), song))
            throw new ArgumentException("The entry " + song.Id + " does not belong to this package.", nameof(song));
        return song.Loop
            ? new MsxSoundStream(song.Writes, song.LoopStart + song.LoopSeconds, song.LoopStart)
            : new MsxSoundStream(song.Writes, song.Seconds, null);
    }

    public static MsxAudioLibrary Load(string packagePath)
    {
        Document? document;
        try
        {
            using var stream = File.OpenRead(packagePath);
            document = JsonSerializer.Deserialize<Document>(stream, Json);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The audio package " + Path.GetFileName(packagePath) + " is not valid JSON.", error);
        }
        if (document?.Manifest is not { Format: MsxAudioManifest.FormatName } manifest)
            throw new InvalidDataException("The file " + Path.GetFileName(packagePath) + " is not an audio package.");
        if (manifest.Version != MsxAudioManifest.CurrentVersion)
            throw new InvalidDataException("The audio package version " + manifest.Version + " is not supported.");
        return new MsxAudioLibrary(manifest, document.Songs ?? [], document.Clips ?? []);
    }

    /// <summary>Writes the package through a temporary file, so a reader never sees half of it.</summary>
    public void Save(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        string temporary = Path.Combine(directory, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = File.Create(temporary))
                JsonSerializer.Serialize(stream, new Document { Manifest = Manifest, Songs = [.. Songs], Clips = [.. Clips] }, Json);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>The package is read whole by Load, so there is no file to release.</summary>
    public void Dispose() { }

    void Validate()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Songs.Concat(Clips))
        {
            if (string.IsNullOrEmpty(entry.Id) || !ids.Add(entry.Id))
                throw new InvalidDataException("Every package entry needs its own non-empty id (" + entry.Id + ").");
            if (!double.IsFinite(entry.Seconds) || entry.Seconds < 0 ||
                entry.Loop && !(entry.LoopStart >= 0 && entry.LoopSeconds > 0 && double.IsFinite(entry.LoopStart + entry.LoopSeconds)))
                throw new InvalidDataException("The entry " + entry.Id + " has invalid timing.");
            entry.Writes ??= [];
            foreach (var write in entry.Writes)
                if (!double.IsFinite(write.Time) || write.Time < 0 || write.Value is < 0 or > 255 ||
                    write.Register < 0 || write.Register > (write.Chip == MsxChip.Psg ? 15 : 0xFF))
                    throw new InvalidDataException("The entry " + entry.Id + " has an invalid register write.");
            // Writes at the same time keep their order: it matters for registers written twice.
            entry.Writes = [.. entry.Writes.OrderBy(w => w.Time)];
        }
    }

    sealed class Document
    {
        public MsxAudioManifest? Manifest { get; set; }
        public List<MsxAudioSong>? Songs { get; set; }
        public List<MsxAudioSong>? Clips { get; set; }
    }
}
