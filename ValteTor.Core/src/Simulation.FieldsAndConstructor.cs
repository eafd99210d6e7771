/*
 * Holds the instance state of Simulation: per-local-slot arrays, per-peer request and reply
 * buffers keyed by tuples, event countdown start values, menu selections, dirty flags and reused
 * collections, plus a private constructor. C# runs every field initializer before the constructor
 * body. So all of these collections, arrays and start values already exist when the body builds
 * the World from the seed and then resolves creature models by name from Models.Creatures. A
 * readonly field fixes only its reference, so the class's methods can fill and clear these
 * collections in place. Arrays are sized either by literals or by MaxLocalPlayers,
 * MaxFigureActionSlots and FigureCatalog.TotalCount, and each index must stay below its own
 * array's length.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Five-entry arrays. A new string array holds null in each entry, not an empty string, so
    /// anything reading _localPlayerNames has to allow null until a name is stored.
    /// </summary>
    private readonly LocalUiState[] _localUiStates = new LocalUiState[5];
    private readonly string[] _localPlayerNames = new string[5];
    /// <summary>
    /// 0b1111 is 15: bits 0 to 3 are set and every higher bit is clear. Because the setter is
    /// private, only Simulation code can change the mask.
    /// </summary>
    public int ActiveLocalPlayerMask { get; private set; } = 0b1111;
    private readonly List<AmbientLifeRoute> _ambientLifeRoutes = [];
    /// <summary>
    /// The string keys use the default string equality, which is ordinal and case-sensitive. That
    /// is the same matching the city stamp maps below get from naming StringComparer.Ordinal
    /// explicitly.
    /// </summary>
    private readonly Dictionary<string, AmbientGroundRoute> _ambientGroundRoutes = [];
    /// <summary>
    /// Starts at long.MinValue rather than 0, so a computed layout value of 0 still compares
    /// unequal to the start value.
    /// </summary>
    private long _ambientLifeLayout = long.MinValue;

    /// <summary>
    /// Both result texts start as empty strings, not null, so string calls on them work before any
    /// round writes them.
    /// </summary>
    private string _arcadeProgress = "";
    private string _arcadeResult = "";
    /// <summary>
    /// An empty array rather than null: Length is 0, so a loop over it does nothing until targets
    /// are assigned. BoardGameSelection starts at -1, which is outside every array index.
    /// </summary>
    private int[] _boardTargets = [];
    public int BoardGameSelection { get; private set; } = -1;
    private readonly List<BrickShot> _brickShots = [];
    private readonly List<BrickActivityProjectile> _brickProjectileViews = [];
    /// <summary>
    /// Byte keys allow at most 256 distinct results in this map.
    /// </summary>
    private readonly Dictionary<byte, BrickActivityResult> _brickActivityResults = [];
    /// <summary>
    /// Value-tuple keys compare by their component values, so (Peer 2, Player 1) and (Peer 1,
    /// Player 2) are separate entries. The component names play no part in equality or hashing.
    /// </summary>
    private readonly Dictionary<(int Peer, int Player), BrickCourse> _brickSkiers = [];
    private readonly Dictionary<int, BrickCourse> _brickRacers = [];
    private readonly HashSet<byte> _brickBowlingNeedsReset = [];
    private readonly Dictionary<int, float> _brickBumperBounceUntil = [];
    /// <summary>
    /// Four cooldowns for indexes 0 to 3, each starting at 0. The cake arrays further down have
    /// five entries instead.
    /// </summary>
    private readonly float[] _brickActivityLocalCooldown = new float[4];
    /// <summary>
    /// The shot id counter starts at 1 rather than 0.
    /// </summary>
    private int _nextBrickShotId = 1;
    private float _brickFxPark = 2.5f;
    private readonly List<AmbientLifePose> _brickFxPoses = [];
    /// <summary>
    /// Three four-entry arrays sharing the index range 0 to 3. The id strings start null and the
    /// colour and turn ints start at 0.
    /// </summary>
    private readonly string[] _partIds = new string[4];
    private readonly int[] _partColours = new int[4];
    private readonly int[] _partTurns = new int[4];
    /// <summary>
    /// An array of four Stack references, each null until assigned. A slot's stack has to be
    /// created before its first Push; the array itself keeps length 4.
    /// </summary>
    private readonly Stack<BrickPartEdit[]>[] _partUndo = new Stack<BrickPartEdit[]>[4];
    private readonly float[] _partToolCooldown = new float[4];
    /// <summary>
    /// Same 0 to 3 index range as the part arrays. Prefab id strings start null, turns at 0, and
    /// _brickPrefabCaches entries at their type's default.
    /// </summary>
    private readonly string[] _brickPrefabIds = new string[4];
    private readonly int[] _brickPrefabTurns = new int[4];
    private readonly PrefabAimCache[] _brickPrefabCaches = new PrefabAimCache[4];
    /// <summary>
    /// Pending edits and pending choices are separate lists. Each choice tuple carries slot, id,
    /// colour and turns in one entry.
    /// </summary>
    private readonly List<BrickPartEdit> _pendingPartEdits = [];
    private readonly List<(int Slot, string Id, int Colour, int Turns)> _pendingPartChoices = [];
    /// <summary>
    /// A given long key maps to at most one BlockType; storing the same key again replaces the
    /// earlier block.
    /// </summary>
    private readonly Dictionary<long, BlockType> _removedPartInteractions = [];
    /// <summary>
    /// A public auto-property with a public setter, so any caller can switch it. It starts true.
    /// </summary>
    public bool TrainTrackClosed { get; set; } = true;
    private readonly List<Vector3> _starterTrainTrack = new();
    /// <summary>
    /// Starts at long.MinValue, the same start value as _ambientLifeLayout.
    /// </summary>
    private long _freightTrainKey = long.MinValue;
    /// <summary>
    /// Scores are held per int key. Adding a repeat value to one of the two HashSets leaves a
    /// single entry, so each cell is recorded once however often Add is called.
    /// </summary>
    private readonly Dictionary<int, int> _buildContestScores = new();
    private readonly HashSet<long> _buildContestScoredCells = new();
    /// <summary>
    /// Face is part of the tuple, so one X, Y, Z cell can appear several times, once per distinct
    /// face byte.
    /// </summary>
    private readonly HashSet<(int X, int Y, int Z, byte Face)> _buildContestScoredPartCells = new();
    /// <summary>
    /// Five-entry arrays, one more entry than the four-entry brick and part arrays above.
    /// </summary>
    private readonly BlockType[] _cakeCarryBlocks = new BlockType[5];
    private readonly float[] _cakeCooldowns = new float[5];
    /// <summary>
    /// Keyed by int and kept apart from the five local cake arrays.
    /// </summary>
    private readonly Dictionary<int, float> _networkCakeBites = [];

    /// <summary>
    /// ChristmasMode is a plain public string, so any text can be stored and comparisons are by
    /// text. ChristmasSnow starts at 2 and ChristmasLights starts on.
    /// </summary>
    public string ChristmasMode = "uit";
    public int ChristmasSnow = 2;
    public bool ChristmasLights = true;

    /// <summary>
    /// The device maps share long keys, but a key present in one map need not be present in the
    /// others.
    /// </summary>
    private readonly Dictionary<long, DeviceRuntime> _circuitDevices = [];
    private readonly Dictionary<long, CircuitDeviceView> _receivedCircuitDevices = [];
    /// <summary>
    /// Each value is a (Setting, Progress) value tuple. Reading it through the indexer yields a
    /// copy, so changing one part means writing a whole new tuple back under the key.
    /// </summary>
    private readonly Dictionary<long, (int Setting, float Progress)> _restoredCircuitDeviceProgress = [];
    private readonly Dictionary<int, RemoteDeviceSupport> _remoteDeviceSupports = [];
    /// <summary>
    /// Cooldowns are held per (position, player) pair, so one player's wait at a device is tracked
    /// apart from another player's wait at the same position.
    /// </summary>
    private readonly Dictionary<(long Position, int Player), float> _devicePlayerCooldowns = [];
    /// <summary>
    /// These lists are allocated once with the Simulation and held by readonly reference. Their
    /// contents can be cleared and refilled without a new allocation.
    /// </summary>
    private readonly List<World.CircuitCell> _deviceCircuitCells = [];
    private readonly List<long> _deviceKeys = [];
    private readonly List<(long Position, int Player)> _devicePlayerKeys = [];
    private readonly List<int> _deviceRemoteKeys = [];
    private readonly List<CircuitDeviceView> _deviceViews = [];
    /// <summary>
    /// Starts at -1, so any revision of 0 or more compares unequal to it.
    /// </summary>
    private long _deviceWorldRevision = -1;

    private readonly List<NetCircuitSettingRequest> _pendingCircuitSettingChanges = [];
    /// <summary>
    /// One int per peer id, so only the last stored sequence for each peer is kept.
    /// </summary>
    private readonly Dictionary<int, int> _lastPeerCircuitSequence = [];
    private readonly List<World.CircuitCell> _circuitCells = [];
    /// <summary>
    /// Each bin maps a long key to a List&lt;int&gt;, and _circuitBinPool holds further
    /// List&lt;int&gt; instances of that same type.
    /// </summary>
    private readonly Dictionary<long, List<int>> _circuitBins = [];
    private readonly List<List<int>> _circuitBinPool = [];
    private readonly List<int> _circuitNeighbors = [];
    /// <summary>
    /// A FIFO queue: Dequeue returns indexes in the order they were enqueued.
    /// </summary>
    private readonly Queue<int> _circuitFrontier = [];
    private readonly HashSet<long> _circuitEmitters = [];
    private readonly HashSet<long> _poweredCircuitCells = [];
    private readonly HashSet<long> _controlledCircuitCells = [];
    /// <summary>
    /// Two sets of the same type, one named for the previous pass and one for the current pass.
    /// </summary>
    private readonly HashSet<long> _lastControlledLights = [];
    private readonly HashSet<long> _currentControlledLights = [];
    private readonly HashSet<long> _triggeredDelays = [];
    private readonly List<Vector3> _circuitVisitors = [];
    private readonly Dictionary<long, bool> _receivedCircuitConveyors = [];
    private readonly Dictionary<long, bool> _incomingCircuitConveyors = [];
    /// <summary>
    /// Starts at -1 like _deviceWorldRevision. CircuitSettingsDirty is public and starts true.
    /// </summary>
    private long _circuitSnapshotRevision = -1;
    public bool CircuitSettingsDirty = true;

    /// <summary>
    /// The starter-slot set starts empty and _cityLockedRevision starts at -1.
    /// </summary>
    private readonly HashSet<int> _cityStarterSlots = [];
    private int _cityLockedRevision = -1;
    private readonly List<CityBridge> _pendingCityBridges = [];
    /// <summary>
    /// Each pending rail entry bundles a line, a kind string, a float battery value and an int
    /// revision.
    /// </summary>
    private readonly List<(CityRailLine Line, string Kind, float Battery, int Revision)> _pendingCityRails = [];
    /// <summary>
    /// StringComparer.Ordinal matches keys on exact character codes, so "A1" and "a1" are different
    /// entries whatever the current culture.
    /// </summary>
    private readonly Dictionary<string, BuildingSwapStamp> _buildingSwaps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DressingStamp> _dressing = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _dressingStreetInstall = -1;
    private readonly Dictionary<string, LandscapeOpsStamp> _landscapeOps = new(StringComparer.Ordinal);
    /// <summary>
    /// A queue of the same string key type as _landscapeOps. A Dictionary promises no insertion
    /// order, so the queue is where an order of those keys can be kept.
    /// </summary>
    private readonly Queue<string> _landscapeOpsOrder = new();
    private readonly Dictionary<string, ParcelPrepStamp> _parcelPreps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RoadBuildStamp> _roadBuilds = new(StringComparer.Ordinal);
    /// <summary>
    /// Internal, so other code in the same assembly can change the default of 256.
    /// </summary>
    internal int RoadBuildRemovedPropsLimit = 256;
    private readonly Dictionary<string, RoadEditStamp> _roadEdits = new(StringComparer.Ordinal);
    /// <summary>
    /// new(6) and new(8) set only the starting capacity. The lists still start empty and grow past
    /// these sizes when more items are added.
    /// </summary>
    private readonly List<Vector3> _coopSwitchPads = new(6);
    private readonly List<(int Slot, Vector3 Feet)> _coopSwitchPeople = new(8);
    private readonly HashSet<int> _coopSwitchSeenSlots = [];

    /// <summary>
    /// Private, unlike the public Player2 to Player4 fields.
    /// </summary>
    private readonly Player _primaryPlayer = new();
    /// <summary>
    /// readonly fixes only the list reference. Code outside the class can still add and remove
    /// entities and particles.
    /// </summary>
    public readonly List<Entity> Entities = [];
    public readonly List<ParticleP> Particles = [];
    /// <summary>
    /// Time cannot be reassigned, but Camera is a plain public field that can be.
    /// </summary>
    public readonly WorldTime Time = new();
    public Camera Camera = Camera.Default;
    public float Reach = 6f;
    /// <summary>
    /// Network ids start at 1.
    /// </summary>
    private int _nextEntityNetworkId = 1;
    /// <summary>
    /// The set ignores duplicate ids. HeadlineGuideAnimalIds has exactly three entries, all 0 at
    /// start.
    /// </summary>
    public readonly HashSet<int> PersistentAnimalIds = [];
    public readonly int[] HeadlineGuideAnimalIds = new int[3];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _scorePrev = -1;
    public readonly Dictionary<int, int> Inventory = []; // BlockType as int -> count
    /// <summary>
    /// Recent is a List, so unlike the Discovered set it keeps order and can hold the same id more
    /// than once.
    /// </summary>
    public readonly List<int> Recent = [];
    private string _lastCraftMsg = "";
    /// <summary>
    /// Starts at 999 rather than 0.
    /// </summary>
    public float LastCraftAge = 999f;
    /// <summary>
    /// These Dirty flags start true.
    /// </summary>
    public bool SettingsDirty = true;
    public bool RecipesDirty = true;
    public readonly HashSet<int> Discovered = []; // BlockType ids discovered

    public bool CraftPickerDirty = true;

    // Chests, machines, signals and flowing water
    public readonly Dictionary<long, Dictionary<int, int>> ChestInventories = [];
    public bool ChestDirty = true;
    /// <summary>
    /// Public default storage name; any caller can overwrite it.
    /// </summary>
    public string OpenStorageName = "Kist";
    /// <summary>
    /// Bomb times are keyed by long, separate from the public Bombs list of BombFuse.
    /// </summary>
    private readonly Dictionary<long, float> _activeBombs = [];
    public readonly Dictionary<long, int> MachineSettings = [];
    private readonly Dictionary<long, float> _machineCooldown = [];
    private readonly Dictionary<long, float> _delayTimers = [];
    /// <summary>
    /// Signal and machine block lists store int coordinate tuples, while the timer maps use long
    /// keys.
    /// </summary>
    private readonly List<(int X, int Y, int Z)> _signalBlocks = [];
    private readonly Dictionary<long, float> _buttonTimers = [];
    /// <summary>
    /// Key lists are kept apart from _buttonTimers. A Dictionary cannot be modified while it is
    /// being enumerated, so keys can be gathered into a list first and acted on afterwards.
    /// </summary>
    private readonly List<long> _expiredButtons = [];
    private readonly List<long> _buttonScanKeys = [];
    public string LastSurprise = "";
    public string LastWorldUpgrade = "";
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private long _lastNotePad = -1;
    public string LastFurnitureAction = "";
    private readonly List<(int X, int Y, int Z, BlockType Block)> _machineBlocks = [];
    private readonly List<long> _machineTickKeys = [];
    /// <summary>
    /// Water uses a set, a level map and a FIFO frontier queue, all keyed by long.
    /// </summary>
    private readonly HashSet<long> _flowed = [];
    private readonly Dictionary<long, int> _waterLevel = [];
    private readonly Queue<long> _waterFrontier = new();
    /// <summary>
    /// Each remote flow center carries a float TTL alongside its coordinates.
    /// </summary>
    private readonly List<(int X, int Y, int Z, float TTL)> _remoteFlowCenters = [];

    // Crafting "Toonbank" slots (two input tiles)
    public int CraftPickerA = -1;
    /// <summary>
    /// Both toonbank slots start at -1, which is outside any array index.
    /// </summary>
    public int CraftPickerB = -1;

    /// <summary>
    /// DayNumber starts at 1 and _prevDay at -1.
    /// </summary>
    public int DayNumber = 1;
    private float _prevDay = -1f;

    // Day segments
    private int _lastDayPart = -1;

    // Controls
    public bool CompassEnabled = true;
    /// <summary>
    /// Each of these HUD toggles starts on.
    /// </summary>
    public bool HudQuestTrackerEnabled = true;
    public bool HudMinimapEnabled = true;
    public bool HudScoreBadgeEnabled = true;
    public bool HudControlsHintEnabled = true;
    /// <summary>
    /// MinimapZoomLevel starts at 1.
    /// </summary>
    public int MinimapZoomLevel = 1;
    public bool DistantTerrain = true;
    // Riding animals
    public int MountedIndex = -1;

    // Hunting and shadows
    public int HuntStars = 5;
    /// <summary>
    /// Public readonly collections: callers can change the contents but cannot replace the
    /// references.
    /// </summary>
    public readonly List<Snowball> Snowballs = [];
    public readonly HashSet<string> Achieved = [];
    public string LastAchievement = "";
    /// <summary>
    /// Both selection indexes start at 1.
    /// </summary>
    public int WeatherStrengthSel = 1;
    public int DayLengthSel = 1;

    /// <summary>
    /// Start values for these six timers differ from one another, ranging from 60 to 250.
    /// </summary>
    private float _butterflyClock = 90f;
    private float _candyRainTimer = 150f;
    private float _giftDropTimer = 110f;
    private float _treasureRainTimer = 220f;
    private float _paradeTimer = 250f;
    private float _shootingStarTimer = 60f;

    public readonly List<BombFuse> Bombs = [];
    /// <summary>
    /// Keys are Entity objects and compare using Entity's own equality.
    /// </summary>
    private readonly Dictionary<Entity, string> _petNames = [];

    // Captains' log and boats
    public readonly List<string> Diary = [];
    /// <summary>
    /// Starts at -1; BoatKind starts at 1.
    /// </summary>
    private int _diaryCycleIndex = -1;
    public int BoatKind = 1;
    public readonly List<DockedBoat> DockedBoats = [];
    /// <summary>
    /// A long set, so a boat key recorded twice is stored once.
    /// </summary>
    public readonly HashSet<long> BoardedAmbientBoatKeys = [];
    private readonly List<AmbientBoat> _ambientBoatQuery = [];
    /// <summary>
    /// X and Z are NaN, and any distance computed from a NaN coordinate is also NaN. Any &lt; or
    /// &gt; test on such a distance is therefore false until the entry is replaced. There are four
    /// entries, each with Y 0.
    /// </summary>
    private readonly Vector3[] _lastStreamPlayerPositions =
    [
        new(float.NaN, 0, float.NaN),
        new(float.NaN, 0, float.NaN),
        new(float.NaN, 0, float.NaN),
        new(float.NaN, 0, float.NaN)
    ];
    /// <summary>
    /// Starts true like the other Dirty flags.
    /// </summary>
    public bool StatsDirty = true;

    /// <summary>
    /// Keyed by BlockType, so each block type has at most one stored position and setting it again
    /// replaces it. Sapling positions use a list and can hold many.
    /// </summary>
    public readonly Dictionary<BlockType, Vector3> FlowerQuestPositions = [];
    public readonly Dictionary<BlockType, Vector3> GemQuestPositions = [];
    public readonly List<Vector3> SaplingQuestPositions = [];
    /// <summary>
    /// A set of species names, so adding a name already present changes nothing.
    /// </summary>
    private readonly HashSet<string> _uniqueTamedSpecies = [];

    public readonly List<Quest> Quests = [];
    /// <summary>
    /// Starts true.
    /// </summary>
    public bool QuestsDirty = true;

    public readonly HashSet<string> Encountered = [];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _bestiaryReturnPausePage = -1;
    public bool BestiaryDirty = true;

    public readonly HashSet<string> TreasuresCollected = [];
    /// <summary>
    /// Starts true; LastTreasure starts empty.
    /// </summary>
    public bool CollectionDirty = true;
    public string LastTreasure = "";

    /// <summary>
    /// Start values in this block run from 8 to 480 and differ per event.
    /// </summary>
    private float _lightningTimer = 25f;
    private float _meteorTimer = 320f;
    private float _rocketTimer = 280f;
    private float _wishStarTimer = 180f;
    private float _wishFlowerTimer = 120f;
    private float _confettiShowTimer = 200f;
    private float _fishSchoolTimer = 8f;
    private float _beeSwarmTimer = 150f;
    private float _ufoTimer = 480f;
    private float _cometTimer = 420f;

    // Home and waypoint arrows
    private float _homeArrowTimer = 6f;
    /// <summary>
    /// The waypoint arrow starts at 4, below the home arrow's 6.
    /// </summary>
    private float _waypointArrowTimer = 4f;

    // Egg, acorn, flower butterfly, fish jump, and pet hug timers
    private float _eggTimer = 5f;
    /// <summary>
    /// The egg, acorn and flower butterfly timers start at 5 and the fish jump timer at 4.
    /// </summary>
    private float _acornTimer = 5f;
    private float _flowerButterflyTimer = 5f;
    private float _fishJumpTimer = 4f;
    /// <summary>
    /// Pet hug cooldowns are kept per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, float> _petHugCooldown = [];

    // Ambient event timers
    private float _spontaneSaplingTimer = 30f;
    /// <summary>
    /// This long block holds one float per ambient event, with start values between 0.4 and 600. A
    /// few per-Entity dictionaries sit among them.
    /// </summary>
    private float _flowerPatchTimer = 60f;
    private float _mushroomPatchTimer = 120f;
    private float _treintjeTimer = 100f;
    private float _autootjeTimer = 80f;
    private float _balloonReleaseTimer = 130f;
    private float _vogelPerchTimer = 40f;
    private float _konijnHopTimer = 30f;
    private float _wolfHowlTimer = 50f;
    private float _vosHuntTimer = 80f;
    private float _leavesFallTimer = 6f;
    private float _grassSnowTimer = 14f;
    private float _windTimer = 3f;
    private float _sunriseRingTimer = 240f;
    private float _pumpkinSproutTimer = 200f;
    private float _beeFlowerTimer = 18f;
    private float _dustDevilTimer = 240f;
    private float _tallGrassSproutTimer = 50f;
    private float _kipStampedeTimer = 180f;
    private float _vosGiftTimer = 6f;
    private float _schaapWoolTimer = 6f;
    private float _petMusicTimer = 1.5f;
    /// <summary>
    /// Last-seen positions are held per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, Vector3> _schildpadLastPos = [];
    private float _hondBlafTimer = 8f;
    private float _katPurrTimer = 5f;
    private float _kipFeatherTimer = 18f;
    private float _balloonSwarmTimer = 200f;
    private float _treeShakeTimer = 90f;
    private readonly Dictionary<Entity, float> _petRibbonAge = [];
    private float _vogelFeatherTimer = 6f;
    /// <summary>
    /// Starts at half a unit, one of the smallest start values in the block.
    /// </summary>
    private float _birdShadowTimer = .5f;
    private float _beeBuzzTimer = 3f;
    private float _kipKluckTimer = 12f;
    private float _vosHowlTimer = 60f;
    private float _treeSwirlTimer = 20f;
    private float _mysteryBoxTimer = 240f;
    private float _singingBirdTimer = 60f;
    private float _dancingMushroomTimer = 90f;
    private float _fairyDustTimer = 150f;
    private float _rainbowPuddleTimer = 200f;
    private float _flyingPizzaTimer = 360f;
    private float _ghostFootprintTimer = 180f;
    private float _discoveryHintTimer = 8f;
    private float _discoveryNextTimer = 25f;
    private float _pinguinGlideTimer = 4f;
    /// <summary>
    /// Last positions are held per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, Vector3> _pinguinLastPos = [];
    private float _cakeGlowTimer = 4f;
    private float _waterWaveTimer = 3f;
    private float _sunsetCloudTimer = .4f;
    private float _adelaarTimer = 280f;
    private float _iceTwigTimer = 25f;
    private float _distantTornadoTimer = 360f;
    private float _vogelVTimer = 150f;
    private float _tripleGiftTimer = 600f;
    private float _vogelPickTimer = 80f;
    private float _cloudShadowTimer = 5f;
    /// <summary>
    /// Tame ages are held per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, float> _tameAge = [];

    /// <summary>
    /// These three flags start true.
    /// </summary>
    public bool AchievementsDirty = true;
    public bool PauseDirty = true;
    public bool GamesDirty = true;
    /// <summary>
    /// The private setter lets only Simulation code write the message, which starts empty.
    /// </summary>
    public string GamesChoiceFailureMessage { get; private set; } = "";

    // Pause menu: sensitivity, render scale, presets
    public int SensitivitySel = 1;
    /// <summary>
    /// RenderScaleSel starts at 2; the other selections start at 1.
    /// </summary>
    public int RenderScaleSel = 2;
    public int GraphicsPresetSel = 1;
    public int AnimalShooRadiusIndex = 1;
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _gamesReturnPausePage = -1;
    /// <summary>
    /// One rectangle per name in PlaceableRegistry.HotbarCategoryNames, with the length taken once
    /// at initialisation. The array keeps that length unless the public field is reassigned, and
    /// each entry starts as four zeros.
    /// </summary>
    public (float X, float Y, float W, float H)[] HotbarCategoryTabRectsNdc = new (float, float, float, float)[PlaceableRegistry.HotbarCategoryNames.Length];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    public float QuestTargetDist = -1f;
    /// <summary>
    /// All three follow indexes start at -1, outside any index range.
    /// </summary>
    public int WaypointFollowVehicle = -1;
    public int WaypointFollowAlbumTreasureIndex = -1;
    public int WaypointFollowRemoteSlot = -1;
    /// <summary>
    /// Both strings start empty, not null.
    /// </summary>
    public string InteractTargetName = "";
    public string InteractHint = "";

    // Local multiplayer: slot 0 = Player/Camera, 1-3 = Player2-4/Camera2-4
    public int LocalPlayers = 1;
    /// <summary>
    /// readonly Player references; the state of each Player object can still change.
    /// </summary>
    public readonly Player Player2 = new();
    /// <summary>
    /// Each camera field is public and can be reassigned.
    /// </summary>
    public Camera Camera2 = Camera.Default;
    public readonly Player Player3 = new();
    public Camera Camera3 = Camera.Default;
    public readonly Player Player4 = new();
    public Camera Camera4 = Camera.Default;

    /// <summary>
    /// Not readonly, so the whole list can be swapped. The fully qualified names refer to the same
    /// types the using directive already imports.
    /// </summary>
    public System.Collections.Generic.List<NetRemotePlayer> RemotePlayers = [];
    /// <summary>
    /// Wait times are held per int key, with a separate key list beside them.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, float> _sleepWaiting = [];
    private readonly System.Collections.Generic.List<int> _sleepWaitKeys = [];

    public bool HelpDirty = true;
    public bool WelcomeDirty = true;

    public int ViewDistanceSel = 1;

    public bool PhotoGalleryDirty = true;
    public bool BlockBookDirty = true;
    public bool AdventureBookDirty = true;
    private readonly BuildUndoHistory _buildUndo = new();
    public bool LanLobbyDirty = true;
    /// <summary>
    /// LanPort and LanRemotePort share the same default of 7757.
    /// </summary>
    public int LanPort = 7757;
    /// <summary>
    /// The default remote host is the loopback host, the local machine itself.
    /// </summary>
    public string LanRemoteHost = "127.0.0.1";
    public int LanRemotePort = 7757;
    public string LanLastJoinAddress = "";     // Laatst gebruikte host:poort
    public string LanStatus = "Niet verbonden";     // Laatste verbindingsstatus
    public bool SoundEnabled = true;

    // Gem- en aurora-timers
    private int _lastStarMilestone = -1;
    /// <summary>
    /// Starts at 15.
    /// </summary>
    private float _auroraTimer = 15f;
    /// <summary>
    /// Wave cooldowns are kept per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, float> _humanWaveCool = [];

    public string ControlsHint = "WASD lopen · Space spring · Shift sprint · T vriendje · /  kompas · M kaart";
    /// <summary>
    /// Four chat options, each null until set.
    /// </summary>
    public string[] ChatOptions = new string[4];
    /// <summary>
    /// Public, separate from the private _starterTrainTrack list.
    /// </summary>
    public readonly List<Vector3> TrainTrack = [];
    public readonly List<Vector3> SkyRings = [];
    public bool CockpitView = true;
    private float _birthdayTimer = 540f;
    /// <summary>
    /// Four mining keys, each starting at -1.
    /// </summary>
    private long _miningKey = -1;
    private long _miningKey2 = -1, _miningKey3 = -1, _miningKey4 = -1;
    private float _honeyCooldown = 4f;
    private readonly Dictionary<Entity, Vector3> _petPrintLastPos = [];
    private float _petRecallTimer = 2f;
    /// <summary>
    /// Each crop tuple holds a position, a float growth value and an int phase.
    /// </summary>
    private readonly List<(Vector3 Pos, float Grow, int Phase)> _crops = [];
    private readonly List<(Vector3 Pos, float T)> _saplings = [];

    /// <summary>
    /// A private mutable field, not a const, so its value can change at run time.
    /// </summary>
    private float DespawnDist = 188f;

    /// <summary>
    /// Starts at 8, equal to _baseViewChunks.
    /// </summary>
    private int _viewChunks = 8;

    // Structure templates
    private int _lastStructureHotbarIndex = -1;
    /// <summary>
    /// Filled by calling CreateHotbarCategoryMemory during field initialisation, before the
    /// constructor body runs.
    /// </summary>
    private readonly int[] _lastHotbarCategoryItems = CreateHotbarCategoryMemory();

    // Slot 1 namen kleur/huid/haar/ogen + uitbreidingsblok
    public Tile PlayerColor = Tile.WoolPink;
    /// <summary>
    /// Skin is a non-nullable Tile.
    /// </summary>
    public Tile PlayerSkin = Tile.Sand;
    /// <summary>
    /// Hair is a nullable Tile?, so a slot can have none. Slots 2 and 4 also have nullable hats;
    /// this slot and slot 3 have no hat field.
    /// </summary>
    public Tile? PlayerHair = Tile.Chocolate;
    public Tile PlayerEyes = Tile.Stone;
    public Tile PlayerExtraTile = Tile.WoolRed;
    /// <summary>
    /// Public default name text; any caller can replace it.
    /// </summary>
    public string PlayerName = "Telvatec";

    // Slot 2 extra speler
    public Tile Player2Color = Tile.WoolGreen;
    /// <summary>
    /// Nullable, so slot 2 can have no hat.
    /// </summary>
    public Tile? Player2Hat = Tile.Star;
    public Tile Player2Skin = Tile.WoolPink;
    public Tile? Player2Hair = Tile.WoolYellow;
    public Tile Player2Eyes = Tile.WoolBlue;

    // Slot 3 extra speler
    public Tile Player3Color = Tile.WoolBlue;
    /// <summary>
    /// Slot 3 starts with the same skin, hair and eye tiles as slot 1.
    /// </summary>
    public Tile Player3Skin = Tile.Sand;
    public Tile? Player3Hair = Tile.Chocolate;
    public Tile Player3Eyes = Tile.Stone;

    // Slot 4 extra speler
    public Tile Player4Color = Tile.WoolOrange;
    /// <summary>
    /// Nullable, so slot 4 can have no hat.
    /// </summary>
    public Tile? Player4Hat = Tile.HayTop;
    public Tile Player4Skin = Tile.Chocolate;
    public Tile? Player4Hair = Tile.WoolRed;
    public Tile Player4Eyes = Tile.WoolGreen;

    /// <summary>
    /// Starts at 1, matching the slot numbering of the fields above.
    /// </summary>
    public int EditingPlayerSlot = 1;
    public bool CharacterEditorDirty = true;

    // Base FOV and view distance value the PageUp/PageDown zoom multiplies by
    public float BaseFovRad = 1.2217306f;
    /// <summary>
    /// Starts at 8, the same as _viewChunks. BaseFovRad is in radians: 1.2217306 is about 70
    /// degrees.
    /// </summary>
    private int _baseViewChunks = 8;

    // Challenges, scoreboards, race items, zones, local skill values and dashboard
    public readonly List<Vector3> ChallengeRings = [];
    /// <summary>
    /// _challengeLastDay starts at -1 and _sprintLastDay at -2, both below DayNumber's start of 1
    /// and different from each other.
    /// </summary>
    private int _challengeLastDay = -1;
    public readonly List<Vector3> SprintStars = [];
    private int _sprintLastDay = -2;
    public readonly List<Vector3> CoopGems = [];
    private readonly List<Vector3> _coopTeamPos = [];
    private int _lastTimeWarn = -1;
    /// <summary>
    /// A FIFO queue, so notes come out in the order they were added.
    /// </summary>
    private readonly Queue<float> _melodyQueue = new();

    // Hide and seek, checkpoints, races, falling leaves, balloons, hops, fireflies, buried-treasure sound and Simon
    private readonly Dictionary<int, float> _hideSeekInView = [];
    /// <summary>
    /// Found ids go into a set, so each id counts once.
    /// </summary>
    private readonly HashSet<int> _hideSeekFound = [];
    public readonly List<Vector3> ParcoursCheckpoints = [];
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private int _parcoursLastRank = 1;
    private readonly Dictionary<int, int> _parcoursProgress = [];
    /// <summary>
    /// A list of slot and position tuples held as a field so it can be reused.
    /// </summary>
    private readonly List<(int Slot, Vector3 Pos)> _racerScratch = [];
    public readonly List<Vector3> CollectRaceItems = [];
    private readonly Dictionary<int, int> _collectRaceScore = [];
    private readonly Dictionary<int, float> _kingTime = [];
    private readonly HashSet<int> _kingWasInZone = [];
    public readonly List<Vector3> FallingLeaves = [];
    /// <summary>
    /// The velocity and floor lists are private, while FallingLeaves itself is public.
    /// </summary>
    private readonly List<Vector3> _leafVel = [];
    private readonly List<float> _leafFloor = [];
    public readonly List<Vector3> PopBalloons = [];
    private readonly List<Vector3> _balloonVel = [];
    /// <summary>
    /// Balloon ceilings are stored as floats, parallel in type to _leafFloor.
    /// </summary>
    private readonly List<float> _balloonCeilings = [];
    public readonly List<Vector3> HopPads = [];
    public readonly List<Vector3> Fireflies = [];
    private readonly List<Vector3> _fireflyVel = [];
    public string TreasureHuntProximity = "";
    /// <summary>
    /// SimonSeq is a List, so the same pad can repeat and order is kept.
    /// </summary>
    public readonly List<int> SimonSeq = [];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _simonOnPad = -1;
    /// <summary>
    /// Three pads. The coordinate arrays and the two original-block arrays also have three entries
    /// each.
    /// </summary>
    private readonly Vector3[] _simonPad = new Vector3[3];
    private readonly int[] _simonPadX = new int[3], _simonPadY = new int[3], _simonPadZ = new int[3];
    private readonly BlockType[] _simonOrig = new BlockType[3], _simonOrigUp = new BlockType[3];

    // Multiplayer mini-games, score board, network state and co-op quest
    public string RaceWinnerName = "";
    /// <summary>
    /// Starts at 1.
    /// </summary>
    public int LanLocalSlot = 1;
    /// <summary>
    /// Five scores, all 0 at start.
    /// </summary>
    public readonly int[] BuildScore = new int[5];

    // Recipe discovery and workshop animation
    public string CraftFxIngredientA = "";
    public string CraftFxIngredientB = "";
    public string CraftFxResult = "";

    /// <summary>
    /// SelectedCraftedId starts at -1 and LastWorkshopYield at 1.
    /// </summary>
    public int SelectedCraftedId = -1;
    public int LastWorkshopYield = 1;
    /// <summary>
    /// Last water positions are held per Entity instance.
    /// </summary>
    private readonly Dictionary<Entity, Vector3> _lastWaterPos = [];

    /// <summary>
    /// One entry fewer than MaxLocalPlayers.
    /// </summary>
    private readonly int[] _seenDoubleJumps = new int[MaxLocalPlayers - 1];

    private readonly List<NetEntityState> _inactiveEditionEntities = [];
    private readonly HashSet<int> _inactiveEditionPersistentAnimals = [];
    /// <summary>
    /// MaxLocalPlayers entries, all false at start.
    /// </summary>
    private readonly bool[] _emptyHands = new bool[MaxLocalPlayers];
    private readonly HashSet<int> _factoryMovedFruit = new();
    private readonly List<int> _factoryFruitIds = new();
    /// <summary>
    /// The element type is nullable, so each entry starts null. The cooldown and sequence arrays
    /// share the MaxFigureActionSlots length.
    /// </summary>
    private readonly FigureActionState?[] _figureActions = new FigureActionState?[MaxFigureActionSlots];
    private readonly float[] _figureActionCooldowns = new float[MaxFigureActionSlots];
    private readonly int[] _finishedFigureActionSequences = new int[MaxFigureActionSlots];
    public string LastFigureActionMessage { get; private set; } = "";

    /// <summary>
    /// Pilots are keyed by int, while replies are keyed by (Peer, Owner) value tuples.
    /// </summary>
    private readonly Dictionary<int, FigureCarPilot> _figureCarPilots = [];
    /// <summary>
    /// Four inputs, four reply sequences and four cockpit flags, the flags starting false.
    /// </summary>
    private readonly NetFigureCarInput[] _figureCarInputs = new NetFigureCarInput[4];
    private readonly Dictionary<(int Peer, int Owner), NetFigureCarReply> _figureCarReplies = [];
    private readonly Dictionary<int, int> _figureCarPeerSamples = [];
    private readonly int[] _figureCarReplySequences = new int[4];
    private readonly Dictionary<int, NetFigureCarState> _receivedFigureCars = [];
    private readonly bool[] _figureCarLocalCockpit = new bool[4];

    // Figure visits: one profile per local host/actor, independent per-figure counts
    private string _figureVisitorIdentity = Guid.NewGuid().ToString("N");
    /// <summary>
    /// One count per figure action slot. The identity above comes from
    /// Guid.NewGuid().ToString("N"): 32 hex digits without hyphens, new for each Simulation, and
    /// replaceable because the field is not readonly.
    /// </summary>
    private readonly int[] _figureEncounterCounts = new int[MaxFigureActionSlots];
    /// <summary>
    /// Profiles are keyed by (identity string, slot), so the same slot under a different identity
    /// is a separate profile.
    /// </summary>
    private readonly Dictionary<(string Identity, int Slot), FigureVisitorProgress> _figureVisitorProfiles = [];
    private readonly Dictionary<int, string> _figureEncounterPeerIdentities = [];
    /// <summary>
    /// Visits are keyed by a three-part value tuple.
    /// </summary>
    private readonly Dictionary<(int Peer, int Local, int Index), FigureEncounterVisit> _figureEncounterVisits = [];
    private readonly List<(int Visitor, int Owner, Vector3 Center, bool Car, string Name)> _figureEncounterVisitors = [];
    private readonly HashSet<(int Visitor, int Owner)> _figureEncounterActiveVisitors = [];
    /// <summary>
    /// This tuple has lower-case component names; names do not affect equality or layout.
    /// </summary>
    private readonly List<(int visitor, int owner, int Index)> _figureEncounterExpiredVisitors = [];
    private int _lastFigureEncounterIndex = -1;
    /// <summary>
    /// Greeting dwell times, the greeted and present sets, and the anchors all use long keys.
    /// </summary>
    private readonly Dictionary<long, float> _figureGreetingDwell = [];
    private readonly HashSet<long> _figureGreetedEncounters = [];
    private readonly HashSet<long> _figurePresentEncounters = [];
    private readonly Dictionary<long, (Vector3 Feet, bool VisitReady)> _figureGreetingVisitAnchors = [];
    private readonly List<long> _figureExpiredEncounters = [];
    /// <summary>
    /// A fixed buffer of 1028 Vector3 entries, allocated once and all zero at start.
    /// </summary>
    private readonly Vector3[] _landActorPlayerObstacles = new Vector3[1028];
    /// <summary>
    /// Five arrays sized FigureCatalog.TotalCount, one entry per catalogue index. Nullable Vector3?
    /// entries start null; the float and int entries start at 0.
    /// </summary>
    private readonly float[] _figureGreetingCooldowns = new float[FigureCatalog.TotalCount];
    private readonly Vector3?[] _figureHomes = new Vector3?[FigureCatalog.TotalCount];
    private readonly Vector3?[] _figureRoamTargets = new Vector3?[FigureCatalog.TotalCount];
    private readonly float[] _figureRoamTimers = new float[FigureCatalog.TotalCount];
    private readonly int[] _figureRoamRandom = new int[FigureCatalog.TotalCount];

    public bool SaltoCamera = true;
    /// <summary>
    /// Five distances, each 4.6.
    /// </summary>
    private readonly float[] _footCameraDistances = [4.6f, 4.6f, 4.6f, 4.6f, 4.6f];
    /// <summary>
    /// The other foot camera arrays start at 0 or false.
    /// </summary>
    private readonly float[] _footCameraShoulders = new float[5];
    private readonly float[] _footCameraSide = new float[5];
    private readonly float[] _swimFlyLean = new float[5];
    private readonly bool[] _footThirdPerson = new bool[5];
    private readonly float[] _footCameraAmount = new float[5];
    private readonly float[] _footCameraBack = new float[5];

    // Stations, trains and private bakeries
    public readonly Dictionary<int, int> TrainFruitCargo = [];
    /// <summary>
    /// Sites and bakeries are keyed by long; fruit drops are keyed by int.
    /// </summary>
    private readonly Dictionary<long, FruitSiteState> _fruitSites = [];
    private readonly Dictionary<long, FruitBakeryState> _fruitBakeries = [];
    private readonly Dictionary<int, FruitState> _fruitDrops = [];
    private readonly List<FruitView> _fruitViews = [];
    private readonly List<FruitSiteView> _fruitSiteViews = [];
    private readonly List<FruitBakeryView> _fruitBakeryViews = [];
    private readonly HashSet<long> _fruitLoadedChestKeys = [];
    /// <summary>
    /// One cooldown per local player slot.
    /// </summary>
    private readonly float[] _fruitEatCooldown = new float[MaxLocalPlayers];
    /// <summary>
    /// Fruit ids start at 1.
    /// </summary>
    private int _nextFruitId = 1;
    private readonly List<NetFruitRequest> _pendingFruitRequests = [];
    private readonly Dictionary<int, int> _lastPeerFruitSequence = [];
    /// <summary>
    /// Bags are nested maps: a string key to a per-int count map.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, int>> _visitorFruitBags = [];
    /// <summary>
    /// Each reply stores a sequence number with its message text.
    /// </summary>
    private readonly Dictionary<string, (int Sequence, string Message)> _fruitReplies = [];
    /// <summary>
    /// The private setter lets only Simulation code change it; it starts at 1.
    /// </summary>
    public int FruitStorageLocalSlot { get; private set; } = 1;

    private string _gardenSaid = "";
    /// <summary>
    /// MaxLocalPlayers entries, all false at start.
    /// </summary>
    private readonly bool[] _gardenRestartHeld = new bool[MaxLocalPlayers];

    private readonly HashSet<int> _lanRaceParticipants = [];

    // Chess state, network and remote animation
    private readonly BoardHands _chessHands = new();
    /// <summary>
    /// Capacity 30 only sets the starting size; the list starts empty. _chessOutgoing similarly
    /// starts with capacity 4.
    /// </summary>
    private readonly List<int> _chessCaptured = new(30);
    /// <summary>
    /// Both promotion squares start at -1.
    /// </summary>
    private int _chessPromotionFrom = -1, _chessPromotionTo = -1;
    /// <summary>
    /// An empty array rather than null.
    /// </summary>
    private int[] _chessTargets = [];
    private readonly Queue<NetChessInput> _chessOutgoing = new(4);
    private readonly Dictionary<int, int> _chessAcks = [];
    /// <summary>
    /// Starts empty.
    /// </summary>
    private string _chessAppliedFen = "";

    /// <summary>
    /// One Entity reference per local player, each null until set.
    /// </summary>
    private readonly Entity[] _localPetMounts = new Entity[MaxLocalPlayers];
    private readonly Vector3[] _petMountReturnPositions = new Vector3[MaxLocalPlayers];
    /// <summary>
    /// A fixed buffer of 68 Vector3 entries, allocated once.
    /// </summary>
    private readonly Vector3[] _petRideObstacles = new Vector3[68];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _primaryPetIndex = -1;

    // Mini-game result, venue discovery, mode and tag survival timer
    private string _legacyMiniGameResult = "";
    /// <summary>
    /// The private setter lets only Simulation code write it; it starts empty.
    /// </summary>
    public string LegacyMiniGameResultId { get; private set; } = "";
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private int _gameVenueFramesRevision = -1;
    /// <summary>
    /// Ordinal, case-sensitive string keys.
    /// </summary>
    private readonly Dictionary<string, string> _gameVenueIds = new(StringComparer.Ordinal);
    private string _multiplayerResult = "";
    private readonly Dictionary<int, NetMiniGameRequestResult> _miniGameRequestResults = [];
    private readonly HashSet<int> _miniGameParticipants = [];
    private readonly HashSet<int> _coopRoundParticipants = [];
    private readonly List<(int Id, Vector3 Pos)> _miniGameParticipantScratch = [];
    private readonly Dictionary<int, float> _tagSurvival = [];
    /// <summary>
    /// Starts at 1.
    /// </summary>
    public int HideSeekSeekerId = 1;

    private readonly Dictionary<int, NetAnimalBuildResult> _animalBuildResults = [];
    public string LastNetworkAnimalBuildMessage { get; private set; } = "";

    // Brick activities: Multi input buffers and remote animation
    private readonly NetBrickActivityInput[] _brickActivityInputs = new NetBrickActivityInput[4];
    /// <summary>
    /// Four received-reply counters, all 0 at start.
    /// </summary>
    private readonly int[] _brickActivityReceivedReplies = new int[4];
    /// <summary>
    /// Keyed by (player, sequence), so each sequence per player has its own reply.
    /// </summary>
    private readonly Dictionary<(int player, int sequence), NetBrickActivityReply> _brickActivityReplies = [];
    private readonly Dictionary<(int Peer, int Sequence), float> _brickActivityPeerCooldown = [];
    private readonly Dictionary<int, int> _brickActivityPeerSamples = [];
    private readonly Dictionary<int, string> _brickActivityPeerIdentities = [];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private long _brickActivityReceivedRevision = -1;

    // Block editor undo/redo, network and animation
    private readonly NetPartEditorInput[] _partEditorInputs = new NetPartEditorInput[4];
    /// <summary>
    /// Four counters and four byte-sized undo counts, so each count can hold 0 to 255.
    /// </summary>
    private readonly int[] _partEditorRepliesReceived = new int[4];
    private readonly byte[] _partRemoteUndoCounts = new byte[4];
    private readonly Dictionary<(int player, int sequence), NetPartEditorReply> _partEditorReplies = [];
    /// <summary>
    /// Stacks are held per (Peer, Slot), apart from the four local stacks in _partUndo.
    /// </summary>
    private readonly Dictionary<(int Peer, int Slot), Stack<BrickPartEdit[]>> _remotePartUndo = [];
    private readonly Dictionary<int, int> _partEditorSamples = [];
    private readonly Dictionary<int, long> _partWorldPeerAcks = [];
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private long _partWorldReceivedRevision = -1;

    // Network cake can have several carriers
    private readonly Dictionary<string, CakeCarryVisitor> _cakeCarryVisitors = new(StringComparer.Ordinal);
    /// <summary>
    /// Visitors use ordinal string keys; peer identities and carry states use int keys.
    /// </summary>
    private readonly Dictionary<int, string> _cakeCarryPeerIdentities = new();
    private readonly Dictionary<int, NetCakeCarryState> _receivedCakeCarryPeers = new();
    private readonly List<NetCakeCarryRequest> _pendingCakeCarryRequests = new();
    /// <summary>
    /// Five awaited sequences, all 0 at start.
    /// </summary>
    private readonly int[] _awaitingCakeCarrySequences = new int[5];
    private long _receivedCakeCarryRevision = -1;
    /// <summary>
    /// Proofs are keyed by (Peer, Position). The cell map goes from a position to a peer, and the
    /// LinkedList holds the same key tuples in insertion order.
    /// </summary>
    private readonly Dictionary<(int Peer, long Position), CakeUndoProof> _networkCakeUndoProofs = new();
    private readonly Dictionary<long, int> _networkCakeUndoCellPeers = new();
    private readonly LinkedList<(int Peer, long Position)> _networkCakeUndoOrder = new();
    private readonly Dictionary<int, NetFigureActionResult> _networkFigureActionResults = [];

    // Theme park rides and remote vehicles
    private readonly NetThemeParkRideInput[] _themeParkRideInputs = new NetThemeParkRideInput[4];
    /// <summary>
    /// Four reply counters; _themeParkRideReceivedSequence starts at -1.
    /// </summary>
    private readonly int[] _themeParkRideReceivedReplies = new int[4];
    private readonly Dictionary<int, int> _themeParkRidePeerSamples = [];
    private readonly Dictionary<(int Peer, int Sequence), NetThemeParkRideReply> _themeParkRideReplies = [];
    private readonly HashSet<ThemeParkRideOwner> _themeParkRideRemoteOwners = [];
    private long _themeParkRideReceivedSequence = -1;
    /// <summary>
    /// Six pilots, owner entries and blend positions, while the local input and reply sequence
    /// arrays have four.
    /// </summary>
    private readonly NetworkPilot[] _remoteVehiclePilots = new NetworkPilot[6];
    private readonly Dictionary<(int Peer, int Slot), NetVehicleReply> _vehicleReplies = [];
    private readonly Dictionary<int, int> _vehicleInputSequences = new();
    private readonly List<Vector3> _remoteVehicleActorPositions = new();
    private readonly NetVehicleInput[] _localVehicleInputs = new NetVehicleInput[4];
    private readonly int[] _receivedVehicleReplySequences = new int[4];
    private readonly int[] _receivedVehicleOwners = new int[6];
    private readonly int[] _receivedVehicleOwnerLocals = new int[6];
    private readonly Vector3[] _clientVehicleBlendFrom = new Vector3[6];
    private readonly Vector3[] _clientVehicleBlendTo = new Vector3[6];
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private float _clientVehicleBlendTime = 1f;

    public string LastAmbientMessage { get; private set; } = "";
    // City design and planet build
    private readonly List<(int X, int Z, string Kind)> _pendingCityRegions = [];
    private readonly List<(int X, int Z)> _pendingCityBare = [];
    private readonly List<CityProp> _pendingCityProps = [];
    private readonly List<CityRoad> _pendingCityRoads = [];
    private readonly List<CityPlaza> _pendingCityPlazas = [];
    /// <summary>
    /// Arrays of length MaxLocalPlayers. The nullable cells and the undo lists start null.
    /// </summary>
    private readonly PlanetCell?[] _planetMiningCells = new PlanetCell?[MaxLocalPlayers];
    private readonly int[] _planetMiningHits = new int[MaxLocalPlayers];
    private readonly BlockType[] _planetMiningBlocks = new BlockType[MaxLocalPlayers];
    private readonly List<PlanetBuildAction>[] _planetUndo = new List<PlanetBuildAction>[MaxLocalPlayers];
    private readonly List<long> _worldBuildingOrder = [];
    private readonly PlayerFigureStyle[] _playerFigureStyles = new PlayerFigureStyle[4];
    /// <summary>
    /// Five locomotion states, each created here, so no entry is null.
    /// </summary>
    private readonly PlayerLocomotionState[] _playerLocomotion = [new(), new(), new(), new(), new()];
    private readonly Dictionary<int, PlayerLocomotionState> _remoteLocomotion = [];
    private readonly Dictionary<int, int> _sandcastleStage = new();
    private readonly float[] _slideSeatY = new float[MaxLocalPlayers];
    private readonly bool[] _slideRiding = new bool[MaxLocalPlayers];
    /// <summary>
    /// Two arrays declared on one line, both of length MaxLocalPlayers.
    /// </summary>
    private readonly float[] _boatFoam = new float[MaxLocalPlayers], _boatSpray = new float[MaxLocalPlayers];
    private readonly Vector3[] _boatHead = new Vector3[MaxLocalPlayers];

    // Vehicle, town, figure, enemy and visitor animation
    private readonly bool[] _townCockpit = new bool[MaxLocalPlayers - 1];
    private readonly bool[] _townCockpitWas = new bool[MaxLocalPlayers];
    private readonly float[] _townVehicleYaw = new float[MaxLocalPlayers];
    private readonly float[] _splashPeak = new float[MaxLocalPlayers];
    private readonly bool[] _splashSwimming = new bool[MaxLocalPlayers];
    /// <summary>
    /// Both start at -1.
    /// </summary>
    private int _nearbyTownBuilding = -1, _nearbyTownVehicle = -1;
    /// <summary>
    /// _indyBoulder starts at -1, and the _townTreasures set is declared on the same line.
    /// </summary>
    private float _indyBoulder = -1f; private readonly HashSet<int> _townTreasures = [];
    /// <summary>
    /// Not readonly, so a new TownLifePeople can replace it.
    /// </summary>
    private TownLifePeople _townLifePeople = new();

    // Errands and town goals
    private int _errand = -1, _errandDoorsFor = -1;
    /// <summary>
    /// An empty array rather than null.
    /// </summary>
    private Vector3[] _errandDoors = [];
    private readonly HashSet<(string Group, string Identity)> _townGoalRewards = [];
    private int _goalTaskActor = -1;
    /// <summary>
    /// Eight Vector3 entries, all zero. The field is not readonly, so it can be replaced;
    /// _trafficPeople is built the same way.
    /// </summary>
    private Vector3[] _liftPeople = new Vector3[8];

    /// <summary>
    /// Starts at -1, and the private setter limits writes to Simulation code.
    /// </summary>
    public int MoonMission { get; private set; } = -1;

    private readonly string[] _townSetIds = new string[4];
    private readonly int[] _townSetTurns = new int[4];
    /// <summary>
    /// Each restore records a local slot, a placed set and the long keys it removed.
    /// </summary>
    private readonly Dictionary<long, (int Local, World.PlacedTownSet Set, long[] Removed)> _townSetRestores = [];
    private readonly Dictionary<long, (int Local, int Building, long Generation)> _townSetPlacements = [];
    private readonly Dictionary<long, int> _residentConversations = new();

    private readonly float[] _townRideOrbitYaw = new float[MaxLocalPlayers];
    private readonly float[] _townRideOrbitPitch = new float[MaxLocalPlayers];
    private readonly int[] _townRideOrbitKey = new int[MaxLocalPlayers];
    /// <summary>
    /// Entries start null. A WeakReference does not keep its World alive once nothing else refers
    /// to it.
    /// </summary>
    private readonly WeakReference<World>[] _townRideOrbitWorld = new WeakReference<World>[MaxLocalPlayers];
    /// <summary>
    /// A jagged array whose inner arrays start null.
    /// </summary>
    private readonly RideOrbitHull[][] _townRideOrbitHulls = new RideOrbitHull[MaxLocalPlayers][];
    private readonly bool[] _townRideOutside = new bool[MaxLocalPlayers - 1];
    private readonly bool[] _townRideWasOutside = new bool[MaxLocalPlayers];
    private readonly float[] _townRideYaw = new float[MaxLocalPlayers];
    private readonly float[] _townRidePitch = new float[MaxLocalPlayers];
    private readonly bool[] _townRideExitPending = new bool[MaxLocalPlayers];
    private readonly float[] _townRideExitRetry = new float[MaxLocalPlayers];
    /// <summary>
    /// Starts at float.MaxValue.
    /// </summary>
    private float _townRobberCaughtAgo = float.MaxValue;
    private Vector3[] _trafficPeople = new Vector3[8];
    private readonly float[] _doorPush = new float[MaxLocalPlayers];
    /// <summary>
    /// Five entries, each -1; _doorForX has the same start values.
    /// </summary>
    private readonly int[] _doorPushKey = [-1, -1, -1, -1, -1];
    private readonly Dictionary<int, float> _walkedOpenDoors = new();
    private readonly int[] _doorForX = [-1, -1, -1, -1, -1];
    /// <summary>
    /// Driver and walker maps both go from long keys to strings.
    /// </summary>
    private readonly Dictionary<long, string> _driverKeys = [];
    private readonly Dictionary<long, string> _walkerKeys = [];

    // Rocket, seats and shared activities
    private readonly bool[] _secondaryRocketCockpit = [true, true, true, true, true];
    /// <summary>
    /// Keyed by SpaceBody values.
    /// </summary>
    private readonly Dictionary<SpaceBody, Vector3> _rocketNavigationSites = [];
    /// <summary>
    /// Occupants are keyed by (Peer, Local); replies by (Peer, Player).
    /// </summary>
    private readonly Dictionary<(int Peer, int Local), SeatOccupant> _seatOccupants = [];
    private readonly Dictionary<(int Peer, int Player), NetSeatReply> _seatReplies = [];
    private readonly Dictionary<int, int> _seatPeerSamples = [];
    private readonly NetSeatInput[] _localSeatInputs = new NetSeatInput[4];
    private readonly int[] _seatReceivedReplies = new int[4];
    private readonly List<NetSeatState> _receivedSeats = [];
    private readonly HashSet<int> _sharedActivityPeers = new();
    private readonly List<(int Player, Vector3 Position)> _sharedActivityPeople = new();
    /// <summary>
    /// Two float lists declared on one line.
    /// </summary>
    private readonly List<float> _sharedActivityFloors = new(), _sharedActivityCeilings = new();
    private readonly Dictionary<int, int> _sharedSimonPreviousPad = new();
    private readonly Dictionary<int, string> _sharedTreasureBands = new();
    private readonly Dictionary<int, float> _sharedTreasurePreviousDistance = new();
    private readonly Dictionary<int, string> _sharedTreasureDirections = new();
    private readonly List<Vector3> _sharedEmptyPositions = new();
    /// <summary>
    /// Starts at -1.
    /// </summary>
    public int SharedSimonFlashPad { get; private set; } = -1;
    /// <summary>
    /// Defaults to SpaceBody.Moon.
    /// </summary>
    public SpaceBody RocketSelectedDestination { get; private set; } = SpaceBody.Moon;
    private readonly Dictionary<int, int> _storyMissionVenues = new();
    private readonly Dictionary<int, Vector3> _storyMissionGuides = new();
    private readonly ThemeParkRideOwner[] _themeParkRideSeats = new ThemeParkRideOwner[4];
    /// <summary>
    /// Four cockpit flags, all true. The camera-attached flags start false.
    /// </summary>
    private readonly bool[] _themeParkRideCockpit = [true, true, true, true];
    private readonly bool[] _themeParkRideCameraAttached = new bool[4];
    private readonly float[] _themeParkRideCameraYaw = new float[4];
    private readonly float[] _themeParkRideCameraPitch = new float[4];
    /// <summary>
    /// _localThemeParkRidePeer starts at 1 and _themeParkRideSiteVersion at -1.
    /// </summary>
    private int _localThemeParkRidePeer = 1, _themeParkRideSiteVersion = -1;

    // Head bob and render snapshot
    public bool HeadBobEnabled = true;
    /// <summary>
    /// Each head bob array has MaxLocalPlayers entries, starting at 0 or false.
    /// </summary>
    private readonly float[] _viewBobPhase = new float[MaxLocalPlayers];
    private readonly float[] _viewBobAmount = new float[MaxLocalPlayers];
    private readonly Vector3[] _viewBobFeet = new Vector3[MaxLocalPlayers];
    private readonly bool[] _viewBobFeetKnown = new bool[MaxLocalPlayers];

    /// <summary>
    /// Capacity 48 only sets the starting size; the list starts empty.
    /// </summary>
    private readonly List<(int X, int Z, int Elevation)> _waterWildlifeSites = new(48);

    // Cached attractions and landmarks for the "What do I want to do?" suggestion list
    private readonly List<WorldAttractionSite> _worldAttractions = [];

    // Figure collection and point finder
    public bool FigureCollectionDirty = true;
    /// <summary>
    /// The private setter lets only Simulation code write it; it starts empty.
    /// </summary>
    public string LastFigureFound { get; private set; } = "";
    private int _lastFigureFoundIndex = -1;
    private int _followFigureIndex = -1;
    private readonly List<(int Slot, Vector3 Pos)> _clientFigureFinders = [];
    private readonly List<(int Peer, int LocalSlot, Vector3 Pos, float Yaw, float Pitch, bool HasFacing)> _validatedFigureSeekers = [];
    /// <summary>
    /// Five entries, each long.MinValue.
    /// </summary>
    private readonly long[] _worldMapTravelAttempt = [long.MinValue, long.MinValue, long.MinValue, long.MinValue, long.MinValue];

    /// <summary>
    /// Private, so only code inside Simulation can call it.
    /// </summary>
    private Simulation(int seed, int height, WorldEdition edition,
        int partsLayoutVersion, CityLandscapeTemplate landscapeTemplate)
    {
        // Stores the seed, then passes the same value into the World constructor.
        WorldSeed = seed;
        World = new World(seed, height, edition, partsLayoutVersion, landscapeTemplate);

        // Each Find picks a creature model whose Name matches exactly, since string == is ordinal.
        // The lookups run once, after World has been built.
        _vlinderModel = Models.Creatures.Find(m => m.Name == "Vlinder");
        _visModel = Models.Creatures.Find(m => m.Name == "Vis");
        _bijModel = Models.Creatures.Find(m => m.Name == "Bij");
        _vogelModel = Models.Creatures.Find(m => m.Name == "Vogel");
        _ufoModel = Models.Creatures.Find(m => m.Name == "UFO");
        _kipModel = Models.Creatures.Find(m => m.Name == "Kip");
        _pandaModel = Models.Creatures.Find(m => m.Name == "Panda");
        // Keeps only models that meet all three conditions: not a Worker, Behavior.Walk, and not a
        // world figure according to Models.IsWorldFigure.
        _groundWalkers = Models.Creatures.FindAll(m => !m.Worker && m.Behavior == Behavior.Walk
                                                          && !Models.IsWorldFigure(m));
    }
}
