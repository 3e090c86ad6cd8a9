using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>A coffin that releases enemies.</summary>
public sealed class Coffin
{
    /// <summary>
    /// Position and Kind must be set at construction, and Level defaults to 1. A new coffin starts
    /// armed with a cooldown of zero.
    /// </summary>
    public required StagePoint Position { get; init; }
    public required EnemyKind Kind { get; init; }
    /// <summary>Wave level.</summary>
    public int Level { get; init; } = 1;
    /// <summary>True while the coffin may release an enemy.</summary>
    internal bool Armed { get; set; } = true;
    /// <summary>Ticks until the next release; only counts while armed.</summary>
    internal int Cooldown { get; set; }
    /// <summary>True once the coffin has been opened.</summary>
    public bool Open { get; internal set; }
    /// <summary>Current reveal look of the coffin.</summary>
    public CoffinLook Look { get; internal set; }
}
