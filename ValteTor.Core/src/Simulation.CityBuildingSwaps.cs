/*
 * Town-editing commands for the city view: turning a terrain stroke or a road line into undoable
 * actions, swapping a building for a colour or mirror variant, and applying a recipe of up to
 * eight building replacements read from a file. Each editing path builds its change, records it
 * with CityPush and reports failure through the city state's Message. ApplyCityBuildingSwaps
 * validates the recipe and consults a per-world table of session stamps. It then runs
 * BuildingSwapCheck, which itself calls BuildingSwapCurrent, before World.BuildingSwapReplaceExact
 * replaces anything. The remaining members steer streaming, camera pose and water around the city
 * camera while the city view is engaged, plus small range and overlap helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // The town terrain edits of one stroke become a single undoable action.
    private void CityEndTownStroke()
    {
        var ct = _city;
        // Rest entries are dropped even when the stroke changed nothing.
        ct.TownRests.Clear();
        // A stroke that neither placed nor removed anything leaves no undo entry.
        if (ct.TownPlaced.Count + ct.TownRemoved.Count == 0) return;
        // Both collections are copied into arrays here because they are cleared right after, so
        // the action keeps its own snapshot.
        CityPush(new CityTownLandAction(ct.TownPlaced.Values.ToArray(), ct.TownRemoved.ToArray())
        { Label = "terrein aangepast" });
        ct.TownPlaced.Clear();
        ct.TownRemoved.Clear();
    }

    // Walking a road line stamps flat tiles cell by cell.
    private CityAction CityPlaceTownRoad(List<Vector3> line, float width, CityGround ground)
    {
        var ct = _city;
        // Half-width is at least 1, so a zero or tiny width still covers cells whose centre lies
        // within 1 unit of the line; width 3 gives half 1.5.
        float half = MathF.Max(width * 0.5f, 1f);
        // A set, so cells covered by two overlapping segments are stamped once.
        var cells = new HashSet<(int x, int z)>();
        // Each segment runs from point i-1 to point i; a line with fewer than two points yields no
        // cells.
        for (int i = 1; i < line.Count; i++)
        {
            float ax = line[i - 1].X, az = line[i - 1].Z;
            float dx = line[i].X - ax, dz = line[i].Z - az;
            float len2 = dx * dx + dz * dz;
            // Cells are 2 units wide, so dividing by 2 gives the cell index; the segment's box is
            // widened by half and then by one more cell on each side. Example: ax=10, dx=4,
            // half=1.5 gives fromX=floor(8.5/2)-1=3 and toX=floor(15.5/2)+1=8.
            int fromX = (int)MathF.Floor((MathF.Min(ax, ax + dx) - half) / 2f) - 1;
            int toX = (int)MathF.Floor((MathF.Max(ax, ax + dx) + half) / 2f) + 1;
            int fromZ = (int)MathF.Floor((MathF.Min(az, az + dz) - half) / 2f) - 1;
            int toZ = (int)MathF.Floor((MathF.Max(az, az + dz) + half) / 2f) + 1;
            for (int z = fromZ; z <= toZ; z++)
                for (int x = fromX; x <= toX; x++)
                {
                    // Cell centre (2x+1, 2z+1), taken relative to the segment start.
                    float cx = x * 2f + 1f - ax, cz = z * 2f + 1f - az;
                    // t is the centre's projection onto the segment, clamped to its ends; a
                    // zero-length segment uses its start point, so the stamp becomes a disc.
                    float t = len2 > 0f ? Math.Clamp((cx * dx + cz * dz) / len2, 0f, 1f) : 0f;
                    float px = cx - t * dx, pz = cz - t * dz;
                    // (px, pz) is the offset from the nearest point on the segment; the cell
                    // counts when its centre lies within half of it.
                    if (px * px + pz * pz <= half * half) cells.Add((x, z));
                }
        }
        string top = CityGrounds.TopPart(ground);
        int topColour = CityGrounds.TopColour(ground);
        var parts = new List<BrickPartPlacement>();
        // Sorting the tuples by x then z gives the same placement order for the same cells each
        // time.
        foreach (var (x, z) in cells.OrderBy(cell => cell))
        {
            if (CityPavedCell(x, z)) continue;                 // a plaza underneath already paved
            var around = CityTownLandIn(x, z);
            if (around.Any(part => CityIsTownRoad(part))) continue;     // already a road
            float under_ = CityTownLandTop(x, z);
            // The plate height and sub-plate offset come from the land top under the cell.
            var (plateY, hi) = CityPlateFor(under_);
            var roadParts = new BrickPartPlacement[4];
            bool roadFits = true;
            // Each 2-unit cell gets four parts at stud offsets 0 and 2 along both axes from stud
            // origin x*4, z*4, stored at index dx*2+dz.
            for (int dx = 0; dx < 2 && roadFits; dx++)
                for (int dz = 0; dz < 2 && roadFits; dz++)
                {
                    var part = new BrickPartPlacement(
                        0L, top, topColour, x * 4 + dx * 2, plateY, z * 4 + dz * 2, 0, 0)
                    { SubPlateY = hi };
                    roadFits &= CityTownPartFits(part);
                    roadParts[dx * 2 + dz] = part;
                }
            // A cell is all or nothing: if any of its four parts would not fit, none are added.
            if (!roadFits) continue;
            parts.AddRange(roadParts);
        }
        // Nothing to place means every cell was paved, already road, or blocked.
        if (parts.Count == 0)
        {
            ct.Message = "Hier ligt al weg, of er is geen plek voor een weg.";
            return null;
        }
        var placed = CityPlaceTownParts(parts);
        // Only parts that CityPlaceTownParts actually placed go into the action, with nothing
        // removed; if none were placed there is no action.
        return placed.Count > 0 ? new CityTownLandAction(placed.ToArray(), Array.Empty<BrickPartPlacement>())
        { Label = "weg aangelegd" } : null;
    }

    // Picks a colour or mirror variant of the same source model, either for the
    // building tool or for the selected building.
    private bool CityVariantCommand(string id)
    {
        var ct = _city;
        // The id must parse as a variant and have known model bounds before either use below.
        if (!CityModelVariants.TryParse(id, out var recipe) ||
            !World.TryGetRealTownModelBounds(id, out _, out _))
        { ct.Message = "Dit model is niet beschikbaar."; return false; }
        // With the building tool active on the same source model, only the tool's model changes;
        // nothing in the world is touched.
        if (ct.Tool == "building" && CityModelVariants.SourceOf(ct.Model) == recipe.Source)
        { ct.Model = id; return true; }
        if (ct.Selection is CitySelection selected && selected.Kind == "building" &&
            World.TryGetPlacedTownSet(selected.Id, out var old) &&
            CityModelVariants.SourceOf(old.Model) == recipe.Source)
        {
            // Choosing the variant already standing is a success with no action pushed.
            if (old.Model == id) return true;
            var swap = CitySwapVariant(old, id, out string error);
            if (swap is null) { ct.Message = error; return false; }
            CityPush(new CityVariantAction(old, swap.Value) { Label = "kleur of spiegeling gekozen" });
            // The selection points at the building id of the set now standing.
            ct.Selection = new CitySelection("building", swap.Value.Building, id, id);
            return true;
        }
        // Neither the tool nor a matching selected building applies: false, without setting a
        // message.
        return false;
    }

    private World.PlacedTownSet? CitySwapVariant(World.PlacedTownSet set, string id, out string error)
    {
        error = null;
        // Removal keys pack the building in the bits above 24 and the part index in the low 24
        // bits; key (5 << 24) | 7 is part 7 of building 5. They are gathered before the set is
        // withdrawn.
        var holes = World.RemovedRealTownParts
            .Where(key => (key >> 24) == set.Building).ToArray();
        if (!World.RemovePlacedTownSet(set.Building))
        { error = "Dit gebouw staat er niet meer."; return null; }
        // The replacement keeps every field of the old set except Model.
        bool restored = World.RestorePlacedTownSet(set with { Model = id }, false, false);
        if (!restored)
        {
            error = World.PlacedTownSetBlocked(id, set.Position, set.QuarterTurns, false,
                null) ?? "Zo past het hier niet.";
            // The blocking reason has already been captured, so the old set can be put back and
            // the building does not vanish.
            World.RestorePlacedTownSet(set, false, false);   // undo the withdrawal
        }
        // The recorded removals are reapplied on both outcomes, to whichever set stands at that
        // building id afterwards.
        foreach (long key in holes)
            World.RemoveRealTownPart((int)(key >> 24), (int)(key & ((1 << 24) - 1)));
        // Returns the set as now stored, or null when the new model could not be placed.
        return restored && World.TryGetPlacedTownSet(set.Building, out var now) ? now : null;
    }

    // When set, player 1 streams around this point instead of its own position.
    public Vector3? CaptureStreamFocus { get; set; }

    // While the city view is engaged, player 1 streams around the city camera.
    private Vector3 CityStreamPosition(int slot) =>
        slot == 1 && CaptureStreamFocus is { } focus ? focus
        : slot == 1 && CityEngaged ? CityStreamCentre
        : PlayerByIndex(slot).Position;

    private Vector3 CityStreamCentre =>
        _city.Camera.Focus + _city.Camera.StreamAhead(_viewChunks * 16f);

    public PlanetVector? CityStreamEye(PlanetaryRuntime runtime, int local)
    {
        // Same priority as CityStreamPosition: a capture focus wins over the city camera. The eye
        // is lifted 2 units before conversion to planet coordinates, and other locals or a
        // disengaged city get null.
        if (local == 1 && CaptureStreamFocus is { } focus)
            return runtime.Legacy.ToGlobalSmooth(focus + Vector3.UnitY * 2f);
        return local != 1 || !CityEngaged ? null :
            runtime.Legacy.ToGlobalSmooth(CityStreamCentre + Vector3.UnitY * 2f);
    }

    // Blends player 1's own view into the city camera as the city zoom moves out;
    // at full blend the city camera pose is used as is.
    public (PlanetVector Eye, PlanetVector Forward, PlanetVector Up)? CityViewPose(
        PlanetaryRuntime runtime, int local)
    {
        if (local != 1 || !CityEngaged) return null;
        var cc = _city.Camera;
        var actor = runtime.Actor(1);
        var city = PlanetVector.From(cc.Forward);
        var cityUp = PlanetVector.From(cc.Up);
        var cityEye = runtime.Legacy.ToGlobalSmooth(cc.Eye);
        // b is the blend weight from the zoom; 1 or more means the city camera is used outright.
        float b = CityCamera.Blend(cc.Zoom);
        if (b >= 1f) return (cityEye, city, cityUp);
        var physical = PlanetaryViewEye(actor, 1);
        // Forward is interpolated, then normalised; at b=0.5 it is the normalised middle direction
        // of the two.
        var f = PlanetVector.Lerp(actor.ViewForward, city, b).Normalized;
        var u = PlanetVector.Lerp(actor.ViewUp, cityUp, b);
        // Up is made perpendicular to the new forward by removing its component along f, then
        // normalised, so the returned frame stays orthogonal.
        u = (u - f * PlanetVector.Dot(u, f)).Normalized;
        // The eye position is a straight linear blend between the player's physical eye and the
        // city eye.
        return (PlanetVector.Lerp(physical, cityEye, b), f, u);
    }

    /// <summary>City camera focus while the city view is engaged, otherwise the
    /// ordinary camera eye.</summary>
    public Vector3 CityFxEye => CityEngaged ? _city.Camera.Focus : Camera.Eye;
    /// <summary>
    /// The reach is detail-ahead plus 2.2 times the camera distance plus the free shown reach, and
    /// 0 when the city view is disengaged.
    /// </summary>
    public float CityViewReach => CityEngaged
        ? _city.Camera.DetailAhead + _city.Camera.Distance * 2.2f + CityFreeShownReach : 0f;

    // Water and boats follow the city camera focus.
    private void CityStepWater()
    {
        // Without a parts terrain source there is nothing to simulate.
        var parts = World.PartsTerrainSource; if (parts == null) return;
        var ct = _city; var f = ct.Camera.Focus;
        // Summing both revisions gives one generation number that changes when either the
        // landscape or the part world changes; a missing one counts as 0.
        long gen = (World.Landscape?.Revision ?? 0L) + (World.PartWorld?.GenerationRevision ?? 0L);
        // The coarse water only steps when the fine step returns false.
        if (!ct.FineWater.Step(parts, f.X, f.Z, gen, 2)) ct.CoarseWater.Step(parts, f.X, f.Z, gen, 1);
        World.CityMovingBoats(ct.Boats, f.X, f.Z,
            ct.Camera.EyeDistance + CityFreeShownReach, 8);
    }
    private static bool BuildingSwapStock(string model)
    {
        // A stock model is a non-empty name of at most 256 characters with no '~', present in the
        // model box table and with known bounds.
        return !string.IsNullOrEmpty(model) && model.Length <= 256 && !model.Contains('~') &&
            World.RealTownModelBoxes?.ContainsKey(model) == true &&
            World.TryGetRealTownModelBounds(model, out _, out _);
    }
    /// <summary>
    /// Old models may be variants; they qualify when their parsed source is a stock model.
    /// </summary>
    private static bool BuildingSwapOldStock(string model) =>
        CityModelVariants.TryParse(model, out var recipe) && BuildingSwapStock(recipe.Source);

    // Imports replace buildings, so they need an open local city and no build
    // action in progress.
    private string BuildingSwapAvailable()
    {
        var ct = _city;
        // Returns null when swaps may run, otherwise the message to show; first the city must be
        // open, local and on a custom landscape.
        if (ct is null || !ct.Open || CityUnavailableReason() is not null ||
            !World.CustomLandscape || World.Landscape is null)
            return "Open Overzicht in je eigen lokale stad om een gebouw te vervangen.";
        // Any stroke, move, or half-started road or plaza blocks a swap.
        if (_city.Stroking || _city.Moving.HasValue || _city.MovingProp.HasValue ||
            _city.RoadStart.HasValue || _city.PlazaStart.HasValue)
            return "Rond eerst je huidige bouwactie af.";
        return null;
    }

    /// <summary>
    /// The Building field is not compared, only slot, model, position and turns.
    /// </summary>
    private static bool BuildingSwapPose(World.PlacedTownSet set,
        CityBuildingSwapExpected expected, string model) =>
        set.Slot == expected.Slot && set.Model == model &&
        set.Position == expected.Position && set.QuarterTurns == expected.Turns;

    /// <summary>
    /// Verifies and swaps every planned building as one undoable action. A session
    /// stamp keyed by the recipe name keeps the same recipe from being applied twice.
    /// Every target is verified first; nothing is replaced if a check fails.
    /// </summary>
    public CityBuildingSwapReport ApplyCityBuildingSwaps(
        CityBuildingSwapRecipe recipe, string contentHash)
    {
        // Every failure goes through the shared failure report.
        static CityBuildingSwapReport Report(string reason) => BuildingSwapFailure(reason);
        string unavailable = BuildingSwapAvailable();
        if (unavailable != null) return Report(unavailable);
        // The recipe key must pass TerrainId, the content hash must be 64 hex characters, and at
        // most 8 swaps are accepted.
        if (recipe == null || !CityLandscape.TerrainId(recipe.Key) ||
            contentHash == null || contentHash.Length != 64 ||
            !contentHash.All(Uri.IsHexDigit) || recipe.Swaps == null ||
            recipe.Swaps.Length > 8)
            return Report("Dit bestand voor gebouwkeuzes is ongeldig of te groot.");
        // A non-empty recipe must carry the current world edit token, so a recipe read against
        // another world state is refused.
        if (recipe.Swaps.Length > 0 && (string.IsNullOrEmpty(recipe.WorldToken) ||
                recipe.WorldToken != World.CityEditToken))
            return Report("Je wereld is intussen veranderd; laad de gebouwkeuzes opnieuw voordat je ze toepast.");
        var slots = new HashSet<int>();
        foreach (var swap in recipe.Swaps)
        {
            var expected = swap?.Expected;
            // Each swap needs a unique slot in 0..4095, an old model whose source is stock, a
            // stock new model, and a quarter-turn count of 0..3. Its position must be finite, with
            // X and Z within 1024 of zero and Y between 0 and World.Height.
            if (expected == null || expected.Slot is < 0 or >= 4096 ||
                !slots.Add(expected.Slot) ||
                !BuildingSwapOldStock(expected.Model) ||
                !BuildingSwapStock(swap.Model) ||
                expected.Turns is < 0 or > 3 || !float.IsFinite(expected.X) ||
                !float.IsFinite(expected.Y) || !float.IsFinite(expected.Z) ||
                MathF.Abs(expected.X) > 1024f ||
                MathF.Abs(expected.Z) > 1024f ||
                expected.Y < 0f || expected.Y > World.Height)
                return Report("Een gebouwkeuze heeft een ongeldig model, adres of oorspronkelijke positie.");
        }
        // An empty recipe passes validation and reports success with zero swaps, changing nothing.
        if (recipe.Swaps.Length == 0)
            return new CityBuildingSwapReport(true, false, false,
                "Gebouwkeuzes kunnen veilig uit een bestand worden geladen.", 0);
        // Stamps belong to one World instance; a different World discards them all.
        if (!ReferenceEquals(_buildingSwapWorld, World))
        {
            _buildingSwaps.Clear();
            _buildingSwapWorld = World;
        }
        // A recipe key reused with another content hash is refused. An active stamp for the same
        // content is re-verified and reported as already applied rather than applied twice.
        if (_buildingSwaps.TryGetValue(recipe.Key, out var owned))
        {
            if (owned.Hash != contentHash)
                return Report("Deze receptnaam hoort al bij andere inhoud. Gebruik een nieuwe naam na ongedaan maken.");
            if (owned.Active)
            {
                if (!BuildingSwapCurrent(owned.Current, out string staleOwned))
                    return Report(staleOwned);
                return new CityBuildingSwapReport(true, false, true,
                    "Deze gebouwkeuzes zijn al toegepast.", owned.Current.Length);
            }
        }
        else if (_buildingSwaps.Count >= 32)
        {
            // At most 32 distinct recipe keys are stamped per World.
            return Report("Deze sessie heeft al genoeg verschillende gebouwkeuzes verwerkt.");
        }

        var from = new World.PlacedTownSet[recipe.Swaps.Length];
        bool allTargets = true;
        for (int i = 0; i < from.Length; i++)
        {
            var swap = recipe.Swaps[i];
            // Buildings for recipe slots are looked up at building id 2000000 plus the slot; slot
            // 12 is building 2000012.
            if (!World.TryGetPlacedTownSet(
                    2000000 + swap.Expected.Slot, out from[i]))
                return Report("Het verwachte gebouw staat hier niet meer.");
            // allTargets stays true only if every target already shows the new model at its
            // expected pose.
            allTargets &= BuildingSwapPose(from[i], swap.Expected, swap.Model);
        }
        // When every target is already replaced, they are verified unchanged and the report says
        // nothing was done, so a repeated import applies nothing.
        if (allTargets)
        {
            if (!BuildingSwapCurrent(from, out string already))
                return Report(already);
            return new CityBuildingSwapReport(true, false, true,
                "Deze gebouwen staan al op de gekozen plek.", from.Length);
        }
        // Otherwise every target must still show its expected old model at the expected pose; a
        // mix of replaced and unreplaced targets fails here before anything changes.
        for (int i = 0; i < from.Length; i++)
            if (!BuildingSwapPose(from[i], recipe.Swaps[i].Expected,
                    recipe.Swaps[i].Expected.Model))
                return Report("Het oorspronkelijke gebouw of zijn positie is intussen veranderd; niets is vervangen.");
        // Each new building takes the old one's place and turn.
        var to = from.Select((set, i) => set with
        {
            Model = recipe.Swaps[i].Model,
        }).ToArray();
        // All checks run on the full batch before any replacement.
        if (!BuildingSwapCheck(from, to, out string checkError))
            return Report(checkError);
        // exact holds the sets as the world actually placed them; these, not to, are stamped and
        // recorded for undo.
        if (!World.BuildingSwapReplaceExact(from, to, out var exact,
                out string applyError))
            return Report(applyError);
        // The same stamp instance is handed to the undo action below.
        var stamp = new BuildingSwapStamp(contentHash) { Active = true, Current = exact };
        _buildingSwaps[recipe.Key] = stamp;
        CityPush(new CityBuildingSwapsAction(World, from, exact, stamp)
        { Label = "gebouwen uit bestand vervangen" });
        // Selection and ghost are cleared so neither carries over to the replaced buildings.
        _city.Selection = null; _city.Ghost = null;
        _city.Message = $"{exact.Length} gebouwkeuzes toegepast. Ctrl+Z herstelt de vorige gebouwen.";
        return new CityBuildingSwapReport(true, true, false, _city.Message, exact.Length);
    }

    // Every expected building must still stand as recorded (or, with sameLineage,
    // as the same record), its parts must be untouched, and no saved player edit
    // may lie within its bounds.
    private bool BuildingSwapCurrent(World.PlacedTownSet[] expected, out string error,
        bool sameLineage = false)
    {
        // The error is preset and only cleared once every building passes, so each early return
        // carries it.
        error = "Een vervangen gebouw is intussen gewijzigd; alle gebouwen blijven behouden.";
        // Authored regions come from the edits in a fresh save capture of the part world.
        var recordEdits = DressingAuthoredRegions(World.PartWorld.CaptureSave().Edits);
        foreach (var set in expected)
        {
            // A building fails if it is gone, or differs from its record (unless sameLineage is
            // set and World reports the same record), or its parts are not pristine.
            if (!World.TryGetPlacedTownSet(set.Building, out var current) ||
                (current != set && (!sameLineage ||
                !World.PlacedTownSetSameRecord(in current, in set))) ||
                !World.BuildingSwapPartStatePristine(set.Building))
                return false;
            // Its box must also be computable and free of any authored region.
            if (!World.TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns,
                    out var oldLo, out var oldHi) ||
                DressingHasAuthoredRegion(oldLo, oldHi, recordEdits))
                return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// The comparisons are strict, so boxes that only share a face do not intersect; a max X of 4
    /// against a min X of 4 gives false.
    /// </summary>
    private static bool BuildingSwapIntersects(Vector3 aLo, Vector3 aHi,
        Vector3 bLo, Vector3 bHi) =>
        aLo.X < bHi.X && aHi.X > bLo.X && aLo.Y < bHi.Y && aHi.Y > bLo.Y &&
        aLo.Z < bHi.Z && aHi.Z > bLo.Z;
    private bool BuildingSwapActorsOutside(Vector3 min, Vector3 max)
    {
        // Local players are numbered from 1 to LocalPlayers; inactive ones are ignored.
        for (int local = 1; local <= LocalPlayers; local++)
        {
            if (!IsLocalPlayerActive(local)) continue;
            Vector3 pose;
            if (Planetary is { } runtime)
            {
                // With a planetary runtime the position is mapped back to original coordinates; a
                // player whose position cannot be mapped, or who is not on Earth, is skipped.
                if (!runtime.Legacy.TryToOriginal(runtime.Actor(local).Position,
                        out pose, out var body) || body != SpaceBody.Earth) continue;
            }
            else pose = LocalPlayer(local).Position;
            // A player is treated as a box 0.6 wide and deep and 1.8 tall standing at the pose.
            Vector3 lo = pose - new Vector3(0.3f, 0f, 0.3f);
            Vector3 hi = pose + new Vector3(0.3f, 1.8f, 0.3f);
            // The building box is grown by 0.1 on all sides, so a player just touching it still
            // counts as inside.
            if (BuildingSwapIntersects(min - new Vector3(0.1f), max + new Vector3(0.1f), lo, hi))
                return false;
        }
        return true;
    }
    private bool BuildingSwapCheck(World.PlacedTownSet[] from, World.PlacedTownSet[] to,
        out string error, bool sameLineage = false)
    {
        // Availability and BuildingSwapCurrent are checked again here, so the batch is validated
        // against the present state.
        string unavailable = BuildingSwapAvailable();
        if (unavailable != null) { error = unavailable; return false; }
        if (!BuildingSwapCurrent(from, out error, sameLineage)) return false;
        var recordEdits = DressingAuthoredRegions(World.PartWorld.CaptureSave().Edits);
        // These are the buildings being replaced, left out of the town overlap test below.
        var migratingOriginals = from.Select(set => set.Building).ToHashSet();
        var footprint = new (Vector3 Min, Vector3 Max)[to.Length];
        var ground = World.Landscape;
        for (int i = 0; i < to.Length; i++)
        {
            var set = to[i];
            // New models must parse as variants of a stock source and yield a box at the old set's
            // position and turn.
            if (!BuildingSwapOldStock(set.Model) ||
                !World.TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns,
                    out var min, out var max))
            {
                error = "Dit bibliotheekgebouw is niet beschikbaar.";
                return false;
            }
            // The old box result is not checked; the union of old and new boxes is used for the
            // player-edit and player-presence tests.
            World.TryGetPlacedTownSetBox(from[i].Model, from[i].Position,
                from[i].QuarterTurns, out var oldMin, out var oldMax);
            if (DressingHasAuthoredRegion(Vector3.Min(min, oldMin), Vector3.Max(max, oldMax),
                    recordEdits))
            {
                error = "Hier staan of stonden onderdelen van de speler.";
                return false;
            }
            if (!BuildingSwapActorsOutside(Vector3.Min(min, oldMin), Vector3.Max(max, oldMax)))
            {
                error = "Ga eerst met alle spelers uit en van deze gebouwen.";
                return false;
            }
            // Both footprint corners must lie in the build area, and the box must run from height
            // 0 up to below World.Height.
            if (!ground.InBuildArea(min.X, min.Z) || !ground.InBuildArea(max.X, max.Z) ||
                min.Y < 0f || max.Y >= World.Height)
            { error = "Het hele gebouw moet binnen het bouwgebied passen."; return false; }
            // Ground is sampled every 2 units across the footprint. Every sample must be dry, with
            // water not above height, and Height + 1 must be within 0.01 of the box bottom; min.Y
            // 21 needs cell height 20.
            for (int z = (int)MathF.Floor(min.Z); z <= MathF.Ceiling(max.Z); z += 2)
                for (int x = (int)MathF.Floor(min.X); x <= MathF.Ceiling(max.X); x += 2)
                {
                    var cell = ground.Cell(x, z);
                    if (cell.Water > cell.Height || MathF.Abs(cell.Height + 1 - min.Y) > 0.01f)
                    { error = "Het gebouw vraagt bestaande vlakke, droge ondersteuning op dezelfde hoogte."; return false; }
                }
            // Roads within 1 unit of the footprint block; plaza bounds are halved before the
            // overlap test.
            if ((World.Roads?.RoadIn(new Vector2(min.X - 1f, min.Z - 1f),
                    new Vector2(max.X + 1f, max.Z + 1f)) ?? false) ||
                World.Roads?.Plazas.Any(p => DressingIntersects(min.X, min.Z, max.X, max.Z,
                    new Vector3(p.X0 * 0.5f, 0f, p.Z0 * 0.5f),
                    new Vector3(p.X1 * 0.5f, 0f, p.Z1 * 0.5f))) == true)
            { error = "De weg, stoep of het plein moet vrij blijven."; return false; }
            string railProtection = CityRailInTheWay(min, max);
            if (railProtection != null)
            { error = railProtection; return false; }
            if (World.Works?.Bridges.Any(bridge =>
                    BuildingSwapIntersects(min, max, bridge.Box.Item1, bridge.Box.Item2)) == true)
            { error = "Hier staat een brug of tunnel."; return false; }
            // Any scenery within 2 units of the footprint blocks.
            if (World.Scenery?.Query(new Vector2(min.X - 2, min.Z - 2),
                    new Vector2(max.X + 2, max.Z + 2)).Count > 0)
            { error = "Bestaand groen blijft behouden; dit gebouw past daar niet."; return false; }
            // Forest is collected per 16-unit chunk over the footprint widened by 5; min.X 20 and
            // max.X 40 visit chunks 0 to 2 in x. A tree blocks when its halved stud position lies
            // within 3 units.
            var forest = new List<CityProp>();
            for (int z = (int)MathF.Floor((min.Z - 5f) / 16f);
                 z <= (int)MathF.Floor((max.Z + 5f) / 16f); z++)
                for (int x = (int)MathF.Floor((min.X - 5f) / 16f);
                     x <= (int)MathF.Floor((max.X + 5f) / 16f); x++)
                    ground.CollectForest(x, z, forest);
            if (forest.Any(p => p.StudX * 0.5f >= min.X - 3f && p.StudX * 0.5f <= max.X + 3f &&
                p.StudZ * 0.5f >= min.Z - 3f && p.StudZ * 0.5f <= max.Z + 3f))
            { error = "Bestaande landschapsbomen blijven behouden."; return false; }
            // The inner box is shrunk by 0.05 at the sides, 0.06 at the bottom and 0.02 at the
            // top, so merely touching neighbours or the supporting ground are not overlaps.
            var innerLo = min + new Vector3(0.05f, 0.06f, 0.05f);
            var innerHi = max - new Vector3(0.05f, 0.02f, 0.05f);
            // Only other town buildings and unrelated live edits matter; the
            // buildings being replaced are left out of the overlap check.
            if (World.BuildingSwapOverlapsOtherTown(innerLo, innerHi, migratingOriginals) ||
                World.PartWorld.OverlapsAabb(innerLo, innerHi, 0L))
            { error = "Hier staan andere gebouwen of onderdelen; niets is vervangen."; return false; }
            // Each footprint is compared with those before it, so the new buildings cannot collide
            // with each other.
            footprint[i] = (min, max);
            for (int j = 0; j < i; j++)
                if (BuildingSwapIntersects(min, max, footprint[j].Min, footprint[j].Max))
                { error = "De gekozen gebouwen zouden elkaar raken."; return false; }
        }
        error = null; return true;
    }
    /// <summary>
    /// Ids are 1 to 64 ASCII letters, digits, '-' or '_'.
    /// </summary>
    private static bool DressingId(string value) => value is { Length: > 0 and <= 64 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// The range is half-open: -1024 is allowed, 1024 is not.
    /// </summary>
    private static bool DressingPosition(int x, int z) => x >= -1024 && x < 1024 && z >= -1024 && z < 1024;
    /// <summary>
    /// Only ground values whose byte is 0..5 are accepted.
    /// </summary>
    private static bool DressingGround(CityGround ground) => (byte)ground <= 5;
    private static bool DressingOutsideQuiet(float x0, float z0, float x1, float z1)
    {
        // Clamping -180 into [x0, x1] and -20 into [z0, z1] gives the rectangle's nearest point to
        // (-180, -20), so the test is whether that distance reaches 760. Example: x 500..600 and z
        // 0..10 give a=680, b=20 and 462800 < 577600, so false. Math.Clamp throws if x0 > x1.
        float a = Math.Clamp(-180f, x0, x1) + 180f;
        float b = Math.Clamp(-20f, z0, z1) + 20f;
        return a * a + b * b >= 760f * 760f;
    }
    /// <summary>
    /// Strict overlap in X and Z only; heights are ignored.
    /// </summary>
    private static bool DressingIntersects(
        float x0, float z0, float x1, float z1, Vector3 min, Vector3 max) =>
        x0 < max.X && x1 > min.X && z0 < max.Z && z1 > min.Z;
    // Coastal cells may be raised or lowered within fixed height limits; a cell
    // still at its untouched open-sea baseline may move further.
    internal static bool DressingCoastDeltaAllowed(CityCell current, CityCell baseline,
        int target, int minimumHeight)
    {
        // The wider limits apply only to a cell unchanged from its baseline whose baseline water
        // is 34 and above its height, and whose target does not go below the baseline height.
        bool originallyLand = current == baseline && baseline.Water == 34 &&
            baseline.Water > baseline.Height && target >= baseline.Height;
        // The target must be from max(minimumHeight, 18) to 54, the current height at most 58, and
        // the change at most 64 under the wider limits or 32 otherwise. An unchanged baseline of
        // height 20 and water 34, with target 25 and minimum 12, passes with a change of 5.
        return target >= Math.Max(minimumHeight, 18) &&
            target <= 54 &&
            current.Height >= (originallyLand ? minimumHeight : 10) &&
            current.Height <= 58 &&
            Math.Abs(current.Height - target) <= (originallyLand ? 64 : 32);
    }
}
