using System.Numerics;

namespace ValteTor.Core {
    /// <summary>
    /// Axis-aligned bounds given by a Min and a Max corner.
    /// </summary>
    public readonly record struct FigureActionBounds(Vector3 Min, Vector3 Max);
}
