using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct db
    {
        public Vector3 minimum;
    }
}
