namespace ValteTor.Core;

/// <summary>
/// Brick trees: one builder lays every kind from round bricks, leaves, dishes and cones, and the
/// site, chunk and prop placements hand it their own way of putting a part down.
/// </summary>
public sealed partial class BrickPartsTerrainSource
{
    /// <summary>How far a tree's crown reaches from its trunk, in blocks.</summary>
    private static double CrownRadius(in TreeSpec spec) => spec.Kind switch
    {
        TreeKind.Poplar or TreeKind.Bush => 1.5,
        TreeKind.Fir => 1.5 + spec.Size * 0.5,
        TreeKind.Palm or TreeKind.Acacia or TreeKind.Weeping or TreeKind.Willow => 3,
        _ => 2 + spec.Size * 0.5,
    };

    private static int CrownColour(in TreeSpec spec, uint seed) => spec.Green switch
    {
        0 => 28,
        1 => 37,
        2 => 141,
        _ => spec.Kind switch
        {
            TreeKind.Autumn => (seed & 1) == 0 ? 106 : 24,
            TreeKind.Maple => (seed & 1) == 0 ? 21 : 106,
            TreeKind.Blossom or TreeKind.CherryBlossom => 222,
            TreeKind.Birch or TreeKind.LightWood or TreeKind.Poplar => spec.Lush ? 37 : 119,
            TreeKind.Fir => 28,
            _ => spec.Lush ? 37 : 28,
        },
    };

    private static int TrunkColour(TreeKind kind) => kind switch
    {
        TreeKind.Birch => 1,
        TreeKind.LightWood => 5,
        TreeKind.BlackTrunkOak => 26,
        _ => Bark,
    };

    /// <summary>
    /// Lays one tree with its foot at (x, y, z) in blocks: a trunk of round bricks, a crown shaped
    /// by its kind and size, snow on top when it has any, and a planter ring on hard ground.
    /// </summary>
    private static void GrowTree(TreeEmit emit, TreeSpec spec, double x, double y, double z)
    {
        uint seed = spec.Seed;
        int size = Math.Max(0, spec.Size);
        int crown = CrownColour(spec, seed), trunk = TrunkColour(spec.Kind);
        if (spec.HardSurface) emit("4032a", 194, x, y, z, 0);
        if (spec.Kind == TreeKind.Bush)
        {
            // A low cluster of leaves round a single stem.
            emit("3062b", trunk, x, y, z, 0);
            for (int i = 0; i < 4; i++)
                emit("2423", i % 2 == 0 ? crown : 141, x + Math.Cos(i * Math.PI / 2) * .6, y + .4 + (i & 1) * .2, z + Math.Sin(i * Math.PI / 2) * .6, i * 90);
            emit("6141", crown, x, y + .8, z, 0);
            return;
        }
        int height = spec.Kind switch
        {
            TreeKind.Palm => 7 + size * 2,
            TreeKind.Poplar => 3 + size,
            TreeKind.Fir => 2 + size,
            TreeKind.Stilted => 5 + size,
            _ => 3 + size + spec.Upright,
        };
        string stem = spec.Kind is TreeKind.Palm or TreeKind.Poplar ? "3062b" : "3941";
        for (int i = 0; i < height; i++)
            emit(stem, trunk, x + (spec.Kind == TreeKind.Palm ? Math.Sin(i * .4) * .15 : 0), y + i * .6, z, 0);
        double top = y + height * .6;
        switch (spec.Kind)
        {
            case TreeKind.Fir:
            {
                // Stacked cones, one fewer for every layer the tree is held back.
                int tiers = Math.Max(1, 3 + size - spec.Defer);
                for (int t = 0; t < tiers; t++)
                    emit("3942c", crown, x, top - .6 + t * 1.2, z, 0);
                emit("4589", crown, x, top - .6 + tiers * 1.2, z, 0);
                top += tiers * 1.2;
                break;
            }
            case TreeKind.Palm:
                for (int i = 0; i < 6; i++)
                    emit("2417", crown, x + Math.Cos(i * Math.PI / 3) * 1.5, top + (i & 1) * .2, z + Math.Sin(i * Math.PI / 3) * 1.5, i * 60);
                break;
            case TreeKind.Poplar:
                for (int i = 0; i < 3 + size; i++)
                    emit("3941", crown, x, top + i * .6, z, 0);
                emit("4589", crown, x, top + (3 + size) * .6, z, 0);
                top += (3 + size) * .6;
                break;
            case TreeKind.Willow or TreeKind.Weeping:
                // Leaves hang from a wide dish.
                emit("3960", crown, x, top, z, 0);
                for (int i = 0; i < 8; i++)
                    emit("2417", crown, x + Math.Cos(i * Math.PI / 4) * 2.2, top - .8 - (i & 1) * .4, z + Math.Sin(i * Math.PI / 4) * 2.2, i * 45);
                break;
            case TreeKind.Acacia:
                emit("3960", crown, x, top, z, 0);
                emit("3960", crown, x + 1.2, top + .2, z - .6, 0);
                emit("3960", crown, x - 1.2, top + .2, z + .6, 0);
                break;
            default:
            {
                // A round crown: a ring of large leaves, a smaller ring of plant leaves above and
                // dishes on top; fruit trees carry red fruit among the leaves.
                double reach = CrownRadius(spec) - .5;
                for (int i = 0; i < 8; i++)
                    emit("2417", crown, x + Math.Cos(i * Math.PI / 4) * reach, top + (i & 1) * .2, z + Math.Sin(i * Math.PI / 4) * reach, i * 45);
                for (int i = 0; i < 6; i++)
                    emit("2423", (seed >> i & 1) == 0 ? crown : 141, x + Math.Cos(i * Math.PI / 3 + .25) * reach * .55, top + .6 + (i & 1) * .2, z + Math.Sin(i * Math.PI / 3 + .25) * reach * .55, i * 60 + 15);
                emit("3960", crown, x, top + 1.2, z, 0);
                if (spec.Kind == TreeKind.Fruit)
                {
                    // One fruit tree in three (by its mix) carries oranges, the others apples.
                    int fruit = TreeMix(seed, 5) % 3 == 2 ? 106 : 21;
                    for (int i = 0; i < 4; i++)
                        emit("6141", fruit, x + Math.Cos(i * Math.PI / 2 + .8) * reach * .8, top + .4, z + Math.Sin(i * Math.PI / 2 + .8) * reach * .8, 0);
                }
                else if (spec.Kind is TreeKind.Blossom or TreeKind.CherryBlossom)
                {
                    if (TreeMix(seed, 1) % 3 == 0)
                    {
                        // The star variant: a five-pointed ring of white flowers round the top dish.
                        for (int i = 0; i < 5; i++)
                            emit("6141", 1, x + Math.Cos(i * Math.PI * 2 / 5) * reach * .45, top + 1.4, z + Math.Sin(i * Math.PI * 2 / 5) * reach * .45, 0);
                    }
                    else
                    {
                        // Loose pale blossoms scattered through the outer leaves.
                        for (int i = 0; i < 6; i++)
                            emit("6141", 9, x + Math.Cos(i * Math.PI / 3 + .5) * reach * .9, top + .4 + (i & 1) * .2, z + Math.Sin(i * Math.PI / 3 + .5) * reach * .9, 0);
                    }
                }
                top += 1.4;
                break;
            }
        }
        if (spec.Snow > 0)
        {
            emit("4032a", 1, x, top, z, 0);
            if (spec.Snow > 1) emit("6141", 1, x, top + .2, z, 0);
        }
    }

