/*
 * Checks that a three-row passage is drawn from its eleven block numbers onto a one-byte-per-pixel
 * image 256 pixels wide.
 */
using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

public class RoomAssemblerTests
{
    [Fact]
    public void AThreeRowPassageDrawsItsElevenBlocksAndLeavesItsCornerBlank()
    {
        // Block 0 (the mural) is index 0; block 6 is index 5 all over.
        byte[] blocks = new byte[32 * 256];
        Array.Fill(blocks, (byte)0x55, 6 * 32, 32);
        var passage = new DecorationEntry(14, "passage", 1, 0, 0, 3, 4, 0, Enumerable.Repeat(6, 11).ToArray());

        byte[] image = RoomAssembler.Assemble(1, 1, 1, blocks, new int[32], [passage], new TerrainKind[768], [], []);

        // Pixel (16, 16) lies in a drawn block, while (24, 16) is the corner left blank.
        Assert.Equal(5, image[16 * 256 + 16]);
        Assert.Equal(0, image[16 * 256 + 24]);
    }
}
