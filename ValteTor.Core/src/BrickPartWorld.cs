/*
 * Keeps a bounded, reproducible world of brick parts in two layers. The first layer holds parts
 * produced per chunk by a source callback and cached in a least-recently-used table. The second
 * holds explicit edits: placed parts with positive ids, and removed generated parts recorded by
 * their negative ids. Queries walk the chunks a box covers, scan each cached chunk's plate bins,
 * drop removed generated parts, pass the rest through an optional resolver and then overlay placed
 * parts from a per-chunk index. Placement, removal and undo check first and only then change
 * state, raise Revision, stamp per-chunk revisions and raise change events. A save holds only the
 * edits, so restoring it requires a matching seed and rebuilds generated content from the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>
    /// Deterministic, bounded store of brick parts: generated chunk parts plus placed and
    /// removed edits, with undo, change notification and save/restore.
    /// </summary>
    public sealed class BrickPartWorld
    {
        /// <summary>
        /// Upper bound on the number of parts in one batch placement, batch validation or batch
        /// undo.
        /// </summary>
        public const int MaximumBatchParts = 4096;
        /// <summary>
        /// ChunkStuds is the chunk width in studs; QueryChunks multiplies world X and Z by 2 to get
        /// studs, so one chunk spans 16 world units. MaximumPartsPerChunk also fixes the 12-bit
        /// ordinal field of a generated id and the size of the query stamp arrays.
        /// </summary>
        public const int FormatVersion = 1, ChunkStuds = 32, MaximumPartsPerChunk = 4096;
        /// <summary>
        /// MaximumEdits caps placed parts plus removed generated parts together. MaximumQueryChunks
        /// caps the chunk rectangle any single query may cover, and QueryChunks throws beyond it.
        /// </summary>
        public const int MaximumEdits = 65536, MaximumQueryChunks = 4096;
        /// <summary>
        /// Largest absolute chunk index a generated id can encode; the zigzag form of any value
        /// within plus or minus this bound fits the 21-bit chunk fields that TryGeneratedAddress
        /// masks out.
        /// </summary>
        private const int MaximumChunkCoordinate = 0xFFFFF;
        /// <summary>
        /// Valid rejects parts whose stud X or Z exceeds MaximumStudCoordinate in absolute value or
        /// whose PlateY lies outside 0 to MaximumPlateY. QueryChunks allows world coordinates up to
        /// slightly above 2,000,000, which is about this many studs.
        /// </summary>
        public const int MaximumStudCoordinate = 4000000, MaximumPlateY = 3000;
        /// <summary>
        /// Cached result of one generation call: the validated parts, their precomputed bounds and
        /// a grid of bins. Each bin lists the indices of parts whose bounds touch one cell two
        /// world units square. The grid starts at cell (BinX, BinZ) and may reach past the chunk,
        /// because parts can overhang it. Used holds the LRU clock value of the last access.
        /// </summary>
        private sealed class CacheChunk
        {
            public BrickPartPlacement[] Parts;
            public (Vector3 Min, Vector3 Max)[] Bounds;
            public int[][] Bins;
            public int BinX, BinZ, BinWidth, BinDepth;
            public long Used;
            public int[] Bin(int bx, int bz)
            {
                int x = bx - BinX, z = bz - BinZ;
                // Returns the part indices for a cell, or null for an empty cell or one outside
                // the grid. Casting to uint turns a negative offset into a huge value, so one
                // comparison checks both sides.
                if ((uint)x >= (uint)BinWidth || (uint)z >= (uint)BinDepth) return null;
                return Bins[z * BinWidth + x];
            }
        }
        /// <summary>
        /// Generation callback taking chunk X and Z. It must return at most MaximumPartsPerChunk
        /// parts, each anchored inside that chunk, or Chunk throws.
        /// </summary>
        private readonly Func<int, int, IReadOnlyList<BrickPartPlacement>> _source;
        /// <summary>
        /// Generated chunks keyed by ChunkKey, trimmed to MaximumCachedChunks by evicting the entry
        /// with the lowest Used value.
        /// </summary>
        private readonly Dictionary<long, CacheChunk> _chunks = new();
        /// <summary>
        /// Player-placed parts by their positive id.
        /// </summary>
        private readonly Dictionary<long, BrickPartPlacement> _placed = new();
        /// <summary>
        /// For each chunk cell, the ids of placed parts whose bounds touch it, kept in step with
        /// _placed by Index. A part spanning a chunk boundary is listed in several cells.
        /// </summary>
        private readonly Dictionary<(int X, int Z), HashSet<long>> _placedChunks =
            new(CellComparer.Instance);
        /// <summary>
        /// Negative ids of generated parts hidden by removal; together with _placed it counts
        /// against MaximumEdits.
        /// </summary>
        private readonly HashSet<long> _removed = new();
        /// <summary>
        /// Undo records, newest on top. An entry with a null Part means the id is removed on undo;
        /// an entry with a part means that part comes back.
        /// </summary>
        private readonly Stack<BrickPartEdit[]> _undo = new();
        /// <summary>
        /// Last Revision stamped on each chunk by an edit or invalidation; read by ChunkRevision
        /// and listed by EditedChunks.
        /// </summary>
        private readonly Dictionary<(int X, int Z), long> _chunkRevisions = new();
        /// <summary>
        /// _nextId is the next placed-part id and only grows. _chunkClock orders cache accesses,
        /// and _generated counts chunk generations. The other two fields hold the Revision value at
        /// the last full or terrain invalidation.
        /// </summary>
        private long _nextId = 1, _chunkClock, _generated, _generationRevision, _terrainRevision;
        /// <summary>
        /// Latest predicate passed to InvalidateGeneratedTerrain; ChunkRevision consults it to
        /// report the terrain revision for affected chunks.
        /// </summary>
        private Func<int, int, bool> _terrainAffected;

        /// <summary>
        /// Per-thread scratch buffers for the outermost QueryParts call, reused to avoid
        /// allocation; nested calls on the same thread allocate their own.
        /// </summary>
        [ThreadStatic] private static HashSet<long> _querySeen;
        [ThreadStatic] private static List<int> _queryOrder;
        /// <summary>
        /// Stamp array indexed by part ordinal within a chunk. A part is taken once per query when
        /// its stamp differs from the current counter, so the array needs no clearing between
        /// queries.
        /// </summary>
        [ThreadStatic] private static int[] _queryStamps;
        /// <summary>
        /// _queryStamp is the running counter for the outermost query. _queryDepth counts active
        /// QueryParts calls, so callbacks that query again do not reuse the outer buffers.
        /// </summary>
        [ThreadStatic] private static int _queryStamp, _queryDepth;
        /// <summary>
        /// Pool of result lists for RentParts and ReturnParts, separate per thread.
        /// </summary>
        [ThreadStatic] private static Stack<List<BrickPartPlacement>> _partLists;

        /// <summary>
        /// Dry run of a batch placement: it checks the remaining edit capacity, then runs the same
        /// validation as TryPlaceBatch, without assigning ids or changing state.
        /// </summary>
        public bool CanPlaceBatch(IReadOnlyList<BrickPartPlacement> parts, out string error)
        {
            // Capacity is checked only for a non-null list; a null list fails inside
            // ValidatePartBatch. The free slots are MaximumEdits minus the placed and removed
            // counts.
            if (parts != null && parts.Count > MaximumEdits - _placed.Count - _removed.Count)
            {
                error = "Er is niet genoeg onderdelenopslag voor het hele bouwmodel.";
                return false;
            }
            return ValidatePartBatch(parts, null, out error);
        }

        /// <summary>
        /// Checks a batch for size, per-part validity, collisions with collidable world parts not
        /// in ignore, and overlaps between members of the batch; the first failure sets a message
        /// and stops. With allowGenerated, negative-id members are validated as generated parts, so
        /// undo can restore removed generated parts.
        /// </summary>
        private bool ValidatePartBatch(
            IReadOnlyList<BrickPartPlacement> parts, HashSet<long> ignore, out string error,
            bool allowGenerated = false)
        {
            error = "";
            if (parts == null || parts.Count is < 1 or > MaximumBatchParts)
            {
                error = "Dit bouwmodel bevat te weinig of te veel onderdelen.";
                return false;
            }
            var bins = new Dictionary<(int X, int Z), List<int>>();
            var seen = new int[parts.Count];
            for (int i = 0; i < parts.Count; i++)
            {
                // Non-generated members get Id 1 only for this check, because Valid requires a
                // positive id for placed parts.
                var part = allowGenerated && parts[i].Id < 0 ? parts[i] : parts[i] with { Id = 1 };
                if (!Valid(part, allowGenerated && part.Id < 0))
                {
                    error = "Een onderdeel, kleur of positie in dit bouwmodel is ongeldig.";
                    return false;
                }
                var bounds = part.Bounds;
                // World parts whose bounds meet this part's box are checked exactly. The ignore
                // set lets undo skip ids that the same action is about to remove or restore.
                foreach (var other in QueryParts(bounds.Min, bounds.Max))
                {
                    if (!other.Collidable || (ignore?.Contains(other.Id) ?? false)) continue;
                    if (!BrickPartCollision.PartsOverlap(part, other))
                    {
                        continue;
                    }
                    error = "Maak eerst de bouwplek vrij: hier staat al een onderdeel.";
                    return false;
                }
                // Cells here are two world units square, the same grid the chunk bins use. Each
                // member is checked against earlier members already in its cells and then
                // registered in every cell its bounds touch.
                int firstX = (int)MathF.Floor(bounds.Min.X / 2f);
                int lastX = (int)MathF.Floor(bounds.Max.X / 2f);
                int firstZ = (int)MathF.Floor(bounds.Min.Z / 2f);
                int lastZ = (int)MathF.Floor(bounds.Max.Z / 2f);
                for (int x = firstX; x <= lastX; x++)
                for (int z = firstZ; z <= lastZ; z++)
                {
                    if (!bins.TryGetValue((x, z), out var list)) bins[(x, z)] = list = new List<int>();
                    foreach (int j in list)
                    {
                        // seen stores i + 1 for each earlier member already compared against
                        // member i, so a member sharing several cells is tested only once. The 0
                        // in a fresh array never matches, since i + 1 is at least 1.
                        if (seen[j] == i + 1) continue;
                        seen[j] = i + 1;
                        if (!BrickPartCollision.PartsOverlap(part, parts[j])) continue;
                        error = "Onderdelen van het bouwmodel overlappen elkaar.";
                        return false;
                    }
                    // Added after the scan so a member is never compared with itself.
                    list.Add(i);
                }
            }
            return true;
        }

        /// <summary>
        /// Places a whole model atomically: either every part is added with consecutive new ids, or
        /// nothing changes. On success the parts are returned with their ids and, with recordUndo,
        /// one undo record removes them all together.
        /// </summary>
        public bool TryPlaceBatch(IReadOnlyList<BrickPartPlacement> parts,
            out BrickPartPlacement[] placed, out string error, bool recordUndo = true)
        {
            placed = Array.Empty<BrickPartPlacement>(); error = "";
            if (parts == null || parts.Count is < 1 or > MaximumBatchParts)
            {
                error = "Dit bouwmodel is te groot of leeg.";
                return false;
            }
            // Both the edit capacity and the id range must cover the full batch. For example, with
            // 65,000 edits stored a 600-part batch fails, since only 536 slots remain.
            if (parts.Count > MaximumEdits - _placed.Count - _removed.Count ||
                _nextId > long.MaxValue - parts.Count - 1)
            {
                error = "Er is niet genoeg onderdelenopslag voor het hele bouwmodel. Er is niets geplaatst.";
                return false;
            }
            var batch = new BrickPartPlacement[parts.Count];
            // Ids run upward from _nextId: a batch of 3 with _nextId 10 gets 10, 11 and 12 and
            // leaves _nextId at 13.
            for (int i = 0; i < batch.Length; i++) batch[i] = parts[i] with { Id = _nextId + i };
            // Validate the entire model before changing any component, so the action stays atomic.
            if (!ValidatePartBatch(batch, null, out error)) return false;
            // State changes start only after validation has passed; _placed and the chunk index
            // are updated together for each part.
            foreach (var part in batch)
            {
                _placed.Add(part.Id, part);
                Index(part, true);
            }
            _nextId += batch.Length;
            if (recordUndo)
            {
                var edits = new BrickPartEdit[batch.Length];
                // Each entry has a null Part, meaning undo removes that id.
                for (int i = 0; i < edits.Length; i++) edits[i] = new BrickPartEdit(batch[i].Id, null);
                PushUndo(edits);
            }
            placed = batch;
            // Each part gets its own Revision value and change event, so listeners see one
            // notification per part.
            foreach (var part in batch)
            {
                Revision++;
                NotifyChange(new BrickPartChange(part.Id, null, part, Revision));
            }
            return true;
        }

        /// <summary>
        /// Applies an undo record supplied by the caller rather than one taken from the undo stack.
        /// Edits with a Part restore that part; edits without one remove a placed part that is
        /// currently present. Every check runs before any change, and removals are applied before
        /// restores. On success error carries a status message.
        /// </summary>
        public bool TryUndoBatch(IReadOnlyList<BrickPartEdit> edits, out string error)
        {
            // Message for the case where nothing in the record still applies.
            error = "Dit onderdeel is al weggehaald.";
            if (edits == null || edits.Count is < 1 or > MaximumBatchParts) return false;
            var ids = new HashSet<long>();
            var restored = new List<BrickPartPlacement>();
            var remove = new List<BrickPartPlacement>();
            // count tracks how many edit slots the world would use after the whole action.
            int count = _placed.Count + _removed.Count;
            foreach (var edit in edits)
            {
                // Ids must be nonzero and distinct within the record.
                if (edit.Id == 0 || !ids.Add(edit.Id))
                {
                    error = "Deze bouwactie is ongeldig.";
                    return false;
                }
                // A restore is refused if the id is currently visible, since the part would then
                // appear twice.
                if (edit.Part is { } oldPart)
                {
                    if (TryGet(edit.Id, out _))
                    {
                        error = "De oude bouwplek is intussen gewijzigd.";
                        return false;
                    }
                    var redo = oldPart;
                    // For a generated id the stored part is ignored: the part is rebuilt from its
                    // chunk and ordinal, and it must currently be in _removed. Restoring it frees
                    // one edit slot.
                    if (edit.Id < 0)
                    {
                        if (!_removed.Contains(edit.Id) ||
                            !TryGeneratedAddress(edit.Id, out int rx, out int rz, out int rk))
                            return false;
                        var generated = Generate(rx, rz);
                        if (rk >= generated.Length) return false;
                        redo = generated[rk];
                        count--;
                    }
                    else
                    {
                        // A placed part must carry its own id, pass validation and have an id
                        // already handed out, so restored ids never collide with future ones.
                        // Restoring it takes an edit slot.
                        if (oldPart.Id != edit.Id || !Valid(oldPart, false) || oldPart.Id >= _nextId)
                            return false;
                        count++;
                    }
                    restored.Add(redo);
                }
                else if (TryGet(edit.Id, out var current))
                {
                    // Removals are limited to placed parts. An edit without a Part whose id is no
                    // longer present is skipped silently.
                    if (edit.Id < 0)
                    {
                        error = "Een bouwmodel kan alleen zijn eigen geplaatste onderdelen weghalen.";
                        return false;
                    }
                    remove.Add(current);
                    count--;
                }
            }
            // If every edit was skipped, there is nothing to undo and the default message stands.
            if (restored.Count + remove.Count == 0) return false;
            if (count > MaximumEdits)
            {
                error = "Er is niet genoeg opslag om de hele bouwactie terug te zetten.";
                return false;
            }
            // Passing ids as the ignore set means parts touched by this same action do not block
            // the restore.
            if (restored.Count > 0 && !ValidatePartBatch(restored, ids, out error,
                allowGenerated: true))
                return false;
            // Removed parts leave _placed and the index before restored parts are added and
            // indexed.
            foreach (var p in remove) { _placed.Remove(p.Id); Index(p, false); }
            foreach (var p in restored)
            {
                // A generated part comes back just by leaving _removed; placed parts are re-added
                // and indexed.
                if (p.Id < 0) _removed.Remove(p.Id);
                else { _placed.Add(p.Id, p); Index(p, true); }
            }
            // Removal events are sent before restore events, each with its own Revision.
            foreach (var part in remove)
            {
                Revision++;
                NotifyChange(new BrickPartChange(part.Id, part, null, Revision));
            }
            foreach (var part in restored)
            {
                Revision++;
                NotifyChange(new BrickPartChange(part.Id, null, part, Revision));
            }
            // On success the error slot returns a status text, worded for a batch or for a single
            // part.
            error = edits.Count > 1
                ? "Het hele bouwmodel is ongedaan gemaakt."
                : "Onderdeelbouw ongedaan gemaakt.";
            return true;
        }

        /// <summary>
        /// Packs chunk X into the high 32 bits and chunk Z, reinterpreted as unsigned, into the low
        /// 32 bits, so a negative Z does not sign-extend into X. InvalidateGeneratedTerrain
        /// reverses this with a shift and a truncating cast.
        /// </summary>
        private static long ChunkKey(int cx, int cz)
            => ((long)cx << 32) | (uint)cz;
        public int Seed { get; }
        public int MaximumCachedChunks { get; }
        /// <summary>
        /// Raised by one for every change event and invalidation, and never lowered.
        /// </summary>
        public long Revision { get; private set; }
        /// <summary>Optionally maps a generated part to the part actually shown; null hides it.</summary>
        public Func<BrickPartPlacement, BrickPartPlacement?> ResolveGeneratedPart { get; set; }
        /// <summary>
        /// Optional veto for removing a generated part. Only an explicit false blocks removal; a
        /// null delegate allows it.
        /// </summary>
        public Func<BrickPartPlacement, bool> CanRemoveGeneratedPart { get; set; }
        /// <summary>
        /// When set, TryRemove refuses to remove a generated part for which IsLastGeneratedFloor
        /// returns true.
        /// </summary>
        public bool KeepLastGeneratedFloor { get; set; }

        /// <summary>
        /// Returns true for a collidable part with no other collidable generated part beneath it.
        /// The probe box is inset 0.01 horizontally, so neighbours that only touch the sides are
        /// excluded, and runs from height 0 to just above the part's bottom. A found part counts
        /// only if its top is at most 0.101 above this part's bottom. For example, a part resting
        /// on one whose top equals its bottom is not the last floor. Non-collidable parts return
        /// false.
        /// </summary>
        private bool IsLastGeneratedFloor(BrickPartPlacement part)
        {
            if (!part.Collidable) return false;
            var b = part.Bounds;
            foreach (var other in QueryParts(new Vector3(b.Min.X + 0.01f, 0, b.Min.Z + 0.01f),
                new Vector3(b.Max.X - 0.01f, b.Min.Y + .001f, b.Max.Z - .01f)))
                if (other.Id != part.Id && other.Id < 0 && other.Collidable &&
                    other.Bounds.Max.Y <= b.Min.Y + 0.101f)
                    return false;
            return true;
        }

        /// <summary>
        /// Snapshot of the cached chunk count, placed and removed counts, total chunk generations
        /// and Revision.
        /// </summary>
        public BrickPartWorldStats Stats
            => new(_chunks.Count, _placed.Count, _removed.Count, _generated, Revision);
        /// <summary>
        /// Receives the id and the part after the change, null for a removal.
        /// </summary>
        public event Action<BrickPartEdit> Changed;
        /// <summary>Before/after notification for every placement, removal, undo and restore.</summary>
        public event Action<BrickPartChange> PartChanged;
        /// <summary>Raised when all cached generated chunks are dropped.</summary>
        public event Action GeneratedInvalidated;
        /// <summary>
        /// Receives the chunk coordinates of a partial invalidation; raised only when at least one
        /// chunk was listed or dropped.
        /// </summary>
        public event Action<IReadOnlyCollection<(int ChunkX, int ChunkZ)>> GeneratedChunksInvalidated;

        public BrickPartWorld(int seed,
            Func<int, int, IReadOnlyList<BrickPartPlacement>> source, int maximumCachedChunks = 256)
        {
            Seed = seed;
            _source = source ?? throw new ArgumentNullException(nameof(source));
            // The cache must hold between 4 and 4096 chunks; an out-of-range value throws rather
            // than being clamped.
            if (maximumCachedChunks is < 4 or > 4096)
                throw new ArgumentOutOfRangeException(nameof(maximumCachedChunks));
            MaximumCachedChunks = maximumCachedChunks;
        }

        /// <summary>Chunk index containing the given horizontal stud coordinate.</summary>
        public static int ChunkOfStud(int stud)
            => stud < 0 ? (stud + 1) / ChunkStuds - 1 : stud / ChunkStuds;

        /// <summary>Increases only when generation, not a player's edit, changes world content.</summary>
        public long GenerationRevision => _generationRevision;
        /// <summary>Per-chunk content version. Unlike the global Revision, edits in other
        /// chunks do not raise it.</summary>
        public long ChunkRevision(int chunkX, int chunkZ)
            => Math.Max(Math.Max(_generationRevision,
                _chunkRevisions.GetValueOrDefault((chunkX, chunkZ))),
                _terrainAffected?.Invoke(chunkX, chunkZ) == true ? _terrainRevision : 0);

        /// <summary>Drops the cached generated chunks the predicate marks as affected,
        /// leaving placed and removed edits untouched.</summary>
        internal void InvalidateGeneratedTerrain(Func<int, int, bool> affected)
        {
            // Only the most recent predicate is kept, and ChunkRevision keeps applying it until
            // the next call, so affected chunks report at least this terrain revision even after
            // they are regenerated.
            _terrainAffected = affected;
            // Revision and the terrain revision take the same new value, so ChunkRevision for
            // affected chunks rises above every earlier stamp.
            Revision = _terrainRevision = Revision + 1;
            var changed = new List<(int, int)>();
            // Keys are copied first because entries are removed while iterating.
            foreach (long key in _chunks.Keys.ToArray())
            {
                // Reverses ChunkKey: the high half is chunk X, and the truncated low half is chunk
                // Z.
                int cx = (int)(key >> 32), cz = (int)key;
                if (!affected(cx, cz)) continue;
                _chunks.Remove(key); changed.Add((cx, cz));
            }
            if (changed.Count > 0) GeneratedChunksInvalidated?.Invoke(changed);
        }

        /// <summary>
        /// Stamps every chunk the box covers with the current Revision, without raising Revision,
        /// using 16 world units per chunk and no overhang. The stamped chunks then appear in
        /// EditedChunks.
        /// </summary>
        internal void InvalidateCityLightArea(Vector3 min, Vector3 max)
        {
            int firstX = (int)MathF.Floor(min.X / 16f), lastX = (int)MathF.Floor(max.X / 16f);
            int firstZ = (int)MathF.Floor(min.Z / 16f), lastZ = (int)MathF.Floor(max.Z / 16f);
            for (int x = firstX; x <= lastX; x++) for (int z = firstZ; z <= lastZ; z++)
                _chunkRevisions[(x, z)] = Revision;
        }

        /// <summary>
        /// Every chunk ever stamped by an edit or invalidation; entries are never removed, not even
        /// by TryRestore.
        /// </summary>
        public IEnumerable<(int ChunkX, int ChunkZ)> EditedChunks => _chunkRevisions.Keys;

        /// <summary>
        /// Drops every cached chunk but keeps the edits; the next query regenerates from the
        /// source.
        /// </summary>
        public void InvalidateGenerated()
        {
            _chunks.Clear();
            // The generation revision rises with Revision, so every ChunkRevision reports at least
            // this value.
            Revision = _generationRevision = Revision + 1;
            GeneratedInvalidated?.Invoke();
        }

        /// <summary>Drops only the given generated chunks and raises their revisions.</summary>
        public void InvalidateGeneratedChunks(IEnumerable<(int ChunkX, int ChunkZ)> chunks)
        {
            if (chunks == null) return;
            // The sequence is copied once, so it is enumerated a single time and can be handed to
            // listeners.
            var changed = new List<(int, int)>(chunks);
            if (changed.Count == 0) return;
            // All listed chunks share one new Revision value, whether or not they were cached.
            long version = ++Revision;
            foreach (var (cx, cz) in changed)
            {
                _chunks.Remove(ChunkKey(cx, cz));
                _chunkRevisions[(cx, cz)] = version;
            }
            GeneratedChunksInvalidated?.Invoke(changed);
        }

        /// <summary>
        /// Publishes a change the caller has already committed and counted in Revision. Every chunk
        /// touched by the before or after bounds, grown by 0.001, is stamped with the current
        /// Revision, then Changed and PartChanged are raised in that order.
        /// </summary>
        private void NotifyChange(BrickPartChange change)
        {
            void mark(BrickPartPlacement? part)
            {
                if (part is not { } p) return;
                var b = p.Bounds;
                // No overhang here: only the chunks the bounds themselves reach are stamped.
                var region = QueryChunks(b.Min - new Vector3(0.001f), b.Max + new Vector3(0.001f),
                    false);
                for (int x = region.FirstX; x <= region.LastX; x++)
                for (int z = region.FirstZ; z <= region.LastZ; z++)
                    _chunkRevisions[(x, z)] = Revision;
            }
            mark(change.Before);
            mark(change.After);
            Changed?.Invoke(new BrickPartEdit(change.Id, change.After));
            PartChanged?.Invoke(change);
        }

        /// <summary>
        /// Zigzag encoding maps 0, -1, 1, -2 to 0, 1, 2, 3, so small signed chunk indices become
        /// small unsigned numbers; Unzig inverts it.
        /// </summary>
        private static uint Zig(int n) => unchecked((uint)((n << 1) ^ (n >> 31)));
        private static int Unzig(uint n) => unchecked((int)((n >> 1) ^ (uint)(-(n & 1))));

        /// <summary>
        /// Builds the negative id of a generated part. Zigzagged chunk X goes at bit 33, zigzagged
        /// chunk Z at bit 12 and the ordinal in the low 12 bits; the result is negated after adding
        /// one, so chunk (0, 0) ordinal 0 becomes -1 rather than 0. For example, ordinal 5 in chunk
        /// (0, 0) gives -6, and chunk X -1 zigzags to 1, giving -(2^33 + 1) for ordinal 0.
        /// Out-of-range input throws.
        /// </summary>
        public static long GeneratedId(int chunkX, int chunkZ, int ordinal)
        {
            if (Math.Abs((long)chunkX) > MaximumChunkCoordinate ||
                Math.Abs((long)chunkZ) > MaximumChunkCoordinate ||
                ordinal is < 0 or >= MaximumPartsPerChunk)
                throw new ArgumentOutOfRangeException(nameof(ordinal));
            return -((((long)Zig(chunkX) << 33) | ((long)Zig(chunkZ) << 12) | (uint)ordinal) + 1);
        }

        /// <summary>Decodes deterministic generated-part identity. Modified generated
        /// parts deliberately retain a negative ID with the same address encoded.</summary>
        public static bool TryGeneratedAddress(long id, out int chunkX, out int chunkZ, out int ordinal)
        {
            chunkX = chunkZ = ordinal = 0;
            // Positive ids, zero and long.MinValue are not generated ids; long.MinValue is
            // excluded because negating it overflows.
            if (id >= 0 || id == long.MinValue) return false;
            ulong value = unchecked((ulong)((-id) - 1));
            // Encoded values use 54 bits, so anything wider is not a valid address.
            if ((value >> 54) != 0) return false;
            ordinal = unchecked((int)(value & 0xFFF));
            chunkZ = Unzig(unchecked((uint)((value >> 12) & 0x1FFFFF)));
            chunkX = Unzig(unchecked((uint)((value >> 33) & 0x1FFFFF)));
            // A 21-bit field can hold one more negative value than GeneratedId accepts, so the
            // range check is repeated here.
            return Math.Abs((long)chunkX) <= MaximumChunkCoordinate &&
                   Math.Abs((long)chunkZ) <= MaximumChunkCoordinate;
        }

        /// <summary>
        /// Shared validity rules. Placed parts need a positive id, must be collidable and cannot
        /// use fine turns or fine X/Z offsets. Generated parts need a negative id, may be
        /// non-collidable and may have FineTurns in [0, 1). Both need QuarterTurns 0 to 3,
        /// SubPlateY up to 7, PlateY and stud coordinates within the world limits, and a catalog
        /// part that accepts the colour and is supported by the collision code.
        /// </summary>
        private static bool Valid(BrickPartPlacement part, bool generated)
        {
            if ((generated ? part.Id >= 0 : part.Id <= 0) ||
                (!generated && !part.Collidable) ||
                part.QuarterTurns is < 0 or > 3 ||
                !float.IsFinite(part.FineTurns) || part.FineTurns is < 0 or >= 1 ||
                (!generated && (part.FineTurns != 0 || part.FineX != 0 || part.FineZ != 0)) ||
                part.SubPlateY > 7 ||
                part.PlateY is < 0 or > MaximumPlateY ||
                Math.Abs((long)part.StudX) > MaximumStudCoordinate ||
                Math.Abs((long)part.StudZ) > MaximumStudCoordinate)
                return false;
            return BrickPartCatalog.TryGetPart(part.PartId, out var definition) &&
                   definition.SupportsColour(part.Colour) &&
                   BrickPartCollision.Supports(definition);
        }

        /// <summary>
        /// Returns the cached parts array itself, shared with the cache, so writing to it would
        /// alter the cached parts.
        /// </summary>
        private BrickPartPlacement[] Generate(int cx, int cz)
            => Chunk(cx, cz).Parts;

        /// <summary>
        /// Returns the cached chunk, refreshing its LRU stamp, or else generates, validates, bins
        /// and caches it. Generating may evict other chunks, so a CacheChunk or parts array held by
        /// a caller can stop being the cached one.
        /// </summary>
        private CacheChunk Chunk(int cx, int cz)
        {
            long key = ChunkKey(cx, cz);
            if (_chunks.TryGetValue(key, out var existing))
            {
                existing.Used = ++_chunkClock;
                return existing;
            }
            // A missing or oversized result throws instead of being trimmed.
            var generated = _source(cx, cz) ??
                            throw new InvalidOperationException("The part source returned no chunk.");
            if (generated.Count > MaximumPartsPerChunk)
                throw new InvalidOperationException("The part source exceeded the chunk bound.");
            var parts = new BrickPartPlacement[generated.Count];
            for (int i = 0; i < generated.Count; i++)
            {
                var part = generated[i];
                long expected = GeneratedId(cx, cz, i);
                // Source ids are optional: 0 is replaced by the deterministic id for this ordinal,
                // and any other value must already equal it.
                if (part.Id is not 0 and var actual && actual != expected)
                    throw new InvalidOperationException("Generated component identity is not stable.");
                part = part with { Id = expected };
                // Each part must pass generated-part validation and have its anchor stud inside
                // this chunk, so a generated id always decodes to the chunk that owns the part.
                if (!Valid(part, true) || ChunkOfStud(part.StudX) != cx || ChunkOfStud(part.StudZ) != cz)
                    throw new InvalidOperationException(
                        "The part source returned an invalid or foreign component.");
                parts[i] = part;
            }
            var bounds = new (Vector3 Min, Vector3 Max)[parts.Length];
            // A first pass finds the cell rectangle spanned by all part bounds. Cells are two
            // world units square, so bounds from X 15.2 to 17.8 cover cells 7 and 8.
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
            for (int i = 0; i < parts.Length; i++)
            {
                var b = bounds[i] = parts[i].Bounds;
                minX = Math.Min(minX, (int)MathF.Floor(b.Min.X / 2f));
                maxX = Math.Max(maxX, (int)MathF.Floor(b.Max.X / 2f));
                minZ = Math.Min(minZ, (int)MathF.Floor(b.Min.Z / 2f));
                maxZ = Math.Max(maxZ, (int)MathF.Floor(b.Max.Z / 2f));
            }
            // An empty chunk gets a zero-sized grid, so Bin returns null everywhere.
            int width = parts.Length == 0 ? 0 : maxX - minX + 1;
            int depth = parts.Length == 0 ? 0 : maxZ - minZ + 1;
            // A second pass lists each part index in every cell its bounds touch, in ascending
            // index order; empty cells stay null.
            var temporary = new List<int>[width * depth];
            for (int i = 0; i < parts.Length; i++)
            {
                var b = bounds[i];
                for (int x = (int)MathF.Floor(b.Min.X / 2f);
                    x <= (int)MathF.Floor(b.Max.X / 2f); x++)
                for (int z = (int)MathF.Floor(b.Min.Z / 2f);
                    z <= (int)MathF.Floor(b.Max.Z / 2f); z++)
                    (temporary[(z - minZ) * width + x - minX] ??= new List<int>()).Add(i);
            }
            var bins = new int[temporary.Length][];
            for (int i = 0; i < temporary.Length; i++) bins[i] = temporary[i]?.ToArray();
            var chunk = new CacheChunk
            {
                Parts = parts, Bounds = bounds, Bins = bins,
                BinX = minX, BinZ = minZ, BinWidth = width, BinDepth = depth,
                Used = ++_chunkClock
            };
            _chunks[key] = chunk;
            _generated++;
            // The new chunk has the highest Used value, so only older entries are evicted. Each
            // eviction is a linear scan for the smallest Used.
            while (_chunks.Count > MaximumCachedChunks)
            {
                long oldestKey = 0;
                long oldest = long.MaxValue;
                foreach (var item in _chunks)
                    if (item.Value.Used < oldest) { oldest = item.Value.Used; oldestKey = item.Key; }
                _chunks.Remove(oldestKey);
            }
            return chunk;
        }

        /// <summary>
        /// Raw source output for a chunk: neither removals nor the ResolveGeneratedPart mapping are
        /// applied.
        /// </summary>
        public IReadOnlyList<BrickPartPlacement> GeneratedChunk(int chunkX, int chunkZ)
            => Array.AsReadOnly(Generate(chunkX, chunkZ));

        /// <summary>
        /// Looks up a visible part by id. Positive ids come from _placed. Negative ids decode to a
        /// chunk and ordinal, which may generate the chunk; removed parts are skipped and
        /// ResolveGeneratedPart is applied. Id 0 and undecodable ids return false.
        /// </summary>
        public bool TryGet(long id, out BrickPartPlacement part)
        {
            if (id > 0) return _placed.TryGetValue(id, out part);
            part = default;
            if (_removed.Contains(id) ||
                !TryGeneratedAddress(id, out int cx, out int cz, out int ordinal))
                return false;
            var generated = Generate(cx, cz);
            if (ordinal >= generated.Length) return false;
            var resolved = ResolveGeneratedPart?.Invoke(generated[ordinal]);
            // With a resolver set, a null result from it hides the part; without one, the raw
            // generated part is returned.
            var value = resolved ?? (ResolveGeneratedPart is null ? generated[ordinal]
                : (BrickPartPlacement?)null);
            if (value is not { } restoredPart) return false;
            part = restoredPart;
            return true;
        }

        private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y)
                                                                     && float.IsFinite(p.Z);
        /// <summary>
        /// Uses strict comparisons, so boxes that only share a face do not intersect.
        /// </summary>
        private static bool Intersect(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            => a.X < d.X && b.X > c.X && a.Y < d.Y && b.Y > c.Y && a.Z < d.Z && b.Z > c.Z;

        /// <summary>
        /// Converts a world box to an inclusive chunk rectangle: coordinates are doubled to get
        /// studs, then mapped with ChunkOfStud. Non-finite, inverted or too distant boxes throw, as
        /// do rectangles of more than MaximumQueryChunks chunks.
        /// </summary>
        private static (int FirstX, int FirstZ, int LastX, int LastZ) QueryChunks(
            Vector3 min, Vector3 max, bool overhang)
        {
            if (!Finite(min) || !Finite(max) || min.X > max.X || min.Y > max.Y || min.Z > max.Z ||
                Math.Max(Math.Abs(min.X), Math.Abs(max.X)) > 2000000 * 1.000016 ||
                Math.Max(Math.Abs(min.Z), Math.Abs(max.Z)) > 2000000 * 1.000016)
                throw new ArgumentOutOfRangeException(nameof(min));
            // With overhang, the preceding chunk is included because its parts may reach
            // past the chunk's own bounds.
            int firstX = ChunkOfStud((int)MathF.Floor(min.X * 2f) -
                                     (overhang ? ChunkStuds : 0));
            int firstZ = ChunkOfStud((int)MathF.Floor(min.Z * 2f) -
                                     (overhang ? ChunkStuds : 0));
            int lastX = ChunkOfStud((int)MathF.Floor(max.X * 2f));
            int lastZ = ChunkOfStud((int)MathF.Floor(max.Z * 2f));
            // Example with overhang: X from 0 to 20 world units gives studs -32 and 40, so chunks
            // -1 to 1. The product of the X and Z counts is computed as long.
            if ((long)(lastX - firstX + 1) * (lastZ - firstZ + 1) > MaximumQueryChunks)
                throw new ArgumentOutOfRangeException(nameof(max),
                    "The query exceeded its bounded chunk budget.");
            return (firstX, firstZ, lastX, lastZ);
        }

        /// <summary>
        /// Public form of QueryChunks with overhang, giving the rectangle that queries and
        /// WarmChunks walk.
        /// </summary>
        public (int FirstX, int FirstZ, int LastX, int LastZ) QueryChunkRange(Vector3 min, Vector3 max)
            => QueryChunks(min, max, true);

        /// <summary>Generates the uncached chunks of the query range, yielding once per
        /// generated chunk.</summary>
        public IEnumerable<int> WarmChunks(Vector3 min, Vector3 max)
        {
            // Lazy: nothing runs until enumeration, and each step generates at most one chunk, so
            // a caller can stop or pause between chunks. The yielded value is always 0. If the
            // range holds more chunks than the cache, chunks warmed early may be evicted again.
            var region = QueryChunks(min, max, true);
            for (int cx = region.FirstX; cx <= region.LastX; cx++)
            for (int cz = region.FirstZ; cz <= region.LastZ; cz++)
                if (!_chunks.ContainsKey(ChunkKey(cx, cz)))
                {
                    _ = Chunk(cx, cz);
                    yield return 0;
                }
        }

        /// <summary>Whether a bounded collision/render query would avoid source generation.</summary>
        internal bool CanQueryCached(Vector3 min, Vector3 max)
        {
            // True only when every chunk of the overhang rectangle is cached, so a query of this
            // box would not need to generate a chunk.
            var region = QueryChunks(min, max, true);
            for (int cx = region.FirstX; cx <= region.LastX; cx++)
            for (int cz = region.FirstZ; cz <= region.LastZ; cz++)
                if (!_chunks.ContainsKey(ChunkKey(cx, cz))) return false;
            return true;
        }

        /// <summary>
        /// Each public QueryParts and QueryPartList call allocates a fresh result list; RentParts
        /// reuses pooled lists instead.
        /// </summary>
        public IReadOnlyList<BrickPartPlacement> QueryParts(Vector3 min, Vector3 max)
        {
            var list = new List<BrickPartPlacement>();
            QueryParts(min, max, list);
            return list.AsReadOnly();
        }

        /// <summary>Returns the query result as a mutable list.</summary>
        public List<BrickPartPlacement> QueryPartList(Vector3 min, Vector3 max)
        {
            var parts = new List<BrickPartPlacement>();
            QueryParts(min, max, parts);
            return parts;
        }

        public void QueryPartList(Vector3 min, Vector3 max, List<BrickPartPlacement> into)
            => QueryParts(min, max, into);

        /// <summary>Returns a pooled result list; give it back with ReturnParts.</summary>
        internal List<BrickPartPlacement> RentParts(Vector3 min, Vector3 max)
        {
            // If the query throws, the list goes back to the pool before the exception propagates.
            var pool = _partLists ??= new Stack<List<BrickPartPlacement>>();
            var parts = pool.Count > 0 ? pool.Pop() : new List<BrickPartPlacement>(64);
            try { QueryParts(min, max, parts); }
            catch { ReturnParts(parts); throw; }
            return parts;
        }

        /// <summary>
        /// Clears the list and pools it on the calling thread; a list must not be used after it is
        /// returned.
        /// </summary>
        internal static void ReturnParts(List<BrickPartPlacement> parts)
        {
            parts.Clear();
            (_partLists ??= new Stack<List<BrickPartPlacement>>()).Push(parts);
        }

        /// <summary>
        /// Query variant for chunks that are not cached. For such a chunk, suffixOf may supply its
        /// generated parts as a list plus the ordinal of the first entry, or null to skip the
        /// chunk's generated parts entirely. The include filter runs over the whole result
        /// afterwards, placed parts included.
        /// </summary>
        public List<BrickPartPlacement> QueryPartList(Vector3 min, Vector3 max,
            Func<int, int, (int, IReadOnlyList<BrickPartPlacement>)?> suffixOf,
            Func<BrickPartPlacement, bool> include, List<BrickPartPlacement> into = null)
        {
            var result = into ?? new List<BrickPartPlacement>();
            QueryParts(min, max, result, suffixOf);
            if (include != null) result.RemoveAll(part => !include(part));
            return result;
        }

        /// <summary>
        /// Core query. It walks the overhang chunk rectangle and, for each chunk, adds the
        /// intersecting generated parts in plate-cell order, then that chunk's placed parts.
        /// Results are appended to parts, which is not cleared first.
        /// </summary>
        private void QueryParts(Vector3 min, Vector3 max, List<BrickPartPlacement> parts,
            Func<int, int, (int, IReadOnlyList<BrickPartPlacement>)?> suffixOf = null)
        {
            var region = QueryChunks(min, max, true);
            // Only the outermost call on a thread uses the thread-static buffers. A nested call,
            // for example from ResolveGeneratedPart or suffixOf querying again, gets fresh buffers
            // so it cannot disturb the outer scan.
            bool root = _queryDepth++ == 0;
            var seen = root ? (_querySeen ??= new HashSet<long>()) : new HashSet<long>();
            var order = root ? (_queryOrder ??= new List<int>()) : new List<int>();
            var stamps = root ? (_queryStamps ??= new int[MaximumPartsPerChunk])
                              : new int[MaximumPartsPerChunk];
            // seen collects placed-part ids, so a placed part indexed in several chunks is
            // returned once.
            int stamp = 0;
            seen.Clear();
            try
            {
                // Query range in two-unit plate cells, the same grid the chunk bins use.
                int px0 = (int)MathF.Floor(min.X / 2f);
                int pz0 = (int)MathF.Floor(min.Z / 2f);
                int px1 = (int)MathF.Floor(max.X / 2f);
                int pz1 = (int)MathF.Floor(max.Z / 2f);
                // Above 1024 cells the bins are skipped, and every part of the chunk is tested
                // directly in index order.
                bool manyPlates = (long)(px1 - px0 + 1) * (pz1 - pz0 + 1) > 1024;
                for (int cx = region.FirstX; cx <= region.LastX; cx++)
                for (int cz = region.FirstZ; cz <= region.LastZ; cz++)
                {
                    // Uncached chunks are offered to suffixOf only when it is given; cached chunks
                    // always use the cache.
                    if (suffixOf != null && !_chunks.ContainsKey(ChunkKey(cx, cz)))
                    {
                        // With no suffix, the chunk contributes only its placed parts.
                        if (suffixOf(cx, cz) is not (var start, var suffix))
                        {
                            OverlayExplicit(cx, cz, min, max, seen, parts);
                            continue;
                        }
                        // Checked again because the callback may have caused the chunk to be
                        // cached; in that case the cached path below is used instead of the
                        // suffix.
                        if (!_chunks.ContainsKey(ChunkKey(cx, cz)))
                        {
                            OverlaySuffix(cx, cz, start, suffix, px0, pz0, px1, pz1,
                                manyPlates, min, max, seen, parts);
                            OverlayExplicit(cx, cz, min, max, seen, parts);
                            continue;
                        }
                    }
                    // May generate the chunk and evict another.
                    var chunk = Chunk(cx, cz);
                    var cachedParts = chunk.Parts;
                    var bounds = chunk.Bounds;
                    if (manyPlates)
                    {
                        for (int i = 0; i < cachedParts.Length; i++)
                        {
                            if (!Intersect(min, max, bounds[i].Min, bounds[i].Max)) continue;
                            AddGenerated(cachedParts[i], seen, parts);
                        }
                    }
                    else
                    {
                        order.Clear();
                        // The root counter keeps rising across queries, so the shared stamp array
                        // never needs clearing. A nested call starts from 0 on its own zeroed
                        // array.
                        int current = root ? ++_queryStamp : ++stamp;
                        // At int.MaxValue the array is cleared and the count restarts at 1, so the
                        // increment never overflows and no stale stamp equals the new counter.
                        if (current == int.MaxValue)
                        {
                            Array.Clear(stamps);
                            current = root ? (_queryStamp = 1) : (stamp = 1);
                        }
                        // Cells are visited X-major, then Z, and a part is taken at the first cell
                        // where it appears. Parts therefore come out ordered by their first
                        // covered cell, then by ordinal.
                        for (int x = px0; x <= px1; x++)
                        for (int z = pz0; z <= pz1; z++)
                        {
                            var bin = chunk.Bin(x, z);
                            if (bin == null) continue;
                            foreach (int i in bin)
                                if (stamps[i] != current)
                                {
                                    stamps[i] = current;
                                    order.Add(i);
                                }
                        }
                        // Bins are coarse, so each candidate still needs an exact bounds test.
                        foreach (int i in order)
                        {
                            if (!Intersect(min, max, bounds[i].Min, bounds[i].Max)) continue;
                            AddGenerated(cachedParts[i], seen, parts);
                        }
                    }
                    // Placed parts are overlaid after the chunk's generated parts.
                    OverlayExplicit(cx, cz, min, max, seen, parts);
                }
            }
            finally { _queryDepth--; }
        }

        /// <summary>
        /// Adds or removes a placed part's id in every chunk cell its bounds touch, without
        /// overhang. A cell whose set becomes empty is dropped, so _placedChunks holds only
        /// occupied cells.
        /// </summary>
        private void Index(BrickPartPlacement p, bool add)
        {
            var bounds = p.Bounds;
            var region = QueryChunks(bounds.Min, bounds.Max, false);
            for (int x = region.FirstX; x <= region.LastX; x++)
            for (int z = region.FirstZ; z <= region.LastZ; z++)
            {
                var cell = (x, z);
                if (add)
                {
                    if (!_placedChunks.TryGetValue(cell, out var ids))
                        _placedChunks[cell] = ids = new HashSet<long>();
                    ids.Add(p.Id);
                }
                else if (_placedChunks.TryGetValue(cell, out var ids))
                {
                    ids.Remove(p.Id);
                    if (ids.Count == 0) _placedChunks.Remove(cell);
                }
            }
        }

        /// <summary>
        /// True if any collidable part other than ignoreId overlaps the box under the exact
        /// collision test. The default 0 ignores nothing, because Valid rejects id 0 for placed
        /// parts and generated ids are negative.
        /// </summary>
        public bool OverlapsAabb(Vector3 min, Vector3 max, long ignoreId = 0,
            bool includeStuds = true)
        {
            var parts = RentParts(min, max);
            try
            {
                foreach (var part in parts)
                    if (part.Collidable && part.Id != ignoreId &&
                        BrickPartCollision.Overlaps(part, min, max, includeStuds))
                        return true;
                return false;
            }
            finally { ReturnParts(parts); }
        }
        /// <summary>
        /// Same test, with a caller predicate choosing which ids to ignore.
        /// </summary>
        public bool OverlapsAabbExcept(Vector3 min, Vector3 max, Func<long, bool> ignore,
            bool includeStuds = true)
        {
            var parts = RentParts(min, max);
            try
            {
                foreach (var part in parts)
                    if (part.Collidable && !ignore(part.Id) &&
                        BrickPartCollision.Overlaps(part, min, max, includeStuds))
                        return true;
                return false;
            }
            finally { ReturnParts(parts); }
        }

        /// <summary>
        /// Whether a collidable part fills the middle of the unit cell at x, y, z; a thin plate
        /// lying at the bottom of the cell does not count.
        /// </summary>
        public bool HasCollidableCell(int x, int y, int z)
        {
            // Tests a box 0.02 wide at the cell centre, without studs.
            var centre = new Vector3(x + .5f, y + .5f, z + .5f);
            return OverlapsAabb(centre - new Vector3(.01f), centre + new Vector3(.01f), includeStuds: false);
        }

        /// <summary>
        /// Highest support height offered by any collidable part over the horizontal rectangle,
        /// between minimumY and maximumY; min and max hold X and Z. Returns null for non-finite or
        /// inverted limits, or when nothing gives support.
        /// </summary>
        public float? SupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY = -100)
        {
            if (!float.IsFinite(maximumY) || !float.IsFinite(minimumY) || minimumY > maximumY)
                return null;
            float? best = null;
            // The query top is raised by 0.001 so a surface exactly at maximumY is still gathered,
            // since Intersect is strict.
            var parts = RentParts(new Vector3(min.X, minimumY, min.Y),
                new Vector3(max.X, maximumY + .001f, max.Y));
            try
            {
                foreach (var part in parts)
                    if (part.Collidable && BrickPartCollision.SupportHeight(part, min, max,
                            minimumY, maximumY) is { } height && (best is null || height > best))
                        best = height;
            }
            finally { ReturnParts(parts); }
            return best;
        }

        /// <summary>
        /// Returns the hit along the ray within maximumDistance, or default when nothing is hit or
        /// the input is invalid.
        /// </summary>
        public BrickPartRayHit Raycast(Vector3 origin, Vector3 direction, float maximumDistance = 8)
            => RaycastCore(origin, direction, maximumDistance, false, out _);
        internal BrickPartRayHit Raycast(Vector3 origin, Vector3 direction,
            float maximumDistance, out bool drawn)
            => RaycastCore(origin, direction, maximumDistance, false, out drawn);
        internal BrickPartRayHit RaycastOpaque(Vector3 origin, Vector3 direction,
            float maximumDistance)
            => RaycastCore(origin, direction, maximumDistance, true, out _);
        private BrickPartRayHit RaycastCore(Vector3 origin, Vector3 direction,
            float maximumDistance, bool opaqueOnly, out bool drawn)
        {
            drawn = false;
            // Zero-length directions, non-finite values and distances outside 0 to 1024 return no
            // hit.
            if (!Finite(origin) || !Finite(direction) || direction.LengthSquared() < 1e-7f ||
                !float.IsFinite(maximumDistance) || maximumDistance is < 0 or > 1024)
                return default;
            direction = Vector3.Normalize(direction);
            var end = origin + direction * maximumDistance;
            // The query box spans the whole segment, padded by 0.001 so that an axis-aligned ray
            // still gets a box with volume.
            var min = Vector3.Min(origin, end) - new Vector3(.001f);
            var max = Vector3.Max(origin, end) + new Vector3(.001f);
            var hit = default(BrickPartRayHit);
            // best starts at maximumDistance and takes each accepted hit's distance; it is passed
            // as the limit of the next part test.
            float best = maximumDistance;
            var parts = RentParts(min, max);
            try
            {
                // With opaqueOnly, parts whose Colour is 40 are skipped.
                foreach (var part in parts)
                    if ((!opaqueOnly || part.Colour != 40) &&
                        BrickPartCollision.Raycast(part, origin, direction, best,
                            out var candidate))
                    {
                        hit = candidate; best = candidate.Distance;
                        // drawn reports whether the part behind the kept hit is non-collidable.
                        drawn = !part.Collidable;
                    }
            }
            finally { ReturnParts(parts); }
            return hit;
        }

        /// <summary>
        /// Places one part under the next id after capacity, validity and overlap checks. On
        /// failure, placed still holds the built candidate and nothing changes.
        /// </summary>
        public bool TryPlace(string partId, int colour, int studX, int plateY, int studZ,
            int quarterTurns, out BrickPartPlacement placed, out string error,
            bool recordUndo = true, byte subPlateY = 0)
        {
            placed = new BrickPartPlacement(_nextId, partId, colour, studX, plateY, studZ,
                quarterTurns, subPlateY);
            error = "";
            // A single placement needs one free edit slot and an id below long.MaxValue.
            if (_nextId == long.MaxValue || _placed.Count + _removed.Count >= MaximumEdits)
            {
                error = "De componentwereld heeft zijn opslaglimiet bereikt.";
                return false;
            }
            if (!Valid(placed, false))
            {
                error = "Dit onderdeel, deze kleur of deze positie is niet geldig.";
                return false;
            }
            var bounds = placed.Bounds;
            // A slightly shrunken box check rules out mere contact before the exact
            // part-against-part overlap test runs.
            var touchMin = bounds.Min + new Vector3(.0002f);
            var touchMax = bounds.Max - new Vector3(.0002f);
            // The exact pass compares the full bounds with PartsOverlap; the shrunken box only
            // decides whether that pass runs.
            if (OverlapsAabb(touchMin, touchMax, 0, true))
            {
                foreach (var other in QueryParts(bounds.Min, bounds.Max))
                    if (other.Collidable &&
                        BrickPartCollision.PartsOverlap(placed, other))
                    {
                        error = "Hier zit al een ander onderdeel.";
                        return false;
                    }
            }
            // The id is used up only on success.
            _nextId++;
            _placed.Add(placed.Id, placed);
            Index(placed, true);
            if (recordUndo)
                PushUndo(new[] { new BrickPartEdit(placed.Id, null) });
            Revision++;
            NotifyChange(new BrickPartChange(placed.Id, null, placed, Revision));
            return true;
        }

        /// <summary>Checks validity, capacity and overlap without changing the world.</summary>
        public bool CanPlace(BrickPartPlacement part, out string error)
        {
            error = "";
            // Ids of 0 or below are replaced by 1 so Valid accepts the part; the candidate's own
            // id is otherwise irrelevant, and _nextId is not consulted.
            if (part.Id <= 0) part = part with { Id = 1 };
            if (!Valid(part, false))
            {
                error = "Dit onderdeel, deze kleur of deze positie is niet geldig.";
                return false;
            }
            if (_placed.Count + _removed.Count >= MaximumEdits)
            {
                error = "De opslag voor onderdelen is vol.";
                return false;
            }
            var bounds = part.Bounds;
            foreach (var other in QueryParts(bounds.Min, bounds.Max))
                if (other.Collidable && BrickPartCollision.PartsOverlap(part, other))
                {
                    error = "Hier zit al een ander onderdeel.";
                    return false;
                }
            return true;
        }

        /// <summary>Restores a removed generated part or a previously placed part.</summary>
        public bool TryRestorePart(BrickPartPlacement part, out string error)
        {
            error = "Dit onderdeel kan niet worden teruggezet.";
            // For a generated id only the id matters: the part is rebuilt from its chunk and
            // ordinal, and it must currently be removed.
            if (part.Id < 0)
            {
                if (!_removed.Contains(part.Id) ||
                    !TryGeneratedAddress(part.Id, out int cx, out int cz, out int ordinal))
                    return false;
                var generated = Generate(cx, cz);
                if (ordinal >= generated.Length) return false;
                part = generated[ordinal];
            }
            else if (!Valid(part, false) || part.Id >= _nextId || _placed.ContainsKey(part.Id) ||
                     _placed.Count + _removed.Count >= MaximumEdits)
                return false;
            // By here a placed part has passed the validity, not-present, issued-id and capacity
            // checks; either kind must still be free of collidable overlaps.
            var bounds = part.Bounds;
            foreach (var other in QueryParts(bounds.Min, bounds.Max))
                if (other.Collidable && BrickPartCollision.PartsOverlap(part, other))
                    return false;
            // Restoring a generated part frees its edit slot. No undo record is pushed, and the
            // event carries the regenerated part without ResolveGeneratedPart applied.
            if (part.Id < 0) _removed.Remove(part.Id);
            else { _placed.Add(part.Id, part); Index(part, true); }
            Revision++;
            NotifyChange(new BrickPartChange(part.Id, null, part, Revision));
            error = "";
            return true;
        }

        /// <summary>
        /// Removes a visible part. A placed part leaves _placed and the index; a generated part is
        /// added to _removed, which takes an edit slot. For generated parts the veto delegate and
        /// the last-floor rule also apply. The part returned and stored in the undo record is the
        /// resolved one TryGet produced.
        /// </summary>
        public bool TryRemove(long id, out BrickPartPlacement removed, bool recordUndo = true)
        {
            if (!TryGet(id, out removed) ||
                id < 0 && (_placed.Count + _removed.Count >= MaximumEdits ||
                           CanRemoveGeneratedPart?.Invoke(removed) == false ||
                           KeepLastGeneratedFloor && IsLastGeneratedFloor(removed)))
                return false;
            if (id > 0) { _placed.Remove(id); Index(removed, false); }
            else _removed.Add(id);
            if (recordUndo) PushUndo(new[] { new BrickPartEdit(id, removed) });
            Revision++;
            NotifyChange(new BrickPartChange(id, removed, null, Revision));
            return true;
        }

        /// <summary>
        /// The stack keeps at most 32 records.
        /// </summary>
        private void PushUndo(BrickPartEdit[] edits)
        {
            if (_undo.Count >= 32)
            {
                // Stack enumeration runs newest first, so Take(31) keeps the 31 newest records,
                // and Reverse restores oldest-first order for re-pushing; the oldest record is
                // dropped to make room.
                var previous = _undo.Take(31).Reverse().ToArray();
                _undo.Clear();
                foreach (var item in previous) _undo.Push(item);
            }
            _undo.Push(edits);
        }

        /// <summary>
        /// Undoes the newest record. A first pass checks every edit without changing anything, and
        /// only if all pass is the record popped and applied. On failure the record stays on the
        /// stack.
        /// </summary>
        public bool TryUndo(out string error)
        {
            error = "Er is nog geen componentbouwactie om ongedaan te maken.";
            if (!_undo.TryPeek(out var edits)) return false;
            // count predicts the edit slots in use after the undo: removing a placed part frees
            // one, restoring a placed part takes one, and restoring a generated part frees one.
            int count = _placed.Count + _removed.Count;
            // Refuse the whole action before changing anything if any restore position
            // is now blocked.
            foreach (var edit in edits)
            {
                // An entry from a placement has no Part: undo removes that id if it is still
                // placed.
                if (edit.Part is not { } old)
                {
                    if (_placed.ContainsKey(edit.Id)) count--;
                    continue;
                }
                count += edit.Id > 0 ? 1 : -1;
                // A part to restore must not be visible now.
                if (TryGet(edit.Id, out _))
                {
                    error = "Dit onderdeel is intussen gewijzigd.";
                    return false;
                }
                var bounds = old.Bounds;
                // The stored part's old spot must be free of other collidable parts.
                foreach (var other in QueryParts(bounds.Min, bounds.Max))
                    if (other.Collidable && other.Id != old.Id &&
                        BrickPartCollision.PartsOverlap(old, other))
                    {
                        error = "De oude plek is inmiddels bezet.";
                        return false;
                    }
            }
            if (count > MaximumEdits)
            {
                error = "Er is niet genoeg opslag om de hele bouwactie terug te zetten.";
                return false;
            }
            // Popped only after all checks have passed.
            _undo.Pop();
            foreach (var edit in edits)
            {
                // now captures the visible state before this edit, for the event's before value.
                var now = TryGet(edit.Id, out var current) ? current : (BrickPartPlacement?)null;
                if (edit.Part is { } old)
                {
                    // A generated part reappears by leaving _removed; a placed part is written
                    // back and re-indexed.
                    if (edit.Id < 0) _removed.Remove(edit.Id);
                    else { _placed[edit.Id] = old; Index(old, true); }
                }
                else if (_placed.Remove(edit.Id, out var removed)) Index(removed, false);
                Revision++;
                NotifyChange(new BrickPartChange(edit.Id, now, edit.Part, Revision));
            }
            error = "Componentbouw ongedaan gemaakt.";
            return true;
        }

        /// <summary>
        /// A save lists placed parts with their data and removed generated ids with a null part,
        /// sorted by id so negative ids come first. Undo history and cached chunks are not saved.
        /// </summary>
        public BrickPartWorldSave CaptureSave()
        {
            var edits = _placed.Values.Select(p => new BrickPartEdit(p.Id, p))
                .Concat(_removed.Select(id => new BrickPartEdit(id, null)))
                .OrderBy(e => e.Id).ToArray();
            return new BrickPartWorldSave(FormatVersion, Seed, _nextId, edits);
        }

        /// <summary>
        /// Replaces all edits from a save, all or nothing: the whole save is checked before any
        /// state is touched. It must match the format version and seed, and NextId must be at least
        /// 1 and below long.MaxValue.
        /// </summary>
        public bool TryRestore(BrickPartWorldSave save, out string error)
        {
            error = "De componentopslag is ongeldig.";
            if (save is null || save.Version != FormatVersion || save.Seed != Seed ||
                save.NextId < 1 || save.NextId == long.MaxValue || save.Edits is null ||
                save.Edits.Length > MaximumEdits)
                return false;
            var ids = new HashSet<long>();
            var placedEdits = new List<BrickPartPlacement>();
            var removedEdits = new List<long>();
            foreach (var edit in save.Edits)
            {
                // Ids must be unique and nonzero.
                if (!ids.Add(edit.Id) || edit.Id == 0)
                    return false;
                // An entry with a part must hold a valid placed part with the same id, below
                // NextId. An entry without a part must decode as a generated address.
                if (edit.Part is { Id: var id } placed)
                {
                    if (id != edit.Id || !Valid(placed, false) || id >= save.NextId)
                        return false;
                    placedEdits.Add(placed);
                }
                else if (!TryGeneratedAddress(edit.Id, out _, out _, out _))
                    return false;
                else removedEdits.Add(edit.Id);
            }
            // Undo history is discarded together with the old edits.
            _placed.Clear();
            _placedChunks.Clear();
            _removed.Clear();
            _undo.Clear();
            foreach (var part in placedEdits) { _placed[part.Id] = part; Index(part, true); }
            foreach (var id in removedEdits) _removed.Add(id);
            _nextId = save.NextId;
            // Dropping the cache raises Revision and the generation revision and fires
            // GeneratedInvalidated; no per-part change events are sent.
            InvalidateGenerated();
            error = "";
            return true;
        }

        /// <summary>
        /// Appends the placed parts indexed in one chunk that intersect the query. An id is marked
        /// seen before the bounds test, so a part found through several chunks is tested and added
        /// at most once.
        /// </summary>
        private void OverlayExplicit(int cx, int cz, Vector3 min, Vector3 max,
            HashSet<long> seen, List<BrickPartPlacement> parts)
        {
            if (!_placedChunks.TryGetValue((cx, cz), out var explicitIds)) return;
            foreach (long id in explicitIds)
            {
                if (!seen.Add(id)) continue;
                var part = _placed[id];
                var bounds = part.Bounds;
                if (Intersect(min, max, bounds.Min, bounds.Max))
                    parts.Add(part);
            }
        }

        /// <summary>Adds the suffix parts that intersect the query, ordered by plate cell
        /// unless every part is selected.</summary>
        private void OverlaySuffix(int cx, int cz, int start,
            IReadOnlyList<BrickPartPlacement> suffix, int px0, int pz0, int px1, int pz1,
            bool selectAll, Vector3 min, Vector3 max, HashSet<long> seen,
            List<BrickPartPlacement> parts)
        {
            // Adds the suffix entries that intersect the query, giving each the generated id for
            // ordinal start + i. An ordinal reaching MaximumPartsPerChunk makes GeneratedId throw.
            int count = suffix.Count;
            if (count == 0) return;
            var selected = new BrickPartPlacement[count];
            var cells = new int[count];
            int selectedCount = 0, width = pz1 - pz0 + 1;
            for (int i = 0; i < count; i++)
            {
                var candidate = suffix[i] with { Id = GeneratedId(cx, cz, start + i) };
                var bounds = candidate.Bounds;
                if (!Intersect(min, max, bounds.Min, bounds.Max)) continue;
                // The cell index is the X offset times the Z extent plus the Z offset, with the
                // part's minimum cell clamped up to the query start. With a Z extent of 3, a part
                // starting at (px0 + 1, pz0 + 2) gets cell 5, and one starting left of px0 is
                // counted at X offset 0. This is the cell where the bin scan in QueryParts would
                // first meet the part.
                selected[selectedCount] = candidate;
                // Stable counting sort by spatial plate, preserving source order within a plate.
                cells[selectedCount++] = selectAll ? 0 :
                    (Math.Max(px0, (int)MathF.Floor(bounds.Min.X / 2f)) - px0) * width +
                    Math.Max(pz0, (int)MathF.Floor(bounds.Min.Z / 2f)) - pz0;
            }
            if (selectAll)
            {
                for (int s = 0; s < selectedCount; s++)
                    AddGenerated(selected[s], seen, parts);
                return;
            }
            // Counting sort: offsets first counts the parts per cell, shifted by one slot. The
            // running sum then turns each slot into the start position of its cell, and parts are
            // placed in source order, so order within a cell is kept.
            int plateCount = (px1 - px0 + 1) * width;
            var offsets = new int[plateCount + 1];
            for (int s = 0; s < selectedCount; s++) offsets[cells[s] + 1]++;
            for (int cell = 1; cell < offsets.Length; cell++) offsets[cell] += offsets[cell - 1];
            var ordered = new BrickPartPlacement[selectedCount];
            for (int s = 0; s < selectedCount; s++)
                ordered[offsets[cells[s]]++] = selected[s];
            foreach (var part in ordered) AddGenerated(part, seen, parts);
        }

        /// <summary>
        /// Skips removed generated parts and passes the rest through ResolveGeneratedPart when it
        /// is set; a null result hides the part.
        /// </summary>
        private void AddGenerated(BrickPartPlacement original, HashSet<long> seen,
            List<BrickPartPlacement> parts)
        {
            if (_removed.Contains(original.Id)) return;
            var part = ResolveGeneratedPart == null ? original : ResolveGeneratedPart(original);
            if (part is { } shown) parts.Add(shown);
        }
    }
}
