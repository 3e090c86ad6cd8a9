/*
 * Runs one stage of a room-based platform game as a fixed-step simulation. The constructor turns a
 * StageDefinition into mutable state: a RoomMap per room, movable blocks held as enemies,
 * rotating-door, trap and golden-ladder states, coffins, floor items, and the player at the start
 * point. Each Tick clears the shared event list and advances everything in a fixed order: player,
 * projectiles, coffins, enemies, enemy contact, mechanisms, golden ladders, then tool hits. It
 * returns the events raised on that tick. The player's collision reads the room map plus movable
 * blocks and mid-push doors, while enemies read the coarser EnemyTile levels. CaptureState and
 * RestoreFrom copy all of this to and from a StageSessionData.
 */
using KingsValley.Core.Common;
using KingsValley.Core.SaveSystem;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// Positions are pixels inside a 256 by 192 room (see CheckRoomExit), terrain cells are 8 by 8, and
/// the collision helpers treat the player, enemies, blocks and tools as 16 by 16 boxes measured
/// from their top-left corner.
/// </summary>
public sealed class StageSession
{
    public StageDefinition Definition { get; }
    /// <summary>
    /// The player's room number. Map, RoomMechanisms and every "is it in the player's room" check
    /// read it, so changing it also changes which map most terrain queries use.
    /// </summary>
    public int CurrentRoom { get; private set; }
    public Player Player { get; }
    /// <summary>
    /// Also holds the movable blocks, stored as EnemyKind.MovableBlock, so any loop over Enemies
    /// must filter by kind or hostility. Coffin spawns are added here, and StepVanish removes
    /// enemies once they finish vanishing.
    /// </summary>
    public List<Enemy> Enemies { get; }
    public List<FloorItem> Items { get; }
    public List<Projectile> Projectiles { get; }
    public List<Coffin> Coffins { get; }
    /// <summary>
    /// The stones not yet collected. CollectAt removes them one by one, and the exit door opens on
    /// the tick the count reaches zero.
    /// </summary>
    public IReadOnlyList<StagePoint> SoulStones => _soulStones;
    public int SoulStoneTotal { get; }
    public bool DoorOpen { get; private set; }
    public int Score { get; private set; }
    public StageStatus Status { get; private set; }
    /// <summary>
    /// Die ignores hits while this is set unless it is called with force, so Suicide still kills an
    /// invincible player.
    /// </summary>
    public bool Invincible { get; init; }
    public int TickCount { get; private set; }
    /// <summary>
    /// The same list instance is cleared at the start of every Tick and then returned, so callers
    /// must copy it before the next Tick. Events raised outside Tick, such as PlayerAppeared from
    /// the constructor or PlayerDied from Suicide, are wiped by that clear.
    /// </summary>
    public IReadOnlyList<GameEvent> Events => _events;
    public string CampaignId { get; }

    /// <summary>
    /// Length of the clear screen when CampaignId is "contest". t starts at 0 after the curtain, so
    /// the check t &gt;= 359 ends the stage on the 360th clear-screen tick, with no key wait.
    /// </summary>
    public const int ContestClearTicks = 360;

    /// <summary>
    /// Keyed by RoomDefinition.Index, the same numbers used for CurrentRoom and for every Room
    /// field of enemies, items and projectiles.
    /// </summary>
    readonly Dictionary<int, RoomMap> _rooms = new();
    readonly List<GameEvent> _events = [];
    readonly List<StagePoint> _soulStones;
    /// <summary>
    /// Has entries only for RotatingDoor and Unknown2 mechanisms. The keys are definition objects,
    /// so RestoreFrom finds entries again by room and position.
    /// </summary>
    readonly Dictionary<MechanismDefinition, MechanismRotationState> _mechanismStates = new();
    /// <summary>
    /// One state for each Unknown4 mechanism, advanced by StepTrap.
    /// </summary>
    readonly Dictionary<MechanismDefinition, TrapState> _traps = new();
    /// <summary>
    /// Counted in units of 10,000 points. It starts at 3, so the first extra life comes at 30,000;
    /// AddScore moves it up in steps of 3.
    /// </summary>
    int _extraLifeThreshold = 3;
    /// <summary>
    /// Set by StepDeath when the death animation ends. Tick turns it into StageStatus.Dead only
    /// after all the other updates of that tick have run.
    /// </summary>
    bool _deathEnded;

    /// <summary>
    /// Filled lazily by UpdateFallingWalls on its first pass, with one entry per FallingWall
    /// mechanism anywhere in the stage.
    /// </summary>
    readonly Dictionary<MechanismDefinition, FallingWallData> _fallingWalls = new();

    readonly Dictionary<LadderDefinition, GoldenLadderState> _goldenLadders = new();

    /// <summary>
    /// Armed says whether the player stood on the trap's line this tick, and WasArmed says whether
    /// they did last tick. Count counts the times the player stepped off the line while standing.
    /// Spent is set on the second step-off, and after that the trap does nothing.
    /// </summary>
    sealed class TrapState
    {
        public bool Armed, WasArmed;
        public int Count;
        public bool Spent;
    }

    /// <summary>
    /// Remaining counts the uses left: a ladder is removed when it drops from 2 to 0. Armed is set
    /// while the player climbs inside the ladder's area and is used up by the next landing or
    /// climb-exit pulse.
    /// </summary>
    sealed class GoldenLadderState
    {
        public bool Armed;

        public int Remaining = 2;
    }

    /// <summary>
    /// GuardAppear reads one entry per 8 ticks, so the appearance lasts 64 ticks. An entry of 7
    /// becomes frame 7 or 8, chosen by bit 0 of Dir, and it also turns the guard yellow.
    /// </summary>
    static readonly int[] GuardAppearFrames =
        [24, 25, 24, 25, 24, 25, 7, 7];

    /// <summary>
    /// Vertical pixel offsets for a guard hop, indexed by Timer as it counts down from 16 to 0. The
    /// first hop tick therefore moves the guard 5 pixels up; the rising part adds up to 18 pixels
    /// before the offsets turn positive.
    /// </summary>
    static readonly int[] HopHigh =
        [5, 5, 4, 3, 2, 2, 1, 1, 0, 0, -1, -1, -2, -2, -3, -4, -5];
    /// <summary>
    /// Used when HopSpace reports a low ceiling. Read from index 16 down, its rising part adds up
    /// to only 14 pixels, against 18 for HopHigh.
    /// </summary>
    static readonly int[] HopLowTable =
        [5, 4, 3, 2, 2, 1, 1, 1, 0, 0, -1, -1, -1, -2, -2, -3, -4];
    /// <summary>
    /// StepVanish shows each frame for 8 ticks, and the enemy is removed on the 24th tick after
    /// Vanish.
    /// </summary>
    static readonly int[] VanishFrames = [21, 22, 22];
    /// <summary>
    /// X offsets inside the 16-pixel-wide player, sampled on the line just below the feet in this
    /// order. FeetTile and LandsHere report the first probe that hits something.
    /// </summary>
    static readonly int[] FeetProbes = [3, 8, 13];

    /// <summary>
    /// Uses the dictionary indexer, so an unknown room number throws KeyNotFoundException instead
    /// of returning null.
    /// </summary>
    public RoomMap Room(int index) => _rooms[index];

    /// <summary>
    /// campaignId only changes the clear screen: StepClearScreen compares it with "contest".
    /// </summary>
    public StageSession(
        StageDefinition definition,
        string campaignId = "original"
    )
    {
        Player = new Player();
        Campaigns.StageCount(campaignId);
        CampaignId = campaignId;
        Definition = definition;
        // Golden ladders are handed to every RoomMap along with the ordinary ladders, so they act
        // as normal ladder terrain until UpdateGoldenLadders stamps them away.
        foreach (LadderDefinition l in definition.GoldenLadders)
        {
            _goldenLadders[l] = new GoldenLadderState();
        }
        foreach (RoomDefinition room in definition.Rooms)
        {
            _rooms[room.Index] = new RoomMap(
                room,
                definition.Ladders.Concat(definition.GoldenLadders)
            );
        }
        // Copied so that collecting stones changes only this session, not the shared definition.
        _soulStones = definition.SoulStones.ToList();
        SoulStoneTotal = _soulStones.Count;
        Items = definition
            .Items.Select(i => new FloorItem
            {
                Kind = i.Kind,
                Room = i.Position.Room,
                X = i.Position.X,
                Y = i.Position.Y,
            })
            .ToList();

        Enemies = [];
        // Every MovableBlock mechanism becomes an enemy-list entry, and its 2x2 cells are marked
        // as rock in its room's map. This lets terrain queries treat the block as solid while it
        // is at rest.
        foreach (
            MechanismDefinition block in definition.Mechanisms.Where(m =>
                m.Kind == MechanismKind.MovableBlock
            )
        )
        {
            var e = new Enemy
            {
                Kind = EnemyKind.MovableBlock,
                Room = block.Position.Room,
                X = block.Position.X,
                Y = block.Position.Y,
            };
            Enemies.Add(e);
            MarkBlock(e, true);
        }

        // Timer 10 is the standing delay UpdateMechanisms counts down before it samples a push.
        // Right starts true for Direction 1 or for a door already at phase 3, which is the end
        // position of a rightward push.
        foreach (
            MechanismDefinition m in definition.Mechanisms.Where(m =>
                m.Kind is MechanismKind.RotatingDoor or MechanismKind.Unknown2
            )
        )
        {
            _mechanismStates[m] = new MechanismRotationState
            {
                Phase = m.InitialPhase,
                Timer = 10,
                Right = m.Direction == 1 || m.InitialPhase == 3,
            };
        }
        // Solid mechanisms mark their cells in the map so they block like terrain. An Unknown2
        // marks a single column: ox+1 when Direction is 1, otherwise ox. For example, X=40 with
        // Direction 1 marks column 6 for HeightCells rows. Any other solid mechanism marks its
        // whole WidthCells by HeightCells rectangle. A mechanism whose room has no map is skipped.
        foreach (
            MechanismDefinition m in definition.Mechanisms.Where(m => m.IsSolid)
        )
        {
            if (_rooms.TryGetValue(m.Position.Room, out RoomMap? map))
            {
                int ox = m.Position.X / 8;
                int oy = m.Position.Y / 8;
                if (m.Kind == MechanismKind.Unknown2)
                {
                    int mx = m.Direction == 1 ? ox + 1 : ox;
                    for (int dy = oy; dy < oy + m.HeightCells; dy++)
                    {
                        map.SetMechanism(mx, dy, true);
                    }
                }
                else
                {
                    for (int dy = oy; dy < oy + m.HeightCells; dy++)
                    {
                        for (int dx = ox; dx < ox + m.WidthCells; dx++)
                        {
                            map.SetMechanism(dx, dy, true);
                        }
                    }
                }
            }
        }
        foreach (
            MechanismDefinition m in definition.Mechanisms.Where(m =>
                m.Kind == MechanismKind.Unknown4
            )
        )
        {
            _traps[m] = new TrapState();
        }
        Projectiles = [];
        // Cooldown is decremented on every fourth tick while a coffin is armed, so
        // CoffinFirstCount of 20 means 80 ticks before the first spawn.
        Coffins = definition
            .Coffins.Select(c => new Coffin
            {
                Position = c.Position,
                Kind = c.Kind,
                Level = c.Level,
                Cooldown = CoffinFirstCount,
            })
            .ToList();

        // The PlayerAppeared event stays in Events only until the first Tick clears the list.
        CurrentRoom = definition.PlayerStart.Room;
        Player.X = definition.PlayerStart.X;
        Player.Y = definition.PlayerStart.Y;
        Emit(GameEventKind.PlayerAppeared, Player.X, Player.Y);
    }

    public RoomMap Map => _rooms[CurrentRoom];

    public int MapVersion => Map.Version;

    /// <summary>
    /// Filtered again on every access and limited to solid mechanisms in CurrentRoom.
    /// UpdateMechanisms walks this sequence, so a mechanism outside the player's room, or one that
    /// is not solid, is never stepped there.
    /// </summary>
    public IEnumerable<MechanismDefinition> RoomMechanisms =>
        Definition.Mechanisms.Where(m =>
            m.IsSolid && m.Position.Room == CurrentRoom
        );

