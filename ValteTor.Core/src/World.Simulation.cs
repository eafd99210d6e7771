using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// World members that the simulation's city and farm tools read.
/// </summary>
public sealed partial class World
{
    /// <summary>
    /// A ground-plane point at an offset from a centre, in metres; X stays X and Z becomes Y.
    /// </summary>
    public Vector2 FlatPoint(Vector2 center, float x, float z) => new(center.X + x, center.Y + z);
}
