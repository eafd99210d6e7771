/*
 * Holds the tuning constants, lookup tables and per-world state for the World class's many
 * systems, plus a group of geometry and save helpers near the end. OverlapsPartStaticGeometry ORs
 * together the venue checks (arcade, board game, chess, garden), the part world, part food, an
 * optional kinematic hook and the real town, and stops at the first hit. The chess, garden and
 * arcade checks share one gate: a part world must exist, the edition must use brick parts, and the
 * parts layout must be version 9 or later. RoadEditLowSupportAt asks whether a flat farm-plot box
 * of a placed set that is still current lies under a point. CaptureImportedTrainPassengers and
 * RestoreImportedTrainPassengers work as a pair: capture lists the riders numbered 1 to 4 on
 * imported rides, and restore checks such a list in full before it replaces those riders.
 */
#pragma warning disable MA0009 // local town-box RNG is layout noise, not a security token
#pragma warning disable MA0051

using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public const int MostAreaFrames = 16;
    /// <summary>
    /// ThreadStatic gives each thread its own set, so concurrent callers never share it. The
    /// runtime does not run a field initializer for later threads, which is why the field is
    /// nullable and must be created on first use.
    /// </summary>
    [ThreadStatic]
    private static HashSet<(int X, int Y, int Z)>? _foodCellsChecked;
    private BrickPartWorld? _partWorld;
    private const int MaximumTownStoryLabels = 256;
    public const int Logical = 16384;
    public readonly int Height;
    private int _suppressCircuitIdentityEvents;
    private IChunkSource _gen;
    public Action<int, int, int, BlockType>? OnBlockChanged;
    private bool _generatedBaselineSealed;
    private ulong _generatedBaselineFingerprint;

    private const int StreamAlwaysRadius = 3;
    private int _streamWaiting;

    /// <summary>
    /// These three hooks read, restore and test-restore an int setting at an (int, int, int)
    /// position. They are nullable and stay null until something assigns them, so each call site
    /// has to allow for a missing hook.
    /// </summary>
    internal Func<int, int, int, int?>? GetDeviceSetting;
    internal Action<int, int, int, int>? RestoreDeviceSetting;
    internal Func<int, int, int, int, bool>? CanRestoreDeviceSetting;

    #region Imported Lego people

    /// <summary>
    /// The empty collection expression leaves this table with no entries, so any loop over it does
    /// nothing as written.
    /// </summary>
    private static readonly ImportedSeat[] ImportedSeats = [];
    private const float ImportedHullHeight = 3.2f;

    #endregion

    #region Cranes

    private static readonly ImportedCrane[] ImportedCranes = [];

    private const float CraneRailSpeed = 2.5f;
    private const float CraneSlewRate = 0.5f;
    private const float CraneReach = 1.8f;

    #endregion

    #region Airport

    // Airport shuttle cruises at a steady, unhurried speed so leisurely walkers keep pace.
    private const float AirportShuttleCruise = 3.0f;

    public const int MaximumLaunchPlaceText = 48;
    internal const float ShipHalfWidth = 1.7f;
    internal const float ShipHeight = 6.6f;
    private (float X, float Z)? _launchPlace;

    /// <summary>
    /// Six 2D offsets, each within about 0.56 of zero on either axis.
    /// </summary>
    private static readonly Vector2[] LivingLoadOffsets =
    [
        new(-0.45f, -0.36f), new(0.33f, -0.4f), new(0.48f, 0.28f),
        new(-0.43f, 0.34f), new(0.04f, 0.55f), new(0.14f, -0.56f)
    ];

    #endregion

    #region Earth logistics

    private PlanetarySurfaceChart? _moonBaseChart;
    private int _timedChunkLoadDepth;
    private long _totalChunkLoadTicks;
    /// <summary>
    /// This is static readonly rather than const, so its value is copied from the plan constant
    /// when the type is initialised.
    /// </summary>
    private static readonly float MaximumPlanetaryPartY =
        BrickRealTownPlan.PlanetaryPartHeight;
    private ReadOnlyCollection<PlanetarySurfaceChart>? _surfaceChartView;
    private PlanetaryUniverse? _nativeChartTerrain;
    private ReadOnlyCollection<PlanetarySurfaceChart>? _addressChartView;
    private object? _aircraftCollisionVehicles;

    #endregion

    #region Plane and helicopter lanes

    /// <summary>
    /// The runway runs along Z = -214 from X = -100 to X = 56, a length of 156 units. The first
    /// circuit waypoint (-100, -214) is its west end.
    /// </summary>
    public const float RunwayZ = -214f;
    public const float RunwayWest = -100f;
    public const float RunwayEast = 56f;
    /// <summary>
    /// The stand point (-40, -172) is the same as the second circuit waypoint. That waypoint's own
    /// wait is 40, not StandWait's 30.
    /// </summary>
    public const float StandX = -40f, StandZ = -172f, StandWait = 30f;

    //   x, z, cruise, wait, exit   - exit = the side it passes the camera on.
    private static readonly (float X, float Z, float Cruise, float Wait, float Exit)[] CircuitWaypoints =
    [
        (-100f, -214f, 3.0f,  0f,  1f),
        ( -40f, -172f, 1.4f, 40f,  1f),
        (  20f, -172f, 1.4f, 40f,  1f),
        (  83f, -172f, 1.4f, 40f,  1f),
        (  52f, -141f, 1.4f, 30f,  1f),
        (  52f,  115f, 3.0f,  0f, -1f),
        (  52f,  156f, 1.4f, 30f, -1f),
        (  52f,  184f, 1.4f, 40f, -1f),
        (  20f,  184f, 3.0f,  0f, -1f),
        ( -40f,  184f, 3.0f,  0f, -1f),
        ( -44f, -151.5f, 3.0f, 0f,  -1f),
        ( -44f,  172f, 3.0f,  0f,  -1f),
        ( -44f,  156f, 1.4f, 30f,  -1f),
        (   1f,  156f, 3.0f,  0f,   1f),
        (   1f,  -77f, 3.0f,  0f,   1f),
        ( -25f, -183f, 1.4f, 40f, -1f),
        ( 217f, -183f, 1.4f, 40f, -1f)
    ];

    // Built once: the lane is the same on every world.
    private static Vector3[]? _circuit;
    /// <summary>
    /// These are parallel arrays built alongside _circuit. Because they are static, every World in
    /// the process reads the same lane data.
    /// </summary>
    private static float[]? _circuitAlong, _circuitSpeed, _circuitWait;
    private static float _circuitLength;
    // How long a moving plane counts as "boarding". Long enough to outlast a
    // two-second stand, then surrenders: a crewless plane at the gate must not
    // steal in front of the player forever.
    public const float PlaneBoardWait = 5f;
    // An aircraft can not wait at its stand any longer than this, even with
    // the terminal empty.
    public const float PlaneStandHoldMax = 75f;
    /// <summary>
    /// GateExitX and GateExitZ are equal to the circuit waypoint (-44, -151.5).
    /// </summary>
    public const float GateExitX = -44f;
    public const float GateExitZ = -151.5f;
    private bool _peopleNearStand;
    /// <summary>
    /// This field is static, so a single value is shared by every World instance in the process
    /// rather than held per world.
    /// </summary>
    private static float _standDistance;

    #endregion

    #region Beach boy

    /// <summary>
    /// This is the state word of this world's own beach random sequence. It is kept apart from the
    /// other per-feature random states declared further down.
    /// </summary>
    private uint _beachRandom;

    private const float BoatTopSpeed = 9f;
    private const float BoatAstern = 2.5f;
    private const float BoatRestsAgainstQuay = 0.5f;
    private const float BoatSwellReach = 70f;

    #endregion

    #region Town colliders

    /// <summary>
    /// Read through Interlocked.Read so that this 64-bit count is never seen half-written on a
    /// 32-bit platform.
    /// </summary>
    private static long _townBoxPagesMade;
    /// <summary>
    /// Town box pages built so far by every world in this process, counting a page again each time
    /// it is rebuilt after eviction.
    /// </summary>
    public static long TownBoxPagesMade => Interlocked.Read(ref _townBoxPagesMade);
    /// <summary>Town box pages of this world that are held in memory now.</summary>
    public int TownBoxPagesHeld => _townBoxes?.PagesHeld ?? 0;
    private static Dictionary<string, float>? _doorExtents;
    private float[]? _doorExtentOf;
    private object? _doorExtentPlan;
    /// <summary>
    /// 96 × 1024 × 1024 is 100,663,296 bytes.
    /// </summary>
    public const long MaximumRealTownColliderBytes = 96L * 1024L * 1024L;
    private static int _townInstall;
    private TownBoxStore _townBoxes;
    private Dictionary<long, List<int>>? _townBins;
    private Vector3[]? _townOrigins;
    private const float TownBin = 8f;
    /// <summary>
    /// Each of these ThreadStatic scratch buffers exists once per thread and starts out null on
    /// every thread. Town queries running in parallel therefore never share them.
    /// </summary>
    [ThreadStatic]
    private static int[]? _townSeen;
    [ThreadStatic]
    private static Stack<List<int>>? _townCandidateLists;
    [ThreadStatic]
    private static HashSet<int>? _sweepSeen;

    /// <summary>
    /// A Lazy built with only a factory uses the ExecutionAndPublication mode.
    /// BuildHistoryResidentData therefore runs once, even when several threads ask for the value
    /// first at the same time.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<(string Scene, int Target),
        DisneyHistoryResident>> HistoryResidentData = new(BuildHistoryResidentData);

    #endregion

    #region Real-town vehicles

    private const float TownDriveReach = 2.4f;
    private const float TownDriveTopSpeed = 9f;
    private const float TownDriveReverse = 3f;
    private const float TownReturnSeconds = 20f;
    private const float TownReturnClear = 30f;
    private const float AirBoardReach = 4.5f;
    private int _parkedHomeStamp;
    private ParkedHome[]? _parkedHomes;
    private IReadOnlyDictionary<string, RealTownVehicle[]>? _parkedHomesFor;
    /// <summary>
    /// Nothing is assigned to this field here, so it has to be set during static initialisation
    /// elsewhere in the class.
    /// </summary>
    public static readonly Dictionary<string, Vector3> RealTownCockpits;

    public static Vector2 RealTownPlaneEye;
    public static Vector2 RealTownHelicopterEye;
    public static float RealTownSeatEyeUp;
    public const float RealTownSeatEyeForward = 0.3f;
    public static float RealTownDriverEyeOverHips;
    private const float PilotBelowEyes = 1.05f; // sit a named pilot's eyes this far below his eye line

    private const float WedgedAfterSeconds = 5f;
    private const float WedgedWithin = 1.5f;
    private const float PlaneTop = 26f;
    private const float HeliTop = 11f;
    private const float HeliClimb = 4f;

    #endregion

    #region Brigade

    // One escort at a time, and the whole run is the truck's, so a player who
    // climbs in mid-call steers a firetruck that is already on its way and the
    // town never runs two calls at once.
    public const int BrigadeIdle = 0;
    /// <summary>
    /// The brigade stage values run from BrigadeIdle (0) through driving and at-fire to
    /// BrigadeReturning (3), one stage at a time in _brigadeStage.
    /// </summary>
    public const int BrigadeDriving = 1;
    public const int BrigadeAtFire = 2;
    public const int BrigadeReturning = 3;

    /// <summary>
    /// BrigadeRodeOut is 1 and BrigadeDoused is 2. These are a separate set of codes from the stage
    /// values above, even though the numbers overlap.
    /// </summary>
    public const int BrigadeRodeOut = 1;
    public const int BrigadeDoused = 2;
    /// <summary>
    /// The call delay ranges from 8 to 15 seconds.
    /// </summary>
    public const float BrigadeDelayMin = 8f;
    public const float BrigadeDelayMax = 15f;
    public const float BrigadeSpeed = 7f;

    public const float BrigadeHose = 2.5f;
    private TownTraffic _brigade;
    private int _brigadeStage;
    private bool _brigadeCalled;
    private float _brigadeDelay;
    private float _brigadeTimer;
    private float _brigadeLeft;
    private float _brigadeTravelled;
    private float _brigadeGhost;
    private float _brigadeStuck;
    private float _brigadePlayerSpray;
    private float _brigadeSwerve;
    private static readonly float[] BrigadeBack = { -2f, 23f, 0f };
    /// <summary>
    /// This holds two station model ids, matched as plain strings.
    /// </summary>
    private static readonly string[] FireStations = { "station130", "stationTown" };
    private int _townFireCount;
    public const float TownFireFirst = 75f; // first home flare-up, once the town is in
    public const float TownFireReach = 30f;
    private static readonly Dictionary<string, string> TownFireNames = new();

    #endregion

    #region Town fire watching

    public const float TownFireWatchReach = 35f;
    public const float TownFireCheerSeconds = 2.6f;
    private const int TownFireGatherers = 5;

    /// <summary>
    /// The watch states run from WatchNone (0) to WatchBack (3).
    /// </summary>
    private const int WatchNone = 0, WatchFire = 1, WatchCheer = 2, WatchBack = 3;
    private float _watchScan, _watchStreetZ, _watchSide;
    private bool _watchBurning;
    private Vector3 _watchFire;
    private List<(Vector2 At, float Facing)>? _watchPosts;

    #endregion

    #region Horse pads

    private float _friendsSong;
    /// <summary>
    /// A song length of 11 fits inside the 26-second period.
    /// </summary>
    private const float FriendsSongPeriod = 26f;
    private const float FriendsSongLength = 11f;
    private uint _friendsRandom;

    #region Friendly horse

    private const float HorseWalk = 2.2f, HorseTrot = 5.4f, HorseBack = 0.9f;
    // How fast Dora turns her body toward the direction she is walking.
    private const float HorseTurn = 1.5f;
    private const float HorseStep = 1.15f;
    private const float HorseDrop = 3.5f;
    private const float HorseJump = 4.6f;
    private const float HorseGravity = 12f;
    public static float HorseSaddleShare;
    private const float HorseHomeSeconds = 60f;
    private const float HorseHomeClear = 30f;

    #endregion

    private uint _indyRandom;

    #endregion

    #region Placed ride records

    /// <summary>
    /// Numbers at or above 4096 fall in the range reserved for placed ride renderers.
    /// </summary>
    public const int PlacedRideRendererBase = 4096;

    private int _signatureValue;
    /// <summary>
    /// Starts as the shared empty array rather than null, so reading its length before any slots
    /// are set gives 0.
    /// </summary>
    private (int X, int Z)[] _signatureSlots = System.Array.Empty<(int, int)>();
    private const float SpotCell = 8f;

    private const float SpotSearch = 6f;
    private bool _townSpotsIndexed;

    /// <summary>
    /// SeatRide (-6) belongs to a family of negative ride codes with PlaneRide (-2), BusRide (-3),
    /// PlayRoundabout (-4) and PlaySlide (-5). Each code is distinct, and none of them can clash
    /// with an index that is zero or higher.
    /// </summary>
    public const int SeatRide = -6;
    private Func<TownSpot, bool>? _freeStandingSeat;

    #endregion

    #region Living squares

    /// <summary>
    /// Each life flag is a different power of two, so the flags can be ORed into one int. For
    /// example, walking and waving together give 1 | 2 = 3.
    /// </summary>
    public const int LifeWalking = 1;
    public const int LifeWaving = 2;
    public const int LifeDancing = 4;
    public const int LifeStrumming = 8;
    private float _lifeClock;
    private bool _lifeHoursSettled;

    #region Lane walkers

    private const float LaneStep = 0.5f;
    private const float SquareY = 41.4f;
    /// <summary>
    /// The lane walkers' radius (0.33) is slightly larger than the general life radius (0.3).
    /// </summary>
    private const float LifeRadius = 0.3f, LaneRadius = 0.33f;

    private List<LifeLane>? _lifeLanes;
    /// <summary>
    /// Like ImportedSeats, this table is an empty collection expression and holds no lanes.
    /// </summary>
    private static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] LaneLines = [];

    /// <summary>
    /// Two bench positions on the square, given as XZ.
    /// </summary>
    private static readonly Vector2[] SquareBenches = { new(175f, -117f), new(197f, -147f) };
    private List<Vector2> _lifePigeonSpots;

    #endregion

    #region Fed pigeons

    private float _lifeFeedTimer;
    private Vector3 _lifeFeedAt;

    #endregion

    #region Duck river

    /// <summary>
    /// The duck stretch runs from X = 34 to X = 136, a span of 102 units. DuckNear and DuckFar mark
    /// a 3-unit band from 3.2 to 6.2.
    /// </summary>
    private const float DuckX0 = 34f, DuckX1 = 136f;
    private const float DuckNear = 3.2f, DuckFar = 6.2f;
    private float _lifeDuckS;

    #endregion

    #region Concert

    private float _lifeDuckVisit;
    private Vector3 _lifeDuckVisitAt;

    private float _lifeMusic;

    #endregion

    /// <summary>
    /// The goal states go from GoalHome (0) to GoalBack (4).
    /// </summary>
    public const int GoalHome = 0, GoalGoing = 1, GoalStopped = 2, GoalThere = 3, GoalBack = 4;

    #endregion

    #region Shared living helpers

    /// <summary>
    /// These are shared, read-only-by-agreement empty lists. Returning them avoids an allocation,
    /// but anything added to them would show up for every caller in every world.
    /// </summary>
    private static readonly List<(Vector2 A, float Facing)> NoPosts = new();
    private static readonly List<(int Body, int Pick)> NoFetches = new();

    #endregion

    #region Elevator marks

    public const float LiftTopSpeed = 5f;
    public const float LiftAcceleration = 2f;
    public const float LiftDoorSeconds = 0.8f;
    public const float LiftDoorHold = 4f;
    public const float LiftPickSeconds = 1.6f;
    public const float LiftDoorSlide = 0.5f;

    /// <summary>
    /// A half width of 1.5 gives a cab 3 units across, which matches CabInside.
    /// </summary>
    private const float CabHalf = 1.5f, CabWall = 0.12f;
    private const float CabInside = 3f, DoorHalf = 0.5f;
    /// <summary>
    /// The gate band runs from 1.5 to 1.75, so it is 0.25 deep, and it is 1.6 half-wide.
    /// </summary>
    private const float GateFrom = 1.5f, GateTo = 1.75f, GateHalf = 1.6f;

    #endregion

    #region Living-world simulation

    /// <summary>
    /// Built lazily on first access from the living residents' table, keyed by model and shirt.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<(string Scene, int Target),
        LivingResident>> LivingResidentData = new(BuildLivingResidentData);
    /// <summary>
    /// These are separate random state words for separate features, so drawing from one sequence
    /// does not shift the others.
    /// </summary>
    private uint _moonRandom;
    private uint _ninjagoRandom;
    public const int PlacedTownSetBase = 2_000_000;
    public const int MaximumPlacedTownSets = 4096;
    /// <summary>
    /// Of the 4096 placed-set slots, 1280 are published.
    /// </summary>
    public const int PublishedPlacedTownSets = 1280;

    private long _placedTownSetGeneration;
    /// <summary>
    /// The origin cap is 16384, the same figure as Logical.
    /// </summary>
    private const int MaximumPlacedTownSetOrigins = 16384;
    /// <summary>
    /// The ordinal comparer makes model-name lookups exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 Min, Vector3 Max)>
        _townModelBounds = new(StringComparer.Ordinal);
    private static int _townModelBoundsInstall;
    private int _townStaticBoxCount;
    private int _townDeadBoxes;
    /// <summary>
    /// This is a sentinel box with -1 in both of its int fields and zero-sized bounds at the
    /// origin.
    /// </summary>
    private static readonly TownBox DeadTownBox = new(-1, Vector3.Zero, Vector3.Zero, -1);

    #endregion

    #region Disney ride play

    public const int PlayRoundabout = -4;
    public const int PlaySlide = -5;
    private LifeActor? _lifeRoundabout;
    private float _playAngle;
    private const float RoundaboutSeatRadius = 1.05f;
    private const float ClimbSeconds = 1.4f;
    private const float CrossSeconds = 0.7f;
    private const float SlideSeconds = 1.1f;
    private const float RunOutSeconds = 0.45f;

    #endregion

    #region Resident models

    private static readonly string[] ResidentNames =
        { "Pedro", "Sonic", "Mia", "Anna", "Truck" };
    /// <summary>
    /// 4 × 1024 × 1024 is 4,194,304 bytes.
    /// </summary>
    public const long MaximumRealTownResidentBytes = 4L * 1024L * 1024L;
    private static IReadOnlyDictionary<string, RealTownResident[]>? _residentModels;
    private static int _residentInstall;

    #endregion

    #region Parked vehicles and rides

    private object? _residentVehicles;
    private object? _residentRides;
    private const float ResidentCell = 16f;
    /// <summary>
    /// The drop tower's eye height in RideEyeHeights comes from
    /// BrickRealTownPlan.DropTowerMaximumLift, not from this field.
    /// </summary>
    internal const float DropTowerMaximumLift = 9.2f;
    private int _rideRevision;
    private bool _rideCarsStale;

    public const float RideViewUp = 3.6f;

    #region Roller coasters

    private const float RideLift = 2.4f;
    private const float RideMaxSpeed = 15f, RideStationWait = 7f;
    private const float RideMinGap = 18f, RideLevelSpeed = 2.2f, RideCableWait = 8f;
    private const float RideBoardReach = 5f;
    private static readonly RealTownRideWords SeatWords = new("🪑", "Bankje", "Op het bankje! Even uitrusten", "bank");

    private int _ridesBuiltSignature;
    private const float RideLoopSpacing = 0.5f, RideLoopSigma = 1.5f;
    #endregion

    #region Ride eye heights

    public static float RideEyeUp;

    #endregion
    /// <summary>
    /// The default string comparer is ordinal, so ride ids must match exactly. The dictionary is
    /// static readonly, but its entries can still be changed.
    /// </summary>
    public static readonly Dictionary<string, float> RideEyeHeights = new()
    {
        ["02_roller_coaster"] = 3.2f,
        ["02_roller_coaster_inverted"] = 3.2f,
        ["01_park_train"] = 0.45f,
        ["drop_tower"] = BrickRealTownPlan.DropTowerMaximumLift + 1f,
        ["04_gold_train"] = 1.3f
    };
    private const float RideEyeAhead = 0.1f, RideStandingEyes = 1.5f;

    private const float PlanePassengerEyes = 1.05f;
    public const int PlaneRide = -2, BusRide = -3;

    private const float PlaneSeatForward = 5.46f, PlaneSeatUp = 1.6f, PlaneWindowSeat = 0.55f;

    private const float PlaneWindowTurn = 0.45f, BusWindowTurn = 0.4f, BusSeatUp = 1.05f;

    #endregion

    #region Town robbery

    /// <summary>
    /// The first robbery comes at 100 seconds, and a robber escapes after 180.
    /// </summary>
    public const float TownRobberyFirst = 100f;
    public const float TownRobberyEscape = 180f;

    public const float TownRobberJailTime = 240f;
    public const float TownRobberLeadAway = 7f;
    /// <summary>
    /// The robber's sprint of 3.6 is twice the dawdle pace of 1.8. The officer's pace of 3 is 0.6
    /// slower than a sprint and 1.2 faster than a dawdle.
    /// </summary>
    public const float TownRobberSprint = 3.6f;
    public const float TownRobberDawdle = 1.8f;

    public const float TownOfficerPace = 3f;
    /// <summary>
    /// Each entry pairs a model id with two display phrases that are used as written.
    /// </summary>
    private static readonly (string Model, string Exit, string Into)[] TownRobberyPlaces =
    {
        ("ijs", "de ijscokar", "de ijsjes"),
        ("harryset-76417", "de bank van Gringotts", "de gouden munten"),
        ("vrienden-surfwinkel", "de surfwinkel", "een surfplank")
    };
    /// <summary>
    /// The robber states run from RobberFree (0) to RobberJailed (3).
    /// </summary>
    private const int RobberFree = 0, RobberFleeing = 1, RobberCaught = 2, RobberJailed = 3;
    private int _robberyCount;
    private int _robberNext;
    private bool _robberByPlayer;

    private float _robberySeconds;

    private float _robberStage;
    private float _robberAway;
    private Vector3 _robberCatcher;

    public const string TownPrisonModel = "cultuur-gevangenis";
    private List<(Vector3 Center, float Half, int Index)>? _robberCells;

    #endregion

    #region Shoppers

    private static readonly Dictionary<string, ShoppingResident[]> ShoppingResidents = new();

    private const float MiniWalkPatience = 3f;
    /// <summary>
    /// At 64 poses per view and at most 4 views, a frame holds at most 256 poses. This matches
    /// MaximumTownStoryLabels.
    /// </summary>
    public const int MaximumTownStoryPosesPerView = 64;
    public const int MaximumTownStoryViews = 4;

    public const int MaximumTownStoryStates = 20_000;
    public const float TownStoryViewDistance = 110f;
    private long _miniSourceRevision;
    private int _miniNearDecisions;
    private int _miniFarDecisions;
    private int _miniActivationBudget;

    #endregion

    #region Swarm life

    private double _miniSeconds;
    private double _miniInitMilliseconds;
    private long _miniTick;
    private long _miniRevision;
    private long _miniInitBytes;
    private long _miniRosterBytes;
    private long _miniSelectionBytes;

    #endregion

    #region Story actors

    private const float MiniCell = 32f;
    private const string MiniFallbackStory = "detail-visitor";
    /// <summary>
    /// This is evaluated once when the type is initialised. Array.FindIndex returns -1 if no story
    /// has the fallback id, so anything that uses this index has to handle -1.
    /// </summary>
    private static readonly int MiniFallbackIndex =
        Array.FindIndex(BrickRealTownPlan.MiniStories, story => story.Id == MiniFallbackStory);
    /// <summary>
    /// Every atlas area by name with its shapes, for naming the district a figure lives in. Areas
    /// without shapes are left out.
    /// </summary>
    private static readonly Lazy<(string Scope, BrickWorldAtlas.Shape[] Shapes)[]> MiniAtlas = new(static () =>
        BrickWorldAtlas.Areas
            .Select(area => (area.Id, BrickWorldAtlas.Shapes(area).ToArray()))
            .Where(item => item.Item2.Length > 0).ToArray());
    /// <summary>
    /// One merged binding per model and torso, built lazily on first use.
    /// </summary>
    private static readonly Lazy<Dictionary<(string Scope, int Source), TownMiniStoryBinding>> MiniBindings = new(static () => new MiniBindingMerger().MergeBindings());
    private MiniConcertRequest _miniConcertRequest;
    private bool _miniRequestedMusicPlaying;
    private const int MiniBlockedTries = 3;
    private const int MiniStrollOutStep = 1;
    private const int MiniStrollHomeStep = 5;
    private const int MiniStrollTries = 12;
    /// <summary>
    /// The farthest stroll distance of 4.5 equals ten steps of 0.45.
    /// </summary>
    private const float MiniStrollFarthest = 4.5f;
    private const float MiniStrollSpeed = 0.75f;
    private const float MiniStrollStep = 0.45f;
    /// <summary>
    /// A model name with an XZ position and a level height.
    /// </summary>
    private static readonly (string Model, float X, float Z, float Level) MiniHelicopterPadBeforeItsMove =
        ("Helicopter", 290.5f, 110.5f, 7f);
    private uint _toverRandom;

    #endregion

    #region Toy-story roster

    /// <summary>
    /// The same lazy build as the living residents, from the toy-story residents' table.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<(string Scene, int Target), ToyStoryResident>> ToyStoryResidentData =
        new(BuildToyStoryResidentData);

    #endregion

    #region Street lanes

    /// <summary>
    /// Each row gives a start XZ, an end XZ and a transit time. Static initialisers run in textual
    /// order, so this table is filled before AirRoutes converts each row with AirRouteCircle.
    /// </summary>
    private static readonly (float X0, float Z0, float X1, float Z1, float Transit)[] AirRouteLines =
    {
        (122f, -105f, 178f, -15f, 21f),
        (118f, -105f, 178f, -15f, 20f),
        (178f, -15f, 126f, 95f, 23f),
        (214f, 94f, 166f, 138f, 19f),
        (140f, 132f, 90f, 196f, 25f),
        (90f, 196f, 130f, 132f, 25f),
    };

    /// <summary>Each air route as the circle its aircraft fly round.</summary>
    private static readonly (float CentreX, float CentreZ, float Radius, float Height, float Speed)[] AirRoutes =
        [.. AirRouteLines.Select(AirRouteCircle)];

    #endregion

    #region Local traffic

    /// <summary>
    /// Each row is a street segment with a heading: π, π/2 or -π/2 radians. TownStreets,
    /// StrandStreet and RiverEastStreet are all computed from this table after it has been filled.
    /// </summary>
    private static readonly (float X0, float Z0, float X1, float Z1, float Heading)[] TownStreetLines =
    {
        (16f, -351f, 16f, 336f, MathF.PI),
        (68f, -351f, 68f, 51f, MathF.PI),
        (196f, -171f, 438f, -171f, -MathF.PI / 2f),
        (210f, -301f, 438f, -301f, -MathF.PI / 2f),
        (210f, 87f, 438f, 87f, MathF.PI / 2f),
        (312f, 70f, 311f, 231f, MathF.PI),
        // Placeholder district streets that the plan sends the joins' traffic to: the street by
        // Sprookjesland's driveways and the City street at the top of the Havenweg.
        (790f, -223.5f, 855f, -223.5f, MathF.PI / 2f),
        (0f, 215.8f, 52f, 215.8f, MathF.PI / 2f)
    };

    /// <summary>Each town street as the loop its traffic drives round it.</summary>
    private static readonly (float West, float East, float SouthZ, float SouthLane, float WalkLane)[] TownStreets =
        Array.ConvertAll(TownStreetLines, StreetLoop);

    /// <summary>
    /// Array.FindIndex returns the first row with X0 below 24. That is row 0 (X0 = 16), even though
    /// the last row (X0 = 0) also qualifies, so RiverEastStreet becomes 1.
    /// </summary>
    private static readonly int StrandStreet = Array.FindIndex(TownStreetLines,
        item => item.X0 < 24f);

    /// <summary>
    /// Row 5 is the (312, 70) to (311, 231) street, the first after the five main ones.
    /// </summary>
    private const int FirstDistrictStreet = 5;

    /// <summary>
    /// Row 2 is the street along Z = -171 from X = 196 to X = 438.
    /// </summary>
    private const int RiverStreet = 2;
    private static readonly int RiverEastStreet = StrandStreet + 1;
    /// <summary>
    /// The road height of 41.2 is 0.2 below SquareY (41.4).
    /// </summary>
    public const float RealTownRoadY = 41.2f;

    private const float TrafficLook = 7f;
    private const float TrafficGap = 1.2f;
    private const float TrafficStep = 0.5f;
    private IReadOnlyDictionary<string, RealTownVehicle[]>? _trafficVehicles;

    public static readonly float[] BusStopsEast = { 210.5f, 438f, 63.5f };
    public static readonly float[] BusStopsWest = { -50f, -254f, -576.5f };
    public const float BusStopWait = 8f;

    /// <summary>
    /// Traffic cells are 64 units square. A grid of 4096 cells is, for example, 64 × 64, which
    /// covers 4096 × 4096 units.
    /// </summary>
    private const float TrafficCell = 64f;
    private int _trafficCellX0, _trafficCellZ0, _trafficCellW, _trafficCellH;
    private bool _trafficCellsUsable;
    private const int TrafficCellsAtMost = 4096;
    /// <summary>
    /// The bounds start inverted (min at float.MaxValue, max at float.MinValue). The first point
    /// folded in with Min and Max therefore sets both corners, and an untouched pair still reads as
    /// empty.
    /// </summary>
    private Vector3 _leavingMin = new Vector3(float.MaxValue);
    private Vector3 _leavingMax = new Vector3(float.MinValue);
    private bool _leavingTraffic;
    /// <summary>
    /// A ConcurrentDictionary with ordinal keys, so threads can read and fill the cruise cache at
    /// the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, float> _rideCruise = new(StringComparer.Ordinal);

    #endregion

    #region Building helpers

    private const float WalkSpeed = 1.4f;

    private ReadOnlyCollection<SpaceRegion>? _spaceRegionView;

    #endregion

    #region Map arrivals

    /// <summary>
    /// Built by BuildWorldMapArrivals once, during static initialisation.
    /// </summary>
    private static readonly (string Id, float X, float Z, SpaceBody Body)[] WorldMapArrivals = BuildWorldMapArrivals();


    #endregion

    #region Lifecycle

    /// <summary>
    /// All three conditions must hold: a part world, an edition that uses brick parts, and a parts
    /// layout version of at least 9. The garden and arcade gates repeat these same three tests.
    /// </summary>
    private bool ChessGeometryAvailable =>
        _partWorld is not null && WorldEditions.UsesBrickParts(Edition) &&
        PartsLayoutVersion is >= 9;
    /// <summary>
    /// The &amp;&amp; short-circuits, so the board is never queried when chess geometry is
    /// unavailable.
    /// </summary>
    private bool OverlapsChessGeometry(Vector3 min, Vector3 max) =>
        ChessGeometryAvailable &&
        ChessVenuePlan.Board.Overlaps(min, max, ChessPieceHeightAt);
    /// <summary>
    /// Returns null when chess geometry is unavailable. Otherwise it returns whatever the board
    /// reports for this footprint and Y range.
    /// </summary>
    private float? ChessSupportHeight(Vector2 min, Vector2 max,
        float maximumY, float minimumY) => ChessGeometryAvailable
        ? ChessVenuePlan.Board.SupportHeight(
            min, max, maximumY, minimumY, ChessPieceHeightAt)
        : null;
    /// <summary>
    /// Unlike the overlap and support helpers, this call does not check ChessGeometryAvailable
    /// first.
    /// </summary>
    internal Vector3? ChessPieceEscape(Vector3 feet, float halfWidth) =>
        ChessVenuePlan.Board.Escape(feet, halfWidth, ChessPieceHeightAt);
    private bool GardenGeometryAvailable =>
        _partWorld is not null && WorldEditions.UsesBrickParts(Edition) &&
        PartsLayoutVersion is >= 9;
    /// <summary>
    /// Only venues whose footprint contains the box's XZ rectangle are tested. Each solid is then
    /// checked with strict inequalities, so a box that only touches a solid's face does not count
    /// as overlapping.
    /// </summary>
    private bool OverlapsGardenGameGeometry(Vector3 min, Vector3 max)
    {
        if (!GardenGeometryAvailable) return false;
        var footprintMin = new Vector2(min.X, min.Z);
        var footprintMax = new Vector2(max.X, max.Z);
        foreach (var venue in GardenVenuePlan.All)
        {
            if (!venue.ContainsFootprint(footprintMin, footprintMax)) continue;
            foreach (var (solidMin, solidMax) in venue.Solids)
            {
                if (min.X < solidMax.X && max.X > solidMin.X &&
                    min.Y < solidMax.Y && max.Y > solidMin.Y &&
                    min.Z < solidMax.Z && max.Z > solidMin.Z) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Here the Vector2 Y component carries world Z. Within each venue, the floor is taken when its
    /// Y is inside [minimumY, maximumY]. A solid's top then replaces it only if that top is inside
    /// the range, higher than the current support and overlapping in XZ. For example, with a floor
    /// at 41 and solid tops of 42 and 41.5 in range, the result is 42.
    /// </summary>
    private float? GardenGameSupportHeight(Vector2 min, Vector2 max,
        float maximumY, float minimumY)
    {
        if (!GardenGeometryAvailable) return null;
        float? support = null;
        foreach (var venue in GardenVenuePlan.All)
        {
            if (!venue.ContainsFootprint(min, max)) continue;
            float floorY = venue.Origin.Y;
            if (floorY >= minimumY && floorY <= maximumY) support = floorY;
            foreach (var (solidMin, solidMax) in venue.Solids)
            {
                if (solidMax.Y < minimumY || solidMax.Y > maximumY) continue;
                if (support is not null && solidMax.Y <= support.Value) continue;
                if (min.X < solidMax.X && max.X > solidMin.X &&
                    min.Y < solidMax.Z && max.Y > solidMin.Z)
                    support = solidMax.Y;
            }
        }
        return support;
    }
    public BrickPartsTerrainSource? PartsTerrainSource { get; internal set; }
    /// <summary>
    /// Returns false unless the placed set is still exactly the one expected, its Y is within 0.25
    /// of surface, and its model parses as a farm plot that has boxes. Then any box lying between
    /// local Y 0 and 0.5 whose XZ rectangle, rotated and positioned, contains the point (edges
    /// included) returns true.
    /// </summary>
    internal bool RoadEditLowSupportAt(PlacedTownSet expected, float x,
        float z, float surface)
    {
        if (!TryGetPlacedTownSet(expected.Building, out var current) ||
            current != expected ||
            MathF.Abs(expected.Position.Y - surface) > 0.25f ||
            !CityModelVariants.TryParse(expected.Model, out var recipe) ||
            !CityOwnModels.IsFarmPlot(recipe.Source) ||
            !ModelBoxesForWorld(recipe.Source, out var boxes)) return false;
        foreach (var (minimum, maximum) in boxes)
        {
            if (minimum.Y < 0f || maximum.Y > 0.5f) continue;
            var (low, high) = CityModelVariants.Apply(
                in recipe, minimum, maximum);
            var first = BrickPartPlacement.Rotate(low, expected.QuarterTurns) +
                expected.Position;
            var second = BrickPartPlacement.Rotate(high, expected.QuarterTurns) +
                expected.Position;
            // A quarter turn can swap the two corners' order, so Min and Max rebuild the
            // rectangle. For example, local corners (0, 0) and (2, 1) turned once may land with X
            // running from high to low.
            if (x < MathF.Min(first.X, second.X) ||
                x > MathF.Max(first.X, second.X) ||
                z < MathF.Min(first.Z, second.Z) ||
                z > MathF.Max(first.Z, second.Z)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// EnsureRealTownRides runs first, so _rides is populated before the scan. Only riders numbered
    /// 1 to 4 on imported rides are kept, and each is recorded with its model, train, car, seat,
    /// moved value and false as the final argument.
    /// </summary>
    internal List<ImportedTrainPassenger> CaptureImportedTrainPassengers()
    {
        EnsureRealTownRides();
        var result = new List<ImportedTrainPassenger>(4);
        for (int rideIndex = 0; rideIndex < _rides.Count; rideIndex++)
        {
            RideState ride = _rides[rideIndex];
            if (ride.Imported is null) continue;
            for (int riderIndex = 0; riderIndex < ride.Riders.Count;
                riderIndex++)
            {
                RideRider rider = ride.Riders[riderIndex];
                int local = rider.Rider;
                if (local < 1 || local > 4)
                    continue;
                result.Add(new ImportedTrainPassenger(
                    rider.Rider, ride.Imported.Model, rider.Train, rider.Car,
                    rider.Seat, rider.Moved, false));
            }
        }
        return result;
    }

    /// <summary>
    /// Every passenger is checked before any state changes, so one bad entry throws
    /// InvalidDataException and leaves the rides untouched. The checks reject more than four
    /// passengers, numbers outside 1 to 4, duplicate numbers or seats, an unknown model,
    /// out-of-range train, car or seat indices, and seats already taken or occupied.
    /// </summary>
    internal void RestoreImportedTrainPassengers(
        IReadOnlyList<ImportedTrainPassenger> passengers)
    {
        EnsureRealTownRides();
        if (passengers.Count > 4)
            throw new InvalidDataException("Too many train passengers");
        var locals = new HashSet<int>();
        var seats = new HashSet<(int Building, int Train, int Car, int Seat)>();
        var target = new List<(RideState Ride, ImportedTrainPassenger Rider)>(
            passengers.Count);
        foreach (ImportedTrainPassenger passenger in passengers)
        {
            // Find returns the first ride whose imported model matches, so passengers are placed
            // on that ride.
            RideState? ride = _rides.Find(r => r.Imported?.Model == passenger.Model);
            if (passenger.Local < 1 ||
                passenger.Local > 4 ||
                !locals.Add(passenger.Local) ||
                ride is null ||
                passenger.Train < 0 ||
                passenger.Train >= ride.Ride.Trains.Length ||
                passenger.Car < 0 ||
                passenger.Car >= ride.Ride.Trains[passenger.Train].Length ||
                passenger.Seat < 0 ||
                passenger.Seat >= ride.Car(passenger.Train, passenger.Car)
                    .Seats.Length ||
                ride.Car(passenger.Train, passenger.Car).Seats[
                    passenger.Seat].Taken ||
                !ImportedTrainSeatExists(ride, passenger.Car,
                    passenger.Seat) ||
                MiniSeatOccupied(ride, passenger.Train, passenger.Car,
                    passenger.Seat) || !seats.Add((ride.Building,
                    passenger.Train, passenger.Car, passenger.Seat)))
                throw new InvalidDataException(
                    "Invalid imported train passenger");
            target.Add((ride, passenger));
        }
        // Riders 1 to 4 are cleared from every ride, not only from rides named in the list, before
        // the new riders are added. Only the restored numbers are removed from the motion, cable
        // and plane lists.
        foreach (RideState ride in _rides)
            ride.Riders.RemoveAll(r => r.Rider >= 1 && r.Rider <= 4);
        _motionDone.RemoveAll(r => locals.Contains(r));
        _cableArrivals.RemoveAll(r => locals.Contains(r));
        _planeArrivals.RemoveAll(r => locals.Contains(r));
        foreach (var (ride, passenger) in target)
            ride.Riders.Add(new RideRider
            {
                Rider = passenger.Local,
                Train = passenger.Train,
                Car = passenger.Car,
                Seat = passenger.Seat,
                Moved = passenger.Moved,
                From = ride.Trains[passenger.Train].Distance -
                    ride.Trains[passenger.Train].Offsets[passenger.Car]
            });
    }
    internal Func<Vector3, Vector3, bool>? AmbientLifeOverlap { get; set; }
    /// <summary>
    /// The || chain stops at the first test that reports an overlap. Comparing the nullable results
    /// with == true makes a missing part world or an unset kinematic hook count as no overlap.
    /// </summary>
    internal bool OverlapsPartStaticGeometry(Vector3 min, Vector3 max) =>
        OverlapsArcadeVenueGeometry(min, max) ||
        OverlapsBoardGameGeometry(min, max) ||
        OverlapsChessGeometry(min, max) ||
        OverlapsGardenGameGeometry(min, max) ||
        _partWorld?.OverlapsAabb(min, max) == true ||
        OverlapsPartFood(min, max) ||
        KinematicPartOverlap?.Invoke(min, max) == true ||
        OverlapsRealTown(min, max);
    private bool HasArcadeVenueGeometry =>
        _partWorld is not null && WorldEditions.UsesBrickParts(Edition) &&
        PartsLayoutVersion is >= 9;
    /// <summary>
    /// The rectangle corners are given relative to the town plan's origin, and the Vector2 Y
    /// component carries world Z. Strict comparisons mean that edges which only touch do not count.
    /// </summary>
    private static bool ArcadeRect(Vector2 min, Vector2 max,
        float x0, float z0, float x1, float z1) =>
        min.X < BrickRealTownPlan.OriginX + x1 &&
        max.X > BrickRealTownPlan.OriginX + x0 &&
        min.Y < BrickRealTownPlan.OriginZ + z1 &&
        max.Y > BrickRealTownPlan.OriginZ + z0;
    /// <summary>
    /// For example, the first rectangle covers a strip 116 units long (180 to 296) and 12 deep (-38
    /// to -26).
    /// </summary>
    private static bool ArcadeFloorFootprint(Vector2 min, Vector2 max) =>
        ArcadeRect(min, max, 180f, -38f, 296f, -26f) ||
        ArcadeRect(min, max, 188.8f, -40f, 191.2f, -32f) ||
        ArcadeRect(min, max, 278f, -97f, 322f, -67f) ||
        ArcadeRect(min, max, 298.8f, -99f, 301.2f, -96f);
    private static bool NearKartSolids(Vector2 min, Vector2 max) =>
        ArcadeRect(min, max, 278f, -97f, 322f, -67f);
    /// <summary>
    /// This is the first floor rectangle from ArcadeFloorFootprint, grown by 0.1 on X and 0.2 on Z.
    /// </summary>
    private static bool NearRunnerSolids(Vector2 min, Vector2 max) =>
        ArcadeRect(min, max, 180f - 0.1f, -38.2f,
            296f + 0.1f, -25.8f);
    /// <summary>
    /// Indices below KartBarriers.Count select barriers, and any higher index selects obstacles.
    /// For example, with 3 barriers, index 5 gives obstacle 2.
    /// </summary>
    private static ArcadeKartObstacle ArcadeKartSolid(int index) =>
        index < ArcadeRound.KartBarriers.Count
            ? ArcadeRound.KartBarriers[index]
            : ArcadeRound.KartObstacles[index -
                ArcadeRound.KartBarriers.Count];
    /// <summary>
    /// Uses a separating-axis test between the axis-aligned footprint and the solid's rotated
    /// rectangle in XZ. The solid's position is first turned by the hall's yaw and moved to the
    /// hall origin. The four candidate axes are world X, world Z and the solid's own two axes. On
    /// any axis where the centre distance reaches the summed half-extents (within 1e-5), the shapes
    /// are separate and the method returns false.
    /// </summary>
    private static bool ArcadeSolidFootprint(Vector2 min, Vector2 max,
        ArcadeKartObstacle solid, ArcadeGameKind kind)
    {
        Vector3 hall = ArcadeVenuePlan.Origin(kind);
        float yaw = ArcadeVenuePlan.Yaw(kind);
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
        float solidYaw = solid.Yaw + yaw;
        var center = new Vector2(
            hall.X + cos * solid.Position.X + sin * solid.Position.Z,
            hall.Z - sin * solid.Position.X + cos * solid.Position.Z);
        Vector2 worldCenter = (min + max) * 0.5f;
        Vector2 half = (max - min) * 0.5f;
        Vector2 delta = worldCenter - center;
        Vector2 localX = new(MathF.Cos(solidYaw), -MathF.Sin(solidYaw));
        Vector2 localZ = new(MathF.Sin(solidYaw), MathF.Cos(solidYaw));
        for (int axis = 0; axis < 4; axis++)
        {
            Vector2 a = axis == 0 ? Vector2.UnitX :
                axis == 1 ? Vector2.UnitY :
                axis == 2 ? localX : localZ;
            // Here radius is the sum of both shapes' half-extents projected onto the axis. For
            // example, with yaw 0, a 2 × 2 solid and a footprint 1 wide, the radius on X is 0.5 +
            // 1 = 1.5. A centre distance of 1.5 on X then counts as separate.
            float radius = half.X * MathF.Abs(a.X) +
                half.Y * MathF.Abs(a.Y) +
                solid.Size.X * 0.5f * MathF.Abs(Vector2.Dot(a, localX)) +
                solid.Size.Z * 0.5f * MathF.Abs(Vector2.Dot(a, localZ));
            if (MathF.Abs(Vector2.Dot(delta, a)) >= radius - 1e-5f)
                return false;
        }
        return true;
    }
    #endregion
}
