namespace ValteTor.Core;

/// <summary>
/// The edit map seen from outside: counting and listing the edits, loading them back from a save
/// or the network, and the generated baseline that every peer of one world shares.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>True once the construction of the world is published as its generated baseline.</summary>
    public bool GeneratedBaselineSealed => _generatedBaselineSealed;

    /// <summary>A hash of the sealed baseline (and the world it was generated for); 0 before sealing.</summary>
    public ulong GeneratedBaselineFingerprint => _generatedBaselineFingerprint;

    /// <summary>How many cells carry an edit.</summary>
    public int EditCount
    {
        get
        {
            int count = 0;
            foreach (var edits in _edits.Values) count += edits.Count;
            return count;
        }
    }

    /// <summary>
    /// Appends every edit as world cell and block, in a fixed order (column key, then cell index),
    /// so two captures of the same edits list them alike.
    /// </summary>
    public void CollectEdits(List<(int X, int Y, int Z, byte Block)> into)
    {
        var keys = new List<long>(_edits.Keys);
        keys.Sort();
        var cells = new List<int>();
        foreach (long key in keys)
        {
            var edits = _edits[key];
            int ox = (int)(key >> 32) * Chunk.SX, oz = (int)(uint)key * Chunk.SZ;
            cells.Clear();
            cells.AddRange(edits.Keys);
            cells.Sort();
            foreach (int index in cells)
                into.Add((ox + index % Chunk.SX, index / (Chunk.SX * Chunk.SZ), oz + index / Chunk.SX % Chunk.SZ, edits[index]));
        }
    }

    /// <summary>
    /// Stores an edit from a save or a peer without raising <see cref="OnBlockChanged"/>: a loaded
    /// column gets the block at once, an unloaded one when it loads. With
    /// <paramref name="retainExistingValue"/> a loaded cell that already holds the block is left
    /// as it is, so its column is not meshed again for nothing.
    /// </summary>
    public void LoadEdit(int x, int y, int z, BlockType block, bool retainExistingValue = false)
    {
        if (!InBounds(x, y, z) || !IsValidBlock(block)) return;
        int cx = x >> 4, cz = z >> 4, lx = x & 15, lz = z & 15;
        Chunk chunk = ChunkAt(cx, cz);
        if (chunk == null)
        {
            RecordEdit(cx, cz, lx, y, lz, block);
            RecordCircuitCell(x, y, z, block);
            return;
        }
        BlockType previous = chunk.GetLocal(lx, y, lz);
        if (!(retainExistingValue && previous == block))
        {
            chunk.SetLocal(lx, y, lz, block);
            if (lx == 0) Touch(cx - 1, cz);
            if (lx == 15) Touch(cx + 1, cz);
            if (lz == 0) Touch(cx, cz - 1);
            if (lz == 15) Touch(cx, cz + 1);
            if (BlockRegistry.Get(block).Light > 0 || BlockRegistry.Get(previous).Light > 0)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (dx != 0 || dz != 0) Touch(cx + dx, cz + dz);
            NotifyFruitIdentityChanged(x, y, z, previous, block);
        }
        RecordEdit(cx, cz, lx, y, lz, block);
    }

    /// <summary>
    /// Publishes what the construction of the world wrote as its generated baseline: the edits made
    /// so far become the shared ground truth, and only later changes count as edits. The fingerprint
    /// lets peers prove they built the same world.
    /// </summary>
    public void SealGeneratedBaseline()
    {
        foreach (var (key, edits) in _edits)
        {
            if (!_generatedBaseline.TryGetValue(key, out var baseline))
                _generatedBaseline[key] = baseline = new Dictionary<int, byte>();
            foreach (var (index, block) in edits) baseline[index] = block;
        }
        _edits.Clear();
        EditRevision++;
        _generatedBaselineFingerprint = BaselineFingerprint();
        _generatedBaselineSealed = true;
    }

    /// <summary>FNV-1a over the world's identity and every baseline cell, in column and cell order.</summary>
    private ulong BaselineFingerprint()
    {
        const ulong Prime = 1099511628211UL;
        ulong h = 14695981039346656037UL;
        void Mix(ulong value) => h = (h ^ value) * Prime;
        Mix((uint)Seed);
        Mix((uint)Height);
        Mix((byte)Edition);
        Mix((uint)PartsLayoutVersion);
        Mix(CustomLandscape ? 1UL : 0UL);
        var keys = new List<long>(_generatedBaseline.Keys);
        keys.Sort();
        var cells = new List<int>();
        foreach (long key in keys)
        {
            var baseline = _generatedBaseline[key];
            cells.Clear();
            cells.AddRange(baseline.Keys);
            cells.Sort();
            foreach (int index in cells)
            {
                Mix((ulong)key);
                Mix((uint)index);
                Mix(baseline[index]);
            }
        }
        return h;
    }

    /// <summary>
    /// The areas the world attractions are stamped into, each as its corner columns (min x, min z,
    /// max x, max z).
    /// </summary>
    public void SetStampedEditAreas(IReadOnlyList<(int MinX, int MinZ, int MaxX, int MaxZ)> areas)
    {
        var stored = new (int MinX, int MaxX, int MinZ, int MaxZ)[areas.Count];
        for (int i = 0; i < stored.Length; i++)
            stored[i] = (Math.Min(areas[i].MinX, areas[i].MaxX), Math.Max(areas[i].MinX, areas[i].MaxX),
                Math.Min(areas[i].MinZ, areas[i].MaxZ), Math.Max(areas[i].MinZ, areas[i].MaxZ));
        _stampedEditAreas = stored;
    }

    /// <summary>
    /// Before a save is loaded into the freshly built world: the edits its construction made after
    /// the baseline are forgotten (the save carries its own), and only the loaded columns that held
    /// such edits are generated again; every other column keeps its fresh terrain.
    /// </summary>
    public void ClearFreshSaveLoadConstructorEdits()
    {
        if (_edits.Count == 0) return;
        var edited = new List<long>(_edits.Keys);
        ForgetEditedCircuitCells();
        _edits.Clear();
        EditRevision++;
        _suppressCircuitIdentityEvents++;
        try
        {
            foreach (long key in edited)
                if (_chunks.ContainsKey(key)) RegenerateColumns((int)(key >> 32), (int)(uint)key);
        }
        finally
        {
            _suppressCircuitIdentityEvents--;
        }
        CircuitRevision++;
    }

    /// <summary>
    /// Before a save is loaded the ordinary way: every edit is forgotten and each loaded column is
    /// generated again from its baseline, so the save's own edits are all that is replayed.
    /// </summary>
    public void ClearEditsAndReloadLoadedChunks()
    {
        ForgetEditedCircuitCells();
        _edits.Clear();
        EditRevision++;
        _suppressCircuitIdentityEvents++;
        try
        {
            RegenerateLoadedColumns();
        }
        finally
        {
            _suppressCircuitIdentityEvents--;
        }
        CircuitRevision++;
    }

    /// <summary>Puts the known circuit cells under the edits back to what generation made there.</summary>
    private void ForgetEditedCircuitCells()
    {
        foreach (var (key, edits) in _edits)
        {
            int ox = (int)(key >> 32) * Chunk.SX, oz = (int)(uint)key * Chunk.SZ;
            foreach (int index in edits.Keys)
            {
                long cell = CircuitKey(ox + index % Chunk.SX, index / (Chunk.SX * Chunk.SZ), oz + index / Chunk.SX % Chunk.SZ);
                if (_naturalCircuitCells.TryGetValue(cell, out var natural)) _knownCircuitCells[cell] = natural;
                else _knownCircuitCells.Remove(cell);
            }
        }
    }
}
