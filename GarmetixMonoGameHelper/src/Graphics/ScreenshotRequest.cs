using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.Graphics;

/// <summary>One screenshot asked for through environment variables: a PNG path and the frame to take it at.</summary>
public sealed class ScreenshotRequest
{
    private readonly string _path;
    private readonly int _frame;
    private int _attempts;

    private ScreenshotRequest(string path, int frame)
    {
        _path = path;
        _frame = frame;
    }

    public bool IsCompleted { get; private set; }

    /// <summary>
    /// Null when <paramref name="pathVariable"/> is unset or blank. A missing or unreadable frame
    /// variable gives <paramref name="defaultFrame"/>.
    /// </summary>
    public static ScreenshotRequest FromEnvironment(string pathVariable, string frameVariable, int defaultFrame)
    {
        var path = Environment.GetEnvironmentVariable(pathVariable);
        if (string.IsNullOrWhiteSpace(path)) return null;
        var frame = int.TryParse(Environment.GetEnvironmentVariable(frameVariable), out var parsed) ? parsed : defaultFrame;
        return new ScreenshotRequest(path, frame);
    }

    /// <summary>
    /// Call once per drawn frame, after everything is drawn. Saves the back buffer on the frame-th
    /// call and returns true then; false before.
    /// </summary>
    public bool TryCapture(GraphicsDevice device)
    {
        if (IsCompleted || ++_attempts < _frame) return false;
        BackBufferScreenshot.SaveToFile(device, _path);
        IsCompleted = true;
        Console.WriteLine($"[Screenshot] saved {_path} at frame {_attempts}");
        return true;
    }
}
