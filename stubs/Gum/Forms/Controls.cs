// Stand-in for the Gum UI library (Forms controls), which no registry here serves: only the
// members this program calls. A control is attached to its visual and does nothing more.
using Gum.Wireframe;

namespace Gum.Forms.Controls;

/// <summary>A Forms control wrapped around a visual, which can then find it again.</summary>
public abstract class FrameworkElement
{
    protected FrameworkElement(InteractiveGue visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        Visual = visual;
        visual.FormsControlAsObject = this;
    }

    public InteractiveGue Visual { get; }
}

public class Button(InteractiveGue visual) : FrameworkElement(visual);

public class RadioButton(InteractiveGue visual) : FrameworkElement(visual);

public class CheckBox(InteractiveGue visual) : FrameworkElement(visual);
