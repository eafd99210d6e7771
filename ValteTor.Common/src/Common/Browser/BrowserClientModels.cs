/*
 * Immutable records that carry storage buttons, item previews and rocket flight state, declaring
 * only data and no methods of their own.
 */
namespace ValteTor.Common.Browser;

/// <summary>
/// Primary is the one optional positional parameter and is false unless the caller passes it.
/// </summary>
public sealed record BrowserStorageButton(string Command, int ItemId, string Label, bool Enabled, string Reason, bool Primary = false);
/// <summary>
/// Geometry arrives as two vertex and index array pairs, opaque and blend; record equality compares
/// these array references, not their contents.
/// </summary>
public sealed record BrowserItemPreview(string Name, string Kind, string ModelKey, int IconTile, float[] OpaqueVertices, uint[] OpaqueIndices, float[] BlendVertices, uint[] BlendIndices);
/// <summary>
/// Positional values come through the constructor; the init-only properties below are optional, set
/// with an object initializer, and otherwise keep their defaults.
/// </summary>
public sealed record BrowserRocketFlight(int Body, int Destination, bool InSpace, bool Traveling, float JourneyProgress, float Altitude, float Speed, float Pitch, string Label, string Hint)
{
    public bool NavigationAvailable { get; init; }
    public bool SteeringActive { get; init; }
    public bool Passenger { get; init; }
    public int RocketNumber { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so readers can take its Length without a null
    /// check.
    /// </summary>
    public float[] Target { get; init; } = [];
    public float Distance { get; init; }
    public float Bearing { get; init; }
    public float HeadingError { get; init; }
    public float PitchError { get; init; }
    public float Alignment { get; init; }
    public float SurfaceAltitude { get; init; }
    public float VerticalSpeed { get; init; }
    public bool Landed { get; init; }
    /// <summary>
    /// Phase and Celebration default to empty strings, so they are non-null unless null is assigned
    /// explicitly.
    /// </summary>
    public string Phase { get; init; } = "";
    public string Celebration { get; init; } = "";
}
