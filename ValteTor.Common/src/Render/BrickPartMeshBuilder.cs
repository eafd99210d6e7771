/*
 * Builds triangle meshes for catalogue bricks and places them into larger meshes. Build checks the
 * part and colour, then takes one of two routes. In the Parts edition, BuildImported converts
 * imported model triangles. Otherwise it assembles procedural geometry, either a measured body
 * from TryEmitExpandedBody or the slope, arch and box shapes, and then adds top studs. Every
 * procedural face ends in Quad, Triangle or EmitMouldSurface, which write into a MeshData's opaque
 * or blended vertex and index lists. Append, AppendTriangles and the cell helpers copy built
 * meshes under poses that RequireRigid checks, while imported builds borrow two vertex lookup
 * dictionaries held in static fields and hand them back emptied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Builds measured catalogue bricks as reusable terrain and actor meshes.</summary>
public static class BrickPartMeshBuilder
{
    /// <summary>Connector count and tessellation are observed catalogue constants.</summary>
    public const int StudSegments = 8;
    /// <summary>
    /// Segment counts for the procedural round walls and leaf discs. EmitRingSection always starts
    /// from RoundSegments evenly spaced directions, and Disc defaults to LeafSegments corners.
    /// </summary>
    const int RoundSegments = 32;
    const int LeafSegments = 16;
    /// <summary>
    /// Tolerance for merging nearly equal angles and sweep stops, and for rejecting zero-length
    /// profile steps and near-parallel edge tests.
    /// </summary>
    const float ProfileEpsilon = 0.000001f;

    /// <summary>
    /// Memoised asset keys. Once 65536 entries exist nothing more is stored, so memory stays
    /// bounded while uncached pairs still get an equal string built on demand.
    /// </summary>
    static readonly ConcurrentDictionary<(string PartId, int Colour), string> AssetKeys = new();

    public static string AssetKey(string partId, int colour)
    {
        if (AssetKeys.TryGetValue((partId, colour), out string key)) return key;
        key = $"brick:{partId}:{colour}";
        if (AssetKeys.Count < 65536) AssetKeys[(partId, colour)] = key;
        return key;
    }

    /// <summary>Stable key for the body mesh of a part in a colour.</summary>
    public static string BodyAssetKey(string partId, int colour) => $"brick:body:{partId}:{colour}";

    public static MeshData Build(TextureAtlas atlas, string partId, int colour, bool studs = true, bool surfaceDetail = true)
    {
        BrickPartDefinition part = BrickPartCatalog.GetPart(partId);
        if (!part.SupportsColour(colour)) throw new ArgumentException($"Unverified part/colour combination: {partId}/{colour}.", nameof(colour));
        // The Parts edition builds from part models and skips all procedural shapes below.
        if (atlas.Edition == WorldEdition.Parts) return BuildImported(atlas, partId, colour, studs, surfaceDetail);
        // MaxY is the ceiling of the body height, plus 0.1 for stud height only when studs are
        // drawn and the part has any. Example: height 1.0 with studs gives ceil(1.1) = 2, or 1
        // without studs; height 1.2 gives 2 either way.
        var mesh = new MeshData { MaxY = (int)Math.Ceiling(part.BodyHeightWorld + (studs && part.TopStudCount > 0 ? 0.1 : 0)) };
        Tile tile = BrickPalette.TileForColour(colour);
        // Bodies are centred on the origin in x and z and sit on y = 0, so hx and hz are half
        // extents and h is the top.
        float hx = (float)part.BodyWidthWorld * 0.5f;
        float hz = (float)part.BodyDepthWorld * 0.5f;
        float h = (float)part.BodyHeightWorld;
        // A part with measured geometry is drawn entirely there, and a true result leaves nothing
        // for the shape branches. A part whose geometry matches no known profile throws inside
        // that call instead of falling through.
        if (TryEmitExpandedBody(mesh, atlas, tile, part))
        {
        }
        else if (part.Shape == BrickPartShape.Slope)
        {
            // Height of the short vertical rear lip. The inclined face starts at this height on
            // the back edge and rises to full height at z = 0, and from there the top is flat to
            // the front edge.
            float crest = 0.1f;
            // A solid triangular prism: downward, inclined, front, crest, top and two ends.
            Quad(mesh, atlas, tile, new Vector3(-hx, 0, hz), new Vector3(-hx, 0, -hz), new Vector3(hx, 0, -hz), new Vector3(hx, 0, hz), 0.55f);
            Quad(mesh, atlas, tile, new Vector3(-hx, 0, -hz), new Vector3(-hx, crest, -hz), new Vector3(hx, crest, -hz), new Vector3(hx, 0, -hz), 0.8f);
            Quad(mesh, atlas, tile, new Vector3(hx, 0, hz), new Vector3(hx, h, hz), new Vector3(-hx, h, hz), new Vector3(-hx, 0, hz), 0.86f);
            Quad(mesh, atlas, tile, new Vector3(-hx, crest, -hz), new Vector3(-hx, h, 0), new Vector3(hx, h, 0), new Vector3(hx, crest, -hz), 0.98f);
            Quad(mesh, atlas, tile, new Vector3(-hx, h, 0), new Vector3(-hx, h, hz), new Vector3(hx, h, hz), new Vector3(hx, h, 0), 1.0f);
            // Each end cap is a pentagon (rear floor, rear lip, top rear, top front, front floor)
            // split into three triangles. The vertex order is mirrored between the +x and -x ends
            // so both face outward, and their shades of 0.76 and 0.68 match Box's x faces.
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 lowerRear = new(side * hx, 0, -hz), crestRear = new(side * hx, crest, -hz), topRear = new(side * hx, h, 0), topFront = new(side * hx, h, hz), lowerFront = new(side * hx, 0, hz);
                if (side > 0)
                {
                    Triangle(mesh, atlas, tile, lowerRear, topRear, lowerFront, 0.76f);
                    Triangle(mesh, atlas, tile, lowerFront, topRear, topFront, 0.76f);
                    Triangle(mesh, atlas, tile, lowerRear, crestRear, topRear, 0.76f);
                }
                else
                {
                    Triangle(mesh, atlas, tile, lowerRear, lowerFront, topRear, 0.68f);
                    Triangle(mesh, atlas, tile, lowerFront, topFront, topRear, 0.68f);
                    Triangle(mesh, atlas, tile, lowerRear, topRear, crestRear, 0.68f);
                }
            }
        }
        else if (part.Shape == BrickPartShape.Arch)
        {
            // Twelve longitudinal strips sample the exact circular soffit with no diagonal fallback faces.
            Box(mesh, atlas, tile, new Vector3(-hx, 0, -hz), new Vector3(-0.5f, h, hz));
            // The two solid piers fill x from the body edges to plus or minus 0.5, which leaves a
            // gap of width 1 whose underside is the arch.
            Box(mesh, atlas, tile, new Vector3(0.5f, 0, -hz), new Vector3(hx, h, hz));
            // Each strip spans 1/12 of the gap in x; the loop's z0 and z1 are x positions. The
            // soffit height is sqrt(0.25 - x²) - 0.1, clamped at 0. At x = -0.5 it is 0, at x =
            // -0.4167 it is about 0.176, and at x = 0 it peaks at 0.4. Every strip emits its -z
            // face, its +z face, an underside with shade 0.6, and a top.
            for (int i = 0; i < 12; i++)
            {
                const float radius = 0.5f, spring = 0.1f;
                float z0 = -radius + 2 * radius * i / 12, z1 = -radius + 2 * radius * (i + 1) / 12;
                // The inner Max keeps the square root argument non-negative where rounding pushes
                // x just past the radius. The outer Max stops the soffit from dropping below the
                // floor near the piers, where the circle is lower than the 0.1 spring.
                float y0 = Math.Max(0, (float)Math.Sqrt(Math.Max(0, radius * radius - z0 * z0)) - spring), y1 = Math.Max(0, (float)Math.Sqrt(Math.Max(0, radius * radius - z1 * z1)) - spring);
                Quad(mesh, atlas, tile, new Vector3(z0, y0, -hz), new Vector3(z0, h, -hz), new Vector3(z1, h, -hz), new Vector3(z1, y1, -hz), 0.8f);
                Quad(mesh, atlas, tile, new Vector3(z1, y1, hz), new Vector3(z1, h, hz), new Vector3(z0, h, hz), new Vector3(z0, y0, hz), 0.86f);
                Quad(mesh, atlas, tile, new Vector3(z0, y0, hz), new Vector3(z0, y0, -hz), new Vector3(z1, y1, -hz), new Vector3(z1, y1, hz), 0.6f);
                Quad(mesh, atlas, tile, new Vector3(z0, h, -hz), new Vector3(z0, h, hz), new Vector3(z1, h, hz), new Vector3(z1, h, -hz), 1.0f);
            }
        }
        else if (part.Shape is BrickPartShape.Brick or BrickPartShape.Tile or BrickPartShape.Plate)
        {
            // Surface-textured boxes are used only in the Parts edition with surface detail on,
            // and never for colour 40; every other case uses a plain box.
            if (surfaceDetail && atlas.Edition == WorldEdition.Parts && colour != 40)
                EmitCatalogueBoxSurface(mesh, atlas, tile, hx, h, hz);
            else
                Box(mesh, atlas, tile, new Vector3(-hx, 0, -hz), new Vector3(hx, h, hz));
        }
        else throw new InvalidOperationException("A catalogue shape requires its own measured geometry: " + part.PartId);
        // BodyVertexCount and BodyIndexCount mark where the opaque body ends and stud geometry
        // begins; blended vertices are not counted.
        mesh.BodyVertexCount = mesh.Opaque.Count;
        mesh.BodyIndexCount = mesh.OpaqueIdx.Count;
        // Studs follow part.TopStuds and stand on the body top at y = h. A positive
        // TopStudHoleRadiusWorld gives a hollow stud with outer radius 0.15 and height 0.1, and
        // EmitRingSection throws if that hole radius reaches 0.15.
        if (studs) foreach (BrickStudPosition stud in part.TopStuds)
        {
            Vector3 center = new((float)stud.X, h, (float)stud.Z);
            if (part.Geometry is { TopStudHoleRadiusWorld: > 0 })
                EmitRingSection(mesh, atlas, tile, center, 0.15f, (float)part.Geometry.TopStudHoleRadiusWorld, 0.1f);
            else EmitStud(mesh, atlas, tile, center);
        }
        return mesh;
    }

    /// <summary>
    /// Treats the first three rows as the transformed x, y and z axes and the fourth row's first
    /// three entries as the translation, as in the System.Numerics row-vector layout. It passes
    /// only when all of these hold: the translation is finite; each axis has squared length within
    /// 0.0001 of 1; each pair of axes has a dot product within 0.0001 of 0; the axes are
    /// right-handed, with a triple product of at least 0.999, so a mirror's -1 fails; and the last
    /// column is exactly (0, 0, 0, 1). CreateRotationY passes, CreateScale(2) fails on length, and
    /// CreateScale(-1, 1, 1) fails on handedness.
    /// </summary>
    public static void RequireRigid(Matrix4x4 pose)
    {
        var x = new Vector3(pose.M11, pose.M12, pose.M13);
        var y = new Vector3(pose.M21, pose.M22, pose.M23);
        var z = new Vector3(pose.M31, pose.M32, pose.M33);
        if (!(float.IsFinite(pose.M41) && float.IsFinite(pose.M42) && float.IsFinite(pose.M43) &&
              float.IsFinite(x.LengthSquared()) && float.IsFinite(y.LengthSquared()) && float.IsFinite(z.LengthSquared()) &&
              Math.Abs(x.LengthSquared() - 1) <= 0.0001f && Math.Abs(y.LengthSquared() - 1) <= 0.0001f && Math.Abs(z.LengthSquared() - 1) <= 0.0001f &&
              Math.Abs(Vector3.Dot(x, y)) <= 0.0001f && Math.Abs(Vector3.Dot(x, z)) <= 0.0001f && Math.Abs(Vector3.Dot(y, z)) <= 0.0001f &&
              Vector3.Dot(Vector3.Cross(x, y), z) >= 0.999f && pose.M14 == 0 && pose.M24 == 0 && pose.M34 == 0 && pose.M44 == 1))
            throw new ArgumentException("Catalogue components require a finite rigid pose; scaling/shearing is forbidden.", nameof(pose));
    }

    /// <summary>
    /// Builds a pose by Gram-Schmidt. x is edgeX normalised, y is edgeY with its x component
    /// removed and then normalised, and z is their cross product. edgeZ only decides handedness and
    /// never changes the result. Example: edges (1,0,0), (0.01,1,0) and (0,0,1) give the identity
    /// axes, while edgeZ (0,0,-1) makes the call throw. Zero or parallel edges normalise to
    /// non-finite axes, which RequireRigid rejects.
    /// </summary>
    public static Matrix4x4 RigidFrameFromRoundedEdges(Vector3 edgeX, Vector3 edgeY, Vector3 edgeZ, Vector3 position)
    {
        Vector3 x = Vector3.Normalize(edgeX);
        Vector3 y = Vector3.Normalize(edgeY - x * Vector3.Dot(x, edgeY));
        Vector3 z = Vector3.Normalize(Vector3.Cross(x, y));
        if (Vector3.Dot(z, edgeZ) <= 0) throw new ArgumentException("A reflected frame cannot place rigid catalogue components.");
        var pose = new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, position.X, position.Y, position.Z, 1);
        RequireRigid(pose);
        return pose;
    }

    /// <summary>
    /// Writes a flat, unindexed triangle list: three posed vertex copies per opaque triangle, with
    /// no sharing, so the target grows by the opaque index count. The blended lists of part are not
    /// read. Only positions are transformed; light and texture values are copied unchanged.
    /// </summary>
    public static void AppendTriangles(List<Vertex> target, MeshData part, Matrix4x4 pose)
    {
        RequireRigid(pose);
        for (int i = 0; i < part.OpaqueIdx.Count; i += 3)
        {
            // Each triangle is emitted with its last two vertices swapped, reversing its winding.
            void AddPosed(uint index)
            {
                Vertex vertex = part.Opaque[(int)index];
                vertex.Pos = Vector3.Transform(vertex.Pos, pose);
                target.Add(vertex);
            }
            AddPosed(part.OpaqueIdx[i]); AddPosed(part.OpaqueIdx[i + 2]); AddPosed(part.OpaqueIdx[i + 1]);
        }
    }

    /// <summary>
    /// Merges part into target as indexed geometry. Opaque and blended lists are appended
    /// separately. Each group's indices are offset by that group's target vertex count taken before
    /// its vertices are added, so existing index references stay valid.
    /// </summary>
    public static void Append(MeshData target, MeshData part, Matrix4x4 pose)
    {
        RequireRigid(pose);
        uint baseIndex = (uint)target.Opaque.Count;
        foreach (Vertex v in part.Opaque) { Vertex tv = v; tv.Pos = Vector3.Transform(tv.Pos, pose); target.Opaque.Add(tv); }
        foreach (uint i in part.OpaqueIdx) target.OpaqueIdx.Add(baseIndex + i);
        baseIndex = (uint)target.Blend.Count;
        foreach (Vertex v in part.Blend) { Vertex tv = v; tv.Pos = Vector3.Transform(tv.Pos, pose); target.Blend.Add(tv); }
        foreach (uint i in part.BlendIdx) target.BlendIdx.Add(baseIndex + i);
        // MaxY uses only the pose's y translation. With M42 = 2.5 and part.MaxY = 2 the candidate
        // is ceil(4.5) = 5, and target keeps whichever value is larger.
        target.MaxY = Math.Max(target.MaxY, (int)MathF.Ceiling(pose.M42 + part.MaxY));
    }

    /// <summary>
    /// Builds one terrain cell by stacking the parts listed for the tile's colour. Each part is
    /// moved to the cell centre (0.5 in x and z) and raised to its base height. Each layer goes
    /// through Build, so the colour check and edition choice apply to every part. An empty stack
    /// returns an empty mesh.
    /// </summary>
    public static MeshData BuildLegacyCell(TextureAtlas atlas, Tile tile, bool studs = true)
    {
        int colour = BrickPalette.ColourForTile(tile);
        var mesh = new MeshData();
        var stack = BrickPartCatalog.LegacyCellStack(colour);
        foreach (BrickCellPart part in stack)
        {
            // Studs appear only on the top layer; each lower layer is covered by the one above.
            MeshData brick = Build(atlas, part.Part.PartId, colour, studs && ReferenceEquals(part, stack[^1]), surfaceDetail: true);
            Append(mesh, brick, Matrix4x4.CreateTranslation(0.5f, (float)part.BaseHeightWorld, 0.5f));
        }
        return mesh;
    }
    /// <summary>
    /// Draws a block as catalogue part "3003" in the colour of the block's top tile, built anew on
    /// every call and centred in its cell at (x + 0.5, y, z + 0.5). Only opaque geometry is copied.
    /// Each vertex light is multiplied by light, LocalLight is replaced by emission, and indices
    /// are shifted by the existing vertex count.
    /// </summary>
    public static void EmitDecoration(List<Vertex> vertices, List<uint> indices, int x, int y, int z, BlockType block, TextureAtlas atlas, float light, float emission = 0)
    {
        int colour = BrickPalette.ColourForTile(BlockRegistry.Get(block).Top);
        BrickPartDefinition part = BrickPartCatalog.GetPart("3003");
        MeshData mesh = Build(atlas, part.PartId, colour);
        uint baseVertex = (uint)vertices.Count;
        foreach (Vertex v in mesh.Opaque)
        {
            Vertex tv = v;
            tv.Pos += new Vector3(x + 0.5f, y, z + 0.5f);
            tv.Light *= light;
            tv.LocalLight = emission;
            vertices.Add(tv);
        }
        foreach (uint i in mesh.OpaqueIdx) indices.Add(baseVertex + i);
    }

    /// <summary>Emits the top studs of a width × depth run of terrain cells.</summary>
    public static void EmitTerrainStuds(MeshData mesh, TextureAtlas atlas, Tile tile, int x, int y, int z, int width, int depth, float light = 1, float localLight = 0)
    {
        // In compact mode no geometry is made; instead eight floats per run (x, y, z, width,
        // depth, tile, light, localLight) are appended to BrickStuds. Otherwise every cell of the
        // run receives the top studs of part "3022", offset from the cell centre. Both paths raise
        // MaxY to at least y + 1.
        if (mesh.CompactBrickStuds)
        {
            mesh.BrickStuds.AddRange([x, y, z, width, depth, (float)tile, light, localLight]);
            mesh.MaxY = Math.Max(mesh.MaxY, y + 1);
            return;
        }
        for (int dx = 0; dx < width; dx++) for (int dz = 0; dz < depth; dz++) foreach (BrickStudPosition stud in BrickPartCatalog.GetPart("3022").TopStuds)
            EmitStud(mesh, atlas, tile, new Vector3(x + dx + 0.5f + (float)stud.X, y, z + dz + 0.5f + (float)stud.Z), light, localLight);
        mesh.MaxY = Math.Max(mesh.MaxY, y + 1);
    }

    /// <summary>
    /// The Parts edition uses the cached imported stud. Otherwise this builds an eight-sided prism
    /// of radius 0.15 and height 0.1 with no bottom face: one side quad and one top-fan triangle
    /// per segment. Side shade is 0.72 + 0.12 times sin(a), ranging from 0.6 to 0.84, all scaled by
    /// light. The segment starting at a = 0 gets 0.72 and the one at pi/2 gets 0.84.
    /// </summary>
    public static void EmitStud(MeshData mesh, TextureAtlas atlas, Tile tile, Vector3 baseCentre, float light = 1, float localLight = 0)
    {
        if (atlas.Edition == WorldEdition.Parts) { EmitImportedStud(mesh, atlas, tile, baseCentre, light, localLight); return; }
        const float radius = 0.15f, height = 0.10f;
        Vector3 top = baseCentre + new Vector3(0, height, 0);
        for (int i = 0; i < StudSegments; i++)
        {
            float a = i * MathF.PI * 2 / StudSegments;
            float b = (i + 1) * MathF.PI * 2 / StudSegments;
            Vector3 p = baseCentre + new Vector3(MathF.Cos(a) * radius, 0, MathF.Sin(a) * radius);
            Vector3 q = baseCentre + new Vector3(MathF.Cos(b) * radius, 0, MathF.Sin(b) * radius);
            Quad(mesh, atlas, tile, p, p + Vector3.UnitY * height, q + Vector3.UnitY * height, q,
                light * (0.72f + 0.12f * MathF.Sin(a)), localLight);
            Triangle(mesh, atlas, tile, top, q + Vector3.UnitY * height, p + Vector3.UnitY * height, light, localLight);
        }
    }

    /// <summary>
    /// Emits an axis-aligned box as six quads, which makes twelve triangles and 36 unshared
    /// vertices. Fixed shade factors stand in for lighting, each multiplied by light: top 1, bottom
    /// 0.55, +z 0.86, -z 0.8, +x 0.76, -x 0.68. The same factors recur in the slope, curved profile
    /// and mould faces.
    /// </summary>
    public static void Box(MeshData m, TextureAtlas a, Tile t, Vector3 min, Vector3 max,
        float light = 1, float localLight = 0)
    {
        float x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
        Quad(m, a, t, new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), light, localLight);
        Quad(m, a, t, new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), light * .55f, localLight);
        Quad(m, a, t, new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), new Vector3(x0, y0, z1), light * .86f, localLight);
        Quad(m, a, t, new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0), light * .8f, localLight);
        Quad(m, a, t, new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1), light * .76f, localLight);
        Quad(m, a, t, new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), new Vector3(x0, y0, z0), light * .68f, localLight);
    }

    /// <summary>
    /// Splits the quad along p to r into triangles (p, q, r) and (p, r, s), so corners must be
    /// given in order around the face. Shared corners are duplicated, giving six vertices per quad.
    /// </summary>
    public static void Quad(MeshData m, TextureAtlas a, Tile t, Vector3 p, Vector3 q, Vector3 r, Vector3 s,
        float l, float emission = 0)
    {
        Triangle(m, a, t, p, q, r, l, emission); Triangle(m, a, t, p, r, s, l, emission);
    }

    /// <summary>
    /// Every vertex samples the centre of the tile's atlas cell, so a triangle shows one flat
    /// colour. Glass goes to the blended lists with texture (u, v, -1, -1), and any other tile goes
    /// to the opaque lists with a zero texture vector. Each call adds three new vertices and three
    /// indices.
    /// </summary>
    public static void Triangle(MeshData m, TextureAtlas a, Tile t, Vector3 p, Vector3 q, Vector3 r,
        float l, float emission = 0)
    {
        a.GetUV(t, out float u0, out float v0, out float u1, out float v1); var uv = new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
        bool blend = t == Tile.Glass;
        var target = t == Tile.Glass ? m.Blend : m.Opaque;
        var indices = blend ? m.BlendIdx : m.OpaqueIdx;
        Vector4 texture = blend ? new(uv.X, uv.Y, -1, -1) : default;
        uint b = (uint)target.Count; target.Add(new Vertex(p, uv, l, texture, emission));
        target.Add(new Vertex(q, uv, l, texture, emission)); target.Add(new Vertex(r, uv, l, texture, emission)); indices.Add(b); indices.Add(b + 1); indices.Add(b + 2);
    }

    /// <summary>
    /// Drops the pooled lookup dictionaries so their memory can be collected. The next
    /// BuildImported allocates fresh ones, and a build already running publishes its own back when
    /// it ends.
    /// </summary>
    public static void ReleaseImportedLookups()
    {
        Volatile.Write(ref _importedOpaque, null);
        Volatile.Write(ref _importedBlend, null);
    }

    /// <summary>
    /// Returns false only when the part has no measured geometry. Otherwise the first matching kind
    /// is drawn: panel, leaf lobes, round sections, a top profile of at least two points, or part
    /// "3811" as a full box. Anything else throws. The panel branch uses fixed dimensions and
    /// ignores the geometry values.
    /// </summary>
    static bool TryEmitExpandedBody(MeshData mesh, TextureAtlas atlas, Tile tile, BrickPartDefinition part)
    {
        BrickPartGeometry? geometry = part.Geometry;
        if (geometry is null) return false;

        if (part.Shape == BrickPartShape.Panel)
        {
            // Draws a back sheet 0.1 thick at z 0.15 to 0.25, spanning x -1 to 1 and height 1.8,
            // with a frame in front of it. The frame has posts 0.1 wide at each x end, a bottom
            // rail 0.2 tall and a top rail 0.1 tall, all reaching from z -0.25 to 0.15.
            const float depth = 0.3f, height = 1.8f, thinness = 0.1f;
            Box(mesh, atlas, tile, new Vector3(-1, 0, depth / 2), new Vector3(1, height, depth / 2 + thinness));
            Box(mesh, atlas, tile, new Vector3(-1, 0, -depth / 2 - thinness), new Vector3(-0.9f, height, depth / 2));
            Box(mesh, atlas, tile, new Vector3(0.9f, 0, -depth / 2 - thinness), new Vector3(1, height, depth / 2));
            Box(mesh, atlas, tile, new Vector3(-0.9f, 0, -depth / 2 - thinness), new Vector3(0.9f, 0.2f, depth / 2));
            Box(mesh, atlas, tile, new Vector3(-0.9f, 1.7f, -depth / 2 - thinness), new Vector3(0.9f, height, depth / 2));
            return true;
        }
        if (geometry.LeafLobes.Count > 0)
        {
            EmitLeafSheet(mesh, atlas, tile, geometry);
            return true;
        }
        if (geometry.RoundSections.Count > 0)
        {
            // Each section is a ring, or a solid disc when its inner radius is zero, centred on
            // the y axis from MinY with height MaxY - MinY. The shared AxleHoleOutline can replace
            // a small circular hole.
            foreach (BrickRoundSection section in geometry.RoundSections)
                EmitRingSection(mesh, atlas, tile, new Vector3(0, (float)section.MinY, 0), (float)section.OuterRadius, (float)section.InnerRadius, (float)(section.MaxY - section.MinY), geometry.AxleHoleOutline);
            return true;
        }
        if (geometry.TopProfile.Count > 1)
        {
            EmitCurvedProfile(mesh, atlas, tile, part, geometry.TopProfile);
            return true;
        }
        if (part.PartId == "3811") { Box(mesh, atlas, tile, new(-(float)part.BodyWidthWorld / 2, 0, -(float)part.BodyDepthWorld / 2), new((float)part.BodyWidthWorld / 2, (float)part.BodyHeightWorld, (float)part.BodyDepthWorld / 2)); return true; }
        throw new InvalidOperationException("Missing measured part profile: " + part.PartId);
    }

    /// <summary>
    /// Extrudes a side profile across the full body width. Points are sorted by z, and each
    /// adjacent pair gives a top quad and two side walls reaching down to y = 0. The bottom and the
    /// two end faces then close the solid. Example: points (z -0.5, y 0.2), (0, 0.6) and (0.5, 1.0)
    /// give two sloped top quads, a face 0.2 high at z = -0.5 and a face 1.0 high at z = 0.5.
    /// </summary>
    static void EmitCurvedProfile(MeshData mesh, TextureAtlas atlas, Tile tile, BrickPartDefinition part, IReadOnlyList<BrickSlopeProfilePoint> profile)
    {
        BrickSlopeProfilePoint[] points = profile.OrderBy(p => p.Z).ToArray();
        float half = (float)part.BodyWidthWorld / 2;
        for (int i = 0; i < points.Length - 1; i++)
        {
            float z0 = (float)points[i].Z, z1 = (float)points[i + 1].Z;
            float y0 = (float)points[i].Y, y1 = (float)points[i + 1].Y;
            // After sorting, z values that repeat or lie within ProfileEpsilon of each other
            // throw, and so does any negative height.
            if (z1 - z0 <= ProfileEpsilon || y0 < 0 || y1 < 0) throw new InvalidOperationException("Invalid measured curved profile.");
            Quad(mesh, atlas, tile, new(-half, y0, z0), new(-half, y1, z1), new(half, y1, z1), new(half, y0, z0), 1);
            Quad(mesh, atlas, tile, new(half, 0, z0), new(half, y0, z0), new(half, y1, z1), new(half, 0, z1), 0.76f);
            Quad(mesh, atlas, tile, new(-half, 0, z1), new(-half, y1, z1), new(-half, y0, z0), new(-half, 0, z0), 0.68f);
        }
        float lowZ = (float)points[0].Z, highZ = (float)points[^1].Z;
        float lowY = (float)points[0].Y, highY = (float)points[^1].Y;
        Quad(mesh, atlas, tile, new(-half, 0, highZ), new(-half, 0, lowZ), new(half, 0, lowZ), new(half, 0, highZ), 0.55f);
        Quad(mesh, atlas, tile, new(-half, 0, lowZ), new(-half, lowY, lowZ), new(half, lowY, lowZ), new(half, 0, lowZ), 0.8f);
        Quad(mesh, atlas, tile, new(half, 0, highZ), new(half, highY, highZ), new(-half, highY, highZ), new(-half, 0, highZ), 0.86f);
    }

    /// <summary>
    /// Throws unless inner is at least 0 and below outer, and outer and height are positive; the
    /// negated tests also reject a NaN outer radius or height. Each angular step adds an outer wall
    /// quad with the stud side shade 0.72 + 0.12 times sin(a). With inner 0, the top and bottom are
    /// closed by triangle fans to the centre; otherwise the step adds an inner wall plus top and
    /// bottom annulus quads.
    /// </summary>
    static void EmitRingSection(MeshData mesh, TextureAtlas atlas, Tile tile, Vector3 origin, float outer, float inner, float height, IReadOnlyList<BrickStudPosition>? axle = null)
    {
        if (!(outer > 0) || inner < 0 || inner >= outer || !(height > 0)) throw new InvalidOperationException("Invalid round-part section.");
        // The exterior uses 32 chord vertices. An internal axle silhouette adds
        // its outline's directions; the sorted merge lets the outer wall and
        // the axle annulus share those exact directions.
        bool hasAxle = inner > 0 && inner <= 0.150001f && axle is not null && axle.Count > 2;
        List<float> radial = [];
        for (int i = 0; i < RoundSegments; i++) radial.Add(i * MathF.PI * 2 / RoundSegments);
        if (hasAxle)
            foreach (BrickStudPosition node in axle!)
            {
                // Outline corners are converted to angles in [0, 2pi) so they sort among the even
                // directions. For instance, a corner at 30 degrees adds a direction between 22.5
                // and 33.75 degrees.
                float angle = MathF.Atan2((float)node.Z, (float)node.X);
                radial.Add(angle < 0 ? angle + MathF.PI * 2 : angle);
            }
        radial.Sort();
        List<float> directions = new(radial.Count);
        // Angles within ProfileEpsilon of the last kept one are dropped, so a corner that lands on
        // an even direction does not create a zero-width segment.
        foreach (float angle in radial) if (directions.Count == 0 || MathF.Abs(angle - directions[^1]) > ProfileEpsilon) directions.Add(angle);
        for (int i = 0; i < directions.Count; i++)
        {
            // The modulo wraps the last direction back to the first, which closes the ring.
            float a = directions[i], b = directions[(i + 1) % directions.Count];
            var pa = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var pb = new Vector3(MathF.Cos(b), 0, MathF.Sin(b));
            Vector3 ao = origin + pa * outer, bo = origin + pb * outer, top = Vector3.UnitY * height;
            Quad(mesh, atlas, tile, ao, ao + top, bo + top, bo, 0.72f + 0.12f * MathF.Sin(a));
            if (inner <= 0) { Triangle(mesh, atlas, tile, origin + top, bo + top, ao + top, 1, 0); Triangle(mesh, atlas, tile, origin, ao, bo, 0.55f, 0); continue; }
            // With an axle, the inner radius is measured to the outline along each direction. The
            // inner wall therefore follows the outline and reaches each corner direction added
            // above.
            float ai = hasAxle ? AxleRadius(axle!, pa.X, pa.Z) : inner;
            float bi = hasAxle ? AxleRadius(axle!, pb.X, pb.Z) : inner;
            Vector3 ai0 = origin + pa * ai, bi0 = origin + pb * bi;
            Quad(mesh, atlas, tile, bi0, bi0 + top, ai0 + top, ai0, 0.6f);
            Quad(mesh, atlas, tile, ai0 + top, bi0 + top, bo + top, ao + top, 1);
            Quad(mesh, atlas, tile, bi0, ai0, ao, bo, 0.55f);
        }
    }

    /// <summary>
    /// Casts a ray from the origin along (x, z) and returns the nearest positive hit on the closed
    /// outline. For an edge from p with direction r, solving p + t r = distance times direction
    /// gives distance = Cross(p, r) / Cross(direction, r) and t = Cross(p, direction) /
    /// Cross(direction, r). A hit counts when t lies in [0, 1] within 1e-6. Example: square corners
    /// at (±0.1, ±0.1), direction (1, 0) and edge (0.1, -0.1) to (0.1, 0.1) give distance 0.1 and t
    /// 0.5. Callers pass unit directions, so the distance is a radius.
    /// </summary>
    static float AxleRadius(IReadOnlyList<BrickStudPosition> outline, float x, float z)
    {
        var direction = new Vector2(x, z);
        float radius = float.PositiveInfinity;
        for (int i = 0; i < outline.Count; i++)
        {
            var p = new Vector2((float)outline[i].X, (float)outline[i].Z);
            BrickStudPosition next = outline[(i + 1) % outline.Count];
            var r = new Vector2((float)next.X, (float)next.Z) - p;
            float denominator = Cross(direction, r);
            // An edge parallel to the ray cannot be crossed at a single point, so it is skipped.
            if (MathF.Abs(denominator) < ProfileEpsilon) continue;
            float distance = Cross(p, r) / denominator, t = Cross(p, direction) / denominator;
            if (distance > 0 && t is >= -0.000001f and <= 1.000001f) radius = MathF.Min(radius, distance);
        }
        // No hit on any edge means the outline does not enclose the origin, so no radius exists in
        // that direction.
        if (!float.IsFinite(radius)) throw new InvalidOperationException("Axle outline must surround its origin.");
        return radius;
    }

    /// <summary>
    /// Returns a regular polygon whose first corner is at angle 0 and whose corners go in
    /// increasing angle, the counter-clockwise order that InsidePolygon expects.
    /// </summary>
    static List<Vector2> Disc(float x, float z, float radius, int segments = LeafSegments)
    {
        List<Vector2> points = new(segments);
        for (int i = 0; i < segments; i++)
        {
            float a = i * MathF.PI * 2 / segments;
            points.Add(new Vector2(x + MathF.Cos(a) * radius, z + MathF.Sin(a) * radius));
        }
        return points;
    }

    /// <summary>
    /// Scalar 2D cross product, positive when b lies counter-clockwise from a.
    /// </summary>
    static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Turns the leaf description into convex outlines in the x-z plane: a 16-sided disc for each
    /// lobe and each hole, and a rectangle along each branch axis. The union of the pieces minus
    /// the holes becomes a sheet between SheetBottomY and SheetTopY. Each connector becomes a ring
    /// of radius 0.2 with a 0.15 hole rising from y = 0 to the sheet bottom, so connectors need a
    /// positive SheetBottomY.
    /// </summary>
    static void EmitLeafSheet(MeshData mesh, TextureAtlas atlas, Tile tile, BrickPartGeometry geometry)
    {
        float lower = (float)geometry.SheetBottomY, upper = (float)geometry.SheetTopY;
        if (lower < 0 || upper <= lower) throw new InvalidOperationException("A leaf requires its measured positive sheet thickness.");
        List<Vector2>[] holes = [.. geometry.Holes.Select(h => Disc((float)h.X, (float)h.Z, (float)h.Radius))];
        List<List<Vector2>> pieces = [];
        foreach (BrickLeafLobe lobe in geometry.LeafLobes) pieces.Add(Disc((float)lobe.X, (float)lobe.Z, (float)lobe.Radius));
        foreach (BrickLeafBranch branch in geometry.LeafBranches)
        {
            var a = new Vector2((float)branch.AX, (float)branch.AZ);
            var b = new Vector2((float)branch.BX, (float)branch.BZ);
            var axis = b - a;
            if (axis.LengthSquared() < ProfileEpsilon || branch.Width <= 0) throw new InvalidOperationException("Invalid measured leaf branch.");
            // The normal is the axis turned a quarter turn and scaled to half the width. Example:
            // a = (0, 0), b = (1, 0) and width 0.2 give corners (0, -0.1), (1, -0.1), (1, 0.1) and
            // (0, 0.1). The corner order comes out counter-clockwise whichever way the axis
            // points.
            Vector2 normal = new Vector2(-axis.Y, axis.X) * ((float)branch.Width * .5f / axis.Length());
            pieces.Add(new List<Vector2> { a - normal, b - normal, b + normal, a + normal });
            // A round cap is added at each branch end unless a lobe centred there, within 1e-6,
            // already has at least half the branch width as its radius.
            foreach (Vector2 end in new[] { a, b })
                if (!geometry.LeafLobes.Any(l => Math.Abs(l.X - end.X) < 1e-6f && Math.Abs(l.Z - end.Y) < 1e-6f && l.Radius >= branch.Width * .5))
                    pieces.Add(Disc(end.X, end.Y, (float)branch.Width * .5f));
        }
        EmitLeafUnion(mesh, atlas, tile, pieces, holes, lower, upper);
        foreach (BrickStudPosition c in geometry.LeafConnectors) EmitRingSection(mesh, atlas, tile, new Vector3((float)c.X, 0, (float)c.Z), .2f, .15f, lower);
    }

    /// <summary>
    /// Built once on first use and shared by all later imported studs; the default Lazy mode makes
    /// that first build thread-safe.
    /// </summary>
    static readonly Lazy<ImportedStud> TerrainStud = new(CreateImportedStud);

    /// <summary>
    /// Extracts one stud from the imported "3022" model. It keeps category-1 triangles whose
    /// centroid lies within 0.16 horizontally (0.0256 is 0.16 squared) of the first catalogue
    /// stud's base at the body top. Positions are stored relative to that base so EmitImportedStud
    /// can place the stud at any centre. It throws when a stud triangle has its own fixed colour,
    /// and when no triangle is found.
    /// </summary>
    static ImportedStud CreateImportedStud()
    {
        var geometry = LDrawPartGeometry.Get("3022");
        var part = BrickPartCatalog.GetPart("3022");
        BrickStudPosition firstStud = part.TopStuds[0];
        var center = new Vector3((float)firstStud.X, (float)part.BodyHeightWorld, (float)firstStud.Z);
        List<Vector3> positions = [];
        List<float> lights = [];
        List<uint> indices = [];
        // Vertices are shared only when both the source position and the quantised shade match, so
        // corners on faces pointing different ways stay separate and keep flat shading.
        Dictionary<(uint Position, short Shade), uint> unique = [];
        for (int i = 0; i < geometry.TriangleCount; i++) if (geometry.Categories[i] == 1)
        {
            int b = i * 3;
            uint a = geometry.Indices[b], c = geometry.Indices[b + 1], d = geometry.Indices[b + 2];
            Vector3 centroid = (geometry.Positions[(int)a] + geometry.Positions[(int)c] + geometry.Positions[(int)d]) / 3 - center;
            if (centroid.X * centroid.X + centroid.Z * centroid.Z > 0.0256f) continue;
            if (geometry.Materials[i] != RealTownPack.Inherit) throw new InvalidDataException("A terrain stud unexpectedly contains a fixed surface colour.");
            Vector3 normal = Vector3.Cross(geometry.Positions[(int)c] - geometry.Positions[(int)a], geometry.Positions[(int)d] - geometry.Positions[(int)a]);
            if (normal.LengthSquared() < 1.0e-16f) continue;
            normal = Vector3.Normalize(normal);
            // Shade is rounded to steps of 1/1024 and held as a short. The key uses that value,
            // and the stored light divides it by 1024 again.
            short shade = (short)MathF.Round(ImportedLight(normal) * 1024);
            foreach (uint source in new[] { a, c, d })
            {
                (uint Position, short Shade) key = (source, shade);
                if (!unique.TryGetValue(key, out uint destination)) { destination = (uint)positions.Count; unique.Add(key, destination); positions.Add(geometry.Positions[(int)source] - center); lights.Add(shade / 1024f); }
                indices.Add(destination);
            }
        }
        if (indices.Count == 0) throw new InvalidDataException("The imported3022 has no real stud geometry.");
        return new ImportedStud([.. positions], [.. lights], [.. indices]);
    }
    sealed record ImportedStud(Vector3[] Positions, float[] Lights, uint[] Indices);

    /// <summary>
    /// Fixed directional shading from a unit normal, clamped to [0.5, 1]. Straight up gives 0.77 +
    /// 0.23 = 1, straight down gives 0.77 - 0.22 = 0.55, and +z gives 0.86, the same factors Box
    /// uses for its top, bottom and +z faces.
    /// </summary>
    static float ImportedLight(Vector3 normal)
    {
        return Math.Clamp(0.77f + 0.09f * normal.Z + 0.04f * normal.X + (normal.Y >= 0 ? 0.23f : 0.22f) * normal.Y, 0.5f, 1);
    }

    /// <summary>
    /// Copies the cached stud into the opaque lists at centre, whatever the tile. Every vertex gets
    /// the tile's atlas centre as uv and its shade multiplied by light, and indices are offset by
    /// the existing vertex count.
    /// </summary>
    static void EmitImportedStud(MeshData mesh, TextureAtlas atlas, Tile tile, Vector3 centre, float light, float localLight)
    {
        ImportedStud stud = TerrainStud.Value;
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        var uv = new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
        uint baseIndex = (uint)mesh.Opaque.Count;
        for (int i = 0; i < stud.Positions.Length; i++)
            mesh.Opaque.Add(new(stud.Positions[i] + centre, uv, light * stud.Lights[i], default, localLight));
        foreach (uint i in stud.Indices) mesh.OpaqueIdx.Add(baseIndex + i);
    }

    /// <summary>
    /// Actors use actor geometry, no catalogue part and colour 0, and tile replaces every inherited
    /// material. Studs and surface detail are both included.
    /// </summary>
    public static MeshData BuildImportedActor(TextureAtlas atlas, string actorPartId, Tile tile)
        => BuildImported(atlas, actorPartId, 0, true, true, tile, true);

    /// <summary>
    /// Converts imported triangles into a deduplicated indexed mesh in up to three passes. These
    /// are exterior body triangles, then interior body triangles when surfaceDetail is set, then
    /// category-1 stud triangles when studs is set; no other category is emitted. The body counts
    /// are taken after the first pass, so the body range holds only exterior opaque geometry. MaxY
    /// is the ceiling of the source's largest y.
    /// </summary>
    static MeshData BuildImported(TextureAtlas atlas, string partId, int colour, bool studs, bool surfaceDetail, Tile? inheritedTile = null, bool actor = false)
    {
        LDrawPartGeometry source = actor ? LDrawPartGeometry.GetActor(partId) : LDrawPartGeometry.Get(partId);
        var mesh = new MeshData { MaxY = (int)MathF.Ceiling(source.Max.Y) };
        // Interlocked.Exchange takes the shared dictionaries and leaves null behind. A concurrent
        // build therefore finds none and allocates its own, and no two builds use the same
        // dictionary at once.
        var opaque = Interlocked.Exchange(ref _importedOpaque, null) ?? [];
        var blend = Interlocked.Exchange(ref _importedBlend, null) ?? [];
        // With both extra passes on, capacity is reserved up front: 1.5 vertices per source
        // position and three indices per triangle.
        if (studs && surfaceDetail) { mesh.Opaque.EnsureCapacity(source.Positions.Length + source.Positions.Length / 2); mesh.OpaqueIdx.EnsureCapacity(source.TriangleCount * 3); }
        BrickPartDefinition? part = actor ? null : BrickPartCatalog.GetPart(partId);
        // Only catalogue bricks, tiles and plates without measured geometry count as rectangular.
        // For actors part is null, so the Shape pattern fails and the flag is false.
        bool rectangularBody = part?.Geometry is null && part?.Shape is BrickPartShape.Brick or BrickPartShape.Tile or BrickPartShape.Plate;
        // Rectangular bodies split their triangles into those on the outer box
        // faces or top, and the remaining interior triangles.
        bool ExteriorRectanglePlane(int at)
        {
            if (!rectangularBody) return true;
            Vector3 a = source.Positions[(int)source.Indices[at]];
            Vector3 b = source.Positions[(int)source.Indices[at + 1]];
            Vector3 c = source.Positions[(int)source.Indices[at + 2]];
            float halfWidth = (float)part!.BodyWidthWorld / 2;
            float halfDepth = (float)part.BodyDepthWorld / 2;
            float height = (float)part.BodyHeightWorld;
            // A vertex within 2e-5 of a side plane counts as outside. A triangle is exterior when
            // any of its vertices is, or when its lowest vertex is no more than about 0.1 below
            // the top. Non-rectangular parts treat every triangle as exterior, so their interior
            // pass emits nothing.
            bool OnRectangularFace(Vector3 p) => MathF.Abs(p.X) >= halfWidth - .00002f || MathF.Abs(p.Z) >= halfDepth - .00002f;
            return OnRectangularFace(a) || OnRectangularFace(b) || OnRectangularFace(c)
                || Math.Min(a.Y, Math.Min(b.Y, c.Y)) >= height - 0.10002f;
        }
        // Returns 1 for the top, 2 and 3 for the +z and -z faces, and 4 and 5 for +x and -x, when
        // all three vertices lie within 2e-5 of that plane. Otherwise it returns 0. The checks run
        // in that order.
        byte RectangularFace(uint ia, uint ib, uint ic)
        {
            Vector3 a = source.Positions[(int)ia];
            Vector3 b = source.Positions[(int)ib];
            Vector3 c = source.Positions[(int)ic];
            float halfWidth = (float)part!.BodyWidthWorld / 2;
            float halfDepth = (float)part.BodyDepthWorld / 2;
            float height = (float)part.BodyHeightWorld;
            if (Near(a.Y, height) && Near(b.Y, height) && Near(c.Y, height)) return 1;
            if (Near(a.Z, halfDepth) && Near(b.Z, halfDepth) && Near(c.Z, halfDepth)) return 2;
            if (Near(a.Z, -halfDepth) && Near(b.Z, -halfDepth) && Near(c.Z, -halfDepth)) return 3;
            if (Near(a.X, halfWidth) && Near(b.X, halfWidth) && Near(c.X, halfWidth)) return 4;
            if (Near(a.X, -halfWidth) && Near(b.X, -halfWidth) && Near(c.X, -halfWidth)) return 5;
            return 0;
        }
        static bool Near(float x, float y) => MathF.Abs(x - y) < .00002f;
        void Emit(byte category, bool interior)
        {
            for (int index = 0; index < source.TriangleCount; index++) if (source.Categories[index] == category)
            {
                int i = index * 3;
                uint ia = source.Indices[i], ib = source.Indices[i + 1], ic = source.Indices[i + 2];
                // Only body triangles are split this way: with interior false the exterior ones
                // are kept, and with interior true the rest.
                if (category == 0 && ExteriorRectanglePlane(i) == interior) continue;
                Vector3 normal = Vector3.Cross(source.Positions[(int)ib] - source.Positions[(int)ia], source.Positions[(int)ic] - source.Positions[(int)ia]);
                if (normal.LengthSquared() < 1e-16f) continue;
                normal = Vector3.Normalize(normal);
                short shade = (short)MathF.Round(ImportedLight(normal) * 1024);
                Tile tile = ImportedTile(source.Materials[index], colour, inheritedTile);
                // Face numbers go only to opaque body triangles of rectangular parts. They join
                // the dedup key, so a vertex on an edge shared by two faces gets one copy per
                // face.
                byte faceIndex = category == 0 && rectangularBody && tile != Tile.Glass ? RectangularFace(ia, ib, ic) : (byte)0;
                AddVertex(ia); AddVertex(ib); AddVertex(ic);
                void AddVertex(uint position)
                {
                    bool blended = tile == Tile.Glass;
                    var lookup = blended ? blend : opaque;
                    var vertices = blended ? mesh.Blend : mesh.Opaque;
                    var indices = blended ? mesh.BlendIdx : mesh.OpaqueIdx;
                    // Dedup keys combine source position, tile, shade and face. The dictionaries
                    // persist across the three passes, so later passes reuse matching vertices
                    // from earlier ones.
                    var key = new ImportedVertex(position, tile, shade, faceIndex);
                    if (!lookup.TryGetValue(key, out uint destination))
                    {
                        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
                        var uv = new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
                        var texture = blended ? new Vector4(uv.X, uv.Y, -1, -1) : default;
                        // Face vertices get local uv from 0 to 1 across the face, and a texture
                        // vector holding the atlas centre with the face's physical width and
                        // negated height. Example: for a body 2 wide, 4 deep and 1.2 high, a +x
                        // face vertex at (1, 0.6, -1) gets scale (4, -1.2) and uv (-1/4 + 0.5,
                        // 0.6/1.2) = (0.25, 0.5).
                        if (faceIndex != 0)
                        {
                            Vector3 p = source.Positions[(int)position];
                            float sw = (float)part!.BodyWidthWorld;
                            float sd = (float)part.BodyDepthWorld;
                            float sh = (float)part.BodyHeightWorld;
                            var scale = new Vector2(faceIndex is >= 4 ? sd : sw, -(faceIndex == 1 ? sd : sh));
                            texture = new(uv.X, uv.Y, scale.X, scale.Y);
                            uv = faceIndex switch
                            {
                                1 => new(p.X / sw + .5f, p.Z / sd + .5f),
                                2 or 3 => new(p.X / sw + .5f, p.Y / sh),
                                _ => new(p.Z / sd + .5f, p.Y / sh)
                            };
                        }
                        destination = (uint)vertices.Count;
                        lookup.Add(key, destination);
                        vertices.Add(new(source.Positions[(int)position], uv, shade / 1024f, texture));
                    }
                    indices.Add(destination);
                }
            }
        }
        Emit(0, false);
        mesh.BodyVertexCount = mesh.Opaque.Count; mesh.BodyIndexCount = mesh.OpaqueIdx.Count;
        if (surfaceDetail) Emit(0, true);
        if (studs) Emit(1, false);
        // The returned mesh owns the populated lists. Clearing and publishing the
        // now-empty dictionaries allows imported terrain to share their capacity.
        opaque.Clear(); blend.Clear();
        Volatile.Write(ref _importedOpaque, opaque); Volatile.Write(ref _importedBlend, blend);
        return mesh;
    }

    /// <summary>
    /// Dedup key for imported vertices; value equality of the record struct lets it index the
    /// dictionaries.
    /// </summary>
    readonly record struct ImportedVertex(uint Position, Tile Tile, short Shade, byte Face);
    /// <summary>
    /// Pooled lookups shared across BuildImported calls. They are taken with Interlocked.Exchange,
    /// published back with Volatile.Write after clearing, and dropped by ReleaseImportedLookups.
    /// </summary>
    static Dictionary<ImportedVertex, uint>? _importedOpaque, _importedBlend;

    /// <summary>
    /// An inherited material takes the override tile, or else the colour's palette tile. A material
    /// whose top byte is 0x02 carries a 24-bit RGB value. It maps first to the palette tile of a
    /// catalogue colour with exactly that RGB, and otherwise falls back to BrickModelPalette. Any
    /// other material throws.
    /// </summary>
    static Tile ImportedTile(uint material, int colour, Tile? inheritedTile = null)
    {
        if (material == RealTownPack.Inherit) return inheritedTile ?? BrickPalette.TileForColour(colour);
        if ((material & 0xFF00_0000) == 0x0200_0000)
        {
            foreach (BrickColourDefinition official in BrickPartCatalog.Colours)
                if (official.Rgb24 == (long)(material & 0xFFFFFF)) return BrickPalette.TileForColour(official.LegoColourId);
            return BrickModelPalette.TileForRgb((int)material & 0xffffff);
        }
        throw new InvalidDataException("Unsupported intrinsic LDraw surface colour: " + material + ".");
    }

    /// <summary>
    /// Fills the union of the convex pieces minus the convex holes as a flat sheet, with top and
    /// bottom faces and vertical walls on its outline. Every edge is cut where it meets another
    /// edge, and every vertex and crossing x becomes a stop for a sweep along x. Between two stops
    /// no edges cross, so each slab's solid spans are bounded by fixed edge pairs. Spans become
    /// trapezoid strips, strips bounded by the same lines in touching slabs merge, and walls rise
    /// on the edge pieces that separate solid from empty.
    /// </summary>
    static void EmitLeafUnion(MeshData mesh, TextureAtlas atlas, Tile tile, List<List<Vector2>> pieces, List<Vector2>[] holes, float lower, float upper)
    {
        List<Vector2>[] all = [.. pieces, .. holes];
        List<LeafLine> lines = [];
        List<float> coordinates = [];
        foreach (List<Vector2> polygon in all)
            for (int i = 0; i < polygon.Count; i++) { lines.Add(new(polygon[i], polygon[(i + 1) % polygon.Count])); coordinates.Add(polygon[i].X); }
        // Each edge starts with cuts at its ends, t = 0 and 1, and every intersection adds its
        // parameter along both edges.
        List<float>[] cuts = [.. lines.Select(_ => new List<float> { 0, 1 })];
        for (int a = 0; a < lines.Count; a++)
            for (int b = a + 1; b < lines.Count; b++)
            {
                LeafLine first = lines[a], second = lines[b];
                Vector2 r = first.B - first.A, s = second.B - second.A;
                float denominator = Cross(r, s);
                // With d = second.A - first.A, the crossing parameters are first0 = Cross(d,
                // s)/Cross(r, s) and second0 = Cross(d, r)/Cross(r, s), and both in [0, 1] means
                // the segments meet. Example: (0,0) to (2,0) and (1,-1) to (1,1) give 0.5 and 0.5,
                // which adds the stop x = 1.
                if (MathF.Abs(denominator) > 1e-8f)
                {
                    float first0 = Cross(second.A - first.A, s) / denominator, second0 = Cross(second.A - first.A, r) / denominator;
                    if (first0 >= 0 && first0 <= 1 && second0 >= 0 && second0 <= 1)
                    {
                        cuts[a].Add(first0); cuts[b].Add(second0); coordinates.Add(first.A.X + first0 * r.X);
                    }
                }
                // Collinear edges cut each other at the endpoints that fall inside them.
                else if (MathF.Abs(Cross(second.A - first.A, r)) < 1e-8f)
                {
                    AddCollinear(a, first, second.A);
                    AddCollinear(a, first, second.B);
                    AddCollinear(b, second, first.A);
                    AddCollinear(b, second, first.B);
                }
                void AddCollinear(int index, LeafLine line, Vector2 point)
                {
                    Vector2 direction = line.B - line.A;
                    float t = Vector2.Dot(point - line.A, direction) / direction.LengthSquared();
                    if (t > 0 && t < 1) cuts[index].Add(t);
                }
            }
        coordinates.Sort();
        List<float> supports = [];
        // Stops closer than ProfileEpsilon are merged, so slabs of near-zero width are never
        // probed.
        foreach (float x in coordinates) if (supports.Count == 0 || x - supports[^1] > ProfileEpsilon) supports.Add(x);
        Dictionary<(long, long, long, long), LeafStrip> activeStrips = [];
        for (int sIndex = 0; sIndex + 1 < supports.Count; sIndex++)
        {
            float x0 = supports[sIndex], x1 = supports[sIndex + 1];
            // Probing at the slab midpoint avoids vertices. Each convex polygon meets the vertical
            // line there in at most one interval, between its lowest and highest edge values; z is
            // held in Vector2.Y.
            float probeX = (x0 + x1) / 2;
            List<LeafCrossing> crossings = [];
            for (int h = 0; h < all.Length; h++)
            {
                List<Vector2> polygon = all[h];
                float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
                LeafLine bottomLine = default, topLine = default;
                for (int p = 0; p < polygon.Count; p++)
                {
                    var line = new LeafLine(polygon[p], polygon[(p + 1) % polygon.Count]);
                    // Near-vertical edges and edges that do not span the probe are skipped, and a
                    // polygon touched at only one point is dropped below.
                    if (MathF.Abs(line.B.X - line.A.X) < ProfileEpsilon || probeX < MathF.Min(line.A.X, line.B.X) || probeX > MathF.Max(line.A.X, line.B.X)) continue;
                    float value = line.At(probeX);
                    if (value < bottom) { bottom = value; bottomLine = line; }
                    if (value > top) { top = value; topLine = line; }
                }
                if (top - bottom <= ProfileEpsilon || !float.IsFinite(bottom) || !float.IsFinite(top)) continue;
                bool isHole = h >= pieces.Count;
                // A piece's interval adds 1 to the piece count at its low end and takes 1 away at
                // its high end; holes do the same to the hole count.
                crossings.Add(new LeafCrossing(bottom, bottomLine, isHole ? 0 : 1, isHole ? 1 : 0));
                crossings.Add(new LeafCrossing(top, topLine, isHole ? 0 : -1, isHole ? -1 : 0));
            }
            crossings.Sort((a, b) => a.Z.CompareTo(b.Z));
            int piecesInside = 0, holesInside = 0;
            LeafLine lowLine = default;
            Dictionary<(long, long, long, long), LeafStrip> nextActive = [];
            for (int i = 0; i < crossings.Count;)
            {
                // Crossings at the same z are applied together, so polygons that touch there do
                // not split a span. Solid means inside at least one piece and no hole. Entering
                // solid records the low bounding edge, and leaving it closes a span with the
                // current edge as its high bound.
                bool wasSolid = piecesInside > 0 && holesInside == 0;
                LeafLine line = crossings[i].Line;
                for (float z = crossings[i].Z; i < crossings.Count && MathF.Abs(crossings[i].Z - z) < ProfileEpsilon; i++) { piecesInside += crossings[i].PieceDelta; holesInside += crossings[i].HoleDelta; }
                bool solid = piecesInside > 0 && holesInside == 0;
                if (!wasSolid && solid) lowLine = line;
                else if (wasSolid && !solid)
                {
                    // Strips are keyed by the rounded slope and intercept of both bounding lines.
                    // A strip from the previous slab that ends at this slab's start is widened to
                    // x1; otherwise a new strip begins.
                    var key = (lowLine.Key.Item1, lowLine.Key.Item2, line.Key.Item1, line.Key.Item2);
                    if (activeStrips.TryGetValue(key, out LeafStrip strip) && MathF.Abs(strip.X1 - x0) < 2e-6f) strip.X1 = x1;
                    else strip = new LeafStrip { X0 = x0, X1 = x1, Low = lowLine, High = line };
                    nextActive[key] = strip;
                }
            }
            // A strip from the previous slab that was not carried into this one as the same object
            // is final and is filled now; LeafStrip is a class, so the test compares identity.
            // After the last slab every remaining strip is filled.
            foreach (KeyValuePair<(long, long, long, long), LeafStrip> old in activeStrips)
                if (!nextActive.TryGetValue(old.Key, out LeafStrip stillOpen) || old.Value != stillOpen) Fill(old.Value);
            activeStrips = nextActive;
        }
        foreach (LeafStrip strip in activeStrips.Values) Fill(strip);
        HashSet<(long, long, long, long)> boundary = [];
        // Boundary walls: each edge piece between consecutive cuts is tested at points 2e-5 to
        // either side of its midpoint. Only a piece with solid on exactly one side gets a wall.
        for (int h = 0; h < lines.Count; h++)
        {
            LeafLine line = lines[h];
            Vector2 direction = line.B - line.A;
            if (direction.LengthSquared() < 1e-12f) continue;
            var normal = new Vector2(-direction.Y, direction.X) / direction.Length() * 2e-5f;
            cuts[h].Sort();
            for (int j = 0; j + 1 < cuts[h].Count; j++)
            {
                if (cuts[h][j + 1] - cuts[h][j] < ProfileEpsilon) continue;
                Vector2 start = line.A + direction * cuts[h][j], end = line.A + direction * cuts[h][j + 1];
                Vector2 middle = (start + end) / 2;
                bool firstInside = InsideAny(middle + normal), secondInside = InsideAny(middle - normal);
                if (firstInside == secondInside) continue;
                // The outward edge must form the same front side as a strip,
                // independent of the polygon's authored winding.
                if (!firstInside) (start, end) = (end, start);
                // The key is the endpoints rounded to millionths, so when two polygons share an
                // edge piece in the same direction only one wall is emitted.
                var key = (
                    (long)Math.Round(start.X * 1_000_000f), (long)Math.Round(start.Y * 1_000_000f),
                    (long)Math.Round(end.X * 1_000_000f), (long)Math.Round(end.Y * 1_000_000f));
                if (!boundary.Add(key)) continue;
                Quad(mesh, atlas, tile, new(start.X, lower, start.Y), new(start.X, upper, start.Y), new(end.X, upper, end.Y), new(end.X, lower, end.Y), 0.78f);
            }
        }

        // A point is solid when some piece contains it and no hole does.
        bool InsideAny(Vector2 p) => pieces.Any(polygon => InsidePolygon(polygon, p)) && !holes.Any(polygon => InsidePolygon(polygon, p));
        // Draws a strip as the trapezoid between its low and high lines from X0 to X1. Emit writes
        // a top triangle at upper and a bottom triangle at lower in reversed order. It skips
        // zero-area triangles, as when both lines meet at one end of the strip.
        void Fill(LeafStrip strip)
        {
            var p = new Vector2(strip.X0, strip.Low.At(strip.X0));
            var q = new Vector2(strip.X1, strip.Low.At(strip.X1));
            var r = new Vector2(strip.X1, strip.High.At(strip.X1));
            var s = new Vector2(strip.X0, strip.High.At(strip.X0));
            Emit(p, q, r); Emit(p, r, s);
        }
        void Emit(Vector2 a, Vector2 b, Vector2 c)
        {
            if (MathF.Abs(Cross(b - a, c - a)) < 1e-8f) return;
            Triangle(mesh, atlas, tile, new(a.X, upper, a.Y), new(c.X, upper, c.Y), new(b.X, upper, b.Y), 1);
            Triangle(mesh, atlas, tile, new(a.X, lower, a.Y), new(b.X, lower, b.Y), new(c.X, lower, c.Y), .55f);
        }
    }
    /// <summary>
    /// Convex test: the point is inside, edges included within 1e-7, when it is not to the right of
    /// any edge. This holds only for counter-clockwise convex polygons such as those from Disc and
    /// the branch rectangles.
    /// </summary>
    static bool InsidePolygon(List<Vector2> polygon, Vector2 point)
    {
        for (int i = 0; i < polygon.Count; i++) if (Cross(polygon[(i + 1) % polygon.Count] - polygon[i], point - polygon[i]) < -1e-7f) return false;
        return true;
    }

    /// <summary>
    /// Mutable, so a strip can be widened in place while it stays open across slabs.
    /// </summary>
    sealed class LeafStrip { public float X0, X1; public LeafLine Low, High; }
    /// <summary>
    /// At interpolates z, stored in Y, at a given x, and Key gives the rounded slope and
    /// z-intercept. Both divide by B.X - A.X, and the sweep applies them only to edges it has
    /// already found to be non-vertical.
    /// </summary>
    readonly record struct LeafLine(Vector2 A, Vector2 B)
    {
        public float At(float x) => A.Y + (B.Y - A.Y) * (x - A.X) / (B.X - A.X);
        public (long, long) Key { get {
            double slope = (B.Y - A.Y) / (B.X - A.X);
            return ((long)Math.Round(slope * 1_000_000), (long)Math.Round((A.Y - slope * A.X) * 1_000_000));
        } }
    }
    /// <summary>
    /// One end of a polygon's interval at the probe: its z, the bounding edge, and the change it
    /// makes to the piece and hole counts.
    /// </summary>
    readonly record struct LeafCrossing(float Z, LeafLine Line, int PieceDelta, int HoleDelta);

    /// <summary>
    /// Uses the same six faces and shades as Box, each written by EmitMouldSurface with local
    /// coordinates 0 to 1 and its physical size. That size is width and depth for top and bottom,
    /// width and height for the z faces, and depth and height for the x faces.
    /// </summary>
    static void EmitCatalogueBoxSurface(MeshData mesh, TextureAtlas atlas, Tile tile, float hx, float h, float hz)
    {
        void Face(int dir, Vector3 p, Vector3 q, Vector3 r, Vector3 s, float width, float height, float light)
            => EmitMouldSurface(mesh, atlas, tile, dir, p, q, r, s, Vector2.Zero, Vector2.One, width, height, light, 0);
        Face(0, new(-hx, h, -hz), new(-hx, h, hz), new(hx, h, hz), new(hx, h, -hz), hx * 2, hz * 2, 1);
        Face(1, new(-hx, 0, hz), new(-hx, 0, -hz), new(hx, 0, -hz), new(hx, 0, hz), hx * 2, hz * 2, .55f);
        Face(2, new(hx, 0, hz), new(hx, h, hz), new(-hx, h, hz), new(-hx, 0, hz), hx * 2, h, .86f);
        Face(3, new(-hx, 0, -hz), new(-hx, h, -hz), new(hx, h, -hz), new(hx, 0, -hz), hx * 2, h, .8f);
        Face(4, new(hx, 0, -hz), new(hx, h, -hz), new(hx, h, hz), new(hx, 0, hz), hz * 2, h, .76f);
        Face(5, new(-hx, 0, hz), new(-hx, h, hz), new(-hx, h, -hz), new(-hx, 0, -hz), hz * 2, h, .68f);
    }

    /// <summary>
    /// Writes one quad as four shared vertices and six indices. Each vertex uv is a corner of the
    /// lo to hi rectangle, and the texture vector carries the tile's atlas centre with width and
    /// negated height. The dir switch picks which rectangle corner goes to each of p, q, r and s;
    /// directions 3, 4 and any other value use the same order as 0. Every tile, glass included,
    /// goes to the opaque lists. Non-positive or non-finite sizes throw.
    /// </summary>
    internal static void EmitMouldSurface(MeshData mesh, TextureAtlas atlas, Tile tile, int dir, Vector3 p, Vector3 q, Vector3 r, Vector3 s, Vector2 lo, Vector2 hi, float width, float height, float light, float emission)
    {
        if (width <= 0 || height <= 0 || !float.IsFinite(width) || !float.IsFinite(height))
            throw new ArgumentException("A component face requires finite positive physical dimensions.");
        Vector2 bl = lo, tl = new(lo.X, hi.Y), br = new(hi.X, lo.Y), tr = hi;
        var (pl, ql, rl, sl) = dir switch
        {
            0 => (bl, tl, tr, br),
            1 => (tl, bl, br, tr),
            2 or 5 => (br, tr, tl, bl),
            _ => (bl, tl, tr, br)
        };
        atlas.GetUV(tile, out float x0, out float y0, out float x1, out float y1);
        Vector4 texture = new(
            (x0 + x1) * .5f, (y0 + y1) * .5f, width, -height);
        uint i = (uint)mesh.Opaque.Count;
        mesh.Opaque.Add(new(p, pl, light, texture, emission));
        mesh.Opaque.Add(new(q, ql, light, texture, emission));
        mesh.Opaque.Add(new(r, rl, light, texture, emission));
        mesh.Opaque.Add(new(s, sl, light, texture, emission));
        mesh.OpaqueIdx.Add(i); mesh.OpaqueIdx.Add(i + 1); mesh.OpaqueIdx.Add(i + 2); mesh.OpaqueIdx.Add(i); mesh.OpaqueIdx.Add(i + 2); mesh.OpaqueIdx.Add(i + 3);
    }

    /// <summary>Submits measured imported triangles through their exact geometry without rebuilding procedural input.</summary>
    internal static void AppendReferenceModel(MeshData mesh, TextureAtlas atlas, LDrawPartGeometry source, Matrix4x4 pose)
    {
        // These dedup lookups are local, so vertices are shared only within one call. Triangles of
        // every category are used and degenerate ones are skipped. The normal is transformed by
        // the pose before shading, so lighting follows the placed orientation.
        var opaque = new Dictionary<(uint Position, Tile Tile, short Shade), uint>();
        var blend = new Dictionary<(uint Position, Tile Tile, short Shade), uint>();
        var tiles = new Dictionary<uint, Tile>();
        for (int triangle = 0; triangle < source.TriangleCount; triangle++)
        {
            int first = triangle * 3;
            uint ia = source.Indices[first], ib = source.Indices[first + 1], ic = source.Indices[first + 2];
            Vector3 normal = Vector3.Cross(source.Positions[(int)ib] - source.Positions[(int)ia], source.Positions[(int)ic] - source.Positions[(int)ia]);
            if (normal.LengthSquared() < 1.0e-16f) continue;
            normal = Vector3.Normalize(Vector3.TransformNormal(normal, pose));
            short shade = (short)MathF.Round(ImportedLight(normal) * 1024);
            uint material = source.Materials[triangle];
            // Each material is resolved once per call and then reused from the cache.
            if (!tiles.TryGetValue(material, out Tile tile)) tiles[material] = tile = ModelTile(material);
            Add(ia, tile, shade); Add(ib, tile, shade); Add(ic, tile, shade);
            void Add(uint position, Tile destinationTile, short destinationShade)
            {
                bool blended = destinationTile == Tile.Glass;
                var lookup = blended ? blend : opaque;
                var vertices = blended ? mesh.Blend : mesh.Opaque;
                var indices = blended ? mesh.BlendIdx : mesh.OpaqueIdx;
                if (!lookup.TryGetValue((position, destinationTile, destinationShade), out uint destination))
                {
                    atlas.GetUV(destinationTile, out float u0, out float v0, out float u1, out float v1);
                    var uv = new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
                    destination = (uint)vertices.Count;
                    lookup.Add((position, destinationTile, destinationShade), destination);
                    // Positions are transformed by pose when first stored. Glass vertices get the
                    // same (u, v, -1, -1) texture that Triangle uses.
                    vertices.Add(new(Vector3.Transform(source.Positions[(int)position], pose), uv, destinationShade / 1024f, blended ? new(uv.X, uv.Y, -1, -1) : default));
                }
                indices.Add(destination);
            }
        }
    }
    /// <summary>
    /// A top byte of 3 selects glass; any other material passes its low 24 bits to
    /// BrickModelPalette as an RGB value.
    /// </summary>
    static Tile ModelTile(uint material) => material >> 24 == 3 ? Tile.Glass : BrickModelPalette.TileForRgb((int)material & 0xFFFFFF);
}
