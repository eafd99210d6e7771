/*
 * Holds a single minimum corner vector, shared as one value between helpers.
 */
using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct AimCellScope
    {
        public Vector3 minimum;
    }
}
