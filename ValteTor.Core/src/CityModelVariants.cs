namespace ValteTor.Core;

/// <summary>
/// De varianten van de maquette: een stuk stad kan nogmaals worden gebouwd, in een ander
/// palet en/of gespiegeld.  De scene‑id van zo'n kopie is het stratenplan met de delen
/// erachter: scene = source ~ palette ~ m.
///
/// Ids die niet aan deze vorm voldoen blijven zoals ze zijn.
/// </summary>
public static class CityModelVariants
{
    /// <summary>Het scheidingsteken tussen de delen van een scene‑id (weg hiermee = het origineel).</summary>
    public const char Separator = '~';

    /// <summary>De markering van de spiegeling in een scene‑id.</summary>
    public const string MirrorMark = "m";

    /// <summary>Of de id een scheidingsteken bevat en dus een variant aanduidt.</summary>
    public static bool IsVariant(string? id) => id != null && id.Contains(Separator);

    /// <summary>De palet‑namen.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Palettes =
        new[] { "baksteen", "zandsteen", "wit", "zeeblauw", "saliegroen",
                "zonnegeel", "terracotta", "antraciet" };

    /// <summary>Het ontlede recept van één scene‑id: het stratenplan
    /// (<see cref="Source"/>) plus het palet (<see cref="Palette"/>) en of het
    /// gespiegeld (<see cref="Mirrored"/>) is opgebouwd.</summary>
    public readonly record struct Recipe(string Source, string? Palette, bool Mirrored)
    {
        /// <summary>Of dit een VARIANT is; het stratenplan zelf = <c>false</c>.</summary>
        public bool IsVariant => Palette is not null || Mirrored;

        /// <summary>De scene‑id van dit recept.</summary>
        public string Id => CityModelVariants.Compose(Source, Palette, Mirrored);
    }

    /// <summary>Het ontleden van een scene‑id.</summary>
    /// <remarks>"huis" → het stratenplan zelf; "huis~wit" → een kopie in een palet,
    /// "huis~m" → gespiegeld, "huis~wit~m" → inkleuren EN spiegelen.  Alles anders
    /// (een leeg stratenplan, een vreemd token, een verkeerd laatste deel) is GEEN van de
    /// onze — vandaar het false in plaats van raden.</remarks>
    public static bool TryParse(string id, out Recipe recipe)
    {
        // Every false return leaves recipe at default, with a null Source, so callers must check
        // the result before using it.
        recipe = default;
        if (string.IsNullOrEmpty(id)) return false;

        int at = id.IndexOf(Separator);
        // Without a separator, any non-empty text is the street plan itself, including uppercase
        // letters or spaces. IsToken rules apply only to palette parts.
        if (at < 0) { recipe = new Recipe(id, null, false); return true; }
        // A leading separator means an empty street plan. Since 'at' is the first separator,
        // Source never contains '~'.
        if (at == 0) return false;                                  // "~a" — geen stratenplan

        string head = id[..at];
        string rest = id[(at + 1)..];
        string? palette = null;
        bool mirrored = false;

        int at2 = rest.IndexOf(Separator);                           // nog een deel?
        if (at2 >= 0)
        {
            palette = rest[..at2];
            // Only one palette part is allowed before the mark: in "huis~a~b~m" the remainder
            // after the second separator is "b~m", which is not "m", so the id is rejected.
            if (rest[(at2 + 1)..] != MirrorMark) return false;       // het laatste deel moet de spiegel‑markering zijn
            // A palette named "m" is refused because "huis~m~m" would be ambiguous. The palette is
            // only checked for token form, never against Palettes, so any lowercase name parses.
            if (palette == MirrorMark || !IsToken(palette)) return false;
            mirrored = true;
        }
        else if (rest == MirrorMark)
        {
            // A bare "m" is always read as the mirror mark, never as a palette, so "huis~m" gives
            // Palette null and Mirrored true.
            mirrored = true;                                         // "huis~m" — gespiegeld zonder palet
        }
        else if (IsToken(rest))
        {
            palette = rest;                                          // "huis~wit"
        }
        else return false;                                           // "huis~Wit!"

        recipe = new Recipe(head, palette, mirrored);
        return true;
    }

    /// <summary>Een palet‑token: kleine letters + cijfers, minstens één teken.</summary>
    private static bool IsToken(string text)
    {
        if (text.Length == 0) return false;
        foreach (char c in text)
            if (c is not (>= 'a' and <= 'z') and not (>= '0' and <= '9'))
                return false;
        return true;
    }