    /// <summary>
    /// Repeats the constructor's footprint rules from the definitions instead of reading the map.
    /// An Unknown2 occupies one column (ox+1 for Direction 1); everything else occupies its full
    /// rectangle. Only the player's room is searched.
    /// </summary>
    public bool IsMechanismCell(int column, int row)
    {
        foreach (MechanismDefinition m in RoomMechanisms)
        {
            int ox = m.Position.X / 8;
            int oy = m.Position.Y / 8;
            if (m.Kind == MechanismKind.Unknown2)
            {
                int mx = m.Direction == 1 ? ox + 1 : ox;
                if (
                    column == mx && row >= oy && row < oy + m.HeightCells
                )
                {
                    return true;
                }
                continue;
            }
            if (
                column >= ox && column < ox + m.WidthCells
                && row >= oy && row < oy + m.HeightCells
            )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Falls back to the definition's initial phase for mechanisms that have no rotation state.
    /// </summary>
    public int MechanismPhase(MechanismDefinition m) =>
        _mechanismStates.TryGetValue(m, out MechanismRotationState? state)
            ? state.Phase
            : m.InitialPhase;

    public IEnumerable<(MechanismDefinition Mechanism, int Phase)>
        RoomMechanismPhases =>
        RoomMechanisms.Select(m => (m, MechanismPhase(m)));

    /// <summary>
    /// Each rotating door in the room yields a passage spanning columns left-2 to left+WidthCells
    /// on its second-to-last row. A door at X=64, Y=32, 2 wide and 4 high gives columns 6 to 10 on
    /// row 6. An Unknown2 has fixed directions taken from Direction. A RotatingDoor lets the player
    /// pass rightward while it is not in its Right position or while it is being pushed right, and
    /// leftward in the mirrored case.
    /// </summary>
    public IEnumerable<RevolvingDoorPassage> GetRevolvingDoorPassages()
    {
        foreach (
            MechanismDefinition m in RoomMechanisms.Where(m =>
                m.Kind is MechanismKind.RotatingDoor or MechanismKind.Unknown2
            )
        )
        {
            if (!_mechanismStates.TryGetValue(m, out MechanismRotationState? st))
            {
                continue;
            }
            int left = m.Position.X / 8;
            int row = m.Position.Y / 8 + m.HeightCells - 2;
            int first = left - 2;
            int last = left + m.WidthCells;
            bool right, leftDir;
            if (m.Kind == MechanismKind.Unknown2)
            {
                right = m.Direction == 0;
                leftDir = m.Direction == 1;
            }
            else
            {
                right = !st.Right || st.Pushing && st.PushRight;
                leftDir = st.Right || st.Pushing && !st.PushRight;
            }
            yield return new RevolvingDoorPassage(
                first,
                last,
                row,
                right,
                leftDir
            );
        }
    }

    /// <summary>
    /// Falling walls advance first, in every room. Then each solid mechanism in the player's room
    /// is handled. The list is copied first so the foreach works on a fixed set. Unknown4 traps go
    /// to StepTrap, and only RotatingDoor and Unknown2 go on to the push logic below.
    /// </summary>
    void UpdateMechanisms(PlayerInput input)
    {
        UpdateFallingWalls();
        foreach (
            MechanismDefinition m in RoomMechanisms.ToList()
        )
        {
            if (m.Kind == MechanismKind.Unknown4)
            {
                StepTrap(m);
                continue;
            }
            if (
                m.Kind
                    is not (MechanismKind.RotatingDoor or MechanismKind.Unknown2)
            )
            {
                continue;
            }
            MechanismRotationState state = _mechanismStates[m];
            int mx = m.Position.X;
            int my = m.Position.Y;
            int rows = m.HeightCells;
            // A door mid-push advances one phase each time its timer runs out. An Unknown2 steps
            // 1, 2, 3 and back to 0 at 8-tick intervals, 24 ticks in all, then rests with Timer
            // 10. A RotatingDoor walks its phase toward 3 when it is not Right, or toward 0 when
            // it is Right, at 10-tick intervals, and flips Right when it gets there.
            if (state.Pushing)
            {
                state.Timer--;
                if (state.Timer <= 0)
                {
                    if (m.Kind == MechanismKind.Unknown2)
                    {
                        state.Phase++;
                        if (state.Phase >= 4)
                        {
                            state.Phase = 0;
                            state.Pushing = false;
                            state.Timer = 10;
                        }
                        else
                        {
                            state.Timer = 8;
                        }
                    }
                    else if (state.Right)
                    {
                        if (state.Phase > 0)
                        {
                            state.Phase--;
                        }
                        if (state.Phase == 0)
                        {
                            state.Pushing = false;
                            state.Right = false;
                        }
                        else
                        {
                            state.Timer = 10;
                        }
                    }
                    else
                    {
                        if (state.Phase < 3)
                        {
                            state.Phase++;
                        }
                        if (state.Phase == 3)
                        {
                            state.Pushing = false;
                            state.Right = true;
                        }
                        else
                        {
                            state.Timer = 10;
                        }
                    }
                }
                continue;
            }
            // A push is only considered while the player stands with their feet line (Y+16) inside
            // the door's vertical span: above its top Y, and at most rows*8 below it.
            if (Player.State != PlayerState.Standing)
            {
                continue;
            }
            int playerLine = Player.Y + 16;
            if (playerLine <= my || playerLine > my + rows * 8)
            {
                continue;
            }
            // The timer runs down only on qualifying ticks. Position and input are checked just on
            // the tick it reaches zero, and a miss reloads 10. In effect, pushing is sampled once
            // every 10 standing ticks.
            state.Timer--;
            if (state.Timer > 0)
            {
                continue;
            }
            state.Timer = 0;
            if (m.Kind == MechanismKind.Unknown2)
            {
                if (m.Direction == 0)
                {
                    // A rightward push needs the player's X to be below the door's X by at most 20
                    // pixels, and Right must be held. With the door at X=64, any X from 44 to 63
                    // qualifies.
                    if (
                        Player.X >= m.Position.X
                        || Player.X + 20 < m.Position.X
                        || !input.Right
                    )
                    {
                        state.Timer = 10;
                        continue;
                    }
                    state.Phase = 1;
                    state.Pushing = true;
                    state.PushRight = true;
                    state.Timer = 8;
                    PlaySound(33, m.Position.Room);
                }
                else
                {
                    if (
                        Player.X < m.Position.X
                        || Player.X - 20 >= m.Position.X
                        || !input.Left
                    )
                    {
                        state.Timer = 10;
                        continue;
                    }
                    state.Phase = 1;
                    state.Pushing = true;
                    state.PushRight = false;
                    state.Timer = 8;
                    PlaySound(33, m.Position.Room);
                }
                continue;
            }
            // For a RotatingDoor the push direction depends on Right. The first phase step happens
            // at once and the rest follow in the Pushing branch above. Starting from phase 0, the
            // phases read 1 now, 2 after 8 ticks, and 3 after 10 more, at which point the door
            // becomes Right.
            if (!state.Right)
            {
                if (
                    Player.X >= m.Position.X
                    || Player.X + 20 < m.Position.X
                    || !input.Right
                )
                {
                    state.Timer = 10;
                    continue;
                }
                state.Phase = Math.Min(3, state.Phase + 1);
                state.Pushing = true;
                state.PushRight = true;
                state.Timer = 8;
                PlaySound(33, m.Position.Room);
                if (state.Phase == 3)
                {
                    state.Right = true;
                    state.Pushing = false;
                    state.Timer = 10;
                }
            }
            else
            {
                if (
                    Player.X < m.Position.X
                    || Player.X - 20 >= m.Position.X
                    || !input.Left
                )
                {
                    state.Timer = 10;
                    continue;
                }
                state.Phase = Math.Max(0, state.Phase - 1);
                state.Pushing = true;
                state.PushRight = false;
                state.Timer = 8;
                PlaySound(33, m.Position.Room);
                if (state.Phase == 0)
                {
                    state.Right = false;
                    state.Pushing = false;
                    state.Timer = 10;
                }
            }
        }
    }

    void Emit(
        GameEventKind kind,
        int x = 0,
        int y = 0,
        ItemKind item = ItemKind.None,
        int sound = 0
    ) => _events.Add(new GameEvent(kind, x, y, item, sound));

    /// <summary>
    /// Only Unknown4 mechanisms can be spent; any other kind returns false.
    /// </summary>
    public bool IsMechanismSpent(MechanismDefinition m) =>
        m.Kind == MechanismKind.Unknown4
        && _traps.TryGetValue(m, out TrapState? t)
        && t.Spent;

    /// <summary>
    /// Traps are stepped only while their room is the player's room, and the cells cleared through
    /// Map belong to that room.
    /// </summary>
    void StepTrap(MechanismDefinition m)
    {
        if (!_traps.TryGetValue(m, out TrapState? t) || t.Spent)
        {
            return;
        }
        if (m.Position.Room != CurrentRoom)
        {
            return;
        }
        // The player is on the trap line when Y+20 falls in the trap's first 8 pixel rows and
        // their centre (X+8) lies from 0 to 31 pixels right of the trap's X. The & 255 turns a
        // centre to the left into a large value. For a trap at X=40, player X=50 gives 18 (on),
        // and X=20 gives 244 (off).
        int dy = Player.Y + 20 - m.Position.Y;
        bool onLine = dy is >= 0 and < 8
            && (Player.X + 8 - m.Position.X & 255) < 32;
        t.WasArmed = t.Armed;
        t.Armed = onLine;
        if (onLine)
        {
            return;
        }
        // Counts only the tick on which a standing player leaves the line after being on it, so
        // jumping or falling off does not count.
        if (!t.WasArmed || Player.State != PlayerState.Standing)
        {
            return;
        }
        if (++t.Count < 2)
        {
            return;
        }
        // The second step-off spends the trap and empties its top row of cells across WidthCells.
        t.Spent = true;
        int ox = m.Position.X / 8;
        int oy = m.Position.Y / 8;
        for (int dx = ox; dx < ox + m.WidthCells; dx++)
        {
            Map.Clear(dx, oy);
        }
        PlaySound(39, m.Position.Room);
    }

    /// <summary>
    /// Grants at most one extra life per call. Reaching 30,000 moves the threshold to 6 (60,000),
    /// and so on in steps of 3. Once the threshold is at least 153 the next step jumps to 255,
    /// which needs 2,550,000 points.
    /// </summary>
    void AddScore(int points)
    {
        Score += points;
        if (Score / 10_000 >= _extraLifeThreshold)
        {
            _extraLifeThreshold = _extraLifeThreshold >= 153
                ? 255
                : _extraLifeThreshold + 3;
            Emit(GameEventKind.ExtraLife, sound: 42);
        }
    }

    /// <summary>
    /// Room 0 means the sound plays wherever the player is. Any other room number plays only when
    /// it equals CurrentRoom, which keeps off-screen enemies and mechanisms quiet.
    /// </summary>
    void PlaySound(int sound, int room = 0)
    {
        if (
            room == 0
            || room == CurrentRoom
        )
        {
            Emit(GameEventKind.Sound, sound: sound);
        }
    }

    /// <summary>
    /// No step runs once Status has left Playing. While the player is exiting, only the exit
    /// sequence advances and enemies, projectiles and mechanisms freeze. During the death animation
    /// they keep moving, and Dead is set at the end of the tick on which StepDeath finished.
    /// </summary>
    public IReadOnlyList<GameEvent> Tick(PlayerInput input)
    {
        _events.Clear();
        if (Status != StageStatus.Playing)
        {
            return _events;
        }
        TickCount++;
        if (Player.State == PlayerState.Exiting)
        {
            UpdatePlayer(input);
            return _events;
        }
        // The player moves first, so enemy contact, mechanisms and golden ladders all see the
        // player's position for this tick. CheckToolHits runs last, after enemies have moved.
        UpdatePlayer(input);
        if (Status != StageStatus.Playing)
        {
            return _events;
        }
        UpdateProjectiles();
        UpdateCoffinsOriginal();
        UpdateEnemies();
        CheckEnemyContact();
        UpdateMechanisms(input);
        UpdateGoldenLadders();
        CheckToolHits();
        if (_deathEnded)
        {
            Status = StageStatus.Dead;
        }
        return _events;
    }

    /// <summary>
    /// Bypasses Invincible through force, but does nothing while the player is already dying.
    /// </summary>
    public void Suicide() => Die(force: true);

    /// <summary>
    /// Accepts room numbers 1 to Rooms.Count and drops the call otherwise. It resets the player to
    /// standing without touching Holding, enemies or projectiles.
    /// </summary>
    public void PlacePlayer(int room, int x, int y)
    {
        if (room < 1 || room > Definition.Rooms.Count)
        {
            return;
        }
        CurrentRoom = room;
        Player.X = x;
        Player.Y = y;
        Player.State = PlayerState.Standing;
        Player.Pose = PlayerPoses.Stand(Player.Facing);
        Player.AnimPhase = 0;
        Player.AnimTimer = 1;
    }

    /// <summary>
    /// Removes every stone and opens the door without a DoorOpened event. It then places the player
    /// so that AtOpenDoor's offsets are dy = 18-16 = 2 and dx = 10-8 = 2, both inside its 0 to 3
    /// window, so the next standing update enters the door.
    /// </summary>
    public void DebugEnterDoor()
    {
        if (Status != StageStatus.Playing || Player.State != PlayerState.Standing)
        {
            return;
        }
        _soulStones.Clear();
        DoorOpen = true;
        StagePoint door = Definition.ExitDoor.Position;
        CurrentRoom = door.Room;
        Player.X = door.X + 8;
        Player.Y = door.Y + 18 - 2;
    }

    void CollectAt(Box body)
    {
        // Walks backwards because RemoveAt shifts later entries. Several stones can be taken in
        // one call, each worth 500 points.
        for (int i = _soulStones.Count - 1; i >= 0; i--)
        {
            StagePoint s = _soulStones[i];
            if (
                s.Room == CurrentRoom
                && body.Inset(2).Intersects(new Box(s.X, s.Y, 16, 16))
            )
            {
                _soulStones.RemoveAt(i);
                AddScore(500);
                Emit(GameEventKind.CollectedSoulStone, s.X, s.Y, sound: 26);
                // The DoorOpen check makes sure DoorOpened is raised only once, even when the last
                // two stones go on the same tick.
                if (_soulStones.Count == 0 && !DoorOpen)
                {
                    DoorOpen = true;
                    StagePoint d = Definition.ExitDoor.Position;
                    Emit(
                        GameEventKind.DoorOpened,
                        d.X,
                        d.Y,
                        sound: 11
                    );
                }
            }
        }

        // Items are picked up only with empty hands, and only the first overlapping item in list
        // order.
        if (Player.Holding != ItemKind.None)
        {
            return;
        }
        FloorItem? item = Items.FirstOrDefault(it =>
            it.Room == CurrentRoom && body.Inset(2).Intersects(it.Bounds)
        );
        if (item is not null)
        {
            Items.Remove(item);
            Player.Holding = item.Kind;
            Emit(GameEventKind.PickedItem, item.X, item.Y, item.Kind, sound: 25);
        }
    }

    public Box DoorBounds
    {
        get
        {
            DoorDefinition d = Definition.ExitDoor;
            return new Box(
                d.Position.X,
                d.Position.Y,
                d.WidthCells * 8,
                d.HeightCells * 8
            );
        }
    }

    /// <summary>
    /// The player must be standing in the door's room with the door open, with Y from 15 to 18
    /// pixels below the door's Y and X from 7 to 10 pixels right of its X. That is a 4 by 4 pixel
    /// window.
    /// </summary>
    bool AtOpenDoor()
    {
        if (
            !DoorOpen
            || CurrentRoom != Definition.ExitDoor.Position.Room
            || Player.State != PlayerState.Standing
        )
        {
            return false;
        }
        StagePoint d = Definition.ExitDoor.Position;
        int dy = d.Y + 18 - Player.Y;
        int dx = d.X + 10 - Player.X;
        return dy is >= 0 and < 4 && dx is >= 0 and < 4;
    }

    public int DoorFrame { get; private set; }
    public ExitPhase Exit { get; private set; }
    public int CurtainBands { get; private set; }
    public ExitClearStep ClearStep { get; private set; }
    public int DoorStuds => _soulStones.Count;

    /// <summary>
    /// DoorStepTicks is also the row interval of falling walls. The exit runs as 3 door frames of
    /// 30 ticks, 8 entering poses over 16-tick halves, then 12 curtain bands at 4 ticks each.
    /// </summary>
    const int DoorStepTicks = 30;
    const int DoorFrames = 3;
    const int EnterPoseTicks = 16;
    const int EnterPoses = 8;
    const int EnterRise = 2;
    const int CurtainStepTicks = 4;
    const int CurtainBandsTotal = 12;

    const int ClearTextTicks = 180;
    const int ClearTailTicks = 32;

    /// <summary>
    /// t is Player.StateTick before the increment, and each phase change resets StateTick so the
    /// next phase starts counting at 0.
    /// </summary>
    void StepExit(PlayerInput input)
    {
        if (Exit == ExitPhase.None || Status != StageStatus.Playing)
        {
            return;
        }
        Player p = Player;
        int t = p.StateTick++;
        switch (Exit)
        {
            case ExitPhase.DoorOpening:
                // The door shows frame 0 for t from 0 to 29, frame 1 from 30 to 59, and switches
                // to entering at t=89 with frame 2.
                DoorFrame = t / DoorStepTicks;
                if (t >= DoorStepTicks * DoorFrames - 1)
                {
                    DoorFrame = DoorFrames - 1;
                    Exit = ExitPhase.Entering;
                    p.StateTick = 0;
                }
                break;
            case ExitPhase.Entering:
                // Each 32-tick unit shows the odd pose for ticks 0 to 15 and the even pose for
                // ticks 16 to 30. Tick 31 already shows the next unit's even pose. So t=0 gives
                // pose 1, t=16 pose 0, t=31 pose 2 and t=32 pose 3, capped at 7.
                int unit = t / (EnterPoseTicks * 2);
                int inUnit = t % (EnterPoseTicks * 2);
                int cycle;
                if (inUnit <= EnterPoseTicks - 1)
                {
                    cycle = unit * 2 + 1;
                }
                else if (inUnit <= 30)
                {
                    cycle = unit * 2;
                }
                else
                {
                    cycle = (unit + 1) * 2;
                }
                p.Pose = Math.Min(7, cycle);
                // The player rises 2 pixels at t=15, 31, … 111, which is 7 rises and 14 pixels in
                // all. At t=127 the curtain starts.
                if (
                    t % EnterPoseTicks == EnterPoseTicks - 1
                    && t < 127
                )
                {
                    p.Y -= EnterRise;
                }
                if (t >= 127)
                {
                    Exit = ExitPhase.Curtain;
                    CurtainBands = 0;
                    p.StateTick = 0;
                }
                break;
            case ExitPhase.Curtain:
                // One band is added every fourth tick. After 12 bands, on the 48th curtain tick,
                // the clear screen begins and StageCleared is raised.
                if (t % CurtainStepTicks == CurtainStepTicks - 1)
                {
                    CurtainBands++;
                }
                if (CurtainBands >= CurtainBandsTotal)
                {
                    Exit = ExitPhase.ClearScreen;
                    ClearStep = ExitClearStep.Texts;
                    Emit(
                        GameEventKind.StageCleared,
                        p.X,
                        p.Y
                    );
                    p.StateTick = 0;
                }
                break;
            case ExitPhase.ClearScreen:
                StepClearScreen(input, t);
                break;
        }
    }

    /// <summary>
    /// Outside the contest campaign, the clear screen shows its texts for 180 ticks, then waits for
    /// an Action press, then runs a 32-tick tail before Status becomes Cleared. Each step resets
    /// StateTick, so t restarts at 0 for the next one.
    /// </summary>
    void StepClearScreen(PlayerInput input, int t)
    {
        if (CampaignId == "contest")
        {
            if (t >= ContestClearTicks - 1)
            {
                Status = StageStatus.Cleared;
                ClearStep = ExitClearStep.None;
            }
            return;
        }
        switch (ClearStep)
        {
            case ExitClearStep.Texts:
                if (t >= ClearTextTicks - 1)
                {
                    ClearStep = ExitClearStep.KeyWait;
                    Player.StateTick = 0;
                }
                break;
            case ExitClearStep.KeyWait:
                if (input.Action)
                {
                    ClearStep = ExitClearStep.Tail;
                    Player.StateTick = 0;
                }
                break;
            case ExitClearStep.Tail:
                if (t >= ClearTailTicks - 1)
                {
                    Status = StageStatus.Cleared;
                    ClearStep = ExitClearStep.None;
                }
                break;
        }
    }

    /// <summary>
    /// Starts the exit sequence. From now on Tick routes every update through StepExit.
    /// </summary>
    void Clear()
    {
        Player.State = PlayerState.Exiting;
        Player.StateTick = 0;
        Player.Pose = 0;
        DoorFrame = 0;
        Exit = ExitPhase.DoorOpening;
        CurtainBands = 0;
        ClearStep = ExitClearStep.None;
        Emit(
            GameEventKind.DoorEntered,
            Player.X,
            Player.Y,
            sound: 35
        );
    }

    /// <summary>
    /// Resetting Pose, AnimPhase and AnimTimer starts StepDeath's cycle from the beginning. The
    /// Dying check stops a second hit on a later tick from restarting it.
    /// </summary>
    void Die(bool force = false)
    {
        if ((Invincible && !force) || Player.State == PlayerState.Dying)
        {
            return;
        }
        Player.State = PlayerState.Dying;
        Player.StateTick = 0;
        Player.Pose = 0;
        Player.AnimPhase = 0;
        Player.AnimTimer = 3;
        Emit(
            GameEventKind.PlayerDied,
            Player.X,
            Player.Y,
            sound: 40
        );
    }

    void CheckRoomExit()
    {
        // Uses the player's centre, so the room changes when that point leaves the 256 by 192
        // area. At X=250 the centre is 258, dx is 1, and the player reappears at X=-6 in the
        // right-hand neighbour. Both axes can change at once.
        int fx = Player.X + 8;
        int fy = Player.Y + 8;
        int dx = fx < 0 ? -1 : fx >= 256 ? 1 : 0;
        int dy = fy < 0 ? -1 : fy >= 192 ? 1 : 0;
        if (dx == 0 && dy == 0)
        {
            return;
        }
        CurrentRoom = RoomGridNavigator.Neighbor(
            Definition.RoomGrid,
            CurrentRoom,
            dx,
            dy
        );
        Player.X -= dx * 256;
        Player.Y -= dy * 192;
        // Dangerous enemies right next to the entry point vanish silently, so arriving in a room
        // cannot cause an instant death.
        ClearDangerousEnemiesNearPlayer();
        Emit(GameEventKind.RoomChanged, Player.X, Player.Y);
    }

    /// <summary>
    /// The pair of cells being dug and its crumble stage, exposed for drawing. _digStage starts at
    /// -1 and becomes 0, 1 and 2 as the crumble shows, before the cells are removed.
    /// </summary>
    public DigCrumble? Crumble { get; private set; }
    const int CrumbleStepTicks = 8;
    const int CrumbleStages = 3;
    int _digTimer;
    int _digStage;

    /// <summary>
    /// Digging starts only when the held tool has a target and both cells of the target pair are
    /// Soft. Otherwise OnAction leaves the player standing.
    /// </summary>
    bool TryStartDig()
    {
        Player p = Player;
        DigCrumble? target = DigTarget(p.Holding);
        if (target is null || !PairDiggableOriginal(target.Value.X, target.Value.Y, target.Value.Floor))
        {
            return false;
        }
        Crumble = target;
        _digTimer = CrumbleStepTicks;
        _digStage = -1;
        return true;
    }

    /// <summary>
    /// Floor tools target the cell ahead of the one under the player's centre, on the row below the
    /// feet. With X=37, Y=40 facing right: x = (41 &amp; -8) + 8 = 48 and y = 56 &amp; -8 = 56.
    /// Wall tools target the column just beyond the body on the player's own row; with X=37 facing
    /// right, (55 &amp; -8) = 48.
    /// </summary>
    DigCrumble? DigTarget(ItemKind tool)
    {
        Player p = Player;
        bool right = p.Facing == Facing.Right;
        if (tool.DigsFloor())
        {
            return new DigCrumble(
                (p.X + 4 & -8) + (right ? 8 : -8), p.Y + 18 - 2 & -8, true,
                -1, right
            );
        }
        if (tool.DigsWall())
        {
            return new DigCrumble(p.X + (right ? 18 : -2) & -8, p.Y & -8, false, -1, right);
        }
        return null;
    }

    /// <summary>
    /// A floor target is a horizontal pair (x and x+8), and a wall target is a vertical pair (y and
    /// y+8). Both cells must be Soft.
    /// </summary>
    bool PairDiggableOriginal(int x, int y, bool floor)
    {
        if (Map.At(x, y) != TerrainKind.Soft)
        {
            return false;
        }
        return Map.At(floor ? x + 8 : x, floor ? y : y + 8)
            == TerrainKind.Soft;
    }

    /// <summary>
    /// Returns true when digging is over. Each crumble stage lasts 8 ticks, and the pair is removed
    /// on the fourth expiry, 32 ticks after the start.
    /// </summary>
    bool StepDig()
    {
        if (Crumble is not DigCrumble c)
        {
            return true;
        }
        if (--_digTimer > 0)
        {
            return false;
        }
        _digTimer = CrumbleStepTicks;
        if (++_digStage < CrumbleStages)
        {
            Crumble = c with { Stage = _digStage };
            return false;
        }
        Map.Dig(RoomMap.FloorDiv(c.X), RoomMap.FloorDiv(c.Y));
        Map.Dig(
            RoomMap.FloorDiv(c.Floor ? c.X + 8 : c.X),
            RoomMap.FloorDiv(c.Floor ? c.Y : c.Y + 8)
        );
        Emit(
            GameEventKind.Dug,
            c.X,
            c.Y,
            Player.Holding
        );
        // The pickaxe continues downward and the drill continues sideways, carrying the player 8
        // pixels along. Digging continues only while the next pair is also fully Soft. When it
        // stops, UpdatePlayer clears Holding, so the tool is used up.
        DigCrumble? next = NextDigTarget(c);
        if (
            next is not null && PairDiggableOriginal(next.Value.X, next.Value.Y, next.Value.Floor)
        )
        {
            if (Player.Holding == ItemKind.Drill)
            {
                Player.X += c.FacingRight ? 8 : -8;
            }
            Crumble = next;
            _digStage = -1;
            return false;
        }
        Crumble = null;
        return true;
    }

    DigCrumble? NextDigTarget(DigCrumble c) =>
        Player.Holding switch
        {
            ItemKind.Pickaxe => c with
            {
                Y = c.Y + 8,
                Stage = -1,
            },
            ItemKind.Drill => c with
            {
                X = c.X + (c.FacingRight ? 8 : -8),
                Stage = -1,
            },
            _ => null,
        };

    /// <summary>
    /// Iterates over a copy because vanishing enemies are removed during the loop. Contains skips
    /// any entry removed earlier in the same pass. Movable blocks fall only while they are in the
    /// player's room.
    /// </summary>
    void UpdateEnemies()
    {
        foreach (Enemy e in Enemies.ToList())
        {
            if (!Enemies.Contains(e))
            {
                continue;
            }
            e.Tick++;
            if (e.Kind == EnemyKind.MovableBlock)
            {
                if (e.Room == CurrentRoom)
                {
                    FallBlock(e);
                }
                continue;
            }
            UpdateOriginalEnemy(e);
        }
    }

    /// <summary>
    /// The block's own marks are removed first so that EnemyGrounded does not find it standing on
    /// itself. It falls at most 4 pixels per tick and is marked again at its new place.
    /// </summary>
    void FallBlock(Enemy e)
    {
        MarkBlock(e, false);
        for (int i = 0; i < 4 && !EnemyGrounded(e); i++)
        {
            e.Y++;
        }
        MarkBlock(e, true);
    }

    /// <summary>
    /// Probes x+3 and x+12 on the line below the block. Ladder tops count as support, and so does
    /// another block in the same room whose top is exactly at that line and which overlaps
    /// horizontally.
    /// </summary>
    bool EnemyGrounded(Enemy e)
    {
        int feet = e.Y + 16;
        return Map.IsSolid(e.X + 3, feet)
            || Map.IsSolid(e.X + 12, feet)
            || Map.IsLadderTop(e.X + 3, feet)
            || Map.IsLadderTop(e.X + 12, feet)
            || Enemies.Any(o =>
                o != e
                && o.Kind == EnemyKind.MovableBlock
                && o.Room == e.Room
                && feet == o.Y
                && e.X + 12 > o.X
                && e.X + 3 < o.X + 16
            );
    }

    /// <summary>
    /// Tests the column the block's leading edge would reach after moving dx. Outside the room it
    /// clamps to the edge column and checks only the middle row.
    /// </summary>
    bool EnemyBlocked(Enemy e, int dx)
    {
        int px = dx > 0 ? e.X + 16 - 1 + dx : e.X + dx;
        if (px < 0 || px >= 256)
        {
            return Map.IsSolid(Math.Clamp(px, 0, 255), e.Y + 8);
        }
        return Map.IsSolid(px, e.Y)
            || Map.IsSolid(px, e.Y + 8)
            || Map.IsSolid(px, e.Y + 16 - 1);
    }

    /// <summary>
    /// Only the first touching enemy kills. The touch window is Player.Y+8-e.Y from 0 to 15 and
    /// Player.X+10-e.X from 0 to 19. For an enemy at X=100, player X from 90 to 109 qualifies.
    /// </summary>
    void CheckEnemyContact()
    {
        if (
            Player.State is PlayerState.Dying or PlayerState.Exiting
        )
        {
            return;
        }
        foreach (Enemy e in Enemies)
        {
            if (e.Room != CurrentRoom || !e.Kind.IsHostile() || !IsDangerous(e))
            {
                continue;
            }
            int ey = Player.Y + 8 - e.Y;
            int ex = Player.X + 10 - e.X;
            if (ey is >= 0 and < 16 && ex is >= 0 and < 20)
            {
                Die();
                return;
            }
        }
    }

    static bool IsDangerous(Enemy e) => e.Dangerous;

    static bool IsShootable(Enemy e) => e.Shootable;

    /// <summary>
    /// Checks a square from -24 to 23 pixels around the player's top-left corner. Enemies there
    /// vanish without the vanish sound or event.
    /// </summary>
    void ClearDangerousEnemiesNearPlayer()
    {
        foreach (Enemy e in Enemies.ToList())
        {
            if (e.Kind.IsHostile() && IsDangerous(e) && e.Room == CurrentRoom)
            {
                int dy = e.Y - Player.Y;
                int dx = e.X - Player.X;
                if (dy is >= -24 and < 24 && dx is >= -24 and < 24)
                {
                    Vanish(e, withSound: false);
                }
            }
        }
    }

    /// <summary>
    /// Runs on the eighth throwing tick. The tool leaves the player's hands and becomes a
    /// projectile 16 pixels ahead, or at the player's own X when the player is near the room edge
    /// or facing a wall. Its Y is aligned down to a multiple of 8.
    /// </summary>
    void FinishThrow()
    {
        Player p = Player;
        ItemKind tool = p.Holding;
        p.Holding = ItemKind.None;
        p.State = PlayerState.Standing;
        p.Pose = PlayerPoses.Walk(p.Facing, 0);
        bool right = p.Facing == Facing.Right;
        int ox = p.X;
        if ((right ? p.X < 232 : p.X >= 16) && !WallAhead(p.X, p.Y, (int)p.Facing))
        {
            ox = p.X + (right ? 16 : -16);
        }
        Projectiles.Add(
            new Projectile
            {
                Kind = tool,
                X = ox,
                Y = p.Y & -8,
                Facing = p.Facing,
                Room = CurrentRoom,
            }
        );
    }

    void UpdateProjectiles()
    {
        // Tool animations advance on even ticks only. The loop runs backwards because landing or
        // catching a tool removes it from Projectiles.
        bool animTick = (TickCount & 1) == 0;
        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            StepToolFrame(Projectiles[i], animTick);
        }
    }

    void CheckToolHits()
    {
        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            HitEnemies(Projectiles[i]);
        }
    }

