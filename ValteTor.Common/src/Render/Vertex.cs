using System.Numerics;

namespace ValteTor.Render;

public struct Vertex
{
    public Vector3 Pos;
    public Vector2 UV;
    public float Light;
    public Vector4 AtlasRect;
    public float LocalLight;
    /// <summary>
    /// AtlasRect defaults to zero, LocalLight to 0 and Light to 1 when they are not supplied.
    /// </summary>
    public Vertex(Vector3 p, Vector2 uv, float l = 1f) { Pos = p; UV = uv; Light = l; AtlasRect = default; LocalLight = 0f; }
    public Vertex(Vector3 p, Vector2 uv, float l, Vector4 rect) { Pos = p; UV = uv; Light = l; AtlasRect = rect; LocalLight = 0f; }
    public Vertex(Vector3 p, Vector2 uv, float l, Vector4 rect, float localLight) { Pos = p; UV = uv; Light = l; AtlasRect = rect; LocalLight = localLight; }
    /// <summary>
    /// Eleven floats make 44 bytes, and the field order here must match the shader's vertex layout.
    /// </summary>
    public const int Stride = sizeof(float) * 3 + sizeof(float) * 2 + sizeof(float) + sizeof(float) * 4 + sizeof(float);
}
