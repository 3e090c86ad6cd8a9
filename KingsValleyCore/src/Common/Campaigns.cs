/*
 * Maps a campaign identifier to its stage count: "original" gives GameConstants.TotalStages (60),
 * "contest" gives 20, and anything else throws.
 */
namespace KingsValley.Core.Common;

public static class Campaigns
{
    public const string Original = "original";
    public const string Contest = "contest";

    public static int StageCount(string campaign) => campaign switch
    {
        Original => GameConstants.TotalStages,
        Contest => 20,
        _ => throw new ArgumentException("Unknown campaign.", nameof(campaign))
    };
}
