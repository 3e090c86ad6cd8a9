/*
 * Holds compile-time constants for the game's titles, playfield geometry, timing, stage counts and
 * life limits. The sizes are derived from each other, so changing CellSize or the room dimensions
 * moves every dependent value.
 */
namespace KingsValley.Core.Common;

public static class GameConstants
{
    public const string GameTitle = "King's Valley II";
    public const string CompanyName = "GarriTix";
    public const string CompanyFolder = "GarriTix";

    public const int CellSize = 8;
    public const int RoomColumns = 32;
    public const int RoomRows = 24;
    public const int PlayfieldWidth = RoomColumns * CellSize;
    public const int PlayfieldHeight = RoomRows * CellSize;
    public const int HudHeight = 20;
    public const int DesignWidth = PlayfieldWidth;
    /// <summary>
    /// The HUD is stacked under the playfield: 192 + 20 = 212 rows. At four times scale the default
    /// window is therefore 1024 by 848.
    /// </summary>
    public const int DesignHeight = PlayfieldHeight + HudHeight;
    public const int DefaultWindowWidth = PlayfieldWidth * 4;
    public const int DefaultWindowHeight = DesignHeight * 4;

    public const int FramesPerSecond = 60;
    public const int FramesPerTick = 2;

    public const int TotalStages = 60;
    public const int StagesPerPyramid = 10;
    public const int StartingRest = 0;
    public const int RestPerStage = 1;
    public const int MaxRest = 99;

    public const int ExtraLifeFirstThreshold = 3;
    public const int ExtraLifeThresholdStep = 3;
}
