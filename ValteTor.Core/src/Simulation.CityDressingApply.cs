/*
 * Validates a coast or parks dressing recipe, applies what fits to the open starter city, and
 * records all of it as one undoable action. The recipe's terrain patches, props, verge items,
 * landmark models, buildings and street-tree replacements are first checked for shape and limits;
 * any failure there rejects the whole recipe. Patches are then filtered against protected regions
 * and the baseline terrain, and patches whose merged plateau would form steep walls are dropped
 * repeatedly until none are left. Terrain is applied through one landscape edit, followed by
 * replacements, buildings, props, verge items and landmarks, each skipped on its own when blocked.
 * A per-world table keyed by recipe key stores the content hash and whether the recipe is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Whether a dressing cell would stand more than four metres above or below a neighbouring
    /// cell of the current land that no patch covers, leaving a wall where the plateau meets it.
    /// Cells are two metres wide and neighbours covered by a patch are judged with that patch.
    /// </summary>
    private bool DressingJuncture(CityDressingCell cell, IReadOnlyDictionary<(int X, int Z), CityDressingCell> candidate)
    {
        // Without a landscape there is nothing to compare against, so no wall is reported.
        var land = World.Landscape;
        if (land == null) return false;
        foreach (var (dx, dz) in new[] { (2, 0), (-2, 0), (0, 2), (0, -2) })
        {
            int x = cell.X + dx, z = cell.Z + dz;
            // Recipe coordinates are used directly for the candidate lookup, while the landscape
            // is read at those coordinates shifted by Centre. For example, a cell at height 30
            // beside an uncovered land cell at height 25 differs by 5, which is more than 4, so
            // the method returns true.
            int neighbour = candidate.TryGetValue((x, z), out var covered)
                ? covered.Height
                : land.Cell(x + CityLandscape.Centre, z + CityLandscape.Centre).Height;
            if (Math.Abs(neighbour - cell.Height) > 4) return true;
        }
        return false;
    }

    /// <summary>
    /// Applies one explicitly approved coast/parks recipe. Terrain, props, decks and new
    /// overhang are all added through the existing checked edit/placement paths and share
    /// one undo record. Existing generated/player work is never overwritten.
    /// </summary>
    public CityDressingReport ApplyCityDressing(CityDressingRecipe recipe, string contentHash)
    {
        // Every failure returns the same shape: all three flags false and all counts zero, with
        // only the message differing.
        CityDressingReport Fail(string message) => new(false, false, false, message, 0, 0, 0, 0);

        // Dressing runs only on an open, available city in the Parts edition with layout version 0
        // and the starter template; the pattern match also binds land for the rest of the method.
        if (_city is not { Open: true } || CityUnavailableReason() is not null ||
            World.Edition != WorldEdition.Parts || World.PartsLayoutVersion != 0 ||
            World.Landscape is not { Template: CityLandscapeTemplate.Starter } land)
        {
            return Fail("Open Overzicht in je eigen startstad om de kust aan te vullen.");
        }
        // A stroke or move that is still in progress blocks dressing, so the terrain edit never
        // overlaps another edit.
        if (_city.Stroking || _city.Moving is not null || _city.MovingProp is not null)
            return Fail("Rond eerst je huidige bouwactie af.");
        // The hash must be exactly 64 hex characters. The limits are 16 patches, 1536 props, 4
        // landmarks, DressingMaximumBuildings buildings and 512 verge items. A null Buildings or
        // Verge array counts as empty; the other arrays must be present.
        if (recipe is null || !DressingId(recipe.Key) || contentHash is not { Length: 64 } || !contentHash.All(Uri.IsHexDigit) ||
            recipe.Patches is null || recipe.Props is null || recipe.Landmarks is null ||
            recipe.Patches.Length > 16 || recipe.Props.Length > 1536 || recipe.Landmarks.Length > 4 ||
            (recipe.Buildings?.Length ?? 0) > DressingMaximumBuildings ||
            (recipe.Verge?.Length ?? 0) > 512)
            return Fail("Dit kustbestand is ongeldig of te groot.");

        // A single position table covers all patches, so the same cell appearing in two patches is
        // a duplicate and rejects the recipe. This also lets later ToDictionary calls over usable
        // cells run without key clashes.
        var cells = new Dictionary<(int X, int Z), CityDressingCell>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var patch in recipe.Patches)
        {
            // Patch ids must be unique under ordinal comparison, and each patch needs between 1
            // and DressingMaximumCells cells.
            if (patch is null || !DressingId(patch.Id) || !ids.Add(patch.Id) ||
                patch.Cells is null || patch.Cells.Length is <= 0 or > DressingMaximumCells)
                return Fail("Ongeldig of dubbel kustperceel.");
            foreach (var cell in patch.Cells)
            {
                // Cells sit on even coordinates and must stay within 1024. Height must lie within
                // both the land's range and 18..54. Water is either -1 or 34, and a 34 requires
                // the height to be at most 33. The running total across all patches is also capped
                // at DressingMaximumCells.
                if (cell is null || !DressingPosition(cell.X, cell.Z) || (cell.X & 1) != 0 || (cell.Z & 1) != 0 ||
                    cell.X + 2 > 1024 || cell.Z + 2 > 1024 || !DressingOutsideQuiet(cell.X, cell.Z, cell.X + 2, cell.Z + 2) ||
                    !DressingGround(cell.Ground) || cell.Height < Math.Max(land.MinimumHeight, 18) ||
                    cell.Height > Math.Min(land.MaximumHeight, 54) ||
                    cell.Water is not (-1 or 34) ||
                    (cell.Water >= 0 && cell.Water <= cell.Height) || !cells.TryAdd((cell.X, cell.Z), cell) ||
                    cells.Count > DressingMaximumCells)
                    return Fail("Een kustcel is ongeldig, dubbel, buiten de bouwgrens of binnen de beschermde stadsrand.");
                // Addition binds tighter than the shift, so this is (cell.X +
                // CityLandscape.Centre) >> 4: the offset coordinate floored to a 16-unit region.
                // The quiet check below then tests that region's whole square, converted back to
                // recipe coordinates, not just the two-unit cell.
                int sourceRegionX = cell.X + CityLandscape.Centre >> 4;
                int sourceRegionZ = cell.Z + CityLandscape.Centre >> 4;
                // Unlike the per-patch skips later, touching a quiet region here rejects the whole
                // recipe.
                if (!DressingOutsideQuiet(
                    sourceRegionX * 16 - CityLandscape.Centre,
                    sourceRegionZ * 16 - CityLandscape.Centre,
                    (sourceRegionX + 1) * 16 - CityLandscape.Centre,
                    (sourceRegionZ + 1) * 16 - CityLandscape.Centre))
                    return Fail("Een kustperceel raakt een beschermde stadsregio.");
            }
        }
        // Props are only checked here; their kind is parsed again at placement, and that second
        // parse relies on this check.
        foreach (var prop in recipe.Props)
        {
            if (prop is null || !CityProps.TryParse(prop.Kind, out var kind) ||
                !DressingPosition(prop.X, prop.Z) || prop.Variant is < 0 or > 2 ||
                prop.Turns is < 0 or > 3)
                return Fail("Ongeldig groenobject.");
        }
        foreach (var element in recipe.Verge ?? [])
        {
            if (!DressingVergeValid(element))
                return Fail("Ongeldig bermobject: alleen planten, hagen, bloemen, banken en lantaarns op halve meters.");
        }
        foreach (var landmark in recipe.Landmarks)
        {
            // Only these four landmark models are accepted, each at a valid position with zero to
            // three quarter turns.
            if (landmark is null || landmark.Model is not ("town-church" or "vulkaan-krater" or "vulkaan-krater-eiland" or "vulkaan-lavastroom") ||
                !DressingPosition(landmark.X, landmark.Z) || landmark.Turns is < 0 or > 3)
                return Fail("Dit monument is niet toegestaan.");
        }
        foreach (var building in recipe.Buildings ?? [])
        {
            if (building is null || !DressingBuildingAllowed(building.Model) ||
                !DressingPosition(building.X, building.Z) || building.Turns is < 0 or > 3)
                return Fail("Dit gebouw is niet toegestaan in een stadsaanvulling.");
        }
        // roadData is filled here and indexed by each replacement's RoadId during placement.
        if (!DressingReplacementData(recipe, out var roadData))
            return Fail("De verwachte straatbomen of wegen zijn ongeldig; niets is toegepast.");

        // The recipe table is bound to one World instance, so switching worlds forgets every key
        // and hash.
        if (!ReferenceEquals(_dressingWorld, World))
        {
            _dressing.Clear();
            _dressingWorld = World;
        }
        // A known key with a different hash is refused. The same key and hash while active reports
        // success with the third flag set and nothing applied. An inactive entry is applied again.
        if (_dressing.TryGetValue(recipe.Key, out var existing))
        {
            if (!string.Equals(existing.Hash, contentHash, StringComparison.Ordinal))
                return Fail("Deze receptnaam hoort al bij andere inhoud. Gebruik een nieuwe naam na ongedaan maken.");
            if (existing.Active)
                return new CityDressingReport(true, false, true, "Deze kustaanvulling is al toegepast.", 0, 0, 0, 0);
        }
        else if (_dressing.Count >= 16)
        {
            // At most 16 distinct recipe keys are kept per world.
            return Fail("Deze sessie heeft al genoeg verschillende kustrecepten verwerkt.");
        }

        List<CityDressingSkip> skipped = [];
        List<CityDressingPatch> usable = [];
        // Regions holding saved part edits or block edits are computed once and reused by every
        // later blocking check.
        var protectedRegions = DressingAuthoredRegions(World.PartWorld.CaptureSave().Edits);
        var regionReasons = new Dictionary<(int X, int Z), string>();
        foreach (var patch in recipe.Patches)
        {
            string? patchReason = null;
            foreach (var cell in patch.Cells)
            {
                // Recipe coordinates are shifted by Centre into landscape coordinates, then
                // shifted right by four to get the 16-unit region. The first blocked cell skips
                // the whole patch.
                int sampleX = cell.X + CityLandscape.Centre, sampleZ = cell.Z + CityLandscape.Centre;
                patchReason = DressingTerrainRegionBlocked(
                    sampleX >> 4, sampleZ >> 4, protectedRegions);
                if (patchReason is not null) break;
                var baseline = land.Cell(sampleX, sampleZ);
                // The baseline is accepted directly when its height is between 10 and 58 and
                // within 32 of the target. Otherwise DressingCoastDeltaAllowed decides; for
                // example, a baseline of 8 fails the first test and falls through to it.
                if (!(baseline.Height >= 10 && baseline.Height <= 58 &&
                      Math.Abs(baseline.Height - cell.Height) <= 32) &&
                      !DressingCoastDeltaAllowed(baseline, land.Baseline(sampleX, sampleZ),
                          cell.Height, land.MinimumHeight))
                {
                    patchReason = "Dit perceel ligt niet op geschikte lage kustgrond.";
                    break;
                }
            }
            if (patchReason is not null) skipped.Add(new(patch.Id, patchReason));
            else usable.Add(patch);
        }

        // A patch may be valid by itself but make a merged plateau too steep. Remove those
        // for this coherent terrain set only; other props/buildings can still be accepted.
        bool reached;
        do
        {
            // The candidate is rebuilt on each pass because removing a patch exposes its
            // neighbours' original land heights.
            var candidate = usable.SelectMany(patch => patch.Cells)
                .ToDictionary(cell => (cell.X, cell.Z));
            reached = false;
            // Iterating a snapshot lets patches be removed during the pass. All patches in one
            // pass are judged against the same candidate, and the loop ends because every repeat
            // removes at least one patch.
            foreach (var patch in usable.ToArray())
                if (patch.Cells.Any(cell => DressingJuncture(cell, candidate)))
                {
                    usable.Remove(patch);
                    skipped.Add(new(patch.Id, "De aansluiting zou een te hoge terreinwand maken."));
                    reached = true;
                }
        } while (reached);
        // Nothing reaches the landscape until Commit.
        var edit = land.BeginEdit();
        CityLandscapeUndo? undo = null;
        List<CityProp> scenery = [];
        List<World.PlacedTownSet> landmarks = [];
        HashSet<int> vergeSceneryIds = [];
        List<DressingStreetSwap> roadSwaps = [];
        // A snapshot of all scenery by id is taken only when replacements exist and is passed to
        // DressingStreetNeighbours.
        Dictionary<int, CityProp>? claimed = recipe.Replacements is not { Length: > 0 }
            ? null : World.Scenery.All.ToDictionary(prop => prop.Id);
        int changed = 0, changedPatches = 0, replacementIndex = 0;
        int landmarkCount = 0;
        try
        {
            foreach (var patch in usable)
            {
                int cellsInPatch = 0;
                foreach (var cell in patch.Cells)
                {
                    // Landscape cells are addressed at half resolution, so (recipe + Centre) >> 1
                    // gives the edit index. Only cells whose Set returns true are counted, and
                    // changedPatches counts patches with at least one such cell.
                    if (edit.Set(cell.X + CityLandscape.Centre >> 1,
                        cell.Z + CityLandscape.Centre >> 1, cell.Height,
                        cell.Ground, cell.Water))
                        cellsInPatch++;
                }
                changed += cellsInPatch;
                if (cellsInPatch > 0) changedPatches++;
            }
            // Terrain is committed and applied before any scenery so the objects are checked and
            // placed on the new ground. The resulting undo record serves both the pushed action
            // and the rollback below.
            undo = edit.Commit();
            World.ApplyLandscape(undo.Regions);
            var replaced = new Dictionary<int, CityProp>();
            // Replacements run in order. The replaced table lets later block checks see swaps
            // already made in this run.
            foreach (var replacement in recipe.Replacements ?? [])
            {
                var before = DressingExpectedProp(replacement.Expected);
                CityProps.TryParse(replacement.Kind, out var replacementKind);
                // The with-expression keeps the expected prop's id and position and changes only
                // kind and variant.
                var after = before with { Kind = replacementKind, Variant = (byte)replacement.Variant };
                var road = roadData[replacement.RoadId];
                string? replacementReason = DressingStreetReplacementBlocked(before, after, road, protectedRegions,
                    false, null, null, null, replaced);
                // ReplaceExpected is reached only when the block check passes; if it refuses, its
                // own reason is recorded.
                if (replacementReason is null && World.Scenery.ReplaceExpected(before, after, out replacementReason))
                {
                    roadSwaps.Add(new(before, after, road,
                        DressingStreetNeighbours(before, claimed)));
                    replaced[after.Id] = after;
                }
                else skipped.Add(new("replacement-" + replacementIndex,
                    replacementReason ?? "Deze straatboom kan niet veilig worden aangepast."));
                replacementIndex++;
            }
            // Placed buildings go into the same landmarks list as monuments; landmarkCount counts
            // only the buildings so the report can separate the two.
            for (int i = 0; i < (recipe.Buildings?.Length ?? 0); i++)
            {
                var building = recipe.Buildings![i];
                string? reason = DressingBuildingBlocked(building, protectedRegions, out var position);
                int landmark = reason is null
                    ? World.PlaceTownSet(building.Model, position, building.Turns, false) : -1;
                if (landmark >= 0 && World.TryGetPlacedTownSet(landmark, out var placedBuilding))
                {
                    landmarks.Add(placedBuilding);
                    landmarkCount++;
                }
                else skipped.Add(new("building-" + i,
                    reason ?? "Het gebouw kon hier niet geplaatst worden."));
            }
            for (int i = 0; i < recipe.Props.Length; i++)
            {
                var item = recipe.Props[i];
                CityProps.TryParse(item.Kind, out var kind);
                // Props are placed in landscape coordinates, shifted by Centre like the terrain
                // cells.
                var prop = CityPropAt(item.X + CityLandscape.Centre, item.Z + CityLandscape.Centre,
                    kind, (byte)item.Variant, item.Turns);
                string? objectReason = DressingPropBlocked(prop, protectedRegions);
                if (objectReason is null && World.Scenery.TryAdd(prop, out var added, out objectReason))
                    scenery.Add(added);
                else
                    skipped.Add(new("prop-" + i, objectReason ?? "Dit groenobject past hier niet."));
            }
            for (int i = 0; i < (recipe.Verge?.Length ?? 0); i++)
            {
                var item = recipe.Verge![i];
                CityProps.TryParse(item.Kind, out var kind);
                var prop = CityPropAt(item.X + CityLandscape.Centre, item.Z + CityLandscape.Centre,
                    kind, (byte)item.Variant, item.Turns);
                string? objectReason = DressingVergeBlocked(prop, protectedRegions);
                if (objectReason is null && World.Scenery.TryAdd(prop, out var added, out objectReason))
                {
                    scenery.Add(added);
                    // Verge items share the scenery list, but their ids are kept apart so the
                    // props and verge counts can be reported separately.
                    vergeSceneryIds.Add(added.Id);
                }
                else skipped.Add(new("verge-" + i, objectReason ?? "Dit bermobject past hier niet."));
            }
            for (int i = 0; i < recipe.Landmarks.Length; i++)
            {
                var item = recipe.Landmarks[i]; var key = "landmark-" + i;
                // A monument is skipped when any placed set parses to the same source model, so
                // each one appears at most once.
                if (World.PlacedTownSets.Any(set => CityModelVariants.TryParse(set.Model, out var parsed) &&
                                                     parsed.Source == item.Model))
                {
                    skipped.Add(new(key, "Dit monument staat al in de stad; het bestaande gebouw blijft behouden.")); continue;
                }
                if (!World.TryGetRealTownModelBounds(item.Model, out var sourceMin, out var sourceMax))
                {
                    skipped.Add(new(key, "Het monumentmodel is nog niet geladen.")); continue;
                }
                var rotatedMin = BrickPartPlacement.Rotate(sourceMin, item.Turns);
                var rotatedMax = BrickPartPlacement.Rotate(sourceMax, item.Turns);
                // Rotation can swap the corners, so min and max are derived again per axis.
                var min = Vector3.Min(rotatedMin, rotatedMax);
                var max = Vector3.Max(rotatedMin, rotatedMax);
                float targetX = item.X + CityLandscape.Centre;
                float targetZ = item.Z + CityLandscape.Centre;
                int localMin = int.MaxValue, localMax = int.MinValue;
                string? buildingReason = null;
                // The footprint is sampled every 2 units in landscape coordinates. Any sample
                // outside the build area or under water sets the reason, but sampling continues so
                // the height range stays complete.
                for (int sampleZ = (int)MathF.Floor(targetZ + min.Z);
                     sampleZ <= MathF.Ceiling(targetZ + max.Z); sampleZ += 2)
                for (int sampleX = (int)MathF.Floor(targetX + min.X);
                     sampleX <= MathF.Ceiling(targetX + max.X); sampleX += 2)
                {
                    var baseline = land.Cell(sampleX, sampleZ);
                    if (!land.InBuildArea(sampleX, sampleZ) || baseline.Water > baseline.Height)
                        buildingReason = "Het monument vraagt vrije, droge grond binnen het bouwgebied.";
                    localMin = Math.Min(localMin, baseline.Height);
                    localMax = Math.Max(localMax, baseline.Height);
                }
                // The footprint must already be flat; for example, sampled heights of 30 and 32
                // refuse the monument.
                if (localMax != localMin && buildingReason is null)
                    buildingReason = "Het monument vraagt een reeds vlak perceel; de kustknop vlakt niets af.";
                // The model's lower bound is placed one unit above the highest sampled cell. With
                // localMax 30 and min.Y of -2, position Y is 33 and the bottom of the model sits
                // at 31.
                var position = new Vector3(targetX, localMax + 1 - min.Y, targetZ);
                // From here on min and max are the world-space box.
                min += position; max += position;
                // The church is exempt from the quiet check; the volcano models must lie entirely
                // outside it.
                if (item.Model != "town-church" &&
                    !DressingOutsideQuiet(min.X - CityLandscape.Centre, min.Z - CityLandscape.Centre,
                                          max.X - CityLandscape.Centre, max.Z - CityLandscape.Centre))
                    buildingReason = "Vulkaandetails moeten buiten de beschermde stad blijven.";
                // This check overwrites any earlier reason, while the two ??= checks that follow
                // run only when no reason is set yet.
                if (DressingHasAuthoredRegion(min, max, protectedRegions))
                    buildingReason = "Hier staan of stonden onderdelen van de speler.";
                buildingReason ??= DressingObjectsBlocked(min, max, 0f);
                buildingReason ??= World.PlacedTownSetBlocked(item.Model, position, item.Turns, false);
                int building = buildingReason is null
                    ? World.PlaceTownSet(item.Model, position, item.Turns, false) : -1;
                if (building >= 0 && World.TryGetPlacedTownSet(building, out var landmark)) landmarks.Add(landmark);
                else skipped.Add(new(key, buildingReason ?? "Het monument kon hier niet geplaatst worden."));
            }

            // The action is pushed only when some terrain cell, object, landmark or swap actually
            // changed.
            bool applied = changed > 0 || scenery.Count > 0 || landmarks.Count > 0 ||
                (roadSwaps.Count > 0);
            if (applied)
            {
                existing ??= new(contentHash);
                _dressing[recipe.Key] = existing;
                // undo is non-null here because Commit has already run. The verge id set is passed
                // as null when it is empty.
                CityPush(new CityDressingAction(World, undo!, scenery.ToArray(), landmarks.ToArray(),
                    roadSwaps.ToArray(), existing, (recipe.Buildings?.Length ?? 0) > 0,
                    vergeSceneryIds.Count > 0 ? vergeSceneryIds : null)
                {
                    Label = (recipe.Buildings?.Length ?? 0) > 0
                        ? "stad en parken aangevuld"
                        : "kust en groen aangevuld"
                });
                existing.Active = true;
            }

            // The message wording depends on whether the recipe has buildings, then on whether any
            // verge items were placed.
            string message = !applied
                ? "Niets gewijzigd: de geschikte plekken zijn al ingericht of bezet."
                : (recipe.Buildings?.Length ?? 0) > 0
                    ? $"Stad en parken aangevuld: {landmarkCount} gebouwen en {scenery.Count} groenobjecten. Ctrl+Z maakt dit ongedaan."
                    : vergeSceneryIds.Count > 0
                        ? $"Kust en groen aangevuld: {changed} terrein-cellen, {scenery.Count - vergeSceneryIds.Count} groenobjecten, {vergeSceneryIds.Count} bermobjecten op de stoep, {roadSwaps.Count} straatbomen aangepast, {landmarks.Count} monumenten. Ctrl+Z maakt dit ongedaan."
                        : $"Kust en groen aangevuld: {changed} terrein-cellen, {scenery.Count} groenobjecten, {roadSwaps.Count} straatbomen aangepast, {landmarks.Count} monumenten. Ctrl+Z maakt dit ongedaan.";
            if (skipped.Count > 0)
                message += $" {skipped.Count} onderdelen overgeslagen; bestaande inrichting blijft behouden.";
            // The props count excludes verge items, and the landmark count excludes buildings,
            // which are reported separately as landmarkCount.
            return new CityDressingReport(true, applied, false, message, changed, changedPatches,
                scenery.Count - vergeSceneryIds.Count, landmarks.Count - landmarkCount,
                skipped.ToArray(), roadSwaps.Count, landmarkCount, vergeSceneryIds.Count);
        }
        catch (Exception)
        {
            // Rollback clears the active flag, removes placed sets and scenery, and reverts swaps
            // newest first so chained replacements unwind correctly.
            if (existing is not null) existing.Active = false;
            foreach (var landmark in landmarks) World.RemovePlacedTownSet(landmark.Building);
            foreach (var prop in scenery) World.Scenery.Remove(prop.Id);
            foreach (var swap in roadSwaps.AsEnumerable().Reverse())
                World.Scenery.ReplaceExpected(swap.After, swap.Before, out _);
            // If the failure happened before Commit, committing now still produces an undo record
            // that UndoLandscape can reverse.
            undo ??= edit.Commit();
            World.UndoLandscape(undo);
            return Fail("De kustaanvulling kon niet worden voltooid; de wijzigingen zijn teruggenomen.");
        }
    }

    /// <summary>
    /// Gathers 16-unit region keys touched by player work. Part edits cover every region their
    /// bounds span, clamped to indices 448 through 575 per axis. Edits with a generated address add
    /// that one region, and collected block edits add (x &gt;&gt; 4, z &gt;&gt; 4).
    /// </summary>
    HashSet<(int X, int Z)> DressingAuthoredRegions(BrickPartEdit[] edits)
    {
        var regions = new HashSet<(int X, int Z)>();
        foreach (var edit in edits)
        {
            if (edit.Part is { } part)
            {
                var (lower, upper)=part.Bounds;
                for (int gz=Math.Max((int)MathF.Floor(lower.Z/16f), 448);gz<=Math.Min((int)MathF.Floor(upper.Z/16f), 575);gz++)
                for (int gx=Math.Max((int)MathF.Floor(lower.X/16f), 448);gx<=Math.Min((int)MathF.Floor(upper.X/16f), 575);gx++)regions.Add((gx,gz));
            }
            else if(BrickPartWorld.TryGeneratedAddress(edit.Id,out int generatedX,out int generatedZ,out _))
                regions.Add((generatedX, generatedZ));
        }
        var edited = new List<(int X, int Y, int Z, byte Block)>();
        World.CollectEdits(edited);
        foreach (var (x, _, z, _) in edited) regions.Add((x >> 4, z >> 4));
        return regions;
    }
    /// <summary>
    /// Both ends of the region range are inclusive, so a box from 31 to 33 on X checks regions 1
    /// and 2.
    /// </summary>
    static bool DressingHasAuthoredRegion(Vector3 min, Vector3 max, HashSet<(int X, int Z)> authored)
    {
        for (int gz = (int)MathF.Floor(min.Z / 16f); gz <= (int)MathF.Floor(max.Z / 16f); gz++)
            for (int gx = (int)MathF.Floor(min.X / 16f); gx <= (int)MathF.Floor(max.X / 16f); gx++)
                if (authored.Contains((gx, gz))) return true;
        return false;
    }
    /// <summary>
    /// Returns the first reason a terrain region is taken, checking in this order: a landscape
    /// region or player edit, roads or plazas with a 1-unit margin, placed sets, rail, scenery
    /// within 5 units, then forest trees in the region.
    /// </summary>
    string? DressingTerrainRegionBlocked(int regionX,int regionZ,
                                         HashSet<(int X, int Z)> authored)
    {
        var land = World.Landscape;
        float minimumX = regionX * 16, minimumZ = regionZ * 16;
        float maximumX = minimumX + 16f, maximumZ = minimumZ + 16f;
        if (land.RegionOf(regionX, regionZ) is not null ||
            authored.Contains((regionX, regionZ)))
            return "Dit terrein is al door de stad of speler bewerkt.";
        // Plaza bounds are halved before being compared with the region square.
        if (World.Roads?.RoadIn(new(minimumX - 1, minimumZ - 1),
                                new(maximumX + 1, maximumZ + 1)) == true ||
            World.Roads?.Plazas.Any(p => minimumX < p.X1 * .5f && maximumX > p.X0 * .5f &&
                                         minimumZ < p.Z1 * .5f && maximumZ > p.Z0 * .5f) == true)
            return "Hier ligt een weg of plein.";
        if (World.PlacedTownSets.Any(s => World.TryGetPlacedTownSetBox(s.Model,
                s.Position, s.QuarterTurns, out var lower, out var upper) &&
            DressingIntersects(minimumX, minimumZ, maximumX, maximumZ, lower, upper)))
            return "Hier staat een gebouw.";
        if (CityRailInTheWay(new(minimumX, 0, minimumZ),
            new(maximumX, World.Height, maximumZ)) is not null) return "Hier ligt een spoorbaan.";
        if (World.Scenery?.Query(new Vector2(minimumX - 5, minimumZ - 5),
            new Vector2(maximumX + 5, maximumZ + 5)).Count > 0)
            return "Hier staan bestaande groenobjecten.";
        var forest = new List<CityProp>();
        land.CollectForest(regionX, regionZ, forest);
        return forest.Count > 0 ? "Hier staan bestaande landschapsbomen." : null;
    }
    /// <summary>
    /// Returns the first reason an object box is blocked, checking in this order: both corners
    /// inside the build area, existing town overlap, roads, rail, scenery within 2 units, then
    /// forest trees. Passing checkRoad false skips the road test only.
    /// </summary>
    string? DressingObjectsBlocked(Vector3 min, Vector3 max, float roadMargin,
                                   bool checkRoad = true)
    {
        var land = World.Landscape;
        if (!land.InBuildArea(min.X, min.Z) || !land.InBuildArea(max.X, max.Z))
            return "Dit object past niet binnen het bouwgebied.";
        if (World.OverlapsRealTown(min, max)) return "Hier staat al een gebouw.";
        if (checkRoad && (
            World.Roads?.RoadIn(new(min.X - roadMargin, min.Z - roadMargin),
                                new(max.X + roadMargin, max.Z + roadMargin)) == true ||
            World.Roads?.Covers((min.X + max.X) * .5f, (min.Z + max.Z) * .5f) == true))
            return "Hier moet de weg of stoep vrij blijven.";
        var rail = CityRailInTheWay(min, max);
        if (rail is not null) return rail;
        if (World.Scenery?.Query(new Vector2(min.X - 2, min.Z - 2),
            new Vector2(max.X + 2, max.Z + 2)).Count > 0) return "Hier staan al groenobjecten.";
        var forest = new List<CityProp>();
        // Forest is gathered from every region within 5 units of the box, then filtered to trees
        // whose halved stud position lies within 3 units of it.
        for (int gz = (int)MathF.Floor((min.Z - 5) / 16f);
            gz <= (int)MathF.Floor((max.Z + 5) / 16f); gz++)
        for (int gx = (int)MathF.Floor((min.X - 5) / 16f);
            gx <= (int)MathF.Floor((max.X + 5) / 16f); gx++)
            land.CollectForest(gx, gz, forest);
        return forest.Any(p => p.StudX * .5f >= min.X - 3 && p.StudX * .5f <= max.X + 3 &&
                               p.StudZ * .5f >= min.Z - 3 && p.StudZ * .5f <= max.Z + 3)
            ? "Hier staan bestaande landschapsbomen." : null;
    }
}
