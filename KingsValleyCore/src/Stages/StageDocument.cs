/*
 * Copies a compiled stage into editable per-room cell arrays and object lists, applies editor
 * operations to them, and rebuilds a definition with ToDefinition. Cells are stored row-major at
 * row*Columns+column, room numbers are 1-based into _rooms, and object positions are pixels at 8
 * per cell. Mechanisms stamp wall cells into the terrain when placed and clear them when moved or
 * erased, so terrain and the mechanism list stay consistent only when changed through these
 * methods. A golden ladder is both ladder terrain and a record in GoldenLadders.
 */
using System.Linq;

namespace KingsValley.Core.Stages;

/// <summary>
/// Editable identity for one authored object. Player start and exit are singletons, so they use an
/// index of zero; lists use their original compiled order.
/// </summary>
public readonly record struct StageObject(StageObjectKind Kind, int Index = 0);

/// <summary>
/// Mutable, validated view of a compiled stage. The compiled model remains separate and immutable.
/// Rooms are 32 x 24 tiles and room numbers are 1-64.
/// </summary>
public sealed class StageDocument
{
    public const int Columns = 32, Rows = 24, MaximumRooms = 64;
    /// <summary>
    /// One flat cell array per room, where room n is at index n-1. RoomGrid holds these room
    /// numbers, with 0 marking an empty slot.
    /// </summary>
    private readonly List<TerrainKind[]> _rooms;

    /// <summary>
    /// The grid and the cell arrays are cloned, and the object collections are copied into new
    /// lists, so edits here leave the compiled stage's own arrays and lists untouched.
    /// </summary>
    private StageDocument(StageDefinition stage)
    {
        Number = stage.Number; Pyramid = stage.Pyramid; Music = stage.MusicIndex;
        RoomGrid = (int[,])stage.RoomGrid.Clone();
        _rooms = stage.Rooms.Select(r => (TerrainKind[])r.Cells.Clone()).ToList();
        // A stage with no rooms gets one blank room. Without it, the clamps below would call
        // Math.Clamp with a minimum of 1 above a maximum of 0, and that throws.
        if (_rooms.Count == 0) _rooms.Add(new TerrainKind[Columns*Rows]);
        Ladders = stage.Ladders.ToList();
        GoldenLadders = stage.GoldenLadders.ToList();
        // An out-of-range start room is pulled into 1..RoomCount; for example, room 70 in a
        // three-room stage becomes room 3.
        PlayerStart = stage.PlayerStart with { Room = Math.Clamp(stage.PlayerStart.Room,1,_rooms.Count) };
        ExitDoor = stage.ExitDoor with { Position = stage.ExitDoor.Position with { Room = Math.Clamp(stage.ExitDoor.Position.Room,1,_rooms.Count) } };
        SoulStones = stage.SoulStones.ToList(); Items = stage.Items.ToList(); Coffins = stage.Coffins.ToList(); Mechanisms = stage.Mechanisms.ToList();
    }
    public static StageDocument From(StageDefinition stage) => new(stage);
    public int Number{get;set;} public int Pyramid{get;set;} public int Music{get;set;}
    public int[,] RoomGrid{get;} public int RoomCount => _rooms.Count;
    public List<LadderDefinition> Ladders{get;} public List<LadderDefinition> GoldenLadders{get;}
    public StagePoint PlayerStart{get;set;} public DoorDefinition ExitDoor{get;set;}
    public List<StagePoint> SoulStones{get;} public List<ItemDefinition> Items{get;}
    public List<CoffinDefinition> Coffins{get;} public List<MechanismDefinition> Mechanisms{get;}
    /// <summary>
    /// Takes a 1-based room number; the returned array is the live storage, so writes to it change
    /// the document.
    /// </summary>
    public TerrainKind[] Cells(int room)=>_rooms[room-1];
    /// <summary>
    /// For example, column 5 in row 2 reads index 2*32+5 = 69.
    /// </summary>
    public TerrainKind CellAt(int room,int column,int row)=>_rooms[room-1][row*Columns+column];

