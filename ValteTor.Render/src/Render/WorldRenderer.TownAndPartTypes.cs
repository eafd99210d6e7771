using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using VColor = Vortice.Mathematics.Color4;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    sealed class OcclusionState
    {
        // Two queries ping-pong: the result is read without blocking the query just issued.
        public ID3D11Query Query;
        // A block-level query on the other eye skipped refreshes it,
        // so their differing answers can never be spliced together.
        public ID3D11Query Near;
        public bool Pending;
        public int Hidden;
        public PlanetVector AnswerEye, AskedEye;
        // The frame a box was queried under, refreshed only once the draw count has stopped changing.
        public long Asked = -10;
        // The frame a box last touched, refreshed at least every few frames to bound the staleness.
        public long Seen = -10;
        public Vector3 AnswerForward;
        public Vector3 AskedForward;
        public bool AnswerWhole, AskedWhole, AnswerNear;
    }

    readonly record struct OcclusionKey(object Item, int Index, int Local);

    internal readonly partial record struct PlanetPartGroupKey;
    /// <summary>
    /// Sequential layout keeps the field order in memory equal to declaration order, so arrays of
    /// this struct can be uploaded as raw bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TownInstance
    {
        public Vector4 Row0, Row1, Row2, Swatch;
        /// <summary>
        /// Four Vector4 fields of 16 bytes give 64. This must match the sequential layout the GPU
        /// instance buffer reads.
        /// </summary>
        public const int Stride = 64;
        // A placement matrix unpacked into three affine rows.
        public static TownInstance From(Matrix4x4 m, Vector2 swatch, float shade = 1, float glow = 0) =>
            new() { Row0 = new(m.M11, m.M21, m.M31, m.M41), Row1 = new(m.M12, m.M22, m.M32, m.M42), Row2 = new(m.M13, m.M23, m.M33, m.M43), Swatch = new(swatch.X, swatch.Y, shade, glow) };
    }
    struct TownBatch
    {
        public int BaseVertex, StartIndex, BodyIndexCount, IndexCount, BlendBaseVertex, BlendStartIndex, BlendIndexCount, StartInstance, Count;
        // Figure- or vehicle-owned studs the instance layout cannot state as glow.
        public int StudCount, FirstRange, RangeCount;
        public bool Small;
        public Vector3 Centre;
        public float Radius;
        // The far-LOD proxy: its geometry, body/blend split, and the full-range counts that let a proxy grouping's few
        // survivors rebucket the batch rather than departing from each of its own oversized calls.
        public int DrawStart, DrawCount, DrawStuds, Part;
        public int LodBaseVertex, LodStartIndex, LodIndexCount, LodBlendBaseVertex, LodBlendStartIndex, LodBlendIndexCount;
        public int DrawLod;
        /// <summary>
        /// A batch has a far proxy only when either its body or blend part has indices. A zero
        /// total means the full geometry is always drawn.
        /// </summary>
        public bool HasLod => LodIndexCount + LodBlendIndexCount > 0;
        // True while the device holds this batch's instance data. batch.StudCount doubles as the batches' stud offsets,
        // so existence can no longer be read off it: a zero now just means a batch with no fine studs of its own.
        public bool Own;
    }
    readonly record struct TownRange(int Building, int Start, int Studded, int Plain);
    readonly partial record struct TownFigureSlot(int Building, int Slot, Matrix4x4 Local, Matrix4x4 Place, Vector2 Swatch, float Shade,
        int Figure, bool Rides, int Joint, Vector3 Pivot, Vector3 Up, Vector3 Right, Vector3 World, int Vehicle)
    {
        public bool Sweeps { get; init; }
        public bool StoryAssigned { get; init; }
        /// <summary>
        /// -1 marks a figure with no story prop.
        /// </summary>
        public int StoryProp { get; init; } = -1;
        public Vector3 WheelCentre { get; init; }
        public Vector3 WheelAxle { get; init; }
        public float WheelRadius { get; init; }
        /// <summary>
        /// -1 marks a slot not yet bound to an instance.
        /// </summary>
        public int Instance { get; init; } = -1;
        public float Glow { get; init; }
        // The figure's torso-row box as of the last pose stamp, whether or not the LOD gate is drawing it today.
        public Matrix4x4 Box { get; init; }
        public Vector2 BoxSwatch { get; init; }
        // Building-local anchor and reach of the figure's cube, standing through the timed far gate's
        // bound when no near walk has observed it. Reach is unscaled: the facing face is orientation-invariant.
        public Vector3 Anchor { get; init; }
        public float Reach { get; init; }
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct PlanetPartInstance
    {
        /// <summary>
        /// Pose.W is the rotation value handed to Rotate, and XYZ is the translation added
        /// afterwards.
        /// </summary>
        public readonly Vector3 Transform(Vector3 point) => BrickPartPlacement.Rotate(point, Pose.W) + new Vector3(Pose.X, Pose.Y, Pose.Z);
        public Vector4 Pose;
        public Vector2 Shade;
        /// <summary>
        /// A 16-byte Vector4 plus an 8-byte Vector2 give 24. This must match the field order above.
        /// </summary>
        public const int Stride = 24;
    }
    internal sealed record PlanetPartInstances(int PartIndex, int Colour, PlanetPartInstance[] Instances);
    sealed class PlanetPartPrototype : IDisposable
    {
        public ID3D11Buffer VertexBuffer, IndexBuffer;
        public int IndexCount, References;
        public long Bytes;
        public Vector3 Min, Max;
        public void Dispose() { VertexBuffer?.Dispose(); IndexBuffer?.Dispose(); }
    }
    sealed class PlanetPartBatch : IDisposable
    {
        public PlanetPartPrototype Prototype;
        public ID3D11Buffer InstanceBuffer;
        public int Count;
        public bool Atmospheric, Far;
        public int Colour;
        public Vector3 Min, Max;
        public void Dispose()
        {
            InstanceBuffer?.Dispose();
            // Nulling lets Dispose run more than once without disposing the buffer twice.
            InstanceBuffer = null;
            // The batch gives up its share of the prototype, and nulling it makes a second Dispose
            // unable to decrement the count again.
            if (Prototype != null) Prototype.References--;
            Prototype = null;
        }
    }
    sealed class PlanetPartView : IDisposable
    {
        public PlanetVector Anchor;
        /// <summary>
        /// Ordinal comparison makes keys differing only by case or culture distinct entries.
        /// </summary>
        public readonly Dictionary<string, long> Versions = new(StringComparer.Ordinal);
        public PlanetPartBatch[] Batches = Array.Empty<PlanetPartBatch>();
        public void Dispose()
        {
            foreach (var batch in Batches) batch.Dispose();
            // The array is reset to empty so a repeated Dispose finds no batches to release again.
            Batches = Array.Empty<PlanetPartBatch>();
            Versions.Clear();
        }
    }

    // One intermediate render target: HDR scene, bright pass, three bloom mips, or the SSR view-space colour.
    // `pair` makes the format a two-channel 8-bit unorm pair and `scalar` a single 32-bit float, for data targets.
    sealed class PostTarget : IDisposable
    {
        public ID3D11Texture2D Texture;
        public ID3D11RenderTargetView Target;
        public ID3D11ShaderResourceView Resource;
        public readonly int Width, Height;
        public readonly long Bytes;
        public PostTarget(GraphicsDevice gd, int w, int h, bool srgb = true, bool scalar = false, bool pair = false)
        {
            Width = w; Height = h;
            // Bytes per texel are 2 for the pair format and 4 otherwise. R32_Float and RGBA8 are
            // both 4. For example, 1920×1080 RGBA gives 8,294,400 bytes.
            Bytes = (long)w * h * (pair ? 2 : 4);
            // Colour targets are stored typeless so the views below can read and write the same
            // texels as either sRGB or linear UNorm.
            var storage = pair ? Format.R8G8_UNorm : scalar ? Format.R32_Float : Format.R8G8B8A8_Typeless;
            var target = pair ? Format.R8G8_UNorm : scalar ? Format.R32_Float : srgb ? Format.R8G8B8A8_UNorm_SRgb : Format.R8G8B8A8_UNorm;
            try
            {
                Texture = gd.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)w,
                    Height = (uint)h,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = storage,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
                });
                // Both views use the format chosen above, so a typeless texture gets a concrete
                // format here and a pair or scalar texture reuses its own.
                Target = gd.Device.CreateRenderTargetView(Texture, new RenderTargetViewDescription(RenderTargetViewDimension.Texture2D, target));
                Resource = gd.Device.CreateShaderResourceView(Texture, new ShaderResourceViewDescription(ShaderResourceViewDimension.Texture2D, target, 0, 1, 0, uint.MaxValue));
            }
            catch
            {
                // A shrink rebuild that fails part-way would otherwise leak the smaller targets already created.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Views are released before the texture they reference. Each release is null-guarded, so
        /// this also works on a half-built target from the failed constructor.
        /// </summary>
        public void Dispose() { Resource?.Dispose(); Target?.Dispose(); Texture?.Dispose(); }
    }
}
