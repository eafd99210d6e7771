/*
 * Runs the town robber mini-game and looks up fixed sign texts. CatchTownRobber tries a capture
 * from the player's position or their police car. On success it resets _townRobberCaughtAgo,
 * writes LastCraft, plays a melody and spawns confetti. RobberLifeLine reads the robbery state,
 * the caught count and that same counter to choose what prisoners, officers and other townspeople
 * say. Set-expansion signs sit in a dictionary built once on first lookup, while shopping signs
 * and the tover-eten house names come from switch expressions that return null for unknown keys.
 */
namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns true only when World.CatchTownRobber reports a capture. Every early false return
    /// happens before _townRobberCaughtAgo or LastCraft is touched, so a failed attempt leaves this
    /// object's state as it was.
    /// </summary>
    bool CatchTownRobber(int local)
    {
        // The player record supplies the on-foot position; InTownVehicleFor decides whether the
        // car branch is taken.
        var walking = PlayerByIndex(local);
        var driving = InTownVehicleFor(local);
        // Driving any town vehicle other than a police car blocks the catch outright, before any
        // search; players on foot skip this check.
        if (driving && !World.TryTownPoliceCar(local, out _)) return false;
        // The vehicle position is used only when driving and the lookup succeeds; if that lookup
        // fails, the walking position is used even while driving.
        var from = driving && World.TryGetDrivenRealTownVehicle(local, out var vehiclePosition, out _, out _, out _)
            ? vehiclePosition
            : walking.Position;
        // Reach is TownRobberCarReach from a car and 3 units on foot.
        if (!World.CatchTownRobber(from, driving ? TownRobberCarReach : 3f, out var captured)) return false;
        // Restarts the counter that RobberLifeLine compares with 90 to let bystanders praise this
        // capture.
        _townRobberCaughtAgo = 0;
        // Read after the capture, so it already includes this robber; it drives both the speech
        // choice and the total in the message.
        var caught = World.RealTownRobbersCaught;
        // Only the first character is upper-cased, for the sentence start; captured.Place is still
        // used unchanged later in the message. Indexing [0] and [1..] needs at least one
        // character, and an empty string would throw.
        var name = char.ToUpperInvariant(captured.Place[0]) + captured.Place[1..];
        var loot = char.ToUpperInvariant(captured.Loot[0]) + captured.Loot[1..];
        // Cycles three lines by the updated count. The first catch gives 1 % 3 = 1 and the first
        // line, the second gives the second line, the third gives 0 and the default line, and the
        // fourth starts over.
        var speech = (caught % 3) switch
        {
            1 => "Oké oké, je hebt me!",
            2 => "Oei, betrapt! Ik geef het terug, echt waar!",
            _ => "Hè, jij bent ook veel te snel voor mij!"
        };
        // The total is followed by boef only for exactly one catch and by boeven for every other
        // count.
        LastCraft = $"🎉 Hebbes! {char.ToUpperInvariant(captured.Name[0])}{captured.Name[1..]}: \"{speech}\" {loot} gaat terug naar {captured.Place}. {name}: \"Dank je wel, held!\" ⭐ ({caught} {(caught==1?"boef":"boeven")} gevangen)";
        // The same six-note melody plays on each successful capture.
        PlayMelody([523.25f, 659.25f, 783.99f, 1046.5f, 783.99f, 1046.5f]);
        // Confetti count is 60; tiles cycle with i % ConfettiTiles.Length, so
        // fewer tiles than particles just repeat colours, but an empty ConfettiTiles array would
        // throw on the modulo.
        for (var i = 0; i < 60; i++) SpawnFx(captured.At + new System.Numerics.Vector3(0, 1.6f, 0), new System.Numerics.Vector3((FxRand() - .5f) * 6, 3f + FxRand() * 5f, (FxRand() - .5f) * 6), 2.5f + FxRand(), .14f + FxRand() * 0.08f, ConfettiTiles[i % ConfettiTiles.Length], 7, false);
        // Cheers townspeople around the catch point, with a radius of 18.
        World.CheerTownLife(captured.At, 18f);
        return true;
    }
    /// <summary>
    /// Picks a dialogue line for a townsperson from their Job, the current robbery, the caught
    /// total and the line number. It returns null when that job has nothing to say on this line. A
    /// robbery counts as active only when it is non-null and not yet caught, because the property
    /// pattern { Caught:false } fails on null.
    /// </summary>
    string RobberLifeLine(TownLifeActor actor, int line)
    {
        // Both values are read once, so every branch below sees the same robbery and the same
        // total.
        var robbery = World.CurrentTownRobbery;
        var caught = World.RealTownRobbersCaught;
        switch (actor.Job)
        {
            // Prisoners in the cell get a release line near the end of their time, otherwise one
            // of six fixed sentences.
            case "boef-cel":
                var own = -1;
                // Finds which of the three robber slots carries this actor's name. own stays -1
                // when no slot matches, and that value is still passed to TownRobberInCell.
                for (var i = 0; i < 3; i++) if (World.TownRobberName(i) == actor.Name) { own = i; break; }
                // On odd lines, a prisoner with fewer than 45 left in the cell announces release;
                // every other case falls through to the fixed list.
                if (World.TownRobberInCell(own, out _, out var left) && left < 45 && line % 2 == 1) return "Nog even, dan mag ik eruit. Ik ga voortaan netjes werken!";
                string[] words ={
                    "Ik had het nooit moeten doen. Sorry, Steentjesstad!",
                    "Hier krijg ik elke dag brood met water... en op zondag een koekje.",
                    "Als ik vrij ben, word ik bakker. Of tuinman. Iets eerlijks!",
                    "Jij bent wel heel snel, hoor. Hoe doe je dat?",
                    "De agenten zijn eigenlijk best aardig. Ze brachten me een kopje thee.",
                    "Ik ga het nooit meer doen. Echt niet. Beloofd!"};
                return words[(line + actor.Name.Length) % words.Length];
            // During an active chase officers alternate the urging line naming the robber on even
            // lines with the panting line on odd lines. Without one, they praise the player once
            // any robber has been caught, else give the neutral line.
            case "agent":
                return robbery is { Caught:false } chase
                    ? line % 2 == 0
                        ? "Daar rent " + chase.Name + "! Pak hem, jij bent sneller dan ik! Druk X als je vlak bij hem bent."
                        : "Hijg, hijg... wat rent die boef hard!"
                    : caught>0 ? "Goed gedaan, hulpagent! Wij brengen hem naar de gevangenis." : "Die boef gaat mooi naar de gevangenis.";
            // Checks in order: an active robbery, then a prisoner on even lines, then the caught
            // total. With a total above zero, odd lines thank the player (the offer for exactly
            // one catch, the running total above one) and even lines give the quiet-town line.
            // With nothing caught and no prisoner line it returns null.
            case "police": return robbery is { Caught:false } forStation
                ? $"Er is een boef ontsnapt bij {forStation.Place}! Help jij mee? Ren hem achterna en druk X!"
                : World.TownPrisoners>0 && line%2==0 ? "In de gevangenis bij het Cultuurkwartier zit een boef. Hij heeft spijt, hoor." : caught>0 ? line%2==1 ? caught==1 ? "Jij hebt een boef gevangen! Wil je hulpagent worden?" : $"Dankzij jou hebben al {caught} boeven achter de tralies gezeten. Super, hulpagent!" : "Sinds jij hulpagent bent, is het heel rustig in de stad. Dank je wel!" : null;
            // Every other job speaks only when line % 3 == 1. It warns about an active robbery,
            // with a separate line for kids, or praises a recent capture while
            // _townRobberCaughtAgo is below 90. Otherwise it returns null.
            default:
                if(line%3==1) return robbery is { Caught:false } visible
                    ? actor.Kid ? "Daar rent een boef met " + visible.Loot + "! Pak hem! Pak hem!" : $"Help! Er is een boef bij {visible.Place}! Hij rent weg met {visible.Loot}!"
                    : _townRobberCaughtAgo<90 ? (actor.Kid?"Ik zag het! Jij hebt die boef gepakt! Wat stoer!":"Wat knap dat jij die boef hebt gevangen! Dank je wel!") : null;
                return null;
        }
    }
    /// <summary>
    /// Builds the lookup of set-information signs with ordinal, case-sensitive keys. Dictionary.Add
    /// throws on a duplicate key, so each key must be unique across both helpers.
    /// </summary>
    static System.Collections.Generic.IReadOnlyDictionary<string,TownSign> BuildSetExpansionSigns()
    {
        var signs = new System.Collections.Generic.Dictionary<string,TownSign>(System.StringComparer.Ordinal);
        AddDisneyHistorySigns(signs);
        AddHarryPotterExpansionSigns(signs);
        return signs;
    }
    /// <summary>
    /// Every Disney sign shares the icon, the Over deze set label and the kind info; only title and
    /// text vary. Keys are DISNEYHISTORY plus the set number with its -1 suffix.
    /// </summary>
    static void AddDisneyHistorySigns(System.Collections.Generic.Dictionary<string,TownSign> signs)
    {
        signs.Add("DISNEYHISTORY43298-1", new("✨","Disney adventtuin 2026","Over deze set","info","Ariel, Assepoester, Vaiana en Mulan bereiden het feest voor. Zoek de kleine muziekinstrumenten en de vier dierenvrienden tussen de kerstbouwwerkjes. Geïnspireerd op LEGO set 43298-1, 2026."));
        signs.Add("DISNEYHISTORY30720-1", new("✨","Ariel en Botjes verjaardagsmuziek","Over deze set","info","Botje is jarig! Ariel staat bij haar roze en paarse muziekhoek, met een piano, cadeautje en koraal. Geïnspireerd op LEGO set 30720-1, 2026."));
        signs.Add("DISNEYHISTORY6614223-1", new("✨","Kleine Heihei","Over deze set","info","Tussen de bloemen staat Vaiana’s eigenwijze haan. Zijn rode kam, lange snavel en blauwe staart vallen meteen op. Geïnspireerd op LEGO set 6614223-1, 2026."));
        signs.Add("DISNEYHISTORY40774-1", new("✨","Klassieke Disney-animaties","Over deze set","info","Een ouderwetse televisie met drie verschillende filmwereldjes: de stoomboot, Pride Rock en de speelgoedkamer. Geïnspireerd op LEGO set 40774-1, 2025."));
        signs.Add("DISNEYHISTORY5009609-1", new("✨","Het kompas van Jack Sparrow","Over deze set","info","Een open houten kompas met een wijzerplaat, deksel en koord. Waar zou deze bijzondere wijzer naartoe willen? Geïnspireerd op LEGO set 5009609-1, 2025."));
        signs.Add("DISNEYHISTORY43273-1", new("✨","Frozen adventtuin 2025","Over deze set","info","Anna, Elsa en Kristoff vieren de winter met Olaf en Sven. Kijk tussen de sneeuwvlokken, slee en kleine feestbouwwerken. Geïnspireerd op LEGO set 43273-1, 2025."));
        signs.Add("DISNEYHISTORY10455-1", new("✨","Kasteelfeest van Anna en Elsa","Over deze set","info","Een lichtblauw ijskasteel met sneeuwvlokken, een taart en een sneeuwpop. Het feest kan bijna beginnen. Geïnspireerd op LEGO set 10455-1, 2025."));
        signs.Add("DISNEYHISTORY10456-1", new("✨","Bliksem McQueen bij Docs garage","Over deze set","info","Een rode garage met een brede ingang, gereedschap en de herkenbare raceauto. Hier krijgt McQueen aandacht voor zijn volgende rit. Geïnspireerd op LEGO set 10456-1, 2025."));
        signs.Add("DISNEYHISTORY43274-1", new("✨","Minnies dierenhotel","Over deze set","info","Een roze hotel met een grote strik, dierenbedjes en een glijbaan. Minnie ontvangt haar logeetjes. Geïnspireerd op LEGO set 43274-1, 2025."));
        signs.Add("DISNEYHISTORY10454-1", new("✨","Mickey Mouse-clubhuis","Over deze set","info","Een vrolijk clubhuis met Mickey-oren, een glijbaan en een rode auto. Rond het huis is ruimte om samen te spelen. Geïnspireerd op LEGO set 10454-1, 2025."));
        signs.Add("DISNEYHISTORY10457-1", new("✨","Winnie de Poehs verjaardag","Over deze set","info","Poeh, Knorretje en Teigetje vieren feest bij het boomhuis. Zoek de taart, ballon en drie verschillende cadeaus. Geïnspireerd op LEGO set 10457-1, 2025."));
        signs.Add("DISNEYHISTORY43266-1", new("✨","Assepoesters baljurk","Over deze set","info","Een blauwe jurk met een wijde rok op een sierlijke standaard. Assepoester bereidt zich voor op het bal. Geïnspireerd op LEGO set 43266-1, 2025."));
        signs.Add("DISNEYHISTORY40792-1", new("✨","Dumbo","Over deze set","info","Het kleine olifantje heeft grote roze oren, een rood kraagje en een geel hoedje. Zijn veertje ligt dichtbij. Geïnspireerd op LEGO set 40792-1, 2025."));
        signs.Add("DISNEYHISTORY40798-1", new("✨","Rode panda Mei","Over deze set","info","Mei verschijnt als rode panda, met witte wangen, puntoren en een grote gestreepte staart. Geïnspireerd op LEGO set 40798-1, 2025."));
        signs.Add("DISNEYHISTORY30695-1", new("✨","Assepoesters kleine tuinkasteel","Over deze set","info","Een wit torentje met blauw dak, bloemen en een gieter. Een rustige kleine tuin naast de grotere kastelen. Geïnspireerd op LEGO set 30695-1, 2025."));
        signs.Add("DISNEYHISTORY43256-1", new("✨","Anna’s slee-avontuur","Over deze set","info","Anna en Kristoff staan bij de slee, met een extra sleetje en een sneeuwvlokboog voor de wintertocht. Geïnspireerd op LEGO set 43256-1, 2025."));
        signs.Add("DISNEYHISTORY43259-1", new("✨","Ariels draaipodium","Over deze set","info","Ariel staat op haar ronde podium, met een muzieksleutel, kristalachtige paraplu en Botje aan haar zijde. Geïnspireerd op LEGO set 43259-1, 2025."));
        signs.Add("DISNEYHISTORY43261-1", new("✨","Het kleine Encanto-huis","Over deze set","info","Twee kleurrijke huisvleugels, rode daken, bloemen en een kleine glijbaan vormen een vrolijke familietuin. Geïnspireerd op LEGO set 43261-1, 2025."));
        signs.Add("DISNEYHISTORY43275-1", new("✨","Assepoesters kasteel en koets","Over deze set","info","Een wit kasteel met blauwe daken, gouden versiering, een klok en een koninklijke paardenkoets. Geïnspireerd op LEGO set 43275-1, 2025."));
        signs.Add("DISNEYHISTORY21352-1", new("✨","De magie van Disney","Over deze set","info","Mickey als tovenaarsleerling staat tussen Belle, Bruno, Lilo en Geppetto. Ontdek ook Pride Rock, de bezems en de kleine onderwaterwereld. Geïnspireerd op LEGO set 21352-1, 2024."));
    }
    /// <summary>
    /// Keys are HP plus the set number. HP71043CAVE and HP76417VAULT add extra signs for parts of
    /// sets already listed, under suffixed keys.
    /// </summary>
    static void AddHarryPotterExpansionSigns(System.Collections.Generic.Dictionary<string,TownSign> signs)
    {
        signs.Add("HP71043",new TownSign("🪄","Hogwarts Castle","Over deze set","info","LEGOset 71043 uit 2018. Ontdek de Grote Zaal, de hoge torens en de geheime rotskamer."));
        signs.Add("HP75978",new TownSign("🪄","Diagon Alley","Over deze set","info","LEGOset 75978 uit 2020. Zoek een toverstok, blader door boeken en ontdek de grapjes in de kleurrijke winkelstraat."));
        signs.Add("HP76417",new TownSign("🪄","Gringotts Wizarding Bank – Collectors’ Edition","Over deze set","info","LEGOset 76417 uit 2023. Loop de brede banktrap op, bekijk het goud en zoek de kluis onder de bank."));
        signs.Add("HP76405",new TownSign("🪄","Hogwarts Express – Collectors’ Edition","Over deze set","info","LEGOset 76405 uit 2022. Op perron9 3/4 wacht de rode stoomtrein. Via het trapje kun je de coupés bekijken."));
        signs.Add("HP76457",new TownSign("🪄","Hogsmeade Village – Collectors’ Edition","Over deze set","info","LEGOset 76457 uit 2025. Besneeuwde daken, boterbier, snoep en uilenpost: ontdek de zeven winkels van Zweinsveld."));
        signs.Add("HP76453",new TownSign("🪄","Malfoy Manor","Over deze set","info","LEGOset 76453 uit 2025. Achter de ijzeren poort ligt Villa Malfidus, met een grote eettafel, kroonluchter en bibliotheek."));
        signs.Add("HP76408",new TownSign("🪄","12 Grimmauld Place","Over deze set","info","LEGOset 76408 uit 2022. Tussen de Londense huizen ligt het verborgen hoofdkwartier van de Orde. Bekijk de keuken en vergaderkamer."));
        signs.Add("HP76391",new TownSign("🪄","Hogwarts Icons – Collectors’ Edition","Over deze set","info","LEGOset 76391 uit 2021. Hedwig bewaakt de brief boven de boeken. Vind de spreukenstok, bril, Gouden Snaai en toverdrankjes."));
        signs.Add("HP76393",new TownSign("🪄","Harry Potter & Hermione Granger","Over deze set","info","LEGOset 76393 uit 2021. Twee reusachtige LEGOleerlingen: Harry met zijn ronde bril en Hermione met haar lange bruine haar."));
        signs.Add("HP75980",new TownSign("🪄","Het Nest","Over deze set","info","LEGOset75980 uit2020. Ontdek het scheve huis van de familie Wemel en drink thee in de tuin bij Molly en Arthur."));
        signs.Add("HP71043CAVE",new TownSign("🪄","De geheime rotskamer","Over deze set","info","Onder het kasteel ligt een geheime rotskamer. Zoek de ingang langs de grote buitentrap."));
        signs.Add("HP76417VAULT",new TownSign("🪄","De kluizen van Gringotts","Over deze set","info","Volg de brede trap naar de bankhal en zoek de kluisverdieping eronder. Wie bewaakt al dat goud?"));
    }
    /// <summary>
    /// Returns the sign for an exact, case-sensitive key, or null when the key is absent. The first
    /// call triggers the dictionary build through SetExpansionSigns.Value, and a null word makes
    /// TryGetValue throw.
    /// </summary>
    static TownSign? SetExpansionSignFor(string word) => SetExpansionSigns.Value.TryGetValue(word,out var sign)?sign:null;
    /// <summary>
    /// Lazy defers BuildSetExpansionSigns until the first lookup and then keeps that single
    /// dictionary. In its default thread-safety mode the builder runs once, even when several
    /// threads ask at the same time.
    /// </summary>
    static readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string,TownSign>> SetExpansionSigns = new(BuildSetExpansionSigns);
    /// <summary>
    /// Maps a shop key to a newly constructed sign on every call, or null for any unknown key. For
    /// the eat and drink kinds the last argument is a short item phrase rather than a sentence. The
    /// two book entries leave it empty and the game entry holds ring. The three SHOPPING keys
    /// describe whole buildings with kind info.
    /// </summary>
    static TownSign? ShoppingSignFor(string word) => word switch
    {
        "SHOPBOUW" => new("🛍️","Bouwstudio","De uitstalling bekijken","fun","Je bekijkt een klein zelfgebouwd LEGO-treintje en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPTECHNIEK" => new("🛍️","Techniekatelier","Proberen","fun","Je probeert de knoppen van de demonstratierobot. Zijn lampjes knipperen!"),
        "SHOPBOEKEN" => new("📚","Verhalenboek","Een verhaal lezen","book",""),
        "SHOPMODE" => new("🛍️","Regenboogmode","De uitstalling bekijken","fun","Je bekijkt een kleurrijk jasje uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPSCHOENEN" => new("🛍️","Stap Vooruit","De uitstalling bekijken","fun","Je bekijkt een paar vrolijke schoenen uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPSPORT" => new("🛍️","Sportwereld","De uitstalling bekijken","fun","Je bekijkt een bal van de demonstratietafel en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPCADEAUS" => new("🛍️","Pakjeshuis","De uitstalling bekijken","fun","Je bekijkt een mooi ingepakt cadeautje en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPMUZIEK" => new("🛍️","Muziekstudio","Het instrument proberen","music","Je probeert een melodietje op de echte winkelpiano."),
        "SHOPTELEFOON" => new("🛍️","Telefoonlab","Proberen","fun","Je probeert een spelletje op een demonstratietelefoon."),
        "SHOPFOTO" => new("🛍️","Fotostudio","Proberen","fun","Klik! Je maakt een proefportret met de winkelcamera."),
        "SHOPREIZEN" => new("🛍️","Op Reis","De uitstalling bekijken","fun","Je bekijkt een kleine reiskoffer uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPKAMER" => new("🛍️","Mijn Kamer","De uitstalling bekijken","fun","Je bekijkt een kleurrijk kussen uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPNATUUR" => new("🛍️","Buitenleven","Proberen","care","Je geeft de plantjes in de winkel een beetje water."),
        "SHOPKUNST" => new("🛍️","Kleuratelier","Proberen","fun","Je tekent een regenboog aan de knutseltafel."),
        "SHOPCOMICS" => new("📚","Stripplaneet","Een verhaal lezen","book",""),
        "SHOPGAMES" => new("🛍️","Spelletjesplein","Proberen","game","ring"),
        "SHOPMEUBELS" => new("🛍️","Woonwereld","Proberen","care","Je vergelijkt de miniatuurkamers en probeert een zachte stofstaal."),
        "SHOPLAMPEN" => new("🛍️","Lichtpunt","Proberen","care","Klik! Je probeert de leeslamp op de demonstratietafel."),
        "SHOPKEUKEN" => new("🛍️","Kookstudio","Proberen","care","Je vergelijkt de bekers en glazen op de demonstratietafel."),
        "SHOPKOFFERS" => new("🛍️","Kofferhoek","De uitstalling bekijken","fun","Je bekijkt een kleine rugzak uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPELEKTRO" => new("🛍️","Elektronicazaal","Proberen","fun","Je test het kleine demonstratiescherm op de tafel."),
        "SHOPSPEELGOED" => new("🛍️","Speelverdieping","De uitstalling bekijken","fun","Je bekijkt een speelgoedtreintje uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPBADKAMER" => new("🛍️","Bad en Bubbels","Proberen","care","Je kiest een zacht gekleurd handdoekstaaltje."),
        "SHOPTAFEL" => new("🛍️","Aan Tafel","Proberen","care","Je dekt het voorbeeldtafeltje met een beker en een glas."),
        "SHOPBROOD" => new("🍽️","Broodatelier","Een hapje proeven","eat","warm broodje"),
        "SHOPPIZZA" => new("🍽️","Pizzakeuken","Een hapje proeven","eat","pizzapunt"),
        "SHOPSAP" => new("☕","Fruit en Sap","Een drankje proeven","drink","glas vers vruchtensap"),
        "SHOPIJS" => new("🍽️","IJswolk","Een hapje proeven","eat","bolletje ijs in een hoorntje"),
        "SHOPTHEE" => new("☕","Theetuin","Een drankje proeven","drink","kopje thee uit de theetuin"),
        "SHOPCHOCOLA" => new("🍽️","Chocoladeatelier","Een hapje proeven","eat","stukje chocolade"),
        "SHOPAARDEWERK" => new("🛍️","Draaischijf","Proberen","fun","Je boetseert een klein kommetje aan de werktafel."),
        "SHOPBLOEMEN" => new("🛍️","Bloemenmarkt","De uitstalling bekijken","fun","Je bekijkt een klein boeketje uit de bloemenkraam en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPSTOFFEN" => new("🛍️","Stof en Draad","Proberen","care","Je kiest een kleur bij de rollen stof op de tafel."),
        "SHOPKAARSEN" => new("🛍️","Lichtjesmaker","Proberen","care","Je bekijkt de kaarsen en kiest een geurstaaltje."),
        "SHOPNOTEN" => new("🍽️","Notenkraam","Een hapje proeven","eat","handje nootjes"),
        "SHOPKAAS" => new("🍽️","Kaasboer","Een hapje proeven","eat","blokje kaas"),
        "SHOPFIETS" => new("🛍️","Fietsenmaker","Proberen","care","Je helpt een band oppompen bij de werkbank."),
        "SHOPDIEREN" => new("🛍️","Dierenhoek","Proberen","care","Je zet een bakje water bij het winkelhondje."),
        "SHOPPLATEN" => new("🛍️","Platenzaak","Het instrument proberen","music","Je probeert een melodietje op het demonstratiekeyboard."),
        "SHOPREPARATIE" => new("🛍️","Reparatieatelier","Proberen","care","Je draait een schroef vast aan het voorbeeldapparaat."),
        "SHOPBRIL" => new("🛍️","Brillenstudio","De uitstalling bekijken","fun","Je bekijkt een vrolijke proefbril uit de uitstalling en kiest jouw favoriete exemplaar in de uitstalling."),
        "SHOPGEBAK" => new("🍽️","Taartboetiek","Een hapje proeven","eat","klein versgebakken taartje"),
        "SHOPTUIN" => new("🛍️","Stadstuin","Proberen","care","Je geeft een jonge plant water bij de pottafel."),
        "SHOPHOBBY" => new("🛍️","Hobbyhuis","Proberen","fun","Je maakt een vrolijke kaart aan de knutseltafel."),
        "SHOPPINGGALLERIA" => new("🛍️","Grand Galleria","Winkels en verdiepingen","info","Zestien winkels rond de glazen galerie. Loop door de brede middenhal. De trap en de glazen lift verbinden de begane grond en de eerste verdieping."),
        "SHOPPINGWARENHUIS" => new("🛍️","Warenhuis De Nop","Afdelingen bekijken","info","Acht afdelingen voor je huis, je reis en je hobby. De trap en glazen lift brengen je naar de eerste verdieping."),
        "SHOPPINGMARKT"=>new("🧺","Marktgalerij","De markt bekijken","info","Beneden proef je brood, pizza, sap, ijs, thee en chocolade. Boven vind je zes kramen met handwerk, bloemen en andere marktproducten. Neem de trap of glazen lift."),
        _ => null };
    /// <summary>
    /// Returns the house name for the four tover-eten jobs and null for any other job string.
    /// </summary>
    static string ToverHouse(string job)=>job switch
    {
        "tover-eten-griffoendor"=>"Griffoendor",
        "tover-eten-zwadderich"=>"Zwadderich",
        "tover-eten-ravenklauw"=>"Ravenklauw",
        "tover-eten-huffelpuf"=>"Huffelpuf",
        _=>null
    };
}
