using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Sitting on furniture. The host (or a game without LAN) owns every seat in _seatOccupants, keyed
/// by peer and local player; peer 1 is the host's own players. A client asks the host with seat
/// actions (1 sit, 2 stand up, 3 stand where it is) and shows the seats the host sends back.
/// </summary>
public sealed partial class Simulation
{
    /// <summary>
    /// Seconds a remote seat is kept without a newer seating sample from its peer.
    /// </summary>
    const float SeatInputTimeout = 10f;

    /// <summary>
    /// A bench seats two side by side and a picnic table two facing each other; other seats one.
    /// </summary>
    static int SeatPlaceCount(BlockType type) => type is BlockType.Bank or BlockType.Picknicktafel ? 2 : 1;

    /// <summary>
    /// The feet position and yaw of one place on a seat block. Feet rest on the floor the seat
    /// stands on, so the shoes touch the cell's bottom; yaw 0 faces +Z.
    /// </summary>
    public static bool TryGetSeatPose(int x, int y, int z, BlockType type, int place, out Vector3 pose, out float yaw)
    {
        pose = default;
        yaw = 0f;
        if (!IsSeat(type) || place < 0 || place >= SeatPlaceCount(type)) return false;
        var centre = new Vector3(x + 0.5f, y, z + 0.5f);
        switch (type)
        {
            case BlockType.Bank:
                pose = centre + new Vector3(place == 0 ? -0.25f : 0.25f, 0f, 0f);
                break;
            case BlockType.Picknicktafel:
                // The two places face each other across the table.
                pose = centre + new Vector3(0f, 0f, place == 0 ? -0.45f : 0.45f);
                yaw = place == 0 ? 0f : MathF.PI;
                break;
            default:
                pose = centre;
                break;
        }
        return true;
    }

    /// <summary>
    /// Two seat states describe the same sitter on the same place with the same pose.
    /// </summary>
    static bool SameSeatState(NetSeatState a, NetSeatState b) =>
        a.Peer == b.Peer && a.Local == b.Local && a.X == b.X && a.Y == b.Y && a.Z == b.Z &&
        a.Type == b.Type && a.Place == b.Place && Vector3.DistanceSquared(a.Pos, b.Pos) < .00001f &&
        MathF.Abs(MathF.IEEERemainder(a.Yaw - b.Yaw, MathF.Tau)) < .0001f;

