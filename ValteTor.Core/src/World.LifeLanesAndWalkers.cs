/*
 * Builds walkable lanes for the town's background characters from lane strokes, and moves walkers
 * and dogs along those lanes each frame. BuildLifeLanes samples each stroke every half metre,
 * shifts samples sideways until they clear town boxes, posts and benches, smooths them, measures
 * side room and splits the result into runs. It works in plan-local coordinates and adds the plan
 * origin only at the end. LanePoint turns a distance along a lane into a position, heading and
 * room, which UpdateWalker and PlaceWalker use. UpdateRealTownLife is the per-frame entry: it
 * clamps the step, updates each group in a fixed order, then publishes.
 */
namespace ValteTor.Core;

using System.Numerics;
using MathF = System.MathF;

public sealed partial class World : IBlockSink
{
    private List<LifeLane> BuildLifeLanes()
    {
        var lanes = new List<LifeLane>();
        EnsureRealTownColliders();
        // Posts are kept as plan-local circles (centre, radius) and are tested against local
        // points without the origin shift.
        var posts = new List<(Vector2 p, float r)>(LifePosts());
        foreach (var line in LifeLaneLinesAll)
                    {
            var dense = new List<Vector2>();
            // A loop also walks the closing edge from the last stroke point back to the first; an
            // open line has one edge fewer.
            int edges = line.Loop ? line.Stroke.Length : line.Stroke.Length - 1;
            for (int k = 0; k < edges; k++)
            {
                var a = line.Stroke[k];
                var b = line.Stroke[(k + 1) % line.Stroke.Length];
                float d2 = Vector2.Distance(a, b);
                // Each edge is cut into pieces of about half a metre, at least one; a 1.2 edge
                // gives round(2.4) = 2 pieces. LanePoint relies on this 0.5 spacing when it maps
                // distance to sample index.
                int steps = Math.Max(1, (int)MathF.Round(d2 / 0.5f));
                for (int i = 0; i < steps; i++) dense.Add(Vector2.Lerp(a, b, i / (float)steps));
            }
            // Edges add only their start points, so an open line needs its last stroke point
            // appended; a loop must not repeat its first.
            if (!line.Loop) dense.Add(line.Stroke[^1]);
            int count = dense.Count;
            var w = new Vector2[count];
            var y = new float[count];
            var room = new float[count];
            var usableCell = new bool[count];
            var cells = new List<int>[count];
            float trafficY = float.IsNaN(line.Deck) ? 41f : line.Deck;
            // Nearby blocking boxes are gathered once per sample and reused by every later
            // clearance and ground test for that sample. A line with no deck uses 41 as the
            // traffic height.
            for (int i = 0; i < count; i++) cells[i] = LifeBoxesNear(dense[i], line.Reach + TrafficGap, trafficY);
            // Carries the sideways offset chosen at the previous usable sample, so the lane
            // prefers to keep its offset from one sample to the next.
            float curveAllowance = 0f;
            const float side = 0.5f;
            // Sideways shifts are tried in 0.1 steps out to the line's reach on either
            // side of the sample.
            int arcAhead = (int)MathF.Round(line.Reach / 0.1f);
            for (int i = 0; i < count; i++)
            {
                var center = dense[i];
                var authority = new LifeLaneLine { line = line }; var body = new LaneSamples { count = count };
                var forward = SideNormal(dense, i, ref authority, ref body);
                float standingY = float.NaN;
                float best = float.MaxValue;
                for (int k = -arcAhead; k <= arcAhead; k++)
                {
                    float arc = k * 0.1f;
                    // The cost favours staying near the previous offset and, more weakly, near the
                    // centre. With a previous offset of 0.4, an offset of 0.4 costs 0.12, 0.3
                    // costs 0.19 and 0 costs 0.4. On a tie the earlier, more negative offset wins.
                    float cost = MathF.Abs(arc - curveAllowance) + 0.3f * MathF.Abs(arc);
                    if (cost >= best) continue;
                    var at = center + forward * arc;
                    if (!LifeClearIn(cells[i], at, LifeGround(cells[i], at, line.Deck), posts, LaneRadius)) continue;
                    standingY = arc;
                    best = cost;
                }

                // No clear offset: the sample stays on the stroke and is marked unusable. The
                // carried offset is not reset, so the next sample still leans toward the last good
                // one.
                if (float.IsNaN(standingY))
                {
                    w[i] = center;
                    y[i] = LifeGround(cells[i], center, line.Deck);
                    continue;
                }

                w[i] = center + forward * standingY;
                y[i] = LifeGround(cells[i], w[i], line.Deck);
                usableCell[i] = true;
                curveAllowance = standingY;
            }
            // Smoothing reads only the unsmoothed positions in w, so results do not feed into
            // neighbours still to be smoothed.
            var s = (Vector2[])w.Clone();
            for (int i = 0; i < count; i++)
            {
                if (!usableCell[i]) continue;
                var accepted = Vector2.Zero;
                int acceptedWeight = 0;
                for (int offset = -3; offset <= 3; offset++)
                {
                    int candidate = line.Loop ? (i + offset + count) % count : i + offset;
                    if (candidate < 0 || candidate >= count || !usableCell[candidate]) continue;
                    accepted += w[candidate];
                    ++acceptedWeight;
                }
                // The sample itself is usable and lies inside the window, so the divisor is at
                // least one. The average of up to seven usable samples is kept only if the body
                // still fits there at the sample's height.
                var smoothed = accepted / acceptedWeight;
                if (LifeClearIn(cells[i], smoothed, y[i], posts, LaneRadius)) s[i] = smoothed;
            }
            for (int i = 0; i < count; i++)
            {
                // This pass runs in index order, so a blocked link that disables sample next also
                // makes that sample skip its own outgoing link test.
                int next = line.Loop ? (i + 1) % count : i + 1;
                if (next >= count || !usableCell[i] || !usableCell[next]) continue;
                if (!LifeClearSegmentIn(cells[i], s[i], s[next], y[i], y[next], posts, LaneRadius))
                    usableCell[next] = false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!usableCell[i]) continue;
                float sideAllowance = 0f;
                int previous = line.Loop ? (i + count - 1) % count : i - 1;
                int following = line.Loop ? (i + 1) % count : i + 1;
                var sideSegments = new List<(int a, int b, Vector2 dir)>();
                var smooth = new LaneSamples { smooth = s, count = count }; var rail = new LaneSideSegments { sideSegments = sideSegments };
                // Only links to usable neighbours count; a sample with none gets its side room
                // from an empty span list.
                if (previous >= 0 && usableCell[previous]) AddSideSegment(previous, i, ref smooth, ref rail);
                if (following < count && usableCell[following]) AddSideSegment(i, following, ref smooth, ref rail);
                // Widens in 0.1 steps up to half a metre while every adjoining link,
                // shifted both ways, stays clear. Room is the last width that passed, zero if the
                // first failed.
                for (float arc = 0.1f; arc <= side; arc += 0.1f)
                {
                    bool widens = true;
                    foreach (var span in sideSegments)
                    {
                        var perp = span.dir;
                        if (!LifeClearSegmentIn(cells[i], s[span.a] + perp * arc, s[span.b] + perp * arc, y[span.a], y[span.b], posts, LaneRadius) ||
                            !LifeClearSegmentIn(cells[i], s[span.a] - perp * arc, s[span.b] - perp * arc, y[span.a], y[span.b], posts, LaneRadius))
                        { widens = false; break; }
                    }

                    if (!widens)
                        break;
                    sideAllowance = arc;
                }
                room[i] = sideAllowance;
            }
            var runs = new List<(int a, int b)>();
            // A loop that is usable throughout becomes one run whose end is the sample count
            // itself, which the Loop flag below checks. Every other line is split into inclusive
            // spans of usable samples.
            if (line.Loop && Array.TrueForAll(usableCell, (bool val) => val)) runs.Add((0, w.Length));
            else
            {
                int c = 0;
                while (c < w.Length)
                {
                    if (!usableCell[c]) { ++c; continue; }
                    int b = c;
                    while (c < w.Length && usableCell[c]) ++c;
                    // Spans shorter than six metres are dropped; samples 10 to 22 span (22 − 10) ×
                    // 0.5 = 6 and are kept. For loops, spans do not join across index zero.
                    if ((c - 1 - b) * 0.5f >= 6f) runs.Add((b, c - 1));
                }
            }
        // The world studs live where buildings can be edited around them, so their local clearances
        // remain near the origin.  The traffic tables and returned lane coordinates, which the world
        // renderer and town presets already share, use village coordinates.  Keep the bodies in the
        // old frame exactly up to this conversion point.
        for (int i = 0; i < s.Length; i++) s[i] += new Vector2(BrickRealTownPlan.OriginX, BrickRealTownPlan.OriginZ);
        // Loop stays true only when the whole loop survived as one run. Points are the smoothed
        // samples, while Y and Room still refer to each sample's index.
        lanes.Add(new LifeLane
            {
                Name = line.Job,
                Loop = line.Loop && runs.Count == 1 && runs[0].b == w.Length,
                Points = s, Y = y, Room = room, Runs = runs.ToArray()
            });
                    }
        return lanes;
    }

    // A footing under a local body belongs to the plan. An edited world may still add ordinary support,
    // including footing at or above a nominal seat, so ask the whole-world tile scans before falling back.
    private float LifeGround(Vector2 local, float nominal)
    {
        float x = local.X + BrickRealTownPlan.OriginX;
        float z = local.Y + BrickRealTownPlan.OriginZ;
        // Without a nominal height the search window is 40.8 to 41.55. With one it is 0.3 below to
        // 0.25 above: nominal 42 searches 41.7 to 42.25.
        float low = float.IsNaN(nominal) ? 40.8f : nominal - 0.3f;
        float high = float.IsNaN(nominal) ? 41.55f : nominal + 0.25f;
        var support = LifeSupport(x, z, low, high);
        // With a nominal height the result never drops below it. A top at 42.2 gives 42.2, while a
        // top at 41.8 still gives 42.
        if (support != null) return float.IsNaN(nominal) ? support.Value : MathF.Max(support.Value, nominal);
        return float.IsNaN(nominal) ? 41.3f : nominal;
    }

    private float? LifeSupport(float x, float z, float low, float high)
    {
        // The highest solid top within the height window under the footprint, or none away from the town.
        var low3 = new Vector3(x - 0.2f, low, z - 0.2f);
        var high3 = new Vector3(x + 0.2f, high, z + 0.2f);
        // Away from the town no box is consulted, and null tells LifeGround to use its fixed
        // height.
        if (!NearRealTown(low3, high3)) return null;
        float? best = null;
        foreach (var i in TownCandidates(low3, high3))
        {
            var box = _townBoxes[i];
            if (Passable(in box) || box.Max.X <= low3.X || box.Min.X >= high3.X || box.Max.Z <= low3.Z || box.Min.Z >= high3.Z || box.Max.Y < low || box.Max.Y > high) continue;
            if (best == null || box.Max.Y > best.Value) best = box.Max.Y;
        }
        return best;
    }

    private List<int> LifeBoxesNear(Vector2 local, float reach, float ground = 41f)
    {
        float x = local.X + BrickRealTownPlan.OriginX, z = local.Y + BrickRealTownPlan.OriginZ;
        // The search box runs from one below to 3.5 above the ground height and reach to each
        // side. Passable boxes are left out, so later tests on the list need not filter them
        // again.
        var low = new Vector3(x - reach, ground - 1f, z - reach);
        var high = new Vector3(x + reach, ground + 3.5f, z + reach);
        var result = new List<int>();
        // An empty list here makes every later test for the sample depend only on posts and
        // benches.
        if (!NearRealTown(low, high)) return result;
        foreach (var i in TownCandidates(low, high)) { var b = _townBoxes[i]; if (!Passable(in b) && b.Max.X >= low.X && b.Min.X <= high.X && b.Max.Z >= low.Z && b.Min.Z <= high.Z && b.Max.Y >= low.Y && b.Min.Y <= high.Y) result.Add(i); }
        return result;
    }
    private bool LifeClearIn(List<int> boxes, Vector2 local, float feet, List<(Vector2 p, float r)> posts, float radius)
    {
        // A post blocks when the circles of post and walker overlap, using squared distances to
        // avoid roots.
        foreach (var post in posts) if (Vector2.DistanceSquared(local, post.p) < (post.r + radius) * (post.r + radius)) return false;
        if (InBench(local, radius)) return false;
        float px = local.X + BrickRealTownPlan.OriginX, pz = local.Y + BrickRealTownPlan.OriginZ;
        // The body is a column from 0.3 to 2.1 above the feet and radius wide each way. Overlap is
        // strict, so touching faces do not block, and the low gap lets the body pass over a small
        // step.
        float x1 = px - radius, x2 = px + radius, y1 = feet + 0.3f, y2 = feet + 2.1f, z1 = pz - radius, z2 = pz + radius;
        foreach (var i in boxes)
        {
            var b = _townBoxes[i];
            if (x1 < b.Max.X && x2 > b.Min.X && y1 < b.Max.Y && y2 > b.Min.Y && z1 < b.Max.Z && z2 > b.Min.Z) return false;
        }
        return true;
    }
    private bool LifeClearSegmentIn(List<int> boxes, Vector2 from, Vector2 to, float fromY, float toY, List<(Vector2 p, float r)> posts, float radius)
    {
        // Slab clipping: the segment's parameter range [0, 1] is narrowed on each axis to where it
        // lies between the two faces. Any overlap left means a hit.
        static bool SegmentTouches(Vector3 s, Vector3 t, Vector3 lo, Vector3 hi)
        {
            float entry = 0f, leave = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float p = axis == 0 ? s.X : axis == 1 ? s.Y : s.Z;
                float q = axis == 0 ? t.X : axis == 1 ? t.Y : t.Z;
                float lowBound = axis == 0 ? lo.X : axis == 1 ? lo.Y : lo.Z;
                float highBound = axis == 0 ? hi.X : axis == 1 ? hi.Y : hi.Z;
                float delta = q - p;
                if (MathF.Abs(delta) < 1e-8f)
                {
                    // A segment almost parallel to an axis hits only if it lies strictly between
                    // the faces on that axis.
                    if (p <= lowBound || p >= highBound) return false;
                    continue;
                }
                float near = (lowBound - p) / delta;
                float far = (highBound - p) / delta;
                if (near > far) (near, far) = (far, near);
                entry = MathF.Max(entry, near);
                leave = MathF.Min(leave, far);
                if (entry >= leave) return false;
            }
            return entry < leave;
        }
        var direction = to - from;
        float lengthSquared = direction.LengthSquared();
        foreach (var post in posts)
        {
            // Each post is tested against the closest point of the flat segment; a zero-length
            // segment uses its start point.
            float along = lengthSquared <= 1e-8f ? 0f : Math.Clamp(Vector2.Dot(post.p - from, direction) / lengthSquared, 0f, 1f);
            if (Vector2.DistanceSquared(from + direction * along, post.p) < (post.r + radius) * (post.r + radius)) return false;
        }
        var fromPoint = new Vector3(from.X + BrickRealTownPlan.OriginX, fromY, from.Y + BrickRealTownPlan.OriginZ);
        var toPoint = new Vector3(to.X + BrickRealTownPlan.OriginX, toY, to.Y + BrickRealTownPlan.OriginZ);
        foreach (var bench in SquareBenches)
        {
            // Benches are tested as boxes of unbounded height with the radius added to their
            // outline, so a bench blocks at any deck height.
            var low = new Vector3(BrickRealTownPlan.OriginX + bench.X - 0.5f - radius, float.NegativeInfinity, BrickRealTownPlan.OriginZ + bench.Y - 1.25f - radius);
            var high = new Vector3(BrickRealTownPlan.OriginX + bench.X + 3.5f + radius, float.PositiveInfinity, BrickRealTownPlan.OriginZ + bench.Y + 1.5f + radius);
            if (SegmentTouches(fromPoint, toPoint, low, high)) return false;
        }
        foreach (var i in boxes)
        {
            var b = _townBoxes[i];
            // Each box is grown by the radius sideways and by the body span vertically. Testing
            // the centre line against it equals testing the 0.3 to 2.1 column against the box.
            if (SegmentTouches(fromPoint, toPoint, new Vector3(b.Min.X - radius, b.Min.Y - 2.1f, b.Min.Z - radius), new Vector3(b.Max.X + radius, b.Max.Y - 0.3f, b.Max.Z + radius))) return false;
        }
        return true;
    }
    /// <summary>
    /// Same height search as the other LifeGround, but it reads only the cached boxes near the
    /// sample instead of scanning the town.
    /// </summary>
    private float LifeGround(List<int> boxes, Vector2 local, float nominal)
    {
        float x = local.X + BrickRealTownPlan.OriginX, z = local.Y + BrickRealTownPlan.OriginZ;
        float low = float.IsNaN(nominal) ? 40.8f : nominal - 0.3f, high = float.IsNaN(nominal) ? 41.55f : nominal + 0.25f;
        // Cells are sparse, so consult boundaries, not a per-metre scan.
        float? best = null;
        foreach (var i in boxes) { var b = _townBoxes[i]; if (b.Max.X <= x - 0.2f || b.Min.X >= x + 0.2f || b.Max.Z <= z - 0.2f || b.Min.Z >= z + 0.2f || b.Max.Y < low || b.Max.Y > high) continue; if (best == null || b.Max.Y > best.Value) best = b.Max.Y; }
        if (best != null) return float.IsNaN(nominal) ? best.Value : MathF.Max(best.Value, nominal);
        return float.IsNaN(nominal) ? 41.3f : nominal;
    }

    /// <summary>
    /// Same test as LifeClearIn, but it queries the town directly; a body away from the town counts
    /// as clear.
    /// </summary>
    private bool LifeClear(Vector2 local, float feet, List<(Vector2 p, float r)> posts, float radius = 0.3f)
    {
        foreach (var post in posts) if (Vector2.DistanceSquared(local, post.p) < (post.r + radius) * (post.r + radius)) return false;
        if (InBench(local, radius)) return false;
        float px = local.X + BrickRealTownPlan.OriginX, pz = local.Y + BrickRealTownPlan.OriginZ;
        float x1 = px - radius, x2 = px + radius, y1 = feet + 0.3f, y2 = feet + 2.1f, z1 = pz - radius, z2 = pz + radius;
        var low = new Vector3(x1, y1, z1); var high = new Vector3(x2, y2, z2);
        if (!NearRealTown(low, high)) return true;
        foreach (var i in TownCandidates(low, high))
        {
            var b = _townBoxes[i];
            if (!Passable(in b) && low.X < b.Max.X && high.X > b.Min.X && low.Y < b.Max.Y && high.Y > b.Min.Y && low.Z < b.Max.Z && high.Z > b.Min.Z) return false;
        }
        return true;
    }
    private static Vector3 LanePoint(LifeLane lane, float s, out Vector2 forward, out float room)
    {
        int n = lane.Points.Length;
        // Interpolate position, height and side room between the two lane points around s.
        float along = s / 0.5f;
        // A loop wraps the index into range, negative values included. An open lane clamps it, so
        // beyond the end a and b are both the last sample.
        int a = lane.Loop ? ((int)MathF.Floor(along) % n + n) % n : Math.Clamp((int)MathF.Floor(along), 0, n - 1);
        int b = lane.Loop ? (a + 1) % n : Math.Min(a + 1, n - 1);
        float f = lane.Loop ? along - MathF.Floor(along) : Math.Clamp(along - a, 0f, 1f);
        var pa = lane.Points[a]; var pb = lane.Points[b];
        var direction = pb - pa;
        // Coincident samples take their heading from the previous segment, and if that is also
        // degenerate the heading falls back to positive X.
        if (direction.LengthSquared() < 1e-8f) { int previous = lane.Loop ? (a + n - 1) % n : Math.Max(a - 1, 0); direction = pa - lane.Points[previous]; }
        forward = direction.LengthSquared() > 1e-8f ? Vector2.Normalize(direction) : Vector2.UnitX;
        float roomStart = MathF.Min(lane.Room[a], lane.Room[b]);
        int beforeIndex = lane.Loop ? (a + n - 1) % n : Math.Max(a - 1, 0);
        int afterIndex = lane.Loop ? (b + 1) % n : Math.Min(b + 1, n - 1);
        // Room is the smallest of the two bracketing samples and the neighbour on each side,
        // blended by f. This keeps the offset inside every adjoining link that was checked.
        float roomBefore = MathF.Min(roomStart, lane.Room[beforeIndex]);
        float roomAfter = MathF.Min(roomStart, lane.Room[afterIndex]);
        room = roomBefore + (roomAfter - roomBefore) * f;
        var surface = Vector2.Lerp(pa, pb, f);
        return new Vector3(surface.X, lane.Y[a] + (lane.Y[b] - lane.Y[a]) * f, surface.Y);
    }

    /// <summary>Advances the town's life by one frame: hours, walkers, dogs, fixed folk and the
    /// various stories, then publishes the result.</summary>
    public void UpdateRealTownLife(float dt, ReadOnlySpan<TownLifePerson> people, float day)
    {
        EnsureRealTownLife();
        // EnsureRealTownLife still runs on a zero or invalid step; only the time-based updates are
        // skipped.
        if (!float.IsFinite(dt) || dt <= 0f) return;
        // Steps longer than 0.1 are cut, so a long frame can never move anyone more than a tenth
        // of a second's worth.
        dt = MathF.Min(dt, 0.1f);
        _lifeClock += dt;
        // On the first call people is passed empty, so every adult, toddler and uncle takes the
        // state for the hour at once, even near a person.
        foreach (var a in _life) if (a.Info.Role is TownLifeRole.Adult or TownLifeRole.Toddler or TownLifeRole.Uncle) UpdateLifeHours(a, _lifeHoursSettled ? people : default, day);
        // Walkers move before dogs, so a dog whose owner is a walker follows the owner's position
        // for this frame.
        _lifeHoursSettled = true; UpdateFireWatchers(dt); foreach (var w in _lifeWalkers) UpdateWalker(w, dt, people); foreach (var d in _lifeDogs) UpdateDog(d, dt);
        foreach (var f in _lifeFixed) UpdateFixedFolk(f, dt);
        UpdatePigeons(dt, people);
        UpdateDucks(dt);
        UpdateBalloons(dt);
        UpdatePlay(dt, people);
        UpdateLifeGoals(dt, people, day);
        UpdateFriendsLife(dt, people);
        UpdateToverLife(dt, people);
        UpdateNinjagoLife(dt, people);
        UpdateIndyLife(dt, people);
        UpdateTownRobbers(dt, people, day);
        UpdateBeachLife(dt, people);
        UpdateMoonLife(dt, people);
        UpdateTownMiniStories(dt, people);
        AdvanceLifeGaits(dt);
        // Publishing comes last so it reflects every update made in this frame.
        PublishLife();
    }

    private void UpdateLifeHours(LifeActor actor, ReadOnlySpan<TownLifePerson> people, float day)
    {
        float clock = day - MathF.Floor(day);
        // A bed time above 1 runs past midnight. With wake 0.3 and bed 1.05, clock 0.02 is awake
        // because it is below 0.05.
        bool awake = (clock >= actor.Wake && clock < actor.Bed) || (actor.Bed > 1 && clock < actor.Bed - 1);
        if (awake == actor.Out) return;
        // A change is held back while any person is within 45, so actors appear or vanish only out
        // of sight.
        foreach (var p in people) if (Vector3.DistanceSquared(p.Feet, actor.At) < 45 * 45) return;
        actor.Out = awake; actor.Hidden = !awake; actor.Talk = actor.Dance = 0;
    }
    private void UpdateWalker(LifeActor w, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        if (w.StoryOwned) return;
        if (w.Lane == null) { w.Hidden = true; return; }
        if (w.Watch != 0) return;
        w.Flags = 0;
        if (w.Hidden) return;
        w.Wave = MathF.Max(0, w.Wave - dt); w.Hop = MathF.Max(0, w.Hop - dt);
        // Flag bit 2 marks waving and bit 4 dancing. While talking or dancing the walker stays in
        // place, turns toward LookAt and counts both timers down.
        if (w.Talk > 0 || w.Dance > 0) { w.Talk = MathF.Max(0, w.Talk - dt); w.Dance = MathF.Max(0, w.Dance - dt); TurnToward(w, w.LookAt, dt, 4f); if (w.Wave > 0) w.Flags |= 2; if (w.Dance > 0) w.Flags |= 4; PlaceWalker(w, 0, true); return; }
        if (w.Pause > 0) { w.Pause -= dt; PlaceWalker(w, 0, true); return; }
        BeginNextLifeAgenda(w);
        var lane = w.Lane;
        var run = lane.Runs[w.Run];
        // Run bounds are sample indices, halved into distance along the lane.
        float a = run.Start * 0.5f, b = run.End * 0.5f;
        var current = LanePoint(lane, w.S, out var forward, out float room);
        forward *= w.Dir;
        // A person standing in the corridor just ahead makes him hold; after a while he turns back.
        const float reach = 1.3f, halfWidth = 0.75f;
        bool personAhead = false;
        foreach (var p in people)
        {
            var offset = new Vector2(p.Feet.X - current.X, p.Feet.Z - current.Z);
            float ahead = Vector2.Dot(offset, forward);
            // The test corridor runs 1.3 ahead and 0.75 to each side, within 1.5 in
            // height.
            if (ahead > 0f && ahead < reach && MathF.Abs(offset.X * forward.Y - offset.Y * forward.X) < halfWidth &&
                MathF.Abs(p.Feet.Y - current.Y) < 1.5f) { personAhead = true; break; }
        }
        bool blocked = personAhead;
        if (!blocked)
        {
            var nowStep = current + new Vector3(forward.X, 0f, forward.Y) * 0.75f;
            // The traffic test box is 0.6 wide and reaches from 0.3 to 1.8 above the lane, centred
            // 0.75 ahead.
            blocked = OverlapsRealTownTraffic(nowStep + new Vector3(-0.3f, 0.3f, -0.3f), nowStep + new Vector3(0.3f, 1.8f, 0.3f));
        }
        if (blocked)
        {
            // The wave starts only on the first blocked frame, when Wait is still zero.
            if (w.Wait == 0 && personAhead) w.Wave = 1.4f;  // a person in the way gets one wave
            w.Wait += dt;
            // After 2.5 seconds blocked the walker reverses, the agenda is turned round as well,
            // and the pause of 0.6 comes before he walks again.
            if (w.Wait > 2.5f) { w.Dir = -w.Dir; TurnLifeAgendaBack(w); w.Wait = 0; w.Pause = 0.6f; }
            if (w.Wave > 0) w.Flags |= 2;
            PlaceWalker(w, 0, true); return;
        }
        w.Wait = 0;
        // Do not overtake a walker just ahead on the same run and direction.
        float speed = w.Speed;
        foreach (var walker in _lifeWalkers)
        {
            if (ReferenceEquals(walker, w) || walker.Hidden || !ReferenceEquals(walker.Lane, lane) || walker.Run != w.Run || walker.Dir != w.Dir) continue;
            float ahead = (walker.S - w.S) * w.Dir;
            // On a loop the gap is wrapped into 0 up to lane length, so a walker just past the
            // seam still counts as ahead.
            if (lane.Loop) { float total = lane.Length; ahead = (ahead % total + total) % total; }
            if (ahead <= 0 || ahead >= 1.4f) continue;
            // Speed drops to the slowest walker within 1.4 ahead; a leader that is pausing,
            // talking, dancing or waiting brings it to zero.
            speed = MathF.Min(speed, walker.Pause > 0 || walker.Talk > 0 || walker.Dance > 0 || walker.Wait > 0 ? 0f : walker.Speed);
        }
        float step = speed * dt;
        // The agenda may shorten the step so the walker stops exactly at its next goal; arrival
        // then skips the wrap, bounce and stroll logic for this frame.
        bool reachedAgendaStep = LimitLifeAgendaStep(w, ref step);
        w.S += w.Dir * step;
        w.Walked += step;
        if (reachedAgendaStep)
        {
            ArriveLifeAgenda(w);
            PlaceWalker(w, dt);
            return;
        }
        if (lane.Loop) { float total = lane.Length; w.S = ((w.S % total) + total) % total; }
        else if (w.S >= b || w.S <= a)
        {
            // At an end of an open run the walker is clamped, turns round and pauses for 1 to 2.5
            // seconds.
            w.S = Math.Clamp(w.S, a, b); w.Dir = -w.Dir; w.Pause = 1f + 1.5f * LifeRandom();
        }
        // Stroll counts down by distance walked, not time, so the next stop comes after 15 to 45
        // metres.
        w.Stroll -= step;
        // Now and then a walker without an agenda stops and looks to one side.
        if (w.Stroll <= 0 && w.Info.Job != "jogger" && !_lifeAgendas.ContainsKey(w))
        {
            w.Stroll = 15f + 30f * LifeRandom(); w.Pause = 2f + 3f * LifeRandom();
            LanePoint(lane, w.S, out var axis, out _);
            var side = new Vector2(axis.Y, -axis.X);
            // On the lane named high the look side follows the sign of the walker's Z offset from
            // the plan origin along the side axis; elsewhere it is random.
            float sign = lane.Name == "high" ? MathF.Sign((current.Z - BrickRealTownPlan.OriginZ) * side.Y) : (LifeRandom() < 0.5f ? 1 : -1);
            w.LookAt = current + new Vector3(side.X, 0, side.Y) * sign * 3f;
            // The huge rate makes TurnToward snap straight to LookAt, replacing the facing
            // PlaceWalker set a moment before.
            PlaceWalker(w, dt, false); TurnToward(w, w.LookAt, 1, 99);
            return;
        }
        w.Flags |= 1;
        PlaceWalker(w, dt);
    }
    private void PlaceWalker(LifeActor w, float dt, bool keepFacing = false)
    {
        var point = LanePoint(w.Lane!, w.S, out var forward, out float room);
        forward *= w.Dir;
        var side = new Vector2(forward.Y, -forward.X);
        // Preserve the per-actor side offset, but cap its span at the lane's room at this point.
        float allowedSide = MathF.Min(w.Side, room);
        var pos = point + new Vector3(side.X, 0, side.Y) * allowedSide;
        // Only walking kids and joggers bob, once per 0.55 of distance for kids and once per 1.1
        // for joggers, up to 0.05 high.
        if ((w.Flags & 1) != 0 && (w.Info.Kid || w.Info.Job == "jogger")) pos.Y += 0.05f * MathF.Abs(MathF.Sin(w.Walked * MathF.PI / (w.Info.Kid ? 0.55f : 1.1f)));
        if (w.Dance > 0 && w.Info.Kid) pos.Y += 0.12f * MathF.Abs(MathF.Sin(_lifeClock * 7f));
        w.At = pos;
        if (!keepFacing)
        {
            // Heading angle is measured from positive Z toward positive X, matching TurnAngle and
            // DogTarget.
            float target = MathF.Atan2(forward.X, forward.Y);
            // A zero or negative step snaps the facing; otherwise it turns at most 5 radians per
            // second.
            w.Facing = dt <= 0 ? target : TurnAngle(w.Facing, target, dt * 5f);
        }
    }
    private static float TurnAngle(float from, float to, float max)
    {
        // Angle is 0 toward positive Z; the turn takes the short way round, at most max.
        float remainder = MathF.IEEERemainder(to - from, MathF.Tau);
        return from + Math.Clamp(remainder, -max, max);
    }
    private static void TurnToward(LifeActor actor, Vector3 target, float dt, float rate)
    {
        var d = target - actor.At;
        // Below about 0.01 of horizontal distance the heading would be undefined, so the facing is
        // left alone.
        if (d.X * d.X + d.Z * d.Z < 1e-4f) return;
        actor.Facing = TurnAngle(actor.Facing, MathF.Atan2(d.X, d.Z), dt * rate);
    }
    // Beside the owner, a little behind, at the owner's own height.
    private Vector3 DogTarget(LifeActor owner)
    {
        // Rebuilds the owner's heading from Facing with the same sine and cosine convention as
        // PlaceWalker, so side and behind follow the owner's turns.
        var forward = new Vector2(MathF.Sin(owner.Facing), MathF.Cos(owner.Facing));
        var side = new Vector2(forward.Y, -forward.X);
        var place = new Vector2(owner.At.X, owner.At.Z) + side * 0.85f - forward * 0.35f;
        return new Vector3(place.X, owner.At.Y, place.Y);
    }
    private void UpdateDog(LifeActor dog, float dt)
    {
        dog.Flags = 0; dog.Hop = MathF.Max(0, dog.Hop - dt); dog.Talk = MathF.Max(0, dog.Talk - dt);
        if (dog.Owner < 0) { dog.Hidden = true; return; }
        var owner = _life[dog.Owner];
        dog.Hidden = owner.Hidden;
        if (dog.Hidden) return;
        var target = DogTarget(owner);
        var delta = target - dog.At; delta.Y = 0;
        float distance = delta.Length();
        // More than 8 away, the dog jumps to its place and copies the owner's facing instead of
        // running.
        if (distance > 8f) { dog.At = target; dog.Facing = owner.Facing; }
        else if (distance > 0.05f)
        {
            // Catching up is faster than the owner's pace, and faster still the further behind he is.
            float step = MathF.Min(distance, MathF.Max(owner.Speed * 1.4f, distance * 2f) * dt);
            dog.At += delta / distance * step;
            // Within 0.25 the dog keeps its facing while it closes the last gap.
            if (distance > 0.25f) dog.Facing = TurnAngle(dog.Facing, MathF.Atan2(delta.X, delta.Z), dt * 6f);
        }
        else if (dog.Talk > 0) TurnToward(dog, dog.LookAt, dt, 5f);
        else dog.Facing = TurnAngle(dog.Facing, owner.Facing, dt * 2f);
        // Height always comes from the owner, as lane ground is not sampled at the dog's own
        // position.
        dog.At.Y = owner.At.Y;
        // A hop lifts the dog up to 0.35 in an arc and spins it 0.8 turns per second while the
        // timer runs.
        if (dog.Hop > 0) { dog.At.Y += 0.35f * MathF.Abs(MathF.Sin(dog.Hop * MathF.PI * 2f)); dog.Facing += dt * MathF.Tau * 0.8f; }
    }
}