    /// <summary>A tree on an attraction site, at site-local blocks; its Z nudges it within a row.</summary>
    private void PlantTree(WorldAttractionSite s, double x, double y, double z, TreeSpec spec) =>
        GrowTree((id, colour, ex, ey, ez, yaw) => Centred(s, id, colour, ex, ey, ez, 0, yaw), spec, x, y, z + spec.Z);

    /// <summary>A tree standing on the ground of the stud column (sx, sz), kept to one chunk.</summary>
    private void PlantTree(List<BrickPartPlacement> result, int chunkX, int chunkZ, int sx, int sz, TreeSpec spec)
    {
        int plate = (SurfaceBlock(sx >> 1, sz >> 1) + 1) * 5;
        GrowTree(result, chunkX, chunkZ, sx, plate, sz, spec);
    }

    /// <summary>Lays a tree at a stud column and plate; parts that fall outside the chunk are left out.</summary>
    private static void GrowTree(List<BrickPartPlacement> result, int chunkX, int chunkZ, int sx, int plateY, int sz, TreeSpec spec)
    {
        var stamp = new PropStamp { parts = new List<BrickPartPlacement>() };
        GrowTree(new TreeEmit(stamp.EmitTreePart), spec, sx * BrickPartCatalog.WorldUnitsPerStud, plateY * BrickPartCatalog.WorldUnitsPerPlate, sz * BrickPartCatalog.WorldUnitsPerStud);
        foreach (var part in stamp.parts)
            if (BrickPartWorld.ChunkOfStud(part.StudX) == chunkX && BrickPartWorld.ChunkOfStud(part.StudZ) == chunkZ)
                result.Add(part);
    }

    /// <summary>
    /// Where a tree must stand so its whole crown stays inside the chunk: the spot moved in from
    /// the chunk's edges by the crown, or null when the crown is wider than a chunk.
    /// </summary>
    private static (int X, int Z)? FitTree(int chunkX, int chunkZ, int x, int z, TreeSpec spec)
    {
        int reach = (int)Math.Ceiling(CrownRadius(spec) * 2) + 1;
        if (reach * 2 >= BrickPartWorld.ChunkStuds) return null;
        int x0 = chunkX * BrickPartWorld.ChunkStuds, z0 = chunkZ * BrickPartWorld.ChunkStuds;
        return (Math.Clamp(x, x0 + reach, x0 + 31 - reach), Math.Clamp(z, z0 + reach, z0 + 31 - reach));
    }
}
