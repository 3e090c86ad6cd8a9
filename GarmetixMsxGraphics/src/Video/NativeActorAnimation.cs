/*
 * Reads and writes a per-frame actor timeline as JSON, where each frame holds a position, a pose
 * index and a background value. Load and Save both run Validate, so any timeline that goes into or
 * comes out of a file meets the same range checks. At turns a time in seconds into one frame using
 * the frame rate.
 */
using System.IO;
using System.Text.Json;

namespace Garmetix.MsxGraphics.Video;

public sealed record NativeActorFrame(int X, int Y, int Pose, int Background);

/// <summary>
/// External pose timeline for an actor, validated and stored as JSON.
/// </summary>
public sealed class NativeActorAnimation
{
    public int PoseCount { get; set; }

    public int Schema { get; set; } = 1;
    public int FramesPerSecond { get; set; } = 60;
    public int FrameWidth { get; set; } = 16;
    public int FrameHeight { get; set; } = 32;
    public List<NativeActorFrame> Frames { get; set; } = [];

    public void Validate()
    {
        // Pose may be -1 or any index below PoseCount. X and Y must fall on a 256 by 212 grid, and
        // there must be between one and 24,000 frames.
        if (Schema != 1 || FramesPerSecond is < 1 or > 240 ||
            FrameWidth is < 1 or > 256 || FrameHeight is < 1 or > 212 ||
            PoseCount is < 1 or > 512 || Frames is not
            { Count: >= 1 and <= 24_000 } ||
            Frames.Any(frame => frame is null ||
                frame.Pose is < -1 || frame.Pose >= PoseCount ||
                frame.Background is < 0 or > 255 || frame.X is < 0 or > 255 ||
                frame.Y is < 0 or > 211))
        {
            throw new InvalidDataException("Invalid native actor animation contract.");
        }
    }

    public NativeActorFrame At(double seconds)
    {
        if (!double.IsFinite(seconds))
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }
        // Negative times clamp to frame 0, and times past the end clamp to the last frame. The
        // cast truncates, so 0.51 s at 60 fps gives 30.6 and selects Frames[30].
        return Frames[(int)Math.Min(
            Frames.Count - 1,
            Math.Max(0, seconds) * FramesPerSecond)];
    }

    public void Save(string path)
    {
        Validate();
        File.WriteAllText(path, JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static NativeActorAnimation Load(string path)
    {
        var result = JsonSerializer.Deserialize<NativeActorAnimation>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Native actor animation is empty.");
        result.Validate();
        return result;
    }
}
