/*
 * Maps a contiguous range of Tile values to packed 0xRRGGBB colours in Colours and back. A tile's
 * numeric offset from FirstModelTile is its index into the array. RgbForTile reads the colour by
 * that offset, and TileForRgb picks the nearest colour and adds the offset back. Reordering or
 * inserting entries therefore changes the colour of every later tile.
 */
using System.Collections.Frozen;

namespace ValteTor.Core;

/// <summary>
/// BrickModel placement palette: the 57 vanilla LDraw solid colors. Index order is
/// load-bearing, because each entry's index is added to the first model tile id to
/// give the BrickModel block tile for that colour.
///
/// IDs are LDraw colour codes.
/// </summary>
public static class BrickModelPalette
{
    /// <summary>
    /// Entry i of Colours belongs to tile FirstModelTile + i, so tile 177 is entry 0 and tile 180
    /// is entry 3.
    /// </summary>
    private const int FirstModelTile = 177;

    public static bool IsModelTile(Tile tile)
    {
        // The upper bound is exclusive and comes from the array length, so adding an entry extends
        // the tile range by one.
        return (int)tile >= FirstModelTile && (int)tile < FirstModelTile + Colours.Length;
    }

    public static int RgbForTile(Tile tile)
    {
        // There is no range check here: a tile outside the model range gives an index outside the
        // array, and the array access throws IndexOutOfRangeException, so check IsModelTile first.
        return Colours[(int)tile - FirstModelTile].rgb;
    }

    /// <summary>Returns the model tile whose colour is nearest to <paramref name="rgb"/>.</summary>
    public static Tile TileForRgb(int rgb)
    {
        // The first entry always beats int.MaxValue, so the result is always a tile in the model
        // range.
        int bestIndex = 0;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < Colours.Length; i++)
        {
            int candidate = Colours[i].rgb;
            // Channels are unpacked by shifting and masking. For 0xFF0000 against Red (0xB40000),
            // dr is 255 - 180 = 75, dg and db are 0, and the distance is 5625.
            int dr = (rgb >> 16) - (candidate >> 16);
            int dg = ((rgb >> 8) & 255) - ((candidate >> 8) & 255);
            int db = (rgb & 255) - (candidate & 255);
            int distance = dr * dr + dg * dg + db * db;
            // The comparison is strict, so on a tie the earlier entry wins and array order settles
            // equal distances.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }
        // This reverses the offset used by RgbForTile, so an exact colour match returns its own
        // tile unless an earlier entry has the same rgb.
        return (Tile)(FirstModelTile + bestIndex);
    }

    // (id, english_name, rgb).
    public static readonly (int id, string name, int rgb)[] Colours =
    {
        (0, "Black", 1780276), (1, "Blue", 1989288), (2, "Green", 34091),
        (3, "Dark_Turquoise", 433567), (4, "Red", 11796480), (5, "Dark_Pink", 13841821),
        (6, "Brown", 5518116), (7, "Light_Grey", 9081485), (8, "Dark_Grey", 5527893),
        (9, "Light_Blue", 9948121), (10, "Bright_Green", 5811009), (11, "Light_Turquoise", 43684),
        (12, "Salmon", 15756641), (13, "Pink", 16165307), (14, "Yellow", 16435210),
        (15, "White", 16053492), (17, "Light_Green", 11393448), (18, "Light_Yellow", 16766591),
        (19, "Tan", 14137996), (22, "Purple", 6758273), (25, "Orange", 14055715),
        (26, "Magenta", 9445238), (27, "Lime", 10865176), (28, "Dark_Tan", 9010530),
        (29, "Bright_Pink", 16752333), (30, "Medium_Lavender", 10514105), (31, "Lavender", 13477086),
        (68, "Very_Light_Orange", 16630659),
        (69, "Bright_Reddish_Lilac", 9048744),
        (70, "Reddish_Brown", 6238473),
        (71, "Light_Bluish_Grey", 9868950),
        (72, "Dark_Bluish_Grey", 6579300),
        (73, "Medium_Blue", 7575240),
        (74, "Medium_Green", 8373365),
        (77, "Light_Pink", 16698575),
        (78, "Light_Nougat", 16763285),
        (84, "Medium_Nougat", 11173205),
        (85, "Medium_Lilac", 4463249),
        (86, "Light_Brown", 8084801),
        (92, "Nougat", 12288090),
        (100, "Light_Salmon", 16365477),
        (110, "Violet", 2508442),
        (115, "Medium_Lime", 12047397),
        (118, "Aqua", 10278604),
        (120, "Light_Lime", 14609042),
        (125, "Spud_Orange", 16361335),
        (151, "Very_Light_Bluish_Grey", 13158600),
        (191, "Bright_Light_Orange", 16559104),
        (212, "Bright_Light_Blue", 10339319),
        (216, "Rust", 8858391),
        (226, "Bright_Light_Yellow", 16772204),
        (232, "Sky_Blue", 7850456),
        (272, "Dark_Blue", 1651290),
        (288, "Dark_Green", 17690),
        (308, "Dark_Brown", 3481856),
        (313, "Maersk_Blue", 11262463),
        (320, "Dark_Red", 7471122),
        (321, "Dark_Azure", 4627395),
        (322, "Medium_Azure", 6865890),
        (323, "Light_Aqua", 13890282),
        (326, "Yellowish_Green", 14875034),
        (330, "Olive_Green", 7829326),
        (335, "Sand_Red", 8937566),
        (351, "Medium_Dark_Pink", 16221617),
        (353, "Coral", 16739703),
        (366, "Earth_Orange", 14183724),
        (373, "Sand_Purple", 7693693),
        (378, "Sand_Green", 7376508),
        (379, "Sand_Blue", 7373210),
        (450, "Fabuland_Brown", 13793092),
        (462, "Medium_Orange", 16090660),
        (484, "Dark_Orange", 9523228),
        (503, "Very_Light_Grey", 12367013),
    };
}
