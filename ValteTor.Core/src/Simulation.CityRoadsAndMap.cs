/*
 * Handles the city builder's scenery props, the plain road tool, ground levelling and the overview
 * map for the Simulation, working on the shared builder state in _city and on World. Each frame
 * CityRoadTool snaps the pointer to the two-metre grid, moves RoadEnd and rebuilds a ghost through
 * CityRoadGhost. A tap goes to CityRoadStep, which sets the start, the bend, or calls
 * CityPlaceRoad. Placing clears the green along the line and records it with the build in one undo
 * action. Most methods take one of two paths: the own city when World.Landscape is set, or the
 * real town when it is null.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Pushes an undo record only when the prop was both found and removed; the record adds nothing
    /// and lists the removed prop, so undo puts it back.
    /// </summary>
    private void CityRemoveProp(int id)
    {
        var city = _city!;
        // TryGet comes first so the prop's record is captured before Remove takes it out of the
        // scenery.
        if (World.Scenery == null || !World.Scenery.TryGet(id, out var prop) || !World.Scenery.Remove(id))
            return;
        CityPush(new CityPropsAction(Array.Empty<CityProp>(), new[] { prop }) { Label = "groen weggehaald" });
        city.Selection = null;
    }

    /// <summary>Turns a prop a quarter turn. Where it no longer fits, it stays as it was.</summary>
    private void CityRotateProp(int id)
    {
        var city = _city!;
        if (World.Scenery == null || !World.Scenery.TryGet(id, out var before))
            return;
        // The prop is taken out first so the turned version is not tested against itself.
        World.Scenery.Remove(id);
        // Turn cycles through 0 to 3; for example Turn 3 gives (3 + 1) & 3 = 0.
        var after = before with { Turn = (byte)((before.Turn + 1) & 3) };
        if (!World.Scenery.TryAdd(after, out _, out var why))
        {
            // The turned prop did not fit, so the old one goes back in and the reason from TryAdd
            // is shown.
            World.Scenery.TryAdd(before, out _, out _);
            city.Message = why;
            return;
        }
        // The undo record adds the turned prop and removes the old one, so undo restores the
        // earlier turn.
        CityPush(new CityPropsAction(new[] { after }, new[] { before }) { Label = "groen gedraaid" });
    }

    /// <summary>Takes a prop into the hand (take) or only selects it.</summary>
    private void CityPickUpProp(int id, bool take)
    {
        var city = _city!;
        if (World.Scenery == null || !World.Scenery.TryGet(id, out var prop))
            return;
        // Taking removes the prop from the scenery and holds it as MovingProp; no undo record is
        // pushed here.
        if (take)
        {
            World.Scenery.Remove(id);
            city.MovingProp = prop;
        }
        city.Selection = null;
        // Both paths switch to the single prop tool with this prop's kind, variant and turn, so
        // the next placement copies it.
        city.Tool = "prop";
        city.Subtool = CityProps.Name(prop.Kind);
        city.PropBrush = false;
        city.PropKind = prop.Kind;
        city.PropVariant = prop.Variant;
        city.Turns = prop.Turn;
    }

    /// <summary>
    /// Removes what CityGreenIn finds and returns only the props that Remove confirmed, ready for
    /// CityPlantBack or an undo record.
    /// </summary>
    private CityProp[] CityClearGreen(Vector3 min, Vector3 max)
    {
        var removed = new List<CityProp>();
        // Scenery is non-null here, because CityGreenIn returns an empty list when it is null.
        foreach (var prop in CityGreenIn(min, max))
            if (World.Scenery!.Remove(prop.Id)) removed.Add(prop);
        return removed.ToArray();
    }

    /// <summary>The green whose parts touch a box.</summary>
    private List<CityProp> CityGreenIn(Vector3 min, Vector3 max)
    {
        var found = new List<CityProp>();
        var scenery = World.Scenery;
        // Gives an empty list when there is no scenery, no prop, or no parts terrain source to
        // test against.
        if (scenery == null || scenery.Count == 0 || World.PartsTerrainSource is not { } parts) return found;
        // The box shrinks by 0.05 on X and Z, its bottom rises by 0.06 and its top drops by 0.02,
        // so parts that only graze its faces do not count.
        var lo = min + new Vector3(0.05f, 0.06f, 0.05f);
        var hi = max - new Vector3(0.05f, 0.02f, 0.05f);
        // One list is reused for every prop and cleared before each EmitProp fills it.
        var pieces = new List<BrickPartPlacement>();
        // A little wider than the box reaches because a prop's footprint is offset from its spot.
        // The parts are the judge; this only bounds it.
        foreach (var prop in scenery.Query(new Vector2(min.X - 5f, min.Z - 5f), new Vector2(max.X + 5f, max.Z + 5f)))
        {
            pieces.Clear();
            parts.EmitProp(prop, pieces);
            foreach (var part in pieces)
                if (BrickPartCollision.Overlaps(part, lo, hi, false))
                {
                    found.Add(prop);
                    break;
                }
        }
        return found;
    }

    /// <summary>
    /// Returns cleared props to the scenery one by one through TryAdd, for when the build they were
    /// cleared for did not happen.
    /// </summary>
    private void CityPlantBack(CityProp[] cleared)
    {
        foreach (var prop in cleared)
            World.Scenery?.TryAdd(prop, out _, out _);
    }

    /// <summary>One gesture can clear green and build, and one Ctrl+Z is one gesture.</summary>
    private static CityAction CityWithGreen(CityProp[] cleared, CityAction action)
    {
        // With no green cleared, the build action is returned unchanged.
        if (cleared.Length == 0) return action;
        // The green removal and the build become one action under the build's label, so a single
        // undo restores both.
        return new CityBothAction(new CityPropsAction(Array.Empty<CityProp>(), cleared), action)
        { Label = action.Label };
    }

    /// <summary>
    /// A count of 0 gives an empty message, which clears any earlier one.
    /// </summary>
    private static string CityClearedMessage(int cleared) => cleared switch
    {
        0 => "",
        1 => "Eén stuk groen opgeruimd. Ongedaan maken zet het terug.",
        _ => $"{cleared} stuks groen opgeruimd. Ongedaan maken zet ze terug.",
    };

    /// <summary>The middle of the two-metre cell under the pointer.</summary>
    private static float CityCellCentre(float value) =>
        MathF.Floor(value / 2f) * 2f + 1f;

    /// <summary>The width the road tool would make, in studs.</summary>
    private float CityRoadWidth
    {
        get
        {
            // A profile road is twice the network half-width; the green verge counts only when
            // RoadGreen is on and RoadRing is off.
            if (_city.RoadKind is { } kind)
                return CityRoadNetwork.HalfWidth(kind, _city.RoadGreen && !_city.RoadRing, World.CustomLandscape) * 2;
            // A plain road is 6 studs wide on asphalt and 4 on every other ground.
            return _city.Ground == CityGround.Asphalt ? 6 : 4;
        }
    }

    /// <summary>The width between the drawn edges, in studs.</summary>
    public float CityRoadPathWidth => _city == null ? 0 : CityRoadWidth;

    /// <summary>
    /// The road's top lies 0.15 above the land top.
    /// </summary>
    public float CityRoadSurface(float x, float z) => CityLandTop(x, z) + 0.15f;

    /// <summary>
    /// Snaps the end of a straight road: near one of the eight compass directions it runs exactly
    /// along it, otherwise each axis is rounded to even. For example start (0, 0) and pointer
    /// (10.3, 0.5) is 2.8 degrees off east, so the end is (10, 0).
    /// </summary>
    private static Vector3 CityRoadEnd(Vector3 start, Vector3 point)
    {
        static float Even(float value) => MathF.Round(value / 2) * 2;          // the two-metre cells the road runs along
        var dx = point.X - start.X;
        var dz = point.Z - start.Z;
        var length = MathF.Sqrt(dx * dx + dz * dz);
        // A pointer less than one unit away returns the start itself, which CityRoadStep treats as
        // "same point".
        if (length < 1) return start;                                                   // pointer on top of the first point
        var heading = MathF.Atan2(dz, dx);
        var wanted = MathF.Round(heading / (MathF.PI / 4)) * (MathF.PI / 4);
        // Off-axis case, for example pointer (5.2, 3.1) is about 31 degrees, 14 degrees from 45,
        // so the end becomes (6, 4).
        if (MathF.Abs(heading - wanted) >= 8 * MathF.PI / 180)
        {
            // Not aimed at a compass direction: step to the nearest cell.
            dx = Even(dx);
            dz = Even(dz);
        }
        else
        {
            // Each axis to its own two-metre mark, so every corner stays on the grid.
            var n = ((int)MathF.Round(heading / (MathF.PI / 4)) + 8) % 8;
            // Even n is along an axis and the length itself is rounded; odd n is diagonal and each
            // axis gets length times root half. For example pointer (7, 7.4) has length 10.19,
            // giving 7.2, which rounds to 8, so the end is (8, 8).
            var straight = n % 2 == 0 ? Even(length) : Even(length * MathF.Sqrt(0.5f));
            dx = straight * (n is 0 or 1 or 7 ? 1 : n is 3 or 4 or 5 ? -1 : 0);
            dz = straight * (n is 1 or 2 or 3 ? 1 : n is 5 or 6 or 7 ? -1 : 0);
        }
        // The height comes from the pointer, not from the start.
        return new Vector3(start.X + dx, point.Y, start.Z + dz);
    }

    /// <summary>The points of one road, from the first point through the bend to the end. Two points
    /// are one straight; a curve runs a quadratic Bezier from the anchors through the bend.</summary>
    private static void CityRoadLine(Vector3 start, Vector3? bend, Vector3 end, List<Vector3> line)
    {
        // The list is cleared and always begins with the start.
        line.Clear();
        line.Add(start);
        // With no bend and an end on the start's X and Z, the line is the start alone.
        if (start.X == end.X && start.Z == end.Z && bend == null) return;
        if (bend is not { } control) { line.Add(end); return; }
        // The length of the two legs sets about one step per 6 units, from 2 to 48 steps; legs of
        // 30 and 30 give 10 steps, so 11 points.
        var length = Vector3.Distance(start, control) + Vector3.Distance(control, end);
        var steps = Math.Clamp((int)(length / 6), 2, 48);
        for (var step = 1; step <= steps; step++)
        {
            var t = step / (float)steps;
            var inverse = 1 - t;
            // At the last step t is 1, so the final point is exactly the end.
            line.Add(start * (inverse * inverse) + control * (2 * inverse * t) + end * (t * t));  // the ground top follows in the placement
        }
    }

    /// <summary>
    /// Builds the road preview: fills city.RoadPath, takes its bounds on the real ground, and finds
    /// the first reason the road may not go there.
    /// </summary>
    private CityGhost CityRoadGhost(Vector3 start, Vector3 end)
    {
        var city = _city!;
        var halfWidth = CityRoadWidth / 2;
        CityRoadLine(start, city.RoadBend, end, city.RoadPath);
        // The bounds start inverted so that the first sample sets them.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        string? blocked = null;
        foreach (var sample in city.RoadPath)
        {
            var surface = CityGroundTop(sample.X, sample.Z);   // the real ground it will lie on
            min = Vector3.Min(min, new Vector3(sample.X - halfWidth, surface - 0.5f, sample.Z - halfWidth));
            max = Vector3.Max(max, new Vector3(sample.X + halfWidth, surface + 0.5f, sample.Z + halfWidth));
            // In the own city a sample must lie in the build area; in the real town it must not
            // lie on a space body. A later blocked sample overwrites an earlier message.
            if (World.Landscape is { } bounds ? !bounds.InBuildArea(sample.X, sample.Z)
                    : World.SpaceBodyAt(sample.X, sample.Z) != 0)
                blocked = "Dit ligt buiten je bouwgebied.";
            else if (World.Landscape == null
                  && PartWaterOverlaps(new Vector3(sample.X - halfWidth, surface - 0.4f, sample.Z - halfWidth),
                                       new Vector3(sample.X + halfWidth, surface + 0.4f, sample.Z + halfWidth)))
                blocked = "Hier is water. In de LEGO-stad komt een weg alleen op het land.";
        }
        // Runs only when every sample passed; each segment is walked in steps of about 3 units,
        // from 1 to 64, and a box from 0.06 to 2 above the ground is tested against real-town
        // buildings.
        for (var sample = 1; sample < city.RoadPath.Count && blocked == null; sample++)
        {
            var a = city.RoadPath[sample - 1];
            var b = city.RoadPath[sample];
            var steps = Math.Clamp((int)(Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z)) / 3), 1, 64);
            for (var step = 0; step <= steps && blocked == null; step++)
            {
                var mid = Vector3.Lerp(a, b, step / (float)steps);
                var surface = CityGroundTop(mid.X, mid.Z);
                if (World.OverlapsRealTown(
                        new Vector3(mid.X - halfWidth, surface + 0.06f, mid.Z - halfWidth), new Vector3(mid.X + halfWidth, surface + 2, mid.Z + halfWidth)))
                    blocked = "Hier staat een gebouw in de weg. Leg de weg eromheen.";
            }
        }
        // The ghost is valid exactly when no reason was found.
        return new CityGhost("road", city.Subtool, blocked is null, blocked ?? "", 0, start, min, max);
    }

    private void CityRoadTool(in CityFrameInput input)
    {
        var city = _city!;
        // Profile roads have their own tool; this one handles only the plain surfaces.
        if (city.RoadKind != null)
        {
            CityProfileRoadTool(in input);
            return;
        }
        var hit = CityPointerGround(out var point);
        // The cell is the centre of the two-metre cell under the pointer; for example X 5.3 gives
        // floor(2.65) * 2 + 1 = 5.
        var cell = new Vector3(CityCellCentre(point.X), point.Y, CityCellCentre(point.Z));
        // The end runs with the pointer, so the line is drawn before the click.
        if (city.RoadStart is { } start)
        {
            // A curve end follows the cell centre freely; a straight end is snapped from the start
            // by CityRoadEnd.
            if (hit) city.RoadEnd = city.RoadCurve ? cell : CityRoadEnd(start, point);
            city.Ghost = CityRoadGhost(start, city.RoadEnd);
        }
        else if (hit) city.Ghost = CityRoadGhost(cell, cell);
        // A tap counts only when the pointer is over ground.
        if (input.Tap && hit) CityRoadStep(cell);
    }

    /// <summary>One click: set a point, place a finished road, or start the next one from where the
    /// last one ended.</summary>
    private void CityRoadStep(Vector3 cell)
    {
        var city = _city!;
        Vector3 start;
        if (city.RoadStart is { } s) start = s;
        else { city.RoadStart = city.RoadEnd = cell; city.RoadChained = false; city.Ghost = CityRoadGhost(cell, cell); return; }
        var same = start.X == city.RoadEnd.X && start.Z == city.RoadEnd.Z;
        // In curve mode the second click either stops, when it is on the start, or fixes the
        // current end as the bend; the end then keeps following the pointer.
        if (city.RoadCurve && city.RoadBend == null) { if (same) CityRoadStop(city); else city.RoadBend = city.RoadEnd; return; }
        if (same)
        {
            // A click back on the start stops a chain that follows a placed road, but on a fresh
            // start it asks for an end.
            if (city.RoadChained) CityRoadStop(city);
            else city.Message = "Kies nu het einde van je weg.";
            return;
        }
        CityPlaceRoad();
    }

    /// <summary>
    /// Clears the start, bend, chain flag and path; RoadEnd and Ghost are left as they are.
    /// </summary>
    private static void CityRoadStop(CityBuilderState city)
    {
        city.RoadStart = city.RoadBend = null;
        city.RoadChained = false;
        city.RoadPath.Clear();
    }

    private void CityPlaceRoad()
    {
        var city = _city!;
        if (city.RoadKind != null)
        {
            CityPlaceProfileRoad();
            return;
        }
        // Needs both a start and a ghost from the tool; without either, nothing happens.
        if (city.RoadStart is not { } start || city.Ghost is not { } ghost) return;
        // An invalid ghost shows its reason and places nothing.
        if (!ghost.Valid) { city.Message = ghost.Reason; return; }
        var end = city.RoadEnd;
        CityRoadLine(start, city.RoadBend, end, city.RoadPath);   // as drawn, bend included
        var width = CityRoadWidth;
        if (World.Landscape is not { } land)
        {
            // Green is cleared before the road is placed; if CityPlaceTownRoad returns null,
            // CityPlantBack puts it back.
            var clearedTown = CityClearGreenAlong(city.RoadPath, width);
            if (CityPlaceTownRoad(city.RoadPath, width, city.Ground) is { } action)
            {
                CityPush(CityWithGreen(clearedTown, action));
                if (clearedTown.Length != 0) city.Message = CityClearedMessage(clearedTown.Length);
            }
            else
            CityPlantBack(clearedTown);
            // The next road starts where this one ended, and RoadChained lets a click on that
            // point stop the chain.
            city.RoadStart = city.RoadEnd = end;
            city.RoadBend = null;
            city.RoadChained = true;
            city.Ghost = null;
            city.RoadPath.Clear();
            return;
        }
        // In the own city the road is painted into the landscape segment by segment, all in one
        // edit.
        var edit = land.BeginEdit();
        for (var sample = 1; sample < city.RoadPath.Count; sample++)
            edit.Road(city.RoadPath[sample - 1].X, city.RoadPath[sample - 1].Z,
                      city.RoadPath[sample].X, city.RoadPath[sample].Z, width, city.Ground);
        var cleared = CityClearGreenAlong(city.RoadPath, width);   // under the whole line, bend included
        // The changed regions are applied to the world before the edit is committed into its undo.
        World.ApplyLandscape(edit.DirtyRegions);
        var undo = edit.Commit();
        // An undo record is pushed only when the edit changed regions, and then it carries the
        // cleared green with it.
        if (undo.Regions.Count > 0) CityPush(CityWithGreen(cleared, new CityLandAction(undo) { Label = "weg aangelegd" }));
        city.Message = CityClearedMessage(cleared.Length);
        city.RoadStart = city.RoadEnd = end;
        city.RoadBend = null;
        city.RoadChained = true;
        city.Ghost = null;
        city.RoadPath.Clear();
    }

    /// <summary>Green standing where a road goes, on any height.</summary>
    private CityProp[] CityClearGreenAlong(List<Vector3> line, float width)
    {
        var scenery = World.Scenery;
        if (scenery == null || scenery.Count == 0 || line.Count == 0) return Array.Empty<CityProp>();
        // The reach is half the road width plus 0.5; a 6-stud road reaches 3.5 from its centre
        // line.
        var half = width / 2 + 0.5f;
        // The line's bounding box, widened by that reach, limits which props are queried.
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var point in line)
        {
            min = Vector2.Min(min, new Vector2(point.X - half, point.Z - half));
            max = Vector2.Max(max, new Vector2(point.X + half, point.Z + half));
        }
        List<CityProp>? removed = null;
        foreach (var prop in scenery.Query(min, max))
        {
            // A prop's spot is its stud coordinates times 0.5; unlike CityGreenIn, height is not
            // tested.
            var at = new Vector2(prop.StudX * 0.5f, prop.StudZ * 0.5f);
            var covered = false;
            for (var sample = 1; sample < line.Count && !covered; sample++)
            {
                var a = new Vector2(line[sample - 1].X, line[sample - 1].Z);
                var ab = new Vector2(line[sample].X, line[sample].Z) - a;
                var lengthSquared = ab.LengthSquared();
                // Projects the prop onto the segment with t clamped to 0 to 1; a segment of zero
                // length uses its first point.
                var t = lengthSquared > 0 ? Math.Clamp(Vector2.Dot(at - a, ab) / lengthSquared, 0f, 1f) : 0f;
                // For example segment (0, 0) to (10, 0) and prop (4, 3): t = 0.4, distance squared
                // 9, within 3.5 squared = 12.25, so covered.
                covered = Vector2.DistanceSquared(at, a + ab * t) <= half * half;
            }
            // The list is made only when a first prop is removed.
            if (covered && scenery.Remove(prop.Id)) (removed ??= new List<CityProp>()).Add(prop);
        }
        return removed?.ToArray() ?? Array.Empty<CityProp>();
    }

    /// <summary>The top of the highest cell under a box in the own city, and why it may not be built on.</summary>
    private float CityOwnGround(CityLandscape land, float minX, float minZ, float maxX, float maxZ, out string? blocked)
    {
        // The build area is checked only at the two corners of the box.
        blocked = !land.InBuildArea(minX, minZ) || !land.InBuildArea(maxX, maxZ) ? "Dit ligt buiten je bouwgebied." : null;
        var top = int.MinValue;
        // Cells are two units wide; minX 3 and maxX 7 give cells 1 to 3, which span 2 to 8.
        for (var x = (int)MathF.Floor(minX / 2); x <= (int)MathF.Ceiling(maxX / 2) - 1; x++)
            for (var z = (int)MathF.Floor(minZ / 2); z <= (int)MathF.Ceiling(maxZ / 2) - 1; z++)
            {
                var cell = land.CellAt(x, z);
                top = Math.Max(top, (int)cell.Height);
                // The first water cell gives the water message, unless the build-area message is
                // already set.
                if (cell.Water > cell.Height && blocked == null)
                    blocked = "Hier is water. Zet een gebouw op het land.";
            }
        // The top is the highest cell plus one; a box too small to cover any cell falls back to
        // CityGroundTop at its corner.
        return top != int.MinValue ? top + 1 : CityGroundTop(minX, minZ);
    }

    /// <summary>Levels the ground under a set about to be placed in the own city.</summary>
    private CityLandscapeUndo? CityLevelFor(string model, Vector3 position, int turns)
    {
        // A ready-made bridge is never levelled for.
        if (CityIsReadyBridge(model)) return null;
        if (World.Landscape is not { } land || !World.TryGetPlacedTownSetBox(model, position, turns, out var min, out var max))
            return null;
        var edit = land.BeginEdit();
        // Levels the box to one below the set's rounded bottom, so the cell top, height plus one
        // as in CityOwnGround, meets the set's base.
        edit.LevelRect(min.X, min.Z, max.X, max.Z, (int)MathF.Round(min.Y) - 1, null);
        World.ApplyLandscape(edit.DirtyRegions);
        var undo = edit.Commit();
        // Returns null when the levelling changed nothing, so CityWithLand leaves the action
        // alone.
        return undo.Regions.Count > 0 ? undo : null;
    }

    private CityAction CityWithLand(CityLandscapeUndo? land, CityAction action)
    {
        if (land == null) return action;
        // The land change and the set become one undo step under the set's label.
        return new CityBothAction(new CityLandAction(land), action) { Label = action.Label };
    }

    /// <summary>Fills the own city with rows of sets along streets, and scatters green around them.</summary>
    public bool DebugFillOwnCity(IReadOnlyList<string> models, int trees, out int buildings, out int planted)
    {
        buildings = planted = 0;
        var land = World.Landscape;
        if (land == null || World.Scenery is not { } scenery) return false;
        // Rows start 320 west and 160 south of the spawn and are 640 wide; every set stands on the
        // spawn cell's height plus one.
        var spawn = Gen.Spawn();
        var left = spawn.X - 320f;
        var x = left;
        var z = spawn.Z - 160f;
        var rowDepth = 0f;
        float floor = land.Cell((int)spawn.X, (int)spawn.Z).Height + 1;
        foreach (var model in models)
        {
            if (!World.TryGetRealTownModelBounds(model, out var min, out var max)) continue;
            var width = max.X - min.X;
            var depth = max.Z - min.Z;
            // Sets wider or deeper than 80 are skipped.
            if (width > 80 || depth > 80) continue;
            // A full row gets a street 6 past its deepest set, and the next row starts 12 past it.
            if (x + width > left + 640)
            {
                CityDebugStreet(land, left, z + rowDepth + 6);
                x = left;
                z += rowDepth + 12;
                rowDepth = 0;
            }
            // Offsetting by min puts the set's lowest corner at (x, floor, z).
            if (World.PlaceTownSet(model, new Vector3(x - min.X, floor - min.Y, z - min.Z), 0, false) >= 0)
                buildings++;
            x += width + 6;
            rowDepth = MathF.Max(rowDepth, depth);
        }
        CityDebugStreet(land, left, z + rowDepth + 6);
        var front = spawn.Z - 180f;
        var back = z + rowDepth + 40;
        // The random is seeded from World.Seed, so the same world scatters the same green.
        var random = new Random(World.Seed);
        // Up to six tries per wanted tree; a spot that is blocked or will not add is skipped.
        for (var tries = trees * 6; tries > 0 && planted < trees; tries--)
        {
            // Kinds 0 to 8, variants 0 to 2, turns 0 to 3, over X from 40 west of the rows to 40
            // past them.
            var kind = (CityPropKind)(byte)random.Next(9);
            var px = left - 40 + random.NextSingle() * 720;
            var pz = front + random.NextSingle() * (back - front);
            var prop = CityPropAt(px, pz, kind, (byte)random.Next(3), random.Next(4));
            if (CityPropBlocked(in prop) == null && scenery.TryAdd(prop, out _, out _))
                planted++;
        }
        return true;
    }

    /// <summary>Whether a block lies under a placed set or a bridge foot.</summary>
    private bool CityCellLocked(int x, int z)
    {
        // The cell set is rebuilt only when the placed-set revision changed since the last build.
        if (_cityLocked == null || _cityLockedRevision != World.PlacedTownSetRevision)
        {
            _cityLockedRevision = World.PlacedTownSetRevision;
            (_cityLocked ??= new HashSet<(int, int)>(CellComparer.Instance)).Clear();
            foreach (var set in World.PlacedTownSets)
                if (World.TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns, out var min, out var max))
                    for (var cx = (int)MathF.Floor(min.X / 2); cx <= (int)MathF.Ceiling(max.X / 2) - 1; cx++)
                        for (var cz = (int)MathF.Floor(min.Z / 2); cz <= (int)MathF.Ceiling(max.Z / 2) - 1; cz++)
                            _cityLocked.Add((cx, cz));
        }
        // Shifting by one maps a block to its two-metre cell and floors negatives, like the Floor
        // over 2 used when filling the set.
        return _cityLocked.Contains((x >> 1, z >> 1)) || CityBridgeFootAt(x, z);
    }

    /// <summary>A rough size of what was built, in bytes.</summary>
    public long CityBuiltBytes() =>
        World.PlacedTownSets.Count * 48L
        + (World.Scenery?.Count ?? 0) * 40L
        + (World.Landscape?.EditedRegions ?? 0) * 512L
        + ((World.Roads?.RoadCount ?? 0) + (World.Roads?.PlazaCount ?? 0)) * 48L
        + (World.Works?.BridgeParts ?? 0) * 48L
        + (World.Works?.Pieces ?? 0) * 8L;

    private bool CityLandCommand(string verb, string argument, int value)
    {
        var city = _city!;
        // Road commands are tried first; everything else falls through to this switch.
        if (CityRoadCommand(verb, argument, value)) return true;
        switch (verb)
        {
            case "prop":
                if (!CityProps.TryParse(argument, out var kind)) return false;
                CityCancelHand();
                city.Tool = "prop";
                city.Subtool = argument;
                city.PropKind = kind;
                // The variant is clamped to 0 to 2.
                city.PropVariant = (byte)Math.Clamp(value, 0, 2);
                city.Selection = null;
                return true;
            case "propmode":
                if (argument is not ("single" or "brush")) return false;
                // Switching between single and brush ends any stroke in progress.
                CityEndStroke();
                city.PropBrush = argument == "brush";
                return true;
            case "terrain":
                if (argument is not ("raise" or "lower" or "flatten" or "smooth")) return false;
                // Only smoothing needs the own city; raise, lower and flatten work in both.
                if (World.Landscape == null && argument == "smooth")
                {
                    city.Message = CityOwnCityOnly;
                    return false;
                }
                CityCancelHand();
                city.Tool = "terrain";
                city.Subtool = argument;
                city.Selection = null;
                return true;
            case "ground":
                if (!CityGrounds.TryParse(argument, out var ground)) return false;
                if (World.Landscape == null)
                {
                    city.Message = CityOwnCityOnly;
                    return false;
                }
                CityCancelHand();
                city.Tool = "terrain";
                // A ground paint is a terrain subtool, prefixed "ground:".
                city.Subtool = "ground:" + argument;
                city.Ground = ground;
                city.Selection = null;
                return true;
            case "water":
                if (argument is not ("lake" or "river" or "sea" or "beach" or "remove")) return false;
                if (World.Landscape == null)
                {
                    city.Message = CityOwnCityOnly;
                    return false;
                }
                CityCancelHand();
                city.Tool = "water";
                city.Subtool = argument;
                city.Selection = null;
                return true;
            case "road":
                // Only the three road surfaces are accepted, and the name must also parse as a
                // ground.
                if (argument is not ("asphalt" or "gravel" or "paving") || !CityGrounds.TryParse(argument, out var surface))
                    return false;
                // The hand is cancelled only when coming from another tool, so switching surface
                // keeps a road in progress.
                if (city.Tool != "road") CityCancelHand();
                city.Tool = "road";
                city.Subtool = argument;
                city.Ground = surface;
                // A null RoadKind sends CityRoadTool and CityPlaceRoad down the plain road path.
                city.RoadKind = null;
                city.RoadRing = false;
                city.Selection = null;
                return true;
            case "roadshape":
                if (argument is not ("straight" or "curve")) return false;
                city.RoadCurve = argument == "curve";
                // Changing the shape drops a pending bend.
                city.RoadBend = null;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The sum changes whenever the landscape or the placed sets change, so the map can tell when
    /// to redraw.
    /// </summary>
    public long CityMapRevision => (World.Landscape?.Revision ?? 0L) + World.PlacedTownSetRevision;

    public Vector2 CityMapCentre => World.Landscape == null
        ? new Vector2(BrickRealTownPlan.OriginX + 125, BrickRealTownPlan.OriginZ + 10)
        : new Vector2(8192f, 8192f);

    /// <summary>The top to stand on at a block, and the ground height above the sea.</summary>
    public (float, int) CitySurfaceAt(int x, int z)
    {
        if (World.Landscape is { } land)
        {
            var cell = land.Cell(x, z);
            // The top stands on the higher of ground and water, plus one; the second value is the
            // ground height less 34.
            return (MathF.Max(cell.Height, cell.Water) + 1f, cell.Height - 34);
        }
        var top = CityLandTop(x, z);
        var parts = World.PartsTerrainSource;
        // In the real town water raises the top to its layer plus one; the height is the rounded
        // top less 35.
        return (parts != null && parts.HasWater(x, z) ? MathF.Max(top, parts.WaterLayer(x, z) + 1) : top,
                (int)MathF.Round(top) - 1 - 34);
    }

    /// <summary>A square map around a point: per cell a ground code and a height byte.</summary>
    public byte[] CityMap(int centreX, int centreZ, int size, int step)
    {
        // The size is clamped to 8 to 256 and the step to 1 to 32; the map holds two bytes per
        // cell, row by row.
        size = Math.Clamp(size, 8, 256);
        step = Math.Clamp(step, 1, 32);
        var map = new byte[size * size * 2];
        var parts = World.PartsTerrainSource;
        var land = World.Landscape;
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
            {
                // Columns grow toward +X and rows toward -Z; with size 8 and step 2, row 0 column
                // 0 is at centreZ + 8 and centreX - 8.
                var x = centreX + (column - size / 2) * step;
                var z = centreZ + (size / 2 - row) * step;
                var at = (row * size + column) * 2;
                // Cells skipped below keep code 11 and height byte 128, which is height 0 after
                // the offset at the end.
                map[at] = 11;
                map[at + 1] = 128;
                if (parts == null || x < 0 || z < 0 || x >= World.SizeX || z >= World.SizeZ || World.SpaceBodyAt(x, z) != 0)
                    continue;
                if (land != null && !land.InBuildArea(x, z)) continue;
                int height;
                if (land != null)
                {
                    var cell = land.Cell(x, z);
                    height = cell.Height - 34;
                    // Water above the ground gives code 9; otherwise the cell's own ground code.
                    map[at] = cell.Water > cell.Height ? (byte)9 : (byte)cell.Ground;
                }
                else
                {
                    var surface = parts.SurfaceBlock(x, z);
                    height = surface - 34;
                    // In the real town water gives 9, paved ground 8, and any other ground is
                    // mapped from the block at the surface.
                    map[at] = parts.HasWater(x, z) ? (byte)9
                        : BrickRealTownPlan.PavedAtWorld(x, z) ? (byte)8
                        : CityMapGround(BrickPartsTerrainSource.FarBlock(x, z, surface));
                }
                // The height is stored offset by 128 and clamped to a byte.
                map[at + 1] = (byte)Math.Clamp(height + 128, 0, 255);
            }
        // Real-town plan buildings are stamped only without a landscape and only off space bodies;
        // placed sets are stamped in both cases.
        if (land == null)
            foreach (var building in BrickRealTownPlan.Buildings)
                if (building.Model != "" && BrickRealTownPlan.BodyOf(building) == 0)
                    CityMapStamp(map, size, centreX, centreZ, step, building.Model, BrickRealTownPlan.WorldPosition(building), building.QuarterTurns);
        foreach (var set in World.PlacedTownSets)
            CityMapStamp(map, size, centreX, centreZ, step, set.Model, set.Position, set.QuarterTurns);
        return map;
    }

    /// <summary>
    /// Maps a block to a ground code; any block not listed counts as grass.
    /// </summary>
    private static byte CityMapGround(BlockType block) => (byte)(block switch
    {
        BlockType.Sand => CityGround.Sand,
        BlockType.Snow or BlockType.WoolWhite => CityGround.Snow,
        BlockType.Stone or BlockType.StoneBricks => CityGround.Rock,
        BlockType.Dirt or BlockType.Chocolate => CityGround.Earth,
        _ => CityGround.Grass,
    });

    /// <summary>Marks the footprint of a set on the map as building.</summary>
    private static void CityMapStamp(byte[] map, int size, int centreX, int centreZ, int step, string model, Vector3 position, int turns)
    {
        // A model without known bounds is not stamped.
        if (!World.TryGetRealTownModelBounds(model, out var low, out var high)) return;
        // Both corners are rotated, then min and max are taken again, since a turn can swap which
        // corner is lower.
        var a = BrickPartPlacement.Rotate(low, turns & 3);
        var b = BrickPartPlacement.Rotate(high, turns & 3);
        var min = Vector3.Min(a, b) + position;
        var max = Vector3.Max(a, b) + position;
        // Footprints larger than CityMapLargestBuilding on either axis are left off the map.
        if (max.X - min.X > CityMapLargestBuilding || max.Z - min.Z > CityMapLargestBuilding) return;
        // Converts the world box to a column and row range, clamped to the map; rows run against
        // Z, so max Z gives the top row.
        var left = Math.Max(0, (int)MathF.Floor((min.X - centreX) / step) + size / 2);
        var right = Math.Min(size - 1, (int)MathF.Floor((max.X - centreX) / step) + size / 2);
        var top = Math.Max(0, size / 2 - (int)MathF.Ceiling((max.Z - centreZ) / step));
        var bottom = Math.Min(size - 1, size / 2 - (int)MathF.Floor((min.Z - centreZ) / step));
        for (var row = top; row <= bottom; row++)
            for (var column = left; column <= right; column++)
                map[(row * size + column) * 2] = 10;
    }
}
