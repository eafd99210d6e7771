/*
 * Collects city and planetary save lines into pending buffers while a world loads, applies them
 * afterwards, and runs the per-frame update for up to four local players. During a load,
 * ReadCityLine and ReadPlanetaryLine only parse and buffer. FinishCityLandLoad rebuilds the
 * landscape, FinishCityPropLoad refills scenery and roads, and FinishCityLoad marks affected
 * chunks for regeneration. FinishPlanetaryLoad rebuilds the planetary runtime from the buffered
 * JSON. Each frame, a slot with an active planetary runtime is routed through
 * UpdatePlanetaryActor, which advances the planetary actor first. It then runs the legacy update
 * with emptied input and copies the resulting pose back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns true when the key belongs to the city data, even if its value is rejected, and false
    /// otherwise so other line readers can try the key. Malformed, oversized or over-cap entries
    /// are dropped without an error.
    /// </summary>
    private bool ReadCityLine(string key, string value)
    {
        if (key == "cityterrainfeaturesreader")
        {
            // A second reader line sets the duplicate flag, and FinishCityLandLoad later rejects
            // the whole load because of it.
            if (_pendingTerrainReader != null) _duplicateTerrainReader = true;
            // A null value still records a reader, so the finish step knows terrain features were
            // announced.
            _pendingTerrainReader = value ?? "invalid";
            return true;
        }
        if (key == "cityterrainfeatures")
        {
            if (_pendingTerrainFeatures != null) _duplicateTerrainFeatures = true;
            // Empty values and values over 32768 characters become the text "invalid" rather than
            // null. The entry therefore still counts as seen for the duplicate check and for
            // FinishCityLandLoad.
            _pendingTerrainFeatures = value is { Length: > 0 and <= 32768 } ? value : "invalid";
            return true;
        }
        if (key == "citygoal")
        {
            if (value != null) ReadCityGoalLine(value);
            return true;
        }
        // City-works keys get their chance before the remaining keys. A true result means that
        // reader consumed the line.
        if (ReadCityWorksLine(key, value)) return true;
        if (key == "cityradius")
        {
            // The radius is only kept when a landscape exists, and values of zero or below are
            // ignored later in FinishCityLandLoad.
            if (World.Landscape != null && TryParseInt(value, out int radius)) _pendingBuildRadius = radius;
            return true;
        }
        if (key == "cityrides")
        {
            if (World.Landscape != null) World.PlacedSetRideSlots = value;
            return true;
        }
        if (key == "cityframes")
        {
            if (World.Landscape != null) World.AreaFramesText = value;
            return true;
        }
        if (key == "citylaunch")
        {
            if (World.Landscape != null) World.LaunchPlaceText = value;
            return true;
        }
        // From here on only the six listed keys are handled, and each of them needs a non-null
        // value.
        if (key is not ("cityland" or "cityregion" or "citybare" or "cityprop" or "cityroad" or "cityplaza"))
            return false;
        if (value == null) return true;

        if (key == "cityroad")
        {
            // A road line is skipped when there is no road store, the text exceeds 96 characters,
            // or 2048 roads are already pending. It needs 9 or 10 '|'-separated fields, and only a
            // tenth field of exactly "1" sets the flag. With nine fields, or with a tenth field of
            // "0", the flag stays false.
            if (World.Roads == null || value.Length > 96 || _pendingCityRoads.Count >= 2048) return true;
            string[] road = value.Split('|');
            if ((road.Length is 9 or 10) &&
                TryParseInt(road[0], out int roadId) &&
                CityRoadNames.TryParse(road[1], out CityRoadKind roadKind) &&
                CityRoadNames.TryParse(road[2], out CityRoadShape roadShape) &&
                TryParseInt(road[3], out int field3) && TryParseInt(road[4], out int field4) &&
                TryParseInt(road[5], out int field5) && TryParseInt(road[6], out int field6) &&
                TryParseInt(road[7], out int field7) && TryParseInt(road[8], out int field8))
            {
                bool flagged = road.Length == 10 && road[9] == "1";
                _pendingCityRoads.Add(new CityRoad(roadId, roadKind, roadShape, field3, field4, field5, field6, field7, field8, flagged));
            }
            return true;
        }
        if (key == "cityplaza")
        {
            // A plaza needs exactly six fields, and pending plazas are capped at 1024.
            if (World.Roads == null || value.Length > 96 || _pendingCityPlazas.Count >= 1024) return true;
            string[] plaza = value.Split('|');
            if (plaza.Length == 6 &&
                TryParseInt(plaza[0], out int plazaId) &&
                CityRoadNames.TryParse(plaza[1], out CityPlazaKind plazaKind) &&
                TryParseInt(plaza[2], out int field2) && TryParseInt(plaza[3], out int field3) &&
                TryParseInt(plaza[4], out int field4) && TryParseInt(plaza[5], out int field5))
                _pendingCityPlazas.Add(new CityPlaza(plazaId, plazaKind, field2, field3, field4, field5));
            return true;
        }
        if (key == "cityland")
        {
            // Only the first template that parses is kept, and later cityland lines are ignored.
            if (World.Landscape != null && !_pendingCityLand.HasValue &&
                CityLandscape.TryParseTemplate(value, out CityLandscapeTemplate template))
                _pendingCityLand = template;
            return true;
        }
        if (key == "cityregion")
        {
            // Region coordinates go through TryParseWhole, not TryParseInt. The third field is
            // kept as raw text and only parsed by TryLoadRegion in FinishCityLandLoad.
            if (World.Landscape == null || value.Length > 1048 || _pendingCityRegions.Count >= 65536) return true;
            string[] region = value.Split('|');
            if (region.Length == 3 && TryParseWhole(region[0], out int regionX) && TryParseWhole(region[1], out int regionZ))
                _pendingCityRegions.Add((regionX, regionZ, region[2]));
            return true;
        }
        if (key == "citybare")
        {
            // Each bare entry is an x|z pair that FinishCityLandLoad marks as cleared forest.
            if (World.Landscape == null || value.Length > 24 || _pendingCityBare.Count >= 65536) return true;
            string[] bare = value.Split('|');
            if (bare.Length == 2 && TryParseInt(bare[0], out int bareX) && TryParseInt(bare[1], out int bareZ))
                _pendingCityBare.Add((bareX, bareZ));
            return true;
        }

        // Only "cityprop" can reach this point.
        if (World.Scenery == null || value.Length > 96 || _pendingCityProps.Count >= 32768) return true;
        string[] prop = value.Split('|');
        // Variant must be 0 to 2 and turn 0 to 3 before the byte casts, so a cast never wraps. A
        // line with variant 3 is dropped whole.
        if (prop.Length == 7 &&
            TryParseInt(prop[0], out int propId) &&
            CityProps.TryParse(prop[1], out CityPropKind propKind) &&
            TryParseInt(prop[2], out int variant) &&
            TryParseInt(prop[3], out int x) && TryParseInt(prop[4], out int y) && TryParseInt(prop[5], out int z) &&
            TryParseInt(prop[6], out int turn) &&
            variant is >= 0 and <= 2 && turn is >= 0 and <= 3)
            _pendingCityProps.Add(new CityProp(propId, propKind, (byte)variant, x, y, z, (byte)turn));
        return true;
    }

    /// <summary>
    /// Runs at most once per load because of _cityLandLoaded. Without a landscape it returns before
    /// setting that flag. When no cityland line was read, the default template is used.
    /// </summary>
    internal void FinishCityLandLoad()
    {
        if (_cityLandLoaded || World.Landscape is not { } landscape) return;
        _cityLandLoaded = true;
        CityLandscapeTemplate template = _pendingCityLand.GetValueOrDefault();
        // Measured before Reset, so earlier edits or terrain features, or a switch of template,
        // still force column regeneration after the reset.
        bool changed = landscape.EditedRegions > 0 || landscape.TerrainFeatureCount > 0 || landscape.Template != template;
        landscape.Reset(template);
        if (_pendingBuildRadius > 0) landscape.ExtendBuildArea(_pendingBuildRadius);
        if (_pendingTerrainFeatures != null || _pendingTerrainReader != null)
        {
            // Announced terrain features must arrive as exactly one features line and one reader
            // line carrying the expected reader tag, and they must load. Any failure throws and
            // stops the world from loading.
            if (_pendingTerrainFeatures == null || _duplicateTerrainFeatures || _duplicateTerrainReader ||
                _pendingTerrainReader != "funcraft-native-terrain-features-v1" ||
                !landscape.LoadTerrainFeatures(_pendingTerrainFeatures))
                throw new InvalidDataException("De opgeslagen berglaag is beschadigd of dubbel; de wereld is niet geladen.");
        }
        // Pending terrain text is dropped only after the check above has passed.
        _pendingTerrainFeatures = null;
        _pendingTerrainReader = null;
        // TryLoadRegion's result is not checked, so a region that fails to load does not stop the
        // others.
        foreach (var (regionX, regionZ, regionText) in _pendingCityRegions)
            landscape.TryLoadRegion(regionX, regionZ, regionText);
        _pendingCityRegions.Clear();
        foreach (var (bareX, bareZ) in _pendingCityBare)
            landscape.SetForestCleared(bareX, bareZ, true);
        _pendingCityBare.Clear();
        // Regenerates when anything differed before the reset or when regions or terrain features
        // were loaded now.
        if (changed || landscape.EditedRegions > 0 || landscape.TerrainFeatureCount > 0)
            World.RegenerateLoadedColumns();
        // The spawn is recomputed after the terrain is final, because the ground it stands on may
        // have changed.
        SpawnPos = Gen.Spawn();
    }

    /// <summary>
    /// Scenery and roads are cleared before loading, so the save replaces what was there instead of
    /// merging with it. A missing store is skipped through the null-conditional calls. Scenery
    /// lanterns are restored only after all props are in place.
    /// </summary>
    private void FinishCityPropLoad()
    {
        World.Scenery?.Clear();
        foreach (CityProp prop in _pendingCityProps)
            World.Scenery?.TryLoad(in prop);
        _pendingCityProps.Clear();
        World.Roads?.Clear();
        foreach (CityRoad road in _pendingCityRoads)
            World.Roads?.TryLoad(in road);
        foreach (CityPlaza plaza in _pendingCityPlazas)
            World.Roads?.TryLoad(in plaza);
        _pendingCityRoads.Clear();
        _pendingCityPlazas.Clear();
        World.PartsTerrainSource?.RestoreSceneryLanterns();
    }

    /// <summary>
    /// Gathers every chunk whose generated content depends on city data, invalidates those chunks,
    /// and then finishes works, the rover and the terrain-feature history.
    /// </summary>
    private void FinishCityLoad()
    {
        var chunks = new HashSet<(int, int)>(CellComparer.Instance);
        if (World.Landscape is { } landscape)
        {
            foreach (var (regionX, regionZ, _) in landscape.Regions())
                chunks.Add((regionX, regionZ));
            foreach (var cleared in landscape.ClearedForest())
                chunks.Add(cleared);
        }
        if (World.Scenery is { Count: > 0 } scenery)
        {
            // Each chunk holding props also marks its 8 neighbours. For a prop chunk at (4,-2)
            // that adds x 3 to 5 and z -3 to -1, nine chunks in all.
            foreach (var (chunkX, chunkZ) in scenery.ChunksWithProps)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        chunks.Add((chunkX + dx, chunkZ + dz));
        }
        if (World.Roads is { IsEmpty: false } roads)
            chunks.UnionWith(roads.Chunks);
        if (chunks.Count > 0)
            World.PartWorld.InvalidateGeneratedChunks(chunks);
        FinishCityWorksLoad();
        EnsureOwnCityRover();
        RestoreTerrainFeatureHistory();
    }

    /// <summary>
    /// Sets the car's height to the static support under its footprint, searching from 64 units
    /// above it. Without a support height, Y is left unchanged.
    /// </summary>
    private void SeatOwnCityCar(Entity car)
    {
        car.TerrainClearance = 1.05f;
        float halfWidth = 1f;
        float halfLength = 1.5f;
        float cos = MathF.Abs(MathF.Cos(car.Yaw));
        float sin = MathF.Abs(MathF.Sin(car.Yaw));
        // These give the axis-aligned half-extents of a 2 by 3 footprint turned by yaw. At yaw 0
        // they are 1 and 1.5, at π/2 they are 1.5 and 1, and at 45° both are about 1.77.
        float extentX = halfWidth * cos + halfLength * sin;
        float extentZ = halfWidth * sin + halfLength * cos;
        float? support = World.PartStaticSupportHeight(
            new Vector2(car.Pos.X - extentX, car.Pos.Z - extentZ),
            new Vector2(car.Pos.X + extentX, car.Pos.Z + extentZ),
            car.Pos.Y + 64f, 0f);
        if (support is { } height) car.Pos.Y = height;
    }

    /// <summary>
    /// Called after landscape regions change. It moves transport entities near those regions out of
    /// water and back onto the ground, then makes rails follow the new land.
    /// </summary>
    private void OwnCityLandscapeApplied(IReadOnlyCollection<(int, int)> regions)
    {
        SpawnPos = Gen.Spawn();
        foreach (Entity entity in Entities)
        {
            if (!CityTransportCatalog.IsTransport(entity.Model)) continue;
            // Flooring before the shift keeps negative coordinates right: x -0.5 floors to -1, and
            // -1 >> 4 is chunk -1, which matches the 16-wide chunks.
            int chunkX = (int)MathF.Floor(entity.Pos.X) >> 4;
            int chunkZ = (int)MathF.Floor(entity.Pos.Z) >> 4;
            bool near = false;
            foreach (var (regionX, regionZ) in regions)
            {
                // An entity counts as near when its chunk is within one chunk of a changed region
                // on both axes.
                if (Math.Abs(regionX - chunkX) <= 1 && Math.Abs(regionZ - chunkZ) <= 1)
                {
                    near = true;
                    break;
                }
            }
            if (!near) continue;
            if (World.PartsTerrainSource.HasWater((int)MathF.Floor(entity.Pos.X), (int)MathF.Floor(entity.Pos.Z)) &&
                World.CityStandingSpot(entity.Pos.X, entity.Pos.Z, out Vector3 spot))
                entity.Pos = spot;
            SeatOwnCityCar(entity);
        }
        CityRailsFollowLand(regions);
    }

    public PlanetaryRuntime? Planetary { get; private set; }

    /// <summary>
    /// Creates the runtime and seats ships only the first time. Compatibility is synced for all
    /// four slots on every call.
    /// </summary>
    public void EnablePlanetaryRoundWorld()
    {
        if (Planetary == null)
        {
            Planetary = new PlanetaryRuntime(this);
            Planetary.SeatShipsAtLaunchPlace();
        }
        for (int slot = 1; slot <= 4; slot++)
            Planetary.SyncCompatibility(slot);
    }

    /// <summary>
    /// Clears any runtime, so a save without a planetary line loads without one.
    /// </summary>
    internal void BeginPlanetaryLoad()
    {
        Planetary = null;
        _pendingPlanetarySave = null;
    }

    internal void WritePlanetaryLines(List<string> lines)
    {
        // The state is written as Base64 of UTF-8 JSON, which keeps it on one line.
        if (Planetary != null)
            lines.Add("planetaryUniverse=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Planetary.SaveStateJson())));
    }

    internal bool ReadPlanetaryLine(string key, string value)
    {
        if (key != "planetaryuniverse") return false;
        // A second planetary line, or a value over 8,388,608 characters, is rejected outright.
        if (_pendingPlanetarySave != null || value.Length > 8388608)
            throw new InvalidDataException("Ongeldige bolwereldopslag.");
        try
        {
            // The strict decoder throws on invalid UTF-8. That error and bad Base64 are both
            // turned into InvalidDataException below.
            _pendingPlanetarySave = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value));
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
        {
            throw new InvalidDataException("De bolwereldopslag is beschadigd.", ex);
        }
        return true;
    }

    /// <summary>
    /// The runtime is assigned only after TryRestoreJson succeeds. After a failure, Planetary keeps
    /// the null that BeginPlanetaryLoad set.
    /// </summary>
    internal void FinishPlanetaryLoad()
    {
        if (_pendingPlanetarySave == null) return;
        var restored = new PlanetaryRuntime(this);
        if (!restored.TryRestoreJson(_pendingPlanetarySave))
            throw new InvalidDataException("De bolwereldopslag is ongeldig of past niet bij deze wereld.");
        restored.SeatShipsAtLaunchPlace();
        Planetary = restored;
        _pendingPlanetarySave = null;
        for (int slot = 1; slot <= 4; slot++)
            restored.SyncCompatibility(slot);
    }

    /// <summary>
    /// True when the slot uses any vehicle, mount, seat or ride, where a vehicle index of 1 counts
    /// the same as none. Otherwise it is true only for slot 1 while an arcade or board game is
    /// active.
    /// </summary>
    private bool LegacyPlanetaryVehicle(int slot)
    {
        int vehicle = LocalVehicleIndex(slot);
        if ((vehicle < 0 || vehicle == 1) &&
            FigureCarForLocal(slot) < 0 && !IsLocalPetMounted(slot) && !IsLocalPlayerSeated(slot) &&
            !IsThemeParkRider(slot) && !IsBrickSkiing(slot) && !InTownVehicleFor(slot) && !OnTownRideFor(slot))
            return (ArcadeActive || BoardGameActive) && slot == 1;
        return true;
    }

    internal bool UsesLegacyPlanetaryVehicleCamera(int slot) => LegacyPlanetaryVehicle(slot);

    /// <summary>
    /// Applies only while the planetary runtime drives motion and the actor is on foot on a surface
    /// chart. The planetary eye and view basis are mapped into that chart's local coordinates.
    /// </summary>
    private void RestorePlanetaryChartAimCamera(int slot, ref Camera camera)
    {
        if (!_planetaryOwnsMotion || Planetary == null) return;
        var actor = Planetary.Actor(slot);
        if (actor.Mounted || !actor.IsLegacyCompatible ||
            !World.TryGetSurfaceChart(actor.CompatibilityPosition.X, actor.CompatibilityPosition.Z, out var chart))
            return;
        camera.Eye = chart.ToOriginal(actor.ViewEye);
        camera.UseExplicitBasis = true;
        camera.ExplicitForward = chart.ToLocalDirection(actor.ViewForward).ToVector3();
        camera.ExplicitUp = chart.ToLocalDirection(actor.ViewUp).ToVector3();
    }

    public void Update(FrameInput input, float dt)
    {
        // A board game, arcade, venue or result screen that takes the frame ends it, so no
        // movement or camera update runs.
        if (HandleBoardGameFrame(input, dt) || TryStartBoardGameStation(input)) return;
        if (HandleArcadeFrame(input, dt) || TryStartArcadeStation(input) || TryStartGameVenue(input)) return;
        if (TryDismissLegacyMiniGameResult(input)) return;
        GardenGameFrame(1, ref input, dt);
        // The planetary path runs only when the local UI slot is 1 or below. The view bob, foot
        // camera and debug camera follow the same condition.
        if (Planetary != null && _localUiSlot <= 1) UpdatePlanetaryActor(1, input, dt);
        else UpdateLegacy(input, dt);
        if (_localUiSlot <= 1)
        {
            UpdateViewBob(1, dt);
            UpdateFootCamera(1, dt);
            ApplyDebugCamera();
        }
        DoubleJumpFeedback(1);
        RefreshArcadeStationHint();
        RefreshBoardGameHint();
        RefreshGameVenueHint();
    }

    public void UpdatePlayer2(in FrameInput frame, float dt)
    {
        if (TryStartGameVenueForLocal(2, frame)) return;
        // A copy is needed because GardenGameFrame takes the input by ref, while the frame arrives
        // as a read-only in parameter.
        FrameInput input = frame;
        GardenGameFrame(2, ref input, dt);
        if (Planetary == null) UpdatePlayer2Legacy(in input, dt);
        else if (IsLocalPlayerActive(2)) UpdatePlanetaryActor(2, input, dt);
        UpdateViewBob(2, dt);
        UpdateFootCamera(2, dt);
        DoubleJumpFeedback(2);
    }

    public void UpdatePlayer3(in FrameInput frame, float dt)
    {
        if (TryStartGameVenueForLocal(3, frame)) return;
        FrameInput input = frame;
        GardenGameFrame(3, ref input, dt);
        if (Planetary == null) UpdatePlayer3Legacy(in input, dt);
        else if (IsLocalPlayerActive(3)) UpdatePlanetaryActor(3, input, dt);
        UpdateViewBob(3, dt);
        UpdateFootCamera(3, dt);
        DoubleJumpFeedback(3);
    }

    public void UpdatePlayer4(in FrameInput frame, float dt)
    {
        if (TryStartGameVenueForLocal(4, frame)) return;
        FrameInput input = frame;
        GardenGameFrame(4, ref input, dt);
        if (Planetary == null) UpdatePlayer4Legacy(in input, dt);
        else if (IsLocalPlayerActive(4)) UpdatePlanetaryActor(4, input, dt);
        UpdateViewBob(4, dt);
        UpdateFootCamera(4, dt);
        DoubleJumpFeedback(4);
    }

    private void UpdatePlanetaryActor(int slot, FrameInput input, float dt)
    {
        // A non-finite dt becomes 0, and the clamp caps a long frame: a dt of 0.4 is treated as
        // 0.25.
        if (!float.IsFinite(dt)) dt = 0f;
        dt = Math.Clamp(dt, 0f, 0.25f);
        HandleChessInput(slot, ref input);

        var planetary = Planetary!;
        var actor = planetary.Actor(slot);
        actor.Walker.Air = LocalPlayer(slot).Air;
        planetary.EnsureLandingChart(slot);
        // Keeps the legacy path for a walker outside a landing chart, or on a chart whose Half is
        // not 0. The exception is a mount toggle this frame while a rocket can be mounted.
        bool aircraftAimed =
            World.PartWorld != null && !actor.Mounted && actor.IsLegacyCompatible &&
            (!World.TryGetSurfaceChart(actor.CompatibilityPosition.X, actor.CompatibilityPosition.Z, out var surfaceForMount) ||
                surfaceForMount.Half != 0) &&  // a nearby landing chart keeps the default Half of 0
            (!input.MountToggle || !planetary.CanMountRocket(slot));
        // && binds tighter than ||, so this reads (not mounted and in a legacy vehicle) or
        // aircraftAimed.
        bool legacy = !actor.Mounted && LegacyPlanetaryVehicle(slot) || aircraftAimed;
        if (legacy)
        {
            // Legacy cameras drop the explicit basis so that yaw and pitch drive the view again.
            switch (slot)
            {
                case 1: Camera.UseExplicitBasis = false; break;
                case 2: Camera2.UseExplicitBasis = false; break;
                case 3: Camera3.UseExplicitBasis = false; break;
                default: Camera4.UseExplicitBasis = false; break;
            }
        }

        bool pedestrianJumpBefore = false;
        var pedestrianPositionBefore = actor.CompatibilityPosition;
        // The planetary actor moves first. Afterwards the movement, look and mode inputs are
        // zeroed, so the legacy update that follows does not move the player a second time.
        if (!legacy)
        {
            bool attemptingMount = actor.Mounted || (input.MountToggle && planetary.CanMountRocket(slot));
            var planetaryInput = HideSeekPreparationInput(RaceCountdownInput(input, LocalPlayer(slot)), slot);
            // With an overlay open, the actor receives no movement, jump or mount input.
            if (AnyOverlayOpen)
            {
                planetaryInput.MoveF = planetaryInput.MoveS = planetaryInput.Throttle = 0f;
                planetaryInput.Jump = planetaryInput.Crouch = planetaryInput.ToggleFly =
                    planetaryInput.MountToggle = false;
            }
            pedestrianJumpBefore = planetaryInput.Jump && !planetaryInput.Crouch;
            planetary.Advance(slot, planetaryInput, dt);
            planetary.SyncCompatibility(slot);
            HandleBrickPartBuilding(slot, ref input, dt, lookAlreadyApplied: true);
            HandlePlanetaryBuilding(slot, ref input);
            input.MoveF = input.MoveS = input.Throttle = input.LookYaw = input.LookPitch = 0f;
            input.Jump = input.Crouch = input.Sprint = input.ToggleFly = false;
            // A mount attempt consumes the toggle and camera cycling, so the legacy update does
            // not handle the same press again.
            if (attemptingMount) input.MountToggle = input.CycleCameraView = false;
        }
        else if (planetary.NativeLan == null && slot == 1)
            planetary.AdvanceUnpilotedRockets(dt);

        // These values are captured before the legacy update so that any change it makes can be
        // detected below.
        var compatibilityBefore = LocalPlayer(slot).Position;
        var velocityBefore = LocalPlayer(slot).Velocity;
        bool flyingBefore = LocalPlayer(slot).Flying;
        bool onGroundBefore = LocalPlayer(slot).OnGround;
        bool rocketAliveBefore = RocketAlive;
        // The rocket flags are cleared for the legacy call. The finally block ORs the earlier
        // RocketAlive value back in.
        _planetaryOwnsMotion = !legacy;
        InRocket = false;
        RocketSplitDriver = 0;
        RocketAlive = false;
        try
        {
            switch (slot)
            {
                case 1: UpdateLegacy(input, dt); break;
                case 2: UpdatePlayer2Legacy(input, dt); break;
                case 3: UpdatePlayer3Legacy(in input, dt); break;
                default: UpdatePlayer4Legacy(in input, dt); break;
            }
            if (!actor.Mounted && actor.IsLegacyCompatible && !legacy)
                SupportPlayerOnBoatDeck(LocalPlayer(slot), pedestrianPositionBefore, pedestrianJumpBefore);
            // The legacy pose is copied into the planetary actor for unmounted players when the
            // legacy path ran, when a legacy vehicle is in use, or when position or velocity moved
            // more than 1e-6 squared (0.001 units). A change in flying or grounded state also
            // counts.
            if (!actor.Mounted &&
                (legacy || LegacyPlanetaryVehicle(slot) ||
                    Vector3.DistanceSquared(compatibilityBefore, LocalPlayer(slot).Position) > 1e-6f ||
                    Vector3.DistanceSquared(velocityBefore, LocalPlayer(slot).Velocity) > 1e-6f ||
                    flyingBefore != LocalPlayer(slot).Flying || onGroundBefore != LocalPlayer(slot).OnGround))
                planetary.AdoptCompatibilityPose(slot, LegacyPlanetaryVehicle(slot));
        }
        finally
        {
            // The finally block runs even if the legacy update throws, so the motion flag is reset
            // and sync, revision and hint still happen.
            _planetaryOwnsMotion = false;
            RocketAlive = rocketAliveBefore || RocketAlive;
            planetary.SyncCompatibility(slot);
            planetary.UpdateImportedRevision();
            RefreshPlanetaryHint(slot);
        }
    }

    /// <summary>True when the player's newest overall build/deletion action came from the planetary surface.</summary>
    private bool PlanetaryUndoIsNewest(int slot)
    {
        if (Planetary == null ||
            _planetUndo[slot] is not { Count: > 0 } planetary)
            return false;
        if (_buildUndo.Count == 0) return true;
        // Compares order stamps, using 0 when the world order list is empty. A planetary stamp of
        // 12 against a world stamp of 9 gives true.
        return planetary[^1].Order > (_worldBuildingOrder.Count == 0 ? 0L : _worldBuildingOrder[^1]);
    }

    /// <summary>
    /// Returns default, meaning no hit, when there is no runtime, the slot is outside 1 to 4, or
    /// the actor is mounted. Otherwise it casts from the view eye along the view direction up to
    /// Reach.
    /// </summary>
    public PlanetRayHit PlanetaryAim(int slot = 1)
    {
        if (Planetary == null || slot is < 1 or > 4 || Planetary.Actor(slot).Mounted)
            return default;
        var actor = Planetary.Actor(slot);
        return Planetary.Universe.Raycast(
            actor.ViewEye, actor.ViewForward, Reach);
    }

    public float PlanetaryMiningProgressFor(int slot = 1)
    {
        // Progress counts only while the aim still holds the same cell and block as the stored
        // hits.
        if (slot is < 1 or > 4 || _planetMiningCells[slot] is not { } cell || _planetMiningHits[slot] <= 0)
            return 0f;
        var hit = PlanetaryAim(slot);
        if (!hit.Hit || hit.Cell != cell || hit.Block != _planetMiningBlocks[slot]) return 0f;
        int required = BlockHardness(hit.Block);
        // Hardness 1 or below gives 0 because one hit breaks the block. Hardness 4 with 3 hits
        // gives 0.75.
        return required <= 1 ? 0f : Math.Min(1f, _planetMiningHits[slot] / (float)required);
    }

    /// <returns><c>true</c> when the planetary chart owned this frame's editing decision.</returns>
    public bool HandlePlanetaryBuilding(int slot, ref FrameInput input)
    {
        if (Planetary == null || slot is < 1 or > 4) return false;
        // Brick editions turn off picking and force the hotbar, and any requested hotbar slot,
        // onto placeable items.
        if (WorldEditions.UsesBrickParts(Edition))
        {
            input.Pick = false;
            int brickHotbar = slot switch { 2 => HotbarIndex2, 3 => HotbarIndex3, 4 => HotbarIndex4, _ => HotbarIndex };
            if (!EditionAllowsPlaceable(brickHotbar)) SetPlanetaryHotbar(slot, FirstBrickItem());
            if (input.HotbarSet >= 0 && !EditionAllowsPlaceable(input.HotbarSet)) input.HotbarSet = -1;
        }
        var chartActor = Planetary.Actor(slot);
        var aim = PlanetaryAim(slot);
        bool landscapePlacement = false;
        if (!AnyOverlayOpen && World.TryGetSurfaceChart(
                chartActor.CompatibilityPosition.X, chartActor.CompatibilityPosition.Z, out _))
        {
            ApplyPlanetaryBuildSelection(slot, ref input);
            var selected = slot switch { 2 => Selected2, 3 => Selected3, 4 => Selected4, _ => Selected };
            if (input.Place && selected.IsStructure && aim.Hit)
            {
                PlanetVector normal = aim.Normal;
                // The target is the hit cell stepped out along the rounded normal. Hitting
                // (3,10,-2) with normal (0,1,0) places at (3,11,-2).
                PlanetCell destination = aim.Cell with
                {
                    X = aim.Cell.X + (int)Math.Round(normal.X),
                    Y = aim.Cell.Y + (int)Math.Round(normal.Y),
                    Z = aim.Cell.Z + (int)Math.Round(normal.Z),
                };
                var local = destination;
                // The planetary path keeps the placement when the target has no original-world
                // coordinates or the structure does not fit the surface chart.
                landscapePlacement = !Planetary.Legacy.TryToOriginal(local, out int x, out int y, out int z) ||
                    !StructureFitsSurfaceChart(selected.StructIndex, x, y, z, BuildRotation);
            }
        }
        // Returns false and leaves editing to the legacy code when this is not such a placement,
        // the actor is compatible, and the aim is empty or maps to original coordinates.
        if (!landscapePlacement && chartActor.IsLegacyCompatible &&
            (!aim.Hit || Planetary.Legacy.TryToOriginal(aim.Cell, out _, out _, out _))) return false;
        // This may be a second call this frame, but the first call has already cleared the
        // selection inputs, so this one does nothing again.
        if (!AnyOverlayOpen) ApplyPlanetaryBuildSelection(slot, ref input);
        // Breaking progress stays on one chart cell; remembering the full state prevents one readable surface's progress from continuing on another.
        if (!aim.Hit || _planetMiningCells[slot] != aim.Cell || _planetMiningBlocks[slot] != aim.Block)
        {
            _planetMiningCells[slot] = null;
            _planetMiningHits[slot] = 0;
        }

        if (!chartActor.Mounted && !AnyOverlayOpen)
        {
            // Undo runs under this slot's UI context.
            if (input.BuildUndo) RunForLocalUi<bool>(slot, UndoLastBuild);
            if (input.Pick && aim.Hit)
            {
                // Picks the first placeable that is a block, not a device, and matches the aimed
                // block's canonical form.
                var wanted = CakeEating.CanonicalBlock(aim.Block);
                for (int wi = 0; wi < PlaceableRegistry.All.Count; wi++)
                {
                    var candidate = PlaceableRegistry.All[wi];
                    if (candidate.IsBlock && !PlaceableRegistry.All[wi].IsDevice && PlaceableRegistry.All[wi].Block == wanted)
                    { SetPlanetaryHotbar(slot, wi); break; }
                }
            }
            if (input.Break && aim.Hit)
            {
                // Each Break press adds one hit. With hardness 3, hits 1 and 2 report progress and
                // hit 3 sets the cell to air. Hits reset whether or not SetCell succeeded.
                int hardness = BlockHardness(aim.Block);
                _planetMiningCells[slot] = aim.Cell;
                _planetMiningBlocks[slot] = aim.Block;
                _planetMiningHits[slot]++;
                MiningTaps++;
                PlanetarySwing(slot);
                if (_planetMiningHits[slot] >= hardness)
                {
                    if (Planetary.Universe.SetCell(aim.Cell, BlockType.Air))
                    {
                        BreakCount++;
                        if (CraftingDb.FromBlock(aim.Block) is { } loot) AddItem((int)loot);
                    }
                    else LastCraft = "Hier kun je niet verder graven: de grens van deze wereld is bereikt.";
                    _planetMiningCells[slot] = null;
                    _planetMiningHits[slot] = 0;
                }
                else
                    LastCraft = $"⛏\uFE0F {BlockRegistry.Get(aim.Block).Name} barst… ({_planetMiningHits[slot]}/{hardness})";
            }
            // Sprint or crouch is passed through as PlacePlanetary's flag.
            if (input.Place && aim.Hit)
                PlacePlanetary(slot, aim, input.Sprint || input.Crouch);
        }
        // The handled inputs are cleared so the legacy update does not act on them again.
        input.BuildUndo = input.Pick = input.Place = input.Break = false;
        return true;
    }

    /// <summary>
    /// The inputs are copied into locals because a ref parameter cannot be captured by the lambda.
    /// They are then cleared, so later calls in the same frame change nothing.
    /// </summary>
    private void ApplyPlanetaryBuildSelection(int slot, ref FrameInput input)
    {
        int chosen = input.HotbarSet, number = input.HotbarNumberKey,
            category = input.HotbarCategoryScroll, scroll = input.HotbarScroll;
        if (chosen >= 0 || number is >= 1 and <= 9 || category != 0 || scroll != 0)
        {
            RunForLocalUi(slot, () =>
            {
                // A block-book choice clears the crafted hand only when the selection succeeded.
                if (chosen >= 0 && SelectFromBlockBook(chosen)) ClearCraftedHand();
                if (number is >= 1 and <= 9) SelectHotbarSlot(number - 1);
                if (category != 0) CycleHotbarCategory(category);
                if (scroll != 0) CycleHotbarItem(scroll);
                return true;
            });
        }
        input.HotbarSet = -1;
        input.HotbarNumberKey = input.HotbarCategoryScroll = input.HotbarScroll = 0;
    }
}
