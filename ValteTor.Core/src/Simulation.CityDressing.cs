/*
 * Adjusts city roads around placed town sets in two ways. One path recognizes a specific farm
 * placement in the starter landscape and reroutes the generated roads around it into a junction
 * with a neighbouring city road. The other applies a recipe of expected and desired road records.
 * Both paths compare the live roads with exact expected records before changing anything, commit
 * through World.Roads.TryReplaceExpected, and record the result as an action. FarmJunctionClear
 * checks the junction's clearance against a trial network built by FarmJunctionNetwork, and recipe
 * stamps are kept per key in _roadEdits, which is cleared whenever the World instance changes.
 */
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

// Gegevensgestuurde aanpassingen aan aangrenzende wegen voor stadsdecors.
public sealed partial class Simulation
{
    /// <summary>
    /// Reports whether the farm still carries its generated rectangle of country roads 126–129. The
    /// farm must match the exact model, rotation, height and offset, and at least three of the four
    /// sides must equal the expected straight road, so one edited side still counts.
    /// </summary>
    private bool FarmJunctionRepairVisit(World.PlacedTownSet farm)
    {
        var l = World.Landscape;
        if (l is null || l.Template != CityLandscapeTemplate.Starter || farm.Model != "foto-molenvelden~m" ||
            farm.QuarterTurns != 1 || farm.Position.Y != 57) return false;
        float cx = farm.Position.X - BrickRealTownPlan.OriginX, cz = farm.Position.Z - BrickRealTownPlan.OriginZ;
        // Each axis accepts either of two adjacent offsets from the town-plan origin, which
        // tolerates a one-unit difference in where the farm was placed.
        if (cx is not -951 and not -950 || cz is not -551 and not -550) return false;
        var current = World.Roads.Roads.ToDictionary(r => r.Id);
        // All twelve ids from 126 to 137 must exist, because the repair rewrites several of them.
        if (Enumerable.Range(126, 12).Any(id => !current.ContainsKey(id))) return false;
        // Scene points are given relative to the farm's centre.
        Vector2 P(float x, float z) => new(farm.Position.X + x, farm.Position.Z + z);
        // The corners run clockwise around the farm, and side i joins corner i to corner (i + 1) %
        // 4, so road 129 closes the loop back to the first corner.
        Vector2[] trail = [P(-61, -25), P(61, -25), P(61, 32), P(-61, 32)];
        int matched = 0;
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = trail[i], b = trail[(i + 1) % 4];
            // Record equality compares every field, so a changed kind, bend or green flag makes a
            // side unmatched even if its endpoints agree.
            if (current[126 + i] == new CityRoad(126 + i, CityRoadKind.Country, CityRoadShape.Line, CityStud(a.X), CityStud(a.Y), CityStud(b.X), CityStud(b.Y), 0, 0, false)) matched++;
        }
        return matched >= 3;
    }

    /// <summary>
    /// Rewires the farm's generated roads into a junction with city road 113, but only when every
    /// original starter road and all twelve generated roads are still exactly as created. With
    /// newlyMade set, the committed roads are spliced into that list instead of being pushed as an
    /// action. Otherwise the action goes through CityPush. On any refusal it returns false, and
    /// reason may be empty when the scene simply does not apply.
    /// </summary>
    private bool TryRepairFarmSceneJunction(World.PlacedTownSet farm, List<CityRoad>? newlyMade, out CityAction? action, out string reason)
    {
        action = null; reason = "";
        var l = World.Landscape;
        if (l is null || l.Template != CityLandscapeTemplate.Starter || !World.CustomLandscape ||
            farm.Model != "foto-molenvelden~m" || farm.QuarterTurns != 1 || farm.Position.Y != 57 ||
            farm.Position.X < 0 || CityRoadNetwork.Profile(CityRoadKind.Country, true).Item2 != 8) return false;
        float cx = farm.Position.X - BrickRealTownPlan.OriginX, cz = farm.Position.Z - BrickRealTownPlan.OriginZ;
        if (cx is not -951 and not -950 || cz is not -551 and not -550) return false;
        // This fills _dressingStarterRoads and _dressingStarterProps, which the following lines
        // and the later prop snapshot read.
        DressingStreetOriginals();
        var original = _dressingStarterRoads!;
        var current = World.Roads.Roads.ToDictionary(r => r.Id);
        // Any other count means the stored original plan is not the one the fixed ids below were
        // written against.
        if (original.Length != 125)
        {
            reason = "Het oorspronkelijke stratenplan heeft een andere omvang.";
            return false;
        }
        // A single original road that is missing or altered anywhere in the city cancels the
        // repair.
        if (original.Any(r => !current.TryGetValue(r.Id, out var now) || now != r))
        {
            reason = "Een oorspronkelijke stadsweg is intussen aangepast.";
            return false;
        }
        // Single throws unless exactly one original has id 113, and the length check above runs
        // first.
        var side = original.Single(r => r.Id == 113);
        CityRoad Road(int id, Vector2 a, Vector2 b) =>
            new(id, CityRoadKind.Country, CityRoadShape.Line, CityStud(a.X), CityStud(a.Y), CityStud(b.X), CityStud(b.Y), 0, 0, false);
        if (side.Kind != CityRoadKind.Country || side.Shape != CityRoadShape.Curve || side.Green) return false;
        const int o = CityLandscape.Centre;
        Vector2 destination = new(o - 328, o - 402);
        // Scene points are given relative to the farm's centre.
        Vector2 P(float x, float z) => new(farm.Position.X + x, farm.Position.Z + z);
        Vector2[] trail = [P(-61, -25), P(61, -25), P(61, 32), P(-61, 32)];
        // The connection lies 27 units east of the top-right corner. The halfway point takes the
        // destination's X with the connection's Z, so roads 131 and 132 form an L-shaped path.
        Vector2 connection = P(88, -25), halfway = new(destination.X, connection.Y);
        // This rebuilds what the scene generator is expected to have produced. Any difference
        // between it and the live roads means the player changed them, and the repair is refused.
        var generated = new[]
        {
            Road(126, trail[0], trail[1]), Road(127, trail[1], trail[2]), Road(128, trail[2], trail[3]), Road(129, trail[3], trail[0]),
            Road(130, trail[1], connection), Road(131, connection, halfway), Road(132, halfway, destination),
            Road(133, trail[2], P(88, 32)), Road(134, P(88, 32), connection), Road(135, trail[0], P(-88, -25)),
            Road(136, P(-88, -25), P(-88, 32)), Road(137, P(-88, 32), trail[3]),
        };
        if (generated.Any(r => !current.TryGetValue(r.Id, out var now) || now != r))
        {
            reason = "De oorspronkelijke scènewegen zijn intussen aangepast.";
            return false;
        }
        // This is road 132, whose end is expected to touch the curved city road.
        var before = generated[6];
        var oldPoints = CityRoadNetwork.Flatten(before);
        var cityLine = CityRoadNetwork.Flatten(side);
        var end = oldPoints[^1];
        // This picks the polyline segment of road 113 nearest to that end point. It projects the
        // end onto each segment, clamps the parameter to [0,1] so the nearest point stays on the
        // segment, and orders by squared distance.
        int segment = Enumerable.Range(1, cityLine.Length - 1).OrderBy(i =>
        {
            var a = cityLine[i - 1] - end; var ap = cityLine[i] - cityLine[i - 1];
            float t = Math.Clamp(Vector2.Dot(a, ap) / ap.LengthSquared(), 0, 1);
            return (cityLine[i - 1] + ap * t - end).LengthSquared();
        }).First();
        // If the old end lies farther than 0.8 from the city road, no junction
        // is made.
        if (CityRoadNetwork.Distance(end, cityLine[segment - 1], cityLine[segment], out _) > 0.8f) return false;
        var tangent = Vector2.Normalize(cityLine[segment] - cityLine[segment - 1]);
        var forward = Vector2.Normalize(end - oldPoints[0]);
        // An absolute dot product below 0.7 means road 132 meets the city road at more than about
        // 45 degrees from its direction, so the two are not treated as running together.
        if (MathF.Abs(Vector2.Dot(tangent, forward)) < 0.7f) return false;
        var originalEnd = end;
        var normal = new Vector2(tangent.Y, -tangent.X);
        // The normal is flipped so that it points from the end back toward the start side of road
        // 132, and positive lateral offsets move toward that side.
        if (Vector2.Dot(normal, oldPoints[0] - end) < 0) normal = -normal;
        // This builds five roads. Road 132 becomes a straight line ending at the old end point,
        // road 113 becomes a straight line from there to the offset point, and roads 126 to 128
        // become alleys that continue from that point. Lateral shifts the whole chain along the
        // normal, and z scales the normal only in the final endpoint's Z.
        CityRoad[] Proposal(float lateral, float z) =>
            [
                new(before.Id, before.Kind, CityRoadShape.Line, before.X0, before.Z0, CityStud(originalEnd.X), CityStud(originalEnd.Y), 0, 0, false),
                new(side.Id, side.Kind, CityRoadShape.Line, CityStud(originalEnd.X), CityStud(originalEnd.Y), CityStud(end.X + normal.X * lateral), CityStud(end.Y + normal.Y * lateral), 0, 0, false),
                new(126, CityRoadKind.Alley, CityRoadShape.Line, CityStud(end.X + normal.X * lateral), CityStud(end.Y + normal.Y * lateral), CityStud(5940 + normal.X * lateral), CityStud(5341 + normal.Y * lateral), 0, 0, false),
                new(127, CityRoadKind.Alley, CityRoadShape.Line, CityStud(5940 + normal.X * lateral), CityStud(5341 + normal.Y * lateral), CityStud(8116 + normal.X * lateral), CityStud(5341 + normal.Y * lateral), 0, 0, false),
                new(128, CityRoadKind.Alley, CityRoadShape.Line, CityStud(8116 + normal.X * lateral), CityStud(5341 + normal.Y * lateral), CityStud(8116 + normal.X * lateral), CityStud(5137 + normal.Y * z), 0, 0, false),
            ];
        // The unshifted layout is tried first. If it is blocked, a layout shifted 4 units against
        // the normal is tried, and the reason from the second check is the one returned.
        var proposed = Proposal(0, 4);
        // Strokes of roads 132 and 113 are ignored in the distance check, because those two roads
        // are being replaced.
        var allowed = new HashSet<int> { before.Id, side.Id };
        if (!FarmJunctionClear(proposed[1..], allowed, FarmJunctionNetwork([before], proposed), out reason))
        {
            proposed = Proposal(-4, 3);
            if (!FarmJunctionClear(proposed[1..], allowed, FarmJunctionNetwork([before], proposed), out reason)) return false;
        }
        var replacements = proposed[1..];
        // With a caller list, road 132 must be among the roads made in that same pass, so that its
        // slot can be overwritten with the committed version.
        int placed = newlyMade?.FindIndex(r => r.Id == before.Id) ?? -1;
        if (newlyMade is not null && placed < 0) { reason = "De bestaande aansluitweg blijft behouden."; return false; }
        var cells = FarmJunctionCells(replacements);
        var origin = current.Values.ToArray();
        // This replaces the single expected road with all five proposals. It fails if road 132
        // changed after the checks above.
        if (!World.Roads.TryReplaceExpected([before], proposed, out var committed, out reason)) return false;
        // This snapshot holds the props that still equal their starter originals, and it is taken
        // after the roads are committed.
        var knownBefore = World.Scenery.All.Where(p => _dressingStarterProps!.TryGetValue(p.Id, out var originalProp) && p == originalProp).ToHashSet();
        var after = World.Roads.Roads.ToArray();
        action = new FarmJunctionAction(World, farm, [before], committed, origin, after, cells, side.Id, knownBefore) { Label = "aansluiting van de Molenvelden afgerond" };
        // The first committed road takes road 132's place in the list, and the other four are
        // appended.
        if (newlyMade is not null) { newlyMade[placed] = committed[0]; newlyMade.AddRange(committed.Skip(1)); }
        else CityPush(action);
        return true;
    }

    /// <summary>
    /// Collects the landscape cells, each two units wide, that lie under the roads at alley
    /// half-width. For example, a point at X 10.3 with half-width 1.5 spans floor(4.4)=4 to
    /// floor(5.9)=5. The cells are returned sorted by X, then Z, each with its current CellAt
    /// value.
    /// </summary>
    private (int X, int Z, CityCell C)[] FarmJunctionCells(IEnumerable<CityRoad> roads)
    {
        var cells = new HashSet<(int, int)>();
        float available = CityRoadNetwork.HalfWidth(CityRoadKind.Alley, false, false);
        foreach (var road in roads)
            foreach (var p in CityRoadNetwork.Flatten(road))
                for (int z = (int)MathF.Floor((p.Y - available) / 2f); z <= (int)MathF.Floor((p.Y + available) / 2f); z++)
                    for (int x = (int)MathF.Floor((p.X - available) / 2f); x <= (int)MathF.Floor((p.X + available) / 2f); x++) cells.Add((x, z));
        return cells.OrderBy(p => p.Item1).ThenBy(p => p.Item2).Select(p => (p.Item1, p.Item2, World.Landscape!.CellAt(p.Item1, p.Item2))).ToArray();
    }

    /// <summary>
    /// Builds a trial network from the current roads without the expected ones, plus the desired
    /// ones. The desired roads are renumbered from one past the highest existing id, so their ids
    /// cannot clash with the roads that remain.
    /// </summary>
    private CityRoadNetwork FarmJunctionNetwork(CityRoad[] expected, CityRoad[] desired)
    {
        var expectedIds = expected.Select(r => r.Id).ToHashSet();
        int next = World.Roads.Roads.Max(r => r.Id) + 1;
        return new CityRoadNetwork(
            World.Roads.Roads.Where(r => !expectedIds.Contains(r.Id)).Concat(desired.Select(r => r with { Id = next++ })),
            World.Roads.Plazas, World.CustomLandscape);
    }

    /// <summary>
    /// Checks every flattened point of the given roads for a box of alley half-width that rises
    /// from just above the ground to 4.8 above it. Water, the build-area edge, authored regions,
    /// town buildings, non-landscape parts, and road strokes not listed in allowed each block it. A
    /// prop blocks only where the new network raises ground that the current network leaves
    /// unraised.
    /// </summary>
    private bool FarmJunctionClear(IEnumerable<CityRoad> roads, HashSet<int> allowed, CityRoadNetwork proposed, out string reason, HashSet<CityProp>? knownBefore = null)
    {
        reason = "";
        var l = World.Landscape!;
        float halfWidth = CityRoadNetwork.HalfWidth(CityRoadKind.Alley, false, false);
        // The authored regions come from the part world's current save edits and are captured once
        // for all points.
        var authored = DressingAuthoredRegions(World.PartWorld.CaptureSave().Edits);
        var props = World.Scenery.All.ToArray();
        var parts = new List<BrickPartPlacement>();
        foreach (var road in roads)
            foreach (var p in CityRoadNetwork.Flatten(road))
            {
                // The cell lookup truncates the point's coordinates toward zero.
                var cell = l.Cell((int)p.X, (int)p.Y);
                var lo = new Vector3(p.X - halfWidth, cell.Height + 0.05f, p.Y - halfWidth);
                var hi = new Vector3(p.X + halfWidth, cell.Height + 4.8f, p.Y + halfWidth);
                // Both corners of the box, not just its centre, must lie in the build area.
                if (cell.Water > cell.Height || !l.InBuildArea(lo.X, lo.Z) || !l.InBuildArea(hi.X, hi.Z))
                { reason = "De afgeronde aansluiting heeft hier geen droge vrije grond."; return false; }
                if (DressingHasAuthoredRegion(lo, hi, authored) ||
                    World.OverlapsRealTown(lo, hi) ||
                    World.PartWorld.OverlapsAabbExcept(new Vector3(lo.X, cell.Height + 1.45f, lo.Z), hi, World.PartsTerrainSource.IsLandscapePart, false))
                { reason = "Onderdelen of een gebouw houden de afgeronde aansluiting tegen."; return false; }
                // The required gap is the sum of both half-widths plus 0.5 of margin.
                foreach (var stroke in World.Roads.Network.Strokes)
                    if (!allowed.Contains(stroke.Road.Id))
                        for (int i = 1; i < stroke.Points.Length; i++)
                            if (CityRoadNetwork.Distance(p, stroke.Points[i - 1], stroke.Points[i], out _) < halfWidth + stroke.HalfAll + 0.5f)
                            { reason = "Een andere weg ligt te dicht bij de nieuwe aansluiting."; return false; }
                foreach (var prop in props)
                {
                    if (knownBefore?.Contains(prop) == true) continue;
                    // Prop studs are half units. Props more than 10 units beyond the box on either
                    // axis are skipped before their parts are emitted.
                    if (Math.Abs(prop.StudX * 0.5f - p.X) > halfWidth + 10 || Math.Abs(prop.StudZ * 0.5f - p.Y) > halfWidth + 10) continue;
                    parts.Clear();
                    World.PartsTerrainSource.EmitProp(prop, parts);
                    foreach (var candidate in parts)
                        if (BrickPartCollision.Overlaps(candidate, lo, hi, false))
                        {
                            var bounds = candidate.Bounds;
                            // This scans the overlapping part's footprint on a 0.25 grid, starting
                            // 0.05 inside its lower corner. The prop blocks only at sample points
                            // inside the box where the proposed network has positive lift and the
                            // current network has none.
                            for (float z = bounds.Item1.Z + 0.05f; z <= bounds.Item2.Z; z += 0.25f)
                                for (float x = bounds.Item1.X + 0.05f; x <= bounds.Item2.X; x += 0.25f)
                                    if (x >= lo.X && x <= hi.X && z >= lo.Z && z <= hi.Z &&
                                        proposed.Lift(x, z) > 0 && World.Roads.Network.Lift(x, z) <= 0)
                                    { reason = "Bestaand groen of straatmeubilair blijft hier behouden."; return false; }
                        }
                }
            }
        return true;
    }

    /// <summary>
    /// Applies a road recipe to the player's own open starter city. It refuses while another build
    /// step is active, and a recipe with no roads only reports that the feature exists. A recipe
    /// key stays bound to its first content hash. Results the world already satisfies succeed
    /// without changes, and other successes push an action and set the city message.
    /// </summary>
    public CityRoadEditReport ApplyCityRoadEdits(CityRoadEditRecipe recipe, string contentHash)
    {
        CityRoadEditReport Fail(string message) => new(false, false, false, message, 0);
        if (_city is not { Open: true } || CityUnavailableReason() is not null ||
            World.Edition != WorldEdition.Parts || World.PartsLayoutVersion != 0 ||
            World.Landscape is not { Template: CityLandscapeTemplate.Starter } || !World.CustomLandscape)
            return Fail("Open Overzicht in je eigen lokale startstad om wegen aan te passen.");
        // Stroking, moving something or a started road means an edit is in progress that these
        // replacements could conflict with.
        if (_city.Stroking || _city.Moving is not null || _city.MovingProp is not null || _city.RoadStart is not null)
            return Fail("Rond eerst je huidige bouwactie af.");
        if (recipe is null || !DressingId(recipe.Key) || recipe.Roads is null || recipe.Roads.Length > CityRoadEditMaximumRoads ||
            contentHash is null || contentHash.Length != 64 || !contentHash.All(Uri.IsHexDigit))
            return Fail("Dit wegenrecept is ongeldig of te groot.");
        // An empty recipe is accepted as a capability check, and it must not name a support model.
        if (recipe.Roads.Length == 0)
        {
            if (recipe.Support is not null) return Fail("Een lege controle heeft geen steunmodel nodig.");
            return new CityRoadEditReport(true, false, false, "Deze engine ondersteunt gegevensgestuurde wegaanpassingen.", 0);
        }
        // The token is compared only for non-empty recipes, so the capability check works without
        // reading the world first.
        if (!string.Equals(recipe.WorldToken, World.CityEditToken, StringComparison.Ordinal))
            return Fail("De wereld is intussen veranderd. Lees de huidige wereld opnieuw voordat je wegen aanpast.");
        var ids = new HashSet<int>();
        foreach (var road in recipe.Roads)
            if (road is null || road.Expected.Id <= 0 || road.Expected.Id != road.Desired.Id ||
                !ids.Add(road.Expected.Id) || !RoadEditRecordValid(road.Expected) || !RoadEditRecordValid(road.Desired))
                return Fail("Alle wegen vragen een unieke, volledige verwachte identiteit en hetzelfde wegnummer.");
        if (!RoadEditSupport(recipe.Support, out var support, out var reason)) return Fail(reason);
        // Stamps refer to actions on a specific World instance, so a different instance discards
        // them all.
        if (!ReferenceEquals(_roadEditsWorld, World)) { _roadEdits.Clear(); _roadEditsWorld = World; }
        // The same key with the same hash and an active stamp validates and clears its earlier
        // action against that action's own result, then reports success with no new change.
        if (_roadEdits.TryGetValue(recipe.Key, out var stamp))
        {
            if (!string.Equals(stamp.Hash, contentHash, StringComparison.Ordinal))
                return Fail("Deze receptnaam hoort al bij andere inhoud. Maak eerst je eigen laatste wegaanpassing ongedaan en gebruik een nieuwe naam.");
            if (stamp.Active)
            {
                if (!stamp.Action.Validate(this, stamp.Action.After, out reason) || !stamp.Action.Clear(this, stamp.Action.After, out reason))
                    return Fail(reason);
                return new CityRoadEditReport(true, false, true, "Deze wegaanpassing is al toegepast.", recipe.Roads.Length);
            }
        }
        else if (_roadEdits.Count >= RoadEditMaximumKeys)
            return Fail("Deze sessie heeft al genoeg verschillende wegenrecepten verwerkt.");
        CityRoad[] expected = recipe.Roads.Select(p => p.Expected).ToArray();
        CityRoad[] desired = recipe.Roads.Select(p => p.Desired).ToArray();
        var current = World.Roads.Roads.ToDictionary(r => r.Id);
        // This is checked before the expected records, so a recipe that has already landed
        // succeeds even though its expected roads are gone.
        if (desired.All(r => current.TryGetValue(r.Id, out var now) && now == r))
            return new CityRoadEditReport(true, false, true, "De wegen hebben al de gevraagde vorm.", desired.Length);
        // The comparison is all-or-nothing: one stale expected road rejects the whole recipe
        // before anything changes.
        if (expected.Any(r => !current.TryGetValue(r.Id, out var now) || now != r))
            return Fail("Een verwachte weg is intussen gewijzigd; niets is aangepast.");
        if (expected.SequenceEqual(desired)) return new CityRoadEditReport(true, false, true, "Deze wegen hebben al de gevraagde vorm.", expected.Length);
        // Samples from both the old and the new geometry define the ground the action covers.
        var source = RoadEditSamples(expected.Concat(desired)).ToArray();
        var cells = new HashSet<(int, int)>();
        // Each sample covers its half-width plus one unit, in two-unit cells, and the loop stops
        // as soon as the number of distinct cells passes the limit.
        foreach (var s in source)
            for (int z = (int)MathF.Floor((s.Point.Y - s.Reach - 1f) / 2f); z <= (int)MathF.Floor((s.Point.Y + s.Reach + 1f) / 2f); z++)
                for (int x = (int)MathF.Floor((s.Point.X - s.Reach - 1f) / 2f); x <= (int)MathF.Floor((s.Point.X + s.Reach + 1f) / 2f); x++)
                    if (cells.Add((x, z)) && cells.Count > RoadEditMaximumCells) return Fail("Dit wegenrecept bestrijkt te veel grond.");
        // The landscape under the affected cells is captured before any change.
        var targetLandscape = cells.Select(p => (p.Item1, p.Item2, World.Landscape!.CellAt(p.Item1, p.Item2))).ToArray();
        // Lees vlak voor het veranderen de oorspronkelijke stadskaart in en onthoud het nog
        // ongewijzigde stadsgroen en meubilair.
        DressingStreetOriginals();
        var originalProps = World.Scenery.All.Where(p => _dressingStarterProps!.TryGetValue(p.Id, out var original) && p == original).ToHashSet();
        // A key seen before but inactive reuses its stamp, and its hash has already been checked
        // equal above.
        stamp ??= new RoadEditStamp(contentHash);
        var network = new CityRoadNetwork(World.Roads.Roads, [], World.CustomLandscape);
        var action = new RoadEditAction(World, expected, desired, current.Values.OrderBy(r => r.Id).ToArray(), targetLandscape, support, network, originalProps, stamp)
        {
            Label = "wegen aangepast"
        };
        // Clear runs before the replacement, against the desired roads, and any failure leaves the
        // world unchanged.
        if (!action.Clear(this, desired, out reason)) return Fail(reason);
        if (!World.Roads.TryReplaceExpected(expected, desired, out _, out reason)) return Fail(reason);
        stamp.Active = true; stamp.Action = action; _roadEdits[recipe.Key] = stamp;
        CityPush(action);
        _city!.Message = "De wegen zijn aangepast.";
        return new CityRoadEditReport(true, true, false, _city.Message, desired.Length);
    }

    private bool RoadEditRecordValid(CityRoad road)
    {
        // Casting to byte accepts only shape values 0 and 1.
        if ((byte)road.Shape > 1 || !Enum.IsDefined(road.Kind) || !CityRoads.Sensible(road)) return false;
        const int center = 16384;
        const int limit = 2048;
        // Coordinates must fall in [14336, 18432), a half-open window of 2048 on each side of
        // 16384.
        static bool Coordinate(int v) => v >= center - limit && v < center + limit;
        if (!Coordinate(road.X0) || !Coordinate(road.Z0) || !Coordinate(road.X1) || !Coordinate(road.Z1) ||
            (road.Shape == CityRoadShape.Line && (road.BendX != 0 || road.BendZ != 0)) ||
            (road.Shape == CityRoadShape.Curve && (!Coordinate(road.BendX) || !Coordinate(road.BendZ)))) return false;
        var p = CityRoadNetwork.Flatten(road);
        float length = 0;
        for (int i = 1; i < p.Length; i++) length += Vector2.Distance(p[i - 1], p[i]);
        // Length is summed along the flattened polyline, so curves are measured by their path
        // rather than by the straight distance between endpoints.
        return length is >= 1 and <= 512;
    }

    // Controleert dat precies één boerderijplot met dit exacte model, deze wereldpositie en
    // deze draaiing aanwezig is.
    private bool RoadEditSupport(CityRoadEditSupport? expected, out World.PlacedTownSet? support, out string error)
    {
        support = null; error = "Het verwachte steunmodel is niet exact aanwezig.";
        // No support requested counts as success, with support left null and an empty error.
        if (expected is null) { error = ""; return true; }
        if (!float.IsFinite(expected.X) || !float.IsFinite(expected.Y) || !float.IsFinite(expected.Z) ||
            expected.Turns is < 0 or > 3 || !CityModelVariants.TryParse(expected.Model, out var recipe) ||
            !CityOwnModels.IsFarmPlot(recipe.Source)) return false;
        // Recipe X and Z are offset by 8192 to get world coordinates, while Y is used unchanged.
        var position = new Vector3(expected.X + 8192f,
            expected.Y, expected.Z + 8192f);
        var matches = World.PlacedTownSets.Where(s => s.Model == expected.Model && s.Position == position && s.QuarterTurns == expected.Turns).ToArray();
        // Both zero matches and several identical placements fail, and the default error is kept.
        if (matches.Length != 1) return false;
        support = matches[0]; error = ""; return true;
    }

    private IEnumerable<(Vector2 Point, float Reach, int RoadId)> RoadEditSamples(IEnumerable<CityRoad> roads)
    {
        foreach (var road in roads)
        {
            float half = CityRoadNetwork.HalfWidth(in road, World.CustomLandscape);
            var points = CityRoadNetwork.Flatten(in road);
            for (int i = 1; i < points.Length; i++)
            {
                // Samples lie at most 0.75 apart: a 2.25-unit segment gives count 3, so samples fall at
                // 0, 0.75, 1.5 and 2.25.
                int count = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(points[i - 1], points[i]) / 0.75f));
                // Later segments start at n = 1, so the vertex they share with the previous
                // segment is not sampled twice.
                for (int n = i == 1 ? 0 : 1; n <= count; n++)
                    yield return (Vector2.Lerp(points[i - 1], points[i], n / (float)count), half, road.Id);
            }
        }
    }

    /// <summary>
    /// The inequalities are strict, so boxes that only touch on a face do not count as overlapping.
    /// </summary>
    private static bool RoadEditBoxOverlap(Vector3 a, Vector3 b, Vector3 lo, Vector3 hi) =>
        a.X < hi.X && b.X > lo.X && a.Y < hi.Y && b.Y > lo.Y && a.Z < hi.Z && b.Z > lo.Z;
}
