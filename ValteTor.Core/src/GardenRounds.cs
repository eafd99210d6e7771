/*
 * Maps each garden game kind to its round class and to its player-facing text. Create and Rules
 * switch over the same ten kinds. For any other kind, Create throws while Rules gives an empty
 * string.
 */
using System.Numerics;

namespace ValteTor.Core;

public static class GardenRounds
{
    /// <summary>
    /// The seed is passed on to the round, whose Random it seeds, so equal venues and seeds start
    /// rounds with the same random sequence. Any kind not listed throws
    /// ArgumentOutOfRangeException, named after the venue argument.
    /// </summary>
    public static GardenRound Create(GardenVenue venue, int seed) => venue.Kind switch
    {
        GardenGameKind.GiantDraughts => new GiantDraughtsRound(venue, seed),
        GardenGameKind.GiantFourInRow => new GiantFourRound(venue, seed),
        GardenGameKind.Tower => new TowerRound(venue, seed),
        GardenGameKind.Boules => new BoulesRound(venue, seed),
        GardenGameKind.Bowling => new BowlingRound(venue, seed),
        GardenGameKind.MiniGolf => new MiniGolfRound(venue, seed),
        GardenGameKind.RingToss => new RingTossRound(venue, seed),
        GardenGameKind.Sjoelen => new SjoelenRound(venue, seed),
        GardenGameKind.Cornhole => new CornholeRound(venue, seed),
        GardenGameKind.Croquet => new CroquetRound(venue, seed),
        _ => throw new ArgumentOutOfRangeException(nameof(venue)),
    };
}

public static class GardenTexts
{
    /// <summary>
    /// Fixed explanation text about the ways these games can be played; nothing in this class reads
    /// it.
    /// </summary>
    public const string SoloOrRoomReason = "Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN.";

    /// <summary>
    /// Rules text per kind, as shown to the player. It names the keys and goals that each round's
    /// hooks are meant to implement, so the two should change together. Unlisted kinds get an empty
    /// string rather than an exception.
    /// </summary>
    public static string Rules(GardenGameKind kind) => kind switch
    {
        GardenGameKind.GiantDraughts => "Loop het grote dambord op. Ga op een witte steen met een gele stip staan en druk Spatie of klik om hem op te tillen. Loop naar een geel veld en zet hem neer. Slaan is verplicht en de langste slag gaat voor. Wie geen zet meer heeft, verliest. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.GiantFourInRow => "Loop langs het grote rek, ga op een van de zeven banen staan en druk Spatie of klik: je schijf valt in die kolom. Maak als eerste vier op een rij, recht of schuin. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.Tower => "Kijk naar een blok in de toren en houd Spatie of de muisknop vast om het eruit te trekken. Het blok gaat vanzelf bovenop. Laat los als de wiebelmeter hoog staat, dan komt de toren tot rust. Niet uit de bovenste lagen. Wie de toren omgooit, verliest. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.Boules => "Sta in de werpcirkel, richt en houd Spatie of de muisknop vast: de meter is hoe ver je gooit. Eerst het but, daarna gooit steeds wie het verst ligt. Elke boule die dichter bij het but ligt dan de beste van de ander is een punt. Eerst bij 5 wint. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.Bowling => "Sta achter de rode lijn, richt en houd Spatie of de muisknop vast: hoe meer kracht, hoe harder de bal rolt. Twee worpen per beurt, vijf beurten. Alle tien in één keer is een strike, in twee keer een spare; die tellen de volgende worpen dubbel. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.MiniGolf => "Vier holes met elk een eigen truc. Loop naar je bal, richt en houd Spatie of de muisknop vast; laat los om te slaan. Muren kaatsen je bal terug. Hoogstens zes slagen per hole. Op of onder par geeft de meeste sterren. Alleen of met z'n tweeën. X: stoppen.",
        GardenGameKind.RingToss => "Sta achter de witte lijn, richt op een paal en houd Spatie of de muisknop vast: de meter is hoe ver de ring vliegt. Een ring om een paal telt 1, 2 of 5 punten. Zes ringen per speler; de meeste punten wint. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.Sjoelen => "Loop opzij achter de lijn, richt en houd Spatie of de muisknop vast. Schuif twaalf stenen door de vier poorten van 2, 3, 4 en 1 punten. Eén steen in elke poort is samen 20 punten. Wat niet door komt, schuif je opnieuw, drie beurten lang. Haal 30 punten, of speel met z'n tweeën om de hoogste score. X: stoppen.",
        GardenGameKind.Cornhole => "Sta achter de lijn, richt op het bord en houd Spatie of de muisknop vast. Vier zakjes per ronde: in het gat 3 punten, op het bord 1. Per ronde telt alleen het verschil. Eerst bij 7 wint. Tegen de computer of met z'n tweeën. X: stoppen.",
        GardenGameKind.Croquet => "Loop naar je bal, richt en houd Spatie of de muisknop vast om te slaan. Sla door de zes hoepels op volgorde en daarna tegen de paal. Door de goede hoepel krijg je een extra slag, de bal van de ander raken geeft er twee. Tegen de computer of met z'n tweeën. X: stoppen.",
        _ => "",
    };
}
