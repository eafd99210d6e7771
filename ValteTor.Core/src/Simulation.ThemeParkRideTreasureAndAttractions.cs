/*
 * Runs a coaster ride that local players board together, along with several smaller features. On
 * the host, UpdateThemeParkRide advances the train along the track and pauses it at the station
 * between laps. On every machine it keeps seated riders pinned to their seats, and their cameras
 * follow the seats as held offsets. Ride state goes to save lines through
 * Write/Begin/Read/FinishThemeParkRideLoad, and to LAN clients through CaptureThemeParkRideState
 * and TryApplyThemeParkRideState. The rest covers Base64 town story save lines, album treasure
 * pickup and its on-screen text, walking head bob, spawning swimmers near players, and a cache of
 * built attraction shapes with their definitions.
 */
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>One step of the simulation, driven by terrain, gravity, flight and the blocky avatar.</summary>
public sealed partial class Simulation
{
    /// <summary>
    /// Pins a seated local player (1-based, so arrays use local - 1) to the seat: pose, position,
    /// zero velocity and ground state are rewritten on every call. The camera is aimed at the seat
    /// only once, while the attached flag is false. After that, the recorded yaw and pitch are the
    /// baseline that SetThemeParkRideCamera measures seat changes against, so the player's own look
    /// offset survives.
    /// </summary>
    private void SyncThemeParkRider(int local)
    {
        int seat = ThemeParkRideSeatForLocal(local);
        // A negative seat means this player is not riding, and nothing is touched.
        if (seat < 0) return;
        var player = LocalPlayer(local);
        player.ClearSeatedPose();
        player.Position = GetThemeParkRideSeatPosition(seat);
        player.Velocity = Vector3.Zero;
        player.Swimming = player.Crouching = player.Gliding = player.Flying = false;
        player.OnGround = true;
        // The flag is cleared when the player's seat index changes in TryApplyThemeParkRideState
        // (and by BeginThemeParkRideLoad), so the next sync re-aims at the new seat.
        if (!_themeParkRideCameraAttached[local - 1])
        {
            var camera = LocalCamera(local);
            camera.Yaw = GetThemeParkRideSeatYaw(seat);
            camera.Pitch = GetThemeParkRideSeatPitch(seat);
            camera.Roll = 0f;
            camera.UseExplicitBasis = false;
            WriteThemeParkRideCamera(local, camera);
            _themeParkRideCameraYaw[local - 1] = camera.Yaw;
            _themeParkRideCameraPitch[local - 1] = camera.Pitch;
            _themeParkRideCameraAttached[local - 1] = true;
        }
    }

    /// <summary>Apply cockpit/rear view as a held offset, so mouse look is preserved.</summary>
    public void SetThemeParkRideCamera(int local)
        => SetThemeParkRideCamera(local, ThemeParkRideCockpitForLocal(local));

    /// <summary>
    /// Moves the camera by how much the seat's target angles changed since the last call, instead
    /// of setting them outright, so mouse look is kept as an offset. The rear view uses a fixed
    /// target pitch of -0.35 instead of the seat pitch.
    /// </summary>
    public void SetThemeParkRideCamera(int local, bool cockpit)
    {
        if (!IsThemeParkRider(local)) return;
        // Syncing first makes sure the stored baseline exists before the delta is taken.
        SyncThemeParkRider(local);
        var camera = LocalCamera(local);
        int seat = ThemeParkRideSeatForLocal(local);
        float targetYaw = GetThemeParkRideSeatYaw(seat), targetPitch = cockpit ? GetThemeParkRideSeatPitch(seat) : -0.35f;
        // The yaw change is wrapped into (-π, π] with atan2(sin, cos). Example: baseline 3.1 and
        // target -3.1 give a raw difference of -6.2, which wraps to about 0.083, so the view turns
        // slightly rather than almost a full circle.
        camera.Yaw += MathF.Atan2(MathF.Sin(targetYaw - _themeParkRideCameraYaw[local - 1]), MathF.Cos(targetYaw - _themeParkRideCameraYaw[local - 1]));
        // Pitch is the old pitch plus the target change, clamped to ±1.5 radians.
        camera.Pitch = Math.Clamp(camera.Pitch + targetPitch - _themeParkRideCameraPitch[local - 1], -1.5f, 1.5f);
        camera.Roll = 0f;
        camera.UseExplicitBasis = false;
        _themeParkRideCameraYaw[local - 1] = targetYaw;
        _themeParkRideCameraPitch[local - 1] = targetPitch;
        ThemeParkRideSeatFrame(seat, out var origin, out _, out _, out var forward);
        // The cockpit eye sits 1.3 units ahead of the seat along the seat's forward axis. The rear
        // view wants a point 6 units behind the seat frame origin along the camera's flat forward
        // and 3 units up. CameraCollision.Resolve is given the world, the cockpit eye and that
        // desired point.
        Vector3 cockpitEye = GetThemeParkRideSeatPosition(seat) + forward * 1.3f;
        Vector3 desired = cockpit ? cockpitEye : origin - camera.FlatForward * 6f + Vector3.UnitY * 3f;
        camera.Eye = CameraCollision.Resolve(World, cockpitEye, desired);
        WriteThemeParkRideCamera(local, camera);
    }