    /// <summary>
    /// Ladders is always emitted empty, and only golden ladders that are still intact are kept.
    /// RoomGrid and the cell arrays are passed by reference, so later edits to this document also
    /// show in the returned definition.
    /// </summary>
    public StageDefinition ToDefinition()=>new()
    { Number=Number, SourcePyramid=Pyramid, SourceMusicIndex=Music, RoomGrid=RoomGrid,
      Rooms=_rooms.Select((cells,index)=>new RoomDefinition{Index=index+1,Cells=cells}).ToList(), Ladders=[], GoldenLadders=GoldenLadders.Where(IsIntactGoldenLadder).ToList(), Items=Items.ToList(),
      SoulStones=SoulStones.ToList(), ExitDoor=ExitDoor, Coffins=Coffins.ToList(), Mechanisms=Mechanisms.ToList(), PlayerStart=PlayerStart };


    /// <summary>
    /// A golden ladder is kept in the saved model only while both of its terrain columns are still
    /// ladder cells; painting over one side drops it.
    /// </summary>
    private bool IsIntactGoldenLadder(LadderDefinition g) =>
        g.Room>=1 && g.Room<=_rooms.Count && g.Column>=0 && g.Column<=Columns-2 && g.Row>=0 && g.Length>=1 && g.Row+g.Length<=Rows &&
        Enumerable.Range(0,g.Length).All(y => CellAt(g.Room,g.Column,g.Row+y) == TerrainKind.Ladder && CellAt(g.Room,g.Column+1,g.Row+y) == TerrainKind.Ladder);
    /// <summary>
    /// Returns 0 when the slot is outside the 8x8 grid, already holds a room, or 64 rooms exist.
    /// Otherwise it adds a room with a two-cell wall border and returns its number. For example,
    /// with 3 rooms, AddRoom(4,1) sets RoomGrid[1,4]=4 and returns 4.
    /// </summary>
    public int AddRoom(int gridX,int gridY)
    {
        if (gridX<0||gridX>=8||gridY<0||gridY>=8||RoomGrid[gridY,gridX]!=0||_rooms.Count>=MaximumRooms) return 0;
        var cells=new TerrainKind[Columns*Rows];
        for(int row=0;row<Rows;row++)for(int column=0;column<Columns;column++)
            cells[row*Columns+column]=column<2||column>=Columns-2||row<2||row>=Rows-2?TerrainKind.Wall:TerrainKind.Empty;
        _rooms.Add(cells); RoomGrid[gridY,gridX]=_rooms.Count; return _rooms.Count;
    }
    /// <summary>
    /// The rectangle is clipped to the room. For example, column -1 with width 3 paints only
    /// columns 0 and 1, and a width or height of zero paints nothing.
    /// </summary>
    public void PaintTerrain(int room,int column,int row,int width,int height,TerrainKind kind)
    {
        var cells=Cells(room); for(int y=Math.Max(0,row);y<Math.Min(Rows,row+height);y++)for(int x=Math.Max(0,column);x<Math.Min(Columns,column+width);x++) cells[y*Columns+x]=kind;
    }
    /// <summary>
    /// Performs a 4-connected flood fill that replaces the start cell's kind. The early return when
    /// the start cell already has the new kind is required: otherwise every filled cell would still
    /// match and be enqueued again forever. Each cell changes at most once, because after it is set
    /// it no longer matches.
    /// </summary>
    public bool Fill(int room,int column,int row,TerrainKind kind)
    {
        var cells=Cells(room); var match=cells[row*Columns+column]; if(match==kind) return false;
        var queue=new Queue<(int,int)>(); queue.Enqueue((column,row));
        while(queue.TryDequeue(out var p)) if(p.Item1>=0&&p.Item1<Columns&&p.Item2>=0&&p.Item2<Rows&&cells[p.Item2*Columns+p.Item1]==match)
            {cells[p.Item2*Columns+p.Item1]=kind;queue.Enqueue((p.Item1-1,p.Item2));queue.Enqueue((p.Item1+1,p.Item2));queue.Enqueue((p.Item1,p.Item2-1));queue.Enqueue((p.Item1,p.Item2+1));}
        return true;
    }
    /// <summary>
    /// Clears one cell and removes every object whose footprint covers that cell.
    /// </summary>
    public void Erase(int room,int column,int row)
    {
        var cells=Cells(room); var old=cells[row*Columns+column]; cells[row*Columns+column]=TerrainKind.Empty;
        // Ladders are two cells wide, so the partner cell is cleared too. The left neighbour is
        // tried first.
        if(old==TerrainKind.Ladder)
        {
            if(column>0&&cells[row*Columns+column-1]==TerrainKind.Ladder) cells[row*Columns+column-1]=TerrainKind.Empty;
            else if((column+1)<Columns&&cells[row*Columns+column+1]==TerrainKind.Ladder) cells[row*Columns+column+1]=TerrainKind.Empty;
        }
        SoulStones.RemoveAll(s=>s.Room==room&&StageFootprints.SoulStone(s).OverlapsCell(column,row));
        Items.RemoveAll(i=>i.Position.Room==room&&StageFootprints.Item(i).OverlapsCell(column,row));
        Coffins.RemoveAll(c=>c.Position.Room==room&&StageFootprints.Coffin(c).OverlapsCell(column,row));
        // ToArray takes a snapshot before removing, since removing from Mechanisms while the Where
        // query is still enumerating it would throw. Each removed mechanism also gives back its
        // wall cells.
        foreach(var mechanism in Mechanisms.Where(m=>m.Position.Room==room&&StageFootprints.Mechanism(m).OverlapsCell(column,row)).ToArray()) {Mechanisms.Remove(mechanism);ClearWallCells(mechanism);}
    }
    /// <summary>
    /// Y is clamped to 8..168 pixels, and ObjectX keeps X at or below 240.
    /// </summary>
    public void PlacePlayer(int room,int column,int row){ PlayerStart=new StagePoint(room,ObjectX(column),Math.Clamp(ObjectY(row),8,168)); }
    /// <summary>
    /// Keeps a 32-pixel door inside the room. For example, column 31 gives ObjectX 240, which is
    /// capped at 256-32 = 224.
    /// </summary>
    public void PlaceExitDoor(int room,int column,int row){ ExitDoor=ExitDoor with{Position=new StagePoint(room,Math.Min(ObjectX(column),Columns*8-32),Math.Min(ObjectY(row),Rows*8-32))}; }
    public bool PlaceSoulStone(int room,int column,int row)
    {
        // A stone already at the same pixel is removed first. Placing onto an existing stone
        // therefore still succeeds when the list holds 16.
        int x=ObjectX(column),y=ObjectY(row); SoulStones.RemoveAll(p=>p.Room==room&&p.X==x&&p.Y==y);
        // The list is capped at 16 stones, and the method returns false when the cap blocks the
        // placement.
        if(SoulStones.Count>=16) return false; SoulStones.Add(new StagePoint(room,x,y)); return true;
    }
    public void PlaceItem(int room,int column,int row,ItemKind kind)
    {
        // An item at the same pixel is replaced. Unlike soul stones, there is no count limit.
        int x=ObjectX(column),y=ObjectY(row); Items.RemoveAll(p=>p.Position.Room==room&&p.Position.X==x&&p.Position.Y==y); Items.Add(new ItemDefinition(kind,new StagePoint(room,x,y)));
    }
    public void PlaceEnemy(int room,int column,int row,EnemyKind kind,int level)
    {
        // Coffins use the same 8..168 vertical clamp as the player start, and one at the same
        // pixel is replaced.
        int x=ObjectX(column),y=Math.Clamp(ObjectY(row),8,168); Coffins.RemoveAll(p=>p.Position.Room==room&&p.Position.X==x&&p.Position.Y==y);
        Coffins.Add(new CoffinDefinition(new StagePoint(room,x,y),kind,level));
    }
    public void PlaceMechanism(int room,int column,int row,MechanismPreset preset,int height)
    {
        height=Math.Clamp(height,1,Rows);
        // A temporary ladder becomes a golden ladder: two columns of ladder terrain plus a record,
        // which replaces any record with the same top-left cell. For example, column 31, row 20
        // and height 6 give col 30 and top 18.
        if(preset==MechanismPreset.TemporaryLadder)
        {
            int col=Math.Min(column,Columns-2),top=Math.Min(row,Rows-height);
            PaintTerrain(room,col,top,2,height,TerrainKind.Ladder); GoldenLadders.RemoveAll(g=>g.Room==room&&g.Column==col&&g.Row==top); GoldenLadders.Add(new LadderDefinition(room,col,top,height)); return;
        }
        var kind=preset is MechanismPreset.DoorLeftRight or MechanismPreset.DoorRightLeft ? MechanismKind.RotatingDoor : preset is MechanismPreset.TrapLeftRight or MechanismPreset.TrapRightLeft ? MechanismKind.Unknown2 : preset==MechanismPreset.FallingWall ? MechanismKind.FallingWall : preset==MechanismPreset.FloorTrap ? MechanismKind.Unknown4 : MechanismKind.MovableBlock;
        // Width and height are in cells. Only a falling wall uses the requested height.
        int width=kind==MechanismKind.Unknown4?4:kind==MechanismKind.FallingWall?1:2, mechanismHeight=kind==MechanismKind.FallingWall?height:(kind is MechanismKind.Unknown2 or MechanismKind.MovableBlock?2:1);
        // Snaps the position to the cell grid and pulls it back so the whole footprint stays
        // inside the room.
        int x=Math.Min(column,Columns-width)*8,y=Math.Min(row,Rows-mechanismHeight)*8;
        Mechanisms.RemoveAll(m=>m.Position.Room==room&&m.Position.X==x&&m.Position.Y==y);
        // The two trailing arguments are the only difference between the right-to-left door and
        // trap presets and their left-to-right counterparts.
        var mechanism=new MechanismDefinition(kind,new StagePoint(room,x,y),width,mechanismHeight,preset==MechanismPreset.DoorRightLeft?3:0,preset==MechanismPreset.TrapRightLeft?1:0);
        Mechanisms.Add(mechanism); WriteWallCells(mechanism);
    }

