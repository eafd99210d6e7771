namespace ValteTor.Core;

/// <summary>
/// The volcano's shape: the cone around (-410, -650) in plan blocks, its crater and vent, the lava
/// stream's fall and the path up to the lookout. Also the small helpers the static tables of this
/// class are built with.
/// </summary>
public sealed partial class BrickPartsTerrainSource
{
    const float VolcanoCentreX = -410f, VolcanoCentreZ = -650f;
    /// <summary>The apron level the cone stands on, as in VolcanoGround.</summary>
    const float VolcanoBase = 78f;
    /// <summary>The cone's foot radius; VolcanoGround only asks for the surface inside it.</summary>
    const float VolcanoFoot = 105f;
    /// <summary>The crater rim radius and height.</summary>
    const float VolcanoRimRadius = 24f, VolcanoRim = 134f;
    /// <summary>The vent radius and the crater floor around it.</summary>
    const float VolcanoVentRadius = 15f, VolcanoCraterFloor = 124f;

    /// <summary>Length of a plan polyline, never below 1 so it can safely divide.</summary>
    static float RunLength((float X, float Z)[] line) => MathF.Max(1f, BrickRealTownPlan.PolylineLength(line));

    /// <summary>
    /// The 3x5 set-sign letters as '1'/'0' masks: the sign font's three-wide glyphs, plus digits.
    /// </summary>
    static Dictionary<char, string[]> BuildSetLetters()
    {
        var letters = new Dictionary<char, string[]>();
        foreach (var (ch, rows) in SignFont)
            if (rows.Length == 5 && rows.All(r => r.Length == 3))
                letters[ch] = [.. rows.Select(r => r.Replace('#', '1').Replace('.', '0'))];
        letters['0'] = ["111", "101", "101", "101", "111"];
        letters['1'] = ["010", "110", "010", "010", "111"];
        letters['2'] = ["110", "001", "010", "100", "111"];
        letters['3'] = ["110", "001", "010", "001", "110"];
        letters['4'] = ["101", "101", "111", "001", "001"];
        letters['5'] = ["111", "100", "110", "001", "110"];
        letters['6'] = ["011", "100", "111", "101", "111"];
        letters['7'] = ["111", "001", "010", "010", "010"];
        letters['8'] = ["111", "101", "111", "101", "111"];
        letters['9'] = ["111", "101", "111", "001", "110"];
        letters['-'] = ["000", "000", "111", "000", "000"];
        letters['&'] = ["010", "101", "010", "101", "011"];
        return letters;
    }

    static bool InVolcanoArea(float lx, float lz) =>
        lx >= VolcanoAreaX0 && lx < VolcanoAreaX1 && lz >= VolcanoAreaZ0 && lz < VolcanoAreaZ1;

    /// <summary>0 up to edge0, 1 from edge1, eased between (the same curve as Smooth).</summary>
    static float VolcanoSmooth(float edge0, float edge1, float v) => Smooth(edge0, edge1, v);

    /// <summary>The bare cone's height at a radius, without the ridges.</summary>
    static float VolcanoConeHeight(float r)
    {
        if (r >= VolcanoFoot) return VolcanoBase;
        if (r >= VolcanoRimRadius)
        {
            // Concave flanks: steep near the rim, gentle towards the foot.
            float t = (VolcanoFoot - r) / (VolcanoFoot - VolcanoRimRadius);
            return VolcanoBase + (VolcanoRim - VolcanoBase) * MathF.Pow(t, 1.35f);
        }
        // Inside the rim the crater drops to its floor round the vent.
        return VolcanoCraterFloor + (VolcanoRim - VolcanoCraterFloor) * Smooth(VolcanoVentRadius, VolcanoRimRadius, r);
    }

