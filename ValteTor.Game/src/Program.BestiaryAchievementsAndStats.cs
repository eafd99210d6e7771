/*
 * Renders two info screens, the animal book and the progress sheet, into 32-bit bitmaps and
 * returns them as byte arrays through EindInfoScherm. It also supplies the hint texts and shared
 * widgets those screens use. Each builder first resets shared static drawing state: _infoButtons,
 * _knopDoel, the image size and the high-contrast flag. The code reads the newest entry of
 * _infoButtons right after a DrawButton call, so it relies on buttons being collected there for
 * the screen being built. Button actions are lambdas that run later with a simulation; they change
 * its fields and set a dirty flag so the screen gets rebuilt. Page numbers and tabs live on the
 * simulation or in per-simulation tables, and they are clamped back into range on every draw.
 */
using ValteTor.Core;
using ValteTor.Render;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValteTor.Game; static partial class Program {

    // === BESTIARIUM + STATISTIEKEN ===

    static byte[] BuildBestiaryImage(Simulation sim, int w, int h, out int outW, out int outH) {
        // The output size always equals the requested size; the out parameters only echo w and h
        // back.
        outW = w;
        outH = h;
        _uiHighContrast = sim.HighContrastUi;
        // Clearing the shared button list before drawing drops the previous screen's click
        // targets. Lines below that index _infoButtons[Count - 1] right after a DrawButton call
        // depend on that button being the newest entry.
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w;
        _infoImgH = h;
        using var img = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(img)) {
            PanelBackground(g, w, h);
            // Editions without ordinary live animals keep the Bestiary available but describe LEGO play spaces instead.
            if (!sim.EditionRules.AllowOrdinaryAnimals) {
                InfoPanelHeader(g, sim, w, "LEGO-speelgebouwen", "Deze editie heeft geen gewone levende dieren of dierenspawner.");
                PanelText(g, "Dierenopvang en kliniek zijn speelgebouwen. Ontdek de gebieden of bouw zelf met echte LEGO-onderdelen.", 34, 140, w - 68, 20, false, false, 120, false);
                DrawButton(g, 32, 290, w - 64, 58, "Bekijk LEGO-themagebieden →", true, (s, _) => OpenPartDistricts(s), 20);
                // This early return still ends through EindInfoScherm, so the short screen is
                // registered under the same ScreenId as the full book.
                return EindInfoScherm(ScreenId.Bestiary, img, w, h);
            }
            InfoPanelHeader(g, sim, w, "Dierenboek", "Ontmoet levende dieren en bouw je eigen dieren in de wereld.");
            // A species counts as discovered only when it is in Models.WildlifeAnimals and its
            // name is in sim.Encountered. Sorting by name, ignoring case, keeps the card order the
            // same no matter in which order animals were met.
            var discovered = new List<Model>();
            foreach (var m in Models.WildlifeAnimals)
                if (sim.Encountered.Contains(m.Name)) discovered.Add(m);
            discovered.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            int totalAnimals = Models.WildlifeAnimals.Count;
            // This counts tamed entities, not species, so two tamed animals of one kind count as
            // two. Null entries are skipped by the ?. test.
            int owned = 0;
            foreach (var e in sim.Entities)
                if (e?.Tamed == true) owned++;
            HudPanel(g, 32, 118, w - 64, 72, HudAccent);
            PanelText(g, $"{discovered.Count} / {totalAnimals} ontdekt", 48, 128, (w - 100) / 2, 24, true, false, 42, false);
            // The plural suffix is dropped only for exactly one pet. Math.Max keeps the remaining
            // count from going below zero.
            PanelText(g, $"{owned} huisdier{(owned == 1 ? "" : "en")} · {Math.Max(0, totalAnimals - discovered.Count)} nog te vinden", w / 2, 142, w / 2 - 48, 17, false, true, 32, true);
            HudPanel(g, 32, 204, w - 64, 150, Color.FromArgb(220, 140, 218, 132));
            var buildable = sim.SelectedBuildableAnimal;
            PanelText(g, "DIERENBOUWER", 48, 214, 600, 15, false, true, 24, false);
            // AnimalBuilderIndex is zero-based, so index 2 of 10 buildable species reads "3/10".
            PanelText(g,
                buildable is null ? "Geen diersoort beschikbaar"
                    : $"{buildable.Name} · {sim.AnimalBuilderIndex + 1}/{sim.BuildableAnimalModels.Count}",
                48, 240, w - 410, 22, true, false, 40, true);
            // Any habitat other than Air or Water gets the land-animal hint.
            string animalHint = buildable is null ? "Kies een soort in het bouwboek."
                : Models.HabitatOf(buildable) switch {
                    AnimalHabitat.Air => "Vliegend dier: richt naar een vrije plek op land.",
                    AnimalHabitat.Water => "Zeedier: richt naar water om hem daar te bouwen.",
                    _ => "Landdier: richt naar een vrije plek op de grond."
                };
            // The builder feedback is looked up per simulation instance, so it survives redraws
            // without being a field on Simulation.
            var builderFeedback = AnimalBuilderMessages.GetOrCreateValue(sim);
            // A failed build can leave a network request pending. Once no request is captured any
            // more, the pending state ends: a LAN client shows the last network reply, and
            // otherwise the message is dropped.
            if (builderFeedback.NetworkPending && !sim.CaptureNetworkAnimalBuildRequest().HasValue) {
                builderFeedback.Message = sim.LanClientActive ? sim.LastNetworkAnimalBuildMessage : null;
                builderFeedback.NetworkPending = false;
            }
            // A stored message replaces the habitat hint only while it belongs to the species now
            // selected. The two cycle buttons also clear it outright.
            if (builderFeedback.Index == sim.AnimalBuilderIndex && !string.IsNullOrEmpty(builderFeedback.Message)) animalHint = builderFeedback.Message;
            PanelText(g, animalHint, 48, 278, w - 100, 16, false, true, 28, true);
            // Clears the Bestiary flag, then opens the block book with filter 6.
            DrawButton(g, w - 346, 226, 298, 54, "Alle soorten kiezen", false, (s, _) => {
                s.BestiaryOpen = false;
                s.SetBlockBookFilter(6);
                s.BlockBookOpen = true;
            }, 18);
            // Three buttons share the row. With w = 1280 each is (1280 - 96) / 3 = 394 wide,
            // placed at x 44, 450 and 856 with 12-pixel gaps.
            int buildButtonW = (w - 96) / 3;
            DrawButton(g, 44, 306, buildButtonW, 44, "← Vorige soort", false, (s, _) => { s.CycleBuildableAnimal(-1); AnimalBuilderMessages.GetOrCreateValue(s).Message = null; s.BestiaryDirty = true; }, 18);
            DrawButton(g, 56 + buildButtonW, 306, buildButtonW, 44, "Dier bouwen", true, (s, _) => {
                // A successful build returns straight to gameplay. On failure the message goes
                // both to LastCraft and to the per-simulation feedback. It is tagged with the
                // current species index so it shows only for that species, and it is marked
                // pending if a network build request was captured.
                if (s.TryBuildSelectedAnimal(out var _, out var message)) UiRouter.ResumeGameplay(s);
                else {
                    s.LastCraft = message;
                    var feedback = AnimalBuilderMessages.GetOrCreateValue(s);
                    feedback.Index = s.AnimalBuilderIndex;
                    feedback.Message = message;
                    feedback.NetworkPending = s.CaptureNetworkAnimalBuildRequest().HasValue;
                }
                s.BestiaryDirty = true;
            }, 18);
            // Makes the build button the screen's default focus. This must directly follow its
            // DrawButton call, because it targets the last entry added.
            _infoButtons[_infoButtons.Count - 1].DefaultFocus = true;
            DrawButton(g, 68 + buildButtonW * 2, 306, buildButtonW, 44, "Volgende soort →", false, (s, _) => { s.CycleBuildableAnimal(1); AnimalBuilderMessages.GetOrCreateValue(s).Message = null; s.BestiaryDirty = true; }, 18);
            (int Page, int PageCount, int FirstVisible, int Count) page = UiPagination.Slice(discovered.Count, sim.BestiaryPage, BestiaryCardsPerPage);
            sim.BestiaryPage = page.Page;
            PanelText(g, $"Ontdekte dieren · blad {page.Page + 1} / {page.PageCount}", 34, 368, w - 68, 18, true, false, 34, false);
            // Three columns: 88 covers the two 32-pixel side margins plus two 12-pixel gaps, e.g.
            // w = 1280 gives cards 397 wide.
            int bestiaryCardW = (w - 88) / 3;
            for (int index = 0; index < page.Count; index++) {
                var model = discovered[page.FirstVisible + index];
                // Cards wrap every three: index 4 sits in column 1, row 1, at y 410 + 90.
                int cardX = 32 + (index % 3) * (bestiaryCardW + 12), cardY = 410 + (index / 3) * 90;
                // When several tamed pets share this species, the card shows the one with the
                // highest friendship level. Starting at -1 lets a level-0 pet win, and the strict
                // > keeps the first one found on a tie.
                Entity? tamedPet = null;
                int tamedPetLevel = -1;
                foreach (var e in sim.Entities)
                    if (e?.Tamed == true && e.Model?.Name == model.Name) {
                        int level = sim.PetFriendshipLevel(e);
                        if (level > tamedPetLevel) { tamedPet = e; tamedPetLevel = level; }
                    }
                HudPanel(g, cardX, cardY, bestiaryCardW, 82, tamedPet is null ? HudAccent : Color.FromArgb(235, 244, 148, 188));
                PanelText(g, model.Name, cardX + 14, cardY + 8, bestiaryCardW - 28, 18, true, false, 30, true);
                // Levels 0 to 2 have their own labels, and any other level shows "Familie". The
                // tamed text always contains " · ", so it is never empty.
                string info = tamedPet is null ? CreatureTip(model.Name) : (tamedPetLevel switch {
                    0 => "Net getemd",
                    1 => "Vriend",
                    2 => "Beste vriend",
                    _ => "Familie"
                }) + " · " + sim.GetPetName(tamedPet);
                // Reached only for untamed species whose CreatureTip is empty, that is land
                // animals that are not working animals. Their card then describes how they move.
                if (string.IsNullOrEmpty(info)) info = model.Behavior switch {
                    Behavior.Fly => "Vliegt rond",
                    Behavior.Swim => "Zwemt in water",
                    Behavior.Climb => "Klimt",
                    Behavior.Dig => "Graaft",
                    Behavior.Hop => "Huppelt",
                    _ => "Loopt rond"
                };
                PanelText(g, info, cardX + 14, cardY + 44, bestiaryCardW - 28, 15, false, true, 32, true);
            }
            // With no species met, one large placeholder panel fills the card area.
            if (discovered.Count == 0) {
                HudPanel(g, 32, 410, w - 64, 166, HudAccent);
                PanelText(g, "Loop eropuit en ontmoet je eerste dier", 50, 430, w - 100, 22, true, false, 0, false);
                PanelText(g, "Dieren die je tegenkomt verschijnen vanzelf in dit boek. Je kunt hierboven ook dieren bouwen: ze lopen, vliegen of zwemmen echt rond.", 50, 488, w - 100, 18, false, true, 74, false);
            }
            // Each pager button recounts discovered species from the clicked simulation instead of
            // reusing this draw's list. Its PageDelta tags the newest button with its step.
            void Page(int x, string label, int delta) {
                DrawButton(g, x, 594, 192, 48, label, false, (s, _) => { s.BestiaryPage = UiPagination.Move(s.BestiaryPage, delta, BestiaryDiscoveredCount(s), BestiaryCardsPerPage); s.BestiaryDirty = true; }, 18);
                _infoButtons[_infoButtons.Count - 1].PageDelta = delta;
            }
            Page(32, "← Vorige", -1);
            Page(236, "Volgende →", 1);
            // The range is one-based, e.g. FirstVisible 6, Count 3 and 9 discovered read "7–9 van
            // 9 ontdekte dieren".
            string pageSummary = discovered.Count == 0 ? "Nog geen dieren ontdekt" : $"{page.FirstVisible + 1}–{page.FirstVisible + page.Count} van {discovered.Count} ontdekte dieren";
            PanelText(g, pageSummary, 446, 604, w - 478, 16, false, true, 32, true);
            // With four or more local players the taming tip points to the help menu instead of
            // the T key.
            PanelText(g, sim.LocalPlayers >= 4 ? "Temmen: kies in Hulp → Wat kan ik doen? de actie Dier temmen." :
                "Temmen: ga naar een dier en druk op T. Geef je vriend aandacht om de band te versterken.", 34, 644, w - 68, 15, false, true, 32, true);
            AddPlayScreenTabs(g, w, 678, "🐾 Dieren");
            PanelText(g, "Scroll / PageUp / PageDown bladeren · Esc terug · Sluiten = verder spelen", 34, 730, w - 68, 14, false, true, 28, true);
            return EindInfoScherm(ScreenId.Bestiary, img, w, h);
        }
    }

    static string QuestHintForWorld(Simulation sim, string title, int left) {
        // A story quest has its own field guidance.
        var storyHint = sim.StoryMissionHint(title);
        if (storyHint is not null) return storyHint;
        // These two quests get a "go onto land" hint only while no target exists for them. For the
        // glitter trail this also requires that no trail has been completed yet. Every other case
        // falls through to the generic quest hint.
        if (title == "Volg de glittersporen" && sim.TrailCompleted == 0 && sim.QuestTargetForActive(title) is null) return "Ga aan land; je glitterspoor wordt daar hersteld.";
        if (title == "Vang een vallende ster" && sim.QuestTargetForActive(title) is null) return "Zoek vrij land; daar verschijnt de volgende gouden ster.";
        return QuestHintFor(title, left);
    }

    /// <summary>
    /// Where or how to meet a species: working animals can be tamed to help, sea animals live by
    /// the water and fliers in the air. Other land animals get no tip, so the card shows how they
    /// move instead.
    /// </summary>
    static string CreatureTip(string name)
    {
        // The name match is exact and case-sensitive. An unknown name returns the empty string,
        // just like a plain land animal.
        var model = Models.WildlifeAnimals.FirstOrDefault(m => m.Name == name);
        if (model is null) return "";
        // The worker check comes before the habitat check, so a working animal of any habitat gets
        // the taming tip.
        if (model.Worker) return "Werkdier · tem hem met T, dan helpt hij mee";
        return Models.HabitatOf(model) switch
        {
            AnimalHabitat.Water => "Zoek hem in het water",
            AnimalHabitat.Air => "Kijk omhoog · hij vliegt rond",
            _ => "",
        };
    }

    /// <summary>How many wild species this player has met.</summary>
    static int BestiaryDiscoveredCount(Simulation sim) => Models.WildlifeAnimals.Count(m => sim.Encountered.Contains(m.Name));

    /// <summary>Achievements this edition offers that the player has reached.</summary>
    static int UnlockedAchievements(Simulation sim) =>
        AllAchievements.Count(a => GameEditionRules.AchievementAllowed(sim.Edition, a.Item1) && sim.Achieved.Contains(a.Item1));

    /// <summary>
    /// The row of play-screen tabs at the bottom of the play books; the tab whose label contains
    /// active is lit. Each tab opens its screen, which replaces the current one.
    /// </summary>
    static void AddPlayScreenTabs(Graphics g, int w, int y, string active)
    {
        // Tabs share the width minus margins and gaps, e.g. five tabs at w = 1280 give (1280 - 64
        // - 32) / 5 = 236 pixels, with integer division dropping the remainder.
        int gap = 8, tabW = (w - 64 - gap * (PlayScreens.Length - 1)) / PlayScreens.Length;
        for (int i = 0; i < PlayScreens.Length; i++)
        {
            var (label, open) = PlayScreens[i];
            // The active tab is found by an ordinal substring test, so "Voortgang" lights any
            // label containing that word. Deconstructing inside the loop gives each lambda its own
            // open delegate.
            DrawButton(g, 32 + i * (tabW + gap), y, tabW, 50, label, label.Contains(active, StringComparison.Ordinal), (s, _) => open(s), 15f);
        }
    }

    /// <summary>Full-sentence hint for a quest with left steps still to go.</summary>
    static string QuestHintFor(string title, int left) => title switch
    {
        "Plaats 10 blokken" => $"Rechtsklik om een blok te bouwen. Nog {left} te gaan.",
        "Verzamel 5 sterren" => $"Loop tegen de gouden sterren die in de wereld zweven. Nog {left}.",
        "Ontdek 5 recepten" => $"Combineer bij een werkbank met C twee grondstoffen die je nog niet probeerde. Nog {left}.",
        "Combineer 3 grondstoffen" => $"Ga naar een werkbank en druk C om te combineren. Nog {left} keer.",
        "Gooi 5 sneeuwballen" => $"Druk G om een sneeuwbal te gooien. Nog {left}.",
        "Loop 50 meter" => $"Loop met WASD op verkenning. Nog {left} meter.",
        "Tem 1 dier" or "Tem 3 verschillende dieren" => $"Volg de pijl naar een dier en druk T. Nog {left}.",
        "Maak 1 foto" => "Druk P om een foto te maken.",
        "Vis 1 keer" => "Ga bij water staan en druk L om te vissen.",
        "Bouw een toren tot de wolken" => $"Bouw een toren recht omhoog. Nog {left} blokken hoger.",
        "Volg de glittersporen" => $"Loop naar de glinstering bij de pijl. Nog {left} sporen.",
        "Red het diertje uit de grot" => "Volg de pijl en graaf je een weg naar het diertje.",
        "Vind de regenboog-bloem" => "Volg de pijl naar de regenboogbloem.",
        "Vind de verstopte schatkist" => "Volg de pijl naar de verstopte schatkist.",
        "Vang 5 vlinders" => $"Loop tegen een vlinder om hem te vangen. Nog {left}.",
        "Plant 5 boompjes" => $"Bouw boompjes bij de pijl. Nog {left}.",
        "Verzamel 4 bloem-kleuren" => $"Linksklik op bloemen in andere kleuren. Nog {left} kleuren.",
        "Slaap 3 nachten" => $"Druk 's nachts N bij een slaapzak. Nog {left} nachten.",
        "Verzamel alle 4 edelstenen" => $"Linksklik op glinsterende edelstenen. Nog {left}.",
        "Vang een vallende ster" => "Volg de pijl en raak de gouden ster voor hij verdwijnt.",
        "Richt je kamer in (3 meubels)" => $"Bouw verschillende soorten meubels. Nog {left}.",
        _ => left > 0 ? $"Nog {left} te gaan. Tab en klik voor alle opdrachten." : "Tab en klik voor alle opdrachten.",
    };

    // === STATISTIEKEN + MIJLPALEN + OPDRACHTEN ===

    static int AchievementsHeight(int w) => 760;

    /// <summary>
    /// Like AchievementsHeight, this returns a fixed 760 whatever the argument.
    /// </summary>
    static int QuestsHeight(Simulation sim) => 760;

    /// <summary>
    /// Entry order matters: the overview tab in BuildStatsImage picks entries 0, 1, 4, 6, 8, 10 and
    /// 11 by index, so inserting or moving a row changes what it shows. The recipe total is a fixed
    /// 210.
    /// </summary>
    static (string, string)[] ProgressCounters(Simulation sim) => new[]
    {
        ("Dagen gespeeld", sim.DayNumber.ToString()),
        ("Blokken geplaatst", sim.PlaceCount.ToString()),
        ("Blokken weggehaald", sim.BreakCount.ToString()),
        ("Blokken geverfd", sim.PaintStrokes.ToString()),
        ("Recepten ontdekt", $"{sim.Discovered.Count} / 210"),
        ("Combinaties gemaakt", sim.CraftCount.ToString()),
        ("Afstand gelopen", $"{(int)sim.DistanceWalked} m"),
        ("Sneeuwballen gegooid", sim.SnowballsThrown.ToString()),
        ("Vissen gevangen", sim.FishCaught.ToString()),
        ("Foto's gemaakt", sim.PhotosTaken.ToString()),
        ("Huisdieren", sim.Entities.Count(e => e.Tamed).ToString()),
        ("Mijlpalen behaald", UnlockedAchievements(sim).ToString()),
        ("Verjaardagsfeestjes", sim.BirthdayParties.ToString()),
        ("Schatten gezocht", sim.TreasureHunts.ToString()),
        ("Fluitsignalen", sim.PetWhistles.ToString()),
        ("Huisdieren gevoerd", sim.PetFeedings.ToString()),
        ("Knuffels gegeven", sim.CuddleEvents.ToString()),
        ("Wolkstuiters", sim.CloudBounces.ToString()),
        ("Aurora's gezien", sim.AuroraEvents.ToString()),
        ("Dagboekverhalen", sim.DiaryEntries.ToString()),
        ("Vliegtuigvluchten", sim.AirplaneFlights.ToString()),
        ("Afstand gevlogen", $"{(int)sim.AirplaneDistance} m"),
        ("Mooie landingen", sim.AirplaneLandings.ToString()),
        ("Sterren-sprintrecord", sim.SprintBest.ToString()),
        ("Blaadjesrecord", sim.LeafBest.ToString()),
        ("Verzamelracerecord", sim.CollectRaceBest.ToString())
    };

    /// <summary>
    /// Each button passes its step both to DrawPageButton and to move, which receives the
    /// simulation that was clicked. The label shows a one-based page number.
    /// </summary>
    static void ProgressPager(Graphics g, int w, int y, int page, int pageCount, Action<Simulation, int> move) {
        DrawPageButton(g, 32, y, 220, 54, "← Vorige pagina", false, (s, _) => move(s, -1), -1);
        DrawPageButton(g, w - 252, y, 220, 54, "Volgende pagina →", false, (s, _) => move(s, 1), 1);
        PanelText(g, $"Pagina {page + 1} van {pageCount}", w / 2 - 180, y + 12, 360, 17, false, true, 32, true);
    }

    /// <summary>
    /// Same shared-state reset as the Bestiary builder, so only buttons drawn below are clickable
    /// on this screen.
    /// </summary>
    static byte[] BuildStatsImage(Simulation sim, int w, int h, out int outW, out int outH) {
        outW = w;
        outH = h;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w;
        _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var img = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(img)) {
            PanelBackground(g, w, h);
            InfoPanelHeader(g, sim, w, "Mijn voortgang", $"{sim.Score} punten · {sim.Stars} sterren · dag {sim.DayNumber}");
            // Tab and page are kept in per-simulation panel state rather than on Simulation
            // itself.
            var panel = PanelStates.GetOrCreateValue(sim);
            // Focused progress sheets: each tab can be paged through completely.
            string[] tabs = { "Overzicht", "Alle tellers", "Wat kan ik sparen?" };
            int tabW = (w - 88) / 3;
            for (int ti = 0; ti < tabs.Length; ti++) {
                // A for-loop variable is shared across iterations, so copying ti gives each lambda
                // its own tab number. Without the copy every tab would see 3. Switching tabs also
                // resets the page to 0.
                int tab = ti;
                DrawButton(g, 32 + ti * (tabW + 12), 120, tabW, 56, tabs[ti], panel.StatsTab == tab,
                    (s, _) => { var state = PanelStates.GetOrCreateValue(s); state.StatsTab = tab; state.StatsPage = 0; s.StatsDirty = true; }, 18);
            }
            var counters = ProgressCounters(sim);
            if (panel.StatsTab == 2) {
                // Grouped collection destinations.
                var collections = new[] {
                    ("Schattenalbum", $"{sim.TreasuresFound} / {sim.TreasuresTotal}", "Zoek glinsteringen. Kies een sticker voor een hint.", (Action<Simulation>)(s => { s.CollectionOpen = true; s.CollectionDirty = true; })),
                    ("Dierenboek", $"{BestiaryDiscoveredCount(sim)} / {Models.WildlifeAnimals.Count}", "Loop dichtbij dieren om nieuwe soorten te ontdekken.", (Action<Simulation>)(s => { s.BestiaryOpen = true; s.BestiaryDirty = true; })),
                    ("Receptenboek", $"{sim.Discovered.Count} / 210", "Combineer twee grondstoffen bij een werkbank.", (Action<Simulation>)(s => { s.RecipesOpen = true; s.RecipesDirty = true; })),
                    ("Mijlpalen", $"{UnlockedAchievements(sim)} / {AllAchievements.Count(a => GameEditionRules.AchievementAllowed(sim.Edition, a.Item1))}", "Onder elke mijlpaal staat hoe je hem behaalt.", (Action<Simulation>)(s => { s.AchievementsOpen = true; s.AchievementsDirty = true; })),
                    ("Verrassingen", sim.SurprisesOpened.ToString(), "Graaf glimmende stenen op. Elke vijfde geeft een jackpot.", (Action<Simulation>)(s => { s.OpenGames(true, 6); s.GamesFilter = 1; })),
                    ("Fotoalbum", sim.PhotosTaken.ToString(), "Druk tijdens het spelen op P bij iets moois.", (Action<Simulation>)(s => { s.PhotoGalleryOpen = true; s.PhotoGalleryDirty = true; })),
                    ("Feestjes", sim.DanceParties.ToString(), "Laat het hele liedje van een muziekdoos spelen.", (Action<Simulation>)(s => { s.BlockBookOpen = true; s.BlockBookFilter = 2; s.BlockBookPage = 0; s.BlockBookDirty = true; })),
                    ("Sterren", sim.Stars.ToString(), "Voltooi opdrachten en zoek verrassingen.", (Action<Simulation>)(s => { s.QuestsOpen = true; s.QuestsDirty = true; }))
                };
                // Filtering happens before slicing, and the pager below captures the filtered
                // array, so its page count matches what is drawn.
                if (!sim.EditionRules.AllowOrdinaryAnimals) collections = collections.Where(collection => collection.Item1 != "Dierenboek").ToArray();
                (int Page, int PageCount, int FirstVisible, int Count) page = UiPagination.Slice(collections.Length, panel.StatsPage, 6);
                panel.StatsPage = page.Page;
                int collectionW = (w - 76) / 2;
                for (int index = 0; index < page.Count; index++) {
                    var collection = collections[page.FirstVisible + index]; // Local copy for the delegated button.
                    // Two columns, rows 134 apart: index 3 lands in column 1, row 1, at y 332. A
                    // click closes the stats screen before running the collection's open action.
                    ActivityCard(g, 32 + (index % 2) * (collectionW + 12), 198 + (index / 2) * 134, collectionW, 122,
                        collection.Item1 + " · " + collection.Item2, collection.Item3, "Klik om te bekijken", false, false,
                        (s, _) => { s.StatsOpen = false; collection.Item4(s); });
                }
                // The pager is drawn on this tab even when everything fits on one page.
                ProgressPager(g, w, 610, page.Page, page.PageCount, (s, delta) =>
                {
                    var state = PanelStates.GetOrCreateValue(s);
                    state.StatsPage = UiPagination.Move(state.StatsPage, delta, collections.Length, 6);
                    s.StatsDirty = true;
                });
            } else {
                // The overview shows a selection of the counters; each page holds twelve stats.
                if (panel.StatsTab == 0) counters = new[] { counters[0], counters[1], counters[4], counters[6], counters[8], counters[10],
                    ("Schatten gevonden", $"{sim.TreasuresFound} / {sim.TreasuresTotal}"), ("Opdrachten voltooid", sim.QuestsCompleted.ToString()), counters[11] };
                (int Page, int PageCount, int FirstVisible, int Count) page = UiPagination.Slice(counters.Length, panel.StatsPage, 12);
                panel.StatsPage = page.Page;
                int counterW = (w - 88) / 3;
                for (int index = 0; index < page.Count; index++) {
                    var counter = counters[page.FirstVisible + index];
                    int x = 32 + (index % 3) * (counterW + 12), y = 198 + (index / 3) * 98;
                    HudPanel(g, x, y, counterW, 88, HudAccent);
                    PanelText(g, counter.Item2, x + 16, y + 5, counterW - 32, 24, true, false, 42, true);
                    PanelText(g, counter.Item1, x + 16, y + 48, counterW - 32, 16, false, true, 34, true);
                }
                // Since the overview never needs a second page, only the full list reaches this
                // pager, which is why its callback counts ProgressCounters(s).
                if (page.PageCount > 1) ProgressPager(g, w, 610, page.Page, page.PageCount, (s, delta) =>
                {
                    var state = PanelStates.GetOrCreateValue(s);
                    state.StatsPage = UiPagination.Move(state.StatsPage, delta, ProgressCounters(s).Length, 12);
                    s.StatsDirty = true;
                });
            }
            // The tab row is placed 82 pixels above the bottom, so it follows the image height
            // instead of a fixed y.
            AddPlayScreenTabs(g, w, h - 82, "Voortgang");
            return EindInfoScherm(ScreenId.Stats, img, w, h);
        }
    }
}
