using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct zw
    {
        public string profileDirectory;
        public OffscreenSurface surface;
    }
}
