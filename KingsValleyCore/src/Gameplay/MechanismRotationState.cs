namespace KingsValley.Core.Gameplay;

/// <summary>
/// Machine-stone courtyard revolving-door state.
/// </summary>
public sealed class MechanismRotationState
{
    /// <summary>
    /// The class has no methods, so all changes come from code holding the instance; Timer starts
    /// at 10.
    /// </summary>
    public int Phase;
    public bool Pushing;
    public bool Right;
    public bool PushRight;
    public int Timer = 10;
}
