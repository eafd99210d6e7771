/*
 * Simulation, renderer and offscreen surface that a run shares between its helpers.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct Resources
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
    }
}
