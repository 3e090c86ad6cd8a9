namespace KingsValley.Core.Stages;

/// <summary>
/// One compiled stage as read from its JSON. Room numbers are 1-based: room n is Rooms[n - 1].
/// </summary>
public sealed record StageDefinition
{
    public int Number { get; init; }
    /// <summary>The "pyramid" and "music" keys as read; null when the file has none.</summary>
    public int? SourcePyramid { get; init; }
    public int? SourceMusicIndex { get; init; }

    /// <summary>Ten stages per pyramid, so stages 1-10 are pyramid 1.</summary>
    public int Pyramid => SourcePyramid ?? (Number - 1) / 10 + 1;
    /// <summary>Stages pair up within each pyramid: stage 13 gives 2 / 2 = 1.</summary>
    public int MusicIndex => SourceMusicIndex ?? (Number - 1) % 10 / 2;

    /// <summary>8x8 map of 1-based room numbers; 0 is no room.</summary>
    public int[,] RoomGrid { get; init; } = new int[8, 8];
    public IReadOnlyList<RoomDefinition> Rooms { get; init; } = [];
    public IReadOnlyList<LadderDefinition> Ladders { get; init; } = [];
    public IReadOnlyList<LadderDefinition> GoldenLadders { get; init; } = [];
    public IReadOnlyList<ItemDefinition> Items { get; init; } = [];
    public IReadOnlyList<StagePoint> SoulStones { get; init; } = [];
    public DoorDefinition ExitDoor { get; init; } = new(new StagePoint(1, 0, 0), 1, 1);
    public IReadOnlyList<CoffinDefinition> Coffins { get; init; } = [];
    public IReadOnlyList<MechanismDefinition> Mechanisms { get; init; } = [];
    public StagePoint PlayerStart { get; init; }

    public RoomDefinition Room(int number) => Rooms[number - 1];

    public StageDefinition WithPyramid(int pyramid) => this with { SourcePyramid = pyramid };
}

/// <summary>One 32x24 room; Cells are row-major, row * 32 + column.</summary>
public sealed record RoomDefinition
{
    public int Index { get; init; }
    public TerrainKind[] Cells { get; init; } = new TerrainKind[32 * 24];
}

/// <summary>The exit door; its size is in 8-pixel cells.</summary>
public sealed record DoorDefinition(StagePoint Position, int WidthCells, int HeightCells);

public sealed record CoffinDefinition(StagePoint Position, EnemyKind Kind, int Level);
