/*
 * Groups a renderer, an offscreen surface and an integer ordinal in one value.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ImportedTrainFrames
    {
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public int ordinal;
    }
}
