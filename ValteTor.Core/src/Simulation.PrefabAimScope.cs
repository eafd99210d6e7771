/*
 * Holds two integers, local and turn, together in one private value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PrefabAimScope
    {
        public int local;
        public int turn;
    }
}
