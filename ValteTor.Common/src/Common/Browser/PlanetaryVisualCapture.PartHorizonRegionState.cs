using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// State of one part-horizon region build (see PartHorizonRegionSteps): the region's world
    /// origin, its offset from the planet centre, the drop at that origin and the drops already
    /// looked up.
    /// </summary>
    private sealed class PartHorizonRegionState
    {
        public SpaceBody body;
        public int wx, wz;
        public int bx, bz;
        public int baseDrop;
        public Dictionary<long, int> drops;
        /// <summary>
        /// Plates to lower a part so it follows the curvature below the region's anchor, five
        /// plates per block of extra drop; each block column's drop is looked up once.
        /// </summary>
        internal int PlateOffset(BrickPartPlacement part)
        {
            int x = bx + (part.StudX >> 1) - wx, z = bz + (part.StudZ >> 1) - wz;
            long key = ((long)x << 32) | (uint)z;
            if (!drops.TryGetValue(key, out int drop)) drops[key] = drop = PlanetaryLegacyTerrain.ColumnDrop(body, x, z);
            return -(drop - baseDrop) * 5;
        }
    }
}
