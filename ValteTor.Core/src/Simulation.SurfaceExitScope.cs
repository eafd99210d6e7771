/*
 * Private struct holding integers bx and bz, vehicle Vector3 and yaw, and an optional FlyingHull.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct SurfaceExitScope
    {
        public int bx;
        public int bz;
        public Vector3 vehicle;
        public float vehicleYaw;
        public FlyingHull? avoidHull;
    }
}