    /// <summary>
    /// Returns a hit in a fixed order: enemies, items, mechanisms, soul stones, the player start,
    /// then the exit. Within each list the highest index wins, so the most recently added
    /// overlapping object is chosen. Returns null when nothing covers the cell.
    /// </summary>
    public StageObject? ObjectAt(int room,int column,int row)
    {
        bool At(PixelRect area) => area.OverlapsCell(column,row);
        int index=Coffins.FindLastIndex(c=>c.Position.Room==room&&At(StageFootprints.Coffin(c)));
        if(index>=0) return new StageObject(StageObjectKind.Enemy,index);
        index=Items.FindLastIndex(i=>i.Position.Room==room&&At(StageFootprints.Item(i)));
        if(index>=0) return new StageObject(StageObjectKind.Item,index);
        index=Mechanisms.FindLastIndex(m=>m.Position.Room==room&&At(StageFootprints.Mechanism(m)));
        if(index>=0) return new StageObject(StageObjectKind.Mechanism,index);
        index=SoulStones.FindLastIndex(s=>s.Room==room&&At(StageFootprints.SoulStone(s)));
        if(index>=0) return new StageObject(StageObjectKind.SoulStone,index);
        if(PlayerStart.Room==room&&At(StageFootprints.PlayerStart(PlayerStart))) return new StageObject(StageObjectKind.PlayerStart,0);
        if(ExitDoor.Position.Room==room&&At(StageFootprints.ExitDoor(ExitDoor))) return new StageObject(StageObjectKind.ExitDoor,0);
        return null;
    }
    /// <summary>
    /// Any kind not listed explicitly is read from Mechanisms. The index must still be valid for
    /// its list.
    /// </summary>
    public StagePoint PositionOf(StageObject target)=>target.Kind switch
    {
        StageObjectKind.PlayerStart=>PlayerStart, StageObjectKind.ExitDoor=>ExitDoor.Position,
        StageObjectKind.SoulStone=>SoulStones[target.Index], StageObjectKind.Item=>Items[target.Index].Position,
        StageObjectKind.Enemy=>Coffins[target.Index].Position, _=>Mechanisms[target.Index].Position
    };
    /// <summary>
    /// Takes pixel coordinates and clamps them per kind, then returns the stored position. For
    /// example, a player start moved to x=300 lands at 256-16 = 240.
    /// </summary>
    public StagePoint Move(StageObject target,int room,int x,int y)
    {
        StagePoint At(int maxX,int minY,int maxY)=>new(room,Math.Clamp(x,0,maxX),Math.Clamp(y,minY,maxY));
        if(room<1||room>_rooms.Count) throw new ArgumentOutOfRangeException(nameof(room));
        switch(target.Kind)
        {
        case StageObjectKind.PlayerStart: return PlayerStart=At(Columns*8-16,8,168);
        case StageObjectKind.ExitDoor:
            var exit=At(Columns*8-ExitDoor.WidthCells*8,0,Rows*8-ExitDoor.HeightCells*8);
            ExitDoor=ExitDoor with{Position=exit}; return exit;
        case StageObjectKind.SoulStone: return SoulStones[target.Index]=At(Columns*8-16,0,176);
        case StageObjectKind.Item:
            var item=At(Columns*8-16,0,176); Items[target.Index]=Items[target.Index] with{Position=item}; return item;
        case StageObjectKind.Enemy:
            var enemy=At(Columns*8-16,8,168); Coffins[target.Index]=Coffins[target.Index] with{Position=enemy}; return enemy;
        default:
            var old=Mechanisms[target.Index];
            var mechanism=At(Columns*8-old.WidthCells*8,0,Rows*8-old.HeightCells*8);
            // Old wall cells are cleared before the new ones are written. In the reverse order,
            // any cells shared by the old and new footprints would end up empty.
            ClearWallCells(old);var moved=old with{Position=mechanism};Mechanisms[target.Index]=moved;WriteWallCells(moved);return mechanism;
        }
    }

