/*
 * Static tables and small helpers for WorldRenderer: HUD placement and HUD primitive builders,
 * depth-state selection, box index lists, instanced input layouts, two HLSL shaders compiled to
 * bytecode, chunk column culling, and player figure emission. The helpers get per-frame state
 * through ref scope structs (eye, far distance, simulation, HUD vertex list, aspect, arrow
 * parameters), so they must run inside a frame that has filled those scopes. Geometry is appended
 * to shared scratch lists such as _shadowScratch, _entScratch and hud.v rather than drawn here.
 * Pixel sizes become NDC by multiplying by 2 and dividing by the viewport size, which is clamped
 * to at least 1.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;
using static ValteTor.Core.Simulation;
using Vortice.Direct3D11.Shader;
using System.Linq;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// The inner quality window's rect (x0, y0, x1, y1), placed beside the HUD controls and kept above the hotbar.
    public (float, float, float, float) QualityWindowHudRect(int viewportW, int viewportH, bool pointerMode)
    {
        // Ratio of the effective UI scale to the base scale; the stored window size _qwW/_qwH is
        // multiplied by it.
        float scale = EffectiveUiScale / UiBaseScale;
        // Only the first rect from HudControlRects is used; its Item3 becomes the window's x1 and
        // its Item2, less a margin, becomes the window's y1.
        var r = HudControlRects(viewportW, viewportH, pointerMode).Item1;
        // Converts pixels to NDC span: a 200 px window on an 800 px viewport at scale 1 gives 200
        // * 2 / 800 = 0.5 units of the 2-unit screen width.
        float halfW = _qwW * scale * 2f / System.Math.Max(1, viewportW);
        float halfH = _qwH * scale * 2f / System.Math.Max(1, viewportH);
        // Shrink the frame just enough that it stays above the hotbar.
        float uiScale = UiCanvasScale;
        // A margin of 8 canvas-scaled pixels, expressed in NDC height.
        float topMarginF = 8f * uiScale / System.Math.Max(1, viewportH);
        float hotbarTopF = r.Item2 - topMarginF;
        // Room between the NDC bottom (-1) and the hotbar edge, less the margin again: with
        // hotbarTopF 0.3 and a 0.02 margin, room is 0.3 + 1 - 0.02 = 1.28.
        float minHalfH = hotbarTopF + 1f - 8f * uiScale / System.Math.Max(1, viewportH);
        // Shrinks only when the window is taller than the room and the room exceeds 0.2; with less
        // room the window keeps its full size.
        if (halfH > minHalfH && minHalfH > 0.2f)
        {
            // Width and height scale by the same factor so the window keeps its aspect: halfH 1.5
            // with room 1.28 gives shrink 0.853.
            float shrink = minHalfH / halfH;
            halfW *= shrink;
            halfH = minHalfH;
        }
        return (r.Item3 - halfW, hotbarTopF - halfH, r.Item3, hotbarTopF);
    }

    public bool LastNativeReversedDepth { get; private set; }

    /// <summary>
    /// Picks the reversed-depth or standard depth state from _nativeReversedDepth, so draw code
    /// needs no branch of its own; the read-only pair below follows the same flag.
    /// </summary>
    private ID3D11DepthStencilState NativeDepthDefault =>
        _nativeReversedDepth ? _gd.DepthReversed : _gd.DepthDefault;
    private ID3D11DepthStencilState NativeDepthReadOnly =>
        _nativeReversedDepth ? _gd.DepthReversedReadOnly : _gd.DepthReadOnly;

    /// <summary>
    /// Twelve triangles (36 indices) over eight box corners, two per face; OcclusionBoxCorners
    /// holds the same sequence.
    /// </summary>
    private static readonly int[] GhostBoxIndices =
    {
        0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
        2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5,
    };

    // ── Church candlelight: two discs per candle. ───
    private static readonly Stopwatch ChurchClock = Stopwatch.StartNew();
    /// <summary>
    /// Each candle gets an inner disc of radius 1.1 at full strength and a wider disc of radius 3.2
    /// at 0.22.
    /// </summary>
    private static readonly (float Radius, float Nits)[] CandleDiscs =
    {
        (1.1f, 1.0f),
        (3.2f, 0.22f),
    };

    public static float ChurchLightSeconds = -1f;

    /// The longest any part reaches beyond its own origin.
    private static readonly float MaximumPartSpan =
        (float)BrickPartCatalog.Parts.Max(p => Math.Max(p.BodyWidthWorld, p.BodyDepthWorld));

    /// <summary>
    /// Four wool tiles used as aurora colours.
    /// </summary>
    private static readonly Tile[] AuroraPalette = { Tile.WoolGreen, Tile.WoolRed, Tile.WoolYellow, Tile.WoolPurple };

    /// <summary>
    /// Six brightness factors, one per face; the second face (0.55) is the darkest.
    /// </summary>
    private static readonly float[] FaceLit = { 1f, 0.55f, 0.88f, 0.82f, 0.76f, 0.7f };
    /// <summary>
    /// SlotColors and SlotMarkColors each hold six entries.
    /// </summary>
    private static readonly Tile[] SlotColors = { Tile.WoolBlue, Tile.WoolRed, Tile.WoolGreen, Tile.Gold, Tile.WoolYellow, Tile.WoolPurple };
    private static readonly Vector4[] SlotMarkColors =
    {
        new(1f, 0.3f, 0.3f, 1f), new(0.3f, 0.5f, 1f, 1f), new(0.3f, 1f, 0.4f, 1f),
        new(1f, 1f, 0.3f, 1f), new(0.8f, 0.4f, 1f, 1f), new(1f, 0.6f, 0.85f, 1f),
    };
    /// <summary>
    /// Six faces, each four corner indices into the same eight-corner box numbering.
    /// </summary>
    private static readonly int[][] FaceIdx =
    {
        new[] { 4, 5, 7, 6 }, new[] { 1, 0, 2, 3 }, new[] { 0, 4, 6, 2 },
        new[] { 5, 1, 3, 7 }, new[] { 3, 7, 6, 2 }, new[] { 1, 5, 4, 0 },
    };
    public static float UiScale = 1f;
    public static float UiDisplayScale { get; private set; } = 1f;
    public static float UiPresentationScale { get; private set; } = 1f;

    /// <summary>
    /// Stored as cosines of 4 and 0.25 degrees (about 0.99756 and 0.99999), so no per-frame
    /// trigonometry is needed to get these thresholds.
    /// </summary>
    private static readonly float OcclusionTurn = MathF.Cos(4f * (MathF.PI / 180f));
    private static readonly float OcclusionStillTurn = MathF.Cos(0.25f * (MathF.PI / 180f));
    internal static readonly int[] OcclusionBoxCorners =
    {
        0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
        2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5,
    };

    /// <summary>
    /// Base vertex elements, plus per-instance data in slot 1: a float4 pose at offset 0 and a
    /// float2 shade at offset 16, stepping once per instance.
    /// </summary>
    internal static readonly InputElementDescription[] PlanetPartLayout = D3DVertexLayout.Elements.Concat(new[]
    {
        new InputElementDescription("INSTANCEPOSE", 0, Format.R32G32B32A32_Float, 0, 1, InputClassification.PerInstanceData, 1),
        new InputElementDescription("INSTANCESHADE", 0, Format.R32G32_Float, 16, 1, InputClassification.PerInstanceData, 1),
    }).ToArray();

    /// <summary>
    /// Slot 1 carries four float4 rows at offsets 0, 16, 32 and 48, one 64-byte 4x4 matrix per
    /// instance; NORMAL comes per vertex from a separate slot 2.
    /// </summary>
    internal static readonly InputElementDescription[] TownLayout = D3DVertexLayout.Elements.Concat(new[]
    {
        new InputElementDescription("INSTANCEROW", 0, Format.R32G32B32A32_Float, 0, 1, InputClassification.PerInstanceData, 1),
        new InputElementDescription("INSTANCEROW", 1, Format.R32G32B32A32_Float, 16, 1, InputClassification.PerInstanceData, 1),
        new InputElementDescription("INSTANCEROW", 2, Format.R32G32B32A32_Float, 32, 1, InputClassification.PerInstanceData, 1),
        new InputElementDescription("INSTANCEROW", 3, Format.R32G32B32A32_Float, 48, 1, InputClassification.PerInstanceData, 1),
        new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 0, 2, InputClassification.PerVertexData, 0),
    }).ToArray();

    /// <summary>
    /// Same twelve-triangle box but with a different corner ordering from GhostBoxIndices, so the
    /// two lists cannot be swapped.
    /// </summary>
    private static readonly int[] TownBoxIndices =
    {
        0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1,
        2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3,
    };

    public static float RealTownLodDistance = 48f;

    /// <summary>
    /// Cosine of 8 degrees, a coarser threshold than the occlusion ones.
    /// </summary>
    private static readonly float TownRepackTurn = MathF.Cos(8f * (MathF.PI / 180f));

    internal static readonly Vector2 ToyStorySurfaceMarker = new(1, 1);

    /// <summary>
    /// HUD bar size in logical pixels, 180 by 48.
    /// </summary>
    public static (int W, int H) HudBarLogicalSize = (180, 48);

    // ── Anti-aliasing post pass ──────────────
    internal static byte[] CompileAntialiasingShader(string entry, string profile)
    {
        // VS builds one oversized triangle from SV_VertexID alone: ids 0, 1 and 2 give uv (0,0),
        // (2,0) and (0,2) and positions (-1,1), (3,1) and (-1,-3), covering the screen with no
        // vertex buffer. Read clamps every tap to the Viewport rect, so sampling stays inside the
        // viewport's region. PS compares the sqrt-luma of four diagonal neighbours; if their
        // spread is under max(0.03, 12.5% of the brightest), the centre passes through. Otherwise
        // it blends along the edge direction and uses the wider four-tap blend unless its luma
        // leaves the neighbourhood range. Glow adds light above 0.62 from 16 ring taps when
        // Grade.w > 0. Encode applies the sRGB transfer curve, and Beauty runs only if vignette,
        // contrast or saturation is non-zero.
        const string HlslSource = @"
Texture2D Scene : register(t0);
SamplerState Linear : register(s0);
cbuffer AntiAliasing : register(b3) { float4 Texel; float4 Viewport; float4 Grade; }; // Grade: vignette, contrast, saturation, bloom (all 0 = classic look)
float4 VS(uint vertex:SV_VertexID):SV_POSITION
{
    float2 uv=float2((vertex<<1)&2,vertex&2);
    return float4(uv*float2(2,-2)+float2(-1,1),0,1);
}
float3 Read(float2 uv){ return Scene.SampleLevel(Linear,clamp(uv,Viewport.xy,Viewport.zw),0).rgb; }
float Luma(float3 rgb){return dot(sqrt(max(rgb,0)),float3(.299,.587,.114));}
float3 Encode(float3 rgb)
{
    rgb=max(rgb,0);float3 a=rgb*12.92,b=1.055*pow(rgb,1.0/2.4)-.055;
    return saturate(float3(rgb.x<=.0031308?a.x:b.x,rgb.y<=.0031308?a.y:b.y,rgb.z<=.0031308?a.z:b.z));
}
// Soft glow from the brightest parts of the scene (sun glints, lamps, white plastic), two rings of eight taps.
float3 Glow(float2 uv)
{
    float3 sum=0;
    [unroll] for(int ring=0;ring<2;ring++)
    {
        float radius=(ring==0?9.0:22.0);
        [unroll] for(int k=0;k<8;k++)
        {
            float angle=k*.785398+ring*.39;
            float2 offset=float2(cos(angle),sin(angle))*radius*Texel.xy;
            float3 c=Read(uv+offset);
            sum+=max(c-.62,0)*(ring==0?1.0:.7);
        }
    }
    return sum*(1.0/12.0);
}
// Display-space finishing: gentle S-curve, a touch more colour, and a vignette that follows the viewport.
float3 Beauty(float3 d,float2 uv)
{
    float luma=dot(d,float3(.299,.587,.114));
    d=lerp(d,d*d*(3-2*d),Grade.y);
    d=lerp(luma.xxx,d,1+Grade.z);
    float2 local=(uv-Viewport.xy)/max(Viewport.zw-Viewport.xy,float2(.0001,.0001))-.5;
    float edge=length(local*float2(1.0,.82))*1.35;
    d*=1-Grade.x*smoothstep(.42,1.05,edge);
    return saturate(d);
}
float4 PS(float4 position:SV_POSITION):SV_TARGET
{
    float2 uv=position.xy*Texel.xy;
    float3 centre=Read(uv);
    float nw=Luma(Read(uv+float2(-1,-1)*Texel.xy));
    float ne=Luma(Read(uv+float2(1,-1)*Texel.xy));
    float sw=Luma(Read(uv+float2(-1,1)*Texel.xy));
    float se=Luma(Read(uv+float2(1,1)*Texel.xy));
    float middle=Luma(centre);
    float lo=min(middle,min(min(nw,ne),min(sw,se))),hi=max(middle,max(max(nw,ne),max(sw,se)));
    float3 rgb;
    if(hi-lo<max(.03,hi*.125))rgb=centre;
    else
    {
    float2 direction=float2(-((nw+ne)-(sw+se)),(nw+sw)-(ne+se));
    float reduce=max((nw+ne+sw+se)*.03125,.0078125);
    direction=clamp(direction/(min(abs(direction.x),abs(direction.y))+reduce),-4,4)*Texel.xy;
    float3 a=(Read(uv-direction/6)+Read(uv+direction/6))*.5;
    float3 b=a*.5+(Read(uv-direction*.5)+Read(uv+direction*.5))*.25;
    float lumaB=Luma(b);
    rgb=lumaB<lo||lumaB>hi?a:b;
    }
    if(Grade.w>0)rgb+=Glow(uv)*Grade.w;
    float3 outColour=Encode(rgb);
    if(Grade.x>0||Grade.y>0||Grade.z>0)outColour=Beauty(outColour,uv);
    return float4(outColour,1);
}";

        // A failed compile throws with the compiler's message, or a fixed text when there is none.
        var result = Compiler.Compile(HlslSource, entry, "native-antialiasing.hlsl", profile, out Blob blob, out Blob error);
        try
        {
            if (result.Failure)
                throw new InvalidOperationException(error?.AsString() ?? "Antialiasing shader failed.");
            // ToArray copies the bytecode into a managed array before the finally block disposes
            // the blob, so the result outlives it.
            return blob.AsSpan().ToArray();
        }
        finally
        {
            // Both blobs are disposed on success and on the throw path; either may be null.
            blob?.Dispose();
            error?.Dispose();
        }
    }

    internal static byte[] CompileChristmasSnowShader(string entry, string profile)
    {
        // Same compile, copy and dispose pattern as the antialiasing shader.
        var result = Compiler.Compile(ChristmasSnowShaderSource, entry, "christmas-snow.hlsl", profile, out Blob blob, out Blob error);
        try
        {
            if (result.Failure)
                throw new InvalidOperationException(error?.AsString() ?? "Christmas snow shader failed.");
            return blob.AsSpan().ToArray();
        }
        finally
        {
            blob?.Dispose();
            error?.Dispose();
        }
    }

    private bool PlanetGpuMissing(string key) => !_planetGpu.ContainsKey(key);

    /// <summary>
    /// C# % keeps the dividend's sign, so a second wrap is needed. With _cloudLarge 10: -3 % 10 =
    /// -3, then (-3 + 10) % 10 = 7; for 23 it gives 3, then 13 % 10 = 3. The result lies in [0,
    /// _cloudLarge).
    /// </summary>
    private float WrapCloudOffset(float v)
    {
        float wrapped = v % _cloudLarge;
        return (wrapped + _cloudLarge) % _cloudLarge;
    }

    private bool ChunkColumnVisible(Vector3 c, float topY, Vector2 halfXZ, ref ChunkCullScope cull)
    {
        // The squared horizontal distance is needed only after the view-distance check passes.
        float dx = c.X - cull.eye.X, dz = c.Z - cull.eye.Z;
        float distanceSq = dx * dx + dz * dz;
        if (!ChunkWithinViewDistance(c, cull.eye, cull.far, halfXZ.X, halfXZ.Y)) return false;
        // Columns within 24 units horizontally count as visible without any plane test.
        if (distanceSq <= 24f * 24f) return true;
        float rh = halfXZ.X, rd = halfXZ.Y;
        // Tight bounds use the column's solid top; otherwise the column spans 256 tall.
        float my = TightChunkBounds ? (topY + 2f) : 256f, cy = my * 0.5f, rv = my * 0.5f;
        // Tests only the first four planes in _frustum, each as a box against a plane.
        for (int i = 0; i < 4; i++)
        {
            Vector4 p = _frustum[i];
            float d = p.X * c.X + p.Y * cy + p.Z * c.Z + p.W;
            // Projected half-extent of the box on the plane normal; the box is rejected only when
            // its centre is farther behind the plane than this.
            float radius = MathF.Abs(p.X) * rh + MathF.Abs(p.Y) * rv + MathF.Abs(p.Z) * rd;
            if (d < -radius) return false;
        }
        return true;
    }

    private bool EyeInsideDrivenSolid(Vector3 pos, float radius, float minY, float maxY, bool p1Driving, int splitDriver, ref EntityDrawScope frame)
    {
        // The render eye counts as a player's only if it lies within 0.1 units (0.01 squared) of
        // that camera's eye; player 1 counts only while p1Driving.
        bool isEyePlayer = (p1Driving && Vector3.DistanceSquared(frame.eye, frame.sim.Camera.Eye) < 0.01f);
        if (splitDriver == 2) isEyePlayer |= Vector3.DistanceSquared(frame.eye, frame.sim.Camera2.Eye) < 0.01f;
        else if (splitDriver == 3) isEyePlayer |= Vector3.DistanceSquared(frame.eye, frame.sim.Camera3.Eye) < 0.01f;
        else if (splitDriver == 4) isEyePlayer |= Vector3.DistanceSquared(frame.eye, frame.sim.Camera4.Eye) < 0.01f;
        if (!isEyePlayer) return false;
        Vector3 d = frame.eye - pos;
        // The eye must fall inside a vertical cylinder of the given radius around pos, with minY
        // and maxY measured relative to pos.Y.
        return d.X * d.X + d.Z * d.Z <= radius * radius && d.Y >= minY && d.Y <= maxY;
    }

    /// <summary>
    /// Byte 255 and values at or above 250 both mean no tile.
    /// </summary>
    internal static Tile? TileFromByte(byte b) =>
        b == 255 || b >= 250 ? null : (Tile)b;

    private void DrawPlayerFigure(Vector3 pos, Tile color, Tile? hat, Tile skin, Tile? hair, Tile eyes, Tile? accessory,
        Tile? cape, Emote emote, int slot, ref EntityDrawScope frame)
    {
        if (frame.sim.IsThemeParkRider(slot)) return;
        // Slot 1 and any slot other than 2 to 4 map to the first player.
        Player pl = slot switch { 2 => frame.sim.Player2, 3 => frame.sim.Player3, 4 => frame.sim.Player4, _ => frame.sim.Player };

        bool inBoat = slot == 1 ? frame.sim.InBoat : (frame.sim.BoatSplitDriver == slot);
        bool seatedAircraft = frame.sim.TryGetLocalAircraftPilot(slot, out AircraftPilotAnchor aircraft);
        // The viewing player index falls back to 1 when outside 1 to 4.
        int at = frame.playerIndex is >= 1 and <= 4 ? frame.playerIndex : 1;
        bool ownBackward = slot == at && !seatedAircraft && !inBoat && frame.sim.SeesOwnFigure(slot);
        // In a town vehicle the cockpit flag comes from TownVehicleCockpitFor; otherwise it is
        // true for slots other than 1, and for slot 1 only with CockpitView.
        bool town = seatedAircraft && (frame.sim.InTownVehicleFor(slot)
            ? frame.sim.TownVehicleCockpitFor(slot)
            : slot != 1 || frame.sim.CockpitView);
        // The viewer's own figure is hidden unless it is shown from behind. In an aircraft it is
        // hidden only when town is true; otherwise it is hidden unless in a boat, and player 1 in
        // a boat is hidden too under CockpitView.
        if (slot == at && !ownBackward && (seatedAircraft ? town : !inBoat || slot == 1 && frame.sim.CockpitView))
            return;
        // Figures farther than frame.far from the eye are skipped before any geometry is added.
        if ((pos - frame.eye).Length() > frame.far) return;
        bool inCat = frame.sim.IsLocalPetMounted(slot);
        Vector3 drawPos = seatedAircraft ? aircraft.Position
            : inBoat ? BoatPilotRenderPosition(frame.sim.BoatPos, frame.sim.BoatYaw, frame.sim.BoatKind)
            : inCat ? SceneGeometryWriter.PetRiderRenderPosition(pos) : pos;

        // A seated player's shadow and body height come from the supporting surface under pos, not
        // from pos.Y.
        float office = pl.Sitting ? PlayerAvatarSupportY(frame.sim.World, pos, true) : pos.Y;
        // In a boat the shadow sits 0.85 above the boat render position; otherwise it is lifted
        // 0.02 above the support height.
        Vector3 c = inBoat ? new Vector3(drawPos.X, drawPos.Y + 0.85f, drawPos.Z) : new Vector3(pos.X, office + 0.02f, pos.Z);
        // Half extents of 0.3 give a 0.6 by 0.6 shadow square.
        Vector3 hx = new(0.3f, 0, 0), hz = new(0, 0, 0.3f);
        float u0, v0, u1, v1;
        _gd.Atlas.GetUV(Tile.EntityShadow, out u0, out v0, out u1, out v1);
        if (!seatedAircraft)
        {
            // Six vertices form two triangles over the four corners, with v1 on the -Z side and v0
            // on the +Z side.
            _shadowScratch.Add(new Vertex(c - hx - hz, new Vector2(u0, v1), 0.18f));
            _shadowScratch.Add(new Vertex(c - hx + hz, new Vector2(u0, v0), 0.18f));
            _shadowScratch.Add(new Vertex(c + hx + hz, new Vector2(u1, v0), 0.18f));
            _shadowScratch.Add(new Vertex(c - hx - hz, new Vector2(u0, v1), 0.18f));
            _shadowScratch.Add(new Vertex(c + hx + hz, new Vector2(u1, v0), 0.18f));
            _shadowScratch.Add(new Vertex(c + hx - hz, new Vector2(u1, v1), 0.18f));
        }

        // Yaw toward the eye, measured from +Z: an eye directly along +X gives atan2(1, 0) = π/2.
        float yawAngle = MathF.Atan2(frame.eye.X - pos.X, frame.eye.Z - pos.Z);
        // The lift from pos up to the seat, never negative.
        float ySit = pl.Sitting && !seatedAircraft ? MathF.Max(0f, office - pos.Y) : 0f;
        // The scratch count before emission; after the call it gives the number of vertices this
        // figure added.
        int hs = _entScratch.Count;
        Vector3 figurePos = drawPos;
        // Aircraft, boat and pet yaw take priority, then the seated yaw, then the camera yaw when
        // seen from behind or carrying cargo, and only otherwise facing the eye.
        float figureYaw = seatedAircraft ? aircraft.Yaw : inBoat ? frame.sim.BoatYaw : inCat ? frame.sim.GetLocalPetMount(slot).Yaw
            : pl.Sitting ? pl.SeatedYaw : ownBackward || frame.sim.StoryMissionCarrying(slot)
            ? frame.sim.LocalCamera(slot).Yaw : yawAngle;
        EmitPlayerCharacter3D(figurePos, figureYaw, color, hat, skin, hair, eyes, accessory, cape, emote,
            slot == 1 ? frame.sim.PlayerExtraKind : PlayerExtra.None, frame.sim.PlayerExtraTile,
            seatedAircraft || inBoat || pl.Sitting || inCat, !seatedAircraft && pl.Crouching, ySit, inBoat,
            seatedAircraft ? aircraft.PilotFrame : default(Matrix4x4?),
            seatedAircraft || inBoat ? default : frame.sim.LocalPlayerAirPose(slot), frame.sim.LocalPlayerLocomotion(slot),
            frame.sim.FigureStyleFor(slot), frame.sim.StoryMissionCarrying(slot) && frame.sim.StoryMissionCargoVisible(slot));
        if (inBoat) LastBoatPilotGeometryVertices += _entScratch.Count - hs;
    }

    private void AddHudIconTile(float tx, float ty, float tw, float th, Tile icon, bool active, Vector4 color, ref HudScope hud)
    {
        _gd.Atlas.GetUV(icon, out float u0, out float v0, out float u1, out float v1);
        float rim = active ? 0.01f : 0.005f;
        // The rim grows the frame on every side, with the x growth divided by aspect so it is
        // equally thick on screen; active icons get a thicker orange rim.
        AddQuad(hud.v, tx - rim / hud.aspect, ty - rim, tx + tw + rim / hud.aspect, ty + th + rim,
            active ? new Vector4(1, 0.80f, 0.42f, 1) : new Vector4(0.086f, 0.098f, 0.165f, 0.95f));
        // Passes v1 then v0, so the atlas image is flipped vertically to match HUD orientation.
        AddQuadUV(hud.v, tx, ty, tx + tw, ty + th, u0, v1, u1, v0, Vector4.One);
        // A 0.006-tall colour strip along the ty + th edge of the icon.
        AddQuad(hud.v, tx, ty + th - 0.006f, tx + tw, ty + th, color);
    }

    /// <summary>
    /// Rotates a local point by the angle whose cosine and sine are stored in the arrow scope: at
    /// 90 degrees, (1, 0) maps to (0, -1).
    /// </summary>
    private static (float Rx, float Ry) RotateLocal(float lx_, float ly_, ref CompassArrowScope arrow) =>
        (lx_ * arrow.cosA + ly_ * arrow.sinA, -lx_ * arrow.sinA + ly_ * arrow.cosA);

    private void AddHudSegment(float ax, float ay, float bx2, float by2, float halfW, Vector4 col, ref HudScope hud, ref CompassArrowScope arrow)
    {
        // Segments shorter than 1e-5 are dropped, which also avoids dividing by a zero length.
        float dx = bx2 - ax, dy = by2 - ay;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 1e-5f) return;
        // A perpendicular offset of length halfW; each endpoint is pushed both ways to form a quad
        // of two triangles, with x offsets divided by aspect and everything shifted to the arrow
        // centre.
        float px = -dy / length * halfW, py = dx / length * halfW;
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (ax + px) / hud.aspect, arrow.ccy + ay + py), new Vector2(-1, -1), col));
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (ax - px) / hud.aspect, arrow.ccy + ay - py), new Vector2(-1, -1), col));
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (bx2 - px) / hud.aspect, arrow.ccy + by2 - py), new Vector2(-1, -1), col));
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (ax + px) / hud.aspect, arrow.ccy + ay + py), new Vector2(-1, -1), col));
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (bx2 - px) / hud.aspect, arrow.ccy + by2 - py), new Vector2(-1, -1), col));
        hud.v.Add(new HudVertex(new Vector2(arrow.ccx + (bx2 + px) / hud.aspect, arrow.ccy + by2 + py), new Vector2(-1, -1), col));
    }

    private void AddHudArrow(float halfW, Vector4 col, ref HudScope hud, ref CompassArrowScope arrow)
    {
        (float hx, float hy) = RotateLocal(0f, arrow.tip, ref arrow);
        (float llx, float lly) = RotateLocal(-arrow.armL * arrow.armSpread, arrow.tip - arrow.armL, ref arrow);
        (float rlx, float rly) = RotateLocal(arrow.armL * arrow.armSpread, arrow.tip - arrow.armL, ref arrow);
        (float sx, float sy) = RotateLocal(0f, arrow.tip - arrow.armL * arrow.shaftLen, ref arrow);
        // Both arms start at the rotated tip (0, tip) and end armL lower, spread sideways by armL
        // * armSpread.
        AddHudSegment(hx, hy, llx, lly, halfW, col, ref hud, ref arrow);
        AddHudSegment(hx, hy, rlx, rly, halfW, col, ref hud, ref arrow);
        // The shaft runs from the tip down to tip - armL * shaftLen and is drawn at 72% of the arm
        // width.
        AddHudSegment(hx, hy, sx, sy, halfW * 0.72f, col, ref hud, ref arrow);
    }

    private void AddHudSteppedShape(float ox, float oy, float grow, Vector4 col, ref HudScope hud, ref PointerArrowScope shape)
    {
        // Eleven rows stacked toward smaller y, each rh tall, with the right edge growing by 0.95
        // * rw per row: rw + grow at k = 0 and 10.5 * rw + grow at k = 10.
        for (int k = 0; k < 11; k++)
        {
            float yb = oy - k * shape.rh, yt = yb - shape.rh;
            float halfW = (1f + k * 0.95f) * shape.rw + grow;
            // grow widens only the left and right edges; row heights stay rh.
            AddQuad(hud.v, ox - grow, yt, ox + halfW, yb, col);
        }
        // Six more rows below the first eleven, each a fixed 2.8 * rw wide and shifted right by
        // 0.3 * rw per row.
        float staffHalf = shape.rw * 2.8f;
        for (int k = 0; k < 6; k++)
        {
            float yb = oy - (11 + k) * shape.rh, yt = yb - shape.rh;
            float cx = ox + shape.rw * (3f + k * 0.3f);
            AddQuad(hud.v, cx - grow, yt, cx + staffHalf + grow, yb, col);
        }
    }

    /// <summary>
    /// Maps bytes the same way as TileFromByte: 250 to 255 give null and any other value is cast to
    /// a tile.
    /// </summary>
    internal static Tile? OptionalTile(byte value) =>
        value == 255 || value >= 250 ? null : (Tile?)value;
}
