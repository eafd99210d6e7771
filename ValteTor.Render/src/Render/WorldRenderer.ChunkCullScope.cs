/*
 * Bundles the eye position and the far distance that the chunk culling steps share.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct ChunkCullScope
    {
        public Vector3 eye;
        public float far;
    }
}
