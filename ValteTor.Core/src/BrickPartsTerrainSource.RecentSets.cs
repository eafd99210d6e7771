/*
 * Builds themed scenes by calling IconPart many times, each call given a part id, a colour number
 * and x, y, z coordinates, sometimes with one more integer. The small shape builders (palm,
 * spaceship, chandelier, castle tower, hip roof, cone) compute positions from loops and distance
 * or outline tests. The larger builders RecentMalfoy, RecentKrusty, RecentBaratie and RecentMuseum
 * lay down a base through IconStoreys, IconFloor or roof helpers, then add fixed-coordinate detail
 * through the shared helpers below (chair, drink, bookcase, sign, pole, green roof, fish head and
 * tail, museum roof and owl). Vertical positions mostly advance in steps of 0.6 per course. The
 * only outside state read here is _world.PartsLayoutVersion, which the palm uses to choose between
 * PlantTree and its own part stack.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Outside the PlantTree path, the trunk is `courses` parts stacked 0.6 apart. The crown sits
    /// at the trunk top. For example, with courses = 5 the trunk spans bottom to bottom + 2.4, the
    /// two crown layers sit at bottom + 3.0 and bottom + 3.4, and the last part at bottom + 3.6.
    /// </summary>
    private void RecentMagicPalm(WorldAttractionSite site, int x, int z, double bottom, int courses)
    {
        if (_world.PartsLayoutVersion >= 9)
        {
            // Layouts from version 9 on hand the palm to PlantTree. The seed comes from the site
            // origin offset by x*3 and z*5, so each palm spot on a site always gets the same seed.
            // The flag is 1 only once the trunk is at least 12 courses tall.
            PlantTree(site, x, bottom, z, new TreeSpec(TreeKind.Palm, Hash(site.X + x * 3, site.Z + z * 5), courses >= 12 ? 1 : 0, true, 0, -1));
            return;
        }
        for (var c = 0; c < courses; c++)
        {
            IconPart(site, "3941", Bark, x, bottom + c * 0.6, z); // trunk
        }
        // The four passes use the same position at (x - 1, z - 1). Only the final argument k, 0 to
        // 3, differs between them.
        for (var k = 0; k < 4; k++)
        {
            IconPart(site, "2417", 28, x - 1, bottom + courses * 0.6, z - 1, k);
            IconPart(site, "2423", 28, x - 1, bottom + courses * 0.6 + 0.4, z - 1, k);
        }
        IconPart(site, "4032a", 28, x, bottom + courses * 0.6 + 0.6, z);
    }

    /// <summary>
    /// Fills a 4×4 grid of offsets from -1 to 2, whose centre is (0.5, 0.5), then adds a few parts
    /// on top at fixed heights.
    /// </summary>
    private void RecentMagicSpaceship(WorldAttractionSite site, double x, double bottom, double z)
    {
        for (var dx = -1; dx < 3; dx++)
        {
            for (var dz = -1; dz < 3; dz++)
            {
                // Drops cells whose squared distance from the grid centre is at least 4. Corner
                // (-1, -1) gives 2.25 + 2.25 = 4.5 and is skipped, while (-1, 0) gives 2.5 and is
                // kept. So only the four corners fall away and 12 parts remain.
                if ((dx - 0.5) * (dx - 0.5) + (dz - 0.5) * (dz - 0.5) >= 4)
                {
                    continue;
                }
                IconPart(site, "3022", 1, x + dx, bottom, z + dz);
            }
        }
        foreach (var dx in new[] { -1, 2 })
        {
            IconPart(site, "3003", 21, x + dx, bottom + 0.2, z);
        }
        IconPart(site, "3003", 23, x, bottom + 0.2, z);
        IconPart(site, "4032a", 1, x, bottom + 0.8, z); // finial post
        IconPart(site, "6141", 21, x + 0.25, bottom + 1, z + 0.25);
    }

    /// <summary>
    /// Places one offset part 0.2 below bottom, a centre part, and four parts at the diagonal
    /// offsets ±0.75 in x and z.
    /// </summary>
    private void RecentMagicChandelier(WorldAttractionSite site, double x, double bottom, double z)
    {
        IconPart(site, "3031", 1, x - 0.75, bottom - 0.2, z - 0.75);
        IconPart(site, "3062b", 1, x, bottom, z);
        foreach (var dx in new[] { -0.75, 0.75 })
        {
            foreach (var dz in new[] { -0.75, 0.75 })
            {
                IconPart(site, "3005", 24, x + dx, bottom, z + dz);
            }
        }
    }

    /// <summary>
    /// Course count comes from the span between the fixed base height 1.2 and top. For example, top
    /// = 7.2 gives round(6.0 / 0.6) = 10 courses at y = 1.2 to 6.6.
    /// </summary>
    private void RecentMagicCastleTower(WorldAttractionSite site, int x, int z, double top, int radius)
    {
        var courses = (int)Math.Round((top - 1.2) / 0.6);
        for (var c = 0; c < courses; c++)
        {
            for (var x0 = -radius; x0 <= radius; x0++)
            {
                for (var z0 = -radius; z0 <= radius; z0++)
                {
                    var diamond = Math.Abs(x0) + Math.Abs(z0);
                    // A wall cell lies on the square ring where max(|x0|, |z0|) = radius. The four
                    // exact corners have |x0| + |z0| = 2r and fail the test. With radius 2, the
                    // ring's 16 cells lose 4 corners, leaving 12.
                    var wall = (Math.Max(Math.Abs(x0), Math.Abs(z0)) == radius && diamond <= radius * 2 - 1) || diamond == radius * 2 - 1;
                    // In courses where c % 6 is 2 or 3, the cell (0, +radius) is skipped. This
                    // leaves a two-course opening on that side that repeats every six courses.
                    var merlon = c % 6 is 2 or 3 && Math.Abs(x0) == 0 && z0 == radius;
                    if (!wall || merlon)
                    {
                        continue;
                    }
                    IconPart(site, "3003", 5, x + x0, 1.2 + c * 0.6, z + z0);
                }
            }
        }
        for (var x0 = -radius; x0 <= radius; x0++)
        {
            for (var z0 = -radius; z0 <= radius; z0++)
            {
                // The cap at height top covers every cell of the square except the four corners,
                // matching the wall outline.
                if (Math.Abs(x0) + Math.Abs(z0) <= radius * 2 - 1)
                {
                    IconPart(site, "3022", 23, x + x0, top, z + z0);
                }
            }
        }
        // The cone is centred half a unit off the tower origin and starts 0.2 above the cap. It is
        // given radius + 1 as its radius and radius + 3 as its tier count.
        RecentMagicCone(site, x + 0.5, z + 0.5, radius + 1, top + 0.2, 23, radius + 3);
        foreach (var dx in new[] { -radius, radius })
        {
            for (var c = 0; c < courses; c++)
            {
                IconPart(site, "3062b", 1, x + dx, 1.2 + c * 0.6, z + 0.25); // window
            }
        }
    }

    /// <summary>
    /// Each tier is a rectangular ring inset by `tier` cells on every side and raised 0.6.
    /// IconFloor then gets the rectangle inset by `tiers` at the height of the next tier. When
    /// width or depth is at most twice the tier number, that tier's loops place nothing.
    /// </summary>
    private void RecentMagicHipRoof(WorldAttractionSite site, int x0, int z0, int width, int depth, double bottom, int colour, int tiers)
    {
        for (var tier = 0; tier < tiers; tier++)
        {
            for (var x = x0 + tier; x < x0 + width - tier; x++)
            {
                for (var z = z0 + tier; z < z0 + depth - tier; z++)
                {
                    // Interior cells are skipped, so a tier places only its outline. For example,
                    // with width 6 and depth 4, tier 0 places the 16 cells of the 6×4 border, and
                    // tier 1 places all 8 cells of its 4×2 rectangle.
                    if (x != x0 + tier && x != x0 + width - tier - 1 && z != z0 + tier && z != z0 + depth - tier - 1)
                    {
                        continue;
                    }
                    IconPart(site, "3003", colour, x, bottom + tier * 0.6, z);
                }
            }
        }
        IconFloor(site, x0 + tiers, z0 + tiers, x0 + width - tiers, z0 + depth - tiers, bottom + tiers * 0.6, colour);
    }

    /// <summary>
    /// Each tier is an annulus whose outer radius shrinks linearly from `radius` at t = 0 to
    /// radius/tiers at the last tier. Cells are tested at their centre (dx + 0.5, dz + 0.5).
    /// </summary>
    private void RecentMagicCone(WorldAttractionSite site, double x, double z, double radius, double bottom, int colour, int tiers)
    {
        for (var t = 0; t < tiers; t++)
        {
            var outer = radius * (tiers - t) / tiers;
            // Limiting the ring width to 1.35 hollows the larger tiers. Clamping at 0 makes small
            // tiers solid discs.
            var inner = Math.Max(0, outer - 1.35);
            // A tier too small for the ring test becomes one part centred on (x, z). For example,
            // with radius 3 and 5 tiers the outer radii are 3, 2.4, 1.8, 1.2 and 0.6, so only the
            // last tier takes this branch.
            if (outer < 0.8)
            {
                IconPart(site, "3003", colour, x - 0.5, bottom + t * 0.6, z - 0.5);
                continue;
            }
            var limit = (int)Math.Ceiling(outer);
            for (var dx = -limit; dx < limit; dx++)
            {
                for (var dz = -limit; dz < limit; dz++)
                {
                    var centre = (dx + 0.5) * (dx + 0.5) + (dz + 0.5) * (dz + 0.5);
                    if (centre <= outer * outer && centre >= inner * inner)
                    {
                        IconPart(site, "3003", colour, x + dx, bottom + t * 0.6, z + dz);
                    }
                }
            }
        }
        // The closing part sits one course above the last tier, at bottom + tiers × 0.6.
        IconPart(site, "3022", colour, x - 0.5, bottom + tiers * 0.6, z - 0.5);
    }

    /// <summary>
    /// Starts from the main room and roof, adds two side pavilions, then places facade, forecourt
    /// and interior detail at fixed coordinates.
    /// </summary>
    private void RecentMalfoy(WorldAttractionSite site, BrickIconicSet set)
    {
        IconStoreys(site, set.MainRoom, 194, 194, false);
        IconRoof(site, -11, -11, 22, 18, 7.6, 26);
        foreach (var x in new[] { -17, 11 })
        {
            // Each pavilion gets a floor at 1.2, walls, a second floor at 4.4 and its own roof.
            // The two pavilions differ only in their x origin.
            var room = new BrickIconicRoom(x, -9, 6, 12, 1);
            IconRoomFloor(site, room, 1.2, false, 194); // pavilion floor
            IconRoomWalls(site, room, 1.2, 194, true, false);
            IconRoomFloor(site, room, 4.4, false, 194); // upper floor
            IconRoof(site, x - 1, -10, 8, 14, 4.4, 26);
        }
        foreach (var x in new[] { -10, 9 }) // chess bench
        {
            for (var s = 0; s < 10; s++)
            {
                // Parity of s alternates colours 1 and 194 up each of the ten courses.
                IconPart(site, "3003", s % 2 == 0 ? 1 : 194, x, 1.2 + s * 0.6, 6);
            }
        }
        foreach (var x in new[] { -7, -4, 3, 6 })
        {
            for (var s = 0; s < 10; s++)
            {
                IconPart(site, "3005", 1, x, 1.2 + s * 0.6, 6);
            }
        }
        // The loop variable z is passed as the x coordinate. The two strips therefore run along x
        // from -10 to 9 at z = 6, at heights 4.2 and 7.4.
        for (var z = -10; z < 10; z++)
        {
            IconPart(site, "3022", 1, z, 4.2, 6);
            IconPart(site, "3022", 1, z, 7.4, 6);
        }
        foreach (var x in new[] { -5, 4 })
        {
            // Eleven courses from 7.6 end at 13.6, so the part at 14.2 (7.6 + 11 × 0.6) sits
            // directly on the pole.
            for (var s = 0; s < 11; s++)
            {
                IconPart(site, "3003", 194, x, 7.6 + s * 0.6, -8); // banner pole
            }
            IconPart(site, "3022", 26, x, 14.2, -8);
            IconPart(site, "3062b", 26, x + 0.25, 14.4, -7.75);
        }
        for (var j = 0; j < 4; j++)
        {
            // Row j spans x = -3 + j to 2 - j, giving rows of 6, 4 and 2 parts. At j = 3 the range
            // is empty and nothing is placed.
            for (var x = -3 + j; x < 3 - j; x++)
            {
                IconPart(site, "3003", 194, x, 7.6 + j * 0.6, 6);
            }
        }
        IconPart(site, "3659", 1, -1, 8.8, 6.5);
        foreach (var x in new[] { -3, 2 })
        {
            for (var s = 0; s < 5; s++)
            {
                IconPart(site, "3062b", 1, x, 1.2 + s * 0.6, 7);
            }
        }
        for (var x = -3; x < 3; x += 2)
        {
            IconPart(site, "3010", 1, x, 4.2, 7);
        }
        for (var x = -4; x < 4; x += 2)
        {
            IconPart(site, "3037", 26, x, 4.8, 7, 2);
        }
        IconFloor(site, -18, 8, 18, 19, 1.2, 194);
        foreach (var x in new[] { -5, 4 })
        {
            // Five courses from 1.2 reach 4.2, the height of the part placed next.
            for (var s = 0; s < 5; s++)
            {
                IconPart(site, "3003", 194, x, 1.2 + s * 0.6, 18);
            }
            IconPart(site, "4032a", 194, x, 4.2, 18);
            IconPart(site, "3062b", 26, x + 0.25, 4.4, 18.25);
        }
        foreach (var roof in new[] { -18, 6 })
        {
            for (var x = roof; x < roof + 12; x += 2)
            {
                IconPart(site, "3005", 26, x, 1.2, 18);
                IconPart(site, "3005", 26, x, 1.8, 18);
                IconPart(site, "3005", 26, x, 2.4, 18);
            }
        }
        foreach (var roof in new[] { -18, 6 })
        {
            // With a step of 4, these parts land on every other fence column of the stacks above.
            // They sit at 3.0, directly over the three courses at 1.2, 1.8 and 2.4.
            for (var x = roof; x < roof + 12; x += 4)
            {
                IconPart(site, "3008", 26, x, 3, 18); // roof edge
            }
        }
        foreach (var x in new[] { -14, 13 })
        {
            for (var z = 9; z <= 15; z += 3)
            {
                IconPart(site, "3003", 28, x, 1.2, z);
                // The last argument is z % 2, which is 1, 0 and 1 for z = 9, 12 and 15.
                IconPart(site, "2423", 28, x - 0.5, 1.8, z - 0.5, z % 2);
            }
        }
        foreach (var x in new[] { -17, 16 })
        {
            IconTree(site, x, 11, 1.2, 9);
        }
        for (var z = -7; z <= -3; z += 2)
        {
            IconTable(site, 1.5, 1.2, z, 192);
            RecentFChair(site, 4.5, 1.2, z, 26);
        }
        // Here too, z feeds the x argument, so the counter runs along x = -8, -6, -4 at z = -8.
        for (var z = -8; z <= -4; z += 2)
        {
            IconPart(site, "3003", 192, z, 1.2, -8);
            IconPart(site, "3020", 26, z, 1.8, -8);
        }
        for (var h = 0; h < 2; h++)
        {
            IconPart(site, "3062b", 26, 2.25, 3.2 + h * 0.6, -4.75);
        }
        for (var x = -1; x <= 1; x++)
        {
            IconPart(site, "3004", 26, 1.5 + x, 3.2, -4.5);
            IconPart(site, "6141", 1, 1.75 + x, 3.8, -4.25);
        }
        IconBed(site, 2, 4.4, -7);
        RecentFBookcase(site, 6, 4.4, -8, 194);
        IconTable(site, 2, 4.4, -1, 5); // student table
        for (var z = -7; z <= -4; z++)
        {
            for (var h = 0; h < 3; h++)
            {
                IconPart(site, "3062b", 26, 7.5, 1.2 + h * 0.6, z);
            }
        }
        IconPart(site, "3659", 1, 5, 2.4, -3);
        IconPart(site, "3070b", 21, 5.5, 1.4, -2.75);
    }

    /// <summary>
    /// Builds the main room and roof, then the facade strips, windows, sign, a canopy and pole on
    /// the side floor, and interior furniture on two levels.
    /// </summary>
    private void RecentKrusty(WorldAttractionSite site, BrickIconicSet set)
    {
        IconStoreys(site, set.MainRoom, 24, 5, false);
        IconRoof(site, -9, -8, 18, 16, 7.6, 21);
        for (var x = -8; x < 8; x++)
        {
            // The second strip lies 0.2 above the first along the same x range.
            IconPart(site, "3022", 23, x, 3.8, 7);
            IconPart(site, "3022", 1, x, 4, 7);
            IconPart(site, "3022", 24, x, 7.4, 7);
        }
        foreach (var x in new[] { -7, -4, 3, 6 })
        {
            for (var s = 0; s < 4; s++)
            {
                IconPart(site, "3005", 1, x, 1.2 + s * 0.6, 7); // front windows
            }
        }
        foreach (var x in new[] { -4, 4 })
        {
            for (var s = 0; s < 3; s++)
            {
                IconPart(site, "3005", 26, x, 7.6 + s * 0.6, 7.5); // top-board window
            }
        }
        // RecentFSign takes the depth before the height, so 7.5 is z and 9.4 is y.
        RecentFSign(site, "KRUSTY", 0, 7.5, 9.4);
        IconFloor(site, 10, -12, 18, 19, 1.2, 194);
        for (var x = -3; x < 5; x++)
        {
            // The loop variables are swapped in the call: z supplies the x coordinate (9, 11, 13)
            // and x supplies z (-3 to 4). Colour follows the parity of the z coordinate. Odd
            // negatives give a remainder of -1 in C#, which counts as odd here too.
            for (var z = 9; z < 15; z += 2)
            {
                IconPart(site, "3020", x % 2 == 0 ? 21 : 24, z, 4.2, x);
            }
        }
        foreach (var x in new[] { -3, 4 })
        {
            for (var s = 0; s < 5; s++)
            {
                // Five courses from 1.2 reach 4.2, the height of the canopy plates above.
                IconPart(site, "3005", 1, 14, 1.2 + s * 0.6, x);
            }
        }
        IconPart(site, "3004", 1, 8.5, 1.8, 3);
        RecentFKrustyPole(site, 13, 11);
        for (var x = 1; x < 6; x++)
        {
            IconPart(site, "3003", 23, x, 1.2, 1);
            IconPart(site, "3022", 1, x, 1.8, 1);
        }
        IconPart(site, "3003", 194, 4, 2, 1);
        IconPart(site, "3070b", 26, 4.25, 2.6, 1.5);
        foreach (var x in new[] { 2, 4 })
        {
            IconPart(site, "3003", 194, x, 1.2, -1);
            IconPart(site, "3068b", 26, x, 1.8, -1);
            IconPart(site, "3070b", 24, x + 0.25, 2, -0.75);
        }
        RecentFDrink(site, 6, 1.2, -1);
        IconTable(site, 1, 1.2, -5, 5);
        RecentFChair(site, 4, 1.2, -5, 21);
        IconTable(site, 1, 4.4, 0, 5);
        RecentFChair(site, 4, 4.4, 0, 21);
        for (var x = 1; x < 5; x++)
        {
            for (var z = -6; z < -3; z++)
            {
                // Of the 12 cells in this 4×3 grid, the 10 border cells get a plain part. Only (2,
                // -5) and (3, -5) get the two-part inner fill.
                if (x is 1 or 4 || z is -6 or -4)
                {
                    IconPart(site, "3003", 23, x, 4.4, z);
                    continue;
                }
                IconPart(site, "6141", 21, x + 0.25, 4.4, z + 0.25);
                IconPart(site, "3024", 24, x + 0.5, 4.4, z + 0.5);
            }
        }
        for (var z = -6; z < -2; z++)
        {
            for (var s = 0; s < 3; s++)
            {
                IconPart(site, "3003", 1, -3, 4.4 + s * 0.6, z);
            }
        }
        IconPart(site, "4032a", 1, -5, 4.4, -5);
        IconPart(site, "3062b", 1, -4.75, 4.6, -4.75);
        IconPart(site, "3003", 1, -5, 4.4, -6);
        IconPart(site, "3068b", 1, -5, 5, -6);
        RecentFDrink(site, -6, 4.4, -3);
        IconFloor(site, -10, 9, 9, 18, 1.2, 194);
        IconTable(site, -7, 1.2, 11, 5);
        RecentFChair(site, -4, 1.2, 11, 21);
        foreach (var x in new[] { -11, 6 })
        {
            IconPart(site, "3031", 192, x, 1.2, 17);
            IconPart(site, "2423", 28, x + 0.5, 1.4, 17.5);
        }
    }

    /// <summary>
    /// Lays the hull first, then rails, the main room, roof, facade, sign, fish head and tail, mast
    /// and interior.
    /// </summary>
    private void RecentBaratie(WorldAttractionSite site, BrickIconicSet set)
    {
        IconFloor(site, -20, -18, 20, 28, 1.2, 23); // hull
        for (var z = -18; z < 19; z++)
        {
            // Half-width of the deck depends on |z|: 4 where it is at least 16, 7 where it is at
            // least 12, and 11 otherwise. For example, z = 14 gives 15 plates across. z is passed
            // as the x argument, so the hull narrows toward both x ends.
            var beam = Math.Abs(z) >= 16 ? 4 : Math.Abs(z) >= 12 ? 7 : 11;
            for (var x = -beam; x <= beam; x++)
            {
                IconPart(site, "3022", 192, z, 1, x);
            }
            foreach (var x in new[] { -beam, beam })
            {
                // On the positive side, rail cells with |z| < 2 (positions -1, 0 and 1) are left
                // out, which opens a three-cell gap in that rail.
                if (x > 0 && Math.Abs(z) < 2)
                {
                    continue;
                }
                IconPart(site, "3003", 1, z, 1.2, x);
                IconPart(site, "3003", 21, z, 1.8, x);
                IconPart(site, "3022", 1, z, 2.4, x);
            }
        }
        IconFloor(site, -2, 11, 3, 27, 1.2, 192);
        IconStoreys(site, set.MainRoom, 1, 1, false);
        RecentFGreenRoof(site, -11, -11, 22, 18, 7.6);
        foreach (var x in new[] { -9, -6, -3, 2, 5, 8 })
        {
            for (var s = 0; s < 10; s++)
            {
                IconPart(site, "3005", 21, x, 1.2 + s * 0.6, 6);
            }
        }
        foreach (var x in new[] { -9, -5, -2, 2, 5, 8 })
        {
            for (var s = 0; s < 4; s++)
            {
                IconPart(site, "3062b", 1, x, 1.2 + s * 0.6, 8); // window dividers
            }
        }
        for (var x = -9; x < 9; x += 2)
        {
            IconPart(site, "3659", 1, x, 3.6, 8);
        }
        RecentFSign(site, "BARATIE", 0, 8.5, 4.2);
        RecentFFishHead(site);
        RecentFFishTail(site);
        // Twenty-three parts from 1.2 put the last one at 1.2 + 22 × 0.6 = 14.4.
        for (var s = 0; s < 23; s++)
        {
            IconPart(site, "3941", 192, -13.5, 1.2 + s * 0.6, -5);
        }
        IconPart(site, "3008", 1, -17, 11.4, -5);
        IconPart(site, "3008", 1, -13, 11.4, -5);
        for (var h = 0; h < 3; h++)
        {
            // Three layers at 12.0, 12.2 and 12.4 use z as the x coordinate, at -13 and -11. The
            // middle layer takes colour 26.
            for (var z = -13; z < -9; z += 2)
            {
                IconPart(site, "3020", h == 1 ? 26 : 1, z, 12 + h * 0.2, -5);
            }
        }
        for (var z = -8; z <= -4; z += 2) // bar counter
        {
            IconPart(site, "3003", 194, z, 1.2, -8);
            IconPart(site, "3020", 26, z, 1.8, -8);
            IconPart(site, "4032a", 194, z, 2, -8);
        }
        IconTable(site, 1.5, 1.2, -6, 192);
        RecentFChair(site, 4.5, 1.2, -6, 21);
        IconTable(site, 1.5, 1.2, -2, 192);
        RecentFChair(site, 4.5, 1.2, -2, 21);
        RecentFDrink(site, 6, 1.2, -6);
        IconBed(site, 2, 4.4, -7); // crew bunk
        RecentFBookcase(site, 6, 4.4, -8, Bark);
        IconTable(site, 2, 4.4, -1, 5);
        IconPart(site, "3003", 192, 7, 4.4, -3);
        IconPart(site, "3022", 24, 7, 5, -3);
        IconPart(site, "3070b", 24, 7.25, 5.2, -2.75);
        foreach (var z in new[] { 14, 18, 22 })
        {
            foreach (var x in new[] { -3, 3 })
            {
                IconPart(site, "3062b", 192, x, 1.2, z);
                IconPart(site, "3024", 1, x, 1.8, z);
            }
        }
    }

    /// <summary>
    /// Places a seat part, a plate 0.6 above it and a back part 0.8 above, shifted 0.5 in z. Only
    /// colour 192 is swapped to 26 for the back; every other colour is used as given.
    /// </summary>
    private void RecentFChair(WorldAttractionSite site, double x, double y, double z, int colour)
    {
        IconPart(site, "3003", colour, x, y, z);
        IconPart(site, "3022", colour, x, y + 0.6, z);
        IconPart(site, "3004", colour == 192 ? 26 : colour, x, y + 0.8, z + 0.5);
    }

    /// <summary>
    /// Places a base part and stacks three more offset parts above it at fixed colours. The only
    /// inputs are the position.
    /// </summary>
    private void RecentFDrink(WorldAttractionSite site, double x, double y, double z)
    {
        IconPart(site, "3003", 194, x, y, z);
        IconPart(site, "3062b", 26, x + 0.25, y + 0.6, z + 0.25);
        IconPart(site, "6141", 1, x + 0.25, y + 1.2, z + 0.25);
        IconPart(site, "3070b", 21, x + 0.5, y + 0.6, z + 0.5);
    }

    /// <summary>
    /// Builds four levels. Each level has uprights at x and x + 3 and, one course higher, parts at
    /// x, x + 1 and x + 2. The two middle columns alternate colour by level parity.
    /// </summary>
    private void RecentFBookcase(WorldAttractionSite site, int x, double y, int z, int colour)
    {
        for (var h = 0; h < 4; h++)
        {
            IconPart(site, "3003", colour, x, y + h * 0.6, z);
            IconPart(site, "3003", colour, x + 3, y + h * 0.6, z);
            IconPart(site, "3020", 1, x, y + 0.6 + h * 0.6, z);
            IconPart(site, "3005", h % 2 == 0 ? 21 : 26, x + 1, y + 0.6 + h * 0.6, z);
            IconPart(site, "3005", h % 2 == 0 ? 24 : 1, x + 2, y + 0.6 + h * 0.6, z);
        }
    }

    private void RecentFSign(WorldAttractionSite site, string text, double centreX, double z, double y)
    {
        // Letters are 1.5 apart with a 0.5 gap removed at the end, and the sign is centred on
        // centreX. For "KRUSTY", width = 8.5 and left = -4.25.
        var width = text.Length * 1.5 - 0.5;
        var left = centreX - width * 0.5;
        // The backing runs from left - 0.5 while below left + width + 0.5. For "KRUSTY" that gives
        // the ten columns -4.75, -3.75, …, 4.25, two rows high.
        for (var x = left - 0.5; x < left + width + 0.5; x++)
        {
            for (var h = 0; h < 2; h++)
            {
                IconPart(site, "3004", 26, x, y + h * 0.6, z);
            }
        }
        for (var c = 0; c < text.Length; c++)
        {
            // Y uses its own five-row pattern, and other characters are looked up in SetLetters. A
            // character with no entry yields an empty glyph and places no studs but still takes
            // its 1.5 slot. Each row string must be at least three characters long.
            var glyph = text[c] == 'Y' ? new[] { "101", "101", "010", "010", "010" } : SetLetters.TryGetValue(text[c], out var rows) ? rows : Array.Empty<string>();
            for (var r = 0; r < glyph.Length; r++)
            {
                for (var k = 0; k < 3; k++)
                {
                    if (glyph[r][k] != '1')
                    {
                        continue;
                    }
                    // Row 0 is placed highest, at y + 1, and each later row is 0.2 lower. Columns
                    // are 0.5 apart and set 0.5 in front of the backing.
                    IconPart(site, "3070b", 24, left + c * 1.5 + k * 0.5, y + 1 - r * 0.2, z + 0.5);
                }
            }
        }
    }

    private void RecentFKrustyPole(WorldAttractionSite site, double x, double z)
    {
        IconPart(site, "4032a", 194, x, 1.2, z);
        // Twelve parts from 1.4 put the top one at 1.4 + 11 × 0.6 = 8.0, just under the block rows
        // that start at 8.4.
        for (var h = 0; h < 12; h++)
        {
            IconPart(site, "3062b", 26, x + 0.25, 1.4 + h * 0.6, z + 0.25);
        }
        for (var h = 0; h < 3; h++)
        {
            for (var dx = -2; dx < 2; dx++)
            {
                IconPart(site, "3003", 1, x + dx, 8.4 + h * 0.6, z);
            }
        }
        foreach (var side in new[] { -3, 2 })
        {
            for (var s = 0; s < 2; s++)
            {
                IconPart(site, "3003", 322, x + side, 9 + s * 0.6, z);
            }
        }
        foreach (var hip in new[] { -2, 0 })
        {
            IconPart(site, "3003", 322, x + hip, 10.2, z);
        }
        foreach (var dx in new[] { -1.5, 0.5 })
        {
            IconPart(site, "3005", 26, x + dx, 9.6, z + 1);
        }
        IconPart(site, "3005", 21, x - 0.5, 9, z + 1);
        IconPart(site, "3004", 26, x - 1, 8.4, z + 1);
        IconPart(site, "3020", 24, x - 2, 8.2, z);
    }

    /// <summary>
    /// Builds two facing slopes that climb 0.4 per course and close in by one cell per course, with
    /// a part every 0.5 in x. A ridge row finishes the top. courses = (depth + 1) / 2 uses integer
    /// division.
    /// </summary>
    private void RecentFGreenRoof(WorldAttractionSite site, int x0, int z0, int width, int depth, double bottom)
    {
        var courses = (depth + 1) / 2;
        for (var course = 0; course < courses; course++)
        {
            for (double x = x0; x < x0 + width; x += 0.5)
            {
                IconPart(site, "11477", 28, x, bottom + course * 0.4, z0 + course);
                var z = z0 + depth - 1 - course;
                // Stops the back slope from repeating the front one when they meet. With depth 5
                // (three courses), course 2 has front and back both at z0 + 2, so only the front
                // is placed. With depth 18, both slopes are placed in all nine courses.
                if (z > z0 + course)
                {
                    IconPart(site, "11477", 28, x, bottom + course * 0.4, z, 2);
                }
            }
        }
        for (var x = x0; x < x0 + width; x++)
        {
            // The ridge sits on the front slope's last row. For Baratie's call (z0 = -11, depth
            // 18), that is z = -3 at 7.6 + 9 × 0.4 = 11.2.
            IconPart(site, "3022", 1, x, bottom + courses * 0.4, z0 + courses - 1);
        }
    }

    /// <summary>
    /// Builds a hollow shell from x = 13 to 18, eight layers high from 1.2, then cuts openings and
    /// adds fins and detail.
    /// </summary>
    private void RecentFFishHead(WorldAttractionSite site)
    {
        for (var x = 13; x < 19; x++)
        {
            var half = x is 13 or 18 ? 3 : 4;
            for (var z = -half; z <= half; z++)
            {
                for (var y = 0; y < 8; y++)
                {
                    // Side and top or bottom cells form the shell. The two end slices (x = 13 and
                    // 18) are filled completely, and their half-width is narrowed to 3.
                    var edge = Math.Abs(z) == half || y is 0 or 7;
                    if (x is 13 or 18)
                    {
                        edge = true;
                    }
                    // This hole only affects the x = 18 face. At x = 17, no shell cell has |z| ≤ 2
                    // with y from 1 to 4.
                    var eye = x >= 17 && Math.Abs(z) <= 2 && y >= 1 && y <= 4;
                    var pupil = x == 15 && y == 5 && Math.Abs(z) == 4;
                    if (!edge || eye || pupil)
                    {
                        continue;
                    }
                    IconPart(site, "3003", 1, x, 1.2 + y * 0.6, z);
                }
            }
            foreach (var z in new[] { -3, 2 })
            {
                // The shell's top layer is at 1.2 + 7 × 0.6 = 5.4, so height 6 sits right on it.
                // The last argument is 0 on the negative side and 2 on the positive side.
                IconPart(site, "50950", 1, x, 6, z, z < 0 ? 0 : 2); // dorsal fin
            }
        }
        foreach (var z in new[] { -4, 4 }) // pectoral fin
        {
            IconPart(site, "3003", 26, 15, 4.2, z);
            IconPart(site, "3005", 1, 15.25, 4.2, z + (z < 0 ? -0.5 : 1));
        }
        for (double x = 17.5; x < 20; x += 0.5)
        {
            foreach (var z in new[] { -3, 3 })
            {
                IconPart(site, "3062b", 1, x, 2.4, z);
            }
        }
        IconPart(site, "3004", 21, 17, 1.8, -0.5); // mouth
        IconPart(site, "3020", 1, 17, 3, -2);
    }

    private void RecentFFishTail(WorldAttractionSite site)
    {
        for (var y = 0; y < 8; y++)
        {
            // Half-width grows from 4 at y = 0 to 7 at y = 3, then falls as 11 - y back to 4 at y
            // = 7.
            var half = y < 4 ? 4 + y : 11 - y;
            for (var z = -half; z <= half; z++)
            {
                // Leaves out the middle three cells of each layer. The stub at x = -18, z = 0
                // below fills part of that gap for the lower four layers.
                if (Math.Abs(z) <= 1)
                {
                    continue;
                }
                IconPart(site, "3003", y is 0 or 7 ? 1 : 28, -19, 1.2 + y * 0.6, z);
            }
        }
        for (var y = 0; y < 4; y++)
        {
            IconPart(site, "3003", 1, -18, 1.2 + y * 0.6, 0);
        }
    }

    private void RecentMuseum(WorldAttractionSite site, BrickIconicSet set)
    {
        IconStoreys(site, set.MainRoom, 5, 5, false);
        RecentMuseumRoof(site);
        // Each column has a base at 1.2, ten round parts from 1.4 to 6.8, and a cap at 7.4 (1.4 +
        // 10 × 0.6). The cap sits just under the strip at 7.6.
        foreach (var x in new[] { -6.5, -3.5, 3.0, 6.0 })
        {
            IconPart(site, "4032a", 1, x - 0.25, 1.2, 7.25);
            for (var h = 0; h < 10; h++)
            {
                IconPart(site, "3062b", 1, x, 1.4 + h * 0.6, 7.5);
            }
            IconPart(site, "4032a", 1, x - 0.25, 7.4, 7.25);
        }
        for (var x = -8; x < 8; x++)
        {
            IconPart(site, "3022", 1, x, 7.6, 7.5);
            IconPart(site, "3022", 28, x, 7.8, 8.5);
        }
        foreach (var x in new[] { -6, 5 })
        {
            for (var h = 0; h < 3; h++)
            {
                IconPart(site, "3004", 21, x, 4.4 + h * 0.6, 6);
            }
            IconPart(site, "3040b", 21, x, 3.8, 6, 2);
            IconPart(site, "3004", 24, x, 6.2, 6);
        }
        RecentMuseumOwl(site);
        RecentMuseumFossil(site);
        IconFloor(site, 2, -7, 6, -4, 4.6, 23); // petrified-log display
        foreach (var x in new[] { 2.0, 5.5 })
        {
            foreach (var z in new[] { -7.0, -4.5 })
            {
                for (var h = 0; h < 3; h++)
                {
                    IconPart(site, "3062b", 1, x, 4.6 + h * 0.6, z);
                }
            }
        }
        for (var x = 2; x < 6; x++)
        {
            foreach (var z in new[] { -7, -4 })
            {
                IconPart(site, "3004", 1, x, 6.4, z);
            }
        }
        for (var i = 0; i < 3; i++)
        {
            IconPart(site, "3005", 24, 2.5 + i, 5.2, -5.75);
            IconPart(site, "3070b", 26, 2.5 + i, 5.8, -5.75);
            IconPart(site, "3024", 24, 2.5 + i, 5.4, -6.25);
        }
        foreach (var x in new[] { -6, -4 })
        {
            IconPart(site, "3031", 5, x, 4.4, -7);
            for (var h = 0; h < 3; h++)
            {
                IconPart(site, "3004", 1, x, 4.6 + h * 0.6, -7);
            }
            IconPart(site, "3005", 26, x + 0.75, 5, -6.25);
            IconPart(site, "3022", 21, x + 0.25, 5.2, -6.5);
            IconPart(site, "3022", 24, x + 0.75, 5.4, -6);
        }
        for (var x = -15; x < -10; x++)
        {
            for (var z = 10; z < 15; z++)
            {
                var dx = x + 12.5;
                var dz = z - 12.5;
                // Cells are kept within squared distance 7, and those within 3 take colour 23. For
                // example, (-12, 12) gives 0.5 and takes colour 23, (-15, 12) gives 6.5 and takes
                // colour 1, and (-15, 10) gives 12.5 and is skipped.
                if (dx * dx + dz * dz <= 7)
                {
                    IconPart(site, "3022", dx * dx + dz * dz <= 3 ? 23 : 1, x, 1.2, z);
                }
            }
        }
        for (var h = 0; h < 3; h++)
        {
            IconPart(site, "3062b", 1, -12.25, 1.4 + h * 0.6, 12.25);
        }
        IconPart(site, "4032a", 1, -12.5, 3.2, 12);
        IconPart(site, "6141", 1, -12.25, 3.4, 12.25);
        IconFloor(site, 10, 10, 15, 14, 1.4, 5);
        for (var s = 0; s < 5; s++)
        {
            // Each step moves 0.5 in x and 0.25 in z. s & 1 alternates the last argument between 0
            // and 1.
            IconPart(site, "3023", 1, 10.5 + s * 0.5, 1.4, 11 + s * 0.25, s & 1);
        }
        IconPart(site, "3003", 1, 13, 1.4, 12);
        IconPart(site, "3039", 1, 13, 2, 12, 2);
        IconTree(site, 15, 17, 1.2, 5);
        IconTree(site, -16, 19, 1.2, 5);
        IconTable(site, 8, 1.2, 17, 192);
    }

    /// <summary>
    /// Builds two slopes, stepped gable ends and a top row. The slopes rise 0.4 per ring while
    /// moving one cell inward from x = -9 and x = 8.
    /// </summary>
    private void RecentMuseumRoof(WorldAttractionSite site)
    {
        for (var ring = 0; ring < 9; ring++)
        {
            for (var seg = 0; seg < 38; seg++)
            {
                // Despite its name, angle is used as the z coordinate, running from -9 to 9.5 in
                // steps of 0.5. The final argument differs between the two slopes (1 and 3).
                var angle = -9 + seg * 0.5;
                var y = 7.6 + ring * 0.4;
                IconPart(site, "11477", 28, -9 + ring, y, angle, 1);
                IconPart(site, "11477", 28, 8 - ring, y, angle, 3);
            }
        }
        for (var k = 0; k < 6; k++)
        {
            for (var x = -8; x < 8; x++)
            {
                // The half-unit offset gives gable rows of 16, 12, 10, 6 and 4 parts for k = 0 to
                // 4. For k = 5 the limit is 0, and no cell passes.
                if (Math.Abs(x + 0.5) <= 7.5 - k * 1.5)
                {
                    IconPart(site, "3003", 5, x, 7.6 + k * 0.6, -9);
                    IconPart(site, "3003", 5, x, 7.6 + k * 0.6, 9);
                }
            }
        }
        for (var z = -9; z < 10; z++)
        {
            // The top ring is at 7.6 + 8 × 0.4 = 10.8, so this row at 11.2 sits one 0.4 step above
            // it.
            IconPart(site, "3022", 28, -0.5, 11.2, z); // central skylight
        }
    }

    /// <summary>
    /// Places a 3×3 block of parts at x = -1.5, -0.5 and 0.5, heights 8.2 to 9.4, at z = 10. Paired
    /// details are then placed symmetrically at the given offsets in front of the block and on its
    /// sides.
    /// </summary>
    private void RecentMuseumOwl(WorldAttractionSite site)
    {
        for (var s = 0; s < 3; s++)
        {
            for (var x = -1; x < 2; x++)
            {
                IconPart(site, "3003", 192, x - 0.5, 8.2 + s * 0.6, 10); // body
            }
        }
        foreach (var eye in new[] { -1.25, 0.25 })
        {
            IconPart(site, "3003", 1, eye, 9.2, 10.5); // eye ring
            IconPart(site, "3005", 26, eye + 0.25, 9.4, 11.25);
        }
        IconPart(site, "3005", 24, -0.25, 9, 11.5); // beak
        foreach (var wing in new[] { -1.5, 1.0 })
        {
            IconPart(site, "3062b", 192, wing, 10, 10.5);
        }
        foreach (var band in new[] { -1.75, 1.25 })
        {
            IconPart(site, "3022", 192, band, 8.2, 10.25);
        }
    }
}
