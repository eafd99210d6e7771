/*
 * Holds the observer camera, the offscreen surface and the output folder for one cake view.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct CakeView
    {
        public Camera observer;
        public OffscreenSurface surface;
        public string folder;
    }
}
