/*
 * Keeps a planetary mesh in memory as one Deflate-compressed byte array, next to an uncompressed
 * anchor, element counts and flags. The constructor writes vertices, indices, brick studs and
 * brick objects in that order. Matches compares new input against the stored copy by decompressing
 * it as a stream, and Decode rebuilds a BrowserPlanetaryMesh from it. Both read the sections in
 * the same order the constructor wrote them, so all three must change together. Each thread reuses
 * one MemoryStream for compression.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace ValteTor.Common.Browser;

internal sealed class CachedPlanetaryMesh
{
    public string Key { get; }
    public long Version { get; }
    /// <summary>
    /// Every float and uint takes 4 bytes, and a missing brick array is stored as -1, so it is
    /// clamped to 0. Example: 300 vertex floats, 90 indices and no bricks give 390 * 4 = 1560
    /// bytes.
    /// </summary>
    public long RawBytes => ((long)_vertexFloats + _indices + Math.Max(0, _brickStudFloats) + Math.Max(0, _brickObjectFloats)) * 4L;
    public int RetainedBytes => _compressed.Length;

    public CachedPlanetaryMesh(string key, long version, double[] anchor, float[] vertices, uint[] indices, bool blend, float[]? brickStuds = null, float[]? brickObjects = null, int groundStudStart = 0, int groundStudCount = 0)
    {
        Key = key;
        Version = version;
        // The anchor is copied, so later changes to the caller's array cannot change what Matches
        // compares against.
        _anchor = (double[])anchor.Clone();
        _groundStudStart = groundStudStart;
        _groundStudCount = groundStudCount;
        _vertexFloats = vertices.Length;
        _indices = indices.Length;
        _blend = blend;
        // -1 marks an absent array, so Decode can return null rather than an empty array. Matches,
        // however, treats null and empty the same.
        _brickStudFloats = brickStuds is null ? -1 : brickStuds.Length;
        _brickObjectFloats = brickObjects is null ? -1 : brickObjects.Length;
        // The stream is thread-static, so threads never share it. Truncating it clears the
        // previous mesh's bytes while keeping its buffer.
        var compressed = _compressing ??= new MemoryStream();
        compressed.SetLength(0);
        // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, which
        // writes the final block. ToArray must therefore run after this block ends.
        using (var zip = new DeflateStream(compressed, CompressionLevel.Fastest, true))
        {
            zip.Write(MemoryMarshal.AsBytes(vertices.AsSpan()));
            zip.Write(MemoryMarshal.AsBytes(indices.AsSpan()));
            if (brickStuds is not null) zip.Write(MemoryMarshal.AsBytes(brickStuds.AsSpan()));
            if (brickObjects is not null) zip.Write(MemoryMarshal.AsBytes(brickObjects.AsSpan()));
        }
        _compressed = compressed.ToArray();
        // A buffer that grew past 2 MiB is dropped, so the thread does not hold it. The next
        // construction allocates a new stream.
        if (compressed.Capacity > MaximumKeptStreamBytes) _compressing = null;
    }

    public bool Matches(double[] anchor, float[] vertices, uint[] indices, bool blend, float[]? brickStuds = null, float[]? brickObjects = null, int groundStudStart = 0, int groundStudCount = 0)
    {
        // Counts, flags and the anchor are checked first, so most mismatches cost no
        // decompression.
        if (_blend != blend || _groundStudStart != groundStudStart || _groundStudCount != groundStudCount || vertices.Length != _vertexFloats || indices.Length != _indices || !_anchor.AsSpan().SequenceEqual(anchor) || (Math.Max(0, _brickStudFloats) != (brickStuds?.Length ?? 0)) || (Math.Max(0, _brickObjectFloats) != (brickObjects?.Length ?? 0))) return false;
        using var source = new MemoryStream(_compressed, false);
        using var decoder = new DeflateStream(source, CompressionMode.Decompress);
        // One 8 KiB stack buffer is shared by the helpers for every section.
        Span<byte> scratch = stackalloc byte[8192];
        // The final check makes sure the stored data holds no bytes beyond the input.
        return EqualFloats(decoder, vertices, scratch)
            && EqualBytes(decoder, MemoryMarshal.AsBytes(indices.AsSpan()), scratch)
            && EqualFloats(decoder, brickStuds ?? [], scratch)
            && EqualFloats(decoder, brickObjects ?? [], scratch)
            && decoder.ReadByte() == -1;
    }

    /// <summary>
    /// Reads and compares in chunks of at most 2048 floats (8192 / 4). Example: 5000 floats are
    /// read as 2048, 2048 and 904. ReadExactly throws rather than returning false if the stream
    /// ends early.
    /// </summary>
    private static bool EqualFloats(Stream decoder, ReadOnlySpan<float> expected, Span<byte> scratch)
    {
        while (!expected.IsEmpty)
        {
            var count = Math.Min(expected.Length, scratch.Length / 4);
            var bytes = scratch[..(count * 4)];
            decoder.ReadExactly(bytes);
            if (!MemoryMarshal.Cast<byte, float>(bytes).SequenceEqual(expected[..count])) return false;
            expected = expected[count..];
        }
        return true;
    }

    /// <summary>
    /// Same loop over raw bytes, with chunks of up to the full 8192 bytes. It is used for the index
    /// data.
    /// </summary>
    private static bool EqualBytes(Stream decoder, ReadOnlySpan<byte> expected, Span<byte> scratch)
    {
        while (!expected.IsEmpty)
        {
            var bytes = scratch[..Math.Min(expected.Length, scratch.Length)];
            decoder.ReadExactly(bytes);
            if (!bytes.SequenceEqual(expected[..bytes.Length])) return false;
            expected = expected[bytes.Length..];
        }
        return true;
    }

    /// <summary>
    /// Arrays are sized from the recorded counts. A -1 brick count yields null, which matches what
    /// the constructor received.
    /// </summary>
    public BrowserPlanetaryMesh Decode()
    {
        var vertices = new float[_vertexFloats];
        var indices = new uint[_indices];
        var brickStuds = _brickStudFloats < 0 ? null : new float[_brickStudFloats];
        var brickObjects = _brickObjectFloats < 0 ? null : new float[_brickObjectFloats];
        using var source = new MemoryStream(_compressed, false);
        using var decoder = new DeflateStream(source, CompressionMode.Decompress);
        decoder.ReadExactly(MemoryMarshal.AsBytes(vertices.AsSpan()));
        decoder.ReadExactly(MemoryMarshal.AsBytes(indices.AsSpan()));
        if (brickStuds is not null) decoder.ReadExactly(MemoryMarshal.AsBytes(brickStuds.AsSpan()));
        if (brickObjects is not null) decoder.ReadExactly(MemoryMarshal.AsBytes(brickObjects.AsSpan()));
        // Leftover data means the stored bytes do not fit the recorded counts.
        if (decoder.ReadByte() != -1) throw new InvalidDataException("Onverwachte opgeslagen planeetgeometrie.");
        // The anchor is copied again, so the returned mesh cannot alter the cached one.
        return new BrowserPlanetaryMesh(Key, Version, (double[])_anchor.Clone(), vertices, indices, _blend, false)
        {
            BrickStuds = brickStuds,
            BrickObjects = brickObjects,
            GroundStudStart = _groundStudStart,
            GroundStudCount = _groundStudCount
        };
    }

    private readonly byte[] _compressed;
    private readonly double[] _anchor;
    private readonly int _vertexFloats;
    private readonly int _indices;
    private readonly int _brickStudFloats;
    private readonly int _brickObjectFloats;
    private readonly int _groundStudStart;
    private readonly int _groundStudCount;
    private readonly bool _blend;
    /// <summary>
    /// 2 MiB threshold for keeping the per-thread compression stream.
    /// </summary>
    private const int MaximumKeptStreamBytes = 2 * 1024 * 1024;
    [ThreadStatic] private static MemoryStream? _compressing;
}
