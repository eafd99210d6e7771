/*
 * Turns a Simulation's counters into an ordered checklist of up to eight goals, then turns the
 * first unfinished goal into display text and a numeric route hint. Every query rebuilds the list
 * through Build, so results follow the live counters. NextChapter picks the first chapter, in list
 * order, that is not Done, and NextStepLine, SuggestedWaypointChoice and SuggestedActionLabel all
 * work from that pick.
 */
namespace ValteTor.Core;

public enum AdventureChapterKind
{
    Build, Tame, Craft, Treasure, Travel, Photos, Quests, Score
}

public readonly struct AdventureChapter
{
    public readonly AdventureChapterKind Kind;
    public readonly string Title;
    public readonly string Detail;
    public readonly int Progress;
    public readonly int Target;
    public readonly bool Done;

    public AdventureChapter(AdventureChapterKind kind, string title, string detail, int progress, int target)
    {
        Kind = kind;
        Title = title;
        Detail = detail;
        // Negative progress becomes zero and a target below one is raised to one; for example,
        // progress -3 with target 0 gives Progress 0, Target 1 and Done false.
        Progress = progress < 0 ? 0 : progress;
        Target = target < 1 ? 1 : target;
        Done = Progress >= Target;
    }
}

/// <summary>Lightweight 'bingo card' that gives a bounded session order and a suggested history action without changing gameplay saves.</summary>
public static class AdventureBook
{
    /// <summary>
    /// Insertion order is the priority order NextChapter uses. A null simulation yields an empty
    /// list, so NextChapter returns null and the suggestion methods report completion.
    /// </summary>
    public static List<AdventureChapter> Build(Simulation sim)
    {
        var chapters = new List<AdventureChapter>(8);
        if (sim is null) return chapters;
        chapters.Add(new AdventureChapter(AdventureChapterKind.Build, "Eerste bouwdag", "Plaats 25 blokken en maak je eerste eigen plek.", sim.PlaceCount, 25));
        // Tame is added only when the edition allows ordinary animals; otherwise the list holds
        // seven chapters.
        if (sim.EditionRules.AllowOrdinaryAnimals) chapters.Add(new AdventureChapter(AdventureChapterKind.Tame, "Vriendjes maken", "Tem 3 verschillende dieren.", sim.UniqueAnimalsTamedCount, 3));
        chapters.Add(new AdventureChapter(AdventureChapterKind.Craft, "Receptenzoeker", "Ontdek 10 combinaties bij de werkbank.", sim.Discovered.Count, 10));
        chapters.Add(new AdventureChapter(AdventureChapterKind.Treasure, "Schattenjager", "Vind 3 verzamel-schatten of bijzondere kisten.", sim.TreasuresCollected.Count + sim.TreasureChestsFound, 3));
        // The five vehicle distances are summed and truncated by the int cast, so 499.9 meters
        // counts as 499 and the chapter is not Done.
        chapters.Add(new AdventureChapter(AdventureChapterKind.Travel, "Piloot in opleiding", "Stap in een voertuig en vlieg of vaar 500 meter.", (int)(sim.AirplaneDistance + sim.BoatDistance + sim.HelicopterDistance + sim.RocketDistance + sim.BalloonDistance), 500));
        chapters.Add(new AdventureChapter(AdventureChapterKind.Photos, "Herinneringen", "Maak 5 foto's van je avontuur.", sim.PhotosTaken, 5));
        chapters.Add(new AdventureChapter(AdventureChapterKind.Quests, "Missie-meester", "Rond 10 dagopdrachten af.", sim.QuestsCompleted, 10));
        chapters.Add(new AdventureChapter(AdventureChapterKind.Score, "Groot avontuur", "Haal 100 beloningspunten.", sim.Score, 100));
        return chapters;
    }

    public static int CompletedCount(Simulation sim)
    {
        int done = 0;
        foreach (AdventureChapter c in Build(sim)) if (c.Done) done++;
        return done;
    }

    public static AdventureChapter? NextChapter(Simulation sim)
    {
        foreach (AdventureChapter c in Build(sim)) if (!c.Done) return c;
        return null;
    }

