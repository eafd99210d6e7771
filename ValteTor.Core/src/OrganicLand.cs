using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValteTor.Core;

/// <summary>
/// The baseline of the organic landscape templates (startstad, valley, cliffs, islands, volcano,
/// highlands): a seeded heightfield with its coast, mountains, lochs and volcano, the waterfalls
/// down its steep edges and the forest on its slopes. Cells are worked out per tile of 32 × 32
/// cells (4 × 4 regions, 64 blocks) and kept, so a tile is computed once.
/// </summary>
internal sealed class OrganicLand
{
    /// <summary>The volcano island off the startstad's coast, in world blocks.</summary>
    public static CityVolcanoFeature StarterVolcanoFeature { get; } =
        new(CityLandscape.Centre + 1500, CityLandscape.Centre - 1300, 260, 38);

    const int Sea = 34;
    /// <summary>The landscape's lowest ground.</summary>
    const int MinimumHeight = 3;
    const int TileCells = 32;
    /// <summary>Trees grow only this far from the centre, in blocks.</summary>
    const int ForestReach = 3072;
    /// <summary>The falls are looked for this far from the centre, in blocks.</summary>
    const int FallReach = 2400;
    const int MostFalls = 12;
    /// <summary>Past this many kept tiles the cache starts again, so a long flight does not grow it without end.</summary>
    const int MostTiles = 2048;

    public CityLandscapeTemplate Template { get; }
    public float[] Falls { get; }
    public double BuildMilliseconds { get; }
    public int BakedCells => _tiles.Count * TileCells * TileCells;

    readonly Noise _noise;
    readonly Noise _detail;
    readonly int _maximumHeight;
    readonly bool _moat;
    readonly CityVolcanoFeature? _volcano;
    readonly ConcurrentDictionary<long, CityCell[]> _tiles = new();
    readonly ConcurrentDictionary<long, CityProp[]> _forest = new();

