/*
 * Builds the list of places the player can be pointed at and narrows it by four filter pages: 0
 * shows all, 1 action and quests, 2 vehicles, and 3 treasures and goals. Beyond the base points of
 * interest, the list adds a treasure row, a hidden Panda, quest-catalog starters, the lake and an
 * active portal. From that list it picks a recommended target, resolves the currently pinned one,
 * and turns both into short Dutch status lines and choices for the games view. Nearly every method
 * rebuilds the list through GetActionTargets(-1, filter), so each call reflects the world state at
 * that moment. Most methods treat a filter outside 0..3 as 0, while SelectGamesFilter clamps it
 * instead. The Focus, Select, Choose and Open methods share the view state GamesFilter, GamesPage,
 * GamesDirty, GamesOpen and the LastCraft message.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Returns the base list in the order SortPointsByDistance leaves it, cut to maxCount rows.
        /// A negative maxCount keeps every row, and 0 returns an empty list.
        /// </summary>
        public List<PointOfInterest> GetNearestPointsOfInterest(int maxCount)
        {
            var points = GetPointsOfInterest();
            SortPointsByDistance(points);
            if (maxCount >= 0 && points.Count > maxCount)
                points.RemoveRange(maxCount, points.Count - maxCount);
            return points;
        }

        /// <summary>
        /// Richer target list for Jump &amp; Find follow / recommendation. Adds the hidden
        /// living Panda, catalog quest starters, and an explicit treasure - the HUD
        /// <see cref="GetNearestPointsOfInterest"/> stays compact.
        /// </summary>
        public List<PointOfInterest> GetActionTargets(int maxCount)
        {
            // Starts from the same base list as the HUD and appends extra rows. Only the treasure
            // and quest checks below guard against duplicates, so the order of the blocks decides
            // which rows exist before sorting.
            var points = GetPointsOfInterest();
            // The treasure position is read before any row is added. The Goal check below
            // therefore sees only the base rows and the Panda row.
            Vector3? treasure = NearestUncollectedTreasure();

            // The Panda row appears only while "Panda" is not yet in Encountered and an entity
            // whose model name is exactly "Panda" exists. The first such entity in Entities
            // supplies the position.
            if (!Encountered.Contains("Panda"))
            {
                Entity? panda = Entities.Find(e => e != null && e.Model != null && e.Model.Name == "Panda");
                if (panda != null)
                    points.Add(new PointOfInterest("Panda's zoeken", panda.Pos, PoiKind.Goal));
            }

            if (treasure.HasValue)
            {
                // Prefer an explicit treasure row over the generic world GOAL for the same spot.
                int goal = points.FindIndex(poi => poi.Kind == PoiKind.Goal
                    && System.Numerics.Vector3.DistanceSquared(poi.Pos, treasure.Value) < 4f);
                // Only the first Goal within 2 units (squared distance under 4) is removed. It has
                // to go before the HasNearbyPoi check, otherwise that check would find the Goal
                // and the treasure row would not be added.
                if (goal >= 0)
                    points.RemoveAt(goal);

                // Add the treasure row unless a row already sits on that spot.
                if (!HasNearbyPoi(points, treasure.Value, 2f))
                    points.Add(new PointOfInterest("Verzamel-schat", treasure.Value, PoiKind.Treasure));
            }

            // One explicit row per allowed quest.
            foreach (var entry in QuestCatalog)
            {
                // A quest the current Edition disallows gets no catalog row at all.
                if (!GameEditionRules.QuestAllowed(Edition, entry.Title)) continue;
                bool hasCatalogRow = false;
                // A row counts as existing only with Kind Quest and a case-sensitive name equal to
                // the catalog title. A quest row under any other name does not stop a second row
                // placed at QuestOptionPosition.
                foreach (PointOfInterest existing in points)
                {
                    if (existing.Kind == PoiKind.Quest && existing.Name == entry.Title)
                    {
                        hasCatalogRow = true;
                        break;
                    }
                }
                if (!hasCatalogRow)
                    points.Add(new PointOfInterest(entry.Title, QuestOptionPosition(entry.Title), PoiKind.Quest));
            }

            // Walk to the magic lake centre to watch fish / dolphins.
            if (EditionRules.AllowOrdinaryAnimals && WaterLifeCenter.HasValue)
                points.Add(new PointOfInterest(
                    "Vissen kijken bij het meer",
                    WaterLifeCenter.Value + new Vector3(0, 16f, 0),
                    PoiKind.Nature));

            // The active magic portal gets its own row.
            if (MagicPortalActive)
                points.Add(new PointOfInterest("Magisch portaal", MagicPortalA.Value, PoiKind.Nature));

            // Sorting and truncation happen after every addition, so maxCount keeps the first rows
            // of the combined list. Every other method in this file passes -1, which keeps all
            // rows.
            SortActionTargetsByDistance(points);
            if (maxCount >= 0 && points.Count > maxCount)
                points.RemoveRange(maxCount, points.Count - maxCount);
            return points;
        }

        /// <summary>
        /// Filter 1 takes MiniGame, Quest, Player and Nature; 2 takes Vehicle and Plane2; 3 takes
        /// Treasure and Goal. Filter 0 and any other number pass every kind, so Home rows and
        /// unlisted kinds show only on the "all" page.
        /// </summary>
        public static bool ActionTargetMatchesFilter(PointOfInterest poi, int filter)
        {
            switch (filter)
            {
                case 1: // action/quests
                    return poi.Kind == PoiKind.MiniGame
                        || poi.Kind == PoiKind.Quest
                        || poi.Kind == PoiKind.Player
                        || poi.Kind == PoiKind.Nature;
                case 2: // vehicles / travel
                    return poi.Kind == PoiKind.Vehicle || poi.Kind == PoiKind.Plane2;
                case 3: // treasures/goals
                    return poi.Kind == PoiKind.Treasure || poi.Kind == PoiKind.Goal;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Gives the one page whose kinds include this row's kind, and 0 for Home and unlisted
        /// kinds. As a result, ActionTargetMatchesFilter(poi, FilterForActionTarget(poi)) is true
        /// for every row.
        /// </summary>
        public static int FilterForActionTarget(PointOfInterest poi)
        {
            switch (poi.Kind)
            {
                case PoiKind.MiniGame:
                case PoiKind.Quest:
                case PoiKind.Player:
                case PoiKind.Nature:
                    return 1;
                case PoiKind.Vehicle:
                case PoiKind.Plane2:
                    return 2;
                case PoiKind.Treasure:
                case PoiKind.Goal:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>Filtered target list for the in-game Jump &amp; Find view.</summary>
        public List<PointOfInterest> GetActionTargets(int maxCount, int filter)
        {
            // An out-of-range filter falls back to 0, so both 5 and -1 show everything.
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            // The unlimited list is filtered first and truncated afterwards. A narrow page such as
            // 2 therefore still gets up to maxCount vehicle rows even when nearer rows of other
            // kinds exist.
            var points = GetActionTargets(-1);
            if (filter != 0)
                points.RemoveAll(poi => !ActionTargetMatchesFilter(poi, filter));
            if (maxCount >= 0 && points.Count > maxCount)
                points.RemoveRange(maxCount, points.Count - maxCount);
            return points;
        }

        /// <summary>
        /// Jump &amp; Find list ordered for the currently active filter page. The
        /// active pin sorts first while it matches the filter; otherwise the
        /// recommended target for that filter sorts first.
        /// </summary>
        public List<PointOfInterest> GetGamesActionTargets(int maxCount, int filter)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            var points = GetActionTargets(-1, filter);

            // At most one row is promoted: the active target when it passes the filter, otherwise
            // the recommendation. If the active target passes the filter but no row equals it, the
            // recommendation is not tried.
            if (TryGetActiveActionTarget(out PointOfInterest active)
                && ActionTargetMatchesFilter(active, filter))
            {
                int activeIndex = points.FindIndex(poi => SameActionTarget(poi, active));
                // Index 0 needs no move and -1 means the row is absent. Moving the row at index k
                // to 0 shifts rows 0..k-1 down by one and keeps their relative order.
                if (activeIndex > 0)
                {
                    PointOfInterest activeRow = points[activeIndex];
                    points.RemoveAt(activeIndex);
                    points.Insert(0, activeRow);
                }
            }
            else if (TryGetRecommendedActionTarget(filter, out PointOfInterest recommended))
            {
                int recommendedIndex = points.FindIndex(poi => SameActionTarget(poi, recommended));
                if (recommendedIndex > 0)
                {
                    PointOfInterest recommendedRow = points[recommendedIndex];
                    points.RemoveAt(recommendedIndex);
                    points.Insert(0, recommendedRow);
                }
            }

            if (maxCount >= 0 && points.Count > maxCount)
                points.RemoveRange(maxCount, points.Count - maxCount);
            return points;
        }

        /// <summary>
        /// Rebuilds the full target list on each call just to count the filtered rows.
        /// </summary>
        public int CountActionTargets(int filter)
        {
            return GetActionTargets(-1, filter).Count;
        }

        /// <summary>
        /// Lower number means a better starter recommendation. An active game or
        /// quest is a clear next step, fun nearby places are easy to understand and
        /// safe, live travel comes next. Goals/home stay available but rank last.
        /// </summary>
        public static int ActionTargetRecommendationRank(PointOfInterest poi)
        {
            // Any kind not listed gets 6, one below Home.
            switch (poi.Kind)
            {
                case PoiKind.MiniGame:
                case PoiKind.Quest:
                    return 0;
                case PoiKind.Nature:
                case PoiKind.Treasure:
                    return 1;
                case PoiKind.Player:
                case PoiKind.Plane2:
                    return 2;
                case PoiKind.Vehicle:
                    return 3;
                case PoiKind.Goal:
                    return 4;
                case PoiKind.Home:
                    return 5;
                default:
                    return 6;
            }
        }

        /// <summary>
        /// Rank for the current state: catalog quests that are not active yet
        /// rank below live games and quests, and venues that refuse a choice
        /// rank last. Proximity only breaks equal rank.
        /// </summary>
        private int ActionTargetRecommendationRankForCurrentState(PointOfInterest poi)
        {
            // A catalog quest not yet started drops from rank 0 to 2, level with Player and
            // Plane2. A Nature or Treasure row (rank 1) then beats it at any distance.
            if (poi.Kind == PoiKind.Quest
                && IsQuestCatalogTitle(poi.Name)
                && !HasActiveQuest(poi.Name))
            {
                return 2;
            }

            // A venue that refuses a choice gets 7, below every static rank including the fallback
            // 6.
            return GameVenueRefusesChoice(poi)
                ? 7
                : ActionTargetRecommendationRank(poi);
        }

        public bool TryGetRecommendedActionTarget(int filter, out PointOfInterest target)
        {
            target = default;
            filter = filter >= 0 && filter <= 3 ? filter : 0;

            // The recommendation is picked from the same filtered list the page shows, so it is
            // always one of that page's rows. An empty list returns false with target left at
            // default.
            var points = GetActionTargets(-1, filter);
            if (points.Count == 0) return false;

            // Rows are ordered by rank for the current state, then by squared distance to
            // Player.Position, then by ordinal name. For example, a Treasure at distance 10 (rank
            // 1) beats an unstarted catalog quest at distance 3 (rank 2). Two rank-0 rows at equal
            // distance order "A" before "B". The list is rebuilt and sorted fresh on each call.
            points.Sort((a, b) =>
            {
                int rank = ActionTargetRecommendationRankForCurrentState(a)
                    .CompareTo(ActionTargetRecommendationRankForCurrentState(b));
                if (rank != 0) return rank;

                int byDistance = Vector3
                    .DistanceSquared(a.Pos, Player.Position)
                    .CompareTo(Vector3.DistanceSquared(b.Pos, Player.Position));
                if (byDistance != 0) return byDistance;

                return string.Compare(a.Name, b.Name, System.StringComparison.Ordinal);
            });

            target = points[0];
            return true;
        }

        public bool IsRecommendedActionTarget(PointOfInterest poi, int filter = 0)
        {
            // Matching uses SameActionTarget: same kind and name within 2 units, or the same
            // remote slot for players.
            return TryGetRecommendedActionTarget(filter, out PointOfInterest recommended)
                && SameActionTarget(poi, recommended);
        }

        public string RecommendedActionSummary(int filter = 0)
        {
            // Returns "uit" when the filtered page has no rows.
            return TryGetRecommendedActionTarget(filter, out PointOfInterest poi)
                ? DescribePointOfInterest(poi)
                : "uit";
        }

        public string ActionTargetFilterChoiceLine(int filter = 0)
        {
            // Example output: "voertuig: 3 doelen - beste … - dichtbij …"; a single row reads "1
            // doel".
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            string filterLabel = ActionTargetFilterLabel(filter);
            List<PointOfInterest> targets = GetActionTargets(-1, filter);
            if (targets.Count == 0)
                return filterLabel + ": geen doelen";

            // The recommendation comes from the same non-empty list, so targets[0] is used only if
            // TryGetRecommendedActionTarget returns false.
            string bestLabel = TryGetRecommendedActionTarget(filter, out PointOfInterest best)
                ? DescribePointOfInterest(best)
                : DescribePointOfInterest(targets[0]);

            // Closest-to-you is the same proximity sort the rows below use,
            // so its row is always row 1.
            string nearestLabel = DescribePointOfInterest(targets[0]);
            // Exactly one target takes the singular " doel"; every other count takes " doelen".
            string countUnit = targets.Count == 1 ? " doel" : " doelen";

            return filterLabel + ": " + targets.Count + countUnit
                + " - beste " + bestLabel
                + " - dichtbij " + nearestLabel;
        }

        /// <summary>
        /// Produces the same content as ActionTargetFilterChoiceLine, but with compact descriptions
        /// and "|" separators.
        /// </summary>
        public string ActionTargetFilterCompactChoiceLine(int filter = 0)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            string filterLabel = ActionTargetFilterLabel(filter);
            List<PointOfInterest> targets = GetActionTargets(-1, filter);
            if (targets.Count == 0)
                return filterLabel + ": geen doelen";

            string bestLabel = TryGetRecommendedActionTarget(filter, out PointOfInterest best)
                ? DescribePointOfInterestCompact(best)
                : DescribePointOfInterestCompact(targets[0]);

            // Same proximity sort as the rows: row 1 is closest to you.
            string nearestLabel = DescribePointOfInterestCompact(targets[0]);
            string countUnit = targets.Count == 1 ? " doel" : " doelen";
            // Keep the wording in step with ActionTargetFilterChoiceLine so the two views read
            // alike.
            return filterLabel + ": " + targets.Count + countUnit
                + " | beste " + bestLabel
                + " | dichtbij " + nearestLabel;
        }

        /// <summary>
        /// Compact player-facing overview of all three action categories.
        /// This is intentionally separate from the active filter.
        /// </summary>
        public string ActionTargetCategoryOverviewLine()
        {
            string Part(int filter, string label)
            {
                // Each part rebuilds the filtered list for the count and again for the rows, then
                // shows the recommendation, falling back to the first row.
                int count = CountActionTargets(filter);
                var targets = GetActionTargets(-1, filter);
                PointOfInterest best;
                // An empty page reads "<label> 0: niets" rather than naming a target.
                if (targets.Count == 0)
                    return label + " 0: niets";
                best = TryGetRecommendedActionTarget(filter, out PointOfInterest recommended)
                    ? recommended
                    : targets[0];
                return label + " " + count + ": " + DescribePointOfInterestCompact(best);
            }

            // Filter 0 has no part here; only pages 1, 2 and 3 appear, in that order.
            return Part(1, "Actie") + " | " + Part(2, "Voert.") + " | " + Part(3, "Schat");
        }

        /// <summary>
        /// One-line player-facing status for the HUD/world pointer. It makes
        /// the difference between an actively followed target, a recommended
        /// pin that still has to be chosen, and a quest that has no beam target.
        /// </summary>
        public string ActionTargetPointerStatusLine(int filter = 0)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;

            // An active pin wins regardless of the filter; it is not checked against the page
            // here.
            if (TryGetActiveActionTarget(out PointOfInterest active))
                return "Ene pijl actief: " + ActiveActionDisplaySummary();

            if (TryGetRecommendedActionTarget(filter, out PointOfInterest recommended))
            {
                // A recommended quest that is active but has no beam target gets its own prefix,
                // so the player is not told a beam is ready.
                return (ActiveQuestWithoutTarget(recommended)
                    ? "Opdracht zonder pijl: "
                    : "Ene pijl klaar: kies Aanrader - ")
                    + DescribePointOfInterest(recommended);
            }

            // A narrow filter can be empty while the world still has goals
            // elsewhere. Saying that removes the "no beam / no target"
            // mystery without silently changing the filter for the player.
            if (filter != 0
                && TryGetRecommendedActionTarget(0, out PointOfInterest anywhere))
            {
                return (ActiveQuestWithoutTarget(anywhere)
                    ? "Opdracht zonder pijl: "
                    : "Ene pijl klaar: kies Alles - ")
                    + DescribePointOfInterest(anywhere);
            }

            // Reached only when no pin is active and even the "all" page is empty (or the filter
            // already was 0).
            return "Ene pijl wacht: start een spel, missie, voertuig of schat.";
        }

        /// <summary>
        /// Nearest target in the active filter, so the player knows which row
        /// is nearest without opening the whole list.
        /// </summary>
        public string ActionTargetNearestLine(int filter = 0)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            // Takes the first row in the order SortActionTargetsByDistance leaves the filtered
            // list.
            List<PointOfInterest> targets = GetActionTargets(-1, filter);
            if (targets.Count == 0)
                return "Dichtbij: geen doelen in dit filter";
            return "Dichtbij: " + DescribePointOfInterest(targets[0]);
        }

        /// <summary>
        /// One short plain-text sentence about what usually happens once that
        /// one target row is active and arrived.
        /// </summary>
        public string ActionTargetArrivalHint(PointOfInterest poi)
        {
            // A world attraction hint found by name wins over everything. After it come the quest
            // still to be chosen, then the active quest without a target, and only then the text
            // chosen by kind.
            string? attractionHint = WorldAttractionHint(poi.Name);
            if (attractionHint != null)
                return attractionHint;

            if (IsPendingQuestChoice(poi))
                return "Kies eerst deze opdracht; daarna zie je de echte volgende stap.";

            if (ActiveQuestWithoutTarget(poi))
                return "Volgende stap: " + QuestWithoutTargetLine(poi.Name) + ".";

            string label;
            switch (poi.Kind)
            {
                case PoiKind.MiniGame:
                    label = "speel het actieve spel";
                    break;
                case PoiKind.Quest:
                    label = "start of vervolg deze opdracht";
                    break;
                case PoiKind.Nature:
                    label = "bekijk wat hier leeft of gebeurt";
                    break;
                case PoiKind.Player:
                    label = "zoek je medespeler op";
                    break;
                case PoiKind.Vehicle:
                case PoiKind.Plane2:
                    label = "stap in of haal hem op";
                    break;
                case PoiKind.Treasure:
                    // A treasure whose name contains "eiland", in any case, is described as a
                    // place to explore rather than loot to take.
                    label = poi.Name.IndexOf("eiland", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? "verken de schatplek"
                        : "pak of open de schat";
                    break;
                case PoiKind.Goal:
                    label = "loop naar je markering";
                    break;
                case PoiKind.Home:
                    label = "keer veilig terug naar thuis";
                    break;
                default:
                    label = "kijk wat er te doen is";
                    break;
            }

            // Every kind-based hint shares the "Bij aankomst: " prefix and a closing period.
            return "Bij aankomst: " + label + ".";
        }

        /// <summary>
        /// Plain short reason for the list, without tech words but with a clear
        /// difference between active missions, new-quest choices and wandering
        /// animals.
        /// </summary>
        public string ActionTargetReasonLine(PointOfInterest poi)
        {
            // The quest-state checks run before the kind switch. A pending choice therefore reads
            // "nog niet gestart" even though its kind is Quest.
            if (IsPendingQuestChoice(poi))
                return "nog niet gestart";
            if (ActiveQuestWithoutTarget(poi))
                return "opdracht actief";
            switch (poi.Kind)
            {
                case PoiKind.MiniGame:
                    return "spel actief";
                case PoiKind.Quest:
                    return "opdracht actief";
                case PoiKind.Nature:
                    return "wereld ontdekken";
                case PoiKind.Player:
                    return "samen spelen";
                case PoiKind.Vehicle:
                case PoiKind.Plane2:
                    return "snel reizen";
                case PoiKind.Treasure:
                    return poi.Name.IndexOf("eiland", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? "schatplek"
                        : "buit dichtbij";
                case PoiKind.Goal:
                    return "eigen markering";
                case PoiKind.Home:
                    return "veilig thuis";
                default:
                    return "iets te doen";
            }
        }

        /// <summary>Compact player-facing action/type/result for a visible target row.</summary>
        public string ActionTargetListHintLine(PointOfInterest poi, int filter = 0)
        {
            // This overload recomputes the recommendation on every call. A caller labelling many
            // rows can compute it once and use the three-argument overload.
            return ActionTargetListHintLine(poi, filter,
                TryGetRecommendedActionTarget(filter, out PointOfInterest recommended)
                    ? recommended
                    : null);
        }

        /// <summary>
        /// recommended may be null, meaning there is no recommendation; it is only passed on to
        /// ActionTargetPriorityLabel.
        /// </summary>
        public string ActionTargetListHintLine(PointOfInterest poi, int filter, PointOfInterest? recommended)
        {
            string action;
            switch (poi.Kind)
            {
                case PoiKind.MiniGame:
                    action = "speel";
                    break;
                case PoiKind.Quest:
                    // For quest rows the pending choice is checked before the active quest without
                    // a target, in the same order as ActionTargetReasonLine.
                    action = IsPendingQuestChoice(poi)
                        ? "kies opdracht"
                        : ActiveQuestWithoutTarget(poi)
                        ? "bekijk stap"
                        : "volg doel";
                    break;
                case PoiKind.Nature:
                    action = "ga ontdekken";
                    break;
                case PoiKind.Player:
                    action = "zoek elkaar op";
                    break;
                case PoiKind.Vehicle:
                case PoiKind.Plane2:
                    action = "stap in";
                    break;
                case PoiKind.Treasure:
                    action = poi.Name.IndexOf("eiland", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? "verken"
                        : "pak schat";
                    break;
                case PoiKind.Goal:
                    action = "loop erheen";
                    break;
                case PoiKind.Home:
                    action = "keer terug";
                    break;
                default:
                    action = "ontdek";
                    break;
            }

            // The line reads priority, reason and action joined by " - ".
            return ActionTargetPriorityLabel(poi, recommended)
                + " - " + ActionTargetReasonLine(poi)
                + " - " + action;
        }

        private static string ActionTargetFilterLabel(int filter)
        {
            // Filters 1 to 3 have their own labels; 0 and any other number read "alles".
            switch (filter)
            {
                case 1: return "opdrachten & actie";
                case 2: return "voertuig";
                case 3: return "schat";
                default: return "alles";
            }
        }

        public string ActionTargetHeaderLine(int filter = 0)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            // The active pin is described first and is not checked against the filter.
            if (TryGetActiveActionTarget(out PointOfInterest active))
                return "Actieve pijl: " + ActiveActionDisplaySummary();
            // Unlike ActionTargetPointerStatusLine, this does not fall back to filter 0 when the
            // page is empty.
            if (!TryGetRecommendedActionTarget(filter, out PointOfInterest recommended))
                return "Geen pijl gekozen - geen doelen in dit filter";

            return (ActiveQuestWithoutTarget(recommended)
                ? "Actieve opdracht: "
                : "Geen pijl gekozen - aanrader: ")
                + DescribePointOfInterest(recommended);
        }

        public string ActionTargetNextStepLine(int filter = 0)
        {
            filter = filter >= 0 && filter <= 3 ? filter : 0;
            if (TryGetActiveActionTarget(out PointOfInterest active))
            {
                // An active pin outside the current page steers the player to the Actief or Alles
                // page instead of the row list.
                return ActionTargetMatchesFilter(active, filter)
                    ? "Tip: volg deze ene pijl; kies een rij om hem te verplaatsen."
                    : "Tip: actieve pijl staat buiten dit filter; kies Actief of Alles.";
            }

            if (TryGetRecommendedActionTarget(filter, out PointOfInterest recommended))
            {
                return ActiveQuestWithoutTarget(recommended)
                    ? "Tip: bekijk de opdrachtstap; hiervoor is nu geen pijl."
                    : "Tip: kies Aanrader of een rij; de HUD houdt een pijl.";
            }

            // CountActionTargets(0) rebuilds the whole list. The hint to switch pages shows only
            // when a narrow page is empty but the world has targets.
            if (filter != 0 && CountActionTargets(0) > 0)
                return "Tip: geen doelen in dit filter; kies Alles of [ ].";
            return "Tip: start Sterren, Blaadjes, Race of Bouwen voor nieuwe actie.";
        }

        private static bool SameActionTarget(PointOfInterest a, PointOfInterest b)
        {
            // Rows of different kinds never match, even at the same spot.
            if (a.Kind != b.Kind) return false;
            // Two remote players both use PoiKind.Player; when both carry a
            // slot, compare the slots. Otherwise fall back to name+position.
            if (a.Kind == PoiKind.Player && a.RemoteSlot > 0 && b.RemoteSlot > 0)
                return a.RemoteSlot == b.RemoteSlot;
            // Otherwise names must match exactly and positions must lie under 2 units apart
            // (squared distance under 4). Small position changes between two list builds still
            // count as the same target.
            if (a.Name != b.Name) return false;
            return Vector3.DistanceSquared(a.Pos, b.Pos) < 4f;
        }

        private bool TryGetFollowedVehicleActionTarget(out PointOfInterest target)
        {
            target = default;
            // With no position for the followed vehicle index, the method returns false before any
            // name is chosen.
            Vector3? followedPos = VehiclePosByIndex(WaypointFollowVehicle);
            if (!followedPos.HasValue) return false;

            // Only indices 0 to 5 have a name. Any other index returns false even when a position
            // was found.
            string? name = WaypointFollowVehicle switch
            {
                0 => "Helikopter",
                1 => "Raket",
                2 => "Luchtballon",
                3 => "Boot",
                4 => "Treintje",
                5 => "Vliegtuig",
                _ => null
            };
            if (name == null) return false;

            target = new PointOfInterest(name, followedPos.Value, PoiKind.Vehicle);
            return true;
        }

        public bool TryGetActiveActionTarget(out PointOfInterest target)
        {
            target = default;
            // Without a Waypoint there is no active target. With one, the method always returns
            // true. It yields a followed vehicle if there is one, else the row nearest the pin
            // within 2 units, else a Goal row named "Doel" at the pin.
            if (!Waypoint.HasValue) return false;
            if (TryGetFollowedVehicleActionTarget(out target))
                return true;

            // Marks rows that the current follow flags track live. This is used only to break
            // exact distance ties.
            bool IsLiveFollowTarget(PointOfInterest poi)
            {
                return (WaypointFollowMiniGameTarget && poi.Kind == PoiKind.MiniGame)
                    || (WaypointFollowQuestTarget && poi.Kind == PoiKind.Quest)
                    || (WaypointFollowAlbumTreasure && poi.Kind == PoiKind.Treasure && poi.Name == "Verzamel-schat")
                    || (WaypointFollowVehicle >= 0 && poi.Kind == PoiKind.Vehicle)
                    || (WaypointFollowRemoteSlot > 0 && poi.Kind == PoiKind.Player
                        && poi.RemoteSlot == WaypointFollowRemoteSlot);
            }

            Vector3 pinned = Waypoint.Value;
            var points = GetActionTargets(-1);
            // best starts at 4, the squared 2-unit radius. The first candidate is accepted at d <=
            // 4, and each later one must be nearer by more than 0.0001.
            float best = 4f;
            bool found = false;
            foreach (PointOfInterest poi in points)
            {
                float d = Vector3.DistanceSquared(pinned, poi.Pos);
                bool better = !found ? d <= best : d < best - 0.0001f;
                // On an exact tie, prefer a live follow target over a static row.
                bool exactLiveMatch = found
                    && System.MathF.Abs(d - best) <= 0.0001f
                    && IsLiveFollowTarget(poi)
                    && !IsLiveFollowTarget(target);
                // Example: rows A then B both at d 1.0. B replaces A only if B is a live follow
                // target and A is not. Had B been at d 0.5, it would replace A outright.
                if (better || exactLiveMatch)
                {
                    best = d;
                    target = poi;
                    found = true;
                }
            }

            // No row lies near the pin, so a bare Goal row stands for the pin's position.
            if (!found)
                target = new PointOfInterest("Doel", pinned, PoiKind.Goal);
            return true;
        }

        public bool FocusActiveActionTargetInGames(int pageSize = 6, bool updateMessage = true,
            bool preserveCurrentFilter = false)
        {
            if (!TryGetActiveActionTarget(out PointOfInterest active))
            {
                if (updateMessage) LastCraft = "Geen actieve pijl om te tonen.";
                return false;
            }

            // With preserveCurrentFilter, the current page is kept while it still shows the active
            // target. Otherwise the page is the one FilterForActionTarget gives for its kind,
            // which always shows it.
            int currentFilter = GamesFilter >= 0 && GamesFilter <= 3 ? GamesFilter : 0;
            int filter = preserveCurrentFilter && ActionTargetMatchesFilter(active, currentFilter)
                ? currentFilter
                : FilterForActionTarget(active);
            var points = GetGamesActionTargets(-1, filter);
            // GetGamesActionTargets moves an active row that passes the filter to the front. So in
            // an unchanged world state a found index is 0, giving page 0.
            int index = points.FindIndex(poi => SameActionTarget(poi, active));
            // If the row is missing from that page, the "all" page is tried. If it is missing
            // there too, focus falls to row 0.
            if (index < 0)
            {
                filter = 0;
                points = GetGamesActionTargets(-1, filter);
                index = points.FindIndex(poi => SameActionTarget(poi, active));
            }
            if (index < 0) index = 0;

            GamesFilter = filter;
            // The page is index divided by a page size of at least 1. For example, index 13 with
            // pageSize 6 gives page 2.
            GamesPage = System.Math.Max(0, index / System.Math.Max(1, pageSize));
            GamesDirty = true;
            if (updateMessage) LastCraft = "Actieve pijl opgezocht in Spelletjes & doelen.";
            return true;
        }

        public bool FocusRecommendedActionTargetInGames(int pageSize = 6, bool updateMessage = true)
        {
            int requestedFilter = GamesFilter >= 0 && GamesFilter <= 3 ? GamesFilter : 0;
            // An empty recommendation on a narrow page falls back to filter 0, and the view
            // switches to that page.
            if (!TryGetRecommendedActionTarget(requestedFilter, out PointOfInterest recommended))
            {
                if (requestedFilter != 0
                    && TryGetRecommendedActionTarget(0, out recommended))
                {
                    requestedFilter = 0;
                }
                else
                {
                    if (updateMessage) LastCraft = "Geen aanrader om te tonen.";
                    return false;
                }
            }

            // The row is looked up in promoted page order. When an active target passing this
            // filter exists, it holds row 0, so the recommendation can land on a later page.
            var points = GetGamesActionTargets(-1, requestedFilter);
            int index = points.FindIndex(poi => SameActionTarget(poi, recommended));
            // If the recommendation is not found, only the message changes; the filter and page
            // stay as they were.
            if (index < 0)
            {
                if (updateMessage) LastCraft = "Aanrader niet zichtbaar in dit filter.";
                return false;
            }

            GamesFilter = requestedFilter;
            GamesPage = System.Math.Max(0, index / System.Math.Max(1, pageSize));
            GamesDirty = true;
            if (updateMessage) LastCraft = "Aanrader opgezocht in Spelletjes & doelen.";
            return true;
        }

        public bool SelectGamesFilter(int filter, int pageSize = 6)
        {
            ClearGamesChoiceFailure();
            pageSize = System.Math.Max(1, pageSize);
            // Clamped, unlike the other methods: 7 becomes 3 and -2 becomes 0.
            GamesFilter = System.Math.Clamp(filter, 0, 3);

            var points = GetGamesActionTargets(-1, GamesFilter);
            // The page resets to 0 and the view is marked dirty even when the new page turns out
            // empty.
            GamesPage = 0;
            GamesDirty = true;

            if (points.Count == 0)
            {
                LastCraft = "Actiefilter: " + ActionTargetFilterLabel(GamesFilter) + " (geen doelen).";
                return false;
            }

            // Focus follows the precedence of GetGamesActionTargets: the active target if it
            // passes this page, else the recommendation. A row that is not found leaves focus on
            // row 0.
            int focusIndex = 0;
            if (TryGetActiveActionTarget(out PointOfInterest active)
                && ActionTargetMatchesFilter(active, GamesFilter))
            {
                int activeIndex = points.FindIndex(poi => SameActionTarget(poi, active));
                if (activeIndex >= 0)
                    focusIndex = activeIndex;
            }
            else if (TryGetRecommendedActionTarget(GamesFilter, out PointOfInterest recommended))
            {
                int recommendedIndex = points.FindIndex(poi => SameActionTarget(poi, recommended));
                if (recommendedIndex >= 0)
                    focusIndex = recommendedIndex;
            }

            // pageSize was already raised to at least 1, so focusIndex 8 with pageSize 6 gives
            // page 1.
            GamesPage = System.Math.Max(0, focusIndex / pageSize);
            LastCraft = "Actiefilter: " + ActionTargetFilterLabel(GamesFilter) + ".";
            return true;
        }

        public bool CycleGamesFilter(int direction, int pageSize = 6)
        {
            ClearGamesChoiceFailure();
            // A direction of 0 is a no-op.
            if (direction == 0)
                return false;

            int current = GamesFilter >= 0 && GamesFilter <= 3 ? GamesFilter : 0;
            // Normalize to -1/+1, then wrap around the four filters.
            int step = direction < 0 ? -1 : 1;
            // Adding 4 keeps the sum non-negative before the modulo, so 0 with -1 gives 3 and 3
            // with +1 gives 0.
            int next = (current + step + 4) % 4;
            return SelectGamesFilter(next, pageSize);
        }

        public void OpenGames(bool focusActive = true, int pageSize = 6)
        {
            ClearGamesChoiceFailure();
            GamesOpen = true;
            // With focusActive false, the || short-circuits: the recommendation is not focused and
            // only GamesDirty is set. With focusActive true and no active pin, the recommendation
            // is focused, and GamesDirty is set here only if that fails.
            if (focusActive && TryGetActiveActionTarget(out _))
                FocusActiveActionTargetInGames(pageSize, updateMessage: true);
            else if (!focusActive || !FocusRecommendedActionTargetInGames(pageSize, updateMessage: false))
                GamesDirty = true;
            // This message replaces whatever the focus call above wrote.
            LastCraft = "Spelletjes & doelen geopend.";
        }

        public void OpenGamesFromPause(int pausePage, bool focusActive = true, int pageSize = 6)
        {
            OpenGames(focusActive, pageSize);
            // The return page is recorded after opening and kept within pause pages 0 to 4.
            _gamesReturnPausePage = System.Math.Clamp(pausePage, 0, 4);
        }

        public void ToggleGames()
        {
            // An open view is closed and marked dirty. A closed one opens through OpenGames with
            // its defaults: focus on the active pin and page size 6.
            if (GamesOpen)
            {
                GamesOpen = false;
                GamesDirty = true;
                LastCraft = "Spelletjes & doelen gesloten.";
                return;
            }

            OpenGames();
        }

        public bool ChooseNearestActionTarget(int filter = 0)
        {
            // The filter is normalized inside GetActionTargets, and the first filtered row in
            // sorted order is chosen.
            var points = GetActionTargets(-1, filter);
            if (points.Count == 0)
            {
                LastCraft = filter == 0 ? "Geen actie gevonden." : "Geen actie in dit filter gevonden.";
                return false;
            }
            return ChoosePointOfInterest(points[0]);
        }

        public bool ChooseNearestActionTargetInGames(int pageSize = 6)
        {
            // The snapshot is taken before ChoosePointOfInterest runs, so its first row is the row
            // ChooseNearestActionTarget picks.
            int filter = GamesFilter >= 0 && GamesFilter <= 3 ? GamesFilter : 0;
            // Capture the row that will be chosen, for the feedback below.
            var targetsBeforeChoice = GetActionTargets(-1, filter);

            // On failure ChooseNearestActionTarget has already set LastCraft;
            // RecordGamesChoiceFailure supplies the return value.
            if (!ChooseNearestActionTarget(filter))
                return RecordGamesChoiceFailure();

            ClearGamesChoiceFailure();
            // preserveCurrentFilter keeps the player's page when the new pin shows on it.
            FocusActiveActionTargetInGames(pageSize, updateMessage: false, preserveCurrentFilter: true);
            GamesDirty = true;
            // Naming the snapshot row keeps the feedback tied to the picked row even if choosing
            // changes the list.
            LastCraft = ActionChoiceFeedback(targetsBeforeChoice[0], "Dichtbij gekozen: ");
            return true;
        }

        public bool ChooseRecommendedActionTargetInGames(int pageSize = 6)
        {
            int filter = GamesFilter >= 0 && GamesFilter <= 3 ? GamesFilter : 0;
            // Unlike FocusRecommendedActionTargetInGames, an empty page does not fall back to
            // filter 0 here.
            if (!TryGetRecommendedActionTarget(filter, out PointOfInterest poi))
            {
                LastCraft = filter == 0 ? "Geen aanrader gevonden." : "Geen aanrader in dit filter gevonden.";
                return RecordGamesChoiceFailure();
            }

            if (!ChoosePointOfInterest(poi))
                return RecordGamesChoiceFailure();

            ClearGamesChoiceFailure();
            // Keep the choice visible until the player leaves the page.
            GamesOpen = true;
            FocusActiveActionTargetInGames(pageSize, updateMessage: false, preserveCurrentFilter: true);
            GamesDirty = true;
            LastCraft = ActionChoiceFeedback(poi, "Aanrader gekozen: ");
            return true;
        }

        public bool ChoosePointOfInterestInGames(PointOfInterest poi, int pageSize = 6)
        {
            // The current page is used if valid, otherwise the row's own page.
            int previousFilter = GamesFilter >= 0 && GamesFilter <= 3
                ? GamesFilter
                : FilterForActionTarget(poi);
            if (!ChoosePointOfInterest(poi))
                return RecordGamesChoiceFailure();

            // The page is kept only if the chosen row shows on it. Otherwise GamesFilter is left
            // as is, and the focus call below picks the page from the active target's kind.
            if (ActionTargetMatchesFilter(poi, previousFilter))
                GamesFilter = previousFilter;

            ClearGamesChoiceFailure();
            // Keep the games view open and focus the chosen row.
            GamesOpen = true;

            FocusActiveActionTargetInGames(pageSize, updateMessage: false, preserveCurrentFilter: true);
            GamesDirty = true;
            LastCraft = ActionChoiceFeedback(poi, "Ene pijl gekozen: ");
            return true;
        }

        private string ActionChoiceFeedback(PointOfInterest poi, string prefix)
        {
            // For anything but an active quest without a target, the feedback describes the active
            // target through ActiveActionDisplaySummary rather than poi's own name.
            if (!ActiveQuestWithoutTarget(poi))
                return prefix + ActiveActionDisplaySummary() + ".";

            // A chosen quest without a target explains its next step instead.
            return "Opdracht gekozen: " + poi.Name + ". "
                + QuestWithoutTargetLine(poi.Name)
                + "; bekijk Mijn opdrachten.";
        }
    }
}
