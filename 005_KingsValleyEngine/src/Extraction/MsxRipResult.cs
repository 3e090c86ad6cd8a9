namespace KingsValley.Engine.Extraction;

/// <summary>The machine generation a scanned ROM belongs to.</summary>
public enum ScannedRomFlavor
{
    /// <summary>
    /// Msx1 is zero here but Msx2 is zero in ArtFlavor, so values don't cast across.
    /// </summary>
    Msx1,
    Msx2,
    Unknown
}

/// <summary>The language of a ROM's title screen.</summary>
public enum TitleVariant
{
    Japanese,
    English
}
