/*
 * Builds and reads a fixed table of resident texts for town buildings, keyed by a model string
 * plus a figure index. Two static methods add batches of rows to a caller-supplied dictionary;
 * each row holds six Dutch strings: a figure name, a role label, a place title, a first-person
 * introduction, a short current activity and a closing next sentence. Two lookups read the shared
 * HistoryResidentData.Value table: one copies name, role, place and introduction onto a
 * ResidentSlot, the other finds the model through the slot's building and returns the activity
 * pair by ref. Both report a missing row with false.
 */
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Adds the first batch of rows, one per (model, figure) pair. Dictionary.Add throws
    /// ArgumentException for a key already present, so every pair here must be new, both within
    /// this method and against any rows already in the dictionary passed in, such as those from the
    /// second batch if both fill the same table. In these rows figure indexes start at 0 and run
    /// without gaps per model; the lookups use the slot's Figure as it is, so a Figure with no row
    /// for its model simply finds nothing.
    /// </summary>
    private static void AddDisneyHistoryResidents(Dictionary<(string Model, int Figure), DisneyHistoryResident> rows)
    {
        // Rows that share a model repeat the same role, place title, introduction, activity and
        // next sentence and differ only in the figure name, so the lookups give every figure of
        // that model the same story. A change to the shared text has to be made in each of those
        // rows, or figures of one model will start to disagree; model 43298 has four such rows,
        // figures 0 to 3.
        rows.Add(("disneyset-history-43298-1", 0), new DisneyHistoryResident("Ariel", "Disneyfiguur", "Disney adventtuin 2026", "We versieren de feesttuin en zetten de muziek klaar. Iedereen helpt met een klein onderdeel van het feest.", "maakt de feesttuin klaar", "Daarna verzamelen we bij de muziekhoek."));
        rows.Add(("disneyset-history-43298-1", 1), new DisneyHistoryResident("Cinderella", "Disneyfiguur", "Disney adventtuin 2026", "We versieren de feesttuin en zetten de muziek klaar. Iedereen helpt met een klein onderdeel van het feest.", "maakt de feesttuin klaar", "Daarna verzamelen we bij de muziekhoek."));
        rows.Add(("disneyset-history-43298-1", 2), new DisneyHistoryResident("Moana", "Disneyfiguur", "Disney adventtuin 2026", "We versieren de feesttuin en zetten de muziek klaar. Iedereen helpt met een klein onderdeel van het feest.", "maakt de feesttuin klaar", "Daarna verzamelen we bij de muziekhoek."));
        rows.Add(("disneyset-history-43298-1", 3), new DisneyHistoryResident("Mulan", "Disneyfiguur", "Disney adventtuin 2026", "We versieren de feesttuin en zetten de muziek klaar. Iedereen helpt met een klein onderdeel van het feest.", "maakt de feesttuin klaar", "Daarna verzamelen we bij de muziekhoek."));
        // A model with a single row answers only for figure 0; a slot with Figure 1 on model 30720
        // gets false from both lookups.
        rows.Add(("disneyset-history-30720-1", 0), new DisneyHistoryResident("Ariel", "Disneyfiguur", "Ariel en Botjes verjaardagsmuziek", "Ik bereid een verjaardagslied voor Botje voor. Bij de piano klinkt ons feest het mooist.", "oefent het verjaardagslied", "Daarna zingen we voor Botje."));
        // The role label is free text: this row uses "collectiegids" where the rows above use one
        // shared label, and nothing here checks role values against a fixed set.
        rows.Add(("disneyset-history-6614223-1", 0), new DisneyHistoryResident("Otis", "collectiegids", "Kleine Heihei", "Ik zorg dat Heihei bij het pad blijft. Hij raakt makkelijk afgeleid door alles wat glinstert.", "houdt de wacht bij Heihei", "Daarna kijken we of hij de juiste kant op gaat."));
        rows.Add(("disneyset-history-40774-1", 0), new DisneyHistoryResident("Luca", "collectiegids", "Klassieke Disney-animaties", "Ik laat bezoekers de drie filmwereldjes ontdekken. In elk beeld zit een ander verhaal verstopt.", "vertelt over de drie filmwereldjes", "Daarna bekijken we het volgende kleine tafereel."));
        rows.Add(("disneyset-history-5009609-1", 0), new DisneyHistoryResident("Mila", "collectiegids", "Het kompas van Jack Sparrow", "Ik zoek uit waar het kompas ons heen wil sturen. Misschien wijst het naar iets dat we heel graag willen vinden.", "bestudeert de kompaswijzer", "Daarna zoeken we samen de volgende aanwijzing."));
        rows.Add(("disneyset-history-43273-1", 0), new DisneyHistoryResident("Anna", "Disneyfiguur", "Frozen adventtuin 2025", "We maken alles klaar voor een winterfeest. De slee en de warme feesthoek moeten op tijd klaarstaan.", "bereidt het winterfeest voor", "Daarna verzamelen we bij de slee."));
        rows.Add(("disneyset-history-43273-1", 1), new DisneyHistoryResident("Elsa", "Disneyfiguur", "Frozen adventtuin 2025", "We maken alles klaar voor een winterfeest. De slee en de warme feesthoek moeten op tijd klaarstaan.", "bereidt het winterfeest voor", "Daarna verzamelen we bij de slee."));
        rows.Add(("disneyset-history-43273-1", 2), new DisneyHistoryResident("Kristoff", "Disneyfiguur", "Frozen adventtuin 2025", "We maken alles klaar voor een winterfeest. De slee en de warme feesthoek moeten op tijd klaarstaan.", "bereidt het winterfeest voor", "Daarna verzamelen we bij de slee."));
        rows.Add(("disneyset-history-10455-1", 0), new DisneyHistoryResident("Anna", "Disneyfiguur", "Kasteelfeest van Anna en Elsa", "We bereiden een kasteelfeest voor. Ik controleer de versiering en zorg dat alle gasten hun plek vinden.", "versiert het ijskasteel", "Daarna gaan we naar de taart."));
        rows.Add(("disneyset-history-10455-1", 1), new DisneyHistoryResident("Elsa", "Disneyfiguur", "Kasteelfeest van Anna en Elsa", "We bereiden een kasteelfeest voor. Ik controleer de versiering en zorg dat alle gasten hun plek vinden.", "versiert het ijskasteel", "Daarna gaan we naar de taart."));
        rows.Add(("disneyset-history-10456-1", 0), new DisneyHistoryResident("Noor", "collectiegids", "Bliksem McQueen bij Docs garage", "Ik help bij de laatste controle in de garage. Een goede race begint met een auto die helemaal klaar is.", "kijkt de raceauto na", "Daarna kan McQueen weer op weg."));
        rows.Add(("disneyset-history-43274-1", 0), new DisneyHistoryResident("Minnie", "Disneyfiguur", "Minnies dierenhotel", "Ik zorg dat de dieren zich thuis voelen. Eerst maken we de bedjes klaar, daarna is er tijd om te spelen.", "maakt de dierenbedjes klaar", "Daarna ontvangt Minnie de volgende logés."));
        rows.Add(("disneyset-history-10454-1", 0), new DisneyHistoryResident("Mickey", "Disneyfiguur", "Mickey Mouse-clubhuis", "Het clubhuis is onze ontmoetingsplek. Ik verwelkom vrienden en wijs ze de weg naar de speelplek.", "ontvangt vrienden bij het clubhuis", "Daarna gaan we samen naar de speelplek."));
        rows.Add(("disneyset-history-10457-1", 0), new DisneyHistoryResident("Cato", "collectiegids", "Winnie de Poehs verjaardag", "We maken er samen een fijne verjaardag van. De cadeaus, taart en feestplek moeten allemaal op tijd klaarstaan.", "maakt het verjaardagsfeest klaar", "Daarna verzamelen Poeh, Knorretje en Teigetje bij de taart."));
        rows.Add(("disneyset-history-43266-1", 0), new DisneyHistoryResident("Cinderella", "Disneyfiguur", "Assepoesters baljurk", "Ik maak alles klaar voor het bal. De jurk is het middelpunt van deze feestelijke plek.", "bereidt het bal voor", "Daarna begint de feestelijke avond."));
        rows.Add(("disneyset-history-40792-1", 0), new DisneyHistoryResident("Ravi", "collectiegids", "Dumbo", "Ik vertel bezoekers hoe Dumbo leert vertrouwen op zichzelf. Let vooral op zijn grote oren en het kleine veertje.", "vertelt over Dumbo en zijn veertje", "Daarna zoeken we het volgende Disneyverhaal."));
        rows.Add(("disneyset-history-40798-1", 0), new DisneyHistoryResident("Nova", "collectiegids", "Rode panda Mei", "Ik help bezoekers Mei herkennen. Haar witte wangen en grote staart vertellen meteen welk avontuur hier speelt.", "laat Meis bijzondere gedaante zien", "Daarna bekijken we haar gestreepte staart."));
        rows.Add(("disneyset-history-30695-1", 0), new DisneyHistoryResident("Cinderella", "Disneyfiguur", "Assepoesters kleine tuinkasteel", "Ik houd deze kleine tuin mooi. Met verzorgde bloemen voelt iedere bezoeker zich welkom.", "verzorgt de kasteeltuin", "Daarna krijgen de bloemen nog wat water."));
        // The place title contains a typographic apostrophe (’) rather than an ASCII one; it is
        // stored and returned exactly as written, so any comparison against the same title typed
        // with ' will not match.
        rows.Add(("disneyset-history-43256-1", 0), new DisneyHistoryResident("Anna", "Disneyfiguur", "Anna’s slee-avontuur", "We maken ons klaar voor een wintertocht. Eerst controleren we de slee en verzamelen we iedereen bij de boog.", "bereidt de wintertocht voor", "Daarna vertrekken we met de slee."));
        rows.Add(("disneyset-history-43256-1", 1), new DisneyHistoryResident("Kristoff", "Disneyfiguur", "Anna’s slee-avontuur", "We maken ons klaar voor een wintertocht. Eerst controleren we de slee en verzamelen we iedereen bij de boog.", "bereidt de wintertocht voor", "Daarna vertrekken we met de slee."));
        rows.Add(("disneyset-history-43259-1", 0), new DisneyHistoryResident("Ariel", "Disneyfiguur", "Ariels draaipodium", "Ik bereid een optreden voor bij het ronde podium. Botje blijft dichtbij om te kijken en mee te vieren.", "bereidt een optreden voor", "Daarna kijken de bezoekers naar haar feestelijke podium."));
        rows.Add(("disneyset-history-43261-1", 0), new DisneyHistoryResident("Mirabel", "Disneyfiguur", "Het kleine Encanto-huis", "Ons huis is een plek voor de hele familie. Ik zorg dat iedereen zich welkom voelt in de tuin.", "ontvangt familie bij het huis", "Daarna verzamelen we bij de bloemen."));
        rows.Add(("disneyset-history-43261-1", 1), new DisneyHistoryResident("Antonio", "Disneyfiguur", "Het kleine Encanto-huis", "Ons huis is een plek voor de hele familie. Ik zorg dat iedereen zich welkom voelt in de tuin.", "ontvangt familie bij het huis", "Daarna verzamelen we bij de bloemen."));
        rows.Add(("disneyset-history-43275-1", 0), new DisneyHistoryResident("Cinderella", "Disneyfiguur", "Assepoesters kasteel en koets", "We ontvangen gasten in het kasteel. Ik houd de ingang vrij en controleer of de koets klaarstaat.", "bereidt het koninklijke bezoek voor", "Daarna staat de koets klaar voor vertrek."));
        rows.Add(("disneyset-history-43275-1", 1), new DisneyHistoryResident("Prince Charming", "Disneyfiguur", "Assepoesters kasteel en koets", "We ontvangen gasten in het kasteel. Ik houd de ingang vrij en controleer of de koets klaarstaat.", "bereidt het koninklijke bezoek voor", "Daarna staat de koets klaar voor vertrek."));
        rows.Add(("disneyset-history-21352-1", 0), new DisneyHistoryResident("Belle", "Disneyfiguur", "De magie van Disney", "Deze plek brengt verschillende Disneyverhalen samen. Ik laat zien welke kleine details bij mijn verhaal horen.", "vertelt een van de Disneyverhalen", "Daarna wijzen we bezoekers op het volgende kleine tafereel."));
        rows.Add(("disneyset-history-21352-1", 1), new DisneyHistoryResident("Bruno", "Disneyfiguur", "De magie van Disney", "Deze plek brengt verschillende Disneyverhalen samen. Ik laat zien welke kleine details bij mijn verhaal horen.", "vertelt een van de Disneyverhalen", "Daarna wijzen we bezoekers op het volgende kleine tafereel."));
        rows.Add(("disneyset-history-21352-1", 2), new DisneyHistoryResident("Lilo", "Disneyfiguur", "De magie van Disney", "Deze plek brengt verschillende Disneyverhalen samen. Ik laat zien welke kleine details bij mijn verhaal horen.", "vertelt een van de Disneyverhalen", "Daarna wijzen we bezoekers op het volgende kleine tafereel."));
        // Last row of the first batch; model 21352 has four figures, 0 to 3, so a slot with Figure
        // 4 on it finds no row.
        rows.Add(("disneyset-history-21352-1", 3), new DisneyHistoryResident("Geppetto", "Disneyfiguur", "De magie van Disney", "Deze plek brengt verschillende Disneyverhalen samen. Ik laat zien welke kleine details bij mijn verhaal horen.", "vertelt een van de Disneyverhalen", "Daarna wijzen we bezoekers op het volgende kleine tafereel."));
    }

    /// <summary>
    /// Adds the second batch with the same key shape and record type. Here the model strings carry
    /// no trailing "-1" and one key is a word-based name instead of a number, so each key must
    /// equal the building plan's Model string exactly as the dictionary compares them, or the task
    /// lookup never finds it. The duplicate rule is the same: Add throws if any pair here is
    /// already in the dictionary, including pairs from the first batch.
    /// </summary>
    private static void AddHarryPotterExpansionResidents(Dictionary<(string Model, int Figure), DisneyHistoryResident> rows)
    {
        // Unlike the first batch, where figures of one model share every text but the name,
        // figures here share the introduction and next sentence but each gets its own role and
        // activity. The introduction repeats the place title inside "Mijn vaste plek is bij …", so
        // renaming a place means editing both the third and the fourth string in every row of that
        // model.
        rows.Add(("harryset-71043", 0), new DisneyHistoryResident("McGonagall", "professor", "het kasteel van Hogwarts", "Mijn vaste plek is bij het kasteel van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bereidt de maaltijd en de eerste les voor", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-71043", 1), new DisneyHistoryResident("Dumbledore", "schoolhoofd", "het kasteel van Hogwarts", "Mijn vaste plek is bij het kasteel van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bestudeert boeken in de hoofdtoren", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-71043", 2), new DisneyHistoryResident("Hermione", "leerling", "het kasteel van Hogwarts", "Mijn vaste plek is bij het kasteel van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt een recept tussen de toverdrankflessen", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-71043", 3), new DisneyHistoryResident("Hagrid", "terreinwachter", "het kasteel van Hogwarts", "Mijn vaste plek is bij het kasteel van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bewaakt de hut en de pompoenen", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-75978", 0), new DisneyHistoryResident("Ollivander", "wandmaker", "de Wegisweg", "Mijn vaste plek is bij de Wegisweg. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "sorteert toverstokken in Olivanders", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-75978", 1), new DisneyHistoryResident("Fred", "grappenwinkelier", "de Wegisweg", "Mijn vaste plek is bij de Wegisweg. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "toont de kleurrijke fopartikelen", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-75978", 2), new DisneyHistoryResident("Hermione", "boekenzoeker", "de Wegisweg", "Mijn vaste plek is bij de Wegisweg. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt een lesboek bij Flourish and Blotts", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76417", 0), new DisneyHistoryResident("Griphook", "goblinbankier", "de bank van Gringotts", "Mijn vaste plek is bij de bank van Gringotts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "controleert de boeken en gouden munten", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76417", 1), new DisneyHistoryResident("Harry", "bankbezoeker", "de bank van Gringotts", "Mijn vaste plek is bij de bank van Gringotts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt de juiste kluis in de bank", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76417", 2), new DisneyHistoryResident("Hagrid", "begeleider", "de bank van Gringotts", "Mijn vaste plek is bij de bank van Gringotts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "wijst bezoekers de grote banktrap", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76405", 0), new DisneyHistoryResident("Conductor", "conducteur", "het perron van de Hogwarts Express", "Mijn vaste plek is bij het perron van de Hogwarts Express. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "controleert kaartjes op het perron", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76405", 1), new DisneyHistoryResident("Harry", "reiziger", "het perron van de Hogwarts Express", "Mijn vaste plek is bij het perron van de Hogwarts Express. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt zijn coupé voor de reis naar Hogwarts", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76405", 2), new DisneyHistoryResident("Ron", "reiziger", "het perron van de Hogwarts Express", "Mijn vaste plek is bij het perron van de Hogwarts Express. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bekijkt de snoepjes in de coupé", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76457", 0), new DisneyHistoryResident("Rosmerta", "waardin", "Zweinsveld", "Mijn vaste plek is bij Zweinsveld. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zet boterbier klaar in de Drie Bezemstelen", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76457", 1), new DisneyHistoryResident("Flume", "snoepwinkelier", "Zweinsveld", "Mijn vaste plek is bij Zweinsveld. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "vult de kleurrijke snoeppotten van Honeydukes", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76457", 2), new DisneyHistoryResident("Aberforth", "herbergier", "Zweinsveld", "Mijn vaste plek is bij Zweinsveld. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "ontvangt gasten in de Hogs Head", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76457", 3), new DisneyHistoryResident("Ron", "dorpsbezoeker", "Zweinsveld", "Mijn vaste plek is bij Zweinsveld. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "ontmoet vrienden op de besneeuwde winkelstraat", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76453", 0), new DisneyHistoryResident("Lucius", "landheer", "Villa Malfidus", "Mijn vaste plek is bij Villa Malfidus. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bespreekt de ontvangst in de eetzaal", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76453", 1), new DisneyHistoryResident("Draco", "bewoner", "Villa Malfidus", "Mijn vaste plek is bij Villa Malfidus. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "wacht in de westelijke salon", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76453", 2), new DisneyHistoryResident("Narcissa", "bewoner", "Villa Malfidus", "Mijn vaste plek is bij Villa Malfidus. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "ontvangt bezoekers bij de manor", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76408", 0), new DisneyHistoryResident("Sirius", "gastheer", "Grimboudplein12", "Mijn vaste plek is bij Grimboudplein12. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bereidt een vergadering van de Orde voor", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76408", 1), new DisneyHistoryResident("Kreacher", "huiself", "Grimboudplein12", "Mijn vaste plek is bij Grimboudplein12. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "bewaakt het oude huis", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76408", 2), new DisneyHistoryResident("Harry", "bezoeker", "Grimboudplein12", "Mijn vaste plek is bij Grimboudplein12. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt de verborgen ingang van nummer12", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        // All three rows of model 76391 share role and activity, so on this model only the name
        // tells the figures apart.
        rows.Add(("harryset-76391", 0), new DisneyHistoryResident("Golden Dumbledore", "gouden jubileumfiguur", "de tentoonstelling van Hogwarts", "Mijn vaste plek is bij de tentoonstelling van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "staat op het jubileumplateau", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76391", 1), new DisneyHistoryResident("Golden McGonagall", "gouden jubileumfiguur", "de tentoonstelling van Hogwarts", "Mijn vaste plek is bij de tentoonstelling van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "staat op het jubileumplateau", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-76391", 2), new DisneyHistoryResident("Golden Hagrid", "gouden jubileumfiguur", "de tentoonstelling van Hogwarts", "Mijn vaste plek is bij de tentoonstelling van Hogwarts. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "staat op het jubileumplateau", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        // Single row for model 76393: only Figure 0 finds text, any other figure index on this
        // model returns false.
        rows.Add(("harryset-76393", 0), new DisneyHistoryResident("Emma", "collectiegids", "de grote Harry en Hermione", "Mijn vaste plek is bij de grote Harry en Hermione. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "wijst de verschillen tussen de twee grote LEGOfiguren aan", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        // This model key is a name rather than a set number; the building plan must carry exactly
        // this string as a Model for the task lookup to reach these two rows, figures 0 and 1.
        rows.Add(("harryset-burrow-garden", 0), new DisneyHistoryResident("Molly", "moeder en tuinier", "de familietuin bij Het Nest", "Mijn vaste plek is bij de familietuin bij Het Nest. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zet thee klaar voor de familie", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
        rows.Add(("harryset-burrow-garden", 1), new DisneyHistoryResident("Arthur", "verzamelaar", "de familietuin bij Het Nest", "Mijn vaste plek is bij de familietuin bij Het Nest. Hier help ik bezoekers en vertel ik over deze bijzondere plek.", "zoekt naar bijzondere dingen tussen het tuingereedschap", "Ik blijf bij deze plek om de kamers en kleine details te laten ontdekken."));
    }

    /// <summary>
    /// Copies four strings of the row at (model, slot.Figure) onto the slot and returns true; with
    /// no row it returns false and the slot keeps whatever name, role, place and introduction it
    /// had. The model comes from the caller, while the task lookup below derives it from
    /// BrickRealTownPlan.Buildings[slot.Building].Model; if a caller passes any other model,
    /// description and activity can come from different rows, or one can be found while the other
    /// is not. Example: the model for set 76408 with Figure 1 yields role "huiself" and that
    /// place's shared introduction.
    /// </summary>
    private static bool TryDescribeDisneyHistoryResident(ResidentSlot slot, string model)
    {
        // The rows added by the two batch methods must already be in the table behind
        // HistoryResidentData.Value when this runs; the out value is only used when TryGetValue
        // returns true.
        if (!HistoryResidentData.Value.TryGetValue((model, slot.Figure), out DisneyHistoryResident resident))
        {
            return false;
        }
        // Doing and Next are not copied here; they are handed out only by the task lookup, through
        // its ref parameters.
        slot.Name = resident.Name;
        slot.Role = resident.Role;
        slot.Station = resident.Station;
        slot.Reason = resident.Reason;
        return true;
    }

    /// <summary>
    /// Finds the activity pair for the slot: slot.Building indexes BrickRealTownPlan.Buildings,
    /// that entry's Model plus slot.Figure form the key, and on a hit Doing and Next overwrite the
    /// caller's doing and next. Because they are ref parameters, a miss leaves the caller's values,
    /// such as defaults set before the call, in place and returns false. Example: Figure 2 in a
    /// building whose Model is the key for set 76417 gets doing "wijst bezoekers de grote banktrap"
    /// and the shared next sentence; Figure 3 there has no row, so false comes back with both
    /// unchanged.
    /// </summary>
    private static bool DescribeDisneyHistoryTask(ResidentSlot slot, ref string doing, ref string next)
    {
        // slot.Building must index an existing entry of Buildings; the model is read before the
        // table lookup, and any failure from an out-of-range index is not caught in this method,
        // even when no resident row would have applied.
        string model = BrickRealTownPlan.Buildings[slot.Building].Model;
        if (!HistoryResidentData.Value.TryGetValue((model, slot.Figure), out DisneyHistoryResident resident))
        {
            return false;
        }
        // Both outputs are set together from one row, so after a true result doing and next always
        // describe the same figure of the same model.
        doing = resident.Doing;
        next = resident.Next;
        return true;
    }
}
