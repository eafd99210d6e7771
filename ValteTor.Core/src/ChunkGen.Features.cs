using System.Collections.Concurrent;

namespace ValteTor.Core;

/// <summary>
/// Trees, scattered props and landmark structures of the generated terrain. Each is decided per
/// lattice cell from the seed alone, so the chunks that draw them and the queries that list them
/// (distant proxies, the treasure search) always agree.
/// </summary>
public sealed partial class ChunkGen
{
    /// <summary>A generated oak: trunk column (X, Z) standing on the grass block at BaseY, with
    /// logs from BaseY + 1 up to BaseY + Height.</summary>
    public readonly record struct TreeHit(int X, int Z, int BaseY, int Height);

    /// <summary>A generated structure: <see cref="StructureRegistry.All"/>[Index] built with its
    /// bottom centre at (X, BaseY, Z), BaseY being the first free layer of its levelled pad.</summary>
    public readonly record struct LandmarkHit(int X, int Z, int BaseY, int Index);

    // One tree candidate per 5 × 5 cell.
    private const int TreeCell = 5;
    // One landmark candidate per 400 × 400 cell, at least 64 blocks inside it; one prop candidate
    // per 96 × 96 cell, at least 24 inside. Pad plus blend stay below those margins, so a site
    // only ever shapes the ground of its own cell.
    private const int LandmarkCell = 400, LandmarkMargin = 64, LandmarkBlend = 12, LandmarkMaxRadius = 30;
    private const int ScatterCell = 96, ScatterMargin = 24, ScatterBlend = 4, ScatterMaxRadius = 8;
    // Simulation builds its own landmarks and props near the start, so generated ones keep away.
    private const int LandmarkSpawnDistance = 280, ScatterSpawnDistance = 90;

    private static readonly string[] LandmarkNames =
    {
        "Kasteel", "Molen", "Vuurtoren", "Kerkje", "Toren", "Boerderij", "Piramide", "Windmolen", "Wachttoren",
        "Toren-van-Pisa", "Sterrenwacht", "Berg-tempel", "Tovenaarstoren", "Schuur", "Boomhut", "Iglo", "Theehuis",
        "Circustent", "Klok-toren"
    };

    private static readonly string[] ScatterNames =
    {
        "Paard", "Koe", "Varken", "Schaap", "Olifant", "Giraf", "Beer", "Draak", "Grote Rots", "Totempaal", "Waterput",
        "Wensput", "Kampvuur", "Reuzen-paddenstoel", "Heuveltje", "Picknicktafel", "Bloemenveld", "Pompoenveld", "Houtmijt"
    };

    private readonly record struct Kind(int Index, int Radius);

    /// <summary>The registered structures the generator may place, with their measured footprint
    /// half-width. Names the registry lacks, or shapes too wide for their cells, are left out.</summary>
    private static readonly Lazy<(Kind[] Landmarks, Kind[] Scatter)> Kinds =
        new(() => (Measure(LandmarkNames, LandmarkMaxRadius), Measure(ScatterNames, ScatterMaxRadius)));

    private static Kind[] Measure(string[] names, int maxRadius)
    {
        var kinds = new List<Kind>(names.Length);
        foreach (string name in names)
        {
            int index = StructureRegistry.All.FindIndex(s => s.Name == name);
            if (index < 0) continue;
            var bounds = new BoundsSink();
            StructureRegistry.All[index].Build(bounds, 0, 64, 0);
            if (!bounds.Any) continue;
            int radius = Math.Max(Math.Max(-bounds.MinX, bounds.MaxX), Math.Max(-bounds.MinZ, bounds.MaxZ));
            if (radius <= maxRadius) kinds.Add(new Kind(index, radius));
        }
        return kinds.ToArray();
    }

    /// <summary>A decided site. Pad is the radius levelled at BaseY; Radius the structure's
    /// footprint half-width; Turns its quarter-turn rotation.</summary>
    private readonly record struct Site(bool Valid, int X, int Z, int BaseY, int Index, int Radius, int Pad, int Turns);

    private readonly ConcurrentDictionary<long, Site> _landmarkSites = new();
    private readonly ConcurrentDictionary<long, Site> _scatterSites = new();

    private static long CellKey(int i, int j) => (long)i << 32 ^ (uint)j;

