/*
 * Rasterizes one world-space triangle into square per-cell buffers that cover span world units
 * from (x, z). Each cell whose centre lies inside the triangle's top-down XZ projection gets an
 * opaque RGB colour, and the X and Z of the triangle's upward normal packed into two bytes.
 */
using System.Numerics;

namespace ValteTor.Render;

/// <summary>Nearest-cell triangle rasterization for arbitrary terrain-cell masks.</summary>
internal static class NativeLandRaster
{
    internal static void Triangle(
        byte[] colour, byte[] slope, int side, float x, float z, float span,
        Vector3 a, Vector3 b, Vector3 c, byte r, byte g, byte blue)
    {
        // Maps world X/Z to cell coordinates; for example, side 64 and span 128 give two world
        // units per cell.
        Vector2 Project(Vector3 w) => new((w.X - x) * side / span, (w.Z - z) * side / span);
        float Edge(Vector2 p, Vector2 q, Vector2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        Vector3 normal = Vector3.Cross(b - a, c - a);
        // Skips degenerate triangles and vertical ones, whose top-down projection has no area.
        if (normal.LengthSquared() < 1e-10f || MathF.Abs(normal.Y) < 1e-8f)
        {
            return;
        }
        normal = Vector3.Normalize(normal);
        // Flips downward normals so the packed slope describes the upper side whatever the winding
        // order.
        if (normal.Y < 0f)
        {
            normal = -normal;
        }
        // Maps -1..1 onto 0..255, so a flat axis (0) becomes 127.5, which rounds to 128.
        byte nx = (byte)Math.Clamp((int)MathF.Round((normal.X * .5f + .5f) * 255f), 0, 255);
        byte nz = (byte)Math.Clamp((int)MathF.Round((normal.Z * .5f + .5f) * 255f), 0, 255);
        Vector2 aa = Project(a), bb = Project(b), cc = Project(c);
        float area = Edge(aa, bb, cc);
        if (MathF.Abs(area) < 1e-8f)
        {
            return;
        }
        // Multiplying edge values by the area's sign makes the inside test work for either
        // winding.
        float sign = MathF.Sign(area);
        // Cell bounding box, clamped to the buffer so triangles partly outside are clipped.
        int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(aa.X, MathF.Min(bb.X, cc.X))));
        int maxX = Math.Min(side - 1, (int)MathF.Ceiling(MathF.Max(aa.X, MathF.Max(bb.X, cc.X))));
        int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(aa.Y, MathF.Min(bb.Y, cc.Y))));
        int maxY = Math.Min(side - 1, (int)MathF.Ceiling(MathF.Max(aa.Y, MathF.Max(bb.Y, cc.Y))));
        for (int cy = minY; cy <= maxY; cy++)
        {
            for (int cx = minX; cx <= maxX; cx++)
            {
                Vector2 point = new(cx + .5f, cy + .5f);
                // The small negative tolerance lets both triangles fill cells whose centres sit on
                // a shared edge, leaving no gaps.
                if (Edge(aa, bb, point) * sign < -1e-4f ||
                    Edge(bb, cc, point) * sign < -1e-4f ||
                    Edge(cc, aa, point) * sign < -1e-4f)
                {
                    continue;
                }
                // colour holds 4 bytes per cell and slope 2, both row-major with side cells per
                // row.
                int offset = cy * side + cx;
                colour[offset * 4] = r;
                colour[offset * 4 + 1] = g;
                colour[offset * 4 + 2] = blue;
                colour[offset * 4 + 3] = 255;
                slope[offset * 2] = nx;
                slope[offset * 2 + 1] = nz;
            }
        }
    }
}
