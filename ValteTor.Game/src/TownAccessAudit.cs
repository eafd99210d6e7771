/*
 * Audits whether town buildings can be walked into by driving the shared simulation `_sim` frame
 * by frame at 30 Hz and watching where the player's feet end up. Each walk follows the same order:
 * shut every door, place the player, let six frames settle, learn the turn sign, then steer with a
 * clamped LookYaw multiplied by `_yawSign`, stopping early when the feet stop moving.
 * Breadth-first searches over a Pass's floor arrays (FStart/FCount index each cell's floors in FY,
 * Reached, FCrouch) produce floor paths that FollowPath can walk. WriteMap renders the same passes
 * as a text floor map, and NearestGap and Simplify describe or thin out results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    internal sealed partial class TownAccessAudit
    {
        /// <summary>
        /// Walks straight at a building's door from a reached floor a few metres out. The result says whether the
        /// approach passed, whether what went wrong is a fault to report, and why.
        /// </summary>
        private (bool passed, bool faulty, string why) StraightApproach(Grid g, Pass shut, int building, int[] leaves, Vector3 outward)
        {
            // The door boxes come from the building's model, in model space; each one is rotated
            // by the building's quarter turns and offset by its world position below.
            var plan = BrickRealTownPlan.Buildings[building];
            var origin = BrickRealTownPlan.WorldPosition(plan);
            var doors = World.RealTownModelDoors[plan.Model];
            // Start the bounds inverted, so the first leaf's corners replace them.
            var leafMin = new Vector3(float.MaxValue);
            var leafMax = new Vector3(float.MinValue);
            foreach (int leaf in leaves)
            {
                // A leaf handle's remainder by 1024 indexes the model's doors. Rotation can swap a
                // box's min and max corners, so both corners are folded into the running bounds.
                var door = doors[leaf % 1024];
                var a = BrickPartPlacement.Rotate(door.Min, plan.QuarterTurns) + origin;
                var b = BrickPartPlacement.Rotate(door.Max, plan.QuarterTurns) + origin;
                leafMin = Vector3.Min(leafMin, Vector3.Min(a, b));
                leafMax = Vector3.Max(leafMax, Vector3.Max(a, b));
            }
            // The centre sits at the bottom of the leaves and in the middle of them horizontally.
            var centre = new Vector3((leafMin.X + leafMax.X) * 0.5f, leafMin.Y, (leafMin.Z + leafMax.Z) * 0.5f);
            // For an axis-aligned outward such as (0,0,1), across becomes (1,0,0), the horizontal
            // axis along the door face; Abs keeps halfWidth positive.
            var across = new Vector3(MathF.Abs(outward.Z), 0f, MathF.Abs(outward.X));
            float halfWidth = Vector3.Dot(leafMax - leafMin, across) * 0.5f;
            // depth is how thick the leaves are along the outward direction.
            float depth = MathF.Abs(Vector3.Dot(leafMax - leafMin, outward));
            // Signed horizontal distance in front of the door centre along outward; negative means
            // past the door plane. Example: outward (0,0,1), centre z 10, feet z 13 gives 3.
            float Out(Vector3 at) => (at.X - centre.X) * outward.X + (at.Z - centre.Z) * outward.Z;

            Vector3? spot = null;
            // Tries 6, 5.5, … down to 2.5 m out, keeping the first cell that has a usable floor;
            // half the depth is added so the distance counts from the door face.
            for (float distance = 6f; distance >= 2.5f && !spot.HasValue; distance -= 0.5f)
            {
                var probe = centre + outward * (distance + depth * 0.5f);
                int cell = g.CellAt(probe.X, probe.Z);
                if (cell < 0)
                    continue;
                for (int f = shut.FStart[cell]; f < shut.FStart[cell] + shut.FCount[cell]; f++)
                {
                    // The floor must be reached with the doors shut, must be standable (neither
                    // crouch nor swim), and must lie between 3 m below and 0.3 m above the leaf
                    // bottom.
                    if (shut.Reached[f] != 0 && !shut.FCrouch[f] && !shut.FSwim[f]
                            && shut.FY[f] <= centre.Y + 0.3f && shut.FY[f] >= centre.Y - 3f)
                    {
                        spot = new Vector3(probe.X, shut.FY[f], probe.Z);
                        break;
                    }
                }
            }
            // With no such floor in front there is nothing to walk, so the door counts as passed
            // and is not reported.
            if (!spot.HasValue)
                return (true, false, "");
            var start = spot.Value;

            // Shut doors first so a leaf left open by an earlier walk can't make the approach
            // pass; the six frames let the player land before steering.
            CloseAllDoors();
            // Faces back along outward, toward the door; Atan2(x, z) matches the (sin, cos)
            // heading used elsewhere.
            float yaw = MathF.Atan2(-outward.X, -outward.Z);
            Place(start, yaw);
            for (int i = 0; i < 6; i++)
                _sim.Update(default, 1f / 30f);
            ProbeYaw();

            // Frame budget: the distance plus 1 m at 4.5 m/s and 30 frames per second, doubled,
            // plus 45 frames. Example: 5.5 m out gives (6.5 / 4.5 × 60) = 86, so 131 frames.
            int frames = (int)((Out(start) + 1f) / 4.5f * 30f * 2f) + 45;
            var previous = Feet();
            int stuckFrames = 0;
            string through = null;
            bool opened = false;
            for (int f = 0; f < frames; f++)
            {
                // Turns at most 0.6 rad per frame toward the door while always pressing forward.
                _sim.Update(new FrameInput { MoveF = 1f, LookYaw = Math.Clamp(Wrap(yaw - _sim.Camera.Yaw), -0.6f, 0.6f) * _yawSign }, 1f / 30f);
                var now = Feet();
                float past = Out(now);
                // stillShut holds only while none of the leaves is open; opened latches once any
                // of them opens.
                bool stillShut = leaves.All(leaf => !_sim.World.IsRealTownDoorOpen(leaf / 1024, leaf % 1024));
                opened |= !stillShut;
                bool overlaps = DoorCrossingOverlapsBody(now.Y, _sim.Player.BodyHeight, leafMin.Y, leafMax.Y);
                // The first frame where the feet are more than 5 cm past a thin (at most 0.6 m)
                // door whose leaves are all shut, the body overlaps the leaf's height, the feet
                // are 0.1 m inside its width and more than 1 m below its top is recorded as
                // walking through it.
                if (through == null && stillShut && overlaps && depth <= 0.6f && past < -0.05f
                        && MathF.Abs(Vector3.Dot(now - centre, across)) < halfWidth - 0.1f && now.Y < leafMax.Y - 1f)
                    through = $"walked through the shut door {past:0.00} m past it (feet {now.Y - _traceOrigin.Y:0.00}, leaf bottom {leafMin.Y - _traceOrigin.Y:0.00} m)";
                // Once 0.6 m plus half the depth inside, the walk ends. If the body no longer
                // spans the leaf heights, the player went under a raised doorway: a failure, but
                // not a fault.
                if (past <= -0.6f - depth * 0.5f)
                {
                    if (!overlaps)
                        return (false, false, $"straight approach passes below the raised doorway (feet {now.Y - _traceOrigin.Y:0.00}, leaf bottom {leafMin.Y - _traceOrigin.Y:0.00} m)");
                    return (through == null, through != null, through ?? "");
                }
                // Moving less than 1 mm a frame (1e-6 squared) for 24 frames in a row ends the
                // walk early.
                if (Vector3.DistanceSquared(now, previous) < 1e-6f)
                {
                    if (++stuckFrames >= 24)
                        break;
                }
                else stuckFrames = 0;
                previous = now;
            }

            var after = Feet();
            // At the door means the feet are within 0.7 m of its face and within 1.2 m of its
            // bottom in height.
            bool atDoor = Out(after) - depth * 0.5f <= 0.7f && MathF.Abs(after.Y - centre.Y) <= 1.2f;
            // Reaching the door and seeing it open counts as a pass even though the frame budget
            // ran out before the player got through.
            if (through == null && opened && atDoor)
                return (true, false, "");
            // Probes from the feet toward the door; hard says whether what stands there is solid.
            string ahead = BlockersAhead(after, after - outward, out bool hard);
            // On steps: nothing solid ahead, the feet rose at least 0.4 m from the start, yet they
            // are still more than 0.3 m below the leaf bottom.
            bool onSteps = !hard && after.Y - start.Y >= 0.4f && after.Y < centre.Y - 0.3f;
            string why = through != null ? through
                : atDoor ? "did not open when walked into"
                : onSteps ? "stuck on the steps"
                : "something stands before it";
            // && binds tighter than ||: a fault is walking through, standing at the door with
            // nothing solid in the way, or sticking on steps. A solid blocker short of the door
            // alone is a failure but not a fault.
            bool faulty = through != null || atDoor && !hard || onSteps;
            return (false, faulty, why + $": stopped {Out(after) - depth * 0.5f:0.0} m before it, {after.Y - start.Y:0.0} of {centre.Y - start.Y:0.0} m up, from {Out(start) - depth * 0.5f:0.0} m out; ahead: {(ahead == "" ? "nothing (a gap or an edge)" : ahead)}");
        }

        /// <summary>Whether the leaf's boxes in the model fill at least six tenths of the door's height and of its width.</summary>
        private static bool LeafSolid(string model, World.RealTownDoor door)
        {
            // Returns false when there is no box table, the model has no boxes, or the door names
            // none.
            if (World.RealTownModelBoxes == null || !World.RealTownModelBoxes.TryGetValue(model, out var leafBoxes)
                    || door.Boxes.Length == 0)
                return false;
            var leafMin = new Vector3(float.MaxValue);
            var leafMax = new Vector3(float.MinValue);
            // Unions the leaf's boxes in unrotated model space, the same space as door.Min and
            // door.Max.
            foreach (int box in door.Boxes)
            {
                leafMin = Vector3.Min(leafMin, leafBoxes[box].Item1);
                leafMax = Vector3.Max(leafMax, leafBoxes[box].Item2);
            }
            var span = door.Max - door.Min;
            var extent = leafMax - leafMin;
            // Using the wider horizontal axis of both boxes avoids knowing which way the door
            // faces. Example: a 1 × 2.2 m doorway with a 0.7 × 2.0 m leaf gives 2.0 ≥ 1.32 and 0.7
            // ≥ 0.6, so true.
            return extent.Y >= span.Y * 0.6f && MathF.Max(extent.X, extent.Z) >= MathF.Max(span.X, span.Z) * 0.6f;
        }

        /// <summary>
        /// Why the browser would refuse the town's collision file, or null when the file is missing or small enough.
        /// </summary>
        public static string BrowserColliderProblem()
        {
            long bytes = World.RealTownColliderBytes;
            // A negative size is treated as no file.
            if (bytes < 0)
                return null;
            // World.RealTownColliderSizeAccepted makes the decision; the size is shown in MB of
            // 1048576 bytes.
            if (!World.RealTownColliderSizeAccepted(bytes))
                return $"realtown-colliders.bin is {bytes / 1048576.0:0.0} MB; the browser refuses more than 96 MB and its whole town would be walk-through, without doors";
            return null;
        }

        /// <summary>
        /// Walks forward for a fixed time from a point in building-local X,Z along a heading given
        /// in the building's frame. Returns where it stopped, the highest climb above the starting
        /// ground, what is ahead, the first closed door it overlapped, and whether any door opened.
        /// </summary>
        private (Vector3 stopped, float gained, string blocked, string closed, bool opened) WalkStraight(
            int building, Vector2 local, float yawDegrees, float seconds, bool log)
        {
            CloseAllDoors();
            // 0° heads along +Z and 90° along +X; the heading is turned with the building, so
            // local headings follow the building's rotation.
            float rad = yawDegrees * MathF.PI / 180f;
            var heading = new Vector3(MathF.Sin(rad), 0f, MathF.Cos(rad));
            var turned = BrickPartPlacement.Rotate(heading, BrickRealTownPlan.Buildings[building].QuarterTurns);
            float yaw = MathF.Atan2(turned.X, turned.Z);

            var feet = ToWorld(building, new Vector3(local.X, 0f, local.Y));
            // Finds the supporting height in a 0.5 m square, searching from 4 m above to 8 m
            // below; without support it keeps the local height.
            float ground = _sim.World.PartSupportHeight(
                    new Vector2(feet.X - 0.25f, feet.Z - 0.25f), new Vector2(feet.X + 0.25f, feet.Z + 0.25f),
                    feet.Y + 4f, feet.Y - 8f) is { } landed ? landed : feet.Y;
            feet.Y = ground;
            Place(feet, yaw);
            for (int i = 0; i < 6; i++)
                _sim.Update(default, 1f / 30f);
            ProbeYaw();

            float high = Feet().Y;
            string closed = null;
            bool opened = false;
            // A door counts as opened when the number of open doors grows above the count taken
            // after the doors were shut.
            int openedBefore = _sim.World.OpenRealTownDoors.Count();
            var previous = Feet();
            int stuckFrames = 0;
            // Runs seconds × 30 frames, truncated.
            for (int f = 0; f < (int)(seconds * 30f); f++)
            {
                float turn = Wrap(yaw - _sim.Camera.Yaw);
                _sim.Update(new FrameInput { MoveF = 1f, LookYaw = Math.Clamp(turn, -0.6f, 0.6f) * _yawSign }, 1f / 30f);
                var now = Feet();
                high = MathF.Max(high, now.Y);
                if (_sim.World.OpenRealTownDoors.Count() > openedBefore)
                    opened = true;
                // Only the first overlap with a closed door is kept, reported in building-local
                // X,Z.
                if (closed == null && ClosedDoorOverlap(now) is string overlap)
                    closed = $"{overlap} at {ToLocal(building, now).X:0.00},{ToLocal(building, now).Z:0.00}";
                if (log && f % 5 == 0)
                    Log($"    walk f{f} local ({ToLocal(building, now).X:0.00},{now.Y - ground:0.00},{ToLocal(building, now).Z:0.00}) ground {_sim.Player.OnGround} crouch {_sim.Player.Crouching} doors open {_sim.World.OpenRealTownDoors.Count()}");
                // Twenty frames without movement end the walk early.
                if (Vector3.DistanceSquared(now, previous) < 1e-6f)
                {
                    if (++stuckFrames >= 20)
                        break;
                }
                else stuckFrames = 0;
                previous = now;
            }
            var after = Feet();
            // Probes one heading vector beyond the stopping point.
            string ahead = BlockersAhead(after, after + turned, out _);
            if (log)
                Log($"  walk from {local.X:0.00},{local.Y:0.00} yaw {yawDegrees:0}: stopped at local ({ToLocal(building, after).X:0.00},{after.Y - ground:0.00},{ToLocal(building, after).Z:0.00}), climbed {high - ground:0.00} m; ahead: {(ahead == "" ? "nothing" : ahead)}{(closed != null ? "; THROUGH a closed door: " + closed : "")}{(opened ? "; a door opened" : "")}");
            // gained is the highest height reached above the ground, not the height where the walk
            // ended.
            return (after, high - ground, ahead, closed, opened);
        }

        /// <summary>
        /// Draws a building's floor as text, a character per cell: door leaves as digits, the main room as m, other
        /// rooms as r, crouch spots as c (upper case where the open pass does not reach them), floors reached with the
        /// doors shut as '.', floors only reached with them open as ',', and the rest as '?', ' ' or '#'.
        /// </summary>
        private void WriteMap(Grid g, Pass shut, Pass open, int[] roomOf, int main, World.RealTownDoor[] doors, string file, TownAccessRow row)
        {
            var plan = BrickRealTownPlan.Buildings[g.Building];
            var origin = BrickRealTownPlan.WorldPosition(plan);
            // Draws the main room's floor height, or 0.2 m above ground when there is no main
            // room.
            float level = g.Ground + (main >= 0 ? row.MainFloor : 0.2f);
            var map = new StringBuilder($"{plan.Model} #{g.Building} at {plan.X},{plan.Z} turns {plan.QuarterTurns}; level {level - g.Ground:0.0} m above the ground at {g.Ground:0.0}; x {g.X0 - origin.X:0.0}.. right, z {g.Z0 - origin.Z:0.0}.. down, {0.25f} m per char\n{row.Note}\n");
            // When that height is more than 1.2 m from 0.2 m above ground, a ground slice is drawn
            // too. Example: MainFloor 3.0 gives |3.0 − 0.2| = 2.8, so two slices.
            var levels = MathF.Abs(level - g.Ground - 0.2f) > 1.2f ? new[] { level, g.Ground + 0.2f } : new[] { level };
            foreach (float floor in levels)
            {
                map.Append($"-- {floor - g.Ground:0.0} m --\n");
                // Door cells are rebuilt per slice and only include doors reaching within 1.5 m of
                // it vertically.
                var doorCells = new Dictionary<int, char>();
                for (int d = 0; d < doors.Length; d++)
                {
                    var a = BrickPartPlacement.Rotate(doors[d].Min, plan.QuarterTurns) + origin;
                    var b = BrickPartPlacement.Rotate(doors[d].Max, plan.QuarterTurns) + origin;
                    var min = Vector3.Min(a, b);
                    var max = Vector3.Max(a, b);
                    if (max.Y < floor - 1.5f || min.Y > floor + 1.5f)
                        continue;
                    // Sampling every 0.125 m, half the 0.25 m cell, marks every cell the door box
                    // covers; a later door overwrites an earlier one in a shared cell, and indices
                    // wrap at ten.
                    for (float x = min.X; x <= max.X; x += 0.125f)
                        for (float z = min.Z; z <= max.Z; z += 0.125f)
                        {
                            int cell = g.CellAt(x, z);
                            if (cell >= 0)
                                doorCells[cell] = (char)('0' + d % 10);
                        }
                }
                for (int z = 0; z < g.NZ; z++)
                {
                    for (int x = 0; x < g.NX; x++)
                    {
                        // Cells are stored row by row: index = z × NX + x.
                        int cell = z * g.NX + x;
                        if (doorCells.TryGetValue(cell, out char mark))
                        {
                            map.Append(mark);
                            continue;
                        }
                        // Picks the open-pass floor nearest the slice height, within 1.2 m.
                        int best = -1;
                        for (int f = open.FStart[cell]; f < open.FStart[cell] + open.FCount[cell]; f++)
                        {
                            if (MathF.Abs(open.FY[f] - floor) <= 1.2f
                                    && (best < 0 || MathF.Abs(open.FY[f] - floor) < MathF.Abs(open.FY[best] - floor)))
                                best = f;
                        }
                        if (best < 0)
                        {
                            // Without a floor, the cell is ' ' when Free finds room for a body,
                            // else '#'.
                            map.Append(Free(open, cell, floor, BodyHigh) ? ' ' : '#');
                            continue;
                        }
                        bool reachedShut = false;
                        for (int f = shut.FStart[cell]; f < shut.FStart[cell] + shut.FCount[cell]; f++)
                        {
                            // The same floor in the shut pass is matched by height within 0.01 m.
                            if (MathF.Abs(shut.FY[f] - open.FY[best]) < 0.01f && shut.Reached[f] != 0)
                                reachedShut = true;
                        }
                        bool reached = open.Reached[best] != 0;
                        // Marks in order of priority: main room, other rooms, crouch spots, then
                        // floors reached with doors shut, floors reached only with them open, and
                        // unreached floors.
                        map.Append(roomOf[best] == main && main >= 0 ? (reached ? 'm' : 'M')
                            : roomOf[best] >= 0 ? (reached ? 'r' : 'R')
                            : open.FCrouch[best] ? (reached ? 'c' : 'C')
                            : reachedShut ? '.'
                            : reached ? ',' : '?');
                    }
                    map.Append('\n');
                }
            }
            // Creates the folder first; an existing map file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, map.ToString());
        }

        /// <summary>Breadth-first from every start floor to the first floor that meets the goal, never rising more than maxRise a step.</summary>
        private List<int> PathTo(Grid g, Pass p, Func<int, bool> goal, float maxRise)
        {
            // 0 is unvisited, -1 a start, anything else the floor it was reached from plus one.
            var from = new int[p.FY.Length];
            var queue = new Queue<int>();
            // Every start floor is seeded at once, so the path found begins at whichever start
            // lies fewest steps from a goal.
            for (int f = 0; f < p.FY.Length; f++)
            {
                if (IsStart(g, p, f))
                {
                    from[f] = -1;
                    queue.Enqueue(f);
                }
            }
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                // The goal is tested on dequeue, so a start that meets it yields a one-floor path.
                if (goal(f))
                {
                    var path = new List<int>();
                    int at = f;
                    while (at >= 0)
                    {
                        path.Add(at);
                        if (from[at] == -1)
                            break;
                        // Removing the plus-one offset recovers the previous floor; the offset
                        // keeps floor 0 distinct from unvisited.
                        at = from[at] - 1;
                    }
                    path.Reverse();
                    return path;
                }
                foreach (int cell in Neighbours(g, p.FCell[f]))
                {
                    int next = Move(p, f, cell);
                    // Only rises are limited; any drop is allowed. Starts hold −1, so they are
                    // never re-entered.
                    if (next >= 0 && from[next] == 0 && p.FY[next] - p.FY[f] <= maxRise)
                    {
                        from[next] = f + 1;
                        queue.Enqueue(next);
                    }
                }
            }
            // Null when no goal floor can be reached.
            return null;
        }

        /// <summary>Breadth-first from a floor to one at least 0.75 m inside the door, staying within reach of it.</summary>
        private List<int> ThroughDoor(Grid g, Pass p, int start, Vector3 centre, Vector3 outward, float reach)
        {
            // −1 marks the start for the walk back.
            var from = new Dictionary<int, int> { [start] = -1 };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                var at = g.Centre(p.FCell[f], p.FY[f]);
                // The goal lies at least 0.75 m behind the door plane, on the side away from
                // outward, and within 1.25 m of the leaf bottom.
                if ((at.X - centre.X) * outward.X + (at.Z - centre.Z) * outward.Z <= -0.75f && MathF.Abs(at.Y - centre.Y) <= 1.25f)
                {
                    var path = new List<int>();
                    for (int step = f; step >= 0; step = from[step])
                        path.Add(step);
                    path.Reverse();
                    return path;
                }
                foreach (int cell in Neighbours(g, p.FCell[f]))
                {
                    var near = g.Centre(cell, 0f);
                    // Neighbour cells must stay within reach of the door centre on both X and Z, a
                    // square rather than a circle.
                    if (MathF.Abs(near.X - centre.X) > reach || MathF.Abs(near.Z - centre.Z) > reach)
                        continue;
                    int next = Move(p, f, cell);
                    if (next >= 0 && !from.ContainsKey(next))
                    {
                        from[next] = f;
                        queue.Enqueue(next);
                    }
                }
            }
            return null;
        }

        /// <summary>Describes where a room comes closest to a reached floor outside it, and what stands between them.</summary>
        private string NearestGap(Grid g, Pass p, int[] roomOf, int room)
        {
            float best = float.MaxValue;
            int inside = -1;
            int outside = -1;
            // Compares the room's floors with reached floors that belong to no room.
            var roomFloors = Enumerable.Range(0, p.FY.Length).Where(f => roomOf[f] == room).ToList();
            var reachedFloors = Enumerable.Range(0, p.FY.Length).Where(f => p.Reached[f] != 0 && roomOf[f] < 0).ToList();
            if (reachedFloors.Count == 0)
                return "nothing round the building is reachable";
            // Only every fourth room floor and every third outside floor are tried, so the nearest
            // pair is approximate.
            foreach (int f in roomFloors.Where((_, i) => i % 4 == 0))
            {
                var a = g.Centre(p.FCell[f], p.FY[f]);
                foreach (int o in reachedFloors.Where((_, i) => i % 3 == 0))
                {
                    float distanceSquared = Vector3.DistanceSquared(a, g.Centre(p.FCell[o], p.FY[o]));
                    if (distanceSquared < best)
                    {
                        best = distanceSquared;
                        inside = f;
                        outside = o;
                    }
                }
            }
            // Empty when the room has no floors.
            if (inside < 0)
                return "";
            var roomAt = g.Centre(p.FCell[inside], p.FY[inside]);
            var outsideAt = g.Centre(p.FCell[outside], p.FY[outside]);
            // Reports the blockers in the cell midway between the two, at the higher of their
            // heights.
            int between = g.CellAt((roomAt.X + outsideAt.X) * 0.5f, (roomAt.Z + outsideAt.Z) * 0.5f);
            var origin = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[g.Building]);
            // Positions are relative to the building origin horizontally and to the ground
            // vertically.
            return $"nearest outside floor {MathF.Sqrt(best):0.0} m from the room (room at {roomAt.X - origin.X:0.0},{roomAt.Y - g.Ground:0.0},{roomAt.Z - origin.Z:0.0}, outside at {outsideAt.X - origin.X:0.0},{outsideAt.Y - g.Ground:0.0},{outsideAt.Z - origin.Z:0.0}); between: "
                + (between >= 0 ? Blockers(g, between, MathF.Max(roomAt.Y, outsideAt.Y)) : "?");
        }

        /// <summary>Keeps the ends of a path and the points where it turns, climbs or has run more than 3 m.</summary>
        private static List<Vector3> Simplify(List<Vector3> path)
        {
            // The path must have at least one point.
            var kept = new List<Vector3> { path[0] };
            for (int i = 1; i < path.Count - 1; i++)
            {
                var before = path[i] - path[i - 1];
                var after = path[i + 1] - path[i];
                // A turn is any change above 0.01 in the X or Z step; climb and run length are
                // measured from the last point kept, not the previous point.
                bool turns = MathF.Abs(before.X - after.X) > 0.01f || MathF.Abs(before.Z - after.Z) > 0.01f;
                bool climbs = MathF.Abs(path[i].Y - kept[kept.Count - 1].Y) > 0.2f;
                if (turns || climbs || Vector3.Distance(path[i], kept[kept.Count - 1]) > 3f)
                    kept.Add(path[i]);
            }
            // A one-point path stays one point.
            if (path.Count > 1)
                kept.Add(path[path.Count - 1]);
            return kept;
        }

        private Vector3 Feet() => _sim.Player.Position;

        private void Place(Vector3 at, float yaw)
        {
            // Spawning 5 cm up keeps the feet from starting inside the floor.
            _sim.Player.Spawn(at + new Vector3(0f, 0.05f, 0f));
            _sim.Player.Flying = false;
            var cam = Camera.Default;
            cam.Eye = at + new Vector3(0f, _sim.Player.EyeHeight, 0f);
            cam.Yaw = yaw;
            cam.Pitch = 0f;
            _sim.Camera = cam;
            _sim.Planetary.AdoptCompatibilityAction(1);
            _sim.Planetary.SyncCompatibility(1);
            // Asks the world to prepare a 96 m square around the spot before walking.
            _sim.World.EnsureArea((int)at.X - 48, (int)at.Z - 48,
                (int)at.X + 48, (int)at.Z + 48);
        }

        /// <summary>Shuts every door that is open.</summary>
        private void CloseAllDoors()
        {
            // Iterates a copy, so toggling doors can change the open set without disturbing the
            // loop.
            foreach (int handle in _sim.World.OpenRealTownDoors.ToArray())
            {
                // The quotient of a handle by 1024 is passed as the building and the remainder as
                // the door; only doors still open are toggled.
                if (_sim.World.IsRealTownDoorOpen(handle / 1024, handle % 1024))
                    _sim.World.ToggleRealTownDoor(handle, default, default);
            }
        }

        /// <summary>Angle difference folded into [-π, π].</summary>
        private static float Wrap(float a)
        {
            // IEEERemainder subtracts the nearest multiple of 2π, so 3π/2 becomes −π/2 and
            // steering turns the short way.
            a = MathF.IEEERemainder(a, 2f * MathF.PI);
            return a;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

        /// <summary>
        /// Steers the player along a path of points, sidestepping a few times when stuck. The result says whether
        /// the end was reached, where the player stopped, how far short, whether the door opened, what stood ahead and
        /// whether that was solid.
        /// </summary>
        private (bool arrived, Vector3 stopped, float left, bool opened, string ahead, bool hard) FollowPath(
            IReadOnlyList<Vector3> points, int building, int door)
        {
            // Latches once this door opens at any frame, even if it closes again.
            bool opened = false;
            void CheckDoor()
            {
                if (_sim.World.IsRealTownDoorOpen(building, door))
                    opened = true;
            }

            CloseAllDoors();
            // With a single point, the heading is taken to itself.
            Place(points[0], HeadingTo(points[0], points[Math.Min(1, points.Count - 1)]));
            for (int i = 0; i < 6; i++)
                _sim.Update(default, 1f / 30f);
            // Probes the turn direction once per audit: a 0.2 LookYaw nudge sets `_yawSign`. A
            // turn under 0.05 rad leaves it unprobed, so the next call tries again.
            if (!_yawProbed)
            {
                float before = _sim.Camera.Yaw;
                _sim.Update(new FrameInput { LookYaw = 0.2f }, 1f / 30f);
                float turned = Wrap(_sim.Camera.Yaw - before);
                if (MathF.Abs(turned) > 0.05f)
                {
                    _yawSign = MathF.Sign(turned);
                    _yawProbed = true;
                }
                Log($"(look probe: yaw {before:0.00} -> {_sim.Camera.Yaw:0.00}, sign {_yawSign})");
            }

            float length = 0f;
            for (int i = 1; i < points.Count; i++)
                length += Vector3.Distance(points[i - 1], points[i]);
            // Budget: path length at 4.5 m/s and 30 fps, times 1.8, plus 75 frames. Example: 10 m
            // gives 120 + 75 = 195.
            int frames = (int)(length / 4.5f * 30f * 1.8f) + 75;
            int next = 1;
            bool hardStop = false;
            int sidesteps = 0;
            if (Trace)
                Log("  path " + string.Join(" ", points.Select(p => $"({p.X - _traceOrigin.X:0.0},{p.Y - _traceOrigin.Y:0.0},{p.Z - _traceOrigin.Z:0.0})")));
            var last = Feet();
            int stalls = 0;
            var end = points[points.Count - 1];
            for (int f = 0; f < frames; f++)
            {
                var feet = Feet();
                // Advances the target while close: within 0.2 m when it is more than 0.25 m above
                // the feet, else 0.45 m, and only once the feet have climbed to within 0.25 m of
                // it; the last point is never skipped.
                while (next < points.Count - 1
                        && FlatDistance(feet, points[next]) < (points[next].Y > feet.Y + 0.25f ? 0.2f : 0.45f)
                        && feet.Y >= points[next].Y - 0.25f)
                    next++;
                // Arrival is within 0.5 m horizontally and 1.1 m vertically of the last point.
                if (FlatDistance(feet, end) < 0.5f && MathF.Abs(feet.Y - end.Y) < 1.1f)
                {
                    CheckDoor();
                    return (true, feet, 0f, opened, "", hardStop);
                }
                float turn = Wrap(HeadingTo(feet, points[next]) - _sim.Camera.Yaw);
                _sim.Update(new FrameInput
                {
                    MoveF = MathF.Abs(turn) < 0.7f ? 1 : 0,
                    LookYaw = Math.Clamp(turn, -0.6f, 0.6f) * _yawSign,
                    Jump = _sim.Player.Swimming,
                }, 1f / 30f);
                if (Trace && f % 5 == 0)
                    Log($"    f{f} feet ({feet.X - _traceOrigin.X:0.00},{feet.Y - _traceOrigin.Y:0.00},{feet.Z - _traceOrigin.Z:0.00}) -> #{next} yaw {_sim.Camera.Yaw:0.00} delta {turn:0.00} ground {_sim.Player.OnGround} crouch {_sim.Player.Crouching}");
                CheckDoor();
                // Progress is judged once every 30 frames, one simulated second.
                if (f % 30 != 29)
                    continue;

                var now = Feet();
                // Trace output lists what overlaps a body box at three short distances ahead.
                if (Trace && Vector3.Distance(now, last) < 0.15f)
                {
                    var facing = new Vector3(MathF.Sin(_sim.Camera.Yaw), 0f, MathF.Cos(_sim.Camera.Yaw));
                    foreach (float step in new[] { 0.05f, 0.15f, 0.3f })
                    {
                        var probe = now + facing * step;
                        var min = probe - new Vector3(0.3f, 0f, 0.3f);
                        var max = probe + new Vector3(0.3f, _sim.Player.BodyHeight - BodyLow, 0.3f);
                        Log($"      stuck +{step:0.00}: parts {_sim.World.PartWorld?.OverlapsAabb(min, max, 0L, true)} town {_sim.World.OverlapsRealTown(min, max)} all {_sim.World.OverlapsPartGeometry(min, max)} devices {_sim.World.IntersectsCircuitDevices(min, max, long.MinValue)} bounds {probe.X < 0.3f || probe.Z < 0.3f || probe.X + 0.3f > _sim.World.SizeX || probe.Z + 0.3f > _sim.World.SizeZ} hint '{_sim.InteractHint}'");
                    }
                }
                // Less than 0.15 m moved in a second is a stall; a solid blocker ahead latches
                // hardStop.
                if (Vector3.Distance(now, last) < 0.15f)
                {
                    var ahead = now + new Vector3(MathF.Sin(_sim.Camera.Yaw), 0f, MathF.Cos(_sim.Camera.Yaw));
                    if (BlockersAhead(now, ahead, out bool solid) != "" && solid)
                        hardStop = true;
                    // Up to three sidesteps of 15 frames, alternating sideways sign, each adding
                    // 30 frames to the budget; after that, two stalls in a row end the walk.
                    if (sidesteps < 3)
                    {
                        sidesteps++;
                        frames += 30;
                        float side = sidesteps % 2 == 1 ? 1 : -1;
                        for (int s = 0; s < 15; s++)
                            _sim.Update(new FrameInput { MoveS = side, MoveF = 0.3f }, 1f / 30f);
                    }
                    else if (++stalls >= 2)
                        break;
                }
                else stalls = 0;
                last = now;
            }

            var stopped = Feet();
            float left = FlatDistance(stopped, end);
            string what = BlockersAhead(stopped, stopped + new Vector3(MathF.Sin(_sim.Camera.Yaw), 0f, MathF.Cos(_sim.Camera.Yaw)), out bool hard);
            // left is the horizontal distance still to the last point.
            return (false, stopped, left, opened, what == "" ? "nothing ahead (an edge, a gap or a turn)" : what, hard);
        }
    }
}
