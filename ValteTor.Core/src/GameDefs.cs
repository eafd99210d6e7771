/*
 * Declares plain data records and enums with no methods: per-frame input, entity, player, seat,
 * figure-car and vehicle records, byte-valued message and mini-game kinds, and enums for figure
 * styles, actions, ambient life and animal behaviour.
 */
using System.Numerics;
namespace ValteTor.Core;

/// <summary>
/// ModelName and PetName are strings, so in default(NetEntityState) both are null rather than
/// empty.
/// </summary>
public struct NetEntityState
{
    public int Id;
    public string ModelName;
    public int AppearanceSeed;
    public bool Stationary;
    public Vector3 Pos;
    public float Yaw, Phase;
    public bool Moving, Tamed;
    public float DanceTimer, WorkTimer;
    public int BubbleTile;
    public float BubbleTimer;
    public string PetName;
    public float FriendshipSeconds;
}

public struct NetFigureCarInput
{
    public int LocalSlot, ActionSequence, Action, FigureIndex;
    public Vector3 Pos;
    public float MoveF, MoveS;
}

/// <summary>
/// Values count up implicitly from None = 0, so Restart is 10, Stop 11 and CityStop 24; inserting a
/// member shifts every later number, and the byte backing caps the list at 256 members.
/// </summary>
public enum NetMiniGameKind : byte
{
    None, Tag, Hide, Parcours, Top, Collect, King, Switches, Race, Coop, Restart, Stop, Build, Sprint, Leaf, Balloon, Hop, Firefly, Treasure, Simon, Chess,
    GravityBird, WindmillFlight, CityGo, CityStop
}

/// <summary>Wire message kinds. Values are fixed — they are the binary protocol.</summary>
public enum NetMsg : byte
{
    /// <summary>
    /// Numbers fall in groups: 1 to 3, 10 to 12, 20 and 21, then 99. PartEditor is written last but
    /// holds 12, so source order says nothing about value, and a new kind needs a byte no other
    /// member uses.
    /// </summary>
    Hello = 1, Welcome = 2, PlayerName = 3, Input = 10, PlanetaryInput = 11,
    Snapshot = 20, PlanetarySnapshot = 21, Bye = 99,
    /// <summary>A part-editor input; it may be as large as an ordinary input.</summary>
    PartEditor = 12
}

/// <summary>
/// The tile fields, EmoteId, ExtraKind and ExtraTile are bytes, so each holds 0 to 255.
/// </summary>
public struct NetRemotePlayer
{
    public int Slot;
    public string Name;
    public Vector3 Pos;
    public float Yaw, Pitch;
    public byte ColorTile, HatTile, SkinTile, HairTile, EyeTile, AccessoryTile, CapeTile, EmoteId;
    public byte ExtraKind, ExtraTile;
    public bool Crouching, Sitting;
    public int PeerSlot, LocalSlot;
}

public struct NetSeatInput
{
    public int LocalSlot, ActionSequence, Action, X, Y, Z;
    public Vector3 Pos;
    public float Yaw, Pitch;
    public bool Crouching;
}

/// <summary>
/// LocalSlot and Action are bytes here, while NetSeatInput and NetFigureCarInput keep them as int,
/// so a value copied across must fit in 0 to 255.
/// </summary>
public struct NetVehicleInput
{
    public byte LocalSlot;
    public int ActionSequence;
    public byte Action;
    public int VehicleIndex;
    public Vector3 Pos;
    public float Yaw, Pitch, MoveF, MoveS, Throttle;
    public bool Jump, Crouch, Sprint;
    public int RocketDestinationSelect;
    public bool RocketTravelConfirm;
}
public struct NetVehicleReply
{
    public int Slot, LocalSlot, ActionSequence, VehicleIndex;
    public Vector3 Pos;
}
public struct NetVehicleState
{
    public int Index;
    public bool Alive;
    public Vector3 Pos, Velocity;
    public float Yaw, Pitch, Roll, Progress, Speed;
    public int OwnerSlot, OwnerLocalSlot, Variant;
    public bool Firing;
}

/// <summary>
/// default(FrameInput) has every flag false and every amount zero, including InputSuspended, so it
/// stands for a frame with nothing pressed.
/// </summary>
public struct FrameInput
{
    public bool InputSuspended;
    public float MoveF, MoveS, Throttle;
    public bool Jump, Crouch, Sprint, ToggleFly;
    public float LookYaw, LookPitch;
    public bool Break, Place, Pick, Craft, ToggleHelp, ToggleOpts, Tame, Untame;
    public int TimeShift, WeatherCycle, TimeCycle, WorldReseed;
    public bool ToggleRecipes, Waypoint, Sleep, QuickSave, QuickLoad, WarpHome, ThrowSnowball, ToggleMinimap, MountToggle, StartHunt,
        Party, Fish, TimeSpeed, ToggleStats, ToggleQuests, ToggleBestiary, ToggleAchievements, ToggleMagicWand, QuickBuildHouse, TogglePause,
        TogglePhotoGallery, ResetProgress, ToggleBlockBook, ToggleAdventureBook, ToggleGames, GamesChooseRecommended, GamesChooseNearest,
        GamesCycleTarget, GamesClearTarget, ToggleBuildAssist, BuildUndo, BuildRotate, ToggleMusic;
    public int MinimapZoom;
    public bool PhotoTaken;
    /// <summary>
    /// These are ints rather than bools, so each can hold any integer instead of just on or off;
    /// zero is their default.
    /// </summary>
    public int WeatherLockToggle, WeatherStrengthCycle, DayLengthCycle, SensitivityCycle, ViewDistanceCycle, HotbarScroll, HotbarCategoryScroll,
        HotbarColourScroll, HotbarNumberKey, HotbarSet, RenderScaleCycle, TextureQualityCycle, GraphicsPresetCycle, SettingsPageCycle,
        HelpPageCycle, WindowResolutionCycle, MaximizeToggle;
    public bool PetWhistle, ShooFriends, ShooAnimals;
    public float ShooAnimalsRadius;
    public bool ToggleCompass, ToggleDiary, TreasureMap, CycleCameraView;
    public int RocketDestinationSelect;
    public bool RocketTravelConfirm, Paint;
}

/// <summary>
/// Byte-backed, with Minifigure as zero and therefore the default.
/// </summary>
public enum PlayerFigureStyle : byte { Minifigure, Friends }

public enum FigureSeries { Disney, Nijntje, Cars }

public enum FigureActionMotion
{
    Wave, Lasso, Dance, Salute, Fly, HeroPose, Jump, Spin, Magic, Bow, Hug,
    EarWiggle, Waddle, Flap, Bark, TailWag, Roar, HairSway, Joke, CarRev, CarHorn, CarTurn
}

public enum AmbientLifeActivity { Walking, Waving, Sitting, Sweeping, Shopping, Riding, Skiing, Waiting, Standing, Freefall, Painting, Conducting }

public enum AmbientLifeKind { Person, Airplane, Helicopter, SkiChair, SkiLift, Bench, Skier, Balloon, CoasterRider,
    Cableway, Musician, Aircraft, VirtualAircraftPilot, Pedestrian, Seated, Fighter, Omnibus, ParkTram, Zip }

public enum AnimalHabitat { Land, Air, Water }

public enum Behavior { Walk, Fly, Climb, Dig, Swim, Hop }
