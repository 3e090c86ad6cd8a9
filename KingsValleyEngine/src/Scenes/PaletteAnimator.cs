using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// MSX2 palette cycling for room backgrounds (torches and the like). Each animation of the pyramid
/// in Rooms/animations.json is a colour sequence; it drives the palette slot of Rooms/palettes.json
/// that holds the sequence's first colour, one step every "delay" ticks of 60 Hz.
/// </summary>
public sealed class PaletteAnimator
{
    private readonly List<(int Slot, Color[] Sequence, int Delay)> _animations = new();
    private readonly Dictionary<int, Color> _current = new();
    private int _ticks;

    /// <summary>True when at least one palette slot of the pyramid is animated.</summary>
    public bool HasSlots => _animations.Count > 0;

    public void Load(GraphicsDevice device, int pyramid, JsonDocument animations, JsonDocument palettes)
    {
        _animations.Clear();
        _current.Clear();
        _ticks = 0;
        string key = pyramid.ToString();
        if (!animations.RootElement.TryGetProperty(key, out var list) || !palettes.RootElement.TryGetProperty(key, out var palette)) return;
        var baseColours = palette.EnumerateArray().Select(Rgb).ToList();
        foreach (var animation in list.EnumerateArray())
        {
            var sequence = animation.GetProperty("sequence").EnumerateArray().Select(Rgb).ToArray();
            int slot = sequence.Length == 0 ? -1 : baseColours.IndexOf(sequence[0]);
            if (slot < 0) continue;
            int delay = animation.TryGetProperty("delay", out var d) ? Math.Max(1, d.GetInt32()) : 1;
            _animations.Add((slot, sequence, delay));
            _current[slot] = sequence[0];
        }
    }

    /// <summary>Advances one 60 Hz tick; true when a slot's colour changed.</summary>
    public bool Tick()
    {
        _ticks++;
        bool changed = false;
        foreach (var (slot, sequence, delay) in _animations)
        {
            var colour = sequence[_ticks / delay % sequence.Length];
            if (_current[slot] == colour) continue;
            _current[slot] = colour;
            changed = true;
        }
        return changed;
    }

    public Color GetColor(int slot, Color fallback) => _current.TryGetValue(slot, out var colour) ? colour : fallback;

    private static Color Rgb(JsonElement rgb) => new(rgb[0].GetInt32(), rgb[1].GetInt32(), rgb[2].GetInt32());
}
