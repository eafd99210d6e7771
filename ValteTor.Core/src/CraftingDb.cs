/*
 * Converts placed block types into inventory items and supplies a display name and icon tile for
 * each item in two arrays.
 */
namespace ValteTor.Core {
public static class CraftingDb {
    /// <summary>
    /// Several blocks collapse into one item, such as any stone variant into Steen or any flower
    /// into Bloem. Block types not listed return null.
    /// </summary>
    public static Item? FromBlock(BlockType b) => b switch {
        BlockType.OakLog => Item.Hout,
        BlockType.Stone or BlockType.Cobblestone or BlockType.StoneBricks => Item.Steen,
        BlockType.Sand => Item.Zand,
        BlockType.Dirt or BlockType.Path => Item.Aarde,
        BlockType.Grass => Item.Gras,
        BlockType.Leaves => Item.Blad,
        BlockType.Hay => Item.Hooi,
        BlockType.Pumpkin => Item.Pompoen,
        BlockType.Cake => Item.Taart,
        BlockType.FlowerRed or BlockType.FlowerYellow or BlockType.FlowerBlue or BlockType.FlowerPink or BlockType.TallGrass or BlockType.ButterflyBush => Item.Bloem,
        BlockType.Diamond => Item.Diamant,
        BlockType.Emerald => Item.Smaragd,
        BlockType.Ruby => Item.Robijn,
        BlockType.Gold => Item.Goud,
        BlockType.Ice => Item.IJsschilfer,
        BlockType.Snow => Item.Sneeuwbal,
        BlockType.Glass => Item.Glas,
        BlockType.Bricks => Item.Baksteen,
        BlockType.Marble => Item.Marmer,
        BlockType.OakPlanks or BlockType.Bookshelf => Item.Plank,
        _ => null
    };

    /// <summary>
    /// Both arrays hold 24 entries and line up position by position; the first twenty follow the
    /// order of the items in FromBlock.
    /// </summary>
    public static readonly string[] ItemNames = {
        "Hout", "Steen", "Zand", "Aarde", "Gras", "Blad", "Hooi", "Pompoen",
        "Taart", "Bloem", "Diamant", "Smaragd", "Robijn", "Goud", "IJsschilfer", "Sneeuwbal",
        "Glas", "Baksteen", "Marmer", "Plank", "Appel", "Watermeloen", "Sinaasappel", "Aardbei"
    };

    public static readonly Tile[] ItemIcons = {
        Tile.LogSide, Tile.Stone, Tile.Sand, Tile.Dirt, Tile.GrassTop, Tile.Leaves,
        Tile.HayTop, Tile.PumpkinSide, Tile.CakeTop, Tile.FlowerRed, Tile.Diamond,
        Tile.Emerald, Tile.Ruby, Tile.Gold, Tile.Ice, Tile.SnowTop, Tile.Glass,
        Tile.Bricks, Tile.Marble, Tile.Planks, Tile.Appel, Tile.WatermelonTop,
        Tile.Sinaasappel, Tile.AardbeiTop
    };
}
}