    /// <summary>
    /// Host side: gives the first free place of the seat block to a player whose eye is within
    /// SeatUseDistance of the seat. The feet the player stood on are kept to return to.
    /// </summary>
    private bool AcquireSeat(int peer, int local, Vector3 feet, int x, int y, int z, out NetSeatState state, float eyeHeight)
    {
        state = default;
        if (World == null || !World.InBounds(x, y, z) || _seatOccupants.ContainsKey((peer, local))) return false;
        BlockType type = World.Get(x, y, z);
        if (!IsSeat(type)) return false;
        var eye = feet + new Vector3(0f, eyeHeight, 0f);
        if (Vector3.DistanceSquared(eye, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)) > SeatUseDistance * SeatUseDistance) return false;
        for (int place = 0; place < SeatPlaceCount(type); place++)
        {
            bool taken = false;
            foreach (SeatOccupant other in _seatOccupants.Values)
                if (other.State.X == x && other.State.Y == y && other.State.Z == z && other.State.Place == place) { taken = true; break; }
            if (taken || !TryGetSeatPose(x, y, z, type, place, out Vector3 pose, out float yaw)) continue;
            state = new NetSeatState(peer, local, x, y, z, type, place, pose, yaw);
            _seatOccupants[(peer, local)] = new SeatOccupant { State = state, ReturnPosition = feet };
            _seatStateSequence++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Host side: frees a player's seat. The player stands at a free spot beside the seat; without
    /// one the release is refused, unless snapTo forces it, which then falls back to where the
    /// player stood before sitting down.
    /// </summary>
    private bool ReleaseSeat(int peer, int local, bool snapTo, out Vector3 position)
    {
        position = default;
        if (!_seatOccupants.TryGetValue((peer, local), out SeatOccupant? occupant)) return false;
        bool exitFound = TrySeatExit(occupant.State, out Vector3 exit);
        if (!exitFound && !snapTo)
        {
            position = occupant.State.Pos;
            return false;
        }
        position = exitFound ? exit : occupant.ReturnPosition;
        _seatOccupants.Remove((peer, local));
        _seatStateSequence++;
        return true;
    }

    /// <summary>
    /// A safe standing spot next to a seat: in front of it first, then beside it and behind it,
    /// on the seat's floor or one block up or down.
    /// </summary>
    private bool TrySeatExit(NetSeatState seat, out Vector3 exit)
    {
        exit = default;
        if (World == null) return false;
        var forward = new Vector3(MathF.Sin(seat.Yaw), 0f, MathF.Cos(seat.Yaw));
        var right = new Vector3(forward.Z, 0f, -forward.X);
        foreach (Vector3 direction in new[] { forward, right, -right, -forward })
        {
            int cx = seat.X + (int)MathF.Round(direction.X), cz = seat.Z + (int)MathF.Round(direction.Z);
            foreach (int dy in new[] { 0, 1, -1 })
            {
                var feet = new Vector3(cx + 0.5f, seat.Y + dy, cz + 0.5f);
                if (!IsSafeStandingPosition(feet)) continue;
                exit = feet;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The seat of a local player: on a client the one the host last sent, otherwise the host's
    /// own record for peer 1.
    /// </summary>
    private bool TryLocalSeat(int local, out NetSeatState seat)
    {
        if (LanClientActive)
        {
            foreach (NetSeatState state in _receivedSeats)
                if (state.Peer == LanLocalSlot && state.Local == local) { seat = state; return true; }
            seat = default;
            return false;
        }
        if (_seatOccupants.TryGetValue((1, local), out SeatOccupant? occupant)) { seat = occupant.State; return true; }
        seat = default;
        return false;
    }

    public bool IsLocalPlayerSeated(int local) => TryLocalSeat(local, out _);

    /// <summary>
    /// Where a save puts player one who sits: beside the seat, or where the player stood before
    /// sitting down when nothing beside it is free.
    /// </summary>
    public Vector3 SeatingSavePosition
    {
        get
        {
            if (!TryLocalSeat(1, out NetSeatState seat)) return Player.Position;
            if (TrySeatExit(seat, out Vector3 exit)) return exit;
            return _seatOccupants.TryGetValue((1, 1), out SeatOccupant? occupant) ? occupant.ReturnPosition : seat.Pos;
        }
    }

    private Camera SeatCamera(int local) => LocalCamera(local);

    /// <summary>
    /// Puts a local player on a seat the host granted. Player one also starts resting there.
    /// </summary>
    private void ApplyLocalSeatPose(int local, NetSeatState seat)
    {
        PlayerByIndex(local).SetSeatedPose(seat.Pos, seat.Yaw);
        if (local == 1) OnSeatAcquired(seat.X, seat.Y, seat.Z, seat.Type);
        else { SeatsUsed++; FurnitureInteractions++; }
    }

    /// <summary>
    /// Sits a local player on the seat block at x, y, z. A client only sends the request; the host
    /// decides and its reply seats the player.
    /// </summary>
    public bool TrySitOnSeat(int x, int y, int z, int local)
    {
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local) || IsLocalPlayerSeated(local) ||
            World == null || !World.InBounds(x, y, z) || !IsSeat(World.Get(x, y, z))) return false;
        Player player = PlayerByIndex(local);
        if (LanClientActive)
        {
            QueueSeatAction(local, 1, x, y, z);
            return true;
        }
        if (!AcquireSeat(1, local, player.Position, x, y, z, out NetSeatState state, player.EyeHeight))
        {
            LastCraft = "🪑 Deze zitplek is bezet of te ver weg.";
            return false;
        }
        ApplyLocalSeatPose(local, state);
        return true;
    }

    /// <summary>
    /// Stands a seated local player up beside the seat, or refuses when there is no room.
    /// </summary>
    private void StandUpLocal(int local)
    {
        if (!TryLocalSeat(local, out NetSeatState seat)) return;
        if (LanClientActive)
        {
            QueueSeatAction(local, 2, seat.X, seat.Y, seat.Z);
            return;
        }
        Player player = PlayerByIndex(local);
        if (!ReleaseSeat(1, local, false, out Vector3 position))
        {
            LastCraft = "🪑 Maak naast de stoel ruimte om veilig op te staan.";
            return;
        }
        player.ClearSeatedPose();
        player.Position = position;
        player.Velocity = Vector3.Zero;
        LastCraft = "🪑 Je staat weer op.";
    }

    /// <summary>
    /// Takes a local player off its seat. With delivered set the caller places the player itself,
    /// so the seat is freed without moving the body; otherwise the player stands beside the seat.
    /// </summary>
    private void ClearLocalSeat(int local, bool delivered)
    {
        Player player = PlayerByIndex(local);
        if (!TryLocalSeat(local, out NetSeatState seat)) return;
        if (LanClientActive)
        {
            // Action 3 keeps the player where it is when the host's reply arrives.
            QueueSeatAction(local, 3, seat.X, seat.Y, seat.Z);
            if (!delivered && TrySeatExit(seat, out Vector3 exit)) player.Position = exit;
            player.ClearSeatedPose();
            return;
        }
        ReleaseSeat(1, local, true, out Vector3 position);
        player.ClearSeatedPose();
        player.Velocity = Vector3.Zero;
        if (!delivered) player.Position = position;
    }

    /// <summary>
    /// The nearest seat block with a free place around a local player's feet, within reach.
    /// </summary>
    private bool TryFindSeatNear(int local, out int seatX, out int seatY, out int seatZ)
    {
        seatX = seatY = seatZ = 0;
        if (World == null) return false;
        Player player = PlayerByIndex(local);
        var eye = player.Position + new Vector3(0f, player.EyeHeight, 0f);
        int px = (int)MathF.Floor(player.Position.X), py = (int)MathF.Floor(player.Position.Y), pz = (int)MathF.Floor(player.Position.Z);
        float best = SeatUseDistance * SeatUseDistance;
        bool found = false;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    int x = px + dx, y = py + dy, z = pz + dz;
                    if (!World.InBounds(x, y, z)) continue;
                    BlockType type = World.Get(x, y, z);
                    if (!IsSeat(type) || SeatFull(x, y, z, type)) continue;
                    float distance = Vector3.DistanceSquared(eye, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                    if (distance > best) continue;
                    best = distance; seatX = x; seatY = y; seatZ = z; found = true;
                }
        return found;
    }

    private bool SeatFull(int x, int y, int z, BlockType type)
    {
        int taken = 0;
        foreach (SeatOccupant occupant in _seatOccupants.Values)
            if (occupant.State.X == x && occupant.State.Y == y && occupant.State.Z == z) taken++;
        foreach (NetSeatState state in _receivedSeats)
            if (state.X == x && state.Y == y && state.Z == z) taken++;
        return taken >= SeatPlaceCount(type);
    }

    /// <summary>
    /// X sits down on a nearby seat. While seated, X, jumping or walking stands the player up;
    /// looking around leaves the body where it is.
    /// </summary>
    private void HandleSeatFrame(int local, ref FrameInput input, float dt)
    {
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local) || AnyOverlayOpen) return;
        if (IsLocalPlayerSeated(local))
        {
            bool walking = MathF.Abs(input.MoveF) > 0.3f || MathF.Abs(input.MoveS) > 0.3f;
            if (input.MountToggle || input.Jump || walking) StandUpLocal(local);
            input.MountToggle = input.Jump = false;
            input.MoveF = input.MoveS = 0f;
            return;
        }
        Player player = PlayerByIndex(local);
        if (!input.MountToggle || player.Sitting || player.Flying || player.Swimming ||
            LocalVehicleIndex(local) >= 0 || FigureCarForLocal(local) >= 0 || IsThemeParkRider(local) || IsLocalPetMounted(local)) return;
        if (TryFindSeatNear(local, out int x, out int y, out int z) && TrySitOnSeat(x, y, z, local))
            input.MountToggle = false;
    }

