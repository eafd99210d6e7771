/*
 * Keeps a fixed-size colour and depth target on the GPU and reads its colour back to CPU memory as
 * packed RGBA. Capture copies and maps in one blocking call, while QueueCapture and
 * ReadQueuedCapture form a two-slot ring that lets the copy happen now and the map happen later.
 * The ring reuses the synchronous staging texture as its first slot, so the two capture styles
 * cannot be mixed while frames are queued.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ValteTor.Render;

/// <summary>
/// Off-screen colour + depth render target for headless work; <c>Capture</c> reads it back as RGBA.
/// Used for horizon bakes for the native ground and for screenshot captures.
/// </summary>
public sealed class OffscreenSurface : IRenderSurface, IDisposable, INativeDepthSurface
{
    readonly GraphicsDevice _gd;
    ID3D11Texture2D _color, _depth, _staging;
    ID3D11Texture2D[]? _captureRing;
    /// <summary>
    /// _captureRead is the ring slot holding the oldest queued frame, and _captureCount is how many
    /// slots are filled, from 0 to 2.
    /// </summary>
    int _captureRead, _captureCount;

    public int PendingCaptures => _captureCount;
    /// <summary>
    /// Once the ring exists this counts both staging slots, each Width*Height*4 bytes. For example,
    /// 1920x1080 gives 16,588,800 bytes.
    /// </summary>
    public long CaptureRingBytes => _captureRing is null
        ? 0L : (long)Width*Height*4*2;
    public ID3D11Texture2D ColorTexture => _color;
    public ID3D11RenderTargetView Rtv { get; }
    public ID3D11DepthStencilView Dsv { get; }
    public ID3D11ShaderResourceView DepthResource { get; }
    public int Width { get; }
    public int Height { get; }

    public OffscreenSurface(GraphicsDevice gd, int w, int h)
    {
        _gd = gd; Width = w; Height = h;
        var cd = new Texture2DDescription { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget, CPUAccessFlags = CpuAccessFlags.None, MiscFlags = ResourceOptionFlags.None };
        _color = gd.Device.CreateTexture2D(cd);
        Rtv = gd.Device.CreateRenderTargetView(_color);
        var dd = cd;       // pixel-for-pixel with the colour target: SSAO/sun depth works here too
        // The typeless format lets one texture carry both the D32_Float depth view and the
        // R32_Float shader view created below.
        dd.Format = Format.R32_Typeless;
        dd.BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource;
        _depth = gd.Device.CreateTexture2D(dd);
        Dsv = gd.Device.CreateDepthStencilView(_depth,
            new DepthStencilViewDescription(DepthStencilViewDimension.Texture2D, Format.D32_Float));
        DepthResource = gd.Device.CreateShaderResourceView(_depth,
            new ShaderResourceViewDescription(Vortice.Direct3D.ShaderResourceViewDimension.Texture2D, Format.R32_Float, 0, 1));
        // The staging copy has the same size and format as the colour target, so CopyResource can
        // copy the whole resource straight into it.
        var sd = cd; sd.Usage = ResourceUsage.Staging; sd.BindFlags = BindFlags.None; sd.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = gd.Device.CreateTexture2D(sd);
    }

    public void Present() { /* off-screen: nothing to present */ }
    public bool DeviceLost => false;

    /// <summary>Copy the colour target to CPU as tightly-packed RGBA, waiting for the GPU copy.</summary>
    public byte[] Capture()
    {
        // _staging is also ring slot 0, so a synchronous copy here would overwrite a frame that is
        // still queued.
        if (_captureCount != 0)
            throw new InvalidOperationException("Drain queued captures before synchronous capture.");
        _gd.Ctx.CopyResource(_staging, _color);
        var outBuf = new byte[Width*Height*4];
        ReadCapture(_staging, outBuf);
        return outBuf;
    }

    /// <summary>Queue a game-thread texture copy; map and read later.</summary>
    public void QueueCapture()
    {
        if (_captureCount == 2)
            throw new InvalidOperationException("The bounded capture queue is full.");
        if (_captureRing is null)
        {
            var description = _staging.Description;
            ID3D11Texture2D? second = null;
            try
            {
                // The second slot is created lazily on the first queued capture, so purely
                // synchronous use never pays for it.
                second = _gd.Device.CreateTexture2D(description);
                _captureRing = [_staging, second];
            }
            catch { second?.Dispose(); throw; }
        }
        // This is the write slot, just past the filled ones. For example, with _captureRead=1 and
        // _captureCount=1, (1+1)%2 selects slot 0.
        _gd.Ctx.CopyResource(_captureRing[(_captureRead + _captureCount) % 2], _color);
        _captureCount++;
    }

    /// <summary>Read one completed queued RGBA frame, oldest first.</summary>
    public void ReadQueuedCapture(byte[] destination)
    {
        if (_captureCount == 0) throw new InvalidOperationException("No queued frame is available.");
        if (destination is null || destination.Length < checked(Width*Height*4))
            throw new ArgumentException("RGBA buffer is too short.", nameof(destination));
        ReadCapture(_captureRing![_captureRead], destination);
        _captureRead = (_captureRead + 1) % 2;
        _captureCount--;
    }

    /// <summary>
    /// Mapping for read waits until the earlier GPU copy into the texture has finished.
    /// </summary>
    unsafe void ReadCapture(Vortice.Direct3D11.ID3D11Texture2D texture, byte[] outBuf)
    {
        Vortice.Direct3D11.MappedSubresource m = _gd.Ctx.Map(
            (Vortice.Direct3D11.ID3D11Resource)texture, 0, Vortice.Direct3D11.MapMode.Read,
            Vortice.Direct3D11.MapFlags.None);
        try
        {
            var p = (byte*)m.DataPointer;
            // Rows are copied one by one because RowPitch can exceed Width*4. Only the first
            // Width*4 bytes of each row go out, so the buffer is packed tightly.
            for (int y = 0; y < Height; y++)
                System.Runtime.InteropServices.Marshal.Copy((nint)(p + y * (long)m.RowPitch), outBuf, y * Width * 4, Width * 4);
        }
        finally { _gd.Ctx.Unmap((Vortice.Direct3D11.ID3D11Resource)texture, 0); }
    }

    public void Dispose()
    {
        Rtv?.Dispose(); Dsv?.Dispose(); DepthResource?.Dispose(); _color?.Dispose(); _depth?.Dispose();
        _staging?.Dispose();
        // Slot 0 is _staging, which was already disposed just above, so only slot 1 is disposed
        // here.
        _captureRing?[1]?.Dispose();
        _captureRing = null;
    }
}
