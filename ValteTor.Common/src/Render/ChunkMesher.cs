/*
 * Turns chunks and single blocks into vertex and index lists for opaque and blend buffers. Build
 * finds each column's highest opaque cube, copies the chunk and a one-block border into a padded
 * byte slab, gathers nearby point lights, and writes a packed key for every visible face into six
 * per-direction grids. MergeAndEmit then joins equal keys into rectangles, and EmitMerged turns
 * each rectangle into a quad. Cross-shaped, cake and decorative blocks skip the grids and are
 * emitted directly as planes or small boxes. Shade and local light are baked into each vertex, and
 * the scratch buffers and the lighting override are kept per thread.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Greedy-meshes a chunk against its 4 horizontal neighbours into vertex buffers.</summary>
public static class ChunkMesher
{
    /// <summary>
    /// Offsets (dx, dy, dz) for the six face directions. The index i is also the face number used
    /// by the key grids, FaceLight, EmitMerged and EmitCakeSliceFace: 0 is +y, 1 is −y, 2 is +z, 3
    /// is −z, 4 is +x and 5 is −x.
    /// </summary>
    static readonly int[][] Neighbours = new[]
    { new[]{0,1,0}, new[]{0,-1,0}, new[]{0,0,1}, new[]{0,0,-1}, new[]{1,0,0}, new[]{-1,0,0} };
    /// <summary>
    /// Brightness per face in the direction order above: up, down, +z, -z, +x, -x.
    /// </summary>
    static readonly float[] FaceLight = { 1f, .5f, .86f, .80f, .74f, .68f };

    const int DarkBelowY     = 30;
    /// <summary>
    /// Radius in blocks for point lights. It is the per-axis cutoff in PointLight and also the
    /// width of the margin scanned for light sources, so every source close enough to touch a block
    /// of the chunk is gathered. The linear falloff reaches zero at LightReach + 0.5 = 7.5.
    /// </summary>
    public const int LightReach = 7;

    /// <summary>
    /// Global switch read at build time. When false, no light sources are gathered and local light
    /// stays 0. Depth shading also drops to its darkest step, unless a thread override from
    /// BuildForDisplay is set. Meshes built earlier keep their baked values.
    /// </summary>
    public static bool LightEffectsEnabled = true;

    /// <summary>
    /// Global switch for the leaf bulbs; only full-detail builds (lod 0) check it.
    /// </summary>
    public static bool ChristmasDecorations = false;

    /// <summary>
    /// Per-thread override of LightEffectsEnabled for depth shading and for the part-world builder;
    /// null means the global field applies. It is assigned only in BuildForDisplay.
    /// </summary>
    [ThreadStatic]
    static bool? _displayLighting;

    /// <summary>
    /// Builds the mesh of one block in the unit cell at the origin, at light factor 1 and with no
    /// local light. The checks run in order and the first match returns. A cake in the Parts
    /// edition takes the fruit-cake path before the brick-part check, so it never reaches
    /// BuildLegacyCell.
    /// </summary>
    public static MeshData BuildItemPreview(BlockType block, TextureAtlas atlas)
    {
        if (atlas.Edition == WorldEdition.Parts && CakeEating.IsCake(block))
        {
            var fruit = new MeshData();
            FruitCakeMesh.Emit(fruit, atlas, block, new Vector3(0f, 0f, 0f), 1f, 0f);
            return fruit;
        }

        // Brick-part editions get a single legacy cell built from the block's top tile alone.
        if (WorldEditions.UsesBrickParts(atlas.Edition))
            return Render.BrickPartMeshBuilder.BuildLegacyCell(atlas, BlockRegistry.Get(block).Top);

        // MaxY is set to the one-cell height of the preview before the later branches fill the
        // mesh.
        var m = new MeshData { MaxY = 1 };
        var def = BlockRegistry.Get(block);
        // A block whose definition renders as air yields this empty mesh with MaxY already set.
        if (def.Render == RenderKind.Air) return m;

        if (CakeEating.IsCake(block)) { FruitCakeMesh.Emit(m, atlas, block, new Vector3(0f, 0f, 0f), 1f, 0f); return m; }

        // Voxel decorations use the same box models as in the world, placed at cell (0, 0, 0) with
        // light factor 1.
        if (IsVoxelDeco(block))
        {
            EmitVoxelDecoLit(m.Opaque, m.OpaqueIdx, 0, 0, 0, block, atlas, def, 1f);
            return m;
        }

        Vector3 bmin = Vector3.Zero, bmax = Vector3.Zero;
        // Glass previews as its twelve frame edges.
        if (block == BlockType.Glass)
        {
            // There are four (a, b) corner pairs, and each adds one bar along every axis. ox and
            // oz are 0.04 or 0.96, so 4 × 3 = 12 bars, each 1.0 long and 0.055 thick, sit 0.04 in
            // from the cell faces. In each call the long axis is centred at 0.5 and the other two
            // axes take ox and oz.
            for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++)
            {
                float ox = 0.04f + a * 0.92f, oz = 0.04f + b * 0.92f;
                EmitSubBox(m.Opaque, m.OpaqueIdx, 0, 0, 0, 0.5f, ox, oz, 1.0f, 0.055f, 0.055f, atlas, Tile.BrickModel30, 0.95f);
                EmitSubBox(m.Opaque, m.OpaqueIdx, 0, 0, 0, ox, 0.5f, oz, 0.055f, 1.0f, 0.055f, atlas, Tile.BrickModel30, 0.95f);
                EmitSubBox(m.Opaque, m.OpaqueIdx, 0, 0, 0, ox, oz, 0.5f, 0.055f, 0.055f, 1.0f, atlas, Tile.BrickModel30, 0.95f);
            }
            return m;
        }

        // TryBounds gives every block but a cake the unit box, 0 to 1. The six faces are drawn
        // from these bounds.
        CakeEating.TryBounds(block, out bmin, out bmax);
        // Each face takes its fixed directional shade from FaceLight.
        for (int face = 0; face < 6; face++)
            EmitCakeSliceFace(m, atlas, face, new Vector3(0f, 0f, 0f), bmin, bmax, def, FaceLight[face], localLightFactor: 0f);
        return m;
    }

    /// <summary>
    /// Blocks routed to the blend buffers. In Build they hide a face only against their own type or
    /// an opaque cube, and they set bit 16 in their face keys so they never merge with opaque
    /// faces.
    /// </summary>
    static bool IsBlend(BlockType t) => t == BlockType.Water || t == BlockType.Glass || t == BlockType.Ice;

    /// <summary>
    /// Builds the chunk mesh with <paramref name="lighting"/> as the depth-lighting switch for the calling thread.
    /// </summary>
    public static MeshData BuildForDisplay(World world, Chunk chunk, TextureAtlas atlas, bool lighting, int lod = 0, bool compactBrickStuds = false)
    {
        // Saves the caller's override and restores it in finally. The override therefore ends with
        // this call even if Build throws, and an enclosing BuildForDisplay on the same thread
        // keeps its own value.
        var prev = _displayLighting;
        _displayLighting = lighting;
        try { return Build(world, chunk, atlas, lod, compactBrickStuds); }
        finally { _displayLighting = prev; }
    }

    /// <summary>
    /// Build the chunk mesh. <paramref name="lod"/>: 0 = full detail; 1 and above drop blocks well below the
    /// lowest neighbouring column top.
    /// </summary>
    public static MeshData Build(World w, Chunk c, TextureAtlas atlas, int lod = 0, bool compactBrickStuds = false)
    {
        // A world with a part world is meshed wholly by BrickPartTerrainMeshBuilder. The thread
        // override, or else the global flag, decides its lighting.
        if (w.PartWorld is not null)
        {
            return BrickPartTerrainMeshBuilder.Build(w, c, atlas, compactBrickStuds, lighting: _displayLighting ?? LightEffectsEnabled);
        }

        var m = new MeshData { CompactBrickStuds = compactBrickStuds };
        // h is the chunk height in layers; the column scan, pad and grid sizes all scale with it.
        int ox = c.OriginX, oz = c.OriginZ, h = c.Height;
        // A null neighbour chunk leaves its border cells as Air in the pad, so faces on that chunk
        // edge are drawn.
        var cE = w.ChunkAt(c.CX + 1, c.CZ);
        var cW = w.ChunkAt(c.CX - 1, c.CZ);
        var cN = w.ChunkAt(c.CX, c.CZ + 1);
        var cS = w.ChunkAt(c.CX, c.CZ - 1);

        // Highest opaque cube per column, and the highest non-air block of the whole chunk.
        int skyLimit = -1;
        // skyTopY holds, per column index x * 16 + z, the y of the highest opaque cube, or −1 if
        // there is none. Non-opaque blocks above it are passed over but still raise skyLimit.
        // Example: an opaque cube at 40 under a non-opaque block at 41 gives skyTop 40 and a
        // skyLimit of at least 41.
        var skyTopY = new int[16 * 16];
        for (int x = 0; x < 16; x++)
        for (int z = 0; z < 16; z++)
        {
            int top = -1;
            for (int y = h - 1; y >= 0; y--)
            {
                BlockType t = c.GetLocal(x, y, z);
                if (t == BlockType.Air) continue;
                if (y > skyLimit) skyLimit = y;
                // The scan stops at the first opaque cube from the top. Blocks under it cannot
                // raise skyLimit further, because skyLimit is already at least that y.
                if (BlockRegistry.IsOpaqueCube(t)) { top = y; break; }
            }
            skyTopY[x * 16 + z] = top;
        }
        // An all-air chunk returns the empty mesh before any scratch buffer is touched.
        if (skyLimit < 0) return m;

        // MaxY is one layer above the highest non-air block in the chunk.
        m.MaxY = skyLimit + 1;
        // scanTop is the exclusive top of the block scan: one layer of air above skyLimit, capped
        // at h. yTop is the highest pad layer filled. A face lookup reads y + 1 ≤ scanTop only
        // when it is below h, so it always lands within 0..yTop, and higher pad layers may hold
        // stale data from an earlier build.
        int scanTop = Math.Min(h, skyLimit + 2);
        int[]? distGates = null;
        int yTop = Math.Min(scanTop, h - 1);

        // 18x18 block slab per y: the chunk plus a one-block border from the 4 neighbours.
        int yPad = 18;
        // The pad is per thread, sized for all h layers and only ever grown, so one allocation
        // serves many builds of chunks of the same height.
        int need = yPad * yPad * h;
        byte[]? pad = _padScratch;
        if (pad is null || pad.Length < need) _padScratch = pad = new byte[need];

        for (int y = 0; y <= yTop; y++)
        {
            // The pad index is (y * 18 + z + 1) * 18 + x + 1, so x and z of −1 and 16 are valid.
            // Example: local (0, 5, 0) maps to (90 + 1) * 18 + 1 = 1639.
            int rowBase = y * yPad;
            for (int z = 0; z < 16; z++)
            {
                int zBase = (rowBase + z + 1) * yPad;
                // CopyRow fills pad x positions 1..16 for this z. The two ends take the CX − 1
                // chunk's x 15 and the CX + 1 chunk's x 0.
                c.CopyRow(y, z, pad, zBase + 1);
                pad[zBase] = (byte)(cW is null ? BlockType.Air : cW.GetLocal(15, y, z));
                pad[zBase + yPad - 1] = (byte)(cE is null ? BlockType.Air : cE.GetLocal(0, y, z));
            }
            // northBase is pad row z = −1, filled from the CZ − 1 chunk's z 15. southBase is row z
            // = 16, filled from the CZ + 1 chunk's z 0. The four corner cells of each layer are
            // never written, and nothing here reads them: face lookups and border-column scans
            // each step off the chunk along one axis only.
            int northBase = rowBase * yPad, southBase = (rowBase + yPad - 1) * yPad;
            for (int x = 0; x < 16; x++)
            {
                pad[northBase + x + 1] = (byte)(cS is null ? BlockType.Air : cS.GetLocal(x, y, 15));
                pad[southBase + x + 1] = (byte)(cN is null ? BlockType.Air : cN.GetLocal(x, y, 0));
            }
        }

        // Distant chunks only mesh the top six layers below the lowest neighbouring column top.
        if (lod >= 1)
        {
            // For lod ≥ 1 this runs after the pad fill, because LodColumnSky reads border columns
            // from the pad. Example: an own top of 40 and a neighbour top of 36 give a gate of 30,
            // so layers 30 and up are meshed. A −1 anywhere (a column with no opaque cube) sets
            // int.MinValue, which skips nothing.
            distGates = new int[16 * 16];
            for (int cx = 0; cx < 16; cx++)
            for (int cz = 0; cz < 16; cz++)
            {
                int lowestTop = skyTopY[cx * 16 + cz];
                lowestTop = Math.Min(lowestTop, LodSkyTopAt(cx - 1, cz));
                lowestTop = Math.Min(lowestTop, LodSkyTopAt(cx + 1, cz));
                lowestTop = Math.Min(lowestTop, LodSkyTopAt(cx, cz - 1));
                lowestTop = Math.Min(lowestTop, LodSkyTopAt(cx, cz + 1));
                distGates[cx * 16 + cz] = lowestTop < 0 ? int.MinValue : lowestTop - 6;
            }
        }

        // Point lights of this chunk and a LightReach-wide margin around it.
        _lightScratch ??= new List<(int x, int y, int z, float factor)>(8);
        // Entries are chunk-local, so margin sources have coordinates below 0 or from 16 up. Each
        // stores the strength Light / 15. The list is per thread and cleared on each build.
        var lights = _lightScratch;
        lights.Clear();
        // A source up to LightReach above the highest scanned layer can still reach it, so the
        // light scan goes that much higher, capped at h − 1.
        int lightScanTop = Math.Min(h - 1, yTop + LightReach);
        int originX = c.CX * 16, originZ = c.CZ * 16;
        if (LightEffectsEnabled)
            for (int lx = -LightReach; lx < 16 + LightReach; lx++)
            for (int lz = -LightReach; lz < 16 + LightReach; lz++)
            {
                // Columns inside this chunk are read from the chunk directly. Margin columns are
                // read through the world at world coordinates, 30 × 30 columns in all.
                bool own = lx >= 0 && lx < 16 && lz >= 0 && lz < 16;
                for (int ly = 0; ly <= lightScanTop; ly++)
                {
                    BlockType t = own ? c.GetLocal(lx, ly, lz) : w.Get(originX + lx, ly, originZ + lz);
                    if (t == BlockType.Air) continue;
                    var def = BlockRegistry.Get(t);
                    // Only blocks with a positive Light value become sources.
                    if (def.Light > 0) lights.Add((lx, ly, lz, def.Light / 15f));
                }
            }

        // One key grid per face direction; equal keys are merged afterwards.
        var grids = _gridScratch;
        // There are six per-thread grids of h × 256 keys, reallocated only when a taller chunk
        // needs more. Only the first scanTop layers are cleared, since nothing beyond them is
        // written or merged.
        if (grids is null || grids[0].Length < h * 16 * 16)
        {
            _gridScratch = grids = [new ulong[h * 16 * 16], new ulong[h * 16 * 16],
                                    new ulong[h * 16 * 16], new ulong[h * 16 * 16],
                                    new ulong[h * 16 * 16], new ulong[h * 16 * 16]];
        }
        int gridLen = scanTop * 16 * 16;
        for (int fi = 0; fi < 6; fi++) Array.Clear(grids[fi], 0, gridLen);

        for (int x = 0; x < 16; x++)
        for (int z = 0; z < 16; z++)
        {
            int skyTop = skyTopY[x * 16 + z];
            for (int y = 0; y < scanTop; y++)
            {
                BlockType blk = c.GetLocal(x, y, z);
                if (blk == BlockType.Air) continue;
                // Anchor blocks produce no geometry in this mesh.
                if (FruitLogistics.IsAnchor(blk)) continue;
                // Columns below their LOD gate are skipped; the gates exist only when lod ≥ 1.
                if (distGates != null && y < distGates[x * 16 + z]) continue;
                var def = BlockRegistry.Get(blk);
                // A type whose definition renders as air is skipped even though its block value is
                // not Air.
                if (def.Render == RenderKind.Air) continue;

                int wx = ox + x, wy = y, wz = oz + z;
                float factor = 1f;
                // Local light is the strongest nearby light, rounded to fifths, or 0 when light
                // effects are off.
                float localLightFactor = LightEffectsEnabled ? PointLight(x, y, z) : 0f;
                // The column's top opaque cube, and everything above it, gets full sky light. Here
                // local light does not raise factor, but it is still passed on separately.
                if (skyTop < 0 || y >= skyTop)
                {
                    factor = SkyLitLight;
                }
                else
                {
                    // Depth 0–1 below the top gives t = 0 and factor 1.0; depth 2–3 gives t = 1/3
                    // and 0.74; depth 4–5 gives 2/3 and 0.48; depth 6 or more gives 1 and 0.22.
                    // With depth lighting off, every covered block uses t = 1. Example: depth 3
                    // with local light 0.4 gives 0.74 + 0.4 = 1.14, clamped to 1.0.
                    int depth = skyTop - y;
                    float t = (!(_displayLighting ?? LightEffectsEnabled) ? 3 : depth <= 1 ? 0 : depth <= 3 ? 1 : depth <= 5 ? 2 : 3) / 3f;
                    factor = 1.0f - 0.78f * t;
                    factor += localLightFactor;
                    if (factor > 1.0f) factor = 1.0f;
                    if (factor < CaveBaseLight) factor = CaveBaseLight;
                }
                // Cross-rendered blocks bypass culling and the grids. Brick-part editions, and
                // voxel decorations at lod 0 only, get box models. Everything else gets crossed
                // planes, including voxel decorations in distant chunks.
                if (def.Render == RenderKind.Cross)
                {
                    if (WorldEditions.UsesBrickParts(atlas.Edition) || (IsVoxelDeco(blk) && lod == 0))
                        EmitVoxelDecoLit(m.Opaque, m.OpaqueIdx, wx, wy, wz, blk, atlas, def, factor, localLightFactor);
                    else
                        EmitCrossLit(m.Opaque, m.OpaqueIdx, wx, wy, wz, atlas, def, factor, localLightFactor);
                    continue;
                }
                // Cakes are also emitted directly: as a brick-part decoration in brick-part
                // editions, otherwise as the fruit-cake mesh at the block's position.
                if (CakeEating.IsCake(blk))
                {
                    if (WorldEditions.UsesBrickParts(atlas.Edition))
                        Render.BrickPartMeshBuilder.EmitDecoration(m.Opaque, m.OpaqueIdx, wx, wy, wz, blk, atlas, factor, localLightFactor);
                    else
                    {
                        FruitCakeMesh.Emit(m, atlas, blk, new Vector3(wx, wy, wz), factor, localLightFactor);
                    }
                    continue;
                }

                bool blend = IsBlend(blk);
                // The neighbour in each direction comes from the pad. Below y 0 it reads as Stone,
                // and at or above h it reads as Air.
                for (int i = 0; i < 6; i++)
                {
                    int yy = y + Neighbours[i][1];
                    BlockType n = yy < 0 ? BlockType.Stone : (yy >= h ? BlockType.Air : (BlockType)pad[(yy * yPad + z + Neighbours[i][2] + 1) * yPad + x + Neighbours[i][0] + 1]);

                    // A blend block hides a face only against its own type or an opaque cube, so
                    // two water blocks share no face. Other blocks hide a face against opaque
                    // cubes, and leaves also hide against leaves.
                    if (blend ? (n == blk || BlockRegistry.IsOpaqueCube(n)) : (BlockRegistry.IsOpaqueCube(n) || (blk == BlockType.Leaves && n == BlockType.Leaves)))
                        continue;

                    // Face 0 uses the top tile, face 1 the bottom tile and all four side faces the
                    // side tile.
                    Tile tile = i switch { 0 => def.Top, 1 => def.Bottom, _ => def.Side };
                    // Bits 32–63 hold the float bits of the final shade: the base (FaceLight, or
                    // 0.95 on every face of Ice) plus emission, times factor. Bits 17 and up hold
                    // local light in fifths, bit 16 is the blend flag, and bits 0–15 are the tile.
                    // Faces merge only when all of these match exactly. Example: local light 0.6
                    // stores 3, which EmitMerged reads back as 3 / 5.
                    ulong wkey = (ulong)BitConverter.SingleToUInt32Bits(((blk == BlockType.Ice ? 0.95f : FaceLight[i]) + Emissive(def)) * factor) << 32
                               | (uint)(int)MathF.Round(localLightFactor * 5f) << 17
                               | (blend ? 1UL << 16 : 0UL) | (ushort)tile;
                    // Faces 2 and 3 (±z) index x fastest, so their runs go along x; every other
                    // face indexes z fastest. MergeAndEmit depends on this exact layout.
                    int gk = i is 2 or 3 ? y * 256 + z * 16 + x : y * 256 + x * 16 + z;
                    grids[i][gk] = wkey;
                }
            }
        }

        // Merging starts only after every key is written. Brick studs on top faces are added only
        // at full detail.
        for (int fi = 0; fi < 6; fi++)
            MergeAndEmit(m, atlas, grids[fi], fi, ox, oz, scanTop, brickStuds: lod == 0);

        // The decorations read the pad while it still holds this chunk's slab.
        if (ChristmasDecorations && lod == 0)
            EmitChristmasDecorations(m, atlas, ox, oz, scanTop, pad);

        return m;

        // Highest opaque cube of a border column, read from the pad.
        int LodColumnSky(int nx, int nz)
        {
            // Scans down from yTop, the highest filled pad layer. An nx or nz of −1 or 16 picks a
            // border column. Returns −1 if the column has no opaque cube.
            for (int y = yTop; y >= 0; y--)
            {
                byte b = pad[(y * yPad + nz + 1) * yPad + nx + 1];
                if (BlockRegistry.IsOpaqueCube((BlockType)b)) return y;
            }
            return -1;
        }

        int LodSkyTopAt(int nx, int nz)
        {
            // Only neighbours outside 0..15 are read from the pad; inner columns reuse skyTopY.
            if (nx < 0 || nx >= 16 || nz < 0 || nz >= 16) return LodColumnSky(nx, nz);
            return skyTopY[nx * 16 + nz];
        }

        // Strongest point-light contribution at a block, falling off linearly with distance, in steps of 1/5.
        float PointLight(int lx, int ly, int lz)
        {
            // Takes the brightest single light rather than a sum. Lights more than LightReach away
            // on any axis are skipped before the square root. The result is rounded to fifths so
            // it fits the key's local-light field. Example: strength 1 at distance 3 gives 1 − 3 /
            // 7.5 = 0.6, stored as 3; at distance 7 it gives about 0.067, which rounds to 0.
            float best = 0f;
            for (int i = 0; i < lights.Count; i++)
            {
                var (px, py, pz, factor) = lights[i];
                int dx = px - lx, dy = py - ly, dz = pz - lz;
                if (dx < -LightReach || dx > LightReach || dy < -LightReach || dy > LightReach ||
                    dz < -LightReach || dz > LightReach) continue;
                float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                float contribution = factor * MathF.Max(0f, 1f - dist / (LightReach + 0.5f));
                if (contribution > best) best = contribution;
            }
            return MathF.Round(best * 5f) / 5f;
        }
    }

    /// <summary>
    /// A deterministic hash of world cell coordinates, so a leaf keeps the same bulb decision and
    /// tile across rebuilds and chunk borders. The &gt;&gt;&gt; shifts move zeros in from the top,
    /// so the sign bit does not spread through the mixing steps.
    /// </summary>
    internal static uint ChristmasCellHash(int x, int y, int z)
    {
        int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
        int q = h ^ (h >>> 13); q *= 0x5BD1E995;
        return (uint)(q ^ (q >>> 15));
    }

    /// <summary>
    /// The six bulb tiles; EmitChristmasDecorations picks one with the cell hash shifted right by
    /// 5, modulo the array length.
    /// </summary>
    private static readonly Tile[] ChristmasBulbTiles = { Tile.BrickModel01, Tile.BrickModel14, Tile.BrickModel02, Tile.BrickModel04, Tile.BrickModel20, Tile.BrickModel15 };

    // Small glowing bulbs on a hashed subset of leaf blocks with air above.
    static void EmitChristmasDecorations(MeshData m, TextureAtlas atlas, int ox, int oz, int scanTop, byte[] pad)
    {
        // ly runs from 1 to scanTop − 2, so the cell above stays within the filled pad layers. A
        // leaf qualifies when the pad byte above it is 0 and its hash is divisible by 9, about one
        // leaf in nine. The bulb is a 0.3 box centred 0.16 into the cell above, at full light and
        // full local light.
        for (int lx = 0; lx < 16; lx++)
        for (int lz = 0; lz < 16; lz++)
        for (int ly = 1; ly < scanTop - 1; ly++)
        {
            if (pad[(ly * 18 + lz + 1) * 18 + lx + 1] != (byte)BlockType.Leaves) continue;
            if (pad[((ly + 1) * 18 + lz + 1) * 18 + lx + 1] != 0) continue;

            uint h = ChristmasCellHash(ox + lx, ly, oz + lz);
            if (h % 9u != 0) continue;

            Tile tile = ChristmasBulbTiles[(int)((h >> 5) % (uint)ChristmasBulbTiles.Length)];
            EmitSubBoxGlow(m.Opaque, m.OpaqueIdx, ox + lx, ly + 1, oz + lz,
                0.5f, 0.16f, 0.5f, 0.3f, 0.3f, 0.3f, atlas, tile, 1.0f, 1.0f);
        }
    }

    /// <summary>
    /// Works like EmitSubBox but has no bottom face and puts the given local light on every vertex.
    /// The top is at full light, then +z, −z, +x and −x at 0.88, 0.82, 0.76 and 0.70. cx, cy, cz
    /// give the box centre within the cell, and sx, sy, sz its full sizes.
    /// </summary>
    static void EmitSubBoxGlow(List<Vertex> v, List<uint> idx, int X, int Y, int Z,
        float cx, float cy, float cz, float sx, float sy, float sz, TextureAtlas atlas, Tile tile,
        float light, float localLight)
    {
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        Vector4 rect = new(u0, v0, u1, v1);
        float x0 = X + cx - sx * .5f, x1 = X + cx + sx * .5f;
        float y0 = Y + cy - sy * .5f, y1 = Y + cy + sy * .5f;
        float z0 = Z + cz - sz * .5f, z1 = Z + cz + sz * .5f;
        Quad(v, idx, V(x0,y1,z0), V(x0,y1,z1), V(x1,y1,z1), V(x1,y1,z0), u0,v0,u1,v1, rect, light * 1.00f, localLight);
        Quad(v, idx, V(x1,y0,z1), V(x1,y1,z1), V(x0,y1,z1), V(x0,y0,z1), u0,v0,u1,v1, rect, light * 0.88f, localLight);
        Quad(v, idx, V(x0,y0,z0), V(x0,y1,z0), V(x1,y1,z0), V(x1,y0,z0), u0,v0,u1,v1, rect, light * 0.82f, localLight);
        Quad(v, idx, V(x1,y0,z0), V(x1,y1,z0), V(x1,y1,z1), V(x1,y0,z1), u0,v0,u1,v1, rect, light * 0.76f, localLight);
        Quad(v, idx, V(x0,y0,z1), V(x0,y1,z1), V(x0,y1,z0), V(x0,y0,z0), u0,v0,u1,v1, rect, light * 0.70f, localLight);
    }

    /// <summary>
    /// Sweeps one face grid and merges runs of equal keys into rectangles, one quad each.
    /// </summary>
    static void MergeAndEmit(MeshData m, TextureAtlas atlas, ulong[] g, int f, int ox, int oz, int scanTop, bool brickStuds)
    {
        // The grid is walked as layers a, rows b and cells j. For top and bottom faces a is y, b
        // is x and j is z; for ±z faces a is z, b is y and j is x; for ±x faces a is x, b is y and
        // j is z. Example: a run at z 4–6 that also matches in rows x 2 and 3 gives one top quad
        // of 2 × 3 blocks.
        bool yFace = f < 2;
        bool xFace = f == 2 || f == 3;
        int cellsA = yFace ? scanTop : 16, cellsB = yFace ? 16 : scanTop;
        for (int a = 0; a < cellsA; a++)
        for (int b = 0; b < cellsB; b++)
        {
            int baseIdx = yFace ? a * 256 + b * 16
                      : xFace ? b * 256 + a * 16
                              : b * 256 + a * 16;
            int j = 0;
            while (j < 16)
            {
                ulong key = g[baseIdx + j];
                // Zero marks an empty cell, because the grids are cleared before filling and
                // merged cells are zeroed below.
                if (key == 0) { j++; continue; }
                int len = 1;
                while (j + len < 16 && g[baseIdx + j + len] == key) len++;
                int rowLen = 1;
                int strideA = yFace ? 16 : 256;
                // Row growth stops at the end of the b range or at the first row whose run differs
                // in any cell.
                while (b + rowLen < cellsB)
                {
                    int rowBase = baseIdx + rowLen * strideA;
                    bool same = true;
                    for (int k = 0; k < len; k++) if (g[rowBase + j + k] != key) { same = false; break; }
                    if (!same) break;
                    rowLen++;
                }
                // Zeroing the merged rectangle keeps later rows from emitting these cells again.
                for (int rr = 0; rr < rowLen; rr++)
                {
                    int rowBase = baseIdx + rr * strideA;
                    for (int k = 0; k < len; k++) g[rowBase + j + k] = 0;
                }

                // rowLen is the extent along b and len the extent along j, mapped to x, y or z to
                // match the face's walk order.
                if (yFace)
                    EmitMerged(m, atlas, f, ox + b, a, oz + j, rowLen, 1, len, key, brickStuds);
                else if (xFace)
                    EmitMerged(m, atlas, f, ox + j, b, oz + a, len, rowLen, 1, key, brickStuds);
                else
                    EmitMerged(m, atlas, f, ox + a, b, oz + j, 1, rowLen, len, key, brickStuds);

                j += len;
            }
        }
    }

    /// <summary>
    /// Decodes the key written in Build: the tile from bits 0–15, the blend flag from bit 16, the
    /// shade from the upper 32 bits, and local light as fifths from bits 17–19, scaled by the
    /// shade. X, Y, Z is the quad's minimum corner and ex, ey, ez its extents in blocks. Brick-part
    /// editions remap the tile per face and, when brickStuds is set, add studs on top faces at the
    /// quad's top, Y + ey.
    /// </summary>
    static void EmitMerged(MeshData m, TextureAtlas atlas, int f, int X, int Y, int Z, int ex, int ey, int ez, ulong key, bool brickStuds)
    {
        Tile tile = (Tile)(ushort)(key & 0xFFFF);
        if (WorldEditions.UsesBrickParts(atlas.Edition))
            tile = BrickPalette.TerrainTile(tile, f);
        bool blend = (key & (1UL << 16)) != 0;

        float shade = BitConverter.UInt32BitsToSingle((uint)(key >> 32));
        float localLight = shade * ((int)((key >> 17) & 0x7) / 5f);
        if (WorldEditions.UsesBrickParts(atlas.Edition) && f == 0 && brickStuds)
            BrickPartMeshBuilder.EmitTerrainStuds(m, atlas, BrickPalette.TileForColour(BrickPalette.ColourForTile(tile)),
                X, Y + ey, Z, ex, ez, shade, localLight);
        // The blend flag picks the blend vertex and index lists, so each list pair gets its own
        // indices from Quad.
        var dst = blend ? m.Blend : m.Opaque;
        var idx = blend ? m.BlendIdx : m.OpaqueIdx;
        atlas.GetUV(tile, out float u0, out float v0, out float u1b, out float v1b);
        Vector4 rect = new(u0, v0, u1b, v1b);
        // The UV range spans one tile width per block of extent. Example: a top quad with ex 3 and
        // ez 2 gets u from u0 to u0 + 3(u1 − u0) and v from v0 to v0 + 2(v1 − v0). rect carries
        // the single tile's bounds alongside.
        int uDim = f < 2 ? ex : (f < 4 ? ex : ez);
        int vDim = f < 2 ? ez : ey;
        float su0 = u0, sv0 = v0, su1 = u0 + uDim * (u1b - u0), sv1 = v0 + vDim * (v1b - v0);

        float X0 = X, X1 = X + ex, Y0 = Y, Y1 = Y + ey, Z0 = Z, Z1 = Z + ez;
        // Each face uses the same corner order as the matching case in EmitCakeSliceFace.
        switch (f)
        {
            case 0: Quad(dst, idx, V(X0,Y1,Z0), V(X0,Y1,Z1), V(X1,Y1,Z1), V(X1,Y1,Z0), su0,sv0,su1,sv1, rect, shade, localLight); break;
            case 1: Quad(dst, idx, V(X0,Y0,Z1), V(X0,Y0,Z0), V(X1,Y0,Z0), V(X1,Y0,Z1), su0,sv0,su1,sv1, rect, shade, localLight); break;
            case 2: Quad(dst, idx, V(X1,Y0,Z1), V(X1,Y1,Z1), V(X0,Y1,Z1), V(X0,Y0,Z1), su0,sv0,su1,sv1, rect, shade, localLight); break;
            case 3: Quad(dst, idx, V(X0,Y0,Z0), V(X0,Y1,Z0), V(X1,Y1,Z0), V(X1,Y0,Z0), su0,sv0,su1,sv1, rect, shade, localLight); break;
            case 4: Quad(dst, idx, V(X1,Y0,Z0), V(X1,Y1,Z0), V(X1,Y1,Z1), V(X1,Y0,Z1), su0,sv0,su1,sv1, rect, shade, localLight); break;
            case 5: Quad(dst, idx, V(X0,Y0,Z1), V(X0,Y1,Z1), V(X0,Y1,Z0), V(X0,Y0,Z0), su0,sv0,su1,sv1, rect, shade, localLight); break;
        }
    }

    /// <summary>
    /// Emission added to a face's base shade: 0.85 at Light 15, scaled linearly; for example, Light
    /// 6 adds 0.34.
    /// </summary>
    static float Emissive(BlockDef d) => d.Light / 15f * 0.85f;

    // One face of an axis-aligned box inside the cell; side faces take the matching slice of the texture.
    static void EmitCakeSliceFace(MeshData mesh, TextureAtlas atlas, int face, Vector3 origin,
        Vector3 min, Vector3 max, BlockDef definition, float light, float localLightFactor)
    {
        // On faces 0–3, u is sliced by the box's x range, so a narrower box shows the matching
        // part of the tile; face 2 (+z) mirrors the slice with 1 − x. The ±x faces and all v
        // values use the full tile. Example: x from 0 to 0.5 gives face 3 the left half of the
        // tile and face 2 the right half. Output always goes to the opaque lists.
        Tile tile = face switch { 0 => definition.Top, 1 => definition.Bottom, _ => definition.Side };
        atlas.GetUV(tile, out float full0, out float fullv0, out float full1, out float fullv1);
        Vector4 rect = new(full0, fullv0, full1, fullv1);
        float left = origin.X + min.X, right = origin.X + max.X;
        float bottom = origin.Y + min.Y, top = origin.Y + max.Y;
        float front = origin.Z + min.Z, back = origin.Z + max.Z;

        float u0 = full0, u1 = full1;
        if (face < 4)
        {
            float span = full1 - full0;
            bool lowX = face == 2;
            u0 = full0 + span * (lowX ? 1f - max.X : min.X);
            u1 = full0 + span * (lowX ? 1f - min.X : max.X);
        }

        var v = mesh.Opaque; var idx = mesh.OpaqueIdx;
        switch (face)
        {
            case 0: Quad(v, idx, V(left,top,front), V(left,top,back), V(right,top,back), V(right,top,front), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
            case 1: Quad(v, idx, V(left,bottom,back), V(left,bottom,front), V(right,bottom,front), V(right,bottom,back), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
            case 2: Quad(v, idx, V(right,bottom,back), V(right,top,back), V(left,top,back), V(left,bottom,back), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
            case 3: Quad(v, idx, V(left,bottom,front), V(left,top,front), V(right,top,front), V(right,bottom,front), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
            case 4: Quad(v, idx, V(right,bottom,front), V(right,top,front), V(right,top,back), V(right,bottom,back), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
            case 5: Quad(v, idx, V(left,bottom,back), V(left,top,back), V(left,top,front), V(left,bottom,front), u0,fullv0,u1,fullv1, rect, light, localLightFactor); break;
        }
    }

    /// <summary>
    /// Appends four corners and two triangles, (0, 1, 2) and (0, 2, 3), indexed from the vertex
    /// list's current count. v and idx must therefore always be used as a matched pair. Texture
    /// corners go p0 (u0, v1), p1 (u0, v0), p2 (u1, v0), p3 (u1, v1).
    /// </summary>
    static void Quad(List<Vertex> v, List<uint> idx, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
        float u0, float v0, float u1, float v1, Vector4 rect, float light, float localLight = 0f)
    {
        uint b = (uint)v.Count;
        v.Add(new Vertex(p0, new Vector2(u0, v1), light, rect, localLight));
        v.Add(new Vertex(p1, new Vector2(u0, v0), light, rect, localLight));
        v.Add(new Vertex(p2, new Vector2(u1, v0), light, rect, localLight));
        v.Add(new Vertex(p3, new Vector2(u1, v1), light, rect, localLight));
        idx.Add(b); idx.Add(b + 1); idx.Add(b + 2); idx.Add(b); idx.Add(b + 2); idx.Add(b + 3);
    }

    /// <summary>
    /// Emits crossed planes with a fixed light factor of 1 and no local light; EmitVoxelDecoLit
    /// uses this as its fallback.
    /// </summary>
    static void EmitCross(List<Vertex> v, List<uint> idx, int X, int Y, int Z, TextureAtlas atlas, BlockDef def)
    {
        EmitCrossLit(v, idx, X, Y, Z, atlas, def, 1f, localLightFactor: 0f);
    }

    // Two crossed diagonal planes, each drawn from both sides.
    internal static void EmitCrossLit(List<Vertex> v, List<uint> idx, int X, int Y, int Z, TextureAtlas atlas, BlockDef def, float lightFactor, float localLightFactor = 0f)
    {
        // The shade is (0.95 + emission) × lightFactor, and the local light is that shade times
        // localLightFactor. The planes run corner to corner at full height, inset 0.085 from the
        // cell sides. Each plane is emitted twice with reversed corner order, which is how it
        // shows from both sides.
        atlas.GetUV(def.Side, out float u0, out float v0, out float u1, out float v1);
        Vector4 rect = new(u0, v0, u1, v1);
        float L = (0.95f + Emissive(def)) * lightFactor;
        float localL = L * localLightFactor;
        float o = 0.085f;
        float x0 = X + o, x1 = X + 1 - o, y0 = Y, y1b = Y + 1, z0 = Z + o, z1b = Z + 1 - o;
        Quad(v, idx, V(x0,y0,z0), V(x0,y1b,z0), V(x1,y1b,z1b), V(x1,y0,z1b), u0,v0,u1,v1,rect,L,localL);
        Quad(v, idx, V(x1,y0,z1b), V(x1,y1b,z1b), V(x0,y1b,z0), V(x0,y0,z0), u0,v0,u1,v1,rect,L,localL);
        Quad(v, idx, V(x0,y0,z1b), V(x0,y1b,z1b), V(x1,y1b,z0), V(x1,y0,z0), u0,v0,u1,v1,rect,L,localL);
        Quad(v, idx, V(x1,y0,z0), V(x1,y1b,z0), V(x0,y1b,z1b), V(x0,y0,z1b), u0,v0,u1,v1,rect,L,localL);
    }

    static Vector3 V(float x, float y, float z) => new(x, y, z);

    // Blocks drawn as small box models instead of crossed planes.
    internal static bool IsVoxelDeco(BlockType b)
    {
        // The block is first mapped through LightModel, so every variant mapping to the same model
        // gives the same answer. The last term depends on enum order: every value from Kruk
        // through Koffiehoek counts.
        b = CircuitBlocks.LightModel(b);
        return b == BlockType.FlowerRed || b == BlockType.FlowerYellow
            || b == BlockType.FlowerBlue || b == BlockType.FlowerPink || b == BlockType.MushroomRed
            || b == BlockType.Unicorn || b == BlockType.Star
            || b == BlockType.Balloon || b == BlockType.Lollipop || b == BlockType.CandyCane
            || b == BlockType.ButterflyBush
            || b == BlockType.Bunny || b == BlockType.Cat
            || b == BlockType.Puppy || b == BlockType.Penguin
            || b == BlockType.Snowman || b == BlockType.Bird
            || b == BlockType.TeddyBear
            || b == BlockType.Knop || b == BlockType.KnopIngedrukt
            || b == BlockType.Luik || b == BlockType.LuikOpen
            || b == BlockType.Stoel || b == BlockType.Tafel
            || b == BlockType.Kast || b == BlockType.Oven
            || b == BlockType.OvenAan || b == BlockType.Muziekdoos
            || b == BlockType.BedHoofd || b == BlockType.BedVoet || b == BlockType.Bank
            || b == BlockType.Verrassingssteen || b == BlockType.Troon
            || (b >= BlockType.Kruk && b <= BlockType.Koffiehoek);
    }

    /// <summary>
    /// An axis-aligned box given by its centre within cell (X, Y, Z) and its full sizes. All six
    /// faces use the whole tile and carry no local light. Shades are 1.0 on top, 0.55 on the
    /// bottom, then 0.88, 0.82, 0.76 and 0.70 for +z, −z, +x and −x. Example: a centre of 0.5 with
    /// size 0.3 spans 0.35 to 0.65.
    /// </summary>
    static void EmitSubBox(List<Vertex> v, List<uint> idx, int X, int Y, int Z,
        float cx, float cy, float cz, float sx, float sy, float sz, TextureAtlas atlas, Tile tile, float light)
    {
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        Vector4 rect = new(u0, v0, u1, v1);
        float x0 = X + cx - sx * .5f, x1 = X + cx + sx * .5f;
        float y0 = Y + cy - sy * .5f, y1 = Y + cy + sy * .5f;
        float z0 = Z + cz - sz * .5f, z1 = Z + cz + sz * .5f;
        Quad(v, idx, V(x0,y1,z0), V(x0,y1,z1), V(x1,y1,z1), V(x1,y1,z0), u0,v0,u1,v1, rect, light * 1.0f, localLight: 0f);
        Quad(v, idx, V(x0,y0,z1), V(x0,y0,z0), V(x1,y0,z0), V(x1,y0,z1), u0,v0,u1,v1, rect, light * 0.55f, localLight: 0f);
        Quad(v, idx, V(x1,y0,z1), V(x1,y1,z1), V(x0,y1,z1), V(x0,y0,z1), u0,v0,u1,v1, rect, light * 0.88f, localLight: 0f);
        Quad(v, idx, V(x0,y0,z0), V(x0,y1,z0), V(x1,y1,z0), V(x1,y0,z0), u0,v0,u1,v1, rect, light * 0.82f, localLight: 0f);
        Quad(v, idx, V(x1,y0,z0), V(x1,y1,z0), V(x1,y1,z1), V(x1,y0,z1), u0,v0,u1,v1, rect, light * 0.76f, localLight: 0f);
        Quad(v, idx, V(x0,y0,z1), V(x0,y1,z1), V(x0,y1,z0), V(x0,y0,z0), u0,v0,u1,v1, rect, light * 0.70f, localLight: 0f);
    }

    /// <summary>
    /// Emits the box model with light factor 1 and no local light.
    /// </summary>
    static void EmitVoxelDeco(List<Vertex> v, List<uint> idx, int X, int Y, int Z, BlockType b, TextureAtlas atlas, BlockDef def)
    {
        EmitVoxelDecoLit(v, idx, X, Y, Z, b, atlas, def, 1f, 0f);
    }

    /// <summary>
    /// Emits the box model of a decorative block. Switched-off light blocks show their unlit candle tile.
    /// </summary>
    internal static void EmitVoxelDecoLit(List<Vertex> v, List<uint> idx, int X, int Y, int Z, BlockType b, TextureAtlas atlas, BlockDef def, float lightFactor, float localLightFactor = 0f)
    {
        // Brick-part editions hand the whole block to EmitDecoration.
        if (WorldEditions.UsesBrickParts(atlas.Edition))
        {
            Render.BrickPartMeshBuilder.EmitDecoration(v, idx, X, Y, Z, b, atlas, lightFactor, localLightFactor);
            return;
        }
        // The on/off state is read from the block value before b is replaced by its LightModel.
        // When the state is known and off, S swaps LampAanTile for LampTile, so lamp boxes show
        // the unlit tile.
        bool lightKnown = CircuitBlocks.TryGetLightState(b, out bool lightOn);
        bool lightOff = lightKnown && !lightOn;
        b = CircuitBlocks.LightModel(b);
        // Every box of the model shares this one shade, and EmitSubBox then varies it per face.
        float L = (0.95f + Emissive(def)) * lightFactor;
        void S(float cx, float cy, float cz, float sx, float sy, float sz, Tile t) =>
            EmitSubBox(v, idx, X, Y, Z, cx, cy, cz, sx, sy, sz, atlas, lightOff && t == Tile.LampAanTile ? Tile.LampTile : t, L);
        // start marks this block's first vertex, so the local-light pass at the end touches only
        // this block.
        int start = v.Count;

        // Each S call adds one box: centre cx, cy, cz and size sx, sy, sz in cell units, then its
        // tile.
        switch (b)
        {
            case BlockType.FlowerRed:
                EmitFlower(S, Tile.WoolRed, Tile.BrickModel14);
                break;
            case BlockType.FlowerYellow:
                EmitFlower(S, Tile.WoolYellow, Tile.BrickModel20);
                break;
            case BlockType.FlowerBlue:
                EmitFlower(S, Tile.WoolBlue, Tile.BrickModel15);
                break;
            case BlockType.FlowerPink:
                EmitFlower(S, Tile.WoolPink, Tile.Gold);
                break;
            case BlockType.MushroomRed:
                S(.5f, .2f, .5f, .16f, .4f, .16f, Tile.BrickModel15);
                S(.5f, .55f, .5f, .6f, .2f, .6f, Tile.BrickModel56);
                S(.5f, .65f, .5f, .3f, .1f, .3f, Tile.BrickModel56);
                S(.3f, .6f, .5f, .1f, .1f, .1f, Tile.BrickModel15);
                S(.7f, .6f, .5f, .1f, .1f, .1f, Tile.BrickModel15);
                S(.5f, .6f, .3f, .1f, .1f, .1f, Tile.BrickModel15);
                S(.5f, .6f, .7f, .1f, .1f, .1f, Tile.BrickModel15);
                break;
            case BlockType.Unicorn:
                S(.35f, .1f, .35f, .1f, .2f, .1f, Tile.BrickModel15);
                S(.65f, .1f, .35f, .1f, .2f, .1f, Tile.BrickModel15);
                S(.35f, .1f, .65f, .1f, .2f, .1f, Tile.BrickModel15);
                S(.65f, .1f, .65f, .1f, .2f, .1f, Tile.BrickModel15);
                S(.5f, .3f, .5f, .36f, .2f, .4f, Tile.BrickModel15);
                S(.5f, .5f, .65f, .18f, .22f, .16f, Tile.BrickModel15);
                S(.5f, .6f, .75f, .16f, .16f, .2f, Tile.BrickModel15);
                S(.5f, .74f, .78f, .06f, .14f, .06f, Tile.Gold);
                S(.5f, .62f, .62f, .1f, .14f, .06f, Tile.BrickModel07);
                S(.5f, .36f, .3f, .06f, .2f, .06f, Tile.BrickModel07);
                S(.42f, .62f, .84f, .04f, .04f, .02f, Tile.BrickModel00);
                S(.58f, .62f, .84f, .04f, .04f, .02f, Tile.BrickModel00);
                break;
            // Five boxes: a 0.3 cube with a point sticking out along each of ±x and ±y.
            case BlockType.Star:
                S(.5f, .5f, .5f, .3f, .3f, .3f, Tile.Star);
                S(.5f, .78f, .5f, .12f, .2f, .12f, Tile.Star);
                S(.5f, .22f, .5f, .12f, .2f, .12f, Tile.Star);
                S(.22f, .5f, .5f, .2f, .12f, .12f, Tile.Star);
                S(.78f, .5f, .5f, .2f, .12f, .12f, Tile.Star);
                break;
            case BlockType.Balloon:
                S(.5f, .05f, .5f, .03f, .1f, .03f, Tile.BrickModel15);
                S(.5f, .65f, .5f, .5f, .5f, .5f, Tile.Balloon);
                S(.5f, .3f, .5f, .1f, .06f, .1f, Tile.Balloon);
                break;
            case BlockType.Lollipop:
                S(.5f, .2f, .5f, .06f, .4f, .06f, Tile.BrickModel15);
                S(.5f, .65f, .5f, .4f, .4f, .1f, Tile.Lollipop);
                break;
            case BlockType.CandyCane:
                S(.5f, .3f, .5f, .1f, .6f, .1f, Tile.CandyCane);
                S(.4f, .7f, .5f, .2f, .1f, .1f, Tile.CandyCane);
                S(.3f, .6f, .5f, .1f, .2f, .1f, Tile.CandyCane);
                break;
            case BlockType.ButterflyBush:
                S(.5f, .15f, .5f, .1f, .3f, .1f, Tile.LogSide);
                S(.5f, .5f, .5f, .5f, .4f, .5f, Tile.BrickModel53);
                S(.5f, .7f, .5f, .3f, .2f, .3f, Tile.BrickModel13);
                break;
            case BlockType.Bunny:
                EmitMiniAnimal(S, Tile.BrickModel15, Tile.BrickModel13, true);
                break;
            case BlockType.Cat:
                EmitMiniAnimal(S, Tile.BrickModel20, Tile.BrickModel15, true);
                break;
            case BlockType.Puppy:
                EmitMiniAnimal(S, Tile.BrickModel18, Tile.BrickModel13, true);
                break;
            case BlockType.Penguin:
                S(.5f, .12f, .5f, .2f, .24f, .2f, Tile.BrickModel00);
                S(.5f, .12f, .58f, .14f, .2f, .06f, Tile.BrickModel15);
                S(.5f, .36f, .5f, .18f, .14f, .18f, Tile.BrickModel00);
                S(.5f, .34f, .62f, .06f, .04f, .06f, Tile.BrickModel20);
                S(.44f, .4f, .62f, .03f, .03f, .02f, Tile.BrickModel15);
                S(.56f, .4f, .62f, .03f, .03f, .02f, Tile.BrickModel15);
                break;
            // Three snow cubes of size 0.36, 0.28 and 0.22, each centred so it sits on, or
            // slightly into, the one below.
            case BlockType.Snowman:
                S(.5f, .18f, .5f, .36f, .36f, .36f, Tile.SnowTop);
                S(.5f, .5f, .5f, .28f, .28f, .28f, Tile.SnowTop);
                S(.5f, .74f, .5f, .22f, .22f, .22f, Tile.SnowTop);
                S(.5f, .74f, .62f, .04f, .04f, .06f, Tile.BrickModel20);
                S(.44f, .78f, .62f, .03f, .03f, .02f, Tile.BrickModel00);
                S(.56f, .78f, .62f, .03f, .03f, .02f, Tile.BrickModel00);
                break;
            case BlockType.Bird:
                S(.5f, .3f, .5f, .18f, .16f, .2f, Tile.BrickModel04);
                S(.5f, .46f, .58f, .14f, .12f, .1f, Tile.BrickModel04);
                S(.5f, .44f, .66f, .05f, .04f, .06f, Tile.BrickModel14);
                S(.3f, .3f, .5f, .08f, .1f, .16f, Tile.BrickModel04);
                S(.7f, .3f, .5f, .08f, .1f, .16f, Tile.BrickModel04);
                S(.5f, .3f, .34f, .04f, .04f, .1f, Tile.BrickModel04);
                break;
            case BlockType.TeddyBear:
                S(.5f, .3f, .5f, .34f, .36f, .3f, Tile.BrickModel18);
                S(.5f, .6f, .55f, .26f, .22f, .24f, Tile.BrickModel18);
                S(.5f, .62f, .68f, .12f, .1f, .06f, Tile.Chocolate);
                S(.32f, .74f, .55f, .08f, .08f, .06f, Tile.BrickModel18);
                S(.68f, .74f, .55f, .08f, .08f, .06f, Tile.BrickModel18);
                S(.5f, .32f, .68f, .18f, .2f, .04f, Tile.BrickModel13);
                S(.43f, .65f, .68f, .03f, .03f, .02f, Tile.BrickModel00);
                S(.57f, .65f, .68f, .03f, .03f, .02f, Tile.BrickModel00);
                break;
            // Both states share one model. Pressed lowers the cap so it spans 0.055–0.135 instead
            // of 0.055–0.235, and switches its tile.
            case BlockType.Knop: case BlockType.KnopIngedrukt:
                bool pressed = b == BlockType.KnopIngedrukt;
                S(.5f, .045f, .5f, .58f, .09f, .58f, Tile.SparSide);
                S(.5f, pressed ? .095f : .145f, .5f, .24f, pressed ? .08f : .18f, .24f,
                    pressed ? Tile.Marble : Tile.Slate);
                break;
            // The closed form is a 0.18-thick slab lying at the bottom of the cell.
            case BlockType.Luik:
                S(.5f, .1f, .5f, .94f, .18f, .94f, Tile.Planks);
                S(.5f, .2f, .25f, .84f, .07f, .08f, Tile.Planks);
                S(.5f, .2f, .75f, .84f, .07f, .08f, Tile.Planks);
                S(.5f, .235f, .5f, .12f, .05f, .12f, Tile.Gold);
                break;
            // The open form stands the same slab up against the low-z side, 0.16 thick.
            case BlockType.LuikOpen:
                S(.5f, .5f, .09f, .94f, .94f, .16f, Tile.Planks);
                S(.5f, .27f, .19f, .84f, .08f, .06f, Tile.Planks);
                S(.5f, .73f, .19f, .84f, .08f, .06f, Tile.Planks);
                S(.5f, .5f, .2f, .12f, .12f, .05f, Tile.Gold);
                break;
            // The closed panel spans x and y near low z. DeurOpen turns it to span z near low x,
            // and moves the gold box from x 0.82 to z 0.82.
            case BlockType.Deur:
                S(.5f, .5f, .08f, .94f, .98f, .14f, Tile.Planks);
                S(.5f, .72f, .17f, .62f, .28f, .04f, Tile.BrickModel35);
                S(.5f, .28f, .17f, .62f, .28f, .04f, Tile.BrickModel35);
                S(.82f, .5f, .18f, .08f, .08f, .06f, Tile.Gold);
                break;
            case BlockType.DeurOpen:
                S(.08f, .5f, .5f, .14f, .98f, .94f, Tile.Planks);
                S(.17f, .72f, .5f, .04f, .28f, .62f, Tile.BrickModel35);
                S(.17f, .28f, .5f, .04f, .28f, .62f, Tile.BrickModel35);
                S(.18f, .5f, .82f, .06f, .08f, .08f, Tile.Gold);
                break;
            case BlockType.Stoel:
                S(.28f, .22f, .3f, .1f, .44f, .1f, Tile.Planks);
                S(.72f, .22f, .3f, .1f, .44f, .1f, Tile.Planks);
                S(.28f, .22f, .7f, .1f, .44f, .1f, Tile.Planks);
                S(.72f, .22f, .7f, .1f, .44f, .1f, Tile.Planks);
                S(.5f, .48f, .5f, .64f, .16f, .64f, Tile.BrickModel04);
                S(.5f, .75f, .25f, .68f, .46f, .12f, Tile.Planks);
                S(.5f, .76f, .34f, .52f, .28f, .08f, Tile.BrickModel04);
                break;
            case BlockType.Tafel:
                S(.22f, .4f, .22f, .12f, .8f, .12f, Tile.Planks);
                S(.78f, .4f, .22f, .12f, .8f, .12f, Tile.Planks);
                S(.22f, .4f, .78f, .12f, .8f, .12f, Tile.Planks);
                S(.78f, .4f, .78f, .12f, .8f, .12f, Tile.Planks);
                S(.5f, .9f, .5f, .98f, .2f, .98f, Tile.Planks);
                break;
            case BlockType.Kast:
                S(.5f, .49f, .5f, .88f, .98f, .76f, Tile.BrickModel35);
                S(.29f, .54f, .895f, .38f, .72f, .05f, Tile.Planks);
                S(.71f, .54f, .895f, .38f, .72f, .05f, Tile.Planks);
                S(.44f, .54f, .93f, .07f, .07f, .05f, Tile.Gold);
                S(.56f, .54f, .93f, .07f, .07f, .05f, Tile.Gold);
                S(.5f, .08f, .5f, .96f, .12f, .84f, Tile.Planks);
                break;
            // The fire variant changes the front panel's tile and adds a thin extra panel just in
            // front of it.
            case BlockType.Oven: case BlockType.OvenAan:
                bool fire = b == BlockType.OvenAan;
                S(.5f, .45f, .5f, .90f, .88f, .84f, Tile.SparSide);
                S(.5f, .91f, .5f, .96f, .12f, .90f, Tile.Marble);
                S(.5f, .46f, .94f, .62f, .48f, .05f, fire ? Tile.Bricks : Tile.BrickModel00);
                S(.32f, .78f, .94f, .09f, .09f, .04f, Tile.Gold);
                S(.5f, .78f, .94f, .09f, .09f, .04f, Tile.Gold);
                S(.68f, .78f, .94f, .09f, .09f, .04f, Tile.Gold);
                if (fire) S(.5f, .46f, .975f, .44f, .3f, .03f, Tile.BrickModel20);
                break;
            case BlockType.Muziekdoos:
                S(.5f, .27f, .5f, .76f, .54f, .7f, Tile.Planks);
                S(.5f, .57f, .45f, .82f, .12f, .74f, Tile.Marble);
                S(.3f, .66f, .38f, .1f, .12f, .1f, Tile.BrickModel01);
                S(.5f, .66f, .38f, .1f, .20f, .1f, Tile.BrickModel14);
                S(.7f, .66f, .38f, .1f, .28f, .1f, Tile.BrickModel04);
                S(.94f, .37f, .5f, .12f, .08f, .12f, Tile.Gold);
                break;
            case BlockType.Kruk:
                S(.5f, .42f, .5f, .44f, .08f, .44f, Tile.Planks);
                S(.32f, .19f, .32f, .07f, .38f, .07f, Tile.MahonieSide);
                S(.68f, .19f, .32f, .07f, .38f, .07f, Tile.MahonieSide);
                S(.32f, .19f, .68f, .07f, .38f, .07f, Tile.MahonieSide);
                S(.68f, .19f, .68f, .07f, .38f, .07f, Tile.MahonieSide);
                break;
            case BlockType.Schommelstoel:
                S(.5f, .34f, .52f, .54f, .09f, .50f, Tile.Planks);
                S(.5f, .62f, .20f, .54f, .62f, .09f, Tile.Planks);
                S(.24f, .08f, .5f, .06f, .16f, .70f, Tile.Planks);
                S(.76f, .08f, .5f, .06f, .16f, .70f, Tile.Planks);
                break;
            case BlockType.Hangmat:
                S(.5f, .3f, .5f, .80f, .1f, .56f, Tile.BrickModel14);
                S(.1f, .55f, .5f, .07f, .6f, .07f, Tile.MahonieSide);
                S(.9f, .55f, .5f, .07f, .6f, .07f, Tile.MahonieSide);
                break;
            case BlockType.Zitzak:
                S(.5f, .2f, .5f, .74f, .40f, .74f, Tile.BrickModel53);
                S(.5f, .42f, .56f, .56f, .16f, .52f, Tile.BrickModel13);
                break;
            case BlockType.Picknicktafel:
                S(.5f, .52f, .5f, .92f, .09f, .62f, Tile.Planks);
                S(.5f, .24f, .14f, .86f, .08f, .16f, Tile.Planks);
                S(.5f, .24f, .86f, .86f, .08f, .16f, Tile.Planks);
                S(.18f, .24f, .5f, .07f, .48f, .07f, Tile.MahonieSide);
                S(.82f, .24f, .5f, .07f, .48f, .07f, Tile.MahonieSide);
                break;
            // Its four LampAanTile boxes become LampTile when the light is known to be off; the
            // top box of Vloerlamp does the same.
            case BlockType.Kroonluchter:
                S(.5f, .88f, .5f, .06f, .24f, .06f, Tile.Gold);
                S(.5f, .70f, .5f, .56f, .08f, .56f, Tile.Gold);
                S(.28f, .60f, .5f, .10f, .14f, .10f, Tile.LampAanTile);
                S(.72f, .60f, .5f, .10f, .14f, .10f, Tile.LampAanTile);
                S(.5f, .60f, .28f, .10f, .14f, .10f, Tile.LampAanTile);
                S(.5f, .60f, .72f, .10f, .14f, .10f, Tile.LampAanTile);
                break;
            case BlockType.Vloerlamp:
                S(.5f, .05f, .5f, .36f, .1f, .36f, Tile.BrickModel00);
                S(.5f, .45f, .5f, .07f, .7f, .07f, Tile.BrickModel00);
                S(.5f, .88f, .5f, .40f, .24f, .40f, Tile.LampAanTile);
                break;
            case BlockType.Nachtlampje:
                S(.5f, .1f, .5f, .26f, .2f, .26f, Tile.BrickModel15);
                S(.5f, .3f, .5f, .34f, .22f, .34f, Tile.BrickModel13);
                break;
            case BlockType.Kaarsenstandaard:
                S(.5f, .06f, .5f, .28f, .12f, .28f, Tile.Gold);
                S(.5f, .30f, .5f, .07f, .40f, .07f, Tile.Gold);
                S(.38f, .58f, .5f, .07f, .20f, .07f, Tile.BrickModel15);
                S(.62f, .58f, .5f, .07f, .20f, .07f, Tile.BrickModel15);
                S(.5f, .64f, .5f, .07f, .24f, .07f, Tile.BrickModel15);
                break;
            case BlockType.Vuurkorf:
                S(.5f, .14f, .5f, .58f, .28f, .58f, Tile.BrickModel00);
                S(.5f, .36f, .5f, .40f, .20f, .40f, Tile.BrickModel56);
                break;
            case BlockType.Koelkast:
                S(.5f, .48f, .5f, .66f, .94f, .60f, Tile.BrickModel15);
                S(.5f, .60f, .19f, .06f, .4f, .04f, Tile.BrickModel00);
                break;
            case BlockType.Fornuis:
                S(.5f, .32f, .5f, .76f, .64f, .68f, Tile.SparSide);
                S(.34f, .66f, .38f, .20f, .05f, .20f, Tile.BrickModel00);
                S(.66f, .66f, .38f, .20f, .05f, .20f, Tile.BrickModel00);
                break;
            case BlockType.Broodrooster:
                S(.5f, .20f, .5f, .44f, .36f, .3f, Tile.BrickModel31);
                S(.4f, .42f, .5f, .10f, .12f, .2f, Tile.BrickModel18);
                S(.6f, .42f, .5f, .10f, .12f, .2f, Tile.BrickModel18);
                break;
            case BlockType.Waterkoker:
                S(.5f, .24f, .5f, .34f, .44f, .34f, Tile.BrickModel30);
                S(.74f, .3f, .5f, .12f, .06f, .06f, Tile.BrickModel00);
                break;
            case BlockType.Gootsteen:
                S(.5f, .28f, .5f, .78f, .52f, .62f, Tile.Marble);
                S(.5f, .52f, .5f, .54f, .08f, .42f, Tile.BrickModel30);
                S(.5f, .66f, .24f, .05f, .22f, .05f, Tile.BrickModel00);
                break;
            case BlockType.Schommel:
                S(.12f, .5f, .5f, .08f, .98f, .08f, Tile.MahonieSide);
                S(.88f, .5f, .5f, .08f, .98f, .08f, Tile.MahonieSide);
                S(.5f, .96f, .5f, .86f, .08f, .08f, Tile.MahonieSide);
                S(.5f, .34f, .5f, .34f, .06f, .2f, Tile.Planks);
                break;
            case BlockType.Glijbaan:
                S(.22f, .5f, .5f, .1f, .96f, .1f, Tile.BrickModel04);
                S(.56f, .42f, .5f, .6f, .1f, .34f, Tile.BrickModel04);
                S(.86f, .12f, .5f, .24f, .2f, .3f, Tile.BrickModel14);
                break;
            case BlockType.Zandbak:
                S(.5f, .1f, .5f, .94f, .18f, .94f, Tile.Chocolate);
                S(.5f, .22f, .04f, .94f, .14f, .08f, Tile.Planks);
                S(.5f, .22f, .96f, .94f, .14f, .08f, Tile.Planks);
                break;
            case BlockType.Voetbaldoel:
                S(.08f, .44f, .5f, .07f, .86f, .07f, Tile.BrickModel15);
                S(.92f, .44f, .5f, .07f, .86f, .07f, Tile.BrickModel15);
                S(.5f, .86f, .5f, .9f, .07f, .07f, Tile.BrickModel15);
                break;
            case BlockType.Dartbord:
                S(.5f, .6f, .1f, .56f, .56f, .08f, Tile.BrickModel01);
                S(.5f, .6f, .15f, .2f, .2f, .03f, Tile.BrickModel15);
                break;
            case BlockType.Flipperkast:
                S(.5f, .28f, .5f, .56f, .56f, .84f, Tile.BrickModel15);
                S(.5f, .72f, .2f, .56f, .34f, .1f, Tile.Slate);
                break;
            case BlockType.Tafelvoetbal:
                S(.5f, .4f, .5f, .86f, .1f, .6f, Tile.BrickModel02);
                S(.2f, .2f, .24f, .08f, .4f, .08f, Tile.MahonieSide);
                S(.8f, .2f, .24f, .08f, .4f, .08f, Tile.MahonieSide);
                S(.2f, .2f, .76f, .08f, .4f, .08f, Tile.MahonieSide);
                S(.8f, .2f, .76f, .08f, .4f, .08f, Tile.MahonieSide);
                S(.5f, .5f, .3f, .94f, .05f, .05f, Tile.BrickModel00);
                S(.5f, .5f, .7f, .94f, .05f, .05f, Tile.BrickModel00);
                break;
            case BlockType.Poppenhuis:
                S(.5f, .32f, .5f, .7f, .64f, .5f, Tile.BrickModel13);
                S(.5f, .72f, .5f, .78f, .2f, .58f, Tile.BrickModel56);
                S(.5f, .2f, .24f, .16f, .3f, .04f, Tile.BrickModel18);
                break;
            case BlockType.Bordspel:
                S(.5f, .36f, .5f, .62f, .06f, .62f, Tile.Planks);
                S(.5f, .41f, .5f, .5f, .04f, .5f, Tile.WoolWhite);
                S(.34f, .2f, .34f, .06f, .32f, .06f, Tile.MahonieSide);
                S(.66f, .2f, .66f, .06f, .32f, .06f, Tile.MahonieSide);
                break;
            case BlockType.Trampolinetje:
                S(.5f, .26f, .5f, .84f, .08f, .84f, Tile.BrickModel04);
                S(.14f, .12f, .14f, .07f, .24f, .07f, Tile.BrickModel00);
                S(.86f, .12f, .14f, .07f, .24f, .07f, Tile.BrickModel00);
                S(.14f, .12f, .86f, .07f, .24f, .07f, Tile.BrickModel00);
                S(.86f, .12f, .86f, .07f, .24f, .07f, Tile.BrickModel00);
                break;
            case BlockType.Schilderij:
                S(.5f, .58f, .08f, .72f, .52f, .06f, Tile.Planks);
                S(.5f, .58f, .13f, .58f, .38f, .03f, Tile.BrickModel07);
                break;
            case BlockType.Spiegel:
                S(.5f, .56f, .08f, .46f, .86f, .06f, Tile.Gold);
                S(.5f, .56f, .13f, .36f, .74f, .03f, Tile.Glass);
                break;
            case BlockType.Plantenbak:
                S(.5f, .16f, .5f, .52f, .32f, .52f, Tile.Terracotta);
                S(.5f, .50f, .5f, .44f, .40f, .44f, Tile.LogSide);
                S(.5f, .72f, .5f, .16f, .16f, .16f, Tile.WoolPurple);
                break;
            case BlockType.Staandeklok:
                S(.5f, .46f, .5f, .34f, .92f, .28f, Tile.Planks);
                S(.5f, .8f, .35f, .24f, .24f, .04f, Tile.BrickModel15);
                break;
            case BlockType.Aquarium:
                S(.5f, .36f, .5f, .78f, .66f, .52f, Tile.Glass);
                S(.5f, .32f, .5f, .7f, .52f, .44f, Tile.Water);
                S(.5f, .07f, .5f, .8f, .14f, .54f, Tile.Planks);
                S(.38f, .34f, .5f, .1f, .06f, .06f, Tile.BrickModel20);
                break;
            case BlockType.Tuinkabouter:
                S(.5f, .14f, .5f, .28f, .28f, .24f, Tile.BrickModel04);
                S(.5f, .34f, .5f, .22f, .16f, .20f, Tile.BrickModel13);
                S(.5f, .5f, .5f, .24f, .22f, .24f, Tile.BrickModel01);
                break;
            case BlockType.Vogelbadje:
                S(.5f, .14f, .5f, .16f, .28f, .16f, Tile.BrickModel00);
                S(.5f, .34f, .5f, .62f, .12f, .62f, Tile.BrickModel30);
                S(.5f, .40f, .5f, .50f, .05f, .50f, Tile.Water);
                break;
            case BlockType.Vogelhuisje:
                S(.5f, .4f, .5f, .10f, .8f, .10f, Tile.MahonieSide);
                S(.5f, .78f, .5f, .40f, .34f, .36f, Tile.Planks);
                S(.5f, .96f, .5f, .46f, .14f, .42f, Tile.BrickModel56);
                S(.5f, .78f, .32f, .12f, .12f, .04f, Tile.BrickModel18);
                break;
            case BlockType.Vogelvoedertafel:
                S(.5f, .3f, .5f, .09f, .6f, .09f, Tile.MahonieSide);
                S(.5f, .62f, .5f, .6f, .06f, .6f, Tile.Planks);
                S(.5f, .68f, .5f, .3f, .08f, .3f, Tile.Koper);
                break;
            case BlockType.Fontein:
                S(.5f, .1f, .5f, .88f, .2f, .88f, Tile.BrickModel30);
                S(.5f, .16f, .5f, .7f, .1f, .7f, Tile.Water);
                S(.5f, .42f, .5f, .14f, .44f, .14f, Tile.BrickModel30);
                S(.5f, .66f, .5f, .34f, .08f, .34f, Tile.Water);
                break;
            case BlockType.Windmolentje:
                S(.5f, .4f, .5f, .1f, .8f, .1f, Tile.MahonieSide);
                S(.5f, .8f, .42f, .7f, .1f, .06f, Tile.BrickModel15);
                S(.5f, .8f, .42f, .1f, .7f, .06f, Tile.BrickModel15);
                break;
            case BlockType.Vogelverschrikker:
                S(.5f, .4f, .5f, .09f, .8f, .09f, Tile.MahonieSide);
                S(.5f, .62f, .5f, .80f, .08f, .08f, Tile.MahonieSide);
                S(.5f, .62f, .5f, .34f, .34f, .24f, Tile.HayTop);
                S(.5f, .86f, .5f, .26f, .22f, .22f, Tile.HaySide);
                break;
            case BlockType.Tuinhek:
                S(.14f, .34f, .5f, .1f, .68f, .1f, Tile.Planks);
                S(.86f, .34f, .5f, .1f, .68f, .1f, Tile.Planks);
                S(.5f, .52f, .5f, .9f, .08f, .06f, Tile.Planks);
                S(.5f, .28f, .5f, .9f, .08f, .06f, Tile.Planks);
                break;
            case BlockType.Kruiwagen:
                S(.5f, .32f, .5f, .52f, .28f, .66f, Tile.BrickModel31);
                S(.5f, .12f, .16f, .14f, .24f, .14f, Tile.BrickModel00);
                S(.3f, .16f, .86f, .06f, .06f, .30f, Tile.MahonieSide);
                S(.7f, .16f, .86f, .06f, .06f, .30f, Tile.MahonieSide);
                break;
            // The side rails are the full cell height: size 1 centred at 0.5.
            case BlockType.Tuinladder:
                S(.26f, .5f, .5f, .07f, 1f, .07f, Tile.MahonieSide);
                S(.74f, .5f, .5f, .07f, 1f, .07f, Tile.MahonieSide);
                S(.5f, .24f, .5f, .52f, .06f, .05f, Tile.MahonieSide);
                S(.5f, .52f, .5f, .52f, .06f, .05f, Tile.MahonieSide);
                S(.5f, .8f, .5f, .52f, .06f, .05f, Tile.MahonieSide);
                break;
            case BlockType.Vlaggenmast:
                S(.5f, .5f, .5f, .08f, 1f, .08f, Tile.BrickModel15);
                S(.68f, .84f, .5f, .3f, .24f, .04f, Tile.BrickModel01);
                break;
            case BlockType.Tentje:
                S(.5f, .24f, .5f, .86f, .48f, .74f, Tile.BrickModel02);
                S(.5f, .58f, .5f, .3f, .3f, .78f, Tile.BrickModel02);
                S(.5f, .2f, .1f, .28f, .36f, .05f, Tile.BrickModel18);
                break;
            case BlockType.Moestuinbak:
                S(.5f, .14f, .5f, .94f, .28f, .94f, Tile.HaySide);
                S(.5f, .3f, .04f, .94f, .16f, .08f, Tile.Planks);
                S(.5f, .3f, .96f, .94f, .16f, .08f, Tile.Planks);
                S(.3f, .36f, .4f, .14f, .18f, .14f, Tile.LogSide);
                S(.7f, .36f, .62f, .14f, .18f, .14f, Tile.LogSide);
                break;
            case BlockType.Waslijn:
                S(.1f, .5f, .5f, .07f, 1f, .07f, Tile.MahonieSide);
                S(.9f, .5f, .5f, .07f, 1f, .07f, Tile.MahonieSide);
                S(.5f, .88f, .5f, .9f, .03f, .03f, Tile.BrickModel15);
                S(.34f, .74f, .5f, .2f, .26f, .03f, Tile.BrickModel13);
                S(.64f, .74f, .5f, .2f, .26f, .03f, Tile.BrickModel04);
                break;
            case BlockType.Barbecue:
                S(.5f, .16f, .5f, .14f, .32f, .14f, Tile.BrickModel00);
                S(.5f, .42f, .5f, .66f, .24f, .66f, Tile.BrickModel00);
                S(.5f, .54f, .5f, .58f, .05f, .58f, Tile.BrickModel56);
                S(.5f, .6f, .5f, .62f, .04f, .62f, Tile.BrickModel31);
                break;
            case BlockType.Boekenplank:
                S(.5f, .46f, .16f, .9f, .08f, .28f, Tile.Planks);
                S(.34f, .62f, .16f, .34f, .26f, .2f, Tile.Bookshelf);
                S(.68f, .6f, .16f, .26f, .22f, .2f, Tile.Bookshelf);
                break;
            case BlockType.Wandkompas:
                S(.5f, .62f, .09f, .42f, .42f, .06f, Tile.Gold);
                S(.5f, .62f, .14f, .28f, .28f, .03f, Tile.BrickModel15);
                break;
            case BlockType.Prullenbak:
                S(.5f, .24f, .5f, .46f, .48f, .46f, Tile.BrickModel00);
                S(.5f, .5f, .5f, .52f, .06f, .52f, Tile.BrickModel00);
                break;
            case BlockType.Kapstok:
                S(.5f, .5f, .1f, .86f, .08f, .06f, Tile.Planks);
                S(.24f, .42f, .16f, .05f, .14f, .1f, Tile.Gold);
                S(.5f, .42f, .16f, .05f, .14f, .1f, Tile.Gold);
                S(.76f, .42f, .16f, .05f, .14f, .1f, Tile.Gold);
                break;
            case BlockType.Schoenenrek:
                S(.5f, .14f, .5f, .86f, .06f, .44f, Tile.Planks);
                S(.5f, .34f, .5f, .86f, .06f, .44f, Tile.Planks);
                S(.3f, .22f, .5f, .2f, .1f, .3f, Tile.BrickModel18);
                break;
            case BlockType.Speelgoedkist:
                S(.5f, .24f, .5f, .8f, .44f, .6f, Tile.BrickModel14);
                S(.5f, .5f, .5f, .84f, .1f, .64f, Tile.BrickModel01);
                S(.36f, .6f, .5f, .16f, .16f, .16f, Tile.BrickModel19);
                break;
            case BlockType.Muziekstandaard:
                S(.5f, .06f, .5f, .3f, .1f, .3f, Tile.BrickModel00);
                S(.5f, .4f, .5f, .06f, .6f, .06f, Tile.BrickModel00);
                S(.5f, .74f, .42f, .5f, .34f, .06f, Tile.BrickModel15);
                break;
            case BlockType.Trommeltje:
                S(.5f, .24f, .5f, .48f, .4f, .48f, Tile.BrickModel56);
                S(.5f, .46f, .5f, .52f, .06f, .52f, Tile.BrickModel15);
                break;
            case BlockType.Telescoop:
                S(.5f, .14f, .5f, .1f, .28f, .1f, Tile.BrickModel00);
                S(.34f, .2f, .34f, .06f, .36f, .06f, Tile.BrickModel00);
                S(.66f, .2f, .66f, .06f, .36f, .06f, Tile.BrickModel00);
                S(.5f, .56f, .5f, .16f, .52f, .16f, Tile.BrickModel00);
                break;
            case BlockType.Wereldbol:
                S(.5f, .1f, .5f, .26f, .16f, .26f, Tile.Planks);
                S(.5f, .46f, .5f, .5f, .5f, .5f, Tile.BrickModel04);
                break;
            case BlockType.Schoolbord:
                S(.5f, .6f, .1f, .9f, .66f, .06f, Tile.Planks);
                S(.5f, .6f, .15f, .8f, .54f, .03f, Tile.WoolWhite);
                break;
            case BlockType.Tekentafel:
                S(.5f, .44f, .5f, .8f, .07f, .56f, Tile.Planks);
                S(.22f, .2f, .3f, .07f, .4f, .07f, Tile.MahonieSide);
                S(.78f, .2f, .7f, .07f, .4f, .07f, Tile.MahonieSide);
                S(.5f, .5f, .5f, .30f, .04f, .24f, Tile.BrickModel15);
                break;
            case BlockType.Spaarpot:
                S(.5f, .28f, .5f, .5f, .44f, .4f, Tile.BrickModel13);
                S(.5f, .52f, .5f, .16f, .05f, .1f, Tile.Gold);
                break;
            case BlockType.Fotolijstje:
                S(.5f, .4f, .14f, .44f, .4f, .06f, Tile.Planks);
                S(.5f, .4f, .19f, .34f, .3f, .03f, Tile.BrickModel15);
                break;
            case BlockType.Deurbel:
                S(.5f, .62f, .1f, .22f, .22f, .08f, Tile.Gold);
                S(.5f, .62f, .16f, .1f, .1f, .04f, Tile.BrickModel15);
                break;
            case BlockType.Sleutelrek:
                S(.5f, .58f, .1f, .54f, .14f, .05f, Tile.BrickModel31);
                S(.36f, .46f, .13f, .05f, .14f, .04f, Tile.Gold);
                S(.64f, .46f, .13f, .05f, .14f, .04f, Tile.Gold);
                break;
            case BlockType.Postvakje:
                S(.5f, .44f, .14f, .56f, .3f, .14f, Tile.Planks);
                S(.5f, .58f, .2f, .3f, .1f, .04f, Tile.BrickModel15);
                break;
            case BlockType.Badeend:
                S(.5f, .14f, .5f, .34f, .24f, .42f, Tile.BrickModel14);
                S(.5f, .32f, .36f, .2f, .18f, .18f, Tile.BrickModel14);
                S(.5f, .3f, .24f, .10f, .06f, .08f, Tile.BrickModel20);
                break;
            case BlockType.Wasmand:
                S(.5f, .22f, .5f, .6f, .44f, .5f, Tile.HayTop);
                S(.5f, .46f, .5f, .5f, .1f, .4f, Tile.BrickModel15);
                break;
            case BlockType.Koffiehoek:
                S(.5f, .28f, .5f, .56f, .52f, .44f, Tile.BrickModel18);
                S(.5f, .58f, .5f, .24f, .14f, .24f, Tile.BrickModel30);
                break;
            case BlockType.Verrassingssteen:
                S(.5f, .26f, .5f, .84f, .44f, .84f, Tile.BrickModel35);
                S(.5f, .52f, .5f, .88f, .1f, .88f, Tile.WoolWhite);
                S(.5f, .44f, .06f, .2f, .14f, .06f, Tile.Gold);
                break;
            case BlockType.Troon:
                S(.5f, .3f, .5f, .68f, .14f, .68f, Tile.Gold);
                S(.5f, .38f, .5f, .54f, .06f, .54f, Tile.BrickModel01);
                S(.5f, .66f, .14f, .68f, .86f, .12f, Tile.Gold);
                S(.5f, .98f, .14f, .3f, .12f, .14f, Tile.Star);
                S(.16f, .12f, .18f, .1f, .24f, .1f, Tile.Gold);
                S(.84f, .12f, .18f, .1f, .24f, .1f, Tile.Gold);
                S(.16f, .12f, .82f, .1f, .24f, .1f, Tile.Gold);
                S(.84f, .12f, .82f, .1f, .24f, .1f, Tile.Gold);
                break;
            // BedHoofd and BedVoet are two cell models. BedHoofd adds a tall panel at z 0.08 with
            // legs near low z; BedVoet has legs near high z.
            case BlockType.BedHoofd:
                S(.5f, .24f, .52f, .96f, .34f, .94f, Tile.BrickModel13);
                S(.5f, .46f, .52f, .82f, .18f, .7f, Tile.BrickModel15);
                S(.5f, .67f, .08f, .96f, .66f, .12f, Tile.Planks);
                S(.1f, .12f, .12f, .1f, .24f, .1f, Tile.Planks);
                S(.9f, .12f, .12f, .1f, .24f, .1f, Tile.Planks);
                break;
            case BlockType.BedVoet:
                S(.5f, .24f, .5f, .96f, .34f, .98f, Tile.BrickModel13);
                S(.5f, .43f, .48f, .92f, .1f, .88f, Tile.WoolPink);
                S(.1f, .12f, .88f, .1f, .24f, .1f, Tile.Planks);
                S(.9f, .12f, .88f, .1f, .24f, .1f, Tile.Planks);
                break;
            case BlockType.Bank:
                S(.5f, .2f, .52f, .92f, .4f, .78f, Tile.Planks);
                S(.5f, .49f, .55f, .78f, .22f, .68f, Tile.BrickModel53);
                S(.5f, .76f, .2f, .92f, .48f, .16f, Tile.BrickModel53);
                S(.09f, .6f, .53f, .16f, .52f, .76f, Tile.BrickModel53);
                S(.91f, .6f, .53f, .16f, .52f, .76f, Tile.BrickModel53);
                S(.32f, .57f, .58f, .28f, .18f, .5f, Tile.BrickModel13);
                S(.68f, .57f, .58f, .28f, .18f, .5f, Tile.BrickModel04);
                break;
            // A type without a model here falls back to crossed planes at a fixed light factor of
            // 1; the local-light pass below still applies.
            default:
                EmitCross(v, idx, X, Y, Z, atlas, def);
                break;
        }
        // Local light is applied afterwards as each vertex's own shade times localLightFactor, so
        // per-face shading carries into it. At 0 the pass is skipped, and the 0 written by
        // EmitSubBox stays.
        if (localLightFactor > 0f)
            for (int i = start; i < v.Count; i++)
            {
                var vertex = v[i];
                vertex.LocalLight = vertex.Light * localLightFactor;
                v[i] = vertex;
            }
    }

    // Stem, centre, four petals and a leaf.
    static void EmitFlower(EmitFn S, Tile petalTile, Tile centerTile)
    {
        // The petals sit 0.2 out from the centre along ±x and ±z, at the centre box's height of
        // 0.65. The leaf uses the stem's tile.
        S(.5f, .3f, .5f, .08f, .5f, .08f, Tile.BrickModel02);
        S(.5f, .65f, .5f, .12f, .1f, .12f, centerTile);
        S(.3f, .65f, .5f, .12f, .1f, .12f, petalTile);
        S(.7f, .65f, .5f, .12f, .1f, .12f, petalTile);
        S(.5f, .65f, .3f, .12f, .1f, .12f, petalTile);
        S(.5f, .65f, .7f, .12f, .1f, .12f, petalTile);
        S(.3f, .40f, .5f, .10f, .04f, .12f, Tile.BrickModel02);
    }

    // Small four-legged animal.
    static void EmitMiniAnimal(EmitFn S, Tile body, Tile accent, bool hasEars)
    {
        // Ten boxes, plus two when hasEars is set; every call in EmitVoxelDecoLit passes true.
        // Only the body and accent tiles differ between animals.
        S(.35f, .08f, .4f, .08f, .16f, .08f, body);
        S(.65f, .08f, .4f, .08f, .16f, .08f, body);
        S(.35f, .08f, .6f, .08f, .16f, .08f, body);
        S(.65f, .08f, .6f, .08f, .16f, .08f, body);
        S(.5f, .26f, .5f, .28f, .22f, .36f, body);
        S(.5f, .4f, .62f, .22f, .2f, .18f, body);
        S(.5f, .3f, .3f, .08f, .08f, .1f, body);
        S(.42f, .42f, .72f, .04f, .04f, .02f, Tile.BrickModel00);
        S(.58f, .42f, .72f, .04f, .04f, .02f, Tile.BrickModel00);
        S(.5f, .36f, .72f, .04f, .04f, .02f, accent);
        if (hasEars)
        {
            S(.4f, .54f, .62f, .06f, .08f, .06f, body);
            S(.6f, .54f, .62f, .06f, .08f, .06f, body);
        }
    }

    /// <summary>
    /// The signature of the local S in EmitVoxelDecoLit. S is passed to EmitFlower and
    /// EmitMiniAnimal, so shared shapes get the block's shade and the lamp-tile swap.
    /// </summary>
    delegate void EmitFn(float cx, float cy, float cz, float sx, float sy, float sz, Tile t);

    /// <summary>
    /// Equal to 1 − 0.78, the deepest depth step, so without local light a covered block bottoms
    /// out at exactly this value.
    /// </summary>
    const float CaveBaseLight = 0.22f;   // lowest brightness of a covered block
    /// <summary>
    /// Shade factor for a column's top opaque cube and everything above it.
    /// </summary>
    const float SkyLitLight = 1.00f;

    // Per-thread scratch buffers reused between chunk builds.
    [ThreadStatic] static byte[]? _padScratch;
    /// <summary>
    /// Cleared at the start of each build, so its entries always belong to the chunk being built.
    /// </summary>
    [ThreadStatic] static List<(int x, int y, int z, float factor)>? _lightScratch;
    /// <summary>
    /// Indexed [face][y * 256 + row * 16 + cell]. The outer array always holds six grids.
    /// </summary>
    [ThreadStatic] static ulong[][]? _gridScratch;
}
