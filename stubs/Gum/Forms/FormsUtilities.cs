// Stand-in for the Gum UI library (Forms set-up), which no registry here serves: only the members
// this program calls.
using Gum.Wireframe;

namespace Gum.Forms;

public static class FormsUtilities
{
    internal static ICursor? Cursor { get; private set; }

    /// <summary>Installs the cursor that <see cref="GumService.Update"/> drives each frame.</summary>
    public static void SetCursor(ICursor cursor) => Cursor = cursor;
}
