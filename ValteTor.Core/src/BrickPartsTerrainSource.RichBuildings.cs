/*
 * Places individual bricks, plates and tiles through Part and Centred to lay out the town's
 * streets, plaza and fountain, and to build multi-storey buildings for a fixed set of site ids.
 * TryRichRoom is the entry for buildings: it gets a RichRoomPlan from RichMainLayout, or makes one
 * for the shops site, and hands it to RichBuilding. RichBuilding then places the ground floor,
 * walls, upper floors, stairs, storeys, cornices, front and roof. RichFloor and RichFloorOpening
 * both use RichOpening's stair-well test, so the holes left in floor plates line up with the
 * stairs that RichStairs builds. ReferenceFountain sets the shared _recordPublishedFireFountain
 * flag around part of its work.
 */
using System;
using System.Linq;

namespace ValteTor.Core;

/// <summary>
/// The brick-parts world. Scenery is composed of many small bricks: the
/// destinations are modelled from studded bricks, plates and tiles, with
/// streets, fountains, trees, lamps and multi-storey buildings.
/// </summary>
public sealed partial class BrickPartsTerrainSource
{
    private void BuildTownStreets(WorldAttractionSite s)
    {
        // The promenade, tiled along its whole length.
        for (var x = -72; x < 48; x++)
        {
            // The z == 0 row is skipped because the two 3069b tiles at z ±.25 fill the middle of
            // the street.
            for (var z = -4; z <= 4; z++)
                if (z != 0) Part(s, "3068b", 26, x + .5, 1, z);
            Centred(s, "3069b", 26, x + .5, 1, -.25);
            // The centre line alternates colours in runs of three. The double modulo keeps the
            // index non-negative for negative x: at x = -4, -4 % 6 is -4, which becomes 2 and
            // gives colour 1.
            Centred(s, "3069b", (x % 6 + 6) % 6 < 3 ? 1 : 26, x + .5, 1, .25);
            foreach (var z in new double[] { -4.75, 4.75 })
                Centred(s, "3004", 194, x + .5, 0.8, z);
        }
        // Laid 0.02 above the promenade tiles, so the last four columns become a checkered band.
        for (var z = -4; z <= 4; ++z)
        for (var x = 44; x < 48; ++x)
            Part(s, "3068b", (x & 1) == 0 ? 1 : 26, x + .5, 1.02, z);

        // Runs for x = -64, -48 … 48, eight times. Each pass puts one lamp at x on one side and
        // one at x + 8 on the other, with the final argument of opposite sign, so the lamps
        // alternate along the street.
        for (var x = -64; x <= 48; x += 16)
        {
            StreetLampHero(s, x, 4.5, -1);
            StreetLampHero(s, x + 8, -5.5, +1);
        }

        // The plaza, with a ring of tiles around the fountain.
        for (var x = 48; x < 80; ++x)
        for (var z = -16; z < 16; ++z)
        {
            // Distance from the plaza centre (64, 0), measured at the centre of the cell.
            var dx = x + .5 - 64;
            var dz = z + .5;
            var ring = Math.Sqrt(dx * dx + dz * dz);
            // Every fourth row and column is drawn as a grid line, and so is a ring between radius
            // 7 and 9. For example, x = 70, z = 3 gives a radius of about 7.38 and lies on no grid
            // line, so it gets colour 1.
            var colour = (x - 48) % 4 == 0 || (z - -16) % 4 == 0
                ? 1
                : ring < 9 && ring > 7 ? 1 : 194;
            Part(s, "3068b", colour, x + .5, 1.2, z + .5);
        }

        ReferenceFountain(s, 64, 0);

        PlantTree(s, 52, 1, -12, new TreeSpec(TreeKind.Blossom, 11, 2, true, 0, -1));
        PlantTree(s, 52, 1, +12, new TreeSpec(TreeKind.Round, 13, 2, true, 0, 0));
        PlantTree(s, 76, 1, +12, new TreeSpec(TreeKind.Blossom, 14, 2, true, 0, -1));

        CityBench(s, 58, -10);
        CityBench(s, 66, -10);
        CityBench(s, 58, +9);
        CityBench(s, 66, +9);

        StreetLampHero(s, 52, -4, +1);
        StreetLampHero(s, 76, +3, -1);

        // A second, longer street centred on z = 40, with curbs at 36.25 and 43.75 and two rows of
        // pavement on each side.
        for (var x = -72; x < 200; ++x)
        {
            for (var z = -3; z <= 3; ++z)
                Part(s, "3068b", 26, x + .5, 1, 40 + z);
            foreach (var vz in new double[] { 36.25, 43.75 })
                Centred(s, "3004", 194, x + .5, 0.8, vz);
            for (var t = 0; t < 2; ++t)
            {
                Part(s, "3068b", 194, x + .5, 1.2, 44 + .5 + t);
                Part(s, "3068b", 194, x + .5, 1.2, 36 - .5 - t);
            }
        }
        // Thirteen lamps, at x = -64 up to 176.
        for (var x = -64; x <= 190; x += 20)
            StreetLampHero(s, x, 44, -1);
        // At x = -40, 0, 40, 80, 120 and 160, x % 40 is 0, so these get Blossom; -60 gives -20 and
        // gets Round. The second value is an int product that wraps in the default unchecked
        // context and is then reinterpreted as uint, so each x gets a different value.
        for (var x = -60; x <= 190; x += 20)
            PlantTree(s, x, 1, 33, new TreeSpec(x % 40 == 0 ? TreeKind.Blossom : TreeKind.Round, (uint)((x + 103) * -1640531535), 2, true, 0, 0));
    }

