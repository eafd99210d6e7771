/*
 * Runs one shared planetary universe holding four walking actors and three rockets, and keeps it
 * in step with the flat Simulation world it was built from. The constructor converts the
 * simulation's players, cameras and rocket into global coordinates through PlanetaryLegacyTerrain.
 * Advance then steps one local slot per call: it moves that slot's walker, or its rocket when the
 * slot is the pilot, and RefreshView recomputes the eye, view basis and flat-world position of
 * every actor. SyncCompatibility writes those results back into the simulation's player, camera
 * and rocket fields. Universe edits on charted cells are copied into the flat world, and
 * SaveStateJson and TryRestoreJson serialise the whole state, checking every value before anything
 * is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

/// <summary>
/// Four independent walkers and a fleet of three rockets in one global
/// planetary universe, mirrored into the original flat world for compatibility.
/// </summary>
public sealed class PlanetaryRuntime
{
    /// <summary>
    /// Radius of the sphere ChaseEye sweeps while pulling the third-person camera back from the
    /// rocket, so the eye stays this far from geometry.
    /// </summary>
    public const double ChaseCameraClearance = 0.4;
    public const int SaveVersion = 3;
    /// <summary>
    /// Upper bound on the UTF-8 byte size of a save string. SaveStateJson checks it after
    /// serialising and TryRestoreJson checks it before parsing.
    /// </summary>
    public const int MaximumSaveJsonBytes = 6_291_456;
    /// <summary>
    /// Largest absolute value allowed on any single axis of a global position. ValidGlobalPosition,
    /// ConstrainStep and the save and restore checks all test against it.
    /// </summary>
    public const double MaximumGlobalCoordinate = 1e12;
    /// <summary>
    /// A position closer than this to the moon base landing site counts as arrived for AtMoonBase
    /// and for the extra landing greeting.
    /// </summary>
    public const double MoonBaseArrivalRadius = 60;
    /// <summary>
    /// A touchdown only plays the landing message and melody if the flight that ended lasted at
    /// least this many seconds.
    /// </summary>
    public const double CelebratedFlightSeconds = 3;
    /// <summary>
    /// Minimum distance between any two rockets seated around the launch place by TrySeatShips.
    /// </summary>
    const double ShipSeparation = 9;
    /// <summary>
    /// Spiral samples shared by all parked rockets in one TrySeatShips call, not granted per
    /// rocket.
    /// </summary>
    const int LaunchSpotTries = 400;
    /// <summary>
    /// Scales the launch spiral: sample n lies LaunchSpotSpacing times the square root of n away
    /// from the launch place.
    /// </summary>
    const double LaunchSpotSpacing = 3;
    /// <summary>
    /// A rocket farther than this from the spawn point no longer counts as parked at the hidden
    /// start, so TrySeatShips leaves it where it is.
    /// </summary>
    const double HiddenStartReach = 12;
    /// <summary>
    /// Pitch limit in radians used by RadialView and by Look when a fixed up direction is given.
    /// </summary>
    const double MaximumViewPitch = 1.5507963267948965;

    readonly Simulation _simulation;
    /// <summary>
    /// Flat-world revisions last seen by UpdateImportedRevision. A mismatch with the live world
    /// triggers invalidation of imported terrain or geometry.
    /// </summary>
    long _importedRevision;
    long _landscapeRevision;
    int _placedSurfaceRevision;
    int _placedSurfaceInstall;
    /// <summary>
    /// Set when TrySeatShips succeeds. While a custom landscape is loaded and this is false,
    /// ShipsHidden hides the fleet.
    /// </summary>
    bool _launchSeated;
    /// <summary>
    /// Set when seating has to wait for town model boxes. Advance for slot 1 then retries on later
    /// frames.
    /// </summary>
    bool _launchPending;
    /// <summary>
    /// Re-entrancy guard for MirrorChartEdit, so a CellChanged raised while mirroring does not
    /// mirror again.
    /// </summary>
    bool _mirroringChartEdit;

    /// <summary>
    /// True when every component is finite and the largest absolute component is at most
    /// MaximumGlobalCoordinate, which describes an axis-aligned cube around the origin.
    /// </summary>
    public static bool ValidGlobalPosition(PlanetVector position) =>
        position.IsFinite && Math.Max(Math.Abs(position.X), Math.Max(Math.Abs(position.Y), Math.Abs(position.Z)))
            <= MaximumGlobalCoordinate;

    /// <summary>
    /// Returns the requested point unchanged when it is valid. Otherwise it shortens the step from
    /// the start point so it stops where it first leaves the cube, then clamps each axis. Example:
    /// from X 0.9e12 to X 1.1e12 gives a step of 0.2e12, a fraction of (1e12 - 0.9e12) / 0.2e12 =
    /// 0.5, and a result of X 1e12. limited reports whether the step was cut.
    /// </summary>
    internal static PlanetVector ConstrainStep(PlanetVector from, PlanetVector requested, out bool limited)
    {
        limited = !ValidGlobalPosition(requested);
        if (!limited) return requested;
        var step = requested - from;
        // Fraction of the step at which coordinate p reaches the positive or negative bound,
        // depending on the direction of d. A zero step on that axis returns 1, which leaves the
        // scale unchanged.
        static double BoundaryFraction(double p, double d) => d > 0 ? (MaximumGlobalCoordinate - p) / d : d < 0 ? (-MaximumGlobalCoordinate - p) / d : 1;
        var scale = 1.0;
        // Only axes that are out of range in the requested point can shorten the step, and the
        // smallest fraction wins, so the first boundary crossed decides.
        if (Math.Abs(requested.X) > MaximumGlobalCoordinate) scale = Math.Min(scale, BoundaryFraction(from.X, step.X));
        if (Math.Abs(requested.Y) > MaximumGlobalCoordinate) scale = Math.Min(scale, BoundaryFraction(from.Y, step.Y));
        if (Math.Abs(requested.Z) > MaximumGlobalCoordinate) scale = Math.Min(scale, BoundaryFraction(from.Z, step.Z));
        // The fraction is clamped to 0..1 because a start point already outside the cube gives a
        // negative fraction. The per-axis clamp below then forces the result into range, which
        // also absorbs rounding at the boundary.
        var result = from + step * Math.Clamp(scale, 0, 1);
        return new(Math.Clamp(result.X, -MaximumGlobalCoordinate, MaximumGlobalCoordinate), Math.Clamp(result.Y, -MaximumGlobalCoordinate, MaximumGlobalCoordinate), Math.Clamp(result.Z, -MaximumGlobalCoordinate, MaximumGlobalCoordinate));
    }

    public PlanetaryUniverse Universe { get; }
    public PlanetaryLegacyTerrain Legacy { get; }
    /// <summary>
    /// The fleet is hidden while a custom landscape is loaded and the ships have not been seated at
    /// its launch place. Rockets is then empty, and NearestBoardableRocket and
    /// AdvanceUnpilotedRockets do nothing.
    /// </summary>
    bool ShipsHidden => _simulation.World.CustomLandscape && !_launchSeated;
    public IReadOnlyList<ContinuousPlanetaryFlight> Rockets => ShipsHidden ? [] : _rockets;
    /// <summary>
    /// Rocket index 0. It is the rocket mirrored into the simulation's single rocket fields and
    /// saved as the top-level rocket.
    /// </summary>
    public ContinuousPlanetaryFlight SharedRocket => _rockets[0];
    /// <summary>
    /// Pilot slot of rocket 0, where 0 means no pilot.
    /// </summary>
    public int RocketPilot
    {
        get => _pilots[0];
        private set => _pilots[0] = value;
    }
    public int GetPilot(int rocketIndex)
    {
        // The unsigned cast turns negative indices into large values, so a single comparison
        // rejects both ends of the 0..2 range.
        if ((uint)rocketIndex >= 3) throw new ArgumentOutOfRangeException(nameof(rocketIndex));
        return _pilots[rocketIndex];
    }
    /// <summary>
    /// An unmounted actor has a RocketIndex of -1, which is raised to 0, so ShipForActor falls back
    /// to the shared rocket.
    /// </summary>
    public ContinuousPlanetaryFlight ShipForActor(int slot) =>
        _rockets[Math.Max(0, Actor(slot).RocketIndex)];

    public PlanetaryLanSession? NativeLan { get; internal set; }

    public IReadOnlyList<PlanetaryActor> Actors => _actors;
    public int LastRocketMessageSlot { get; private set; }
    public string? LastRocketMessage { get; private set; }
    /// <summary>
    /// Records which slot the last rocket message belongs to, and also pushes the text into the
    /// simulation's LastCraft field.
    /// </summary>
    void RocketFeedback(int slot, string message)
    {
        LastRocketMessageSlot = slot;
        LastRocketMessage = message;
        _simulation.LastCraft = message;
    }
    /// <summary>
    /// Actors are stored by slot minus one. The rocket, pilot and touchdown arrays are indexed by
    /// rocket 0..2, and a pilot entry is a slot 1..4 or 0 for none.
    /// </summary>
    readonly PlanetaryActor[] _actors = new PlanetaryActor[4];
    readonly ContinuousPlanetaryFlight[] _rockets = new ContinuousPlanetaryFlight[3];
    readonly int[] _pilots = new int[3];
    /// <summary>
    /// Touchdown counts last seen per rocket. Advance compares them with the ship's counter to
    /// detect a new landing exactly once.
    /// </summary>
    readonly int[] _touchdowns = new int[3];
    public GroundPresentationSettings GroundPresentation { get; private set; } = GroundPresentationSettings.Default;
    /// <summary>
    /// Last SurfaceChartRevision seen. The constructor overwrites the initial value with the
    /// world's current revision.
    /// </summary>
    long _chartRevision = -1;

    public PlanetaryRuntime(Simulation simulation)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));

        // The universe is seeded from the world seed and the flat terrain is attached before any
        // coordinate conversion below. The revisions are captured so the first
        // UpdateImportedRevision sees no change.
        Universe = new PlanetaryUniverse(simulation.WorldSeed);
        Legacy = new PlanetaryLegacyTerrain(simulation.World, simulation.Gen, simulation.SpawnPos);
        Legacy.Attach(Universe);
        _importedRevision = simulation.World.EditRevision;
        _landscapeRevision = simulation.World.Landscape?.Revision ?? 0;
        _placedSurfaceRevision = simulation.World.PlacedTownSetRevision;
        _placedSurfaceInstall = World.RealTownGeometryRevision;
        _chartRevision = simulation.World.SurfaceChartRevision;
        // From here on, universe cell changes inside charted areas are copied into the flat world
        // by MirrorChartEdit.
        Universe.CellChanged += MirrorChartEdit;

        // Without a live rocket in the simulation, rocket 0 starts a short offset away from the
        // spawn position.
        var originalRocket = simulation.RocketAlive ? simulation.RocketPos : simulation.SpawnPos + new Vector3(4, 1.1f, 4);
        var rocketPosition = Legacy.ToGlobal(originalRocket);
        var rocketUp = Universe.NearestBody(rocketPosition).Up(rocketPosition);

        // Lifts the rocket along local up in 0.08 steps until a 1.05-radius sphere at its position
        // stops overlapping terrain. After 40 tries the total lift is 3.2, and the rocket stays
        // where it is even if it still overlaps.
        for (int attempt = 0;
            attempt < 40 && Universe.SweepSphere(rocketPosition, rocketPosition, 1.05).Hit;
            attempt++)
            rocketPosition += rocketUp * 0.08;

        // The simulation's yaw and pitch are applied on top of the upright basis for the local up
        // direction.
        var rocketOrientation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, simulation.RocketYaw) *
                                Quaternion.CreateFromAxisAngle(Vector3.UnitX, simulation.RocketPitch);
        _rockets[0] = new(Universe, rocketPosition,
            ContinuousPlanetaryFlight.Upright(rocketUp) * rocketOrientation);

        // The rocket resumes as landed when its speed is under 0.5 (squared 0.25) and ground lies
        // within 2.625 below it.
        bool resumedLanding =
            simulation.RocketVelocity.LengthSquared() < 0.25f &&
            Universe.Raycast(rocketPosition, -rocketUp, 2.625, false).Hit;
        _rockets[0].Restore(new(rocketPosition, PlanetVector.From(simulation.RocketVelocity),
            _rockets[0].Orientation, resumedLanding,
            Universe.NearestBody(rocketPosition).Id, 0));

        // CreateFleetRocket reads SharedRocket to find its anchor, so rocket 0 must be built
        // before rockets 1 and 2.
        for (int i = 1; i < 3; i++)
            _rockets[i] = CreateFleetRocket(i);

        // Each of the four local players becomes a walker at the global image of its flat
        // position. ExternalGroundSupport lets boat decks in the flat world count as ground under
        // its feet.
        for (int id = 1; id <= 4; id++)
        {
            var player = simulation.LocalPlayer(id);
            var camera = simulation.LocalCamera(id);
            var position = Legacy.ToGlobal(player.Position);
            var walker = new ContinuousPlanetaryWalker(Universe, position)
            {
                ExternalGroundSupport = feet => Legacy.TryToOriginal(feet, out var original, out _) &&
                    _simulation.IsSupportedOnBoatDeck(original)
            };
            walker.Restore(new(position, PlanetVector.From(player.Velocity), player.Flying, player.Swimming,
                player.OnGround));
            var up = walker.Up;
            // Camera yaw, pitch and roll become a view rotation relative to the local upright
            // frame. Pitch is negated to match the view convention used by Look.
            var view = Quaternion.CreateFromYawPitchRoll(camera.Yaw, -camera.Pitch, camera.Roll);
            _actors[id - 1] = new(this, id, walker, Quaternion.Normalize(ContinuousPlanetaryFlight.Upright(up) * view));
        }

        // Slot 1 is mounted when InRocket is set; otherwise RocketSplitDriver names the mounted
        // slot. A value outside 1..4, such as 0, mounts nobody.
        int mounted = simulation.InRocket ? 1 : simulation.RocketSplitDriver;
        if (mounted is >= 1 and <= 4)
        {
            RocketPilot = mounted;
            Actor(mounted).Mounted = true;
            // The head orientation is stored relative to the rocket view basis, so RefreshView can
            // rebuild the same cockpit view as the rocket turns.
            Actor(mounted).HeadOrientation = Quaternion.Normalize(Quaternion.Inverse(RocketViewBasis()) *
                                                                  Actor(mounted).ViewOrientation);
        }

        // Unmounted actors whose slot uses the simulation's vehicle camera keep that camera. Every
        // actor is then refreshed so its view fields are valid before the first frame.
        foreach (var actor in _actors)
        {
            if (!actor.Mounted && HasCompatibilityVehicleCamera(actor.Slot))
                actor.CompatibilityCamera = simulation.LocalCamera(actor.Slot);
            RefreshView(actor);
        }
    }

    bool HasCompatibilityVehicleCamera(int slot) =>
        _simulation.UsesLegacyPlanetaryVehicleCamera(slot);

    public PlanetaryActor Actor(int slot)
    {
        // Slots are 1-based, and slot n is stored at index n - 1.
        if (slot < 1 || slot > 4) throw new ArgumentOutOfRangeException(nameof(slot));
        return _actors[slot - 1];
    }

    public PlanetVector OriginalToGlobal(Vector3 original) => Legacy.ToGlobal(original);

    /// <summary>
    /// Up direction of the nearest body at the global image of a flat-world position.
    /// </summary>
    public PlanetVector OriginalUp(Vector3 original)
    {
        var global = OriginalToGlobal(original);
        return Universe.NearestBody(global).Up(global);
    }

    public Quaternion OriginalOrientation(Vector3 original, float yaw = 0) =>
        Quaternion.Normalize(Legacy.Orientation(original) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));

    /// <summary>
    /// distance is the running best, and each rocket within it shrinks it, so the result is the
    /// nearest rocket within the starting 5.5. Because the test uses &lt;=, a later rocket at an
    /// equal distance wins. Example with ranges 3, 5 and 2: rocket 0 sets the best to 3, rocket 1
    /// is skipped, and rocket 2 wins. The result is -1 when none is in range or the ships are
    /// hidden.
    /// </summary>
    public int NearestBoardableRocket(PlanetVector position, double distance = 5.5)
    {
        int nearest = -1;
        if (ShipsHidden) return nearest;
        for (int index = 0; index < 3; index++)
        {
            double range = PlanetVector.Distance(position, _rockets[index].Position);
            if (range <= distance)
            {
                distance = range;
                nearest = index;
            }
        }
        return nearest;
    }

    public bool CanMountRocket(int slot) =>
        !Actor(slot).Mounted && _simulation.IsLocalPlayerActive(slot) &&
        NearestBoardableRocket(Actor(slot).Position) >= 0;

    /// <summary>
    /// Rockets 1 and 2 gather around rocket 0 when it is on Earth below 512 altitude, and otherwise
    /// around the spawn point. While the ships are hidden they are parked landed at the anchor
    /// itself, with no search, and TrySeatShips moves them later.
    /// </summary>
    ContinuousPlanetaryFlight CreateFleetRocket(int index)
    {
        var anchor = SharedRocket.NearestBody.Id == SpaceBody.Earth && SharedRocket.Altitude < 512
            ? SharedRocket.Position
            : Legacy.ToGlobal(_simulation.SpawnPos);
        var up = Universe.NearestBody(anchor).Up(anchor);
        if (ShipsHidden)
        {
            var hidden = new ContinuousPlanetaryFlight(Universe, anchor, ContinuousPlanetaryFlight.Upright(up));
            hidden.Restore(new PlanetFlightSnapshot(anchor, PlanetVector.Zero, hidden.Orientation, true,
                Universe.NearestBody(anchor).Id, 0));
            return hidden;
        }
        for (int attempt = 0; attempt < 96; attempt++)
        {
            // Each attempt advances a fixed angle, and the index*3 offset starts rockets 1 and 2
            // at different points of the same pattern. Integer division grows the radius by 2
            // every 12 attempts: 7 for attempts 0 to 11, 9 for 12 to 23, and up to 21 at attempt
            // 95.
            double angle = (attempt + index * 3) * 2.399963229728653;
            double radius = 7 + attempt / 12 * 2;
            // The offset is applied along the global X and Z axes, whatever the local up direction
            // is.
            var spot = anchor + new PlanetVector(Math.Cos(angle) * radius, 0, Math.Sin(angle) * radius);
            // A short probe from 6 above covering 16 is tried first. If it misses, a long probe
            // from 512 above covering 1024 is used. Spots whose ground is water are skipped.
            var ground = Universe.Raycast(spot + up * 6, -up, 16, false);
            if (!ground.Hit) ground = Universe.Raycast(spot + up * 512, -up, 1024, false);
            if (!ground.Hit || Universe.Sample(ground.Point + up * 0.1) == BlockType.Water) continue;
            var position = ground.Point + up * 1.08;
            bool crowded = false;
            // Only rockets with a lower index exist yet, so spacing is checked against those
            // alone, with a minimum of 6.
            for (int other = 0; other < index; other++)
                if (PlanetVector.Distance(position, _rockets[other].Position) < 6)
                {
                    crowded = true;
                    break;
                }
            if (crowded || Universe.SweepSphere(position, position, 1.05).Hit) continue;
            var rocket = new ContinuousPlanetaryFlight(Universe, position, ContinuousPlanetaryFlight.Upright(up));
            rocket.Restore(new PlanetFlightSnapshot(position, PlanetVector.Zero, rocket.Orientation, true,
                Universe.NearestBody(position).Id, 0));
            return rocket;
        }
        // Every one of the 96 candidates was missing ground, on water, crowded or blocked.
        throw new InvalidOperationException("Geen vrije veilige startplaats voor de drie raketten.");
    }

    /// <summary>
    /// Each bit k of the mask stands for slot k+1, and bits above 15 are dropped. A pilot is kept
    /// when its slot is active and its actor is still on that rocket. Otherwise the first active
    /// actor on the rocket takes over, or the seat is left at 0. All views are refreshed
    /// afterwards.
    /// </summary>
    public void ReconcileMembership(int activeMask)
    {
        activeMask &= 15;
        for (int index = 0; index < 3; index++)
        {
            int pilot = _pilots[index];
            // 1 << pilot - 1 parses as 1 << (pilot - 1) because subtraction binds tighter than a
            // shift, so slot 3 tests bit value 4.
            if (pilot != 0 && (activeMask & 1 << pilot - 1) != 0 && Actor(pilot).RocketIndex == index) continue;
            _pilots[index] = 0;
            foreach (var actor in _actors)
                if (actor.RocketIndex == index && (activeMask & 1 << actor.Slot - 1) != 0)
                {
                    _pilots[index] = actor.Slot;
                    break;
                }
        }
        foreach (var actor in _actors) RefreshView(actor);
    }

    /// <summary>
    /// When part geometry exists and the feet map into the flat world, searches a 0.6 by 0.6
    /// footprint between 0.6 above and 0.5 below the feet for a supporting surface. The feet are
    /// lifted onto that surface only if it is higher than they are. Otherwise they come back
    /// unchanged.
    /// </summary>
    internal PlanetVector ExitFeetOnParts(PlanetVector feet)
    {
        var world = _simulation.World;
        if (world.PartWorld == null || !Legacy.TryToOriginal(feet, out var original, out var body)) return feet;
        float? support = world.PartSupportHeight(new Vector2(original.X - 0.3f, original.Z - 0.3f),
            new Vector2(original.X + 0.3f, original.Z + 0.3f), original.Y + 0.6f, original.Y - 0.5f);
        if (support is not { } height || !(height > original.Y)) return feet;
        return Legacy.ToGlobal(body, new Vector3(original.X, height, original.Z));
    }

    /// <summary>
    /// With a LAN session the mount toggle is sent as a request to the session, and otherwise it is
    /// handled locally at once.
    /// </summary>
    public bool HandleMount(int slot) =>
        NativeLan != null ? NativeLan.RequestLocalMount(slot) : HandleLocalMount(slot);

    /// <summary>
    /// Returns true when the toggle was consumed, which includes a refused exit that only shows
    /// feedback. Returns false when the slot is inactive or no rocket is in boarding range.
    /// </summary>
    internal bool HandleLocalMount(int slot)
    {
        var actor = Actor(slot);
        if (!_simulation.IsLocalPlayerActive(slot)) return false;
        if (actor.Mounted)
        {
            int index = actor.RocketIndex;
            // When the rocket refuses the exit, the player is told to land and brake first and
            // remains mounted.
            if (!_rockets[index].TryExit(out var feet, out _))
            {
                RocketFeedback(slot, "🚀 Land eerst en rem met S of F · daarna X uitstappen");
                return true;
            }
            actor.Mounted = false;
            actor.CompatibilityCamera = null;
            feet = ExitFeetOnParts(feet);
            // The walker restarts grounded with zero velocity on the exit point, which has been
            // lifted onto any part surface.
            actor.Walker.Restore(new PlanetWalkerSnapshot(feet, PlanetVector.Zero, false, false, true));
            // After stepping out, the view is re-levelled to the new up direction with pitch
            // limited to π/3.
            actor.ViewOrientation = RadialView(actor.ViewOrientation, actor.Walker.Up, Math.PI / 3);
            // When the pilot leaves, control passes to the first active actor whose RocketIndex is
            // still this rocket, or the seat is left at 0.
            if (_pilots[index] == slot)
            {
                _pilots[index] = 0;
                foreach (var other in _actors)
                    if (other.RocketIndex == index && _simulation.IsLocalPlayerActive(other.Slot))
                    {
                        _pilots[index] = other.Slot;
                        break;
                    }
            }
            actor.PreviousUp = actor.Walker.Up;
            // After an exit, a surface chart may be reserved under the feet if they are on a body
            // other than Earth.
            EnsureLandingChart(slot);
            RocketFeedback(slot, "🚀 Uitgestapt op " + Universe.NearestBody(feet).Name);
            RefreshView(actor);
            return true;
        }
        if (!CanMountRocket(slot)) return false;
        // The actor boards the nearest rocket in range and becomes its pilot only if the seat is
        // empty. Otherwise it rides as a passenger.
        actor.RocketIndex = NearestBoardableRocket(actor.Position);
        actor.CompatibilityCamera = null;
        if (_pilots[actor.RocketIndex] == 0) _pilots[actor.RocketIndex] = slot;
        // The head orientation is stored relative to the chosen rocket's view basis, so the
        // current view is kept at the moment of boarding.
        actor.HeadOrientation = Quaternion.Normalize(Quaternion.Inverse(RocketViewBasis(ShipForActor(slot))) *
                                                     actor.ViewOrientation);
        RocketFeedback(slot, _pilots[actor.RocketIndex] == slot
            ? "🚀 W/R gas · S/F rem/landen · Spatie/Ctrl kantelen · A/D sturen · C camera · X uitstappen"
            : "🚀 Passagier · C camera wisselen · muis rondkijken · X na het landen");
        RefreshView(actor);
        return true;
    }

    /// <summary>
    /// Steps one local slot for one frame. seconds must be finite and between 0 and 0.25. Every
    /// actor's view is refreshed at the end, because a rocket move changes the view of its
    /// passengers too.
    /// </summary>
    public void Advance(int slot, FrameInput input, float seconds)
    {
        if (!float.IsFinite(seconds) || seconds < 0 || seconds > 0.25f)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        var actor = Actor(slot);
        // Unmounted actors drop any kept compatibility camera and frame, so the walker's own eye
        // drives their view from this frame on.
        if (!actor.Mounted)
        {
            actor.CompatibilityCamera = null;
            actor.CompatibilityFrame = null;
        }
        // The LAN session may rewrite the input before it is used.
        NativeLan?.PrepareLocalInput(slot, ref input);
        // An inactive slot moves nothing itself. Slot 1 still steps the unpiloted rockets, so in
        // both branches each slot-1 call steps them exactly once.
        if (!_simulation.IsLocalPlayerActive(slot))
        {
            if (NativeLan == null && slot == 1) AdvanceUnpilotedRockets(seconds);
            foreach (var other in _actors) RefreshView(other);
            return;
        }
        UpdateImportedRevision();
        // Seating that waited for town model boxes is retried on slot 1 frames.
        if (_launchPending && slot == 1) RetrySeatingShips();
        if (input.MountToggle) HandleMount(slot);
        if (NativeLan == null && slot == 1) AdvanceUnpilotedRockets(seconds);
        if (actor.Mounted)
        {
            if (input.CycleCameraView) actor.Cockpit = !actor.Cockpit;
            // The destination selector is 1-based, so 0 means no selection, and values that name
            // no valid body are ignored.
            if (input.RocketDestinationSelect >= 1 &&
                SpaceWorlds.IsBodyValid((SpaceBody)(input.RocketDestinationSelect - 1)))
                actor.SelectedDestination = (SpaceBody)(input.RocketDestinationSelect - 1);
            // Only the pilot of the actor's rocket, and only without LAN, flies the ship. Throttle
            // is the larger of forward and throttle input, clamped to 0..1. Brake is on when
            // either input is below -0.05. Jump minus Crouch gives a pitch of -1, 0 or 1.
            if (NativeLan == null && _pilots[actor.RocketIndex] == slot)
            {
                float throttle = Math.Clamp(Math.Max(input.MoveF, input.Throttle), 0f, 1f);
                bool brake = input.MoveF < -0.05f || input.Throttle < -0.05f;
                float pitch = (input.Jump ? 1 : 0) - (input.Crouch ? 1 : 0);
                var ship = ShipForActor(slot);
                // The landing target is the moon base site only while the moon is selected and a
                // moon base chart exists.
                ship.LandingTarget = TryLandingSite(actor.SelectedDestination, out var site) ? site : null;
                ship.Advance(new PlanetFlightInput(throttle, brake, pitch, input.MoveS, 0f), seconds);
                _simulation.RocketFiring = throttle > 0;
                // A changed touchdown counter means the ship landed during this step. A
                // celebration follows only if the finished flight reached CelebratedFlightSeconds.
                if (ship.Touchdowns != _touchdowns[actor.RocketIndex])
                {
                    _touchdowns[actor.RocketIndex] = ship.Touchdowns;
                    if (ship.LastFlightSeconds >= CelebratedFlightSeconds) CelebrateLanding(slot, ship);
                }
            }
            // In the cockpit, mouse look turns the head relative to the rocket. In the chase view
            // it turns the world-space view directly.
            if (actor.Cockpit)
                actor.HeadOrientation = Look(actor.HeadOrientation, input.LookYaw, input.LookPitch);
            else
                actor.ViewOrientation = Look(actor.ViewOrientation, input.LookYaw, input.LookPitch);
        }
        else
        {
            // Near a body, meaning not flying or below 2000 altitude, the view is carried along
            // with any change of up since the last frame. Yaw then turns about that up and pitch
            // is limited. Higher up while flying, the look is free.
            var before = actor.Walker.Up;
            if (!actor.Walker.Flying || Universe.Altitude(actor.Position) < 2000)
                actor.ViewOrientation = Quaternion.Normalize(FromTo(actor.PreviousUp, before) * actor.ViewOrientation);
            actor.PreviousUp = before;
            actor.ViewOrientation = !actor.Walker.Flying || Universe.Altitude(actor.Position) < 2000
                ? Look(actor.ViewOrientation, input.LookYaw, input.LookPitch, before)
                : Look(actor.ViewOrientation, input.LookYaw, input.LookPitch);
            // Movement directions come from the current view, so walking follows where the actor
            // looks.
            var forward = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, actor.ViewOrientation));
            var right = PlanetVector.From(Vector3.Transform(Vector3.UnitX, actor.ViewOrientation));
            actor.Walker.Advance(new PlanetWalkerInput(forward, right, input.MoveF, input.MoveS, input.Jump,
                input.Crouch, input.Sprint, input.ToggleFly), seconds);
            // The step may have moved the walker to a different up direction. Rotating the view by
            // that change keeps the horizon steady while walking around a planet.
            var after = actor.Walker.Up;
            if (!actor.Walker.Flying || Universe.Altitude(actor.Position) < 2000)
                actor.ViewOrientation = Quaternion.Normalize(FromTo(before, after) * actor.ViewOrientation);
            actor.PreviousUp = after;
        }
        foreach (var other in _actors) RefreshView(other);
    }

    /// <summary>
    /// A landing site exists only for the moon, and only while the world has a moon base chart. It
    /// is the moon base landing point.
    /// </summary>
    public bool TryLandingSite(SpaceBody body, out PlanetVector site)
    {
        site = default;
        if (body != SpaceBody.Moon || !_simulation.World.MoonBaseChart.HasValue) return false;
        site = BrickRealTownPlan.MoonBaseLandingSite;
        return true;
    }

    public PlanetVector NavigationPoint(SpaceBody body) =>
        TryLandingSite(body, out var site) ? site : PlanetaryUniverse.Body(body).Center;

    /// <summary>
    /// Distance to the landing site when one exists. Otherwise it is the distance to the body's
    /// surface, floored at 0. Example: 1500 from the centre of a body with radius 1000 gives 500,
    /// and any point inside the body gives 0.
    /// </summary>
    public double DestinationDistance(SpaceBody body, PlanetVector from)
    {
        if (TryLandingSite(body, out var site)) return PlanetVector.Distance(from, site);
        var planet = PlanetaryUniverse.Body(body);
        return Math.Max(0.0, PlanetVector.Distance(from, planet.Center) - planet.Radius);
    }

    public bool AtMoonBase(PlanetVector position) =>
        TryLandingSite(SpaceBody.Moon, out var site) && PlanetVector.Distance(position, site) < MoonBaseArrivalRadius;

    void CelebrateLanding(int slot, ContinuousPlanetaryFlight ship)
    {
        RocketFeedback(slot, LandingMessage(ship));
        // After the message, a fixed sequence of tones is played as the landing melody.
        _simulation.PlayMelody(new float[] { 392f, 523.25f, 659.25f, 783.99f, 659.25f, 1046.5f });
    }

    /// <summary>
    /// The moon greeting gains an extra moon base welcome when the ship stands within
    /// MoonBaseArrivalRadius of the site.
    /// </summary>
    public string LandingMessage(ContinuousPlanetaryFlight ship) =>
        ship.LandedBody == SpaceBody.Moon && AtMoonBase(ship.Position)
            ? LandingMessage(SpaceBody.Moon) + " Welkom op Maanbasis Beta!"
            : LandingMessage(ship.LandedBody);

    public static string LandingMessage(SpaceBody body) => body switch
    {
        SpaceBody.Earth => "🚀 Weer thuis op de Aarde! 🌍",
        SpaceBody.Moon => "🚀 Geland op de maan! 🌕",
        SpaceBody.Mars => "🚀 Geland op Mars! 🔴",
        SpaceBody.DigPlanet => "🚀 Geland op de Graafplaneet! ⛏\uFE0F",
        _ => "🚀 Geland op " + SpaceWorlds.Name(body) + "! 🪐",
    };

    internal void SetLanPilot(int localSlot) => RocketPilot = localSlot;

    internal void SetLanPilot(int index, int localSlot) => _pilots[index] = localSlot;

    /// <summary>
    /// Rockets with no pilot are stepped with default input, so they keep simulating while nobody
    /// flies them. Nothing moves while the ships are hidden.
    /// </summary>
    internal void AdvanceUnpilotedRockets(double seconds)
    {
        if (ShipsHidden) return;
        for (int index = 0; index < 3; index++)
            if (_pilots[index] == 0) _rockets[index].Advance(default(PlanetFlightInput), seconds);
    }

    internal void RefreshLanViews()
    {
        foreach (var actor in _actors) RefreshView(actor);
    }

    /// <summary>
    /// The new participant takes the owner's rocket index and views and appears beside the owner.
    /// When the owner walks, eight points on a 2.5-radius circle are tried, starting straight ahead
    /// along the level forward. A grounded owner's points are snapped to ground within reach. A
    /// point needs three clear 0.32-radius spheres stacked at 0.35, 0.9 and 1.45. If none passes,
    /// the owner's own position is used.
    /// </summary>
    public void SpawnNewParticipantNear(int slot, int ownerSlot)
    {
        var participant = Actor(slot);
        var owner = Actor(ownerSlot);
        // Both slots are range-checked by Actor before this, so this guard only rejects the same
        // slot.
        if (slot == ownerSlot) throw new ArgumentException("A new participant needs another owner", nameof(ownerSlot));
        participant.RocketIndex = owner.RocketIndex;
        participant.Cockpit = true;
        participant.ViewOrientation = owner.ViewOrientation;
        participant.HeadOrientation = owner.HeadOrientation;
        var position = owner.Position;
        var up = owner.Mounted ? Universe.NearestBody(position).Up(position) : owner.Walker.Up;
        var ship = ShipForActor(ownerSlot);
        // A mounted owner passes the ship's velocity, and the participant's walker counts as
        // flying unless the ship has landed.
        var velocity = owner.Mounted ? ship.Velocity : owner.Walker.Velocity;
        if (!owner.Mounted)
        {
            var forward = (owner.ViewForward - up * PlanetVector.Dot(owner.ViewForward, up)).Normalized;
            var side = PlanetVector.Cross(up, forward).Normalized;
            for (int step = 0; step < 8; step++)
            {
                double angle = step * Math.Tau / 8;
                var candidate = position + (forward * Math.Cos(angle) + side * Math.Sin(angle)) * 2.5;
                if (!ValidGlobalPosition(candidate)) continue;
                if (!owner.Walker.Flying)
                {
                    var ground = Universe.Raycast(candidate + up * 2, -up, 5, false);
                    if (!ground.Hit) continue;
                    candidate = ground.Point + up * 0.04;
                }
                bool clear = true;
                for (int level = 0; level < 3; level++)
                {
                    var probe = candidate + up * (0.35 + level * 0.55);
                    if (Universe.SweepSphere(probe, probe, 0.32).Hit)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear)
                {
                    position = candidate;
                    break;
                }
            }
        }
        var snapshot = new PlanetWalkerSnapshot(position, velocity,
            owner.Mounted ? !ship.Landed : owner.Walker.Flying,
            !owner.Mounted && owner.Walker.Swimming,
            !owner.Mounted && owner.Walker.Grounded)
        {
            Up = owner.Mounted ? null : owner.Walker.Snapshot.Up
        };
        participant.Walker.Restore(snapshot);
        participant.PreviousUp = participant.Walker.Up;
        // A mounted participant takes an empty pilot seat only while its slot is active.
        if (participant.Mounted && _pilots[participant.RocketIndex] == 0 && _simulation.IsLocalPlayerActive(slot))
            _pilots[participant.RocketIndex] = slot;
        RefreshView(participant);
        SyncCompatibility(slot);
    }

    /// <summary>
    /// Takes the pose back from the flat simulation after a compatibility action. The actor is
    /// dismounted, pilots are reassigned among active slots, the walker is moved to the flat
    /// player's pose, and any LAN session is notified.
    /// </summary>
    public void AdoptCompatibilityAction(int slot)
    {
        Actor(slot).Mounted = false;
        ReconcileMembership(_simulation.ActiveLocalPlayerMask);
        AdoptCompatibilityPose(slot, false);
        NativeLan?.AdoptLocalGameplayPose(slot);
    }

    /// <summary>
    /// A LAN host passes the race start to the session. Otherwise each active local slot adopts its
    /// flat pose.
    /// </summary>
    internal void AdoptRaceStart(bool reposition = true)
    {
        if (NativeLan is { Host: true } lan)
        {
            lan.AdoptRaceStart(reposition);
            return;
        }
        for (int slot = 1; slot <= 4; slot++)
            if (_simulation.IsLocalPlayerActive(slot)) AdoptCompatibilityAction(slot);
    }

    /// <summary>
    /// Moves an unmounted actor's walker to the flat player's position, velocity and movement
    /// flags. A non-finite position is ignored. Inside a surface chart the chart's transform is
    /// used, and elsewhere the legacy terrain mapping. With preserveCamera the simulation's camera,
    /// and its chart frame when there is one, keep driving the view.
    /// </summary>
    public void AdoptCompatibilityPose(int slot, bool preserveCamera = false)
    {
        var actor = Actor(slot);
        if (actor.Mounted) return;
        var player = _simulation.LocalPlayer(slot);
        if (!Finite(player.Position)) return;
        bool charted = _simulation.World.TryGetSurfaceChart(player.Position.X,
            player.Position.Z, out var chart);
        var feet = charted ? chart.ToGlobal(player.Position) : Legacy.ToGlobal(player.Position);
        var velocity = charted
            ? chart.ToGlobalDirection(PlanetVector.From(player.Velocity))
            : Legacy.ToGlobalDirection(player.Position, PlanetVector.From(player.Velocity));
        actor.Walker.Restore(new PlanetWalkerSnapshot(feet, velocity, player.Flying, player.Swimming, player.OnGround));
        actor.Walker.AdoptCompatibilityCrouch(player.Crouching);
        var camera = _simulation.LocalCamera(slot);
        actor.CompatibilityCamera = preserveCamera ? camera : null;
        actor.CompatibilityFrame = preserveCamera && charted ? chart : null;
        actor.ViewOrientation = Quaternion.Normalize((charted ? chart.Rotation : Legacy.Orientation(player.Position)) *
            Quaternion.CreateFromYawPitchRoll(camera.Yaw, -camera.Pitch, camera.Roll));
        actor.PreviousUp = actor.Walker.Up;
        RefreshView(actor);
    }

    /// <summary>
    /// Writes the actor back into the flat simulation. A mounted actor gets zero velocity and all
    /// movement flags cleared. The camera copies a kept compatibility camera, or else is rebuilt
    /// from the actor's view in flat coordinates. The rocket fields are always refreshed from
    /// rocket 0.
    /// </summary>
    public void SyncCompatibility(int slot)
    {
        var actor = Actor(slot);
        RefreshView(actor);
        var player = _simulation.LocalPlayer(slot);
        player.Position = actor.CompatibilityPosition;
        player.Velocity = actor.Mounted
            ? Vector3.Zero
            : Legacy.ToLocalDirection(actor.CompatibilityPosition, actor.Walker.Velocity).ToVector3();
        player.Flying = !actor.Mounted && actor.Walker.Flying;
        player.Swimming = !actor.Mounted && actor.Walker.Swimming;
        player.Crouching = !actor.Mounted && actor.Walker.Crouching;
        player.OnGround = !actor.Mounted && actor.Walker.Grounded;
        var camera = _simulation.LocalCamera(slot);
        camera.UseExplicitBasis = false;
        if (actor.CompatibilityCamera is { } kept)
        {
            camera.Eye = kept.Eye;
            camera.Yaw = kept.Yaw;
            camera.Pitch = kept.Pitch;
            camera.Roll = kept.Roll;
        }
        else
        {
            bool charted = _simulation.World.TryGetSurfaceChart(actor.CompatibilityPosition.X,
                actor.CompatibilityPosition.Z, out var chart);
            // A charted area converts the view through the chart. Outside a chart, the legacy
            // terrain's local rotation is undone so yaw and pitch read as flat-world angles.
            var forward = charted ? chart.ToLocalDirection(actor.ViewForward) : actor.ViewForward;
            if (!charted && actor.IsLegacyCompatible)
                forward = PlanetVector.From(Vector3.Transform(forward.ToVector3(),
                    Quaternion.Inverse(Legacy.Orientation(actor.CompatibilityPosition))));
            camera.Eye = charted
                ? chart.ToOriginal(actor.ViewEye)
                : actor.CompatibilityPosition + new Vector3(0, player.EyeHeight, 0);
            // Yaw is measured from +Z toward +X and pitch from the vertical component. Example: a
            // forward of (1, 0, 0) gives a yaw of π/2 and a pitch of 0.
            camera.Yaw = (float)Math.Atan2(forward.X, forward.Z);
            camera.Pitch = (float)Math.Asin(Math.Clamp(forward.Y, -1.0, 1.0));
            camera.Roll = 0;
            // In a chart, the explicit forward and up vectors are handed to the camera as well,
            // because yaw and pitch alone cannot carry the chart's tilt.
            if (charted)
            {
                camera.UseExplicitBasis = true;
                camera.ExplicitForward = forward.ToVector3();
                camera.ExplicitUp = chart.ToLocalDirection(actor.ViewUp).ToVector3();
            }
        }
        switch (slot)
        {
            case 1: _simulation.Camera = camera; break;
            case 2: _simulation.Camera2 = camera; break;
            case 3: _simulation.Camera3 = camera; break;
            // Any slot other than 1, 2 or 3 lands here. Actor has already limited the slot to
            // 1..4, so this is slot 4.
            default: _simulation.Camera4 = camera; break;
        }
        _simulation.InRocket = Actor(1).Mounted;
        // Slot 1 is reported through InRocket, so RocketSplitDriver only carries pilots 2 to 4.
        _simulation.RocketSplitDriver = RocketPilot > 1 ? RocketPilot : 0;
        // When rocket 0 has no flat-world position, the simulation is given a fixed point far from
        // the playable area.
        _simulation.RocketPos = Legacy.TryToOriginal(SharedRocket.Position, out var rocketOriginal, out _)
            ? rocketOriginal
            : new Vector3(-20000, 30000, -20000);
        _simulation.RocketVelocity = SharedRocket.Velocity.ToVector3();
    }

    /// <summary>
    /// Compares the live world with the last seen revisions in priority order: surface charts
    /// invalidate imported geometry, then landscape or town changes invalidate imported terrain,
    /// then plain edits invalidate imported terrain. Each path records the current edit revision.
    /// Returns true when something was invalidated.
    /// </summary>
    public bool UpdateImportedRevision()
    {
        var world = _simulation.World;
        if (_chartRevision != world.SurfaceChartRevision)
        {
            _chartRevision = world.SurfaceChartRevision;
            _importedRevision = world.EditRevision;
            Universe.InvalidateImportedGeometry();
            return true;
        }
        long landscapeRevision = world.Landscape?.Revision ?? 0;
        // Placed-town revisions only matter while a custom landscape is loaded.
        if (_landscapeRevision != landscapeRevision || world.CustomLandscape &&
            (_placedSurfaceRevision != world.PlacedTownSetRevision ||
             _placedSurfaceInstall != World.RealTownGeometryRevision))
        {
            _landscapeRevision = landscapeRevision;
            _placedSurfaceRevision = world.PlacedTownSetRevision;
            _placedSurfaceInstall = World.RealTownGeometryRevision;
            _importedRevision = world.EditRevision;
            Universe.InvalidateImportedTerrain();
            return true;
        }
        if (_importedRevision == world.EditRevision) return false;
        _importedRevision = world.EditRevision;
        Universe.InvalidateImportedTerrain();
        return true;
    }

    /// <summary>
    /// Mounted: the cockpit view is the rocket basis times the head, and the chase view is
    /// re-levelled when landed or below 2000 altitude. Unmounted: the view is re-levelled unless a
    /// compatibility camera drives it or the walker flies. Afterwards each actor gets a flat-world
    /// position, or a fixed far point spaced 10 apart per slot when it cannot be mapped.
    /// </summary>
    void RefreshView(PlanetaryActor actor)
    {
        if (actor.Mounted)
        {
            var ship = ShipForActor(actor.Slot);
            if (actor.Cockpit)
                actor.ViewOrientation = Quaternion.Normalize(RocketViewBasis(ship) * actor.HeadOrientation);
            else if (ship.Landed || ship.Altitude < 2000)
                actor.ViewOrientation = RadialView(actor.ViewOrientation, ship.NearestBody.Up(ship.Position), MaximumViewPitch);
            actor.ViewForward = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, actor.ViewOrientation)).Normalized;
            actor.ViewUp = PlanetVector.From(Vector3.Transform(Vector3.UnitY, actor.ViewOrientation)).Normalized;
            // The cockpit eye sits 1.4 along the thrust direction and 0.3 up. The chase eye aims
            // for 11 behind and 3 above, and ChaseEye pulls it in front of any geometry.
            actor.ViewEye = actor.Cockpit
                ? ship.Position + ship.ThrustDirection * 1.4 + actor.ViewUp * 0.3
                : ChaseEye(ship, ship.Position - actor.ViewForward * 11 + actor.ViewUp * 3);
        }
        else
        {
            if (actor.CompatibilityCamera == null && !actor.Walker.Flying)
                actor.ViewOrientation = RadialView(actor.ViewOrientation, actor.Walker.Up, MaximumViewPitch);
            actor.ViewForward = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, actor.ViewOrientation)).Normalized;
            actor.ViewUp = PlanetVector.From(Vector3.Transform(Vector3.UnitY, actor.ViewOrientation)).Normalized;
            // Without a compatibility camera the walker's eye is used. A kept camera is mapped
            // through its chart frame when there is one, and through the legacy terrain otherwise.
            if (actor.CompatibilityCamera is not { } camera) actor.ViewEye = actor.Walker.Eye;
            else if (actor.CompatibilityFrame is { } frame) actor.ViewEye = frame.ToGlobal(camera.Eye);
            else actor.ViewEye = Legacy.ToGlobal(camera.Eye);
        }
        actor.IsLegacyCompatible = Legacy.TryToOriginal(actor.Position, out var original, out _);
        actor.CompatibilityPosition = actor.IsLegacyCompatible
            ? original
            : new(-10_000 - actor.Slot * 10f, 30_000, -10_000);
    }

    /// <summary>
    /// If the ship's centre itself overlaps geometry, the eye stays at the ship. Otherwise a sphere
    /// is swept 1.5 up, then back toward the desired point. Each hit stops the eye 0.025 off the
    /// surface along its normal.
    /// </summary>
    PlanetVector ChaseEye(ContinuousPlanetaryFlight ship, PlanetVector desired)
    {
        var origin = ship.Position;
        if (Universe.SweepSphere(origin, origin, ChaseCameraClearance).Hit) return origin;
        var up = ship.NearestBody.Up(ship.Position);
        var raised = origin + up * 1.5;
        var rise = Universe.SweepSphere(origin, raised, ChaseCameraClearance);
        if (rise.Hit) raised = rise.Point + rise.Normal * 0.025;
        var back = Universe.SweepSphere(raised, desired, ChaseCameraClearance);
        return back.Hit ? back.Point + back.Normal * 0.025 : desired;
    }

    /// <summary>
    /// Returns the orientation unchanged when it has no roll (right is perpendicular to up), its
    /// head points upward, and its pitch is within the limit. Otherwise it rebuilds a roll-free
    /// basis from the level direction and the clamped pitch. Example: with a limit of π/3, a view
    /// 80° above the horizon comes back at 60°.
    /// </summary>
    static Quaternion RadialView(Quaternion orientation, PlanetVector up, double pitchLimit = MaximumViewPitch)
    {
        up = up.Normalized;
        var forward = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, orientation)).Normalized;
        double sine = Math.Clamp(PlanetVector.Dot(forward, up), -1.0, 1.0);
        var right = PlanetVector.From(Vector3.Transform(Vector3.UnitX, orientation));
        var head = PlanetVector.From(Vector3.Transform(Vector3.UnitY, orientation));
        if (Math.Abs(PlanetVector.Dot(right, up)) < 1e-6 && PlanetVector.Dot(head, up) > 0 &&
            Math.Abs(Math.Asin(sine)) <= pitchLimit)
            return orientation;
        var level = forward - up * sine;
        // When looking straight along up, the level direction is taken from right cross up. If
        // that also vanishes, a fixed world axis chosen away from up is used.
        if (level.LengthSquared < 1e-10)
        {
            level = PlanetVector.Cross(right, up);
            if (level.LengthSquared < 1e-10)
                level = PlanetVector.Cross(Math.Abs(up.Y) < 0.9 ? PlanetVector.UnitY : PlanetVector.UnitZ, up);
        }
        level = level.Normalized;
        double pitch = Math.Clamp(Math.Asin(sine), -pitchLimit, pitchLimit);
        forward = level * Math.Cos(pitch) + up * Math.Sin(pitch);
        var side = PlanetVector.Cross(up, forward).Normalized;
        var top = PlanetVector.Cross(forward, side).Normalized;
        // The rows side, top and forward become local X, Y and Z, matching the UnitX, UnitY and
        // UnitZ transforms used throughout.
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            (float)side.X, (float)side.Y, (float)side.Z, 0,
            (float)top.X, (float)top.Y, (float)top.Z, 0,
            (float)forward.X, (float)forward.Y, (float)forward.Z, 0,
            0, 0, 0, 1)));
    }

    /// <summary>
    /// A quarter turn about local X is applied before the rocket's orientation, so the view's
    /// forward (local Z) lies along the rocket's local +Y axis. Without an argument, rocket 0 is
    /// used.
    /// </summary>
    Quaternion RocketViewBasis(ContinuousPlanetaryFlight? ship = null) =>
        Quaternion.Normalize((ship ?? SharedRocket).Orientation *
                             Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2));

    /// <summary>
    /// Non-finite input leaves the basis unchanged, and each angle is clamped to ±π. Yaw turns
    /// about the given up, or about the basis's own up, and pitch turns about the basis's right
    /// axis. With a fixed up, the pitch step is cut so total elevation stays within
    /// MaximumViewPitch. Example: at an elevation of 1.4, a request of +0.3 is reduced to reach the
    /// limit and no further.
    /// </summary>
    static Quaternion Look(Quaternion basis, float yaw, float pitch, PlanetVector? yawUp = null)
    {
        if (!float.IsFinite(yaw) || !float.IsFinite(pitch)) return basis;
        yaw = Math.Clamp(yaw, -MathF.PI, MathF.PI);
        pitch = Math.Clamp(pitch, -MathF.PI, MathF.PI);
        var up = yawUp is { } fixedUp ? fixedUp.Normalized.ToVector3() : Vector3.Transform(Vector3.UnitY, basis);
        var right = Vector3.Transform(Vector3.UnitX, basis);
        if (yawUp.HasValue)
        {
            double current = Math.Asin(Math.Clamp(Vector3.Dot(Vector3.Transform(Vector3.UnitZ, basis), up), -1f, 1f));
            pitch = (float)(Math.Clamp(current + pitch, -MaximumViewPitch, MaximumViewPitch) - current);
        }
        return Quaternion.Normalize(Quaternion.CreateFromAxisAngle(up, yaw) *
                                    Quaternion.CreateFromAxisAngle(right, -pitch) * basis);
    }

    /// <summary>
    /// Shortest rotation taking one direction to another. Parallel inputs give identity. Opposite
    /// inputs give a half turn about an axis perpendicular to the source, built from X or Z,
    /// whichever is less aligned with it. Otherwise the angle is atan2 of the cross and dot
    /// products.
    /// </summary>
    internal static Quaternion FromTo(PlanetVector from, PlanetVector to)
    {
        var source = from.Normalized;
        var target = to.Normalized;
        double cosine = Math.Clamp(PlanetVector.Dot(source, target), -1.0, 1.0);
        var axis = PlanetVector.Cross(source, target);
        double sine = axis.Length;
        if (sine < 1e-14 && cosine > 0) return Quaternion.Identity;
        if (sine < 1e-14)
            return Quaternion.CreateFromAxisAngle(PlanetVector.Cross(source,
                Math.Abs(source.X) < 0.8 ? PlanetVector.UnitX : PlanetVector.UnitZ).Normalized.ToVector3(), MathF.PI);
        return Quaternion.CreateFromAxisAngle(axis.Normalized.ToVector3(), (float)Math.Atan2(sine, cosine));
    }

    // ── Save: one owner for all state ──────────────────────────────────────
    public string SaveStateJson()
    {
        // Saving refuses outright if the shared rocket, any rocket or any walker lies outside the
        // coordinate cube, so a save never holds positions TryRestoreJson would reject.
        var shared = SharedRocket.Snapshot;
        bool invalid = !ValidGlobalPosition(shared.Position);
        foreach (var rocket in _rockets) invalid |= !ValidGlobalPosition(rocket.Position);
        foreach (var actor in _actors) invalid |= !ValidGlobalPosition(actor.Walker.Feet);
        if (invalid)
            throw new InvalidOperationException("De wereld kan niet worden opgeslagen: een positie ligt buiten het veilige heelalbereik.");
        // Rocket 0 is written twice, as top-level fields and as Fleet[0], and TryRestoreJson
        // requires the two copies to match.
        var state = new PlanetarySaveState
        {
            Version = SaveVersion,
            Seed = Universe.Seed,
            EarthOriginX = Legacy.EarthOriginX,
            EarthOriginZ = Legacy.EarthOriginZ,
            ActiveMask = _simulation.ActiveLocalPlayerMask,
            Pilot = RocketPilot,
            RocketPosition = SavedVector(shared.Position),
            RocketVelocity = SavedVector(shared.Velocity),
            RocketOrientation = SavedQuaternion(shared.Orientation),
            RocketLanded = shared.Landed,
            RocketBody = (int)shared.LandedBody,
            RocketTime = shared.Time,
            Actors = new PlanetaryActorSave[4],
            EditData = PlanetaryEditCodec.Encode(Universe.CaptureEdits()),
            Fleet = new PlanetaryRocketSave[3],
        };
        for (int index = 0; index < 3; index++)
        {
            var snapshot = _rockets[index].Snapshot;
            state.Fleet[index] = new PlanetaryRocketSave
            {
                Position = SavedVector(snapshot.Position),
                Velocity = SavedVector(snapshot.Velocity),
                Orientation = SavedQuaternion(snapshot.Orientation),
                Landed = snapshot.Landed,
                Body = (int)snapshot.LandedBody,
                Time = snapshot.Time,
                Pilot = _pilots[index],
            };
        }
        for (int index = 0; index < 4; index++)
        {
            var actor = _actors[index];
            var walker = actor.Walker.Snapshot;
            state.Actors[index] = new PlanetaryActorSave
            {
                Slot = actor.Slot,
                Feet = SavedVector(walker.Feet),
                Velocity = SavedVector(walker.Velocity),
                Flying = walker.Flying,
                Up = walker.Up is { } up ? SavedVector(up) : null,
                Swimming = walker.Swimming,
                Grounded = walker.Grounded,
                Mounted = actor.Mounted,
                RocketIndex = actor.RocketIndex,
                Cockpit = actor.Cockpit,
                Destination = (int)actor.SelectedDestination,
                View = SavedQuaternion(actor.ViewOrientation),
                Head = SavedQuaternion(actor.HeadOrientation),
            };
            // While a mini-game supplies a save pose, slot 1 is saved standing still on the ground
            // at that pose, unmounted, instead of wherever its walker currently is.
            if (index == 0 && _simulation.TryGetMiniGameSavePose(out var feet, out var camera))
            {
                bool charted = _simulation.World.TryGetSurfaceChart(feet.X, feet.Z, out var chart);
                var global = charted ? chart.ToGlobal(feet) : Legacy.ToGlobal(feet);
                if (!ValidGlobalPosition(global))
                    throw new InvalidOperationException("De veilige terugkeerplek ligt buiten het heelalbereik.");
                var saved = state.Actors[index];
                saved.Feet = SavedVector(global);
                saved.Velocity = SavedVector(PlanetVector.Zero);
                saved.Flying = false;
                saved.Swimming = false;
                saved.Mounted = false;
                saved.Grounded = true;
                saved.RocketIndex = -1;
                // The saved up direction and view come from the chart when the pose is charted,
                // and from the legacy terrain otherwise, matching AdoptCompatibilityPose.
                saved.Up = SavedVector(charted ? chart.Up : Legacy.ToGlobalDirection(feet, PlanetVector.UnitY));
                saved.View = SavedQuaternion(Quaternion.Normalize((charted ? chart.Rotation : Legacy.Orientation(feet)) *
                    Quaternion.CreateFromYawPitchRoll(camera.Yaw, -camera.Pitch, camera.Roll)));
                saved.Head = SavedQuaternion(Quaternion.Identity);
            }
        }
        // Serialised through the source-generated JSON context, then rejected if the UTF-8 size
        // exceeds MaximumSaveJsonBytes.
        string json = JsonSerializer.Serialize(state, PlanetaryRuntimeJsonContext.Default.PlanetarySaveState);
        if (Encoding.UTF8.GetByteCount(json) > MaximumSaveJsonBytes)
            throw new InvalidOperationException("De bolwereldopslag overschrijdt 6 MB.");
        return json;
    }

    /// <summary>
    /// Every value is decoded and checked into locals first. Rockets, pilots, edits and actors are
    /// only changed after all checks pass, so a false return leaves the runtime as it was. A save
    /// only loads into a world with the same seed and Earth origin.
    /// </summary>
    public bool TryRestoreJson(string json)
    {
        if (string.IsNullOrEmpty(json) || json.Length > MaximumSaveJsonBytes ||
            Encoding.UTF8.GetByteCount(json) > MaximumSaveJsonBytes) return false;
        PlanetarySaveState? state;
        try
        {
            state = JsonSerializer.Deserialize(json, PlanetaryRuntimeJsonContext.Default.PlanetarySaveState);
        }
        catch (JsonException)
        {
            return false;
        }
        if (state == null || state.Version < 1 || state.Version > SaveVersion || state.Seed != Universe.Seed ||
            state.EarthOriginX != Legacy.EarthOriginX || state.EarthOriginZ != Legacy.EarthOriginZ ||
            state.Pilot < 0 || state.Pilot > 4 || state.Actors?.Length != 4 ||
            state.ActiveMask is < 0 or > 15 ||
            !Vector(state.RocketPosition, out var rocketPosition) ||
            !Vector(state.RocketVelocity, out var rocketVelocity, true) ||
            !QuaternionValue(state.RocketOrientation, out var rocketOrientation) ||
            !double.IsFinite(state.RocketTime) || state.RocketTime < 0 ||
            !SpaceWorlds.IsBodyValid((SpaceBody)state.RocketBody)) return false;

        // Walker snapshots and orientations are built up front so that the apply phase below
        // cannot fail halfway.
        var walkers = new PlanetWalkerSnapshot[4];
        var views = new Quaternion[4];
        var heads = new Quaternion[4];
        bool anyMounted = false;
        for (int index = 0; index < 4; index++)
        {
            var saved = state.Actors[index];
            if (saved == null || saved.Slot != index + 1 || !SpaceWorlds.IsBodyValid((SpaceBody)saved.Destination) ||
                !Vector(saved.Feet, out var feet) || !Vector(saved.Velocity, out var velocity, true) ||
                velocity.Length > 120_000 ||
                !QuaternionValue(saved.View, out views[index]) || !QuaternionValue(saved.Head, out heads[index]))
                return false;
            PlanetVector? up = null;
            if (saved.Up != null)
            {
                // A saved up direction must have a length between 0.5 and 2 (squared 0.25 to 4),
                // and it is normalised before use.
                if (!Vector(saved.Up, out var savedUp) || savedUp.LengthSquared < 0.25 || savedUp.LengthSquared > 4)
                    return false;
                up = savedUp.Normalized;
            }
            walkers[index] = new PlanetWalkerSnapshot(feet, velocity, saved.Flying, saved.Swimming, saved.Grounded) { Up = up };
            anyMounted |= saved.Mounted;
            // From version 2 on, RocketIndex must be between -1 and 2, and an actor counts as
            // mounted exactly when its index is 0 or higher.
            if (state.Version >= 2 && (saved.RocketIndex < -1 || saved.RocketIndex > 2 ||
                                       saved.Mounted != saved.RocketIndex >= 0)) return false;
        }
        // A top-level pilot must be a mounted actor, and from version 2 on that actor must ride
        // rocket 0.
        if (state.Pilot != 0 && (!anyMounted || !state.Actors[state.Pilot - 1].Mounted ||
                                 state.Version >= 2 && state.Actors[state.Pilot - 1].RocketIndex != 0))
            return false;

        // Edits are decoded into a scratch universe that shares the import hooks, so a failed
        // decode leaves Universe untouched. Landed rockets are also checked against the edited
        // terrain rather than the current one.
        var edits = new PlanetaryUniverse(Universe.Seed)
        {
            ImportedCell = Universe.ImportedCell,
            ImportedSurfaceOffset = Universe.ImportedSurfaceOffset,
            ImportedSphereSweep = Universe.ImportedSphereSweep,
            ImportedRaycast = Universe.ImportedRaycast,
        };
        if (!PlanetaryEditCodec.TryRestore(state.EditData, state.Version, edits)) return false;
        // Outside custom landscapes, a landed rocket must be nearest to its recorded body and have
        // ground within the probe length below it.
        if (state.RocketLanded && !_simulation.World.CustomLandscape &&
            ((int)edits.NearestBody(rocketPosition).Id != state.RocketBody ||
             !edits.Raycast(rocketPosition, -edits.NearestBody(rocketPosition).Up(rocketPosition), 3.1500000000000004, false).Hit))
            return false;

        var flight = new PlanetFlightSnapshot(rocketPosition, rocketVelocity, rocketOrientation, state.RocketLanded,
            (SpaceBody)state.RocketBody, state.RocketTime);
        var flights = new PlanetFlightSnapshot[3];
        var pilots = new int[3];
        flights[0] = flight;
        pilots[0] = state.Pilot;
        // Version 1 saves carry only rocket 0, so rockets 1 and 2 keep their current state.
        for (int index = 1; index < 3; index++) flights[index] = _rockets[index].Snapshot;
        if (state.Version >= 2)
        {
            if (state.Fleet?.Length != 3) return false;
            int pilotMask = 0;
            for (int index = 0; index < 3; index++)
            {
                var saved = state.Fleet[index];
                if (saved == null || saved.Pilot < 0 || saved.Pilot > 4 ||
                    !Vector(saved.Position, out var position) || !Vector(saved.Velocity, out var velocity, true) ||
                    !QuaternionValue(saved.Orientation, out var orientation) ||
                    !SpaceWorlds.IsBodyValid((SpaceBody)saved.Body) || !double.IsFinite(saved.Time) || saved.Time < 0)
                    return false;
                flights[index] = new PlanetFlightSnapshot(position, velocity, orientation, saved.Landed,
                    (SpaceBody)saved.Body, saved.Time);
                pilots[index] = saved.Pilot;
                // Fleet[0] must repeat the top-level rocket and pilot exactly.
                if (index == 0 && (flights[index] != flight || pilots[index] != state.Pilot)) return false;
                if (saved.Pilot > 0)
                {
                    // pilotMask keeps one bit per slot (1 << slot, with bit 0 unused), so a slot
                    // piloting two rockets is rejected. The pilot's actor must also be riding the
                    // rocket it pilots.
                    if ((pilotMask & 1 << saved.Pilot) != 0 || state.Actors[saved.Pilot - 1].RocketIndex != index)
                        return false;
                    pilotMask |= 1 << saved.Pilot;
                }
                if (saved.Landed && !_simulation.World.CustomLandscape &&
                    ((int)edits.NearestBody(position).Id != saved.Body ||
                     !edits.Raycast(position, -edits.NearestBody(position).Up(position), 3.1500000000000004, false).Hit))
                    return false;
            }
        }

        // Commit phase. Every value used from here on has already passed validation.
        for (int index = 0; index < 3; index++)
        {
            _rockets[index].Restore(flights[index]);
            _pilots[index] = pilots[index];
        }
        Universe.ReplaceEditsFrom(edits);
        for (int index = 0; index < 4; index++)
        {
            var actor = _actors[index];
            var saved = state.Actors[index];
            actor.Walker.Restore(walkers[index]);
            // Version 1 saves have no rocket index, so their mounted actors ride rocket 0.
            actor.RocketIndex = saved.Mounted ? state.Version >= 2 ? saved.RocketIndex : 0 : -1;
            actor.Cockpit = saved.Cockpit;
            actor.SelectedDestination = (SpaceBody)saved.Destination;
            actor.ViewOrientation = views[index];
            actor.HeadOrientation = heads[index];
            actor.PreviousUp = actor.Walker.Up;
            RefreshView(actor);
        }
        // Pilots are reconciled against the slots active in the simulation right now.
        int activeMask = 0;
        for (int slot = 1; slot <= 4; slot++)
            if (_simulation.IsLocalPlayerActive(slot)) activeMask |= 1 << slot - 1;
        ReconcileMembership(activeMask);
        return true;
    }

    static double[] SavedVector(PlanetVector value) => [value.X, value.Y, value.Z];

    static float[] SavedQuaternion(Quaternion value) => [value.X, value.Y, value.Z, value.W];

    /// <summary>
    /// Needs exactly three finite components. A position must lie inside the coordinate cube, and a
    /// velocity must have a magnitude of at most 120000.01.
    /// </summary>
    static bool Vector(double[]? value, out PlanetVector vector, bool velocity = false)
    {
        vector = value is { Length: 3 } ? new PlanetVector(value[0], value[1], value[2]) : default;
        if (value is not { Length: 3 } || !vector.IsFinite) return false;
        return velocity
            ? vector.Length <= 120_000.01
            : Math.Abs(vector.X) <= MaximumGlobalCoordinate && Math.Abs(vector.Y) <= MaximumGlobalCoordinate &&
              Math.Abs(vector.Z) <= MaximumGlobalCoordinate;
    }

    /// <summary>
    /// Needs four finite components with a squared length in the open range 0.25 to 4. Valid values
    /// that are not within 1e-5 of unit length are normalised. Example: (0, 0, 0, 1.2) has a
    /// squared length of 1.44 and comes back as (0, 0, 0, 1).
    /// </summary>
    static bool QuaternionValue(float[]? value, out Quaternion result)
    {
        result = value is { Length: 4 } ? new Quaternion(value[0], value[1], value[2], value[3]) : default;
        bool valid = value is { Length: 4 } && float.IsFinite(result.X) && float.IsFinite(result.Y) &&
                     float.IsFinite(result.Z) && float.IsFinite(result.W) &&
                     result.LengthSquared() is > 0.25f and < 4f;
        if (valid && Math.Abs(result.LengthSquared() - 1f) > 1e-5f) result = Quaternion.Normalize(result);
        return valid;
    }

    static bool Finite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    public long GroundPresentationRevision { get; private set; }

    /// <summary>
    /// Invalid settings return false and leave the current ones in place. The revision only
    /// increases when the settings actually change, so consumers can rebuild only on a real change.
    /// </summary>
    public bool SetGroundPresentation(bool enabled, double reliefErrorPixels, double reliefRangeMetres,
        int viewportHeight, double verticalFovDegrees, double aspectRatio)
    {
        var settings = new GroundPresentationSettings(enabled, reliefErrorPixels, reliefRangeMetres, viewportHeight,
            verticalFovDegrees, aspectRatio);
        if (!settings.IsValid) return false;
        if (settings != GroundPresentation)
        {
            GroundPresentation = settings;
            GroundPresentationRevision++;
        }
        return true;
    }

    internal bool ShipsSeated => _launchSeated;
    internal bool LaunchPending => _launchPending;
    internal int LaunchSearches { get; private set; }

    /// <summary>
    /// Clears the pending flag before trying. Any failure other than running out of memory leaves
    /// the ships unseated, which keeps them hidden.
    /// </summary>
    internal void SeatShipsAtLaunchPlace()
    {
        _launchPending = false;
        try
        {
            _launchSeated = TrySeatShips();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _launchSeated = false;
        }
    }

    void RetrySeatingShips()
    {
        // Seating is only retried once the town model boxes exist, which is what TrySeatShips
        // waited for.
        if (World.RealTownModelBoxes != null) SeatShipsAtLaunchPlace();
    }

    /// <summary>
    /// A rocket counts as parked at the hidden start when it has no pilot, is landed on Earth, has
    /// never flown (time 0), is stationary, and sits within HiddenStartReach of the spawn point.
    /// </summary>
    static bool ParkedAtHiddenStart(PlanetFlightSnapshot ship, int pilot, PlanetVector start) =>
        pilot == 0 && ship.Landed && ship.LandedBody == SpaceBody.Earth && ship.Time == 0 &&
        ship.Velocity.LengthSquared < 1e-6 && PlanetVector.Distance(ship.Position, start) <= HiddenStartReach;

    /// <summary>
    /// Moves the rockets still parked at the hidden start onto ground around the launch place. With
    /// nothing parked it succeeds at once. It waits instead when town sets exist but their model
    /// boxes are not loaded. All rockets share one spiral and one budget of tries, and nothing
    /// moves unless every parked rocket finds a seat.
    /// </summary>
    bool TrySeatShips()
    {
        var world = _simulation.World;
        if (!world.CustomLandscape || world.LaunchPlace is not { } launch) return false;
        var start = Legacy.ToGlobal(_simulation.SpawnPos);
        var parked = new List<int>();
        var taken = new List<PlanetVector>();
        for (int index = 0; index < 3; index++)
        {
            if (ParkedAtHiddenStart(_rockets[index].Snapshot, _pilots[index], start)) parked.Add(index);
            else taken.Add(_rockets[index].Position);
        }
        if (parked.Count == 0) return true;
        if (World.RealTownModelBoxes == null &&
            (world.PlacedTownSets.Count > 0 || world.ParkedPlacedTownSets.Count > 0))
        {
            _launchPending = true;
            return false;
        }
        LaunchSearches++;
        var seats = new List<(int Index, PlanetVector Position, Quaternion Orientation)>();
        int attempt = 0;
        foreach (int index in parked)
        {
            bool seated = false;
            for (; attempt < LaunchSpotTries && !seated; attempt++)
            {
                double angle = attempt * 2.399963229728653;
                // The radius grows with the square root of the attempt, so samples spread evenly
                // over the area. Example: attempt 4 is 6 away and attempt 100 is 30 away.
                double radius = LaunchSpotSpacing * Math.Sqrt(attempt);
                float x = launch.Item1 + (float)(Math.Cos(angle) * radius);
                float z = launch.Item2 + (float)(Math.Sin(angle) * radius);
                if (!world.TryShipSpot(x, z, out var spot)) continue;
                var ground = Legacy.ToGlobal(SpaceBody.Earth, new Vector3(x, spot.Y, z));
                var up = Universe.NearestBody(ground).Up(ground);
                var position = ground + up * 1.08;
                if (!ValidGlobalPosition(position)) continue;
                bool crowded = false;
                foreach (var other in taken)
                    if (PlanetVector.Distance(other, position) < ShipSeparation)
                    {
                        crowded = true;
                        break;
                    }
                // A seat needs ShipSeparation from every rocket already seated or not parked, a
                // free 1.05-radius sphere, and ground within the probe length below.
                if (crowded || Universe.SweepSphere(position, position, 1.05).Hit ||
                    !Universe.Raycast(position, -up, 3.1500000000000004, false).Hit) continue;
                taken.Add(position);
                seats.Add((index, position, ContinuousPlanetaryFlight.Upright(up)));
                seated = true;
            }
            if (!seated) return false;
        }
        foreach (var seat in seats)
            _rockets[seat.Index].Restore(new PlanetFlightSnapshot(seat.Position, PlanetVector.Zero, seat.Orientation,
                true, SpaceBody.Earth, 0));
        return true;
    }

    /// <summary>
    /// Only a grounded, unmounted walker can trigger a chart, and never on a LAN client.
    /// </summary>
    public bool EnsureLandingChart(int slot)
    {
        var actor = Actor(slot);
        if (actor.Mounted || !actor.Walker.Grounded || NativeLan is { Host: false }) return false;
        return EnsureLandingChartAt(actor.Position);
    }

    /// <summary>
    /// Reserves a flat-world surface chart under a standing point on a body other than Earth that
    /// the flat world does not already cover. Ground must lie within 1.25 below, with a normal
    /// whose dot product with up is at least 0.35, which rules out steep slopes. Existing universe
    /// edits inside the chart are then copied into the flat world.
    /// </summary>
    internal bool EnsureLandingChartAt(PlanetVector position)
    {
        if (NativeLan is { Host: false } || !position.IsFinite) return false;
        var body = Universe.NearestBody(position);
        if (body.Id == SpaceBody.Earth || Legacy.TryToOriginal(position, out _, out _)) return false;
        var ground = Universe.Raycast(position + body.Up(position) * 0.15, -body.Up(position), 1.25, false);
        if (!ground.Hit || PlanetVector.Dot(ground.Normal, body.Up(position)) < 0.35) return false;
        if (!_simulation.World.TryReserveSurfaceChart(body.Id, position, out var chart)) return false;
        // The chart revision changed, so imported geometry is invalidated before the area is
        // filled.
        UpdateImportedRevision();
        // The chart's maximum bounds are treated as exclusive, hence the minus one.
        _simulation.World.EnsureArea(chart.MinX, chart.MinZ, chart.MaxX - 1, chart.MaxZ - 1);
        foreach (var edit in Universe.CaptureEdits())
        {
            if (chart.TryToOriginal(edit.Cell, _simulation.World.Height, out int x, out int y, out int z))
            {
                _simulation.World.Set(x, y, z, edit.Block);
                // Once a cell is copied into the flat world, its universe override is released.
                Universe.ReleaseImportedCellOverride(edit.Cell, edit.Block);
            }
        }
        foreach (var actor in _actors) RefreshView(actor);
        return true;
    }

    /// <summary>
    /// Copies a universe cell change into the flat world when the cell maps into a charted area.
    /// The guard blocks re-entry if World.Set or the override release raises CellChanged again, and
    /// the finally block clears it even when a call throws.
    /// </summary>
    void MirrorChartEdit(PlanetCell cell, BlockType before, BlockType after)
    {
        if (_mirroringChartEdit) return;
        if (!Legacy.TryToOriginal(cell, out int x, out int y, out int z) ||
            !_simulation.World.TryGetSurfaceChart(x, z, out _)) return;
        _mirroringChartEdit = true;
        try
        {
            _simulation.World.EnsureArea(x, z, x, z);
            _simulation.World.Set(x, y, z, after);
            Universe.ReleaseImportedCellOverride(cell, after);
        }
        finally
        {
            _mirroringChartEdit = false;
        }
    }

    /// <summary>
    /// Places an actor at a flat-world point on the given body, grounded and at rest, with air
    /// state and crouch reset and any compatibility camera dropped. Up comes from the chart when it
    /// belongs to that body, and from the body otherwise. The view keeps the camera's yaw and pitch
    /// without roll. The pose is then written back and any LAN session is notified.
    /// </summary>
    internal void PlaceWorldMapTraveler(int slot, Vector3 feet, SpaceBody body)
    {
        var actor = Actor(slot);
        var position = Legacy.ToGlobal(body, feet);
        var up = _simulation.World.TryGetSurfaceChart(feet.X, feet.Z, out var chart) && chart.Body == body
            ? chart.ToGlobalDirection(PlanetVector.UnitY)
            : Universe.NearestBody(position).Up(position);
        actor.Walker.Restore(new PlanetWalkerSnapshot(position, PlanetVector.Zero, false, false, true) { Up = up });
        actor.Walker.AdoptCompatibilityCrouch(false);
        actor.Walker.Air.Reset();
        actor.CompatibilityCamera = null;
        actor.CompatibilityFrame = null;
        var camera = _simulation.LocalCamera(slot);
        actor.ViewOrientation = Quaternion.Normalize(Legacy.Orientation(feet) *
                                                     Quaternion.CreateFromYawPitchRoll(camera.Yaw, -camera.Pitch, 0));
        actor.PreviousUp = actor.Walker.Up;
        RefreshView(actor);
        SyncCompatibility(slot);
        NativeLan?.AdoptLocalGameplayPose(slot);
    }
}
