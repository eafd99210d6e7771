/*
 * Turns the actor list into bounded state records with unique ids and applies such records back,
 * either as network snapshots or as save restores. Records of actors the current edition does not
 * allow are kept aside so they survive a save. A shared sleep vote lets local and remote sleepers
 * register in _sleepWaiting until everyone counted by SleepersNeeded is in bed. Remote actions and
 * world effects are checked before they change anything. The LAN lobby members only record
 * requests in counters and status text for a controller to read, next to pure formatting and
 * parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Core;
public sealed partial class Simulation
{
    public void SetLocalPlayers(int count)
    {
        // Going above one local player ends any arcade or board game before the new count is
        // stored.
        if (count > 1) { EndArcadeGame(); StopBoardGame(); }
        LocalPlayers = Math.Clamp(count, 1, 4);
        // Loops over a copy of the pilot values, so the loop is unaffected if ReleaseFigureCar
        // changes _figureCarPilots. Only peer-1 pilots whose local index is now beyond the player
        // count are released.
        foreach (FigureCarPilot pilot in new List<FigureCarPilot>(_figureCarPilots.Values))
        { if (pilot.Peer == 1 && pilot.Local > LocalPlayers) ReleaseFigureCar(pilot.Index, true); }
        // Each vehicle driven by a split-screen player who no longer exists loses its driver and
        // its motion. For example, going from 3 players to 2 frees a plane with PlaneSplitDriver
        // 3.
        if (PlaneSplitDriver > LocalPlayers) { PlaneSplitDriver = 0; AirplaneVelocity = Vector3.Zero; ResetAircraftControls(5); }
        if (HeliSplitDriver > LocalPlayers) { HeliSplitDriver = 0; HelicopterVelocity = Vector3.Zero; ResetAircraftControls(0); }
        if (BoatSplitDriver > LocalPlayers) { BoatSplitDriver = 0; BoatVelocity = Vector3.Zero; }
        if (TrainSplitDriver > LocalPlayers) { TrainSplitDriver = 0; TrainCartSpeed = 0f; }
        if (RocketSplitDriver > LocalPlayers) { RocketSplitDriver = 0; RocketVelocity = Vector3.Zero; }
        if (BalloonSplitDriver > LocalPlayers) { BalloonSplitDriver = 0; BalloonVelocity = Vector3.Zero; }
    }
    public Placeable Selected2 => PlaceableRegistry.All[HotbarIndex2];
    public Placeable Selected3 => PlaceableRegistry.All[HotbarIndex3];
    public Placeable Selected4 => PlaceableRegistry.All[HotbarIndex4];
    public List<NetEntityState> CaptureEntityStates() => CaptureEntityStates(128);

    /// <summary>
    /// Saves carry the actor list plus the stored records of actors from other editions.
    /// Actors are captured in priority order: vehicles first, then tames and persistent
    /// animals, then moving creatures, then everything else.
    /// </summary>
    public List<NetEntityState> CaptureSaveEntityStates()
    {
        // The save limit is 166, against 128 for network snapshots.
        List<NetEntityState> states = CaptureEntityStates(166);
        // Keep persistent records of actors outside the current edition separate from
        // the fixed 166 spawned records.
        HashSet<int> liveIds = new HashSet<int>(states.Select(state => state.Id));
        foreach (NetEntityState hidden in _inactiveEditionEntities)
        {
            // HashSet.Add returns false for an id already in the list, so a stored record never
            // duplicates a live actor's id.
            if (liveIds.Add(hidden.Id)) states.Add(hidden);
        }
        return states;
    }

    private List<NetEntityState> CaptureEntityStates(int limit)
    {
        List<NetEntityState> states = new List<NetEntityState>(Entities.Count);
        HashSet<int> usedIds = new HashSet<int>();
        // Each of the four passes walks the whole list and keeps only the entities of that pass's
        // priority, so higher-priority actors fill the limit first. Once the limit is reached, the
        // remaining entities get no record and no new id.
        for (int priority = 0; priority < 4 && states.Count < limit; priority++)
        {
            foreach (Entity entity in Entities)
            {
                if (states.Count >= limit) break;
                // Actors the edition does not allow are skipped and keep whatever NetworkId they
                // had.
                if (entity == null || entity.Model == null || !GameEditionRules.ActorAllowed(Edition, entity.Model)) continue;
                bool vehicle = Models.IsWorldFigure(entity.Model) || CityTransportCatalog.IsTransport(entity.Model);
                int thisPriority = vehicle ? 0 :
                    entity.Tamed || IsPersistentAnimal(entity) ? 1 :
                    entity.Model.Animated && !entity.Stationary ? 2 : 3;
                if (thisPriority != priority) continue;

                // Network ids are the authority boundary: never emit the same id twice.
                if (entity.NetworkId > 0 && usedIds.Add(entity.NetworkId))
                {
                    // Keeping an existing positive id pushes the counter past it, so later fresh
                    // ids cannot collide with it.
                    _nextEntityNetworkId = Math.Max(_nextEntityNetworkId, entity.NetworkId + 1);
                }
                else
                {
                    // A missing id (zero or negative) or a duplicate gets the next counter value
                    // not yet used in this capture. Example: ids 5, 5 and 0 with the counter at 6:
                    // the first keeps 5, the second gets 6, the third gets 7, and the counter ends
                    // at 8.
                    while (_nextEntityNetworkId <= 0 || usedIds.Contains(_nextEntityNetworkId))
                        _nextEntityNetworkId++;
                    entity.NetworkId = _nextEntityNetworkId++;
                    usedIds.Add(entity.NetworkId);
                }
                states.Add(new NetEntityState
                {
                    Id = entity.NetworkId,
                    ModelName = entity.Model.Name,
                    AppearanceSeed = entity.AppearanceSeed,
                    Stationary = entity.Stationary,
                    Pos = entity.Pos, Yaw = entity.Yaw, Phase = entity.Phase, Moving = entity.Moving,
                    Tamed = entity.Tamed,
                    DanceTimer = Math.Clamp(entity.DanceTimer, 0f, 60f),
                    WorkTimer = Math.Clamp(entity.WorkTimer, 0f, 60f),
                    BubbleTile = entity.CachedBubbleTile is >= 0 and < 250 ? entity.CachedBubbleTile : -1,
                    BubbleTimer = Math.Clamp(entity.BubbleHoldTimer, 0f, 30f),
                    PetName = entity.Tamed ? GetPetName(entity) : "",
                    FriendshipSeconds = entity.Tamed ? PetFriendshipSeconds(entity) : 0f,
                });
            }
        }
        return states;
    }
    public bool ApplyNetworkEntityStates(IReadOnlyList<NetEntityState> states)
    {
        return ApplyEntityStates(states, true);
    }

    public bool RestoreEntityStates(IReadOnlyList<NetEntityState> states)
    {
        return ApplyEntityStates(states, false);
    }

    private bool ApplyEntityStates(IReadOnlyList<NetEntityState> states, bool networkControlled)
    {
        // Restores may hold twice 166 records unless legacy prop actors are allowed, which leaves
        // room for the stored records of other editions.
        int limit = networkControlled ? 128 :
            (EditionRules.AllowLegacyPropActors ? 1 : 2) * 166;
        // A null list or one over the limit is rejected before anything changes.
        if (states == null || states.Count > limit) return false;

        List<(NetEntityState State, Model Model)> validated = new List<(NetEntityState, Model)>(states.Count);
        HashSet<int> ids = new HashSet<int>();
        foreach (NetEntityState state in states)
        {
            // Any bad record rejects the whole batch: a non-positive or repeated id, a missing or
            // long model name, non-finite numbers, timers outside their capture ranges, or a
            // position outside the world columns or the height band. Because validation finishes
            // before any mutation, a rejected snapshot leaves the simulation unchanged.
            if (state.Id <= 0 || !ids.Add(state.Id) ||
                string.IsNullOrWhiteSpace(state.ModelName) || state.ModelName.Length > 64 ||
                !float.IsFinite(state.Pos.X) || !float.IsFinite(state.Pos.Y) || !float.IsFinite(state.Pos.Z) ||
                !float.IsFinite(state.Yaw) || !float.IsFinite(state.Phase) ||
                !float.IsFinite(state.DanceTimer) || state.DanceTimer < 0f || state.DanceTimer > 60f ||
                !float.IsFinite(state.WorkTimer) || state.WorkTimer < 0f || state.WorkTimer > 60f ||
                state.BubbleTile < -1 || state.BubbleTile >= 250 ||
                !float.IsFinite(state.BubbleTimer) || state.BubbleTimer < 0f || state.BubbleTimer > 30f ||
                state.PetName == null || state.PetName.Length > 32 ||
                !float.IsFinite(state.FriendshipSeconds) || state.FriendshipSeconds < 0f ||
                state.FriendshipSeconds > 10000000f ||
                !World.InBounds((int)MathF.Floor(state.Pos.X), 0, (int)MathF.Floor(state.Pos.Z)) ||
                state.Pos.Y < -32f || state.Pos.Y > World.Height + 256f)
            {
                return false;
            }

            // The model name is looked up in turn among creatures, props, city transports and
            // world figures. The first match wins.
            Model model = Models.Creatures.Find(m => m.Name == state.ModelName) ??
                Models.Props.Find(m => m.Name == state.ModelName) ??
                CityTransportCatalog.Find(state.ModelName) ??
                Models.FindWorldFigure(state.ModelName);
            // A transport model is only accepted when IsCityTransport approves its catalog index.
            if (model == null || CityTransportCatalog.IsTransport(model) &&
                !IsCityTransport(CityTransportCatalog.IndexOf(model)))
                return false;
            validated.Add((state, model));
        }
        // For restores, at most 166 of the records may belong to actors this edition does not
        // allow.
        if (!networkControlled && validated.Count(pair => !GameEditionRules.ActorAllowed(Edition, pair.Model)) > 166)
            return false;

        // A complete network snapshot contains every authoritative actor. Recreating the
        // list avoids duplicated wanderers when the visible actor count alternates between
        // the lower and higher network priority partitions.
        Dictionary<int, Entity> existing = new Dictionary<int, Entity>();
        foreach (Entity candidate in Entities)
        {
            // If two live entities share an id, only the first is a candidate for reuse.
            if (candidate != null && candidate.NetworkId > 0 && !existing.ContainsKey(candidate.NetworkId))
                existing.Add(candidate.NetworkId, candidate);
        }

        HashSet<Entity> kept = new HashSet<Entity>();
        List<Entity> restored = new List<Entity>(validated.Count);
        List<NetEntityState> supportedStates = new List<NetEntityState>();
        foreach ((NetEntityState state, Model model) in validated)
        {
            if (!GameEditionRules.ActorAllowed(Edition, model))
            {
                // Disallowed actors are kept as raw records only for restores. A network snapshot
                // drops them but still reserves their ids.
                if (!networkControlled) supportedStates.Add(state);
                // Reserve the id even though this client does not simulate the creature.
                _nextEntityNetworkId = Math.Max(_nextEntityNetworkId, state.Id + 1);
                continue;
            }

            Entity actor = null;
            // An existing entity is reused only when the model, the appearance seed and the
            // stationary flag all match. A model that is not animated counts as stationary. In any
            // other case a new entity replaces it.
            if (existing.TryGetValue(state.Id, out Entity candidate) &&
                candidate.Model.Name == model.Name && candidate.AppearanceSeed == state.AppearanceSeed &&
                candidate.Stationary == (state.Stationary || !model.Animated))
            {
                actor = candidate;
            }
            bool created = actor == null;
            if (created)
            {
                actor = new Entity(state.Pos, model, state.AppearanceSeed, state.Stationary);
            }

            actor.NetworkId = state.Id;
            if (networkControlled)
            {
                // Network snapshots go through SetNetworkPose, which is told whether the entity is
                // new. Restores set the pose directly and clear HasNetworkTarget, so the local
                // wander AI drives the actor again.
                actor.SetNetworkPose(state.Pos, state.Yaw, state.Phase, created);
            }
            else
            {
                actor.Pos = state.Pos;
                actor.Yaw = state.Yaw;
                actor.Phase = state.Phase;
                actor.HasNetworkTarget = false;
            }
            actor.Moving = state.Moving;
            actor.Tamed = state.Tamed;
            actor.DanceTimer = Math.Clamp(state.DanceTimer, 0f, 60f);
            actor.WorkTimer = Math.Clamp(state.WorkTimer, 0f, 60f);
            actor.CachedBubbleTile = state.BubbleTile;
            actor.BubbleHoldTimer = Math.Clamp(state.BubbleTimer, 0f, 30f);
            RestorePetMemory(actor, state.PetName, state.FriendshipSeconds);
            kept.Add(actor);
            restored.Add(actor);
            _nextEntityNetworkId = Math.Max(_nextEntityNetworkId, state.Id + 1);
        }

        // Remove transient side-car state for actors that have vanished or been replaced.
        foreach (Entity stale in Entities)
        {
            // Entities not carried over lose their per-entity side tables before the list is
            // swapped, so the dictionaries do not keep references to removed actors.
            if (stale != null && !kept.Contains(stale)) ClearEntityMemory(stale);
        }
        Entities.Clear();
        Entities.AddRange(restored);
        if (!networkControlled)
        {
            _inactiveEditionEntities.Clear();
            _inactiveEditionEntities.AddRange(supportedStates);
            _inactiveEditionPersistentAnimals.Clear();
            // Persistent animal ids of hidden actors are recorded before the prune below, because
            // the prune removes every id that is not a restored actor.
            foreach (NetEntityState hidden in supportedStates)
                if (PersistentAnimalIds.Contains(hidden.Id)) _inactiveEditionPersistentAnimals.Add(hidden.Id);
            HashSet<int> restoredIds = new HashSet<int>();
            foreach (Entity actor in restored) if (actor.NetworkId > 0) restoredIds.Add(actor.NetworkId);
            PersistentAnimalIds.RemoveWhere(id => !restoredIds.Contains(id));
        }
        // Records whether the current actor list came from a network snapshot or from a restore.
        NetworkEntitiesControlled = networkControlled;
        return true;
    }

    /// <summary>
    /// Removes the entity from every per-entity dictionary this method covers. ApplyEntityStates
    /// calls it for entities that vanish or are replaced.
    /// </summary>
    private void ClearEntityMemory(Entity entity)
    {
        _humanWaveCool.Remove(entity);
        _schildpadLastPos.Remove(entity);
        _pinguinLastPos.Remove(entity);
        _tameAge.Remove(entity);
        _petPrintLastPos.Remove(entity);
        _petHugCooldown.Remove(entity);
        _petRibbonAge.Remove(entity);
        _lastWaterPos.Remove(entity);
        _petNames.Remove(entity);
    }
    // Sleeping: with others online, everyone must be in bed at once.
    public int SleepersInBed => _sleepWaiting.Keys.Count(IsCurrentSleepActor);
    /// <summary>
    /// Counts every active local player when the active-player mask is in use, otherwise one, plus
    /// each remote player. Example: two active local players and one remote give 3.
    /// </summary>
    public int SleepersNeeded =>
        (UsesActiveLocalPlayerMask ? Enumerable.Range(1, 4).Count(IsLocalPlayerActive) : 1) +
        (RemotePlayers?.Count ?? 0);
    /// <summary>
    /// Actor ids: 0 is the first local player, negative values -2..-4 are local split-screen slots
    /// 2..4, and positive values are remote slots.
    /// </summary>
    private int LocalSleepActorId => UsesActiveLocalPlayerMask && CurrentLocalUiSlot != 1 ? -CurrentLocalUiSlot : 0;
    private bool IsCurrentSleepActor(int actor)
    {
        // Actor 0 is valid without the mask, or when local player 1 is active.
        if (actor == 0) return !UsesActiveLocalPlayerMask || IsLocalPlayerActive(1);
        if (actor > 0) return RemotePlayers != null && RemotePlayers.Any(player => player.Slot == actor);
        return UsesActiveLocalPlayerMask && actor >= -4 && actor <= -2 && IsLocalPlayerActive(-actor);
    }
    private void BeginSleep() { _sleeping = true; _sleepClock = 0f; _sleepDayBumped = false; SleepFade = 0f; }
    private void UpdateSleepWaiting(float dt)
    {
        if (_sleepWaiting.Count == 0) return;
        _sleepWaitKeys.Clear();
        // Copies the keys first, because entries are removed or rewritten while iterating.
        _sleepWaitKeys.AddRange(_sleepWaiting.Keys);
        foreach (int actor in _sleepWaitKeys)
        {
            float left = _sleepWaiting[actor] - dt;
            // A vote expires once its 90-unit countdown, lowered by dt, runs out. It also goes
            // when its actor is no longer present.
            if (left <= 0f || !IsCurrentSleepActor(actor)) _sleepWaiting.Remove(actor);
            else _sleepWaiting[actor] = left;
        }
        // Night already passed: forget the vote.
        if (Time.Day >= 0.1f && Time.Day <= 0.65f) { _sleepWaiting.Clear(); return; }
        // Solo sleeping succeeds immediately through RequestSleep(); accepting 0/0 here would
        // mistake cleanup for a unanimous sleeper count.
        if (!_sleeping && SleepersNeeded > 0 && _sleepWaiting.Count >= SleepersNeeded)
        {
            _sleepWaiting.Clear();
            NetSleepSkips++;
            BeginSleep();
            LastCraft = "💤 Iedereen ligt in bed — samen naar de ochtend!";
        }
    }
    // Q lies the local player down; returns true once night actually passes.
    public bool RequestSleep(int slot)
    {
        // Refused while already sleeping or during the 0.1 to 0.65 stretch of the day.
        if (_sleeping) return false;
        if (Time.Day >= 0.1f && Time.Day <= 0.65f) return false;
        // Slot 0 means the local UI player and is mapped to that player's actor id.
        if (slot == 0) slot = LocalSleepActorId;
        if (!IsCurrentSleepActor(slot)) return false;
        int needed = SleepersNeeded;
        // With one sleeper needed, sleep begins at once and no vote is stored.
        if (needed <= 1) { BeginSleep(); return true; }
        // An actor can leave without going through UpdateSleepWaiting's cleanup.
        // Clear now so a Q press cannot be stranded behind a departed sleeper.
        foreach (int actor in _sleepWaiting.Keys.Where(actor => !IsCurrentSleepActor(actor)).ToArray())
            _sleepWaiting.Remove(actor);
        // The vote is keyed by actor, so pressing again only resets that actor's countdown and
        // never counts twice.
        _sleepWaiting[slot] = 90f;
        if (_sleepWaiting.Count >= needed)
        {
            _sleepWaiting.Clear();
            NetSleepSkips++;
            BeginSleep();
            LastCraft = "💤 Iedereen ligt in bed — samen naar de ochtend!";
            return true;
        }
        // Example: 2 of 3 needed actors in bed gives a waiting message and returns false.
        int waiting = _sleepWaiting.Count;
        LastCraft = $"💤 {waiting} van de {needed} liggen in bed — wachten op de anderen...";
        return false;
    }
    // Network-originated world actions must converge on the same authoritative result
    // as local interactions. This deliberately reuses the production taming, dance,
    // and sleep systems rather than mutating replicated state directly. The actor id
    // communicates an explicit intended target; proximity remains the security check.
    public bool ApplyNetworkEntityAction(int entityId, byte actionKind, Vector3 actorPosition, byte actionValue = 0, int netSlot = 1)
    {
        const byte Tame = 1, Dance = 2, Shoo = 4, Sleep = 8, CoopCollect = 16;
        // Each action kind is a bit flag, so one message can combine several actions. Kinds above
        // 31 and values above 3 are rejected before anything is applied.
        if (actionKind == 0 || actionKind > 31 || actionValue > 3 || entityId < 0 ||
            !float.IsFinite(actorPosition.X) || !float.IsFinite(actorPosition.Y) ||
            !float.IsFinite(actorPosition.Z)) return false;

        // An entityId of 0 means no target, which is valid for actions that do not need one.
        Entity target = entityId > 0 ? Entities.Find(entity => entity.NetworkId == entityId) : null;
        bool applied = false;

        if ((actionKind & Tame) != 0)
        {
            // Tame is checked first, so a bad or ineligible target rejects the whole message
            // before any other flag is applied. Stationary, non-animated, worker, vehicle and
            // world-figure actors cannot be tamed, nor the model named "Kind".
            if (target == null || target.Model == null || target.Stationary ||
                !target.Model.Animated || target.Model.Worker || target.Model.Name == "Kind" ||
                IsVehicle(target.Model) || Models.IsWorldFigure(target.Model)) return false;

            float x = target.Pos.X - actorPosition.X;
            float z = target.Pos.Z - actorPosition.Z;
            // The horizontal squared distance is compared against 36, a radius of 6.
            if (x * x + z * z > 36f) return false;
            // An already tamed target changes nothing and does not count as applied.
            if (!target.Tamed)
            {
                target.Tamed = true;
                _uniqueTamedSpecies.Add(target.Model.Name);
                string tamedName = GetPetName(target);
                LastCraft = tamedName + " de " + target.Model.Name +
                    " is via LAN jouw vriendje geworden.";
                applied = true;
            }
        }

        if ((actionKind & Dance) != 0)
        {
            foreach (Entity pet in Entities)
            {
                if (pet == null || !pet.Tamed) continue;
                float x = pet.Pos.X - actorPosition.X;
                float z = pet.Pos.Z - actorPosition.Z;
                // Dance reaches every tamed pet within a horizontal radius of 24. MathF.Max gives
                // each at least 5 dance seconds without shortening a longer dance.
                if (x * x + z * z > 24f * 24f) continue;
                pet.DanceTimer = MathF.Max(pet.DanceTimer, 5f);
                applied = true;
            }
        }

        if ((actionKind & Shoo) != 0)
            applied |= ShooAnimalsInRadius(actorPosition, DecodeAnimalShooRadius(actionValue)) > 0;

        // The sleep vote is cast for netSlot, a positive id for a remote player, or 0 for the
        // local UI player.
        if ((actionKind & Sleep) != 0) applied |= RequestSleep(netSlot);
        if ((actionKind & CoopCollect) != 0) applied |= StartCoopCollectFromNetwork();
        // True when at least one flagged action changed something.
        return applied;
    }

    // Remote clients may follow the host actors between snapshots. When a controlling
    // host is absent, the normal fixed-step wander AI must resume immediately.
    public void ClearNetworkEntityControl()
    {
        NetworkEntitiesControlled = false;
        // Clearing every target hands each entity back to local movement on the next step.
        foreach (Entity entity in Entities)
            if (entity != null) entity.HasNetworkTarget = false;
    }

    // Rainbows are global backdrop scenery, not private climate. When present, the host's
    // 3D focus must drive every client spatially; weather/light themselves remain local.
    public bool ApplyNetworkWorldEffects(bool hasRainbowAnchor, Vector3 rainbowAnchor)
    {
        // The anchor is checked only when one is sent. Without one, the rainbow anchor is cleared.
        if (hasRainbowAnchor && (!float.IsFinite(rainbowAnchor.X) || !float.IsFinite(rainbowAnchor.Y) ||
            !float.IsFinite(rainbowAnchor.Z) || !World.InBounds((int)rainbowAnchor.X, 0, (int)rainbowAnchor.Z)))
            return false;
        NetworkWorldEffectsControlled = true;
        RainbowWorldAnchor = hasRainbowAnchor ? rainbowAnchor : null;
        // Rainbow visibility follows the host's anchor while network control is on.
        _rainbowWasVisible = hasRainbowAnchor;
        return true;
    }
    public void ClearNetworkWorldEffectsControl()
    {
        NetworkWorldEffectsControlled = false;
        // Back under local control, visibility is taken again from the local weather fade.
        _rainbowWasVisible = Weather.RainbowFade > 0.05f;
    }
    // Reverse selector lookup for restored settings.
    public void SyncSettingsSelectors(Settings settings)
    {
        if (settings == null) return;
        // Values are bucketed by thresholds. Example: sensitivity 0.0025 selects 1, and view
        // distance 10 selects 1.
        SensitivitySel = settings.Sensitivity <= 0.0018f ? 0 : settings.Sensitivity <= 0.0036f ? 1 : 2;
        ViewDistanceSel = settings.ViewDistance <= 6 ? 0 : settings.ViewDistance <= 15 ? 1 : 2;
        // IndexOf returns -1 for a value that is not a listed step, which Math.Max turns into
        // selector 0.
        RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct));
        TextureQualitySel = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality));
        GraphicsPresetSel = Math.Clamp(settings.GraphicsPreset, 0, 3);
    }

    // 7 group tabs + "Alles".
    public void SetBlockBookFilter(int filter)
    {
        // Changing the filter returns to the first page and marks the book for redraw.
        BlockBookFilter = Math.Clamp(filter, 0, 7);
        BlockBookPage = 0;
        BlockBookDirty = true;
    }
    public bool SelectFromBlockBook(int placeableIndex)
    {
        // Out-of-range indices and placeables the edition forbids are refused without changing the
        // hotbar.
        if (placeableIndex < 0 || placeableIndex >= PlaceableRegistry.All.Count ||
            !EditionAllowsPlaceable(placeableIndex))
            return false;
        ResumeBuilding(CurrentLocalUiSlot);
        HotbarIndex = placeableIndex;
        Placeable item = PlaceableRegistry.All[placeableIndex];
        // One shared slot per side of the terrain/structure split — picking any
        // tile region or catalog buildable remembers it for quick switching.
        if (item.IsStructure) _lastStructureHotbarIndex = placeableIndex;
        else if (item.IsBlock) _lastBlockHotbarIndex = placeableIndex;
        // Each hotbar category also remembers its last pick.
        _lastHotbarCategoryItems[PlaceableRegistry.HotbarCategoryOf(placeableIndex)] = placeableIndex;
        LastCraft = item.BookGroupName + ": " + item.Name;
        // A successful pick closes the book.
        BlockBookOpen = false;
        BlockBookDirty = true;
        return true;
    }

    public int BuildUndoActions => _buildUndo.Actions;
    /// <summary>
    /// In a part world, undo is counted for the local UI slot (slot 1 when none is set). Otherwise
    /// it is the build undo count plus planetary undo, when a planetary layer exists.
    /// </summary>
    public int BuildUndoAvailable => World?.PartWorld != null ? PartUndoAvailable(_localUiSlot > 0 ? _localUiSlot : 1) :
        _buildUndo.Count + (Planetary == null ? 0 : PlanetaryBuildUndoAvailable(CurrentLocalUiSlot));
    /// <summary>
    /// The label comes from planetary undo when that holds the newest action, otherwise from the
    /// build undo stack.
    /// </summary>
    public string BuildUndoLastLabel => PlanetaryUndoIsNewest(CurrentLocalUiSlot) ?
        PlanetaryBuildUndoLastLabel(CurrentLocalUiSlot) : _buildUndo.LastActionLabel;

    public NetBlockDelta CreateLocalBlockDelta(int x, int y, int z, BlockType block)
    {
        // The delta for a cake bite carries the bite's slot and its previous block, so
        // the receiver can replay the bite.
        if (_currentCakeBite is { } biteTicket && biteTicket.X == x && biteTicket.Y == y &&
            biteTicket.Z == z && biteTicket.After == block)
        {
            return new NetBlockDelta(x, y, z, block, biteTicket.Before)
            { CakeLocalSlot = biteTicket.LocalSlot };
        }
        // When the block matches the current undo cell, the delta carries the cell's After value
        // and its before and after circuit settings. The cake case above passes Before instead.
        if (_buildUndo.CurrentUndoCell is { } cell && cell.X == x && cell.Y == y && cell.Z == z)
        {
            return new NetBlockDelta(x, y, z, block, cell.After)
            {
                ExpectedCircuitSetting = cell.AfterDeviceSetting,
                RestoreCircuitSetting = cell.BeforeDeviceSetting,
            };
        }
        // Any other change is sent as a plain delta after StampBuildContestDelta has processed it.
        return StampBuildContestDelta(new NetBlockDelta(x, y, z, block));
    }
    /// <summary>
    /// Also clears the building order and marks both books for redraw.
    /// </summary>
    public void ClearBuildUndoHistory() { _buildUndo.Clear(); _worldBuildingOrder.Clear(); BlockBookDirty = AdventureBookDirty = true; }

    // Local LAN lobby state. OS networking is owned by the launcher/backend; Core
    // exposes deterministic commands and truthful status that the live input path
    // consumes without blocking rendering or simulation.
    public int EffectiveLanPort => LanPort > 0 ? LanPort : 7757;
    /// <summary>
    /// Uses the first address when it is non-blank, otherwise loopback. Example: null ips with
    /// LanPort 0 give loopback with port 7757.
    /// </summary>
    public string LanJoinAddress(string[] ips)
    {
        return $"{(ips != null && ips.Length > 0 && !string.IsNullOrWhiteSpace(ips[0]) ? ips[0] : "127.0.0.1")}:{EffectiveLanPort}";
    }
    public string LanInviteStatus(string[] ips)
    {
        return ips != null && ips.Length > 0 && !string.IsNullOrWhiteSpace(ips[0])
            ? "Joincode: " + LanJoinAddress(ips)
            : "Nog geen LAN-IP gevonden; lokale test: " + LanJoinAddress(ips);
    }
    // Pure, deterministic status copy for the live LAN controller.
    public static string LanHostStatus(int connectedClients)
    {
        // The count includes the host itself, so 2 connected clients report 3 players.
        return connectedClients <= 0
            ? "Host actief. Wachten op een tweede speler..."
            : $"Host actief. {connectedClients + 1} spelers verbonden.";
    }

    /// <summary>
    /// Checks run in order. An infinite age means no snapshot yet. Up to 750 ms counts as fresh:
    /// world identity is checked first, then sync progress, then full sync. Up to 2500 ms counts as
    /// delayed, and anything older as no sync.
    /// </summary>
    public static string LanClientStatus(int slot, string address, double snapshotAgeMs,
        bool worldIdentityConfirmed = true, int worldSyncRemaining = 0, int worldSyncTotal = 0)
    {
        string target = string.IsNullOrWhiteSpace(address) ? "de host" : address.Trim();
        string who = slot >= 2 ? $"Speler {slot}" : "Client";
        if (double.IsPositiveInfinity(snapshotAgeMs))
            return who + " verbonden met " + target + ". Wachten op wereldsync...";
        if (snapshotAgeMs <= 750 && !worldIdentityConfirmed)
            return who + " verbonden met " + target + ". Wereldcode van de host controleren...";
        if (snapshotAgeMs <= 750 && worldSyncRemaining > 0)
        {
            // The total is raised to at least the remaining count, so loaded never goes negative.
            // Example: 30 remaining of 100 shows 70/100.
            int total = Math.Max(worldSyncTotal, worldSyncRemaining);
            int loaded = Math.Max(0, total - worldSyncRemaining);
            return $"{who} verbonden met {target}. Wereld laden: {loaded}/{total} wijzigingen.";
        }
        if (snapshotAgeMs <= 750)
            return who + " verbonden met " + target + ". Synchronisatie goed: wereld, tijd en weer gelijk.";
        if (snapshotAgeMs <= 2500)
            return $"{who} verbonden met {target}. Synchronisatie vertraagd ({snapshotAgeMs / 1000:0.0}s).";
        return $"{who} verbonden met {target}. Geen wereldsync sinds {snapshotAgeMs / 1000:0.0}s.";
    }

    /// <summary>
    /// Remote players are hidden only after at least one snapshot has arrived and more than 3000 ms
    /// have passed since the last.
    /// </summary>
    public static bool ShouldHideStaleRemotePlayers(long snapshotsReceived, double snapshotAgeMs)
        => snapshotsReceived > 0 && snapshotAgeMs > 3000d;

    public string LanLocalIpSummary(string[] ips)
    {
        // Only the first address is considered, and loopback counts as none. A second address is
        // not used as a fallback here.
        string first = ips != null && ips.Length > 0 && !string.IsNullOrWhiteSpace(ips[0]) &&
                       ips[0].Trim() != "127.0.0.1" ? ips[0].Trim() : "";
        return first.Length == 0
            ? $"Jouw IP: nog geen thuisnetwerk gevonden (poort {EffectiveLanPort})"
            : $"Jouw IP: {first} : {EffectiveLanPort}";
    }

    public string LanExtraAddressLine(string[] ips)
    {
        if (ips == null || ips.Length < 2) return string.Empty;
        string line = "Ook bereikbaar via: ";
        int extra = 0;
        // Lists at most indices 1 to 3, skipping blanks. Separators go only between shown entries.
        for (int i = 1; i < ips.Length && i < 4; i++)
        {
            if (string.IsNullOrWhiteSpace(ips[i])) continue;
            if (extra > 0) line += "  |  ";
            line += ips[i] + ":" + EffectiveLanPort;
            extra++;
        }
        return extra == 0 ? string.Empty : line;
    }

    // These commands do not synchronously change the network session. The LAN controller
    // consumes the request counters and only then confirms in the lobby status.
    public void RequestLanHost() { if (RefusedOwnCityLan(OwnCityLanRefusal)) return; LanHostRequests++; LanStatus = "Host starten aangevraagd..."; LanLobbyDirty = true; }
    public void RequestLanJoinLocal() { if (RefusedOwnCityLan(OwnCityLanJoinRefusal)) return; LanJoinLocalRequests++; LanLastJoinAddress = "127.0.0.1:" + EffectiveLanPort; LanStatus = "Lokale join aangevraagd..."; LanLobbyDirty = true; }
    public void RequestLanJoinAddressPrompt() { if (RefusedOwnCityLan(OwnCityLanJoinRefusal)) return; LanJoinAddressPromptRequests++; LanStatus = "Vul het IP-adres van de host-laptop in..."; LanLobbyDirty = true; }
    public void RequestLanNamePrompt() { LanNamePromptRequests++; LanStatus = "Kies jouw naam voor samen spelen..."; LanLobbyDirty = true; }
    public void RequestLanCopyJoinCode() { LanCopyJoinCodeRequests++; LanStatus = "Joincode kopiëren aangevraagd..."; LanLobbyDirty = true; }
    public void RequestLanDiscoverHost() { if (RefusedOwnCityLan(OwnCityLanJoinRefusal)) return; LanDiscoverHostRequests++; LanStatus = "Host zoeken op het thuisnetwerk..."; LanLobbyDirty = true; }
    public void RequestLanJoinRemote(string host, int port)
    {
        // A blank host is ignored silently, before the refusal check.
        if (string.IsNullOrWhiteSpace(host)) return;
        if (RefusedOwnCityLan(OwnCityLanJoinRefusal)) return;
        LanRemoteHost = host.Trim();
        // A non-positive port falls back to the effective LAN port.
        LanRemotePort = port > 0 ? port : EffectiveLanPort;
        LanLastJoinAddress = LanRemoteHost + ":" + LanRemotePort;
        LanJoinRemoteRequests++;
        LanStatus = "Verbinden met " + LanLastJoinAddress + "...";
        LanLobbyDirty = true;
    }
    // Optional :port suffix; invalid ports or path-like input are explicit failures.
    public static bool TryParseLanEndpoint(string value, int defaultPort, out string host, out int port)
    {
        host = "";
        // The out values are set first, so a failed parse still leaves an empty host and a usable
        // port.
        port = defaultPort > 0 ? defaultPort : 7757;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string text = value.Trim();
        int colon = text.LastIndexOf(':');
        // Only the last colon is split, and only when it is neither the first nor the last
        // character. Example: name:8000 gives host name and port 8000. A port of 0 or above 65535
        // fails.
        if (colon > 0 && colon < text.Length - 1)
        {
            if (!int.TryParse(text[(colon + 1)..], out int parsed) || parsed < 1 || parsed > 65535) return false;
            port = parsed;
            text = text[..colon].Trim();
        }
        // The host must be 1 to 253 characters with no spaces, slashes or backslashes.
        if (text.Length == 0 || text.Length > 253 || text.Contains(' ') || text.Contains('/') || text.Contains('\\')) return false;
        host = text;
        return true;
    }
    public void RequestLanFirewall() { LanFirewallRequests++; LanStatus = "Firewall toestaan aangevraagd..."; LanLobbyDirty = true; }
    public void RefreshLanStatus(string[] ips) { LanStatus = LanInviteStatus(ips); LanLobbyDirty = true; }
    /// <summary>Asks to open this world for LAN play; see RequestLanHost.</summary>
    public void RequestLanHostArmed() => RequestLanHost();
    /// <summary>Asks to stop LAN play; see RequestLanDisconnect.</summary>
    public void RequestLanStop() => RequestLanDisconnect();
    public void RequestLanDisconnect() { LanDisconnectRequests++; LanStatus = "LAN stoppen aangevraagd..."; LanLobbyDirty = true; }
    public bool FollowNearestLanPlayer()
    {
        NetRemotePlayer nearest = default;
        bool found = false;
        float best = float.MaxValue;
        if (RemotePlayers != null)
        {
            foreach (NetRemotePlayer candidate in RemotePlayers)
            {
                if (candidate.Slot <= 0) continue;
                float distance = Vector3.DistanceSquared(Player.Position, candidate.Pos);
                // Uses squared distance. On a tie the earlier player is kept, and players with
                // slot 0 or below are skipped.
                if (distance >= best) continue;
                nearest = candidate;
                best = distance;
                found = true;
            }
        }
        // With no other player, a message is shown and no follow is started.
        if (!found) { LastCraft = "Nog geen andere LAN-speler verbonden."; return false; }
        return FollowLanPlayer(nearest.Slot);
    }
}
