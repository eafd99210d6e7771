/*
 * Runs a local player's boarding, riding and leaving of town rides, drives that player's camera
 * while riding, and turns robber news into messages, melodies and siren sparks.
 * HandleTownRideFrame takes one frame's input and dt. When the player is not riding, a mount press
 * near a boardable ride boards it. While riding, it handles the automatic exit with retries, the
 * manual exit and the view toggle, then calls FollowTownRide. FollowTownRide seats the player and
 * builds either an eye-level camera or an outside view, which FollowTownRideOutsideCamera orbits
 * around the target and lifts clear of train-car hulls built lazily by BuildTownRideOrbitHulls.
 * Per-player arrays keep the orbit, exit-retry and last-facing state between frames.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Turns the ride's suggested outside eye and target into a camera pose. Yaw and pitch offsets
    /// from mouse look pile up per player and swing the eye around the target at the same distance.
    /// The accumulated orbit is dropped and rebound when alignment is asked for, on the first
    /// outside frame, when World is a different instance, or when the seat key changes. On those
    /// reset frames no look input is applied.
    /// </summary>
    private void FollowTownRideOutsideCamera(int local, ref Camera camera, Vector3 eye, Vector3 target, bool align, float lookYaw, float lookPitch)
    {
        // The bool result is ignored. The key is compared with the stored key below and, on an
        // imported train, selects which train's cars become hulls.
        World.TryGetRealTownRideCarSeat(local, out var key, out _);
        // A weak reference ties the stored orbit to one World instance, so a replaced World never
        // reuses offsets or hulls built for the old one.
        bool alreadyBound = _townRideOrbitWorld[local] is { } w
                            && w.TryGetTarget(out var bw)
                            && ReferenceEquals(bw, World);
        if (align || !_townRideWasOutside[local] || !alreadyBound ||
            _townRideOrbitKey[local] != key)
        {
            ResetTownRideOrbit(local);
            _townRideOrbitWorld[local] = new WeakReference<World>(World);
            _townRideOrbitKey[local] = key;
        }
        else
        {
            // Non-finite look input is skipped, because adding NaN or infinity once would poison
            // the accumulated yaw for the rest of the ride.
            if (float.IsFinite(lookYaw))
            {
                // Each frame's yaw step is limited to ±0.75, and the running total is
                // wrapped into [-π, π] by IEEERemainder with 2π. This keeps the total bounded over
                // long rides.
                _townRideOrbitYaw[local] = MathF.IEEERemainder(
                    _townRideOrbitYaw[local] + Math.Clamp(lookYaw, -0.75f, 0.75f), 6.2831855f);
            }

            // The pitch offset gets a loose ±2.4 bound here. The tighter bound, relative to the
            // target's own pitch, is applied further down once the base pitch is known.
            if (float.IsFinite(lookPitch))
            {
                _townRideOrbitPitch[local] = Math.Clamp(
                    _townRideOrbitPitch[local] + Math.Clamp(lookPitch, -0.75f, 0.75f), -2.4f, 2.4f);
            }
        }

        // The eye-to-target length is the orbit radius, so orbiting never changes how far the
        // camera stands from the target.
        var offset = target - eye;
        var distance = offset.Length();
        // With no usable direction or no accumulated offset, the caller's eye is used unchanged
        // and the hull lift is skipped as well.
        if (distance > 0.001f &&
            (_townRideOrbitYaw[local] != 0f ||
             _townRideOrbitPitch[local] != 0f))
        {
            offset /= distance;
            // Atan2(X, Z) measures yaw from +Z toward +X, the same convention used when the
            // camera's own yaw is set at the end.
            var yaw = MathF.Atan2(offset.X, offset.Z) + _townRideOrbitYaw[local];
            var basePitch = MathF.Asin(Math.Clamp(offset.Y, -1f, 1f));
            // The stored offset is narrowed so that the final pitch stays within [-1.2, 1.2]. For
            // a base pitch of 0.3 the offset range becomes [-1.5, 0.9]. Writing it back stops
            // further look input from winding up beyond the limit.
            _townRideOrbitPitch[local] = Math.Clamp(
                _townRideOrbitPitch[local], -1.2f - basePitch, 1.2f - basePitch);
            var pitch = basePitch + _townRideOrbitPitch[local];
            var cosPitch = MathF.Cos(pitch);
            // This is the unit direction from eye toward target after orbiting, so stepping back
            // from the target along it by the radius gives the new eye.
            var orbitEye = new Vector3(
                MathF.Sin(yaw) * cosPitch,
                MathF.Sin(pitch),
                MathF.Cos(yaw) * cosPitch);

            var orbitedEye = target - orbitEye * distance;
            // Hulls are built once per player and cached. An empty array is not null, so a ride
            // without hulls is not searched again each frame.
            if (_townRideOrbitHulls[local] == null)
            {
                _townRideOrbitHulls[local] = BuildTownRideOrbitHulls(local, key);
            }

            orbitedEye = LiftTownRideOrbitAboveHulls(_townRideOrbitHulls[local], orbitedEye);
            // The resolved eye is accepted only if it stays more than about 0.71 units from the
            // target (squared distance 0.5) and lies outside every grown hull, which shows as the
            // lift leaving it unchanged. Otherwise the caller's unorbited eye is kept.
            var resolved = ResolveAircraftCamera(target, orbitedEye);
            if (Vector3.DistanceSquared(resolved, target) > 0.5f &&
                LiftTownRideOrbitAboveHulls(_townRideOrbitHulls[local], resolved) == resolved)
            {
                eye = resolved;
            }
        }

        // When the eye sits on the target there is no direction to aim along, and the camera keeps
        // its previous yaw and pitch.
        var aim = target - eye;
        if (aim.LengthSquared() > 0.0001f)
        {
            aim = Vector3.Normalize(aim);
            camera.Yaw = MathF.Atan2(aim.X, aim.Z);
            camera.Pitch = MathF.Asin(Math.Clamp(aim.Y, -1f, 1f));
        }

        // The outside view is described by yaw and pitch alone, so any roll or explicit basis left
        // from the inside view is cleared.
        camera.UseExplicitBasis = false;
        camera.Roll = 0f;
        camera.Eye = eye;
    }

    /// <summary>
    /// Collects model-space bounding boxes for every car of the train the player rides, for
    /// imported trains only. Each hull records the car's pose index and identity, so the lift can
    /// place it at the car's live position later. Any failed lookup gives an empty array.
    /// </summary>
    private RideOrbitHull[] BuildTownRideOrbitHulls(int local, int key)
    {
        var all = World.RealTownModelBoxes;
        var owners = World.RealTownModelBoxOwners;
        if (key < 0 || !World.IsOnImportedTrain(local) ||
            all == null || owners == null)
        {
            return Array.Empty<RideOrbitHull>();
        }

        // The family is found from the model the player rides. Each car may use a different model
        // within that family, so each car is looked up again below.
        var model = World.RealTownRideModelOf(local);
        BrickRealTownPlan.ImportedTrainDefinition family = null;
        foreach (var train in BrickRealTownPlan.ImportedTrains)
        {
            if (train.Model == model)
            {
                family = train;
                break;
            }
        }

        if (family == null)
        {
            return Array.Empty<RideOrbitHull>();
        }

        // The train number is derived from the seat key, with integer division truncating toward
        // zero. Key 45 gives (13) / 8 = 1, key 20 gives (-12) / 8 = -1, and key 0 gives -4.
        var train0 = (key % 64 - 32) / 8;
        var hulls = new List<RideOrbitHull>(3);
        var cars = World.RealTownRideCars;
        // The loop index is stored as Pose, so the lift can fetch this car's current transform
        // from the same list.
        for (var pose = 0; pose < cars.Count; pose++)
        {
            var car = cars[pose];
            if (car.Train != train0)
            {
                continue;
            }

            var exactModel = World.TownModelOf(car.Building);
            if (exactModel == null)
            {
                continue;
            }

            BrickRealTownPlan.ImportedTrainDefinition definition = null;
            foreach (var train in BrickRealTownPlan.ImportedTrains)
            {
                if (train.Model == exactModel && train.Family == family.Family)
                {
                    definition = train;
                    break;
                }
            }

            // Cars are skipped when their car number falls outside the definition or when their
            // model has no box or owner data.
            if (definition == null || car.Car < 0 || car.Car >= definition.Cars.Length ||
                !all.TryGetValue(exactModel, out var exactBoxes) ||
                !owners.TryGetValue(exactModel, out var exactOwners))
            {
                continue;
            }

            var carBoxes = definition.Cars[car.Car];
            // Only boxes whose owner instance belongs to this car are merged. Min and max start at
            // opposite infinities, so a car with no matching box leaves min.X infinite and is
            // dropped.
            var exactInstances = new HashSet<int>(carBoxes.Instances);
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            for (var index = 0; index < exactBoxes.Length; index++)
            {
                if (!exactInstances.Contains(exactOwners[index]))
                {
                    continue;
                }

                min = Vector3.Min(min, exactBoxes[index].Item1);
                max = Vector3.Max(max, exactBoxes[index].Item2);
            }

            if (!float.IsFinite(min.X))
            {
                continue;
            }

            // Centre and Forward describe the car in its source layout. They let the lift rotate
            // the box about the car's centre into its current heading.
            hulls.Add(new RideOrbitHull
            {
                Pose = pose,
                Building = car.Building,
                Train = car.Train,
                Car = car.Car,
                Min = min,
                Max = max,
                Centre = carBoxes.Centre,
                Forward = carBoxes.Forward
            });
        }

        return hulls.ToArray();
    }

    /// <summary>
    /// Moves each cached hull into the world using its car's current position and axes, takes the
    /// world-aligned box of its eight corners, and raises the eye above any box it falls inside.
    /// Hulls are tested in array order. The eye comes back unchanged when there are no hulls or
    /// none contains it.
    /// </summary>
    private Vector3 LiftTownRideOrbitAboveHulls(RideOrbitHull[] hulls, Vector3 eye)
    {
        if (hulls == null || hulls.Length == 0)
        {
            return eye;
        }

        var cars = World.RealTownRideCars;
        foreach (var hull in hulls)
        {
            // Hulls can go stale when the car list shrinks, or when a different car now sits at
            // that index. Both cases are skipped rather than tested against the wrong car.
            if (hull.Pose >= cars.Count)
            {
                continue;
            }

            var car = cars[hull.Pose];
            if (car.Building != hull.Building || car.Train != hull.Train || car.Car != hull.Car ||
                car.Forward.LengthSquared() < 0.001f || car.Up.LengthSquared() < 0.001f)
            {
                continue;
            }

            // An orthonormal car frame is built here. Sideways is the cross product of up and
            // forward, and up is then recomputed from forward and sideways, so a tilted Up still
            // comes out perpendicular to forward. Forward parallel to up gives no frame, and that
            // hull is skipped.
            var forward = Vector3.Normalize(car.Forward);
            var up = Vector3.Normalize(car.Up);
            var sideways = Vector3.Cross(up, forward);
            if (sideways.LengthSquared() < 0.001f)
            {
                continue;
            }

            sideways = Vector3.Normalize(sideways);
            up = Vector3.Normalize(Vector3.Cross(forward, sideways));
            // The source frame is the hull's forward flattened onto the ground, falling back to
            // +Z. Its side axis is UnitY crossed with that forward, which matches how sideways is
            // formed for the live car.
            var sourceForward = new Vector3(hull.Forward.X, 0f, hull.Forward.Z);
            sourceForward = sourceForward.LengthSquared() > 0.001f
                ? Vector3.Normalize(sourceForward)
                : Vector3.UnitZ;
            var sourceSide = Vector3.Cross(Vector3.UnitY, sourceForward);
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            for (var corner = 0; corner < 8; corner++)
            {
                // Each bit of the corner index picks min or max on one axis. Corner 5 (binary 101)
                // is Max.X, Min.Y, Max.Z. Subtracting Centre makes the rotation turn about the
                // car's middle.
                var point = new Vector3((corner & 1) == 0 ? hull.Min.X : hull.Max.X,
                    (corner & 2) == 0 ? hull.Min.Y : hull.Max.Y,
                    (corner & 4) == 0 ? hull.Min.Z : hull.Max.Z) - hull.Centre;
                // Each model-space component is re-expressed on the live axes: the source side
                // part goes to sideways, Y goes to up, and the source forward part goes to
                // forward, all offset by the car's position.
                var local = car.Position
                    + sideways * Vector3.Dot(point, sourceSide)
                    + up * point.Y
                    + forward * Vector3.Dot(point, sourceForward);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }

            // The test box is grown by 0.24 on every side. An eye inside it
            // is raised to just above the top, so hulls later in the array can still lift it
            // further.
            if (eye.X >= min.X - 0.24f && eye.X <= max.X + 0.24f &&
                eye.Z >= min.Z - 0.24f && eye.Z <= max.Z + 0.24f &&
                eye.Y >= min.Y - 0.24f && eye.Y <= max.Y + 0.24f)
            {
                // The extra 0.01 puts the eye strictly above the grown box, so testing the same
                // point against this hull again finds it outside. The equality check in the
                // outside camera relies on this.
                var minimumRise = max.Y + 0.24f + 0.01f;
                eye.Y = minimumRise;
            }
        }

        return eye;
    }
    /// <summary>
    /// Riding counts only while a PartWorld exists. OnTownRide is the same check for player 1.
    /// </summary>
    public bool OnTownRideFor(int local) =>
        World.PartWorld != null && World.IsRidingRealTownRide(local);
    public bool OnTownRide => OnTownRideFor(1);

    public bool WatchedOnTownRide(int local)
    {
        return OnTownRideFor(local) && TownRideOutsideFor(local);
    }

    /// <summary>
    /// Player 1's outside view is the inverse of the shared CockpitView flag. Players 2 to 4 read
    /// _townRideOutside at local - 1, unlike the other per-player arrays here, which are indexed by
    /// local itself. Any other index never counts as outside.
    /// </summary>
    private bool TownRideOutsideFor(int local)
    {
        if (local != 1)
        {
            return local >= 2 && local <= 4 && _townRideOutside[local - 1];
        }

        return !CockpitView;
    }

    public bool NearBoardableTownRide(int local)
    {
        if (!World.RealTownRidesActive)
        {
            return false;
        }

        var player = PlayerByIndex(local);
        return !player.Flying && World.TryFindBoardableRealTownRide(player.Position, out _, out _);
    }

    /// <summary>
    /// Ride code -6 gets the sit-down hint. Every other result, including the int.MinValue "nothing
    /// found" value, falls back to the name and emoji of the ride nearest the player.
    /// </summary>
    private string TownRideBoardHint(int local)
    {
        var index = NearBoardableRide(local);
        if (index == -6)
        {
            return "🪑 Zitten  ·  [X] Ga even zitten";
        }

        var words = World.RealTownRideWordsNear(PlayerByIndex(local).Position);
        return words.Emoji + " " + words.Name + "  ·  [X] Instappen";
    }

    /// <summary>
    /// An upcoming ride takes priority over the plane countdown. The plane time is rounded up to a
    /// multiple of 5 s: 12.3 s becomes Ceiling(2.46) × 5 = 15 s. Counts of one second or less drop
    /// the number and just ask the player to wait.
    /// </summary>
    private string TownRideWaitHint(int local)
    {
        if (!World.RealTownRidesActive)
        {
            return null;
        }

        var player = PlayerByIndex(local);
        if (player.Flying)
        {
            return null;
        }

        if (World.TryRealTownRideComingSoon(player.Position, out var words, out var seconds))
        {
            return seconds > 1f
                ? $"{words.Emoji} {words.Name}  ·  zo kun je instappen (nog ±{MathF.Ceiling(seconds):0} s)"
                : words.Emoji + " " + words.Name + "  ·  even wachten, zo kun je instappen";
        }

        var leg = World.PlaneBackInSeconds();
        if (leg > 0f && World.NearPlaneStand(player.Position))
        {
            return $"✈️ Het vliegtuig maakt een rondvlucht  ·  het is over ±{MathF.Ceiling(leg / 5f) * 5f:0} s terug bij Gate A";
        }

        return null;
    }

    /// <summary>
    /// Returns a status line and a controls line. The checks run in a fixed order (seat, bus,
    /// cable, motion ride, imported train, then the default), so when several predicates hold, the
    /// first one decides the text.
    /// </summary>
    private (string Hints, string Controls) TownRideRidingHints(int local)
    {
        var words = World.RealTownRideWordsOf(local);
        if (World.IsOnTownSeat(local))
        {
            return ("🪑 Lekker even zitten...",
                $"🪑 Kijk rond met de muis · X: opstaan");
        }

        if (World.IsBusPassenger(local))
        {
            return (words.Emoji + " " + words.Name + " · de bus stopt bij de haltes",
                $"🚌 Kijk rond met de muis · C: kijk van buiten · X: uitstappen bij een halte");
        }

        if (World.IsOnCableRide(local))
        {
            var running = World.RealTownRideRunning(local, out var seconds);
            // A running cable ride says it drives itself. A waiting one shows its departure
            // countdown rounded up.
            return ($"{words.Emoji} {words.Name} · {(running ? "rijdt automatisch" : $"vertrekt vanzelf over {MathF.Ceiling(seconds):0} s")}",
                $"{words.Emoji} Kijk rond met de muis · C: kijk van buiten · X: uitstappen bij het station");
        }

        if (World.IsOnMotionRide(local))
        {
            var running = World.RealTownRideRunning(local, out var seconds);
            return ($"{words.Emoji} {words.Name} · {(running ? $"wiiieee! (nog {MathF.Ceiling(seconds):0} s)" : "hou je vast, zo gaat hij!")}",
                $"{words.Emoji} Kijk rond met de muis · C: bekijk jezelf van buiten · X stapt uit als de rit stilstaat");
        }

        if (World.IsOnImportedTrain(local))
        {
            var stop = World.ImportedTrainStationOf(local);
            var running = World.RealTownRideRunning(local, out var seconds);
            // A train shows one of three states: running, waiting at a named station with a
            // countdown, or stopped with no station name.
            return ($"{words.Emoji} {words.Name} · {(running ? "we rijden!" : stop != null ? $"{stop} · vertrek over {MathF.Ceiling(seconds):0} s" : "we staan even stil")}",
                $"🚆 Kijk rond met de muis · C: bekijk de trein van buiten · X: uitstappen op het perron");
        }

        return (words.Emoji + " " + words.Name + " · hou je vast!",
            $"{words.Emoji} Kijk rond met de muis · C: bekijk jezelf van buiten · na een rondje stap je uit op het station");
    }

    /// <summary>
    /// Chooses the article "het" for diminutives ending in "je" and for the listed nouns, and "de"
    /// for everything else, using a case-sensitive match. "treintje" gives "het treintje".
    /// </summary>
    public static string RideNounWithArticle(string noun) =>
        noun.EndsWith("je", StringComparison.Ordinal) || noun == "paard" || noun == "schip" ||
        noun == "reuzenrad" || noun == "vliegtuig"
            ? "het " + noun
            : "de " + noun;

    public bool NearBoardablePlane(int local) => NearBoardableRide(local) == -2;

    public bool NearBoardableBus(int local) => NearBoardableRide(local) == -3;

    /// <summary>
    /// Returns the boardable ride's code, or int.MinValue when rides are off, the player flies, or
    /// nothing is in reach. The plane (-2) and bus (-3) checks above compare against this.
    /// </summary>
    private int NearBoardableRide(int local)
    {
        if (!World.RealTownRidesActive)
        {
            return int.MinValue;
        }

        var player = PlayerByIndex(local);
        return player.Flying || !World.TryFindBoardableRealTownRide(player.Position, out var index,
            out _) ? int.MinValue : index;
    }

    /// <summary>
    /// Returns true when this frame belongs to the town ride: the player is riding, or a boarding
    /// attempt was made. Returns false so other handlers can use the frame when rides are off or
    /// nothing was attempted.
    /// </summary>
    private bool HandleTownRideFrame(int local, ref FrameInput frame, float dt)
    {
        if (!World.RealTownRidesActive)
        {
            return false;
        }

        var player = PlayerByIndex(local);
        if (!World.IsRidingRealTownRide(local))
        {
            // Exit state is cleared whenever the player is not riding, so a new ride never starts
            // with a leftover pending exit.
            _townRideExitPending[local] = false;
            _townRideExitRetry[local] = 0f;
            // Boarding needs a mount press, and the player must not be flying or already in a
            // theme-park ride, figure car, vehicle, seat or town vehicle.
            if (!frame.MountToggle || player.Flying || IsThemeParkRider(local) ||
                FigureCarForLocal(local) >= 0 || LocalVehicleIndex(local) >= 0 ||
                IsLocalPlayerSeated(local) || InTownVehicleFor(local))
            {
                return false;
            }

            if (!World.TryFindBoardableRealTownRide(player.Position, out var index,
                    out var train))
            {
                return false;
            }

            // The press is consumed before any outcome, so no other handler reacts to it this
            // frame, even when boarding fails.
            frame.MountToggle = false;
            if (LanClientActive)
            {
                LastCraft = "Samen op het netwerk kun je nog niet in de attracties.";
                return true;
            }

            var plane = index == -2;
            var bus = index == -3;
            // A failed boarding is reported as a full ride. Code -4 gets the carousel text, and
            // the plane and bus get their own texts.
            if (!World.BoardRealTownRide(index, train, local, player.Position))
            {
                LastCraft = index == -4 ? "🎠 De draaimolen is vol."
                    : plane ? "Het vliegtuig is vol."
                    : bus ? "De bus is vol."
                    : "Het zit vol, wacht even op de volgende rit.";
                return true;
            }

            // Boarding always starts in the inside view. Player 1 does this through CockpitView
            // and by clearing MountedIndex, the others through their outside flag.
            if (local == 1)
            {
                MountedIndex = -1;
                CockpitView = true;
            }
            else
            {
                _townRideOutside[local - 1] = false;
            }

            // Codes -5 and -4 take their message from TownPlayRideText and skip the ride-kind text
            // chain below.
            if (index is -5 or -4)
            {
                LastCraft = TownPlayRideText(index, true);
                FollowTownRide(local, true);
                return true;
            }

            var words = World.RealTownRideWordsOf(local);
            if (index == -6)
            {
                LastCraft = "🪑 Hè hè, even lekker zitten. X: opstaan.";
                FollowTownRide(local, true);
                return true;
            }

            LastCraft = plane
                ? $"✈️ Welkom aan boord! Zo meteen een rondvlucht over Steentjesstad · kijk rond met de muis · C: camera · na de landing stap je uit bij Gate A"
                : bus
                    ? $"🚌 Ingestapt! De bus rijdt door de woonstraat · kijk rond met de muis · C: camera · X stapt uit bij een halte"
                    : World.IsOnCableRide(local)
                        ? words.Emoji + " " + words.Board + " · kijk rond met de muis · C: camera · bij het volgende station stap je uit"
                        : World.IsOnMotionRide(local)
                            ? words.Emoji + " " + words.Board + " · kijk rond met de muis · C: bekijk jezelf van buiten · na de rit stap je uit"
                        : World.IsOnImportedTrain(local)
                            ? words.Emoji + " " + words.Board + " · kijk rond met de muis · C: bekijk de trein van buiten · X: uitstappen op het perron"
                    : words.Emoji + " " + words.Board + " · kijk rond met de muis · C: bekijk jezelf van buiten · na een rondje stap je uit op het station";
            // Align snaps the camera to the seat's facing on the first ride frame, instead of
            // adding a turn delta to whatever view came before.
            FollowTownRide(local, true);
            return true;
        }

        // A ride end starts a pending exit with a zero timer, so the leave is attempted on this
        // same frame.
        if (World.TakeRealTownRideEnd(local))
        {
            _townRideExitPending[local] = true;
            _townRideExitRetry[local] = 0f;
        }

        if (_townRideExitPending[local])
        {
            _townRideExitRetry[local] = MathF.Max(0f, _townRideExitRetry[local] - dt);
        }

        // A failed automatic leave is retried every 0.25 s while the camera keeps following. Ride
        // kinds are read before leaving so the message describes the ride just left. For cable
        // rides, landing feet above a height of 71 picks the mountain-village message; lower feet
        // get the theme-park message.
        if (_townRideExitPending[local] && _townRideExitRetry[local] <= 0f)
        {
            frame.MountToggle = false;
            var wasPlane = World.IsPlanePassenger(local);
            var wasCable = World.IsOnCableRide(local);
            var wasMotion = World.IsOnMotionRide(local);
            var wordsBefore = World.RealTownRideWordsOf(local);
            if (World.LeaveRealTownRide(local, out var endFeet))
            {
                SetDownFromTownRide(local, endFeet);
                LastCraft = wasPlane
                    ? $"✈️ Geland! Welkom terug bij Gate A. Nog een keer? Druk X bij het vliegtuig."
                    : wasCable
                        ? endFeet.Y > 71f
                            ? $"🚡 Welkom in het Bergdorp! De gondel brengt je ook weer naar beneden."
                            : $"🚡 Terug bij het pretpark! Nog een keer omhoog? Druk X bij de gondel."
                    : wasMotion
                        ? wordsBefore.Emoji + " Dat was leuk! Nog een keer? Druk X bij de ingang."
                    : wordsBefore.Emoji + " Weer op het station! Nog een rondje? Druk X bij "
                        + RideNounWithArticle(wordsBefore.Noun) + ".";
                return true;
            }
            _townRideExitRetry[local] = 0.25f;
        }

        // A manual exit. Because a firing retry has already cleared MountToggle, a press on the
        // same frame as a failed automatic leave is dropped. The play-ride code is -5 for the
        // slide and -4 for a play ride.
        if (frame.MountToggle)
        {
            frame.MountToggle = false;
            var wasPlane = World.IsPlanePassenger(local);
            var wasBus = World.IsBusPassenger(local);
            var wasMotion = World.IsOnMotionRide(local);
            var wasCable = World.IsOnCableRide(local);
            var wasSeat = World.IsOnTownSeat(local);
            var playRide = World.IsOnPlaySlide(local) ? -5 : World.IsOnPlayRide(local) ? -4 : 0;
            var wordsBefore = World.RealTownRideWordsOf(local);
            if (World.LeaveRealTownRide(local, out var feet))
            {
                SetDownFromTownRide(local, feet);
                if (playRide != 0)
                {
                    LastCraft = TownPlayRideText(playRide, false);
                }
                else if (wasSeat)
                {
                    LastCraft = $"🪑 Opgestaan. Op pad!";
                }
                else
                {
                    LastCraft = wasPlane
                        ? $"✈️ Uitgestapt bij Gate A. Nog een rondvlucht? Druk X bij het vliegtuig."
                        : wasBus ? $"🚌 Uitgestapt bij de halte. Tot de volgende rit!"
                        : wordsBefore.Emoji + " Uitgestapt. Nog een keer? Druk X bij "
                            + RideNounWithArticle(wordsBefore.Noun) + ".";
                }

                return true;
            }

            // When leaving is refused, the first matching ride kind in this chain explains when
            // leaving becomes possible.
            LastCraft = wasSeat ? $"🪑 Geen vrije plek om op te staan."
                : playRide == -5 ? $"🛝 Even wachten... je glijdt nog!"
                : wasPlane ? $"✈️ Uitstappen kan als het vliegtuig weer bij de gate staat."
                : wasBus ? $"🚌 Uitstappen kan bij de volgende halte."
                : wasCable ? wordsBefore.Emoji + " Uitstappen kan bij het volgende station."
                : wasMotion ? wordsBefore.Emoji + " Uitstappen kan als de rit stilstaat."
                : wordsBefore.Emoji + " Uitstappen kan op het station.";
        }

        // Only players 2 to 4 toggle their view here. Player 1's view follows CockpitView, which
        // this method sets only on boarding.
        if (local > 1 && frame.CycleCameraView)
        {
            _townRideOutside[local - 1] = !_townRideOutside[local - 1];
        }

        FollowTownRide(local, false, frame.LookYaw, frame.LookPitch);
        return true;
    }

    /// <summary>
    /// Clears exit state, stands the player at the given feet with no velocity, and levels the
    /// camera at eye height. The camera yaw is left as it was.
    /// </summary>
    private void SetDownFromTownRide(int local, Vector3 feet)
    {
        _townRideExitPending[local] = false;
        _townRideExitRetry[local] = 0f;
        var player = PlayerByIndex(local);
        player.ClearSeatedPose();
        player.Position = feet;
        player.Velocity = Vector3.Zero;
        player.Flying = false;
        ref var camera = ref TownDriveCamera(local);
        camera.Pitch = 0f;
        camera.Roll = 0f;
        camera.Eye = feet + Vector3.UnitY * player.EyeHeight;
        Planetary?.AdoptCompatibilityAction(local);
    }

    /// <summary>
    /// Places the seated player and that player's camera for one frame. Seat yaw comes from the
    /// ride's forward, or from the last stored yaw when forward points straight up or down. The
    /// outside path delegates to the orbit camera. The inside path keeps the player's own look
    /// relative to the ride's turning.
    /// </summary>
    private void FollowTownRide(int local, bool align = false, float lookYaw = 0f, float lookPitch = 0f)
    {
        if (!World.TryGetRealTownRideSeat(local, out var seatFeet, out var forward,
                out var skyShip))
        {
            return;
        }

        var seatYaw = new Vector2(forward.X, forward.Z).LengthSquared() > 0.000001f
            ? MathF.Atan2(forward.X, forward.Z)
            : _townRideYaw[local];
        PlayerByIndex(local).SetSeatedPose(seatFeet, seatYaw);

        ref var drive = ref TownDriveCamera(local);
        if (TownRideOutsideFor(local))
        {
            if (!World.TryGetRealTownRideView(local, out var outsideEye, out var outsideTarget))
            {
                // Without a ride-supplied view, the eye sits behind and above the seat. With the
                // default distance of 6, the eye is 6 units back and 3 up, aimed 1 unit above the
                // seat feet.
                var fallbackForward = new Vector3(MathF.Sin(seatYaw), 0f, MathF.Cos(seatYaw));
                var fallbackDistance = World.IsPlanePassenger(local) ? 16f : World.IsBusPassenger(local) ? 9f : 6f;
                outsideEye = seatFeet - fallbackForward * fallbackDistance + Vector3.UnitY * fallbackDistance * 0.5f;
                outsideTarget = seatFeet + Vector3.UnitY;
            }

            FollowTownRideOutsideCamera(local, ref drive, outsideEye, outsideTarget, align, lookYaw, lookPitch);
            // Recording the outside state makes the next inside frame snap to the ride's facing
            // instead of applying a stale delta.
            _townRideYaw[local] = seatYaw;
            _townRideWasOutside[local] = true;
            return;
        }

        // Leaving the orbit on the inside view means the next outside view starts from the ride's
        // own view.
        ResetTownRideOrbit(local);
        if (!World.TryGetRealTownRideEyes(local, out var eye, out var faceForward, out var up))
        {
            eye = seatFeet + Vector3.UnitY * 1.1f;
            faceForward = new Vector3(MathF.Sin(seatYaw), 0f, MathF.Cos(seatYaw));
            up = Vector3.UnitY;
        }

        var faceYaw = new Vector2(faceForward.X, faceForward.Z).LengthSquared() > 0.0001f
            ? MathF.Atan2(faceForward.X, faceForward.Z)
            : _townRideYaw[local];
        var faceBasePitch = MathF.Asin(Math.Clamp(faceForward.Y, -1f, 1f));
        // On align or on the first inside frame, the view snaps to the ride's facing, tilted 0.08
        // down. Otherwise the ride's turn since last frame is added to the player's look, wrapped
        // into [-π, π]. Going from 3.1 to -3.1 adds about +0.083 instead of -6.2. Pitch is clamped
        // to ±1.45.
        if (align || _townRideWasOutside[local])
        {
            drive.Yaw = faceYaw;
            drive.Pitch = faceBasePitch - 0.08f;
        }
        else
        {
            drive.Yaw += MathF.IEEERemainder(faceYaw - _townRideYaw[local], MathF.PI * 2f);
            drive.Pitch = Math.Clamp(drive.Pitch + faceBasePitch - _townRidePitch[local],
                -1.45f, 1.45f);
        }

        // Positive pitch in CreateFromYawPitchRoll tips +Z downward, hence the negation. The roll
        // is the angle of the ride's up vector within the right/up plane of an unbanked frame: an
        // up equal to localUp gives 0.
        var pose = Quaternion.CreateFromYawPitchRoll(faceYaw, -faceBasePitch, 0f);
        var localRight = Vector3.Transform(Vector3.UnitX, pose);
        var localUp = Vector3.Transform(Vector3.UnitY, pose);
        drive.Roll = MathF.Atan2(
            -Vector3.Dot(up, localRight),
            Vector3.Dot(up, localUp));
        drive.Eye = eye;
        // These values are the reference for the next frame's turn delta.
        _townRideYaw[local] = faceYaw;
        _townRidePitch[local] = faceBasePitch;
        _townRideWasOutside[local] = false;
    }

    /// <summary>
    /// Drains all queued robber news into messages and melodies. Then, during an uncaught robbery
    /// with no overlay open, it flips the siren colour every 0.18 s (0.4 s with ReducedMotion) and
    /// puts sparks at each active player's police car.
    /// </summary>
    private void UpdateRealTownRobbers(float dt)
    {
        _townRobberCaughtAgo += dt;
        while (World.TakeTownRobberNews(out var news, out var robber))
        {
            var name = World.TownRobberName(robber);
            // Capitalises only the first letter, so the name needs at least one character.
            var display = char.ToUpperInvariant(name[0]) + name[1..];
            var robbery = World.CurrentTownRobbery;
            switch (news)
            {
                // Start and police-arrival news are shown only while the current robbery is
                // uncaught. Arrival news also waits until the last message is at least 3 s old, so
                // it does not overwrite a fresh one.
                case World.TownRobberNews.Started when robbery is { } r && !r.Caught:
                    LastCraft = $"🚨 Boef! {display} pikt {r.Loot} bij {r.Place} en rent ervandoor! Ren hem achterna en druk X als je vlak bij hem bent.";
                    PlayMelody(new float[] { 784f, 587.33f, 784f, 587.33f, 784f, 587.33f });
                    break;
                case World.TownRobberNews.PoliceArrive when robbery is { } r && !r.Caught:
                    if (LastCraftAge >= 3f)
                    {
                        LastCraft = $"👮 Daar komt de politie! Help jij {name} te vangen? Hij is sneller dan de agenten...";
                    }

                    break;
                case World.TownRobberNews.PoliceCaught:
                    LastCraft = $"👮 {World.TownOfficerName[0].ToString().ToUpperInvariant()}{World.TownOfficerName[1..]}" +
                                $" heeft {name} toch nog gepakt. Volgende keer pak jij hem!";
                    PlayMelody(new float[] { 523.25f, 659.25f, 523.25f });
                    break;
                case World.TownRobberNews.Jailed:
                    LastCraft = $"🚓 De agenten brengen {name} naar de gevangenis in het Cultuurkwartier. Ga hem maar eens opzoeken achter de tralies!";
                    break;
                case World.TownRobberNews.Released:
                    LastCraft = $"🔓 {display} mag de gevangenis weer uit: \"Ik ga voortaan netjes werken!\"";
                    PlayMelody(new float[] { 392f, 523.25f, 659.25f });
                    break;
            }
        }

        // The flash timer only runs during this state, so it resumes from where it stopped when an
        // overlay closes.
        if (!World.CurrentTownRobbery.HasValue || World.CurrentTownRobbery.Value.Caught || AnyOverlayOpen)
        {
            return;
        }

        _townSirenFlash -= dt;
        if (_townSirenFlash > 0f)
        {
            return;
        }

        _townSirenFlash = ReducedMotion ? 0.4f : 0.18f;
        _townSirenColour ^= 1;
        for (var local = 1; local <= 4; local++)
        {
            if (!IsLocalPlayerActive(local) || !World.TryTownPoliceCar(local, out var siren))
            {
                continue;
            }

            // Blue sparks sit 0.35 to one side and red sparks 0.35 to the other. Each flip places
            // three sparks with small random jitter.
            var tint = _townSirenColour == 0 ? -0.35f : 0.35f;
            for (var p = 0; p < 3; p++)
            {
                SpawnFx(siren + new Vector3(tint + (FxRand() - 0.5f) * 0.15f, FxRand() * 0.1f,
                        (FxRand() - 0.5f) * 0.15f), new Vector3(0f, 0.4f, 0f),
                    0.2f, 0.22f,
                    _townSirenColour == 0 ? Tile.WoolBlue : Tile.FlowerRed, 0f, false);
            }
        }
    }

    /// <summary>
    /// Inside a town vehicle, the catch hint appears only in a police car, during an uncaught
    /// robbery, with the robber within TownRobberCarReach. On foot the robber must be within 3
    /// units, and this branch does not check whether the robbery is already caught.
    /// </summary>
    private string TownRobberHint(int local)
    {
        var player = PlayerByIndex(local);
        if (InTownVehicleFor(local))
        {
            if (World.TryTownPoliceCar(local, out var car) && World.CurrentTownRobbery is { Caught: false } robbery &&
                World.TownRobberNear(player.Position, TownRobberCarReach, out var name))
            {
                return "🚓 " + robbery.Name + "  ·  [X] Hebbes!";
            }
        }
        else if (World.TownRobberNear(player.Position, 3f, out var name))
        {
            var display = char.ToUpperInvariant(name[0]) + name[1..];
            return $"🦹 {display} met de buit  ·  [X] Pak hem!";
        }

        return null;
    }
}
