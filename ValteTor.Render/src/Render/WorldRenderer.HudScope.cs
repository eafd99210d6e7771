/*
 * Carries the HUD vertex list being filled and the aspect value used while drawing.
 */
namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct HudScope
    {
        public List<HudVertex> v;
        public float aspect;
    }
}
