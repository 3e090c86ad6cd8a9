namespace KingsValley.Core.Gameplay;

/// <summary>
/// Map from the engine's simplified enemy state to ROM entity frames.
/// </summary>
public static class EnemyFrames
{
    public const int Hidden = -1;
    public const int Front = 0;
    public const int VanishColorType = 5;
    public const int RockColorType = 6;
    public static int For(Gameplay.Enemy e, int tick) =>
        e.Frame;
    /// <summary>
    /// On MSX1 this is always the kind's byte. Otherwise vanishing beats everything, then yellow
    /// guards get type 2 and yellow rocks RockColorType.
    /// </summary>
    public static int ColorType(Gameplay.Enemy e, bool msx1 = false) =>
        msx1 ? (byte)e.Kind : e.Vanishing ? VanishColorType :
            e.Kind == KingsValley.Core.Stages.EnemyKind.Guard && e.Yellow ? 2 :
            e.Kind == KingsValley.Core.Stages.EnemyKind.Rock && e.Yellow ? RockColorType : (byte)e.Kind;
}
