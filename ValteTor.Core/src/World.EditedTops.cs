namespace ValteTor.Core;

/// <summary>The edited columns as the distant terrain sees them.</summary>
public sealed partial class World : IBlockSink
{
    /// <summary>
    /// A frozen copy of every column the world changed (by an edit or by its construction): the
    /// first free layer above its top solid block and that block, keyed like
    /// <see cref="EditedTopsSnapshot.Top"/>. A loaded column reports its real ground; an unloaded
    /// one the highest solid block its recorded cells hold, and is left out when they hold none.
    /// Columns inside a world attraction's stamped area are marked as stamped.
    /// </summary>
    public EditedTopsSnapshot SnapshotEditedTops()
    {
        var columns = new HashSet<long>();
        void Collect(Dictionary<long, Dictionary<int, byte>> map)
        {
            foreach (var (key, cells) in map)
            {
                int ox = (int)(key >> 32) * Chunk.SX, oz = (int)(uint)key * Chunk.SZ;
                foreach (int index in cells.Keys)
                    columns.Add(((long)(ox + index % Chunk.SX) << 32) ^ (uint)(oz + index / Chunk.SX % Chunk.SZ));
            }
        }
        Collect(_edits);
        Collect(_generatedBaseline);

        var tops = new Dictionary<long, (int, byte)>(columns.Count);
        HashSet<long>? stamped = null;
        foreach (long column in columns)
        {
            int x = (int)(column >> 32), z = (int)(uint)column;
            if (!InBounds(x, 0, z)) continue;
            int top = 0;
            BlockType block = BlockType.Air;
            if (ChunkAt(x >> 4, z >> 4) is { } chunk)
            {
                top = chunk.GroundLocal(x & 15, z & 15);
                if (top > 0) block = chunk.GetLocal(x & 15, top - 1, z & 15);
            }
            else
            {
                long key = Key(x >> 4, z >> 4);
                _edits.TryGetValue(key, out var edits);
                _generatedBaseline.TryGetValue(key, out var baseline);
                for (int y = Height - 1; y >= 0 && top == 0; y--)
                {
                    int index = LocalIdx(x & 15, y, z & 15);
                    byte stored;
                    if (edits != null && edits.TryGetValue(index, out stored) || baseline != null && baseline.TryGetValue(index, out stored))
                        if (BlockRegistry.IsSolid((BlockType)stored)) { top = y + 1; block = (BlockType)stored; }
                }
            }
            if (top <= 0) continue;
            tops[column] = (top, (byte)block);
            foreach (var area in _stampedEditAreas)
                if (x >= area.MinX && x <= area.MaxX && z >= area.MinZ && z <= area.MaxZ)
                {
                    (stamped ??= new HashSet<long>()).Add(column);
                    break;
                }
        }
        return new EditedTopsSnapshot(tops, stamped);
    }
}
