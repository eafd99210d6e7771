
/*
 * Builds one fixed table of block definitions, indexed by the numeric value of BlockType, and
 * answers lookups about a type's definition, render kind and solidity from it. A static
 * constructor fills the table once through Add, which also appends qualifying types to the public
 * Hotbar list in the order they are added. AddFurniture and Uit are shorthand wrappers over Add.
 * Uit derives a definition from one already added, so its calls must come after the calls that add
 * their source types. A final pass gives every unfilled slot a default definition, so lookups
 * below BlockType.Count never yield null.
 */
namespace ValteTor.Core;

public static class BlockRegistry
{
    /// <summary>
    /// Derives the definition for a switched-off variant from its lit counterpart. It keeps the lit
    /// block's render kind, Solid and Selectable, appends " UIT" to the name, and passes 0 and
    /// false for the last two constructor arguments. Get(on) must already return a real definition,
    /// so each call must come after the Add for on. Before that the slot is null, and reading
    /// lit.Name throws a NullReferenceException.
    /// </summary>
    static void Uit(BlockType off, BlockType on)
    {
        BlockDef lit = Get(on);
        // Gloeiblok, Lantern and Feestlampion switch all three faces to Tile.LampTile. Every other
        // lit type keeps its own top, side and bottom tiles; for example, KroonluchterUit keeps
        // the Tile.Gold that AddFurniture gave Kroonluchter.
        Add(new BlockDef(off, lit.Name + " UIT", lit.Render, on is BlockType.Gloeiblok or BlockType.Lantern or BlockType.Feestlampion ? Tile.LampTile : lit.Top,
            on is BlockType.Gloeiblok or BlockType.Lantern or BlockType.Feestlampion ? Tile.LampTile : lit.Side,
            on is BlockType.Gloeiblok or BlockType.Lantern or BlockType.Feestlampion ? Tile.LampTile : lit.Bottom,
            lit.Solid, lit.Selectable, 0, false));
    }

    /// <summary>
    /// Holds one slot per BlockType value below Count, read and written by casting the type to
    /// byte. A type whose value is at or above Count throws IndexOutOfRangeException. Slots stay
    /// null until Add or the closing fill loop in the static constructor sets them.
    /// </summary>
    static readonly BlockDef[] Defs = new BlockDef[(int)BlockType.Count];
    /// <summary>
    /// Public and mutable. Add appends in call order, so the sequence of calls in the static
    /// constructor is the hotbar order. Reading this field runs the static constructor first, so
    /// the list is filled before any caller sees it.
    /// </summary>
    public static readonly List<BlockType> Hotbar = new();

    /// <summary>
    /// Registers a definition under its own type. A second Add for the same type replaces the table
    /// entry. If InHotbar is set, it also appends the type to Hotbar again, leaving two entries for
    /// it.
    /// </summary>
    static void Add(BlockDef d)
    {
        Defs[(byte)d.Type] = d;
        // Hotbar membership depends only on the definition's InHotbar. The closing fill loop
        // writes Defs directly, so the types it fills never reach Hotbar.
        if (d.InHotbar) Hotbar.Add(d.Type);
    }

    /// <summary>
    /// Returns whatever the slot holds. Once the static constructor has finished, the fill loop has
    /// covered every empty slot, so this is never null for types below Count.
    /// </summary>
    public static BlockDef Get(BlockType t) => Defs[(byte)t];
    /// <summary>
    /// Reads the same entry as Get. For a type no Add registered, the fill loop's definition
    /// answers false here and RenderKind.Air from Kind.
    /// </summary>
    public static bool IsSolid(BlockType t) => Defs[(byte)t].Solid;
    /// <summary>
    /// Compares only against BlockType.Air, not the render kind. DeurOpen and CircuitDevice are
    /// registered with RenderKind.Air, so Kind returns Air for them while this returns false.
    /// </summary>
    public static bool IsAir(BlockType t) => t == BlockType.Air;
    public static RenderKind Kind(BlockType t) => Defs[(byte)t].Render;

    /// <summary>
    /// True only for Cube-rendered types that CakeEating.IsCake does not report. The Cake5 to Cake1
    /// and fruit-cake entries are all registered as RenderKind.Cube, so any of them that IsCake
    /// reports is kept out by the second test alone.
    /// </summary>
    public static bool IsOpaqueCube(BlockType t) => Defs[(byte)t].Render == RenderKind.Cube && !CakeEating.IsCake(t);