    /// <summary>
    /// Host upkeep once a frame: a seat whose block was broken or replaced lets its sitter stand,
    /// and a remote sitter whose peer stopped sending seating samples is released.
    /// </summary>
    private void UpdateSeating(float dt)
    {
        if (LanClientActive || World == null) return;
        foreach (SeatOccupant occupant in _seatOccupants.Values.ToArray())
        {
            NetSeatState state = occupant.State;
            if (state.Peer > 1)
            {
                occupant.InputAge += dt;
                if (occupant.InputAge > SeatInputTimeout) { ReleaseSeat(state.Peer, state.Local, true, out _); continue; }
            }
            if (World.InBounds(state.X, state.Y, state.Z) && World.Get(state.X, state.Y, state.Z) == state.Type) continue;
            ReleaseSeat(state.Peer, state.Local, true, out Vector3 position);
            if (state.Peer != 1) continue;
            Player player = PlayerByIndex(state.Local);
            player.ClearSeatedPose();
            player.Position = position;
            player.Velocity = Vector3.Zero;
        }
    }

    /// <summary>
    /// The sit or stand prompt for a local player, or an empty string when neither applies.
    /// </summary>
    public string SeatInteractionHint(int local)
    {
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local)) return "";
        string key = SplitControls.InteractKeyFor(local);
        if (IsLocalPlayerSeated(local)) return $"🪑 {key}: opstaan";
        Player player = PlayerByIndex(local);
        if (player.Sitting || player.Flying || player.Swimming || LocalVehicleIndex(local) >= 0 || FigureCarForLocal(local) >= 0) return "";
        return TryFindSeatNear(local, out _, out _, out _) ? $"🪑 {key}: zitten" : "";
    }

    /// <summary>
    /// Writes the columns of every occupied seat, so the world keeps them loaded, and returns how
    /// many were written.
    /// </summary>
    private int CaptureSeatKeepPositions(Span<Vector2> destination)
    {
        int count = 0;
        foreach (SeatOccupant occupant in _seatOccupants.Values)
        {
            if (count >= destination.Length) break;
            destination[count++] = new Vector2(occupant.State.X + 0.5f, occupant.State.Z + 0.5f);
        }
        return count;
    }
}