    private void ReferenceFountain(WorldAttractionSite s, double cx, double cz)
    {
        // Set only while the rim and basin are placed and cleared before the spout, so whatever
        // Part or Centred do with this flag applies only to those parts.
        _recordPublishedFireFountain = true;
        for (var i = 0; i < 28; i++)
        {
            var angle = i * Math.PI * 2 / 28;
            // Twenty-eight rim pieces on a circle of radius 5.2, each snapped to the half-stud
            // grid by Math.Round(v * 2) / 2. For angle 0 and cx 64, 69.2 becomes 138.4, rounds to
            // 138, and gives 69.
            Centred(s, "3941", 1, Math.Round((cx + Math.Cos(angle) * 5.2) * 2) / 2, 1.4,
                Math.Round((cz + Math.Sin(angle) * 5.2) * 2) / 2);
        }
        // Fills a rough disc: (3, 3) passes with 18, (4, 2) fails with 20.
        for (var dx = -4; dx <= 4; dx++)
        for (var dz = -4; dz <= 4; dz++)
            if (dx * dx + dz * dz <= 18)
                Part(s, "3068b", 23, cx + dx, 1.4, cz + dz);
        _recordPublishedFireFountain = false;
        // Four pieces stacked 0.6 apart, from 1.6 up to 3.4, under the parts at 4, 4.4 and 5.
        for (var c = 0; c < 4; c++)
            Centred(s, "3941", 194, cx, 1.6 + c * .6, cz);
        Centred(s, "44375a", 1, cx, 4, cz);
        Centred(s, "3941", 194, cx, 4.4, cz);
        Centred(s, "60474", 1, cx, 5, cz);
        for (var c = 0; c < 3; c++)
            Centred(s, "3005", 40, cx + .25, 5.2 + c * .6, cz + .25);
    }

    /// <summary>
    /// True from layout version 3 onwards.
    /// </summary>
    private bool RichArchitecture => _world.PartsLayoutVersion >= 3;

    /// <summary>
    /// Each listed id gets its own Style index, 0 to 8. Any other id falls to default, where X1
    /// equals X0, so the method returns false and plan is left at default.
    /// </summary>
    internal static bool RichMainLayout(string id, out RichRoomPlan plan)
    {
        plan = id switch
        {
            "friendscafe"   => new(-18, -15, 19, 18,  222, 0, 6.6, 4.2, false),
            "friendsbakery" => new(-18, -15, 19, 18,  324, 1, 6.6, 4.2, false),
            "brickfire"     => new(-17, -13, 18, 18,  21,  2, 6.6, 4.2, false),
            "brickpolice"   => new(-17, -13, 18, 18,  1,  3, 6.6, 4.2, false),
            "friendslibrary"=> new(-19, -17, 20, 18,  5,  4, 5.2, 4.2, false),
            "friendshotel"  => new(-19, -17, 20, 18,  322,5, 6.6, 4.2, false),
            "friendscinema" => new(-20, -19, 21, 18,  194,6, 8.4, 4.2, false),
            "friendsworkshop"=>new(-20, -17, 21, 18,  194,7, 7.2, 4.2, false),
            "friendsvet"    => new(-18, -15, 19, 18,  1,  8, 6.6, 4.2, false),
            _ => default
        };
        return plan.X1 > plan.X0;
    }

