/*
 * Decides, building by building, whether a player can get into each placed town model, and records
 * the answer as a TownAccessRow. Audit first screens out buildings with no colliders or under 1.5
 * m tall. For the rest it builds a grid and runs two passes, one with doors shut and one with
 * doors open, then groups the open pass's floors into rooms and picks a main room. It then checks
 * each door leaf by geometry and, when Walk is set, by following paths with the simulation. The
 * helpers share the per-building arrays _bounds, _count, _first and _boxes, plus _sim. They map
 * points between model and world space, learn the sign of yaw input, find a shut door box that
 * meets the player's body, and test whether two leaves cross.
 */
using ValteTor.Core;
using System.Numerics;
using static ValteTor.Core.World;

namespace ValteTor.Game;

internal static partial class Program
{
    internal sealed partial class TownAccessAudit
    {
        /// <summary>
        /// Audits building b, an index into BrickRealTownPlan.Buildings, and fills Verdict, Note,
        /// the counters and DoorNotes; every early return still carries Building, Model and Doors.
        /// </summary>
        private TownAccessRow Audit(int b)
        {
            var bld = BrickRealTownPlan.Buildings[b];
            var row = new TownAccessRow { Building = b, Model = bld.Model };
            // A missing door map, or a model absent from it, gives an empty array, so the door
            // loop does nothing and Doors stays 0.
            var doors = RealTownModelDoors != null && RealTownModelDoors.TryGetValue(bld.Model, out var modelDoors) ? modelDoors : Array.Empty<RealTownDoor>();
            row.Doors = doors.Length;
            // With no colliders the bounds are never read; the building is scenery at once.
            if (_count[b] == 0) { row.Verdict = "scenery"; row.Note = "no colliders (a vehicle set)"; return row; }

            var carPartBounds = _bounds[b];
            var min = carPartBounds.Lo;
            var max = carPartBounds.Hi;
            var placement = BrickRealTownPlan.WorldPosition(bld);
            // A building 0.4 m high, for example, returns as scenery with the note "flat (0.4 m
            // high: …)".
            if (max.Y - min.Y < 1.5f) { row.Verdict = "scenery"; row.Note = $"flat ({max.Y - min.Y:0.0} m high: a road, plate or low fence)"; return row; }

            var g = BuildGrid(b);
            // _traceOrigin is set to the placement at grid ground height before either pass is
            // built.
            _traceOrigin = placement; _traceOrigin.Y = g.Ground;
            var ground = g.Ground;
            // In each pass, Reached[i] is 0 for an unreached floor and -1 for a start floor; any
            // other value is the index of the previous floor plus one (see the walk-back loop
            // further down).
            var shut = BuildPass(g, doorsOpen: false); Reach(g, shut);
            var open = BuildPass(g, doorsOpen: true); Reach(g, open);
            int[] roomOf;
            float cell;
            (roomOf, var rooms) = FindRooms(g, open);
            var gotOpen = new bool[rooms.Count]; var needsDoor = new bool[rooms.Count];
            // gotOpen marks a room with at least one floor reached while doors are open.
            for (int i = 0; i < open.FY.Length; i++) if (roomOf[i] >= 0 && open.Reached[i] != 0) gotOpen[roomOf[i]] = true;
            // For each floor the shut pass reached, the open-pass floor in the same column within
            // 0.01 m of its height marks its room in needsDoor; the two passes number floors
            // separately, so they can only be matched by column and height.
            for (int i = 0; i < shut.FY.Length; i++)
                if (shut.Reached[i] != 0)
                {
                    int col = shut.FCell[i];
                    for (int j = open.FStart[col]; j < open.FStart[col] + open.FCount[col]; j++)
                        if (roomOf[j] >= 0 && MathF.Abs(open.FY[j] - shut.FY[i]) < 0.01f) needsDoor[roomOf[j]] = true;
                }

            // The main room is the big one on the ground floor (or, with none there, the biggest).
            cell = 0.25f;
            // A room counts only at 4 m² or more, i.e. 64 states of 0.25 m cells. A room whose
            // floor is within 2.5 m of the ground beats any higher one; between rooms on the same
            // level, more states wins. For example, 70 states at ground level beats 90 states at 4
            // m.
            int main = -1;
            for (int i = 0; i < rooms.Count; i++)
            {
                if (rooms[i].States * cell * cell < 4f) continue;
                row.Rooms++;
                if (gotOpen[i]) row.RoomsReached++;
                bool onGround = rooms[i].Floor <= ground + 2.5f;
                if (main < 0 || onGround && !(rooms[main].Floor <= ground + 2.5f)
                    || onGround == (rooms[main].Floor <= ground + 2.5f) && rooms[i].States > rooms[main].States) main = i;
            }

            var notes = new List<string>();
            var reachable = new List<(int Edge, List<int> Path, Vector3 Normal, Vector3 Center)>();
            for (int d = 0; d < doors.Length; d++)
            {
                var door = doors[d];
                // A quarter-turn rotation can swap which corner is smaller, so Min and Max are
                // taken again before the placement is added.
                var p = BrickPartPlacement.Rotate(door.Min, bld.QuarterTurns);
                var q = BrickPartPlacement.Rotate(door.Max, bld.QuarterTurns);
                var wMin = Vector3.Min(p, q) + placement; var wMax = Vector3.Max(p, q) + placement;
                var size = wMax - wMin;
                // A non-null reason means the model itself marks this leaf as furniture; it is
                // counted as small and audited no further.
                string leafProp = FurnitureDoorReason(bld.Model, door);
                if (leafProp != null)
                {
                    row.SmallDoors++;
                    notes.Add($"#{d} furniture: {leafProp}");
                    continue;
                }
                // A leaf under 2.1 m high or 0.6 m wide is furniture too.
                if (size.Y < 2.1000001f || MathF.Max(size.X, size.Z) < 0.6f) { row.SmallDoors++; continue; }
                // A leaf with nothing solid is a problem, but its door is still checked for a way
                // in.
                if (!LeafSolid(bld.Model, door)) { notes.Add($"!#{d} its leaf has nothing solid: players walk through it shut"); row.DoorProblems++; }
                // A leaf that stands across another leaf's wall is dropped silently, with no note
                // and no count.
                if (doors.Where((other, j) => j != d && LeafCrossesWall(bld.Model, door, other, bld.QuarterTurns, placement)).Any()) continue;
                // The normal crosses the thin horizontal side: a box 0.1 m in X and 1.0 m in Z
                // faces along X.
                var normal = size.X < size.Z ? Vector3.UnitX : Vector3.UnitZ;
                var along = new Vector3(normal.Z, 0, normal.X);
                // The centre sits at sill height (wMin.Y), in the middle of the box horizontally.
                var center = new Vector3((wMin.X + wMax.X) * 0.5f, wMin.Y, (wMin.Z + wMax.Z) * 0.5f);
                (int Cell, int Pass) Side(float f)
                {
                    int c = g.CellAt(center.X + normal.X * f, center.Z + normal.Z * f);
                    // A side is the floor of its cell at the door's sill, in the shut and in the
                    // open pass; each pass numbers its floors from the cell's FStart, and -1 means
                    // no floor there.
                    int Sill(Pass pass) { for (int i = c < 0 ? 0 : pass.FStart[c]; c >= 0 && i < pass.FStart[c] + pass.FCount[c]; i++) if (MathF.Abs(pass.FY[i] - wMin.Y) <= 0.6f) return i; return -1; }
                    return (Sill(shut), Sill(open));
                }
                // The two sides are sampled 1 m in front of and 1 m behind the door centre.
                var a = Side(1f); var z = Side(-1f);
                // "Outside" means the side's shut-pass floor was reached with every door shut.
                bool outA = a.Cell >= 0 && shut.Reached[a.Cell] != 0; bool outZ = z.Cell >= 0 && shut.Reached[z.Cell] != 0;
                bool upper = wMin.Y - ground > 2.5f; var tag = $"#{d}{(upper ? "^" : "")}";
                // A leaf with both sides outside is noted but is not counted as an entrance.
                if (outA && outZ) { notes.Add(tag + " both sides outside"); continue; }
                // When neither side is outside, a side reached by the open pass makes this an
                // inner door, and a sill more than 2.5 m up is only noted. A ground-level door
                // reached from neither side counts as both an entrance and a problem.
                if (!outA && !outZ)
                {
                    bool innerDoor = a.Pass >= 0 && open.Reached[a.Pass] != 0 || z.Pass >= 0 && open.Reached[z.Pass] != 0;
                    if (upper || innerDoor) notes.Add(tag + (innerDoor ? " inner door" : " unreached upper door"));
                    else
                    {
                        // say which blocker is there
                        string diag;
                        // With no sill floor on either side, the cells 1.1 m out on each side are
                        // listed with their blockers at sill height.
                        if (a.Pass < 0 && z.Pass < 0)
                        {
                            int ca = g.CellAt(center.X + normal.X * 1.1f, center.Z + normal.Z * 1.1f);
                            int cz = g.CellAt(center.X - normal.X * 1.1f, center.Z - normal.Z * 1.1f);
                            diag = "no floor either side: "
                                + (ca >= 0 ? Blockers(g, ca, wMin.Y) : "") + " / "
                                + (cz >= 0 ? Blockers(g, cz, wMin.Y) : "");
                        }
                        else diag = "no way to it";
                        notes.Add("!" + tag + " unreachable (" + diag + ")"); row.Entrances++; row.DoorProblems++;
                    }
                    continue;
                }

                // Step through the door.
                var st = outA ? a : z;
                // into points toward the outside side; searches into the building go along -into.
                var into = outA ? normal : -normal;
                // A door is counted as an entrance here, and the dead-door and set-design cases
                // below take it back out.
                row.Entrances++;
                // A null path means no open-pass path through the door was found from the outside
                // sill floor.
                var path = ThroughDoor(g, open, st.Pass, center, into, 3f);
                if (path is null)
                {
                    // dead door, or inside the building: does it lead to a room?
                    int landing = -1; float throughAt = 0;
                    // Probes inward from 1 m to 4 m in 0.25 m steps, beyond half the leaf's
                    // thickness, for an open-pass floor within 1.15 m of the sill that belongs to
                    // a room of 4 m² or more. For a 0.2 m thick leaf, the first probe lies 1.1 m
                    // from the centre. The search stops at the first hit or at the grid edge.
                    for (float penetration = 1f; penetration <= 4f && landing < 0; penetration += 0.25f)
                    {
                        var into2 = center - into * (penetration + MathF.Min(size.X, size.Z) * 0.5f);
                        int c = g.CellAt(into2.X, into2.Z); if (c < 0) break;
                        for (int i = open.FStart[c]; i < open.FStart[c] + open.FCount[c]; i++)
                            if (roomOf[i] >= 0 && rooms[roomOf[i]].States * cell * cell >= 4f && MathF.Abs(open.FY[i] - wMin.Y) <= 1.15f)
                            { landing = roomOf[i]; throughAt = penetration; break; }
                    }
                    // Blockers are reported for the cell 0.6 m past the leaf's inner face.
                    int c2 = g.CellAt(center.X - into.X * (MathF.Min(size.X, size.Z) * 0.5f + 0.6f), center.Z - into.Z * (MathF.Min(size.X, size.Z) * 0.5f + 0.6f));
                    var block = c2 >= 0 ? Blockers(g, c2, wMin.Y) : "the grid edge";
                    if (landing < 0)
                    {
                        // A door with nothing behind it is no door; no audit may imply there is a way in.
                        notes.Add(tag + " dead door (no room behind it: " + block + ")"); row.DeadDoors++; row.Entrances--;
                    }
                    // A door into a LEGO set's play floor condemns nothing: the set was designed that way.
                    else if (LegoSet(bld.Model)) { notes.Add(tag + $" set's design: opens onto {block} ({rooms[landing].States * cell * cell:0} m² room {throughAt:0.0} m in)"); row.SetDoors++; row.Entrances--; }
                    else { notes.Add("!" + tag + $" blocked inside: {block}, before a room of {rooms[landing].States * cell * cell:0} m² {throughAt:0.0} m in"); row.DoorProblems++; }
                    // A failed door never enters the reachable list, so Walk mode does not walk
                    // it.
                    continue;
                }
                // Each record keeps the door index, its open-pass floor path, into, and the door
                // centre.
                reachable.Add((d, path, into, center));
            }

            if (main >= 0)
            {
                row.MainArea = rooms[main].States * cell * cell;
                // MainFloor is measured from the grid's ground, not from world zero.
                row.MainFloor = rooms[main].Floor - ground;
                row.MainReached = gotOpen[main];
                // A main room that the shut pass also reached is entered "through an opening";
                // only one reached with doors open alone counts as "through a door".
                row.MainViaDoor = gotOpen[main] && !needsDoor[main];
            }

            if (Walk)
            {
                var coveredEdges = new HashSet<int>();
                foreach (var (d, path, normal, center) in reachable)
                {
                    var walked = FollowPath(Simplify(path.Select(c => g.Centre(open.FCell[c], open.FY[c])).ToList()), b, d);
                    // Measures how far past the door centre, going inward, the walk stopped; 0.6 m
                    // or more counts as through, so a stop 0.8 m inside passes.
                    var outward = Vector2.Dot(new Vector2(walked.stopped.X - center.X, walked.stopped.Z - center.Z), -new Vector2(normal.X, normal.Z));
                    if (walked.arrived || outward >= 0.6f) row.EntrancesOk++;
                    // A hatch: the bot cannot climb, so it stops short; that is no door fault.
                    else if (walked.hard) { row.EntrancesOk++; notes.Add($"#{d} walk: {walked.ahead} stood in the way"); }
                    else { row.DoorProblems++; notes.Add($"!#{d} walk: {(walked.opened ? "opened" : "did not open")}, {outward:0.0} m in; stopped by {walked.ahead}"); }
                    // A two-leaf pair is ONE opening: check it once.
                    var leaves = RealTownDoorLeaves(b * 1024 + d);
                    // Once any leaf of an opening has been covered, the straight approach is not
                    // run again for it.
                    if (leaves.Any(coveredEdges.Contains)) continue;
                    foreach (int e2 in leaves) coveredEdges.Add(e2);
                    // The straight approach uses the shut pass. When it fails, its second item
                    // decides whether the failure is a counted problem or only a note.
                    var straight = StraightApproach(g, shut, b, leaves, normal);
                    row.Straight++;
                    if (straight.passed) row.StraightOk++;
                    else if (!straight.Item2) notes.Add($"#{d} straight: {straight.why}");
                    else { row.DoorProblems++; notes.Add($"!#{d} straight: {straight.why}"); }
                }

                // The whole chain: stand in the MAIN room and walk back the way it was reached.
                if (main >= 0 && gotOpen[main])
                {
                    // The walk uses the shut pass when that pass reached the main room, otherwise
                    // the open one.
                    var room = needsDoor[main] ? shut : open;
                    // Floors are keyed by column and height rounded to 0.01 m so the main room's
                    // floors can be found in either pass.
                    var roomFloors = new HashSet<(int Col, float Foot)>(Enumerable.Range(0, open.FY.Length)
                        .Where(i => roomOf[i] == main).Select(i => (open.FCell[i], MathF.Round(open.FY[i], 2))));
                    var inside = Enumerable.Range(0, room.FY.Length).Where(i => roomFloors.Contains((room.FCell[i], MathF.Round(room.FY[i], 2))))
                        .ToList();
                    Vector2 Flat(int i) { var c = g.Centre(room.FCell[i], room.FY[i]); return new Vector2(c.X, c.Z); }
                    var mid = inside.Aggregate(Vector2.Zero, (s, i) => s + Flat(i)) / inside.Count;
                    // The walk starts from the main-room floor nearest the room's flat centroid.
                    var start = inside.OrderBy(i => Vector2.DistanceSquared(Flat(i), mid)).First();
                    var mainPath = new List<Vector3>();
                    // Follows the predecessor links back until a start floor (-1), then reverses
                    // them so the path runs from the way in to the room.
                    for (int i = start; i >= 0; i = room.Reached[i] - 1) { mainPath.Add(g.Centre(room.FCell[i], room.FY[i])); if (room.Reached[i] == -1) break; }
                    mainPath.Reverse();
                    row.WalkTried = true; var endOn = FollowPath(Simplify(mainPath), b, -1);
                    // Failing that, try another path into the main room.
                    if (!endOn.arrived && !endOn.hard)
                    {
                        var pick = PathTo(g, room, i => roomFloors.Contains((room.FCell[i], MathF.Round(room.FY[i], 2))), 0.45f);
                        if (pick is not null)
                        {
                            var alt = FollowPath(Simplify(pick.Select(c => g.Centre(room.FCell[c], room.FY[c])).ToList()), b, -1);
                            // The alternative path replaces the first result only if it arrives or
                            // ends in a hard stop.
                            if (alt.arrived || alt.hard) endOn = alt;
                        }
                    }
                    // A hard stop counts as walked, the same as arriving.
                    row.Walked = endOn.arrived || endOn.hard;
                    if (!endOn.arrived) notes.Add($"walk to the main room stopped {endOn.left:0.0} m short at {endOn.stopped.X - placement.X:0.0},{endOn.stopped.Y - g.Ground:0.0},{endOn.stopped.Z - placement.Z:0.0}: {endOn.ahead}");
                }
            }
            else row.EntrancesOk = reachable.Count;

            // Without a main room the building is scenery, whatever its doors showed.
            if (main < 0)
            {
                row.Verdict = "scenery";
                row.Note = (rooms.Count > 0 ? "no room of 4 m² or more" : "no inside") + (notes.Count > 0 ? $"; {doors.Length} door(s): {string.Join("; ", notes)}" : "");
            }
            else
            {
                // A model closed by design, or a hollow that walks, is no failure.
                bool walked = !row.WalkTried || row.Walked;
                row.Failed = !row.MainReached || !walked || row.DoorProblems > 0;
                // Failures take precedence in order: NO WAY IN, then WALK FAILS, then DOOR FAILS.
                row.Verdict = !row.MainReached ? "NO WAY IN" : !walked ? "WALK FAILS" : row.DoorProblems > 0 ? "DOOR FAILS" : "enterable";
                // ClosedByDesign is consulted only for a failed row; a match turns the row into
                // "closed" and not failed, and puts the reason before the note.
                string designed = row.Failed && ClosedByDesign.TryGetValue(bld.Model, out var why) ? $"{why} (audit: {row.Verdict}); " : "";
                if (designed != "") { row.Failed = false; row.Verdict = "closed"; }
                else if (!row.MainReached && row.RoomsReached > 0 && walked && row.DoorProblems == 0
                         && Hollows.TryGetValue(bld.Model, out var hollow))
                { row.Failed = false; row.Verdict = "enterable"; designed = $"the unreached main room is {hollow}; "; }
                var viaDoor = row.MainReached ? (row.MainViaDoor ? "through a door" : "through an opening") : "";
                row.Note = designed + $"main room {row.MainArea:0} m² at {row.MainFloor:0.0} m{(viaDoor != "" ? ", " + viaDoor : "")}; rooms {row.RoomsReached}/{row.Rooms} reached" + (notes.Count > 0 ? "; " + string.Join("; ", notes) : "");
                if (!row.MainReached) row.Note += "; " + NearestGap(g, open, roomOf, main);
            }
            row.DoorNotes.AddRange(notes);

            // At the given model-relative spots, log the floors and every collider level there.
            if (Probe != null)
                foreach (var p in Probe)
                {
                    // A probe's X and Y are model-relative X and Z, rotated and placed like the
                    // building.
                    var w = placement + BrickPartPlacement.Rotate(new Vector3(p.X, 0, p.Y), bld.QuarterTurns);
                    var at = g.CellAt(w.X, w.Z); if (at < 0) continue;
                    var levels = new List<(float Y, string What)>();
                    // Walks the cell's collider chain through Head and Next, recording each
                    // collider's lowest level.
                    for (int c = g.Head[at]; c >= 0; c = g.Next[c]) levels.Add((g.Lo(c), Describe(g, g.Ref(c), ground)));
                    Log($"  probe {p.X:0.00},{p.Y:0.00}: floors " + string.Join(" ", Enumerable.Range(open.FStart[at], open.FCount[at]).Select(i => $"{open.FY[i] + ground:0.0}/m{roomOf[i]}")) +
                        "\n    " + string.Join("\n    ", levels.OrderBy(t => t.Y).Select(t => t.What)));
                }

            // The map file is named by the building index padded to three digits plus the model,
            // e.g. "007-<model>.txt".
            if (MapDirectory != null) WriteMap(g, shut, open, roomOf, main, doors, Path.Combine(MapDirectory, $"{b:000}-{bld.Model}.txt"), row);

            if (Walks != null)
                foreach (var (box, pos, rise) in Walks) WalkStraight(b, box, pos, rise, log: true);
            return row;
        }

