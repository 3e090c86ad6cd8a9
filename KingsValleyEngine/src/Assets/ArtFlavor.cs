namespace KingsValley.Engine.Assets;

/// <summary>The machine generation a graphics set was ripped for.</summary>
public enum ArtFlavor
{
    /// <summary>
    /// Msx2 is the zero value, so a default ArtFlavor means Msx2.
    /// </summary>
    Msx2,
    Msx1,
}