    /// <summary>
    /// A new projectile starts in Go (set outside this code), moves to Flying, then Waiting after a
    /// wall or hit, then Falling until it lands as a floor item.
    /// </summary>
    void StepToolFrame(Projectile pr, bool anim)
    {
        switch (pr.Phase)
        {
            case ProjectilePhase.Go:
                GoToolFrame(pr, anim);
                break;
            case ProjectilePhase.Flying:
                FlyToolFrame(pr, anim);
                break;
            case ProjectilePhase.Waiting:
                WaitToolFrame(pr, anim);
                break;
            default:
                FallToolFrame(pr, anim);
                break;
        }
    }

    /// <summary>
    /// ToolProbe may push a tool that spawns against a wall straight into Waiting. Otherwise it
    /// also flies on this same tick.
    /// </summary>
    void GoToolFrame(Projectile pr, bool anim)
    {
        if (pr.Kind == ItemKind.Boomerang)
        {
            pr.Anim = 3;
            pr.Step = 0;
            pr.Timer = Physics.BoomerangStepTicks[0];
        }
        else
        {
            pr.Anim = 0;
        }
        pr.Phase = ProjectilePhase.Flying;
        if (ToolProbe(pr))
        {
            FlyToolFrame(pr, anim);
        }
    }

    void FlyToolFrame(Projectile pr, bool anim)
    {
        if (anim)
        {
            AdvanceToolAnim(pr);
        }
        if (pr.Kind == ItemKind.Boomerang)
        {
            FlyBoomerang(pr);
        }
        else
        {
            FlyKnife(pr);
        }
    }

    /// <summary>
    /// Knives move 4 pixels per tick. After a hit (HitLocked) or a blocked step they are aligned
    /// and held.
    /// </summary>
    void FlyKnife(Projectile pr)
    {
        bool right = pr.Facing == Facing.Right;
        int step = right ? 4 : -4;
        if (pr.HitLocked || !MoveToolX(pr, step))
        {
            AlignAndHold(pr, right);
        }
    }

    /// <summary>
    /// Step indexes Physics.BoomerangStepSpeed and moves on when Timer runs out, staying at the
    /// last entry. The player can catch the boomerang only after a successful move.
    /// </summary>
    void FlyBoomerang(Projectile pr)
    {
        if (pr.HitLocked)
        {
            AlignAndHold(pr, pr.Facing == Facing.Right);
            return;
        }
        if (--pr.Timer <= 0)
        {
            pr.Step = Math.Min(pr.Step + 1, Physics.BoomerangStepSpeed.Length - 1);
            pr.Timer = Physics.BoomerangStepTicks[pr.Step];
        }
        int step = Physics.BoomerangStepSpeed[pr.Step];
        if (pr.Facing == Facing.Left)
        {
            step = -step;
        }
        if (!MoveToolX(pr, step))
        {
            AlignAndHold(pr, step >= 0);
            return;
        }
        TryCatchBoomerang(pr);
    }

    /// <summary>
    /// Holds the tool for 24 ticks, then drops it. If it is already resting on a floor it becomes a
    /// floor item at once.
    /// </summary>
    void WaitToolFrame(Projectile pr, bool anim)
    {
        if (anim)
        {
            AdvanceToolAnim(pr);
        }
        if (--pr.Timer > 0)
        {
            return;
        }
        if (pr.Kind == ItemKind.Boomerang)
        {
            pr.Anim = 3;
        }
        pr.Step = 0;
        pr.Timer = 4;
        pr.Facing = Facing.Left;
        pr.Phase = ProjectilePhase.Falling;
        if (ToolRestsOnFloor(pr))
        {
            LandTool(pr);
        }
    }

    /// <summary>
    /// Falls Step+1 pixels per tick, with Step growing as Physics.ToolFallTicks timers expire. At Y
    /// 184 (0xB8) the tool moves to the room below at Y=8.
    /// </summary>
    void FallToolFrame(Projectile pr, bool anim)
    {
        if (anim)
        {
            AdvanceToolAnim(pr);
        }
        if (--pr.Timer <= 0)
        {
            pr.Step = Math.Min(pr.Step + 1, Physics.ToolFallTicks.Length - 1);
            pr.Timer = Physics.ToolFallTicks[pr.Step];
        }
        pr.Y += pr.Step + 1;
        bool crossed = pr.Y >= 0xB8;
        if (crossed)
        {
            pr.Room = RoomGridNavigator.Neighbor(
                Definition.RoomGrid,
                pr.Room,
                0,
                1
            );
            pr.Y = 8;
        }
        // In the player's room a single probe under the tool's centre is enough. After crossing
        // rooms, or in another room, ToolRestsOnFloor uses three probes against the tool's own
        // room map.
        if (
            crossed || pr.Room != CurrentRoom
                ? ToolRestsOnFloor(pr)
                : Map.IsSolid(pr.X + 8, Math.Min(pr.Y + 16, 0xB8))
        )
        {
            LandTool(pr);
        }
    }

    bool ToolRestsOnFloor(Projectile pr)
    {
        int y = Math.Min(pr.Y + 16, 0xB8);
        RoomMap map = Room(pr.Room);
        return map.IsSolid(pr.X + 2, y)
            || map.IsSolid(pr.X + 8, y)
            || map.IsSolid(pr.X + 14, y);
    }

    /// <summary>
    /// Y is aligned down to a multiple of 8, and the tool becomes a pick-up in its current room.
    /// Only knives in the player's room raise ProjectileStopped.
    /// </summary>
    void LandTool(Projectile pr)
    {
        pr.Y &= -8;
        Items.Add(
            new FloorItem
            {
                Kind = pr.Kind,
                Room = pr.Room,
                X = pr.X,
                Y = pr.Y,
            }
        );
        Projectiles.Remove(pr);
        if (pr.Kind == ItemKind.Knife && pr.Room == CurrentRoom)
        {
            Emit(
                GameEventKind.ProjectileStopped,
                pr.X,
                pr.Y,
                pr.Kind,
                sound: 54
            );
        }
    }

    bool MoveToolX(Projectile pr, int dx)
    {
        // Wraps X into the neighbouring room: X=254 moving +4 becomes 2 in the room to the right,
        // and X=-2 becomes 254 in the room to the left.
        pr.X += dx;
        if (pr.X < 0 || pr.X > 255)
        {
            pr.X &= 255;
            pr.Room = RoomGridNavigator.Neighbor(
                Definition.RoomGrid,
                pr.Room,
                dx >= 0 ? 1 : -1,
                0
            );
        }
        return ToolStepFree(pr, dx >= 0);
    }

    bool ToolStepFree(Projectile pr, bool right)
    {
        // Probes the column just past the leading edge, clamped to 0 to 248, at rows Y, Y+6 and
        // Y+12 of the tool's own room.
        int px = right ? Math.Min(pr.X + 16, 248) : Math.Max(pr.X - 1, 0);
        RoomMap map = Room(pr.Room);
        for (int l = 0; l <= 12; l += 6)
        {
            if (map.IsSolid(px, pr.Y + l))
            {
                return false;
            }
        }
        return true;
    }

    bool ToolProbe(Projectile pr)
    {
        bool right = pr.Facing == Facing.Right;
        // Checks the tool's centre column (X+8, capped at 232 from 238 on) and then the column 8
        // pixels ahead. Thrown right from X=100, these are columns 108 and 116.
        int p0x = pr.X + 8;
        if (p0x >= 238)
        {
            p0x = 232;
        }
        if (Map.IsSolid(p0x, pr.Y) || Map.IsSolid(p0x, pr.Y + 8))
        {
            AlignSpawningTool(pr, right, 16);
            return false;
        }
        int p1x = right ? p0x + 8 : p0x - 8;
        if (Map.IsSolid(p1x, pr.Y) || Map.IsSolid(p1x, pr.Y + 9))
        {
            AlignSpawningTool(pr, right, 8);
            return false;
        }
        return true;
    }

