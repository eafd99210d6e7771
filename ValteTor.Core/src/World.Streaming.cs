using System.Diagnostics;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Streaming: which chunk columns are loaded around the players, generating a column when it is
/// first needed and dropping it once everyone is far away. A column's edits outlive the column,
/// so a column that comes back is generated again and gets its edits replayed.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>The top water layer of the sea (the same layer the generator fills water up to).</summary>
    public const int SeaLevel = ChunkGen.SeaLayer;

    /// <summary>How long one budgeted stream call may spend generating columns beyond the always-loaded core.</summary>
    private const double StreamBudgetMilliseconds = 6.0;

    private readonly List<(long Key, int CX, int CZ, int Distance)> _streamWanted = new();
    private readonly HashSet<long> _streamKeep = new();

    /// <summary>True while a budgeted stream left columns in its load radius still to be generated.</summary>
    public bool StreamColumnsWaiting => _streamWaiting > 0;

    /// <summary>
    /// The column (cx, cz), generated and given its baseline and edits when it was not loaded yet.
    /// Null outside the world.
    /// </summary>
    public Chunk? Load(int cx, int cz)
    {
        if (cx < 0 || cz < 0 || cx >= SizeX / Chunk.SX || cz >= SizeZ / Chunk.SZ) return null;
        long key = Key(cx, cz);
        if (_chunks.TryGetValue(key, out var loaded)) return loaded;
        // Only the outermost load is timed, so a generator that loads a neighbour is not counted
        // twice.
        bool outer = _timedChunkLoadDepth++ == 0;
        long start = outer ? Stopwatch.GetTimestamp() : 0;
        try
        {
            var chunk = new Chunk(cx, cz, Height);
            _gen?.GenerateChunk(chunk);
            // A generator that already loaded this column while it ran has the final word.
            if (_chunks.TryGetValue(key, out loaded)) return loaded;
            _chunks[key] = chunk;
            // Generated circuit cells are registered before the edits are replayed, so player
            // edits override them, as when a column is regenerated.
            RegisterGeneratedCircuitCells(chunk);
            ReapplyEdits(chunk, key);
            TotalGeneratedColumns++;
            // The neighbours' border faces depend on this column, so they are meshed again.
            Touch(cx - 1, cz);
            Touch(cx + 1, cz);
            Touch(cx, cz - 1);
            Touch(cx, cz + 1);
            return chunk;
        }
        finally
        {
            _timedChunkLoadDepth--;
            if (outer) _totalChunkLoadTicks += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>Loads every column touching the block rectangle from (minX, minZ) to (maxX, maxZ), inclusive.</summary>
    public void EnsureArea(int minX, int minZ, int maxX, int maxZ)
    {
        if (minX > maxX) (minX, maxX) = (maxX, minX);
        if (minZ > maxZ) (minZ, maxZ) = (maxZ, minZ);
        int firstX = Math.Max(0, minX) >> 4, lastX = Math.Min(SizeX - 1, maxX) >> 4;
        int firstZ = Math.Max(0, minZ) >> 4, lastZ = Math.Min(SizeZ - 1, maxZ) >> 4;
        if (maxX < 0 || maxZ < 0 || minX >= SizeX || minZ >= SizeZ) return;
        for (int cx = firstX; cx <= lastX; cx++)
            for (int cz = firstZ; cz <= lastZ; cz++)
                Load(cx, cz);
    }

    /// <summary>
    /// The first free layer above the ground of block column (x, z): the top solid block's y plus
    /// one, 0 when the column holds no solid block. The column is loaded when it is not yet. A parts
    /// world's ground is parts, not blocks: there the generated surface counts too.
    /// </summary>
    public int GroundHeight(int x, int z)
    {
        if (!InBounds(x, 0, z)) return 0;
        var chunk = ChunkAt(x >> 4, z >> 4) ?? Load(x >> 4, z >> 4);
        int ground = chunk?.GroundLocal(x & 15, z & 15) ?? 0;
        return Edition == WorldEdition.Parts && _gen is ChunkGen gen ? Math.Max(ground, gen.GroundAt(x, z)) : ground;
    }

    /// <summary>Whether the loaded block at (x, y, z) is solid; unloaded and outside cells read as air.</summary>
    public bool IsSolid(int x, int y, int z) => BlockRegistry.IsSolid(Get(x, y, z));

    /// <summary>
    /// Streams the world around a player at (x, z): columns within the load radius are generated
    /// nearest first, columns beyond the keep radius of every player are dropped.
    /// <para><paramref name="nearby"/> are the other local players, each with a load radius of its
    /// own; <paramref name="keep"/> are single columns that must stay loaded (seats, figures on the
    /// move). Bit i of <paramref name="loadMask"/> lets player i (0 = the first) load ground round
    /// itself; a player flying high above the world clears its bit. A budgeted call generates the
    /// columns near each player at once and the rest only for a few milliseconds, leaving
    /// <see cref="StreamColumnsWaiting"/> set until a later call has caught up.</para>
    /// </summary>
    public void Stream(float x, float z, Action<float>? progress = null,
        ReadOnlySpan<Vector2> nearby = default, ReadOnlySpan<Vector2> keep = default,
        bool budgeted = false, uint loadMask = uint.MaxValue)
    {
        int columnsX = SizeX / Chunk.SX, columnsZ = SizeZ / Chunk.SZ;
        Span<(int CX, int CZ, bool Load)> players = stackalloc (int, int, bool)[1 + Math.Min(nearby.Length, 31)];
        players[0] = (Column(x), Column(z), (loadMask & 1u) != 0);
        for (int i = 1; i < players.Length; i++)
            players[i] = (Column(nearby[i - 1].X), Column(nearby[i - 1].Y), (loadMask & (1u << i)) != 0);

        // Every column a player keeps, or a keep position stands in, survives this call.
        _streamKeep.Clear();
        foreach (var (pcx, pcz, _) in players)
            for (int dx = -_keepR; dx <= _keepR; dx++)
                for (int dz = -_keepR; dz <= _keepR; dz++)
                    if (dx * dx + dz * dz <= _keepR * _keepR) _streamKeep.Add(Key(pcx + dx, pcz + dz));
        foreach (var point in keep)
            if (float.IsFinite(point.X) && float.IsFinite(point.Y))
                _streamKeep.Add(Key(Column(point.X), Column(point.Y)));
        _toRemove.Clear();
        foreach (long key in _chunks.Keys)
            if (!_streamKeep.Contains(key)) _toRemove.Add(key);
        foreach (long key in _toRemove) _chunks.Remove(key);

        // The wanted columns, each with its squared distance to the nearest player that loads.
        _streamWanted.Clear();
        var wanted = new Dictionary<long, int>();
        void Want(int cx, int cz, int distance)
        {
            if (cx < 0 || cz < 0 || cx >= columnsX || cz >= columnsZ) return;
            long key = Key(cx, cz);
            if (_chunks.ContainsKey(key)) return;
            if (!wanted.TryGetValue(key, out int known) || distance < known) wanted[key] = distance;
        }
        foreach (var (pcx, pcz, load) in players)
        {
            if (!load) continue;
            for (int dx = -_loadR; dx <= _loadR; dx++)
                for (int dz = -_loadR; dz <= _loadR; dz++)
                    if (dx * dx + dz * dz <= _loadR * _loadR) Want(pcx + dx, pcz + dz, dx * dx + dz * dz);
        }
        foreach (var point in keep)
            if (float.IsFinite(point.X) && float.IsFinite(point.Y))
                Want(Column(point.X), Column(point.Y), 0);
        foreach (var (key, distance) in wanted)
            _streamWanted.Add((key, (int)(key >> 32), (int)(uint)key, distance));
        // Nearest first; the key breaks ties so every run loads in the same order.
        _streamWanted.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.Key.CompareTo(b.Key));

        long started = Stopwatch.GetTimestamp();
        long budget = (long)(StreamBudgetMilliseconds * Stopwatch.Frequency / 1000.0);
        int done = 0;
        _streamWaiting = 0;
        foreach (var column in _streamWanted)
        {
            // The columns right round a player are always generated, so nobody stands on a hole.
            bool always = column.Distance <= StreamAlwaysRadius * StreamAlwaysRadius;
            if (budgeted && !always && Stopwatch.GetTimestamp() - started > budget)
            {
                _streamWaiting++;
                continue;
            }
            Load(column.CX, column.CZ);
            done++;
            progress?.Invoke(done / (float)_streamWanted.Count);
        }
        progress?.Invoke(1f);

        static int Column(float v) => (int)MathF.Floor(v) >> 4;
    }
}
