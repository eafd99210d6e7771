/*
 * Bundles what entity drawing shares: the eye, the simulation, the index of the player whose view
 * is drawn, and the far distance.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct EntityDrawScope
    {
        public Vector3 eye;
        public Simulation sim;
        public int playerIndex;
        public float far;
    }
}
