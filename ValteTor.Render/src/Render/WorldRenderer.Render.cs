using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using ValteTor.Core;
using Vortice.Mathematics;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using System.Runtime.InteropServices;
using Vortice.Direct3D11.Shader;
namespace ValteTor.Render;
public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>Clears (for this frame) the town a camera would be standing inside. A first-person camera's arm, carried to the screen's
    /// middle, sits between the lens and the screen's middle: unless the town lets go of it there, its drawing swallows the place where
    /// your own body should be. Cleared as a whole figure, so no limb is left dangling; spectating leaves the figures alone. Returns early
    /// when there is no local viewer or no planetary runtime.</summary>
    private void SetTownClearance(Simulation sim, int localViewer)
    {
        // Reset before any early return, so a frame that skips the clearance never keeps last
        // frame's snare or count.
        _townClearance = default;
        LastCameraClearedTownFigures = 0;
        // Only viewers 1 to 4 are handled; any other number, or a simulation with no planetary
        // runtime, leaves the clearance inactive and the cleared count at zero.
        if (localViewer is < 1 or > 4 || sim.Planetary is not { } planetary) return;
        var actor = planetary.Actor(localViewer);
        _townClearance = CameraClearanceEnabled ? sim.PlanetaryCameraClearanceFor(actor, localViewer)
            : default;
        if (!_townClearance.Active) return;
        _townClearanceCamera = sim.PlanetaryViewEye(actor, localViewer).RelativeTo(_townAnchor);
        // The figure's own height, for its centre, as the snare's edge runs along it.
        _townClearanceUp = actor.ViewUp.ToVector3();
    }

    /// <summary>Asks WHETHER the large town's own clearance decided to leave this figure out, the part drawn around a parked
    /// spectator camera and remembered in <see cref="LastCameraClearedTownFigures"/>. The spectator's optional local-player exclusion is
    /// separate and follows the eye height, so it cannot hide the snare that follows a hidden mode's remote camera.</summary>
    private bool TownClearedByCamera(Vector3 at, float reach)
    {
        // The test point is lifted 0.9 along the figure's up vector and taken relative to the
        // camera, so the snare is tested against the figure's middle rather than its feet.
        if (!_townClearance.Active
            || !_townClearance.Blocks(at + _townClearanceUp * 0.9f - _townClearanceCamera, reach))
            return false;
        // Counted only when the figure is actually left out, so the count is the number of figures
        // hidden this frame.
        LastCameraClearedTownFigures++;
        return true;
    }

    /// <summary>The avatar reach that clears a model's people once its own <see cref="CameraClearance"/> is cut: how far out its figures'
    /// own parts stand, scaled and capped to an avatar's reach. Computed once a model and then kept.</summary>
    private float CinematicModelReach(int model)
    {
        // Cached per model: the reach is measured once and reused for every actor of that model.
        if (_cinematicModelReach.TryGetValue(model, out var reach)) return reach;
        var measured = 0f;
        foreach (var part in _cinematicModels[model].Parts)
            measured = MathF.Max(measured, MathF.Sqrt(part.Transform.M41 * part.Transform.M41 + part.Transform.M43 * part.Transform.M43));
        // Scaled to 70% and capped at 3.5; for example, parts reaching 4 out give 2.8 and parts
        // reaching 6 out give 3.5. A model with no parts gets 0.
        return _cinematicModelReach[model] = Math.Clamp(measured * 0.7f, 0f, 3.5f);
    }

    /// <summary>Which actors' figures a spectator's own clearance cleared, or nothing when asking would gain nothing: no frame (the remote
    /// worlds have none), no actors, or a world that has none of its own clock model, which painted every figure for a viewpoint that never
    /// walks the place through. The clearance follows the same two latitudes the spectator viewpoint does, though, so this is the one asker
    /// to stay honest about the height: left at a fixed body height the bar still landed squarely on a figure when the marker left the eye
    /// line, hanging a figure with nothing behind it. Only the caller's eye can decide, and it does.</summary>
    private bool[]? ClearedByCamera(Simulation sim, int localViewer, float centreHeight = 0.9f)
    {
        LastCameraClearedActors = 0;
        // Returns null rather than an empty array when nothing can be cleared, so callers can skip
        // the per-actor lookup.
        if (localViewer is < 1 or > 4 || _cinematicActors.Length == 0 || sim.Planetary is not { Legacy: not null } planetary) return null;
        var runtimeActor = planetary.Actor(localViewer);
        var cameraClearance = CameraClearanceEnabled ? sim.PlanetaryCameraClearanceFor(runtimeActor, localViewer)
            : default;
        if (!cameraClearance.Active) return null;
        var eye = sim.PlanetaryViewEye(runtimeActor, localViewer).RelativeTo(_townAnchor);
        // Actor positions are local to the town plan, so the plan's origin and a base height of 41
        // are added before converting to global space.
        var centreHome = new Vector3(BrickRealTownPlan.OriginX, 41f, BrickRealTownPlan.OriginZ);
        bool[]? cleared = null;
        for (var i = 0; i < _cinematicActors.Length; i++)
        {
            var actor = _cinematicActors[i];
            // The centre height comes from the caller, so the test follows the caller's eye height
            // instead of a fixed body height.
            var centre = planetary.Legacy.ToGlobal(SpaceBody.Earth, actor.Position + centreHome + Vector3.UnitY * centreHeight).RelativeTo(_townAnchor);
            if (!cameraClearance.Blocks(centre - eye, CinematicModelReach(actor.Model))) continue;
            (cleared ??= new bool[_cinematicActors.Length])[i] = true;
            LastCameraClearedActors++;
        }
        return cleared;
    }


