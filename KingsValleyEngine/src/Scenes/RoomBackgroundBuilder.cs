/*
 * Builds the background texture for the current room of a stage session, taking one of three paths
 * on each Update: a custom-room path when a stage override is active, a native MSX1 path that
 * starts from a per-room screen dump, and an MSX2 path that assembles the room from block tables,
 * mural codes, decorations and a JSON palette. Each path keeps a record of what it last drew
 * (room, map version, crumble, mechanism phases, animation changes) and redraws only when that
 * record differs. The MSX1 path patches a copy of the dump by painting mural atlas cells over
 * cleared terrain, the crumbling hole, coffins, the exit door and mechanism footprints, then
 * overlays mechanism phase tiles. Asset tables and mechanism tiles load lazily and stay cached;
 * mechanism tile caches are dropped when the pyramid changes, and Reset disposes everything so the
 * next call reloads.
 */
using KingsValley.Core.Rooms;
using KingsValley.Core.Screens;
using KingsValley.Core.Stages;
using KingsValley.Core.Gameplay;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Holds one GraphicsDevice and rewrites its textures in place with SetData across frames; the MSX1
/// texture is replaced when the stage or room changes.
/// </summary>
public sealed class RoomBackgroundBuilder
{
    /// <summary>
    /// Disposes the JSON documents and textures it owns and clears the lazy caches and their loaded
    /// flags, so the next Update or BuildCustomRoomTexture reloads assets from disk and redraws.
    /// </summary>
    public void Reset()
    {
        _customAnimationTime = 0f;
        _blocks = null;
        _murals?.Dispose();
        _murals = null;
        _decorations?.Dispose();
        _decorations = null;
        _palettes?.Dispose();
        _palettes = null;
        _animations?.Dispose();
        _animations = null;
        _animator = null;
        _texture?.Dispose();
        _texture = null;
        _customTexture?.Dispose();
        _customTexture = null;
        // The (-1, -1, -1) key matches no real key, so the next custom build is not skipped.
        _customKey = (-1, -1, -1);
        _msx1Texture?.Dispose();
        _msx1Texture = null;
        _msx1Stage = -1;
        _msx1Room = -1;
        _msx1Editor = null;
        _msx1BasePixels = null;
        _msx1Pixels = null;
        _msx1Palette = null;
        _msx1Murals = null;
        _msx1CleanDoor = null;
        _msx1Animator = null;
        // Cleared so a missing-dump warning is printed again for the same room after a reset.
        _msx1Warned = (-1, -1);
        _mechanismPhaseTilesLoaded = false;
        _mechanismPhaseTiles = null;
        _mechanismTile4Loaded = false;
        _mechanismTile4 = null;
        _mechanism2PhaseTilesLoaded = false;
        _mechanism2PhaseTiles = null;
    }
    /// <summary>
    /// Reusable colour buffer for the MSX2 path, laid out row by row with 256 pixels per row, so
    /// pixel (x, y) is at y * 256 + x.
    /// </summary>
    private readonly Color[] _pixels = new Color[256 * 192];
    private int _msx1Stage = -1;
    private int _msx1Room = -1;
    private static string RoomsDir => Assets.RomContent.RoomsDirectory;
    /// <summary>
    /// Record of the last custom-room draw. Despite its element names, Update stores the room, the
    /// map version and a mechanism phase hash in it, in that order.
    /// </summary>
    private (int Pyramid, int Stage, int Room) _customKey = (-1, -1, -1);
    /// <summary>
    /// Last stage and room reported as missing an MSX1 dump, so the console message appears once
    /// per room rather than on every frame.
    /// </summary>
    private (int Stage, int Room) _msx1Warned = (-1, -1);
    /// <summary>
    /// These record the session state used for the last MSX1 draw; -1 makes the next comparison in
    /// UpdateMsx1 see a change.
    /// </summary>
    private int _msx1MapVersion = -1;
    /// <summary>
    /// Compared with Msx1OpaqueBackdrop to notice a switch between opaque and transparent object
    /// drawing.
    /// </summary>
    private bool _msx1OpaqueObjects = true;
    private int _msx1MechanismPhaseSum = -1;
    private int _msx1SoulStoneCount = -1;
    private int _msx1ItemCount = -1;
    /// <summary>
    /// Resolves to the same folder as RoomsDir, so both choices in EnsureLoaded look in one place.
    /// </summary>
    private static string SharedRoomsDir => RoomsDir;

    /// <summary>
    /// Chooses between the two cell restorers: when the room authored a ladder at this cell and the
    /// live map still reports a ladder at its top-left pixel, the cell gets the striped soft
    /// pattern; otherwise it gets the mural atlas. Cells index a 32-column grid, so cell (col, row)
    /// starts at pixel (col * 8, row * 8).
    /// </summary>
    private void RestoreMsx1Cell(
        int col, int row, int pyr, StageSession s)
    {
        if (s.Definition.Room(s.CurrentRoom).Cells[row * 32 + col]
            == TerrainKind.Ladder && s.Map.At(col * 8, row * 8)
            == TerrainKind.Ladder)
        {
            RestoreMsx1SoftCell(col, row);
            return;
        }
        RestoreMsx1MuralCell(col, row, pyr);
    }

    private void RestoreMsx1SoftCell(int col, int row)
    {
        // Needs both the working pixels and a palette from a decoded dump; before the first dump
        // it does nothing.
        if (_msx1Pixels == null || _msx1Palette == null) return;
        for (int dy = 0; dy < 8; dy++)
        {
            int py = row * 8 + dy;
            if (py < 0 || py >= 192) continue;
            // Each 8-pixel row picks a palette index: rows 0, 2, 4 and 6 use 11, rows 1, 3 and 5
            // use 10, and row 7 uses 1. An index past the end of the palette falls back to black.
            byte index = dy == 7 ? (byte)1 : (dy % 2 == 0 ? (byte)11 : (byte)10);
            var colour = index < _msx1Palette.Length
                ? _msx1Palette[index] : Color.Black;
            for (int dx = 0; dx < 8; dx++)
            {
                int px = col * 8 + dx;
                if (px >= 0 && px < 256)
                    _msx1Pixels[py * 256 + px] = colour;
            }
        }
    }