    static void AlignSpawningTool(Projectile pr, bool right, int step)
    {
        // A hit in the centre column (step 16) pulls a rightward tool back 8 pixels before
        // aligning. A hit ahead (step 8) aligns in place. Leftward tools are pushed forward by the
        // step instead. Right from X=100 with step 16: (92 & -8) = 88.
        pr.X = Math.Max(0, (pr.X + (right ? 8 - step : step)) & -8);
        pr.Timer = 24;
        pr.Phase = ProjectilePhase.Waiting;
    }

    static void AlignAndHold(Projectile pr, bool right)
    {
        // Aligns to an 8-pixel cell, rounding a leftward tool to the nearest cell with +4 (X=101
        // gives 104), and keeps the result within 0 to 240.
        pr.X = Math.Clamp((pr.X + (right ? 0 : 4)) & -8, 0, 240);
        pr.Timer = 24;
        pr.Phase = ProjectilePhase.Waiting;
    }

    /// <summary>
    /// The player catches the boomerang with empty hands, in the same room, within 12 pixels on
    /// both axes.
    /// </summary>
    void TryCatchBoomerang(Projectile pr)
    {
        if (pr.Room != CurrentRoom)
        {
            return;
        }
        if (Player.Holding != ItemKind.None)
        {
            return;
        }
        if (
            Math.Abs(Player.Y - pr.Y) >= 13 || Math.Abs(Player.X - pr.X) >= 13
        )
        {
            return;
        }
        Player.Holding = ItemKind.Boomerang;
        Projectiles.Remove(pr);
        PlaySound(53, 0);
    }

    void AdvanceToolAnim(Projectile pr)
    {
        // Boomerang frames cycle 3, 4, 5 and knife frames 0, 1, 2. A sound plays each time the
        // cycle wraps, but only for tools in the player's room.
        bool current = pr.Room == CurrentRoom;
        if (pr.Kind == ItemKind.Boomerang)
        {
            pr.Anim = pr.Anim < 5 ? pr.Anim + 1 : 3;
            if (pr.Anim == 3 & current)
            {
                PlaySound(27, 0);
            }
        }
        else
        {
            pr.Anim = pr.Anim < 2 ? pr.Anim + 1 : 0;
            if (pr.Anim == 0 & current)
            {
                PlaySound(28, 0);
            }
        }
    }

    /// <summary>
    /// One projectile can hit several enemies in the same call, each worth 100 points. The hit
    /// window is pr.Y+12-e.Y from 0 to 23 and an X distance under 12. Rocks become blocks instead
    /// of vanishing. HitLocked makes the next flying step stop the tool. No phase is checked, so
    /// held and falling tools can also hit.
    /// </summary>
    void HitEnemies(Projectile pr)
    {
        foreach (Enemy e in Enemies.ToList())
        {
            if (e.Room != pr.Room || !e.Kind.IsHostile() || !IsShootable(e))
            {
                continue;
            }
            int d = pr.Y + 12 - e.Y;
            if (d is >= 0 and < 24 && Math.Abs(e.X - pr.X) < 12)
            {
                if (e.Kind == EnemyKind.Rock)
                {
                    RockHit(e);
                }
                else
                {
                    Vanish(e, withSound: false);
                }
                AddScore(100);
                Emit(
                    GameEventKind.EnemyKilled,
                    e.X,
                    e.Y,
                    sound: 38
                );
                pr.HitLocked = true;
            }
        }
    }

    /// <summary>
    /// The first pass creates state for every falling wall in the stage and advances the triggered
    /// ones. Every 30 ticks one Soft cell is stamped in the wall's column, growing downward, with
    /// one more countdown after the last row before it is Finished.
    /// </summary>
    void UpdateFallingWalls()
    {
        foreach (
            MechanismDefinition wall in Definition
                .Mechanisms.Where(m => m.Kind == MechanismKind.FallingWall)
                .ToList()
        )
        {
            if (!_fallingWalls.TryGetValue(wall, out FallingWallData? state))
            {
                _fallingWalls[wall] = state = new FallingWallData
                {
                    Room = wall.Position.Room,
                    X = wall.Position.X,
                    Y = wall.Position.Y,
                };
            }
            if (!state.Triggered || state.Finished)
            {
                continue;
            }
            if (--state.Countdown == 0)
            {
                state.Countdown = DoorStepTicks;
                if (state.Rows >= wall.HeightCells)
                {
                    state.Finished = true;
                }
                else
                {
                    Room(state.Room).StampTerrain(
                        state.X / 8,
                        state.Y / 8 + state.Rows,
                        TerrainKind.Soft
                    );
                    state.Rows++;
                    PlaySound(49, state.Room);
                }
            }
        }

        // Triggers at most one wall per tick (the return). It needs the player's centre to lie
        // within the wall's 8-pixel column and the player's Y to lie inside its height. Both tests
        // use & 255, so positions to the left or above wrap to large values and fail.
        foreach (
            KeyValuePair<MechanismDefinition, FallingWallData> pair in _fallingWalls
        )
        {
            MechanismDefinition wall = pair.Key;
            FallingWallData state = pair.Value;
            if (
                !state.Triggered
                && state.Room == CurrentRoom
                && (Player.X + 8 - state.X & 255) < 8
                && (Player.Y - state.Y & 255) < wall.HeightCells * 8
            )
            {
                state.Triggered = true;
                state.Countdown = DoorStepTicks;
                return;
            }
        }
    }

    /// <summary>
    /// Builds a new array on every access, holding the ladders that still have uses left.
    /// </summary>
    public IReadOnlyList<LadderDefinition> ActiveGoldenLadders =>
        Definition.GoldenLadders.Where(l => _goldenLadders[l].Remaining > 0).ToArray();

    public int GoldenLadderUsesRemaining(LadderDefinition ladder) =>
        _goldenLadders[ladder].Remaining;

    /// <summary>
    /// _goldenPulse is set when the player stops climbing or lands, earlier in the same tick.
    /// Climbing inside a ladder's area arms it. A later pulse inside the area uses up one use. The
    /// pulse is consumed by the first ladder that sees it and cleared at the end either way.
    /// </summary>
    void UpdateGoldenLadders()
    {
        foreach (LadderDefinition ladder in Definition.GoldenLadders)
        {
            GoldenLadderState state = _goldenLadders[ladder];
            if (state.Remaining == 0 || ladder.Room != CurrentRoom)
            {
                continue;
            }
            int lx = ladder.Column * 8;
            int ly = ladder.Row * 8;
            // The byte casts make a position left of or above the area wrap to 240 or more and
            // fail. For a ladder at column 10, row 5, length 4: X 80 to 95 and Y 20 to 75.
            if (
                (byte)(Player.X - lx) < 16
                && (byte)(Player.Y - (ly - 20))
                    < ladder.Length * 8 + 24
            )
            {
                if (!_goldenPulse)
                {
                    if (Player.State == PlayerState.Climbing)
                    {
                        state.Armed = true;
                    }
                    continue;
                }
                _goldenPulse = false;
                if (state.Armed)
                {
                    state.Armed = false;
                    // On the last use the ladder's top row becomes Soft and its other rows Empty
                    // across both columns. The player's Y is rounded to the nearest multiple of 8
                    // ((Y+3) & -8).
                    if (--state.Remaining == 0)
                    {
                        RoomMap map = Room(ladder.Room);
                        for (int dy = 0; dy < ladder.Length; dy++)
                        {
                            for (int dx = 0; dx < 2; dx++)
                            {
                                map.StampTerrain(
                                    ladder.Column + dx,
                                    ladder.Row + dy,
                                    dy == 0 ? TerrainKind.Soft
                                        : TerrainKind.Empty
                                );
                            }
                        }
                        Player.Y = (Player.Y + 3) & -8;
                        PlaySound(64, 0);
                    }
                }
            }
        }
        _goldenPulse = false;
    }

    bool _goldenPulse;

    /// <summary>
    /// The speeds are 8.8 fixed-point pixels per tick, added to X&lt;&lt;8 or Y&lt;&lt;8 in
    /// Integrate. 640 is 2.5 px, 384 is 1.5, 256 is 1, 240 is just under 1, 512 is 2 and 1280 is 5.
    /// EmergeStepTicks and PauseTicks are tick counts.
    /// </summary>
    const int LadderSpeed = 640;

    const int GuardHopSpeed = 240;
    const int GuardHopTicks = 17;
    const int GuardGroundWait = 8;
    const int GuardLadderSpeed = 256;
    const int GuardMaxReversals = 16;
    const int CoffinFirstCount = 20;
    const int CoffinNextCount = 48;
    const int EmergeStepTicks = 32;
    const int PauseTicks = 16;
    const int MaxWallBumps = 16;

    const int MummyWalkSpeed = 384;

    const int EnemyFallSpeedFixed = 1280;

    const int StepEveryTicks = 4;
    const int LadderUpProbe = 10;

    const int RockBlinkTicks = 60;
    const int RockBlockTicks = 180;
    const int RockRollSpeed = 512;
    const int RockMaxCycles = 3;
    /// <summary>
    /// Each entry shows for 8 ticks, so RockAppear lasts 48 ticks.
    /// </summary>
    static readonly int[] RockAppearFrames =
        [24, 25, 24, 25, 24, 25];
    /// <summary>
    /// One offset per tick in RockBounceStep. The three groups (10, 5 and 3 entries) each add up to
    /// 0, so the rock lands back at its resting Y after 18 ticks.
    /// </summary>
    static readonly int[] RockBounce =
        [-3, -2, -1, -1, 0, 0, 1, 1, 2, 3, -2, -1, 0, 1, 2, -1, 0, 1];

    /// <summary>
    /// Dir holds 0 for up, 1 for down, 2 for left and 3 for right, which is why "| 2" selects a
    /// horizontal direction. After the pause, a gold mummy first tries to walk toward the player,
    /// then away, and vanishes if both are blocked.
    /// </summary>
    void GoldPause(Enemy e)
    {
        if (NothingBelow(e))
        {
            StartEnemyFall(e);
            return;
        }
        e.Frame = 0;
        if (--e.Timer > 0)
        {
            return;
        }
        e.Dir = DirectionToPlayer(e.Room, e.X) | 2;
        e.SpeedX = MummyWalkSpeed;
        if (CanMove(e))
        {
            StartWalking(e);
            return;
        }
        e.Dir ^= 1;
        if (CanMove(e))
        {
            StartWalking(e);
            return;
        }
        Vanish(e, withSound: true);
    }

    /// <summary>
    /// The walk frame toggles every 4 ticks through bit 2 of TickCount. Sixteen wall bumps make the
    /// mummy vanish; each bump below that pauses it.
    /// </summary>
    void GoldWalk(Enemy e)
    {
        e.Moving = true;
        e.Frame =
            (e.Dir == 3 ? 3 : 1) + ((TickCount & StepEveryTicks) != 0 ? 1 : 0);
        if (NothingBelow(e))
        {
            SnapEnemy(e);
            StartEnemyFall(e);
            return;
        }
        int dx;
        if (!CanMove(e))
        {
            SnapEnemy(e);
            if (++e.Bumps >= MaxWallBumps)
            {
                Vanish(e, withSound: true);
                return;
            }
            PauseEnemy(e);
            return;
        }
        // When the player is above (1), it needs a ladder pair at its own row and climbs up (Dir
        // 0). When the player is below (2), it needs a ladder pair at its feet row and climbs
        // down. At the same level, or with no ladder, it just keeps walking.
        switch (PlayerHeight(e))
        {
            case 1:
                if (!LadderPair(e, e.X, e.Y))
                {
                    return;
                }
                dx = 0;
                break;
            case 2:
                if (!LadderPair(e, e.X, e.Y + 16))
                {
                    return;
                }
                dx = 1;
                break;
            default:
                return;
        }
        e.Dir = dx;
        e.SpeedY = LadderSpeed;
        e.SpeedX = 0;
        e.X &= -8;
        e.Phase = 4;
        e.State = EnemyState.Climbing;
    }

    /// <summary>
    /// Climbing stops at the ladder's end and turns into a pause with the fraction and bump count
    /// reset. A blocked step flips the climb direction.
    /// </summary>
    void GoldClimb(Enemy e)
    {
        e.Moving = true;
        e.Frame = 5 + ((TickCount & StepEveryTicks) != 0 ? 1 : 0);
        if (ClimbEnds(e))
        {
            SnapEnemy(e);
            e.YFraction = 0;
            e.Bumps = 0;
            PauseEnemy(e);
            return;
        }
        if (!CanMove(e))
        {
            e.Dir ^= 1;
        }
    }

    /// <summary>
    /// Moving down into something solid ends the climb. Otherwise the four cells around the next
    /// position, at the feet row rounded up, are checked, and the climb ends once none of them is
    /// ladder. A step that would leave the room never ends it.
    /// </summary>
    bool ClimbEnds(Enemy e)
    {
        if (e.Dir == 1 && !CanMove(e))
        {
            return true;
        }
        (int X, int Y, bool ended) next = NextPosition(e);
        int px = next.X;
        int py = next.Y;
        if (next.ended)
        {
            return false;
        }
        int feet = (py + 7) & -8;
        return EnemyTile(e, px, feet) != 1
            && EnemyTile(e, px, feet + 8) != 1
            && EnemyTile(e, px + 8, feet + 8) != 1
            && EnemyTile(e, px + 8, feet) != 1;
    }

    bool LadderPair(Enemy e, int x, int y) =>
        EnemyTile(e, x, y) == 1 && EnemyTile(e, x + 8, y) == 1;

    /// <summary>
    /// Returns 0 for the same height, 1 when the player is above and 2 when the player is below.
    /// Rooms in different grid rows decide by row. In the same row, the pixel gap must be at least
    /// 16: dy=-20 gives -4 &lt; 0, so 1; dy=10 gives 0.
    /// </summary>
    int PlayerHeight(Enemy e)
    {
        int oh = RoomRow(e.Room);
        int ph = RoomRow(CurrentRoom);
        if (oh != ph)
        {
            return ph > oh ? 2 : 1;
        }
        int dy = Player.Y - e.Y;
        if (dy >= 0)
        {
            return dy >= 16 ? 2 : 0;
        }
        return dy + 16 < 0 ? 1 : 0;
    }