    private bool RichFloorOpening(WorldAttractionSite s, int x, int z, double top)
    {
        if (!RichMainLayout(s.Id, out var p)) return false;
        // The library always has an opening at a floor top of 8, whatever its plan says.
        if (s.Id == "friendslibrary" && Math.Abs(top - 8) < .01) return true;
        // The ±.01 tolerance absorbs floating-point error in the floor heights.
        return top >= p.FirstFloor - .01 && top <= p.SecondFloor + .01 && RichOpening(s, p, x, z, top);
    }

    private static bool RichOpening(WorldAttractionSite s, RichRoomPlan plan, int x, int z, double top)
    {
        // The stair well reaches back to the stair's own back or to where the flight's run ends,
        // whichever is further back. A non-straight stair keeps 2 extra studs for its turn
        // landing.
        var back = Math.Min(plan.StairBack, plan.StairFront - (plan.Straight ? 0 : 2) -
            plan.FlightRun(plan.FirstFloor, plan.SecondFloor));
        // The well is two studs wide for a straight stair and four for a dog-leg, where the second
        // flight runs beside the first.
        if (x >= plan.StairX && x < plan.StairX + (plan.Straight ? 2 : 4) &&
            z >= Math.Floor(back) - (plan.Straight ? 0 : 2) && z < plan.StairFront) return true;
        if (s.Id != "friendslibrary") return false;
        // && binds tighter than ||, so on the first floor either of two rectangles counts as an
        // opening. Other tops use a single rectangle.
        return Math.Abs(top - plan.FirstFloor) < .01 ? x is >= -8 and < 17 && z is >= -8 and < 9 ||
            x is >= 11 and < 17 && z is >= -8 and < 14 : x is >= -5 and < 7 && z is >= -6 and < 4;
    }

    private bool TryRichRoom(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour,
        bool roof, int courses, double bottom)
    {
        if (RichMainLayout(s.Id, out var p))
        {
            // A planned building is built whole by the ground-level call, so calls for higher
            // rooms only report success and place nothing.
            if (bottom > 1.01) return true;
            RichBuilding(s, p);
            return true;
        }
        if (s.Id != "brickshops") return false;
        // A room ending at z 7 is stretched to z 18. Rooms left of x = 0 get style 1 and the rest
        // style 0.
        if (z1 == 7) z1 = 18;
        // For example, bottom 1 with 8 courses gives a seventh value of 1 + 4.8 + .2 = 6.0; the
        // rise is fixed at 3.8.
        p = new(x0, z0, x1, z1, colour, x0 < 0 ? 1 : 0, bottom + courses * .6 + .2, 3.8, false);
        RichBuilding(s, p);
        return true;
    }

    private void RichFloor(WorldAttractionSite s, RichRoomPlan p, double top)
    {
        // Leaves a one-stud border so the plates sit inside the walls.
        for (var x = p.X0 + 1; x < p.X1 - 1; x++)
        for (var z = p.Z0 + 1; z < p.Z1 - 1; z++)
        if (!RichOpening(s, p, x, z, top))
            Part(s, "3022", p.Style is 2 or 3 or 7 ? 194 : 5, x, top - .2, z);
    }

