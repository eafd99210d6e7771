/*
 * Keeps a far-terrain mesh in one vertex and index buffer pair and rebuilds it once the viewer
 * moves far from its center. A rebuild runs either inline through Build or on a pool task that
 * parks its buffers in a lock-guarded pending slot. The render thread then calls SyncPending
 * before Draw to swap them in, so frames keep drawing the old mesh in the meantime. Dispose waits
 * briefly for the task, then releases the pending and current buffers.
 */
using System.Diagnostics;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;
using Device = Vortice.Direct3D11.ID3D11Device;
using Task = System.Threading.Tasks.Task;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Malha distante sobre o terreno editado.</summary>
public sealed class DistantSkirt : DistantTerrainMesh, IDisposable
{
    private readonly GraphicsDevice _gd;
    private Buffer? _vb, _ib;
    private int _indexCount;
    private bool _built;
    private Vector2 _center;

    /// <summary>True = cada <see cref="RequestRebuild"/> reconstrói na hora — binário antigo e medições reproduzíveis.</summary>
    public static bool SynchronousBuild = false;
    /// <summary>
    /// Guards the pending fields, which the worker task writes and SyncPending and Dispose read.
    /// </summary>
    private readonly object _swapLock = new();
    /// <summary>
    /// Volatile because the worker clears it while the render thread reads it; it keeps background
    /// builds to one at a time.
    /// </summary>
    private volatile bool _buildInFlight;
    private Buffer? _pendingVb, _pendingIb;
    private int _pendingCount;
    private Vector2 _pendingCenter;
    private bool _pendingReady;
    private Task? _buildTask;

    public int TriangleCount => _indexCount / 3;
    public int IndexCount => _indexCount;
    public bool Built => _built;
    public Vector2 Center => _center;

    public DistantSkirt(GraphicsDevice gd) : base(gd.Atlas) { _gd = gd; }

    /// <summary>
    /// Only clears the flag: the buffers stay, Draw skips, and NeedsRebuild reports true until a
    /// build or swap sets it again.
    /// </summary>
    public void Invalidate() => _built = false;

    /// <summary>
    /// 8100 is 90 squared, so a rebuild is due past 90 units from the center; a move of (60, 70)
    /// gives 8500 and triggers it.
    /// </summary>
    public bool NeedsRebuild(float x, float z)
        => !_built || Vector2.DistanceSquared(new Vector2(x, z), _center) > 8100f;

    /// <summary>True enquanto a malha está a ser montada fora da GPU (frames seguintes usam a antiga).</summary>
    public bool BuildInFlight => _buildInFlight;

    /// <summary>Fase pesada sem tocar na GPU: <paramref name="snap"/> tem de ser tirado na thread de render.</summary>
    private (Buffer vb, Buffer ib, int indexCount, Vector2 center) BuildBuffers(
        ChunkGen gen, World.EditedTopsSnapshot snap, float x, float z, float nearSkip)
    {
        UseAtlas(_gd.Atlas);
        var md = BuildMesh(gen, snap, x, z, nearSkip, includeNearTerrain: false);
        var tUp = Stopwatch.StartNew();
        var v = md.Opaque.ToArray();
        var i = md.OpaqueIdx.ToArray();
        // The vertex buffer takes Vertex.Stride bytes per vertex; the index buffer takes four
        // bytes per 32-bit index.
        var vb = _gd.Device.CreateBuffer(v, new BufferDescription((uint)(v.Length * Vertex.Stride), BindFlags.VertexBuffer, ResourceUsage.Default));
        var ib = _gd.Device.CreateBuffer(i, new BufferDescription((uint)(i.Length * sizeof(uint)), BindFlags.IndexBuffer, ResourceUsage.Default));
        tUp.Stop();
        LastBuildMs += tUp.Elapsed.TotalMilliseconds;
        LastBuildBreakdown += $" upload={tUp.Elapsed.TotalMilliseconds:0.0}";
        return (vb, ib, i.Length, MeshCenter(x, z));
    }

