/*
 * Makes an RGBA sprite's backdrop transparent by flood-filling from the border. A breadth-first
 * search starts at edge pixels that are black or have zero alpha, spreads through four-connected
 * pixels of the same kind and zeroes all four bytes of each. Black enclosed by a non-black outline
 * is kept.
 */
namespace Garmetix.MsxGraphics.Imaging;

public static class SpriteBackdrop
{
    public static byte[] RemoveConnectedBlack(byte[] rgba, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        if (width <= 0 || height <= 0 || (long)width * height * 4 != rgba.Length)
            throw new ArgumentException("The RGBA dimensions do not match the sprite.");
        var result = (byte[])rgba.Clone();
        var visited = new bool[width * height];
        var queue = new Queue<int>();
        void Add(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height) return;
            int index = y * width + x, offset = index * 4;
            // This parses as visited || (alpha != 0 && colour not black), so opaque black and any
            // zero-alpha pixel are both accepted.
            if (visited[index] || result[offset + 3] is not 0 && (result[offset] != 0 || result[offset + 1] != 0 || result[offset + 2] != 0)) return;
            visited[index] = true;
            queue.Enqueue(index);
        }
        for (int x = 0; x < width; x++) { Add(x, 0); Add(x, height - 1); }
        for (int y = 0; y < height; y++) { Add(0, y); Add(width - 1, y); }
        while (queue.TryDequeue(out int index))
        {
            Array.Clear(result, index * 4, 4);
            int x = index % width, y = index / width;
            Add(x - 1, y); Add(x + 1, y); Add(x, y - 1); Add(x, y + 1);
        }
        return result;
    }
}
