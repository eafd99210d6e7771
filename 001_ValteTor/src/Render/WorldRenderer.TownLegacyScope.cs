using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct df
    {
        public PlanetaryLegacyTerrain legacy;
    }
}
