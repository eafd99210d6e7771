using System.Numerics;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// One local view's sun shadow map: the typeless depth texture with its depth and shader views,
/// plus what the map was last drawn for, so an unchanged scene can reuse it.
/// </summary>
internal sealed class NativeSunView : IDisposable
{
    public NativeSunBudget Budget { get; set; }
    public ID3D11Texture2D? Texture;
    public ID3D11DepthStencilView? Depth;
    public ID3D11ShaderResourceView? Resource;
    public bool Ready;
    public World? World;
    public PlanetVector Origin, Eye;
    public Matrix4x4 Projection;
    public Vector3 Sun, Forward;
    public ulong CastersHash;
    public long Updated;
    public int CasterCount, Triangles;
    public double SubmitMilliseconds;

    /// <summary>A new radius or budget makes the drawn map stale, so it must be drawn again.</summary>
    public void SetBudget(NativeSunBudget budget)
    {
        if (budget == Budget) return;
        Budget = budget;
        Ready = false;
    }

    public void Dispose()
    {
        Resource?.Dispose();
        Depth?.Dispose();
        Texture?.Dispose();
        Resource = null;
        Depth = null;
        Texture = null;
        Ready = false;
    }
}
