/*
 * Handles the editor canvas each frame: keyboard shortcuts, mouse strokes that paint, fill, erase,
 * select or drag objects, copy and paste of a rectangular selection, and the drawing of modal
 * dialogs. When a mouse button goes down over a cell, the document is saved as JSON in _stroke.
 * Each frame the button stays held, the stroke is applied to the hovered cell. On release,
 * FinishStroke compares that snapshot with fresh JSON and records one history step for the whole
 * stroke. Paint and Fill edit the current room of the level document and refresh its texture,
 * while PickObject and ChooseTool turn a plain click into the matching tool. Dialogs keep a
 * deferred action in _pending, which their buttons either run or drop.
 */
using System;
using System.Linq;
using Gum.DataTypes;
using Gum.Wireframe;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using Nez.Textures;
namespace KingsValley.Engine.Scenes
{
    // The graphical editor. Tools, panels, dialogs, history, palette templates.
    public partial class EditorScene
    {
        private sealed partial class EditorRenderer
        {
            private sealed partial class Workspace : IDisposable
            {
                /// <summary>
                /// Each shortcut that ends in return consumes the frame, so no mouse handling
                /// happens in the same update. Control combinations not matched in the first block
                /// fall through to the plain-key shortcuts below.
                /// </summary>
                private void UpdateCanvasInput()
                {
                    if (Control)
                    {
                        if (Pressed(Keys.S))
                        {
                            // Shift chooses a different save path through SaveExternal's flag, so
                            // Ctrl+Shift+S and Ctrl+S differ.
                            SaveExternal(Shift);
                            return;
                        }
                        if (Pressed(Keys.O))
                        {
                            Guard(OpenExternal);
                            return;
                        }
                        if (Pressed(Keys.N))
                        {
                            Guard(NewDocument);
                            return;
                        }
                        // Ctrl+Shift+Z and Ctrl+Y both redo.
                        if (Pressed(Keys.Z))
                        {
                            if (Shift)
                            {
                                Redo();
                            }
                            else
                            {
                                Undo();
                            }
                            return;
                        }
                        if (Pressed(Keys.Y))
                        {
                            Redo();
                            return;
                        }
                        if (Pressed(Keys.C))
                        {
                            CopySelection();
                            return;
                        }
                        if (Pressed(Keys.V))
                        {
                            Change(Paste);
                            return;
                        }
                    }
                    // Escape deletes the recovery copy before leaving, and both steps run through
                    // Guard.
                    if (Pressed(Keys.Escape))
                    {
                        Guard(() =>
                        {
                            DeleteRecovery();
                            GameNavigation.GoTo(GameSceneId.MainMenu);
                        });
                        return;
                    }
                    if (Pressed(Keys.F5) || Pressed(Keys.P))
                    {
                        TestWithCheck();
                        return;
                    }
                    // Finishing the stroke first records any stroke in progress before the help
                    // modal takes over input.
                    if (Pressed(Keys.F1))
                    {
                        FinishStroke();
                        _modal = "help";
                        _rebuild = true;
                        return;
                    }
                    if (Pressed(Keys.F7))
                    {
                        NextIssue(false);
                        return;
                    }
                    if (Pressed(Keys.PageDown))
                    {
                        StepRoom(1);
                        return;
                    }
                    if (Pressed(Keys.PageUp))
                    {
                        StepRoom(-1);
                        return;
                    }
                    // These mode keys do not return, so several can apply in one frame; the last
                    // one checked wins. Mode 0 selects or drags, mode 1 paints with the brush or
                    // eraser, and mode 2 fills (see ApplyStrokeCell).
                    if (Pressed(Keys.B))
                    {
                        _editor._isEraser = false;
                        _mode = 1;
                        _rebuild = true;
                    }
                    if (Pressed(Keys.F))
                    {
                        _mode = 2;
                        _rebuild = true;
                    }
                    if (Pressed(Keys.V))
                    {
                        _mode = 0;
                        _rebuild = true;
                    }
                    if (Pressed(Keys.E))
                    {
                        _editor._isEraser = true;
                        _mode = 1;
                        _rebuild = true;
                    }
                    if (Pressed(Keys.G))
                    {
                        _editor._showGrid = !_editor._showGrid;
                        InvalidateWorld();
                        _rebuild = true;
                    }
                    bool left = _mouse.LeftButton == ButtonState.Pressed;
                    bool right = _mouse.RightButton == ButtonState.Pressed;
                    // A stroke starts only on the frame a button changes from released to pressed,
                    // and only over a cell. The JSON snapshot taken here is what FinishStroke
                    // later compares against.
                    if ((left && _previousMouse.LeftButton != ButtonState.Pressed) || (right && _previousMouse.RightButton != ButtonState.Pressed))
                    {
                        if (_hoverCell is { } startCell)
                        {
                            _stroke = _editor.BuildJson();
                            _painted.Clear();
                            _worldStrokeLast = null;
                            // In select mode, a left press on an object starts a drag; a left
                            // press on empty space starts a one-cell selection anchored at that
                            // cell.
                            if (_mode == 0 && !right && _editor._doc.ObjectAt(_editor.RoomNumber, startCell.X, startCell.Y) is { } target)
                            {
                                BeginDrag(target, startCell);
                            }
                            else if (_mode == 0 && !right)
                            {
                                _selectionRoom = _editor.RoomNumber;
                                _selectionStart = startCell;
                                _selection = new Rectangle(startCell.X, startCell.Y, 1, 1);
                                _rebuild = true; // Copy is enabled by a selection
                            }
                        }
                    }
                    if ((left || right) && _hoverCell is { } cell)
                    {
                        // While the overview is shown, a selection begun in another room is not
                        // extended or painted into.
                        if (_overview && _selectionStart.HasValue && _selectionRoom != _editor.RoomNumber)
                        {
                            return;
                        }
                        // The paste target follows the last cell under a held button.
                        _pasteAt = cell;
                        if (_drag is not null)
                        {
                            DragTo(cell);
                        }
                        else if (_mode == 0 && !right && _selectionStart is { } start)
                        {
                            // Normalises the anchor and current cell into a rectangle of whole
                            // cells. Example: anchor (5,3) and cell (2,7) give Rectangle(2,3,4,5).
                            _selection = new Rectangle(Math.Min(start.X, cell.X), Math.Min(start.Y, cell.Y), Math.Abs(start.X - cell.X) + 1, Math.Abs(start.Y - cell.Y) + 1);
                        }
                        else if (_overview)
                        {
                            // A right button, or the eraser tool, turns the stroke into erasing.
                            ApplyWorldStrokeCell(cell, right || _editor._isEraser);
                        }
                        else
                        {
                            ApplyStrokeCell(cell, right || _editor._isEraser);
                        }
                    }
                    // On release, a click that never moved a dragged object, or a one-cell
                    // selection, picks the tool for that cell. The selection rectangle itself
                    // stays in place for copy and Delete; only its anchor is cleared.
                    if (!left && !right)
                    {
                        if (_drag?.Moved == false)
                        {
                            PickObject(_drag.Start);
                        }
                        else if (_drag is null && _selectionStart is { } selectionStart && _selection is { Width: 1, Height: 1 })
                        {
                            PickObject(selectionStart);
                        }
                        if (_drag?.Moved == true)
                        {
                            _status = "Moved. Undo puts it back.";
                        }
                        _drag = null;
                        FinishStroke();
                        _selectionStart = null;
                    }
                    // Rectangle.Bottom and Right are exclusive, so the loops cover exactly Width
                    // by Height cells.
                    if (Pressed(Keys.Delete) && _selection is { } selection)
                    {
                        Change(() =>
                        {
                            for (var y = selection.Top; y < selection.Bottom; y++)
                            {
                                for (var x = selection.Left; x < selection.Right; x++)
                                {
                                    _editor.EraseAt(x, y);
                                }
                            }
                        });
                    }
                }
                /// <summary>
                /// Saves the document position of the object as Origin so each DragTo can offset
                /// from it. Clearing the selection keeps the release step from treating this press
                /// as a one-cell selection click.
                /// </summary>
                private void BeginDrag(StageObject target, Point cell)
                {
                    _drag = new ObjectDrag(target, _editor.RoomNumber, cell, _editor._doc.PositionOf(target));
                    _selection = null;
                    _selectionStart = null;
                    _status = "Drag to move. Release to drop; a click without moving picks its tool.";
                }
                /// <summary>
                /// Moves the dragged object by whole cells from where the drag started. Changing
                /// rooms mid-drag makes later calls do nothing.
                /// </summary>
                private void DragTo(Point cell)
                {
                    if (_drag is not { } drag || _editor.RoomNumber != drag.Room)
                    {
                        return;
                    }
                    // Each cell moved shifts the position by 8 units. Example: Origin (40,24),
                    // Start (5,3), cell (7,2) gives x = 40 + 16 = 56 and y = 24 - 8 = 16.
                    var x = drag.Origin.X + ((cell.X - drag.Start.X) * 8);
                    var y = drag.Origin.Y + ((cell.Y - drag.Start.Y) * 8);
                    var original = _editor._doc.PositionOf(drag.Target);
                    // Until the object has moved once, staying on the start cell does nothing.
                    // After that, returning to the start cell moves it back.
                    if (!drag.Moved && cell == drag.Start)
                    {
                        return;
                    }
                    var result = _editor._doc.Move(drag.Target, drag.Room, x, y);
                    // Moved is set only when Move really changed the position, so a blocked move
                    // still counts as a click and picks the tool.
                    if (result != original)
                    {
                        drag.Moved = true;
                        _editor.UpdateRoomTexture(drag.Room);
                    }
                }
                /// <summary>
                /// Closes the stroke that began on the mouse press. It records the before and after
                /// JSON as one history entry and marks the document dirty when the result differs
                /// from the last saved JSON. The snapshot and the set of painted cells are cleared,
                /// so calling it again without a new stroke does nothing.
                /// </summary>
                private void FinishStroke()
                {
                    if (_stroke is null)
                    {
                        return;
                    }
                    var after = _editor.BuildJson();
                    _state.History.Record(_stroke, after);
                    _dirty = _state.SavedJson != after;
                    // Only a real change forces a UI rebuild and drops the current issue
                    // highlight.
                    if (_stroke != after)
                    {
                        _rebuild = true;
                        ForgetIssue();
                    }
                    _stroke = null;
                    _painted.Clear();
                    _worldStrokeLast = null;
                }
                /// <summary>
                /// The painted set holds (room, cell) pairs, so each cell is applied at most once
                /// per stroke even though the button stays down over it for many frames. Nothing
                /// happens unless a stroke is open.
                /// </summary>
                private void ApplyStrokeCell(Point cell, bool erase)
                {
                    if (_stroke is null || !_painted.Add((_editor.RoomNumber, cell)))
                    {
                        return;
                    }
                    // Fill runs only for the first cell of a stroke; dragging afterwards does not
                    // start more fills.
                    if (_mode == 2 && _painted.Count == 1)
                    {
                        Fill(cell, erase);
                    }
                    else if (_mode != 2)
                    {
                        Paint(cell, erase);
                    }
                }
                /// <summary>
                /// Sets the category and tool to match what lies in the cell, then returns to
                /// select mode, overriding the mode 1 that ChooseTool sets. Categories are 0
                /// terrain, 1 single placed objects, 2 enemies, 3 items and 4 mechanisms.
                /// </summary>
                private void PickObject(Point cell)
                {
                    var doc = _editor._doc;
                    if (doc.ObjectAt(_editor.RoomNumber, cell.X, cell.Y) is { } target)
                    {
                        switch (target.Kind)
                        {
                            case StageObjectKind.Enemy:
                                var coffin = doc.Coffins[target.Index];
                                _category = 2;
                                // Sub-tool indexes are kind minus one. Paint reverses this, for
                                // items by adding one and for enemies by indexing its enemy-kind
                                // array.
                                ChooseTool(EditorTool.Enemy, (byte)coffin.Kind - 1);
                                _enemyLevel = coffin.Level;
                                break;
                            case StageObjectKind.Item:
                                _category = 3;
                                ChooseTool(EditorTool.Item, (int)doc.Items[target.Index].Kind - 1);
                                break;
                            case StageObjectKind.Mechanism:
                                var mechanism = doc.Mechanisms[target.Index];
                                _category = 4;
                                // The height is kept at least 1 so placing with the picked
                                // settings never uses zero height.
                                _mechanismHeight = Math.Max(1, mechanism.HeightCells);
                                ChooseTool(EditorTool.Mechanism, (int)(mechanism.Kind switch
                                {
                                    MechanismKind.RotatingDoor => mechanism.InitialPhase == 3 ? MechanismPreset.DoorRightLeft : MechanismPreset.DoorLeftRight,
                                    MechanismKind.Unknown2 => mechanism.Direction == 1 ? MechanismPreset.TrapRightLeft : MechanismPreset.TrapLeftRight,
                                    MechanismKind.FallingWall => MechanismPreset.FallingWall,
                                    MechanismKind.Unknown4 => MechanismPreset.FloorTrap,
                                    _ => MechanismPreset.PushBlock
                                }));
                                break;
                            case StageObjectKind.SoulStone:
                                _category = 1;
                                ChooseTool(EditorTool.SoulStone);
                                break;
                            case StageObjectKind.PlayerStart:
                                _category = 1;
                                ChooseTool(EditorTool.Player);
                                break;
                            case StageObjectKind.ExitDoor:
                                _category = 1;
                                ChooseTool(EditorTool.ExitDoor);
                                break;
                        }
                    }
                    else
                    {
                        _category = 0;
                        // Terrain cells are stored row by row, Columns wide, so cell (x, y) is at
                        // index y * Columns + x.
                        ChooseTool(_editor.Cells[(cell.Y * Columns) + cell.X] switch { TerrainKind.Ladder => EditorTool.Ladder, TerrainKind.Soft => EditorTool.Soft, _ => EditorTool.Wall });
                    }
                    _mode = 0;
                }
                /// <summary>
                /// A null tool means the eraser. A sub value below zero keeps the stored sub-tool
                /// choice for that tool. Painting mode is always selected.
                /// </summary>
                private void ChooseTool(EditorTool? tool, int sub = -1)
                {
                    _editor._isEraser = tool is null;
                    if (tool is { } value)
                    {
                        _editor._tool = value;
                        if (sub >= 0)
                        {
                            _editor._sub[value] = sub;
                        }
                    }
                    _mode = 1;
                    _rebuild = true;
                }
                /// <summary>
                /// Returns the first option whose tool matches and whose Sub is either negative
                /// (any sub-tool) or the current sub-tool. If none matches, a fixed label or the
                /// enum name is used.
                /// </summary>
                private string ToolName()
                {
                    if (_editor._isEraser)
                    {
                        return "Eraser";
                    }
                    var tool = _editor._tool;
                    return Options().FirstOrDefault(o => o.Tool == tool && (o.Sub < 0 || o.Sub == _editor._sub[tool])).Name ?? (tool == EditorTool.SoulStone ? "Soul stone" : tool == EditorTool.ExitDoor ? "Exit door" : tool.ToString());
                }
                private static TerrainKind TerrainFor(EditorTool tool) => tool switch { EditorTool.Soft => TerrainKind.Soft, EditorTool.Ladder => TerrainKind.Ladder, _ => TerrainKind.Wall };
                private static bool IsTerrain(EditorTool tool) => tool == EditorTool.Wall || tool == EditorTool.Soft || tool == EditorTool.Ladder;
                /// <summary>
                /// Erasing clears a square of _brush cells starting at the cell's top-left, cut off
                /// at the room edge. Ladders are always painted 2 cells wide and _brush cells tall;
                /// other terrain uses _brush in both directions.
                /// </summary>
                private void Paint(Point cell, bool erase)
                {
                    var doc = _editor._doc;
                    var room = _editor.RoomNumber;
                    if (erase)
                    {
                        for (var y = cell.Y; y < Math.Min(Rows, cell.Y + _brush); y++)
                        {
                            for (var x = cell.X; x < Math.Min(Columns, cell.X + _brush); x++)
                            {
                                doc.Erase(room, x, y);
                            }
                        }
                    }
                    else if (IsTerrain(_editor._tool))
                    {
                        doc.PaintTerrain(room, cell.X, cell.Y, _editor._tool == EditorTool.Ladder ? 2 : _brush, _brush, TerrainFor(_editor._tool));
                    }
                    else
                    {
                        switch (_editor._tool)
                        {
                            case EditorTool.Player:
                                doc.PlacePlayer(room, cell.X, cell.Y);
                                break;
                            case EditorTool.ExitDoor:
                                doc.PlaceExitDoor(room, cell.X, cell.Y);
                                break;
                            // When the soul stone limit is hit, the method returns before
                            // refreshing the room texture and status, so the warning stays
                            // visible.
                            case EditorTool.SoulStone: if (!doc.PlaceSoulStone(room, cell.X, cell.Y))
                                {
                                    _status = "A level can contain at most 16 soul stones.";
                                    return;
                                } break;
                            case EditorTool.Item: doc.PlaceItem(room, cell.X, cell.Y, (ItemKind)(byte)(_editor._sub[EditorTool.Item] + 1)); break;
                            case EditorTool.Enemy:
                                doc.PlaceEnemy(room, cell.X, cell.Y, new[] { EnemyKind.Mummy, EnemyKind.GoldMummy, EnemyKind.Guard, EnemyKind.Rock }[_editor._sub[EditorTool.Enemy]], _enemyLevel);
                                break;
                            case EditorTool.Mechanism:
                                doc.PlaceMechanism(room, cell.X, cell.Y, (MechanismPreset)_editor._sub[EditorTool.Mechanism], _mechanismHeight);
                                break;
                        }
                    }
                    _editor.UpdateRoomTexture(room);
                    // The room number is written with two digits, for example Room 03.
                    _status = $"Room {room:00}  /  Cell {cell.X},{cell.Y}  /  Drag to paint, right-click to erase";
                }
                /// <summary>
                /// Only terrain or erasing can flood; erasing fills with Empty. When the document
                /// reports no change, the texture and status are left as they are.
                /// </summary>
                private void Fill(Point cell, bool erase)
                {
                    if (!erase && !IsTerrain(_editor._tool))
                    {
                        _status = "Fill is available for terrain. Choose a terrain tile.";
                        _rebuild = true;
                        return;
                    }
                    if (!_editor._doc.Fill(_editor.RoomNumber, cell.X, cell.Y, erase ? TerrainKind.Empty : TerrainFor(_editor._tool)))
                    {
                        return;
                    }
                    _editor.UpdateRoomTexture(_editor.RoomNumber);
                    _status = "Filled connected terrain.";
                }
                /// <summary>
                /// Finishes any open stroke first, so its history step is recorded before copying.
                /// The clipboard holds a full JSON snapshot plus the source room and rectangle, so
                /// later edits do not change what gets pasted.
                /// </summary>
                private void CopySelection()
                {
                    FinishStroke();
                    if (_selection is not { } selection)
                    {
                        return;
                    }
                    _clipboard = new ClipboardRegion(_editor.BuildJson(), _editor.RoomNumber, selection);
                    _status = "Selection copied. Point to a destination and press Ctrl+V.";
                    _rebuild = true;
                }
                /// <summary>
                /// Parses the copied snapshot and copies its source rectangle into the current room
                /// at _pasteAt. The resulting JSON is then passed to RestoreJson.
                /// </summary>
                private void Paste()
                {
                    if (_clipboard is not { } clipboard)
                    {
                        return;
                    }
                    var source = clipboard.Cells;
                    _editor._doc.Paste(StageLoader.Parse(clipboard.Json), clipboard.Room, source.X, source.Y, source.Width, source.Height, _editor.RoomNumber, _pasteAt.X, _pasteAt.Y);
                    RestoreJson(_editor.BuildJson());
                    _status = "Selection pasted.";
                }
                /// <summary>
                /// Draws the open modal centred over a dark full-screen overlay. The width and
                /// height are fixed per modal kind but are limited to the screen size minus 48 and
                /// minus 60.
                /// </summary>
                private void DrawModal()
                {
                    _buttons.Clear();
                    Box(new Rectangle(0, 0, _size.X, _size.Y), new Color(0, 0, 0, 210));
                    var width = Math.Min(_size.X - 48, _modal == "properties" ? 460 : _modal == "templates" ? 1040 : 840);
                    var availableHeight = _size.Y - 60;
                    var height = Math.Min(availableHeight, _modal switch
                    {
                        "properties" => 660,
                        "templates" => 760,
                        "slots" or "help" => 490,
                        _ => 280
                    });
                    // Example: a 1280x720 screen with the templates modal gives width 1040 and
                    // height min(660, 760) = 660, so r = (120, 30, 1040, 660).
                    var r = new Rectangle((_size.X - width) / 2, (_size.Y - height) / 2, width, height);
                    Box(r, Border);
                    Box(new Rectangle(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), Panel);
                    var x = r.X + 24;
                    var y = r.Y + 20;
                    switch (_modal)
                    {
                        case "confirm":
                            Label("Save your changes?", new Rectangle(x, y, width - 48, 35), 25, Gold);
                            Label("This level has unsaved changes. Save it before continuing, or discard this copy.", new Rectangle(x, y + 58, width - 48, 74), 19);
                            // The deferred action runs only if the save succeeded. _pending and
                            // _modal are cleared before it is called, so an action that opens
                            // another modal is not overwritten.
                            Button("Save and Continue", new Rectangle(x, r.Bottom - 67, 185, 40), () => { if (SaveExternal(false)) { var next = _pending; _pending = null; _modal = null; next?.Invoke(); _rebuild = true; } }, primary: true);
                            Button("Discard", new Rectangle(x + 199, r.Bottom - 67, 100, 40), () => { var next = _pending; _pending = null; _modal = null; DeleteRecovery(); next?.Invoke(); _rebuild = true; }, primary: true);
                            break;
                        case "replace-slot":
                            Label("Replace saved slot?", new Rectangle(x, y, width - 48, 35), 25, Gold);
                            Label(_message, new Rectangle(x, y + 58, width - 48, 75), 19);
                            Button("Replace", new Rectangle(x, r.Bottom - 67, 145, 40), () => { var next = _pending; _pending = null; _modal = null; next?.Invoke(); _rebuild = true; }, primary: true);
                            break;
                        case "delete-room":
                            Label("Delete this room?", new Rectangle(x, y, width - 48, 35), 25, Gold);
                            Label(_message, new Rectangle(x, y + 58, width - 48, 75), 19);
                            Button("Delete", new Rectangle(x, r.Bottom - 67, 145, 40), () => { var next = _pending; _pending = null; _modal = null; next?.Invoke(); _rebuild = true; }, primary: true);
                            break;
                        case "test-issues":
                            Label("This level cannot be completed yet", new Rectangle(x, y, width - 48, 35), 25, Gold);
                            Label(_message, new Rectangle(x, y + 58, width - 48, 75), 19);
                            Button("Show problem", new Rectangle(x, r.Bottom - 67, 160, 40), () => { _modal = null; NextIssue(true); }, primary: true);
                            Button("Test anyway", new Rectangle(x + 174, r.Bottom - 67, 140, 40), () => { _modal = null; _rebuild = true; Test(); }, primary: true);
                            break;
                        case "help":
                            DrawHelp(r);
                            break;
                        case "error":
                            Label("Unable to complete the action", new Rectangle(x, y, width - 48, 40), Rows, Gold);
                            Label(_message, new Rectangle(x, y + 59, width - 48, 112), 18);
                            break;
                        case "recovery":
                            Label("Recover your last editing session?", new Rectangle(x, y, width - 48, 40), Rows, Gold);
                            Label("A recovery copy is available. Restore it to continue editing, or start with the current game stage.", new Rectangle(x, y + 58, width - 48, 84), 18);
                            // Restoring loads the recovery file into the editor.
                            Button("Restore recovery", new Rectangle(x, r.Bottom - 67, 180, 40), () => LoadDocument(LevelDocument.Load(RecoveryPath, RomContent.Variant), null), primary: true);
                            Button("Start fresh", new Rectangle(x + 194, r.Bottom - 67, 120, 40), () => { DeleteRecovery(); _modal = null; _rebuild = true; }, primary: true);
                            break;
                        case "templates":
                            DrawTemplates(r);
                            break;
                        case "slots":
                            DrawSlots(r);
                            break;
                        case "properties":
                            DrawProperties(new Rectangle(r.X, r.Y + 2, r.Width, r.Height - 38));
                            break;
                    }
                    // The recovery modal gets no Close button, so it must be answered with Restore
                    // or Start fresh. Close or Cancel drops any deferred action.
                    if (_modal != "recovery")
                    {
                        Button(_modal is "confirm" or "delete-room" or "test-issues" ? "Cancel" : "Close", new Rectangle(r.Right - 106, r.Bottom - 58, 82, 34), () =>
                        {
                            _modal = null;
                            _pending = null;
                            _rebuild = true;
                        });
                    }
                }
                /// <summary>
                /// Template cards show 2 by 1 per page in the large view and 4 by 3 in the small
                /// view.
                /// </summary>
                private int CardColumns => _templateLarge ? 2 : 4;
                private int CardRows => _templateLarge ? 1 : 3;
                /// <summary>
                /// Keeps the first visible template on screen when the layout changes by converting
                /// the page index through the absolute index. Example: small page 2 starts at 24,
                /// which becomes large page 12; large page 5 starts at 10, which becomes small page
                /// 0. Leaving the list view resets to the first template.
                /// </summary>
                private void SetTemplateView(bool cards, bool large)
                {
                    var first = _templateCards ? _templatePage * CardColumns * CardRows : 0;
                    _templateCards = cards;
                    _templateLarge = large;
                    _templatePage = first / (CardColumns * CardRows);
                    _rebuild = true;
                }
            }
        }
    }
}