    public OrganicLand(int seed, CityLandscapeTemplate template, int worldHeight, bool volcanoMoat)
    {
        long started = Stopwatch.GetTimestamp();
        Template = template;
        _noise = new(seed ^ 0x4F524741);
        _detail = new(seed ^ 0x4C414E44 ^ (int)template * 7919);
        _maximumHeight = Math.Max(4, worldHeight - 12);
        _moat = volcanoMoat;
        _volcano = template switch
        {
            CityLandscapeTemplate.Starter => StarterVolcanoFeature,
            // The island's volcano stands north-east of the build area's middle, so the middle
            // itself stays buildable.
            CityLandscapeTemplate.VolcanoIsland => new CityVolcanoFeature(CityLandscape.Centre + 620, CityLandscape.Centre - 540, 520, 64),
            _ => null
        };
        Falls = FindFalls();
        BuildMilliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>A landscape cell (two blocks wide) of the baseline.</summary>
    public CityCell Cell(int cx, int cz)
    {
        int tx = cx >> 5, tz = cz >> 5;
        long key = ((long)tx << 32) | (uint)tz;
        if (!_tiles.TryGetValue(key, out CityCell[]? cells))
        {
            if (_tiles.Count >= MostTiles) _tiles.Clear();
            cells = _tiles.GetOrAdd(key, _ => Bake(tx, tz));
        }
        return cells[(cz & (TileCells - 1)) * TileCells + (cx & (TileCells - 1))];
    }

    /// <summary>The trees of one tile of 4 × 4 regions (64 blocks), in stud coordinates.</summary>
    public IReadOnlyList<CityProp> TileForest(int tx, int tz)
    {
        // Tiles beyond the forest reach hold no trees and are not kept.
        if (Math.Abs(tx * 64 + 32 - CityLandscape.Centre) > ForestReach ||
            Math.Abs(tz * 64 + 32 - CityLandscape.Centre) > ForestReach) return [];
        return _forest.GetOrAdd(((long)tx << 32) | (uint)tz, _ => GrowTile(tx, tz));
    }

    /// <summary>Every tree of the land, tile by tile in row order.</summary>
    public IEnumerable<CityProp> AllForest()
    {
        int low = (CityLandscape.Centre - ForestReach) >> 6, high = (CityLandscape.Centre + ForestReach) >> 6;
        for (int tz = low; tz <= high; tz++)
            for (int tx = low; tx <= high; tx++)
                foreach (CityProp tree in TileForest(tx, tz))
                    yield return tree;
    }

    CityCell[] Bake(int tx, int tz)
    {
        // One cell of margin on each side gives every cell its four neighbours for the slope.
        const int Side = TileCells + 2;
        Span<float> heights = stackalloc float[Side * Side];
        Span<int> water = stackalloc int[Side * Side];
        int left = tx * TileCells - 1, top = tz * TileCells - 1;
        for (int j = 0; j < Side; j++)
            for (int i = 0; i < Side; i++)
            {
                (float h, int w) = Shape((left + i) * 2 + 1, (top + j) * 2 + 1);
                heights[j * Side + i] = h;
                water[j * Side + i] = w;
            }
        var cells = new CityCell[TileCells * TileCells];
        for (int j = 0; j < TileCells; j++)
            for (int i = 0; i < TileCells; i++)
            {
                int at = (j + 1) * Side + i + 1;
                float h = heights[at];
                float slope = MathF.Max(MathF.Abs(heights[at + 1] - heights[at - 1]), MathF.Abs(heights[at + Side] - heights[at - Side])) * .5f;
                int height = Math.Clamp((int)MathF.Round(h), MinimumHeight, _maximumHeight);
                int x = (left + i + 1) * 2 + 1, z = (top + j + 1) * 2 + 1;
                cells[j * TileCells + i] = new((short)height, Ground(x, z, height, slope, water[at]), (short)(water[at] > height ? water[at] : -1));
            }
        return cells;
    }

    /// <summary>
    /// Raw height and water level at a block position; water is -1 where the ground is dry.
    /// </summary>
    (float Height, int Water) Shape(int x, int z)
    {
        float u = x - CityLandscape.Centre, v = z - CityLandscape.Centre;
        float d = MathF.Sqrt(u * u + v * v);
        float n = _noise.Fractal(x + 1307, z - 911, 3, .004f, 2, .5f);
        float hills = _noise.Fractal(x - 233, z + 655, 3, .006f, 2, .5f);
        float ridge = 1 - MathF.Abs(_noise.Fractal(x + 4099, z - 2753, 4, .0021f, 2, .5f) * 2 - 1);
        ridge *= ridge;
        float inland, height;
        int water = -1;
        switch (Template)
        {
            case CityLandscapeTemplate.Starter:
                // The coast faces north-east, about 420 blocks out, so the harbour opens to the
                // sea; hills rise round the town and mountains in the far south-west.
                inland = 420 - (.6f * u - .8f * v) + (n - .5f) * 180;
                height = Rise(inland) + (hills - .35f) * 30 * Ramp(d, 300, 700) + ridge * 170 * Ramp(d, 900, 2100);
                break;
            case CityLandscapeTemplate.MountainValley:
            {
                // A winding valley runs east to west through the middle, with a river down its
                // floor and mountains on both sides.
                float across = v - 160 * MathF.Sin(u / 640f) - (n - .5f) * 120;
                float floor = 40 + (hills - .5f) * 6;
                inland = 10_000;
                height = floor + MathF.Max(0, hills - .4f) * 20 * Ramp(MathF.Abs(across), 120, 300)
                    + (40 + ridge * 150) * Ramp(MathF.Abs(across), 260, 900);
                if (MathF.Abs(across) < 9)
                {
                    water = (int)MathF.Round(floor);
                    height = MathF.Min(height, water - 2);
                }
                break;
            }
            case CityLandscapeTemplate.CliffCoast:
                // The sea lies east; the land stands as a plateau that ends in steep cliffs.
                inland = 260 - u + (n - .5f) * 160;
                height = inland < 0 ? Rise(inland) : 35 + 32 * Ramp(inland, 0, 22) + (hills - .4f) * 26 * Ramp(inland, 40, 200)
                    + ridge * 110 * Ramp(inland, 700, 1800);
                break;
            case CityLandscapeTemplate.Archipelago:
                // Scattered islands, with one big enough to build on in the middle.
                inland = (_noise.Fractal(x + 77, z - 5011, 4, .0025f, 2, .5f) - .56f) * 900 + MathF.Max(0, 360 - d * .45f);
                height = Rise(inland) + MathF.Max(0, hills - .45f) * 36 * Ramp(inland, 30, 160);
                break;
            case CityLandscapeTemplate.VolcanoIsland:
                inland = 1350 - d + (n - .5f) * 260;
                height = Rise(inland) + (hills - .4f) * 22 * Ramp(inland, 40, 240);
                break;
            default:
            {
                // Highlands: high rolling moor with long ridges and lochs in its hollows.
                inland = 10_000;
                height = 54 + (hills - .5f) * 36 + ridge * 90;
                const int Loch = 50;
                float hollow = _noise.Fractal(x - 6007, z + 3301, 3, .003f, 2, .5f);
                if (hollow < .36f)
                {
                    height = MathF.Min(height, Loch + 2 - (.36f - hollow) * 160);
                    if (height < Loch) water = Loch;
                }
                break;
            }
        }
        if (inland < 0)
        {
            // The sea floor drops from the beach to 12 under the water line.
            height = Sea - 1 - MathF.Min(12, -inland / 6f);
            water = Sea;
        }
        if (_volcano is { } volcano) height = Volcano(volcano, x, z, height, ref water);
        return (height, water);
    }

    /// <summary>Beach to land: 35 at the coast rising to 40 over the first 70 blocks inland.</summary>
    static float Rise(float inland) => 35 + MathF.Min(1, MathF.Max(0, inland) / 70f) * 5;

    /// <summary>0 below from, 1 past to, smooth in between.</summary>
    static float Ramp(float value, float from, float to)
    {
        float t = Math.Clamp((value - from) / (to - from), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Raises the cone over the land or sea under it, hollows its crater and, when asked for,
    /// rings its foot with a moat of water.
    /// </summary>
    float Volcano(CityVolcanoFeature volcano, int x, int z, float height, ref int water)
    {
        float dx = x - volcano.X, dz = z - volcano.Z;
        float d = MathF.Sqrt(dx * dx + dz * dz);
        float peak = MathF.Min(_maximumHeight - 8, Sea + volcano.Radius * .45f);
        if (d < volcano.Radius)
        {
            float t = 1 - d / volcano.Radius;
            float cone = Sea - 2 + (peak - Sea + 2) * MathF.Pow(t, 1.35f) + (_detail.Value(x * .05f, z * .05f) - .5f) * 4 * t;
            if (d < volcano.CraterRadius)
            {
                // The crater floor lies a fifth of the cone's height under the rim.
                float r = d / volcano.CraterRadius;
                float rim = Sea - 2 + (peak - Sea + 2) * MathF.Pow(1 - volcano.CraterRadius / volcano.Radius, 1.35f);
                cone = rim - (rim - Sea) * .2f * (1 - r * r);
            }
            if (cone > height)
            {
                height = cone;
                if (water <= height) water = -1;
            }
            return height;
        }
        if (_moat && d < volcano.Radius + 18 && water < 0)
        {
            height = MathF.Min(height, Sea - 3);
            water = Sea;
        }
        return height;
    }

    CityGround Ground(int x, int z, int height, float slope, int water)
    {
        if (water > height) return height < water - 6 ? CityGround.Gravel : CityGround.Sand;
        if (height > 204) return CityGround.Snow;
        if (_volcano is { } volcano)
        {
            float dx = x - volcano.X, dz = z - volcano.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 < volcano.CraterRadius * volcano.CraterRadius * 1.6f) return CityGround.Gravel;
            if (d2 < volcano.Radius * volcano.Radius * .5f) return slope > 1.2f ? CityGround.Rock : CityGround.Earth;
        }
        if (slope > 2.5f || height > 150) return CityGround.Rock;
        if (height <= 36) return CityGround.Sand;
        if (slope > 1.4f || height > 110) return CityGround.Earth;
        return _detail.Value(x * .02f, z * .02f) > .62f ? CityGround.DarkGrass : CityGround.Grass;
    }

    CityProp[] GrowTile(int tx, int tz)
    {
        float density = _noise.Fractal(tx * 64 + 1831, tz * 64 - 791, 2, .008f, 2, .5f);
        // Sparse ground gets no trees; the densest woods try ten spots a tile.
        if (density < .42f) return [];
        var trees = new List<CityProp>(10);
        for (int i = 0; i < 10; i++)
        {
            if (_noise.Rand(tx, tz, 700 + i * 5) > Math.Clamp((density - .38f) * 2.6f, 0, 1)) continue;
            int bx = tx * 64 + 2 + (int)(_noise.Rand(tx, tz, 701 + i * 5) * 60);
            int bz = tz * 64 + 2 + (int)(_noise.Rand(tx, tz, 702 + i * 5) * 60);
            CityCell c = Cell(bx >> 1, bz >> 1);
            if (c.Water > c.Height || c.Height < 37 || c.Height > 170 ||
                c.Ground is not (CityGround.Grass or CityGround.DarkGrass or CityGround.Earth)) continue;
            int local = Math.Max(Math.Abs(Cell((bx >> 1) + 1, bz >> 1).Height - c.Height),
                Math.Abs(Cell(bx >> 1, (bz >> 1) + 1).Height - c.Height));
            if (local > 2) continue;
            float pick = _noise.Rand(tx, tz, 703 + i * 5);
            CityPropKind kind = c.Height > 80 ? CityPropKind.TreeFir
                : c.Height < 40 && Template is CityLandscapeTemplate.Archipelago or CityLandscapeTemplate.VolcanoIsland ? CityPropKind.TreePalm
                : pick < .3f ? CityPropKind.TreeRound : pick < .5f ? CityPropKind.TreeBirch
                : pick < .7f ? CityPropKind.TreeAutumn : pick < .85f ? CityPropKind.TreePoplar : CityPropKind.TreeFir;
            trees.Add(new(0, kind, (byte)Math.Min(2, (int)(_noise.Rand(tx, tz, 704 + i * 5) * 3)), bx * 2 + 1, -1, bz * 2 + 1, 0));
        }
        return trees.ToArray();
    }

    /// <summary>
    /// Waterfalls down the land's steep edges, seven floats each: top x, z, y, foot x, z, y and
    /// width. Sites are at least 160 blocks apart.
    /// </summary>
    float[] FindFalls()
    {
        var falls = new List<float>(MostFalls * 7);
        var sites = new List<(int X, int Z)>();
        for (int z = CityLandscape.Centre - FallReach; z <= CityLandscape.Centre + FallReach && sites.Count < MostFalls; z += 48)
            for (int x = CityLandscape.Centre - FallReach; x <= CityLandscape.Centre + FallReach && sites.Count < MostFalls; x += 48)
            {
                // Keep clear of the build area's middle, where the town stands.
                if (Math.Abs(x - CityLandscape.Centre) < 320 && Math.Abs(z - CityLandscape.Centre) < 320) continue;
                if (_noise.Rand(x, z, 911) > .35f) continue;
                (float top, int topWater) = Shape(x, z);
                if (topWater > top || top < 44) continue;
                for (int direction = 0; direction < 4; direction++)
                {
                    int dx = direction switch { 0 => 1, 1 => -1, _ => 0 }, dz = direction switch { 2 => 1, 3 => -1, _ => 0 };
                    (float foot, int footWater) = Shape(x + dx * 8, z + dz * 8);
                    if (top - MathF.Max(foot, footWater) < 10) continue;
                    if (sites.Exists(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) < 160 * 160)) break;
                    sites.Add((x, z));
                    float bottom = MathF.Max(foot, footWater);
                    falls.AddRange([x, z, MathF.Round(top) + 1, x + dx * 8, z + dz * 8, MathF.Round(bottom) + 1,
                        3 + MathF.Round(_noise.Rand(x, z, 912) * 3)]);
                    break;
                }
            }
        return falls.ToArray();
    }
}
