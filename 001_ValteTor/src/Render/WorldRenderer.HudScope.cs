namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct dx
    {
        public List<HudVertex> v;
        public float aspect;
    }
}
