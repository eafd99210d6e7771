/*
 * Wraps a window's flip-model swap chain as a render target with a matching 32-bit float depth
 * buffer that shaders can also sample. The constructor builds the chain and then calls
 * CreateViews, which takes back buffer 0 and builds its render-target view plus a typeless depth
 * texture viewed both as depth-stencil and as shader resource. Resize releases every view and
 * texture, resizes the buffers, then rebuilds them at the new size. Present and Resize set
 * DeviceLost instead of throwing when the device fails.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3D = Vortice.Direct3D;

namespace ValteTor.Render;

/// <summary>
/// DXGI swap chain bound to a window. Resize discards and recreates the back buffer
/// and its matching depth.
/// </summary>
public sealed class SwapChainSurface : IRenderSurface, IDisposable, INativeDepthSurface
{
    private readonly GraphicsDevice _gd;
    private readonly IDXGISwapChain1 _sc;
    private ID3D11Texture2D _color;
    private ID3D11Texture2D _depth;

    public ID3D11Texture2D ColorTexture => _color;

    public ID3D11RenderTargetView Rtv { get; private set; }
    public ID3D11DepthStencilView Dsv { get; private set; }
    public ID3D11ShaderResourceView DepthResource { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    public SwapChainSurface(GraphicsDevice gd, IntPtr hwnd, int w, int h)
    {
        _gd = gd;
        Width = w;
        Height = h;

        using IDXGIFactory2 factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        var desc = new SwapChainDescription1
        {
            Width = (uint)w, Height = (uint)h,
            Format = Format.R8G8B8A8_UNorm,
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            SwapEffect = SwapEffect.FlipDiscard,
            SampleDescription = new SampleDescription(1, 0),
            Scaling = Scaling.Stretch,
            AlphaMode = AlphaMode.Ignore,
        };
        _sc = factory.CreateSwapChainForHwnd(gd.Device, hwnd, desc);
        // Alt+Enter is ignored for this window, so DXGI does not switch it to fullscreen by
        // itself.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
        CreateViews();
    }

    private void CreateViews()
    {
        // With flip-discard only buffer 0 is accessible, and it always refers to the current back
        // buffer.
        _color = _sc.GetBuffer<ID3D11Texture2D>(0);
        Rtv = _gd.Device.CreateRenderTargetView(_color);

        // The typeless format lets one texture be viewed as D32_Float for depth and R32_Float for
        // sampling; its size comes from Width and Height, so those must be set before this runs.
        var desc = new Texture2DDescription
        {
            Width = (uint)Width, Height = (uint)Height,
            MipLevels = 1, ArraySize = 1,
            Format = Format.R32_Typeless,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource,
        };
        _depth = _gd.Device.CreateTexture2D(desc);
        Dsv = _gd.Device.CreateDepthStencilView(_depth,
            new DepthStencilViewDescription(DepthStencilViewDimension.Texture2D, Format.D32_Float));
        DepthResource = _gd.Device.CreateShaderResourceView(_depth,
            new ShaderResourceViewDescription(D3D.ShaderResourceViewDimension.Texture2D,
                Format.R32_Float, 0, 1, 0, uint.MaxValue));
    }

    public void Resize(int w, int h)
    {
        // Zero or negative sizes, as from a minimized window, and unchanged sizes return without
        // rebuilding anything.
        if (w < 1 || h < 1 || (w == Width && h == Height)) return;
        try
        {
            // Set before the rebuild because CreateViews sizes the depth texture from these
            // properties.
            Width = w;
            Height = h;
            // ResizeBuffers fails while references to the back buffers remain, so all views and
            // textures are released first.
            Rtv.Dispose();
            Dsv.Dispose();
            DepthResource.Dispose();
            _color.Dispose();
            _depth.Dispose();
            _sc.ResizeBuffers(2, (uint)w, (uint)h, Format.R8G8B8A8_UNorm, SwapChainFlags.None);
            CreateViews();
        }
        catch { DeviceLost = true; }
    }

    public bool DeviceLost { get; private set; }

    public void Present()
    {
        try
        {
            // A sync interval of 0 presents without waiting for vertical blank.
            SharpGen.Runtime.Result r = _sc.Present(0, PresentFlags.None);
            const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
            const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0007);
            const int D3DDDIERR_DEVICEREMOVED = unchecked((int)0x88760870);
            // These codes arrive as a result rather than an exception and mark the surface lost so
            // the caller can react.
            if (r.Code == DXGI_ERROR_DEVICE_REMOVED || r.Code == DXGI_ERROR_DEVICE_RESET
                || r.Code == D3DDDIERR_DEVICEREMOVED)
                DeviceLost = true;
        }
        catch { DeviceLost = true; }
    }

    public void Dispose()
    {
        // Views are released before the textures they reference, and the swap chain last.
        Rtv?.Dispose();
        Dsv?.Dispose();
        DepthResource?.Dispose();
        _color?.Dispose();
        _depth?.Dispose();
        _sc?.Dispose();
    }
}
