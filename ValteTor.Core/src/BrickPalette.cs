/*
 * Turns game tiles into integer brick colour ids and back, and fits a colour to what a brick part
 * allows. MapTile works out each tile's colour once into a table at type load, so ColourForTile is
 * an array lookup. TileForColour and TerrainTile turn an id back into a tile. ResolveColour
 * compares catalogue RGB values to pick an allowed colour.
 */
namespace ValteTor.Core;

public static class BrickPalette
{
    /// <summary>
    /// Holds one MapTile result per tile value from 0 to Tile.Count - 1. ColourForTile casts to
    /// uint, so a negative or out-of-range tile gets 1 instead of throwing.
    /// </summary>
    private static readonly int[] TileColours = BuildTileColours();
    private static int[] BuildTileColours() { var values = new int[(int)Tile.Count]; for (int i = 0; i < values.Length; i++) values[i] = MapTile((Tile)i); return values; }

    /// <summary>Approximate Studio colour for a nearby terrain colour. Unmatched terrain defaults to white.</summary>
    public static int ColourForTile(Tile tile) => (uint)(int)tile < TileColours.Length ? TileColours[(int)tile] : 1;

    /// <summary>
    /// Tiles for ids 37 and 119, which only TileForColour uses, looked up from these RGB values.
    /// </summary>
    private static readonly Tile BrightGreenTile = global::ValteTor.Core.BrickModelPalette.TileForRgb(0x58AB41);
    private static readonly Tile LimeTile = global::ValteTor.Core.BrickModelPalette.TileForRgb(0xA5CA18);

    /// <summary>
    /// Rules run top to bottom and the first match wins: the named tiles come first, then
    /// case-sensitive tests on the enum name. A name containing both "Green" and "Blue" therefore
    /// gets 28, and anything unmatched gets 1.
    /// </summary>
    private static int MapTile(Tile tile)
    {
        if (tile == Tile.BrickLightPurple) return 222;
        if (tile == Tile.BrickMediumLavender) return 324;
        if (tile == Tile.BrickMediumAzure) return 322;
        if (tile == Tile.BrickGlass) return 40;
        if (tile == Tile.BrickEarthGreen) return 141;
        if (tile == Tile.BrickDarkStone) return 199;
        if (tile == Tile.BrickEarthBlue) return 140;
        if (tile == Tile.BrickOrange) return 106;
        if (tile == Tile.BrickTeal) return 107;
        if (tile == Tile.BrickDarkRed) return 154;
        if (tile == Tile.BrickDarkBrown) return 308;
        if (tile == Tile.BrickPink) return 9;
        if (tile == Tile.LampTile) return 26;
        if (tile == Tile.LampAanTile) return 24;
        if (tile == Tile.SchakelaarTile) return 21;
        if (tile == Tile.SchakelaarAanTile) return 28;
        string n = tile.ToString();
        if (n is "GrassTop" or "GrassSide" or "Leaves" or "Moss" or "TallGrass" or "Sapling" || n.Contains("Green") || n.Contains("Bamboe")) return 28;
        if (n is "Water" or "Ice" || n.Contains("Blue") || n.Contains("Diamond")) return 23;
        if (n is "Dirt" or "Chocolate" or "LogTop" or "LogSide" or "Planks" || n.Contains("Kist") || n.Contains("Mahonie") || n.Contains("Spar")) return 192;
        if (n is "Sand" or "Path" or "Zandsteen" or "Kurk") return 5;
        if (n is "Slate" or "BomTile" || n.Contains("Black")) return 26;
        if (n is "Stone" or "Cobble" or "StoneBricks" or "Gravel" or "Graniet" or "Klei") return 194;
        if (n.Contains("Red") || n.Contains("Ruby") || n is "Bricks" or "Terracotta" or "AardbeiTop" or "AardbeiSide") return 21;
        if (n.Contains("Yellow") || n.Contains("Gold") || n.Contains("Pumpkin") || n is "Star" or "Lantern" or "Koper") return 24;
        return 1;
    }

