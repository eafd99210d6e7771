/*
 * Wraps a single Simulation reference in a private value type.
 */
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct HandoffProbe
    {
        public Simulation sim;
    }
}