    /// <summary>
    /// Copies one 8x8 cell from the pyramid's mural atlas into the target buffer, which is the MSX1
    /// working pixels unless another buffer is given. The atlas is 64 pixels wide and 32 high,
    /// eight cells by four, and repeats across the screen: for col 10, row 5 the source cell is
    /// column 2, row 1, read at atlas offset (8 + dy) * 64 + 16 + dx.
    /// </summary>
    private void RestoreMsx1MuralCell(
        int col, int row, int pyr, Color[] targetPixels = null)
    {
        var target = targetPixels ?? _msx1Pixels;
        // Returns when no dump or atlas is loaded or pyr lies outside 1 to the number of atlases,
        // leaving the pixels unchanged.
        if (target == null || _msx1Palette == null
            || _msx1Murals == null || pyr < 1 || pyr > _msx1Murals.Length)
            return;

        int srcColumn = col % 8;
        int srcRow = row % 4;
        byte[] atlas = _msx1Murals[pyr - 1];
        for (int dy = 0; dy < 8; dy++)
        {
            int py = row * 8 + dy;
            if (py < 0 || py >= 192) continue;
            int atlasRow = srcRow * 8 + dy;
            for (int dx = 0; dx < 8; dx++)
            {
                int px = col * 8 + dx;
                if (px < 0 || px >= 256) continue;
                int atlasColumn = srcColumn * 8 + dx;
                byte index = atlas[atlasRow * 64
                    + atlasColumn];
                var colour = index < _msx1Palette.Length
                    ? _msx1Palette[index] : Color.Black;
                target[py * 256 + px] = colour;
            }
        }
    }

    /// <summary>
    /// Paints one 8x8 block of the clean exit door over the door whose top-left is (doorX, doorY).
    /// The door table is 32x32, so blocks 0 to 15 address a 4x4 grid: the low two bits pick the
    /// column and the next two the row, so block 6 reads from source (16, 8).
    /// </summary>
    private void RestoreMsx1CleanDoorBlock(int doorX, int doorY, int block)
    {
        if (_msx1Pixels == null || _msx1Palette == null) return;
        // The door table loads on first need and is checked for size; a missing or wrongly sized
        // file throws rather than drawing a partial door.
        if (_msx1CleanDoor == null)
        {
            string path = Assets.RomContent.RoomSupportPath(
                "door_clean.bin");
            if (!File.Exists(path))
                throw new InvalidDataException(
                    "The native MSX1 clean door table is missing.");
            _msx1CleanDoor = ScreenAssembler.DecodeFile(path);
            if (_msx1CleanDoor.Width != 32
                || _msx1CleanDoor.Height != 32)
                throw new InvalidDataException(
                    "The native clean door table must be 32 by 32 pixels.");
        }
        int srcX = (block & 3) * 8;
        int srcY = ((block >> 2) & 3) * 8;
        for (int dy = 0; dy < 8; dy++)
        for (int dx = 0; dx < 8; dx++)
        {
            int x = doorX + srcX + dx;
            int y = doorY + srcY + dy;
            // Pixels off the 256x192 screen are skipped, so a door at the edge is clipped.
            if (x < 0 || x >= 256 || y < 0 || y >= 192) continue;
            byte index = _msx1CleanDoor.Indices[(srcY + dy) * 32
                + srcX + dx];
            var colour = _msx1CleanDoor.Palette[index];
            _msx1Pixels[y * 256 + x] = new Color(
                colour.R, colour.G, colour.B, colour.A);
        }
    }

    /// <summary>
    /// Sixteen-pixel-wide case of BlitMsx1TileWide.
    /// </summary>
    private static void BlitMsx1Tile(
        Color[] pixels, byte[] tile, int x, int y, Color[] palette)
    {
        BlitMsx1TileWide(pixels, tile, x, y,
            16, palette);
    }

    /// <summary>
    /// Draws a packed 4-bit tile straight into a colour buffer: each byte holds two pixels, high
    /// nibble on the left. Height comes from the data length, so a 192-byte tile 16 wide gives 192
    /// * 2 / 16 = 24 rows, and an empty tile draws nothing.
    /// </summary>
    private static void BlitMsx1TileWide(
        Color[] pixels, byte[] tile, int x, int y, int width, Color[] palette)
    {
        if (palette == null) return;
        int height = tile.Length * 2 / width;
        for (int dy = 0; dy < height; dy++)
        {
            int py = y + dy;
            if (py < 0 || py >= 192) continue;
            for (int dx = 0; dx < width; dx++)
            {
                int px = x + dx;
                if (px < 0 || px >= 256) continue;
                byte packed = tile[dy * (width / 2) + dx / 2];
                byte index = (byte)(dx % 2 == 0 ? packed >> 4 : packed & 0x0F);
                // Index 0 is transparent and leaves the buffer as it was; indices past the palette
                // are skipped as well.
                if (index == 0) continue;
                if (index < palette.Length)
                    pixels[py * 256 + px] = palette[index];
            }
        }
    }

