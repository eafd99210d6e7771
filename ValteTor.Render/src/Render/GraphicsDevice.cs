/*
 * Creates a Direct3D 11 device, trying hardware first and falling back to the WARP software
 * rasterizer, then compiles the shaders, builds a fixed set of sampler, rasterizer, depth and
 * blend states, and uploads the texture atlas, in that order in the constructor. Callers pick
 * these public objects to bind for each pass. The class itself binds only the sun constants, to
 * slot 2, and the city-light constants, to slot 3. UpdateFrameCB stamps a flag derived from the
 * atlas edition into every frame buffer upload, so swapping the atlas with EnsureAtlasEdition also
 * changes what later frames tell the shaders.
 */
using System.Runtime.InteropServices;
using ValteTor.Core;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using DxgiFormat = Vortice.DXGI.Format;

namespace ValteTor.Render;

/// <summary>
/// D3D11-device + statische statepool. Compile-fouten worden als exception
/// met de HLSL-log gegooid — eenmalig bij boot, geen runtime-risico.
/// </summary>
public sealed class GraphicsDevice : IDisposable
{
    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Ctx;
    /// <summary>
    /// True only when the hardware device was skipped or failed to create and the WARP device
    /// succeeded.
    /// </summary>
    public readonly bool IsWarp;

    // Passen
    public ID3D11VertexShader WorldVS = null!;
    public ID3D11PixelShader WorldPSOpaque = null!, WorldPSBlend = null!;
    internal ID3D11PixelShader WorldPSDepth = null!;
    ID3D11Buffer? _sunConstants;
    ID3D11Buffer? _cityLightConstants;
    public ID3D11PixelShader? WorldPSSkirt;
    public ID3D11InputLayout WorldLayout = null!;
    public ID3D11VertexShader HudVS = null!;
    public ID3D11PixelShader HudPS = null!;
    public ID3D11InputLayout HudLayout = null!;
    public ID3D11VertexShader SolidVS = null!;
    public ID3D11PixelShader SolidPS = null!, SolidGhostPS = null!, SolidPartGhostPS = null!, SolidPartBlockedPS = null!;
    public ID3D11InputLayout SolidLayout = null!;

    // Constants (binding 0, per frame)
    public ID3D11Buffer FrameCBuf = null!;

    // States
    public ID3D11SamplerState PointSampler = null!, LinearSampler = null!;
    public ID3D11RasterizerState RasterNoCull = null!, RasterBackCull = null!, RasterFrontCull = null!;
    public ID3D11DepthStencilState DepthDefault = null!, DepthReadOnly = null!, DepthOff = null!;
    public ID3D11DepthStencilState DepthReversed = null!, DepthReversedReadOnly = null!;
    public ID3D11BlendState BlendOpaque = null!, BlendAlpha = null!;

    // Atlas (wereldtexturen + fonttekening in één resource)
    public ID3D11Texture2D AtlasTex = null!;
    public ID3D11ShaderResourceView AtlasSrv = null!;
    public TextureAtlas Atlas { get; private set; }
    public uint AdapterVendorId { get; private set; }
    public uint AdapterDeviceId { get; private set; }
    public ID3D11SamplerState? ShadowComparisonSampler { get; private set; }
    public bool SupportsShadowComparison { get; private set; }

    /// <summary>Herbouwt de atlas voor een andere wereldeditie als hij nog niet
    /// in de gewenste editie is. Ongewijzigd (false) bij een al correcte editie.</summary>
    public bool EnsureAtlasEdition(WorldEdition edition)
    {
        // Only the edition is compared. The new atlas keeps the current upscale factor.
        if (Atlas.Edition == edition) return false;
        // The replacement atlas is built before the old GPU objects are disposed, so an exception
        // here leaves the current texture and view intact.
        var fresh = new TextureAtlas(Atlas.UpscaleFactor, edition);
        AtlasSrv?.Dispose();
        AtlasTex?.Dispose();
        Atlas = fresh;
        // AtlasTex and AtlasSrv are replaced by new objects, so any reference taken earlier points
        // at a disposed resource.
        UploadAtlas();
        return true;
    }
    /// <summary>Adapternaam zoals DXGI die meldt; "unavailable" als die niet te lezen is.</summary>
    public string AdapterDescription { get; private set; } = "unavailable";

