/*
 * Picks a starting window size. It uses the default four-times window when that fits within 80% of
 * the screen, and otherwise scales the design size to fit.
 */
namespace KingsValley.Core.Common;

public static class WindowSizing
{
    public const float MaxScreenFraction = 0.8f;

    public static (int Width, int Height) InitialSize(int screenWidth, int screenHeight)
    {
        const int defaultWidth = GameConstants.DefaultWindowWidth;
        const int defaultHeight = GameConstants.DefaultWindowHeight;

        if (screenWidth <= 0 || screenHeight <= 0)
            return (defaultWidth, defaultHeight);

        var maxWidth = screenWidth * MaxScreenFraction;
        var maxHeight = screenHeight * MaxScreenFraction;

        if (defaultWidth <= maxWidth && defaultHeight <= maxHeight)
            return (defaultWidth, defaultHeight);

        var scale = MathF.Min(maxWidth / GameConstants.DesignWidth, maxHeight / GameConstants.DesignHeight);
        // Scales of one or more are floored to a whole multiple, and scales below one are kept as
        // they are. Example: a 1280x720 screen gives a limit of 1024x576 and a scale of min(4,
        // 2.717). That floors to 2, which gives 512x424.
        var factor = scale >= 1f ? MathF.Floor(scale) : scale;

        return (Math.Max(1, (int)(GameConstants.DesignWidth * factor)), Math.Max(1, (int)(GameConstants.DesignHeight * factor)));
    }
}
