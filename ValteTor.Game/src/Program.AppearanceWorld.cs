/*
 * Bundles a host and a guest simulation, a chair position, a far position, and the reflected
 * methods that read and write snapshots, for use by appearance checks.
 */
using System.Numerics;
using System.Reflection;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct AppearanceWorld
    {
        public Simulation host;
        public Simulation guest;
        public Vector3 chair;
        public Vector3 far;
        public MethodInfo readSnapshot;
        public MethodInfo writeSnapshot;
    }
}
