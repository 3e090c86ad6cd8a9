/*
 * Fits a menu value into the space right of its label on a grid of 8-pixel cells, switching to
 * half-width cells and then truncating when it does not fit, and right-aligns it at the given
 * edge.
 */
using System;

namespace KingsValley.Engine.UI;

internal readonly record struct SystemMenuValueLayout(
    string Text,
    int X,
    int Width,
    bool Compact)
{
    public static SystemMenuValueLayout Fit(string label, string value, int labelX, int right)
    {
        var available = Math.Max(0, right - (labelX + (label.Length * 8) + 12));
        var compact = value.Length * 8 > available;
        var cellWidth = compact ? 4 : 8;
        var capacity = available / cellWidth;
        if (value.Length > capacity)
        {
            // Below 3 cells there is no room for the ellipsis, so the value is cut short instead;
            // a capacity of 0 gives empty text.
            value = capacity >= 3
                ? value[..(capacity - 3)] + "..."
                : value[..capacity];
        }
        var width = value.Length * cellWidth;
        return new SystemMenuValueLayout(value, right - width, width, compact);
    }
}
