/*
 * Draws the editor's template browser, local slot list and help panel, and runs the workspace's
 * level check, room delete and room stepping commands. StagePreviewFor caches one loaded stage and
 * one schematic texture per variant and stage number. StagePicture shows the schematic first and
 * queues a render target sized to the on-screen pixels. PaintQueuedArt fills that target within a
 * time budget and then asks for a rebuild, so the painted art replaces the schematic. Buttons act
 * through closures that set fields such as _templatePage, _modal and _pending, plus _rebuild, so
 * the panel is redrawn on the next pass. RunReviewProbe exercises delete, drag, undo and check
 * once as a self-test.
 */
using System.Diagnostics;
using System.IO.Compression;
using Gum.DataTypes;
using Gum.DataTypes.Variables;
using Gum.GueDeriving;
using GumCommon;
using KernSmith;
using KingsValley.Core;
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGameGum;
using Nez;

namespace KingsValley.Engine.Scenes;

public partial class EditorScene : SceneBase
{
    private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        private sealed partial class Workspace : IDisposable
        {
            private void DrawTemplates(Rectangle panel)
            {
                int x = panel.X + Rows, y = panel.Y + 20, width = panel.Width - 48;
                Label("From Game", new(x, y, width, 34), 25, Gold);
                Label("Open a stage as an editable copy. Game stages remain unchanged.", new(x, y + 43, width - 336, 30), 17, Muted);
                // The three view buttons map to (cards, large) pairs: Grid is (false, false),
                // Cards is (true, false) and Large is (true, true). The highlight tests mirror
                // those pairs, so exactly one button is marked.
                Button("Grid", new(panel.Right - 336, y + 40, 100, Columns), () => SetTemplateView(false, false), !_templateCards, true, null, "templates.grid");
                Button("Cards", new(panel.Right - 230, y + 40, 100, Columns), () => SetTemplateView(true, false), _templateCards && !_templateLarge, true, null, "templates.cards");
                Button("Large", new(panel.Right - 124, y + 40, 100, Columns), () => SetTemplateView(true, true), _templateLarge, true, null, "templates.large");
                var sources = EditorTemplateCatalog.Available();
                // With no template source there is nothing to pick, so the panel stops after the
                // notice and no switch buttons or stages are drawn.
                if (sources.Count == 0)
                {
                    Label("Extract a supported cartridge first.", new(x, y + 100, width, 60), 20);
                    return;
                }
                // The stored source index may point past a catalog that has shrunk since it was
                // set, so it is pulled back into range before it is used as an index.
                _templateSource = Math.Clamp(_templateSource, 0, sources.Count - 1);
                // The width is split evenly among the sources, and each button is drawn 3 pixels
                // narrower than its step. For example, 2 sources in a width of 612 give a
                // switchWidth of 300, with buttons starting 304 apart.
                int switchWidth = (width - 12) / sources.Count;
                for (int source = 0; source < sources.Count; source++)
                {
                    // A for-loop variable is shared across iterations, so the closure needs this
                    // per-iteration copy. Without it, every button would select the value the loop
                    // ended on.
                    int index = source;
                    Button(sources[source].Label, new(x + source * (switchWidth + 4), y + 89, switchWidth - 3, 36),
                        () => { _templateSource = index; _templatePage = 0; _rebuild = true; }, source == _templateSource);
                }
                var selected = sources[_templateSource];
                // The stage area starts below the source switches and stops 85 pixels above the
                // panel bottom, which leaves room for the footer row.
                var area = new Rectangle(x, y + 137, width, panel.Bottom - 85 - (y + 137));
                if (_templateCards)
                {
                    DrawTemplateCards(selected, area, panel);
                    return;
                }
                DrawTemplateGrid(selected, area);
            }

            private void DrawTemplateGrid(EditorTemplateSource source, Rectangle area)
            {
                // Here columns is the width of one cell, with five cells per row. rows is
                // (StageCount + 9) / 5, so 15 stages give 4 rows.
                int columns = area.Width / 5, rows = (source.StageCount + 9) / 5;
                // Cell height divides the area among the rows but stays between 34 and 72. Very
                // tall or very short areas therefore neither stretch the cells nor crush them.
                int cell = Math.Clamp(area.Height / Math.Max(1, rows), 34, 72);
                for (int index = 0; index < source.StageCount; index++)
                {
                    int number = index + 1;
                    var rect = new Rectangle(area.X + index % 5 * columns, area.Y + index / 5 * cell, columns - 6, cell - 6);
                    Button("", rect, () => LoadTemplate(source, number), false, true, null, $"template.{source.Variant}.{number:00}");
                    // A picture is drawn only when the cell is at least 48 high. Below that, the
                    // stage number alone fills the button.
                    if (cell >= 48) StagePicture(source, number, new(rect.X + 4, rect.Y + 18, rect.Width - 8, rect.Height - 22));
                    Label(number.ToString("00"), cell >= 48 ? new(rect.X + 5, rect.Y + 1, 40, 17) : rect, cell >= 48 ? 12 : 15, TextColor, cell < 48, false);
                }
                Label($"{source.StageCount} stages  /  Cards and Large show bigger maps with details", new(area.X, area.Bottom + 5, area.Width - 130, 38), 16, Muted);
            }

            /// <summary>
            /// Adds an "s" for every value except 1, so the results read "1 room", "0 rooms" and "3
            /// rooms".
            /// </summary>
            private static string Count(int value, string noun) => $"{value} {noun}{(value == 1 ? "" : "s")}";

            private void DrawTemplateCards(EditorTemplateSource source, Rectangle area, Rectangle panel)
            {
                int columns = CardColumns, rows = CardRows, perPage = columns * rows;
                // This is a ceiling division with at least one page. With 6 cards per page, 15
                // stages give 3 pages, and an empty source still gives 1.
                int pages = Math.Max(1, (source.StageCount + perPage - 1) / perPage);
                // The page is clamped here because the page buttons change _templatePage without
                // bounds, and a switch of source may lower the page count.
                _templatePage = Math.Clamp(_templatePage, 0, pages - 1);
                int cellWidth = area.Width / columns, cellHeight = area.Height / rows;
                for (int slot = 0; slot < perPage; slot++)
                {
                    int number = _templatePage * perPage + slot + 1;
                    // Slots past the last stage on the final page are left empty. For example,
                    // page 3 of 15 stages with 6 per page shows only stages 13 to 15.
                    if (number > source.StageCount) break;
                    var rect = new Rectangle(area.X + slot % columns * cellWidth, area.Y + slot / columns * cellHeight,
                        cellWidth - 5, cellHeight - 5);
                    // Stage is null when the preview failed to load, so the pyramid and count
                    // labels are skipped for that card. The picture and button are still drawn.
                    var definition = StagePreviewFor(source, number).Stage;
                    Button("", rect, () => LoadTemplate(source, number), false, true, null, $"template.{source.Variant}.{number:00}");
                    Box(new(rect.X + 1, rect.Y + 1, rect.Width - 2, 30), new(29, 43, 63));
                    Label($"Stage {number:00}", new(rect.X + 5, rect.Y + 2, rect.Width / 2, 28), 16, Gold);
                    if (definition is not null) Label($"Pyramid {definition.Pyramid}", new(rect.X + rect.Width / 2, rect.Y + 2, rect.Width / 2 - 5, 28), 13, Muted);
                    StagePicture(source, number, new(rect.X + 8, rect.Y + 36, rect.Width - 16, rect.Height - 68));
                    if (definition is not null)
                        Label($"{Count(definition.Rooms.Count, "room")}  ·  {Count(definition.SoulStones.Count, "stone")}  ·  {Count(definition.Coffins.Count, "foe")}",
                            new(rect.X + 5, rect.Bottom - 30, rect.Width - 20, 26), 13, Muted, true, false);
                }
                int navigation = panel.Bottom - 62;
                Button("<", new(area.X, navigation, 44, 34), () => { _templatePage--; _rebuild = true; }, false, _templatePage > 0, null, "templates.previous");
                Label($"Stages {_templatePage * perPage + 1}-{Math.Min(source.StageCount, (_templatePage + 1) * perPage)} of {source.StageCount}", new(area.X + 50, navigation, 220, 34), 16, Muted, true);
                Button(">", new(area.X + 276, navigation, 44, 34), () => { _templatePage++; _rebuild = true; }, false, _templatePage < pages - 1, null, "templates.next");
                Label("Wheel or PageUp / PageDown: change page", new(area.X + 336, navigation, area.Width - 450, 34), 14, Muted);
            }

            private void DrawSlots(Rectangle panel)
            {
                int x = panel.X + Rows, y = panel.Y + 20, width = panel.Width - 48;
                Label("Local Slots", new(x, y, width, 34), 25, Gold);
                // Both mode buttons only flip _slotSave and ask for a redraw. The slot buttons
                // below read that flag when they are clicked.
                Button("Load a slot", new(x, y + 50, 145, 34), () => { _slotSave = false; _rebuild = true; }, !_slotSave);
                Button("Save a copy to slot", new(x + 157, y + 50, 190, 34), () => { _slotSave = true; _rebuild = true; }, _slotSave);
                for (int i = 0; i < MaximumCustomSlots; i++)
                {
                    int slot = i + 1;
                    string path = Path.Combine(RomContent.CustomLevelsDirectory, $"custom_stage_{slot:00}.json");
                    // Whether the file exists is read once per draw and captured by the closure.
                    // That value decides the button label, its enabled state and whether saving
                    // asks for confirmation.
                    bool exists = File.Exists(path);
                    string label = $"{slot:00}  /  {(exists ? "Saved level" : "Empty")}";
                    // Slots are laid out in two columns and fill row by row, so slot 3 sits in the
                    // left column of the second row, 47 pixels down.
                    Button(label, new(x + i % 2 * (width / 2), y + 112 + i / 2 * 47, width / 2 - 5, 38), () =>
                    {
                        if (_slotSave)
                        {
                            // Saving over an existing file goes through the replace-slot modal,
                            // which keeps SaveSlot in _pending until the user confirms. Saving
                            // into an empty slot runs at once.
                            if (exists) { _message = $"Replace the level in local slot {slot:00}?"; _pending = () => SaveSlot(slot); _modal = "replace-slot"; _rebuild = true; return; }
                            SaveSlot(slot);
                            return;
                        }
                        // When loading, the slot's document is renamed "Slot NN", and Guard
                        // handles any failure from reading the file.
                        Guard(() => LoadDocument(LevelDocument.Load(path, RomContent.Variant) with { Name = $"Slot {slot:00}" }));
                    }, false, _slotSave | exists);
                }
                Label("External files: use Open or Save As in the main toolbar.", new(x, panel.Bottom - 75, width - 100, 35), 16, Muted);
            }

            private void SaveSlot(int slot)
            {
                _editor.SaveToSlot(slot);
                // A document without its own file path takes the slot copy as its saved baseline.
                // Its saved JSON is updated and its recovery data is deleted. A document with a
                // path keeps its baseline.
                if (_state.Path is null)
                {
                    _state.SavedJson = _editor.BuildJson();
                    DeleteRecovery();
                }
                _status = $"Saved a copy to local slot {slot:00}."; _modal = null; _rebuild = true;
            }

            private IReadOnlyList<LevelIssue> CurrentIssues() => LevelValidator.Check(_editor.CurrentDefinition());

            private void NextIssue(bool restart = false)
            {
                // The open stroke is finished and the view is marked for redraw before the check,
                // so the marker and room change show at once.
                FinishStroke(); _rebuild = true; _worldDirty = true;
                var issues = CurrentIssues();
                if (issues.Count == 0) { _issueIndex = -1; _issueMarker = null; _status = "Check: no problems found."; return; }
                // The index wraps around the current list. A restart, or a first call with the
                // index at -1, begins at issue 0. The modulo also keeps the index valid if the
                // list has shrunk since the last call.
                _issueIndex = restart ? 0 : (_issueIndex + 1) % issues.Count;
                var issue = issues[_issueIndex];
                // Issue coordinates are pixels, and dividing by 8 gives the cell. An issue at
                // (100, 60) marks cell (12, 7).
                int zoneX = Math.Clamp(issue.X / 8, 0, 31);
                int zoneY = Math.Clamp(issue.Y / 8, 0, 23);
                // The marker is a box of 2 by 2 cells. Near the right or bottom edge it is trimmed
                // so that it does not reach past Columns or Rows.
                _issueMarker = (issue.Room, new(zoneX, zoneY,
                    Math.Min(2, Columns - zoneX), Math.Min(2, Rows - zoneY)));
                SelectWorldRoom(issue.Room, true);
                _selection = null;
                string severity = issue.Severity == LevelIssueSeverity.Error ? "Error" : "Warning";
                _status = $"{severity} {_issueIndex + 1}/{issues.Count}, room {issue.Room:00}: {issue.Message}  (F7: next)";
            }

            private void ForgetIssue() { _issueMarker = null; _issueIndex = -1; }

            private void TestWithCheck()
            {
                FinishStroke();
                // Only errors block a test run, so warnings alone let Test start straight away.
                var errors = CurrentIssues().Where(issue => issue.Severity == LevelIssueSeverity.Error).ToList();
                if (errors.Count == 0)
                {
                    Test();
                    return;
                }
                // The modal shows the first error and counts the rest. Three errors give the first
                // message followed by " (and 2 more)".
                _message = errors[0].Message + (errors.Count > 1 ? $" (and {errors.Count - 1} more)" : "");
                _modal = "test-issues";
                _rebuild = true;
            }

            private void ConfirmDeleteRoom()
            {
                FinishStroke();
                // Deleting the only room is refused with a status message, and no confirmation is
                // shown.
                if (_editor._doc.RoomCount <= 1)
                {
                    _status = "A level needs at least one room."; _rebuild = true; return;
                }
                _message = $"Delete room {_editor.RoomNumber:00}? Its terrain and objects are removed and the rooms after it are renumbered. Undo restores it.";
                _pending = DeleteCurrentRoom;
                _modal = "delete-room";
                _rebuild = true;
            }

            private void DeleteCurrentRoom()
            {
                // The room number is captured before the change, because ApplyLoadedStage moves
                // the selection.
                int room = _editor.RoomNumber;
                Change(() =>
                {
                    var definition = StageEditing.RemoveRoom(_editor.CurrentDefinition(), room);
                    // After the delete the same number is selected, capped at the new count.
                    // Deleting the last of 5 rooms selects room 4.
                    _editor.ApplyLoadedStage(definition, _editor._doc.Number, Math.Min(room, definition.Rooms.Count));
                });
                _selection = null;
                // The selection and clipboard are cleared along with the room, and the world view
                // is refitted.
                _clipboard = null;
                _worldFitPending = true;
                if (_overview) RefreshWorldBounds();
                _status = $"Deleted room {room:00}. Undo restores it.";
            }

            private void StepRoom(int delta)
            {
                FinishStroke();
                int count = _editor._doc.RoomCount;
                // This steps through 1-based room numbers with wraparound, and adding count keeps
                // the dividend from going negative. With 5 rooms, stepping +1 from room 5 gives
                // (4+1+5)%5+1 = 1, and stepping -1 from room 1 gives (0-1+5)%5+1 = 5.
                SelectWorldRoom((_editor.RoomNumber - 1 + delta + count) % count + 1, true);
                _selection = null;
                _rebuild = true;
                _status = $"Room {_editor.RoomNumber:00} of {count:00}  (PageUp / PageDown)";
            }

            private string Summary() => $"{Count(_editor._doc.RoomCount, "room")} · {Count(_editor._doc.SoulStones.Count, "stone")} · {Count(_editor._doc.Coffins.Count, "foe")}";

            private void DrawHelp(Rectangle panel)
            {
                int x = panel.X + Rows, y = panel.Y + 20, width = panel.Width - 48;
                Label("Keyboard and mouse", new(x, y, width, 34), 25, Gold);
                int column = width / 2;
                for (int index = 0; index < Shortcuts.Length; index++)
                {
                    // Shortcuts fill columns of seven rows each, so entry 9 lands in the second
                    // column, third row.
                    int itemColumn = index / 7, row = index % 7;
                    int left = x + itemColumn * column, top = y + 52 + row * 36;
                    Label(Shortcuts[index].Keys, new(left, top, 170, 30), 15, Gold);
                    Label(Shortcuts[index].Action, new(left + 176, top, column - 186, 30), 15);
                }
                Label("Select mode: click an object to pick its tool and settings.",
                    new(x, panel.Bottom - 75, width - 100, 35), 16, Muted);
            }

            private void RunReviewProbe()
            {
                // The probe runs only when enabled, and only on the 60th update. The counter is
                // incremented only when the probe is enabled, and it never returns to 60
                // afterwards, so the sequence runs once.
                if (!_reviewProbe || ++_reviewProbeUpdates != 60) return;
                if (CurrentIssues().Count != 0) throw new InvalidOperationException("The review probe needs a template without problems.");

                int rooms = _editor._doc.RoomCount;
                // The delete and undo round trip needs a room to remain, so it is skipped for
                // single-room levels.
                if (rooms > 1)
                {
                    DeleteCurrentRoom();
                    if (_editor._doc.RoomCount != rooms - 1) throw new InvalidOperationException("Delete room did not remove the room.");
                    Undo();
                    if (_editor._doc.RoomCount != rooms) throw new InvalidOperationException("Undo did not restore the deleted room.");
                    EditorPerformanceLog.Event("probe", "review_delete_room_pass", $"rooms={rooms}");
                }

                var start = _editor._doc.PlayerStart;
                SelectWorldRoom(start.Room, false);
                // The player start is stored in pixels, so the cell is found by dividing by 8.
                var cell = new Point(start.X / 8, start.Y / 8);
                if (_editor._doc.ObjectAt(start.Room, cell.X, cell.Y) is not { Kind: StageObjectKind.PlayerStart } room) throw new InvalidOperationException("The review probe could not pick up Vick.");
                // The JSON is snapshotted into _stroke before the drag, and the finished stroke is
                // measured against it.
                _stroke = _editor.BuildJson();
                BeginDrag(room, cell);
                DragTo(new(cell.X - 2, cell.Y));
                _drag = null;
                FinishStroke();
                // A drag of two cells to the left must move the stored start by 16 pixels, since
                // each cell is 8 pixels wide.
                if (_editor._doc.PlayerStart != start with { X = start.X - 16 }) throw new InvalidOperationException("Dragging did not move Vick two cells.");
                Undo();
                if (_editor._doc.PlayerStart != start) throw new InvalidOperationException("Undo did not return Vick.");
                EditorPerformanceLog.Event("probe", "review_drag_pass", $"from={start}");

                Change(() =>
                {
                    // The rooms holding stones are listed before Clear, and each room's texture is
                    // updated.
                    foreach (int room in _editor._doc.SoulStones.Select(stone => stone.Room).Distinct().ToArray()) _editor.UpdateRoomTexture(room);
                    _editor._doc.SoulStones.Clear();
                });
                TestWithCheck();
                // With every soul stone gone, the check must block the test with the test-issues
                // modal instead of starting the level.
                if (_modal != "test-issues") throw new InvalidOperationException("Test started a level without soul stones.");
                _modal = null;
                NextIssue(true);
                // The first reported issue must be an error, shown as "Error 1/" in the status,
                // and a marker must be set.
                if (_issueMarker is null || !_status.StartsWith("Error 1/")) throw new InvalidOperationException("Check did not locate the missing soul stones.");
                EditorPerformanceLog.Event("probe", "review_check_pass", _status);
            }

            private void DrawIssueMarker(Batcher batcher)
            {
                // The marker is drawn only while its room is the current one. The outline sits one
                // pixel outside the cells, so cell (12, 7) at 2 by 2 outlines (95, 55, 18, 18).
                if (_issueMarker is not (int marked, Rectangle cells) || marked != _editor.RoomNumber) return;
                Outline(batcher, new(cells.X * 8 - 1, cells.Y * 8 - 1, cells.Width * 8 + 2, cells.Height * 8 + 2), IssueColor);
            }
            private static Texture2D ToTexture(StageThumbnail image)
            {
                var texture = new Texture2D(Nez.Core.GraphicsDevice, image.Width, image.Height);
                var colors = new Color[image.Pixels.Length];
                // Each pixel value is cast to a byte and used as an index into the ThumbnailColors
                // palette.
                for (int index = 0; index < colors.Length; index++) colors[index] = ThumbnailColors[(byte)image.Pixels[index]];
                texture.SetData(colors);
                return texture;
            }

            private static RenderTarget2D NativeRoomTarget() => new(Nez.Core.GraphicsDevice, 256, 192, true, SurfaceFormat.Color, DepthFormat.None);

            private StagePreview StagePreviewFor(EditorTemplateSource source, int number)
            {
                // The cache is keyed by variant and stage number, and a failed load is cached as
                // well. After a failure, Stage and Schematic stay null, later calls return that
                // empty preview without retrying, and callers must handle the nulls.
                if (_stagePreviews.TryGetValue((source.Variant, number), out var cached)) return cached;
                var preview = new StagePreview();
                try
                {
                    using var measured = EditorPerformanceLog.Measure("ui.stage_thumbnail", $"{source.Variant} {number}");
                    preview.Stage = StageLoader.Load(source.Directory, number);
                    preview.Schematic = ToTexture(StageThumbnail.Layout(preview.Stage));
                }
                catch (Exception error) when (IsRecoverableEditorAction(error))
                {
                    Console.WriteLine($"[Editor] No preview for {source.Variant} stage {number}: {error.Message}");
                }
                return _stagePreviews[(source.Variant, number)] = preview;
            }

            private void StagePicture(EditorTemplateSource source, int number, Rectangle bounds)
            {
                var preview = StagePreviewFor(source, number);
                // Cached art is keyed by physical pixel size, meaning the bounds multiplied by
                // _uiScale, so every size and scale gets its own render target.
                var key = new Point(bounds.Width * _uiScale, bounds.Height * _uiScale);
                if (preview.Stage is not null && key.X > 8 && key.Y > 8)
                {
                    // Finished art is shown as a sprite, and the schematic is skipped.
                    if (preview.Painted.Contains(key))
                    {
                        ShowTarget(preview.Art[key], bounds);
                        return;
                    }
                    if (!preview.Art.ContainsKey(key))
                    {
                        // A target is created once per size and queued for painting. Until the
                        // painting is done, the code falls through to the schematic.
                        // PreserveContents keeps the painted pixels when the device switches
                        // render targets.
                        preview.Art[key] = new(Nez.Core.GraphicsDevice, key.X, key.Y, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                        _artQueue.Enqueue((preview, key));
                    }
                }
                if (preview.Schematic is { } image) Thumbnail(image, image.Bounds, bounds);
            }

            private void ShowTarget(Texture2D texture, Rectangle bounds)
            {
                var sprite = new SpriteRuntime(true, true)
                {
                    Texture = texture, TextureWidth = texture.Width, TextureHeight = texture.Height
                };
                Position(sprite, bounds);
                // The sprite is added to the root of the Gum tree built for this pass.
                _root.AddChild(sprite);
            }

            private void PaintQueuedArt()
            {
                if (_artQueue.Count == 0) return;
                // Art is painted only while the templates modal is open. Otherwise the queue is
                // dropped.
                if (_modal != "templates") { _artQueue.Clear(); return; }
                var budget = Stopwatch.StartNew();
                bool painted = false;
                // The budget is checked only between stages, so one long paint can run past
                // ArtBudgetMilliseconds.
                while (_artQueue.Count > 0 && budget.ElapsedMilliseconds < ArtBudgetMilliseconds)
                {
                    var (preview, key) = _artQueue.Dequeue();
                    // Entries that are already painted, or whose target was removed, are skipped.
                    if (preview.Painted.Contains(key) || !preview.Art.TryGetValue(key, out var target)) continue;
                    try
                    {
                        PaintStage(preview.Stage!, target);
                        preview.Painted.Add(key);
                        painted = true;
                    }
                    catch (Exception error) when (IsRecoverableEditorAction(error))
                    {
                        Console.WriteLine($"[Editor] Stage art failed: {error.Message}");
                        // A failed target is removed and disposed. Because the key is then gone, a
                        // later StagePicture call will create a new target and queue it again.
                        preview.Art.Remove(key);
                        target.Dispose();
                    }
                }
                // A rebuild is requested when the queue is empty, or else at most every quarter
                // second. Stopwatch.Frequency / 4 ticks is 250 ms.
                if (painted && (_artQueue.Count == 0 || Stopwatch.GetTimestamp() > _artRebuildAt))
                {
                    _rebuild = true;
                    _artRebuildAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 4;
                }
            }
        }
    }
}
