/*
 * Records planetary terrain during a cinematic capture and can freeze it to one fully resident
 * snapshot. It also validates and stores the models, actors and hidden town parts a cinematic
 * uses, and draws sunlit and candle light inside nearby churches. BeginNativeCinematicCapture must
 * run first: until then CinematicCapture passes every frame through unchanged. After that it
 * records each frame, and once FreezeNativeCinematicCapture has copied the latest fully resident
 * frame, every later frame reuses the frozen keys and coverage. Church light is worked out a few
 * panes per frame by WorkChurchLight and drawn by DrawChurchLightCore in a day pass and a glow
 * pass, which then put back the frame constants they changed.
 */
using ValteTor.Common;
using ValteTor.Common.Browser;
using ValteTor.Core;
using SharpGen.Runtime;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    public bool NativeCinematicCaptureEnabled { get; private set; }
    public bool NativeCinematicTerrainFrozen => _cinematicFrozenTerrain != null;
    public int NativeCinematicTerrainMeshes => _cinematicFrozenTerrain?.Keys.Length ?? 0;

    /// <summary>
    /// Uses FNV-1a 32-bit hashing (offset basis 2166136261, prime 16777619) on two separate values.
    /// The models hash mixes town levels, placed levels and profiles. The terrain hash mixes the
    /// frozen keys, so it stays at the offset basis until terrain has been frozen.
    /// </summary>
    public (uint Models, uint Terrain) NativeCinematicSignature()
    {
        uint models = 2166136261u;
        // Local function that updates the captured models accumulator in place, so each call
        // chains onto the one before.
        void M(int value) => models = (models ^ (uint)value) * 16777619u;
        uint terrain = 2166136261u;
        foreach (var level in _townLevels)
            M(level);
        if (_townPlaced is not null)
        {
            foreach (var level in _townPlaced.Levels) M(level);
            foreach (var profile in _townPlaced.ProfileOf ?? []) M(profile);
        }
        // Ordinal sorting makes the terrain hash independent of the order of keys in the frozen
        // array.
        foreach (var key in (_cinematicFrozenTerrain?.Keys ?? []).OrderBy(k => k, StringComparer.Ordinal))
        {
            foreach (var c in key)
                terrain = (terrain ^ c) * 16777619u;
            // Keys with no GPU entry add only their characters, not a version.
            if (!_planetGpu.TryGetValue(key, out var gpu)) continue;
            // The GPU version goes in as two 32-bit words: first the value cast down, then the
            // value shifted right by 32.
            terrain = (terrain ^ (uint)gpu.Version) * 16777619u;
            terrain = (terrain ^ (uint)(gpu.Version >> 32)) * 16777619u;
        }
        return (models, terrain);
    }

    /// <summary>
    /// Clears any earlier snapshot, recorded frame and pinned world, so a new capture starts empty
    /// and may pin a different world.
    /// </summary>
    public void BeginNativeCinematicCapture()
    {
        NativeCinematicCaptureEnabled = true;
        _cinematicDetail.Begin();
        _cinematicFrozenTerrain = null;
        _cinematicLastTerrain = null;
        _cinematicWorld = null;
        NativeCinematicShadowRadius = float.NaN;
    }

    public void FreezeNativeCinematicCapture()
    {
        // Fails if no frame has passed through CinematicCapture since BeginNativeCinematicCapture.
        var latest = _cinematicLastTerrain ?? throw new InvalidOperationException("De filmterreinopname ontbreekt.");
        // Freezing is refused until nothing is pending and every key has an uploaded GPU mesh, so
        // the snapshot never names terrain that cannot be drawn.
        if (latest.PendingChunks != 0 || latest.PendingDistantRegions != 0 ||
            latest.Keys.Any(k => !_planetGpu.ContainsKey(k)))
            throw new InvalidOperationException("Filmterrein is nog niet volledig resident.");
        var source = latest.Coverage;
        // The anchor and cell arrays are cloned, so later changes to the live coverage cannot
        // reach the frozen copy.
        var coverage = source is null ? null : source with { Anchor = (double[])source.Anchor.Clone(), Cells = (byte[])source.Cells.Clone() };
        // The snapshot keeps keys and coverage but an empty mesh list.
        _cinematicFrozenTerrain = latest with
        {
            Keys = (string[])latest.Keys.Clone(), Meshes = [],
            Coverage = coverage
        };
        _cinematicDetail.Freeze();
    }

    /// <summary>
    /// Returns the capture unchanged while capture is off.
    /// </summary>
    private PlanetaryCapture CinematicCapture(Simulation sim, PlanetaryCapture capture)
    {
        if (!NativeCinematicCaptureEnabled)
            return capture;
        // The first world seen is pinned; any later frame with a different World instance throws.
        _cinematicWorld ??= sim.World;
        if (!ReferenceEquals(_cinematicWorld, sim.World))
            throw new InvalidOperationException("De filmwereld veranderde tijdens de opname.");
        // Recorded even after freezing, so it always holds the newest live frame.
        _cinematicLastTerrain = capture.Planetary;
        // Once frozen, frames reuse the frozen keys and coverage with no meshes and zero pending
        // counts, so the terrain looks fully loaded and does not change.
        return _cinematicFrozenTerrain is { } frozen
            ? capture with
            {
                Planetary = capture.Planetary with
                {
                    Keys = frozen.Keys,
                    Meshes = [],
                    Coverage = frozen.Coverage,
                    PendingChunks = 0,
                    PendingDistantRegions = 0
                }
            }
            : capture;
    }

    public int LastNativeCinematicActors { get; private set; }
    public int LastNativeCinematicParts { get; private set; }
    public long LastNativeCinematicTriangles { get; private set; }
    public uint LastNativeCinematicJointSignature { get; private set; }

    /// <summary>
    /// Looks the id up first in the shared pack under its source variant id. If that fails it tries
    /// the lazily loaded native city models, which are loaded once and cached. Returns null when
    /// neither resolves.
    /// </summary>
    private RealTownPack.Model? CinematicSourceModel(string id)
    {
        if (RealTownPack.Shared!.Models.TryGetValue(CityModelVariants.SourceOf(id), out var rendered))
            return rendered;
        _cinematicOwnModels ??= NativeCityModels.Load(RealTownPack.Shared);
        return !_cinematicOwnModels.TryResolve(id, out var own, out _) ? null : own.Model;
    }

    public void SetNativeCinematicHiddenParts(World world, NativeCinematicHiddenPart[] parts)
    {
        // Everything is checked before any state changes, so a throw leaves the previous mask in
        // place.
        if (parts == null || parts.Length > 4096) throw new ArgumentException("Cinematic source-part mask exceeds its bound.");
        var hidden = new HashSet<long>();
        foreach (var part in parts)
        {
            // A slot is offset by 2,000,000 to find its placed town set. The unsigned cast also
            // rejects a negative instance: -1 becomes 4294967295, which is never below the
            // instance count.
            if (!world.TryGetPlacedTownSet(2_000_000 + part.Slot, out var set) ||
                CinematicSourceModel(set.Model) is not { } source ||
                (uint)part.Instance >= (uint)source.Instances.Length)
                throw new ArgumentException("Cinematic source-part mask does not belong to this world.");
            hidden.Add(World.TownPartKey(set.Building, part.Instance));
        }
        // An unchanged mask returns early, so the placed town sets are not disposed.
        if (_cinematicHiddenParts.SetEquals(hidden)) return;
        _cinematicHiddenParts.Clear();
        _cinematicHiddenParts.UnionWith(hidden);
        // The current placed town sets were built with the old mask, so they are dropped.
        DisposePlacedTownSets();
    }

    public void SetNativeCinematicModels(NativeCinematicModel[] models)
    {
        if (models == null || models.Length > NativeCinematicMaximumModels)
            throw new ArgumentException("Too many cinematic models.");
        var resident = RealTownPack.Shared ?? throw new InvalidOperationException("Resident parts are not ready.");
        // A null model, or null Parts, counts as one more than the budget, so the sum throws
        // before the loop can dereference it.
        if (models.Sum(m => m?.Parts?.Length ?? NativeCinematicMaximumParts + 1) > NativeCinematicMaximumParts)
            throw new ArgumentException("Cinematic part budget exceeded.");
        foreach (var model in models)
        {
            // Ids must be non-blank and at most 120 characters, and each model needs at least one
            // part.
            if (string.IsNullOrWhiteSpace(model.Id) || model.Id.Length > 120 || model.Parts.Length == 0)
                throw new ArgumentException("Invalid cinematic model.");
            NativeCinematicAnimation.Validate(model);
            foreach (var part in model.Parts)
            {
                var matrix = part.Transform;
                // Only the twelve affine entries are checked: each must be finite and within ±500.
                var finite = new[]
                {
                    matrix.M11,matrix.M12,matrix.M13,matrix.M21,matrix.M22,matrix.M23,
                    matrix.M31,matrix.M32,matrix.M33,matrix.M41,matrix.M42,matrix.M43
                };
                // The part index must point at a resident part. The last column must be exactly
                // (0,0,0,1), so no projective transforms are allowed. Colour must have 2 or 3 in
                // its top byte, or be exactly 0x10.
                if (part.Part < 0 || part.Part >= resident.Parts.Count ||
                    finite.Any(v => !float.IsFinite(v) || MathF.Abs(v) > 500f) ||
                    matrix.M14 != 0 || matrix.M24 != 0 || matrix.M34 != 0 || matrix.M44 != 1 ||
                    !((part.Colour >> 24) is 2 or 3 || part.Colour == 0x10u))
                    throw new ArgumentException("Invalid resident cinematic part.");
            }
        }
        // Existing actors are disposed before the model array is replaced.
        DisposeNativeCinematicActors();
        _cinematicModels = models;
    }

    /// <summary>
    /// Checks actors against the current model array, so SetNativeCinematicModels must come first.
    /// Ids must be distinct.
    /// </summary>
    public void SetNativeCinematicActors(NativeCinematicActor[] actors)
    {
        if (actors == null || actors.Length > NativeCinematicMaximumActors ||
            actors.Select(a => a.Id).Distinct().Count() != actors.Length)
            throw new ArgumentException("Invalid cinematic actor count/identity.");
        int parts = 0;
        foreach (var actor in actors)
        {
            // The odometer is optional; when present it must be finite and within ±1e12.
            if (actor.Travelled is { } travelled && (!double.IsFinite(travelled) || Math.Abs(travelled) > 1e12))
                throw new ArgumentException("Invalid live actor odometer.");
            if (actor.Model < 0 || actor.Model >= _cinematicModels.Length ||
                !float.IsFinite(actor.Yaw) || MathF.Abs(actor.Yaw) > 100f ||
                !float.IsFinite(actor.Position.X) || !float.IsFinite(actor.Position.Y) || !float.IsFinite(actor.Position.Z) ||
                MathF.Abs(actor.Position.X) > 5000 || MathF.Abs(actor.Position.Z) > 5000 ||
                MathF.Abs(actor.Position.Y) > 500 || actor.Action is < 0 or > 32 ||
                !float.IsFinite(actor.Scale) || actor.Scale < .3f || actor.Scale > 3 ||
                actor.Explicit is { } expl && !NativeCinematicAnimation.IsValid(expl) ||
                !float.IsFinite(actor.Phase) || MathF.Abs(actor.Phase) > 10000 ||
                !float.IsFinite(actor.Walked) || MathF.Abs(actor.Walked) > 100000 ||
                !float.IsFinite(actor.Speed) || actor.Speed < 0 || actor.Speed > 20)
                throw new ArgumentException("Invalid cinematic actor pose.");
            // Parts are counted per actor, so a model shared by several actors counts each time:
            // three actors on a 40-part model use 120.
            parts += _cinematicModels[actor.Model].Parts.Length;
        }
        if (parts > NativeCinematicMaximumParts) throw new ArgumentException("Visible cinematic part budget exceeded.");
        _cinematicActors = actors;
    }

    /// <summary>
    /// Always disposes the per-church patch buffers and forgets the churches. With allResources
    /// false, the shared vertex buffers, shaders, layout and blend state are kept.
    /// </summary>
    private void DisposeChurchLight(bool allResources = true)
    {
        foreach (var church in _townChurches) church.PatchBuffer?.Dispose();
        _townChurches.Clear();
        if (!allResources) return;
        // Capacities go back to zero along with the nulled buffers, so the next EnsureBuf call
        // allocates again.
        _churchDayBuffer?.Dispose(); _churchDayBuffer = null!; _churchDayCapacity = 0;
        _churchGlowBuffer?.Dispose(); _churchGlowBuffer = null!; _churchGlowCapacity = 0;
        _churchVs?.Dispose(); _churchPs?.Dispose(); _churchLayout?.Dispose(); _churchBlend?.Dispose();
        _churchVs = null!; _churchPs = null!; _churchLayout = null!; _churchBlend = null!;
    }

    private void DrawChurchLightCore(PlanetVector origin, PlanetVector eye, Matrix4x4 viewProj, ref FrameCB frame)
    {
        // Statistics are reset first, so any early return reports zero.
        LastChurchShafts = LastChurchQuads = LastChurchPatches = 0;
        if (_townChurches.Count == 0 || !ChunkMesher.LightEffectsEnabled || ChurchLightOff) return;
        var sun = new Vector3(_sunConstants.Direction.X, _sunConstants.Direction.Y, _sunConstants.Direction.Z);
        var up = new Vector3(_sunConstants.Up.X, _sunConstants.Up.Y, _sunConstants.Up.Z);
        // A near-zero sun direction cannot be normalized, so nothing is drawn.
        if (sun.LengthSquared() < 1e-6f) return;
        sun = Vector3.Normalize(sun);
        // The cosine between the sun and local up drives the day strength, the night factor and
        // the beam boost. Day and dim can both be true at the same time.
        float alongUp = Vector3.Dot(sun, up);
        float strength = ChurchLighting.Strength(alongUp, _sunConstants.Direction.W);
        float night = ChurchLighting.Night(alongUp);
        float boost = ChurchLighting.BeamBoost(alongUp);
        bool day = strength > .01f, dim = night > .01f;
        // A non-negative ChurchLightSeconds fixes the animation time. Otherwise the clock wraps
        // every hour, which keeps the float time small.
        float time = ChurchLightSeconds >= 0 ? ChurchLightSeconds : (float)(ChurchClock.Elapsed.TotalSeconds % 3600.0);

        // The eye is moved into town-anchor space, the same space as church bounds and Place
        // transforms.
        var eyeAtTown = eye.RelativeTo(_townAnchor);
        _churchDayVertices.Clear(); _churchGlowVertices.Clear();
        var near = _churchNear; near.Clear();
        foreach (var church in _townChurches)
        {
            // Clamping gives the nearest point of the church box, so the distance is zero inside
            // it. An eye at (200,0,0) with a box from 0 to 10 is 190 away and is skipped.
            if ((Vector3.Clamp(eyeAtTown, church.Low, church.High) - eyeAtTown).Length() >= 160f) continue;
            near.Add(church);
            if (day)
            {
                // Unturn carries the sun into the church's own frame, where panes and occluders
                // are stored.
                WorkChurchLight(church, Vector3.Normalize(Vector3.TransformNormal(sun, church.Unturn)));
                LastChurchPatches += church.PatchQuads;
                LastChurchShafts += church.Beams.Count;
                foreach (var beam in church.Beams) AddChurchBeam(_churchDayVertices, beam, church.Place, eyeAtTown, boost);
                AddChurchMotes(church, eyeAtTown, time);
                foreach (var blob in church.Haze) AddChurchHaze(blob, church.Place, eyeAtTown);
            }
            if (dim) foreach (var beam in church.Spill) AddChurchBeam(_churchGlowVertices, beam, church.Place, eyeAtTown, night * 1.4f);
            // Candles are drawn day and night. Their strength goes from 0.28 when night is 0 up to
            // 0.8 when night is 1.
            AddChurchCandles(church, eyeAtTown, time, .8f * (.35f + .65f * night));
        }
        bool patches = false;
        int patchCount = 0;
        foreach (var church in near)
            if (day) patchCount += church.Patches.Count;
        patches = patchCount > 0;
        if (!patches && _churchDayVertices.Count == 0 && _churchGlowVertices.Count == 0) return;
        // Each quad has six vertices, so the total vertex count divided by six gives the quad
        // count.
        LastChurchQuads = (_churchDayVertices.Count + _churchGlowVertices.Count + patchCount) / 6;
        EnsureChurchShader();

        var context = _gd.Ctx;
        // ViewProj and Extra.W are saved here and restored after both passes.
        float stock = frame.Extra.W;
        var savedViewProj = frame.ViewProj;
        // Prepending the town anchor offset lets vertices stay in town space.
        frame.ViewProj = Matrix4x4.CreateTranslation(_townAnchor.RelativeTo(origin)) * viewProj;
        context.IASetInputLayout(_churchLayout);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(_gd.RasterNoCull);
        context.VSSetShader(_churchVs);
        context.PSSetShader(_churchPs);
        // Depth is tested but not written, so translucent light layers do not hide one another.
        context.OMSetDepthStencilState(NativeDepthReadOnly, stencilRef: 0);
        context.OMSetBlendState(_churchBlend);
        if (patches || _churchDayVertices.Count > 0)
        {
            // The day pass takes the sun strength in Extra.W; the glow pass uses 1.
            frame.Extra.W = strength;
            _gd.UpdateFrameCB(in frame);
            foreach (var church in near)
            {
                if (church.Patches.Count == 0) continue;
                // Patch vertices are uploaded only after WorkChurchLight has rebuilt them, or when
                // the church has no buffer yet.
                if (church.PatchesDirty || church.PatchBuffer == null)
                {
                    EnsureBuf(ref church.PatchBuffer, ref church.PatchCapacity,
                        church.Patches.Count, Vertex.Stride, 1024);
                    UploadList(church.PatchBuffer!, church.Patches, church.PatchCapacity, Vertex.Stride);
                    church.PatchesDirty = false;
                }
                context.IASetVertexBuffer(0, church.PatchBuffer, Vertex.Stride, 0);
                context.Draw((uint)church.Patches.Count, 0);
            }
            DrawChurchList(_churchDayVertices, ref _churchDayBuffer, ref _churchDayCapacity);
        }
        if (_churchGlowVertices.Count > 0)
        {
            frame.Extra.W = 1f;
            _gd.UpdateFrameCB(in frame);
            DrawChurchList(_churchGlowVertices, ref _churchGlowBuffer, ref _churchGlowCapacity);
        }

        frame.ViewProj = savedViewProj;
        frame.Extra.W = stock;
        _gd.UpdateFrameCB(in frame);
        // Puts back the world layout, shaders and alpha blend for the draws that follow.
        context.IASetInputLayout(_gd.WorldLayout);
        context.VSSetShader(_gd.WorldVS);
        context.PSSetShader(_gd.WorldPSBlend);
        context.OMSetBlendState(_gd.BlendAlpha);
    }

    private void DrawChurchList(List<Vertex> vertices, ref Buffer? buffer, ref int capacity)
    {
        // Empty lists return before any buffer is created or resized.
        if (vertices.Count == 0) return;
        EnsureBuf(ref buffer, ref capacity, vertices.Count, Vertex.Stride, 512);
        UploadList(buffer!, vertices, capacity, Vertex.Stride);
        _gd.Ctx.IASetVertexBuffer(0, buffer, Vertex.Stride, 0);
        _gd.Ctx.Draw((uint)vertices.Count, 0);
    }

    /// <summary>
    /// Spreads lighting work across frames. The cached result is kept while no work is in progress
    /// and the sun stays within SunTurn of the last solved direction.
    /// </summary>
    private static void WorkChurchLight(TownChurch church, Vector3 sun)
    {
        if (church.WorkNext < 0 && church.Sun is { } cached && Vector3.Dot(sun, cached) > ChurchLighting.SunTurn) return;

        if (church.WorkNext < 0)
        {
            // The sun is copied into WorkSun, so every batch of one pass uses the same direction
            // even if the sun moves meanwhile.
            church.WorkSun = sun;
            church.WorkNext = 0;
            church.WorkPatches.Clear();
            church.WorkShafts.Clear();
        }
        var time = Stopwatch.StartNew();
        // Panes are lit 32 at a time until all are done or 3 ms have passed. The first batch
        // always runs, and ChurchLightAtOnce removes the time limit. For 100 panes the batches are
        // 0–32, 32–64, 64–96 and 96–100.
        while (church.WorkNext < church.Panes.Length &&
               (ChurchLightAtOnce || time.Elapsed.TotalMilliseconds < 3 || church.WorkNext == 0))
        {
            int to = Math.Min(church.Panes.Length, church.WorkNext + 32);
            ChurchLighting.Light(church.Panes, church.Occluders, church.WorkSun,
                church.WorkPatches, church.WorkShafts, church.WorkNext, to);
            church.WorkNext = to;
        }
        // While work is unfinished, the previous patches and beams stay in use.
        if (church.WorkNext < church.Panes.Length) return;

        church.WorkNext = -1;
        church.Sun = church.WorkSun;
        church.Patches.Clear();
        // Patches go in with kind 0 in w, and floor pools with kind 2. Colours are scaled by the
        // square root of facing or light.
        foreach (var patch in church.WorkPatches)
            Quad(patch.A, patch.B, patch.C, patch.D,
                new Vector4(patch.Colour * MathF.Sqrt(patch.Facing), 0));
        church.PatchQuads = church.WorkPatches.Count;
        var (beams, pools) = ChurchLighting.Beams(church.Panes, church.WorkShafts, church.WorkPatches);
        foreach (var pool in pools)
            Quad(pool.A, pool.B, pool.C, pool.D,
                new Vector4(pool.Colour * MathF.Sqrt(pool.Light), 2));
        church.Beams = beams;
        church.Motes = ChurchLighting.Motes(beams);
        church.Haze = ChurchLighting.Haze(beams);
        // Marks the patch vertices for upload in the next draw.
        church.PatchesDirty = true;

        // Each quad is two triangles, a-m-n and a-n-o. Corner UVs run from 0 to 1, and positions
        // are moved into town space by the church's Place.
        void Quad(Vector3 a, Vector3 m, Vector3 n, Vector3 o, Vector4 rect)
        {
            Vertex Vertex(Vector3 corner, float u, float v) => new(
                Vector3.Transform(corner, church.Place), new Vector2(u, v), 1,
                rect);
            church.Patches.Add(Vertex(a, 0, 0));
            church.Patches.Add(Vertex(m, 1, 0));
            church.Patches.Add(Vertex(n, 1, 1));
            church.Patches.Add(Vertex(a, 0, 0));
            church.Patches.Add(Vertex(n, 1, 1));
            church.Patches.Add(Vertex(o, 0, 1));
        }
    }

    // The streak fades out as the eye comes close, so it is unseen from inside it.
    private static void AddChurchBeam(List<Vertex> list, ChurchLighting.Beam beam, Matrix4x4 place, Vector3 eye, float strength)
    {
        // Builds a camera-facing ribbon along the beam.
        var start = Vector3.Transform(beam.From, place);
        var end = Vector3.Transform(beam.To, place);
        var axis = end - start;
        // A beam of zero length has no axis, so it is skipped.
        if (axis.LengthSquared() < 1e-8f) return;
        axis = Vector3.Normalize(axis);
        var glow = ChurchLighting.GlowColour(beam.Colour) * beam.Light * strength;

        Vertex Point(float along, float side)
        {
            var centre = Vector3.Lerp(start, end, along);
            var toEye = eye - centre;
            float distance = toEye.Length();
            // The side vector is at right angles to both the beam and the view direction. When the
            // eye lies on the axis it falls back to UnitX.
            var across = distance > 1e-4f ? Vector3.Cross(axis, toEye / distance) : Vector3.Zero;
            float sine = across.Length();
            across = sine > 1e-4f ? across / sine : Vector3.UnitX;
            float seen = SmoothStep(.6f, 3.5f, distance);
            // A beam seen side-on (sine 1) is at full brightness; looking along it leaves 0.3.
            var colour = glow * ((.3f + .7f * sine * sine) * seen);
            // The half-width grows from 0.65 times Width at the start to 1.04 times Width at the
            // end.
            return new Vertex(centre + across * (side * beam.Width * 0.65f * (1f + .6f * along)),
                new Vector2(along, side), 1, new Vector4(colour, 1));
        }

        var a = Point(0, -1);
        var b = Point(0, 1);
        var c = Point(1, 1);
        var d = Point(1, -1);
        list.Add(a); list.Add(b); list.Add(c); list.Add(a); list.Add(c); list.Add(d);
    }

    /// <summary>
    /// Builds a square facing the eye with a half-size of radius. Kind goes into w: 3 for motes, 4
    /// for haze, 5 for candles.
    /// </summary>
    private static void AddChurchDisc(List<Vertex> list, Vector3 centre, float radius, float kind,
        Vector3 tint, Vector3 eye)
    {
        var toEye = eye - centre;
        float distance = MathF.Max(toEye.Length(), 1e-3f);
        var facing = toEye / distance;
        var right = Vector3.Cross(Vector3.UnitY, facing);
        float horizontal = right.Length();
        // Looking straight up or down gives a zero horizontal right vector, so it falls back to
        // UnitX.
        right = horizontal > 1e-4f ? right / horizontal : Vector3.UnitX;
        var upward = Vector3.Cross(facing, right);
        Vertex At(float x, float y) =>
            new(centre + (right * x + upward * y) * radius, new Vector2(x, y), 1, new Vector4(tint, kind));
        var a = At(-1, -1); var b = At(1, -1); var c = At(1, 1); var d = At(-1, 1);
        list.Add(a); list.Add(b); list.Add(c); list.Add(a); list.Add(c); list.Add(d);
    }

    private void AddChurchMotes(TownChurch church, Vector3 eye, float time)
    {
        foreach (var mote in church.Motes)
        {
            var beam = church.Beams[mote.Beam];
            var s = mote.Seed;
            var from = Vector3.Transform(beam.From, church.Place);
            var to = Vector3.Transform(beam.To, church.Place);
            var axis = to - from;
            float length = MathF.Max(axis.Length(), .01f);
            axis /= length;
            // Speed is (0.05 + 0.08·s.Y) units per second; dividing by length turns it into a
            // fraction of the beam. With s.Y 0.5 and length 3, t grows by 0.03 per second and
            // wraps after about 33 s.
            float t = Fract(s.X + time * (.05f + .08f * s.Y) / length);
            // The small x offset keeps the cross product from being zero on a vertical beam.
            var across = Vector3.Normalize(Vector3.Cross(axis, Vector3.UnitY) + new Vector3(1e-4f, 0, 0));
            var up = Vector3.Cross(axis, across);
            float width = beam.Width * 0.5f * (1f + .6f * t);
            var wander = new Vector3(MathF.Sin(time * .6f + s.W * 20),
                MathF.Sin(time * .45f + s.Z * 17) * .7f, MathF.Cos(time * .5f + s.X * 23)) * .12f;
            // Seeds Z and W, mapped to −1..1, place the mote across the beam, and the sine terms
            // add a slow drift.
            var position = Vector3.Lerp(from, to, t) + across * ((s.Z * 2 - 1) * width * .9f)
                + up * ((s.W * 2 - 1) * width * .5f) + wander;
            float range = (eye - position).Length();
            // The radius floor grows with distance, so far motes do not shrink below a visible
            // size.
            float radius = MathF.Max(.035f + .03f * s.Y, range * 0.0026f);
            float twinkle = .55f + .45f * MathF.Sin(time * (1.3f + s.Y * 2) + s.Z * 40);
            // Motes fade in over the first 12% of travel, fade out over the last 15%, and fade
            // away as the eye comes within about 2.5 units.
            float seen = SmoothStep(0f, .12f, t) * (1f - SmoothStep(.85f, 1f, t)) * SmoothStep(.4f, 2.5f, range);
            var colour = (ChurchLighting.MoteColour + ChurchLighting.GlowColour(beam.Colour)) * .5f * (beam.Light * twinkle * seen);
            AddChurchDisc(_churchDayVertices, position, radius, 3, colour, eye);
        }
    }

    private void AddChurchHaze((Vector3 Pos, float Radius, Vector3 Colour, float Light) blob,
        Matrix4x4 place, Vector3 eye)
    {
        var position = Vector3.Transform(blob.Pos, place);
        // Haze fades as the eye enters the blob, reaching full strength at 0.6 of its radius.
        float nearness = SmoothStep(.2f, blob.Radius * .6f, (eye - position).Length());
        AddChurchDisc(_churchDayVertices, position, blob.Radius, 4,
            ChurchLighting.GlowColour(blob.Colour) * (blob.Light * .24f * nearness), eye);
    }

    private void AddChurchCandles(TownChurch church, Vector3 eye, float time, float strength)
    {
        for (int i = 0; i < church.Candles.Length; i++)
        {
            var place = Vector3.Transform(church.Candles[i], church.Place);
            // The seed depends only on the candle index, so each candle flickers out of step with
            // the others but the same way every frame.
            float seed = ChurchLighting.Hash(i, 9);
            // The three sines keep pulse within 0.77 to 1.23. Size changes only by about ±1%,
            // while brightness follows pulse fully.
            float pulse = 1f + .1f * MathF.Sin(time * 9f + seed * 40f) + .08f * MathF.Sin(time * 14.3f + seed * 17f)
                + .05f * MathF.Sin(time * 23.1f + seed * 5f);
            foreach (var (relRadius, power) in CandleDiscs)
            {
                float radius = relRadius;
                var toward = eye - place; float range = MathF.Max(toward.Length(), 1e-3f);
                // Each disc is pulled toward the eye by the smaller of 0.4 times its radius and
                // half the distance.
                var anchor = place + toward / range * MathF.Min(radius * .4f, range * .5f);
                AddChurchDisc(_churchGlowVertices, anchor, radius * (.95f + .05f * pulse), 5,
                    ChurchLighting.CandleColour * (power * pulse * strength), eye);
            }
        }
    }
}
