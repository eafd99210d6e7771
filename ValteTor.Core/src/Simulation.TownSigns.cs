/*
 * Looks up the content for one sign word. An exact, case-sensitive match on an upper-case word
 * picks one of three results: a TownSign built inline from five strings, a sign returned by the
 * Ride, Signpost or Recycle helpers, or, for any other word, the first non-null answer from a
 * chain of further lookup methods. The method reads no fields and keeps no state, so its answer
 * for a word depends only on that word and on what those helpers and fallbacks return. Several
 * labels share one case, so different words can yield signs with identical content. A sign built
 * here with new is never null; null can only come from the helpers or the fallback chain.
 */
namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Matching compares the whole string, ordinal and case-sensitive, so "ijs" or " IJS" miss
    /// every case here and drop to the default. Every label is upper-case ASCII without accents or
    /// apostrophes, and those appear only in the output: the word CAFE gives the name "Café", and
    /// BOTSAUTOS passes "Botsauto's" to Ride. Because the method is static, it can be called
    /// without a Simulation instance.
    /// </summary>
    private static TownSign? TownSignFor(string word)
    {
        // A null word matches no label, so it reaches the default branch, which passes null on to
        // each fallback lookup. Case labels in a C# string switch must be distinct and have no
        // order, so cases can be moved or regrouped without changing which sign a word gets.
        // Adding a label that is already used here fails to compile. A word handled here is never
        // passed to the fallback methods, even if one of them also knows it.
        switch (word)
        {
            // Stacked labels such as IJS and IJSJES share one return, so both words give signs
            // with the same strings, though each call still builds its own object with new.
            case "IJS":
            case "IJSJES":
                // The arguments, in order, are an emoji, a name such as "IJskraam", a short phrase
                // such as "Een ijsje!", a kind word such as "eat", and a text. The form of the
                // text follows the kind throughout this switch. For eat, drink and toy it is an
                // item phrase with no leading article ("ijsje", "glas limonade"), sometimes with
                // extra words after it. For info, care, show and most other kinds it is one or
                // more whole sentences.
                return new TownSign("🍦", "IJskraam", "Een ijsje!", "eat", "ijsje");
            // HOTDOG and the later WORST case both use 🌭 and kind "eat" but have different names
            // and texts, so the emoji alone does not identify a sign.
            case "HOTDOG":
                return new TownSign("🌭", "Hotdogkraam", "Een hotdog!", "eat", "hotdog");
            case "SNOEP":
                return new TownSign("🍬", "Snoepkraam", "Snoep kopen", "eat", "zakje snoep");
            case "POPCORN":
                return new TownSign("🍿", "Popcorn", "Een bak popcorn!", "eat", "bak popcorn");
            case "SUIKERSPIN":
                return new TownSign("🍭", "Suikerspin", "Een suikerspin!", "eat", "roze suikerspin");
            case "LIMONADE":
                // LIMONADE is the first case with kind "drink". Its text has the same item-phrase
                // form as the eat cases, so eat and drink signs differ here only in the kind word.
                return new TownSign("🥤", "Limonade", "Een glas limonade", "drink", "glas limonade");
            case "WAFELS":
                return new TownSign("🧇", "Wafels", "Een wafel!", "eat", "wafel met slagroom");
            case "POFFERTJES":
                return new TownSign("🥞", "Poffertjes", "Poffertjes!", "eat", "bordje poffertjes met poedersuiker");
            // PANNENKOEKEN reuses the 🥞 emoji of POFFERTJES. Emojis repeat freely across cases,
            // and nothing in this switch keeps them unique.
            case "PANNENKOEKEN":
                return new TownSign("🥞", "Pannenkoeken", "Een pannenkoek!", "eat", "pannenkoek met stroop");
            case "PATAT":
                return new TownSign("🍟", "Patat", "Een patatje!", "eat", "patatje met mayonaise");
            case "DRANKEN":
                return new TownSign("🧃", "Drinken", "Iets te drinken", "drink", "pakje appelsap");
            case "SNOEPAPPELS":
                return new TownSign("🍎", "Snoepappels", "Een snoepappel!", "eat", "rode snoepappel");
            case "CHURROS":
                return new TownSign("🥨", "Churros", "Een churro!", "eat", "churro met kaneelsuiker");
            case "PIZZA":
                return new TownSign("🍕", "Pizza", "Een pizzapunt!", "eat", "pizzapunt");
            case "DONUTS":
                return new TownSign("🍩", "Donuts", "Een donut!", "eat", "donut met spikkels");
            // CAFE, the CHOCO/CHOCOMELK pair and BERGHUT all use ☕ and kind "drink", and each has
            // its own name and text. Their texts are close variations on a cup of warm chocolate
            // milk.
            case "CAFE":
                return new TownSign("☕", "Café", "Iets te drinken", "drink", "beker warme chocomelk");
            case "SALOON":
                return new TownSign("🤠", "Saloon", "Iets te drinken", "drink", "glas sarsaparilla");
            // VIS and the later VISMARKT case return the same emoji, phrase, kind and text and
            // differ only in the name ("Viskraam" against "Vismarkt").
            case "VIS":
                return new TownSign("🐟", "Viskraam", "Een visje!", "eat", "bakje kibbeling");
            case "SOUVENIRS":
                // Kind "toy" keeps the item-phrase form of eat and drink. Here the phrase begins
                // with a capital ("LEGO-sleutelhanger"), so code that reads these texts cannot
                // rely on a lowercase first letter.
                return new TownSign("🎁", "Souvenirs", "Een souvenir", "toy", "LEGO-sleutelhanger");
            case "SPEELGOED":
                return new TownSign("🧸", "Speelgoed", "Speelgoed kiezen", "toy", "knuffelbeer");
            case "KASSA":
                return new TownSign("🎟\uFE0F", "Kassa", "Een kaartje", "info", "Een kaartje voor het pretpark... voor jou is het gratis! Veel plezier!");
            case "INFO":
                // INFO carries a message of several sentences. Info texts here hold directions and
                // place names, and several of them mention pressing X, which this method only
                // stores as text.
                return new TownSign("ℹ\uFE0F", "Informatie", "Vragen", "info", "Welkom in Pretpark Steentjesland! Ga in het reuzenrad, de draaimolen, de achtbanen, de zweefmolen, de botsauto's en nog veel meer: druk X bij de ingang. Bij de kraampjes koop je iets lekkers.");
            case "KAART":
                return new TownSign("🗺\uFE0F", "Plattegrond", "Bekijken", "info", "Het pretpark: de achtbaan en het reuzenrad in het noorden, de draaimolen en de raket in het midden, de piratenachtbaan, het doolhof en de kabelbaan naar het Bergdorp in het zuiden.");
            // VERTREK and AANKOMST share one board, so both words return the same departure text.
            // That text, like the GATE and LUCHTHAVEN texts further down, refers to Gate A.
            case "VERTREK":
            case "AANKOMST":
                return new TownSign("🛫", "Vertrekbord", "Kijken", "info", "Vertrek: rondvlucht over Steentjesstad · Gate A · op tijd! Loop naar buiten bij Gate A en druk X bij het vliegtuig.");
            case "INGANG":
                return new TownSign("🚪", "Ingang", "Hoe kom ik binnen?", "info", "Loop tegen de glazen deur aan, dan gaat hij open. Binnen: de incheckbalies, het café en de stoelen bij de gates.");
            case "UIT":
                return new TownSign("🚪", "Uitgang naar het vliegtuig", "Hoe kom ik buiten?", "info", "Loop tegen de glazen deur aan, dan gaat hij open. Buiten staat het vliegtuig.");
            case "GATE":
                return new TownSign("🛫", "Gate", "Kijken", "info", "Hier ga je naar buiten, naar het vliegtuig. Staat het er? Druk X bij de deur of bij het vliegtuig.");
            case "BUS":
                return new TownSign("🚌", "Bushalte", "Kijken", "info", "Hier stopt de bus. Staat hij er? Druk X om in te stappen.");
            // With kind "care" the text is a complete sentence, often with a sound or an emoji
            // inside it (🧼 here), unlike the item phrases used for eat and toy.
            case "WC":
                return new TownSign("🚻", "WC", "Even naar de wc", "care", "Doortrekken... en handjes wassen! 🧼");
            case "EHBO":
                return new TownSign("🩹", "EHBO", "Een pleister", "care", "Een pleister op je knie. Alweer beter!");
            case "KAPPER":
                return new TownSign("💈", "Kapper", "Knippen", "care", "Knip, knip! Je haar zit weer prachtig.");
            case "DOKTER":
                return new TownSign("🩺", "Dokter", "Naar de dokter", "care", "De dokter luistert naar je hart: boem boem, boem boem. Kerngezond!");
            case "SMID":
                return new TownSign("⚒\uFE0F", "Smid", "Kijken", "care", "Tang, tang, tang! De smid maakt een hoefijzer voor je.");
            case "STAL":
                return new TownSign("🐴", "Stal", "Het paard aaien", "care", "Hiii! Het paard eet een wortel uit je hand.");
            case "HOTEL":
                return new TownSign("🛎\uFE0F", "Hotel", "Bellen", "care", "Ding! Welkom in het hotel. Uw kamer ligt helemaal bovenin: neem de glazen lift aan de zijkant!");
            case "BANK":
                return new TownSign("🏦", "Bank", "Sparen", "care", "Rinkel, rinkel... je spaarpot is weer een beetje voller.");
            // EENDJES and VISSEN both select this stall. With kind "game" the text is one short
            // word: "eendje" here, then "blikken", "ring", "grijper" and "rad" just below, and
            // "golf" and "pijl" further on.
            case "EENDJES":
            case "VISSEN":
                return new TownSign("🦆", "Eendjes vissen", "Een eendje vissen", "game", "eendje");
            case "BLIKGOOIEN":
                return new TownSign("🥫", "Blikgooien", "Gooien!", "game", "blikken");
            case "RINGWERPEN":
                return new TownSign("⭕", "Ringwerpen", "Werpen!", "game", "ring");
            case "GRIJPER":
                return new TownSign("🧸", "Grijpautomaat", "Grijpen!", "game", "grijper");
            case "PRIJZENRAD":
                return new TownSign("🎡", "Prijzenrad", "Draaien!", "game", "rad");
            case "KAPEL":
                // Kind "bell" pairs with a one-word text: "klok" for KAPEL and the plural
                // "klokken" for KERK. The two cases share emoji and kind but differ in name,
                // phrase and text.
                return new TownSign("🔔", "Kapel", "De klok luiden", "bell", "klok");
            case "KERK":
                return new TownSign("🔔", "Grote kerk", "De klokken luiden", "bell", "klokken");
            case "GOUDMIJN":
                // With kind "treasure" the text is an item noun ("goudklompje"). SCHAT, KLUIS and
                // TOVERBANK later follow the same shape with "gouden munten", "goudstaven" and
                // "galjoenen".
                return new TownSign("⛏\uFE0F", "Goudmijn", "Goud zoeken", "treasure", "goudklompje");
            case "SCHAT":
                return new TownSign("💰", "Schatkist", "De kist openen", "treasure", "gouden munten");
            case "CHOCO":
            case "CHOCOMELK":
                return new TownSign("☕", "Warme chocomelk", "Een beker chocomelk", "drink", "beker warme chocomelk met slagroom");
            // Only the exact forms listed match. OLIEBOL/OLIEBOLLEN, KOEK/KOEKJES and
            // SCHAATS/SCHAATSEN each list a short and a long form, and any other inflection of
            // these words finds nothing here and falls through to the default.
            case "OLIEBOL":
            case "OLIEBOLLEN":
                return new TownSign("🍩", "Oliebollen", "Een oliebol!", "eat", "oliebol met poedersuiker");
            case "KOEK":
            case "KOEKJES":
                return new TownSign("🍪", "Koekkraam", "Een koek!", "eat", "peperkoekmannetje");
            case "WORST":
                return new TownSign("🌭", "Worstenkraam", "Een worst!", "eat", "warme worst");
            case "MUTSEN":
                return new TownSign("🧶", "Mutsen", "Een muts kiezen", "toy", "warme muts met een pompon");
            case "KAARSEN":
                return new TownSign("🕯\uFE0F", "Kaarsen", "Een kaarsje", "toy", "kaarsje voor in de vensterbank");
            case "SCHAATS":
            case "SCHAATSEN":
                return new TownSign("⛸\uFE0F", "Schaatsverhuur", "Schaatsen huren", "care", "Alsjeblieft, schaatsen in jouw maat! Zwieren maar over de ijsbaan.");
            // IJSBAAN's text tells the reader to look for a hut marked SCHAATS, which is itself a
            // label above. Renaming that label would leave this text pointing at a word that no
            // longer matches.
            case "IJSBAAN":
                return new TownSign("⛸\uFE0F", "IJsbaan", "Kijken", "info", "Op de ijsbaan zwieren de schaatsers rond. Schaatsen huur je in het hutje met SCHAATS erop.");
            case "SKIVERHUUR":
                return new TownSign("🎿", "Skiverhuur", "Ski's huren", "care", "Alsjeblieft, ski's en een helm! De piste begint hier, pas op in de bochten.");
            case "SKISCHOOL":
                return new TownSign("⛷\uFE0F", "Skischool", "Les nemen", "care", "De skileraar zegt: knieën buigen, punten naar elkaar... pizza! Goed zo!");
            case "REDDING":
                return new TownSign("🚁", "Bergredding", "Vragen", "info", "De bergredding past op iedereen in de sneeuw. Heb je hulp nodig? Ze komen met de helikopter!");
            case "BERGDORP":
                return new TownSign("🏔\uFE0F", "Het Bergdorp", "Lezen", "info", "Het Bergdorp: kerstmarkt, ijsbaan, skipiste en de kapel. De kabelbaan brengt je weer naar beneden.");
            case "KABELBAAN":
                return new TownSign("🚡", "Kabelbaan", "Hoe werkt het?", "info", "De gondels gaan op en neer tussen het pretpark en het Bergdorp. Druk X op het perron als er een gondel staat.");
            // START and FINISH share 🏁 but have different kinds, "fun" and "show", so code that
            // branches on the kind treats the two race signs differently.
            case "START":
                return new TownSign("🏁", "Start", "Klaar?", "fun", "Op je plaatsen... klaar... AF! Zo snel als je kunt naar de finish!");
            case "FINISH":
                return new TownSign("🏁", "Finish", "Binnenkomen", "show", "Finish! Je bent er! Wat een race!");
            case "PRETPARK":
            case "STEENTJESLAND":
                return new TownSign("🎢", "Pretpark Steentjesland", "Lezen", "info", "Welkom in Steentjesland! Achtbanen, een reuzenrad, botsauto's, een draaimolen en nog veel meer. Bij de ingang van een attractie druk je X om in te stappen.");
            case "WELKOM":
                return new TownSign("👋", "Welkom", "Lezen", "info", "Welkom! Druk X bij alles wat je tegenkomt: kraampjes, attracties, klokken, winkels en schatten.");
            case "ACHTBAAN":
                // Ride receives only an emoji and a name, so the phrase, kind and text of these
                // signs come from that helper and not from this switch. Every Ride case below,
                // down to SKILIFT and RODELBAAN, depends on it in the same way.
                return Ride("🎢", "Achtbaan");
            case "REUZENRAD":
                return Ride("🎡", "Reuzenrad");
            case "DRAAIMOLEN":
                return Ride("🎠", "Draaimolen");
            case "PIRATENBAAN":
                return Ride("🏴", "Piratenbaan");
            case "RAKETTEN":
                return Ride("🚀", "Raketten");
            case "BOTSAUTOS":
                return Ride("🚗", "Botsauto's");
            case "VALTOREN":
                return Ride("🗼", "Valtoren");
            case "TREINTJE":
                return Ride("🚂", "Treintje");
            case "PONYRIJDEN":
                return Ride("🐴", "Ponyrijden");
            case "BOOTJES":
                return Ride("🛶", "Bootjes");
            case "SKELTERS":
                return Ride("🏎\uFE0F", "Skelters");
            case "SCHOMMELSCHIP":
                // SCHOMMELSCHIP reuses the 🏴 emoji of PIRATENBAAN with a different name. As with
                // the other signs, the emoji is not unique among rides.
                return Ride("🏴", "Schommelschip");
            case "VLIEGTUIGJES":
                return Ride("✈\uFE0F", "Vliegtuigjes");
            case "KINDERSHOW":
                // KINDERSHOW is built inline rather than through Ride, so its kind is "show" and
                // its text is written out here.
                return new TownSign("🤡", "Kindershow", "Kijken", "show", "De clown jongleert met drie ballen... en vangt de laatste op zijn neus! Applaus!");
            case "DOOLHOF":
                return new TownSign("🌿", "Doolhof", "Hoe kom ik eruit?", "info", "Kun jij de weg door het doolhof vinden? Tip: hou je hand steeds aan dezelfde kant van de heg.");
            case "WATERPRET":
                return new TownSign("💦", "Waterpret", "Spetteren!", "splash", "Spetter de spat! Het water spuit omhoog en jij wordt kletsnat!");
            case "TRAMPOLINES":
                return new TownSign("🤸", "Trampolines", "Hoe werkt het?", "info", "Ga op een trampoline staan en druk X: boing, de lucht in!");
            case "MIDGETGOLF":
                return new TownSign("⛳", "Midgetgolf", "Putten!", "game", "golf");
            case "KINDERBOERDERIJ":
                return new TownSign("🐐", "Kinderboerderij", "De geitjes voeren", "care", "De geitjes knabbelen aan je mouw. Je geeft ze een handje brokjes. Mèèèh!");
            case "BOERDERIJ":
                return new TownSign("🐔", "Boerderij", "Helpen", "care", "De kippen kakelen, het varken knort... en jij raapt een vers eitje! 🥚");
            case "STEENTJESSTAD":
                return new TownSign("🏙\uFE0F", "Steentjesstad", "Lezen", "info", "Welkom in Steentjesstad! Een hele stad van LEGO-steentjes: het plein, de kerk, het pretpark, de haven en nog veel meer.");
            case "LUCHTHAVEN":
                return new TownSign("✈\uFE0F", "Luchthaven", "Lezen", "info", "Luchthaven Steentjesstad: binnen de incheckbalies en het café, buiten bij Gate A het vliegtuig. Druk daar X om mee te vliegen!");
            case "TOREN":
                return new TownSign("🗼", "Toren", "Omhoog kijken", "info", "Wat een hoge toren! Leg je hoofd maar in je nek. Van bovenaf zie je de hele stad.");
            case "ZAKENWIJK":
                return new TownSign("🏙\uFE0F", "Zakenwijk", "Lezen", "info", "De zakenwijk: hoge torens met echte liften, en bij de bank en het hotel een glazen lift! Roep de lift met X en kies in de lift met X je verdieping.");
            // STEENTJESTOREN, GOUDEN and NOPPEN all return the same office-tower sign. The same
            // grouping appears for NATIONAAL/MUSEUM, GEHEIME/GANG, WILDE/WESTEN, NIEUWE/AUTOS and
            // MINI/ROBOTS, where either word on its own is enough to get the shared sign.
            case "STEENTJESTOREN":
            case "GOUDEN":
            case "NOPPEN":
                return new TownSign("🏢", "Kantoortoren", "Lezen", "info", "Een toren vol kantoren. Midden in de hal is de lift: druk X om hem te roepen, stap in en druk X tot je verdieping er staat. Helemaal naar het dak!");
            case "KANTOOR":
                return new TownSign("📎", "Kantoor", "Helpen", "care", "Bonk! Je zet een stempel op een belangrijk formulier. Goed gedaan, collega!");
            case "CULTUURKWARTIER":
            case "CULTUUR":
                return new TownSign("🎭", "Cultuurkwartier", "Lezen", "info", "Het Cultuurkwartier: musea, theater, bioscoop, bibliotheek, tv-studio en winkels. En onder de straat loopt een geheime gang...");
            case "NATIONAAL":
            case "MUSEUM":
                return new TownSign("🏛\uFE0F", "Museum", "Lezen", "info", "Een museum! Binnen staan dinosaurussen, schatten en oude spullen. Loop maar naar binnen.");
            case "REX":
                return new TownSign("🦖", "T. rex", "Bekijken", "discover", "Een T. rex! Zijn tanden zijn zo groot als bananen. ROOOAAAR!");
            case "DIPLODOCUS":
                return new TownSign("🦕", "Diplodocus", "Bekijken", "discover", "De diplodocus: zijn nek is zo lang als drie bussen achter elkaar!");
            case "KUNST":
                return new TownSign("🖼\uFE0F", "Kunstmuseum", "Kijken", "info", "Schilderijen van zonnebloemen, sterrennachten en een meisje met een parel. Welke vind jij het mooist?");
            case "GALERIE":
                return new TownSign("🖼\uFE0F", "Galerie", "Kijken", "info", "In de galerie hangen kunstwerken, en sommige zijn helemaal van LEGO-steentjes gemaakt!");
            case "ATELIER":
                return new TownSign("🎨", "Atelier", "Schilderen", "fun", "Je schildert een vrolijk schilderij: een zon, een huis en een regenboog. Prachtig! 🌈");
            case "BIBLIOTHEEK":
                // BIBLIOTHEEK is one of four cases with an empty fifth argument. The others are
                // SORTEERHOED with kind "sort", GONG with kind "gong" and KERSTMAN with kind
                // "present". Each of the four uses a kind word that no other case in this switch
                // uses.
                return new TownSign("📚", "Bibliotheek", "Een boek lezen", "book", "");
            case "BIOSCOOP":
                return new TownSign("🎬", "Bioscoop", "Een film kijken", "show", "Het licht gaat uit... de film begint: een tekenfilm over een dappere kleine draak. 🍿");
            case "THEATER":
                return new TownSign("🎭", "Theater", "Naar de voorstelling", "show", "Het doek gaat open: een toneelstuk over een prinses die de draak te slim af is. Bravo!");
            case "TV":
            case "STUDIO":
            case "LIVE":
                // TV, STUDIO and LIVE share the studio sign, so any one of the three words returns
                // it.
                return new TownSign("📺", "Tv-studio", "Op tv komen", "show", "Lampjes aan, camera loopt... je bent LIVE op tv! Zwaai maar naar iedereen thuis!");
            case "MUZIEK":
                // MUZIEK is the only case here with kind "music". Its text is a full sentence,
                // like the care and show cases.
                return new TownSign("🎵", "Muziek", "Muziek maken", "music", "Do, re, mi, fa, sol... je speelt een liedje op de piano!");
            case "DANS":
                return new TownSign("💃", "Dansschool", "Dansen", "show", "Draai, spring, buig! Je danst een vrolijk dansje.");
            case "ZIEKENHUIS":
                return new TownSign("🏥", "Ziekenhuis", "Even langs", "care", "De verpleegster meet je temperatuur: 37 graden. Helemaal gezond!");
            case "GEVANGENIS":
                return new TownSign("👮", "Gevangenis", "Kijken", "info", "Achter de tralies zit de taartendief. Hij krijgt elke dag brood met water... en op zondag een koekje.");
            case "RECHTBANK":
                return new TownSign("⚖\uFE0F", "Rechtbank", "Kijken", "info", "Tok, tok, tok! De rechter slaat met de hamer: 'De taartendief moet een nieuwe taart bakken!'");
            case "SCHOOL":
                return new TownSign("🏫", "School", "Naar de les", "care", "De juf vraagt: hoeveel is 2 + 2? ... Vier! Goed zo, een sticker voor jou! ⭐");
            case "GELD":
                return new TownSign("💶", "Geld wisselen", "Wisselen", "care", "Rinkel, rinkel! Je wisselt je muntjes om voor een glimmend biljet.");
            case "KLUIS":
                // KLUIS has kind "treasure" and an item noun as text, while GELD just above it,
                // also a money setting, has kind "care" and a sentence. The kind, not the setting,
                // decides the form of the text.
                return new TownSign("🔐", "Kluis", "De kluis openen", "treasure", "goudstaven");
            case "GEHEIME":
            case "GANG":
                // GEHEIME and GANG share this sign. Its text links the KLUIS vault and the museum,
                // both of which have their own cases above.
                return new TownSign("🕯\uFE0F", "Geheime gang", "Ontdekken", "discover", "Psst! Je hebt de geheime gang gevonden! Hij loopt onder de tuin door, van de kluis van de bank naar de boekenkast in het museum.");
            case "WINKELCENTRUM":
            case "STEENTJESHOF":
                return new TownSign("🛍\uFE0F", "Winkelcentrum Steentjeshof", "Lezen", "info", "Speelgoed, boeken, kleding, schoenen, sport, cadeaus en ijs. Druk X bij een winkel!");
            case "SPORT":
                return new TownSign("⚽", "Sportwinkel", "Iets kopen", "toy", "voetbal");
            case "BOEKEN":
                return new TownSign("📖", "Boekwinkel", "Een boek kopen", "toy", "prentenboek over dinosaurussen");
            case "KLEDING":
                return new TownSign("👕", "Kledingwinkel", "Iets passen", "toy", "T-shirt met een LEGO-steen erop");
            case "SCHOENEN":
                return new TownSign("👟", "Schoenenwinkel", "Schoenen passen", "toy", "paar sneakers met lichtjes");
            case "CADEAU":
                return new TownSign("🎁", "Cadeauwinkel", "Een cadeautje", "toy", "cadeautje met een grote strik");
            case "MODE":
                return new TownSign("🕶\uFE0F", "Modewinkel", "Iets passen", "toy", "coole zonnebril");
            case "SUPERMARKT":
                return new TownSign("🛒", "Supermarkt", "Boodschappen doen", "eat", "knapperige appel");
            case "IJSSALON":
                return new TownSign("🍨", "IJssalon", "Een ijsje!", "eat", "ijsje");
            case "BAKKER":
                return new TownSign("🥖", "Bakker", "Iets kopen", "eat", "warme krentenbol");
            case "BLOEMEN":
                return new TownSign("💐", "Bloemen", "Een bos bloemen", "toy", "bos tulpen");
            case "KAAS":
                return new TownSign("🧀", "Kaas", "Proeven", "eat", "blokje kaas");
            case "RIDDERBURCHT":
                return new TownSign("🏰", "Ridderburcht", "Lezen", "info", "De Ridderburcht! Met torens, een markt, een feestweide, de stallen en diep onder de grond de kerker. Ridders welkom!");
            case "KASTEEL":
                // Kind "horn" also holds a full sentence with a sound in it. KASTEEL, VEERPONT,
                // CRUISESCHIP, STATION, HULPDIENSTEN and BRANDWEER all use this kind with
                // different emojis.
                return new TownSign("🎺", "Kasteel", "Bazuinen", "horn", "Tatataaa! De trompetters blazen: welkom op het kasteel!");
            case "TOERNOOI":
                return new TownSign("🏇", "Toernooi", "Kijken", "show", "De ridders stormen op elkaar af... klonk! Het publiek juicht: hoera voor de blauwe ridder!");
            case "MOLEN":
                return new TownSign("🌾", "Molen", "Kijken", "info", "De wieken draaien in de wind. De molenaar maalt het graan tot meel, en daar bakt de bakker brood van.");
            case "OEFENVELD":
                return new TownSign("🎯", "Boogschieten", "Schieten!", "game", "pijl");
            case "RIDDERKAMP":
                return new TownSign("🛡\uFE0F", "Ridderkamp", "Meedoen", "care", "De wapenmeester geeft je een houten zwaard en een schild. Nu ben je een echte schildknaap!");
            case "NOORDPOORT":
                return new TownSign("🚪", "Noordpoort", "Lezen", "info", "De Noordpoort van de burcht. Het pad hierachter gaat naar het Wetenschapspark.");
            case "BRUG":
                return new TownSign("🌉", "Brug", "Lezen", "info", "Over deze brug kom je bij de Ridderburcht.");
            case "FEESTWEIDE":
                return new TownSign("🎉", "Feestweide", "Meefeesten", "show", "Er wordt gedanst en gezongen op de feestweide. Hoera, het is feest!");
            case "MARKT":
                // MARKT's text lists stalls, and those stalls have their own cases: BROOD, FRUIT,
                // GROENTE, TAART and POTTEN below, and KAAS, VIS and BLOEMEN earlier. Renaming one
                // of them leaves this list out of step with the labels.
                return new TownSign("🧺", "Markt", "Lezen", "info", "De markt: brood, kaas, fruit, groente, vis, bloemen, potten en taart. Druk X bij een kraam!");
            case "BROOD":
                return new TownSign("🍞", "Broodkraam", "Een broodje", "eat", "vers broodje");
            case "FRUIT":
                return new TownSign("🍐", "Fruitkraam", "Een stuk fruit", "eat", "sappige peer");
            case "GROENTE":
                return new TownSign("🥕", "Groentekraam", "Een worteltje", "eat", "knapperige wortel");
            case "STOF":
                return new TownSign("🧵", "Stoffenkraam", "Kijken", "toy", "lapje fluweel voor een ridderscape");
            case "POTTEN":
                return new TownSign("🏺", "Pottenbakker", "Een potje", "toy", "klein aardewerk potje");
            case "TAART":
                return new TownSign("🥧", "Taartenkraam", "Een punt taart", "eat", "punt appeltaart");
            case "POPPENKAST":
                return new TownSign("🎭", "Poppenkast", "Kijken", "show", "Jan Klaassen en Katrijn! 'Zijn jullie er allemaal?' 'JAAA!'");
            case "KERKER":
                return new TownSign("🗝\uFE0F", "Kerker", "Naar binnen kijken", "discover", "Brrr, het is donker en koud in de kerker... Gelukkig zit er niemand meer. Wat glimt daar in de hoek? Een oude sleutel!");
            case "FORT":
                return new TownSign("🛡\uFE0F", "Fort", "Lezen", "info", "Een stevig fort met een houten muur eromheen. Hier houden ze de wacht.");
            case "HAVENDORP":
                return new TownSign("⚓", "Havendorp", "Lezen", "info", "Het Havendorp aan het meer: vismarkt, veerpont, camping, speeltuin, het cruiseschip en het toverbos.");
            case "HAVENKANTOOR":
                return new TownSign("⚓", "Havenkantoor", "Vragen", "info", "De havenmeester houdt bij welke boten er binnenkomen. Wil je zelf varen? Druk X bij een boot aan de kade!");
            case "VISMARKT":
                return new TownSign("🐟", "Vismarkt", "Een visje!", "eat", "bakje kibbeling");
            case "VEERPONT":
                return new TownSign("⛴\uFE0F", "Veerpont", "Toeteren", "horn", "Toet toet! De veerpont vaart heen en weer over het meer.");
            case "CRUISESCHIP":
                return new TownSign("🛳\uFE0F", "Cruiseschip", "Toeteren", "horn", "TOEEEEET! De scheepshoorn van het cruiseschip galmt over het water!");
            case "CAMPING":
            case "KAMPEREN":
                return new TownSign("⛺", "Camping", "Bij het kampvuur", "care", "Je roostert een marshmallow boven het kampvuur. Lekker kleverig! 🔥");
            case "SPEELTUIN":
                return new TownSign("🛝", "Speeltuin", "Lezen", "info", "Glijbaan, schommels en een draaimolen! Druk X erbij om te spelen.");
            case "KABOUTERS":
                return new TownSign("🍄", "Kabouterbos", "Zoeken", "discover", "Daar! Achter een paddenstoel gluurt een kabouter met een rode muts. Hij knipoogt naar je!");
            case "HOUTHAKKERS":
                return new TownSign("🪓", "Houthakkers", "Kijken", "fun", "Tok, tok, tok... 'Pas op, daar valt hij!' TIMBERRR! 🌲");
            case "KLIMBOS":
                return new TownSign("🧗", "Klimbos", "Klimmen", "care", "Je klimt over touwbruggen van boom naar boom. Wat ben je hoog!");
            case "TOVERBOS":
                return new TownSign("✨", "Toverbos", "Luisteren", "discover", "De bladeren glinsteren... en je hoort een fee giechelen!");
            case "HAVEN":
                return new TownSign("⚓", "Haven", "Lezen", "info", "In de haven liggen de boten aan de kade. Druk X bij een boot om zelf te varen.");
            case "RIVIERKADE":
                return new TownSign("🚤", "Rivierkade", "Lezen", "info", "Langs de rivierkade varen de boten van de stad voorbij. Zwaai maar!");
            case "STAD":
            case "CITY":
                // Signpost receives an emoji and a place phrase that includes its article ("de
                // stad"). STAD and CITY both reach it, and everything else about these signs is
                // left to that helper.
                return Signpost("🏙\uFE0F", "de stad");
            case "STRAND":
                return Signpost("🏖\uFE0F", "het strand");
            case "VLIEGVELD":
                return Signpost("✈\uFE0F", "het vliegveld");
            case "FABRIEKEN":
                return Signpost("🏭", "de fabrieken");
            case "P":
                // P is a single-letter label. Because matching is exact, only the one-character
                // string "P" hits it, not any longer word that starts with P.
                return new TownSign("🅿\uFE0F", "Parkeerplaats", "Lezen", "info", "Hier mag je de auto parkeren.");
            case "WILDE":
            case "WESTEN":
                return new TownSign("🤠", "Het Wilde Westen", "Lezen", "info", "Howdy! Welkom in het Wilde Westen: saloon, hotel, kapper, smid, goudmijn en het station.");
            case "STATION":
                return new TownSign("🚂", "Station", "Fluiten", "horn", "Tuuut tuuut! De stoomtrein blaast stoom af en vertrekt. Instappen!");
            case "CANYON":
            case "GRAND":
                return new TownSign("🏜\uFE0F", "Grand Canyon", "Lezen", "info", "De Grand Canyon: diepe rode rotsen, en de Skywalk hangt er van glas boven!");
            case "SKYWALK":
                return new TownSign("😱", "Skywalk", "Naar beneden kijken", "discover", "Je staat op de glazen vloer, heel hoog boven de canyon. Kijk naar beneden... als je durft!");
            case "PETRA":
                return new TownSign("🏜\uFE0F", "Petra", "Bewonderen", "discover", "Petra: een hele stad uitgehakt in roze rotsen, duizenden jaren oud!");
            case "VULKAAN":
                return new TownSign("🌋", "Vulkaan", "Lezen", "info", "De vulkaan rommelt een beetje... Volg het pad naar het uitkijkpunt en de krater!");
            case "VULKAANBASIS":
                return new TownSign("🔬", "Vulkaanbasis", "Vragen", "info", "In de vulkaanbasis meten de onderzoekers hoe de vulkaan rommelt. Alles is veilig!");
            case "LAVA":
            case "HEET":
                // LAVA and HEET share the only case with kind "lava". Its text is a warning
                // sentence.
                return new TownSign("🔥", "Lava", "Kijken", "lava", "Au, heet! Lava is wel duizend graden. Blijf mooi op het pad!");
            case "KRATER":
                return new TownSign("🌋", "Krater", "In de krater kijken", "discover", "Je kijkt in de krater: rook, gerommel en diep beneden gloeiende lava!");
            case "UITKIJKPUNT":
                return new TownSign("🔭", "Uitkijkpunt", "Rondkijken", "discover", "Wat een uitzicht! De vulkaan, het resort en ver weg de stad.");
            case "RESORT":
            case "VAKANTIERESORT":
                return new TownSign("🌴", "Vakantieresort", "Lezen", "info", "Het vakantieresort: zwembad, waterpark, aquarium, dierentuin, boerderij, midgetgolf en camping. Lekker vakantie!");
            case "VULKAANZICHT":
                return new TownSign("🛎\uFE0F", "Hotel Vulkaanzicht", "Bellen", "care", "Ding! Welkom in Hotel Vulkaanzicht. Vanuit je kamer zie je de vulkaan roken.");
            case "BEACHBAR":
                return new TownSign("🍹", "Beachbar", "Iets te drinken", "drink", "kokosdrankje met een parasolletje");
            case "WATERPARK":
                return new TownSign("🌊", "Waterpark", "Glijden!", "splash", "Joehoe! Je glijdt van de waterglijbaan... plons!");
            case "AQUARIUM":
                return new TownSign("🐠", "Aquarium", "Kijken", "discover", "Achter het glas zwemt een haai voorbij, en een schildpad zwaait met zijn vinnen!");
            case "DIERENTUIN":
                return new TownSign("🦒", "Dierentuin", "De dieren voeren", "care", "De giraf buigt zijn lange nek en eet een blaadje uit je hand!");
            case "RUIMTECENTRUM":
                return new TownSign("🚀", "Ruimtecentrum", "Lezen", "info", "Het ruimtecentrum: lanceerplatform, missiecentrum, astronautentraining en een hangar vol raketten!");
            case "LANCEERPLATFORM":
                // LANCEERPLATFORM is the only "launch" case and PLANETARIUM below is the only
                // "stars" case. Both carry full sentences as text.
                return new TownSign("🚀", "Lanceerplatform", "Aftellen", "launch", "3... 2... 1... LANCERING! De raketmotoren brullen en de raket schiet de lucht in!");
            case "MISSIECENTRUM":
                return new TownSign("🎧", "Missiecentrum", "Meeluisteren", "info", "'Raket, hier is de aarde. Alles in orde?' 'Alles in orde, we zien de maan!' 🌙");
            case "ASTRONAUTENTRAINING":
                return new TownSign("🧑\u200D🚀", "Astronautentraining", "Trainen", "care", "Je draait rondjes in de trainingsmachine... wiiieee! Nu ben je klaar voor de ruimte!");
            case "PLANETARIUM":
                return new TownSign("✨", "Planetarium", "Naar de sterren kijken", "stars", "Het wordt donker en duizenden sterren verschijnen aan het plafond. Kijk, de Grote Beer!");
            case "STERRENWACHT":
                return new TownSign("🔭", "Sterrenwacht", "Door de telescoop kijken", "discover", "Je kijkt door de grote telescoop... de ringen van Saturnus! 🪐");
            case "RADIOTELESCOPEN":
            case "VLA":
                return new TownSign("📡", "Radiotelescopen", "Luisteren", "info", "De grote schotels luisteren naar de sterren. Bliep... bliep... Een berichtje uit de ruimte?");
            // ROBOTLAB, MINI and ROBOTS map to one sign of kind "fun". ROBOTTESTVELD is a separate
            // case with the same emoji and kind but its own name and text.
            case "ROBOTLAB":
            case "MINI":
            case "ROBOTS":
                return new TownSign("🤖", "Robotlab", "Een robot aanzetten", "fun", "Een mini-robot rijdt piepend rondjes om je voeten. Bliep bloep!");
            case "ROBOTTESTVELD":
                return new TownSign("🤖", "Robottestveld", "Kijken", "fun", "De testrobot stapelt drie blokjes op elkaar... en gooit ze om. Oeps! Nog een keer!");
            case "WETENSCHAP":
            case "WETENSCHAPSPARK":
            case "WETENSCHAPSMUSEUM":
                // WETENSCHAP, WETENSCHAPSPARK and WETENSCHAPSMUSEUM all return this overview sign.
                // Its text names places that have their own cases, such as STERRENWACHT,
                // PLANETARIUM, ROBOTLAB and RECYCLEPARK.
                return new TownSign("🔬", "Wetenschapspark", "Lezen", "info", "Het Wetenschapspark: sterrenwacht, planetarium, robotlab, fabrieken, recyclepark en het ruimtecentrum. Ontdek het allemaal!");
            case "STEENTJESFABRIEK":
                return new TownSign("🧱", "Steentjesfabriek", "Kijken", "toy", "zakje gloednieuwe LEGO-steentjes");
            case "CHOCOLADEFABRIEK":
                return new TownSign("🍫", "Chocoladefabriek", "Proeven", "eat", "reep chocola, nog warm uit de fabriek");
            case "AUTOFABRIEK":
            case "NIEUWE":
            case "AUTOS":
                return new TownSign("🚗", "Autofabriek", "Kijken", "info", "Op de lopende band wordt een auto gebouwd: wielen erop, deuren erop, en... klaar!");
            case "RECYCLEPARK":
                // RECYCLEPARK lists six kinds of waste (glas, papier, plastic, metaal, hout,
                // groen), and each has its own Recycle case just below, so the list and those
                // labels belong together.
                return new TownSign("♻\uFE0F", "Recyclepark", "Lezen", "info", "Gooi alles in de goede bak: glas, papier, plastic, metaal, hout en groen. Druk X bij een bak!");
            case "GLAS":
                // Recycle receives three strings: an object phrase such as "een lege fles", a bin
                // phrase such as "de glasbak" and a sound such as "rinkel!". The six cases from
                // GLAS to GROEN differ only in these strings, and GROEN's sound argument adds a
                // second sentence after the sound.
                return Recycle("een lege fles", "de glasbak", "rinkel!");
            case "PAPIER":
                return Recycle("een oude krant", "de papierbak", "ritsel!");
            case "PLASTIC":
                return Recycle("een leeg flesje", "de plasticbak", "knisper!");
            case "METAAL":
                return Recycle("een leeg blikje", "de metaalbak", "klank!");
            case "HOUT":
                return Recycle("een kapotte plank", "de houtbak", "bonk!");
            case "GROEN":
                return Recycle("appelschillen", "de groenbak", "plof! Daar wordt compost van.");
            case "HEARTLAKE":
                return new TownSign("💜", "Heartlake City", "Lezen", "info", "Welkom in Heartlake City! Het eenhoorncafé, de dierenkliniek, de surfwinkel, de manege, de school en het theater.");
            case "EENHOORN":
                return new TownSign("🦄", "Eenhoorncafé (42684)", "Een milkshake!", "drink", "eenhoorn-milkshake met regenboogspikkels");
            case "DIERENKLINIEK":
                return new TownSign("🐶", "Dierenkliniek", "Helpen", "care", "Je helpt de dierenarts: een puppy krijgt een verbandje om zijn pootje. Waf!");
            case "DINER":
                // DINER has kind "drink" although its name is a restaurant, and its text
                // "milkshake met een rietje" has the drink item form. Changing the kind means
                // checking that the text fits the form the new kind uses in this switch.
                return new TownSign("🍔", "Diner", "Iets bestellen", "drink", "milkshake met een rietje");
            case "SURF":
                return new TownSign("🏄", "Surfwinkel", "Een plank huren", "care", "Alsjeblieft, een surfplank! Pak die golf!");
            case "BOS":
                return new TownSign("🌳", "Bos", "Wandelen", "info", "Vogeltjes fluiten, eekhoorns springen van tak naar tak. Wat een mooi bos!");
            case "VOERTUIGENWIJK":
                return new TownSign("🚙", "Voertuigenwijk", "Lezen", "info", "De voertuigenwijk: busstation, autohuis, wasstraat, parkeergarage, circuit, kartbaan en de manege.");
            case "BUSSTATION":
                return new TownSign("🚌", "Busstation", "Lezen", "info", "Hier beginnen de bussen hun rit. Bij een bushalte in de stad druk je X om in te stappen.");
            case "AUTOHUIS":
                return new TownSign("🚗", "Autohuis", "Kijken", "info", "Nieuwe auto's in alle kleuren! Welke vind jij de mooiste?");
            case "WASSTRAAT":
                return new TownSign("🫧", "Wasstraat", "Wassen!", "splash", "Sssjjj! De borstels draaien, het water spuit... blinkend schoon!");
            case "PARKEERGARAGE":
                return new TownSign("🅿\uFE0F", "Parkeergarage", "Lezen", "info", "In de parkeergarage staan de auto's netjes op een rij.");
            case "WEGRESTAURANT":
                return new TownSign("🥪", "Wegrestaurant", "Iets eten", "eat", "tosti met kaas");
            case "HULPDIENSTEN":
                return new TownSign("🚒", "Hulpdiensten", "De sirene", "horn", "Tatuu, tatuu! Brandweer, politie en ambulance staan klaar om te helpen!");
            case "BOUWPLAATS":
                return new TownSign("👷", "Bouwplaats", "Meehelpen", "care", "Je krijgt een gele bouwhelm op. Veiligheid voor alles!");
            case "LUCHTBALLONNEN":
                // LUCHTBALLONNEN's text names keys (X, Spatie, Shift). This switch only stores
                // that text, so it has to be edited by hand if those controls change.
                return new TownSign("🎈", "Luchtballonnen", "Hoe werkt het?", "info", "Ga naast een luchtballon staan en druk X: dan vlieg je zelf! Spatie omhoog, Shift omlaag.");
            case "PITS":
                return new TownSign("🔧", "Pitstraat", "Banden wisselen", "care", "Vier nieuwe banden in drie seconden! Snel weer de baan op! 🏎\uFE0F");
            case "CIRCUIT":
                return new TownSign("🏁", "Circuit", "Kijken", "info", "Op het circuit racen de raceauto's rondje na rondje. Vroem!");
            case "KARTBAAN":
                return new TownSign("🏎\uFE0F", "Kartbaan", "Kijken", "info", "Vroem! De karts scheuren door de bochten. Wie wint er?");
            case "MANEGE":
                return new TownSign("🐴", "Manege", "Een paard borstelen", "care", "Je borstelt een paard tot het glanst. Het hinnikt blij!");
            case "SPROOKJESLAND":
                return new TownSign("🏰", "Sprookjesland", "Lezen", "info", "Welkom in Sprookjesland! Loop over Main Street naar het grote sprookjeskasteel. Daaromheen liggen vijf landen vol attracties: druk X bij de ingang om in te stappen.");
            case "TOMORROWLAND":
                return new TownSign("🚀", "Tomorrowland", "Lezen", "info", "Tomorrowland: de wereld van morgen! Hier vind je de raketten, de ruimteberg en de monorail.");
            case "FANTASYLAND":
                return new TownSign("🧚", "Fantasyland", "Lezen", "info", "Fantasyland: het land van de sprookjes! De draaimolen, de theekopjes, de vliegende olifanten en de sprookjesreis.");
            case "FRONTIERLAND":
                return new TownSign("🤠", "Frontierland", "Lezen", "info", "Frontierland: het Wilde Westen van Sprookjesland! Stap in de mijntrein of vaar mee op de raderstoomboot.");
            case "ADVENTURELAND":
                return new TownSign("🌴", "Adventureland", "Lezen", "info", "Adventureland: jungle, piraten en avontuur! Vaar mee met de jungleboot en pas op voor de krokodil.");
            case "SPROOKJESKASTEEL":
                return new TownSign("🏰", "Sprookjeskasteel", "Bewonderen", "discover", "Wat een kasteel! Torens met blauwe spitsen en gouden vlaggen. Je mag er zelfs doorheen lopen!");
            case "GEHEIM":
                return new TownSign("🕯\uFE0F", "Geheime trap", "Ontdekken", "discover", "Psst! Achter de boekenkast gaat een geheime trap naar beneden, naar de kelder van het kasteel!");
            case "KELDER":
                return new TownSign("🕯\uFE0F", "Kasteelkelder", "Naar binnen kijken", "discover", "Psst... in de kelder van het kasteel staan oude kisten en een stoffige troon. Hier woonde vroeger de draak!");
            case "PRINSESSENSHOW":
                return new TownSign("👑", "Prinsessenshow", "Kijken", "show", "De prinsessen zingen en dansen op het plein voor het kasteel. Iedereen zingt mee!");
            case "PIRATEN":
                return new TownSign("🏴\u200D☠\uFE0F", "Piraten", "Ahoy!", "info", "Ahoy, matroos! Hier wonen de piraten van Adventureland. Zoek hun verstopte schatkist!");
            case "HOEDEN":
                return new TownSign("🎩", "Hoedenwinkel", "Een hoed passen", "toy", "hoed met muizenoren");
            case "FOTO":
                return new TownSign("📸", "Fotowinkel", "Op de foto!", "fun", "Zeg eens kaas! Klik... daar sta je, met het sprookjeskasteel achter je.");
            case "ZWEMMEN":
                return new TownSign("🏊", "Zwembad", "Zwemmen", "care", "Plons! Je zwemt een baantje in het zwembad van het hotel. Heerlijk!");
            case "TRAM":
                // TRAM through SPROOKJES are more Ride cases. The lookup word and the name passed
                // to Ride differ (TRAM gives "Paardentram", JUNGLE gives "Jungleboot", SPROOKJES
                // gives "Sprookjesreis"), so the word cannot be recovered from the name.
                return Ride("🚋", "Paardentram");
            case "TREIN":
                return Ride("🚂", "Parktrein");
            case "JUNGLE":
                return Ride("🛶", "Jungleboot");
            case "KASTEELBOOT":
                return Ride("⛵", "Kasteelboot");
            case "MIJNTREIN":
                return Ride("⛏\uFE0F", "Mijntrein");
            case "MONORAIL":
                return Ride("🚝", "Monorail");
            case "RUIMTEBERG":
                return Ride("🚀", "Ruimteberg");
            case "STOOMBOOT":
                return Ride("🚢", "Stoomboot");
            case "SPROOKJES":
                return Ride("🌍", "Sprookjesreis");
            case "TOVERWERELD":
                return new TownSign("🪄", "De Toverwereld", "Lezen", "info", "Welkom in de Toverwereld! De Wegisweg met toverwinkels, het dorp Zweinsveld, het Tovermeer en kasteel Zweinstein met de Grote Zaal. Druk X bij alles wat je ziet!");
            case "WEGISWEG":
                return new TownSign("🪄", "Wegisweg", "Lezen", "info", "De Wegisweg: toverstokken, uilen, boeken, ketels, snoep, bezems, gewaden en de Toverbank. Druk X bij een winkel!");
            case "ZWEINSVELD":
                return new TownSign("🏘\uFE0F", "Zweinsveld", "Lezen", "info", "Zweinsveld: het plein met de uilenfontein, herberg De Drie Bezemstelen, het station en de bootjes. Het pad langs het meer gaat over de brug naar het kasteel.");
            case "ZWEINSTEIN":
                return new TownSign("🏰", "Zweinstein", "Lezen", "info", "Kasteel Zweinstein! Loop door de poort naar de binnenplaats. Daar is de Grote Zaal met de zwevende kaarsen en de Sorteerhoed.");
            case "GRIFFOENDOR":
                return new TownSign("🦁", "Griffoendortoren", "Lezen", "info", "De toren van Griffoendor, de afdeling van de dapperen. Rood en goud, met een leeuw!");
            case "SORTEERHOED":
                // SORTEERHOED and GONG further down both have an empty text, together with a kind
                // word that no other case uses.
                return new TownSign("🎩", "Sorteerhoed", "Opzetten", "sort", "");
            case "TOVERSTOKKEN":
                return new TownSign("🪄", "Toverstokken", "Een toverstok kiezen", "toy", "toverstok van hulst met een feniksveer. Zwaai maar eens: er komen sterretjes uit");
            case "UILEN":
                return new TownSign("🦉", "Uilenwinkel", "Een uil aaien", "care", "Een sneeuwwitte uil knabbelt zachtjes aan je vinger. Oehoe!");
            case "UILENPOST":
                return new TownSign("✉\uFE0F", "Uilenpost", "Een brief sturen", "care", "Je bindt een brief aan het pootje van een uil... en daar vliegt hij al weg!");
            case "UILENTOREN":
                return new TownSign("🦉", "Uilentoren", "Omhoog kijken", "discover", "Boven in de toren zitten tientallen uilen. Ze knipperen allemaal tegelijk met hun ogen!");
            case "KETELS":
                return new TownSign("🫕", "Ketels", "Een ketel kiezen", "toy", "koperen toverketel, net zo groot als jouw hoofd");
            case "TOVERSNOEP":
                return new TownSign("🐸", "Toversnoep", "Iets lekkers", "eat", "chocoladekikker... snel, hij springt bijna weg");
            case "FOPWINKEL":
                return new TownSign("🎆", "Fopwinkel", "Uitproberen", "fun", "Pang! Een fopballetje spat open in een regen van glitters. Hihi!");
            case "PERKAMENT":
                return new TownSign("🪶", "Perkament", "Iets kopen", "toy", "ganzenveer die vanzelf je naam schrijft");
            case "PUNTHOEDEN":
                return new TownSign("🧙", "Punthoeden", "Een hoed passen", "toy", "echte puntige tovenaarshoed met zilveren sterren");
            case "DRANKJES":
                return new TownSign("🧪", "Drankjes", "Proeven", "drink", "flesje bubbelend toverdrankje (het smaakt naar aardbeien)");
            case "TOVERDIEREN":
                return new TownSign("🐸", "Toverdieren", "De dieren bekijken", "care", "Een groene kikker kwaakt een liedje en een pluizig uiltje doet zijn ogen open en dicht!");
            case "BEZEMS":
                return new TownSign("🧹", "Bezems", "Een bezem kiezen", "toy", "kinderbezem die een klein stukje boven de grond zweeft");
            case "GEWADEN":
                return new TownSign("🧥", "Gewaden", "Iets passen", "care", "Je past een tovenaarsgewaad met sterretjes. Het staat je prachtig!");
            case "THEESALON":
                return new TownSign("🫖", "Theesalon", "Thee drinken", "drink", "kopje thee met een roze taartje");
            case "BOTERBIER":
                return new TownSign("🍺", "De Drie Bezemstelen", "Iets drinken", "drink", "beker warm boterbier met een schuimsnor");
            case "TOVERBANK":
                return new TownSign("🏦", "Toverbank", "De kluis openen", "treasure", "galjoenen");
            case "HAGRID":
                return new TownSign("🛖", "Huisje van Hagrid", "Aankloppen", "care", "Klop klop! Hagrid zet thee voor je, met rotsvaste koekjes. Knabbel, knabbel!");
            case "POMPOENEN":
                return new TownSign("🎃", "Pompoenen", "Bekijken", "discover", "Wat een reuzenpompoenen! Deze is groter dan jij!");
            case "KASSEN":
                return new TownSign("🌱", "Kassen", "Kijken", "discover", "In de kassen groeien rare planten. Eentje zwaait vriendelijk naar je met een blaadje!");
            case "ZWERKBAL":
                return new TownSign("🧹", "Zwerkbal", "Hoe werkt het?", "info", "Druk X bij de bezems naast het bord: dan vlieg je een rondje over het zwerkbalveld!");
            case "PERRON":
                return new TownSign("🚂", "Perron", "Lezen", "info", "Hier stopt de Zweinstein Express. Druk X op het perron als de trein er staat.");
            case "NINJAGO":
                // NINJAGO's text mentions the gong on the square, which is the GONG case just
                // below; DOJO, TEMPEL and BOUNTY cover the other places it names.
                return new TownSign("🥷", "Ninjago City", "Lezen", "info", "Welkom in Ninjago City! Grachten met rode bruggen, torens vol winkels, de dojo, de tempel en de haven met de Destiny's Bounty. Sla de gong op het plein en kijk wat de ninja doen!");
            case "GONG":
                return new TownSign("🥁", "Gong", "De gong slaan", "gong", "");
            case "NOEDELS":
                return new TownSign("🍜", "Noedels", "Een kom noedels!", "eat", "kom noedels met stokjes");
            case "SUSHI":
                return new TownSign("🍣", "Sushibar", "Sushi!", "eat", "bordje sushi met een visje erop");
            case "THEE":
            case "THEEHUIS":
                return new TownSign("🍵", "Theehuis", "Een kopje thee", "drink", "kopje groene thee");
            case "DOJO":
                return new TownSign("🥋", "Spinjitzu-dojo", "Trainen", "care", "Hi-ya! De sensei leert je een spinjitzu-sprong: draaien, draaien... en netjes landen. Goed zo, kleine ninja!");
            case "TEMPEL":
                return new TownSign("⛩\uFE0F", "Tempel", "Stil zijn", "info", "In de tempel is het stil. Kaarsjes branden bij het gouden beeld van Meester Wu. Sssst...");
            case "LANTAARNS":
                return new TownSign("🏮", "Lantaarnkraam", "Een lantaarn kiezen", "toy", "rode papieren lantaarn");
            case "DRAKEN":
            case "VLIEGERS":
                return new TownSign("🐉", "Vliegers", "Een vlieger kiezen", "toy", "vlieger in de vorm van een draak");
            case "NINJA":
                return new TownSign("🥷", "Ninjawinkel", "Een ninjapak kiezen", "toy", "ninjapak in jouw lievelingskleur");
            case "BOUNTY":
                return new TownSign("⛵", "Destiny's Bounty", "Lezen", "info", "De Destiny's Bounty: het schip van de ninja, met rode zeilen en een gouden draak voorop. Vandaag ligt het in de haven.");
            case "WINTERDORP":
                return new TownSign("❄\uFE0F", "Het Winterdorp", "Lezen", "info", "Welkom in het Winterdorp! De Kerststraat met de bakker, het postkantoor en de speelgoedwinkel, het plein met de grote kerstboom en de kerstmarkt, de kersttrein rond de ijsbaan, de werkplaats van de Kerstman, en boven: de stoeltjeslift, de rodelbaan en de piste.");
            case "KERSTMAN":
                // KERSTMAN has kind "present" and an empty text. It is the last of the four cases
                // that use a kind unique to themselves.
                return new TownSign("🎅", "De Kerstman", "Een cadeautje vragen", "present", "");
            case "POST":
                return new TownSign("✉\uFE0F", "Postkantoor", "Een brief posten", "care", "Je doet een brief aan de Kerstman op de post: 'Lieve Kerstman, mag ik een LEGO-trein?' Hij gaat meteen naar de Noordpool!");
            case "BRANDWEER":
                return new TownSign("🚒", "Brandweer", "De sirene", "horn", "Tatuu, tatuu! De brandweer rijdt uit... om de kerstboom op het plein te helpen versieren!");
            case "ELFEN":
                return new TownSign("🧝", "Clubhuis van de elfen", "Meehelpen", "fun", "De elfjes geven je een hamer: tik, tik, tik! Samen maken jullie een houten treintje voor onder de kerstboom.");
            case "BERGHUT":
                return new TownSign("☕", "Berghut", "Een beker chocomelk", "drink", "beker warme chocomelk met slagroom, hoog op de berg");
            case "SKILIFT":
                // SKILIFT and RODELBAAN are the last labelled cases. Both go through Ride like the
                // rides above.
                return Ride("🚡", "Stoeltjeslift");
            case "RODELBAAN":
                return Ride("🛷", "Rodelbaan");
            // Reached by every word that no label above names, including null, an empty string and
            // any word in a different casing.
            default:
                // The nine fallback methods are tried from left to right, and the first non-null
                // result is returned without calling the rest. If two of them know the same word,
                // the earlier one wins, so reordering the chain can change the result for that
                // word. If all nine return null, this method returns null.
                return IndySignFor(word)
                    ?? StrandSignFor(word)
                    ?? MoonSignFor(word)
                    ?? OvergangSignFor(word)
                    ?? ShoppingSignFor(word)
                    ?? DisneySetSignFor(word)
                    ?? SetExpansionSignFor(word)
                    ?? ToyStorySignFor(word)
                    ?? LivingDistrictSignFor(word);
        }
    }
}
