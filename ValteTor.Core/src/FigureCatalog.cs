/*
 * Describes the collectible figures, which are 38 indexed slots split into three contiguous
 * series. It maps a figure index to its series and to a Dutch appearance hint.
 * `FigureSeriesDefinition` turns each series' start and count into a range test and a bit mask
 * over the figure indices. `GetSeries` and `GetSeriesForFigure` both resolve against the read-only
 * `Series` list.
 */
namespace ValteTor.Core;
public readonly record struct FigureSeriesDefinition(
    FigureSeries Series, string Id, string Name, int Start, int Count)
{
    /// <summary>
    /// Sets `Count` bits starting at bit `Start`; for Nijntje (16, 10) that is `(2^10 - 1) &lt;&lt;
    /// 16`, which is bits 16 through 25.
    /// </summary>
    public ulong Mask => ((1UL << Count) - 1UL) << Start;
    /// <summary>
    /// Half-open range, so `Start + Count` already belongs to the next series; for Cars, indices 26
    /// through 37 match.
    /// </summary>
    public bool Contains(int index) => index >= Start && index < Start + Count;
}

public static class FigureCatalog
{
    /// <summary>
    /// The three ranges abut, 0–15, 16–25 and 26–37, so 16 + 10 + 12 gives `TotalCount` and every
    /// index below 38 belongs to exactly one series.
    /// </summary>
    public const int DisneyStart = 0, DisneyCount = 16;
    public const int NijntjeStart = 16, NijntjeCount = 10;
    public const int CarsStart = 26, CarsCount = 12;
    public const int TotalCount = 38;
    /// <summary>
    /// Equals the OR of the three series masks, with bits 0 through 37 set.
    /// </summary>
    public const ulong AllMask = 274877906943UL; // 38 figurines

    /// <summary>
    /// Indexes `Series` by the enum's integer value, so each enum value must equal the position of
    /// its entry in the list below; anything outside 0..2 throws.
    /// </summary>
    public static FigureSeriesDefinition GetSeries(FigureSeries series)
    {
        if ((int)series < 0 || (int)series >= Series.Count)
            throw new ArgumentOutOfRangeException(nameof(series));
        return Series[(int)series];
    }

    /// <summary>
    /// Linear scan over the three series. For example, index 30 falls in Cars, while -1 or 38
    /// matches nothing and throws.
    /// </summary>
    public static FigureSeriesDefinition GetSeriesForFigure(int index)
    {
        foreach (var s in Series)
            if (s.Contains(index)) return s;
        throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>
    /// Only the Cars range, indices 26 through 37, counts as driveable.
    /// </summary>
    public static bool IsDriveable(int index) => index >= CarsStart && index < TotalCount;

    // Visual clues that describe observable features only.
    public static string AppearanceHint(int index) => index switch
    {
        0 => "Zoek de cowboy: bruine hoed, geel overhemd, rode halsdoek.",
        1 => "Zoek het witte ruimtepak met groene en paarse delen.",
        2 => "Zoek twee grote zwarte oren, een rode broek en gele schoenen.",
        3 => "Zoek de rode strik en de jurk met witte stippen.",
        4 => "Zoek een blauwe jurk, een cape en een blonde vlecht.",
        5 => "Zoek de sneeuwpop met een wortelneus en takkenarmen.",
        6 => "Zoek het blauwe figuurtje met grote roze oren.",
        7 => "Zoek de blauwe matrozenjas, de pet en de oranje snavel.",
        8 => "Zoek de lange groene hoed, lange oren en het oranje vest.",
        9 => "Zoek de gele hond met zwarte oren en een groene halsband.",
        10 => "Zoek het jonge gouden leeuwtje met een lange staart.",
        11 => "Zoek rood haar en een roze jurk; Ariel wandelt op het land.",
        12 => "Zoek de paarse jurk en het heel lange gouden haar.",
        13 => "Zoek lang donker haar, een rode top en een lichte rok.",
        14 => "Zoek het groene ronde monster met maar één groot oog.",
        15 => "Zoek het grote blauwe monster met paarse vlekken en horens.",
        16 => "Zoek het witte konijntje met lange oren, een kruisjesmond en een oranje jurkje.",
        17 => "Zoek het bruine konijntje met lange oren en een geel jurkje.",
        18 => "Zoek het bruine hondje met hangoren, een zwarte neus en een kwispelstaart.",
        19 => "Zoek de bruine beer met ronde oren, een geel shirt en blauwe broek.",
        20 => "Zoek de bruine beer met een rode jurk en zeven sproetjes.",
        21 => "Zoek het roze biggetje met een ronde snuit en een blauw jurkje.",
        22 => "Zoek het grote witte konijn met een blauw shirt en een rode das.",
        23 => "Zoek het grote witte konijn met een geel jurkje en wit schort.",
        24 => "Zoek het witte konijn met een bril, blauwe jas en wandelstok.",
        25 => "Zoek het witte konijn met een rode jurk en bloemen op het schort.",
        26 => "Zoek de rode raceauto met bliksemschichten en het gele nummer 95.",
        27 => "Zoek de roestbruine takelwagen met twee voortanden en een grote sleep-haak.",
        28 => "Zoek de lichtblauwe sportauto met ronde koplampen en een vriendelijke glimlach.",
        29 => "Zoek de blauwe klassieke auto met een zilveren grille en het nummer 51.",
        30 => "Zoek het kleine gele autootje met een zwart dak en witwandbanden.",
        31 => "Zoek het kleine blauwe heftruckje met twee vorken voorop.",
        32 => "Zoek het groene busje met een wit dak, bloemen en een vredesteken.",
        33 => "Zoek de groene legerjeep met een witte ster, reservewiel en canvasdak.",
        34 => "Zoek de groene raceauto met het nummer 86 en veel gekleurde stickers.",
        35 => "Zoek de gele raceauto met een blauwe streep en het nummer 51.",
        36 => "Zoek de donkere raceauto met blauwe accenten, een grote spoiler en het nummer 20.",
        37 => "Zoek de grote rode vrachtwagen met een pet en een zilveren grille.",
        _ => "Kies een figuur in het figurenalbum."
    };

    /// <summary>
    /// Wrapped read-only so callers cannot replace entries. The list order Disney, Nijntje, Cars is
    /// the order `GetSeries` depends on.
    /// </summary>
    public static IReadOnlyList<FigureSeriesDefinition> Series { get; } = Array.AsReadOnly<FigureSeriesDefinition>([
        new(FigureSeries.Disney, "disney", "Disney", DisneyStart, DisneyCount),
        new(FigureSeries.Nijntje, "nijntje", "Nijntje en vriendjes", NijntjeStart, NijntjeCount),
        new(FigureSeries.Cars, "cars", "Cars", CarsStart, CarsCount)
    ]);
}
