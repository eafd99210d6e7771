/*
 * Bundles px, pz and Step, the HUD vertex list, the mmL to mmB edges, and the cell width and
 * height.
 */
namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct MinimapScope
    {
        public int px, pz, Step;
        public List<HudVertex> v;
        public float mmL, mmR, mmT, mmB;
        public float cellW, cellH;
    }
}
