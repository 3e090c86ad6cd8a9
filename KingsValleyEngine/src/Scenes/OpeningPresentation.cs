namespace KingsValley.Engine.Scenes;

/// <summary>One sample of the opening logo timeline.</summary>
public readonly record struct OpeningLogoFrame(int OffsetY, int SourceHeight, bool EnterMenu);

/// <summary>
/// The opening logo: the logo is wiped in top to bottom, held, and then the menu opens. A fast
/// boot runs the same timeline in a quarter of the time.
/// </summary>
public static class OpeningPresentation
{
    private const float RevealSeconds = 2f;
    private const float HoldSeconds = 2f;

    public static OpeningLogoFrame At(float time, int logoHeight, bool fast)
    {
        float scale = fast ? 0.25f : 1f;
        float reveal = Math.Clamp(time / (RevealSeconds * scale), 0f, 1f);
        // A logo shorter than the 212-line canvas (192 lines on MSX1) is centred vertically.
        int offsetY = Math.Max(0, (212 - logoHeight) / 2);
        return new OpeningLogoFrame(offsetY, (int)(logoHeight * reveal), time >= (RevealSeconds + HoldSeconds) * scale);
    }
}
