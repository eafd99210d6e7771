/*
 * Holds a position plus right, up and forward vectors as one private value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PartFrame
    {
        public Vector3 position;
        public Vector3 right;
        public Vector3 up;
        public Vector3 forward;
    }
}
