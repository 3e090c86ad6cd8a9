namespace KingsValley.Core.Gameplay;

public static class NativeDeathTiming
{
    // 3DBC records the decision; 09B2 waits to 121 before showing the retry banner.
    public const int RetryBannerTicks = 121;
    /// <summary>
    /// Two ticks when a spare life allows a retry, one when the death ends the run.
    /// </summary>
    public static int DecisionTicks(int spareLives) => spareLives >= 1 ? 2 : 1;
}
