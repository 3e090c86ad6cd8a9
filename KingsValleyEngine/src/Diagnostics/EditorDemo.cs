/*
 * When the KINGSVALLEY_EDITOR_DEMO variable names a script, this class reads it as a JSON array of
 * step objects and plays it back one frame at a time. The Mouse and Keyboard properties expose the
 * synthetic input in place of real devices. Each Tick runs the current step through Run, which
 * returns false while the step still needs more frames. Tick moves to the next step only when Run
 * returns true, and it then resets the shared per-step counters (_stepFrame, _phase, _to, _waited,
 * _optional, _skipped). Mark steps record the frame reported by CaptureFrame into a JSON file, and
 * DrawCursor paints the simulated pointer.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace KingsValley.Engine.Diagnostics;

/// <summary>Editor evaluation driver. It feeds script input to the same frame and input objects.</summary>
public static class EditorDemo
{
    private static readonly string? ScriptPath = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_DEMO");
    private static List<Step>? _steps;
    /// <summary>
    /// _index is the current step, _stepFrame counts ticks spent in it, _moveFrame counts glide
    /// progress, _waited counts ticks spent waiting for a target to resolve, and _phase is the
    /// sub-stage of a click or drag.
    /// </summary>
    private static int _index, _stepFrame, _moveFrame, _waited, _phase;
    /// <summary>
    /// The cursor starts at (960,450); _from and _to are the endpoints of the current glide, and
    /// _to stays null until the glide target resolves.
    /// </summary>
    private static Vector2 _cursor = new(960,450), _from, _dragStart, _dragEnd;
    private static Vector2? _to;
    /// <summary>
    /// _optional lets a click give up quietly on a missing target, and _skipped marks that the
    /// click was abandoned.
    /// </summary>
    private static bool _left, _right, _cursorVisible = true, _optional, _skipped, _announced;
    private static int _wheel; private static Keys[] _keys = [];
    private static Texture2D? _cursorTexture; private static SpriteBatch? _spriteBatch;

    public static bool Active => !string.IsNullOrWhiteSpace(ScriptPath);
    public static bool Finished { get; private set; }

    /// <summary>Resolver for named UI controls.</summary>
    public static Func<string, Point?>? Resolver { get; set; }

    /// <summary>Current composed frame, used in step log lines and markers.</summary>
    public static Func<int>? CaptureFrame { get; set; }
    /// <summary>
    /// The position is rounded to whole pixels, and the wheel value is the running total of all
    /// wheel steps. Only the left and right buttons can ever be pressed.
    /// </summary>
    public static MouseState Mouse => new((int)MathF.Round(_cursor.X), (int)MathF.Round(_cursor.Y), _wheel,
        _left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
        _right ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released);

    public static KeyboardState Keyboard => new(_keys);

    /// <summary>
    /// Up to 64 steps may complete in one call, so instant steps such as marks or cursor toggles
    /// chain within a single frame. The loop stops at the first step that still needs frames.
    /// </summary>
    public static void Tick()
    {
        if (!Active || Finished) return;
        _steps ??= Load(ScriptPath!);
        // Keys are cleared every tick, so a key stays down only while Press keeps setting it
        // again.
        _keys = [];
        for (int guard = 0; guard < 64 && _index < _steps.Count; guard++)
        {
            // Each step is logged once, on its first tick; _announced stops a later tick from
            // logging it again.
            if (_stepFrame == 0 && _phase == 0 && !_to.HasValue && _waited == 0 && !_announced)
            {
                _announced = true;
                Console.WriteLine($"[EditorDemo] frame {CaptureFrame?.Invoke() ?? 0} step {_index}: {_steps[_index].Json.GetRawText()}");
            }
            if (!Run(_steps[_index])) return;
            _announced = false;
            _index++; _stepFrame = 0; _to = null; _phase = 0; _waited = 0; _optional = _skipped = false;
        }
        if (_index >= _steps.Count) Finish();
    }

    /// <summary>
    /// The root must be an array. Each element is cloned because the JsonDocument is disposed when
    /// this method returns.
    /// </summary>
    private static List<Step> Load(string path)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        List<Step> steps = [];
        foreach (JsonElement element in document.RootElement.EnumerateArray()) steps.Add(new Step(element.Clone()));
        Console.WriteLine($"[EditorDemo] {steps.Count} steps from {path}");
        return steps;
    }

    private static bool Run(Step step)
    {
        // The first matching property decides the step kind, so a step holding both "mark" and
        // "wait" acts only as a mark.
        if (step.Text("mark") is { } marker)
        {
            Markers.Add(new { marker, frame = CaptureFrame?.Invoke() ?? 0 });
            WriteMarkers();
            return true;
        }
        // This returns true on the tick where the count reaches the value: "wait": 3 gives false,
        // false, true. A value of 0 or 1 finishes on the first tick.
        if (step.Has("wait")) return ++_stepFrame >= step.Int("wait", 1);
        if (step.Has("hideCursor")) { _cursorVisible = false; return true; }
        if (step.Has("showCursor")) { _cursorVisible = true; return true; }
        if (step.Has("end")) { Finish(); return true; }
        if (step.Has("returnFromTest"))
        {
            // This only acts while a stage override is set; otherwise the step completes without
            // doing anything.
            if (GameNavigation.StageOverride is not null)
            {
                GameNavigation.StageOverride = null; SystemMenu.Close();
                GameNavigation.GoTo(GameSceneId.Editor);
            }
            return true;
        }
        if (step.Text("key") is { } key) return Press([key], step);
        if (step.Json.TryGetProperty("keys", out JsonElement keys)) return Press(Names(keys), step);
        if (step.Has("wheel"))
        {
            // The delta (default -120) is added once and accumulates into _wheel. The step
            // completes on its second tick, so one frame carries the changed value.
            if (_stepFrame++ == 0) _wheel += step.Int("wheel", -120);
            return _stepFrame > 1;
        }
        if (step.Text("move") is { } target) return Glide(target, step.Int("frames", 30));
        if (step.Text("click") is { } click)
        {
            _optional = step.Has("optional");
            if (_phase == 0)
            {
                if (!Glide(click, step.Int("frames", 24))) return false;
                if (_skipped) return true;
                _phase = 1;
                return false;
            }
            // After the glide, ticks at phase 1 and 2 hold the left button and ticks at phase 3
            // and 4 release it. The step completes on the phase 4 tick, giving two frames pressed
            // and two frames released.
            _left = _phase is 1 or 2;
            if (++_phase < 5) return false;
            _phase = 0; return true;
        }
        // When "to" is absent, the drag ends on its own start target; the default length is 45
        // frames.
        if (step.Text("drag") is { } first) return Drag(first, step.Text("to") ?? first, step.Int("frames", 45), false);
        if (step.Text("rdrag") is { } second) return Drag(second, step.Text("to") ?? second, step.Int("frames", 45), true);
        throw new InvalidDataException($"Unknown editor demo step: {step.Json}");
    }

    private static string[] Names(JsonElement array)
    {
        List<string> values = [];
        foreach (JsonElement value in array.EnumerateArray()) values.Add(value.GetString() ?? "");
        return values.ToArray();
    }
    /// <summary>
    /// With the default hold of 3, keys are down on ticks 1 to 3 and up on ticks 4 and 5, and the
    /// step completes on tick 5. Names are parsed case-insensitively on every held tick.
    /// </summary>
    private static bool Press(string[] names, Step step)
    {
        int hold = step.Int("hold", 3);
        if (_stepFrame++ < hold)
        {
            List<Keys> values = [];
            foreach (string name in names) values.Add(Enum.Parse<Keys>(name, true));
            _keys = values.ToArray();
            return false;
        }
        return _stepFrame > hold + 1;
    }

    /// <summary>
    /// The target is resolved only once, and the position is then kept in _to. An unresolved target
    /// is retried for up to 120 ticks, or 20 for an optional click. After that the step either
    /// throws or marks itself skipped.
    /// </summary>
    private static bool Glide(string target, int frames)
    {
        if (!_to.HasValue)
        {
            Point? point = Resolve(target);
            if (!point.HasValue)
            {
                if (++_waited <= (_optional ? 20 : 120)) return false;
                if (_optional) { _skipped = true; return true; }
                throw new InvalidDataException("Editor demo target not found: " + target);
            }
            _from = _cursor; _to = new(point.Value.X, point.Value.Y); _moveFrame = 0; _waited = 0;
        }
        _moveFrame++;
        float amount = frames <= 0 ? 1 : Math.Min(1, (float)_moveFrame / frames);
        // Smoothstep easing gives 0.25 → 0.15625 and 0.5 → 0.5, so the motion starts and ends
        // slowly. If frames is zero or less, the cursor jumps straight to the target.
        float eased = amount * amount * (3 - 2 * amount);
        _cursor = Vector2.Lerp(_from, _to!.Value, eased);
        return amount >= 1;
    }

    /// <summary>
    /// Phase 0 glides to the start over 20 frames, resolves the end right away without waiting, and
    /// presses the button. Phase 1 pauses for 4 ticks. Phase 2 moves linearly with no easing. Phase
    /// 3 pauses 4 ticks at the end and then releases. The default case completes one tick after the
    /// release.
    /// </summary>
    private static bool Drag(string from, string to, int frames, bool right)
    {
        switch (_phase)
        {
            case 0:
                if (!Glide(from, 20)) return false;
                Point? end = Resolve(to);
                if (!end.HasValue) throw new InvalidDataException("Editor demo target not found: " + to);
                _dragStart = _cursor; _dragEnd = new(end.Value.X, end.Value.Y);
                _phase = 1; _stepFrame = 0; if (right) _right = true; else _left = true;
                return false;
            case 1:
                if (++_stepFrame < 4) return false;
                _phase = 2; _stepFrame = 0; return false;
            case 2:
            {
                float amount = Math.Min(1, (float)++_stepFrame / Math.Max(1, frames));
                _cursor = Vector2.Lerp(_dragStart, _dragEnd, amount);
                if (amount >= 1) { _phase = 3; _stepFrame = 0; }
                return false;
            }
            case 3:
                if (++_stepFrame < 4) return false;
                _left = _right = false; _phase = 4; return false;
            default:
                _phase = 0; return true;
        }
    }

    /// <summary>
    /// A "px:x,y" target gives literal screen coordinates; any other name goes to Resolver, and the
    /// result is null when no Resolver is set.
    /// </summary>
    private static Point? Resolve(string target)
    {
        if (target.StartsWith("px:", StringComparison.Ordinal))
        {
            string[] values = target[3..].Split(',');
            return new Point(int.Parse(values[0]), int.Parse(values[1]));
        }
        return Resolver?.Invoke(target);
    }

    private static void Finish()
    {
        // Markers are written again here, so the file exists at the end even if no mark step ran.
        Finished = true; WriteMarkers();
        Console.WriteLine("[EditorDemo] finished");
    }

    /// <summary>
    /// Markers builds up over the whole run, and each write replaces the entire file.
    /// </summary>
    private static readonly List<object> Markers = [];
    private static void WriteMarkers()
    {
        string? path = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_DEMO_MARKERS");
        if (!string.IsNullOrWhiteSpace(path))
            File.WriteAllText(path, JsonSerializer.Serialize(Markers, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The texture is loaded on the first call that finds the file. If the file is absent, nothing
    /// is drawn and the check runs again on the next call.
    /// </summary>
    public static void DrawCursor(GraphicsDevice device, bool editorVisible)
    {
        if (!Active || !_cursorVisible || !editorVisible) return;
        if (_cursorTexture is null)
        {
            // The cursor image is optional content, as for the game's own cursor: without it none is drawn.
            string cursorPath = Path.Combine(AppContext.BaseDirectory, "Content", "cursor_hardware.png");
            if (!File.Exists(cursorPath)) return;
            using var stream = File.OpenRead(cursorPath);
            _cursorTexture = Texture2D.FromStream(device, stream);
            Color[] pixels = new Color[_cursorTexture.Width * _cursorTexture.Height];
            _cursorTexture.GetData(pixels);
            // Each pixel's colour is multiplied by its alpha, because BlendState.AlphaBlend
            // expects premultiplied colour.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.FromNonPremultiplied(pixels[i].ToVector4());
            _cursorTexture.SetData(pixels);
            _spriteBatch = new SpriteBatch(device);
        }
        // Point sampling at a rounded position keeps the cursor's pixels sharp.
        _spriteBatch!.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            null, null);
        _spriteBatch.Draw(_cursorTexture, new Vector2(MathF.Round(_cursor.X), MathF.Round(_cursor.Y)), Color.White);
        _spriteBatch.End();
    }

    private sealed record Step(JsonElement Json)
    {
        /// <summary>
        /// Text returns null and Int returns the fallback when the property is missing or has
        /// another JSON kind. Has checks only that the property exists, whatever its value.
        /// </summary>
        public string? Text(string name) => Json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        public int Int(string name, int fallback) => Json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : fallback;
        public bool Has(string name) => Json.TryGetProperty(name, out _);
    }
}
