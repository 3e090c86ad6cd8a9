using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// An event reported by the game world.
/// </summary>
/// <param name="Kind">What happened.</param>
/// <param name="X">Pixel X.</param>
/// <param name="Y">Pixel Y.</param>
/// <param name="Item">Item involved, when relevant.</param>
/// <param name="Sound">Sound cue id, when relevant.</param>
public readonly record struct GameEvent(
    GameEventKind Kind, int X = 0, int Y = 0,
    ItemKind Item = ItemKind.None, int Sound = 0);
