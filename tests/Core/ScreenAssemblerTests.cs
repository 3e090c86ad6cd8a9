/*
 * Round-trips an indexed image with its 16-colour palette through ScreenAssembler and checks that
 * malformed input is refused.
 */
using Garmetix.MsxGraphics.Video;
using KingsValley.Core.Screens;

namespace KingsValley.Tests.Core;

public class ScreenAssemblerTests
{
    [Fact]
    public void AScreenEncodesAndDecodesBack()
    {
        // Every 3-bit level decodes to level * 255 / 7, so these colours survive the trip.
        var palette = Enumerable.Range(0, 16).Select(i => new ScreenColor((byte)(i % 8 * 255 / 7), (byte)((i + 3) % 8 * 255 / 7), (byte)(7 * 255 / 7))).ToArray();
        // 5 x 3 = 15 pixel indices cycling through all 16 colours.
        byte[] indices = Enumerable.Range(0, 5 * 3).Select(i => (byte)(i % 16)).ToArray();

        byte[] bin = ScreenAssembler.Encode(5, 3, palette, indices, hasAlpha: true);
        var screen = ScreenAssembler.Decode(bin);

        // 15 pixels at two per byte need 8 bytes after the header.
        Assert.Equal(ScreenAssembler.HeaderSize + 8, bin.Length);
        Assert.Equal((5, 3, true), (screen.Width, screen.Height, screen.HasAlpha));
        Assert.Equal(indices, screen.Indices);
        // With hasAlpha, colour 0 comes back transparent, and the other 15 colours are unchanged.
        Assert.Equal(palette[0] with { A = 0 }, screen.Palette[0]);
        Assert.Equal(palette[1..], screen.Palette[1..]);

        // The Tms9918 model decodes to that chip's fixed palette, whatever palette was passed in.
        var tms = ScreenAssembler.Decode(ScreenAssembler.Encode(5, 3, palette, indices, paletteModel: ScreenPaletteModel.Tms9918));
        Assert.Equal(Tms9918.Palette.Select(c => new ScreenColor(c.R, c.G, c.B)), tms.Palette);
    }

    [Fact]
    public void MalformedScreensAreRefused()
    {
        byte[] bin = ScreenAssembler.Encode(2, 2, new ScreenColor[16], new byte[4]);

        Assert.Throws<ArgumentException>(() => ScreenAssembler.Decode(bin[..37]));
        // One byte missing from the pixel data is InvalidDataException, unlike the short cut
        // above, which is ArgumentException.
        Assert.Throws<InvalidDataException>(() => ScreenAssembler.Decode(bin[..^1]));
        bin[36] = 4;
        Assert.Throws<InvalidDataException>(() => ScreenAssembler.Decode(bin));
        // Encode needs exactly width x height indices and exactly 16 palette colours.
        Assert.Throws<ArgumentException>(() => ScreenAssembler.Encode(2, 2, new ScreenColor[16], new byte[3]));
        Assert.Throws<ArgumentException>(() => ScreenAssembler.Encode(2, 2, new ScreenColor[15], new byte[4]));
    }
}
