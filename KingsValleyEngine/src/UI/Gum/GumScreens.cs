using Gum;
using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Wireframe;
using System;
using System.Linq;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Gum project <see cref="ScreenSave"/> instantiation: a screen is materialized and one of
/// its named containers is handed to the caller.
/// </summary>
internal static class GumScreens
{
    /// <summary>
    /// Instantiates the screen <paramref name="screenName"/> (project container) and attaches
    /// its container <paramref name="layerName"/> (child by name, e.g. "yesno") to
    /// <paramref name="parent"/>: its coordinates are then relative to the parent.
    /// </summary>
    public static ContainerRuntime? CreateLayer(string screenName, string layerName, ContainerRuntime parent)
    {
        // Checked before materializing, so a null parent fails before any screen is built.
        ArgumentNullException.ThrowIfNull(parent);
        var layer = Materialize(screenName, layerName);
        if (layer is null)
            return null;
        parent.AddChild(layer);
        Console.WriteLine($"[GumScreens] screen '{screenName}' instantiated ('{layerName}' attached to the dialog).");
        return layer;
    }

    /// <summary>
    /// Root variant: the layer lives in the root (absolute coordinates =
    /// Gum <see cref="ScreenSave"/> canvas coordinates).
    /// </summary>
    public static ContainerRuntime? CreateLayerOnRoot(string screenName, string layerName)
    {
        var layer = Materialize(screenName, layerName);
        if (layer is null)
            return null;
        layer.AddToRoot();
        Console.WriteLine($"[GumScreens] screen '{screenName}' instantiated ('{layerName}' in the root).");
        return layer;
    }

    private static ContainerRuntime? Materialize(string screenName, string layerName)
    {
        // A missing project, screen or container each log and return null; callers must handle a
        // null layer.
        var project = KingsValleyGame.GumProject;
        if (project is null)
        {
            Console.WriteLine($"[GumScreens] Gum project not loaded — the screen '{screenName}' will be omitted.");
            return null;
        }
        // Screen names match exactly and case-sensitively; the first screen with that name wins.
        var save = project.Screens.FirstOrDefault(s => s.Name == screenName);
        if (save is null)
        {
            Console.WriteLine($"[GumScreens] screen '{screenName}' does not exist in the GumProject — omitted.");
            return null;
        }
        var screen = save.ToGraphicalUiElement();
        // Binding runs on the whole screen before the layer is picked, so sprites outside the
        // layer are rebound too.
        GumAtlasBinder.Bind(screen);
        // The lookup goes by name through the screen; an element of that name that isn't a
        // ContainerRuntime counts as missing.
        if (screen.GetGraphicalUiElementByName(layerName) is not ContainerRuntime layer)
        {
            Console.WriteLine($"[GumScreens] the screen '{screenName}' has no container '{layerName}' — omitted.");
            return null;
        }
        return layer;
    }
}
