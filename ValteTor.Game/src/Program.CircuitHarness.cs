using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Holds a simulation, a renderer and a camera together as one value.
    /// </summary>
    private struct CircuitHarness
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public Camera observer;
    }
}
