/*
 * Describes one native geometry asset and estimates its GPU surface memory.
 */
namespace ValteTor.Render;

internal sealed record NativeGeometryProfile(string Model, string Kind, string File, int Bytes,
    string Sha256, int SourceRows, uint Signature, int Vertices, int Triangles, bool Enabled)
{
    /// <summary>
    /// The estimate is 56 bytes per vertex plus three 4-byte indices per triangle, in long so the
    /// sum cannot overflow int: 1000 vertices and 500 triangles give 62000.
    /// </summary>
    public long SurfaceGpuBytes => Vertices * 56L + Triangles * 3L * 4L;
}
