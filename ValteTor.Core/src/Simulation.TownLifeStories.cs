/*
 * Picks the text a townsperson shows as a TownStory value: a short status phrase plus two spoken
 * lines. LifeStory resolves a resident in tiers: first by exact name, then by a job starting with
 * "vriend-", then by the sitter role, and last by age group or lane. In that last tier a story is
 * drawn from a shared pool through StoryPick, keyed on the actor's name. FriendsStory turns the
 * "vriend-" jobs into a status with no spoken text. GoalDoing builds a status from a goal's
 * activity, its stage and whether something is carried, and GoalStory pairs that status with one
 * of a set of spoken lines for the activity, chosen the same way. None of these methods write
 * shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns the story for a resident who is not driven by a goal. The checks run in a fixed
    /// order and each branch returns at once. So an exact name match beats everything below it. A
    /// named resident who also has a "vriend-" job or the sitter role still gets the handwritten
    /// text, and only unnamed actors reach the generic tiers.
    /// </summary>
    private static TownStory LifeStory(TownLifeActor actor)
    {
        // The string switch compares names exactly and case-sensitively. A name with other
        // capitals or extra spaces matches no case and falls through to the job, role and pool
        // rules below; a null name also matches no case.
        switch (actor.Name)
        {
            // Each named case builds a fixed TownStory in the order status, first spoken line,
            // follow-up line. Many of these texts refer to events in other residents' lines, so
            // editing one entry can leave another entry mentioning something that is no longer
            // told anywhere.
            case "oma Riet": return new TownStory("is vandaag jarig!", "Ik ben vandaag jarig, tachtig jaar! Ik loop een rondje over het plein en iedereen zwaait naar me.", "Om vier uur trakteer ik op taart in het café op de hoek. Kok Pierre bakt hem. Kom jij ook?");
            case "kok Pierre": return new TownStory("haalt aardbeien voor de taart", "Ik haal verse aardbeien op de markt, want ik bak een grote verjaardagstaart voor oma Riet!", "Ober Tom brengt de taart straks naar het café. Als hij hem maar niet laat vallen!");
            case "ober Tom": return new TownStory("zet stoelen klaar voor het feest", "Ik zet extra stoelen klaar in het café, want vanmiddag viert oma Riet daar haar verjaardag.", "Daarna haal ik de taart bij kok Pierre. Heel voorzichtig lopen... stapje voor stapje.");
            case "Lotte": return new TownStory("koopt bloemen voor oma Riet", "Ik koop een grote bos tulpen, want oma Riet is jarig! Gele, haar lievelingskleur.", "Tuinman Gijs had de mooiste. Straks geef ik ze op het feest in het café.");
            case "opa Henk": return new TownStory("laat zijn hondje uit", "Vanochtend liep mijn hondje weg! Agent Bas heeft geholpen zoeken. Nu laat ik hem niet meer los.", "Straks gaan we samen naar het feest van oma Riet. Hij krijgt ook een stukje taart. Een héél klein stukje!");
            case "agent Bas": return new TownStory("loopt zijn ronde", "Ik loop mijn ronde door de winkelstraat. Vanochtend was het hondje van opa Henk zoek!", "Gevonden! Het zat bij de bakker te bedelen om een koekje. Zo, weer een zaak opgelost.");
            case "postbode Kees": return new TownStory("bezorgt verjaardagskaarten", "Mijn tas is extra zwaar vandaag: wel twintig verjaardagskaarten voor oma Riet!", "Als mijn tas leeg is, drink ik koffie bij ober Tom. Dat heb ik wel verdiend.");
            case "dokter Anna": return new TownStory("gaat op huisbezoek", "Ik ga zo naar opa Wim op het bankje. Hij heeft een beetje last van zijn knie.", "Daarna ga ik naar het feest van oma Riet. Ik neem pleisters mee, voor als iemand te veel taart eet. Haha!");
            case "opa Wim": return new TownStory("wacht op dokter Anna", "Ik wacht hier op dokter Anna, ze kijkt naar mijn knie. Intussen tel ik de duiven. Al zevenentwintig!", "Straks loop ik met oma Joke naar het feest van oma Riet. Langzaam, met mijn knie.");
            case "oma Joke": return new TownStory("breit een sjaal", "Ik brei een sjaal voor oma Riet, ze is vandaag jarig. Nog tien rijtjes!", "Rood met witte strepen. Als hij af is, gaan we samen naar het café.");
            case "monteur Stijn": return new TownStory("gaat naar de garage", "Ik ga naar de garage. Daan komt zo met een lekke fietsband, en er staan drie auto's te wachten.", "Vanavond kijk ik de brandweerauto van Ruud nog na. Die moet altijd klaarstaan!");
            case "Daan": return new TownStory("brengt zijn fiets naar de garage", "Mijn fietsband is lek! Ik loop naar monteur Stijn, die plakt hem zo.", "Als hij gemaakt is, fiets ik over de Steentjesbrug naar het strand. Vanaf de brug zie je de boten langs de torens varen!");
            case "brandweerman Ruud": return new TownStory("controleert de brandkranen", "Ik kijk of alle brandkranen het doen. Als er brand is, moet er water zijn!", "Daarna poets ik de brandweerauto tot hij glimt. Monteur Stijn kijkt hem vanavond na.");
            case "tuinman Gijs": return new TownStory("plant nieuwe bloemen", "Ik plant nieuwe bloemen in de woonstraat. Lotte kocht al mijn gele tulpen, voor oma Riet!", "Daarna sproei ik de tuinen in de villawijk. Daar hebben ze zwembaden, ik mag soms even pootjebaden.");
            case "conducteur Koen": return new TownStory("loopt naar het station", "Ik loop naar het station, mijn trein vertrekt om half. Een conducteur mag nooit te laat komen!", "Vandaag rijd ik helemaal naar het pretpark en terug. Wel tien keer! Tuut tuut!");
            case "Thijs": return new TownStory("traint voor de marathon", "Ik train voor de grote marathon van Steentjesstad. Nog drie weken!", "Na het rennen spring ik in de zee bij de strandboulevard. Brrr, lekker fris!");
            case "Fleur": return new TownStory("laat haar hond rennen", "Mijn hond moet elke dag rennen in het park, anders eet hij thuis de kussens op!", "Straks halen we een nieuw botje bij de dierenwinkel. Linda heeft de lekkerste.");
            case "Linda": return new TownStory("heeft pauze van de dierenwinkel", "Ik heb even pauze. In de dierenwinkel zijn vanochtend zes konijntjes geboren!", "Fleur komt straks een botje halen voor haar hond. Ik heb er al een apart gelegd.");
            case "Lars": return new TownStory("wandelt met zijn hond naar zee", "Ik loop met mijn hond naar het strand. Hij is gek op de golven!", "Als hij nat is, schudt hij zich uit. Pas op, dan word jij ook nat!");
            case "Bram": return new TownStory("zoekt een hoed voor het feest", "Ik zoek een nette hoed voor het feest van oma Riet. Met een veer erop!", "Daarna moet ik terug naar mijn werk in de zakenwijk. In de hoogste toren, helemaal bovenin.");
            case "Julia": return new TownStory("gaat naar kantoor", "Ik werk op een kantoor in de zakenwijk, op de twintigste verdieping. Je ziet er de hele stad!", "In de middagpauze eet ik een broodje bij de fontein op het zakenplein.");
            case "Mila": return new TownStory("brengt boeken terug", "Ik breng mijn boeken terug naar de boekwinkel. Ze gingen over ridders en kastelen!", "Vandaag leen ik er een over de ruimte. Misschien word ik later astronaut.");
            case "Wouter": return new TownStory("gaat zijn nieuwe huis bekijken", "Ik heb een huis gekocht in de villawijk! Met een zwembad in de tuin!", "Volgende week verhuizen we. Dan geef ik een zwembadfeest, iedereen is welkom!");
            case "Lisa": return new TownStory("gaat naar de diner in de canyon", "Vanavond rijden we naar de Amerikaanse diner in de canyon. Daar hebben ze milkshakes zo groot als je hoofd!", "Ik neem pannenkoeken met stroop. En een kers op mijn milkshake!");
            case "Anouk": return new TownStory("haalt een pakketje op", "Er ligt een pakketje voor me bij het postkantoor. Ik denk dat het mijn nieuwe zwembroek is!", "Morgen gaan we zwemmen bij Wouter in de villawijk. Hij heeft een zwembad met een glijbaan.");
            case "Ruben": return new TownStory("gaat naar zijn werk aan de haven", "Ik werk aan de haven. Vandaag komt er een groot schip met bananen!", "Het schip vaart onder de Steentjesbrug door, net langs de torens. Prachtig om te zien!");
            case "Yara": return new TownStory("zoekt een cadeau voor haar zusje", "Mijn zusje wordt zes! Ik zoek een knuffel voor haar. Een eenhoorn, of een dino?", "Het feestje is zaterdag, met een springkussen. Spannend!");
            case "Bart": return new TownStory("gaat naar de kapper", "Ik ga naar de kapper. Mijn haar zit helemaal in de war van de wind!", "Daarna ga ik netjes naar het feest van oma Riet. Met een strik!");
            case "Luuk": return new TownStory("brengt taart naar de buren", "Ik breng een appeltaart naar de buren. Ze zijn net verhuisd!", "Het zijn heel aardige mensen. Ze hebben een papegaai die 'hallo' zegt!");
            case "Eva": return new TownStory("gaat naar het Eenhoorncafé", "Ik heb met mijn vriendinnen afgesproken in het Eenhoorncafé. Regenboog-milkshakes!", "Daarna gaan we samen naar het podium in het park. Andrea zingt vandaag!");
            case "Kevin": return new TownStory("gaat zwemmen in het waterpark", "Ik ga naar het waterpark. Vandaag durf ik van de hoogste glijbaan!", "Als het lukt, krijg ik een ijsje van mijn vader. Duim je voor me?");
            case "oma Truus": return new TownStory("brengt soep naar haar zus", "Ik breng warme soep naar mijn zus, ze is een beetje verkouden.", "Kippensoep met balletjes. Daar wordt iedereen beter van!");
            case "Sara": return new TownStory("gaat picknicken in het park", "Ik ga picknicken in het park, ik heb een mand vol boterhammen en limonade.", "Als de eendjes komen, krijgen ze de korstjes. Ze zijn er dol op!");
            case "Sophie": return new TownStory("zoekt kastanjes", "Ik zoek kastanjes onder de bomen. Daar maak ik poppetjes van!", "Ik heb er al twaalf. Nog drie, dan maak ik een kastanjehond.");
            case "Gert": return new TownStory("leest de krant", "Ik lees de krant. Er staat in dat er een nieuwe brug is, de Steentjesbrug!", "En er komt een nieuwe villawijk, en een diner in de canyon. Wat gebeurt er veel in onze stad!");
            case "Roos": return new TownStory("wacht op haar vriendin", "Ik wacht op mijn vriendin Julia. Ze komt zo uit haar kantoor in de zakenwijk.", "Dan gaan we samen lunchen bij het Franse restaurant van kok Pierre.");
            case "Pim": return new TownStory("eet een ijsje", "Mmm, een aardbeienijsje van ijsjesman Mario! Ik mocht er een, omdat ik mijn kamer heb opgeruimd.", "Straks gaan we naar het feest van oma Riet. Dan krijg ik óók nog taart!");
            case "papa Erik": return new TownStory("past op de kinderen", "Ik pas op de kinderen in de speeltuin. Ze willen allemaal tegelijk geduwd worden!", "Om vijf uur gaan we naar huis. Vanavond eten we patat, dat hebben ze verdiend.");
            case "Sem": return new TownStory("zoekt zijn bal", "Ik ben mijn bal kwijt! Hij rolde over het plein... heb jij hem gezien?", "Misschien ligt hij bij de fontein. Of heeft een duif hem meegenomen? Nee, die zijn te klein!");
            // This name is shared by two kinds of actor. With an empty Job it gets its own fixed
            // story. With any non-empty Job it goes to FriendsStory, even if the job does not
            // start with "vriend-", and an unlisted job there gets FriendsStory's default phrase.
            case "Emma":
                // Job is read through Length here, so for this name Job has to be non-null.
                if (actor.Job.Length == 0)
                {
                    return new TownStory("spaart voor een ijsje", "Ik spaar voor een ijsje. Ik heb al één euro en twintig cent!", "Nog dertig cent, dan haal ik een ijsje bij Mario. Smaakje chocola!");
                }
                return FriendsStory(actor);
            case "Noor": return new TownStory("zoekt de ballonnenvrouw", "Ik zoek ballonnenvrouw Fien! Ik wil een roze ballon voor oma Riet.", "Als ik hem heb, bind ik hem aan haar stoel in het café. Dan zweeft hij boven het feest!");
            case "Finn": return new TownStory("gaat naar zwemles", "Ik ga naar zwemles! Vandaag doe ik af voor mijn A-diploma.", "Als ik het haal, mag ik zwemmen in het zwembad van Wouter in de villawijk.");
            case "Jesse": return new TownStory("speelt verstoppertje", "Sst, ik speel verstoppertje met Saar. Niet verklappen waar ik ben!", "Ik heb het beste plekje van de hele straat. Achter de grote bloembak!");
            case "Saar": return new TownStory("zoekt Jesse", "Ik zoek Jesse, we spelen verstoppertje. Heb jij hem gezien?", "Ik tel tot honderd... nou ja, tot twintig. Daarna kom ik zoeken!");
            case "Tess": return new TownStory("gaat naar opa en oma", "Ik ga logeren bij opa en oma! Mijn knuffel en tandenborstel zitten in mijn tas.", "Oma bakt altijd pannenkoeken, en opa leest voor uit een boek over piraten.");
            case "Milan": return new TownStory("gaat naar de speelgoedwinkel", "Ik ga naar de speelgoedwinkel. Daar staat een brandweerauto van steentjes!", "Later word ik brandweerman, net als Ruud. Dan rij ik in de echte!");
            case "Isa": return new TownStory("voert de duiven", "Ik heb broodkruimels mee voor de duiven. Roekoe, roekoe!", "Als je rustig blijft staan, komen ze heel dichtbij. Probeer maar!");
            case "Joep": return new TownStory("brengt de krant rond", "Ik help mijn papa de krant rond te brengen. Ik doe de brievenbussen!", "Van het geld koop ik een vlieger. Een draak met een lange staart!");
            case "Femke": return new TownStory("gaat naar de manege", "Ik ga naar de manege, ik mag vandaag op een pony rijden!", "Hij heet Sterretje en hij lust graag wortels. Ik heb er drie in mijn zak.");
            case "Lieke": return new TownStory("gaat naar de boekwinkel", "Ik ga een boek kopen over dinosaurussen. Ik weet er al heel veel van!", "Wist je dat een T-rex kleine armpjes had? Haha, hij kon niet eens zijn neus krabben.");
        }
        // Reached only by actors whose name matched no case. The prefix test is ordinal, so
        // "Vriend-hond" with a capital does not count as a friend job and falls through to the
        // role and pool rules. Job is dereferenced, so it must be non-null for every actor that
        // gets this far.
        if (actor.Job.StartsWith("vriend-", StringComparison.Ordinal))
        {
            return FriendsStory(actor);
        }
        // Sitters get one of three fixed resting stories instead of a pool pick.
        if (actor.Role == TownLifeRole.Sitter)
        {
            // Kid is tested before Old, so an actor flagged as both gets the kid text; the same
            // precedence holds for the pools below.
            if (actor.Kid)
            {
                return new TownStory("zit even uit te rusten", "Ik rust even uit. Ik heb de hele ochtend gespeeld!", "Straks gaan we naar de speeltuin. Ik wil van de glijbaan!");
            }

            if (actor.Old)
            {
                return new TownStory("geniet van het zonnetje", "Ik zit hier elke middag in het zonnetje. Dan zie ik de hele stad voorbijkomen.", "Straks ga ik naar het feest van oma Riet in het café.");
            }

            // Adult sitters that are neither kid nor old end up here.
            return new TownStory("zit even uit te rusten", "Ik rust even uit van het winkelen. Mijn tassen zijn zwaar!", "Daarna ga ik naar huis, koken. Vanavond eten we spaghetti.");
        }

        // All remaining actors draw from a shared array. Age flags decide first, so the lane only
        // matters for actors who are neither kid nor old.
        TownStory[] choices;
        if (actor.Kid)
        {
            choices = KidStories;
        }
        else if (actor.Old)
        {
            choices = OldStories;
        }
        else
        {
            // Lane is matched exactly. "home" selects HomeStories, while "park" and "heartlake"
            // share ParkStories. Any other value, including a null or misspelled lane, selects
            // HighStories.
            switch (actor.Lane)
            {
                case "home":
                    choices = HomeStories;
                    break;
                case "park":
                case "heartlake":
                    choices = ParkStories;
                    break;
                default:
                    choices = HighStories;
                    break;
            }
        }

        // StoryPick receives the actor's name and the pool size, and its result indexes the array
        // directly. It must therefore lie between 0 and Length minus 1: for a pool of 5 that is 0
        // to 4. An empty pool leaves no valid index at all.
        return choices[StoryPick(actor.Name, choices.Length)];
    }

    /// <summary>
    /// Builds a status-only story for friend jobs. The two spoken-text slots are passed as null, so
    /// any caller that shows those lines must handle null. The job is matched exactly; an unlisted
    /// job, or one with other capitals, gets the default walking phrase.
    /// </summary>
    private static TownStory FriendsStory(TownLifeActor actor)
    {
        string role;
        switch (actor.Job)
        {
            // The dog's name comes from FriendsDog, called with the actor's name. If that call
            // returned X, the status would read "laat X uit".
            case "vriend-hond": role = "laat " + FriendsDog(actor.Name) + " uit"; break;
            case "vriend-winkelen": role = "gaat winkelen"; break;
            case "vriend-boek": role = "leest onderweg een boek"; break;
            case "vriend-fiets": role = "fietst een rondje"; break;
            case "vriend-bal": role = "oefent met de bal"; break;
            case "vriend-ijsje": role = "eet een ijsje"; break;
            case "vriend-muziek": role = "loopt naar het podium"; break;
            case "vriend-bloemen": role = "brengt bloemen naar de dierenkliniek"; break;
            case "vriend-stad": role = "loopt naar de grote stad"; break;
            case "vriend-ballon": role = "laat haar ballon zien"; break;
            case "vriend-skate": role = "skatet over de laan"; break;
            case "vriend-tikkertje": role = "speelt tikkertje"; break;
            case "vriend-pony": role = "rijdt op haar pony"; break;
            case "vriend-cafe": role = "zit in het Eenhoorncafé"; break;
            case "vriend-zingen": role = "zingt op het podium"; break;
            case "vriend-dansen": role = "danst bij het podium"; break;
            case "vriend-wandelen": role = "wandelt door het bos"; break;
            case "vriend-kamperen": role = "kampeert bij de vijver"; break;
            case "vriend-dierenarts": role = "verzorgt de dieren"; break;
            default: role = "wandelt door Heartlake City"; break;
        }

        // Only the status slot is filled; both spoken lines stay null, as described above.
        return new TownStory(role, null, null);
    }


    /// <summary>
    /// Builds the status phrase for an actor working toward a goal. Stage is compared only with 4,
    /// read as the return home, and with 3, read as the walking phase. Only dog, shop, work,
    /// school, holiday and vet react to the stage, and carrying changes only shop and vet. For
    /// example, a dog goal with Pet "Max" reads "laat Max uit" at stage 1, "speelt met Max" at
    /// stage 3 and "brengt Max naar huis" at stage 4.
    /// </summary>
    private static string GoalDoing(TownLifeGoal goal, int stage, bool carrying)
    {
        // Place is inserted into phrases unchanged and is read through Length in the default
        // branch, so it must be non-null.
        var place = goal.Place;
        // An empty Pet falls back to a generic third-person dog phrase, so the sentence never has
        // a gap. Pet itself is read through Length, so it must be non-null.
        var pet = goal.Pet.Length > 0 ? goal.Pet : "de hond";
        var home = stage == 4;
        var walking = stage == 3;
        switch (goal.Activity)
        {
            case "dog": return home ? "brengt " + pet + " naar huis" : (walking ? "speelt met " + pet : "laat " + pet + " uit");
            // Shop and vet switch to their return phrase when carrying is true or the stage is 4.
            // A carrying actor at stage 1 therefore already reads as heading home with a full bag.
            case "shop": return carrying || home ? "gaat met een volle tas naar huis" : "gaat naar " + place;
            case "work": return home ? "gaat naar huis na het werk" : "gaat naar het werk";
            case "school": return home ? "komt uit school" : "gaat naar school";
            case "post": return "brengt de post rond";
            case "bread": return "bezorgt verse broodjes";
            case "pizza": return "bezorgt een pizza";
            case "sweep": return "veegt de straat";
            case "windows": return "lapt de ramen";
            case "garden": return "geeft de bloemen water";
            case "paint": return "schildert " + place;
            case "fish": return "zit te vissen";
            // photo and tourist deliberately share one phrase by falling through.
            case "photo":
            case "tourist": return "maakt foto's";
            case "patrol": return "loopt de politieronde";
            case "jog": return "rent een rondje";
            case "cycle": return "fietst een rondje";
            case "skate": return "schaatst";
            case "ski": return "skiet de piste af";
            case "queue": return "staat in de rij";
            case "picnic": return "picknickt";
            case "football": return "voetbalt";
            case "vendor": return "verkoopt fruit";
            case "sunbathe": return "ligt te zonnen";
            // Holiday only distinguishes stage 4, the rest after a day out, from every other
            // stage.
            case "holiday": return home ? "rust uit van een dagje uit" : "is op vakantie";
            case "knight": return "bewaakt de burcht";
            case "farm": return "zorgt voor de dieren";
            case "bus": return "wacht op de bus";
            case "fetch": return "speelt met " + pet;
            case "read": return "leest een boek";
            case "play": return "speelt tikkertje";
            case "vet": return carrying || home ? "komt van de dierenarts" : "gaat naar de dierenarts";
            case "museum": return "bewaakt het museum";
            case "dino": return "wil met zijn bot spelen";
            case "moai": return "wil kauwgom";
            case "exhibit": return "komt 's nachts tot leven";
            // Unlisted activities name Place when it has text and otherwise fall back to a plain
            // walk. This default is also what GoalStory shows for activities without spoken lines,
            // unless they are listed above.
            default: return place.Length > 0 ? "gaat naar " + place : "maakt een wandeling";
        }
    }

    /// <summary>
    /// Pairs the GoalDoing status with a spoken pair chosen by activity. Each option is a tuple (A,
    /// B): A is the opening line and B the follow-up, passed to TownStory in that order. Only the
    /// status depends on stage and carrying; which spoken pair is chosen depends only on the
    /// activity, the actor's name and the option count.
    /// </summary>
    private static TownStory GoalStory(TownLifeGoal goal, int stage, bool carrying, TownLifeActor actor)
    {
        // Place is concatenated into several lines without a check, so an empty Place leaves a
        // sentence with nothing where the location should be.
        var place = goal.Place;
        // This fallback differs from the one in GoalDoing because these lines are spoken in the
        // first person. The status phrase is built separately by GoalDoing with its own fallback,
        // so the two can name the pet differently when Pet is empty.
        var pet = goal.Pet.Length > 0 ? goal.Pet : "mijn hond";
        (string A, string B)[] options;
        switch (goal.Activity)
        {
            // The dog set has three options, so StoryPick is asked for an index among 3. Both
            // lines come from the same tuple, which keeps the opening line and its follow-up
            // telling one story.
            case "dog":
                options = new[]
                {
                    (pet + " moet elke dag rennen, anders wil hij thuis de hele tijd spelen. Daarom gaan we naar " + place + "!", "Thuis krijgt " + pet + " een koekje en dan valt hij in slaap in zijn mand. Snurk!"),
                    ($"Vandaag is {pet} jarig! Daarom mag hij extra lang naar {place}.", "Voor zijn verjaardag krijgt hij een nieuw piepspeeltje. Piep piep!"),
                    ("Ik laat " + pet + " uit voor de buurvrouw. Zij heeft een gebroken been.", "Ze geeft me een euro per keer. Ik spaar voor een eigen hondje, net als " + pet + "!"),
                };
                break;
            case "shop":
                // Shop, work and school each offer two options, so the index passed on must be 0
                // or 1.
                options = new[]
                {
                    ("We krijgen vanavond visite, daarom haal ik iets lekkers bij " + place + ".", "Als iedereen er is, steken we kaarsjes aan en spelen we een spelletje."),
                    ("Mijn zoon is jarig. Ik haal bij " + place + " een verrassing, sst!", "Morgen pakt hij hem uit. Ik ben benieuwd naar zijn gezicht!"),
                };
                break;
            case "work":
                options = new[]
                {
                    ("Ik werk bij " + place + ". Vandaag hebben we een belangrijke vergadering, daarom heb ik mijn mooiste das om.", "Na het werk ga ik met mijn collega's naar de Amerikaanse diner in de canyon."),
                    ("Bij " + place + " wachten ze op me. Zonder mij gaat de koffie niet aan!", "Vrijdag is het weekend. Dan ga ik vissen bij de rivier."),
                };
                break;
            case "school":
                options = new[]
                {
                    ("Vandaag mogen we onze knutsels laten zien op school. Ik heb de Steentjesbrug nagebouwd!", "Na school ga ik spelen in het park met mijn vriendjes."),
                    ("Op school leren we over de ruimte. Wist je dat de maan helemaal geen kaas is?", "Vanmiddag hebben we gym. Klimmen in de touwen!"),
                };
                break;
            // Single-option activities still go through StoryPick with a length of 1, so the index
            // it returns must be 0 for these to work.
            case "post": options = new[] { ("Er zijn vandaag wel twintig kaarten voor oma Riet, ze is jarig!", "Als de tas leeg is, fiets ik terug naar het postkantoor.") }; break;
            case "bread": options = new[] { ("Ik bezorg broodjes, want de bakker heeft vandaag te veel gebakken. Iedereen krijgt er één!", "Morgen sta ik weer om vier uur op. Bakkers zijn vroege vogels!") }; break;
            case "pizza": options = new[] { ("Ze hebben bij " + place + " honger, ze werken de hele dag aan een tv-programma!", "Na deze pizza heb ik pauze. Dan eet ik er zelf ook een. Met extra kaas!") }; break;
            case "sweep": options = new[] { ("Ik veeg de straat, want vanmiddag is er een feest in het café op de hoek. Alles moet glimmen!", "Als alles schoon is, drink ik een kopje thee op het bankje.") }; break;
            case "windows": options = new[] { ("Ik lap de ramen, want de winkels willen dat je hun spullen goed ziet liggen.", "Ik moet ook nog naar de zakenwijk. Daar zijn torens met wel duizend ramen!") }; break;
            case "garden": options = new[] { ("Ik geef de bloemen water, want het heeft al een week niet geregend. Arme bloemetjes!", "Straks plant ik nieuwe bomen bij de villawijk.") }; break;
            case "paint": options = new[] { ("Ik schilder " + place + ", want het mooiste schilderij komt in het museum te hangen!", "Als het af is, mag jij het als eerste zien. Beloofd!") }; break;
            case "fish": options = new[] { ("Ik vis voor ons avondeten. Als ik niks vang, eten we pannenkoeken!", "Gisteren ving ik een vis zo groot als mijn arm. Echt waar!") }; break;
            case "photo":
            // photo and tourist share one spoken pair, matching their shared status phrase in
            // GoalDoing.
            case "tourist": options = new[] { ("Ik ben op vakantie en maak foto's voor mijn oma. Zij woont ver weg en wil alles zien van " + place + "!", "Morgen ga ik naar de Grand Canyon. Daar is een diner met de lekkerste milkshakes!") }; break;
            case "patrol": options = new[] { ("Ik loop mijn ronde, want vanmiddag is het feest van oma Riet. Dan moet alles veilig zijn!", "Na mijn ronde schrijf ik in mijn boekje: alles rustig. Net als gisteren!") }; break;
            case "jog": options = new[] { ("Ik train voor de grote marathon. Nog drie weken!", "Na het rennen eet ik een banaan. Goed voor je spieren!") }; break;
            case "cycle": options = new[] { ("Ik fiets een rondje om fit te blijven. Vandaag ga ik ook over de Steentjesbrug!", "Thuis pak ik een grote beker water. Fietsen maakt dorstig!") }; break;
            case "skate": options = new[] { ("Ik oefen voor de schaatswedstrijd. Ik wil een pirouette leren!", "Straks drinken we warme chocolademelk in het tentje bij de ijsbaan.") }; break;
            case "ski": options = new[] { ("Ik ben op wintersport! Elke dag skiën, van 's ochtends tot 's middags.", "Vanavond eten we kaasfondue in de berghut. Mmm!") }; break;
            case "queue": options = new[] { ("We staan in de rij voor " + place + ", want vandaag is er iets speciaals te zien!", "Ik heb mijn kaartje al. Het mag pas open als de deur opengaat!") }; break;
            case "picnic": options = new[] { ("We vieren een picknick, want mijn zusje heeft haar zwemdiploma!", "Straks spelen we nog frisbee. Doe je mee?") }; break;
            case "football": options = new[] { ("We oefenen voor de wedstrijd van zaterdag tegen de Ridders van de burcht!", "Als we winnen, trakteert de trainer op patat!") }; break;
            case "vendor": options = new[] { ("Mijn appels komen van de boerderij bij de bergen. Elke ochtend vers!", "Als alles verkocht is, rij ik terug naar de boerderij.") }; break;
            case "sunbathe": options = new[] { ("Ik ben op vakantie en doe helemaal niks. Heerlijk!", "Straks spring ik in het water om af te koelen. Plons!") }; break;
            case "holiday": options = new[] { ("We zijn op vakantie! Vandaag gaan we naar " + place + ".", "Morgen gaan we naar de villawijk kijken. Misschien huren we daar volgend jaar een huis met zwembad.") }; break;
            case "knight": options = new[] { ("Ik bewaak de burcht, want de koning geeft vanavond een groot feest.", "Na het feest mag ik op de troon zitten. Eventjes maar!") }; break;
            case "farm": options = new[] { ("De dieren moeten eten, ook op zondag! Eerst de kippen, dan de koeien.", "Straks breng ik de verse eieren naar de markt.") }; break;
            case "bus": options = new[] { ("Ik neem de bus naar " + place + ". Ik heb mijn handdoek en mijn schepje mee!", "Ik zit het liefst helemaal voorin. Dan zie ik alles!") }; break;
            // The pet name starts the sentence here, so the empty-Pet fallback appears lowercase
            // at the start of the line.
            case "fetch": options = new[] { (pet + " is de snelste hond van het strand. Hij haalt elke bal terug!", "Als hij moe is, gaat hij in de schaduw liggen. Dan mag ik even uitrusten.") }; break;
            case "read": options = new[] { ("Ik lees een boek over een draak die bang is voor muizen. Grappig!", "Als het uit is, leen ik deel twee bij de boekwinkel.") }; break;
            case "play": options = new[] { ("We spelen tikkertje tot het eten klaar is!", "Morgen spelen we verstoppertje. Ik weet al een goed plekje!") }; break;
            case "vet": options = new[] { ("Mijn konijntje heeft een pijnlijk pootje. De dierenarts maakt het beter!", "Hij mag naar huis met een verbandje. Ik ga hem extra veel wortels geven.") }; break;
            case "museum": options = new[] { ("Ik werk hier 's nachts, als nachtwaker. Dan komen de beelden en de skeletten tot leven, echt waar!", "Elke ochtend zet ik alles weer netjes op zijn plek. Behalve Rexie: die blijft altijd bij mij.") }; break;
            case "dino": options = new[] { ("Rexie is het vrolijkste skelet van het museum. Hij is gek op botten, net als een hond!", "Als het museum dicht is, rent Rexie door de grote hal. Klik klak klik!") }; break;
            case "moai": options = new[] { ("Dom-Dom komt van het Paaseiland, ver weg in de oceaan. Hij heeft altijd zin in kauwgom.", "'s Nachts zingt hij liedjes voor de farao. Een beetje vals, maar heel gezellig.") }; break;
            case "exhibit": options = new[] { ("Overdag staan wij heel stil op onze sokkel, zodat iedereen ons goed kan bekijken.", "Maar als de lichten uitgaan... dan wandelen we door het museum! Kom eens 's nachts kijken.") }; break;
            // Activities without written lines leave options null; this sends them to the
            // status-only story below instead of indexing a missing array.
            default: options = null; break;
        }

        // This covers every activity not listed in the switch, which end up in GoalDoing's default
        // phrase.
        if (options == null)
        {
            // The status is still built from stage and carrying even though both spoken slots are
            // null, so callers see the same null text as for friend stories.
            return new TownStory(GoalDoing(goal, stage, carrying), null, null);
        }

        // The pick uses the actor's name and the size of the chosen set, and the tuple at that
        // index supplies both spoken lines.
        var pick = options[StoryPick(actor.Name, options.Length)];
        // GoalDoing is called with the same goal, stage and carrying as in the null branch, so a
        // goal with spoken lines shows the same status as it would without them.
        return new TownStory(GoalDoing(goal, stage, carrying), pick.A, pick.B);
    }

}