    /// <summary>
    /// Returns the MSX1 texture for a room, or null when its screen dump file is absent. A stage or
    /// room change decodes the dump into base pixels and a palette; then, whenever room,
    /// animations, map, crumble, mechanism phases, collectible counts or backdrop mode differ from
    /// the last draw, the working pixels are rebuilt from the base and uploaded.
    /// </summary>
    private Texture2D UpdateMsx1(StageSession s, int stage, int room)
    {
        EnsureLoaded();
        _msx1Animator ??= new Msx1PatternAnimator();
        // The pattern animator loads from the folder holding animations.json, or from RoomsDir
        // when that path has no directory part.
        _msx1Animator.EnsureLoaded(Path.GetDirectoryName(
            Assets.RomContent.RoomSupportPath("animations.json"))
            ?? RoomsDir);
        // Ten stages make up a pyramid: stage 15 gives (14 / 10) + 1 = 2.
        int pyramid = (stage - 1) / 10 + 1;
        // Time.DeltaTime is read once per call and drives the animator, which reports whether any
        // pattern changed.
        float elapsed = Time.DeltaTime;
        bool animationChanged = _msx1Animator.Update(elapsed, pyramid);
        bool changed = _msx1Texture == null
            || _msx1Stage != stage || _msx1Room != room;
        // The mural atlases load once, trying three locations in turn; if none exists the field
        // stays null and the mural restoration below is skipped.
        if (_msx1Murals == null)
        {
            string murals = Assets.RomContent.RoomSupportPath("murals.bin");
            if (!File.Exists(murals))
                murals = Path.Combine(
                    Assets.AudioBootstrap.ExtractedDirectory,
                    "Rooms", "murals.bin");
            if (!File.Exists(murals))
                murals = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Content", "RomMsx1", "Rooms", "murals.bin");
            if (File.Exists(murals))
            {
                byte[] raw = File.ReadAllBytes(murals);
                // The file is read as six atlases of 1024 packed bytes; each byte splits into two
                // palette indices, high nibble first, giving 2048 indices per atlas. Positions
                // past the end of a short file stay zero.
                _msx1Murals = new byte[6][];
                for (int i = 0; i < 6; i++)
                {
                    _msx1Murals[i] = new byte[2048];
                    for (int j = 0; j < 1024; j++)
                    {
                        int rawIndex = i * 1024 + j;
                        if (rawIndex >= raw.Length) continue;
                        byte packed = raw[rawIndex];
                        _msx1Murals[i][j * 2] = (byte)(packed >> 4);
                        _msx1Murals[i][j * 2 + 1] = (byte)(packed & 0x0F);
                    }
                }
            }
        }
        if (changed)
        {
            // Dumps are named by two-digit stage and room; stage 3, room 1 reads
            // dumps/s03_r01.bin.
            string path = Path.Combine(RoomsDir, "dumps",
                $"s{stage:D2}_r{room:D2}.bin");
            // Returning before any field is touched keeps the previous texture and the recorded
            // stage and room, so the next call tries the load again.
            if (!File.Exists(path)) return null;
            ScreenData screen = ScreenAssembler.Decode(
                File.ReadAllBytes(path));
            // The pixel buffers are sized from the first dump decoded and reused afterwards, so
            // later dumps are expected to have the same dimensions.
            _msx1BasePixels ??= new Color[screen.Width * screen.Height];
            _msx1Pixels ??= new Color[screen.Width * screen.Height];
            _msx1Palette = new Color[screen.Palette.Length];
            for (int i = 0; i < screen.Palette.Length; i++)
            {
                var colour = screen.Palette[i];
                _msx1Palette[i] = new Color(colour.R, colour.G, colour.B, colour.A);
            }
            for (int i = 0; i < screen.Width * screen.Height; i++)
            {
                // Only the low four bits of each stored index select a colour.
                var colour = screen.Palette[screen.Indices[i] & 0x0F];
                _msx1BasePixels[i] = new Color(colour.R, colour.G, colour.B,
                    colour.A);
            }
            // The texture is replaced rather than rewritten because its size comes from the dump
            // just decoded.
            _msx1Texture?.Dispose();
            _msx1Texture = new Texture2D(_device, screen.Width, screen.Height);
            _msx1Stage = stage;
            _msx1Room = room;
            // Clearing the recorded session state means it is taken fresh from the session once
            // this room's first draw completes.
            _msx1MapVersion = -1;
            _msx1Crumble = null;
            _msx1MechanismPhaseSum = -1;
            _msx1SoulStoneCount = -1;
            _msx1ItemCount = -1;
        }

        // Folds each mechanism's phase, plus 100 when spent, into one number used only to notice
        // change. With two live mechanisms at phases 2 and 1: 0 * 7 + 2 = 2, then 2 * 7 + 1 = 15.
        int mechanismPhaseSum = 0;
        foreach (var mech in s.RoomMechanisms)
            mechanismPhaseSum = mechanismPhaseSum * 7
                + s.MechanismPhase(mech)
                + (s.IsMechanismSpent(mech) ? 100 : 0);
        bool mapChanged = _msx1MapVersion != s.MapVersion;
        bool crumbleChanged = _msx1Crumble != s.Crumble;
        bool phasesChanged = _msx1MechanismPhaseSum != mechanismPhaseSum;
        bool collectiblesChanged = _msx1SoulStoneCount != s.SoulStones.Count
            || _msx1ItemCount != s.Items.Count;
        // Switching the opaque-backdrop setting forces a redraw because it decides which mural
        // cells are restored below.
        bool backdropChanged = _msx1OpaqueObjects
            != Assets.RomContent.Msx1OpaqueBackdrop;
        if (_msx1Texture != null && _msx1BasePixels != null
            && _msx1Pixels != null && (changed || animationChanged
            || mapChanged || crumbleChanged || phasesChanged
            || collectiblesChanged || backdropChanged))
        {
            // Each redraw starts again from the untouched dump, so overlays from earlier frames
            // never pile up.
            Array.Copy(_msx1BasePixels, _msx1Pixels,
                _msx1BasePixels.Length);
            string key = $"s{stage:D2}_r{room:D2}";
            // Pattern animations go on first; the mural restorations and tiles that follow are
            // drawn over them.
            _msx1Animator.Apply(key, pyramid, _msx1Pixels, _msx1Palette);
            // All restorations and mechanism overlays sit inside this check, so without murals.bin
            // only the animations change the dump.
            if (_msx1Murals != null)
            {
                // Coffin cells come from dividing pixel positions by 8: a mummy coffin at (48, 96)
                // restores columns 6 and 7 on rows 11, 12 and 13.
                bool classicTransparentObjects =
                    !Assets.RomContent.Msx1OpaqueBackdrop;
                // Mummy and gold mummy coffins cover 2 cells across and 3 cells down, starting one
                // cell above their position. These cells are put back to mural only when objects
                // are drawn transparently.
                if (classicTransparentObjects)
                    foreach (var coffin in s.Coffins.Where(c =>
                        c.Position.Room == room
                        && (c.Kind == EnemyKind.Mummy
                        || c.Kind == EnemyKind.GoldMummy)))
                    for (int top = coffin.Position.Y - 8;
                        top < coffin.Position.Y + 16; top += 8)
                    for (int left = coffin.Position.X;
                        left < coffin.Position.X + 16; left += 8)
                        RestoreMsx1MuralCell(left / 8, top / 8, pyramid);
                // In transparent mode the exit door's 32x32 area, four cells by four, is put back
                // to mural.
                var exit = s.Definition.ExitDoor.Position;
                if (classicTransparentObjects
                    && exit.Room == room)
                {
                    for (int y = exit.Y; y < exit.Y + 32; y += 8)
                    for (int x = exit.X; x < exit.X + 32; x += 8)
                        RestoreMsx1MuralCell(x / 8, y / 8, pyramid);
                }
                // In opaque mode, stud slots from DoorStuds up to SoulStoneTotal - 1 are painted
                // with clean door blocks from the layout chosen for that total, stopping early if
                // the layout is shorter.
                if (exit.Room == room && _msx1Palette != null
                    && Assets.RomContent.Msx1OpaqueBackdrop)
                {
                    byte[] studLayout = DoorStudLayouts.For(
                        s.SoulStoneTotal);
                    for (int slot = s.DoorStuds;
                        slot < s.SoulStoneTotal && slot < studLayout.Length;
                        slot++)
                    {
                        int block = studLayout[slot];
                        RestoreMsx1CleanDoorBlock(exit.X, exit.Y, block);
                    }
                }

                // Refresh every cell the room authored as passable or
                // diggable from current logical terrain.
                var roomData = s.Definition.Room(room);
                for (int row = 0; row < 24; row++)
                for (int col = 0; col < 32; col++)
                {
                    // A cell authored as ladder or marker is restored once the map reports it
                    // empty, and an authored soft cell once it is no longer soft; the map is
                    // sampled at the cell's top-left pixel.
                    TerrainKind authored =
                        roomData.Cells[row * 32 + col];
                    TerrainKind current = s.Map.At(col * 8, row * 8);
                    bool passable = authored == TerrainKind.Ladder
                        || authored == TerrainKind.Marker;
                    bool diggable = authored == TerrainKind.Soft;
                    if ((passable && current == TerrainKind.Empty)
                        || (diggable && current != TerrainKind.Soft))
                        RestoreMsx1MuralCell(col, row, pyramid);
                }

                // A crumble at stage 0 or above restores the hole's own cell and one neighbour:
                // the cell to the right when Floor is set, otherwise the cell below. A hole at
                // (40, 64) with Floor set restores cells (5, 8) and (6, 8).
                if (s.Crumble is { Stage: >= 0 } hole)
                {
                    int holeColumn = hole.X >> 3;
                    int holeRow = hole.Y >> 3;
                    RestoreMsx1MuralCell(holeColumn, holeRow, pyramid);
                    int holeBelowX = hole.Floor ? hole.X + 8 : hole.X;
                    int holeBelowY = hole.Floor ? hole.Y : hole.Y + 8;
                    RestoreMsx1MuralCell(holeBelowX >> 3, holeBelowY >> 3,
                        pyramid);
                }

                // Mechanism tiles are loaded lazily and shared with the MSX2 and custom-room
                // builders.
                byte[][] mechanismTiles = MechanismPhaseTiles();
                // The Unknown4 tile fetched here is 32 pixels wide and is drawn below without
                // restoring mural beneath it, so its transparent pixels show what is already in
                // the buffer.
                byte[] gate = MechanismTile4();
                foreach (var mechanism in s.RoomMechanisms)
                {
                    // Spent mechanisms get no overlay, leaving whatever the dump and the terrain
                    // restoration produced.
                    if (s.IsMechanismSpent(mechanism)) continue;
                    if (mechanism.Kind == MechanismKind.RotatingDoor
                        && mechanismTiles != null)
                    {
                        int phase = s.MechanismPhase(mechanism);
                        int column = mechanism.Position.X >> 3;
                        int row = mechanism.Position.Y >> 3;
                        // The mechanism's footprint in cells is reset to mural first so the
                        // previous phase does not show around the new tile; MechanismPhase indexes
                        // a four-entry array, so phases are expected to stay within 0 to 3.
                        for (int r = row; r < row
                            + mechanism.HeightCells; r++)
                        for (int c = column; c < column
                            + mechanism.WidthCells; c++)
                            RestoreMsx1MuralCell(c, r, pyramid);
                        BlitMsx1Tile(_msx1Pixels, mechanismTiles[phase],
                            mechanism.Position.X, mechanism.Position.Y,
                            _msx1Palette);
                    }
                    else if (mechanism.Kind == MechanismKind.Unknown2)
                    {
                        // Unknown2 tiles come in two direction sets; its footprint is likewise
                        // reset to mural before the phase tile is drawn.
                        byte[][] catapultTiles = Mechanism2PhaseTiles(
                            mechanism.Direction);
                        if (catapultTiles != null)
                        {
                            int phase = s.MechanismPhase(mechanism);
                            int column = mechanism.Position.X >> 3;
                            int row = mechanism.Position.Y >> 3;
                            for (int r = row; r < row
                                + mechanism.HeightCells; r++)
                            for (int c = column; c < column
                                + mechanism.WidthCells; c++)
                                RestoreMsx1MuralCell(c, r, pyramid);
                            BlitMsx1Tile(_msx1Pixels,
                                catapultTiles[phase],
                                mechanism.Position.X,
                                mechanism.Position.Y,
                                _msx1Palette);
                        }
                    }
                    else if (mechanism.Kind == MechanismKind.Unknown4
                        && gate != null)
                        BlitMsx1TileWide(_msx1Pixels, gate,
                            mechanism.Position.X,
                            mechanism.Position.Y, 32,
                            _msx1Palette);
                }
            }
            // Uploading and then recording the session state means the next call redraws only
            // after something else changes.
            _msx1Texture.SetData(_msx1Pixels);
            _msx1MapVersion = s.MapVersion;
            _msx1OpaqueObjects = Assets.RomContent.Msx1OpaqueBackdrop;
            _msx1Crumble = s.Crumble;
            _msx1MechanismPhaseSum = mechanismPhaseSum;
            _msx1SoulStoneCount = s.SoulStones.Count;
            _msx1ItemCount = s.Items.Count;
        }
        return _msx1Texture;
    }
    private readonly GraphicsDevice _device;
    private byte[] _blocks;
    /// <summary>
    /// Parsed room tables for the MSX2 path; _animations falls back to an empty JSON object when
    /// its file is absent.
    /// </summary>
    private JsonDocument _murals, _decorations, _palettes, _animations;
    private PaletteAnimator _animator;
    /// <summary>
    /// Pyramid the palette animator was loaded for; a different pyramid creates a fresh animator.
    /// </summary>
    private int _animatorPyramid;
    private Texture2D _texture;
    private Texture2D _msx1Texture;
    private Texture2D _customTexture;
    private Msx1EditorRoomAssembler _msx1Editor;
    private Color[] _msx1BasePixels;
    private Color[] _msx1Pixels;
    private Color[] _msx1Palette;
    private byte[][] _msx1Murals;
    private Msx1PatternAnimator _msx1Animator;
    private DigCrumble? _msx1Crumble;
    private ScreenData _msx1CleanDoor;
    private float _customAnimationTime;
    /// <summary>
    /// State of the last MSX2 rebuild, compared in Update to skip frames where nothing changed.
    /// </summary>
    private int _currentStage = -1, _currentRoom = -1, _currentMapVersion = -1;
    private DigCrumble? _currentCrumble;
    /// <summary>
    /// Pyramid whose mechanism tiles are cached; it also selects the MSX2 mechanism folder.
    /// </summary>
    private int _mechanismPyramid = 1;
    private byte[][] _mechanismPhaseTiles;
    /// <summary>
    /// Each Loaded flag is set even when files are missing, so a missing tile is not looked for
    /// again until the pyramid changes or Reset runs.
    /// </summary>
    private bool _mechanismPhaseTilesLoaded;
    private byte[][][] _mechanism2PhaseTiles; // [direction][phase]
    private bool _mechanism2PhaseTilesLoaded;
    private byte[] _mechanismTile4;
    private bool _mechanismTile4Loaded;
    public RoomBackgroundBuilder(GraphicsDevice device) => _device = device;

