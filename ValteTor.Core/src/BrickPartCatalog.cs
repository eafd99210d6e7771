/*
 * Builds a static catalogue of brick parts and colours, with real-world unit conversions, and
 * offers lookups, validation and nearest-colour matching over it. Each colour and part entry is
 * made by a small factory helper (C, P, G, V, Scenery and others) that attaches a provenance
 * record to it. Parts joins a hand-written list with three iterator methods. Static initialisers
 * run top to bottom, so the lookup dictionaries and the legacy cell colours and stacks rely on
 * Parts and Colours being built first; the build groups are lazy instead. TryGetPart puts a
 * per-thread identity cache in front of the part dictionary, while GetPart, GetColour and
 * ValidatePart turn misses into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

/// <summary>
/// All state is static and built once during type initialisation, apart from BuildGroups, which is
/// lazy, and the per-thread part cache.
/// </summary>
public static class BrickPartCatalog
{
    /// <summary>
    /// Real-world stud pitch; together with WorldUnitsPerStud it fixes the scale at 16 mm per world
    /// unit (8 / 0.5).
    /// </summary>
    public const double StudPitchMillimetres = 8.0;
    /// <summary>
    /// 3.2 mm at 16 mm per world unit gives the 0.2 of WorldUnitsPerPlate, so the millimetre and
    /// world constants share one scale.
    /// </summary>
    public const double PlateHeightMillimetres = 3.2;
    /// <summary>
    /// A brick is three plates (3 × 3.2 = 9.6 mm), which is why standard bricks carry height 3 in
    /// the part lists.
    /// </summary>
    public const double BrickHeightMillimetres = 9.6;
    /// <summary>
    /// UnitSource gives a stud pitch of 20 LDU, so one LDU is 0.5 / 20 = 0.025 world units; that
    /// 0.025 factor recurs in the axle, leaf and curve helpers below.
    /// </summary>
    public const double WorldUnitsPerStud = 0.5;
    /// <summary>
    /// 8 LDU × 0.025 = 0.2. Part heights are counted in plates, so a height of 3 is 0.6 world
    /// units.
    /// </summary>
    public const double WorldUnitsPerPlate = 0.2;
    /// <summary>
    /// Equals 12 LDU at the 0.025 scale.
    /// </summary>
    public const double StudDiameterWorld = 0.3;
    /// <summary>
    /// Equals 4 LDU at the 0.025 scale, half a plate.
    /// </summary>
    public const double StudHeightWorld = 0.1;
    /// <summary>
    /// Also 4 LDU, half of WorldUnitsPerPlate.
    /// </summary>
    public const double SlopeLowLipHeightWorld = 0.1;
    /// <summary>
    /// The depth of a slope's ramp in world units: one stud, 0.5.
    /// </summary>
    public const double SlopeRampDepthWorld = WorldUnitsPerStud;

    /// <summary>
    /// Inventory page addresses handed to V as the evidence behind an element ID. One constant
    /// backs many part/colour pairs, so editing it re-points every entry that names it. Nothing in
    /// this class requests these addresses.
    /// </summary>
    private const string Basic = "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00020&includeOutOfStock=true&perPage=200";
    private const string WhiteBricks = "https://www.lego.com/fr-ca/pick-and-build/pick-a-brick?elementGroup=EG00029&includeOutOfStock=true&perPage=200";
    private const string WhiteSlopes = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00131&includeOutOfStock=true&perPage=200";
    private const string WhiteTiles = "https://www.lego.com/sk-sk/pick-and-build/pick-a-brick?elementGroup=EG00173&includeOutOfStock=true&perPage=200";
    private const string Tiles = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00134";
    private const string PrimaryBricks = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00118";
    private const string Colours40859 = "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=40859";
    private const string Red3003 = "https://www.lego.com/it-it/pick-and-build/pick-a-brick?appearsIn=70728";
    private const string Blue3003 = "https://www.lego.com/da-dk/pick-and-build/pick-a-brick?appearsIn=71773";
    private const string Grey3003 = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=21596";
    private const string Brown = "https://www.lego.com/en-ca/pick-and-build/pick-a-brick?elementGroup=EG00166&includeOutOfStock=true&perPage=200";
    private const string Green3022 = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00119";
    private const string Tan3003 = "https://www.lego.com/pl-pl/pick-and-build/pick-a-brick?appearsIn=72051";
    private const string Tan3022 = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=75420";
    private const string RedSmall = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=40354";
    private const string WhiteBlack = "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=40858";
    private const string YellowSmall = "https://www.lego.com/pl-pl/pick-and-build/pick-a-brick?appearsIn=40780";
    private const string RedSlopes = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=76347";
    private const string CityTiles = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=76787";
    private const string CityBricks = "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=40892";
    private const string CityRoof = "https://www.lego.com/it-it/pick-and-build/pick-a-brick?appearsIn=70503";
    private const string LongWhite = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00112";
    private const string LongPlates = "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00123&includeOutOfStock=true&perPage=200";
    private const string GreenParts = "https://www.lego.com/en-us/pick-and-build/pick-a-brick?color=28";
    private const string EarthParts = "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00114&includeOutOfStock=true&perPage=200";
    private const string SmallRound = "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00113&includeOutOfStock=true&perPage=200";
    private const string TreeInventory = "https://www.lego.com/cdn/cs/set/assets/blteb9e7cd8abf6242e/LEGO_Masters-Bricklist-Tree.pdf";

    /// <summary>
    /// One verification stamp shared by every source record built here. It has to stay above
    /// UnitSource, ColourSource and the lists, because static initialisers run in textual order and
    /// a later position would leave it at its default when they read it.
    /// </summary>
    public static readonly DateOnly VerifiedOn = new(2026, 10, 17);
    /// <summary>
    /// Provenance for the unit constants above; unlike the colour source, its hash is empty.
    /// </summary>
    public static readonly BrickCatalogSource UnitSource = new(
        "https://ldraw.org/article/218.html",
        "LDraw units: stud pitch 20 LDU; plate 8 LDU; brick 24 LDU; nominal 1 LDU = 0.4 mm",
        "",
        VerifiedOn);
    /// <summary>
    /// C attaches this to every entry in Colours, so it must be declared before Colours or C would
    /// read null.
    /// </summary>
    private static readonly BrickCatalogSource ColourSource = new(
        "https://library.ldraw.org/library/official/LDConfig.ldr",
        "Configuration UPDATE 2026-05-29; LEGOID comments and VALUE fields",
        "d3490047460ad7a511b150006b009830fc52ecc1899b514c7380e9de644b3cfb",
        VerifiedOn);

    /// <summary>
    /// Order here is display order, not ID order. ByColour indexes by LegoColourId, so a repeated
    /// ID makes ToDictionary throw and the type fail to initialise. C drops the first character of
    /// each hex string and parses the rest.
    /// </summary>
    public static IReadOnlyList<BrickColourDefinition> Colours { get; } =
    [
        C(1, "White", "#F4F4F4"),
        C(5, "Brick Yellow", "#D7BA8C"),
        C(21, "Bright Red", "#B40000"),
        C(23, "Bright Blue", "#1E5AA8"),
        C(24, "Bright Yellow", "#FAC80A"),
        C(26, "Black", "#1B2A34"),
        C(28, "Dark Green", "#00852B"),
        C(192, "Reddish Brown", "#5F3109"),
        C(194, "Medium Stone Grey", "#969696"),
        C(222, "Light Purple", "#FF9ECD"),
        C(324, "Medium Lavender", "#A06EB9"),
        C(322, "Medium Azur", "#68C3E2"),
        C(40, "Transparent", "#FCFCFC"),
        C(141, "Earth Green", "#00451A"),
        C(199, "Dark Stone Grey", "#646464"),
        C(140, "Earth Blue", "#19325A"),
        C(106, "Bright Orange", "#D67923"),
        C(107, "Bright Bluish Green", "#069D9F"),
        C(154, "Dark Red", "#720012"),
        C(308, "Dark Brown", "#352100"),
        C(9, "Light Reddish Violet", "#F6A9BB"),
        C(37, "Bright Green", "#58AB41"),
        C(119, "Bright Yellowish Green", "#A5CA18")
    ];

    /// <summary>
    /// Ten colour IDs, each also present in Colours; these same IDs are used in Scenery(...)
    /// entries across the part lists.
    /// </summary>
    public static readonly int[] SceneryColours = [141, 199, 140, 106, 107, 154, 308, 9, 37, 119];

    /// <summary>
    /// Hand-written entries come first, followed by ExpandedParts, SceneryParts and
    /// BuildingLibraryParts spread in that order. Dimensions are (x, z, height in plates): "Brick 2
    /// x 4" is 4, 2, 3, though some slopes and leaves put the longer side on z. PartId must be
    /// unique across all four sources, because ByPart uses ToDictionary. The id string (for example
    /// "3068b") may differ from the numeric design (3068).
    /// </summary>
    public static IReadOnlyList<BrickPartDefinition> Parts { get; } = [
        P("3001", 3001, "Brick 2 x 4", BrickPartShape.Brick, 4, 2, 3,
            "2008-07-01 / 2008-01", "70968cb5e4baa92dc6a1939aca7526b8566a17dbea49da9b91182aa864e412c4",
            V(1, "300101", Basic), V(21, "300121", PrimaryBricks), V(24, "300124", PrimaryBricks),
            V(26, "300126", "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?appearsIn=21597"),
            V(222, "4520632", "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=31211"),
            V(324, "4655173", "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=72163"),
            Scenery(106), Scenery(107), Scenery(140), Scenery(141), Scenery(199)),
        P("3002", 3002, "Brick 2 x 3", BrickPartShape.Brick, 3, 2, 3, "2008-07-01 / 2008-01",
            "02065cff45c9f5cbc52259757813d3ac66e013777b759bf35a6bb94c9cbf1681", V(1, "300201", WhiteBricks)),
        P("3003", 3003, "Brick 2 x 2", BrickPartShape.Brick, 2, 2, 3, "2022-09-15 / 2022-05",
            "aed0ccd750126a58d38b012a4e8b16c172896339547c120ef67b69e1386f490d", V(1, "300301", WhiteBricks),
            V(5, "4114306", Tan3003), V(21, "300321", Red3003), V(23, "300323", Blue3003),
            V(24, "300324", PrimaryBricks), V(26, "300326", Red3003), V(28, "300328", Colours40859),
            V(192, "4211210", Brown), V(194, "4211387", Grey3003),
            V(222, "4550359", "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=31211"),
            V(322, "4653970", "https://www.lego.com/nl-nl/pick-and-build/pick-a-brick?appearsIn=76333"),
            Scenery(106), Scenery(107), Scenery(140), Scenery(141), Scenery(199), Scenery(154), Scenery(308)),
        P("3004", 3004, "Brick 1 x 2", BrickPartShape.Brick, 2, 1, 3, "2022-09-15 / 2022-05",
            "e1caee3b32175393c9d6ea176a47f8869173a01d03a451e1cfe10d09167c0203", V(1, "300401", Basic),
            V(21, "300421", PrimaryBricks), V(24, "300424", YellowSmall), V(26, "300426", RedSmall),
            Scenery(5), Scenery(194), Scenery(199), Scenery(154), Scenery(192)),
        P("3005", 3005, "Brick 1 x 1", BrickPartShape.Brick, 1, 1, 3, "2022-09-15 / 2022-05",
            "f86e5f3aed432cab8f5dffcf2e41a9f2ee8c3bd4dcad1732da9630837849a4f8", V(1, "300501", Basic),
            V(21, "300521", RedSmall), V(24, "300524", YellowSmall), V(26, "300526", CityBricks),
            V(40, "6514207", "https://www.lego.com/fr-fr/pick-and-build/pick-a-brick?appearsIn=31383"),
            Scenery(106), Scenery(107), Scenery(140), Scenery(141), Scenery(199), Scenery(154), Scenery(308), Scenery(192), Scenery(194)),
        P("3010", 3010, "Brick 1 x 4", BrickPartShape.Brick, 4, 1, 3, "2025-09-29 / 2025-09",
            "7d1cb3082199042666045d92388b3b3ab697f969268e87a6c001f80f92a2e0b2", V(1, "301001", Basic),
            V(21, "301021", RedSmall), Scenery(5), Scenery(26), Scenery(194), Scenery(199), Scenery(154), Scenery(192)),
        P("3020", 3020, "Plate 2 x 4", BrickPartShape.Plate, 4, 2, 1, "2008-07-01 / 2008-01",
            "551e433cc4bcfdeeb6e390e509d52ee2e62c90d3eae625ee36928ef32291bb79", V(1, "302001", Basic),
            V(21, "302021", Basic), V(23, "302023", Colours40859), V(24, "302024", Colours40859), V(26, "302026", Colours40859), Scenery(154)),
        P("3022", 3022, "Plate 2 x 2", BrickPartShape.Plate, 2, 2, 1, "2008-07-01 / 2008-01",
            "3cd09bfe626e751ad95eab0ea83e5f3adea81f05d34993a1c4bf432ee386fe25",
            V(1, "302201", WhiteBricks), V(5, "4114084", Tan3022),
            V(21, "302221", Colours40859), V(23, "302223", Colours40859), V(24, "302224", Basic),
            V(26, "302226", Colours40859), V(28, "302228", Green3022), V(192, "4216695", Brown),
            V(194, "4211397", Colours40859), Scenery(106), Scenery(107), Scenery(140), Scenery(141), Scenery(199), Scenery(37), Scenery(119)),
        P("3023", 3023, "Plate 1 x 2", BrickPartShape.Plate, 2, 1, 1, "2024-08-26 / 2024-07 (official alias to 3023b)",
            "fa3eeab92b077488bae3dbc0fe974ef3327a77f130776d2965f13d3ebc22ab57",
            V(1, "302301", Basic), V(26, "302326", WhiteBlack),
            V(40, "6514001", "https://www.lego.com/de-de/pick-and-build/pick-a-brick?appearsIn=40925"),
            // The official 3023 alias currently resolves to assembly 3023b.
            Scenery(28), Scenery(141), Scenery(9), Scenery(222), Scenery(308), Scenery(37)),
        P("3024", 3024, "Plate 1 x 1", BrickPartShape.Plate, 1, 1, 1, "2022-09-15 / 2022-05",
            "e053af4f232374b0c8da2dc0f9620bedf0576ca43d7c3ceebc6676050ae61da8", V(1, "302401", WhiteBricks),
            V(24, "302424", Basic), Scenery(21), Scenery(23), Scenery(192), Scenery(194)),
        P("3068b", 3068, "Tile 2 x 2 with groove", BrickPartShape.Tile, 2, 2, 1, "2024-07-29 / 2024-06",
            "57179cd9dc0ee31742b9947157636b1b5eafc8d98a283fbd99e9abf8fda977ec",
            V(1, "306801", WhiteTiles), V(23, "306823", CityBricks), V(26, "306826", CityTiles), V(194, "4211413", CityTiles)),
        P("3069b", 3069, "Tile 1 x 2 with groove", BrickPartShape.Tile, 2, 1, 1, "2010-07-05 / 2010-02",
            "31203056de061c115b007f68a564bb2383761844b9373098df0c94cc4b18046a", V(1, "306901", Basic),
            Scenery(21), Scenery(26), Scenery(194)),
        P("3070b", 3070, "Tile 1 x 1 with groove", BrickPartShape.Tile, 1, 1, 1, "2025-09-29 / 2025-09",
            "c7608c7e9f40c61747fb46c7107ef141b0a441e381768d2cdac0129f8ad03752", V(1, "307001", Tiles),
            V(21, "307021", Basic), V(24, "307024", Basic), V(26, "307026", CityRoof), Scenery(23), Scenery(199)),
        P("3039", 3039, "Slope brick 45 degrees 2 x 2", BrickPartShape.Slope, 2, 2, 3, "2008-07-01 / 2008-01",
            "301b762e26166a9629c143c83611619e1a12f5530f912cb3759973ab4f6c983d",
            V(1, "303901", Basic), V(21, "303921", RedSlopes),
            Scenery(106), Scenery(140), Scenery(141), Scenery(199)),
        P("3037", 3037, "Slope brick 45 degrees 2 x 4", BrickPartShape.Slope, 4, 2, 3, "2009-05-02 / 2009-01",
            "879b9e1226d6cccfde2779877489c184db02d2f926ddf069f674bf6057230909",
            V(1, "303701", WhiteSlopes), V(21, "303721", RedSlopes), V(26, "303726", CityRoof),
            Scenery(106), Scenery(140), Scenery(141), Scenery(199), Scenery(154)),
        P("3659", 3659, "Arch 1 x 4", BrickPartShape.Arch, 4, 1, 3, "2010-12-31 / 2010-03",
            "7544bbc1fae27eb339ee29a72900d411ade577a78a1686227af32ac0efce150c",
            V(1, "365901", WhiteSlopes), V(26, "365926", "https://www.lego.com/it-it/pick-and-build/pick-a-brick?appearsIn=70603")),
        .. ExpandedParts(),
        .. SceneryParts(),
        .. BuildingLibraryParts()
    ];

    /// <summary>
    /// Every entry here gets its colours from SceneryPalette only, so none carries an element ID.
    /// The shared palette is 1, 21, 23, 24, 26, 28, 192 and 194. As an iterator it runs once, when
    /// the Parts collection expression enumerates it.
    /// </summary>
    private static IEnumerable<BrickPartDefinition> BuildingLibraryParts()
    {
        // One of three entries whose palette adds 199, the others being 48288 and 87079. Entries
        // yield in listed order, which becomes their order in Parts and in their build group.
        yield return P("1751", 1751, "Tile 4 x 4", BrickPartShape.Tile, 4, 4, 1, "Part UPDATE 2023-02", "ce73a96e8da3544b9d84152c5ef8cb4b6e49520015a13d43d715b9f1d59798d5", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194, 199));
        yield return P("2356", 2356, "Brick 4 x 6", BrickPartShape.Brick, 6, 4, 3, "Part UPDATE 2025-09", "b6300e33401723a87731a0938592a2d297faf7c0f9370c264a742459e2736f4b", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("2445", 2445, "Plate 2 x 12", BrickPartShape.Plate, 12, 2, 1, "Part UPDATE 2003-03", "1a5bb74442dd985894e46af12d0e313856ba08d9d7c6f7ae4fc3b262e6df0942", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("2456", 2456, "Brick 2 x 6", BrickPartShape.Brick, 6, 2, 3, "Part UPDATE 2009-02", "59137cf0481aef7fffd3635459813bae50f67869612f64c88e7fcf6f3fd8d384", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("2465", 2465, "Brick 1 x 16", BrickPartShape.Brick, 16, 1, 3, "Part UPDATE 2009-02", "3237acda8a54e8835b93abd983b847ff1921d05d8ff52a8e1f3c47f88d98ec64", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("2653", 2653, "Brick 1 x 4 with Groove", BrickPartShape.Brick, 4, 1, 3, "Part UPDATE 2014-02", "b5f4789714b0f1b1e84ccbc7e7417ffeb4d885dd2e950a0b03c659beaa00547a", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3006", 3006, "Brick 2 x 10", BrickPartShape.Brick, 10, 2, 3, "Part UPDATE 2002-03", "fe6499b0e1b98113d736330debd5809665737c9c7b0c9345af8a673a793be905", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3007", 3007, "Brick 2 x 8", BrickPartShape.Brick, 8, 2, 3, "Part UPDATE 2014-01", "56d95663f63adcf860757d84a9e664a6359fbc51d7b0b425afe03186402b9696", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3026", 3026, "Plate 6 x 24", BrickPartShape.Plate, 24, 6, 1, "Part UPDATE 2002-03", "2ea68339a48b4f23855b0ab6a3351c2db9a2b4d2cf9ac244ef6b7f8f80bc54be", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3027", 3027, "Plate 6 x 16", BrickPartShape.Plate, 16, 6, 1, "Part UPDATE 2002-03", "5c564134cbf0f83f96064ea8f2da56d69a4dd8076d6e83e2c99d4f98274dc2c8", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3028", 3028, "Plate 6 x 12", BrickPartShape.Plate, 12, 6, 1, "Part UPDATE 2002-03", "52dfb92f2351b6a6ba5cc00039be58bc024ca50697d6d7aeae5d02a308b6fd33", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3029", 3029, "Plate 4 x 12", BrickPartShape.Plate, 12, 4, 1, "Part UPDATE 2002-03", "f4da0afd027802018b76267e98acdc485e7e6c45616738b424364aa7742e3f15", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3030", 3030, "Plate 4 x 10", BrickPartShape.Plate, 10, 4, 1, "Part UPDATE 2002-03", "9bb7ea91f82cc37dca948eb1624b5f0c877756a1afdec89692289adef5b7efef", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        // A height written in bricks converts at three plates each: 1 x 2 x 2 gives 6 here, 1 x 6
        // x 5 gives 15 and 2 x 2 x 6 gives 18 below.
        yield return P("3245a", 3245, "Brick 1 x 2 x 2", BrickPartShape.Brick, 2, 1, 6, "Part UPDATE 2004-01", "c82fb7774e2bb9296025ed0d1974464b52b5dd062fac0c3be6c592e57b7c5b24", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3456", 3456, "Plate 6 x 14", BrickPartShape.Plate, 14, 6, 1, "Part UPDATE 2003-03", "207fc73560ba28c1e4ce0dc3169c34d5f57161ff0f65b3345006216df4ad03b8", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3754", 3754, "Brick 1 x 6 x 5", BrickPartShape.Brick, 6, 1, 15, "Part UPDATE 2025-09", "4614fd954b1f60f3d02bc740893e628bb74f040b8bd153eea3acaf91774f81a8", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3795", 3795, "Plate 2 x 6", BrickPartShape.Plate, 6, 2, 1, "Part UPDATE 2025-09", "3a18cdb8f18fe9dba6fae79b525aee17be8bee71ea75fce3a794724d2a9b672f", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3832", 3832, "Plate 2 x 10", BrickPartShape.Plate, 10, 2, 1, "Part UPDATE 2003-03", "4928810faf064116f14126735c7a273df15c662fe1d648991c3a3c4cc79b0d49", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("3958", 3958, "Plate 6 x 6", BrickPartShape.Plate, 6, 6, 1, "Part UPDATE 2017-01", "9f64b46369f84ca4b172fd1a9e239cfd9bc17801d0999c38ef8847bf683e1dac", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4162", 4162, "Tile 1 x 8", BrickPartShape.Tile, 8, 1, 1, "Part UPDATE 2012-01", "558dae4d9439dfcf4290601873fb2e3ca7387dbe6c29a9478a12003ea604f8e9", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4201", 4201, "Brick 8 x 8", BrickPartShape.Brick, 8, 8, 3, "Part UPDATE 2025-09", "280d0bc87e2fb067a6dd1be5ffca4036310c8ab6b94f73312cf6d765c733e89f", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4202", 4202, "Brick 4 x 12", BrickPartShape.Brick, 12, 4, 3, "Part UPDATE 2025-09", "4b3203d2f61dfbc18fa623f98b9c45e817cbf3cb68b78750b6714bd642afc33e", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4204", 4204, "Brick 8 x 16", BrickPartShape.Brick, 16, 8, 3, "Part UPDATE 2025-09", "b63a0e16a6e4f3ed59ece0c2fd26878d755d65ae1df38c987938f5471d7cced8", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4216", 4216, "Brick 1 x 2 with Groove", BrickPartShape.Brick, 2, 1, 3, "Part UPDATE 2025-09", "0318e1bbdab2bc172019444a0108aac1d71be57c4000cf9b6927ca9636ba9031", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4217", 4217, "Brick 1 x 14 with Groove", BrickPartShape.Brick, 14, 1, 3, "Part UPDATE 2009-01", "f11c7147d68c82604d66ce733c2d75b83f3918ce12e5fd1d513abab1afb53e01", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4282", 4282, "Plate 2 x 16", BrickPartShape.Plate, 16, 2, 1, "Part UPDATE 2003-03", "8ac1c865bfccefeda7bc7ed5b1105a5389c3b303e5937f3f1ad6bf1736d384a0", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("4477", 4477, "Plate 1 x 10", BrickPartShape.Plate, 10, 1, 1, "Part UPDATE 2003-03", "4530db7fa36dc6039661336b73d0bf3ea80d8a6d24a8638e57f16d8fe20c501f", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("6056", 6056, "Brick 2 x 2 x 6 with Groove", BrickPartShape.Brick, 2, 2, 18, "Part UPDATE 2002-05", "ed5e26d242e8b0b370457cdee1f17d0505bb57a4cc89d8729b9c586872a96d20", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("6112", 6112, "Brick 1 x 12", BrickPartShape.Brick, 12, 1, 3, "Part UPDATE 2009-02", "e903ef598ca391d4481d7c117c2fc8c33294c7b59607688137d8aefaa608c710", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("6212", 6212, "Brick 4 x 10", BrickPartShape.Brick, 10, 4, 3, "Part UPDATE 2025-09", "09cbfcc19711e70614f3a2e583b16bc8a3dc80172e2c5f8d9d5ea5db5883dbee", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        // "x 3" bricks get 9 plates, as do 14716, 30144 and 30145.
        yield return P("6213", 6213, "Brick 2 x 6 x 3", BrickPartShape.Brick, 6, 2, 9, "Part UPDATE 2018-01", "b5b84585f57fb86fb2c8195c87f64f5260d577979dee638b0e7101037322bd45", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("6636", 6636, "Tile 1 x 6", BrickPartShape.Tile, 6, 1, 1, "Part UPDATE 2009-03", "e4bd77135a542e0953fd9d6e08e050911ce920582f0e1020f02bedcd9cbee84d", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("11212", 11212, "Plate 3 x 3", BrickPartShape.Plate, 3, 3, 1, "Part UPDATE 2012-03", "c527adbbc5db2983cdc9d0b28481d57a248fd0125d8aa00c13aebd7c32b6633f", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("14716", 14716, "Brick 1 x 1 x 3", BrickPartShape.Brick, 1, 1, 9, "Part UPDATE 2014-01", "6a65d7df417ff6a3eb91334cc6db5a6e51dc5a916281d9d732b253eb334fa668", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("26603", 26603, "Tile 2 x 3", BrickPartShape.Tile, 3, 2, 1, "Part UPDATE 2016-01", "74bc4947791435f65463427b1a0c187ed5861256256698b45696d2148daa67eb", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        // The largest footprint in this list, 24 × 12 = 288 studs. Its shape is Brick, so it goes
        // to the "stenen" group.
        yield return P("30072", 30072, "Brick 12 x 24", BrickPartShape.Brick, 24, 12, 3, "Part UPDATE 2025-09", "f28ad2095ce62c37c64c1980e937a1bc765c344f842b20bd00ea630153dcd4e5", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("30144", 30144, "Brick 2 x 4 x 3", BrickPartShape.Brick, 4, 2, 9, "Part UPDATE 2025-12", "f877632349c9b9e388f43ed417c022b15dba176dfc547456b9ae495946022259", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("30145", 30145, "Brick 2 x 2 x 3", BrickPartShape.Brick, 2, 2, 9, "Part UPDATE 2025-08", "5711237b505225b318ebb2c69ad77e7d599285505ee1eaf82418c3f8af7bdad9", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("41539", 41539, "Plate 8 x 8", BrickPartShape.Plate, 8, 8, 1, "Part UPDATE 2004-04", "8b07f1bb13a223f20d2587560540a584d99fdab788c234168e57c18ad796d084", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("48288", 48288, "Tile 8 x 16", BrickPartShape.Tile, 16, 8, 1, "Part UPDATE 2025-09", "747602cd513690beb4ad77f97a805719b31760165c5ec48827db8551becf3e14", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194, 199));
        yield return P("60479", 60479, "Plate 1 x 12", BrickPartShape.Plate, 12, 1, 1, "Part UPDATE 2009-02", "4cc9f46de13bd157dbbf16757bed1becee52253848fc1827d6c18477b94907b3", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("63864", 63864, "Tile 1 x 3", BrickPartShape.Tile, 3, 1, 1, "Part UPDATE 2019-01", "040f04315bec9f44a0250220303aa74c9661e6a8f26c2539a80effee0a27887d", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("69729", 69729, "Tile 2 x 6", BrickPartShape.Tile, 6, 2, 1, "Part UPDATE 2020-03", "2145aca5aa453d2a7ba512fb6be58ce7a77e9136fbbc137536aa759ef377ec61", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("87079", 87079, "Tile 2 x 4", BrickPartShape.Tile, 4, 2, 1, "Part UPDATE 2025-04", "bb9846478e000ce54f7ffad0ea82cb9e4a3e98e1a1b8d04799d4b26a2ac52eeb", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194, 199));
        yield return P("88393", 88393, "Brick 1 x 2 x 5 with Groove", BrickPartShape.Brick, 2, 1, 15, "Part UPDATE 2010-02", "70be13d658390f68e5d07388a0ee6941ef57cf14909ed444435048a68652d45c", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("91988", 91988, "Plate 2 x 14", BrickPartShape.Plate, 14, 2, 1, "Part UPDATE 2012-02", "873411a516fab0f053bbbf77cfd8d9babc64647d6432400a42a0026635debb42", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
        yield return P("92438", 92438, "Plate 8 x 16", BrickPartShape.Plate, 16, 8, 1, "Part UPDATE 2011-01", "d180860e2598fa2576ef9d7af7084179c04bf5f5092662c491ee1b90576657e4", SceneryPalette(1, 21, 23, 24, 26, 28, 192, 194));
    }

    /// <summary>
    /// Mixes P entries, which carry only a library file source, with G entries that also pass an
    /// explicit BrickPartGeometry and stud positions. G entries list the geometry's own subfile
    /// sources through M.
    /// </summary>
    private static IEnumerable<BrickPartDefinition> ExpandedParts()
    {
        // The page constant a V entry names is just its evidence link; it does not restrict which
        // parts or colours may use it.
        yield return P("3008", 3008, "Brick 1 x 8", BrickPartShape.Brick, 8, 1, 3, "Part UPDATE 2004-03", "961b645476d8ae0a68c7c9a12be0521510737ad2b1eecd690302912a8dc81828", V(1, "300801", WhiteSlopes), V(26, "300826", CityBricks));
        yield return P("3009", 3009, "Brick 1 x 6", BrickPartShape.Brick, 6, 1, 3, "Part UPDATE 2003-03", "950a186800b17a778e6c4b91420b1846df98c2bdbac8a551cfe7f74ddc831a3e", V(1, "300901", Basic));
        yield return P("6111", 6111, "Brick 1 x 10", BrickPartShape.Brick, 10, 1, 3, "Part UPDATE 2009-02", "47beeadaec767df2caa76362bdd3d6a46e7439b822e3548cc75f638a76b7ec8c", V(1, "611101", LongWhite));
        yield return P("3622", 3622, "Brick 1 x 3", BrickPartShape.Brick, 3, 1, 3, "Part UPDATE 2004-02", "9317bcec4fbcddbd38ed3972d25ea95d685101904f3ed86c7e769a9f356245d8", V(1, "362201", LongWhite));
        yield return P("3021", 3021, "Plate 2 x 3", BrickPartShape.Plate, 3, 2, 1, "Part UPDATE 2002-03", "ad56a79b7c774b99d30a54bd1e198ab95918ba3d1bcfc6a788ca15cf05d757e8", V(1, "302101", WhiteTiles));
        // Verified V colours and Scenery colours travel together in one params array; 3031 ends
        // with two scenery colours after its four verified ones.
        yield return P("3031", 3031, "Plate 4 x 4", BrickPartShape.Plate, 4, 4, 1, "Part UPDATE 2002-03", "e67436538e47cb38b8352e91c2b5b7c7c274e070912603e5e9fc0b4513962338",
            V(1, "4243812", Basic), V(28, "4243821", EarthParts), V(192, "4243838", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00004"),
            V(5, "4243824", Basic), Scenery(194), Scenery(26));
        yield return P("3032", 3032, "Plate 4 x 6", BrickPartShape.Plate, 6, 4, 1, "Part UPDATE 2002-03", "35e8b828a5bf21de83ca898a49b9725e6d08d5752ad6eb57910f27086108ca1f", V(1, "303201", Basic));
        yield return P("3033", 3033, "Plate 6 x 10", BrickPartShape.Plate, 10, 6, 1, "Part UPDATE 2003-03", "fccb28156f2a418eb0e9dc4f73cf51da4f13c5f5dadaa76e5bb643273e8c2067", V(1, "4528341", PrimaryBricks));
        yield return P("3034", 3034, "Plate 2 x 8", BrickPartShape.Plate, 8, 2, 1, "Part UPDATE 2003-03", "035f4ac31ecad8943fd0ac6baa155c6ff38c75a4d8ef1083fb2afa48b166a845", V(1, "303401", Basic));
        yield return P("3035", 3035, "Plate 4 x 8", BrickPartShape.Plate, 8, 4, 1, "Part UPDATE 2025-09", "325a0682753f92e97145d8e750cd86ac31af565a852554725f9bff27a1fd8cb8", V(1, "303501", WhiteSlopes));
        yield return P("3036", 3036, "Plate 6 x 8", BrickPartShape.Plate, 8, 6, 1, "Part UPDATE 2025-09", "3074a0b2952f5d9903ac2fe2196a8110e1553fd245a1d8bc7ccb43f99c654d38", V(1, "303601", LongPlates));
        yield return P("3460", 3460, "Plate 1 x 8", BrickPartShape.Plate, 8, 1, 1, "Part UPDATE 2024-01", "a236ed5a1efb4844f2eebafc6096a90571607af30e287b307400dcdea44f438f", V(1, "346001", LongWhite));
        yield return P("3666", 3666, "Plate 1 x 6", BrickPartShape.Plate, 6, 1, 1, "Part UPDATE 2023-02", "f4fc83d8c3fc1df32c1a217dc09775a99fad1ced348cffc5167f9c6a69aa9bca", V(1, "366601", LongPlates), V(192, "4221590", LongWhite));
        yield return P("3710", 3710, "Plate 1 x 4", BrickPartShape.Plate, 4, 1, 1, "Part UPDATE 2023-06", "1a2d17e3e35750ccf02a54c7aee0cf7485c1c8596492746fc798d341399a3a6e",
            V(1, "371001", LongWhite), V(192, "4211190", "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00017"));
        yield return P("3623", 3623, "Plate 1 x 3", BrickPartShape.Plate, 3, 1, 1, "Part UPDATE 2017-01", "08f74845fceb4b39976d8ba56c0d59970483b8956cc59eb08e9f01ca579467e2",
            V(1, "362301", LongWhite), V(192, "4211152", "https://www.lego.com/en-gb/pick-and-build/pick-a-brick?elementGroup=EG00017"),
            V(28, "4107758", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00122"));
        yield return P("2431", 2431, "Tile 1 x 4 with groove", BrickPartShape.Tile, 4, 1, 1, "Part UPDATE 2010-02", "8e5999a1352d8204101b2311ca435f88c7d7af20fb8214fa588e9bacd3942315", V(1, "243101", WhiteTiles));
        // The single stud sits at the part centre (0, 0), and the hole radius .1 is 4 LDU. The
        // first geometry value, .6, is three plates; every G entry in this class except the 3811
        // baseplate (.1) follows height × 0.2.
        yield return G("3062b",3062,"Brick 1 x 1 round with hollow stud",BrickPartShape.RoundBrick,1,1,3,"Part UPDATE 2022-02","cea4d47bad2ba17130e8fdd298f4f0b0dd4efdaf6edadd3bdd5e089e1cb60bac",new BrickPartGeometry(.6,0,0,.1,null,null,new[]{new BrickPartHole(0,0,.1)},null,new[]{new BrickRoundSection(0,.125,.2,.15),new BrickRoundSection(.125,.5,.25,.15),new BrickRoundSection(.5,.6,.25,.1)},null,null,new BrickCatalogSource[]{M("s/3062bs01","2022-02","b1c8fbaebfab27230569a83c3e47853b7b7b98f9229c2d9540f4f86e9aff0325")}),new[]{new BrickStudPosition(0,0)},
            V(1, "306201", PrimaryBricks), V(192, "4211183", EarthParts), V(194, "4211412", EarthParts), V(26, "306226", "https://www.lego.com/nl-nl/pick-and-build/pick-a-brick?appearsIn=71841"),
            Scenery(308), Scenery(9), Scenery(28), Scenery(141), Scenery(222), Scenery(37), Scenery(119), Scenery(106));
        // AxleCross supplies the axle-hole outline and AxleSource its provenance. StudGrid(2,2)
        // yields four studs at ±0.25. The colour 192 entry comes from Inventory with an empty
        // element ID.
        yield return G("3941",3941,"Brick 2 x 2 round without reinforcement",BrickPartShape.RoundBrick,2,2,3,"Part UPDATE 2020-01","d0cf49833082c39c358c248fd19c7568030ffc43d7add011feae168d5ad6e693",new BrickPartGeometry(.6,0,0,0,null,null,new[]{new BrickPartHole(0,0,.15)},null,new[]{new BrickRoundSection(0,.5,.5,.4),new BrickRoundSection(.1,.5,.2,.15),new BrickRoundSection(.5,.6,.5,.15)},null,AxleCross(),new BrickCatalogSource[]{M("s/3941s01","2020-01","0285481f2422f6e098a36f26cb5337338a26048c348a266a2220e154e6f3a7a2"),AxleSource()}),StudGrid(2,2),
            Inventory(192, TreeInventory, "Official LEGO Masters Tree inventory, Medium Tree, page 2: 3941 Reddish Brown; element ID not published", "76fad480d0936bcf2e3c83ee7776d52f4768dc2590503413c8e9cc81cb8d6321"),
            Scenery(26), Scenery(1), Scenery(5), Scenery(308), Scenery(37), Scenery(28), Scenery(119), Scenery(141), Scenery(222), Scenery(9), Scenery(106), Scenery(24), Scenery(21));
        // Uses the same AxleCross outline as 3941, but its round sections stop at
        // WorldUnitsPerPlate because the part is one plate tall.
        yield return G("4032a",4032,"Plate 2 x 2 round with axle hole",BrickPartShape.RoundPlate,2,2,1,"Part UPDATE 2022-02","ac5774e2a8eeb9811db795707f6c03cc0b834313b9b9ac5ba25dbb576c9851cb",new BrickPartGeometry(WorldUnitsPerPlate,0,0,0,null,null,new[]{new BrickPartHole(0,0,.15)},null,new[]{new BrickRoundSection(0,.1,.5,.4),new BrickRoundSection(0,.1,.2,.15),new BrickRoundSection(.1,WorldUnitsPerPlate,.5,.15)},null,AxleCross(),new BrickCatalogSource[]{M("s/4032s01","2022-02","0b12443c9f5975afabecf7ad9e50384a0237deb74d3fc641705e25cf3a544bb3"),AxleSource()}),StudGrid(2,2),
            V(1, "403201", WhiteBricks), V(28, "403228", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00027"), V(194, "4211475", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00002"),
            Scenery(26), Scenery(37), Scenery(119), Scenery(24), Scenery(106), Scenery(141), Scenery(9), Scenery(222), Scenery(21));
        // The geometry source repeats the part's own file name and hash instead of pointing at a
        // subfile.
        yield return G("6141",6141,"Plate 1 x 1 round",BrickPartShape.RoundPlate,1,1,1,"Part UPDATE 2015-01","fb2cd4fad207392508bd2ca8b5469b1c351b692e111aa06b55da55d53fd44dd7",new BrickPartGeometry(WorldUnitsPerPlate,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.125,.2,.15),new BrickRoundSection(.125,WorldUnitsPerPlate,.25,0)},null,null,new BrickCatalogSource[]{M("6141","2015-01","fb2cd4fad207392508bd2ca8b5469b1c351b692e111aa06b55da55d53fd44dd7")}),new[]{new BrickStudPosition(0,0)},
            V(1, "614101", SmallRound), V(21, "614121", SmallRound), Scenery(222), Scenery(28), Scenery(141), Scenery(9), Scenery(106), Scenery(119), Scenery(37), Scenery(24));
        // Built with a hand-made BrickPartColour and an empty stud array, unlike the V-based
        // entries around it.
        yield return G("4150",4150,"Tile 2 x 2 round with cross underside stud",BrickPartShape.RoundTile,2,2,1,"Part UPDATE 2014-02","1117379e8ce3e91def65b7b652d32dbb467627d433d9a78a1595612b09c0e317",new BrickPartGeometry(WorldUnitsPerPlate,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.1,.5,.4),new BrickRoundSection(.1,WorldUnitsPerPlate,.5,0)},null,null,new BrickCatalogSource[]{M("s/4150s01","2014-02","040ea6a7deb11406c599c59c4c6bc04d99aef1cb6da18cc67166d65df794bfa9")}),Array.Empty<BrickStudPosition>(),
            new BrickPartColour(1, "415001", new BrickCatalogSource("https://www.lego.com/cdn/product-assets/product.bi.core.pdf/6020883.pdf", "Official LEGO 10218 Book 2 inventory, page 78: white element 415001", "bb08b82f2e63f8279d591a580b36be05c68dfe34afe2c7457e610aa70d3ccdd6", VerifiedOn)),
            Scenery(26));
        // Part id 35381 is recorded with sources for file 98138 and two of its subfiles, and gets
        // no studs.
        yield return G("35381",35381,"Tile 1 x 1 round with groove",BrickPartShape.RoundTile,1,1,1,"Part Alias UPDATE 2025-05 to 98138","bd59236bb2ea6cad8c33f3c76996606e6180cb0cd3329fc9bd625bc376611a97",new BrickPartGeometry(WorldUnitsPerPlate,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.025,.225,.2),new BrickRoundSection(.025,.1,.25,.2),new BrickRoundSection(.1,WorldUnitsPerPlate,.25,0)},null,null,new BrickCatalogSource[]{M("98138","2025-05","1d506f39ea2bf69757206009498025381bbf28d9fa0b79385a30f4c5fa37f111"),M("s/98138s01","2020-01","dff4bf55eb5b4d6a8f3889fc208b5946a8f7b139e297a1edb67e2f976fc165b9"),M("s/98138s02","2020-01","5bda194e7fcb4eaac3211f712ec73a18988f4312fc94aade40722b1e9da00548")}),Array.Empty<BrickStudPosition>(),
            V(1, "6284572", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00002"), V(26, "6284070", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00122"), V(192, "6284586", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?elementGroup=EG00002"));
        // SmallLeafConnectors is called again for the stud list, so it gets the same six points
        // that SmallLeaf uses for lobes and holes.
        yield return G("2423",2423,"Plant leaves 4 x 3",BrickPartShape.Leaf,3,4,1,"Part UPDATE 2020-03","27808cbd7241d9c532cd5564dfb0e13dc7693e70665e3fa28fd2d124562009e4",SmallLeaf(),SmallLeafConnectors(),
            V(28, "6268814", GreenParts), Scenery(141), Scenery(222), Scenery(9));
        // Gets no studs; its six connectors exist only inside the LargeLeaf geometry.
        yield return G("2417",2417,"Plant leaves 6 x 5",BrickPartShape.Leaf,5,6,1,"Part UPDATE 2025-09","772846bdefcf0ed9824d6418ae4f3def39d6d1ddecb41aeeb0cfee6f14218b71",LargeLeaf(),Array.Empty<BrickStudPosition>(),
            V(28, "6266968", GreenParts), Scenery(141), Scenery(222), Scenery(9), Scenery(37));
        // Footprint x 1, z 2, with height 2 plates (.4). Its profile from Curve11477 spans x from
        // -.5 to .5, the 1.0 world units of two studs.
        yield return G("11477",11477,"Slope brick curved 2 x 1 x 2/3",BrickPartShape.CurvedSlope,1,2,2,"Part UPDATE 2013-01","fed74af9f56bcb149a7f67af4b427c261b41d24d15ed7a3466e24170377a0ba6",new BrickPartGeometry(.4,0,0,0,null,null,null,null,null,Curve11477(),null,new BrickCatalogSource[]{M("s/11477s01","2023-01","bc00e46f3d79f0569d3952eb20b91ae2402121d483945fce7e51f3322fdaea21")}),Array.Empty<BrickStudPosition>(),
            V(28, "6047426", GreenParts));
        // Three plates tall (.6). The Curve50950 profile spans x from -.75 to .75, the 1.5 world
        // units of three studs.
        yield return G("50950",50950,"Slope brick curved 3 x 1",BrickPartShape.CurvedSlope,1,3,3,"Part UPDATE 2026-06","95ce8c0315699aa02e600e36a9fed48f991e95974c536ede259caa5c12c7dd9d",new BrickPartGeometry(.6,0,0,0,null,null,null,null,null,Curve50950(),null,new BrickCatalogSource[]{M("s/50950s01","2026-06","60849823f4bdc411b403c5e28c515e7e114bfd3bd5c456bf50892255d99efad4")}),Array.Empty<BrickStudPosition>(),
            V(1, "4249112", WhiteBricks));
        // StudGrid(32, 32) yields 1024 stud positions. The only colour comes from Inventory with
        // both the element ID and the hash empty.
        yield return G("3811",3811,"Baseplate 32 x 32",BrickPartShape.Baseplate,32,32,1,"Part UPDATE 2025-09","29a46b28034c13c84858b46fd26521df19c63c06c7b8f65ce32a88aeab46f637",new BrickPartGeometry(.1,0,0,0,null,null,null,null,null,null,null,new BrickCatalogSource[]{M("s/3811s01","2025-09","42e6ed4ed7a2a407dd1ed54c650d429ecb0c97b984f5a778db4d773fc0831291")}),StudGrid(32,32),
            Inventory(23, "https://www.lego.com/en-us/product/blue-baseplate-10714", "Official one-piece blue 32 x 32 baseplate product; element ID not published", ""));
        // The footprint is x 1, z 2, the reverse of the order in its name.
        yield return P("3040b", 3040, "Slope brick 45 degrees 2 x 1", BrickPartShape.Slope, 1, 2, 3, "Part UPDATE 2004-04", "47a73c42c206e34c11f6d54a48ee186e53a5a941d56923b5221bd244f7926fed", V(1, "4121932", Basic), V(21, "4121934", Basic), Scenery(154));
        // Nine plates tall, so 1.8 world units. Its only colour is 40, Transparent.
        yield return G("60581",60581,"Panel 1 x 4 x 3 reinforced",BrickPartShape.Panel,4,1,9,"Part UPDATE 2026-07; official alias 35323 UPDATE 2025-05","459223745e29735c388c70ada32c70d20f50612866960e3cd23256682ac17456",new BrickPartGeometry(1.8,0,0,.1,null,null,null,null,null,null,null,new BrickCatalogSource[]{M("s/60581s01","2026-07; 4 LDU front sheet, side supports, hollow top studs","7d1959a8dc86472a2d41f7beac6a52e5fe9909e3f350b2d10e20eb0e21704526"),M("35323","2025-05 official alias to 60581","3bb0f991d98fedf9f2be8cde003d05e94fe11e1d49d7d257b93e123690ee8572")}),StudGrid(4,1),
            V(40, "6514156", "https://www.lego.com/en-us/pick-and-build/pick-a-brick?appearsIn=75419&perPage=100&sort=created_at-desc"));
        // Recorded only in colour 40, with the element ID taken from a PDF inventory document
        // rather than one of the page constants.
        yield return P("3065", 3065, "Brick 1 x 2 without centre pin", BrickPartShape.Brick, 2, 1, 3, "Part UPDATE 2025-06; clear inventory element 306540", "9c22d444dff44315f0ce51550aa09a76d6272f31af41bf3215a32d12f3cbd762",
            V(40, "306540", "https://www.lego.com/cdn/product-assets/product.bi.core.pdf/6187056.pdf"));
    }

    /// <summary>
    /// Derives Rgb24 by dropping the first character and parsing the rest as invariant hex:
    /// "#B40000" gives 0xB40000 = 11796480. A malformed string throws FormatException during type
    /// initialisation.
    /// </summary>
    private static BrickColourDefinition C(int id, string name, string hex)
    {
        return new(id, name, hex,
            int.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture), ColourSource);
    }

    /// <summary>
    /// Marks a part/colour pair as scenery: the element ID is empty, Scenery is set true, and the
    /// evidence is the same configuration file and hash as ColourSource, with its own revision
    /// text.
    /// </summary>
    private static BrickPartColour Scenery(int colour)
    {
        return new(colour, "", new BrickCatalogSource(
            "https://library.ldraw.org/library/official/LDConfig.ldr",
            "FunCraft scenery colour: LDraw shape, LDConfig RGB, no LEGO element ID claimed",
            "d3490047460ad7a511b150006b009830fc52ecc1899b514c7380e9de644b3cfb",
            VerifiedOn)) { Scenery = true };
    }

    /// <summary>
    /// Makes one Scenery entry per ID, in argument order; a repeated ID yields two entries.
    /// </summary>
    private static BrickPartColour[] SceneryPalette(params int[] colours)
    {
        return colours.Select(Scenery).ToArray();
    }

    /// <summary>
    /// Records a pair backed by an inventory page. The element string is kept as given, and the
    /// source hash is empty.
    /// </summary>
    private static BrickPartColour V(int colour, string element, string url)
    {
        return new(colour, element, new(url, "Official Pick a Brick part/colour inventory; element ID as listed", "", VerifiedOn));
    }

    /// <summary>
    /// Builds a part whose source is the library file named after id, so id has to match that
    /// file's name (for example "3023" or "3068b"). It passes no geometry or stud list, unlike G.
    /// </summary>
    private static BrickPartDefinition P(string id, int design, string name, BrickPartShape shape,
        int x, int z, int height, string revision, string hash, params BrickPartColour[] colours)
    {
        return new(id, design, name, shape, new(x, z, height), new(
            $"https://library.ldraw.org/library/official/parts/{id}.dat", revision, hash, VerifiedOn), colours);
    }

    /// <summary>
    /// Works like P, but routes the source through M and also passes geometry and explicit stud
    /// positions. An empty stud array records no top studs.
    /// </summary>
    private static BrickPartDefinition G(string id, int design, string name, BrickPartShape shape,
        int x, int z, int height, string revision, string hash, BrickPartGeometry geometry,
        BrickStudPosition[] studs, params BrickPartColour[] colours) => new(id, design, name, shape,
            new(x, z, height), M(id, revision, hash), colours, geometry, studs);

    /// <summary>
    /// Source record for a library file path such as "s/3941s01"; revision is free text and
    /// sometimes carries notes after a semicolon.
    /// </summary>
    private static BrickCatalogSource M(string id, string revision, string hash) => new(
        $"https://library.ldraw.org/library/official/parts/{id}.dat", revision, hash, VerifiedOn);

    /// <summary>
    /// Colour entry with an empty element ID and a caller-supplied source, for pairs documented
    /// somewhere other than the inventory page constants.
    /// </summary>
    private static BrickPartColour Inventory(int colour, string url, string revision, string hash)
        => new(colour, "", new(url, revision, hash, VerifiedOn));

    /// <summary>
    /// Centres an x-by-z grid on the origin with position = (index + .5 - count / 2) × 0.5. For
    /// StudGrid(2, 2), ix 0 gives (0.5 - 1) × 0.5 = -0.25 and ix 1 gives 0.25, yielding
    /// (-.25,-.25), (.25,-.25), (-.25,.25), (.25,.25). x varies fastest. An x or z of 0 gives an
    /// empty array.
    /// </summary>
    private static BrickStudPosition[] StudGrid(int x, int z) => Enumerable.Range(0, z).SelectMany(iz => Enumerable.Range(0, x).Select(ix => new BrickStudPosition((ix + .5 - x / 2.0) * WorldUnitsPerStud, (iz + .5 - z / 2.0) * WorldUnitsPerStud))).ToArray();
    /// <summary>
    /// Provenance for the outline returned by AxleCross; 3941 and 4032a both cite it.
    /// </summary>
    private static BrickCatalogSource AxleSource() => new("https://library.ldraw.org/library/official/p/axl5hol8.dat", "Primitive UPDATE 2022-01; measured 24-corner axle-hole outline", "95b2d384c0697cd5dd4ebcc9fd4ab2d005307af5aa611bea20ce832a91f8bc68", VerifiedOn);
    /// <summary>
    /// Twenty-four outline points in LDU, scaled by 0.025: (6, 0) becomes (0.15, 0), matching the
    /// .15 hole radius of the parts that use it. The angle increases from +x towards +z around the
    /// list.
    /// </summary>
    private static BrickStudPosition[] AxleCross() => new[] { (6.0,0.0),(5.6023,2.0),(4.0,2.0),(2.5,2.5),(2.0,4.0),(2.0,5.6023),(0.0,6.0),(-2.0,5.6023),(-2.0,4.0),(-2.5,2.5),(-4.0,2.0),(-5.6023,2.0),(-6.0,0.0),(-5.6023,-2.0),(-4.0,-2.0),(-2.5,-2.5),(-2.0,-4.0),(-2.0,-5.6023),(0.0,-6.0),(2.0,-5.6023),(2.0,-4.0),(2.5,-2.5),(4.0,-2.0),(5.6023,-2.0) }.Select(p => new BrickStudPosition(p.Item1 * 0.025, p.Item2 * 0.025)).ToArray();

    /// <summary>
    /// Converts leaf LDU coordinates to world units after adding shift to z: LeafPoint(0, -60, 30)
    /// gives (0, -30 × 0.025) = (0, -0.75). SmallLeaf uses shift 30 and LargeLeaf uses 10.
    /// </summary>
    private static BrickStudPosition LeafPoint(double x, double z, double shift) => new(x * 0.025, (z + shift) * 0.025);
    /// <summary>
    /// Six connector centres for 2423. Index 0 lands at (0, 0.75) and index 5 at (0, -0.75), and
    /// SmallLeaf sizes lobes by these indices.
    /// </summary>
    private static BrickStudPosition[] SmallLeafConnectors() => new[] { (0.0,0.0),(-20.0,-20.0),(20.0,-20.0),(-20.0,-40.0),(20.0,-40.0),(0.0,-60.0) }.Select(p => LeafPoint(p.Item1, p.Item2, 30)).ToArray();
    /// <summary>
    /// Builds the 2423 geometry from the six connectors: one lobe and one .1 hole per connector,
    /// five stem branches, and the connectors again in the fourth array slot.
    /// </summary>
    private static BrickPartGeometry SmallLeaf()
    {
        // Converts branch endpoints and width from LDU with the same +30 z shift as LeafPoint, so
        // the stems line up with the connector points.
        static BrickLeafBranch B(double ax, double az, double bx, double bz, double width) => new(ax * .025, (az + 30) * .025, bx * .025, (bz + 30) * .025, width * .025);
        var connectors = SmallLeafConnectors();
        // Lobe radius depends on the index: 10 LDU (0.25) for connector 0, 8 LDU (0.2) for
        // connector 5 and 6 LDU (0.15) for the rest. Reordering SmallLeafConnectors therefore
        // changes the lobe sizes.
        return new BrickPartGeometry(WorldUnitsPerPlate, 0.125, 0.2, .1, connectors.Select((p,i)=>new BrickLeafLobe(p.X,p.Z,(i==5?8:i==0?10:6)*.025)).ToArray(),
            new[]{B(0,-8,0,-54,8),B(0,-7,-20,-20,8),B(0,-7,20,-20,8),B(0,-28,-20,-40,8),B(0,-28,20,-40,8)},
            connectors.Select(p=>new BrickPartHole(p.X,p.Z,.1)).ToArray(), connectors,null,null,null,
            new BrickCatalogSource[]{M("2423","2020-03; centres, 3 LDU sheet, 4 LDU holes, 6/8/10 LDU lobes, 8 LDU stems","27808cbd7241d9c532cd5564dfb0e13dc7693e70665e3fa28fd2d124562009e4")});
    }
    private static BrickPartGeometry LargeLeaf()
    {
        // Same conversion as in SmallLeaf but with a +10 z shift, matching the LeafPoint shift
        // used for this leaf.
        static BrickLeafBranch B(double ax, double az, double bx, double bz, double width) => new(ax * .025, (az + 10) * .025, bx * .025, (bz + 10) * .025, width * .025);
        // Fourteen lobe centres in LDU, before the shift.
        var points = new[]{(-40.0,40.0),(-20.0,40.0),(20.0,40.0),(40.0,40.0),(-40.0,20.0),(40.0,20.0),(-40.0,0.0),(0.0,0.0),(40.0,0.0),(-20.0,-20.0),(20.0,-20.0),(-20.0,-40.0),(20.0,-40.0),(0.0,-60.0)};
        // Six connectors, each an LDU pair that also appears in points, converted the same way.
        var connectors = new[]{(40.0,40.0),(-40.0,40.0),(40.0,0.0),(0.0,0.0),(-40.0,0.0),(0.0,-60.0)}.Select(p=>LeafPoint(p.Item1,p.Item2,10)).ToArray();
        var lobes = points.Select(p=>LeafPoint(p.Item1,p.Item2,10)).ToArray();
        // A lobe gets radius .2 when connectors.Contains finds it, otherwise .15. Both arrays pass
        // through identical LeafPoint arithmetic, so a shared LDU pair produces equal coordinates.
        // Every one of the fourteen lobes gets a .1 hole, not only the connectors.
        return new BrickPartGeometry(WorldUnitsPerPlate, 0.125, 0.2,0,lobes.Select(p=>new BrickLeafLobe(p.X,p.Z,connectors.Contains(p)?.2:.15)).ToArray(),
            new[]{B(0,-54,0,4,8),B(0,0,-40,0,8),B(0,0,40,0,8),B(0,4,-20,24,8),B(0,4,20,24,8),B(-20,24,-20,40,8),B(20,24,20,40,8),B(-20,24,-40,40,8),B(20,24,40,40,8),B(-20,24,-40,20,8),B(20,24,40,20,8),B(0,-8,-20,-20,8),B(0,-8,20,-20,8),B(0,-28,-20,-40,8),B(0,-28,20,-40,8)},
            lobes.Select(p=>new BrickPartHole(p.X,p.Z,.1)).ToArray(), connectors,null,null,null,
            new BrickCatalogSource[]{M("2417","2025-09; 14 perforated lobes, 6 underside collars, 3 LDU sheet; no raised top studs","772846bdefcf0ed9824d6418ae4f3def39d6d1ddecb41aeeb0cfee6f14218b71")});
    }
    /// <summary>
    /// Samples the 11477 profile at 17 angles evenly spaced from 0 to π/4, and clamps each point
    /// into the part's box: x within ±.5, z within .1 to .4.
    /// </summary>
    private static BrickSlopeProfilePoint[] Curve11477()
    {
        var points = new BrickSlopeProfilePoint[17];
        for (var i=0;i<points.Length;i++)
        {
            // Seventeen points give sixteen steps of π/64; i = 0 is angle 0 and i = 16 is π/4.
            var angle = double.Pi/4*i/(points.Length-1);
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // At angle 0, x = (20 - 40) × .025 = -.5 and z = (28.9719 - 24.972) × .025 ≈ .099998,
            // clamped to .1. At π/4, cos + sin ≈ 1.41421, so z ≈ (40.972 - 24.972) × .025 = .4 and
            // x = .5.
            points[i] = new(Math.Clamp((20-40*cos+40*sin)*.025,-.5,.5),Math.Clamp((-(24.972-28.9719*(cos+sin)))*.025,.1,.4));
        }
        // Pins the endpoints to the exact box corners so floating-point rounding in the formula
        // cannot leave them slightly inside.
        points[0] = new(-.5,.1);points[^1]=new(.5,.4);
        return points;
    }
    /// <summary>
    /// Samples the 50950 profile the same way, inside a box of x within ±.75 and z within .1 to .6.
    /// </summary>
    private static BrickSlopeProfilePoint[] Curve50950()
    {
        var points = new BrickSlopeProfilePoint[17];
        for (var i=0;i<points.Length;i++)
        {
            // Runs the angle backwards, from π/4 at i = 0 down to 0 at i = 16, so the points still
            // go from x = -.75 to x = .75.
            var angle = double.Pi/4*(points.Length-1-i)/(points.Length-1);
            // At π/4, sin ≈ .70711 gives x = (30 - 60.0) × .025 = -.75 and z = (68.2828 × .70711 -
            // 44.2828) × .025 ≈ .1. At angle 0, x = 30 × .025 = .75 and z = 24 × .025 = .6.
            points[i] = new(Math.Clamp((30-84.8536*Math.Sin(angle))*.025,-.75,.75),Math.Clamp((-44.2828+68.2828*Math.Cos(angle))*.025,.1,.6));
        }
        // Same endpoint pinning as in Curve11477, for the ±.75 by .1 to .6 box.
        points[0] = new(-.75,.1);points[^1]=new(.75,.6);
        return points;
    }

    /// <summary>
    /// Six scenery parts whose colours come only from palettes. Their geometry consists solely of
    /// round sections, each citing the part's own file.
    /// </summary>
    private static IEnumerable<BrickPartDefinition> SceneryParts()
    {
        var solid = SceneryPalette(1, 21, 24, 26, 28, 141);
        var cone2 = SceneryPalette(1, 26, 28, 141, 194, 199, 37);
        var cone4 = SceneryPalette(1, 26, 28, 141, 37);
        var disc4 = SceneryPalette(1, 26, 28, 141, 194, 199);
        var dish = SceneryPalette(1, 26, 28, 141, 37, 106, 24, 9, 222);
        var wideDish = SceneryPalette(1, 26, 28, 141, 37, 106, 9);
        // Three plates (.6). The third section value narrows from .25 to .2, and there is one
        // centre stud.
        yield return G("4589",4589,"Cone 1 x 1",BrickPartShape.RoundBrick,1,1,3,"Part UPDATE 2010-03","bce02358484d09c47c3d8f5d512425ca2bc7b1ad1be39b8bc743ce12b38f0c9e",new BrickPartGeometry(.6,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.1,.25,0),new BrickRoundSection(.1,.6,.2,0)},null,null,new BrickCatalogSource[]{M("4589","2010-03","bce02358484d09c47c3d8f5d512425ca2bc7b1ad1be39b8bc743ce12b38f0c9e")}),new[]{new BrickStudPosition(0,0)},solid);
        // Six plates (1.2), in five bands whose third value steps down from .5, half the 2-stud
        // width, to .3.
        yield return G("3942c",3942,"Cone 2 x 2 x 2 with hollow stud",BrickPartShape.RoundBrick,2,2,6,"Part UPDATE 2025-09","02e03df4bbb3bd27f7ad2d86ce0a2764fe366109ab5791d42f8740b0a32ecf23",new BrickPartGeometry(1.2,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.3,.5,0),new BrickRoundSection(.3,.5,.45,0),new BrickRoundSection(.5,.7,.41,0),new BrickRoundSection(.7,1,.36,0),new BrickRoundSection(1,1.2,.3,0)},null,null,new BrickCatalogSource[]{M("3942c","2025-09","02e03df4bbb3bd27f7ad2d86ce0a2764fe366109ab5791d42f8740b0a32ecf23")}),new[]{new BrickStudPosition(0,0)},cone2);
        // The third section value starts at 1, half the 4-stud width of 2 world units, and shrinks
        // to .59 over six plates.
        yield return G("3943b",3943,"Cone 4 x 4 x 2 with axle hole",BrickPartShape.RoundBrick,4,4,6,"Part UPDATE 2022-02","9939d244a41a868d94a3531507fef0c825e12a2769c05264e585a7b1686827b5",new BrickPartGeometry(1.2,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,WorldUnitsPerPlate,1,0),new BrickRoundSection(WorldUnitsPerPlate,.4,.95,0),new BrickRoundSection(.4,.6,.84,0),new BrickRoundSection(.6,.8,.75,0),new BrickRoundSection(.8,1,.66,0),new BrickRoundSection(1,1.2,.59,0)},null,null,new BrickCatalogSource[]{M("3943b","2022-02","9939d244a41a868d94a3531507fef0c825e12a2769c05264e585a7b1686827b5")}),new[]{new BrickStudPosition(0,0)},cone4);
        // A single round section covering the full plate height, with no stud positions.
        yield return G("60474",60474,"Plate 4 x 4 round with hole and snapstud",BrickPartShape.RoundPlate,4,4,1,"Part UPDATE 2011-02","848d6dc06f8fea18a17af0ea16e4d30109cc37285763e9060767b2790a504967",new BrickPartGeometry(WorldUnitsPerPlate,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,WorldUnitsPerPlate,1,0)},null,null,new BrickCatalogSource[]{M("60474","2011-02","848d6dc06f8fea18a17af0ea16e4d30109cc37285763e9060767b2790a504967")}),Array.Empty<BrickStudPosition>(),disc4);
        yield return G("3960",3960,"Dish 4 x 4 inverted",BrickPartShape.RoundPlate,4,4,2,"Part UPDATE 2025-09","3274a8c7dec94afa426be8e3efcdeafb2ee30ae806b10bcd33b26b965b11e6c3",new BrickPartGeometry(.4,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,.3,1,0),new BrickRoundSection(.3,.4,.74,0)},null,null,new BrickCatalogSource[]{M("3960","2025-09","3274a8c7dec94afa426be8e3efcdeafb2ee30ae806b10bcd33b26b965b11e6c3")}),Array.Empty<BrickStudPosition>(),dish);
        // The first section's third value is 1.5, half the 6-stud width of 3 world units.
        yield return G("44375a",44375,"Dish 6 x 6 inverted with hollow studs",BrickPartShape.RoundPlate,6,6,2,"Part UPDATE 2012-02","2926f2f74d75105bfc0b206f8f01bbf1b4c1b15d636dfe536c569e26b1a7a225",new BrickPartGeometry(.4,0,0,0,null,null,null,null,new[]{new BrickRoundSection(0,WorldUnitsPerPlate,1.5,0),new BrickRoundSection(WorldUnitsPerPlate,.3,1.35,0),new BrickRoundSection(.3,.4,1.08,0)},null,null,new BrickCatalogSource[]{M("44375a","2012-02","2926f2f74d75105bfc0b206f8f01bbf1b4c1b15d636dfe536c569e26b1a7a225")}),Array.Empty<BrickStudPosition>(),wideDish);
    }

    /// <summary>
    /// The first read builds the groups from Parts; later reads return the same list.
    /// </summary>
    public static IReadOnlyList<BrickPartBuildGroup> BuildGroups => PartBuildGroups.Value;

    /// <summary>
    /// Groups come out in the listed order. Each holds the parts, in Parts order, whose shape maps
    /// to its id through BuildGroupId and which BrickPartCollision.Supports accepts. BuildGroupId
    /// never returns "techniek" or "figuren-accessoires", so those two lists stay empty. The Lazy
    /// wrapper keeps the Supports calls out of type initialisation until BuildGroups is first read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BrickPartBuildGroup>> PartBuildGroups = new(() =>
        Array.AsReadOnly(new[]{("stenen","Stenen"),("platen","Platen en bouwplaten"),
            ("tegels","Tegels"),("rond","Ronde onderdelen"),("natuur","Natuur"),
            ("daken-bogen","Daken en bogen"),("ramen-deuren","Ramen en deuren"),
            ("techniek","Techniek"),("figuren-accessoires","Figuren en accessoires"),
            ("overig","Overige onderdelen")}
        .Select(g => new BrickPartBuildGroup(g.Item1, g.Item2, Array.AsReadOnly(Parts.Where(p =>
            BuildGroupId(p.Shape) == g.Item1 && BrickPartCollision.Supports(p)).ToArray())))
        .ToArray()));

    /// <summary>
    /// An id that TryGetPart cannot find, null included, falls back to "overig", so First always
    /// finds a group. A known part gets its shape's group even when Supports left it out of that
    /// group's list.
    /// </summary>
    public static BrickPartBuildGroup BuildGroupForPart(string partId) =>
        BuildGroups.First(g => g.Id == (TryGetPart(partId, out var part) ? BuildGroupId(part.Shape) : "overig"));

    /// <summary>
    /// Every shape value not named in an arm maps to "overig".
    /// </summary>
    private static string BuildGroupId(BrickPartShape shape) => shape switch
    {
        BrickPartShape.Brick => "stenen",
        BrickPartShape.Plate or BrickPartShape.Baseplate => "platen",
        BrickPartShape.Tile => "tegels",
        BrickPartShape.RoundBrick or BrickPartShape.RoundPlate or BrickPartShape.RoundTile => "rond",
        BrickPartShape.Leaf => "natuur",
        BrickPartShape.Slope or BrickPartShape.Arch or BrickPartShape.CurvedSlope => "daken-bogen",
        BrickPartShape.Panel => "ramen-deuren",
        _ => "overig"
    };

    /// <summary>
    /// Uses ordinal comparison, so ids are case-sensitive and "3068B" does not find "3068b". This
    /// field must stay below Parts and above LegacyCellColours, because static initialisers run in
    /// order and GetPart reads it.
    /// </summary>
    private static readonly Dictionary<string, BrickPartDefinition> ByPart =
        Parts.ToDictionary(part => part.PartId, StringComparer.Ordinal);
    /// <summary>
    /// Keyed by LegoColourId; a duplicate ID throws here, during type initialisation.
    /// </summary>
    private static readonly Dictionary<int, BrickColourDefinition> ByColour =
        Colours.ToDictionary(colour => colour.LegoColourId);
    /// <summary>
    /// Per-thread cache for TryGetPart. A [ThreadStatic] field is not initialised per thread, so it
    /// starts null on each thread and is created on first use.
    /// </summary>
    [ThreadStatic]
    private static (string Id, BrickPartDefinition Part)[]? _recentParts;

    /// <summary>
    /// Checks a 64-slot cache keyed by string identity before the dictionary. A hit needs the very
    /// same string instance; equal text in a new string misses, goes to ByPart and then overwrites
    /// the slot. Slot collisions simply evict the older entry. Unknown ids return false and are not
    /// cached.
    /// </summary>
    public static bool TryGetPart(string partId, out BrickPartDefinition part)
    {
        // Null is rejected up front, because the dictionary lookup below throws on a null key.
        if (partId is null)
        {
            part = null!;
            return false;
        }
        // Empty slots hold a null Id, which ReferenceEquals never matches against a non-null
        // partId.
        var cache = _recentParts ??= new (string?, BrickPartDefinition?)[64];
        // Masking with Length - 1 picks a slot from 0 to 63, which works only because 64 is a
        // power of two. RuntimeHelpers.GetHashCode hashes the object itself, not the string's
        // contents.
        var slot = RuntimeHelpers.GetHashCode(partId) & (cache.Length - 1);
        // Comparing references avoids comparing text: the stored instance was already resolved
        // through ByPart when it was cached.
        if (ReferenceEquals(cache[slot].Id, partId))
        {
            part = cache[slot].Part!;
            return true;
        }
        // On a miss, TryGetValue leaves part at its default, and that is what the out parameter
        // returns along with false.
        if (!ByPart.TryGetValue(partId, out part)) return false;
        // Only ids that ByPart resolved are stored, so the cache can never answer true for an
        // unknown id.
        cache[slot] = (partId, part);
        return true;
    }
    /// <summary>
    /// Null and unknown ids both throw ArgumentException.
    /// </summary>
    public static BrickPartDefinition GetPart(string partId)
        => TryGetPart(partId, out var part) ? part : throw new ArgumentException("Unknown or unverified brick part ID.", nameof(partId));
    /// <summary>
    /// Colour lookups have no cache; an ID missing from Colours throws ArgumentOutOfRangeException.
    /// </summary>
    public static BrickColourDefinition GetColour(int legoColourId)
        => ByColour.TryGetValue(legoColourId, out var colour) ? colour
            : throw new ArgumentOutOfRangeException(nameof(legoColourId), "Unknown or unverified LEGO colour ID.");

    /// <summary>
    /// Checks in a fixed order: the part exists, the colour exists, the part lists the colour, and
    /// the dimensions equal the catalogue's. ValidatePart("3003", 21, 2, 2, 3) matches the 2, 2, 3
    /// entry, while a height of 1 instead of 3 throws "cannot be resized". The caller gets back the
    /// catalogued definition, not one built from its arguments.
    /// </summary>
    public static BrickPartDefinition ValidatePart(string partId, int legoColourId, int studX, int studZ, int heightPlates)
    {
        // Built before any lookup, so the dimension object exists ahead of the part and colour
        // checks.
        var dimensions = new BrickPartDimensions(studX, studZ, heightPlates);
        var part = GetPart(partId);
        // The result is discarded; the call is there so that an unknown colour ID throws
        // ArgumentOutOfRangeException before SupportsColour is asked about it.
        _ = GetColour(legoColourId);
        if (!part.SupportsColour(legoColourId))
            throw new ArgumentException("Unverified part/colour combination.", nameof(legoColourId));
        // Reported against studX whichever of the three values differs.
        if (part.Dimensions != dimensions)
            throw new ArgumentException("A catalogued part cannot be resized.", nameof(studX));
        return part;
    }

    /// <summary>
    /// The candidates are IDs 1, 5, 21, 23, 24, 26, 28, 192 and 194, kept in Colours order and
    /// filtered to those that both 3003 and 3022 support, because every legacy stack is built from
    /// those two parts. This reads ByPart through GetPart, so it must stay below that field.
    /// </summary>
    public static IReadOnlyList<BrickColourDefinition> LegacyCellColours { get; } =
        Array.AsReadOnly(Colours.Where(colour => colour.LegoColourId is 1 or 5 or 21 or 23 or 24 or 26 or 28 or 192 or 194)
            .Where(colour => GetPart("3003").SupportsColour(colour.LegoColourId)
                && GetPart("3022").SupportsColour(colour.LegoColourId)).ToArray());

    // Complete bottom-up stacks preserve a player-facing cell: every component
    // part itself is a catalogued real brick, not an unverified approximation
    // of the displayed colour.
    private static readonly Dictionary<int, IReadOnlyList<BrickCellPart>> LegacyStacks =
        LegacyCellColours.ToDictionary(colour => colour.LegoColourId,
            colour => (IReadOnlyList<BrickCellPart>)Array.AsReadOnly(new[]
            {
                new BrickCellPart(GetPart("3003"), colour, 0),
                new BrickCellPart(GetPart("3022"), colour, 3),
                new BrickCellPart(GetPart("3022"), colour, 4)
            }));

    /// <summary>
    /// Only colours in LegacyCellColours have stacks. Each stack is 3003 at 0, then 3022 at 3 and
    /// again at 4; these offsets equal the heights beneath each part (3003 is 3 plates, 3022 is 1).
    /// Any other ID throws ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlyList<BrickCellPart> LegacyCellStack(int legoColourId)
        => LegacyStacks.TryGetValue(legoColourId, out var stack) ? stack
            : throw new ArgumentOutOfRangeException(nameof(legoColourId), "Colour is not verified for every part in the legacy cell stack.");

    /// <summary>
    /// Picks by squared RGB distance; no square root is needed because only the ordering matters,
    /// and the largest value, 3 × 255² = 195075, fits in an int. Ties go to the lower LegoColourId,
    /// so the result does not depend on list order. An empty LegacyCellColours would make the [0]
    /// index throw.
    /// </summary>
    public static BrickColourDefinition NearestLegacyCellColour(byte r, byte g, byte b)
    {
        // Seeded with the first candidate and int.MaxValue, so the first iteration always takes
        // that candidate and the tie rule then applies to the rest.
        var best = LegacyCellColours[0];
        var bestDistance = int.MaxValue;
        foreach (var colour in LegacyCellColours)
        {
            // A byte minus a channel gives a signed int difference, and squaring removes the sign.
            var red = r - (colour.Rgb24 >> 16);
            var green = g - ((colour.Rgb24 >> 8) & 0xFF);
            var blue = b - (colour.Rgb24 & 0xFF);
            // For (250, 250, 250) against White #F4F4F4, each channel differs by 6, giving 36 × 3
            // = 108.
            var distance = red * red + green * green + blue * blue;
            if (distance < bestDistance ||
                (distance == bestDistance && colour.LegoColourId < best.LegoColourId))
            {
                best = colour;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Splits a packed 0xRRGGBB value into channels; each byte cast keeps the low eight bits of its
    /// shift, so 0xB40000 becomes (180, 0, 0). If colour 21 passed the legacy filter, that input
    /// matches Bright Red at distance 0.
    /// </summary>
    public static BrickColourDefinition NearestLegacyCellColour(int rgb24)
    {
        // Rejects negative values and anything above 24 bits, so the byte casts never drop a high
        // byte without notice.
        if (rgb24 is < 0 or > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(rgb24));
        return NearestLegacyCellColour((byte)(rgb24 >> 16), (byte)(rgb24 >> 8), (byte)rgb24);
    }
}
