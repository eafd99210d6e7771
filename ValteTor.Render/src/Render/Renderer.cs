/*
 * Shared rendering types: the per-frame constant block, an accessor for a depth resource, the
 * render-surface contract exposing Direct3D 11 views and presentation, and the sun and shadow
 * constant block.
 */
using System.Runtime.InteropServices;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using ValteTor.Common;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Sequential layout keeps field order for constant-buffer upload; a 64-byte matrix plus three
/// 16-byte vectors give 112 bytes, a multiple of 16.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FrameCB
{
    public Matrix4x4 ViewProj;
    public Vector4 CamPos;
    public Vector4 Fog;
    public Vector4 Extra;
}

internal interface INativeDepthSurface
{
    ID3D11ShaderResourceView DepthResource { get; }
}

public interface IRenderSurface : IDisposable
{
    int Width { get; }
    int Height { get; }
    ID3D11RenderTargetView Rtv { get; }
    ID3D11DepthStencilView Dsv { get; }
    ID3D11Texture2D ColorTexture { get; }

    void Present();
    bool DeviceLost { get; }
}

/// <summary>
/// Six 16-byte vectors and one 64-byte matrix, 160 bytes in total.
/// </summary>
internal struct NativeSunConstants
{
    public Vector4 Direction;
    public Vector4 Up;
    public Matrix4x4 ShadowProjection;
    public Vector4 ShadowOffset;
    public Vector4 ShadowInfo;
    public Vector4 Atmosphere;
    public Vector4 Material;
}
