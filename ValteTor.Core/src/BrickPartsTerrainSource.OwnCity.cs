namespace ValteTor.Core;

/// <summary>The land of a world's own city, laid in bricks one own-city cell (2x2 blocks) at a time.</summary>
public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The own city's land parts of one parts chunk: each cell gets a side wall reaching below its
    /// lowest neighbour, a top in its ground's part and colour, and a water surface where the
    /// water stands above the ground. Forest, scenery and roads are appended by the caller.
    /// </summary>
    private List<BrickPartPlacement> GenerateOwnCity(int chunkX, int chunkZ)
    {
        var city = _ownCity!;
        var parts = new List<BrickPartPlacement>(64 * 8);
        int originX = chunkX * BrickPartWorld.ChunkStuds, originZ = chunkZ * BrickPartWorld.ChunkStuds;
        for (int px = originX; px < originX + BrickPartWorld.ChunkStuds; px += 4)
        for (int pz = originZ; pz < originZ + BrickPartWorld.ChunkStuds; pz += 4)
        {
            // Four studs are two blocks, which is one own-city cell.
            int x = px / 2, z = pz / 2;
            var cell = city.Cell(x, z);
            int top = (cell.Height + 1) * 5;
            if (top < 10) continue;
            int lowest = Math.Min(
                Math.Min(city.Cell(x - 2, z).Height, city.Cell(x + 2, z).Height),
                Math.Min(city.Cell(x, z - 2).Height, city.Cell(x, z + 2).Height));
            // Brick rows are 3 plates tall, as in the published land: at least 3, more to reach
            // below the lowest neighbour's top, at most 20.
            int riseBlocks = Math.Clamp((top - 1 - ((lowest + 1) * 5 - 9) + 2) / 3, 3, 20);
            int wall = LayoutColour(BrickPartCatalog.GetPart("3001"), OwnCityWallColour(cell.Ground));
            for (int riseBlock = 1; riseBlock <= riseBlocks; riseBlock++)
                for (int lz = 0; lz < 2; lz++)
                    parts.Add(new(0, "3001", wall, px, top - 1 - riseBlock * 3, pz + lz * 2));

            string topPart = CityGrounds.TopPart(cell.Ground);
            int colour = LayoutColour(BrickPartCatalog.GetPart(topPart), CityGrounds.TopColour(cell.Ground));
            if (topPart == "3031")
                parts.Add(new(0, topPart, colour, px, top - 1, pz));
            else
                for (int lx = 0; lx < 2; lx++)
                for (int lz = 0; lz < 2; lz++)
                    parts.Add(new(0, topPart, colour, px + lx * 2, top - 1, pz + lz * 2));

            if (cell.Water > cell.Height)
            {
                // The water's surface plate sits in the top plate of the water level's block, the
                // same place the published land lays its sea (174 for level 34).
                int surface = (cell.Water + 1) * 5 - 1;
                for (int lx = 0; lx < 2; lx++)
                for (int lz = 0; lz < 2; lz++)
                    parts.Add(new(0, "3022", 23, px + lx * 2, surface, pz + lz * 2) { Collidable = false });
            }
        }
        return parts;
    }

    /// <summary>The side wall under a ground: earth under green, the ground's own far colour otherwise.</summary>
    private static int OwnCityWallColour(global::ValteTor.Core.CityGround ground) => ground switch
    {
        global::ValteTor.Core.CityGround.Grass or global::ValteTor.Core.CityGround.DarkGrass or global::ValteTor.Core.CityGround.Earth => Bark,
        _ => CityGrounds.FarColour(ground),
    };
}
