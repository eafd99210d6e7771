/*
 * Gives the minimap RGB colour of a world column, but only for Parts-edition worlds that have a
 * terrain source. A catalog colour id is chosen from the space body, then replaced by water, a
 * custom Earth landscape colour or city paving, and its 24-bit colour is unpacked.
 */
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Factory colours used by wide and detail minimap rendering.</summary>
public static class BrickCityMapPalette
{
    /// <summary>Colours for wide Space maps; uses floor colour where the source has none.</summary>
    public static bool TryColour(World world, int x, int z, out (byte R, byte G, byte B) colour)
    {
        colour = default;
        // Otherwise returns false and leaves colour at default.
        if (world.Edition != WorldEdition.Parts
            || world.PartsTerrainSource is not { } source) return false;
        int id = world.SpaceBodyAt(x, z) switch
        {
            SpaceBody.Moon => 1,
            SpaceBody.Mars => 21,
            _ => 28
        };
        // Water wins over everything else. On Earth, layouts 2 to 7 test the plans each version
        // added, while 8 and later use only the compact plan.
        if (source.HasWater(x, z)) id = 23;
        else if (world.CustomLandscape && world.SpaceBodyAt(x, z) == SpaceBody.Earth)
            id = source.TopColour(x, z);
        else if (world.SpaceBodyAt(x, z) == SpaceBody.Earth && world.PartsLayoutVersion >= 2
            && (world.PartsLayoutVersion < 8
                ? (BrickCityPlan.ContainsWorld(x, z)
                    || BrickThemeDistricts.ContainsWorld(x, z)
                    || world.PartsLayoutVersion >= 4 && BrickSpectacleBuildingPlan.ContainsWorld(x, z)
                    || world.PartsLayoutVersion >= 5 && (BrickIconicSetPlan.ContainsWorld(x, z)
                        || BrickShowcaseCityPlan.ContainsWorld(x, z))
                    || world.PartsLayoutVersion >= 6 && BrickRecentSetPlan.ContainsWorld(x, z)
                    || world.PartsLayoutVersion >= 7 && BrickQualityCityPlan.ContainsWorld(x, z))
                : BrickCompactCityPlan.ContainsWorld(x, z)))
            id = BrickPartsTerrainSource.CityPavingColour(x, z, world.PartsLayoutVersion);
        int rgb = BrickPartCatalog.GetColour(id).Rgb24;
        // Unpacks 0xRRGGBB, so 0x336699 gives (0x33, 0x66, 0x99).
        colour = ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }
}
