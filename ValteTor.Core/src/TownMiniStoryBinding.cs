using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// What ties one real-town figure (a model and the torso instance of its figure) to its mini
/// story: the vehicle row it applies to (-1 for any), its name, story and job, the props it owns,
/// an own walking route and door, and where the binding came from. Route and door points are
/// relative to the town origin on X and Z; an empty text, a route of fewer than two points or a
/// door key below zero means the binding does not set that part.
/// </summary>
public sealed record TownMiniStoryBinding(string Model, int Torso)
{
    public int Vehicle { get; init; } = -1;
    public string Name { get; init; } = "";
    public string StoryId { get; init; } = "";
    public string Job { get; init; } = "";
    public TownMiniStoryOwnedProp[] Props { get; init; } = [];
    public float PropFloorDrop { get; init; }
    public bool RideOutOfReach { get; init; }
    public Vector3[] Route { get; init; } = [];
    public int DoorKey { get; init; } = -1;
    public Vector3 Outside { get; init; }
    public Vector3 Inside { get; init; }
    public string Provenance { get; init; } = "";
}
