/*
 * Drives one frame of the level-editor workspace. Each frame it recomputes the UI scale and
 * logical size, refreshes animated room textures, rebuilds the layout when flagged, reads real or
 * demo-scripted input, and sends it to a clicked button, the open modal, or the world or room
 * canvas. It then saves a recovery document now and then and renders room or world previews into
 * offscreen targets. Edits go through Change, which records before and after JSON in the history.
 * Try turns recoverable exceptions into an error modal. The constructor takes startup choices from
 * environment variables or from a saved WorkspaceState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using KernSmith;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Level-editor workspace.
/// </summary>
public partial class EditorScene : SceneBase
{
    private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        private sealed partial class Workspace : IDisposable
        {
            /// <summary>
            /// Integer divisor from backbuffer pixels to logical UI units; ResolveDemoTarget
            /// multiplies by it to get back to backbuffer pixels.
            /// </summary>
            private int _uiScale = 1;
            /// <summary>
            /// In overview, RenderPreview returns early while this is false, so the composed world
            /// is only redrawn after hover, animation or edits mark it.
            /// </summary>
            private bool _worldDirty = true;
            /// <summary>
            /// One 256x192 target per room number, created lazily in RenderPreview and disposed in
            /// Dispose.
            /// </summary>
            private readonly Dictionary<int, RenderTarget2D> _worldPreviews = new();
            /// <summary>
            /// Its keys decide which rooms overview renders and which room textures are refreshed
            /// when custom animations tick.
            /// </summary>
            private readonly Dictionary<int, Rectangle> _worldBounds = new();
            /// <summary>
            /// Later entries win clicks, because input picks the last enabled match. Each frame the
            /// fill colour is recomputed from the enabled and hover state.
            /// </summary>
            private readonly List<(Rectangle rect, Action action, RectangleRuntime visual, bool paletteButton,
                bool enabled, Microsoft.Xna.Framework.Color paletteColor, string name)> _buttons = new();
            private int _mode = 1;
            private int _brush = 1;
            /// <summary>
            /// When the variable is "1", UpdateCore forces a rebuild of the unchanged document on
            /// frame 180.
            /// </summary>
            private readonly bool _rebuildProbe = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_REBUILD_PROBE") == "1";
            private int _enemyLevel = 1;
            private int _mechanismHeight = 3;
            private bool _rebuild = true;
            private readonly HashSet<(int Room, Microsoft.Xna.Framework.Point Cell)> _painted = new();
            private string _status = "Choose a tool, then paint in the room.";
            private string _message = "";
            /// <summary>
            /// Input is skipped until this counts down: with 2, the first two frames that pass the
            /// other input checks are ignored and the third is handled.
            /// </summary>
            private int _ignoreFrames = 2;
            private int _issueIndex = -1;
            private readonly bool _reviewProbe = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_REVIEW_PROBE") == "1";
            /// <summary>
            /// Keyed by variant and stage number.
            /// </summary>
            private readonly Dictionary<(string Variant, int Stage), StagePreview> _stagePreviews = new();
            /// <summary>
            /// Drained by PaintQueuedArt at the start of every RenderPreview.
            /// </summary>
            private readonly Queue<(StagePreview Preview, Microsoft.Xna.Framework.Point Cell)> _artQueue = new();

            private readonly Dictionary<int, RenderTarget2D> _mapRooms = new();
            private readonly HashSet<int> _mapValid = new();
            private readonly List<(int Room, Rectangle Cell)> _stageMapCells = new();
            private readonly EditorWorldCamera _worldCamera = new();
            /// <summary>
            /// Rooms whose world preview target is current; RenderPreview only redraws rooms
            /// missing from this set.
            /// </summary>
            private readonly HashSet<int> _worldPreviewValid = new();
            /// <summary>
            /// Cleared only when a saved camera is restored in the constructor.
            /// </summary>
            private bool _worldFitPending = true;
            private readonly bool _worldEditProbe =
                Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_WORLD_EDIT_PROBE") == "1";

            public Workspace(EditorRenderer editor, WorkspaceState state)
            {
                _editor = editor;
                // IndexOf gives -1 for an unset or unknown category, and Math.Max turns that into
                // 0, the first entry.
                _category = Math.Max(0, Array.IndexOf(new[] { "terrain", "objects", "enemies", "tools", "mechanisms" },
                    Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_CATEGORY")));
                EditorPerformanceLog.Event("workspace", "created",
                    $"variant={RomContent.Variant} rooms={editor._doc.RoomCount}",
                    new {
                        Nez.Core.GraphicsDevice.PresentationParameters.BackBufferWidth,
                        Nez.Core.GraphicsDevice.PresentationParameters.BackBufferHeight,
                        Adapter = Nez.Core.GraphicsDevice.Adapter.Description,
                        Present = Nez.Core.GraphicsDevice.PresentationParameters.PresentationInterval.ToString(),
                        Fixed = ((Microsoft.Xna.Framework.Game)Nez.Core.Instance).IsFixedTimeStep,
                        TargetMs = ((Microsoft.Xna.Framework.Game)Nez.Core.Instance).TargetElapsedTime.TotalMilliseconds
                    });
                _overview = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_OVERVIEW") == "1";
                // Without saved state, a fresh state is seeded with the current document JSON.
                _state = state ?? new WorkspaceState { SavedJson = editor.BuildJson() };
                if (state != null)
                {
                    // Saved state overrides the overview flag just read from the environment.
                    _overview = state.FullStage;
                    _zoom = state.RoomZoom;
                    if (state.WorldCamera is { } camera)
                    {
                        _worldCamera.Restore(camera);
                        _worldFitPending = false;
                    }
                }
                // Single-room preview target, 256x192 pixels.
                _preview = new RenderTarget2D(Nez.Core.GraphicsDevice, 256, 192, false, SurfaceFormat.Color, DepthFormat.None);
                _batcher = new Batcher(Nez.Core.GraphicsDevice);
                // Current and previous input start equal, so the first frame sees no press edges.
                _mouse = _previousMouse = Mouse.GetState();
                _keys = _previousKeys = Keyboard.GetState();
                // Windows smaller than 800x720 are enlarged to 1024x768.
                if (Nez.Core.GraphicsDevice.PresentationParameters.BackBufferWidth < 800
                    || Nez.Core.GraphicsDevice.PresentationParameters.BackBufferHeight < 720)
                    Screen.SetSize(1024, 768);
                // The recovery prompt appears only on a fresh start with a recovery file on disk.
                if (state == null && File.Exists(RecoveryPath)) _modal = "recovery";
                var preferredTemplate = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_TEMPLATE_VARIANT")
                    ?? RomContent.Variant;
                if (preferredTemplate is not null)
                {
                    var sources = EditorTemplateCatalog.Available();
                    // An unknown variant gives -1 from FindIndex, which clamps to 0. With no
                    // sources, the Count check below keeps the index from being used.
                    _templateSource = Math.Max(0, sources.ToList().FindIndex(s => s.Variant == preferredTemplate));
                    // The stage must lie between 1 and that source's StageCount; otherwise no
                    // template loads.
                    if (state == null && int.TryParse(Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_TEMPLATE_STAGE"), out var templateStage)
                        && sources.Count > 0 && templateStage >= 1 && templateStage <= sources[_templateSource].StageCount)
                        LoadTemplate(sources[_templateSource], templateStage);
                }
                if (state != null) ValidateWorldProbeReturn();
                var requestedDialog = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_DIALOG");
                // Only these dialog names open directly; "template-cards" and "template-large"
                // also switch the template dialog to card layout.
                if (requestedDialog is "templates" or "slots" or "properties" or "help") _modal = requestedDialog;
                if (requestedDialog == "template-cards") { _modal = "templates"; _templateCards = true; }
                if (requestedDialog == "template-large") { _modal = "templates"; _templateCards = true; _templateLarge = true; }
            }

            private bool Dirty => _dirty;

            public void Update()
            {
                // Times the whole frame under one performance measurement.
                using var perf = EditorPerformanceLog.Measure("editor.update_preview");
                UpdateCore();
            }
            private void UpdateCore()
            {
                if (_rebuildProbe && ++_probeFrame == 180)
                {
                    EditorPerformanceLog.Event("probe", "ui.rebuild_same_document");
                    _rebuild = true;
                }
                var device = Nez.Core.GraphicsDevice;
                var currentSize = new Microsoft.Xna.Framework.Point(device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight);
                // The backbuffer is divided by the UI scale; for example, 2048x1536 at scale 2
                // gives a logical size of 1024x768.
                var currentScale = EditorWorkspaceLayout.UiScale(currentSize.X, currentSize.Y);
                currentSize = new Microsoft.Xna.Framework.Point(currentSize.X / currentScale, currentSize.Y / currentScale);
                if (_size != currentSize || _uiScale != currentScale) { _size = currentSize; _uiScale = currentScale; _rebuild = true; }
                // Comparing with true covers a missing background builder, which counts as no
                // animation change.
                if (_editor._bgBuilder?.TickCustomAnimations(_editor.Pyramid, Time.DeltaTime) == true)
                {
                    if (_overview) foreach (var room in _worldBounds.Keys) _editor.UpdateRoomTexture(room);
                    else _editor.UpdateRoomTexture(_editor.RoomNumber);
                    _worldDirty = true;
                }
                // Rebuilding before reading input keeps button rectangles in line with the current
                // size.
                if (_rebuild) Rebuild();
                // Previous states are shifted before the new ones are read, so Pressed and click
                // detection compare consecutive frames.
                _previousMouse = _mouse; _previousKeys = _keys;
                if (EditorDemo.Active)
                {
                    EditorDemo.Resolver = ResolveDemoTarget;
                    _mouse = EditorDemo.Mouse;
                    _keys = EditorDemo.Keyboard;
                }
                else
                {
                    _mouse = Mouse.GetState();
                    _keys = Keyboard.GetState();
                }
                var oldHover = _hoverCell; var oldRoom = _hoverRoom;
                if (_overview)
                {
                    // A miss gives no hover cell and room 0.
                    var hit = _worldCamera.Hit(Pointer, _editor._doc.RoomGrid);
                    _hoverCell = hit?.Cell;
                    _hoverRoom = hit?.Room ?? 0;
                    // Hover changes dirty the world so the highlight is redrawn.
                    if (oldHover != _hoverCell || oldRoom != _hoverRoom) _worldDirty = true;
                }
                else
                {
                    _hoverCell = _layout.CellAt(Pointer); _hoverRoom = _editor.RoomNumber;
                }
                // Raw presses inside the window are logged before the input gate, so ignored
                // clicks still show up with their ignoreFrames value.
                if (_mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton != ButtonState.Pressed
                    && new Microsoft.Xna.Framework.Rectangle(0, 0, _size.X, _size.Y).Contains(Pointer))
                    EditorPerformanceLog.Event("raw_input", "left_button_down",
                        $"pointer={Pointer} active={((Microsoft.Xna.Framework.Game)Nez.Core.Instance).IsActive} ignoreFrames={_ignoreFrames}");
                // The property pattern passes when there is no game instance or it is active;
                // inactive windows accept input only in demo mode. The ignore counter is
                // decremented only when the earlier checks pass.
                if (Environment.GetEnvironmentVariable("KINGSVALLEY_IGNORE_INPUT") != "1"
                    && (Nez.Core.Instance is not { IsActive: false } || EditorDemo.Active) && _ignoreFrames-- <= 0)
                {
                    var clicked = _mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton != ButtonState.Pressed;
                    // Hovered enabled buttons are lightened 12% toward white; disabled ones get a
                    // fixed dark fill.
                    foreach (var b in _buttons)
                        b.visual.FillColor = b.enabled
                            ? (b.rect.Contains(Pointer) ? Microsoft.Xna.Framework.Color.Lerp(b.paletteColor, Microsoft.Xna.Framework.Color.White, .12f) : b.paletteColor)
                            : new Microsoft.Xna.Framework.Color(23, 30, 42);
                    if (clicked)
                    {
                        // A default tuple has a null action, so no enabled button under the
                        // pointer means no dispatch.
                        var button = _buttons.LastOrDefault(b => b.enabled && b.rect.Contains(Pointer));
                        if (button.action != null)
                        {
                            EditorPerformanceLog.Input(button.name, $"stage={_editor._doc.Number} room={_editor.RoomNumber} overview={_overview} pointer={Pointer}");
                            // After an action, the layout is rebuilt and rendered at once. The
                            // return then skips modal, canvas, zoom, recovery and probes for this
                            // frame.
                            using (EditorPerformanceLog.Measure("input.action", button.name)) { Try(button.action); if (_rebuild) Rebuild(); RenderPreview(); }
                            return;
                        }
                    }
                    if (_modal != null)
                    {
                        // Escape closes any modal and drops the pending request.
                        if (Pressed(Keys.Escape)) { _modal = null; _pending = null; _rebuild = true; }
                        else if (_modal == "templates" && _templateCards)
                        {
                            var wheel = _mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
                            // Scrolling down or PageDown moves one page forward; scrolling up or
                            // PageUp moves one back.
                            var pageStep = Pressed(Keys.PageDown) || wheel < 0 ? 1 : Pressed(Keys.PageUp) || wheel > 0 ? -1 : 0;
                            if (pageStep != 0) { _templatePage += pageStep; _rebuild = true; }
                        }
                    }
                    else if (_overview) Try(UpdateWorldInput);
                    else Try(UpdateCanvasInput);
                    // Checked again because the input handlers above may have opened a modal.
                    if (_modal == null)
                    {
                        if (_layout.Canvas.Contains(Pointer) && _mouse.ScrollWheelValue != _previousMouse.ScrollWheelValue)
                            Zoom(_mouse.ScrollWheelValue > _previousMouse.ScrollWheelValue);
                    }
                }
                // This runs even when input is ignored; every 15 seconds the document is saved to
                // the recovery path, but only if it is dirty.
                _recoveryTimer += Time.DeltaTime;
                if (_recoveryTimer > 15f)
                {
                    _recoveryTimer = 0;
                    if (Dirty) Try(() => Document().Save(RecoveryPath, ProtectedRoots));
                }
                // A second rebuild picks up changes made by the input handlers this frame.
                if (_rebuild) Rebuild();
                Try(RunWorldEditProbe);
                Try(RunReviewProbe);
                RenderPreview();
            }
            private bool Pressed(Keys key) => _keys.IsKeyDown(key) && !_previousKeys.IsKeyDown(key);

            /// <summary>
            /// The Windows keys count as Control too.
            /// </summary>
            private bool Control => _keys.IsKeyDown(Keys.LeftControl) || _keys.IsKeyDown(Keys.RightControl)
                || _keys.IsKeyDown(Keys.LeftWindows) || _keys.IsKeyDown(Keys.RightWindows);
            private bool Shift => _keys.IsKeyDown(Keys.LeftShift) || _keys.IsKeyDown(Keys.RightShift);

            /// <summary>
            /// Only exceptions that IsRecoverableEditorAction accepts are caught; any other
            /// exception propagates to the caller.
            /// </summary>
            private void Try(Action action) // invalid placement/history step is explained, not a crash
            {
                try { action(); }
                catch (Exception exception) when (IsRecoverableEditorAction(exception))
                {
                    EditorPerformanceLog.Event("error", "editor.action", exception.Message, new { exception = exception.ToString() });
                    _message = exception.Message; _modal = "error"; _rebuild = true;
                    Console.WriteLine("[Editor] " + exception.Message);
                }
            }
            private LevelDocument Document() => new(_state.Name, RomContent.Variant, _editor.BuildJson());
            /// <summary>
            /// The history receives the before and after pair even when they are equal, but the
            /// current issue is forgotten only on a real change. Every call invalidates the world
            /// and requests a rebuild.
            /// </summary>
            private void Change(Action action)
            {
                var before = _editor.BuildJson(); action();
                var after = _editor.BuildJson(); _state.History.Record(before, after);
                if (before != after) ForgetIssue();
                InvalidateWorld();
                _rebuild = true;
            }
            private void RenderPreview()
            {
                using var perf = EditorPerformanceLog.Measure("preview.render", _overview ? "overview" : "room");
                // Render targets are saved here and restored in the finally block, whatever path
                // or exception leaves.
                var previousTargets = Nez.Core.GraphicsDevice.GetRenderTargets();
                try
                {
                    PaintQueuedArt();
                    RefreshStageMap();
                    if (_overview && !_worldDirty) return;
                    if (_overview)
                    {
                        // Each room is drawn by pointing the editor's zero-based room at room - 1;
                        // the finally block restores the real room even if drawing throws.
                        var realRoom = _editor._room;
                        try
                        {
                            foreach (var room in _worldBounds.Keys)
                            {
                                if (_worldPreviewValid.Contains(room)) continue;
                                _editor._room = room - 1;
                                if (!_worldPreviews.TryGetValue(room, out var target))
                                    _worldPreviews[room] = target = new RenderTarget2D(Nez.Core.GraphicsDevice, 256, 192);
                                DrawPreview(target);
                                _worldPreviewValid.Add(room);
                            }
                        }
                        finally { _editor._room = realRoom; }
                        // Composes only after every visible room has a current preview.
                        ComposeWorld();
                        _worldDirty = false;
                        return;
                    }
                    DrawPreview(_preview);
                }
                finally { _editor._renderWorkspaceRoom = false; Nez.Core.GraphicsDevice.SetRenderTargets(previousTargets); }
            }
            public void DrawCanvasOverlay(Batcher batcher)
            {
                if (_overview) return;
                // Coordinates are room pixels at 8 per cell; for example, cell (3,2) outlines the
                // rectangle (24,16,8,8).
                if (_selection is { } selection) Outline(batcher, new Microsoft.Xna.Framework.Rectangle(selection.X * 8, selection.Y * 8, selection.Width * 8, selection.Height * 8), Gold);
                DrawIssueMarker(batcher);
                if (_hoverCell is { } cell && _modal == null)
                    Outline(batcher, new Microsoft.Xna.Framework.Rectangle(cell.X * 8, cell.Y * 8, 8, 8), Microsoft.Xna.Framework.Color.White);
            }
            /// <summary>
            /// Finishes the stroke and stores the view, zoom and camera in the static workspace
            /// state so a rebuilt workspace can restore them, then saves recovery.
            /// </summary>
            public void RememberForTest() { FinishStroke(); _state.FullStage = _overview; _state.RoomZoom = _zoom; _state.WorldCamera = _worldCamera.Initialized ? _worldCamera.Capture() : null; EditorScene._workspaceState = _state; Try(() => Document().Save(RecoveryPath, ProtectedRoots)); }
            private static string RecoveryPath => Path.Combine(RomContent.CustomLevelsDirectory, "Recovery", "editor-recovery.kv2level");

            /// <summary>
            /// Directories passed to Save alongside the recovery path.
            /// </summary>
            private static string[] ProtectedRoots => new[]
            {
                AudioBootstrap.GraphicsRootForVariant("msx1"), AudioBootstrap.GraphicsRootForVariant("msx2"),
                AudioBootstrap.GraphicsRootForVariant("msx2-contest"), Path.Combine(RomContent.ContentDirectory, "Rom"),
                Path.Combine(RomContent.ContentDirectory, "RomMsx1"), Path.Combine(RomContent.ContentDirectory, "RomContest")
            }.ToArray();

            /// <summary>
            /// "button:name" resolves to the centre of the last enabled button with that name.
            /// "cell:x,y" resolves to a cell centre, only in room view; any other target gives
            /// null. For example, cell 2,1 at zoom 3 with the room at (100,50) gives (160,86), then
            /// both coordinates are multiplied by the UI scale.
            /// </summary>
            private Microsoft.Xna.Framework.Point? ResolveDemoTarget(string target)
            {
                Microsoft.Xna.Framework.Point? point = null;
                if (target.StartsWith("button:", StringComparison.Ordinal))
                {
                    var name = target.Substring(7);
                    var button = _buttons.LastOrDefault(b => b.name == name && b.enabled);
                    if (button.action != null) point = button.rect.Center;
                }
                else if (target.StartsWith("cell:", StringComparison.Ordinal) && !_overview)
                {
                    var parts = target.Substring(5).Split(',');
                    // int.Parse throws on malformed coordinates.
                    var cellX = int.Parse(parts[0]);
                    var cellY = int.Parse(parts[1]);
                    point = new Microsoft.Xna.Framework.Point(_layout.Room.X + (cellX * 8 + 4) * _layout.Zoom,
                        _layout.Room.Y + (cellY * 8 + 4) * _layout.Zoom);
                }
                if (point is not { } resolved) return null;
                return new Microsoft.Xna.Framework.Point(resolved.X * _uiScale, resolved.Y * _uiScale);
            }

            public void Dispose()
            {
                // Delegate equality matches this instance's method, so a resolver set by another
                // workspace is left alone.
                if (EditorDemo.Resolver == (Func<string, Microsoft.Xna.Framework.Point?>)ResolveDemoTarget)
                    EditorDemo.Resolver = null;
                _root?.RemoveFromRoot();
                _preview.Dispose();
                _worldCanvas?.Dispose();
                foreach (var target in _worldPreviews.Values) target.Dispose();
                _batcher.Dispose();
                DisposeThumbnails();
            }
        }
    }
}
