/*
 * Holds the shared state and terrain helpers for laying out a seeded bay city around the map
 * centre (8192 m). Road and Ring snap their ends to roads that already exist, then go through
 * AddRoad. AddRoad records the road in the plan, splits it into indexed pieces and grades the
 * ground under it with Bed. Land raises mounds, cuts the northern and eastern quays and seabed,
 * deepens a canal strip and paves two landings. Pad levels building plots. A byte tag grid and two
 * spatial hashes let later steps see which cells and areas are already taken by roads, buildings
 * or props.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
namespace ValteTor.Core;
public static partial class CityStarter
{
    sealed partial class BayComposer
    {
        /// <summary>
        /// Delegate that reports a model's bounding box; Extent calls it at most once per model
        /// name and caches the answer.
        /// </summary>
        CityStarterBounds _bounds;
        const float CentreF = 8192f;
        const int MostSites = 1080;
        const int City = 35;
        const int Side = 1024;
        /// <summary>
        /// First cell index on both axes covered by the tag grid; with Side 1024 the grid spans
        /// cells 3584..4607, i.e. world metres 7168..9216, centred on CentreF.
        /// </summary>
        const int CellLow = 3584;
        /// <summary>
        /// Per-cell use recorded in _tag; 0 means untouched and is also what TagAt reports outside
        /// the grid.
        /// </summary>
        const byte TagRoad = 1, TagBuilding = 2, TagSquare = 3, TagPath = 4, TagGarden = 5;
        readonly CityStarterPlan _plan;
        readonly Noise _noise;
        readonly CityLandscape _land;
        CityLandscapeEdit _edit;
        readonly byte[] _tag;
        readonly Dictionary<string, int> _used;
        readonly Dictionary<long, int> _inChunk;
        /// <summary>
        /// Axis-aligned footprints registered by AddBox, indexed by _boxBins in PropBin-sized
        /// squares so Taken only tests nearby boxes.
        /// </summary>
        readonly List<(float X0, float Z0, float X1, float Z1)> _boxes;
        readonly Dictionary<long, List<int>> _boxBins;
        /// <summary>
        /// Xorshift state; the constructor forces the low bit on so the state is never zero, which
        /// would make every later draw zero.
        /// </summary>
        uint _random;
        const int MostCars = 48, MostProps = 14000;
        internal const float PhotoU = -168f, PhotoV = 268f;
        byte[] _distance = null!;
        int _x0, _z0, _w, _h, _nextProp = 1, _room = int.MaxValue;
        /// <summary>
        /// Cache keyed by model name, including models whose bounds are unknown, so the delegate is
        /// not asked again for them.
        /// </summary>
        readonly Dictionary<string, (bool Known, Vector3 Min, Vector3 Max)> _extents = new(StringComparer.Ordinal);
        readonly List<Way> _ways = new();
        readonly List<Piece> _pieces = new();
        /// <summary>
        /// Maps a PieceBin-sized square to indices in _pieces whose segment passes near that
        /// square; RoadNear reads it.
        /// </summary>
        readonly Dictionary<long, List<int>> _pieceBins = new();
        const int PieceBin = 32;
        const int HarbourBed = 26;
        const float BridgeU0 = -142f, BridgeWidth = 20f;
        const float BridgeV0 = -288f, BridgeV1 = -150f;
        const int BridgeLevel = 40;
        string? _lastPalette;
        Way _avenue0 = null!, _avenue1 = null!, _avenue2 = null!, _avenue3 = null!, _avenue4 = null!;
        Way _quayW = null!, _quayE = null!, _eastN = null!, _eastS = null!;
        Way _diag1 = null!, _diag2 = null!, _south1 = null!, _south2 = null!;
        Way _cross1 = null!, _cross2 = null!, _cross3 = null!, _cross4 = null!;
        Way _west1 = null!, _west2 = null!, _west3 = null!, _conn1 = null!, _conn2 = null!;
        Way _parkN = null!, _parkS = null!, _lower1 = null!, _lower2 = null!, _lower3 = null!;
        Way _bizIn = null!, _ringBiz = null!, _spoke1 = null!, _spoke2 = null!, _spoke3 = null!, _spoke4 = null!;
        Way _outer1 = null!, _outer2 = null!, _outer3 = null!, _outer4 = null!, _bizLink = null!;
        Way _rowA = null!, _rowB = null!, _rowC = null!, _switch1 = null!, _switch2 = null!, _hillLink = null!;
        Way _lane1 = null!, _lane2 = null!, _lane3 = null!, _lane4 = null!, _lane5 = null!, _lane6 = null!, _lane7 = null!;
        Way _beach1 = null!, _beach2 = null!, _beachCross = null!;
        Way _castle1 = null!, _castle2 = null!, _castle3 = null!, _farmRoad = null!;
        const float GreenU0 = -920f, GreenU1 = 560f, GreenV0 = -720f, GreenV1 = 900f;
        const CityRoadKind Lane = CityRoadKind.Street;
        const float DamU = -215f, DamV = 472f, DamWide = 1.12f;
        const float Dam = 58f, Inner1 = 110f, Outer1 = 135.5f, Inner2 = 187.5f, Outer2 = 213f, Singel = 265f;
        const float CanalOne = 122.75f, CanalTwo = 200.25f, CanalHalf = 6f;
        const int CanalBed = 29;
        const float Quayside = 4f;
        const float BendOut = 1.06418f;
        Way[] _dam = null!;
        Way[] _inner1 = null!, _outer1a = null!, _inner2 = null!, _outer2a = null!, _singel = null!;
        Way _southBank = null!, _northBank = null!;
        Way _hq1 = null!, _hq2 = null!, _hq3 = null!, _hq4 = null!, _hq5 = null!;
        Way _works1 = null!, _works2 = null!, _works3 = null!, _works4 = null!;
        Way _edge1 = null!, _edge2 = null!, _edge3 = null!, _edge4 = null!, _edge5 = null!;
        Way _north0 = null!, _north1 = null!;
        Way[] _hill = null!, _slope = null!, _rim = null!;
        Way _inner0 = null!, _inner1b = null!, _inner2b = null!, _inner3 = null!, _inner4 = null!, _inner5 = null!, _inner6 = null!;
        Way _river1 = null!, _river2 = null!;
        int _firstQuarterRoad;

        public BayComposer(int seed, CityStarterBounds bounds)
        {
            _bounds = bounds;
            _plan = new CityStarterPlan();
            _noise = new Noise(seed ^ 1398030660);
            _land = new CityLandscape(seed, CityLandscapeTemplate.Starter, 256) { WithoutVolcanoMoat = true };
            _tag = new byte[Side * Side];
            _used = new(StringComparer.Ordinal);
            _inChunk = new();
            _boxes = new();
            _boxBins = new();
            // Multiplies the seed by a large odd constant to spread nearby seeds apart, then ORs
            // in 1 so the xorshift state cannot start at zero.
            _random = (uint)(seed * -1640531535 | 1);
        }
        /// <summary>
        /// Returns a float in [0, 1): the top 24 bits of the next xorshift state are scaled by
        /// 2^-24, so 1.0 itself cannot come out.
        /// </summary>
        float Next()
        {
            uint r = _random;
            r ^= r << 13;
            r ^= r >> 17;
            r ^= r << 5;
            _random = r;
            return (r >> 8) * (1f / 16777216f);
        }
        /// <summary>
        /// Clamped to count - 1 so a rounding edge case can never yield count itself; for count 4
        /// the results are 0..3.
        /// </summary>
        int Next(int count) => Math.Min(count - 1, (int)(Next() * count));
        /// <summary>
        /// Packs two bin coordinates into one dictionary key; z is cast to uint so a negative z
        /// does not sign-extend over x.
        /// </summary>
        static long Bin(int x, int z) => ((long)x << 32) ^ (uint)z;
        /// <summary>
        /// Cells are 2 m wide, and Floor keeps negative metres in the cell below: -0.5 m gives cell
        /// -1.
        /// </summary>
        static int CellOf(float metres) => (int)MathF.Floor(metres / 2f);
        static int Index(int cx, int cz)
        {
            // The unsigned cast turns a coordinate below CellLow into a huge value, so one
            // comparison per axis rejects both sides of the grid.
            if ((uint)(cx - CellLow) >= Side || (uint)(cz - CellLow) >= Side) return -1;
            return (cz - CellLow) * Side + cx - CellLow;
        }
        byte TagAt(int cx, int cz)
        {
            int index = Index(cx, cz);
            return index < 0 ? (byte)0 : _tag[index];
        }
        void Tag(int cx, int cz, byte tag)
        {
            int index = Index(cx, cz);
            if (index >= 0) _tag[index] = tag;
        }
        static float Smooth(float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return t * t * (3f - 2f * t);
        }
        CityCell CellAtWorld(float x, float z) => _land.CellAt(CellOf(x), CellOf(z));
        int HeightAt(float u, float v) => CellAtWorld(CentreF + u, CentreF + v).Height;
        bool WetAt(float u, float v)
        {
            var c = CellAtWorld(CentreF + u, CentreF + v);
            return c.Water > c.Height;
        }
        void Set(int cx, int cz, int height, CityGround ground, int water = -1) => _edit.Set(cx, cz, height, ground, water);
        bool Extent(string model, int turns, out Vector3 min, out Vector3 max)
        {
            min = max = default;
            if (!_extents.TryGetValue(model, out var size))
            {
                // Stores the delegate's answer even when Known is false, so unknown models are not
                // looked up again.
                _extents[model] = size = (_bounds(model, out var a, out var b), a, b);
            }
            if (!size.Known) return false;
            // Rotation can swap or negate axes, so the rotated corners are recombined per
            // component to get a valid min and max again.
            var lo = BrickPartPlacement.Rotate(size.Min, turns & 3);
            var hi = BrickPartPlacement.Rotate(size.Max, turns & 3);
            min = Vector3.Min(lo, hi);
            max = Vector3.Max(lo, hi);
            return true;
        }
        static int TurnFor(string model, int facing)
        {
            // The listed models get one extra quarter turn on top of the requested facing; the & 3
            // wraps facing 3 plus 1 back to 0.
            return (facing + (model is "wijk-rondetoren" or "wijk-hotelhoogh" or "wijk-draaitoren" or "wijk-sterrentoren" or "wijk-hoofdkantoor" or "wijk-trappentoren" or "wijk-groenetoren" ? 1 : 0)) & 3;
        }
        /// <summary>
        /// Rounds up to the next half metre, with a small tolerance so exact halves stay put: 1.2
        /// becomes 1.5, while 1.5 (ceil of 2.999) stays 1.5.
        /// </summary>
        static float StudUp(float value) => MathF.Ceiling(value * 2f - 0.001f) * 0.5f;
        static int Facing(Vector2 towards)
        {
            // Picks the dominant axis: +X is 1, -X is 3, +Y is 2, and -Y gives 0; a tie or a zero
            // vector also gives 0. FacingWay is the inverse mapping.
            return MathF.Abs(towards.X) > MathF.Abs(towards.Y) ? towards.X > 0f ? 1 : 3 : towards.Y > 0f ? 2 : 0;
        }
        static Vector2 FacingWay(int facing) => facing switch
        {
            0 => new Vector2(0f, -1f),
            1 => new Vector2(1f, 0f),
            2 => new Vector2(0f, 1f),
            _ => new Vector2(-1f, 0f)
        };
        /// <summary>
        /// Reports whether the rectangle overlaps any registered box. Both sides are shrunk by 0.02
        /// m, so boxes that only touch or barely graze each other do not count.
        /// </summary>
        bool Taken(float x0, float z0, float x1, float z1)
        {
            for (int ax = (int)MathF.Floor(x0 / PropBin), ax1 = (int)MathF.Floor(x1 / PropBin); ax <= ax1; ax++)
                for (int az = (int)MathF.Floor(z0 / PropBin), az1 = (int)MathF.Floor(z1 / PropBin); az <= az1; az++)
                    if (_boxBins.TryGetValue(Bin(ax, az), out var pickets))
                        foreach (int id in pickets)
                        {
                            var b = _boxes[id];
                            if (x0 < b.X1 - 0.02f && x1 > b.X0 + 0.02f && z0 < b.Z1 - 0.02f && z1 > b.Z0 + 0.02f) return true;
                        }
            return false;
        }
        /// <summary>
        /// Appends the box and lists its id in every PropBin square its extent covers, so a box
        /// crossing a bin edge appears in each bin.
        /// </summary>
        void AddBox(float x0, float z0, float x1, float z1)
        {
            int id = _boxes.Count;
            _boxes.Add((x0, z0, x1, z1));
            for (int ax = (int)MathF.Floor(x0 / PropBin), ax1 = (int)MathF.Floor(x1 / PropBin); ax <= ax1; ax++)
                for (int az = (int)MathF.Floor(z0 / PropBin), az1 = (int)MathF.Floor(z1 / PropBin); az <= az1; az++)
                {
                    if (!_boxBins.TryGetValue(Bin(ax, az), out var pickets)) _boxBins[Bin(ax, az)] = pickets = new(2);
                    pickets.Add(id);
                }
        }
        const int PropBin = 16;

        /// <summary>
        /// Converts metres to stud units of half a metre, shifted down by half a stud before
        /// rounding: 10.2 m gives round(19.9) = 20.
        /// </summary>
        static int Stud(float metres) => (int)MathF.Round(metres * 2f - 0.5f);
        static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
        {
            var d = b - a;
            float d2 = d.LengthSquared();
            float t = d2 > 0 ? Math.Clamp(Vector2.Dot(point - a, d) / d2, 0, 1) : 0;
            return Vector2.Distance(point, a + d * t);
        }
        /// <summary>
        /// When all four Clip calls accept the segment, it is treated as crossing the rectangle and
        /// 0 is returned. Otherwise the distance is the nearest of the four corners to the segment
        /// and the two segment ends to the rectangle.
        /// </summary>
        static float RectDistance(float x0, float z0, float x1, float z1, Vector2 a, Vector2 b)
        {
            float lo = 0, hi = 1, dx = b.X - a.X, dz = b.Y - a.Y;
            if (Clip(-dx, a.X - x0, ref lo, ref hi) && Clip(dx, x1 - a.X, ref lo, ref hi) &&
                Clip(-dz, a.Y - z0, ref lo, ref hi) && Clip(dz, z1 - a.Y, ref lo, ref hi)) return 0;
            float edge = MathF.Min(MathF.Min(SegmentDistance(new(x0, z0), a, b), SegmentDistance(new(x1, z0), a, b)), MathF.Min(SegmentDistance(new(x0, z1), a, b), SegmentDistance(new(x1, z1), a, b)));
            float dxa = MathF.Max(MathF.Max(x0 - a.X, a.X - x1), 0), dza = MathF.Max(MathF.Max(z0 - a.Y, a.Y - z1), 0);
            float dxb = MathF.Max(MathF.Max(x0 - b.X, b.X - x1), 0), dzb = MathF.Max(MathF.Max(z0 - b.Y, b.Y - z1), 0);
            return MathF.Min(edge, MathF.Sqrt(MathF.Min(dxa * dxa + dza * dza, dxb * dxb + dzb * dzb)));
        }
        /// <summary>
        /// The query is widened by 12 m when choosing bins. A hit needs the rectangle within the
        /// piece's half-width plus margin of its centre line.
        /// </summary>
        bool RoadNear(float x0, float z0, float x1, float z1, float margin)
        {
            for (int ax = (int)MathF.Floor((x0 - 12) / PieceBin), ax1 = (int)MathF.Floor((x1 + 12) / PieceBin); ax <= ax1; ax++)
                for (int az = (int)MathF.Floor((z0 - 12) / PieceBin), az1 = (int)MathF.Floor((z1 + 12) / PieceBin); az <= az1; az++)
                    if (_pieceBins.TryGetValue(Bin(ax, az), out var pieces))
                        foreach (int id in pieces)
                        {
                            var piece = _pieces[id];
                            if (RectDistance(x0, z0, x1, z1, piece.A, piece.B) < piece.Half + margin) return true;
                        }
            return false;
        }
        /// <summary>
        /// Finds where a new road end should attach. Any road segment within 11 m can pull the
        /// point onto itself. An end point of a non-ring way within 7 m overrides this, and once an
        /// end point has won, later segment projections are ignored. So an end 5 m away beats a
        /// segment 2 m away.
        /// </summary>
        Vector2 Snap(Vector2 at)
        {
            float best = 11f;
            var answer = at;
            bool snapped = false;
            foreach (var way in _ways)
            {
                for (int k = 1; k < way.Points.Length; k++)
                {
                    var a = way.Points[k - 1];
                    var d = way.Points[k] - a;
                    float d2 = d.LengthSquared();
                    float t = d2 > 0 ? Math.Clamp(Vector2.Dot(at - a, d) / d2, 0, 1) : 0;
                    var p = a + d * t;
                    float distance = Vector2.Distance(at, p);
                    // Only projections found before any end-point snap are considered; best still
                    // tightens so the nearest segment wins among them.
                    if (distance < best && !snapped)
                    {
                        best = distance;
                        answer = p;
                    }
                }
                if (way.Road.Shape != CityRoadShape.Ring)
                    foreach (var end in new[] { way.Points[0], way.Points[^1] })
                    {
                        float distance = Vector2.Distance(at, end);
                        if (distance < 7f && (!snapped || distance < best))
                        {
                            best = distance;
                            answer = end;
                            snapped = true;
                        }
                    }
            }
            return answer;
        }
        Way Road(CityRoadKind kind, float u0, float v0, float u1, float v1,
            float? bu = null, float? bv = null, bool green = false, int? from = null, int? to = null)
        {
            // Inputs are offsets from the map centre; CentreF is added before snapping because
            // ways store world metres.
            var a = Snap(new(CentreF + u0, CentreF + v0)); var b = Snap(new(CentreF + u1, CentreF + v1));
            // A bend point makes the road a curve through it; without bu it is a straight line.
            var shape = bu is null ? CityRoadShape.Line : CityRoadShape.Curve;
            var road = new CityRoad(_plan.Roads.Count + 1, kind, shape,
                Stud(a.X), Stud(a.Y), Stud(b.X), Stud(b.Y), bu is null ? 0 : Stud(CentreF + bu.Value),
                bv is null ? 0 : Stud(CentreF + bv.Value), green);
            return AddRoad(in road, from, to);
        }
        Way Ring(float u, float v, int radiusStuds = 18)
        {
            // The id is the road's 1-based position in the plan, matching Road; the radius is
            // given in studs, not metres.
            var road = new CityRoad(_plan.Roads.Count + 1, CityRoadKind.Street, CityRoadShape.Ring,
                Stud(CentreF + u), Stud(CentreF + v), radiusStuds, 0, 0, 0, false);
            return AddRoad(in road, null, null);
        }
        /// <summary>
        /// Adds the road to the plan, flattens it to a polyline, stores cumulative lengths along
        /// it, then indexes every segment in _pieceBins and grades the terrain with Bed.
        /// </summary>
        Way AddRoad(in CityRoad road, int? from, int? to)
        {
            _plan.Roads.Add(road);
            var points = CityRoadNetwork.Flatten(in road);
            var cumulative = new float[points.Length];
            for (int k = 1; k < points.Length; k++) cumulative[k] = cumulative[k - 1] + Vector2.Distance(points[k - 1], points[k]);
            var lanes = CityRoadNetwork.Profile(road.Kind, false);
            var way = new Way { Road = road, Points = points, Along = cumulative,
                Length = cumulative[^1], Half = CityRoadNetwork.HalfWidth(in road, false),
                HalfRoad = lanes.Item1 * .25f };
            _ways.Add(way);
            for (int k = 1; k < points.Length; k++)
            {
                int id = _pieces.Count; var piece = new Piece(points[k - 1], points[k], way.Half);
                _pieces.Add(piece);
                float x0 = MathF.Min(piece.A.X, piece.B.X), x1 = MathF.Max(piece.A.X, piece.B.X), z0 = MathF.Min(piece.A.Y, piece.B.Y), z1 = MathF.Max(piece.A.Y, piece.B.Y);
                for (int ax = (int)MathF.Floor(x0 / PieceBin), ax1 = (int)MathF.Floor(x1 / PieceBin); ax <= ax1; ax++)
                    for (int az = (int)MathF.Floor(z0 / PieceBin), az1 = (int)MathF.Floor(z1 / PieceBin); az <= az1; az++)
                    {
                        // Keeps a bin only if its centre lies within PieceBin of the segment.
                        // Every bin the segment actually crosses passes, since its centre is at
                        // most about 22.6 m from any point inside it.
                        if (SegmentDistance(new((ax + .5f) * PieceBin, (az + .5f) * PieceBin), piece.A, piece.B) > PieceBin) continue;
                        if (!_pieceBins.TryGetValue(Bin(ax, az), out var list)) _pieceBins[Bin(ax, az)] = list = new(4);
                        list.Add(id);
                    }
            }
            Bed(way, from, to);
            return way;
        }
        /// <summary>
        /// Grades ground along the way. The road height runs linearly by distance travelled from
        /// far0 to far1, so a ring, which defaults far1 to far0, stays level. Cells within the
        /// apron get the road height; cells farther out are pulled within one height step per 2 m
        /// of it.
        /// </summary>
        void Bed(Way way, int? from, int? to)
        {
            // A start or end over water uses the water surface, so the road is not sunk below it.
            int Top(Vector2 at) { var c = CellAtWorld(at.X, at.Y); return Math.Max((int)c.Height, (int)c.Water); }
            int far0 = from ?? Top(way.Points[0]);
            int far1 = to ?? (way.Road.Shape == CityRoadShape.Ring ? far0 : Top(way.Points[^1]));
            float half = way.Half, apron = half + 1f;
            for (int k = 1; k < way.Points.Length; k++)
            {
                // Each segment is split into pieces about 2 m long, one cell, so the interpolated
                // height changes smoothly along long straight segments.
                for (int sub = Math.Max(1, (int)MathF.Ceiling((way.Along[k] - way.Along[k - 1]) / 2f)), s = 0; s < sub; s++)
                {
                    var a = Vector2.Lerp(way.Points[k - 1], way.Points[k], s / (float)sub);
                    var b = Vector2.Lerp(way.Points[k - 1], way.Points[k], (s + 1f) / sub);
                    float mid = way.Along[k - 1] + (way.Along[k] - way.Along[k - 1]) * (s + .5f) / sub;
                    int height = (int)MathF.Round(far0 + (far1 - far0) * (way.Length > 0 ? mid / way.Length : 0));
                    int x0 = CellOf(MathF.Min(a.X, b.X) - apron - 10), x1 = CellOf(MathF.Max(a.X, b.X) + apron + 10);
                    int z0 = CellOf(MathF.Min(a.Y, b.Y) - apron - 10), z1 = CellOf(MathF.Max(a.Y, b.Y) + apron + 10);
                    for (int cz = z0; cz <= z1; cz++)
                        for (int cx = x0; cx <= x1; cx++)
                        {
                            float distance = SegmentDistance(new(cx * 2 + 1f, cz * 2 + 1f), a, b);
                            if (distance > apron + 10) continue;
                            var original = _land.CellAt(cx, cz);
                            if (distance <= apron)
                            {
                                // Asphalt only where the whole cell lies inside the half-width:
                                // 1.42 is just over half the diagonal of a 2 m cell. Edge cells
                                // keep their ground but still take the road height.
                                Set(cx, cz, height, distance + 1.42f <= half ? CityGround.Asphalt : original.Ground, -1);
                                Tag(cx, cz, TagRoad);
                                continue;
                            }
                            // Road cells, including those from earlier roads, and water cells are
                            // never pulled up or down by a neighbouring road's slope.
                            if (TagAt(cx, cz) == TagRoad || original.Water > original.Height) continue;
                            // One height step is allowed per 2 m beyond the apron. At 5 m out the
                            // limit is 3, so ground at 42 beside a road at 35 is lowered to 38.
                            int beyond = (int)MathF.Ceiling((distance - apron) * .5f);
                            if (original.Height > height + beyond) Set(cx, cz, height + beyond, original.Ground, -1);
                            else if (original.Height < height - beyond) Set(cx, cz, height - beyond, original.Ground, -1);
                        }
                }
            }
        }
        /// <summary>
        /// Raises or lowers an elliptical area to height. Inside the ellipse the height is set
        /// exactly; in the soft rim out to 1 + soft it blends back to the original; water cells are
        /// left alone.
        /// </summary>
        void Blob(float u, float v, float ru, float rv, int height, float soft = .25f,
            CityGround? ground = null)
        {
            int x0 = CellOf(CentreF + u - ru * (1 + soft)), x1 = CellOf(CentreF + u + ru * (1 + soft));
            int z0 = CellOf(CentreF + v - rv * (1 + soft)), z1 = CellOf(CentreF + v + rv * (1 + soft));
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    float du = (cx * 2 + 1 - CentreF - u) / ru, dv = (cz * 2 + 1 - CentreF - v) / rv;
                    float distance = MathF.Sqrt(du * du + dv * dv);
                    if (distance >= 1 + soft) continue;
                    var original = _land.CellAt(cx, cz);
                    if (original.Water > original.Height) continue;
                    // Smooth is 0 for any distance below 1, so the inner ellipse gets exactly
                    // height. At distance 1.125 with soft .25, mix is .5: height 35 over ground 45
                    // gives 40.
                    float mix = Smooth((distance - 1) / soft);
                    int shaped = (int)MathF.Round(height + (original.Height - height) * mix);
                    // Sand inside the ellipse becomes grass unless a ground is given; in the rim,
                    // sand turns to grass only where the result rises above 36.
                    Set(cx, cz, shaped, distance < 1 ? ground ?? (original.Ground == CityGround.Sand ? CityGround.Grass : original.Ground)
                        : original.Ground == CityGround.Sand && shaped > 36 ? CityGround.Grass : original.Ground);
                }
        }
        /// <summary>
        /// The upper bounds use - .01 so the rectangle's far edge is exclusive: an edge exactly on
        /// a cell boundary does not pull in the next cell.
        /// </summary>
        void Deepen(float u0, float v0, float u1, float v1, int bed)
        {
            for (int cz = CellOf(CentreF + v0); cz <= CellOf(CentreF + v1 - .01f); cz++)
                for (int cx = CellOf(CentreF + u0); cx <= CellOf(CentreF + u1 - .01f); cx++)
                    Set(cx, cz, Math.Min(bed, (int)_land.CellAt(cx, cz).Height), CityGround.Sand, Sea);
        }
        void Quay(float u0, float v0, float u1, float v1, int height = City)
        {
            for (int cz = CellOf(CentreF + v0); cz <= CellOf(CentreF + v1 - .01f); cz++)
                for (int cx = CellOf(CentreF + u0); cx <= CellOf(CentreF + u1 - .01f); cx++)
                    Set(cx, cz, height, CityGround.Paving, -1);
        }
        /// <summary>
        /// Shapes the base terrain around the centre with three mounds, then the northern and
        /// eastern quay lines. Cells on the sea side become sloping seabed; those on the land side
        /// become paving at City height. After that come two extra quay pads, a deepened canal
        /// strip and two paved landings at BridgeLevel.
        /// </summary>
        void Land()
        {
            Blob(14, 12, 238, 168, City);
            Blob(BaySkylineU, BaySkylineV, 140, 134, 38);
            Blob(-236, 36, 104, 116, 39);
            for (float u = -214; u < 216f; u += 2f)
            {
                float qn = QuayNorthAt(u);
                int cx = CellOf(CentreF + u);
                // Each column is reshaped from Dam metres seaward of the quay line to 22 m inland
                // of it.
                for (int cz = CellOf(CentreF + qn - Dam); cz <= CellOf(CentreF + qn + 22); cz++)
                {
                    float north = cz * 2 + 1 - CentreF;
                    if (north < qn) Set(cx, cz, Bed(cx, cz, qn - north), CityGround.Sand, Sea);
                    else Set(cx, cz, City, CityGround.Paving, -1);
                }
            }
            for (float t = BridgeV1; t < 190f; t += 2f)
            {
                float qe = QuayEastAt(t);
                int cz = CellOf(CentreF + t);
                // Each row is reshaped from 22 m inland to 150 m seaward of the eastern quay line.
                for (int cx = CellOf(CentreF + qe - 22); cx <= CellOf(CentreF + qe + 150); cx++)
                {
                    float east = cx * 2 + 1 - CentreF;
                    if (east > qe) Set(cx, cz, Bed(cx, cz, east - qe), CityGround.Sand, Sea);
                    else Set(cx, cz, City, CityGround.Paving, -1);
                }
            }
            Quay(2, -172, 60, -146);
            Quay(212f, -168f, 300f, -156);
            Deepen(-143f, -289, -121, -149, CanalBed);
            // World z 8043..8053 is v -149..-139 and x 8047..8073 is u -145..-119: a paved strip
            // just beyond the north end of the deepened canal.
            for (int cz = CellOf(8043); cz <= CellOf(8053); cz++)
                for (int cx = CellOf(8047f); cx <= CellOf(8073f); cx++)
                    Set(cx, cz, BridgeLevel, CityGround.Paving, -1);
            // The same u range at v -300..-289 paves the matching strip just beyond the south end.
            for (int cz = CellOf(7892); cz <= CellOf(7902.99f); cz++)
                for (int cx = CellOf(8047f); cx <= CellOf(8073f); cx++)
                    Set(cx, cz, BridgeLevel, CityGround.Paving, -1);
        }
        /// <summary>
        /// Seabed height at a given distance from the quay. It stays HarbourBed (26) for the first
        /// 26 m, then rises smoothly over 40 m toward the baseline, never exceeding it. At 46 m
        /// with baseline 40, it is 26 + 14 × 0.5 = 33.
        /// </summary>
        int Bed(int cx, int cz, float fromQuay)
        {
            int baseline = _land.Baseline(cx * 2, cz * 2).Height;
            return Math.Min(baseline, (int)MathF.Round(HarbourBed + (Math.Max(baseline, HarbourBed) - HarbourBed) * Smooth((fromQuay - 26f) / 40f)));
        }
        /// <summary>
        /// Takes world-metre coordinates, not centre offsets. It levels the rectangle to height and
        /// tags it as building, leaving road cells at their graded height. It then limits the
        /// ground within 8 cells around it to a shoulder that widens by 2 height steps per cell.
        /// </summary>
        void Pad(float x0, float z0, float x1, float z1, int height)
        {
            int ax0 = CellOf(x0), ax1 = CellOf(x1 - .01f), az0 = CellOf(z0), az1 = CellOf(z1 - .01f);
            const int Reach = 8;
            for (int cz = az0 - Reach; cz <= az1 + Reach; cz++)
                for (int cx = ax0 - Reach; cx <= ax1 + Reach; cx++)
                {
                    int beyond = Math.Max(Math.Max(ax0 - cx, cx - ax1), 0), off = Math.Max(Math.Max(az0 - cz, cz - az1), 0);
                    int reach = Math.Max(beyond, off);
                    var original = _land.CellAt(cx, cz);
                    if (reach == 0)
                    {
                        if (TagAt(cx, cz) != TagRoad) Set(cx, cz, height, original.Ground == CityGround.Sand ? CityGround.Grass : original.Ground, -1);
                        Tag(cx, cz, TagBuilding);
                        continue;
                    }
                    // Shoulders never touch road or building cells or water, so neighbouring plots
                    // and roads keep their levels.
                    if ((TagAt(cx, cz) is TagBuilding or TagRoad) || original.Water > original.Height) continue;
                    // Reach is the larger of the x and z cell distances from the plot. At reach 3
                    // the shoulder is 8, so ground at 50 beside a pad at 35 is cut to 43.
                    int shoulder = 2 + reach * 2;
                    if (original.Height > height + shoulder) Set(cx, cz, height + shoulder, original.Ground == CityGround.Sand ? CityGround.Grass : original.Ground, -1);
                    else if (original.Height < height - shoulder) Set(cx, cz, height - shoulder, original.Ground, -1);
                }
        }
    }
}
