/*
 * Bundles the eye position with the planet root vector for land map drawing.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct LandMapScope
    {
        public Vector3 eye;
        public PlanetVector planetRoot;
    }
}