    /// <summary>
    /// The cone's surface at a plan point, with ridges running down its flanks; angle is the
    /// bearing of the point from the cone centre.
    /// </summary>
    static float VolcanoSurface(float lx, float lz, out float angle)
    {
        float dx = lx - VolcanoCentreX, dz = lz - VolcanoCentreZ;
        float r = MathF.Sqrt(dx * dx + dz * dz);
        angle = MathF.Atan2(dz, dx);
        float h = VolcanoConeHeight(r);
        if (r <= VolcanoRimRadius || r >= VolcanoFoot) return h;
        // Ridges: noise read round a circle, so the bearing wraps without a seam; they fade out at
        // the rim and at the foot.
        float t = (VolcanoFoot - r) / (VolcanoFoot - VolcanoRimRadius);
        float ridge = VolcanoNoise.Fractal(MathF.Cos(angle) * 9f + 40f, MathF.Sin(angle) * 9f + 40f, 2, 1f) - .5f;
        return h + ridge * 12f * t * (1f - t);
    }

    /// <summary>The lava level a run along the stream from the vent: it falls with the flank to the apron.</summary>
    static float LavaLevel(float run) =>
        MathF.Max(VolcanoBase, VolcanoCraterFloor - run * (VolcanoRim - VolcanoBase) / (VolcanoFoot - VolcanoRimRadius));

    /// <summary>
    /// The path's level a run along it: flat on the apron, then climbing evenly to the lookout on
    /// the rim where it ends.
    /// </summary>
    static float VolcanoPathLevel(float run)
    {
        if (run <= VolcanoPathFlat) return VolcanoBase;
        float lookout = VolcanoConeHeight(25f);
        float climb = MathF.Max(1f, VolcanoPathLength - VolcanoPathFlat);
        return VolcanoBase + (lookout - VolcanoBase) * Math.Clamp((run - VolcanoPathFlat) / climb, 0f, 1f);
    }

    /// <summary>How far along the path it first reaches the cone's foot; 0 when it starts on the cone.</summary>
    static float VolcanoPathApron()
    {
        var path = BrickRealTownPlan.VolcanoPath;
        float run = 0f;
        for (int i = 0; i + 1 < path.Length; i++)
        {
            float ax = path[i].X, az = path[i].Z, sx = path[i + 1].X - ax, sz = path[i + 1].Z - az;
            float length = MathF.Sqrt(sx * sx + sz * sz);
            // Walks the segment in half-block steps and stops at the first point inside the foot.
            int steps = Math.Max(1, (int)MathF.Ceiling(length * 2f));
            for (int k = 0; k <= steps; k++)
            {
                float t = k / (float)steps, px = ax + sx * t - VolcanoCentreX, pz = az + sz * t - VolcanoCentreZ;
                if (px * px + pz * pz < VolcanoFoot * VolcanoFoot) return run + length * t;
            }
            run += length;
        }
        return 0f;
    }

    /// <summary>
    /// The lookout's bearing from the cone centre: where the path ends, or, without a path, the
    /// side facing the holiday resort.
    /// </summary>
    static float VolcanoLookoutBearing()
    {
        var path = BrickRealTownPlan.VolcanoPath;
        if (path.Length > 0)
            return MathF.Atan2(path[^1].Z - VolcanoCentreZ, path[^1].X - VolcanoCentreX);
        foreach (var region in BrickRealTownPlan.Regions)
            if (region.Id == "vakantieresort")
                return MathF.Atan2((region.Bounds.MinZ + region.Bounds.MaxZ) * .5f - VolcanoCentreZ,
                    (region.Bounds.MinX + region.Bounds.MaxX) * .5f - VolcanoCentreX);
        return MathF.PI;
    }

    /// <summary>The unsigned angle between two bearings, 0 to π.</summary>
    static float AngleBetween(float a, float b)
    {
        float d = (a - b) % MathF.Tau;
        if (d < 0f) d += MathF.Tau;
        return MathF.Min(d, MathF.Tau - d);
    }

    /// <summary>
    /// Mixes a tree seed with a salt into an even spread of bits; tree builders read variants from
    /// it (for example TreeMix(seed, 1) % 3 == 0 gives a blossom tree its star flowers).
    /// </summary>
    static uint TreeMix(uint seed, uint salt)
    {
        uint h = unchecked(seed * 0x9E3779B1u ^ salt * 0x85EBCA77u);
        h ^= h >> 15;
        h = unchecked(h * 0x2C1B3C6Du);
        h ^= h >> 12;
        h = unchecked(h * 0x297A2D39u);
        h ^= h >> 15;
        return h;
    }
}
