/*
 * Serializes the optional sections of network input and snapshot messages: seat commands and
 * occupied seats, a shared mini-game state, a theme park ride, town stories, and vehicle and
 * rocket-travel commands. Each section starts with a 32-bit marker, and readers peek for it and
 * rewind when it is absent, so a missing section costs no bytes. Sections must be read in the
 * order they were written. Writers check records with the same validators that readers apply, so a
 * message that writes cleanly also parses. Readers compare the bytes left against fixed record
 * sizes before looping and throw InvalidDataException on any bad field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using static ValteTor.Core.Simulation;

namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// Writes nothing when SeatingInputs is null. Otherwise it writes a marker, a positive
    /// sequence, a byte count of at most four commands, and one 39-byte record per command. Records
    /// are checked while they are written, so a command that fails validation or repeats a
    /// LocalSlot throws after earlier bytes are already in the writer.
    /// </summary>
    public static void WriteSeatingInput(BinaryWriter writer, NetInput input)
    {
        if (input.SeatingInputs == null) return;
        if (input.SeatingInputSequence <= 0 || input.SeatingInputs.Count > 4)
            throw new InvalidDataException("bad seating inputs");
        writer.Write(SeatingInputMarker);
        writer.Write(input.SeatingInputSequence);
        writer.Write((byte)input.SeatingInputs.Count);
        var ids = new HashSet<int>();
        foreach (NetSeatInput item in input.SeatingInputs)
        {
            if (!ValidSeatInput(item) || !ids.Add(item.LocalSlot))
                throw new InvalidDataException("bad seat command");
            writer.Write((byte)item.LocalSlot);
            writer.Write(item.ActionSequence);
            writer.Write((byte)item.Action);
            writer.Write(item.X);
            writer.Write(item.Y);
            writer.Write(item.Z);
            WriteVector(writer, item.Pos);
            writer.Write(item.Yaw);
            writer.Write(item.Pitch);
            writer.Write(item.Crouching);
        }
    }

    /// <summary>
    /// Inverse of WriteSeatingInput. It returns without changes when the seating marker is not
    /// next. The 39-byte record size is 1 slot + 4 sequence + 1 action + 12 for X/Y/Z + 12 position
    /// + 8 yaw/pitch + 1 crouch. For example, three commands need at least 117 bytes left after the
    /// count.
    /// </summary>
    public static void ReadSeatingInput(BinaryReader reader, ref NetInput input)
    {
        if (!FindSeatingSection(reader, SeatingInputMarker)) return;
        int sequence = reader.ReadInt32();
        int count = reader.ReadByte();
        if (sequence <= 0 || count > 4 || reader.BaseStream.Length - reader.BaseStream.Position < count * 39)
            throw new InvalidDataException("bad seating input count");
        var items = new List<NetSeatInput>();
        var localIds = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            var item = new NetSeatInput
            {
                LocalSlot = reader.ReadByte(),
                ActionSequence = reader.ReadInt32(),
                Action = reader.ReadByte(),
                X = reader.ReadInt32(),
                Y = reader.ReadInt32(),
                Z = reader.ReadInt32(),
                Pos = ReadVector(reader),
                Yaw = reader.ReadSingle(),
                Pitch = reader.ReadSingle()
            };
            // The crouch flag is read as a raw byte, not through ReadBoolean, so that any value
            // above 1 can be rejected as malformed rather than folded into true.
            byte crouching = reader.ReadByte();
            item.Crouching = crouching != 0;
            if (crouching > 1 || !ValidSeatInput(item) || !localIds.Add(item.LocalSlot))
                throw new InvalidDataException("bad seat command");
            items.Add(item);
            // The command for local slot 1 also sets the input's top-level crouch flag, so the
            // primary local player's crouch follows its seat command.
            if (item.LocalSlot == 1) input.Crouching = item.Crouching;
        }
        // The sequence and list are assigned only after every record has passed, so a throw
        // part-way through leaves the input's seating fields as they were.
        input.SeatingInputSequence = sequence;
        input.SeatingInputs = items;
    }

    /// <summary>
    /// Writes three counted lists after the marker and sequence: occupied seats, replies to seat
    /// requests, and one posture record per snapshot player. A seat must be unique both by its
    /// (peer, local) occupant and by its (X, Y, Z, Place) cell, so two players cannot hold the same
    /// place in one block. Replies must be unique per (peer, local).
    /// </summary>
    public static void WriteSeatingSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasSeating) return;
        if (snapshot.SeatingSequence < 0 || snapshot.Seats.Count > 1024 ||
            snapshot.SeatReplies.Count > 1024 || snapshot.Players.Count > MaxSnapshotPlayers)
            throw new InvalidDataException("bad seating snapshot counts");
        writer.Write(SeatingSnapshotMarker);
        writer.Write(snapshot.SeatingSequence);
        writer.Write((ushort)snapshot.Seats.Count);
        var seatIds = new HashSet<(int, int)>();
        var seatCells = new HashSet<(int, int, int, int)>();
        foreach (NetSeatState state in snapshot.Seats)
        {
            if (!ValidSeatState(state) || !seatIds.Add((state.Peer, state.Local)) ||
                !seatCells.Add((state.X, state.Y, state.Z, state.Place)))
                throw new InvalidDataException("bad occupied seat");
            writer.Write((ushort)state.Peer);
            writer.Write((byte)state.Local);
            writer.Write(state.X);
            writer.Write(state.Y);
            writer.Write(state.Z);
            writer.Write((byte)state.Type);
            writer.Write((byte)state.Place);
            WriteVector(writer, state.Pos);
            writer.Write(state.Yaw);
        }
        writer.Write((ushort)snapshot.SeatReplies.Count);
        seatIds.Clear();
        foreach (NetSeatReply reply in snapshot.SeatReplies)
        {
            if (!ValidSeatReply(reply) || !seatIds.Add((reply.Peer, reply.Local)))
                throw new InvalidDataException("bad seat reply");
            writer.Write((ushort)reply.Peer);
            writer.Write((byte)reply.Local);
            writer.Write(reply.Sequence);
            WriteVector(writer, reply.Pos);
            writer.Write(reply.Accepted);
        }
        writer.Write((ushort)snapshot.Players.Count);
        var playerSlots = new HashSet<int>();
        foreach (NetRemotePlayer player in snapshot.Players)
        {
            // A non-positive PeerSlot falls back to Slot, and a non-positive LocalSlot falls back
            // to 1. For example, Slot 3 with PeerSlot 0 and LocalSlot 0 is written as peer 3,
            // local 1.
            int peer = player.PeerSlot > 0 ? player.PeerSlot : player.Slot;
            int local = player.LocalSlot > 0 ? player.LocalSlot : 1;
            if (!ValidSeatPosture(player, snapshot.Seats) || !playerSlots.Add(player.Slot))
                throw new InvalidDataException("bad player posture");
            writer.Write(player.Slot);
            writer.Write((ushort)peer);
            writer.Write((byte)local);
            // Posture flags pack crouching as bit 0 and sitting as bit 1. The reader accepts only
            // 0, 1 or 2, so it treats the two states as exclusive.
            writer.Write((byte)((player.Crouching ? 1 : 0) | (player.Sitting ? 2 : 0)));
        }
    }

    /// <summary>
    /// Requires snapshot.Players to be filled before this section is read. The posture list must
    /// have exactly that many entries, and each entry updates an existing player by Slot rather
    /// than adding one. Seats and replies are appended to the snapshot's lists as they pass checks.
    /// HasSeating and the sequence are set only at the very end.
    /// </summary>
    public static void ReadSeatingSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        if (!FindSeatingSection(reader, SeatingSnapshotMarker)) return;
        int sequence = reader.ReadInt32();
        int seatCount = reader.ReadUInt16();
        // Each seat record is 2 peer + 1 local + 12 cell + 1 type + 1 place + 12 position + 4 yaw
        // = 33 bytes. The extra 2 covers the reply count that must follow.
        if (sequence < 0 || seatCount > 1024 || reader.BaseStream.Length - reader.BaseStream.Position < seatCount * 33 + 2)
            throw new InvalidDataException("bad seating state count");
        var seatIds = new HashSet<(int, int)>();
        var seatCells = new HashSet<(int, int, int, int)>();
        for (int i = 0; i < seatCount; i++)
        {
            var state = new NetSeatState(reader.ReadUInt16(), reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                (BlockType)reader.ReadByte(), reader.ReadByte(), ReadVector(reader), reader.ReadSingle());
            if (!ValidSeatState(state) || !seatIds.Add((state.Peer, state.Local)) ||
                !seatCells.Add((state.X, state.Y, state.Z, state.Place)))
                throw new InvalidDataException("bad occupied seat");
            snapshot.Seats.Add(state);
        }
        int replyCount = reader.ReadUInt16();
        seatIds.Clear();
        // Each reply record is 2 peer + 1 local + 4 sequence + 12 position + 1 accepted = 20
        // bytes. The extra 2 is the posture count that follows.
        if (replyCount > 1024 || reader.BaseStream.Length - reader.BaseStream.Position < replyCount * 20 + 2)
            throw new InvalidDataException("bad seating reply count");
        for (int i = 0; i < replyCount; i++)
        {
            int peer = reader.ReadUInt16(), local = reader.ReadByte(), sequence2 = reader.ReadInt32();
            Vector3 pos = ReadVector(reader); byte accepted = reader.ReadByte();
            var reply = new NetSeatReply(peer, local, sequence2, pos, accepted != 0);
            if (accepted > 1 || !ValidSeatReply(reply) || !seatIds.Add((peer, local)))
                throw new InvalidDataException("bad seat reply");
            snapshot.SeatReplies.Add(reply);
        }
        int posture = reader.ReadUInt16();
        var postureSlots = new HashSet<int>();
        // A posture record is 4 slot + 2 peer + 1 local + 1 flags = 8 bytes.
        if (posture != snapshot.Players.Count || reader.BaseStream.Length - reader.BaseStream.Position < posture * 8)
            throw new InvalidDataException("bad posture count");
        for (int i = 0; i < posture; i++)
        {
            int slot = reader.ReadInt32();
            int peer = reader.ReadUInt16();
            int local = reader.ReadByte();
            int flags = reader.ReadByte();
            if (peer < 1 || peer > MaxSnapshotPlayers || local < 1 ||
                local > 4 || flags > 2 || !postureSlots.Add(slot))
                throw new InvalidDataException("bad player posture");
            int index = snapshot.Players.FindIndex(p => p.Slot == slot);
            if (index < 0) throw new InvalidDataException("unknown posture player");
            var current = snapshot.Players[index];
            current.PeerSlot = peer;
            current.LocalSlot = local;
            current.Crouching = flags == 1;
            current.Sitting = flags == 2;
            // Players are read out, changed and stored back by index because the element is copied
            // out. Writing only to the local copy would leave the list unchanged.
            snapshot.Players[index] = current;
        }
        // This runs after all postures are applied, because ValidSeatPosture checks each player
        // against the complete seat list, which now holds every seat in the section.
        foreach (NetRemotePlayer player in snapshot.Players)
            if (!ValidSeatPosture(player, snapshot.Seats))
                throw new InvalidDataException("unapproved seated player");
        snapshot.SeatingSequence = sequence;
        snapshot.HasSeating = true;
    }

    /// <summary>
    /// Writes the shared mini-game state only when it is present and passes IsValid. The layout is
    /// a fixed header, a byte-counted list of targets (two vectors and two floats each), then a
    /// ushort-counted list of eligible peers written as 16-bit values.
    /// </summary>
    private static void WriteSharedActivitySnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        NetSharedActivityState state = snapshot.SharedActivity;
        if (state == null) return;
        if (!state.IsValid()) throw new InvalidDataException("invalid shared activity state");
        writer.Write(SharedActivitySnapshotMarker);
        writer.Write((byte)state.Kind);
        writer.Write(state.RoundId);
        writer.Write(state.Revision);
        writer.Write((byte)state.Total);
        writer.Write((byte)state.Progress);
        writer.Write(state.Active);
        writer.Write(state.Won);
        writer.Write(state.Waiting);
        writer.Write(state.SimonInput);
        writer.Write(state.Timer);
        writer.Write(state.FlashSerial);
        writer.Write((sbyte)state.FlashPad);
        writer.Write(state.FlashTimer);
        writer.Write((byte)state.Targets.Count);
        foreach (NetSharedActivityTarget target in state.Targets)
        {
            WriteSharedActivityPosition(writer, target.Position);
            WriteSharedActivityPosition(writer, target.Velocity);
            writer.Write(target.Floor);
            writer.Write(target.Ceiling);
        }
        writer.Write((ushort)state.EligiblePeers.Count);
        foreach (int peer in state.EligiblePeers) writer.Write((ushort)peer);
    }

    /// <summary>
    /// Three cases precede the marker check. At end of stream it returns quietly. With only 1 to 3
    /// bytes left it throws, since no marker can fit. With a different marker it rewinds so the
    /// next section reader sees the same bytes. Any EndOfStreamException inside the fixed header
    /// becomes InvalidDataException, so callers handle a single exception type for malformed data.
    /// </summary>
    private static void ReadSharedActivitySnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length == start) return;
        if (reader.BaseStream.Length - start < sizeof(int))
            throw new InvalidDataException("truncated shared activity marker");
        if (reader.ReadInt32() != SharedActivitySnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        try
        {
            var state = new NetSharedActivityState
            {
                Kind = (NetMiniGameKind)reader.ReadByte(),
                RoundId = reader.ReadInt32(),
                Revision = reader.ReadInt32(),
                Total = reader.ReadByte(),
                Progress = reader.ReadByte(),
                Active = reader.ReadBoolean(),
                Won = reader.ReadBoolean(),
                Waiting = reader.ReadBoolean(),
                SimonInput = reader.ReadBoolean(),
                Timer = reader.ReadSingle(),
                FlashSerial = reader.ReadInt32(),
                FlashPad = reader.ReadSByte(),
                FlashTimer = reader.ReadSingle()
            };
            int targetCount = reader.ReadByte();
            // A target is 12 position + 12 velocity + 4 floor + 4 ceiling = 32 bytes. The ushort
            // is the eligible-peer count read next. The long cast keeps the product from
            // overflowing.
            if (targetCount > 32 ||
                reader.BaseStream.Length - reader.BaseStream.Position <
                    (long)targetCount * 32 + sizeof(ushort))
                throw new InvalidDataException("invalid shared activity target count");
            for (int index = 0; index < targetCount; index++)
                state.Targets.Add(new NetSharedActivityTarget(
                    ReadSharedActivityPosition(reader),
                    ReadSharedActivityPosition(reader),
                    reader.ReadSingle(),
                    reader.ReadSingle()));
            // The variable that held the target count is reused here for the eligible-peer count,
            // which is capped at MaxSnapshotPlayers.
            targetCount = reader.ReadUInt16();
            if (targetCount > MaxSnapshotPlayers ||
                reader.BaseStream.Length - reader.BaseStream.Position < (long)targetCount * sizeof(ushort))
                throw new InvalidDataException("invalid shared activity participant count");
            for (int index = 0; index < targetCount; index++)
                state.EligiblePeers.Add(reader.ReadUInt16());
            if (!state.IsValid()) throw new InvalidDataException("invalid shared activity state");
            // The state is attached to the snapshot only after the whole section and IsValid pass.
            snapshot.SharedActivity = state;
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("truncated shared activity state", ex);
        }
    }

    private static void WriteSharedActivityPosition(BinaryWriter writer, Vector3 position)
    {
        writer.Write(position.X);
        writer.Write(position.Y);
        writer.Write(position.Z);
    }

    private static Vector3 ReadSharedActivityPosition(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>
    /// Action 0 may carry sequence 0, but action 1 must have a positive sequence. The position must
    /// be finite; yaw and pitch are passed as zero because the command carries none.
    /// </summary>
    internal static bool ValidThemeParkRideInput(NetThemeParkRideInput input)
    {
        return input.Local is >= 1 and <= 4 &&
               input.Sequence >= 0 && input.Action is >= 0 and <= 1 &&
               (input.Action == 0 || input.Sequence > 0) && IsFinitePose(input.Position, 0f, 0f);
    }

    /// <summary>
    /// Replies accept peers from 2 up. The position must lie inside the box X and Z in [0, 16384)
    /// and Y in [-4, 1000).
    /// </summary>
    internal static bool ValidThemeParkRideReply(NetThemeParkRideReply reply)
    {
        return reply.Peer >= 2 && reply.Peer <= MaxSnapshotPlayers &&
               reply.Local is >= 1 and <= 4 &&
               reply.Sequence > 0 && IsFinitePose(reply.Position, 0f, 0f) &&
               reply.Position.X is >= 0f and < 16384f &&
               reply.Position.Z is >= 0f and < 16384f &&
               reply.Position.Y is >= -4f and < 1000f;
    }

    /// <summary>
    /// Distance must be finite and in [0, 100000], and dwell in [0, 8]. While dwell is positive the
    /// distance must be exactly 0, for example dwell 2.5 with distance 10 fails. Laps cannot be
    /// negative, and there must be exactly four seats. A null Seats array fails the length test.
    /// Empty seats are the default owner and are skipped, while occupied seats must have peer and
    /// local in range and be distinct.
    /// </summary>
    internal static bool ValidThemeParkRideState(ThemeParkRideState state)
    {
        if (state == null || !double.IsFinite(state.Distance) || state.Distance is < 0d or > 100000d ||
            !double.IsFinite(state.DwellRemaining) || state.DwellRemaining is < 0d or > 8d ||
            state.DwellRemaining > 0d && state.Distance != 0d || state.Laps < 0 ||
            state.Seats?.Length != 4) return false;
        var owners = new HashSet<ThemeParkRideOwner>();
        foreach (ThemeParkRideOwner owner in state.Seats)
        {
            if (owner == default) continue;
            if (owner.Peer is < 1 or > MaxSnapshotPlayers ||
                owner.Local is < 1 or > 4 ||
                !owners.Add(owner)) return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike the shared-activity reader, this lookup returns false instead of throwing when fewer
    /// than four bytes remain. The position is restored whenever the marker does not match.
    /// </summary>
    private static bool FindThemeParkRideSection(BinaryReader reader, int marker)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < sizeof(int)) return false;
        if (reader.ReadInt32() == marker) return true;
        reader.BaseStream.Position = start;
        return false;
    }

    /// <summary>
    /// Validates every command before writing any byte, so a bad list leaves the writer untouched.
    /// After the marker comes a format byte fixed at 1, which the reader requires.
    /// </summary>
    private static void WriteThemeParkRideInput(BinaryWriter w, NetInput input)
    {
        if (input.ThemeParkRideInputs == null) return;
        if (input.ThemeParkRideInputSequence <= 0 || input.ThemeParkRideInputs.Count > 4)
            throw new InvalidDataException("invalid theme park ride input count or sequence");
        var actorIds = new HashSet<int>();
        foreach (NetThemeParkRideInput item in input.ThemeParkRideInputs)
            if (!ValidThemeParkRideInput(item) || !actorIds.Add(item.Local))
                throw new InvalidDataException("invalid theme park ride input");
        w.Write(ThemeParkRideInputMarker);
        w.Write((byte)1);
        w.Write(input.ThemeParkRideInputSequence);
        w.Write((byte)input.ThemeParkRideInputs.Count);
        foreach (NetThemeParkRideInput item in input.ThemeParkRideInputs)
        {
            w.Write((byte)item.Local);
            w.Write(item.Sequence);
            w.Write((byte)item.Action);
            WriteVector(w, item.Position);
        }
    }

    private static void ReadThemeParkRideInput(BinaryReader r, ref NetInput input)
    {
        if (!FindThemeParkRideSection(r, ThemeParkRideInputMarker)) return;
        if (r.BaseStream.Length - r.BaseStream.Position < 1 + sizeof(int) + 1)
            throw new InvalidDataException("truncated theme park ride input");
        byte version = r.ReadByte();
        int sequence = r.ReadInt32(), count = r.ReadByte();
        // Each command is 1 local + 4 sequence + 1 action + 12 position = 18 bytes. Four commands
        // therefore need 72 bytes after the count.
        if (version != 1 || sequence <= 0 || count > 4 ||
            r.BaseStream.Length - r.BaseStream.Position < count * (1 + sizeof(int) + 1 + sizeof(float) * 3))
            throw new InvalidDataException("invalid theme park ride input layout");
        var items = new List<NetThemeParkRideInput>(count);
        var actorIds = new HashSet<int>();
        for (int index = 0; index < count; index++)
        {
            var item = new NetThemeParkRideInput(r.ReadByte(), r.ReadInt32(), r.ReadByte(), ReadVector(r));
            if (!ValidThemeParkRideInput(item) || !actorIds.Add(item.Local))
                throw new InvalidDataException("invalid theme park ride actor");
            items.Add(item);
        }
        input.ThemeParkRideInputSequence = sequence;
        input.ThemeParkRideInputs = items;
    }

    /// <summary>
    /// Writes the ride header (format, sequence, availability, pose, distance, dwell, laps), a
    /// seat-occupancy bitmask, all four seat owners including empty ones, then the replies. The
    /// bitmask sets bit i for an occupied seat i. For example, seats 0 and 2 give 0b0101 = 5. The
    /// reader recomputes this mask from the owners and rejects a mismatch.
    /// </summary>
    private static void WriteThemeParkRideSnapshot(BinaryWriter w, NetSnapshot snapshot)
    {
        if (!snapshot.HasThemeParkRideState) return;
        if (snapshot.ThemeParkRideSequence < 0 || !ValidThemeParkRideState(snapshot.ThemeParkRide) ||
            !IsFinitePose(snapshot.ThemeParkRidePosition, snapshot.ThemeParkRideYaw, snapshot.ThemeParkRidePitch) ||
            snapshot.ThemeParkRideReplies.Count > 1024)
            throw new InvalidDataException("invalid theme park ride state");
        var replyIds = new HashSet<(int Peer, int Local)>();
        foreach (NetThemeParkRideReply reply in snapshot.ThemeParkRideReplies)
            if (!ValidThemeParkRideReply(reply) || !replyIds.Add((reply.Peer, reply.Local)))
                throw new InvalidDataException("invalid theme park ride reply");
        w.Write(ThemeParkRideSnapshotMarker);
        w.Write((byte)1);
        w.Write(snapshot.ThemeParkRideSequence);
        w.Write(snapshot.ThemeParkRideAvailable);
        WriteVector(w, snapshot.ThemeParkRidePosition);
        w.Write(snapshot.ThemeParkRideYaw);
        w.Write(snapshot.ThemeParkRidePitch);
        w.Write(snapshot.ThemeParkRide.Distance);
        w.Write(snapshot.ThemeParkRide.DwellRemaining);
        w.Write(snapshot.ThemeParkRide.Laps);
        byte occupiedSeats = 0;
        for (int index = 0; index < 4; index++)
            if (snapshot.ThemeParkRide.Seats[index] != default) occupiedSeats |= (byte)(1 << index);
        w.Write(occupiedSeats);
        foreach (ThemeParkRideOwner owner in snapshot.ThemeParkRide.Seats)
        {
            w.Write((ushort)owner.Peer);
            w.Write((byte)owner.Local);
        }
        w.Write((ushort)snapshot.ThemeParkRideReplies.Count);
        foreach (NetThemeParkRideReply reply in snapshot.ThemeParkRideReplies)
        {
            w.Write((ushort)reply.Peer);
            w.Write((byte)reply.Local);
            w.Write(reply.Sequence);
            w.Write(reply.Accepted);
            WriteVector(w, reply.Position);
        }
    }

    /// <summary>
    /// Reads the full 65-byte header and four seats before validating anything. That minimum is 1
    /// format + 8 sequence + 1 available + 12 position + 8 yaw/pitch + 16 distance/dwell + 4 laps +
    /// 1 mask + 12 seats + 2 reply count. The snapshot's ride fields are assigned only after every
    /// reply passes, so a malformed section leaves the previous ride state intact.
    /// </summary>
    private static void ReadThemeParkRideSnapshot(BinaryReader r, NetSnapshot snapshot)
    {
        if (!FindThemeParkRideSection(r, ThemeParkRideSnapshotMarker)) return;
        if (r.BaseStream.Length - r.BaseStream.Position < 1 + sizeof(long) + 1 + 12 + 8 + 8 + 8 + sizeof(int) + 1 + 4 * 3 + sizeof(ushort))
            throw new InvalidDataException("truncated theme park ride snapshot");
        byte version = r.ReadByte();
        long sequence = r.ReadInt64();
        byte available = r.ReadByte();
        Vector3 position = ReadVector(r);
        float yaw = r.ReadSingle(), pitch = r.ReadSingle();
        double distance = r.ReadDouble(), dwell = r.ReadDouble();
        int laps = r.ReadInt32();
        byte occupied = r.ReadByte();
        var seats = new ThemeParkRideOwner[4];
        byte observedOccupied = 0;
        for (int index = 0; index < 4; index++)
        {
            seats[index] = new ThemeParkRideOwner(r.ReadUInt16(), r.ReadByte());
            if (seats[index] != default) observedOccupied |= (byte)(1 << index);
        }
        var state = new ThemeParkRideState(distance, dwell, laps, seats);
        int replyCount = r.ReadUInt16();
        // The sequence is read as a 64-bit value here. Each reply is 2 peer + 1 local + 4 sequence
        // + 1 accepted + 12 position = 20 bytes.
        if (version != 1 || sequence < 0 || available > 1 || occupied != observedOccupied ||
            !ValidThemeParkRideState(state) || !IsFinitePose(position, yaw, pitch) ||
            replyCount > 1024 ||
            r.BaseStream.Length - r.BaseStream.Position < replyCount * (sizeof(ushort) + 1 + 4 + 1 + 12))
            throw new InvalidDataException("invalid theme park ride snapshot");
        var replies = new List<NetThemeParkRideReply>(replyCount);
        var ids = new HashSet<(int Peer, int Local)>();
        for (int index = 0; index < replyCount; index++)
        {
            int peer = r.ReadUInt16(), local = r.ReadByte(), replySequence = r.ReadInt32();
            byte accepted = r.ReadByte();
            var reply = new NetThemeParkRideReply(peer, local, replySequence, accepted != 0, ReadVector(r));
            if (accepted > 1 || !ValidThemeParkRideReply(reply) || !ids.Add((peer, local)))
                throw new InvalidDataException("invalid theme park ride reply");
            replies.Add(reply);
        }
        snapshot.ThemeParkRideSequence = sequence;
        snapshot.ThemeParkRideAvailable = available != 0;
        snapshot.ThemeParkRidePosition = position;
        snapshot.ThemeParkRideYaw = yaw;
        snapshot.ThemeParkRidePitch = pitch;
        snapshot.ThemeParkRide = state;
        // The reply list is cleared before new replies are added, so replies left from an earlier
        // decode into the same snapshot object do not build up.
        snapshot.ThemeParkRideReplies.Clear();
        snapshot.ThemeParkRideReplies.AddRange(replies);
        snapshot.HasThemeParkRideState = true;
    }

    /// <summary>
    /// Writes the town-story marker and hands the body to TownStoryWire. Nothing is written for a
    /// null state, and the reader then returns null.
    /// </summary>
    private static void WriteTownStories(BinaryWriter w, TownStoryNetworkState state)
    {
        if (state == null) return;
        w.Write(TownStoriesMarker);
        TownStoryWire.Write(w, state);
    }

    private static TownStoryNetworkState ReadTownStories(BinaryReader r)
    {
        if (!FindCarSection(r, TownStoriesMarker)) return null;
        return TownStoryWire.Read(r);
    }

    private static void WriteVector(BinaryWriter w, Vector3 p)
    {
        w.Write(p.X);
        w.Write(p.Y);
        w.Write(p.Z);
    }

    private static Vector3 ReadVector(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    /// <summary>
    /// Accepts only finite values with magnitude up to ten million, which bounds movement and
    /// throttle inputs.
    /// </summary>
    private static bool VehicleFloat(float f)
    {
        return float.IsFinite(f) && MathF.Abs(f) <= 10_000_000f;
    }

    internal static bool ValidDockedVehicle(DockedBoat boat)
    {
        return boat.Kind is >= 0 and <= 4 &&
            IsFinitePose(boat.Pos, boat.Yaw, 0f);
    }

    /// <summary>
    /// Slots are 1 to 4 and actions 0 to 2. Vehicle index runs from -1 to 5, with -1 meaning no
    /// vehicle chosen. Any non-zero action needs a positive sequence, and action 1 also needs a
    /// real vehicle index. The rocket destination selection ranges from 0 to 3.
    /// </summary>
    internal static bool ValidVehicleInput(NetVehicleInput input)
    {
        return input.LocalSlot is >= 1 and <= 4 &&
               input.ActionSequence >= 0 && input.Action <= 2 &&
               input.VehicleIndex is >= -1 and <= 5 &&
               (input.Action == 0 || input.ActionSequence > 0) &&
               (input.Action != 1 || input.VehicleIndex >= 0) &&
               IsFinitePose(input.Pos, input.Yaw, input.Pitch) &&
               VehicleFloat(input.MoveF) && VehicleFloat(input.MoveS) && VehicleFloat(input.Throttle) &&
               input.RocketDestinationSelect is >= 0 and <= 3;
    }

    private static void WriteVehicleInput(BinaryWriter w, NetInput input)
    {
        if (input.VehicleInputs == null) return;
        if (input.VehicleInputs.Count > 4 || input.VehicleInputSequence <= 0)
            throw new InvalidDataException("bad vehicle input count/sequence");
        w.Write(InputVehiclesMarker);
        w.Write(input.VehicleInputSequence);
        w.Write((byte)input.VehicleInputs.Count);
        // Duplicate slots are found with a bitmask holding one bit per LocalSlot. For example,
        // slot 2 sets bit 2 (value 4), and a second slot-2 command finds that bit already set.
        int localMask = 0;
        foreach (NetVehicleInput command in input.VehicleInputs)
        {
            if (!ValidVehicleInput(command) || (localMask & (1 << command.LocalSlot)) != 0)
                throw new InvalidDataException("bad vehicle command");
            localMask |= 1 << command.LocalSlot;
            w.Write(command.LocalSlot);
            w.Write(command.ActionSequence);
            w.Write(command.Action);
            // The index is stored as a signed byte, so -1 becomes 0xFF on the wire. The reader
            // casts it back through sbyte to recover -1.
            w.Write(unchecked((sbyte)command.VehicleIndex));
            WriteVector(w, command.Pos);
            w.Write(command.Yaw);
            w.Write(command.Pitch);
            w.Write(command.MoveF);
            w.Write(command.MoveS);
            w.Write(command.Throttle);
            w.Write(command.Jump);
            w.Write(command.Crouch);
            w.Write(command.Sprint);
        }
        // Rocket routing goes in a separate marked section that follows the vehicle records. It is
        // written only for commands with a non-zero destination or a confirm, so inputs without
        // rocket travel add no bytes.
        int routingCount = 0;
        foreach (NetVehicleInput command in input.VehicleInputs)
            if (command.RocketDestinationSelect != 0 || command.RocketTravelConfirm) routingCount++;
        if (routingCount == 0) return;
        w.Write(InputRocketTravelMarker);
        w.Write((byte)routingCount);
        foreach (NetVehicleInput command in input.VehicleInputs)
            if (command.RocketDestinationSelect != 0 || command.RocketTravelConfirm)
            {
                w.Write(command.LocalSlot);
                w.Write((byte)command.RocketDestinationSelect);
                w.Write(command.RocketTravelConfirm);
            }
    }

    /// <summary>
    /// Rewinds and returns when the vehicle marker is absent. Note that the sequence is stored on
    /// the input before it is validated. After the vehicle records it looks for the optional
    /// rocket-travel section and merges each routing entry into the already-read command with the
    /// same local slot.
    /// </summary>
    private static void ReadVehicleInput(BinaryReader r, ref NetInput input)
    {
        long start = r.BaseStream.Position;
        if (r.BaseStream.Length - start < sizeof(int) || r.ReadInt32() != InputVehiclesMarker)
        {
            r.BaseStream.Position = start;
            return;
        }
        input.VehicleInputSequence = r.ReadInt32();
        int count = r.ReadByte();
        if (count > 4 || input.VehicleInputSequence <= 0) throw new InvalidDataException("bad vehicle input count/sequence");
        input.VehicleInputs = new List<NetVehicleInput>(count);
        int localMask = 0;
        for (int index = 0; index < count; index++)
        {
            var command = new NetVehicleInput
            {
                LocalSlot = r.ReadByte(), ActionSequence = r.ReadInt32(), Action = r.ReadByte(),
                VehicleIndex = unchecked((sbyte)r.ReadByte()), Pos = ReadVector(r), Yaw = r.ReadSingle(), Pitch = r.ReadSingle(),
                MoveF = r.ReadSingle(), MoveS = r.ReadSingle(), Throttle = r.ReadSingle(),
                Jump = r.ReadBoolean(), Crouch = r.ReadBoolean(), Sprint = r.ReadBoolean()
            };
            if (!ValidVehicleInput(command) || (localMask & (1 << command.LocalSlot)) != 0)
                throw new InvalidDataException("bad vehicle command");
            localMask |= 1 << command.LocalSlot;
            input.VehicleInputs.Add(command);
        }

        long startRouting = r.BaseStream.Position;
        if (r.BaseStream.Length - startRouting < sizeof(int) || r.ReadInt32() != InputRocketTravelMarker)
        {
            r.BaseStream.Position = startRouting;
            return;
        }
        int routingCount = r.ReadByte();
        int routingMask = 0;
        // Each routing entry must name a distinct slot between 1 and 4 that already has a vehicle
        // command, so there can be no more entries than commands.
        if (routingCount > count) throw new InvalidDataException("bad rocket travel input count");
        for (int index = 0; index < routingCount; index++)
        {
            byte local = r.ReadByte();
            byte selection = r.ReadByte();
            bool confirm = r.ReadBoolean();
            if (local < 1 || local > 4 ||
                selection > 3 || (routingMask & (1 << local)) != 0)
                throw new InvalidDataException("bad rocket travel input");
            int commandIndex = input.VehicleInputs.FindIndex(c => c.LocalSlot == local);
            if (commandIndex < 0) throw new InvalidDataException("unknown rocket pilot");
            var command = input.VehicleInputs[commandIndex];
            command.RocketDestinationSelect = selection;
            command.RocketTravelConfirm = confirm;
            // The command is copied out of the list, changed and stored back, because changing the
            // copy alone would leave the list entry unchanged.
            input.VehicleInputs[commandIndex] = command;
            routingMask |= 1 << local;
        }
    }

    /// <summary>
    /// Reads a 32-bit count and throws unless it lies in [0, max], so callers can size loops or
    /// allocations from it directly.
    /// </summary>
    private static int ReadVehicleCount(BinaryReader r, int max)
    {
        int count = r.ReadInt32();
        if (count < 0 || count > max) throw new InvalidDataException("bad vehicle section count");
        return count;
    }

    /// <summary>
    /// The limit applies to UTF-16 character count, while the prefix holds the UTF-8 byte count,
    /// which can be larger. For example, "é" is one character but two bytes. The length prefix is a
    /// ushort.
    /// </summary>
    private static void WriteRocketSpaceText(BinaryWriter w, string text, int max)
    {
        if (text == null || text.Length > max) throw new InvalidDataException("bad rocket space text");
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        w.Write((ushort)bytes.Length); w.Write(bytes);
    }
}
