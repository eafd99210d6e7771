namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The parts of one city prop as they are laid: its stud origin, plate, quarter turn and
    /// variant, and the list the parts go to.
    /// </summary>
    private sealed class PropStamp
    {
        public List<BrickPartPlacement> parts = null!;
        public int plate, sx, sz, turn, v;

        /// <summary>A tree part at world block coordinates, centred on its footprint; trees are not solid.</summary>
        internal void EmitTreePart(string id, int colour, double x, double y, double z, double yaw)
        {
            var part = BrickPartCatalog.GetPart(id);
            int turns = (int)Math.Round(yaw / 90.0) & 3;
            int width = (turns & 1) == 0 ? part.StudX : part.StudZ, depth = (turns & 1) == 0 ? part.StudZ : part.StudX;
            parts.Add(new BrickPartPlacement(0L, id, BrickPalette.ResolveColour(part, colour, true),
                (int)Math.Round(x * 2 - width * 0.5), (int)Math.Round(y * 5), (int)Math.Round(z * 2 - depth * 0.5), turns)
            { Collidable = false });
        }

        /// <summary>A part at stud and plate offsets from the prop's origin, turned with the prop.</summary>
        internal void Place(List<BrickPartPlacement> list, string id, int colour, int dx, int dy, int dz, int partTurn, bool solid)
        {
            var part = BrickPartCatalog.GetPart(id);
            var width = (partTurn & 1) == 0 ? part.StudX : part.StudZ;
            var depth = (partTurn & 1) == 0 ? part.StudZ : part.StudX;
            var (ox, oz) = turn switch
            {
                1 => (-dz - depth, dx),
                2 => (-dx - width, -dz - depth),
                3 => (dz, -dx - width),
                _ => (dx, dz),
            };
            list.Add(new BrickPartPlacement(0L, id, BrickPalette.ResolveColour(part, colour, true), sx + ox, plate + dy, sz + oz, (partTurn + turn) & 3)
            { Collidable = solid });
        }

        /// <summary>A flower: a green stem with a leaf and a round head in its colour.</summary>
        internal void AddFlower(List<BrickPartPlacement> list, int colour)
        {
            Place(list, "3062b", 28, 0, 0, 0, 0, false);
            Place(list, "2423", 37, -1, 1, -1, v & 3, false);
            Place(list, "6141", colour, 0, 3, 0, 0, false);
        }

        /// <summary>A fence length: two posts carrying a rail across them.</summary>
        internal void AddFence(List<BrickPartPlacement> list, int colour)
        {
            Place(list, "3062b", colour, 0, 0, 0, 0, true);
            Place(list, "3062b", colour, 5, 0, 0, 0, true);
            Place(list, "3710", colour, 0, 3, 0, 0, true);
            Place(list, "3623", colour, 3, 4, 0, 0, true);
        }
    }
}
