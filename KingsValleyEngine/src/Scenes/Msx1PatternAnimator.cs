using System.Text.Json;
using Microsoft.Xna.Framework;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Plays the MSX1 eye and torch animations that the extraction recorded in Rooms/animations.json
/// (Msx1PatternAnimations): each animated cell keeps its pattern bytes and takes the colour rows
/// of the current frame.
/// </summary>
public sealed class Msx1PatternAnimator
{
    private const float TickSeconds = 1f / 60f;
    private JsonDocument? _document;
    private string? _directory;
    private float _time;
    private int _eyeFrame = -1, _torchFrame = -1, _pyramid;

    /// <summary>Reads animations.json from the directory once; a missing file leaves every room still.</summary>
    public void EnsureLoaded(string directory)
    {
        if (_directory == directory) return;
        _directory = directory;
        _document?.Dispose();
        string path = Path.Combine(directory, "animations.json");
        _document = File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>Advances the clock; true when the eye or torch frame shown for the pyramid changed.</summary>
    public bool Update(float elapsedSeconds, int pyramid)
    {
        if (_document == null) return false;
        _time += elapsedSeconds;
        int ticks = (int)(_time / TickSeconds);
        int eye = FrameAt(Eye(pyramid), ticks), torch = FrameAt(Torch, ticks);
        bool changed = eye != _eyeFrame || torch != _torchFrame || pyramid != _pyramid;
        (_eyeFrame, _torchFrame, _pyramid) = (eye, torch, pyramid);
        return changed;
    }

    /// <summary>Paints the current frame of every animated cell of the room ("sNN_rNN") into a 256x192 buffer.</summary>
    public void Apply(string roomKey, int pyramid, Color[] pixels, Color[] palette)
    {
        if (_document == null || !_document.RootElement.GetProperty("rooms").TryGetProperty(roomKey, out var cells)) return;
        int ticks = (int)(_time / TickSeconds);
        foreach (var cell in cells.EnumerateArray())
        {
            bool isEye = cell.GetProperty("type").GetString() == "eye";
            var animation = isEye ? Eye(pyramid) : Torch;
            int frame = FrameAt(animation, ticks);
            if (frame < 0) continue;
            var colours = animation.GetProperty("frames")[frame][cell.GetProperty("offset").GetInt32()];
            var pattern = cell.GetProperty("pat");
            int x = cell.GetProperty("x").GetInt32() * 8, y = cell.GetProperty("y").GetInt32() * 8;
            for (int row = 0; row < 8; row++)
            {
                int bits = pattern[row].GetInt32(), colour = colours[row].GetInt32();
                for (int bit = 0; bit < 8; bit++)
                {
                    // Set bits take the high nibble (foreground), clear bits the low one; colour 0 is the backdrop.
                    int index = (bits & (0x80 >> bit)) != 0 ? colour >> 4 : colour & 0x0F;
                    pixels[(y + row) * 256 + x + bit] = palette[index < palette.Length ? index : 0];
                }
            }
        }
    }

    private JsonElement Eye(int pyramid) => _document!.RootElement.GetProperty("pyramids").GetProperty(Math.Clamp(pyramid, 1, 6).ToString());
    private JsonElement Torch => _document!.RootElement.GetProperty("torch");

    /// <summary>One frame per period of 60 Hz ticks, cycling through the frames.</summary>
    private static int FrameAt(JsonElement animation, int ticks)
    {
        if (animation.ValueKind != JsonValueKind.Object) return -1;
        int count = animation.GetProperty("frames").GetArrayLength();
        return count == 0 ? -1 : ticks / Math.Max(1, animation.GetProperty("period").GetInt32()) % count;
    }
}
