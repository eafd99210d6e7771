/*
 * Builds planet render meshes in two forms: a coarse far shell of coloured quads over the whole
 * body, and detailed block geometry for a chunk or taller prism of cells. BuildFar walks a
 * six-face grid, pushes each grid point out to the visible surface and colours each quad from the
 * surface material at its centre. BuildChunk scales chunk coordinates to a cell origin and hands
 * off to BuildPrism. BuildPrism reads a padded block of cells, emits cakes and cross plants as
 * separate models, then greedy-merges exposed block faces into larger quads. Every quad passes
 * through EmitQuad, which writes it to the opaque or blended vertex and index lists of the shared
 * MeshData.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Generates far surface impostors and greedy-meshed geometry chunks for planets laid out
/// on a cubed-sphere coordinate system.
/// </summary>
public static class PlanetaryMeshBuilder
{
    /// <summary>
    /// Edge length in cells of a chunk along x and z; it is also the x and z extent of every prism.
    /// </summary>
    public const int ChunkSize = 16;
    /// <summary>
    /// ChunkSize plus one border cell on each side, so faces on the prism's edges can see their
    /// real neighbours.
    /// </summary>
    private const int PadSize = 18;

    public static MeshData BuildFar(PlanetaryUniverse universe, SpaceBody body, TextureAtlas atlas,
        int segments = 32)
    {
        ArgumentNullException.ThrowIfNull(universe);
        ArgumentNullException.ThrowIfNull(atlas);
        // The far mesh has 6 * segments * segments quads; at the default of 32 that is 6144 quads
        // and 24576 vertices.
        if (segments < 4 || segments > 64) throw new ArgumentOutOfRangeException(nameof(segments));
        var mesh = new MeshData();
        // Places a unit direction 1.75 units inside the visible surface radius, so the far shell
        // sits just below the terrain.
        Vector3 P(PlanetVector direction) =>
            (direction * (universe.VisibleSurfaceRadius(body, direction) - 1.75)).ToVector3();
        for (int face = 0; face < 6; face++)
            for (int v = 0; v < segments; v++)
                for (int u = 0; u < segments; u++)
                {
                    var a = CubeDirection(face, u, v, segments);
                    var b = CubeDirection(face, u, v + 1, segments);
                    var c = CubeDirection(face, u + 1, v + 1, segments);
                    var d = CubeDirection(face, u + 1, v, segments);
                    // Material and light come from one sample at the quad's middle, the normalised
                    // sum of its four corner directions.
                    var centre = (a + b + c + d).Normalized;
                    var material = universe.SurfaceMaterial(body, centre);
                    var definition = BlockRegistry.Get(material);
                    // Only water goes to the blended lists here.
                    bool blend = material == BlockType.Water;
                    // The sun term maps lighting into 0.54..1.0: faces turned away from the sun
                    // keep 0.54, and a face looking straight at it gets 1.0.
                    float light = 0.54f + 0.46f *
                        MathF.Max(0f, Vector3.Dot(centre.ToVector3(), Sun));
                    // Block light 0..15 is scaled to 0..0.85, so light 15 gives 0.85; repeat 1
                    // maps the tile once over the whole quad.
                    EmitQuad(mesh, atlas, definition.Top, light, definition.Light / 15f * 0.85f,
                        blend, P(a), P(b), P(c), P(d), 1f, 1f);
                }
        return mesh;
    }

    /// <summary>
    /// Maps grid point (x, y) of an n-by-n face to [-1, 1]; with n = 32, x = 16 gives 0. The face
    /// picks which axis is held at plus or minus one, and normalising projects the cube point onto
    /// the unit sphere.
    /// </summary>
    static PlanetVector CubeDirection(int face, int x, int y, int n)
    {
        double a = 2.0 * x / n - 1.0;
        double b = 2.0 * y / n - 1.0;
        PlanetVector direction = face switch
        {
            0 => new PlanetVector(a, 1, b), 1 => new PlanetVector(a, -1, -b),
            2 => new PlanetVector(-a, b, 1), 3 => new PlanetVector(a, b, -1),
            4 => new PlanetVector(1, b, a), _ => new PlanetVector(-1, b, -a)
        };
        return direction.Normalized;
    }

    public static MeshData BuildChunk(PlanetaryUniverse universe, SpaceBody body,
        int cx, int cy, int cz, TextureAtlas atlas, bool compactBrickStuds = false)
    {
        // Checked multiplication throws OverflowException instead of wrapping when a chunk index
        // times 16 goes past the int range.
        return BuildPrism(universe, body, checked(cx * ChunkSize), checked(cy * ChunkSize),
            checked(cz * ChunkSize), ChunkSize, atlas, compactBrickStuds);
    }

    public static MeshData BuildPrism(
        PlanetaryUniverse universe, SpaceBody body, int ox, int oy, int oz, int height,
        TextureAtlas atlas, bool compactBrickStuds = false)
    {
        ArgumentNullException.ThrowIfNull(universe);
        ArgumentNullException.ThrowIfNull(atlas);
        if (height < 1 || height > 1024) throw new ArgumentOutOfRangeException(nameof(height));
        int paddedHeight = height + 2;
        // Flat index into the padded cells, with x outermost, then height, then z; each argument
        // includes the one-cell border offset.
        int At(int fz, int hh, int hi) => ((fz * paddedHeight) + hh) * PadSize + hi;
        var mesh = new MeshData { CompactBrickStuds = compactBrickStuds };

        // Holds the prism plus its one-cell border: 18 by (height + 2) by 18 cells, starting one
        // cell below the origin on every axis.
        var cells = new BlockType[PadSize * paddedHeight * PadSize];
        // Imported cells fill the whole padded block at once; if that returns false, every cell is
        // sampled one by one instead.
        if (!universe.TryFillImportedCells(
                body, ox - 1, oy - 1, oz - 1, PadSize, paddedHeight, PadSize, cells))
            for (int fz = 0; fz < PadSize; fz++)
                for (int hh = 0; hh < paddedHeight; hh++)
                    for (int hi = 0; hi < PadSize; hi++)
                        cells[At(fz, hh, hi)] = universe.SampleCell(
                            new PlanetCell(body, ox + fz - 1, oy + hh - 1, oz + hi - 1));

        // Cakes and cross-shaped plants are emitted as models outside the greedy mesher.
        for (int x = 0; x < ChunkSize; x++)
            for (int y = 0; y < height; y++)
                for (int z = 0; z < ChunkSize; z++)
                {
                    BlockType type = cells[At(x + 1, y + 1, z + 1)];
                    BlockDef def = BlockRegistry.Get(type);
                    if (CakeEating.IsCake(type))
                    {
                        // The vertex count before emitting marks where this cake's vertices begin,
                        // so only they are transformed below.
                        int before = mesh.Opaque.Count;
                        var offset = new Vector3(x, y, z);
                        if (WorldEditions.UsesBrickParts(atlas.Edition))
                            BrickPartMeshBuilder.EmitDecoration(mesh.Opaque, mesh.OpaqueIdx,
                                x, y, z, type, atlas, 1f, def.Light / 15f * 0.85f);
                        else
                            FruitCakeMesh.Emit(mesh, atlas, type, offset, 1f,
                                def.Light / 15f * 0.85f);
                        // The cell frame turns the new vertices about the cell's corner offset; an
                        // identity frame leaves them unchanged.
                        var frame = universe.CellFrame(new PlanetCell(body, ox + x, oy + y, oz + z));
                        if (!frame.IsIdentity)
                            for (int i = before; i < mesh.Opaque.Count; i++)
                            {
                                var vertexData = mesh.Opaque[i];
                                vertexData.Pos = offset + frame.ToWorldPoint(vertexData.Pos - offset);
                                mesh.Opaque[i] = vertexData;
                            }
                    }
                    else if (def.Render == RenderKind.Cross)
                    {
                        // With brick parts, or for types counted as voxel decorations, cross
                        // plants become voxel models; all others get the crossed-quad form.
                        if (WorldEditions.UsesBrickParts(atlas.Edition) || ChunkMesher.IsVoxelDeco(type))
                            ChunkMesher.EmitVoxelDecoLit(mesh.Opaque, mesh.OpaqueIdx, x, y, z,
                                type, atlas, def, 1f, 0f);
                        else
                            ChunkMesher.EmitCrossLit(mesh.Opaque, mesh.OpaqueIdx, x, y, z,
                                atlas, def, 1f, 0f);
                    }
                }

        // Greedy-mesh each of the six face directions slice by slice.
        var mask = new uint[ChunkSize * Math.Max(ChunkSize, height)];
        // Faces 0 to 5 are +y, -y, +z, -z, +x, -x, in the same order as Neighbours.
        for (int face = 0; face < 6; face++)
        {
            // Top and bottom faces are sliced along height with an x-by-z grid. Side faces are
            // sliced along z or x with a grid that has height rows.
            int slices = face < 2 ? height : ChunkSize;
            for (int slice = 0; slice < slices; slice++)
            {
                int bSize = face < 2 ? ChunkSize : height;
                var outward = Neighbours[face];
                for (int b = 0; b < bSize; b++)
                    for (int a = 0; a < ChunkSize; a++)
                    {
                        Coordinates(face, slice, a, b, out int x, out int y, out int z);
                        BlockType type = cells[At(x + 1, y + 1, z + 1)];
                        BlockDef def = BlockRegistry.Get(type);
                        // Air, cross plants and cakes write 0, which means no face here; they were
                        // emitted above or draw nothing.
                        if (def.Render == RenderKind.Air || def.Render == RenderKind.Cross ||
                            CakeEating.IsCake(type)) { mask[b * ChunkSize + a] = 0; continue; }
                        BlockType other = cells[At(x + 1 + outward.dx, y + 1 + outward.dy,
                                                   z + 1 + outward.dz)];
                        bool blend = type == BlockType.Water || type == BlockType.Glass ||
                            type == BlockType.Ice;
                        // A face is hidden by an opaque cube, by the same blended type next to it
                        // (water beside water), or by leaves beside leaves.
                        bool exposed = !BlockRegistry.IsOpaqueCube(other) &&
                            !(blend && other == type) &&
                            !(type == BlockType.Leaves && other == BlockType.Leaves);
                        if (!exposed) { mask[b * ChunkSize + a] = 0; continue; }
                        // The normalised cell centre is the planet's up direction at this cell, so
                        // top and bottom textures follow the sphere and not the fixed y axis.
                        var cellCentre = new PlanetVector(
                            ox + x + 0.5, oy + y + 0.5, oz + z + 0.5).Normalized.ToVector3();
                        float dot = cellCentre.X * outward.dx + cellCentre.Y * outward.dy +
                                    cellCentre.Z * outward.dz;
                        // Example: for a cell high on the +y axis, the +y face has a dot near 1
                        // and gets the Top tile, -y gets Bottom, and the four sides get Side.
                        var tile = dot > 0.5f ? def.Top :
                            dot < -0.5f ? def.Bottom : def.Side;
                        float light = 0.54f + 0.46f * MathF.Max(0f,
                            Sun.X * outward.dx + Sun.Y * outward.dy + Sun.Z * outward.dz);
                        // Sun shading depends only on the face direction and is stored as 0..255
                        // so it fits in the key.
                        uint shade = (uint)Math.Clamp((int)MathF.Round(light * 255), 0, 255);
                        // The key packs tile+1 in the low bits, the blend flag at 4096, shade in
                        // bits 13..20 and block light from bit 21. The +1 keeps any real face from
                        // being 0. Equal keys mean identical faces, so merging never joins faces
                        // that differ.
                        mask[b * ChunkSize + a] = (uint)((int)tile + 1 +
                            (blend ? 4096 : 0)) + (shade << 13) +
                            ((uint)def.Light << 21);
                    }

                // Greedy merge: take the widest run of equal keys along a, grow it down b while
                // every cell in the span matches, then clear that rectangle so it is not emitted
                // twice.
                for (int b0 = 0; b0 < bSize; b0++)
                    for (int a0 = 0; a0 < ChunkSize;)
                    {
                        uint key = mask[b0 * ChunkSize + a0];
                        if (key == 0) { a0++; continue; }
                        int w = 1;
                        while (a0 + w < ChunkSize && mask[b0 * ChunkSize + a0 + w] == key) w++;
                        int h = 1;
                        while (b0 + h < bSize)
                        {
                            bool row = true;
                            for (int k = 0; k < w; k++)
                                if (mask[(b0 + h) * ChunkSize + a0 + k] != key) { row = false; break; }
                            if (!row) break;
                            h++;
                        }
                        for (int clear = 0; clear < h; clear++)
                            Array.Clear(mask, (b0 + clear) * ChunkSize + a0, w);
                        // Undoes the +1 before the fields are unpacked.
                        int encoded = (int)key - 1;
                        Coordinates(face, slice, a0, b0, out int X, out int Y, out int Z);
                        // Maps the run width w and height h back onto world axes in the same way
                        // Coordinates mapped a and b; the normal axis always has size 1.
                        int sizeX = face < 4 ? w : 1;
                        int sizeY = face < 2 ? 1 : h;
                        int sizeZ = face < 2 ? h : face < 4 ? 1 : w;
                        EmitFace(mesh, atlas, face, new Vector3(X, Y, Z),
                            new Vector3(sizeX, sizeY, sizeZ), (Tile)(encoded & 4095),
                            ((encoded >> 13) & 255) / 255f, ((encoded >> 21) & 15) / 15f * 0.85f,
                            (encoded & 4096) != 0);
                        // MaxY tracks only the top of greedy faces; cake and plant models do not
                        // raise it.
                        mesh.MaxY = Math.Max(mesh.MaxY, Y + sizeY);
                        a0 += w;
                    }
            }
        }
        return mesh;
    }

    /// <summary>
    /// Turns a slice index and an in-slice grid position (a, b) into prism-local cell coordinates
    /// for the given face direction.
    /// </summary>
    static void Coordinates(int face, int slice, int a, int b, out int x, out int y, out int z)
    {
        if (face < 2) { x = a; y = slice; z = b; }
        else if (face < 4) { x = a; y = b; z = slice; }
        else { x = slice; y = b; z = a; }
    }

    static void EmitFace(MeshData mesh, TextureAtlas atlas, int face, Vector3 p,
        Vector3 size, Tile tile, float light, float localLight, bool blend)
    {
        if (WorldEditions.UsesBrickParts(atlas.Edition))
        {
            // Brick editions swap in a per-face terrain tile. Top faces also get studs, laid on
            // the upper surface of the merged area.
            tile = BrickPalette.TerrainTile(tile, face);
            if (face == 0) BrickPartMeshBuilder.EmitTerrainStuds(mesh, atlas,
                BrickPalette.TileForColour(BrickPalette.ColourForTile(tile)),
                (int)p.X, (int)(p.Y + size.Y), (int)p.Z, (int)size.X, (int)size.Z,
                light, localLight);
        }
        float x0 = p.X, y0 = p.Y, z0 = p.Z, x1 = p.X + size.X, y1 = p.Y + size.Y, z1 = p.Z + size.Z;
        Vector3 a, b, c, d;
        // Positive faces lie on the far plane (x1, y1 or z1) of the box and negative faces on the
        // near plane. The corner order matches the UV layout in EmitQuad.
        switch (face)
        {
            case 0: a = new(x0, y1, z0); b = new(x0, y1, z1); c = new(x1, y1, z1); d = new(x1, y1, z0); break;
            case 1: a = new(x0, y0, z1); b = new(x0, y0, z0); c = new(x1, y0, z0); d = new(x1, y0, z1); break;
            case 2: a = new(x1, y0, z1); b = new(x1, y1, z1); c = new(x0, y1, z1); d = new(x0, y0, z1); break;
            case 3: a = new(x0, y0, z0); b = new(x0, y1, z0); c = new(x1, y1, z0); d = new(x1, y0, z0); break;
            case 4: a = new(x1, y0, z0); b = new(x1, y1, z0); c = new(x1, y1, z1); d = new(x1, y0, z1); break;
            default: a = new(x0, y0, z1); b = new(x0, y1, z1); c = new(x0, y1, z0); d = new(x0, y0, z0); break;
        }
        // The repeat counts are the merged quad's size in cells, so a 3-by-2 top face repeats its
        // tile 3 times along x and 2 times along z.
        EmitQuad(mesh, atlas, tile, light, localLight, blend, a, b, c, d,
            face < 4 ? size.X : size.Z, face < 2 ? size.Z : size.Y);
    }

    static void EmitQuad(MeshData mesh, TextureAtlas atlas, Tile tile, float light, float localLight,
        bool blend, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float repeatU, float repeatV)
    {
        // UVs past u1 and v1 show the repeat count. The tile's own bounds go with each vertex in
        // rect.
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        var rect = new Vector4(u0, v0, u1, v1);
        float rightU = u0 + (u1 - u0) * repeatU;
        float bottomV = v0 + (v1 - v0) * repeatV;
        // Blended quads go to separate lists from opaque ones.
        var vertices = blend ? mesh.Blend : mesh.Opaque;
        var indices = blend ? mesh.BlendIdx : mesh.OpaqueIdx;
        uint i = (uint)vertices.Count;
        vertices.Add(new Vertex(a, new(u0, bottomV), light, rect, localLight));
        vertices.Add(new Vertex(b, new(u0, v0), light, rect, localLight));
        vertices.Add(new Vertex(c, new(rightU, v0), light, rect, localLight));
        vertices.Add(new Vertex(d, new(rightU, bottomV), light, rect, localLight));
        // Two triangles, (a, b, c) and (a, c, d), offset by the vertex count before this quad was
        // added.
        indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
    }

    /// <summary>
    /// Outward step for each face index, used both to find the neighbour cell and as the face
    /// normal for lighting.
    /// </summary>
    static readonly (int dx, int dy, int dz)[] Neighbours =
    [(0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1), (1, 0, 0), (-1, 0, 0)];
    /// <summary>
    /// Fixed light direction shared by the far mesh and chunk faces.
    /// </summary>
    static readonly Vector3 Sun = Vector3.Normalize(new(-0.4f, 0.75f, -0.3f));
}
