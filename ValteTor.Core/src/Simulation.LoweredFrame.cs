/*
 * Holds three vectors, low, right and forward, together in one private, automatically laid-out
 * value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct LoweredFrame
    {
        public Vector3 low;
        public Vector3 right;
        public Vector3 forward;
    }
}
