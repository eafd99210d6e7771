using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValteTor.Core;
using static ValteTor.Core.Simulation;
using Block = ValteTor.Core.BlockId;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    private BrowserGoal CapturePhysicalMapGoal(int local)
    {
        var planetary = _engine.Planetary;
        if (planetary is null || _physicalMapGoals[local] is not { } goal) return null;
        var actor = planetary.Actor(local);
        PlanetVector targetPosition;
        string kind;
        if (goal.Local)
        {
            // A player goal ends when that teammate leaves. A rocket goal ends once this player
            // has boarded that rocket.
            if (!_engine.IsLocalPlayerActive(goal.Index)) { _physicalMapGoals[local] = null; return null; }
            targetPosition = planetary.Actor(goal.Index).Position;
            kind = $"Speler {goal.Index}";
        }
        else
        {
            if (actor.Mounted && actor.RocketIndex == goal.Index) { _physicalMapGoals[local] = null; return null; }
            targetPosition = planetary.Rockets[goal.Index].Position;
            kind = goal.Index == 0 ? "Raket" : $"Raket {goal.Index + 1}";
        }

        var relative = targetPosition - actor.Position;
        var distance = relative.Length;
        var headingAxis = PlanetVector.Cross(actor.ViewUp, actor.ViewForward).Normalized;
        // The bearing is in radians, measured from view-forward toward the side axis (up ×
        // forward). It is 0 when the target is straight ahead.
        var bearing = (float)Math.Atan2(PlanetVector.Dot(relative, headingAxis), PlanetVector.Dot(relative, actor.ViewForward));
        var targetBody = planetary.Universe.NearestBody(targetPosition).Name;
        var phase = planetary.Universe.NearestBody(actor.Position).Id == planetary.Universe.NearestBody(targetPosition).Id
            ? (goal.Local ? "Zoek je medespeler op" : "Loop naar de raket en druk op X")
            : (goal.Local ? "Reis naar " : "Reis naar ") + targetBody + (goal.Local ? " om je medespeler op te zoeken" : " om deze raket te vinden");

        // Distances of 1000 m or more are shown in km with one decimal, for example 2345 m shows
        // as "2.3 km". Shorter ones show as whole metres.
        return new BrowserGoal(kind, phase + " · " + targetBody,
            distance >= 1000d ? $"{distance / 1000d:0.0} km" : $"{distance:0} m",
            _engine.CompassEnabled, true, Point(targetPosition.ToVector3()), bearing)
        {
            Kind = goal.Local ? "player" : "vehicle",
            Area = targetBody
        };
    }

    private void RememberBrowserMapTargets(int local, List<PointOfInterest> targets)
    {
        EnsureBrowserMapWorld();
        _presentedMapTargets[local] = targets.ToArray();
    }

    private string BrowserMapTargetKey(PointOfInterest point)
    {
        // Keys are scoped to the world seed and the map-target epoch, so a key from an older world
        // or epoch never matches.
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
        if (vehicle >= 0) return scope + "|vehicle|" + vehicle;
        var slotKey = $"{scope}|{(int)point.Kind}|{point.RemoteSlot}|{point.Name}";
        // These kinds are identified by slot and name alone, so the key stays the same while they
        // move. All other points also include their exact position, written with round-trip
        // formatting using the invariant culture.
        if (point.Kind is PoiKind.Player or PoiKind.Rocket or PoiKind.Worldcup or PoiKind.Food ||
            (point.Kind == PoiKind.Community && point.RemoteSlot > 0) ||
            (point.Kind == PoiKind.NpcGroup && point.Name == "Panda's zoeken"))
            return slotKey;
        return slotKey + "|" + point.Pos.X.ToString("R", CultureInfo.InvariantCulture) + "|" +
            point.Pos.Y.ToString("R", CultureInfo.InvariantCulture) + "|" + point.Pos.Z.ToString("R", CultureInfo.InvariantCulture);
    }

    private bool SelectBrowserGoal(int local, int index, string key)
    {
        EnsureBrowserMapWorld();
        var planetary = _engine.Planetary;
        if (planetary is not null)
        {
            for (var rocket = 0; rocket < planetary.Rockets.Count; rocket++)
            {
                // Planetary rockets and teammates are matched before ordinary map targets. A
                // teammate match skips this player's own slot and inactive slots.
                if (key == PhysicalMapKey(false, rocket))
                {
                    _physicalMapGoals[local] = (false, rocket);
                    _engine.StopFigureHunt();
                    return true;
                }
            }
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

        _physicalMapGoals[local] = null;
        // An empty key falls back to the index into the list last shown to this player.
        if (key.Length == 0)
        {
            var presented = _presentedMapTargets[local];
            if (presented is null || index < 0 || index >= presented.Length) return RefuseBrowserGoal();
            key = BrowserMapTargetKey(presented[index]);
        }
        // The goal is chosen only if exactly one current target has this key. Zero or several
        // matches are refused.
        var matches = _engine.GetActionTargets().Where(point => BrowserMapTargetKey(point) == key).Take(2).ToArray();
        return matches.Length == 1 ? _engine.ChoosePointOfInterest(matches[0]) : RefuseBrowserGoal();
    }

    private bool RefuseBrowserGoal()
    {
        _engine.LastCraft = "Dit kaartdoel is niet meer beschikbaar. Kies opnieuw een doel op de kaart.";
        return false;
    }

    public BrowserFrame InitializeRound(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.RoundWorld, int partsLayoutVersion = 9)
    {
        InitializeRoundState(seed, height, viewRadius, edition, partsLayoutVersion);
        return CaptureForLocal();
    }

    public void InitializeRoundState(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.RoundWorld, int partsLayoutVersion = 9, CityLandscapeTemplate landscape = CityLandscapeTemplate.ParkPlaza)
    {
        // The steps are lazy, so they must be enumerated fully to run.
        foreach (var _ in InitializeRoundSteps(seed, height, viewRadius, edition, partsLayoutVersion, landscape)) { }
    }

    public IEnumerable<string> InitializeRoundSteps(int seed, int height = 256, int viewRadius = 3, WorldEdition edition = WorldEdition.RoundWorld, int partsLayoutVersion = 9, CityLandscapeTemplate landscape = CityLandscapeTemplate.ParkPlaza)
    {
        foreach (var message in InitializeCoreSteps(seed, height, viewRadius, edition, partsLayoutVersion, landscape))
            yield return message;
        // This flag is set only after the core steps are fully enumerated. A caller that stops
        // iterating early leaves the round world disabled.
        _useContinuousPlanets = true;
        yield return RoundWorldNotice;
        _engine.EnablePlanetaryRoundWorld();
    }
    private BrowserFrame CapturePlanetary(BrowserFrame frame, int local)
    {
        var runtime = _engine.Planetary;
        if (runtime is null) return frame;
        var actor = runtime.Actor(local);
        var preferences = DisplayPreferences(local);
        var lights = preferences.LightEffectsEnabled;

        // First, each cached variant drops its interest from inactive players and from this player
        // when its light setting differs from theirs.
        foreach (var entry in _planetaryCaptures)
        {
            for (var otherSlot = 1; otherSlot <= 4; otherSlot++)
            {
                if (otherSlot != local && !_engine.IsLocalPlayerActive(otherSlot))
                    entry.Value.ReleaseViewerInterest(otherSlot);
            }
            if (entry.Key != lights) entry.Value.ReleaseViewerInterest(local);
        }

        // Only light settings in use by this player or by another active player are kept. Unused
        // variants are dropped, so there are at most two cached variants (lights on and off).
        var requested = new HashSet<bool> { lights };
        for (var otherSlot = 1; otherSlot <= 4; otherSlot++)
        {
            if (otherSlot == local || !_engine.IsLocalPlayerActive(otherSlot)) continue;
            var otherPreferences = DisplayFor(otherSlot);
            requested.Add(otherPreferences.LightEffectsEnabled);
        }

        foreach (var key in _planetaryCaptures.Keys.Where(candidate => !requested.Contains(candidate)).ToArray())
            _planetaryCaptures.Remove(key);

        if (!_planetaryCaptures.TryGetValue(lights, out var capture))
            _planetaryCaptures.Add(lights, capture = new PlanetaryVisualCapture(_atlas, true));

        var planetaryCapture = capture.Capture(_engine, runtime, local, preferences, frame.GameVisuals, float.NaN, true);
        var status = actor.Mounted ? PlanetaryRocketHint(runtime, local)
            : runtime.CanMountRocket(local) ? "[X] In de raket stappen · samen reizen kan ook als passagier" : frame.Hint;
        var target = frame.Target;
        var planetaryAim = _engine.PlanetaryAim(local);
        if (planetaryAim.Hit)
        {
            // The aimed cell is turned into a capture-relative coordinate: body center plus cell
            // minus capture origin. The hit and neighbour positions are then truncated to int.
            var globalTarget = PlanetaryUniverse.Body(planetaryAim.Cell.Body).Center +
                               new PlanetVector(planetaryAim.Cell.X, planetaryAim.Cell.Y, planetaryAim.Cell.Z) -
                               new PlanetVector(planetaryCapture.Planetary.Origin[0], planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2]);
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

        BrowserPartBuildFrame partBuilderFrame = null;
        if (frame.Edition == "parts" && actor.IsLegacyCompatible)
        {
            var values = frame.TownSetSelection is not null ? frame.TownSetTarget?.Position :
                frame.PartPrefabSelection is not null ? frame.PartPrefabTarget?.Position : frame.PartTarget?.Position;
            // A missing target or an all-zero position is treated as no part placement.
            if (values is { Length: 3 } && values.Any(v => v != 0))
            {
                var current = new Vector3(values[0], values[1], values[2]);
                var currentOrigin = new PlanetVector(planetaryCapture.Planetary.Origin[0], planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2]);
                var point = runtime.OriginalToGlobal(current).RelativeTo(currentOrigin);
                var orientation = runtime.OriginalOrientation(current, 0f);
                partBuilderFrame = new BrowserPartBuildFrame(Point(point), [orientation.X, orientation.Y, orientation.Z, orientation.W]);
            }
        }
        // A rocket message set by another slot is not repeated to this player.
        var message = runtime.LastRocketMessageSlot > 0 && runtime.LastRocketMessageSlot != local &&
            string.Equals(frame.Message, runtime.LastRocketMessage, StringComparison.Ordinal) ? "" : frame.Message;

        frame.Planetary = planetaryCapture.Planetary;
        frame.GameVisuals = planetaryCapture.GameVisuals;
        // The round world sends no chunk keys; its geometry comes from the planetary capture.
        frame.ChunkKeys = [];
        frame.PartBuildFrame = partBuilderFrame;
        // City data is captured only for slot 1.
        frame.City = local == 1 ? CaptureCity(runtime, new PlanetVector(planetaryCapture.Planetary.Origin[0],
            planetaryCapture.Planetary.Origin[1], planetaryCapture.Planetary.Origin[2])) : null;
        frame.Message = message;
        frame.Target = target;
        frame.Hint = status;
        frame.RocketFlight = actor.Mounted ? CapturePlanetaryRocket(runtime, local) : null;
        frame.Flying = !actor.Mounted && actor.Walker.Flying;
        frame.Swimming = !actor.Mounted && actor.Walker.Swimming;
        frame.Crouching = !actor.Mounted && actor.Walker.Crouching;
        return frame;
    }

    internal int CachedPlanetaryVariantCount => _planetaryCaptures.Count;
    internal int ActivePlanetaryVariantCount(int local) => _planetaryCaptures.Values.Count(capture => capture.HasActiveViewer(local));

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

    private static BrowserRocketFlight CapturePlanetaryRocket(PlanetaryRuntime runtime, int local)
    {
        var actor = runtime.Actor(local);
        var rocket = runtime.ShipForActor(local);
        var current = runtime.Universe.NearestBody(rocket.Position);
        var pilot = runtime.GetPilot(actor.RocketIndex);
        var passenger = pilot != local;
        // A passenger sees the pilot's chosen destination. pilot > 0 is checked so that a rocket
        // with no pilot falls back to the passenger's own choice.
        var displayedDestination = passenger && pilot > 0 ? runtime.Actor(pilot).SelectedDestination : actor.SelectedDestination;
        var destination = PlanetaryUniverse.Body(displayedDestination);
        var landingSiteKnown = runtime.TryLandingSite(displayedDestination, out var landingSite);
        var toDestination = runtime.NavigationPoint(displayedDestination) - rocket.Position;
        var heading = toDestination.Normalized;
        var localHeading = Vector3.Transform(heading.ToVector3(), Quaternion.Inverse(rocket.Orientation));
        // The angles come from the destination direction in rocket-local space and are given in
        // degrees. The Y axis is taken as the rocket's forward axis here.
        var bearing = MathF.Atan2(localHeading.X, localHeading.Y) * 180f / MathF.PI;
        var headingToDestination = MathF.Atan2(localHeading.Z, localHeading.Y) * 180f / MathF.PI;
        // The dot products are clamped to [-1, 1] so that rounding error cannot make Acos or Asin
        // return NaN.
        var alignment = (float)(Math.Acos(Math.Clamp(PlanetVector.Dot(heading, rocket.ThrustDirection), -1, 1)) * 180d / Math.PI);
        var altitude = (float)rocket.Altitude;
        return new BrowserRocketFlight((int)current.Id, (int)displayedDestination + 1, altitude > current.AtmosphereHeight, false, 0, altitude, (float)rocket.Velocity.Length,
            (float)(Math.Asin(Math.Clamp(PlanetVector.Dot(rocket.ThrustDirection, current.Up(rocket.Position)), -1, 1)) * 180d / Math.PI),
            "Bestemming: " + destination.Name + (landingSiteKnown ? " · Maanbasis Beta" : ""), PlanetaryRocketHint(runtime, local))
        {
            NavigationAvailable = true, SteeringActive = !passenger, Passenger = passenger, RocketNumber = actor.RocketIndex + 1,
            Target = Point(toDestination.ToVector3()), Distance = (float)runtime.DestinationDistance(displayedDestination, rocket.Position),
            Bearing = bearing, HeadingError = bearing, PitchError = headingToDestination, Alignment = alignment,
            SurfaceAltitude = altitude, VerticalSpeed = (float)PlanetVector.Dot(rocket.Velocity, current.Up(rocket.Position)), Landed = rocket.Landed,
            Celebration = rocket.Landed && rocket.Time - rocket.TouchdownTime < 5 && rocket.LastFlightSeconds >= 3 ? runtime.LandingMessage(rocket) : "",
            Phase = rocket.Landed ? "Geland"
                : altitude < 80 && !rocket.Thrusting ? "Landen: laat het gas los, de raket zakt zacht · S/F remt extra"
                : current.Id == displayedDestination && altitude < 3000 ? (landingSiteKnown ? "Naderen: volg de pijl naar het landingsplatform van Maanbasis Beta, rem en daal" : "Naderen: rem, kantel omlaag en daal tot onder 80 m")
                : altitude < 200 ? "Opstijgen: houd gas vast · ruimtevaart versnelt boven 200 m" : "Vrije vlucht"
        };
    }

    private void PreserveOriginalFlatBackup(string text)
    {
        // Identical text is stored only once, so repeated conversion of the same world adds no
        // extra backups.
        if (_backups.Exists(b => b.Text == text)) return;
        // Only the first preserved flat world gets the original name; later ones get a distinct
        // name so the trim rule keeps just that first one.
        var name = _backups.Exists(b => b.Name == OriginalFlatBackupName)
            ? "Geïmporteerde platte wereld vóór conversie" : OriginalFlatBackupName;
        _backups.Add((++_nextBackup, name, DateTime.UtcNow.ToString("O"), text));
        TrimBrowserBackups();
    }

    private void TrimBrowserBackups()
    {
        // Backups are trimmed oldest-first until at most 6 remain and their text, counted at two
        // bytes per char, fits in 48 MiB (50331648 bytes). The original flat backup is never
        // removed, so the loop stops once only it remains, even if it alone is over the limit.
        while (_backups.Count > 6 || _backups.Sum(b => (long)b.Text.Length * 2) > 50331648L)
        {
            var removable = _backups.FindIndex(b => b.Name != OriginalFlatBackupName);
            if (removable < 0) break;
            _backups.RemoveAt(removable);
        }
    }

    private void QueueBrowserPhysicalInput(int local, FrameInput input)
    {
        // Toggles are OR-ed, so several presses between two frames collapse into one. A slot with
        // no queue starts from a default FrameInput.
        var current = _queuedPhysicalInputs.GetValueOrDefault(local);
        current.MountToggle |= input.MountToggle;
        current.CycleCameraView |= input.CycleCameraView;
        current.ToggleFly |= input.ToggleFly;
        current.BuildUndo |= input.BuildUndo;
        _queuedPhysicalInputs[local] = current;
    }

    private void MergeQueuedBrowserPhysicalInput(int local, ref FrameInput frame, bool resumed)
    {
        // Remove-and-take means each queued toggle is delivered to exactly one frame.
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
        // An undo that cannot be applied yet is held back and queued again on its own, so it is
        // not lost and is not applied to a paused or non-part tool. The other toggles have already
        // been merged into this frame and are not queued again.
        _queuedPhysicalInputs[local] = new FrameInput { HotbarSet = -1, BuildUndo = true };
    }

    private MenuState ReadMenus()
    {
        var engine = _engine;
        // Arrays are built in a fixed order that ApplyMenus reads back by index. Chat options are
        // cloned so that later engine edits do not change this snapshot.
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

    private void ApplyMenus(MenuState m)
    {
        var engine = _engine;
        var flags = m.Flags;
        var pages = m.Pages;
        // Indices must match the order in ReadMenus. Adding a flag, page or preference means
        // changing both methods together.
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
        // Chat options must always hold exactly four entries. Any other length is replaced with
        // four nulls.
        engine.ChatOptions = m.Chat.Options.Length == 4 ? (string[])m.Chat.Options.Clone() : new string[4];
        engine.ChatLastReply = m.Chat.Reply;
        engine.ChatLastPlayerLine = m.Chat.PlayerLine;
        engine.ChatExchangeCount = m.Chat.Exchanges;
        // A pending chat reply is not carried across a menu swap.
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

    private T ForLocalUi<T>(int local, Func<T> action)
    {
        RequireEngine();
        // Local slots run from 1 to 4.
        if (local < 1 || local > 4) throw new ArgumentOutOfRangeException(nameof(local));
        // A single-player room on slot 1 uses the engine's menus directly with no swap.
        if (!SharedRoom && local == 1) return WithBrowserDisplay(local, action);

        var sharedMenu = ReadMenus();
        var originalEngine = _engine;
        // Each local player has their own menu state. The shared menus are saved, this player's
        // menus are swapped into the engine, and the shared ones are put back afterwards.
        ApplyMenus(_localMenus.GetValueOrDefault(local) ?? MenuState.Empty);
        try
        {
            return WithBrowserDisplay(local, () => originalEngine.RunForLocalUi(local, action));
        }
        finally
        {
            // If the action replaced the engine (for example by loading a world), the saved menus
            // belong to the old engine, so they are neither stored nor restored.
            if (ReferenceEquals(originalEngine, _engine))
            {
                _localMenus[local] = ReadMenus();
                ApplyMenus(sharedMenu);
            }
        }
    }

    public BrowserFrame ExecuteForLocal(int localSlot, BrowserAction action)
    {
        RequireEngine();
        if (action is null) return CaptureForLocal(localSlot);
        // Mount, camera and fly toggles go through the per-frame input path instead of the UI
        // action path. The HotbarSet value of -1 is passed along with them.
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

    public BrowserFrame TickPlayers(IReadOnlyDictionary<int, BrowserInput> inputs, float deltaSeconds)
    {
        AdvancePlayers(inputs, deltaSeconds);
        return CaptureForLocal();
    }
}
