namespace KingsValley.Engine.Extraction;

/// <summary>The language of a ROM's title screen.</summary>
public enum TitleVariant
{
    Japanese,
    English
}
