/*
 * Loads a binary library of city models from an override file or an embedded resource and checks
 * every part of it before use. Each model's rows are checked against the pack's parts, a SHA-256
 * row hash and fixed limits. The rows are then turned into render instances, shadow boxes and
 * optional collision boxes. TryResolve finds a model by exact ID or by its source model, and
 * RequirePlacedModels uses it to reject placed own models that cannot be found. BindPhysics pushes
 * the loaded collider definitions into the simulator, but only when at least one definition is new
 * or its row hash has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Proprietary compact Windows model and collider data.</summary>
public sealed class NativeCityModels
{
    /// <summary>
    /// Physics is null when the model has no solid boxes, and only source models may carry them.
    /// </summary>
    public sealed record Entry(RealTownPack.Model Model, CityOwnModelColliderDefinition? Physics);
    /// <summary>
    /// This limit is 16 MiB and is enforced while the input is buffered, so larger streams are
    /// rejected before they are parsed.
    /// </summary>
    public const int MaximumBytes = 16 * 1024 * 1024;
    public IReadOnlyDictionary<string, Entry> Models { get; }

    private NativeCityModels(Dictionary<string, Entry> models) => Models = models;
    /// <summary>
    /// A file at this path takes priority over the embedded resource in Load.
    /// </summary>
    public static string OverridePath => Path.Combine(AppContext.BaseDirectory, "scenes", "native-city-models.bin");

    public static NativeCityModels LoadShared(RealTownPack pack) => Load(pack);
    internal static NativeCityModels Load(RealTownPack pack)
    {
        using Stream? data = File.Exists(OverridePath)
            ? File.OpenRead(OverridePath)
            : typeof(NativeCityModels).Assembly.GetManifestResourceStream("FunCraft.NativeCityModels.bin");
        return data is null ? throw new InvalidDataException("De eigen Windows-modeldata ontbreekt.") : Read(data, pack);
    }

    public static NativeCityModels Read(Stream source, RealTownPack pack)
    {
        ArgumentNullException.ThrowIfNull(pack);
        using var stream = new MemoryStream();
        var block = new byte[8192];
        // The whole source is copied into memory in 8 KiB blocks, so the parser can finally check
        // that every byte was used.
        for (int count; (count = source.Read(block, 0, block.Length)) > 0;)
        {
            // The size check runs before each write, so a block that would push the buffer past
            // the limit is never stored.
            if (stream.Length + count > MaximumBytes) throw new InvalidDataException("Native modeldata exceeds its limit.");
            stream.Write(block, 0, count);
        }
        stream.Position = 0;
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // The stream must start with this 32-bit header value, otherwise nothing else is read.
        if (r.ReadUInt32() != 0x314F4E46) throw new InvalidDataException("Expected FNO1 native model data.");

        // This maps each part name to all pack indices that have that name, so the fallback below
        // can detect names that are duplicated in the pack.
        var packParts = pack.Parts.Select((p, i) => (p.Name, i)).GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Select(p => p.i).ToArray(), StringComparer.Ordinal);
        int partCount = Count(100000, r); var parts = new int[partCount];
        for (int i = 0; i < partCount; i++)
        {
            string name = Text(r);
            // A stored part name matches at its own index first. Otherwise it needs exactly one
            // pack part with that name, and a missing or duplicated name throws.
            if (i < pack.Parts.Count && pack.Parts[i].Name == name) parts[i] = i;
            else if (packParts.TryGetValue(name, out var matches) && matches.Length == 1) parts[i] = matches[0];
            else throw new InvalidDataException("Native model library differs or is ambiguous: " + name);
        }

        // Between 1 and 32 models are allowed, because a count of zero throws just below.
        int modelCount = Count(32, r);
        int rows = 0, physical = 0;
        if (modelCount == 0) throw new InvalidDataException("Native model data is empty.");
        var models = new Dictionary<string, Entry>(StringComparer.Ordinal);
        for (int m = 0; m < modelCount; m++)
        {
            string id = Text(r), rowHash = Text(r);
            // The ID must parse as a variant of an own-model source and must not repeat. The
            // stored hash must be exactly 64 hex characters.
            if (!(CityModelVariants.TryParse(id, out var recipe) && CityOwnModels.Is(recipe.Source) && !models.ContainsKey(id) && rowHash.Length == 64 && rowHash.All(Uri.IsHexDigit))) throw new InvalidDataException("Invalid or duplicate native model ID.");
            // Each model has at least 1 row, and all models together have at most 120000 rows.
            int rowCount = Count(65536, r); rows += rowCount;
            if (!(rowCount > 0 && rows <= 120000)) throw new InvalidDataException("Native model rows exceed their limit.");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The hash is seeded with the ID and row count. After that, every byte read through
            // Bytes or Floats is added to it, but text and counts are not.
            hash.AppendData(Encoding.UTF8.GetBytes($"funcraft-own-rows-v1|{id}|{rowCount}|"));
            // Each row has 14 floats: a part index, a colour, nine linear matrix terms and three
            // translation values. For example, row 3 starts at index 42.
            float[] values = Floats(checked(rowCount * 14));
            var instances = new RealTownPack.Instance[rowCount];
            var min = new Vector3(float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity);
            for (int i = 0; i < rowCount; i++)
            {
                int at = i * 14;
                int partIndex = (int)values[at]; uint colour = (uint)values[at + 1];
                // The part index and colour must be whole numbers stored exactly in their floats,
                // and the colour's top byte must be 2 or 3.
                if (!(partIndex >= 0 && partIndex < partCount && partIndex == values[at] && colour == values[at + 1] && colour >> 24 is 2 or 3)) throw new InvalidDataException("Invalid native model part or colour.");
                // Floats 2–4, 5–7 and 8–10 fill the matrix columns, and floats 11–13 become the
                // translation row.
                var matrix = new Matrix4x4(F(2), F(5), F(8), 0, F(3), F(6), F(9), 0, F(4), F(7), F(10), 0, F(11), F(12), F(13), 1);
                // Transforms that are nearly singular are rejected, as are any of the 12 transform
                // values outside ±1024.
                if (!(MathF.Abs(matrix.GetDeterminant()) >= 1e-12f && !values.AsSpan(at + 2, 12).ContainsAnyExceptInRange(-1024f, 1024f))) throw new InvalidDataException("Invalid native model transform.");
                instances[i] = new(parts[partIndex], colour, matrix);
                var part = pack.Parts[parts[partIndex]];
                // The three low bits of c choose min or max for X, Y and Z. For example, c = 5
                // gives (Max.X, Min.Y, Max.Z), so all 8 corners of the part's box help set the
                // model's bounds.
                for (int c = 0; c < 8; c++)
                {
                    var corner = Vector3.Transform(new((c & 1) == 0 ? part.Min.X : part.Max.X, (c & 2) == 0 ? part.Min.Y : part.Max.Y, (c & 4) == 0 ? part.Min.Z : part.Max.Z), matrix);
                    min = Vector3.Min(min, corner); max = Vector3.Max(max, corner);
                }

                float F(int k) => values[at + k];
            }
            // Visibility needs exactly one byte per row, and each byte must be a value from 0 to
            // 3.
            int partRows = Count(rowCount, r); if (partRows != rowCount) throw new InvalidDataException("Missing native part visibility.");
            byte[] visibility = Bytes(partRows); if (visibility.Any(f => f > 3)) throw new InvalidDataException("Invalid native part visibility.");
            // Boxes are stored as min xyz followed by max xyz. This allows at most 8192 shadow
            // boxes and 4096 solid boxes per model.
            var shadow = Floats(Count(49152, r)); var solid = Floats(Count(24576, r));
            if (!(shadow.Length % 6 == 0 && solid.Length % 6 == 0)) throw new InvalidDataException("Incomplete native model boxes.");
            // When present, there is one 32-bit row index per solid box. The value −1 is accepted
            // alongside real row indices.
            int colliderParts = Count(4096, r); int[]? colliderPartRows = null;
            if (colliderParts > 0)
            {
                byte[] partBytes = Bytes(colliderParts * 4);
                colliderPartRows = new int[colliderParts];
                Buffer.BlockCopy(partBytes, 0, colliderPartRows, 0, partBytes.Length);
                if (!(colliderParts == solid.Length / 6 && colliderPartRows.All(n => n is >= -1 && n < rowCount))) throw new InvalidDataException("Invalid native collider part address.");
            }
            // The hash now covers rows, visibility, both box lists and collider row indices, so a
            // change to any of them fails this comparison.
            string actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actual, rowHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Native model row hash differs: " + id);
            var shadowBoxes = new (Vector3, Vector3)[shadow.Length / 6];
            var collisionBoxes = new CityOwnModelColliderBox[solid.Length / 6];
            Push(shadow, false);
            Push(solid, true);
            physical += collisionBoxes.Length;
            // This limit counts collision boxes across all models together, not per model.
            if (physical > 4096) throw new InvalidDataException("Too many native collision boxes.");
            if (collisionBoxes.Length > 0 && id != recipe.Source) throw new InvalidDataException("Collider definitions belong to source models.");
            // Footprint is the X and Z extent of the transformed part boxes, and Height is the Y
            // extent.
            var model = new RealTownPack.Model() { Id = id, Instances = instances, Visibility = visibility, ShadowBoxes = shadowBoxes, Footprint = new(max.X - min.X, max.Z - min.Z), Height = max.Y - min.Y };
            models.Add(id, new(model, collisionBoxes.Length == 0 ? null : new CityOwnModelColliderDefinition(id, rowCount, actual, collisionBoxes, colliderPartRows)));

            // Each read must return exactly n bytes, and the bytes also feed this model's running
            // hash.
            byte[] Bytes(int n) { byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); hash.AppendData(b); return b; }
            float[] Floats(int n)
            {
                byte[] b = Bytes(checked(n * 4));
                var values = new float[n]; Buffer.BlockCopy(b, 0, values, 0, b.Length);
                if (values.Any(v => !float.IsFinite(v))) throw new InvalidDataException("Non-finite native model data.");
                return values;
            }
            void Push(float[] data, bool solid)
            {
                for (int a = 0; a < data.Length; a += 6)
                {
                    var min = new Vector3(data[a], data[a + 1], data[a + 2]); var max = new Vector3(data[a + 3], data[a + 4], data[a + 5]);
                    // Shadow boxes may be flat on any axis, while solid boxes need a positive size
                    // on all three axes.
                    if (!(min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z && (!solid || (min.X < max.X && min.Y < max.Y && min.Z < max.Z)))) throw new InvalidDataException("Invalid native model box.");
                    if (solid) collisionBoxes[a / 6] = new(min, max); else shadowBoxes[a / 6] = (min, max);
                }
            }
        }
        // Any bytes left after the last model mean the layout did not match, so the data is
        // rejected.
        if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected native model trailing data.");
        return new(models);
    }

    /// <summary>
    /// An exact ID match returns mirror false. Otherwise a parsed variant falls back to its source
    /// model and reports whether it is mirrored.
    /// </summary>
    public bool TryResolve(string id, out Entry entry, out bool mirror)
    {
        mirror = false;
        if (Models.TryGetValue(id, out entry)) return true;
        if (!CityModelVariants.TryParse(id, out var recipe) || !Models.TryGetValue(recipe.Source, out entry)) return false;
        mirror = recipe.Mirrored; return true;
    }

    /// <summary>Rejects placed own models that are missing from this bundle.</summary>
    internal void RequirePlacedModels(IEnumerable<string> ids)
    {
        // Only IDs whose source is an own model are checked, so other placed IDs pass without a
        // lookup.
        foreach (string id in ids)
            if (CityOwnModels.Is(CityModelVariants.SourceOf(id)) && !TryResolve(id, out _, out _))
                throw new InvalidDataException("Een geplaatst eigen model ontbreekt in de Windows-modeldata: " + id);
    }

    /// <summary>Loads validated proprietary collision definitions into the simulator.</summary>
    internal bool BindPhysics(Simulation sim, out string? error)
    {
        error = null;
        var definitions = Models.Values.Where(m => m.Physics is not null).Select(m => m.Physics!).ToArray();
        // When there are no collider definitions, the simulator is not queried at all.
        if (definitions.Length == 0) return true;
        CityOwnModelColliderState state = sim.CityOwnModelCollidersState();
        if (!state.Ok) { error = state.Message; return false; }
        var next = state.Models.ToDictionary(m => m.Id, StringComparer.Ordinal);
        bool changed = false;
        foreach (CityOwnModelColliderDefinition definition in definitions)
        {
            // A definition counts as a change only when its ID is new or its row hash differs.
            // Either way, it replaces the existing entry.
            if (!next.TryGetValue(definition.Id, out CityOwnModelColliderDefinition? existing) || existing.RowsSha256 != definition.RowsSha256) changed = true;
            next[definition.Id] = definition;
        }
        if (!changed) return true;
        // The request reuses the token, revision and instances from the state that was just read,
        // and sends every definition sorted by ID.
        CityOwnModelColliderState result = sim.ApplyCityOwnModelColliders(new CityOwnModelColliderRequest(state.WorldToken, state.Revision, state.Instances, next.Values.OrderBy(m => m.Id, StringComparer.Ordinal).ToArray()));
        error = result.Ok ? null : result.Message;
        return result.Ok;
    }

    private static int Count(int max, BinaryReader r)
    {
        // Counts above int.MaxValue throw an OverflowException before the limit check runs.
        int count = checked((int)r.ReadUInt32());
        if (count > max) throw new InvalidDataException("Native model count exceeds its limit.");
        return count;
    }
    private static string Text(BinaryReader r)
    {
        // Text is a 16-bit byte length from 1 to 256, followed by that many UTF-8 bytes.
        int count = r.ReadUInt16();
        if (!(count > 0 && count <= 256)) throw new InvalidDataException("Invalid native model text.");
        byte[] value = r.ReadBytes(count);
        if (value.Length != count) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(value);
    }
}
