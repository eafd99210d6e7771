/*
 * Reads collider box models from a binary stream in batches and serves town-wide collider boxes on
 * demand. RealTownColliderPieces checks the header, then each Read call consumes a set number of
 * models, filling box, owner and door tables keyed by model name. TownBoxStore numbers boxes in
 * two ranges: static boxes are reserved up front and rebuilt lazily in 4096-box pages from the
 * plan, origins and box source, while placed boxes are appended afterwards to a PagedBoxes list.
 * Begin must come first, Reserve calls fill the building ranges, and Seal must run before any
 * indexing or enumeration, since the page table is empty until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Threading;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public readonly partial record struct RealTownBoatMotion;

    /// <summary>A hinged door of a collider model: hinge, bounds, open angle, and the instances and boxes it swings.</summary>
    public sealed record RealTownDoor(Vector3 Hinge, Vector3 Min, Vector3 Max, float OpenAngle, int[] Instances, int[] Boxes);

    /// <summary>Incremental reader of <c>.ftc</c> collider boxes, taking a given number of models per call.</summary>
    public sealed class RealTownColliderPieces
    {
        /// <summary>
        /// Set from the header magic: the owner-bearing format also implies doors, so both flags
        /// are true for it, only doors for the second accepted magic, and neither for the third.
        /// </summary>
        private readonly bool _withOwners;
        private readonly bool _withDoors;
        /// <summary>
        /// Number of models consumed so far; Read keeps it at or below ModelCount.
        /// </summary>
        private int _read;

        public int ModelCount { get; }
        public Dictionary<string, (Vector3 Min, Vector3 Max)[]> Boxes { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Null unless the file carries one owner value per box.
        /// </summary>
        public Dictionary<string, int[]>? Owners { get; }
        public Dictionary<string, RealTownDoor[]> Doors { get; } = new(StringComparer.Ordinal);

        public RealTownColliderPieces(BinaryReader reader)
        {
            uint magic = reader.ReadUInt32();
            _withOwners = magic == 0x33435446;
            _withDoors = magic == 0x32435446 || _withOwners;
            if (magic != 0x31435446 && !_withDoors) throw new InvalidDataException("Not a real-town collider file (FTC1/FTC2/FTC3).");
            Owners = _withOwners ? new(StringComparer.Ordinal) : null;
            // The checked cast throws OverflowException for values above int.MaxValue, before the
            // range check runs.
            ModelCount = checked((int)reader.ReadUInt32());
            if (ModelCount is < 0 or > 10000) throw new InvalidDataException("Collider model count out of range.");
        }

        public bool Complete => _read == ModelCount;

        public void Read(BinaryReader reader, int count)
        {
            // Rejects a batch larger than what remains, so models are never read past the declared
            // total. For example, with 10 models and 7 read, count 4 throws while count 3
            // completes the file.
            if (count < 0 || count > ModelCount - _read) throw new InvalidDataException("Collider model count out of range.");
            for (int model = 0; model < count; model++) ReadModel(reader);
            _read += count;
        }

        private void ReadModel(BinaryReader reader)
        {
            static Vector3 V(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // The name is UTF-8 with a 16-bit byte-length prefix; a repeated name overwrites the
            // earlier model's entries in every table.
            string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int count = checked((int)reader.ReadUInt32());
            if (count is < 0 or > 400_000) throw new InvalidDataException("Collider box count out of range.");
            var boxes = new (Vector3 Min, Vector3 Max)[count];
            var owners = _withOwners ? new int[count] : null;
            for (int n = 0; n < count; n++)
            {
                // Each box is two vectors (min then max), followed directly by its owner value
                // when owners are present, so the per-box record size depends on the format.
                boxes[n] = (V(reader), V(reader));
                if (owners is not null) owners[n] = checked((int)reader.ReadUInt32());
            }
            Boxes[name] = boxes;
            if (owners is not null) Owners![name] = owners;
            // Formats without doors stop here; the stream must have nothing else for this model.
            if (!_withDoors) return;
            int doors = checked((int)reader.ReadUInt32());
            if (doors is < 0 or > 4096) throw new InvalidDataException("Door count out of range.");
            RealTownDoor[] hinges = new RealTownDoor[doors];
            for (int d = 0; d < doors; d++)
            {
                Vector3 hinge = V(reader), min = V(reader), max = V(reader);
                float angle = reader.ReadSingle();
                if (!float.IsFinite(angle)) throw new InvalidDataException("Door angle is not finite.");
                // Reads a length-prefixed list of up to 4096 indices, each required to be below
                // limit; values above int.MaxValue raise OverflowException from the checked cast
                // instead.
                int[] Indices(int limit)
                {
                    int n = checked((int)reader.ReadUInt32());
                    if (n is < 0 or > 4096) throw new InvalidDataException("Door index count out of range.");
                    int[] indices = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        indices[i] = checked((int)reader.ReadUInt32());
                        if (indices[i] >= limit) throw new InvalidDataException("Door index out of range.");
                    }
                    return indices;
                }
                // Instance indices are only capped at one million, while box indices must fall
                // within this model's own box count.
                hinges[d] = new RealTownDoor(hinge, min, max, angle, Indices(1_000_000), Indices(count));
            }
            Doors[name] = hinges;
        }
    }
    /// <summary>
    /// Static indices run from 0 to the reserved count and map to page index &gt;&gt; 12, slot
    /// index &amp; 4095; index 5000 is page 1, slot 904. Higher indices go to the placed list at
    /// index minus the static count.
    /// </summary>
    private sealed class TownBoxStore : IEnumerable<TownBox>
    {
        private const int PageShift = 12;
        private const int PageSize = 1 << PageShift;
        private const int PageMask = PageSize - 1;
        private readonly PagedBoxes _placed = new();
        private readonly List<int> _pageBuilding = new(), _pageBox = new();
        /// <summary>
        /// Plan, origins and source are kept so any evicted page can be rebuilt later from them.
        /// </summary>
        private BrickRealTownPlan.Building[] _plan = Array.Empty<BrickRealTownPlan.Building>();
        private Vector3[] _origins = Array.Empty<Vector3>();
        /// <summary>
        /// Holds plan.Length + 1 entries so building b spans [b, b + 1) without a special case for
        /// the last building.
        /// </summary>
        private int[] _buildingFirst = Array.Empty<int>();
        private TownBox[][] _pages = Array.Empty<TownBox[]>();
        /// <summary>
        /// Creation stamps from _clock, one per page, used to choose an eviction victim.
        /// </summary>
        private long[] _used = Array.Empty<long>();
        private IReadOnlyDictionary<string, (Vector3 Min, Vector3 Max)[]> _source = null!;
        private long _clock;
        private int _static;
        public int PagesHeld { get; private set; }
        public int Count => _static + _placed.Count;

        public void Begin(BrickRealTownPlan.Building[] plan, Vector3[] origins, IReadOnlyDictionary<string, (Vector3 Min, Vector3 Max)[]> source)
        {
            _plan = plan;
            _origins = origins;
            _source = source;
            _buildingFirst = new int[plan.Length + 1];
        }
        public int Reserve(int building, int boxIndex)
        {
            // Records the building and box index at the first slot of each page, giving Fill a
            // place to resume a page without walking earlier buildings.
            if ((_static & PageMask) == 0)
            {
                _pageBuilding.Add(building);
                _pageBox.Add(boxIndex);
            }
            return _static++;
        }
        public void EndBuilding(int building) => _buildingFirst[building + 1] = _static;
        public void StartBuilding(int building) => _buildingFirst[building] = _static;
        /// <summary>
        /// Sizes the page table and stamps to the number of page starts recorded by Reserve; this
        /// must run after the last Reserve.
        /// </summary>
        public void Seal() => _used = new long[(_pages = new TownBox[_pageBuilding.Count][]).Length];
        /// <summary>
        /// Out-of-range buildings give the empty range (0, 0).
        /// </summary>
        public (int First, int End) Building(int building) => building >= 0 && building < _plan.Length ? (_buildingFirst[building], _buildingFirst[building + 1]) : (0, 0);
        public TownBox this[int index]
        {
            get => index < _static
                ? (Volatile.Read(ref _pages[index >> PageShift]) ?? Make(index >> PageShift))[index & PageMask]
                : _placed[index - _static];
            set => _placed[index - _static] = value;
        }
        public void Add(TownBox box) => _placed.Add(box);
        public void RemoveRange(int index, int count) => _placed.RemoveRange(index - _static, count);

        private TownBox[] Make(int page)
        {
            // The slot is checked again under the lock because another thread may have built the
            // page between the lock-free read and entering here.
            lock (_pageBox)
            {
                var existing = _pages[page];
                if (existing is not null) return existing;
                // Evicts only when one more page would exceed the memory cap and at least one page
                // is held, so a single page is always allowed even if the cap is smaller.
                if ((PagesHeld + 1L) * PageSize > MaximumTownBoxesInMemory && PagesHeld > 0)
                {
                    int victim = -1;
                    // The victim is the held page with the smallest stamp, which is the one built
                    // longest ago; stamps are set only when a page is built, not when it is read.
                    for (int p = 0; p < _pages.Length; p++) if (_pages[p] is not null && (victim < 0 || _used[p] < _used[victim])) victim = p;
                    // The slot is cleared with a volatile write so a reader checking _pages sees
                    // the eviction and builds the page again.
                    Volatile.Write(ref _pages[victim], null);
                    PagesHeld--;
                }
                // Each page gets a fresh array, so an evicted one stays intact for any reader
                // still holding it; readers must stop at the page's box count.
                var boxes = new TownBox[PageSize];
                Fill(page, boxes);
                Volatile.Write(ref _pages[page], boxes);
                PagesHeld++;
                _used[page] = ++_clock;
                Interlocked.Increment(ref _townBoxPagesMade);
                return boxes;
            }
        }

        private void Fill(int page, TownBox[] boxes)
        {
            // end limits the last page to the static boxes it actually has; with 5000 static
            // boxes, page 1 fills 904 slots.
            int building = _pageBuilding[page], within = _pageBox[page], j = 0, end = Math.Min(PageSize, _static - (page << PageShift));
            var doors = new Dictionary<int, int>();
            while (j < end)
            {
                BrickRealTownPlan.Building track = _plan[building];
                // Buildings whose model is absent from the source add no boxes and are skipped;
                // each later building starts again at its first part.
                if (_source.TryGetValue(track.Model, out var parts))
                {
                    var owners = TownBoxOwners(track.Model, parts.Length);
                    DoorOfTownBox(track.Model, building, doors);
                    for (; within < parts.Length && j < end; within++)
                        if (TownBoxOf(track.Model, track.QuarterTurns, building, _origins[building], parts, owners, doors, within, out TownBox box)) boxes[j++] = box;
                }
                building++;
                within = 0;
            }
        }

        public IEnumerator<TownBox> GetEnumerator()
        {
            for (int page = 0; page < _pages.Length; page++)
            {
                // Every static page is built in turn, so enumerating a large town can evict pages
                // built earlier in the same pass.
                var boxes = Make(page);
                int count = Math.Min(PageSize, _static - page * PageSize);
                for (int i = 0; i < count; i++) yield return boxes[i];
            }
            // Placed boxes follow the static ones, in the same order as their indices.
            foreach (TownBox box in _placed) yield return box;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Box list kept in fixed 16K-box pages, so growth allocates one new page
        /// instead of copying the whole list, while indexing stays O(1).</summary>
        private sealed class PagedBoxes : IEnumerable<TownBox>
        {
            private const int Shift = 14, Size = 1 << Shift, Mask = Size - 1;
            private readonly List<TownBox[]> _pages = new();
            private int _count;
            public int Count => _count;
            public TownBox this[int index]
            {
                // The uint cast rejects negative indices and those at or past the count in one
                // comparison.
                get { if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index)); return _pages[index >> Shift][index & Mask]; }
                set { if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index)); _pages[index >> Shift][index & Mask] = value; }
            }
            public void Add(TownBox box)
            {
                int page = _count >> Shift;
                // A new 16384-box page is added only when the count reaches a page boundary; pages
                // are never freed.
                if (page == _pages.Count) _pages.Add(new TownBox[Size]);
                _pages[page][_count & Mask] = box;
                _count++;
            }
            public void RemoveRange(int index, int count)
            {
                if (index < 0 || count < 0 || index + count > _count) throw new ArgumentOutOfRangeException(nameof(count));
                if (count == 0) return;
                // Shifts the tail down over the removed run. For example, removing 3 at index 2
                // from 10 moves items 5 to 9 into slots 2 to 6, and slots 7 to 9 are then reset to
                // default.
                for (int i = index + count; i < _count; i++) this[i - count] = this[i];
                for (int i = _count - count; i < _count; i++) _pages[i >> Shift][i & Mask] = default;
                _count -= count;
            }
            public IEnumerator<TownBox> GetEnumerator() { for (int i = 0; i < _count; i++) yield return _pages[i >> Shift][i & Mask]; }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
    /// <summary>
    /// Instance is -1 unless given.
    /// </summary>
    readonly record struct TownBox(int Building, Vector3 Min, Vector3 Max, int Door, int Instance = -1);
    public readonly partial record struct RealTownRayHit(bool Hit, float Distance, Vector3 Point, Vector3 Normal, int Building, int Instance);
}
