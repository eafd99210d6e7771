/*
 * Holds the state of the Simulation class: tuning constants, per-feature private fields, public
 * flags, counters and screen rectangles, and fixed tables of palettes, editor options and Dutch
 * dialogue. The only code that runs is the WelcomeResumePage property, which forwards to
 * WelcomePage, and the field initialisers. Fields are grouped by feature under short headings:
 * arcade, board games, city builder, co-op switches, vehicles, mini-games, figures and town life.
 * The public fields are plain values with no guards, so any caller with the instance can set them
 * to any value. Fields without an initialiser start at the language defaults: zero, false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Starts at 0 like every int field here that has no initialiser; nothing in this declaration
    /// limits its range.
    /// </summary>
    int _localUiSlot;
    Camera _primaryUiCamera;
    const float AirplaneWheelHeight = 0.5f;
    /// <summary>
    /// Being a public const, its value 64 is copied into every assembly compiled against it.
    /// Changing it therefore needs those callers rebuilt, not just this one. The same holds for
    /// every public const in this class.
    /// </summary>
    public const int MaximumAmbientLifePoses = 64;
    /// <summary>
    /// Together with AmbientGroundStep of 2, five attempts cover 10 units if each attempt moves one
    /// step. AmbientGroundSearchMargin of 8 is a separate value and is not derived from these two.
    /// </summary>
    const int AmbientGroundAttempts = 5;
    const float AmbientGroundStep = 2f;
    const float AmbientGroundSearchMargin = 8f;

    // Arcade stations.
    ArcadeRound _arcade;
    /// <summary>
    /// Vector3 is a value type, so this field and the other positions here hold copies, and
    /// assigning one never aliases another. A fresh instance starts at Vector3.Zero.
    /// </summary>
    Vector3 _arcadeReturn;
    Vector3 _arcadeOrigin;
    Camera _arcadeReturnCamera;
    /// <summary>
    /// Null until assigned, like every reference-typed field here without an initialiser, including
    /// the other World fields of the city sections.
    /// </summary>
    World _arcadeStationWorld;
    Vector3 _arcadeRunnerStation;
    Vector3 _arcadeKartStation;
    Vector3 _arcadeRunnerOrigin;
    Vector3 _arcadeKartOrigin;
    float _arcadeHudClock;
    bool _arcadeResultRecorded;
    bool _arcadeJumpHeld;
    /// <summary>
    /// Holds the same 2.4 as BoardGameStationReach, GameVenueReach and TownLifeReach. They are
    /// separate constants, so changing one leaves the others at 2.4.
    /// </summary>
    public const float ArcadeStationReach = 2.4f;
    /// <summary>
    /// The Dutch text says these arcade games take one local player and asks the player to leave
    /// LAN and choose one player before starting.
    /// </summary>
    public const string ArcadeSoloReason = "Deze arcadegames speel je met één lokale speler. Verlaat LAN en kies 1 speler voor je start.";

    // Board games against the computer.
    BoardGameKind _boardGameKind;
    /// <summary>
    /// Both board-game objects are null until assigned. Only one BoardGameKind is held at a time,
    /// in _boardGameKind.
    /// </summary>
    DraughtsGame _draughts;
    FourInRowGame _fourInRow;
    Vector3 _boardReturn;
    Camera _boardReturnCamera;
    /// <summary>
    /// Float timers like this one start at 0 on a fresh instance, since they have no initialiser.
    /// </summary>
    float _boardComputerDelay;
    float _boardRepeat;
    float _boardYaw;
    float _boardPitch;
    /// <summary>
    /// A pair of ints with _boardMoveY. Both start at 0.
    /// </summary>
    int _boardMoveX;
    int _boardMoveY;
    bool _boardConfirmHeld;
    bool _boardRewarded;
    /// <summary>
    /// The Dutch text says the board games are played against the computer by one player in the
    /// town, except when playing together online.
    /// </summary>
    public const string BoardGameSoloReason = "De bordspellen speel je tegen de computer met één speler in de LEGO-stad, buiten samen online.";
    public const float BoardGameStationReach = 2.4f;
    /// <summary>
    /// At 3.1 this reach is wider than the 2.4 station reach on the line above.
    /// </summary>
    public const float BoardGameTableReach = 3.1f;

    /// <summary>
    /// Plain counters and timers for the brick activities. Each starts at 0 or false.
    /// </summary>
    int _brickBumperHits;
    int _brickSavedRaceLaps;
    int _brickReceivedSkiers;
    float _brickActivityClock;
    float _brickDiscoRemaining;
    float _brickDiscoBeat;
    bool _brickActivityVehiclesPlaced;
    float _brickFxLantern;
    float _brickFxTrail;
    float _brickFxCoaster;
    /// <summary>
    /// An unsigned counter. On overflow it wraps to 0 instead of going negative, since C#
    /// arithmetic is unchecked by default.
    /// </summary>
    uint _brickFxCounter;
    float _brickEditionTimer;
    int _brickPassportAnnounced;
    /// <summary>
    /// long.MinValue is -9,223,372,036,854,775,808. TownSetUndoBase sits 2^48 (281,474,976,710,656)
    /// above it, and TownSetRestoreBase sits another 2^32 (4,294,967,296) above that. Keys counted
    /// up from this base stay below TownSetUndoBase for 2^48 steps.
    /// </summary>
    const long TownUndoBase = long.MinValue;
    /// <summary>
    /// Null until a save is pending.
    /// </summary>
    BrickPartWorldSave _pendingPartSave;
    /// <summary>
    /// Integer limits like this one are plain counts. 1024 is not derived from any other constant
    /// here.
    /// </summary>
    const int CachedPartChunks = 1024;
    string _transportSignature;
    bool _transportInitialized;
    bool _buildableTrainBlocked;
    const int TransportSegments = 12;
    /// <summary>
    /// 2048 track points against TransportSegments of 12. The two limits are independent constants.
    /// </summary>
    const int MaxBuildableTrackPoints = 2048;
    int _buildContestActorLocalSlot;
    int _buildContestLastRewardedRound;
    /// <summary>
    /// 0.3 seconds. The nullable tuple _currentCakeBite holds the block before and after as well as
    /// the local slot, and stays null when no bite is current.
    /// </summary>
    public const float CakeBiteCooldown = 0.3f;
    float _cakeClock;
    (int X, int Y, int Z, BlockType Before, BlockType After, byte LocalSlot)? _currentCakeBite;
    int _deviceSettingsHash;
    int _nextCircuitSettingSequence;
    /// <summary>
    /// A 64-bit unsigned fingerprint of the circuit settings. It starts at 0, so a fresh instance
    /// holds the same fingerprint as an all-zero one.
    /// </summary>
    ulong _circuitSettingsFingerprint;
    /// <summary>
    /// Public and unguarded, together with the three coordinates that follow. Nothing here ties the
    /// open flag to valid coordinates, and all start at 0 and false.
    /// </summary>
    public bool CircuitSettingsOpen;
    public int CircuitSettingsX;
    public int CircuitSettingsY;
    public int CircuitSettingsZ;

    // City builder.
    const int CityUndoLimit = 64;
    /// <summary>
    /// 16,777,216 bytes is 16 × 1024 × 1024, that is 16 MiB. It sits beside CityUndoLimit of 64
    /// entries, so two separate caps apply to the city undo history.
    /// </summary>
    const long CityUndoBytes = 16777216L;
    const float CityOpeningZoom = 0.62f;
    CityBuilderState _city;
    const float CityPointerReach = 4000f;
    /// <summary>
    /// Clearance values in world units: 5 for boats, 3 for low boats, 4 for dry room and 3.6 under.
    /// CityWaterSkim is 0.4.
    /// </summary>
    const float CityBoatRoom = 5f;
    const float CityLowBoatRoom = 3f;
    const float CityDryRoom = 4f;
    const float CityUnderRoom = 3.6f;
    const float CityWaterSkim = 0.4f;
    const int CityDeckColour = 26;
    const int CityPierColour = 194;
    const int CityArchColour = 21;
    /// <summary>
    /// With a pier every 16 rows, a deck 64 rows long gets piers at rows 0, 16, 32 and 48 if
    /// counting starts at 0.
    /// </summary>
    const int CityPierEveryRows = 16;
    const int CityTubeRoom = 21;
    const int CityTubePlates = 23;
    const int CityPortalPlates = 31;
    const int CityPortalRows = 2;
    CityWorksHand _worksHand;
    /// <summary>
    /// At most 96 free spots. The reach for a jump (1600) is eight times the shown reach (200), and
    /// its time budget is twice as long: 4 ms against 2 ms.
    /// </summary>
    const int CityFreeMostSpots = 96;
    const float CityFreeShownReach = 200f;
    const float CityFreeJumpReach = 1600f;
    /// <summary>
    /// A double in milliseconds, unlike the float second values elsewhere in this class.
    /// </summary>
    const double CityFreeMilliseconds = 2d;
    const double CityFreeJumpMilliseconds = 4d;
    const float CityPointerAboveGround = 110f;
    const float CityPointerPiece = 24f;
    const float CityPointerSkyReach = 800f;
    int _cityGoalReached;
    int _cityGoalPrefabs;
    int _cityBaseProps;
    int _cityBaseLand;
    const float CityStrokeSeconds = 0.1f;
    /// <summary>
    /// The Dutch text means "This can only be done in your own city."
    /// </summary>
    const string CityOwnCityOnly = "Dit kan alleen in je eigen stad.";
    const int CityRoadLinePieces = 48;
    /// <summary>
    /// Null until assigned. Value tuples compare by value, so adding the same (x, z) pair twice
    /// keeps one entry.
    /// </summary>
    HashSet<(int, int)> _cityLocked;
    /// <summary>
    /// Three consecutive public byte codes, 9, 10 and 11, for water, building and outside on the
    /// city map. As consts they are compiled into their callers.
    /// </summary>
    public const byte CityMapWater = 9;
    public const byte CityMapBuilding = 10;
    public const byte CityMapOutside = 11;
    /// <summary>
    /// 256 pixels at most and a step of at most 32. For example, 256 / 32 gives 8 steps across.
    /// </summary>
    const int CityMapMostPixels = 256;
    const int CityMapMostStep = 32;
    const float CityMapLargestBuilding = 100f;
    const float CityRailDeckStep = 1.7f;
    const float CityRailLandStep = 1.01f;
    const float CityRailMostCut = 6f;
    const float CityRailContinue = 6f;
    const int CityRailMostRoadSamples = 10;
    const float CityPavingLift = 0.2f;
    const float CityStreetPavement = 1.5f;
    const string CityHillPart = "3031";
    /// <summary>
    /// The hill plates under a building take the grass top colour of the land.
    /// </summary>
    const int CityHillColour = 28;
    /// <summary>
    /// If each course is 0.2 units high, the 60-course cap in CityHillMostCourses limits a hill to
    /// 12 units. CityFootingMost is a separate cap of 3.
    /// </summary>
    const float CityHillCourse = 0.2f;
    const int CityHillMostCourses = 60;
    const float CityFootingMost = 3f;
    /// <summary>
    /// Both water budgets are doubles in milliseconds. The coarse pass gets 1 ms, half the 2 ms of
    /// the fine pass.
    /// </summary>
    const double CityWaterMilliseconds = 2d;
    const double CityCoarseWaterMilliseconds = 1d;
    const int CityMostBoats = 8;
    /// <summary>
    /// 8 building swaps, with a separate limit of 32 keys in MaximumBuildingSwapKeys.
    /// </summary>
    public const int MaximumCityBuildingSwaps = 8;
    const int MaximumBuildingSwapKeys = 32;
    World _buildingSwapWorld;
    /// <summary>
    /// Public dressing limits: 8192 cells, 16 patches, 1536 props, 4 landmarks, 4096 replacements,
    /// 256 street roads and 40 buildings. The private key limit is 16.
    /// </summary>
    public const int DressingMaximumCells = 8192;
    public const int DressingMaximumPatches = 16;
    public const int DressingMaximumProps = 1536;
    public const int DressingMaximumLandmarks = 4;
    public const int DressingMaximumReplacements = 4096;
    public const int DressingMaximumStreetRoads = 256;
    public const int DressingMaximumBuildings = 40;
    const int DressingMaximumKeys = 16;
    const int DressingSea = 34;
    World _dressingWorld;
    World _dressingStreetWorld;
    CityLandscape _dressingStreetGround;
    /// <summary>
    /// The starter collections and the originals dictionary start null, so each must be created
    /// before use.
    /// </summary>
    Dictionary<int, CityProp> _dressingStarterProps;
    CityRoad[] _dressingStarterRoads;
    CityPlaza[] _dressingStarterPlazas;
    Dictionary<int, (CityProp, CityRoad)> _dressingStreetOriginals;
    /// <summary>
    /// Public verge limits: up to 512 verge pieces, 0.75 deep. The solid height of 2.4 lies below
    /// the overhang height of 4.5.
    /// </summary>
    public const int DressingMaximumVerge = 512;
    public const float VergeDepth = 0.75f;
    public const float VergeSolidHeight = 2.4f;
    public const float VergeOverhangHeight = 4.5f;
    public const float VergeJunctionMargin = 1.5f;
    public const float VergeDoorClearance = 2.5f;
    /// <summary>
    /// The landscape operations keep radius in [1, 32] and amount in [0.1, 40]. Counts are capped
    /// at 512 operations, 1536 props, 2048 regions and 1024 keys.
    /// </summary>
    public const int LandscapeOpsMaximumOps = 512;
    public const int LandscapeOpsMaximumProps = 1536;
    public const int LandscapeOpsMaximumRegions = 2048;
    public const int LandscapeOpsMaximumKeys = 1024;
    public const float LandscapeOpsMinimumRadius = 1f;
    public const float LandscapeOpsMaximumRadius = 32f;
    public const float LandscapeOpsMinimumAmount = 0.1f;
    public const float LandscapeOpsMaximumAmount = 40f;
    /// <summary>
    /// The Dutch word means "embellished".
    /// </summary>
    public const string LandscapeOpsLabel = "verfraaid";
    World _landscapeOpsWorld;
    public const int OwnColliderMaximumModels = 8;
    public const int OwnColliderMaximumBoxes = 4096;
    /// <summary>
    /// 120,000 rows fits easily in an int, whose maximum is 2,147,483,647.
    /// </summary>
    public const int OwnColliderMaximumRows = 120000;
    /// <summary>
    /// Parcel preparation is capped at 30,000 cells and 256 props.
    /// </summary>
    public const int ParcelPrepMaximumCells = 30000;
    public const int ParcelPrepMaximumProps = 256;
    World _parcelPrepWorld;
    /// <summary>
    /// Road building allows 16 roads and 256 removed props. Road editing allows 8 roads, 16 keys
    /// and 65,536 cells (2^16).
    /// </summary>
    public const int CityRoadBuildMaximumRoads = 16;
    public const int CityRoadBuildMaximumRemovedProps = 256;
    World _roadBuildWorld;
    public const int CityRoadEditMaximumRoads = 8;
    const int RoadEditMaximumKeys = 16;
    const int RoadEditMaximumCells = 65536;
    World _roadEditsWorld;
    const float CityStreetStep = 4f;
    /// <summary>
    /// At CityStreetStep of 4 units, 48,000 points would span 192,000 units if points are spaced
    /// one step apart.
    /// </summary>
    const int CityStreetMostPoints = 48000;
    const int CityStreetMostProps = 4096;
    /// <summary>
    /// The street map version is a float constant, 1.
    /// </summary>
    public const float CityStreetMapVersion = 1f;
    const int ClassicAirplaneDepartureDistance = 64;

    // Co-op switch gates.
    public const int CoopSwitchGateCount = 3;
    /// <summary>
    /// Three gates. A pad is held 3 s and the finish 1 s, against a 180 s limit, which is three
    /// minutes. The finish radius of 3.5 is wider than the pad radius of 1.25.
    /// </summary>
    public const float CoopSwitchHoldSeconds = 3f;
    public const float CoopSwitchFinishSeconds = 1f;
    public const float CoopSwitchTimeLimit = 180f;
    public const float CoopSwitchPadRadius = 1.25f;
    public const float CoopSwitchFinishRadius = 3.5f;
    /// <summary>
    /// Two round ids, one for the reward and one for the result. Both start at 0.
    /// </summary>
    int _coopSwitchRewardedRoundId;
    int _coopSwitchResultRoundId;

    /// <summary>
    /// readonly means this reference can only be set in a constructor or initialiser. The World
    /// object it points to can still change.
    /// </summary>
    public readonly World World;
    // The player whose keyboard drives the HUD, hotbar and menus.
    Player _uiActor;

    // Which hotbar slot is selected.
    public int HotbarIndex;

    // What the player is currently looking at.
    public RayHit Target;

    public int Stars;

    /// <summary>
    /// Fixed once the instance is built, since it is readonly.
    /// </summary>
    public readonly int WorldSeed;

    /// <summary>
    /// Nullable, so null means no anchor is set. RainbowAnchorsCreated is a separate count starting
    /// at 0.
    /// </summary>
    public Vector3? RainbowWorldAnchor;
    public int RainbowAnchorsCreated;
    bool _rainbowWasVisible;

    public float ScoreGlow;
    public int ScorePop;

    // 0..1; 1 right after breaking or placing a block, decays toward 0.
    public float HandSwing;

    /// <summary>
    /// The cap of 9999 is a public const.
    /// </summary>
    public const int MaxStack = 9999;

    public int LastCraftVersion;
    /// <summary>
    /// Five seconds.
    /// </summary>
    public const float LastCraftVisibleSeconds = 5f;

    public bool HelpOpen;
    public bool SettingsOpen;

    public int WeatherSel;
    public int TimeSel;

    public bool RecipesOpen;
    public bool CraftPickerOpen;

    // Set while the player is near a workbench.
    public bool NearWerkbank;

    // The chest panel and which chest the player is at.
    public bool ChestOpen;

    /// <summary>
    /// A long key and an (X, Y, Z) tuple both describe the chest. Nothing in these declarations
    /// keeps the two in step.
    /// </summary>
    public long ChestPosKey;
    public (int X, int Y, int Z) ChestPos;

    /// <summary>
    /// Two public counters share this line and both start at 0.
    /// </summary>
    public int ActionChestDeposit; public int ActionChestWithdraw;

    public int BombExplosions;

    float _circuitScanTimer;
    float _circuitPulseClock;
    bool _circuitPulseOn;

    // Interactive blocks.
    public int FurnitureInteractions;

    public int TrapdoorsToggled;
    public int OvensToggled;
    public int MusicBoxPlays;
    public int BedsUsed;
    public int SeatsUsed;
    public int SurprisesOpened;
    public int SurpriseRocksHidden;

    /// <summary>
    /// WorldUpgradeLevel starts at 0, below this current level of 1, until it is assigned.
    /// </summary>
    public const int WorldUpgradeCurrent = 1;
    public int WorldUpgradeLevel;

    // Machines and everyday props.
    public int MachineKicks;

    public int SpringpadBounces;
    public int NoteHits;
    public float LastNoteHz;
    float _springCooldown;
    float _noteCooldown;
    public int DanceParties;
    public float DancePartyTimer;

    // Beds and sofas.
    public int FurnitureUses;
    int _furnitureGameTurns;
    public float RestingTime;
    Vector3 _restSeat;
    public int RestsCompleted;
    int _lastRestRewardDay;
    /// <summary>
    /// Rest takes 25 seconds. _lastRestRewardDay starts at 0.
    /// </summary>
    public const float RestSeconds = 25f;

    public int ThroneSits;
    public int MachineActions;

    // Flowing water.
    float _waterScanTimer;
    bool _waterWasActive;
    float _waterActiveTimer;
    /// <summary>
    /// The top water level is 7.
    /// </summary>
    const int WaterMaxLevel = 7;

    public int WaterSplashes;
    public int WaterFlowCells;
    public int WaterPumpsUsed;
    public int WaterBlocksPumped;

    public int ActionCraftConfirm;

    public Vector3? Waypoint; // null = arrow hidden

    /// <summary>
    /// Private flags for the waypoint arrow. WaypointArrivals and WaypointNearCount are public
    /// counters.
    /// </summary>
    bool _waypointArmed;
    public int WaypointArrivals;
    bool _waypointNearAnnounced;
    public int WaypointNearCount;

    /// <summary>
    /// A float with no initialiser, starting at 0.
    /// </summary>
    public float SleepFade;

    bool _sleeping;
    bool _sleepDayBumped;
    float _sleepClock;

    public int DayGreetings;

    float _petSparkleTimer;

    float _achievementsTimer;

    /// <summary>
    /// An enum field without an initialiser starts at its zero value.
    /// </summary>
    BlockType _lookAtBlock; // last look-at block (for hover cues)
    float _lookAtTimer; // hover dwell time (s)
    bool _lookAtShown; // already offered the hint

    public bool MinimapOpen;

    public bool HudEssentialsMode;

    public bool HudInventoryEnabled;

    public bool RdpMouseMode;

    public Vector3? HuntTarget;

    // Cooldowns.
    float _snowballCd;

    float _partyCd;
    float _whistleCd;

    public int CraftCount;
    public int PlaceCount;
    public int BreakCount;

    // Fishing.
    public bool Fishing;

    public Vector3 BobberPos;
    /// <summary>
    /// Counts seconds down. FishBiting is a separate flag.
    /// </summary>
    public float FishCountdown; // seconds until a bite
    public bool FishBiting;

    public int TimeSpeedSel;

    float _candyRainDuration;

    int _houseStyle;

    public int HousesBuilt;

    // Shooting star.
    float _shootingStarLife;

    /// <summary>
    /// Two Vector3 fields declared on one line. Both start at Vector3.Zero.
    /// </summary>
    Vector3 _ssPos, _ssVel;
    public int ShootingStarsSpawned;

    float _rainbowRainTimer;

    Weather.Kind _prevWeatherState;
    public int BombTicks;

    Vector3? _giftFall;

    Vector3 _giftFallVel;
    public int SnowballImpacts;

    public bool DiaryOpen;

    public bool DiaryDirty;

    public const int BoatKindCount = 5;

    public const int MaxBuildableAnimalPopulation = 96;

    public int BestiaryPage;

    public const float RealTownDoorReach = 2.0f;

    // Session stats.
    Vector3 _lastPathDrop;

    float _pathDistAccum;
    public bool TrampolineCharged;
    int _lastStreamPlayerCount;
    uint _lastStreamPlayerLoadMask;
    public float DistanceWalked;
    public int SnowballsThrown;
    public int FishCaught;
    public int PaintStrokes;
    public int PhotosTaken;
    public bool StatsOpen;
    Vector3 _lastWalkPos;
    string _focusedQuestTitle;
    public int MaxTowerHeight;
    public float TowerBaseY;

    // Trail hunt.
    public Vector3[] TrailWaypoints; // null = no trail

    bool _trailNeedsRecovery;
    float _trailRecoveryRetry;

    public int TrailNextIndex;

    public int TrailCompleted;

    public Vector3? CaveRescuePos;

    public Entity CaveRescuePet;
    public int CaveRescueCompleted;

    public Vector3? RainbowFlowerPos;
    public int RainbowFlowerFound;

    public Vector3? TreasureChestPos;
    public int TreasureChestFound;

    public Vector3? SleepQuestPos;

    public Vector3? FishingQuestPos;
    public int SaplingQuestBaseCount;

    public int ButterfliesCaught;
    public int NightsSlept;
    public int FallingStarsCaught;

    public int HouseBuildProgress;

    public bool QuestsOpen;

    bool _questsBuilt;
    float _petStarTimer;
    public int QuestsCompleted;
    bool _bestiaryOpen;
    bool _collectionOpen;

    public int TreasurePickups;

    public float LastTreasureGlow;
    /// <summary>
    /// An array of nullable positions. The array itself is null until created.
    /// </summary>
    Vector3?[] _treasurePos;

    public float LightningFlash;

    float _meteorBurst;
    float _petHeartTimer;

    Vector3? _rocketPos;
    float _rocketAge;
    float _bubbleTimer;

    Vector3? _wishStarPos;
    Vector3? _wishFlowerPos;
    /// <summary>
    /// A readonly reference, set only in a constructor or initialiser.
    /// </summary>
    readonly Model _bijModel;
    readonly Model _ufoModel;
    public int UfoFlyovers;
    float _cometLife;
    float _questCometRetry;
    Vector3 _cometPos, _cometVel;
    public int CometEvents;
    public int HomeTrailPulses;
    public int WaypointTrails;

    public int FlowerBonuses;
    public int UfoGifts;
    public int EggsLaid;
    public int AcornDrops;
    public int BloemenVlinders;
    public int FishJumps;
    public int PetHugs;
    public int SandFlowers;
    public int SpontaneSaplings;
    public int FlowerPatches;
    public int MushroomPatches;

    public int TreintjeEvents;

    public int AutootjeEvents;
    public int BalloonReleases;
    public int VogelPerches;
    public int KonijnHops;

    public int WolfHowls;

    public int VosHunts;
    public int PuddleDrops;
    float _puddleTimer;
    Weather.Kind _puddleLastWeather;
    public int LeavesFalling;
    public int GrassSnowDrops;
    public int WindGusts;
    float _windAngle;

    public int SunriseRings;

    public int PumpkinSprouts;

    public int BeeFlowerVisits;
    public int DustDevils;
    public int TallGrassSprouts;

    public int KipStampedes;

    readonly Model _kipModel;

    public int MatchPlaces;

    BlockType _lastBrokenBlock;
    float _matchPlaceWindow;

    public int VosGifts;

    public int SchaapWool;
    public int PetMusicNotes;
    public int SchildpadTracks;
    public int SeasonFootsteps;

    public int HondBlaffen;

    public int KatPurrs;
    public int KipFeathers;

    public int StargazerBonuses;

    float _stargazerLookSec;

    public int ComboMegaBursts;

    int _lastComboMega;
    public int ShellsFound;
    public int BalloonSwarmReleases;
    public int TreeShakeEvents;

    public int WishWaterSplashes;

    public int PetRibbons;
    public int VogelFeatherTrails;

    public int BeeBuzzAuras;
    public int SprintJumpTrails;
    public int WishRingsFlashed;

    public int KipKlucks;

    public int VosHowls;
    public int TreeSwirls;

    public int MiningStreaks;
    int _miningStreakStone;

    public int FossilsFound;

    public int MysteryBoxDrops;
    public int SingingBirdSparkles;

    public int DancingMushroomBursts;

    public int FairyDustEvents;

    public int RainbowPuddleDrops;

    public int LuckyPennyFinds;

    public int FlyingPizzaSightings;
    public int CrystalGeodeBursts;

    public int GhostFootprints;

    public Vector3? DiscoveryHelperPos;

    public Vector3? DiscoveryHelperTarget;
    public string DiscoveryHelperHint;
    float _helperBob;

    float _helperLifetime;
    bool _helperIntroShown;
    public int DiscoveryHints;
    public bool DiscoveryHelperEnabled;
    int _lastSeenBreakCount;
    int _lastSeenPlaceCount;

    float _idleTipTimer;

    public int IdleTipsShown;
    public int SunsetPhotos;
    public int RainOnHead;
    float _rainHeadTimer;
    public int PinguinGlides;
    public int BalloonPops;
    public int CakeGlows;
    public int WaterWaves;
    public int SunsetClouds;

    public int AdelaarLoops;

    Vector3? _adelaarPos;
    float _adelaarAge;
    public int ShootingStarJumpBonuses;
    public int IceTwigs;
    public int BlockPlacePuffs;
    public int DistantTornados;
    public int NightRainbowSteps;

    public int VogelVFormations;

    public int SnakeTrails;

    public int TripleGiftDrops;

    public int LuckyMineFlashes;

    public int WoolRainbowBursts;

    public int VogelFlowerPicks;

    public int CloudShadows;
    public bool AchievementsOpen;

    public bool PauseOpen;

    public int TextureQualitySel;

    public int WindowResolutionSel;

    public int MaximizeRequests;
    public bool QuitRequested;

    public int WorldReseedRequest;
    public int HomeWarpRequest;
    public int SafeModePresetRequests;

    // Action requests from the clickable labels.
    public int ActionSnowball;

    public int ActionParty;
    public int ActionTame;
    public int ActionMount;

    public int ActionWaypoint;

    public int ActionSleep;

    public int ActionFish;

    public int ActionHunt;

    public int ActionHouse;

    public int ActionPhoto;
    public int ActionMagicWand;
    public int ActionCraft;
    public int ActionMinimap;
    public int ActionBlockBook;
    public int ActionFly;
    public int ActionRecipes;
    public int ActionQuickSave;

    public int ActionQuickLoad;

    public int ActionShooAnimals;

    public int ActionMinimapZoomIn;
    public int ActionMinimapZoomOut;

    public int ActionResetProgress;

    public int ActionWeatherStrength;

    public int ActionDayLength;
    public int ActionTimeShiftFwd;
    public int ActionTimeShiftBack;

    public bool VehicleFinderOpen;
    /// <summary>
    /// Six per page, the same value as ActionTargetRowsPerPage.
    /// </summary>
    public const int ActionTargetsPerPage = 6;

    bool _gamesOpen;

    public int GamesPage;

    public int GamesTab;

    public int GamesFilter;

    /// <summary>
    /// Each rect is a tuple of X, Y, width and height in normalised device coordinates. All start
    /// at zero.
    /// </summary>
    public (float X, float Y, float W, float H) HudMenuRectNdc;

    public (float X, float Y, float W, float H) HudVehicleRectNdc;
    public (float X, float Y, float W, float H) HudPetsAwayRectNdc;

    public float PetWaitTimer;

    public int PetShoos;

    public int AnimalShoos;

    public (float X, float Y, float W, float H) HotbarRectNdc;

    public bool PointerMode;

    public (float X, float Y, float W, float H) CompassRectNdc;

    public (float X, float Y, float W, float H) ResumeRectNdc;

    public (float X, float Y, float W, float H) HotbarBlocksTabRectNdc;

    public (float X, float Y, float W, float H) HotbarStructuresTabRectNdc;

    public float HotbarSlotWidthNdc;

    public bool WaypointFollowQuestTarget;

    public bool WaypointFollowMiniGameTarget;
    public bool WaypointFollowAlbumTreasure;

    public Vector3? MagicPortalA;
    public Vector3? MagicPortalB;
    bool _portalWasActive;
    public int PortalTraversals;
    public int PortalPairsBuilt;
    float _portalCooldown;
    float _portalSparkleTimer;

    public (float X, float Y, float W, float H) QuestTrackerRectNdc;

    public Entity NearestInteractTarget;

    public int InteractHintVersion;

    public (float X, float Y, float W, float H) HoveredButtonRectNdc;

    /// <summary>
    /// A pointer position in normalised device coordinates, alongside PointerVisible.
    /// </summary>
    public (float X, float Y) PointerNdc;

    public bool PointerVisible;

    // Mirrors of the player-2 slots after its tick.
    public int HotbarIndex2;

    public RayHit Target2;
    public float HandSwing2;

    // Mirrors of the player-3 / player-4 slots after their ticks.
    public int HotbarIndex3;

    public RayHit Target3;
    public float HandSwing3;

    public int HotbarIndex4;
    public RayHit Target4;
    public float HandSwing4;

    public int NetSleepSkips;

    /// <summary>
    /// Ninety seconds.
    /// </summary>
    public const float SleepWaitSeconds = 90f;

    /// <summary>
    /// A 64-bit mask. The explicit 0 equals the default value.
    /// </summary>
    ulong _lanGreetingMask = 0;
    public int LanAutoGreetings;
    public int LanSillyActions;
    /// <summary>
    /// Page indices for the menus. All start at 0.
    /// </summary>
    public int SettingsPage;

    public int SettingsActionsSection;

    public int PausePage;

    public int HelpPage;

    public int RecipePage;

    public int PhotoPage;

    public bool WelcomeOpen;

    public int WelcomePage;

    /// <summary>The welcome screen page play resumes on; the same value as WelcomePage.</summary>
    public int WelcomeResumePage { get => WelcomePage; set => WelcomePage = value; }

    /// <summary>
    /// The story stage starts at 0. StoryTransitions is a separate count.
    /// </summary>
    public int StoryStage;
    public int StoryTransitions;
    float _storyClock;
    bool _storyInitialMsgShown;

    public bool PhotoGalleryOpen;

    public bool BlockBookOpen;
    public int BlockBookFilter;
    public int BlockBookPage;
    /// <summary>The materials page the build book's UI shows.</summary>
    public int BuildBookMaterialsPage;
    /// <summary>The game whose rules the games screen's UI shows.</summary>
    public int SelectedGame;
    /// <summary>
    /// Label of the button that resumes play on the open screen, as the UI sets it; null when no
    /// screen offers one.
    /// </summary>
    public string? ExplicitResumeAction;
    /// <summary>What must hold once that button has been pressed; null when nothing is checked.</summary>
    public Func<Simulation, bool>? ExplicitResumeActionState;
    public bool AdventureBookOpen;

    public bool BuildAssistEnabled;

    public int BuildRotation;
    /// <summary>
    /// Twelve build undo steps, far fewer than CityUndoLimit of 64.
    /// </summary>
    public const int BuildUndoLimit = 12;

    public bool LanLobbyOpen;

    public int LanHostRequests;

    public int LanJoinLocalRequests;
    public int LanJoinAddressPromptRequests;
    public int LanNamePromptRequests;
    public int LanCopyJoinCodeRequests;
    public int LanDiscoverHostRequests;
    public int LanJoinRemoteRequests;
    public int LanFirewallRequests;
    public int LanDisconnectRequests;

    public bool MusicEnabled;

    public bool ReducedMotion;

    public bool HighContrastUi;

    public int FanfareEvents;
    public int StarMilestones;

    public int PetWhistles;

    public int PetFeedings;
    float _sprintHoldClock;
    public int RainbowSprintIdx;

    public int GlideTicks;

    public int AuroraEvents;

    public int BouquetSpreads;
    public int CloudBounces;
    float _cuddleClock;

    public int CuddleEvents;

    public int NpcWaves;

    public int NpcWavesBack;

    public bool ChatOpen;
    public bool ChatDirty;

    public string ChatNpcName;
    public Entity ChatNpcEntity;

    public string ChatLastReply;

    public string ChatLastPlayerLine;

    public string ChatPendingAction;

    public bool ChatWaitingForLlm;

    public int ChatExchangeCount;

    public int ChatsHeld;

    public int ChatRequestToken;

    // Airplane.
    public Vector3 AirplanePos;

    public float AirplaneYaw;

    public float AirplanePitch;

    public float AirplaneRoll;
    public Vector3 AirplaneVelocity;
    /// <summary>
    /// Private flight values for the airplane, all starting at 0. The two rates share one
    /// declaration.
    /// </summary>
    float _airplaneThrottle;
    float _airplaneEngine;
    float _airplanePitchRate, _airplaneRollRate;

    public bool AirplaneAlive;

    public bool InAirplane;

    public int PlaneSplitDriver;

    public int AirplaneFlights;
    public float AirplaneDistance;
    public int AirplaneLandings;

    /// <summary>
    /// Both initialisers equal the defaults, false and Vector3.Zero.
    /// </summary>
    bool _planeFlewHigh = false;
    Vector3 _airplanePrevPos = Vector3.Zero;

    /// <summary>
    /// Mount reach is 9 units across and 12 units vertically.
    /// </summary>
    public const float MountRange = 9f;
    public const float MountVerticalRange = 12f;

    /// <summary>
    /// 12 equals AnimalShooRadii[2] in the table [4, 8, 12, 16].
    /// </summary>
    public const float DefaultAnimalShooRadius = 12f;

    // Boat.
    public Vector3 BoatPos;
    public float BoatYaw;

    public int BoatSplitDriver;

    public Vector3 BoatVelocity;
    public bool BoatAlive;

    public bool InBoat;

    public int BoatTrips;
    public float BoatDistance;

    /// <summary>
    /// The previous position starts at Vector3.Zero. The other vehicles have a matching
    /// prev-position field with the same start.
    /// </summary>
    Vector3 _boatPrevPos = Vector3.Zero;

    // Train cart.
    public Vector3 TrainCartPos;

    public float TrainCartYaw;
    public bool TrainCartAlive;

    public bool InTrain;

    public int TrainSplitDriver;

    public int TrainTrips;
    public float TrainCartProgress;
    public float TrainCartSpeed;

    // Helicopter.
    public Vector3 HelicopterPos;

    public float HelicopterYaw;
    public float HelicopterPitch;
    public float HelicopterRoll;

    float _helicopterYawRate;

    public Vector3 HelicopterVelocity;
    public bool HelicopterAlive;

    public bool InHelicopter;

    public int HeliSplitDriver;

    public int HelicopterTrips;

    public float HelicopterDistance;

    Vector3 _helicopterPrevPos = Vector3.Zero;

    // Rocket.
    public Vector3 RocketPos;

    public float RocketYaw;

    public float RocketPitch;
    public Vector3 RocketVelocity;
    public bool RocketAlive;

    public bool InRocket;

    public int RocketSplitDriver;
    public int RocketTrips;
    public float RocketDistance;
    public bool RocketFiring;

    Vector3 _rocketPrevPos = Vector3.Zero;

    // Hot-air balloon.
    public Vector3 BalloonPos;

    public float BalloonYaw;
    public Vector3 BalloonVelocity;
    public bool BalloonAlive;

    public bool InBalloon;

    public int BalloonSplitDriver;

    public int BalloonTrips;
    public float BalloonDistance;

    Vector3 _balloonPrevPos = Vector3.Zero;
    public int SkyRingsPassed;

    public int SkyRingChallengeRound;

    float _skyRingRespawnTimer;

    /// <summary>
    /// The Dutch name means "second airplane".
    /// </summary>
    public const string Tier2PlaneName = "Tweede vliegtuig";
    public Vector3 AirplaneTier2Pos;
    public float AirplaneTier2Yaw;
    public bool AirplaneTier2Alive;
    public bool AirplaneTier2Found;

    float _tier2SparkleT;
    int _tier2SparkleStep;

    public int CameraViewToggles;

    Vector3 _camBlendFrom;
    /// <summary>
    /// A blend value starting at 0.
    /// </summary>
    float _camBlendT;

    bool _wasInVehicle;

    bool _wasInTownSeat;

    public int DiaryEntries;
    public int BirthdayParties;

    public string FirstTimeCardSpecies;

    public float FirstTimeCardTimer; // counts down while the card shows
    public int FirstTimeCards;
    public int TreasureHunts;
    public Vector3? TreasureMapTarget;
    float _seasonalParticleTimer;
    public int FootstepTicks;
    float _footstepTimer;
    public int WaterStateChanges;
    bool _wasSubmerged;

    public int BirdFlocks;

    public int WishFlowersPicked;
    public int TallGrassRustles;
    public int OreSparkles;

    public int LogBonuses;

    public int MineSurprises;
    /// <summary>
    /// A per-player hit count for the first slot. _miningHits2 to _miningHits4 hold slots 2 to 4.
    /// </summary>
    int _miningHits;

    public int MiningTaps;

    int _miningHits2;
    int _miningHits3;
    int _miningHits4;

    public int HoneyDrops;

    public int CaveSparkles;

    public int PetPrints;

    public int SnowballEntityHits;

    public int PetRecalls;

    public int ComboHighest;
    int _comboCount;
    float _comboTimer;
    public int ComboBonuses;

    public float NewWorldConfirmTimer;

    public float ResetConfirmTimer;
    public bool ResetRequested;

    public float CamShake;

    public bool MagicWand;

    float _speechTimer; // seconds the last speech line has left

    public int TreeGrowCheers;

    bool _prevOnGround; // the previous tick's ground state - the landing check.

    // Entities.
    const int EntityTarget = 34;

    /// <summary>
    /// A spawn ring of 70 units. EntityTarget is 34.
    /// </summary>
    const float SpawnRing = 70f;
    public int EntityDespawns;

    public int RainRipples;

    public int WaterSteamPuffs;

    public int CaveDrips;
    int _rng;
    int _lastBlockHotbarIndex;

    // Avatar outfit.
    public Tile? PlayerHat;
    public Tile? PlayerAccessory;
    public Tile? PlayerCape;
    public PlayerExtra PlayerExtraKind;

    public Tile? Player2Accessory;

    public Tile? Player2Cape;

    public Emote Player2ActiveEmote;

    public float Player2EmoteTimer;

    public Tile? Player3Hat;

    public Tile? Player3Accessory;
    public Tile? Player3Cape;
    public Emote Player3ActiveEmote;
    public float Player3EmoteTimer;
    public Tile? Player4Accessory;
    public Tile? Player4Cape;
    public Emote Player4ActiveEmote;
    public float Player4EmoteTimer;
    public bool CharacterEditorOpen;

    public NetRemotePlayer? CharacterPreviewPlayer;

    public float CharacterPreviewYaw;
    public Emote ActiveEmote;

    public float EmoteTimer;
    public int EmotesDone;

    int _nextSillyLanEmote;

    readonly Model _vlinderModel;
    readonly Model _visModel;
    readonly Model _vogelModel;
    readonly Model _pandaModel;
    public int GuaranteedPandasSpawned;
    public int GuaranteedWaterAnimalsSpawned;
    public Vector3? WaterLifeCenter;

    /// <summary>
    /// readonly fixes the list reference only, so models can still be added or removed.
    /// </summary>
    readonly List<Model> _groundWalkers;

    int _wildlifeSpawnCursor;

    int _entityFrame;
    /// <summary>
    /// A cap of 4000 particles.
    /// </summary>
    const int ParticleCap = 4000;

    int _reducedMotionParticleSkip;

    float _lanternScanTimer;
    /// <summary>
    /// Twelve glow sources per scan.
    /// </summary>
    const int MaxGlowSourcesPerScan = 12;

    float _interactScanTimer;
    float _caveHaloTimer;

    public bool PlayerInDarkCave;

    public int ChallengeRingsPassed;

    public int ChallengeCompletions;
    float _challengeDayTimer;

    public Vector3? TreasureIslandPos;
    public bool TreasureIslandFound;
    public int TreasureChestsFound;

    public int RainbowUnicornsTamed;

    public int SprintStarsCollected;

    public int SprintCompletions;
    public int SprintBest;

    /// <summary>
    /// The only bool in this section that starts true.
    /// </summary>
    public bool MiniGamesEnabled = true;
    public int CoopCollected;

    float _sprintDespawn;
    float _sprintDayTimer;
    int _miniGamesOfferedToday;

    public int CoopGoal;
    public float CoopTimer;
    public int CoopCompletions;
    public bool CoopWon;

    public bool CoopChallengeActive;
    public int CoopStartRequests;
    public float GameCountdown;
    float _togetherClock;

    public int TogetherMoments;

    float _postGameHintTimer;
    int _cheerIndex;
    int _goIndex;
    float _melodyClock;

    // Hide & Seek.
    public bool HideSeekActive;
    public float HideSeekTimer;
    public int HideSeekFound;
    public int HideSeekTotal;

    /// <summary>
    /// Three seconds.
    /// </summary>
    public const float HideSeekSpotSeconds = 3f;

    float _hideSeekTotalTime;
    float _hideSeekHintClock;

    public bool HideSeekHintOn;
    public Vector3? HideSeekHintTarget;
    public float HideSeekHintDistance;

    public Vector3 HideSeekArenaCenter;
    public float HideSeekArenaRadius;
    float _hideSeekArenaStart;
    float _hideSeekArenaMin;

    public bool ParcoursActive;
    public float ParcoursTimer;
    public int ParcoursTotal;

    public int ParcoursWinnerId;

    public float SpeedBoostTimer;

    public bool TopRaceActive;

    public float TopRaceTimer;
    public Vector3 TopGoal;
    public int TopRaceWinnerId;

    public bool CollectRaceActive;
    public float CollectRaceTimer;
    public int CollectRaceWinnerId;

    public bool KingActive;
    public float KingTimer;
    public Vector3 KingZone;
    /// <summary>
    /// A radius of 4 units.
    /// </summary>
    public const float KingRadius = 4f;
    float _kingCueClock;
    public int CollectRaceBest;

    public float KingBestTime;
    public int KingWinnerId;
    public int LeafCaught;
    public int LeafCompletions;
    public int LeafBest;
    public int LeafTotal;
    public int BalloonsPopped;
    public int BalloonPopCompletions;
    public int BalloonPopBest;
    public int BalloonPopTotal;
    public int HopIndex;
    public int HopTotal;
    public int HopCompletions;
    public int HopBest;
    public int FirefliesCaught;
    public int FireflyTotal;
    public int FireflyCompletions;
    public int FireflyBest;
    Vector3 _fireflyCenter;

    public Vector3 TreasureHuntPos; // the hidden Star (not shown in the world)
    public bool TreasureHuntActive;
    public int TreasureHuntFinds;
    public int TreasureWarmerTips;
    float _treasurePrevDist;
    float _treasureSparkleCd;
    float _treasureTipCd;
    float _treasureTimeout;

    public bool SimonActive;

    public bool SimonInInput;
    public int SimonRoundsWon;
    int _simonInputIdx;
    int _simonPlayIdx;
    float _simonTimer;
    float _simonOverall;
    bool _simonVoxelPadsPlaced;
    public int FireworksCount;
    public bool RaceActive;
    public Vector3 RaceStart;
    public Vector3 RaceFinish;
    public int RaceWinner;
    public float RaceCountdown;
    public float RaceElapsed;
    public int RaceRoundId;
    public bool RaceNetworkControlled;
    /// <summary>
    /// Starts at 0, like RaceRoundId.
    /// </summary>
    int _closedNetworkRaceRoundId;

    public bool LanHostActive;
    public bool LanClientActive;
    /// <summary>
    /// Ninety seconds, the same as BuildContestDuration.
    /// </summary>
    public const float RaceTimeLimit = 90f;
    public bool BuildContestActive;
    public float BuildContestTimer;
    public int BuildContestWinner;
    public const float BuildContestDuration = 90f;
    /// <summary>
    /// An array of nullable markers. The array is null until created.
    /// </summary>
    Vector3?[] _treasureMarker;

    public int SaplingsPlanted;
    public bool CraftFxBrandNew;
    public float CraftFxTime;
    public int CraftFxVersion;
    public bool CraftFxFailed;

    public int CraftedItemsPlaced;

    public int RoomPartyCount;

    int _roomPartyBestKinds;

    float _roomPartyScanClock;

    public int SwimmersRescued;

    (int hash, int ActionState, int world, long anchorKey, int value)? _furnitureCount;

    public int DoubleJumpEvents;

    bool _editionScenarioInitialized;

    int _figureActionSequence;
    int _figureActionRequestSequence;

    bool _receivedFigureActionState;

    FigureActionRequest? _pendingFigureAction;
    long _pendingFigureActionStarted;

    const float FigureCarWedgedAfterSeconds = 5f;
    const float FigureCarWedgedWithin = 1.5f;
    const int FigureCarFreeSpotReach = 24;
    int _figureCarInputSequence;

    public const float FigureEncounterReturnDistance = 40f;

    public const float FigureEncounterReturnSeconds = 3f;

    /// <summary>
    /// One million fits in an int.
    /// </summary>
    public const int MaximumFigureEncounterCount = 1000000;
    /// <summary>
    /// 1024 visitor profiles at most.
    /// </summary>
    public const int MaximumFigureVisitorProfiles = 1024;
    bool _figureVisitorIdentityExplicit;
    bool _receivedFigureEncounterState;
    /// <summary>
    /// The explicit false equals the default.
    /// </summary>
    bool _figureEncounterHostRole = false;
    /// <summary>
    /// Starts at 0 before any finder is recorded, as does _lastFigureUniqueFinderSlot: the
    /// snapshot rules and every reset give "no finder" as slot 0.
    /// </summary>
    int _lastFigureEncounterFinderSlot = 0;
    int _lastFigureEncounterCount;
    int _lastFigureUniqueFinderSlot = 0;

    bool _lastFigureEncounterEventWasLocal;
    int _landActorPlayerObstacleCount;

    /// <summary>
    /// The current hunt version is 2. _figureHuntVersion starts at 0, below it, until assigned.
    /// </summary>
    const int CurrentFigureHuntVersion = 2;
    /// <summary>
    /// Grid spacing of 450 units.
    /// </summary>
    const float FigureGridSpacing = 450f;

    /// <summary>
    /// A ulong has 64 bit positions, so one bit per figure can flag at most 64 figures.
    /// </summary>
    ulong _figureHuntPlacedMask;
    int _figureHuntVersion;
    Vector3 _figureHuntOrigin;
    bool _figureTargetRevealed;
    float _figureSearchArrowCycle;
    float _figureSearchDistanceCycle;

    int _figureTargetEncounterCount;
    /// <summary>
    /// The foot camera stays back 4.6 units, which lies inside its [1.6, 8] distance range.
    /// Shoulder offset is capped at 1.2.
    /// </summary>
    public const float FirstPersonEyeRise = 0.08f;
    public const float FootCameraBack = 4.6f;
    public const float FootCameraRise = 0.1f;
    public const float FootCameraClearance = 0.22f;
    public const float FootCameraMinDistance = 1.6f;
    public const float FootCameraMaxDistance = 8f;
    public const float FootCameraMaxShoulder = 1.2f;
    public const float SwimLeanAngle = 1.15f;
    public const float FlyLeanAngle = 1.2f;

    /// <summary>
    /// Null until created. The two ulong fields beside it start at 0.
    /// </summary>
    Dictionary<long, int> _freshSaveLoadChunks;
    ulong _freshSaveLoadBaseline;
    ulong _freshSaveLoadEdits;

    /// <summary>
    /// -24 sits far above long.MinValue, so it stays clear of the three undo and restore key bases.
    /// </summary>
    public const long TrainFruitChestKey = -24;

    float _fruitAutoPickupDelay;
    bool _fruitStarterMade;
    bool _fruitLoadInProgress;
    int _nextFruitSequence;
    int _lastFruitReplySequence;
    float _fruitStorageUiClock;
    GardenRound _garden;
    int _gardenRoundsStarted;
    bool _gardenRewarded;
    /// <summary>
    /// The warning comes at 12 units, before leaving at 35.
    /// </summary>
    public const float GardenWarnDistance = 12f;
    public const float GardenLeaveDistance = 35f;

    public const string MiniGameResultGardenInstruction =
        "Spatie of klik: nog een potje · X: stoppen en verder lopen · F1: spellenlijst";

    const float HighRocketGroundPrefetchMargin = 16f;
    long _totalLocalWorldStreamTicks;
    List<World.ImportedTrainPassenger>? _pendingImportedTrainPassengers;

    /// <summary>
    /// The Dutch text says life-size chess is found in the chess garden of the town.
    /// </summary>
    public const string ChessPlayersOnly = "Levensgroot schaken staat in de schaaktuin van de LEGO-stad.";
    /// <summary>
    /// A partner range of 18 units.
    /// </summary>
    public const float ChessPartnerRange = 18f;
    ChessGame? _chess;
    float _chessComputerDelay;
    bool _chessThinking;
    bool _chessRewarded;
    int _chessPromotionIndex;

    /// <summary>
    /// A nullable delegate, so it is null until assigned, and invoking it while null throws
    /// NullReferenceException.
    /// </summary>
    Func<int, float>? _chessHeightAt;

    public const string LegacyMiniGameResultInstruction =
        "Je kunt gewoon verder lopen · X: uitslag sluiten · F1: speelplekken zoeken";

    /// <summary>
    /// A walking step of 0.4 and a climb of 1.05.
    /// </summary>
    const float MiniGameWalkStep = 0.4f;
    const float MiniGameWalkClimb = 1.05f;

    int _chessNextInput;
    int _chessAppliedRound;

    World? _gameVenueWorld;
    GameVenue[]? _gameVenues;
    public const float GameVenueReach = 2.4f;

    NetMiniGameKind _multiplayerRoundKind;

    int _multiplayerRoundId;
    int _closedMultiplayerRoundId;
    int _nextMiniGameRequest;
    int _nextHideSeeker;

    int _nextTagger;
    bool _networkMiniGameControlled;
    bool _applyingMiniGameState;
    bool _multiplayerWasActive;
    NetMiniGameRequest? _pendingMiniGameRequest;
    public bool TagActive;
    public float TagTimer;
    public float TagCooldown;
    public int TaggerId;
    public int TagWinnerId;

    public int TagPasses;
    NetAnimalBuildRequest? _pendingAnimalBuild;
    long _pendingAnimalBuildStarted;
    int _animalBuildSequence;
    int _brickActivityInputSample;

    long _brickActivitySnapshotRevision;

    int _partEditorInputSample;
    BlockType[]? _offlineCakeCarryBackup;

    int _nextCakeCarrySequence;
    int _lastCakeCarryReply;
    long _cakeCarrySnapshotRevision;
    bool _receivedCakeCarryState;
    /// <summary>
    /// Up to 4096 undo proofs.
    /// </summary>
    const int MaximumNetworkCakeUndoProofs = 4096;
    float _networkEncounterClock;

    int _themeParkRideInputSample;
    long _themeParkRideSnapshotSequence;
    NetworkPilot? _updatingNetworkPilot;

    int _vehicleInputSequence;
    bool _receivedVehicles;

    bool _networkWorldAttractionsPrepared;
    /// <summary>
    /// The Dutch text says your own city can't be shared over LAN, because only your computer knows
    /// this landscape.
    /// </summary>
    public const string OwnCityLanRefusal = "Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.";
    public const string OwnCityLanJoinRefusal =
        "Vanuit een eigen stad kun je niet bij een LAN-wereld aansluiten. Open eerst een andere wereld.";

    /// <summary>
    /// The drop of 3.15 is three times the rise of 1.05.
    /// </summary>
    internal const float OwnCityCarRise = 1.05f;
    internal const float OwnCityCarDrop = 3.15f;

    CityLandscapeTemplate? _pendingCityLand;
    int _pendingBuildRadius;

    string? _pendingTerrainFeatures;

    string? _pendingTerrainReader;
    bool _duplicateTerrainFeatures;
    bool _duplicateTerrainReader;

    bool _cityLandLoaded;

    string? _pendingPlanetarySave;

    bool _planetaryOwnsMotion;
    long _buildingOrder;

    bool _raceCountdownHeldThisFrame;

    /// <summary>
    /// Five boat spray constants share one declaration.
    /// </summary>
    const float BoatFoamEvery = 0.7f, BoatSprayEvery = 1.2f, BoatHeadSpeed = 2f, BoatHeadPastHull = 0.5f, BoatHeadOverHull = 1.5f;
    bool _loadedUnicornCafeRevision;

    public const float RealTownBoatSeatLean = 0.2f;
    float _townFireFlames;
    float _townFireSmoke;
    float _townFireWater;
    float _brigadeWater, _brigadeLights;
    bool _brigadeFlash;
    const float IndyBoulderSeconds = 3.4f;
    int _townSpotRoll;
    public const float TownLifeReach = 2.4f;
    string? _goalTask;
    float _goalTaskTimer, _goalTaskAway;
    Vector3 _goalTaskTo;
    int _goalKicks;

    long _townSetRestoreNext;
    long _townSetPlacementNext;
    /// <summary>
    /// long.MinValue plus 2^48, the end of the range below it.
    /// </summary>
    const long TownSetUndoBase = long.MinValue + (1L << 48);
    /// <summary>
    /// This base lies 2^32 above TownSetUndoBase.
    /// </summary>
    const long TownSetRestoreBase = long.MinValue + (1L << 48) + (1L << 32);
    /// <summary>
    /// The robber reach is 3 on foot and 6.5 by car.
    /// </summary>
    public const float TownRobberReach = 3f;
    public const float TownRobberCarReach = 6.5f;
    float _townSirenFlash;
    int _townSirenColour;
    /// <summary>
    /// Doors close after 3 seconds at a distance of 2.5.
    /// </summary>
    public const float DoorCloseAfter = 3f;
    public const float DoorCloseDistance = 2.5f;

    /// <summary>
    /// Seated hips at 0.92 sit below standing hips at 1.
    /// </summary>
    public const float RealTownDriverSeatedHips = 0.92f;
    public const float RealTownDriverStandingHips = 1f;
    public const float RealTownDriverShoulderRise = 0.24f;
    public const float RealTownStraddleLegPitch = -0.9599311f;

    bool _rocketSpaceAttitude;

    bool _rocketLandingThrottleLatched;
    /// <summary>
    /// A cruise speed of 160 and a cruise altitude of 520. RocketSpaceHeight is 420, below the
    /// cruise altitude.
    /// </summary>
    public const float RocketCruiseSpeed = 160f;
    public const float RocketCruiseAltitude = 520f;
    public const float SeatUseDistance = 3f;
    public const float SeatedHipOffset = 0.55f;

    int _seatInputSequence;
    int _seatStateSequence;

    int _seatReceivedSequence;
    bool _receivedSeating;
    bool _startingSharedActivity;
    int _sharedActivityRevision;

    int _sharedActivityRewardedRound;
    int _sharedActivityObservedRound;
    float _sharedSimonCooldown;
    float _sharedTreasureHintClock;
    Vector3 _sharedActivityCenter;
    public const float RocketSpaceHeight = 420f;
    /// <summary>
    /// Eight seconds. At cruise speed that covers 1280 units.
    /// </summary>
    public const float RocketTransferDuration = 8f;
    float _rocketTransferRemaining;
    Vector3 _rocketTransferArrival;
    Vector3? _rocketEarthReturn;
    SpaceBody _rocketTransferFrom;
    int _savedRocketPilot;

    /// <summary>
    /// 64 mission visuals at most.
    /// </summary>
    public const int MaximumStoryMissionVisuals = 64;
    Dictionary<int, StoryMissionState>? _storyMissions;
    int _storyMissionCompleted;
    float _storyMissionClock;
    bool _storyMissionUseHeld;

    public const float StoryMissionCarryArmPitch = -1.05f;

    public const float StoryMissionCarryTrayThickness = 0.045f;
    public const float StoryMissionFriendsCarryArmPitch = -1.30f;
    /// <summary>
    /// Three heights share one declaration.
    /// </summary>
    public const float StoryMissionReceiverTop = 0.8f, StoryMissionAmplifierTop = 0.66f, StoryMissionBatteryBase = 0.18f;
    long _surfaceChartVehicleHintAt;
    bool _surfaceChartVehicleHintShown;
    /// <summary>
    /// A double of 8.0 seconds, against a float travel speed of 7.5. That speed covers 60 units in
    /// 8 seconds.
    /// </summary>
    public const double ThemeParkRideStationSeconds = 8.0;
    public const float ThemeParkRideTravelSpeed = 7.5f;
    WorldAttractionSite? _themeParkRideSite;
    double _themeParkRideDistance, _themeParkRideDwell;
    int _themeParkRideLaps;
    (double X, double Z, int WorldX, int WorldZ)? _pendingThemeParkRideLoad;
    byte[]? _pendingTownStories;
    public const float TreasureFoundVisibleSeconds = 8f;
    /// <summary>
    /// Three view-bob values share one declaration.
    /// </summary>
    public const float ViewBobStepLength = 2f, ViewBobRise = 0.025f, ViewBobSway = 0.012f;
    /// <summary>
    /// A radius of 36. The nearby limit of 16 is half the ambient limit of 32.
    /// </summary>
    const float WaterWildlifeRadius = 36f;
    const int NearbyWaterWildlifeLimit = 16;
    const int AmbientWaterWildlifeLimit = 32;

    float _waterWildlifeRetry;

    int _waterWildlifeActor;
    int _worldAttractionsVersion;

    bool _loadingWorldAttractions;

    ulong _figureSeriesBonusMask;
    FigureSeries? _lastCompletedFigureSeries;

    bool _visitFigureTarget;

    Vector3? _figureWaypoint;

    float _figurePresenceTimer;
    bool _receivedFigureCollectionState;
    long _figureClientConnectionGeneration;
    bool _lastFoundGrantedCompletionBonus;

    bool _hasFigureInputBatch;

    /// <summary>
    /// A reach of 48 and an interval of 500.
    /// </summary>
    const int WorldFloorRescueReach = 48;
    const int WorldMapTravelInterval = 500;

    /// <summary>
    /// Length of the per-slot arrays of the local split-screen players: slots 1 to 4 index them
    /// directly, so entry 0 stays unused.
    /// </summary>
    public const int MaxLocalPlayers = 5;
    /// <summary>
    /// Pieces on a chess board at the start of a game.
    /// </summary>
    public const int ChessPieceCount = 32;
    /// <summary>
    /// Figures the hunt can place, one count per figure in the encounter ledger; a version 1 hunt
    /// layout holds only the sixteen official homes.
    /// </summary>
    public const int FindableFigureCount = FigureCatalog.TotalCount;
    /// <summary>
    /// Taken from FigureCatalog, so its value changes when that catalog changes.
    /// </summary>
    public const int OfficialFigureHomeCount = FigureCatalog.DisneyCount;
    /// <summary>
    /// One figure-action slot per world figure, indexed by the figure's index.
    /// </summary>
    const int MaxFigureActionSlots = FigureCatalog.TotalCount;
    /// <summary>
    /// Seconds between two notes of the shared Simon tune, the same pace as the solo tune.
    /// </summary>
    const float PhotoFadeSeconds = 0.65f;
    /// <summary>
    /// Rest angle of a driver's arm; the reach towards the grip is subtracted from it.
    /// </summary>
    public const float RealTownDriverArmRest = 0f;
    /// <summary>
    /// Driver seats as fractions of the vehicle: X along its length, Y across it, Z up its height.
    /// </summary>
    public static readonly Vector3 RealTownCarSeat = new(0.05f, 0.2f, 0.3f);
    /// <summary>
    /// The bus seat sits 0.38 along the length. The scooter seat is centred across, at 0.
    /// </summary>
    public static readonly Vector3 RealTownBusSeat = new(0.38f, 0.25f, 0.35f);
    public static readonly Vector3 RealTownScooterSeat = new(-0.05f, 0f, 0.45f);

    /// <summary>
    /// Signal reach in metres that a sensor or switch can be set to; the stored setting is the
    /// index, and index 1 is the default.
    /// </summary>
    public static readonly int[] SignalRanges = [4, 8, 16, 32];
    /// <summary>
    /// Waits in seconds that a Vertrager can be set to.
    /// </summary>
    public static readonly int[] DelaySeconds = [1, 2, 3, 5, 10];
    /// <summary>
    /// Blocks that a Bouwer can be set to place.
    /// </summary>
    public static readonly BlockType[] BuilderBlocks =
    [
        BlockType.Stone, BlockType.Cobblestone, BlockType.OakPlanks, BlockType.Bricks, BlockType.Glass,
        BlockType.Sand, BlockType.Dirt, BlockType.WoolWhite, BlockType.WoolRed, BlockType.WoolBlue,
    ];
    /// <summary>
    /// Loose building blocks that score in the build contest; houses and machines do not.
    /// </summary>
    static readonly HashSet<BlockType> ContestBlocks =
    [
        BlockType.Grass, BlockType.Dirt, BlockType.Stone, BlockType.Cobblestone, BlockType.Sand, BlockType.Snow,
        BlockType.Ice, BlockType.OakLog, BlockType.OakPlanks, BlockType.Leaves, BlockType.Glass, BlockType.Bricks,
        BlockType.StoneBricks, BlockType.Marble, BlockType.WoolWhite, BlockType.WoolRed, BlockType.WoolOrange,
        BlockType.WoolYellow, BlockType.WoolGreen, BlockType.WoolBlue, BlockType.WoolPurple, BlockType.WoolPink,
        BlockType.Gold, BlockType.Diamond, BlockType.Emerald, BlockType.Ruby, BlockType.Rainbow, BlockType.Cloud,
        BlockType.CandyRed, BlockType.CandyBlue, BlockType.Chocolate, BlockType.Hay,
    ];
    /// <summary>
    /// Four flower blocks and four gem blocks. All four gems are also in ContestBlocks.
    /// </summary>
    static readonly BlockType[] QuestFlowerBlocks = [BlockType.FlowerRed, BlockType.FlowerYellow, BlockType.FlowerBlue, BlockType.FlowerPink];
    static readonly BlockType[] QuestGemBlocks = [BlockType.Gold, BlockType.Diamond, BlockType.Emerald, BlockType.Ruby];

    /// <summary>
    /// Eight note frequencies of the circuit music box; its progress picks one of the eight.
    /// </summary>
    static readonly float[] DeviceMelody = [523.25f, 587.33f, 659.25f, 523.25f, 659.25f, 783.99f, 659.25f, 523.25f];
    /// <summary>
    /// The music box furniture tune and the names of its notes, one play per note.
    /// </summary>
    static readonly float[] FurnitureMelody = [523.25f, 523.25f, 783.99f, 783.99f, 880f, 880f, 783.99f];
    /// <summary>
    /// Seven names pair index by index with the seven FurnitureMelody entries, so equal frequencies
    /// carry equal names.
    /// </summary>
    static readonly string[] FurnitureNoteNames = ["do", "do", "sol", "sol", "la", "la", "sol"];
    /// <summary>
    /// Simon pads: orange, green and blue, low to high.
    /// </summary>
    readonly float[] _simonHz = [392f, 523.25f, 659.25f];
    /// <summary>
    /// Three pad blocks pair index by index with _simonHz.
    /// </summary>
    readonly BlockType[] _simonPadType = [BlockType.WoolOrange, BlockType.WoolGreen, BlockType.WoolBlue];

    /// <summary>
    /// Four radii; index 2 equals DefaultAnimalShooRadius.
    /// </summary>
    static readonly float[] AnimalShooRadii = [4f, 8f, 12f, 16f];
    /// <summary>
    /// Distance factors and extra heading turns tried, in order, when a mini-game point is placed;
    /// the first of each is the plain choice.
    /// </summary>
    static readonly float[] MiniGameRingFactors = [1f, 0.75f, 1.25f, 0.5f, 1.5f];
    /// <summary>
    /// Six turns in radians: 0, ±45°, ±90° and 180°. There are five factors, so trying every pair
    /// gives 30 tries.
    /// </summary>
    static readonly float[] MiniGameHeadingTurns = [0f, MathF.PI / 4f, -MathF.PI / 4f, MathF.PI / 2f, -MathF.PI / 2f, MathF.PI];
    /// <summary>
    /// Queen is at index 0, and _chessPromotionIndex starts at 0.
    /// </summary>
    static readonly int[] ChessPromotionPieces = [ChessGame.Queen, ChessGame.Knight, ChessGame.Rook, ChessGame.Bishop];
    static readonly BoardGameKind[] BoardKinds = [BoardGameKind.Draughts, BoardGameKind.FourInRow];

    /// <summary>
    /// static readonly fixes the array references only. All instances share these palettes, and
    /// their elements can still be changed.
    /// </summary>
    static readonly Tile[] PartyPalette = [Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolPink, Tile.Gold];
    static readonly Tile[] RainbowPalette = [Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple];
    static readonly Tile[] ConfettiTiles = [Tile.WoolRed, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolGreen, Tile.WoolPink, Tile.Confetti];
    static readonly Tile[] ConfettiPalette = [Tile.Confetti, Tile.WoolRed, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolGreen, Tile.WoolPink, Tile.WoolPurple];
    static readonly Tile[] FireworkTiles = [Tile.WoolRed, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolGreen, Tile.WoolPurple, Tile.Gold, Tile.Star];
    static readonly Tile[] BirthdayPalette = [Tile.WoolPink, Tile.WoolYellow, Tile.WoolBlue, Tile.Confetti, Tile.Star, Tile.Hartjes];
    static readonly Tile[] BombPalette = [Tile.WoolOrange, Tile.WoolRed, Tile.WoolYellow, Tile.Stone, Tile.Cobble];
    static readonly Tile[] CakeFwPalette = [Tile.CakeTop, Tile.CandyRed, Tile.CandyBlue, Tile.WoolPink, Tile.WoolYellow, Tile.Star];
    static readonly Tile[] CandyPalette = [Tile.CandyRed, Tile.CandyBlue, Tile.CandyCane, Tile.Lollipop, Tile.Chocolate, Tile.Suikerspin];
    static readonly Tile[] CrystalPalette = [Tile.Amethyst, Tile.Diamond, Tile.Saffier, Tile.Emerald, Tile.Ruby];
    static readonly Tile[] TallGrassPalette = [Tile.TallGrass, Tile.GrassTop, Tile.Leaves];
    static readonly Tile[] GlassShards = [Tile.Glass, Tile.WoolWhite];
    static readonly Tile[] IceShards = [Tile.Ice, Tile.SnowTop];
    static readonly Tile[] DriverColours = [Tile.WoolRed, Tile.WoolBlue, Tile.WoolGreen, Tile.WoolYellow, Tile.WoolOrange, Tile.WoolPurple, Tile.WoolPink, Tile.WoolWhite];

    /// <summary>
    /// Ten names.
    /// </summary>
    static readonly string[] PetNames = ["Snuffie", "Bobbie", "Pluis", "Flip", "Moos", "Kiki", "Dribbel", "Toffee", "Sproet", "Bolletje"];
    /// <summary>
    /// Six cheer words and four go words.
    /// </summary>
    static readonly string[] CheerWords = ["Hoera!", "Super!", "Top gedaan!", "Geweldig!", "Wauw!", "Knap hoor!"];
    static readonly string[] GoWords = ["🏁 START!", "🏁 GO GO GO!", "🏁 Daar gaan we!", "🏁 Rennen maar!"];
    static readonly string[] FriendsGirls = ["Mia", "Olivia", "Andrea", "Emma", "Stephanie"];
    /// <summary>
    /// Five book lines.
    /// </summary>
    static readonly string[] TownBooks =
    [
        "Je leest over een ridder die bang was in het donker. Hij nam gewoon een lantaarn mee!",
        "Je leest een boek over de zee: een walvis is zo lang als drie bussen.",
        "Je leest een sprookje over een draak die liever taart bakt dan vuur spuwt.",
        "Je leest een strip over een robot die leert fietsen. Hij valt heel vaak!",
        "Je leest over de ruimte: op de maan weeg je bijna niks.",
    ];
    static readonly string[] ToverHouses = ["Griffoendor", "Huffelpuf", "Ravenklauw", "Zwadderich"];
    /// <summary>
    /// Errands: who asks, what to bring, the model of the building it goes to and its name.
    /// </summary>
    static readonly (string, string, string, string)[] TownErrands =
    [
        ("postbode Kees", "deze brief", "10224", "het stadhuis"),
        ("kok Pierre", "de boodschappentas", "10182", "het café op de hoek"),
        ("Linda", "het konijnenvoer", "10218", "de dierenwinkel"),
        ("Mila", "de geleende boeken", "10270", "de boekwinkel"),
        ("monteur Stijn", "de gereedschapskist", "10264", "de garage"),
    ];

    /// <summary>
    /// Three lines each.
    /// </summary>
    static readonly string[] WalkerLines =
    [
        "Wat een mooie dag om door de stad te lopen!",
        "Ik ga even naar de winkelstraat. Heb jij iets nodig?",
        "Zag je die grote trein net? Tuuut!",
    ];
    static readonly string[] KidLines =
    [
        "Doe je mee tikkertje? Jij bent hem!",
        "Ik heb vandaag een tien voor rekenen!",
        "Mijn fiets heeft een nieuwe bel. Tring tring!",
    ];
    static readonly string[] OldLines =
    [
        "Vroeger stond hier alleen een weiland, weet je dat?",
        "Ik loop elke dag een rondje, dat houdt me fit.",
        "Wat een drukte in de stad vandaag!",
    ];
    static readonly string[] PlayKidLines =
    [
        "Kijk mij eens gaan!",
        "Nog één keer, nog één keer!",
        "Wie het eerst bij de glijbaan is!",
    ];
    static readonly string[] SitterLines =
    [
        "Ik zit hier even lekker in het zonnetje.",
        "Van hieruit zie ik iedereen voorbijkomen.",
        "Even uitrusten, mijn voeten doen pijn van het winkelen.",
    ];
    static readonly string[] KidSitterLines =
    [
        "Ik wacht op mijn moeder, ze is in de winkel.",
        "Ik eet mijn boterham op. Met hagelslag!",
        "Ik tel de duiven. Al twaalf!",
    ];
    static readonly string[] OldSitterLines =
    [
        "Ik voer straks de eendjes, ik heb oud brood bij me.",
        "Op dit bankje zit ik al veertig jaar.",
        "Mijn kleinkinderen komen vanmiddag langs.",
    ];

    /// <summary>
    /// Two stories for each group, each with three texts.
    /// </summary>
    static readonly TownStory[] KidStories =
    [
        new("gaat naar de speeltuin", "Ik ga naar de speeltuin. Ik durf al van de hoge glijbaan!", "Daarna haal ik een ijsje bij ijsjesman Mario."),
        new("zoekt zijn vriendje", "Ik zoek mijn vriendje. We zouden samen voetballen op het plein.", "Misschien is hij al bij de fontein."),
    ];
    static readonly TownStory[] OldStories =
    [
        new("maakt een wandeling", "Ik maak mijn middagwandeling, langs de winkels en terug.", "Thuis zet ik een lekker kopje thee."),
        new("gaat naar de markt", "Ik haal verse groenten bij de groenteboer. Zijn tomaten zijn de beste!", "Vanavond maak ik soep voor de hele familie."),
    ];
    static readonly TownStory[] HomeStories =
    [
        new("gaat naar huis", "Ik ga naar huis, mijn kat wacht vast al op eten.", "Vanavond kijk ik een film op de bank."),
        new("haalt de post", "Ik kijk of er post is. Ik wacht op een kaart van mijn zus!", "Daarna werk ik nog even in de tuin."),
    ];
    static readonly TownStory[] ParkStories =
    [
        new("maakt een rondje door het park", "Ik loop een rondje door het park. De bloemen staan zo mooi!", "Straks voer ik de eendjes bij de vijver."),
        new("zoekt een plekje om te picknicken", "Ik zoek een zonnig plekje voor mijn picknick.", "Ik heb aardbeien en limonade meegenomen."),
    ];
    static readonly TownStory[] HighStories =
    [
        new("gaat winkelen", "Ik ga winkelen in de winkelstraat. Ik zoek nieuwe schoenen!", "Daarna drink ik koffie op het terras."),
        new("gaat naar zijn werk", "Ik loop naar mijn werk. Vandaag hebben we een grote vergadering.", "Na het werk ga ik sporten."),
    ];

    /// <summary>
    /// Legacy mini-game venues, in their row order: id, label and whether a partner is needed.
    /// </summary>
    static readonly (string id, string label, bool partnerNeeded)[] LegacyVenueKinds =
    [
        ("parcours", "Parcours", false), ("top", "Naar de top", false), ("collect", "Verzamelrace", false),
        ("king", "Koning van de heuvel", false), ("sprint", "Sterrensprint", false), ("leaf", "Blaadjes vangen", false),
        ("balloon", "Ballonnen knallen", false), ("hop", "Hinkelpad", false), ("firefly", "Glimwormjacht", false),
        ("treasure", "Schattenjacht", false), ("simon", "Muziekstenen", false), ("coop", "Samen verzamelen", true),
        ("race", "Wedloop", true), ("hide", "Verstoppertje", true), ("build", "Bouwwedstrijd", true),
        ("tag", "Tikkertje", true), ("switches", "Schakelaars samen", true),
    ];
    /// <summary>
    /// Ready-made bridge models that the city builder places whole.
    /// </summary>
    static readonly string[] CityReadyBridges = ["town-brug", "piratenbrug"];
    /// <summary>
    /// Train models the rail tool can put on a line; the first is the default.
    /// </summary>
    static readonly string[] CityTrainModels = ["town-park-treintje", "40138", "winter-trein", "tover-trein"];
    /// <summary>
    /// Designed spots of a story mission's objects in front of its venue: X along the step
    /// direction, Y along the right axis.
    /// </summary>
    static readonly Vector2[] StoryObjectOffsets =
    [
        new(0f, 0f), new(2.5f, 0f), new(-2.5f, 0f), new(0f, 2.5f), new(2.5f, 2.5f),
        new(-2.5f, 2.5f), new(5f, 0f), new(-5f, 0f), new(0f, 5f),
    ];
    /// <summary>
    /// Shirt colours offered in the character editor, in the order of its labels (pink first,
    /// the default).
    /// </summary>
    public static readonly Tile[] PlayerColorOptions =
    [
        Tile.WoolPink, Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple,
        Tile.WoolWhite, Tile.Rainbow, Tile.Gold, Tile.Diamond, Tile.Emerald, Tile.Ruby, Tile.CandyRed, Tile.CandyBlue,
        Tile.Chocolate,
    ];
    /// <summary>Skin tones: very light, light, pink, yellow, brown and dark.</summary>
    public static readonly Tile[] PlayerSkinOptions = [Tile.Marble, Tile.Sand, Tile.WoolPink, Tile.WoolYellow, Tile.Kurk, Tile.Chocolate];
    /// <summary>Hair: none (bald), brown, blond, red, blue, purple, pink and white.</summary>
    public static readonly Tile?[] PlayerHairOptions =
        [null, Tile.Chocolate, Tile.WoolYellow, Tile.WoolRed, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolPink, Tile.WoolWhite];
    /// <summary>Eyes: black, blue, green, brown, purple, gold, red and emerald.</summary>
    public static readonly Tile[] PlayerEyesOptions =
        [Tile.Stone, Tile.WoolBlue, Tile.WoolGreen, Tile.Chocolate, Tile.WoolPurple, Tile.Gold, Tile.WoolRed, Tile.Emerald];
    /// <summary>Hats: none, gold, star, red, straw, diamond, emerald and rainbow.</summary>
    public static readonly Tile?[] PlayerHatOptions =
        [null, Tile.Gold, Tile.Star, Tile.WoolRed, Tile.HayTop, Tile.Diamond, Tile.Emerald, Tile.Rainbow];
    /// <summary>Glasses: none, glass, diamond, sunglasses, gold and ruby.</summary>
    public static readonly Tile?[] PlayerAccessoryOptions = [null, Tile.Glass, Tile.Diamond, Tile.Slate, Tile.Gold, Tile.Ruby];
    /// <summary>Capes: none, red, blue, purple, rainbow, green, gold and pink.</summary>
    public static readonly Tile?[] PlayerCapeOptions =
        [null, Tile.WoolRed, Tile.WoolBlue, Tile.WoolPurple, Tile.Rainbow, Tile.WoolGreen, Tile.Gold, Tile.WoolPink];
    /// <summary>The extra shapes a player can pick, with their editor labels.</summary>
    public static readonly (PlayerExtra Kind, string Label)[] PlayerExtraOptions =
    [
        (PlayerExtra.Geen, "Geen"), (PlayerExtra.Rugzak, "Rugzak"), (PlayerExtra.Vleugels, "Vleugels"),
        (PlayerExtra.Hoorntjes, "Hoorntjes"), (PlayerExtra.Staart, "Staart"), (PlayerExtra.Antenne, "Antenne"),
        (PlayerExtra.Sjaal, "Sjaal"), (PlayerExtra.ZwaardOpRug, "Zwaard op je rug"), (PlayerExtra.Ballon, "Ballon"),
        (PlayerExtra.Propeller, "Propeller"), (PlayerExtra.Zwemband, "Zwemband"),
    ];
    /// <summary>Colours the extra shape can take; red is the default.</summary>
    public static readonly Tile[] PlayerExtraTileOptions =
    [
        Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple,
        Tile.WoolPink, Tile.WoolWhite, Tile.Gold, Tile.Diamond, Tile.Rainbow, Tile.Chocolate,
    ];
    /// <summary>The figure styles offered in the character editor.</summary>
    public static readonly (PlayerFigureStyle Style, string Label)[] FigureStyleOptions =
    [
        (PlayerFigureStyle.Minifigure, "Minifiguur"), (PlayerFigureStyle.Friends, "Friends-figuur"),
    ];
    /// <summary>Action targets listed per page of the games screen, one keyboard row each (1–6).</summary>
    public const int ActionTargetRowsPerPage = 6;
    /// <summary>Longest arrival hint of an action target row, "Bij aankomst: " included.</summary>
    public const int ActionTargetArrivalHintMaxLength = 80;
    /// <summary>Longest travel-time line of an action target row.</summary>
    public const int ActionTargetEtaLineMaxLength = 16;
    /// <summary>Longest priority label of an action target row.</summary>
    public const int ActionTargetPriorityLabelMaxLength = 16;
    /// <summary>Longest reason line of an action target row.</summary>
    public const int ActionTargetReasonLineMaxLength = 32;
    /// <summary>Longest list hint line of an action target row.</summary>
    public const int ActionTargetListHintLineMaxLength = 72;
}
