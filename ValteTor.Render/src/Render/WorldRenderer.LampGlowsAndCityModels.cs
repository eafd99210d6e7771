/*
 * Draws additive lamp glows and loads the native city model and surface data that the town drawing
 * uses. DrawLampGlows gathers halos and light cones from three sources: the game's lamp array, the
 * town lamps that CollectTownLamp queues, and the Christmas bulbs. It fills one vertex list and
 * issues a single draw with a lazily built additive shader. EnsureNativeCityModels throttles and
 * guards reloads of the model table, which PlacedTownModel prefers once physics is bound.
 * NativeGeometry, MatchesNativeProfile and LoadNativeSurface accept precomputed surface profiles
 * only when their source bank hash and per-model signatures match.
 */
using System.Numerics;
using ValteTor.Common.Browser;
using ValteTor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.D3DCompiler;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    void EnsureGlowShader()
    {
        // Only the vertex shader is checked, so every later call after the first success returns
        // at once; DisposeLampGlows nulls it to force a rebuild.
        if (_glowVs is not null) return;
        var vsResult = Compiler.Compile(GlowShaderSource, "VSGlow", "lamp-glow.hlsl", "vs_4_0", out var vsBlob, out var vsErr);
        try
        {
            if (vsResult.Failure) throw new InvalidOperationException("De lampgloed-shader kon niet worden gemaakt: " + vsErr?.AsString());
            _glowVs = _gd.Device.CreateVertexShader(vsBlob!.AsSpan());
            // The input layout is validated against the vertex shader bytecode, so it must be
            // created before the blob is disposed in the finally block.
            _glowLayout = _gd.Device.CreateInputLayout(D3DVertexLayout.Elements, vsBlob.AsSpan());
        }
        finally { vsBlob?.Dispose(); vsErr?.Dispose(); }
        var psResult = Compiler.Compile(GlowShaderSource, "PSGlow", "lamp-glow.hlsl", "ps_4_0", out var psBlob, out var psErr);
        try
        {
            if (psResult.Failure) throw new InvalidOperationException("De lampgloed-shader kon niet worden gemaakt: " + psErr?.AsString());
            _glowPs = _gd.Device.CreatePixelShader(psBlob!.AsSpan());
        }
        finally { psBlob?.Dispose(); psErr?.Dispose(); }
        // One/One blending adds each glow onto the colour already drawn, so overlapping halos
        // brighten instead of hiding each other.
        var blend = new BlendDescription(Blend.One, Blend.One);
        _glowBlend = _gd.Device.CreateBlendState(blend);
    }

    void CollectTownLamp(int building, int instance, Vector3 centre, float localHeight, uint colour)
    {
        // The packed colour is read as 0xRRGGBB and moved 45% toward a warm white; pure blue
        // 0x0000FF becomes about (0.45, 0.35, 0.75).
        var light = Vector3.Lerp(new Vector3(((colour >> 16) & 255) / 255f, ((colour >> 8) & 255) / 255f, (colour & 255) / 255f), new Vector3(1.0f, 0.78f, 0.45f), 0.45f);
        // Only lamps mounted between 1.3 and 4.8 units up get a downward cone, reaching to 0.2
        // above the ground: a height of 3.0 gives 2.8. Any other height gives 0, which
        // DrawLampGlows reads as no cone.
        var ground = localHeight > 1.3f && localHeight < 4.8f ? localHeight - 0.2f : 0f;
        _townLamps.Add((centre, light, ground, building, instance));
    }

    void DrawLampGlows(Simulation sim, BrowserGameVisuals game, PlanetVector origin, Camera camera, float daylight)
    {
        // The counters are reset first so that an early return reports zero glows and zero bulbs.
        LastLampGlows = 0;
        var strength = BrowserCityLightCapture.GlowStrength(daylight);
        var christmasVisible = _christmasState.Active && _christmasState.Lights && _christmasProfile is not null && _christmasState.Bulbs > 0;
        LastChristmasBulbs = 0;
        if (strength <= 0f && !christmasVisible) return;
        var stringLamps = christmasVisible ? _stringLamps : null;
        stringLamps?.Clear();
        _glowVertices.Clear();
        var right = Vector3.Normalize(camera.Right);
        // The billboard up axis is rebuilt from forward and right and then flipped to agree with
        // the camera's explicit up, so the quads are never drawn upside down.
        var up = Vector3.Normalize(Vector3.Cross(camera.Forward, right));
        if (Vector3.Dot(up, camera.ExplicitUp) < 0) up = -up;
        var eye = camera.Eye;

        bool NearLamp(Vector3 light, Vector3 lamp)
            => _christmasProfile is not null && Vector3.DistanceSquared(light, lamp) <= _christmasProfile.Range * _christmasProfile.Range;

        // Adds a camera-facing halo quad of half-width size. When down is long enough, it also
        // adds a quad for a cone from z to z + down, coneTop wide at the top and widening by
        // ConeSpread per unit of length.
        void AddGlow(Vector3 z, float size, Vector3 colour, Vector3 down, float coneTop)
        {
            // The plane is pulled toward the eye by 0.7 of its size, but never further than half the
            // distance to the eye, so it can never be carried behind the camera.
            var toEye = eye - z;
            var distance = toEye.Length();
            // Example: size 1.2 at distance 10 moves the plane 0.84 toward the eye; at distance 1
            // it moves only 0.5.
            var plane = distance > 0.01f ? z + toEye / distance * MathF.Min(size * 0.7f, distance * 0.5f) : z;

            // Each quad is two triangles, (a, b, c) and (a, c, cx). All six vertices carry the
            // same colour, the lamp centre and size, and a kind value: 0 for halos and ConeSpread
            // for cones.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 cx, Vector4 lamp, Vector3 light, float kind)
            {
                var w = new Vector2(light.X, light.Y);
                _glowVertices.Add(new Vertex(a, w, light.Z, lamp, kind));
                _glowVertices.Add(new Vertex(b, w, light.Z, lamp, kind));
                _glowVertices.Add(new Vertex(c, w, light.Z, lamp, kind));
                _glowVertices.Add(new Vertex(a, w, light.Z, lamp, kind));
                _glowVertices.Add(new Vertex(c, w, light.Z, lamp, kind));
                _glowVertices.Add(new Vertex(cx, w, light.Z, lamp, kind));
            }

            Quad(plane - right * size - up * size, plane + right * size - up * size, plane + right * size + up * size, plane - right * size + up * size,
                new Vector4(plane, size), colour, 0);
            var length = down.Length();
            // Cones shorter than 0.4 are skipped entirely rather than drawn as a
            // sliver.
            if (length < 0.4f) return;     // a short cone lies within the plane already
            var axis = down / length;
            var tip = z + down;
            // The cone's side axis is perpendicular to both its axis and the line from its
            // midpoint to the eye, so the flat quad shows its full width to the camera.
            var toCamera = eye - (z + tip) * 0.5f;
            var side = Vector3.Cross(axis, toCamera);
            if (side.LengthSquared() < 0.000001f) return;          // looking straight down the cone
            side = Vector3.Normalize(side);
            var radius = coneTop + ConeSpread * length;
            Quad(z - side * coneTop, z + side * coneTop, tip + side * radius, tip - side * radius,
                new Vector4(z, length), colour * 0.9f, ConeSpread);
        }

        var count = 0;
        var townSource = game?.LampGlows ?? Array.Empty<float>();
        // Each game lamp is ten floats: ground position (0 to 2), size (3), colour (4 to 6) and
        // cone vector (7 to 9). A trailing partial record is ignored.
        for (var i = 0; i + 9 < townSource.Length; i += 10)
        {
            var ground = new Vector3(townSource[i], townSource[i + 1], townSource[i + 2]);
            var light = new Vector3(townSource[i + 4], townSource[i + 5], townSource[i + 6]);
            if (strength > 0f)
            {
                AddGlow(ground, townSource[i + 3] * 1.4f, light, new Vector3(townSource[i + 7], townSource[i + 8], townSource[i + 9]), 0.2f);
                count++;
            }
            // Game lamps within the Christmas range of the eye become anchors for bulb strings
            // even when glows are off by day.
            if (christmasVisible && Vector3.DistanceSquared(ground, eye) <= _christmasProfile!.Range * _christmasProfile.Range) stringLamps!.Add(ground);
        }

        // The town's own lamps, nearest first, within range and budget.
        if (_townLamps.Count > 0 && _townInstances is not null)
        {
            var anchor = _townAnchor.RelativeTo(origin);
            // The eye is moved into the town's local frame so that it can be compared directly
            // with the stored lamp centres.
            var toEye = eye - anchor;
            var realTowns = sim.World.RemovedRealTownParts.Count > 0;
            _townLampOrder.Clear();
            for (var i = 0; i < _townLamps.Count; i++)
            {
                var lamp = _townLamps[i];
                var distance = Vector3.Distance(lamp.Centre, toEye);
                // Lamps are dropped when out of range, when their part was removed from the real
                // town, or when their building level is 0. Buildings with no level entry count as
                // level 2 and are kept.
                if (distance > TownLampRange || (realTowns && sim.World.IsRealTownPartRemoved(lamp.Building, lamp.Instance)) || (lamp.Building < _townLevels.Length ? _townLevels[lamp.Building] : 2) == 0) continue;
                _townLampOrder.Add((distance, i));
            }
            // Sorting by distance before applying TownLampBudget keeps the nearest lamps when more
            // of them are in range than the budget allows.
            _townLampOrder.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            for (var n = 0; n < _townLampOrder.Count && n < TownLampBudget; n++)
            {
                var lamp = _townLamps[_townLampOrder[n].Index];
                if (strength > 0f)
                {
                    // Unlike the game lamps, town lamp colours are scaled by the daylight
                    // strength. Their cone runs straight down by the stored ground height.
                    AddGlow(lamp.Centre + anchor, 1.2f, lamp.Light * strength, lamp.Ground > 0 ? new Vector3(0, -lamp.Ground, 0) : Vector3.Zero, 0.2f);
                    count++;
                }
                if (christmasVisible && NearLamp(lamp.Centre, toEye))
                    stringLamps!.Add(lamp.Centre + anchor);
            }
        }

        if (christmasVisible)
        {
            var settings = _christmasProfile!;
            var bulbs = ChristmasStrings(stringLamps!, eye);
            var time = NativeChristmasSeconds();
            // Bulbs keep DayStrength even in full daylight and reach full strength as the glow
            // strength rises: a DayStrength of 0.3 with a strength of 0.5 gives 0.65.
            var bulbStrength = MathF.Min(1f, settings.DayStrength + (1f - settings.DayStrength) * strength);
            // Twinkle dims each bulb by up to its share, on a phase of its own.
            foreach (var bulb in bulbs)
            {
                // With Twinkle 0.4, the factor swings between 0.6 and 1 at 2.4 radians per second,
                // offset by each bulb's phase.
                var intensity = bulbStrength * settings.Intensity * (1f - settings.Twinkle * (0.5f + 0.5f * MathF.Sin(time * 2.4f + bulb.Phase)));
                AddGlow(bulb.At, settings.Halo, settings.LightColours[bulb.Colour] * intensity, Vector3.Zero, 0.2f);
                count++;
                LastChristmasBulbs++;
            }
        }

        // Nothing is compiled or uploaded on frames with no glows.
        if (_glowVertices.Count == 0) return;
        EnsureGlowShader();
        var ctx = _gd.Ctx;
        // The shared vertex buffer is grown when needed and then refilled from the list each
        // frame.
        EnsureBuf(ref _glowBuffer, ref _glowCapacity, _glowVertices.Count, Vertex.Stride, 1024);
        UploadList(_glowBuffer!, _glowVertices, _glowCapacity, Vertex.Stride);
        ctx.IASetInputLayout(_glowLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.RSSetState(_gd.RasterNoCull);
        ctx.VSSetShader(_glowVs);
        ctx.PSSetShader(_glowPs);
        // Depth is read but not written, so glows are hidden behind nearer geometry but do not
        // hide each other.
        ctx.OMSetDepthStencilState(NativeDepthReadOnly, 0);
        ctx.OMSetBlendState(_glowBlend);
        ctx.IASetVertexBuffer(0, _glowBuffer, Vertex.Stride, 0);
        ctx.Draw((uint)_glowVertices.Count, 0);
        // The world input layout, shaders and alpha blend are set back after the glow draw.
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.PSSetShader(_gd.WorldPSBlend);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        // LastLampGlows counts halos, one per lamp or bulb, whether or not a cone was also added.
        LastLampGlows = count;
    }

    void DisposeLampGlows()
    {
        _glowVs?.Dispose(); _glowPs?.Dispose(); _glowLayout?.Dispose(); _glowBlend?.Dispose(); _glowBuffer?.Dispose();
        // Setting _glowVs to null makes the next EnsureGlowShader call compile again; a capacity
        // of zero makes EnsureBuf allocate afresh.
        _glowVs = null; _glowPs = null; _glowLayout = null; _glowBlend = null; _glowBuffer = null; _glowCapacity = 0;
    }

    public string? LastNativeCityModelError { get; private set; }
    public int NativeCityModelCount => _nativeCityModels?.Models.Count ?? 0;
    /// <summary>
    /// Sums the instance rows across every model in the loaded native table, or 0 when no table is
    /// loaded.
    /// </summary>
    public int NativeCityModelRows => _nativeCityModels?.Models.Values.Sum(m => m.Model.Instances.Length) ?? 0;
    public int NativeCityModelRowCount(string id) => _nativeCityModels?.TryResolve(id, out var entry, out _) == true
        ? entry.Model.Instances.Length : 0;

    void EnsureNativeCityModels(Simulation sim)
    {
        // Nothing is checked unless at least one placed town set comes from a city-own model
        // source.
        if (!sim.World.PlacedTownSets.Any(s => CityOwnModels.Is(CityModelVariants.SourceOf(s.Model))))
            return;
        var now = Environment.TickCount64;
        // The world is held by a weak reference. For the same world, checks run at most once every
        // 1000 ms, and a new world clears the physics binding.
        var sameWorld = _nativeModelWorld.TryGetTarget(out var model) && ReferenceEquals(model, sim.World);
        if (sameWorld && now - _nativeModelCheckedAt < 1000)
            return;
        _nativeModelCheckedAt = now;
        if (!sameWorld) { _nativeModelWorld.SetTarget(sim.World); _nativeModelPhysicsReady = false; }
        try
        {
            var stamp = File.GetLastWriteTimeUtc(NativeCityModels.OverridePath);
            // The table is reloaded only when none is held or the override file's write time has
            // changed; otherwise the held table is checked again.
            var loaded = _nativeCityModels is not null && stamp == _nativeModelStamp
                ? _nativeCityModels
                : NativeCityModels.Load(RealTownPack.Shared);
            loaded.RequirePlacedModels(sim.World.PlacedTownSets.Select(s => s.Model));
            if (_nativeCityModels is not null && !ReferenceEquals(loaded, _nativeCityModels))
            {
                // A reloaded table must keep the same part behind every removed part address.
                foreach (var placed in sim.World.PlacedTownSets)
                {
                    if (!_nativeCityModels.TryResolve(placed.Model, out var previous, out _) || !loaded.TryResolve(placed.Model, out var next, out _)) continue;
                    // Removed part keys hold the building above bit 24 and the instance index in
                    // the low 24 bits: 0x03000005 is building 3, row 5.
                    foreach (var removed in sim.World.RemovedRealTownParts.Where(k => k >> 24 == placed.Building))
                    {
                        var index = (int)(removed & 0xFFFFFF);
                        if (index >= next.Model.Instances.Length || index >= previous.Model.Instances.Length || next.Model.Instances[index].Part != previous.Model.Instances[index].Part)
                            throw new InvalidOperationException("Een gewijzigd eigen onderdeeladres blijft behouden.");
                    }
                }
            }
            if (!loaded.BindPhysics(sim, out var error)) throw new InvalidOperationException(error);
            // The revision rises when a new table is accepted or physics is bound again, not on a
            // plain recheck.
            if (!ReferenceEquals(loaded, _nativeCityModels) || !_nativeModelPhysicsReady) _nativeModelRevision++;
            _nativeCityModels = loaded;
            _nativeModelStamp = stamp;
            _nativeModelPhysicsReady = true;
            LastNativeCityModelError = null;
        }
        catch (Exception exception)
        {
            // The last accepted model table is kept; an error is written out only when it changes.
            if (LastNativeCityModelError != exception.Message) Console.Error.WriteLine("Eigen Windows-modellen: " + exception.Message);
            // If the world changed and the load failed, the physics-ready flag stays false, so
            // PlacedTownModel falls back to the shared pack until a load succeeds.
            LastNativeCityModelError = exception.Message;
        }
    }

    bool PlacedTownModel(string id, out RealTownPack.Model? model, out bool mirror)
    {
        model = null;
        mirror = false;
        // The native table is used only after its physics binding succeeded; otherwise the id is
        // parsed as a variant recipe.
        if (_nativeModelPhysicsReady && _nativeCityModels?.TryResolve(id, out var entry, out mirror) == true)
        {
            model = entry.Model;
            return true;
        }
        if (!CityModelVariants.TryParse(id, out var recipe)) return false;
        mirror = recipe.Mirrored;
        // Returns false when there is no shared pack or the recipe's source model is absent from
        // it.
        return RealTownPack.Shared?.Models.TryGetValue(recipe.Source, out model) == true;
    }

    internal static (Vector3 Min, Vector3 Max) PlacedPartBounds(RealTownPack.Part part, Matrix4x4 transform)
    {
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        // The three low bits of i choose min or max per axis; i = 5 (binary 101) takes Max.X,
        // Min.Y and Max.Z. The result is an axis-aligned box enclosing all eight transformed
        // corners.
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? part.Min.X : part.Max.X, (i & 2) == 0 ? part.Min.Y : part.Max.Y, (i & 4) == 0 ? part.Min.Z : part.Max.Z);
            var p = Vector3.Transform(corner, transform);
            min = Vector3.Min(min, p); max = Vector3.Max(max, p);
        }
        return (min, max);
    }

    public int LastNativeSurfaceBuildings { get; private set; }
    public int LastNativeSurfaceTriangles { get; private set; }
    public int NativeSurfacePending { get; private set; }
    public long NativeSurfaceGpuBytes => _nativeSurfaces.Values.Sum(x => x.Profile.SurfaceGpuBytes)
        + (_nativeSurfaceInstances is null ? 0 : 256);
    public string? NativeGeometryProfileError { get; private set; }
    public int NativeSurfaceCatalogueCount => _nativeGeometryCatalogue?.Surfaces.Values.Count(p => p.Enabled) ?? 0;
    public int NativeSurfaceMatchingSets { get; private set; }

    // The profiles are read once; on failure the canonical geometry is kept.
    NativeGeometryCatalogue ? NativeGeometry()
    {
        // The attempt flag is set before loading, so a failure is not retried and later calls
        // return null.
        if (_nativeGeometryTried) return _nativeGeometryCatalogue;
        _nativeGeometryTried = true;
        try
        {
            var overridePath = Path.Combine(AppContext.BaseDirectory, "scenes", "native-geometry-profiles.json");
            using Stream ? catalogue = File.Exists(overridePath) ? File.OpenRead(overridePath)
                : typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.NativeProfiles.json");
            // With neither the override file nor the embedded resource present, null is returned
            // without recording an error.
            if (catalogue is null) return null;
            var parsed = NativeGeometryCatalogue.Read(catalogue);
            using Stream source = File.Exists(Path.Combine(AppContext.BaseDirectory, "realtown", "realtown.bin"))
                ? File.OpenRead(Path.Combine(AppContext.BaseDirectory, "realtown", "realtown.bin"))
                : System.Reflection.Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTown.bin")
                ?? throw new InvalidDataException("Profile source bank unavailable.");
            // The whole source bank is hashed as SHA-256 in lowercase hex. The catalogue is stored
            // only if this hash equals the one it was built against.
            _nativeBankHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)).ToLowerInvariant();
            if (_nativeBankHash != parsed.BankHash) throw new InvalidDataException("Native profile source bank differs.");
            _nativeGeometryCatalogue = parsed;
        }
        catch (Exception exception)
        {
            NativeGeometryProfileError = exception.Message;
            Console.Error.WriteLine("Native geometry profiles retained canonical fallback: " + exception.Message);
        }
        return _nativeGeometryCatalogue;
    }

    internal static uint NativeModelSignature(RealTownPack.Model model)
    {
        // FNV-1a offset and prime, mixed per 32-bit float pattern rather than per byte.
        const uint offset = 2166136261u, prime = 16777619u;
        uint hash = offset;
        Span<float> values = stackalloc float[14];
        foreach (var instance in model.Instances)
        {
            var m = instance.Transform;
            // Fourteen values per row: part, colour, the nine rotation and scale terms and the
            // three translation terms. The fourth column is left out, and row order changes the
            // result.
            values[0] = instance.Part; values[1] = instance.Colour;
            values[2] = m.M11; values[3] = m.M21; values[4] = m.M31; values[5] = m.M12; values[6] = m.M22;
            values[7] = m.M32; values[8] = m.M13; values[9] = m.M23; values[10] = m.M33; values[11] = m.M41;
            values[12] = m.M42; values[13] = m.M43;
            foreach (var value in values)
                hash = (hash ^ BitConverter.SingleToUInt32Bits(value)) * prime;
        }
        return hash;
    }

    bool MatchesNativeProfile(NativeGeometryProfile p)
    {
        // A profile is rejected when disabled, when no pack is loaded, when its model is unknown,
        // or when the model's row count differs from the profile's.
        if (!p.Enabled || RealTownPack.Shared is not { } pack || !pack.Models.TryGetValue(p.Model, out var model) || model.Instances.Length != p.SourceRows) return false;
        if (!_nativeModelSignatures.TryGetValue(p.Model, out var signature))
            _nativeModelSignatures[p.Model] = signature = NativeModelSignature(model);
        return signature == p.Signature;
    }

    static Stream OpenNativeProfile(NativeGeometryProfile p)
    {
        // An external file under the base directory wins, with '/' in the profile path turned into
        // the platform separator. Otherwise a resource named from the kind and file name is used.
        var external = Path.Combine(AppContext.BaseDirectory, p.File.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(external)
            ? File.OpenRead(external)
            : typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.NativeProfile/" + p.Kind + "/" + Path.GetFileName(p.File))
                ?? throw new InvalidDataException("Profile data unavailable: " + p.Model);
    }

    NativeSurfaceGpu LoadNativeSurface(NativeGeometryProfile p)
    {
        using var stream = OpenNativeProfile(p);
        var geometry = NativeSurfaceGeometry.Read(NativeGeometryCatalogue.Geometry(stream, p), p);
        var vertices = new Vertex[geometry.Positions.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var swatch = TownSwatch(geometry.Colours[i]);
            // Vertex lighting is a byte scaled to 0 to 1. Colours whose top byte is 3 also carry
            // the swatch's first two channels with -1 and -2 in the extra vector; all others leave
            // it zeroed.
            vertices[i] = new(geometry.Positions[i], swatch, geometry.Light[i] / 255f,
                (geometry.Colours[i] >> 24) == 3 ? new Vector4(swatch.X, swatch.Y, -1f, -2f) : default);
        }
        // Used records the load time in milliseconds.
        var result = new NativeSurfaceGpu { Profile = p, OpaqueCount = geometry.Opaque.Length, GlassCount = geometry.Glass.Length, Used = Environment.TickCount64 };
        try
        {
            // The vertex buffer is sized at 11 floats per vertex, and normals go in a separate
            // stream of 3 floats each.
            result.Vertices = Vb(vertices, vertices.Length * 11 * sizeof(float));
            result.Normals = Vb(geometry.Normals, geometry.Normals.Length * 3 * sizeof(float));
            // Empty index lists get no buffer, so the opaque or glass buffer may stay null while
            // its count is 0.
            if (geometry.Opaque.Length != 0) result.Opaque = Ib(geometry.Opaque);
            if (geometry.Glass.Length != 0) result.Glass = Ib(geometry.Glass);
            return result;
        }
        catch
        {
            // Buffers already created are released before the exception is passed on, so a failed
            // load holds no GPU memory.
            result.Dispose();
            throw;
        }
    }
}
