/*
 * Builds the real town's static GPU layer from the shared part pack and the town plan, and keeps
 * that layer in step with the world. PrepareRealTown rebuilds the layer when the world, seed,
 * pack, body or presence changes. It places each building relative to one town anchor, hands
 * story-driven parts to the figure layer, and buckets the remaining parts by part and neon flag.
 * From those buckets it emits shared geometry, per-building instance ranges, shells, doors and
 * shadow boxes. UpdateRealTownParts and UpdateRealTownDoors then rewrite entries of the live
 * instance array from a saved copy and mark the pack dirty. The town shaders compile once and read
 * each instance's swatch, shade and lamp value.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Builds and keeps up the static layer of the real town: one instanced batch per pack part,
/// the wall shells of the distant buildings, the doors, the lamps and the shadow boxes.</summary>
public sealed partial class WorldRenderer
{
    /// <summary>
    /// Statistics of the last real-town draw; the private setters mean only the renderer writes
    /// them.
    /// </summary>
    public int LastRealTownInstances { get; private set; }
    public int LastRealTownDrawCalls { get; private set; }
    public long LastRealTownTriangles { get; private set; }
    public long LastRealTownShellTriangles { get; private set; }
    public long LastRealTownStudTriangles { get; private set; }
    public long LastRealTownBodyTriangles { get; private set; }
    public long LastRealTownFigureTriangles { get; private set; }
    public long LastRealTownPackTicks { get; private set; }
    public long LastRealTownFigureTicks { get; private set; }

    /// <summary>Number of part batches in the static town layer.</summary>
    public int RealTownPrototypeCount => _townBatches.Length;

    /// <summary>
    /// Together with _townWorld, _townPresent, the seed and the body, these form the cache key that
    /// PrepareRealTown compares before rebuilding.
    /// </summary>
    RealTownPack? _townPack;
    World? _townWorld;
    bool _townPresent;
    /// <summary>
    /// Constant buffer of one float4, which EnsureTownShader binds at pixel register b5.
    /// </summary>
    ID3D11Buffer? _townConstants;
    /// <summary>
    /// Swatch cache keyed by 24-bit RGB; it is valid only for the atlas held in _townSwatchAtlas.
    /// </summary>
    readonly Dictionary<uint, Vector2> _townSwatches = new();
    TextureAtlas? _townSwatchAtlas;

    /// <summary>
    /// Rebuilds the static town layer when the world, its seed, the pack or the body the eye is on
    /// changed; otherwise keeps it as it is.
    /// </summary>
    void PrepareRealTown(Simulation sim, PlanetVector eye)
    {
        // All the inputs that decide the layer are read up front. The town is present only with
        // the pack, the legacy terrain, a part world, a brick-parts edition and a parts layout
        // version of 9 or more.
        RealTownPack? pack = RealTownPack.Shared;
        PlanetaryLegacyTerrain? legacy = sim.Planetary?.Legacy;
        World world = sim.World;
        bool present = pack != null && legacy != null && world.PartWorld != null
            && WorldEditions.UsesBrickParts(sim.Edition) && world.PartsLayoutVersion >= 9;
        var plan = BrickRealTownPlan.Buildings;
        // The town stands on the body the eye is over when that body holds buildings, else on Earth.
        SpaceBody body = SpaceBody.Earth;
        // The eye's body is used only when it is not Earth and the plan has at least one building
        // with a model on that body; otherwise the body stays Earth.
        if (present && legacy!.TryToOriginal(eye, out _, out var eyeBody) && eyeBody != SpaceBody.Earth
            && Array.Exists(plan, building => building.Model != "" && BrickRealTownPlan.BodyOf(building) == eyeBody))
            body = eyeBody;
        // Cache key: the same world and pack objects by reference, and the same seed, body and
        // presence. Any change falls through to a full rebuild.
        if (ReferenceEquals(_townWorld, world) && ReferenceEquals(_townPack, pack) && _townWorldSeed == world.Seed
            && _townBody == body && _townPresent == present)
            return;
        // State is cleared before the presence test, so a town that disappears also drops its old
        // layer, batch map and lamps.
        DisposeRealTown();
        _townBatchOf.Clear();
        _townPresent = present;
        _townWorld = world;
        _townPack = pack;
        _townWorldSeed = world.Seed;
        _townBody = body;
        _townPlan = plan;
        _townLamps.Clear();
        if (!present) return;

        // The plan origin at ground height defines the anchor. Every placement below is relative
        // to _townAnchor, so positions near the town stay close to zero.
        _townCentre = new Vector3(BrickRealTownPlan.OriginX, BrickRealTownPlan.GroundY, BrickRealTownPlan.OriginZ);
        _townAnchor = legacy!.ToGlobal(_townBody, _townCentre);
        int buildings = plan.Length;
        // Boxes start inverted (MaxValue, MinValue) so the first part's Min and Max replace them;
        // a building with no parts keeps the inverted box.
        var bounds = Enumerable.Repeat((new Vector3(float.MaxValue), new Vector3(float.MinValue)), buildings).ToArray();
        var places = new Matrix4x4[buildings];
        var modelOf = new RealTownPack.Model?[buildings];
        for (int b = 0; b < buildings; b++)
        {
            var building = plan[b];
            // Buildings without a model, on another body, or whose model is missing from the pack
            // are skipped. Their modelOf entry stays null and their place stays the zero matrix.
            if (building.Model == "" || BrickRealTownPlan.BodyOf(building) != _townBody
                || !pack!.Models.TryGetValue(building.Model, out var model)) continue;
            modelOf[b] = model;
            // Rotation about Y by minus one quarter turn per step, then translation. With
            // System.Numerics row vectors a point is turned first and moved second, so
            // QuarterTurns 1 gives a -π/2 turn.
            places[b] = Matrix4x4.CreateRotationY(-building.QuarterTurns * MathF.PI * 0.5f)
                * Matrix4x4.CreateTranslation(legacy.ToGlobal(_townBody, BrickRealTownPlan.WorldPosition(building)).RelativeTo(_townAnchor));
        }

        // The story roster decides which figures and vehicles the stories move.
        var routines = new List<TownStoryRoutineState>();
        world.CaptureTownStoryRoutines(routines);
        foreach (var routine in routines)
        {
            // Torso sources are keyed as the building shifted left 24 bits OR the torso index.
            // Vehicles are keyed as building × 1024 plus the vehicle index, so building 2 with
            // vehicle 5 gives 2053.
            if (routine.Identity.Torso >= 0) _townStoryAssignedSources.Add(((long)routine.Identity.Building << 24) | (uint)routine.Identity.Torso);
            if (routine.Identity.Vehicle >= 0) _townStoryAssignedVehicles.Add(routine.Identity.Building * 1024 + routine.Identity.Vehicle);
        }

        // Parts that move (figures, vehicles and story props) leave the static layer for the figure layer.
        PrepareTownStoryProps(sim, pack!, legacy);
        var moving = new HashSet<long>();
        var figureSlots = new List<TownFigureSlot>();
        // Fills moving with the part keys the figure layer will draw and figureSlots with those
        // slots; both feed the loops below.
        PrepareRealTownFigures(sim, pack!, modelOf, places, moving, figureSlots);

        // Static instances are bucketed by pack part and neon flag. Neon decides whether inherited
        // faces go to the blend lists, so the same part needs separate geometry for each flag.
        var handled = new Dictionary<(int, bool), List<(int Building, bool Studded, TownInstance Instance, int Part, bool Interior)>>();
        for (int b = 0; b < buildings; b++)
        {
            var model = modelOf[b];
            if (model is null) continue;
            for (int part = 0; part < model.Instances.Length; part++)
            {
                RealTownPack.Instance instance = model.Instances[part];
                RealTownPack.Part prototype = pack!.Parts[instance.Part];
                // Bounds take in every part, including those later handed to the figure layer.
                var (min, max) = PlacedPartBounds(prototype, instance.Transform * places[b]);
                bounds[b] = (Vector3.Min(bounds[b].Item1, min), Vector3.Max(bounds[b].Item2, max));
                if (moving.Contains(World.TownPartKey(b, part))) continue;
                bool lamp = RealTownPack.IsLamp(prototype.Name, instance.Colour);
                // Neon means a colour top byte of 3, lamps excluded, so a lamp's inherited faces
                // stay opaque.
                bool neon = (instance.Colour >> 24) == 3 && !lamp;
                if (lamp)
                {
                    // The lamp point is the part's box centre in model space; that model-space
                    // height is passed along with the placed position.
                    var at = Vector3.Transform((prototype.Min + prototype.Max) * 0.5f, instance.Transform);
                    CollectTownLamp(b, part, Vector3.Transform(at, places[b]), at.Y, instance.Colour);
                }
                if (!handled.TryGetValue((instance.Part, neon), out var bucket))
                    handled[(instance.Part, neon)] = bucket = [];
                // A part is interior when the model has a visibility table and the bit of value 2
                // in the part's entry is clear. The instance carries the swatch, the part shade,
                // and 1 for lamps.
                bucket.Add((b, model.StudsVisible(part),
                    TownInstance.From(instance.Transform * places[b], TownSwatch(instance.Colour), model.ShadeOf(part), lamp ? 1 : 0),
                    part, model.Visibility != null && (model.Visibility[part] & 2) == 0));
            }
        }

        // Opaque and transparent geometry go to separate lists, each with a parallel normal list
        // holding one Vector3 per vertex.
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
        foreach (((int partId, bool neon), var bucket) in handled)
        {
            RealTownPack.Part prototype = pack!.Parts[partId];
            // Parts whose triangles are all degenerate make no batch, so their instances get no
            // slot in _townPartSlots.
            if (!AppendTownBatch(prototype, partId, neon, vertices, indices, blendVertices, blendIndices, normals, blendNormals, out var batch))
                continue;
            // _townBatchOf lets a figure batch of the same part and neon reuse this geometry.
            _townBatchOf[(partId, neon)] = batches.Count;
            batch.StartInstance = data.Count;
            batch.FirstRange = ranges.Count;
            (int Building, bool Studded, TownInstance Instance, int Part, bool Interior)[] ordered = [.. bucket
                .OrderBy(item => item.Building).ThenBy(item => item.Studded ? 0 : 1)];
            // Cuts the sorted run into one TownRange per building: building, first instance,
            // studded count and unstudded count. Three instances of building 4, two of them
            // studded, give (4, start, 2, 1).
            for (int i = 0; i < ordered.Length;)
            {
                int building = ordered[i].Building, rangeStart = data.Count, studded = 0;
                for (; i < ordered.Length && ordered[i].Building == building; i++)
                {
                    // Records where each static part lives in the combined instance array; hiding
                    // and doors look slots up here.
                    _townPartSlots[World.TownPartKey(building, ordered[i].Part)] = data.Count;
                    data.Add(ordered[i].Instance);
                    interiors.Add(ordered[i].Interior);
                    if (ordered[i].Studded) studded++;
                }
                ranges.Add(new TownRange(building, rangeStart, studded, data.Count - rangeStart - studded));
            }
            batch.RangeCount = ranges.Count - batch.FirstRange;
            batch.Count = data.Count - batch.StartInstance;
            // StudCount totals the studded instances over all buildings in the batch.
            batch.StudCount = ordered.Count(item => item.Studded);
            batches.Add(batch);
        }

        // The figure layer draws from the same buffers: its parts get batches of their own, sharing
        // geometry with a static batch of the same part where there is one.
        var figureBatches = new List<TownBatch>();
        var orderedSlots = new List<TownFigureSlot>(figureSlots.Count);
        // Figure slots are grouped by the same part and neon key as the static buckets, so a
        // matching static batch can be found.
        foreach (var group in figureSlots.GroupBy(slot => (Part: PartOfSlot(pack!, modelOf, slot), Neon: NeonOfSlot(pack!, modelOf, slot))))
        {
            TownBatch batch;
            // Sharing copies only the geometry offsets and counts and the part id; the instance
            // fields are set below.
            if (_townBatchOf.TryGetValue(group.Key, out int shared))
            {
                var source = batches[shared];
                batch = new TownBatch
                {
                    BaseVertex = source.BaseVertex, StartIndex = source.StartIndex, BodyIndexCount = source.BodyIndexCount,
                    IndexCount = source.IndexCount, BlendBaseVertex = source.BlendBaseVertex, BlendStartIndex = source.BlendStartIndex,
                    BlendIndexCount = source.BlendIndexCount, LodBaseVertex = source.LodBaseVertex, LodStartIndex = source.LodStartIndex,
                    LodIndexCount = source.LodIndexCount, LodBlendBaseVertex = source.LodBlendBaseVertex,
                    LodBlendStartIndex = source.LodBlendStartIndex, LodBlendIndexCount = source.LodBlendIndexCount, Part = group.Key.Part,
                };
            }
            else if (!AppendTownBatch(pack!.Parts[group.Key.Part], group.Key.Part, group.Key.Neon, vertices, indices, blendVertices,
                         blendIndices, normals, blendNormals, out batch))
                continue;
            // StartInstance indexes orderedSlots, which holds the figure slots regrouped batch by
            // batch, not the static instance array.
            batch.StartInstance = orderedSlots.Count;
            orderedSlots.AddRange(group);
            batch.Count = orderedSlots.Count - batch.StartInstance;
            figureBatches.Add(batch);
        }

        // One unit cube stands in for a far figure or vehicle.
        _townStandIn = new TownBatch { BaseVertex = vertices.Count, StartIndex = indices.Count };
        AppendTownCube(vertices, indices, normals);
        _townStandIn.IndexCount = _townStandIn.BodyIndexCount = indices.Count - _townStandIn.StartIndex;

        // Shells: three levels for every model that has walls, sharing one entry per model.
        var shells = new List<TownShell>();
        var shellOfModel = new Dictionary<RealTownPack.Model, int>();
        _townShellOf = new int[buildings];
        for (int b = 0; b < buildings; b++)
        {
            var model = modelOf[b];
            _townShellOf[b] = -1;
            if (model is null || model.Shell.Length == 0) continue;
            // Models are shared: the first building with a model adds TownShellLevels entries, and
            // later buildings with that model only point at them. Buildings without walls keep -1.
            if (!shellOfModel.TryGetValue(model, out int first))
            {
                shellOfModel[model] = first = shells.Count;
                // Level 0 is the full model with cell 1. The next levels use the model's own
                // ShellLevels while they last. Levels past them are generated from the model, with
                // cell 2 for level 1 or TownCoarseShellCells beyond.
                for (int level = 0; level < TownShellLevels; level++)
                    shells.Add(level == 0 ? new TownShell(model, 0, 1)
                        : level <= model.ShellLevels.Length ? new TownShell(model.ShellLevels[level - 1], level, 1)
                        : new TownShell(model, level, level == 1 ? 2 : TownCoarseShellCells));
            }
            _townShellOf[b] = first;
        }
        _townShells = [.. shells];

        _townBatches = [.. batches];
        _townRanges = [.. ranges];
        _townInstanceData = [.. data];
        // The built instances are kept aside here; hidden parts and door leaves are restored from
        // this array.
        _townInstanceOriginal = (TownInstance[])_townInstanceData.Clone();
        _townVisible = new TownInstance[_townInstanceData.Length];
        // _townSlotHidden marks the slots that UpdateRealTownParts has zeroed.
        _townSlotHidden = new bool[_townInstanceData.Length];
        _townInterior = [.. interiors];
        _townStudNear = new bool[_townInstanceData.Length];
        _townBounds = bounds;
        // Both fields refer to the one bounds array.
        _townOcclusionBounds = bounds;
        _townLevels = new byte[buildings];
        _townDistances = new float[buildings];
        _townOccluded = new bool[buildings];
        _townFigureBatches = [.. figureBatches];
        _townFigureSlots = [.. orderedSlots];
        _townFigureData = new TownInstance[_townFigureSlots.Length];
        _townFigureState = new byte[_townFigureSlots.Length];
        // Figure parts start fully shown until UpdateRealTownParts sees them removed.
        Array.Fill(_townFigureState, (byte)TownPartFull);
        _townStandInData = new TownInstance[Math.Max(1, _townFigureSlots.Length)];
        _townPackDirty = true;
        // NaN compares unequal to every value, so no real eye position matches the stored one.
        _townPackedEye = new Vector3(float.NaN);
        // Doors are prepared after _townPartSlots and _townInstanceOriginal are filled, because
        // door slots read both.
        PrepareRealTownDoors(world, modelOf, places);
        try
        {
            if (vertices.Count > 0)
            {
                // Normals live in their own vertex buffers, at 12 bytes (three floats) each.
                _townVertices = Vb(vertices.ToArray(), vertices.Count * Vertex.Stride);
                _townIndices = Ib(indices.ToArray());
                _townNormals = Vb(normals.ToArray(), normals.Count * 12);
            }
            if (blendVertices.Count > 0)
            {
                _townBlendVertices = Vb(blendVertices.ToArray(), blendVertices.Count * Vertex.Stride);
                _townBlendIndices = Ib(blendIndices.ToArray());
                _townBlendNormals = Vb(blendNormals.ToArray(), blendNormals.Count * 12);
            }
            // The instance buffers are dynamic with CPU write, so their contents can be rewritten
            // after the build.
            if (_townInstanceData.Length > 0)
                _townInstances = _gd.Device.CreateBuffer(new BufferDescription((uint)(_townInstanceData.Length * TownInstance.Stride),
                    BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.None, 0));
            if (_townFigureSlots.Length > 0)
                _townFigureInstances = _gd.Device.CreateBuffer(new BufferDescription((uint)((_townFigureSlots.Length + _townStandInData.Length) * TownInstance.Stride),
                    BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.None, 0));
            // The shell pass starts each draw at the building's own index, so one placement per building.
            var shellInstances = new TownInstance[buildings];
            // Buildings without a model still get an entry, with the zero matrix, so the
            // per-building index stays aligned.
            for (int b = 0; b < buildings; b++) shellInstances[b] = TownInstance.From(places[b], Vector2.Zero);
            if (buildings > 0 && shells.Count > 0) _townShellInstances = Vb(shellInstances, buildings * TownInstance.Stride);
            PrepareRealTownShadows(modelOf, places);
        }
        catch
        {
            // A failure while creating GPU resources releases what was made so far, then the
            // exception continues.
            DisposeRealTown();
            throw;
        }
        // Reached only when every buffer above was created.
        PrepareChurchLight(pack!, legacy);
    }

    /// <summary>
    /// Returns the pack part id of the model instance a figure slot points at; the slot's building
    /// must have a model.
    /// </summary>
    static int PartOfSlot(RealTownPack pack, RealTownPack.Model?[] models, in TownFigureSlot slot)
        => models[slot.Building]!.Instances[slot.Instance].Part;

    static bool NeonOfSlot(RealTownPack pack, RealTownPack.Model?[] models, in TownFigureSlot slot)
    {
        // Uses the same neon rule as the static layer, so these keys match those in _townBatchOf.
        var instance = models[slot.Building]!.Instances[slot.Instance];
        return (instance.Colour >> 24) == 3 && !RealTownPack.IsLamp(pack.Parts[instance.Part].Name, instance.Colour);
    }

    /// <summary>Appends one part's geometry and its far proxy; false when the part draws nothing.</summary>
    bool AppendTownBatch(RealTownPack.Part prototype, int partId, bool neon, List<Vertex> vertices, List<uint> indices,
        List<Vertex> blendVertices, List<uint> blendIndices, List<Vector3> normals, List<Vector3> blendNormals, out TownBatch batch)
    {
        // Offsets are taken before appending, so the counts below cover only this part.
        batch = new TownBatch
        {
            BaseVertex = vertices.Count, StartIndex = indices.Count,
            BlendBaseVertex = blendVertices.Count, BlendStartIndex = blendIndices.Count, Part = partId,
        };
        // TownPlaces is created only when a far proxy exists. It is shared with AppendTownLod so
        // proxy triangles can reuse these vertices.
        TownPlaces? detail = prototype.LodIndices != null ? new TownPlaces() : null;
        AppendTownPrototype(prototype, neon, vertices, indices, blendVertices, blendIndices, normals, blendNormals,
            out int bodyIndices, detail);
        batch.IndexCount = indices.Count - batch.StartIndex;
        batch.BodyIndexCount = bodyIndices;
        batch.BlendIndexCount = blendIndices.Count - batch.BlendStartIndex;
        // Vertices are added only together with indices, so a false return leaves nothing
        // appended.
        if (batch.IndexCount == 0 && batch.BlendIndexCount == 0)
            return false;
        AppendTownLod(prototype, neon, ref batch, vertices, indices, blendVertices, blendIndices, normals, blendNormals, detail);
        // Small compares the prototype's box diagonal with RealTownSmallPart; Radius is half that
        // diagonal, around the box centre.
        batch.Small = (prototype.Max - prototype.Min).Length() < RealTownSmallPart;
        batch.Centre = (prototype.Min + prototype.Max) * 0.5f;
        batch.Radius = (prototype.Max - prototype.Min).Length() * 0.5f;
        return true;
    }

    /// <summary>
    /// Appends a pack part: body triangles first, then its studs, so the stud tail follows the
    /// body indices. Inherited colours take the instance swatch (UV -1); transparent colours, and
    /// every inherited face of a transparent instance, go to the blend lists. Faces meeting at a
    /// position with the same colour share a vertex and a smoothed normal unless they fold more
    /// than the crease.
    /// </summary>
    void AppendTownPrototype(RealTownPack.Part part, bool neon, List<Vertex> vertices, List<uint> indices,
        List<Vertex> blendVertices, List<uint> blendIndices, List<Vector3> normals, List<Vector3> blendNormals,
        out int bodyIndices, TownPlaces? detail)
    {
        // Without a far proxy, a private TownPlaces still joins corners within this part.
        var places = detail ?? new TownPlaces();
        int start = indices.Count, baseVertex = vertices.Count, blendBase = blendVertices.Count;
        // BodyIndexCount is counted in source indices, so dividing by 3 gives the triangle where
        // the studs begin.
        int bodyTriangles = part.BodyIndexCount / 3, triangles = part.Indices.Length / 3;
        bodyIndices = -1;
        for (int t = 0; t < triangles; t++)
        {
            // Counted in emitted opaque indices: degenerate and transparent triangles add none.
            // With body triangles 0 to 7, one of them transparent, bodyIndices is 21.
            if (t == bodyTriangles) bodyIndices = indices.Count - start;
            EmitTownTriangle(part.Positions, part.Indices[t * 3], part.Indices[t * 3 + 1], part.Indices[t * 3 + 2], part.Materials[t], neon,
                places, baseVertex, blendBase, vertices, indices, blendVertices, blendIndices, normals, blendNormals);
        }
        // A part without studs never reaches bodyTriangles, so all of its opaque indices count as
        // body.
        if (bodyIndices < 0) bodyIndices = indices.Count - start;
        // Only this part's new normals are normalised, from its own base onward.
        NormaliseTownNormals(normals, baseVertex);
        NormaliseTownNormals(blendNormals, blendBase);
    }

    /// <summary>Appends the part's far proxy, reusing the full part's vertices where they match.</summary>
    void AppendTownLod(RealTownPack.Part part, bool neon, ref TownBatch batch, List<Vertex> vertices, List<uint> indices,
        List<Vertex> blendVertices, List<uint> blendIndices, List<Vector3> normals, List<Vector3> blendNormals, TownPlaces? detail)
    {
        // The proxy needs both LOD arrays and the shared TownPlaces; without them the Lod fields
        // keep their default zeros.
        if (part.LodIndices is null || part.LodMaterials is null || detail is null) return;
        // The proxy reuses the full part's base vertices, so its indices can point at existing
        // vertices as well as new ones.
        batch.LodBaseVertex = batch.BaseVertex;
        batch.LodStartIndex = indices.Count;
        batch.LodBlendBaseVertex = batch.BlendBaseVertex;
        batch.LodBlendStartIndex = blendIndices.Count;
        // Only the normals of vertices the proxy adds are normalised below.
        int opaqueFrom = normals.Count, blendFrom = blendNormals.Count;
        for (int t = 0; t < part.LodMaterials.Length; t++)
            EmitTownTriangle(part.Positions, part.LodIndices[t * 3], part.LodIndices[t * 3 + 1], part.LodIndices[t * 3 + 2], part.LodMaterials[t],
                neon, detail, batch.BaseVertex, batch.BlendBaseVertex, vertices, indices, blendVertices, blendIndices, normals, blendNormals);
        batch.LodIndexCount = indices.Count - batch.LodStartIndex;
        batch.LodBlendIndexCount = blendIndices.Count - batch.LodBlendStartIndex;
        NormaliseTownNormals(normals, opaqueFrom);
        NormaliseTownNormals(blendNormals, blendFrom);
    }

    void EmitTownTriangle(Vector3[] positions, uint ia, uint ib, uint ic, uint material, bool neon, TownPlaces places,
        int baseVertex, int blendBase, List<Vertex> vertices, List<uint> indices, List<Vertex> blendVertices, List<uint> blendIndices,
        List<Vector3> normals, List<Vector3> blendNormals)
    {
        // An inherited face is transparent exactly when the instance is neon; a face with its own
        // colour is transparent when that colour's top byte is 3.
        bool inherit = material == RealTownPack.Inherit;
        bool glass = inherit ? neon : (material >> 24) == 3;
        Vector3 a = positions[ia], b = positions[ib], c = positions[ic];
        Vector3 face = Vector3.Cross(b - a, c - a);
        // Degenerate triangles are dropped before any vertex or index is written.
        if (face.LengthSquared() < 1e-14f) return;
        // The normal is normalised so every face adds the same weight to a shared normal, whatever
        // its area.
        face = Vector3.Normalize(face);
        Vector2 uv = inherit ? new Vector2(-1f, -1f) : TownSwatch(material);
        // Transparent faces carry rect z -1 and w -2. The town shader swaps in the instance swatch
        // when rect x is negative, as it is for inherited colours.
        Vector4 rect = glass ? new Vector4(uv.X, uv.Y, -1f, -2f) : default;
        var vs = glass ? blendVertices : vertices;
        var ns = glass ? blendNormals : normals;
        var output = glass ? blendIndices : indices;
        // Indices are relative to this part's base in the chosen list, and are drawn with
        // BaseVertex or BlendBaseVertex.
        int first = glass ? blendBase : baseVertex;
        var heads = glass ? places.Blend : places.Opaque;
        var before = glass ? places.BlendBefore : places.OpaqueBefore;
        Span<uint> corners = [ia, ib, ic];
        foreach (uint corner in corners)
        {
            // A vertex already placed here with this colour and a normal within the crease is shared.
            int found = -1;
            // heads maps a corner and material to a 1-based link, 0 meaning none. before holds the
            // previous link for each placed vertex, which chains the candidates together.
            for (uint link = heads.GetValueOrDefault((corner, (int)material)); link != 0; link = before[(int)link - 1])
            {
                int candidate = (int)link - 1;
                var sum = ns[first + candidate];
                // A candidate is shared only if its summed normal lies within TownCrease of this
                // face, so sharp folds keep separate vertices.
                if (sum.LengthSquared() > 1e-12f && Vector3.Dot(Vector3.Normalize(sum), face) > TownCrease) { found = candidate; break; }
            }
            if (found < 0)
            {
                // A new vertex takes the next relative index and an empty normal, and is entered
                // into the chain.
                found = vs.Count - first;
                vs.Add(new Vertex(positions[corner], uv, 1f, rect));
                ns.Add(Vector3.Zero);
                places.Add(glass, corner, (int)material, (uint)found);
            }
            // The face normal is summed here and normalised once the whole part is done.
            ns[first + found] += face;
            output.Add((uint)found);
        }
    }

    static void NormaliseTownNormals(List<Vector3> normals, int from)
    {
        // Sums of zero length are left as they are.
        for (int i = from; i < normals.Count; i++)
            if (normals[i].LengthSquared() > 1e-12f) normals[i] = Vector3.Normalize(normals[i]);
    }

    /// <summary>A unit cube centred on the origin, coloured by its instance.</summary>
    static void AppendTownCube(List<Vertex> vertices, List<uint> indices, List<Vector3> normals)
    {
        // Six faces of four corners each, set half a unit from the centre, so the cube spans -0.5
        // to 0.5.
        int first = vertices.Count;
        for (int axis = 0; axis < 3; axis++)
            for (int side = -1; side <= 1; side += 2)
            {
                var n = axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ;
                n *= side;
                var u = axis == 0 ? Vector3.UnitY : axis == 1 ? Vector3.UnitZ : Vector3.UnitX;
                // u × v equals n on both sides, so every face has the same winding when seen from
                // outside.
                var v = Vector3.Cross(n, u);
                // Indices are relative to the cube's first vertex.
                int at = vertices.Count - first;
                foreach (var (du, dv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    // UV -1 makes the shader use the instance colour.
                    vertices.Add(new Vertex((n + u * du + v * dv) * 0.5f, new Vector2(-1f, -1f), 1f));
                    normals.Add(n);
                }
                indices.Add((uint)at); indices.Add((uint)(at + 1)); indices.Add((uint)(at + 2));
                indices.Add((uint)at); indices.Add((uint)(at + 2)); indices.Add((uint)(at + 3));
            }
    }

    /// <summary>Shadow casters per building, built from the model's coarse boxes.</summary>
    void PrepareRealTownShadows(RealTownPack.Model?[] models, Matrix4x4[] places)
    {
        // Builds one caster per building that has shadow boxes, in the same anchor-relative space
        // as the instances.
        for (int b = 0; b < models.Length; b++)
        {
            var model = models[b];
            if (model is null || model.ShadowBoxes.Length == 0) continue;
            List<Vertex> boxVertices = new(model.ShadowBoxes.Length * 8);
            List<uint> boxIndices = new(model.ShadowBoxes.Length * 36);
            Vector3 minimum = new(float.MaxValue), maximum = new(float.MinValue);
            foreach ((Vector3 lo, Vector3 hi) in model.ShadowBoxes)
            {
                uint baseVertex = (uint)boxVertices.Count;
                // The corner bits pick hi for x (1), y (2) and z (4), so corner 5 is (hi.X, lo.Y,
                // hi.Z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = Vector3.Transform(new Vector3((corner & 1) != 0 ? hi.X : lo.X,
                        (corner & 2) != 0 ? hi.Y : lo.Y, (corner & 4) != 0 ? hi.Z : lo.Z), places[b]);
                    boxVertices.Add(new Vertex(point, Vector2.Zero, 1f));
                    minimum = Vector3.Min(minimum, point);
                    maximum = Vector3.Max(maximum, point);
                }
                // TownBoxIndices apply to each box, offset by that box's first vertex.
                foreach (int index in TownBoxIndices) boxIndices.Add(baseVertex + (uint)index);
            }
            _townShadowCasters.Add((Vb(boxVertices.ToArray(), boxVertices.Count * Vertex.Stride), Ib(boxIndices.ToArray()),
                boxIndices.Count, minimum, maximum));
        }
    }

    void AddRealTownSunCasters(PlanetVector eye, float radius)
    {
        // Every caster is anchored at the town anchor and versioned by the world seed, so a new
        // seed gives new fingerprints.
        foreach (var caster in _townShadowCasters)
            AddSunCaster(new NativeSunCaster(caster.Vb, caster.Ib, caster.Count, _townAnchor, caster.Min, caster.Max, _townWorldSeed), eye, radius);
        AddPlacedTownSunCasters(eye, radius);
    }

    /// <summary>The shell level of a building by its distance: 0 nearest, up to the last level.</summary>
    int TownShellLevel(int building)
    {
        // The level climbs while the distance is not below that level's threshold times
        // _townLodBias, capped at the last shell level and the threshold count. With thresholds 50
        // and 150 and bias 1, a distance of 100 gives level 1. NaN also climbs to the top, and a
        // building outside the array counts as distance 0.
        int level = 0;
        float distance = building < _townDistances.Length ? _townDistances[building] : 0f;
        while (level < RealTownShellLevelDistances.Length && level < TownShellLevels - 1
               && !(distance < RealTownShellLevelDistances[level] * _townLodBias))
            level++;
        return level;
    }

    /// <summary>
    /// The atlas point showing a town colour: the centre of the tile whose centre texel is nearest
    /// to the colour's RGB. Results are kept per atlas.
    /// </summary>
    Vector2 TownSwatch(uint colour)
    {
        var atlas = _gd.Atlas;
        // A different atlas object empties the cache, since its texels and tile places may differ.
        if (!ReferenceEquals(atlas, _townSwatchAtlas)) { _townSwatches.Clear(); _townSwatchAtlas = atlas; }
        // The top byte is ignored, so colours that differ only there share a swatch.
        uint rgb = colour & 0xFFFFFF;
        if (_townSwatches.TryGetValue(rgb, out var known)) return known;
        int r = (int)(rgb >> 16) & 255, g = (int)(rgb >> 8) & 255, b = (int)rgb & 255;
        long best = long.MaxValue;
        Vector2 swatch = Vector2.Zero;
        // The atlas paints 250 tile slots, whatever the enum counts beyond them.
        for (int tile = 0; tile < Math.Min((int)Tile.Count, 250); tile++)
        {
            atlas.GetUV((Tile)tile, out float u0, out float v0, out float u1, out float v1);
            float u = (u0 + u1) * 0.5f, v = (v0 + v1) * 0.5f;
            // Index of the tile's centre texel in the RGBA pixel array, at 4 bytes per texel.
            int texel = ((int)(v * atlas.Height) * atlas.Width + (int)(u * atlas.Width)) * 4;
            int dr = atlas.Pixels[texel] - r, dg = atlas.Pixels[texel + 1] - g, db = atlas.Pixels[texel + 2] - b;
            long distance = (long)dr * dr + (long)dg * dg + (long)db * db;
            // A tile whose centre alpha is below 250 never qualifies. On a tie the earlier tile
            // stays, since only a strictly smaller distance wins. With no qualifying tile, (0,0)
            // is cached.
            if (atlas.Pixels[texel + 3] < 250 || distance >= best) continue;
            best = distance;
            swatch = new Vector2(u, v);
        }
        _townSwatches[rgb] = swatch;
        return swatch;
    }

    /// <summary>Syncs hidden static parts with the world's removed parts when its part revision moved on.</summary>
    void UpdateRealTownParts(World world)
    {
        // Nothing happens without static instances, or when the part revision is the one last
        // seen.
        if (_townInstanceData.Length == 0 || world.RealTownPartRevision == _townPartRevision) return;
        _townPartRevision = world.RealTownPartRevision;
        // The set is copied to an array because keys are removed from it inside the loop.
        foreach (long key in _townHiddenParts.ToArray())
        {
            // Each key splits into the building in bits 24 and up and the part in the low 24 bits.
            if (world.IsRealTownPartRemoved((int)(key >> 24), (int)(key & 0xFFFFFF))) continue;
            _townHiddenParts.Remove(key);
            if (_townPartSlots.TryGetValue(key, out int slot))
            {
                _townSlotHidden[slot] = false;
                // Restoring the built instance brings the part back, and the pack is marked dirty
                // for upload.
                _townInstanceData[slot] = _townInstanceOriginal[slot];
                _townPackDirty = true;
            }
        }
        foreach (long key in world.RemovedRealTownParts)
        {
            // HashSet.Add returns false for a key already hidden, and parts without a static slot
            // are skipped, so each newly removed part is zeroed only once.
            if (!_townPartSlots.TryGetValue(key, out int slot) || !_townHiddenParts.Add(key)) continue;
            _townSlotHidden[slot] = true;
            _townInstanceData[slot] = default;
            _townPackDirty = true;
        }
        // Removed figure parts drop out of the figure layer too.
        for (int i = 0; i < _townFigureSlots.Length; i++)
        {
            var slot = _townFigureSlots[i];
            // Only non-vehicle figure parts hide; vehicle slots stay full even when removed. This
            // loop runs only on a new part revision.
            bool hidden = world.IsRealTownPartRemoved(slot.Building, slot.Instance) && slot.Vehicle < 0;
            _townFigureState[i] = hidden ? (byte)TownPartHidden : (byte)TownPartFull;
        }
    }

    /// <summary>Door leaves of the static layer, indexed by the world's door keys.</summary>
    void PrepareRealTownDoors(World world, RealTownPack.Model?[] models, Matrix4x4[] places)
    {
        var doors = World.RealTownModelDoors;
        var slots = new List<TownDoorSlot>();
        if (doors is not null)
            for (int b = 0; b < models.Length; b++)
            {
                var model = models[b];
                // Door leaves are looked up by the building's model name.
                if (model is null || !doors.TryGetValue(_townPlan[b].Model, out var leaves)) continue;
                // Each building has at most 1024 leaves, so the key building × 1024 + leaf splits
                // back exactly: building 3, leaf 2 gives 3074.
                for (int d = 0; d < leaves.Length && d < 1024; d++)
                    foreach (int instance in leaves[d].Instances)
                        if ((uint)instance < model.Instances.Length
                            && _townPartSlots.TryGetValue(World.TownPartKey(b, instance), out int slot))
                            slots.Add(new TownDoorSlot(b * 1024 + d, slot, model.Instances[instance].Transform, places[b],
                                leaves[d].Hinge, leaves[d].OpenAngle, new Vector2(_townInstanceOriginal[slot].Swatch.X, _townInstanceOriginal[slot].Swatch.Y),
                                _townInstanceOriginal[slot].Swatch.Z));
            }
        _townDoorSlots = [.. slots];
        _townDoorProgress = new float[_townDoorSlots.Length];
        // A revision of -1 and moving set to true make the first update pose every leaf.
        _townDoorRevision = -1;
        _townDoorClock = Environment.TickCount64;
        _townDoorsMoving = true;
    }

    /// <summary>Swings the door leaves toward their open or shut angle over TownDoorSeconds.</summary>
    void UpdateRealTownDoors(World world)
    {
        long now = Environment.TickCount64;
        // The step is the fraction of TownDoorSeconds that has passed since the last call, kept
        // between 0 and 1; with snap, a door jumps straight to its target.
        float step = RealTownDoorSnap ? 1f : Math.Clamp((now - _townDoorClock) / 1000f / TownDoorSeconds, 0f, 1f);
        // The clock advances on every call, even when the method returns early, so idle time is
        // not added to the next swing.
        _townDoorClock = now;
        // Returns when there are no doors, or when nothing is still swinging and the door revision
        // is unchanged.
        if (_townDoorSlots.Length == 0 || !_townDoorsMoving && world.RealTownDoorRevision == _townDoorRevision) return;
        _townDoorRevision = world.RealTownDoorRevision;
        bool moving = false;
        for (int i = 0; i < _townDoorSlots.Length; i++)
        {
            var door = _townDoorSlots[i];
            float target = world.IsRealTownDoorOpen(door.Key / 1024, door.Key % 1024) ? 1f : 0f;
            float progress = _townDoorProgress[i];
            // Progress moves toward the target by at most one step, without passing it.
            float next = progress < target ? MathF.Min(target, progress + step) : MathF.Max(target, progress - step);
            // Any door short of its target keeps later calls updating.
            if (next != target) moving = true;
            // An unchanged leaf is skipped unless its instance swatch is all zero.
            if (next == progress && _townInstanceData[door.Slot].Swatch != default) continue;
            // Progress is stored even for hidden slots, whose instance data is then left
            // unwritten.
            _townDoorProgress[i] = next;
            if (_townSlotHidden[door.Slot]) continue;
            // Smoothstep, 3t² − 2t³: 0.25 eases to 0.15625 and 0.5 stays at 0.5.
            float eased = next * next * (3 - 2 * next);
            // Turns the leaf about its hinge: move the hinge to the origin, rotate by the eased
            // share of the open angle, then move back.
            var swing = Matrix4x4.CreateTranslation(-door.Hinge) * Matrix4x4.CreateRotationY(door.Angle * eased)
                * Matrix4x4.CreateTranslation(door.Hinge);
            // The transform applies leaf space first, then the swing in model space, then the
            // building place. The lamp value W comes from the original instance.
            _townInstanceData[door.Slot] = TownInstance.From(door.Local * swing * door.Place,
                door.Swatch, door.Shade, _townInstanceOriginal[door.Slot].Swatch.W);
            _townPackDirty = true;
        }
        _townDoorsMoving = moving;
    }

    /// <summary>
    /// Town shader: each instance's three matrix rows place a vertex and turn its normal. Its
    /// swatch row carries the atlas point in xy, the shade that scales light in z, and a local
    /// light floor in w. UV (-1,-1) takes the instance swatch, and pixels with alpha below 0.5 are
    /// discarded.
    /// </summary>
    internal static string TownShaderSource => Shaders.World + ToyStorySurfaceShader + """
cbuffer TownCB : register(b5) { float4 TownCentre; };
struct VSTownIn {
    float3 pos:POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float localLight:TEXCOORD2;
    float4 row0:INSTANCEROW0; float4 row1:INSTANCEROW1; float4 row2:INSTANCEROW2; float4 swatch:INSTANCEROW3;
    float3 normal:NORMAL;
};
struct TownPSIn { float4 pos:SV_POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float3 wpos:TEXCOORD2; float localLight:TEXCOORD3; float3 normal:NORMAL; };
TownPSIn VSTown(VSTownIn i) {
    float4 p=float4(i.pos,1);
    float3 w=float3(dot(i.row0,p),dot(i.row1,p),dot(i.row2,p));
    float3 n=float3(dot(i.row0.xyz,i.normal),dot(i.row1.xyz,i.normal),dot(i.row2.xyz,i.normal));
    TownPSIn o;
    o.pos=mul(float4(w,1),ViewProj);
    // UV -1 inherits the instance colour; a transparent face takes it for its rect too.
    o.uv=i.uv.x<0?i.swatch.xy:i.uv;
    o.rect=i.rect;
    if(i.rect.z<-.5&&i.rect.x<0)o.rect.xy=i.swatch.xy;
    o.light=i.light*i.swatch.z;
    o.localLight=max(i.localLight,i.swatch.w);
    o.wpos=w;
    o.normal=dot(n,n)>1e-8?normalize(n):float3(0,0,0);
    return o;
}
float4 PSTown(TownPSIn t):SV_TARGET {
    PSIn i; i.pos=t.pos; i.uv=t.uv; i.light=t.light; i.rect=t.rect; i.wpos=t.wpos; i.localLight=t.localLight;
    ClipNativeWater(i);
    // UV (1,1) marks the painted landscape of the walks district.
    float4 c=all(abs(i.uv-1)<.0001)?ToyStorySurfaceTexel(i.wpos+TownCentre.xyz):Atlas.Sample(Samp,AtlasUV(i.uv,i.rect));
    if(c.a<.5)discard;
    float3 colour=PlasticSmooth(c.rgb,i,t.normal);
    return float4(WorldOutput(SunScattering(HazeFog(colour,length(i.wpos-CamPos.xyz)),i)),1);
}
""";

    /// <summary>Compiles the town shaders once, and binds the town constants: the position of the
    /// town anchor in the plan's local frame, where the walks district's landscape is painted.</summary>
    unsafe void EnsureTownShader()
    {
        // Compiled once per renderer; later calls only rebind the constants.
        if (_townVs is null)
        {
            var vsResult = Compiler.Compile(TownShaderSource, "VSTown", "real-town.hlsl", "vs_4_0", out Blob? vsBlob, out Blob? vsErrors);
            try
            {
                if (vsResult.Failure) throw new InvalidOperationException("De stadshader kon niet worden gemaakt: " + vsErrors?.AsString());
                _townVs = _gd.Device.CreateVertexShader(vsBlob!.AsSpan());
                _townLayout = _gd.Device.CreateInputLayout(TownLayout, vsBlob.AsSpan());
            }
            catch { _townVs?.Dispose(); _townVs = null; throw; }
            finally { vsBlob?.Dispose(); vsErrors?.Dispose(); }
            // A pixel shader failure also releases the vertex shader and layout, so a later call
            // compiles both again.
            var psResult = Compiler.Compile(TownShaderSource, "PSTown", "real-town.hlsl", "ps_4_0", out Blob? psBlob, out Blob? psErrors);
            try
            {
                if (psResult.Failure) throw new InvalidOperationException("De stadshader kon niet worden gemaakt: " + psErrors?.AsString());
                _townPs = _gd.Device.CreatePixelShader(psBlob!.AsSpan());
            }
            catch { _townVs?.Dispose(); _townVs = null; _townLayout?.Dispose(); _townLayout = null; throw; }
            finally { psBlob?.Dispose(); psErrors?.Dispose(); }
        }
        // 16 bytes, which is one float4.
        _townConstants ??= _gd.Device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer, ResourceUsage.Default));
        // _townCentre is the plan origin at GroundY, so once a town is built this value is (0,
        // GroundY, 0, 0).
        var centre = new Vector4(_townCentre - new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ), 0);
        _gd.Ctx.UpdateSubresource(_townConstants, 0, null, (nint)(&centre), 0, 0);
        // Bound to pixel register b5 on every call, matching TownCB in the shader.
        _gd.Ctx.PSSetConstantBuffer(5, _townConstants);
    }
}
