namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// How the chips are turned into sound: "original" is the plain mono MSX output, "soft" adds a
/// low-pass filter that takes the edge off the square waves, "stereo" spreads the channels.
/// </summary>
public sealed class AudioProfile
{
    AudioProfile(string name, int oversample, double lowPassHz, float stereoWidth)
    {
        Name = name;
        Oversample = oversample;
        LowPassHz = lowPassHz;
        StereoWidth = stereoWidth;
    }

    public static AudioProfile Original { get; } = new("original", 4, 0, 0);
    public static AudioProfile Soft { get; } = new("soft", 4, 3500, 0);
    public static AudioProfile Stereo { get; } = new("stereo", 4, 0, 0.6f);
    static readonly AudioProfile[] All = [Original, Soft, Stereo];

    public string Name { get; }
    /// <summary>Chip steps averaged into each output sample.</summary>
    public int Oversample { get; }
    /// <summary>Cut-off of a one-pole low-pass filter; 0 for none.</summary>
    public double LowPassHz { get; }
    /// <summary>0 puts every channel in the middle; 1 puts the outer channels fully left and right.</summary>
    public float StereoWidth { get; }

    /// <summary>The profile of that name, ignoring case; <see cref="Original"/> for an unknown or missing name.</summary>
    public static AudioProfile ByName(string? name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Original;

    /// <summary>The profile <paramref name="direction"/> places after the named one, wrapping around.</summary>
    public static AudioProfile Next(string currentName, int direction)
    {
        int index = ((Array.IndexOf(All, ByName(currentName)) + direction) % All.Length + All.Length) % All.Length;
        return All[index];
    }

    public AudioProfile WithOversample(int factor) => new(Name, Math.Max(1, factor), LowPassHz, StereoWidth);
}
