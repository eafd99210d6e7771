/*
 * Connects a placed farm plot in the engaged city to the street network, and exports street data
 * as a flat float array. ConnectFarmSceneRoads lays a four-sided street loop around the plot and
 * finds which loop corners already touch non-track roads. It then ranks candidate link routes from
 * the unreached corners and regrades the yard edge, the forecourt and the links in one landscape
 * edit. Finally it pushes one roads action together with the land history and the cleared
 * greenery. Its local functions share the captured plot centre, corners and list of new roads.
 * CityStreetRevision sums several revisions into one counter, and CityStreetMap packs strokes,
 * junctions, plazas and street furniture behind a five-value header.
 */
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns false with a reason when the guard fails or a loop road cannot be added; otherwise
    /// returns true. `added` is the number of new roads, or 2 when a junction repair succeeds
    /// without new roads. `connected` tells whether any corner touches or links to a road.
    /// </summary>
    public bool ConnectFarmSceneRoads(int building, out int added, out bool connected, out string reason)
    {
        added = 0;
        connected = false;
        reason = "";
        // The building must be a placed town set whose model parses to a recipe with a farm plot
        // source, and the city must be engaged with a landscape present.
        if (_city?.Engaged != true || World.Landscape == null
            || !World.TryGetPlacedTownSet(building, out var set)
            || !CityModelVariants.TryParse(set.Model, out var recipe)
            || !CityOwnModels.IsFarmPlot(recipe.Source))
        {
            reason = "Kies eerst de Molenvelden in je eigen stad.";
            return false;
        }

        // On a repair visit no roads are built; only the junction is repaired and `connected` is
        // recomputed from the junctions.
        if (FarmJunctionRepairVisit(set))
        {
            if (TryRepairFarmSceneJunction(set, null, out var repair, out reason))
                added = 2;
            // A junction counts as connecting when its arms include one stroke whose road id is at
            // most 125 and another whose road id is at least 126.
            var roadNetwork = World.Roads.Network;
            connected = roadNetwork.Junctions.Any(j =>
                j.Item2.Any(a => roadNetwork.Strokes[a.Stroke].Road.Id <= 125) &&
                j.Item2.Any(a => roadNetwork.Strokes[a.Stroke].Road.Id >= 126));
            return true;
        }

        // wallHalf is the width of the band around each link whose cells get graded: the street
        // half-width plus 3 units.
        float roadHalf = CityRoadNetwork.HalfWidth(CityRoadKind.Street, false);
        float wallHalf = roadHalf + 3f;
        // Snapshot taken before anything is added, so loop roads added below are not matched or
        // counted as existing roads later on.
        var network = World.Roads.Roads.ToArray();
        var made = new List<CityRoad>();
        var loopIds = new HashSet<int>();
        var center = new Vector2(set.Position.X, set.Position.Z);
        // Corner index order matters: 0 is (-61,-25), 1 is (61,-25), 2 is (61,32), 3 is (-61,32).
        // The gate numbers used below are these indices.
        var corners = new[]
        {
            World.FlatPoint(center, -61f, -25f), World.FlatPoint(center, 61f, -25f),
            World.FlatPoint(center, 61f, 32f), World.FlatPoint(center, -61f, 32f),
        };
        for (int i = 0; i < 4; i++)
        {
            // Side i runs from corner i to corner i+1, and the modulo closes the loop, so side 3
            // joins corner 3 back to corner 0.
            var looped = StreetRoad(corners[i], corners[(i + 1) % 4]);
            var match = network.FirstOrDefault(r => SameLane(r, looped));
            // FirstOrDefault yields a default road with Id 0 when no snapshot road runs along this
            // side in either direction within 1 unit. A side that already exists is reused, not
            // duplicated.
            if (match.Id != 0)
            {
                loopIds.Add(match.Id);
                continue;
            }
            // If a side cannot be added, the sides added in earlier iterations are removed so no
            // partial loop stays behind. The reason comes from TryAdd.
            if (!World.Roads.TryAdd(looped, out var placed, out reason))
            {
                foreach (var done in made) World.Roads.Remove(done.Id);
                return false;
            }
            made.Add(placed);
            loopIds.Add(placed.Id);
        }
        // A corner is reached when it lies within 1 unit (squared distance below 1) of any segment
        // of a non-track road in the snapshot.
        var existing = network.Where(r => r.Kind != CityRoadKind.Track).ToArray();
        var reached = new HashSet<int>();
        foreach (var road in existing)
        {
            var pts = CityRoadNetwork.Flatten(road);
            for (int s = 1; s < pts.Length; s++)
                for (int i = 0; i < corners.Length; i++)
                    if (Vector2.DistanceSquared(corners[i], ClosestOnSegment(corners[i], pts[s - 1], pts[s])) < 1f)
                        reached.Add(i);
        }
        connected = reached.Count > 0;

        // Every side already existed and every corner touches a road, so there is nothing to build
        // and only the junction is repaired.
        if (made.Count == 0 && reached.Count == 4)
        {
            if (TryRepairFarmSceneJunction(set, null, out _, out _))
                added = 2;
            return true;
        }

        var candidates = new List<(int Gate, float Cost, Vector2[] Pts)>();
        foreach (int s in new[] { -1, 1 })
            foreach (float z in new[] { -25f, 32f })
            {
                // Maps side and row to the corner index: z -25 gives 0 for s -1 and 1 for s 1,
                // while z 32 gives 3 for s -1 and 2 for s 1.
                int gate = z < 0 ? s >= 0 ? 1 : 0 : s < 0 ? 3 : 2;
                if (reached.Contains(gate)) continue;
                // inner is the loop corner and outer lies 27 units further out along X (88 - 61).
                // That fixed stub is why every candidate cost adds 27.
                var inner = World.FlatPoint(center, s * 61, z);
                var outer = World.FlatPoint(center, s * 88, z);
                var proposed = new HashSet<(int, int)>(CellComparer.Instance);
                foreach (var road in existing)
                {
                    var pts = CityRoadNetwork.Flatten(road);
                    // The loop runs pts.Length + 1 times. Indices below pts.Length project outer
                    // onto segment i-1..i, index pts.Length takes the road's first point, and the
                    // last index takes its last point.
                    for (int i = 1; i < pts.Length + 2; i++)
                    {
                        // The open farm ends count as their road's finite end even when that
                        // end happens to be continued by neighbouring map roads elsewhere.
                        var target = i < pts.Length ? ClosestOnSegment(outer, pts[i - 1], pts[i])
                            : i == pts.Length ? pts[0] : pts[^1];
                        // `proposed` is rebuilt for each gate, so a stud-rounded target is tried
                        // only once per gate, even when several roads share it.
                        if (!proposed.Add((CityStud(target.X), CityStud(target.Y)))) continue;
                        float direct = Vector2.Distance(outer, target);
                        // Targets nearer than 1 unit or farther than 320 are not proposed.
                        if (direct < 1f || direct > 320f) continue;
                        candidates.Add((gate, direct + 27f, new[] { inner, outer, target }));
                        // When the target's replanned local Y falls outside -91..81, a second
                        // candidate is added. It doglegs along the outer line to the target's
                        // local Y before turning to the target.
                        var middle = replan(target);
                        if (middle.Y >= -91f && middle.Y <= 81f) continue;
                        middle = World.FlatPoint(center, s * 88, middle.Y);
                        candidates.Add((gate, Vector2.Distance(outer, middle) + Vector2.Distance(middle, target) + 27f,
                            new[] { inner, outer, middle, target }));
                    }
                }
            }
        var links = new List<Vector2[]>();
        var blockedPath = "";
        // Gates on the negative-X side (0 and 3) are handled before those on the positive side.
        // The break below means each gate gets at most one link.
        foreach (int gateId in new[] { 0, 3, 1, 2 })
        {
            if (reached.Contains(gateId)) continue;
            var options = candidates.Where(c => c.Gate == gateId).ToList();
            int side = gateId == 0 || gateId == 3 ? -1 : 1;
            float gateZ = gateId < 2 ? -25f : 32f;
            var inner = World.FlatPoint(center, side * 61, gateZ);
            var outer = World.FlatPoint(center, side * 88, gateZ);
            foreach (var road in made.Where(r => !loopIds.Contains(r.Id)).ToArray())
            {
                var pts = CityRoadNetwork.Flatten(road);
                var joint = ClosestOnSegment(outer, pts[0], pts[^1]);
                float gap = Vector2.Distance(outer, joint);
                options.Add((gateId, gap + 27f, gap <= 1f ? new[] { inner, joint } : new[] { inner, outer, joint }));
            }
            // Only the 320 cheapest options are tested, in cost order. The first one whose
            // frontage check passes with no span limit, and whose samples miss the live town, is
            // taken.
            foreach (var option in options.OrderBy(c => c.Cost).Take(320))
            {
                if (EvidenceFrontage(option.Pts, float.MaxValue) && ClearOfLiveTown(option.Pts))
                {
                    links.Add(option.Pts);
                    reached.Add(gateId);
                    connected = true;
                    break;
                }
            }
        }
        // Once any link exists, a side with an unreached gate can instead be closed by a U-shaped
        // outline. The outline runs out to X 88, 110 or 132 and back between its two corners, and
        // it marks both of that side's gates reached without adding a link.
        if (connected)
        {
            foreach (int southSide in new[] { -1, 1 })
            {
                int firstGate = southSide >= 0 ? 1 : 0;
                int secondGate = southSide < 0 ? 3 : 2;
                if (reached.Contains(firstGate) && reached.Contains(secondGate)) continue;
                foreach (float gateZ in new[] { 88f, 110f, 132f })
                {
                    var firstCorner = World.FlatPoint(center, southSide * 61, -25f);
                    var bridgeCorner = World.FlatPoint(center, southSide * gateZ, -25f);
                    var distantCorner = World.FlatPoint(center, southSide * gateZ, 32f);
                    var opening = World.FlatPoint(center, southSide * 61, 32f);
                    var page = new[] { firstCorner, bridgeCorner, distantCorner, opening };
                    // A side is only bridged if the whole four-point outline fits within
                    // 18 and avoids the live town.
                    if (!EvidenceFrontage(page, 18f) || !ClearOfLiveTown(page)) continue;
                    reached.Add(firstGate);
                    reached.Add(secondGate);
                    break;
                }
            }
        }
        // This reason may still be replaced by a non-empty junction repair reason further down.
        if (reached.Count < 4)
            reason = "Niet ieder straatuiteinde kon doorlopen. " + blockedPath;
        // Without new roads the method stops here, so no landscape is changed and the links found
        // above are not built.
        if (made.Count == 0) return true;

        // One edit gathers all grading. Landscape cells are 2 units wide, and cell x covers
        // 2x..2x+2 with its centre at 2x+1.
        var edit = World.Landscape.BeginEdit();
        var localFrom = World.FlatPoint(center, -104, -154);
        var localTo = World.FlatPoint(center, 104, 104);
        // Cell bounds come from the two FlatPoint corners, divided by 2 with floor and ceiling so
        // that every partly covered cell is visited.
        for (int z = (int)MathF.Floor(Math.Min(localFrom.Y, localTo.Y) / 2f); z <= (int)MathF.Ceiling(Math.Max(localFrom.Y, localTo.Y) / 2f); z++)
        for (int x = (int)MathF.Floor(Math.Min(localFrom.X, localTo.X) / 2f); x <= (int)MathF.Ceiling(Math.Max(localFrom.X, localTo.X) / 2f); x++)
        {
            var target = new Vector2(x * 2f + 1f, z * 2f + 1f);
            var local = replan(target);
            // Distance from the yard rectangle (local X within ±72, Y from -122 to 72), computed
            // as in DistanceToFarmscape but on the replanned point.
            float side = Math.Max(0f, Math.Abs(local.X) - 72f);
            float pastWall = Math.Max(0f, Math.Max(-122f - local.Y, local.Y - 72f));
            float distance = MathF.Sqrt(side * side + pastWall * pastWall);
            // The frontage strip (local Y from -122 up to -82 within ±72 X) lies inside the yard.
            // Forcing a tiny distance makes it grade almost to plot level and turn to grass
            // instead of being skipped.
            bool pavedFrontage = local.Y < -82f && local.Y >= -122f && Math.Abs(local.X) <= 72f;
            if (pavedFrontage) distance = 0.001f;
            // Yard cells at distance 0 and cells 32 or more away stay untouched, so only a 32-unit
            // ring is blended.
            if (distance <= 0f || distance >= 32f) continue;
            var stud = World.Landscape.CellAt(x, z);
            if (stud.Water > stud.Height || !World.Landscape.InBuildArea(target.X, target.Y)) continue;
            float amount = distance / 32f;
            // Smoothstep blend between one below plot height and the current height. For example,
            // plot Y 10, cell height 20, distance 8: amount 0.25 becomes 0.15625, and the level is
            // round(9 + 11 × 0.15625) = 11.
            amount = amount * amount * (3f - 2f * amount);
            int level = (int)MathF.Round(set.Position.Y - 1f + (stud.Height - set.Position.Y + 1f) * amount);
            // Changes of at most one step are skipped.
            if (Math.Abs(level - stud.Height) <= 1) continue;
            // Cells under a road are kept unless that road is one of the loop sides.
            if (World.Roads.Network.RoadAt(target.X, target.Y, out var overlapped) && !loopIds.Contains(overlapped.Id)) continue;
            var low = new Vector3(target.X - 1f, Math.Min(level, stud.Height), target.Y - 1f);
            var high = new Vector3(target.X + 1f, Math.Max(level, stud.Height) + 8, target.Y + 1f);
            // The column from the lower to the higher level plus 8 must not hit real town
            // buildings or any non-landscape part.
            if (World.OverlapsRealTown(low, high) || World.PartWorld.OverlapsAabbExcept(low, high, World.PartsTerrainSource.IsLandscapePart))
                continue;
            edit.Set(x, z, level, pavedFrontage ? CityGround.Grass : stud.Ground, stud.Water);
        }
        var coopArea = World.FlatPoint(center, -68f, -118f);
        var coopDoor = World.FlatPoint(center, 68f, -94f);
        for (int z = (int)MathF.Floor(Math.Min(coopArea.Y, coopDoor.Y) / 2f);
             z <= (int)MathF.Ceiling(Math.Max(coopArea.Y, coopDoor.Y) / 2f); z++)
        for (int x = (int)MathF.Floor(Math.Min(coopArea.X, coopDoor.X) / 2f);
             x <= (int)MathF.Ceiling(Math.Max(coopArea.X, coopDoor.X) / 2f); x++)
        {
                var target = new Vector2(x * 2f + 1f, z * 2f + 1f);
                var local = replan(target);
                // The forecourt's centre line wavers by up to 1.8 units in local Y as X changes.
                float forecourtZ = -106f + MathF.Sin(local.X * 0.043f) * 1.8f;
                // The X term is scaled by 64² but the Y term only by 64. At X 32 and Y 4 off the
                // centre line this gives sqrt(0.25 + 0.25) ≈ 0.71, which is the top - 2 band.
                float ellipse = MathF.Sqrt(local.X * local.X / (64f * 64f) + (local.Y - forecourtZ) * (local.Y - forecourtZ) / 64f);
                if (ellipse >= 1.25f) continue;
                var stud = World.Landscape.CellAt(x, z);
                if (stud.Water > stud.Height || !World.Landscape.InBuildArea(target.X, target.Y)
                    || World.Roads.Network.RoadAt(target.X, target.Y, out _)) continue;
                int top = (int)MathF.Round(set.Position.Y) - 2;
                // Terraces step down toward the middle: below 0.65 the cell sits three under top,
                // below 1 water is set at top, and below 1.12 the ground becomes sand.
                int level = ellipse < 0.65f ? top - 3
                    : ellipse < 0.85f ? top - 2
                    : ellipse < 1f ? top - 1 : top;
                var low = new Vector3(target.X - 1f, Math.Min(level, stud.Height), target.Y - 1f);
                var high = new Vector3(target.X + 1f, Math.Max(level, stud.Height) + 8, target.Y + 1f);
                if (World.OverlapsRealTown(low, high) || World.PartWorld.OverlapsAabbExcept(low, high, World.PartsTerrainSource.IsLandscapePart))
                    continue;
                edit.Set(x, z, level, ellipse < 1.12f ? CityGround.Sand : CityGround.Grass, ellipse < 1f ? top : -1);
        }
        // Each loop corner cell is set one below plot height with its water cleared.
        foreach (var corner in corners)
        {
            int cx = (int)MathF.Floor(corner.X / 2f), cz = (int)MathF.Floor(corner.Y / 2f);
            var stud = World.Landscape.CellAt(cx, cz);
            edit.Set(cx, cz, (int)MathF.Round(set.Position.Y) - 1, stud.Ground, -1);
        }
        // `made` is non-empty here because of the earlier return. A road bed is laid for each new
        // road that shares a lane with the first new road within 5 units.
        foreach (var road in made.Where(roadOpsChanged))
        {
            var pts = CityRoadNetwork.Flatten(road);
            edit.RoadBed(pts[0].X, pts[0].Y, pts[^1].X, pts[^1].Y, CityRoadNetwork.HalfWidth(in road, World.CustomLandscape));
        }
        foreach (var course in links)
        {
            float length = 0f;
            for (int i = 1; i < course.Length; i++) length += Vector2.Distance(course[i - 1], course[i]);
            // Each link ramps from one below plot height to the height of the landscape cell at
            // its far end.
            int from = (int)MathF.Round(set.Position.Y) - 1;
            int to = World.Landscape.Cell((int)course[^1].X, (int)course[^1].Y).Height;
            float before = 0f;
            for (int i = 1; i < course.Length; i++)
            {
                var a = course[i - 1];
                var b = course[i];
                var offset = b - a;
                float lengthSquared = offset.LengthSquared();
                float spanLength = MathF.Sqrt(lengthSquared);
                for (int z = (int)MathF.Floor((Math.Min(a.Y, b.Y) - wallHalf) / 2f);
                     z <= (int)MathF.Ceiling((Math.Max(a.Y, b.Y) + wallHalf) / 2f); z++)
                for (int x = (int)MathF.Floor((Math.Min(a.X, b.X) - wallHalf) / 2f);
                     x <= (int)MathF.Ceiling((Math.Max(a.X, b.X) + wallHalf) / 2f); x++)
                {
                    var target = new Vector2(x * 2f + 1f, z * 2f + 1f);
                    // `along` is the clamped projection of the cell centre onto the segment, so
                    // `distance` is the gap to the nearest point of the segment.
                    float along = lengthSquared > 0 ? Math.Clamp(Vector2.Dot(target - a, offset) / lengthSquared, 0f, 1f) : 0f;
                    float distance = Vector2.Distance(target, a + offset * along);
                    if (distance > wallHalf) continue;
                    var local = replan(target);
                    // Inside the local box (±72 X, -82 to 72 Y) a link stays level. Elsewhere it
                    // ramps over its path length, starting 11 units in and spanning length - 19.
                    // For length 60, from 9, to 19 and 30 units along: (30 - 11) / 41 ≈ 0.46, so
                    // the level is 14.
                    int level = local.X is >= -72f and <= 72f && local.Y is >= -82f and <= 72f ? from
                        : (int)MathF.Round(from + (to - from) * Math.Clamp((before + along * spanLength - 11f)
                            / Math.Max(1f, length - 19f), 0f, 1f));
                    var oldStud = World.Landscape.CellAt(x, z);
                    // Road cells get the ramp level with water cleared, and asphalt within 5.25
                    // units of the line. Shoulder cells differing by more than 1 are pulled to one
                    // step off the road level, toward their old height.
                    if (distance <= roadHalf + 1f)
                        edit.Set(x, z, level, distance < 5.25f ? CityGround.Asphalt : oldStud.Ground, -1);
                    else if (Math.Abs(oldStud.Height - level) > 1)
                        edit.Set(x, z, level + Math.Sign(oldStud.Height - level), oldStud.Ground, oldStud.Water);
                }
                // `before` carries the distance already covered, so the ramp continues across
                // segment joints.
                before += spanLength;
            }
        }

        // The world is refreshed from the edit's dirty regions before the edit is committed to
        // history.
        World.ApplyLandscape(edit.DirtyRegions);

        var history = edit.Commit();
        var adjacentGreen = new List<CityProp>();
        // Greenery is cleared along every new road over twice its half-width.
        foreach (var road in made)
        {
            var points = CityRoadNetwork.Flatten(road).Select(p => new Vector3(p.X, 0f, p.Y)).ToList();
            adjacentGreen.AddRange(CityClearGreenAlong(points, CityRoadNetwork.HalfWidth(in road, World.CustomLandscape) * 2f));
        }
        // This call passes the new roads; a non-empty repair reason overrides any earlier reason.
        TryRepairFarmSceneJunction(set, made, out _, out var repairReason);
        if (repairReason.Length > 0) reason = repairReason;
        var action = new CityRoadsAction(made.ToArray(), Array.Empty<CityPlaza>(), true) { Label = "wegen van de Molenvelden aangesloten" };
        // The land history is attached only when the commit recorded any regions.
        CityPush(CityWithGreen(adjacentGreen.ToArray(), CityWithLand(history.Regions.Count > 0 ? history : null, action)));
        added = made.Count;
        return true;

        bool roadOpsChanged(CityRoad road) => SameLane(road, made[0], 5f);

        // A target that is open and has a straight open path from its nearest corner is snapped to
        // studs through that path. Any other target is the plain offset from the plot centre.
        Vector2 replan(Vector2 target) => UnreachableOpen(target) && TrySmoothPath(target, out var path)
            ? ClosestOnPath(target, CityStudRoute(path)) : target - center;

        // The route is snapped to studs, and both its ends must be open. The sum of yard distances
        // over its points must not exceed maximumDirect. Then a fixed three-point probe on the
        // positive-X side is flood-filled from its last point: the first and last probe cells must
        // keep their own yard distance, and the middle cell must record a smaller one.
        bool EvidenceFrontage(Vector2[] pts, float maximumDirect)
        {
            var paved = CityStudRoute(pts);
            if (!UnreachableOpen(paved[0]) || !UnreachableOpen(paved[^1])) return false;
            float span = 0f;
            foreach (var point in paved) span += DistanceToFarmscape(point);
            if (span > maximumDirect) return false;
            var direct = CityStudRoute(new[] { World.FlatPoint(center, 61, -25), World.FlatPoint(center, 104, -25), World.FlatPoint(center, 104, 32f) });
            return TryReachOpen(direct[^1], out var distances)
                && distances.TryGetValue(ArmIndex(direct[0]), out float sealed0) && Math.Abs(sealed0 - DistanceToFarmscape(direct[0])) < 0.01f
                && distances.TryGetValue(ArmIndex(direct[1]), out float sealed1) && sealed1 < DistanceToFarmscape(direct[1])
                && distances.TryGetValue(ArmIndex(direct[2]), out float sealed2) && Math.Abs(sealed2 - DistanceToFarmscape(direct[2])) < 0.01f;
        }

        // Built in stud coordinates with Id 0, the same value that marks no match in the loop
        // search above.
        CityRoad StreetRoad(Vector2 a, Vector2 b) =>
            new(0, CityRoadKind.Street, CityRoadShape.Line, CityStud(a.X), CityStud(a.Y), CityStud(b.X), CityStud(b.Y), 0, 0, false);

        // Two roads share a lane when both ends lie within the tolerance of each other's ends, in
        // either direction.
        static bool SameLane(CityRoad a, CityRoad b, float tolerance = 1f)
        {
            // Ends are stored in studs; halving them puts them in the units of the tolerance,
            // which is compared squared.
            var a0 = new Vector2(a.X0, a.Z0) * 0.5f; var a1 = new Vector2(a.X1, a.Z1) * 0.5f;
            var b0 = new Vector2(b.X0, b.Z0) * 0.5f; var b1 = new Vector2(b.X1, b.Z1) * 0.5f;
            float t = tolerance * tolerance;
            return a.Kind == b.Kind && a.Shape == b.Shape &&
                (Vector2.DistanceSquared(a0, b0) <= t && Vector2.DistanceSquared(a1, b1) <= t ||
                 Vector2.DistanceSquared(a0, b1) <= t && Vector2.DistanceSquared(a1, b0) <= t);
        }

        // Distance from a point to the farm yard, which reaches 72 to either side of the centre
        // and from 122 before it to 72 behind it.
        float DistanceToFarmscape(Vector2 point)
        {
            // Example: local (80, -130) lies 8 past the side and 8 past the front, so the distance
            // is sqrt(128) ≈ 11.3.
            var local = point - center;
            float side = Math.Max(0f, Math.Abs(local.X) - 72f);
            float pastWall = Math.Max(0f, Math.Max(-122f - local.Y, local.Y - 72f));
            return MathF.Sqrt(side * side + pastWall * pastWall);
        }

        // Open ground: inside the build area, dry, and free of roads and town buildings.
        bool UnreachableOpen(Vector2 point)
        {
            var land = World.Landscape;
            if (land == null || !land.InBuildArea(point.X, point.Y)) return false;
            var cell = land.Cell((int)point.X, (int)point.Y);
            if (cell.Water > cell.Height || World.Roads.Network.RoadAt(point.X, point.Y, out _)) return false;
            // The probe box spans 1 unit around the point, from just above the cell top to 4.8
            // above it.
            return !World.OverlapsRealTown(new Vector3(point.X - 1f, cell.Height + 0.05f, point.Y - 1f), new Vector3(point.X + 1f, cell.Height + 4.8f, point.Y + 1f));
        }

        // Every point of a route moved to the middle of its stud, repeated studs dropped.
        static Vector2[] CityStudRoute(Vector2[] points)
        {
            var route = new List<Vector2>(points.Length);
            foreach (var point in points)
            {
                // Only consecutive duplicates are dropped, so a route that revisits a stud keeps
                // both visits.
                var stud = new Vector2(CityStudMiddle(point.X), CityStudMiddle(point.Y));
                if (route.Count == 0 || route[^1] != stud) route.Add(stud);
            }
            return route.ToArray();
        }

        // A straight open-ground path from the nearest loop corner to the target, checked every
        // 2 units.
        bool TrySmoothPath(Vector2 target, out Vector2[] path)
        {
            // Samples are taken every 2 units strictly between the ends, so the corner and target
            // themselves are not tested here.
            var start = corners.OrderBy(c => Vector2.DistanceSquared(c, target)).First();
            path = new[] { start, target };
            float length = Vector2.Distance(start, target);
            for (float along = 2f; along < length; along += 2f)
                if (!UnreachableOpen(Vector2.Lerp(start, target, along / length))) return false;
            return true;
        }

        // The point of a path nearest the target, relative to the plot centre.
        Vector2 ClosestOnPath(Vector2 target, Vector2[] path)
        {
            var best = path[0];
            for (int i = 1; i < path.Length; i++)
            {
                var point = ClosestOnSegment(target, path[i - 1], path[i]);
                if (Vector2.DistanceSquared(point, target) < Vector2.DistanceSquared(best, target)) best = point;
            }
            return best - center;
        }

        // A route may not cross the town's buildings.
        bool ClearOfLiveTown(Vector2[] pts)
        {
            for (int i = 1; i < pts.Length; i++)
            {
                float length = Vector2.Distance(pts[i - 1], pts[i]);
                // Sampling starts at each segment's first point. Every sample tests a box of
                // roadHalf on each side, from just above ground to 4.8 above it.
                for (float along = 0f; along <= length; along += 2f)
                {
                    var point = length > 0f ? Vector2.Lerp(pts[i - 1], pts[i], along / length) : pts[i];
                    float ground = CityGroundTop(point.X, point.Y);
                    if (World.OverlapsRealTown(new Vector3(point.X - roadHalf, ground + 0.05f, point.Y - roadHalf),
                        new Vector3(point.X + roadHalf, ground + 4.8f, point.Y + roadHalf))) return false;
                }
            }
            return true;
        }

        // Grid cells are the 2-unit landscape cells.
        static int ArmIndex(Vector2 point) => ((int)MathF.Floor(point.X / 2f) << 14) ^ (int)MathF.Floor(point.Y / 2f);

        // Spreads over open ground from a start cell, nearest cells first. Each cell keeps the
        // smallest farm distance met on the way to it, so a cell reached along the yard wall
        // scores lower than its own distance.
        bool TryReachOpen(Vector2 start, out Dictionary<int, float> distances)
        {
            // Returns false with an empty map when the start is not open. The spread stops once
            // 20000 cells are recorded, and it ignores cells more than 320 units from the start.
            distances = new Dictionary<int, float>();
            if (!UnreachableOpen(start)) return false;
            var open = new Queue<(Vector2 Point, float Value)>();
            float first = DistanceToFarmscape(start);
            distances[ArmIndex(start)] = first;
            open.Enqueue((start, first));
            while (open.Count > 0 && distances.Count < 20000)
            {
                var item = open.Dequeue();
                foreach (var step in new[] { new Vector2(2f, 0f), new Vector2(-2f, 0f), new Vector2(0f, 2f), new Vector2(0f, -2f) })
                {
                    var next = item.Point + step;
                    int key = ArmIndex(next);
                    if (distances.ContainsKey(key) || Vector2.Distance(next, start) > 320f) continue;
                    // The yard itself counts as open, so the walk may run along its wall.
                    float own = DistanceToFarmscape(next);
                    if (own > 0f && !UnreachableOpen(next)) continue;
                    // The value only falls along a path. Arriving from a cell valued 3 at a cell
                    // whose own distance is 5 stores 3.
                    float value = Math.Min(item.Value, own);
                    distances[key] = value;
                    open.Enqueue((next, value));
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Returns false and leaves the camera alone unless the city view is open.
    /// </summary>
    public bool DebugCityView(float x, float z, float zoom, float yaw, float tilt)
    {
        if (_city is not { Open: true })
            return false;
        _city.Camera.JumpView(x, z, zoom, yaw, tilt);
        return true;
    }

    public long CityStreetRevision
    {
        get
        {
            var landscape = World.Landscape;
            if (landscape == null)
                return 0L;
            // The sum changes whenever any of the three revisions moves. The leading 1 keeps it
            // apart from the 0 returned without a landscape when all revisions are zero.
            return 1L + landscape.Revision + (World.Roads?.Revision ?? 0L) + (World.Scenery?.Revision ?? 0L);
        }
    }

    /// <summary>
    /// Layout after the header: per stroke, kind, closed flag, two half-widths, walk width, point
    /// count, then xyz triples. Per junction, x, z, arm count and six values per arm. Per plaza,
    /// kind, low x and z, high x and z, then height. Per prop, kind, x, y, z and turn.
    /// </summary>
    public float[] CityStreetMap(Func<Vector3, Vector3> place)
    {
        // Header: format, stroke count, junction count, plaza count, prop count.
        var values = new List<float>(4096) { 1f, 0f, 0f, 0f, 0f };
        var roads = World.Roads;
        var network = roads?.Network;
        if (network != null)
        {
            float total = 0f;
            foreach (var stroke in network.Strokes) total += stroke.Length;
            // The sampling step is at least 4 units and grows with total length to keep the sample
            // count bounded. A 400000-unit network samples about every 8.3 units, and each segment
            // gets at least one sample.
            float step = MathF.Max(4f, total / 48000f);
            foreach (var stroke in network.Strokes)
            {
                values.Add((byte)stroke.Road.Kind);
                values.Add(stroke.Closed ? 1f : 0f);
                values.Add(stroke.HalfRoad);
                values.Add(stroke.HalfAll);
                values.Add(stroke.WalkStuds * 0.5f);
                // Placeholder overwritten with the real point count once the stroke's samples are
                // written.
                int countAt = values.Count;
                values.Add(0f);
                int points = 0;
                void Point(Vector2 o)
                {
                    var placed = place(new Vector3(o.X, CityLandTop(o.X, o.Y), o.Y));
                    values.Add(placed.X);
                    values.Add(placed.Y);
                    values.Add(placed.Z);
                    points++;
                }
                Point(stroke.Points[0]);
                for (int i = 1; i < stroke.Points.Length; i++)
                    for (int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(stroke.Points[i - 1], stroke.Points[i]) / step)), n = 1; n <= steps; n++)
                        Point(Vector2.Lerp(stroke.Points[i - 1], stroke.Points[i], (float)n / steps));
                values[countAt] = points;
                values[1]++;
            }
            foreach (var (at, arms) in network.Junctions)
            {
                // Junctions are placed at height 0, and only X and Z are written.
                var placed = place(new Vector3(at.X, 0f, at.Y));
                values.Add(placed.X);
                values.Add(placed.Z);
                values.Add(arms.Length);
                foreach (var arm in arms)
                {
                    values.Add(arm.Stroke);
                    values.Add(arm.S);
                    values.Add(arm.Sign);
                    values.Add(arm.Trim);
                    values.Add(arm.CrossingFrom);
                    values.Add(arm.CrossingTo);
                }
                values[2]++;
            }
            foreach (var plaza in roads.Plazas)
            {
                // Plaza height comes from the land top at the plaza's centre; the stud sums times
                // 0.25 give the average in world units.
                var low = place(new Vector3(plaza.X0 * 0.5f, CityLandTop((plaza.X0 + plaza.X1) * 0.25f, (plaza.Z0 + plaza.Z1) * 0.25f), plaza.Z0 * 0.5f));
                var high = place(new Vector3(plaza.X1 * 0.5f, 0f, plaza.Z1 * 0.5f));
                values.Add((byte)plaza.Kind);
                values.Add(low.X);
                values.Add(low.Z);
                values.Add(high.X);
                values.Add(high.Z);
                values.Add(low.Y);
                values[3]++;
            }
        }
        var scenery = World.Scenery;
        if (scenery != null)
        {
            foreach (var prop in scenery.All)
            {
                bool streetFurniture = prop.Kind is CityPropKind.Lantern or CityPropKind.Bench;
                if (!streetFurniture) continue;
                // At most 4096 lanterns and benches are written; other props are skipped without
                // counting.
                if (values[4] >= 4096f) break;
                float studX = prop.StudX * 0.5f, studZ = prop.StudZ * 0.5f;
                // A prop with a plate height uses it scaled by 0.2; otherwise it sits on the land
                // top plus the road lift at its position, also scaled by 0.2.
                var placed = place(new Vector3(studX,
                    prop.PlateY >= 0 ? prop.PlateY * 0.2f : CityLandTop(studX, studZ) + (roads?.Lift(studX, studZ) ?? 0) * 0.2f,
                    studZ));
                values.Add((byte)prop.Kind);
                values.Add(placed.X);
                values.Add(placed.Y);
                values.Add(placed.Z);
                values.Add(prop.Turn);
                values[4]++;
            }
        }
        return values.ToArray();
    }
}
