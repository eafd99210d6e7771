using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ls
    {
        public WorldRenderer renderer;
    }
}