    /// <summary>
    /// Copies a cell rectangle from another definition's room, clipping only at this room's right
    /// and bottom edges. Objects whose cell lies inside the source rectangle are shifted by the
    /// same offset, and each one replaces any object at the target pixel.
    /// </summary>
    public void Paste(StageDefinition source,int sourceRoom,int left,int top,int width,int height,int room,int column,int row)
    {
        var sourceCells=source.Rooms[sourceRoom-1].Cells; var destination=Cells(room);
        for(int y=0;y<height&&row+y<Rows;y++)for(int x=0;x<width&&column+x<Columns;x++)
            destination[(row+y)*Columns+column+x]=sourceCells[(top+y)*Columns+left+x];
        // Converts the offset to pixels; for example, left 2 pasted at column 10 gives dx = 64.
        int dx=(column-left)*8, dy=(row-top)*8;
        bool Inside(StagePoint p)=>p.Room==sourceRoom&&p.X/8>=left&&p.X/8<left+width&&p.Y/8>=top&&p.Y/8<top+height;
        bool Clamped(StagePoint p,int maxX,int maxY)=>p.X+dx>=0&&p.X+dx<=maxX&&p.Y+dy>=0&&p.Y+dy<=maxY;
        StagePoint Move(StagePoint p)=>new(room,p.X+dx,p.Y+dy);
        foreach(var item in source.Items.Where(i=>Inside(i.Position)&&Clamped(i.Position,Columns*8-16,Rows*8-16))) {var p=Move(item.Position);Items.RemoveAll(i=>SamePoint(i.Position,p));Items.Add(item with{Position=p});}
        foreach(var coffin in source.Coffins.Where(c=>Inside(c.Position)&&Clamped(c.Position,Columns*8-16,Rows*8-16))) {var p=Move(coffin.Position);Coffins.RemoveAll(c=>SamePoint(c.Position,p));Coffins.Add(coffin with{Position=p});}
        foreach(var mechanism in source.Mechanisms.Where(m=>Inside(m.Position)&&Clamped(m.Position,Columns*8-m.WidthCells*8,Rows*8-m.HeightCells*8))) {var p=Move(mechanism.Position);Mechanisms.RemoveAll(m=>SamePoint(m.Position,p));Mechanisms.Add(mechanism with{Position=p});}
        // Stones beyond the 16-stone limit are dropped without any signal.
        foreach(var s in source.SoulStones.Where(p=>Inside(p)&&Clamped(p,Columns*8-16,Rows*8-16))) {var p=Move(s);SoulStones.RemoveAll(x=>SamePoint(x,p));if(SoulStones.Count<16) SoulStones.Add(p);}
        // A ladder is pasted only if its top cell is inside the rectangle and the moved ladder
        // fits the room. Existing records are not replaced.
        foreach(var ladder in source.GoldenLadders.Where(g=>g.Room==sourceRoom&&g.Column>=left&&g.Column<left+width&&g.Row>=top&&g.Row<top+height)) {int col=ladder.Column+dx/8,ladderRow=ladder.Row+dy/8; if(col>=0&&col<=Columns-2&&ladderRow>=0&&ladderRow+ladder.Length<=Rows) GoldenLadders.Add(ladder with{Room=room,Column=col,Row=ladderRow});}
        if(Inside(source.PlayerStart)&&Clamped(source.PlayerStart,Columns*8-32,Rows*8-32)) PlayerStart=Move(source.PlayerStart);
        if(Inside(source.ExitDoor.Position)&&Clamped(source.ExitDoor.Position,Columns*8-32,Rows*8-32)) ExitDoor=ExitDoor with{Position=Move(source.ExitDoor.Position)};
    }

