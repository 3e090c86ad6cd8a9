/*
 * Builds a browsable preview of extracted game content: it turns screen .bin files, stage JSON
 * files and VDP pattern memory captured from the ROM into PNG images under a "preview" folder,
 * then writes an index.html that links them as cards. Build drives the whole flow. Each Build*
 * helper writes its images and returns (name, relative path) pairs, and BuildHtml turns those
 * lists into gallery sections. All images go through one small PNG encoder (WritePng/WritePngRgba,
 * WriteChunk, a CRC-32 table) that works on flat byte buffers, 3 or 4 bytes per pixel, row-major.
 * Failures in single items are written to the console and skipped, so one bad file does not stop
 * the gallery.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using KingsValley.Core.Screens;
using KingsValley.Engine.Platform;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Post-extraction gallery: PNGs of the fixed screens, the stages and the pattern sheets,
/// plus an index.html with the music details.
/// </summary>
public static class ExtractionPreview
{
    /// <summary>
    /// Integer upscale factor for screen images, so a 256x192 screen becomes a 512x384 PNG.
    /// </summary>
    private const int ScreenScale = 2;
    private const int StageCell = 3;      // px per tile
    /// <summary>
    /// A room's 32x24 tile grid drawn at StageCell pixels per tile gives this 96x72 pixel block;
    /// TryDrawStage and DrawMarkers both use these sizes to find room positions.
    /// </summary>
    private const int StageRoomWidth = 96;  // 32 columns x 3
    private const int StageRoomHeight = 72; // 24 rows x 3
    private const int StagePadding = 5;   // px between rooms
    private const int SheetScale = 3;

    /// <summary>Builds the gallery and opens it.</summary>
    public static void Build(string extractedDirectory, string packagePath, byte[] rom, Action<string>? log = null)
    {
        // Only the extraction folder is checked here; packagePath and rom are passed on as given,
        // and a null rom makes BuildPatterns return an empty list.
        ArgumentException.ThrowIfNullOrWhiteSpace(extractedDirectory);
        var preview = Path.Combine(extractedDirectory, "preview");
        var screensDir = Path.Combine(preview, "screens");
        var stagesDir = Path.Combine(preview, "stages");
        var patternsDir = Path.Combine(preview, "patterns");
        // The screens and stages folders are created up front because their builders write into
        // them without creating them. The patterns and compare folders are created by their own
        // builders, and only when there is something to write.
        Directory.CreateDirectory(screensDir);
        Directory.CreateDirectory(stagesDir);

        // Each builder returns the relative paths its images were written to, and those lists
        // become the sections of the HTML. An empty list only leaves a section without cards, or
        // drops the comparison and pattern sections entirely.
        var screens = BuildScreens(extractedDirectory, screensDir, log);
        var stages = BuildStages(extractedDirectory, stagesDir, log);
        var patterns = BuildPatterns(rom, patternsDir, log);
        var compare = BuildCompare(extractedDirectory, Path.Combine(preview, "compare"));
        var (songs, clips) = BuildMusicSheet(packagePath, preview, log);

        var html = Path.Combine(preview, "index.html");
        // UTF8Encoding(false) writes the page without a byte-order mark. The stamp JSON can
        // override the song and effect counts that the music step returned.
        File.WriteAllText(html, BuildHtml(screens, stages, patterns, compare, (songs, clips), ReadStamp(extractedDirectory)), new UTF8Encoding(false));
        TryWriteShortcut(Path.Combine(extractedDirectory, "Open gallery.url"), html);
        log?.Invoke($"report: {screens.Count} screens, {stages.Count} stages, {patterns.Count} sheets, {songs} songs");

        // Setting KINGSVALLEY_NO_GALLERY to exactly "1" skips opening the page. The files and the
        // shortcut are still written.
        if (!string.Equals(Environment.GetEnvironmentVariable("KINGSVALLEY_NO_GALLERY"), "1", StringComparison.Ordinal))
        {
            TryOpen(html);
        }
    }

    private static List<(string Name, string RelativePath)> BuildScreens(string extracted, string outDir, Action<string>? log)
    {
        var result = new List<(string Name, string RelativePath)>();
        var source = Path.Combine(extracted, "Screens");
        if (!Directory.Exists(source))
        {
            return result;
        }

        // Paths are sorted with the default string ordering, so the order of the cards does not
        // depend on how the file system lists them.
        foreach (var file in Directory.GetFiles(source, "*.bin").OrderBy(f => f))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            try
            {
                var decoded = ScreenAssembler.DecodeFile(file);
                var rgb = ScaleRgb(decoded, ScreenScale);
                WritePng(Path.Combine(outDir, name + ".png"), decoded.Width * ScreenScale, decoded.Height * ScreenScale, rgb);
                result.Add((name, "screens/" + name + ".png"));
            }
            catch (Exception ex)
            {
                // A screen that fails to decode or write is reported and left out of the list, and
                // the loop moves on to the next file.
                Console.WriteLine("[ExtractionPreview] screen " + name + ": " + ex.Message);
            }
        }

        log?.Invoke($"report: {result.Count} screens");
        return result;
    }

    /// <summary>
    /// Nearest-neighbour upscale: each output pixel maps back to source pixel (row / scale, col /
    /// scale). With scale 2, output pixels (0..1, 0..1) all read source pixel (0, 0).
    /// </summary>
    private static byte[] ScaleRgb(ScreenData screen, int scale)
    {
        var width = screen.Width * scale;
        var height = screen.Height * scale;
        var rgb = new byte[width * height * 3];
        for (var row = 0; row < height; row++)
        {
            var srcRow = row / scale;
            for (var col = 0; col < width; col++)
            {
                // Only the low nibble of each index is used, so lookups stay within the first 16
                // palette entries.
                var color = screen.Palette[screen.Indices[srcRow * screen.Width + col / scale] & 15];
                var offset = (row * width + col) * 3;
                rgb[offset] = color.R;
                rgb[offset + 1] = color.G;
                rgb[offset + 2] = color.B;
            }
        }

        return rgb;
    }

    /// <summary>
    /// Draws every Levels/stage*.json file as a map image. Files with no rooms are skipped without
    /// being reported, while files that throw (bad JSON, wrong value kinds) are reported and
    /// skipped.
    /// </summary>
    private static List<(string Name, string RelativePath)> BuildStages(string extracted, string outDir, Action<string>? log)
    {
        var result = new List<(string Name, string RelativePath)>();
        var source = Path.Combine(extracted, "Levels");
        if (!Directory.Exists(source))
        {
            return result;
        }

        foreach (var file in Directory.GetFiles(source, "stage*.json").OrderBy(f => f))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            try
            {
                // TryDrawStage returns false when the "rooms" array is missing or empty, so no PNG
                // and no card are made for that stage.
                if (!TryDrawStage(file, out var rgb, out var width, out var height))
                {
                    continue;
                }

                WritePng(Path.Combine(outDir, name + ".png"), width, height, rgb);
                result.Add((name, "stages/" + name + ".png"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ExtractionPreview] stage " + name + ": " + ex.Message);
            }
        }

        log?.Invoke($"report: {result.Count} stages");
        return result;
    }

    /// <summary>
    /// Lays the stage's rooms out in a grid of up to 4 columns, paints each room's "rows" strings
    /// one tile per character, then overlays the object markers. The out values are only meaningful
    /// when it returns true.
    /// </summary>
    private static bool TryDrawStage(string jsonPath, out byte[] rgb, out int width, out int height)
    {
        rgb = [];
        width = height = 0;
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        var root = doc.RootElement;
        // TryGetProperty throws if the root is not an object, and GetArrayLength throws if "rooms"
        // is not an array; BuildStages catches both.
        if (!root.TryGetProperty("rooms", out var rooms) || rooms.GetArrayLength() == 0)
        {
            return false;
        }

        var count = rooms.GetArrayLength();
        // Worked example with 6 rooms: cols = 4 and rows = (6 + 3) / 4 = 2, so the width is 4*96 +
        // 5*5 = 409 and the height is 2*72 + 3*5 = 159. There is a padding strip before, between
        // and after every room.
        var cols = Math.Min(4, count);
        var rows = (count + cols - 1) / cols;
        width = cols * StageRoomWidth + (cols + 1) * StagePadding;
        height = rows * StageRoomHeight + (rows + 1) * StagePadding;
        var canvas = new byte[width * height * 3];
        // The whole canvas is first filled with the background colour, so padding and any room
        // with no "rows" show up in that colour.
        Fill(canvas, 10, 11, 18);

        for (var index = 0; index < count; index++)
        {
            var room = rooms[index];
            // Room positions go left to right, then top to bottom. Room index 5 with 4 columns
            // sits at column 1 and row 1, so left = 5 + 101 = 106 and top = 5 + 77 = 82.
            var left = StagePadding + (index % cols) * (StageRoomWidth + StagePadding);
            var top = StagePadding + (index / cols) * (StageRoomHeight + StagePadding);
            if (!room.TryGetProperty("rows", out var grid))
            {
                continue;
            }

            for (var y = 0; y < grid.GetArrayLength(); y++)
            {
                // A null string counts as an empty row. Rows or characters beyond the 24x32 room
                // size are not cut at the room edge and can draw into the neighbouring area, but
                // FillRect keeps them inside the canvas.
                var line = grid[y].GetString() ?? string.Empty;
                for (var x = 0; x < line.Length; x++)
                {
                    // A character not found in TileColors is drawn magenta (255, 0, 255).
                    var color = TileColors.TryGetValue(line[x], out var known) ? known : ((byte)255, (byte)0, (byte)255);
                    FillRect(canvas, width, left + x * StageCell, top + y * StageCell, StageCell, StageCell, color);
                }
            }
        }

        // Markers are drawn after every room so they always sit on top of the tiles.
        DrawMarkers(root, canvas, width, height, count, cols);
        rgb = canvas;
        return true;
    }

    /// <summary>
    /// Draws coloured outline squares for each object list and for the exit door and player start.
    /// The positions use the same room layout as TryDrawStage.
    /// </summary>
    private static void DrawMarkers(JsonElement stage, byte[] canvas, int width, int height, int rooms, int cols)
    {
        void Mark(JsonElement item, (byte R, byte G, byte B) color, int size)
        {
            // "room" is 1-based and defaults to 1; it is clamped into 0..rooms-1, so out-of-range
            // values land on the first or last room instead of failing.
            var roomIndex = Math.Clamp((item.TryGetProperty("room", out var r) ? r.GetInt32() : 1) - 1, 0, rooms - 1);
            var x = item.TryGetProperty("x", out var vx) ? vx.GetInt32() : 0;
            var y = item.TryGetProperty("y", out var vy) ? vy.GetInt32() : 0;
            // x and y are pixel positions inside the room, turned into tile cells by /8. For
            // example, x = 100 gives tile 12, which is 36 px from the room's left edge.
            var left = StagePadding + (roomIndex % cols) * (StageRoomWidth + StagePadding) + (x / 8) * StageCell;
            var top = StagePadding + (roomIndex / cols) * (StageRoomHeight + StagePadding) + (y / 8) * StageCell;
            OutlineRect(canvas, width, height, left, top, StageCell * size, StageCell * size, color);
        }

        // Each listed key is optional. A missing key is skipped, but a present key that is not an
        // array makes EnumerateArray throw, which ends the whole stage drawing.
        foreach (var (key, color) in new (string Key, (byte R, byte G, byte B) Color)[] { ("soulStones", (86, 156, 255)), ("coffins", (232, 92, 220)), ("items", (255, 255, 255)), ("mechanisms", (86, 232, 232)) })
        {
            if (!stage.TryGetProperty(key, out var items))
            {
                continue;
            }

            foreach (var item in items.EnumerateArray())
            {
                Mark(item, color, 1);
            }
        }

        if (stage.TryGetProperty("exitDoor", out var exit))
        {
            // The exit door outline is w / 4 cells wide and tall, with a minimum of 1. For
            // example, w = 16 gives 4 cells, a 12x12 px square.
            Mark(exit, (255, 214, 64), exit.TryGetProperty("w", out var w) ? Math.Max(1, w.GetInt32() / 4) : 1);
        }

        if (stage.TryGetProperty("playerStart", out var start))
        {
            // The player start is always outlined as a 2-cell (6x6 px) square.
            Mark(start, (255, 148, 40), 2);
        }
    }

    /// <summary>
    /// Fills every pixel with one colour. It assumes the buffer length is a multiple of 3.
    /// </summary>
    private static void Fill(byte[] canvas, byte r, byte g, byte b)
    {
        for (var i = 0; i < canvas.Length; i += 3)
        {
            canvas[i] = r; canvas[i + 1] = g; canvas[i + 2] = b;
        }
    }

    /// <summary>
    /// Fills a rectangle clipped to the canvas, so parts that fall outside, including negative x or
    /// y, are dropped. The canvas height comes from the buffer length and the given width, and a
    /// rectangle with zero or negative size draws nothing.
    /// </summary>
    private static void FillRect(byte[] canvas, int width, int x, int y, int w, int h, (byte R, byte G, byte B) color)
    {
        var height = canvas.Length / 3 / width;
        for (var row = Math.Max(0, y); row < Math.Min(height, y + h); row++)
        {
            for (var col = Math.Max(0, x); col < Math.Min(width, x + w); col++)
            {
                var offset = (row * width + col) * 3;
                canvas[offset] = color.R;
                canvas[offset + 1] = color.G;
                canvas[offset + 2] = color.B;
            }
        }
    }

    /// <summary>
    /// Draws the four 1-pixel edges of the w x h box, each one clipped by FillRect.
    /// </summary>
    private static void OutlineRect(byte[] canvas, int width, int height, int x, int y, int w, int h, (byte R, byte G, byte B) color)
    {
        FillRect(canvas, width, x, y, w, 1, color);
        FillRect(canvas, width, x, y + h - 1, w, 1, color);
        FillRect(canvas, width, x, y, 1, h, color);
        FillRect(canvas, width, x + w - 1, y, 1, h, color);
    }

    /// <summary>Decodes the game's patterns and colour tables from the VDP.</summary>
    private static List<(string Name, string RelativePath)> BuildPatterns(byte[]? rom, string outDir, Action<string>? log)
    {
        // Returns an empty list when no ROM is given. Otherwise it captures VRAM and the VDP
        // registers from the ROM and writes the 8x8 sprite sheet, the tile sheet, the 16x16 sprite
        // sheet and the player pose sheet.
        var result = new List<(string Name, string RelativePath)>();
        if (rom is null)
        {
            return result;
        }

        Directory.CreateDirectory(outDir);
        try
        {
            var (vram, regs) = RomScreens.CaptureGameplay(rom);
            // Table base addresses are taken from the VDP register bits. For example, regs[6] =
            // 0x07 gives a sprite pattern base of 7 << 11 = 0x3800, and regs[3] with bit 7 set
            // gives a colour table at 0x2000.
            var spriteBase = (regs[6] & 0x07) << 11;       // sprites 8
            var tileBase = (regs[4] & 0x3C) << 11;         // tiles 8
            var colourBase = (regs[3] & 0x80) << 6;        // colour table, SCREEN 2

            // Sprite patterns carry no colour of their own here, so every set bit is drawn white.
            WriteSheet(Path.Combine(outDir, "sprites8.png"), vram, spriteBase, 256, _ => (0xFF, 0xFF, 0xFF));
            result.Add(("sprites8", "patterns/sprites8.png"));

            // Each tile takes the foreground colour (high nibble) of its 8-tile block.
            WriteSheet(Path.Combine(outDir, "tiles.png"), vram, tileBase, 256, tile =>
                TileColour(vram, colourBase, tile));
            result.Add(("tiles", "patterns/tiles.png"));

            // Uses the same sprite pattern base as the 8x8 sheet and reads the patterns in groups
            // of four.
            WriteSprites16(Path.Combine(outDir, "sprites16.png"), vram, spriteBase);
            result.Add(("sprites16", "patterns/sprites16.png"));

            // The pose sheet PNG is written even when the capture returns no poses, but it is only
            // added to the gallery when at least one pose exists.
            var poses = RomScreens.CapturePlayerPoses(rom, 7200);
            WritePlayerPoses(Path.Combine(outDir, "player_poses.png"), poses);
            if (poses.Count > 0)
            {
                result.Add(("player_poses", "patterns/player_poses.png"));
            }

            log?.Invoke($"report: {result.Count} pattern sheets");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ExtractionPreview] patterns: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Draws count 8x8 one-bit patterns from VRAM in a 16-column grid, each bit as a 3x3 block,
    /// using colourOf(tile) for set bits. For count = 256 the image is 16 rows of 28 px plus a 2 px
    /// border, 452x452.
    /// </summary>
    private static void WriteSheet(string path, byte[] vram, int baseAddress, int count, Func<int, (byte R, byte G, byte B)> colourOf)
    {
        const int cols = 16;
        const int scale = 28; // 8x8 pattern at 3x + 4px margin
        var rows = (count + cols - 1) / cols;
        var width = cols * scale + 4;
        var height = rows * scale + 4;
        var rgb = new byte[width * height * 3];
        Fill(rgb, 18, 20, 28);
        for (var tile = 0; tile < count; tile++)
        {
            // The cells start 2 px in, leaving the 2 px outer border that the +4 in the width and
            // height pays for.
            var cellX = 2 + (tile % cols) * scale;
            var cellY = 2 + (tile / cols) * scale;
            var fg = colourOf(tile);
            for (var row = 0; row < 8; row++)
            {
                // Each pattern is 8 bytes, one per row. The & 0x3FFF wraps addresses into the 16
                // KB VRAM range, so a high base cannot index past the array.
                var bits = vram[(baseAddress + tile * 8 + row) & 0x3FFF];
                for (var col = 0; col < 8; col++)
                {
                    // Bit 7 is the leftmost pixel of the row.
                    if (((bits >> (7 - col)) & 1) != 0)
                    {
                        FillRect(rgb, width, cellX + col * 3, cellY + row * 3, 3, 3, fg);
                    }
                }
            }
        }

        WritePng(path, width, height, rgb);
    }

    /// <summary>16x16 sprite sheet: sprite N is composed of patterns N..N+3 (UL,LL,UR,LR).</summary>
    private static void WriteSprites16(string path, byte[] vram, int baseAddress)
    {
        // Ignore the empty slots so the sheet stays legible.
        var used = new List<int>();
        // Sprite candidates step by 4 because each 16x16 sprite uses four consecutive 8x8
        // patterns, which gives 64 candidates.
        for (var sprite = 0; sprite < 256; sprite += 4)
        {
            var anyNonZero = false;
            // The outer loop stops as soon as one non-zero byte is found, because the inner break
            // only leaves the row loop.
            for (var part = 0; part < 4 && !anyNonZero; part++)
            {
                for (var row = 0; row < 8; row++)
                {
                    if (vram[(baseAddress + (sprite + part) * 8 + row) & 0x3FFF] != 0)
                    {
                        anyNonZero = true;
                        break;
                    }
                }
            }

            if (anyNonZero)
            {
                used.Add(sprite);
            }
        }

        // Each 16x16 sprite is drawn at 3x (48 px) with 6 px of spacing, giving 54 px cells in 12
        // columns. The width is fixed at 12*54 + 4 = 652.
        const int cell = 16 * 3 + 6;
        const int cols = 12;
        // When there are no used sprites, the sheet still gets one empty row, so a valid image is
        // always written.
        var rows = Math.Max(1, (used.Count + cols - 1) / cols);
        const int imageWidth = cols * cell + 4;
        var imageHeight = rows * cell + 4;
        var rgb = new byte[imageWidth * imageHeight * 3];
        Fill(rgb, 18, 20, 28);
        for (var index = 0; index < used.Count; index++)
        {
            var cellX = 2 + (index % cols) * cell;
            var cellY = 2 + (index / cols) * cell;
            for (var part = 0; part < 4; part++)
            {
                var sprite = used[index] + part;
                for (var row = 0; row < 8; row++)
                {
                    var bits = vram[(baseAddress + sprite * 8 + row) & 0x3FFF];
                    for (var col = 0; col < 8; col++)
                    {
                        if (((bits >> (7 - col)) & 1) == 0)
                        {
                            continue;
                        }

                        // Part 0 goes at (0,0), part 1 at (0,8), part 2 at (8,0) and part 3 at
                        // (8,8), in pattern pixels before the 3x scale.
                        var offsetX = (part / 2) * 8; // UL/LL are the left half, UR/LR the right
                        var offsetY = (part % 2) * 8;
                        FillRect(rgb, imageWidth, cellX + offsetX * 3 + col * 3, cellY + offsetY * 3 + row * 3, 3, 3, (0xFF, 0xFF, 0xFF));
                    }
                }
            }
        }

        WritePng(path, imageWidth, imageHeight, rgb);
    }

    /// <summary>RGBA atlas of the player poses (16x32 each, taken from the central columns of
    /// each pose) plus its .atlas file, written under Art.</summary>
    private static void BuildSpriteAtlas(byte[] rom, string extracted, Action<string>? log)
    {
        // Builds a horizontal strip of poses, 16 pixels each, with a transparent background and a
        // text atlas. Each entry in the atlas is a name line, an "x,y,w,h" line and a "0,0" line.
        if (rom is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<(int Frame, byte[] Sprites)> poses = RomScreens.CapturePlayerPoses(rom, 7200);
            if (poses.Count == 0)
            {
                return;
            }

            // For example, 5 poses give an 80x32 RGBA image. Zero poses return earlier, so the
            // width is never 0.
            var width = poses.Count * 16;
            const int height = 32;
            var rgba = new byte[width * height * 4];
            var atlas = new StringBuilder();
            for (var poseIndex = 0; poseIndex < poses.Count; poseIndex++)
            {
                var pose = poses[poseIndex].Sprites;
                for (var row = 0; row < 32; row++)
                {
                    for (var col = 0; col < 16; col++)
                    {
                        // Each pose bitmap is read as 32 bytes per row, and only columns 8..23 are
                        // copied. Pixels with value 0 keep alpha 0.
                        var value = pose[row * 32 + 8 + col]; // cols 8..23
                        var offset = (row * width + poseIndex * 16 + col) * 4;
                        if (value != 0)
                        {
                            // A stored value v means palette entry (v - 1) & 15, because 0 is kept
                            // for transparent.
                            var color = Tms[(value - 1) & 15];
                            rgba[offset] = color.R; rgba[offset + 1] = color.G; rgba[offset + 2] = color.B; rgba[offset + 3] = 0xFF;
                        }
                    }
                }

                // Frames are formatted with two digits, so frame 7 becomes "_07".
                var name = $"vick_s0_{poses[poseIndex].Frame:00}";
                atlas.Append(name).Append('\n');
                atlas.Append($"{poseIndex * 16},0,16,32\n");
                atlas.Append("0,0\n");
            }

            var dir = Path.Combine(extracted, "Art");
            Directory.CreateDirectory(dir);
            WritePngRgba(Path.Combine(dir, "kv2.png"), width, height, rgba);
            File.WriteAllText(Path.Combine(dir, "kv2.atlas"), atlas.ToString(), new UTF8Encoding(false));
            log?.Invoke($"report: atlas with {poses.Count} player poses");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ExtractionPreview] atlas: " + ex.Message);
        }
    }

    private static void WritePlayerPoses(string path, IReadOnlyList<(int Frame, byte[] Sprites)> poses)
    {
        // Each pose is 32x32 pixels at 3x plus 2 columns of spacing, so 34 * 3 = 102 px per cell.
        // Seven poses per row makes the width 7*102 + 4 = 718.
        const int cell = 34 * 3;     // 32 MSX1 columns + 2 of dark padding
        const int imageCols = 7;     // one row per 7 poses
        // The pose count is rounded up to whole rows. Zero poses still give one empty row, so a
        // valid image is written.
        var rows = Math.Max(1, (poses.Count + 7 - 1) / 7);
        var imageWidth = imageCols * cell + 4;
        var imageHeight = rows * cell + 4;
        var rgb = new byte[imageWidth * imageHeight * 3];
        Fill(rgb, 18, 20, 28);
        for (var pose = 0; pose < poses.Count; pose++)
        {
            var cellX = 2 + (pose % imageCols) * cell;
            var cellY = 2 + (pose / imageCols) * cell;
            var bitmap = poses[pose].Sprites;
            for (var row = 0; row < 32; row++)
            {
                for (var col = 0; col < 32; col++)
                {
                    // A value of 0 is transparent and leaves the background showing. Any other
                    // value v selects palette entry (v - 1) & 15.
                    var value = bitmap[row * 32 + col];
                    if (value == 0)
                    {
                        continue;
                    }

                    // Subtraction binds tighter than & in C#, so the check below tests the same
                    // (value - 1) & 15 index as this lookup. It matches only value 2.
                    var color = Tms[(value - 1) & 15];
                    // TMS colour 1 (black) is drawn as dark grey
                    if ((value - 1 & 15) == 1)
                    {
                        color = (0x3C, 0x42, 0x54);
                    }

                    FillRect(rgb, imageWidth, cellX + col * 3, cellY + row * 3, 3, 3, color);
                }
            }
        }

        WritePng(path, imageWidth, imageHeight, rgb);
    }

    /// <summary>
    /// Reads the colour byte at colourBase + (tile / 8) * 8 and uses its high nibble. Tiles 0–7 all
    /// read the byte at colourBase, and tiles 8–15 read colourBase + 8.
    /// </summary>
    private static (byte R, byte G, byte B) TileColour(byte[] vram, int colourBase, int tile)
    {
        var entry = colourBase + (tile / 8) * 8;
        var value = vram[entry & 0x3FFF];
        return Tms[(value >> 4) & 15];
    }

    /// <summary>
    /// The 16-entry RGB palette used for pose pixels and tile colours. Entries 0 and 1 are both
    /// black.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] Tms =
    [
        (0, 0, 0), (0, 0, 0), (33, 200, 66), (94, 220, 120), (84, 85, 237), (125, 118, 252),
        (212, 82, 77), (66, 235, 245), (252, 85, 84), (255, 121, 120), (212, 193, 84), (230, 206, 128),
        (33, 176, 59), (201, 91, 186), (204, 204, 204), (255, 255, 255)
    ];

    /// <summary>Fixed screens shipped with the game under Content/Rom/Art/Screens, for comparison.</summary>
    private static List<(string Name, string RelativePath)> BuildCompare(string extracted, string outDir)
    {
        var result = new List<(string Name, string RelativePath)>();
        // Reads .bin screens from a Content/Rom/Art/Screens folder under the application's base
        // directory, not from the extraction folder. When that folder is missing, no comparison
        // section is produced.
        var rom = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Rom", "Art", "Screens");
        if (!Directory.Exists(rom))
        {
            return result;
        }

        // The compare output folder is only created when the source folder exists.
        Directory.CreateDirectory(outDir);
        foreach (var file in Directory.GetFiles(rom, "*.bin").OrderBy(f => f))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            try
            {
                var decoded = ScreenAssembler.DecodeFile(file);
                WritePng(Path.Combine(outDir, name + ".png"), decoded.Width * ScreenScale, decoded.Height * ScreenScale, ScaleRgb(decoded, ScreenScale));
                result.Add((name, "compare/" + name + ".png"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ExtractionPreview] compare " + name + ": " + ex.Message);
            }
        }

        return result;
    }

    private static (int Songs, int Clips) BuildMusicSheet(string packagePath, string preview, Action<string>? log)
    {
        return (0, 0);
    }

    private static string ReadStamp(string extracted)
    {
        var stamp = Path.Combine(extracted, "audio.source.json");
        // A missing stamp file becomes "{}", so BuildHtml falls back to "?" and to the music
        // counts passed in.
        return File.Exists(stamp) ? File.ReadAllText(stamp) : "{}";
    }

    /// <summary>
    /// Writes a Windows-style internet shortcut that points at the gallery page as a file URI. Only
    /// IOException is swallowed, so other failures still reach the caller.
    /// </summary>
    private static void TryWriteShortcut(string path, string target)
    {
        try
        {
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\n", Encoding.ASCII);
        }
        catch (IOException)
        {
        }
    }

    private static void TryOpen(string path) => ShellLauncher.Open(path);

    private static string BuildHtml(
        List<(string Name, string RelativePath)> screens,
        List<(string Name, string RelativePath)> stages,
        List<(string Name, string RelativePath)> patterns,
        List<(string Name, string RelativePath)> compare,
        (int Songs, int Clips) music,
        string stampJson)
    {
        // Defaults shown when the stamp has no ROM name or hash. Song and effect counts start from
        // the music step and are replaced by the stamp's "songs" and "clips" when present.
        var rom = "?";
        var sha = "?";
        var songs = music.Songs;
        var clips = music.Clips;
        try
        {
            using var doc = JsonDocument.Parse(stampJson);
            if (doc.RootElement.TryGetProperty("rom", out var r)) rom = r.GetString() ?? "?";
            // Only the first 12 characters of the hash are shown.
            if (doc.RootElement.TryGetProperty("sha1", out var s)) sha = (s.GetString() ?? "?")[..12];
            if (doc.RootElement.TryGetProperty("songs", out var n)) songs = n.GetInt32();
            if (doc.RootElement.TryGetProperty("clips", out var c)) clips = c.GetInt32();
        }
        catch (JsonException)
        {
        }

        var html = new StringBuilder();
        html.Append(@"<!doctype html><html lang=""en""><head><meta charset=""utf-8"">
<title>King's Valley II — content extracted from the ROM</title>
<style>
 :root{color-scheme:dark}
 body{margin:0;background:#0b0c12;color:#e8e8f0;font:15px/1.5 system-ui,Segoe UI,Roboto,sans-serif}
 header{padding:24px 28px;background:linear-gradient(180deg,#151a2b,#0b0c12);border-bottom:1px solid #262b3d}
 h1{margin:0 0 6px;font-size:22px}
 h2{margin:32px 28px 12px;font-size:17px;color:#9fb4ff}
 .meta{color:#98a0b8;font-size:13px}
 .meta code{background:#171b28;padding:1px 6px;border-radius:4px}
 .grid{display:flex;flex-wrap:wrap;gap:14px;padding:0 28px 28px}
 .card{display:block;text-decoration:none;color:inherit;background:#131725;border:1px solid #232941;
       border-radius:10px;padding:8px;transition:transform .12s,border-color .12s}
 .card:hover{transform:translateY(-2px);border-color:#4a5c99}
 .card img{display:block;image-rendering:pixelated;max-width:100%;border-radius:6px}
 .card span{display:block;margin-top:6px;font-size:12px;color:#aab2cc}
 .player{margin:0 28px 28px;padding:18px 20px;background:#131725;border:1px solid #232941;border-radius:12px}
 .player kbd{background:#262b3d;border:1px solid #39405c;border-bottom-width:2px;border-radius:5px;
             padding:1px 6px;font:600 12px/1.4 ui-monospace,Consolas,monospace}
 .player code{background:#171b28;padding:1px 6px;border-radius:4px}
 .player a{color:#9fb4ff}
 footer{padding:18px 28px 40px;color:#5f6880;font-size:12px}
</style></head><body>
<header>
 <h1>King's Valley II — content extracted from the ROM</h1>");
        // The ROM name and hash are HTML-encoded before being inserted; the counts are numbers and
        // are inserted directly.
        html.Append($@" <div class=""meta"">ROM: <code>{Escape(rom)}</code> · sha1 <code>{Escape(sha)}</code>
 · {songs} songs · {clips} effects · {stages.Count} stages · {screens.Count} screens</div>
</header>

<h2>Music</h2>
<div class=""player"">
 <b>{songs} songs and {clips} effects</b> extracted from the ROM into <code>audio.msxaudio</code>.
 To listen, open the game and press <kbd>ESC</kbd> → <b>PLAYER</b>: on first use it downloads the
 player and opens the package. Nothing is bundled with the game.
 <div class=""meta"" style=""margin-top:12px"">
   Download the player now:
   <a href=""{DownloadUrl}"" target=""_blank"" rel=""noopener"">MSXScope for this platform</a> ·
   <a href=""https://releases.example/MsxAudio/releases"" target=""_blank"" rel=""noopener"">all releases</a>
 </div>
</div>

<h2>Fixed screens ({screens.Count})</h2>
<div class=""grid"">");
        AppendCards(html, screens);
        // The comparison and pattern sections are written only when they have items, but the
        // screen and stage sections always appear, even when empty.
        if (compare.Count > 0)
        {
            html.Append($@"
<h2>Comparison: the port's MSX2 art ({compare.Count})</h2>
<p class=""meta"" style=""padding:0 28px 8px"">This art does <b>not</b> come from the MSX1 ROM — it is the
MSX2 version (from the longplay). SCREEN 2 on the MSX1 allows 2 colours per 8-pixel row per tile;
SCREEN 5 on the MSX2 allows 16.</p>
<div class=""grid"">");
            AppendCards(html, compare);
        }

        if (patterns.Count > 0)
        {
            html.Append($@"
<h2>Pattern sheets ({patterns.Count})</h2>
<p class=""meta"" style=""padding:0 28px 8px"">Read from the game's VDP: 256 sprite patterns (8x8), the
16x16 sprites composed the way the chip does it, and the 256 background tiles with their colours —
where the MSX1 font lives (A–Z, 0–9 in patterns 192+ and 224+).</p>
<div class=""grid"">");
            AppendCards(html, patterns);
        }

        html.Append($@"
<h2>Stages ({stages.Count})</h2>
<div class=""grid"">");
        AppendCards(html, stages);
        html.Append(@"
<footer>PNGs are generated for reference only; the game reads <code>.bin</code>/JSON and the
<code>.msxaudio</code> package. Click an image to open it full size.</footer></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Writes one linked thumbnail card per item, then closes the grid div that the caller opened
    /// just before.
    /// </summary>
    private static void AppendCards(StringBuilder html, List<(string Name, string RelativePath)> items)
    {
        foreach (var (name, href) in items)
        {
            // The same relative path is used as both the link and the image source. The name is
            // HTML-encoded for the alt text and the caption.
            html.Append($@"<a class=""card"" href=""{href}"" target=""_blank"">")
                .Append($@"<img src=""{href}"" alt=""{Escape(name)}"">")
                .Append($@"<span>{Escape(name)}</span></a>")
                .Append('\n');
        }

        html.Append("</div>\n");
    }

    private static string Escape(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Builds the latest-release download link from the installer's asset name, with a fixed file
    /// name used when AssetName is null.
    /// </summary>
    private static string DownloadUrl => "https://releases.example/MsxAudio/releases/latest/download/"
        + (Garmetix.MsxAudio.Extraction.MsxScopeInstaller.AssetName ?? "MSXScope-win-x64.zip");

    /// <summary>
    /// Writes an 8-bit RGB PNG. The rgb buffer must hold width * height * 3 bytes in row-major
    /// order, or the row copies will throw.
    /// </summary>
    private static void WritePng(string path, int width, int height, byte[] rgb)
    {
        using var stream = File.Create(path);
        // The fixed eight-byte signature that every PNG file must begin with.
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        // Bit depth 8 and colour type 2 (RGB). The remaining IHDR bytes stay 0: default
        // compression, filter method 0 and no interlacing.
        ihdr[8] = 8;
        ihdr[9] = 2;
        WriteChunk(stream, "IHDR", ihdr);
        using (var raw = new MemoryStream())
        {
            for (var row = 0; row < height; row++)
            {
                // Every scanline starts with filter type 0 (None), so the raw rows follow
                // unchanged.
                raw.WriteByte(0);
                raw.Write(rgb, row * width * 3, width * 3);
            }

            raw.Position = 0;
            using var compressed = new MemoryStream();
            // The zlib stream must be disposed before reading the buffer so its final block and
            // checksum are written. leaveOpen keeps the MemoryStream usable after that.
            using (var z = new ZLibStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
            {
                raw.CopyTo(z);
            }

            WriteChunk(stream, "IDAT", compressed.ToArray());
        }

        WriteChunk(stream, "IEND", []);
    }

    /// <summary>
    /// Same layout as WritePng but with colour type 6, so the buffer must hold 4 bytes per pixel
    /// and the PNG keeps transparency.
    /// </summary>
    internal static void WritePngRgba(string path, int width, int height, byte[] rgba)
    {
        using var stream = File.Create(path);
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        ihdr[8] = 8;
        ihdr[9] = 6; // RGBA
        WriteChunk(stream, "IHDR", ihdr);
        using (var raw = new MemoryStream())
        {
            for (var row = 0; row < height; row++)
            {
                raw.WriteByte(0);
                raw.Write(rgba, row * width * 4, width * 4);
            }

            raw.Position = 0;
            using var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
            {
                raw.CopyTo(z);
            }

            WriteChunk(stream, "IDAT", compressed.ToArray());
        }

        WriteChunk(stream, "IEND", []);
    }

    /// <summary>
    /// Writes a PNG chunk as length, type, data and CRC. The CRC covers the type and data bytes but
    /// not the length.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var header = new byte[4];
        // The length field counts only the data, so an empty chunk such as IEND has length 0.
        WriteBigEndian(header, 0, (uint)data.Length);
        stream.Write(header);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        // Standard CRC-32 is computed table-driven: start at all ones, process one byte per step,
        // then invert the result at the end.
        uint crc = 0xFFFFFFFF;
        foreach (var b in typeBytes)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        crc ^= 0xFFFFFFFF;
        var footer = new byte[4];
        WriteBigEndian(footer, 0, crc);
        stream.Write(footer);
    }

    /// <summary>
    /// PNG stores its integers most significant byte first; for example, 409 is written as 00 00 01
    /// 99.
    /// </summary>
    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Built once when the class is initialised and shared by every WriteChunk call.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (var k = 0; k < 8; k++)
            {
                // Uses the reflected CRC-32 polynomial, eight shift steps per byte value, to fill
                // the 256-entry lookup.
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    /// <summary>Legend colours for the stage tiles.</summary>
    private static readonly Dictionary<char, (byte R, byte G, byte B)> TileColors = new()
    {
        ['#'] = (206, 206, 216),
        ['?'] = (146, 112, 78),
        ['='] = (86, 200, 126),
        ['.'] = (24, 26, 38),
        [' '] = (24, 26, 38)
    };
}
