/*
 * A standing span: its direction flag and its minimum, maximum and middle points.
 */
using System.Numerics;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct RailStandingSpan
    {
        public bool alongX;
        public Vector3 min;
        public Vector3 max;
        public Vector3 mid;
    }
}
