/*
 * Turns a flat float array describing roads and junctions into one triangle list for a road
 * backdrop. Build parses road polylines and junction nodes, then emits bands along each road in
 * short chunks, dashed centre and lane lines, crossing stripes over each arm's From–To span, and
 * fills or curved kerbs in the gaps between neighbouring arms at each node. Geometry goes into
 * three lists, and their concatenation order plus small height lifts stack base, roadway fill and
 * paint. The caller's swatch function turns each shade constant into a texture coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Render;

internal static class NativeCityRoadBackdrop
{
    /// <summary>
    /// Along holds the cumulative horizontal (XZ) distance to each point, so Along[0] is 0 and the
    /// last entry is the road's length; heights add nothing to distance.
    /// </summary>
    private sealed record Road(
        int Kind,
        float HalfRoad,
        float HalfAll,
        float Walk,
        Vector3[] Points,
        float[] Along)
    {
        internal float Length => Along[^1];

        /// <summary>
        /// Binary search over Along finds the segment holding s, then interpolates linearly.
        /// Example: Along [0, 3, 7] and s = 5 end with low 1, high 2, u = 0.5. For a zero-length
        /// segment u falls back to 0 and the tangent stays the zero vector.
        /// </summary>
        internal (Vector3 Position, Vector2 Tangent) At(float s)
        {
            s = Math.Clamp(s, 0f, Length);
            int low = 0, high = Points.Length - 1;
            while (high - low > 1)
            {
                int mid = (high + low) / 2;
                if (Along[mid] <= s) low = mid; else high = mid;
            }
            float sub = Along[high] - Along[low];
            float u = sub > 0f ? (s - Along[low]) / sub : 0f;
            Vector3 pt = Points[high] - Points[low];
            Vector2 tan = new(pt.X, pt.Z);
            if (tan.LengthSquared() > 1e-12f) tan = Vector2.Normalize(tan);
            return (Vector3.Lerp(Points[low], Points[high], u), tan);
        }
    }
    /// <summary>
    /// Sign turns the road tangent into the arm's direction at the node; Trim bounds dash
    /// suppression and corner fillets around S; From–To is the crossing-stripe span.
    /// </summary>
    private sealed record Arm(int Road, float S, float Sign, float Trim, float From, float To);
    private sealed record Node(Vector2 Point, Arm[] Arms);
    private sealed record Side(Arm Arm, Road Road, Vector2 Way, float Y);

    /// <summary>
    /// values[0] must be 1, [1] is the road count, [2] the node count, and reading starts at index
    /// 5. Each road is kind (0–2), one ignored value, HalfRoad, HalfAll, Walk, point count, then x,
    /// y, z per point. Each node is x, z, an arm count up to 256, then six values per arm.
    /// </summary>
    internal static (float[] Vertices, uint[] Indices) Build(
        float[] values,
        Func<uint, Vector2> swatch,
        float lineWidth = 0.15f,
        float crossingWidth = 0.5f)
    {
        // Accepts only finite whole numbers in 0..max; 3.0 passes, 3.5 or -1 throw.
        static int Count(float value, int max)
        {
            if (!float.IsFinite(value) || value < 0 || value > max || value != (int)value)
                throw new ArgumentException("Invalid street count.");
            return (int)value;
        }

        if (!float.IsFinite(lineWidth) || lineWidth is < 0.04f or > 0.25f
            || !float.IsFinite(crossingWidth) || crossingWidth is < 0.2f or > 0.6f)
            throw new ArgumentException("Invalid road paint widths.");
        // A missing or short array, or a first value other than 1, yields empty geometry; bad
        // content after that throws.
        if (values is null || values.Length < 5
            || values[0] != 1f)
            return ([], []);
        // Next throws at the end of the array or on NaN or infinity, so a truncated stream fails
        // instead of reading past the array.
        int at = 5; float Next()
        {
            if (at >= values.Length || !float.IsFinite(values[at]))
                throw new ArgumentException("Incomplete street map.");
            return values[at++];
        }
        // total caps the combined point count of all roads at 48000.
        int total = 0;
        Road[] roads = new Road[Count(values[1], 48000)];
        Node[] nodes = new Node[Count(values[2], 48000)];
        for (int i = 0; i < roads.Length; i++)
        {
            int kind = Count(Next(), 2);
            Next();
            float half = Next(), wide = Next(), walk = Next();
            int count = Count(Next(), 48000);
            // Each road needs at least two points and 0 < HalfRoad ≤ HalfAll ≤ 128 with Walk ≥ 0.
            if (count < 2 || (total += count) > 48000 || half <= 0f
                || wide < half || wide > 128f || walk < 0f)
                throw new ArgumentException("Invalid street geometry.");
            Vector3[] points = new Vector3[count];
            float[] along = new float[count];
            for (int p = 0; p < count; p++)
            {
                points[p] = new(Next(), Next(), Next());
                if (p > 0)
                    along[p] = along[p - 1]
                        + new Vector2(points[p].X - points[p - 1].X,
                            points[p].Z - points[p - 1].Z).Length();
            }
            roads[i] = new(kind, half, wide, walk, points, along);
        }

        for (int i = 0; i < nodes.Length; i++)
        {
            Vector2 point = new(Next(), Next());
            Arm[] arms = new Arm[Count(Next(), 256)];
            for (int j = 0; j < arms.Length; j++)
            {
                // With zero roads the upper bound is -1, so any arm throws.
                int road = Count(Next(), roads.Length - 1);
                arms[j] = new(road, Next(), Next(), Next(), Next(), Next());
            }
            nodes[i] = new(point, arms);
        }

        // lower holds base, kerb stripes and accent bands, markings the roadway fill, dashes the
        // paint lines and stripes; their lifts rise 0.04/0.05, 0.06, 0.08 in that order.
        List<Vertex> lower = new(), markings = new(), dashes = new();
        float length = roads.Sum(r => r.Length);
        // Both grow with the summed length of all roads: a total of 60000 gives chunks of 10 and a
        // gap of 15; below 24000 and 20000 the minimums 4 and 5 apply.
        float dashChunk = MathF.Max(4f, length / 6000f);
        float gap = MathF.Max(5f, length / 4000f);
        Vector2 outer = swatch(0x969696u), dark = swatch(0x262B30u), country = swatch(0x646464u);
        Vector2 paint = swatch(0xF4F4F4u);
        Vector2 accent = swatch(0x00852Bu);

        for (int r = 0; r < roads.Length; r++)
        {
            Road road = roads[r];
            if (road.Length <= 0f) continue;
            // Band joins only two end positions, so roads are cut into chunks no longer than
            // dashChunk to follow bends; length 25 with dashChunk 4 gives 7 chunks.
            int chunks = Math.Max(1, (int)MathF.Ceiling(road.Length / dashChunk));
            // Verge left after the roadway, the walk and the 0.5 kerb stripe; HalfRoad 3, HalfAll
            // 6, Walk 1.5 give 1, drawn from 3.5 to 4.5 on each side.
            float wall = MathF.Max(0f, road.HalfAll - road.HalfRoad - road.Walk - 0.5f);
            for (int i = 0; i < chunks; i++)
            {
                float from = i * road.Length / chunks, to = (i + 1) * road.Length / chunks;
                Band(lower, road, from, to, -road.HalfAll, road.HalfAll, 0.04f, outer);
                for (int side = -1; side <= 1; side += 2)
                {
                    Band(lower, road, from, to, side * road.HalfRoad,
                        side * (road.HalfRoad + 0.5f), 0.05f, paint);
                    if (wall > 0f)
                        Band(lower, road, from, to, side * (road.HalfRoad + 0.5f),
                            side * (road.HalfRoad + 0.5f + wall), 0.05f, accent);
                }
                Band(markings, road, from, to, -road.HalfRoad, road.HalfRoad, 0.06f,
                    road.Kind == 2 ? country : dark);
            }

            // Arms of every node on this road; dashes near each of their S positions are dropped.
            Arm[] arms = nodes.SelectMany(n => n.Arms).Where(a => a.Road == r).ToArray();
            for (float start = 0f; start < road.Length; start += gap)
            {
                // A dash covers the first 40% of each period; gap 5 at start 10 gives 10–12 with
                // middle 11.
                float end = MathF.Min(start + gap * 0.4f, road.Length), middle = (start
                    + end) * 0.5f;
                if (arms.Any(a => MathF.Abs(middle - a.S) < a.Trim + 2f)) continue;
                if (road.Kind == 1)
                {
                    Band(dashes, road, start, MathF.Min(start + gap, road.Length), -lineWidth * 0.5f,
                        lineWidth * 0.5f, 0.08f, paint);
                    foreach (float offset in new[] { -2.5f, 2.5f })
                        Band(dashes, road, start, end, offset - lineWidth * 0.5f,
                            offset + lineWidth * 0.5f, 0.08f, paint);
                }
                else Band(dashes, road, start, end, -lineWidth * 0.5f, lineWidth * 0.5f,
                    0.08f, paint);
            }
        }

        foreach (Node node in nodes)
            foreach (Arm arm in node.Arms)
            {
                Road road = roads[arm.Road];
                if (MathF.Abs(arm.To - arm.From) <= 0.1f) continue;
                // Stripes run along the road between From and To and stack across it: for n = 1,
                // 4, 7… while n + 1 ≤ lanes, one stripe each side centred at ±(n + 0.5)/2.
                // HalfRoad 3 gives lanes 6 and centres ±0.75 and ±2.25.
                int lanes = (int)MathF.Floor(road.HalfRoad * 2f);
                float a = MathF.Min(arm.From, arm.To), b = MathF.Max(arm.From, arm.To);
                for (int n = 1; n + 1 <= lanes; n += 3)
                foreach (int side in new[] { -1, 1 })
                {
                    float offset = side * (n + 0.5f) * 0.5f;
                    Band(dashes, road, a, b, offset - crossingWidth * 0.5f,
                        offset + crossingWidth * 0.5f, 0.08f, paint);
                }
            }

        foreach (Node node in nodes)
        {
            // Arms are paired in stored order below, the last wrapping to the first.
            Side[] sides = node.Arms.Select(a => { var p = roads[a.Road].At(a.S); return new Side(a, roads[a.Road], p.Tangent * a.Sign, p.Position.Y); }).ToArray();
            for (int i = 0; i < sides.Length; i++)
            {
                Side a = sides[i], b = sides[(i + 1) % sides.Length];
                // angle is the counter-clockwise turn from a's direction to b's, pushed into (0,
                // 2π]; a one-arm node pairs the arm with itself and gets 2π.
                float aa = MathF.Atan2(a.Way.Y, a.Way.X), angle = MathF.Atan2(b.Way.Y, b.Way.X) - aa;
                while (angle <= 0) angle += MathF.Tau;
                float y = (a.Y + b.Y) * 0.5f;
                // upper is the narrower verge of the two roads; narrow, the road with smaller
                // HalfRoad, sets fill radius and shade.
                float upper = MathF.Min(a.Road.HalfAll - a.Road.HalfRoad, b.Road.HalfAll - b.Road.HalfRoad);
                Road narrow = a.Road.HalfRoad <= b.Road.HalfRoad ? a.Road : b.Road;
                // Gaps beyond a half turn plus 0.11 rad get a sector around the node point,
                // starting a quarter turn past a's direction and sweeping angle − π; a lone arm
                // thus gets a half-disc cap.
                if (angle > MathF.PI + 0.11f)
                {
                    float start = aa + MathF.PI / 2f, sweep = angle - MathF.PI;
                    Arc(lower, node.Point, y, narrow.HalfRoad, narrow.HalfRoad + upper, start, sweep,
                        0.04f, outer);
                    Arc(lower, node.Point, y, narrow.HalfRoad, narrow.HalfRoad + 0.5f,
                        start, sweep, 0.05f, paint);
                    Arc(markings, node.Point, y, 0f, narrow.HalfRoad, start, sweep, 0.06f,
                        narrow.Kind == 2 ? country : dark);
                    continue;
                }
                if (angle >= MathF.PI - 0.11f) continue;

                // Both offsets point into the gap: left turns a's direction counter-clockwise,
                // right turns b's clockwise.
                Vector2 left = new(-a.Way.Y, a.Way.X), right = new(b.Way.Y, -b.Way.X);
                // Fillet radius is 4 if either road is kind 0, otherwise 5.
                float radius = MathF.Min(a.Road.Kind == 0 ? 4 : 5,
                    b.Road.Kind == 0 ? 4 : 5);
                // Meet gives distances along a's and b's directions where offset lines cross:
                // first is where the road edges meet, second the fillet centre, a further radius
                // out from both edges.
                Vector2? first = Meet(left * a.Road.HalfRoad, a.Way, right * b.Road.HalfRoad, b.Way);
                Vector2? second = Meet(left * (a.Road.HalfRoad + radius), a.Way,
                    right * (b.Road.HalfRoad + radius), b.Way);
                // Skips fillets whose centre is not ahead on both arms, lies beyond 26 along
                // either, or passes either Trim by more than 0.15.
                if (first is null || second is null || second.Value.X <= 0f || second.Value.Y <= 0f
                    || second.Value.X > 26f || second.Value.Y > 26f
                    || second.Value.X > a.Arm.Trim + 0.15f
                    || second.Value.Y > b.Arm.Trim + 0.15f) continue;
                Vector2 q = node.Point + left * a.Road.HalfRoad + a.Way * first.Value.X;
                Vector2 center = node.Point + left * (a.Road.HalfRoad + radius)
                    + a.Way * second.Value.X;
                // These point from the centre back to the tangent points on each edge; sweep2 is
                // the signed angle between them.
                Vector2 start2 = left * -radius, end2 = right * -radius;
                float st = MathF.Atan2(start2.Y, start2.X);
                float sweep2 = MathF.Atan2(Cross(start2, end2), Vector2.Dot(start2, end2));
                // Rings from radius − upper or radius − 0.5 out to radius lie on the centre's side
                // of the curve, away from the roadway.
                Arc(lower, center, y, radius - upper, radius, st, sweep2,
                    0.04f, outer);
                Arc(lower, center, y, radius - 0.5f, radius, st, sweep2,
                    0.05f, paint);
                // Fans from edge corner q to the curve, filling roadway between the sharp corner
                // and the kerb arc, with Arc's step rule.
                int steps = Math.Max(2, (int)MathF.Ceiling(MathF.Abs(sweep2) * radius / 1.3f));
                for (int i2 = 0; i2 < steps; i2++)
                {
                    Triangle(markings, new(q.X, y + 0.06f, q.Y),
                        At(st + sweep2 * i2 / steps), At(st + sweep2 * (i2 + 1) / steps),
                        narrow.Kind == 2 ? country : dark);
                }
                continue;

                Vector3 At(float turn) => new(center.X + MathF.Cos(turn) * radius,
                    y + 0.06f, center.Y + MathF.Sin(turn) * radius);
            }
        }
        Vertex[] output = lower.Concat(markings).Concat(dashes).ToArray();
        // Each vertex takes 11 floats: position, texture coordinate, 1 at offset 5, then five
        // zeros; indices count up because no vertex is shared.
        float[] vertices = new float[output.Length * 11];
        uint[] indices = new uint[output.Length];
        for (int i = 0; i < output.Length; i++)
        {
            Vertex v = output[i];
            int o = i * 11;
            vertices[o] = v.Pos.X; vertices[o + 1] = v.Pos.Y; vertices[o + 2] = v.Pos.Z;
            vertices[o + 3] = v.UV.X; vertices[o + 4] = v.UV.Y;
            vertices[o + 5] = 1f; indices[i] = (uint)i;
        }
        return (vertices, indices);

        static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
        static void Triangle(List<Vertex> into, Vector3 a, Vector3 b, Vector3 c, Vector2 uv)
        {
            // The limit applies to each list separately: 750000 vertices, or 250000 triangles.
            if (into.Count >= 750000) throw new InvalidOperationException(
                "Road backdrop exceeds its fixed triangle budget.");
            // Non-negative XZ cross products, degenerate ones included, are swapped so every
            // triangle winds the same way seen from above.
            if (Cross(new(b.X - a.X, b.Z - a.Z), new(c.X - a.X, c.Z - a.Z)) >= 0f)
                (b, c) = (c, b);
            into.Add(new(a, uv, 1f)); into.Add(new(b, uv, 1f)); into.Add(new(c, uv, 1f));
        }
        static void Quad(List<Vertex> into, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uv)
        {
            Triangle(into, a, b, c, uv); Triangle(into, a, c, d, uv);
        }
        // left and right are signed offsets along (Tangent.Y, −Tangent.X), taken separately at
        // each end with that end's segment tangent.
        static void Band(List<Vertex> into, Road road, float from, float to, float left, float right,
            float lift, Vector2 uv)
        {
            (Vector3 Position, Vector2 Tangent) head = road.At(from), tail = road.At(to);
            Vector3 Point((Vector3 Position, Vector2 Tangent) p, float across) =>
                p.Position + new Vector3(p.Tangent.Y * across, lift, -p.Tangent.X * across);
            Quad(into, Point(head, left), Point(head, right), Point(tail, right), Point(tail, left), uv);
        }

        static void Arc(List<Vertex> into, Vector2 centre, float y, float inner, float outer,
            float start, float sweep, float lift, Vector2 uv)
        {
            // A negative inner radius is clamped to 0, turning the ring into a fan from the
            // centre.
            if (outer <= 0f) return;
            inner = MathF.Max(0f, inner);
            // Keeps each outer segment near 1.3 units, at least two: a quarter turn at radius 5
            // gives 7.
            int steps = Math.Max(2, (int)MathF.Ceiling(MathF.Abs(sweep) * outer / 1.3f));
            for (int i = 0; i < steps; i++)
            {
                float a = start + sweep * i / steps, b = start + sweep * (i + 1) / steps;
                Vector3 At(float angle, float r) => new(centre.X + MathF.Cos(angle) * r,
                    y + lift, centre.Y + MathF.Sin(angle) * r);
                if (inner == 0f) Triangle(into, At(a, 0f), At(a, outer), At(b, outer), uv);
                else Quad(into, At(a, inner), At(a, outer), At(b, outer), At(b, inner), uv);
            }
        }
        // Solves p + t·u = q + s·v and returns (t, s); near-parallel directions (|cross| < 0.0001)
        // give null.
        static Vector2? Meet(Vector2 p, Vector2 u, Vector2 q, Vector2 v)
        {
            float det = Cross(u, v);
            return MathF.Abs(det) < 0.0001f ? null :
                new Vector2(Cross(q - p, v) / det, Cross(q - p, u) / det);
        }
    }
}
