using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct kn
    {
        public WorldRenderer renderer;
    }
}
