/*
 * Declares stage status (playing, cleared, dead) and three coffin looks.
 */
using KingsValley.Core.Common;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

public enum StageStatus
{
    Playing,
    Cleared,
    Dead
}

public enum CoffinLook
{
    Closed,
    Ajar,
    Open
}