    /// <summary>Advance the server-authoritative carousel: dwell, trip, dwell, repeat.</summary>
    public void UpdateThemeParkRide(float seconds)
    {
        // Elapsed time must be finite and between 0 and 0.25 seconds; anything else throws.
        if (!float.IsFinite(seconds) || seconds < 0f || seconds > .25f) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!EnsureThemeParkRideSite()) return;
        // Only the host moves the train. LAN clients get distance, dwell and laps from
        // TryApplyThemeParkRideState and only re-pin riders below.
        if (!LanClientActive)
        {
            double remaining = seconds;
            // Splits the elapsed time between station dwell and travel at 7.5 units per second.
            // Example: dwell 0.1 and seconds 0.25 use up the dwell, leaving 0.15 s, which moves
            // the train 1.125 units.
            while (remaining > 0)
            {
                if (_themeParkRideDwell > 0)
                {
                    double stop = Math.Min(remaining, _themeParkRideDwell);
                    _themeParkRideDwell -= stop;
                    remaining -= stop;
                    // If the dwell used up all the time, the train does not move this frame.
                    if (remaining <= 0) break;
                }
                // The travel time is capped at the time left to reach the end of the track, so one
                // pass never overshoots the station.
                double step = Math.Min(remaining, (ThemeParkRideTrackLength - _themeParkRideDistance) / 7.5);
                _themeParkRideDistance += step * 7.5;
                remaining -= step;
                // The 1e-9 tolerance ends the lap even when floating error leaves the distance
                // just short of the track length. The train then returns to 0 and waits 8 seconds,
                // which the next loop pass consumes.
                if (_themeParkRideDistance >= ThemeParkRideTrackLength - 1e-9)
                {
                    _themeParkRideDistance = 0;
                    _themeParkRideDwell = 8;
                    // The increment saturates at int.MaxValue instead of overflowing.
                    _themeParkRideLaps = Math.Min(int.MaxValue - 1, _themeParkRideLaps) + 1;
                }
            }
            // Local players who are no longer active are forced out of any seat they own.
            for (int local = 1; local <= 4; local++)
                if (!IsLocalPlayerActive(local)) ForceReleaseThemeParkRideOwner(new(LocalThemeParkRidePeer, local));
        }
        // This runs on host and client alike, so seated players follow the current train position.
        for (int local = 1; local <= 4; local++) if (IsThemeParkRider(local)) SyncThemeParkRider(local);
    }

    /// <summary>Handle a themepark seat safely around pause and camera changes.</summary>
    public bool HandleThemeParkRideFrame(int local, in FrameInput input, float seconds)
    {
        // Returns true when this frame's input was used by the ride. Out-of-range or inactive
        // slots are never handled.
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local)) return false;
        bool mounted = IsThemeParkRider(local);
        // The toggled view takes effect in the SetThemeParkRideCamera call below.
        if (mounted && input.CycleCameraView) _themeParkRideCockpit[local - 1] = !_themeParkRideCockpit[local - 1];
        if (input.MountToggle)
        {
            if (mounted || CanMountThemeParkRide(local))
            {
                bool applied;
                // On a LAN client, mounting and exiting become a queued request to the host, and
                // "applied" means the request was queued.
                if (LanClientActive) applied = QueueThemeParkRideMountRequest(local);
                else if (mounted)
                {
                    // An exit attempt counts as handled even when refused. A refused exit only
                    // sets the message telling the rider to stay seated until the train stands in
                    // the station.
                    applied = true;
                    if (!TryExitThemeParkRideOwner(new(LocalThemeParkRidePeer, local), out _))
                        LastCraft = "🎢 Blijf zitten: X uitstappen wanneer de achtbaan stilstaat in het station.";
                }
                else applied = TryMountThemeParkRide(local);
                if (applied)
                {
                    if (IsThemeParkRider(local)) SetThemeParkRideCamera(local);
                    return true;
                }
            }
        }
        // Reached when mounting was not possible or not applied. Near the boarding spot, the key
        // press is still consumed and a message explains whether the seats are full or blocked, or
        // whether the train is away.
        if (input.MountToggle && !mounted && NearThemeParkRideBoarding(LocalPlayer(local).Position))
        {
            LastCraft = ThemeParkRideAtStation
                ? "🎢 Alle vier zitplaatsen zijn bezet of de instap is geblokkeerd."
                : "🎢 Wacht op het perron: de trein stopt hier iedere ronde. Druk dan X om in te stappen.";
            return true;
        }
        if (!mounted) return false;

        SetThemeParkRideCamera(local);
        return true;
    }

    /// <summary>Prompt shown when this player is nearby or aboard.</summary>
    public string ThemeParkRideHint(int local)
    {
        // Riders get their hint before the site and range checks below. Null means no hint is
        // shown.
        string key = SplitControls.InteractKeyFor(local);
        string look = local == 1 ? "C camera · muis rondkijken" : "eigen camera volgt de achtbaan";
        if (IsThemeParkRider(local))
        {
            if (!ThemeParkRideAtStation) return $"🎢 Samen in de achtbaan · {look} · {key} uitstappen bij de volgende stationstop";
            // The dwell is rounded up, so 3.2 seconds left shows as 4s.
            return $"🎢 Station · vertrek over {Math.Ceiling(ThemeParkRideDwellRemaining)}s · {key} uitstappen · {look}";
        }
        if (!EnsureThemeParkRideSite() || local is < 1 or > 4) return null;
        if (!NearThemeParkRideBoarding(LocalPlayer(local).Position))
        {
            var site = _themeParkRideSite!.Value;
            Vector3 p = LocalPlayer(local).Position;
            // Away from the boarding spot, directions are only given in the Parts edition and
            // within a 28-unit square around the site.
            if (Edition != WorldEdition.Parts || Math.Abs(p.X - site.X) > 28f || Math.Abs(p.Z - site.Z) > 28f) return null;
            return ExpandedPartsCoaster
                ? "🎢 Loop om de rode knop naar het lage perron onder het rode dak · X instappen bij stilstand"
                : "🎢 Loop rechts langs de witte palen, dan tussen de grijze steunen naar de witte trap · boven op het perron: X instappen bij stilstand";
        }
        if (!ThemeParkRideAtStation) return "🎢 Wacht op het perron: de achtbaan stopt hier iedere ronde.";
        // A default owner marks an empty seat, so any empty seat brings up the boarding prompt.
        if (Array.IndexOf(_themeParkRideSeats, default) >= 0)
            return $"🎢 {key} instappen · {(ExpandedPartsCoaster ? "2 wagentjes · " : "")}4 zitplaatsen · de achtbaan vertrekt vanzelf";
        return "🎢 Alle 4 stoelen zijn bezet · wacht op de volgende stationstop";
    }

    /// <summary>Compatibility name older couch/build code can call.</summary>
    public string HintForThemeParkRide(int local) => ThemeParkRideHint(local);

    /// <summary>Only parked seated riders resume where they sat; older/in-transit saves replay from the portal.</summary>
    public Vector3 ThemeParkRideSavePosition => ThemeParkRideSeatForLocal(1) is var seat && seat >= 0 ? ThemeParkRideSafeResumePosition(seat) : LocalPlayer(1).Position;

    /// <summary>
    /// Fallback order: an exit near the seat, then the site position if it is a safe exit, then a
    /// safe build exit searched within 22 of the site, and finally the generator's spawn.
    /// </summary>
    private Vector3 ThemeParkRideSafeResumePosition(int seat)
    {
        if (TryFindThemeParkRideExit(seat, out var exit)) return exit;
        var site = _themeParkRideSite!.Value;
        if (SafeThemeParkRideExit(site.Position)) return site.Position;
        return TryFindSafeBuildExit(site.Position, (int)MathF.Floor(site.X), (int)MathF.Floor(site.Z), 22, out var outside) ? outside : Gen.Spawn();
    }

    internal void WriteThemeParkRideLines(List<string> lines)
    {
        if (!EnsureThemeParkRideSite()) return;
        int seats = 0;
        // Occupancy is packed as a 4-bit mask with local n in bit n - 1. Example: riders 1 and 3
        // give 0b0101 = 5.
        for (int local = 1; local <= 4; local++) if (IsThemeParkRider(local)) seats |= 1 << (local - 1);
        // The R format round-trips the doubles, and the invariant culture keeps the decimal point
        // stable for ReadThemeParkRideLine.
        lines.Add(FormattableString.Invariant($"themeParkRide={_themeParkRideDistance:R}|{_themeParkRideDwell:R}|{_themeParkRideLaps}|{seats}"));
    }

    internal void BeginThemeParkRideLoad()
    {
        // Clears all ride state before a load. Cockpit view is the default for every player.
        _themeParkRideSite = null; _themeParkRideSiteVersion = -1;
        _themeParkRideDistance = _themeParkRideDwell = 0; _themeParkRideLaps = 0;
        _pendingThemeParkRideLoad = null; Array.Clear(_themeParkRideSeats);
        Array.Clear(_themeParkRideCameraAttached);
        Array.Fill(_themeParkRideCockpit, true);
    }

    /// <summary>
    /// Claims every themeparkride key, even when its value is rejected. Only the first value that
    /// passes validation is kept, and later lines are then ignored.
    /// </summary>
    internal bool ReadThemeParkRideLine(string key, string value)
    {
        if (key != "themeparkride") return false;
        if (value == null || value.Length > 160 || _pendingThemeParkRideLoad != null) return true;
        var parts = value.Split('|');
        var culture = CultureInfo.InvariantCulture;
        // The checks match the runtime rules: four fields, distance within [0, track length),
        // dwell in [0, 8], dwell only while the train sits at distance 0, and a seat mask of 0 to
        // 15.
        if (parts.Length == 4
            && double.TryParse(parts[0], NumberStyles.Float, culture, out double distance)
            && double.TryParse(parts[1], NumberStyles.Float, culture, out double dwell)
            && int.TryParse(parts[2], NumberStyles.Integer, culture, out int laps)
            && int.TryParse(parts[3], NumberStyles.Integer, culture, out int seats)
            && double.IsFinite(distance) && double.IsFinite(dwell)
            && distance >= 0 && distance < ThemeParkRideTrackLength && dwell is >= 0 and <= 8
            && (dwell == 0 || distance == 0) && laps >= 0 && seats is >= 0 and <= 15)
            _pendingThemeParkRideLoad = (distance, dwell, laps, seats);
        return true;
    }

    /// <summary>
    /// Riders saved as seated are not seated again. Each player whose bit is set is placed at the
    /// safe resume point of seat local - 1, and the seats are then cleared, so nobody loads seated.
    /// </summary>
    internal void FinishThemeParkRideLoad()
    {
        // Without a ride site, any pending value is dropped.
        if (!EnsureThemeParkRideSite()) { _pendingThemeParkRideLoad = null; return; }
        if (_pendingThemeParkRideLoad is { } load)
        {
            _themeParkRideDistance = load.Item1; _themeParkRideDwell = load.Item2; _themeParkRideLaps = load.Item3;
            for (int local = 1; local <= 4; local++) if ((load.Item4 & (1 << (local - 1))) != 0)
            {
                RestoreThemeParkRideExit(local, ThemeParkRideSafeResumePosition(local - 1));
                // The planetary call is skipped when Planetary is null.
                Planetary?.AdoptCompatibilityAction(local);
            }
        }
        _pendingThemeParkRideLoad = null; Array.Clear(_themeParkRideSeats);
    }


    /// <summary>Capture the shared carousel/rider actions for a multiplayer snapshot.</summary>
    public ThemeParkRideState CaptureThemeParkRideState()
    {
        // Without a site, the snapshot is all zeros with four empty owners, which
        // TryApplyThemeParkRideState accepts for a site-less client.
        if (!EnsureThemeParkRideSite())
            return new(0, 0, 0, new ThemeParkRideOwner[4]);
        return new(_themeParkRideDistance,
            _themeParkRideDwell,
            _themeParkRideLaps,
            (ThemeParkRideOwner[])_themeParkRideSeats.Clone());
    }

    /// <summary>Apply a validated host actor-state at this client's deterministic station.</summary>
    public bool TryApplyThemeParkRideState(ThemeParkRideState state)
    {
        // Only LAN clients apply host state. The bounds match the save loader: finite values,
        // distance inside the track, dwell in [0, 8] and only at distance 0, laps not negative,
        // exactly four seats.
        if (!LanClientActive || state is null || state.Seats?.Length != 4
            || !double.IsFinite(state.Distance) || !double.IsFinite(state.DwellRemaining)
            || state.Distance < 0 || state.Distance >= ThemeParkRideTrackLength
            || state.DwellRemaining < 0 || state.DwellRemaining > 8
            || state.Laps < 0 || (state.DwellRemaining > 0 && state.Distance != 0)) return false;
        var assigned = new HashSet<ThemeParkRideOwner>();
        // Every non-empty owner must be valid and appear at most once; a duplicate rejects the
        // whole state.
        foreach (var seat in state.Seats) if (seat != default && (!ValidThemeParkRideOwner(seat) || !assigned.Add(seat))) return false;
        // A client without its own site accepts only the empty zero state.
        if (!EnsureThemeParkRideSite()) { if (state.Distance != 0 || state.DwellRemaining != 0 || state.Laps != 0 || assigned.Count > 0) return false; }
        var seats = (ThemeParkRideOwner[])state.Seats.Clone();
        _themeParkRideDistance = state.Distance; _themeParkRideDwell = state.DwellRemaining; _themeParkRideLaps = state.Laps;
        // A local player whose seat index differs between the old and new arrays (mounting,
        // leaving or swapping) has the camera detached, so the following sync re-aims at the new
        // seat. This comparison needs the old seats, so the copy comes after it.
        for (int local = 1; local <= 4; local++)
            if (Array.IndexOf(_themeParkRideSeats, new ThemeParkRideOwner(LocalThemeParkRidePeer, local)) !=
                Array.IndexOf(seats, new ThemeParkRideOwner(LocalThemeParkRidePeer, local)))
                _themeParkRideCameraAttached[local - 1] = false;
        Array.Copy(seats, _themeParkRideSeats, 4);
        for (int local = 1; local <= 4; local++) if (IsThemeParkRider(local)) SyncThemeParkRider(local);
        return true;
    }


    private void BeginTownStoryLoad() => _pendingTownStories = null;
    private void WriteTownStoryLines(List<string> lines)
    {
        // Town stories are only saved in the Parts edition, with real residents installed and this
        // world authoritative for them.
        if (Edition == WorldEdition.Parts && World.RealTownResidentsInstalled && World.TownStoriesAuthoritative)
            lines.Add("townStories=" + Convert.ToBase64String(World.CaptureTownStorySave()));
    }
    private bool ReadTownStoryLine(string key, string value)
    {
        if (key != "townstories") return false;
        // A second line or an oversized value throws, unlike the lenient ride loader. The cap is
        // the Base64 length of 4 MiB: (4194304 + 2) / 3 * 4 = 5592408 characters.
        if (_pendingTownStories != null || value == null || value.Length > (4 * 1024 * 1024 + 2) / 3 * 4)
            throw new InvalidDataException("Invalid/duplicate town stories save");
        // A Base64 decode error is rethrown as InvalidDataException so load failures share one
        // exception type.
        try { _pendingTownStories = Convert.FromBase64String(value); }
        catch (FormatException ex) { throw new InvalidDataException("Invalid town stories encoding", ex); }
        return true;
    }
    internal bool TownStoriesPending => _pendingTownStories != null;
    /// <summary>
    /// Applies the decoded bytes after the load. The pending buffer is cleared only after
    /// RestoreTownStorySave returns.
    /// </summary>
    internal void FinishTownStoryLoad()
    {
        if (_pendingTownStories == null) return;
        if (Edition != WorldEdition.Parts || !World.RealTownResidentsInstalled)
            throw new InvalidDataException("Town story source metadata is unavailable");
        World.RestoreTownStorySave(_pendingTownStories);
        _pendingTownStories = null;
    }
    public int LastTreasureReward { get; private set; }
    public bool LastTreasureWasAlbum { get; private set; }
    /// <summary>
    /// The banner shows while the glow is above zero and a treasure name is set.
    /// </summary>
    public bool TreasureFoundVisible => LastTreasureGlow > 0f && !string.IsNullOrEmpty(LastTreasure);
    public string TreasureFoundTitle => LastTreasure + " gevonden!";
    /// <summary>
    /// With three or more local players, the album is pointed to through the Esc menu rather than
    /// the K key.
    /// </summary>
    public string TreasureFoundInstruction => LastTreasureWasAlbum
        ? $"Album {TreasuresFound}/{TreasuresTotal} · +{LastTreasureReward} sterren · " + (LocalPlayers >= 3 ? "Esc → Schattenalbum" : "K bekijken")
        : $"Schatzoektocht klaar · +{LastTreasureReward} sterren";
    /// <summary>
    /// The followed index is range-checked before Treasures is indexed, and an already collected
    /// treasure is no longer a target.
    /// </summary>
    public bool HasAlbumTreasureTarget => WaypointFollowAlbumTreasure && Waypoint != null
        && WaypointFollowAlbumTreasureIndex >= 0 && WaypointFollowAlbumTreasureIndex < Treasures.Length
        && !TreasuresCollected.Contains(Treasures[WaypointFollowAlbumTreasureIndex].Id);
    public string AlbumTreasureTargetName => HasAlbumTreasureTarget ? Treasures[WaypointFollowAlbumTreasureIndex].Name : "";
    /// <summary>
    /// Distance from Player to the target, rounded to whole meters, or -1 without a target.
    /// </summary>
    public int AlbumTreasureTargetMeters => HasAlbumTreasureTarget
        ? (int)MathF.Round(Vector3.Distance(Player.Position, TreasureWorldPos(WaypointFollowAlbumTreasureIndex)))
        : -1;
    public string AlbumTreasureTargetInstruction => HasAlbumTreasureTarget ? TreasureGuidance(WaypointFollowAlbumTreasureIndex) : "";

    private void ShowTreasureFound(string name, int reward, bool album)
    {
        LastTreasure = name;
        LastTreasureReward = reward;
        LastTreasureWasAlbum = album;
        // Sets the glow to 8, which keeps TreasureFoundVisible true while it stays positive.
        LastTreasureGlow = 8f;
        LastCraft = TreasureFoundTitle + $" +{reward} ⭐";
    }

    private bool CollectAlbumTreasure(int index)
    {
        // The set insert doubles as the duplicate check: a treasure already collected returns
        // false with no reward.
        if (!TreasuresCollected.Add(Treasures[index].Id)) return false;
        TreasurePickups++;
        CollectionDirty = true;
        Stars += 2;
        ShowTreasureFound(Treasures[index].Emoji + " " + Treasures[index].Name, 2, true);
        SparkleBurst(TreasureWorldPos(index));
        // When the waypoint was following this treasure, it moves to the nearest uncollected one.
        // If none is left, the waypoint is cleared and following stops (index -1).
        if (WaypointFollowAlbumTreasure && WaypointFollowAlbumTreasureIndex == index)
        {
            int next = NearestUncollectedTreasureIndex();
            Waypoint = next >= 0 ? TreasureWorldPos(next) : null;
            WaypointFollowAlbumTreasure = next >= 0;
            WaypointFollowAlbumTreasureIndex = next;
            _waypointArmed = _waypointNearAnnounced = false;
        }
        // The achievement is granted once the collected count reaches the number of treasures.
        if (TreasuresCollected.Count >= Treasures.Length) GrantAchievement("alleschatten", "Alle schatten gevonden — schatzoeker!");
        return true;
    }

    private void CollectAlbumTreasureAtBrokenBlock(int x, int y, int z)
    {
        // While _treasurePos is null, blocks horizontally within 5 blocks of the spawn (squared
        // distance under 25) are ignored. Example: a block at +3, +3 gives a center offset of 3.5,
        // 3.5 and 24.5 < 25, so it is skipped.
        float dx = x + 0.5f - SpawnPos.X, dz = z + 0.5f - SpawnPos.Z;
        if (_treasurePos == null && dx * dx + dz * dz < 25f) return;
        for (int i = 0; i < Treasures.Length; i++)
        {
            if (TreasuresCollected.Contains(Treasures[i].Id)) continue;
            var t = TreasureWorldPos(i);
            // A treasure is collected when its floored world position is exactly the broken block.
            if ((int)MathF.Floor(t.X) == x && (int)MathF.Floor(t.Y) == y && (int)MathF.Floor(t.Z) == z) CollectAlbumTreasure(i);
        }
    }
    void ResetViewBob(int slot) { _viewBobAmount[slot] = 0f; _viewBobFeetKnown[slot] = false; }
    /// <summary>
    /// Any kind of vehicle or mounted planetary actor counts, and bob is turned off for it.
    /// </summary>
    bool ViewBobVehicle(int slot) => LocalVehicleIndex(slot) >= 0 || LegacyPlanetaryVehicle(slot) || Planetary?.Actor(slot).Mounted == true;

    /// <summary>Animate a calm, snappy Minecraft/LEGO-style head bob while walking.</summary>
    void UpdateViewBob(int slot, float dt)
    {
        // Slot 1 is always updated; slots 2 to 4 only while active.
        if (slot is < 1 or > 4 || slot > 1 && !IsLocalPlayerActive(slot)) return;
        UpdatePlayerLocomotion(slot, dt);
        var p = LocalPlayer(slot);
        Vector3 feet = p.Position;
        float step = 0f;
        // Only horizontal foot movement since the last frame counts. The first frame after a reset
        // has no previous position, so the step is 0.
        if (_viewBobFeetKnown[slot]) { var h = feet - _viewBobFeet[slot]; step = MathF.Sqrt(h.X * h.X + h.Z * h.Z); }
        // The foot position is stored before the vehicle check, so leaving a vehicle does not
        // produce one huge step.
        _viewBobFeet[slot] = feet; _viewBobFeetKnown[slot] = true;
        // Jumps over 2 units, such as teleports, and non-finite values count as standing still.
        if (!float.IsFinite(step) || step > 2f) step = 0f;
        float speed = dt > 0.0001f ? step / dt : 0f;
        if (ViewBobVehicle(slot)) { _viewBobAmount[slot] = 0f; return; }
        bool bobbing = HeadBobEnabled && !ReducedMotion && p.OnGround && !p.Flying && !p.Swimming
            && !p.Sitting && speed > .5f;
        // Intensity grows with speed: 4.5 units/s gives 1.0, and 9 units/s is capped at 1.25.
        float target = bobbing ? Math.Clamp(speed / 4.5f, 0f, 1.25f) : 0f;
        float rate = target > _viewBobAmount[slot] ? 5f : 7f;
        // Exponential easing that does not depend on frame rate, rising at rate 5 and falling
        // faster at 7. Example: at dt 0.1 while rising, about 39% of the gap closes.
        _viewBobAmount[slot] += (target - _viewBobAmount[slot]) * (1f - MathF.Exp(-rate * MathF.Max(0f, dt)));
        // Tiny leftovers snap to zero so ViewBob can return early.
        if (_viewBobAmount[slot] < .001f && target == 0f) _viewBobAmount[slot] = 0f;
        // The phase grows by π/2 per unit walked, so a full cycle takes 4 units. It is wrapped to
        // [0, 2π).
        if (bobbing) _viewBobPhase[slot] = (_viewBobPhase[slot] + step / 2f * MathF.PI) % (2 * MathF.PI);
    }

    /// <summary>Smoothed bob offset (vertical, lateral) applied to LocalPlayer's view.</summary>
    public (float vertical, float lateral) ViewBob(int slot = 1)
    {
        if (slot is < 1 or > 4) return default;
        float amount = _viewBobAmount[slot];
        if (amount <= 0) return default;
        float phase = _viewBobPhase[slot];
        // Vertical uses twice the phase, so the head dips twice per side-to-side sway. At phase 0
        // it sits at -ViewBobRise × amount.
        return (-MathF.Cos(2 * phase) * ViewBobRise * amount, MathF.Sin(phase) * ViewBobSway * amount);
    }

    public PlanetVector PlanetaryViewEye(PlanetaryActor actor, int slot)
    {
        var (vertical, lateral) = ViewBob(slot);
        PlanetVector eye = actor.ViewEye + FootCameraOffset(actor, slot);
        // The cross product is only normalized when there is a bob to apply. The lateral axis is
        // forward × up.
        if (vertical != 0 || lateral != 0)
            eye += actor.ViewUp * vertical + PlanetVector.Cross(actor.ViewForward, actor.ViewUp).Normalized * lateral;
        // The first-person offset is computed from the already bobbed eye.
        return eye + FirstPersonEyeOffset(actor, slot, eye);
    }

    public Vector3 ViewBobOffset(int slot = 1)
    {
        if (slot is < 1 or > 4) return Vector3.Zero;
        Vector3 footPose = FootCameraOffset(slot);
        var (vertical, lateral) = ViewBob(slot);
        float yaw = LocalCamera(slot).Yaw;
        // The lateral sway is turned by the camera yaw onto (cos yaw, 0, -sin yaw). At yaw 0 it
        // moves along +X.
        Vector3 offset = footPose + new Vector3(MathF.Cos(yaw) * lateral, vertical, -MathF.Sin(yaw) * lateral);
        return offset + FirstPersonEyeOffset(slot, LocalCamera(slot).Eye + offset);
    }

    void UpdateWaterWildlife(float dt)
    {
        if (!EditionRules.AllowOrdinaryAnimals) return;
        // Probes every few seconds instead of every frame. EnsureWaterWildlifeNear resets the
        // timer to 2 s when a player is found, otherwise it is 3 s.
        if ((_waterWildlifeRetry -= dt) <= 0f)
        {
            for (int a = 0; a < 4; a++)
            {
                // Round-robin over slots 1 to 4 that continues where the last probe stopped, so
                // one active player is served per probe.
                int source = ((_waterWildlifeActor++ % 4) + 1);
                if (IsLocalPlayerActive(source))
                {
                    EnsureWaterWildlifeNear(PlayerByIndex(source).Position);
                    return;
                }
            }
            _waterWildlifeRetry = 3f;
        }
    }

    /// <summary>
    /// Keeps some swimming animals in the water around a point: open water surfaces within
    /// WaterWildlifeRadius are collected in a widening spiral, and swimmers are added at them until
    /// NearbyWaterWildlifeLimit swim nearby or AmbientWaterWildlifeLimit swim in the whole world.
    /// </summary>
    public void EnsureWaterWildlifeNear(Vector3 center)
    {
        // The timer resets before the early returns, so even a refused call delays the next probe.
        _waterWildlifeRetry = 2f;
        if (World == null || World.CustomLandscape || LanClientActive || !EditionRules.AllowOrdinaryAnimals) return;
        if (World.SpaceBodyAt(center.X, center.Z) != SpaceBody.Earth || Models.Swimmers.Count == 0) return;
        // Counts swimmers in the whole world and those within the radius, measured horizontally.
        int near = 0, total = 0;
        foreach (var e in Entities)
        {
            if (e?.Model?.Behavior != Behavior.Swim) continue;
            total++;
            float dx = e.Pos.X - center.X, dz = e.Pos.Z - center.Z;
            if (dx * dx + dz * dz <= WaterWildlifeRadius * WaterWildlifeRadius) near++;
        }
        if (near >= NearbyWaterWildlifeLimit || total >= AmbientWaterWildlifeLimit) return;
        _waterWildlifeSites.Clear();
        // At most 96 probes and 24 sites. The radius grows linearly, so probe 95 lands just inside
        // WaterWildlifeRadius.
        for (int i = 0; i < 96 && _waterWildlifeSites.Count < 24; i++)
        {
            // A golden-angle spiral from 6 out to the radius spreads the probes evenly.
            float angle = i * 2.39996323f, radius = 6f + (WaterWildlifeRadius - 6f) * i / 96f;
            AddWaterWildlifeSite((int)MathF.Floor(center.X + MathF.Cos(angle) * radius), (int)MathF.Floor(center.Z + MathF.Sin(angle) * radius));
        }
        for (int i = 0; i < _waterWildlifeSites.Count && near < NearbyWaterWildlifeLimit && total < AmbientWaterWildlifeLimit; i++)
        {
            var (x, z, surface) = _waterWildlifeSites[i];
            // The model is picked by hashing the column, so the same spot always gets the same
            // kind of swimmer. The uint cast keeps the modulo non-negative.
            var model = Models.Swimmers[(int)((uint)(x * 73856093 ^ z * 19349663) % (uint)Models.Swimmers.Count)];
            var animal = new Entity(new Vector3(x + 0.5f, surface + 0.72f, z + 0.5f), model, _rng + x * 31 + z);
            // The placeholder height from the constructor is replaced by the swim height for this
            // water surface.
            animal.Pos.Y = animal.SwimYForSurface(World, x, z, surface);
            // Blocked sites are skipped without counting toward either limit.
            if (!SwimmingAnimalSiteIsClear(animal, animal.Pos, surface)) continue;
            Entities.Add(animal);
            near++;
            total++;
        }
    }

    private bool AddWaterWildlifeSite(int x, int z)
    {
        // Requires an in-bounds column, a loaded 16-block chunk (the arithmetic shift floors
        // negative coordinates) and a water surface.
        if (!World.InBounds(x, 1, z) || World.ChunkAt(x >> 4, z >> 4) == null || !TryWaterSurface(x, z, out int y)) return false;
        _waterWildlifeSites.Add((x, z, y));
        return true;
    }

    public IReadOnlyList<WorldAttractionSite> WorldAttractions => _worldAttractions.AsReadOnly();

    /// <summary>
    /// Shapes are built once per id and quarter turn, then cached. The whole build runs under the
    /// AttractionShapes lock because AttractionShapeWork is a shared buffer. An unknown id throws
    /// from First, and a missing structure or a shape with 0 or more than 180,000 cells throws
    /// without being cached.
    /// </summary>
    static AttractionShape GetAttractionShape(string id, int turn)
    {
        lock (AttractionShapes)
        {
            if (AttractionShapes.TryGetValue((id, turn), out var cached)) return cached;
        var record = AttractionDefinitions.First(d => d.Item1 == id);
        int pattern = StructureRegistry.IndexOf(record.Item2);
        if (pattern < 0) throw new InvalidOperationException("Ontbrekende wereldplek: " + record.Item2);
        AttractionShapeWork.Clear();
        var world = new AttractionShape();
        StructureRegistry.BuildRotated(StructureRegistry.All[pattern], world, 0, 0, 0, turn);
        int count = world.Cells.Count;
        // The cells become a new dictionary copied from the work buffer, and the buffer is emptied
        // so the next build starts clean.
        world.Cells = new Dictionary<(int, int, int), BlockType>(AttractionShapeWork);
        AttractionShapeWork.Clear();
        if (count == 0 || count > 180_000) throw new InvalidOperationException("Wereldplek is te groot.");
        AttractionShapes.Add((id, turn), world);
        return world;
        }
    }

    /// <summary>Remove pooled singleton shape cache (multiplayer shutdown / edition switch).</summary>
    public static void ReleaseAttractionShapes()
    {
        // Takes the same lock as GetAttractionShape, so a clear cannot interleave with a build.
        lock (AttractionShapes) { AttractionShapes.Clear(); AttractionShapeWork = new(); }
    }

    public static bool IsKnownWorldAttractionId(string id) => AttractionDefinitions.Any(d => d.Item1 == id);

    /// <summary>
    /// Built attraction shapes by id and quarter turn, and the buffer a shape is built into.
    /// </summary>
    static readonly Dictionary<(string, int), AttractionShape> AttractionShapes = new();
    /// <summary>
    /// Not readonly because ReleaseAttractionShapes swaps in a new buffer.
    /// </summary>
    static Dictionary<(int x, int y, int z), BlockType> AttractionShapeWork = new();

    /// <summary>
    /// Every world attraction: its id, the structure that builds it, its name, and the offset from
    /// the spawn where a classic world looks for room first. Brick and friends attractions take the
    /// offset of their lot in the brick city plan.
    /// </summary>
    static readonly (string id, string pattern, string name, int x, int z)[] AttractionDefinitions = BuildAttractionDefinitions();

    /// <summary>
    /// Classic attractions use fixed spawn offsets. Brick ones take the offset of the lot with the
    /// same id, and every BrickWorldSets entry whose id starts with "friends" is added with its set
    /// name as both pattern and name.
    /// </summary>
    static (string id, string pattern, string name, int x, int z)[] BuildAttractionDefinitions()
    {
        var definitions = new List<(string id, string pattern, string name, int x, int z)>
        {
            ("eiffel", "Eiffeltoren", "Eiffeltoren", 60, -40),
            ("ski", "Skigebied", "Skigebied", -80, 60),
            ("park", "Pretpark", "Pretpark", 90, 70),
            ("pool", "Avonturenzwembad", "Avonturenzwembad", -60, -70),
            ("station", "Avonturenstation", "Avonturenstation", 0, 0),
            ("picnic", "Picknickpark", "Picknickpark", 30, 90),
            ("lighthouse", "Ronde vuurtoren", "Ronde vuurtoren", -110, -20),
            ("observatory", "Sterrenkoepel", "Sterrenkoepel", 120, -10),
            ("pavilion", "Achthoekig paviljoen", "Achthoekig paviljoen", -30, 110),
            ("mushroom", "Paddenstoelenhuis", "Paddenstoelenhuis", 40, -100),
            ("archhall", "Booghal", "Booghal", -120, 100),
            ("workshop", "L-vormige werkplaats", "L-vormige werkplaats", 110, -90),
        };
        (string Id, string Name)[] brick =
        [
            ("brickhome", "LEGO Home Alone-speelhuis"), ("brickpark", "LEGO Pretpark"), ("brickice", "LEGO Schaatswereld"),
            ("brickairport", "LEGO Luchthaven"), ("brickfire", "LEGO Brandweerkazerne"), ("brickpolice", "LEGO Politiebureau"),
            ("bricktrain", "LEGO Treinstation"), ("brickspace", "LEGO Ruimtebasis"), ("brickheli", "LEGO Helikopterhaven"),
            ("brickski", "LEGO Skihelling"), ("brickrace", "LEGO Race- en botsautopark"), ("brickshops", "LEGO Winkelstraat"),
            ("brickdisco", "LEGO Feestdisco"), ("brickbowling", "LEGO Bowlingbaan"), ("brickarchery", "LEGO Boogschietpark"),
        ];
        foreach (var (id, name) in brick)
        {
            var lot = BrickCityPlan.Lots.FirstOrDefault(l => l.Id == id);
            definitions.Add((id, name, name, lot.X, lot.Z));
        }
        foreach (var set in BrickWorldSets.All)
        {
            if (!set.Id.StartsWith("friends", StringComparison.Ordinal)) continue;
            var lot = BrickCityPlan.Lots.FirstOrDefault(l => l.Id == set.Id);
            definitions.Add((set.Id, set.Name, set.Name, lot.X, lot.Z));
        }
        return definitions.ToArray();
    }

    /// <summary>
    /// Custom landscapes have no attractions. "friends" ids belong to Parts, "brick" ids to
    /// editions that use brick parts, and all other ids to Classic only.
    /// </summary>
    private bool AttractionBelongsToEdition(string id) => !World.CustomLandscape && (
        id.StartsWith("friends", StringComparison.Ordinal) ? Edition == WorldEdition.Parts :
        id.StartsWith("brick", StringComparison.Ordinal) ? WorldEditions.UsesBrickParts(Edition) : Edition == WorldEdition.Classic);
}
