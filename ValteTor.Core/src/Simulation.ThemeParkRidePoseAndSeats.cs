/*
 * Runs a single theme park ride tied to a world attraction site. It caches the site, derives car
 * poses and seat frames from a sampled track, and assigns up to four seats to peer/local owners,
 * with boarding checks and exit placement. Nearly every public member first calls
 * EnsureThemeParkRideSite, which re-reads the site when the attraction list version changes and
 * resets ride state when the site itself changes. Mounting and exiting need the ride to be at the
 * station, and the owner-level methods refuse while a LAN client is active. Also here: surface
 * chart limits for vehicles, debug town vehicle helpers, and a box test that keeps parts out of
 * the coaster cars.
 */
using System;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Picks one of two local offsets by the hose flag and adds the cargo offset for the style
        /// of slot 1. It then moves the sum into world space with the carry frame of viewerSlot.
        /// </summary>
        public System.Numerics.Vector3 StoryMissionNozzle(bool hose, int viewerSlot = 1)
        {
            var nozzle = hose ? new System.Numerics.Vector3(.48f, .1f, 0) : new System.Numerics.Vector3(.42f, .21f, 0);
            return System.Numerics.Vector3.Transform(nozzle + StoryMissionCargoOffset(FigureStyleFor(1)), StoryMissionCarryPresentationFrame(viewerSlot));
        }
        /// <summary>
        /// Drops the visual once 64 entries exist, or when it lies farther than far from eye.
        /// Squared distances are compared, so with far = 10 any squared distance above 100 is
        /// skipped. key indexes s.Keys directly.
        /// </summary>
        private static void AddStoryVisual(System.Collections.Generic.List<StoryMissionVisual> output, System.Numerics.Vector3 eye, float far, StoryMissionState s, int key, string kind, System.Numerics.Vector3 at, bool active = true, bool carried = false, bool complete = false, float phase = 0, float yaw = 0)
        {
            if (output.Count >= 64 || System.Numerics.Vector3.DistanceSquared(at, eye) > far * far) return;
            output.Add(new(s.Keys[key], kind, at, yaw, active, carried, complete, phase));
        }
        /// <summary>
        /// A held item is hidden when slot 1's cargo is not visible; otherwise it is drawn at the
        /// hand. A finished item is drawn at installed and any other at available. Its key slot is
        /// 1 + item. The held item turns with the camera, and a finished item in mission definition
        /// 3 gets a quarter turn.
        /// </summary>
        private void StoryItemVisual(System.Collections.Generic.List<StoryMissionVisual> output, System.Numerics.Vector3 eye, float far, StoryMissionState s, int item, System.Numerics.Vector3 available, System.Numerics.Vector3 installed, bool done)
        {
            bool held = s.Held == item;
            if (held && !StoryMissionCargoVisible(1)) return;
            var at = held ? StoryHand() : done ? installed : available;
            AddStoryVisual(output, eye, far, s, 1 + item, StoryHeldKind(s), at, carried: held, complete: done, phase: item, yaw: held ? Camera.Yaw : done && s.Definition.Id == 3 ? MathF.PI / 2 : 0);
        }

        /// <summary>
        /// Accepts 1..256, the same peer range ValidThemeParkRideOwner checks, so locally built
        /// owners always pass that test.
        /// </summary>
        public int LocalThemeParkRidePeer
        {
            get => _localThemeParkRidePeer;
            set { if (value is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(value)); _localThemeParkRidePeer = value; }
        }
        /// <summary>
        /// Scans the attractions only when their version counter has moved, taking the first whose
        /// Id is "park" or "brickpark". Ride state is reset only when the found site differs from
        /// the cached one, so a version bump that finds the same site keeps riders seated. A new
        /// site starts at distance 0 with dwell 8, which means at the station. In the Parts edition
        /// it also installs the car overlap callback if none is set. Returns whether a site exists.
        /// </summary>
        private bool EnsureThemeParkRideSite()
        {
            if (_themeParkRideSiteVersion != _worldAttractionsVersion)
            {
                WorldAttractionSite? site = null;
                foreach (var attraction in _worldAttractions) if (attraction.Id is "park" or "brickpark") { site = attraction; break; }
                if (_themeParkRideSite != site)
                {
                    _themeParkRideSite = site;
                    _themeParkRideDistance = 0;
                    _themeParkRideDwell = site.HasValue ? 8 : 0;
                    _themeParkRideLaps = 0;
                    Array.Clear(_themeParkRideSeats);
                    Array.Clear(_themeParkRideCameraAttached);
                }
                _themeParkRideSiteVersion = _worldAttractionsVersion;
            }
            if (Edition == WorldEdition.Parts && World.KinematicPartOverlap == null) World.KinematicPartOverlap = OverlapsThemeParkRideCar;
            return _themeParkRideSite.HasValue;
        }
        public bool ThemeParkRideAvailable => EnsureThemeParkRideSite();
        /// <summary>
        /// At the station means distance 0 with dwell time still left; mounting and exiting both
        /// depend on this.
        /// </summary>
        public bool ThemeParkRideAtStation => EnsureThemeParkRideSite() && _themeParkRideDistance == 0 && _themeParkRideDwell > 0;
        public double ThemeParkRideDwellRemaining => EnsureThemeParkRideSite() ? _themeParkRideDwell : 0;
        public float ThemeParkRideSpeed => EnsureThemeParkRideSite() && !ThemeParkRideAtStation ? ThemeParkRideTravelSpeed : 0;
        public int ThemeParkRideLaps => EnsureThemeParkRideSite() ? _themeParkRideLaps : 0;
        /// <summary>
        /// With layout version 6 or higher in the Parts edition, the longer parts track is used,
        /// with two cars and a doubled render radius.
        /// </summary>
        public bool ExpandedPartsCoaster => Edition == WorldEdition.Parts && PartsLayoutVersion >= 6;
        public int ThemeParkRideCarCount => ExpandedPartsCoaster ? 2 : 1;
        public double ThemeParkRideTrackLength => ExpandedPartsCoaster ? PartsThemeParkRideTrack.Length : ThemeParkRideTrack.Length;
        public float ThemeParkRideRenderRadius => ExpandedPartsCoaster ? 8 : 4;
        /// <summary>
        /// Rotates about Y by quarter turns. The &amp; 3 maps negative turns onto their inverses:
        /// -1 becomes 3, which undoes turn 1. Example: (1,0,0) at turn 1 becomes (0,0,1), and turn
        /// 3 brings it back to (1,0,0).
        /// </summary>
        private static System.Numerics.Vector3 RotateRideVector(System.Numerics.Vector3 p, int turn) => (turn & 3) switch
        {
            1 => new(-p.Z, p.Y, p.X),
            2 => new(-p.X, p.Y, -p.Z),
            3 => new(p.Z, p.Y, -p.X),
            _ => p
        };
        /// <summary>
        /// Converts ride-local coordinates to world space: rotate by the site's quarter turns, then
        /// add the site origin, offset by .5 on X and Z to the block centre. Returns zero when
        /// there is no site.
        /// </summary>
        private System.Numerics.Vector3 ThemeParkRidePoint(System.Numerics.Vector3 local)
        {
            if (!EnsureThemeParkRideSite()) return System.Numerics.Vector3.Zero;
            var site = _themeParkRideSite!.Value;
            var offset = RotateRideVector(local, site.QuarterTurns);
            return new(site.X + offset.X + .5f, site.BaseY + offset.Y, site.Z + offset.Z + .5f);
        }
        /// <summary>
        /// Falls back to the origin facing +Z when there is no site. On the expanded track each
        /// later car is sampled 3.2 units behind the lead car. The sampled point is lifted 1.3
        /// before placement. Only the direction is rotated, because it is a vector, not a point.
        /// </summary>
        private void ThemeParkRidePose(out System.Numerics.Vector3 position, out System.Numerics.Vector3 forward, int car = 0)
        {
            position = System.Numerics.Vector3.Zero; forward = System.Numerics.Vector3.UnitZ;
            if (!EnsureThemeParkRideSite()) return;
            System.Numerics.Vector3 local, direction;
            if (ExpandedPartsCoaster) PartsThemeParkRideTrack.Sample(_themeParkRideDistance - car * 3.2f, out local, out direction);
            else ThemeParkRideTrack.Sample(_themeParkRideDistance, out local, out direction);
            position = ThemeParkRidePoint(local + System.Numerics.Vector3.UnitY * 1.3f);
            forward = RotateRideVector(direction, _themeParkRideSite!.Value.QuarterTurns);
        }
        public System.Numerics.Vector3 ThemeParkRideCartPosition { get { ThemeParkRidePose(out var p, out _); return p; } }
        public System.Numerics.Vector3 ThemeParkRideForward { get { ThemeParkRidePose(out _, out var f); return f; } }
        /// <summary>
        /// Right is forward turned flat in the horizontal plane, (f.Z, 0, -f.X). Up is forward ×
        /// right, so for forward (0,0,1) right is (1,0,0) and up is (0,1,0).
        /// </summary>
        public System.Numerics.Vector3 ThemeParkRideRight => System.Numerics.Vector3.Normalize(new(ThemeParkRideForward.Z, 0, -ThemeParkRideForward.X));
        public System.Numerics.Vector3 ThemeParkRideUp => System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(ThemeParkRideForward, ThemeParkRideRight));
        /// <summary>
        /// Yaw is measured from +Z toward +X. Pitch clamps Y so rounding just past ±1 cannot make
        /// Asin return NaN.
        /// </summary>
        public float ThemeParkRideYaw => MathF.Atan2(ThemeParkRideForward.X, ThemeParkRideForward.Z);
        public float ThemeParkRidePitch => MathF.Asin(Math.Clamp(ThemeParkRideForward.Y, -1, 1));
        public System.Numerics.Vector3 ThemeParkRideBoardingPosition => ThemeParkRidePoint(ExpandedPartsCoaster ? PartsThemeParkRideTrack.Boarding : new(7, 4, -12));
        /// <summary>
        /// Throws for a car outside 0..CarCount-1; yaw and pitch use the same formulas as the
        /// lead-car properties.
        /// </summary>
        public (System.Numerics.Vector3 Position, float Yaw, float Pitch) GetThemeParkRideCarPose(int car)
        {
            if (car < 0 || car >= ThemeParkRideCarCount) throw new ArgumentOutOfRangeException(nameof(car));
            ThemeParkRidePose(out var p, out var f, car);
            return (p, MathF.Atan2(f.X, f.Z), MathF.Asin(Math.Clamp(f.Y, -1, 1)));
        }
        /// <summary>
        /// On the expanded track seats 0–1 ride car 0 and seats 2–3 ride car 1 (seat / 2);
        /// otherwise all seats share car 0. The seat index itself is not range checked here.
        /// </summary>
        private void ThemeParkRideSeatFrame(int seat, out System.Numerics.Vector3 position, out System.Numerics.Vector3 forward, out System.Numerics.Vector3 right, out System.Numerics.Vector3 up)
        {
            ThemeParkRidePose(out position, out forward, ExpandedPartsCoaster ? seat / 2 : 0);
            right = System.Numerics.Vector3.Normalize(new(forward.Z, 0, -forward.X));
            up = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(forward, right));
        }
        public float GetThemeParkRideSeatYaw(int seat)
        { ThemeParkRideSeatFrame(seat, out _, out var f, out _, out _); return MathF.Atan2(f.X, f.Z); }
        public float GetThemeParkRideSeatPitch(int seat)
        { ThemeParkRideSeatFrame(seat, out _, out var f, out _, out _); return MathF.Asin(Math.Clamp(f.Y, -1, 1)); }
        /// <summary>
        /// Returns the default owner for seats outside 0..3 or when no site exists.
        /// </summary>
        public ThemeParkRideOwner ThemeParkRideSeatOwner(int seat) => seat is >= 0 and < 4 && EnsureThemeParkRideSite() ? _themeParkRideSeats[seat] : default;
        /// <summary>
        /// Linear search matching both Peer and Local. Invalid owners, including the default one
        /// that marks a free seat, are rejected before the search, so they never match.
        /// </summary>
        public int ThemeParkRideSeatForOwner(ThemeParkRideOwner owner)
        { if (!ValidThemeParkRideOwner(owner) || !EnsureThemeParkRideSite()) return -1; for (int i = 0; i < _themeParkRideSeats.Length; i++) if (_themeParkRideSeats[i].Peer == owner.Peer && _themeParkRideSeats[i].Local == owner.Local) return i; return -1; }
        /// <summary>
        /// Local players are always identified under LocalThemeParkRidePeer.
        /// </summary>
        public int ThemeParkRideSeatForLocal(int local) => ThemeParkRideSeatForOwner(new(LocalThemeParkRidePeer, local));
        public bool IsThemeParkRider(int local) => ThemeParkRideSeatForLocal(local) >= 0;
        public bool IsLocalThemeParkRideMounted(int local) => IsThemeParkRider(local);
        /// <summary>
        /// Locals 1..4 map to cockpit flags 0..3; anything else reads false.
        /// </summary>
        public bool ThemeParkRideCockpitForLocal(int local) => local is >= 1 and <= 4 && _themeParkRideCockpit[local - 1];
        public bool ThemeParkRideCockpitView(int local) => ThemeParkRideCockpitForLocal(local);
        /// <summary>
        /// The single cart seats four in a 2×2 grid, 0.22 above the cart: even seats left and odd
        /// seats right by 0.52, seats 0–1 front and 2–3 rear by 0.62. Seat 3, for example, sits
        /// right +.52 and forward −.62. Each expanded car instead holds a side-by-side pair 0.35 up
        /// in its own frame.
        /// </summary>
        public System.Numerics.Vector3 GetThemeParkRideSeatPosition(int seat)
        {
            if (seat is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(seat));
            if (!ExpandedPartsCoaster) return ThemeParkRideCartPosition + ThemeParkRideUp * 0.22f + ThemeParkRideRight * (seat % 2 == 0 ? -.52f : .52f) + ThemeParkRideForward * (seat < 2 ? .62f : -.62f);
            ThemeParkRideSeatFrame(seat, out var os, out _, out var or, out var ou);
            return os + ou * .35f + or * (seat % 2 == 0 ? -.52f : .52f);
        }
        /// <summary>
        /// The exit point is ride-local. On the expanded track it is (-3 + 2·seat, 1.3, 14 +
        /// seat/2), so seat 3 gives (3, 1.3, 15). Otherwise it is (5 + 2·(seat%2), 4, -12 +
        /// seat/2), so seat 3 gives (7, 4, -11). With a part world the point is snapped to support
        /// when that succeeds, else returned as is.
        /// </summary>
        public System.Numerics.Vector3 GetThemeParkRideExitPosition(int seat)
        {
            if (seat is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(seat));
            var position = ThemeParkRidePoint(ExpandedPartsCoaster ? new System.Numerics.Vector3(-3 + seat * 2, 1.3f, 14 + seat / 2) : new System.Numerics.Vector3(5 + seat % 2 * 2, 4, -12 + seat / 2));
            return World.PartWorld != null && TrySupportedPartExit(position, 3.2f, .25f, out var supported) ? supported : position;
        }
        private static bool ValidThemeParkRideOwner(ThemeParkRideOwner owner) => owner.Peer is >= 1 and <= 256 && owner.Local is >= 1 and <= 4;
        private static bool FiniteRideVector(System.Numerics.Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
        /// <summary>
        /// For the single cart, feet must be within 4 units of the boarding point (16 squared), and
        /// in the Parts edition also within 0.6 of its height. For the expanded track, feet are
        /// turned back into ride-local space (subtract the centred origin, rotate by −quarter
        /// turns). They must then lie in X −6..6, Z 12..17 and within 0.8 of height 1.3, which also
        /// covers the expanded exit points.
        /// </summary>
        private bool NearThemeParkRideBoarding(System.Numerics.Vector3 feet)
        {
            if (!EnsureThemeParkRideSite() || !FiniteRideVector(feet)) return false;
            if (!ExpandedPartsCoaster) return System.Numerics.Vector3.DistanceSquared(feet, ThemeParkRideBoardingPosition) <= 16f && (Edition != WorldEdition.Parts || MathF.Abs(feet.Y - ThemeParkRideBoardingPosition.Y) <= .6f);
            var site = _themeParkRideSite!.Value;
            var local = RotateRideVector(feet - new System.Numerics.Vector3(site.X + .5f, site.BaseY, site.Z + .5f), -site.QuarterTurns);
            return local.X is >= -6 and <= 6 && local.Z is >= 12 and <= 17 && MathF.Abs(local.Y - 1.3f) <= 0.8f;
        }
        /// <summary>
        /// With a part world present, the feet must also be a safe standing spot.
        /// </summary>
        private bool ClearThemeParkRideBoarding(System.Numerics.Vector3 feet) => NearThemeParkRideBoarding(feet) && (World.PartWorld == null || SafeThemeParkRideExit(feet));
        /// <summary>
        /// Refuses inactive or out-of-range locals, current riders, players in vehicles, figure
        /// cars, on pets or seated, and any time the ride is away from the station. It then
        /// requires a free (default) seat and a clear boarding spot at the player's position.
        /// </summary>
        public bool CanMountThemeParkRide(int local)
        {
            if (local is < 1 or > 4 || !IsLocalPlayerActive(local) || IsThemeParkRider(local) || !ThemeParkRideAtStation || LocalVehicleIndex(local) >= 0 || FigureCarForLocal(local) >= 0 || IsLocalPetMounted(local) || IsLocalPlayerSeated(local)) return false;
            return Array.IndexOf(_themeParkRideSeats, default(ThemeParkRideOwner)) >= 0 && ClearThemeParkRideBoarding(LocalPlayer(local).Position);
        }
        /// <summary>
        /// A LAN client only queues a mount request; otherwise the seat is assigned directly under
        /// the local peer.
        /// </summary>
        public bool TryMountThemeParkRide(int local)
        { if (!CanMountThemeParkRide(local)) return false; if (LanClientActive) return QueueThemeParkRideMountRequest(local); return TryMountThemeParkRideOwner(new(LocalThemeParkRidePeer, local), LocalPlayer(local).Position); }
        /// <summary>
        /// Authoritative seat assignment, so it refuses on a LAN client. A remote owner needs only
        /// a valid id, finite position, station state and clear boarding; a local-peer owner must
        /// also be active. Already seated owners are rejected, so no owner holds two seats. The
        /// lowest free seat is taken. A local rider gets its camera-attached flag cleared and is
        /// synced onto the ride.
        /// </summary>
        public bool TryMountThemeParkRideOwner(ThemeParkRideOwner owner, System.Numerics.Vector3 worldPosition)
        {
            if (LanClientActive || !ValidThemeParkRideOwner(owner) || owner.Peer == LocalThemeParkRidePeer && !IsLocalPlayerActive(owner.Local) || !FiniteRideVector(worldPosition) || !ThemeParkRideAtStation || ThemeParkRideSeatForOwner(owner) >= 0 || !ClearThemeParkRideBoarding(worldPosition)) return false;
            int seat = Array.IndexOf(_themeParkRideSeats, default(ThemeParkRideOwner)); if (seat < 0) return false;
            _themeParkRideSeats[seat] = owner;
            if (owner.Peer == LocalThemeParkRidePeer) { _themeParkRideCameraAttached[owner.Local - 1] = false; SyncThemeParkRider(owner.Local); }
            return true;
        }
        private bool SafeThemeParkRideExit(System.Numerics.Vector3 feet) => FiniteRideVector(feet) && IsSafeStandingPosition(feet);
        /// <summary>
        /// Search order: this seat's exit, then the other seats' exits in turn ((seat+1)%4 onward).
        /// On the expanded track it then scans the boarding box (x −5..5, z 12..17) at height 1.3,
        /// snapping each cell. Otherwise it scans square rings around local (7, ·, −12), the
        /// boarding point, nearest ring first, trying heights 4 down to 1. The point is built as
        /// (z, height, x), so the loop named z sweeps local X.
        /// </summary>
        private bool TryFindThemeParkRideExit(int seat, out System.Numerics.Vector3 exit)
        {
            exit = GetThemeParkRideExitPosition(seat);
            if (SafeThemeParkRideExit(exit)) return true;
            for (int offset = 1; offset < 4; offset++) { var alternate = GetThemeParkRideExitPosition((seat + offset) % 4); if (SafeThemeParkRideExit(alternate)) { exit = alternate; return true; } }
            if (ExpandedPartsCoaster)
            { for (int z = 12; z <= 17; z++) for (int x = -5; x <= 5; x++) { var c = ThemeParkRidePoint(new(x, 1.3f, z)); if (TrySupportedPartExit(c, .4f, .25f, out c) && SafeThemeParkRideExit(c)) { exit = c; return true; } } return false; }
            for (int ring = 0; ring <= 7; ring++) for (int z = 5; z <= 12; z++) for (int x = -14; x <= -7; x++) if (Math.Max(Math.Abs(z - 7), Math.Abs(x + 12)) == ring) for (int height = 4; height >= 1; height--) { var c = ThemeParkRidePoint(new(z, height, x)); if ((World.PartWorld == null || TrySupportedPartExit(c, .25f, .25f, out c)) && SafeThemeParkRideExit(c)) { exit = c; return true; } }
            return false;
        }
        /// <summary>
        /// Fails without change when called on a LAN client, for an unseated owner, away from the
        /// station, or with no safe exit. The seat is cleared only on success. A local rider is
        /// also moved to the exit.
        /// </summary>
        public bool TryExitThemeParkRideOwner(ThemeParkRideOwner owner, out System.Numerics.Vector3 safeExit)
        { safeExit = default; int seat = ThemeParkRideSeatForOwner(owner); if (LanClientActive || seat < 0 || !ThemeParkRideAtStation || !TryFindThemeParkRideExit(seat, out var exit)) return false; _themeParkRideSeats[seat] = default; safeExit = exit; if (owner.Peer == LocalThemeParkRidePeer) RestoreThemeParkRideExit(owner.Local, exit); return true; }
        /// <summary>
        /// Frees the seat with no station or exit checks and clears a local rider's camera flag,
        /// but leaves the player where they are.
        /// </summary>
        public void ForceReleaseThemeParkRideOwner(ThemeParkRideOwner owner)
        { int seat = ThemeParkRideSeatForOwner(owner); if (seat >= 0) _themeParkRideSeats[seat] = default; if (owner.Peer == LocalThemeParkRidePeer && owner.Local is >= 1 and <= 4) _themeParkRideCameraAttached[owner.Local - 1] = false; }
        /// <summary>
        /// Drops the seated pose, stands the player at the exit with zero velocity and every
        /// movement mode cleared, then rebuilds an upright camera from the player's eye and stores
        /// it back.
        /// </summary>
        private void RestoreThemeParkRideExit(int local, System.Numerics.Vector3 exit)
        {
            var player = LocalPlayer(local); player.ClearSeatedPose(); player.Position = exit; player.Velocity = System.Numerics.Vector3.Zero; player.OnGround = true; player.Gliding = player.Swimming = player.Flying = player.Crouching = false; _themeParkRideCameraAttached[local - 1] = false;
            var camera = LocalCamera(local); camera.Eye = player.Eye; camera.Roll = 0; camera.UseExplicitBasis = false; WriteThemeParkRideCamera(local, camera);
        }
        /// <summary>
        /// When this local holds the UI slot and is above 1, the main Camera also gets the camera.
        /// Local 1's camera goes to _primaryUiCamera while another slot holds the UI, else to
        /// Camera; locals 2–4 go to Camera2..Camera4.
        /// </summary>
        private void WriteThemeParkRideCamera(int local, Camera camera)
        { if (_localUiSlot == local && local > 1) Camera = camera; switch (local) { case 1: if (_localUiSlot > 1) _primaryUiCamera = camera; else Camera = camera; break; case 2: Camera2 = camera; break; case 3: Camera3 = camera; break; case 4: Camera4 = camera; break; } }
        /// <summary>
        /// Shows the boundary hint at most once per 6000 ms of TickCount64. The message depends on
        /// whether the chart's body is Mars.
        /// </summary>
        private void SurfaceChartVehicleBoundary(PlanetarySurfaceChart chart)
        {
            long now = System.Environment.TickCount64;
            if (_surfaceChartVehicleHintShown && now - _surfaceChartVehicleHintAt < 6000)
            {
                return;
            }
            _surfaceChartVehicleHintShown = true;
            _surfaceChartVehicleHintAt = now;
            LastCraft = ((chart.Body == SpaceBody.Mars) ? "Dit voertuig blijft bij je Marsbasis. Met de raket kun je verder reizen." : "Dit voertuig blijft bij je maanbasis. Met de raket kun je verder reizen.");
        }
        /// <summary>
        /// False when there is no world or no chart covers X/Z; callers treat that as no limit.
        /// </summary>
        private bool TryVehicleSurfaceChart(System.Numerics.Vector3 position, out PlanetarySurfaceChart chart)
        {
            chart = default(PlanetarySurfaceChart);
            return World != null && World.TryGetSurfaceChart(position.X, position.Z, out chart);
        }
        /// <summary>
        /// The vehicle's rotated bounds must lie inside the chart's X/Z range. Unless height is
        /// false, they must also span from Y 0 up to below World.Height.
        /// </summary>
        private bool SurfaceChartVehicleFits(PlanetarySurfaceChart chart, System.Numerics.Vector3 position, float yaw, FlyingHull hull, bool height = true)
        {
            System.ValueTuple<System.Numerics.Vector3, System.Numerics.Vector3> bounds = PartVehicleBounds(position, yaw, hull);
            if (bounds.Item1.X >= chart.MinX && bounds.Item2.X <= chart.MaxX && bounds.Item1.Z >= chart.MinZ && bounds.Item2.Z <= chart.MaxZ && (!height || (bounds.Item1.Y >= 0f && bounds.Item2.Y < (float)World.Height)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tests a 0.6-wide, 1.8-tall standing box on the feet against the chart of the vehicle's
        /// position.
        /// </summary>
        private bool SurfaceChartExitFits(System.Numerics.Vector3 vehicle, System.Numerics.Vector3 feet)
        {
            PlanetarySurfaceChart chart;
            if (!TryVehicleSurfaceChart(vehicle, out chart))
            {
                return true;
            }
            float margin = 0.3f;
            System.Numerics.Vector3 min = feet - new System.Numerics.Vector3(margin, 0f, margin);
            float height = 1.8f;
            System.Numerics.Vector3 max = feet + new System.Numerics.Vector3(margin, height, margin);
            return chart.Contains(min, max, World.Height);
        }
        /// <summary>
        /// Clips the requested area to the chart, whose maxima are treated as exclusive (hence −1).
        /// It skips an empty result, and otherwise clamps to 0..16383 before loading.
        /// </summary>
        private void EnsureVehicleSearchArea(System.Numerics.Vector3 anchor, int minX, int minZ, int maxX, int maxZ)
        {
            if (TryVehicleSurfaceChart(anchor, out var chart))
            {
                minX = Math.Max(minX, chart.MinX);
                minZ = Math.Max(minZ, chart.MinZ);
                maxX = Math.Min(maxX, chart.MaxX - 1);
                maxZ = Math.Min(maxZ, chart.MaxZ - 1);
            }
            if (minX <= maxX && minZ <= maxZ)
            {
                World.EnsureArea(Math.Max(0, minX), Math.Max(0, minZ), Math.Min(16383, maxX), Math.Min(16383, maxZ));
            }
        }
        private bool SurfaceChartSearchCellFits(System.Numerics.Vector3 anchor, int x, int z)
        {
            PlanetarySurfaceChart chart;
            if (!TryVehicleSurfaceChart(anchor, out chart))
            {
                return true;
            }
            return chart.Contains(x, z);
        }
        /// <summary>
        /// Builds a hull from the boat's deck profile widened by 0.04, a 0.3 value in the Parts
        /// edition or 0.5 − 0.085·scale otherwise (0.415 at scale 1), and the clearance top plus 1
        /// taken relative to position.Y.
        /// </summary>
        private bool SurfaceChartBoatFits(PlanetarySurfaceChart chart, System.Numerics.Vector3 position, float yaw, int kind)
        {
            float scale = BoatKindScale(kind);
            System.ValueTuple<float, float, float> profile = BoatDeckProfile(kind);
            FlyingHull hull = new FlyingHull(profile.Item1 + 0.04f, -profile.Item2 - 0.04f, profile.Item2 + 0.04f, (Edition == WorldEdition.Parts) ? 0.3f : (0.5f - 0.085f * scale), BoatClearanceTopY(position, kind) + 1f - position.Y);
            return SurfaceChartVehicleFits(chart, position, yaw, hull);
        }
        /// <summary>
        /// Sweeps one box around both endpoints, padded 2.25 sideways, 0.2 below and 2 above.
        /// Leaving the chart shows the hint and blocks the move.
        /// </summary>
        private bool SurfaceChartTrainMoveClear(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
        {
            PlanetarySurfaceChart chart;
            if (!TryVehicleSurfaceChart(from, out chart))
            {
                return true;
            }
            float radius = 2.25f;
            System.Numerics.Vector3 min = System.Numerics.Vector3.Min(from, to) - new System.Numerics.Vector3(radius, 0.2f, radius);
            System.Numerics.Vector3 max = System.Numerics.Vector3.Max(from, to) + new System.Numerics.Vector3(radius, 2f, radius);
            if (chart.Contains(min, max, World.Height))
            {
                return true;
            }
            SurfaceChartVehicleBoundary(chart);
            return false;
        }
        /// <summary>
        /// Validates the building index, the traffic vehicle table keyed by the building's model,
        /// and the vehicle index, then boards as local 1.
        /// </summary>
        public bool DebugBoardTownVehicle(int building, int vehicle)
        {
            BrickRealTownPlan.Building[] buildings = BrickRealTownPlan.Buildings;
            if (World.PartWorld == null || building < 0 || building >= buildings.Length || World.RealTownTrafficVehicles is not System.Collections.Generic.IReadOnlyDictionary<string, World.RealTownVehicle[]> vehicles || !vehicles.TryGetValue(buildings[building].Model, out var models) || vehicle < 0 || vehicle >= models.Length)
            {
                return false;
            }
            return BoardTownVehicle(1, building, vehicle, World.RealTownVehicleName(building, models[vehicle]));
        }
        /// <summary>
        /// Places the driven vehicle for local 1 and attaches the follow view only when placement
        /// succeeds.
        /// </summary>
        public bool DebugPlaceTownVehicle(System.Numerics.Vector3 bottom, float yaw)
        {
            if (!World.DebugPlaceDrivenVehicle(1, bottom, yaw))
            {
                return false;
            }
            FollowTownVehicle(1);
            return true;
        }
        /// <summary>
        /// Installed as the world's kinematic part overlap callback; only the Parts edition reports
        /// hits. The box is first rejected if it lies over 30 units from the site in X or Z. Each
        /// car is skipped when the box is over 3 units above or below it, or its centre is over 6
        /// units away (36 squared). Surviving cars are tested piece by piece in the car frame, with
        /// separate layouts for the expanded and single-cart designs.
        /// </summary>
        private bool OverlapsThemeParkRideCar(System.Numerics.Vector3 min, System.Numerics.Vector3 max)
        {
            if (Edition == WorldEdition.Parts)
            {
                System.Nullable<WorldAttractionSite> site = _themeParkRideSite;
                if (!(!site.HasValue || max.X < site.Value.X - 30f || min.X > site.Value.X + 30f || max.Z < site.Value.Z - 30f || min.Z > site.Value.Z + 30f))
                {
                    for (int car = 0; car < ThemeParkRideCarCount; car++)
                    {
                        ThemeParkRidePose(out var position, out var forward, car);
                        System.Numerics.Vector3 right = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(forward.Z, 0f, 0f - forward.X));
                        System.Numerics.Vector3 up = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(forward, right));
                        if (max.Y < position.Y - 3f || min.Y > position.Y + 3f || System.Numerics.Vector3.DistanceSquared((min + max) * 0.5f, position) > 36f)
                        {
                            continue;
                        }
                        if (ExpandedPartsCoaster)
                        {
                            if (ThemeParkRidePartOverlaps("3020", new System.Numerics.Vector3(0f, 0f, -0.5f), false, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3020", new System.Numerics.Vector3(0f, 0f, 0.5f), false, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3004", new System.Numerics.Vector3(0f, 0.2f, 0.8f), false, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3710", new System.Numerics.Vector3(0f, 1.25f, 0.65f), false, min, max, position, forward, right, up))
                            {
                                return true;
                            }
                            for (int side = -1; side <= 1; side += 2)
                            {
                                if (ThemeParkRidePartOverlaps("3004", new System.Numerics.Vector3(side * 0.8f, 0.2f, 0f), true, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3022", new System.Numerics.Vector3(side * 0.5f, 0.6f, 0f), false, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3004", new System.Numerics.Vector3(side * 0.5f, 0.8f, -0.65f), false, min, max, position, forward, right, up))
                                {
                                    return true;
                                }
                            }
                            continue;
                        }
                        if (ThemeParkRidePartOverlaps("3020", new System.Numerics.Vector3(-0.5f, 0f, 0f), true, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3020", new System.Numerics.Vector3(0.5f, 0f, 0f), true, min, max, position, forward, right, up))
                        {
                            return true;
                        }
                        for (int side = -1; side <= 1; side += 2)
                        {
                            for (int row = -1; row <= 1; row += 2)
                            {
                                if (ThemeParkRidePartOverlaps("3022", new System.Numerics.Vector3(side * 0.5f, 0.6f, row * 0.6f), false, min, max, position, forward, right, up) || ThemeParkRidePartOverlaps("3004", new System.Numerics.Vector3(side * 0.5f, 0.8f, row * 0.6f - 0.25f), false, min, max, position, forward, right, up))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Separating axis test between an axis-aligned box (min, max) and an oriented box given by
        /// centre, half extents and unit axes x, y, z. It tries the three world axes, the three box
        /// axes, then the nine cross products. Near-zero cross products from parallel axes are
        /// skipped as non-separating. Returns true only when no axis separates.
        /// </summary>
        private static bool CoasterBoxOverlaps(System.Numerics.Vector3 min, System.Numerics.Vector3 max, System.Numerics.Vector3 center, System.Numerics.Vector3 half, System.Numerics.Vector3 x, System.Numerics.Vector3 y, System.Numerics.Vector3 z)
        {
            System.Numerics.Vector3 extent = (max - min) * 0.5f;
            System.Numerics.Vector3 delta = (min + max) * 0.5f - center;
            bool Separate(System.Numerics.Vector3 axis)
            {
                if (axis.LengthSquared() < 1E-10f)
                {
                    return false;
                }
                // candidate is the aligned box's projected half-length on the axis, and radius is
                // the oriented box's. A gap of at least their sum, less 5e-5, counts as separated,
                // so touching faces do not overlap.
                float candidate = extent.X * MathF.Abs(axis.X) + extent.Y * MathF.Abs(axis.Y) + extent.Z * MathF.Abs(axis.Z);
                float radius = half.X * MathF.Abs(System.Numerics.Vector3.Dot(x, axis)) + half.Y * MathF.Abs(System.Numerics.Vector3.Dot(y, axis)) + half.Z * MathF.Abs(System.Numerics.Vector3.Dot(z, axis));
                return MathF.Abs(System.Numerics.Vector3.Dot(delta, axis)) >= candidate + radius - 5E-05f;
            }
            if (Separate(System.Numerics.Vector3.UnitX) || Separate(System.Numerics.Vector3.UnitY) || Separate(System.Numerics.Vector3.UnitZ) || Separate(x) || Separate(y) || Separate(z))
            {
                return false;
            }
            // Overlap is reported only if none of the nine edge-cross axes separates.
            if (!Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitX, x)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitX, y)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitX, z)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, x)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, y)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, z)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitZ, x)) && !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitZ, y)))
            {
                return !Separate(System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitZ, z));
            }
            return false;
        }
    }
}
