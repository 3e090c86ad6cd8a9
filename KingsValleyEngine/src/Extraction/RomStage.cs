/*
 * Immutable records hold one stage's extracted data, with soul stones, mechanisms, coffins, the
 * exit door and the player start gathered into RomStage.
 */
using System.Collections.Generic;

namespace KingsValley.Engine.Extraction;

public readonly record struct StageMechanism(
    int Type,
    int Y,
    int X,
    int Room,
    string Raw);

public readonly record struct StageCoffin(
    int Type,
    int Level,
    int Room,
    int Y,
    int X);

public readonly record struct StageDoor(
    int Room,
    int Y,
    int X,
    int Width,
    int Height);

/// <summary>
/// Record equality compares each list by its own Equals, which for List&lt;T&gt; is reference
/// equality, so separately built but identical stages may compare unequal.
/// </summary>
public sealed record RomStage(
    int Stage,
    IReadOnlyList<StagePoint> SoulStones,
    IReadOnlyList<StageMechanism> Mechanisms,
    IReadOnlyList<StageCoffin> Coffins,
    StageDoor ExitDoor,
    StagePoint PlayerStart);
