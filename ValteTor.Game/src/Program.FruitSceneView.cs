/*
 * A single-field struct that holds only a WorldRenderer.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct FruitSceneView
    {
        public WorldRenderer renderer;
    }
}