    public GraphicsDevice(TextureAtlas atlas, bool software = false)
    {
        Atlas = atlas;
        // Feature level 11_1 is requested first and 11_0 is accepted if the driver cannot provide
        // it.
        FeatureLevel[] fl = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
        ID3D11Device? dev = null; ID3D11DeviceContext? ctx = null;
        // With software set, short-circuiting skips the hardware attempt entirely and the WARP
        // path below always runs.
        bool hwOk = !software && D3D11.D3D11CreateDevice(null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport, fl, out dev, out ctx).Success;
        if (!hwOk)
        {
            var hr = D3D11.D3D11CreateDevice(null, DriverType.Warp,
                DeviceCreationFlags.BgraSupport, fl, out dev, out ctx);
            if (hr.Failure)
                throw new InvalidOperationException($"No D3D11 device (HW or WARP): {hr.Description}");
            IsWarp = true;
        }
        // Both branches either produce a device and context or throw, which is why the
        // null-forgiving operators hold.
        Device = dev!; Ctx = ctx!;
        // GPU-adapter (naam en PCI-nummers).
        try
        {
            using var dxgiDevice = Device.QueryInterface<IDXGIDevice>();
            dxgiDevice.GetAdapter(out var adapter);
            // A using block on a null reference is legal in C#, so a missing adapter just skips
            // the copy below.
            using (adapter)
                if (adapter is not null)
                {
                    var d = adapter.Description;
                    AdapterDescription = d.Description;
                    AdapterVendorId = d.VendorId;
                    AdapterDeviceId = d.DeviceId;
                }
        }
        catch { /* een onleesbare adapter mag de start niet blokkeren */ }
        // Order matters: the states and shaders need Device, and UploadAtlas reads the Atlas
        // assigned at the top.
        BuildShaders();
        BuildStates();
        UploadAtlas();
    }

    /// <summary>Compileert HLSL-bron; gooit bij fouten met de compilerlog.</summary>
    static ReadOnlySpan<byte> Compile(string src, string entry, string profile)
    {
        // The "shader.hlsl" name only labels positions in compiler messages; the source itself
        // comes from src.
        var hr = Vortice.D3DCompiler.Compiler.Compile(src, entry, "shader.hlsl", profile,
            out var blob, out var err);
        if (hr.Failure)
            throw new InvalidOperationException($"Shader {entry} ({profile}) failed: {err?.AsString()}");
        return blob!.AsSpan();
    }

