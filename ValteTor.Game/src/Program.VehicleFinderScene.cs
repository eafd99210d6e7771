/*
 * Wraps the world renderer that draws each captured vehicle finder frame.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct VehicleFinderScene
    {
        public WorldRenderer renderer;
    }
}