    private void RichBuilding(WorldAttractionSite s, RichRoomPlan p)
    {
        Floor(s, p.X0 + 1, p.Z0 + 1, p.X1 - 1, p.Z1 - 1, p.Style is 2 or 3 or 7 ? 194 : 5,
            1);
        // Counts the 0.6-high courses from the ground at 1 up to the plate just under FirstFloor.
        // For 6.6, 5.4 / .6 gives 9.
        var shellCourses = (int)Math.Round((p.FirstFloor - 1 - .2) / .6);
        CityWalls(s, p.X0, p.Z0, p.X1, p.Z1, p.Colour, shellCourses, 1, true, int.MinValue, false);
        RichFloor(s, p, p.FirstFloor);
        RichFloor(s, p, p.SecondFloor);
        RichStairs(s, p, 1, p.FirstFloor);
        RichStairs(s, p, p.FirstFloor, p.SecondFloor);
        // Two storeys, each round(Rise / .6) courses tall (7 for a Rise of 4.2), each topped by a
        // cornice.
        for (var level = 0; level < 2; level++)
        {
            var y = p.FirstFloor + level * p.Rise;
            CityWalls(s, p.X0, p.Z0, p.X1, p.Z1, p.Colour, (int)Math.Round(p.Rise / .6), y, false, int.MinValue, false);
            CityCornice(s, p.X0, p.Z0, p.X1, p.Z1, y + p.Rise - .2, true);
            RichInterior(s, p, y, level);
        }
        // The cornice under the first floor is added after the storeys, so the walls are already
        // in place when it goes on.
        CityCornice(s, p.X0, p.Z0, p.X1, p.Z1, p.FirstFloor - .2, true);
        RichFront(s, p);
        RichRoof(s, p);
    }

    private void RichTread(WorldAttractionSite s, double x, double z, double top)
        => Part(s, "3023", 1, x, top - .2, z);

    private void RichStairPost(WorldAttractionSite s, double x, double z, double bottom, double top)
    {
        // Counts 0.2-high plates up to the underside of the tread. Whole bricks (3 plates) go
        // first, then single plates for the rest. For bottom 1 and top 2.2 that gives 5: one brick
        // at 1, then plates at 1.6 and 1.8.
        var plates = (int)Math.Round((top - .2 - bottom) * 5);
        var y = 0;
        for (; plates >= 3; y += 3, plates -= 3) Part(s, "3005", 1, x, bottom + y * .2, z);
        for (; plates-- > 0; y++) Part(s, "3024", 1, x, bottom + y * .2, z);
    }

    private void RichLanding(WorldAttractionSite s, double x, double z, double bottom, double top,
        int width, int depth, bool posts = true)
    {
        // Treads are laid every half stud in z, so depth counts whole studs.
        for (var cx = 0; cx < width; cx++)
        for (var cz = 0; cz < depth * 2; cz++)
            RichTread(s, x + cx, z + cz * .5, top);
        if (!posts) return;
        for (var cz = 0; cz < depth * 2; cz++)
        foreach (var cx in new[] { x, x + width - .5 })
            RichStairPost(s, cx, z + cz * .5, bottom, top);
    }

