namespace KingsValley.Core.Screens;

/// <summary>A decoded indexed screen: one palette index per pixel, row-major.</summary>
public sealed record ScreenData(int Width, int Height, bool HasAlpha, ScreenColor[] Palette, byte[] Indices);

public readonly record struct ScreenColor(byte R, byte G, byte B, byte A = 255);