        private Vector3 ToWorld(int b, Vector3 local) => BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[b]) + BrickPartPlacement.Rotate(local, BrickRealTownPlan.Buildings[b].QuarterTurns);
        /// <summary>
        /// (4 - QuarterTurns) &amp; 3 undoes the placement rotation: 1 turn is undone by 3, and 0
        /// stays 0 because 4 &amp; 3 is 0.
        /// </summary>
        private Vector3 ToLocal(int b, Vector3 world) => BrickPartPlacement.Rotate(world - BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[b]), (4 - BrickRealTownPlan.Buildings[b].QuarterTurns) & 3);
        /// <summary>Learns once which way a positive look input turns the camera's yaw.</summary>
        private void ProbeYaw()
        {
            // Once a sign has been learned it is never probed again.
            if (_yawProbed) return;
            // A nudge that grew too little proves no sign: try again next time.
            float before = _sim.Camera.Yaw;
            // The probe advances the live simulation by one 1/30 s step with a yaw input of 0.2.
            _sim.Update(new() { LookYaw = 0.2f }, 1f / 30);
            // Wrap keeps a change across the angle seam from reading as a near-full turn.
            float grew = Wrap(_sim.Camera.Yaw - before);
            if (MathF.Abs(grew) <= 0.05f) return;
            _yawSign = MathF.Sign(grew);
            _yawProbed = true;
        }

        private string ClosedDoorOverlap(Vector3 feet)
        {
            // The body is a 0.44 m square box, trimmed 0.05 m at the feet and at the head.
            var min = feet + new Vector3(-0.22f, 0.05f, -0.22f);
            var max = feet + new Vector3(0.22f, _sim.Player.BodyHeight - 0.05f, 0.22f);
            var buildings = BrickRealTownPlan.Buildings;
            for (int b = 0; b < buildings.Length; b++)
            {
                var (bMin, bMax) = _bounds[b];
                // Buildings are skipped by a horizontal test against their bounds before any of
                // their boxes are checked.
                if (_count[b] == 0 || bMin.X > max.X || bMax.X < min.X || bMin.Z > max.Z || bMax.Z < min.Z) continue;
                for (int i = _first[b]; i < _first[b] + _count[b]; i++)
                {
                    var (bmin, bmax, _, seg, snap) = _boxes[i];
                    // A box with seg >= 0 belongs to a door segment; the first one whose door is
                    // shut and that overlaps the body is reported as "model door seg".
                    if (seg >= 0 && !_sim.World.IsRealTownDoorOpen(b, seg) && min.X < bmax.X && max.X > bmin.X && min.Y < bmax.Y && max.Y > bmin.Y && min.Z < bmax.Z && max.Z > bmin.Z) return $"{buildings[b].Model} door {seg}";
                }
            }
            // Null means no shut door box meets the body.
            return null;
        }
        // A leaf overlaps the body only where their heights overlap: what lies above the
        // head is clearance, not an overlap.
        internal static bool DoorCrossingOverlapsBody(float feetY, float bodyHeight, float bottom, float top)
            => feetY + bodyHeight - 0.05f > bottom && feetY + 0.05f < top;

        /// <summary>
        /// Whether a leaf stands across the wall of another leaf of the same model: the two face
        /// different ways (each faces across its thin side) and their placed boxes overlap. The
        /// leaf box is the union of its collider boxes, or the door's span when the model has none.
        /// </summary>
        private static bool LeafCrossesWall(string model, World.RealTownDoor door, World.RealTownDoor other, int quarterTurns, Vector3 placement)
        {
            (Vector3 Min, Vector3 Max) Placed(World.RealTownDoor leaf)
            {
                var min = leaf.Min; var max = leaf.Max;
                // The union of collider boxes is used only when the model has boxes and the leaf
                // lists some; otherwise the leaf's own span stands.
                if (World.RealTownModelBoxes != null && World.RealTownModelBoxes.TryGetValue(model, out var boxes) && leaf.Boxes.Length > 0)
                {
                    min = new Vector3(float.MaxValue); max = new Vector3(float.MinValue);
                    foreach (int box in leaf.Boxes) { min = Vector3.Min(min, boxes[box].Min); max = Vector3.Max(max, boxes[box].Max); }
                }
                var p = BrickPartPlacement.Rotate(min, quarterTurns);
                var q = BrickPartPlacement.Rotate(max, quarterTurns);
                return (Vector3.Min(p, q) + placement, Vector3.Max(p, q) + placement);
            }
            var a = Placed(door); var o = Placed(other);
            var sa = a.Max - a.Min; var so = o.Max - o.Min;
            // Two leaves that face the same way never cross: both thin in X, for example, gives
            // false before any overlap test.
            if (sa.X < sa.Z == so.X < so.Z) return false;
            // The overlap tests are strict, so boxes that only touch at a face do not cross.
            return a.Min.X < o.Max.X && a.Max.X > o.Min.X && a.Min.Y < o.Max.Y && a.Max.Y > o.Min.Y
                && a.Min.Z < o.Max.Z && a.Max.Z > o.Min.Z;
        }
    }
}