    /// <summary>
    /// Linear search of the room grid, with 0 returned for a room that is not in it.
    /// </summary>
    int RoomRow(int room)
    {
        int[,] grid = Definition.RoomGrid;
        for (int row = 0; row < grid.GetLength(0); row++)
        {
            for (int col = 0; col < grid.GetLength(1); col++)
            {
                if (grid[row, col] == room)
                {
                    return row;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// 0xFF in HopX and LastLadder marks "none yet". Hops starts at 128, so the "fewer than two
    /// hops" tests in GuardGround and GuardTowardLadder fail until the first ladder resets Hops to
    /// 0.
    /// </summary>
    static void InitGuard(Enemy e, int towardPlayer)
    {
        e.Dir = towardPlayer | 2;
        e.Frame = 24;
        e.HopX = 0xFF;
        e.LastLadder = 0xFF;
        e.Hops = 128;
        e.Reversals = 0;
        e.Timer = 0;
        e.Flags = 0;
    }

    void UpdateGuard(Enemy e)
    {
        switch (e.Phase)
        {
            case 0:
                GuardAppear(e);
                break;
            case 1:
                GuardGround(e);
                break;
            case 2:
                GuardHop(e);
                break;
            case 3:
                GuardClimb(e);
                break;
            case 4:
                GuardFall(e);
                break;
        }
    }

    void GuardAppear(Enemy e)
    {
        // The guard appears over 64 ticks, then waits 8 ticks (half of PauseTicks) on the ground.
        int step = ++e.Timer >> 3;
        if (step < GuardAppearFrames.Length)
        {
            int f = GuardAppearFrames[step];
            e.Frame = f == 7 ? 7 + (e.Dir & 1) : f;
            if (f == 7)
            {
                e.Yellow = true;
            }
            return;
        }
        e.Timer = PauseTicks / 2;
        e.Flags = 3;
        e.Phase = 1;
        e.State = EnemyState.Pausing;
    }

    /// <summary>
    /// A guard with no ground under it falls. After its wait, it hops again if it has hopped fewer
    /// than two times and is still within 12 pixels of the last hop's start ((byte)(HopX-X+12) &lt;
    /// 25). Otherwise it heads for the player's level.
    /// </summary>
    void GuardGround(Enemy e)
    {
        if (!GuardGroundAt(e, 0))
        {
            GuardStartFall(e);
            return;
        }
        e.Frame = 9 + ((e.Dir & 1) * 2);
        if (--e.Timer > 0)
        {
            return;
        }
        if (
            e.Hops < 2
            && (byte)(e.HopX - e.X + 12) < 25
        )
        {
            GuardStartHop(e);
            return;
        }
        int height = PlayerHeight(e);
        switch (height)
        {
            case 1:
                GuardTowardLadder(e, up: true);
                break;
            case 2:
                GuardTowardLadder(e, up: false);
                break;
            // At the player's level it hops until two reversals have happened. After that an odd
            // count looks for a ladder at its feet and climbs down (Dir 1), and an even count
            // looks at its body row and climbs up.
            default:
                if (e.Reversals < 2)
                {
                    GuardStartHop(e);
                    break;
                }
                bool up = (e.Reversals & 1) != 0;
                if (!LadderAligned(e, e.Y + (up ? 16 : 0)))
                {
                    GuardEnterLadder(e, up ? 1 : 0);
                    break;
                }
                GuardTowardLadder(e, up);
                break;
        }
    }

    void GuardTowardLadder(Enemy e, bool up)
    {
        // It keeps hopping if it has not just used a ladder in this direction and has hopped fewer
        // than two times, or if no ladder pair is found at the probed row.
        if (!(up ? e.LastLadder == 0 : e.LastLadder == 1) && e.Hops < 2)
        {
            GuardStartHop(e);
            return;
        }
        if (LadderAligned(e, e.Y + (up ? 0 : 16)))
        {
            GuardStartHop(e);
            return;
        }
        GuardEnterLadder(e, up ? 0 : 1);
    }

    static void GuardEnterLadder(Enemy e, int dir)
    {
        e.Dir = dir;
        e.LastLadder = dir;
        e.Hops = 0;
        e.Moving = true;
        e.Reversals = 0;
        e.SpeedX = 0;
        e.SpeedY = GuardLadderSpeed;
        e.Phase = 3;
        e.State = EnemyState.Climbing;
    }

    /// <summary>
    /// Returns true when no usable ladder pair is at row y. Otherwise it snaps X onto the pair and
    /// returns false. With X=43, a non-ladder cell at 43 and a ladder at 51, X becomes 48. An X
    /// already on a cell boundary, or one pixel before one, with only one ladder column, counts as
    /// no ladder.
    /// </summary>
    bool LadderAligned(Enemy e, int y)
    {
        int f = (EnemyTile(e, e.X, y) == 1 ? 0 : 1)
            | (EnemyTile(e, e.X + 8, y) == 1 ? 0 : 2);
        int dx;
        switch (f)
        {
            case 0:
                dx = 0;
                break;
            case 3:
                return true;
            case 1:
                if ((e.X & 7) < 1)
                {
                    return true;
                }
                dx = 8;
                break;
            default:
                if ((e.X & 7) >= 7)
                {
                    return true;
                }
                dx = -8;
                break;
        }
        e.X = (e.X + dx) & -8;
        return false;
    }

    void GuardStartHop(Enemy e)
    {
        e.Dir |= 2;
        // On the first hop after a ladder or spawn, a player within 2 pixels left or 1 pixel right
        // picks a direction from bit 7 of TickCount; otherwise the guard hops toward the player.
        // Hopping again from the same X reverses.
        if (e.HopX == 0xFF)
        {
            int dx = Player.X - e.X + 2;
            e.Dir = dx >= 0 && dx < 4
                ? (TickCount & 128) != 0 ? 3 : 2
                : DirectionToPlayer(e.Room, e.X) | 2;
        }
        else if (e.HopX == e.X)
        {
            e.Dir = (e.Dir ^ 1) | 2;
        }
        // With no room to hop, it reverses. It vanishes if the other side is blocked too, or after
        // 16 reversals.
        if (!HopSpace(e))
        {
            e.Dir = (e.Dir ^ 1) | 2;
            if (!HopSpace(e) || e.Reversals >= GuardMaxReversals)
            {
                Vanish(e, withSound: true);
                return;
            }
            e.Reversals++;
        }
        e.SpeedX = GuardHopSpeed;
        e.Moving = false;
        e.Timer = GuardHopTicks;
        e.HopX = e.X;
        e.SavedDir = e.Dir;
        e.Hops++;
        PlaySound(31, e.Room);
        e.Phase = 2;
        e.State = EnemyState.Airborne;
    }

    /// <summary>
    /// Near the top of the room (Y &lt; 8) it always hops low. A wall at both the upper and the
    /// body row blocks the hop. Any Soft or Wall cell in the three columns ahead on the row above
    /// makes it a low hop.
    /// </summary>
    bool HopSpace(Enemy e)
    {
        if (e.Y < 8)
        {
            e.HopLow = true;
            return true;
        }
        if (SideSolid(e, e.Y - 8) && SideSolid(e, e.Y))
        {
            return false;
        }
        int px = (e.Dir & 1) != 0 ? Math.Min(e.X + 8, 255) : Math.Max(e.X - 8, 0);
        e.HopLow = false;
        for (int i = 0; i < 3; i++)
        {
            if (EnemyTile(e, px + 8 * i, e.Y - 8) >= 2)
            {
                e.HopLow = true;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Probes column X+17 (at most 248) to the right or X-1 to the left.
    /// </summary>
    bool SideSolid(Enemy e, int y)
    {
        int px = (e.Dir & 1) != 0 ? Math.Min(e.X + GuardHopTicks, 248) : Math.Max(e.X - 1, 0);
        return EnemyTile(e, px, y) >= 2;
    }

    /// <summary>
    /// Timer runs from 17 down to 0, one arc entry per tick. Landing is checked only in the falling
    /// half (Timer below 8) and always with the HopHigh offset, even on low hops. A blocked step
    /// stops horizontal speed but keeps the arc.
    /// </summary>
    void GuardHop(Enemy e)
    {
        e.Moving = true;
        e.Frame = 10 + ((e.Dir & 1) * 2);
        if (e.Timer == 0)
        {
            GuardEndHop(e);
            return;
        }
        e.Timer--;
        e.SpeedX = GuardHopSpeed;
        if (HopBlocked(e))
        {
            e.SpeedX = 0;
        }
        if (e.Timer < 8 && GuardGroundAt(e, HopHigh[e.Timer]))
        {
            GuardLand(e);
            return;
        }
        int arc = (e.HopLow ? HopLowTable : HopHigh)[e.Timer];
        e.Y += arc;
    }

    /// <summary>
    /// Checks the leading column at the next X, at the row reached by this tick's high-arc offset
    /// plus 15.
    /// </summary>
    bool HopBlocked(Enemy e)
    {
        (int X, int Y, bool ended) next = NextPosition(e);
        int tx = next.X;
        if (next.ended)
        {
            return false;
        }
        int ty = e.Y + HopHigh[e.Timer] + 15;
        if ((e.Dir & 1) != 0)
        {
            if (tx + 16 > 255)
            {
                return false;
            }
            tx += 16;
        }
        return EnemyTile(e, tx, ty) >= 2;
    }

    void GuardEndHop(Enemy e)
    {
        e.Timer = 0;
        e.Moving = true;
        if (GuardGroundAt(e, HopHigh[0]))
        {
            GuardLand(e);
            return;
        }
        GuardStartFall(e);
    }

    void GuardStartFall(Enemy e)
    {
        e.Timer = 0;
        e.Moving = true;
        e.SpeedY = EnemyFallSpeedFixed;
        e.SpeedX = 0;
        e.Dir = 1;
        e.Phase = 4;
        e.State = EnemyState.Falling;
        PlaySound(44, e.Room);
    }

    /// <summary>
    /// Rounds Y up to a multiple of 8 and waits 8 ticks before the next decision.
    /// </summary>
    void GuardLand(Enemy e)
    {
        e.SpeedX = 0;
        e.Moving = false;
        e.Timer = GuardGroundWait;
        e.Y = (e.Y + 7) & -8;
        e.Phase = 1;
        e.State = EnemyState.Pausing;
        PlaySound(CoffinFirstCount, e.Room);
    }

    /// <summary>
    /// The end of a climb resets HopX to "none", so the next hop picks its direction toward the
    /// player again.
    /// </summary>
    void GuardClimb(Enemy e)
    {
        e.Moving = true;
        e.Frame = 13 + ((TickCount & 4) != 0 ? 1 : 0);
        if (ClimbEnds(e))
        {
            SnapEnemy(e);
            e.SpeedX = 0;
            e.SpeedY = 0;
            e.Moving = false;
            e.Timer = GuardGroundWait;
            e.HopX = 0xFF;
            e.Phase = 1;
            e.State = EnemyState.Pausing;
            return;
        }
        if (!CanMove(e))
        {
            e.Dir ^= 1;
        }
    }

    /// <summary>
    /// Integrate moves the guard down 5 pixels per tick while Moving. It lands as soon as ground is
    /// found 5 pixels below (HopHigh[0]), taking back the direction it had before falling.
    /// </summary>
    void GuardFall(Enemy e)
    {
        if (!GuardGroundAt(e, HopHigh[0]))
        {
            return;
        }
        e.SpeedY = 0;
        e.Dir = e.SavedDir;
        GuardLand(e);
    }

    /// <summary>
    /// The feet line is clamped to 184 so probes stay inside the room. Either probe column is
    /// enough.
    /// </summary>
    bool GuardGroundAt(Enemy e, int dy)
    {
        int feet = Math.Min(e.Y + dy + 16, 184);
        return GroundProbe(e, e.X + 4, feet)
            || GroundProbe(e, e.X + 12, feet);
    }

    /// <summary>
    /// A ladder cell counts as ground only at the ladder's top, where the cell above is not ladder.
    /// </summary>
    bool GroundProbe(Enemy e, int x, int y)
    {
        int t = EnemyTile(e, x, y);
        if (t == 0)
        {
            return false;
        }
        return t != 1 || EnemyTile(e, x, y - 8) != 1;
    }

    /// <summary>
    /// Runs on every fourth tick. When an armed coffin's count reaches zero it spawns one enemy and
    /// disarms. The next count is 48 steps, which is 192 ticks, starting once StepVanish re-arms
    /// it. Coffins in every room are counted.
    /// </summary>
    void UpdateCoffinsOriginal()
    {
        if (TickCount % 4 != 0)
        {
            return;
        }
        for (int i = 0; i < Coffins.Count; i++)
        {
            Coffin c = Coffins[i];
            if (!c.Armed)
            {
                continue;
            }
            if (--c.Cooldown <= 0)
            {
                c.Armed = false;
                c.Cooldown = CoffinNextCount;
                SpawnFromCoffin(i);
            }
        }
    }

    /// <summary>
    /// Dir is 2 for left or 3 for right. Plain mummies start facing away from the player, and
    /// MummyPause flips Dir before its first try, so that try heads toward the player. Guards and
    /// rocks take their own start values, and the coffin event and sound are raised only in the
    /// player's room.
    /// </summary>
    void SpawnFromCoffin(int index)
    {
        Coffin c = Coffins[index];
        int dir = DirectionToPlayer(c.Position.Room, c.Position.X);
        var e = new Enemy
        {
            Kind = c.Kind,
            Room = c.Position.Room,
            X = c.Position.X,
            Y = c.Position.Y,
            CoffinIndex = index,
            State = EnemyState.Emerging,
            Phase = 0,
            Timer = EmergeStepTicks,
            Frame = -1,
            Dir = (c.Kind == EnemyKind.Mummy ? dir ^ 1 : dir) + 2,
        };
        e.Facing = e.Dir == 3 ? Facing.Right : Facing.Left;
        if (c.Kind == EnemyKind.Guard)
        {
            InitGuard(e, dir);
        }
        else if (c.Kind == EnemyKind.Rock)
        {
            e.Timer = 0;
            e.Flags = 0;
            e.Frame = 24;
        }
        else
        {
            c.Look = CoffinLook.Ajar;
        }
        c.Open = true;
        Enemies.Add(e);
        if (c.Position.Room == CurrentRoom)
        {
            Emit(
                GameEventKind.CoffinOpened,
                c.Position.X,
                c.Position.Y,
                sound: c.Kind is EnemyKind.Guard or EnemyKind.Rock
                    ? 29
                    : 30
            );
        }
    }

    /// <summary>
    /// Returns 1 when the player is to the right, by grid column first and then by X within the
    /// same column, and 0 otherwise.
    /// </summary>
    int DirectionToPlayer(int room, int x)
    {
        int col = RoomColumn(room);
        int playerCol = RoomColumn(CurrentRoom);
        if (col != playerCol)
        {
            return playerCol >= col ? 1 : 0;
        }
        return Player.X >= x ? 1 : 0;
    }

    int RoomColumn(int room)
    {
        int[,] grid = Definition.RoomGrid;
        for (int row = 0; row < grid.GetLength(0); row++)
        {
            for (int col = 0; col < grid.GetLength(1); col++)
            {
                if (grid[row, col] == room)
                {
                    return col;
                }
            }
        }
        return 0;
    }

    static bool UsesOriginalAi(Enemy e)
    {
        return e.Vanishing || e.Kind.IsHostile();
    }

    /// <summary>
    /// Phases for plain and gold mummies: 0 hidden, 1 shown, 2 pause, 3 walk, then 4 fall for plain
    /// mummies, while gold mummies use 4 for climbing and 5 for falling. Integrate moves the enemy
    /// after its state step. Facing follows only horizontal directions.
    /// </summary>
    void UpdateOriginalEnemy(Enemy e)
    {
        if (e.Vanishing)
        {
            StepVanish(e);
            return;
        }
        if (e.Kind == EnemyKind.Guard)
        {
            UpdateGuard(e);
        }
        else if (e.Kind == EnemyKind.Rock)
        {
            UpdateRock(e);
        }
        else
        {
            bool gold = e.Kind == EnemyKind.GoldMummy;
            switch (e.Phase)
            {
                case 0:
                    EmergeHidden(e);
                    break;
                case 1:
                    EmergeShown(e);
                    break;
                case 2:
                    if (gold)
                    {
                        GoldPause(e);
                    }
                    else
                    {
                        MummyPause(e);
                    }
                    break;
                case 3:
                    if (gold)
                    {
                        GoldWalk(e);
                    }
                    else
                    {
                        MummyWalk(e);
                    }
                    break;
                case 4:
                    if (gold)
                    {
                        GoldClimb(e);
                    }
                    else
                    {
                        MummyFall(e);
                    }
                    break;
                case 5:
                    if (gold)
                    {
                        MummyFall(e);
                    }
                    break;
            }
        }

        if (!e.Vanishing && e.Moving)
        {
            Integrate(e);
        }
        e.Facing =
            e.Dir == 3 ? Facing.Right : e.Dir == 2 ? Facing.Left : e.Facing;
    }

    /// <summary>
    /// A mummy stays hidden for 32 ticks and shown for 32 more, opening and then closing its
    /// coffin's look, before its first pause.
    /// </summary>
    void EmergeHidden(Enemy e)
    {
        if (--e.Timer > 0)
        {
            return;
        }
        SetCoffinLook(e, CoffinLook.Open);
        PlaySound(65, e.Room);
        e.Flags = 2;
        e.Frame = 0;
        e.Timer = EmergeStepTicks;
        e.Phase = 1;
    }

    void EmergeShown(Enemy e)
    {
        if (--e.Timer > 0)
        {
            return;
        }
        SetCoffinLook(e, CoffinLook.Closed);
        PlaySound(37, e.Room);
        e.Flags = 3;
        e.Timer = EmergeStepTicks;
        e.Phase = 2;
        e.State = EnemyState.Pausing;
    }

    /// <summary>
    /// Each direction is tried in turn. If both are blocked, a mummy outside the player's room may
    /// cross into it through TryTraverseRoom; otherwise it vanishes.
    /// </summary>
    void MummyPause(Enemy e)
    {
        if (NothingBelow(e))
        {
            StartEnemyFall(e);
            return;
        }
        e.Frame = 0;
        if (--e.Timer > 0)
        {
            return;
        }
        e.SpeedX = MummyWalkSpeed;
        e.Dir ^= 1;
        if (CanMove(e))
        {
            StartWalking(e);
            return;
        }
        e.Dir ^= 1;
        if (CanMove(e))
        {
            StartWalking(e);
            return;
        }
        if (TryTraverseRoom(e))
        {
            StartWalking(e);
            return;
        }
        Vanish(e, withSound: true);
    }

    /// <summary>
    /// Moving is left alone here; the walk step sets it on the next tick.
    /// </summary>
    static void StartWalking(Enemy e)
    {
        e.Phase = 3;
        e.State = EnemyState.Walking;
    }

    void MummyWalk(Enemy e)
    {
        e.Moving = true;
        e.Frame = (e.Dir == 3 ? 3 : 1) + ((TickCount & StepEveryTicks) != 0 ? 1 : 0);
        if (NothingBelow(e))
        {
            SnapEnemy(e);
            StartEnemyFall(e);
            return;
        }
        if (CanMove(e))
        {
            return;
        }
        if (TryTraverseRoom(e))
        {
            StartWalking(e);
            return;
        }
        if (++e.Bumps >= MaxWallBumps)
        {
            Vanish(e, withSound: true);
            return;
        }
        PauseEnemy(e);
    }

    /// <summary>
    /// SnapEnemy runs while Dir is still 1, so Y is rounded up to the cell below. A plain mummy
    /// then turns round: SavedDir 3 gives (3^1)|2 = 2. For a gold mummy the | 3 always gives 3.
    /// </summary>
    void MummyFall(Enemy e)
    {
        e.Moving = true;
        if (FallContinues(e))
        {
            return;
        }
        SnapEnemy(e);
        PlaySound(CoffinFirstCount, e.Room);
        PauseEnemy(e);
        e.Moving = false;
        e.Dir = e.SavedDir ^ 1 | (e.Kind == EnemyKind.GoldMummy ? 3 : 2);
    }

    static void PauseEnemy(Enemy e)
    {
        SnapEnemy(e);
        e.Timer = PauseTicks;
        e.Moving = false;
        e.Phase = 2;
        e.State = EnemyState.Pausing;
    }

    /// <summary>
    /// SavedDir keeps the walking direction for MummyFall. Dir 1 with speed 1280 makes Integrate
    /// drop the enemy 5 pixels per tick.
    /// </summary>
    void StartEnemyFall(Enemy e)
    {
        PlaySound(44, e.Room);
        e.Phase = e.Kind == EnemyKind.GoldMummy ? 5 : 4;
        e.State = EnemyState.Falling;
        e.SpeedX = 0;
        e.SavedDir = e.Dir;
        e.Dir = 1;
        e.SpeedY = EnemyFallSpeedFixed;
    }

    /// <summary>
    /// An enemy still emerging (phase below 2) closes its coffin's look. A rock frees its cells
    /// first. The enemy stays in the list and is animated by StepVanish until it is removed.
    /// </summary>
    void Vanish(Enemy e, bool withSound)
    {
        if (e.CoffinIndex >= 0 && e.Phase < 2)
        {
            SetCoffinLook(e, CoffinLook.Closed);
        }
        if (e.Kind == EnemyKind.Rock)
        {
            ReleaseRock(e);
        }
        e.Vanishing = true;
        e.State = EnemyState.Dying;
        e.Flags = 0;
        e.Timer = 0;
        e.Moving = false;
        e.Frame = VanishFrames[0];
        if (withSound && e.Room == CurrentRoom)
        {
            Emit(
                GameEventKind.EnemyVanished,
                e.X,
                e.Y,
                sound: 45
            );
        }
    }

    /// <summary>
    /// On removal the coffin that spawned the enemy is re-armed and closed, which starts its
    /// 48-step count toward the next spawn.
    /// </summary>
    void StepVanish(Enemy e)
    {
        int i = ++e.Timer >> 3;
        if (i < VanishFrames.Length)
        {
            e.Frame = VanishFrames[i];
            return;
        }
        Enemies.Remove(e);
        if (e.CoffinIndex >= 0 && e.CoffinIndex < Coffins.Count)
        {
            Coffins[e.CoffinIndex].Armed = true;
            Coffins[e.CoffinIndex].Open = false;
        }
    }

    void SetCoffinLook(Enemy e, CoffinLook look)
    {
        if (e.CoffinIndex >= 0 && e.CoffinIndex < Coffins.Count)
        {
            Coffins[e.CoffinIndex].Look = look;
        }
    }

    void Integrate(Enemy e)
    {
        // Horizontal motion for Dir 2 and 3, vertical for 0 and 1. Leaving the room moves the
        // enemy to the neighbour and drops its fraction. At X=240 with fraction 200 moving right
        // at 384: 61440+584 = 62024, and 62024>>8 = 242 ≥ 241, so it moves to the next room at
        // X=0. Below 0 it becomes X=240 in the left room. Vertical limits are 0 and 177,
        // re-entering at 176 or 0.
        if (e.Dir >= 2)
        {
            int f = (e.X << 8) + e.XFraction + (e.Dir == 3 ? e.SpeedX : -e.SpeedX);
            if (f < 0)
            {
                MoveEnemyToRoom(e, -1, 0);
                f = 240 << 8;
            }
            else if (f >> 8 >= 241)
            {
                MoveEnemyToRoom(e, 1, 0);
                f = 0;
            }
            e.X = f >> 8;
            e.XFraction = f & 255;
        }
        else
        {
            int f = (e.Y << 8) + e.YFraction + (e.Dir == 1 ? e.SpeedY : -e.SpeedY);
            if (f < 0)
            {
                MoveEnemyToRoom(e, 0, -1);
                f = 176 << 8;
            }
            else if (f >> 8 >= 177)
            {
                MoveEnemyToRoom(e, 0, 1);
                f = 0;
            }
            e.Y = f >> 8;
            e.YFraction = f & 255;
        }
    }

    void MoveEnemyToRoom(Enemy e, int dx, int dy)
    {
        e.Room = RoomGridNavigator.Neighbor(
            Definition.RoomGrid,
            e.Room,
            dx,
            dy
        );
    }

    /// <summary>
    /// Only for enemies outside the player's room. d is Dir with bit 0 flipped. The enemy has to be
    /// at one room edge with the player near the facing edge of their room and within 48 pixels on
    /// the other axis. The neighbour in the chosen direction must be the player's room.
    /// </summary>
    bool TryTraverseRoom(Enemy e)
    {
        if (e.Room == CurrentRoom)
        {
            return false;
        }
        if (e.Dir == 0)
        {
            return false;
        }
        int px = Player.X;
        int py = Player.Y;
        int ex = e.X;
        int ey = e.Y;
        int d = e.Dir ^ 1;
        int from = 0;
        if (d == 1 && ey >= 152 && py < 16 && Math.Abs(ex - px) < CoffinNextCount)
        {
            from = 2;
        }
        else if (d == 2 && ex < 24 && px >= 216 && Math.Abs(ey - py) < CoffinNextCount)
        {
            from = 3;
        }
        else if (d == 3 && ex >= 216 && px < 24 && Math.Abs(ey - py) < CoffinNextCount)
        {
            from = 4;
        }
        if (from == 0)
        {
            return false;
        }
        int dxStage, dyStage;
        switch (from)
        {
            case 2:
                dxStage = 0;
                dyStage = -1;
                break;
            case 3:
                dxStage = 1;
                dyStage = 0;
                break;
            case 4:
                dxStage = -1;
                dyStage = 0;
                break;
            default:
                return false;
        }
        if (
            RoomGridNavigator.Neighbor(
                Definition.RoomGrid,
                e.Room,
                dxStage,
                dyStage
            ) != CurrentRoom
        )
        {
            return false;
        }
        // The enemy keeps its coordinates shifted 16 pixels and joins the neighbouring room, but
        // only if all four corners of its box, tested against the player's room, are level 0 or 3.
        int nx = ex;
        int ny = ey;
        switch (from)
        {
            case 2:
                ny -= 16;
                break;
            case 3:
                nx += 16;
                break;
            case 4:
                nx -= 16;
                break;
        }
        if (
            nx < 0 || nx > 255 || ny < 0 || ny > 191
        )
        {
            return false;
        }
        if (
            !EnemyAccessibleAt(nx, ny)
            || !EnemyAccessibleAt(nx + 15, ny)
            || !EnemyAccessibleAt(nx, ny + 15)
            || !EnemyAccessibleAt(nx + 15, ny + 15)
        )
        {
            return false;
        }
        e.X = nx;
        e.Y = ny;
        MoveEnemyToRoom(e, dxStage, dyStage);
        return true;
    }

    /// <summary>
    /// A temporary Mummy in CurrentRoom is built only so that EnemyTile reads the player's room
    /// map.
    /// </summary>
    bool EnemyAccessibleAt(int x, int y)
    {
        int lvl = EnemyTile(
            new Enemy { Room = CurrentRoom, Kind = EnemyKind.Mummy },
            x,
            y
        );
        return lvl == 0 || lvl == 3;
    }

    /// <summary>
    /// Collapses terrain into levels: 0 empty or other, 1 ladder, 2 Soft, 3 Wall. Coordinates are
    /// clamped into the room. An empty cell inside a movable block in the same room reads as 3.
    /// </summary>
    int EnemyTile(Enemy e, int x, int y)
    {
        int t = _rooms[e.Room].At(Math.Clamp(x, 0, 255), Math.Clamp(y, 0, 191)) switch
        {
            TerrainKind.Ladder => 1,
            TerrainKind.Soft => 2,
            TerrainKind.Wall => 3,
            _ => 0,
        };
        if (
            t == 0
            && Enemies.Any(o =>
                o.Kind == EnemyKind.MovableBlock
                && o.Room == e.Room
                && x >= o.X
                && x < o.X + 16
                && y >= o.Y
                && y < o.Y + 16
            )
        )
        {
            t = 3;
        }
        return t;
    }

    /// <summary>
    /// True only when both probes (X+2 and X+10) under the feet are level 0, so ladders hold an
    /// enemy up.
    /// </summary>
    bool NothingBelow(Enemy e)
    {
        int y = Math.Min(e.Y + 16, 184);
        return EnemyTile(e, e.X + 2, y) == 0
            && EnemyTile(e, e.X + 10, y) == 0;
    }

    (int X, int Y, bool ended) NextPosition(Enemy e)
    {
        // NextPosition predicts one Integrate step without applying it, and returns the current
        // position when the enemy is not moving. ended is set when the new Y would fall outside 0
        // to 191, or the new X goes negative or jumps by 128 or more.
        if (!e.Moving)
        {
            return (e.X, e.Y, false);
        }
        if (e.Dir < 2)
        {
            int frac = (e.Y << 8) + e.YFraction + (e.Dir == 1 ? e.SpeedY : -e.SpeedY);
            int yt = frac >> 8;
            return (e.X, yt, yt >= 192 || yt < 0);
        }
        int fracX = (e.X << 8) + e.XFraction + (e.Dir == 3 ? e.SpeedX : -e.SpeedX);
        int xt = fracX >> 8;
        return (xt, e.Y, Math.Abs(xt - e.X) >= 128 || xt < 0);
    }

    /// <summary>
    /// A step that would leave the room counts as free. Otherwise any EdgeProbes point on Soft or
    /// Wall blocks it, while ladders do not.
    /// </summary>
    bool CanMove(Enemy e)
    {
        (int X, int Y, bool ended) next = NextPosition(e);
        int tx = next.X;
        int ty = next.Y;
        if (next.ended)
        {
            return true;
        }
        foreach (
            (int X, int Y) in
            EdgeProbes(e.Dir, tx, ty)
        )
        {
            int px = X;
            int py = Y;
            if (EnemyTile(e, px, py) >= 2)
            {
                return false;
            }
        }
        return true;
    }

    bool FallContinues(Enemy e)
    {
        (int X, int Y, bool ended) next = NextPosition(e);
        int tx = next.X;
        int ty = next.Y;
        if (next.ended)
        {
            return true;
        }
        int py = Math.Min(ty + 16, 184);
        return EnemyTile(e, tx + 2, py) == 0
            && EnemyTile(e, tx + 10, py) == 0;
    }

    /// <summary>
    /// Three points 6 pixels apart along the leading edge of the next position. Up: row Y-1 at X+2,
    /// X+8 and X+14. Down: row Y+16, capped at 184. Left: column X-1 at Y, Y+6 and Y+12. Right:
    /// column X+16, capped at 248.
    /// </summary>
    static IEnumerable<(int X, int Y)> EdgeProbes(int dir, int x, int y)
    {
        switch (dir)
        {
            case 0:
                for (int i = 0; i < 3; i++)
                {
                    yield return (x + 2 + (i * 6), Math.Max(y - 1, 0));
                }
                break;
            case 1:
                for (int i = 0; i < 3; i++)
                {
                    yield return (x + 2 + (i * 6), Math.Min(y + 16, 184));
                }
                break;
            case 2:
                for (int i = 0; i < 3; i++)
                {
                    yield return (Math.Max(x - 1, 0), y + (i * 6));
                }
                break;
            default:
                for (int i = 0; i < 3; i++)
                {
                    yield return (Math.Min(x + 16, 248), y + (i * 6));
                }
                break;
        }
    }

    /// <summary>
    /// Rounds down when moving left or up and up when moving right or down. X=43 becomes 40 moving
    /// left and 48 moving right.
    /// </summary>
    static void SnapEnemy(Enemy e)
    {
        if (e.Dir >= 2)
        {
            e.X = e.Dir == 2 ? e.X & -8 : (e.X + 7) & -8;
        }
        else
        {
            e.Y = e.Dir == 0 ? e.Y & -8 : (e.Y + 7) & -8;
        }
    }

    void UpdatePlayer(PlayerInput input)
    {
        Player p = Player;
        PlayerState wasState = p.State;
        // Dying, exiting, digging and throwing return early, so those ticks collect nothing, enter
        // no door and change no room.
        switch (p.State)
        {
            case PlayerState.Dying:
                StepDeath();
                return;
            case PlayerState.Exiting:
                StepExit(input);
                return;
            case PlayerState.Digging:
                p.StateTick++;
                // (32-t) & 3 is zero every fourth tick, which plays the dig sound. (32-t) & 2 is
                // zero on ticks 3, 4, 7, 8 and so on, so the pose flips twice in a row and the
                // other pose shows for one tick in four.
                if ((32 - p.StateTick & 3) == 0)
                {
                    PlaySound(DigSound(p.Holding));
                }
                if ((32 - p.StateTick & 2) == 0)
                {
                    p.Pose ^= 1;
                }
                if (StepDig())
                {
                    p.Holding = ItemKind.None;
                    p.State = PlayerState.Standing;
                    p.Pose = PlayerPoses.Walk(p.Facing, 0);
                }
                return;
            case PlayerState.Throwing:
                p.StateTick++;
                // The pose advances on tick 4 and the tool leaves the hands on tick 8.
                if (p.StateTick == 4)
                {
                    p.Pose++;
                }
                if (p.StateTick >= 8)
                {
                    FinishThrow();
                }
                return;
            case PlayerState.Jumping:
                StepJump();
                break;
            case PlayerState.Falling:
                StepFall();
                break;
            case PlayerState.Climbing:
                StepClimb(input);
                break;
            default:
                StepStanding(input);
                break;
        }

        if (Status != StageStatus.Playing || p.State == PlayerState.Exiting)
        {
            return;
        }
        // Climbing is treated as just over when the state changes away from Climbing, which sends
        // the pulse that UpdateGoldenLadders uses later in this tick.
        if (wasState == PlayerState.Climbing && p.State != PlayerState.Climbing)
        {
            _goldenPulse = true;
        }
        // Collecting runs before the door check, so the last stone and the door can open on the
        // same tick. The door check runs before the room-exit check.
        CollectAt(p.Bounds);
        if (AtOpenDoor())
        {
            Clear();
            return;
        }
        CheckRoomExit();
    }

    void StepStanding(PlayerInput input)
    {
        Player p = Player;
        // A door in mid-push within 24 pixels drags the player 2 pixels per tick in its push
        // direction with a walking animation, and input is ignored for that tick.
        foreach (
            MechanismDefinition m in RoomMechanisms.Where(m =>
                m.Kind is MechanismKind.RotatingDoor or MechanismKind.Unknown2
            )
        )
        {
            if (
                _mechanismStates.TryGetValue(m, out MechanismRotationState? st)
                && st.Pushing
                && Math.Abs(p.X - m.Position.X) <= 24
            )
            {
                int push = st.PushRight ? 1 : -1;
                p.Facing = push < 0 ? Facing.Left : Facing.Right;
                p.X += push * 2;
                p.AnimPhase = (p.AnimPhase + 1) & 3;
                p.Pose = PlayerPoses.Walk(p.Facing, p.AnimPhase);
                return;
            }
        }
        // A player with neither ground nor a ladder at body level starts falling. A player
        // standing on a ladder top or a ladder cell stays put.
        if (!Grounded(p.X, p.Y) && !LadderAtBody(p.X, p.Y))
        {
            p.State = PlayerState.Falling;
            p.Pose = PlayerPoses.Stand(p.Facing);
            p.AnimPhase = 0;
            p.AnimTimer = 7;
            PlaySound(RockBlinkTicks);
            return;
        }
        if (input.Action)
        {
            OnAction(input);
            return;
        }
        if (input.Vertical != 0 && TryStartClimb(input.Vertical))
        {
            return;
        }
        int dir = input.Horizontal;
        if (dir == 0)
        {
            p.AnimTimer = 1;
            return;
        }
        p.Facing = dir < 0 ? Facing.Left : Facing.Right;
        AdvanceWalkPose();
        // Walking moves 2 pixels per tick. A wall snaps the player to the cell edge and then tries
        // to push a movable block 1 pixel.
        int newX = p.X + (dir * 2);
        if (!WallAhead(newX, p.Y, dir))
        {
            p.X = newX;
            p.StepCounter++;
        }
        else
        {
            p.X = SnapToCell(newX, p.Facing);
            TryPushBlock(dir);
        }
    }

    static int DigSound(ItemKind tool) =>
        tool switch
        {
            ItemKind.Shovel => 21,
            ItemKind.Pickaxe => 23,
            ItemKind.Hammer => 24,
            _ => 22,
        };

    /// <summary>
    /// Advances the four-step walk cycle once every 4 ticks.
    /// </summary>
    void AdvanceWalkPose()
    {
        Player p = Player;
        if (--p.AnimTimer > 0)
        {
            return;
        }
        p.AnimTimer = 4;
        p.AnimPhase = (p.AnimPhase + 1) & 3;
        p.Pose = PlayerPoses.Walk(p.Facing, p.AnimPhase);
    }

    /// <summary>
    /// AnimTimer 1 makes AdvanceWalkPose fire at once, so a landed player shows walk phase 1
    /// straight away.
    /// </summary>
    void Land()
    {
        Player p = Player;
        p.State = PlayerState.Standing;
        p.AnimPhase = 0;
        p.AnimTimer = 1;
        AdvanceWalkPose();
    }

    /// <summary>
    /// Empty hands jump with velocity -1024 (-4 pixels per tick). A weapon is thrown unless 6
    /// projectiles are already out. Any other tool digs, and nothing happens when there is no
    /// diggable pair.
    /// </summary>
    void OnAction(PlayerInput input)
    {
        Player p = Player;
        if (p.Holding == ItemKind.None)
        {
            p.State = PlayerState.Jumping;
            p.StateTick = 0;
            p.JumpDirection = input.Horizontal;
            p.XFraction = 0;
            p.YFraction = 0;
            p.VelocityY = -1024;
            if (input.Horizontal != 0)
            {
                p.Facing = input.Horizontal < 0 ? Facing.Left : Facing.Right;
            }
            p.Pose = PlayerPoses.Jump(p.Facing);
            Emit(
                GameEventKind.Jumped,
                p.X,
                p.Y,
                sound: 19
            );
            return;
        }
        if (p.Holding.IsWeapon())
        {
            if (Projectiles.Count >= 6)
            {
                return;
            }
            if (input.Horizontal != 0)
            {
                p.Facing = input.Horizontal < 0 ? Facing.Left : Facing.Right;
            }
            p.State = PlayerState.Throwing;
            p.StateTick = 0;
            p.Pose = PlayerPoses.Use(p.Facing);
            return;
        }
        if (!TryStartDig())
        {
            return;
        }
        p.State = PlayerState.Digging;
        p.StateTick = 0;
        p.Pose = PlayerPoses.Use(p.Facing);
    }

    void StepJump()
    {
        Player p = Player;
        // Gravity adds 128 per tick and stops exactly at 1024. The first applied velocity is -896,
        // and the rise is -128 times (7+6+…+1) = -3584, so a jump climbs 14 pixels.
        if (p.VelocityY != 1024)
        {
            p.VelocityY += 128;
        }
        int f = (p.Y << 8) + p.YFraction + p.VelocityY;
        p.Y = f >> 8;
        p.YFraction = f & 255;
        p.StateTick++;
        bool head = HeadTouches(p.X, p.Y);
        if (p.JumpDirection != 0)
        {
            // Sideways speed is 320, about 1.25 pixels per tick. The wall probe uses the body
            // middle, 6 pixels lower when the head touches something, and a hit inside X 0 to 239
            // snaps the player to the cell edge.
            int f2 = (p.X << 8) + p.XFraction + (p.JumpDirection * 320);
            int nx = f2 >> 8;
            int hitX = p.JumpDirection < 0 ? nx - 1 : nx + 16;
            int bodyLine = p.Y + 8 + (head ? 6 : 0);
            if (nx < 240 && nx >= 0 && SolidForPlayer(hitX, bodyLine))
            {
                p.X = SnapToCell(nx, p.Facing);
                p.XFraction = 0;
            }
            else
            {
                p.X = nx;
                p.XFraction = f2 & 255;
            }
        }
        if (LandsHere(p.X, p.Y))
        {
            LandSnapped();
        }
    }

    /// <summary>
    /// Falling is a flat 4 pixels per tick, and landing aligns Y down to a multiple of 8.
    /// </summary>
    void StepFall()
    {
        Player p = Player;
        p.Y += 4;
        if (Grounded(p.X, p.Y))
        {
            LandSnapped();
        }
    }

    void LandSnapped()
    {
        _goldenPulse = true;
        Player p = Player;
        PlaySound(56);
        p.Y = p.Y & -8;
        p.YFraction = 0;
        Land();
    }

    /// <summary>
    /// Each pose lasts 3 ticks. One cycle of poses 1 to 4 takes 12 ticks, and after five cycles (60
    /// ticks) pose 6 holds for 40 ticks before _deathEnded is set, 100 ticks after Die.
    /// </summary>
    void StepDeath()
    {
        Player p = Player;
        if (--p.AnimTimer > 0)
        {
            return;
        }
        if (p.AnimPhase == 5)
        {
            _deathEnded = true;
            return;
        }
        p.AnimTimer = 3;
        if (++p.Pose != 4)
        {
            return;
        }
        if (++p.AnimPhase == 5)
        {
            p.Pose = 6;
            p.AnimTimer = 40;
            PlaySound(41);
            return;
        }
        p.Pose = 0;
    }

    bool TryStartClimb(int vertical)
    {
        Player p = Player;
        // Climbing up looks at the cell the feet are in (Y+15), and climbing down at the cell
        // below (Y+16). The centre probe is tried first, then points further out.
        int py = vertical < 0 ? p.Y + 16 - 1 : p.Y + 16;
        int foundX = -1;
        foreach (int lx in new[] { 8, 4, 12, 2, 14 })
        {
            if (Map.IsLadder(p.X + lx, py))
            {
                foundX = p.X + lx;
                break;
            }
        }
        if (foundX < 0)
        {
            return false;
        }
        int gx = RoomMap.FloorDiv(foundX);
        int row = RoomMap.FloorDiv(py);
        // If the cell left of the hit is also ladder, that one is the ladder's left column. The
        // player is aligned to that column.
        int left = Map.Get(gx - 1, row) == TerrainKind.Ladder ? gx - 1 : gx;
        p.X = left * 8;
        p.State = PlayerState.Climbing;
        p.Pose = 6;
        p.AnimTimer = 1;
        return true;
    }

    void AdvanceClimbPose(PlayerInput input)
    {
        Player p = Player;
        if (input.Vertical == 0)
        {
            p.AnimTimer = 1;
            return;
        }
        if (--p.AnimTimer > 0)
        {
            return;
        }
        p.AnimTimer = 4;
        p.Pose ^= 1;
    }

    void StepClimb(PlayerInput input)
    {
        Player p = Player;
        int mid = p.X + 8;
        int bodyLine = p.Y + 16;
        // The player can step off sideways only with the feet exactly on a cell boundary and
        // ground under them, and the standing step then runs on this same tick.
        if (input.Horizontal != 0 && bodyLine % 8 == 0 && Grounded(p.X, p.Y))
        {
            p.State = PlayerState.Standing;
            p.AnimTimer = 1;
            StepStanding(input);
            return;
        }
        AdvanceClimbPose(input);
        if (input.Up)
        {
            p.Y -= 2;
            // After moving up 2 pixels, the player stands on the ladder top once the row at Y+10
            // is no longer ladder. With Y=38, probe 48 is in cell 6, so Y becomes 7*8-16 = 40.
            int probe = p.Y + LadderUpProbe;
            if (probe >= 0 && probe < 192 && !Map.IsLadder(mid, probe))
            {
                p.Y = (RoomMap.FloorDiv(probe) + 1) * 8 - 16;
                p.State = PlayerState.Standing;
                return;
            }
        }
        else if (input.Down)
        {
            p.Y += 2;
            bodyLine = p.Y + 16;
            bool onLadder = Map.IsLadder(mid, bodyLine);
            // At the bottom edge of the room with ladder in the last row, climbing continues, and
            // CheckRoomExit later carries the player to the room below.
            if (!(bodyLine >= 192 && Map.IsLadder(mid, 191)))
            {
                if (
                    !onLadder
                    && (Map.IsSolid(p.X + 3, bodyLine)
                        || Map.IsSolid(p.X + 12, bodyLine))
                )
                {
                    p.State = PlayerState.Standing;
                    return;
                }
                if (!onLadder && !Map.IsLadder(mid, bodyLine - 1))
                {
                    p.State = PlayerState.Falling;
                }
            }
        }
    }

    /// <summary>
    /// Looks for a block overlapping a box 1 pixel ahead. The block and the player move 1 pixel
    /// together unless EnemyBlocked stops the block.
    /// </summary>
    void TryPushBlock(int dir)
    {
        Player p = Player;
        var probe = new Box(p.X + dir, p.Y, 16, 16);
        Enemy? block = Enemies.FirstOrDefault(e =>
            e.Kind == EnemyKind.MovableBlock
            && e.Room == CurrentRoom
            && e.Bounds.Intersects(probe)
        );
        if (block is null || EnemyBlocked(block, dir))
        {
            return;
        }
        MarkBlock(block, false);
        block.X += dir;
        p.X += dir;
        MarkBlock(block, true);
    }

    /// <summary>
    /// Marks the 2x2 cells starting at the cell of the block's top-left corner. A block at X=43
    /// marks columns 5 and 6.
    /// </summary>
    void MarkBlock(Enemy block, bool on)
    {
        RoomMap map = Room(block.Room);
        int gx = block.X >> 3;
        int gy = block.Y >> 3;
        for (int dy = 0; dy < 2; dy++)
        {
            for (int dx = 0; dx < 2; dx++)
            {
                map.SetRock(gx + dx, gy + dy, on);
            }
        }
    }

    bool SolidForPlayer(int x, int y)
    {
        // Rotating doors in mid-push are passable for the player inside their rectangle, even
        // where their cells are marked solid.
        foreach (
            MechanismDefinition m in RoomMechanisms.Where(m =>
                m.Kind is MechanismKind.RotatingDoor or MechanismKind.Unknown2
            )
        )
        {
            if (
                _mechanismStates.TryGetValue(
                    m,
                    out MechanismRotationState? state
                )
                && state.Pushing
            )
            {
                int left = m.Position.X;
                int top = m.Position.Y;
                int width = m.WidthCells * 8;
                int height = m.HeightCells * 8;
                if (
                    x >= left && x < left + width
                    && y >= top && y < top + height
                )
                {
                    return false;
                }
            }
        }
        if (Map.IsSolid(x, y))
        {
            return true;
        }
        // Living movable blocks in the room are solid for the player.
        foreach (Enemy e in Enemies)
        {
            if (
                e.Kind == EnemyKind.MovableBlock
                && e.Alive
                && e.Room == CurrentRoom
                && x >= e.X && x < e.X + 16
                && y >= e.Y && y < e.Y + 16
            )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 3 for solid, 1 for ladder and 0 for anything else.
    /// </summary>
    int TileForPlayer(int x, int y)
    {
        return SolidForPlayer(x, y)
            ? 3
            : Map.At(x, y) == TerrainKind.Ladder
                ? 1
                : 0;
    }

    int FeetTile(int x, int y)
    {
        int line = y + 16;
        foreach (int lx in FeetProbes)
        {
            int t = TileForPlayer(x + lx, line);
            if (t != 0)
            {
                return t;
            }
        }
        return 0;
    }

    /// <summary>
    /// Ladder cells count as ground, so a player stays standing on ladder tops.
    /// </summary>
    bool Grounded(int x, int y) => FeetTile(x, y) != 0;

    bool LadderAtBody(int x, int y) =>
        TileForPlayer(x + 2, y) == 1
        || TileForPlayer(x + 14, y) == 1;

    /// <summary>
    /// Solid under the first hitting probe always lands. Over a ladder, the code looks at the rows
    /// from (feet-12) &amp; -8 downward. If either of the first two rows is non-empty, landing
    /// needs solid under some probe. Otherwise it needs the third row to be non-empty. With feet at
    /// 64 the rows are 48, 56 and 64.
    /// </summary>
    bool LandsHere(int x, int y)
    {
        int feet = y + 16;
        int groundX = -1;
        int tile = 0;
        foreach (int lx in FeetProbes)
        {
            tile = TileForPlayer(x + lx, feet);
            if (tile != 0)
            {
                groundX = x + lx;
                break;
            }
        }
        if (tile == 0)
        {
            return false;
        }
        if (tile != 1)
        {
            return true;
        }
        int line = (feet - 12) & -8;
        if (
            TileForPlayer(groundX, line) != 0
            || TileForPlayer(groundX, line + 8) != 0
        )
        {
            return FeetProbes
                .Any(dx => TileForPlayer(x + dx, feet) >= 2);
        }
        return TileForPlayer(groundX, line + 16) != 0;
    }

    /// <summary>
    /// Probes X+2 and X+14 at Y-1 and at 8 and 10 pixels below the player's cell row.
    /// </summary>
    bool HeadTouches(int x, int y)
    {
        int line = y & -8;
        foreach (int probeY in new[] { y - 1, line + 8, line + 10 })
        {
            if (
                SolidForPlayer(x + 2, probeY)
                || SolidForPlayer(x + 14, probeY)
            )
            {
                return true;
            }
        }
        return false;
    }

    bool WallAhead(int newX, int y, int dir)
    {
        // Probes the column just past the leading edge at the top, middle and lower body rows.
        int px = dir < 0 ? newX - 1 : newX + 16;
        return SolidForPlayer(px, y)
            || SolidForPlayer(px, y + 6)
            || SolidForPlayer(px, y + 12);
    }

    /// <summary>
    /// Leftward moves round up and rightward moves round down: 43 becomes 48 facing left and 40
    /// facing right.
    /// </summary>
    static int SnapToCell(int newX, Facing facing) =>
        (newX + (facing == Facing.Left ? 7 : 0)) & -8;

    /// <summary>
    /// Phases: 0 appear, 1 blink, 2 roll, 3 fall, 4 rest as a block, 5 bounce.
    /// </summary>
    void UpdateRock(Enemy e)
    {
        switch (e.Phase)
        {
            case 0:
                RockAppear(e);
                break;
            case 1:
                RockBlink(e);
                break;
            case 2:
                RockRoll(e);
                break;
            case 3:
                RockFall(e);
                break;
            case 4:
                RockRest(e);
                break;
            case 5:
                RockBounceStep(e);
                break;
        }
    }

    void RockAppear(Enemy e)
    {
        int step = ++e.Timer >> 3;
        if (step < RockAppearFrames.Length)
        {
            e.Frame = RockAppearFrames[step];
            return;
        }
        e.Flags = 3;
        e.Timer = RockBlinkTicks;
        e.Yellow = true;
        // A rock appearing on solid cells is crushed by PlaceRock and vanishes. The vanish path
        // then takes over from the next tick.
        if (!PlaceRock(e))
        {
            return;
        }
        e.Phase = 1;
        e.State = EnemyState.Pausing;
        e.Frame = 15;
    }

    /// <summary>
    /// Blinks for 60 ticks, switching frame every 16 ticks through bit 4 of Timer. It then rolls
    /// toward the player, or away if that is blocked, at 2 pixels per tick. The fourth roll without
    /// a fall in between makes it vanish.
    /// </summary>
    void RockBlink(Enemy e)
    {
        if (RockFreeBelow(e))
        {
            ReleaseRock(e);
            RockStartFall(e);
            return;
        }
        if (--e.Timer > 0)
        {
            e.Flags = 3;
            e.Frame = (e.Timer & 16) == 0 ? 15 : 16;
            return;
        }
        ReleaseRock(e);
        if (++e.RollCycles > RockMaxCycles)
        {
            Vanish(e, withSound: true);
            return;
        }
        e.Dir = DirectionToPlayer(e.Room, e.X) | 2;
        if (!CanMove(e))
        {
            e.Dir ^= 1;
            if (!CanMove(e))
            {
                Vanish(e, withSound: true);
                return;
            }
        }
        e.SpeedX = RockRollSpeed;
        e.Moving = true;
        e.Phase = 2;
        e.State = EnemyState.Walking;
    }

    void RockRoll(Enemy e)
    {
        e.Timer--;
        e.Frame = 17 + ((e.Timer >> 2) & 3);
        // A rolling rock drops only while within the first 3 pixels of a cell and with nothing at
        // Soft or Wall level below.
        if ((e.X & 7) < 3 && RockFreeBelow(e))
        {
            RockStartFall(e);
            return;
        }
        if (!CanMove(e))
        {
            SnapEnemy(e);
            if (RockFreeBelow(e))
            {
                RockStartFall(e);
                return;
            }
            RockBecomeBlock(e);
            PlaySound(36, e.Room);
            return;
        }
        Enemy? other = RockCollision(e);
        if (other is null)
        {
            return;
        }
        // On meeting another rock it snaps to a cell on the side it came from, snaps a moving
        // other rock the same way, and both stop as blocks.
        e.X = e.Dir == 2 ? (e.X + 7) & -8 : e.X & -8;
        if (other.Moving && other.Dir >= 2)
        {
            other.X = other.Dir == 2 ? (other.X + 7) & -8 : other.X & -8;
        }
        RockBecomeBlock(e);
        PlaySound(36, e.Room);
    }

    void RockStartFall(Enemy e)
    {
        e.RollCycles = 0;
        e.Dir = 1;
        e.SpeedY = EnemyFallSpeedFixed;
        e.SpeedX = 0;
        e.FallTicks = 0;
        e.Moving = true;
        e.Phase = 3;
        e.State = EnemyState.Falling;
        PlaySound(44, e.Room);
    }

    /// <summary>
    /// Integrate moves the rock down 5 pixels per tick. Landing on another rock turns it straight
    /// into a block, with the sound only after at least 3 falling ticks. Landing on terrain starts
    /// the 18-tick bounce.
    /// </summary>
    void RockFall(Enemy e)
    {
        if (e.FallTicks < 255)
        {
            e.FallTicks++;
        }
        e.Moving = true;
        e.Frame = 17 + ((e.Timer >> 2) & 3);
        if (CanMove(e))
        {
            if (RockCollision(e) is not null)
            {
                SnapEnemy(e);
                RockBecomeBlock(e);
                if (e.FallTicks >= 3)
                {
                    PlaySound(36, e.Room);
                }
                return;
            }
        }
        else
        {
            SnapEnemy(e);
            e.Moving = false;
            e.Frame = 17;
            e.Timer = 0;
            e.Phase = 5;
            e.State = EnemyState.Airborne;
            PlaySound(37, e.Room);
        }
    }

    void RockBounceStep(Enemy e)
    {
        if (e.Timer == RockBounce.Length)
        {
            RockBecomeBlock(e);
            return;
        }
        e.Y += RockBounce[e.Timer++];
    }

    /// <summary>
    /// A rock rests as a block for 180 ticks and then blinks again. If the support below is removed
    /// it falls at once.
    /// </summary>
    void RockRest(Enemy e)
    {
        if (RockFreeBelow(e))
        {
            ReleaseRock(e);
            RockStartFall(e);
            return;
        }
        if (--e.Timer > 0)
        {
            return;
        }
        e.Timer = RockBlinkTicks;
        e.Phase = 1;
        e.State = EnemyState.Pausing;
    }

    void RockBecomeBlock(Enemy e)
    {
        if (!PlaceRock(e))
        {
            return;
        }
        RockAsBlock(e);
    }

    static void RockAsBlock(Enemy e)
    {
        e.Moving = false;
        e.Frame = 17;
        e.Flags = 1;
        e.Timer = RockBlockTicks;
        e.Phase = 4;
        e.State = EnemyState.Pausing;
    }

    /// <summary>
    /// A rock hit while blinking is already placed, so it only becomes a block. A rolling rock was
    /// released when it started rolling, so it is aligned and placed again, which can crush it.
    /// Other phases only get their Flags changed.
    /// </summary>
    void RockHit(Enemy e)
    {
        e.Flags = 1;
        if (e.Phase == 1)
        {
            e.X &= -8;
            e.Y &= -8;
            RockAsBlock(e);
            return;
        }
        if (e.Phase == 2)
        {
            e.X &= -8;
            e.Y &= -8;
            RockBecomeBlock(e);
        }
    }

    /// <summary>
    /// The four cells are marked before the crush test, and RockCell records the corner so that
    /// ReleaseRock can clear them. Any cell that was already solid counts as a crush, and the rock
    /// then releases its marks and vanishes.
    /// </summary>
    bool PlaceRock(Enemy e)
    {
        RoomMap map = _rooms[e.Room];
        int gx = e.X >> 3;
        int gy = e.Y >> 3;
        bool crushes = false;
        for (int i = 0; i < 4; i++)
        {
            crushes |= map.Get(gx + (i & 1), gy + (i >> 1)).IsSolid();
        }
        for (int i = 0; i < 4; i++)
        {
            map.SetRock(gx + (i & 1), gy + (i >> 1), true);
        }
        e.RockCell = (gx, gy);
        if (!crushes)
        {
            return true;
        }
        ReleaseRock(e);
        Vanish(e, withSound: true);
        return false;
    }

    void ReleaseRock(Enemy e)
    {
        if (e.RockCell is not (int gx, int gy))
        {
            return;
        }
        RoomMap map = _rooms[e.Room];
        for (int i = 0; i < 4; i++)
        {
            map.SetRock(gx + (i & 1), gy + (i >> 1), false);
        }
        e.RockCell = null;
    }

    /// <summary>
    /// Only Soft or Wall level under any of the three probes supports a rock; ladders do not.
    /// </summary>
    bool RockFreeBelow(Enemy e)
    {
        int y = Math.Min(e.Y + 16, 184);
        for (int i = 0; i < 3; i++)
        {
            if (EnemyTile(e, e.X + 2 + 6 * i, y) >= 2)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares the next position with the other rocks in the room that are not vanishing and came
    /// from a different coffin, within 14 pixels. Only the first match counts, and a match moving
    /// in the same direction is ignored.
    /// </summary>
    Enemy? RockCollision(Enemy e)
    {
        (int X, int Y, bool ended) next = NextPosition(e);
        if (next.ended)
        {
            return null;
        }
        foreach (Enemy o in Enemies)
        {
            if (
                o != e
                && o.Kind == EnemyKind.Rock
                && !o.Vanishing
                && o.CoffinIndex != e.CoffinIndex
                && o.Room == e.Room
                && Math.Abs(next.Y - o.Y) < 15
                && Math.Abs(next.X - o.X) < 15
            )
            {
                return o.Moving && o.Dir == e.Dir ? null : o;
            }
        }
        return null;
    }

    /// <summary>
    /// Mechanism, trap and falling-wall states are saved by room and position, and golden ladders
    /// by their index in Definition.GoldenLadders. Every room's cells are saved as ints, so
    /// RestoreFrom can match them against the same definition.
    /// </summary>
    public StageSessionData CaptureState()
    {
        Player p = Player;
        var data = new StageSessionData
        {
            StageNumber = Definition.Number,
            CurrentRoom = CurrentRoom,
            Score = Score,
            ExtraLifeThreshold = _extraLifeThreshold,
            TickCount = TickCount,
            DoorOpen = DoorOpen,
            DoorFrame = DoorFrame,
            Exit = Exit,
            ExitStep = ClearStep,
            CurtainBands = CurtainBands,
            Invincible = Invincible,
            DigTimer = _digTimer,
            DigStage = _digStage,
            Player = new PlayerData
            {
                X = p.X,
                Y = p.Y,
                Facing = p.Facing,
                State = p.State,
                Holding = p.Holding,
                StateTick = p.StateTick,
                StepCounter = p.StepCounter,
                Pose = p.Pose,
                JumpDirection = p.JumpDirection,
                XFraction = p.XFraction,
                YFraction = p.YFraction,
                VelocityY = p.VelocityY,
                AnimPhase = p.AnimPhase,
                AnimTimer = p.AnimTimer,
            },
        };
        if (Crumble is DigCrumble c)
        {
            data.Crumble = new DigCrumbleData
            {
                X = c.X,
                Y = c.Y,
                Floor = c.Floor,
                Stage = c.Stage,
                FacingRight = c.FacingRight,
            };
        }
        foreach (StagePoint s in _soulStones)
        {
            data.SoulStones.Add(s);
        }
        foreach (FloorItem item in Items)
        {
            data.Items.Add(
                new FloorItemData
                {
                    Kind = item.Kind,
                    Room = item.Room,
                    X = item.X,
                    Y = item.Y,
                }
            );
        }
        foreach (Enemy e in Enemies)
        {
            data.Enemies.Add(
                new EnemyData
                {
                    Kind = e.Kind,
                    Room = e.Room,
                    X = e.X,
                    XFraction = e.XFraction,
                    Y = e.Y,
                    Facing = e.Facing,
                    State = e.State,
                    Timer = e.Timer,
                    ArcTick = e.ArcTick,
                    ClimbTargetY = e.ClimbTargetY,
                    Tick = e.Tick,
                    CoffinIndex = e.CoffinIndex,
                    Frame = e.Frame,
                    Vanishing = e.Vanishing,
                    Phase = e.Phase,
                    Dir = e.Dir,
                    SavedDir = e.SavedDir,
                    YFraction = e.YFraction,
                    SpeedY = e.SpeedY,
                    SpeedX = e.SpeedX,
                    Moving = e.Moving,
                    Bumps = e.Bumps,
                    RollCycles = e.RollCycles,
                    FallTicks = e.FallTicks,
                    RockCellCol = e.RockCell?.Item1,
                    RockCellRow = e.RockCell?.Item2,
                    Yellow = e.Yellow,
                    HopX = e.HopX,
                    HopLow = e.HopLow,
                    LastLadder = e.LastLadder,
                    Reversals = e.Reversals,
                    Hops = e.Hops,
                    Flags = e.Flags,
                }
            );
        }
        foreach (Projectile pr in Projectiles)
        {
            data.Projectiles.Add(
                new ProjectileData
                {
                    Kind = pr.Kind,
                    X = pr.X,
                    Y = pr.Y,
                    Room = pr.Room,
                    Facing = pr.Facing,
                    Phase = pr.Phase,
                    Anim = pr.Anim,
                    Step = pr.Step,
                    Timer = pr.Timer,
                    HitLocked = pr.HitLocked,
                }
            );
        }
        foreach (Coffin coffin in Coffins)
        {
            data.Coffins.Add(
                new CoffinData
                {
                    Room = coffin.Position.Room,
                    X = coffin.Position.X,
                    Y = coffin.Position.Y,
                    Kind = coffin.Kind,
                    Level = coffin.Level,
                    Cooldown = coffin.Cooldown,
                    Armed = coffin.Armed,
                    Open = coffin.Open,
                    Look = coffin.Look,
                }
            );
        }
        foreach (
            KeyValuePair<MechanismDefinition, MechanismRotationState> pair in _mechanismStates
        )
        {
            MechanismDefinition m = pair.Key;
            MechanismRotationState state = pair.Value;
            data.RotatingDoors.Add(
                new RotatingDoorData
                {
                    Room = m.Position.Room,
                    X = m.Position.X,
                    Y = m.Position.Y,
                    Phase = state.Phase,
                    Timer = state.Timer,
                    Pushing = state.Pushing,
                    Right = state.Right,
                    PushRight = state.PushRight,
                }
            );
        }
        foreach (KeyValuePair<MechanismDefinition, TrapState> pair in _traps)
        {
            MechanismDefinition m = pair.Key;
            TrapState trap = pair.Value;
            data.Traps.Add(
                new TrapData
                {
                    Room = m.Position.Room,
                    X = m.Position.X,
                    Y = m.Position.Y,
                    Armed = trap.Armed,
                    WasArmed = trap.WasArmed,
                    Count = trap.Count,
                    Spent = trap.Spent,
                }
            );
        }
        data.FallingWalls = _fallingWalls
            .Values.Select(s => new FallingWallData
            {
                Room = s.Room,
                X = s.X,
                Y = s.Y,
                Triggered = s.Triggered,
                Finished = s.Finished,
                Rows = s.Rows,
                Countdown = s.Countdown,
            })
            .ToList();
        data.GoldenLadders = Definition
            .GoldenLadders.Select((ladder, index) => new GoldenLadderData
            {
                Index = index,
                Remaining = _goldenLadders[ladder].Remaining,
                Armed = _goldenLadders[ladder].Armed,
            })
            .ToList();
        foreach (KeyValuePair<int, RoomMap> room in _rooms)
        {
            TerrainKind[] cells = room.Value.Snapshot();
            data.RoomCells[room.Key] = cells.Select(cell => (int)cell).ToArray();
        }
        return data;
    }

    public void RestoreFrom(StageSessionData data)
    {
        // RestoreFrom expects a session built from the same StageDefinition. StageNumber is not
        // compared, and entries are matched by room, position or index.
        CurrentRoom = data.CurrentRoom;
        Score = data.Score;
        _extraLifeThreshold = data.ExtraLifeThreshold;
        TickCount = data.TickCount;
        DoorOpen = data.DoorOpen;
        DoorFrame = data.DoorFrame;
        Exit = data.Exit;
        ClearStep = data.ExitStep;
        CurtainBands = data.CurtainBands;
        _digTimer = data.DigTimer;
        _digStage = data.DigStage;
        if (data.Crumble is not null)
        {
            DigCrumbleData c = data.Crumble;
            Crumble = new DigCrumble(c.X, c.Y, c.Floor, c.Stage, c.FacingRight);
        }
        else
        {
            Crumble = null;
        }
        Player.X = data.Player.X;
        Player.Y = data.Player.Y;
        Player.Facing = data.Player.Facing;
        Player.State = data.Player.State;
        Player.Holding = data.Player.Holding;
        Player.StateTick = data.Player.StateTick;
        Player.StepCounter = data.Player.StepCounter;
        Player.Pose = data.Player.Pose;
        Player.JumpDirection = data.Player.JumpDirection;
        Player.XFraction = data.Player.XFraction;
        Player.YFraction = data.Player.YFraction;
        Player.VelocityY = data.Player.VelocityY;
        Player.AnimPhase = data.Player.AnimPhase;
        Player.AnimTimer = data.Player.AnimTimer;

        _soulStones.Clear();
        foreach (StagePoint s in data.SoulStones)
        {
            _soulStones.Add(s);
        }
        Items.Clear();
        foreach (FloorItemData item in data.Items)
        {
            Items.Add(
                new FloorItem
                {
                    Kind = item.Kind,
                    Room = item.Room,
                    X = item.X,
                    Y = item.Y,
                }
            );
        }
        Enemies.Clear();
        foreach (EnemyData saved in data.Enemies)
        {
            Enemies.Add(
                new Enemy
                {
                    Kind = saved.Kind,
                    CoffinIndex = saved.CoffinIndex,
                    Room = saved.Room,
                    X = saved.X,
                    XFraction = saved.XFraction,
                    Y = saved.Y,
                    Facing = saved.Facing,
                    State = saved.State,
                    Timer = saved.Timer,
                    ArcTick = saved.ArcTick,
                    ClimbTargetY = saved.ClimbTargetY,
                    Tick = saved.Tick,
                    Frame = saved.Frame,
                    Vanishing = saved.Vanishing,
                    Phase = saved.Phase,
                    Dir = saved.Dir,
                    SavedDir = saved.SavedDir,
                    YFraction = saved.YFraction,
                    SpeedY = saved.SpeedY,
                    SpeedX = saved.SpeedX,
                    Moving = saved.Moving,
                    Bumps = saved.Bumps,
                    RollCycles = saved.RollCycles,
                    FallTicks = saved.FallTicks,
                    RockCell = saved.RockCellCol.HasValue && saved.RockCellRow.HasValue
                        ? (saved.RockCellCol.Value, saved.RockCellRow.Value)
                        : null,
                    Yellow = saved.Yellow,
                    HopX = saved.HopX,
                    HopLow = saved.HopLow,
                    LastLadder = saved.LastLadder,
                    Reversals = saved.Reversals,
                    Hops = saved.Hops,
                    Flags = saved.Flags,
                }
            );
        }
        Projectiles.Clear();
        foreach (ProjectileData saved in data.Projectiles)
        {
            Projectiles.Add(
                new Projectile
                {
                    Kind = saved.Kind,
                    X = saved.X,
                    Y = saved.Y,
                    Room = saved.Room,
                    Facing = saved.Facing,
                    Phase = saved.Phase,
                    Anim = saved.Anim,
                    Step = saved.Step,
                    Timer = saved.Timer,
                    HitLocked = saved.HitLocked,
                }
            );
        }
        // Coffins missing from the data keep their current state.
        foreach (CoffinData cd in data.Coffins)
        {
            Coffin? coffin = Coffins.FirstOrDefault(x =>
                x.Position.Room == cd.Room
                && x.Position.X == cd.X
                && x.Position.Y == cd.Y
            );
            if (coffin is not null)
            {
                coffin.Cooldown = cd.Cooldown;
                coffin.Armed = cd.Armed;
                coffin.Open = cd.Open;
                coffin.Look = cd.Look;
            }
        }
        foreach (RotatingDoorData rd in data.RotatingDoors)
        {
            MechanismDefinition? door = _mechanismStates.Keys.FirstOrDefault(k =>
                k.Position.Room == rd.Room
                && k.Position.X == rd.X
                && k.Position.Y == rd.Y
            );
            if (
                door is not null
                && _mechanismStates.TryGetValue(door, out MechanismRotationState? state)
            )
            {
                state.Phase = rd.Phase;
                state.Timer = rd.Timer;
                state.Pushing = rd.Pushing;
                state.Right = rd.Right;
                state.PushRight = rd.PushRight;
            }
        }
        foreach (TrapData td in data.Traps)
        {
            MechanismDefinition? trapDef = _traps.Keys.FirstOrDefault(k =>
                k.Position.Room == td.Room
                && k.Position.X == td.X
                && k.Position.Y == td.Y
            );
            if (trapDef is not null && _traps.TryGetValue(trapDef, out TrapState? trap))
            {
                trap.Armed = td.Armed;
                trap.WasArmed = td.WasArmed;
                trap.Count = td.Count;
                trap.Spent = td.Spent;
            }
        }
        // Only saved walls are rebuilt. Any other FallingWall gets fresh state the next time
        // UpdateFallingWalls runs.
        _fallingWalls.Clear();
        foreach (FallingWallData saved in data.FallingWalls)
        {
            MechanismDefinition? wall = Definition.Mechanisms.FirstOrDefault(m =>
                m.Kind == MechanismKind.FallingWall
                && m.Position.Room == saved.Room
                && m.Position.X == saved.X
                && m.Position.Y == saved.Y
            );
            if (wall is not null)
            {
                _fallingWalls[wall] = new FallingWallData
                {
                    Room = saved.Room,
                    X = saved.X,
                    Y = saved.Y,
                    Triggered = saved.Triggered,
                    Finished = saved.Finished,
                    Rows = saved.Rows,
                    Countdown = saved.Countdown,
                };
            }
        }
        foreach (KeyValuePair<int, int[]> cells in data.RoomCells)
        {
            if (_rooms.TryGetValue(cells.Key, out RoomMap? map))
            {
                TerrainKind[] terrain = cells.Value.Select(v => (TerrainKind)v).ToArray();
                map.RestoreCells(terrain);
            }
        }
        // Every ladder is reset to two uses before the saved values are applied, and saved counts
        // are clamped to 0 to 2.
        foreach (GoldenLadderState state in _goldenLadders.Values)
        {
            state.Remaining = 2;
            state.Armed = false;
        }
        foreach (GoldenLadderData saved in data.GoldenLadders)
        {
            if (saved.Index >= 0 && saved.Index < Definition.GoldenLadders.Count)
            {
                GoldenLadderState state = _goldenLadders[Definition.GoldenLadders[saved.Index]];
                state.Remaining = Math.Clamp(saved.Remaining, 0, 2);
                state.Armed = saved.Armed;
            }
        }
        // A pulse left from before the restore must not use up a restored ladder on the next tick.
        _goldenPulse = false;
        // This runs last, after the cells are restored. Every rock mark is cleared, then movable
        // blocks and rocks holding cells are marked again at their restored positions.
        foreach (RoomMap map in _rooms.Values)
        {
            map.ClearRock();
        }
        foreach (Enemy block in Enemies.Where(e => e.Kind == EnemyKind.MovableBlock))
        {
            MarkBlock(block, true);
        }
        // Rocks take their marks straight from RockCell instead of going through PlaceRock, so a
        // restore never runs a crush check or starts a vanish.
        foreach (Enemy rock in Enemies)
        {
            if (rock.RockCell is (int gx, int gy))
            {
                RoomMap rockMap = _rooms[rock.Room];
                for (int i = 0; i < 4; i++)
                {
                    rockMap.SetRock(gx + (i & 1), gy + (i >> 1), true);
                }
            }
        }
    }
}
