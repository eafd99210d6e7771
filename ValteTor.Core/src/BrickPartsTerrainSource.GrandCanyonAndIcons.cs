/*
 * Builds the brick parts for the Friends market and workshop and for three iconic sets (a castle,
 * a ship and a walled fort), and shapes the Grand Canyon terrain. Each canyon query turns a world
 * column into region-local coordinates at the column's centre. CanyonShapesWorld and
 * CanyonGroundAt then combine the rim distance (CanyonInside), the gorge around the winding river
 * (CanyonGorge), the lake (CanyonLake), the road and plot pad, and the easing into the town,
 * keeping the lowest of mesa and gorge. Colours and far blocks come from the CanyonStrata table by
 * height.
 */
using System;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    // The Friends market: four halls under awnings, each with a row of stalls, and a
    // flower bed either side.
    private void FriendsMarket(WorldAttractionSite s)
    {
        // Four halls, one for each pairing of x in {-15, 9} with z in {-14, 0}, each spanning x-5
        // to x+6 and z-4 to z+5 around that point.
        foreach (int x in new[] { -15, 9 })
        foreach (int z in new[] { -14, 0 })
        {
            // The western halls (x < 0) take colour 222 and the eastern ones 322.
            Room(s, x - 5, z - 4, x + 6, z + 5, x < 0 ? 222 : 322, false, 6);
            FriendsAwning(s, x - 5, x + 6, z + 5, 4.6);
            // i takes the values -3, -1, 1 and 3, giving four stalls per hall, each a brick capped
            // with a Bark plate.
            for (int i = -3; i <= 3; i += 2)
            {
                Part(s, "3003", 5, x + i, 1, z);
                Part(s, "3022", Bark, x + i, 1.6, z);
                // Two Apple 6141 pieces half a block apart sit on each stall top.
                foreach (double o in new[] { 0.0, 0.5 })
                    Part(s, "6141", Apple, x + i + o, 1.8, z + 0.25);
            }
        }
        // The two pillars at x = -4 and 4 flank the heart placed at (0, -20).
        foreach (int x in new[] { -4, 4 }) Pillar(s, x, -20, 9);
        FriendsHeart(s, 0, -20, 5.2);
        FriendsFlower(s, -20, 12);
        FriendsFlower(s, 19, 12);
    }

    // The Friends workshop under an awning, with two benches along the back wall and a
    // flower bed each end.
    private void FriendsWorkshop(WorldAttractionSite s)
    {
        // The row that follows puts 21 bricks at z = 3 and height 4.6, one every second block from
        // -20 to 20.
        Room(s, -20, -17, 21, 4, 1, true, 10);
        for (int x = -20; x < 21; x += 2)
            Part(s, "3001", 324, x, 4.6, 3);

        // Two benches along the back wall.
        foreach (int x in new[] { -13, 8 })
        {
            // Each bench is a raised floor from x-4 to x+5, held up by pillars at x-4 and x+3.
            Floor(s, x - 4, -12, x + 5, -9, 1, 2.2);
            foreach (int p in new[] { -4, 3 }) Pillar(s, x + p, -12, 2, 194);
            // Five bricks stacked from 2.2 to 4.6 form a post at x+3, and the Apple 3037 at 5.2
            // sits on top of it, one block over.
            for (int i = 0; i < 5; i++)
                Part(s, "3003", 26, x + 3, 2.2 + i * 0.6, -12);
            Part(s, "3037", Apple, x + 2, 5.2, -12);
        }

        // A short stone path in front.
        for (int x = 5; x <= 9; x++)
        {
            // Each path step is a plate and a 3062b piece. The extra tuple passed with the 3062b
            // piece is the path column (x, 0, 6).
            Part(s, "3022", 26, x, 0.8, 6, 0, BlockType.StoneBricks);
            Part(s, "3062b", 194, x + 0.25, 1, 6.25, 0, BlockType.StoneBricks, (x, 0, 6));
        }
        Part(s, "3003", Apple, 6, 1, 8, 0, BlockType.Marble);

        // The awning runs from -18 to 19 at height 6.4, and the heart at 7.6 sits above its
        // middle.
        FriendsAwning(s, -18, 19, 4, 6.4);
        FriendsHeart(s, 0, 3, 7.6);
        FriendsFlower(s, -20, 10);
        FriendsFlower(s, 20, 10);
    }

    // The river's centreline: straight near the mouth, winding further up the canyon.
    private static float CanyonRiverZ(float x)
    {
        // dist is how far west of the canyon's east end x lies. The weight stays 0 for the first
        // 30 blocks and rises with a smoothstep to 1 at 120. So the river keeps to CanyonMouthZ
        // near the mouth and can stray up to 74 blocks (46+21+7) further up. At dist 75 the raw
        // weight is 0.5, and the smoothstep keeps it at 0.5, so the sines count at half strength.
        float dist = CanyonX1 - x;
        float mouth = System.Math.Clamp((dist - 30f) / 90f, 0f, 1f);
        mouth = mouth * mouth * (3f - 2f * mouth);
        return CanyonMouthZ + mouth * (46f * System.MathF.Sin(dist * 0.0115f) + 21f * System.MathF.Sin(dist * 0.029f + 1.3f)
            + 7f * System.MathF.Sin(dist * 0.071f + 0.4f));
    }

    /// <summary>
    /// A central difference over two blocks gives the river's dz/dx at x, which CanyonGorge uses to
    /// measure distances across the channel.
    /// </summary>
    private static float CanyonRiverSlope(float x) => (CanyonRiverZ(x + 1f) - CanyonRiverZ(x - 1f)) * 0.5f;

    // The world rectangle the canyon's ground stretches over, with a margin around the walls.
    public static bool InGrandCanyonWorld(int x, int z)
    {
        // Adding 0.5 measures from the column's centre in region-local coordinates. Every canyon
        // function uses this same conversion.
        float lx = x - BrickRealTownPlan.OriginX + 0.5f;
        float lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        // The margin is 70 blocks on the west, north and south and only 12 on the east, where
        // GrandCanyonGround's eastern blend strip begins.
        return lx > CanyonX0 - 70f && lx < CanyonX1 + 12f && lz > CanyonZ0 - 70f && lz < CanyonZ1 + 70f;
    }

    // How far a column stands inside the canyon's rounded rim, with a noisy edge, and never
    // past the east foot.
    private static float CanyonInside(int x, int z, float lx, float lz)
    {
        // An exponent-4 superellipse centred at (CanyonX0+352, CanyonZ0+360) makes a rounded
        // square. u is 1 on the rim and 0 at the centre, so (1-u)*352 is roughly the distance
        // inward: 352 at the centre and 0 on the rim, before the noise.
        const float A = 352f, B = 360f;
        float dx = (lx - (CanyonX0 + A)) / A;
        float dz = (lz - (CanyonZ0 + B)) / B;
        float u = MathF.Pow(MathF.Pow(MathF.Abs(dx), 4f) + MathF.Pow(MathF.Abs(dz), 4f), 0.25f);
        float edge = (CanyonNoise.Fractal(x + 911, z - 377, 3, 0.0065f) - 0.5f) * 130f
            + (CanyonNoise.Fractal(x - 4127, z + 2203, 2, 0.02f) - 0.5f) * 30f;
        // Capping by the distance to the east foot keeps the result negative east of that foot,
        // however far the rounded shape would reach.
        return MathF.Min((1f - u) * MathF.Min(A, B) + edge, CanyonEastFoot(z, lz) - lx);
    }

    // The canyon's east edge: near the lake, except around the river mouth, where it runs
    // on further east.
    private static float CanyonEastFoot(int z, float lz)
    {
        // off follows a noisy line around CanyonLakeX but never lies west of CanyonX1-60.
        float off = MathF.Max(CanyonX1 - 60f, CanyonLakeX + (CanyonNoise.Fractal(4441f, z, 3, 0.009f) - 0.5f) * 80f);
        // near is 0 within 60 blocks (in z) of the river mouth and 1 beyond 90. Exactly on
        // CanyonMouthZ the foot moves out to CanyonX1+72, letting the gorge run east past the
        // lake.
        float near = System.Math.Clamp((MathF.Abs(lz - CanyonMouthZ) - 60f) / 30f, 0f, 1f);
        near = near * near * (3f - 2f * near);
        return off + (1f - near) * (CanyonX1 + 72f - off);
    }

    // How far a point is from the river's centreline, measured across it (so the gorge is the
    // same width whether the line is flat or climbing), the gorge's half-width there, and how
    // far the point is out of the canyon's head, where the gorge narrows.
    private static float CanyonGorge(int x, int z, float lx, float lz, out float half, out float head)
    {
        // off is the vertical gap to the centreline. Dividing it by sqrt(1+slope²) turns it into
        // the perpendicular distance: where the slope is 1, a gap of 14 gives about 9.9 across.
        float off = lz - CanyonRiverZ(lx);
        float slope = CanyonRiverSlope(lx);
        float across = MathF.Abs(off) / MathF.Sqrt(1f + slope * slope)
            + (CanyonNoise.Fractal(x * 1.3f + 71f, z * 1.3f + 4313f, 3, 0.02f) - 0.5f) * 10f;
        // The half-width is 62 plus up to 34 times a slow noise. Over the last 80 blocks before
        // CanyonX1 it shrinks to 0.7 of that, and it holds at 0.7 for the final 56.
        half = 62f + 34f * CanyonNoise.Fractal(lx * 0.5f + 3001f, 77f, 2, 0.004f);
        half *= System.Math.Clamp((CanyonX1 - lx) / 80f, 0.7f, 1f);
        // head is 0 west of CanyonX0+90 and reaches 1 at CanyonX0+250. The half-width never drops
        // below a fifth of its value, while CanyonGroundAt drops the gorge entirely where head is
        // 0.
        head = System.Math.Clamp((lx - (CanyonX0 + 90f)) / 160f, 0f, 1f);
        head = head * head * (3f - 2f * head);
        half *= MathF.Max(0.2f, head);
        return across;
    }

    // How far a point is outside the lake's ragged shore; negative in the water.
    private static float CanyonLake(int x, int z, float lx, float lz)
    {
        // A circle of radius 26 around (CanyonLakeX, CanyonMouthZ), with its shore pushed in or
        // out by a noise scaled by 8.
        return MathF.Sqrt((lx - CanyonLakeX) * (lx - CanyonLakeX) + (lz - CanyonMouthZ) * (lz - CanyonMouthZ))
            - 26f - (CanyonNoise.Fractal(x * 2 + 17, z * 2 - 33, 2, 0.05f) - 0.5f) * 8f;
    }

    // Whether a column belongs to the canyon: inside the walls, or east of them along the
    // gorge or by the lake, never in a town region.
    public static bool CanyonShapesWorld(int x, int z)
    {
        // The cheap rectangle check and the town-region lookup reject a column before any noise is
        // sampled.
        if (!InGrandCanyonWorld(x, z) || BrickRealTownPlan.RegionAtWorld(x, z) >= 0) return false;
        float lx = x - BrickRealTownPlan.OriginX + 0.5f;
        float lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (CanyonInside(x, z, lx, lz) >= 0f) return true;
        float g = CanyonGorge(x, z, lx, lz, out float half, out float _);
        // East of CanyonX1-4, a column belongs to the canyon only inside the gorge's half-width or
        // within 8 blocks of the lake shore.
        return lx >= CanyonX1 - 4f && (g < half || CanyonLake(x, z, lx, lz) < 8f);
    }

    // The rounded ground height of a canyon column, or null where the canyon leaves the
    // ground alone. Just east of the canyon the ground eases from the canyon's edge back
    // to the landscape.
    private static int? GrandCanyonGround(int x, int z, int landscape)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f;
        float lz = z - BrickRealTownPlan.OriginZ + 0.5f;

        // A strip 30 blocks wide just east of the canyon rectangle. It reads the canyon height at
        // the last column inside (CanyonX1+11) on the same z and eases it to the landscape with a
        // smoothstep. Halfway across, at lx = CanyonX1+27, t is 0.5, so the height lies halfway
        // between the two.
        if (lx >= CanyonX1 + 12f && lx < CanyonX1 + 42f && lz > CanyonZ0 - 70f && lz < CanyonZ1 + 70f)
        {
            float outfield = CanyonGroundAt(
                (int)MathF.Floor(BrickRealTownPlan.OriginX + CanyonX1 + 11f), z, landscape) ?? landscape;
            float t = System.Math.Clamp((lx - (CanyonX1 + 12f)) / 30f, 0f, 1f);
            t = t * t * (3f - 2f * t);
            float f = outfield + (landscape - outfield) * t;
            // Within half a block of the landscape it returns null, so the ground there is left
            // alone rather than rewritten with the same height.
            return MathF.Abs(f - landscape) < 0.5f ? null : (int)MathF.Round(f);
        }

        if (!InGrandCanyonWorld(x, z)) return null;
        // Anywhere else, the exact canyon height is rounded to whole blocks, and null passes
        // through unchanged.
        return CanyonGroundAt(x, z, landscape) is { } g ? (int)MathF.Round(g) : null;
    }

    // The exact ground height of a canyon column, or null outside it.
    private static float? CanyonGroundAt(int x, int z, int landscape)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f;
        float lz = z - BrickRealTownPlan.OriginZ + 0.5f;

        // A venue plot and the road are levelled to one pad.
        if (CanyonRoadLevel(lx, lz)) return 40;

        // inside is positive within the rim, and is also what caps the canyon against the east
        // foot.
        float inside = CanyonInside(x, z, lx, lz);

        // Outside the walls and not east of them: no canyon at all. Otherwise the mesa top,
        // climbing in quarter bands from the rim inwards.
        if (inside < 0f && lx < CanyonX1 - 4f) return null;
        // rx rises from 0 to 1 over the first 60 blocks in from the rim. band splits it into
        // quarter shelves, each flat for 70% of its width and then climbing. rx 0.3 gives band
        // 0.25 (flat), while rx 0.45 gives 0.25 + (0.1/0.3)/4 ≈ 0.33, on a rise.
        float rx = System.Math.Clamp(inside / 60f, 0f, 1f);
        float band = MathF.Floor(rx * 4f) / 4f + System.Math.Clamp((rx * 4f - MathF.Floor(rx * 4f) - 0.7f) / 0.3f, 0f, 1f) / 4f;
        float mesa = landscape + (92f + CanyonNoise.Fractal(x + 5101, z - 2209, 2, 0.01f) * 4f - 2f - landscape)
            * MathF.Min(1f, band);
        float d = CanyonGorge(x, z, lx, lz, out float half, out float head);
        float gorge;
        // The gorge cases in order: none west of the canyon head; a river bed at 32 within 5
        // blocks, narrower at the head; banks at 36 within 12; none beyond the half-width;
        // otherwise stepped strata.
        if (head <= 0f) gorge = float.MaxValue;
        else if (d < 5f * MathF.Min(1f, head * 3f)) gorge = 32f;
        else if (d < 12f) gorge = 36f;
        else if (d >= half) gorge = float.MaxValue;
        else
        {
            // The distance from 12 to half is spread over the strata entries. Within each entry
            // the height climbs from the previous rim, or CanyonBanks for the first, over the
            // first half, then holds. At frac 0.25 the blend is 0.5, halfway to this entry's rim.
            float u = (d - 12f) / (half - 12f) * CanyonStrata.Length;
            int i = System.Math.Min((int)u, CanyonStrata.Length - 1);
            float frac = u - i;
            float inner = i == 0 ? CanyonBanks : CanyonStrata[i - 1].Item1;
            float blend = System.Math.Clamp(frac / 0.5f, 0f, 1f);
            blend = blend * blend * (3f - 2f * blend);
            gorge = inner + (CanyonStrata[i].Item1 - inner) * blend;
        }

        // A detached mesa standing inside the gorge, away from the river.
        float free = CanyonNoise.Fractal(x + 8191, z - 6151, 2, 0.012f);
        // Where the noise exceeds 0.7, at least 18 blocks from the river and 10 inside the edge, a
        // freestanding mesa rises from 36. At free 0.76 it reaches 36+25 = 61, and from 0.82 up it
        // is capped at 86.
        if (d > 18f && d < half - 10f && free > 0.7f)
            gorge = MathF.Max(gorge, MathF.Min(86f, 36f + (free - 0.7f) / 0.12f * 50f));

        // The lake: its shore, then the water bed.
        float s = CanyonLake(x, z, lx, lz);
        // Taking the minimum means the lake only ever lowers the gorge. Deeper than 4 inside the
        // shore the bed is at 31, nearer the shore 33, and the shore band up to 8 outside is 36.
        if (s < 0f) gorge = MathF.Min(gorge, s < -4f ? 31f : 33f);
        else if (s < 8f) gorge = MathF.Min(gorge, 36f);
        // Taking the lower of mesa and gorge lets the gorge cut down into the mesa's shelves.
        float ground = MathF.Min(mesa, gorge);

        // Near the town the ground eases to the town's level.
        float townDist = BrickRealTownPlan.DistanceLocal(lx, lz);
        // Within 2 blocks of the town the ground is held at 40, and at 36 it is untouched. At
        // distance 19 the ease is 0.5, halfway between the canyon height and 40.
        if (townDist < 36f)
        {
            float ease = System.Math.Clamp((townDist - 2f) / 34f, 0f, 1f);
            ease = ease * ease * (3f - 2f * ease);
            ground = 40f + (ground - 40f) * ease;
        }

        return ground;
    }

    // What colour a canyon column shows, from its height; null outside the canyon.
    private static int? GrandCanyonColour(int x, int z, int ground)
    {
        // Only columns that CanyonShapesWorld accepts get a canyon colour.
        if (!CanyonShapesWorld(x, z)) return null;
        if (CanyonRoadLevel(x - BrickRealTownPlan.OriginX + 1, z - BrickRealTownPlan.OriginZ + 1)) return 5;
        // Low ground in the last 70 blocks before CanyonX1 takes colour 5.
        if (ground <= 40 && x - BrickRealTownPlan.OriginX > CanyonX1 - 70f) return 5;
        // Banks and mesa tops at 89 and above are speckled with colour 28 wherever a fine noise
        // passes its threshold.
        if (ground <= CanyonBanks) return CanyonNoise.Fractal(x * 3 + 1, z * 3 + 7, 2, 0.08f) > 0.62f ? 28 : 5;
        if (ground >= 89) return CanyonNoise.Fractal(x * 2 + 401, z * 2 - 99, 2, 0.03f) > 0.66f ? 28 : 5;
        return CanyonStrataColour(ground);
    }

    // The bounding box of the canyon road, in region-local coordinates.
    private static (float x0, float z0, float x1, float z1) RoadBox()
    {
        // Starting from the extreme values lets the first point set the box. An empty road leaves
        // the box inverted, with MaxValue for the lower corner.
        float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
        foreach (var (px, pz) in BrickRealTownPlan.CanyonRoad)
        {
            x0 = MathF.Min(x0, px);
            z0 = MathF.Min(z0, pz);
            x1 = MathF.Max(x1, px);
            z1 = MathF.Max(z1, pz);
        }
        return (x0, z0, x1, z1);
    }

    // Whether a point lies on a venue plot or within six blocks of the canyon road.
    public static bool CanyonRoadLevel(float lx, float lz)
    {
        // Plot rectangles include their lower edges and exclude their upper ones.
        foreach (var (px0, pz0, px1, pz1) in BrickRealTownPlan.CanyonPlots)
            if (lx >= px0 && lx < px1 && lz >= pz0 && lz < pz1) return true;

        var (bx0, bz0, bx1, bz1) = CanyonRoadBox;
        // Points outside the road's bounding box, grown by the same 6 blocks, are rejected before
        // any segment is tested.
        if (lx < bx0 - 6f || lx > bx1 + 6f || lz < bz0 - 6f || lz > bz1 + 6f) return false;
        var pts = BrickRealTownPlan.CanyonRoad;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            float ax = pts[i].Item1, az = pts[i].Item2, vx = pts[i + 1].Item1 - ax, vz = pts[i + 1].Item2 - az;
            float len2 = vx * vx + vz * vz;
            // t projects the point onto the segment and is clamped, so the nearest point is never
            // past either end. A zero-length segment uses its start point.
            float t = len2 > 0f ? System.Math.Clamp(((lx - ax) * vx + (lz - az) * vz) / len2, 0f, 1f) : 0f;
            float ex = lx - ax - t * vx, ez = lz - az - t * vz;
            // A squared distance under 36 means within 6 blocks. A point 3 blocks to the side of a
            // segment's middle gives 9 and counts.
            if (ex * ex + ez * ez < 36f) return true;
        }
        return false;
    }

    // The block a distant column shows.
    public static BlockType FarBlock(int x, int z, int height)
    {
        // Volcano, winter and strand regions take precedence, in that order, over anything the
        // canyon decides.
        if (VolcanoFarBlock(x, z, height) is { } volcano) return volcano;
        if (WinterFarBlock(x, z) is { } winter) return winter;
        if (StrandFarBlock(x, z) is { } strand) return strand;
        if (height <= 40 && InGrandCanyonWorld(x, z)
            && (CanyonVenueColumnWorld(x, z)
                || CanyonRoadLevel(x - BrickRealTownPlan.OriginX + 0.5f, z - BrickRealTownPlan.OriginZ + 0.5f)))
            return BlockType.Sand;
        if (!CanyonShapesWorld(x, z))
            return BrickRealTownPlan.ToyStoryGreenHillsideAtWorld(x, z, height) ? BlockType.WoolGreen : ReliefBlock(height);
        // Banks (up to 4 blocks higher in the eastern 70 blocks) and mesa tops are sand. Other
        // heights map their strata colour to a block, and any colour without a case, such as 5,
        // falls back to sand.
        if (height <= CanyonBanks + (x - BrickRealTownPlan.OriginX > CanyonX1 - 70f ? 4 : 0) || height >= 89)
            return BlockType.Sand;
        return CanyonStrataColour(height) switch
        {
            Apple => BlockType.WoolRed,
            Bark => BlockType.Chocolate,
            194 => BlockType.StoneBricks,
            _ => BlockType.Sand,
        };
    }

    // The colour of the rock layer a height falls in.
    private static int CanyonStrataColour(int height)
    {
        // The first entry whose rim is at or above the height wins, so the table's order decides
        // the bands. Heights above every rim get colour 5.
        foreach (var (rim, colour) in CanyonStrata)
            if (height <= rim) return colour;
        return 5;
    }

    private void IconCastle(WorldAttractionSite s, BrickIconicSet p)
    {
        // Five courses of wall from 1.2 to 3.6 ring the floor. The z = 13 wall leaves a gap at x
        // -2 to 1 in its lowest four courses as a gateway, bridged by the fifth.
        IconFloor(s, -17, -14, 18, 14, 1.2, 194);
        for (int h = 0; h < 5; h++)
        {
            for (int x = -17; x < 18; x++)
                foreach (int z in new[] { -14, 13 }) if (z != 13 || x < -2 || x >= 2 || h >= 4)
                        IconPart(s, "3003", 194, x, 1.2 + h * 0.6, z);
            for (int z = -13; z < 13; z++)
                foreach (int x in new[] { -17, 17 }) IconPart(s, "3003", 194, x, 1.2 + h * 0.6, z);
        }
        // Plates at 4.2 cap the walls, and bricks at 4.4 on every second block form the
        // battlements.
        foreach (int x in new[] { -17, 17 }) for (int z = -14; z < 14; z++) IconPart(s, "3022", 194, x, 4.2, z);
        for (int x = -17; x < 18; x++) foreach (int z in new[] { -14, 13 }) IconPart(s, "3022", 194, x, 4.2, z);
        for (int x = -17; x < 18; x += 2) foreach (int z in new[] { -14, 13 }) IconPart(s, "3003", 194, x, 4.4, z);
        foreach (int x in new[] { -17, 17 }) for (int z = -12; z < 13; z += 2) IconPart(s, "3003", 194, x, 4.4, z);
        // Each corner turret is given its own top height, so the four stand at different heights.
        IconCastleTurret(s, -15, -13, 194, 13.8);
        IconCastleTurret(s, 11, -13, 194, 11.4);
        IconCastleTurret(s, -15, 8, 194, 7.8);
        IconCastleTurret(s, 11, 8, 194, 9);
        IconRoof(s, -16, -14, 6, 6, 14.4, 26);
        IconAdventureBanner(s, -13.5, 16.2, -11.5, 23, 24);
        IconAdventureBanner(s, 12.5, 12, -11.5, Apple, 24);
        IconStoreys(s, p.MainRoom, 194, 194, false);
        IconRoof(s, -7, -13, 14, 12, 7.6, Apple);
        // Two 3659 pieces at 3.6 sit over the gateway gap.
        IconPart(s, "3659", 26, -2, 3.6, 13);
        IconPart(s, "3659", 26, 0, 3.6, 13);
        foreach (int x in new[] { -4, 3 })
        {
            // Gatehouse towers at x = -4 and 3 rise twelve courses, from 1.2 to 7.8, with a lintel
            // row at 7.2 between them.
            for (int i = 0; i < 12; i++) IconPart(s, "3003", 194, x, 1.2 + i * 0.6, 12);
            IconPart(s, "3022", 194, x - 0.5, 8.4, 11.5);
            IconPart(s, "3003", 194, x - 0.5, 8.6, 11.5);
        }
        for (int x = -3; x < 4; x++) IconPart(s, "3003", 194, x, 7.2, 12);
        foreach (int x in new[] { -4, 3 })
            for (int h = 0; h < 4; h++) IconPart(s, "3003", h == 2 ? 24 : 23, x, 4.8 + h * 0.6, 13);
        IconTable(s, 1, 1.2, -9, Bark);
        IconTable(s, 1, 4.4, -9, Bark);
        foreach (int x in new[] { -5, 4 })
            for (int h = 0; h < 3; h++) IconPart(s, "3003", h == 1 ? 24 : 23, x, 5 + h * 0.6, -1.5);
        IconFloor(s, -16, -9, -5, -7, 4.4, 194);
        foreach (int x in new[] { -12, 8 })
        {
            IconPart(s, "3031", Bark, x, 1.8, 6);
            IconPart(s, "3003", Bark, x, 1.2, 6); IconPart(s, "3003", Bark, x + 1, 1.2, 6);
        }
    }

    private void IconCastleTurret(WorldAttractionSite s, int x, int z, int colour, double top)
    {
        // rows counts the 0.6-high courses from 1.2 up to top. The 1e-4 guards against
        // floating-point rounding: top 13.8 gives exactly 21.
        var rows = (int)System.Math.Floor((top - 1.2) / 0.6 + 1e-4);
        for (int r = 0; r < rows; r++)
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    // Only the ring of a 4×4 square is built. Slits open at two spots on rows 4 up
                    // to rows-3, in the first three of every six rows: for 21 rows, that is rows
                    // 6–8, 12–14 and 18.
                    bool edge = i == 0 || i == 3 || j == 0 || j == 3;
                    bool gap = r >= 4 && r < rows - 2 && r % 6 <= 2 && ((i == 1 && j == 3) || (i == 3 && j == 1));
                    if (edge && !gap) IconPart(s, "3003", colour, x + i, 1.2 + r * 0.6, z + j);
                }
        // A floor caps the turret at top, with merlons at four corner-side positions and the
        // middle of the east and west sides.
        IconFloor(s, x, z, x + 4, z + 4, top, colour);
        for (int i = 0; i < 4; i += 2) foreach (int j in new[] { 0, 3 }) IconPart(s, "3003", colour, x + i, top, z + j);
        foreach (int i in new[] { 0, 3 }) for (int j = 1; j < 3; j++) IconPart(s, "3003", colour, x + i, top, z + j);
    }

    private void IconAdventureBanner(WorldAttractionSite s, double x, double bottom, double z, int main, int stripe)
    {
        // Six pole pieces rise from bottom. The flag, two wide and three high, starts 1.8 up, and
        // its middle row takes the stripe colour.
        for (int i = 0; i < 6; i++) IconPart(s, "3062b", 26, x, bottom + i * 0.6, z);
        for (int i = 0; i < 3; i++)
            for (int col = 0; col < 2; col++)
                IconPart(s, "3003", i == 1 ? stripe : main, x + 0.5 + col, bottom + 1.8 + i * 0.6, z);
    }

    private void IconBarracuda(WorldAttractionSite s, BrickIconicSet p)
    {
        const int wood = Bark;
        // Deck plates cover z -11 to 1 where |x| < 14, narrowing to z -8 to -1 at the bow and
        // stern ends.
        for (int x = -18; x < 18; x++)
            for (int z = -11; z < 2; z++)
                if (System.Math.Abs(x) < 14 || (z >= -8 && z < 0))
                    IconPart(s, "3022", wood, x, 1, z);
        for (int storey = 0; storey < 5; storey++)
        {
            for (int x = -18; x < 20; x++)
            {
                // Past |x| = 13 both hull sides step one block inward per block, tapering the
                // ends. At x = 19, outer is -4 and inner is -5, and columns where they meet are
                // skipped.
                int outer = 2 - System.Math.Max(0, System.Math.Abs(x) - 13);
                int inner = -11 + System.Math.Max(0, System.Math.Abs(x) - 13);
                if (outer <= inner) continue;
                foreach (int z in new[] { outer, inner })
                    if (z != outer || x < -2 || x > 2)
                    {
                        // The third course is a colour-26 stripe of 3004 pieces, and the outer
                        // side stays open from x -2 to 2.
                        if (storey == 2) IconPart(s, "3004", 26, x, 1.2 + storey * 0.6, z);
                        else IconPart(s, "3003", wood, x, 1.2 + storey * 0.6, z);
                    }
                if (storey == 4) { IconPart(s, "3022", wood, x, 4.2, outer); IconPart(s, "3022", wood, x, 4.2, inner); }
            }
        }
        // A transom wall at x = -18 rises six courses over z -7 to -2, one course above the hull
        // sides.
        for (int storey = 0; storey < 6; storey++)
            for (int z = -7; z < -1; z++) IconPart(s, storey == 2 ? "3004" : "3003", storey == 2 ? 26 : wood, -18, 1.2 + storey * 0.6, z);
        IconFloor(s, -18, -10, -14, 0, 4.4, wood);
        for (int z = -9; z < 0; z += 2) { IconPart(s, "3003", wood, -18, 4.4, z); IconPart(s, "3022", 24, -18, 5, z); }
        // The bowsprit climbs out from x = 18, 0.5 further out and 0.2 higher per piece.
        for (int i = 0; i < 5; i++) IconPart(s, "3710", wood, 18 + i * 0.5, 3.6 + i * 0.2, -4.5);
        var birthdayLand = p.MainRoom;
        IconRoomFloor(s, birthdayLand, 4.4, true, wood);
        IconStairs(s, birthdayLand, 1.2);
        var marooner = new BrickIconicRoom(-8, -8, 8, 7, 1);
        IconRoomWalls(s, marooner, 4.4, wood, true, false);
        IconRoof(s, -9, -9, 10, 9, 7.6, Apple);
        IconTable(s, -6, 4.4, -6, wood);
        var gallery = new BrickIconicRoom(6, -8, 9, 8, 1);
        IconRoomWalls(s, gallery, 1.2, wood, true, false);
        IconRoof(s, 5, -9, 12, 10, 4.4, Apple);
        IconTable(s, 10, 1.2, -6, wood);
        IconAdventureSail(s, -10, 12, 11);
        IconAdventureSail(s, 7, 11.4, 10);
        IconTree(s, 16, 9, 1.2, 9);
        IconTable(s, 6, 1.2, 8, wood);
    }

    private void IconAdventureSail(WorldAttractionSite s, int mast, double bottom, int rows)
    {
        double top = bottom + rows * 0.6;
        // The mast runs from 1.2 until it is 1.8 above the sail's top. With bottom 12 and 11 rows,
        // top is 18.6 and the mast gets 32 pieces.
        for (int i = 0; 1.2 + i * 0.6 < top + 1.8; i++) IconPart(s, "3062b", Bark, mast, 1.2 + i * 0.6, -11.5);
        for (int row = 0; row < rows; row++)
        {
            // Rows are 9 pieces wide, except the first (7) and the last (5).
            int half = row == 0 ? 3 : row == rows - 1 ? 2 : 4;
            double arc = System.Math.Sin(System.Math.PI * (row + 0.5) / rows);
            for (int off = -half; off <= half; off++)
            {
                // The billow is a sine across the rows times a parabola across the width, snapped
                // to quarter blocks. In a middle row, off 0 sits 1.5 out at z = -9.5, and off ±4
                // gives round(2.16) = 2, so z = -10.5.
                double depth = (1 - off * off / 25.0) * arc * 1.5;
                double z = -11 + System.Math.Round(depth * 4) * 0.25;
                // The middle three rows have a colour-26 patch three pieces wide.
                bool patch = row >= rows / 2 - 1 && row <= rows / 2 + 1 && System.Math.Abs(off) <= 1;
                IconPart(s, "3004", patch ? 26 : 1, mast + off, bottom + row * 0.6, z);
            }
        }
        // A nine-piece yard sits 0.2 above the sail, and a pennant of 3, 2 and 1 pieces tops it.
        for (int off = -4; off <= 4; off++) IconPart(s, "3710", Bark, mast + off, top + 0.2, -11.5);
        for (int off = 0; off < 3; off++) for (int col = 0; col <= 2 - off; col++) IconPart(s, "3004", 26, mast + 0.5 + col, top + 0.6 + off * 0.6, -11.5);
        IconPart(s, "3004", 1, mast + 1, top + 1.2, -11);
        foreach (int sign in new[] { -1, 1 })
            for (int i = 0; i < 14; i++)
            {
                // Each side's rigging starts 3 blocks from the mast at 4.8 and steps 0.2 inward
                // per 0.6 rise, ending 0.4 out at i = 13.
                double x = mast + sign * (3 - i * 0.2);
                IconPart(s, "3024", 1, x, 4.8 + i * 0.6, -11.5);
            }
    }

    private void IconEldorado(WorldAttractionSite s, BrickIconicSet p)
    {
        // A walled yard like the castle's, in colour 1 with a top course of 24. The gate gap at x
        // -2 to 1 is in the z = 10 wall.
        IconFloor(s, -17, -13, 18, 11, 1.2, 5);
        for (int h = 0; h < 5; h++)
        {
            for (int x = -17; x < 18; x++)
                foreach (int z in new[] { -13, 10 }) if (z != 10 || x < -2 || x >= 2 || h >= 4)
                        IconPart(s, "3003", h == 4 ? 24 : 1, x, 1.2 + h * 0.6, z);
            for (int z = -12; z < 10; z++)
                foreach (int x in new[] { -17, 17 }) IconPart(s, "3003", h == 4 ? 24 : 1, x, 1.2 + h * 0.6, z);
        }
        IconStoreys(s, p.MainRoom, 1, 24, false);
        IconRoof(s, -15, -11, 14, 12, 7.6, Apple);
        // Two turrets at the back corners, each topped at 6.4 with a roof and a small piece pair
        // set at 4.4.
        foreach (int x in new[] { -16, 12 })
        {
            IconCastleTurret(s, x, 6, 1, 6.4);
            IconRoof(s, x - 1, 5, 6, 6, 6.4, Apple);
            IconPart(s, "3062b", 26, x + 0.75, 4.4, 7);
            IconPart(s, "3020", 26, x, 4.4, 7);
        }
        IconPart(s, "3659", 1, -2, 3.6, 10);
        IconPart(s, "3659", 1, 0, 3.6, 10);
        IconTable(s, -6, 1.2, -7, Bark);
        IconTable(s, -6, 4.4, -7, Bark);
        // A pole at (14, 7) rises from 7.6 above the eastern turret and carries three bricks in
        // colours 23, 1 and Apple.
        for (int i = 0; i < 4; i++) IconPart(s, "3062b", 194, 14, 7.6 + i * 0.6, 7);
        IconPart(s, "3003", 23, 14, 10, 7);
        IconPart(s, "3003", 1, 14, 10.6, 7);
        IconPart(s, "3003", Apple, 14, 11.2, 7);
    }
}
