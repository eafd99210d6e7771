/*
 * Places building models into a bay city plan and runs the generation stages in order. Free tests
 * a footprint against earlier reservations, nearby roads and wet ground. Put anchors a model's
 * extent on the stud grid, rejects photo-zone and road-level conflicts, reserves the box, shapes
 * the terrain under it, records the site and counts its use. PutMiddle centres a model on an
 * offset from the map centre. Front walks along a road and uses Pick, Dress and Put to line it
 * with buildings. Steps lays land and streets before the building stages and sets the plan's
 * ground only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public static partial class CityStarter
{
    private sealed partial class BayComposer
    {
        /// <summary>
        /// Reports whether a world-space box can hold a building. Unless overWater is set, five
        /// points are sampled: four corners and the centre. The far corners are moved 0.1 inward so
        /// that the sample lands inside the box instead of on its exclusive edge.
        /// </summary>
        private bool Free(float x0, float z0, float x1, float z1,
            bool overWater, float roadMargin = 1f)
        {
            bool Wet(float x, float z)
            {
                // A cell counts as wet when its water level lies above its ground height.
                var c = CellAtWorld(x, z);
                return c.Water > c.Height;
            }

            // A footprint reserved by an earlier orb can never be claimed by one
            // added later, and a road may not run through a building.
            if (Taken(x0, z0, x1, z1) || RoadNear(x0, z0, x1, z1, roadMargin))
            {
                return false;
            }
            if (!overWater)
            {
                if (Wet(x0, z0) || Wet(x1 - 0.1f, z0) || Wet(x0, z1 - 0.1f)
                    || Wet(x1 - 0.1f, z1 - 0.1f) || Wet((x0 + x1) * 0.5f, (z0 + z1) * 0.5f))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries to place a model at world position x0,z0 with the given quarter turns. It fails
        /// without side effects if the site cap or the remaining room is used up, the model has no
        /// extent, the box enters the photo room, or the footprint is not free. The origin is
        /// snapped so that the model's low extent corner starts near x0,z0. For example, if lo.X is
        /// -2, hi.X is 4 and x0 is 10, then ox is StudUp(12), which gives a footprint from 10 to 16
        /// when 12 is already on the grid.
        /// </summary>
        private bool Put(string model, int turns, float x0, float z0, CityStarterDistrict district,
            int? height = null, float? originY = null, bool overWater = false, float roadMargin = 1f)
        {
            if (_plan.Sites.Count >= MostSites || _room <= 0 || !Extent(model, turns, out var lo, out var hi))
            {
                return false;
            }
            float ox = StudUp(x0 - lo.X);
            float oz = StudUp(z0 - lo.Z);
            float x1 = ox + lo.X, z1 = oz + lo.Z, x2 = ox + hi.X, z2 = oz + hi.Z;
            // Only districts at or after MorningColumns in the enum are tested. The footprint is
            // shifted by CentreF because InPhotoRoom works in centre-relative coordinates.
            var photoDistrict = district >= CityStarterDistrict.MorningColumns;
            var photoFootprint = photoDistrict && InPhotoRoom(x1 - CentreF, z1 - CentreF, x2 - CentreF, z2 - CentreF);
            if (photoDistrict && photoFootprint)
            {
                // The LEGO photo studio is a protected priority zone. Core
                // districts, covers and quarter buildings may not substitute.
                return false;
            }
            if (!Free(x1, z1, x2, z2, overWater, roadMargin))
            {
                return false;
            }
            // With no explicit height, the ground level is read at the footprint's centre.
            int h = height ?? HeightAt((x1 + x2) * 0.5f - CentreF, (z1 + z2) * 0.5f - CentreF);
            if (originY is null)
            {
                // When the model sits on the terrain, the placement fails if any road cell under
                // the footprint lies at a level other than h. The far edges are pulled in by 0.01
                // so that a box ending exactly on a cell boundary does not claim the next cell.
                for (int gz = CellOf(z1); gz <= CellOf(z2 - 0.01f); gz++)
                {
                    for (int gx = CellOf(x1); gx <= CellOf(x2 - 0.01f); gx++)
                    {
                        var t = TagAt(gx, gz);
                        if (t is TagRoad
                            && _land.CellAt(gx, gz).Height != h)
                        {
                            return false;
                        }
                    }
                }
            }
            // The box is reserved before the terrain is edited, so later Free checks see it.
            AddBox(x1, z1, x2, z2);
            if (originY is null) Pad(x1, z1, x2, z2, h);
            else
            {
                // A pedestal belongs to the underlying terrain, even when the
                // house above it can extend over water.
                int floor = (int)MathF.Floor(originY.Value + lo.Y) - 1;
                for (int gz = CellOf(z1); gz <= CellOf(z2 - 0.01f); gz++)
                {
                    for (int gx = CellOf(x1); gx <= CellOf(x2 - 0.01f); gx++)
                    {
                        var c = _land.CellAt(gx, gz);
                        if (c.Height > floor) Set(gx, gz, floor, CityGround.Sand, Sea);
                    }
                }
            }
            // _room is the number of placements still allowed, and it is counted down only on
            // success.
            _room--;
            // Without an explicit origin, the Y value is h + 1 - lo.Y, so the model's lowest point
            // rests one unit above ground level h. Turns are reduced to 0 to 3, so 5 is stored as
            // 1.
            _plan.Sites.Add(new(model, new Vector3(ox, originY is { } origin ? origin : h + 1 - lo.Y, oz),
                turns & 3, district));
            var source = CityModelVariants.SourceOf(model);
            // Use is counted per source model, so coloured and mirrored variants draw on the same
            // copy budget that Pick checks.
            _used[source] = _used.GetValueOrDefault(source) + 1;
            return true;
        }

        /// <summary>
        /// Converts a centre-relative point u,v into the low corner of a footprint centred on it.
        /// For example, a model 10 wide at u 0 starts at CentreF - 5. The turn comes from the
        /// facing.
        /// </summary>
        private bool PutMiddle(string model, int facing, float u, float v,
            CityStarterDistrict district, int? height = null, bool overWater = false)
        {
            int turns = TurnFor(model, facing);
            if (!Extent(model, turns, out var lo, out var hi))
            {
                return false;
            }
            return Put(model, turns,
                CentreF + u - (hi.X - lo.X) * 0.5f,
                CentreF + v - (hi.Z - lo.Z) * 0.5f,
                district, height, overWater: overWater);
        }

        // Colour and mirroring are imported variants, not catalogue files. The
        // same palette never appears back to back.
        private string Dress(string model, float colour, float mirror)
        {
            // A palette is applied with probability colour, and chosen stays null otherwise.
            string? chosen = null;
            if (Next() < colour)
            {
                var palettes = CityModelVariants.Palettes;
                chosen = palettes[Next(palettes.Count)];
                // A repeat of the last palette is replaced by the one three places further on,
                // wrapping modulo the palette count.
                if (chosen == _lastPalette)
                {
                    chosen = palettes[(Array.IndexOf(BayStreetPalettes, chosen) + 3)
                        % palettes.Count];
                }
            }
            // An uncoloured building also resets the last palette, so the no-repeat rule applies
            // only to neighbours that are next to each other.
            _lastPalette = chosen;
            return CityModelVariants.Compose(model, chosen,
                Next() < mirror && CityModelVariants.MayMirror(model));
        }

        /// <summary>
        /// Chooses the lowest-scoring model from the palette that is not the previous pick, not
        /// already tried at this spot, still under its copy limit, and fits within maxWidth along
        /// the road and maxDepth away from it. Width and depth are returned along the world axes.
        /// It returns false when nothing qualifies.
        /// </summary>
        private bool Pick((string Model, int Copies)[] palette, int facing,
            float maxWidth, float maxDepth, float want,
            HashSet<string> tried, string? previous,
            out string model, out int turns, out float width, out float depth,
            float chance = 12f)
        {
            model = null!;
            turns = 0;
            width = depth = 0;
            float best = float.MaxValue;
            foreach (var (name, copies) in palette)
            {
                if (name == previous || tried.Contains(name)
                    || _used.GetValueOrDefault(name) >= copies)
                {
                    continue;
                }
                var t = TurnFor(name, facing);
                if (!Extent(name, t, out var lo, out var hi))
                {
                    continue;
                }
                float w = hi.X - lo.X, d = hi.Z - lo.Z;
                // For facings 0 and 2 the road runs along X, so the world width is the frontage.
                // For facings 1 and 3 the two are swapped.
                float w2 = (facing is 0 or 2) ? w : d, d2 = (facing is 0 or 2) ? d : w;
                if (w2 > maxWidth || d2 > maxDepth)
                {
                    continue;
                }
                // The score is the distance from the wanted height plus random noise of up to
                // chance. For example, with a wanted height of 12, models of heights 10 and 14
                // both score 2 plus noise. With no wanted height, the score is pure noise in the
                // range 0 to 1.
                float score = (float.IsNaN(want) ? 0 : MathF.Abs(hi.Y - lo.Y - want))
                    + Next() * (float.IsNaN(want) ? 1f : chance);
                if (score < best)
                {
                    best = score;
                    model = name;
                    turns = t;
                    width = w;
                    depth = d;
                }
            }
            return model != null;
        }

        /// <summary>
        /// Lines one side of a way with buildings from distance from up to the smaller of to and
        /// length minus 8, and returns how many were placed. At each sample it tries up to eight
        /// different models. Each model is moved back from the road edge in steps of 0.5 until it
        /// fits, up to maxPush.
        /// </summary>
        private int Front(Way way, int side, (string, int)[] palette, CityStarterDistrict district,
            float from = 8f, float to = float.MaxValue, float setback = 0.6f, float gap = 0.5f,
            float maxDepth = 40f, Func<Vector2, float> wanted = null!, float spareGap = 0f,
            float maxPush = 8f, float colour = 0f, float mirror = 0f)
        {
            int n = 0;
            string? previous = null;
            var tried = new HashSet<string>();
            for (float d = from, end = MathF.Min(to, way.Length - 8); d < end;)
            {
                var sample = way.Point(d);
                var tangent = way.Tangent(d);
                // The side value (plus or minus 1) flips the normal to the other side of the road.
                // The building faces back toward the road, and toward is the direction in which it
                // is moved back.
                var left = new Vector2(-tangent.Y, tangent.X) * side;
                int facing = Facing(-left);
                var toward = -FacingWay(facing);
                bool placed = false;
                tried.Clear();
                for (int pick = 0; pick < 8 && !placed; pick++)
                {
                    float want = wanted != null ? wanted(sample - new Vector2(CentreF, CentreF)) : float.NaN;
                    if (!Pick(palette, facing, 120f, maxDepth, want, tried, previous,
                            out var model, out var turns, out float width, out float depth))
                    {
                        break;
                    }
                    tried.Add(model);
                    var wall = sample + left * (way.Half + setback);
                    for (float push = 0; push <= maxPush && !placed; push += 0.5f)
                    {
                        var pos = wall + toward * push;
                        // The model is anchored at the wall point according to its facing. Facings
                        // 1 and 3 put the wall at the footprint's high or low X edge. Facing 0
                        // starts and facing 2 ends the footprint in Z at the wall. In the other
                        // axis the footprint is centred.
                        float x = facing switch { 1 => pos.X - width, 3 => pos.X, _ => pos.X - width * 0.5f };
                        float z = facing switch { 0 => pos.Y, 2 => pos.Y - depth, _ => pos.Y - depth * 0.5f };
                        // The test box is half a unit larger on every side, which keeps a gap
                        // between neighbours.
                        if (!Free(x - 0.5f, z - 0.5f, x + width + 0.5f, z + depth + 0.5f, false))
                        {
                            continue;
                        }
                        // The ground level is taken at the road sample, so the building sits at
                        // street level rather than at the level behind it.
                        int h = HeightAt(sample.X - CentreF, sample.Y - CentreF);
                        var dress = Variable(model) ? Dress(model, colour, mirror) : model;
                        if (Put(dress, turns, x, z, district, h))
                        {
                            placed = true;
                            n++;
                            previous = model;
                            // The footprint's length along the road is projected on the tangent.
                            // For example, with tangent (1,0) and width 10 the advance is 10, so d
                            // grows by 5 + gap + spare noise, and then by another 5 (half the
                            // advance, capped at 8).
                            float advance = MathF.Abs(tangent.X) * width
                                + MathF.Abs(tangent.Y) * depth;
                            d += advance * 0.5f + gap + Next() * spareGap;
                            d += MathF.Min(advance * 0.5f, 8f);
                        }
                    }
                }
                // After a spot where nothing fits, the walk moves on 3 units.
                d += placed ? 0 : 3;
            }
            return n;
        }

        // Extent-fit placements (Skyline, North Town, the Quarters) must not
        // colour-compose the paint-variants a trade set's Use names by name:
        // the family match would recolour them again when the city is built.
        private static bool Variable(string model) =>
            !model.StartsWith("tover-", StringComparison.Ordinal)
            && !model.StartsWith("harryset-", StringComparison.Ordinal)
            && !model.StartsWith("disneyset-", StringComparison.Ordinal);
        public CityStarterPlan Plan => _plan;

        /// <summary>
        /// This is a lazy iterator, so no stage runs until it is enumerated. Each yielded label
        /// marks a completed batch. The terrain edit starts before any stage, and the plan's ground
        /// is assigned only after the final stage, so enumeration must run to the end.
        /// </summary>
        public IEnumerable<string> Steps()
        {
            _edit = _land.BeginEdit();
            Land();
            QuarterLand();
            yield return "land";
            Streets();
            QuarterStreets();
            yield return "streets";
            Landmarks();
            QuarterLandmarks();
            Harbour();
            Downtown();
            OldTown();
            PhotoPlace();
            yield return "town";
            Homes();
            Hillside();
            Quarters();
            Infill();
            yield return "quarters";
            Countryside();
            Parked();
            Paths();
            CastleSlope();
            yield return "country";
            Ground();
            yield return "ground";
            Furniture();
            yield return "furniture";
            GardenDetails();
            yield return "garden details";
            Greenery();
            yield return "green";
            _plan.Ground = _land;
        }

        /// <summary>
        /// Builds the fixed road network in centre-relative coordinates. Each call gives a start,
        /// an end, an optional middle point, a flag that only the avenues set, and two optional
        /// integers. Roads share endpoints to form junctions. For example, the first avenue ends at
        /// 0,-36, where the second begins. Both quays start at 28,-126, the second avenue's end,
        /// and the ring is added around the skyline centre.
        /// </summary>
        private void Streets()
        {
            _avenue0 = Road(CityRoadKind.Avenue, 0f, 48f, 0f, -36f, null, null, true, 35, 35);
            _avenue1 = Road(CityRoadKind.Avenue, 0f, -36f, 28f, -126f, 0f, -90f, true, 35, 35);
            _avenue2 = Road(CityRoadKind.Avenue, 0f, 48f, -40f, 142f, 0f, 100f, true, 35, 35);
            _quayW = Road(CityRoadKind.Street, 28f, -126f, -136f, -122f, -54f, -112f, false, 35, 35);
            _quayE = Road(CityRoadKind.Street, 28f, -126f, 196f, -134f, 112f, -120f, false, 35, 35);
            _eastN = Road(CityRoadKind.Street, 196f, -134f, 186f, 24f, 206f, -56f, false, 35, 35);
            _eastS = Road(CityRoadKind.Street, 186f, 24f, 160f, 172f, 178f, 104f, false, 35, 35);
            _diag1 = Road(CityRoadKind.Street, 0f, -26f, 72f, -66f, null, null, false, 35, 35);
            _diag2 = Road(CityRoadKind.Street, 72f, -66f, 136f, -128f, null, null, false, 35, 35);
            _cross1 = Road(CityRoadKind.Street, 72f, -66f, 190f, -34f, 128f, -34f, false, 35, 35);
            _cross2 = Road(CityRoadKind.Street, 72f, -66f, 76f, 34f, 60f, -18f, false, 35, 35);
            _south1 = Road(CityRoadKind.Street, 0f, 36f, 186f, 24f, 84f, 18f, false, 35, 35);
            _lower1 = Road(CityRoadKind.Street, -40f, 142f, 160f, 172f, 62f, 176f, false, 35, 35);
            _parkN = Road(CityRoadKind.Street, -136f, -122f, -118f, -12f, -146f, -74f, false, 35, 35);
            _parkS = Road(CityRoadKind.Street, -118f, -12f, -52f, 152f, -136f, 86f, false, 35, 35);
            _lower2 = Road(CityRoadKind.Street, -52f, 152f, -40f, 142f, null, null, false, 35, 35);
            _west1 = Road(CityRoadKind.Street, 0f, -72f, -128f, -72f, -64f, -102f, false, 35, 35);
            _west2 = Road(CityRoadKind.Street, 0f, -16f, -118f, -12f, -60f, -38f, false, 35, 35);
            _bizLink = Road(CityRoadKind.Street, -136f, -122f, -286f, -112f, -212f, -132f, false, 35, null);
            Road(CityRoadKind.Street, -132f, -123f, -132f, -145f, null, null, false, 35, 40);
            _ringBiz = Ring(BaySkylineU, BaySkylineV, 22);
            _spoke1 = Road(CityRoadKind.Street, -286f, -112f, -364f, -196f, null, null, false, null, null);
            _spoke2 = Road(CityRoadKind.Street, -381f, -197f, -476f, -116f, null, null, false, null, null);
            _spoke3 = Road(CityRoadKind.Street, -380f, -214f, -470f, -296f, null, null, false, null, null);
            _spoke4 = Road(CityRoadKind.Street, -363f, -213f, -304f, -292f, null, null, false, null, null);
            _outer1 = Road(CityRoadKind.Street, -286f, -112f, -476f, -116f, -384f, -82f, false, null, null);
            _outer2 = Road(CityRoadKind.Street, -476f, -116f, -470f, -296f, -514f, -204f, false, null, null);
            _outer3 = Road(CityRoadKind.Street, -470f, -296f, -304f, -292f, -386f, -336f, false, null, null);
            _outer4 = Road(CityRoadKind.Street, -304f, -292f, -286f, -112f, -256f, -196f, false, null, null);
            _hillLink = Road(CityRoadKind.Street, -476f, -116f, -540f, -56f, -500f, -74f, false, null, 47);
            _rowA = Road(CityRoadKind.Street, -516f, -244f, -512f, 132f, -566f, -56f, false, 47, 47);
            _rowB = Road(CityRoadKind.Street, -604f, -254f, -604f, 136f, -650f, -58f, false, 64, 64);
            _rowC = Road(CityRoadKind.Street, -694f, -240f, -690f, 110f, -738f, -62f, false, 82, 82);
            _switch1 = Road(CityRoadKind.Street, -512f, 132f, -604f, 136f, -556f, 178f, false, 47, 64);
            _switch2 = Road(CityRoadKind.Street, -604f, -254f, -694f, -240f, -652f, -296f, false, 64, 82);
            _lane1 = Road(CityRoadKind.Street, -40f, 142f, -108f, 232f, -44f, 196f, false, null, null);
            _lane2 = Road(CityRoadKind.Street, -108f, 232f, -330f, 220f, -214f, 186f, false, null, null);
            _lane3 = Road(CityRoadKind.Street, -108f, 232f, -122f, 356f, -140f, 296f, false, null, null);
            _lane4 = Road(CityRoadKind.Street, -122f, 356f, -370f, 330f, -240f, 298f, false, null, null);
            _lane5 = Road(CityRoadKind.Street, -330f, 220f, -370f, 330f, -378f, 270f, false, null, null);
            _lane6 = Road(CityRoadKind.Street, -214f, 210f, -226f, 322f, -196f, 262f, false, null, null);
            _lane7 = Road(CityRoadKind.Street, -122f, 356f, -30f, 430f, -92f, 412f, false, null, null);
            _lower3 = Road(CityRoadKind.Street, -110f, 160f, -330f, 220f, -226f, 146f, false, null, null);
            _beach1 = Road(CityRoadKind.Street, 160f, 172f, 20f, 250f, 96f, 214f, false, null, null);
            _beach2 = Road(CityRoadKind.Street, 20f, 250f, -30f, 430f, -8f, 342f, false, null, null);
            _beachCross = Road(CityRoadKind.Street, -122f, 356f, -14f, 330f, -62f, 320f, false, null, null);
            _castle1 = Road(CityRoadKind.Street, -132f, -294f, -90f, -440f, -176f, -392f, false, 40, 64);
            _castle2 = Road(CityRoadKind.Street, -90f, -440f, 150f, -478f, 44f, -498f, false, 64, 84);
            _farmRoad = Road(CityRoadKind.Street, -370f, 330f, -640f, 300f, -500f, 372f, false, null, null);
        }
    }
}
