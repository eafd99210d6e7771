/*
 * Builds the bay district of the starter city into the shared `_plan`. It places hand-set
 * landmarks and harbour models, and lines ways with buildings through `Front`. Each district's
 * `_room` value is set before its `Front` calls and restored to int.MaxValue afterwards. Cars are
 * parked and gravel paths laid, then cells are painted with ground finishes by their distance to
 * road-tagged cells, and props are scattered. Placements can fail: landmarks placed through `Mark`
 * are then listed in `_plan.Refused`, while most other failed placements are simply skipped.
 * `Ground` builds the distance grid that `DistanceAt` reads, and `Plant` enforces the global and
 * per-chunk prop caps.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public static partial class CityStarter
{
    private sealed partial class BayComposer
    {
        // The hand-placed set: the places a player comes back to.
        private void Landmarks()
        {
            Mark("10224", 2, 30f, -162f, CityStarterDistrict.Landmark);
            Mark("town-park-fontein", 0, 14f, BridgeV1, CityStarterDistrict.Landmark);
            // `Put` takes world coordinates, as `Harbour` shows by adding `CentreF`, unlike the
            // centre-relative u and v that `Mark` passes. So the bridge is given at its absolute
            // position, and a failure is recorded just as `Mark` records one.
            if (!Put("town-brug", 0, 8050f, 7904f, CityStarterDistrict.Waterfront, null, 30.404f, true, 0f))
                _plan.Refused.Add("town-brug");
            Mark("tover-kasteel", 2, 76f, -410f, CityStarterDistrict.Civic, 84);
            Mark("town-church", 1, -790f, -60f, CityStarterDistrict.Civic, 92);
            Mark("meer-haven-plein", 2, 72f, 92f, CityStarterDistrict.Downtown);
            Mark("wijk-universiteit", 0, -62f, -52f, CityStarterDistrict.Landmark);      // University
            Mark("science-planetarium", 1, -62f, 94f, CityStarterDistrict.Landmark);
            Mark("science-tvtower", 0, -210f, -58f, CityStarterDistrict.Park);
            Mark("wijk-palmenkas", 3, -196f, 62f, CityStarterDistrict.Park);             // Palm Greenhouse
            Mark("wijk-muziektent", 0, -236f, 16f, CityStarterDistrict.Park);            // Music Kiosk
            Mark("meer-haven-speeltuin", 0, -280f, 100f, CityStarterDistrict.Park);
            Mark("town-park-carousel", 0, -196f, 14f, CityStarterDistrict.Park);
            Mark("wijk-theehuis", 1, -300f, 30f, CityStarterDistrict.Park);              // Tea House
            Mark("cultuur-colosseum", 2, -272f, -40f, CityStarterDistrict.Park);         // Colosseum
        }

        /// <summary>
        /// Tries to place a model centred on the centre-relative point (u, v) through `PutMiddle`.
        /// If that fails, the model name is appended to `_plan.Refused`, so a landmark that does
        /// not fit is kept on record rather than dropped without trace.
        /// </summary>
        private void Mark(string model, int facing, float u, float v, CityStarterDistrict district, int? height = null)
        {
            if (!PutMiddle(model, facing, u, v, district, height, false))
                _plan.Refused.Add(model);
        }

        private void Harbour()
        {
            // ----- the harbour -----
            foreach (var (model, facing, v, below) in BayQuay)
            {
                // A model whose extent cannot be found is skipped without being added to
                // `Refused`.
                if (!Extent(model, facing, out var lo, out var hi)) continue;
                // x sits just east of the quay edge at this v. z is shifted back by half the
                // model's depth, so the footprint is centred on v: a model 10 deep at v = 40
                // starts at `CentreF` + 35. The seventh argument is 35 less the entry's below
                // value.
                Put(model, facing, CentreF + QuayEastAt(v) + 0.5f, CentreF + v - (hi.Z - lo.Z) * 0.5f,
                    CityStarterDistrict.Waterfront, null, 35f - below, true, 1f);
            }
            foreach (var (model, facing, u, v, below) in BayAfloat)
            {
                if (!Extent(model, facing, out var lo, out var hi)) continue;
                // Afloat models are centred on (u, v) in both axes by subtracting half their width
                // and half their depth.
                Put(model, facing, CentreF + u - (hi.X - lo.X) * 0.5f, CentreF + v - (hi.Z - lo.Z) * 0.5f,
                    CityStarterDistrict.Marina, null, 35f - below, true, 1f);
            }

            // Unlike `Mark`, these calls discard the result of `PutMiddle`, so a failed placement
            // is not added to `Refused`.
            PutMiddle("strand-vuurtoren", 0, 290f, -162f, CityStarterDistrict.Harbour, 35, false);
            PutMiddle("30023", 0, 244f, -162f, CityStarterDistrict.Harbour, 35, false);
        }

        /// <summary>
        /// Height callback handed to `Front` for the downtown towers, with `at` read as (u, v). The
        /// floor of 20 takes over from a distance of (118 − 20) / .72 ≈ 136 onward.
        /// </summary>
        private float Skyline(Vector2 at)
        {
            var du = at.X - BaySkylineU;
            var dv = at.Y - BaySkylineV;
            // The height drops .72 per unit from the skyline centre, with 20 as its
            // floor, plus noise of ±8. For example, a point 50 away gets 118 - 36 = 82 before
            // noise.
            return System.MathF.Max(20f, 118f - 0.72f * System.MathF.Sqrt(du * du + dv * dv))
                + (_noise.Fractal(at.X, at.Y, 2, 0.03f, 2f, 0.5f) - 0.5f) * 16f;
        }

        /// <summary>
        /// Lines the four spokes and then the outer ways on both sides with towers whose heights
        /// come from `Skyline`. The spokes pass 14 and 0 where the outer ways pass 8 and 3.
        /// </summary>
        private void Downtown()
        {
            // ----- downtown -----
            _room = 48;
            foreach (var w in new[] { _spoke1, _spoke2, _spoke3, _spoke4 })
                foreach (var side in new[] { 1, -1 })
                    Front(w, side, BayTowers, CityStarterDistrict.Downtown, 14f, float.MaxValue, .6f, 1.5f, 40f,
                        Skyline, 0f, 8f, .2f, .3f);
            foreach (var w in new[] { _outer1, _outer2, _outer3, _outer4, _bizLink })
                foreach (var side in new[] { 1, -1 })
                    Front(w, side, BayTowers, CityStarterDistrict.Downtown, 8f, float.MaxValue, .6f, 1.5f, 40f,
                        Skyline, 3f, 8f, .2f, .3f);
            // Restores `_room` so the value set for this district does not carry over to code that
            // runs afterwards.
            _room = int.MaxValue;
        }

        private void OldTown()
        {
            // ----- the old town -----
            _room = 82;
            // The main old-town ways are fronted with modular buildings, and the cross streets
            // below are fronted with shop models. Both groups go into the `Shops` district.
            foreach (var w in new[] { _avenue1, _quayE, _quayW, _avenue0, _diag1, _diag2, _south1, _avenue2 })
                foreach (var side in new[] { 1, -1 })
                    Front(w, side, BayModulars, CityStarterDistrict.Shops, 8f, float.MaxValue, .6f, .3f, 28f,
                        null, 0f, 8f, .6f, .4f);
            foreach (var w in new[] { _cross1, _cross2, _west1, _west2, _lower1, _eastN, _eastS, _parkN, _parkS, _lower2 })
                foreach (var side in new[] { 1, -1 })
                    Front(w, side, BayShops, CityStarterDistrict.Shops, 8f, float.MaxValue, .6f, 1f, 24f,
                        null, 2f, 8f, .3f, .3f);
            _room = int.MaxValue;
        }

        private void Hillside()
        {
            // ----- the hillside -----
            _room = 8;
            // The villas along `_castle2` use `_room` 8, set once for both sides.
            foreach (var side in new[] { 1, -1 })
                Front(_castle2, side, BayVillas, CityStarterDistrict.Villas, 8f, float.MaxValue, 3f, 5f, 34f,
                    null, 6f, 8f, .3f, 0f);
            foreach (var w in new[] { _rowA, _rowB, _rowC })
                foreach (var side in new[] { 1, -1 })
                {
                    // `_room` is reassigned before each of the six calls (three rows times two
                    // sides). Each call therefore starts at 12, whatever an earlier call left in
                    // the field.
                    _room = 12;
                    Front(w, side, BayHomes, CityStarterDistrict.Homes, 8f, float.MaxValue, 1.5f, 9f, 22f,
                        null, 12f, 8f, .55f, .5f);
                }
            _room = int.MaxValue;
        }

        private void Homes()
        {
            // The value 46 is in effect only for the two `Mark` calls that follow, because the
            // loop below resets `_room` to 4 before each `Front` call.
            _room = 46;
            Mark("town-park-speeltuin", 2, -62f, 272f, CityStarterDistrict.Leisure);
            Mark("wijk-tennisclub", 0, -284f, 270f, CityStarterDistrict.Leisure);        // Tennis Club
            foreach (var w in new[] { _lane1, _lane2, _lower3, _lane3, _lane6, _lane4, _lane5 })
                foreach (var side in new[] { 1, -1 })
                {
                    _room = 4;
                    Front(w, side, BayHomes, CityStarterDistrict.Homes, 8f, float.MaxValue, 2f, 8f, 22f,
                        null, 14f, 8f, .55f, .5f);
                }

            // The villas on `_lane7` pass 0 for both of the last two factors, where the homes pass
            // .55 and .5.
            _room = 6;
            foreach (var side in new[] { 1, -1 })
                Front(_lane7, side, BayVillas, CityStarterDistrict.Villas, 8f, float.MaxValue, 3f, 4f, 34f,
                    null, 5f, 8f, 0f, 0f);

            // A single `_room` of 16 covers the five resort marks and all six beach `Front` calls,
            // since it is not reset between them.
            _room = 16;
            Mark("strand-hotel-zeezicht", 3, 86f, 270f, CityStarterDistrict.Resort);
            Mark("resort-hotel", 3, 52f, 332f, CityStarterDistrict.Resort);             // Resort Hotel
            Mark("wijk-motel", 3, 34f, 398f, CityStarterDistrict.Resort);               // Motel
            Mark("vrienden-surfwinkel", 1, 76f, 306f, CityStarterDistrict.Resort);
            Mark("beach-props", 1, 76f, 366f, CityStarterDistrict.Resort);
            foreach (var w in new[] { _beach1, _beach2, _beachCross })
                foreach (var side in new[] { 1, -1 })
                    Front(w, side, BayHomes, CityStarterDistrict.Beach, 8f, float.MaxValue, 2f, 8f, 20f,
                        null, 14f, 8f, .55f, .5f);
            _room = int.MaxValue;
        }

        // The photographer's plot, south-east of the bay.
        private void PhotoPlace()
        {
            // Adding the plot's own extent to the corner puts the set's origin at (8024, 8460).
            if (!Extent(CityOwnModels.Place, 0, out var a, out _)
                || !Put(CityOwnModels.Place, 0, 8024f + a.X, 8460f + a.Z, CityStarterDistrict.Leisure, null, null, false, 0f))
                _plan.Refused.Add(CityOwnModels.Place);

            // Claims two world-space rectangles, given as x0, z0, x1, z1, with the same `AddBox`
            // that `Parked` uses to claim a car's footprint. Later `Taken` checks then see them as
            // occupied.
            AddBox(7952f, 8418f, 7978f, 8466f);
            AddBox(7987f, 8430f, 7993f, 8490f);

            // Each backdrop model is centred on its (dx, dz) offset with facing 2. Failures are
            // ignored.
            foreach (var (model, dx, dz) in PhotoBackdrop)
            {
                PutMiddle(model, 2, dx, dz, CityStarterDistrict.Leisure, null, false);
            }
        }

        private void Countryside()
        {
            // Both sides of the farm road are fronted with the six rural models listed here. Each
            // model is paired with 1 in the list.
            foreach (var side in new[] { 1, -1 })
                Front(_farmRoad, side, new[] { ("7637", 1), ("resort-boerderij", 1), ("wijk-golfclub", 1),
                    ("veh-manege", 1), ("meer-haven-camping", 1), ("castle-more-farm", 1) },
                    CityStarterDistrict.Countryside, 8f, float.MaxValue, 4f, 8f, 120f, null, 10f, 20f, 0f, 0f);

            // Fifteen fixed woodland spots, given in centre-relative coordinates, the same frame
            // that `HeightAt` is called with in `Parked`.
            foreach (var (wx, wz) in new[] { (-480f, -420f), (-430f, -480f), (-560f, -400f), (-220f, -560f), (-140f, -600f),
                    (-60f, -560f), (40f, -600f), (140f, -620f), (240f, -560f), (330f, -520f), (-760f, -340f), (-700f, -400f),
                    (-860f, -160f), (-880f, 60f), (-800f, 200f) })
            {
                // Spots that are low (height under 38) or wet get no woodland.
                if (HeightAt(wx, wz) < 38f || WetAt(wx, wz)) continue;
                // Both the model and its facing (from `Next(4)`) are drawn at random.
                PutMiddle(BayWoodland[Next(BayWoodland.Length)], Next(4), wx, wz,
                    CityStarterDistrict.Woodland, null, false);
            }
        }

        // Whether every corner of the box lies on the way's carriageway.
        private static bool OnCarriageway(Way w, float x0, float z0, float x1, float z1)
        {
            // All four corners must pass the test. One corner off the road rejects the whole box.
            foreach (var corner in new[] { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x0, z1), new Vector2(x1, z1) })
            {
                var d = float.MaxValue;
                // The distance to the way is the minimum over all its segments. A way with fewer
                // than two points leaves d at float.MaxValue, so the test always fails for it.
                for (var i = 1; i < w.Points.Length; i++)
                    d = System.MathF.Min(d, SegmentDistance(corner, w.Points[i - 1], w.Points[i]));
                // A corner must lie .35 inside the road edge: with a `HalfRoad` of 4, every corner
                // must be within 3.65 of the centre line.
                if (d > w.HalfRoad - .35f) return false;
            }
            return true;
        }

        /// <summary>
        /// True when `at` comes within the sum of both half widths plus 10 of any other way's
        /// segment. With halves of 4 and 5, any way within 19 counts as a junction.
        /// </summary>
        private bool JunctionNear(Way way, Vector2 at)
        {
            foreach (var other in _ways)
            {
                // The way itself is skipped by reference, so only other ways count as junctions.
                if (ReferenceEquals(other, way)) continue;
                for (var i = 1; i < other.Points.Length; i++)
                    if (SegmentDistance(at, other.Points[i - 1], other.Points[i]) < other.Half + way.Half + 10f)
                        return true;
            }
            return false;
        }

        // Cars parked along the straight ways.
        private void Parked()
        {
            var cars = 0;
            foreach (var w in new[] { _avenue0, _avenue2, _quayW, _quayE, _south1, _west1, _west2, _lane1, _eastN, _southBank, _northBank, _works2, _works3, _inner1[1], _inner1[2], _singel[1], _singel[2] })
            {
                foreach (var side in new[] { 1, -1 })
                {
                    // Spots start 8 to 14 along the way and step 16 to 38 further each time, both
                    // jittered by `Next()`. They stop 8 before the end of the way.
                    for (var along = 8f + Next() * 6f; along < w.Length - 8f; along += 16f + Next() * 22f)
                    {
                        // This returns from the whole method, not just from this way, once either
                        // the global site cap or the car cap is reached.
                        if (_plan.Sites.Count >= MostSites || cars >= MostCars) return;
                        var tangent = w.Tangent(along);
                        var at = w.Point(along);
                        // Only near-axis-aligned stretches take cars: a tangent component above
                        // .985 means within about 10 degrees of north–south or east–west.
                        var northward = System.MathF.Abs(tangent.Y) > .985f;
                        var eastward = System.MathF.Abs(tangent.X) > .985f;
                        if (!northward && !eastward) continue;
                        // A fixed 18 by 44 box around (`CentreF` + .5, `CentreF` + 9.5) is kept
                        // free of cars. `Plant` excludes a smaller box around the same point.
                        if (System.MathF.Abs(at.X - (CentreF + .5f)) < 9f && System.MathF.Abs(at.Y - (CentreF + 9.5f)) < 22f) continue;
                        if (JunctionNear(w, at)) continue;
                        var model = BayCars[Next(BayCars.Length)];
                        // The base facing is 0 for north–south ways and 1 for east–west ones. 2 is
                        // added when the side disagrees with the tangent's sign. For example, a
                        // northward tangent with side −1 gives 2, and an eastward tangent with
                        // negative X on side 1 gives 3.
                        var facing = (northward ? 0 : 1) + (side > 0 == (northward ? tangent.Y > 0f : tangent.X > 0f) ? 0 : 2);
                        if (!Extent(model, facing, out var lo, out var hi)) continue;
                        // `forward` is the footprint's size across the way and `wide` its size
                        // along it, chosen per axis to match the facing.
                        var forward = northward ? hi.X - lo.X : hi.Z - lo.Z;
                        var wide = northward ? hi.Z - lo.Z : hi.X - lo.X;
                        // Skips slanted stretches where the way's drift over half the car's length
                        // exceeds .25. For example, a cross component of .1 with a length of 6
                        // gives .3, so the spot is dropped.
                        if (System.MathF.Abs(northward ? tangent.X : tangent.Y) * wide * .5f > .25f) continue;
                        // Offsets along the side's normal so that the car's outer edge sits 1.1
                        // inside the road edge.
                        var kerb = at + new Vector2(-tangent.Y, tangent.X) * side * (w.HalfRoad - 1.1f - forward * .5f);
                        // `HeightAt` works in centre-relative coordinates, hence the subtraction
                        // of `CentreF`.
                        var floor = HeightAt(kerb.X - CentreF, kerb.Y - CentreF);
                        // Subtracting the footprint's midpoint before `StudUp` centres the
                        // footprint on the kerb point. cx and cz are the model origin to which lo
                        // and hi are added.
                        var cx = StudUp(kerb.X - (lo.X + hi.X) * .5f);
                        var cz = StudUp(kerb.Y - (lo.Z + hi.Z) * .5f);
                        // The `Taken` test pads the box by 1 in x and 3 in z, while
                        // `OnCarriageway` checks the unpadded footprint.
                        if (!Taken(cx + lo.X - 1f, cz + lo.Z - 3f, cx + hi.X + 1f, cz + hi.Z + 3f)
                            && OnCarriageway(w, cx + lo.X, cz + lo.Z, cx + hi.X, cz + hi.Z))
                        {
                            // Claiming the box stops later cars and props from overlapping this
                            // one.
                            AddBox(cx + lo.X, cz + lo.Z, cx + hi.X, cz + hi.Z);
                            // Subtracting `lo.Y` puts the model's lowest point 1.2 above the
                            // sampled floor height.
                            _plan.Sites.Add(new CityStarterSite(model,
                                new Vector3(cx, floor + 1 + .2f - lo.Y, cz),
                                facing & 3, CityStarterDistrict.Traffic));
                            cars++;
                        }
                    }
                }
            }
        }

        // Gravel footpaths, each a quadratic curve from start to end bent towards a third point.
        private void Paths()
        {
            // Coordinates are relative to `CentreF`. Each of the 16 curve steps is sampled about
            // every 2 units, so a 7-unit step gives 4 intervals and 5 points.
            void Path(float u0, float v0, float u1, float v1, float bu, float bv)
            {
                var start = new Vector2(u0, v0);
                var bend = new Vector2(bu, bv);
                var end = new Vector2(u1, v1);
                var last = start;
                const int steps = 16;
                for (var i = 1; i <= steps; i++)
                {
                    var t = i / (float)steps;
                    var m = 1f - t;
                    var now = start * (m * m) + bend * (2f * m * t) + end * (t * t);
                    var samples = (int)(Vector2.Distance(last, now) / 2f) + 1;
                    for (var j = 0; j <= samples; j++)
                    {
                        var p = Vector2.Lerp(last, now, j / (float)samples);
                        // With dx and dz in −1..0 plus 1, each sample paints the 2 by 2 block made
                        // of its own cell and the next cell in x and in z.
                        for (var dz = -1; dz <= 0; dz++)
                            for (var dx = -1; dx <= 0; dx++)
                            {
                                var cx = CellOf(CentreF + p.X) + dx + 1;
                                var cz = CellOf(CentreF + p.Y) + dz + 1;
                                // Cells already tagged, such as road cells, are left as they are.
                                if (TagAt(cx, cz) != 0) continue;
                                var cell = _land.CellAt(cx, cz);
                                if (cell.Water > cell.Height) continue;
                                Set(cx, cz, cell.Height, CityGround.Gravel, -1);
                                // Tag 4 keeps `Ground` from repainting these cells. Because only
                                // tags 1 and 2 seed the distance grid, paths do not draw paving
                                // around them.
                                Tag(cx, cz, 4);
                            }
                    }
                    last = now;
                }
            }

            Path(-182f, -30f, -330f, -8f, -262f, -6f);
            Path(-262f, -8f, -252f, 108f, -224f, 48f);
            Path(-186f, 110f, -340f, 70f, -262f, 128f);
        }

        /// <summary>
        /// Picks a finish for a centre-relative point: the first match wins. Quarter finishes come
        /// first, then the skyline ellipse (paved), the park ellipse (park), the central ellipse
        /// (paved), two garden rectangles, and otherwise none.
        /// </summary>
        private Finish FinishAt(float u, float v)
        {
            float EllipseDistance(float cu, float cv, float ru, float rv)
            {
                // The normalised ellipse distance; below 1 means inside. For example,
                // a point 75 east of the skyline centre gives (75/150)² = .25.
                var du = (u - cu) / ru;
                var dv = (v - cv) / rv;
                return du * du + dv * dv;
            }

            if (QuarterFinish(u, v, out var quarter)) return quarter;
            if (EllipseDistance(BaySkylineU, BaySkylineV, 150f, 142f) < 1f) return Finish.Paved;
            if (EllipseDistance(-236f, 36f, 120f, 128f) < 1f) return Finish.Park;
            if (EllipseDistance(36f, 12f, 186f, 160f) < 1f) return Finish.Paved;
            if (u > -720f && u < 220f && v > 120f && v < 470f) return Finish.Garden;
            if (u > -760f && u < -470f && v > -300f && v < 190f) return Finish.Garden;
            return Finish.None;
        }

        // Ground finishes for the untagged cells, with paving giving way to grass away from the roads.
        private void Ground()
        {
            // Bounds the grid to the cells covering world x 7272..8752 and z 7472..9092. The
            // painting pass below treats cell cx as centred at world 2·cx + 1.
            _x0 = CellOf(7272f);
            _z0 = CellOf(7472f);
            _w = CellOf(8752f) - _x0;
            _h = CellOf(9092f) - _z0;
            // The grid is also kept in `_distance` for `DistanceAt`.
            var distance = _distance = new byte[_w * _h];

            // Relaxes one cell from a neighbour. The new value is stored only when it is smaller
            // than the current byte, so it always fits, and 255 stays the ceiling.
            void From(int at, int other, int step)
            {
                var d = distance[other] + step;
                if (d < distance[at]) distance[at] = (byte)d;
            }

            // Cells tagged 1 or 2 seed the transform at 0, and all others start at 255.
            for (var z = 0; z < _h; z++)
                for (var x = 0; x < _w; x++)
                    distance[z * _w + x] = TagAt(_x0 + x, _z0 + z) is 1 or 2 ? (byte)0 : (byte)255;

            // A two-pass chamfer distance with step 2 straight and 3 diagonal. The forward pass
            // pulls from the left and the row above, and the backward pass mirrors it. A cell
            // three straight steps from a road ends at 6.
            for (var z = 0; z < _h; z++)
                for (var x = 0; x < _w; x++)
                {
                    var i = z * _w + x;
                    if (x > 0) From(i, i - 1, 2);
                    if (z > 0)
                    {
                        From(i, i - _w, 2);
                        if (x > 0) From(i, i - _w - 1, 3);
                        if (x < _w - 1) From(i, i - _w + 1, 3);
                    }
                }

            for (var z = _h - 1; z >= 0; z--)
                for (var x = _w - 1; x >= 0; x--)
                {
                    var i = z * _w + x;
                    if (x < _w - 1) From(i, i + 1, 2);
                    if (z < _h - 1)
                    {
                        From(i, i + _w, 2);
                        if (x < _w - 1) From(i, i + _w + 1, 3);
                        if (x > 0) From(i, i + _w - 1, 3);
                    }
                }

            for (var z = 0; z < _h; z++)
                for (var x = 0; x < _w; x++)
                {
                    var cx = _x0 + x;
                    var cz = _z0 + z;
                    if (TagAt(cx, cz) != 0) continue;
                    // The cell's centre in the centre-relative frame that `FinishAt` expects.
                    float u = cx * 2 + 1 - CentreF;
                    float v = cz * 2 + 1 - CentreF;
                    var finish = FinishAt(u, v);
                    if (finish == Finish.None) continue;
                    var cell = _land.CellAt(cx, cz);
                    if (cell.Water > cell.Height) continue;
                    // The noise thresholds differ per finish, so the share of dark grass varies: a
                    // higher threshold means less dark grass.
                    var grain = _noise.Fractal(u, v, 2, 0.05f, 2f, 0.5f);
                    int near = distance[z * _w + x];
                    switch (finish)
                    {
                        case Finish.Paved:
                            // Within a distance of 6 (about three cells from a road) a paved area
                            // stays paving, and beyond that it turns to grass. For example, 6
                            // gives paving and 8 gives grass.
                            Set(cx, cz, cell.Height, near > 6 ? grain > .54f ? CityGround.DarkGrass : CityGround.Grass : CityGround.Paving, -1);
                            break;
                        case Finish.Park:
                            Set(cx, cz, cell.Height, grain > .58f ? CityGround.DarkGrass : CityGround.Grass, -1);
                            break;
                        case Finish.Garden:
                            Set(cx, cz, cell.Height, grain > .55f ? CityGround.DarkGrass : CityGround.Grass, -1);
                            break;
                    }
                }
        }

        private int DistanceAt(int cx, int cz)
        {
            var x = cx - _x0;
            var z = cz - _z0;
            // Cells outside the grid read as 255, as far from any road as the grid can express.
            if (x < 0 || z < 0 || x >= _w || z >= _h) return 255;
            return _distance[z * _w + x];
        }

        private bool Plant(CityPropKind kind, byte variant, float x, float z, float reach = 2.5f, bool clearRoad = false, byte? turn = null)
        {
            // Each kind's own clearance radius. `TreePalm` is matched before the `<= TreeWillow`
            // range, so it keeps 3.7 wherever it falls in the enum.
            var own = kind switch
            {
                CityPropKind.TreePalm => 3.7f,
                <= CityPropKind.TreeWillow => 2.5f,
                CityPropKind.Bush => 2f,
                >= CityPropKind.RockSmall and <= CityPropKind.RockLarge => 2f,
                CityPropKind.Bench => 4f,
                _ => 1f,
            };
            // The clearance half-width is .5 more than the larger of reach and the kind's own
            // radius. A bench with reach 0 checks a 9 by 9 square.
            var clear = .5f + System.MathF.Max(reach, own);
            if (System.MathF.Abs(x - (CentreF + .5f)) < 6f && System.MathF.Abs(z - (CentreF + 9.5f)) < 12f) return false;
            if (Taken(x - clear, z - clear, x + clear, z + clear)) return false;
            // The optional road test only checks a 1 by 1 box at the prop, with margin .2.
            if (clearRoad && RoadNear(x - .5f, z - .5f, x + .5f, z + .5f, .2f)) return false;
            var cell = CellAtWorld(x, z);
            if (cell.Water > cell.Height) return false;
            // Props are stored in stud coordinates, two per world unit, and binned by the stud
            // chunk they fall in.
            var sx = (int)System.MathF.Round(x * 2f);
            var sz = (int)System.MathF.Round(z * 2f);
            var bin = Bin(BrickPartWorld.ChunkOfStud(sx), BrickPartWorld.ChunkOfStud(sz));
            var inChunk = _inChunk.GetValueOrDefault(bin);
            // Both the per-chunk count and the global prop count are capped. A rejected prop does
            // not advance either counter.
            if (inChunk >= MostPropsInAChunk || _nextProp > MostProps) return false;
            _inChunk[bin] = inChunk + 1;
            // The id comes from `_nextProp`, and the turn is random in 0..3 unless one is given.
            _plan.Props.Add(new CityProp(_nextProp++, kind, variant, sx, -1, sz, turn ?? (byte)Next(4)));
            return true;
        }

        // Benches, street trees and bushes along every way but the rings.
        private void Furniture()
        {
            foreach (var way in _ways)
            {
                // Ring roads get no furniture. Every other way is stepped every 17 units from 5.1
                // until 3 before its end.
                if (way.Road.Shape == CityRoadShape.Ring) continue;
                var green = way.Road.Green;
                var quartered = way.Road.Id > _firstQuarterRoad;
                var seat = 0;
                for (var s = 5.1000004f; s < way.Length - 3f; s += 17f)
                {
                    foreach (var side in new[] { -1, 1 })
                    {
                        var at = way.Point(s);
                        var tangent = way.Tangent(s);
                        var offset = new Vector2(-tangent.Y, tangent.X) * side;
                        var edge = at + offset * (way.HalfRoad + 1f);
                        // Quartered roads alternate bench sides by step: even steps put the bench
                        // on side −1 and odd steps on side 1. Other roads get benches on both
                        // sides at every step.
                        if (!quartered || (seat & 1) == (side > 0 ? 1 : 0))
                            Plant(CityPropKind.Bench, 1, edge.X - .5f, edge.Y - .5f, 0f);
                        // Green roads get poplars, roads whose id is a multiple of 4 get birches,
                        // and the rest get round trees.
                        var kind = green ? CityPropKind.TreePoplar
                            : (way.Road.Id & 3) == 0 ? CityPropKind.TreeBirch : CityPropKind.TreeRound;
                        // Two trees per 17-unit step, at 4.25 and 12.75 past s, and none within 2
                        // of the way's end.
                        foreach (var place in new[] { .25f, .75f })
                        {
                            var along = s + 17f * place;
                            if (along >= way.Length - 2f) continue;
                            var there = way.Tangent(along);
                            // On green roads the trees stand on the bench line (`HalfRoad` + 1),
                            // and elsewhere at `Half` + 1.5.
                            var kerb = way.Point(along) + new Vector2(-there.Y, there.X) * side
                                * (green ? way.HalfRoad + 1f : way.Half + 1.5f);
                            // A street tree is recorded only when planting succeeds on a green
                            // road. `Props[^1]` is then the prop that `Plant` has just appended.
                            if (Plant(kind, 0, kerb.X, kerb.Y, 2f) && green)
                            {
                                _plan.StreetTrees.Add(new CityStarterStreetTree(_plan.Props[^1], way.Road));
                            }
                        }
                        // About one side in five per step gets a bush, set just inside the way's
                        // half width.
                        if (Next() < .22f)
                        {
                            var b = at + offset * (way.Half - .6f);
                            Plant(CityPropKind.Bush, 0, b.X, b.Y, 0f);
                        }
                    }
                    // `seat` counts steps, not sides, so both sides of one step share the same
                    // parity.
                    seat++;
                }
            }
        }
    }
}
