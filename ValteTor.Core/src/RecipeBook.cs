namespace ValteTor.Core;

/// <summary>
/// Every combination of two of the twenty workbench materials is one recipe. A recipe's index is
/// the place of its unordered pair in the upper triangle of the 20 × 20 table, and the item it
/// makes has id 1000 plus that index.
/// </summary>
public static class RecipeBook
{
    public const int MaterialCount = 20;
    public const int CraftedIdBase = 1000;

    /// <summary>
    /// Named combinations; every other pair gets a compound of its two material names.
    /// </summary>
    private static readonly (Item A, Item B, string Name)[] Named =
    [
        (Item.Plank, Item.Plank, "Tafel"),
        (Item.Hout, Item.Plank, "Stoel"),
        (Item.Hout, Item.Hout, "Kruk"),
        (Item.Steen, Item.Plank, "Kast"),
        (Item.Steen, Item.Baksteen, "Oven"),
        (Item.Goud, Item.Plank, "Muziekdoos"),
        (Item.Hooi, Item.Plank, "Bed"),
        (Item.Zand, Item.Plank, "Bank"),
        (Item.Diamant, Item.Goud, "Troon"),
        (Item.Hout, Item.Hooi, "Schommelstoel"),
        (Item.Hooi, Item.Hooi, "Zitzak"),
        (Item.Blad, Item.Plank, "Picknicktafel"),
        (Item.Goud, Item.Glas, "Kroonluchter"),
        (Item.Glas, Item.Plank, "Vloerlamp"),
        (Item.Steen, Item.Glas, "Nachtlampje"),
        (Item.Hout, Item.Steen, "Vuurkorf"),
        (Item.IJsschilfer, Item.Glas, "Koelkast"),
        (Item.Baksteen, Item.Plank, "Fornuis"),
        (Item.Glas, Item.Glas, "Aquarium"),
        (Item.Marmer, Item.Marmer, "Fontein"),
        (Item.Aarde, Item.Plank, "Plantenbak"),
        (Item.Aarde, Item.Bloem, "Moestuinbak"),
        (Item.Hooi, Item.Pompoen, "Vogelverschrikker"),
        (Item.Hout, Item.Blad, "Vogelhuisje"),
        (Item.Marmer, Item.Plank, "Schoolbord"),
        (Item.Glas, Item.Marmer, "Spiegel"),
        (Item.Bloem, Item.Plank, "Schilderij"),
        (Item.Hout, Item.Goud, "Staandeklok"),
        (Item.Robijn, Item.Goud, "Sterrentrofee"),
        (Item.Diamant, Item.Smaragd, "Regenboogkristal"),
        (Item.Bloem, Item.Goud, "Feestlampion"),
        (Item.Taart, Item.Plank, "Koffiehoek"),
        (Item.Zand, Item.Hout, "Zandbak"),
        (Item.Hout, Item.Sneeuwbal, "Schommel"),
        (Item.Bloem, Item.Marmer, "Vogelbadje"),
        (Item.Hout, Item.Baksteen, "Barbecue"),
        (Item.Glas, Item.Diamant, "Telescoop"),
        (Item.Zand, Item.Zand, "Zandkasteel"),
        (Item.Sneeuwbal, Item.Sneeuwbal, "Sneeuwpop"),
        (Item.Bloem, Item.Bloem, "Boeket"),
        (Item.Pompoen, Item.Taart, "Pompoentaart"),
        (Item.Taart, Item.Bloem, "Bloementaart"),
        (Item.Gras, Item.Gras, "Grasmat"),
        (Item.Blad, Item.Blad, "Bladerhoop"),
        (Item.Aarde, Item.Aarde, "Modderbal"),
        (Item.Steen, Item.Steen, "Muurtje"),
        (Item.IJsschilfer, Item.IJsschilfer, "IJsblok"),
        (Item.Diamant, Item.Diamant, "Fonkelster"),
        (Item.Baksteen, Item.Baksteen, "Schoorsteen"),
        (Item.Taart, Item.Taart, "Feesttaart"),
        (Item.Pompoen, Item.Pompoen, "Pompoenlantaarn"),
        (Item.Goud, Item.Goud, "Goudstaaf"),
    ];

    /// <summary>
    /// Names of all 210 recipes, by recipe index.
    /// </summary>
    public static readonly string[] CraftedNames = BuildNames();

    private static string[] BuildNames()
    {
        var names = new string[MaterialCount * (MaterialCount + 1) / 2];
        for (int a = 0; a < MaterialCount; a++)
            for (int b = a; b < MaterialCount; b++)
                names[PairIndex((Item)a, (Item)b)] = a == b
                    ? "Dubbel" + CraftingDb.ItemNames[a].ToLowerInvariant()
                    : CraftingDb.ItemNames[a] + CraftingDb.ItemNames[b].ToLowerInvariant();
        foreach (var (first, second, name) in Named)
            names[PairIndex(first, second)] = name;
        return names;
    }

    /// <summary>
    /// The recipe index of two materials in either order, or -1 when either is not a material.
    /// </summary>
    public static int PairIndex(Item a, Item b)
    {
        int low = Math.Min((int)a, (int)b), high = Math.Max((int)a, (int)b);
        if (low < 0 || high >= MaterialCount) return -1;
        return low * (2 * MaterialCount - low + 1) / 2 + (high - low);
    }

    /// <summary>
    /// The two materials of a recipe index, the lower one first.
    /// </summary>
    public static bool IngredientsOf(int recipe, out Item first, out Item second)
    {
        first = second = default;
        if (recipe < 0 || recipe >= CraftedNames.Length) return false;
        int low = 0;
        while (recipe >= MaterialCount - low) { recipe -= MaterialCount - low; low++; }
        first = (Item)low;
        second = (Item)(low + recipe);
        return true;
    }

    /// <summary>
    /// The name of a crafted item id, or an empty string for any other id.
    /// </summary>
    public static string NameOf(int craftId)
    {
        int recipe = craftId - CraftedIdBase;
        return recipe >= 0 && recipe < CraftedNames.Length ? CraftedNames[recipe] : "";
    }

    /// <summary>
    /// A placeable item shows the block it places; any other crafted item shows its second
    /// material.
    /// </summary>
    public static Tile IconOf(int craftId)
    {
        if (Simulation.CraftedPlaceBlock(craftId) is { } block) return BlockRegistry.Get(block).Side;
        return IngredientsOf(craftId - CraftedIdBase, out _, out Item second) ? CraftingDb.ItemIcons[(int)second] : Tile.Planks;
    }
}
