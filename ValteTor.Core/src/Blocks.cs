/*
 * Defines the shared block and item vocabulary: a byte-backed block list ending in a Count
 * sentinel, render, item and space-body enums, a hit-result struct, two interfaces that accept a
 * single block or a Chunk, and an internal delegate that takes a SpaceBody, an origin, three sizes
 * and a destination Span<BlockType> and returns a bool.
 */
namespace ValteTor.Core;

/// <summary>
/// Members number implicitly from Air = 0, ten per source row, so each row starts on a multiple of
/// ten (Sign is 60, Popcorn 110) and FruitCake1 is 250, leaving Count at 251. Inserting a name
/// mid-list renumbers every later member, and with a byte backing Count can reach at most 255, so
/// only four more members fit.
/// </summary>
public enum BlockType : byte
{
    Air, Grass, Dirt, Stone, Cobblestone, Sand, Snow, Ice, Water, OakLog,
    OakPlanks, Leaves, Glass, Bricks, Bookshelf, StoneBricks, Marble, WoolWhite, WoolRed, WoolOrange,
    WoolYellow, WoolGreen, WoolBlue, WoolPurple, WoolPink, Gold, Diamond, Emerald, Ruby, Rainbow,
    Cloud, CandyRed, CandyBlue, Chocolate, Cake, Pumpkin, Hay, Path, Lantern, GiftBox,
    FlowerRed, FlowerYellow, FlowerBlue, FlowerPink, MushroomRed, TallGrass, Sapling, Lollipop, CandyCane, Star,
    Unicorn, Balloon, ButterflyBush, Bunny, Cat, Puppy, Penguin, Snowman, Bird, TeddyBear,
    Sign, Werkbank, Kist, Bom, BomBrandend, Schakelaar, SchakelaarAan, Lamp, LampAan, Drukplaat,
    DrukplaatIngedrukt, BandNoord, BandOost, BandZuid, BandWest, Ventilator, Springpad, NotepadC, NotepadE, NotepadG,
    Deur, DeurOpen, Lift, Watermelon, Strandbal, Aardbei, Honingraat, Kaas, Donut, Koekje,
    Bouwblok, Amethyst, Mos, Parel, Grind, Leisteen, Bamboe, Terracotta, Stroopwafel, Berken,
    Mozaiek, Koper, Graniet, Spar, Cupcake, Klei, Kurk, Mahonie, Wilg, Suikerspin,
    Popcorn, Sinaasappel, Citroen, Druiven, Zandsteen, Sterrenhemel, Confetti, Koraal, Saffier, Appel,
    Maan, Schaakbord, Limoen, Zon, Gouderts, Ananas, Kiwi, Hartjes, Dobbelsteen, Maiskolf,
    Snoepstaaf, Boomschijf, Wortel, Harlekijn, Cactus, Gloeiblok, Knop, KnopIngedrukt, Luik, LuikOpen,
    Stoel, Tafel, Kast, Oven, OvenAan, Muziekdoos, BedHoofd, BedVoet, Bank, Nachtsensor,
    Knippertimer, Regensensor, Bewegingsmelder, Signaalblok, Sterrentrofee, Regenboogkristal, Feestlampion, Troon, Verrassingssteen, Kruk,
    Schommelstoel, Hangmat, Zitzak, Picknicktafel, Kroonluchter, Vloerlamp, Nachtlampje, Kaarsenstandaard, Vuurkorf, Koelkast,
    Fornuis, Broodrooster, Waterkoker, Gootsteen, Schommel, Glijbaan, Zandbak, Voetbaldoel, Dartbord, Flipperkast,
    Tafelvoetbal, Poppenhuis, Bordspel, Trampolinetje, Schilderij, Spiegel, Plantenbak, Staandeklok, Aquarium, Tuinkabouter,
    Vogelbadje, Vogelhuisje, Vogelvoedertafel, Fontein, Windmolentje, Vogelverschrikker, Tuinhek, Kruiwagen, Tuinladder, Vlaggenmast,
    Tentje, Moestuinbak, Waslijn, Barbecue, Boekenplank, Wandkompas, Prullenbak, Kapstok, Schoenenrek, Speelgoedkist,
    Muziekstandaard, Trommeltje, Telescoop, Wereldbol, Schoolbord, Tekentafel, Spaarpot, Fotolijstje, Deurbel, Sleutelrek,
    Postvakje, Badeend, Wasmand, Koffiehoek, Bouwer, Sloper, Vertrager, GloeiblokUit, LanternUit, KroonluchterUit,
    VloerlampUit, NachtlampjeUit, KaarsenstandaardUit, FeestlampionUit, CircuitDevice, Cake5, Cake4, Cake3, Cake2, Cake1,
    Appelboom, Sinaasappelboom, Meloenplant, Aardbeiplant, FruitBakkerij, FruitCake, FruitCake5, FruitCake4, FruitCake3, FruitCake2,
    FruitCake1,
    /// <summary>
    /// Count is not a block; it equals the number of members before it.
    /// </summary>
    Count
}

public enum RenderKind : byte { Air, Cube, Cross, Transparent }

/// <summary>
/// Item numbers are unrelated to BlockType even for shared names: Item.Appel is 20 while
/// BlockType.Appel is 119, so casting between the enums does not match like names.
/// </summary>
public enum Item
{
    Hout, Steen, Zand, Aarde, Gras, Blad, Hooi, Pompoen, Taart, Bloem, Diamant, Smaragd,
    Robijn, Goud, IJsschilfer, Sneeuwbal, Glas, Baksteen, Marmer, Plank, Appel, Watermeloen, Sinaasappel, Aardbei
}

/// <summary>
/// default(RayHit) has Hit false and Block Air, so a zeroed value reads as no hit.
/// </summary>
public struct RayHit
{
    public bool Hit;
    public int X, Y, Z, NX, NY, NZ;
    public BlockType Block;
}

public interface IBlockSink
{
    void Set(int x, int y, int z, BlockType t);
}

public interface IChunkSource
{
    void GenerateChunk(Chunk c);
}

public enum SpaceBody { Earth, Moon, Mars, Mercury, Venus, Jupiter, Saturn, Uranus, Neptune, DigPlanet }

/// <summary>
/// Results are written into a span the caller supplies and sizes, rather than returned.
/// </summary>
internal delegate bool PlanetaryCellPrismReader(SpaceBody body, int ox, int oy, int oz, int sizeX, int sizeY, int sizeZ, Span<BlockType> destination);
