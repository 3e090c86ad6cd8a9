namespace KingsValley.Engine.Platform;

/// <summary>Open and save dialogs for editor level files (.kv2level), through the desktop's file dialog.</summary>
public static class LevelFileDialog
{
    /// <summary>Null when the dialog was cancelled or no file dialog exists.</summary>
    public static string? Pick(bool save, string defaultName)
        => RomPicker.Run(save ? "Save level" : "Open level", save, defaultName, "*.kv2level *.json");
}
