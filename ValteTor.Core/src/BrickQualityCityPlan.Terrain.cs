/*
 * Gives ground height and paving colour per tile, relative to BrickCityPlan.Centre.
 * TryPavingColour tests zones in a fixed order, where the first match wins: west strip, fountain
 * row, gate, portal rows, then building margins.
 */
namespace ValteTor.Core;

public static partial class BrickQualityCityPlan
{
    // Beyond the town's edge the ground rises one step per three rows,
    // up to four steps.
    public static int GroundAt(int x, int z)
    {
        var localZ = z - BrickCityPlan.Centre;
        // At localZ -989 the ground is 40 + 6/3 = 42; from -995 onward it stays at 44.
        return localZ >= -983 ? 40 : 40 + Math.Min(4, (-983 - localZ) / 3);
    }

    public static bool TryPavingColour(
        int worldX, int worldZ, out int colour)
    {
        var localX = worldX - BrickCityPlan.Centre;
        var localZ = worldZ - BrickCityPlan.Centre;
        if (!ContainsWorld(worldX, worldZ))
        {
            // The out value is set even when false is returned.
            colour = 28;
            return false;
        }
        if (Math.Abs(localX + 164) <= 6 && localZ >= -980 && localZ <= -794)
        {
            // The double modulo keeps negative rows in 0..11: -980 % 12 is -8, which gives 4, so
            // that tile gets colour 1.
            colour = localX == -164 && (((localZ % 12) + 12) % 12) < 6 ?
                1 : 26;
            return true;
        }

        // Because this band is checked before the gate, the gate's bollards never appear in rows
        // -926 to -914.
        if (localZ is >= -926 and <= -914 && localX is >= -164 and <= 104)
        {
            if (Math.Abs(localX) < 20)
            {   // Dark-and-sand pattern in the fountain surround.
                // Masking works on negatives too: x 0, z -920 gives 0, so colour 1.
                colour = ((localX + localZ) & 3) == 0 ? 1 : 194;
                return true;
            }

            // Posts lie within two columns of x = ±100 on alternate rows; row -920 has six-tile
            // dashes.
            var post = Math.Abs(Math.Abs(localX) - 100) <= 2;
            colour = (post && ((localZ + 926) & 1) == 0) ||
                (localZ == -920 && ((localX % 12) + 12) % 12 < 6) ?
                    1 : 26;
            return true;
        }

        // Central gate crossing the north rows, edged with bollards.
        if (Math.Abs(localX) < 22 && localZ >= -949 && localZ <= -891)
        {
            var bollard = Math.Abs(localX) == 21 ||
                localZ is -948 or -892;
            colour = bollard ? 1 : 194;
            return true;
        }

        // Two eight-row bands either side of the fountain row, with their edge rows darkened.
        var inPortalRow = localZ >= -913 ?
            localZ <= -906 :
            localZ >= -934 && localZ <= -927;
        if (inPortalRow && localX >= -104 && localX <= 104)
        {
            colour = localZ is -934 or -927 or -913 or -906 ? 1 : 194;
            return true;
        }

        // Pave a narrow margin around every structure's ground rectangle.
        foreach (var building in All)
        {
            // Half-sizes truncate, so a building with Width 7 gets paving for |x| up to 5.
            var x = localX - building.X;
            var z = localZ - building.Z;
            if (Math.Abs(x) <= building.Width / 2 + 2 &&
                Math.Abs(z) <= building.Depth / 2 + 2)
            {
                colour = 194;
                return true;
            }
        }
        colour = 28;
        return true;
    }
}
