/*
 * Groups a simulation, its world, a reader for the feet position and a callback taking a position
 * and a number.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct RailRideProbe
    {
        public Simulation sim;
        public World world;
        public Func<Vector3> feet;
        public Action<Vector3, float> place;
    }
}
