namespace Garmetix.MsxAudio.Graphics;

/// <summary>Holds the namespace that callers import; the library has no graphics types.</summary>
internal static class GraphicsNamespace;
