/*
 * Shared tuning constants and step tables for actor movement, jumps, tool throws and boomerang
 * flight; the class holds no logic.
 */
namespace KingsValley.Core.Gameplay;
public static class Physics
{
    public const int ActorSize=16, WalkSpeed=2, ClimbSpeed=2, FallSpeed=4;
    public const int JumpVelocityFixed=1024, JumpGravityFixed=128, JumpDxFixed=320;
    public const int ThrowTicks=8, ThrowPoseTick=4, ThrowDistance=16;
    public const int DigTicks=32, ProjectileStep=4, MaxActiveTools=6;
    /// <summary>
    /// Six entries, the same count as MaxActiveTools.
    /// </summary>
    public static readonly int[] ToolFallTicks = { 3, 3, 3, 3, 3, 255 };
    public const int ThrowProbeMaxX=232, ThrowProbeMinX=16;
    public const int ToolAlignFar=16, ToolAlignNear=8, ToolAlignMaxX=240;
    public const int ToolBottomY=184, ToolHoldTicks=24;
    public const int ToolFallStartTicks=4, BoomerangCatchRange=13;
    /// <summary>
    /// Both boomerang tables have ten entries; speeds fall from +4 through 0 to -5, so the sign
    /// flips midway.
    /// </summary>
    public static readonly int[] BoomerangStepSpeed = { 4, 3, 2, 1, 0, -1, -2, -3, -4, -5 };
    public static readonly int[] BoomerangStepTicks = { 8, 6, 4, 3, 2, 3, 4, 6, 8, 255 };
}
