using KingsValley.Core.Rooms;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// A hostile actor in a room.
/// </summary>
public sealed class Enemy
{
    /// <summary>
    /// Required at construction; it also picks the colour type in EnemyFrames.ColorType.
    /// </summary>
    public required EnemyKind Kind { get; init; }
    /// <summary>
    /// ROM 0xE444 entity frame. <see cref="EnemyFrames.Hidden"/> is the
    /// sprite path that draws nothing.
    /// </summary>
    public int Frame { get; internal set; } = EnemyFrames.Hidden;
    /// <summary>Coffin the enemy was born in, -1 for others.</summary>
    public int CoffinIndex { get; init; } = -1;
    /// <summary>True while the mummy wears gold robes instead of white.</summary>
    public bool Yellow { get; internal set; }
    /// <summary>
    /// Cycles remaining for the ROM rolling-stone reveal: it shows a mummy
    /// but remains a rock for collision/hit testing. 0 = plain stone.
    /// </summary>
    internal int RollCycles { get; set; }
    internal int FallTicks { get; set; }
    /// <summary>ROM <c>(0xD350,X)</c>: exact source cell for a fallen stone, or null.</summary>
    internal (int, int)? RockCell { get; set; }
    /// <summary>
    /// ROM 0xABC8 low hop shape: the rock sets bit 2 when the upper cell is
    /// occupied and bit 1 when the lower cell is occupied, with A=3 for the
    /// bit-2 shape. Only those combinations are used by ROM room data.
    /// </summary>
    internal bool HopLow { get; set; }
    internal int Reversals { get; set; }
    internal int Bumps { get; set; }
    /// <summary>ROM flags: 1=in collision set 0xE268/0xE269, 2=shootable.</summary>
    internal int Flags { get; set; }
    /// <summary>
    /// The two flag bits are independent: an enemy can be dangerous without being shootable and the
    /// other way round.
    /// </summary>
    public bool Dangerous => (Flags & 1) != 0;
    public bool Shootable => (Flags & 2) != 0;
    /// <summary>True while the enemy is in the climbing state.</summary>
    public bool Climbing => State == EnemyState.Climbing;
    /// <summary>Climb target row.</summary>
    internal int ClimbTargetY { get; set; }
    /// <summary>
    /// Movement direction saved while a bat flies to the ladder entrance:
    /// the ROM keeps it in slot byte +9 and restores it once climbing begins.
    /// </summary>
    internal int SavedDir { get; set; }

    /// <summary>
    /// ROM 0xB4EA: 0 idle, 1 rising, 2 falling. Dying is the ReturnToCoffin
    /// fork (byte +2 = 5), which plays the sink instead of the reset.
    /// </summary>
    internal int Phase { get; set; }
    /// <summary>
    /// ROM slot byte +13: the arc's sampling phase, measured in ticks where
    /// one sine sample costs <b>two</b> advances. Incremented by the tick
    /// path's bat handler; read by the arc routine to pick both the table
    /// sample and the horizontal cadence.
    /// </summary>
    internal int ArcTick { get; set; }
    /// <summary>Remaining idle/sink ticks; the final ticks are the vanish window.</summary>
    internal int Timer { get; set; }
    public int Tick { get; internal set; }
    public bool Vanishing { get; internal set; }
    /// <summary>
    /// Alive depends only on State; Vanishing does not change it.
    /// </summary>
    public bool Alive => State != EnemyState.Dying;

    internal int Dir { get; set; }
    internal int SpeedY { get; set; }
    internal int YFraction { get; set; }
    internal int SpeedX { get; set; }
    /// <summary>
    /// MoveFixed keeps XFraction in 0..255, and anything writing it directly must keep that range
    /// too.
    /// </summary>
    internal int XFraction { get; set; }
    /// <summary>The entity's heading as the renderer sees it.</summary>
    public Facing Facing { get; internal set; } = Facing.Right;
    /// <summary>Horizontal motion gate cleared by vertical ledger movement.</summary>
    internal bool Moving { get; set; }
    /// <summary>Hop-phase cycle offset for the 2-cycle ROM habit selector.</summary>
    internal int Hops { get; set; } = 128;
    /// <summary>Current broad state; retained for the renderer and visual tuning.</summary>
    public EnemyState State { get; internal set; } = EnemyState.Walking;
    internal int HopX { get; set; } = 255;
    internal int LastLadder { get; set; } = 255;
    /// <summary>Advances horizontal travel through the ROM 8.8 remainder.</summary>
    internal void MoveFixed(int deltaFixed)
    {
        // Joins the pixel and the 8.8 remainder into one fixed value so sub-pixel speed carries
        // across ticks. Example: X=10, XFraction=0xC0 and delta=0x60 give 0xB20, so X=11 and
        // XFraction=0x20. A negative delta moves left: the shift floors and the mask keeps the
        // remainder in 0..255.
        var fixedX = (X << 8) + XFraction + deltaFixed;
        X = fixedX >> 8;
        XFraction = fixedX & 0xff;
    }
    public int Room { get; internal set; }
    public int X { get; internal set; }
    public int Y { get; internal set; }
    /// <summary>
    /// The same fixed 16×16 box as the player, so Box.Intersects compares squares of equal size.
    /// </summary>
    public Box Bounds => new(X, Y, 16, 16);
}
