/*
 * Runs the sliding-tile puzzle screen: the scene loads a background and a tile sheet and hands
 * them to one renderer component, which holds a 5x5 board of tile indices with a single hole. The
 * renderer's Update reads keyboard, gamepad and pointer input, moves the cursor, slides tiles into
 * the hole and advances a short slide animation. The solved check runs only when that animation
 * completes, so a move is judged after its tiles have landed. Once solved, only Escape is handled
 * and the cursor frame is no longer drawn.
 */
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Jigsaw puzzle: reorder 5x5 tiles into the complete picture.
/// Tile data from 4 boards in the ROM, stored column by column.
/// 0 = hole, 1-24 = picture tile.
/// </summary>
public class PuzzleScene : SceneBase
{
    private const int RewardLives = 3;

    /// <summary>
    /// Audio is initialised before the textures load. Both textures go to the renderer, which
    /// disposes and replaces them when the graphics variant changes.
    /// </summary>
    protected override void OnInitialize()
    {
        GameAudio.Initialize();
        string screenPath = RomContent.ScreenPath("puzzle");
        Texture2D background = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, screenPath);
        string tilesPath = RomContent.ScreenPath("puzzle_tiles");
        Texture2D tiles = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, tilesPath);

        // Board 0 is the default. A numeric KINGSVALLEY_PUZZLE_BOARD is clamped into range, so "7"
        // selects board 3 and "-2" selects board 0. A missing or non-numeric value leaves board 0.
        int board = 0;
        string? boardEnv = System.Environment.GetEnvironmentVariable("KINGSVALLEY_PUZZLE_BOARD");
        if (int.TryParse(boardEnv, out int parsed))
            board = System.Math.Clamp(parsed, 0, Boards.Length - 1);

        // The entity name "puzzle" must match the name OnGfxVariantChanged looks up.
        Entity puzzleEntity = AddEntity(new Entity("puzzle"));
        puzzleEntity.AddComponent(new PuzzleRenderer(background, tiles, board));
    }

    public override void OnGfxVariantChanged()
    {
        // If the entity or its renderer cannot be found, nothing is reloaded.
        PuzzleRenderer? renderer = FindEntity("puzzle")?.GetComponent<PuzzleRenderer>();
        if (renderer == null)
            return;
        renderer.ReloadGraphics();
    }

    /// <summary>
    /// Each board lists 25 values column by column, so entry col*5+row belongs to cell (col,row).
    /// Each board contains exactly one 0, which becomes the hole; LoadBoard converts the values.
    /// </summary>
    private static readonly int[][] Boards = new int[4][]
    {
        // Board 1
        new[] { 11, 17, 23, 4, 18, 10, 1, 12, 13, 19, 7, 22, 9, 24, 14, 21, 8, 20, 3, 0, 6, 2, 16, 5, 15 },
        // Board 2
        new[] { 4, 18, 15, 11, 3, 8, 24, 23, 7, 19, 16, 5, 12, 0, 14, 21, 22, 17, 6, 10, 1, 9, 13, 20, 2 },
        // Board 3
        new[] { 7, 20, 11, 16, 24, 18, 1, 6, 12, 5, 8, 21, 10, 17, 13, 14, 22, 2, 9, 0, 19, 15, 23, 3, 4 },
        // Board 4
        new[] { 15, 4, 8, 2, 11, 0, 13, 22, 14, 19, 6, 12, 7, 18, 21, 20, 23, 17, 24, 10, 5, 16, 3, 9, 1 },
    };

    /// <summary>
    /// _board is indexed row-major through CellIndex, but the solved picture is defined
    /// column-major: cell (col,row) must hold tile col*5+row. So cell (1,0) needs tile 5, and the
    /// bottom-right cell needs tile 24, which is the hole.
    /// </summary>
    private sealed class PuzzleRenderer : RenderableComponent, IUpdatable
    {
        /// <summary>
        /// These are pixel offsets of the top-left cell before the vertical centring offset is
        /// added. Pitch equals TileSize, so neighbouring tiles touch without a gap.
        /// </summary>
        private const int BoardX = 88;
        private const int BoardY = 48;
        private const int TileSize = 16;
        private const int Pitch = 16;
        private const int Size = 5;

        // Hole tile index in the tile sheet
        private const int HolePiece = 24;

        /// <summary>
        /// These textures are owned by the component: ReloadGraphics disposes them before loading
        /// replacements.
        /// </summary>
        private Texture2D _background;
        private Texture2D _tiles;

        /// <summary>
        /// Reload graphics after a GFX variant change.
        /// </summary>
        public void ReloadGraphics()
        {
            // The old textures are disposed first, then the same two screen paths are loaded
            // again, picking up whatever RomContent.ScreenPath now resolves.
            _background?.Dispose();
            _tiles?.Dispose();
            string screenPath = RomContent.ScreenPath("puzzle");
            _background = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, screenPath);
            string tilesPath = RomContent.ScreenPath("puzzle_tiles");
            _tiles = ScreenBuilder.LoadTexture(Nez.Core.GraphicsDevice, tilesPath);
        }

        /// <summary>
        /// Centres the background vertically in the 212-pixel screen. For example, a 192-pixel-high
        /// image gives (212-192)/2 = 10. With no background the offset is 0. Both rendering and
        /// click mapping use this offset.
        /// </summary>
        private int ScreenOffsetY => _background != null ? (212 - _background.Height) / 2 : 0;

        /// <summary>
        /// Holds one tile index per cell (0..23 for pictures, HolePiece for the hole), and always
        /// contains exactly one hole.
        /// </summary>
        private readonly int[] _board = new int[25];

        /// <summary>
        /// These are the cursor cell coordinates, kept within 0..Size-1.
        /// </summary>
        private int _column, _row;
        private bool _solved;
        private int _solvedTicks;
        private readonly System.Collections.Generic.List<SlidingPiece> _slidingPieces = new();
        /// <summary>
        /// Progress below 1 means _slidingPieces are still being animated. Whenever progress
        /// reaches 1 the list is cleared, so an idle state always has an empty list.
        /// </summary>
        private float _slideProgress = 1f; // 1.0 = done
        private const float SlideDuration = 0.09f; // ~5 frames

        /// <summary>
        /// Records one tile moving a single cell. _board already holds the tile at its To cell; the
        /// From cell is used only for drawing.
        /// </summary>
        private struct SlidingPiece
        {
            public int Piece;
            public int FromCol, FromRow;
            public int ToCol, ToRow;
        }

        /// <summary>
        /// The board loads first. With KINGSVALLEY_PUZZLE_SOLVED set to exactly "1", it is
        /// overwritten with the solved layout and CheckSolved marks it solved at once, playing the
        /// confirm sound.
        /// </summary>
        public PuzzleRenderer(Texture2D background, Texture2D tiles, int board)
        {
            _background = background;
            _tiles = tiles;
            LoadBoard(board);
            if (System.Environment.GetEnvironmentVariable("KINGSVALLEY_PUZZLE_SOLVED") == "1")
            {
                SetSolvedBoard();
                CheckSolved();
            }
        }

        /// <summary>
        /// Covers the full 256x212 screen.
        /// </summary>
        public override RectangleF Bounds => new RectangleF(0, 0, 256, 212);

        /// <summary>
        /// Draws the picture, then every tile from the tile sheet (16x16 tiles laid out left to
        /// right, top to bottom; the hole is tile 24), sliding tiles between their two cells, and
        /// the cursor frame until the puzzle is solved.
        /// </summary>
        public override void Render(Batcher batcher, Camera camera)
        {
            // The whole screen is cleared to black so the margins above and below a shorter
            // background are filled.
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);
            int offsetY = ScreenOffsetY;
            if (_background != null)
                batcher.Draw(_background, new Vector2(0, offsetY), null, Color.White, 0, Vector2.Zero, Vector2.One, SpriteEffects.None, 0);
            if (_tiles == null)
                return;
            // perRow is at least 1, so a sheet narrower than one tile cannot cause division by
            // zero. With an 80-pixel-wide sheet, perRow is 5 and piece 7 comes from source
            // (32,16). Fractional col and row give the in-between positions of sliding tiles.
            void Tile(int piece, float col, float row)
            {
                int perRow = System.Math.Max(1, _tiles.Width / TileSize);
                var source = new Rectangle(piece % perRow * TileSize, piece / perRow * TileSize, TileSize, TileSize);
                batcher.Draw(_tiles, new Vector2(BoardX + col * Pitch, BoardY + offsetY + row * Pitch), source, Color.White, 0, Vector2.Zero, Vector2.One, SpriteEffects.None, 0);
            }
            for (int i = 0; i < _board.Length; i++)
            {
                int col = i % Size, row = i / Size;
                // A cell counts as sliding only while the animation runs and some moving tile has
                // this cell as its destination.
                bool sliding = _slideProgress < 1f && _slidingPieces.Exists(p => p.ToCol == col && p.ToRow == row);
                // A tile still sliding into this cell is drawn on its way, over the hole left behind.
                Tile(sliding ? HolePiece : _board[i], col, row);
            }
            // The list is empty when idle, so this draws nothing outside an animation.
            foreach (SlidingPiece piece in _slidingPieces)
                Tile(piece.Piece, MathHelper.Lerp(piece.FromCol, piece.ToCol, _slideProgress), MathHelper.Lerp(piece.FromRow, piece.ToRow, _slideProgress));
            if (_solved)
                return;
            // The cursor frame is four 1-pixel lines around the cursor cell, at the same offset as
            // the tiles.
            int x = BoardX + _column * Pitch, y = BoardY + offsetY + _row * Pitch;
            MsxScreen.Fill(batcher, new Rectangle(x, y, TileSize, 1), Color.White);
            MsxScreen.Fill(batcher, new Rectangle(x, y + TileSize - 1, TileSize, 1), Color.White);
            MsxScreen.Fill(batcher, new Rectangle(x, y, 1, TileSize), Color.White);
            MsxScreen.Fill(batcher, new Rectangle(x + TileSize - 1, y, 1, TileSize), Color.White);
        }

        /// <summary>
        /// Board index of the cell at (col, row) in the 5x5 board.
        /// </summary>
        private int CellIndex(int col, int row) => row * Size + col;

        public void Update()
        {
            // Slide animation
            if (_slideProgress < 1f)
            {
                // Progress advances by elapsed time over 0.09 s. At 60 fps that is about 0.185 per
                // frame, so it finishes on the sixth frame.
                _slideProgress += Time.DeltaTime / SlideDuration;
                if (_slideProgress >= 1f)
                {
                    _slideProgress = 1f;
                    _slidingPieces.Clear();
                    // This is the only place a player move can mark the board solved.
                    CheckSolved();
                }
            }

            if (_solved)
            {
                // After solving, number keys, the pointer and cursor input are all ignored.
                _solvedTicks++;
                if (Nez.Input.IsKeyPressed(Keys.Escape))
                    GameNavigation.GoTo(GameSceneId.MainMenu);
                return;
            }

            // Switch board with number keys
            for (int i = 0; i < 4; i++)
            {
                // Keys 1 to 4 on the main row or the numpad select boards 0 to 3. The return means
                // no other input is handled in the frame that switches boards.
                if (Nez.Input.IsKeyPressed((Keys)(Keys.D1 + i)) || Nez.Input.IsKeyPressed((Keys)(Keys.NumPad1 + i)))
                {
                    FinishSlideInstant();
                    LoadBoard(i);
                    GameAudio.PlayConfirm();
                    return;
                }
            }

            // Mouse/touch: click to move piece toward hole or select cell
            if (UnifiedPointer.IsJustPressed)
            {
                // The Y value is shifted back by the centring offset so it lines up with the board
                // coordinates used in Render.
                Vector2 pos = UnifiedPointer.Position;
                pos.Y -= ScreenOffsetY;
                // Floor is used rather than a plain cast so that points just left of or above the
                // board become -1 and are rejected. For x = 87, (87-88)/16 = -0.0625 floors to -1,
                // whereas a cast would give 0.
                int clickCol = (int)System.MathF.Floor((pos.X - BoardX) / Pitch);
                int clickRow = (int)System.MathF.Floor((pos.Y - BoardY) / Pitch);
                if (clickCol >= 0 && clickCol < Size && clickRow >= 0 && clickRow < Size)
                    HandleCellClick(clickCol, clickRow);
            }

            // Cursor movement
            bool left = Nez.Input.IsKeyPressed(Keys.Left) || Nez.Input.IsKeyPressed(Keys.A);
            bool right = Nez.Input.IsKeyPressed(Keys.Right) || Nez.Input.IsKeyPressed(Keys.D);
            bool up = Nez.Input.IsKeyPressed(Keys.Up) || Nez.Input.IsKeyPressed(Keys.W);
            bool down = Nez.Input.IsKeyPressed(Keys.Down) || Nez.Input.IsKeyPressed(Keys.S);

            // Input from every connected pad is combined with the keyboard, so any device can move
            // the cursor.
            for (int i = 0; i < Nez.Input.GamePads.Length; i++)
            {
                GamePadData gp = Nez.Input.GamePads[i];
                if (!gp.IsConnected())
                    continue;
                left |= gp.DpadLeftPressed || gp.IsLeftStickLeftPressed();
                right |= gp.DpadRightPressed || gp.IsLeftStickRightPressed();
                up |= gp.DpadUpPressed || gp.IsLeftStickUpPressed();
                down |= gp.DpadDownPressed || gp.IsLeftStickDownPressed();
            }

            // Each direction is clamped at the board edge independently. Left and right pressed in
            // the same frame cancel out, and the sound plays once however many axes changed.
            bool moved = false;
            if (left && _column > 0)
            {
                _column--;
                moved = true;
            }

            if (right && _column < Size - 1)
            {
                _column++;
                moved = true;
            }

            if (up && _row > 0)
            {
                _row--;
                moved = true;
            }

            if (down && _row < Size - 1)
            {
                _row++;
                moved = true;
            }

            if (moved)
                GameAudio.PlayCursor();

            // Push piece with space or enter
            if (Nez.Input.IsKeyPressed(Keys.Space) || Nez.Input.IsKeyPressed(Keys.Enter))
                PushAtCursor();

            for (int i = 0; i < Nez.Input.GamePads.Length; i++)
            {
                GamePadData gp = Nez.Input.GamePads[i];
                if (!gp.IsConnected())
                    continue;
                // The break stops a second connected pad from pushing again in the same frame.
                if (gp.IsButtonPressed(Buttons.A) || gp.IsButtonPressed(Buttons.Start))
                {
                    PushAtCursor();
                    break;
                }
            }

            // Escape returns to the main menu whether or not a move was made this frame.
            if (Nez.Input.IsKeyPressed(Keys.Escape))
                GameNavigation.GoTo(GameSceneId.MainMenu);
        }

        /// <summary>
        /// Complete any active slide animation instantly.
        /// </summary>
        private void FinishSlideInstant()
        {
            // This only cuts the animation short. The board already holds the final positions, and
            // no solved check is made here.
            if (_slideProgress < 1f)
            {
                _slideProgress = 1f;
                _slidingPieces.Clear();
            }
        }

        /// <summary>
        /// Load a board from the ROM tile data.
        /// Convert 1-based → 0-based sprite index. 0 (hole) → HolePiece.
        /// </summary>
        private void LoadBoard(int board)
        {
            // The index is clamped again, so any int is accepted.
            int[] raw = Boards[System.Math.Clamp(board, 0, Boards.Length - 1)];
            for (int row = 0; row < Size; row++)
            {
                for (int col = 0; col < Size; col++)
                {
                    // The column-major source entry (col,row) is stored row-major. A 0 becomes
                    // HolePiece, and 1..24 become tile indices 0..23.
                    int val = raw[col * Size + row];
                    _board[row * Size + col] = val == 0 ? HolePiece : val - 1;
                }
            }

            // Cursor, solved state and any animation are all reset, so switching boards mid-slide
            // or after solving starts fresh.
            _column = 0;
            _row = 0;
            _solved = false;
            _solvedTicks = 0;
            _slidingPieces.Clear();
            _slideProgress = 1f;
        }

        private void SetSolvedBoard()
        {
            for (int col = 0; col < Size; col++)
                for (int row = 0; row < Size; row++)
                {
                    // Fills each cell with its column-major target, the same rule CheckSolved
                    // tests. The bottom-right cell gets 24, the hole.
                    int target = col * Size + row;
                    _board[row * Size + col] = target;
                }
        }

        /// <summary>
        /// Click a cell: if it's in the same row or column as the hole, slide the
        /// pieces between them toward the hole. Otherwise move the cursor there.
        /// </summary>
        private void HandleCellClick(int clickCol, int clickRow)
        {
            // A running slide is completed first so the hole position read below is settled.
            FinishSlideInstant();

            // IndexOf returns the first hole. The board is kept to exactly one.
            int holeIdx = System.Array.IndexOf(_board, HolePiece);
            int holeCol = holeIdx % Size;
            int holeRow = holeIdx / Size;

            // Clicked on the hole → just update cursor, play cursor sound
            if (clickCol == holeCol && clickRow == holeRow)
            {
                _column = clickCol;
                _row = clickRow;
                GameAudio.PlayCursor();
                return;
            }

            // Check if in same column
            if (clickCol == holeCol)
            {
                _slidingPieces.Clear();
                // step points from the clicked cell toward the hole. For example, with the hole at
                // row 4 and a click on row 1, step is 1.
                int step = clickRow < holeRow ? 1 : -1;
                // The loop walks from the hole back toward the clicked cell, copying each cell's
                // neighbour one step nearer the click, so each source is read before it is
                // overwritten. In the example, rows 4, 3 and 2 receive the tiles from rows 3, 2
                // and 1, giving three slides of one cell each.
                for (int r = holeRow; r != clickRow; r -= step)
                {
                    int prevIdx = CellIndex(clickCol, r - step);
                    int curIdx = CellIndex(clickCol, r);
                    int piece = _board[prevIdx];
                    _board[curIdx] = piece;
                    _slidingPieces.Add(new SlidingPiece
                    {
                        Piece = piece,
                        FromCol = clickCol, FromRow = r - step,
                        ToCol = clickCol, ToRow = r,
                    });
                }
                // The clicked cell is now empty, and the cursor moves onto the new hole.
                _board[CellIndex(clickCol, clickRow)] = HolePiece;
                _column = clickCol;
                _row = clickRow;
                _slideProgress = 0f;
                GameAudio.PlayCursor();
                return;
            }

            // Check if in same row
            if (clickRow == holeRow)
            {
                _slidingPieces.Clear();
                // This mirrors the column case along the row. With the hole at column 0 and a
                // click on column 2, step is -1: column 0 takes column 1's tile and column 1 takes
                // column 2's.
                int step = clickCol < holeCol ? 1 : -1;
                for (int c = holeCol; c != clickCol; c -= step)
                {
                    int prevIdx = CellIndex(c - step, clickRow);
                    int curIdx = CellIndex(c, clickRow);
                    int piece = _board[prevIdx];
                    _board[curIdx] = piece;
                    _slidingPieces.Add(new SlidingPiece
                    {
                        Piece = piece,
                        FromCol = c - step, FromRow = clickRow,
                        ToCol = c, ToRow = clickRow,
                    });
                }
                _board[CellIndex(clickCol, clickRow)] = HolePiece;
                _column = clickCol;
                _row = clickRow;
                _slideProgress = 0f;
                GameAudio.PlayCursor();
                return;
            }

            // Not in line with the hole → just move cursor
            _column = clickCol;
            _row = clickRow;
            GameAudio.PlayCursor();
        }

        /// <summary>
        /// Push the tile at the current cursor into the hole if adjacent.
        /// </summary>
        private void PushAtCursor()
        {
            FinishSlideInstant();

            // Pushing with the cursor on the hole does nothing.
            int cur = CellIndex(_column, _row);
            if (_board[cur] == HolePiece)
                return;

            int holeIdx = System.Array.IndexOf(_board, HolePiece);
            int holeCol = holeIdx % Size;
            int holeRow = holeIdx / Size;

            int dCol = 0, dRow = 0;
            // Only a hole orthogonally adjacent to the cursor allows a move. Diagonal or distant
            // holes return without a sound.
            if (_column > 0 && holeCol == _column - 1 && holeRow == _row)
                dCol = -1;
            else if (_column < Size - 1 && holeCol == _column + 1 && holeRow == _row)
                dCol = 1;
            else if (_row > 0 && holeRow == _row - 1 && holeCol == _column)
                dRow = -1;
            else if (_row < Size - 1 && holeRow == _row + 1 && holeCol == _column)
                dRow = 1;
            else
                return;

            int piece = _board[cur];
            int newCol = _column + dCol;
            int newRow = _row + dRow;
            int newIdx = CellIndex(newCol, newRow);
            // The tile and hole swap places, and the cursor follows the tile to its new cell.
            _board[newIdx] = piece;
            _board[cur] = HolePiece;
            _slidingPieces.Clear();
            _slidingPieces.Add(new SlidingPiece
            {
                Piece = piece,
                FromCol = _column, FromRow = _row,
                ToCol = newCol, ToRow = newRow,
            });
            _slideProgress = 0f;
            _column = newCol;
            _row = newRow;
            GameAudio.PlayCursor();
        }

        /// <summary>
        /// Every cell must hold col*5+row, and the first mismatch returns without changing state.
        /// On success the solved flag, tick counter and confirm sound are set.
        /// </summary>
        private void CheckSolved()
        {
            for (int col = 0; col < Size; col++)
            {
                for (int row = 0; row < Size; row++)
                {
                    int target = col * Size + row;
                    int idx = CellIndex(col, row);
                    if (_board[idx] != target)
                        return;
                }
            }

            _solved = true;
            _solvedTicks = 0;
            GameAudio.PlayConfirm();
        }
    }
}
