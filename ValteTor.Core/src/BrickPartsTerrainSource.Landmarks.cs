/*
 * Builds toy-brick landmarks: a maze, a tent, a ball pit, a carousel, a Ferris wheel, a western
 * street, a sandcastle, space domes, a rocket, a dollhouse, a fort, a water tower, a windmill and
 * a pitch. Each landmark method turns a size and a seed or variant into calls on shared placement
 * helpers, all taking the same LandmarkFrame by reference. Heights are counted in 0.6-unit steps
 * from a base of 1. Smaller helpers here (rooms, houses, towers, domes, hoops) are composed by
 * several landmarks. Randomness comes only from chained LHash calls, so equal arguments give the
 * same layout.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Carves an n-by-n maze with a depth-first backtracker, then clears extra east walls to make
    /// loops. It then rasterises the result at four units per cell, opens a gate in both outer z
    /// walls and stacks a marker in the central cell.
    /// </summary>
    private void LandmarkHedgeMaze(in LandmarkFrame f, int n, int seed)
    {
        var east = new bool[n, n];   // wall on the +x side of cell (cx, cz)
        var north = new bool[n, n];  // wall on the +z side
        // Every wall starts closed; the carving below only ever clears walls.
        for (var cx = 0; cx < n; cx++)
            for (var cz = 0; cz < n; cz++) east[cx, cz] = north[cx, cz] = true;

        var visited = new bool[n, n];
        var stack = new Stack<(int X, int Z)>();
        stack.Push((0, 0));
        visited[0, 0] = true;
        var rng = LHash(seed, n);
        while (stack.Count > 0)
        {
            // Peek rather than Pop keeps the cell on the stack until it has no unvisited
            // neighbour, which is what lets the walk backtrack.
            var (cx, cz) = stack.Peek();
            var options = new List<(int X, int Z, int Dir)>();
            if (cx + 1 < n && !visited[cx + 1, cz]) options.Add((cx + 1, cz, 0));
            if (cx > 0 && !visited[cx - 1, cz]) options.Add((cx - 1, cz, 1));
            if (cz + 1 < n && !visited[cx, cz + 1]) options.Add((cx, cz + 1, 2));
            if (cz > 0 && !visited[cx, cz - 1]) options.Add((cx, cz - 1, 3));
            if (options.Count == 0) { stack.Pop(); continue; }
            // Each draw hashes the previous value, so the sequence depends on the seed, n and
            // every earlier choice.
            rng = LHash(unchecked((int)rng), options.Count);
            var (ox, oz, dir) = options[(int)(rng % (uint)options.Count)];
            switch (dir)
            {
                // A wall between two cells is stored once, on the lower-indexed cell, so moving to
                // -x clears the neighbour's east wall and moving to -z clears the neighbour's
                // north wall.
                case 0: east[cx, cz] = false; break;
                case 1: east[cx - 1, cz] = false; break;
                case 2: north[cx, cz] = false; break;
                default: north[cx, cz - 1] = false; break;
            }
            // Marking a cell before pushing it means it is entered through exactly one carved
            // wall, so the carved maze has no loops before the step below.
            visited[ox, oz] = true;
            stack.Push((ox, oz));
        }

        // A few extra openings to create loops.
        for (var i = 0; i < n; i++)
        {
            rng = LHash(unchecked((int)rng), i + 7);
            // The modulus n - 1 keeps cx off the last column, so the cleared wall is interior. A
            // draw may hit an already open wall, so at most n loops are added.
            var cx = (int)(rng % (uint)(n - 1));
            var cz = (int)((rng >> 8) % (uint)n);
            east[cx, cz] = false;
        }

        // Rasterise into a wall grid: walls along every lattice line, then three-block
        // openings wherever the maze removed a wall.
        var span = n * 4 + 1;
        // For example, n = 5 gives span 21, with lattice lines at 0, 4, …, 20.
        var raster = new int[span, span];
        // The first pair of loops fills the x lines and the second fills the z lines, so every
        // lattice line is solid before any openings are cut.
        for (var lx = 0; lx <= n; lx++)
            for (var rz = 0; rz < span; rz++) raster[lx * 4, rz] = 28;
        for (var rx = 0; rx <= n; rx++)
            for (var lz = 0; lz < span; lz++) raster[lz, rx * 4] = 28;
        for (var px = 0; px < n; px++)
            for (var pz = 0; pz < n; pz++)
            {
                // An opening clears only the three cells between lattice posts (k = 1..3), so the
                // posts at multiples of 4 remain. The px < n - 1 and pz < n - 1 guards keep the
                // outer boundary closed.
                if (px < n - 1 && !east[px, pz])
                    for (var k = 1; k < 4; k++) raster[(px + 1) * 4, pz * 4 + k] = 0;
                if (pz < n - 1 && !north[px, pz])
                    for (var k = 1; k < 4; k++) raster[px * 4 + k, (pz + 1) * 4] = 0;
            }

        // Integer division picks the middle cell column. With n = 5, gap is 8 and cells 9..11 are
        // cleared in rows 0 and 20.
        var gap = n / 2 * 4;
        for (var k = 1; k < 4; k++) { raster[gap + k, 0] = 0; raster[gap + k, n * 4] = 0; }
        LRaster(in f, raster, 0, 0, 1, 2.4, tall: true);

        // Centre meeting point.
        var centreU = n / 2 * 4 + 1.5;
        var centreV = n / 2 * 4 + 1.5;
        LBlock(in f, centreU, centreV, centreU + 2, centreV + 2, 1.0, 1.8, 24, false);
        // The four 1.8-tall blocks start at 2.8, 4.6, 6.4 and 8.2, forming one unbroken column
        // from the base block's top at 2.8 up to 10.0.
        for (var i = 0; i < 4; i++)
            LBlock(
                in f,
                centreU + 0.5,
                centreV + 0.5,
                centreU + 1.5,
                centreV + 1.5,
                2.8 + i * 1.8,
                1.8,
                1,
                true);
        LBlock(in f, centreU + 1.5, centreV + 0.5, centreU + 3.5, centreV + 1.5, 8.2, 1.2, Apple);
    }

    /// <summary>
    /// Lays a square floor border two cells wide, striped every two cells, with a doorway in the
    /// front. The floor is centred on the frame origin and topped by a striped pyramid roof and
    /// inset plates.
    /// </summary>
    private void LandmarkCircusTent(in LandmarkFrame f, int size, int v = 0)
    {
        int[] tones =
            [Apple, 23, 24, 28];
        var tone = tones[v % tones.Length];
        var floor = size;
        var mat = new int[floor, floor];
        for (var u = 0; u < floor; u++)
            for (var w = 0; w < floor; w++)
                if (u < 2 || w < 2 || u >= floor - 2 || w >= floor - 2)
                {
                    // edge is the position along the border: w on the front and back strips, u on
                    // the sides. edge / 2 % 2 then alternates tone and colour 1 every two cells.
                    var edge = u < 2 ? w : u >= floor - 2 ? w : u;
                    mat[u, w] = edge / 2 % 2 == 0 ? tone : 1;
                }

        // Clears two cells at the middle of the front (x = floor/2 - 1 and floor/2) through both
        // border rows. For floor = 12 that is x = 5 and 6.
        for (var x = floor / 2 - 1; x < floor / 2 + 1; x++)
            for (var z = 0; z < 2; z++) mat[x, z] = 0;
        LRaster(in f, mat, -floor / 2.0, -floor / 2.0, 1, 3.6);
        // The roof overhangs the walls by half a unit on each side, and its layers alternate tone
        // and colour 1 by parity.
        LPyramid(in f, -floor / 2.0 - 0.5, -floor / 2.0 - 0.5, floor / 2.0 + 0.5, floor / 2.0 + 0.5, 4.6, tone, 1,
            layer => layer % 2 == 0 ? tone : 1, 0.5);
        LPlates(in f, -floor / 2.0 + 2, -floor / 2.0 + 2, floor / 2.0 - 2, floor / 2.0 - 2, 1, 1, 5);
    }

    /// <summary>
    /// Rims a w-by-d tray with one-high blocks and fills each interior cell with one part. The
    /// part's colour is picked by hashing its position with the seed. For w = 12, d = 12 * 2 / 3 =
    /// 8.
    /// </summary>
    private void LandmarkBallPit(in LandmarkFrame f, int w, int seed)
    {
        var d = w * 2 / 3;
        const int APPLE = 21, CITRUS = 23, BLOSSOM = 24, INK = 28, FOREST = 37, PINE = 106, MOSS = 119, SNOW = 1, SLATE = 107, NIGHT = 140;
        int[] balls = [APPLE, BLOSSOM, CITRUS, INK, FOREST, PINE, MOSS, SNOW, SLATE, NIGHT];
        // The front and back rims span the full width, while the side rims cover only 1..d-1, so
        // the corners are placed once.
        LBlock(in f, 0, 0, w, 1, 1, 0.6, CITRUS);
        LBlock(in f, 0, d - 1, w, d, 1, 0.6, CITRUS);
        LBlock(in f, 0, 1, 1, d - 1, 1, 0.6, CITRUS);
        LBlock(in f, w - 1, 1, w, d - 1, 1, 0.6, CITRUS);
        for (var i = 1; i < w - 1; i++)
            for (var j = 1; j < d - 1; j++)
            {
                // The hash mixes the seed with i and j, so every cell draws independently. The
                // modulus picks one of the ten entries in balls.
                var h = LHash(seed + i, j);
                LPart(in f, "3022", balls[(int)(h % (uint)balls.Length)], i, j, 1);
            }
    }

    /// <summary>
    /// Builds a round ride: a striped floor disc, a plinth, eight posts with seats, then two
    /// stacked canopy discs with counter-alternating stripes and parts on top.
    /// </summary>
    private void LandmarkCarousel(in LandmarkFrame f, int radius, int v = 0)
    {
        int[] candy =
            [Apple, 23, 24, 28];
        var sky = candy[v % candy.Length];
        // Sky cycles with v, while sails advances once every four variants. For example, v = 5
        // gives sky = candy[1] and sails = candy[2].
        var sails = candy[(v / 4 + 1) % candy.Length];
        var radial = (double)radius;
        // Floor disc.
        LDisc(in f, 0, 0, radial, 1, 2, (u, w) =>
        {
            var r = Math.Sqrt(u * u + w * w);
            // Cells within 1.2 of the disc's edge form a solid sky band.
            if (r > radial - 1.2) return sky;
            // Floor of atan2 * 4 / π numbers eight 45° sectors from -4 to 3. The & 1 alternates
            // correctly for negative sectors too; 100° gives 2.22, so sector 2 and sails.
            var sector = (int)Math.Floor(Math.Atan2(w, u) * 4 / Math.PI);
            return (sector & 1) == 0 ? sails : 1;
        });
        // Central plinth and eight spars, each with a seat.
        LBlock(in f, -1, -1, 1, 1, 1.4, 3.6, 23, true);
        for (var i = 0; i < 8; i++)
        {
            // Odd multiples of 22.5° put each post in the middle of a sector rather than on a
            // stripe boundary.
            var a = i * Math.PI / 4 + Math.PI / 8;
            var sx = Math.Round(Math.Cos(a) * (radial - 2));
            var sz = Math.Round(Math.Sin(a) * (radial - 2));
            LBlock(in f, sx - 0.5, sz - 0.5, sx + 0.5, sz + 0.5, 1.4, 3.6, 1, true);
            var g = i % 2 == 0 ? sails : sky;
            // The seat is centred one unit to +u when the post lies nearer the u axis (|cos a| >
            // 0.5) and one unit to -u otherwise, with a 2-by-2 footprint.
            LBlock(in f, sx + (Math.Abs(Math.Cos(a)) > 0.5 ? 1 : -1) - 1, sz - 1,
                   sx + (Math.Abs(Math.Cos(a)) > 0.5 ? 1 : -1) + 1, sz + 1, 2.6, 1.2, g);
        }

        // Canopy disc with a smaller counter-striped disc above.
        var canopyY = 5.2;
        LDisc(in f, 0, 0, radial + 1, canopyY, 2, (u, w) => ((int)Math.Floor(Math.Atan2(w, u) * 4 / Math.PI) & 1) == 0 ? sky : 1);
        // The upper disc is 2.5 units smaller than the lower one and swaps the two colours, so its
        // stripes sit opposite the ones below.
        LDisc(in f, 0, 0, radial - 1.5, canopyY + 0.4, 2, (u, w) => ((int)Math.Floor(Math.Atan2(w, u) * 4 / Math.PI) & 1) == 0 ? 1 : sky);
        LCentred(in f, "3943b", 28, 0, 0, canopyY + 0.8);
        LCentred(in f, "3942c", 1, 0, 0, canopyY + 0.8 + 1.2);
    }

    /// <summary>
    /// Draws a wheel in the vertical plane at v = 0 and fills an (across, row) grid of 0.6-tall
    /// cells. Rim, spokes and gondolas are drawn in that order, so later writes replace earlier
    /// ones. It then emits one block per cell and adds A-frame legs on both sides, an axle and a
    /// base.
    /// </summary>
    private void LandmarkFerrisWheel(in LandmarkFrame f, int radius, int v = 0)
    {
        var r = (double)radius;
        var hub = r + 2.4;
        var pixels = new Dictionary<(int, int), int>();
        // Converts a continuous position to a grid cell. Rows below the base are dropped.
        void Mark(double az, double up, int colour)
        {
            var ia = (int)Math.Floor(az);
            var iup = (int)Math.Floor(up / 0.6);
            if (iup < 0) return;
            pixels[(ia, iup)] = colour;
        }
        // Rim drawn straight onto its plane, alternating colours by sector.
        var upCount = (int)Math.Ceiling(2 * (r + 1) / 0.6);
        for (var az = -(int)r - 1; az <= (int)r; az++)
            for (var up = 0; up < upCount; up++)
            {
                var u = az + 0.5;
                // g is the cell centre's height relative to the hub. A cell is kept only if its
                // distance from the hub lies in the band from r - 1.1 to r.
                var g = (up + 0.5) * 0.6 - hub;
                var rad = Math.Sqrt(u * u + g * g);
                if (rad > r || rad < r - 1.1) continue;
                // Alternates colours across sixteen 22.5° sectors. A negative odd sector gives % 2
                // = -1, which is not 0, so the alternation still holds below the axis.
                pixels[(az, up)] = (int)Math.Floor(Math.Atan2(g, u) * 8 / Math.PI) % 2 == 0
                    ? 1
                    : Apple;
            }
        // Eight spokes.
        for (var i = 0; i < 8; i++)
            for (var step = 0.8; step < r - 1; step += 0.4)
                Mark(Math.Cos(i * Math.PI / 4) * step, hub + Math.Sin(i * Math.PI / 4) * step, 24);
        // Eight gondolas around the rim.
        int[] boats = [23, Apple, 28, 24,
                       26, 1, 23, Apple];
        var boat = new int[8];
        // Rotates the palette by v; for example, v = 2 starts at boats[2].
        for (var i = 0; i < 8; i++) boat[i] = boats[(i + v) % 8];
        for (var i = 0; i < 8; i++)
        {
            // Gondolas sit at sector mid-angles, 1.2 inside the rim. Each covers two columns and
            // three rows.
            var a = i * Math.PI / 4 + Math.PI / 8;
            var bu = Math.Cos(a) * (r - 1.2);
            var bv = hub + Math.Sin(a) * (r - 1.2);
            for (var du = -1; du <= 0; du++)
                for (var dv = -1; dv <= 1; dv++) Mark(bu + du + 0.5, bv + dv * 0.6, boat[i]);
        }

        foreach (var ((az, up), colour) in pixels)
            LBlock(in f, az, -0.5, az + 1, 0.5, 1 + up * 0.6, 0.6, colour);
        // Wheel inside two axle supports.
        var key = new HashSet<(int, int)>();
        var anchor = r * 0.55;
        // Samples each leg from the ground at ±anchor toward the axle. The bound 1.0001 keeps the
        // frac ≈ 1 sample despite floating-point drift, and the set removes repeated cells.
        for (var frac = 0.0; frac <= 1.0001; frac += 0.04)
            foreach (var side in new[] { -1, +1 })
                key.Add(((int)Math.Floor(side * (1 - frac) * anchor + (side < 0 ? 0 : 0)
                                         + (side < 0 ? -0.5 : -0.5)),
                         (int)Math.Floor(frac * hub / 0.6)));
        // Both supports reuse the same leg cells at v = ±2, one on each side of the wheel, with
        // colours alternating by row.
        foreach (var sy in new[] { -1, +1 })
            foreach (var (az, up) in key)
                LBlock(in f, az, sy * 2 - 0.5, az + 1, sy * 2 + 0.5,
                       1 + up * 0.6, 0.6, up % 2 == 0 ? 28 : 1);
        // The axle runs from v = -2.5 to 2.5 at hub height, bridging both supports.
        LBlock(in f, -1, -2.5, 1, 2.5, 1 + hub - 0.3, 0.6, 26);
        LPlates(in f, -anchor - 1.5, -3.5, anchor + 1.5, 3.5, 1, 1, 194);
    }

    // Landmark helpers
    // -------------------------------------------------------------------------
    // A single room's four walls, with an optional door in the front wall and a pair of
    // windows in each wall. The caller adds the roof.
    private void LRoom(in LandmarkFrame f, double u0, double v0, int w, int d, double y, int wall, bool door)
    {
        // Hole predicates compare i with cw. For w = 8, the door occupies i 6..9 below c = 6, and
        // the front windows occupy i 2..3 and 12..13.
        var cw = w * 2;
        // Subtraction binds tighter than &, so this is (d - 3) rounded down to even. For d = 8 it
        // gives 4, so the side windows cover j = 4..5.
        var win = d - 2 - 1 & ~1;
        LBlock(in f, u0, v0, u0 + w, v0 + 1, y, 3.6, wall, tall: false,
            hole: (i, _, c) => (door && c < 6 && i >= cw / 2 - 2 && i < cw / 2 + 2)
                || ((c == 3 || c == 4) && ((i is >= 2 and <= 3) || (i >= cw - 4 && i <= cw - 3))));
        LBlock(in f, u0, v0 + d - 1, u0 + w, v0 + d, y, 3.6, wall, tall: false,
            hole: (i, _, c) => (c == 3 || c == 4) && ((i is >= 2 and <= 3) || (i >= cw - 4 && i <= cw - 3)));
        LBlock(in f, u0, v0 + 1, u0 + 1, v0 + d - 1, y, 3.6, wall, tall: false,
            hole: (_, j, c) => (c == 3 || c == 4) && j >= win && j < win + 2);
        LBlock(in f, u0 + w - 1, v0 + 1, u0 + w, v0 + d - 1, y, 3.6, wall, tall: false,
            hole: (_, j, c) => (c == 3 || c == 4) && j >= win && j < win + 2);
    }

    /// <summary>
    /// The walls rise 3.6 from 1, so the roof slab sits at 4.6. The false front rises from 5.2,
    /// just above the slab, on the front row only, with trim on the front edge between the corners.
    /// </summary>
    private void LHouse(in LandmarkFrame f, double u0, double v0, int w, int d, int wall, int roof, int trim,
        double falseFront)
    {
        LRoom(in f, u0, v0, w, d, 1, wall, door: true);
        LBlock(in f, u0, v0, u0 + w, v0 + d, 4.6, 0.6, roof);
        LBlock(in f, u0, v0, u0 + w, v0 + 1, 5.2, falseFront, wall);
        LBlock(in f, u0 + 1, v0, u0 + w - 1, v0 + 1, 4.6, 0.6, trim);
    }

    private void LandmarkWesternStreet(in LandmarkFrame f, int house)
    {
        const int ALDER = 154, CLAY = 194, PEONY = 26, POPPY = 24, WOOD = 192, APPLE = 21, CITRUS = 23;
        (int wall, int roof, int trim)[] styles =
            [(WOOD, ALDER, 5), (CLAY, PEONY, 199), (CITRUS, 1, POPPY), (APPLE, WOOD, 1)];
        for (var i = 0; i < styles.Length; i++)
        {
            // Houses sit house + 3 apart, leaving three-unit gaps. Their depth is house - 2, and
            // the false fronts alternate between 1.8 and 2.4 tall.
            var u = i * (house + 3);
            LHouse(in f, u, 0, house, house - 2, styles[i].wall, styles[i].roof, styles[i].trim, 1.8 + i % 2 * 0.6);
        }

        // A boardwalk along the front of the row.
        LPlates(in f, 0, -3, styles.Length * (house + 3) - 3, 0, 1, 1, 5);
    }

    /// <summary>
    /// Raises a two-cell-thick square wall with empty 3-by-3 corners and a two-cell gate. Corner
    /// towers fill the gaps, a taller keep stands in the middle, and crenels run along the front
    /// and back.
    /// </summary>
    private void LandmarkSandcastle(in LandmarkFrame f, int size)
    {
        var m = size;
        var mat = new int[m, m];
        for (var u = 0; u < m; u++)
            for (var v = 0; v < m; v++)
                if ((u < 2 || v < 2 || u >= m - 2 || v >= m - 2) && ((u >= 3 && u < m - 3) || (v >= 3 && v < m - 3)))
                    mat[u, v] = 5;
        for (var x = m / 2 - 1; x < m / 2 + 1; x++)
            for (var z = 0; z < 2; z++) mat[x, z] = 0;
        LRaster(in f, mat, 0, 0, 1, 3.0);
        (double u, double v, double wall)[] towers =
            [(-1, -1, 6.0), (m - 3.0, -1, 6.6), (-1, m - 3.0, 7.2), (m - 3.0, m - 3.0, 6.0)];
        foreach (var (u, v, wall) in towers) LandmarkSandTower(in f, u, v, wall);
        LandmarkSandTower(in f, m / 2.0 - 2, m / 2.0 - 2, 9.6);
        // Crenels along the front and back walls, leaving the gate clear.
        for (var u = 4; u < m - 3; u += 2)
        {
            // Crenels go every other unit, but the front row skips u = m/2 - 1 and m/2, where the
            // gate is.
            if (u < m / 2 - 1 || u >= m / 2 + 1) LBlock(in f, u, 0, u + 1, 1, 4.0, 0.6, 5);
            LBlock(in f, u, m - 1, u + 1, m, 4.0, 0.6, 5);
        }
    }

    /// <summary>
    /// Builds a 4-by-4 tower: a one-thick ring wall, lid plates at 1 + height, a block on each
    /// corner 0.2 above that, and a centred part.
    /// </summary>
    private void LandmarkSandTower(in LandmarkFrame f, double u, double v, double height)
    {
        LRing(in f, u, v, u + 4, v + 4, 1, 1, height, 5);
        LPlates(in f, u, v, u + 4, v + 4, 1 + height, 1, 5);
        LBlock(in f, u, v, u + 1, v + 1, 1 + height + 0.2, 0.6, 5);
        LBlock(in f, u + 3, v, u + 4, v + 1, 1 + height + 0.2, 0.6, 5);
        LBlock(in f, u, v + 3, u + 1, v + 4, 1 + height + 0.2, 0.6, 5);
        LBlock(in f, u + 3, v + 3, u + 4, v + 4, 1 + height + 0.2, 0.6, 5);
        LCentred(in f, "3942c", 199, u + 1.5, v + 1.5, 1 + height + 0.8);
    }

    /// <summary>
    /// Places three domes that share one used set, so a cell where domes overlap is emitted only by
    /// the first dome. A striped command tower rises from the main dome's top.
    /// </summary>
    private void LandmarkSpaceDomes(in LandmarkFrame f, int radius)
    {
        var used = new HashSet<(int, int, int)>();
        LDome(in f, 0, 0, radius, 1, used);
        LDome(in f, radius + 4, radius - 1, Math.Max(3, radius * 2 / 3), 1, used);
        LDome(in f, -radius - 3, radius - 2, Math.Max(3, radius / 2), 1, used);
        // The command tower: alternating layers up to a cap.
        var baseY = 1 + Math.Floor(radius / 0.6) * 0.6;
        const int ICE = 26;
        for (var u = 0; u < 6; u++)
            LBlock(in f, -1, -1, 1, 1, baseY + u * 1.8, 1.8, u % 2 == 0 ? ICE : 1, true);
        LBlock(in f, -1, -1, 1, 1, baseY + 10.8, 0.6, Apple);
    }

    /// <summary>
    /// Stacks 0.6-tall layers of a hemisphere whose footprint shrinks by reach = √(radius² −
    /// height²). Each layer keeps only a rim about 1.3 thick, except the top two, which are solid.
    /// A doorway is left on the -v side. For radius 3 and k = 3, reach is 2.4.
    /// </summary>
    private void LDome(in LandmarkFrame f, double cu, double cv, double radius, double y, HashSet<(int, int, int)> used)
    {
        const int ICE = 26;
        var layers = (int)Math.Floor(radius / 0.6);
        for (var k = 0; k < layers; k++)
        {
            var rk = k * 0.6;
            var reach = Math.Sqrt(Math.Max(0, radius * radius - rk * rk));
            for (var du = -(int)Math.Ceiling(reach); du < Math.Ceiling(reach); du++)
                for (var dv = -(int)Math.Ceiling(reach); dv < Math.Ceiling(reach); dv++)
                {
                    var rr = Math.Sqrt((du + 0.5) * (du + 0.5) + (dv + 0.5) * (dv + 0.5));
                    // The doorway skips cells with |du + 0.5| < 1.2, meaning du = -1 and 0, on the
                    // -v side of the first four layers.
                    if (rr > reach || (rr < reach - 1.3 && k < layers - 2)
                        || (k < 4 && Math.Abs(du + 0.5) < 1.2 && dv + 0.5 < 0))
                        continue;
                    // Keys use the rounded dome centre, so cells from different domes at the same
                    // spot collide, and Add returning false skips them.
                    if (!used.Add(((int)Math.Round(cu) + du, k, (int)Math.Round(cv) + dv))) continue;
                    // Addition binds tighter than &, so layer 2 gets a checkerboard. The & 1 also
                    // works for negative sums.
                    var colour = k == 2 && (du + dv & 1) == 0 ? ICE : 1;
                    LPart(in f, "3003", colour, cu + du, cv + dv, y + k * 0.6);
                }
        }
    }

    private void LandmarkRocket(in LandmarkFrame f, int height, int v = 0)
    {
        const int APPLE = 21, CITRUS = 23, BLOSSOM = 24, POPPY = 28;
        int[] livery = [APPLE, CITRUS, BLOSSOM, POPPY];
        var fin = livery[v % livery.Length];
        int[] body = [1, 1, fin, 1, 1, 26, 1, 1];
        // Body layers are 1.8 tall starting at 4.6. The eight-step pattern puts the fin colour at
        // index 2 and colour 26 at index 5.
        for (var u = 0; u < height / 2; u++)
            LBlock(in f, -2, -2, 2, 2, 4.6 + u * 1.8, 1.8, body[u % body.Length], true);
        // The nose tapers to a point.
        LPyramid(in f, -2, -2, 2, 2, 4.6 + height / 2 * 1.8, fin, 1, null, 0.5);
        // Four stabilizing fins at the quarter turns.
        for (var i = 0; i < 4; i++)
        {
            // Each fin is drawn at the same local coordinates through a frame turned a further i
            // quarter turns. The & 3 keeps the turn count in 0..3.
            var s = new LandmarkFrame(f.Site, f.X, f.Z, (f.Turns + i) & 3);
            for (var k = 0; k < 6; k++)
                LBlock(in s, 2, -0.5, 2 + Math.Max(1, 3 - k / 2), 0.5,
                       1 + k * 0.6, 0.6, fin);
            LBlock(in s, 2, -0.5, 3, 0.5,
                   4.6, 3.6, 26);
        }

        // The base stand is 3.6 tall from 1, ending at 4.6, where the body begins.
        LBlock(in f, -2, -2, 2, 2, 1, 3.6, 26, true);
    }

    private void LandmarkDollhouse(in LandmarkFrame f, int w, int v = 0)
    {
        var (wall, roof, trim) = v % 4 == 0
            ? (1, Apple, 24)
            : v % 4 == 1 ? (1, 23, 24)
            : v % 4 == 2 ? (24, 23, 1) : (Apple, 26, 24);
        // For w = 10, d = 6.
        var d = w - 4;
        // Ground room walls end at 4.6, where the floor slab goes. The upper room starts on the
        // slab at 5.2 and ends at 8.8, where both the roof and the chimney start.
        LRoom(in f, 0, 0, w, d, 1, wall, door: true);
        LBlock(in f, 0, 0, w, d, 4.6, 0.6, trim);
        LRoom(in f, 0, 0, w, d, 5.2, wall, door: false);
        LPlates(in f, 1, 1, w - 1, d - 1, 1, 1, trim);
        // Hip roof.
        LPyramid(in f, -0.5, -0.5, w + 0.5, d + 0.5,
                 8.8, roof, 26, null, 1);
        // Chimney.
        LBlock(in f, w - 4, d - 4, w - 3, d - 3, 8.8, 3.0, 26);
        // A doorstep and two small ledges on the front wall.
        LPlates(in f, w / 2.0 - 1, -1, w / 2.0 + 1, 0, 1, 1, 5);
        LBlock(in f, 2, -1, 3, 0, 3.4, 0.6, 28);
        LBlock(in f, w - 3, -1, w - 2, 0, 3.4, 0.6, 28);
    }

    /// <summary>
    /// Raises a one-thick square wall with 3-by-3 corners left open, a four-cell front gate and
    /// crenels on every side. Corner towers get ledges and pyramid roofs, and a central ring and a
    /// block near the back are added.
    /// </summary>
    private void LandmarkFort(in LandmarkFrame f, int size)
    {
        const int BARK = 192;
        var m = size;
        var mat = new int[m, m];
        for (var u = 0; u < m; u++)
        for (var v = 0; v < m; v++)
            if ((u < 1 || v < 1 || u >= m - 1 || v >= m - 1) && ((u >= 3 && u < m - 3) || (v >= 3 && v < m - 3))) mat[u, v] = BARK;
        // Clears x from m/2 - 2 to m/2 + 1 in the front row; the crenel loop below skips the same
        // range.
        for (var x = m / 2 - 2; x < m / 2 + 2; x++) mat[x, 0] = 0;
        LRaster(in f, mat, 0, 0, 1, 3.6, tall: true);
        // Crenels along every wall, leaving the gate clear.
        for (var u = 4; u < m - 3; u += 2)
        {
            if (u < m / 2 - 2 || u >= m / 2 + 2) LBlock(in f, u, 0, u + 1, 1, 4.6, 1.2, BARK);
            LBlock(in f, u, m - 1, u + 1, m, 4.6, 1.2, BARK);
        }
        for (var v = 4; v < m - 3; v += 2) { LBlock(in f, 0, v, 1, v + 1, 4.6, 1.2, BARK); LBlock(in f, m - 1, v, m, v + 1, 4.6, 1.2, BARK); }
        (double u, double v)[] corners = [(-1, -1), (m - 3.0, -1), (-1, m - 3.0), (m - 3.0, m - 3.0)];
        const int ALDER_YELLOW = 154, CLAY_RED = 194;
        foreach (var (u, v) in corners)
        {
            // Corner towers with a roof ledge and a pyramid roof.
            LRing(in f, u, v, u + 4, v + 4, 1, 1, 7.2, BARK);
            // The ledge overhangs the tower by half a unit all round, at its top of 8.2.
            LBlock(in f, u - 0.5, v - 0.5, u + 4.5, v + 4.5,
                   8.2, 0.6, ALDER_YELLOW);
            LPyramid(in f, u, v, u + 4, v + 4, 8.8, ALDER_YELLOW, 1, null, 1);
        }
        LRing(in f, m / 2.0 - 2, m / 2.0 - 2, m / 2.0 + 2, m / 2.0 + 2, 1, 1, 1.2, CLAY_RED);
        LBlock(in f, 3, m - 4, 9, m - 3, 1, 1.2, BARK);
    }

    private void LandmarkWaterTower(in LandmarkFrame f, int height, int v = 0)
    {
        const int APPLE = 21, CITRUS = 23, BLOSSOM = 24, POPPY = 28;
        var cap = new[] { APPLE, CITRUS, BLOSSOM, POPPY }[v % 4];
        // Four scaffold posts carry the tank; cross-braces every few layers tie them.
        foreach (var (pu, pv) in new[] { (0.0, 0.0), (3.0, 0.0), (0.0, 3.0), (3.0, 3.0) })
            LBlock(in f, pu, pv, pu + 1, pv + 1, 1, height, Bark, true);
        // Braces repeat every 3.6 from 4.6 while below the post tops at 1 + height, tying the v =
        // 0 and v = 3 post pairs.
        for (var z = 4.6; z < 1 + height; z += 3.6)
        {
            LBlock(in f, 0, 0, 4, 1, z, 0.6, 194);
            LBlock(in f, 0, 3, 4, 4, z, 0.6, 194);
        }

        // The tank: a floor, a ring wall, a lid and a pyramid roof.
        var top = 1 + height;
        // The tank stacks 0.6 floor, 4.2 ring, 0.6 lid, then the roof at top + 5.4, each starting
        // where the previous ends.
        LBlock(in f, -1, -1, 5, 5, top, 0.6, 194);
        LRing(in f, -1, -1, 5, 5, 1, top + 0.6, 4.2, Bark);
        LBlock(in f, -1, -1, 5, 5, top + 4.8, 0.6, 194);
        LPyramid(in f, -1.5, -1.5, 5.5, 5.5, top + 5.4, cap, 1, null, 1);
        LBlock(in f, 3.5, -1.5, 4.5, -0.5, 1, height, 26);
    }

    private void LandmarkWindmill(in LandmarkFrame f, int height, int v = 0)
    {
        const int APPLE = 21, CITRUS = 23, POPPY = 28, BLOSSOM = 24;
        var livery = new[] { APPLE, CITRUS, POPPY, BLOSSOM }[v % 4];
        LRing(in f, -3, -3, 3, 3, 1, 1, height * 0.6, 1);
        // Snaps the top of the lower ring to the 0.6 grid; height 10 gives 7.0. top3 does the same
        // for the upper ring.
        var top2 = 1 + Math.Round(height * 0.6 / 0.6) * 0.6;
        LRing(in f, -2, -2, 2, 2, 1, top2, height * 0.4, 194);
        var top3 = top2 + Math.Round(height * 0.4 / 0.6) * 0.6;
        LPyramid(in f, -2.5, -2.5, 2.5, 2.5, top3, livery, 1, null, 1);
        // Four sails around a hub in front of the body.
        var hubY = top2 + height * 0.2;
        // The sails lie in the slab v = -4..-3, in front of the body. Horizontal arms reach to u =
        // ±8, and the vertical arms run 6.6 above hubY + 1.2 and below from hubY - 7.8. The hub
        // block fills the crossing.
        LBlock(in f, -8, -4, -1, -3, hubY - 1.2, 2.4, 1);
        LBlock(in f, 1, -4, 8, -3, hubY - 1.2, 2.4, 1);
        LBlock(in f, -1, -4, 1, -3, hubY + 1.2, 6.6, 1);
        LBlock(in f, -1, -4, 1, -3, hubY - 7.8, 6.6, 1);
        LBlock(in f, -1, -4, 1, -3, hubY - 1.2, 2.4, Bark);
    }

    private void LandmarkQuidditch(in LandmarkFrame f, int length)
    {
        // For length 30, w = 20.
        var w = length * 2 / 3;
        // A ring marking the centre of the pitch.
        LDisc(in f, length / 2.0, w / 2.0, 6, 1, 1, (u, v) =>
        {
            var r = Math.Sqrt(u * u + v * v);
            // Only cells with 4.6 < r < 6 return colour 1, giving a thin ring; all others return
            // 0.
            if (!(r > 4.6) || !(r < 6)) return 0;
            return 1;
        });
        // Three hoops on posts at each end.
        for (var g = 0; g < 2; g++)
        {
            // Goals stand three cells in from either end. The middle post, at 10.8, is taller than
            // the two 7.2 side posts five units away.
            var gx = g == 0 ? 3 : length - 4;
            foreach (var (gz, h) in new[] { (w / 2.0 - 5, 7.2), (w / 2.0, 10.8), (w / 2.0 + 5, 7.2) })
            {
                LBlock(
                    in f,
                    gx - 0.5,
                    gz - 0.5,
                    gx + 0.5,
                    gz + 0.5,
                    1.0,
                    h,
                    24,
                    true);
                LHoop(in f, gx, gz, 1 + h, g == 0 ? 21 : 23);
            }
        }

        // Stands stepping up along both sides.
        for (var s = 0; s < 3; s++)
        {
            // Each tier sits one row further out and is taller: 1.2, 2.4 and 3.6 for s = 0..2.
            LBlock(in f, 2, -3 - s, length - 2, -2 - s, 1.0, 0.6 * (s + 1) * 2, s % 2 == 0 ? 21 : 24);
            LBlock(in f, 2, w + 2 + s, length - 2, w + 3 + s, 1.0, 0.6 * (s + 1) * 2, s % 2 == 0 ? 21 : 24);
        }
    }

    // One hoop standing upright through (`cu`, `cv`), drawn as a ring of single plates.
    private void LHoop(in LandmarkFrame f, double cu, double cv, double y, int colour)
    {
        // Cell centres span u offsets -2.5..2.5 and nine 0.6 rows, and g is measured from y + 2.7.
        // A cell is kept if its distance lies between 1.4 and 2.6. For j = 4, du = -3 is kept
        // (2.5) and du = 0 is skipped (0.5).
        for (var du = -3; du < 3; du++)
            for (var j = 0; j < 9; j++)
            {
                var sv = du + 0.5;
                var g = (j + 0.5) * 0.6 - 2.7;
                var r = Math.Sqrt(sv * sv + g * g);
                if (r <= 2.6 && r >= 1.4)
                    LBlock(in f, cu + du, cv - 0.5, cu + du + 1, cv + 0.5,
                           y + j * 0.6, 0.6, colour);
            }
    }
}
