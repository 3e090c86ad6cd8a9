/*
 * Ranks level issues as Warning or Error; Warning is the default value.
 */
namespace KingsValley.Core.Stages;

public enum LevelIssueSeverity
{
    Warning,
    Error
}
