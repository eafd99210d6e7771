/*
 * Shapes and colours two landmark areas of the brick terrain: a volcano with a side vent, lava
 * stream, path and resort road, and a snowy winter area. Coordinates are taken relative to
 * BrickRealTownPlan's origin. Each helper answers one question for a cell or a two-by-two square:
 * ground height, top-plate colour, riser colour, whether trees are kept out, or which block to
 * show far away. Each returns null or false where its feature does not apply. The volcano helpers
 * measure distance from the cone centre (-410, -650) and the vent centre (-338, -736); the winter
 * helpers measure distance from the WinterBounds rectangle.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Half a cell is added so the cell centre is sampled. Each feature below overwrites h in turn,
    /// so the vent, path and resort road win where they overlap earlier shaping. The rounded height
    /// is returned only if some feature touched the cell; otherwise the result is null.
    /// </summary>
    private static int? VolcanoGround(int x, int z, int ground)
    {
        var lx = x - BrickRealTownPlan.OriginX + 0.5f;
        var lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (!InVolcanoArea(lx, lz))
            return null;
        var h = (float)ground;
        var changed = false;
        var dx = lx - -410f;
        var dz = lz - -650f;
        var d = MathF.Sqrt(dx * dx + dz * dz);
        // Within 165 of the cone the ground is pulled toward 78 by the smooth factor. A factor of
        // 0 gives exactly 78, and a factor of 1 keeps the original ground.
        if (d < 165f)
        {
            h = 78f + (h - 78f) * VolcanoSmooth(95f, 165f, d);
            changed = true;
        }
        // The cone surface only raises ground. No changed flag is set here because d < 105 has
        // already passed the 165 test. Near the lava stream the channel is cut: inside LavaHalf it
        // sits at lava level, up to 4.6 its banks stay 1 to 2.4 above it, and out to 9 the 2.4 cap
        // fades back to the terrain.
        if (d < 105f)
        {
            var t = VolcanoSurface(lx, lz, out var angle);
            if (t > h)
                h = t;
            var near = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.LavaStream, lx, lz, out var run);
            if (near < 9f)
            {
                var fall = LavaLevel(run);
                if (near < LavaHalf)
                    h = fall;
                else if (near < 4.6f)
                    h = MathF.Max(MathF.Min(h, fall + 2.4f), fall + 1f);
                else
                    h = MathF.Min(h, fall + 2.4f + (h - fall - 2.4f) * VolcanoSmooth(4.6f, 9f, near));
            }
        }

        // The vent lies about 112 from the cone centre (72 and 86 apart), so it is handled outside
        // the d < 105 block. Inside 8 it is a pool at 76 and up to 10.5 a rim at 79. Out to 14,
        // the height above 79 is scaled by the smooth factor and is never raised.
        var ldx = lx - -338f;

        var ldz = lz - -736f;

        var ld = MathF.Sqrt(ldx * ldx + ldz * ldz);

        if (ld < 14f)
        {
            h = ld < 8f ? 76f : ld < 10.5f ? 79f : MathF.Min(h, 79f + (h - 78f - 1f) * VolcanoSmooth(10.5f, 14f, ld));

            changed = true;
        }
        // Within PathHalf the path is flattened to its own level along its run, and it blends back
        // into the terrain out to 7.
        if (d < 117f)
        {
            var near = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.VolcanoPath, lx, lz, out var pathRun);
            if (near < 7f)
            {
                var path = VolcanoPathLevel(pathRun);
                h = near < PathHalf ? path : path + (h - path) * VolcanoSmooth(PathHalf, 7f, near);
                changed = true;
            }
        }

        // The resort road is only considered inside this box. Within 5 of the road the ground
        // takes the road height, and out to 46 it blends into the terrain. For example, halfway
        // along the road the height is 40 + 19 = 59.
        if (lx > -700f && lx < -570f && lz > -470f)
        {
            var onArm = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ResortRoad, lx, lz, out var run);
            if (onArm < 46f)
            {
                // The road climbs 38 above 40 over its full length; run is clamped so
                // that points past either end keep the end height.
                var arm = 40f + 38f * Math.Clamp(run / ResortRoadLength, 0f, 1f);
                h = onArm < 5f ? arm : arm + (h - arm) * VolcanoSmooth(5f, 46f, onArm);
                changed = true;
            }
        }

        return changed ? (int)MathF.Round(h) : null;
    }

    /// <summary>
    /// Paints the top plates for a two-by-two cell square whose world corner is wx, wz and whose
    /// brick position is sx, sz, with each cell two studs wide. top / 5 - 1 serves as the ground
    /// height, so top = 300 gives ground 59 and relief 19. Outside the area, or when none of the
    /// four cells is painted, the method adds nothing and returns false.
    /// </summary>
    private bool VolcanoTop(List<BrickPartPlacement> result, int wx, int wz, int sx, int sz, int top)
    {
        var lx = wx - BrickRealTownPlan.OriginX;
        var lz = wz - BrickRealTownPlan.OriginZ;
        if (!InVolcanoArea(lx + 1f, lz + 1f)) return false;
        var any = false;
        Span<int> colours = stackalloc int[4];
        // Cell i sits at x offset i & 1 and z offset i >> 1, so 0 to 3 run through the corners row
        // by row.
        for (var i = 0; i < 4; i++)
        {
            var c = VolcanoColourAt(lx + 0.5f + (i & 1), lz + 0.5f + (i >> 1), top / 5 - 1);
            colours[i] = c;
            if (c != 0) any = true;
        }
        if (!any) return false;
        // Cells the volcano leaves unpainted take a colour chosen by height above 40. A region
        // colour replaces it.
        var h = (top / 5 - 1) - 40;
        var baseColour = h >= SnowRelief ? 1 : h >= RockRelief ? 194 : h >= 24 ? Bark : 28;
        var regionColour = BrickRealTownPlan.RegionColourAtWorld(wx, wz);
        if (regionColour != 0) baseColour = regionColour;
        for (var i = 0; i < 4; i++)
            if (colours[i] == 0) colours[i] = baseColour;
        // One brick a whole square where the four agree; a 2x2 of them where they do not.
        var whole = colours[0] == colours[1] && colours[1] == colours[2] && colours[2] == colours[3] &&
                    colours[0] is 1 or 5 or 28 or 192 or 194;
        // Only colours 1, 5, 28, 192 and 194 get the single large plate. Any other shared colour
        // is still laid as four small plates.
        if (whole)
            result.Add(new(0, "3031", LayoutColour(BrickPartCatalog.GetPart("3031"), colours[0]), sx, top - 1, sz, 0, 0));
        else
            for (var i = 0; i < 4; i++)
                result.Add(new(0, "3022", LayoutColour(BrickPartCatalog.GetPart("3022"), colours[i]),
                               sx + (i & 1) * 2, top - 1, sz + (i >> 1) * 2, 0, 0));
        return true;
    }

    /// <summary>
    /// Returns 0 where the volcano leaves the colour to the caller. lh is a per-cell hash that
    /// scatters colours. The first matching test wins, so resort paint beats the road, which beats
    /// the vent, crater, lava, path and slopes.
    /// </summary>
    private static int VolcanoColourAt(float lx, float lz, int ground) 
    {
        var cx = (int)MathF.Floor(lx);
        var cz = (int)MathF.Floor(lz);
        var lh = unchecked((uint)(cx * 73856093 ^ cz * 19349663));
        lh ^= lh >> 13; lh *= 1274126177u; lh ^= lh >> 16;
        // Inside the resort box, the first rule is a strip 8 wide in x, with a dashed centre line
        // of 1 on even two-unit steps of lz and 199 elsewhere. Next comes a cross strip 4 deep,
        // where one diagonal in four is 194 and the rest are 5. Then the ResortGroundPaint
        // rectangles apply, then 28 west of -520, then Bark in the -540 to -458 band. Points that
        // match none fall through.
        if (lx >= -790f && lx < -330f && lz >= -650f && lz < -455f)
        {
            if (lx >= -640f && lx < -632f && lz >= -537f && lz < -455f)
                return lx >= -636.5f && lx < -635.5f && ((int)MathF.Floor(lz / 2f) & 1) == 0 ? 1 : 199;
            if (lx >= -785f && lx < -335f && lz >= -537f && lz < -533f) return (cx + cz & 3) != 0 ? 5 : 194;
            foreach (var (rx0, rz0, rx1, rz1, rColour) in BrickRealTownPlan.ResortGroundPaint)
                if (lx >= rx0 && (lx < rx1 && lz >= rz0 && lz < rz1)) return rColour;
            if (lx < -520f && lz < -455f) return 28;
            if (lz >= -540f && lz < -458f) return Bark;
        }
        // Within 0.5 of the road line the colour alternates every 2 units of run. Up to 3.5 the
        // road is 199, and up to 4.5 it has an edge of 1.
        if (lx > -650f && lx < -622f && lz > -460f && lz < VolcanoAreaZ1)
        {
            var roadDistance = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ResortRoad, lx, lz, out var along);
            if (roadDistance < .5f) return ((int)MathF.Floor(along / 2f) & 1) != 0 ? 199 : 1;
            if (roadDistance < 3.5f) return 199;
            if (roadDistance < 4.5f) return 1;
        }
        var dx = lx - -410f;
        var dz = lz - -650f;
        var r = MathF.Sqrt(dx * dx + dz * dz);
        var sdx = lx - -338f;
        var sdz = lz - -736f;
        var sr = MathF.Sqrt(sdx * sdx + sdz * sdz);
        // The vent, about 112 out, is tested before the r >= 107 cut-off that would otherwise drop
        // it.
        if (sr < 8f) return LavaColour(lh);
        if (sr < 10.5f) return 26;
        if (r >= 107f) return 0;
        // The crater's lava edge sits at radius 15, moved by 2.5 times (noise − 0.5).
        if (r < 15f + (VolcanoNoise.Fractal(lx * .3f, lz * .3f, 1, 1f) - .5f) * 2.5f) return LavaColour(lh);
        var lavaDistance = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.LavaStream, lx, lz, out _);
        if (lavaDistance < LavaHalf) return LavaColour(lh);
        if (lavaDistance < 4.6f) return (lh & 3) != 0 ? 26 : 199; // its dusty two-brick banks
        if (BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.VolcanoPath, lx, lz, out _) < PathHalf) return 5; // the path
        // The lookout patch on the 21 to 29 ring lies within 0.2 radians of LookoutBearing. It is
        // tested before the crater floor, so it replaces floor colour between 21 and 24.
        if (r is < 29f and > 21f && AngleBetween(MathF.Atan2(lz - -650f, lx - -410f), LookoutBearing) < .2f) return 194;
        if (r < 24f) return (lh & 7) != 0 ? 26 : 199; // the cooled crater floor
        // The outer slope splits into three rings whose radii wobble with the same noise n: past
        // 91 + 10n, past 71 + 14n, and the rest.
        var n = VolcanoNoise.Fractal(lx * .08f + 300f, lz * .08f - 700f, 2, 1f);
        if (r > 91f + n * 10f) return n > .55f ? Bark : 0;  // the summit, worn through in wide bands
        if (r > 71f + n * 14f) return n > .5f ? Bark : (lh & 3) != 0 ? 199 : 26; // the steep middle
        return n > .62f ? 26 : (lh & 15) != 0 ? 199 : Bark; // the gentle shoulder
    }

    /// <summary>
    /// The low three bits of the hash pick the colour: one value in eight gives 24, two give Apple,
    /// and five give 106.
    /// </summary>
    private static int LavaColour(uint h) => (h & 7) switch { 0 => 24, 1 => Apple, 2 => Apple, _ => 106 };

    /// <summary>
    /// Adding 1 samples the centre of the two-by-two square. Squares within 105 of the cone get 26,
    /// and all others get null.
    /// </summary>
    private static int? VolcanoSupport(int wx, int wz)
    {
        var lx = wx - BrickRealTownPlan.OriginX + 1;
        var lz = wz - BrickRealTownPlan.OriginZ + 1;
        if (!InVolcanoArea(lx, lz)) return null;
        var dx = lx - -410f;
        var dz = lz - -650f;
        if (dx * dx + dz * dz >= 105f * 105f) return null;
        return 26;
    }

    /// <summary>
    /// Within 95 of the cone, courses alternate 199 on even and 26 on odd, which stripes the side.
    /// </summary>
    private static int? VolcanoRiser(int wx, int wz, int course)
    {
        var lx = wx - BrickRealTownPlan.OriginX + 1;
        var lz = wz - BrickRealTownPlan.OriginZ + 1;
        if (!InVolcanoArea(lx, lz)) return null;
        var dx = lx - -410f;
        var dz = lz - -650f;
        if (dx * dx + dz * dz >= 95f * 95f) return null;
        return (course & 1) == 0 ? 199 : 26;
    }

    /// <summary>
    /// Trees are excluded within 111 of the cone, within 20 of the vent, or within 9 of the resort
    /// road inside its box. Outside the volcano area the result is false.
    /// </summary>
    public static bool VolcanoClearOfTrees(int x, int z)
    {
        var lx = x - BrickRealTownPlan.OriginX + .5f;
        var lz = z - BrickRealTownPlan.OriginZ + .5f;
        if (!InVolcanoArea(lx, lz)) return false;
        var dx = lx - -410f;
        var dz = lz - -650f;
        if (dx * dx + dz * dz < 111f * 111f) return true;
        var sdx = lx - -338f;
        var sdz = lz - -736f;
        if (sdx * sdx + sdz * sdz < 20f * 20f) return true;
        return lx > -660f && lx < -610f && lz > -470f &&
               BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ResortRoad, lx, lz, out _) < 9f;
    }

    /// <summary>
    /// A region colour wins first: Bark regions show Chocolate, and every other region shows
    /// WoolGreen. The vent is tested before the 95 cut-off because it lies about 112 out.
    /// </summary>
    public static BlockType? VolcanoFarBlock(int x, int z, int height)
    {
        var lx = x - BrickRealTownPlan.OriginX + .5f;
        var lz = z - BrickRealTownPlan.OriginZ + .5f;
        if (!InVolcanoArea(lx, lz)) return null;
        var region = BrickRealTownPlan.RegionAtWorld(x, z);
        if (region >= 0) return BrickRealTownPlan.Regions[region].Colour == Bark ? BlockType.Chocolate : BlockType.WoolGreen;
        var dx = lx - -410f;
        var dz = lz - -650f;
        var r = MathF.Sqrt(dx * dx + dz * dz);
        var sdx = lx - -338f;
        var sdz = lz - -736f;
        var sr = MathF.Sqrt(sdx * sdx + sdz * sdz);
        if (sr < 8f) return BlockType.Leisteen;
        if (r >= 95f) return null;
        if (r < 15f || BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.LavaStream, lx, lz, out _) < LavaHalf) return BlockType.Leisteen;
        return BlockType.Graniet;
    }
    /// <summary>
    /// Returns the distance from the point to the WinterBounds rectangle, which is 0 inside it.
    /// Each axis measures how far the point lies past the nearer edge, or 0 between the edges. For
    /// example, 3 past MaxX and 4 past MaxZ gives 5.
    /// </summary>
    private static float WinterOutside(float lx, float lz)
    {
        var dx = MathF.Max(MathF.Max(WinterBounds.MinX - lx, 0f), lx - WinterBounds.MaxX);
        var dz = MathF.Max(MathF.Max(WinterBounds.MinZ - lz, 0f), lz - WinterBounds.MaxZ);
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Inside the bounds, paved cells are 194 and the rest snow colour 1. The snow edge reaches at
    /// most 20 + 5 + 7 = 32, so the 34 cut-off drops no snow. The strip 4 either side of lx 560 is
    /// kept clear. Unlike the volcano hash, this one uses world coordinates.
    /// </summary>
    private static int? WinterColour(int wx, int wz, int ground)
    {
        var lx = (float)(wx - BrickRealTownPlan.OriginX + 1);
        var lz = (float)(wz - BrickRealTownPlan.OriginZ + 1);
        var outside = WinterOutside(lx, lz);
        if (outside <= 0f) return BrickRealTownPlan.WinterPavedAt(lx, lz) ? 194 : 1;
        if (outside > 34f) return null;
        if (MathF.Abs(lx - 560f) < 4f && lz > -482f && lz < -390f) return null;
        var lh = unchecked((uint)(wx * 73856093 ^ wz * 19349663));
        lh ^= lh >> 13; lh *= 1274126177u; lh ^= lh >> 16;
        // Snow spreads past the area by 20, plus up to 5 from a sine wave, plus up to 7
        // from the hash. It only lands on ground of 48 or higher.
        var termination = 20f + 5f * MathF.Abs(MathF.Sin(lx * .11f + lz * .05f)) + (lh & 7u);
        return outside < termination && ground >= 48 ? 1 : null;
    }
    /// <summary>
    /// Risers get snow colour 1 only inside the bounds, not on the ragged edge.
    /// </summary>
    private static int? WinterRiser(int wx, int wz)
    {
        var lx = (float)(wx - BrickRealTownPlan.OriginX + 1);
        var lz = (float)(wz - BrickRealTownPlan.OriginZ + 1);
        return WinterOutside(lx, lz) <= 0f ? 1 : null;
    }

    /// <summary>
    /// The far view uses a fixed 26 band instead of the hashed edge used for near ground.
    /// </summary>
    public static BlockType? WinterFarBlock(int x, int z)
    {
        var lx = (float)(x - BrickRealTownPlan.OriginX) + .5f;
        var lz = (float)(z - BrickRealTownPlan.OriginZ) + .5f;
        return WinterOutside(lx, lz) < 26f ? BlockType.Snow : null;
    }
}