    private void RichStairs(WorldAttractionSite s, RichRoomPlan p, double bottom, double top)
    {
        // The straight form uses one 0.2 rise per step. The dog-leg uses StepRise, rounded up to a
        // whole number of treads.
        var plates = (int)Math.Round((top - bottom) / .2);
        var treads = (int)Math.Ceiling((top - bottom) / p.StepRise);

        if (p.Straight)
        {
            // Each step is 0.2 higher and half a stud further back than the one before.
            for (var t = 0; t < plates; t++)
            {
                var depth = p.StairFront - (t + 1) * .5;
                var stepTop = bottom + (t + 1) * .2;
                for (var across = 0; across < 2; across++) RichTread(s, p.StairX + across, depth, stepTop);
                foreach (var across in new[] { p.StairX, p.StairX + 1.5 }) RichStairPost(s, across, depth, bottom, stepTop);
            }
            return;
        }

        // The upper flights start 2 studs back from StairFront.
        var front = p.StairFront - (bottom > 1.01 ? 2 : 0);
        // The first flight takes half the treads, rounded up: 13 or 14 treads both give 7.
        var firstFlight = (treads + 1) / 2;
        var firstLast = front - firstFlight * .5;
        var firstLanding = Math.Min(top, bottom + firstFlight * p.StepRise);
        for (var t = 0; t < firstFlight; t++)
        {
            var depth = front - (t + 1) * .5;
            // Capped at top, because rounding treads up can overshoot the height.
            var stepTop = Math.Min(top, bottom + (t + 1) * p.StepRise);
            for (var across = 0; across < 2; across++) RichTread(s, p.StairX + across, depth, stepTop);
            foreach (var across in new[] { p.StairX, p.StairX + 1.5 }) RichStairPost(s, across, depth, bottom, stepTop);
        }
        // The turn is a real 4 x 2 stepped landing.
        RichLanding(s, p.StairX, firstLast - 2, bottom, firstLanding, 4, 2);

        // The second flight turns back toward the front in the two columns beside the first
        // flight, starting from the landing.
        for (var t = firstFlight; t < treads; t++)
        {
            var depth = firstLast + (t - firstFlight) * .5;
            var stepTop = Math.Min(top, bottom + (t + 1) * p.StepRise);
            for (var across = 2; across < 4; across++) RichTread(s, p.StairX + across, depth, stepTop);
            // The last four treads get no posts.
            if (t < treads - 4)
                foreach (var across in new[] { p.StairX + 2, p.StairX + 3.5 })
                    RichStairPost(s, across, depth, bottom, stepTop);
        }
        // Two taller bricks stand at the front end of the second flight. They are placed 0.8 below
        // the height reached a few treads before the top.
        var secondPostTop = Math.Min(top, bottom + Math.Max(firstFlight + 1, treads - 3) * p.StepRise) - .8;
        foreach (var across in new[] { p.StairX + 2, p.StairX + 3.5 })
            Part(s, "3010", 1, across, secondPostTop, front - 2, 1);

        // With an odd tread count the second flight is one shorter, so the gap at its front is
        // filled at full height.
        if (treads - firstFlight < firstFlight)
            for (var across = 2; across < 4; across++) RichTread(s, p.StairX + across, front - .5, top);

        // When StepRise is over 0.2, the upper flights get a landing one stud deep. Otherwise, and
        // on the ground flight, it is two studs deep, with taller posts.
        var upper = p.StepRise > .2 && bottom > 1.01 ? 1 : 2;
        RichLanding(s, p.StairX, front - upper, top, top, 2, upper, posts: false);
        foreach (var across in new[] { p.StairX, p.StairX + 1.5 })
            Part(s, upper == 1 ? "3004" : "3010", 1, across, top - .8, front - upper, 1);
        for (var across = 2; across < 4; across++) RichTread(s, p.StairX + across, front - .5, top);
    }

    private void RichFront(WorldAttractionSite s, RichRoomPlan p)
    {
        // Accent colour for the decorative band, chosen by Style.
        var arch = p.Style switch
        {
            0 => 26, 1 => Apple, 2 => Apple, 3 => 23,
            4 => 1, 5 => 1, 6 => 26, 7 => Apple,
            _ => 23
        };
        var z = p.Z1;
        var spacing = p.Style is 0 or 4 ? 6 : 8;
        for (var x = p.X0 + 2; x < p.X1 - 2; x += spacing)
        {
            // No column within 3 studs of the centre, which leaves the middle of the front clear.
            if (Math.Abs(x - (p.X0 + p.X1) * .5) < 3) continue;
            for (var c = 0; c < (p.Style == 0 ? 18 : 7); c++)
                Part(s, "3005", p.Style == 0 ? 26 : 1, x, 1 + c * .6, z - .5);
            if (p.Style is 4 or 5) Part(s, "3062b", 1, x, 5.2, z - .5);
        }
        // For styles other than 2 and 3 there is a two-course band. Its second plate sits one stud
        // further out, and the colour alternates with x parity.
        if (p.Style is not (2 or 3))
        {
            for (var x = p.X0 + 3; x < p.X1 - 3; ++x)
            for (var course = 0; course < 2; ++course)
            Part(s, "3022", (x & 1) == 0 ? 1 : arch, x, 4.6 - course * .2, z + course);
            var pilasters = new[] { p.X0 + 3, p.X1 - 4 };
            foreach (var px in pilasters) Pillar(s, px, p.Z1 + 1, 6, 1, 1);
        }
        if (p.Style == 4)
            foreach (var px in new[] { -6, 6 })
                for (var y = 0; y < 7; ++y) Part(s, "3062b", 1, px, 1 + y * .6, z + .5);
        if (p.Style == 4)
            for (var bx = -7; bx < 8; bx += 2)
                Part(s, "3020", 1, bx, 5.4, z);
        if (p.Style == 4)
            Part(s, "3659", 1, -1, 4.4, z + .5);
        if (p.Style == 1)
        {
            for (var tx = -3; tx < 4; ++tx)
                Part(s, "3003", 5, tx, 5.2, z);
            for (var ex = -2; ex < 3; ++ex)
                Part(s, "3039", Apple, ex, 5.8, z);
        }
        // A three-row pyramid of 5, 3 and 1 bricks.
        if (p.Style == 3)
            for (var r = 0; r < 3; ++r)
            for (var wx = -2 + r; wx <= 2 - r; ++wx)
                Part(s, "3003", 23, wx, 5.2 + r * .6, z);
        if (p.Style == 6)
        {
            for (var x = -5; x < 6; ++x)
                Part(s, "3003", 26, x, 5.2, z);
            foreach (var dx in new[] { -4, -2, 0, 2, 4 })
                Part(s, "6141", Apple, dx + .25, 5.8, z + .25);
        }
        // A balcony goes only where it fits inside the front. With X0 -18 and X1 19 the range is
        // -10 to 14, so both -7 and 8 get one.
        foreach (var lx in new[] { -7, 8 })
            if (lx >= p.X0 + 8 && lx <= p.X1 - 5)
            {
                for (var x = lx - 1; x <= lx + 1; ++x) Part(s, "3022", 1, x, p.FirstFloor - .2, z);
                foreach (var x in new[] { lx - 1, lx + 1 }) Part(s, "3005", 1, x, p.FirstFloor, z + .5);
                Part(s, "3010", 1, lx - 1, p.FirstFloor + .6, z + .5);
            }
    }

