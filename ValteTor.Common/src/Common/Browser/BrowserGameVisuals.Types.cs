/*
 * Bundles visual data as flat float arrays, mesh pose and group arrays, integer counts per kind,
 * and optional audio and atmosphere records, all set through init accessors.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserGameVisuals
{
    /// <summary>
    /// Array properties default to empty arrays rather than null, so readers can iterate any that
    /// were not supplied.
    /// </summary>
    public float[] BoxTransforms { get; init; } = [];
    public float[] TriangleVertices { get; init; } = [];
    public float[] Sprites { get; init; } = [];
    public float[] OrientedSpriteQuads { get; init; } = [];
    public BrowserVisualMeshPose[] Meshes { get; init; } = [];
    public BrowserVisualGroup[] BoxGroups { get; init; } = [];
    public int EntityCount { get; init; }
    public int VehicleCount { get; init; }
    public int DeviceCount { get; init; }
    public int FruitSiteCount { get; init; }
    public int BakeryCount { get; init; }
    public int AvatarCount { get; init; }
    public int FigureActionCount { get; init; }
    /// <summary>
    /// Null unless supplied, so readers must check before use.
    /// </summary>
    public BrowserAudio? Audio { get; init; }
    public BrowserAtmosphere? Atmosphere { get; init; }
    public float[] CityLights { get; init; } = [];
    public float[] LampGlows { get; init; } = [];
    public float[] SkyQuads { get; init; } = [];
    public float[] CloudQuads { get; init; } = [];
    public float[] CloudOffset { get; init; } = [];
}
