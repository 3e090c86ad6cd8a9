/*
 * Hosts the in-game stage editor, which either resumes a design handed back from a play-test or
 * loads a stage chosen by environment variable or the last-edited number. EditorRenderer holds the
 * editable StageDocument and a per-room texture cache that edits only mark stale, so a room is
 * rebuilt lazily when it is next drawn. Its nested Workspace owns input, the UI tree and overlays,
 * and receives each frame's update. Saving validates JSON, writes a temporary file and moves it
 * over the slot file. Play-test stores the design and room in statics and navigates to the level
 * scene, so OnInitialize can hand the design back once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gum.Animation;
using Gum.DataTypes;
using Gum.DataTypes.Variables;
using Gum.Forms.DefaultVisuals;
using Gum.GueDeriving;
using Gum.Managers;
using KernSmith;
using KernSmith.MonoGameGum;
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

/// <summary>The in-game stage editor (STAGE_CONTRACT.md).
///
/// Work happens directly on the stage. Ctrl+C/Ctrl+V copy/paste rectangular regions. Save writes a custom stage file
/// only after its checks pass; Play-test runs the current design.</summary>
public partial class EditorScene : SceneBase
{
    // One shared stage session can be returned to as well as passed to play-test.
    public static StageDefinition? LastEditedStageDef { get; set; }
    /// <summary>
    /// Fallback stage for a fresh editor when the environment variable is absent or not a number;
    /// PlayTest overwrites it with the document's number.
    /// </summary>
    public static int LastEditedStageNumber { get; set; } = 1;
    /// <summary>
    /// One-based room passed to the renderer, which clamps it into the stage's room range.
    /// </summary>
    public static int LastEditedRoom { get; set; } = 1;
    /// <summary>
    /// While _loadingTemplate is true, OnGfxVariantChanged skips the reload. _resumeWorkspace
    /// records at init whether a design was handed back; the renderer reads it when attached to
    /// decide whether to restore _workspaceState.
    /// </summary>
    bool _loadingTemplate, _resumeWorkspace;
    /// <summary>
    /// Static, so it outlives this scene instance; a new Workspace receives it only when resuming.
    /// </summary>
    static WorkspaceState? _workspaceState;

    // Exceptions that editor save/load/template actions treat as recoverable.
    internal static bool IsRecoverableEditorAction(Exception ex)
        => ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or System.Text.Json.JsonException or FormatException;

    protected override void OnInitialize()
    {
        // Starts the editor performance log, tagged with the current content variant.
        EditorPerformanceLog.Start($"variant={RomContent.Variant}");
        using var initializeTiming = EditorPerformanceLog.Measure("scene.editor_initialize");
        // Must be read before the hand-back below clears LastEditedStageDef, or a resumed session
        // would discard its saved workspace state.
        _resumeWorkspace = LastEditedStageDef != null;
        if (LastEditedStageDef is { } returning)
        {
            // One-shot hand-back from a play-test.
            LastEditedStageDef = null;
            // The returning design keeps the stage number and room recorded by PlayTest.
            var entity = AddEntity(new Entity("editor"));
            entity.AddComponent(new EditorRenderer(returning, LastEditedStageNumber, LastEditedRoom));
            return;
        }

        // The editor-specific variable wins; the second is used only when the first is unset.
        var fromEnv = Environment.GetEnvironmentVariable("KINGSVALLEY_EDITOR_STAGE")
                      ?? Environment.GetEnvironmentVariable("KINGSVALLEY_LEVEL");
        // A parsed value is clamped, so "0" gives stage 1 and "99" gives RomContent.StageCount; an
        // unset or non-numeric value falls back to LastEditedStageNumber.
        int stageNumber = int.TryParse(fromEnv, out var n)
            ? Math.Clamp(n, 1, RomContent.StageCount)
            : LastEditedStageNumber;

        // Fresh design: the loaded stage.
        StageDefinition stage = StageLoader.Load(RomContent.LevelsDirectory, stageNumber);

        // The entity name "editor" must match the lookup in OnGfxVariantChanged.
        var editor = AddEntity(new Entity("editor"));
        editor.AddComponent(new EditorRenderer(stage, stageNumber, LastEditedRoom));
    }

    public override void OnGfxVariantChanged()
    {
        if (_loadingTemplate) return;
        // Finds the renderer by the entity name used in both branches of OnInitialize; if it is
        // absent, nothing is reloaded.
        var renderer = FindEntity("editor")?.GetComponent<EditorRenderer>();
        renderer?.ReloadGraphics();
    }

    // Live working copy of the current design being authored.
    private sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        /// <summary>
        /// Zero-based room index; RoomNumber adds one for the document, cache and texture keys.
        /// </summary>
        private int _room;
        private StageDocument _doc;
        /// <summary>
        /// Cache keyed by one-based room number; it only holds rooms that have been drawn since the
        /// last dispose.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _roomTextures = new();
        /// <summary>
        /// Rooms whose cached texture is stale; only the current room is rebuilt, and other marks
        /// wait until that room is shown.
        /// </summary>
        private readonly HashSet<int> _invalidRooms = new();
        private RoomBackgroundBuilder? _bgBuilder;
        /// <summary>
        /// 32 columns by 24 rows of 8 px cells give a 256 by 192 playfield; Bounds adds height to
        /// 212.
        /// </summary>
        private const int Columns = 32, Rows = 24, Cell = 8;
        private bool _showGrid, _isEraser;
        /// <summary>
        /// Save slots run from 1 to this value.
        /// </summary>
        private const int MaximumCustomSlots = 10;
        private int Pyramid => _doc.Pyramid;
        private EditorTool _tool = EditorTool.Wall;
        // Per-category selection: enemy kinds, mechanic kinds, item kinds.
        // Separate values so switching between categories never clobbers the in-progress pick of another.
        private readonly Dictionary<EditorTool, int> _sub =
            new() { [EditorTool.Enemy] = 0, [EditorTool.Mechanism] = 0, [EditorTool.Item] = 0 };
        private EditorRenderer.Workspace? _workspace;
        private bool _renderWorkspaceRoom, _renderPlain;

        /// <summary>
        /// Assigns _doc here as well, although ApplyLoadedStage rebuilds it and then applies the
        /// stage number and clamps the starting room.
        /// </summary>
        public EditorRenderer(StageDefinition stage, int stageNumber = 1, int initialRoom = 1)
        {
            _doc = StageDocument.From(stage);
            ApplyLoadedStage(stage, stageNumber, initialRoom);
        }

        private void EnsureRoomTextures()
        {
            // Remove both tests and clears the stale mark, so a rebuild here consumes it.
            var invalidated = _invalidRooms.Remove(RoomNumber);
            if (!_roomTextures.ContainsKey(RoomNumber) || invalidated)
                BuildRoomTexture(RoomNumber);
        }

        /// <summary>
        /// Marks only; several edits before the next draw cost one rebuild. The workspace is also
        /// told, so its whole-stage view can refresh that room.
        /// </summary>
        private void UpdateRoomTexture(int roomId)
        {
            _invalidRooms.Add(roomId);
            _workspace?.InvalidateWorldRoom(roomId);
        }

        private void BuildRoomTexture(int roomId)
        {
            using var buildTiming = EditorPerformanceLog.Measure(
                "room.assemble_upload", $"stage={_doc.Number} room={roomId} pyramid={Pyramid}");
            // Created on first use and kept across rebuilds; ReloadGraphics resets it.
            _bgBuilder ??= new RoomBackgroundBuilder(Nez.Core.GraphicsDevice);

            // An id outside 1..RoomCount stores nothing, so Render falls back to a black fill.
            if (roomId < 1 || roomId > _doc.RoomCount) return;

            // The previous texture, if any, is handed to the builder together with the room's
            // cells, ladders and mechanisms.
            _roomTextures.TryGetValue(roomId, out var existing);
            _roomTextures[roomId] = _bgBuilder.BuildCustomRoomTexture(
                Pyramid, _doc.Number, roomId, _doc.Cells(roomId), _doc.Ladders, _doc.GoldenLadders,
                _doc.Mechanisms, existing);
        }

        private void DisposeRoomTextures()
        {
            foreach (var texture in _roomTextures.Values) texture?.Dispose();
            _roomTextures.Clear();
            _invalidRooms.Clear();
        }

        /// <summary>
        /// Resets the builder and drops every cached texture, but rebuilds only the current room;
        /// the others are rebuilt when visited because they are no longer cached.
        /// </summary>
        public void ReloadGraphics()
        {
            _bgBuilder?.Reset();
            DisposeRoomTextures();
            EnsureRoomTextures();
            _workspace?.OnGraphicsReloaded();
        }

        private void AddRoomAt(int gridX, int gridY)
        {
            // A result of 0 means no room was added; otherwise the new one-based id is selected,
            // e.g. id 5 sets _room to 4.
            var newId = _doc.AddRoom(gridX, gridY);
            if (newId == 0) return;
            _room = newId - 1;
            UpdateRoomTexture(newId);
        }

        private void ApplyLoadedStage(StageDefinition stage, int stageNumber, int room = 1)
        {
            DisposeRoomTextures();
            _doc = StageDocument.From(stage);
            // The caller's stage number is authoritative here.
            _doc.Number = stageNumber;
            // Converts to a zero-based index and clamps it: room 0 gives index 0; room 9 in a
            // six-room stage gives index 5.
            _room = Math.Clamp(room - 1, 0, _doc.RoomCount - 1);
            EnsureRoomTextures();
        }

        public void SaveToSlot(int slot)
        {
            // Out-of-range slots are clamped: 0 becomes 1 and 15 becomes 10.
            slot = Math.Clamp(slot, 1, MaximumCustomSlots);
            var json = BuildJson();
            // Write only after validation; a failed or interrupted save preserves the previous custom file.
            LevelDocument.Validate(json);
            // Slot 3 becomes custom_stage_03.json in the custom levels directory.
            var path = Path.Combine(RomContent.CustomLevelsDirectory, $"custom_stage_{slot:D2}.json");
            // Case-insensitive prefix check: if the target path lies under the levels directory,
            // the save throws before writing anything.
            if (path.StartsWith(RomContent.LevelsDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Operation blocked: the cartridge levels are protected from writing.");
            // A unique temporary name keeps saves from colliding with each other or with leftover
            // files; the overwriting move then replaces the slot file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, json);
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only removes it when
                // the write or move failed.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            Console.WriteLine($"[Editor] Saved to {path} ({json.Length} bytes, slot {slot})");
        }

        public override RectangleF Bounds => new(0, 0, 256, 212);

        /// <summary>
        /// Clamps the index so that an out-of-range _room still reads an existing room's cells.
        /// </summary>
        private TerrainKind[] Cells => _doc.Cells(Math.Clamp(_room, 0, _doc.RoomCount - 1) + 1);
        private int RoomNumber => _room + 1;

        /// <summary>
        /// All per-frame input handling is delegated to the workspace; without one, nothing
        /// updates.
        /// </summary>
        public void Update() => _workspace?.Update();

        private void EraseAt(int cx, int cy)
        {
            _doc.Erase(RoomNumber, cx, cy);
            // Marks the edited room stale so the next draw rebuilds its texture.
            UpdateRoomTexture(RoomNumber);
        }

        // ------------------------------------------------------------------ render
        private static string ItemSprite(ItemKind kind) =>
            kind switch
            {
                ItemKind.Knife => "knife",
                ItemKind.Boomerang => "boomerang",
                ItemKind.Shovel => "shovel",
                ItemKind.Pickaxe => "pickaxe",
                ItemKind.Hammer => "hammer",
                ItemKind.Drill => "drill",
                _ => "knife",
            };

        // Editor sprite per enemy kind; the MSX1 flavour picks different sheets.
        private static string EditorEnemySprite(EnemyKind kind)
        {
            // Only Guard and Rock change sheet with the flavour: Guard uses sheet 3 on MSX1 and 2
            // otherwise, Rock uses 4 and 6.
            bool msx1 = RomContent.Flavor == ArtFlavor.Msx1;
            return kind switch
            {
                EnemyKind.Guard => $"enemy_t{(msx1 ? 3 : 2)}_07",
                EnemyKind.Rock => $"enemy_t{(msx1 ? 4 : 6)}_17",
                EnemyKind.GoldMummy => "enemy_t2_00",
                _ => "enemy_t1_00",
            };
        }

        /// <summary>
        /// Pyramid 3 gives "coffin_p3".
        /// </summary>
        private static string CoffinSprite(int pyramid) => $"coffin_p{pyramid}";

        // One glyph over a sprite: fill the patch black first, then print one yellow letter.
        private static void KindBadge(Batcher batcher, string letter, int x, int y)
        {
            // A 10 by 10 black patch, with the letter inset by 1 px so it reads over any sprite.
            MsxScreen.Fill(batcher, new Rectangle(x, y, 10, 10), Color.Black);
            MsxScreen.Text(batcher, letter, x + 1, y + 1, Color.Yellow);
        }

        private StageDefinition CurrentDefinition() => _doc.ToDefinition();

        private string BuildJson()
        {
            // Times the snapshot and serialisation, tagged with the room count.
            using var snapshotTiming = EditorPerformanceLog.Measure("document.snapshot", $"rooms={_doc.RoomCount}");
            return StageJsonWriter.Write(CurrentDefinition(), RomContent.Variant);
        }

        private void PlayTest()
        {
            // Serialises and parses again, so the play-test receives the design in the same form a
            // saved file would produce.
            var def = StageLoader.Parse(BuildJson());
            // The workspace records its test state before the statics that OnInitialize reads on
            // return are filled in.
            _workspace?.RememberForTest();
            LastEditedStageDef = def;
            LastEditedStageNumber = _doc.Number;
            LastEditedRoom = RoomNumber;
            // The level scene runs this definition in place of a loaded stage.
            GameNavigation.StageOverride = def;
            Console.WriteLine($"[Editor] play-test: stage {def.Number}, {def.Rooms.Count} rooms, " +
                              $"start R{def.PlayerStart.Room} ({def.PlayerStart.X},{def.PlayerStart.Y}), " +
                              $"{def.SoulStones.Count} gems");
            GameNavigation.GoTo(GameSceneId.Level);
        }

        // ------------------------------------------------------------------ draw
        public override void Render(Batcher batcher, Camera camera)
        {
            // Draws nothing until _renderWorkspaceRoom is set.
            if (!_renderWorkspaceRoom) return;

            EnsureRoomTextures();

            var pyramid = Pyramid;

            // A missing or disposed texture, e.g. for an out-of-range room, is replaced by a black
            // 256 by 212 fill.
            if (_roomTextures.TryGetValue(RoomNumber, out var tex) && tex != null && !tex.IsDisposed)
                batcher.Draw(tex, Vector2.Zero, Color.White);
            else
                MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);

            // Soft 8 px cell grid (subtle, only drawn on playfield)
            if (_showGrid && !_renderPlain)
            {
                // 33 vertical lines at x = 0..256 and 25 horizontal lines at y = 0..192, each 1 px
                // wide, in a translucent colour.
                var gridColor = new Color(28, 28, 42, 160);
                for (var x = 0; x <= Columns; x++)
                    MsxScreen.Fill(batcher, new Rectangle(x * Cell, 0, 1, Rows * Cell), gridColor);
                for (var y = 0; y <= Rows; y++)
                    MsxScreen.Fill(batcher, new Rectangle(0, y * Cell, Columns * Cell, 1), gridColor);
            }

            // Letter badges are drawn only in non-plain mode.
            DrawRoomObjects(batcher, pyramid, RoomNumber, _doc.SoulStones,
                _doc.Coffins, _doc.Items, _doc.Mechanisms, _doc.ExitDoor, _doc.PlayerStart, !_renderPlain);

            // Player start marker.
            if (_renderPlain) return;
            var ps = _doc.PlayerStart;
            // The outline starts 1 px left of and 9 px above the start point, enclosing the player
            // sprite that DrawRoomObjects draws 8 px up.
            if (ps.Room == RoomNumber)
                Outline(batcher, new Rectangle(ps.X - 1, ps.Y - 9, 18, 26), Color.Cyan);
            // Drawn last, so the workspace overlay sits above the room and its objects.
            _workspace?.DrawCanvasOverlay(batcher);
        }

        // Room content drawn over the room texture.
        private static void DrawRoomObjects(
            Batcher batcher, int pyramid, int room,
            IReadOnlyList<StagePoint> stones, IReadOnlyList<CoffinDefinition> coffins,
            IReadOnlyList<ItemDefinition> items, IReadOnlyList<MechanismDefinition> mechanisms,
            DoorDefinition exitDoor, StagePoint start, bool labels = false)
        {
            var p = pyramid;
            // The exit door and its studs appear only in the door's own room.
            var exit = exitDoor.Position;
            var exitRoom = exit.Room;
            if (exitRoom == room)
            {
                MsxScreen.Draw(batcher, $"door_f0_p{p}", exit.X, exit.Y);
                // Each value packs a column in bits 0 and 1 and a row in bits 2 and 3; e.g. 6
                // gives column 2 and row 1, an offset of (16, 8).
                foreach (var sum in DoorStudLayouts.For(stones.Count))
                    MsxScreen.Draw(batcher, $"door_stud_p{p}", exit.X + (sum & 3) * 8, exit.Y + ((sum >> 2) & 3) * 8);
            }

            foreach (var stone in stones.Where(s => s.Room == room))
                MsxScreen.Draw(batcher, $"soulstone_p{p}", stone.X, stone.Y);

            foreach (var coffin in coffins.Where(c => c.Position.Room == room))
            {
                // Any other coffin kind is drawn as its enemy sprite at the stored position,
                // without the 8 px shift.
                if (coffin.Kind is EnemyKind.Mummy or EnemyKind.GoldMummy)
                {
                    // Mummy or gold mummy: drawn as a coffin 8 px up, with a letter badge for the kind.
                    MsxScreen.Draw(batcher, CoffinSprite(p), coffin.Position.X, coffin.Position.Y - 8);
                    // The badge sits 11 px right and 13 px above the position, at the coffin's
                    // upper right.
                    if (labels)
                        KindBadge(batcher, coffin.Kind == EnemyKind.Mummy ? "M" : "G", coffin.Position.X + 11, coffin.Position.Y - 13);
                }
                else
                {
                    MsxScreen.Draw(batcher, EditorEnemySprite(coffin.Kind), coffin.Position.X, coffin.Position.Y);
                }
            }

            foreach (var item in items.Where(i => i.Position.Room == room))
                MsxScreen.Draw(batcher, ItemSprite(item.Kind), item.Position.X, item.Position.Y);

            // Only movable blocks are drawn here; other mechanism kinds are passed to the room
            // texture builder. On other flavours, i = 0..3 places tiles at offsets (0,0), (8,0),
            // (0,8) and (8,8).
            foreach (var m in mechanisms.Where(m => m.Position.Room == room && m.Kind == MechanismKind.MovableBlock))
            {
                // MSX1: a single movable-block sprite in the pyramid's own colour.
                if (RomContent.Flavor == ArtFlavor.Msx1)
                    MsxScreen.Draw(batcher, $"movable_block_p{p}", m.Position.X, m.Position.Y);
                else
                    // Other flavours: four 8 px soft tiles laid out 2×2.
                    for (var i = 0; i < 4; i++)
                        MsxScreen.Draw(batcher, $"soft_p{p}_{i}", m.Position.X + (i % 2) * 8, m.Position.Y + (i / 2) * 8);
            }

            // The player sprite is drawn 8 px above the start point.
            if (start.Room == room)
                MsxScreen.Draw(batcher, "vick_s0_00", start.X, start.Y - 8);
        }

        /// <summary>
        /// Four 1 px strips; using Bottom - 1 and Right - 1 keeps the border inside the rectangle.
        /// </summary>
        private static void Outline(Batcher batcher, Rectangle r, Color color)
        {
            MsxScreen.Fill(batcher, new Rectangle(r.X, r.Y, r.Width, 1), color);
            MsxScreen.Fill(batcher, new Rectangle(r.X, r.Bottom - 1, r.Width, 1), color);
            MsxScreen.Fill(batcher, new Rectangle(r.X, r.Y, 1, r.Height), color);
            MsxScreen.Fill(batcher, new Rectangle(r.Right - 1, r.Y, 1, r.Height), color);
        }

        public override void OnAddedToEntity()
        {
            base.OnAddedToEntity();
            // The workspace is created here rather than in the constructor because it needs the
            // owning scene, whose _resumeWorkspace decides whether saved state is restored.
            _workspace = new Workspace(this, ((EditorScene)Entity.Scene)._resumeWorkspace ? _workspaceState : null);
        }

        public override void OnRemovedFromEntity()
        {
            // The workspace is disposed first, then every cached texture, so nothing keeps drawing
            // with released resources.
            _workspace?.Dispose();
            _workspace = null;
            foreach (var tex in _roomTextures.Values)
                tex.Dispose();
            _roomTextures.Clear();
            // The builder is reset, not discarded, so a later build can reuse it.
            _bgBuilder?.Reset();
            base.OnRemovedFromEntity();
        }

        private sealed partial class Workspace : IDisposable
        {
            private readonly EditorRenderer _editor;
            private readonly WorkspaceState _state;
            /// <summary>
            /// Off-screen target held for the workspace's lifetime; Dispose releases it.
            /// </summary>
            private readonly RenderTarget2D _preview;
            private readonly Batcher _batcher;
            private ContainerRuntime? _root;
            private EditorWorkspaceLayout _layout;
            private Point _size;
            private bool _overview;
            private MouseState _mouse, _previousMouse;
            private KeyboardState _keys, _previousKeys;
            private Point? _hoverCell;
            private int _category, _zoom;
            private string _stroke;
            private Rectangle? _selection;
            private Point? _selectionStart;
            /// <summary>
            /// Cell where a Ctrl+V paste of _clipboard is placed.
            /// </summary>
            private Point _pasteAt;
            // Workspace-only rectangular clipboard (Ctrl+C / Ctrl+V).
            private ClipboardRegion? _clipboard;
            private float _recoveryTimer;
            private string? _modal;
            /// <summary>
            /// Action held back while _modal is open, run only once the dialog is confirmed.
            /// </summary>
            private Action? _pending;
            private int _templateSource;
            /// <summary>
            /// _dirty tracks unsaved edits; _slotSave marks a pending save to a slot.
            /// </summary>
            private bool _slotSave, _dirty;
            private int _probeFrame;
            private ObjectDrag? _drag; // active left-drag on a selected enemy/item token (null otherwise)

            private bool _templateCards;

            private bool _templateLarge;

            private int _templatePage;

            /// <summary>
            /// Optional room and rectangle used to highlight a reported problem.
            /// </summary>
            private (int Room, Rectangle Rect)? _issueMarker;
            private int _reviewProbeUpdates;

            const int ArtBudgetMilliseconds = 12;
            /// <summary>
            /// Separate background builder for the workspace's own room art; _artRebuildAt
            /// schedules the next rebuild of _artRoom.
            /// </summary>
            private RoomBackgroundBuilder _artBuilder;
            private RenderTarget2D? _artRoom;
            private long _artRebuildAt;
            private RenderTarget2D? _stageMapTarget;
            /// <summary>
            /// Set when an edit makes the cached stage map stale.
            /// </summary>
            private bool _stageMapDirty;
            private RenderTarget2D? _worldCanvas;
            private bool _panning;
            private Point _panPointer;
            private int _hoverRoom, _selectionRoom;
            private Point? _worldStrokeLast; // last canvas cell of the current drag stroke
            private int _worldEditProbeUpdates;

            /// <summary>
            /// Static, so both values persist across Workspace instances within the process.
            /// </summary>
            private static bool _probeTestLaunched;
            private static float _probeExpectedScale;

            // The single pointer->UI-space mapping every handler here reads.
            private Point Pointer
            {
                get
                {
                    // Window client size and back-buffer size can differ, so both are passed to
                    // convert the mouse position into UI coordinates.
                    var c = Nez.Core.Instance.Window.ClientBounds;
                    var p = Nez.Core.GraphicsDevice.PresentationParameters;
                    return EditorWorkspaceLayout.ToUiPoint(_mouse.Position, new Point(c.Width, c.Height),
                        new Point(p.BackBufferWidth, p.BackBufferHeight));
                }
            }
        }
    }
}
