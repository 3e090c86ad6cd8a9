/*
 * Builds the editor's inspector panel from scratch on each rebuild and holds the document actions
 * its buttons trigger. The panel shows art-set choice, pyramid theme, brush size, music track, a
 * category-specific setting, an 8x8 room map, copy/paste, room deletion and the stage map. Box,
 * Label, Button and Icon take unscaled layout rectangles, and Position multiplies them by _uiScale
 * before each element is added under _root. Button also appends its rectangle, action, fill and
 * state to _buttons. The actions below (undo/redo, open, save, templates, new document, play-test)
 * mostly call FinishStroke before touching the document and set _rebuild so the panel is redrawn.
 */
using System;
using System.Linq;
using Gum.Forms;
using Gum.GueDeriving;
using KingsValley.Core;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nez;
using Nez.Textures;
using System.IO;
using Nez.Sprites;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KingsValley.Engine.Scenes;

public partial class EditorScene : SceneBase
{
private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
{
private sealed partial class Workspace : IDisposable
{
        private void DrawProperties(Rectangle rect)
        {
            // Content column inset 18 px on each side of the panel; later rows are positioned from
            // x and width.
            int x = rect.X + 18, width = rect.Width - 36;
            SectionHeader("INSPECTOR", new(rect.X + 7, rect.Y + 7, rect.Width - 14, 28));
            string tool = ToolName();
            Frame(new(rect.X + 14, rect.Y + 43, rect.Width - 28, 34), new(42, 39, 29));
            Label(tool, new(x + 8, rect.Y + 45, width - 16, 30), 17, Gold, true);
            SectionHeader("SETTINGS", new(rect.X + 7, rect.Y + 82, rect.Width - 14, Rows));
            Label("Graphics", new(x, rect.Y + 112, 68, 23), 15, Muted);
            // Keeps one art set per flavor for the current campaign's available variants,
            // preferring the active set in its group and otherwise the first. MSX1 sorts first.
            // For example, MSX1 plus two MSX2 sets with the second active yields [MSX1, that
            // active MSX2].
            ArtSet[] available = RomContent.Available
                .Where(set => set.CampaignId == RomContent.CampaignId &&
                              RomContent.IsVariantAvailable(set.Variant))
                .GroupBy(set => set.Flavor)
                .Select(group => group.FirstOrDefault(set => set.Id == RomContent.Active.Id) ?? group.First())
                .OrderBy(set => set.Flavor == ArtFlavor.Msx1 ? 0 : 1)
                .ToArray();
            // Splits the space right of the 72 px "Graphics" label evenly; Math.Max avoids
            // dividing by zero when no set qualifies. Example: width 300 with two sets gives
            // (300-72)/2 = 114, each drawn 111 wide with a 3 px gap.
            int buttonWidth = (width - 72) / Math.Max(1, available.Length);
            for (int index = 0; index < available.Length; index++)
            {
                var set = available[index];
                string label = RomContent.IsContest
                    ? "MSX2 Contest"
                    : set.Flavor == ArtFlavor.Msx1 ? "MSX1" : "MSX2";
                // Disabled when only one set is offered; selected when it is the active set, and
                // clicking switches via SetEditorGraphics.
                Button(label, new(x + 72 + index * buttonWidth, rect.Y + 108, buttonWidth - 3, 30),
                    () => SetEditorGraphics(set.Id), set.Id == RomContent.Active.Id, available.Length > 1,
                    diagnosticName: "graphics." + set.Variant);
            }
            // Steps the pyramid backwards within 1..6: 1 gives 5%6+1 = 6, and 3 gives 7%6+1 = 2.
            Button("<", new(x, rect.Y + 144, 34, 30), () => Change(() => SetPyramid((_editor.Pyramid + 4) % 6 + 1)));
            Box(new(x + 39, rect.Y + 144, width - 78, 30), new(11, 18, 29));
            Label($"Pyramid {_editor.Pyramid}", new(x + 43, rect.Y + 146, width - 86, Rows), 16, null, true);
            // Steps forward within 1..6, wrapping 6 to 6%6+1 = 1.
            Button(">", new(rect.Right - 52, rect.Y + 144, 34, 30), () => Change(() => SetPyramid(_editor.Pyramid % 6 + 1)));
            Label("Brush size", new(x, rect.Y + 187, width, 23), 16, Muted);
            Button($"{_brush} x {_brush}", new(x + 112, rect.Y + 182, width - 112, 30), () =>
            {
                // Brush cycles 1, 2, 4, then back to 1; this is editor state, so it only requests
                // a rebuild rather than going through Change.
                _brush = _brush == 1 ? 2 : _brush == 2 ? 4 : 1; _rebuild = true;
            });
            Label("Music", new(x, rect.Y + 223, 84, 23), 16, Muted);
            // Music is stored zero-based and shown one-based, cycling 0..4 (Track 1 to Track 5).
            Button($"Track {_editor._doc.Music + 1}", new(x + 90, rect.Y + 218, width - 90, 30),
                () => Change(() => _editor._doc.Music = (_editor._doc.Music + 1) % 5));
            // Category 2 gets an enemy level cycling 1..3, category 4 a mechanism height cycling
            // 1..4; other categories show a read-only summary in the same slot.
            if (_category == 2)
                Button($"Enemy level: {_enemyLevel}", new(x, rect.Y + 256, width, 30),
                    () => { _enemyLevel = _enemyLevel % 3 + 1; _rebuild = true; });
            else if (_category == 4)
                Button($"Height: {_mechanismHeight} cells", new(x, rect.Y + 256, width, 30),
                    () => { _mechanismHeight = _mechanismHeight % 4 + 1; _rebuild = true; });
            else
                Label(Summary(), new(x, rect.Y + 256, width, 25), 13, Muted);

            SectionHeader("ROOM MAP  (empty cell: add)", new(rect.X + 7, rect.Y + 294, rect.Width - 14, Rows));
            // Square cells sized to fit what remains below the inspector.
            int mapTop = rect.Y + 324;
            // Panels under 540 px reserve less space below the map, move the delete button, and
            // omit the stage map.
            bool compactShell = rect.Height < 540;
            // Cell size is at most 26, at most width/8 so eight columns fit, and the height share
            // has a floor of 8. Example: 300 px below mapTop, not compact, width 180 gives min(26,
            // min(22, (300-92)/8 = 26)) = 22.
            int cellSize = Math.Min(26, Math.Min(
                width / 8, Math.Max(8, (rect.Bottom - mapTop - (compactShell ? 44 : 92)) / 8)));
            int cellHeight = cellSize;
            for (int y = 0; y < 8; y++) for (int x2 = 0; x2 < 8; x2++)
            {
                // Copies of the loop variables, because the lambdas would otherwise capture the
                // shared for-loop variables and all see their final values.
                int cellY = y, cellX = x2;
                int r = _editor._doc.RoomGrid[y, x2];
                // Each cell is drawn 2 px smaller than its pitch to leave a gap.
                Rectangle cell = new(x + x2 * cellSize, mapTop + y * cellHeight, cellSize - 2, cellHeight - 2);
                // r of 0 marks an empty grid cell; SelectCell receives it so the same click can
                // add a room there.
                Button("", cell, () => SelectCell(cellY, cellX, r), r == _editor.RoomNumber, diagnosticName: $"room_map.{x2},{y}.room_{r}");
                // Font shrinks with the cell: under 16 px gives 6, under 22 gives 9, else 11.
                if (r > 0) Label(r.ToString("00"), cell,
                    cellSize < 16 ? 6 : cellSize < 22 ? 9 : 11, r == _editor.RoomNumber ? Gold : TextColor, true);
            }
            if (!compactShell)
                DeleteRoomButton(new(x, mapTop + cellHeight * 8 + 12, width, 30));

            int contextTop = mapTop + cellHeight * 8 + (compactShell ? 8 : 51);
            Button("Copy", new(x, contextTop, width / 2 - 4, 30), CopySelection, enabled: _selection != null);
            Button("Paste", new(x + width / 2 + 4, contextTop, width / 2 - 4, 30),
                () => Change(Paste), enabled: _clipboard != null);
            if (compactShell)
            {
                int actionTop = contextTop + 36;
                // In compact layout the delete button is drawn only if it fits: contextTop + 36 +
                // 30, plus a 4 px margin, must not pass the panel bottom.
                if (contextTop + 70 <= rect.Bottom)
                    DeleteRoomButton(new(x, actionTop, width, 30));
            }
            // Stage map takes the remaining height below copy/paste.
            if (!compactShell)
                DrawStageMap(new(rect.X, contextTop + 40, rect.Width, rect.Bottom - contextTop - 48));
        }

        private void DeleteRoomButton(Rectangle bounds)
        {
            // Disabled while the document has a single room, so the last room cannot be deleted.
            Button($"Delete room {_editor.RoomNumber:00}", bounds,
                ConfirmDeleteRoom, enabled: _editor._doc.RoomCount > 1, diagnosticName: "Delete room");
        }

        /// <summary>
        /// Border box with a 1 px-inset fill box drawn over it.
        /// </summary>
        private void Frame(Rectangle rect, Color fill)
        {
            Box(rect, Border);
            Box(new(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2), fill);
        }

        private void SectionHeader(string title, Rectangle rect)
        {
            Box(rect, new Color(29, 43, 63));
            Box(new(rect.X, rect.Bottom - 1, rect.Width, 1), Border);
            Label(title, new(rect.X + 10, rect.Y + 2, rect.Width - 20, rect.Height - 4),
                13, new(197, 215, 239));
        }

        private void Box(Rectangle rect, Color color)
        {
            var box = new RectangleRuntime(true) { IsFilled = true, StrokeWidth = 0, FillColor = color };
            Position(box, rect);
            _root.AddChild(box);
        }

        private void Label(string value, Rectangle rect, int size = 18,
            Color? color = null, bool centered = false, bool outline = false)
        {
            // Timing scope is disposed when the method returns, so it covers creating and adding
            // the text element.
            using var _ = EditorPerformanceLog.Measure(
                "ui.create_text", $"fontSize={size} characters={value.Length}");
            var text = new TextRuntime(true)
            {
                Text = value,
                FontFamily = "Fonts/NotoSansKR-Regular.ttf",
                FontSize = size * _uiScale,
                Color = color ?? TextColor,
                HorizontalAlignment = centered ? RenderingLibrary.Graphics.HorizontalAlignment.Center : RenderingLibrary.Graphics.HorizontalAlignment.Left,
                VerticalAlignment = RenderingLibrary.Graphics.VerticalAlignment.Center,
            };
            // Outline thickness follows _uiScale so it stays proportional to the scaled font.
            if (outline)
                text.OutlineThickness = _uiScale;
            Position(text, rect);
            _root.AddChild(text);
        }

        private void Button(string title, Rectangle rect, Action action,
            bool selected = false, bool enabled = true, Color? color = null, string? diagnosticName = null, bool primary = false)
        {
            // Outer box acts as the border (gold when selected); fill colour priority is explicit
            // color, then selected, then primary, then default.
            Box(rect, selected ? Gold : Border);
            var fill = new RectangleRuntime(true)
            {
                IsFilled = true,
                StrokeWidth = 0,
                FillColor = color ?? (selected ? new(90, 73, 27) : primary ? new(25, 111, 57) : new(29, 42, 61)),
            };
            Position(fill, new(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2));
            _root.AddChild(fill);
            if (title.Length > 0)
                Label(title, new(rect.X + 6, rect.Y + 2, rect.Width - 12, rect.Height - 4),
                    rect.Width < 60 ? 11 : rect.Width < 80 ? 13 : 15,
                    enabled ? (selected ? Gold : TextColor) : new(116, 132, 155), true);
            // Records the button for later use, falling back to the title or a generic name for
            // untitled palette and room-cell buttons.
            _buttons.Add((rect, action, fill, selected, enabled, fill.FillColor,
                diagnosticName ?? (title.Length > 0 ? title : "palette_or_room_cell")));
        }

        private void Icon(string name, Rectangle rect)
        {
            using var _ = EditorPerformanceLog.Measure("ui.create_icon", name);
            // An empty sprite name draws a gold "X" instead, while an unknown sprite draws
            // nothing.
            if (string.IsNullOrEmpty(name))
            {
                Label("X", rect, 22, Gold);
                return;
            }
            Sprite? sprite = MsxScreen.Get(name);
            if (sprite == null)
                return;
            var image = new SpriteRuntime(true, true);
            KingsValley.Engine.UI.Gum.GumUiFactory.ApplySprite(
                image, GameAssets.AtlasForSprite(name), name, 0, 0);
            // Largest whole-number scale at which the sprite fits both dimensions, never below 1.
            // Example: a 40x30 rect with a 16x16 sprite gives min(2, 1) = 1.
            int scale = Math.Max(1, Math.Min(
                rect.Width / sprite.SourceRect.Width,
                rect.Height / sprite.SourceRect.Height));
            image.WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            image.HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            image.Width = sprite.SourceRect.Width * scale;
            image.Height = sprite.SourceRect.Height * scale;
            // Centres horizontally using unscaled sizes and aligns to the top, then converts the
            // size to screen units afterwards.
            image.X = (rect.X + (rect.Width - image.Width) / 2f) * _uiScale;
            image.Y = rect.Y * _uiScale;
            image.Width *= _uiScale;
            image.Height *= _uiScale;
            _root.AddChild(image);
        }

        private void Position(Gum.Wireframe.GraphicalUiElement element, Rectangle rect)
        {
            element.X = rect.X * _uiScale;
            element.Y = rect.Y * _uiScale;
            element.WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            element.HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            element.Width = rect.Width * _uiScale;
            element.Height = rect.Height * _uiScale;
        }

        /// <summary>
        /// Runs the action at once when the document is clean; otherwise parks it in _pending and
        /// opens the confirm modal.
        /// </summary>
        private void Guard(Action action)
        {
            FinishStroke();
            if (!Dirty)
            {
                action();
                return;
            }
            _pending = action;
            _modal = "confirm";
            _rebuild = true;
        }

        private void DeleteRecovery()
        {
            if (File.Exists(RecoveryPath))
                File.Delete(RecoveryPath);
        }

        private void RestoreJson(string json)
        {
            // Clamps the current room to the restored room count, e.g. room 5 against a 3-room
            // snapshot becomes room 3. The selection is cleared and the world invalidated.
            var restored = StageLoader.Parse(json);
            // Keep the current room within the restored document.
            _editor.ApplyLoadedStage(restored, restored.Number,
                Math.Min(_editor.RoomNumber, restored.Rooms.Count));
            _selection = null;
            InvalidateWorld();
            _rebuild = true;
        }
        /// <summary>
        /// Hands the current JSON to the history and restores whatever JSON it returns.
        /// </summary>
        private void Undo() { FinishStroke(); RestoreJson(_state.History.Undo(_editor.BuildJson())); _status = "Undo"; }
        private void Redo() { FinishStroke(); RestoreJson(_state.History.Redo(_editor.BuildJson())); _status = "Redo"; }
        private void SetEditorGraphics(string id)
        {
            FinishStroke();
            GfxVariant.Set(id, save: false);
            // Read after GfxVariant.Set, so the status names the newly active art set.
            _status = "Graphics: " + RomContent.Active.Name;
            _rebuild = true;
        }
        private void SetPyramid(int pyramid)
        {
            _editor._doc.Pyramid = pyramid;
            // Graphics are reloaded because the visual theme follows the pyramid number.
            _editor.ReloadGraphics();
            _status = $"Theme: Pyramid {pyramid}";
        }

        private void OpenExternal()
        {
            string? path = KingsValley.Engine.Platform.LevelFileDialog.Pick(false, "Untitled.kv2level");
            // Set before the cancel check, so frames are ignored whether or not a file was chosen.
            _ignoreFrames = 3;
            if (path == null) return;   // cancelled: keep the current level
            LoadDocument(LevelDocument.Load(path, RomContent.Variant), path, true);
        }
        private bool SaveExternal(bool saveAs)
        {
            FinishStroke();
            // Save As always prompts, as does a plain save for a document with no stored path.
            string? path = saveAs ? null : _state.Path;
            if (path == null)
            {
                string defaultName = _state.Name + ".kv2level";
                path = KingsValley.Engine.Platform.LevelFileDialog.Pick(true, defaultName);
                _ignoreFrames = 3;   // the dialog consumed the click
                if (path == null)
                    return false;   // cancelled: keep dirty state
                // Adds the level extension only when the chosen name has none.
                if (string.IsNullOrEmpty(Path.GetExtension(path)))
                    path += ".kv2level";
            }
            string expectedName = Path.GetFileNameWithoutExtension(path);

            // The saved document's name comes from the file name, and state is updated only after
            // Save returns. The recovery file is removed afterwards.
            new LevelDocument(expectedName, RomContent.Variant, _editor.BuildJson()).Save(path, ProtectedRoots);
            _state.Name = expectedName;
            _state.Path = Path.GetFullPath(path);
            _state.SavedJson = _editor.BuildJson();
            DeleteRecovery();

            _status = "Saved: " + Path.GetFileName(path);
            _rebuild = true;
            return true;
        }
        private void LoadTemplate(EditorTemplateSource source, int number)
        {
            // Reuse the saved-level shape: copy the stage JSON untouched,
            // labeled as an unsaved copy.
            string json = File.ReadAllText(Path.Combine(source.Directory, $"stage{number:00}.json"));
            // Names the copy after its source, e.g. "Contest 03 copy" for the contest variant or
            // "Stage 03 copy" otherwise.
            LoadDocument(LevelDocument.Parse(json, source.Variant) with
            {
                Name = (source.Variant == "msx2-contest" ? "Contest " : "Stage ") +
                       number.ToString("00") + " copy"
            });
        }
        private void NewDocument()
        {
            // Starts from the current document's JSON so untouched fields carry over, then
            // replaces the stage content. The grid gets a single room 1 at row 3, column 3. Its
            // rows mark '#' where x is below 2 or at least 30, or y below 2 or at least 22, and
            // '.' elsewhere.
            var source = JsonNode.Parse(_editor.BuildJson())!;
            source["stage"] = 1;
            var rows = new JsonArray();
            for (int row = 0; row < 8; row++)
                rows.Add(new JsonArray(Enumerable.Range(0, 8)
                    .Select(col => JsonValue.Create(row == 3 && col == 3 ? 1 : 0)).ToArray()));
            source["roomGrid"] = rows;
            source["rooms"] = new JsonArray(new JsonObject
            {
                ["index"] = 1,
                ["rows"] = new JsonArray(Enumerable.Range(0, Rows).Select(y => JsonValue.Create(
                    new string(Enumerable.Range(0, Columns).Select(x =>
                        x < 2 || x >= 30 || y < 2 || y >= 22 ? '#' : '.').ToArray()))).ToArray())
            });
            // All object lists are emptied so nothing from the previous stage remains.
            foreach (string name in new[] { "items", "coffins", "mechanisms", "soulStones", "ladders", "goldenLadders" })
                source[name] = new JsonArray();
            source["playerStart"] = new JsonObject { ["room"] = 1, ["x"] = Columns, ["y"] = 160 };
            source["exitDoor"] = new JsonObject { ["room"] = 1, ["x"] = 208, ["y"] = 144, ["w"] = 4, ["h"] = 4 };
            LoadDocument(new LevelDocument("Untitled", RomContent.Variant, source.ToJsonString()));
        }

        /// <summary>
        /// Logs the launch and times it, then validates the built JSON and sets the return hint
        /// before entering play-test.
        /// </summary>
        private void Test()
        {
            EditorPerformanceLog.Input("Test",
                $"stage={_editor._doc.Number} room={_editor.RoomNumber}");
            using var _ = EditorPerformanceLog.Measure("test.launch");
            FinishStroke();
            LevelDocument.Validate(_editor.BuildJson());
            _status = "Test mode: press Escape or F5 to return to the editor.";
            _editor.PlayTest();
        }
    }
}
}
