/*
 * Wraps one dictionary, subtract, mapping each brick-part placement to an integer.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PlacementTally
    {
        public Dictionary<BrickPartPlacement, int> subtract;
    }
}
