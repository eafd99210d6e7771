/*
 * Records block edits as undoable actions and plays them back in reverse. A caller captures a
 * Snapshot of one cell or a box of cells, makes the edit, then passes the snapshot to PushChanged.
 * PushChanged keeps only the cells whose block type now differs and stores them as one action.
 * UndoDetailed pops the newest action and writes each cell's Before value back only where the
 * world still shows the After value, and it reports how many cells it restored and skipped. The
 * history belongs to one World at a time: pushing or undoing against another world clears it, and
 * at most Limit actions are kept.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValteTor.Core;

/// <summary>
/// Ongedaan-maken van losse bouwacties.
/// Eén actie kan meerdere blokken raken; elke nieuw vastgelegde actie verhoogt `PushRevision`.
/// </summary>
public sealed class BuildUndoHistory
{
    /// <summary>
    /// Maximum number of stored actions. PushChanged drops the oldest action once a push goes past
    /// it, so the thirteenth recorded action discards the first.
    /// </summary>
    public const int Limit = 12;

    public int Count => _ops.Count;

    /// <summary>
    /// Counts undo calls that popped an action since the last Clear, including calls where every
    /// cell was skipped.
    /// </summary>
    public int Actions { get; private set; }

    /// <summary>
    /// Rises once per recorded action and is not reset by Clear, so two readings show whether an
    /// action was pushed in between, even across a Clear.
    /// </summary>
    internal long PushRevision { get; private set; }

    /// <summary>
    /// The world the stored actions belong to. It is null after Clear and is set by the first push
    /// that records cells.
    /// </summary>
    private World? _world;
    private readonly List<BuildUndoOp> _ops = new();
    /// <summary>
    /// True for the whole of UndoDetailed. While it is set, PushChanged and nested undo calls
    /// return at once, so writes made during the replay or by its callbacks are never recorded as
    /// new actions.
    /// </summary>
    private bool _undoInProgress;

    /// <summary>
    /// This property and the next one describe the action that the next undo would pop.
    /// </summary>
    public string? LastActionLabel
        => _ops.Count == 0 ? null : _ops[^1].Label;

    public int LastChangedCount
        => _ops.Count == 0 ? 0 : _ops[^1].Cells.Length;

    /// <summary>
    /// Holds the result of the last undo that popped an action. Early returns from UndoDetailed
    /// leave it unchanged.
    /// </summary>
    public UndoResult LastResult { get; private set; }

    /// <summary>The block restoration currently being replayed. It is set only
    /// while a cell is restored and its callback runs.</summary>
    public UndoCell? CurrentUndoCell { get; private set; }

    /// <summary>
    /// Legt een inspectable before-state (geen schrijfbewerking).
    /// Gebruik daarna de standaard bouwmodule en leg het resultaat vast met <see cref="PushChanged(World,Snapshot)"/>.
    /// </summary>
    public Snapshot CaptureBlockSnapshot(World world, string label, int x, int y, int z)
    {
        // A null world or out-of-bounds cell yields a default Snapshot, whose HasCells is false,
        // so a later PushChanged ignores it.
        if (world == null || !world.InBounds(x, y, z)) return default;
        EnsureCellLoaded(world, x, z);
        // Before and After both hold the current block. PushChanged builds the real After values
        // from the world.
        return new Snapshot(label, new[] { new BuildCell(
            x,
            y,
            z,
            world.Get(x, y, z),
            world.Get(x, y, z),
            world.GetDeviceSetting?.Invoke(x, y, z),
            null
        ) }, world);
    }

    /// <summary>Vangt alle cellen binnen een straal en hoogte rond het punt in een snapshot.</summary>
    public Snapshot CaptureAreaSnapshot(World world, string label, int x, int y, int z, int radius, int height)
    {
        if (world == null || world.Height <= 0) return default;
        // Radius is clamped to 2..36 and height to 3..72, and the vertical range runs from two
        // below y to y plus height. Example: x=5, z=5, y=10, radius 1, height 3 becomes radius 2,
        // x and z 3..7, y 8..13, which is 5·5·6 = 150 cells.
        radius = Math.Clamp(radius, 2, 36);
        // Long arithmetic keeps x ± radius from overflowing int before the result is clamped to
        // 0..16383.
        var x1 = (int)Math.Max(0L, (long)x - radius);
        var x2 = (int)Math.Min(16383L, (long)x + radius);
        var z1 = (int)Math.Max(0L, (long)z - radius);
        var z2 = (int)Math.Min(16383L, (long)z + radius);
        var y1 = (int)Math.Max(0L, y - 2L);
        var y2 = (int)Math.Min(world.Height - 1L, (long)y + Math.Clamp(height, 3, 72));
        // An empty range in any axis, for example a centre far beyond the clamp limits, gives a
        // default snapshot.
        if (x1 > x2 || y1 > y2 || z1 > z2) return default;

        var list = new List<BuildCell>();
        // Requests the whole box from the world before reading it cell by cell.
        world.EnsureArea(x1, z1, x2, z2);
        // Cells are listed with x outermost, then y, then z. Undo walks an action backwards, so it
        // restores cells in the reverse of this order.
        for (int ox = x1; ox <= x2; ox++)
        for (int oy = y1; oy <= y2; oy++)
        for (int oz = z1; oz <= z2; oz++)
            list.Add(new BuildCell(
                ox,
                oy,
                oz,
                world.Get(ox, oy, oz),
                world.Get(ox, oy, oz),
                world.GetDeviceSetting?.Invoke(ox, oy, oz),
                null
            ));
        return new Snapshot(label, list.ToArray(), world);
    }

    private static void EnsureCellLoaded(World world, int x, int z)
    {
        // Shifting right by 4 turns block coordinates into chunk coordinates by floor division by
        // 16. A chunk that is not present is loaded before the cell is read.
        if (world.ChunkAt(x >> 4, z >> 4) == null)
            world.Load(x >> 4, z >> 4);
    }

    /// <summary> Legt de cellen die sinds de snapshot veranderd zijn als één actie op de geschiedenis en verhoogt <see cref="PushRevision"/>. Doet niets tijdens het ongedaan maken. </summary>
    public void PushChanged(World world, Snapshot snapshot)
    {
        // Default snapshots and pushes made while an undo is replaying are ignored.
        if (world == null || !snapshot.HasCells || _undoInProgress) return;
        // A snapshot tied to a different world is dropped; a snapshot with no world is accepted
        // for any world.
        if (snapshot.World != null && world != snapshot.World) return;
        // Switching worlds discards the old history before recording.
        if (_world != null && _world != world) Clear();

        var changed = new List<BuildCell>();
        // For duplicate coordinates only the first snapshot entry is kept, so its Before value
        // wins.
        var seen = new HashSet<(int X, int Y, int Z)>();
        foreach (var raw in snapshot.Cells)
        {
            if (!world.InBounds(raw.X, raw.Y, raw.Z) || !seen.Add((raw.X, raw.Y, raw.Z))) continue;
            EnsureCellLoaded(world, raw.X, raw.Z);

            var now = world.Get(raw.X, raw.Y, raw.Z);
            // Only the block type decides whether a cell changed. A cell with the same type is
            // left out even if its device setting differs.
            if (now == raw.Before) continue;
            changed.Add(new BuildCell(raw.X, raw.Y, raw.Z, raw.Before, now,
                raw.BeforeDeviceSetting, world.GetDeviceSetting?.Invoke(raw.X, raw.Y, raw.Z)));
        }
        // An edit that changed nothing records no action and leaves PushRevision unchanged.
        if (changed.Count == 0) return;

        _world = world;
        // Blank or whitespace labels are stored as "bouwactie".
        _ops.Add(new BuildUndoOp(string.IsNullOrWhiteSpace(snapshot.Label) ? "bouwactie" : snapshot.Label, changed.ToArray()));
        while (_ops.Count > Limit)
            _ops.RemoveAt(0);
        PushRevision++;
    }

    public string? Undo(World world) => UndoDetailed(world).Label;

    public UndoResult UndoDetailed(World world, Action<BlockType, BlockType, int, int, int>? onRestored = null,
        Func<BlockType, BlockType, int, int, int, bool>? canRestore = null)
    {
        // Returns default, whose HasAction is false, when there is nothing to undo or an undo is
        // already running.
        if (world == null || _ops.Count == 0 || _undoInProgress) return default;
        // Undoing against a world other than the recorded one discards the whole history and
        // restores nothing.
        if (_world != world)
        {
            Clear();
            return default;
        }

        // The action is removed before any cell is checked, so it is used up even if every cell is
        // skipped or a callback throws.
        var currentOp = _ops[^1];
        _ops.RemoveAt(_ops.Count - 1);
        var restored = 0;
        var skipped = 0;
        _undoInProgress = true;
        try
        {
            // Walks the cells in the reverse of their stored order.
            for (int i = currentOp.Cells.Length - 1; i >= 0; i--)
            {
                var cell = currentOp.Cells[i];
                if (!world.InBounds(cell.X, cell.Y, cell.Z))
                {
                    skipped++;
                    continue;
                }
                EnsureCellLoaded(world, cell.X, cell.Z);
                // A cell is skipped unless all of these hold: the world still shows the After
                // block, a circuit device still has its After setting, the world accepts the
                // Before setting, and canRestore agrees. The block check is repeated after
                // canRestore, so a change made by that callback still leads to a skip.
                if (world.Get(cell.X, cell.Y, cell.Z) != cell.After
                    || (cell.After == BlockType.CircuitDevice
                        && world.GetDeviceSetting?.Invoke(cell.X, cell.Y, cell.Z) != cell.AfterDeviceSetting)
                    || (cell.Before == BlockType.CircuitDevice
                        && cell.BeforeDeviceSetting.HasValue
                        && world.CanRestoreDeviceSetting?.Invoke(cell.X, cell.Y, cell.Z,
                            cell.BeforeDeviceSetting.Value) == false)
                    || (canRestore != null && !canRestore(cell.Before, cell.After, cell.X, cell.Y, cell.Z))
                    || world.Get(cell.X, cell.Y, cell.Z) != cell.After)
                {
                    skipped++;
                    continue;
                }

                // Cleared again in finally, so an exception from Set or the callback does not
                // leave it set.
                CurrentUndoCell = new UndoCell(cell);
                try
                {
                    world.Set(cell.X, cell.Y, cell.Z, cell.Before);
                    // The device setting is restored after the block, and only when the Before
                    // block is a circuit device with a recorded setting.
                    if (cell.Before == BlockType.CircuitDevice && cell.BeforeDeviceSetting.HasValue)
                        world.RestoreDeviceSetting?.Invoke(cell.X, cell.Y, cell.Z,
                            cell.BeforeDeviceSetting.Value);
                    restored++;
                    onRestored?.Invoke(cell.Before, cell.After, cell.X, cell.Y, cell.Z);
                }
                finally
                {
                    CurrentUndoCell = null;
                }
            }
        }
        finally
        {
            // Resetting the flag here lets later pushes and undos run even if a callback threw.
            _undoInProgress = false;
            CurrentUndoCell = null;
        }
        // Example: an action of 10 cells in which 3 no longer show their After block reports
        // ChangedCount 10, RestoredCount 7 and SkippedCount 3.
        Actions++;
        LastResult = new UndoResult(currentOp.Label, currentOp.Cells.Length, restored, skipped);
        return LastResult;
    }

    /// <summary>
    /// Empties the history, unbinds the world and resets Actions and LastResult. PushRevision keeps
    /// counting.
    /// </summary>
    public void Clear()
    {
        _ops.Clear();
        _world = null;
        Actions = 0;
        LastResult = default;
        CurrentUndoCell = null;
    }

    /// <summary>
    /// Public read-only copy of the internal BuildCell fields.
    /// </summary>
    public readonly struct UndoCell
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;
        public readonly BlockType Before;
        public readonly BlockType After;
        public readonly int? BeforeDeviceSetting;
        public readonly int? AfterDeviceSetting;
        internal UndoCell(BuildCell cell)
        {
            X = cell.X; Y = cell.Y; Z = cell.Z; Before = cell.Before; After = cell.After;
            BeforeDeviceSetting = cell.BeforeDeviceSetting; AfterDeviceSetting = cell.AfterDeviceSetting;
        }
    }
    // Removes a cell from every action in the history without restoring it;
    // actions left without cells are dropped.
    public void ForgetCell(int x, int y, int z)
    {
        // Runs from the newest action down, so RemoveAt on the current index never shifts actions
        // that are still to be visited.
        for (int op = _ops.Count - 1; op >= 0; op--)
        {
            var old = _ops[op];
            var kept = new List<BuildCell>(old.Cells.Length);
            foreach (var cell in old.Cells)
                if (cell.X != x || cell.Y != y || cell.Z != z) kept.Add(cell);
            // Actions that do not contain the cell stay as they are. Actions, PushRevision and
            // LastResult are not changed by this method.
            if (kept.Count == old.Cells.Length) continue;
            if (kept.Count == 0) _ops.RemoveAt(op);
            else _ops[op] = new BuildUndoOp(old.Label, kept.ToArray());
        }
    }

        public readonly struct UndoResult
    {
        public readonly string? Label;
        public readonly int ChangedCount;
        /// <summary>
        /// A default result has a null Label, which marks the early returns from UndoDetailed.
        /// </summary>
        public bool HasAction => Label != null;
        public readonly int RestoredCount;
        public readonly int SkippedCount;
        internal UndoResult(string? label, int changed, int restored, int skipped)
        {
            Label = label;
            ChangedCount = changed;
            RestoredCount = restored;
            SkippedCount = skipped;
        }
    }

    internal readonly struct BuildCell
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;
        public readonly BlockType Before;
        public readonly BlockType After;
        public readonly int? BeforeDeviceSetting;
        public readonly int? AfterDeviceSetting;
        /// <summary>
        /// Records a cell with no change: After equals Before and there are no device settings.
        /// </summary>
        public BuildCell(int x, int y, int z, BlockType before)
            : this(x, y, z, before, before, null, null)
        {
        }

        public BuildCell(int x, int y, int z, BlockType before, BlockType after,
            int? beforeDeviceSetting = null, int? afterDeviceSetting = null)
        {
            X = x; Y = y; Z = z; Before = before; After = after;
            BeforeDeviceSetting = beforeDeviceSetting;
            AfterDeviceSetting = afterDeviceSetting;
        }
    }

    public readonly struct Snapshot
    {
        private readonly string _label;
        private readonly BuildCell[] _cells;
        private readonly World? _world;
        internal Snapshot(string label, BuildCell[] cells, World? world = null)
        {
            _label = label;
            _cells = cells;
            _world = world;
        }
        internal string Label => _label;
        internal BuildCell[] Cells => _cells;
        internal World? World => _world;
        /// <summary>
        /// False both for a default Snapshot, whose array is null, and for an empty array.
        /// </summary>
        public bool HasCells => _cells is { Length: > 0 };
    }

    private readonly struct BuildUndoOp
    {
        public readonly string Label;
        public readonly BuildCell[] Cells;
        public BuildUndoOp(string label, BuildCell[] cells)
        {
            Label = label;
            Cells = cells;
        }
    }
}
