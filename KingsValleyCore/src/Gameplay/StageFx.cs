namespace KingsValley.Core.Gameplay;

/// <summary>
/// Stage-indexed table of special-stage effects: for each special stage, the effect
/// number (Ef10), a column/row target and the timer step.
/// </summary>
public static class StageFx
{
    // { pfIndex, ef10, efCol, efRow, timerStep }
    private static readonly (int Pf, int Ef10, int Col, int Row, int TimerStep)[] Records =
    {
        (7,  1,  2, 8,    8),
        (20, 2,  2, 136,  48),
        (24, 1,  4, 40,   224),
        (29, 2,  1, 168,  224),
        (32, 1,  3, 128,  48),
        (35, 2,  3, 24,   216),
        (40, 1,  1, 128,  112),
        (43, 2,  1, 160,  152),
        (50, 1,  2, 168,  24),
        (52, 2,  1, 168,  224),
        (53, 1,  3, 56,   176),
        (55, 2,  2, 120,  192),
    };

    /// <summary>The effect number in effect at <paramref name="stage"/>:
    /// the most recent record's value, carried forward; 0 below the first special.</summary>
    public static int Ef10At(int stage)
    {
        var value = 0;
        // Records must stay sorted by Pf ascending, because the loop stops at the first later
        // record. Example: stage 30 gives 2 from record 29, and stage 6 gives 0.
        foreach (var record in Records)
        {
            if (record.Pf > stage)
            {
                break;
            }

            value = record.Ef10;
        }

        return value;
    }

    /// <summary>The special-zone parameters for an exact PF stage — `(effect, col, row,
    /// timerStep)` — or null when the stage isn't a special stage.</summary>
    public static (int Effect, int Col, int Row, int TimerStep)? RecordOf(int stage)
    {
        // This matches Pf exactly, so stage 30 returns null although Ef10At(30) is 2.
        foreach (var record in Records)
        {
            if (record.Pf == stage)
            {
                return (record.Ef10, record.Col, record.Row, record.TimerStep);
            }
        }

        return null;
    }

    /// <summary>True when the effect in force at <paramref name="stage"/> is the Sound-SELECT one
    /// (Ef10 == 1).</summary>
    public static bool OpensSoundSelect(int stage) => Ef10At(stage) == 1;
}
