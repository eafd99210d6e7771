/*
 * Groups a road stroke, a city scenery, a list of added props and an integer named left into one
 * value.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    [StructLayout(LayoutKind.Auto)]
    private struct PropStrokeScope
    {
        public CityRoadNetwork.Stroke stroke;
        public CityScenery scenery;
        public List<CityProp> added;
        public int left;
    }
}
