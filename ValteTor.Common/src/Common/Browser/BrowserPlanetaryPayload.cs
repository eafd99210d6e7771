/*
 * Declares two plain data records for a browser-facing payload: a camera and mesh snapshot that
 * can carry an optional town model. Both are serialized with System.Text.Json, which drops the
 * JsonIgnore-tagged nullable members whenever they are null.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserPlanetaryVisuals
{
    public int PendingDistantRegions { get; set; }
    /// <summary>
    /// Origin is init-only, so it is fixed once the object is built, while the other vectors can be
    /// reassigned later.
    /// </summary>
    public double[] Origin { get; init; } = [];
    public float[] Eye { get; set; } = [];
    public float[] Forward { get; set; } = [];
    public float[] Up { get; set; } = [];
    public float[] SurfaceUp { get; set; } = [];
    /// <summary>
    /// Omitted from the JSON when null, so readers must treat a missing property as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BrowserDistantComponentStatus? DistantComponents { get; set; }
    /// <summary>
    /// Starts at 2.5e7 unless a caller assigns it.
    /// </summary>
    public float Far { get; set; } = 2.5e7f;
    public int CameraMode { get; set; }
    public BrowserPlanetaryCoverage? Coverage { get; set; }
    public int PendingChunks { get; set; }
    public BrowserPlanetaryMesh[] Meshes { get; set; } = [];
    public string[] Keys { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BrowserRealTown? RealTown { get; set; }
}

/// <summary>The finite streamed Earth model.</summary>
public sealed record BrowserRealTown(
    double[] Anchor,
    BrowserRealTownBuilding[] Buildings,
    int PaletteFirstTile,
    int[] Palette,
    int GlassTile)
{
    /// <summary>
    /// Defaults to "earth" when an initializer leaves it unset.
    /// </summary>
    public string Body { get; init; } = "earth";
    public double ResidentSeconds { get; init; }
    /// <summary>
    /// Each collection starts as an empty array, so consumers can iterate without a null check
    /// unless an initializer sets one to null.
    /// </summary>
    public int[] OpenDoors { get; init; } = [];
    public float[] Vehicles { get; init; } = [];
    public float[] VehicleAttitudes { get; init; } = [];
    public float[] Controls { get; init; } = [];
    public long[] RemovedParts { get; init; } = [];
    public float[] RideCars { get; init; } = [];
    public float[] RideSeat { get; init; } = [];
    public float[] Fires { get; init; } = [];
    public float[] Life { get; init; } = [];
    public float[] LifeGaits { get; init; } = [];
    public float[] StoryPoses { get; init; } = [];
    public float[] StorySources { get; init; } = [];
    public BrowserTownStoryPropSource[] StoryPropSources { get; init; } = [];
    public float[] StoryProps { get; init; } = [];
    public float[] StoryMusic { get; init; } = [];
    public BrowserRealTownPlacedSet[] PlacedSets { get; init; } = [];
    /// <summary>
    /// Unlike the arrays above, these three default to null and are then left out of the JSON, so
    /// absent stays distinct from empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BrowserCityTrain[]? CityTrains { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public float[]? CityTrainCars { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public float[]? StreetMap { get; init; }
}
