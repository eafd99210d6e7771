/*
 * Manages town sets that the player places, removes, restores and loads, and animates a playground
 * with a roundabout and a slide. A set is checked by PlacedTownSetBlocked and then stored in a
 * numbered slot, and its building id is PlacedTownSetBase plus that slot. Sets whose photo model
 * is not available yet are parked in _parkedTownSets until UnparkPlacedTownSets can load them.
 * Every add or remove bumps the revision counters, rebuilds the landscape chunks around the set,
 * and keeps the set's collision boxes in _townBoxes after the static town boxes, indexed by XZ
 * bins. The playground part eases the roundabout's spin, moves pairs of slide actors through a
 * loop of stages, and places riders 1 to 4 who board either ride.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>
    /// Rotates both local model corners and takes the component-wise min and max, because a
    /// rotation can swap which corner is smaller on an axis. The result is then offset by the
    /// position. Returns false with zeroed outputs when the model has no known bounds.
    /// </summary>
    public static bool TryGetPlacedTownSetBox(string model, Vector3 position, int quarterTurns, out Vector3 min, out Vector3 max)
    {
        if (!TryGetRealTownModelBounds(model, out var lo, out var hi))
        {
            min = max = default;
            return false;
        }
        // Masking with 3 maps any turn count into 0..3, including negative counts: -1 & 3 is 3 and
        // 5 & 3 is 1.
        var a = BrickPartPlacement.Rotate(lo, quarterTurns & 3);
        var b = BrickPartPlacement.Rotate(hi, quarterTurns & 3);
        min = Vector3.Min(a, b) + position;
        max = Vector3.Max(a, b) + position;
        return true;
    }

    /// <summary>
    /// Returns a Dutch message for the first check that fails, or null if the set fits. The checks
    /// run in this order: world kind, models loaded, model known, set limit, build bounds, earth,
    /// town overlap and part overlap. PlaceTownSet and RestorePlacedTownSet treat any non-null
    /// result as a refusal.
    /// </summary>
    public string PlacedTownSetBlocked(string model, Vector3 position, int quarterTurns, bool overGreen = false, int[] tolerated = null)
    {
        // Part worlds need layout version 9 or newer, unless they use a custom landscape.
        if (PartWorld is null || (PartsLayoutVersion < 9 && !CustomLandscape))
            return "Echte sets passen alleen in de LEGO-stadwereld.";
        if (RealTownModelBoxes is null)
            return "De stadsmodellen zijn nog niet geladen.";
        if (!TryGetPlacedTownSetBox(model, position, quarterTurns, out var min, out var max))
            return "Deze set zit niet in het modelpakket.";
        // Parked sets count toward the limit as well, so their slots stay reserved.
        if (_placedTownSets.Count + _parkedTownSets.Count >= MaximumPlacedTownSets)
            return "Er staan al 4096 eigen sets. Haal er eerst een weg (Ctrl+Z).";
        // The upper edges are compared with >=, so the box must end strictly inside SizeX and
        // SizeZ. On Y only the bottom edge is checked.
        if (min.X < 0f || min.Z < 0f || max.X >= SizeX || max.Z >= SizeZ || min.Y < 0f)
            return "De hele set past hier niet binnen de bouwgrens.";
        // Only the set's origin is tested for which body it is on, not the whole box.
        if (SpaceBodyAt(position.X, position.Z) != SpaceBody.Earth)
            return "Zet een echte set op aarde neer.";
        // The box is shrunk slightly before the overlap tests, more at the bottom (0.06) than at
        // the top (0.02). A set that only touches a neighbour or the surface below therefore does
        // not count as overlapping; for example, min.Y 0 becomes 0.06.
        var lo = min + new Vector3(0.05f, 0.06f, 0.05f);
        var hi = max - new Vector3(0.05f, 0.02f, 0.05f);
        // A non-empty tolerated list names buildings that this overlap test ignores. A null or
        // empty list falls back to the full check.
        if (tolerated is { Length: > 0 } ? OverlapsRealTownIgnoring(lo, hi, tolerated) : OverlapsRealTown(lo, hi))
            return "Hier staat al een gebouw of set. Kies een vrije plek.";
        // The && binds before ?:, so landscape parts are excluded only when overGreen is set and a
        // terrain source exists. In that case a set may stand on generated greenery; otherwise any
        // overlapping part blocks it.
        if (overGreen && PartsTerrainSource is not null
                ? PartWorld.OverlapsAabbExcept(lo, hi, PartsTerrainSource.IsLandscapePart, false)
                : PartWorld.OverlapsAabb(lo, hi, 0L, false))
            return "Hier staan al onderdelen. Kies een vrije, vlakke plek.";
        return null;
    }

    /// <summary>
    /// Returns the new building id, or -1 when the spot is refused. The lowest slot that is neither
    /// placed nor parked is used; for example, with slots 0, 1 and 3 taken, slot 2 is chosen.
    /// </summary>
    public int PlaceTownSet(string model, Vector3 position, int quarterTurns, bool overGreen = false)
    {
        if (PlacedTownSetBlocked(model, position, quarterTurns, overGreen) is not null)
            return -1;
        int slot = 0;
        while (_placedTownSets.ContainsKey(slot) || _parkedTownSets.ContainsKey(slot))
            slot++;
        _placedTownSets[slot] = new PlacedTownSet(slot, model, position, quarterTurns & 3)
        {
            Generation = checked(++_placedTownSetGeneration),
        };
        // This notification bumps the revisions, appends the set's collision boxes and rebuilds
        // the landscape under the set.
        PlacedTownSetAdded(_placedTownSets[slot]);
        return PlacedTownSetBase + slot;
    }

    /// <summary>
    /// Only ids that map to a placed set are accepted, so a parked set cannot be removed here.
    /// After the dictionary removal succeeds, the undo data, doors, removed-part entries, boxes and
    /// landscape are updated from the removed record.
    /// </summary>
    public bool RemovePlacedTownSet(int building)
    {
        if (!IsPlacedTownSetBuilding(building) || !_placedTownSets.Remove(building - PlacedTownSetBase, out var gone))
            return false;
        RememberTouching(gone);
        ClearPlacedTownDoors(building);
        // Keys in _removedTownParts carry the building id above bit 24, so this drops every entry
        // that belongs to this building.
        _removedTownParts.RemoveWhere(key => key >> 24 == building);
        PlacedTownSetRemoved(building - PlacedTownSetBase);
        ForestUnderSetChanged(gone);
        return true;
    }

    // Onthoudt welke gebouwen de verdwenen set raakte, zodat terugzetten daar niet op vastloopt.
    private void RememberTouching(PlacedTownSet gone)
    {
        // The cache is emptied entirely when it reaches 4096 entries. A restore of an older set
        // then finds no entry and gets the normal, strict checks.
        if (_removedTouching.Count >= 4096)
            _removedTouching.Clear();
        if (!TryGetPlacedTownSetBox(gone.Model, gone.Position, gone.QuarterTurns, out var min, out var max))
            return;
        var lo = min + new Vector3(0.05f, 0.06f, 0.05f);
        var hi = max - new Vector3(0.05f, 0.02f, 0.05f);
        EnsureRealTownRides();
        // Union merges the two queries without duplicate building ids.
        int[] touching = TownBuildingsTouching(lo, hi, gone.Building)
            .Union(LiftBuildingsNear(lo, hi, gone.Building))
            .ToArray();
        // The key holds building, model, position and masked turns, so only a restore of exactly
        // the same set finds this entry.
        _removedTouching[(gone.Building, gone.Model, gone.Position, gone.QuarterTurns & 3)] = touching;
    }

    /// <summary>
    /// Puts a removed set back into its own slot. If the removal cache knows the set, overGreen is
    /// forced on and the buildings it touched are tolerated, so they cannot block its return. Fails
    /// when the slot is out of range or occupied, or when the spot is blocked. The cache entry is
    /// consumed only on success.
    /// </summary>
    public bool RestorePlacedTownSet(PlacedTownSet set, bool sameIdentity = false, bool overGreen = false)
    {
        EnsureRealTownRides();
        var key = (set.Building, set.Model, set.Position, set.QuarterTurns & 3);
        int[] tolerated = null;
        if (_removedTouching.TryGetValue(key, out var touching))
        {
            overGreen = true;
            if (touching.Length != 0)
                tolerated = touching;
        }
        if (set.Slot is < 0 or >= MaximumPlacedTownSets
            || _placedTownSets.ContainsKey(set.Slot)
            || _parkedTownSets.ContainsKey(set.Slot)
            || PlacedTownSetBlocked(set.Model, set.Position, set.QuarterTurns, overGreen, tolerated) is not null)
            return false;
        _removedTouching.Remove(key);
        // The record is copied with normalized turns and a new generation; the caller's generation
        // is kept only for the origin link below.
        _placedTownSets[set.Slot] = set with
        {
            QuarterTurns = set.QuarterTurns & 3,
            Generation = checked(++_placedTownSetGeneration),
        };
        // With sameIdentity, the new generation is linked to the old one so both count as the same
        // set.
        if (sameIdentity)
            RememberPlacedTownSetOrigin(_placedTownSets[set.Slot].Generation, set.Generation);
        PlacedTownSetAdded(_placedTownSets[set.Slot]);
        return true;
    }

    /// <summary>
    /// Replaces every set at once. Doors, placed and parked sets and the touching cache are cleared
    /// first. A null sequence leaves no sets. A second set with the same slot is rejected by both
    /// LoadablePlacedTownSet and ParkPlacedTownSet, so it is dropped. Observers are notified once
    /// at the end, not once per set.
    /// </summary>
    public void LoadPlacedTownSets(IEnumerable<PlacedTownSet> sets)
    {
        ClearPlacedTownDoors(null);
        _placedTownSets.Clear();
        _parkedTownSets.Clear();
        _removedTouching.Clear();
        if (sets is not null)
        {
            foreach (var set in sets)
            {
                if (LoadablePlacedTownSet(set))
                {
                    _placedTownSets[set.Slot] = set with
                    {
                        QuarterTurns = set.QuarterTurns & 3,
                        Generation = checked(++_placedTownSetGeneration),
                    };
                }
                else
                {
                    ParkPlacedTownSet(set);
                }
            }
        }
        PlacedTownSetsChanged();
    }

    /// <summary>
    /// Loads one set and notifies as for a single placement. A set that cannot be loaded goes to
    /// parking, which may silently drop it.
    /// </summary>
    public void LoadPlacedTownSet(PlacedTownSet set)
    {
        if (!LoadablePlacedTownSet(set))
        {
            ParkPlacedTownSet(set);
            return;
        }
        _placedTownSets[set.Slot] = set with
        {
            QuarterTurns = set.QuarterTurns & 3,
            Generation = checked(++_placedTownSetGeneration),
        };
        PlacedTownSetAdded(_placedTownSets[set.Slot]);
    }

    // Sets van eigen foto-modellen die (nog) ontbreken worden bewaard tot het model er is.
    private void ParkPlacedTownSet(PlacedTownSet set)
    {
        // A set is parked only if its slot is valid and free, the total stays under the limit, its
        // model parses, and its source starts with "foto-" but is not yet an own model. Any other
        // set is discarded.
        if (set.Slot is < 0 or >= MaximumPlacedTownSets
            || _placedTownSets.ContainsKey(set.Slot)
            || _parkedTownSets.ContainsKey(set.Slot)
            || _placedTownSets.Count + _parkedTownSets.Count >= MaximumPlacedTownSets
            || !CityModelVariants.TryParse(set.Model, out var recipe)
            || !recipe.Source.StartsWith("foto-", StringComparison.Ordinal)
            || CityOwnModels.Is(recipe.Source))
            return;
        _parkedTownSets[set.Slot] = set with { QuarterTurns = set.QuarterTurns & 3 };
    }

    /// <summary>
    /// Returns how many parked sets were loaded after new own models became available. Sets whose
    /// source is still not an own model stay parked.
    /// </summary>
    public int UnparkPlacedTownSets()
    {
        int loaded = 0;
        // The values are copied first because the loop removes entries from the dictionary and
        // re-adds them.
        foreach (var set in _parkedTownSets.Values.ToArray())
        {
            if (!CityModelVariants.TryParse(set.Model, out var recipe) || !CityOwnModels.Is(recipe.Source))
                continue;
            // The set must leave parking before the load check, because LoadablePlacedTownSet
            // rejects slots that are still parked. If it still cannot load, it is put back.
            _parkedTownSets.Remove(set.Slot);
            if (LoadablePlacedTownSet(set))
            {
                LoadPlacedTownSet(set);
                loaded++;
            }
            else
            {
                _parkedTownSets[set.Slot] = set;
            }
        }
        return loaded;
    }

    /// <summary>
    /// Requires a valid, free slot and a parsable model. Once the model boxes are loaded, the
    /// source must have boxes; before that, the catalog is asked instead.
    /// </summary>
    private bool LoadablePlacedTownSet(PlacedTownSet set)
    {
        if (set.Slot is < 0 or >= MaximumPlacedTownSets
            || _placedTownSets.ContainsKey(set.Slot)
            || _parkedTownSets.ContainsKey(set.Slot)
            || !CityModelVariants.TryParse(set.Model, out var recipe))
            return false;
        if (RealTownModelBoxes is not null)
            return ModelBoxes(recipe.Source, out _);
        return BrickRealTownSetCatalog.Find(recipe.Source) != null;
    }

    /// <summary>
    /// Boxes count as built only when they exist and were built for the current install.
    /// </summary>
    private bool TownBoxesBuilt => _townBoxes is not null && _townBuiltFor == _townInstall;

    /// <summary>
    /// A bulk change rebuilds the boxes of all sets instead of appending them one at a time.
    /// </summary>
    private void PlacedTownSetsChanged()
    {
        PlacedTownSetRevision++;
        RealTownPartRevision++;
        if (TownBoxesBuilt)
            AppendPlacedTownSetBoxes();
    }

    private void PlacedTownSetAdded(PlacedTownSet set)
    {
        PlacedTownSetRevision++;
        RealTownPartRevision++;
        if (TownBoxesBuilt)
            AppendPlacedTownSetBoxes(set);
        ForestUnderSetChanged(set);
    }

    // Laat het gegenereerde landschap onder en rond de set opnieuw opbouwen.
    private void ForestUnderSetChanged(PlacedTownSet set)
    {
        // Returns without action when there is no landscape or part world, or when the set's box
        // is unknown.
        if (Landscape is null || PartWorld is null)
            return;
        if (!TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns, out var min, out var max))
            return;
        if (CityModelVariants.TryParse(set.Model, out var recipe) && CityOwnModels.IsFarmPlot(recipe.Source))
        {
            // Farm plots widen the region with a fixed rectangle that turns with the set, so land
            // around the plot is rebuilt too.
            var a = BrickPartPlacement.Rotate(new Vector3(-76f, 0f, -124f), set.QuarterTurns) + set.Position;
            var b = BrickPartPlacement.Rotate(new Vector3(76f, 0f, 72f), set.QuarterTurns) + set.Position;
            min = Vector3.Min(min, Vector3.Min(a, b));
            max = Vector3.Max(max, Vector3.Max(a, b));
        }
        var cells = new HashSet<(int, int)>(CellComparer.Instance);
        float margin = 5f;
        // Every generated chunk within 5 units of the box is regenerated; for example, with box X
        // 10..20 and chunks 16 units wide, chunks 0 and 1 are covered.
        for (int x = (int)MathF.Floor((min.X - margin) / 16f); x <= (int)MathF.Floor((max.X + margin) / 16f); x++)
            for (int z = (int)MathF.Floor((min.Z - margin) / 16f); z <= (int)MathF.Floor((max.Z + margin) / 16f); z++)
                cells.Add((x, z));
        // Only the collected chunk cells are invalidated, not the whole world.
        PartWorld.InvalidateGeneratedChunks(cells);
    }

    /// <summary>
    /// Removes only the boxes of this slot, compacting when many dead entries have built up.
    /// </summary>
    private void PlacedTownSetRemoved(int slot)
    {
        PlacedTownSetRevision++;
        RealTownPartRevision++;
        if (TownBoxesBuilt)
            DropPlacedTownSetBoxes(slot, true);
    }

    // Alle dozen van eigen sets opnieuw achter de vaste stadsdozen zetten.
    private void AppendPlacedTownSetBoxes()
    {
        // Invariant: _townBoxes holds the static town boxes first, followed by the boxes of placed
        // sets. This drops the whole tail, removes tail indices from the bins recorded in
        // _placedTownBins, and resets ranges and the dead count. It then re-appends every set
        // without gaps, which also compacts after DropPlacedTownSetBoxes.
        ClearPlacedTownDoorBoxes(null);
        if (_townBoxes.Count > _townStaticBoxCount)
            _townBoxes.RemoveRange(_townStaticBoxCount, _townBoxes.Count - _townStaticBoxCount);
        foreach (long bin in _placedTownBins)
        {
            if (_townBins.TryGetValue(bin, out var list))
            {
                list.RemoveAll(index => index >= _townStaticBoxCount);
                if (list.Count == 0)
                    _townBins.Remove(bin);
            }
        }
        _placedTownBins.Clear();
        _placedTownRanges.Clear();
        _townDeadBoxes = 0;
        // Without model boxes, only the static town boxes remain.
        if (RealTownModelBoxes is null)
            return;
        foreach (var set in _placedTownSets.Values)
            AppendPlacedTownSetBoxes(set);
    }

    private void AppendPlacedTownSetBoxes(PlacedTownSet set)
    {
        // Sets without a parsable model or without boxes for this world add nothing and get no
        // range.
        if (!CityModelVariants.TryParse(set.Model, out var recipe) || !ModelBoxesForWorld(recipe.Source, out var boxes))
            return;
        // The set's range is recorded as its start index and box count, so it can be dropped
        // later.
        _placedTownRanges[set.Slot] = (_townBoxes.Count, boxes.Length);
        // Box owners come from an own-model collider when there is one. Otherwise the known owners
        // are used, but only when their count matches the boxes; failing both, there are no
        // owners.
        int[] owners = _cityOwnModelColliders.TryGetValue(recipe.Source, out var collider)
            ? collider.Owners
            : RealTownModelBoxOwners is not null && RealTownModelBoxOwners.TryGetValue(recipe.Source, out var known) && known.Length == boxes.Length
                ? known
                : null;
        var doorOf = new Dictionary<int, int>();
        if (RealTownModelDoors is not null && RealTownModelDoors.TryGetValue(recipe.Source, out var doors))
        {
            // Door ids are building * 1024 + door, with doors capped at 1024, so ids of different
            // buildings never collide. For example, building 5, door 2 gives 5122.
            for (int door = 0; door < doors.Length && door < 1024; door++)
                foreach (int box in doors[door].Boxes)
                    doorOf[box] = set.Building * 1024 + door;
        }
        for (int i = 0; i < boxes.Length; i++)
        {
            // Each box is first adjusted by the model variant, then rotated and offset; min and
            // max are taken again after rotating.
            var (lo, hi) = CityModelVariants.Apply(in recipe, boxes[i].Item1, boxes[i].Item2);
            var a = BrickPartPlacement.Rotate(lo, set.QuarterTurns);
            var b = BrickPartPlacement.Rotate(hi, set.QuarterTurns);
            int door = doorOf.TryGetValue(i, out int found) ? found : -1;
            var townBox = new TownBox(set.Building, Vector3.Min(a, b) + set.Position, Vector3.Max(a, b) + set.Position, door, owners is not null ? owners[i] : -1);
            int index = _townBoxes.Count;
            _townBoxes.Add(townBox);
            if (door >= 0)
            {
                if (!_townDoorBoxes.TryGetValue(door, out var doorBoxes))
                    _townDoorBoxes[door] = doorBoxes = new List<int>();
                doorBoxes.Add(index);
            }
            // The box is registered in every bin its XZ footprint touches; MathF.Floor keeps
            // negative coordinates in the correct bin.
            for (int x = (int)MathF.Floor(townBox.Min.X / TownBin); x <= (int)MathF.Floor(townBox.Max.X / TownBin); x++)
            {
                for (int z = (int)MathF.Floor(townBox.Min.Z / TownBin); z <= (int)MathF.Floor(townBox.Max.Z / TownBin); z++)
                {
                    // The bin key packs x into the high 32 bits and z as unsigned into the low
                    // bits. For example, x = 1, z = -1 gives 0x1FFFFFFFF.
                    long bin = ((long)x << 32) ^ (uint)z;
                    if (!_townBins.TryGetValue(bin, out var list))
                        _townBins[bin] = list = new List<int>();
                    list.Add(index);
                    // The bin is recorded so a full rebuild knows which bins to clean.
                    _placedTownBins.Add(bin);
                }
            }
        }
    }

    /// <summary>
    /// The bins are recomputed with the same formula used when appending, so exactly the bins that
    /// list these indices are cleaned.
    /// </summary>
    private void DropPlacedTownSetBoxes(int slot, bool compact = true)
    {
        if (!_placedTownRanges.Remove(slot, out var range))
            return;
        int start = range.Item1;
        int end = start + range.Item2;
        var bins = new HashSet<long>();
        for (int i = start; i < end; i++)
        {
            var box = _townBoxes[i];
            for (int x = (int)MathF.Floor(box.Min.X / TownBin); x <= (int)MathF.Floor(box.Max.X / TownBin); x++)
                for (int z = (int)MathF.Floor(box.Min.Z / TownBin); z <= (int)MathF.Floor(box.Max.Z / TownBin); z++)
                    bins.Add(((long)x << 32) ^ (uint)z);
        }
        foreach (long bin in bins)
        {
            if (_townBins.TryGetValue(bin, out var list))
            {
                list.RemoveAll(index => index >= start && index < end);
                if (list.Count == 0)
                    _townBins.Remove(bin);
            }
        }
        // A range at the very end is simply cut off. A range in the middle is filled with
        // DeadTownBox instead, so the indices of later boxes stay valid.
        if (end == _townBoxes.Count)
        {
            _townBoxes.RemoveRange(start, range.Item2);
            return;
        }
        for (int i = start; i < end; i++)
            _townBoxes[i] = DeadTownBox;
        _townDeadBoxes += range.Item2;
        // A full rebuild runs once the dead boxes exceed half of the placed-box tail. For example,
        // with 100 tail entries, 51 dead boxes trigger it.
        if (compact && _townDeadBoxes * 2 > _townBoxes.Count - _townStaticBoxCount)
            AppendPlacedTownSetBoxes();
    }

    /// <summary>
    /// Static buildings look up their origin by index. A placed set uses its position, or the
    /// default vector once the set is gone.
    /// </summary>
    private Vector3 TownOrigin(int building)
    {
        if (!IsPlacedTownSetBuilding(building))
            return _townOrigins[building];
        return _placedTownSets.TryGetValue(building - PlacedTownSetBase, out var set) ? set.Position : default;
    }

    // De speelplek: een draaimolen en een glijbaan met een looprondje terug naar de trap.
    private static Vector3 PlayAt(float x, float y, float z) =>
        new(BrickRealTownPlan.OriginX + x, y, BrickRealTownPlan.OriginZ + z);

    private static Vector3 RoundaboutCentre => PlayAt(-6.2f, SquareY, 26.8f);
    private static float RoundaboutTop => 41.8f; // de plank waar je op zit

    /// <summary>
    /// Actors are sorted by role and other roles are ignored. If several roundabout actors come in,
    /// the last one wins.
    /// </summary>
    private void AddPlayActor(LifeActor actor)
    {
        switch (actor.Info.Role)
        {
            case TownLifeRole.Roundabout: _lifeRoundabout = actor; break;
            case TownLifeRole.SlideKid: _lifeSliders.Add(actor); break;
            case TownLifeRole.SpinKid: _lifeSpinners.Add(actor); break;
        }
    }

    /// <summary>
    /// Resets all playground state, including the ride flags of riders 1 to 4.
    /// </summary>
    private void ClearPlay()
    {
        _lifeRoundabout = null;
        _lifeSliders.Clear();
        _lifeSpinners.Clear();
        _slideRounds.Clear();
        Array.Clear(_onRoundabout);
        Array.Clear(_onSlide);
    }

    // Begintoestand: draaimolen op zijn plek, de glijbaanduo's starten om de beurt.
    private void PlacePlayAtStart()
    {
        // Each pair of sliders gets one round; an odd slider left over gets none. The k-th pair
        // starts at T = -3.5k, so 6 sliders give rounds at 0, -3.5 and -7 seconds.
        if (_lifeRoundabout is not null)
        {
            _lifeRoundabout.At = RoundaboutCentre;
            _lifeRoundabout.Facing = 0f;
        }
        // elk duo begint wat later dan het vorige
        for (int n = 0; n + 1 < _lifeSliders.Count; n += 2)
            _slideRounds.Add(new SlideRound { Stage = 0, T = -3.5f * (n / 2f), From = SlideEnd });
        // A zero-length update puts every actor into its starting pose straight away.
        UpdatePlay(0f, ReadOnlySpan<TownLifePerson>.Empty);
    }

    private static Vector3 LadderFoot => PlayAt(-15.3f, RealTownRoadY, 25.6f); // voet van de trap
    private static Vector3 SlideEnd => PlayAt(-8.5f, RealTownRoadY, 25.6f);    // onderaan de glijbaan

    /// <summary>
    /// A new array is built on every access: the walk from the slide's end back to the foot of the
    /// ladder.
    /// </summary>
    private static Vector3[] WayRound => new[]
    {
        SlideEnd,
        PlayAt(-8.5f, RealTownRoadY, 24.2f),
        PlayAt(-15.3f, RealTownRoadY, 24.2f),
        LadderFoot,
    };

    // Punt op de glijbaan: t = 0 bovenaan, t = 1 onderaan.
    private static Vector3 SlidePoint(float t) =>
        PlayAt(-12.6f + 3.04f * t,
               43.8f + (41.4f - 43.8f) * t,
               25.6f);

    /// <summary>
    /// The roundabout counts as busy when any person's feet are within 6 units horizontally, since
    /// 36 is 6 squared.
    /// </summary>
    private void UpdatePlay(float dt, ReadOnlySpan<TownLifePerson> people)
    {
        bool busy = false;
        var hub = RoundaboutCentre;
        foreach (var l in people)
        {
            if (Vector2.DistanceSquared(new Vector2(l.Feet.X, l.Feet.Z), new Vector2(hub.X, hub.Z)) < 36f)
                busy = true;
        }
        bool ridden = false;
        for (int i = 1; i <= 4; i++) ridden |= _onRoundabout[i];
        // The spin eases toward 2.1 while a rider is on board and toward 0.8 otherwise. It closes
        // min(1, dt * 0.8) of the gap per step, so dt 0.5 closes 40%.
        _playSpin += ((ridden ? 2.1f : 0.8f) - _playSpin) * MathF.Min(1f, dt * 0.8f);
        // The spin stays positive, so the remainder keeps the angle in 0 up to 2π.
        _playAngle = (_playAngle + _playSpin * dt) % (MathF.PI * 2f);

        if (_lifeRoundabout is not null)
        {
            _lifeRoundabout.At = RoundaboutCentre;
            _lifeRoundabout.Facing = _playAngle;
            _lifeRoundabout.Hidden = false;
        }
        // De kinderen op de draaimolen draaien mee.
        for (int i = 0; i < _lifeSpinners.Count; i++)
        {
            var actor = _lifeSpinners[i];
            // Spinners alternate between two opposite spots, π apart and offset by π/4. Riders use
            // 3π/4, so they sit between the spinners.
            float angle = _playAngle + MathF.PI / 4f + i * MathF.PI;
            var outward = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
            actor.At = RoundaboutCentre + outward * RoundaboutSeatRadius;
            actor.At.Y = RoundaboutTop;
            actor.Facing = angle;
            actor.Hidden = !actor.Out;
            // A spinner talks while its Talk timer runs. When the roundabout is busy, it also
            // talks for 1.5 of every 5 seconds, staggered by 2.5 seconds per spinner; flag value 2
            // marks talking.
            bool talking = actor.Talk > 0f || (busy && (_lifeClock + i * 2.5f) % 5f < 1.5f);
            actor.Flags = talking ? 2 : 0;
            actor.Talk = MathF.Max(0f, actor.Talk - dt);
        }

        // Round i drives the pair of walker 2i and rider 2i+1 and carries its own stage and timer.
        for (int i = 0; i < _slideRounds.Count; i++)
        {
            var r = _slideRounds[i];
            var walker = _lifeSliders[i * 2];
            var rider = _lifeSliders[i * 2 + 1];
            r.T += dt;
            walker.Flags = rider.Flags = 0;
            switch (r.Stage)
            {
                case 0: // langs het rondje naar de voet van de trap
                {
                    var wp = WayRound;
                    // The walker covers 1.35 units per second. A negative T, the start delay,
                    // clamps to zero, so the walker waits at SlideEnd. Past the total path length
                    // it stays at LadderFoot.
                    float left = MathF.Max(0f, r.T) * 1.35f;
                    float seg = left;
                    var at = wp[^1];
                    var forward = Vector3.UnitX;
                    for (int w = 0; w + 1 < wp.Length; w++)
                    {
                        float len = Vector3.Distance(wp[w], wp[w + 1]);
                        if (seg <= len)
                        {
                            forward = (wp[w + 1] - wp[w]) / len;
                            at = wp[w] + forward * seg;
                            break;
                        }
                        seg -= len;
                    }
                    walker.At = at;
                    // The height bobs by up to 0.07, with one bob every 0.55 units walked.
                    walker.At.Y = RealTownRoadY + 0.07f
                        * MathF.Abs(MathF.Sin(left * MathF.PI / 0.55f));
                    walker.Facing = MathF.Atan2(forward.X, forward.Z);
                    walker.Flags = 1;
                    // at only equals the last waypoint when the walk has run past the whole path,
                    // so the exact comparison works.
                    if (at == wp[^1] && r.T > 0f) { r.Stage = 1; r.T = 0f; }
                    break;
                }
                case 1: // de trap omhoog
                {
                    // The walker climbs linearly over ClimbSeconds and then moves on to the top.
                    float u = MathF.Min(1f, r.T / ClimbSeconds);
                    walker.At = LadderFoot + new Vector3(0f, 2.5999985f * u, 0f);
                    walker.Facing = MathF.PI / 2f;
                    walker.Flags = 1;
                    if (u >= 1f) { r.Stage = 2; r.T = 0f; }
                    break;
                }
                case 2: // bovenop naar het begin van de glijbaan
                {
                    float u = MathF.Min(1f, r.T / CrossSeconds);
                    var from = PlayAt(-14.400001f, 43.8f, 25.6f);
                    walker.At = Vector3.Lerp(from, SlidePoint(0f) - new Vector3(0.25f, 0f, 0f), u);
                    walker.Facing = MathF.PI / 2f;
                    walker.Flags = 1;
                    if (u >= 1f) { r.Stage = 3; r.T = 0f; }
                    break;
                }
                case 3: // de glijbaan af
                {
                    float u = r.T / SlideSeconds;
                    // Squaring u makes the rider speed up down the slide. After SlideSeconds it
                    // runs out toward a point near SlideEnd over RunOutSeconds; the stage itself
                    // ends at a fixed 1.55 seconds.
                    rider.At = u < 1f ? SlidePoint(u * u) : Vector3.Lerp(SlidePoint(1f), SlideEnd + new Vector3(-0.2f, 0.2f, 0f), MathF.Min(1f, (r.T - SlideSeconds) / RunOutSeconds));
                    rider.Facing = MathF.PI / 2f;
                    if (r.T >= 1.55f) { r.Stage = 4; r.T = 0f; }
                    break;
                }
                // Stage 4 and any other stage wait 0.4 seconds at SlideEnd, then start the loop
                // again.
                default: // beneden even wachten, dan opnieuw
                    walker.At = SlideEnd;
                    walker.Facing = MathF.PI;
                    if (r.T > 0.4f) { r.Stage = 0; r.T = 0f; }
                    break;
            }
            bool nowSliding = r.Stage == 3;
            // During the slide the walker is hidden and the rider is shown in its place. The rider
            // also inherits the walker's Out state.
            walker.Hidden = nowSliding || !walker.Out;
            rider.Hidden = !nowSliding || !walker.Out;
            rider.Out = walker.Out;
            if (walker.Talk > 0f) { walker.Flags |= 2; walker.Talk = MathF.Max(0f, walker.Talk - dt); }
        }
        UpdatePlayRiders(dt);
    }

    // Opstappen: dicht bij de draaimolen (-4) of bij de voet van de glijbaan (-5).
    private bool TryFindPlayRide(Vector3 feet, out int ride)
    {
        ride = 0;
        if (_lifeRoundabout is null) return false;
        if (MathF.Abs(feet.Y - RealTownRoadY) > 1.2f) return false;
        var hub = RoundaboutCentre;
        if (Vector2.Distance(new Vector2(feet.X, feet.Z), new Vector2(hub.X, hub.Z)) < 2.6f && FreeRoundaboutSeat() >= 0) { ride = PlayRoundabout; return true; }
        var bottom = LadderFoot;
        if (Vector2.Distance(new Vector2(feet.X, feet.Z), new Vector2(bottom.X, bottom.Z)) < 1.7f && _lifeSliders.Count > 0) { ride = PlaySlide; return true; }
        return false;
    }

    /// <summary>
    /// There are two seats; a seat is taken when any rider 1 to 4 on the roundabout holds it.
    /// Returns the first free seat, or -1 when both are taken.
    /// </summary>
    private int FreeRoundaboutSeat()
    {
        for (int s = 0; s < 2; s++)
        {
            bool taken = false;
            for (int i = 1; i <= 4; i++) if (_onRoundabout[i] && _playSeat[i] == s) taken = true;
            if (!taken) return s;
        }
        return -1;
    }

    /// <summary>
    /// Only riders 1 to 4 may board. The roundabout gives the rider a free seat or refuses; the
    /// slide restarts the rider's progress timer at zero.
    /// </summary>
    private bool BoardPlayRide(int ride, int rider)
    {
        if (rider is < 1 or > 4) return false;
        if (ride == PlayRoundabout)
        {
            int seat = FreeRoundaboutSeat();
            if (seat < 0) return false;
            _onRoundabout[rider] = true;
            _playSeat[rider] = seat;
            return true;
        }
        if (ride == PlaySlide)
        {
            _onSlide[rider] = true;
            _playSlide[rider] = 0f;
            return true;
        }
        return false;
    }

    public bool IsOnPlayRide(int rider) => rider is >= 1 and <= 4 && (_onRoundabout[rider] || _onSlide[rider]);
    public bool IsOnPlaySlide(int rider) => rider is >= 1 and <= 4 && _onSlide[rider];
    /// <summary>
    /// The slide counts as done once the rider's timer reaches a fixed threshold.
    /// </summary>
    public bool PlaySlideDone(int rider) => IsOnPlaySlide(rider) && _playSlide[rider] >= 3.6499999f;

    // Waar zit iemand, hoe kijkt hij, en is hij al beneden?
    private bool TryGetPlayRideSeat(int rider, out Vector3 seat, out Vector3 forward, out bool atStation)
    {
        // On the roundabout a rider sits at 0.95 from the centre, 0.55 below the plank, faces
        // outward and always counts as at the station. On the slide the timer selects the phase:
        // climbing, crossing the top until 2.1, then sliding with eased progress and running out,
        // seated 0.3 lower. The rider is at the station only when done.
        seat = forward = default;
        atStation = false;
        if (rider is < 1 or > 4) return false;
        if (_onRoundabout[rider])
        {
            float angle = _playAngle + MathF.PI * 3f / 4f + _playSeat[rider] * MathF.PI;
            var outward = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
            seat = RoundaboutCentre + outward * 0.9499999f;
            seat.Y = RoundaboutTop - 0.55f;
            forward = outward;
            atStation = true;
            return true;
        }
        if (_onSlide[rider])
        {
            float u = _playSlide[rider];
            forward = Vector3.UnitX; // altijd dezelfde kant op
            if (u < ClimbSeconds)
                seat = LadderFoot + new Vector3(-0.15f, 2.5999985f * u / ClimbSeconds, 0f);
            else if (u < 2.1f)
            {
                var from = PlayAt(-14.400001f, 43.8f, 25.6f);
                seat = Vector3.Lerp(from, SlidePoint(0f) - new Vector3(0.25f, 0f, 0f), (u - ClimbSeconds) / CrossSeconds);
            }
            else
            {
                float t = u - ClimbSeconds - CrossSeconds;
                seat = t < SlideSeconds ? SlidePoint(t * t / 1.21f) : Vector3.Lerp(SlidePoint(1f), SlideEnd, MathF.Min(1f, (t - SlideSeconds) / RunOutSeconds));
                seat.Y -= 0.3f; // zittend op de glijbaan
            }
            atStation = PlaySlideDone(rider);
            return true;
        }
        return false;
    }
}
