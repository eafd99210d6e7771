using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct my
    {
        public Camera observer;
        public OffscreenSurface surface;
    }
}
