namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct eb
    {
        public int px, pz, Step;
        public List<HudVertex> v;
        public float mmL, mmR, mmT, mmB;
        public float cellW, cellH;
    }
}
