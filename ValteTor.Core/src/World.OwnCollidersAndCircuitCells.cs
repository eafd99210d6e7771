/*
 * Keeps the per-model collider overrides, rebuilds the placed town boxes that use them, streams
 * label lines for visible Mini stories, and tracks the circuit blocks the world knows about.
 * InstallOwnColliderDefinitions replaces its three collider fields together, rebuilds boxes only
 * for placed sets whose source model is in the changed set, and puts the old fields back if that
 * rebuild throws. Circuit cells sit in a dictionary keyed by packed coordinates. RecordCircuitCell
 * is the one update path for generated chunks, later chunk edits and edits to unloaded chunks, and
 * it raises CircuitRevision on each real change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Numerics;
using System.Text;
using ValteTor.Core;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public CityWorks Works { get; private set; }
    /// <summary>
    /// Creates the works on first request; later calls return that same instance.
    /// </summary>
    internal CityWorks EnsureCityWorks() => Works ??= new();
    public int Seed { get; }
    public int SizeX => 16384;
    public int SizeZ => 16384;

    internal void ResetOwnColliderDefinitions()
    {
        // With overrides present, installing an empty list under revision "base" clears them and
        // rebuilds the sets for the models OwnColliderChangedModels reports.
        if (_cityOwnModelColliders.Count == 0) return;
        var none = Array.Empty<CityOwnModelColliderDefinition>();
        InstallOwnColliderDefinitions(none, "base", OwnColliderChangedModels(none));
    }
    /// <summary>
    /// An installed override wins; ModelBoxes is consulted only when the source has none.
    /// </summary>
    private bool ModelBoxesForWorld(string source, out (Vector3 Min, Vector3 Max)[] boxes) => _cityOwnModelColliderBoxes.TryGetValue(source, out boxes) || ModelBoxes(source, out boxes);
    internal void InstallOwnColliderDefinitions(
        CityOwnModelColliderDefinition[] models,
        string revision,
        HashSet<string> changed)
    {
        var old = _cityOwnModelColliders;
        var oldBoxes = _cityOwnModelColliderBoxes;
        var oldRevision = _cityOwnModelColliderRevision;
        // Definitions are keyed by Id with ordinal comparison, so a duplicate Id throws here
        // before any field is replaced.
        var next = models.Select(CloneOwnCollider)
            .ToDictionary(m => m.Id, StringComparer.Ordinal);
        var nextBoxes = next.ToDictionary(
            p => p.Key,
            p => p.Value.Boxes.Select(b => (b.Min, b.Max)).ToArray(),
            StringComparer.Ordinal);
        // Affected placements are chosen before the swap, matching each set's model source against
        // the changed set.
        var placements = PlacedTownSets.Where(s => changed.Contains(CityModelVariants.SourceOf(s.Model))).ToArray();
        _cityOwnModelColliders = next;
        _cityOwnModelColliderBoxes = nextBoxes;
        _cityOwnModelColliderRevision = revision;
        try
        {
            if (TownBoxesBuilt)
            {
                // Every affected set's boxes are dropped before any of them is appended again with
                // the new definitions.
                foreach (var set in placements)
                    DropPlacedTownSetBoxes(set.Slot, false);
                foreach (var set in placements)
                    AppendPlacedTownSetBoxes(set);
                // When dead boxes exceed half the non-static boxes, the parameterless overload
                // runs; for example, 51 dead of 100 non-static gives 102 > 100.
                if (_townDeadBoxes * 2 > _townBoxes.Count - _townStaticBoxCount)
                    AppendPlacedTownSetBoxes();
            }
            // The revision rises whenever some model changed, even if town boxes were never built.
            if (changed.Count > 0)
                RealTownPartRevision++;
        }
        catch
        {
            // Restores all three fields, rebuilds every town box through the parameterless
            // overload if boxes exist, then rethrows.
            _cityOwnModelColliders = old;
            _cityOwnModelColliderBoxes = oldBoxes;
            _cityOwnModelColliderRevision = oldRevision;
            if (TownBoxesBuilt)
                AppendPlacedTownSetBoxes();
            throw;
        }
    }
    // A live stop follows the expression town's first local player. It is
    // cleared whenever that town is empty, so nearby NPCs resume their own life.
    public Vector3? TownStoryFocus { get; set; }

    // A player can see a Mini's endless routine. Its optional one-off life
    // must run in that routine, and only while this same frame has verified it
    // is inside the placed house.
    private bool MiniLabelRuns(MiniStoryState s) => s.Assigned
        && !s.OwnRoutine && s.Story != MiniFallbackIndex
        && s.PhysicalReady && MiniShown(s) && !s.Blocked
        && (s.LastNearTick == _miniTick || s.Life != null
            || MiniUses(BrickRealTownPlan.MiniStories[s.Story]) > 0);
    /// <summary>
    /// Working and Performance stages write "1" in the active field.
    /// </summary>
    private static bool MiniLabelActive(MiniStoryState s) => s.Stage
        is TownStoryStage.Working or TownStoryStage.Performance;

    /// <summary>Streams the continuity of occupants already in a rendered area without
    /// exposing the mutable Mini agents themselves. Lines are "s|id|story|action|active|text";
    /// numeric facts are culturally invariant, and the final display text is the only raw field.</summary>
    public void AppendTownStoryLabels(Vector3 around, float radius, StringBuilder text)
    {
        EnsureTownMiniStories();
        float r2 = radius * radius; int seen = 0;
        foreach (var s in _miniStories)
        {
            float dx = s.At.X - around.X, dz = s.At.Z - around.Z;
            // Distance is tested on X and Z only, so height never excludes a story.
            if (dx * dx + dz * dz > r2 || !MiniLabelRuns(s)) continue;
            // The counter rises before the test, so the loop stops on the first story past
            // MaximumTownStoryLabels.
            if (++seen > MaximumTownStoryLabels) break;
            // Replacing '|' in the name keeps the field count fixed for the reader.
            text.Append("s|").Append(s.Id.Key.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(s.Story.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(((int)s.Action).ToString(CultureInfo.InvariantCulture))
                .Append(MiniLabelActive(s) ? "|1|" : "|0|")
                .Append(s.Name.Replace('|', '/'));
            Simulation.CityAppendPoint(text, s.At);
        }
    }

    public long CircuitRevision { get; private set; }

    // A fit cell/collider differs only in setting/range, and changes meaning.
    public event Action<int, int, int> CircuitIdentityChanged;
    public event Action<int, int, int> FruitIdentityChanged;
    private void NotifyFruitIdentityChanged(int x, int y, int z, BlockType before, BlockType after)
    {
        // Fires only on a real change where either the old or the new block is a fruit anchor.
        if (before != after && (FruitLogistics.IsAnchor(before) || FruitLogistics.IsAnchor(after)))
            FruitIdentityChanged?.Invoke(x, y, z);
    }

    /// <summary>
    /// Packs x into bits 32 and up, y into bits 16 and up, and z into the low bits; (1, 2, 3)
    /// becomes 0x1_0002_0003.
    /// </summary>
    static long CircuitKey(int x, int y, int z) => ((long)x << 32) | ((long)y << 16) | (uint)z;
    /// <summary>
    /// Folds pressed or switched-on variants onto their base block, so toggling never counts as an
    /// identity change.
    /// </summary>
    static BlockType SettingFamily(BlockType block) => block switch
    { BlockType.SchakelaarAan => BlockType.Schakelaar, BlockType.KnopIngedrukt => BlockType.Knop, BlockType.DrukplaatIngedrukt => BlockType.Drukplaat, _ => block };
    // A reverse transition during coherent state rebuilding means "the world
    // did not change"; ruled cable/power changes still increment and run it.
    private void RecordCircuitCell(int x, int y, int z, BlockType block)
    {
        // Identity is tracked only while events are not suppressed and the old cell was an
        // adjustable-range, Bouwer, Vertrager or CircuitDevice block.
        CircuitCell before = default; long key = CircuitKey(x, y, z); bool tuned = _suppressCircuitIdentityEvents == 0 && _knownCircuitCells.TryGetValue(key, out before)
            && (Simulation.HasAdjustableRange(before.Block) || before.Block is BlockType.Bouwer or BlockType.Vertrager or BlockType.CircuitDevice);
        if (tuned && SettingFamily(before.Block) != SettingFamily(block)) CircuitIdentityChanged?.Invoke(x, y, z);
        if (CircuitBlocks.IsCircuit(block))
        {
            // Writing the same block again leaves the revision untouched.
            if (_knownCircuitCells.TryGetValue(key, out var current) && current.Block == block) return;
            _knownCircuitCells[key] = new CircuitCell(x, y, z, block);
        }
        else if (!_knownCircuitCells.Remove(key)) return;
        CircuitRevision++;
    }

    private void RegisterGeneratedCircuitCells(Chunk chunk)
    {
        foreach (var c in chunk.CircuitCells)
        {
            // Decodes a local key; 530 gives x = 2, z = 1, y = 2 within the chunk.
            int x = chunk.OriginX + c.Key % 16, z = chunk.OriginZ + c.Key / 16 % 16, y = c.Key / 256;
            _naturalCircuitCells[CircuitKey(x, y, z)] = new CircuitCell(x, y, z, c.Value); RecordCircuitCell(x, y, z, c.Value);
        }
        // From here on, every circuit edit in this chunk is routed through RecordCircuitCell.
        chunk.OnCircuitCellChanged = RecordCircuitCell;
    }

    /// <summary>
    /// Returns a new list, so later changes to the world leave the caller's copy as it was.
    /// </summary>
    public IReadOnlyList<CircuitCell> CaptureCircuitCells() => new List<CircuitCell>(_knownCircuitCells.Values);

    internal void CollectCircuitCells(List<CircuitCell> cells)
    {
        // The caller's list is reused and cleared first, which avoids allocating on each call.
        cells.Clear();
        cells.AddRange(_knownCircuitCells.Values);
    }

    internal bool SetKnownCircuitBlock(int x, int y, int z, BlockType block)
    {
        // Returns false when out of bounds, invalid, not known, or already that block.
        if (!InBounds(x, y, z) || !IsValidBlock(block)
            || !TryGetKnownBlock(x, y, z, out var before) || before == block)
            return false;
        // A loaded chunk goes through Set; otherwise the edit is stored against chunk and local
        // coordinates, and the cell record and block event are raised here.
        if (ChunkAt(x >> 4, z >> 4) != null) Set(x, y, z, block);
        else
        {
            RecordEdit(x >> 4, z >> 4, x & 15, y, z & 15, block);
            RecordCircuitCell(x, y, z, block);
            OnBlockChanged?.Invoke(x, y, z, block);
        }
        return true;
    }
}
