/*
 * Holds two private data shapes nested in the terrain source: a lantern whose position is computed
 * from its head placement, and a platform sized around an attraction site.
 */
namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    private sealed class CityLantern {
        public int Ordinal;
        public long Id;
        public bool Scenery;
        public BrickPartPlacement Head;
        /// <summary>
        /// Raises the head's model origin by half its body height on Y; a body height of 4 gives
        /// origin plus 2.
        /// </summary>
        public System.Numerics.Vector3 Position => Head.ModelOrigin + System.Numerics.Vector3.UnitY * (float)(Head.Definition.BodyHeightWorld * 0.5);
        public float Drop = -1f;
    }

    private readonly record struct SitePlatform(WorldAttractionSite Site, int RadiusX, int RadiusZ, int Front);
}
