/*
 * Pairs a block type with integer x, y, z cell coordinates in one private value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct BiteScope
    {
        public BlockType before;
        public int x;
        public int y;
        public int z;
    }
}
