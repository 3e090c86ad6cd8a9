using Gum;
using Gum.Forms.Controls;
using Gum.Managers;
using Gum.Wireframe;
using System;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Thin helpers over Gum Forms: finds controls in a screen and builds controls or
/// visuals from components of the Gum project, rebinding their art to the game atlases.
/// </summary>
internal static partial class GumFormsTheme
{
    /// <summary>Default button component.</summary>
    public const string ButtonComponent = "Controls/GameButton";

    /// <summary>
    /// Finds a Gum Forms button in a screen by its instance name.
    /// </summary>
    public static Button? FindButton(GraphicalUiElement root, string instanceName)
        => Find<Button>(root, instanceName);

    public static RadioButton? FindRadio(GraphicalUiElement root, string instanceName)
        => Find<RadioButton>(root, instanceName);

    public static CheckBox? FindCheckBox(GraphicalUiElement root, string instanceName)
        => Find<CheckBox>(root, instanceName);

    /// <summary>
    /// Builds a Gum Forms button from a project component; when the visual carries no
    /// Forms control, a new button is wrapped around it.
    /// </summary>
    public static Button CreateButton(string componentName = ButtonComponent)
    {
        var visual = CreateVisual(componentName);
        // Any other Forms control on the visual is not a Button, so a new Button is wrapped around
        // the visual instead.
        if (visual.FormsControlAsObject is Button button)
            return button;
        return new Button(visual);
    }

    /// <summary>
    /// Builds a Gum visual from a project component.
    /// </summary>
    public static InteractiveGue CreateComponent(string componentName)
        => CreateVisual(componentName);

    private static InteractiveGue CreateVisual(string componentName)
    {
        // Throws rather than returning null, since every caller expects a built visual; the
        // message names the component.
        var save = ObjectFinder.Self.GetElementSave(componentName)
            ?? throw new InvalidOperationException($"Gum component '{componentName}' not found in the project — see GumFormsTheme.");
        // The cast assumes the component builds an InteractiveGue; any other element type throws
        // InvalidCastException here.
        var visual = (InteractiveGue)save.ToGraphicalUiElement();
        // The component's decorative sprites still point at the original atlas.
        GumAtlasBinder.Bind(visual);
        // Atlas art is already rebound when the visual reaches the caller.
        return visual;
    }
}