    private void WriteWallCells(MechanismDefinition mechanism)
    {
        var cells=Cells(mechanism.Position.Room);foreach (var(column,row)in StageFootprints.MechanismWallCells(mechanism))
            cells[row*Columns+column]=TerrainKind.Wall;
    }

    /// <summary>
    /// Only cells that are still walls are cleared, so terrain painted over with another kind is
    /// kept.
    /// </summary>
    private void ClearWallCells(MechanismDefinition mechanism)
    {
        var cells=Cells(mechanism.Position.Room); foreach (var(column,row)in StageFootprints.MechanismWallCells(mechanism))
            if(cells[row*Columns+column]==TerrainKind.Wall) cells[row*Columns+column]=TerrainKind.Empty;
    }

    /// <summary>
    /// Caps the column at 30 so a two-cell object fits; for example, column 31 becomes 240 pixels.
    /// </summary>
    private static int ObjectX(int column)=>Math.Min(column,Columns-2)*8;
    private static int ObjectY(int row)=>Math.Min(row,Rows-2)*8;
    /// <summary>
    /// Compares only the room and pixel position, ignoring every other field.
    /// </summary>
    internal static bool SamePoint(StagePoint a,StagePoint b)=>a.Room==b.Room&&a.X==b.X&&a.Y==b.Y;
}
