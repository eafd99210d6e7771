/*
 * Pairs a planetary surface chart with a boolean named charted in one private value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PlaneChartScope
    {
        public bool charted;
        public PlanetarySurfaceChart chart;
    }
}
