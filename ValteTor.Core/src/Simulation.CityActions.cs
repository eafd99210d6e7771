/*
 * Undo and redo steps for city editing, plus the plan and tool state the city tools keep between
 * frames. Each action derives from CityAction: Undo and Redo return false with an error string
 * when the world no longer allows the change, and Bytes estimates the step's memory cost. Most
 * steps change sim.World (placed town sets, brick parts, roads, scenery, landscape, works), and
 * some also adjust Simulation fields such as _cityStarterSlots and _cityGoalPrefabs. Several
 * actions refresh their stored sets through out or ref after each restore, so the next call in the
 * other direction acts on the current record. CityBothAction and CityGroupAction compose other
 * actions into one step.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// City editing: the undo history's actions and the state the city tools carry between frames.
/// </summary>
public sealed partial class Simulation
{
    // A building taken away, as one undo step: undo puts the set back, redo removes it again.
    private sealed partial class CityRemoveAction : CityAction
    {
        /// <summary>
        /// Fixed 64 plus 8 per removed entry; for example, 10 entries give 64 + 80 = 144.
        /// </summary>
        public override long Bytes => 64 + _removed.Length * 8;
        public override bool Undo(Simulation sim, out string error)
        {
            // The message is set before the restore attempt so it is ready if the restore fails;
            // when PlacedTownSetBlocked returns null, the fixed fallback text is used.
            error = sim.World.PlacedTownSetBlocked(_set.Model, _set.Position, _set.QuarterTurns) ?? "Hier staat nu iets anders.";
            if (!sim.World.RestorePlacedTownSet(_set))
                return false;
            // Only sets flagged as Starter return to the starter slots, while Redo removes the
            // slot unconditionally.
            if (Starter) sim._cityStarterSlots.Add(_set.Slot);
            // Read the reinstated set back before its parts are cleared.
            sim.World.TryGetPlacedTownSet(_set.Building, out _set);
            // Each entry packs two numbers: the bits above bit 24 and the low 24 bits. For
            // example, (3 << 24) | 17 calls RemoveRealTownPart(3, 17).
            foreach (var c in _removed)
                sim.World.RemoveRealTownPart((int)(c >> 24), (int)(c & 0xFFFFFF));
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            error = "Dit gebouw staat er niet meer.";
            // Fails when the building id no longer names a placed set; the starter slot is then
            // left as it is.
            if (!sim.World.RemovePlacedTownSet(_set.Building))
                return false;
            sim._cityStarterSlots.Remove(_set.Slot);
            return true;
        }
    }

    // Picking a building up and placing it down, or swapping two: one action that exchanges
    // the removed set and the placed one, and whose twin exchanges them back.
    private sealed class CityMoveAction(World.PlacedTownSet from, World.PlacedTownSet to) : CityAction
    {
        /// <summary>
        /// Not readonly, because Swap refreshes both sets through ref after each successful
        /// restore.
        /// </summary>
        private World.PlacedTownSet _from = from, _to = to;

        // Removes first, then restores the other set; if that fails the removed set is put back.
        private bool Swap(Simulation sim, ref World.PlacedTownSet remove, ref World.PlacedTownSet place, out string error)
        {
            error = "Dit gebouw staat er niet meer.";
            // If the set to remove is already gone, nothing changes and the fixed message is
            // returned.
            if (!sim.World.RemovePlacedTownSet(remove.Building))
                return false;
            if (!sim.World.RestorePlacedTownSet(place))
            {
                error = sim.World.PlacedTownSetBlocked(place.Model, place.Position, place.QuarterTurns) ?? "Hier staat nu iets anders.";
                // Puts the removed set back so a failed swap leaves the world as it was, apart
                // from the refreshed record.
                sim.World.RestorePlacedTownSet(remove);
                // The restore can give the set a new record, so the stored copy is read back to
                // keep its building id current.
                sim.World.TryGetPlacedTownSet(remove.Building, out remove);
                return false;
            }
            // Refreshing through ref means the opposite call later removes this set by its current
            // id.
            sim.World.TryGetPlacedTownSet(place.Building, out place);
            return true;
        }
        /// <summary>
        /// Undo takes away the placed set and restores the original; Redo does the reverse with the
        /// same Swap.
        /// </summary>
        public override bool Undo(Simulation sim, out string error) => Swap(sim, ref _to, ref _from, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, ref _from, ref _to, out error);
    }

    // The bricks a laid block puts up, as one step: redo puts them back, undo takes them down.
    private sealed class CityPartsAction(BrickPartPlacement[] placed) : CityAction
    {
        private BrickPartPlacement[] _placed = placed;
        /// <summary>
        /// Fixed 64 plus 48 per placement; for example, 100 bricks give 4864.
        /// </summary>
        public override long Bytes => 64 + _placed.Length * 48;
        public override bool Undo(Simulation sim, out string error)
        {
            // A null placement for each id means removal; the whole batch goes in one call, and on
            // failure the goal counter is left unchanged.
            if (!sim.World.PartWorld.TryUndoBatch(_placed.Select(p => new BrickPartEdit(p.Id, null)).ToArray(), out error))
                return false;
            // Keeps _cityGoalPrefabs in step with the laid blocks: undo decrements it and redo
            // increments it.
            sim._cityGoalPrefabs--;
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            if (!sim.World.PartWorld.TryUndoBatch(_placed.Select(p => new BrickPartEdit(p.Id, p)).ToArray(), out error))
                return false;
            sim._cityGoalPrefabs++;
            return true;
        }
    }

    // A bridge laid or taken away, as one step: putting it adds the span to the works and lays
    // its bricks, taking it removes those bricks and the span. Bricks go in slices of 4096.
    private sealed class CityBridgeAction(CityBridge bridge, BrickPartPlacement[] parts, bool built) : CityAction
    {
        private CityBridge _bridge = bridge;
        private BrickPartPlacement[] _parts = parts;
        private bool _built = built;

        /// <summary>
        /// For example, 10 rows and 200 parts give 96 + 40 + 9600 = 9736.
        /// </summary>
        public override long Bytes => 96 + _bridge.Rows.Length * 4 + _parts.Length * 48;

        private bool Take(Simulation sim, out string error)
        {
            error = "";
            // Parts go in slices of 4096, so 10000 parts make slices of 4096, 4096 and 1808. A
            // failing slice stops the loop, and the slices before it stay applied.
            foreach (var chunk in _parts.Select(part => new BrickPartEdit(part.Id, null)).Chunk(4096))
                if (!sim.World.PartWorld.TryUndoBatch(chunk, out error))
                    return false;
            // Works may be null here, in which case only the bricks are removed.
            sim.World.Works?.Remove(_bridge);
            // Reports the span change after it has left the works.
            sim.CityTunnelChanged(_bridge);
            return true;
        }

        private bool Put(Simulation sim, out string error)
        {
            error = "";
            // CityEnsureWorks supplies a works list if the world has none, so the span is
            // registered before any bricks go in.
            sim.CityEnsureWorks().Add(_bridge);
            sim.CityTunnelChanged(_bridge);
            foreach (var chunk in _parts.Select(part => new BrickPartEdit(part.Id, part)).Chunk(4096))
                if (!sim.World.PartWorld.TryUndoBatch(chunk, out error))
                {
                    // A slice that fails takes the span back out of the works.
                    sim.World.Works.Remove(_bridge);
                    // Reports the span change again so the removal of the span is seen too.
                    sim.CityTunnelChanged(_bridge);
                    return false;
                }
            return true;
        }

        /// <summary>
        /// _built records whether the original step built the bridge: undoing a build takes it
        /// away, and undoing a removal puts it back.
        /// </summary>
        public override bool Undo(Simulation sim, out string error) => _built ? Take(sim, out error) : Put(sim, out error);
        public override bool Redo(Simulation sim, out string error) => _built ? Put(sim, out error) : Take(sim, out error);
    }

    // One bridge route, planned into a list of bricks.
    private sealed class CityBridgePlan
    {
        public CityBridge Bridge;
        public string Reason;
        public long Stamp;
        /// <summary>
        /// Being a value tuple, two keys with the same fields compare equal.
        /// </summary>
        public (bool Wood, int Column, int From, int To, CityBridgeKind Kind) Key;
        public int BusiestChunk;
        public List<BrickPartPlacement> Parts = new();
        public string Note = "";
        /// <summary>
        /// Each cutting holds a cell position and a ground value.
        /// </summary>
        public readonly List<(int CX, int CZ, int Ground)> Cuttings = new();
    }

    // The state the bridge, path and rail tools carry between frames.
    private sealed class CityWorksHand
    {
        public CityBridgeKind Kind;
        public Vector3? BridgeStart;
        public Vector3 BridgeEnd;
        public CityBridgePlan Plan;
        public float PathWidth;
        public readonly List<Vector3> Path = new();
        public string ReadyBridge = "";
        // The rail tool's hand.
        public string RailMode = "lay"; public string TrainModel = CityTrainModels[0];
        /// <summary>
        /// RailHeading starts at -1 rather than at a direction index.
        /// </summary>
        public Vector3? RailStart; public Vector3 RailEnd; public int RailLine; public int RailHeading = -1;
        public CityRailPlan RailPlan;
    }

    // A search for free spots to place a model, ring by ring around a centre.
    public sealed class CityFreeSearch
    {
        public string Model;
        public int Turns;  // the quarter turns the footprint is read under
        public long Stamp;
        public float Step;
        public int CentreX, CentreZ;
        public int Ring, Index;
        public bool Done;
        /// <summary>
        /// Records each cell already tried, with its result, so a cell is looked up instead of
        /// being tested again.
        /// </summary>
        public readonly Dictionary<(int CX, int CZ), bool> Tried = new();
        public readonly List<Vector3> Spots = new();
    }

    // A terrain edit, as one step.
    private sealed class CityLandAction(CityLandscapeUndo undo) : CityAction
    {
        private CityLandscapeUndo _undo = undo;
        public override long Bytes => _undo.Bytes;
        public override bool Undo(Simulation sim, out string error)
        {
            error = "";
            // Landscape undo cannot fail here, so the step always reports success with an empty
            // message.
            sim.World.UndoLandscape(_undo);
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            error = "";
            sim.World.RedoLandscape(_undo);
            return true;
        }
    }

    // Two actions as one step: undone in reverse order, redone in order.
    private sealed class CityBothAction(CityAction first, CityAction second) : CityAction
    {
        private CityAction _first = first, _second = second;
        public override long Bytes => _first.Bytes + _second.Bytes;
        /// <summary>
        /// The &amp;&amp; short-circuits, so if the second action fails the first is not undone,
        /// and error holds the failing action's message. Unlike CityGroupAction, nothing is rolled
        /// back.
        /// </summary>
        public override bool Undo(Simulation sim, out string error) => _second.Undo(sim, out error) && _first.Undo(sim, out error);
        public override bool Redo(Simulation sim, out string error) => _first.Redo(sim, out error) && _second.Redo(sim, out error);
    }

    /// <summary>
    /// Scenery props added and removed as one step: Undo removes the added props and puts back the
    /// removed ones, and Redo does the opposite. The step always reports success.
    /// </summary>
    private sealed class CityPropsAction(CityProp[] added, CityProp[] removed) : CityAction
    {
        private CityProp[] _added = added, _removed = removed;
        public override long Bytes => 64 + (_added.Length + _removed.Length) * 24;
        public override bool Undo(Simulation sim, out string error) => Swap(sim, _added, _removed, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, _removed, _added, out error);
        private static bool Swap(Simulation sim, CityProp[] take, CityProp[] put, out string error)
        {
            error = "";
            var scenery = sim.World.Scenery;
            // Removal comes first, so ids that the put list reuses are free before the adds.
            foreach (var p in take) scenery.Remove(p.Id);
            // A failed add does not stop the loop; only the last failure's message is kept.
            foreach (var p in put) if (!scenery.TryAdd(p, out _, out var e)) error = e;
            return true;
        }
    }

    // A run of forest regions cleared or replanted, as one step.
    private sealed class CityForestAction((int, int)[] regions) : CityAction
    {
        private (int, int)[] _regions = regions;
        public override long Bytes => 64 + _regions.Length * 8;
        public override bool Undo(Simulation sim, out string error)
        {
            error = "";
            // Undo sets the regions back to forested, so the recorded step is a clearing.
            Set(sim, false);
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            error = "";
            Set(sim, true);
            return true;
        }
        private void Set(Simulation sim, bool bare)
        {
            foreach (var (rx, rz) in _regions)
                sim.World.Landscape.SetForestCleared(rx, rz, bare);
            // Flags are set first and the landscape is applied once for the whole region list.
            sim.World.ApplyLandscape(_regions);
        }
    }

    // One rail route, planned.
    private sealed class CityRailPlan
    {
        public Vector2 Start;
        public int Heading;
        public byte[] Kinds;
        public float[] Y;
        public string Reason;
        public CityRailLine Candidate;
        public long Stamp;
        public (Vector2, int, Vector2) Key;
        public float Miss;
        public readonly List<(float, float, int)> Level = new();
    }

    // A rail line laid, changed or taken away, with the train it first got.
    private sealed class CityRailAction(CityRailLine before, CityRailLine after, CityTrain train) : CityAction
    {
        private CityRailLine _before = before, _after = after;
        private CityTrain _train = train;
        /// <summary>
        /// Either line may be null, so each one counts as zero entries then; each entry costs 8
        /// bytes.
        /// </summary>
        public override long Bytes => 64L + ((_before?.Count ?? 0) + (_after?.Count ?? 0)) * 8L;
        private static bool Set(Simulation sim, CityRailLine line, CityRailLine gone, CityTrain train, out string error)
        {
            error = "";
            var works = sim.CityEnsureWorks();
            // A null target means the state being restored had no line; for example, undoing a
            // freshly laid line has _before null, so the line in _after is removed by its id.
            if (line == null)
            {
                if (gone != null) works.RemoveLine(gone.Id);
                return true;
            }
            works.Put(line);
            // The recorded train is attached only if the line has none yet, so a train already on
            // the line is kept.
            if (train != null && !works.Trains.ContainsKey(line.Id))
                works.PutTrain(line.Id, train);
            return true;
        }
        public override bool Undo(Simulation sim, out string error) => Set(sim, _before, _after, _train, out error);
        public override bool Redo(Simulation sim, out string error) => Set(sim, _after, _before, _train, out error);
    }

    // A line's train changed, before and after.
    private sealed class CityTrainAction(int line, CityTrain before, CityTrain after) : CityAction
    {
        private int _line = line;
        private CityTrain _before = before, _after = after;
        public override bool Undo(Simulation sim, out string error)
        {
            error = "";
            sim.CityEnsureWorks().PutTrain(_line, _before);
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            error = "";
            sim.CityEnsureWorks().PutTrain(_line, _after);
            return true;
        }
    }

    // Roads and plazas added or removed, as one step.
    private sealed class CityRoadsAction(CityRoad[] roads, CityPlaza[] plazas, bool added) : CityAction
    {
        private CityRoad[] _roads = roads;
        private CityPlaza[] _plazas = plazas;
        private bool _added = added;
        public override long Bytes => 64L + (_roads.Length + _plazas.Length) * 40L;
        /// <summary>
        /// Undo inverts _added, so undoing an addition removes the roads and plazas, and undoing a
        /// removal adds them back.
        /// </summary>
        public override bool Undo(Simulation sim, out string error) => Swap(sim, !_added, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, _added, out error);
        private bool Swap(Simulation sim, bool put, out string error)
        {
            error = "";
            var network = sim.World.Roads;
            foreach (var road in _roads)
            {
                // Removal is by id, while adding passes the whole road. A failed add only records
                // its message, and the step still reports success.
                if (!put) network.Remove(road.Id);
                else if (!network.TryAdd(road, out CityRoad _, out var e)) error = e;
            }
            foreach (var plaza in _plazas)
            {
                // Plazas are handled after roads, with the same rule for failed adds.
                if (!put) network.RemovePlaza(plaza.Id);
                else if (!network.TryAdd(plaza, out CityPlaza _, out var e)) error = e;
            }
            return true;
        }
    }

    private readonly record struct CityStreetBefore(Vector3? Start, Vector3? Bend, CityAction Top);

    // Several actions as one step: if one fails, the ones already done are rolled back.
    private sealed class CityGroupAction(List<CityAction> steps) : CityAction
    {
        private List<CityAction> _steps = steps;
        /// <summary>
        /// The cost is the sum of the steps' costs.
        /// </summary>
        public override long Bytes => _steps.Sum(step => step.Bytes);
        public override bool Undo(Simulation sim, out string error)
        {
            // Steps are undone from last to first. If step i fails, steps i+1 to the end, which
            // were already undone, are redone in order; for example, with three steps and step 0
            // failing, steps 1 and 2 are redone.
            for (int i = _steps.Count - 1; i >= 0; i--)
            {
                if (!_steps[i].Undo(sim, out error))
                {
                    for (int j = i + 1; j < _steps.Count; j++)
                        _steps[j].Redo(sim, out _);
                    return false;
                }
            }
            // A null error marks success, where most other actions use an empty string.
            error = null;
            return true;
        }
        public override bool Redo(Simulation sim, out string error)
        {
            for (int i = 0; i < _steps.Count; i++)
            {
                if (!_steps[i].Redo(sim, out error))
                {
                    // On a failed redo at step i, steps i-1 down to 0 are undone in reverse.
                    for (int j = i - 1; j >= 0; j--)
                        _steps[j].Undo(sim, out _);
                    return false;
                }
            }
            error = null;
            return true;
        }
    }

    // Town bricks placed and removed together, as one step.
    private sealed class CityTownLandAction(BrickPartPlacement[] placed, BrickPartPlacement[] removed) : CityAction
    {
        private BrickPartPlacement[] _placed = placed, _removed = removed;
        public override long Bytes => 64L + (_placed.Length + _removed.Length) * 48L;
        private static bool Swap(Simulation sim, BrickPartPlacement[] gone, BrickPartPlacement[] back, out string error)
        {
            error = "";
            // Removals of the outgoing bricks come before the placements of the incoming ones, and
            // both are sent lazily in slices of 4096. A failing slice leaves the earlier slices
            // applied.
            var edits = gone.Select(part => new BrickPartEdit(part.Id, null))
                .Concat(back.Select(part => new BrickPartEdit(part.Id, part)));
            foreach (var chunk in edits.Chunk(4096))
                if (!sim.World.PartWorld.TryUndoBatch(chunk, out error))
                    return false;
            return true;
        }
        /// <summary>
        /// Undo removes the placed bricks and puts the removed ones back; Redo does the opposite.
        /// </summary>
        public override bool Undo(Simulation sim, out string error) => Swap(sim, _placed, _removed, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, _removed, _placed, out error);
    }

    // A building's variant changed, as one step.
    private sealed class CityVariantAction(World.PlacedTownSet from, World.PlacedTownSet to) : CityAction
    {
        /// <summary>
        /// Only the two model names and one building id are stored, and the current set is looked
        /// up by that id on each call.
        /// </summary>
        private readonly string _from = from.Model;
        private readonly string _to = to.Model;
        /// <summary>
        /// Both directions look up the id of the new set, so the variant swap must keep the
        /// building id.
        /// </summary>
        private readonly int _building = to.Building;
        private bool Change(Simulation sim, string model, out string error)
        {
            error = "Dit gebouw staat er niet meer.";
            if (sim.World.TryGetPlacedTownSet(_building, out var set))
                return sim.CitySwapVariant(set, model, out error).HasValue;
            return false;
        }
        public override bool Undo(Simulation sim, out string error) => Change(sim, _from, out error);
        public override bool Redo(Simulation sim, out string error) => Change(sim, _to, out error);
    }

    /// <summary>
    /// State the swap action updates as it runs: Active and Current change on every successful undo
    /// or redo, and Hash is fixed at creation.
    /// </summary>
    private sealed class BuildingSwapStamp(string hash)
    {
        internal readonly string Hash = hash;
        internal bool Active;
        internal World.PlacedTownSet[] Current;
    }

    // A batch of building swaps, as one step, bound to the world it was made in.
    private sealed class CityBuildingSwapsAction(World world, World.PlacedTownSet[] before, World.PlacedTownSet[] after, BuildingSwapStamp stamp) : CityAction
    {
        private World _world = world;
        private BuildingSwapStamp _stamp = stamp;
        private World.PlacedTownSet[] _before = before;
        private World.PlacedTownSet[] _after = after;
        public override long Bytes => 128L + _before.Length * 256L;
        private bool Change(Simulation sim, bool undo, out string error)
        {
            error = "Deze gebouwkeuzes horen bij een andere wereld.";
            // Applies only to the same World instance it was recorded against; in any other world
            // it fails with the fixed message.
            if (!ReferenceEquals(sim.World, _world))
                return false;
            // Undo moves from the after sets to the before sets, and Redo moves the other way.
            var current = undo ? _after : _before;
            var wanted = undo ? _before : _after;
            // Both the check and the exact replace must pass, or the step fails with their error
            // and nothing is stored.
            if (!sim.BuildingSwapCheck(current, wanted, out error, true)
                || !_world.BuildingSwapReplaceExact(current, wanted, out var placed, out error, true))
                return false;
            // The placed records replace the side just reached, so the next call in the other
            // direction treats them as current.
            if (undo) _before = placed;
            else _after = placed;
            // Active is true after a redo and false after an undo, and Current holds the sets now
            // in place.
            _stamp.Active = !undo;
            _stamp.Current = placed;
            // On success the out string carries a status message instead of being empty.
            error = undo ? "Vorige gebouwen hersteld." : "Gebouwkeuzes opnieuw toegepast.";
            return true;
        }
        public override bool Undo(Simulation sim, out string error) => Change(sim, true, out error);
        public override bool Redo(Simulation sim, out string error) => Change(sim, false, out error);
    }

    /// <summary>
    /// A hash fixed at creation and an Active flag that can be changed.
    /// </summary>
    private sealed class DressingStamp(string hash)
    {
        public readonly string Hash = hash;
        public bool Active;
    }

    // A street dressing pass: terrain, props, the sets it touched and the street swaps it made.
    private sealed partial class CityDressingAction(World world, CityLandscapeUndo terrain, CityProp[] props, World.PlacedTownSet[] sets,
        DressingStreetSwap[] replaced, DressingStamp stamp, bool protectBuildings = false, HashSet<int> verge = null) : CityAction
    {
        private World _world = world;
        private CityLandscapeUndo _terrain = terrain;
        private CityProp[] _props = props;
        private World.PlacedTownSet[] _sets = sets;
        private DressingStreetSwap[] _replaced = replaced;
        private DressingStamp _stamp = stamp;
        private bool _protectBuildings = protectBuildings;
        private HashSet<int> _verge = verge;
        /// <summary>
        /// Records each set's Generation by building id. ToDictionary throws on duplicate ids, so
        /// the sets must have distinct buildings.
        /// </summary>
        private readonly Dictionary<int, long> _setGenerations = sets.ToDictionary(s => s.Building, s => s.Generation);

        /// <summary>
        /// Props whose id is in the verge set use the verge check; all others, or every prop when
        /// no verge set was given, use the normal prop check.
        /// </summary>
        private string Blocked(Simulation sim, CityProp p, HashSet<(int, int)> authored) =>
            _verge == null || !_verge.Contains(p.Id) ? sim.DressingPropBlocked(p, authored) : sim.DressingVergeBlocked(p, authored);

        /// <summary>
        /// Sums the terrain undo cost, 64 per prop, 128 per set, and for each street swap 160 plus
        /// 40 per original neighbour.
        /// </summary>
        public override long Bytes => _terrain.Bytes + _props.Length * 64L + _sets.Length * 128L
            + _replaced.Sum(p => 160L + p.OriginalNeighbours.Length * 40L);
    }
}
