/*
 * Plain property bags that System.Text.Json writes as one save-state file. SaveStateData is the
 * root and holds slot metadata and summary numbers. GameRunData holds run-wide values.
 * StageSessionData holds the stage in progress, with the player, pickups, enemies, projectiles and
 * room objects as nested records and lists. None of these types has behaviour: whoever fills the
 * graph before saving supplies every value, and whoever restores it reads them back.
 */
using System;
using System.Collections.Generic;
using KingsValley.Core.Common;

namespace KingsValley.Core.SaveSystem;

/// <summary>
/// Plain data structures for save states.
/// </summary>
public sealed class SaveStateData
{
    /// <summary>
    /// Every class here relies on the implicit parameterless constructor and public setters, which
    /// the serializer needs to build and fill it.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Set from the local clock when the object is created; loading a file that contains a
    /// timestamp overwrites it with the stored value.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public int Slot { get; set; }
    public string GfxRom { get; set; } = "msx2";
    public int Stage { get; set; }
    public int Pyramid { get; set; }
    public int Room { get; set; }
    public int Score { get; set; }
    public int Lives { get; set; }
    public int SoulStonesRemaining { get; set; }
    public int TotalSoulStones { get; set; }
    /// <summary>
    /// Run and Session start as empty objects, so a new save state never has null children, even
    /// before it is filled.
    /// </summary>
    public GameRunData Run { get; set; } = new();
    public StageSessionData Session { get; set; } = new();
}

/// <summary>
/// CampaignId defaults to the original campaign, which matches the campaign default used by the
/// save services.
/// </summary>
public sealed class GameRunData
{
    public string CampaignId { get; set; } = "original";
    public int Stage { get; set; }
    public int Lives { get; set; }
    public int HiScore { get; set; }
    public int StageScore { get; set; }
    public bool Invincible { get; set; }
    public bool ContinueEnabled { get; set; }
    public int ContestPyramid { get; set; } = 1;
}

/// <summary>
/// Snapshot of one stage in progress, covering the exit sequence, digging, the player and every
/// object list.
/// </summary>
public sealed class StageSessionData
{
    public int StageNumber { get; set; }
    public int CurrentRoom { get; set; }
    public int Score { get; set; }
    public int ExtraLifeThreshold { get; set; }
    public int TickCount { get; set; }

    // Exit / door sequence
    public bool DoorOpen { get; set; }
    public int DoorFrame { get; set; }
    public Gameplay.ExitPhase Exit { get; set; }
    public Gameplay.ExitClearStep ExitStep { get; set; }
    public int ExitTicks { get; set; }
    public int CurtainBands { get; set; }
    public bool Invincible { get; set; }

    // Dig crumble
    public DigCrumbleData Crumble { get; set; }
    public int DigTimer { get; set; }
    public int DigStage { get; set; }

    // Player
    public PlayerData Player { get; set; } = new();

    // Pickups
    public List<Stages.StagePoint> SoulStones { get; set; } = new();
    /// <summary>
    /// The lists start empty rather than null, so restore code can iterate them even when a file
    /// leaves them out.
    /// </summary>
    public List<FloorItemData> Items { get; set; } = new();

    // Enemies & projectiles & coffins & rotating doors
    public List<EnemyData> Enemies { get; set; } = new();
    public List<ProjectileData> Projectiles { get; set; } = new();
    public List<CoffinData> Coffins { get; set; } = new();
    public List<RotatingDoorData> RotatingDoors { get; set; } = new();
    public List<TrapData> Traps { get; set; } = new();
    public List<FallingWallData> FallingWalls { get; set; } = new();
    public List<GoldenLadderData> GoldenLadders { get; set; } = new();
    /// <summary>
    /// System.Text.Json writes the integer keys as JSON property-name strings and parses them back
    /// to int on load; each value is stored as a JSON array.
    /// </summary>
    public Dictionary<int, int[]> RoomCells { get; set; } = new();
}

