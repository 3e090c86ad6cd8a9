/*
 * Copies the back buffer into a Color array, sets every pixel's alpha to 255, uploads the array to
 * a temporary texture and saves that texture as a PNG, creating the target's folder first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garmetix.MonoGameHelper.Graphics;

public static class BackBufferScreenshot
{
    /// <summary>Writes the current back buffer to <paramref name="path"/> as an opaque PNG.</summary>
    public static void SaveToFile(GraphicsDevice device, string path)
    {
        int width = device.PresentationParameters.BackBufferWidth, height = device.PresentationParameters.BackBufferHeight;
        var pixels = new Color[width * height];
        device.GetBackBufferData(pixels);
        // Without this step, any pixel whose back-buffer alpha is below 255 would come out partly
        // transparent in the PNG.
        for (int i = 0; i < pixels.Length; i++) pixels[i].A = 255;

        using var texture = new Texture2D(device, width, height);
        texture.SetData(pixels);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory!);
        using var file = File.Create(path);
        texture.SaveAsPng(file, width, height);
    }
}