    /// <summary>Constrói a malha do terreno ao redor de uma posição.</summary>
    public void Build(ChunkGen gen, World world, float centerX, float centerZ, float nearSkip = 380f)
    {
        var snap = world.SnapshotEditedTops();
        var (vb, ib, n, ctr) = BuildBuffers(gen, snap, centerX, centerZ, nearSkip);
        // The old buffers are released only after both new ones exist, so an exception in
        // BuildBuffers leaves the current mesh intact.
        _vb?.Dispose(); _ib?.Dispose();
        _vb = vb; _ib = ib;
        _indexCount = n;
        _center = ctr;
        _built = true;
    }

    /// <summary>Rebuild em segundo plano: nunca trazer o custo de CPU para o frame.</summary>
    public void RequestRebuild(ChunkGen gen, World world, float centerX, float centerZ, float nearSkip)
    {
        if (SynchronousBuild)
        {
            Build(gen, world, centerX, centerZ, nearSkip);
            return;
        }
        // A request made while a build is running is dropped, not queued, so the caller has to ask
        // again later.
        if (_buildInFlight) return;
        var snap = world.SnapshotEditedTops();
        _buildInFlight = true;
        _buildTask = Task.Run(() =>
        {
            try
            {
                var (vb, ib, n, ctr) = BuildBuffers(gen, snap, centerX, centerZ, nearSkip);
                lock (_swapLock)
                {
                    // A result that SyncPending never applied is released here and replaced by the
                    // newer one.
                    _pendingVb?.Dispose(); _pendingIb?.Dispose();
                    _pendingVb = vb; _pendingIb = ib; _pendingCount = n;
                    _pendingCenter = ctr;
                    _pendingReady = true;
                }
            }
            finally { _buildInFlight = false; }
        });
    }

    /// <summary>GPU-thread apply: instantanea troca de VB/IB. Chamado antes do Draw.</summary>
    public void SyncPending()
    {
        if (!_pendingReady) return;
        Buffer? oldVb, oldIb;
        lock (_swapLock)
        {
            if (!_pendingReady) return;
            oldVb = _vb; oldIb = _ib;
            _vb = _pendingVb; _ib = _pendingIb;
            _indexCount = _pendingCount;
            _center = _pendingCenter;
            _pendingVb = null; _pendingIb = null;
            _pendingReady = false;
            _built = true;
        }
        // The replaced buffers are released on a pool task, away from the render thread.
        if (oldVb != null || oldIb != null)
            Task.Run(() => { oldVb?.Dispose(); oldIb?.Dispose(); });
    }

    public void Draw()
    {
        // Nothing is drawn before the first build or swap, after Invalidate, or when the mesh is
        // empty.
        if (!_built || _vb is null || _indexCount == 0) return;
        var ctx = _gd.Ctx;
        // All pipeline state is bound on every call, so state left by earlier draws has no effect
        // here.
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.VSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetShader(_gd.WorldPSSkirt);
        ctx.PSSetSampler(0, _gd.PointSampler);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        ctx.RSSetState(_gd.RasterNoCull);
        ctx.OMSetDepthStencilState(_gd.DepthDefault);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        ctx.IASetVertexBuffer(0, _vb, Vertex.Stride, 0);
        ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
        ctx.DrawIndexed((uint)_indexCount, 0, 0);
    }

    public void Dispose()
    {
        // Waits up to two seconds for a running build and ignores any failure before releasing the
        // buffers.
        try { _buildTask?.Wait(2000); } catch { }
        lock (_swapLock)
        {
            _pendingVb?.Dispose(); _pendingIb?.Dispose();
            _pendingVb = _pendingIb = null; _pendingReady = false;
        }
        _vb?.Dispose(); _ib?.Dispose(); _vb = _ib = null;
        _built = false;
    }
}
