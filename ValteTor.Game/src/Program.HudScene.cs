/*
 * Pairs a Simulation reference with a WorldRenderer reference in one value.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct HudScene
    {
        public Simulation sim;
        public WorldRenderer renderer;
    }
}
