/*
 * Holds the GPU-side helper types nested in WorldRenderer. The main one is an off-screen scene
 * surface: it creates colour and depth textures at a chosen sample count, and the scene draws into
 * its Rtv and Dsv. Resolve then runs pixel shaders generated at run time that average the colour
 * samples and keep the nearest depth sample, writing into single-sample targets. Consumers read
 * the result through Resource, DepthResource and ResolvedColour. The other types mostly hold
 * buffers, views and per-object working state, with Dispose or Free methods that release the
 * Direct3D objects they own.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ValteTor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.D3DCompiler;
using Vortice.DXGI;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector4 = System.Numerics.Vector4;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>Off-screen scene surface that renders at the requested sample
    /// count and resolves colour and depth to single-sample targets.</summary>
    private sealed class AntialiasingSurface : IRenderSurface, IDisposable
    {
        /// <summary>
        /// The depth texture and its views are created only when multisampling or when Output has
        /// no native depth. Otherwise the scene draws straight into the output's own depth buffer.
        /// </summary>
        private ID3D11Texture2D? _depth;
        private ID3D11DepthStencilView? _depthView;
        private ID3D11ShaderResourceView? _colourResource;
        private ID3D11ShaderResourceView? _depthResource;
        private PostTarget? _resolvedColour;
        private PostTarget? _resolvedDepth;
        /// <summary>
        /// These are compiled lazily on the first Resolve with more than one sample. The sample
        /// count is baked into the shader source, so they match this surface only.
        /// </summary>
        private ID3D11PixelShader? _resolveColour;
        private ID3D11PixelShader? _resolveDepth;
        private ID3D11PixelShader? _resolveDepthReversed;

        public IRenderSurface Output;

        public ID3D11Texture2D? ColorTexture { get; private set; }

        public ID3D11RenderTargetView? Rtv { get; private set; }

        public ID3D11ShaderResourceView? Resource => _resolvedColour?.Resource ?? _colourResource;

        /// <summary>
        /// Output's native depth comes first because, with more than one sample, Resolve writes the
        /// reduced depth into Output.Dsv. Next comes the resolved depth target, and last the
        /// surface's own depth view.
        /// </summary>
        public ID3D11ShaderResourceView? DepthResource =>
            (Output as INativeDepthSurface)?.DepthResource ?? _resolvedDepth?.Resource ?? _depthResource;

        public ID3D11Texture2D? ResolvedColour => _resolvedColour?.Texture ?? ColorTexture;

        public int Samples { get; }

        /// <summary>
        /// Counts 8 bytes per sample: 4 for the R8G8B8A8 colour and 4 for the R32 depth. For
        /// example, 1920×1080 at 4 samples gives 1920*1080*8*4 = 66,355,200. The long cast keeps
        /// large products from overflowing int, and single-sample surfaces report 0.
        /// </summary>
        public long MultisampleBytes => Samples <= 1 ? 0L : (long)Width * Height * 8L * Samples;

        /// <summary>
        /// With one sample and a native-depth output, no depth texture of its own exists, so the
        /// output's depth view is used directly.
        /// </summary>
        public ID3D11DepthStencilView? Dsv =>
            Samples == 1 && Output is INativeDepthSurface ? Output.Dsv : _depthView;

        public int Width { get; }

        public int Height { get; }

        public bool DeviceLost => Output.DeviceLost;

        /// <summary>
        /// Does nothing; this surface is an intermediate target, and Output is the surface that
        /// presents.
        /// </summary>
        public void Present()
        {
        }

        public AntialiasingSurface(GraphicsDevice device, IRenderSurface output, int samples)
        {
            Output = output;
            Width = output.Width;
            Height = output.Height;
            Samples = samples;
            try
            {
                // A typeless format lets the render-target view write UNorm while the
                // shader-resource view reads the same memory as UNorm_SRgb.
                ColorTexture = device.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Width,
                    Height = (uint)Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.R8G8B8A8_Typeless,
                    SampleDescription = new SampleDescription((uint)samples, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                });
                Rtv = device.Device.CreateRenderTargetView(ColorTexture,
                    new RenderTargetViewDescription(
                        samples > 1 ? RenderTargetViewDimension.Texture2DMultisampled : RenderTargetViewDimension.Texture2D,
                        Format.R8G8B8A8_UNorm, 0, 0, uint.MaxValue));
                ShaderResourceViewDimension viewDimension = samples > 1
                    ? ShaderResourceViewDimension.Texture2DMultisampled
                    : ShaderResourceViewDimension.Texture2D;
                _colourResource = device.Device.CreateShaderResourceView(ColorTexture,
                    new ShaderResourceViewDescription(viewDimension, Format.R8G8B8A8_UNorm_SRgb, 0, 1, 0, uint.MaxValue,
                        BufferExtendedShaderResourceViewFlags.None));

                // A multisampled colour target needs depth with the same sample count, which the
                // output's single-sample depth cannot supply. A fresh depth texture is therefore
                // made in that case, and also when the output has none.
                if (samples > 1 || output is not INativeDepthSurface)
                {
                    // The typeless format lets one texture serve as D32_Float depth for drawing
                    // and as R32_Float for the resolve shader to read.
                    _depth = device.Device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)Width,
                        Height = (uint)Height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.R32_Typeless,
                        SampleDescription = new SampleDescription((uint)samples, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource,
                    });
                    _depthView = device.Device.CreateDepthStencilView(_depth,
                        new DepthStencilViewDescription(
                            samples > 1 ? DepthStencilViewDimension.Texture2DMultisampled : DepthStencilViewDimension.Texture2D,
                            Format.D32_Float, 0, 0, uint.MaxValue, DepthStencilViewFlags.None));
                    _depthResource = device.Device.CreateShaderResourceView(_depth,
                        new ShaderResourceViewDescription(viewDimension, Format.R32_Float, 0, 1, 0, uint.MaxValue,
                            BufferExtendedShaderResourceViewFlags.None));
                }

                // Single-sample targets exist only with multisampling. A separate depth target is
                // needed only when the resolved depth cannot go into the output's depth buffer.
                if (samples > 1)
                {
                    _resolvedColour = new PostTarget(device, Width, Height, true, false, false);
                    if (output is not INativeDepthSurface)
                        _resolvedDepth = new PostTarget(device, Width, Height, false, true, false);
                }
            }
            catch
            {
                // Releases whatever was created before the failure, since the null-conditional
                // calls skip anything not yet made, and then rethrows the original exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The vertex shader must produce a full-screen triangle from three vertices with no input
        /// layout, because Draw(3, 0) runs with the layout cleared. The reversed flag selects the
        /// depth convention.
        /// </summary>
        public void Resolve(GraphicsDevice gd, ID3D11VertexShader vertex, bool reversed)
        {
            if (Samples == 1)
                return;

            bool nativeDepth = Output is INativeDepthSurface;
            if (_resolveColour is null)
            {
                // With native depth, the depth shaders write SV_DEPTH into the output's depth
                // buffer; otherwise they write the value as colour into the resolved depth target.
                string depthOut = nativeDepth ? "SV_DEPTH" : "SV_TARGET";
                // Colour is the mean of all samples. Depth keeps the nearest sample: the minimum,
                // starting from 1, for normal depth, and the maximum, starting from 0, for
                // reversed depth. For example, samples 0.2, 0.5, 1, 1 resolve to 0.2 with normal
                // depth.
                string source =
                    $"Texture2DMS<float4,{Samples}> Colour:register(t0);Texture2DMS<float,{Samples}> Depth:register(t1);" +
                    $"float4 PSColour(float4 p:SV_POSITION):SV_TARGET{{float4 c=0;[unroll]for(int i=0;i<{Samples};i++)c+=Colour.Load(int2(p.xy),i);return c/{Samples};}}" +
                    $"float PSDepth(float4 p:SV_POSITION):{depthOut}{{float d=1;[unroll]for(int i=0;i<{Samples};i++)d=min(d,Depth.Load(int2(p.xy),i));return d;}}" +
                    $"float PSDepthReversed(float4 p:SV_POSITION):{depthOut}{{float d=0;[unroll]for(int i=0;i<{Samples};i++)d=max(d,Depth.Load(int2(p.xy),i));return d;}}";
                _resolveColour = gd.Device.CreatePixelShader(CompilePost(source, "PSColour", "ps_4_0"));
                _resolveDepth = gd.Device.CreatePixelShader(CompilePost(source, "PSDepth", "ps_4_0"));
                _resolveDepthReversed = gd.Device.CreatePixelShader(CompilePost(source, "PSDepthReversed", "ps_4_0"));
            }

            ID3D11DeviceContext ctx = gd.Ctx;
            // Clears pixel-shader slots 0 to 4 so that no view of a texture about to be written
            // remains bound as an input.
            for (uint slot = 0; slot <= 4; slot++)
                ctx.PSSetShaderResource(slot, null);

            ctx.OMSetRenderTargets(_resolvedColour!.Target, null);
            ctx.RSSetViewport(0f, 0f, Width, Height, 0f, 1f);
            ctx.RSSetState(gd.RasterNoCull);
            // Depth testing is off for the colour pass so the full-screen triangle is never
            // rejected.
            ctx.OMSetDepthStencilState(gd.DepthOff, 0);
            ctx.OMSetBlendState(gd.BlendOpaque);
            ctx.IASetInputLayout(null);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(vertex);
            ctx.PSSetShader(_resolveColour);
            ctx.PSSetShaderResource(0, _colourResource);
            ctx.Draw(3, 0);
            ctx.PSSetShaderResource(0, null);

            if (nativeDepth)
            {
                // No colour target is bound here, only the output's depth. The buffer is cleared
                // to the far value (0 reversed, 1 normal), and the matching depth state is set for
                // the SV_DEPTH writes that follow.
                ctx.OMSetRenderTargets(default(ID3D11RenderTargetView), Output.Dsv);
                ctx.ClearDepthStencilView(Output.Dsv, DepthStencilClearFlags.Depth, reversed ? 0f : 1f, 0);
                ctx.OMSetDepthStencilState(reversed ? gd.DepthReversed : gd.DepthDefault, 0);
            }
            else
            {
                ctx.OMSetRenderTargets(_resolvedDepth!.Target, null);
            }

            ctx.PSSetShader(reversed ? _resolveDepthReversed : _resolveDepth);
            // Slot 1 matches the Depth register t1 in the generated shader source.
            ctx.PSSetShaderResource(1, _depthResource);
            ctx.Draw(3, 0);
            ctx.PSSetShaderResource(1, null);
        }

        /// <summary>
        /// Views are released before the textures they were created from, and shaders and resolved
        /// targets go first.
        /// </summary>
        public void Dispose()
        {
            _resolveColour?.Dispose();
            _resolveDepth?.Dispose();
            _resolveDepthReversed?.Dispose();
            _resolvedColour?.Dispose();
            _resolvedDepth?.Dispose();
            _depthResource?.Dispose();
            _colourResource?.Dispose();
            _depthView?.Dispose();
            _depth?.Dispose();
            Rtv?.Dispose();
            ColorTexture?.Dispose();
            Rtv = null;
            ColorTexture = null;
        }
    }

    private readonly record struct ChristmasBulb(Vector3 At, int Colour, float Phase);

    /// <summary>
    /// Per-church lighting state: pane and occluder data, transforms, bounds, sun directions, a
    /// patch vertex buffer with its capacity and dirty flag, and the working lists filled over
    /// successive updates.
    /// </summary>
    private sealed class TownChurch
    {
        public ChurchLighting.Pane[] Panes;
        public ChurchLighting.Occluders Occluders;
        public Matrix4x4 Place;
        public Matrix4x4 Unturn;
        public Vector3 Low;
        public Vector3 High;
        public Vector3? Sun;
        public Vector3 WorkSun;
        public int PatchQuads;
        public ID3D11Buffer? PatchBuffer;
        public int PatchCapacity;
        public bool PatchesDirty;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        public int WorkNext = -1;
        public readonly List<ChurchLighting.Patch> WorkPatches = new();
        public readonly List<ChurchLighting.Shaft> WorkShafts = new();
        public List<ChurchLighting.Beam> Beams = new();
        public List<ChurchLighting.Mote> Motes = new();
        public List<(Vector3, float, Vector3, float)> Haze = new();
        public List<ChurchLighting.Beam> Spill = new();
        public Vector3[] Candles = Array.Empty<Vector3>();
        public readonly List<Vertex> Patches = new();
    }

    private readonly record struct CinematicSlot(int Model, int PartIndex, Matrix4x4 Local, Vector2 Swatch);

    /// <summary>
    /// Owns two vertex/index buffer pairs, each with its own index count, plus level-of-detail
    /// fields and placement values.
    /// </summary>
    private sealed class Gpu
    {
        public ID3D11Buffer? VbO;
        public ID3D11Buffer? IbO;
        public ID3D11Buffer? VbB;
        public ID3D11Buffer? IbB;
        public int CountO;
        public int CountB;
        public Vector3 Center;
        public int Lod;
        public int PendingLod;

        public void Free()
        {
            VbO?.Dispose();
            IbO?.Dispose();
            VbB?.Dispose();
            IbB?.Dispose();
            // Nulling the fields makes repeated Free calls harmless. The counts and other fields
            // are left as they were.
            VbO = IbO = VbB = IbB = null;
        }

        /// <summary>
        /// Defaults that stand until assigned: a top of 256 and a half-extent of 12 on both the X
        /// and Z axes.
        /// </summary>
        public float TopY = 256f;
        public Vector2 HalfXZ = new(12f, 12f);
    }

    private sealed class NativeLandMap : IDisposable
    {
        public ID3D11Texture2D? Colour;
        public ID3D11Texture2D? Slope;
        public ID3D11ShaderResourceView? ColourView;
        public ID3D11ShaderResourceView? SlopeView;
        public float X;
        public float Z;
        public float Span;

        public void Dispose()
        {
            ColourView?.Dispose();
            SlopeView?.Dispose();
            Colour?.Dispose();
            Slope?.Dispose();
        }

        /// <summary>
        /// Packs the map corner relative to origin into x and y, the reciprocal span into z, and 1
        /// into w when a colour texture exists, else 0. For example, X=100, Z=50, origin (60, y,
        /// 20) and Span 256 give (40, 30, 0.00390625, 1).
        /// </summary>
        public Vector4 Box(Vector3 origin) =>
            new(X - origin.X, Z - origin.Z, 1f / Span, Colour is null ? 0f : 1f);
    }

    /// <summary>
    /// A thin wrapper that forwards props, joints and point transforms to a FigureActionPose built
    /// from the entity and its action state.
    /// </summary>
    private readonly struct FigurePose
    {
        private readonly FigureActionPose _pose;

        public IReadOnlyList<ModelBox> Props => _pose.Props;

        public FigurePose(Entity entity, FigureActionState state)
        {
            _pose = new FigureActionPose(entity, state);
        }

        public void Joint(ModelBox box, out Quaternion rotation, out Vector3 translation) => _pose.Joint(box, out rotation, out translation);

        public Vector3 Transform(Vector3 point, Quaternion rotation, Vector3 translation) => _pose.Transform(point, rotation, translation);
    }

    /// <summary>
    /// Holds shared vertex and normal buffers with separate opaque and glass index buffers, each
    /// with its count, plus a byte tally in Used.
    /// </summary>
    private sealed class NativeSurfaceGpu : IDisposable
    {
        public NativeGeometryProfile Profile;
        public ID3D11Buffer? Vertices;
        public ID3D11Buffer? Normals;
        public ID3D11Buffer? Opaque;
        public ID3D11Buffer? Glass;
        public int OpaqueCount;
        public int GlassCount;
        public long Used;

        public void Dispose()
        {
            Vertices?.Dispose();
            Normals?.Dispose();
            Opaque?.Dispose();
            Glass?.Dispose();
        }
    }

    /// <summary>
    /// Holds the main vertex and index buffers together with stud buffers that can be released on
    /// their own, along with bounds, flags and source data for rebuilding.
    /// </summary>
    private sealed class PlanetGpu : IDisposable
    {
        public ID3D11Buffer? VertexBuffer;
        public ID3D11Buffer? IndexBuffer;
        public ID3D11Buffer? StudVertexBuffer;
        public ID3D11Buffer? StudIndexBuffer;
        public long Version;
        public int IndexCount;
        public long BufferBytes;
        public PlanetVector Anchor;
        public bool Blend;
        public bool Far;
        public bool Atmospheric;
        public bool GroundQuads;
        public bool GroundPage;
        public bool RoadBackdrop;
        public float[]? LandQuads;
        public int GroundStudStart;
        public int GroundStudCount;
        public NativeGroundStudMesh? StudSource;
        public int StudIndexCount;
        public long StudBufferBytes;
        public Vector3 Minimum;
        public Vector3 Maximum;

        /// <summary>
        /// Drops only the stud buffers and resets their index count and byte tally, so studs can be
        /// rebuilt while the main buffers stay in place. Dispose reuses this.
        /// </summary>
        public void ReleaseStuds()
        {
            StudVertexBuffer?.Dispose();
            StudIndexBuffer?.Dispose();
            StudVertexBuffer = StudIndexBuffer = null;
            StudIndexCount = 0;
            StudBufferBytes = 0L;
        }

        public void Dispose()
        {
            VertexBuffer?.Dispose();
            IndexBuffer?.Dispose();
            ReleaseStuds();
        }

        /// <summary>
        /// Defaults to empty arrays rather than null.
        /// </summary>
        public float[] StudPatches = Array.Empty<float>();
        public PlanetPartInstances[] PartSources = Array.Empty<PlanetPartInstances>();
    }

    internal readonly partial record struct PlanetPartGroupKey(int Part, int Colour, bool Atmospheric, int X, int Y, int Z, bool Far = true);
}
