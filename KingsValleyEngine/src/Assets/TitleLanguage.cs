namespace KingsValley.Engine.Assets;

/// <summary>The language of the title artwork.</summary>
public enum TitleLanguage
{
    /// <summary>
    /// Japanese is the zero value, so a default TitleLanguage means Japanese.
    /// </summary>
    Japanese,
    English,
}
