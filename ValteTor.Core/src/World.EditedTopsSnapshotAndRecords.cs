/*
 * Holds types nested in World: a read-only snapshot of the top block of each edited column, plus
 * small records for imported seats, cranes, circuit cells, device colliders and boats. The
 * snapshot keys each column by x in the high 32 bits and z in the low 32 bits of a long. An
 * optional stamped key set splits its entries into two groups, and Entries yields the unstamped
 * group first and the stamped group last. The train passenger record gets field-by-field equality,
 * hashing and deconstruction.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public sealed class EditedTopsSnapshot
    {
        /// <summary>
        /// Each value is the column's top y and its block stored as a byte.
        /// </summary>
        readonly Dictionary<long, (int y, byte block)> _tops;
        readonly HashSet<long>? _stamped;
        /// <summary>
        /// Keeps the given dictionary and set as they are, so later changes to either show through.
        /// Every stamped key must also be a key of the dictionary.
        /// </summary>
        internal EditedTopsSnapshot(Dictionary<long, (int, byte)> t, HashSet<long>? stamped = null) { _tops = t; _stamped = stamped; }
        public int Count => _tops.Count;
        public IEnumerable<(int x, int y, int z, BlockType block)> Entries()
        {
            foreach (var kv in _tops)
            {
                long k = kv.Key;
                // Stamped columns are skipped here so that each key is yielded only once across
                // both loops.
                if (_stamped != null && _stamped.Contains(k)) continue;
                // The first item is the high key half and the second is the low key half. The
                // third is the stored top y.
                yield return (unchecked((int)(k >> 32)), unchecked((int)k), kv.Value.y, (BlockType)kv.Value.block);
            }
            if (_stamped == null) yield break;
            foreach (long k in _stamped)
            {
                // The indexer throws if a stamped key is missing from _tops.
                var v = _tops[k];
                yield return (unchecked((int)(k >> 32)), unchecked((int)k), v.y, (BlockType)v.block);
            }
        }
        /// <summary>
        /// Yields only the columns not in the stamped set, in the same order as the first half of
        /// Entries.
        /// </summary>
        public IEnumerable<(int x, int y, int z, BlockType block)> OwnEntries()
        {
            foreach (var kv in _tops)
            {
                long k = kv.Key;
                if (_stamped != null && _stamped.Contains(k)) continue;
                yield return (unchecked((int)(k >> 32)), unchecked((int)k), kv.Value.y, (BlockType)kv.Value.block);
            }
        }
        /// <summary>
        /// Yields nothing when the snapshot was built without a stamped set.
        /// </summary>
        public IEnumerable<(int x, int y, int z, BlockType block)> StampedEntries()
        {
            if (_stamped == null) yield break;
            foreach (long k in _stamped)
            {
                var v = _tops[k];
                yield return (unchecked((int)(k >> 32)), unchecked((int)k), v.y, (BlockType)v.block);
            }
        }
        public int Top(int x, int z, out BlockType block)
        {
            // Negative coordinates are rejected before packing. For example, x=3 and z=5 give the
            // key 0x0000000300000005.
            if (x >= 0 && z >= 0 && _tops.TryGetValue(((long)x << 32) ^ (uint)z, out var t)) { block = (BlockType)t.block; return t.y; }
            // A missing or negative column reports Air at height -1.
            block = BlockType.Air; return -1;
        }
    }

    readonly record struct ImportedSeat(string Model, int Boxes, ulong Geometry, RealTownSpot[] Seats);
    public sealed record ImportedCrane(string Model, int Vehicle, bool Slews, float MinTravel, float MaxTravel, Vector2[] Feet, float FloorOffset, float Height);

    public readonly struct CircuitCell
    {
        public readonly int X, Y, Z;
        public readonly BlockType Block;
        internal CircuitCell(int x, int y, int z, BlockType block) { X = x; Y = y; Z = z; Block = block; }
    }
    readonly record struct DeviceCollider(long Key, int X, int Y, int Z, Vector3 Min, Vector3 Max);
    public readonly partial record struct RealTownBoatMotion(Vector2 Stern, Vector2 Forward, Vector2 Velocity, float HalfLength, float HalfWidth, float Engine, float Bump, Vector2 BumpAt);

    public readonly record struct CityBoat(int Id, float X, float Y, float Z);

    internal readonly partial record struct ImportedTrainPassenger : IEquatable<ImportedTrainPassenger>
    {
        /// <summary>
        /// Combines the seven fields in the same order Equals compares them, so passengers that are
        /// equal also hash equal.
        /// </summary>
        public override int GetHashCode() => ((((((((EqualityComparer<int>.Default.GetHashCode(Local) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Model)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Train)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Car)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Seat)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Moved)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Outside);
        public bool Equals(ImportedTrainPassenger other) => EqualityComparer<int>.Default.Equals(Local, other.Local) && EqualityComparer<string>.Default.Equals(Model, other.Model) && EqualityComparer<int>.Default.Equals(Train, other.Train) && EqualityComparer<int>.Default.Equals(Car, other.Car) && EqualityComparer<int>.Default.Equals(Seat, other.Seat) && EqualityComparer<bool>.Default.Equals(Moved, other.Moved) && EqualityComparer<bool>.Default.Equals(Outside, other.Outside);
        public void Deconstruct(out int Local, out string Model, out int Train, out int Car, out int Seat, out bool Moved, out bool Outside)
        {
            Local = this.Local;
            Model = this.Model;
            Train = this.Train;
            Car = this.Car;
            Seat = this.Seat;
            Moved = this.Moved;
            Outside = this.Outside;
        }
    }
}
