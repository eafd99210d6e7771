/*
 * Holds the rh and rw floats that pointer arrow drawing shares.
 */
namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct PointerArrowScope
    {
        public float rh, rw;
    }
}
