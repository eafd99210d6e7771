/*
 * Holds a snapshot of client state for System.Text.Json, grouped into HUD, world, camera, banners,
 * counters, storage, entities and renderer bookkeeping. Most properties are init-only, so a
 * changed snapshot is made with a with expression. A few, such as City, Flying, Message and
 * ChunkKeys, have setters and can change on an existing instance. GardenMeter is left out of the
 * JSON when it is 0. Record equality compares array properties by reference, so frames with equal
 * contents in separate arrays are unequal, and a with copy shares its arrays with the source.
 */
using ValteTor.Core;
using System.Text.Json.Serialization;
namespace ValteTor.Common.Browser;

/// <summary>
/// Full snapshot of the client state.
/// </summary>
public sealed record BrowserFrame {
    // HUD / resources
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float GardenMeter { get; init; }
    public bool EmptyHands { get; init; }

    // World
    public string Edition { get; init; } = "classic";
    public int PartsLayoutVersion { get; init; }
    /// <summary>
    /// Defaults to true, so an initializer that omits it leaves this on.
    /// </summary>
    public bool AllowOrdinaryAnimals { get; init; } = true;
    /// <summary>
    /// Arrays start empty rather than null, so serialization writes [] and callers can iterate
    /// without a null check.
    /// </summary>
    public BrowserBrickSet[] BrickSets { get; init; } = [];
    public string BrickActivityHint { get; init; } = "";
    /// <summary>
    /// default! only silences the nullable warning; this and the other default! properties stay
    /// null until an initializer sets them.
    /// </summary>
    public BrowserPartSelection PartSelection { get; init; } = default!;
    public BrowserPartSelection[] PartChoices { get; init; } = [];
    public BrowserPartTarget PartTarget { get; init; } = default!;
    public BrowserPartBuildFrame PartBuildFrame { get; set; }
    public BrowserPartPrefabSelection PartPrefabSelection { get; init; } = default!;
    public BrowserPartPrefabTarget PartPrefabTarget { get; init; } = default!;
    public BrowserTownSetSelection TownSetSelection { get; init; } = default!;
    public BrowserTownSetTarget TownSetTarget { get; init; } = default!;
    public BrowserCityState City { get; set; }
    public int Seed { get; init; }
    public int Height { get; init; }

    // Camera
    public float[] Position { get; init; } = [];
    public float[] Eye { get; init; } = [];
    public float[] PlayerEye { get; init; } = [];
    public float Yaw { get; init; }
    public float Pitch { get; init; }
    public float Roll { get; init; }
    public float Fov { get; init; }
    public float TimeDay { get; init; }
    public bool Flying { get; set; }
    public bool Swimming { get; set; }
    public int AirJump { get; init; }
    public bool OwnFigure { get; init; }
    public bool FootThirdPerson { get; init; }
    public bool MissionCarrying { get; init; }
    public bool Crouching { get; set; }
    public bool Sitting { get; init; }
    public bool Paused { get; init; }
    public bool Blindfold { get; init; }
    public bool RidingAnimal { get; init; }
    public string MountName { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public BrowserRocketFlight RocketFlight { get; set; }
    public BrowserPlanetaryVisuals Planetary { get; set; }
    public BrowserTarget Target { get; set; }
    public BrowserSelection Selection { get; init; } = default!;
    public int HeldCake { get; init; }
    public int HeldCakePortions { get; init; }

    // UI banners
    public string Message { get; set; } = "";
    public string Hint { get; set; } = "";

    // Counters
    public int Door { get; init; }
    public int PlaceCount { get; init; }
    public int BreakCount { get; init; }
    public int UndoAvailable { get; init; }
    public int FruitCollected { get; init; }
    public int FruitEaten { get; init; }
    public int CakesBaked { get; init; }
    public int CakeBites { get; init; }
    public int Stars { get; init; }

    // Storage UI
    public string StorageKind { get; init; } = "";
    public string StorageName { get; init; } = "";
    /// <summary>
    /// Starts as four zeros, so a fresh frame already has four entries here, unlike the other
    /// arrays, which start empty.
    /// </summary>
    public int[] StorageFruit { get; init; } = new int[4];
    /// <summary>
    /// Declared nullable, so null is an allowed value that readers of the frame must handle.
    /// </summary>
    public FruitBakeryWorkflow? Bakery { get; init; }
    public BrowserStorageButton[] StorageActions { get; init; } = [];
    public bool CanTakeCake { get; init; }
    public int ReadyCakePortions { get; init; }

    // Entities
    public BrowserInventoryItem[] Inventory { get; init; } = [];
    public BrowserEntityPose[] Entities { get; init; } = [];
    public BrowserFruitPose[] Fruits { get; init; } = [];

    // Client bookkeeping for the renderer
    public string[] ChunkKeys { get; set; } = [];
    public bool LastLoadSucceeded { get; init; }
    /// <summary>
    /// Starts at 1, not 0, when an initializer omits it.
    /// </summary>
    public int LocalSlot { get; init; } = 1;

    /// <summary>
    /// Each new frame gets its own BrowserUi instance, while a with copy keeps the source's
    /// instance.
    /// </summary>
    public BrowserUi Ui { get; init; } = new();
    public BrowserGameVisuals GameVisuals { get; set; }

    // Local view preferences.
    public BrowserDisplayPreferences Display { get; init; } = default!;
    public float CameraFar { get; init; }
    public int InterestRadius { get; init; }
    public float BaseFovDeg { get; init; }
    public float DistantHorizon { get; init; }
    public float HandSwing { get; init; }
}