    /// <summary>Stelt de scene‑id samen uit stratenplan, optioneel palet en optionele
    /// spiegeling.</summary>
    public static string Compose(string source, string? palette = null, bool mirrored = false)
    {
        string id = source;
        // A null or empty palette is treated as no palette: Compose("huis", "", false) gives
        // "huis". Source and palette are not validated here, so a palette of "m" or one containing
        // '~' yields an id that TryParse refuses or reads differently.
        if (!string.IsNullOrEmpty(palette)) id += Separator + palette;
        // The mirror mark always comes last, matching the order TryParse expects: Compose("huis",
        // "wit", true) gives "huis~wit~m".
        return mirrored ? id + Separator + MirrorMark : id;
    }

    /// <summary>Het stratenplan van een scene — of <paramref name="id"/> zelf als het
    /// géén van de onze is.</summary>
    public static string SourceOf(string id) => TryParse(id, out Recipe r) ? r.Source : id;

    /// <summary>Of dit stratenplan gespiegeld mag worden.</summary>
    public static bool MayMirror(string source) => !SpellsWords.Contains(source);

    /// <summary>Past het recept toe op een omhullende doos: gespiegeld wordt de X‑as omgeklapt.</summary>
    public static (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) Apply(
        in Recipe recipe, System.Numerics.Vector3 min, System.Numerics.Vector3 max)
    {
        // Without mirroring the box is returned unchanged. Y and Z are never changed in either
        // case.
        if (!recipe.Mirrored) return (min, max);
        // Mirroring reflects X in the plane X = 0. The negated max becomes the new min, so min ≤
        // max still holds. For example, X from 1 to 3 becomes X from -3 to -1.
        return (new System.Numerics.Vector3(-max.X, min.Y, min.Z),
                new System.Numerics.Vector3(-min.X, max.Y, max.Z));
    }

