/*
 * Holds two corner vectors, min and max, as one private value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct BoxScope
    {
        public Vector3 min;
        public Vector3 max;
    }
}
