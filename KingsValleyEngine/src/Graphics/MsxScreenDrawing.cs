/*
 * Draws screen content with a Nez Batcher: named sprites from the game atlases, solid rectangles
 * and text in three styles, plus ScreenBuilder, which turns decoded 16-colour screen data into a
 * texture. Sprite lookups are cached by name, misses included, so Text can cheaply ask whether a
 * glyph sprite exists and fall back to built-in 5x7 bitmaps when it does not. Those bitmaps and
 * the 3x5 mini font are drawn once into a shared 128x128 texture, one 8x8 cell per character code,
 * with mini glyphs in the top half and 5x7 glyphs in the bottom half. Characters at or above 128
 * are plotted pixel by pixel through Fill instead. Anything that creates a texture needs
 * Nez.Core.GraphicsDevice to exist first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using KingsValley.Engine.Assets;
using Nez;
using Nez.Sprites;
using Nez.Textures;

namespace KingsValley.Engine.Graphics
{
    /// <summary>
    /// Looks sprites up in the game atlases and caches the resulting sub-texture sprites
    /// (they simply reference the atlas texture), with optional X-flip and tint. Also: primitive drawing
    /// (pixel texture) and built-in fallback fonts, so text works even before any artwork ships as atlas frames.
    /// </summary>
    public static class MsxScreen
    {
        /// <summary>
        /// CharSize is both the advance used by Text and ApplicationText and the side of each cell
        /// in the generated glyph texture.
        /// </summary>
        public const int CharSize = 8;
        public const int MiniCharWidth = 4;
        public const int MiniLineHeight = 5;

        /// <summary>
        /// Maps a sprite name to its resolved sprite, or to null when the name was looked up and
        /// not found, so a missing name is not searched for again until Reset.
        /// </summary>
        static Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Returns the cached entry when there is one; otherwise asks GameAssets which atlas should
        /// hold the name, uses that atlas only if its Names list contains the name, and caches
        /// either outcome.
        /// </summary>
        public static Sprite Get(string name)
        {
            if (Cache.TryGetValue(name, out var s)) return s;
            Sprite result = null;
            var atlas = GameAssets.AtlasForSprite(name);
            if (atlas != null && Array.IndexOf(atlas.Names, name) >= 0)
                result = atlas.GetSprite(name);
            Cache[name] = result; // null = unresolved
            return result;
        }

        /// <summary>
        /// Empties the cache, so later lookups consult the atlases again, including names that
        /// earlier resolved to null.
        /// </summary>
        public static void Reset() => Cache.Clear();

        public static void Draw(Batcher batcher, string name, float x, float y, bool flipX = false, Color? color = null)
        {
            Draw(batcher, name, x, y, 1f, flipX, color);
        }

        public static void Draw(Batcher batcher, string name, float x, float y, float scale, bool flipX = false, Color? color = null)
        {
            var s = Get(name);
            if (s == null)
            {
                // With no sprite, a name of the form font_X or digit_X (exactly one trailing
                // character), or font_excl, is drawn as that character's built-in 5x7 glyph at the
                // same scale, and any other missing name draws nothing. For example font_Q gives
                // 'Q' and digit_7 gives '7'; font_excl is too long for the first test and is
                // matched by its own case.
                char? c =
                    (name.StartsWith("font_", StringComparison.Ordinal) && name.Length == 6) ? name[5] :
                    (name.StartsWith("digit_", StringComparison.Ordinal) && name.Length == 7) ? name[6] :
                    name == "font_excl" ? '!' :
                    null;
                if (c is char fallback)
                    DrawFallbackChar(batcher, fallback, x, y, color ?? Color.White, scale);
                return;
            }
            // The sprite's source rectangle is drawn from its top-left corner with a uniform
            // scale, and flipX mirrors the image in place.
            batcher.Draw(s.Texture2D, new Vector2(x, y), s.SourceRect, color ?? Color.White, 0f, Vector2.Zero, new Vector2(scale, scale), flipX ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
        }

        /// <summary>Draws an actor sprite centred horizontally in the 16-pixel cell at x, bottom aligned on y + 16.</summary>
        public static void DrawActor(Batcher batcher, string name, int x, int y, bool flipX, Color? color = null)
        {
            var s = Get(name);
            if (s == null) return;
            // For a 12x14 sprite at x = 40, y = 100: drawX = 40 + 8 - 6 = 42 and drawY = 100 + 16
            // - 14 = 102. A missing sprite draws nothing here, without the named-character
            // fallback that Draw would apply.
            float drawX = x + 8 - s.SourceRect.Width / 2f;
            float drawY = y + 16 - s.SourceRect.Height;
            Draw(batcher, name, drawX, drawY, 1f, flipX, color);
        }

        // --- Hand-drawn 3x5 font -------------
        // One bitmap per glyph: bits of the word, top row first, bit 14 = left pixel of the 3-wide cell.
        public static int MiniTextWidth(string text) => (text?.Length ?? 0) * 4;

        // Breaks text into lines no wider than maxWidth (4 px/glyph). '\n' forces a break.
        public static IReadOnlyList<string> MiniTextWrap(string text, int maxWidth)
        {
            var lines = new List<string>();
            // Empty text, or a width too narrow for a single glyph, gives no lines.
            if (string.IsNullOrEmpty(text) || maxWidth < 4) return lines;
            if (text.Contains('\n'))
            {
                // Each '\n'-separated segment is wrapped on its own after '\r' is removed. An
                // empty segment wraps to nothing, so blank lines are not kept.
                foreach (var line in text.Replace("\r", "").Split('\n')) lines.AddRange(MiniTextWrap(line, maxWidth));
                return lines;
            }
            // perLine is the most characters a single line can hold; for maxWidth 20 it is 5.
            var perLine = maxWidth / 4;
            var current = new System.Text.StringBuilder();
            void Flush() { if (current.Length > 0) { lines.Add(current.ToString()); current.Clear(); } }
            // Empty entries are dropped, so runs of spaces collapse and words are rejoined with
            // single spaces.
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (MiniTextWidth(word) <= maxWidth)
                {
                    // Adding a word costs its width plus 4 px for the separating space. With
                    // maxWidth 20 and "HI" pending, "THERE" needs 8 + 4 + 20 = 32, so "HI" is
                    // flushed first.
                    if (current.Length > 0 && (current.Length * 4) + 4 + MiniTextWidth(word) > maxWidth) Flush();
                    if (current.Length > 0) current.Append(' ');
                    current.Append(word);
                    continue;
                }
                // Longer than a line on its own (e.g. "HERUKATONKA"): hard-break it.
                Flush();
                // Full perLine chunks become lines of their own, and the remainder starts the next
                // line, where later words may join it. With perLine 5, "HERUKATONKA" yields
                // "HERUK" and "ATONK" and leaves "A" pending.
                int i = 0;
                for (; word.Length - i > perLine; i += perLine) lines.Add(word.Substring(i, perLine));
                if (i < word.Length) current.Append(word, i, word.Length - i);
            }
            // Emits the last pending line, if there is one.
            Flush();
            return lines;
        }

        public static void MiniText(Batcher batcher, string text, float x, float y, Color? color = null)
        {
            Color tint = color ?? Color.White;
            float drawX = x;
            // Text is upper-cased first, so letters use the uppercase glyphs. Spaces and
            // characters without a glyph draw nothing but still advance 4 px.
            var upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c == ' ') { drawX += 4; continue; }
                ushort glyph = GetMiniGlyph(c);
                // ASCII glyphs are copied from the top half of the generated texture: 'A' (65) is
                // in row 4, column 1, so its source is (8, 32, 3, 5). Other characters with a
                // glyph, such as '▲', are plotted with one Fill per lit bit because the texture
                // only covers codes below 128.
                if (glyph != 0 && c < 128)
                {
                    int row = c / 16;
                    int column = c % 16;
                    batcher.Draw(ApplicationGlyphs,
                        new Vector2(drawX, y),
                        new Rectangle(column * 8, row * 8, 3, 5),
                        tint);
                }
                else if (glyph != 0)
                {
                    for (int row = 0; row < 5; row++)
                        for (int col = 0; col < 3; col++)
                            if ((glyph & 1 << (14 - row * 3 - col)) != 0)
                                Fill(batcher, new Rectangle((int)drawX + col, (int)y + row, 1, 1), tint);
                }
                drawX += 4;
            }
        }

        /// <summary>
        /// Returns a 15-bit bitmap in the layout described above, or 0 for a character with no
        /// glyph; every caller treats 0 as nothing to draw. Matching is exact, so lowercase letters
        /// other than 'v' return 0.
        /// </summary>
        internal static ushort GetMiniGlyph(char ch)
        {
            switch (ch)
            {
                case '0': return 0b111101101101111;
                case '1': return 0b010110010010111;
                case '2': return 0b111001111100111;
                case '3': return 0b111001111001111;
                case '4': return 0b101101111001001;
                case '5': return 0b111100111001111;
                case '6': return 0b111100111101111;
                case '7': return 0b111001010010010;
                case '8': return 0b111101111101111;
                case '9': return 0b111101111001111;
                case 'A': return 0b010101111101101;
                case 'B': return 0b110101110101110;
                case 'C': return 0b011100100100011;
                case 'D': return 0b110101101101110;
                case 'E': return 0b111100110100111;
                case 'F': return 0b111100110100100;
                case 'G': return 0b011100101101011;
                case 'H': return 0b101101111101101;
                case 'I': return 0b111010010010111;
                case 'J': return 0b001001001101010;
                case 'K': return 0b101110100110101;
                case 'L': return 0b100100100100111;
                case 'M': return 0b101111101101101;
                case 'N': return 0b110101101101101;
                case 'O': return 0b010101101101010;
                case 'P': return 0b110101110100100;
                case 'Q': return 0b010101101110011;
                case 'R': return 0b110101110101101;
                case 'S': return 0b011100010001110;
                case 'T': return 0b111010010010010;
                case 'U': return 0b101101101101111;
                case 'V': return 0b101101101101010;
                case 'W': return 0b101101101111101;
                case 'X': return 0b101101010101101;
                case 'Y': return 0b101101010010010;
                case 'Z': return 0b111001010100111;
                case '[': return 0b110100100100110;
                case ']': return 0b011001001001011;
                case '(': return 0b010100100100010;
                case ')': return 0b010001001001010;
                case '<': return 0b001010100010001;
                case '>': return 0b100010001010100;
                case '/': return 0b001010010010100;
                case ':': return 0b000010000010000;
                case '-': return 0b000000111000000;
                case '_': return 0b000000000000111;
                case '+': return 0b000010111010000;
                case '!': return 0b010010010000010;
                case '?': return 0b110001010000010;
                case '.': return 0b000000000000010;
                case ',': return 0b000000000010100;
                case '^':
                case '▲': return 0b010111111010010;
                case 'v':
                case '▼': return 0b010010111111010;
                case '◄': return 0b001011111011001;
                case '►': return 0b100110111110100;
                case '|': return 0b010010010010010;
                case '*': return 0b101010111010101;
                case '%': return 0b101001010100101;
                case '\'': return 0b010010000000000;
                case '&': return 0b010101010101011;
                case '"': return 0b101101000000000;
                case '•': return 0b000000010000000;
                default: return 0;
            }
        }

        /// <summary>
        /// Each entry is 7 rows of 5-bit values with bit 4 as the leftmost pixel. GetFallbackGlyph
        /// indexes the 36 entries as letters A to Z at 0 to 25 and digits 0 to 9 at 26 to 35.
        /// </summary>
        static readonly byte[][] FallbackGlyphsAlphaNum = [
            [0b01110,0b10001,0b10001,0b11111,0b10001,0b10001,0b10001],[0b11110,0b10001,0b10001,0b11110,0b10001,0b10001,0b11110],[0b01111,0b10000,0b10000,0b10000,0b10000,0b10000,0b01111],[0b11110,0b10001,0b10001,0b10001,0b10001,0b10001,0b11110],[0b11111,0b10000,0b10000,0b11110,0b10000,0b10000,0b11111],[0b11111,0b10000,0b10000,0b11110,0b10000,0b10000,0b10000],[0b01111,0b10000,0b10000,0b10111,0b10001,0b10001,0b01111],
            [0b10001,0b10001,0b10001,0b11111,0b10001,0b10001,0b10001],[0b11111,0b00100,0b00100,0b00100,0b00100,0b00100,0b11111],[0b00111,0b00010,0b00010,0b00010,0b00010,0b10010,0b01100],[0b10001,0b10010,0b10100,0b11000,0b10100,0b10010,0b10001],[0b10000,0b10000,0b10000,0b10000,0b10000,0b10000,0b11111],[0b10001,0b11011,0b10101,0b10101,0b10001,0b10001,0b10001],[0b10001,0b11001,0b10101,0b10011,0b10001,0b10001,0b10001],
            [0b01110,0b10001,0b10001,0b10001,0b10001,0b10001,0b01110],[0b11110,0b10001,0b10001,0b11110,0b10000,0b10000,0b10000],[0b01110,0b10001,0b10001,0b10001,0b10101,0b10010,0b01101],[0b11110,0b10001,0b10001,0b11110,0b10100,0b10010,0b10001],[0b01111,0b10000,0b10000,0b01110,0b00001,0b00001,0b11110],[0b11111,0b00100,0b00100,0b00100,0b00100,0b00100,0b00100],
            [0b10001,0b10001,0b10001,0b10001,0b10001,0b10001,0b01110],[0b10001,0b10001,0b10001,0b10001,0b10001,0b01010,0b00100],[0b10001,0b10001,0b10001,0b10101,0b10101,0b10101,0b01010],[0b10001,0b10001,0b01010,0b00100,0b01010,0b10001,0b10001],[0b10001,0b10001,0b01010,0b00100,0b00100,0b00100,0b00100],[0b11111,0b00001,0b00010,0b00100,0b01000,0b10000,0b11111],[0b01110,0b10001,0b10011,0b10101,0b11001,0b10001,0b01110],[0b00100,0b01100,0b00100,0b00100,0b00100,0b00100,0b01110],[0b01110,0b10001,0b00001,0b00010,0b00100,0b01000,0b11111],[0b11110,0b00001,0b00001,0b01110,0b00001,0b00001,0b11110],[0b00010,0b00110,0b01010,0b10010,0b11111,0b00010,0b00010],[0b11111,0b10000,0b10000,0b11110,0b00001,0b00001,0b11110],[0b01110,0b10000,0b10000,0b11110,0b10001,0b10001,0b01110],[0b11111,0b00001,0b00010,0b00100,0b01000,0b01000,0b01000],[0b01110,0b10001,0b10001,0b01110,0b10001,0b10001,0b01110],[0b01110,0b10001,0b10001,0b01111,0b00001,0b00001,0b01110],
        ];
        public static void Text(Batcher batcher, string text, float x, float y, Color? color = null)
        {
            Color tint = color ?? Color.White;
            // Text is upper-cased, so only uppercase sprite names are ever requested.
            var upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c == ' ')
                {
                    x += CharSize;
                    continue;
                }

                // Letters, digits and '!' use the atlas sprites font_X, digit_N or font_excl when
                // they exist. Everything else, and any missing sprite, uses the built-in 5x7
                // glyph, and a character with neither still takes its 8 px cell.
                string name = (c >= 'A' && c <= 'Z') ? "font_" + c :
                    (c >= '0' && c <= '9') ? "digit_" + c :
                    c == '!' ? "font_excl" : null;
                if (name != null && Get(name) != null)
                    Draw(batcher, name, x, y, false, tint);
                else
                    DrawFallbackChar(batcher, c, x, y, tint);
                x += CharSize;
            }
        }

        public static void Number(Batcher batcher, int value, int digits, float x, float y)
        {
            // Negative values show as zero. The string is zero-padded to digits and, when longer,
            // keeps only its last digits: 12345 with 3 digits prints "345", and 7 prints "007". A
            // digits of 0 prints nothing, and a negative digits makes PadLeft throw.
            int n = Math.Max(0, value);
            var s = n.ToString().PadLeft(digits, '0');
            if (s.Length > digits) s = s.Substring(s.Length - digits);
            Text(batcher, s, x, y);
        }

        public static void Fill(Batcher batcher, Rectangle rect, Color color)
        {
            // A 1x1 white texture scaled up = solid rectangle.
            if (_pixel == null) _pixel = CreatePixel();
            // Scaling by the rectangle's width and height stretches the single white pixel over
            // the whole rectangle, and the colour tints it.
            batcher.Draw(_pixel, new Vector2(rect.X, rect.Y), null, color, 0f, Vector2.Zero, new Vector2(rect.Width, rect.Height), SpriteEffects.None, 0f);
        }

        static Texture2D CreatePixel()
        {
            // Created on the first Fill and kept in _pixel, so every later rectangle reuses the
            // same 1x1 texture.
            var pixel = new Texture2D(Nez.Core.GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
            return pixel;
        }

        static Texture2D _pixel;

        static Texture2D _applicationGlyphs;

        static Texture2D ApplicationGlyphs
        {
            get
            {
                // A cached texture is reused until it has been disposed; after that the whole
                // atlas is rebuilt from the glyph tables.
                if (_applicationGlyphs != null && !_applicationGlyphs.IsDisposed) return _applicationGlyphs;
                // A new Color array is fully transparent, so only lit glyph pixels become opaque
                // white, and tinting a draw colours just the glyph.
                var atlas = new Color[128 * 128];
                for (int code = 0; code < 128; code++)
                {
                    // Each character code owns an 8x8 cell, 16 cells per row: code 65 sits at x =
                    // 1 * 8 = 8, y = 4 * 8 = 32.
                    int x = code % 16 * CharSize, y = code / 16 * CharSize;
                    ushort glyph = GetMiniGlyph((char)code);
                    for (int row = 0; row < 5; row++)
                        for (int col = 0; col < 3; col++)
                            if ((glyph & 1 << (14 - row * 3 - col)) != 0)
                                atlas[(y + row) * 128 + x + col] = Color.White;
                    // The 5x7 glyph goes into the same cell 64 rows lower and one pixel to the
                    // right, so for code 65 it covers x 9 to 13 and y 96 to 102. DrawFallbackChar
                    // reads it from there.
                    var fallback = GetFallbackGlyph((char)code);
                    if (fallback != null)
                        for (int row = 0; row < 7; row++)
                            for (int col = 0; col < 5; col++)
                                if ((fallback[row] & 1 << 4 - col) != 0)
                                    atlas[(64 + y + row) * 128 + x + col + 1] = Color.White;
                }
                _applicationGlyphs = new Texture2D(Nez.Core.GraphicsDevice, 128, 128);
                _applicationGlyphs.SetData(atlas);
                return _applicationGlyphs;
            }
        }

        public static void ApplicationText(Batcher batcher, string text, float x, float y, Color? color = null)
        {
            Color tint = color ?? Color.White;
            var upper = text.ToUpperInvariant();
            // Unlike Text, this never consults atlas sprites. Every non-space character uses its
            // built-in 5x7 glyph on an 8 px grid, and a character without one leaves an empty
            // cell.
            for (int i = 0; i < upper.Length; i++, x += CharSize)
                if (upper[i] != ' ') DrawFallbackChar(batcher, upper[i], x, y, tint);
        }

        /// <summary>
        /// Returns the shared static row array for a character, or null when it has none. Callers
        /// only read it, since a change would alter that glyph everywhere. Only uppercase letters
        /// match, and 'v' is an alias of the down arrow.
        /// </summary>
        internal static byte[] GetFallbackGlyph(char c) => c switch
        {
            >= 'A' and <= 'Z' => FallbackGlyphsAlphaNum[c - 'A'],
            >= '0' and <= '9' => FallbackGlyphsAlphaNum[26 + c - '0'],
            '!' => GlyphExcl, '?' => GlyphQuest, ':' => GlyphColon, ';' => GlyphSemi, '-' => GlyphDash,
            '_' => GlyphUnder, '+' => GlyphPlus, '=' => GlyphEqual, '.' => GlyphDot, ',' => GlyphComma,
            '/' => GlyphSlash, '\\' => GlyphBackslash, '|' => GlyphPipe, '<' => GlyphLess, '>' => GlyphGreater,
            '(' => GlyphOpenParen, ')' => GlyphCloseParen, '[' => GlyphOpenBracket, ']' => GlyphCloseBracket,
            '^' or '▲' => GlyphUp, 'v' or '▼' => GlyphDown, '◄' => GlyphLeft, '►' => GlyphRight,
            '\'' => GlyphQuote, '"' => GlyphDblQuote, '*' => GlyphAsterisk, '%' => GlyphPercent,
            '&' => GlyphAmpersand, '#' => GlyphHash, '•' => GlyphBullet, _ => null
        };

        public static void DrawFallbackChar(Batcher batcher, char c, float x, float y, Color tint, float scale = 1f)
        {
            var glyph = GetFallbackGlyph(c);
            if (glyph == null) return;
            // Codes from 128 up lie outside the generated texture, so each lit pixel is drawn by
            // Fill as a (int)scale square. The glyph keeps the same one-pixel left offset that the
            // texture cells use.
            if (c >= 128)
            {
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if ((glyph[row] & 1 << 4 - col) != 0)
                            Fill(batcher, new Rectangle((int)(x + (col + 1) * scale), (int)(y + row * scale), (int)scale, (int)scale), tint);
                return;
            }
            // Below 128, the glyph is one scaled copy of its 8x8 cell from the bottom half of the
            // texture: '!' (33) is in column 1, row 2, giving source (8, 80, 8, 8).
            int code = c;
            batcher.Draw(ApplicationGlyphs, new Vector2(x, y), new Rectangle(code % 16 * CharSize, 64 + code / 16 * CharSize, CharSize, CharSize), tint, 0f, Vector2.Zero, new Vector2(scale), SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Symbol glyphs use the same 7-row, 5-bit layout as FallbackGlyphsAlphaNum and are reached
        /// through GetFallbackGlyph.
        /// </summary>
        static byte[] GlyphExcl = [0b00100,0b00100,0b00100,0b00100,0b00100,0,0b00100], GlyphQuest = [0b01110,0b10001,0b00001,0b00010,0b00100,0,0b00100], GlyphColon = [0,0b00100,0,0,0b00100,0,0], GlyphSemi = [0,0b00100,0,0,0b00100,0b00100,0b01000], GlyphDash = [0,0,0,0b11111,0,0,0], GlyphUnder = [0,0,0,0,0,0,0b11111], GlyphPlus = [0,0b00100,0b00100,0b11111,0b00100,0b00100,0], GlyphEqual = [0,0b11111,0,0b11111,0,0,0], GlyphDot = [0,0,0,0,0,0,0b00100], GlyphComma = [0,0,0,0,0,0b00100,0b01000];
        static byte[] GlyphSlash = [0b00001,0b00010,0b00100,0b01000,0b10000,0,0], GlyphBackslash = [0b10000,0b01000,0b00100,0b00010,0b00001,0,0], GlyphPipe = [0b00100,0b00100,0b00100,0b00100,0b00100,0b00100,0b00100], GlyphLess = [0b00010,0b00100,0b01000,0b10000,0b01000,0b00100,0b00010], GlyphGreater = [0b01000,0b00100,0b00010,0b00001,0b00010,0b00100,0b01000], GlyphOpenParen = [0b00010,0b00100,0b01000,0b01000,0b01000,0b00100,0b00010], GlyphCloseParen = [0b01000,0b00100,0b00010,0b00010,0b00010,0b00100,0b01000];
        static byte[] GlyphOpenBracket = [0b01110,0b01000,0b01000,0b01000,0b01000,0b01000,0b01110], GlyphCloseBracket = [0b01110,0b00010,0b00010,0b00010,0b00010,0b00010,0b01110], GlyphQuote = [0b00100,0b00100,0b01000,0,0,0,0], GlyphDblQuote = [0b01010,0b01010,0b10100,0,0,0,0];
        static byte[] GlyphAsterisk = [0,0b10101,0b01110,0b11111,0b01110,0b10101,0], GlyphPercent = [0b11001,0b11010,0b00100,0b01000,0b01011,0b10011,0], GlyphAmpersand = [0b01100,0b10010,0b10100,0b01000,0b10101,0b10010,0b01101], GlyphHash = [0b01010,0b11111,0b01010,0b01010,0b11111,0b01010,0];
        static byte[] GlyphUp = [0b00100,0b01110,0b11111,0b00100,0b00100,0,0], GlyphDown = [0b00100,0b00100,0b11111,0b01110,0b00100,0,0], GlyphLeft = [0b00010,0b00110,0b01110,0b11110,0b01110,0b00110,0b00010], GlyphRight = [0b01000,0b01100,0b01110,0b01111,0b01110,0b01100,0b01000], GlyphBullet = [0,0,0b01110,0b01110,0b01110,0,0];
    }

    /// <summary>
    /// Turns decoded screen data into a texture, one pixel per palette index, using only the low 4
    /// bits of each index.
    /// </summary>
    public static class ScreenBuilder
    {
        /// <summary>Carga una pantalla MSX desde el sistema de archivos y devuelve una Texture2D (null si el archivo no existe).</summary>
        public static Texture2D LoadTexture(GraphicsDevice device, string filePath)
        {
            // A missing file gives null rather than an exception; decoding errors from
            // ScreenAssembler are not caught here.
            if (!System.IO.File.Exists(filePath)) return null;
            var screenData = KingsValley.Core.Screens.ScreenAssembler.DecodeFile(filePath);
            return BuildTexture(device, screenData);
        }

        /// <summary>Construye una Texture2D a partir de un ScreenData ya decodificado. Si customPalette tiene al menos 16 colores, sustituye la del screen-data.</summary>
        public static Texture2D BuildTexture(GraphicsDevice device, KingsValley.Core.Screens.ScreenData data, Color[] customPalette = null)
        {
            var texture = new Texture2D(device, data.Width, data.Height);
            // Indices are read in texture order, so they must hold at least Width * Height entries
            // in row-major layout.
            var pixels = new Color[data.Width * data.Height];
            
            // A custom palette with fewer than 16 colours is ignored, and the screen's own palette
            // is used instead.
            if (customPalette != null && customPalette.Length >= 16)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Masking with 0x0F keeps every index inside the 16-entry palette: a stored
                    // 0x1A reads colour 10.
                    pixels[i] = customPalette[data.Indices[i] & 0x0F];
                }
            }
            else
            {
                var pal = data.Palette;
                var xnaPal = new Color[16];
                // The screen palette, alpha included, is converted once into a 16-entry XNA table
                // so the pixel loop does plain lookups. The palette must therefore have at least
                // 16 entries.
                for (int i = 0; i < 16; i++)
                {
                    var c = pal[i];
                    xnaPal[i] = new Color(c.R, c.G, c.B, c.A);
                }

                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = xnaPal[data.Indices[i] & 0x0F];
                }
            }

            texture.SetData(pixels);
            return texture;
        }
    }
}
