/*
 * Describes the Direct3D 11 input layout of one interleaved vertex in slot 0: five per-vertex
 * elements packed back to back, the last one ending at byte 44.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ValteTor.Render;

internal static class D3DVertexLayout
{
    public static readonly InputElementDescription[] Elements =
    [
        new("POSITION", 0, Format.R32G32B32_Float, 0, 0),    // float3 @ 0
        new("TEXCOORD", 0, Format.R32G32_Float,   12, 0),    // float2 @ 12
        new("LIGHT",    0, Format.R32_Float,      20, 0),    // float  @ 20
        new("TEXCOORD", 1, Format.R32G32B32A32_Float, 24, 0), // float4 @ 24
        new("TEXCOORD", 2, Format.R32_Float,      40, 0),     // float  @ 40
    ];
}
