/*
 * Immutable records carrying brick set details, entity and fruit poses, and inventory entries;
 * positional members come from the constructor, and the extra init-only properties default to
 * empty, false or zero when omitted.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserBrickSet(
    string Id,
    string Name,
    int SetNumber,
    bool Completed,
    string Instruction,
    string Source)
{
    public string Status { get; init; } = "";
    public bool WalkIn { get; init; }
    public bool Iconic { get; init; }
    public int ReleaseYear { get; init; }
}

/// <summary>
/// Position is an array, so record equality compares it by reference, not by its coordinates.
/// </summary>
public sealed record BrowserEntityPose(
    int Id,
    string ModelKey,
    float[] Position,
    float Yaw,
    float Scale,
    float Phase,
    bool Moving,
    int PrimaryTile,
    bool Tamed);

public sealed record BrowserFruitPose(
    int Id,
    int ItemId,
    float[] Position,
    float Scale,
    bool Ripe,
    bool Falling,
    bool Grounded);

public sealed record BrowserInventoryItem(int ItemId, string Name, int Count)
{
    public bool CanEat { get; init; }
    public string Reason { get; init; } = "";
}
