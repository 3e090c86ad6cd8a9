/*
 * Builds the editor's whole Gum interface tree from scratch on each call. Rebuild throws away the
 * previous root, recomputes the layout from the window size and zoom, and then adds the header,
 * toolbar, toolbox, tile palette, canvas, properties area, status bar and any open modal. Many
 * button callbacks only change editor state and set `_rebuild`, which asks for another full pass
 * instead of patching single elements. Options supplies the entries for the selected category.
 * Rebuild uses their count to place the paint-mode row, and DrawPalette turns them into buttons.
 */
using System;
using System.Linq;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using KingsValley.Engine.Navigation;
using KingsValley.Core.Stages;
using Gum.DataTypes;
using Gum.GueDeriving;
using Microsoft.Xna.Framework;
using Nez;
namespace KingsValley.Engine.Scenes;

public partial class EditorScene : SceneBase
{
    private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        private sealed partial class Workspace : IDisposable
        {
            private void Rebuild()
            {
                // The measurement is disposed when the method returns, so the timing covers the
                // whole rebuild, including the palette, properties and modal.
                using var measurement = EditorPerformanceLog.Measure(
                    "ui.rebuild",
                    $"size={_size} category={_category} overview={_overview}");
                // Unsaved state is found by comparing the last saved JSON with a fresh
                // serialization of the current document.
                _dirty = _state.SavedJson != _editor.BuildJson();
                // The request flag is cleared before any callbacks are registered, so a request
                // made later is kept for the next pass.
                _rebuild = false;
                // Flagged so the world view is redrawn to match the new layout.
                _worldDirty = true;
                // On the first build there is no root yet, so the null-conditional skips the
                // detach.
                using (EditorPerformanceLog.Measure("ui.detach_root"))
                    _root?.RemoveFromRoot();
                // Cleared so nothing from the discarded tree is left in the list.
                _buttons.Clear();
                // Every canvas, room and side-panel rectangle below is derived from this layout.
                _layout = EditorWorkspaceLayout.Calculate(_size.X, _size.Y, _zoom);
                // Only the root is scaled by `_uiScale`, and all child rectangles are given in
                // unscaled units. For example, a 1280x720 window at scale 1.5 gives a 1920x1080
                // root.
                _root = new ContainerRuntime
                {
                    Width = _size.X * _uiScale, Height = _size.Y * _uiScale,
                    WidthUnits = DimensionUnitType.Absolute, HeightUnits = DimensionUnitType.Absolute
                };
                using (EditorPerformanceLog.Measure("ui.attach_root"))
                    _root.AddToRoot();
                // Header bands: the title strip covers y 0–32 and the toolbar covers 32–78, with a
                // one-pixel border at y 77.
                Box(new Rectangle(0, 0, _size.X, _size.Y), Background);
                Box(new Rectangle(0, 0, _size.X, 32), new Color(22, 32, 49));
                Box(new Rectangle(0, 32, _size.X, 46), new Color(16, 24, 38));
                Box(new Rectangle(0, 77, _size.X, 1), Border);
                Label("KING'S VALLEY II", new Rectangle(16, 4, 240, 28), 21, Gold);
                Label("LEVEL EDITOR", new Rectangle(_size.X / 2 - 120, 4, 240, 28), 17, null, true);
                Label(RomContent.Active.Name, new Rectangle(_size.X - 205, 5, 185, 24), 14, Muted);
                // The toolbar runs left to right with a 6-pixel gap after each button. New is at
                // 16, Open at 88, Save at 166 and Save As at 240. From Game goes to 352 after its
                // extra 12 pixels, Slots goes to 470, and x ends at 540.
                int x = 16;
                foreach (var item in new[] { ("New", 66, new Action(() => Guard(NewDocument))), ("Open", 72, new Action(() => Guard(OpenExternal))), ("Save", 68, new Action(() => SaveExternal(false))), ("Save As...", 94, new Action(() => SaveExternal(true))), ("From Game...", 112, new Action(() => Guard(() => { _modal = "templates"; _rebuild = true; }))), ("Slots", 64, new Action(() => { _modal = "slots"; _slotSave = false; _rebuild = true; })) })
                {
                    // The extra space before this button leaves room for the separator drawn at x
                    // 342.
                    if (item.Item1 == "From Game...") x += 12;
                    Button(item.Item1, new Rectangle(x, 39, item.Item2, 32), item.Item3); x += item.Item2 + 6;
                }
                // These separators are fixed positions that land in the gaps worked out above, so
                // they must be moved if any toolbar width changes.
                Box(new Rectangle(342, 42, 1, 26), Border); Box(new Rectangle(541, 42, 1, 26), Border);
                // Undo and Redo follow the last toolbar button. With the widths above they sit at
                // 548 and 618.
                Button("Undo", new Rectangle(x + 8, 39, 64, 32), Undo, enabled: _state.History.CanUndo);
                Button("Redo", new Rectangle(x + 78, 39, 64, 32), Redo, enabled: _state.History.CanRedo);
                // Check and Test are anchored to the right edge, so they move with the window
                // width.
                Button("Check", new Rectangle(_size.X - 206, 39, 88, 32), () => NextIssue(false), diagnosticName: "Check level");
                Button("Test", new Rectangle(_size.X - 112, 39, 96, 32), TestWithCheck, false, true, new Color(25, 111, 57));
                Box(new Rectangle(0, 80, _size.X, 24), Panel);
                Label(
                    $"{_state.Name}{(Dirty ? "  *" : "")}  /  {(Dirty ? "Unsaved changes" : "Ready")}",
                    new Rectangle(16, 80, _size.X - 180, 24), 14, Dirty ? Gold : Muted);
                Button("Keys", new Rectangle(_size.X - 154, 79, 66, 24), () => { _modal = "help"; _rebuild = true; }, diagnosticName: "Keyboard help");
                Button("Back", new Rectangle(_size.X - 82, 79, 66, 24), () => Guard(() => { DeleteRecovery(); GameNavigation.GoTo(GameSceneId.MainMenu); }));

                // Non-enemy palettes use two columns, rounded up. Three objects give 2 rows, and
                // six items give 3 rows.
                int paletteRows = (Options().Length + 1) / 2;
                // Gives the y of the paint-mode buttons. The palette starts at 292, enemies use
                // 48-pixel single-column rows and other categories use 68-pixel rows, then 36
                // pixels are added for the header. Objects give 292+136+36=464, and enemies give
                // 292+192+36=520.
                int tools = 292 + (_category == 2 ? Options().Length * 48 : paletteRows * 68) + 36;
                Frame(new Rectangle(6, 110, _layout.Left.Width - 12, _size.Y - 152), Panel);
                SectionHeader("TOOLBOX", new Rectangle(7, 111, _layout.Left.Width - 14, 28));
                Frame(new Rectangle(_layout.Canvas.X - 8, 146, _layout.Canvas.Width + 16, _size.Y - 188), new Color(7, 12, 21));
                Box(new Rectangle(_layout.Canvas.X - 8, 104, _layout.Canvas.Width + 16, 38), new Color(22, 32, 49));
                Box(new Rectangle(_layout.Canvas.X - 8, 141, _layout.Canvas.Width + 16, 1), Border);
                // The right panel is framed only when the layout gives it width. Otherwise a
                // Properties button opens the same content as a modal.
                if (_layout.Right.Width > 0)
                    Frame(new Rectangle(_layout.Right.X + 6, 110, _layout.Right.Width - 12, _size.Y - 152), Panel);
                string[] categories = ["Terrain", "Objects", "Enemies", "Tools", "Mechanisms"];
                for (int index = 0; index < categories.Length; index++)
                {
                    // The loop index is copied because a C# `for` variable is shared by all
                    // closures. Without the copy every button would set the category to 5.
                    int category = index;
                    int w = (_layout.Left.Width - 34) / 2;
                    // The first four categories form a 2x2 grid at y 148 and 184. Mechanisms, the
                    // fifth, spans the full width at y 220.
                    var r = index == 4
                        ? new Rectangle(14, 220, _layout.Left.Width - 28, 30)
                        : new Rectangle(14 + (index % 2) * (w + 6), 148 + (index / 2) * 36, w, 30);
                    Button(categories[index], r, () => { _category = category; _rebuild = true; }, _category == index);
                }

                SectionHeader("TILE PALETTE", new Rectangle(7, 258, _layout.Left.Width - 14, 24));
                DrawPalette();
                SectionHeader("PAINT MODE", new Rectangle(7, tools - 28, _layout.Left.Width - 14, 24));

                // The three mode buttons share the panel width equally after margins and two
                // 6-pixel gaps.
                int bw = (_layout.Left.Width - 36) / 3;
                for (int index = 0; index < 3; index++)
                {
                    int mode = index;
                    Button(new[] { "Select", "Brush", "Fill" }[index], new Rectangle(12 + index * (bw + 6), tools, bw, 32), () => { _mode = mode; _rebuild = true; }, _mode == index);
                }

                // Shortcut hints are shown only when more than 180 pixels are left below the
                // paint-mode row, so they do not overlap it on short windows.
                if (_size.Y - tools > 180)
                {
                    Box(new Rectangle(18, _size.Y - 127, _layout.Left.Width - 36, 1), Border);
                    Label("B Brush   F Fill", new Rectangle(18, _size.Y - 116, _layout.Left.Width - 36, 20), 11, Muted);
                    Label("V Select   E Erase", new Rectangle(18, _size.Y - 94, _layout.Left.Width - 36, 20), 11, Muted);
                    Label("F7 Check   F1 Keys", new Rectangle(18, _size.Y - 72, _layout.Left.Width - 36, 20), 11, Muted);
                }

                Label(_overview ? $"WORLD / {_editor._doc.RoomCount} ROOMS" : $"ROOM {_editor.RoomNumber:00}", new Rectangle(_layout.Canvas.X + 5, 110, 160, 26), 16, Muted);
                if (_overview)
                {
                    DrawWorld();
                }
                else
                {
                    Box(new Rectangle(_layout.Room.X - 1, _layout.Room.Y - 1, _layout.Room.Width + 2, _layout.Room.Height + 2), Border);
                    // Column labels appear every 4 tiles, with each tile 8 pixels times the zoom.
                    // Column 8 at zoom 2 sits 128 pixels from the room's left edge.
                    for (int column = 0; column <= Columns; column += 4)
                        Label(column.ToString(), new Rectangle(_layout.Room.X + column * 8 * _layout.Zoom - 5, _layout.Room.Y - 21, 30, 18), 12, Muted);
                    for (int row = 0; row <= Rows; row += 4)
                        Label(row.ToString(), new Rectangle(_layout.Room.X - 24, _layout.Room.Y + row * 8 * _layout.Zoom - 6, 24, 18), 12, Muted);
                    // The 256x192 preview texture is stretched into the room rectangle, so its
                    // size on screen follows the layout zoom.
                    var previewSprite = new SpriteRuntime(true, true) { Texture = _preview, TextureWidth = 256, TextureHeight = 192 };
                    Position(previewSprite, _layout.Room);
                    _root.AddChild(previewSprite);
                }
                // The zoom controls are anchored 274 pixels in from the canvas's right edge.
                int bottom = 108, zoomX = _layout.Canvas.Right - 274;
                Button("-", new Rectangle(zoomX, bottom, 42, 30), () => Zoom(false));
                // In the world view the middle control shows the camera scale and fits the stage.
                // In room view it only shows the layout zoom.
                if (_overview) Button($"{_worldCamera.Scale * 100:0}% Fit", new Rectangle(zoomX + 45, bottom, 82, 30), FitWorld, diagnosticName: "Fit stage");
                else Label($"{_layout.Zoom * 100}%", new Rectangle(zoomX + 45, bottom, 82, 30), 15, Muted, true);
                Button("+", new Rectangle(zoomX + 128, bottom, 42, 30), () => Zoom(true));
                Button(_overview ? "Room view" : "Full stage", new Rectangle(_layout.Canvas.X + 164, 108, 100, 30), ToggleWorld);
                // Toggling the grid changes drawing, so the world is invalidated as well as the
                // UI.
                Button(_editor._showGrid ? "Grid: On" : "Grid: Off", new Rectangle(_layout.Canvas.Right - 92, 108, 90, 30), () => { _editor._showGrid = !_editor._showGrid; InvalidateWorld(); _rebuild = true; });
                if (_layout.Right.Width > 0) DrawProperties(_layout.Right);
                else Button("Properties", new Rectangle(14, tools + 40, _layout.Left.Width - 28, 32), () => { _modal = "properties"; _rebuild = true; });

                Box(new Rectangle(0, _size.Y - 34, _size.X, 34), Panel);
                Label(_status, new Rectangle(16, _size.Y - 28, _size.X - 135, 26), 15, Muted);
                Label("256 x 192", new Rectangle(_size.X - 115, _size.Y - 28, 105, 26), 15, Muted);
                // The modal is added last, after every other element of the tree.
                if (_modal != null) DrawModal();
            }

            private void DrawPalette()
            {
                var options = Options();
                int columns = 2;
                int width = (_layout.Left.Width - 40) / columns;
                // Enemies are listed as full-width rows with the name beside the icon. Other
                // categories use a two-column icon grid.
                if (_category == 2)
                    for (int index = 0; index < options.Length; index++)
                    {
                        var option = options[index];
                        var rectangle = new Rectangle(14, 292 + index * 48, _layout.Left.Width - 28, 42);
                        // An enemy entry is selected only when the eraser is off, the Enemy tool
                        // is active and its stored subtype equals this entry's index.
                        bool selected = !_editor._isEraser && _editor._tool == EditorTool.Enemy && _editor._sub[EditorTool.Enemy] == option.Sub;
                        Button("", rectangle, () => ChooseTool(option.Tool, option.Sub), selected, diagnosticName: "tool." + option.Name);
                        Icon(option.Sprite, new Rectangle(rectangle.X + 5, rectangle.Y + 5, 32, 32));
                        Label(option.Name, new Rectangle(rectangle.X + 44, rectangle.Y + 4, rectangle.Width - 50, 34), 13, selected ? Gold : TextColor);
                    }
                else
                {
                    int cell = 68;
                    for (int index = 0; index < options.Length; index++)
                    {
                        var option = options[index];
                        var rectangle = new Rectangle(14 + (index % 2) * (width + 10), 292 + (index / 2) * cell, width, cell - 6);
                        // While erasing, only the entry with no tool is highlighted. Otherwise a
                        // Sub of -1 matches any subtype of its tool, so Solid wall stays selected
                        // whatever `_sub` holds for Wall.
                        bool selected = _editor._isEraser ? option.Tool == null : option.Tool == _editor._tool && (option.Sub < 0 || option.Sub == _editor._sub[_editor._tool]);
                        Button("", rectangle, () => ChooseTool(option.Tool, option.Sub), selected, diagnosticName: "tool." + option.Name);
                        // With 68-pixel cells the icon height is min(28, 38) = 28.
                        Icon(option.Sprite, new Rectangle(rectangle.X + rectangle.Width / 2 - 13, rectangle.Y + 4, 26, Math.Min(28, cell - 30)));
                        Label(option.Name, new Rectangle(rectangle.X + 5, rectangle.Bottom - 25, rectangle.Width - 10, 22), 12, selected ? Gold : TextColor, true);
                    }
                }
            }

            /// <summary>
            /// Each entry is a display name, the tool it selects (null for the eraser), a subtype
            /// index (-1 when the tool has none) and a sprite name built from the current pyramid.
            /// </summary>
            private (string Name, EditorTool? Tool, int Sub, string Sprite)[] Options()
            {
                int pyramid = _editor.Pyramid;
                // For Msx1 art, Solid wall shows the wall sprite and Soft block shows the soft
                // sprite. Any other flavor swaps the two.
                string terrain = RomContent.Flavor == ArtFlavor.Msx1 ? $"wall_p{pyramid}_0" : $"soft_p{pyramid}_0";
                string soft = RomContent.Flavor == ArtFlavor.Msx1 ? $"soft_p{pyramid}_0" : $"wall_p{pyramid}_0";
                return _category switch
                {
                    0 =>
                    [
                        ("Solid wall", EditorTool.Wall, -1, terrain),
                        ("Soft block", EditorTool.Soft, -1, soft),
                        ("Ladder", EditorTool.Ladder, -1, $"ladder_p{pyramid}"),
                        ("Eraser", null, -1, "")
                    ],
                    1 =>
                    [
                        ("Player", EditorTool.Player, -1, "vick_s0_00"),
                        ("Exit door", EditorTool.ExitDoor, -1, $"door_f0_p{pyramid}"),
                        ("Soul stone", EditorTool.SoulStone, -1, $"soulstone_p{pyramid}")
                    ],
                    2 =>
                    [
                        ("Mummy", EditorTool.Enemy, 0, EditorEnemySprite(EnemyKind.Mummy)),
                        ("Gold mummy", EditorTool.Enemy, 1, EditorEnemySprite(EnemyKind.GoldMummy)),
                        ("Guard", EditorTool.Enemy, 2, EditorEnemySprite(EnemyKind.Guard)),
                        ("Rock", EditorTool.Enemy, 3, EditorEnemySprite(EnemyKind.Rock))
                    ],
                    3 => Enumerable.Range(0, 6).Select(i =>
                    {
                        // Item kinds start one above the list index, so Knife at index 0 maps to
                        // kind 1, while Sub keeps the zero-based index.
                        var kind = (ItemKind)(i + 1);
                        return (new[] { "Knife", "Boomerang", "Shovel", "Pickaxe", "Hammer", "Drill" }[i],
                            (EditorTool?)EditorTool.Item, i, ItemSprite(kind));
                    }).ToArray(),
                    _ => new[]
                    {
                        "Door L/R", "Door R/L", "Trap L/R", "Trap R/L",
                        "Falling wall", "Floor trap", "Push block", "Temp. ladder"
                    }.Select((name, i) =>
                    {
                        // Only the index picks the sprite. Indices 0–1 get the door stud, 2, 3 and
                        // 7 the ladder, 4 the wall, 5 the soft block, and 6 falls through to the
                        // movable block.
                        string sprite = (name, i) switch
                        {
                            (_, 0) or (_, 1) => $"door_stud_p{pyramid}",
                            (_, 2) or (_, 3) or (_, 7) => $"ladder_p{pyramid}",
                            (_, 4) => $"wall_p{pyramid}_0",
                            (_, 5) => $"soft_p{pyramid}_0",
                            _ => $"movable_block_p{pyramid}",
                        };
                        // Every mechanism shares one tool, and its position in the name list is
                        // stored as the subtype.
                        return (name, (EditorTool?)EditorTool.Mechanism, i, sprite);
                    }).ToArray()
                };
            }
        }
    }
}
