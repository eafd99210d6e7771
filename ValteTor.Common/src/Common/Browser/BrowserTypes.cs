/*
 * Declares immutable positional records holding catalogue entries, tiles, box-based models and an
 * RGBA atlas image.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserCatalogueItem(
    int Index,
    string Name,
    int Group,
    string GroupName,
    string Kind,
    int Block,
    int IconTile,
    string ModelKey,
    bool AvailableInBrowser,
    string AvailabilityHint
);

public sealed record BrowserTile(int Id, float[] Rect);

/// <summary>
/// Record equality compares these float arrays by reference, so boxes with equal coordinates in
/// separate arrays are not equal.
/// </summary>
public sealed record BrowserModelBox(
    float[] Min,
    float[] Max,
    int Tile,
    bool Leg,
    bool Primary,
    int Motion,
    float[] MotionPivot,
    int Joint,
    float[] JointPivot
);

public sealed record BrowserModel(string Key, bool Animated, int Behavior, BrowserModelBox[] Boxes);

public sealed record BrowserAtlas(int AtlasWidth, int AtlasHeight, byte[] AtlasRgba);
