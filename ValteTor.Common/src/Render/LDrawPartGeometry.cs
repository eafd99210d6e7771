/*
 * Loads triangle meshes for parts from a binary format embedded as assembly resources and keeps
 * each loaded part in a process-wide cache. Get serves catalog parts and GetActor serves a fixed
 * set of minifigure components; both go through GetEmbedded, which reads a resource once per part
 * id under a lock. Read parses a header of magic, vertex count and index count, then positions,
 * indices, and one material and one category per triangle. It rejects any stream whose size or
 * values break the format's bounds.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

internal sealed class LDrawPartGeometry
{
    private static readonly Dictionary<string, LDrawPartGeometry> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The only ids GetActor accepts; any other id throws before the cache is touched.
    /// </summary>
    private static readonly HashSet<string> ActorParts = new(StringComparer.Ordinal)
    {
        "3626b", "973", "3815b", "3816c", "3817c", "3818", "3819", "3820",
        "92198", "92241", "92244", "92245", "92248", "92253p01", "92256",
    };
    internal const uint Magic = 0x31444C46u; // FLD1
    /// <summary>
    /// Default caps used by Read(stream).
    /// </summary>
    internal const int MaximumVertices = 500_000;
    internal const int MaximumIndices = 3_000_000;
    private readonly Vector3[] _positions;
    private readonly uint[] _indices;
    /// <summary>
    /// One material and one category per triangle, indexed by index position / 3.
    /// </summary>
    private readonly uint[] _materials;
    private readonly byte[] _categories;

    internal ReadOnlySpan<Vector3> Positions => _positions;
    internal ReadOnlySpan<uint> Indices => _indices;
    internal ReadOnlySpan<uint> Materials => _materials;
    internal ReadOnlySpan<byte> Categories => _categories;
    internal int TriangleCount => _materials.Length;
    internal Vector3 Min { get; }
    internal Vector3 Max { get; }
    /// <summary>
    /// Approximate memory: 12 bytes per position, 4 per index or material, 1 per category, plus
    /// 128. For example, 100 vertices and 300 indices give 1200 + 1200 + 400 + 100 + 128 = 3028.
    /// </summary>
    internal long Bytes => _positions.Length * 12L + _indices.Length * 4L
                           + _materials.Length * 4L + _categories.Length + 128;

    private LDrawPartGeometry(Vector3[] positions, uint[] indices, uint[] materials, byte[] categories,
        Vector3 min, Vector3 max)
    {
        _positions = positions; _indices = indices; _materials = materials; _categories = categories;
        Min = min; Max = max;
    }

    internal static LDrawPartGeometry Get(string partId)
    {
        // The catalog lookup runs first and its result is discarded; only then is the geometry
        // loaded.
        BrickPartCatalog.GetPart(partId);
        return GetEmbedded(partId);
    }
    internal static LDrawPartGeometry GetActor(string partId)
    {
        if (!ActorParts.Contains(partId))
            throw new ArgumentException("Unknown imported minifigure component.", nameof(partId));
        return GetEmbedded(partId);
    }

    private static LDrawPartGeometry GetEmbedded(string partId)
    {
        // Lookup and load share one lock, so each part is read at most once and concurrent callers
        // wait. Entries are never removed.
        lock (Cache)
        {
            if (Cache.TryGetValue(partId, out var cached)) return cached;
            using var stream = typeof(LDrawPartGeometry).Assembly
                .GetManifestResourceStream("ValteTor.LDraw." + partId + ".fldmesh")
                ?? throw new InvalidOperationException("The pinned LDraw geometry is missing for " + partId + ".");
            cached = Read(stream);
            Cache.Add(partId, cached);
            return cached;
        }
    }

    internal static (int PartCount, long Bytes) CacheStats
    {
        get { lock (Cache) return (Cache.Count, Cache.Values.Sum(part => part.Bytes)); }
    }

    internal static LDrawPartGeometry Read(Stream stream)
    {
        return Read(stream, MaximumVertices, MaximumIndices);
    }

    internal static LDrawPartGeometry Read(Stream stream, int maximumVertices, int maximumIndices)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen keeps the caller's stream open; GetEmbedded disposes it through its own using.
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Invalid LDraw geometry header.");
        uint vertexCount = reader.ReadUInt32();
        uint indexCount = reader.ReadUInt32();
        if (vertexCount == 0 || (long)vertexCount > maximumVertices
            || indexCount == 0 || (long)indexCount > maximumIndices || indexCount % 3 != 0)
            throw new InvalidDataException("The LDraw geometry exceeds its bounded format.");
        // Bytes expected after the 12-byte header: 4 vertices and 6 indices need 48 + 24 + 2 × 5 =
        // 82.
        long expectedLength = vertexCount * 12L + indexCount * 4L + indexCount / 3 * 5L;
        // This check runs only on seekable streams. Otherwise short data fails inside BinaryReader
        // and extra data fails at the trailing-byte check.
        if (stream.CanSeek && stream.Length - stream.Position != expectedLength)
            throw new InvalidDataException("Invalid LDraw geometry length.");
        var positions = new Vector3[(int)vertexCount];
        var indices = new uint[(int)indexCount];
        var materials = new uint[(int)(indexCount / 3)];
        var categories = new byte[(int)(indexCount / 3)];
        var min = new Vector3(float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity);
        for (int index = 0; index < positions.Length; index++)
        {
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Each coordinate must be finite and within ±64.
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)
                || Math.Max(MathF.Abs(position.X), Math.Max(MathF.Abs(position.Y), MathF.Abs(position.Z))) > 64f)
                throw new InvalidDataException("The LDraw geometry has invalid physical coordinates.");
            positions[index] = position;
            // The bounds cover every vertex, even unindexed ones; vertexCount is at least 1, so
            // they end up finite.
            min = Vector3.Min(min, position); max = Vector3.Max(max, position);
        }
        for (int index = 0; index < indices.Length; index++)
        {
            uint value = reader.ReadUInt32();
            if (value >= vertexCount) throw new InvalidDataException("Invalid LDraw geometry index.");
            indices[index] = value;
        }
        // Material values are not range-checked.
        for (int index = 0; index < materials.Length; index++) materials[index] = reader.ReadUInt32();
        for (int index = 0; index < categories.Length; index++)
        {
            byte category = reader.ReadByte();
            if (category > 1) throw new InvalidDataException("Invalid LDraw geometry category.");
            categories[index] = category;
        }
        // Tries to read one more byte to confirm the data ends exactly here.
        if (reader.BaseStream.ReadByte() != -1)
            throw new InvalidDataException("Unexpected trailing LDraw geometry data.");
        return new(positions, indices, materials, categories, min, max);
    }
}
