/*
 * Turns road strokes and plazas into road geometry and brick parts. The constructor flattens each
 * road into a polyline and files its straight pieces and the plazas under the 16-metre chunks they
 * can reach. It then finds where strokes cross or end on each other, merges those points into
 * nodes, and at each node sorts the arms by angle to add kerb arcs, rounded corners, unmarked
 * stretches and pedestrian crossings. Point queries measure distances to the pieces filed under a
 * chunk. Emit rasterises one chunk onto 32x32 stud sheets held per thread, covers axis-aligned
 * roads with grid tiles, and lays oblique sides, markings, arcs and corners as turned parts.
 * Connect runs only after every pass exists, because it sets the square-end flags that every later
 * distance test reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The part of the town that is roads, worked out once.
///
/// Every road is a stroke: a centreline and a width. From that this works out where the carriageway
/// is, where the kerb and the footpaths stop, where strokes meet, and which straight ones have white
/// lines, and lays it out per chunk as brick tiles.
/// </summary>
internal sealed class CityRoadNetwork
{
    /// <summary>
    /// Metres within which a stroke's end must come to another piece for EndAt to record it as
    /// ending on that piece.
    /// </summary>
    private const float JoinReach = 0.8f;
    /// <summary>
    /// A new pass within 1.1 m of an existing node joins that node. This must stay below NodeCell,
    /// so that the 3x3 cell search in NodeAt sees every candidate.
    /// </summary>
    private const float NodeMerge = 1.1f;
    /// <summary>
    /// Tolerance in radians around a straight line. A gap between neighbouring arms within π ± 0.11
    /// gets neither a bend arc nor a corner.
    /// </summary>
    private const float StraightAngle = 0.11f;
    /// <summary>
    /// A corner whose tangent points lie more than 26 m along either arm is rejected, as happens
    /// when two arms meet at a shallow angle.
    /// </summary>
    private const float LongestCorner = 26f;
    /// <summary>
    /// Length in metres of a crossing along its arm. CrossingGap is the extra room the arm must
    /// still have beyond the crossing's far edge.
    /// </summary>
    private const float CrossingLength = 4f;
    private const float CrossingGap = 0.5f;
    /// <summary>
    /// Set once in the constructor. It widens the footpath in Profile and makes white and turned
    /// parts carry a RoadPaintStyle.
    /// </summary>
    private readonly bool _widerWalk;
    /// <summary>
    /// Side in metres of the spatial-hash cells that index nodes, used by NodeAt and Snap.
    /// </summary>
    private const float NodeCell = 4f;
    /// <summary>
    /// Running total of parts held in _dressingRoadParts; it is reset together with that cache once
    /// it would pass 32768.
    /// </summary>
    private int _dressingRoadPartCount;

    // What a cell of the chunk is covered with.
    private const byte None = 0;
    private const byte Asphalt = 1;
    private const byte Line = 2;
    private const byte Paving = 3;
    private const byte Lawn = 4;
    private const byte CountryAsphalt = 5;

    /// <summary>
    /// Studs per chunk side. At 0.5 m a stud, 32 studs make the 16 m that ChunkOf divides by.
    /// </summary>
    private const int Studs = 32;

    // Colours.
    private const int Black = 26;
    private const int White = 1;
    private const int Grey = 194;
    private const int Green = 28;
    private const int DarkGrey = 199;

    private const byte Raised = 1;
    /// <summary>
    /// Tolerance in metres for deciding that a cell corner lies on or off a road edge.
    /// </summary>
    private const float Edge = 0.002f;

    // Parts.
    private const string WalkLong = "87079";
    private const string WalkShort = "3068b";
    private const string KerbLong = "2431";
    private const string KerbShort = "3069b";
    private const string Dash = "63864";
    private const string Stripe = "87079";

    /// <summary>
    /// Each thread gets its own working sheets, created on first use. Emit and
    /// DressingGreenContains overwrite them on every call, so nothing in them lasts from one call
    /// to the next.
    /// </summary>
    [ThreadStatic]
    private static Scratch? _scratch;

    /// <summary>
    /// Builds everything up front. Roads become strokes and pieces, and plazas are filed per chunk.
    /// Joins and stroke ends then become node passes, and each node is connected into arms, arcs,
    /// corners and crossings.
    /// </summary>
    internal CityRoadNetwork(System.Collections.Generic.IEnumerable<CityRoad> roads,
        System.Collections.Generic.IEnumerable<CityPlaza> plazas, bool widerWalk = false)
    {
        _widerWalk = widerWalk;
        // Taken in id order, so stroke indices, piece indices and therefore node order depend only
        // on the ids and not on the order of the input.
        foreach (CityRoad road in roads.OrderBy(r => r.Id))
        {
            // The index this stroke will have in _strokes. Every piece refers back to it by this
            // number.
            int stroke = _strokes.Count;
            Stroke built = MakeStroke(road, widerWalk);
            _strokes.Add(built);
            for (int i = 1; i < built.Points.Length; i++)
            {
                // One piece per polyline segment. First and Last are set only on an open stroke,
                // so a ring's pieces have no ends.
                _pieces.Add(new Piece(stroke, i == 1 && !built.Closed, i == built.Points.Length - 1 && !built.Closed,
                    built.Points[i - 1], built.Points[i], built.Along[i - 1]));
                // Pieces are registered in increasing index order. This is what lets Register and
                // FindJoins rely on each area's piece list being sorted.
                Register(_pieces.Count - 1, built);
            }
        }

        foreach (CityPlaza plaza in plazas.OrderBy(p => p.Id))
        {
            // A plaza is filed under every chunk its stud rectangle overlaps, creating the area if
            // no road reached it.
            foreach ((int x, int z) in ChunksOf(in plaza))
            {
                Area area = AreaAt(x, z);
                (area.Plazas ??= []).Add(plaza);
            }
        }

        // Crossings and ends-on-pieces are found first, so that the plain end passes below merge
        // into them where they coincide.
        FindJoins();
        for (int s = 0; s < _strokes.Count; s++)
        {
            if (_strokes[s].Closed) continue;
            // Every open stroke gets a pass at each end. AddPass drops it if the same stroke
            // already has a pass within 2 m there, so an end that already joined another road is
            // not added twice.
            AddPass(_strokes[s].Points[0], s, 0f);
            Vector2[] points = _strokes[s].Points;
            AddPass(points[^1], s, _strokes[s].Length);
        }
        // Connect reads the full pass list of each node, so it can only run once all passes above
        // exist.
        foreach (Node node in _nodes) Connect(node);
    }

    /// <summary>
    /// Lists every node that produced at least one arm, including dead ends and bends, not only
    /// nodes with three or more arms.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<(Vector2 Node, JunctionArm[] Arms)> Junctions => _junctions;
    internal System.Collections.Generic.IReadOnlyList<Stroke> Strokes => _strokes;

    /// <summary>
    /// Z component of the 2D cross product. It is positive when b lies anticlockwise from a in the
    /// same sense as MathF.Atan2(Y, X).
    /// </summary>
    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
    /// <summary>Stud → metres, at the middle of the half-metre cell.</summary>
    private static float Middle(int stud) => (stud + 0.5f) * 0.5f;
    /// <summary>
    /// Floors, so negative coordinates go to the chunk below: −0.1 m gives chunk −1 and 15.9 m
    /// gives chunk 0.
    /// </summary>
    private static int ChunkOf(float metres) => (int)MathF.Floor(metres / 16f);

    /// <summary>The studs one carriageway and one footpath take up, and the radius of a corner
    /// between two neighbours.</summary>
    internal static (int Road, int Walk, float Corner) Profile(CityRoadKind kind, bool widerWalk = false)
        => kind switch
        {
            CityRoadKind.Country => (21, 8, 5f),
            CityRoadKind.Street => (13, widerWalk ? 3 : 2, 4f),
            _ => (21, widerWalk ? 4 : 3, 5f)
        };

    /// <summary>How far out from its own line a road reaches: carriageway, kerb, green verge if any,
    /// and footpath.</summary>
    internal static float HalfWidth(CityRoadKind kind, bool green, bool widerWalk = false)
        => Profile(kind, widerWalk).Road * 0.25f + 0.5f + (green ? 1 : 0) + Profile(kind, widerWalk).Walk * 0.5f;
    /// <summary>
    /// A ring never counts a verge. For example, an avenue without a verge reaches 21 × 0.25 + 0.5
    /// + 3 × 0.5 = 7.25 m. A street reaches 13 × 0.25 + 0.5 + 2 × 0.5 = 4.75 m, or 5.75 m with a
    /// verge.
    /// </summary>
    internal static float HalfWidth(in CityRoad road, bool widerWalk = false)
        => HalfWidth(road.Kind, road.Green && road.Shape != CityRoadShape.Ring, widerWalk);

    /// <summary>The stroke's line in metres, along its middle; a ring closes on itself.</summary>
    internal static Vector2[] Flatten(in CityRoad road)
    {
        // For every shape X0,Z0 is the start stud. For a ring it is the centre, and X1 holds the
        // radius in studs.
        Vector2 centre = new(Middle(road.X0), Middle(road.Z0));
        if (road.Shape == CityRoadShape.Ring)
        {
            // 48 segments, with the first point repeated at the end so that the last piece closes
            // the circle.
            Vector2[] circle = new Vector2[48 + 1];
            float radius = road.X1 * 0.5f;
            for (int i = 0; i < 48; i++)
                circle[i] = centre + new Vector2(MathF.Cos(i * MathF.PI * 2f / 48f), MathF.Sin(i * MathF.PI * 2f / 48f)) * radius;
            circle[48] = circle[0];
            return circle;
        }
        Vector2 end = new(Middle(road.X1), Middle(road.Z1));
        // A straight road is a single segment between the two stud centres.
        if (road.Shape != CityRoadShape.Curve) return [centre, end];
        Vector2 middle = new(Middle(road.BendX), Middle(road.BendZ));
        // About one segment per 2 m of control polygon, kept between 8 and 48. For example, a bend
        // whose two legs total 40 m gets 20 segments and 21 points.
        int segments = Math.Clamp((int)((Vector2.Distance(centre, middle) + Vector2.Distance(middle, end)) / 2f), 8, 48);
        Vector2[] points = new Vector2[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            // Quadratic Bézier with the bend stud as control point. The line passes through both
            // ends but generally not through the bend itself.
            float t = i / (float)segments;
            float u = 1f - t;
            points[i] = centre * (u * u) + middle * (2f * u * t) + end * (t * t);
        }
        return points;
    }

    private static Stroke MakeStroke(in CityRoad road, bool widerWalk)
    {
        (int roadStuds, int walkStuds, float corner) = Profile(road.Kind, widerWalk);
        Vector2[] points = Flatten(road);
        // Along[i] is the arc length in metres from the first point to point i, so Along[^1] is
        // the stroke's length.
        float[] along = new float[points.Length];
        for (int i = 1; i < points.Length; i++) along[i] = along[i - 1] + Vector2.Distance(points[i - 1], points[i]);
        // Only a straight road on a stud row or column counts as Axis. Axis roads are the ones
        // drawn as grid tiles rather than turned parts.
        bool axis = road.Shape == CityRoadShape.Straight && (road.X0 == road.X1 || road.Z0 == road.Z1);
        // Green here matches HalfWidth(in CityRoad), so a ring never gets a verge.
        bool green = road.Green && road.Shape != CityRoadShape.Ring;
        return new Stroke
        {
            Road = road,
            Points = points,
            Along = along,
            Length = along[^1],
            RoadStuds = roadStuds,
            WalkStuds = walkStuds,
            SideStuds = walkStuds + (green ? 2 : 0),
            HasGreen = green,
            CornerRadius = corner,
            HalfRoad = roadStuds * 0.25f,
            HalfAll = HalfWidth(road, widerWalk),
            Axis = axis,
            AlongX = road.Z0 == road.Z1,
            Closed = road.Shape == CityRoadShape.Ring
        };
    }

    /// <summary>
    /// Every node that yielded arms, with one record per arm, as filled in by Connect.
    /// </summary>
    private readonly List<(Vector2 Node, JunctionArm[] Arms)> _junctions = [];
    private readonly List<Stroke> _strokes = [];
    /// <summary>
    /// All straight segments of all strokes, indexed by the numbers stored in Area.Pieces.
    /// </summary>
    readonly List<Piece> _pieces = [];
    readonly List<Node> _nodes = [];
    /// <summary>
    /// Spatial hash of nodes by NodeCell-sized cells, used by NodeAt to merge passes and by Snap.
    /// </summary>
    readonly Dictionary<(int, int), List<Node>> _nodeCells = new(CellComparer.Instance);
    /// <summary>
    /// Everything filed per 16 m chunk. A chunk missing from here has no road, plaza, arc, corner
    /// or crossing.
    /// </summary>
    readonly Dictionary<(int, int), Area> _areas = new(CellComparer.Instance);
    /// <summary>
    /// Cache of computed High sheets used by DressingGreenContains, cleared outright once it holds
    /// 1024 chunks.
    /// </summary>
    private readonly Dictionary<(int, int), byte[]> _dressingGreen = new();
    /// <summary>
    /// Cache of fully emitted parts per chunk used by DressingTurnedGreenContains, cleared once the
    /// part total would pass 32768.
    /// </summary>
    private readonly Dictionary<(int, int), BrickPartPlacement[]> _dressingRoadParts = new();

    private Area AreaAt(int x, int z)
    {
        // Creates the area on first use. Filing an arc, corner or crossing here therefore also
        // makes Touches true for that chunk.
        if (!_areas.TryGetValue((x, z), out Area area)) _areas[(x, z)] = area = new Area();
        return area;
    }

    /// <summary>Files a piece under every chunk its road can reach.</summary>
    private void Register(int index, Stroke stroke)
    {
        Piece piece = _pieces[index];
        // Reach covers the road's full half width plus 1.2 m more. The bounding box below spans
        // that much around both ends of the piece.
        float reach = stroke.HalfAll + 1.2f;
        int left = ChunkOf(MathF.Min(piece.A.X, piece.B.X) - reach);
        int right = ChunkOf(MathF.Max(piece.A.X, piece.B.X) + reach);
        int top = ChunkOf(MathF.Min(piece.A.Y, piece.B.Y) - reach);
        int bottom = ChunkOf(MathF.Max(piece.A.Y, piece.B.Y) + reach);
        for (int z = top; z <= bottom; z++)
            for (int x = left; x <= right; x++)
            {
                // Measured from the chunk's middle, with half its diagonal to spare.
                if (Distance(new Vector2(x * 16 + 8, z * 16 + 8), piece.A, piece.B, out _) > reach + 11.32f) continue;
                Area area = AreaAt(x, z);
                area.Pieces.Add(index);
                // Strokes are registered one after another with all their pieces in a row, so
                // comparing with the last entry is enough to keep each stroke once per area.
                if (area.Strokes.Count != 0 && area.Strokes[^1] == piece.Stroke) continue;
                area.Strokes.Add(piece.Stroke);
            }
    }

    internal static float Distance(Vector2 point, Vector2 a, Vector2 b, out float t)
    {
        Vector2 span = b - a;
        float length = span.LengthSquared();
        // Clamped projection parameter of the point onto the segment. A zero-length segment gives
        // t = 0 and the distance to A.
        t = length > 0 ? Math.Clamp(Vector2.Dot(point - a, span) / length, 0f, 1f) : 0f;
        return Vector2.Distance(point, a + span * t);
    }

    /// <summary>How far off this piece's line a point is. A square end stops the road at its end cut,
    /// so nothing past it counts.</summary>
    private static float DistanceTo(Stroke stroke, in Piece piece, Vector2 point)
    {
        float straight = Distance(point, piece.A, piece.B, out float t);
        // A point past a square end is given a huge distance, so it counts as off this piece
        // rather than being measured round the end.
        return (piece.First && stroke.FlatStart && t <= 0) || (piece.Last && stroke.FlatEnd && t >= 1)
            ? float.MaxValue / 2 : straight;
    }

    /// <summary>Where strokes cross or end on each other, tried for every pair of pieces that share
    /// a chunk.</summary>
    private void FindJoins()
    {
        // Pairs are keyed by both piece indices packed into one long. Since each area lists pieces
        // in increasing order, first < second holds everywhere, and a pair sharing several chunks
        // is joined only once.
        var done = new HashSet<long>();
        foreach (Area area in _areas.Values)
            for (int a = 0; a < area.Pieces.Count; a++)
                for (int b = a + 1; b < area.Pieces.Count; b++)
                {
                    int first = area.Pieces[a], second = area.Pieces[b];
                    Piece one = _pieces[first], two = _pieces[second];
                    // Pieces of the same stroke never join each other.
                    if (one.Stroke != two.Stroke && done.Add((long)first << 32 | (uint)second))
                        Join(in one, in two);
                }
    }

    private void Join(in Piece a, in Piece b)
    {
        Vector2 aw = a.B - a.A, bw = b.B - b.A;
        // Zero when the segments are parallel. The crossing test is then skipped, but the end
        // tests below still run.
        float n = Cross(aw, bw);
        if (MathF.Abs(n) > 1e-5f)
        {
            // Solves a.A + aw·x = b.A + bw·u. x and u are the fractions along each piece where the
            // two lines cross.
            float x = Cross(b.A - a.A, bw) / n, u = Cross(b.A - a.A, aw) / n;
            if (x is >= 0 and <= 1 && u is >= 0 and <= 1)
            {
                Vector2 point = a.A + aw * x;
                // Each stroke records the crossing at its own distance along, piece start S plus
                // the fraction of the piece length.
                AddPass(point, a.Stroke, a.S + aw.Length() * x);
                AddPass(point, b.Stroke, b.S + bw.Length() * u);
            }
        }
        // Either piece may be the first or last of its stroke, so ends are tested both ways round.
        EndOn(in a, in b);
        EndOn(in b, in a);
    }

    private void EndOn(in Piece end, in Piece on)
    {
        if (end.First) EndAt(end.Stroke, end.A, end.S, in on);
        // The end of a piece lies S plus the piece's length along its stroke.
        if (end.Last) EndAt(end.Stroke, end.B, end.S + Vector2.Distance(end.A, end.B), in on);
    }

    private void EndAt(int stroke, Vector2 point, float s, in Piece on)
    {
        if (Distance(point, on.A, on.B, out float t) > JoinReach) return;
        // Both passes are placed at the foot on the other piece, not at the end point itself, so
        // they land on the same node.
        Vector2 at = Vector2.Lerp(on.A, on.B, t);
        AddPass(at, stroke, s);
        AddPass(at, on.Stroke, on.S + Vector2.Distance(on.A, on.B) * t);
    }

    /// <summary>
    /// Adds a stroke's pass through the node nearest this point. A pass of the same stroke less
    /// than 2 m along from one already there is dropped as a duplicate.
    /// </summary>
    private void AddPass(Vector2 at, int stroke, float s)
    {
        Node node = NodeAt(at);
        for (int i = 0; i < node.Passes.Count; i++)
        {
            if (node.Passes[i].Stroke != stroke) continue;
            float gap = MathF.Abs(node.Passes[i].S - s);
            // On a ring the gap is measured both ways round. With length 100, passes at 0.5 and 99
            // are 98.5 apart one way and 1.5 the other, so they merge.
            if (_strokes[stroke].Closed) gap = MathF.Min(gap, _strokes[stroke].Length - gap);
            if (gap < 2) return;
        }
        node.Passes.Add((stroke, s));
    }

    private Node NodeAt(Vector2 at)
    {
        // Cell of the point in the node hash. The 3x3 block around it covers every node within
        // NodeMerge, because NodeMerge is smaller than NodeCell.
        int cx = (int)MathF.Floor(at.X / NodeCell), cz = (int)MathF.Floor(at.Y / NodeCell);
        for (int x = cx - 1; x <= cx + 1; x++)
            for (int z = cz - 1; z <= cz + 1; z++)
                if (_nodeCells.TryGetValue((x, z), out List<Node> batch))
                    foreach (Node near in batch)
                        if (Vector2.DistanceSquared(near.At, at) <= NodeMerge * NodeMerge) return near;
        Node node = new() { At = at };
        _nodes.Add(node);
        if (!_nodeCells.TryGetValue((cx, cz), out List<Node> cell)) _nodeCells[(cx, cz)] = cell = new(1);
        cell.Add(node);
        return node;
    }

    /// <summary>
    /// Turns a node's passes into arms. Arcs go on wide gaps and corners on narrow ones, then the
    /// junction record is written, and on nodes with three or more arms a crossing and an unmarked
    /// stretch are added per open arm.
    /// </summary>
    private void Connect(Node node)
    {
        var arms = new List<Arm>(4);
        foreach ((int stroke, float s) in node.Passes)
        {
            Stroke built = _strokes[stroke];
            // Each pass may give two arms, one leading forward along the stroke and one leading
            // back.
            foreach (int sign in stackalloc[] { 1, -1 })
            {
                // An open stroke has no arm beyond its start or its end. A dead end therefore
                // gives one arm, and a stroke passing through gives two.
                if (!built.Closed && (sign > 0 ? s >= built.Length - 0.01f : s <= 0.01f)) continue;
                // Direction taken from a point 1 m further along. On a bend this is the chord, not
                // the exact tangent.
                Vector2 way = built.Point(s + sign) - built.Point(s);
                if (way.LengthSquared() < 1e-6f) continue;
                way = Vector2.Normalize(way);
                arms.Add(new Arm
                {
                    Stroke = stroke, Sign = sign, S = s, Way = way,
                    Angle = MathF.Atan2(way.Y, way.X),
                    Room = built.Closed ? built.Length * 0.5f : sign > 0 ? built.Length - s : s
                });
            }
        }
        // A node whose passes give no usable direction makes no junction record.
        if (arms.Count == 0) return;

        // A street that ends on another one going on through, or on a ring, ends square.
        foreach ((int stroke, float s) in node.Passes)
        {
            Stroke built = _strokes[stroke];
            // Only passes at the very start or end of an open stroke can become square.
            if (built.Closed || (s > 0.01f && s < built.Length - 0.01f)) continue;
            foreach ((int other, float otherS) in node.Passes)
            {
                Stroke otherStroke = _strokes[other];
                if (other == stroke) continue;
                // The other pass must run on through the node or be on a ring. Two strokes that
                // merely meet end to end keep their ends unsquared.
                if (!otherStroke.Closed && (otherS <= 0.01f || otherS >= otherStroke.Length - 0.01f)) continue;
                if (s <= 0.01f) built.FlatStart = true; else built.FlatEnd = true;
            }
        }

        // Arms are sorted by angle anticlockwise, so arms[next] is always the next arm round and
        // the gap between them is the wedge to the left of arms[i].
        arms.Sort((a, b) => a.Angle.CompareTo(b.Angle));
        for (int i = 0; i < arms.Count; i++)
        {
            int next = (i + 1) % arms.Count;
            // A single arm sees the whole turn, 2π, which gives a rounded cap round the dead end.
            // For example, a through road at 0 and π with a side road at π/2 gives gaps π/2, π/2
            // and π: two corners and no arc.
            float gap = arms.Count == 1 ? MathF.PI * 2 : arms[next].Angle - arms[i].Angle;
            // The last arm wraps round to the first, whose angle is smaller, so 2π is added.
            if (gap <= 0) gap += MathF.PI * 2;
            if (gap > MathF.PI + StraightAngle) AddArc(node, arms[i], arms[next], gap);
            else if (gap < MathF.PI - StraightAngle && TryCorner(node, arms[i], arms[next], gap, out float from, out float to))
            {
                // Trim records how far along the arm the corners reach, keeping the largest from
                // either side.
                Arm first = arms[i]; first.Trim = MathF.Max(first.Trim, from); arms[i] = first;
                Arm second = arms[next]; second.Trim = MathF.Max(second.Trim, to); arms[next] = second;
            }
        }

        var records = new JunctionArm[arms.Count];
        for (int i = 0; i < arms.Count; i++)
            records[i] = new JunctionArm(arms[i].Stroke, arms[i].S, arms[i].Sign, arms[i].Trim, 0, 0);
        _junctions.Add((node.At, records));

        // Three arms or more make a junction, with a crossing on every open arm that has room for one.
        if (arms.Count >= 3)
            for (int i = 0; i < arms.Count; i++)
            {
                Arm arm = arms[i];
                Stroke built = _strokes[arm.Stroke];
                if (built.Closed) continue;
                // In metres from the node along the arm: the crossing starts half a metre past the
                // trim, runs for CrossingLength, and the unmarked stretch runs 1 m beyond it.
                float near = arm.Trim + 0.5f, far = near + CrossingLength, past = far + 1f;
                // Near the junction the stroke carries no markings.
                built.Plain ??= [];
                // Stored as an ascending S range whichever way the arm points, because IsPlain
                // tests s between the two bounds.
                built.Plain.Add(arm.Sign > 0 ? (arm.S, arm.S + past) : (arm.S - past, arm.S));
                // Arms too short to fit the crossing and its gap keep their unmarked stretch but
                // get no crossing.
                if (arm.Room < far + CrossingGap) continue;
                // On an axis road the near edge is rounded up to a whole stud. For example, a trim
                // of 3.1 gives near 3.6, then 4.0, and far 8.0.
                if (built.Axis) { near = MathF.Ceiling(near * 2) * 0.5f; far = near + CrossingLength; }
                // From and To are stroke distances. On an arm with Sign −1 they lie before S, and
                // To is then less than From.
                var crossing = new Crossing(arm.Stroke, arm.S + arm.Sign * near, arm.S + arm.Sign * far, arm.Sign);
                records[i] = records[i] with { CrossingFrom = crossing.From, CrossingTo = crossing.To };
                Vector2 centre = built.Point((crossing.From + crossing.To) * 0.5f);
                // A crossing is filed in every chunk within half the carriageway plus 4 m of its
                // middle.
                float reach = built.HalfRoad + 4f;
                ForChunks(centre, reach, area => (area.Crossings ??= []).Add(crossing));
            }
    }

    /// <summary>
    /// Visits every chunk in the square of this half size round the centre, creating areas as
    /// needed.
    /// </summary>
    private void ForChunks(Vector2 centre, float reach, Action<Area> act)
    {
        for (int x = ChunkOf(centre.X - reach); x <= ChunkOf(centre.X + reach); x++)
            for (int z = ChunkOf(centre.Y - reach); z <= ChunkOf(centre.Y + reach); z++)
                act(AreaAt(x, z));
    }

    /// <summary>The kerb and walk round the outside of a bend wider than a straight line, sized by
    /// the narrower of the two strokes.</summary>
    private void AddArc(Node node, in Arm from, in Arm to, float gap)
    {
        Stroke a = _strokes[from.Stroke], b = _strokes[to.Stroke];
        // The narrower of the two strokes sets the arc's radius and width, so the kerb follows the
        // narrower carriageway.
        Stroke narrow = a.HalfRoad <= b.HalfRoad ? a : b;
        // The arc starts perpendicular to the first arm, on its left, and sweeps what the gap
        // exceeds a straight line by. A dead end's 2π gap gives a half circle round the end.
        var arc = new Arc(node.At, narrow.HalfRoad, from.Angle + MathF.PI / 2, gap - MathF.PI, narrow.SideStuds * 0.5f);
        ForChunks(node.At, narrow.HalfAll + 1f, area => (area.Arcs ??= []).Add(arc));
    }

    /// <summary>A rounded corner between two arms meeting at less than a straight line. Gives how
    /// far along each arm the corner reaches.</summary>
    private bool TryCorner(Node node, in Arm from, in Arm to, float gap, out float along, out float across)
    {
        along = across = 0;
        Stroke a = _strokes[from.Stroke], b = _strokes[to.Stroke];
        // Left normal of the first arm and right normal of the second. After sorting, the wedge
        // between the two arms lies on these sides.
        Vector2 leftA = new(-from.Way.Y, from.Way.X), rightB = new(to.Way.Y, -to.Way.X);
        float corner = MathF.Min(a.CornerRadius, b.CornerRadius);
        // Where the two carriageway edges meet, as a distance along the first arm.
        if (!Meet(leftA * a.HalfRoad, from.Way, rightB * b.HalfRoad, to.Way, out float end, out _)) return false;
        // Lines offset by the corner radius meet at the circle's centre. along and across are the
        // distances along each arm to its tangent points, which become the arm trims. For example,
        // two streets at right angles with radius 4 meet at 7.25 m along each.
        if (!Meet(leftA * (a.HalfRoad + corner), from.Way, rightB * (b.HalfRoad + corner), to.Way, out along, out across)) return false;
        // Corners reaching behind the node, past either arm's end, or beyond LongestCorner are
        // refused.
        if (along <= 0 || across <= 0 || along > from.Room || across > to.Room
            || along > LongestCorner || across > LongestCorner) return false;

        // Corner of the two carriageway edges. The region between it and the circle is what the
        // corner adds as carriageway.
        Vector2 outerA = node.At + leftA * a.HalfRoad + from.Way * end;
        Vector2 q = node.At + leftA * (a.HalfRoad + corner) + from.Way * along;
        // Tangent point on the first arm's edge, and below it the one on the second arm's edge.
        Vector2 outer = node.At + leftA * a.HalfRoad + from.Way * along;
        Vector2 outerB = node.At + rightB * b.HalfRoad + to.Way * across;
        Vector2 e0 = outer - q, e1 = outerB - q;
        float start = MathF.Atan2(e0.Y, e0.X);
        // Signed angle from the first edge vector to the second, in −π..π.
        float sweep = MathF.Atan2(Cross(e0, e1), Vector2.Dot(e0, e1));
        // The corner's outer limit is the distance from the centre to where the edges meet, a
        // little more. In the right-angle example that is 4√2 ≈ 5.66 m.
        float reach = Vector2.Distance(outerA, q) + 0.01f;
        var made = new Corner { Q = q, Edge0 = e0, Edge1 = e1, Radius = corner,
            FarSquared = reach * reach, Start = start, Sweep = sweep, Width = MathF.Min(a.SideStuds, b.SideStuds) * 0.5f };
        ForChunks(q, reach + 1.2f, area => (area.Corners ??= []).Add(made));
        return true;
    }

    /// <summary>
    /// Intersects two lines given by origin and direction, returning how far along each the meeting
    /// point lies. Near-parallel lines give false.
    /// </summary>
    private static bool Meet(Vector2 originA, Vector2 wayA, Vector2 originB, Vector2 wayB, out float alongA, out float alongB)
    {
        alongA = alongB = 0;
        float n = Cross(wayA, wayB);
        if (MathF.Abs(n) < 1e-4f) return false;
        // From originA + wayA·alongA = originB + wayB·alongB, solved with cross products. The
        // directions need not be unit vectors.
        alongA = Cross(originB - originA, wayB) / n;
        alongB = Cross(originB - originA, wayA) / n;
        return true;
    }

    /// <summary>Whether any road reaches the chunk at all.</summary>
    internal bool Touches(int chunkX, int chunkZ) => _areas.ContainsKey((chunkX, chunkZ));

    /// <summary>The stroke a road built.</summary>
    internal Stroke StrokeOf(int id) => _strokes.Find(s => s.Road.Id == id);

    /// <summary>
    /// Every chunk holding any filed road piece, plaza, arc, corner or crossing.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<(int X, int Z)> Chunks => _areas.Keys;

    /// <summary>Chunks reached by a road of this kind.</summary>
    internal System.Collections.Generic.IEnumerable<(int X, int Z)> ChunksOfKind(CityRoadKind kind)
    {
        // Breaks after the first matching stroke, so each chunk is yielded at most once.
        foreach (KeyValuePair<(int X, int Z), Area> area in _areas)
            foreach (int s in area.Value.Strokes)
                if (_strokes[s].Road.Kind == kind) { yield return area.Key; break; }
    }

    /// <summary>Whether any of these chunks is reached by more than 24 strokes.</summary>
    internal bool Crowded(HashSet<(int, int)> chunks)
    {
        // Chunks with no area are skipped as not crowded.
        foreach ((int, int) chunk in chunks)
            if (_areas.TryGetValue(chunk, out Area area) && area.Strokes.Count > 24) return true;
        return false;
    }

    /// <summary>The chunks a road reaches, and those round every junction it is part of.</summary>
    internal HashSet<(int, int)> ChunksOf(int id)
    {
        var chunks = new HashSet<(int, int)>(CellComparer.Instance);
        // A road id with no stroke gives an empty set.
        int stroke = _strokes.FindIndex(s => s.Road.Id == id);
        if (stroke < 0) return chunks;
        foreach (KeyValuePair<(int, int), Area> area in _areas)
            if (area.Value.Strokes.Contains(stroke)) chunks.Add(area.Key);
        foreach (Node node in _nodes)
        {
            bool passes = false;
            foreach ((int Stroke, float S) pass in node.Passes)
                if (pass.Stroke == stroke) { passes = true; break; }
            // Only nodes shared with at least one other pass count. A lone dead end adds no extra
            // chunks.
            if (!passes || node.Passes.Count < 2) continue;
            // Adds a 64 m square of chunks round each such node: four or five chunks per side,
            // depending on where the node lies in its chunk.
            for (int x = ChunkOf(node.At.X - 32f); x <= ChunkOf(node.At.X + 32f); x++)
                for (int z = ChunkOf(node.At.Y - 32f); z <= ChunkOf(node.At.Y + 32f); z++)
                    chunks.Add((x, z));
        }
        return chunks;
    }

    internal static HashSet<(int, int)> ChunksOf(in CityPlaza plaza)
    {
        var chunks = new HashSet<(int, int)>(CellComparer.Instance);
        // X1 and Z1 are exclusive, so the last stud is X1 − 1.
        for (int x = BrickPartWorld.ChunkOfStud(plaza.X0); x <= BrickPartWorld.ChunkOfStud(plaza.X1 - 1); x++)
            for (int z = BrickPartWorld.ChunkOfStud(plaza.Z0); z <= BrickPartWorld.ChunkOfStud(plaza.Z1 - 1); z++)
                chunks.Add((x, z));
        return chunks;
    }

    /// <summary>How far a point is outside the nearest carriageway and the nearest road's full width,
    /// leaving out one stroke.</summary>
    private void Reach(Vector2 point, Area area, int except, out float road, out float all)
    {
        // Both outputs stay float.MaxValue when no piece other than the excluded stroke is filed
        // here.
        road = all = float.MaxValue;
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            // Passing −1 excludes nothing, since no stroke has that index.
            if (piece.Stroke == except) continue;
            Stroke stroke = _strokes[piece.Stroke];
            float distance = DistanceTo(stroke, in piece, point);
            // Negative means inside: the point is that far within the carriageway, or within the
            // full width on the next line.
            road = MathF.Min(road, distance - stroke.HalfRoad);
            all = MathF.Min(all, distance - stroke.HalfAll);
        }
    }

    /// <summary>
    /// True if any rounded corner filed in this chunk counts the point as carriageway.
    /// </summary>
    private static bool InCorner(Vector2 point, Area area)
    {
        if (area.Corners is not null)
            foreach (Corner corner in area.Corners)
                if (corner.Holds(point)) return true;
        return false;
    }

    /// <summary>
    /// Only the point's own chunk is read. That is enough because Register files each piece
    /// wherever its full width can reach.
    /// </summary>
    internal bool OnCarriageway(float x, float z)
    {
        if (!_areas.TryGetValue((ChunkOf(x), ChunkOf(z)), out Area area)) return false;
        Reach(new Vector2(x, z), area, -1, out float road, out _);
        return road < 0f || InCorner(new Vector2(x, z), area);
    }

    /// <summary>
    /// Reports the carriageway flag and how far inside the road's full width the point is. inset
    /// stays −∞ where no piece is filed, and the return is false only where the chunk has no area.
    /// </summary>
    internal bool VergeSample(float x, float z, out bool carriageway, out float inset)
    {
        carriageway = false;
        inset = float.NegativeInfinity;
        if (!_areas.TryGetValue((ChunkOf(x), ChunkOf(z)), out Area area)) return false;
        Vector2 point = new(x, z);
        Reach(point, area, -1, out float road, out float all);
        carriageway = road < 0f || InCorner(point, area);
        if (all != float.MaxValue) inset = -all;
        return true;
    }

    /// <summary>
    /// True if the rectangle, widened by the margin, comes near any junction record's node.
    /// </summary>
    internal bool NearJunction(Vector2 min, Vector2 max, float margin)
    {
        foreach ((Vector2 node, JunctionArm[] arms) in _junctions)
        {
            float reach = 0f;
            float half = 0f;
            foreach (JunctionArm arm in arms)
            {
                half = MathF.Max(half, _strokes[arm.Stroke].HalfAll);
                // Uses the far edge of a recorded crossing when To exceeds From, otherwise the
                // arm's trim. The widest stroke's half width is the minimum reach.
                reach = MathF.Max(reach, arm.CrossingTo > arm.CrossingFrom ? MathF.Abs(arm.CrossingTo - arm.S) : arm.Trim);
            }
            reach = MathF.Max(reach, half) + margin;
            // Distance from the node to the nearest point of the rectangle.
            if (Vector2.DistanceSquared(node, Vector2.Clamp(node, min, max)) < reach * reach) return true;
        }
        return false;
    }

    /// <summary>0 off the road, 1 on the carriageway or a plaza, 2 on the kerb, verge or walk.</summary>
    internal int Lift(float x, float z)
    {
        if (!_areas.TryGetValue((ChunkOf(x), ChunkOf(z)), out Area area)) return 0;
        Vector2 point = new(x, z);
        Reach(point, area, -1, out float road, out float all);
        // Carriageway and corner fillets come first, then anything within a road's full width, and
        // only after that plazas.
        if (road < 0f || InCorner(point, area)) return 1;
        if (all < 0f) return 2;
        if (area.Plazas is not null)
        {
            // Metres to studs, half-metre cells.
            int studX = (int)MathF.Floor(x * 2f);
            int studZ = (int)MathF.Floor(z * 2f);
            foreach (CityPlaza plaza in area.Plazas)
                if (studX >= plaza.X0 && studX < plaza.X1 && studZ >= plaza.Z0 && studZ < plaza.Z1) return 1;
        }
        return 0;
    }

    /// <summary>
    /// Nearest road whose centreline is within its full half width. Unlike Reach, square ends are
    /// ignored, and on a tie the first piece found wins.
    /// </summary>
    internal bool RoadAt(float x, float z, out CityRoad road)
    {
        road = default;
        if (!_areas.TryGetValue((ChunkOf(x), ChunkOf(z)), out Area area)) return false;
        float best = float.MaxValue;
        bool found = false;
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            Stroke stroke = _strokes[piece.Stroke];
            float distance = Distance(new Vector2(x, z), piece.A, piece.B, out _);
            if (distance <= stroke.HalfAll && distance < best)
            {
                best = distance;
                road = stroke.Road;
                found = true;
            }
        }
        return found;
    }

    internal bool RoadIn(Vector2 min, Vector2 max)
    {
        foreach ((int x, int z) in ChunkRange(min, max))
        {
            if (!_areas.TryGetValue((x, z), out Area area)) continue;
            foreach (int index in area.Pieces)
            {
                Piece piece = _pieces[index];
                Stroke stroke = _strokes[piece.Stroke];
                // Samples each piece about every 0.5 m, between 1 and 128 steps. A 100 m piece is
                // capped at 128 steps, about 0.78 m apart.
                int steps = Math.Clamp((int)(Vector2.Distance(piece.A, piece.B) / 0.5f), 1, 128);
                for (int i = 0; i <= steps; i++)
                {
                    Vector2 at = Vector2.Lerp(piece.A, piece.B, i / (float)steps);
                    Vector2 inside = Vector2.Clamp(at, min, max);
                    // Needs the road to come at least 0.25 m inside the rectangle, not just touch
                    // it.
                    if (Vector2.Distance(at, inside) < stroke.HalfAll - 0.25f) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// One chunk wider on every side than the range itself, so pieces filed only under a
    /// neighbouring chunk are also seen.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(int, int)> ChunkRange(Vector2 min, Vector2 max)
    {
        for (int x = ChunkOf(min.X) - 1; x <= ChunkOf(max.X) + 1; x++)
            for (int z = ChunkOf(min.Y) - 1; z <= ChunkOf(max.Y) + 1; z++)
                yield return (x, z);
    }

    /// <summary>The nearest junction within three metres, else the nearest point on a road's line.</summary>
    internal bool Snap(Vector2 point, out Vector2 on)
    {
        // best holds a squared distance: 9 means 3 m. Any node counts, including dead ends and
        // bends.
        on = point;
        float best = 9f;
        bool found = false;
        int cx = (int)MathF.Floor(point.X / NodeCell), cz = (int)MathF.Floor(point.Y / NodeCell);
        for (int x = cx - 1; x <= cx + 1; x++)
            for (int z = cz - 1; z <= cz + 1; z++)
                if (_nodeCells.TryGetValue((x, z), out List<Node> batch))
                    foreach (Node node in batch)
                    {
                        float far = Vector2.DistanceSquared(node.At, point);
                        if (far < best)
                        {
                            best = far;
                            on = node.At;
                            found = true;
                        }
                    }
        if (found) return true;
        // Without a node nearby, the nearest centreline point within a road's full width plus 0.5
        // m is used instead.
        if (!_areas.TryGetValue((ChunkOf(point.X), ChunkOf(point.Y)), out Area area)) return false;
        best = float.MaxValue;
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            Stroke stroke = _strokes[piece.Stroke];
            float distance = Distance(point, piece.A, piece.B, out float t);
            if (distance <= stroke.HalfAll + 0.5f && distance < best)
            {
                best = distance;
                on = Vector2.Lerp(piece.A, piece.B, t);
                found = true;
            }
        }
        return found;
    }

    /// <summary>The foot of the perpendicular from <paramref name="from"/> onto a road near the
    /// pointer, if the pointer is close enough to it.</summary>
    internal bool SnapSquare(Vector2 from, Vector2 pointer, out Vector2 on)
    {
        // Only pieces under the pointer's chunk whose road passes within a metre of the pointer
        // are tried.
        on = pointer;
        if (!_areas.TryGetValue((ChunkOf(pointer.X), ChunkOf(pointer.Y)), out Area area)) return false;
        float best = float.MaxValue;
        bool found = false;
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            Stroke stroke = _strokes[piece.Stroke];
            if (Distance(pointer, piece.A, piece.B, out _) > stroke.HalfAll + 1f) continue;
            Vector2 span = piece.B - piece.A;
            float length = span.LengthSquared();
            // Projection of from, not of the pointer. A degenerate piece gets −1 and is skipped.
            float t = length > 0f ? Vector2.Dot(from - piece.A, span) / length : -1f;
            if (t < 0f || t > 1f) continue;
            Vector2 foot = piece.A + span * t;
            float reach = Vector2.Distance(from, foot);
            float off = Vector2.Distance(foot, pointer);
            // The foot must be over a metre from from, and the pointer within a cone round the
            // line from from to the foot: its offset may be at most reach times SquareTolerance.
            if (reach > 1f && off <= reach * SquareTolerance && off < best)
            {
                best = off;
                on = foot;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Where a line from <paramref name="from"/> along <paramref name="direction"/> meets a
    /// road near the pointer.</summary>
    internal bool SnapAlong(Vector2 from, Vector2 direction, Vector2 pointer, out Vector2 on)
    {
        // Intersects the ray from from along direction with each piece under the pointer's chunk,
        // keeping the hit closest to the pointer.
        on = pointer;
        if (!_areas.TryGetValue((ChunkOf(pointer.X), ChunkOf(pointer.Y)), out Area area)) return false;
        float best = float.MaxValue;
        bool found = false;
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            Stroke stroke = _strokes[piece.Stroke];
            Vector2 span = piece.B - piece.A;
            float n = Cross(direction, span);
            if (MathF.Abs(n) < 0.0001f) continue;
            // along is the ray parameter and t the fraction along the piece. They come from from +
            // direction·along = A + span·t.
            float along = Cross(piece.A - from, span) / n;
            float t = Cross(piece.A - from, direction) / n;
            // Hits under 1 m from the start of the ray are ignored. Pieces get 0.02 of slack past
            // their ends so a hit at a joint between pieces is still caught.
            if (along < 1f || t < -0.02f || t > 1.02f) continue;
            Vector2 at = from + direction * along;
            float off = Vector2.Distance(at, pointer);
            if (off <= stroke.HalfAll + 1f && off < best)
            {
                best = off;
                on = at;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Whether the whole rectangle lies on the green verge of this road.</summary>
    internal bool DressingGreenContains(Vector2 min, Vector2 max, in CityRoad expected,
        BrickPartsTerrainSource? source = null, float feetY = float.NaN)
    {
        // Only a road with a verge can have green dressing, and rings never do.
        if (!expected.Green || expected.Shape == CityRoadShape.Ring) return false;
        // Oblique and bent roads cannot be read off the grid sheet. They are checked against the
        // emitted parts instead, which needs a source and a finite foot height.
        if (expected.Shape != CityRoadShape.Straight || (expected.X0 != expected.X1 && expected.Z0 != expected.Z1))
            return source is not null && float.IsFinite(feetY) && DressingTurnedGreenContains(min, max, in expected, source, feetY);
        // Rectangle to the studs it covers, shrunk by a millimetre so an edge on a stud line
        // excludes the next cell. For example, x from 1.0 to 2.0 gives studs 2 and 3.
        int left = (int)MathF.Floor((min.X + 0.001f) * 2f);
        int right = (int)MathF.Ceiling((max.X - 0.001f) * 2f) - 1;
        int top = (int)MathF.Floor((min.Y + 0.001f) * 2f);
        int bottom = (int)MathF.Ceiling((max.Y - 0.001f) * 2f) - 1;
        for (int z = top; z <= bottom; z++)
            for (int x = left; x <= right; x++)
            {
                // An arithmetic shift floors, so negative studs land in the chunk below.
                int chunkX = x >> 5, chunkZ = z >> 5;
                if (!_dressingGreen.TryGetValue((chunkX, chunkZ), out byte[] high))
                {
                    if (!_areas.TryGetValue((chunkX, chunkZ), out Area area)) return false;
                    Scratch scratch = _scratch ??= new();
                    int ox = chunkX * Studs, oz = chunkZ * Studs;
                    // Repeats the sheet-building part of Emit, without closed cells or published
                    // parts. It is then cached as a copy, because the per-thread sheet is
                    // overwritten by the next call.
                    Rasterise(area, scratch, ox, oz);
                    foreach (int s in area.Strokes) if (_strokes[s].Axis) MarkStraight(_strokes[s], scratch, ox, oz);
                    if (area.Crossings is not null)
                        foreach (Crossing crossing in area.Crossings)
                            if (_strokes[crossing.Stroke].Axis) MarkCrossing(in crossing, scratch, ox, oz);
                    if (area.Plazas is not null)
                        foreach (CityPlaza plaza in area.Plazas) LayPlaza(in plaza, scratch, ox, oz);
                    high = (byte[])scratch.High.Clone();
                    // The cache is emptied whole rather than trimmed once it reaches 1024 chunks.
                    if (_dressingGreen.Count >= 1024) _dressingGreen.Clear();
                    _dressingGreen[(chunkX, chunkZ)] = high;
                }
                // Centre of the stud cell in metres.
                float px = (x + 0.5f) * 0.5f, pz = (z + 0.5f) * 0.5f;
                // Each cell must be raised lawn, must have this road as its nearest road, and must
                // not be carriageway or a corner fillet.
                if (high[(z & 31) * Studs + (x & 31)] != Lawn || !RoadAt(px, pz, out CityRoad road)
                    || road != expected || OnCarriageway(px, pz)) return false;
            }
        // An empty rectangle covers no cell and is not counted as contained.
        return right >= left && bottom >= top;
    }

    /// <summary>The same for an oblique road, read off the parts its chunks actually lay.</summary>
    private bool DressingTurnedGreenContains(Vector2 min, Vector2 max, in CityRoad expected,
        BrickPartsTerrainSource source, float feetY)
    {
        // All four corners of the rectangle must already lie on this road, off the carriageway.
        foreach (float x in new[] { min.X, max.X })
            foreach (float z in new[] { min.Y, max.Y })
                if (!RoadAt(x, z, out CityRoad road) || road != expected || OnCarriageway(x, z)) return false;
        bool inside = false;
        // Floor then a shift by 4 gives the 16 m chunk. One chunk of margin on each side catches
        // parts laid from a neighbouring chunk.
        for (int chunkZ = ((int)MathF.Floor(min.Y) >> 4) - 1; chunkZ <= ((int)MathF.Floor(max.Y) >> 4) + 1; chunkZ++)
            for (int chunkX = ((int)MathF.Floor(min.X) >> 4) - 1; chunkX <= ((int)MathF.Floor(max.X) >> 4) + 1; chunkX++)
            {
                if (!_dressingRoadParts.TryGetValue((chunkX, chunkZ), out BrickPartPlacement[] laid))
                {
                    var list = new List<BrickPartPlacement>();
                    // A full Emit of the chunk with nothing published, cached so repeated checks
                    // on a chunk emit it once.
                    Emit(source, chunkX, chunkZ, list, 0);
                    laid = list.ToArray();
                    if (_dressingRoadPartCount + laid.Length > 32768)
                    {
                        _dressingRoadParts.Clear();
                        _dressingRoadPartCount = 0;
                    }
                    _dressingRoadParts[(chunkX, chunkZ)] = laid;
                    _dressingRoadPartCount += laid.Length;
                }
                foreach (BrickPartPlacement part in laid)
                {
                    (Vector3 low, Vector3 high) = part.Bounds;
                    // Parts that miss the rectangle in plan, or whose top lies more than 0.05 m
                    // below the feet, play no part.
                    if (min.X >= high.X || max.X <= low.X || min.Y >= high.Z || max.Y <= low.Z || high.Y < feetY - 0.05f) continue;
                    // Any non-green part overlapping the rectangle rules it out.
                    if (part.Colour != Green)
                    {
                        if (BrickPartCollision.Overlaps(part, new Vector3(min.X, low.Y - 0.01f, min.Y),
                                new Vector3(max.X, high.Y + 0.01f, max.Y), false)) return false;
                    }
                    else if (MathF.Abs(high.Y - feetY) <= 0.15f)
                    {
                        (Vector3 localLow, Vector3 localHigh) = BrickPartCollision.Bounds(part.Definition);
                        bool covers = true;
                        foreach (float x in new[] { min.X, max.X })
                            foreach (float z in new[] { min.Y, max.Y })
                            {
                                // The rectangle's corners, taken into the part's own frame at its
                                // origin height, must all fall inside its local bounds.
                                Vector3 local = part.ToLocal(new Vector3(x, part.ModelOrigin.Y, z));
                                if (local.X < localLow.X + 0.0001f || local.X > localHigh.X - 0.0001f
                                    || local.Z < localLow.Z + 0.0001f || local.Z > localHigh.Z - 0.0001f) covers = false;
                            }
                        // One green part at foot height that covers the whole rectangle is enough
                        // to report true.
                        inside |= covers;
                    }
                }
            }
        return inside;
    }

    /// <summary>The tiles that come in a colour, largest first.</summary>
    private static Tile[] TilesIn(int colour, params Tile[] extra)
        => AllTiles.Concat(extra)
            .Where(tile => BrickPartCatalog.GetPart(tile.Id).SupportsColour(colour))
            .OrderByDescending(tile => tile.X * tile.Z)
            .ThenByDescending(tile => Math.Max(tile.X, tile.Z))
            .ToArray();

    /// <summary>
    /// Every tile id with the colour it is laid in by the grid layer.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<(string, int)> PartsUsed
        => BlackTiles.Select(t => (t.Id, Black))
            .Concat(CountryTiles.Select(t => (t.Id, DarkGrey)))
            .Concat(WhiteTiles.Select(t => (t.Id, White)))
            .Concat(GreyTiles.Select(t => (t.Id, Grey)))
            .Concat(GreenTiles.Select(t => (t.Id, Green)));

    /// <summary>How many parts this chunk's builder would lay.</summary>
    internal int CountParts(BrickPartsTerrainSource source, int chunkX, int chunkZ)
    {
        // Runs a whole Emit into a fresh list and counts the result. The calling thread's scratch
        // sheets are overwritten in the process.
        var parts = new List<BrickPartPlacement>();
        Emit(source, chunkX, chunkZ, parts, 0);
        return parts.Count;
    }

    /// <summary>Lays the roads of one chunk: the straight ones as tiles on the stud grid, the oblique
    /// ones, the bends and the corners as turned parts. Parts already in the list up to
    /// <paramref name="publishedEnd"/> keep their cells.</summary>
    internal void Emit(BrickPartsTerrainSource source, int chunkX, int chunkZ, List<BrickPartPlacement> parts,
        int publishedEnd)
    {
        if (!_areas.TryGetValue((chunkX, chunkZ), out Area area)) return;
        Scratch scratch = _scratch ??= new();
        int ox = chunkX * Studs, oz = chunkZ * Studs;
        // Road plate heights on an 8x8 grid, one per 4x4-stud block, sampled every 2 m from the
        // chunk's corner in metres.
        int[] plates = scratch.Plates;
        for (int z = 0; z < 8; z++)
            for (int x = 0; x < 8; x++)
                plates[z * 8 + x] = source.RoadPlate(ox / 2 + x * 2, oz / 2 + z * 2);
        // A block reported closed closes all 16 of its stud cells.
        Array.Clear(scratch.Closed);
        for (int z = 0; z < 8; z++)
            for (int x = 0; x < 8; x++)
                if (source.RoadClosed(ox / 2 + x * 2, oz / 2 + z * 2))
                    for (int a = 0; a < 4; a++)
                        for (int b = 0; b < 4; b++) scratch.Closed[(z * 4 + a) * Studs + x * 4 + b] = true;
        // What is already in the list is taken as it is, and every cell it occupies at road height
        // is off limits.
        for (int i = 0; i < publishedEnd; i++)
        {
            BrickPartPlacement published = parts[i];
            // Parts starting before this chunk's first stud are passed over.
            if (published.StudX < ox || published.StudZ < oz) continue;
            // Plate height of the block the part starts in.
            int studPlate = plates[(published.StudZ - oz >> 2) * 8 + (published.StudX - ox >> 2)];
            // Parts lying wholly above the road's three-plate band, or wholly below it, do not
            // block anything.
            if (published.PlateY >= studPlate + 3 || published.PlateY + published.Definition.HeightPlates <= studPlate) continue;
            // Marks the part's footprint, clipped at the chunk's far edges, as closed.
            for (int z = published.StudZ; z < published.StudZ + published.DepthStuds && z < oz + Studs; z++)
                for (int x = published.StudX; x < published.StudX + published.WidthStuds && x < ox + Studs; x++)
                    scratch.Closed[(z - oz) * Studs + x - ox] = true;
        }
        Rasterise(area, scratch, ox, oz);
        foreach (int s in area.Strokes) if (_strokes[s].Axis) MarkStraight(_strokes[s], scratch, ox, oz);
        if (area.Crossings is not null)
            foreach (Crossing crossing in area.Crossings)
                if (_strokes[crossing.Stroke].Axis) MarkCrossing(in crossing, scratch, ox, oz);
        if (area.Plazas is not null)
            foreach (CityPlaza plaza in area.Plazas) LayPlaza(in plaza, scratch, ox, oz);

        // Closed cells are cleared on both layers before any tile is chosen.
        for (int i = 0; i < scratch.Low.Length; i++)
            if (scratch.Closed[i]) scratch.Low[i] = scratch.High[i] = None;

        // Done is cleared once per layer, because low and high tiles sit at different heights and
        // may share cells.
        Array.Clear(scratch.Done);
        // Order matters: road surfaces, then white lines, then paving and lawn. Each Cover only
        // takes cells of its own kind, so the order here decides only the order of parts in the
        // list.
        Cover(scratch.Low, Asphalt, BlackTiles, Black, 0, scratch, ox, oz, parts);
        Cover(scratch.Low, CountryAsphalt, CountryTiles, DarkGrey, 0, scratch, ox, oz, parts);
        // Marks where the white tiles start, so only those can be given a paint style below.
        int wideWalkStart = parts.Count;
        Cover(scratch.Low, Line, WhiteTiles, White, 0, scratch, ox, oz, parts);

        // With the wider walk the white tiles carry how their paint is to be drawn, and what
        // surface lies under them.
        if (_widerWalk)
        {
            for (int i = wideWalkStart; i < parts.Count; i++)
            {
                BrickPartPlacement part = parts[i];
                int localX = Math.Clamp(part.StudX - ox, 0, Studs - 1);
                int localZ = Math.Clamp(part.StudZ - oz, 0, Studs - 1);
                byte style = scratch.PaintStyle[localZ * Studs + localX];
                // When the tile runs longer than one stud in the dimension chosen by bit 16, bits
                // 4 and 8 are cleared.
                if (((style & 16) != 0 ? part.WidthStuds : part.DepthStuds) > 1) style &= unchecked((byte)~12);
                // Bit 128 marks a styled part. Bit 1 is set when the surface under its first stud
                // was country asphalt.
                parts[i] = part with
                {
                    RoadPaintStyle = (byte)(128 | style
                        | (scratch.Surface[localZ * (Studs + 1) + localX] == CountryAsphalt ? 1 : 0))
                };
            }
        }
        Cover(scratch.Low, Paving, GreyTiles, Grey, 0, scratch, ox, oz, parts);
        Cover(scratch.Low, Lawn, GreenTiles, Green, 0, scratch, ox, oz, parts);

        Array.Clear(scratch.Done);
        // The raised layer sits one plate up: kerb lines, paving and verge lawn.
        Cover(scratch.High, Paving, GreyTiles, Grey, 1, scratch, ox, oz, parts);
        Cover(scratch.High, Line, WhiteTiles, White, 1, scratch, ox, oz, parts);
        Cover(scratch.High, Lawn, GreenTiles, Green, 1, scratch, ox, oz, parts);

        // Past 4096 parts nothing more is laid, including turned parts.
        if (parts.Count >= 4096) return;

        // The oblique ones are laid one by one, each checked against what is already here.
        var turned = new TurnedParts(this, source, area, scratch, chunkX, chunkZ, parts);
        // Grid tiles go first, so every turned part is checked against the Closed cells and Reach
        // that include them.
        foreach (int s in area.Strokes) if (!_strokes[s].Axis) turned.Stroke(s);
        if (area.Crossings is not null)
            foreach (Crossing crossing in area.Crossings) if (!_strokes[crossing.Stroke].Axis) turned.Crossing(in crossing);
        // Bend arcs lay outward from the carriageway edge. Corner fillets lay inward, toward their
        // circle's centre.
        if (area.Arcs is not null) foreach (Arc arc in area.Arcs) turned.Arc(arc.Centre, arc.Edge, 1, arc.Start, arc.Sweep, arc.Width);
        if (area.Corners is not null) foreach (Corner corner in area.Corners) turned.Arc(corner.Q, corner.Radius, -1, corner.Start, corner.Sweep, corner.Width);
    }

    /// <summary>Where the carriageway is and where the kerb and the footpaths stop, said per cell
    /// from the distances at the cell's four corners.</summary>
    private void Rasterise(Area area, Scratch scratch, int ox, int oz)
    {
        // Distances live on the 33x33 cell corners, kinds on the 32x32 cells between them.
        const int Block = Studs + 1;
        Array.Fill(scratch.Road, float.MaxValue);
        Array.Fill(scratch.All, float.MaxValue);
        Array.Clear(scratch.Surface);
        Array.Clear(scratch.AxisSource);
        Array.Clear(scratch.PaintStyle);
        Array.Clear(scratch.Low);
        Array.Clear(scratch.High);
        Array.Clear(scratch.Turned);
        Array.Clear(scratch.Verge);
        foreach (int index in area.Pieces)
        {
            Piece piece = _pieces[index];
            Stroke stroke = _strokes[piece.Stroke];
            // Half a metre beyond the road's full width is scanned, so corners just outside still
            // get a distance.
            float far = stroke.HalfAll + 0.5f;
            // Bounding box of the piece in studs relative to the chunk, clipped to the corner grid
            // 0..32 inclusive.
            int left = Math.Max(0, (int)MathF.Floor((Math.Min(piece.A.X, piece.B.X) - far) * 2) - ox);
            int right = Math.Min(Studs, (int)MathF.Ceiling((Math.Max(piece.A.X, piece.B.X) + far) * 2) - ox);
            int top = Math.Max(0, (int)MathF.Floor((Math.Min(piece.A.Y, piece.B.Y) - far) * 2) - oz);
            int bottom = Math.Min(Studs, (int)MathF.Ceiling((Math.Max(piece.A.Y, piece.B.Y) + far) * 2) - oz);
            for (int z = top; z <= bottom; z++)
                for (int x = left; x <= right; x++)
                {
                    // Distance at a cell corner, the stud line point, with square ends honoured.
                    float distance = DistanceTo(stroke, in piece, new Vector2((ox + x) * 0.5f, (oz + z) * 0.5f));
                    int cell = z * Block + x;
                    // The surface and the axis flag follow whichever stroke's carriageway is
                    // nearest to this corner.
                    if (distance - stroke.HalfRoad < scratch.Road[cell])
                    {
                        scratch.Road[cell] = distance - stroke.HalfRoad;
                        scratch.Surface[cell] = stroke.Road.Kind == CityRoadKind.Country ? CountryAsphalt : Asphalt;
                        scratch.AxisSource[cell] = stroke.Axis;
                    }
                    scratch.All[cell] = MathF.Min(scratch.All[cell], distance - stroke.HalfAll);
                    // An axis road without a verge needs no cell-centre bands.
                    if (stroke.Axis && !stroke.HasGreen) continue;
                    if (x < Studs && z < Studs)
                    {
                        // Cell centre, so a cell lying across the band edge is judged by its
                        // middle.
                        Vector2 point = new((ox + x + 0.5f) * 0.5f, (oz + z + 0.5f) * 0.5f);
                        float across = Distance(point, piece.A, piece.B, out float t);
                        // Past an open stroke's ends the side bands stop.
                        if (!stroke.Closed && piece.First && t <= 0) continue;
                        if (!stroke.Closed && piece.Last && t >= 1) continue;
                        if (!stroke.Axis)
                        {
                            // Oblique sides, from just inside the carriageway to just past the
                            // full width, are left to the turned parts.
                            if (across > stroke.HalfRoad - 0.4f && across < stroke.HalfAll + 0.4f)
                                scratch.Turned[z * Studs + x] = true;
                        }
                        else if (across > stroke.HalfRoad + 0.5f && across < stroke.HalfRoad + 1.5f)
                            scratch.Verge[z * Studs + x] = true;   // the green beside a straight road
                    }
                }
        }

        // A corner is carriageway.
        if (area.Corners is not null)
            for (int z = 0; z < Block; z++)
                for (int x = 0; x < Block; x++)
                    if (InCorner(new Vector2((ox + x) * 0.5f, (oz + z) * 0.5f), area))
                        scratch.Road[z * Block + x] = scratch.All[z * Block + x] = -1;

        // A cell takes a kind only if all four of its corners lie within some road's full width.
        for (int y = 0; y < Studs; y++)
        {
            int here = y * Block;
            for (int x = 0; x < Studs; x++)
            {
                int t = here + x, right = t + 1, below = t + Block, diagonal = below + 1;
                if (MathF.Max(MathF.Max(scratch.All[t], scratch.All[right]), MathF.Max(scratch.All[below], scratch.All[diagonal])) > Edge)
                    continue;   // not wholly on a road
                // The corner deepest into a carriageway decides between asphalt and country
                // asphalt.
                int weakest = t;
                if (scratch.Road[right] < scratch.Road[weakest]) weakest = right;
                if (scratch.Road[below] < scratch.Road[weakest]) weakest = below;
                if (scratch.Road[diagonal] < scratch.Road[weakest]) weakest = diagonal;
                scratch.Low[y * Studs + x] = scratch.Surface[weakest] == CountryAsphalt ? CountryAsphalt : Asphalt;
                float wet = MathF.Min(MathF.Min(scratch.Road[t], scratch.Road[right]), MathF.Min(scratch.Road[below], scratch.Road[diagonal]));
                // With the wider walk, cells whose four corners all take their nearest carriageway
                // from axis strokes keep their raised tile even where the turned band is marked.
                bool wideMark = _widerWalk && scratch.AxisSource[t] && scratch.AxisSource[right]
                    && scratch.AxisSource[below] && scratch.AxisSource[diagonal];
                // Any corner inside the carriageway leaves the raised layer empty, so a cell at
                // exactly the edge, distance 0, is still raised.
                if (wet < -Edge) continue;   // partly carriageway, so no raised tile on it
                if (scratch.Turned[y * Studs + x] && !wideMark) continue;   // laid by the turned parts
                float high = MathF.Max(MathF.Max(scratch.Road[t], scratch.Road[right]), MathF.Max(scratch.Road[below], scratch.Road[diagonal]));
                // Up to half a metre past the carriageway is kerb, drawn white. Beyond it is lawn
                // on a verge, else paving. For example, on a street with HalfRoad 3.25, a cell
                // from 3.25 m to 3.75 m out is kerb.
                scratch.High[y * Studs + x] = high <= Edge + 0.5f ? Line
                    : scratch.Verge[y * Studs + x] ? Lawn : Paving;
            }
        }
    }

    /// <summary>Paints a white cell over carriageway, and nothing else.</summary>
    private static void Paint(Scratch scratch, int ox, int oz, int x, int z, byte style = 0)
    {
        int localX = x - ox, localZ = z - oz;
        if (localX < 0 || localZ < 0 || localX >= Studs || localZ >= Studs) return;
        byte under = scratch.Low[localZ * Studs + localX];
        // Only the low asphalt layer takes paint. Paving, lawn and closed cells are left alone.
        if (under != Asphalt && under != CountryAsphalt) return;
        scratch.Low[localZ * Studs + localX] = Line;
        scratch.PaintStyle[localZ * Studs + localX] = style;
    }

    /// <summary>The white lines of a straight road along an axis: a dashed centre line, and on an
    /// avenue two more beside it.</summary>
    private static void MarkStraight(Stroke stroke, Scratch scratch, int ox, int oz)
    {
        // Maps along/across stud pairs to x/z, depending on which axis the road runs on.
        void Set(int along, int across)
        {
            byte style = stroke.AlongX ? (byte)0 : (byte)16;   // lying with the road, else end on
            if (stroke.AlongX) Paint(scratch, ox, oz, along, across, style);
            else Paint(scratch, ox, oz, across, along, style);
        }

        CityRoad road = stroke.Road;
        // Stud range along the road, smallest end first, whichever way the road was drawn.
        int firstStud = stroke.AlongX ? Math.Min(road.X0, road.X1) : Math.Min(road.Z0, road.Z1);
        int endStud = stroke.AlongX ? Math.Max(road.X0, road.X1) : Math.Max(road.Z0, road.Z1);
        int startStud = stroke.AlongX ? road.X0 : road.Z0;
        int acrossCentre = stroke.AlongX ? road.Z0 : road.X0;
        // Clipped to the studs this chunk holds along the road.
        int low = Math.Max(firstStud, stroke.AlongX ? ox : oz);
        int high = Math.Min(endStud, (stroke.AlongX ? ox : oz) + Studs - 1);
        bool avenue = road.Kind == CityRoadKind.Avenue;

        for (int s = low; s <= high; s++)
        {
            // Stroke distance of a stud is half the stud count from the road's start stud.
            if (stroke.IsPlain(Math.Abs(s - startStud) * 0.5f)) continue;
            // A dash is four studs in every ten, and only where the whole of it fits.
            int phase = ((s % 10) + 10) % 10;
            // A dash runs from a stud whose number is a multiple of ten through the next three.
            // The double modulo keeps the phase positive for negative studs, so −3 has phase 7 and
            // carries no dash.
            int start = s - phase;
            // The whole four-stud dash must lie within the road, and neither of its ends may be
            // unmarked.
            bool clear = phase < 4 && start >= firstStud && start + 3 <= endStud
                && !stroke.IsPlain(Math.Abs(start - startStud) * 0.5f)
                && !stroke.IsPlain(Math.Abs(start + 3 - startStud) * 0.5f);
            // An avenue's centre line is solid, and its dashes run five studs to each side. Other
            // roads get only the dashed centre line.
            if (clear || avenue) Set(s, acrossCentre);
            if (!avenue || !clear) continue;
            Set(s, acrossCentre - 5);
            Set(s, acrossCentre + 5);
        }
    }

    /// <summary>The stripes of a crossing on a straight road along an axis.</summary>
    private void MarkCrossing(in Crossing crossing, Scratch scratch, int ox, int oz)
    {
        Stroke stroke = _strokes[crossing.Stroke];
        CityRoad road = stroke.Road;
        int startStud = stroke.AlongX ? road.X0 : road.Z0;
        int direction = Math.Sign((stroke.AlongX ? road.X1 : road.Z1) - startStud);
        int acrossCentre = stroke.AlongX ? road.Z0 : road.X0;
        // For a 13-stud street this gives 6, for 21 studs 10.
        int halfWidth = (stroke.RoadStuds - 1) / 2;
        // Crossing distances in metres to studs along the road, signed by the road's drawn
        // direction.
        int start = startStud + direction * (int)MathF.Round(crossing.From * 2);
        int end = startStud + direction * (int)MathF.Round(crossing.To * 2);
        // Two-stud stripes with one-stud gaps, starting one stud off the centre on each side. A
        // 13-stud street gets studs 1–2 and 4–5 per side; 21 studs adds 7–8.
        for (int s = Math.Min(start, end); s < Math.Max(start, end); s++)
            for (int b = 1; b + 1 <= halfWidth; b += 3)
                foreach (int side in stackalloc[] { -1, 1 })
                    for (int n = 0; n < 2; n++)
                    {
                        // Style carries the Line bit, the end-on bit 16, and bit 4 or 8 for which
                        // stud of the pair on which side this is. Bit 2 is also the flag turned
                        // crossing stripes carry.
                        byte style = (byte)(Line | (stroke.AlongX ? 0 : 16) | (side * (n == 0 ? 1 : -1) > 0 ? 4 : 8));
                        if (stroke.AlongX) Paint(scratch, ox, oz, s, acrossCentre + side * (b + n), style);
                        else Paint(scratch, ox, oz, acrossCentre + side * (b + n), s, style);
                    }
    }

    /// <summary>Fills the plaza's cells that no road has taken.</summary>
    private static void LayPlaza(in CityPlaza plaza, Scratch scratch, int ox, int oz)
    {
        // A car park's bays are laid out along its longer side.
        bool length = plaza.X1 - plaza.X0 >= plaza.Z1 - plaza.Z0;
        for (int z = Math.Max(plaza.Z0, oz); z < Math.Min(plaza.Z1, oz + Studs); z++)
            for (int x = Math.Max(plaza.X0, ox); x < Math.Min(plaza.X1, ox + Studs); x++)
            {
                int index = (z - oz) * Studs + x - ox;
                // Cells already taken by a road stay as they are.
                if (scratch.Low[index] != None) continue;
                // Paved plazas get 6x6 slabs with two-stud lines between them, every 8 studs from
                // the plaza's corner.
                scratch.Low[index] = plaza.Kind switch
                {
                    CityPlazaKind.Paving => (x - plaza.X0) % 8 < 6 && (z - plaza.Z0) % 8 < 6 ? Paving : Line,
                    CityPlazaKind.Grass => Lawn,
                    _ => ParkingLine((length ? x - plaza.X0 : z - plaza.Z0), (length ? z - plaza.Z0 : x - plaza.X0)) ? Line : Asphalt
                };
            }
    }

    /// <summary>A car park's bay lines: every sixth row, on the outer bays of each 32-stud band.</summary>
    private static bool ParkingLine(int along, int across)
    {
        // Only the outer 10 studs of each 32-stud band across get lines, leaving the middle 12
        // studs bare.
        int cross = across % Studs;
        // Lines fall on every sixth stud along.
        return (along % 6) == 0 && (cross < 10 || cross >= 22);
    }

    /// <summary>Covers every cell of one kind with the largest tiles that fit, each on a single
    /// plate height.</summary>
    private static void Cover(byte[] cells, byte kind, Tile[] tiles, int colour, int lift, Scratch scratch,
        int ox, int oz, List<BrickPartPlacement> parts)
    {
        // Done is shared between the Cover calls of one layer, so a cell taken by one kind stays
        // taken.
        bool[] done = scratch.Done;
        int[] plates = scratch.Plates;
        for (int z = 0; z < Studs; z++)
            for (int x = 0; x < Studs; x++)
            {
                int cell = z * Studs + x;
                if (cells[cell] != kind || done[cell]) continue;
                // A tile is held at the plate height of the block its first stud is in.
                int plate = plates[(z >> 2) * 8 + (x >> 2)];
                foreach (Tile tile in tiles)
                {
                    bool laid = false;
                    // Each tile is tried as listed, then turned a quarter if it is not square. The
                    // first tile that fits in either turn is laid, and if none fits the cell is
                    // left bare.
                    for (int turn = 0; turn < 2 && !laid; turn++)
                    {
                        int width = turn == 0 ? tile.X : tile.Z;
                        int depth = turn == 0 ? tile.Z : tile.X;
                        if (turn == 1 && width == depth) continue;
                        // A tile may not cross the chunk's far edges.
                        if (x + width > Studs || z + depth > Studs) continue;
                        bool fits = true;
                        for (int dz = 0; dz < depth && fits; dz++)
                            for (int dx = 0; dx < width && fits; dx++)
                            {
                                int at = (z + dz) * Studs + x + dx;
                                // Every cell under the tile must be of this kind, not yet covered,
                                // and in a block at the same plate height.
                                fits = cells[at] == kind && !done[at] && plates[((z + dz) >> 2) * 8 + ((x + dx) >> 2)] == plate;
                            }
                        if (!fits) continue;
                        for (int dz = 0; dz < depth; dz++)
                            for (int dx = 0; dx < width; dx++)
                                done[(z + dz) * Studs + x + dx] = true;
                        // Checked before adding, so the list never grows past 4096 parts.
                        if (parts.Count >= 4096) return;
                        // Grid parts carry the stud position, plate plus lift, and the quarter
                        // turn.
                        parts.Add(new BrickPartPlacement(0L, tile.Id, colour, ox + x, plate + lift, oz + z, turn, 0));
                        laid = true;
                    }
                    if (laid) break;
                }
            }
    }

    /// <summary>A part turned to any angle: whole quarter turns on the stud grid, the rest and the
    /// offset from the grid as fine adjustments.</summary>
    private static BrickPartPlacement TurnedTile(string id, int colour, Vector2 centre, float angle, int plate)
    {
        BrickPartDefinition definition = BrickPartCatalog.GetPart(id);
        // The angle is reduced modulo two quarter turns. A half turn is dropped and turns ends up
        // 0 or 1, with the rest in fine. For example, 3π/4 and −π/4 both give turns 1 and fine
        // 0.5.
        float quarters = angle / (MathF.PI / 2);
        float wrapped = quarters - MathF.Floor(quarters / 2f) * 2f;
        int turns = (int)MathF.Floor(wrapped);
        float fine = wrapped - turns;
        // Rounding at the top of the range can make wrapped reach 2. That is folded into a whole
        // turn.
        if (fine >= 1f)
        {
            fine = 0f;
            turns++;
        }
        // After an odd turn the part's studs swap axes.
        int width = (turns & 1) == 0 ? definition.StudX : definition.StudZ;
        int depth = (turns & 1) == 0 ? definition.StudZ : definition.StudX;
        // Nearest stud origin that centres the part. The rounding leaves at most a quarter metre
        // of offset.
        int studX = (int)MathF.Round(centre.X * 2f - width * 0.5f);
        int studZ = (int)MathF.Round(centre.Y * 2f - depth * 0.5f);
        // Offset still needed to centre the part, in metres, stored in 1/256 m units. A quarter
        // metre is 64 units, well within an sbyte.
        float offsetX = centre.X - (studX + width * 0.5f) * 0.5f;
        float offsetZ = centre.Y - (studZ + depth * 0.5f) * 0.5f;
        return new BrickPartPlacement(0L, id, colour, studX, plate, studZ, turns & 3, 1)
        {
            FineTurns = fine,
            FineX = (sbyte)MathF.Round(offsetX / 0.00390625f),
            FineZ = (sbyte)MathF.Round(offsetZ / 0.00390625f)
        };
    }

    /// <summary>
    /// Tangent of the cone half-angle that SnapSquare allows round the perpendicular.
    /// </summary>
    private static readonly float SquareTolerance = MathF.Tan(0.27925268f);

    /// <summary>
    /// Every flat tile size the grid layer may use. TilesIn filters and sorts these per colour.
    /// </summary>
    private static readonly Tile[] AllTiles =
    [
        new Tile("48288", 16, 8), new Tile("1751", 4, 4), new Tile("69729", 6, 2), new Tile("87079", 4, 2),
        new Tile("26603", 3, 2), new Tile("3068b", 2, 2), new Tile("4162", 8, 1), new Tile("6636", 6, 1),
        new Tile("2431", 4, 1), new Tile("63864", 3, 1), new Tile("3069b", 2, 1), new Tile("3070b", 1, 1)
    ];
    private static readonly Tile[] BlackTiles = TilesIn(Black);
    private static readonly Tile[] WhiteTiles = TilesIn(White);
    private static readonly Tile[] GreyTiles = TilesIn(Grey);
    private static readonly Tile[] CountryTiles = TilesIn(DarkGrey);
    /// <summary>
    /// The lawn list also offers two parts beyond the shared tile list.
    /// </summary>
    private static readonly Tile[] GreenTiles = TilesIn(Green, new Tile("3022", 2, 2), new Tile("3023", 2, 1));

    /// <summary>
    /// One road as built: its polyline, cumulative lengths, widths in studs and metres, and the
    /// flags and unmarked ranges set by Connect.
    /// </summary>
    internal sealed class Stroke
    {
        public CityRoad Road;
        public Vector2[] Points;
        public float[] Along;
        public float Length;
        public float HalfRoad;
        public float HalfAll;
        public float CornerRadius;
        public int RoadStuds, WalkStuds, SideStuds;
        public bool HasGreen;
        public bool Axis;
        public bool AlongX, Closed;
        public bool FlatStart, FlatEnd;
        public System.Collections.Generic.List<(float, float)>? Plain;   // stretches near junctions, without markings

        /// <summary>
        /// Point at a distance along the stroke. Open strokes clamp to their ends; rings wrap
        /// round.
        /// </summary>
        public Vector2 Point(float s)
        {
            if (Closed)
            {
                // The remainder keeps the sign of s, so a negative s is lifted back into
                // 0..Length.
                s %= Length;
                if (s < 0) s += Length;
            }
            else s = Math.Clamp(s, 0, Length);
            int index = 0;
            int last = Along.Length - 1;
            // Binary search for the segment with Along[index] ≤ s ≤ Along[last], valid because
            // Along never decreases.
            while (last - index > 1)
            {
                int middle = (index + last) / 2;
                if (Along[middle] <= s) index = middle; else last = middle;
            }
            float span = Along[last] - Along[index];
            // A zero-length segment returns its first point rather than dividing by zero.
            return Vector2.Lerp(Points[index], Points[last], span > 0 ? (s - Along[index]) / span : 0f);
        }

        public Vector2 Tangent(float s)
        {
            // Chord over 1.5 m centred on s. At a clamped end it shortens to one side, and a
            // degenerate chord falls back to +X.
            Vector2 slope = Point(s + 0.75f) - Point(s - 0.75f);
            return slope.LengthSquared() > 1e-6f ? Vector2.Normalize(slope) : Vector2.UnitX;
        }

        /// <summary>
        /// Ranges are inclusive at both ends.
        /// </summary>
        public bool IsPlain(float s) => Plain is not null && Plain.Any(p => s >= p.Item1 && s <= p.Item2);
    }

    /// <summary>One straight segment of a stroke, starting <c>S</c> metres along it.</summary>
    internal readonly record struct Piece(int Stroke, bool First, bool Last, Vector2 A, Vector2 B, float S);

    /// <summary>A rounded corner between two arms of a junction: the circle it is drawn round, and
    /// the quadrant between the two edges it joins.</summary>
    internal sealed class Corner
    {
        /// <summary>
        /// Q is the circle centre, Edge0 and Edge1 point from it to the two tangent points, and
        /// Sweep is the signed angle between them. Width is the walk width used when laying it.
        /// </summary>
        public Vector2 Q, Edge0, Edge1;
        public float Radius, FarSquared, Start, Sweep, Width;
        public bool Holds(Vector2 point)
        {
            Vector2 offset = point - Q;
            float far = offset.LengthSquared();
            // Only the ring outside the circle and inside the far limit counts, as a strict test
            // at both bounds.
            if (far <= Radius * Radius || far >= FarSquared) return false;
            float side = Math.Sign(Sweep);
            // Multiplying by the sweep's sign makes the sector test work whichever way round the
            // corner turns.
            return Cross(Edge0, offset) * side >= 0 && Cross(offset, Edge1) * side >= 0;
        }
    }

    /// <summary>
    /// Centre is the node, Edge the carriageway radius, Start and Sweep in radians, and Width the
    /// walk width in metres.
    /// </summary>
    internal readonly record struct Arc(Vector2 Centre, float Edge, float Start, float Sweep, float Width);

    /// <summary>A pedestrian crossing on one arm of a junction, in metres along the stroke.</summary>
    internal readonly record struct Crossing(int Stroke, float From, float To, int Sign);

    private sealed class Node
    {
        public Vector2 At;
        /// <summary>
        /// Each pass is a stroke index with a distance along it. One node may hold passes of
        /// several strokes.
        /// </summary>
        public readonly List<(int Stroke, float S)> Passes = new(4);
    }

    /// <summary>
    /// One arm as recorded for a junction. The crossing bounds stay 0 when no crossing fits.
    /// </summary>
    internal readonly record struct JunctionArm(int Stroke, float S, int Sign, float Trim, float CrossingFrom, float CrossingTo);

    /// <summary>Everything that touches one chunk.</summary>
    internal sealed class Area
    {
        /// <summary>
        /// Lists that most chunks lack are left null until something is filed.
        /// </summary>
        public List<Corner>? Corners;
        public List<Arc>? Arcs;
        public List<Crossing>? Crossings;
        public List<CityPlaza>? Plazas;
        /// <summary>
        /// Piece and stroke indices filed by Register, each in increasing order of registration.
        /// </summary>
        public readonly List<int> Pieces = new();
        public readonly List<int> Strokes = new();
    }

    /// <summary>A flat tile and its size in studs.</summary>
    private readonly record struct Tile(string Id, int X, int Z);

    /// <summary>The chunk's working sheets: distances on the 33x33 cell corners, kinds on the 32x32
    /// cells.</summary>
    private sealed class Scratch
    {
        /// <summary>
        /// 1089 is 33x33 corners, 1024 is 32x32 cells, and 64 is the 8x8 plate blocks.
        /// </summary>
        public readonly float[] Road = new float[1089];
        public readonly float[] All = new float[1089];
        public readonly byte[] Surface = new byte[1089];
        public readonly byte[] Low = new byte[1024];
        public readonly byte[] High = new byte[1024];
        public readonly bool[] Done = new bool[1024];
        public readonly bool[] Turned = new bool[1024];
        public readonly bool[] Closed = new bool[1024];
        public readonly bool[] Verge = new bool[1024];
        public readonly bool[] AxisSource = new bool[1089];
        public readonly byte[] PaintStyle = new byte[1024];
        public readonly int[] Plates = new int[64];
    }

    /// <summary>Lays the parts that do not sit on the stud grid: oblique roads, rings, bends and
    /// corners.</summary>
    private sealed class TurnedParts(CityRoadNetwork network, BrickPartsTerrainSource source, Area area, Scratch scratch,
        int chunkX, int chunkZ, List<BrickPartPlacement> parts)
    {
        /// <summary>
        /// Plate height at the 2 m sample point the position falls in, matching the grid layer's
        /// sampling.
        /// </summary>
        private int PlateAt(Vector2 at) => source.RoadPlate((int)MathF.Floor(at.X / 2) * 2, (int)MathF.Floor(at.Y / 2) * 2);

        /// <summary>Adds a part if it starts in this chunk. With the wider walk, a part over a road
        /// surface carries what it is painted over.</summary>
        private void Add(string id, int colour, Vector2 centre, float angle, int plate, int paintBase = 0, bool crossing = false)
        {
            // Stops at the same 4096 part limit the grid layer uses.
            if (parts.Count >= 4096) return;
            BrickPartPlacement part = TurnedTile(id, colour, centre, angle, plate);
            // Bit 1 marks country asphalt under the paint, and bit 2 marks a crossing stripe.
            if (network._widerWalk && paintBase != 0)
                part = part with { RoadPaintStyle = (byte)(128 | (paintBase == DarkGrey ? 1 : 0) | (crossing ? 2 : 0)) };
            // Parts are laid by whichever chunk holds their origin stud, so a part reached from
            // two chunks is added once.
            if (BrickPartWorld.ChunkOfStud(part.StudX) == chunkX && BrickPartWorld.ChunkOfStud(part.StudZ) == chunkZ)
                parts.Add(part);
        }

        /// <summary>Whether the ground at this point is already taken.</summary>
        private bool Blocked(Vector2 at)
        {
            // Stud cell of the point relative to this chunk. Outside the chunk the source's closed
            // map is asked at the 2 m grid point.
            int x = (int)MathF.Floor(at.X * 2) - chunkX * Studs, z = (int)MathF.Floor(at.Y * 2) - chunkZ * Studs;
            if (x < 0 || z < 0 || x >= Studs || z >= Studs)
                return source.RoadClosed((int)MathF.Floor(at.X / 2) * 2, (int)MathF.Floor(at.Y / 2) * 2);
            return scratch.Closed[z * Studs + x];
        }

        /// <summary>Whether a part this long and this wide, lying along <paramref name="way"/>, keeps
        /// off every carriageway by <paramref name="keep"/>, off every other road, off the corners and
        /// off what is already laid.</summary>
        private bool Clear(Vector2 centre, Vector2 way, float halfLength, float halfWidth, int own, float keep)
        {
            // Both ends of the part, pulled in 5 cm, are tested, and at each end both long edges
            // as well.
            Vector2 across = new(-way.Y, way.X);
            foreach (float step in stackalloc[] { -1f, 1f })
            {
                Vector2 at = centre + way * (step * (halfLength - 0.05f));
                network.Reach(at, area, -1, out float road, out float _);
                // The part's centreline ends must stay at least keep outside every carriageway,
                // its own included.
                if (road < keep || Blocked(at)) return false;
                foreach (float side in stackalloc[] { -1f, 1f })
                {
                    Vector2 edge = at + across * (side * (halfWidth - 0.05f));
                    // Edges are tested against the full width of every other road, so sides of
                    // neighbouring roads do not overlap.
                    network.Reach(edge, area, own, out float rest, out float _);
                    // 2 cm of overlap is allowed before an edge counts as inside another road.
                    if (rest < -0.02f || InCorner(edge, area) || Blocked(edge)) return false;
                }
            }
            return true;
        }

        private void Lay(string id, int colour, Vector2 centre, float angle, bool foot, int own = -1)
        {
            // Both parts take their height from the centre's plate sample.
            int plate = PlateAt(centre);
            // With the wider walk, a grey part does not go over the road's photo pavement plot.
            Vector2 lo = default, hi = default;
            // With the wider walk, a grey part of a known road is dropped if it would overlap that
            // road's photo pavement plot.
            bool stretched = network._widerWalk && colour == Grey && own >= 0
                && source.TryPhotoPavementPlot(in network._strokes[own].Road, out lo, out hi);
            if (stretched)
            {
                BrickPartPlacement tile = TurnedTile(id, colour, centre, angle, plate);
                var (tileLow, tileHigh) = tile.Bounds;
                if (BrickPartCollision.Overlaps(tile, new Vector3(lo.X, tileLow.Y - 1, lo.Y), new Vector3(hi.X, tileHigh.Y + 1, hi.Y), false)) return;
            }
            // The foot part sits at road plate height under the raised one. Only the outermost row
            // asks for it.
            if (foot) Add(id, colour, centre, angle, plate);
            Add(id, colour, centre, angle, plate + 1);
        }

        /// <summary>
        /// The whole part is 2 m long, half length 1. If it does not fit, 1 m halves are tried half
        /// a metre either side.
        /// </summary>
        private void Band(string whole, string? half, int colour, Vector2 centre, Vector2 way, float angle,
            float halfWidth, float keep, bool foot, int own)
        {
            // The whole part first, then the two halves of it, each where it fits.
            if (Clear(centre, way, 1f, halfWidth, own, keep)) { Lay(whole, colour, centre, angle, foot, own); return; }
            if (half is null) return;
            foreach (float step in stackalloc[] { -0.5f, 0.5f })
            {
                Vector2 at = centre + way * step;
                if (Clear(at, way, 0.5f, halfWidth, own, keep)) Lay(half, colour, at, angle, foot, own);
            }
        }

        /// <summary>Everything of one oblique stroke on this chunk: its sides and its markings, or for
        /// a ring, the kerb and walk round both edges.</summary>
        public void Stroke(int index)
        {
            Stroke stroke = network._strokes[index];
            // Range of stroke distances covered by this stroke's pieces in this chunk. If no piece
            // is filed, low exceeds high.
            float low = float.MaxValue, high = float.MinValue;
            foreach (int i in area.Pieces)
            {
                Piece piece = network._pieces[i];
                if (piece.Stroke != index) continue;
                low = MathF.Min(low, piece.S);
                high = MathF.Max(high, piece.S + Vector2.Distance(piece.A, piece.B));
            }
            if (low > high) return;

            if (stroke.Closed)
            {
                // Same centre as Flatten uses for a ring, from the start stud.
                Vector2 middle = new((stroke.Road.X0 + 0.5f) * 0.5f, (stroke.Road.Z0 + 0.5f) * 0.5f);
                float radius = stroke.Road.X1 * 0.5f;
                float side = stroke.SideStuds * 0.5f;
                // The outer kerb runs outward round the whole circle, the island's kerb inward.
                Arc(middle, radius + stroke.HalfRoad, 1, 0, MathF.PI * 2, side);
                Arc(middle, radius - stroke.HalfRoad, -1, 0, MathF.PI * 2, side);
                return;
            }
            // Sides first and markings after, so the markings' Add does no clearance check against
            // the sides.
            Sides(stroke, index, low, high);
            Markings(stroke, low, high);
        }

        /// <summary>Kerb, verge and walk on both sides, at even steps along the stroke, and once more
        /// a metre before its end.</summary>
        private void Sides(Stroke stroke, int index, float low, float high)
        {
            // Sides are sampled every 1.2 m on a bend and every 1.96 m otherwise, at half steps,
            // with one step of margin past the chunk's range.
            float step = stroke.Road.Shape == CityRoadShape.Curve ? 1.2f : 1.96f;
            int first = (int)MathF.Floor(low / step) - 1, last = (int)MathF.Ceiling(high / step) + 1;
            for (int i = first; i <= last; i++)
            {
                float s = (i + 0.5f) * step;
                if (s < 0 || s > stroke.Length) continue;
                Side(stroke, index, s);
            }
            // One more sample a metre before the end, when this chunk lies within 3 m of it, so
            // the last stretch is not left bare.
            if (!stroke.Closed && stroke.Length > 2 && high >= stroke.Length - 3) Side(stroke, index, stroke.Length - 1);
        }

        private void Side(Stroke stroke, int index, float s)
        {
            Vector2 point = stroke.Point(s), slope = stroke.Tangent(s);
            Vector2 normal = new(-slope.Y, slope.X);
            float angle = MathF.Atan2(slope.Y, slope.X);
            // One row fewer than the walk has studs. Rows are 1 m wide and half a metre apart: a
            // three-stud walk gets rows centred 0.5 m and 1 m past the kerb, spanning 1.5 m.
            int walks = stroke.WalkStuds - 1;
            foreach (int sign in stackalloc[] { -1, 1 })
            {
                // Bands are measured outward from the carriageway edge: a half-metre kerb, an
                // optional 1 m verge, then the walk.
                float outer = stroke.HalfRoad;
                // The kerb must clear the carriageway by 0.1 m. Walk and verge parts need 0.2 m.
                Band(KerbLong, KerbShort, White, point + normal * (sign * (outer + 0.25f)), slope, angle, 0.25f, 0.1f, false, index);
                outer += 0.5f;
                if (stroke.HasGreen)
                {
                    // The verge has no half-length fallback, so where the whole part does not fit
                    // it is left out.
                    Band(WalkLong, null, Green, point + normal * (sign * (outer + 0.5f)), slope, angle, 0.5f, 0.2f, false, index);
                    outer += 1;
                }
                for (int i = 0; i < walks; i++)
                {
                    // Only the outermost walk row gets a foot part under it.
                    Band(WalkLong, WalkShort, Grey,
                        point + normal * (sign * (outer + 0.5f + i * 0.5f)), slope, angle, 0.5f, 0.2f,
                        i == walks - 1, index);
                }
            }
        }

        /// <summary>White dashes every five metres down the middle; on an avenue two more lines beside
        /// it and a dash either side along.</summary>
        private void Markings(Stroke stroke, float low, float high)
        {
            bool avenue = stroke.Road.Kind == CityRoadKind.Avenue;
            // Passed so that, with the wider walk, the dash records what surface it is painted
            // over.
            int paintBase = stroke.Road.Kind == CityRoadKind.Country ? DarkGrey : Black;
            int first = (int)MathF.Floor(low / 5f) - 1, last = (int)MathF.Ceiling(high / 5f) + 1;
            for (int i = first; i <= last; i++)
            {
                // Dashes sit every 5 m at 2.5, 7.5 and so on, skipping the first and last metre
                // and the unmarked stretches.
                float s = (i + 0.5f) * 5f;
                if (s < 1 || s > stroke.Length - 1) continue;
                if (stroke.IsPlain(s)) continue;
                Vector2 point = stroke.Point(s), slope = stroke.Tangent(s);
                Vector2 normal = new(-slope.Y, slope.X);
                float angle = MathF.Atan2(slope.Y, slope.X);
                int plate = PlateAt(point);
                Add(Dash, White, point, angle, plate, paintBase);
                if (avenue)
                {
                    Add(Dash, White, point + normal * 2.75f, angle, plate, paintBase);
                    Add(Dash, White, point - normal * 2.75f, angle, plate, paintBase);
                    foreach (float along in stackalloc[] { -1.5f, 1.5f })
                    {
                        Vector2 beside = stroke.Point(s + along);
                        Add(Dash, White, beside, MathF.Atan2(stroke.Tangent(s + along).Y, stroke.Tangent(s + along).X), plate, paintBase);
                    }
                }
            }
        }

        /// <summary>The stripes of a crossing on an oblique road.</summary>
        public void Crossing(in Crossing crossing)
        {
            Stroke stroke = network._strokes[crossing.Stroke];
            float middle = (crossing.From + crossing.To) * 0.5f;
            Vector2 point = stroke.Point(middle), slope = stroke.Tangent(middle);
            Vector2 normal = new(-slope.Y, slope.X);
            float angle = MathF.Atan2(slope.Y, slope.X);
            int plate = PlateAt(point);
            // Same stripe layout as the grid crossing: stud offsets 1, 4 and 7, while the pair
            // still fits within half the carriageway.
            int halfWidth = (stroke.RoadStuds - 1) / 2;
            for (int b = 1; b + 1 <= halfWidth; b += 3)
                foreach (int side in stackalloc[] { -1, 1 })
                {
                    // Centre of the two-stud stripe across the road, in metres.
                    Vector2 at = point + normal * (side * (b + 0.5f) * 0.5f);
                    int paintBase = stroke.Road.Kind == CityRoadKind.Country ? DarkGrey : Black;
                    // Each stripe is two parts, 1 m either side of the crossing's middle along the
                    // road.
                    Add(Stripe, White, at - slope, angle, plate, paintBase, true);
                    Add(Stripe, White, at + slope, angle, plate, paintBase, true);
                }
        }

        /// <summary>A kerb and a walk round a circle: outward round a bend or a ring's outside,
        /// inward round a corner or a ring's island.</summary>
        public void Arc(Vector2 centre, float edge, int way, float start, float sweep, float width)
        {
            // way is 1 for outward and −1 for inward. The kerb runs a quarter metre off the edge
            // on that side.
            float kerb = edge + way * 0.25f;
            // Kerb steps of at most about 0.7 m of arc, never fewer than 2.
            int steps = Math.Max(2, (int)MathF.Ceiling(MathF.Abs(sweep) * (kerb + 0.25f) / 0.7f));
            for (int i = 0; i < steps; i++)
            {
                float angle = start + sweep * (i + 0.5f) / steps;
                Vector2 at = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * kerb;
                network.Reach(at, area, -1, out float road, out float _);
                // A kerb piece is skipped where it would lie within 0.1 m of a carriageway, in a
                // corner fillet, or on a taken cell.
                if (road >= 0.1f && !InCorner(at, area) && !Blocked(at))
                    Lay(KerbShort, White, at, angle + MathF.PI / 2, false);
            }

            // Walk centre radius: half a metre for the kerb, then half the walk width.
            float walk = edge + way * (0.5f + width * 0.5f);
            // Radii of 8 m or more are flat enough for the long walk part. Smaller radii use short
            // parts at 0.65 m steps.
            bool wide = walk >= 8f;
            steps = Math.Max(2, (int)MathF.Ceiling(MathF.Abs(sweep) * (walk + width * 0.5f) / (wide ? 1.7f : 0.65f)));
            // A walk wider than a metre gets two rows, each offset by (width − 1)/2 from the
            // centre radius. A 1.5 m walk has rows at ±0.25 m.
            int rows = width > 1f ? 2 : 1;
            for (int i = 0; i < steps; i++)
            {
                float angle = start + sweep * (i + 0.5f) / steps;
                Vector2 radial = new(MathF.Cos(angle), MathF.Sin(angle));
                for (int row = 0; row < rows; row++)
                {
                    int offset = rows == 1 ? 0 : row * 2 - 1;
                    Vector2 place = centre + radial * (walk + offset * (width - 1f) * 0.5f);
                    // The foot goes under the row on the far side from the road: outer for outward
                    // arcs, inner for inward ones.
                    bool foot = rows == 1 || offset == way;
                    Vector2 along = new(-radial.Y, radial.X);
                    // A long part that does not fit is split into two short ones half a metre
                    // either side.
                    if (wide && Fits(place, along, 1f))
                        Lay(WalkLong, Grey, place, angle + MathF.PI / 2, foot);
                    else if (wide)
                    {
                        foreach (float half in stackalloc[] { -0.5f, 0.5f })
                            ShortOnArc(place + along * half, along, angle, foot);
                    }
                    else ShortOnArc(place, along, angle, foot);
                }
            }
        }

        private void ShortOnArc(Vector2 place, Vector2 along, float angle, bool foot)
        {
            network.Reach(place, area, -1, out float onRoad, out float _);
            // Short arc parts need 0.2 m clear of any carriageway, as well as room for their own
            // footprint.
            if (onRoad < 0.2f || InCorner(place, area) || Blocked(place) || !Fits(place, along, 0.5f)) return;
            Lay(WalkShort, Grey, place, angle + MathF.PI / 2, foot);
        }

        /// <summary>Whether a walk part this long, lying along <paramref name="along"/>, is off every
        /// carriageway, the corners and what is already laid.</summary>
        private bool Fits(Vector2 place, Vector2 along, float halfLength)
        {
            Vector2 across = new(-along.Y, along.X);
            foreach (float end in stackalloc[] { -1f, 1f })
                foreach (float side in stackalloc[] { -0.45f, 0.45f })
                {
                    // Corners of a 0.9 m wide footprint, ends pulled in 5 cm.
                    Vector2 at = place + along * (end * (halfLength - 0.05f)) + across * side;
                    network.Reach(at, area, -1, out float road, out float _);
                    if (road < -0.02f || InCorner(at, area) || Blocked(at)) return false;
                }
            return true;
        }
    }

    /// <summary>
    /// One direction out of a node along a stroke: its unit direction and angle, how much stroke
    /// lies ahead, and how far the corners trim it.
    /// </summary>
    private struct Arm
    {
        public int Stroke;
        public int Sign;
        public float S;
        public float Angle;
        public float Room;
        public float Trim;
        public Vector2 Way;
    }
}
