/*
 * Maps facing and animation phase to pose numbers: walking steps through a four-entry table per
 * facing, and other poses are fixed left/right pairs.
 */
namespace KingsValley.Core.Gameplay;
public static class PlayerPoses
{
    public const int StandLeft=1,StandRight=4,Climb=6,JumpLeft=8,UseLeft=10,UseRight=12;
    public const int DeathSpinFrames=4,DeathSpins=5,DeathFrameTicks=3,DeathFinalPose=6,DeathFinalTicks=40,DoorArtPoses=8;
    public static readonly int[] WalkLeft={0,1,2,1},WalkRight={3,4,5,4};
    /// <summary>
    /// phase&amp;3 wraps any phase into 0..3, so 5 gives index 1 and -1 gives 3.
    /// </summary>
    public static int Walk(Facing facing,int phase)=>(facing==Facing.Left?WalkLeft:WalkRight)[phase&3];
    public static int Stand(Facing facing)=>facing==Facing.Left?StandLeft:StandRight;
    public static int Use(Facing facing)=>facing==Facing.Left?UseLeft:UseRight;
    /// <summary>
    /// Gives 8 facing left and 9 facing right.
    /// </summary>
    public static int Jump(Facing facing)=>JumpLeft+(facing==Facing.Left?0:1);
}