    /// <summary>
    /// Many-to-one as an inverse: Dirt gives 192, which comes back as Chocolate. LampTile and Slate
    /// both give 26, which comes back as Slate. Any unlisted id, 1 included, gives WoolWhite.
    /// </summary>
    public static Tile TileForColour(int colour) => colour switch
    {
        5 => Tile.Sand, 21 => Tile.WoolRed, 23 => Tile.WoolBlue, 24 => Tile.WoolYellow, 26 => Tile.Slate, 28 => Tile.WoolGreen,
        192 => Tile.Chocolate, 194 => Tile.StoneBricks, 222 => Tile.BrickLightPurple, 324 => Tile.BrickMediumLavender, 322 => Tile.BrickMediumAzure,
        40 => Tile.BrickGlass, 141 => Tile.BrickEarthGreen, 199 => Tile.BrickDarkStone, 140 => Tile.BrickEarthBlue, 106 => Tile.BrickOrange,
        107 => Tile.BrickTeal, 154 => Tile.BrickDarkRed, 308 => Tile.BrickDarkBrown, 9 => Tile.BrickPink, 37 => BrightGreenTile, 119 => LimeTile, _ => Tile.WoolWhite,
    };

    /// <summary>Properly approximates the source block instead of giving every imported terrain cell the same plastic top tile.</summary>
    public static Tile TerrainTile(Tile source, int face)
    {
        int colour = ColourForTile(source);
        // Other faces use a side tile for the eight shared ids. Dirt is 192, so face 0 gives
        // Chocolate and face 3 gives LogSide. Brick-only ids such as 106, and the default 1, give
        // SnowSide on those faces.
        if (face < 2) return TileForColour(colour);
        return colour switch { 5 => Tile.Path, 21 => Tile.Bricks, 23 => Tile.Water, 24 => Tile.Gold, 26 => Tile.BomTile, 28 => Tile.GrassSide, 192 => Tile.LogSide, 194 => Tile.Cobble, _ => Tile.SnowSide };
    }

    /// <summary>The requested colour when that part can legally use it, otherwise the nearest allowed colour.</summary>
    public static int ResolveColour(BrickPartDefinition part, int requested) => ResolveColour(part, requested, true);

    /// <summary>When <paramref name="scenery"/> is false, scenery colours are skipped if the part also allows non-scenery ones.</summary>
    public static int ResolveColour(BrickPartDefinition part, int requested, bool scenery)
    {
        IReadOnlyList<BrickPartColour> allowed = part.AllowedColours;
        // Scenery colours drop out only when scenery is false and a non-scenery colour exists; if
        // all allowed colours are scenery, all stay eligible.
        bool needsNonScenery = !scenery && allowed.Any(c => !c.Scenery);
        for (int i = 0; i < allowed.Count; i++)
            if (allowed[i].LegoColourId == requested && (!needsNonScenery || !allowed[i].Scenery)) return requested;
        // The nearest eligible colour by squared 0xRRGGBB distance wins: 0x102030 against 0x122030
        // gives dr = -2 and distance 4. Strict < keeps the first of equal candidates, and with no
        // eligible colour the result stays 1.
        int rgb = BrickPartCatalog.GetColour(requested).Rgb24;
        int best = 1, bestDistance = int.MaxValue;
        foreach (BrickPartColour colour in part.AllowedColours)
        {
            if (needsNonScenery && colour.Scenery) continue;
            int other = BrickPartCatalog.GetColour(colour.LegoColourId).Rgb24;
            int dr = (rgb >> 16) - (other >> 16), dg = ((rgb >> 8) & 0xff) - ((other >> 8) & 0xff), db = (rgb & 0xff) - (other & 0xff);
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance) { bestDistance = distance; best = colour.LegoColourId; }
        }
        return best;
    }
}