    private void RichSteppedGable(WorldAttractionSite s, int centre, int front, double y,
        int colour, int width = 4)
    {
        // Each course narrows by one stud on each side. With width 4, course 0 spans 8 studs and
        // course 3 spans 2, and a slope sits on top.
        for (var course = 0; course < width; course++)
        {
            var half = width - course;
            for (var x = centre - half; x < centre + half; x += 2)
                CityWallBrick(s, colour, x, y + course * .6, front - 1, 0);
            for (var x = centre - half; x < centre + half; ++x)        // cap plate
                Part(s, "3022", 1, x, y + (course + 1) * .6, front - 1);
        }
        Part(s, "3039", Apple, centre - .5, y + width * .6, front - 1);
    }

    private void RichRoof(WorldAttractionSite s, RichRoomPlan p)
    {
        // Styles 1 and 5 pass true as CityRoof's last argument.
        var ball = p.Style is 1 or 5;
        CityRoof(s, p.X0, p.Z0, p.X1, p.Z1, p.Roof, p.Style is 1 or 2, ball);
        if (p.Style == 1)
            foreach (var cx in new[] { -11, 0, 11 }) RichSteppedGable(s, cx, p.Z1, p.Roof, 324);
        else if (p.Style == 0)
            for (var row = 0; row < 4; ++row)
                for (var x = p.X0 + 3 + row * 2; x < p.X1 - 3 - row * 2; x += 2)
                    CityWallBrick(s, row % 2 == 0 ? 1 : 26, x, p.Roof + 1.0 + row * .6, p.Z1 - 1, 0);
        else if (p.Style is 3 or 5)
        {
            var domeX = p.X1 - 4;
            var domeZ = p.Z1 - 4;
            // Six courses around eight offsets. Courses 0, 4 and 5 fill the whole ring; courses 1
            // to 3 use only offsets with cx or cz at -2. Courses 0 and 3 take colour 1.
            for (var course = 0; course < 6; ++course)
            foreach (var (cx, cz) in new[] { (-2, -1), (-2, 0), (-1, -2), (0, -2), (1, -1), (1, 0), (-1, 1), (0, 1) })
                if (course is 0 or 4 or 5 || cx == -2 || cz == -2)
                Part(s, "3003", course % 3 == 0 ? 1 : p.Style == 3 ? 23 : 322,
                    domeX + cx, p.Roof + course * .6, domeZ + cz);
            Floor(s, domeX - 2, domeZ - 2, domeX + 2, domeZ + 2, 26, p.Roof + 3.8);
            foreach (var (cx, cz) in new[] { (-2, -2), (0, -2), (-2, 0), (0, 0) })
                Part(s, "3037", 26, domeX + cx, p.Roof + 3.8, domeZ + cz);
        }
        else if (p.Style == 4)
            for (var x = p.X0 + 2; x < p.X1 - 2; x += 4)
                Part(s, "3003", 1, x, p.Roof + 1.0, p.Z1 - 1);
        else if (p.Style == 7)
            for (var z = p.Z0 + 3; z < p.Z1 - 2; z += 6)
                for (var x = p.X0 + 2; x < p.X1 - 2; x += 2)
                {
                    Part(s, "3037", 1, x, p.Roof + 1.0, z);
                    Part(s, "3004", 26, x, p.Roof + 1.0, z + 1);
                }
        else if (p.Style == 6)
            RichSteppedGable(s, 0, p.Z1, p.Roof, 26, 5);
        else if (p.Style == 2)
            foreach (var fx in new[] { p.X0 + 3, p.X1 - 4 })
                for (var y = 0; y < 5; y++)
                    Part(s, "3003", Apple, fx, p.Roof + .8 + y * .6, p.Z1 - 2);
        else if (p.Style == 8)
            for (var x = p.X0 + 4; x < p.X1 - 4; x += 6)
            {
                Part(s, "3022", Bark, x, p.Roof + .8, p.Z1 - 3);
                Part(s, "2423", 28, x, p.Roof + 1.0, p.Z1 - 3);
            }
        // Applied to every style; RichRoofSilhouette adds parts only for styles 4, 5 and 8.
        RichRoofSilhouette(s, p);
    }

