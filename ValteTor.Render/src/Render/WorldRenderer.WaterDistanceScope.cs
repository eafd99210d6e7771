/*
 * Private WorldRenderer struct grouping a CityWaterMap, an int side and a float array.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct WaterDistanceScope
    {
        public CityWaterMap map;
        public int side;
        public float[] distances;
    }
}