    /// <summary>
    /// Runs once, before the first use of any static member, Hotbar included. The order of the Add
    /// calls matters in two ways: it fixes the Hotbar order, and the Uit calls near the end read
    /// definitions added earlier.
    /// </summary>
    static BlockRegistry()
    {
        // Air goes in first with RenderKind.Air, both flags false and Stone on every face. The
        // face tiles here only fill the constructor's arguments.
        Add(new BlockDef(BlockType.Air, "Air", RenderKind.Air, Tile.Stone, Tile.Stone, Tile.Stone, false, false, 0, false));
        Add(BlockDef.Column(BlockType.Grass, "Grass", Tile.GrassTop, Tile.GrassSide, Tile.Dirt));
        Add(BlockDef.Cube(BlockType.Dirt, "Dirt", Tile.Dirt));
        Add(BlockDef.Cube(BlockType.Stone, "Stone", Tile.Stone));
        Add(BlockDef.Cube(BlockType.Cobblestone, "Cobblestone", Tile.Cobble));
        Add(BlockDef.Cube(BlockType.Sand, "Sand", Tile.Sand));
        Add(BlockDef.Column(BlockType.Snow, "Snow", Tile.SnowTop, Tile.SnowSide, Tile.Dirt));
        Add(BlockDef.Cube(BlockType.Ice, "Ice", Tile.Ice));
        // Water uses the full ten-argument form: Transparent render, Solid and Selectable both
        // false, 0, and true as the last argument.
        Add(new BlockDef(BlockType.Water, "Water", RenderKind.Transparent, Tile.Water, Tile.Water, Tile.Water, false, false, 0, true));
        Add(BlockDef.Column(BlockType.OakLog, "Oak Log", Tile.LogTop, Tile.LogSide, Tile.LogTop));
        Add(BlockDef.Cube(BlockType.OakPlanks, "Oak Planks", Tile.Planks));
        // Leaves, Glass, Cloud and several Cross entries below pass only seven arguments. The last
        // three constructor parameters therefore take their default values.
        Add(new BlockDef(BlockType.Leaves, "Leaves", RenderKind.Transparent, Tile.Leaves, Tile.Leaves, Tile.Leaves, true, true));
        Add(new BlockDef(BlockType.Glass, "Glass", RenderKind.Transparent, Tile.Glass, Tile.Glass, Tile.Glass, true, true));
        Add(BlockDef.Cube(BlockType.Bricks, "Bricks", Tile.Bricks));
        Add(BlockDef.Column(BlockType.Bookshelf, "Bookshelf", Tile.Planks, Tile.Bookshelf, Tile.Planks));
        Add(BlockDef.Cube(BlockType.StoneBricks, "Stone Bricks", Tile.StoneBricks));
        Add(BlockDef.Cube(BlockType.Marble, "Marble", Tile.Marble));
        Add(BlockDef.Cube(BlockType.WoolWhite, "White Wool", Tile.WoolWhite));
        Add(BlockDef.Cube(BlockType.WoolRed, "Red Wool", Tile.WoolRed));
        Add(BlockDef.Cube(BlockType.WoolOrange, "Orange Wool", Tile.WoolOrange));
        Add(BlockDef.Cube(BlockType.WoolYellow, "Yellow Wool", Tile.WoolYellow));
        Add(BlockDef.Cube(BlockType.WoolGreen, "Green Wool", Tile.WoolGreen));
        Add(BlockDef.Cube(BlockType.WoolBlue, "Blue Wool", Tile.WoolBlue));
        Add(BlockDef.Cube(BlockType.WoolPurple, "Purple Wool", Tile.WoolPurple));
        Add(BlockDef.Cube(BlockType.WoolPink, "Pink Wool", Tile.WoolPink));
        Add(BlockDef.Cube(BlockType.Gold, "Gold Block", Tile.Gold));
        Add(BlockDef.Cube(BlockType.Diamond, "Diamond Block", Tile.Diamond));
        Add(BlockDef.Cube(BlockType.Emerald, "Emerald Block", Tile.Emerald));
        Add(BlockDef.Cube(BlockType.Ruby, "Ruby Block", Tile.Ruby));
        Add(BlockDef.Cube(BlockType.Rainbow, "Rainbow Block", Tile.Rainbow, 6));
        Add(new BlockDef(BlockType.Cloud, "Cloud", RenderKind.Transparent, Tile.Cloud, Tile.Cloud, Tile.Cloud, true, true));
        Add(BlockDef.Cube(BlockType.CandyRed, "Peppermint", Tile.CandyRed));
        Add(BlockDef.Cube(BlockType.CandyBlue, "Blue Candy", Tile.CandyBlue));
        Add(BlockDef.Cube(BlockType.Chocolate, "Chocolate", Tile.Chocolate));
        // Cake itself is registered with Column here, while its partly eaten forms Cake5 to Cake1
        // are added near the end as Cube entries.
        Add(BlockDef.Column(BlockType.Cake, "Cake", Tile.CakeTop, Tile.CakeSide, Tile.CakeSide));
        Add(BlockDef.Column(BlockType.Pumpkin, "Happy Pumpkin", Tile.PumpkinTop, Tile.PumpkinSide, Tile.PumpkinTop));
        Add(BlockDef.Column(BlockType.Hay, "Hay Bale", Tile.HayTop, Tile.HaySide, Tile.HayTop));
        Add(BlockDef.Cube(BlockType.Path, "Path", Tile.Path));
        // Lantern and Gloeiblok are lit sources that the Uit calls near the end read. Moving these
        // lines after those calls would make Uit throw.
        Add(BlockDef.Cube(BlockType.Lantern, "Lantaarn (schakelbaar)", Tile.Lantern, 14));
        Add(BlockDef.Cube(BlockType.Gloeiblok, "Lichtblok (schakelbaar)", Tile.LampAanTile, 15));
        Add(BlockDef.Cube(BlockType.GiftBox, "Gift Box", Tile.GiftBox));
        Add(BlockDef.Column(BlockType.Watermelon, "Watermeloen", Tile.WatermelonTop, Tile.WatermelonSide, Tile.WatermelonSide));
        Add(BlockDef.Cube(BlockType.Strandbal, "Strandbal", Tile.BeachBall));
        Add(BlockDef.Column(BlockType.Aardbei, "Aardbei", Tile.AardbeiTop, Tile.AardbeiSide, Tile.AardbeiSide));
        Add(BlockDef.Cube(BlockType.Honingraat, "Honingraat", Tile.Honeycomb));
        Add(BlockDef.Cube(BlockType.Kaas, "Kaas", Tile.Cheese));
        Add(BlockDef.Column(BlockType.Donut, "Donut", Tile.DonutTop, Tile.DonutSide, Tile.DonutSide));
        Add(BlockDef.Cube(BlockType.Koekje, "Koekje", Tile.Cookie));
        Add(BlockDef.Column(BlockType.Bouwblok, "Bouwblok", Tile.BouwblokTop, Tile.BouwblokSide, Tile.BouwblokSide));
        Add(BlockDef.Cube(BlockType.Amethyst, "Amethyst Block", Tile.Amethyst));
        Add(BlockDef.Cube(BlockType.Mos, "Mos", Tile.Moss));
        Add(BlockDef.Cube(BlockType.Parel, "Parel", Tile.Pearl));
        Add(BlockDef.Cube(BlockType.Grind, "Grind", Tile.Gravel));
        Add(BlockDef.Cube(BlockType.Leisteen, "Leisteen", Tile.Slate));
        Add(BlockDef.Column(BlockType.Bamboe, "Bamboe", Tile.BamboeTop, Tile.BamboeSide, Tile.BamboeTop));
        Add(BlockDef.Cube(BlockType.Terracotta, "Terracotta", Tile.Terracotta));
        Add(BlockDef.Cube(BlockType.Stroopwafel, "Stroopwafel", Tile.Stroopwafel));
        Add(BlockDef.Column(BlockType.Berken, "Berken", Tile.BerkenTop, Tile.BerkenSide, Tile.BerkenTop));
        Add(BlockDef.Cube(BlockType.Mozaiek, "Mozaiek", Tile.Mozaiek));
        Add(BlockDef.Cube(BlockType.Koper, "Koper", Tile.Koper));
        Add(BlockDef.Cube(BlockType.Graniet, "Graniet", Tile.Graniet));
        Add(BlockDef.Column(BlockType.Spar, "Spar", Tile.SparTop, Tile.SparSide, Tile.SparTop));
        Add(BlockDef.Column(BlockType.Cupcake, "Cupcake", Tile.CupcakeTop, Tile.CupcakeSide, Tile.CupcakeSide));
        Add(BlockDef.Cube(BlockType.Klei, "Klei", Tile.Klei));
        Add(BlockDef.Cube(BlockType.Kurk, "Kurk", Tile.Kurk));
        Add(BlockDef.Column(BlockType.Mahonie, "Mahonie", Tile.MahonieTop, Tile.MahonieSide, Tile.MahonieTop));
        Add(BlockDef.Column(BlockType.Wilg, "Wilg", Tile.WilgTop, Tile.WilgSide, Tile.WilgTop));
        Add(BlockDef.Cube(BlockType.Suikerspin, "Suikerspin", Tile.Suikerspin));
        Add(BlockDef.Cube(BlockType.Popcorn, "Popcorn", Tile.Popcorn));
        Add(BlockDef.Cube(BlockType.Sinaasappel, "Sinaasappel", Tile.Sinaasappel));
        Add(BlockDef.Cube(BlockType.Citroen, "Citroen", Tile.Citroen));
        Add(BlockDef.Cube(BlockType.Druiven, "Druiven", Tile.Druiven));
        Add(BlockDef.Cube(BlockType.Zandsteen, "Zandsteen", Tile.Zandsteen));
        Add(BlockDef.Cube(BlockType.Sterrenhemel, "Sterrenhemel", Tile.Sterrenhemel));
        Add(BlockDef.Cube(BlockType.Confetti, "Confetti", Tile.Confetti));
        Add(BlockDef.Cube(BlockType.Koraal, "Koraal", Tile.Koraal));
        Add(BlockDef.Cube(BlockType.Saffier, "Saffier", Tile.Saffier));
        Add(BlockDef.Cube(BlockType.Appel, "Appel", Tile.Appel));
        Add(BlockDef.Cube(BlockType.Maan, "Maan", Tile.Maan));
        Add(BlockDef.Cube(BlockType.Schaakbord, "Schaakbord", Tile.Schaakbord));
        Add(BlockDef.Cube(BlockType.Limoen, "Limoen", Tile.Limoen));
        Add(BlockDef.Cube(BlockType.Zon, "Zon", Tile.Zon));
        Add(BlockDef.Cube(BlockType.Gouderts, "Gouderts", Tile.Gouderts));
        Add(BlockDef.Column(BlockType.Ananas, "Ananas", Tile.AnanasTop, Tile.AnanasSide, Tile.AnanasSide));
        Add(BlockDef.Cube(BlockType.Kiwi, "Kiwi", Tile.Kiwi));
        Add(BlockDef.Cube(BlockType.Hartjes, "Hartjes", Tile.Hartjes));
        Add(BlockDef.Cube(BlockType.Dobbelsteen, "Dobbelsteen", Tile.Dobbelsteen));
        Add(BlockDef.Cube(BlockType.Maiskolf, "Maiskolf", Tile.Maiskolf));
        Add(BlockDef.Cube(BlockType.Snoepstaaf, "Snoepstaaf", Tile.Snoepstaaf));
        Add(BlockDef.Cube(BlockType.Boomschijf, "Boomschijf", Tile.Boomschijf));
        Add(BlockDef.Column(BlockType.Wortel, "Wortel", Tile.WortelTop, Tile.WortelSide, Tile.WortelSide));
        Add(BlockDef.Cube(BlockType.Harlekijn, "Harlekijn", Tile.Harlekijn));

        Add(BlockDef.Cube(BlockType.Cactus, "Cactus", Tile.Cactus));
        // Knop and KnopIngedrukt share the same Cross render and false/true flags. Only the tile,
        // the ninth argument (0 versus 3) and the last argument (true versus false) differ.
        Add(new BlockDef(BlockType.Knop, "Drukknop", RenderKind.Cross, Tile.SchakelaarTile, Tile.SchakelaarTile, Tile.SchakelaarTile, false, true, 0, true));
        Add(new BlockDef(BlockType.KnopIngedrukt, "Drukknop (ingedrukt)", RenderKind.Cross, Tile.SchakelaarAanTile, Tile.SchakelaarAanTile, Tile.SchakelaarAanTile, false, true, 3, false));
        Add(new BlockDef(BlockType.Luik, "Luik", RenderKind.Cross, Tile.Planks, Tile.Planks, Tile.Planks));
        Add(new BlockDef(BlockType.LuikOpen, "Luik (open)", RenderKind.Cross, Tile.Planks, Tile.Planks, Tile.Planks, false, true, 0, false));
        Add(new BlockDef(BlockType.Stoel, "Stoel", RenderKind.Cross, Tile.Planks, Tile.Planks, Tile.Planks, false, true, 0, true));
        Add(new BlockDef(BlockType.Tafel, "Tafel", RenderKind.Cross, Tile.Planks, Tile.Planks, Tile.Planks));
        Add(new BlockDef(BlockType.Kast, "Opbergkast", RenderKind.Cross, Tile.KistSide, Tile.KistSide, Tile.KistSide));
        Add(new BlockDef(BlockType.Oven, "Oven", RenderKind.Cross, Tile.StoneBricks, Tile.StoneBricks, Tile.StoneBricks));
        Add(new BlockDef(BlockType.OvenAan, "Oven (aan)", RenderKind.Cross, Tile.LampAanTile, Tile.LampAanTile, Tile.LampAanTile, true, true, 12, false));
        Add(new BlockDef(BlockType.Muziekdoos, "Muziekdoos", RenderKind.Cross, Tile.NotepadCTile, Tile.NotepadCTile, Tile.NotepadCTile, true, true, 2, true));
        Add(new BlockDef(BlockType.BedHoofd, "Bed (hoofdeind)", RenderKind.Cross, Tile.WoolPink, Tile.WoolPink, Tile.WoolPink, true, true, 0, false));
        Add(new BlockDef(BlockType.BedVoet, "Bed (voeteneind)", RenderKind.Cross, Tile.WoolPink, Tile.WoolPink, Tile.WoolPink, true, true, 0, false));
        Add(new BlockDef(BlockType.Bank, "Bank", RenderKind.Cross, Tile.WoolPurple, Tile.WoolPurple, Tile.WoolPurple));
        Add(BlockDef.Cross(BlockType.FlowerRed, "Red Tulip", Tile.FlowerRed));
        Add(BlockDef.Cross(BlockType.FlowerYellow, "Yellow Daisy", Tile.FlowerYellow));
        Add(BlockDef.Cross(BlockType.FlowerBlue, "Bluebell", Tile.FlowerBlue));
        Add(BlockDef.Cross(BlockType.FlowerPink, "Pink Blossom", Tile.FlowerPink));
        Add(BlockDef.Cross(BlockType.MushroomRed, "Toadstool", Tile.MushroomRed));
        Add(BlockDef.Cross(BlockType.TallGrass, "Tall Grass", Tile.TallGrass));
        Add(BlockDef.Cross(BlockType.Sapling, "Sapling", Tile.Sapling));
        Add(BlockDef.Cross(BlockType.Lollipop, "Lollipop", Tile.Lollipop));
        Add(BlockDef.Cross(BlockType.CandyCane, "Candy Cane", Tile.CandyCane));
        Add(BlockDef.Cross(BlockType.Star, "Star", Tile.Star, 10));
        Add(BlockDef.Cross(BlockType.Unicorn, "Unicorn", Tile.Unicorn, 4));
        Add(BlockDef.Cross(BlockType.Balloon, "Balloon", Tile.Balloon));
        Add(BlockDef.Cross(BlockType.ButterflyBush, "Butterfly Bush", Tile.ButterflyBush));
        Add(BlockDef.Cross(BlockType.Bunny, "Bunny", Tile.Bunny));
        Add(BlockDef.Cross(BlockType.Cat, "Cat", Tile.Cat));
        Add(BlockDef.Cross(BlockType.Puppy, "Puppy", Tile.Puppy));
        Add(BlockDef.Cross(BlockType.Penguin, "Penguin", Tile.Penguin));
        Add(BlockDef.Cross(BlockType.Snowman, "Snowman", Tile.Snowman));
        Add(BlockDef.Cross(BlockType.Bird, "Bird", Tile.Bird));
        Add(BlockDef.Cross(BlockType.TeddyBear, "Teddy Bear", Tile.TeddyBear));
        Add(new BlockDef(BlockType.Sign, "Sign", RenderKind.Cross, Tile.Sign, Tile.Sign, Tile.Sign, false, true, 0, true));

        Add(BlockDef.Column(BlockType.Werkbank, "Werkbank", Tile.WerkbankTop, Tile.WerkbankSide, Tile.Planks));
        Add(new BlockDef(BlockType.Kist, "Kist", RenderKind.Cross, Tile.KistTop, Tile.KistSide, Tile.KistSide));
        Add(BlockDef.Cube(BlockType.Bom, "Bom", Tile.BomTile));
        Add(new BlockDef(BlockType.BomBrandend, "Bom (brandend)", RenderKind.Cube, Tile.BomBrandendTile, Tile.BomBrandendTile, Tile.BomBrandendTile, true, true, 8, false));
        Add(BlockDef.Cube(BlockType.Schakelaar, "Schakelaar", Tile.SchakelaarTile));
        Add(new BlockDef(BlockType.SchakelaarAan, "Schakelaar AAN", RenderKind.Cube, Tile.SchakelaarAanTile, Tile.SchakelaarAanTile, Tile.SchakelaarAanTile, true, true, 4, false));
        Add(BlockDef.Cube(BlockType.Lamp, "Schakelbare lamp", Tile.LampTile));
        Add(new BlockDef(BlockType.LampAan, "Lamp AAN", RenderKind.Cube, Tile.LampAanTile, Tile.LampAanTile, Tile.LampAanTile, true, true, 15, false));
        // Nachtsensor and Knippertimer reuse the Maan and Harlekijn tiles, so they look the same
        // as those blocks. Only the type, the name and the fourth factory argument set them apart.
        Add(BlockDef.Cube(BlockType.Nachtsensor, "Nacht-sensor", Tile.Maan, 4));
        Add(BlockDef.Cube(BlockType.Knippertimer, "Knipper-timer", Tile.Harlekijn, 4));
        Add(BlockDef.Column(BlockType.Bouwer, "Bouwer (machine)", Tile.WerkbankTop, Tile.WerkbankSide, Tile.WerkbankTop, 3));
        Add(BlockDef.Cube(BlockType.Sloper, "Sloper (machine)", Tile.Cobble, 3));
        Add(BlockDef.Cube(BlockType.Vertrager, "Vertrager (machine)", Tile.Ice, 3));
        Add(new BlockDef(BlockType.Sterrentrofee, "Sterrentrofee", RenderKind.Cube, Tile.Star, Tile.Star, Tile.Star, true, true, 6, false));
        Add(new BlockDef(BlockType.Regenboogkristal, "Regenboogkristal", RenderKind.Cube, Tile.Rainbow, Tile.Rainbow, Tile.Rainbow, true, true, 5, false));
        Add(new BlockDef(BlockType.Feestlampion, "Feestlampion", RenderKind.Cube, Tile.Lantern, Tile.Lantern, Tile.Lantern, true, true, 14, false));
        Add(new BlockDef(BlockType.Troon, "Troon", RenderKind.Cross, Tile.Gold, Tile.Gold, Tile.Gold, true, true, 3, false));
        Add(new BlockDef(BlockType.Verrassingssteen, "Verrassingssteen", RenderKind.Cube, Tile.Gouderts, Tile.Gouderts, Tile.Gouderts, true, true, 4, false));

        // Each furniture entry becomes a Cross-rendered block with one tile on all faces. An
        // optional fourth argument is passed as licht, and a fifth argument of true makes the
        // block not solid. For example, Kroonluchter passes 13 and stays solid.
        AddFurniture(BlockType.Kruk, "Kruk", Tile.Planks);
        AddFurniture(BlockType.Schommelstoel, "Schommelstoel", Tile.MahonieSide);
        // Hangmat passes true for doorloopbaar, so AddFurniture sends !true = false as Solid and
        // IsSolid(BlockType.Hangmat) returns false. Voetbaldoel, Tuinladder and Waslijn work the
        // same way.
        AddFurniture(BlockType.Hangmat, "Hangmat", Tile.WoolYellow, 0, true);
        AddFurniture(BlockType.Zitzak, "Zitzak", Tile.WoolPurple);
        AddFurniture(BlockType.Picknicktafel, "Picknicktafel", Tile.Planks);
        // Kroonluchter, Vloerlamp, Nachtlampje and Kaarsenstandaard are sources for the Uit calls
        // below. Their off variants copy this tile and this solidity.
        AddFurniture(BlockType.Kroonluchter, "Kroonluchter", Tile.Gold, 13);
        AddFurniture(BlockType.Vloerlamp, "Vloerlamp", Tile.Lantern, 11);
        AddFurniture(BlockType.Nachtlampje, "Nachtlampje", Tile.WoolPink, 7);
        AddFurniture(BlockType.Kaarsenstandaard, "Kaarsenstandaard", Tile.Gold, 9);
        AddFurniture(BlockType.Vuurkorf, "Vuurkorf", Tile.CandyRed, 12);
        AddFurniture(BlockType.Koelkast, "Koelkast", Tile.WoolWhite);
        AddFurniture(BlockType.Fornuis, "Fornuis", Tile.StoneBricks);
        AddFurniture(BlockType.Broodrooster, "Broodrooster", Tile.Koper);
        AddFurniture(BlockType.Waterkoker, "Waterkoker", Tile.Marble);
        AddFurniture(BlockType.Gootsteen, "Gootsteen", Tile.Klei);
        AddFurniture(BlockType.Schommel, "Schommel", Tile.LogSide);
        AddFurniture(BlockType.Glijbaan, "Glijbaan", Tile.WoolBlue);
        AddFurniture(BlockType.Zandbak, "Zandbak", Tile.Sand);
        AddFurniture(BlockType.Voetbaldoel, "Voetbaldoel", Tile.WoolWhite, 0, true);
        AddFurniture(BlockType.Dartbord, "Dartbord", Tile.WoolRed);
        AddFurniture(BlockType.Flipperkast, "Flipperkast", Tile.Harlekijn, 6);
        AddFurniture(BlockType.Tafelvoetbal, "Tafelvoetbal", Tile.WoolGreen);
        AddFurniture(BlockType.Poppenhuis, "Poppenhuis", Tile.WoolPink);
        AddFurniture(BlockType.Bordspel, "Bordspel", Tile.Schaakbord);
        AddFurniture(BlockType.Trampolinetje, "Trampolinetje", Tile.WoolBlue);
        AddFurniture(BlockType.Schilderij, "Schilderij", Tile.Rainbow);
        AddFurniture(BlockType.Spiegel, "Spiegel", Tile.Glass);
        AddFurniture(BlockType.Plantenbak, "Plantenbak", Tile.Leaves);
        AddFurniture(BlockType.Staandeklok, "Staande klok", Tile.MahonieSide);
        AddFurniture(BlockType.Aquarium, "Aquarium", Tile.Water, 5);
        AddFurniture(BlockType.Tuinkabouter, "Tuinkabouter", Tile.WoolRed);
        AddFurniture(BlockType.Vogelbadje, "Vogelbadje", Tile.Water);
        AddFurniture(BlockType.Vogelhuisje, "Vogelhuisje", Tile.Planks);
        AddFurniture(BlockType.Vogelvoedertafel, "Vogelvoedertafel", Tile.Planks);
        AddFurniture(BlockType.Fontein, "Fontein", Tile.Marble, 3);
        AddFurniture(BlockType.Windmolentje, "Windmolentje", Tile.WoolWhite);
        AddFurniture(BlockType.Vogelverschrikker, "Vogelverschrikker", Tile.HaySide);
        AddFurniture(BlockType.Tuinhek, "Tuinhek", Tile.Planks);
        AddFurniture(BlockType.Kruiwagen, "Kruiwagen", Tile.Koper);
        AddFurniture(BlockType.Tuinladder, "Ladder", Tile.LogSide, 0, true);
        AddFurniture(BlockType.Vlaggenmast, "Vlaggenmast", Tile.WoolWhite);
        AddFurniture(BlockType.Tentje, "Tentje", Tile.WoolGreen);
        AddFurniture(BlockType.Moestuinbak, "Moestuinbak", Tile.Dirt);
        AddFurniture(BlockType.Waslijn, "Waslijn", Tile.WoolWhite, 0, true);
        AddFurniture(BlockType.Barbecue, "Barbecue", Tile.Stone, 8);
        AddFurniture(BlockType.Boekenplank, "Boekenplank", Tile.Bookshelf);
        AddFurniture(BlockType.Wandkompas, "Wandkompas", Tile.Gold);
        AddFurniture(BlockType.Prullenbak, "Prullenbak", Tile.Stone);
        AddFurniture(BlockType.Kapstok, "Kapstok", Tile.MahonieSide);
        AddFurniture(BlockType.Schoenenrek, "Schoenenrek", Tile.Planks);
        AddFurniture(BlockType.Speelgoedkist, "Speelgoedkist", Tile.WoolYellow);
        AddFurniture(BlockType.Muziekstandaard, "Muziekstandaard", Tile.Stone);
        AddFurniture(BlockType.Trommeltje, "Trommeltje", Tile.CandyRed);
        AddFurniture(BlockType.Telescoop, "Telescoop", Tile.Stone);
        AddFurniture(BlockType.Wereldbol, "Wereldbol", Tile.WoolBlue);
        AddFurniture(BlockType.Schoolbord, "Schoolbord", Tile.Schaakbord);
        AddFurniture(BlockType.Tekentafel, "Tekentafel", Tile.Planks);
        AddFurniture(BlockType.Spaarpot, "Spaarpot", Tile.WoolPink);
        AddFurniture(BlockType.Fotolijstje, "Fotolijstje", Tile.MahonieSide);
        AddFurniture(BlockType.Deurbel, "Deurbel", Tile.Gold);
        AddFurniture(BlockType.Sleutelrek, "Sleutelrek", Tile.Koper);
        AddFurniture(BlockType.Postvakje, "Postvakje", Tile.Planks);
        AddFurniture(BlockType.Badeend, "Badeend", Tile.WoolYellow);
        AddFurniture(BlockType.Wasmand, "Wasmand", Tile.HaySide);
        AddFurniture(BlockType.Koffiehoek, "Koffiehoek", Tile.Chocolate);
        Add(BlockDef.Cube(BlockType.Regensensor, "Regensensor", Tile.WoolBlue, 4));
        Add(BlockDef.Cube(BlockType.Bewegingsmelder, "Bewegingsmelder", Tile.Emerald, 4));
        Add(BlockDef.Cube(BlockType.Signaalblok, "Signaalverlenger", Tile.Gold, 2));
        // Every source type here was added earlier in this constructor, as Uit requires. Gloeiblok
        // and Lantern come near the top, Feestlampion comes with the machines, and the other four
        // come through AddFurniture.
        Uit(BlockType.GloeiblokUit, BlockType.Gloeiblok);
        Uit(BlockType.LanternUit, BlockType.Lantern);
        Uit(BlockType.KroonluchterUit, BlockType.Kroonluchter);
        Uit(BlockType.VloerlampUit, BlockType.Vloerlamp);
        Uit(BlockType.NachtlampjeUit, BlockType.Nachtlampje);
        Uit(BlockType.KaarsenstandaardUit, BlockType.Kaarsenstandaard);
        Uit(BlockType.FeestlampionUit, BlockType.Feestlampion);

        // CircuitDevice renders as RenderKind.Air and is not solid, yet it passes true in the
        // Selectable position. Air and the fill loop's default pass false there.
        Add(new BlockDef(BlockType.CircuitDevice, "Schakelapparaat", RenderKind.Air, Tile.SchakelaarTile, Tile.SchakelaarTile,
            Tile.SchakelaarTile, false, true, 0, false));
        // Adds one entry per portion count, Cake5 down to Cake1. Each name is built from
        // CakeEating.Portions(c), so it follows whatever that method returns for the type. All
        // share the cake tiles, Cube render, and true for Solid and Selectable.
        foreach (BlockType c in new[] { BlockType.Cake5, BlockType.Cake4, BlockType.Cake3, BlockType.Cake2, BlockType.Cake1 })
            Add(new BlockDef(c, "Taart (" + CakeEating.Portions(c) + " stukjes)", RenderKind.Cube, Tile.CakeTop, Tile.CakeSide, Tile.CakeSide, true, true, 0, false));

        // Follows the same pattern, except that the list includes FruitCake itself. The whole
        // fruit-cake family therefore comes from this loop, while Cake has its own earlier Column
        // entry.
        foreach (BlockType c in new[] { BlockType.FruitCake, BlockType.FruitCake5, BlockType.FruitCake4, BlockType.FruitCake3, BlockType.FruitCake2, BlockType.FruitCake1 })
            Add(new BlockDef(c, "Gebakken fruittaart (" + CakeEating.Portions(c) + " stukjes)", RenderKind.Cube, Tile.CakeTop, Tile.CakeSide, Tile.CakeSide, true, true, 0, false));

        // Appelboom and Sinaasappelboom use their fruit tile for top and side but Tile.LogTop for
        // the bottom. They pass true for Solid even though they are Cross-rendered.
        Add(new BlockDef(BlockType.Appelboom, "Appelboom", RenderKind.Cross, Tile.Appel, Tile.Appel, Tile.LogTop, true, true, 0, true));
        Add(new BlockDef(BlockType.Sinaasappelboom, "Sinaasappelboom", RenderKind.Cross, Tile.Sinaasappel, Tile.Sinaasappel, Tile.LogTop, true, true, 0, true));
        Add(BlockDef.Cross(BlockType.Meloenplant, "Watermeloenplant", Tile.WatermelonTop));
        Add(BlockDef.Cross(BlockType.Aardbeiplant, "Aardbeiplant", Tile.AardbeiTop));
        Add(new BlockDef(BlockType.FruitBakkerij, "Fruitfabriek / taartbakkerij", RenderKind.Cross, Tile.CakeTop, Tile.CakeSide, Tile.Bricks, true, true, 0, true));
        Add(BlockDef.Cube(BlockType.Drukplaat, "Drukplaat", Tile.DrukplaatTile));
        Add(new BlockDef(BlockType.DrukplaatIngedrukt, "Drukplaat ingedrukt", RenderKind.Cube,
            Tile.DrukplaatIngedruktTile, Tile.DrukplaatIngedruktTile, Tile.DrukplaatIngedruktTile, true, true, 3, false));
        // Deur is a solid, selectable Cube whose side uses Tile.Bookshelf while its top and bottom
        // use Tile.Planks. DeurOpen below is RenderKind.Air with both flags false, so IsSolid
        // returns false for an open door and Kind reports Air.
        Add(new BlockDef(BlockType.Deur, "Deur", RenderKind.Cube, Tile.Planks, Tile.Bookshelf, Tile.Planks, true, true, 0, false));
        Add(new BlockDef(BlockType.DeurOpen, "Deur (open)", RenderKind.Air, Tile.Planks, Tile.Planks, Tile.Planks, false, false, 0, false));
        Add(BlockDef.Cube(BlockType.Lift, "Lift", Tile.Diamond));
        Add(BlockDef.Cube(BlockType.BandNoord, "Lopende band (N)", Tile.BandNoordTile));
        Add(BlockDef.Cube(BlockType.BandOost, "Lopende band (O)", Tile.BandOostTile));
        Add(BlockDef.Cube(BlockType.BandZuid, "Lopende band (Z)", Tile.BandZuidTile));
        Add(BlockDef.Cube(BlockType.BandWest, "Lopende band (W)", Tile.BandWestTile));
        Add(BlockDef.Column(BlockType.Ventilator, "Ventilator", Tile.VentilatorTopTile, Tile.VentilatorSideTile, Tile.Stone));
        Add(BlockDef.Cube(BlockType.Springpad, "Springpad", Tile.SpringpadTile, 2));
        Add(BlockDef.Cube(BlockType.NotepadC, "Note Do (C)", Tile.NotepadCTile));
        Add(BlockDef.Cube(BlockType.NotepadE, "Note Mi (E)", Tile.NotepadETile));
        Add(BlockDef.Cube(BlockType.NotepadG, "Note Sol (G)", Tile.NotepadGTile));

        // Gives any BlockType below Count that no Add call registered a definition named "?", with
        // RenderKind.Air and both flags false. Get, IsSolid and Kind then return a value instead
        // of hitting a null slot. This writes straight into Defs, bypassing Add.
        for (int i = 0; i < Defs.Length; i++)
            if (Defs[i] == null)
                Defs[i] = new BlockDef((BlockType)i, "?", RenderKind.Air, Tile.Stone, Tile.Stone, Tile.Stone, false, false, 0, false);
    }

    /// <summary>
    /// Registers a Cross-rendered block with one tile on all three faces, with Selectable always
    /// true and false as the last argument. Solid is the inverse of doorloopbaar, and licht is
    /// passed through unchanged as the ninth argument. Because the method is internal, code
    /// elsewhere in the assembly can call it after construction. Such a call goes through Add and
    /// overwrites any existing slot for that type.
    /// </summary>
    internal static void AddFurniture(BlockType b, string naam, Tile tile, byte licht = 0, bool doorloopbaar = false)
    {
        Add(new BlockDef(b, naam, RenderKind.Cross, tile, tile, tile, !doorloopbaar, true, licht, false));
    }
}
