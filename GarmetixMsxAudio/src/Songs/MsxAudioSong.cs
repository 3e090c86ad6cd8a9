namespace Garmetix.MsxAudio.Songs;

/// <summary>One song or sound-effect clip of a package: its catalogue entry and its register stream.</summary>
public sealed class MsxAudioSong
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>True for music, false for a sound effect.</summary>
    public bool Music { get; set; }
    /// <summary>The sound code the game's own driver uses, when known.</summary>
    public int? OriginalId { get; set; }
    /// <summary>Length of one pass, from the first write to the end of the sound.</summary>
    public double Seconds { get; set; }
    public bool Loop { get; set; }
    /// <summary>Where a looping song starts again, and how long the looped part lasts.</summary>
    public double LoopStart { get; set; }
    public double LoopSeconds { get; set; }
    public IReadOnlyList<string>? Tags { get; set; }
    /// <summary>PSG and SCC register writes in time order.</summary>
    public IReadOnlyList<MsxRegisterWrite> Writes { get; set; } = [];
}
