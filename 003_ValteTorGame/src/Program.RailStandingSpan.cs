using System.Numerics;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct P4RailWalk
    {
        public bool alongX;
        public Vector3 min;
        public Vector3 max;
        public Vector3 mid;
    }
}
