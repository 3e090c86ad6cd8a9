namespace KingsValley.Core.Stages;

/// <summary>One problem found by <see cref="LevelValidator"/>; X and Y are pixels in Room.</summary>
public sealed record LevelIssue(LevelIssueSeverity Severity, int Room, int X, int Y, string Message);
