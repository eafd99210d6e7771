/*
 * Carries the world that a ride check inspects.
 */
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct RideCheckScope
    {
        public World world;
    }
}
