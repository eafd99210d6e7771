namespace ValteTor.Core;

/// <summary>
/// 16x16 column of blocks.
/// Block data is sparse: the column keeps 16-block y-layers, and a layer costs nothing until something in it is placed.
/// </summary>
public sealed class Chunk
{
    public const int SX = 16;
    public const int SZ = 16;

    public readonly int CX, CZ;
    /// <summary>Vertical extent of the column.</summary>
    public readonly int Height;

    // 16-block layers; a null entry is a layer that has never held a block and reads as all air.
    private const int LayerShift = 4, LayerMask = (1 << LayerShift) - 1, LayerSize = SX * SZ * (1 << LayerShift);
    private readonly byte[][] _layers;

    // Every circuit-capable block's own position, keyed by (y * SZ + z) * SX + x with the world y. Kept in step with
    // SetLocal and cleared by ClearForRegeneration.
    private readonly Dictionary<int, BlockType> _circuitCells = new();
    internal IEnumerable<KeyValuePair<int, BlockType>> CircuitCells => _circuitCells;

    // SetLocal tells the owner when a circuit cell has changed.
    internal System.Action<int, int, int, BlockType>? OnCircuitCellChanged;

    // Cached ground level per (lx,lz): -2 = not cached, -1 = no solid block in the column. Cleared on any SetLocal.
    private readonly short[] _colTop = new short[SX * SZ];

    // MeshVersion counts every change.
    public bool Dirty = true;
    public int MeshVersion;

    public Chunk(int cx, int cz, int height)
    {
        CX = cx; CZ = cz; Height = height;
        // Rounds up, so a height of 20 gets two layers (0..15 and 16..31) even though the second
        // is only partly used.
        _layers = new byte[(height + LayerMask) >> LayerShift][];
        System.Array.Fill(_colTop, (short)-2);
    }

    /// <summary>
    /// Only y's low 4 bits go into the index; the layer is chosen separately by y &gt;&gt;
    /// LayerShift.
    /// </summary>
    private static int Idx(int x, int y, int z) => ((y & LayerMask) * SZ + z) * SX + x;

    public BlockType GetLocal(int x, int y, int z)
    {
        var layer = _layers[y >> LayerShift];
        return layer == null ? BlockType.Air : (BlockType)layer[Idx(x, y, z)];
    }

    public void SetLocal(int x, int y, int z, BlockType t)
    {
        // layerKey uses the full world y so circuit cells in different layers never collide; idx
        // is only within one layer.
        int layerKey = (y * SZ + z) * SX + x, idx = Idx(x, y, z);
        var layer = _layers[y >> LayerShift];
        // Setting air into a missing layer allocates nothing; it already reads as air.
        if (layer == null && t != BlockType.Air) layer = _layers[y >> LayerShift] = new byte[LayerSize];
        var old = layer == null ? BlockType.Air : (BlockType)layer[idx];
        if (layer != null) layer[idx] = (byte)t;

        // Circuit cells are few; the dictionary only ever holds those.
        bool circuitNow = CircuitBlocks.IsCircuit(t);
        // Re-setting the same circuit block still rewrites the entry, but the change callback
        // below fires only when the type differs.
        if (circuitNow) _circuitCells[layerKey] = t;
        else if (CircuitBlocks.IsCircuit(old)) _circuitCells.Remove(layerKey);

        if (old != t && (circuitNow || CircuitBlocks.IsCircuit(old)))
            OnCircuitCellChanged?.Invoke(OriginX + x, y, OriginZ + z, t);

        // Any write clears the cached ground for that column, even when the block type is
        // unchanged.
        _colTop[z * SX + x] = -2;
        Dirty = true; MeshVersion++;
    }

    /// <summary>Fill one (x, z) column from y fromY to toY inclusive. Air never allocates a layer.</summary>
    internal void FillColumn(int x, int z, int fromY, int toY, BlockType t)
    {
        for (int y = fromY; y <= toY; y++)
        {
            var layer = _layers[y >> LayerShift];
            if (layer == null)
            {
                if (t == BlockType.Air) continue;
                layer = _layers[y >> LayerShift] = new byte[LayerSize];
            }
            layer[Idx(x, y, z)] = (byte)t;
        }
        // Unlike SetLocal, FillColumn does not update circuit cells or raise OnCircuitCellChanged.
        _colTop[z * SX + x] = -2;
        Dirty = true; MeshVersion++;
    }

    /// <summary>Wipe every block in place so the chunk can be regenerated wholesale.</summary>
    internal void ClearForRegeneration()
    {
        // Dropping every layer makes the whole chunk read as air without touching each block.
        System.Array.Clear(_layers);
        _circuitCells.Clear();
        System.Array.Fill(_colTop, (short)-2);
        Dirty = true; MeshVersion++;
    }

    /// <summary>Column ground level: the y of the highest solid block plus one (0 = no solid block). Cached per
    /// column.</summary>
    public int GroundLocal(int lx, int lz)
    {
        int ci = lz * SX + lx;
        int g = _colTop[ci];
        // The cache stores the top solid y, not ground; -1 thus becomes a returned 0 for an empty
        // column.
        if (g == -2)
        {
            g = -1;
            // Empty layers are skipped whole; only layers that have held a block are scanned down.
            for (int y = Height - 1; y >= 0; y--)
            {
                var layer = _layers[y >> LayerShift];
                // Clearing the low bits moves y to the bottom of the empty layer, and the loop's
                // y-- then steps into the layer below; from y 47 with layer 2 empty, the next y is
                // 31.
                if (layer == null) { y &= ~LayerMask; continue; }
                if (BlockRegistry.IsSolid((BlockType)layer[Idx(lx, y, lz)])) { g = y; break; }
            }
            _colTop[ci] = (short)g;
        }
        return g + 1;
    }

    /// <summary>Copy one row of 16 blocks into dst[dstOffset..dstOffset+16] (or zero them if the layer is empty).</summary>
    public void CopyRow(int y, int z, byte[] dst, int dstOffset)
    {
        var layer = _layers[y >> LayerShift];
        // An empty layer writes 16 zeros, which reads as air in the row.
        if (layer == null) { System.Array.Clear(dst, dstOffset, SX); return; }
        System.Array.Copy(layer, Idx(0, y, z), dst, dstOffset, SX);
    }

    public int OriginX => CX * SX;
    public int OriginZ => CZ * SZ;
}
