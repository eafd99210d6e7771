/*
 * Brick-edition hooks of the simulation. When a brick-parts world starts or finishes loading, they
 * set up the toolbox, vehicles and attractions, and they add district and set points of interest
 * for the Parts layout. Each frame they resolve hotbar input to an item the edition allows, and a
 * mount-toggle press flips the nearby attraction's switch. Every 0.2 s they turn a switched-on
 * site's stone indicator yellow and announce passport progress. The world-edition entry points at
 * the end fan out to the part-world, brick, town-story and imported-train handlers in a fixed
 * order: Begin, then Read for each saved line, then Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private void InitializeBrickEdition()
    {
        // The requested edition is synced before the early return, so non-brick worlds get it too.
        NewWorldEditionRequested = Edition;
        if (!WorldEditions.UsesBrickParts(Edition)) return;

        // The toolbox starts directly at the first brick machine.
        HotbarIndex = FirstBrickItem();
        foreach (var site in _worldAttractions)
        {
            if (site.Id == "brickairport" && AirplaneAlive)
            {
                // The control cell sits at x offset 0 in the Parts edition and -15 in other brick
                // editions, always at z offset -12 from the site.
                var control = BrickSiteCell(site, Edition == WorldEdition.Parts ? 0 : -15, 1,
                    -12);
                // Quarter turns become radians, so one quarter turn gives a yaw of π/2.
                float yaw = site.QuarterTurns * MathF.PI * 0.5f;
                // The airplane is moved only when a parking spot is found; otherwise it keeps its
                // current pose.
                if (TryAirplaneParkingSite(control.Item1, control.Item3, yaw, out Vector3 pos))
                {
                    // Setting the previous position as well keeps the two equal after the jump.
                    AirplanePos = _airplanePrevPos = pos;
                    AirplaneYaw = yaw;
                    AirplanePitch = AirplaneRoll = 0f;
                    AirplaneVelocity = Vector3.Zero;
                }
            }
            if (site.Id == "brickspace" && RocketAlive)
            {
                var control = BrickSiteCell(site, 10, 1, -12);
                // Adding 0.5 to x and z puts the rocket at the centre of the control cell.
                PlaceFlyingVehicleNear(1, new Vector3(
                    control.Item1 + 0.5f, control.Item2, control.Item3 + 0.5f));
            }
        }
        InitializeBrickActivityVehicles(false);
        InitializeCityTransport();
        InitializeFriendsAnimals();
        InitializeFriendsCircuitRanges();
    }

    private void BeginBrickEditionLoad()
    {
        // A zero timer lets the first update after loading run the site check at once. A zero
        // announced count makes any existing stamps be announced again.
        _brickEditionTimer = 0f;
        _brickPassportAnnounced = 0;
        BeginBrickActivitiesLoad();
    }
    private void WriteBrickEditionLines(List<string> lines)
        => WriteBrickActivitiesLines(lines);
    /// <summary>
    /// Brick lines are delegated to the activities reader, which reports whether it consumed the
    /// key.
    /// </summary>
    private void ReadBrickEditionLine(string key, string value, ref bool handled)
    { handled = ReadBrickActivitiesLine(key, value); }

    private void FinishBrickEditionLoad()
    {
        NewWorldEditionRequested = Edition;
        // A hotbar item restored from a save that this edition does not allow is replaced with the
        // first brick item.
        if (WorldEditions.UsesBrickParts(Edition) &&
            !EditionAllowsPlaceable(HotbarIndex)) HotbarIndex = FirstBrickItem();
        _brickActivityVehiclesPlaced = true;
        InitializeFriendsCircuitRanges();
        InitializeFriendsAnimals();
    }

    private void AppendBrickEditionPointsOfInterest(List<PointOfInterest> list)
    {
        // Only the Parts edition from the city layout version onward gets these entries. Each
        // higher layout version adds another group of buildings or sets.
        if (Edition != WorldEdition.Parts || PartsLayoutVersion < BrickCityPlan.CityLayoutVersion) return;
        // District coordinates are offsets from the terrain centre, placed at a fixed height of
        // 41.
        foreach (var district in BrickThemeDistricts.ForLayout(PartsLayoutVersion))
            list.Add(new PointOfInterest(district.Name,
                new Vector3(BrickPartsTerrainSource.Centre + district.X, 41f,
                    BrickPartsTerrainSource.Centre + district.Z), PoiKind.Nature, -1));
        if (PartsLayoutVersion >= BrickCityPlan.SpectacleLayoutVersion)
            foreach (var building in BrickSpectacleBuildingPlan.ForLayout(PartsLayoutVersion))
                list.Add(new PointOfInterest(building.Name, building.Entrance, PoiKind.Nature, -1));
        if (PartsLayoutVersion >= BrickCityPlan.IconicLayoutVersion)
            foreach (var set in BrickIconicSetPlan.ForLayout(PartsLayoutVersion))
                list.Add(new PointOfInterest(set.Name, set.Entrance, PoiKind.Nature, -1));
        if (PartsLayoutVersion >= BrickCityPlan.RecentLayoutVersion)
            foreach (var set in BrickRecentSetPlan.ForLayout(PartsLayoutVersion))
                list.Add(new PointOfInterest(set.Name, set.Entrance, PoiKind.Nature, -1));
        if (PartsLayoutVersion >= BrickCityPlan.QualityLayoutVersion)
        {
            foreach (var building in BrickQualityCityPlan.ForLayout(PartsLayoutVersion))
                list.Add(new PointOfInterest(building.Name, building.Entrance, PoiKind.Nature, -1));
            // Each destination is added at most once, at the first attraction whose Id matches its
            // ParentId. Destinations with no matching site are skipped.
            foreach (var destination in BrickSetDestinationPlan.All)
                foreach (var site in _worldAttractions)
                    if (site.Id == destination.ParentId)
                    {
                        list.Add(new PointOfInterest(destination.Name,
                            destination.EntranceFor(site), PoiKind.Nature, -1));
                        break;
                    }
        }
        if (PartsLayoutVersion >= BrickCityPlan.CompactLayoutVersion)
        {
            foreach (var tower in BrickCompactCityPlan.Towers)
                list.Add(new PointOfInterest(tower.Name, tower.Entrance, PoiKind.Nature, -1));
            list.Add(new PointOfInterest("LEGO Grand Canyon",
                BrickCompactCityPlan.CanyonEntrance, PoiKind.Nature, -1));
        }
    }

    private void HandleBrickEditionFrame(int local, ref FrameInput input, float seconds)
    {
        if (!WorldEditions.UsesBrickParts(Edition)) return;
        // Hotbar input is rewritten only while no overlay is open.
        if (!AnyOverlayOpen)
        {
            // Any hotbar input, including a direct set to an allowed item, resumes building.
            if ((input.HotbarSet >= 0 && EditionAllowsPlaceable(input.HotbarSet)) ||
                input.HotbarNumberKey is >= 1 and <= 9 ||
                input.HotbarCategoryScroll != 0 || input.HotbarScroll != 0)
            { ResumeBuilding(local); }
            // Local players 2 to 4 have their own hotbar index; any other value uses the main one.
            int current = local switch { 2 => HotbarIndex2, 3 => HotbarIndex3,
                4 => HotbarIndex4, _ => HotbarIndex };
            // A current item the edition disallows is replaced before the input is applied, so
            // steps always start from an allowed item.
            if (!EditionAllowsPlaceable(current)) current = FirstBrickItem();
            if (input.HotbarSet >= 0)
                current = EditionAllowsPlaceable(input.HotbarSet) ? input.HotbarSet : current;
            // Number keys pick within the nine-item page holding the current item. With the
            // current item at index 12, the page starts at 9, and key 3 selects index 11. A
            // selection past the list end is ignored.
            if (input.HotbarNumberKey is >= 1 and <= 9)
            {
                var visible = AvailableHotbarItems(PlaceableRegistry.HotbarCategoryOf(current));
                int page = 0;
                for (int i = 0; i < visible.Count; i++)
                    if (visible[i] == current) { page = (i / 9) * 9; break; }
                int selected = page + input.HotbarNumberKey - 1;
                if (selected < visible.Count) current = visible[selected];
            }
            // Category scroll is applied before item scroll.
            current = BrickStep(current, input.HotbarCategoryScroll, true);
            current = BrickStep(current, input.HotbarScroll, false);
            // The resolved item is written back and the other hotbar fields are cleared, so later
            // input handling sees only this selection.
            input.HotbarSet = current;
            input.HotbarNumberKey = input.HotbarCategoryScroll = input.HotbarScroll = 0;
            if (input.Pick) input.Pick = false;
        }
        if (!input.MountToggle || AnyOverlayOpen ||
            !TryBrickControl(local, out var site, out var definition)) return;
        var target = BrickSiteCell(site, 0, 1, definition.Front);
        // If the switch cannot be toggled, the input is left as is, so the mount toggle keeps its
        // normal effect.
        if (!ToggleSwitch(target.Item1, target.Item2, target.Item3)) return;
        LastCraft = definition.Instruction;
        // The press is consumed, and place and break are cleared, so the same input does not also
        // mount or build.
        input.MountToggle = false;
        input.Place = input.Break = false;
    }

    private void UpdateBrickEdition(float seconds)
    {
        // Atmosphere effects run for every edition and for LAN clients, before the other checks.
        if (seconds > 0f) BrickAtmosphereEffects(seconds);
        if (!WorldEditions.UsesBrickParts(Edition) || LanClientActive || seconds <= 0f) return;
        // The site check runs at most once every 0.2 seconds of simulated time.
        _brickEditionTimer -= seconds; if (_brickEditionTimer > 0f) return;
        _brickEditionTimer = .2f;
        foreach (var site in _worldAttractions)
        {
            var definition = BrickWorldSets.Find(site.Id);
            if (definition is null) continue;
            var control = BrickSiteCell(site, 0, 1, definition.Front);
            var indicator = BrickSiteCell(site, 1, 1, definition.Front);
            // A switched-on control turns its indicator from stone to yellow wool, which is the
            // stamp the message below refers to. An indicator that is already another block is
            // left alone.
            if (World.TryGetKnownBlock(control.Item1, control.Item2, control.Item3,
                    out var block) && block == BlockType.SchakelaarAan &&
                World.TryGetKnownBlock(indicator.Item1, indicator.Item2, indicator.Item3, out var led) &&
                led == BlockType.Stone) World.SetKnownCircuitBlock(indicator.Item1,
                    indicator.Item2, indicator.Item3, BlockType.WoolYellow);
        }
        int stamped = BrickPassportCount;
        // Only an increase is announced, and the announced count never goes down.
        if (stamped > _brickPassportAnnounced)
        {
            // The completion message appears once the stamps equal the number of sets for this
            // edition.
            LastCraft = stamped == BrickWorldSets.ForEdition(Edition).Count
                ? "Bouwpaspoort compleet! Alle speelplekken ontdekt en bediend."
                : $"Bouwpaspoort: {stamped}/{BrickWorldSets.ForEdition(Edition).Count} " +
                    "speelplekken geprobeerd. De gele steen bewaart je stempel.";
            _brickPassportAnnounced = stamped;
        }
    }

    internal void BeginWorldEditionLoad()
    { BeginPartWorldLoad(); BeginBrickEditionLoad(); BeginTownStoryLoad();
      BeginImportedTrainLoad(); }
    internal void WriteWorldEditionLines(List<string> lines)
    { WritePartWorldLines(lines); WriteBrickEditionLines(lines);
      WriteTownStoryLines(lines); WriteImportedTrainLines(lines); }
    internal bool ReadWorldEditionLine(string key, string value)
    {
        // Part-world, town-story and imported-train readers are tried first; the brick reader only
        // sees keys none of them handled.
        if (ReadPartWorldLine(key, value) || ReadTownStoryLine(key, value) ||
            ReadImportedTrainLine(key, value)) return true;
        bool brick = false;
        ReadBrickEditionLine(key, value, ref brick);
        return brick;
    }
    /// <summary>
    /// Part world and brick finish before the town story.
    /// </summary>
    internal void FinishWorldEditionLoad()
    { FinishPartAndBrickLoad(); FinishTownStoryLoad(); }
    internal void FinishPartAndBrickLoad()
    { FinishPartWorldLoad(); FinishBrickEditionLoad(); }
}