    private void RichPitchedCap(WorldAttractionSite s, int centreX, int centreZ, double bottom,
        int colour, int width = 16, int tiers = 4)
    {
        // Each tier moves both slopes one stud inward and one course up over t courses of wall.
        // With tiers 4 and centreZ -3, tier 0 uses z -7 and 0, and tier 3 uses -4 and -3, where
        // the two slopes meet.
        for (var t = 0; t < tiers; t++)
        for (var x = centreX - width / 2; x < centreX + width / 2; x += 2)
        {
            var z0 = centreZ - tiers + t;
            var z1 = centreZ + tiers - 1 - t;
            for (var c = 0; c < t; c++)
            {
                CityWallBrick(s, colour, x, bottom + c * .6, z0, 0);
                CityWallBrick(s, colour, x, bottom + c * .6, z1, 0);
            }
            Part(s, "3037", colour, x, bottom + t * .6, z0);
            Part(s, "3037", colour, x, bottom + t * .6, z1, 2);
        }
    }

    private void RichDormer(WorldAttractionSite s, int centre, int front, double bottom)
    {
        // Two three-course cheeks under a plate and a pair of slopes, one at front - 1 and one at
        // front.
        foreach (var x in new double[] { centre - 1, centre + .5 })
        for (var c = 0; c < 3; ++c)
            Part(s, "3005", 1, x, bottom + c * .6, front);
        Part(s, "3020", 1, centre - 1, bottom + 1.8, front);
        Part(s, "3037", 26, centre - 1, bottom + 2.0, front - 1);
        Part(s, "3037", 26, centre - 1, bottom + 2.0, front, 2);
    }

    private void RichRoofSilhouette(WorldAttractionSite s, RichRoomPlan p)
    {
        // Style 4 and style 8 also return here. Every other style gets nothing extra.
        if (p.Style == 5)
        {
            RichPitchedCap(s, 0, -3, p.Roof + 2.4, 26);
            foreach (var dx in new[] { -10, 8 })
                RichDormer(s, dx, p.Z1 - 4, p.Roof + 2.4);
            return;
        }
        if (p.Style == 4)
        {
            RichSteppedGable(s, 0, p.Z1, p.Roof, 1, 7);
            RichPitchedCap(s, 0, -4, p.Roof + .2, 26,
                12, 3);
            return;
        }
        if (p.Style == 8)
        {
            RichPitchedCap(s, 0, -1, p.Roof + .2, Apple);
            return;
        }
    }
}
