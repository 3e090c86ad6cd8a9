// Stand-in for the Gum UI library (renderer and camera), which no registry here serves: only the
// members this program calls.
namespace RenderingLibrary;

public sealed class GumRenderer
{
    public Camera Camera { get; } = new();
}

public sealed class Camera
{
    /// <summary>Back-buffer pixels per canvas unit.</summary>
    public float Zoom { get; set; } = 1f;
}
