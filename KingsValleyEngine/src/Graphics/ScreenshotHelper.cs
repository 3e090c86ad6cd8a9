/*
 * Captures the presented frame as a small PNG. It finds the 256x212 design area inside the back
 * buffer from the viewport scale, samples it down to 128x106 and encodes it through a temporary
 * texture. Any failure is logged and returns null.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Garmetix.MonoGameHelper.Layout;

namespace KingsValley.Engine.Graphics;

/// <summary>Back-buffer texture → PNG thumbnail bytes.</summary>
public static class ScreenshotHelper
{
    public const int ThumbWidth = 128, ThumbHeight = 106;

    /// <summary>Reads the back buffer's last frame, crops the 256×212 design area, nearest-neighbour reduces
    /// to 128×106 RGBA and returns the PNG; null if it can't.</summary>
    public static byte[] CaptureThumbnail(GraphicsDevice graphicsDevice)
    {
        if (graphicsDevice == null) return null;
        try
        {
            int bw = graphicsDevice.PresentationParameters.BackBufferWidth, bh = graphicsDevice.PresentationParameters.BackBufferHeight;
            if (bw <= 0 || bh <= 0) return null;
            var colors = new Color[bw * bh];
            graphicsDevice.GetBackBufferData(colors);

            float scale = DesignViewport.Scale;
            // The design area is centred, so a 1280x720 buffer at scale 3 holds a 768x636 area at
            // offset (256, 42). The clamps keep the crop inside the buffer.
            float offX = (bw - 256f * scale) * 0.5f, offY = (bh - 212f * scale) * 0.5f;
            int cropX = Math.Clamp((int)offX, 0, bw - 1), cropY = Math.Clamp((int)offY, 0, bh - 1);
            int cropW = Math.Clamp((int)(256f * scale), 1, bw - cropX), cropH = Math.Clamp((int)(212f * scale), 1, bh - cropY);

            var thumb = new Color[ThumbWidth * ThumbHeight];
            for (int py = 0; py < ThumbHeight; py++)
            {
                int srcY = cropY + py * cropH / ThumbHeight; // GetBackBufferData gives the rows top-down
                // Each thumbnail pixel takes the single source pixel at px * cropW / 128, every
                // 6th column in that example, with no averaging.
                for (int px = 0; px < ThumbWidth; px++) thumb[py * ThumbWidth + px] = colors[srcY * bw + cropX + px * cropW / ThumbWidth];
            }

            // The texture and the stream are both disposed on return.
            using var tex = new Texture2D(graphicsDevice, ThumbWidth, ThumbHeight);
            tex.SetData(thumb);
            using var ms = new MemoryStream();
            tex.SaveAsPng(ms, ThumbWidth, ThumbHeight);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenshotHelper] Failed to capture thumbnail: {ex.Message}");
            return null;
        }
    }
}
