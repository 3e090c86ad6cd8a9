using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gum.GueDeriving;
using Gum.Managers;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// The full-stage view, the stage map of the inspector, stage pictures and document loading.
/// </summary>
public partial class EditorScene : SceneBase
{
    private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        private sealed partial class Workspace : IDisposable
        {
            /// <summary>
            /// Replaces the edited stage. Only a file opened from disk keeps its path; a recovered
            /// session starts out unsaved, every other document starts out saved as loaded.
            /// </summary>
            private void LoadDocument(LevelDocument document, string? path = null, bool external = false)
            {
                var stage = StageLoader.Parse(document.Json);
                bool recovered = _modal == "recovery";
                // A document made for another available variant is edited with that variant's
                // graphics. The scene ignores the switch, because the stage is replaced below.
                var art = RomContent.Available.FirstOrDefault(set => set.Variant == document.Variant);
                bool switchArt = art != null && document.Variant != RomContent.Variant && RomContent.IsVariantAvailable(art.Variant);
                if (switchArt)
                {
                    var scene = (EditorScene)_editor.Entity.Scene;
                    scene._loadingTemplate = true;
                    try { GfxVariant.Set(art!.Id, save: false); }
                    finally { scene._loadingTemplate = false; }
                }
                _editor.ApplyLoadedStage(stage, stage.Number);
                if (switchArt) _editor.ReloadGraphics();
                _state.Name = document.Name;
                _state.Path = external && path != null ? Path.GetFullPath(path) : null;
                _state.History = new EditorHistory();
                _state.SavedJson = recovered ? "" : _editor.BuildJson();
                _dirty = recovered;
                _stroke = null; _painted.Clear(); _drag = null;
                _selection = null; _selectionStart = null;
                ForgetIssue();
                _modal = null; _pending = null;
                _worldFitPending = true;
                InvalidateWorld();
                _rebuild = true;
                _status = $"Opened {document.Name}: {Count(_editor._doc.RoomCount, "room")}.";
                EditorPerformanceLog.Event("document", "loaded", $"name={document.Name} variant={document.Variant} external={external}");
            }

            // ------------------------------------------------------------------ full-stage view
            private void ToggleWorld()
            {
                FinishStroke();
                _overview = !_overview;
                _panning = false;
                _drag = null;
                // Edits that moved objects between rooms leave other previews stale, so they are
                // all redrawn on entering the full stage.
                if (_overview) InvalidateWorld();
                _status = _overview
                    ? "Full stage: paint in any room. Wheel zooms, Space+drag or the middle button pans."
                    : $"Room {_editor.RoomNumber:00} of {_editor._doc.RoomCount:00}";
                _rebuild = true;
            }

            private void FitWorld()
            {
                _worldFitPending = true;
                RefreshWorldBounds();
                _rebuild = true;
            }

            /// <summary>
            /// Room view steps the whole-number zoom; the full stage zooms its camera around the
            /// pointer, or around the canvas centre when the pointer is elsewhere (zoom buttons).
            /// </summary>
            private void Zoom(bool zoomIn)
            {
                if (_overview)
                {
                    var anchor = _layout.Canvas.Contains(Pointer) ? Pointer : _layout.Canvas.Center;
                    _worldCamera.Zoom(zoomIn, anchor.ToVector2());
                    RefreshWorldBounds();
                }
                else
                    _zoom = Math.Max(1, _layout.Zoom + (zoomIn ? 1 : -1));
                _rebuild = true;
            }

            /// <summary>
            /// Fits the camera when a fit is pending, follows a resized canvas, and lists the rooms
            /// the canvas shows.
            /// </summary>
            private void RefreshWorldBounds()
            {
                // The layout exists from the first rebuild on; loads before it wait for DrawWorld.
                if (_layout == null) return;
                var grid = _editor._doc.RoomGrid;
                if (_worldFitPending || !_worldCamera.Initialized)
                {
                    _worldCamera.Fit(_layout.Canvas, grid);
                    _worldFitPending = false;
                }
                else if (_worldCamera.Viewport != _layout.Canvas)
                    _worldCamera.Resize(_layout.Canvas);
                _worldBounds.Clear();
                foreach (var (room, bounds) in _worldCamera.VisibleRooms(grid))
                    _worldBounds[room] = bounds;
                _worldDirty = true;
            }

            private void DrawWorld()
            {
                RefreshWorldBounds();
                // The canvas target is in back-buffer pixels; ComposeWorld redraws it when dirty.
                var size = new Point(_layout.Canvas.Width * _uiScale, _layout.Canvas.Height * _uiScale);
                if (_worldCanvas == null || _worldCanvas.IsDisposed || _worldCanvas.Width != size.X || _worldCanvas.Height != size.Y)
                {
                    _worldCanvas?.Dispose();
                    _worldCanvas = new RenderTarget2D(Nez.Core.GraphicsDevice, size.X, size.Y, false, SurfaceFormat.Color,
                        DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                }
                ShowTarget(_worldCanvas, _layout.Canvas);
            }

            private void InvalidateWorld()
            {
                _worldPreviewValid.Clear();
                _mapValid.Clear();
                _stageMapDirty = true;
                _worldDirty = true;
            }

            public void InvalidateWorldRoom(int room)
            {
                _worldPreviewValid.Remove(room);
                _mapValid.Remove(room);
                _stageMapDirty = true;
                _worldDirty = true;
            }

            public void OnGraphicsReloaded()
            {
                // Stage pictures and room previews were drawn with the previous art.
                _artBuilder?.Reset();
                DisposeThumbnails();
                InvalidateWorld();
                _rebuild = true;
            }

            /// <summary>
            /// World bounds are in UI units; the canvas target starts at the canvas corner and is
            /// scaled by the UI scale.
            /// </summary>
            private Rectangle CanvasPixels(Rectangle worldBounds) => new(
                (worldBounds.X - _layout.Canvas.X) * _uiScale, (worldBounds.Y - _layout.Canvas.Y) * _uiScale,
                worldBounds.Width * _uiScale, worldBounds.Height * _uiScale);

            /// <summary>
            /// Cells (8 px each at scale 1) of one room on the canvas target. Both edges are scaled,
            /// so neighbouring cells meet without gaps at any camera scale.
            /// </summary>
            private Rectangle WorldCellPixels(int room, Rectangle cells)
            {
                var bounds = CanvasPixels(_worldBounds[room]);
                int Left(int column) => bounds.X + column * bounds.Width / Columns;
                int Top(int row) => bounds.Y + row * bounds.Height / Rows;
                return new Rectangle(Left(cells.X), Top(cells.Y), Left(cells.Right) - Left(cells.X), Top(cells.Bottom) - Top(cells.Y));
            }

            /// <summary>
            /// Panning first; otherwise the room under a held button becomes the current room and the
            /// room-view input handles keys, strokes, selection and dragging there.
            /// </summary>
            private void UpdateWorldInput()
            {
                bool left = _mouse.LeftButton == ButtonState.Pressed;
                bool right = _mouse.RightButton == ButtonState.Pressed;
                bool middle = _mouse.MiddleButton == ButtonState.Pressed;
                bool space = _keys.IsKeyDown(Keys.Space);
                if (_panning)
                {
                    if (middle || (left && space))
                    {
                        var delta = Pointer - _panPointer;
                        if (delta != Point.Zero)
                        {
                            _worldCamera.Pan(delta);
                            _panPointer = Pointer;
                            RefreshWorldBounds();
                        }
                        return;
                    }
                    _panning = false;
                    _worldDirty = true;
                    return;
                }
                bool startPan = (middle && _previousMouse.MiddleButton != ButtonState.Pressed)
                    || (left && space && _previousMouse.LeftButton != ButtonState.Pressed);
                if (startPan && _layout.Canvas.Contains(Pointer))
                {
                    FinishStroke();
                    _panning = true;
                    _panPointer = Pointer;
                    _worldDirty = true;
                    return;
                }
                if ((left || right) && _hoverCell != null && _hoverRoom != _editor.RoomNumber)
                    SelectWorldRoom(_hoverRoom, false);
                UpdateCanvasInput();
            }

            /// <summary>
            /// Makes a room current; centring moves the full-stage camera onto it.
            /// </summary>
            private void SelectWorldRoom(int room, bool center)
            {
                if (room < 1 || room > _editor._doc.RoomCount) return;
                if (room != _editor.RoomNumber)
                {
                    _editor._room = room - 1;
                    _stageMapDirty = true;
                    _rebuild = true;
                }
                if (center && _overview && _layout != null)
                {
                    _worldCamera.CenterRoom(room, _editor._doc.RoomGrid);
                    RefreshWorldBounds();
                }
                _worldDirty = true;
            }

            /// <summary>
            /// A fast drag skips cells, so the stroke is drawn as a line of stage cells from the last
            /// one painted; each cell is painted in the room that holds it.
            /// </summary>
            private void ApplyWorldStrokeCell(Point cell, bool erase)
            {
                if (_stroke is null) return;
                var grid = _editor._doc.RoomGrid;
                var target = EditorWorldCamera.StageCell(_editor.RoomNumber, cell, grid);
                var from = _worldStrokeLast ?? target;
                _worldStrokeLast = target;
                var current = _editor._room;
                try
                {
                    foreach (var stageCell in EditorWorldCamera.StrokeCells(from, target))
                        if (EditorWorldCamera.HitStageCell(stageCell, grid) is { } hit)
                        {
                            _editor._room = hit.Room - 1;
                            ApplyStrokeCell(hit.Cell, erase);
                        }
                }
                finally { _editor._room = current; }
            }

            /// <summary>
            /// Room-map click: an occupied cell selects its room, an empty one adds a room there.
            /// </summary>
            private void SelectCell(int gridY, int gridX, int room)
            {
                FinishStroke();
                _selection = null;
                if (room > 0)
                {
                    SelectWorldRoom(room, true);
                    _status = $"Room {room:00} of {_editor._doc.RoomCount:00}";
                    _rebuild = true;
                    return;
                }
                int before = _editor._doc.RoomCount;
                Change(() => _editor.AddRoomAt(gridX, gridY));
                if (_editor._doc.RoomCount == before)
                {
                    _status = $"A level holds at most {StageDocument.MaximumRooms} rooms.";
                    return;
                }
                _worldFitPending = true;
                if (_overview) RefreshWorldBounds();
                _status = $"Added room {_editor.RoomNumber:00}. Undo removes it.";
            }

            /// <summary>
            /// Draws the current room as the renderer shows it into a 256x192 target.
            /// </summary>
            private void DrawPreview(RenderTarget2D target)
            {
                // Room art is built before the target is bound, so texture uploads never happen
                // inside the batch.
                _editor.EnsureRoomTextures();
                var device = Nez.Core.GraphicsDevice;
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                _batcher.Begin(BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                _editor._renderWorkspaceRoom = true;
                _editor.Render(_batcher, _editor.Entity.Scene.Camera);
                _batcher.End();
            }

            // ------------------------------------------------------------------ probes
            /// <summary>
            /// KINGSVALLEY_EDITOR_WORLD_EDIT_PROBE: paints one cell through the full stage, undoes it,
            /// then starts a test at a zoom other than the fit; the return is checked by
            /// ValidateWorldProbeReturn.
            /// </summary>
            private void RunWorldEditProbe()
            {
                if (!_worldEditProbe || _probeTestLaunched || ++_worldEditProbeUpdates != 60) return;
                if (!_overview) ToggleWorld();
                if (_rebuild) Rebuild();
                int room = _editor.RoomNumber;
                var cell = new Point(Columns / 2, Rows / 2);
                var tool = _editor._doc.CellAt(room, cell.X, cell.Y) == TerrainFor(EditorTool.Wall) ? EditorTool.Soft : EditorTool.Wall;
                ChooseTool(tool);
                _brush = 1;
                _stroke = _editor.BuildJson();
                _painted.Clear();
                _worldStrokeLast = null;
                ApplyWorldStrokeCell(cell, false);
                if (_worldPreviewValid.Contains(room)) throw new InvalidOperationException("A full-stage edit left the room preview unchanged.");
                FinishStroke();
                if (_editor._doc.CellAt(room, cell.X, cell.Y) != TerrainFor(tool)) throw new InvalidOperationException("The full stage did not paint the cell.");
                Undo();
                if (_editor._doc.CellAt(room, cell.X, cell.Y) == TerrainFor(tool)) throw new InvalidOperationException("Undo did not remove the full-stage edit.");
                EditorPerformanceLog.Event("probe", "world_edit_pass", $"room={room} cell={cell}");

                _worldCamera.Zoom(true, _layout.Canvas.Center.ToVector2());
                RefreshWorldBounds();
                _probeExpectedScale = _worldCamera.Scale;
                _probeTestLaunched = true;
                Test();
            }

            /// <summary>
            /// After the probe's test the full stage must come back at the zoom it left with.
            /// </summary>
            private void ValidateWorldProbeReturn()
            {
                if (!_worldEditProbe || !_probeTestLaunched || _probeExpectedScale == 0) return;
                var expected = _probeExpectedScale;
                _probeExpectedScale = 0;
                Try(() =>
                {
                    if (!_overview || Math.Abs(_worldCamera.Scale - expected) > .001f)
                        throw new InvalidOperationException("The full stage did not return from the test as it was left.");
                    EditorPerformanceLog.Event("probe", "world_return_pass", $"scale={expected}");
                });
            }

            // ------------------------------------------------------------------ stage map and pictures
            /// <summary>
            /// Places the stage's rooms, keeping their 256x192 shape, in the middle of an area.
            /// </summary>
            private static List<(int Room, Rectangle Cell)> LayoutRooms(int[,] grid, Rectangle area)
            {
                var rooms = new List<(int Room, Rectangle Cell)>();
                int left = 7, top = 7, right = 0, bottom = 0;
                for (int row = 0; row < 8; row++)
                    for (int column = 0; column < 8; column++)
                        if (grid[row, column] > 0)
                        {
                            left = Math.Min(left, column); top = Math.Min(top, row);
                            right = Math.Max(right, column); bottom = Math.Max(bottom, row);
                        }
                if (left > right) return rooms;
                int columns = right - left + 1, rows = bottom - top + 1;
                var block = Fit(columns * 256, rows * 192, area);
                for (int row = top; row <= bottom; row++)
                    for (int column = left; column <= right; column++)
                        if (grid[row, column] > 0)
                        {
                            int x = block.X + (column - left) * block.Width / columns, y = block.Y + (row - top) * block.Height / rows;
                            rooms.Add((grid[row, column], new Rectangle(x, y,
                                block.X + (column - left + 1) * block.Width / columns - x, block.Y + (row - top + 1) * block.Height / rows - y)));
                        }
                return rooms;
            }

            /// <summary>
            /// The largest rectangle of the given shape centred in bounds.
            /// </summary>
            private static Rectangle Fit(int width, int height, Rectangle bounds)
            {
                float scale = Math.Min(bounds.Width / (float)width, bounds.Height / (float)height);
                int fittedWidth = (int)(width * scale), fittedHeight = (int)(height * scale);
                return new Rectangle(bounds.X + (bounds.Width - fittedWidth) / 2, bounds.Y + (bounds.Height - fittedHeight) / 2, fittedWidth, fittedHeight);
            }

            private void DrawStageMap(Rectangle area)
            {
                _stageMapCells.Clear();
                if (area.Width < 68 || area.Height < 60) return;
                SectionHeader("STAGE MAP", new(area.X + 7, area.Y, area.Width - 14, 24));
                // Inset like the room map above it.
                area = new(area.X + 18, area.Y + 32, area.Width - 36, area.Height - 32);
                var size = new Point(area.Width * _uiScale, area.Height * _uiScale);
                _stageMapCells.AddRange(LayoutRooms(_editor._doc.RoomGrid, new Rectangle(0, 0, size.X, size.Y)));
                if (_stageMapTarget == null || _stageMapTarget.IsDisposed || _stageMapTarget.Width != size.X || _stageMapTarget.Height != size.Y)
                {
                    _stageMapTarget?.Dispose();
                    _stageMapTarget = new RenderTarget2D(Nez.Core.GraphicsDevice, size.X, size.Y, false, SurfaceFormat.Color,
                        DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                }
                ShowTarget(_stageMapTarget, area);
                _stageMapDirty = true;
            }

            /// <summary>
            /// Redraws the stage map: changed rooms get a fresh plain preview, then every room is
            /// scaled into its cell and the current one is outlined.
            /// </summary>
            private void RefreshStageMap()
            {
                if (!_stageMapDirty || _stageMapTarget is null || _stageMapTarget.IsDisposed) return;
                _stageMapDirty = false;
                var realRoom = _editor._room;
                _editor._renderPlain = true;
                try
                {
                    foreach (var (room, _) in _stageMapCells)
                    {
                        if (_mapValid.Contains(room)) continue;
                        if (!_mapRooms.TryGetValue(room, out var target))
                            _mapRooms[room] = target = NativeRoomTarget();
                        _editor._room = room - 1;
                        DrawPreview(target);
                        _mapValid.Add(room);
                    }
                }
                finally { _editor._room = realRoom; _editor._renderPlain = false; }
                var device = Nez.Core.GraphicsDevice;
                device.SetRenderTarget(_stageMapTarget);
                device.Clear(new Color(7, 12, 21));
                // Linear sampling over the mipmapped previews keeps the small rooms readable.
                _batcher.Begin(BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                foreach (var (room, cell) in _stageMapCells)
                    _batcher.Draw(_mapRooms[room], cell, Color.White);
                foreach (var (room, cell) in _stageMapCells)
                    Outline(_batcher, cell, room == _editor.RoomNumber ? Gold : Border);
                _batcher.End();
            }

            private void Thumbnail(Texture2D image, Rectangle source, Rectangle bounds)
            {
                var sprite = new SpriteRuntime(true, true)
                {
                    Texture = image, TextureWidth = image.Width, TextureHeight = image.Height,
                    SourceRectangle = source, TextureAddress = TextureAddress.Custom
                };
                Position(sprite, Fit(source.Width, source.Height, bounds));
                _root.AddChild(sprite);
            }

            /// <summary>
            /// Paints a whole stage with room art for a template picture. Each room is drawn at its
            /// native size first, then scaled into its place on the target.
            /// </summary>
            private void PaintStage(StageDefinition stage, RenderTarget2D target)
            {
                var device = Nez.Core.GraphicsDevice;
                _artBuilder ??= new RoomBackgroundBuilder(device);
                _artRoom ??= NativeRoomTarget();
                device.SetRenderTarget(target);
                device.Clear(new Color(7, 12, 21));
                foreach (var (room, cell) in LayoutRooms(stage.RoomGrid, target.Bounds))
                {
                    if (room > stage.Rooms.Count) continue;
                    using var art = _artBuilder.BuildCustomRoomTexture(stage.Pyramid, stage.Number, room, stage.Room(room).Cells,
                        stage.Ladders, stage.GoldenLadders, stage.Mechanisms);
                    device.SetRenderTarget(_artRoom);
                    device.Clear(Color.Black);
                    _batcher.Begin(BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                    _batcher.Draw(art, Vector2.Zero, Color.White);
                    DrawRoomObjects(_batcher, stage.Pyramid, room, stage.SoulStones, stage.Coffins, stage.Items,
                        stage.Mechanisms, stage.ExitDoor, stage.PlayerStart);
                    _batcher.End();
                    device.SetRenderTarget(target);
                    _batcher.Begin(BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                    _batcher.Draw(_artRoom, cell, Color.White);
                    _batcher.End();
                }
            }

            /// <summary>
            /// Frees the stage pictures, the stage map and their scratch targets; all are made again
            /// when next shown.
            /// </summary>
            private void DisposeThumbnails()
            {
                foreach (var preview in _stagePreviews.Values)
                {
                    foreach (var art in preview.Art.Values) art.Dispose();
                    preview.Schematic?.Dispose();
                }
                _stagePreviews.Clear();
                _artQueue.Clear();
                foreach (var target in _mapRooms.Values) target.Dispose();
                _mapRooms.Clear();
                _mapValid.Clear();
                _stageMapTarget?.Dispose();
                _stageMapTarget = null;
                _artRoom?.Dispose();
                _artRoom = null;
            }
        }
    }
}
