/*
 * Holds the text of the five ceremonial ending pages as arrays of positioned lines, which
 * EndingScene shows one array per phase.
 */
namespace KingsValley.Engine.Scenes;

// The ceremonial ending pages; each line carries its screen position.
public static class EndingTexts
{
    /// <summary>
    /// X and Y are pixel positions on the 256x212 screen; EndingScene upper-cases Text, centres it
    /// by length and uses only Y for the row.
    /// </summary>
    public readonly record struct Line(int X, int Y, string Text);

    // Text page 1.
    public static readonly Line[] Boot =
    {
        new(72, 72, "congratulations"),
        new(64, 88, "to vick x"),
        new(72, 104, "you heroically"),
        new(64, 120, "unsealed all the"),
        new(64, 136, "locks"),
    };

    // Text page 2.
    public static readonly Line[] Text2 =
    {
        new(40, 128, "all you have to do now"),
        new(40, 144, "is turn off the swich"),
        new(40, 160, "to save the world"),
    };

    // Text page 3.
    public static readonly Line[] Text3 =
    {
        new(72, 160, "push space key"),
    };

    // Text page 4.
    public static readonly Line[] Text4 =
    {
        new(48, 48, "thanks to your courage"),
        new(16, 80, "the world has been saved"),
        new(88, 112, "well done"),
    };

    // Text page 5.
    public static readonly Line[] Text5 =
    {
        new(56, 16, "congratulations"),
    };
}
