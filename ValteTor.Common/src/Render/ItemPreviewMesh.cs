/*
 * Builds a standalone preview mesh for the selected placeable. Blocks that are not build plans go
 * to the chunk mesher's item preview. Build plans get a slate footing, sandstone strips and a box
 * showing the item icon. Animals are rebuilt from their model boxes, centred and scaled to the
 * unit cube; anything else yields an empty mesh.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// Preview models for the selected item. Build plans show a footing with strips and the item's icon;
/// animals are drawn from their model boxes, scaled to fit the unit cube.
public static class ItemPreviewMesh
{
    public static bool IsBuildPlan(Placeable selected) =>
        selected.IsStructure || selected.IsDevice || (selected.IsBlock && FruitLogistics.IsAnchor(selected.Block));

    public static MeshData Build(Placeable selected, TextureAtlas atlas)
    {
        // Anchor blocks count as build plans, so they fall through to the writer.
        if (!IsBuildPlan(selected) && selected.IsBlock)
            return ChunkMesher.BuildItemPreview(selected.Block, atlas);

        var vertices = new List<Vertex>();
        var writer = new SceneGeometryWriter(atlas, vertices, null, null);
        void Strip(float x, float z, float sx, float sz) =>
            writer.Box(new(x, .321f, z), new(sx, .018f, sz), Tile.Zandsteen, 1f, 0f);

        if (IsBuildPlan(selected))
        {
            // The footing's top is at 0.31. The 0.018-thick strips centred at 0.321 rest on it,
            // and so does the icon box, 0.21 tall and centred at 0.415.
            writer.Box(new(.5f, .28f, .5f), new(1f, .06f, .84f), Tile.Slate, 1f, 0f);
            Strip(.35f, .21f, .48f, .025f);
            Strip(.35f, .79f, .48f, .025f);
            Strip(.12f, .5f, .025f, .6f);
            Strip(.58f, .5f, .025f, .6f);
            Strip(.35f, .5f, .025f, .58f);
            Strip(.35f, .5f, .46f, .025f);
            writer.Box(new(.795f, .415f, .49f), new(.23f, .21f, .3f), selected.Icon, 1f, 0f);
        }
        else if (selected.IsAnimal && selected.AnimalModel?.Boxes?.Length > 0)
        {
            var boxes = selected.AnimalModel.Boxes;
            Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
            foreach (var box in boxes) { min = Vector3.Min(min, box.Min); max = Vector3.Max(max, box.Max); }
            var size = max - min;
            // One uniform scale keeps proportions: extents 2 × 1 × 0.5 give scale 2, so the model
            // spans x 0 to 1 and y 0.25 to 0.75.
            float scale = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
            // Infinite or near-zero extents return an empty mesh rather than being divided by.
            if (!float.IsFinite(scale) || scale <= .0001f) return new();
            var offset = (min + max) * .5f;
            foreach (var box in boxes)
            {
                var a = (box.Min - offset) / scale + new Vector3(.5f);
                var b = (box.Max - offset) / scale + new Vector3(.5f);
                writer.Box((a + b) * .5f, b - a, box.Tile, 1f, 0f);
            }
        }
        var mesh = new MeshData { MaxY = 1 };
        mesh.Opaque.AddRange(vertices);
        // Indices run 0 to count − 1 in order, so vertices are used in the order the writer
        // produced them.
        mesh.OpaqueIdx.AddRange(Enumerable.Range(0, vertices.Count).Select(i => (uint)i));
        return mesh;
    }
}
