/*
 * A 32-byte HUD vertex: 2D position at byte 0, texture coordinate at byte 8 and RGBA color at byte
 * 16, with a matching input layout.
 */
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ValteTor.Render;

public struct HudVertex
{
    public Vector2 Pos, UV;
    public Vector4 Col;
    public const int Stride = 32;
    public static readonly InputElementDescription[] Layout =
    [
        new("POSITION", 0, Format.R32G32_Float,       0,  0),
        new("TEXCOORD", 0, Format.R32G32_Float,       8,  0),
        new("COLOR",    0, Format.R32G32B32A32_Float, 16, 0),
    ];
    public HudVertex(Vector2 p, Vector2 uv, Vector4 c) { Pos = p; UV = uv; Col = c; }
}