    private Site LandmarkSite(int i, int j) =>
        _landmarkSites.GetOrAdd(CellKey(i, j), static (key, gen) => gen.DecideLandmark((int)(key >> 32), (int)key), this);

    private Site ScatterSite(int i, int j) =>
        _scatterSites.GetOrAdd(CellKey(i, j), static (key, gen) => gen.DecideScatter((int)(key >> 32), (int)key), this);

    private Site DecideLandmark(int i, int j)
    {
        var kinds = Kinds.Value.Landmarks;
        if (kinds.Length == 0 || _scatter.Rand(i, j, 21) > 0.6f) return default;
        int span = LandmarkCell - 2 * LandmarkMargin;
        int x = i * LandmarkCell + LandmarkMargin + Math.Min(span - 1, (int)(_scatter.Rand(i, j, 22) * span));
        int z = j * LandmarkCell + LandmarkMargin + Math.Min(span - 1, (int)(_scatter.Rand(i, j, 23) * span));
        var kind = kinds[(int)(_scatter.Rand(i, j, 24) * kinds.Length) % kinds.Length];
        // The pad covers the footprint's corners too.
        int pad = (int)(kind.Radius * 1.42f) + 2;
        if (!SiteFits(x, z, LandmarkSpawnDistance, pad + 4, 10f, out int baseY)) return default;
        return new Site(true, x, z, baseY, kind.Index, kind.Radius, pad, (int)(_scatter.Rand(i, j, 25) * 4) & 3);
    }

    private Site DecideScatter(int i, int j)
    {
        var kinds = Kinds.Value.Scatter;
        if (kinds.Length == 0 || _scatter.Rand(i, j, 41) > 0.3f) return default;
        int span = ScatterCell - 2 * ScatterMargin;
        int x = i * ScatterCell + ScatterMargin + Math.Min(span - 1, (int)(_scatter.Rand(i, j, 42) * span));
        int z = j * ScatterCell + ScatterMargin + Math.Min(span - 1, (int)(_scatter.Rand(i, j, 43) * span));
        var kind = kinds[(int)(_scatter.Rand(i, j, 44) * kinds.Length) % kinds.Length];
        int pad = (int)(kind.Radius * 1.42f) + 1;
        // Keep clear of the landmark whose cell holds this prop.
        var landmark = LandmarkSite(Mathx.FloorDiv(x, LandmarkCell), Mathx.FloorDiv(z, LandmarkCell));
        if (landmark.Valid && Near(x, z, landmark.X, landmark.Z, landmark.Pad + LandmarkBlend + pad + ScatterBlend + 4)) return default;
        if (!SiteFits(x, z, ScatterSpawnDistance, pad + 2, 5f, out int baseY)) return default;
        return new Site(true, x, z, baseY, kind.Index, kind.Radius, pad, (int)(_scatter.Rand(i, j, 45) * 4) & 3);
    }