    // Stratenplannen die niet gespiegeld mogen worden (zie MayMirror).
    private static readonly System.Collections.Generic.HashSet<string> SpellsWords =
        new(System.StringComparer.Ordinal)
    {
        "area-forest", "area-harbour", "bergdorp-bergredding", "bergdorp-ijsbaan",
        "bergdorp-kerstboom", "bergdorp-kerstmarkt", "bergdorp-skistart",
        "castle-more-fair", "castle-more-houses", "castle-more-kerker", "castle-more-market",
        "castle-more-walls", "cultuur-bank", "cultuur-bibliotheek", "cultuur-bioscoop",
        "cultuur-galerijen", "cultuur-gevangenis", "cultuur-kunstmuseum", "cultuur-museum",
        "cultuur-muziekschool", "cultuur-rechtbank", "cultuur-school",
        "cultuur-speelgoedwinkel", "cultuur-supermarkt", "cultuur-theater",
        "cultuur-tvstudio", "cultuur-winkelcentrum", "cultuur-winkels-oost",
        "cultuur-winkels-west", "cultuur-ziekenhuis", "disney-jungle", "disney-kasteelboot",
        "disney-mijntrein", "disney-ruimteberg", "disney-sprookjesreis", "disney-stoomboot",
        "indy-opgraving", "indy-tempel", "maan-basis", "meer-bos-houthakker",
        "meer-bos-kabouters", "meer-bos-klimbos", "meer-haven-boulevard", "meer-haven-camping",
        "meer-haven-kade", "meer-haven-plein", "meer-haven-speeltuin", "resort-aquarium",
        "resort-boerderij", "resort-camping", "resort-dierentuin", "resort-hotel",
        "resort-midgetgolf", "resort-waterpark", "resort-zwembad", "science-brickfactory",
        "science-carfactory", "science-chocolate", "science-museum", "science-observatory",
        "science-planetarium", "science-recycling", "science-robotfield", "science-robotlab",
        "shopping-bril", "shopping-dieren", "shopping-fiets", "shopping-gebak",
        "shopping-grand-galleria", "shopping-hobby", "shopping-marktgalerij",
        "shopping-platen", "shopping-reparatie", "shopping-tuin", "shopping-warenhuis",
        "space-hangar", "space-mission-control", "space-plaza", "space-saturn-pad",
        "space-training", "space-vla", "strand-glijtoren", "strand-hotel-branding",
        "strand-hotel-toren", "strand-hotel-zeezicht", "strand-hotelzwembad",
        "strand-jachthaven", "strand-pier", "strand-waterpark",
        "town-airport-terminal", "town-church-yard", "town-life-square",
        "town-park-bootjes", "town-park-botsautos", "town-park-candy", "town-park-doolhof",
        "town-park-ehbo", "town-park-gate", "town-park-hotdog", "town-park-icecream",
        "town-park-ingang", "town-park-kinderboerderij", "town-park-kraampjes-laan",
        "town-park-kraampjes-noord", "town-park-kraampjes-zuid", "town-park-kraampjes-zuideind",
        "town-park-midgetgolf", "town-park-podium", "town-park-ponyrit", "town-park-schommelschip",
        "town-park-skelters", "town-park-smulplein", "town-park-spelletjes",
        "town-park-trampolines", "town-park-treintje", "town-park-valtoren",
        "town-park-vliegtuigjes", "town-park-waterpret", "town-weg-parkeren", "town-weg-strand",
        "town-weg-ww-parkeren", "veh-autohuis", "veh-bouwplaats", "veh-busstation",
        "veh-hulpdiensten", "veh-kartbaan", "veh-manege", "veh-parkeergarage",
        "veh-truckstop", "veh-wasstraat", "verbind-speelweide", "vrienden-bos",
        "vrienden-dierenkliniek", "vrienden-diner", "vrienden-hoofdstraat", "vrienden-manege",
        "vrienden-school", "vrienden-surfwinkel", "vrienden-theaterschool", "vrienden-waterpark",
        "vrienden-winkels",
        "vrienden2-bakkerij", "vrienden2-biocafe", "vrienden2-dierenopvang", "vrienden2-hotel",
        "vrienden2-ijssalon", "vrienden2-kunstcafe", "vrienden2-sapbar", "vrienden2-sportcentrum",
        "vrienden2-supermarkt", "vrienden2-winkelcentrum", "vrienden2-ziekenhuis",
        "vulkaan-basis", "vulkaan-uitkijk",
        "wijk-ballenpaleis", "wijk-beurs", "wijk-bloemenwinkel", "wijk-bowling",
        "wijk-brandwachttoren", "wijk-chinees", "wijk-circus", "wijk-concertgebouw",
        "wijk-congrescentrum", "wijk-dierenpension", "wijk-diner", "wijk-dinomuseum",
        "wijk-draaitoren", "wijk-drivein", "wijk-foodhal", "wijk-frietkot", "wijk-golfclub",
        "wijk-groenetoren", "wijk-handelspost", "wijk-honkbal", "wijk-hoofdkantoor",
        "wijk-hotelhoogh", "wijk-ijshal", "wijk-ijssalon", "wijk-kantoorgroen",
        "wijk-kantoorrood", "wijk-kartbaan", "wijk-kinderdagverblijf", "wijk-klimhal",
        "wijk-kroontoren", "wijk-kubus", "wijk-mediatoren", "wijk-modernekunst",
        "wijk-motel", "wijk-nationaal-museum", "wijk-openluchtbad", "wijk-palmenkas",
        "wijk-palmenplein", "wijk-pannenkoekenhuis", "wijk-piramide", "wijk-rondetoren",
        "wijk-scouting", "wijk-skihal", "wijk-spookhuis", "wijk-sporthal", "wijk-stadion",
        "wijk-sterrentoren", "wijk-tennisclub", "wijk-trampolinepark", "wijk-trappentoren",
        "wijk-tweelingtorens", "wijk-universiteit", "wijk-wielerbaan", "wijk-zilverennaald",
        "winter-bakkerij", "winter-berghotel", "winter-berghut", "winter-brandweer",
        "winter-cafe", "winter-elfenclub", "winter-ijsbaan", "winter-kerstmarkt",
        "winter-kerstwerkplaats", "winter-muziek", "winter-postkantoor", "winter-sneeuwpret",
        "winter-snoepwinkel", "winter-speelgoed", "winter-station",
        "ww-barber", "ww-doctor", "ww-hotel", "ww-mine", "ww-saloon", "ww-smithy",
        "ww-stable", "ww-station", "zakenwijk-bank", "zakenwijk-donkere-toren",
        "zakenwijk-gouden-toren", "zakenwijk-hotel", "zakenwijk-kantoor", "zakenwijk-plein",
        "zakenwijk-steentjestoren",
    };
}
