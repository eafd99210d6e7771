/*
 * Builds rotated brick part placements on a stud grid for small props such as bollards and
 * pillars. The builders pass offsets to Place, which rotates them by the stamp's turn around its
 * origin and appends the result to the caller's list.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>Tree species.</summary>
    public enum TreeKind { Round, Birch, Blossom, Autumn, Poplar, Fir, Palm, Fruit, Willow, Bush,
        Acacia, BlackTrunkOak, CherryBlossom, Hero, LeafOak, LightWood, Maple, Stilted, Weeping }

    private delegate void TreeEmit(string id, int colour, double x, double y, double z, double yaw);

    /// <summary>Places parts relative to a turned origin on the stud grid.</summary>
    private sealed partial class PartStamp
    {
        internal void Place(List<BrickPartPlacement> list, string id, int colour, int dx, int dy, int dz, int partTurn = 0, bool solid = true)
        {
            var part = BrickPartCatalog.GetPart(id);
            // An odd partTurn swaps the footprint, so a part turned once spans StudZ studs in X
            // and StudX in Z.
            var width = (partTurn & 1) == 0 ? part.StudX : part.StudZ;
            var depth = (partTurn & 1) == 0 ? part.StudZ : part.StudX;
            // Offsets rotate in quarter turns, and subtracting width or depth keeps the part's
            // corner anchored; for example, with turn 1, dx 1, dz 0 and depth 1, the offset
            // becomes (-1, 1).
            var (ox, oz) = turn switch
            {
                1 => (-dz - depth, dx),
                2 => (-dx - width, -dz - depth),
                3 => (dz, -dx - width),
                _ => (dx, dz),
            };
            // The part's own turn and the stamp's turn add modulo 4 into the final rotation.
            list.Add(new BrickPartPlacement(0L, id, BrickPalette.ResolveColour(part, colour, true), sx + ox, plate + dy, sz + oz, (partTurn + turn) & 3, 0) { Collidable = solid });
        }

        internal void AddBollard(List<BrickPartPlacement> list, int colour)
        {
            var cap = colour == 23 ? "3024" : "6141";
            // With v 2, i&1 and i>>1 place four caps at (0,0), (1,0), (0,1) and (1,1) over one
            // base.
            if (v == 2)
            {
                Place(list, "3022", 28, 0, 0, 0, 0, false);
                for (var i = 0; i < 4; i++)
                    Place(list, cap, colour, i & 1, 1, i >> 1, 0, false);
                return;
            }

            Place(list, "3062b", 28, 0, 0, 0, 0, false);
            Place(list, cap, colour, 0, 3, 0, 0, false);
            if (v == 1)
            {
                Place(list, "3062b", 28, 1, 0, 1, 0, false);
                Place(list, cap, colour, 1, 3, 1, 0, false);
            }
        }

        internal void AddPillars(List<BrickPartPlacement> list, int colour)
        {
            // Each layer stands 3 units high, so the topper at layers*3 sits on the highest layer.
            var layers = v == 0 ? 1 : 2;
            for (var i = 0; i < layers; i++)
            {
                Place(list, "3005", colour, 0, i * 3, 0);
                Place(list, "3005", colour, 3, i * 3, 0);
            }

            // With v 2, bricks at x 1 and 2 fill the bottom layer between the posts.
            if (v == 2)
            {
                Place(list, "3005", colour, 1, 0, 0);
                Place(list, "3005", colour, 2, 0, 0);
            }

            Place(list, "3010", colour, 0, layers * 3, 0);
        }
    }
}
