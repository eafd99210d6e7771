/*
 * Builds fixed lists of guided destinations, each pairing an id and display name with a set
 * number, a play hint and a source page, and picks the list that fits a world's edition and layout
 * version. The base list, All, is fifteen hand-written destinations followed by fifteen Friends
 * entries built by F. Each later guide embeds the one before it and adds entries projected from a
 * building plan, some in front and some behind, so CompactGuide contains the ids of every other
 * list. The static properties are initialized in the order they appear, which is why each guide is
 * declared after the one it reads; a guide placed above its source would read null during type
 * initialization. ForGuide chooses a list by edition and version, FindForWorld searches only that
 * list, and Find searches the base list and then the largest guide.
 */
namespace ValteTor.Core;

/// <summary>
/// Registry with guided routes through the Brick World. Each destination carries a
/// short Dutch play hint and a link to the matching LEGO set or page.
/// </summary>
public static class BrickWorldSets
{
    /// <summary>All available destinations, followed by the LEGO Friends sets.</summary>
    public static IReadOnlyList<BrickWorldSet> All { get; } = Array.AsReadOnly(
        new[]
        {
            new BrickWorldSet("brickhome", "LEGO Home Alone-speelhuis", 21330, 13,
                "Bedien de poort voor het huis en de verlichting. Verken daarna de trap en kamers.",
                "https://www.lego.com/en-us/service/building-instructions/21330"),
            new BrickWorldSet("brickpark", "LEGO Pretpark", 10261, 21,
                "Ga naar het achtbaanstation. X: instappen; vier plekken. C: camera. Stap uit tijdens de stop.",
                "https://www.lego.com/en-lv/product/roller-coaster-10261"),
            new BrickWorldSet("brickice", "LEGO Schaatswereld", 40416, 17,
                "Zet de verlichting aan en glijd over de ijsbaan. Probeer ook de springpad en muziekdoos.",
                "https://www.lego.com/en-us/product/ice-skating-rink-40416"),
            new BrickWorldSet("brickairport", "LEGO Luchthaven", 60367, 19,
                "Schakel laadbanden en licht. Op de startbaan: X instappen; R/F gas/rem, W/S neus omlaag/omhoog, C camera. Land en rem tot stilstand voordat je met X uitstapt.",
                "https://www.lego.com/en-us/product/passenger-airplane-60367"),
            new BrickWorldSet("brickfire", "LEGO Brandweerkazerne", 60414, 15,
                "Bedien de poort voor de kazerne en de verlichting. Verken de garage en beklim de uitkijktoren.",
                "https://www.lego.com/en-us/product/fire-station-with-fire-truck-60414"),
            new BrickWorldSet("brickpolice", "LEGO Politiebureau", 60316, 15,
                "Bedien de celdeur en verlichting. Speel samen agent en ontsnapper.",
                "https://www.lego.com/en-us/product/police-station-60316"),
            new BrickWorldSet("bricktrain", "LEGO Treinstation", 60337, 17,
                "Bedien de laadband. Zoek de rijdende trein via Kaart → Voertuigen; X: instappen.",
                "https://www.lego.com/en-us/product/express-passenger-train-60337"),
            new BrickWorldSet("brickspace", "LEGO Ruimtebasis", 60434, 19,
                "Bedien de poort voor de basis en de verlichting. Bij het lanceerplatform: X in de raket. De vliegbediening staat in beeld.",
                "https://www.lego.com/en-nl/product/space-base-and-rocket-launchpad-60434"),
            new BrickWorldSet("brickheli", "LEGO Helikopterhaven", 0, 19,
                "X bij de helikopter: instappen; C: camera. De vliegbediening staat in beeld. Staat hij ergens anders? Kaart → Voertuigen wijst de weg.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickski", "LEGO Skihelling", 0, 23,
                "Beklim de blauwe zijtrap. X bij de startknop op de berg: start de afdaling. Volg de vlaggen naar de finish.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickrace", "LEGO Race- en botsautopark", 0, 25,
                "X bij een raceauto: instappen. Rijd het circuit of probeer samen de botsauto's onder het rode dak. C: camera. Verplaatste auto's vind je via Kaart → Voertuigen.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickshops", "LEGO Winkelstraat", 0, 19,
                "Loop een proefwinkel in. X bij de toonbankknop: bestel gratis fruit of een echte taart. Neem eerst je bestelling mee.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickdisco", "LEGO Feestdisco", 0, 19,
                "X bij de knop aan de dansvloer: start het dansfeest. Loop op de gekleurde vloer en speel samen muziek op de notenpads.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickbowling", "LEGO Bowlingbaan", 0, 21,
                "Kies een baan. X bij de knop: rol een bal naar de tien kegels. Richt met je blik; probeer een strike.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            new BrickWorldSet("brickarchery", "LEGO Boogschietpark", 0, 19,
                "X bij een schietlijn: begin boogschieten. Richt naar de roos en probeer alle doelen te raken. De bediening staat in beeld.",
                "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
        }.Concat(CreateFriendsSets()).ToArray());

    /// <summary>
    /// The walkable LEGO Friends destinations, each with its set number and link.
    /// </summary>
    private static BrickWorldSet[] CreateFriendsSets() =>
    [
        F("friendscafe", "Kattencafé",
            "X bij de gele balieknop: bestel een ronde taart. Neem hem mee naar een tafel; X bij een stoel: zitten."),
        F("friendsanimals", "Dierenopvang",
            "Verken de LEGO-verzorgplek. X bij de gele knop: open de speelplek en vier samen feest; je bouwpaspoort krijgt een stempel."),
        F("friendsbeach", "Strandclub",
            "X bij de picknickknop: leg fruit klaar. Neem het mee naar het strand en rust samen op de stoelen."),
        F("friendsmusic", "Muziekpodium",
            "X bij de podiumknop: start muziek en een dansfeest. Dans samen voor het podium of zoek een stoel."),
        F("friendspool", "Waterpretpark",
            "Beklim de trap en duik het echte water in. Spatie omhoog zwemmen, Ctrl omlaag. X bij de knop: poolparty."),
        F("friendsvet", "Dierenkliniek",
            "Verken de LEGO-kliniek en speel samen een verzorgingsverhaal. X bij de gele knop: start het feest van de speelplek."),
        F("friendscamp", "Avonturencamping",
            "Verken de kampeerplek en de uitkijktoren. X bij de feestknop: een vuurwerkshow boven het kamp."),
        F("friendsbakery", "Taartbakkerij",
            "X bij de bakkersknop: bak met drie verzamelde vruchten een taart. Zoek fruit in de tuin of op de markt."),
        F("friendsgarden", "Bloemen- en fruittuin",
            "X bij de oogstknop: pluk drie vruchten. Loop naar de mand om ze op te rapen en neem ze mee naar de bakkerij."),
        F("friendsmarina", "Jachthaven",
            "X bij de havenknop: open of sluit de toegangspoort naar de haven. Ontdek de pier en het echte water; Spatie omhoog zwemmen."),
        F("friendslibrary", "Geheime bibliotheek",
            "X bij de boekenknop: open of sluit de geheime doorgang. Zoek de leeshoek en ga samen zitten."),
        F("friendscinema", "Buitenbioscoop",
            "X bij de filmknop: start muziek en een kleurige lichtshow. Neem plaats om samen te kijken."),
        F("friendshotel", "Vriendenhotel",
            "Ga het hotel in en verken de kamers en de trap. X bij de receptieknop: open of sluit de kamerdeur."),
        F("friendsmarket", "Gezellige fruitmarkt",
            "X bij de marktkraam: drie verse vruchten. Raap ze op en bak er een taart mee of vervoer ze met de trein."),
        F("friendsworkshop", "Creatieve werkplaats",
            "X bij de machineknop: zet de transportband aan of uit. Stap op de band en zie hoe hij je vervoert."),
    ];

    /// <summary>
    /// Builds one Friends entry. The set number and source page are chosen from the id alone, and
    /// the display name only gets the shared theme prefix. An id therefore has to match a switch
    /// arm exactly, with ordinal, case-sensitive string matching, to get its own number and page.
    /// </summary>
    private static BrickWorldSet F(string id, string name, string instruction)
    {
        // An id with no arm of its own falls to the default: number 0 and the theme's overview
        // page. "friendslibrary", which CreateFriendsSets passes in, has no arm here and takes
        // this path.
        var (number, url) = id switch
        {
            "friendscafe" => (42618,
                "https://www.lego.com/en-us/product/heartlake-city-cafe-42618"),
            "friendsanimals" => (41699,
                "https://www.lego.com/en-us/product/pet-adoption-cafe-41699"),
            "friendsbeach" => (42625,
                "https://www.lego.com/en-be/product/beach-smoothie-stand-42625"),
            "friendsmusic" => (42616,
                "https://www.lego.com/nl-nl/product/heartlake-city-music-talent-show-42616"),
            "friendspool" => (41720,
                "https://www.lego.com/en-us/product/water-park-41720"),
            "friendsvet" => (42632,
                "https://www.lego.com/en-us/product/farm-animal-vet-clinic-42632"),
            "friendscamp" => (42624,
                "https://www.lego.com/en-gb/product/adventure-camp-cozy-cabins-42624"),
            "friendsbakery" => (41440,
                "https://www.lego.com/en-us/product/heartlake-city-bakery-41440"),
            "friendsgarden" => (41757,
                "https://www.lego.com/en-gb/product/botanical-garden-41757"),
            "friendsmarina" => (41094,
                "https://www.lego.com/en-us/product/heartlake-lighthouse-41094"),
            "friendscinema" => (41448,
                "https://www.lego.com/en-us/product/heartlake-city-movie-theater-41448"),
            "friendshotel" => (41684,
                "https://www.lego.com/en-us/product/heartlake-city-grand-hotel-41684"),
            "friendsmarket" => (41729,
                "https://www.lego.com/nl-nl/product/organic-grocery-store-41729"),
            "friendsworkshop" => (41351,
                "https://www.lego.com/en-us/product/creative-tuning-shop-41351"),
            _ => (0, "https://www.lego.com/en-us/themes/friends"),
        };
        // The fourth argument is the same for every Friends entry, whatever the id; only the
        // number, page, name and hint differ between them.
        return new BrickWorldSet(id, "LEGO Friends " + name, number, 19, instruction, url);
    }

    /// <summary>
    /// All destinations, with a rocket hint for the space base, followed by the
    /// Spectacle district buildings.
    /// </summary>
    private static IReadOnlyList<BrickWorldSet> SpectacleGuide { get; } =
        Array.AsReadOnly(All.Select(set => set.Id == "brickspace"
            ? set with
            {
                Instruction = "Bedien de poort en verlichting. De vliegbare raket staat bij de nieuwe Ruimtebasis en lanceerterrein aan de Modulaire stad; kies die plek in Setgebouwen of volg Raket op de kaart."
            }
            : set).Concat(BrickSpectacleBuildingPlan.All
            .Select(b => new BrickWorldSet(b.Id, b.Name, b.SetNumber, 0,
                b.Description + " Loop door de open voordeur en volg de trap naar de bovenverdieping.",
                b.SourceUrl)))
            .ToArray());

    /// <summary>The Spectacle routes followed by the Iconic sets.</summary>
    private static IReadOnlyList<BrickWorldSet> IconicGuide { get; } =
        Array.AsReadOnly(SpectacleGuide.Concat(BrickIconicSetPlan.All
            .Select(b => new BrickWorldSet(b.Id, b.Name, b.SetNumber, 0,
                b.Hint, b.SourceUrl)))
            .ToArray());

    /// <summary>The Iconic routes followed by the Recent sets.</summary>
    private static IReadOnlyList<BrickWorldSet> RecentGuide { get; } =
        Array.AsReadOnly(IconicGuide.Concat(BrickRecentSetPlan.All
            .Select(b => new BrickWorldSet(b.Id, b.Name, b.SetNumber, 0,
                b.Hint, b.SourceUrl)))
            .ToArray());

    /// <summary>
    /// Quality City buildings, then the walk-in set destinations, then the Recent routes.
    /// </summary>
    private static IReadOnlyList<BrickWorldSet> QualityGuide { get; } =
        Array.AsReadOnly(BrickQualityCityPlan.All
            .Select(b => new BrickWorldSet(b.Id, b.Name, b.SetNumber, 0,
                b.Description + (b.Storeys > 1
                    ? " Loop via de voordeur naar binnen en volg de trap."
                    : " Loop via de voordeur naar binnen en bekijk het terras."),
                b.SourceUrl))
            .Concat(BrickSetDestinationPlan.All
                .Where(b => b.WalkIn)
                .Select(b => new BrickWorldSet(b.Id, b.Name, b.SetNumber, 0, b.Hint, b.SourceUrl)))
            .Concat(RecentGuide)
            .ToArray());

    /// <summary>
    /// Compact City towers and the canyon, followed by the Quality City routes.
    /// </summary>
    private static IReadOnlyList<BrickWorldSet> CompactGuide { get; } =
        Array.AsReadOnly(BrickCompactCityPlan.Towers
            .Select(b => new BrickWorldSet(b.Id, b.Name, 0, 0,
                b.Description + " De voordeur en de trappen zijn open.", b.SourceUrl))
            .Concat(new[]
            {
                new BrickWorldSet("compact-canyon", "LEGO Grand Canyon", 0, 0,
                    "Volg het zandpad vanuit Western naar de rivier, de voetbrug en de getrapte rotslagen.",
                    "https://www.lego.com/en-us/pick-and-build/pick-a-brick"),
            })
            .Concat(QualityGuide)
            .ToArray());

    /// <summary>The first fifteen destinations, used by the Brick edition.</summary>
    private static IReadOnlyList<BrickWorldSet> Legacy { get; } =
        Array.AsReadOnly(All.Take(15).ToArray());

    /// <summary>Returns the registry for one edition.</summary>
    public static IReadOnlyList<BrickWorldSet> ForEdition(WorldEdition edition)
    {
        // Any edition other than the two named gets an empty array rather than null, so callers
        // can enumerate the result and lookups through it simply find nothing. Legacy is
        // All.Take(15), which is exactly the hand-written destinations, so the Brick edition never
        // sees the Friends entries appended after them.
        return edition switch
        {
            WorldEdition.Parts => All,
            WorldEdition.Brick => Legacy,
            _ => Array.Empty<BrickWorldSet>(),
        };
    }

    /// <summary>
    /// Returns the registry that belongs to one published layout-algorithm version.
    /// For the Parts edition, layout 8 reads Compact City; 7 reads Quality City; 6 reads
    /// Recent; 5 reads Iconic; 4 reads Spectacle; earlier versions and other editions
    /// read the edition registry.
    /// </summary>
    public static IReadOnlyList<BrickWorldSet> ForGuide(WorldEdition edition, int layoutVersion)
    {
        // The checks run from the newest threshold down, and the first match returns. This holds
        // only while CompactLayoutVersion is the highest of these constants and each following one
        // is lower. A version that fails this check but reaches QualityLayoutVersion is answered
        // by the next line.
        if (edition == WorldEdition.Parts && layoutVersion >= BrickCityPlan.CompactLayoutVersion)
            return CompactGuide;
        // Reached only for Parts versions below CompactLayoutVersion. This list puts its city and
        // walk-in entries first and then the whole Recent chain.
        if (edition == WorldEdition.Parts && layoutVersion >= BrickCityPlan.QualityLayoutVersion)
            return QualityGuide;
        // RecentGuide is the Iconic chain with the Recent plan's entries appended, so every older
        // guide's ids remain available at this version.
        if (edition == WorldEdition.Parts && layoutVersion >= BrickCityPlan.RecentLayoutVersion)
            return RecentGuide;
        // IconicGuide is SpectacleGuide plus the Iconic plan entries, which take their hint
        // directly from the plan.
        if (edition == WorldEdition.Parts && layoutVersion >= BrickCityPlan.IconicLayoutVersion)
            return IconicGuide;
        // This is the lowest threshold. Below it, Parts falls through to All, where the space base
        // keeps its original hint instead of the rocket hint used in every guide from here up.
        if (edition == WorldEdition.Parts && layoutVersion >= BrickCityPlan.SpectacleLayoutVersion)
            return SpectacleGuide;
        // Every edition other than Parts lands here whatever the version, so layoutVersion only
        // affects the Parts edition.
        return ForEdition(edition);
    }

    /// <summary>
    /// Looks up an id without regard to edition or layout version and returns the first match, or
    /// null. All is searched first, so for an id found in both lists the base entry wins. For
    /// "brickspace" that means the original hint, not the rocket hint carried by the guides.
    /// </summary>
    public static BrickWorldSet? Find(string id)
    {
        foreach (var set in All)
            if (set.Id == id) return set;
        // CompactGuide is the largest list. Through the chain it holds the Quality, Recent, Iconic
        // and Spectacle entries, so ids produced by any building plan are found here. It also
        // contains All's ids, but those were already matched by the loop above.
        foreach (var set in CompactGuide)
            if (set.Id == id) return set;
        // Returned when neither list holds the id. The comparison above is ordinal and
        // case-sensitive, so an id differing only in case is not found.
        return null;
    }

    /// <summary>
    /// Looks up an id only within the list the world would show. An id that exists only in a newer
    /// guide returns null for an older layout version. Every id returns null for an edition other
    /// than Parts or Brick.
    /// </summary>
    public static BrickWorldSet? FindForWorld(string id, WorldEdition edition,
        int layoutVersion)
    {
        // Within one list, the first entry with a matching id wins. If two plans produce the same
        // id, the one placed earlier by the concatenation order of that guide is returned.
        foreach (var set in ForGuide(edition, layoutVersion))
            if (set.Id == id) return set;
        // For example, "friendscafe" under the Brick edition ends here, because Legacy holds only
        // the fifteen hand-written destinations and not the Friends entries.
        return null;
    }
}
