using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct dh
    {
        public Vector3 at;
    }
}