/// <summary>
/// Facing, State and Holding are enums. With the save options in use they are stored as numbers,
/// not names, so renumbering enum members changes what existing saves mean.
/// </summary>
public sealed class PlayerData
{
    public int X { get; set; }
    public int Y { get; set; }
    public Gameplay.Facing Facing { get; set; }
    public Gameplay.PlayerState State { get; set; }
    public Stages.ItemKind Holding { get; set; }
    public int StateTick { get; set; }
    public int StepCounter { get; set; }
    public int Pose { get; set; }
    public int JumpDirection { get; set; }
    public int XFraction { get; set; }
    public int YFraction { get; set; }
    public int VelocityY { get; set; }
    public int AnimPhase { get; set; }
    public int AnimTimer { get; set; }
}

/// <summary>
/// Identified by Index rather than by room and position; a new record starts with Remaining at 2.
/// </summary>
public sealed class GoldenLadderData
{
    public int Index { get; set; }
    public bool Armed { get; set; }
    public int Remaining { get; set; } = 2;
}

/// <summary>
/// This record and the object records below each carry a Room, so one list can hold objects from
/// several rooms of the stage.
/// </summary>
public sealed class FloorItemData
{
    public Stages.ItemKind Kind { get; set; }
    public int Room { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}

public sealed class EnemyData
{
    public Stages.EnemyKind Kind { get; set; }
    public int Room { get; set; }
    public int X { get; set; }
    public int XFraction { get; set; }
    public int Y { get; set; }
    public Gameplay.Facing Facing { get; set; }
    public Gameplay.EnemyState State { get; set; }
    public int Timer { get; set; }
    public int ArcTick { get; set; }
    public int ClimbTargetY { get; set; }
    public int Tick { get; set; }
    public int CoffinIndex { get; set; }
    public int Frame { get; set; }
    public bool Vanishing { get; set; }
    public int Phase { get; set; }
    public int Dir { get; set; }
    public int SavedDir { get; set; }
    public int YFraction { get; set; }
    public int SpeedY { get; set; }
    public int SpeedX { get; set; }
    public bool Moving { get; set; }
    public int Bumps { get; set; }
    public int RollCycles { get; set; }
    public int FallTicks { get; set; }
    /// <summary>
    /// Nullable, so the JSON leaves the value out while it is null and loading restores it as null,
    /// which keeps "no value" distinct from 0.
    /// </summary>
    public int? RockCellCol { get; set; }
    public int? RockCellRow { get; set; }
    public bool Yellow { get; set; }
    public int HopX { get; set; }
    public bool HopLow { get; set; }
    public int LastLadder { get; set; }
    public int Reversals { get; set; }
    public int Hops { get; set; }
    public int Flags { get; set; }
}

public sealed class ProjectileData
{
    public Stages.ItemKind Kind { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Room { get; set; }
    public Gameplay.Facing Facing { get; set; }
    public Gameplay.ProjectilePhase Phase { get; set; }
    public int Anim { get; set; }
    public int Step { get; set; }
    public int Timer { get; set; }
    public bool HitLocked { get; set; }
}

public sealed class CoffinData
{
    public int Room { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public Stages.EnemyKind Kind { get; set; }
    public int Level { get; set; }
    public int Cooldown { get; set; }
    public bool Armed { get; set; }
    public bool Open { get; set; }
    public Gameplay.CoffinLook Look { get; set; }
}

public sealed class RotatingDoorData
{
    public int Room { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Phase { get; set; }
    public int Timer { get; set; }
    public bool Pushing { get; set; }
    public bool Right { get; set; }
    public bool PushRight { get; set; }
}

public sealed class TrapData
{
    public int Room { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool Armed { get; set; }
    public bool WasArmed { get; set; }
    public int Count { get; set; }
    public bool Spent { get; set; }
}

public sealed class FallingWallData
{
    public int Room { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool Triggered { get; set; }
    public bool Finished { get; set; }
    public int Rows { get; set; }
    public int Countdown { get; set; }
}

/// <summary>The dig crumble animation in flight.</summary>
public sealed class DigCrumbleData
{
    /// <summary>
    /// Held in StageSessionData.Crumble, which has no initializer and stays null when no crumble is
    /// in flight. The save options drop that null from the JSON, and loading leaves it null.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public bool Floor { get; set; }
    public int Stage { get; set; }
    public bool FacingRight { get; set; }
}
