/*
 * Builds the mesh set that the browser client instances by key, so that each shape is sent once
 * rather than once per placement. Create gathers minifigure parts, Friends and body prototypes,
 * brick parts, a terrain stud, and fruit and plant meshes into one list. Each mesh is stored as a
 * flat float array through Flatten. When compactBrickColours is set, IsSwatchAlias or a per-part
 * rule can replace a colour variant with an alias record. The client then rebuilds that variant
 * from the source mesh and a tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

/// <summary>
/// A fixed-topology asset exported once for JavaScript instancing.
/// </summary>
public sealed record BrowserVisualAssets(BrowserVisualMesh[] Meshes)
{
    /// <summary>
    /// Colour variants that are exported as references to another mesh instead of their own
    /// vertices. Both the minifigure loop and the brick-part loop fill this list.
    /// </summary>
    public BrowserBrickPrototypeAlias[] BrickPrototypeAliases { get; init; } =
        Array.Empty<BrowserBrickPrototypeAlias>();

    /// <summary>
    /// The brick part ids with their allowed colour ids. This is empty when the edition does not
    /// use brick parts.
    /// </summary>
    public BrowserBrickObjectAsset[] BrickParts { get; init; } =
        Array.Empty<BrowserBrickObjectAsset>();

    /// <summary>
    /// Meshes are appended in a fixed order: minifigure hand and parts, Friends and body
    /// prototypes, terrain stud, brick parts, then fruit and plant sites. Keys are built by
    /// MinifigureMesh.AssetKey, BrickPartMeshBuilder.AssetKey, FruitKey and SiteKey.
    /// </summary>
    public static BrowserVisualAssets Create(
        TextureAtlas atlas,
        bool compactBrickColours = false)
    {
        var meshes = new List<BrowserVisualMesh>();
        var brickAliases = new List<BrowserBrickPrototypeAlias>();

        if (GameEditionRules.For(atlas.Edition).ActorStyle == ActorVisualStyle.BrickMinifigure)
        {
            var hand = MinifigureMesh.Hand(atlas);
            meshes.Add(new BrowserVisualMesh(
                "actor:minifigure-hand",
                Flatten(hand.Opaque),
                hand.OpaqueIdx.ToArray()));

            // One canonical tile per catalog colour, skipping colour id 40 and collapsing colours
            // that share a canonical tile. The first tile in this order becomes the alias source
            // for each part pass.
            var figurePartTiles = BrickPartCatalog.Colours
                .Where(c => c.LegoColourId != 40)
                .Select(c => MinifigureMesh.CanonicalTile(
                    BrickPalette.TileForColour(c.LegoColourId)))
                .Distinct()
                .ToArray();
            foreach (MinifigurePart kind in Enum.GetValues<MinifigurePart>())
            {
                foreach (bool outlined in new[] { false, true })
                {
                    if (MinifigureMesh.IsFriendsPart(kind))
                    {
                        continue;
                    }
                    // Outlined figure geometry only applies in the Parts edition; elsewhere both
                    // loop passes request the unoutlined variant under the outlined flag.
                    bool figureOutlined = atlas.Edition == WorldEdition.Parts && outlined;
                    // An outlined pass for a part that uses imported geometry is skipped entirely.
                    // That pass exports neither a mesh nor aliases.
                    if (figureOutlined && MinifigureMesh.UsesImportedGeometry(kind))
                    {
                        continue;
                    }
                    BrowserVisualMesh? source = null;
                    int sourceTile = -1;
                    // Once one tile has matched the source, every later tile in this pass is added
                    // as an alias without being built or compared.
                    bool aliasing = false;
                    foreach (Tile tile in figurePartTiles)
                    {
                        string key = MinifigureMesh.AssetKey(kind, tile, outlined, figureOutlined);
                        if (aliasing)
                        {
                            brickAliases.Add(new BrowserBrickPrototypeAlias(
                                key, source!.Key, (int)tile) { SourceTile = sourceTile });
                            continue;
                        }
                        MeshData data = MinifigureMesh.Build(
                            atlas, kind, tile, outlined, figureOutlined);
                        var mesh = new BrowserVisualMesh(
                            key,
                            Flatten(data.Opaque),
                            data.OpaqueIdx.ToArray());
                        if (source is null)
                        {
                            source = mesh;
                            sourceTile = (int)tile;
                            meshes.Add(mesh);
                        }
                        else if (compactBrickColours && IsSwatchAlias(
                            atlas, source, sourceTile, mesh, (int)tile))
                        {
                            aliasing = true;
                            brickAliases.Add(new BrowserBrickPrototypeAlias(
                                key, source.Key, (int)tile) { SourceTile = sourceTile });
                        }
                        else
                        {
                            meshes.Add(mesh);
                        }
                    }
                }
            }
        }

        // The set starts with every key exported so far, not alias keys. AddFriendsPrototype
        // builds a mesh only when its key is new, so repeated tiles or overlapping key sets yield
        // one mesh each.
        var figureKeys = new HashSet<string>(meshes.Select(m => m.Key), StringComparer.Ordinal);
        void AddFriendsPrototype(MinifigurePart kind, Tile tile)
        {
            string key = MinifigureMesh.AssetKey(kind, tile, false, true);
            if (!figureKeys.Add(key))
            {
                return;
            }
            MeshData data = MinifigureMesh.Build(atlas, kind, tile, false, true);
            meshes.Add(new BrowserVisualMesh(key, Flatten(data.Opaque), data.OpaqueIdx.ToArray()));
        }
        foreach (MinifigurePart friendsKind in Enum.GetValues<MinifigurePart>()
            .Where(MinifigureMesh.IsFriendsPart))
        {
            foreach (Tile tile in MinifigureMesh.FriendsPrototypeTiles(friendsKind))
            {
                AddFriendsPrototype(friendsKind, tile);
            }
        }
        // These four body kinds get one prototype per canonical tile, using the same colour filter
        // as the figure loop. They run whatever the actor style is.
        foreach (MinifigurePart bodyKind in new[]
        {
            MinifigurePart.Box, MinifigurePart.CostumeRound,
            MinifigurePart.Smile, MinifigurePart.Stud,
        })
        {
            foreach (Tile tile in BrickPartCatalog.Colours
                .Where(c => c.LegoColourId != 40)
                .Select(c => MinifigureMesh.CanonicalTile(
                    BrickPalette.TileForColour(c.LegoColourId)))
                .Distinct())
            {
                AddFriendsPrototype(bodyKind, tile);
            }
        }

        if (WorldEditions.UsesBrickParts(atlas.Edition))
        {
            // One terrain stud, expanded at every top anchor.
            MeshData terrain = new();
            BrickPartMeshBuilder.EmitTerrainStuds(
                terrain, atlas, Tile.BrickModel15,
                0, 0, 0, 1, 1, 1f, 0f);
            meshes.Add(new BrowserVisualMesh(
                "brick:terrain-studs",
                Flatten(terrain.Opaque), terrain.OpaqueIdx.ToArray()));
        }

        if (WorldEditions.UsesBrickParts(atlas.Edition))
        {
            foreach (BrickPartDefinition part in BrickPartCatalog.Parts)
            {
                // Lets a registered callback run between parts during this long build. Nothing
                // happens when no callback is set.
                World.LongWorkSafePoint?.Invoke();
                // Holds the key of the last opaque mesh exported for this part. In compact Parts
                // mode, every later non-40 colour becomes an alias of the first such mesh. These
                // aliases keep SourceTile at -1.
                string? paidSource = null;
                foreach (BrickPartColour colour in part.AllowedColours)
                {
                    string key = BrickPartMeshBuilder.AssetKey(part.PartId, colour.LegoColourId);
                    if (compactBrickColours && atlas.Edition == WorldEdition.Parts &&
                        colour.LegoColourId != 40 && paidSource is not null)
                    {
                        brickAliases.Add(new BrowserBrickPrototypeAlias(
                            key,
                            paidSource,
                            (int)BrickPalette.TileForColour(colour.LegoColourId)));
                        continue;
                    }
                    MeshData data = BrickPartMeshBuilder.Build(
                        atlas, part.PartId, colour.LegoColourId, true, true);
                    // Colour 40 exports the blend buffers under a separate preview key and never
                    // becomes the alias source.
                    if (colour.LegoColourId == 40)
                    {
                        meshes.Add(new BrowserVisualMesh(
                            "brick:preview:" + part.PartId + ":40", Flatten(data.Blend), data.BlendIdx.ToArray()));
                        continue;
                    }
                    // Body counts travel with the opaque mesh; only these brick-part meshes set
                    // them.
                    meshes.Add(new BrowserVisualMesh(
                        key,
                        Flatten(data.Opaque),
                        data.OpaqueIdx.ToArray())
                    {
                        BodyVertexCount = data.BodyVertexCount,
                        BodyIndexCount = data.BodyIndexCount,
                    });
                    paidSource = key;
                }
            }
        }

        // One vertex list is reused: it is cleared before each emit, and Mesh copies it out
        // through Flatten before the next clear.
        var vertices = new List<Vertex>();
        var scene = new SceneGeometryWriter(atlas, vertices);
        // Items 20 to 23 × ripe flag × LOD flag produce 16 fruit meshes, for example key
        // "fruit:21:1:0" for item 21, ripe, full detail.
        for (int itemId = 20; itemId <= 23; itemId++)
        {
            for (int state = 0; state < 2; state++)
            {
                for (int lod = 0; lod < 2; lod++)
                {
                    vertices.Clear();
                    scene.EmitFruit3D(
                        itemId, System.Numerics.Vector3.Zero, 1f,
                        state != 0, false, lod != 0);
                    meshes.Add(Mesh(FruitKey(itemId, state != 0, lod != 0), vertices));
                }
            }
        }
        // Four site blocks × two LOD levels produce eight plant meshes keyed by the block's byte
        // value.
        foreach (BlockType block in new[] { BlockType.Grass, BlockType.FlowerRed, BlockType.TallGrass, BlockType.Water })
        {
            for (int lod = 0; lod < 2; lod++)
            {
                vertices.Clear();
                scene.EmitFruitSite3D(new FruitSiteView(0, 0, 0, block), lod != 0);
                meshes.Add(Mesh(SiteKey(block, lod != 0), vertices));
            }
        }
        return new BrowserVisualAssets(meshes.ToArray())
        {
            BrickPrototypeAliases = brickAliases.ToArray(),
            BrickParts = WorldEditions.UsesBrickParts(atlas.Edition)
                ? BrickPartCatalog.Parts.Select(p => new BrowserBrickObjectAsset(
                    p.PartId,
                    p.AllowedColours.Select(c => c.LegoColourId).ToArray())).ToArray()
                : Array.Empty<BrowserBrickObjectAsset>(),
        };
    }

    /// <summary>
    /// Decides whether candidate equals source except that its colour swatch points at another
    /// atlas tile. Index arrays must match exactly, and vertex arrays must have the same length, a
    /// whole number of strides. A vertex counts as coloured when its swatch coordinate is the
    /// centre of the source tile. For atlas vertices (non-zero rect width or height) that
    /// coordinate is rect X,Y at offsets 6 and 7; otherwise it is UV at offsets 3 and 4. Coloured
    /// vertices must carry the centre of the candidate tile instead.
    /// </summary>
    public static bool IsSwatchAlias(
        TextureAtlas atlas,
        BrowserVisualMesh source,
        int sourceTile,
        BrowserVisualMesh candidate,
        int tile)
    {
        float[] a = source.Vertices;
        float[] b = candidate.Vertices;
        if (a.Length != b.Length || a.Length % BrowserChunkMesh.VertexComponents != 0 ||
            !source.Indices.AsSpan().SequenceEqual(candidate.Indices))
        {
            return false;
        }
        atlas.GetUV((Tile)sourceTile, out float sourceU0, out float sourceV0,
            out float sourceU1, out float sourceV1);
        // Example: a source tile spanning U 0.25 to 0.5 gives expectedU 0.375. A candidate tile
        // spanning 0.5 to 0.75 gives colourU 0.625, so a coloured vertex at U 0.375 must read
        // 0.625 in the candidate.
        float expectedU = (sourceU0 + sourceU1) * 0.5f;
        float expectedV = (sourceV0 + sourceV1) * 0.5f;
        atlas.GetUV((Tile)tile, out float u0, out float v0, out float u1, out float v1);
        float colourU = (u0 + u1) * 0.5f;
        float colourV = (v0 + v1) * 0.5f;
        for (int v = 0; v < a.Length; v += BrowserChunkMesh.VertexComponents)
        {
            bool atlasVertex = a[v + 8] != 0f || a[v + 9] != 0f;
            bool coloured = atlasVertex
                ? a[v + 6] == expectedU && a[v + 7] == expectedV
                : a[v + 3] == expectedU && a[v + 4] == expectedV;
            for (int f = 0; f < BrowserChunkMesh.VertexComponents; f++)
            {
                float expected = a[v + f];
                if (coloured)
                {
                    if (f == (atlasVertex ? 6 : 3)) expected = colourU;
                    else if (f == (atlasVertex ? 7 : 4)) expected = colourV;
                }
                // Bit patterns are compared rather than float values, so 0 and -0 count as
                // different. Identical NaN bits count as equal.
                if (BitConverter.SingleToInt32Bits(expected) !=
                    BitConverter.SingleToInt32Bits(b[v + f]))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The ripe flag and the LOD flag are each written as 0 or 1.
    /// </summary>
    internal static string FruitKey(int item, bool ripe, bool lod) =>
        $"fruit:{item}:{(ripe ? 1 : 0)}:{(lod ? 1 : 0)}";

    internal static string SiteKey(BlockType block, bool lod) =>
        $"plant:{(byte)block}:{(lod ? 1 : 0)}";

    /// <summary>
    /// Uses identity indices 0..n-1, so every emitted vertex is used once in order.
    /// </summary>
    internal static BrowserVisualMesh Mesh(string key, List<Vertex> vertices) => new(
        key,
        Flatten(vertices),
        Enumerable.Range(0, vertices.Count).Select(i => (uint)i).ToArray());

    /// <summary>
    /// Writes offsets 0 to 10 of each stride: position, UV, light, atlas rect X/Y/Z/W, and local
    /// light. This is the layout IsSwatchAlias reads.
    /// </summary>
    internal static float[] Flatten(List<Vertex> vertices)
    {
        var values = new float[vertices.Count * BrowserChunkMesh.VertexComponents];
        for (int i = 0; i < vertices.Count; i++)
        {
            Vertex v = vertices[i];
            int o = i * BrowserChunkMesh.VertexComponents;
            values[o] = v.Pos.X;
            values[o + 1] = v.Pos.Y;
            values[o + 2] = v.Pos.Z;
            values[o + 3] = v.UV.X;
            values[o + 4] = v.UV.Y;
            values[o + 5] = v.Light;
            values[o + 6] = v.AtlasRect.X;
            values[o + 7] = v.AtlasRect.Y;
            values[o + 8] = v.AtlasRect.Z;
            values[o + 9] = v.AtlasRect.W;
            values[o + 10] = v.LocalLight;
        }
        return values;
    }

    /// <summary>
    /// Returns twelve floats: a 3×3 rotation about Y scaled uniformly, then the translation. For
    /// example, yaw 0 and scale 2 give 2 on the diagonal, zeros elsewhere, then the position.
    /// </summary>
    internal static float[] Transform(
        System.Numerics.Vector3 position, float scale = 1f, float yaw = 0f)
    {
        float cosY = MathF.Cos(yaw) * scale;
        float sinY = MathF.Sin(yaw) * scale;
        return new float[]
        {
            cosY, 0f, -sinY,
            0f, scale, 0f,
            sinY, 0f, cosY,
            position.X, position.Y, position.Z,
        };
    }
}

/// <summary>
/// One brick part id with the Lego colour ids it may be placed in, copied from the catalog.
/// </summary>
public sealed record BrowserBrickObjectAsset(
    string PartId,
    int[] Colours);

/// <summary>
/// A colour swatch exported as a reference to the mesh under SourceKey,
/// recoloured to Tile, instead of as a mesh of its own.
/// </summary>
public sealed record BrowserBrickPrototypeAlias(
    string Key,
    string SourceKey,
    int Tile)
{
    /// <summary>
    /// This is -1 for brick-part aliases. Minifigure aliases set it to the tile of their source
    /// mesh.
    /// </summary>
    public int SourceTile { get; init; } = -1;
}
