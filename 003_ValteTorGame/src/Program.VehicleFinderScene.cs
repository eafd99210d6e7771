using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct zc
    {
        public WorldRenderer renderer;
    }
}
