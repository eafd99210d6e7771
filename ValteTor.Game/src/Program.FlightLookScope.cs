/*
 * A single-field struct that carries just a Simulation as one value.
 */
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct FlightLookScope
    {
        public Simulation sim;
    }
}
