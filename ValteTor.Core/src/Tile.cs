/*
 * Lists every tile kind as one enum. No member sets an explicit value, so each member's number is
 * its position in the list, starting from zero. The order of these lines therefore fixes the
 * number behind any stored or array-indexed tile value. The list ends with a Count sentinel.
 */
namespace ValteTor.Core
{
    public enum Tile
    {
        /// <summary>
        /// GrassTop is first, so it has value 0 and is what default(Tile) or a zeroed Tile field
        /// holds.
        /// </summary>
        GrassTop, GrassSide, Dirt, Stone, Cobble, Sand, SnowTop, SnowSide, Ice, Water, LogTop, LogSide, Planks, Leaves, Glass, Bricks, Bookshelf, StoneBricks, Marble,
        WoolWhite, WoolRed, WoolOrange, WoolYellow, WoolGreen, WoolBlue, WoolPurple, WoolPink, Gold, Diamond, Emerald, Ruby, Rainbow, Cloud,
        CandyRed, CandyBlue, Chocolate, CakeTop, CakeSide, PumpkinTop, PumpkinSide, HayTop, HaySide, Path, Lantern, GiftBox, FlowerRed, FlowerYellow, FlowerBlue, FlowerPink,
        MushroomRed, TallGrass, Sapling, Lollipop, CandyCane, Star, Unicorn, Balloon, ButterflyBush, Sign, Bunny, Cat, Puppy, Penguin, Snowman, Bird, TeddyBear,
        WerkbankTop, WerkbankSide, KistTop, KistSide, KistFront, BomTile, BomBrandendTile, SchakelaarTile, SchakelaarAanTile, LampTile, LampAanTile, DrukplaatTile, DrukplaatIngedruktTile,
        BandNoordTile, BandOostTile, BandZuidTile, BandWestTile, VentilatorTopTile, VentilatorSideTile, SpringpadTile, NotepadCTile, NotepadETile, NotepadGTile,

        RainDrop, WatermelonTop, WatermelonSide, BeachBall, AardbeiTop, AardbeiSide, Honeycomb, Cheese, DonutTop, DonutSide, Cookie,

        BouwblokTop, BouwblokSide, Amethyst, Moss, Pearl, Gravel, Slate, BamboeTop, BamboeSide, Terracotta, Stroopwafel,

        BerkenTop, BerkenSide, Mozaiek, Koper, Graniet, SparTop, SparSide, CupcakeTop, CupcakeSide, Klei, Kurk,

        MahonieTop, MahonieSide, WilgTop, WilgSide, Suikerspin, Popcorn, Sinaasappel, Citroen, Druiven,

        Zandsteen, Sterrenhemel, Confetti, Koraal, Saffier, Appel, Maan, Schaakbord, Limoen,

        Zon, Gouderts, AnanasTop, AnanasSide, Kiwi, Hartjes, Dobbelsteen, Maiskolf, Snoepstaaf, Boomschijf, WortelTop, WortelSide, Harlekijn,
        Cactus,
        /// <summary>
        /// CrackStage1 through CrackStage4 sit next to each other, so their values rise by exactly
        /// one each. Placing any member between them would break that sequence.
        /// </summary>
        CrackStage1, CrackStage2, CrackStage3, CrackStage4, SkyZenith,
        Sailboat,
        Moon,
        BalloonRed,
        BalloonYellow,
        EntityShadow,
        SnowFlake,
        BrickLightPurple, BrickMediumLavender, BrickMediumAzure, BrickGlass, BrickEarthGreen, BrickDarkStone, BrickEarthBlue, BrickOrange, BrickTeal, BrickDarkRed, BrickDarkBrown, BrickPink,
        /// <summary>
        /// BrickModel00 through BrickModel72 are 73 consecutive values, so model n is BrickModel00
        /// + n for n from 0 to 72.
        /// </summary>
        BrickModel00,
        BrickModel01,
        BrickModel02,
        BrickModel03,
        BrickModel04,
        BrickModel05,
        BrickModel06,
        BrickModel07,
        BrickModel08,
        BrickModel09,
        BrickModel10,
        BrickModel11,
        BrickModel12,
        BrickModel13,
        BrickModel14,
        BrickModel15,
        BrickModel16,
        BrickModel17,
        BrickModel18,
        BrickModel19,
        BrickModel20,
        BrickModel21,
        BrickModel22,
        BrickModel23,
        BrickModel24,
        BrickModel25,
        BrickModel26,
        BrickModel27,
        BrickModel28,
        BrickModel29,
        BrickModel30,
        BrickModel31,
        BrickModel32,
        BrickModel33,
        BrickModel34,
        BrickModel35,
        BrickModel36,
        BrickModel37,
        BrickModel38,
        BrickModel39,
        BrickModel40,
        BrickModel41,
        BrickModel42,
        BrickModel43,
        BrickModel44,
        BrickModel45,
        BrickModel46,
        BrickModel47,
        BrickModel48,
        BrickModel49,
        BrickModel50,
        BrickModel51,
        BrickModel52,
        BrickModel53,
        BrickModel54,
        BrickModel55,
        BrickModel56,
        BrickModel57,
        BrickModel58,
        BrickModel59,
        BrickModel60,
        BrickModel61,
        BrickModel62,
        BrickModel63,
        BrickModel64,
        BrickModel65,
        BrickModel66,
        BrickModel67,
        BrickModel68,
        BrickModel69,
        BrickModel70,
        BrickModel71,
        BrickModel72,
        /// <summary>
        /// Count is not a tile. Because numbering starts at zero, its value equals the number of
        /// members declared before it. Adding a tile anywhere above it raises Count by one. Adding
        /// the tile before the last tile also shifts the value of every later member by one.
        /// </summary>
        Count
    }
}
