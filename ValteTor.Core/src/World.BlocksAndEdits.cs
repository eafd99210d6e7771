/*
 * Stores and reads the blocks of the loaded region: loaded chunks sit in a dictionary keyed by
 * packed chunk coordinates, and two more dictionaries keyed the same way map a local block index
 * to a block byte, one for recorded edits and one for the natural blocks that generation stamped
 * over. Set writes into a loaded chunk, records the change through RecordEdit, touches
 * neighbouring chunks when the block lies on a chunk border or when light is involved, and then
 * raises notifications. SetTransient makes the same chunk write and border touches but records and
 * raises nothing. Get reads loaded chunks only, while TryGetKnownBlock falls back to edits, then
 * baseline, then known circuit cells. ReapplyEdits writes the baseline first and the edits second,
 * so a recorded edit wins at any shared index.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace ValteTor.Core;

/// <summary>The loaded region around the player. Implements <see cref="IBlockSink"/> so an editor
/// command can stamp without knowing anything about chunks.</summary>
public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Settable mapping from an int to a height, defaulting to ChessVenuePlan.StartHeight; callers
    /// can replace it after construction.
    /// </summary>
    internal System.Func<int, float> ChessPieceHeightAt
    {
        get; set;
    } = ChessVenuePlan.StartHeight;
    private AreaFrame[] _areaFrames = Array.Empty<AreaFrame>();
    private List<DeviceCollider> _deviceColliders = new List<DeviceCollider>();
    private List<DeviceCollider> _nextDeviceColliders = new List<DeviceCollider>();
    private readonly Dictionary<long, List<int>> _deviceColliderBins = new Dictionary<long, List<int>>();
    private readonly List<List<int>> _deviceColliderBinPool = new List<List<int>>();
    private readonly HashSet<long> _circuitWaterPads = new HashSet<long>();
    /// <summary>
    /// A fresh GUID per World instance in "N" format, which is 32 hex digits with no hyphens, so
    /// two worlds never share a token.
    /// </summary>
    private readonly string _cityEditToken = Guid.NewGuid().ToString("N");
    private string _cityOwnModelColliderRevision = "base";
    private Dictionary<string, CityOwnModelColliderDefinition> _cityOwnModelColliders = new Dictionary<string, CityOwnModelColliderDefinition>(StringComparer.Ordinal);
    private Dictionary<string, (Vector3 Min, Vector3 Max)[]> _cityOwnModelColliderBoxes = new Dictionary<string, (Vector3, Vector3)[]>(StringComparer.Ordinal);
    private readonly Dictionary<long, Chunk> _chunks = new();
    private readonly Dictionary<long, CircuitCell> _knownCircuitCells = new Dictionary<long, CircuitCell>();
    private readonly Dictionary<long, CircuitCell> _naturalCircuitCells = new Dictionary<long, CircuitCell>();
    /// <summary>
    /// Defaults in chunks; SetRadius replaces both and keeps the keep radius 4 chunks beyond the
    /// load radius.
    /// </summary>
    private int _loadR = 14, _keepR = 18;

    /// <summary>
    /// Chunk key from Key, then local index from LocalIdx, then the block as a byte. RecordEdit
    /// drops an entry once its block matches the generated baseline again and removes a chunk's
    /// dictionary when it empties.
    /// </summary>
    private readonly Dictionary<long, Dictionary<int, byte>> _edits = new();
    /// <summary>The natural block recorded where generation stamped over terrain. Shares the compact local-index/block representation of <see cref="_edits"/>.</summary>
    private readonly Dictionary<long, Dictionary<int, byte>> _generatedBaseline = new Dictionary<long, Dictionary<int, byte>>();
    /// <summary>
    /// Each entry is an inclusive-looking min/max X and Z rectangle; it starts empty.
    /// </summary>
    private (int MinX, int MaxX, int MinZ, int MaxZ)[] _stampedEditAreas = Array.Empty<(int, int, int, int)>();
    private readonly List<long> _toRemove = new();
    private readonly List<TownTraffic> _takenCranes = new List<TownTraffic>();
    private readonly List<PlanetarySurfaceChart> _surfaceCharts = new(2);
    private readonly Dictionary<long,PlanetarySurfaceChart> _surfaceChartChunks=new();
    private readonly Dictionary<long,int> _surfaceChartHeights=new();
    private readonly List<PlanetarySurfaceChart> _addressCharts = new(3);
    private readonly Dictionary<(string ClearanceId,int Y),(Vector3 Min,Vector3 Max)[]> _aircraftCollisionProfiles =
        new Dictionary<(string,int),(Vector3,Vector3)[]>();
    private int _aircraftCollisionInstall = -1;
    private readonly List<int> _planeArrivals=new List<int>();
    private readonly List<LifeActor> _beachWalkers=new List<LifeActor>();
    private int _doorExtentInstall=-1;
    private int _townBuiltFor=-1;
    private readonly HashSet<int> _openTownDoors=new HashSet<int>();
    private readonly HashSet<long> _removedTownParts=new HashSet<long>();
    private Dictionary<int,List<int>> _townDoorBoxes=new Dictionary<int,List<int>>();
    private readonly HashSet<long> _drivenTownParts=new HashSet<long>();
    private Dictionary<long,int> _parkedHomeIndex=new Dictionary<long,int>();
    private int[] _parkedHomeMarks=Array.Empty<int>();
    private int _parkedHomesInstall=-1;
    private readonly HashSet<int> _overlapBoxes=new HashSet<int>();
    private readonly HashSet<int> _overlapBoxesNow=new HashSet<int>();
    private int _brigadeFireSeen=-1,_brigadeFire=-1;
    private readonly List<RealTownFire> _townFires=new List<RealTownFire>();
    private float _townFireClock=75f;
    private int _townFireLast=-1;
    private readonly Dictionary<string,Vector3> _townFireRoofs=new Dictionary<string,Vector3>();
    private readonly List<LifeActor> _fireWatchers=new List<LifeActor>();
    private readonly List<(float Far,LifeActor Who)> _watchNewcomers=new List<(float,LifeActor)>();
    private readonly List<Vector3> _watchSpots=new List<Vector3>();
    private readonly List<bool> _watchSpotTaken=new List<bool>();
    private int _watchFireSeen=-1;
    private readonly List<LifeActor> _friendsWalkers=new List<LifeActor>();
    private readonly Dictionary<World.TownTraffic,World.HorseGait> _horseGaits=new Dictionary<World.TownTraffic,World.HorseGait>();
    private readonly List<LifeActor> _indyWalkers=new List<LifeActor>();
    private (int X,int Z)[] _rideSlots=Array.Empty<(int,int)>();
    private int _signatureRevision=-1,_signatureInstall=-1;
    private readonly List<TownSpot> _townSpots=new List<TownSpot>();
    private int _townSpotsBuiltFor=-1;
    private readonly Dictionary<long,int[]> _townSpotCells=new Dictionary<long,int[]>();
    private readonly List<int> _townSpotNear=new List<int>();
    private readonly int[] _townSeated={-1,-1,-1,-1,-1};
    private readonly List<LifeActor> _life=new List<LifeActor>();
    private readonly List<RealTownLifePose> _lifePoses=new List<RealTownLifePose>();
    private int _lifeBuiltFor=-1;
    private readonly List<LifeActor> _lifeWalkers=new List<LifeActor>();
    private readonly List<LifeActor> _lifeDogs=new List<LifeActor>();
    private readonly List<LifeActor> _lifePigeons=new List<LifeActor>();
    private readonly List<LifeActor> _lifeDucks=new List<LifeActor>();
    private readonly List<LifeActor> _lifeBalloons=new List<LifeActor>();
    private readonly List<LifeActor> _lifeFixed=new List<LifeActor>();
    private uint _lifeRandom=0x9e3779b9u;
    private readonly List<Vector3> _lifeDuckTrail=new List<Vector3>();
    private readonly Vector3[] _lifeBalloonHand=new Vector3[5];
    private readonly bool[] _lifeBalloonHeld=new bool[5];
    private readonly float[] _lifeBalloonFree=new float[5];
    private readonly float[] _lifeBalloonYaw=new float[5];
    private readonly List<LifeGoalState> _lifeGoals=new List<LifeGoalState>();
    private readonly Dictionary<LifeActor,LifeGoalState> _lifeGoalOf=new Dictionary<LifeActor,LifeGoalState>();
    private readonly List<(int Group,int Slot)> _footballPlayers=new List<(int,int)>();
    private readonly List<(int See,int Path)> _fetchesDone=new List<(int,int)>();
    private readonly Dictionary<(int Path,int Cell),List<LifeGoalState>> _goalQueues=new Dictionary<(int,int),List<LifeGoalState>>();
    private readonly Dictionary<LifeActor,LifeAgenda> _lifeAgendas=new Dictionary<LifeActor,LifeAgenda>();
    private readonly List<LiftState> _lifts=new List<LiftState>();
    private readonly Queue<(int Pole,int Rider)> _liftArrivals=new Queue<(int,int)>();
    private readonly List<LifeActor> _moonWalkers=new List<LifeActor>();
    private readonly List<LifeActor> _ninjagoWalkers=new List<LifeActor>();
    private readonly List<(PlacedTownSet Set,CityModelVariants.Recipe Recipe,RealTownDoor[] Doors,float Extent)> _placedDoorEntries=new List<(PlacedTownSet,CityModelVariants.Recipe,RealTownDoor[],float)>();
    private int _placedDoorsRevision=-1;
    private int _placedDoorsInstall=-1;
    private float[] _placedDoorX=Array.Empty<float>();
    private float[] _placedDoorZ=Array.Empty<float>();
    private float[] _placedDoorExtent=Array.Empty<float>();
    private readonly SortedDictionary<int,PlacedTownSet> _placedTownSets=new SortedDictionary<int,PlacedTownSet>();
    private readonly SortedDictionary<int,PlacedTownSet> _parkedTownSets=new SortedDictionary<int,PlacedTownSet>();
    private readonly Dictionary<long,long> _placedTownSetOrigin=new Dictionary<long,long>();
    private int _scenePlotRevision=-1,_scenePlotInstall=-1;
    private readonly List<(Vector3 Min,Vector3 Max)> _scenePlots=new List<(Vector3,Vector3)>();
    private readonly Dictionary<(int Revision,string Install,Vector3 Center,int Span),int[]> _removedTouching=new Dictionary<(int,string,Vector3,int),int[]>();
    private readonly HashSet<long> _placedTownBins=new HashSet<long>();
    private readonly Dictionary<int,(int First,int EndExclusive)> _placedTownRanges=new Dictionary<int,(int,int)>();
    private readonly List<LifeActor> _lifeSliders=new List<LifeActor>();
    private readonly List<LifeActor> _lifeSpinners=new List<LifeActor>();
    private float _playSpin=0.8f;
    private readonly float[] _playSeat=new float[5];
    private readonly float[] _playSlide=new float[5];
    private readonly bool[] _onRoundabout=new bool[5];
    private readonly bool[] _onSlide=new bool[5];
    private readonly List<SlideRound> _slideRounds=new List<SlideRound>();
    private readonly List<ResidentSlot> _residents=new List<ResidentSlot>();
    private readonly List<ResidentSlot> _dynamicResidents=new List<ResidentSlot>();
    private readonly Dictionary<long,List<ResidentSlot>> _residentCells=new Dictionary<long,List<ResidentSlot>>();
    private int _residentsBuilt=-1,_residentsTown=-1;
    private readonly List<RideState> _rides=new List<RideState>();
    private readonly List<RealTownRideCarPose> _rideCars=new List<RealTownRideCarPose>();
    private int _ridesBuiltFor=-1;
    private readonly HashSet<long> _rideTownParts=new HashSet<long>();
    private readonly List<int> _cableArrivals=new List<int>();
    private readonly List<int> _motionDone=new List<int>();
    private readonly List<int> _planePassengers=new List<int>();
    private readonly List<int> _busPassengers=new List<int>();
    private readonly List<TownRobber> _robbers=new List<TownRobber>();
    private readonly List<LifeActor> _officers=new List<LifeActor>();
    private readonly List<(TownRobberNews News, int LifeIndex)> _robberNews=new List<(TownRobberNews,int)>();
    private int _robbing=-1;
    private int _robberyPlace=-1,_robberyLast=-1;
    private float _robberyClock=100f;
    private readonly List<Vector3> _robberTrail=new List<Vector3>();
    private readonly List<float> _robberTrailLength=new List<float>();
    private readonly Dictionary<long,List<MiniPortal>> _miniPortals=new Dictionary<long,List<MiniPortal>>();
    private int _miniPortalTown=-1;
    private readonly Dictionary<int,HashSet<long>> _miniDoorUsers=new Dictionary<int,HashSet<long>>();
    private readonly List<MiniStoryState> _miniHumans=new List<MiniStoryState>();
    private readonly List<MiniStoryState> _miniStories=new List<MiniStoryState>();
    private readonly List<MiniStoryState> _miniNear=new List<MiniStoryState>();
    private readonly List<MiniStoryState> _miniMusicians=new List<MiniStoryState>();
    private readonly List<TownStoryIdentity> _miniSources=new List<TownStoryIdentity>();
    private readonly Dictionary<long,MiniStoryState> _miniByKey=new Dictionary<long,MiniStoryState>();
    private readonly Dictionary<(int Town,int LifeIndex),MiniStoryState> _miniLifeStories=new();
    private readonly Dictionary<(int Town,int LifeIndex),LifeActor> _miniSourceLife=new();
    private readonly Dictionary<long,List<MiniStoryState>> _miniCells=new Dictionary<long,List<MiniStoryState>>();
    private readonly Dictionary<long,List<MiniStoryState>> _miniRouteCells=new Dictionary<long,List<MiniStoryState>>();
    private readonly Dictionary<long,long> _miniActorCells=new Dictionary<long,long>();
    /// <summary>
    /// Four independent priority queues, each created with an initial capacity of 65 and ordered by
    /// distance and then serial, so equal distances still have a fixed order.
    /// </summary>
    private readonly PriorityQueue<MiniStoryState,(float Distance,long Serial)>[] _miniPicks=
    {new PriorityQueue<MiniStoryState,(float,long)>(65),new PriorityQueue<MiniStoryState,(float,long)>(65),
     new PriorityQueue<MiniStoryState,(float,long)>(65),new PriorityQueue<MiniStoryState,(float,long)>(65)};
    private readonly HashSet<long>[] _miniVisited={new HashSet<long>(),new HashSet<long>(),new HashSet<long>(),new HashSet<long>()};
    /// <summary>
    /// Each queued story carries a version in both the element and the priority, letting a queued
    /// entry be compared against the story's current version when dequeued.
    /// </summary>
    private readonly PriorityQueue<(MiniStoryState Story,long Version),(double Distance,long Version)> _miniDue=new PriorityQueue<(MiniStoryState,long),(double,long)>();
    private readonly HashSet<long> _miniPicked=new HashSet<long>();
    private readonly List<TownStoryFigurePose> _miniReplica=new List<TownStoryFigurePose>();
    private int _miniInstalled=-1;
    private int _miniTown=-1;
    public bool TownStoriesAuthoritative { get; set; } = true;
    private readonly List<TownStoryMusicEvent> _miniConcerts=new List<TownStoryMusicEvent>();
    private readonly Dictionary<long,MiniProp[]> _miniProps=new Dictionary<long,MiniProp[]>();
    private readonly HashSet<MiniProp> _miniLooseProps=new HashSet<MiniProp>();
    private readonly HashSet<(long Unit,int Catalogue)> _miniCapturedProps=new HashSet<(long,int)>();
    /// <summary>
    /// Four queues with an initial capacity of 17, ordered by distance, then score, then index.
    /// </summary>
    private readonly PriorityQueue<MiniProp,(float Distance,long Score,int Index)>[] _miniPropPicks=
        {new PriorityQueue<MiniProp,(float,long,int)>(17),new PriorityQueue<MiniProp,(float,long,int)>(17),
         new PriorityQueue<MiniProp,(float,long,int)>(17),new PriorityQueue<MiniProp,(float,long,int)>(17)};
    private readonly List<TownStoryPropSource> _miniPropSources=new List<TownStoryPropSource>();
    private readonly List<TownStoryPropPose> _miniReplicaProps=new List<TownStoryPropPose>();
    private readonly Dictionary<long,MiniNpcSeat> _miniNpcSeats=new Dictionary<long,MiniNpcSeat>();
    private readonly Dictionary<int,List<MiniStoryState>> _miniStationSeats=new Dictionary<int,List<MiniStoryState>>();
    private readonly Dictionary<int,List<long>> _miniQueues=new Dictionary<int,List<long>>();
    private long _miniReplicaRevision=-1L;
    private readonly List<LifeActor> _toverWalkers=new List<LifeActor>();
    private readonly List<TownTraffic> _traffic=new List<TownTraffic>();
    private readonly List<RealTownCar> _cars=new List<RealTownCar>();
    private int _trafficBuiltFor=-1;
    private readonly List<(int,int,Vector2)> _sticks=new List<(int,int,Vector2)>();
    private readonly List<TownTraffic> _trafficAhead=new List<TownTraffic>();
    private TownTraffic[] _trafficSorted=Array.Empty<TownTraffic>();
    private int[] _trafficCellStart=Array.Empty<int>();
    private int[] _trafficCellX=Array.Empty<int>();
    private int[] _trafficCellZ=Array.Empty<int>();
    private readonly List<TownTraffic> _trafficLoose=new List<TownTraffic>();
    private readonly List<RealTownWalker> _walkers=new List<RealTownWalker>();
    private readonly Dictionary<(int,float),ShopStop[]> _shopStops=new Dictionary<(int,float),ShopStop[]>();
    private readonly Dictionary<TownTraffic,VisitState> _visits=new Dictionary<TownTraffic,VisitState>();
    private readonly List<SpaceRegion> _spaceRegions=new List<SpaceRegion>(2);
    private string _spaceRegionProfile="v1|";

    /// <summary>
    /// Validation runs before any field is assigned, so an invalid edition, or a Parts world with
    /// an invalid layout, throws ArgumentOutOfRangeException and leaves nothing half-built. Every
    /// non-Parts world gets PartsLayoutVersion 0 whatever was passed. Scenery and Roads are created
    /// only for Parts, and Landscape only when CustomLandscape is true.
    /// </summary>
    public World(int seed, int height, WorldEdition edition = WorldEdition.Classic, int partsLayoutVersion = 9, CityLandscapeTemplate landscapeTemplate = CityLandscapeTemplate.Flat)
    {
        if (!WorldEditions.IsValid(edition))
            throw new ArgumentOutOfRangeException(nameof(edition));
        if (edition == WorldEdition.Parts && !BrickCityPlan.IsValidLayout(partsLayoutVersion))
            throw new ArgumentOutOfRangeException(nameof(partsLayoutVersion));
        Edition = edition;
        PartsLayoutVersion = edition == WorldEdition.Parts ? partsLayoutVersion : 0;
        Seed = seed;
        Height = height;
        if (CustomLandscape)
            Landscape = new CityLandscape(seed, landscapeTemplate, height);
        if (edition == WorldEdition.Parts)
        {
            Scenery = new CityScenery(this);
            Roads = new CityRoads(this);
        }
        InitMoonBaseChart();
    }

    /// <summary>
    /// Stores the chunk source; nothing here checks it for null.
    /// </summary>
    public void Bind(IChunkSource gen) { _gen = gen; }

    public void SetRadius(int viewChunks)
    {
        // The load radius is the view distance plus 3, clamped to 6..40. For viewChunks 8 this
        // gives 11 with a keep radius of 15; for 0 the clamp lifts 3 to 6 (keep 10); for 50 it
        // caps at 40 (keep 44).
        _loadR = Math.Clamp(viewChunks + 3, 6, 40);
        _keepR = _loadR + 4;
    }

    /// <summary>
    /// cx goes into the high 32 bits and cz into the low 32. The uint cast stops a negative cz from
    /// sign-extending: for cx 1 and cz -1 the key is 0x1_FFFFFFFF, whereas a sign-extended -1 would
    /// XOR away every bit of cx.
    /// </summary>
    private static long Key(int cx, int cz) => (long)cx << 32 ^ (uint)cz;

    public IEnumerable<Chunk> Chunks => _chunks.Values;

    public Chunk ChunkAt(int cx, int cz)
    {
        // Returns null for a chunk that is not loaded, never a placeholder.
        return _chunks.TryGetValue(Key(cx, cz), out Chunk chunk) ? chunk : null;
    }

    public bool InBounds(int x, int y, int z)
    {
        // The world is 16384 blocks square, which is 1024 chunks of 16, and Height blocks tall;
        // every coordinate is zero-based and exclusive at the top.
        return x >= 0 && z >= 0 && y >= 0 && x < 16384 && z < 16384 && y < Height;
    }

    public BlockType Get(int x, int y, int z)
    {
        // Out-of-bounds positions and unloaded chunks both read as Air, so this cannot tell real
        // air from unknown; TryGetKnownBlock makes that distinction.
        if (!InBounds(x, y, z)) return BlockType.Air;
        // x >> 4 gives the chunk and x & 15 the offset inside it; for x = 37 that is chunk 2,
        // local 5. Because y is checked first, the chunk never sees a y outside 0..Height-1.
        Chunk chunk = ChunkAt(x >> 4, z >> 4);
        return chunk != null ? chunk.GetLocal(x & 15, y, z & 15) : BlockType.Air;
    }

    /// <summary>Reads a block from a loaded chunk, the recorded edits and baseline, or the known circuit cells.
    /// Out-of-bounds positions count as known air.</summary>
    internal bool TryGetKnownBlock(int x, int y, int z, out BlockType block)
    {
        // The out value starts as Air, so it is Air both for out-of-bounds positions (which return
        // true) and when nothing is known (which returns false).
        block = BlockType.Air;
        if (!InBounds(x, y, z)) return true;
        Chunk chunk = ChunkAt(x >> 4, z >> 4);
        if (chunk != null)
        {
            block = chunk.GetLocal(x & 15, y, z & 15);
            return true;
        }
        // With no loaded chunk, lookups fall back to the stored dictionaries, indexed the same way
        // RecordEdit writes them.
        long key = Key(x >> 4, z >> 4);
        int index = LocalIdx(x & 15, y, z & 15);
        byte stored;
        // Edits are checked before baseline, so an edit overrides the natural block. If a chunk
        // has edits but none at this index, the || still falls through to the baseline lookup, and
        // whichever branch succeeds sets stored.
        if ((_edits.TryGetValue(key, out var edited) && edited.TryGetValue(index, out stored))
            || (_generatedBaseline.TryGetValue(key, out var baseline) && baseline.TryGetValue(index, out stored)))
        {
            block = (BlockType)stored;
            return true;
        }
        // Circuit cells are checked last, keyed per block through CircuitKey rather than per
        // chunk.
        if (_knownCircuitCells.TryGetValue(CircuitKey(x, y, z), out CircuitCell cell))
        {
            block = cell.Block;
            return true;
        }
        return false;
    }

    public void Set(int x, int y, int z, BlockType t)
    {
        // A write to an out-of-bounds position, with an invalid block or into an unloaded chunk is
        // silently dropped: nothing is recorded and no event fires.
        if (!InBounds(x, y, z) || !IsValidBlock(t)) return;
        int cx = x >> 4, cz = z >> 4, lx = x & 15, lz = z & 15;
        Chunk chunk = ChunkAt(cx, cz);
        if (chunk == null) return;
        BlockType previous = chunk.GetLocal(lx, y, lz);
        // Writing the block already present is a no-op, so EditRevision and the listeners only
        // react to real changes.
        if (previous == t) return;
        chunk.SetLocal(lx, y, lz, t);
        // The edit is recorded after the chunk is changed, using the same chunk and local
        // coordinates, so a later reload through ReapplyEdits reproduces this block.
        RecordEdit(cx, cz, lx, y, lz, t);
        // A block on a chunk face is adjacent to blocks of the next chunk, so that neighbour is
        // touched too. A corner block, for example lx 0 and lz 15, touches two neighbours.
        if (lx == 0) Touch(cx - 1, cz);
        if (lx == 15) Touch(cx + 1, cz);
        if (lz == 0) Touch(cx, cz - 1);
        if (lz == 15) Touch(cx, cz + 1);
        // If either the new or the replaced block has Light above 0, all eight surrounding chunks
        // are touched, diagonals included, so adding and removing a light source are handled
        // alike.
        if (BlockRegistry.Get(t).Light > 0 || BlockRegistry.Get(previous).Light > 0)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (dx != 0 || dz != 0) Touch(cx + dx, cz + dz);
        }
        // Both notifications run last, after the chunk and the edit record already hold the new
        // block, so handlers that read the world see the change.
        NotifyFruitIdentityChanged(x, y, z, previous, t);
        OnBlockChanged?.Invoke(x, y, z, t);
    }

    /// <summary>Changes a loaded block without recording an edit or raising <see cref="OnBlockChanged"/>.</summary>
    public void SetTransient(int x, int y, int z, BlockType t)
    {
        // Has the same guards as Set. Because nothing goes into _edits, ReapplyEdits will not
        // restore this block when the chunk is rebuilt, and EditRevision does not move.
        if (!InBounds(x, y, z) || !IsValidBlock(t)) return;
        int cx = x >> 4, cz = z >> 4, lx = x & 15, lz = z & 15;
        Chunk chunk = ChunkAt(cx, cz);
        if (chunk == null) return;
        if (chunk.GetLocal(lx, y, lz) == t) return;
        chunk.SetLocal(lx, y, lz, t);
        if (lx == 0) Touch(cx - 1, cz);
        if (lx == 15) Touch(cx + 1, cz);
        if (lz == 0) Touch(cx, cz - 1);
        if (lz == 15) Touch(cx, cz + 1);
    }

    /// <summary>
    /// Increases by one for each real change to the recorded edits, whether stored or removed, so a
    /// caller can compare two readings to detect a change.
    /// </summary>
    public long EditRevision { get; private set; }

    /// <summary>
    /// Packs 16 x values per row and 256 per layer: lx 3, y 2, lz 5 gives (2*16+5)*16+3 = 595.
    /// ApplyEdits reverses this.
    /// </summary>
    private static int LocalIdx(int lx, int y, int lz) => (y * 16 + lz) * 16 + lx;

    private void RecordEdit(int cx, int cz, int lx, int y, int lz, BlockType t)
    {
        long key = Key(cx, cz);
        int index = LocalIdx(lx, y, lz);
        // When the baseline says this position was naturally t, the block is back to its natural
        // state, so any stored edit is removed rather than overwritten. EditRevision moves only if
        // an entry was actually removed. Without a baseline entry at this index the value is
        // always stored as an edit.
        if (_generatedBaseline.TryGetValue(key, out var baseline) && baseline.TryGetValue(index, out byte natural) && natural == (byte)t)
        {
            if (_edits.TryGetValue(key, out var existing) && existing.Remove(index))
            {
                // An emptied per-chunk dictionary is dropped so that _edits only keeps chunks that
                // still hold edits.
                if (existing.Count == 0) _edits.Remove(key);
                EditRevision++;
            }
            return;
        }
        // The per-chunk dictionary is created on the first edit in that chunk.
        if (!_edits.TryGetValue(key, out var edits))
        {
            edits = new Dictionary<int, byte>();
            _edits[key] = edits;
        }
        // Re-recording the same block leaves the revision unchanged.
        if (edits.TryGetValue(index, out byte current) && current == (byte)t) return;
        edits[index] = (byte)t;
        EditRevision++;
    }

    private void ReapplyEdits(Chunk c, long k)
    {
        // The baseline is written before the edits, so at any index both hold, the recorded edit
        // is the block that remains.
        if (_generatedBaseline.TryGetValue(k, out var baseline)) ApplyEdits(c, baseline);
        if (_edits.TryGetValue(k, out var edits)) ApplyEdits(c, edits);
    }

    /// <summary>
    /// Writes straight through SetLocal, with no Touch calls, bounds checks or events, so callers
    /// must supply a chunk whose neighbours and listeners are handled elsewhere.
    /// </summary>
    private static void ApplyEdits(Chunk c, Dictionary<int, byte> edits)
    {
        foreach (KeyValuePair<int, byte> entry in edits)
        {
            int index = entry.Key;
            // Inverts LocalIdx: for index 595, lx = 595 % 16 = 3, lz = 595 / 16 % 16 = 37 % 16 =
            // 5, and y = 595 / 256 = 2.
            int lx = index % 16;
            int lz = index / 16 % 16;
            int y = index / 256;
            c.SetLocal(lx, y, lz, (BlockType)entry.Value);
        }
    }
}
