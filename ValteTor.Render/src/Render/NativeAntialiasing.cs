using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3DCompiler = Vortice.D3DCompiler.Compiler;
namespace ValteTor.Render;

internal static class NativeAntialiasing
{
    /// <summary>
    /// Caps an antialiasing target at 64 MiB, that is 67108864 bytes.
    /// </summary>
    public const long MaximumTargetBytes = 64L << 20;
    public const int MaximumShaderSamples = 9;

    /// <summary>
    /// Returns 0 for an empty or negative size and for anything above 16777216 pixels, so a zero
    /// result means no target. Otherwise it counts four bytes per pixel: 1920x1080 gives 8294400
    /// bytes.
    /// </summary>
    public static long TargetBytes(int width, int height)
    {
        if (width <= 0 || height <= 0) {
            return 0;
        }
        // Widening to long before multiplying keeps the product of two large ints from
        // overflowing.
        long pixels = (long)width * height;
        return pixels <= 16777216L ? pixels * 4L : 0;
    }

    /// <summary>
    /// Converts a physical D3D viewport to a normalized rectangle that matches an HLSL v.xy /
    /// Viewport.zw sample for every destination centre: v=(x+.5)/width, inclusively to the far edge.
    /// </summary>
    public static Vector4 ViewportUv(int width, int height, int x, int y, int w, int h) => new(
        (x + 0.5f) / width, (y + 0.5f) / height,
        (x + w - 0.5f) / width, (y + h - 0.5f) / height);
}
