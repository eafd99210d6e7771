/*
 * Keeps the shared collection of hidden world figures in step and guides the local player toward
 * them. Network inputs are checked before their positions count as seekers. A host snapshot is
 * taken with CaptureFigureCollection and applied with ApplyNetworkFigureCollection, which rejects
 * any mask that would undo finds. The hunt state is _followFigureIndex, _figureWaypoint and
 * _visitFigureTarget, and it borrows the common Waypoint. When OwnsFigureWaypoint sees that
 * something else has replaced that waypoint, UpdateFigureWaypoint ends the hunt. World-map fast
 * travel and the fall-through rescue live here too, and travel resets every waypoint mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Rebuilds both seeker lists from one input batch, replacing the previous batch's results.
    /// Each peer gives one main seeker in slot 1 and up to three extra finders in slots 2 to 4.
    /// </summary>
    public void SyncClientFigureFinders(IReadOnlyList<(int Peer, string Name, NetInput Input)>? inputs)
    {
        // Runs before the null check, so encounter identities are also synced for an empty batch.
        SyncFigureEncounterIdentities(inputs);
        // Tablets own their hands and cameras. The server validates the
        // reported positions and facing before they count as seekers.
        _clientFigureFinders.Clear();
        _validatedFigureSeekers.Clear();
        // Set before the null return, so a null batch still counts as a received batch that has no
        // seekers at all.
        _hasFigureInputBatch = true;
        if (inputs is null) return;
        // Only the first entry per peer is used. Peers outside 2..256, and inputs for a different
        // world, are dropped entirely.
        var seen = new HashSet<int>();
        foreach (var (peer, _, input) in inputs)
        {
            if (peer is < 2 or > 256 || !seen.Add(peer) ||
                !input.MatchesWorld(World)) continue;
            // The main seeker counts only with a finite yaw and a pitch within ±π/2. The tuple
            // holds peer, slot, position, yaw, pitch and a has-facing flag.
            if (ValidFigureSeeker(input.Pos) && float.IsFinite(input.CamYaw) &&
                float.IsFinite(input.CamPitch) && MathF.Abs(input.CamPitch) <= 1.5707964f)
                _validatedFigureSeekers.Add((peer, 1, input.Pos, input.CamYaw,
                                             input.CamPitch, true));
            // A null list or one with more than three finders is ignored as a whole, not trimmed.
            if (input.LocalFigureFinders is not { Count: <= 3 } finders) continue;
            // Bit mask of slots already taken in this peer's list; slots 2, 3 and 4 use bits 4, 8
            // and 16. If two finders both claim slot 3, the second is skipped.
            var validSlots = 0;
            foreach (var finder in finders)
            {
                var pos = finder.Pos;
                // The floored X and Z must lie inside the world. Y may range from 32 below zero to
                // 256 above World.Height.
                if (finder.LocalSlot is < 2 or > 4 ||
                    (validSlots & (1 << finder.LocalSlot)) != 0 ||
                    !float.IsFinite(pos.X) || !float.IsFinite(pos.Y) ||
                    !float.IsFinite(pos.Z) ||
                    !World.InBounds((int)MathF.Floor(pos.X), 0, (int)MathF.Floor(pos.Z)) ||
                    pos.Y < -32f || pos.Y > World.Height + 256f) continue;
                validSlots |= 1 << finder.LocalSlot;
                _clientFigureFinders.Add((peer, pos));
                // A finder with a bad yaw or pitch still counts as a seeker by position; only its
                // facing flag is cleared.
                _validatedFigureSeekers.Add((peer, finder.LocalSlot, pos,
                                             finder.Yaw, finder.Pitch,
                                             finder.HasFacing &&
                                             float.IsFinite(finder.Yaw) &&
                                             float.IsFinite(finder.Pitch) &&
                                             MathF.Abs(finder.Pitch) <= 1.5707964f));
            }
        }
    }

    /// <summary>Whether one of the hidden teeth has been found.</summary>
    public bool IsFigureFound(int index)
        => index is >= 0 and < FindableFigureCount && (FigureFoundMask & (1UL << index)) != 0;

    /// <summary>
    /// True only while a hunt is active and the current Waypoint lies within 0.1 units (squared
    /// distance 0.01) of the figure waypoint, with every other follow mode off. If another feature
    /// moves the waypoint, this turns false and the next update ends the hunt.
    /// </summary>
    private bool OwnsFigureWaypoint =>
        _followFigureIndex >= 0 && _figureWaypoint.HasValue &&
        Waypoint.HasValue &&
        Vector3.DistanceSquared(Waypoint.Value, _figureWaypoint.Value) < 0.01f &&
        WaypointFollowVehicle < 0 && !WaypointFollowQuestTarget &&
        !WaypointFollowMiniGameTarget && !WaypointFollowAlbumTreasure &&
        WaypointFollowRemoteSlot < 0;

    /// <summary>
    /// City transport indices are resolved first. Any other index is matched by model name in a
    /// linear scan of all entities, returning the first match, or null when the figure is not
    /// spawned.
    /// </summary>
    public Entity? FigureEntity(int index)
    {
        if (IsCityTransport(index)) return CityTransport(index);
        if (index is < 0 || index >= FiguresTotal) return null;
        var name = Models.WorldFigureNames[index];
        var entities = Entities;
        for (var i = 0; i < entities.Count; i++)
            if (entities[i]?.Model?.Name == name) return entities[i];
        return null;
    }
    public Vector3? FigureWorldPosition(int index) => FigureEntity(index)?.Pos;
    /// <summary>
    /// Returns -1 when the figure entity is absent or has no id.
    /// </summary>
    public int FigureNetworkId(int index) => FigureEntity(index)?.NetworkId ?? -1;

    // A plain description, never a coordinate.
    public string FigureHint(int index)
        => FigureAppearanceHint(index) +
           (index is >= 0 and < FindableFigureCount
                ? " Zoek in " + FigureSearchAreaName(index) + "."
                : "");

    /// <summary>
    /// Indices 0 to 15 have fixed texts; every other index takes its hint from the catalog.
    /// </summary>
    private string FigureAppearanceHint(int index) => index switch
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
        _ => FigureCatalog.AppearanceHint(index)
    };

    /// <summary>
    /// A visit target stays valid after the figure is found. A discovery target ends as soon as the
    /// local player has found it.
    /// </summary>
    public bool HasFigureTarget =>
        OwnsFigureWaypoint &&
        (_visitFigureTarget || !IsFigureFoundForLocal(_followFigureIndex)) &&
        FigureEntity(_followFigureIndex) is not null;
    public string FigureTargetName =>
        HasFigureTarget ? Models.WorldFigureNames[_followFigureIndex] : "";
    public string FigureTargetAreaName =>
        HasFigureTarget ? FigureSearchAreaName(_followFigureIndex) : "";
    /// <summary>
    /// When the target is not exact, the distance to the navigation point is rounded to the nearest
    /// 50: 137 m gives 2.74, rounds to 3, and shows 150. When exact, it is the rounded distance to
    /// the entity itself.
    /// </summary>
    public int FigureTargetMeters => !HasFigureTarget ? -1 :
        !FigureTargetIsExact
            ? (int)MathF.Round(Vector3.Distance(Player.Position,
                FigureNavigationPosition(_followFigureIndex)) / 50f) * 50
            : (int)MathF.Round(Vector3.Distance(Player.Position,
                FigureEntity(_followFigureIndex)!.Pos));
    /// <summary>
    /// The order of checks decides the text: exact visits get the re-meet rule, inexact targets the
    /// appearance hint, and exact discovery targets the look-around hint.
    /// </summary>
    public string FigureTargetHint => !HasFigureTarget ? "" :
        _visitFigureTarget && FigureTargetIsExact
            ? "Opnieuw ontmoeten: eerst 40 m weg en 3 s wachten, daarna terugkomen."
            : !FigureTargetIsExact ? FigureAppearanceHint(_followFigureIndex)
            : "Je bent dichtbij! Kijk rond en kijk naar de figuur.";

    /// <summary>Finds the selected series' next unseen tooth, nearest first.</summary>
    public bool StartFigureHunt()
    {
        // A result of -1 means no unseen figure is left on the route. The message then depends on
        // whether this player has found the whole selected series.
        var next = NextFigureOnShortRoute();
        if (next >= 0) return FollowFigure(next);
        LastCraft = FigureSeriesFoundForLocal(SelectedFigureSeries) !=
            SelectedFigureSeriesTotal
            ? "De figuren zijn onderweg. Kijk in het figurenalbum en zoek op het land."
            : $"Alle {SelectedFigureSeriesTotal} figuren van {FigureCatalog.GetSeries(SelectedFigureSeries).Name} zelf gevonden! Bekijk je spaarkaart.";
        return false;
    }

    /// <summary>Starts a discovery hunt for one specific tooth.</summary>
    public bool FollowFigure(int index)
    {
        // Discovery refuses figures already found and figures with no spawned entity; VisitFigure
        // below is the reverse for found ones.
        if (IsFigureFoundForLocal(index) ||
            FigureWorldPosition(index) is not { } pos) return false;
        return SetFigureTarget(index, pos, false);
    }

    /// <summary>Points local progress navigation back at a tooth already
    /// collected by this person. It never changes the discovery total.</summary>
    public bool VisitFigure(int index)
    {
        if (!IsFigureFoundForLocal(index) ||
            FigureWorldPosition(index) is not { } pos) return false;
        return SetFigureTarget(index, pos, true);
    }

    /// <summary>
    /// Switches the selected series to the figure's series and takes over the shared waypoint.
    /// </summary>
    private bool SetFigureTarget(int index, Vector3 pos, bool visit)
    {
        var series = FigureCatalog.GetSeriesForFigure(index);
        SelectedFigureSeries = series.Series;
        _visitFigureTarget = visit;
        _followFigureIndex = index;
        StartFigureNavigation(visit, index);
        // The position passed in is overwritten with the navigation position read after navigation
        // starts. The caller's position only proves that the entity exists.
        pos = FigureNavigationPosition(index);
        _figureWaypoint = pos;
        // Reuse the normal waypoint pillar and compass.
        Waypoint = pos;
        // Every other follow mode must be cleared here, or OwnsFigureWaypoint would be false right
        // away and the next update would stop the hunt.
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = WaypointFollowMiniGameTarget =
            WaypointFollowAlbumTreasure = false;
        WaypointFollowAlbumTreasureIndex = -1;
        WaypointFollowRemoteSlot = -1;
        // Resetting the arm and near flags lets the waypoint arrival logic run fresh for the new
        // target.
        _waypointArmed = _waypointNearAnnounced = false;
        CompassEnabled = true;
        FigureCollectionDirty = true;
        LastCraft = visit
            ? "Zoek " + Models.WorldFigureNames[index] + " opnieuw · eerst 40 m weg en 3 s wachten."
            : "Zoek " + Models.WorldFigureNames[index] + " · volg de pijl en kom dichtbij.";
        return true;
    }

    /// <summary>Advances to the next unseen tooth in the selected series.</summary>
    public bool NextFigureHuntTarget()
    {
        // From an active target, the route continues past the current figure. Otherwise, or when
        // nothing follows it, a new hunt starts, and if that fails too the hunt is cleared.
        if (HasFigureTarget) {
            var next = NextFigureOnShortRoute(_followFigureIndex);
            if (next >= 0) return FollowFigure(next);
        }
        if (StartFigureHunt()) return true;
        StopFigureHunt();
        return false;
    }

    public void StopFigureHunt()
    {
        // The waypoint is cleared only when the hunt still owns it, so a waypoint set by another
        // feature survives.
        if (OwnsFigureWaypoint) Waypoint = null;
        _followFigureIndex = -1;
        _visitFigureTarget = false;
        _figureTargetRevealed = false;
        _figureSearchArrowCycle = 0f;
        _figureSearchDistanceCycle = 0f;
        _figureWaypoint = null;
        FigureCollectionDirty = true;
    }

    /// <summary>Recomputes the pillar for a moving figure so the player still
    /// heads toward its current best-known position.</summary>
    private void UpdateFigureWaypoint()
    {
        // Exits in order: no hunt, waypoint taken over, discovery target already found, or figure
        // gone. Each of the last three stops the hunt.
        if (_followFigureIndex < 0) return;
        if (!OwnsFigureWaypoint) {
            StopFigureHunt();
            return;
        }
        if (!_visitFigureTarget && IsFigureFoundForLocal(_followFigureIndex)) {
            StopFigureHunt();
            return;
        }
        // The navigation position is read only while the entity exists, so a despawned figure ends
        // the hunt.
        var pos = FigureEntity(_followFigureIndex) is null ? (Vector3?)null :
            FigureNavigationPosition(_followFigureIndex);
        if (pos is null) {
            StopFigureHunt();
            return;
        }
        _figureWaypoint = pos;
        Waypoint = pos;
        // These flags are reset on every update because the figure may move.
        _waypointArmed = _waypointNearAnnounced = false;
    }

    public int EnsureWorldFiguresNear(Vector3 center)
    {
        // Returns 0 without spawning anything when figures do not belong at this spot.
        if (!WorldFiguresBelongNear(center)) return 0;
        return EnsureFigureHuntEntities(center);
    }

    /// <summary>
    /// Figures belong only on the standard Earth landscape, only on the side that owns entities,
    /// and only for a finite center.
    /// </summary>
    private bool WorldFiguresBelongNear(Vector3 center)
        => !World.CustomLandscape &&
           World.SpaceBodyAt(center.X, center.Z) == SpaceBody.Earth &&
           !NetworkEntitiesControlled && !LanClientActive &&
           float.IsFinite(center.X) && float.IsFinite(center.Y) && float.IsFinite(center.Z);

    /// <summary>
    /// Searches square rings around the center, nearest ring first, and returns the first cell with
    /// a safe pose. Ring 0 is one cell and ring r adds 8r cells, so radius 2 tries at most 1 + 8 +
    /// 16 = 25 cells.
    /// </summary>
    private bool TryFindFigureFloor(Entity figure, float centerX, float centerZ,
        int radius, Vector3 awayFrom, out Vector3 position,
        float minimumDistance = 18f, float? preferredFeetY = null)
    {
        var baseX = (int)MathF.Floor(centerX);
        var baseZ = (int)MathF.Floor(centerZ);
        for (var ring = 0; ring <= radius; ring++) {
            for (var dx = -ring; dx <= ring; dx++) {
                for (var dz = -ring; dz <= ring; dz++) {
                    // Inner cells of the square were covered by earlier rings and are skipped.
                    if (ring > 0 &&
                        Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    Vector3 floor;
                    if (World.PartWorld is not null) {
                        var partTarget = new Vector3(baseX + dx + 0.5f,
                                                     0f,
                                                     baseZ + dz + 0.5f);
                        // Cells outside the world, or horizontally closer than minimumDistance to
                        // awayFrom, are skipped. With the default of 18 the squared limit is 324.
                        if (!World.InBounds(baseX + dx, 3, baseZ + dz) ||
                            HorizontalDistanceSquared(partTarget, awayFrom) <
                            minimumDistance * minimumDistance) continue;
                        // The surrounding area is loaded before the ground height is queried.
                        World.EnsureArea(baseX + dx - 5, baseZ + dz - 5,
                                         baseX + dx + 5, baseZ + dz + 5);
                        // The pivot height is the preferred feet height, else the terrain source's
                        // ground top, else the world ground height.
                        var pivotY = preferredFeetY ??
                            (World.PartsTerrainSource?.GroundTop(baseX + dx,
                                baseZ + dz) ?? World.GroundHeight(baseX + dx, baseZ + dz));
                        partTarget.Y = pivotY;
                        if (!figure.TryPartGroundPose(World, partTarget, pivotY,
                                                      2f, 4f, out floor))
                            continue;
                    } else {
                        var candidateX = baseX + dx + 0.5f;
                        var candidateZ = baseZ + dz + 0.5f;
                        const int feetY = 0;
                        if (!TryFindAnimalFloor(figure.Model!, candidateX, candidateZ, feetY,
                                                out floor, null, null, 8f, 3f, true, 5f,
                                                preferredFeetY, awayFrom, minimumDistance))
                            continue;
                    }
                    // With a preferred height, floors more than 2 above or 4 below it are
                    // rejected; a preferred 10 accepts 6 to 12.
                    if (preferredFeetY is { } viewHeight &&
                        (floor.Y > viewHeight + 2f || floor.Y < viewHeight - 4f))
                        continue;
                    // The area is loaded again around the chosen cell before the safety check
                    // reads it.
                    World.EnsureArea(baseX + dx - 5, baseZ + dz - 5,
                                     baseX + dx + 5, baseZ + dz + 5);
                    if (figure.IsGroundPoseSafe(World, floor, figure.Yaw, 4f)) {
                        position = floor;
                        return true;
                    }
                }
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Sight needs finite feet, a height gap of at most 1.75, and a horizontal distance of at most
    /// 3.5. A safe figure pose and line of sight must follow. With dx 3 and dz 2, 9 + 4 = 13
    /// exceeds 12.25, so the answer is false.
    /// </summary>
    private bool CanSeeFigure(Vector3 playerFeet, Entity figure)
    {
        if (!float.IsFinite(playerFeet.X) || !float.IsFinite(playerFeet.Y) ||
            !float.IsFinite(playerFeet.Z) ||
            MathF.Abs(playerFeet.Y - figure.Pos.Y) > 1.75f) return false;
        var dx = playerFeet.X - figure.Pos.X;
        var dz = playerFeet.Z - figure.Pos.Z;
        if (dx * dx + dz * dz > 3.5f * 3.5f) return false;
        var x = (int)MathF.Floor(figure.Pos.X);
        var z = (int)MathF.Floor(figure.Pos.Z);
        World.EnsureArea(x - 5, z - 5, x + 5, z + 5);
        return figure.IsGroundPoseSafe(World, figure.Pos, figure.Yaw, 4f) &&
               HasAnimalLineOfSight(playerFeet, figure.Pos, figure.Model);
    }

    /// <summary>
    /// Raising the toast sequence lets readers detect a new event. The title timer is counted down
    /// each frame in UpdateWorldFigures.
    /// </summary>
    private void ShowFigureFound(int index, int slot)
    {
        _lastFigureEncounterEventWasLocal = true;
        _lastFigureEncounterCount = 1;
        FigureEncounterToastSequence++;
        _lastFoundGrantedCompletionBonus = false;
        LastFigureFound = Models.WorldFigureNames[index];
        // Keep this visible for a while.
        LastFigureFoundTimer = 8f;
        FigureLastFinderSlot = slot;
        LastCraft = $"{LastFigureFoundTitle} · Samen {FiguresFound}/{FiguresTotal}";
        FigureCollectionDirty = CollectionDirty = true;
    }

    /// <summary>
    /// Action and navigation timers run everywhere, but presence checks, encounters, bonuses and
    /// greetings run only on the side that owns entities.
    /// </summary>
    private void UpdateWorldFigures(float dt)
    {
        AdvanceFigureActions(dt);
        AdvanceFigureHuntNavigation(dt);
        LastFigureFoundTimer = MathF.Max(0f, LastFigureFoundTimer - dt);
        if (NetworkEntitiesControlled || LanClientActive) return;

        _figurePresenceTimer -= dt;
        if (_figurePresenceTimer <= 0f) {
            // Figure presence near the player is checked once every 10 seconds, not every frame.
            _figurePresenceTimer = 10f;
            EnsureWorldFiguresNear(Player.Position);
        }
        UpdateFigureEncounters(dt);
        GrantFigureCollectionBonus();
        UpdateFigureGreetings(dt);
    }

    /// <summary>
    /// Runs every frame and for every complete series. The bonus mask bit, indexed by the series
    /// enum value, makes sure stars are paid out once per series.
    /// </summary>
    private void GrantFigureCollectionBonus()
    {
        foreach (var series in FigureCatalog.Series) {
            if (!FigureSeriesComplete(series.Series)) continue;
            // The sixteen Disney figures keep their own fixed achievement id, and the other series
            // use ids built from the series id.
            var achievement = series.Series == FigureSeries.Disney
                ? "figuren16" : "figuren_" + series.Id;
            // Read before granting, so the sparkle below fires only when the achievement was
            // already held before this pass, for example when the achievement exists but the bonus
            // bit is clear.
            var wasAchieved = Achieved.Contains(achievement);
            GrantAchievement(achievement,
                $"Alle {series.Count} figuren van {series.Name} samen gevonden!");
            if (FigureSeriesBonusGranted(series.Series)) continue;
            _figureSeriesBonusMask |= 1UL << (int)series.Series;
            // Marks the bonus as earned by the latest find only while that find's title is still
            // showing and came from a local event.
            _lastFoundGrantedCompletionBonus = LastFigureFoundTimer > 0f &&
                _lastFigureEncounterEventWasLocal;
            _lastCompletedFigureSeries = series.Series;
            Stars += FigureCollectionBonusStars;
            var medal = FigureSeriesBonusTitle(series.Series);
            LastAchievement = $"🏆 {medal} · +{FigureCollectionBonusStars} ⭐";
            LastCraft = $"Spaarkaart compleet! {medal} · +{FigureCollectionBonusStars} ⭐";
            if (wasAchieved) SparkleBurst(Player.Position + new Vector3(0f, 1.2f, 0f));
            FigureCollectionDirty = CollectionDirty = StatsDirty = AchievementsDirty = true;
        }
    }

    /// <summary>
    /// A null snapshot is ignored; otherwise the collection, hunt and encounter state are all
    /// written into it.
    /// </summary>
    public void CaptureFigureCollection(NetSnapshot? snapshot)
    {
        if (snapshot is null) return;
        snapshot.HasFigureCollectionState = true;
        snapshot.FigureFoundMask = FigureFoundMask;
        snapshot.FigureFoundEventSequence = FigureFoundEventSequence;
        snapshot.FigureLastFoundIndex = _lastFigureFoundIndex;
        snapshot.FigureLastFinderSlot = _lastFigureUniqueFinderSlot;
        CaptureFigureHunt(snapshot);
        CaptureFigureEncounters(snapshot);
    }

    /// <summary>
    /// Validation requires the sequence to equal the mask's bit count and the last index's bit to
    /// be set. For mask 1011b the sequence must be 3, and a last index of 2 is refused because bit
    /// 2 is clear.
    /// </summary>
    public bool ApplyNetworkFigureCollection(ulong mask, int sequence,
                                             int lastIndex, int lastSlot,
                                             bool hasEncounterState = false)
    {
        if (sequence is < 0 or > FindableFigureCount ||
            lastIndex is < -1 or >= FindableFigureCount ||
            (mask & ~((1UL << FiguresTotal) - 1UL)) != 0 ||
            lastSlot is < 0 or > 256 ||
            sequence != BitOperations.PopCount(mask) ||
            (lastIndex >= 0 && (mask & (1UL << lastIndex)) == 0))
            return false;
        // The host owns the one shared collection. An old packet containing
        // a subset of it is a rewind; never apply it.
        if (_receivedFigureCollectionState &&
            (sequence < FigureFoundEventSequence ||
             (mask & FigureFoundMask) != FigureFoundMask))
            return false;

        // The first received state always counts as a change, even when it matches the local mask.
        var changed = !_receivedFigureCollectionState || mask != FigureFoundMask;
        // A found toast is shown only for a later sequence after earlier shared state, and only
        // when no encounter state came along to report the find itself.
        var appearedFind = !hasEncounterState && _receivedFigureCollectionState &&
            sequence > FigureFoundEventSequence && lastIndex >= 0;
        var hadNoSharedState = !_receivedFigureCollectionState;
        FigureFoundMask = mask;
        FigureFoundEventSequence = sequence;
        _lastFigureFoundIndex = lastIndex;
        _lastFigureUniqueFinderSlot = lastSlot;
        FigureLastFinderSlot = lastSlot;
        _receivedFigureCollectionState = true;
        // Without encounter state, the counts are rebuilt from the mask, and fully so when this is
        // the first shared state.
        if (!hasEncounterState)
            RestoreLegacyFigureEncounterCounts(hadNoSharedState, true);
        if (changed) FigureCollectionDirty = CollectionDirty = true;
        if (appearedFind) ShowFigureFound(lastIndex, lastSlot);
        if (!hasEncounterState) GrantFigureCollectionBonus();
        return true;
    }

    /// <summary>
    /// Clearing the received flag lets the next host's first snapshot be accepted even if its
    /// sequence is lower.
    /// </summary>
    private void BeginFigureCollectionNetworkSession()
    {
        BeginFigureActionNetworkSession();
        BeginFigureEncounterNetworkSession();
        // An old authority's active hunt has no meaning after the room closes.
        ResetFigureHuntNetworkSession(true);
        _receivedFigureCollectionState = false;
        _lastFoundGrantedCompletionBonus = false;
        LastFigureFound = "";
        LastFigureFoundTimer = 0f;
    }

    /// <summary>
    /// Saved as the mask's decimal digits in the invariant culture.
    /// </summary>
    public string CaptureFigureCollectionSave()
        => FigureFoundMask.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public void RestoreFigureCollectionBonus(bool received)
    {
        // True restores only bit 0, the bonus of the series whose enum value is 0.
        _figureSeriesBonusMask = received ? 1UL : 0UL;
        FigureCollectionDirty = CollectionDirty = true;
    }

    public string CaptureFigureSeriesBonusSave()
        => _figureSeriesBonusMask.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    public bool RestoreFigureSeriesBonusSave(string? saved)
    {
        // Only bits for existing series are allowed; with three series, the mask must not exceed
        // 7.
        if (!ulong.TryParse(saved, out var mask) ||
            (mask & ~((1UL << FigureCatalog.Series.Count) - 1UL)) != 0)
            return false;
        _figureSeriesBonusMask = mask;
        FigureCollectionDirty = CollectionDirty = true;
        return true;
    }

    /// <summary>
    /// Restores the mask, sets the sequence to the mask's bit count, and clears the last-find
    /// details. The hunt is stopped because its target may now be found.
    /// </summary>
    public bool RestoreFigureCollectionSave(string? saved)
    {
        if (!ulong.TryParse(saved, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var mask) ||
            (mask & ~((1UL << FiguresTotal) - 1UL)) != 0) return false;
        FigureFoundMask = mask;
        FigureFoundEventSequence = BitOperations.PopCount(mask);
        RestoreLegacyFigureEncounterCounts(true, true);
        _lastFigureFoundIndex = -1;
        _lastFigureUniqueFinderSlot = 0;
        LastFigureFound = "";
        LastFigureFoundTimer = 0f;
        FigureLastFinderSlot = 0;
        _lastFoundGrantedCompletionBonus = false;
        _receivedFigureCollectionState = false;
        FigureCollectionDirty = CollectionDirty = true;
        StopFigureHunt();
        return true;
    }

    // Puts local players who fell through a hole in the part world back on a
    // safe standing spot.
    private void LiftPlayersOffWorldFloor()
    {
        // Only part worlds at layout version 9 or higher are rescued, and only off LAN clients.
        if (World.PartWorld is null || World.PartsLayoutVersion < 9 ||
            LanClientActive) return;
        for (var local = 1; local <= LocalPlayers; local++)
        {
            if (!IsLocalPlayerActive(local)) continue;
            var player = PlayerByIndex(local);
            // Players at Y of at least 0.25, and players who are flying, attached, seated, riding,
            // or mounted in the planetary runtime, are left alone.
            if (player.Position.Y >= 0.25f || player.Flying ||
                LocalPlayerIsAttached(local) || IsLocalPlayerSeated(local) ||
                IsThemeParkRider(local) ||
                Planetary is { } vehicleRuntime &&
                (vehicleRuntime.Actor(local).Mounted ||
                 !vehicleRuntime.Actor(local).IsLegacyCompatible)) continue;
            var x = player.Position.X;
            var z = player.Position.Z;
            var currentBody = World.SpaceBodyAt(x, z);
            // If no standing spot is found within the rescue reach, the player stays where they
            // are.
            if (!World.TryFindStandingSpotNear(x, z, currentBody,
                    Player.HalfW, Player.Height, WorldFloorRescueReach, out var spot)) continue;
            player.Spawn(spot);
            player.Flying = player.Gliding = false;
            player.OnGround = true;
            // The camera is moved to the new eye position and made level, then passed on to the
            // planetary runtime.
            var camera = LocalCamera(local);
            camera.Eye = player.Eye;
            camera.Roll = 0f;
            camera.UseExplicitBasis = false;
            SetWorldMapTravelCamera(local, camera);
            ResetViewBob(local);
            Planetary?.PlaceWorldMapTraveler(local, spot, currentBody);
            SyncCameraAfterBuildRescue(local);
            LastCraft = "Je viel door een gat in de grond. Hier sta je weer veilig.";
        }
    }

    /// <summary>Fast-travel to an area of the local world atlas.</summary>
    public bool TryTravelToWorldMapArea(int local, string areaId)
    {
        // The area id must be present and at most 64 long, the slot must be 1 to 4 and active, and
        // UI slot 0 or the same slot must be in use.
        if (areaId is null || areaId.Length > 64 || local is < 1 or > 4 ||
            !IsLocalPlayerActive(local) ||
            _localUiSlot != 0 && _localUiSlot != local) return false;
        BrickWorldAtlas.Area? area = null;
        foreach (var candidate in BrickWorldAtlas.Areas)
            if (candidate.Id == areaId) { area = candidate; break; }
        // Travel runs inside RunForLocalUi for this slot; an unknown id returns false.
        return area is not null && RunForLocalUi(local,
            () => TravelToWorldMapArea(local, area));
    }

    private bool TravelToWorldMapArea(int local, BrickWorldAtlas.Area area)
    {
        // Each refusal puts its reason in LastCraft for the player to see.
        bool Refuse(string reason)
        {
            LastCraft = reason;
            return false;
        }
        if (!World.WorldMapTravelAllowed)
            return Refuse("Kaartreizen kan in de LEGO-wereld.");
        if (LanClientActive || Planetary?.NativeLan is { Host: false })
            return Refuse("Deze LAN-kaartreis moet door de host worden uitgevoerd.");
        if (AnyMiniGameActive || SharedActivityActive || IsBrickSkiing(local))
            return Refuse("Rond eerst het spelletje af of stop het via het menu. Daarna kun je op reis.");
        if (LocalVehicleIndex(local) >= 0 || FigureCarForLocal(local) >= 0 ||
            InTownVehicleFor(local) || IsThemeParkRider(local) ||
            World.IsRidingRealTownRide(local) ||
            Planetary?.Actor(local).Mounted == true)
            return Refuse("Stap eerst veilig uit je voertuig of attractie. Daarna kun je op de kaart een bestemming kiezen.");
        var now = Environment.TickCount64;
        var previous = _worldMapTravelAttempt[local];
        // Attempts closer than 500 ms are refused unless no attempt is stored yet
        // (long.MinValue).
        if (previous != long.MinValue && now - previous < WorldMapTravelInterval)
            return Refuse("Wacht heel even voordat je opnieuw op reis gaat.");
        // The attempt time is stored before the search and again after it and after arrival, so
        // the interval counts from the last of these.
        _worldMapTravelAttempt[local] = now;
        // With the planetary runtime active, a fixed half-width of 0.32 is used for the arrival
        // search.
        var searchHalfWidth = Planetary is null ? Player.HalfW : 0.32f;
        var arrivalSearchReady = World.TryFindWorldMapAreaArrival(
            area.Id, searchHalfWidth, Player.Height, out var spot, out var body, out var why);
        _worldMapTravelAttempt[local] = Environment.TickCount64;
        if (!arrivalSearchReady)
            return Refuse(why);
        if (Planetary is { } runtime)
        {
            // An arrival whose global position is invalid, or whose nearest body is a different
            // body, is refused before the player moves.
            var global = runtime.Legacy.ToGlobal(body, spot);
            if (!PlanetaryRuntime.ValidGlobalPosition(global) ||
                runtime.Universe.NearestBody(global).Id != body)
                return Refuse("Deze kaartbestemming is nu niet bereikbaar. Kies een andere plek.");
        }
        ClearLocalSeat(local, true);
        ClearLocalPetMount(local);
        var traveler = PlayerByIndex(local);
        traveler.Spawn(spot);
        traveler.Flying = traveler.Gliding = false;
        traveler.OnGround = true;
        var travelCamera = LocalCamera(local);
        travelCamera.Eye = traveler.Eye;
        travelCamera.Roll = 0f;
        travelCamera.UseExplicitBasis = false;
        // Yaw is Atan2 of the X difference over the Z difference to a fixed town-plan point. A
        // point straight along +X gives π/2, and a missing map shift counts as zero.
        if (area.Id == "toystory")
        {
            var shift = World.MapShift(2038f, 240f) ?? (0, 0);
            travelCamera.Yaw = MathF.Atan2(BrickRealTownPlan.OriginX + shift.Item1 + 2038 - spot.X,
                BrickRealTownPlan.OriginZ + shift.Item2 + 240 - spot.Z);
            travelCamera.Pitch = 0f;
        }
        else if (area.Id == "jungle")
        {
            var shift = World.MapShift(1260f, 136f) ?? (0, 0);
            travelCamera.Yaw = MathF.Atan2(BrickRealTownPlan.OriginX + shift.Item1 + 1260 - spot.X,
                BrickRealTownPlan.OriginZ + shift.Item2 + 136 - spot.Z);
            travelCamera.Pitch = 0f;
        }
        SetWorldMapTravelCamera(local, travelCamera);
        ResetViewBob(local);
        if (Planetary is { } placement)
        {
            placement.PlaceWorldMapTraveler(local, spot, body);
            // For slots 2 to 4 that hold the UI, Camera mirrors that slot's camera again after
            // placement.
            if (_localUiSlot == local && local > 1)
                Camera = local switch { 2 => Camera2, 3 => Camera3, _ => Camera4 };
        }
        SyncCameraAfterBuildRescue(local);
        if (_localUiSlot == local && local > 1)
            Target = local switch { 2 => Target2, 3 => Target3, _ => Target4 };
        // All waypoint modes are cleared so no old target points back across the map.
        StopFigureHunt();
        Waypoint = null;
        WaypointFollowVehicle = -1;
        WaypointFollowRemoteSlot = -1;
        WaypointFollowQuestTarget = WaypointFollowMiniGameTarget =
            WaypointFollowAlbumTreasure = false;
        WaypointFollowAlbumTreasureIndex = -1;
        _waypointArmed = _waypointNearAnnounced = false;
        // Stream the world around the traveller before the arrival message.
        StreamLocalPlayerWorld(true);
        _worldMapTravelAttempt[local] = Environment.TickCount64;
        LastCraft = "🗺️ Aangekomen bij " + area.Name + "!";
        return true;
    }

    /// <summary>
    /// Stores the camera in the slot's own field, and also in Camera when a slot above 1 holds the
    /// UI.
    /// </summary>
    private void SetWorldMapTravelCamera(int local, Camera camera)
    {
        switch (local)
        {
            case 1: Camera = camera; break;
            case 2: Camera2 = camera; break;
            case 3: Camera3 = camera; break;
            default: Camera4 = camera; break;
        }
        if (_localUiSlot == local && local > 1) Camera = camera;
    }

    public WorldEdition Edition => World.Edition;
    public int PartsLayoutVersion => World.PartsLayoutVersion;
}
