/*
 * Holds a player, a camera, a feet position and a look flag together; the runtime may order its
 * fields as it likes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct AimScope
    {
        public Player player;
        public Camera camera;
        public Vector3 feet;
        public bool requireLook;
    }
}
