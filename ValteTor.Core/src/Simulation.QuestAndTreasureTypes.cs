/*
 * Holds plain data types the simulation passes around: projectiles, fuses, quests, quest catalog
 * entries, treasure definitions with their fixed table, and points of interest.
 * `PlacementTransaction` writes blocks through the world while recording each changed cell's state
 * before its first change. It can then hand that record to the undo history as a labelled
 * snapshot, in first-touch order.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public sealed class Snowball
    {
        public Vector3 Pos, Vel; public float Life;
        public Snowball(Vector3 p, Vector3 v, float l) { Pos = p; Vel = v; Life = l; }
    }
    public sealed class BombFuse
    {
        public Vector3 Pos;
        public float Fuse;
        public int BeepCount;
        /// <summary>
        /// Beeps start at zero for every new fuse.
        /// </summary>
        public BombFuse(Vector3 p, float f) { Pos = p; Fuse = f; BeepCount = 0; }
    }
    public sealed class Quest
    {
        public string Title;
        public int Target, Reward;
        public bool Done;
        public int Progress; public Func<Simulation, int> Read; public int Start;
        public Action<Simulation> Setup;
        public bool Latched;
        public bool AbsoluteProgress;
        /// <summary>Whether the quest is finished; the same as Done.</summary>
        public bool Completed => Done;
    }

    public readonly struct QuestCatalogEntry
    {
        public readonly string Title;
        public readonly int Target, Reward;
        public QuestCatalogEntry(string title, int target, int reward) { Title = title; Target = target; Reward = reward; }
    }
    public readonly struct TreasureDef
    {
        public readonly string Id, Name, Emoji, Hint;
        public readonly TreasureSpot Spot;
        public TreasureDef(string id, string name, string emoji, TreasureSpot spot, string hint)
        {
            Id = id;
            Name = name;
            Emoji = emoji;
            Spot = spot;
            Hint = hint;
        }
    }
    /// <summary>
    /// The album treasures. Each is placed per world from the seed and its index, in the kind of
    /// spot it names.
    /// </summary>
    public static readonly TreasureDef[] Treasures =
    [
        new("kroon", "Gouden kroon", "👑", TreasureSpot.Peak, "Klim naar de hoogste top in de buurt."),
        new("schelp", "Parelschelp", "🐚", TreasureSpot.Seabed, "Duik naar de bodem van de zee."),
        new("gouden-ei", "Gouden ei", "🥚", TreasureSpot.Tree, "Kijk hoog in een boom, in een nestje."),
        new("munt", "Oude munt", "🪙", TreasureSpot.Buried, "Hij ligt onder de grond: graaf maar!"),
        new("kompas", "Kompas", "🧭", TreasureSpot.Surface, "Hij ligt ergens op het land, tussen het gras."),
        new("kristal", "Regenboogkristal", "💎", TreasureSpot.Buried, "Graaf in droog land naar het glinsteren."),
        new("sleutel", "Zilveren sleutel", "🗝️", TreasureSpot.Surface, "Zoek op open land in de wijde omgeving."),
        new("sterrensteen", "Sterrensteen", "⭐", TreasureSpot.Peak, "Hoog op een berg vang je de sterren."),
    ];
    public readonly struct PointOfInterest
    {
        public readonly string Name;
        public readonly Vector3 Pos;
        public readonly PoiKind Kind;
        public readonly int RemoteSlot;
        /// <summary>
        /// `RemoteSlot` is -1 unless given. `X` and `Z` read from `Pos`, and there is no separate
        /// `Y` accessor.
        /// </summary>
        public PointOfInterest(string name, Vector3 pos, PoiKind kind, int remoteSlot = -1) { Name = name; Pos = pos; Kind = kind; RemoteSlot = remoteSlot; }
        /// <summary>The shown name; the same as Name.</summary>
        public string Label => Name;
        public float X => Pos.X;
        public float Z => Pos.Z;
    }
    sealed partial class PlacementTransaction : IBlockSink
    {
        /// <summary>
        /// With a null world, every `Set` is ignored.
        /// </summary>
        readonly World _world;
        /// <summary>
        /// Keyed by packed position, this keeps only the first recorded state of each cell.
        /// `_ordered` holds the same cells in first-touch order.
        /// </summary>
        readonly Dictionary<long, BuildUndoHistory.BuildCell> _before = new();
        readonly List<BuildUndoHistory.BuildCell> _ordered = new();
        /// <summary>
        /// Until an in-bounds `Set` happens, `MinY` stays above `MaxY`, which marks an empty height
        /// range.
        /// </summary>
        public int MinY { get; private set; } = int.MaxValue;
        public int MaxY { get; private set; } = int.MinValue;
        public PlacementTransaction(World world) { _world = world; }
        public void Set(int x, int y, int z, BlockType type)
        {
            // Out-of-bounds writes are dropped and do not widen the height range.
            if (_world == null || !_world.InBounds(x, y, z)) return;
            MinY = Math.Min(MinY, y); MaxY = Math.Max(MaxY, y);
            long key = PackPos(x, y, z);
            // A later write to the same cell keeps the first record, so the snapshot describes the
            // state before the whole transaction.
            if (!_before.ContainsKey(key))
            {
                // The current block is passed for both block arguments. A world without a
                // device-setting delegate records null.
                var cell = new BuildUndoHistory.BuildCell(x, y, z, _world.Get(x, y, z), _world.Get(x, y, z),
                    _world.GetDeviceSetting?.Invoke(x, y, z), null);
                _before.Add(key, cell); _ordered.Add(cell);
            }
            _world.Set(x, y, z, type);
        }
        /// <summary>
        /// The snapshot takes an array copy of the ordered cells, so later writes do not change its
        /// length.
        /// </summary>
        public BuildUndoHistory.Snapshot Snapshot(string label) => new(label, _ordered.ToArray(), null);
    }
}
