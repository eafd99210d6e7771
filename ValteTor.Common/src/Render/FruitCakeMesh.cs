/*
 * Builds a cake block's geometry straight into the mesh's opaque vertex and index lists, placed
 * relative to origin in a unit cell. The plate is always a full disc. The cake body covers only
 * the remaining portions, each 60 degrees of arc split into four 15-degree stages. When the cake
 * is not whole, two cut walls close it. Each portion gets a cherry with stem and leaf, and each
 * boundary between neighbouring portions gets a thin line. Every face passes through the local
 * Triangle helper, which fixes the winding and the shading.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// Procedural mesh for a fruit cake: a round plate, the remaining portions as icing and sponge layers
/// with cut walls, and a cherry with stem and leaf on every portion.
public static class FruitCakeMesh
{
    /// <summary>
    /// Fixed light direction used to shade each triangle; once normalised its y part is about
    /// 0.904, so an upward face gets a factor of 0.62 + 0.38 × 0.904 ≈ 0.96.
    /// </summary>
    private static readonly Vector3 SunDirection = Vector3.Normalize(new(-0.4f, 1.0f, -0.25f));
    /// <summary>
    /// Side bands of the body from bottom to top. Each entry is the height where a band ends, and
    /// the band starts at the previous entry (the first at 0.05). The last height equals IcingTop
    /// in Emit, so the top disc meets the bands.
    /// </summary>
    private static readonly (float height, Tile tile)[] Layers =
    {
        (0.16f, Tile.CakeSide), (0.195f, Tile.CakeTop), (0.22f, Tile.AardbeiSide),
        (0.32f, Tile.CakeSide), (0.355f, Tile.CakeTop), (0.38f, Tile.AardbeiSide),
        (0.43f, Tile.CakeTop),
    };

    public static void Emit(MeshData mesh, TextureAtlas atlas, BlockType cake, Vector3 origin,
        float worldLight, float localLight)
    {
        const float IcingTop = 0.43f, PlateRadius = 0.48f;
        // Emits one unshared triangle. If the winding's normal points away from outward, the last
        // two corners are swapped, so callers may pass corners in either order and give only a
        // rough outward hint.
        void Triangle(Vector3 a, Vector3 b, Vector3 c, Tile tile, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) (b, c) = (c, b);
            var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            // Brightness runs from 0.62 × worldLight for faces turned away from the sun up to
            // worldLight for faces pointing at it; the last vertex field is that value times
            // localLight.
            float face = worldLight * (0.62f + 0.38f * MathF.Max(0f, Vector3.Dot(normal, SunDirection)));
            atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
            var uv = new Vector4(u0, v0, u1, v1);
            // All three corners sample the tile's centre and carry its UV rectangle.
            var center = new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
            // Indices are based on the current vertex count, so vertices and indices must always
            // be appended together.
            uint start = (uint)mesh.Opaque.Count;
            mesh.Opaque.Add(new(origin + a, center, face, uv, face * localLight));
            mesh.Opaque.Add(new(origin + b, center, face, uv, face * localLight));
            mesh.Opaque.Add(new(origin + c, center, face, uv, face * localLight));
            mesh.OpaqueIdx.Add(start); mesh.OpaqueIdx.Add(start + 1u); mesh.OpaqueIdx.Add(start + 2u);
        }
        // The corners must go around the quad in order (either direction) for the triangles a,b,c
        // and a,c,d to cover it.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Tile tile, Vector3 outward)
        {
            Triangle(a, b, c, tile, outward);
            Triangle(a, c, d, tile, outward);
        }
        // Puts the 2D point from CakeEating.FruitCakePoint on the horizontal plane at height ly,
        // with its Y becoming z.
        Vector3 Point(float angle, float radius, float ly)
        {
            var p = CakeEating.FruitCakePoint(angle, radius);
            return new(p.X, ly, p.Y);
        }
        Vector3 Center(float lz) => new(.5f, lz, .5f);

        int portions = CakeEating.Portions(cake);
        // A non-cake block, or one with no portions left, draws nothing, not even the plate.
        if (!CakeEating.IsCake(cake) || portions <= 0) return;
        const int stages = 4;
        float endAngle = float.Tau / 6f, step = endAngle / stages;
        // 6 × 4 = 24 stages always cover the whole plate circle: top at 0.042, underside at 0.01,
        // and a marble rim between them.
        for (int stage = 0; stage < 6 * stages; stage++)
        {
            float a0 = stage * step, a1 = (stage + 1) * step;
            var edgeOutward = new Vector3(MathF.Cos((a0 + a1) * .5f), 0f, MathF.Sin((a0 + a1) * .5f));
            Triangle(Center(.042f), Point(a0, PlateRadius, .042f), Point(a1, PlateRadius, .042f), Tile.CakeTop, Vector3.UnitY);
            Triangle(Center(.01f), Point(a0, PlateRadius, .01f), Point(a1, PlateRadius, .01f), Tile.CakeTop, -Vector3.UnitY);
            Quad(Point(a0, PlateRadius, .01f), Point(a0, PlateRadius, .042f), Point(a1, PlateRadius, .042f),
                 Point(a1, PlateRadius, .01f), Tile.Marble, edgeOutward);
        }
        // Only stages 0 to portions × 4 − 1 are drawn, so with 3 portions the body spans 0 to 180
        // degrees.
        for (int stage = 0; stage < portions * stages; stage++)
        {
            float a0 = stage * step, a1 = (stage + 1) * step;
            var sideOutward = new Vector3(MathF.Cos((a0 + a1) * .5f), 0f, MathF.Sin((a0 + a1) * .5f));
            float top = .05f;
            // Stacks the side bands: 0.05 to 0.16, then 0.16 to 0.195, and so on up to 0.43.
            foreach (var (height, tile) in Layers)
            {
                Quad(Point(a0, CakeEating.FruitCakeRadius, top), Point(a0, CakeEating.FruitCakeRadius, height), Point(a1, CakeEating.FruitCakeRadius, height), Point(a1, CakeEating.FruitCakeRadius, top), tile, sideOutward);
                top = height;
            }
            Triangle(Center(IcingTop), Point(a0, CakeEating.FruitCakeRadius, IcingTop), Point(a1, CakeEating.FruitCakeRadius, IcingTop), Tile.CakeTop, Vector3.UnitY);
            // The body's underside sits at 0.05, just above the plate top at 0.042.
            Triangle(Center(.05f), Point(a0, CakeEating.FruitCakeRadius, .05f), Point(a1, CakeEating.FruitCakeRadius, .05f), Tile.CakeSide, -Vector3.UnitY);
        }
        // A whole cake of six portions has no cut. Otherwise one wall stands at angle 0 and the
        // other at portions × 60 degrees.
        if (portions < 6)
        {
            for (int wall = 0; wall < 2; wall++)
            {
                float angle = wall == 0 ? 0f : portions * endAngle;
                // Horizontal tangent of (cos, sin) at the wall's angle; the first wall faces
                // against it and the second along it.
                var tangent = new Vector3(-MathF.Sin(angle), 0f, MathF.Cos(angle));
                var outward = wall == 0 ? -tangent : tangent;
                float top = .05f;
                foreach (var (height, tile) in Layers)
                {
                    // Each wall band is a vertical quad from the centre axis out to the body
                    // radius, with the same heights and tiles as the side bands.
                    Quad(Center(top), Center(height), Point(angle, CakeEating.FruitCakeRadius, height), Point(angle, CakeEating.FruitCakeRadius, top), tile, outward);
                    top = height;
                }
            }
        }
        for (int portion = 0; portion < portions; portion++)
        {
            // The cherry sits on the icing at radius 0.29, in the middle of its portion's arc: 30
            // degrees for portion 0, 90 for portion 1.
            var cherry = Point((portion + .5f) * endAngle, .29f, IcingTop);
            // A six-sided frustum that narrows from radius 0.078 at the icing to 0.042 at +0.04,
            // capped by triangles meeting 0.06 above the base centre.
            for (int side = 0; side < 6; side++)
            {
                float a0 = side * MathF.PI * 2f / 6f, a1 = (side + 1) * MathF.PI * 2f / 6f;
                var p0 = cherry + new Vector3(MathF.Cos(a0) * .078f, 0f, MathF.Sin(a0) * .078f);
                var p1 = cherry + new Vector3(MathF.Cos(a1) * .078f, 0f, MathF.Sin(a1) * .078f);
                var q0 = cherry + new Vector3(MathF.Cos(a0) * .042f, .04f, MathF.Sin(a0) * .042f);
                var q1 = cherry + new Vector3(MathF.Cos(a1) * .042f, .04f, MathF.Sin(a1) * .042f);
                var outward = new Vector3(MathF.Cos((a0 + a1) * .5f), .4f, MathF.Sin((a0 + a1) * .5f));
                Quad(p0, q0, q1, p1, Tile.CakeTop, outward);
                Triangle(q0, cherry + new Vector3(0f, .06f, 0f), q1, Tile.CakeTop, Vector3.UnitY);
            }
            // Stem: four triangles rise from a ring of radius 0.047, set 0.081 above the cherry
            // base, to the absolute height 0.55. Four more close the ring 0.026 below it.
            var stem = cherry + new Vector3(0f, .081f, 0f);
            for (int side = 0; side < 4; side++)
            {
                float a0 = side * MathF.PI * .5f, a1 = (side + 1) * MathF.PI * .5f;
                var s0 = stem + new Vector3(MathF.Cos(a0) * .047f, 0f, MathF.Sin(a0) * .047f);
                var s1 = stem + new Vector3(MathF.Cos(a1) * .047f, 0f, MathF.Sin(a1) * .047f);
                var bend = new Vector3(MathF.Cos((a0 + a1) * .5f), .4f, MathF.Sin((a0 + a1) * .5f));
                Triangle(s0, stem + new Vector3(0f, .55f - stem.Y, 0f), s1, Tile.AardbeiSide, bend);
                // Mirroring the hint's y makes these lower faces wind downward.
                Triangle(s0, stem - new Vector3(0f, .026f, 0f), s1, Tile.AardbeiSide, bend * new Vector3(1f, -1f, 1f));
            }
            // Leaf: a flat diamond offset in +x from the cherry. Its top is four triangles raised
            // to a centre point 0.008 up, and its underside is two triangles.
            var leaf = cherry + new Vector3(.032f, .103f, 0f);
            var tip = leaf + new Vector3(.036f, .007f, 0f);
            var notch = leaf - new Vector3(.014f, .007f, 0f);
            var inner = leaf + new Vector3(0f, 0f, .019f);
            var outer = leaf - new Vector3(0f, 0f, .019f);
            var centerVein = leaf + new Vector3(0f, .008f, 0f);
            Triangle(notch, inner, centerVein, Tile.Leaves, Vector3.UnitY);
            Triangle(inner, tip, centerVein, Tile.Leaves, Vector3.UnitY);
            Triangle(tip, outer, centerVein, Tile.Leaves, Vector3.UnitY);
            Triangle(outer, notch, centerVein, Tile.Leaves, Vector3.UnitY);
            Triangle(notch, tip, inner, Tile.Leaves, -Vector3.UnitY);
            Triangle(notch, outer, tip, Tile.Leaves, -Vector3.UnitY);
            // Lines go only between neighbouring portions: with 3 portions there are lines at 60
            // and 120 degrees and none at 0.
            if (portion > 0)
            {
                float angle = portion * endAngle;
                var across = new Vector3(-MathF.Sin(angle) * .004f, 0f, MathF.Cos(angle) * .004f);
                // Lifted 0.0008 above the icing so the line is not coplanar with the top disc.
                var bottom = Point(angle, .075f, IcingTop + .0008f);
                var top = Point(angle, .395f, IcingTop + .0008f);
                Quad(bottom - across, top - across, top + across, bottom + across, Tile.CakeSide, Vector3.UnitY);
            }
        }
    }
}