    /// <summary>A site needs grass land at its centre, ground around its pad that is dry and within
    /// <paramref name="rise"/> of the centre, and distance from the spawn.</summary>
    private bool SiteFits(int x, int z, int spawnDistance, int reach, float rise, out int baseY)
    {
        baseY = 0;
        if (x < 0 || z < 0 || x >= _world.SizeX || z >= _world.SizeZ || Near(x, z, _spawnX, _spawnZ, spawnDistance)) return false;
        float centre = NaturalHeight(x, z);
        if (centre < 37f || centre > 58f) return false;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.Tau / 8;
            float h = NaturalHeight(x + (int)MathF.Round(MathF.Cos(a) * reach), z + (int)MathF.Round(MathF.Sin(a) * reach));
            if (h < 36f || MathF.Abs(h - centre) > rise) return false;
        }
        baseY = (int)MathF.Round(centre);
        return true;
    }

    private static bool Near(int x, int z, int cx, int cz, int distance)
    {
        long dx = x - cx, dz = z - cz;
        return dx * dx + dz * dz < (long)distance * distance;
    }

    /// <summary>Sites count only on Earth ground; a moon region or chart laid over them hides them.</summary>
    private bool OnEarth(in Site site) => site.Valid && _world.SpaceBodyAt(site.X, site.Z) == SpaceBody.Earth;

    /// <summary>True where no tree may grow: the spawn clearing and the pads of sites.</summary>
    private bool Reserved(int x, int z)
    {
        if (Near(x, z, _spawnX, _spawnZ, ClearRadius + ClearBlend + 3)) return true;
        var landmark = LandmarkSite(Mathx.FloorDiv(x, LandmarkCell), Mathx.FloorDiv(z, LandmarkCell));
        if (landmark.Valid && Near(x, z, landmark.X, landmark.Z, landmark.Pad + LandmarkBlend)) return true;
        var prop = ScatterSite(Mathx.FloorDiv(x, ScatterCell), Mathx.FloorDiv(z, ScatterCell));
        return prop.Valid && Near(x, z, prop.X, prop.Z, prop.Pad + ScatterBlend + 2);
    }

    // ----- trees -----------------------------------------------------------

    /// <summary>The tree of lattice cell (i, j), if one grows there: more likely the denser the
    /// forest, only on grass ground, never in the clearing or on a pad.</summary>
    private bool TryTree(int i, int j, out TreeHit tree)
    {
        tree = default;
        int x = i * TreeCell + Math.Min(TreeCell - 1, (int)(_scatter.Rand(i, j, 11) * TreeCell));
        int z = j * TreeCell + Math.Min(TreeCell - 1, (int)(_scatter.Rand(i, j, 12) * TreeCell));
        float density = ForestField(x, z);
        if (_scatter.Rand(i, j, 13) >= 0.015f + 0.7f * density * density) return false;
        if (Reserved(x, z) || _world.SpaceBodyAt(x, z) != SpaceBody.Earth) return false;
        int ground = EarthGround(x, z);
        if (ground < SeaLayer + 3 || ground > 61) return false;
        int height = 4 + Math.Min(2, (int)(_scatter.Rand(i, j, 14) * 3)) + (density > 0.7f ? 1 : 0);
        if (ground + height + 2 >= _world.Height) return false;
        tree = new TreeHit(x, z, ground - 1, height);
        return true;
    }

    /// <summary>Lists the generated trees whose distance from (centerX, centerZ) lies in
    /// [minRadius, maxRadius), nearest lattice rings first, taking every <paramref name="step"/>-th
    /// lattice cell on each axis and stopping at <paramref name="cap"/> trees. Clears the list first.</summary>
    public void CollectTrees(int centerX, int centerZ, int minRadius, int maxRadius, int step, int cap, List<TreeHit> into)
    {
        into.Clear();
        if (!NaturalTerrain || maxRadius <= 0 || cap <= 0) return;
        step = Math.Max(1, step);
        int ci = Mathx.FloorDiv(centerX, TreeCell), cj = Mathx.FloorDiv(centerZ, TreeCell);
        long min2 = (long)minRadius * minRadius, max2 = (long)maxRadius * maxRadius;
        // A tree in Chebyshev ring r lies at most (r + 1) cells diagonally away and at least r - 1
        // cells away on one axis, which bounds the rings worth visiting.
        int firstRing = Math.Max(0, (int)(minRadius / (TreeCell * 1.4143f)) - 1);
        int lastRing = maxRadius / TreeCell + 2;
        for (int r = firstRing; r <= lastRing; r++)
            for (int dj = -r; dj <= r; dj++)
            {
                // Inner rows of a ring hold only its two side cells.
                int stride = Math.Abs(dj) == r ? 1 : Math.Max(1, 2 * r);
                for (int di = -r; di <= r; di += stride)
                {
                    int i = ci + di, j = cj + dj;
                    if (Mathx.Mod(i, step) != 0 || Mathx.Mod(j, step) != 0 || !TryTree(i, j, out var tree)) continue;
                    long ex = tree.X - centerX, ez = tree.Z - centerZ, d2 = ex * ex + ez * ez;
                    if (d2 < min2 || d2 >= max2) continue;
                    into.Add(tree);
                    if (into.Count >= cap) return;
                }
            }
    }

    /// <summary>Grows every tree whose trunk or crown reaches into the chunk. Logs replace what is
    /// there; leaves only fill air, so the result does not depend on the order of the trees.</summary>
    private void PlantTrees(Chunk c)
    {
        int i0 = Mathx.FloorDiv(c.OriginX - 2, TreeCell), i1 = Mathx.FloorDiv(c.OriginX + Chunk.SX + 1, TreeCell);
        int j0 = Mathx.FloorDiv(c.OriginZ - 2, TreeCell), j1 = Mathx.FloorDiv(c.OriginZ + Chunk.SZ + 1, TreeCell);
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                if (!TryTree(i, j, out var tree)) continue;
                int lx = tree.X - c.OriginX, lz = tree.Z - c.OriginZ, top = tree.BaseY + tree.Height;
                if (lx >= 0 && lx < Chunk.SX && lz >= 0 && lz < Chunk.SZ)
                    c.FillColumn(lx, lz, tree.BaseY + 1, top, BlockType.OakLog);
                // Two wide layers round the top of the trunk, then a narrow cap and a cross on top.
                for (int dy = -2; dy <= 1; dy++)
                {
                    int reach = dy < 0 ? 2 : 1;
                    for (int dz = -reach; dz <= reach; dz++)
                        for (int dx = -reach; dx <= reach; dx++)
                        {
                            if (reach == 2 && Math.Abs(dx) == 2 && Math.Abs(dz) == 2) continue;
                            if (dy == 1 && Math.Abs(dx) + Math.Abs(dz) > 1) continue;
                            int x = lx + dx, z = lz + dz, y = top + dy;
                            if (x < 0 || x >= Chunk.SX || z < 0 || z >= Chunk.SZ || y >= c.Height) continue;
                            if (c.GetLocal(x, y, z) == BlockType.Air) c.SetLocal(x, y, z, BlockType.Leaves);
                        }
                }
            }
    }

    // ----- landmarks and props -------------------------------------------------

    /// <summary>Lists the generated landmark structures within <paramref name="radius"/> of
    /// (centerX, centerZ). Clears the list first.</summary>
    public void CollectLandmarks(int centerX, int centerZ, int radius, List<LandmarkHit> into) =>
        CollectSites(centerX, centerZ, radius, LandmarkCell, LandmarkSite, into);

    /// <summary>Lists the generated props (animal statues, rocks, wells, ...) within
    /// <paramref name="radius"/> of (centerX, centerZ). Clears the list first.</summary>
    public void CollectScatterProps(int centerX, int centerZ, int radius, List<LandmarkHit> into) =>
        CollectSites(centerX, centerZ, radius, ScatterCell, ScatterSite, into);

    private void CollectSites(int centerX, int centerZ, int radius, int cell, Func<int, int, Site> site, List<LandmarkHit> into)
    {
        into.Clear();
        if (!NaturalTerrain || radius <= 0) return;
        int i0 = Mathx.FloorDiv(centerX - radius, cell), i1 = Mathx.FloorDiv(centerX + radius, cell);
        int j0 = Mathx.FloorDiv(centerZ - radius, cell), j1 = Mathx.FloorDiv(centerZ + radius, cell);
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                var s = site(i, j);
                if (OnEarth(s) && Near(s.X, s.Z, centerX, centerZ, radius + 1))
                    into.Add(new LandmarkHit(s.X, s.Z, s.BaseY, s.Index));
            }
    }

    /// <summary>Builds the part of every landmark and prop that stands in the chunk.</summary>
    private void StampSites(Chunk c)
    {
        StampSites(c, LandmarkCell, LandmarkSite);
        StampSites(c, ScatterCell, ScatterSite);
    }

    private void StampSites(Chunk c, int cell, Func<int, int, Site> site)
    {
        int i0 = Mathx.FloorDiv(c.OriginX, cell), i1 = Mathx.FloorDiv(c.OriginX + Chunk.SX - 1, cell);
        int j0 = Mathx.FloorDiv(c.OriginZ, cell), j1 = Mathx.FloorDiv(c.OriginZ + Chunk.SZ - 1, cell);
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                var s = site(i, j);
                if (!OnEarth(s) || s.X + s.Radius < c.OriginX || s.X - s.Radius >= c.OriginX + Chunk.SX
                    || s.Z + s.Radius < c.OriginZ || s.Z - s.Radius >= c.OriginZ + Chunk.SZ) continue;
                StructureRegistry.All[s.Index].Build(new RotatedSink(new ClipSink(c), s.X, s.Z, s.Turns), s.X, s.BaseY, s.Z);
            }
    }
}