    /// <summary>
    /// Loads the MSX2 room tables once: the six per-pyramid block files are concatenated into
    /// _blocks, then the mural, decoration, palette and animation JSON are parsed. Without
    /// blocks_p1.bin it returns with _blocks still null so later calls retry; with it present, any
    /// other missing block file throws.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_blocks != null) return;
        string roomsDir = File.Exists(Path.Combine(RoomsDir, "blocks_p1.bin"))
            ? RoomsDir : SharedRoomsDir;
        if (!File.Exists(Path.Combine(roomsDir, "blocks_p1.bin"))) return;
        using var blocks = new MemoryStream();
        for (int i = 1;i <= 6;i++)
        {
            string path = Path.Combine(roomsDir, $"blocks_p{i}.bin");
            if (File.Exists(path)) blocks.Write(File.ReadAllBytes(path));
            else throw new InvalidDataException($"Missing block table for pyramid {i}.");
        }
        // Each pyramid's table is later sliced as 256 * 32 = 8192 bytes at offset (pyramid - 1) *
        // 8192, so each file is expected to hold exactly that many bytes.
        _blocks = blocks.ToArray();
        string m = Path.Combine(roomsDir, "murals.json");
        if (File.Exists(m)) _murals = JsonDocument.Parse(File.ReadAllText(m));
        string d = Path.Combine(roomsDir, "decorations.json");
        if (File.Exists(d)) _decorations = JsonDocument.Parse(File.ReadAllText(d));
        string p = Path.Combine(roomsDir, "palettes.json");
        if (File.Exists(p)) _palettes = JsonDocument.Parse(File.ReadAllText(p));
        // animations.json is looked for in RoomsDir first; when it is missing an empty JSON object
        // is used so the animator still has something to load.
        string a = File.Exists(Path.Combine(RoomsDir, "animations.json"))
            ? Path.Combine(RoomsDir, "animations.json")
            : Path.Combine(roomsDir, "animations.json");
        if (File.Exists(a)) _animations = JsonDocument.Parse(File.ReadAllText(a));
        else _animations = JsonDocument.Parse("{}");
    }

    /// <summary>
    /// Per-frame entry point. A null session returns the last MSX2 texture unchanged.
    /// </summary>
    public Texture2D Update(StageSession s)
    {
        if (s == null) return _texture;
        StageDefinition stage = s.Definition;
        int number = stage.Number;
        int room = s.CurrentRoom;
        // With a stage override the room is drawn through BuildCustomRoomTexture and rebuilt when
        // the room, map version, mechanism phase hash or animated palette changes.
        if (GameNavigation.StageOverride != null)
        {
            bool customPaletteChanged = TickCustomAnimations(
                stage.Pyramid, Nez.Time.DeltaTime);
            // HashCode.Combine mixes each mechanism's phase and spent flag into one value used
            // only to notice change.
            int phaseSignature = 0;
            foreach (var mechanism in s.RoomMechanisms)
                phaseSignature = HashCode.Combine(phaseSignature,
                    s.MechanismPhase(mechanism),
                    s.IsMechanismSpent(mechanism));
            var customKey = (room, s.MapVersion, phaseSignature);
            if (_customTexture == null || _customKey != customKey
                || customPaletteChanged)
            {
                // Spent mechanisms are filtered out here, so BuildCustomRoomTexture draws no
                // overlay for them.
                var customMechanisms = s.RoomMechanisms
                    .Where(m => !s.IsMechanismSpent(m)).ToArray();
                _customTexture = BuildCustomRoomTexture(
                    stage.Pyramid, number, room, s.Map.Snapshot(),
                    stage.Ladders,
                    s.ActiveGoldenLadders,
                    customMechanisms, _customTexture,
                    s.MechanismPhase);
                _customKey = customKey;
            }
            return _customTexture;
        }
        // MSX1 sessions use the native dump path and never fall through to the MSX2 assembly
        // below.
        if (Assets.RomContent.Flavor == Assets.ArtFlavor.Msx1)
        {
            var native = UpdateMsx1(s, number, room);
            if (native != null) return native;
            // There is intentionally no opposite-flavor fallback: a session
            // is backed either by native MSX1 dumps or by original MSX2 data.
            if (_msx1Warned != (number, room))
            {
                _msx1Warned = (number, room);
                Console.WriteLine($"[RoomBackgroundBuilder] Missing MSX1 dump for stage {number} room {room}; the opposite flavor is not a fallback.");
            }
            return null;
        }
        EnsureLoaded();
        // Any missing table leaves the last texture in place rather than throwing.
        if (_blocks == null || _murals == null || _decorations == null || _palettes == null || _animations == null) return _texture;
        int pyramid = stage.Pyramid;
        if (_animator == null || _animatorPyramid != pyramid)
        {
            _animator = new PaletteAnimator();
            _animator.Load(_device, pyramid, _animations, _palettes);
            _animatorPyramid = pyramid;
        }
        // Tick runs once per Update here, unlike the fixed-rate loop in TickCustomAnimations.
        bool animationChanged = _animator.Tick();
        // The cached texture is returned when stage, room, map version and crumble are unchanged
        // and no palette colour changed.
        if (_texture != null && _currentStage == number && _currentRoom == room
            && !animationChanged && _currentMapVersion == s.MapVersion && _currentCrumble == s.Crumble) return _texture;
        Rebuild(s, pyramid, number, room);
        _currentStage = number;
        _currentRoom = room;
        _currentMapVersion = s.MapVersion;
        _currentCrumble = s.Crumble;
        return _texture;
    }

    /// <summary>
    /// Sets the recorded stage, room and map version of both the MSX2 and MSX1 paths to -1 so their
    /// next Update redraws; textures and loaded assets are kept, and the custom-room key is left as
    /// it is.
    /// </summary>
    public void Invalidate() => _currentStage = _currentRoom = _currentMapVersion = _msx1Stage = _msx1Room = _msx1MapVersion = -1;

    // Route/escape contest rooms have no original room-assembly data, but
    // their hand-authored animations (torches and mechanisms) still need
    // the same original palette ticker used by the assembled original
    // rooms. Advance that shared animator in fixed 60-Hz palette ticks and
    // return whether any visible colour actually changed.
    public bool TickCustomAnimations(int pyramid, float elapsed)
    {
        // On MSX1 the pattern animator is created on first use and advanced by the raw elapsed
        // time, with no fixed-rate stepping.
        if (Assets.RomContent.Flavor == Assets.ArtFlavor.Msx1)
        {
            if (_msx1Animator == null)
            {
                _msx1Animator = new Msx1PatternAnimator();
                _msx1Animator.EnsureLoaded(Path.GetDirectoryName(
                    Assets.RomContent.RoomSupportPath("animations.json"))
                    ?? RoomsDir);
            }
            return _msx1Animator.Update(elapsed, pyramid);
        }
        EnsureLoaded();
        if (_animations == null || _palettes == null) return false;
        if (_animator == null || _animatorPyramid != pyramid)
        {
            _animator = new PaletteAnimator();
            _animator.Load(_device, pyramid, _animations, _palettes);
            _animatorPyramid = pyramid;
        }
        // Leftover time carries between calls: with 0.04 s elapsed and nothing pending, two ticks
        // run and about 0.0067 s waits for the next call.
        _customAnimationTime += elapsed;
        bool changed = false;
        while (_customAnimationTime >= 1f / 60f)
        {
            _customAnimationTime -= 1f / 60f;
            changed |= _animator.Tick();
        }
        return changed;
    }

    /// <summary>
    /// Draws a room from a supplied terrain map rather than a session, for the stage-override path.
    /// Mechanisms are limited to this room and drawn at phaseFor's value or their InitialPhase,
    /// clamped to 0 to 3. The result goes into targetTexture when it is live and is returned;
    /// otherwise a new texture is made.
    /// </summary>
    public Texture2D BuildCustomRoomTexture(
        int pyramid, int stage, int room, TerrainKind[] map,
        IReadOnlyList<LadderDefinition> ladders = null,
        IReadOnlyList<LadderDefinition> goldenLadders = null,
        IReadOnlyList<MechanismDefinition> mechanisms = null,
        Texture2D targetTexture = null,
        Func<MechanismDefinition, int> phaseFor = null)
    {
        // Mechanism tile files live per pyramid on MSX2, so a pyramid change drops each cached
        // tile set along with its loaded flag.
        if (_mechanismPyramid != pyramid)
        {
            _mechanismPyramid = pyramid;
            _mechanismPhaseTilesLoaded = false;
            _mechanismPhaseTiles = null;
            _mechanism2PhaseTilesLoaded = false;
            _mechanism2PhaseTiles = null;
            _mechanismTile4Loaded = false;
            _mechanismTile4 = null;
        }
        if (Assets.RomContent.Flavor == Assets.ArtFlavor.Msx1)
        {
            // The MSX1 editor assembler is created on first use and reused; its background is
            // built with the current pattern animator field.
            _msx1Editor ??= new Msx1EditorRoomAssembler(
                Assets.RomContent.AtlasPath,
                Assets.RomContent.RoomSupportPath("murals.bin"));
            byte[] msx1Background = _msx1Editor.Background(pyramid, stage, room,
                _msx1Animator);
            // Golden ladders are passed only when a phase callback is given; otherwise null is
            // sent.
            var screen = _msx1Editor.Assemble(pyramid, room, map,
                mechanisms, phaseFor == null ? null : goldenLadders,
                msx1Background);
            var indices = screen.Indices;
            var palette = screen.Palette.Select(c => new Color(
                c.R, c.G, c.B, c.A)).ToArray();
            // Indices are used directly as palette positions here, without the four-bit mask used
            // on the MSX2 path.
            var msx1Pixels = indices.Select(index => palette[index])
                .ToArray();
            foreach (var mechanism in mechanisms
                ?? Array.Empty<MechanismDefinition>())
            {
                if (mechanism.Position.Room != room) continue;
                int phase = Math.Clamp(phaseFor?.Invoke(mechanism)
                    ?? mechanism.InitialPhase, 0, 3);
                byte[][] tiles = mechanism.Kind == MechanismKind.RotatingDoor
                    ? MechanismPhaseTiles()
                    : mechanism.Kind == MechanismKind.Unknown2
                    ? Mechanism2PhaseTiles(mechanism.Direction) : null;
                // A missing or undersized phase file leaves an empty tile, which is skipped here.
                if (tiles != null && tiles.Length > 0
                    && tiles[phase].Length != 0)
                    BlitMsx1Tile(msx1Pixels, tiles[phase],
                        mechanism.Position.X, mechanism.Position.Y,
                        palette);
                else if (mechanism.Kind == MechanismKind.Unknown4)
                {
                    byte[] gate = MechanismTile4();
                    if (gate != null)
                        BlitMsx1TileWide(msx1Pixels, gate,
                            mechanism.Position.X, mechanism.Position.Y,
                            32, palette);
                }
            }
            // A caller's texture is reused unless it is null or disposed, so repeated builds do
            // not allocate.
            Texture2D msx1Texture = targetTexture;
            if (msx1Texture == null || msx1Texture.IsDisposed)
                msx1Texture = new Texture2D(_device, screen.Width,
                    screen.Height);
            msx1Texture.SetData(msx1Pixels);
            return msx1Texture;
        }
        EnsureLoaded();
        if (_blocks == null || _murals == null || _decorations == null || _palettes == null)
            throw new InvalidOperationException("Room assets not loaded.");
        // The pyramid is clamped to 1 to 6, matching the six block tables loaded by EnsureLoaded.
        int pyr = Math.Clamp(pyramid, 1, 6);
        var mech = new byte[256 * 32]; Array.Copy(_blocks, (pyr - 1) * 256 * 32, mech, 0, mech.Length);
        var codes = GetMuralCodes(pyr, stage);
        var decs = GetEditorDecorations(pyr, stage);
        // The map is cloned before mechanism footprints are cleared, so the caller's array stays
        // as passed.
        TerrainKind[] effectiveMap = (TerrainKind[])map.Clone();
        if (mechanisms != null && mechanisms.Count > 0)
            foreach (var mechanism in mechanisms.Where(m => m.Position.Room == room))
            {
                int column = mechanism.Position.X >> 3, row = mechanism.Position.Y >> 3;
                for (int y = row; y < row + mechanism.HeightCells; y++)
                    for (int x = column; x < column + mechanism.WidthCells; x++)
                        if (x >= 0 && x < 32 && y >= 0 && y < 24)
                            effectiveMap[y * 32 + x] = TerrainKind.Empty;
            }
        var img = RoomAssembler.Assemble(pyr, stage, room, mech, codes, decs,
            effectiveMap,
            ladders ?? Array.Empty<LadderDefinition>(),
            goldenLadders ?? Array.Empty<LadderDefinition>());
        if (mechanisms != null && mechanisms.Count > 0)
        {
            byte[][] mechanismTiles = MechanismPhaseTiles();
            byte[] gate = MechanismTile4();
            foreach (var mechanism in mechanisms.Where(m => m.Position.Room
                == room))
            {
                if (mechanism.Kind == MechanismKind.RotatingDoor
                    && mechanismTiles != null)
                    BlitTile(img, mechanismTiles[Math.Clamp(
                        phaseFor?.Invoke(mechanism)
                        ?? mechanism.InitialPhase, 0, 3)],
                        mechanism.Position.X, mechanism.Position.Y);
                else if (mechanism.Kind == MechanismKind.Unknown2)
                {
                    // With no callback, Unknown2 falls back to phase 0 here rather than
                    // InitialPhase.
                    byte[][] catapultTiles = Mechanism2PhaseTiles(
                        mechanism.Direction);
                    if (catapultTiles != null)
                        BlitTile(img, catapultTiles[Math.Clamp(
                            phaseFor?.Invoke(mechanism) ?? 0, 0, 3)],
                            mechanism.Position.X, mechanism.Position.Y);
                }
                else if (mechanism.Kind == MechanismKind.Unknown4 && gate != null)
                    BlitTileWide(img, gate, mechanism.Position.X,
                        mechanism.Position.Y, 32);
            }
        }
        // The palette entry named after the pyramid number is an array of [r, g, b] triples
        // filling up to 16 colours; animated colours replace them only when the animator was
        // loaded for this pyramid.
        var arr = _palettes.RootElement.GetProperty(pyr.ToString());
        var colors = new Color[16];
        int i = 0;
        foreach (var el in arr.EnumerateArray()) colors[i++] = new Color(el[0].GetInt32(), el[1].GetInt32(), el[2].GetInt32());
        if (_animator != null && _animatorPyramid == pyr)
            for (int k = 0; k < 16; k++) colors[k] = _animator.GetColor(k, colors[k]);
        var texture = targetTexture;
        if (texture == null || texture.IsDisposed)
            texture = new Texture2D(_device, 256, 192);
        var pixels = new Color[img.Length];
        // Each pixel's colour comes from the low four bits of its assembled index.
        for (int k = 0; k < img.Length; k++) pixels[k] = colors[img[k] & 0x0F];
        texture.SetData(pixels);
        return texture;
    }
    /// <summary>
    /// Returns the mural codes for a pyramid, taking the even set for contest content or even
    /// stages and the odd set otherwise, so stage 7 in normal play reads odd. Both a nested layout
    /// such as {"3": {"odd": [...]}} and a flat key such as p3_odd are accepted, and 32 zeros come
    /// back when neither exists.
    /// </summary>
    private int[] GetMuralCodes(int pyramid, int stage)
    {
        if (_murals == null) return new int[32];
        string variant = Assets.RomContent.IsContest || stage % 2 == 0
            ? "even" : "odd";
        if (_murals.RootElement.TryGetProperty(pyramid.ToString(), out var p)
            && p.TryGetProperty(variant, out var q))
            return q.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        if (_murals.RootElement.TryGetProperty($"p{pyramid}_{variant}", out var flat))
            return flat.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        return new int[32];
    }
    /// <summary>
    /// Contest content uses the given stage; otherwise the stage is used only if it belongs to the
    /// pyramid, else the pyramid's first stage. Stage 23 with pyramid 3 stays 23; stage 5 with
    /// pyramid 4 becomes 31.
    /// </summary>
    private List<DecorationEntry> GetEditorDecorations(int pyramid, int stage)
    {
        int source = Assets.RomContent.IsContest
            ? stage
            : ((stage - 1) / 10 + 1 == pyramid
            ? stage : (pyramid - 1) * 10 + 1);
        return GetDecorations(source);
    }
    /// <summary>
    /// Decorations are keyed by stage number; a missing table or key gives an empty list.
    /// </summary>
    private List<DecorationEntry> GetDecorations(int stage)
    {
        if (_decorations != null && _decorations.RootElement.TryGetProperty(stage.ToString(), out var a))
            return a.EnumerateArray().Select(ToDecoration).ToList();
        return new();
    }
    /// <summary>
    /// Reassembles the MSX2 background from the session: it clears the crumbling hole and mechanism
    /// footprints in the terrain snapshot, assembles palette indices, overlays live mechanism
    /// tiles, maps indices through the pyramid palette with animated colours, and uploads through
    /// the shared _pixels buffer into _texture.
    /// </summary>
    private void Rebuild(StageSession s, int pyramid, int stage, int room)
    {
        if (_mechanismPyramid != pyramid)
        {
            _mechanismPyramid = pyramid;
            _mechanismPhaseTilesLoaded = false;
            _mechanismPhaseTiles = null;
            _mechanism2PhaseTilesLoaded = false;
            _mechanism2PhaseTiles = null;
            _mechanismTile4Loaded = false;
            _mechanismTile4 = null;
        }
        StageDefinition stage0 = s.Definition;
        var mech = new byte[256 * 32]; Array.Copy(_blocks, (pyramid - 1) * 256 * 32, mech, 0, mech.Length);
        var codes = GetMuralCodes(pyramid, stage);
        var decs = GetDecorations(stage);
        TerrainKind[] map = s.Map.Snapshot();
        // A crumble clears its cell and one neighbour: the cell to the right for a floor hole, the
        // cell below otherwise.
        if (s.Crumble is { Stage: >= 0 } hole)
        {
            ClearCell(map, hole.X, hole.Y);
            ClearCell(map, hole.Floor ? hole.X + 8 : hole.X, hole.Floor ? hole.Y : hole.Y + 8);
        }
        // The physical tiles under room mechanisms are cleared from the
        // terrain snapshot; the visual object is overlaid below.
        var mechanisms = s.RoomMechanisms.ToList();
        // Footprints of spent mechanisms are cleared too, but only live ones get an overlay below.
        foreach (var mechanism in mechanisms)
        {
            int column = mechanism.Position.X >> 3, row = mechanism.Position.Y >> 3;
            for (int y = row; y < row + mechanism.HeightCells; y++)
                for (int x = column; x < column + mechanism.WidthCells; x++)
                    ClearCellAt(map, x, y);
        }
        var img = RoomAssembler.Assemble(pyramid, stage, room, mech, codes, decs, map, stage0.Ladders, s.ActiveGoldenLadders);
        if (mechanisms.Count > 0)
        {
            byte[][] mechanismTiles = MechanismPhaseTiles();
            byte[] gate = MechanismTile4();
            foreach (var mechanism in mechanisms)
            {
                if (s.IsMechanismSpent(mechanism)) continue;
                if (mechanism.Kind == MechanismKind.RotatingDoor
                    && mechanismTiles != null)
                    BlitTile(img, mechanismTiles[s.MechanismPhase(mechanism)],
                        mechanism.Position.X, mechanism.Position.Y);
                else if (mechanism.Kind == MechanismKind.Unknown2)
                {
                    byte[][] catapultTiles = Mechanism2PhaseTiles(
                        mechanism.Direction);
                    if (catapultTiles != null)
                        BlitTile(img, catapultTiles[s.MechanismPhase(mechanism)],
                            mechanism.Position.X, mechanism.Position.Y);
                }
                else if (mechanism.Kind == MechanismKind.Unknown4 && gate != null)
                    BlitTileWide(img, gate, mechanism.Position.X,
                        mechanism.Position.Y, 32);
            }
        }
        var arr = _palettes.RootElement.GetProperty(pyramid.ToString());
        var colors = new Color[16]; int i = 0;
        foreach (var el in arr.EnumerateArray()) colors[i++] = new Color(el[0].GetInt32(), el[1].GetInt32(), el[2].GetInt32());
        // Animated colours apply whenever the animator has slots; Update loads it for this pyramid
        // before calling Rebuild.
        if (_animator != null && _animator.HasSlots)
            for (int k = 0; k < 16; k++) colors[k] = _animator.GetColor(k, colors[k]);
        if (_texture == null || _texture.IsDisposed)
            _texture = new Texture2D(_device, 256, 192);
        // _pixels holds 256 * 192 entries, so the assembled image is expected to be that size.
        for (int k = 0; k < img.Length; k++) _pixels[k] = colors[img[k] & 0x0F];
        _texture.SetData(_pixels);
    }
    /// <summary>
    /// Converts a pixel position to its cell: (37, 50) becomes column 4, row 6.
    /// </summary>
    private static void ClearCell(TerrainKind[] map, int x, int y)
        => ClearCellAt(map, x >> 3, y >> 3);

    /// <summary>
    /// Cells outside the 32x24 grid are ignored, so footprints hanging off the screen are clipped.
    /// </summary>
    private static void ClearCellAt(TerrainKind[] map, int col, int row)
    {
        if (col < 0 || col >= 32 || row < 0 || row >= 24) return;
        map[row * 32 + col] = TerrainKind.Empty;
    }
    /// <summary>
    /// MSX1 tiles sit in the rooms folder; MSX2 tiles in Mechanisms/p plus the pyramid number
    /// beneath it, such as Mechanisms/p2.
    /// </summary>
    private string MechanismDirectory => Assets.RomContent.Flavor
        == Assets.ArtFlavor.Msx1 ? RoomsDir
        : Path.Combine(RoomsDir, "Mechanisms", $"p{_mechanismPyramid}");

    /// <summary>
    /// Returns four phase tiles, loaded once per pyramid; a file shorter than 16 * 12 = 192 bytes
    /// becomes an empty array, so blitting draws nothing for that phase.
    /// </summary>
    private byte[][] MechanismPhaseTiles()
    {
        if (!_mechanismPhaseTilesLoaded)
        {
            _mechanismPhaseTilesLoaded = true;
            string directory = MechanismDirectory;
            var tiles = new List<byte[]>();
            // Never mistake another pyramid's masonry for the current one when
            // a single vector is missing; incomplete data is left unanimated.
            for (int phase = 0; phase < 4; phase++)
            {
                string path = Path.Combine(directory, $"mechanism_t1_p{phase}.bin");
                byte[] tile = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
                tiles.Add(tile.Length >= 16 * 12 ? tile : Array.Empty<byte>());
            }
            _mechanismPhaseTiles = tiles.ToArray();
        }
        return _mechanismPhaseTiles;
    }

    /// <summary>
    /// Loads two direction sets of four phase tiles each, with the same 192-byte minimum; the
    /// direction is clamped, so 5 selects set 1 and -1 set 0.
    /// </summary>
    private byte[][] Mechanism2PhaseTiles(int dir)
    {
        if (!_mechanism2PhaseTilesLoaded)
        {
            _mechanism2PhaseTilesLoaded = true;
            string directory = MechanismDirectory;
            _mechanism2PhaseTiles = new byte[2][][];
            for (int d = 0;d < 2;d++)
            {
                var tiles = new List<byte[]>();
                for (int phase = 0;phase < 4;phase++)
                {
                    string path = Path.Combine(directory,
                        $"mechanism_t2_d{d}_p{phase}.bin");
                    byte[] tile = File.Exists(path) ? File.ReadAllBytes(path)
                        : Array.Empty<byte>();
                    tiles.Add(tile.Length >= 16 * 12
                        ? tile : Array.Empty<byte>());
                }
                _mechanism2PhaseTiles[d] = tiles.ToArray();
            }
        }
        int safe = Math.Clamp(dir, 0, 1);
        return _mechanism2PhaseTiles?[safe];
    }

    /// <summary>
    /// Caches the raw file or null and checks its length on each call: at least 16 * 8 = 128 bytes,
    /// which at width 32 gives 128 * 2 / 32 = 8 rows.
    /// </summary>
    private byte[] MechanismTile4()
    {
        if (!_mechanismTile4Loaded)
        {
            _mechanismTile4Loaded = true;
            string path = Path.Combine(MechanismDirectory, "mechanism_t4.bin");
            _mechanismTile4 = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        return _mechanismTile4 is { Length: >= 16 * 8 } tile ? tile : null;
    }

    /// <summary>
    /// Sixteen-pixel-wide case of BlitTileWide.
    /// </summary>
    private static void BlitTile(byte[] img, byte[] tile, int x, int y)
    {
        BlitTileWide(img, tile, x, y, 16);
    }

    /// <summary>
    /// Writes a packed tile's palette indices into the assembled index image rather than colours;
    /// nibble order and transparent index 0 match BlitMsx1TileWide, and colours are resolved later
    /// through the palette.
    /// </summary>
    private static void BlitTileWide(byte[] img, byte[] tile, int x, int y,
        int width)
    {
        int height = tile.Length * 2 / width;
        for (int dy = 0; dy < height; dy++)
        {
            if (y + dy < 0 || y + dy >= 192) continue;
            for (int dx = 0; dx < width; dx++)
            {
                if (x + dx < 0 || x + dx >= 256) continue;
                byte packed = tile[dy * (width / 2) + dx / 2];
                byte index = (byte)(dx % 2 == 0 ? packed >> 4 : packed & 0x0F);
                if (index != 0) img[(y + dy) * 256 + x + dx] = index;
            }
        }
    }
    /// <summary>
    /// Builds a decoration from one JSON object; shape defaults to grid when its value is null, and
    /// each other field is required, since GetProperty throws KeyNotFoundException when one is
    /// absent.
    /// </summary>
    private static DecorationEntry ToDecoration(JsonElement e) => new(
        e.GetProperty("kind").GetInt32(), e.GetProperty("shape").GetString() ?? "grid",
        e.GetProperty("room").GetInt32(), e.GetProperty("y").GetInt32(), e.GetProperty("x").GetInt32(),
        e.GetProperty("rows").GetInt32(), e.GetProperty("cols").GetInt32(), e.GetProperty("height").GetInt32(),
        e.GetProperty("blocks").EnumerateArray().Select(b => b.GetInt32()).ToArray());
}