    public static string ProgressLine(AdventureChapter chapter)
    {
        // Progress is capped at the target for display, so 30 placed blocks against 25 shows as
        // 25/25.
        int p = chapter.Progress > chapter.Target ? chapter.Target : chapter.Progress;
        return chapter.Kind switch
        {
            AdventureChapterKind.Build => $"{p}/{chapter.Target} blokken",
            AdventureChapterKind.Tame => $"{p}/{chapter.Target} diersoorten",
            AdventureChapterKind.Craft => $"{p}/{chapter.Target} recepten",
            AdventureChapterKind.Treasure => $"{p}/{chapter.Target} schatten",
            AdventureChapterKind.Travel => $"{p}/{chapter.Target} meter",
            AdventureChapterKind.Photos => $"{p}/{chapter.Target} foto's",
            AdventureChapterKind.Quests => $"{p}/{chapter.Target} opdrachten",
            AdventureChapterKind.Score => $"{p}/{chapter.Target} punten",
            _ => $"{p}/{chapter.Target}"
        };
    }

    public static string NextStepLine(Simulation sim)
    {
        AdventureChapter? next = NextChapter(sim);
        return next is null ? "Alles afgerond - kies zelf je volgende avontuur." : ProgressLine(next.Value) + " - " + SuggestedActionLabel(sim);
    }

    /// <summary>Returns a V selector pick/target hint for the most useful next chapter, or -1 when the hub is complete.</summary>
    public static int SuggestedWaypointChoice(Simulation? sim)
    {
        // A null simulation reaches Build, which returns an empty list, so the result here is -1.
        AdventureChapter? next = NextChapter(sim!);
        if (next is null) return -1;
        // Treasure picks 9 when a map target exists, else 6 while an island position is known but
        // not found, else 10. Score picks 2 when a mini-game target exists, else 5 when a quest
        // target exists, else 10.
        return next.Value.Kind switch
        {
            AdventureChapterKind.Build or AdventureChapterKind.Photos => 0, // Home/camp
            AdventureChapterKind.Tame => 7, // Animal
            AdventureChapterKind.Craft => 8, // Workbench
            AdventureChapterKind.Treasure => sim!.TreasureMapTarget.HasValue ? 9 : (sim.TreasureIslandPos.HasValue && !sim.TreasureIslandFound ? 6 : 10),
            AdventureChapterKind.Travel => 1, // Vehicle
            AdventureChapterKind.Quests => 5, // Quest
            AdventureChapterKind.Score => sim!.MiniGameTarget.HasValue ? 2 : (sim.QuestTarget.HasValue ? 5 : 10),
            _ => -1
        };
    }

    public static string SuggestedActionLabel(Simulation? sim)
    {
        AdventureChapter? next = NextChapter(sim!);
        if (next is null) return "Bekijk status";
        // Build, Craft, Travel and Photos get fixed labels without the waypoint lookup.
        if (next.Value.Kind == AdventureChapterKind.Build) return "Start bouwen";
        if (next.Value.Kind == AdventureChapterKind.Craft) return "Werkbank/recepten";
        if (next.Value.Kind == AdventureChapterKind.Travel) return "Haal voertuig";
        if (next.Value.Kind == AdventureChapterKind.Photos) return "Maak foto";
        // Quests gets a fixed label only when there is no active quest target; with a target it
        // falls through to waypoint 5.
        if (next.Value.Kind == AdventureChapterKind.Quests && sim is not null && !sim.QuestTarget.HasValue) return "Open missies";
        // Tame, Treasure, Score and targeted Quests map their waypoint number to a follow label.
        return SuggestedWaypointChoice(sim) switch
        {
            0 => "Volg naar huis", // 0 = Base/camp
            1 => "Volg voertuig", // 1 = Vehicle
            2 => "Volg spel", // 2 = Game
            5 => "Volg opdracht", // 5 = Quest
            6 => "Volg schat", // 6 = TreasureIsl
            7 => "Volg dier", // 7 = Animal
            8 => "Volg werkbank", // 8 = Workbench
            9 => "Volg kaart", // 9 = TreasureMap
            10 => "Start kaart", // 10 = MapStart
            _ => "Geen route"
        };
    }
}
