/*
 * A private struct grouping integer x and z with float feetY and limit.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct StandScope
    {
        public int x;
        public int z;
        public float feetY;
        public float limit;
    }
}
