/*
 * Records undo and redo for four kinds of city edits: landscape decoration, parcel preparation,
 * road building and city dressing. Each stamp class pairs a hash fixed at construction with an
 * Active flag. Each action class derives from CityAction and keeps a reference to the world it was
 * made for. An action refuses to act when the simulation's world is a different object, or when
 * the recorded terrain regions, props, roads or buildings no longer match the state it expects. On
 * success it applies the change, flips its stamp's Active flag and returns the status message
 * through error. Bytes gives each action's size estimate.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Links a road edit's hash, which cannot change after construction, to whether that edit is
    /// applied and which action holds it. Only Active and Action can be reassigned.
    /// </summary>
    private sealed class RoadEditStamp
    {
        public readonly string Hash;
        public bool Active;
        public Simulation.RoadEditAction Action;

        public RoadEditStamp(string hash)
        {
            this.Hash = hash;
        }
    }

    /// <summary>
    /// One street prop swap. Before and After are the prop values on each side of the swap.
    /// OriginalNeighbours are loaded into the Id lookup that undo uses when it checks whether
    /// reversing the swap is blocked.
    /// </summary>
    private readonly record struct DressingStreetSwap(CityProp Before, CityProp After, CityRoad Road, CityProp[] OriginalNeighbours);

    /// <summary>
    /// Tracks, by a fixed hash, whether a landscape operation is applied; the action that owns it
    /// sets Active on each successful undo or redo.
    /// </summary>
    private sealed class LandscapeOpsStamp
    {
        public readonly string Hash;
        public bool Active;

        public LandscapeOpsStamp(string hash) => this.Hash = hash;
    }

    /// <summary>
    /// Undoable landscape change made of terrain region snapshots plus props planted with it. Undo
    /// needs the terrain to equal the After snapshots. Redo needs it to equal the Before snapshots.
    /// </summary>
    private sealed class CityLandscapeOpsAction : Simulation.CityAction
    {
        private World Target;

        private CityLandscapeUndo Terrain;

        private CityProp[] AddedProps;

        private Simulation.LandscapeOpsStamp Stamp;

        public CityLandscapeOpsAction(
          World world,
          CityLandscapeUndo terrain,
          CityProp[] props,
          Simulation.LandscapeOpsStamp stamp)
        {
            this.Target = world;
            this.Terrain = terrain;
            this.AddedProps = props;
            this.Stamp = stamp;
        }

        /// <summary>
        /// Size estimate: the terrain snapshot's bytes plus 64 per planted prop. For example, 1000
        /// terrain bytes and 3 props give 1192.
        /// </summary>
        public override long Bytes => this.Terrain.Bytes + (long)this.AddedProps.Length * 64L;

        public override bool Undo(Simulation sim, out string error)
        {
            // The error is preset so that the early return for a different world carries this
            // message; a successful call overwrites it with a status text.
            error = "Dit landschap hoort bij een andere wereld.";
            // Compares references through object casts, so only the very world instance the action
            // was made for passes, whatever equality World defines.
            if ((object)sim.World != (object)this.Target)
                return false;
            if (!this.Matches(this.Terrain.After))
            {
                error = "Het verfraaide terrein is intussen gewijzigd.";
                return false;
            }
            // All props are checked before any is removed, so a refusal leaves both scenery and
            // terrain untouched.
            foreach (CityProp addedProp in this.AddedProps)
            {
                CityProp cityProp;
                if (!this.Target.Scenery.TryGet(addedProp.Id, out cityProp) || cityProp != addedProp)
                {
                    error = "Een geplant groenobject is intussen gewijzigd.";
                    return false;
                }
            }
            foreach (CityProp addedProp in this.AddedProps)
                this.Target.Scenery.Remove(addedProp.Id);
            // Props come out before the terrain reverts to its Before snapshots.
            this.Target.UndoLandscape(this.Terrain);
            this.Stamp.Active = false;
            error = "Landschap ongedaan gemaakt.";
            return true;
        }

        public override bool Redo(Simulation sim, out string error)
        {
            error = "Dit landschap hoort bij een andere wereld.";
            if ((object)sim.World != (object)this.Target)
                return false;
            if (!this.Matches(this.Terrain.Before))
            {
                error = "Het terrein is intussen gewijzigd.";
                return false;
            }
            // Terrain goes back to After first; props are then added one at a time, and each must
            // pass CityPropBlocked (null means allowed) and TryAdd.
            this.Target.RedoLandscape(this.Terrain);
            List<CityProp> addedPropList = new List<CityProp>();
            foreach (CityProp addedProp in this.AddedProps)
            {
                error = sim.CityPropBlocked(in addedProp);
                CityProp cityProp;
                if (error != null || !this.Target.Scenery.TryAdd(addedProp, out cityProp, out error))
                {
                    // On the first failing prop, removes the props added so far and reverts the
                    // terrain. The world is then as it was on entry, and error keeps the block or
                    // TryAdd message.
                    foreach (CityProp added in addedPropList)
                        this.Target.Scenery.Remove(added.Id);
                    this.Target.UndoLandscape(this.Terrain);
                    return false;
                }
                // Keeps the value TryAdd hands back, so rollback removes exactly what was stored.
                addedPropList.Add(cityProp);
            }
            this.Stamp.Active = true;
            error = "Landschap opnieuw toegepast.";
            return true;
        }

        /// <summary>
        /// Walks Terrain.Regions in order, with a running index into the expected snapshot array,
        /// so both must list the regions in the same order. If a region is absent (null) on both
        /// sides, it matches. If it is absent on one side only, it fails. Otherwise every cell must
        /// be equal.
        /// </summary>
        private bool Matches(CityCell[][] expected)
        {
            int index = 0;
            foreach ((int RegionX, int RegionZ) region in this.Terrain.Regions)
            {
                CityCell[] cityCellArray = this.Target.Landscape.RegionOf(region.RegionX, region.RegionZ);
                CityCell[] cityCellArray1 = expected[index++];
                // When the current region is null, fail only if the expected one is not. When it
                // is non-null, fail if the expected one is null or the cell sequences differ.
                if (cityCellArray == null ? cityCellArray1 != null : cityCellArray1 == null || !cityCellArray.AsSpan().SequenceEqual((ReadOnlySpan<CityCell>)cityCellArray1))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Marks by a fixed hash whether a parcel preparation is applied and links to its action.
    /// </summary>
    private sealed class ParcelPrepStamp
    {
        internal readonly string Hash;
        internal bool Active;
        internal Simulation.ParcelPrepAction Action;

        public ParcelPrepStamp(string hash) => this.Hash = hash;
    }

    /// <summary>
    /// Undoable parcel preparation. It records terrain snapshots, the props it removed, the forest
    /// cells it marked cleared and the selected cells, and it can check the world against either
    /// side of the change.
    /// </summary>
    private sealed class ParcelPrepAction : Simulation.CityAction
    {
        private World World;

        private CityLandscapeUndo Terrain;

        private CityProp[] RemovedProps;

        private (int X, int Z)[] ForestChanges;

        private HashSet<(int X, int Z)> SelectedCells;

        private Simulation.ParcelPrepStamp Stamp;

        internal readonly CityProp[] Removed;

        internal readonly (int X, int Z)[] Forest;

        internal readonly HashSet<(int X, int Z)> Cells;

        public ParcelPrepAction(
          World world,
          CityLandscapeUndo terrain,
          CityProp[] removed,
          (int X, int Z)[] forest,
          HashSet<(int X, int Z)> cells,
          Simulation.ParcelPrepStamp stamp)
        {
            this.World = world;
            this.Terrain = terrain;
            this.RemovedProps = removed;
            this.ForestChanges = forest;
            this.SelectedCells = cells;
            this.Stamp = stamp;
            // The internal fields hold the same array and set references as the private ones, not
            // copies, so changes through either name are shared.
            this.Removed = this.RemovedProps;
            this.Forest = this.ForestChanges;
            this.Cells = this.SelectedCells;
        }

        /// <summary>
        /// Size estimate: terrain bytes plus 64 per removed prop and 16 per selected cell and per
        /// forest cell. For example, 2000 + 4×64 + 10×16 + 5×16 = 2496.
        /// </summary>
        public override long Bytes => this.Terrain.Bytes + (long)this.RemovedProps.Length * 64L + (long)this.SelectedCells.Count * 16L + (long)this.ForestChanges.Length * 16L;

        /// <summary>
        /// With after true, checks the state right after preparation; with false, the state before
        /// it. In order, it checks the world instance, the terrain regions, the forest flags, the
        /// removed props, any new props in the selection and the occupancy check. The first failure
        /// returns false with its message.
        /// </summary>
        internal bool Matches(Simulation sim, bool after, out string error)
        {
            error = "Dit terrein is intussen gewijzigd.";
            if ((object)sim.World != (object)this.World)
                return false;
            int index = 0;
            foreach ((int RegionX, int RegionZ) region in this.Terrain.Regions)
            {
                CityCell[] cityCellArray = this.World.Landscape.RegionOf(region.RegionX, region.RegionZ);
                CityCell[] cityCellArray1 = (after ? this.Terrain.After : this.Terrain.Before)[index++];
                if (cityCellArray == null ? cityCellArray1 != null : cityCellArray1 == null || !cityCellArray.AsSpan().SequenceEqual((ReadOnlySpan<CityCell>)cityCellArray1))
                    return false;
            }
            HashSet<(int, int)> hashSet = Enumerable.ToHashSet<(int, int)>(this.World.Landscape.ClearedForest());
            // Fails when a recorded forest cell's cleared flag differs from after. A cell must be
            // cleared in the after state and uncleared in the before state.
            if (Enumerable.Any<(int X, int Z)>((IEnumerable<(int X, int Z)>)this.ForestChanges, (Func<(int X, int Z), bool>)(p => hashSet.Contains(p) != after)))
                return false;
            foreach (CityProp removedProp in this.RemovedProps)
            {
                CityProp cityProp1;
                // After state: any removed prop still present fails. Before state: a removed prop
                // that is missing, or differs from the recorded value, fails.
                if (after ? this.World.Scenery.TryGet(removedProp.Id, out cityProp1) : !this.World.Scenery.TryGet(removedProp.Id, out cityProp1) || cityProp1 != removedProp)
                    return false;
            }
            // In both directions, a prop whose Id is not among the removed ones but lies inside
            // the selected cells blocks the match with a separate message.
            if (Enumerable.Any<CityProp>(this.World.Scenery.All, (Func<CityProp, bool>)(p => !Enumerable.Any<CityProp>((IEnumerable<CityProp>)this.RemovedProps, (Func<CityProp, bool>)(r => r.Id == p.Id)) && sim.ParcelPrepPropInside(p, this.SelectedCells))))
            {
                error = "Er staat intussen nieuw groen op dit terrein.";
                return false;
            }
            // The occupancy check decides the rest; a null message means everything matched.
            error = sim.ParcelPrepOccupied(this.SelectedCells, true);
            return error == null;
        }

        public override bool Undo(Simulation sim, out string error)
        {
            if (!this.Matches(sim, true, out error))
                return false;
            // Capacity preflight before anything changes. Total scenery plus restored props may
            // not exceed 32768. Props are grouped by stud coordinates shifted right by 5, and a
            // group may not exceed 48 props. For example, a prop at StudX 70, StudZ 10 falls in
            // group (2, 0); 45 existing plus 4 restored gives 49, which refuses.
            if (this.World.Scenery.Count + this.RemovedProps.Length > 32768 || Enumerable.Any<IGrouping<(int, int), CityProp>>(Enumerable.GroupBy<CityProp, (int, int)>((IEnumerable<CityProp>)this.RemovedProps, (Func<CityProp, (int, int)>)(p => (p.StudX >> 5, p.StudZ >> 5))), (Func<IGrouping<(int, int), CityProp>, bool>)(g => Enumerable.Count<CityProp>(this.World.Scenery.All, (Func<CityProp, bool>)(p => p.StudX >> 5 == g.Key.Item1 && p.StudZ >> 5 == g.Key.Item2)) + Enumerable.Count<CityProp>((IEnumerable<CityProp>)g) > 48)))
            {
                error = "Er is niet genoeg plaats om het oorspronkelijke groen exact te herstellen.";
                return false;
            }
            foreach (CityProp removedProp in this.RemovedProps)
            {
                CityProp cityProp;
                if (this.World.Scenery.TryGet(removedProp.Id, out cityProp))
                {
                    error = "Het groen kan niet veilig worden hersteld.";
                    return false;
                }
            }
            // Mutation order: terrain back to Before, recorded forest cells marked uncleared,
            // ApplyLandscape over those cells, then the props reloaded.
            this.World.UndoLandscape(this.Terrain);
            foreach ((int X, int Z) forestChange in this.ForestChanges)
                this.World.Landscape.SetForestCleared(forestChange.X, forestChange.Z, false);
            this.World.ApplyLandscape(this.ForestChanges);
            foreach (CityProp removedProp in this.RemovedProps)
            {
                // A TryLoad failure here throws instead of returning false, because the terrain
                // and forest have already been changed by this point.
                if (!this.World.Scenery.TryLoad(in removedProp))
                    throw new InvalidOperationException("Preflighted scenery restore failed.");
                // Each restored prop is invalidated in the parts terrain source and reported as a
                // lantern change with true.
                this.World.PartsTerrainSource.InvalidateProp(in removedProp);
                this.World.PartsTerrainSource.SceneryLanternChanged(in removedProp, true);
            }
            this.Stamp.Active = false;
            error = "Terrein en oorspronkelijke begroeiing hersteld.";
            return true;
        }

        /// <summary>
        /// Redo runs the before-state check, then removes the props, reapplies the terrain and
        /// marks the forest cells cleared; none of these steps reports failure, so there is no
        /// rollback.
        /// </summary>
        public override bool Redo(Simulation sim, out string error)
        {
            if (!this.Matches(sim, false, out error))
                return false;
            foreach (CityProp removedProp in this.RemovedProps)
                this.World.Scenery.Remove(removedProp.Id);
            this.World.RedoLandscape(this.Terrain);
            foreach ((int X, int Z) forestChange in this.ForestChanges)
                this.World.Landscape.SetForestCleared(forestChange.X, forestChange.Z, true);
            this.World.ApplyLandscape(this.ForestChanges);
            this.Stamp.Active = true;
            error = "Terrein opnieuw voorbereid.";
            return true;
        }
    }

    /// <summary>
    /// Marks by a fixed hash whether a road build is applied; Roads and RemovedProps are public
    /// mutable fields on it.
    /// </summary>
    private sealed class RoadBuildStamp
    {
        public readonly string Hash;
        public bool Active;
        public CityRoad[] Roads;
        public int RemovedProps;

        public RoadBuildStamp(string hash) => this.Hash = hash;
    }

    /// <summary>
    /// Undoable road build. It keeps the built roads, the landscape revision at build time, the
    /// prior road network, a set of origin props and the props removed for the roads.
    /// </summary>
    private sealed class RoadBuildAction : Simulation.CityAction
    {
        private World Target;

        private CityRoad[] Roads;

        private long TerrainRevision;

        private CityRoadNetwork Original;

        private HashSet<CityProp> Origins;

        private Simulation.RoadBuildStamp Stamp;

        private CityProp[] RemovedProps;

        public RoadBuildAction(
          World world,
          CityRoad[] roads,
          long terrain,
          CityRoadNetwork original,
          HashSet<CityProp> props,
          Simulation.RoadBuildStamp stamp,
          CityProp[] removed)
        {
            this.Target = world;
            this.Roads = roads;
            this.TerrainRevision = terrain;
            this.Original = original;
            this.Origins = props;
            this.Stamp = stamp;
            this.RemovedProps = removed;
        }

        /// <summary>
        /// Size estimate: 256 plus 48 per road, 48 per origin prop and 64 per removed prop. For
        /// example, 2 roads, 3 origins and 1 prop give 256 + 96 + 144 + 64 = 560.
        /// </summary>
        public override long Bytes => 256L + (long)this.Roads.Length * 48L + (long)this.Origins.Count * 48L + (long)this.RemovedProps.Length * 64L;

        /// <summary>
        /// Shared body of Undo (undo true) and Redo (undo false). It checks preconditions, moves
        /// the removed props, then swaps the roads in the network, reverting the prop step if the
        /// road swap fails.
        /// </summary>
        private bool Change(Simulation sim, bool undo, out string error)
        {
            error = "Deze wegen of hun ondergrond zijn intussen veranderd.";
            // Any change to the landscape revision since the build blocks both directions, as does
            // a non-null RoadBuildUnavailable.
            if ((object)sim.World != (object)this.Target || sim.RoadBuildUnavailable() != null || this.Target.Landscape.Revision != this.TerrainRevision)
                return false;
            // Current roads indexed by Id; ToDictionary throws if two roads share an Id.
            Dictionary<int, CityRoad> dictionary = Enumerable.ToDictionary<CityRoad, int>(this.Target.Roads.Roads, (Func<CityRoad, int>)(r => r.Id));
            // Undo needs every recorded road present and equal to its record. Redo needs none of
            // their Ids present.
            if (undo ? Enumerable.Any<CityRoad>((IEnumerable<CityRoad>)this.Roads, (Func<CityRoad, bool>)(r =>
            {
                CityRoad cityRoad;
                return !dictionary.TryGetValue(r.Id, out cityRoad) || cityRoad != r;
            })) : Enumerable.Any<CityRoad>((IEnumerable<CityRoad>)this.Roads, (Func<CityRoad, bool>)(r => dictionary.ContainsKey(r.Id))))
                return false;
            // This check is skipped when no props were removed. Undo needs every removed prop to
            // be absent. Redo needs each one present and equal to its record.
            if (this.RemovedProps.Length != 0 && (undo ? Enumerable.Any<CityProp>((IEnumerable<CityProp>)this.RemovedProps, (Func<CityProp, bool>)(p =>
            {
                CityProp cityProp;
                return this.Target.Scenery.TryGet(p.Id, out cityProp);
            })) : Enumerable.Any<CityProp>((IEnumerable<CityProp>)this.RemovedProps, (Func<CityProp, bool>)(p =>
            {
                CityProp cityProp;
                return !this.Target.Scenery.TryGet(p.Id, out cityProp) || cityProp != p;
            }))))
            {
                error = "Het groen bij deze wegen is intussen veranderd; alles blijft behouden.";
                return false;
            }
            // Both directions require the roads to be connected and clear. Only on redo with
            // removed props is their set passed to RoadBuildClear; otherwise null is passed.
            if (!sim.RoadBuildConnected(this.Roads) || !sim.RoadBuildClear(this.Roads, this.Original, this.Origins, out error, !undo && this.RemovedProps.Length != 0 ? Enumerable.ToHashSet<CityProp>((IEnumerable<CityProp>)this.RemovedProps) : (HashSet<CityProp>)null, (HashSet<CityProp>)null))
                return false;
            // On undo the props are restored before the road network changes; on redo they are
            // removed before it.
            if (this.RemovedProps.Length != 0 && undo && !sim.RoadBuildRestoreProps(this.RemovedProps))
            {
                error = "Er is niet genoeg plaats om het oorspronkelijke groen exact te herstellen.";
                return false;
            }
            if (this.RemovedProps.Length != 0 && !undo)
            {
                foreach (CityProp removedProp in this.RemovedProps)
                    this.Target.Scenery.Remove(removedProp.Id);
            }
            CityRoad[] cityRoadArray;
            // Undo passes the recorded roads as the first list and an empty one as the second;
            // redo swaps the two.
            if (!this.Target.Roads.TryBuildExpected(undo ? this.Roads : Array.Empty<CityRoad>(), undo ? Array.Empty<CityRoad>() : this.Roads, out cityRoadArray, out error))
            {
                // When the road swap fails, the prop step is reverted: undo removes the props it
                // just restored, and redo restores the ones it just removed. The restore's result
                // is not checked here.
                if (this.RemovedProps.Length != 0)
                {
                    if (undo)
                    {
                        foreach (CityProp removedProp in this.RemovedProps)
                            this.Target.Scenery.Remove(removedProp.Id);
                    }
                    else
                        sim.RoadBuildRestoreProps(this.RemovedProps);
                }
                return false;
            }
            // Active ends true after redo and false after undo.
            this.Stamp.Active = !undo;
            error = undo ? "Nieuwe wegen ongedaan gemaakt." : "Nieuwe wegen opnieuw aangelegd.";
            return true;
        }

        public override bool Undo(Simulation sim, out string error) => this.Change(sim, true, out error);

        public override bool Redo(Simulation sim, out string error) => this.Change(sim, false, out error);
    }

    private sealed partial class CityDressingAction : Simulation.CityAction
    {
        /// <summary>
        /// Runs every check before any change: the world, the terrain's After snapshots, the placed
        /// buildings, the added props, the player-edit conflicts when buildings are protected, and
        /// the street swaps with their capacity. Only then does it remove buildings and props,
        /// reverse the swaps and restore the terrain.
        /// </summary>
        public override bool Undo(Simulation sim, out string error)
        {
            error = "Deze aanvulling hoort bij een andere wereld.";
            if ((object)sim.World != (object)this._world)
                return false;
            if (!this.Matches(this._terrain.After))
            {
                error = "Het aangevulde terrein is intussen gewijzigd.";
                return false;
            }
            foreach (World.PlacedTownSet building in this._sets)
            {
                World.PlacedTownSet currentSet;
                // With _protectBuildings set, a building that has the same model, position and turns but was
                // removed and placed again counts as different; the generation recorded at redo
                // must still match.
                if (!this._world.TryGetPlacedTownSet(building.Building, out currentSet) || currentSet.Model != building.Model || currentSet.Position != building.Position || currentSet.QuarterTurns != building.QuarterTurns || this._protectBuildings && !this._world.PlacedTownSetSameIdentity(currentSet.Generation, this._setGenerations[building.Building]))
                {
                    error = "Een toegevoegd gebouw is intussen gewijzigd.";
                    return false;
                }
            }
            foreach (CityProp cityProp1 in this._props)
            {
                CityProp cityProp2;
                if (!this._world.Scenery.TryGet(cityProp1.Id, out cityProp2) || cityProp2 != cityProp1)
                {
                    error = "Een toegevoegd groenobject is intussen gewijzigd.";
                    return false;
                }
            }
            // Regions holding player edits come from a fresh save capture of the part world; the
            // Id set marks the props this dressing added.
            HashSet<(int, int)> hashSet1 = sim.DressingAuthoredRegions(this._world.PartWorld.CaptureSave().Edits);
            HashSet<int> hashSet2 = Enumerable.ToHashSet<int>(Enumerable.Select<CityProp, int>((IEnumerable<CityProp>)this._props, (Func<CityProp, int>)(p => p.Id)));
            if (this._protectBuildings)
            {
                foreach (World.PlacedTownSet building in this._sets)
                {
                    // A removed real town part whose key, shifted right by 24,
                    // equals this building means the player has taken parts off it. Undo refuses
                    // so it does not delete a building that was changed.
                    if (Enumerable.Any<long>((IEnumerable<long>)this._world.RemovedRealTownParts, (Func<long, bool>)(key => key >> 24 == building.Building)))
                    {
                        error = "Een toegevoegd gebouw is intussen verbouwd.";
                        return false;
                    }
                    Vector3 outMin;
                    Vector3 outMax;
                    if (World.TryGetPlacedTownSetBox(building.Model, building.Position, building.QuarterTurns, out outMin, out outMax) && Simulation.DressingHasAuthoredRegion(outMin, outMax, hashSet1))
                    {
                        error = "Hier staan intussen onderdelen van de speler.";
                        return false;
                    }
                }
            }
            // Id lookup of the props expected after undo. Original neighbours go in first and each
            // swap's After value is written second, so After wins on a shared Id.
            Dictionary<int, CityProp> dictionary = new Dictionary<int, CityProp>();
            foreach (Simulation.DressingStreetSwap streetSwap in this._replaced)
            {
                foreach (CityProp originalNeighbour in streetSwap.OriginalNeighbours)
                    dictionary[originalNeighbour.Id] = originalNeighbour;
            }
            foreach (Simulation.DressingStreetSwap streetSwap in this._replaced)
            {
                CityProp cityProp;
                if (!this._world.Scenery.TryGet(streetSwap.After.Id, out cityProp) || cityProp != streetSwap.After)
                {
                    error = "Een aangepaste straatboom is intussen gewijzigd.";
                    return false;
                }
                dictionary[streetSwap.After.Id] = streetSwap.After;
            }
            // Parts tied to the added props, keyed by coordinate pair, for the block and capacity
            // checks below.
            Dictionary<(int, int), List<BrickPartPlacement>> dictionary1 = sim.DressingStreetRemovedParts(this._props);
            foreach (Simulation.DressingStreetSwap streetSwap in this._replaced)
            {
                // Undo checks each swap in reverse: After as the current prop and Before as the
                // target, with the flag set to true and the lookups built above.
                string blocked = sim.DressingStreetReplacementBlocked(streetSwap.After, streetSwap.Before, streetSwap.Road, hashSet1, true, hashSet2, dictionary, dictionary1, (Dictionary<int, CityProp>)null);
                if (blocked != null)
                {
                    error = blocked;
                    return false;
                }
            }
            // Capacity is checked once for the whole batch of swaps, not per swap.
            string str = sim.DressingStreetBatchCapacity(Enumerable.Select<Simulation.DressingStreetSwap, CityProp>((IEnumerable<Simulation.DressingStreetSwap>)this._replaced, (Func<Simulation.DressingStreetSwap, CityProp>)(p => p.After)), Enumerable.Select<Simulation.DressingStreetSwap, CityProp>((IEnumerable<Simulation.DressingStreetSwap>)this._replaced, (Func<Simulation.DressingStreetSwap, CityProp>)(p => p.Before)), dictionary1);
            if (str != null)
            {
                error = str;
                return false;
            }
            // Mutation order: buildings, added props, swaps back to Before, then terrain.
            foreach (World.PlacedTownSet building in this._sets)
                this._world.RemovePlacedTownSet(building.Building);
            foreach (CityProp cityProp in this._props)
                this._world.Scenery.Remove(cityProp.Id);
            foreach (Simulation.DressingStreetSwap streetSwap in this._replaced)
            {
                CityScenery scenery = this._world.Scenery;
                CityProp after = streetSwap.After;
                CityProp before = streetSwap.Before;
                if (!scenery.ReplaceExpected(in after, in before, out error))
                    return false;
            }
            this._world.UndoLandscape(this._terrain);
            this._stamp.Active = false;
            error = "Kustaanvulling ongedaan gemaakt.";
            return true;
        }

        /// <summary>
        /// Mirror of Undo. It checks terrain and player-edit regions, reapplies the terrain, then
        /// applies swaps, props and buildings. Each item is recorded as it lands, so a later
        /// failure can roll everything back.
        /// </summary>
        public override bool Redo(Simulation sim, out string error)
        {
            error = "Deze aanvulling hoort bij een andere wereld.";
            if ((object)sim.World != (object)this._world)
                return false;
            if (!this.Matches(this._terrain.Before))
            {
                error = "Het terrein is intussen gewijzigd.";
                return false;
            }
            // Every terrain region must be free of player edits before anything changes.
            HashSet<(int, int)> hashSet = sim.DressingAuthoredRegions(this._world.PartWorld.CaptureSave().Edits);
            foreach ((int RegionX, int RegionZ) region in this._terrain.Regions)
            {
                string blocked = sim.DressingTerrainRegionBlocked(region.RegionX, region.RegionZ, hashSet);
                if (blocked != null)
                {
                    error = blocked;
                    return false;
                }
            }
            // Terrain is reapplied first, so every rollback path ends with UndoLandscape.
            this._world.RedoLandscape(this._terrain);
            List<CityProp> addedProps = new List<CityProp>();
            List<World.PlacedTownSet> addedSets = new List<World.PlacedTownSet>();
            List<Simulation.DressingStreetSwap> appliedReplacements = new List<Simulation.DressingStreetSwap>();

            // Removes the added buildings and props, reverses the applied swaps newest first and
            // reverts the terrain. Swap errors during rollback are ignored.
            void Rollback()
            {
                foreach (World.PlacedTownSet placedTownSet in addedSets)
                    this._world.RemovePlacedTownSet(placedTownSet.Building);
                foreach (CityProp cityProp in addedProps)
                    this._world.Scenery.Remove(cityProp.Id);
                foreach (Simulation.DressingStreetSwap streetSwap in Enumerable.Reverse<Simulation.DressingStreetSwap>(Enumerable.AsEnumerable<Simulation.DressingStreetSwap>((IEnumerable<Simulation.DressingStreetSwap>)appliedReplacements)))
                {
                    CityScenery scenery = this._world.Scenery;
                    string ignored;
                    CityProp after = streetSwap.After;
                    CityProp before = streetSwap.Before;
                    scenery.ReplaceExpected(in after, in before, out ignored);
                }
                this._world.UndoLandscape(this._terrain);
            }

            // Collects the After value of each swap already applied, so later swaps are checked
            // against earlier ones.
            Dictionary<int, CityProp> replacements = new Dictionary<int, CityProp>();
            foreach (Simulation.DressingStreetSwap streetSwap in this._replaced)
            {
                // Redo passes Before as the current prop and After as the target, with the flag
                // false and no undo lookups.
                error = sim.DressingStreetReplacementBlocked(streetSwap.Before, streetSwap.After, streetSwap.Road, hashSet, false, (HashSet<int>)null, (Dictionary<int, CityProp>)null, (Dictionary<(int, int), List<BrickPartPlacement>>)null, replacements);
                CityProp before = streetSwap.Before;
                CityProp after = streetSwap.After;
                if (error != null || !this._world.Scenery.ReplaceExpected(in before, in after, out error))
                {
                    Rollback();
                    return false;
                }
                appliedReplacements.Add(streetSwap);
                replacements[streetSwap.After.Id] = streetSwap.After;
            }
            // Without _protectBuildings the props are placed before the buildings. With _protectBuildings they are placed
            // after the buildings, from the loop below, so the buildings are already in place when
            // the props are checked.
            if (!this._protectBuildings)
            {
                foreach (CityProp cityProp1 in this._props)
                {
                    error = this.Blocked(sim, cityProp1, hashSet);
                    CityProp cityProp2;
                    if (error != null || !this._world.Scenery.TryAdd(cityProp1, out cityProp2, out error))
                    {
                        Rollback();
                        return false;
                    }
                    addedProps.Add(cityProp2);
                }
            }
            foreach (World.PlacedTownSet building in this._sets)
            {
                Vector3 min;
                Vector3 max;
                if (!World.TryGetPlacedTownSetBox(building.Model, building.Position, building.QuarterTurns, out min, out max))
                {
                    error = "Het monumentmodel is niet beschikbaar.";
                    Rollback();
                    return false;
                }
                // With _protectBuildings the blocking box grows by 0.5 on X and Z; for min (10, 5, 10) it checks
                // from (9.5, 5, 9.5).
                error = sim.DressingObjectsBlocked(this._protectBuildings ? min - new Vector3(0.5f, 0f, 0.5f) : min, this._protectBuildings ? max + new Vector3(0.5f, 0f, 0.5f) : max, this._protectBuildings ? 1 : 0, true);
                if (error == null && Simulation.DressingHasAuthoredRegion(min, max, hashSet))
                    error = "Hier staan onderdelen van de speler.";
                // Samples support cells every 2 units from floor(min) to ceil(max) on X and Z.
                // Each cell must be dry (Water not above Height) and satisfy Height + 1 within
                // 0.01 of min.Y. For example, min (10, 5, 10) with max X and Z at 13 samples x and
                // z at 10 and 12, and each of those four cells needs Height 4.
                for (int cz = (int)MathF.Floor(min.Z); error == null && cz <= MathF.Ceiling(max.Z); cz += 2)
                {
                    for (int cx = (int)MathF.Floor(min.X); error == null && cx <= MathF.Ceiling(max.X); cx += 2)
                    {
                        CityCell cell = this._world.Landscape.Cell(cx, cz);
                        if (cell.Water > cell.Height || Math.Abs(cell.Height + 1 - min.Y) > 0.01f)
                            error = "Het monument heeft hier geen vlakke droge ondersteuning meer.";
                    }
                }
                // A failure message from the checks takes precedence; a failed restore alone gets
                // the generic message.
                if (error != null || !this._world.RestorePlacedTownSet(building, this._protectBuildings, false))
                {
                    if (error == null)
                        error = "Het monument past hier niet meer.";
                    Rollback();
                    return false;
                }
                addedSets.Add(building);
                // The generation is recorded after the restore so that undo can later tell this
                // building from one removed and placed again.
                World.PlacedTownSet outSet;
                if (this._world.TryGetPlacedTownSet(building.Building, out outSet))
                    this._setGenerations[building.Building] = outSet.Generation;
            }
            if (this._protectBuildings)
            {
                foreach (CityProp cityProp1 in this._props)
                {
                    error = this.Blocked(sim, cityProp1, hashSet);
                    CityProp cityProp2;
                    if (error != null || !this._world.Scenery.TryAdd(cityProp1, out cityProp2, out error))
                    {
                        Rollback();
                        return false;
                    }
                    addedProps.Add(cityProp2);
                }
            }
            this._stamp.Active = true;
            error = "Kustaanvulling opnieuw toegepast.";
            return true;
        }

        /// <summary>
        /// Same region walk as the landscape action: regions in order, null on both sides matches,
        /// otherwise every cell must be equal.
        /// </summary>
        private bool Matches(CityCell[][] expected)
        {
            int index = 0;
            foreach ((int RegionX, int RegionZ) region in this._terrain.Regions)
            {
                CityCell[] cityCellArray = this._world.Landscape.RegionOf(region.RegionX, region.RegionZ);
                CityCell[] cityCellArray1 = expected[index++];
                if (cityCellArray == null ? cityCellArray1 != null : cityCellArray1 == null || !cityCellArray.AsSpan().SequenceEqual((ReadOnlySpan<CityCell>)cityCellArray1))
                    return false;
            }
            return true;
        }
    }
}
