using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// A prop that a town figure owns in its mini story, by name: the town instances it is made of,
/// where it is set down relative to the figure (sideways, ahead) and the footprint it needs there
/// (zero for a prop set down without a free-spot search).
/// </summary>
public sealed record TownMiniStoryOwnedProp(string Name, int[] Instances, Vector2 GroundOffset = default, Vector3 GroundSize = default);
