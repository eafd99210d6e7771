/*
 * Builds, refreshes, packs and draws a GPU layer for the town sets placed in the world, alongside
 * the renderer's shared town batches. PreparePlacedTownSets rebuilds the layer only when the
 * world, placement revision, seed, model revision or palette revision changes. It groups part
 * instances into batches that either reuse geometry in the shared town buffers or append their
 * own, then creates vertex, index, instance and shadow-box buffers. UpdatePlacedTownParts turns
 * removed parts into hidden slots, PackPlacedTownSets recomputes levels and occlusion and uploads
 * the visible instances, and DrawPlacedTownSets switches between own and shared buffers per batch.
 * RealTownViewStats reports costs for the main town layer.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Vortice;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;
using ValteTor.Common;
using ValteTor.Core;
using Color = Vortice.Mathematics.Color;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// The world is held through a weak reference, so a collected world fails TryGetTarget and
    /// forces a rebuild even when every revision still matches.
    /// </summary>
    void PreparePlacedTownSets(Simulation sim)
    {
        int revision = sim.World.PlacedTownSetRevision;
        NativeCityVariantColours current = NativeCityVariantColours.Current;
        if (_townPlacedWorld.TryGetTarget(out World? world)
            && ReferenceEquals(world, sim.World)
            && revision == _townPlacedRevision
            && _townPlacedTown == _townWorldSeed
            && _townPlacedModels == _nativeModelRevision
            && _townPlacedPaletteRevision == current.Revision)
            return;
        var timer = Stopwatch.StartNew();

        // The old layer is disposed and the cache keys are stored before the bail-out checks
        // below. A world with no sets, no pack, no legacy terrain or a non-Earth body therefore
        // leaves _townPlaced null and is not rechecked until a key changes.
        DisposePlacedTownSets();
        _townPlacedWorld.SetTarget(sim.World);
        _townPlacedRevision = revision;
        _townPlacedTown = _townWorldSeed;
        _townPlacedModels = _nativeModelRevision;
        _townPlacedPaletteRevision = current.Revision;
        NativePaletteBuildings = 0;
        World.PlacedTownSet[] sets = [.. sim.World.PlacedTownSets];
        // Centres are taken from every set, even when the build stops at the next check.
        _townPlacedCentres = [.. sets.Select(static set => set.Position)];
        RealTownPack? pack = RealTownPack.Shared;
        PlanetaryLegacyTerrain? legacy = sim.Planetary?.Legacy;
        if (sets.Length == 0 || pack == null || legacy == null
            || (_townBatches.Length == 0 && !sim.World.CustomLandscape)
            || _townBody != SpaceBody.Earth)
            return;

        // Bounds start inverted, with MaxValue as the minimum and MinValue as the maximum, so the
        // first Min/Max merge replaces them; a set whose model can't be resolved keeps the
        // inverted pair.
        var layer = new TownPlacedLayer
        {
            Bounds = [.. Enumerable.Repeat((new Vector3(float.MaxValue), new Vector3(float.MinValue)), sets.Length)],
        };
        // Each (part id, neon) key becomes one batch. An entry stores the set index i rather than
        // the building id, the studs flag, the instance, the part index inside the model and the
        // interior flag.
        var handledParts = new Dictionary<(int, bool), List<(int Building, bool Studded, TownInstance Instance, int Part, bool Interior)>>();
        for (int i = 0; i < sets.Length; i++)
        {
            World.PlacedTownSet set = sets[i];
            // Skipped sets still own a slot in Bounds, Distances, Levels and Occluded, since those
            // arrays are sized by sets.Length.
            if (!PlacedTownModel(set.Model, out RealTownPack.Model model, out bool mirror))
                continue;
            NativeCityVariantColours.Mapping palette = current.For(set.Model);
            if (palette.Active)
                NativePaletteBuildings++;
            // Row-vector matrices apply left to right: rotate about Y by QuarterTurns quarter
            // turns, negated, then translate to the set's global position relative to _townAnchor.
            // QuarterTurns 1 gives a rotation of -π/2.
            Matrix4x4 anchor = Matrix4x4.CreateRotationY(-set.QuarterTurns * MathF.PI * 0.5f)
                * Matrix4x4.CreateTranslation(legacy.ToGlobal(SpaceBody.Earth, set.Position).RelativeTo(_townAnchor));
            // The X flip is prepended, so the model is mirrored in its own space before rotation
            // and translation.
            if (mirror)
                anchor = Matrix4x4.CreateScale(-1f, 1f, 1f) * anchor;
            for (int part = 0; part < model.Instances.Length; part++)
            {
                // Parts hidden for cinematics get no slot at all, so UpdatePlacedTownParts cannot
                // bring them back until the layer is rebuilt.
                if (_cinematicHiddenParts.Contains(World.TownPartKey(set.Building, part)))
                    continue;
                RealTownPack.Instance instance = model.Instances[part];
                bool lamp = RealTownPack.IsLamp(pack.Parts[instance.Part].Name, instance.Colour);
                // A part is neon when the top byte of its colour is 3 and it is not a lamp.
                // Because neon is part of the grouping key, one part can yield a neon batch and a
                // plain batch.
                bool neon = (instance.Colour >> 24) == 3 && !lamp;
                RealTownPack.Part prototype = pack.Parts[instance.Part];
                (Vector3 min, Vector3 max) = PlacedPartBounds(prototype, instance.Transform * anchor);
                // Each part's bounds under instance.Transform * anchor widen the set's box, and
                // later level and occlusion tests read that box.
                layer.Bounds[i] = (Vector3.Min(layer.Bounds[i].Item1, min), Vector3.Max(layer.Bounds[i].Item2, max));
                if (!handledParts.TryGetValue((instance.Part, neon), out var bucket))
                    handledParts[(instance.Part, neon)] = bucket = [];
                // Interior is true only when the model has a visibility mask and bit value 2 is
                // clear for this part; lamps pass 1 as the last argument to TownInstance.From.
                bucket.Add((
                    i,
                    model.StudsVisible(part),
                    TownInstance.From(instance.Transform * anchor,
                        TownSwatch(palette.Colour(instance.Colour)),
                        model.ShadeOf(part), lamp ? 1 : 0),
                    part,
                    model.Visibility != null && (model.Visibility[part] & 2) == 0));
            }
        }

        // Normals are a separate stream, one Vector3 of 12 bytes per vertex, filled in step with
        // the vertex lists.
        var vertices = new List<Vertex>();
        var indices = new List<uint>();
        var blendVertices = new List<Vertex>();
        var blendIndices = new List<uint>();
        var normals = new List<Vector3>();
        var blendNormals = new List<Vector3>();
        var data = new List<TownInstance>();
        var interiors = new List<bool>();
        var batches = new List<TownBatch>();
        var ranges = new List<TownRange>();
        // OrderBy is stable and sorts groups with no shared batch first, so every Own batch comes
        // before every shared one. DrawPlacedTownSets then rebinds buffers at most twice.
        foreach (((int partId, bool neon), var bucket) in handledParts.OrderBy(
            group => _townBatchOf.ContainsKey(group.Key) ? 1 : 0))
        {
            RealTownPack.Part prototype = pack.Parts[partId];
            TownBatch batch;
            // A shared batch copies the index and vertex offsets of the shared town batch, so its
            // draws read the shared town buffers instead of this layer's.
            if (_townBatchOf.TryGetValue((partId, neon), out int shared))
            {
                TownBatch source = _townBatches[shared];
                batch = new TownBatch
                {
                    BaseVertex = source.BaseVertex, StartIndex = source.StartIndex,
                    BodyIndexCount = source.BodyIndexCount,
                    IndexCount = source.IndexCount,
                    BlendBaseVertex = source.BlendBaseVertex, BlendStartIndex = source.BlendStartIndex,
                    BlendIndexCount = source.BlendIndexCount,
                    LodBaseVertex = source.LodBaseVertex, LodStartIndex = source.LodStartIndex,
                    LodIndexCount = source.LodIndexCount,
                    LodBlendBaseVertex = source.LodBlendBaseVertex, LodBlendStartIndex = source.LodBlendStartIndex,
                    LodBlendIndexCount = source.LodBlendIndexCount,
                    Part = source.Part,
                };
            }
            else
            {
                // Offsets are captured before appending, so IndexCount and BlendIndexCount are the
                // growth of the lists across AppendTownPrototype.
                batch = new TownBatch
                {
                    BaseVertex = vertices.Count, StartIndex = indices.Count,
                    BlendBaseVertex = blendVertices.Count, BlendStartIndex = blendIndices.Count,
                    Part = partId, Own = true,
                };
                // A detail holder is made only when the prototype has LOD indices; it carries data
                // from the body append into AppendTownLod.
                TownPlaces? detail = prototype.LodIndices != null ? new TownPlaces() : null;
                AppendTownPrototype(prototype, neon, vertices, indices, blendVertices, blendIndices,
                    normals, blendNormals, out int bodyIndices, detail);
                batch.IndexCount = indices.Count - batch.StartIndex;
                batch.BodyIndexCount = bodyIndices;
                batch.BlendIndexCount = blendIndices.Count - batch.BlendStartIndex;
                // A prototype that yields no body or blend indices adds no batch, so its instances
                // receive no slot and no range.
                if (batch.IndexCount == 0 && batch.BlendIndexCount == 0)
                    continue;
                AppendTownLod(prototype, neon, ref batch, vertices, indices, blendVertices, blendIndices,
                    normals, blendNormals, detail);
            }
            batch.StartInstance = data.Count;
            batch.FirstRange = ranges.Count;
            // Small compares the diagonal of the prototype box with RealTownSmallPart. Centre and
            // Radius form a bounding sphere: a box from (0,0,0) to (2,2,1) has diagonal 3, radius
            // 1.5 and centre (1,1,0.5).
            batch.Small = (prototype.Max - prototype.Min).Length() < RealTownSmallPart;
            batch.Centre = (prototype.Min + prototype.Max) * 0.5f;
            batch.Radius = (prototype.Max - prototype.Min).Length() * 0.5f;
            (int Building, bool Studded, TownInstance Instance, int Part, bool Interior)[] ordered = [.. bucket
                .OrderBy(item => item.Building).ThenBy(item => item.Studded ? 0 : 1)];
            // The inner loop advances i, so each outer pass emits exactly one range for one set
            // index.
            for (int i = 0; i < ordered.Length;)
            {
                int building = ordered[i].Building;
                int rangeStart = data.Count;
                int studded = 0;
                for (; i < ordered.Length && ordered[i].Building == building; i++)
                {
                    // PartSlots maps the world part key, made from the set's Building and the part
                    // index, to the instance slot, so that UpdatePlacedTownParts can hide or
                    // restore that instance.
                    layer.PartSlots[World.TownPartKey(sets[building].Building, ordered[i].Part)] = data.Count;
                    data.Add(ordered[i].Instance);
                    interiors.Add(ordered[i].Interior);
                    if (ordered[i].Studded)
                        studded++;
                }
                // Three instances for set 5, two of them studded, starting at slot 40 give
                // TownRange(5, 40, 2, 1).
                ranges.Add(new TownRange(building, rangeStart, studded, data.Count - rangeStart - studded));
            }
            batch.RangeCount = ranges.Count - batch.FirstRange;
            batch.Count = data.Count - batch.StartInstance;
            batch.StudCount = ordered.Count(item => item.Studded);
            batches.Add(batch);
        }
        layer.Batches = [.. batches];
        layer.Ranges = [.. ranges];
        layer.Data = [.. data];
        // Original keeps an untouched copy, because hiding a part overwrites its Data slot and
        // restoring it copies the slot back from here.
        layer.Original = (TownInstance[])layer.Data.Clone();
        // Visible is the pack target and matches Data in length; Distances, Levels and Occluded
        // are indexed by set, not by slot.
        layer.Visible = new TownInstance[layer.Data.Length];
        layer.Hidden = new bool[layer.Data.Length];
        layer.Interior = [.. interiors];
        layer.StudNear = new bool[layer.Data.Length];
        layer.Distances = new float[sets.Length];
        layer.Levels = new byte[sets.Length];
        layer.Occluded = new bool[sets.Length];
        // If buffer creation throws, the partly built layer is disposed and the exception
        // rethrown; _townPlaced is already null from DisposePlacedTownSets.
        try
        {
            if (vertices.Count > 0)
            {
                layer.Vertices = Vb(vertices.ToArray(), vertices.Count * Vertex.Stride);
                layer.Indices = Ib(indices.ToArray());
                layer.Normals = Vb(normals.ToArray(), normals.Count * 12);
            }
            if (blendVertices.Count > 0)
            {
                layer.BlendVertices = Vb(blendVertices.ToArray(), blendVertices.Count * Vertex.Stride);
                layer.BlendIndices = Ib(blendIndices.ToArray());
                layer.BlendNormals = Vb(blendNormals.ToArray(), blendNormals.Count * 12);
            }
            // The instance buffer is dynamic and CPU-writable and sized for every slot, because
            // each pack rewrites only the visible subset.
            if (layer.Data.Length > 0)
                layer.Instances = _gd.Device.CreateBuffer(new BufferDescription(
                    (uint)(layer.Data.Length * TownInstance.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic,
                    CpuAccessFlags.Write, ResourceOptionFlags.None, 0));
            // Shadow casters use the same anchor as the parts but without the mirror matrix.
            // Mirroring is done instead by negating and swapping the X bounds, so minimum stays
            // below maximum: X from 1 to 3 becomes -3 to -1.
            for (int i = 0; i < sets.Length; i++)
            {
                if (!PlacedTownModel(sets[i].Model, out RealTownPack.Model model, out bool mirror)
                    || model.ShadowBoxes.Length == 0)
                    continue;
                Matrix4x4 anchor = Matrix4x4.CreateRotationY(-sets[i].QuarterTurns * MathF.PI * 0.5f)
                    * Matrix4x4.CreateTranslation(legacy.ToGlobal(SpaceBody.Earth, sets[i].Position)
                        .RelativeTo(_townAnchor));
                List<Vertex> boxVertices = new(model.ShadowBoxes.Length * 8);
                List<uint> boxIndices = new(model.ShadowBoxes.Length * 36);
                Vector3 boundsMinimum = new(float.MaxValue), boundsMaximum = new(float.MinValue);
                foreach ((Vector3 minimum, Vector3 maximum) in model.ShadowBoxes)
                {
                    Vector3 localMinimum = minimum, localMaximum = maximum;
                    if (mirror)
                    {
                        localMinimum.X = -maximum.X;
                        localMaximum.X = -minimum.X;
                    }
                    uint baseVertex = (uint)boxVertices.Count;
                    // Bits of corner choose the maximum for X (bit 0), Y (bit 1) and Z (bit 2):
                    // corner 5, binary 101, takes maximum X, minimum Y and maximum Z.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = Vector3.Transform(new Vector3(
                            (corner & 1) != 0 ? localMaximum.X : localMinimum.X,
                            (corner & 2) != 0 ? localMaximum.Y : localMinimum.Y,
                            (corner & 4) != 0 ? localMaximum.Z : localMinimum.Z), anchor);
                        boxVertices.Add(new Vertex(point, Vector2.Zero, 1f));
                        boundsMinimum = Vector3.Min(boundsMinimum, point);
                        boundsMaximum = Vector3.Max(boundsMaximum, point);
                    }
                    // TownBoxIndices is offset by baseVertex, so each box indexes only its own
                    // eight corners.
                    foreach (int index in TownBoxIndices)
                        boxIndices.Add(baseVertex + (uint)index);
                }
                // Each shadow entry holds the vertex buffer, index buffer, index count and bounds,
                // all relative to _townAnchor.
                layer.Shadows.Add((Vb(boxVertices.ToArray(), boxVertices.Count * Vertex.Stride),
                    Ib(boxIndices.ToArray()), boxIndices.Count, boundsMinimum, boundsMaximum));
            }
        }
        catch
        {
            layer.Dispose();
            throw;
        }
        _townPlaced = layer;
        LastPlacedTownSetsBuildMilliseconds = timer.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Runs only when the world's part revision moves. Restores keys that are no longer removed
    /// first, then hides newly removed ones.
    /// </summary>
    void UpdatePlacedTownParts(World world)
    {
        TownPlacedLayer? layer = _townPlaced;
        if (layer == null || world.RealTownPartRevision == layer.PartRevision)
            return;
        layer.PartRevision = world.RealTownPartRevision;
        // A snapshot is iterated because HiddenParts shrinks inside the loop. The key packs
        // building above bit 24 and part in the low 24 bits: (7 << 24) | 12 decodes to building 7,
        // part 12.
        foreach (long key in layer.HiddenParts.ToArray())
        {
            if (world.IsRealTownPartRemoved((int)(key >> 24), (int)(key & 0xFFFFFF)))
                continue;
            layer.HiddenParts.Remove(key);
            if (layer.PartSlots.TryGetValue(key, out int slot))
            {
                layer.Hidden[slot] = false;
                layer.Data[slot] = layer.Original[slot];
                layer.PackDirty = true;
            }
        }
        foreach (long key in world.RemovedRealTownParts)
        {
            // Only keys with a slot in this layer are hidden, and Add returns false for a key
            // already hidden, so repeats are skipped.
            if (!layer.PartSlots.TryGetValue(key, out int slot) || !layer.HiddenParts.Add(key))
                continue;
            layer.Hidden[slot] = true;
            // The slot's data is replaced with the default instance, and PackDirty forces the next
            // pack to upload it.
            layer.Data[slot] = default;
            layer.PackDirty = true;
        }
    }

    void PackPlacedTownSets(Vector3 eye, bool viewMoved, Vector3 offset, Simulation sim, int viewer)
    {
        TownPlacedLayer? layer = _townPlaced;
        if (layer == null)
            return;
        // The non-short-circuit | runs all three updates on every call, even after the first one
        // reports a change.
        bool changed = UpdateBuildingLevels(layer.Bounds, layer.Distances, layer.Levels, eye)
            | UpdateBuildingOcclusion(layer.Bounds, layer.Levels, layer.Occluded, offset)
            | SelectNativePlacedProfiles(sim, viewer);
        // Packing and upload happen only when levels, occlusion or profiles changed, when parts
        // were hidden or restored, or when the view moved.
        if (!changed && !layer.PackDirty && !viewMoved)
            return;
        layer.VisibleCount = PackTownLayer(layer.Batches, layer.Ranges, layer.Data,
            layer.Visible, layer.Levels, layer.Occluded, layer.ProfileOf, layer.StudNear, layer.Interior, eye);
        layer.PackDirty = false;
        UploadTownInstances(layer.Instances, layer.Visible, layer.VisibleCount);
    }

    void DrawPlacedTownSets(bool blend)
    {
        TownPlacedLayer? layer = _townPlaced;
        if (layer == null || layer.VisibleCount == 0 || layer.Instances == null)
            return;
        ID3D11DeviceContext context = _gd.Ctx;
        context.IASetVertexBuffer(1, layer.Instances, TownInstance.Stride, 0);
        // own tracks which buffer set is bound; it starts false, meaning the shared town buffers
        // are taken as already bound in slots 0 and 2 and on the index stage.
        bool own = false;
        foreach (TownBatch batch in layer.Batches)
        {
            if (batch.DrawCount == 0 && batch.DrawLod == 0)
                continue;
            // Own batches are skipped when this layer has no buffer for the pass, for example a
            // blend pass over a layer without blend geometry.
            if (batch.Own && (blend ? layer.BlendVertices : layer.Vertices) == null)
                continue;
            if (batch.Own != own)
            {
                own = batch.Own;
                ID3D11Buffer? vb = own ? blend ? layer.BlendVertices : layer.Vertices
                    : blend ? _townBlendVertices : _townVertices;
                context.IASetVertexBuffer(0, vb, Vertex.Stride, 0);
                context.IASetVertexBuffer(2, own ? blend ? layer.BlendNormals : layer.Normals
                    : blend ? _townBlendNormals : _townNormals, 12, 0);
                context.IASetIndexBuffer(own ? blend ? layer.BlendIndices : layer.Indices
                    : blend ? _townBlendIndices : _townIndices, Format.R32_UInt, 0);
            }
            DrawTownBatch(batch, blend);
        }
        // Shared buffers are rebound after own batches, so later town draws find the bindings they
        // start from.
        if (own)
        {
            context.IASetVertexBuffer(0, blend ? _townBlendVertices : _townVertices, Vertex.Stride, 0);
            context.IASetVertexBuffer(2, blend ? _townBlendNormals : _townNormals, 12, 0);
            context.IASetIndexBuffer(blend ? _townBlendIndices : _townIndices, Format.R32_UInt, 0);
        }
    }

    void AddPlacedTownSunCasters(PlanetVector eye, float radius)
    {
        TownPlacedLayer? layer = _townPlaced;
        if (layer == null)
            return;
        // The key mixes the seed shifted left 20 bits with the revision: seed 1 and revision 5
        // give 1048576 ^ 5 = 1048581.
        long key = ((long)_townWorldSeed << 20) ^ _townPlacedRevision;
        foreach ((ID3D11Buffer, ID3D11Buffer, int, Vector3 min, Vector3 max) caster in layer.Shadows)
            AddSunCaster(new NativeSunCaster(caster.Item1, caster.Item2, caster.Item3, _townAnchor,
                caster.min, caster.max, key, null, 1), eye, radius);
    }

    /// <summary>
    /// Clears the layer, resets the stored revision and seed and empties the centres list, so
    /// PreparePlacedTownSets compares against these reset values.
    /// </summary>
    void DisposePlacedTownSets()
    {
        _townPlaced?.Dispose();
        _townPlaced = null;
        _townPlacedRevision = -1;
        _townPlacedTown = int.MinValue;
        _townPlacedCentres = [];
    }

    /// <summary>
    /// Reads the main town layer (_townBatches, _townVisible, _townLevels and related arrays), not
    /// the placed layer, and returns an empty string without a pack or batches.
    /// </summary>
    public string RealTownViewStats()
    {
        // Each count is printed with its upper limit, and limits above 1e6 print as inf: values
        // [4, 0] with limits [10, MaxValue] give " <10:4 <inf:0".
        static string Bands(long[] values, float[] limits)
            => string.Concat(values.Select((count, index)
                => $" <{(limits[index] > 1e6f ? "inf" : limits[index].ToString())}:{count}"));
        RealTownPack? pack = RealTownPack.Shared;
        if (pack == null || _townBatches.Length == 0)
            return "";
        Vector3 eye = _townPackedEye;
        StringBuilder report = new();
        float[] limits = [10f, 20f, 30f, 45f, 60f, 90f, 140f, float.MaxValue];
        var partBodies = new long[limits.Length];
        var studs = new Dictionary<int, long>();
        var costliest = new List<(int Batch, long Cost)>();
        for (int batchIndex = 0; batchIndex < _townBatches.Length; batchIndex++)
        {
            TownBatch batch = _townBatches[batchIndex];
            if (batch.DrawCount + batch.DrawLod == 0)
                continue;
            // Cost is in triangles: 300 body indices with 10 full draws plus 60 LOD indices with 5
            // LOD draws gives 1000 + 100 = 1100.
            costliest.Add((batchIndex, batch.BodyIndexCount / 3L * batch.DrawCount
                + batch.LodIndexCount / 3L * batch.DrawLod));
            for (int slot = batch.DrawStart; slot < batch.DrawStart + batch.DrawCount + batch.DrawLod; slot++)
            {
                TownInstance instance = _townVisible[slot];
                Vector3 centre = batch.Centre;
                // The batch centre is transformed by the instance's three rows to get its position
                // for the distance band.
                var world = new Vector3(
                    instance.Row0.X * centre.X + instance.Row0.Y * centre.Y
                        + instance.Row0.Z * centre.Z + instance.Row0.W,
                    instance.Row1.X * centre.X + instance.Row1.Y * centre.Y
                        + instance.Row1.Z * centre.Z + instance.Row1.W,
                    instance.Row2.X * centre.X + instance.Row2.Y * centre.Y
                        + instance.Row2.Z * centre.Z + instance.Row2.W);
                int band = 0;
                // The last limit is float.MaxValue, so finite distances stop at the open band.
                while (Vector3.Distance(world, eye) > limits[band])
                    band++;
                partBodies[band] += (slot < batch.DrawStart + batch.DrawCount
                    ? batch.BodyIndexCount : batch.LodIndexCount) / 3;
            }
            for (int range = batch.FirstRange; range < batch.FirstRange + batch.RangeCount; range++)
            {
                TownRange metadata = _townRanges[range];
                byte level = _townLevels[metadata.Building];
                // Only buildings with a level above 1 and not occluded are counted, adding body
                // triangles times all studded and plain instances in the range.
                if (level > 1 && !_townOccluded[metadata.Building])
                {
                    studs[metadata.Building] = studs.GetValueOrDefault(metadata.Building)
                        + batch.BodyIndexCount / 3L * (metadata.Studded + metadata.Plain);
                }
            }
        }
        report.AppendLine("  part bodies by distance:" + Bands(partBodies, limits));
        // Level 3 prints as N, any other level as M, and costs are shown in thousands by integer
        // division.
        report.AppendLine("  near/mid buildings (all their parts):" + string.Concat(studs
            .OrderByDescending(static item => item.Value).Take(12)
            .Select(item => $" {_townPlan[item.Key].Model}"
                + $"[{(_townLevels[item.Key] == 3 ? "N" : "M")} {_townDistances[item.Key]:0}m]"
                + $"={item.Value / 1000}k")));
        report.AppendLine("  costliest parts:" + string.Concat(costliest
            .OrderByDescending(static item => item.Cost).Take(18)
            .Select(item => $" {pack.Parts[_townBatches[item.Batch].Part].Name}"
                + $":{item.Cost / 1000}k/{_townBatches[item.Batch].DrawCount}"
                + $"x{_townBatches[item.Batch].BodyIndexCount / 3}+{_townBatches[item.Batch].DrawLod}"
                + $"x{_townBatches[item.Batch].LodIndexCount / 3}")));
        var shells = new List<(int Building, long Cost)>();
        float[] shellLimits = [60f, 100f, 160f, 250f, 400f, float.MaxValue];
        var shellBands = new long[shellLimits.Length];
        for (int building = 0; building < _townShellOf.Length; building++)
        {
            // Only buildings that have a shell, are at level 1 and are not occluded count;
            // TownShellLevel picks which shell variant is costed.
            if (_townShellOf[building] < 0 || _townLevels[building] != 1 || _townOccluded[building])
                continue;
            long cost = _townShells[_townShellOf[building] + TownShellLevel(building)].IndexCount / 3;
            shells.Add((building, cost));
            int band = 0;
            while (_townDistances[building] > shellLimits[band])
                band++;
            shellBands[band] += cost;
        }
        report.AppendLine($"  shells: {shells.Count} by distance:" + Bands(shellBands, shellLimits)
            + "; costliest:" + string.Concat(shells.OrderByDescending(static item => item.Cost).Take(10)
            .Select(item => $" {_townPlan[item.Building].Model}@{_townDistances[item.Building]:0}m"
                + $"={item.Cost / 1000}k")));
        // DrawCount gives the figure parts drawn in full and DrawLod those drawn simpler.
        int stayed = _townFigureBatches.Sum(batch => batch.DrawCount);
        int simpler = _townFigureBatches.Sum(batch => batch.DrawLod);
        report.Append($"  figure and vehicle parts: {stayed} in full, {simpler} simpler, "
            + $"{_townStandIn.DrawCount} stand-ins, of {_townFigureSlots.Length}");
        return report.ToString();
    }
    /// <summary>
    /// Returns false unless the (building &lt;&lt; 24 | torso) source is assigned. Otherwise it
    /// records the figure index and stores a StorySource with a home point, the normalised negated
    /// third row and the second row of torso, and the place matrix.
    /// </summary>
    bool PrepareTownStoryFigure(int building, int ordinal, int index, RealTownPack.Model model,
        RealTownPack.Figure figure, Matrix4x4 torso, Matrix4x4 place)
    {
        long source = ((long)building << 24) | (uint)figure.Torso;
        if (!_townStoryAssignedSources.Contains(source))
            return false;
        _townStoryAssignedFigures.Add(index);
        // The hip falls back from joint 3 to joint 4, then to the joint 0 pivot lowered by
        // 0.6, whichever first has instances.
        Vector3 hip = figure.Joints[3].Instances.Length != 0 ? figure.Joints[3].Pivot
            : figure.Joints[4].Instances.Length != 0 ? figure.Joints[4].Pivot
            : figure.Joints[0].Pivot - Vector3.UnitY * 0.6f;
        // Home is the stroll feet when stroll corners exist, otherwise the hip lowered by 0.8; a
        // resident entry for this model and ordinal overrides both.
        Vector3 home = figure.StrollCorners != null ? figure.StrollFeet : hip - Vector3.UnitY * 0.8f;
        if (World.RealTownModelResidents is { } residents
            && residents.TryGetValue(model.Id, out World.RealTownResident[]? residentList)
            && ordinal < residentList.Length)
            home = residentList[ordinal].Home;
        _townStorySources[((long)building << 24) | (uint)figure.Torso] = new StorySource(
            index, home, Vector3.Normalize(new Vector3(-torso.M31, -torso.M32, -torso.M33)),
            Vector3.Normalize(new Vector3(torso.M21, torso.M22, torso.M23)), place);
        return true;
    }
}
