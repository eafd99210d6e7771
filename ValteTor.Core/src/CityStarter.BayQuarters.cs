/*
 * Lays out the middle quarters of a generated city by putting landmarks, street walls of
 * buildings, harbour quay and floating models, park paths and a regraded slope into a shared plan
 * and cell grid. Quarters runs the districts in a fixed order, and each one sets the shared _room
 * value before its Wall or Front calls. Because Wall checks Free before each Put, every quarter
 * builds only into space the earlier quarters left open. Wall walks a Way by arc length, picks a
 * model per spot and slides it back until it fits, while DressIn varies its colour. Terrain
 * helpers write cells through Set and Tag, and QuarterFinish sorts map points into paved or garden
 * areas with ellipses and rectangles.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using static ValteTor.Core.World;

namespace ValteTor.Core;

public static partial class CityStarter
{
    /// <summary>The middle third, between the Singel and Jodenbreestraat.</summary>
    private sealed partial class BayComposer
    {
        private static readonly (string, float, float)[] PhotoBackdrop =
        {
            ("10182", -213f, 146f),
            ("wijk-kantoorgroen", -209f, 107f),
            ("10224", -262f, 70f),
            ("10246", -233f, 150f),
            ("10232", -192f, 150f),
            ("10243", -243f, 189f),
            ("10185", -270f, 172f),
            ("10190", -288f, 175f),
            ("10270", -305f, 185f),
            ("10297", -322f, 190f),
            ("10251", -300f, 160f),
            ("10197", -335f, 160f),
        };

        /// <summary>
        /// Three of the eleven entries are TreeRound and three are Bush, so a draw by index from
        /// this array favours those kinds in that proportion.
        /// </summary>
        private static readonly CityPropKind[] GardenTrees =
        {
            CityPropKind.TreeRound, CityPropKind.TreeRound, CityPropKind.TreeRound, CityPropKind.TreeBirch,
            CityPropKind.TreeFruit, CityPropKind.TreeFir, CityPropKind.TreePoplar, CityPropKind.Bush,
            CityPropKind.Bush, CityPropKind.Bush, CityPropKind.TreeBlossom,
        };

        /// <summary>
        /// Ten entries, with TreeRound, TreeFir and Bush each listed twice, so an index draw picks
        /// each of those twice as often as a kind listed once.
        /// </summary>
        private static readonly CityPropKind[] ParkTrees =
        {
            CityPropKind.TreeRound, CityPropKind.TreeRound, CityPropKind.TreeBirch, CityPropKind.TreeFir,
            CityPropKind.TreeFir, CityPropKind.TreeAutumn, CityPropKind.Bush, CityPropKind.Bush,
            CityPropKind.TreeBlossom, CityPropKind.TreeWillow,
        };

        private static readonly CityPropKind[] BedFlowers =
        {
            CityPropKind.FlowerRed, CityPropKind.FlowerYellow, CityPropKind.FlowerWhite, CityPropKind.FlowerBlue,
            CityPropKind.Grass, CityPropKind.Bush, CityPropKind.Fern,
        };

        private static readonly CityPropKind[] Woods = { CityPropKind.TreeFir };

        /// <summary>
        /// Nine unit vectors spaced 20 degrees apart, from 10 to 170 degrees, covering the upper
        /// half circle without touching either end of it.
        /// </summary>
        private static readonly Vector2[] HalfRound =
        {
            new Vector2(0.98481f, 0.17365f),
            new Vector2(0.86603f, 0.5f),
            new Vector2(0.64279f, 0.76604f),
            new Vector2(0.34202f, 0.93969f),
            new Vector2(0f, 1f),
            new Vector2(-0.34202f, 0.93969f),
            new Vector2(-0.64279f, 0.76604f),
            new Vector2(-0.86603f, 0.5f),
            new Vector2(-0.98481f, 0.17365f),
        };

        /// <summary>
        /// Read in pairs, these sixteen values form a staircase: the second value holds over a span
        /// of the first and then rises over eight more units, for example 130 from 516 to 592, then
        /// 158 from 600 to 682.
        /// </summary>
        private static readonly float[] SouthQuay =
        {
            516f, 130f, 592f, 130f, 600f, 158f, 682f, 158f,
            690f, 186f, 770f, 186f, 778f, 206f, 830f, 206f,
        };

        /// <summary>
        /// Labelled buildings in their empty quarters. Before the walls, so the walls
        /// fill what is left.
        /// </summary>
        private void QuarterLandmarks()
        {
            Mark("zakenwijk-plein", 0, DamU, 494f, CityStarterDistrict.NorthShore);

            Mark("wijk-nationaal-museum", 2, DamU, 409f, CityStarterDistrict.NorthShore);

            // The square's centre is given in absolute coordinates, unlike PutStop, which adds
            // CentreF to its u and v.
            _plan.Spots.Add(new CityStarterSpot(CityStarterSpotKind.Square, new Vector2(7977f, 8686f), 24f));
        }

        /// <param name="maxPush">
        /// How far, in metres, past the bay's back line a building may be moved to find a free room.
        /// Pushing rather than dropping keeps the facade.
        /// </param>
        /// <param name="setback">
        /// How far, in metres, each building sits back from its pavement edge. A building that
        /// collides is slid further back, half a metre at a time, up to <paramref name="maxPush"/> m,
        /// to find a free room.
        /// </param>
        private int Wall(Way[] ways, int side, (string, int)[] palette, CityStarterDistrict district, float low, float high,
            string[] warm, string[] cool,
            float gap = 0.3f, float spareGap = 0f, float setback = 0.6f, float maxDepth = 22f, float maxPush = 10f,
            float colour = 0.75f, float mirror = 0.5f)
        {
            // done counts the buildings actually placed and is returned. run is how many more
            // buildings keep the current colour family and height; it starts at 0 so the first
            // spot rolls new values.
            var done = 0;
            var run = 0;
            // last and before hold the two most recent model ids. before is seeded into open at
            // each spot, and last goes to Pick, so both are passed in on every pick.
            string last = null, before = null;
            var open = new HashSet<string>();

            // heightly starts at low plus a Next() fraction of the range, then drifts by one step
            // each time a run ends.
            float heightly = low + Next() * (high - low);
            var block = warm;

            // run, block and heightly are not reset between ways, so a run of colour and height
            // can carry from the end of one way into the start of the next.
            foreach (var way in ways)
            {
                // s is arc length along the way. Sampling starts 3 m in and stops 3 m before the
                // end, which keeps buildings off the way's ends.
                var s = 3.0f;
                while (s < way.Length - 3f)
                {
                    if (run <= 0)
                    {
                        // A run lasts 3 + Next(4) buildings. The warm family is chosen with a 0.6
                        // chance. Height then steps 30% of the range up or down and is clamped:
                        // with low 10 and high 20 the step is 3, so 19 stepping up gives 22, which
                        // is clamped to 20.
                        run = 3 + Next(4);
                        block = Next() < 0.6f ? warm : cool;
                        heightly = Math.Clamp(heightly + (Next() < 0.5f ? -1 : 1) * (high - low) * 0.3f, low, high);
                    }

                    var p = way.Point(s);
                    var t = way.Tangent(s);
                    // (-t.Y, t.X) is the left normal of the tangent. Multiplying by side puts side
                    // 1 and side -1 on opposite banks of the same way. The building faces back
                    // along -n toward the way.
                    var n = new Vector2(-t.Y, t.X) * side;
                    int facing = Facing(-n);
                    // push is the negated FacingWay of that facing, and the inner loop moves the
                    // anchor along it by extra metres.
                    var push = -FacingWay(facing);

                    var placed = false;
                    // open is cleared for each new spot, so ids tried at an earlier spot do not
                    // carry over.
                    open.Clear();
                    if (before != null) open.Add(before);

                    // Up to 8 model picks are tried per spot. If Pick reports nothing, the spot is
                    // abandoned at once.
                    for (var tries = 0; tries < 8 && !placed; tries++)
                    {
                        if (!Pick(palette, facing, 120f, maxDepth, heightly, open, last,
                            out var id, out var series, out var w, out var d, 3f)) break;
                        // The picked id joins open before its positions are tried, so a later try
                        // at this spot passes it to Pick as well.
                        open.Add(id);

                        // back lies on the pavement edge (way.Half from the centre line) plus the
                        // setback.
                        var back = p + n * (way.Half + setback);
                        // With the default maxPush of 10, this tries 21 anchors, from 0 to 10 m in
                        // 0.5 m steps.
                        for (var extra = 0f; extra <= maxPush && !placed; extra += 0.5f)
                        {
                            var c = back + push * extra;
                            // ox and oz turn the anchor into the footprint's minimum corner.
                            // Facing 1 extends the footprint in -X from the anchor, facing 3 in
                            // +X, and other facings centre it on X. For example, facing 1 with c.X
                            // 100 and w 8 gives ox 92, so the footprint spans 92 to 100.
                            float ox = facing switch
                            {
                                1 => c.X - w,
                                3 => c.X,
                                _ => c.X - w * 0.5f,
                            };
                            float oz = facing switch
                            {
                                0 => c.Y,
                                2 => c.Y - d,
                                _ => c.Y - d * 0.5f,
                            };
                            // InPhotoRoom takes centre-relative coordinates, so CentreF is
                            // subtracted. Free is checked with a 0.5 m margin on every side of the
                            // footprint.
                            if (InPhotoRoom(ox - CentreF, oz - CentreF, ox + w - CentreF, oz + d - CentreF)) continue;
                            if (!Free(ox - 0.5f, oz - 0.5f, ox + w + 0.5f, oz + d + 0.5f, false)) continue;

                            // The floor height is sampled at the pavement point p, not under the
                            // building, so the building sits at street level.
                            var floor = HeightAt(p.X - CentreF, p.Y - CentreF);
                            // Only models that pass Variable are recoloured or mirrored; any other
                            // model is put under its own id.
                            var chosen = Variable(id) ? DressIn(block, id, colour, mirror) : id;
                            // A refused Put moves on to the next push offset rather than to the
                            // next model.
                            if (!Put(chosen, series, ox, oz, district, floor))
                            {
                                continue;
                            }

                            // Setting placed ends both the push loop and the tries loop. The pick
                            // history then shifts: before takes the old last.
                            placed = true;
                            done++;
                            run--;
                            before = last;
                            last = id;

                            // Footprint along the pavement's own line, so the next one only
                            // needs the wall's between-building gap.
                            var along = MathF.Abs(t.X) * w + MathF.Abs(t.Y) * d;
                            s += along + gap + Next() * spareGap;
                        }
                    }

                    // When no model fits anywhere, the walk steps 2.5 m and tries again, so one
                    // blocked spot does not end the wall.
                    if (!placed) s += 2.5f;
                }
            }

            return done;
        }

        /// <summary>
        /// One cube colour to start a frontage, or null for the model's own facade. It
        /// never repeats the last - a street is a variation, not a wash.
        /// </summary>
        private string DressIn(string[] family, string model, float colour, float mirror)
        {
            // A null palette is passed to Compose when the colour roll fails.
            string palette = null;
            if (Next() < colour)
            {
                palette = family[Next(family.Length)];
                // A repeat of the last palette is bumped to the next entry, wrapping around: in a
                // family of three, a repeat at index 2 becomes index 0.
                if (palette == _lastPalette) palette = family[(Array.IndexOf(family, palette) + 1) % family.Length];
            }
            // _lastPalette is stored even when it is null, so after an uncoloured building any
            // colour may follow.
            _lastPalette = palette;
            // A mirrored variant is requested only when the mirror roll passes and MayMirror
            // allows it for this model.
            return CityModelVariants.Compose(model, palette, Next() < mirror && CityModelVariants.MayMirror(model));
        }

        private void Quarters()
        {
            // The order matters: each quarter's Wall and Front calls see the buildings placed by
            // the quarters before it.
            Canals();
            SouthHarbour();
            Works();
            HillQuarter();
            ParkEdge();
            NorthShore();
            Slope();
            // After the last quarter, _room is left at int.MaxValue for whatever code runs next.
            _room = int.MaxValue;
        }

        /// <summary>
        /// First, while every room is still free.
        /// </summary>
        private void Canals()
        {
            _room = 136;

            // The stop is put before the walls, so its footprint is already taken when the houses
            // fill in around it.
            PutStop("wijk-metro", 3, -157f, 533f, CityStarterDistrict.Canals);

            // Side 1 or -1 chooses which bank of each way is built. The two numbers are the low
            // and high bounds for heightly.
            Wall(_inner1, 1, CanalHouses, CityStarterDistrict.Canals, 10f, 20f,
                CanalWarm, CanalCool);

            Wall(_outer1a, -1, CanalHouses, CityStarterDistrict.Canals, 10f, 20f,
                CanalWarm, CanalCool);

            Wall(_dam, -1, CanalHouses, CityStarterDistrict.Canals,
                12f, 22f, CanalWarm, CanalCool);

            Wall(_inner2, 1, CanalHouses, CityStarterDistrict.Canals,
                9f, 18f, CanalWarm, CanalCool);

            Wall(_outer2a, -1, CanalHouses, CityStarterDistrict.Canals, 9f, 18f, CanalWarm, CanalCool);

            // spareGap adds up to 1 m of random extra gap after each house along the Singel.
            Wall(_singel, 1, CanalHouses, CityStarterDistrict.Canals,
                8f, 14f, CanalWarm, CanalCool,
                spareGap: 1f);
        }

        private void SouthHarbour()
        {
            _room = HarbourRoom;

            foreach (var (model, series, u, v) in SouthQuayModels)
            {
                // Models whose extent cannot be read are skipped. The extent gives depth as hi.Z -
                // lo.Z, which is used to centre the model on v.
                if (!Extent(model, series, out var lo, out var hi)) continue;
                // Quay models sit 0.5 m past SouthQuayAt(u) in X and are centred in Z on v.
                Put(model, series,
                    CentreF + SouthQuayAt(u) + 0.5f, CentreF + v - (hi.Z - lo.Z) * 0.5f,
                    CityStarterDistrict.HarbourQuarter);
            }

            foreach (var (model, series, u, v, lift) in SouthAfloat)
            {
                if (!Extent(model, series, out var lo, out var hi)) continue;

                // Afloat models are centred on (u, v) and float their lift above the canal water.
                Put(model, series,
                    CentreF + u - (hi.X - lo.X) * 0.5f, CentreF + v - (hi.Z - lo.Z) * 0.5f,
                    CityStarterDistrict.Canals, null, 35f + lift, true);
            }

            // The bar against Wijzonderweg.
            PutStop("wijk-metro", 1, 82f + 22f, 620f - 4f, CityStarterDistrict.HarbourQuarter);

            // Pieces yields the Way array that Wall walks; here two pieces are built as one wall
            // on side 1.
            Wall(Pieces(_hq1, _hq2), 1, HarbourRow, CityStarterDistrict.HarbourQuarter,
                6f, 14f, HarbourWarm, HarbourCool, spareGap: 1.5f);

            // Banks both ways.
            foreach (var flank in new[] { _hq3, _hq4, _hq5 })
                foreach (var a in new[] { 1, -1 })
                    Wall(Pieces(flank), a, HarbourRow, CityStarterDistrict.HarbourQuarter,
                        6f, 12f, HarbourWarm, HarbourCool, spareGap: 2f);

            // _works4 is walled here first, and Works later adds Front frontages along the same
            // way into whatever space remains.
            foreach (var a in new[] { 1, -1 })
                Wall(Pieces(_works4), a, HarbourRow, CityStarterDistrict.HarbourQuarter,
                    6f, 12f, HarbourWarm, HarbourCool, spareGap: 3f);
            Wall(Pieces(_northBank), -1, HarbourRow, CityStarterDistrict.HarbourQuarter,
                6f, 12f, HarbourWarm, HarbourCool, spareGap: 1f);
            Wall(Pieces(_southBank), 1, HarbourRow, CityStarterDistrict.HarbourQuarter,
                6f, 12f, HarbourWarm, HarbourCool, spareGap: 1f);
        }

        private void Works()
        {
            // Middle: the working harbour.
            _room = 26;
            // The ways are filled in the order _works2, _works3, _works1, both sides each, so
            // earlier ways claim contested space first.
            foreach (var way in new[] { _works2, _works3, _works1 })
                foreach (var a in new[] { 1, -1 })
                    Front(way, a,
                        WorkSets, CityStarterDistrict.Industry, 8f, WorksReach, 2f, 3f, 120f,
                        spareGap: 20f);

            // _works4 gets the same frontage after _room is switched back to HarbourRoom.
            _room = HarbourRoom;
            foreach (var way in new[] { _works4 })
                foreach (var a in new[] { 1, -1 })
                    Front(way, a, WorkSets, CityStarterDistrict.Industry, 8f, WorksReach, 2f, 3f, 120f,
                        spareGap: 20f);
        }

        private void HillQuarter()
        {
            // Hill houses use a 2 m gap and a 1.5 m setback, so rows are looser and sit further
            // from the road than the canal rows.
            _room = HillRoom;
            foreach (var way in _hill)
                foreach (var a in new[] { 1, -1 })
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.HillQuarter,
                        8f, 13f, HillWarm, HillCool,
                        gap: 2f, spareGap: 4f, setback: 1.5f, maxDepth: 22f,
                        colour: 0.7f);
        }

        private void ParkEdge()
        {
            _room = MiddleRoom;

            // The bar against the Wetering crossing.
            PutStop("wijk-metro", 1, -470f - 32f, 70f, CityStarterDistrict.ParkEdge);

            // Shops pair the canal warm colours with the hill cool colours.
            foreach (var way in new[] { _edge1, _edge2, _edge3 })
                foreach (var a in new[] { 1, -1 })
                    Wall(Pieces(way), a, EdgeShops, CityStarterDistrict.ParkEdge,
                        7f, 15f, CanalWarm, HillCool);

            foreach (var way in new[] { _edge4, _edge5 })
                foreach (var a in new[] { 1, -1 })
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.ParkEdge,
                        8f, 13f, HillWarm, HillCool);

            foreach (var way in new[] { _edge6, _edge7 })
                foreach (var a in new[] { 1, -1 })
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.ParkEdge,
                        8f, 13f, HillWarm, HillCool);

            // A small square against Overtoom.
            _plan.Spots.Add(new CityStarterSpot(CityStarterSpotKind.Square,
                new Vector2(7772f, 8276f), 16f));
        }

        private void NorthShore()
        {
            _room = 16;

            // The two sides of the same north ways differ: side 1 is taller and denser, while side
            // -1 uses lower heights, wider gaps and shallower models.
            Wall(Pieces(_north0, _north1), 1, ShoreHouses, CityStarterDistrict.NorthShore,
                6f, 10f, HarbourWarm, HarbourCool, gap: 0.5f, spareGap: 1.5f, maxDepth: 18f);
            Wall(Pieces(_north0, _north1), -1, ShoreHouses, CityStarterDistrict.NorthShore,
                5f, 8f, HarbourWarm, HarbourCool, gap: 1f, spareGap: 4f,
                maxDepth: 14f);
        }

        private void Slope()
        {
            foreach (var way in _slope)
                foreach (var a in new[] { 1, -1 })
                {
                    // _room is reset before each Wall call, which hands every side of every slope
                    // way the same MiddleRoom value.
                    _room = MiddleRoom;
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.HillQuarter,
                        8f, 13f, HillWarm, HillCool,
                        gap: 2f, spareGap: 5f, setback: 1.5f, maxDepth: 22f,
                        colour: 0.7f);
                }

            // The rim ranks behind the bank ranks.
            foreach (var way in _rim)
                foreach (var a in new[] { 1, -1 })
                {
                    // The rim ranks run after the slope ranks, use _room 4 and wider gaps, and
                    // fill only what the slope walls left free.
                    _room = 4;
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.HillQuarter,
                        8f, 13f, HillWarm, HillCool,
                        gap: 3f, spareGap: 6f, setback: 1.5f, maxDepth: 22f,
                        colour: 0.7f);
                }

            foreach (var way in new[] { _river1, _river2 })
                foreach (var a in new[] { 1, -1 })
                {
                    // River banks take shore houses and colours but are still counted in the
                    // NorthShore district.
                    _room = HarbourRoom;
                    Wall(Pieces(way), a, ShoreHouses, CityStarterDistrict.NorthShore,
                        6f, 10f, HarbourWarm, HarbourCool,
                        gap: 1f, spareGap: 3f, setback: 1.5f, maxDepth: 18f,
                        colour: 0.75f);
                }
        }

        /// <summary>
        /// Fill between the quarters, then the inner parks and their paths.
        /// </summary>
        private void Infill()
        {
            // Infill runs after the quarters, so its walls only take space none of them used.
            foreach (var way in new[] { _inner0 })
                foreach (var a in new[] { 1, -1 })
                {
                    _room = HillRoom;
                    Wall(Pieces(way), a, EdgeShops, CityStarterDistrict.Infill,
                        7f, 15f, CanalWarm, HarbourCool,
                        gap: 0.4f, spareGap: 0.8f, setback: 0.6f, maxDepth: 22f,
                        colour: 0.75f);
                }

            foreach (var way in new[] { _inner1b, _inner2b, _inner3, _inner4, _inner5, _inner6 })
                foreach (var a in new[] { 1, -1 })
                {
                    _room = HillRoom;
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.Infill,
                        8f, 13f, HillWarm, HarbourCool,
                        gap: 0.8f, spareGap: 2f, setback: 1f,
                        colour: 0.7f);
                }

            foreach (var way in new[] { _lane1, _lane2, _lower3, _lane4, _lane5, _lane7,
                                        _beach1, _beach2, _beachCross, _farmRoad })
                foreach (var a in new[] { 1, -1 })
                {
                    _room = MiddleRoom;
                    Wall(Pieces(way), a, HillHouses, CityStarterDistrict.Infill,
                        8f, 13f, HillWarm, HillCool, spareGap: 1.5f);
                }

            // Each inner park model gets a random facing from Next(4).
            foreach (var (model, u, v) in InnerParks) PutMiddle(model, Next(4), u, v, CityStarterDistrict.Infill);
            foreach (var (u0, v0, u1, v1, bu, bv) in InnerPaths) ParkPath(u0, v0, u1, v1, bu, bv);
        }

        /// <summary>
        /// A two-cell gravel path on a curve from (u0, v0) to (u1, v1), bent toward (bu, bv).
        /// Only dry, untagged cells are paved.
        /// </summary>
        private void ParkPath(float u0, float v0, float u1, float v1, float bu, float bv)
        {
            // Each path is a quadratic Bezier with control point c, sampled at 24 steps of t.
            var p0 = new Vector2(u0, v0);
            var c = new Vector2(bu, bv);
            var p2 = new Vector2(u1, v1);
            var prev = p0;
            for (var i = 1; i <= 24; i++)
            {
                var t = i / 24f;
                var u = 1f - t;
                var p = p0 * (u * u) + c * (2f * u * t) + p2 * (t * t);
                // Sub-samples sit less than 2 m apart, and j runs through both ends. For example,
                // a 5 m step gives steps 3, so samples fall every 1.67 m.
                var steps = (int)(Vector2.Distance(prev, p) / 2f) + 1;
                for (var j = 0; j <= steps; j++)
                {
                    var q = Vector2.Lerp(prev, p, j / (float)steps);
                    // A 2 by 2 block of cells, starting at q's cell, makes the path two cells
                    // wide.
                    for (var dz = 0; dz < 2; dz++)
                    for (var dx = 0; dx < 2; dx++)
                    {
                        int x = CellOf(CentreF + q.X) + dx, z = CellOf(CentreF + q.Y) + dz;
                        // Tagged cells and wet cells (water above ground) are left alone. Each
                        // paved cell is tagged 4, so later passes that skip tagged cells leave the
                        // gravel in place.
                        if (TagAt(x, z) != 0) continue;
                        var land = _land.CellAt(x, z);
                        if (land.Water > land.Height) continue;
                        Set(x, z, land.Height, CityGround.Gravel);
                        Tag(x, z, 4);
                    }
                }
                prev = p;
            }
        }

        /// <summary>
        /// Smooths the heights of a fixed rectangle, holding roads and water as anchors,
        /// and gives the rest its ground by grade and noise. This assigns no buildings,
        /// signs or trees.
        /// </summary>
        private void CastleSlope()
        {
            // The rectangle is fixed in absolute coordinates and converted to cell indices.
            int x0 = CellOf(8042f), x1 = CellOf(8422f), z0 = CellOf(7692f), z1 = CellOf(7907f);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            var before = new float[w * h];
            // Anchors are cells tagged 1 or 2 and wet cells; smoothing never moves them.
            var road = new bool[w * h];
            for (var row = 0; row < h; row++)
            {
                for (var col = 0; col < w; col++)
                {
                    var source = _land.CellAt(x0 + col, z0 + row);
                    before[row * w + col] = source.Height;
                    road[row * w + col] = TagAt(x0 + col, z0 + row) is 1 or 2
                        || source.Water > source.Height;
                }
            }

            var smooth = new float[w * h];
            // Fourteen passes of a 3 by 3 average, swapping buffers so that before always holds
            // the latest pass.
            for (var pass = 0; pass < 14; pass++)
            {
                for (var row = 0; row < h; row++)
                {
                    for (var col = 0; col < w; col++)
                    {
                        var i = row * w + col;
                        // Border cells are copied unchanged, which also keeps every neighbour
                        // index j inside the arrays.
                        if (road[i] || col == 0 || row == 0 || col == w - 1 || row == h - 1) { smooth[i] = before[i]; continue; }
                        float sum = 0, weight = 0;
                        for (var pz = -1; pz <= 1; pz++)
                            for (var px = -1; px <= 1; px++)
                            {
                                var j = i + pz * w + px;
                                // Wet anchors are left out of the average, so dry road heights
                                // pull their neighbours while water levels do not.
                                if (road[j] && _land.CellAt(x0 + col + px, z0 + row + pz).Water > _land.CellAt(x0 + col + px, z0 + row + pz).Height) continue;
                                sum += before[j]; weight++;
                            }
                        smooth[i] = weight > 0 ? sum / weight : before[i];
                    }
                }
                (before, smooth) = (smooth, before);
            }

            for (var row = 1; row < h - 1; row++)
            {
                for (var col = 1; col < w - 1; col++)
                {
                    var i = row * w + col;
                    int x = x0 + col, z = z0 + row;
                    // Anchor cells keep their height; only dry rock is repaved.
                    if (road[i])
                    {
                        var land = _land.CellAt(x, z);
                        if (land.Water <= land.Height && land.Ground == CityGround.Rock) Set(x, z, land.Height, CityGround.Paving);
                        continue;
                    }
                    // grade is half the larger central difference: with a left neighbour of 10 and
                    // a right of 13, grade is 1.5.
                    var grade = MathF.Max(MathF.Abs(before[i + 1] - before[i - 1]),
                                          MathF.Abs(before[i + w] - before[i - w])) * 0.5f;
                    // u and v are the cell's centre (x * 2 + 1), made relative to CentreF.
                    var u = x * 2 + 1 - CentreF; var v = z * 2 + 1 - CentreF;
                    var soil = _noise.Fractal(u, v, 3, 0.045f, 2f, 0.5f);
                    // Noise shifts the grade by up to ±0.8. For example, grade 1.5 with soil 0.7
                    // gives 1.82 and Rock, with soil 0.4 gives 1.34 and Earth, and below 1.3 soil
                    // above 0.56 gives DarkGrass.
                    var slope = grade + (soil - 0.5f) * 1.6f;
                    var ground = slope >= 1.75f ? CityGround.Rock : slope >= 1.3f ? CityGround.Earth
                        : soil > 0.56f ? CityGround.DarkGrass : CityGround.Grass;
                    Set(x, z, (int)MathF.Round(before[i]), ground);
                }
            }
        }

        private void PutStop(string model, int facing, float u, float v, CityStarterDistrict district)
        {
            // A stop spot of radius 8 is added only when the model is actually placed, at CentreF
            // plus its u, v.
            if (PutMiddle(model, facing, u, v, district))
                _plan.Spots.Add(new CityStarterSpot(CityStarterSpotKind.Stop,
                    new Vector2(CentreF + u, CentreF + v), 8f));
        }

        /// <summary>True inside a quarter with its own finish, paved or garden.</summary>
        private bool QuarterFinish(float u, float v, out Finish finish)
        {
            // Old returns the squared normalised distance from an ellipse centre; below 1 means
            // inside.
            float Old(float cu, float cv, float ru, float rv)
            {
                var x = (u - cu) / ru;
                var y = (v - cv) / rv;
                return x * x + y * y;
            }

            // Paved areas are tested first, so a point inside both a paved and a garden area
            // counts as paved.
            finish = Finish.Paved;
            if (Old(DamU, 590f, 345f, 190f) < 1f) return true;
            if (u > 40f && u < 262f && v > 500f && v < 816f) return true;
            if (Old(-430f, 70f, 84f, 172f) < 1f) return true;
            if (Old(-50f, -326f, 96f, 40f) < 1f) return true;
            if (Old(-150f, -470f, 60f, 90f) < 1f) return true;
            if (u > -500f && u < 60f && v > 736f && v < 880f) return true;

            // finish stays Garden even when the result is false.
            finish = Finish.Garden;
            return (u > 130f && u < 486f && v > -700f && v < -400f)
                || (u > -640f && u < -470f && v > 520f && v < 790f)
                || (u > -520f && u < -280f && v > -470f && v < -330f);
        }

        /// <summary>
        /// A polyline way with cumulative distances; Wall reads Half as the offset from the centre
        /// line to the pavement edge.
        /// </summary>
        private sealed class Way
        {
            public CityRoad Road;
            public Vector2[] Points;
            /// <summary>
            /// Along holds the running distance at each point and must rise in step with Points for
            /// the binary search in Point to work.
            /// </summary>
            public float[] Along;
            public float Length;
            public float Half;
            public float HalfRoad;

            public Vector2 Point(float s)
            {
                // s is clamped to the way, then a binary search finds the segment with Along[lo]
                // <= s < Along[hi]. A zero-length segment returns its first point.
                s = Math.Clamp(s, 0f, Length);
                int lo = 0, hi = Along.Length - 1;
                while (hi - lo > 1)
                {
                    var mid = (lo + hi) / 2;
                    if (Along[mid] <= s) lo = mid;
                    else hi = mid;
                }
                var span = Along[hi] - Along[lo];
                return Vector2.Lerp(Points[lo], Points[hi], span > 0f ? (s - Along[lo]) / span : 0f);
            }

            public Vector2 Tangent(float s)
            {
                // This is a central difference over 2 m. Near the ends the clamping in Point
                // shortens it, and a degenerate result falls back to UnitX.
                var d = Point(s + 1f) - Point(s - 1f);
                return d.LengthSquared() > 1e-6f ? Vector2.Normalize(d) : Vector2.UnitX;
            }
        }

        private readonly partial record struct Piece(Vector2 A, Vector2 B, float Half);
    }
}
