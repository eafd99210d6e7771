namespace ValteTor.Common.Browser;

public sealed record BrowserPartPrefabSelection(
    string Id, string Name, int QuarterTurns, int WidthStuds, int DepthStuds, int HeightPlates, int PartCount);

/// <summary>
/// Where a prefab would land: stud, plate and sub-plate grid cell, world Position, Min/Max bounds,
/// and the part id hit by the pointer.
/// </summary>
public sealed record BrowserPartPrefabTarget(
    bool Valid, float[] Position, string Reason, int StudX, int PlateY, int StudZ,
    byte SubPlateY, int QuarterTurns, float[] Min, float[] Max, long HitPartId);

/// <summary>One web-browser city-mode input frame: zoom, pan, orbit and tilt
/// amounts, the pointer position and the tap/stroke/release state.</summary>
public sealed record BrowserCityInput
{
    /// <summary>A zoom ratio to jump to, else null.</summary>
    public float? ZoomTarget { get; init; }
    public float ZoomDelta { get; init; }
    public float PanRight { get; init; }
    public float PanForward { get; init; }
    public float Orbit { get; init; }
    public float Tilt { get; init; }
    /// <summary>The pointer's (x, y).</summary>
    public float[] Pointer { get; init; }
    /// <summary>The point to zoom about, else null.</summary>
    public float[]? ZoomAt { get; init; }
    /// <summary>
    /// Tap, StrokeHeld and PointerUp are separate flags, so one frame may set several.
    /// </summary>
    public bool Tap { get; init; }
    public bool StrokeHeld { get; init; }
    public bool PointerUp { get; init; }
}

/// <summary>
/// Preview ghost of a city piece; Reason accompanies Valid, and Turns, Position, Size and Centre
/// are plain arrays passed to the browser.
/// </summary>
public sealed record BrowserCityGhost(
    string Kind, string Model, bool Valid, string Reason, int Turns,
    float[] Position, float[] Size, float[] Centre);