    void BuildShaders()
    {
        // World
        var vsbc = Compile(Shaders.World, "VS", "vs_4_0");
        WorldVS = Device.CreateVertexShader(vsbc, null);
        // The input layout is validated against the vertex shader's input signature, so it must be
        // built from this bytecode before vsbc is reused.
        WorldLayout = Device.CreateInputLayout(D3DVertexLayout.Elements, vsbc);
        WorldPSOpaque = Device.CreatePixelShader(Compile(Shaders.World, "PSOpaque", "ps_4_0"), null);
        WorldPSBlend = Device.CreatePixelShader(Compile(Shaders.World, "PSBlend", "ps_4_0"), null);
        WorldPSSkirt = Device.CreatePixelShader(Compile(Shaders.World, "PSSkirt", "ps_4_0"), null);
        WorldPSDepth = Device.CreatePixelShader(Compile(Shaders.World, "PSDepth", "ps_4_0"), null);
        // D3D11 requires a constant buffer's byte width to be a multiple of 16, so the marshalled
        // size of each struct must keep that.
        _sunConstants = Device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<NativeSunConstants>(), BindFlags.ConstantBuffer));
        _cityLightConstants = Device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<NativeCityLightConstants>(), BindFlags.ConstantBuffer));
        // HUD
        vsbc = Compile(@"
Texture2D Atlas : register(t0);
SamplerState Samp : register(s0);
struct VSIn { float2 pos:POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
struct PSIn { float4 pos:SV_POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
PSIn VS(VSIn i){ PSIn o; o.pos=float4(i.pos,0,1); o.uv=i.uv; o.col=i.col; return o; }
float4 PS(PSIn i):SV_TARGET
{
    if (i.uv.x < 0) return i.col;                 // solid-colour quad (crosshair)
    float4 t = Atlas.Sample(Samp, i.uv);
    if (t.a < 0.3) discard;
    return float4(t.rgb, 1) * i.col;
}", "VS", "vs_4_0");
        // Both HUD stages are compiled from the same source text with different entry points. The
        // pixel stage returns the vertex colour unchanged when u is negative. Otherwise it samples
        // the atlas, drops texels with alpha under 0.3, and multiplies the opaque texel by the
        // vertex colour.
        HudVS = Device.CreateVertexShader(vsbc, null);
        // HudVertex.Layout has to match the shader input: float2 POSITION, float2 TEXCOORD, float4
        // COLOR.
        HudLayout = Device.CreateInputLayout(HudVertex.Layout, vsbc);
        HudPS = Device.CreatePixelShader(Compile(@"
Texture2D Atlas : register(t0);
SamplerState Samp : register(s0);
struct VSIn { float2 pos:POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
struct PSIn { float4 pos:SV_POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
PSIn VS(VSIn i){ PSIn o; o.pos=float4(i.pos,0,1); o.uv=i.uv; o.col=i.col; return o; }
float4 PS(PSIn i):SV_TARGET
{
    if (i.uv.x < 0) return i.col;                 // solid-colour quad (crosshair)
    float4 t = Atlas.Sample(Samp, i.uv);
    if (t.a < 0.3) discard;
    return float4(t.rgb, 1) * i.col;
}", "PS", "ps_4_0"), null);
        // Solid (outline + hint-boxen)
        vsbc = Compile(@"
cbuffer CB : register(b0)
{
    row_major float4x4 ViewProj;
    float4 CamPos;
    float4 Fog;
};
struct VSIn { float3 pos:POSITION; };
struct PSIn { float4 pos:SV_POSITION; };
PSIn VS(VSIn i){ PSIn o; o.pos = mul(float4(i.pos,1), ViewProj); return o; }
float4 PS(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 1); }
// MEGA-vage variant voor de blok-hint-boxen (mijn-highlight EN plaats-preview):
// zelfde donkere tint, bijna onzichtbaar -- gebruikersfeedback: zodat je bijna
// niet ziet dat de hint er is. Vereist BlendAlpha bij het tekenen.
float4 PSGhost(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 0.07); }
float4 PSPartGhost(PSIn i):SV_TARGET { return float4(0.30, 0.95, 0.65, 0.30); }
float4 PSPartBlocked(PSIn i):SV_TARGET { return float4(1.00, 0.28, 0.22, 0.28); }
", "VS", "vs_4_0");
        SolidVS = Device.CreateVertexShader(vsbc, null);
        // One float3 position at offset 0 in slot 0, matching the solid vertex shader's only
        // input.
        SolidLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, DxgiFormat.R32G32B32_Float, 0, 0),
        }, vsbc);
        // The source is kept in a variable so that all four pixel entry points compile from one
        // string. Each returns a constant colour; the three variants below the first have alpha
        // under 1.
        var src = @"
cbuffer CB : register(b0)
{
    row_major float4x4 ViewProj;
    float4 CamPos;
    float4 Fog;
};
struct VSIn { float3 pos:POSITION; };
struct PSIn { float4 pos:SV_POSITION; };
PSIn VS(VSIn i){ PSIn o; o.pos = mul(float4(i.pos,1), ViewProj); return o; }
float4 PS(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 1); }
// MEGA-vage variant voor de blok-hint-boxen (mijn-highlight EN plaats-preview):
// zelfde donkere tint, bijna onzichtbaar -- gebruikersfeedback: zodat je bijna
// niet ziet dat de hint er is. Vereist BlendAlpha bij het tekenen.
float4 PSGhost(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 0.07); }
float4 PSPartGhost(PSIn i):SV_TARGET { return float4(0.30, 0.95, 0.65, 0.30); }
float4 PSPartBlocked(PSIn i):SV_TARGET { return float4(1.00, 0.28, 0.22, 0.28); }
";
        SolidPS = Device.CreatePixelShader(Compile(src, "PS", "ps_4_0"), null);
        SolidGhostPS = Device.CreatePixelShader(Compile(src, "PSGhost", "ps_4_0"), null);
        SolidPartGhostPS = Device.CreatePixelShader(Compile(src, "PSPartGhost", "ps_4_0"), null);
        SolidPartBlockedPS = Device.CreatePixelShader(Compile(src, "PSPartBlocked", "ps_4_0"), null);
        // The solid shaders read 96 bytes of this buffer (64 for ViewProj, 16 each for CamPos and
        // Fog). UpdateFrameCB copies all 112 bytes from a FrameCB, so that struct must be at least
        // this size.
        FrameCBuf = Device.CreateBuffer(new BufferDescription(112, BindFlags.ConstantBuffer));
    }

    void BuildStates()
    {
        // MaxLOD of float.MaxValue allows every mip level. Clamp addressing keeps lookups from
        // wrapping into the opposite edge of the atlas.
        PointSampler = Device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipPoint,
            AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
            ComparisonFunc = ComparisonFunction.Never, MinLOD = 0, MaxLOD = float.MaxValue,
        });
        // Linear filtering within a mip level and point selection between levels.
        LinearSampler = Device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagLinearMipPoint,
            AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
            ComparisonFunc = ComparisonFunction.Never, MinLOD = 0, MaxLOD = float.MaxValue,
        });
        try
        {
            // The comparison sampler is created only when R32_Float supports comparison sampling.
            // Otherwise the property stays null and the flag stays false.
            if ((Device.CheckFormatSupport(Format.R32_Float) & FormatSupport.ShaderSampleComparison) != 0)
            {
                // A border of 1 with LessEqual makes lookups outside the shadow map pass for any
                // reference depth up to 1. MaxLOD 0 limits sampling to the top mip.
                ShadowComparisonSampler = Device.CreateSamplerState(new SamplerDescription
                {
                    Filter = Filter.ComparisonMinMagLinearMipPoint,
                    AddressU = TextureAddressMode.Border,
                    AddressV = TextureAddressMode.Border,
                    AddressW = TextureAddressMode.Border,
                    BorderColor = new Color4(1, 1, 1, 1),
                    ComparisonFunc = ComparisonFunction.LessEqual,
                    MinLOD = 0,
                    MaxLOD = 0,
                });
                SupportsShadowComparison = true;
            }
        }
        catch
        {
            // Any exception leaves no comparison sampler and the flag false, so startup continues
            // without it.
            ShadowComparisonSampler?.Dispose();
            ShadowComparisonSampler = null;
            SupportsShadowComparison = false;
        }
        // Clockwise triangles are front-facing. The three rasterizer states differ only in which
        // faces they cull.
        RasterNoCull = Device.CreateRasterizerState(new RasterizerDescription
        { FillMode = FillMode.Solid, CullMode = CullMode.None, FrontCounterClockwise = false, DepthClipEnable = true, MultisampleEnable = true });
        RasterBackCull = Device.CreateRasterizerState(new RasterizerDescription
        { FillMode = FillMode.Solid, CullMode = CullMode.Back, FrontCounterClockwise = false, DepthClipEnable = true, MultisampleEnable = true });
        RasterFrontCull = Device.CreateRasterizerState(new RasterizerDescription
        { FillMode = FillMode.Solid, CullMode = CullMode.Front, FrontCounterClockwise = false, DepthClipEnable = true, MultisampleEnable = true });
        // LessEqual suits a depth buffer cleared to 1. The reversed pair uses GreaterEqual for a
        // buffer cleared to 0 with near at 1. The read-only variants test depth without writing
        // it.
        DepthDefault = Device.CreateDepthStencilState(new DepthStencilDescription
        { DepthEnable = true, DepthWriteMask = DepthWriteMask.All, DepthFunc = ComparisonFunction.LessEqual });
        DepthReadOnly = Device.CreateDepthStencilState(new DepthStencilDescription
        { DepthEnable = true, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.LessEqual });
        DepthReversed = Device.CreateDepthStencilState(new DepthStencilDescription
        { DepthEnable = true, DepthWriteMask = DepthWriteMask.All, DepthFunc = ComparisonFunction.GreaterEqual });
        DepthReversedReadOnly = Device.CreateDepthStencilState(new DepthStencilDescription
        { DepthEnable = true, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.GreaterEqual });
        DepthOff = Device.CreateDepthStencilState(new DepthStencilDescription { DepthEnable = false, DepthWriteMask = DepthWriteMask.Zero });
        // Opaak en standaard bron-alpha-blending.
        BlendOpaque = Device.CreateBlendState(new BlendDescription(Blend.One, Blend.Zero));
        // The result is src*alpha + dst*(1-alpha). For example, a ghost box with alpha 0.07 keeps
        // 93% of the colour behind it.
        BlendAlpha = Device.CreateBlendState(new BlendDescription(Blend.SourceAlpha, Blend.InverseSourceAlpha));
    }

    void UploadAtlas()
    {
        // An immutable texture with one mip must receive its pixels at creation and can never be
        // updated, which is why an edition change recreates it.
        var td = new Texture2DDescription
        {
            Width = (uint)Atlas.Width, Height = (uint)Atlas.Height, MipLevels = 1, ArraySize = 1,
            Format = DxgiFormat.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
        };
        // Pinning stops the garbage collector from moving the pixel array while D3D reads it
        // through a raw pointer. The finally block unpins even if texture creation throws.
        var pin = GCHandle.Alloc(Atlas.Pixels, GCHandleType.Pinned);
        try
        {
            // The row pitch assumes tightly packed RGBA8 rows. For example, a width of 1024 gives
            // 4096 bytes per row.
            var sd = new SubresourceData(pin.AddrOfPinnedObject(), (uint)(Atlas.Width * 4));
            AtlasTex = Device.CreateTexture2D(td, [sd]);
        }
        finally { pin.Free(); }
        AtlasSrv = Device.CreateShaderResourceView(AtlasTex);
    }

    public unsafe void UpdateFrameCB(in FrameCB cb)
    {
        // A local copy is needed because an in parameter is read-only and its address is needed.
        // Editing the copy also leaves the caller's value unchanged.
        var tmp = cb;
        // Overrides whatever the caller put in Extra.Z: 1 when the current atlas edition uses
        // brick parts, 0 otherwise.
        tmp.Extra.Z = WorldEditions.UsesBrickParts(Atlas.Edition) ? 1 : 0;
        // A null box with zero pitches copies the whole 112-byte buffer from tmp.
        Ctx.UpdateSubresource(FrameCBuf, 0, null, (nint)(&tmp), 0, 0);
    }

    internal unsafe void UpdateSunConstants(in NativeSunConstants value)
    {
        var tmp = value;
        Ctx.UpdateSubresource(_sunConstants!, 0, null, (nint)(&tmp), 0, 0);
        // The sun constants are bound to slot 2 of both the vertex and pixel stages on every
        // update.
        Ctx.VSSetConstantBuffer(2, _sunConstants!);
        Ctx.PSSetConstantBuffer(2, _sunConstants!);
    }

    internal unsafe void UpdateCityLightConstants(in NativeCityLightConstants value)
    {
        var tmp = value;
        Ctx.UpdateSubresource(_cityLightConstants!, 0, null, (nint)(&tmp), 0, 0);
        // City-light constants go to pixel-stage slot 3 only.
        Ctx.PSSetConstantBuffer(3, _cityLightConstants!);
    }

    internal void DisableCityLighting()
    {
        // Unbinding slot 3 makes pixel shader reads from that constant buffer return zeros, per
        // D3D11 rules for unbound resources.
        Ctx.PSSetConstantBuffer(3, null!);
    }

    public void Dispose()
    {
        // The null-conditional calls cover fields that a partially constructed instance may never
        // have set. The context and device are released last, after the objects created from them.
        DepthReversed?.Dispose(); DepthReversedReadOnly?.Dispose();
        SolidPartGhostPS?.Dispose(); SolidPartBlockedPS?.Dispose();
        AtlasSrv?.Dispose(); AtlasTex?.Dispose(); PointSampler?.Dispose(); LinearSampler?.Dispose();
        ShadowComparisonSampler?.Dispose(); FrameCBuf?.Dispose();
        WorldPSDepth?.Dispose(); _sunConstants?.Dispose(); _cityLightConstants?.Dispose();
        Ctx?.Dispose(); Device?.Dispose();
    }
}
