namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct dz
    {
        public float rh, rw;
    }
}