#region Christmas
    /// <summary>The snow's HLSL: a quad per flake, no vertex buffer at all, for a flake's place is a pure function of its number, the time
    /// and the camera (the same arithmetic as the browser's render-christmas.js, so a fallen flake lands where it was seen falling). Carries
    /// its own shaders so the world's never needed to know a world filled with snow exists.</summary>
    internal static string ChristmasSnowShaderSource => Shaders.World + """

    struct SnowOut { float4 pos:SV_POSITION; float2 uv:TEXCOORD0; float alpha:TEXCOORD1; float seed:TEXCOORD2; };
    float SnowHash(float n) { return frac(sin(n*12.9898)*43758.5453); }
    // One flake is six vertices, no vertex buffer: its place is a pure function of its number, the time and the camera (the same as the
    // browser's render-christmas.js), so nothing is uploaded per frame but this constant buffer.
    SnowOut VSSnow(uint id:SV_VertexID)
    {
        uint flake=id/6;uint corner=id%6;
        float seed=1+SnowHash(flake*0.7311+3.1)*9000;
        float s1=SnowHash(seed+.11),s2=SnowHash(seed*2+.37),s3=SnowHash(seed*3+.73),s4=SnowHash(seed*5+.19);
        float box=SnowParams.y,time=SnowParams.x;
        float speed=lerp(SnowParams.z,SnowParams.w,s4);
        float3 cam=CamPos.xyz;
        float3 camera=float3(dot(cam,SnowE1.xyz),dot(cam,SnowUp.xyz),dot(cam,SnowE2.xyz));
        float3 flakeAt=float3(s1,s2,s3)*box;
        float sway=time*(.55+s4*.5)+s1*40;
        flakeAt+=float3(SnowWind.x*time+sin(sway)*.35,-speed*time,SnowWind.y*time+cos(sway*.8)*.35);
        float3 rel=flakeAt-camera+box*.5;rel=rel-box*floor(rel/box)-box*.5;
        float3 world=cam+rel.x*SnowE1.xyz+rel.y*SnowUp.xyz+rel.z*SnowE2.xyz;
        float depth=max(length(world-cam),.05);
        float edge=1-smoothstep(box*.36,box*.5,max(abs(rel.x),max(abs(rel.y),abs(rel.z))));
        float closeFade=smoothstep(.9,2.4,depth);
        float pixelMetres=SnowUp.w*depth;
        float size=clamp(lerp(SnowWind.z,SnowWind.w,s3),1.4*pixelMetres,10*pixelMetres)*.5;
        float2 corners[6]={float2(-1,-1),float2(1,-1),float2(1,1),float2(-1,-1),float2(1,1),float2(-1,1)};
        float2 c=corners[corner];
        world+=(SnowRight.xyz*c.x+SnowScreenUp.xyz*c.y)*size;
        SnowOut o;o.pos=mul(float4(world,1),ViewProj);o.uv=c;o.alpha=edge*closeFade;o.seed=s2;return o;
    }
    float4 PSSnow(SnowOut i):SV_TARGET
    {
        float d=length(i.uv);
        float a=(1-smoothstep(.45,1,d))*i.alpha*SnowColour.a;
        clip(a-.01);
        return float4(SnowColour.rgb*(.94+.06*i.seed),a);
    }
    """;

    public int LastSnowFlakes { get; private set; }
    public int LastChristmasBulbs { get; private set; }

    /// <summary>Whether this viewer's sky is being redone for the festive day, for the replay banner and the tests.</summary>
    public bool ChristmasActive => _christmasState.Active;

    /// <summary>FUNCRAFT_KERST read once per process, for the filming run and the tests, independent of the viewer's own setting.</summary>
    public static void ReadChristmasEnvironment(bool again)
    {
        // Cached after the first read; pass again = true to read the variables anew, for example
        // after they were changed in-process.
        if (_envRead && !again) return;
        _envMode = System.Environment.GetEnvironmentVariable("FUNCRAFT_KERST");
        _envSnow = System.Environment.GetEnvironmentVariable("FUNCRAFT_KERST_SNEEUW");
        _envLights = System.Environment.GetEnvironmentVariable("FUNCRAFT_KERST_LICHT");
        _envRead = true;
    }

    private void UpdateChristmasState(Simulation sim)
    {
        ResolveChristmasState(sim);
        // String lights are not wanted in brick-part editions, so those worlds never get the
        // mesher's decorations.
        var want = _christmasState.Active && _christmasState.Lights && sim is not null
                   && !WorldEditions.UsesBrickParts(sim.Edition);
        // Only a change of the flag rebuilds meshes; invalidating every chunk each frame would
        // remesh the whole world.
        if (ChunkMesher.ChristmasDecorations == want) return;
        ChunkMesher.ChristmasDecorations = want;
        sim?.World?.InvalidateAllMeshes();
    }

    private void ResolveChristmasState(Simulation sim)
    {
        ReadChristmasEnvironment(false);
        // The environment variable, when set, overrides the simulation's own mode.
        var mode = _envMode is null ? Settings.NormaliseChristmasMode(sim?.ChristmasMode)
            : Settings.NormaliseChristmasMode(_envMode);
        if (sim is null || mode == "uit")
        {
            // Only written when currently active, so a state that is already off is not rewritten
            // every frame.
            if (_christmasState.Active) { _christmasState = NativeChristmas.State.Off; _christmasProfile = null!; }
            return;
        }
        var profile = NativeChristmas.Current;
        // With no profile the state is forced off, so later passes see both the profile and the
        // state as absent.
        if (profile is null) { _christmasState = NativeChristmas.State.Off; _christmasProfile = null!; return; }
        // A snow variable that does not parse as an integer falls back to the simulation's
        // setting; any lights value other than "0" counts as on.
        var snow = _envSnow is not null && int.TryParse(_envSnow, out var s) ? s : sim.ChristmasSnow;
        var lights = _envLights is not null ? _envLights != "0" : sim.ChristmasLights;
        var settings = new Settings { ChristmasMode = mode, ChristmasSnow = snow, ChristmasLights = lights };
        _christmasProfile = profile;
        _christmasState = profile.Resolve(settings, sim.GraphicsPresetSel, economy: false, DateTime.Now);
    }

    private void EnsureSnowShaders()
    {
        // Tried at most once: after a failure _snowFailed stops any retry until DisposeChristmas
        // clears it.
        if (_snowVs is not null || _snowFailed) return;
        try
        {
            _snowVs = _gd.Device.CreateVertexShader(CompileChristmasSnowShader("VSSnow", "vs_4_0"));
            _snowPs = _gd.Device.CreatePixelShader(CompileChristmasSnowShader("PSSnow", "ps_4_0"));
            // Created only if missing, and kept even when a shader fails, since the constants also
            // feed the cover.
            _christmasConstants ??= _gd.Device.CreateBuffer(new BufferDescription(
                (uint)Marshal.SizeOf<ChristmasConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0u));
        }
        catch (Exception ex)
        {
            _snowFailed = true; Console.Error.WriteLine("Kerstsneeuw uitgeschakeld: " + ex.Message);
            // A half-created pair is dropped, so DrawChristmasSnow's null check on _snowVs stops
            // the snow from drawing.
            _snowVs?.Dispose(); _snowVs = null; _snowPs?.Dispose(); _snowPs = null;
        }
    }

    private unsafe void UploadChristmasConstants(Camera camera, float seconds, Vector3 surfaceUp, float viewportHeight)
    {
        if (_christmasProfile is null || !_christmasState.Active)
        {
            // No need to clear every frame; the switch is enough
            if (_christmasBound)
            {
                // Slot 6 is unbound only once, on the switch from active to inactive, as the
                // comment above notes.
                _gd.Ctx.VSSetConstantBuffer(6, null);
                _gd.Ctx.PSSetConstantBuffer(6, null);
                _christmasBound = false;
            }
            return;
        }
        EnsureSnowShaders();
        // When shader creation failed before the buffer was made, there is nothing to upload into
        // or bind.
        if (_christmasConstants is null) return;
        var c = _christmasProfile;
        // A near-zero surface up falls back to world Y, so the normalise never divides by zero.
        var up = Vector3.Normalize(surfaceUp.LengthSquared() > 1e-6f ? surfaceUp : Vector3.UnitY);
        // The helper axis switches to X when up is within about 18 degrees of Y, so the cross
        // product never collapses.
        var e1 = Vector3.Normalize(Vector3.Cross(MathF.Abs(up.Y) < 0.95f ? Vector3.UnitY : Vector3.UnitX, up));
        var e2 = Vector3.Normalize(Vector3.Cross(up, e1));
        var right = Vector3.Normalize(camera.Right);
        var screenUp = Vector3.Normalize(Vector3.Cross(camera.Forward, right));
        // Keeps the flake quads' vertical edge pointing the same way as the surface up.
        if (Vector3.Dot(screenUp, up) < 0) screenUp = -screenUp;
        // By day snow does not glow or shine itself, so it takes the sky's own light instead (white is the part that catches it
        // brightest, which is what white does in daylight too); at night it is its own book's colour again, beside the moon.
        var daylight = Math.Clamp(_christmasDaylight, 0, 1);
        var nightSnow = new Vector3(0.46f, 0.54f, 0.72f);
        // Blends linearly; at a daylight value of 0.25 the colour is 25% the profile's snow colour
        // and 75% the night blue.
        var snowColour = c.SnowColour * daylight + nightSnow * (1f - daylight);
        var constants = new ChristmasConstants
        {
            Snow = new Vector4(seconds, c.Box, c.Fall.X, c.Fall.Y),
            Wind = new Vector4(c.Wind.X, c.Wind.Y, c.Size.X, c.Size.Y),
            Up = new Vector4(up, 2f * MathF.Tan(camera.FovY * 0.5f) / MathF.Max(viewportHeight, 1f)),
            Right = new Vector4(right, 0),
            ScreenUp = new Vector4(screenUp, 0),
            Colour = new Vector4(snowColour, c.Opacity),
            E1 = new Vector4(e1, 0),
            E2 = new Vector4(e2, 0),
            // Grass gets white caps too, angle of the surface standing in for "exposed to the sky"
            Cover = new Vector4(_christmasState.Cover, c.CoverThreshold, c.CoverScale, 0),
            CoverColour = new Vector4(c.CoverColour, 0),
        };
        // The constants are copied from the stack by pointer, so the struct's layout must match
        // the buffer in slot 6 of the shader.
        _gd.Ctx.UpdateSubresource(_christmasConstants, 0, null, (nint)(&constants), 0, 0);
        _gd.Ctx.VSSetConstantBuffer(6, _christmasConstants);
        _gd.Ctx.PSSetConstantBuffer(6, _christmasConstants);
        _christmasBound = true;
    }

    private void DrawChristmasSnow(Camera camera, bool hidden)
    {
        LastSnowFlakes = 0;
        // No snow when hidden, with no flakes, or when shaders or constants are missing;
        // LastSnowFlakes then stays 0.
        if (_christmasProfile is null || !_christmasState.Active || _christmasState.Flakes <= 0 || hidden || _snowVs is null || _christmasConstants is null) return;
        var d = _gd.Ctx;
        d.IASetInputLayout(null); // The quad is made in the vertex shader; a half-built slot would make Direct3D draw nothing
        d.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        d.RSSetState(_gd.RasterNoCull);
        // Snow tests against depth but never writes it, so the flakes do not hide each other or
        // anything drawn later.
        d.OMSetDepthStencilState(NativeDepthReadOnly, 0);
        d.OMSetBlendState(_gd.BlendAlpha);
        d.VSSetShader(_snowVs); d.PSSetShader(_snowPs);
        // Capped at 8000 flakes, each six vertices; LastSnowFlakes still reports the requested
        // count, not the capped one.
        d.Draw((uint)(Math.Min(_christmasState.Flakes, NativeChristmas.MaximumFlakes) * 6), 0);
        // And back on the world's shaders and layout for the hands, so nothing later in the frame runs on the snow's half-state
        d.IASetInputLayout(_gd.WorldLayout);
        d.VSSetShader(_gd.WorldVS); d.PSSetShader(_gd.WorldPSBlend);
        // The blend state is set again so the world's alpha blending stays in force after the
        // snow.
        d.OMSetBlendState(_gd.BlendAlpha);
        LastSnowFlakes = _christmasState.Flakes;
    }

    /// <summary>
    /// Uses the animation clock when it is finite, otherwise the renderer's own stopwatch, so the
    /// snow keeps falling either way.
    /// </summary>
    private float NativeChristmasSeconds() => (float)(double.IsFinite(NativeAnimationSeconds) ? NativeAnimationSeconds : _nativeLookClock.Elapsed.TotalSeconds);

    /// <summary>String lights looped between the lamp posts that stand close together along the streets: a cheap proxy for "one cable",
    /// without placing any geometry of its own. Rebuilt only when the lamps near the eye change or the budget does, for a frame walks
    /// every pair of posts.</summary>
    private System.Collections.Generic.List<ChristmasBulb> ChristmasStrings(System.Collections.Generic.List<Vector3> lamps, Vector3 eye)
    {
        var p = _christmasProfile;
        // The bulb budget is capped at 1500 whatever the profile asks for.
        var budget = Math.Min(_christmasState.Bulbs, NativeChristmas.MaximumBulbs);
        // The cached list is reused while the eye stays within 6 units of where it was built (36
        // is 6 squared) and the lamp count and budget are unchanged. A NaN _bulbsAt forces a
        // rebuild.
        if (!float.IsNaN(_bulbsAt.X) && Vector3.DistanceSquared(_bulbsAt, eye) <= 36 && lamps.Count == _bulbsLampCount && budget == _bulbsBudget)
            return _christmasBulbs;
        _bulbsAt = eye; _bulbsLampCount = lamps.Count; _bulbsBudget = budget;
        _christmasBulbs.Clear();
        var connected = new System.Collections.Generic.HashSet<long>();
        var index = 0;
        for (var i = 0; i < lamps.Count && _christmasBulbs.Count < budget; i++)
        {
            // Each lamp's nearest neighbour within the span, connected once per pair rather than from both sides.
            var nearest = -1; var distance = float.MaxValue;
            for (var j = 0; j < lamps.Count; j++)
            {
                if (i == j) continue;
                var dx = lamps[j].X - lamps[i].X; var dz = lamps[j].Z - lamps[i].Z;
                var along = MathF.Sqrt(dx * dx + dz * dz);
                // Only lamps within the profile's span and within 3 units of height of each other
                // are joined.
                if (along < p.MinSpan || along > p.MaxSpan || MathF.Abs(lamps[j].Y - lamps[i].Y) > 3f) continue;
                if (along >= distance) continue;
                nearest = j; distance = along;
            }
            if (nearest < 0) continue;
            // The key is order-free, so a pair found from both ends is strung once; it assumes
            // fewer than 100,000 lamps.
            var pair = (long)Math.Min(i, nearest) * 100_000 + Math.Max(i, nearest);
            if (!connected.Add(pair)) continue;

            var a = lamps[i]; var b2 = lamps[nearest];
            // Between 3 and 26 segments; bulbs sit at the inner points only, so no bulb lands on a
            // post.
            int count = Math.Clamp((int)MathF.Round(distance / p.Spacing), 3, 26);
            for (var k = 1; k < count && _christmasBulbs.Count < budget; k++)
            {
                var t = k / (float)count;
                var point = Vector3.Lerp(a, b2, t);
                // A catenary between the two lamps.
                point.Y -= 0.3f + p.Sag * distance * 4f * t * (1f - t);
                _christmasBulbs.Add(new ChristmasBulb(point, (index * 2 + k) % p.LightColours.Length, index * 1.7f + k * 2.3f));
            }
            index++;
        }
        // And a crown around each post's own torch, so every street light is lit even with no neighbour close enough for a string between them.
        for (var i = 0; i < lamps.Count && p.Crown > 0 && _christmasBulbs.Count + p.Crown <= budget; i++)
            for (var k = 0; k < p.Crown; k++)
            {
                var angle = k / (float)p.Crown * MathF.PI * 2f + i * 0.7f;
                var point = lamps[i] + new Vector3(MathF.Cos(angle) * 0.42f, -0.28f, MathF.Sin(angle) * 0.42f);
                _christmasBulbs.Add(new ChristmasBulb(point, (i + k * 2) % p.LightColours.Length, i * 1.3f + k * 1.9f));
            }
        return _christmasBulbs;
    }

    private void DisposeChristmas()
    {
        _snowVs?.Dispose(); _snowPs?.Dispose(); _christmasConstants?.Dispose();
        // Clearing _snowFailed lets a later device retry creating the shaders.
        _snowVs = null; _snowPs = null; _christmasConstants = null; _snowFailed = false;
    }
