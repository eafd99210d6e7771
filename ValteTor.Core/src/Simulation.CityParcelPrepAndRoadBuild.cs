/*
 * Applies two kinds of player edit to the local city: flattening a rectangular terrain area plus a
 * straight corridor to target heights, and adding up to 16 new roads from a file. Each request is
 * checked in full against the world state before anything changes, and the result goes onto the
 * undo stack as one entry. Requests are keyed by a recipe name, and each name keeps a stamp
 * holding a hash of its content. Repeating a request reports it as already done, and reusing a
 * name with other content fails. Callers read the state first (edit token, road snapshot, terrain
 * revision) and send it back, so stale requests are rejected.
 */
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Prepares a player terrain area and a straight corridor from an existing road terminal.
    /// Capacity: at most 30.000 m² of terrain and 256 removed starter props. The action is one Ctrl+Z entry.
    /// </summary>
    public CityParcelPrepReport ApplyCityParcelPrep(CityParcelPrepRequest request)
    {
        // The flags follow the pattern of the success reports below: first the overall outcome,
        // then whether the world changed, then whether the request was already satisfied.
        CityParcelPrepReport Fail(string error) => new(false, false, false, error);
        string? unavailable = ParcelPrepUnavailable();
        if (unavailable != null) return Fail(unavailable);
        var land = World.Landscape!;
        CityParcelArea? area = request?.Area;
        CityParcelCorridor? road = request?.Corridor;
        // The area may span at most 128 units in X and 256 in Z. Road width must be finite and
        // between 2 and 16, and rejecting NaN here keeps the later Floor/Ceiling bounds
        // meaningful. The corridor must end at the area height so that the two join without a
        // step.
        if (request == null || !DressingId(request.Key) || area == null || road == null ||
            area.X1 <= area.X0 || area.Z1 <= area.Z0 || area.X1 - area.X0 > 128 || area.Z1 - area.Z0 > 256 ||
            area.Height < land.MinimumHeight || area.Height > land.MaximumHeight || float.IsFinite(road.Width) == false ||
            road.Width < 2 || road.Width > 16 || road.StartHeight < land.MinimumHeight ||
            road.StartHeight > land.MaximumHeight || road.EndHeight != area.Height)
            return Fail("Ongeldig of te groot terrein- of corridorvoorstel.");
        // Coordinates are relative to the landscape centre and must lie in the half-open range
        // -1024 to 1023.
        if (new[] { area.X0, area.Z0, area.X1, area.Z1, road.X0, road.Z0, road.X1, road.Z1 }.Any(v => v < -1024 || v >= 1024))
            return Fail("Het voorstel ligt buiten het bouwgebied.");
        // For example, a corridor from (0,0) to (30,40) has length 50 and passes this check.
        float corridorLength = Vector2.Distance(new Vector2(road.X0, road.Z0), new Vector2(road.X1, road.Z1));
        if (corridorLength < 2f || corridorLength > 512f)
            return Fail("De corridor moet 2 tot 512 meter lang zijn.");
        // Stamps are per World instance, so loading another world forgets every recipe name.
        if (!ReferenceEquals(_parcelPrepWorld, World)) { _parcelPrepWorld = World; _parcelPreps.Clear(); }
        string geometry = ParcelPrepGeometry(request);
        // If the name has a stamp that is not active (for example after undo), the request falls
        // through and re-applies using the same stamp object.
        ParcelPrepStamp? stamp = _parcelPreps.TryGetValue(request.Key, out var existing) ? existing : null;
        if (stamp != null)
        {
            if (stamp.Hash != geometry) return Fail("Deze receptnaam hoort al bij andere terreingeometrie.");
            if (stamp.Active)
            {
                // The stored action is asked whether the world still agrees with the earlier prep;
                // if it does not, that action's error is returned instead of claiming success.
                if (!stamp.Action!.Matches(this, true, out string sameError)) return Fail(sameError!);
                return new CityParcelPrepReport(true, false, true, "Dit terrein is al voorbereid.", stamp.Action.Cells.Count,
                    stamp.Action.Removed.Length, stamp.Action.Forest.Length);
            }
        }
        else if (_parcelPreps.Count >= 16) return Fail("Deze sessie bevat al genoeg terreinvoorbereidingen.");
        // The token, terrain revision and scene must match what the caller read, so the proposal
        // is judged against the state it was built from.
        if (request.WorldToken != World.CityEditToken || request.ExpectedTerrainRevision != land.Revision ||
            request.ExpectedScene != ParcelPrepScene()) return Fail("De wereld, grond of inrichting is intussen gewijzigd; lees de actuele toestand opnieuw.");

        const int center = CityLandscape.Centre;
        var terminalCell = land.Cell(center + road.X0, center + road.Z0);
        // The corridor starts on an existing road terminal, and that cell's height must already
        // equal StartHeight because the road itself is never regraded.
        if (terminalCell.Height != road.StartHeight) return Fail("De bestaande weg-aansluiting heeft een andere celhoogte; die weg blijft behouden.");

        var selected = new HashSet<(int X, int Z)>();
        var heights = new Dictionary<(int X, int Z), int>();
        // The sampling box covers the area and the corridor widened by half its width on each
        // side. For example, a road from x=10 to x=40 with width 6 gives 7 to 43, unless the area
        // reaches further.
        int minSampleX = Math.Min(area.X0, (int)MathF.Floor(Math.Min(road.X0, road.X1) - road.Width / 2));
        int maxSampleX = Math.Max(area.X1, (int)MathF.Ceiling(Math.Max(road.X0, road.X1) + road.Width / 2));
        int minSampleZ = Math.Min(area.Z0, (int)MathF.Floor(Math.Min(road.Z0, road.Z1) - road.Width / 2));
        int maxSampleZ = Math.Max(area.Z1, (int)MathF.Ceiling(Math.Max(road.Z0, road.Z1) + road.Width / 2));
        if (minSampleX < -1024 || minSampleZ < -1024 || maxSampleX >= 1024 || maxSampleZ >= 1024)
            return Fail("Het volledige terrein en de corridor moeten binnen het bouwgebied liggen.");
        // Cells are 2 units wide and start on even coordinates; a minimum of -7 rounds to -6. The
        // condition `+2 <= max` means only whole cells inside the box are sampled.
        for (int sampleZ = (int)MathF.Ceiling(minSampleZ / 2f) * 2; sampleZ + 2 <= maxSampleZ; sampleZ += 2)
        for (int sampleX = (int)MathF.Ceiling(minSampleX / 2f) * 2; sampleX + 2 <= maxSampleX; sampleX += 2)
        {
            if (!ParcelPrepCellInside(request, sampleX, sampleZ)) continue;
            // 7500 cells of 4 m² make the 30,000 m² cap. The count is checked before each further
            // inside cell, so a 7501st inside cell fails even if it is a road cell.
            if (selected.Count >= 7500) return Fail("Het voorstel bestrijkt meer dan 30.000 vierkante meter.");
            // Cells that already carry road are left at their current height and are not selected.
            if (ParcelPrepRoadCell(sampleX, sampleZ)) continue;
            var current = land.Cell(center + sampleX, center + sampleZ);
            int target = ParcelPrepHeight(request, sampleX, sampleZ);
            // A cell is rejected if its water lies above the ground, if its water reaches the
            // target height, or if the height would change by more than 48.
            if (current.Water > current.Height || current.Water >= target || Math.Abs(current.Height - target) > 48)
                return Fail($"Water, kust of een te grote terreinwand blijft behouden bij ({sampleX}, {sampleZ}); celhoogte {current.Height}, water {current.Water}, doel {target}.");
            selected.Add((sampleX, sampleZ));
            heights[(sampleX, sampleZ)] = target;
        }
        // An area made up only of road cells, or too thin to hold whole cells, ends here.
        if (selected.Count == 0) return Fail("Dit voorstel bevat geen nieuwe volledige terrein-cellen.");
        // Any reason that ParcelPrepOccupied gives for the selected cells stops the request before
        // anything changes.
        string? occupied = ParcelPrepOccupied(selected, false);
        if (occupied != null) return Fail(occupied);
        // Each neighbour is compared using its planned height if it is selected and its current
        // height if not. This keeps every step within 48, including along the rim of the area.
        foreach (var sample in selected)
        foreach (var neighbour in new[] { (2, 0), (-2, 0), (0, 2), (0, -2) })
        {
            var target = (X: sample.X + neighbour.Item1, Z: sample.Z + neighbour.Item2);
            // Neighbours are 2 units away because cells are 2 units wide.
            int neighbourHeight = heights.TryGetValue(target, out int wanted) ? wanted : land.Cell(center + target.X, center + target.Z).Height;
            if (Math.Abs(heights[sample] - neighbourHeight) > 48) return Fail("De rand van het terrein zou een te hoge wand maken.");
        }

        // Addition binds tighter than shift, so this is (center + X) >> 4. Each region therefore
        // spans 16 coordinate units, or 8 cells.
        var regions = selected.Select(p => (RegionX: center + p.X >> 4, RegionZ: center + p.Z >> 4))
            .Distinct().ToArray();
        var forest = new List<(int RegionX, int RegionZ)>();
        foreach (var region in regions)
        {
            var roots = new List<CityProp>();
            land.CollectForest(region.RegionX, region.RegionZ, roots);
            if (roots.Count == 0) continue;
            // A forest region is cleared as a whole, so it is accepted only when every one of its
            // trees lies inside the selection.
            if (roots.Any(tree => !ParcelPrepPropInside(tree, selected)))
                return Fail("Een bronbosregio raakt bomen buiten dit exacte terrein; die bomen blijven behouden.");
            forest.Add(region);
        }
        // This is called before _dressingStarterProps is read below.
        DressingStreetOriginals();
        // Sorting by id fixes the order in which props are removed and restored.
        var starts = World.Scenery.All.Where(p => ParcelPrepPropInside(p, selected)).OrderBy(p => p.Id).ToArray();
        // A prop counts as removable starter scenery only if its recorded original exists and is
        // equal to its current value.
        if (starts.Any(p => _dressingStarterProps!.TryGetValue(p.Id, out var original) == false || original != p))
            return Fail("Hier staat toegevoegd, verplaatst of aangepast groen van de speler; niets is gewijzigd.");
        if (starts.Length > 256) return Fail("Dit voorstel zou meer dan 256 groenobjecten verwijderen.");
        // With no props to remove, no forest to clear and every height already on target, the
        // request succeeds without touching the world or the undo stack.
        if (starts.Length == 0 && forest.Count == 0 && selected.All(p => land.Cell(center + p.X, center + p.Z).Height == heights[p]))
            return new CityParcelPrepReport(true, false, true, "Dit terrein heeft al de gevraagde hoogte; niets is aangepast.", selected.Count, 0, 0);

        var edit = land.BeginEdit();
        CityLandscapeUndo? undo = null;
        // An undone stamp is reused so that the same name keeps its geometry hash.
        var prepStamp = stamp ?? new ParcelPrepStamp(geometry);
        try
        {
            // A failed removal throws into the catch block, which restores whatever has already
            // changed.
            foreach (var tree in starts)
                if (!World.Scenery.Remove(tree.Id)) throw new InvalidOperationException();
            foreach (var sample in selected)
            {
                var tile = land.Cell(center + sample.X, center + sample.Z);
                // The `>> 1` turns coordinates into cell indices; for example, sample x=10 becomes
                // (center+10)>>1. Only the height changes, while ground type and water are copied
                // from the current cell.
                edit.Set(center + sample.X >> 1, center + sample.Z >> 1, heights[sample], tile.Ground, tile.Water);
            }
            // Commit produces the undo record that both the rollback below and the pushed action
            // rely on.
            undo = edit.Commit();
            foreach (var region in forest) land.SetForestCleared(region.RegionX, region.RegionZ, true);
            // The world refreshes the regions touched by the terrain edit together with the
            // cleared forest regions.
            World.ApplyLandscape(undo.Regions.Concat(forest));
            var committedPrep = new ParcelPrepAction(World, undo, starts, forest.ToArray(), selected, prepStamp)
                { Label = "nieuw terrein voorbereid" };
            prepStamp.Action = committedPrep;
            // The stamp becomes active only after all changes are in place, and the pushed action
            // holds the stamp.
            prepStamp.Active = true;
            _parcelPreps[request.Key] = prepStamp;
            CityPush(committedPrep);
            return new CityParcelPrepReport(true, true, false,
                $"Nieuw terrein voorbereid: {selected.Count} terrein-cellen en {starts.Length} groenobjecten. Ctrl+Z herstelt de grond en het groen.",
                selected.Count, starts.Length, forest.Count);
        }
        catch (Exception)
        {
            // Any exception after partial mutation: restore terrain, forest coverage and starter scenery.
            undo ??= edit.Commit();
            // Committing the edit even when the failure came before the commit gives an undo
            // record to reverse partial height changes.
            World.UndoLandscape(undo);
            foreach (var region in forest) land.SetForestCleared(region.RegionX, region.RegionZ, false);
            World.ApplyLandscape(forest);
            // Only props that are missing from the scenery are loaded again, so props that were
            // never removed are not duplicated.
            foreach (var tree in starts)
                if (!World.Scenery.TryGet(tree.Id, out _)) World.Scenery.TryLoad(tree);
            return Fail("De terreinvoorbereiding is teruggenomen; niets is gedeeltelijk toegepast.");
        }
    }

    /// <summary>
    /// Returns a user-facing reason when road files cannot be applied, or null when they can. The
    /// city overview must be open on a custom Parts landscape with layout version 0.
    /// </summary>
    string? RoadBuildUnavailable()
    {
        var state = _city;
        if (state == null || !state.Open || CityUnavailableReason() != null || !World.CustomLandscape ||
            World.Edition != WorldEdition.Parts || World.PartsLayoutVersion != 0 || World.Landscape == null)
            return "Open Overzicht in je eigen lokale stad om wegen uit een bestand aan te leggen.";
        // Any drawing, moving or half-placed road or plaza blocks the import.
        if (_city!.Stroking || _city.Moving != null || _city.MovingProp != null || _city.RoadStart != null || _city.PlazaStart != null)
            return "Rond eerst je huidige bouwactie af.";
        return null;
    }

    /// <summary>
    /// Hashes the road network so a caller can prove it saw the current roads. Roads and plazas are
    /// written in id order, so equal networks give equal hashes.
    /// </summary>
    string RoadBuildSnapshot()
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            writer.Write(World.Roads.Revision);
            writer.Write(World.Roads.NextRoadId);
            foreach (var road in World.Roads.Roads.OrderBy(r => r.Id))
            {
                writer.Write(road.Id); writer.Write((int)road.Kind); writer.Write((int)road.Shape);
                writer.Write(road.X0); writer.Write(road.Z0); writer.Write(road.X1); writer.Write(road.Z1);
                writer.Write(road.BendX); writer.Write(road.BendZ); writer.Write(road.Green);
            }
            // -1 marks the end of the road list, so road fields cannot be confused with plaza
            // fields.
            writer.Write(-1);
            foreach (var plaza in World.Roads.Plazas.OrderBy(p => p.Id))
            {
                writer.Write(plaza.Id); writer.Write((int)plaza.Kind);
                writer.Write(plaza.X0); writer.Write(plaza.Z0); writer.Write(plaza.X1); writer.Write(plaza.Z1);
            }
        }
        // The result is 64 lowercase hex characters, the form ApplyCityRoadBuild requires of
        // contentHash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// The token, snapshot hash and terrain revision returned here are the values a caller must
    /// echo back in its request.
    /// </summary>
    public CityRoadBuildState GetCityRoadBuildState()
    {
        string? reason = RoadBuildUnavailable();
        return reason == null
            ? new CityRoadBuildState(true, "Nieuwe wegen kunnen veilig uit gegevens worden aangelegd.",
                World.CityEditToken, RoadBuildSnapshot(), World.Landscape!.Revision, World.Roads.RoadCount)
            : new CityRoadBuildState(false, reason, null, null, 0, 0);
    }

    /// <summary>
    /// Checks that every given road is connected through junctions to the roads that existed before.
    /// </summary>
    bool RoadBuildConnected(CityRoad[] roads)
    {
        // The pre-existing roads are the current ids minus the ids being checked. With none,
        // nothing can connect, so the method returns false.
        var original = World.Roads.Roads.Select(r => r.Id).Except(roads.Select(r => r.Id)).ToHashSet();
        if (original.Count == 0) return false;
        var network = FarmJunctionNetwork(roads, roads);
        var reached = new HashSet<int>(original);
        bool changed;
        // This flood fill repeats until stable. A junction that touches any reached road marks all
        // its roads reached, so a new road joined only through another new road is reached on a
        // later pass.
        do
        {
            changed = false;
            foreach (var junction in network.Junctions)
            {
                int[] owners = junction.Arms.Select(a => network.Strokes[a.Stroke].Road.Id).Distinct().ToArray();
                if (!owners.Any(reached.Contains)) continue;
                foreach (int owner in owners) changed |= reached.Add(owner);
            }
        }
        while (changed);
        return roads.All(r => reached.Contains(r.Id));
    }

    bool RoadBuildClear(CityRoad[] roads, CityRoadNetwork original,
        HashSet<CityProp> props, out string? error, HashSet<CityProp>? removable = null, HashSet<CityProp>? touched = null)
    {
        // The edit action is built only to run its Clear check against the given props. When a
        // point is reported, its location is appended to the error.
        var action = new RoadEditAction(World, roads, roads, World.Roads.Roads.ToArray(), Array.Empty<(int,int,CityCell)>(), null, original, props, null);
        bool ok = action.Clear(this, roads, out error, removable, touched);
        if (!ok && action.CheckedPoint is { } point)
            error += FormattableString.Invariant($" Bij x={point.X - 8192f:0.0}, z={point.Y - 8192f:0.0}.");
        return ok;
    }

    /// <summary>
    /// Two roads count as the same when kind, shape, green and bend match and their ends are equal
    /// in either direction.
    /// </summary>
    static bool RoadBuildSameShape(CityRoad a, CityRoad b) =>
        a.Kind == b.Kind && a.Shape == b.Shape && a.Green == b.Green && a.BendX == b.BendX && a.BendZ == b.BendZ &&
        ((a.X0 == b.X0 && a.Z0 == b.Z0 && a.X1 == b.X1 && a.Z1 == b.Z1) ||
         (a.X0 == b.X1 && a.Z0 == b.Z1 && a.X1 == b.X0 && a.Z1 == b.Z0));

    /// <summary>
    /// The existing road that already runs between the same two ends as a requested road, paired
    /// with the normalised request, or null when no road lies there.
    /// </summary>
    CityRoad[]? RoadBuildNormalize(CityRoad road)
    {
        // Returns a pair of the existing road and the normalised request, with ends matched in
        // either direction.
        var normal = road.Normalized();
        foreach (var existing in World.Roads.Roads)
            if (existing.X0 == normal.X0 && existing.Z0 == normal.Z0 && existing.X1 == normal.X1 && existing.Z1 == normal.Z1 ||
                existing.X0 == normal.X1 && existing.Z0 == normal.Z1 && existing.X1 == normal.X0 && existing.Z1 == normal.Z0)
                return [existing, normal];
        return null;
    }

    /// <summary>
    /// Atomically adds validated new roads from a road file.
    /// A rejection after clearing starter scenery restores the removed props; success is one undo entry.
    /// </summary>
    public CityRoadBuildReport ApplyCityRoadBuild(CityRoadBuildRequest request, string contentHash)
    {
        CityRoadBuildReport Fail(string error) => new(false, false, false, error, 0, 0);
        string? unavailable = RoadBuildUnavailable();
        if (unavailable != null) return Fail(unavailable);
        // A request needs 1 to 16 roads and a content hash of exactly 64 hex digits.
        if (request == null || !DressingId(request.Key) || request.Roads is not { Length: > 0 and <= 16 } ||
            contentHash is not { Length: 64 } || !contentHash.All(Uri.IsHexDigit) || request.WorldToken != World.CityEditToken)
            return Fail("Ongeldige wegengegevens of een andere wereld.");

        if (!ReferenceEquals(_roadBuildWorld, World)) { _roadBuilds.Clear(); _roadBuildWorld = World; }
        if (_roadBuilds.TryGetValue(request.Key, out var remembered))
        {
            if (remembered.Hash != contentHash) return Fail("Deze receptnaam hoort al bij andere inhoud; gebruik een nieuwe naam.");
            if (remembered.Active)
            {
                // An active recipe is confirmed only if every road it built still exists with the
                // same id and shape.
                if (!remembered.Roads.All(road => World.Roads.Roads.Any(current => current.Id == road.Id && RoadBuildSameShape(current, road))))
                    return Fail("Een eerder aangelegde weg is intussen veranderd.");
                return new CityRoadBuildReport(true, false, true, "Deze wegen zijn al aangelegd.", remembered.Roads.Length, remembered.RemovedProps);
            }
        }
        else if (_roadBuilds.Count >= 32) return Fail("Deze sessie heeft al genoeg verschillende wegenbestanden verwerkt.");
        // The snapshot and revision must match what GetCityRoadBuildState returned.
        if (request.ExpectedRoads != RoadBuildSnapshot() || request.ExpectedTerrainRevision != World.Landscape!.Revision)
            return Fail("De wegen of ondergrond zijn intussen veranderd; lees de wereld opnieuw.");

        var normalized = request.Roads.Select(RoadBuildNormalize).ToArray();
        // If every requested road already exists with the same shape, the request is a no-op. It
        // is accepted only when the matches are distinct roads that still connect to the rest of
        // the network.
        if (normalized.All(p => p is { } same && RoadBuildSameShape(same[0], same[1])))
        {
            if (normalized.Select(pair => pair![0].Id).Distinct().Count() == normalized.Length)
            {
                var same = normalized.Select(pair => pair![0]).ToArray();
                if (!RoadBuildConnected(same)) return Fail("De bestaande wegen hebben geen verbinding met het overige wegennet.");
                return new CityRoadBuildReport(true, false, true, "Deze wegen staan al in de wereld.", same.Length, 0);
            }
        }
        // A request that overlaps existing roads only partly is rejected rather than merged.
        if (normalized.Any(p => p != null)) return Fail("Een deel van deze wegen staat hier al; bestaande wegen blijven behouden.");
        // This guards against overflow when consecutive ids NextRoadId to NextRoadId + count - 1
        // are assigned.
        if (World.Roads.NextRoadId > int.MaxValue - request.Roads.Length) return Fail("Er zijn geen vrije wegnummers meer.");

        // New roads get consecutive IDs; an unknown kind becomes Avenue and an unknown shape
        // becomes Straight.
        var expected = request.Roads.Select((road, index) => road with
        {
            Id = World.Roads.NextRoadId + index,
            Kind = Enum.IsDefined(typeof(CityRoadKind), road.Kind) ? road.Kind : CityRoadKind.Avenue,
            Shape = Enum.IsDefined(typeof(CityRoadShape), road.Shape) ? road.Shape : CityRoadShape.Straight
        }).ToArray();
        // Each requested road must already be in normal form, and so must its version after kind
        // and shape are replaced.
        if (request.Roads.Any(road => road != road.Normalized()) || expected.Any(road => road.Normalized() != road))
            return Fail("Alleen nieuwe, begrensde rechte of gebogen wegen zijn toegestaan.");
        // Duplicates are found by record equality on the submitted roads.
        if (request.Roads.Distinct().Count() != request.Roads.Length)
            return Fail("Het wegenbestand bevat dezelfde weg meerdere keren.");

        var footprint = new HashSet<(int, int)>();
        // Every sample covers the 2-unit cells within its reach plus a margin of 1. For example,
        // Y=10 with reach 3 covers rows floor(6/2)=3 to floor(14/2)=7, which is five rows.
        foreach (var sample in RoadEditSamples(expected))
            for (int z = (int)MathF.Floor((sample.Point.Y - sample.Reach - 1f) / 2f); z <= (int)MathF.Floor((sample.Point.Y + sample.Reach + 1f) / 2f); z++)
            for (int x = (int)MathF.Floor((sample.Point.X - sample.Reach - 1f) / 2f); x <= (int)MathF.Floor((sample.Point.X + sample.Reach + 1f) / 2f); x++)
                if (footprint.Add((x, z)) && footprint.Count > RoadEditMaximumCells)
                    return Fail("Dit wegenbestand bestrijkt te veel grond.");
        if (!RoadBuildConnected(expected)) return Fail("Alle nieuwe wegen moeten via echte kruispunten met het bestaande wegennet verbonden zijn.");

        // The network before the change is kept for the undo action.
        var originalNetwork = new CityRoadNetwork(World.Roads.Roads, World.Roads.Plazas, World.CustomLandscape);
        var oldProps = World.Scenery.All.ToHashSet();
        HashSet<CityProp>? starterProps = null, removed = null;
        if (request.ClearStarterProps)
        {
            DressingStreetOriginals();
            // Only props still equal to their recorded starter originals may be removed along with
            // the roads.
            starterProps = oldProps.Where(p => _dressingStarterProps!.TryGetValue(p.Id, out var original) && original == p).ToHashSet();
            removed = new HashSet<CityProp>();
        }
        // When starter clearing is on and the obstacle is existing greenery, the error explains
        // that only original starter objects would be removed.
        if (!RoadBuildClear(expected, originalNetwork, oldProps, out string? error, starterProps, removed))
            return Fail(starterProps != null && error!.StartsWith("Bestaand groen", StringComparison.Ordinal)
                ? error + " Alleen oorspronkelijke starterobjecten worden meeverwijderd." : error!);
        if (removed != null && removed.Count > RoadBuildRemovedPropsLimit)
            return Fail($"Deze wegen zouden meer dan {RoadBuildRemovedPropsLimit} oorspronkelijke groenobjecten verwijderen; niets is aangelegd.");
        var removedProps = removed == null ? Array.Empty<CityProp>() : removed.OrderBy(p => p.Id).ToArray();
        // Props are removed in id order. On a failure, the props with lower ids are exactly those
        // already removed, so they are put back.
        foreach (var prop in removedProps)
            if (!World.Scenery.Remove(prop.Id))
            {
                RoadBuildRestoreProps(removedProps.Where(p => p.Id < prop.Id).ToArray());
                return Fail("Een oorspronkelijk groenobject kon niet worden weggehaald; niets is aangelegd.");
            }
        // If the roads cannot be built, every removed prop is put back before the error is
        // returned.
        if (!World.Roads.TryBuildExpected(Array.Empty<CityRoad>(), expected, out var applied, out error))
        {
            RoadBuildRestoreProps(removedProps);
            return Fail(error!);
        }
        // The stamp is stored as active, together with the roads actually built and the number of
        // props removed.
        var imported = _roadBuilds[request.Key] = new RoadBuildStamp(contentHash) { Active = true, Roads = applied, RemovedProps = removedProps.Length };
        CityPush(new RoadBuildAction(World, applied, World.Landscape.Revision, originalNetwork, oldProps, imported, removedProps)
            { Label = removedProps.Length == 0 ? "wegen uit bestand aangelegd" : "wegen uit bestand aangelegd, groen weggehaald" });
        _city!.Message = removedProps.Length == 0
            ? $"{applied.Length} wegen aangelegd. Bestaande grond, gebouwen en groen zijn behouden."
            : $"{applied.Length} wegen aangelegd en {removedProps.Length} oorspronkelijke groenobjecten weggehaald. Ctrl+Z herstelt de wegen en het groen.";
        return new CityRoadBuildReport(true, true, false, _city.Message, applied.Length, removedProps.Length);
    }

    /// <summary>
    /// Loads the given props back into the scenery as a group. If any load fails, the props
    /// restored so far are removed again and the method returns false. Otherwise PartsTerrainSource
    /// is notified for each restored prop.
    /// </summary>
    bool RoadBuildRestoreProps(CityProp[] props)
    {
        var scenery = World.Scenery;
        var restored = new List<CityProp>();
        foreach (var prop in props)
            if (scenery.TryLoad(prop)) restored.Add(prop);
            else { foreach (var item in restored) scenery.Remove(item.Id); return false; }
        foreach (var prop in restored) { World.PartsTerrainSource.InvalidateProp(prop); World.PartsTerrainSource.SceneryLanternChanged(prop, true); }
        return true;
    }
}
