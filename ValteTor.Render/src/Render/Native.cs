/*
 * Loads a JSON catalogue of geometry profiles, then reads each profile's binary payload after
 * checking its size and SHA-256, and parses it into shell quad levels or surface vertex and
 * triangle arrays. The catalogue supplies the expected model name and counts, and each parser
 * checks these against the payload's own header. The ground-stud mesh type moves one index range
 * of a mesh into a deflate-compressed copy, and it thins meshes using hashed grid cells. The
 * remaining helpers size post-processing buffers, compute depth-of-field blur, and load named
 * shader sources from disk or embedded resources.
 */
using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Mat = System.Numerics.Matrix4x4;
namespace ValteTor.Render;
internal sealed class NativeGeometryCatalogue
{
    /// <summary>
    /// Upper limit on one profile payload (24 MiB). Both the catalogue entry's declared size and
    /// the stream actually read must stay within it.
    /// </summary>
    public const int MaximumRawBytes = 24 * 1024 * 1024;
    public string BankHash { get; private init; }
    public Dictionary<string, NativeGeometryProfile> Surfaces { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, NativeGeometryProfile> Shells { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Reads Length, so the stream must be seekable. Only the bank hash is stored on the result.
    /// The index hash is used only to check that every profile entry names the same source index.
    /// </summary>
    internal static NativeGeometryCatalogue Read(Stream stream)
    {
        // Null or any length other than 64 fails. Uri.IsHexDigit accepts both upper- and
        // lower-case hex.
        static bool IsSha256(string? text) => text?.Length == 64 && text.All(Uri.IsHexDigit);
        if (stream.Length > 64L * 1024) throw new InvalidDataException("Native profile catalogue too large.");
        using JsonDocument d = JsonDocument.Parse(stream);
        JsonElement r = d.RootElement;
        if (r.GetProperty("format").GetString() != "funcraft-native-profiles-v1") throw new InvalidDataException("Unknown native profile format.");
        string bank = r.GetProperty("sourceBankSha256").GetString() ?? "", index = r.GetProperty("sourceIndexSha256").GetString() ?? "";
        if (!IsSha256(bank) || !IsSha256(index)) throw new InvalidDataException("Native profile source identity missing.");
        NativeGeometryCatalogue output = new() { BankHash = bank };
        JsonElement profiles = r.GetProperty("profiles");
        // The limit of 16 covers surface and shell entries together.
        if (profiles.GetArrayLength() > 16) throw new InvalidDataException("Too many geometry profiles.");
        foreach (JsonElement x in profiles.EnumerateArray())
        {
            string model = x.GetProperty("model").GetString() ?? "", kind = x.GetProperty("kind").GetString() ?? "", file = x.GetProperty("file").GetString() ?? "", sha = x.GetProperty("sha256").GetString() ?? "";
            // The model may only contain ASCII letters, digits, '-' and '_'. The file path must
            // match exactly: for example, shell model "tower" needs
            // "realtown/shell-profiles/tower-high-r1.bin", and surface model "tower" needs
            // "realtown/surface-profiles/tower-surface-r1.bin".
            if (string.IsNullOrEmpty(model) || model.Length > 96 || model.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') || (kind != "surface" && kind != "shell") || !IsSha256(sha) || x.GetProperty("sourceIndexSha256").GetString() != index || file != $"realtown/{kind}-profiles/{model}-{(kind == "surface" ? "surface" : "high")}-r1.bin") throw new InvalidDataException("Invalid geometry profile identity/path.");
            int bytes = x.GetProperty("bytes").GetInt32(), sourceRows = x.GetProperty("sourceRows").GetInt32();
            if (bytes < 16 || bytes > MaximumRawBytes || sourceRows is < 1 or > 8192) throw new InvalidDataException("Invalid geometry profile bounds.");
            // Vertex and triangle counts are read only for surfaces. Shell entries store zero for
            // both.
            int vertices = kind == "surface" ? x.GetProperty("vertices").GetInt32() : 0, triangles = kind == "surface" ? x.GetProperty("triangles").GetInt32() : 0;
            if (kind == "surface" && (vertices is < 3 or > 650000 || triangles is < 1 or > 400000)) throw new InvalidDataException("Invalid surface profile counts.");
            NativeGeometryProfile p = new(model, kind, file, bytes, sha, sourceRows, x.GetProperty("sourceInstanceSignature").GetUInt32(), vertices, triangles, x.GetProperty("enabled").GetBoolean());
            // Duplicates are detected separately for each kind, so one model can have both a
            // surface entry and a shell entry.
            if (!(kind == "surface" ? output.Surfaces : output.Shells).TryAdd(model, p)) throw new InvalidDataException("Duplicate geometry profile.");
        }
        return output;
    }
    internal static byte[] Geometry(Stream stream, NativeGeometryProfile profile)
    {
        // The stream length must equal the declared byte count exactly, and ReadExactly then fills
        // the whole buffer.
        if (stream.Length != profile.Bytes || stream.Length > MaximumRawBytes) throw new InvalidDataException("Profile geometry size differs.");
        byte[] bytes = new byte[profile.Bytes]; stream.ReadExactly(bytes);
        // Convert.ToHexString produces upper-case hex, so the comparison ignores case to accept
        // catalogue hashes in lower case.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(profile.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Profile geometry hash differs.");
        return bytes;
    }
    /// <summary>
    /// Layout: magic, version 1, UTF-8 model name, an optional level count, then for each level the
    /// origin, the cell size, a quad count and 16-byte quads. The embedded name must equal the
    /// profile's model.
    /// </summary>
    internal static RealTownPack.Model[] ShellLevels(byte[] bytes, NativeGeometryProfile p)
    {
        static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
        using MemoryStream m = new(bytes, false);
        using BinaryReader r = new(m, Encoding.UTF8); uint magic = r.ReadUInt32();
        // Two magic values are accepted. Only the second is followed by a level-count byte; the
        // first implies a single level.
        if (magic is not (0x31485446u or 0x32485446u) || r.ReadUInt32() != 1)
            throw new InvalidDataException("Unknown optional shell format.");
        int nameLength = r.ReadUInt16(); if (nameLength is < 1 or > 96 || Encoding.UTF8.GetString(r.ReadBytes(nameLength)) != p.Model) throw new InvalidDataException("Optional shell model differs.");
        int levels = magic == 0x32485446u ? r.ReadByte() : 1;
        if (levels is < 1 or > 3) throw new InvalidDataException("Too many optional shell levels.");
        RealTownPack.Model[] models = new RealTownPack.Model[levels];
        for (int level = 0; level < levels; level++)
        {
        // The checked cast makes a count above int.MaxValue throw OverflowException rather than
        // InvalidDataException.
        Vector3 origin = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), cell = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); int count = checked((int)r.ReadUInt32());
        // Each quad takes 16 bytes (1 + 5×2 + 4 + 1), so 1000 quads need 16000 bytes still unread.
        // This is checked before the array is allocated, so an oversized count fails without
        // allocating.
        if (count < 0 || count > 400000 ||
                !Finite(origin) || !Finite(cell) || cell.X <= 0 || cell.Y <= 0 || cell.Z <= 0 || MathF.Max(cell.X, MathF.Max(cell.Y, cell.Z)) > 16 || m.Position + (long)count * 16 > bytes.Length) throw new InvalidDataException("Invalid optional shell dimensions.");
        RealTownPack.ShellQuad[] values = new RealTownPack.ShellQuad[count];
        for (int i = 0; i < count; i++)
        {
            byte face = r.ReadByte(); if (face > 5) throw new InvalidDataException("Invalid optional shell face.");
            // Arguments are passed in read order: face, five ushorts, a uint, then a byte.
            values[i] = new(face, r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt32(), r.ReadByte());
        }
        models[level] = new() { Id = p.Model, Shell = values, ShellOrigin = origin, ShellCell = cell };
        }
        // Runs after every level has been read, so any leftover byte rejects the whole payload.
        if (m.Position != m.Length) throw new InvalidDataException("Trailing optional shell bytes.");
        return models;
    }
}
/// <summary>
/// Opaque and Glass are flat triangle index lists, three entries per triangle, that point into the
/// shared per-vertex arrays.
/// </summary>
internal sealed record NativeSurfaceGeometry(Vector3[] Positions, Vector3[] Normals, uint[] Colours, byte[] Light, uint[] Opaque, uint[] Glass)
{
    /// <summary>
    /// Layout: magic, name, source row count, vertex count, triangle count, then 32-byte vertices
    /// and 12-byte triangles. The name, rows and both counts must match the profile.
    /// </summary>
    internal static NativeSurfaceGeometry Read(byte[] bytes, NativeGeometryProfile profile)
    {
        static bool Finite(Vector3 u) => float.IsFinite(u.X) && float.IsFinite(u.Y) && float.IsFinite(u.Z);
        using MemoryStream m = new(bytes, false); using BinaryReader r = new(m, Encoding.UTF8);
        if (r.ReadUInt32() != 0x314C5346u) throw new InvalidDataException("Unknown surface profile geometry.");
        int nameLength = r.ReadUInt16(); if (nameLength is < 1 or > 96) throw new InvalidDataException("Invalid surface model name.");
        if (Encoding.UTF8.GetString(r.ReadBytes(nameLength)) != profile.Model || r.ReadUInt32() != profile.SourceRows) throw new InvalidDataException("Surface profile model differs.");
        int vertices = checked((int)r.ReadUInt32()), triangles = checked((int)r.ReadUInt32());
        // The remaining length must match exactly. For example, 3 vertices and 1 triangle need
        // 3×32 + 12 = 108 bytes after the header.
        if (vertices != profile.Vertices || triangles != profile.Triangles || vertices is < 3 or > 650000 || triangles is < 1 or > 400000 || m.Position + (long)vertices * 32 + (long)triangles * 12 != bytes.Length) throw new InvalidDataException("Surface profile dimensions differ.");
        Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices]; uint[] colors = new uint[vertices]; byte[] light = new byte[vertices];
        for (int i = 0; i < vertices; i++)
        {
            positions[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); normals[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Each vertex is 12 bytes of position, 12 of normal, 4 of colour, 1 light byte and 3
            // skipped bytes, giving 32.
            colors[i] = r.ReadUInt32(); light[i] = r.ReadByte(); r.ReadBytes(3);
            // Every axis of the position must lie within ±4096, the normal's length must be within
            // 0.01 of 1, and the colour's top byte must be 2 or 3.
            if (!Finite(positions[i]) || MathF.Max(MathF.Abs(positions[i].X), MathF.Max(MathF.Abs(positions[i].Y), MathF.Abs(positions[i].Z))) > 4096 || !Finite(normals[i]) || MathF.Abs(normals[i].Length() - 1) > .01f || colors[i] >> 24 is not (2 or 3)) throw new InvalidDataException("Invalid surface vertex.");
        }
        List<uint> opaque = [], glass = [];
        for (int i = 0; i < triangles; i++)
        {
            uint a = r.ReadUInt32(), b = r.ReadUInt32(), c = r.ReadUInt32();
            // All three corners must share one colour, so corner a alone decides the triangle's
            // class.
            if (a >= vertices || b >= vertices || c >= vertices || colors[a] != colors[b] || colors[a] != colors[c]) throw new InvalidDataException("Invalid surface triangle.");
            // A top colour byte of 3 sends the triangle to the glass list; 2 sends it to the
            // opaque list.
            var output = colors[a] >> 24 == 3 ? glass : opaque;
            output.Add(a); output.Add(b); output.Add(c);
        }
        return new(positions, normals, colors, light, [.. opaque], [.. glass]);
    }
}
/// <summary>
/// Holds a sub-mesh as deflate-compressed bytes. Only the vertex and index counts are kept in
/// memory so that Decode can size its buffers.
/// </summary>
internal sealed class NativeGroundStudMesh
{
    private readonly byte[] _bytes;
    private readonly int _vertices, _indices;
    public int RetainedBytes => _bytes.Length;
    /// <summary>
    /// Vertex bytes are written first, then index bytes. leaveOpen keeps m alive after the deflate
    /// stream is disposed, and that disposal flushes the data before ToArray.
    /// </summary>
    private NativeGroundStudMesh(Vertex[] vertices, uint[] indices)
    {
        _vertices = vertices.Length; _indices = indices.Length;
        using MemoryStream m = new();
        using (System.IO.Compression.DeflateStream d = new(m, System.IO.Compression.CompressionLevel.Fastest, true))
        {
            d.Write(MemoryMarshal.AsBytes(vertices.AsSpan())); d.Write(MemoryMarshal.AsBytes(indices.AsSpan()));
        }
        _bytes = m.ToArray();
    }
    /// <summary>
    /// Indices in [start, start+count) form the stud mesh and all other indices form the terrain.
    /// Each side gets its own compact vertex list, so a vertex used by both sides is copied into
    /// each. For example, indices [0,1,2, 2,1,3] with start 3 and count 3 give terrain vertices
    /// v0,v1,v2 and stud vertices v2,v1,v3, each side with indices [0,1,2].
    /// </summary>
    internal static (Vertex[] Terrain, uint[] TerrainIndices, NativeGroundStudMesh? Studs) Split(Vertex[] vertices, uint[] indices, int start, int count)
    {
        if (start < 0 || count < 0 || count % 3 != 0 || start % 3 != 0 || (long)start + count > indices.Length) throw new ArgumentException("Invalid native ground-stud index range.");
        List<Vertex> terrain = [], studs = [];
        uint[] terrainIndices = new uint[indices.Length - count];
        uint[] studIndices = new uint[count];
        Dictionary<uint, uint> terrainMap = [], studMap = [];
        int terrainCount = 0, studCount = 0;
        for (int i = 0; i < indices.Length; i++)
        {
            uint source = indices[i]; if (source >= vertices.Length) throw new ArgumentException("Invalid native ground-stud vertex address.");
            bool isStud = i >= start && i < start + count; var map = isStud ? studMap : terrainMap; var output = isStud ? studs : terrain;
            // The first use of a source vertex appends it and records its new position. Later uses
            // of the same vertex reuse that position.
            if (!map.TryGetValue(source, out uint mapped)) { mapped = (uint)output.Count; map.Add(source, mapped); output.Add(vertices[source]); }
            if (isStud) studIndices[studCount++] = mapped; else terrainIndices[terrainCount++] = mapped;
        }
        // An empty range yields no stud mesh at all (null).
        return (terrain.ToArray(), terrainIndices, count == 0 ? null : new(studs.ToArray(), studIndices));
    }
    /// <summary>
    /// Undoes the constructor: fills exactly the recorded vertex and index counts, then requires
    /// the compressed stream to be exhausted.
    /// </summary>
    internal (Vertex[] Vertices, uint[] Indices) Decode()
    {
        Vertex[] vertices = new Vertex[_vertices]; uint[] indices = new uint[_indices];
        using MemoryStream input = new(_bytes, false); using System.IO.Compression.DeflateStream d = new(input, System.IO.Compression.CompressionMode.Decompress);
        d.ReadExactly(MemoryMarshal.AsBytes(vertices.AsSpan())); d.ReadExactly(MemoryMarshal.AsBytes(indices.AsSpan()));
        if (d.ReadByte() != -1) throw new InvalidDataException("Unexpected native ground-stud data.");
        return (vertices, indices);
    }
    /// <summary>
    /// Mixes the cell coordinates with wrapping integer arithmetic, then divides the final unsigned
    /// 32-bit value by 2^32 to get a number in [0,1). The cell is kept when that number is below
    /// 0.3, so the same cell always gives the same answer.
    /// </summary>
    internal static bool MosaicCellKept(int x, int z) { int h = x * 73856093 ^ z * 19349663, y = (h ^ (int)((uint)h >> 13)) * 1274126177; return ((uint)(y ^ (int)((uint)y >> 16))) / 4294967296d < .3; }
    /// <summary>
    /// Decides per triangle, using its centroid shifted by origin. The triangle must first pass the
    /// unit-cell test above, then a hash of its half-unit sub-cell must have a clear low bit. Kept
    /// vertices are renumbered compactly. The index count is assumed to be a multiple of three.
    /// </summary>
    internal static (Vertex[] Vertices, uint[] Indices) Mosaic(Vertex[] vertices, uint[] indices, Vector3 origin)
    {
        List<Vertex> output = []; List<uint> outputIndices = [];
        Dictionary<uint, uint> map = [];
        for (int i = 0; i < indices.Length; i += 3)
        {
            Vector3 centre = (vertices[indices[i]].Pos + vertices[indices[i + 1]].Pos + vertices[indices[i + 2]].Pos) / 3 + origin;
            int cx = (int)MathF.Floor(centre.X), cz = (int)MathF.Floor(centre.Z);
            if (!MosaicCellKept(cx, cz)) continue;
            int qx = (int)MathF.Floor(centre.X * 2), qz = (int)MathF.Floor(centre.Z * 2);
            // The qz product is computed in long and then truncated to int before the XOR.
            int h = qx * 83492791 ^ (int)(qz * 2971215073L), v = (h ^ (int)((uint)h >> 13)) * 1274126177;
            if (((v ^ (int)((uint)v >> 16)) & 1) != 0) continue;
            for (int j = 0; j < 3; j++)
            {
                uint source = indices[i + j]; if (!map.TryGetValue(source, out uint idx)) { idx = (uint)output.Count; map.Add(source, idx); output.Add(vertices[source]); }
                outputIndices.Add(idx);
            }
        }
        return (output.ToArray(), outputIndices.ToArray());
    }
}
internal static class NativePostProcessing
{
    public const long MaximumWorkingBytes = 64L * 1024 * 1024;
    public const long PreviewMultisampleBytes = 256L * 1024 * 1024;
    public const long NormalMultisampleBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Budgets 8 bytes per pixel for each sample. Quality 2 or higher tries 4 samples before 2;
    /// lower quality tries 2 first, and 4 is then tried only after 2 has already failed. For
    /// example, 1920×1080 at 4 samples needs 66,355,200 bytes, which fits within the 64 MiB normal
    /// limit.
    /// </summary>
    public static int Samples(int width, int height, int quality, bool preview)
    {
        if (width <= 0 || height <= 0 || quality <= 0) return 1;
        long limit = preview ? PreviewMultisampleBytes : NormalMultisampleBytes;
        foreach (int candidate in quality >= 2 ? new[] { 4, 2 } : new[] { 2, 4 })
        {
            if ((long)width * height * 8 * candidate <= limit) return candidate;
        }
        return 1;
    }
    /// <summary>
    /// Adds up several buffers: a full-size buffer at 4 bytes per pixel, a full- or half-size
    /// buffer at 8, half- and eighth-size buffers at 4, 4 extra bytes, and a bloom buffer at
    /// quality 3 with 8 bytes per pixel.
    /// </summary>
    public static long WorkingBytes(int width, int height, bool half)
    {
        if (width <= 0 || height <= 0) return 0;
        long full = (long)width * height * 4L;
        long w = half ? Math.Max(1, width / 2) : width, h = half ? Math.Max(1, height / 2) : height;
        var bloom = BloomSize(width, height, 3);
        return full + w * h * 8 + (long)Math.Max(1, width / 2) * Math.Max(1, height / 2) * 4 + (long)Math.Max(1, width / 8) * Math.Max(1, height / 8) * 4 + 4 + (long)bloom.Width * bloom.Height * 8;
    }
    /// <summary>
    /// Quality is clamped to 0–3 and selects a cap on the longer side, and the scale never exceeds
    /// a quarter. For example, 1920×1080 at quality 3 gives 480×270, while quality 0 gives 256×144.
    /// </summary>
    public static (int Width, int Height) BloomSize(int width, int height, int quality)
    {
        double cap = new[] { 256.0, 512, 768, 1024 }[Math.Clamp(quality, 0, 3)];
        double scale = Math.Min(.25, cap / Math.Max(1, Math.Max(width, height)));
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }
    public static float SignedBlur(float depth, float focus, float near = 0.45f, float band = .04f, float width = .32f)
    {
        if (!float.IsFinite(depth) || !float.IsFinite(focus) || depth <= 0 || focus <= 0) return 0;
        // This is the depth offset relative to the sample's own depth. Points nearer than focus
        // give a negative value, which is then damped by near.
        float c = (depth - focus) / depth;
        if (c < 0) c *= near; float x = MathF.Max(0, MathF.Abs(c) - band) / MathF.Max(.001f, width);
        // After the dead band, x/(1+x) maps the offset into [0,1), and a smoothstep shapes it. For
        // example, depth 2 and focus 1 give c = 0.5, x ≈ 1.44, t ≈ 0.59, and a result of about
        // 0.63.
        return MathF.Sign(c) * (x / (1 + x)) * (x / (1 + x)) * (3 - 2 * (x / (1 + x)));
    }
    /// <summary>
    /// Depth is clamped to [0,1]. In the normal case 0 maps to near and 1 maps to far; the reversed
    /// case maps 0 to far and 1 to near. The denominator is floored at 1e-8.
    /// </summary>
    public static float LinearDepth(float depth, float near, float far, bool reversed = false)
        => near * far / MathF.Max(1e-8f, reversed ? near + Math.Clamp(depth, 0, 1) * (far - near) : far - Math.Clamp(depth, 0, 1) * (far - near));
    /// <summary>
    /// Rises across zoom 0.15–0.6 and then falls to a tenth across 0.5–0.85, so a zoom of 1 gives
    /// 0.1.
    /// </summary>
    public static float FocusStrength(float zoom) => Smooth(.15f, .6f, zoom) * (1 - .9f * Smooth(.5f, .85f, zoom));
    static float Smooth(float a, float b, float x) { x = Math.Clamp((x - a) / (b - a), 0, 1); return x * x * (3 - 2 * x); }
}
internal static class NativeShaderSources
{
    /// <summary>
    /// Accepts only three names. A file under the base directory's shaders folder is preferred;
    /// otherwise the embedded resource with the "FunCraft." prefix is used, and any source over 64
    /// KiB is rejected.
    /// </summary>
    public static string Read(string name)
    {
        if (name is not ("NativeGround.hlsl" or "NativePost.hlsl" or "NativeClouds.hlsl")) throw new ArgumentException("Unknown native shader.");
        string path = Path.Combine(AppContext.BaseDirectory, "shaders", name);
        using Stream source = File.Exists(path) ? File.OpenRead(path) : typeof(NativeShaderSources).Assembly.GetManifestResourceStream("FunCraft." + name) ?? throw new InvalidDataException("Native shader unavailable: " + name);
        if (source.Length > 64 * 1024) throw new InvalidDataException("Native shader exceeds its bound.");
        using StreamReader reader = new(source); return reader.ReadToEnd();
    }
}
