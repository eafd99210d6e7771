/*
 * Carries an ambient-life pose, a right vector and a float displacement together as one value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct FeetNudge
    {
        public AmbientLifePose pose;
        public Vector3 right;
        public float displacement;
    }
}