#endregion

#region Church light
    /// <summary>Window patches and light shafts drawn this frame, remembered for the overlay's old/legacy readout, read after the
    /// frame so this summary does not perturb it.</summary>
    public int LastChurchPatches { get; private set; }
    public int LastChurchShafts { get; private set; }

    /// <summary>Geometry sent to the church-light pass this frame, for the old/live telemetry overlay.</summary>
    public int LastChurchQuads { get; private set; }

    /// <summary>CPU milliseconds WorldRenderer spent preparing and encoding the church-light pass. This excludes the Direct3D driver.</summary>
    public double LastChurchMilliseconds { get; private set; }

    /// <summary>The patch's shader, the same arrangement as the ember column's: the world's own vertex type (position, colour, light)
    /// so nothing about the vertex buffers had to change, with a second per-vertex vector (the light's own colour and shape, its local
    /// brightness, the UV it covers) that the stock vertex drops on the way in. Additive. The beam's brightness is its fall through the
    /// air below the window, with the falloff's exponent written into the shader rather than sent.</summary>
    internal static string ChurchShaderSource => Shaders.World + """

        // rect.xyz the light's colour (linear, with its own intensity folded in), rect.w its kind: 0 a patch (uv its corner),
        // 1 a beam (uv: along 0 at the window to 1 where it lands, across -1..1), 2 a pool (uv its corner), 3 a mote, 4 a haze blob
        // and 5 a candle (uv -1..1 on a disc). Extra.w: the day's strength (1 for the night's light). Added to the display colours
        // scaled as the display curve's slope in the dusky interior (not through the curve itself: that whitens a little coloured light).
        struct VSChurchIn { float3 pos:POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float localLight:TEXCOORD2; };
        struct PSChurchIn { float4 pos:SV_POSITION; float2 uv:TEXCOORD0; float4 tint:TEXCOORD1; };
        PSChurchIn VSChurch(VSChurchIn i){PSChurchIn o;o.pos=mul(float4(i.pos,1),ViewProj);o.uv=i.uv;o.tint=i.rect;return o;}
        float4 PSChurch(PSChurchIn i):SV_TARGET
        {
            float a;float kind=i.tint.w;float2 edge=min(i.uv,1-i.uv);float r2=dot(i.uv,i.uv);
            if(kind<.5)a=smoothstep(0,.18,edge.x)*smoothstep(0,.18,edge.y)*.85;
            else if(kind<1.5){float across=1-i.uv.y*i.uv.y;a=across*across*smoothstep(0,.06,i.uv.x)*pow(max(1-i.uv.x,0),.8)*BEAM_K;}
            else if(kind<2.5)a=smoothstep(0,.5,edge.x)*smoothstep(0,.5,edge.y)*POOL_K;
            else if(kind<3.5)a=exp(-r2*4)*step(r2,1)*MOTE_K;
            else if(kind<4.5)a=pow(max(1-r2,0),2);
            else a=exp(-r2*6)*(1-smoothstep(.6,1,r2));
            return float4(max(i.tint.rgb*Extra.w*a,0)*1.6,1);
        }
        """.Replace("BEAM_K", 0.09f.ToString("0.####", CultureInfo.InvariantCulture), StringComparison.Ordinal)
           .Replace("POOL_K", 0.3f.ToString("0.####", CultureInfo.InvariantCulture), StringComparison.Ordinal)
           .Replace("MOTE_K", 0.5f.ToString("0.####", CultureInfo.InvariantCulture), StringComparison.Ordinal);

    private void EnsureChurchShader()
    {
        // Built on first use and kept; any compile or creation failure throws instead of disabling
        // the pass.
        if (_churchVs is not null) return;
        var vsRes = Compiler.Compile(ChurchShaderSource, "VSChurch", "church-light.hlsl", "vs_4_0", out var vsBlob, out var vsErr);
        try { if (vsRes.Failure) throw new InvalidOperationException("De kerklicht-shader kon niet worden gemaakt: " + vsErr?.AsString());
              _churchVs = _gd.Device.CreateVertexShader(vsBlob.AsSpan()); _churchLayout = _gd.Device.CreateInputLayout(D3DVertexLayout.Elements, vsBlob.AsSpan());
        } finally { vsBlob?.Dispose(); vsErr?.Dispose(); }
        var psRes = Compiler.Compile(ChurchShaderSource, "PSChurch", "church-light.hlsl", "ps_4_0", out var psBlob, out var psErr);
        try { if (psRes.Failure) throw new InvalidOperationException("De kerklicht-shader kon niet worden gemaakt: " + psErr?.AsString());
              _churchPs = _gd.Device.CreatePixelShader(psBlob.AsSpan());
        } finally { psBlob?.Dispose(); psErr?.Dispose(); }
        // One/One blending makes the pass purely additive, so the order of the church quads does
        // not matter.
        _churchBlend = _gd.Device.CreateBlendState(new BlendDescription(Blend.One, Blend.One));
    }

    /// <summary>Finds the church panes among the real church's panels: by what the model is on the disc (the exact model the stream's own
    /// panes are matched by, so every world resolves to one list), read off the anchor's own part offsets and rotations now, for a church
    /// that does not move (it is off the concourse, clear of the grid).</summary>
    private void PrepareChurchLight(RealTownPack pack, PlanetaryLegacyTerrain legacy)
    {
        // Rebuilt from scratch, so churches from an earlier town do not pile up.
        DisposeChurchLight(false);
        foreach (var b in BrickRealTownPlan.Buildings)
        {
            if (BrickRealTownPlan.BodyOf(b) != _townBody || !ChurchLighting.Models.Contains(b.Model) || !pack.Models.TryGetValue(b.Model, out var model)) continue;
            var (panes, parts) = ChurchLighting.Panes(model, pack.Parts);
            // A church with no recognised panes is skipped entirely.
            if (panes.Length == 0) continue;
            var anchor = legacy.ToGlobal(_townBody, BrickRealTownPlan.WorldPosition(b)).RelativeTo(_townAnchor);
            // Place turns by the negative angle and Unturn by the positive one, so Unturn cancels
            // the placement's rotation.
            var quarterTurns = b.QuarterTurns * MathF.PI * 0.5f;
            var church = new TownChurch { Panes = panes, Occluders = new ChurchLighting.Occluders(parts, 1f),
                Place = Matrix4x4.CreateRotationY(-quarterTurns) * Matrix4x4.CreateTranslation(anchor),
                Unturn = Matrix4x4.CreateRotationY(quarterTurns),
                Low = new Vector3(float.MaxValue), High = new Vector3(float.MinValue),
                Spill = ChurchLighting.Spill(panes), Candles = ChurchLighting.Candles(model, pack.Parts) };
            // The bounds start inverted (Low at MaxValue, High at MinValue), so the first corner
            // sets both.
            foreach (var pane in panes) foreach (var corner in pane.Corners)
            {
                var v = Vector3.Transform(corner, church.Place);
                church.Low = Vector3.Min(church.Low, v); church.High = Vector3.Max(church.High, v);
            }
            _townChurches.Add(church);
        }
    }

    /// <summary>
    /// The same cubic smoothstep as the shaders; it assumes a ≠ b.
    /// </summary>
    private static float SmoothStep(float a, float b, float x) { float t = Math.Clamp((x - a) / (b - a), 0f, 1f); return t * t * (3f - 2f * t); }
    private static float Fract(float x) => x - MathF.Floor(x);

    /// <summary>Draws this frame's church light, each window's amount the local sun's own height and colour at the pane, the whole thing
    /// the day's strength, and remembers how long the CPU spent on it.</summary>
    private void DrawChurchLight(PlanetVector origin, PlanetVector eye, Matrix4x4 viewProjection, ref FrameCB frame)
    {
        // Times only the CPU-side work, as the property's summary says.
        var started = Stopwatch.GetTimestamp();
        DrawChurchLightCore(origin, eye, viewProjection, ref frame);
        LastChurchMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }
#endregion
}
