/*
 * Keeps one world-space arrow (Waypoint plus a set of follow fields) pointed at a chosen point of
 * interest, and keeps the paged target list on the TV in step with that choice. Every pick goes
 * through ChoosePointOfInterest. It passes mini-game venues and named quests to their own
 * followers. For other kinds it resets all follow state, then either sets Waypoint directly or
 * calls ChooseAdventure with a numeric code. Helpers sort targets and format distance, compass
 * direction, ETA and priority labels from the current Player.Position. The adventure-book and
 * quest shortcut methods map slot numbers onto these choices and onto panel open/dirty flags.
 * Results for the player are written to LastCraft.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // ---------- Pijlwissel-helpers ------------------------------------------

    /// <summary>Chooses the actual row shown on the current TV page. Index is
    /// zero-based for keyboard shortcuts 1-N.</summary>
    public bool ChooseVisibleActionTargetInGames(int visibleIndex, int pageSize = 6)
    {
        // pageSize is forced to at least 1 so the page arithmetic below never divides by zero.
        // visibleIndex must then lie in 0..pageSize-1, so key 7 on a 6-row page is rejected.
        pageSize = Math.Max(1, pageSize);
        if (visibleIndex < 0 || visibleIndex >= pageSize)
        {
            LastCraft = "Kies een zichtbaar doel met 1-" + pageSize + ".";
            return RecordGamesChoiceFailure();
        }

        // Filters outside 0..3 fall back to 0. CycleGamesPage and CycleActionTarget apply the same
        // rule.
        int filter = GamesFilter is >= 0 and <= 3 ? GamesFilter : 0;
        var targets = GetGamesActionTargets(-1, filter);
        // Ceiling division with a floor of one page. 13 targets at pageSize 6 give (13+5)/6 = 3
        // pages. An empty list still gives 1 page, so the clamp's upper bound is 0 and never -1.
        int pageCount = Math.Max(1, (targets.Count + pageSize - 1) / pageSize);
        // The clamped page is written back, so a stale page left from a longer list is corrected
        // before it is used as an index base.
        GamesPage = Math.Clamp(GamesPage, 0, pageCount - 1);
        // With 13 targets on page 2, visible index 0 maps to row 12, the last row. Visible index 1
        // maps to 13, which fails the count check below and reports key 2.
        int actualIndex = GamesPage * pageSize + visibleIndex;
        if (actualIndex < 0 || actualIndex >= targets.Count)
        {
            LastCraft = "Geen doel op toets " + (visibleIndex + 1) + ".";
            return RecordGamesChoiceFailure();
        }

        // pageSize is passed on so the chosen row's page can be kept in view.
        return ChoosePointOfInterestInGames(targets[actualIndex], pageSize);
    }

    /// <summary>B/N pages through the complete current list, stopping at the
    /// first and last page without changing the selected route.</summary>
    public bool CycleGamesPage(int direction, int pageSize = 6)
    {
        // A zero direction leaves the page, the dirty flag and the message untouched.
        if (direction == 0) return false;
        pageSize = Math.Max(1, pageSize);
        int cat = GamesFilter is >= 0 and <= 3 ? GamesFilter : 0;
        // Only the count is needed here. Page count uses the same ceiling rule as in
        // ChooseVisibleActionTargetInGames.
        int count = CountActionTargets(cat);
        int pageCount = Math.Max(1, (count + pageSize - 1) / pageSize);
        int before = Math.Clamp(GamesPage, 0, pageCount - 1);
        // Only the sign of direction counts, so any magnitude moves exactly one page.
        int step = direction < 0 ? -1 : 1;
        // Paging stops at the ends instead of wrapping. Pressing forward on the last page leaves
        // next equal to before, so the method returns false but still rewrites the message and
        // marks the list dirty.
        int next = Math.Clamp(before + step, 0, pageCount - 1);
        GamesPage = next;
        GamesDirty = true;
        LastCraft = "Actielijst: pagina " + (next + 1) + "/" + pageCount + ".";
        return next != before;
    }

    public bool ClearActionTargetInGames()
    {
        ClearGamesChoiceFailure();
        // The result is read before the fields are reset, because whether a target is active
        // depends on Waypoint and the follow fields.
        bool had = TryGetActiveActionTarget(out _);
        // Every follow field goes back to its "none" value (-1 for indexes, false for flags), so
        // no follow mode is left to re-aim the cleared arrow.
        Waypoint = null;
        WaypointFollowAlbumTreasure = false;
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowRemoteSlot = -1;
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        // The list is opened so the player can pick a new row straight away.
        GamesOpen = true;
        GamesDirty = true;
        LastCraft = had ? "Pijl uit. Kies een rij of Aanrader." : "Geen pijl actief. Kies een rij of Aanrader.";
        return had;
    }

    public string ActiveArrowLabel
    {
        get
        {
            // Order of precedence: figure target name, then album treasure by index
            // (bounds-checked against Treasures), then the active action target's name, then "uit"
            // when there is no waypoint.
            if (HasFigureTarget) return FigureTargetName;
            if (WaypointFollowAlbumTreasure && WaypointFollowAlbumTreasureIndex >= 0 && WaypointFollowAlbumTreasureIndex < Treasures.Length)
                return Treasures[WaypointFollowAlbumTreasureIndex].Name;
            if (TryGetActiveActionTarget(out var active) && !string.IsNullOrWhiteSpace(active.Name))
            {
                // The generic name "Doel" is shown as the own-marker label. Other names are
                // trimmed, and names longer than 18 characters are cut to 17 plus an ellipsis, so
                // a 20-character name shows as 18.
                string label = active.Name == "Doel" ? "eigen markering" : active.Name.Trim();
                if (label.Length > 18) label = label[..17] + "…";
                return label;
            }
            if (!Waypoint.HasValue) return "uit";
            // A Waypoint that matches no known target still gets the own-marker label.
            return "eigen markering";
        }
    }

    public void CycleArrowTargetSimple()
    {
        // Uses the defaults: filter 0, one step forward. If there are no targets or the choice is
        // refused, the arrow is cleared and that clear's message is overwritten.
        if (!CycleActionTarget())
        {
            ClearActionTargetInGames();
            LastCraft = "🧭 Pijl uit.";
            return;
        }
        // Some successful choices leave Waypoint null (for example a running mini-game without a
        // target), so the pointing message is only written when a waypoint exists.
        if (Waypoint.HasValue) LastCraft = "🧭 Pijl wijst nu naar: " + ActiveArrowLabel;
    }

    public bool CycleActionTarget(int filter = 0, int direction = 1, int pageSize = 6)
    {
        filter = filter is >= 0 and <= 3 ? filter : 0;
        var targets = GetActionTargets(-1, filter);
        if (targets.Count == 0)
        {
            LastCraft = filter == 0 ? "Geen actie gevonden om te wisselen." : "Geen actie in dit filter gevonden om te wisselen.";
            return false;
        }

        PointOfInterest next;
        if (TryGetActiveActionTarget(out var active))
        {
            int index = 0;
            // If the active target is not in the current list, index stays 0 and the first target
            // is used. Going backwards from row 0 gives -1 % n = -1 in C#, and adding n turns it
            // into the last row.
            int before = targets.FindIndex(poi => SameActionTarget(poi, active));
            if (before >= 0)
            {
                int step = direction < 0 ? -1 : 1;
                index = (before + step) % targets.Count;
                if (index < 0) index += targets.Count;
            }
            next = targets[index];
        }
        else
        {
            // With no active target, the recommended target is preferred and the list head is the
            // fallback.
            next = TryGetRecommendedActionTarget(filter, out var recommended) ? recommended : targets[0];
        }

        // If the choice fails (for example a disconnected player), GamesFilter and the TV page are
        // left unchanged.
        if (!ChoosePointOfInterest(next)) return false;
        GamesFilter = filter;
        // Keep the TV on the page for the chosen target so the arrow and choice
        // are visually aligned. Page 0 follows the exact active/recommended row;
        // category/nearby pages preserve normal page B/N exploration.
        FocusActiveActionTargetInGames(pageSize, false, true);
        GamesDirty = true;
        LastCraft = ActionChoiceFeedback(next, "Ene pijl gewisseld: ");
        return true;
    }

    void SortPointsByDistance(List<PointOfInterest> list)
     {
        // Squared distance orders the same as true distance without a square root. The order
        // depends on the player's position at the moment of the call.
        list.Sort((a, b) => Vector3.DistanceSquared(a.Pos, Player.Position).CompareTo(Vector3.DistanceSquared(b.Pos, Player.Position)));
    }

    static bool IsQuestCatalogTitle(string title)
    {
        // Linear scan with exact, case-sensitive string equality.
        foreach (QuestCatalogEntry e in QuestCatalog)
            if (e.Title == title) return true;
        return false;
    }

    public bool IsPendingQuestChoice(PointOfInterest poi)
        => poi.Kind == PoiKind.Quest && IsQuestCatalogTitle(poi.Name) && !HasActiveQuest(poi.Name);

    public bool IsQuestStartLocation(PointOfInterest poi)
        => ActiveQuestWithoutTarget(poi);

    bool ActiveQuestWithoutTarget(PointOfInterest poi)
        => poi.Kind == PoiKind.Quest && HasActiveQuest(poi.Name)
            && !QuestTargetForActive(poi.Name).HasValue;
    /// <summary>
    /// Titles that need a place in the world. This separates "waiting for a target" from "doable
    /// anywhere" in the ETA and description texts.
    /// </summary>
    static bool QuestNeedsPhysicalTarget(string title) => title is
        "Volg de glittersporen" or "Red het diertje uit de grot" or "Vind de verstopte schatkist"
        or "Vind de regenboog-bloem" or "Vang 5 vlinders" or "Slaap 3 nachten" or "Plant 5 boompjes"
        or "Verzamel 4 bloem-kleuren" or "Tem 1 dier" or "Vis 1 keer" or "Tem 3 verschillende dieren"
        or "Verzamel alle 4 edelstenen" or "Vang een vallende ster";
    static string QuestWithoutTargetLine(string title) => title switch
    {
        "Volg de glittersporen" => "Ga aan land; spoor herstelt",
        "Vang een vallende ster" => "Zoek vrij land; daar verschijnt de volgende ster",
        "Tem 1 dier" or "Tem 3 verschillende dieren" => "Zoek een ongetemd dier",
        "Vang 5 vlinders" => "Zoek vlinders",
        "Vis 1 keer" => "Zoek water om te vissen",
        "Plant 5 boompjes" => "Zoek vrije grond",
        _ => QuestNeedsPhysicalTarget(title) ? "Doel tijdelijk niet beschikbaar" : "Overal te doen",
    };

    void SortActionTargetsByDistance(List<PointOfInterest> list)
     {
        list.Sort((a, b) =>{
            // Rank 0 is an active quest without a target, rank 1 a pending quest choice, rank 2
            // everything else. Rank decides first, and distance only breaks ties within a rank.
            int aq = ActiveQuestWithoutTarget(a) ? 0 : (IsPendingQuestChoice(a) ? 1 : 2);
            int bq = ActiveQuestWithoutTarget(b) ? 0 : (IsPendingQuestChoice(b) ? 1 : 2);
            if (aq != bq) return aq.CompareTo(bq);
            return Vector3.DistanceSquared(a.Pos, Player.Position).CompareTo(Vector3.DistanceSquared(b.Pos, Player.Position));
        });
    }

    public string DirectionTo(Vector3 pos)
     {
        Vector3 d = pos - Player.Position;
        // Only horizontal distance (X,Z) counts, so a point less than 1 m away sideways reads as
        // "hier" whatever the height difference.
        if (MathF.Sqrt(d.X * d.X + d.Z * d.Z) < 1f) return "hier";
        // Atan2 is split into 45° sectors and rounded, and +8 then %8 maps negative sectors into
        // 0..7. d=(0,0,5) gives π/2, sector 2, "Z". d=(-3,0,-3) gives -3π/4, sector -3, then 5,
        // "NW". So +X is east and +Z is south.
        int step = ((int)MathF.Round(MathF.Atan2(d.Z, d.X) / (MathF.PI / 4f)) + 8) % 8;
        return step switch{0 => "O", 1 => "ZO", 2 => "Z", 3 => "ZW", 4 => "W", 5 => "NW", 6 => "N", _ => "NO" };
    }

    /// <summary>
    /// Rounded 3D distance, never below 0.
    /// </summary>
    public int ActionTargetDistanceMeters(PointOfInterest poi) => Math.Max(0, (int)MathF.Round(Vector3.Distance(Player.Position, poi.Pos)));

    public string ActionTargetEtaLine(PointOfInterest poi)
     {
        if (IsPendingQuestChoice(poi)) return "eerst kiezen";
        if (ActiveQuestWithoutTarget(poi)) return QuestNeedsPhysicalTarget(poi.Name) ? "doel afwachten" : "geen reisafstand";
        int meters = ActionTargetDistanceMeters(poi);
        // Ene loopt ongeveer 4 m/sec.
        if (meters <= 12) return "nu dichtbij";
        // At 4 m/s, 100 m gives 25 sec. 13 m gives 3, which is raised to the 5-second floor. 260 m
        // gives 65 sec, which fails the under-60 check and is rounded up to 2 min.
        int seconds = Math.Max(5, (int)MathF.Round(meters / 4f));
        if (seconds < 60) return "ca. " + seconds + " sec";
        int minutes = Math.Max(1, (int)MathF.Ceiling(seconds / 60f));
        return "ca. " + minutes + " min";
    }

    public string ActionTargetPriorityLabel(PointOfInterest poi, int filter = 0)
        => ActionTargetPriorityLabel(poi, TryGetRecommendedActionTarget(filter, out var best) ? best : null);

    string ActionTargetPriorityLabel(PointOfInterest poi, PointOfInterest? recommended)
    {
        // Checks run in precedence order: chosen, active quest, recommended, pending choice, then
        // distance bands, then kind. Rows between 41 and 159 m fall through to the kind label, so
        // a vehicle 100 m away shows "Rit".
        if (IsActiveActionTarget(poi)) return "Gekozen";
        if (ActiveQuestWithoutTarget(poi)) return "Actief";
        if (recommended.HasValue && SameActionTarget(poi, recommended.Value)) return "Aanrader";
        if (IsPendingQuestChoice(poi)) return "Kies";
        int meters = ActionTargetDistanceMeters(poi);
        if (meters <= 12) return "Nu doen";
        if (meters <= 40) return "Dichtbij";
        if (meters >= 160) return "Verderop";
        return poi.Kind switch {
            PoiKind.MiniGame or PoiKind.Quest or PoiKind.Nature => "Actie",
            PoiKind.Vehicle or PoiKind.Plane2 => "Rit",
            PoiKind.Treasure or PoiKind.Goal => "Schat",
            PoiKind.Home => "Thuis",
            _ => "Doel" };
    }

    public string DescribePointOfInterest(PointOfInterest poi)
    {
        // Quest states replace the distance and direction text, because such rows have no useful
        // travel distance.
        if (IsPendingQuestChoice(poi)) return poi.Name + " - eerst kiezen";
        if (ActiveQuestWithoutTarget(poi)) return poi.Name + " - " + QuestWithoutTargetLine(poi.Name);
        int meters = ActionTargetDistanceMeters(poi);
        return poi.Name + " - " + meters + "m " + DirectionTo(poi.Pos);
    }

    string DescribePointOfInterestCompact(PointOfInterest poi)
    {
        // Same cases as DescribePointOfInterest, shortened with parentheses and no dash separator.
        if (IsPendingQuestChoice(poi)) return poi.Name + " (kies)";
        if (ActiveQuestWithoutTarget(poi)) return poi.Name + " (" + QuestWithoutTargetLine(poi.Name) + ")";
        int meters = ActionTargetDistanceMeters(poi);
        return poi.Name + " " + meters + "m " + DirectionTo(poi.Pos);
    }

    /// Short location line for compact panels. Unlike DescribePointOfInterestCompact,
    /// this does not repeat the title before the distance.
    public string ActionTargetLocationLine(PointOfInterest poi)
    {
        // Returns the quest state or "meters + direction" without the title.
        if (IsPendingQuestChoice(poi)) return "EERST KIEZEN";
        if (ActiveQuestWithoutTarget(poi)) return QuestWithoutTargetLine(poi.Name);
        return ActionTargetDistanceMeters(poi) + " m " + DirectionTo(poi.Pos);
    }

    /// Ene punt is actief als de pijl precies daar wijst of als het gevolgde vervoer daar is.
    public bool IsActiveActionTarget(PointOfInterest poi)
    {
        // While a vehicle is followed, matching goes by target identity, because the waypoint
        // moves with the vehicle. Otherwise a row matches when it lies within 2 m (squared
        // distance 4) of the Waypoint.
        if (Waypoint.HasValue && TryGetFollowedVehicleActionTarget(out var active))
            return SameActionTarget(poi, active);
        return Waypoint.HasValue && Vector3.DistanceSquared(Waypoint.Value, poi.Pos) < 4f;
    }

    /// Korte markering voor een rij in Ene pijl wijst naar.
    public string ActiveActionPrefix(PointOfInterest poi)
    {
        if (!IsActiveActionTarget(poi))
            return "";
        // "live" requires the follow flag that matches the row's kind. For players, the followed
        // slot must be positive and equal to the row's RemoteSlot.
        bool followsObject = (WaypointFollowMiniGameTarget && poi.Kind == PoiKind.MiniGame)
                            || (WaypointFollowQuestTarget && poi.Kind == PoiKind.Quest)
                            || (WaypointFollowAlbumTreasure && poi.Kind == PoiKind.Treasure && poi.Name == "Verzamel-schat")
                            || (WaypointFollowVehicle >= 0 && poi.Kind == PoiKind.Vehicle)
                            || (WaypointFollowRemoteSlot > 0 && poi.Kind == PoiKind.Player && poi.RemoteSlot == WaypointFollowRemoteSlot);
        return followsObject ? "Actief live: " : "Actief: ";
    }

    public string DescribeActionTarget(PointOfInterest poi) => ActiveActionPrefix(poi) + DescribePointOfInterest(poi);

    public string NearbyPointsSummary(int maxCount)
    {
        List<PointOfInterest> pois = GetNearestPointsOfInterest(maxCount);
        // An empty result returns a fixed text. Otherwise the entries are joined with a spaced bar
        // separator.
        if (pois.Count == 0) return "Geen doelen gevonden";
        string summary = "";
        for (int i = 0; i < pois.Count; i++)
        {
            if (i > 0) summary += "  |  ";
            summary += DescribePointOfInterest(pois[i]);
        }
        return summary;
    }

    public string NearbyActionSummary(int maxCount)
    {
        List<PointOfInterest> pois = GetActionTargets(maxCount);
        // Same joining as NearbyPointsSummary, but each entry also carries its active prefix.
        if (pois.Count == 0) return "Geen actie gevonden";
        string summary = "";
        for (int i = 0; i < pois.Count; i++)
        {
            if (i > 0) summary += "  |  ";
            summary += DescribeActionTarget(pois[i]);
        }
        return summary;
    }

    public string ActiveActionSummary()
     {
        if (!TryGetActiveActionTarget(out PointOfInterest active)) return "uit";
        return DescribePointOfInterest(active);
    }

    /// Ene enkele HUD-regel mag die eenmalige "Actief live" niet herhalen;
    /// de Ene-kaart toont dat veld zelf al rechtstreeks.
    public string ActiveActionDisplaySummary()
     {
        if (!TryGetActiveActionTarget(out PointOfInterest active)) return "uit";
        // The long "Actief live" prefix is shortened to "live - ", and the plain "Actief" prefix
        // is dropped.
        return (ActiveActionPrefix(active) == "Actief live: " ? "live - " : "")
            + DescribePointOfInterest(active);
    }

    /// Nearest living vehicle to a world point, or -1 when none is close.
    int VehicleIndexNear(Vector3 pos)
    {
        int found = -1;
        float best = 4f;
        // Checks vehicle slots 0..5. Only a vehicle within 2 m (squared distance under 4)
        // qualifies. Because the comparison is strict, ties keep the lower index.
        for (int i = 0; i <= 5; i++)
        {
            var p = VehiclePosByIndex(i);
            if (!p.HasValue) continue;
            float d = Vector3.DistanceSquared(p.Value, pos);
            if (d < best) { best = d; found = i; }
        }
        return found;
    }

    /// Main picker behavior: after the adventure book/list, tapping/clicking any
    /// point of interest chooses it. One arrow can be set at a time.
    public bool ChoosePointOfInterest(PointOfInterest poi)
    {
        // A mini-game row with a known venue id, and any quest row except the generic "Opdracht",
        // return before the follow reset below. A mini-game row whose id lookup yields nothing
        // falls through to ChooseAdventure(2).
        if (poi.Kind == PoiKind.MiniGame)
        {
            string? gameId = GameIdForVenueName(poi.Name);
            if (!string.IsNullOrEmpty(gameId)) return FollowGameVenue(gameId);
        }
        if (poi.Kind == PoiKind.Quest && poi.Name != "Opdracht")
            return SelectQuest(poi.Name);

        // All follow state is reset before each kind sets its own, so at most one follow mode is
        // active afterwards.
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowAlbumTreasure = false;
        WaypointFollowRemoteSlot = -1;

        switch (poi.Kind)
        {
            case PoiKind.Home:
                return ChooseAdventure(0);
            case PoiKind.MiniGame:
                return ChooseAdventure(2);
            case PoiKind.Quest:
                return ChooseAdventure(5);
            case PoiKind.Nature:
                Waypoint = poi.Pos;
                LastCraft = "Ene pijl ingesteld op " + poi.Name + ".";
                return true;
            case PoiKind.Plane2:
                return ChooseAdventure(4);
            case PoiKind.Vehicle:
                // The arrow snaps to a live vehicle found within 2 m of the listed position and
                // follows it. If none is found, the listed position is used and
                // WaypointFollowVehicle stays -1.
                int vi = VehicleIndexNear(poi.Pos);
                var vpos = vi >= 0 ? VehiclePosByIndex(vi) : (Vector3?)null;
                Waypoint = vpos ?? poi.Pos;
                WaypointFollowVehicle = vi;
                LastCraft = "Ene pijl ingesteld op " + poi.Name + ".";
                return true;
            case PoiKind.Player:
                int remoteSlot = poi.RemoteSlot;
                var other = RemotePlayers?.Find(p => p.Slot == remoteSlot);
                // A null RemotePlayers makes other null. When no player matches, the slot
                // comparison rejects the default value that Find returns.
                if (other is null || other.Value.Slot != remoteSlot) { LastCraft = "Deze medespeler is niet meer verbonden."; return false; }
                Waypoint = other.Value.Pos;
                WaypointFollowRemoteSlot = remoteSlot;
                LastCraft = "Ene pijl volgt " + poi.Name + " live.";
                return true;
            case PoiKind.Treasure:
                // This special treasure row hands off to FollowNearestAlbumTreasure. Other
                // treasures get a fixed waypoint.
                if (poi.Name == "Verzamel-schat") return FollowNearestAlbumTreasure();
                Waypoint = poi.Pos;
                LastCraft = "Ene pijl ingesteld op " + poi.Name + ".";
                return true;
            case PoiKind.Goal:
                Waypoint = poi.Pos;
                LastCraft = "Ene pijl ingesteld op dit doel.";
                return true;
            default:
                Waypoint = poi.Pos;
                LastCraft = "Ene pijl ingesteld.";
                return true;
        }
    }

    // ---------- Tame/build/travel missions --------------------------------

    Entity? NearestUntamedTameableAnimal(bool preferNewSpecies)
    {
        // Nearest untamed, tame-quest-eligible entity by squared distance. Null entries are
        // skipped. With requireNewSpecies, species already in _uniqueTamedSpecies are skipped too.
        Entity? Find(bool requireNewSpecies)
        {
            Entity? best = null;
            float bestDist = float.MaxValue;
            foreach (Entity e in Entities)
            {
                if (e is null || e.Tamed || !IsTameQuestAnimalModel(e.Model)) continue;
                if (requireNewSpecies && _uniqueTamedSpecies.Contains(e.Model.Name)) continue;
                float d = Vector3.DistanceSquared(e.Pos, Player.Position);
                if (d < bestDist) { bestDist = d; best = e; }
            }
            return best;
        }

        if (!preferNewSpecies) return Find(false);
        // Prefers an untamed animal of a new species and falls back to any untamed one.
        return Find(true) ?? Find(false);
    }

    bool TryFindNearestBlock(BlockType type, int radius, int below, int above, out Vector3 waypoint)
    {
        waypoint = default;
        if (World is null) return false;

        int originX = (int)MathF.Floor(Player.Position.X);
        int originY = (int)MathF.Floor(Player.Position.Y);
        int originZ = (int)MathF.Floor(Player.Position.Z);
        int best = int.MaxValue;
        int bestX = 0, bestY = 0, bestZ = 0;

        // Scans a box of (2·radius+1)² × (below+above+1) cells around the player, with y floored
        // at 0 and other bounds checked by World.InBounds. With 96, 8, 8 that is 193·193·17, about
        // 633,000 cells.
        for (int y = Math.Max(0, originY - below); y <= originY + above; y++)
        {
            for (int x = originX - radius; x <= originX + radius; x++)
            {
                for (int z = originZ - radius; z <= originZ + radius; z++)
                {
                    if (!World.InBounds(x, y, z) || World.Get(x, y, z) != type) continue;
                    int dx = x - originX, dy = y - originY, dz = z - originZ;
                    int d = dx * dx + dy * dy + dz * dz;
                    // Squared distance includes height. The strict < keeps the first cell found
                    // among ties, which is the lowest y, then x, then z.
                    if (d < best) { best = d; bestX = x; bestY = y; bestZ = z; }
                }
            }
        }

        if (best == int.MaxValue) return false;
        // Points at the top centre of the found block: +0.5 on X and Z, +1 on Y.
        waypoint = new Vector3(bestX + 0.5f, bestY + 1f, bestZ + 0.5f);
        return true;
    }

    // ---------- Pijl-hulp: "waar wil ik naartoe?" --------------------------

    public bool ChooseAdventure(int which)
    {
        // Same follow reset as ChoosePointOfInterest, so each code below starts from a clean
        // state.
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowAlbumTreasure = false;
        WaypointFollowRemoteSlot = -1;

        // Codes: 0 home spawn; 1 nearest vehicle (followed); 2 mini-game target (followed); 4
        // second airplane; 5 quest target (followed); 6 treasure island; 7 untamed animal (fixed
        // position, not followed); 8 workbench; 9 treasure map; 10 starts a treasure map. Code 3
        // and any other value clear the marker.
        switch (which)
        {
            case 0:
                Waypoint = SpawnPos;
                LastCraft = "🏠 Op naar huis! Volg de roze pijl.";
                return true;
            case 1:
            {
                int vehicleIndex = NearestVehicleIndexAnyRange();
                var vehiclePos = vehicleIndex >= 0 ? VehiclePosByIndex(vehicleIndex) : null;
                if (vehiclePos.HasValue)
                {
                    Waypoint = vehiclePos.Value;
                    WaypointFollowVehicle = vehicleIndex;
                    LastCraft = "🚗 Op naar je voertuig! Volg de roze pijl.";
                    return true;
                }
                LastCraft = "🚗 Je hebt nog geen voertuig in de buurt.";
                return false;
            }
            case 2:
            {
                var target = MiniGameTarget;
                if (target.HasValue)
                {
                    Waypoint = target.Value;
                    WaypointFollowMiniGameTarget = true;
                    LastCraft = MiniGameLabel + " — volg de roze pijl!";
                    return true;
                }
                // With no mini-game target the arrow is cleared, but the call still succeeds while
                // a mini-game is running.
                Waypoint = null;
                if (AnyMiniGameActive)
                {
                    string info = string.IsNullOrWhiteSpace(MiniGameLabel) ? "🎮 Spelletje" : MiniGameLabel;
                    LastCraft = info + " gestart — volg de aanwijzingen boven in beeld!";
                    return true;
                }
                LastCraft = "🎮 Loop naar een speelplek in het sportpark en druk daar op X. F1 wijst je de weg.";
                return false;
            }
            case 4:
                if (AirplaneTier2Alive && !AirplaneTier2Found)
                {
                    Waypoint = AirplaneTier2Pos;
                    LastCraft = "🛩\uFE0F Op naar het tweede vliegtuig! Volg de roze pijl.";
                    return true;
                }
                LastCraft = "🛩\uFE0F Het tweede vliegtuig is al gevonden!";
                return false;
            case 5:
            {
                var target = QuestTarget;
                if (target.HasValue)
                {
                    Waypoint = target.Value;
                    WaypointFollowQuestTarget = true;
                    LastCraft = "Op naar je opdracht! Volg de roze pijl.";
                    return true;
                }
                LastCraft = "Deze opdracht heeft nu geen plek om naartoe te wijzen.";
                return false;
            }
            case 6:
                if (TreasureIslandPos.HasValue && !TreasureIslandFound)
                {
                    Waypoint = TreasureIslandPos.Value;
                    LastCraft = "Op naar het schateiland! Volg de roze pijl.";
                    return true;
                }
                LastCraft = "Er is nu geen ongevonden schateiland om aan te wijzen.";
                return false;
            case 7:
            {
                // The animal's position is copied once, so the arrow does not track the animal
                // after it moves.
                Entity? animal = NearestUntamedTameableAnimal(true);
                if (animal is not null)
                {
                    Waypoint = animal.Pos;
                    LastCraft = "Op naar de " + animal.Model.Name + "! Volg de roze pijl en druk T dichtbij.";
                    return true;
                }
                LastCraft = "Geen ongetemd dier in de buurt gevonden.";
                return false;
            }
            case 8:
                if (TryFindNearestBlock(BlockType.Werkbank, 96, 8, 8, out Vector3 wb))
                {
                    Waypoint = wb;
                    LastCraft = "Op naar de werkbank! Volg de roze pijl en druk C dichtbij.";
                    return true;
                }
                LastCraft = "Geen werkbank gevonden. Plaats een werkbank en probeer opnieuw.";
                return false;
            case 9:
                if (TreasureMapTarget.HasValue)
                {
                    Waypoint = TreasureMapTarget.Value;
                    LastCraft = "Op naar de schatkaart! Volg de roze pijl.";
                    return true;
                }
                LastCraft = "Er is nu geen actieve schatkaart om aan te wijzen.";
                return false;
            case 10:
                StartTreasureMap();
                // Succeeds only if StartTreasureMap left both a map target and a waypoint.
                return TreasureMapTarget.HasValue && Waypoint.HasValue;
            case 3:
                Waypoint = null;
                LastCraft = "Markering gewist.";
                // Clearing reports false. ActivateAdventureBookShortcut ignores this result for
                // its slot 4.
                return false;
            default:
                Waypoint = null;
                LastCraft = "Markering gewist.";
                return false;
        }
    }
// ---------- Avonturenboek-reisleidster -----------------------------------

    public bool FollowAdventureBookSuggestion()
    {
        int choice = AdventureBook.SuggestedWaypointChoice(this);
        // A negative suggestion means the chapter has no fixed place.
        if (choice < 0)
        {
            LastCraft = "Dit hoofdstuk heeft geen vaste plek om naartoe te wijzen.";
            return false;
        }
        return ChooseAdventure(choice);
    }

    public bool PerformAdventureBookSuggestion()
    {
        // Marked dirty first so the book redraws whichever branch runs.
        AdventureBookDirty = true;
        var chapter = AdventureBook.NextChapter(this);
        // With no chapter left, the book closes, stats open, and the call counts as success.
        if (chapter is null)
        {
            AdventureBookOpen = false;
            StatsOpen = true;
            StatsDirty = true;
            LastCraft = "Alle avonturenboek-hoofdstukken zijn klaar!";
            return true;
        }

        if (chapter.Value.Kind == AdventureChapterKind.Build)
        {
            // Returns the result of the home pick, but build assist is switched on and the message
            // replaced regardless.
            bool ok = ChooseAdventure(0);
            BuildAssistEnabled = true;
            LastCraft = "Bouw-assist AAN. Volg de roze pijl naar huis en plaats je eerste blokken.";
            return ok;
        }

        if (chapter.Value.Kind == AdventureChapterKind.Tame)
        {
            // Tries the suggestion first. If that fails, a taming mission is set up and the
            // suggestion is retried exactly once.
            if (FollowAdventureBookSuggestion()) return true;
            SetupAnimalTamingMission(3, true);
            return FollowAdventureBookSuggestion();
        }

        if (chapter.Value.Kind == AdventureChapterKind.Craft)
        {
            // If no suggestion works, recipes are opened instead, and this still returns true.
            if (FollowAdventureBookSuggestion()) return true;
            AdventureBookOpen = false;
            RecipesOpen = true;
            RecipesDirty = true;
            LastCraft = "Geen werkbank gevonden. Bekijk je recepten en plaats daarna een werkbank.";
            return true;
        }

        if (chapter.Value.Kind == AdventureChapterKind.Travel)
        {
            // Vehicles are recalled before ChooseAdventure(1) so it can find one. The message
            // changes only when the pick succeeded and at least one vehicle was recalled.
            int called = RecallVehicles();
            bool ok = ChooseAdventure(1);
            if (ok && called > 0) LastCraft = "Voertuig staat dichtbij. Volg de roze pijl en druk X om in te stappen.";
            return ok;
        }

        if (chapter.Value.Kind == AdventureChapterKind.Photos)
        {
            // Increments ActionPhoto and reports that a photo is being made.
            ActionPhoto++;
            LastCraft = "📸 Foto wordt gemaakt...";
            return true;
        }

        if (chapter.Value.Kind == AdventureChapterKind.Quests)
        {
            // With a quest target the suggestion is followed. Otherwise the full list opens on
            // filter 1 with 6 rows per page.
            if (QuestTarget.HasValue) return FollowAdventureBookSuggestion();
            AdventureBookOpen = false;
            QuestsOpen = false;
            GamesFilter = 1;
            OpenGames(true, 6);
            LastCraft = "Kies een opdracht uit de volledige lijst en volg daarna de ene pijl.";
            return true;
        }

        return FollowAdventureBookSuggestion();
    }

    public bool ActivateAdventureBookShortcut(int slot)
    {
        // Slots 1..6 return true even where the called action fails (slots 3 and 4). Any other
        // slot returns false.
        switch (slot)
        {
            case 1:
                AdventureBookOpen = false;
                GamesOpen = false;
                GamesDirty = true;
                QuestsOpen = true;
                QuestsDirty = true;
                LastCraft = "Mijn opdrachten geopend.";
                AdventureBookDirty = true;
                return true;
            case 2:
                AdventureBookOpen = false;
                StatsOpen = true;
                StatsDirty = true;
                AdventureBookDirty = true;
                return true;
            case 3:
                PerformAdventureBookSuggestion();
                return true;
            case 4:
                ChooseAdventure(3);
                AdventureBookDirty = true;
                return true;
            case 5:
                ToggleBuildAssistMode();
                return true;
            case 6:
                UndoLastBuild();
                return true;
            default:
                return false;
        }
    }

    public bool ActivateQuestShortcut(int slot)
    {
        // Slot 1 points at the quest target. Slot 2 opens pause page 5 for confirmation instead of
        // replacing quests directly. Slot 3 returns to the adventure book.
        switch (slot)
        {
            case 1:
                QuestsDirty = true;
                return ChooseAdventure(5);
            case 2:
                QuestsOpen = false;
                QuestsDirty = true;
                PauseOpen = true;
                PausePage = 5;
                PauseDirty = true;
                LastCraft = "Bevestig eerst of je jouw opdrachten wilt vervangen.";
                return true;
            case 3:
                QuestsOpen = false;
                AdventureBookOpen = true;
                AdventureBookDirty = true;
                return true;
            default:
                return false;
        }
    }

}
