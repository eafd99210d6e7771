/*
 * Builds the per-player browser frames and handles the state around them: map goals, round-world
 * setup, per-player menus, queued one-shot input, flat-world backups and fruit storage panels.
 * CaptureForLocal goes through ForLocalUi, which swaps the slot's own menu state into the shared
 * engine, runs Capture and then swaps the shared state back. Capture first fills a flat-world
 * frame. When a planetary runtime exists, CapturePlanetary then replaces the scene, target, hint
 * and body fields. Map choices flow from RememberBrowserMapTargets to SelectBrowserGoal, which
 * stores a rocket or teammate in _physicalMapGoals for CapturePhysicalMapGoal to read, or hands a
 * matched point of interest to the engine.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValteTor.Core;
using ValteTor.Render;
using static ValteTor.Core.Simulation;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Turns the slot's stored rocket or teammate goal into a compass entry, or returns null when
    /// there is no planetary runtime or no goal. The bearing is the signed angle from the view's
    /// forward direction to the target, taken with Atan2 over the components along forward and
    /// along the heading axis. A target straight ahead gives 0. Distances of 1000 or more are shown
    /// in km with one decimal, so 1500 gives 1.5 km and 950 gives 950 m, in the current culture's
    /// number format.
    /// </summary>
    private BrowserGoal CapturePhysicalMapGoal(int local)
    {
        var planetary = _engine.Planetary;
        // The goal is a nullable (Local, Index) pair: Local true means another local player's
        // slot, false means a rocket index.
        if (planetary is null || _physicalMapGoals[local] is not { } goal) return null;
        var actor = planetary.Actor(local);
        PlanetVector targetPosition;
        string kind;
        if (goal.Local)
        {
            // A teammate who is no longer active ends the goal, so it clears itself instead of
            // pointing at a stale position.
            if (!_engine.IsLocalPlayerActive(goal.Index)) { _physicalMapGoals[local] = null; return null; }
            targetPosition = planetary.Actor(goal.Index).Position;
            kind = $"Speler {goal.Index}";
        }
        else
        {
            // Being mounted in the targeted rocket counts as reaching it, so the goal is dropped.
            if (actor.Mounted && actor.RocketIndex == goal.Index) { _physicalMapGoals[local] = null; return null; }
            targetPosition = planetary.Rockets[goal.Index].Position;
            // Rocket 0 is shown without a number and later rockets are numbered from 1, so index 2
            // is shown as rocket 3.
            kind = goal.Index == 0 ? "Raket" : $"Raket {goal.Index + 1}";
        }

        var relative = targetPosition - actor.Position;
        var distance = relative.Length;
        // The cross product of up and forward gives a sideways axis; which way a positive bearing
        // points depends on this operand order.
        var headingAxis = PlanetVector.Cross(actor.ViewUp, actor.ViewForward).Normalized;
        var bearing = (float)Math.Atan2(PlanetVector.Dot(relative, headingAxis), PlanetVector.Dot(relative, actor.ViewForward));
        var targetBody = planetary.Universe.NearestBody(targetPosition).Name;
        // Same nearest body for actor and target means the instruction is to walk there; otherwise
        // it names the target's body as the travel destination.
        var phase = planetary.Universe.NearestBody(actor.Position).Id == planetary.Universe.NearestBody(targetPosition).Id
            ? (goal.Local ? "Zoek je medespeler op" : "Loop naar de raket en druk op X")
            : (goal.Local ? "Reis naar " : "Reis naar ") + targetBody + (goal.Local ? " om je medespeler op te zoeken" : " om deze raket te vinden");

        return new BrowserGoal(kind, phase + " · " + targetBody,
            distance >= 1000d ? $"{distance / 1000d:0.0} km" : $"{distance:0} m",
            _engine.CompassEnabled, true, Point(targetPosition.ToVector3()), bearing)
        {
            Kind = goal.Local ? "player" : "vehicle",
            Area = targetBody
        };
    }

    /// <summary>
    /// Stores a copy of the list, so later changes to the caller's list do not shift the indexes
    /// that SelectBrowserGoal resolves.
    /// </summary>
    private void RememberBrowserMapTargets(int local, List<PointOfInterest> targets)
    {
        EnsureBrowserMapWorld();
        _presentedMapTargets[local] = targets.ToArray();
    }

    /// <summary>
    /// Builds a text key for a map point. The prefix of world seed and _mapTargetEpoch makes keys
    /// from another world or epoch fail to match. Catalogued city transports are keyed by catalogue
    /// index and the six named vehicles by a fixed number 0 to 5. Every other point is keyed by
    /// kind number, remote slot and name, plus its position for most kinds.
    /// </summary>
    private string BrowserMapTargetKey(PointOfInterest point)
    {
        var scope = $"{_engine.World.Seed}|{_mapTargetEpoch}";
        if (point.Kind == PoiKind.Vehicle && CityTransportCatalog.Find(point.Name) is { } transport)
            return scope + "|transport|" + CityTransportCatalog.IndexOf(transport);

        var vehicle = point.Kind == PoiKind.Vehicle ? point.Name switch
        {
            "Helikopter" => 0,
            "Raket" => 1,
            "Luchtballon" => 2,
            "Boot" => 3,
            "Treintje" => 4,
            "Vliegtuig" => 5,
            _ => -1
        } : -1;
        // A named vehicle keeps one key wherever it is, so it can still be chosen after it has
        // moved.
        if (vehicle >= 0) return scope + "|vehicle|" + vehicle;
        var slotKey = $"{scope}|{(int)point.Kind}|{point.RemoteSlot}|{point.Name}";
        // Players, the numbered rockets and the roaming pandas are identified by slot and name
        // alone, so the key stays the same while they move. All other points also include their
        // exact position, written with round-trip formatting using the invariant culture.
        if (point.Kind == PoiKind.Player ||
            (point.Kind == PoiKind.Vehicle && point.Name.StartsWith("Raket ", StringComparison.Ordinal)) ||
            (point.Kind == PoiKind.Goal && point.Name == "Panda's zoeken"))
            return slotKey;
        // Round-trip formatting keeps the exact float value, so two calls on the same point always
        // give equal keys; for example a point at 1.5, 2, 3 ends in |1.5|2|3.
        return slotKey + "|" + point.Pos.X.ToString("R", CultureInfo.InvariantCulture) + "|" +
            point.Pos.Y.ToString("R", CultureInfo.InvariantCulture) + "|" + point.Pos.Z.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resolves a map choice, preferring the key and falling back to the presented index when the
    /// key is empty. Physical goals are tried first, rockets before teammates, and only while a
    /// planetary runtime exists. Choosing one stops any figure hunt and returns true. Otherwise the
    /// physical goal is cleared and the key must match exactly one current action target. Returns
    /// false with a message when the index is out of range, nothing matches or the key is
    /// ambiguous.
    /// </summary>
    private bool SelectBrowserGoal(int local, int index, string key)
    {
        EnsureBrowserMapWorld();
        var planetary = _engine.Planetary;
        if (planetary is not null)
        {
            for (var rocket = 0; rocket < planetary.Rockets.Count; rocket++)
            {
                if (key == PhysicalMapKey(false, rocket))
                {
                    _physicalMapGoals[local] = (false, rocket);
                    _engine.StopFigureHunt();
                    return true;
                }
            }
            // Slots run 1 to 4; the player's own slot and inactive slots cannot be chosen.
            for (var slot = 1; slot <= 4; slot++)
            {
                if (slot != local && _engine.IsLocalPlayerActive(slot) && key == PhysicalMapKey(true, slot))
                {
                    _physicalMapGoals[local] = (true, slot);
                    _engine.StopFigureHunt();
                    return true;
                }
            }
        }

        // Any non-physical choice replaces an earlier rocket or teammate goal.
        _physicalMapGoals[local] = null;
        if (key.Length == 0)
        {
            var presented = _presentedMapTargets[local];
            if (presented is null || index < 0 || index >= presented.Length) return RefuseBrowserGoal();
            key = BrowserMapTargetKey(presented[index]);
        }
        // Take(2) stops the scan once ambiguity is proven: one match is accepted, while zero or
        // two are both refused.
        var matches = _engine.GetActionTargets(-1).Where(point => BrowserMapTargetKey(point) == key).Take(2).ToArray();
        return matches.Length == 1 ? _engine.ChoosePointOfInterest(matches[0]) : RefuseBrowserGoal();
    }

    /// <summary>
    /// Shows the refusal through LastCraft, the text that Capture sends as the frame message while
    /// it is visible, and returns false so the caller can report failure.
    /// </summary>
    private bool RefuseBrowserGoal()
    {
        _engine.LastCraft = "Dit kaartdoel is niet meer beschikbaar. Kies opnieuw een doel op de kaart.";
        return false;
    }

    /// <summary>
    /// Runs the full setup and then captures the first local slot, since CaptureForLocal defaults
    /// to slot 1; the landscape stays at its default.
    /// </summary>
    public BrowserFrame InitializeRound(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.Parts, int partsLayoutVersion = 9)
    {
        InitializeRoundState(seed, height, viewRadius, edition, partsLayoutVersion);
        return CaptureForLocal();
    }

    public void InitializeRoundState(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.Parts, int partsLayoutVersion = 9, CityLandscapeTemplate landscape = CityLandscapeTemplate.ParkPlaza)
    {
        // The steps run only while they are enumerated, so this empty loop is what performs the
        // whole initialisation.
        foreach (var _ in InitializeRoundSteps(seed, height, viewRadius, edition, partsLayoutVersion, landscape)) { }
    }

    /// <summary>
    /// Yields the core progress messages, then switches to continuous planets. A caller that stops
    /// enumerating after the round-world notice never reaches EnablePlanetaryRoundWorld.
    /// </summary>
    public IEnumerable<string> InitializeRoundSteps(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.Parts, int partsLayoutVersion = 9, CityLandscapeTemplate landscape = CityLandscapeTemplate.ParkPlaza)
    {
        foreach (var message in InitializeCoreSteps(seed, height, viewRadius, edition, partsLayoutVersion, landscape))
            yield return message;
        _useContinuousPlanets = true;
        yield return RoundWorldNotice;
        _engine.EnablePlanetaryRoundWorld();
    }
    /// <summary>
    /// Overlays the planetary scene on a flat frame and returns the frame unchanged without a
    /// runtime. Visual captures are cached per light-effects setting, so there are at most two
    /// variants. A variant is kept while this player or an active other player wants it. For
    /// example, if player 1 has lights on and player 2 has them off, both variants stay; once
    /// player 2 leaves, the off variant is removed at player 1's next capture.
    /// </summary>
    private BrowserFrame CapturePlanetary(BrowserFrame frame, int local)
    {
        var runtime = _engine.Planetary;
        if (runtime is null) return frame;
        var actor = runtime.Actor(local);
        var preferences = DisplayPreferences(local);
        var lights = preferences.LightEffectsEnabled;

        // Drops viewer interest for slots that went inactive, and for this slot in the variant it
        // no longer uses.
        foreach (var entry in _planetaryCaptures)
        {
            for (var otherSlot = 1; otherSlot <= 4; otherSlot++)
            {
                if (otherSlot != local && !_engine.IsLocalPlayerActive(otherSlot))
                    entry.Value.ReleaseViewerInterest(otherSlot);
            }
            if (entry.Key != lights) entry.Value.ReleaseViewerInterest(local);
        }

        var requested = new HashSet<bool> { lights };
        for (var otherSlot = 1; otherSlot <= 4; otherSlot++)
        {
            if (otherSlot == local || !_engine.IsLocalPlayerActive(otherSlot)) continue;
            var otherPreferences = DisplayFor(otherSlot);
            requested.Add(otherPreferences.LightEffectsEnabled);
        }

        // ToArray takes a snapshot of the keys, because the dictionary is changed inside the loop.
        foreach (var key in _planetaryCaptures.Keys.Where(candidate => !requested.Contains(candidate)).ToArray())
            _planetaryCaptures.Remove(key);

        if (!_planetaryCaptures.TryGetValue(lights, out var capture))
            _planetaryCaptures.Add(lights, capture = new PlanetaryVisualCapture(_atlas, true));

        var planetaryCapture = capture.Capture(_engine, runtime, local, preferences, frame.GameVisuals, float.NaN, true);
        // Priority of the hint: rocket controls while mounted, then the boarding prompt when a
        // rocket is in reach, else the flat-world hint.
        var status = actor.Mounted ? PlanetaryRocketHint(runtime, local)
            : runtime.CanMountRocket(local) ? "[X] In de raket stappen · samen reizen kan ook als passagier" : frame.Hint;
        var target = frame.Target;
        var planetaryAim = _engine.PlanetaryAim(local);
        if (planetaryAim.Hit)
        {
            // The aimed cell is placed in the capture's coordinates: body centre plus cell
            // position minus the capture origin. The face neighbour adds the hit normal, and the
            // int casts truncate toward zero.
            var globalTarget = PlanetaryUniverse.Body(planetaryAim.Cell.Body).Center +
                               new PlanetVector(planetaryAim.Cell.X, planetaryAim.Cell.Y, planetaryAim.Cell.Z) -
                               new PlanetVector(planetaryCapture.Planetary.Origin[0], planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2]);
            // Legacy-compatible actors keep the flat-world mining progress; others use the
            // planetary one. Stage and tile follow the same 154-based rule as in Capture.
            var progress = actor.IsLegacyCompatible ? frame.Target.MiningProgress : _engine.PlanetaryMiningProgressFor(local); var crackStage = CrackStage(progress);
            target = target with
            {
                Hit = true, X = (int)globalTarget.X, Y = (int)globalTarget.Y, Z = (int)globalTarget.Z,
                NX = (int)(globalTarget.X + planetaryAim.Normal.X), NY = (int)(globalTarget.Y + planetaryAim.Normal.Y), NZ = (int)(globalTarget.Z + planetaryAim.Normal.Z),
                Block = (byte)planetaryAim.Block, Name = BlockRegistry.Get(planetaryAim.Block).Name,
                MiningProgress = progress, MiningTile = crackStage >= 0 ? 154 + crackStage : -1
            };
        }
        else target = target with { Hit = false };

        // A part-build pose is produced only for the parts edition with a legacy-compatible actor.
        // It takes the town-set target, else the prefab target, else the part target. An all-zero
        // position is skipped.
        BrowserPartBuildFrame partBuilderFrame = null;
        if (frame.Edition == "parts" && actor.IsLegacyCompatible)
        {
            var values = frame.TownSetSelection is not null ? frame.TownSetTarget?.Position :
                frame.PartPrefabSelection is not null ? frame.PartPrefabTarget?.Position : frame.PartTarget?.Position;
            if (values is { Length: 3 } && values.Any(v => v != 0))
            {
                var current = new Vector3(values[0], values[1], values[2]);
                var currentOrigin = new PlanetVector(planetaryCapture.Planetary.Origin[0], planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2]);
                // The flat-world position is mapped to global planetary space and made relative to
                // the capture origin, matching the aim target above; the orientation goes out as
                // an X, Y, Z, W quaternion.
                var point = runtime.OriginalToGlobal(current).RelativeTo(currentOrigin);
                var orientation = runtime.OriginalOrientation(current, 0f);
                partBuilderFrame = new BrowserPartBuildFrame(Point(point), [orientation.X, orientation.Y, orientation.Z, orientation.W]);
            }
        }
        // A frame message equal to the last rocket message is blanked for every slot other than
        // the one recorded with it.
        var message = runtime.LastRocketMessageSlot > 0 && runtime.LastRocketMessageSlot != local &&
            string.Equals(frame.Message, runtime.LastRocketMessage, StringComparison.Ordinal) ? "" : frame.Message;

        frame.Planetary = planetaryCapture.Planetary;
        frame.GameVisuals = planetaryCapture.GameVisuals;
        frame.ChunkKeys = [];
        frame.PartBuildFrame = partBuilderFrame;
        // The city is captured only for slot 1; other slots get null.
        frame.City = local == 1 ? CaptureCity(runtime, new PlanetVector(planetaryCapture.Planetary.Origin[0],
            planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2])) : null;
        frame.Message = message;
        frame.Target = target;
        frame.Hint = status;
        // Walker body states are reported only while on foot and are false while mounted.
        frame.RocketFlight = actor.Mounted ? CapturePlanetaryRocket(runtime, local) : null;
        frame.Flying = !actor.Mounted && actor.Walker.Flying;
        frame.Swimming = !actor.Mounted && actor.Walker.Swimming;
        frame.Crouching = !actor.Mounted && actor.Walker.Crouching;
        return frame;
    }

    /// <summary>
    /// Number of cached light-effect variants, at most two.
    /// </summary>
    internal int CachedPlanetaryVariantCount => _planetaryCaptures.Count;
    /// <summary>
    /// Counts the cached variants in which this slot is still an active viewer.
    /// </summary>
    internal int ActivePlanetaryVariantCount(int local) => _planetaryCaptures.Values.Count(capture => capture.HasActiveViewer(local));

    /// <summary>
    /// Builds the two-line rocket hint. The motion line checks the universe boundary first, then a
    /// blocked thrust, then landing, and otherwise shows altitude and speed. A slot that is not the
    /// pilot gets the passenger line; the pilot gets the destination and the full key list. Rocket
    /// numbers are shown from 1.
    /// </summary>
    private static string PlanetaryRocketHint(PlanetaryRuntime runtime, int local)
    {
        var actor = runtime.Actor(local);
        var rocket = runtime.ShipForActor(local);
        var pilot = runtime.GetPilot(actor.RocketIndex);
        var motion = !rocket.AtUniverseBoundary
            ? rocket.ThrustBlocked ? "Er zit een blok voor de raket · kantel met Spatie/Ctrl of draai met A/D"
                : rocket.Landed ? "geland · X uitstappen" : $"{rocket.Altitude:0} m boven grond · {rocket.Velocity.Length:0} m/s"
            : "Buitenrand van de ruimte · draai om met Spatie/Ctrl of A/D en vlieg terug";
        if (pilot != local)
            return $"Passagier · raket {actor.RocketIndex + 1} · C camera · muis rondkijken · X na het landen\n{motion}";
        return $"Raket {actor.RocketIndex + 1} · doel {SpaceWorlds.Name(actor.SelectedDestination)} · {motion}\n" +
            "W/R gas · S/F rem/landen · Spatie/Ctrl kantelen · A/D draaien · 1–9 doel · 0 Graafplaneet · C camera";
    }

    /// <summary>
    /// Fills the flight panel for a mounted slot. A passenger sees the pilot's destination when the
    /// pilot slot is above 0. The destination direction is turned into the rocket's own frame,
    /// where Y is the nose axis. Bearing is Atan2(X, Y) and pitch error is Atan2(Z, Y), both in
    /// degrees, so a target straight along +Y gives 0 and 0, and one along +X gives a bearing of
    /// 90.
    /// </summary>
    private static BrowserRocketFlight CapturePlanetaryRocket(PlanetaryRuntime runtime, int local)
    {
        var actor = runtime.Actor(local);
        var rocket = runtime.ShipForActor(local);
        var current = runtime.Universe.NearestBody(rocket.Position);
        var pilot = runtime.GetPilot(actor.RocketIndex);
        var passenger = pilot != local;
        var displayedDestination = passenger && pilot > 0 ? runtime.Actor(pilot).SelectedDestination : actor.SelectedDestination;
        var destination = PlanetaryUniverse.Body(displayedDestination);
        var landingSiteKnown = runtime.TryLandingSite(displayedDestination, out var landingSite);
        var toDestination = runtime.NavigationPoint(displayedDestination) - rocket.Position;
        var heading = toDestination.Normalized;
        var localHeading = Vector3.Transform(heading.ToVector3(), Quaternion.Inverse(rocket.Orientation));
        var bearing = MathF.Atan2(localHeading.X, localHeading.Y) * 180f / MathF.PI;
        var headingToDestination = MathF.Atan2(localHeading.Z, localHeading.Y) * 180f / MathF.PI;
        // The angle between thrust and destination direction; the dot product is clamped to -1..1
        // so rounding cannot push Acos to NaN.
        var alignment = (float)(Math.Acos(Math.Clamp(PlanetVector.Dot(heading, rocket.ThrustDirection), -1, 1)) * 180d / Math.PI);
        var altitude = (float)rocket.Altitude;
        // Destinations are sent 1-based. The climb angle is Asin of thrust against local up, so
        // thrust straight up gives 90 degrees.
        return new BrowserRocketFlight((int)current.Id, (int)displayedDestination + 1, altitude > current.AtmosphereHeight, false, 0, altitude, (float)rocket.Velocity.Length,
            (float)(Math.Asin(Math.Clamp(PlanetVector.Dot(rocket.ThrustDirection, current.Up(rocket.Position)), -1, 1)) * 180d / Math.PI),
            "Bestemming: " + destination.Name + (landingSiteKnown ? " · Maanbasis Beta" : ""), PlanetaryRocketHint(runtime, local))
        {
            // Celebration text appears only while landed, within CelebrationSeconds of touchdown,
            // and after a flight of at least 3 seconds. Phase is picked in order: landed, below 80
            // m without thrust, within 3000 m of the destination body, below 200 m, else free
            // flight. For example, 150 m while thrusting away from the destination gives the
            // ascent text.
            NavigationAvailable = true, SteeringActive = !passenger, Passenger = passenger, RocketNumber = actor.RocketIndex + 1,
            Target = Point(toDestination.ToVector3()), Distance = (float)runtime.DestinationDistance(displayedDestination, rocket.Position),
            Bearing = bearing, HeadingError = bearing, PitchError = headingToDestination, Alignment = alignment,
            SurfaceAltitude = altitude, VerticalSpeed = (float)PlanetVector.Dot(rocket.Velocity, current.Up(rocket.Position)), Landed = rocket.Landed,
            Celebration = rocket.Landed && rocket.Time - rocket.TouchdownTime < CelebrationSeconds && rocket.LastFlightSeconds >= 3 ? runtime.LandingMessage(rocket) : "",
            Phase = rocket.Landed ? "Geland"
                : altitude < 80 && !rocket.Thrusting ? "Landen: laat het gas los, de raket zakt zacht · S/F remt extra"
                : current.Id == displayedDestination && altitude < 3000 ? (landingSiteKnown ? "Naderen: volg de pijl naar het landingsplatform van Maanbasis Beta, rem en daal" : "Naderen: rem, kantel omlaag en daal tot onder 80 m")
                : altitude < 200 ? "Opstijgen: houd gas vast · ruimtevaart versnelt boven 200 m" : "Vrije vlucht"
        };
    }

    /// <summary>
    /// Keeps one copy of a flat-world save. Identical text is skipped. The first copy takes
    /// OriginalFlatBackupName and any later different text gets a second name. The timestamp is UTC
    /// in round-trip "O" format.
    /// </summary>
    private void PreserveOriginalFlatBackup(string text)
    {
        if (_backups.Exists(b => b.Save == text)) return;
        var name = _backups.Exists(b => b.Name == OriginalFlatBackupName)
            ? "Geïmporteerde platte wereld vóór conversie" : OriginalFlatBackupName;
        _backups.Add((++_nextBackup, name, DateTime.UtcNow.ToString("O"), text));
        TrimBrowserBackups();
    }

    /// <summary>
    /// Trims while more than 6 backups exist or their estimated size exceeds 48 MiB (50331648 bytes
    /// at 2 bytes per UTF-16 char). It removes the first entry not named OriginalFlatBackupName,
    /// which is the earliest added. It stops when only original-named entries remain, so those are
    /// never removed here.
    /// </summary>
    private void TrimBrowserBackups()
    {
        while (_backups.Count > 6 || _backups.Sum(b => (long)b.Save.Length * 2) > 50331648L)
        {
            var removable = _backups.FindIndex(b => b.Name != OriginalFlatBackupName);
            if (removable < 0) break;
            _backups.RemoveAt(removable);
        }
    }

    /// <summary>
    /// OR-merges the one-shot flags so several presses before the next tick collapse into one and
    /// none is lost; all other input fields are ignored.
    /// </summary>
    private void QueueBrowserPhysicalInput(int local, FrameInput input)
    {
        var current = _queuedPhysicalInputs.GetValueOrDefault(local);
        current.MountToggle |= input.MountToggle;
        current.CycleCameraView |= input.CycleCameraView;
        current.ToggleFly |= input.ToggleFly;
        current.BuildUndo |= input.BuildUndo;
        _queuedPhysicalInputs[local] = current;
    }

    /// <summary>
    /// Moves queued flags into this frame's input and removes them from the queue. Mount, camera
    /// and fly apply at once. Undo is applied only when the frame is resumed and the engine accepts
    /// part-tool input. Otherwise the frame's undo is cleared and a fresh entry holding only the
    /// undo is queued, so it retries on a later frame.
    /// </summary>
    private void MergeQueuedBrowserPhysicalInput(int local, ref FrameInput frame, bool resumed)
    {
        if (!_queuedPhysicalInputs.Remove(local, out var queued)) return;
        frame.MountToggle |= queued.MountToggle;
        frame.CycleCameraView |= queued.CycleCameraView;
        frame.ToggleFly |= queued.ToggleFly;
        if (!queued.BuildUndo) return;
        if (resumed && _engine.CanAcceptPartToolInput(local))
        {
            frame.BuildUndo = true;
            return;
        }

        frame.BuildUndo = false;
        _queuedPhysicalInputs[local] = new FrameInput { HotbarSet = -1, BuildUndo = true };
    }

    /// <summary>
    /// Snapshots the engine's menu state. The order of the flag, page and preference arrays is the
    /// index contract that ApplyMenus reads. Chat options are cloned, so the snapshot does not
    /// share the engine's array.
    /// </summary>
    private MenuState ReadMenus()
    {
        var engine = _engine;
        return new MenuState([
            engine.HelpOpen, engine.SettingsOpen, engine.PauseOpen, engine.RecipesOpen,
            engine.CraftPickerOpen, engine.StatsOpen, engine.QuestsOpen, engine.BestiaryOpen,
            engine.CollectionOpen, engine.AchievementsOpen, engine.ChestOpen, engine.BlockBookOpen,
            engine.CircuitSettingsOpen, engine.AdventureBookOpen, engine.GamesOpen, engine.DiaryOpen,
            engine.MinimapOpen, engine.PhotoGalleryOpen, engine.ChatOpen, engine.WelcomeOpen
        ], [
            engine.SettingsPage, engine.HelpPage, engine.RecipePage, engine.GamesPage,
            engine.GamesFilter, engine.GamesTab, engine.BlockBookPage, engine.BlockBookFilter, engine.PausePage
        ], _browserMenu, engine.ChestPosKey, engine.ChestPos, engine.OpenStorageName,
            engine.CircuitSettingsX, engine.CircuitSettingsY, engine.CircuitSettingsZ, engine.SelectedCraftedId)
        {
            Avatar = engine.CharacterEditorOpen,
            Chat = new ChatState(
                engine.ChatNpcEntity,
                engine.ChatNpcName,
                (string[])engine.ChatOptions.Clone(),
                engine.ChatLastReply,
                engine.ChatLastPlayerLine,
                engine.ChatExchangeCount),
            Preferences = [
                engine.CompassEnabled, engine.HudEssentialsMode, engine.HudInventoryEnabled,
                engine.HudQuestTrackerEnabled, engine.HudMinimapEnabled, engine.HudScoreBadgeEnabled,
                engine.HudControlsHintEnabled, engine.DiscoveryHelperEnabled, engine.ReducedMotion,
                engine.SoundEnabled, engine.MusicEnabled]
        };
    }

    /// <summary>
    /// Writes a snapshot back into the engine by the same indexes that ReadMenus uses.
    /// </summary>
    private void ApplyMenus(MenuState m)
    {
        var engine = _engine;
        var flags = m.Flags;
        var pages = m.Pages;
        engine.HelpOpen = flags[0];
        engine.SettingsOpen = flags[1];
        engine.PauseOpen = flags[2];
        engine.RecipesOpen = flags[3];
        engine.CraftPickerOpen = flags[4];
        engine.StatsOpen = flags[5];
        engine.QuestsOpen = flags[6];
        engine.BestiaryOpen = flags[7];
        engine.CollectionOpen = flags[8];
        engine.AchievementsOpen = flags[9];
        engine.ChestOpen = flags[10];
        engine.BlockBookOpen = flags[11];
        engine.CircuitSettingsOpen = flags[12];
        engine.AdventureBookOpen = flags[13];
        engine.GamesOpen = flags[14];
        engine.DiaryOpen = flags[15];
        engine.MinimapOpen = flags[16];
        engine.PhotoGalleryOpen = flags[17];
        engine.ChatOpen = flags[18];
        engine.WelcomeOpen = flags[19];
        engine.SettingsPage = pages[0];
        engine.HelpPage = pages[1];
        engine.RecipePage = pages[2];
        engine.GamesPage = pages[3];
        engine.GamesFilter = pages[4];
        engine.GamesTab = pages[5];
        engine.BlockBookPage = pages[6];
        engine.BlockBookFilter = pages[7];
        engine.PausePage = pages[8];
        _browserMenu = m.BrowserMenu;
        engine.ChestPosKey = m.ChestKey;
        engine.ChestPos = m.ChestPos;
        engine.OpenStorageName = m.StorageName;
        engine.CircuitSettingsX = m.CircuitX;
        engine.CircuitSettingsY = m.CircuitY;
        engine.CircuitSettingsZ = m.CircuitZ;
        engine.SelectedCraftedId = m.Crafted;
        engine.CharacterEditorOpen = m.Avatar;
        engine.ChatNpcEntity = m.Chat.Npc;
        engine.ChatNpcName = m.Chat.Name;
        // Chat options that are not exactly four long are replaced by four null entries.
        engine.ChatOptions = m.Chat.Options.Length == 4 ? (string[])m.Chat.Options.Clone() : new string[4];
        engine.ChatLastReply = m.Chat.Reply;
        engine.ChatLastPlayerLine = m.Chat.PlayerLine;
        engine.ChatExchangeCount = m.Chat.Exchanges;
        // Every apply clears the waiting-for-reply flag, so a pending wait does not carry over to
        // another player's menus.
        engine.ChatWaitingForLlm = false;
        var preferences = m.Preferences;
        engine.CompassEnabled = preferences[0];
        engine.HudEssentialsMode = preferences[1];
        engine.HudInventoryEnabled = preferences[2];
        engine.HudQuestTrackerEnabled = preferences[3];
        engine.HudMinimapEnabled = preferences[4];
        engine.HudScoreBadgeEnabled = preferences[5];
        engine.HudControlsHintEnabled = preferences[6];
        engine.DiscoveryHelperEnabled = preferences[7];
        engine.ReducedMotion = preferences[8];
        engine.SoundEnabled = preferences[9];
        engine.MusicEnabled = preferences[10];
    }

    /// <summary>
    /// Runs an action with one slot's menus in the shared engine. Slots outside 1..4 throw. Slot 1
    /// outside a shared room uses the engine's menus directly. Otherwise the shared state is saved,
    /// the slot's stored state (or Empty) is applied, the action runs, and the slot's resulting
    /// state is stored before the shared state comes back. If the action replaced _engine, neither
    /// step happens.
    /// </summary>
    private T ForLocalUi<T>(int local, Func<T> action)
    {
        RequireEngine();
        if (local < 1 || local > 4) throw new ArgumentOutOfRangeException(nameof(local));
        if (!SharedRoom && local == 1) return WithBrowserDisplay(local, action);

        var sharedMenu = ReadMenus();
        var originalEngine = _engine;
        ApplyMenus(_localMenus.GetValueOrDefault(local) ?? MenuState.Empty);
        try
        {
            return WithBrowserDisplay(local, () => originalEngine.RunForLocalUi(local, action));
        }
        finally
        {
            if (ReferenceEquals(originalEngine, _engine))
            {
                _localMenus[local] = ReadMenus();
                ApplyMenus(sharedMenu);
            }
        }
    }

    /// <summary>
    /// Mount, camera view and fly go through the input path as one-shot flags with no hotbar
    /// change; every other command runs as a UI action for the slot. A null action just returns a
    /// fresh capture.
    /// </summary>
    public BrowserFrame ExecuteForLocal(int localSlot, BrowserAction action)
    {
        RequireEngine();
        if (action is null) return CaptureForLocal(localSlot);
        if (action.Command is BrowserCommand.Mount or BrowserCommand.CameraView or BrowserCommand.ToggleFly)
        {
            UpdateLocalInput(localSlot, new FrameInput
            {
                HotbarSet = -1,
                MountToggle = action.Command == BrowserCommand.Mount,
                CycleCameraView = action.Command == BrowserCommand.CameraView,
                ToggleFly = action.Command == BrowserCommand.ToggleFly
            }, 0);
        }
        else ForLocalUi(localSlot, () => ExecuteAction(action, localSlot));
        return CaptureForLocal(localSlot);
    }

    public BrowserFrame CaptureForLocal(int localSlot = 1) =>
        ForLocalUi(localSlot, () => Capture(localSlot));

    /// <summary>
    /// Advances every player with their inputs and returns the frame for slot 1.
    /// </summary>
    public BrowserFrame TickPlayers(IReadOnlyDictionary<int, BrowserInput> inputs, float deltaSeconds)
    {
        AdvancePlayers(inputs, deltaSeconds);
        return CaptureForLocal();
    }

    /// <summary>
    /// The whole frame for one local player: camera and body state, the aimed block and the
    /// selection, counters, the open storage, inventory, nearby animals and fruit, the chunk keys of
    /// the interest area, the interface and the scene visuals. Runs inside ForLocalUi, so the
    /// engine's shared camera, target, hotbar and hints belong to this player. A round world then
    /// replaces the scene part with its planetary capture.
    /// </summary>
    private BrowserFrame Capture(int local)
    {
        var sim = _engine!;
        // The timestamp and the column-load total are taken before any work, so the end of the
        // method can attribute time and loading to this capture.
        long started = Stopwatch.GetTimestamp();
        var captureWorld = sim.World;
        double loadStart = captureWorld.TotalColumnLoadMilliseconds;
        var player = sim.LocalPlayer(local);
        var camera = sim.Camera;
        var display = DisplayFor(local);
        // The interest radius sets the entity radius and the far plane at radius × 16 + 28, so
        // radius 3 gives 76.
        int interestRadius = BrowserInterestRadius();
        var target = sim.Target;
        // A crack stage of 0 to 3 picks one of the four crack tiles from 154 on.
        float mining = target.Hit ? sim.MiningProgressFor(local) : 0f;
        // Stage -1 means no crack tile; a miss or zero progress gives tile -1.
        int crackStage = mining > 0f ? CrackStage(mining) : -1;
        var heldCake = sim.CakeCarryBlockForLocal(local);
        bool carryingCake = CakeEating.IsCake(heldCake);
        var storage = CaptureStorage(local);
        var frame = new BrowserFrame
        {
            GardenMeter = GardenMeterFor(sim, local),
            EmptyHands = sim.EmptyHandsForLocal(local),
            Edition = WorldEditions.Name(sim.Edition),
            PartsLayoutVersion = sim.PartsLayoutVersion,
            AllowOrdinaryAnimals = sim.EditionRules.AllowOrdinaryAnimals,
            BrickSets = CaptureBrickSets(sim),
            BrickActivityHint = BrowserKeys(sim.BrickActivityHint(local), local),
            PartSelection = CapturePartSelection(local),
            PartChoices = CapturePartChoices(local),
            PartTarget = CapturePartTarget(local),
            PartPrefabSelection = CapturePartPrefabSelection(local),
            PartPrefabTarget = CapturePartPrefabTarget(local),
            TownSetSelection = CaptureTownSetSelection(local),
            TownSetTarget = CaptureTownSetTarget(local),
            Seed = sim.World.Seed,
            Height = sim.World.Height,
            Position = Point(player.Position),
            Eye = Point(camera.Eye),
            PlayerEye = Point(player.Eye),
            Yaw = camera.Yaw,
            Pitch = camera.Pitch,
            Roll = camera.Roll,
            Fov = camera.FovY,
            TimeDay = sim.Time.Day,
            Flying = player.Flying,
            Swimming = player.Swimming,
            AirJump = player.Air.Stage,
            OwnFigure = sim.SeesOwnFigure(local),
            FootThirdPerson = sim.FootThirdPersonFor(local),
            MissionCarrying = sim.StoryMissionCarrying(local),
            Crouching = player.Crouching,
            Sitting = player.Sitting,
            Paused = _paused,
            Blindfold = sim.HideSeekPreparingForLocal(local),
            RidingAnimal = sim.IsLocalPetMounted(local),
            MountName = sim.GetLocalPetMount(local)?.Model.Name ?? "",
            Vehicle = VehicleForLocal(local),
            Target = new BrowserTarget(target.Hit, target.X, target.Y, target.Z,
                target.X + target.NX, target.Y + target.NY, target.Z + target.NZ,
                target.Hit ? (int)target.Block : 0, target.Hit ? BlockRegistry.Get(target.Block).Name : "")
            {
                Interactive = target.Hit && sim.IsInteractiveTarget(target.X, target.Y, target.Z),
                MiningProgress = mining,
                MiningTile = crackStage >= 0 ? 154 + crackStage : -1
            },
            Selection = CaptureSelection(sim),
            HeldCake = carryingCake ? (int)heldCake : 0,
            HeldCakePortions = carryingCake ? CakeEating.Portions(heldCake) : 0,
            Message = sim.LastCraftVisible ? BrowserKeys(sim.LastCraft, local) : "",
            Hint = BrowserHint(sim.InteractHint, local),
            Door = sim.World.RealTownDoorRevision,
            PlaceCount = sim.PlaceCount,
            BreakCount = sim.BreakCount,
            UndoAvailable = sim.Planetary is null ? sim.BuildUndoAvailable : sim.PlanetaryBuildUndoAvailable(local),
            FruitCollected = sim.FruitCollected,
            FruitEaten = sim.FruitEaten,
            CakesBaked = sim.FruitCakesBaked,
            CakeBites = sim.CakeBites,
            Stars = sim.Stars,
            StorageKind = storage.Kind,
            StorageName = storage.Name,
            StorageFruit = storage.Fruit,
            Bakery = storage.Bakery,
            StorageActions = storage.Actions,
            CanTakeCake = storage.Actions.Any(action => action.Command == nameof(BrowserStorageAction.TakeCake) && action.Enabled),
            ReadyCakePortions = storage.Bakery is { Valid: true } bakery && CakeEating.IsFruitCake(bakery.OutputBlock)
                ? CakeEating.Portions(bakery.OutputBlock) : 0,
            Inventory = sim.Inventory
                .Where(stack => ValidInventoryId(stack.Key) && stack.Value > 0)
                .OrderBy(stack => stack.Key)
                .Select(stack =>
                {
                    // Fruit can be eaten only when the engine returns no reason; non-fruit items
                    // always get an empty reason and CanEat false.
                    var reason = FruitLogistics.IsFruit(stack.Key) ? sim.FruitEatingUnavailableReason(stack.Key, local) ?? "" : "";
                    return new BrowserInventoryItem(stack.Key, InventoryName(stack.Key), stack.Value)
                    {
                        CanEat = FruitLogistics.IsFruit(stack.Key) && reason.Length == 0,
                        Reason = reason
                    };
                })
                .ToArray(),
            Entities = CaptureEntities(local, interestRadius * 16f + 28f),
            // Fruit is sent within 48 units of the player (2304 is 48 squared).
            Fruits = sim.FruitViews
                .Where(fruit => Vector3.DistanceSquared(fruit.Position, player.Position) <= 2304f)
                .Select(fruit => new BrowserFruitPose(fruit.Id, fruit.ItemId, Point(fruit.Position), fruit.Scale, fruit.Ripe, fruit.Falling, fruit.Grounded))
                .ToArray(),
            ChunkKeys = CaptureChunkKeys(),
            LastLoadSucceeded = _lastLoadSucceeded,
            LocalSlot = local,
            Ui = CaptureTimedUi(local),
            GameVisuals = CaptureTimedLegacyVisuals(local),
            Display = DisplayPreferences(local),
            CameraFar = interestRadius * 16f + 28f,
            InterestRadius = interestRadius,
            BaseFovDeg = display.FovDeg,
            // The far horizon is drawn only on a flat world with distant terrain switched on.
            DistantHorizon = sim.Planetary is null && sim.DistantTerrain && sim.Gen is not null ? DistantTerrainMesh.Horizon : 0f,
            HandSwing = sim.HandSwing
        };
        long planetaryStart = Stopwatch.GetTimestamp();
        frame = CapturePlanetary(frame, local);
        // A flat world records 0 planetary time for the slot.
        _lastPlanetaryMilliseconds[local] = sim.Planetary is null ? 0 : ElapsedMilliseconds(planetaryStart);
        _lastCaptureMilliseconds[local] = ElapsedMilliseconds(started);
        // Columns loaded while capturing (for example by the planetary capture) count as capture
        // load time.
        _lastCaptureLoadMilliseconds[local] = Math.Max(0d, captureWorld.TotalColumnLoadMilliseconds - loadStart);
        return frame;
    }

    /// <summary>
    /// The hotbar entry in hand, described the same way as its catalogue item in the assets.
    /// </summary>
    private static BrowserSelection CaptureSelection(Simulation sim)
    {
        // An index outside the registry gives an empty selection with index and category -1.
        int index = sim.HotbarIndex;
        if (index < 0 || index >= PlaceableRegistry.All.Count) return new BrowserSelection(-1, "", -1, "", "", 0, -1);
        var item = PlaceableRegistry.All[index];
        int category = PlaceableRegistry.HotbarCategoryOf(index);
        return new BrowserSelection(index, sim.EditionPlaceableName(item), category,
            PlaceableRegistry.HotbarCategoryNames[category], Kind(item), (int)item.Block, (int)item.Icon);
    }

    /// <summary>
    /// Poses of the animals and figures within radius of the player, at most as many as
    /// _captureNearby holds, nearest first. Every entity keeps one id for as long as it exists, so
    /// the client can follow it between frames; ids of entities that left the world are dropped.
    /// </summary>
    private BrowserEntityPose[] CaptureEntities(int local, float radius)
    {
        var sim = _engine!;
        var entities = sim.Entities;
        var centre = sim.LocalPlayer(local).Position;
        float radiusSquared = radius * radius;
        bool ordinaryAnimals = sim.EditionRules.AllowOrdinaryAnimals;
        // farthest is the buffer slot with the largest packed value, or -1 when it must be found
        // again.
        int count = 0, farthest = -1;
        _captureAliveEntities.Clear();
        for (int i = 0; i < entities.Count; i++)
        {
            var entity = entities[i];
            // Every entity counts as alive here, even when filtered or out of range, so its id
            // survives until it leaves the entity list.
            _captureAliveEntities.Add(entity);
            if (!ordinaryAnimals && GameEditionRules.IsOrdinaryAnimal(entity.Model)) continue;
            float distance = Vector3.DistanceSquared(entity.Pos, centre);
            // The negated comparison also skips a NaN distance.
            if (!(distance <= radiusSquared)) continue;
            // A non-negative float orders like its bit pattern, so the squared distance in the high
            // half and the list index in the low half sort nearest first.
            long packed = ((long)BitConverter.SingleToInt32Bits(distance) << 32) | (uint)i;
            if (count < _captureNearby.Length)
            {
                _captureNearby[count++] = packed;
                continue;
            }
            // The buffer is full: the new entity replaces the farthest one if it is nearer.
            if (farthest < 0)
            {
                farthest = 0;
                // The linear scan runs only after the buffer fills or after a replacement, not for
                // every entity.
                for (int k = 1; k < count; k++) if (_captureNearby[k] > _captureNearby[farthest]) farthest = k;
            }
            if (packed >= _captureNearby[farthest]) continue;
            _captureNearby[farthest] = packed;
            // After a replacement the farthest slot is unknown again.
            farthest = -1;
        }
        // Ascending packed values mean nearest first; equal distances keep list order by index.
        Array.Sort(_captureNearby, 0, count);

        _captureRemovedEntities.Clear();
        foreach (var known in _entityIds.Keys)
            if (!_captureAliveEntities.Contains(known)) _captureRemovedEntities.Add(known);
        foreach (var gone in _captureRemovedEntities) _entityIds.Remove(gone);
        _captureRemovedEntities.Clear();
        _captureAliveEntities.Clear();

        var poses = new BrowserEntityPose[count];
        for (int k = 0; k < count; k++)
        {
            // The low 32 bits give back the list index.
            var entity = entities[(int)(uint)_captureNearby[k]];
            // Ids come from a running counter, so a returning entity object that was dropped
            // earlier gets a new id.
            if (!_entityIds.TryGetValue(entity, out int id)) _entityIds.Add(entity, id = ++_nextEntityId);
            poses[k] = new BrowserEntityPose(id, entity.Model.Name, Point(entity.Pos), entity.Yaw, entity.Scale,
                entity.Phase, entity.Moving, entity.HasPrimary ? (int)entity.Primary : -1, entity.Tamed);
        }
        return poses;
    }

    /// <summary>
    /// One storage panel: kind, title, four fruit counts, the bakery workflow for an oven, and its
    /// buttons.
    /// </summary>
    private readonly record struct StorageView(
        string Kind, string Name, int[] Fruit, FruitBakeryWorkflow? Bakery, BrowserStorageButton[] Actions);

    /// <summary>
    /// The open chest or fruit storage with the buttons of the desktop fruit panel. Kind is
    /// "chest", "bakery" or "train", or empty when nothing is open. Fruit holds the stored count of
    /// the four fruits, item 20 to 23. The button commands are BrowserStorageAction names.
    /// </summary>
    private StorageView CaptureStorage(int local)
    {
        var sim = _engine!;
        // No storage is open: empty kind and name, zero fruit, no buttons.
        if (!sim.ChestOpen) return new StorageView("", "", new int[4], null, []);
        sim.ChestInventories.TryGetValue(sim.ChestPosKey, out var chest);
        var fruit = new int[4];
        // A chest without an inventory entry shows zero of each fruit.
        for (int i = 0; i < fruit.Length; i++) fruit[i] = chest?.GetValueOrDefault(20 + i) ?? 0;
        // A plain chest has counts but no fruit buttons.
        if (!sim.FruitStorageOpen) return new StorageView("chest", sim.OpenStorageName ?? "", fruit, null, []);

        bool train = sim.ChestPosKey == Simulation.TrainFruitChestKey;
        var workflow = sim.GetFruitBakeryWorkflow(sim.ChestPos.X, sim.ChestPos.Y, sim.ChestPos.Z, local);
        // The train chest is usable only while the train stands still (at most 0.5 per second)
        // and the player is within 4.5 units (20.25 squared); the oven follows the workflow's
        // own reach rules.
        bool trainStopped = sim.TrainCartAlive && float.IsFinite(sim.TrainCartSpeed) && MathF.Abs(sim.TrainCartSpeed) <= 0.5f;
        bool atTrain = train && trainStopped &&
            Vector3.DistanceSquared(sim.LocalPlayer(local).Position + new Vector3(0f, 0.8f, 0f), sim.TrainCartPos) <= 20.25f;
        bool canManage = train ? atTrain : workflow.CanAccess;
        // The train reports standing still before distance, so a moving train asks to be stopped
        // first.
        string access = train ? (!trainStopped ? "Stop eerst de trein" : "Kom dichterbij") : workflow.AccessReason;

        var actions = new List<BrowserStorageButton>();
        // Each fruit gets three buttons: deposit, eat and withdraw. Eating depends only on
        // carrying some, not on access; moving fruit needs access and stops at 9999 on the
        // receiving side.
        for (int i = 0; i < 4; i++)
        {
            int item = 20 + i;
            int carried = sim.Inventory.GetValueOrDefault(item), stored = fruit[i];
            string name = CraftingDb.ItemNames[item];
            bool deposit = canManage && carried > 0 && stored < 9999;
            actions.Add(new(nameof(BrowserStorageAction.DepositOne), item, $"{name} ×{carried} →", deposit,
                deposit ? "" : !canManage ? access : carried <= 0 ? "Je tas is leeg" : "Opslag is vol"));
            actions.Add(new(nameof(BrowserStorageAction.EatFruit), item, "Eet 1", carried > 0, carried > 0 ? "" : "Geen fruit"));
            bool withdraw = canManage && stored > 0 && carried < 9999;
            actions.Add(new(nameof(BrowserStorageAction.WithdrawOne), item, $"← {name} ×{stored}", withdraw,
                withdraw ? "" : !canManage ? access : stored <= 0 ? "Opslag is leeg" : "Je tas is vol"));
        }
        // Deposit-all and withdraw-all need at least one fruit on the relevant side.
        bool hasCarried = Enumerable.Range(20, 4).Any(item => sim.Inventory.GetValueOrDefault(item) > 0);
        bool hasStored = fruit.Any(count => count > 0);
        actions.Add(new(nameof(BrowserStorageAction.DepositAll), 0, "Fruit uit mijn tas opslaan", canManage && hasCarried,
            canManage && hasCarried ? "" : !canManage ? access : "Geen fruit om op te slaan"));
        actions.Add(new(nameof(BrowserStorageAction.WithdrawAll), 0, "Fruit uit de opslag meenemen", canManage && hasStored,
            canManage && hasStored ? "" : !canManage ? access : "Geen fruit om mee te nemen"));
        // Only the oven adds delivery and either cake taking or baking, depending on whether its
        // output is already a fruit cake.
        if (!train)
        {
            actions.Add(new(nameof(BrowserStorageAction.DeliverTrain), 0, "Lading uit trein lossen", workflow.CanDeliver,
                workflow.CanDeliver ? "" : workflow.DeliverReason));
            if (CakeEating.IsFruitCake(workflow.OutputBlock))
            {
                // Taking the cake needs reach, free hands and no pickup still waiting for the host.
                bool carrying = sim.HasCarriedCake(local), waiting = sim.CakeCarryAwaitingHost(local);
                bool canTake = workflow.CanAccess && !carrying && !waiting;
                actions.Add(new(nameof(BrowserStorageAction.TakeCake), 0, "Taart meenemen", canTake,
                    canTake ? "" : carrying ? "Zet je gedragen taart eerst neer" : !workflow.CanAccess ? "Kom dichterbij met vrij zicht" : "Wacht op de host", true));
            }
            else
            {
                actions.Add(new(nameof(BrowserStorageAction.Bake), 0, "Taart bakken · 3 fruit", workflow.CanBake,
                    workflow.CanBake ? "" : workflow.BakeReason, true));
            }
        }
        // The train panel carries no bakery workflow.
        return new StorageView(train ? "train" : "bakery", sim.OpenStorageName ?? "", fruit, train ? null : workflow, actions.ToArray());
    }
}
