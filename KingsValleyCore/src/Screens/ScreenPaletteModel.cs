/*
 * Names two palette models, V9938 and Tms9918; V9938 is the default value.
 */
using KingsValley.Core.Common;

namespace KingsValley.Core.Screens;

public enum ScreenPaletteModel
{
    V9938,
    Tms9918
}
