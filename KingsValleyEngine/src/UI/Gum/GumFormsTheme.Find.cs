using Gum.Wireframe;

namespace KingsValley.Engine.UI.Gum;

internal static partial class GumFormsTheme
{
    /// <summary>
    /// The Forms control of type <typeparamref name="T"/> on the named element below
    /// <paramref name="root"/>, or null when there is no such element or it carries another control.
    /// </summary>
    private static T? Find<T>(GraphicalUiElement root, string instanceName) where T : class
        => root.GetGraphicalUiElementByName(instanceName) is InteractiveGue { FormsControlAsObject: T control } ? control : null;
}
