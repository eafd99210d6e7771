/*
 * Turns multiplayer mini-game state and planetary rocket and world data into a binary form and
 * back, and checks seat data received from peers. The mini-game block is an optional section found
 * by a 4-byte marker, and the reader moves the stream back when that marker is absent. Planetary
 * input and snapshot messages start with a world edition header, then fields in a fixed order, and
 * their readers reject any bytes left over at the end. Every reader checks ranges as it goes and
 * throws InvalidDataException on bad data, so each Write/Read pair must keep exactly the same
 * field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// True only when every field is in range. An active state needs a non-None kind and a positive
    /// round id, while an inactive one may have round 0. Found may not exceed Total, so Total 5
    /// with Found 6 fails. Participant ids must be unique and within 1..2027. The same check guards
    /// both the writer and the reader.
    /// </summary>
    internal static bool ValidMiniGameState(NetMiniGameState? state) =>
        state is not null && ValidMiniGameKind(state.Kind, false) &&
        state.RoundId >= 0 &&
        (!state.Active || state.Kind != NetMiniGameKind.None && state.RoundId > 0) &&
        state.WinnerId >= 0 && state.WinnerId <= 2027 &&
        state.SeekerId >= 0 && state.SeekerId <= 2027 &&
        float.IsFinite(state.Countdown) && state.Countdown is >= 0f and <= 30f &&
        float.IsFinite(state.Timer) && state.Timer is >= -1f and <= 1000f &&
        float.IsFinite(state.Radius) && state.Radius is >= 0f and <= 100f &&
        float.IsFinite(state.Cooldown) && state.Cooldown is >= 0f and <= 10f &&
        state.Total is >= 0 and <= 256 &&
        state.Found >= 0 && state.Found <= state.Total &&
        IsFinitePose(state.Center, 0f, 0f) && IsFinitePose(state.Goal, 0f, 0f) &&
        (!state.Hint.HasValue || IsFinitePose(state.Hint.Value, 0f, 0f)) &&
        state.Result is not null && state.Result.Length <= 500 &&
        state.Targets is not null && state.Targets.Count <= 64 &&
        state.Participants is not null && state.Participants.Count <= MaxSnapshotPlayers &&
        state.Targets.All(value => IsFinitePose(value, 0f, 0f)) &&
        state.Participants.Select(participant => participant.Id).Distinct().Count() == state.Participants.Count &&
        state.Participants.All(participant =>
            participant.Id is > 0 and <= 2027 &&
            float.IsFinite(participant.Score) && participant.Score is >= 0f and <= 10000f &&
            participant.Progress is >= 0 and <= 64);

    /// <summary>
    /// Writes nothing when there is no mini-game, which is the case the reader's marker check
    /// detects. The state is checked before the first byte is written. A bad request result throws
    /// only inside the loop, after the earlier fields have already gone to the writer.
    /// </summary>
    private static void WriteMiniGameSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (snapshot.MultiplayerMiniGame is null) return;
        NetMiniGameState state = snapshot.MultiplayerMiniGame;
        if (!ValidMiniGameState(state) ||
            snapshot.MiniGameRequestResults.Count > MaxSnapshotPlayers) throw new InvalidDataException("invalid multiplayer game state");
        // The marker comes first so ReadMiniGameSnapshot can tell this section apart from whatever
        // follows and can rewind if it is missing.
        writer.Write(MiniGameSnapshotMarker);
        writer.Write(state.RoundId);
        writer.Write((byte)state.Kind);
        writer.Write(state.Active);
        writer.Write(state.Countdown);
        writer.Write(state.Timer);
        writer.Write(state.WinnerId);
        writer.Write(state.SeekerId);
        writer.Write(state.Total);
        writer.Write(state.Found);
        writer.Write(state.Radius);
        writer.Write(state.Cooldown);
        WriteMiniGameVector(writer, state.Center);
        WriteMiniGameVector(writer, state.Goal);
        // A bool flag comes before the optional hint, so the reader knows whether three more
        // floats follow.
        writer.Write(state.Hint.HasValue);
        if (state.Hint.HasValue) WriteMiniGameVector(writer, state.Hint.Value);
        // BinaryWriter writes strings with a length prefix followed by UTF-8 bytes.
        writer.Write(state.Result);
        // The count fits a byte because ValidMiniGameState limits Targets to 64.
        writer.Write((byte)state.Targets.Count);
        foreach (Vector3 target in state.Targets) WriteMiniGameVector(writer, target);
        // Each participant is written as Id, Score, Progress, Found, in the same order as the
        // constructor arguments the reader uses.
        writer.Write((ushort)state.Participants.Count);
        foreach (NetMiniGameParticipant participant in state.Participants)
        {
            writer.Write(participant.Id);
            writer.Write(participant.Score);
            writer.Write(participant.Progress);
            writer.Write(participant.Found);
        }
        // The peer set rejects a second result for the same peer. Peers must be in
        // 2..MaxSnapshotPlayers and sequences must be positive.
        writer.Write((ushort)snapshot.MiniGameRequestResults.Count);
        HashSet<int> peers = [];
        foreach (NetMiniGameRequestResult request in snapshot.MiniGameRequestResults)
        {
            if (request.Peer is < 2 or > MaxSnapshotPlayers || request.Sequence <= 0 ||
                request.Message is null || request.Message.Length > 300 ||
                !peers.Add(request.Peer)) throw new InvalidDataException("invalid multiplayer game request result");
            // The cast to ushort cannot truncate because the range check above has already passed.
            writer.Write((ushort)request.Peer);
            writer.Write(request.Sequence);
            writer.Write(request.Accepted);
            writer.Write(request.Message);
        }
    }

    /// <summary>
    /// Reads the optional section in write order. If fewer than 4 bytes remain, or the next int is
    /// not the marker, the stream position is restored and the snapshot is left unchanged.
    /// MultiplayerMiniGame is assigned only after every request result has been read, so a throw
    /// leaves it unset.
    /// </summary>
    private static void ReadMiniGameSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4L) return;
        if (reader.ReadInt32() != MiniGameSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        NetMiniGameState state = new()
        {
            RoundId = reader.ReadInt32(),
            Kind = (NetMiniGameKind)reader.ReadByte(),
            Active = reader.ReadBoolean(),
            Countdown = reader.ReadSingle(),
            Timer = reader.ReadSingle(),
            WinnerId = reader.ReadInt32(),
            SeekerId = reader.ReadInt32(),
            Total = reader.ReadInt32(),
            Found = reader.ReadInt32(),
            Radius = reader.ReadSingle(),
            Cooldown = reader.ReadSingle(),
            Center = ReadMiniGameVector(reader),
            Goal = ReadMiniGameVector(reader)
        };
        if (reader.ReadBoolean()) state.Hint = ReadMiniGameVector(reader);
        // The result text is limited to 500, the same limit ValidMiniGameState applies.
        state.Result = ReadBoundedUtf8(reader, 500, "multiplayer game result");
        // The count is a byte, so it can reach 255. It is checked against 64 before any vector is
        // read.
        int count = reader.ReadByte();
        if (count > 64) throw new InvalidDataException("too many multiplayer game targets");
        for (int index = 0; index < count; ++index) state.Targets.Add(ReadMiniGameVector(reader));
        count = reader.ReadUInt16();
        if (count > MaxSnapshotPlayers) throw new InvalidDataException("too many multiplayer game players");
        for (int index = 0; index < count; ++index)
            state.Participants.Add(new(reader.ReadInt32(), reader.ReadSingle(), reader.ReadInt32(), reader.ReadBoolean()));
        // The whole state is checked before the request results are read, so a bad state stops
        // parsing at this point.
        if (!ValidMiniGameState(state)) throw new InvalidDataException("invalid multiplayer game state");
        count = reader.ReadUInt16();
        if (count > MaxSnapshotPlayers) throw new InvalidDataException("too many multiplayer game request results");
        HashSet<int> peers = [];
        for (int index = 0; index < count; ++index)
        {
            // The constructor arguments are evaluated left to right: peer, sequence, accepted,
            // message. That matches the write order, and the message is limited to 300.
            NetMiniGameRequestResult result = new(reader.ReadUInt16(), reader.ReadInt32(), reader.ReadBoolean(), ReadBoundedUtf8(reader, 300, "multiplayer game request result"));
            // These are the same peer, sequence and duplicate rules the writer applies.
            if (result.Peer is < 2 or > MaxSnapshotPlayers || result.Sequence <= 0 ||
                !peers.Add(result.Peer)) throw new InvalidDataException("invalid multiplayer game request result");
            snapshot.MiniGameRequestResults.Add(result);
        }
        snapshot.MultiplayerMiniGame = state;
    }

    /// <summary>
    /// Three single-precision floats, 12 bytes in total, read back by ReadMiniGameVector in the
    /// same X, Y, Z order.
    /// </summary>
    private static void WriteMiniGameVector(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    private static Vector3 ReadMiniGameVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>
    /// Returns the edition that ReadWorldEdition reports, passes on its parts layout version, and
    /// throws when no header is recognised for the given marker.
    /// </summary>
    private static WorldEdition ReadPlanetaryEdition(BinaryReader reader, int marker, out int partsLayoutVersion) =>
        ReadWorldEdition(reader, marker, out WorldEdition edition, out partsLayoutVersion) ? edition
        : throw new InvalidDataException("missing planetary world edition header");

    /// <summary>
    /// Three doubles, 24 bytes, unlike the float vectors used for mini-game positions.
    /// </summary>
    internal static void WritePlanetVector(BinaryWriter w, PlanetVector p)
    { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }

    /// <summary>
    /// Rejects non-finite values and any component larger than 1e12 in magnitude. For example, (0,
    /// 2e12, 0) throws even though it is finite.
    /// </summary>
    internal static PlanetVector ReadPlanetVector(BinaryReader r)
    {
        var p = new PlanetVector(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        if (!p.IsFinite || Math.Max(Math.Abs(p.X), Math.Max(Math.Abs(p.Y), Math.Abs(p.Z))) > 1000000000000d)
            throw new InvalidDataException("invalid global planet coordinate");
        return p;
    }

    private static void WritePlanetQuaternion(BinaryWriter w, Quaternion q)
    { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }

    /// <summary>
    /// Accepts a squared length between 0.98 and 1.02 and then normalizes. A quaternion with
    /// squared length 1.01 is rescaled to unit length, while a zero or far-off quaternion is
    /// rejected.
    /// </summary>
    private static Quaternion ReadPlanetQuaternion(BinaryReader r)
    {
        Quaternion q = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        float lengthSq = q.LengthSquared();
        if (!float.IsFinite(lengthSq) || lengthSq is < .98f or > 1.02f)
            throw new InvalidDataException("invalid planet orientation");
        return Quaternion.Normalize(q);
    }

    private static void WritePlanetId(BinaryWriter w, PlanetaryPeerActor id)
    { w.Write(id.Peer); w.Write(id.Local); }

    /// <summary>
    /// Each part is one byte, with Peer in 1..64 and Local in 1..4. When empty is true, the
    /// all-zero default id is also accepted. The snapshot reader uses this for pilot slots, which
    /// it skips when they equal default.
    /// </summary>
    private static PlanetaryPeerActor ReadPlanetId(BinaryReader r, bool empty = false)
    {
        var id = new PlanetaryPeerActor(r.ReadByte(), r.ReadByte());
        if (!empty || id != default)
            if (id.Peer is < 1 or > 64 || id.Local is < 1 or > 4)
                throw new InvalidDataException("invalid planet actor identity");
        return id;
    }

    /// <summary>
    /// Same checks as ReadPlanetVector, plus a cap of 120001 on the vector length.
    /// </summary>
    private static PlanetVector ReadPlanetVelocity(BinaryReader r)
    {
        var velocity = ReadPlanetVector(r);
        if (velocity.Length > 120001.0)
            throw new InvalidDataException("invalid planet speed");
        return velocity;
    }

    /// <summary>
    /// Bit 0x40 of the flags byte is taken over to mark that an Up axis follows. Whatever Flags
    /// held in that bit is replaced. The appearance name is normalized before writing, with the
    /// literal string as its fallback.
    /// </summary>
    private static void WritePlanetActor(BinaryWriter w, NetPlanetaryActor a)
    {
        WritePlanetId(w, a.Id);
        WritePlanetVector(w, a.Position); WritePlanetVector(w, a.Velocity);
        WritePlanetQuaternion(w, a.View);
        w.Write((byte)((a.Flags & ~0x40) |
            (a.Up.HasValue ? 0x40 : 0)));
        if (a.Up is { } axis) WritePlanetVector(w, axis);
        // The rocket index is stored plus one, so -1 becomes byte 0 and 2 becomes byte 3.
        w.Write((byte)(a.RocketIndex + 1));
        w.Write(a.PlacementSequence);
        w.Write(a.ActionSequence);
        w.Write(a.Controls.Throttle); w.Write(a.Controls.Brake);
        w.Write(a.Controls.Pitch); w.Write(a.Controls.Yaw); w.Write(a.Controls.Roll);
        NetRemotePlayer c = a.Appearance;
        w.Write(NetworkPlayerName.Normalize(c.Name, "speler"));
        w.Write(c.ColorTile); w.Write(c.HatTile); w.Write(c.SkinTile); w.Write(c.HairTile); w.Write(c.EyeTile);
        w.Write(c.AccessoryTile); w.Write(c.CapeTile); w.Write(c.EmoteId); w.Write(c.ExtraKind); w.Write(c.ExtraTile);
    }

    /// <summary>
    /// Mirrors WritePlanetActor field by field. After an axis is read, bit 0x40 is cleared so the
    /// returned actor's Flags never carries it. Bit 0x80 is rejected.
    /// </summary>
    private static NetPlanetaryActor ReadPlanetActor(BinaryReader r)
    {
        var id = ReadPlanetId(r);
        var position = ReadPlanetVector(r);
        var velocity = ReadPlanetVelocity(r);
        var view = ReadPlanetQuaternion(r);
        byte flags = r.ReadByte();
        PlanetVector? up = null;
        if ((flags & 0x40) != 0)
        {
            var axis = ReadPlanetVector(r);
            // The axis must be unit length: its squared length must be within 0.0001 of 1.
            if (Math.Abs(axis.LengthSquared - 1) > .0001)
                throw new InvalidDataException("invalid planet capsule axis");
            up = axis; flags &= unchecked((byte)~0x40);
        }
        // Byte 0 gives -1 and byte 3 gives 2. The check below rejects any larger byte.
        int rocket = r.ReadByte() - 1;
        int placement = r.ReadInt32(), action = r.ReadInt32();
        float throttle = r.ReadSingle();
        bool brake = r.ReadBoolean();
        float pitch = r.ReadSingle(), yaw = r.ReadSingle(), roll = r.ReadSingle();
        // Throttle must be in 0..1, pitch, yaw and roll in -1..1, and both sequence numbers must
        // be non-negative.
        if (rocket is < -1 or > 2 || placement < 0 || (flags & 0x80) != 0 ||
            action < 0 || !float.IsFinite(throttle) || !float.IsFinite(pitch) || !float.IsFinite(yaw) || !float.IsFinite(roll) ||
            throttle is < 0f or > 1f ||
            Math.Abs(pitch) > 1f || Math.Abs(yaw) > 1f || Math.Abs(roll) > 1f)
            throw new InvalidDataException("invalid planet controls");
        // PeerSlot and LocalSlot come from the actor id rather than from the stream. The name and
        // emote are normalized as they are read.
        var appearance = new NetRemotePlayer
        {
            PeerSlot = id.Peer, LocalSlot = id.Local, Name = NetworkPlayerName.Normalize(r.ReadString(), "speler"),
            ColorTile = r.ReadByte(), HatTile = r.ReadByte(), SkinTile = r.ReadByte(), HairTile = r.ReadByte(), EyeTile = r.ReadByte(),
            AccessoryTile = r.ReadByte(), CapeTile = r.ReadByte(), EmoteId = NetProtocol.NormalizeEmoteId(r.ReadByte()),
            ExtraKind = r.ReadByte(), ExtraTile = r.ReadByte()
        };
        return new(id, position, velocity, view, flags, action,
            new(throttle, brake, pitch, yaw, roll), appearance)
        { RocketIndex = rocket, PlacementSequence = placement, Up = up };
    }

    /// <summary>
    /// The body is checked before it is written as a single byte.
    /// </summary>
    private static void WritePlanetBody(BinaryWriter w, SpaceBody body)
    {
        if (!SpaceWorlds.IsBodyValid(body)) throw new InvalidDataException("invalid planet body");
        w.Write((byte)body);
    }

    private static void WritePlanetCell(BinaryWriter w, PlanetCell c)
    {
        WritePlanetBody(w, c.Body);
        w.Write(c.X); w.Write(c.Y); w.Write(c.Z);
    }

    /// <summary>
    /// Reads body, X, Y, Z. It rejects an invalid body, then any cell that
    /// PlanetaryUniverse.CanEditCell refuses.
    /// </summary>
    private static PlanetCell ReadPlanetCell(BinaryReader r)
    {
        var c = new PlanetCell((SpaceBody)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        if (!SpaceWorlds.IsBodyValid(c.Body)) throw new InvalidDataException("invalid planet body");
        if (!PlanetaryUniverse.CanEditCell(c)) throw new InvalidDataException("invalid planet cell");
        return c;
    }

    /// <summary>
    /// Byte values 251..255 are rejected. Any lower value is cast directly to BlockType.
    /// </summary>
    private static BlockType ReadPlanetBlock(BinaryReader r)
    {
        byte value = r.ReadByte();
        if (value >= 251)
            throw new InvalidDataException("invalid planet block");
        return (BlockType)value;
    }

    /// <summary>
    /// The limits of 4 actors and 4096 edits match the reader. The actor count is written as one
    /// byte and the edit count as an int.
    /// </summary>
    internal static void WritePlanetaryInput(BinaryWriter w, NetPlanetaryInput input)
    {
        if (input.Actors.Count > 4 || input.Edits.Count > 4096)
            throw new InvalidDataException("planet input limit");
        WriteWorldEdition(w, PlanetaryInputEditionMarker, input.Edition, input.PartsLayoutVersion);
        w.Write(input.Seed); w.Write(input.Baseline); w.Write(input.JoinMask);
        w.Write((byte)input.Actors.Count);
        foreach (var actor in input.Actors) WritePlanetActor(w, actor);
        w.Write(input.Edits.Count);
        // Each edit is written as sequence, local, cell, before block, after block, the order
        // ReadPlanetaryInput expects.
        foreach (var edit in input.Edits)
        { w.Write(edit.Sequence); w.Write(edit.Local); WritePlanetCell(w, edit.Cell); w.Write((byte)edit.Before); w.Write((byte)edit.After); }
    }

    /// <summary>
    /// Reads the edition header, seed, baseline and join mask, then the actors and the edit
    /// requests, checking each as it goes.
    /// </summary>
    internal static NetPlanetaryInput ReadPlanetaryInput(BinaryReader r)
    {
        var input = new NetPlanetaryInput
        {
            Edition = ReadPlanetaryEdition(r, PlanetaryInputEditionMarker, out int partsLayoutVersion),
            PartsLayoutVersion = partsLayoutVersion,
            Seed = r.ReadInt32(),
            Baseline = r.ReadUInt64(),
            JoinMask = r.ReadByte()
        };
        int actors = r.ReadByte();
        // The join mask must fit in four bits (at most 15).
        if (input.JoinMask > 15)
            throw new InvalidDataException("invalid planet join mask");
        if (actors > 4) throw new InvalidDataException("planet input actor limit");
        // Local ids must be unique within one input. Two actors with the same Local throw.
        HashSet<byte> localIds = [];
        for (int i = 0; i < actors; ++i)
        {
            var actor = ReadPlanetActor(r);
            if (!localIds.Add(actor.Id.Local))
                throw new InvalidDataException("duplicate local planet actor");
            input.Actors.Add(actor);
        }
        // The actors variable is reused here for the edit count, which is read as an int.
        actors = r.ReadInt32();
        if (actors is < 0 or > 4096)
            throw new InvalidDataException("planet edit request limit");
        for (int i = 0; i < actors; ++i)
        {
            int sequence = r.ReadInt32(); byte local = r.ReadByte();
            // The sequence must be positive and local must be in 1..4.
            if (sequence <= 0 || local is < 1 or > 4) throw new InvalidDataException("planet edit request identity");
            // C# evaluates arguments left to right, so the cell, before block and after block are
            // read in the order they were written.
            input.Edits.Add(new(sequence, local, ReadPlanetCell(r), ReadPlanetBlock(r), ReadPlanetBlock(r)));
        }
        // The message must use up the stream exactly. Any trailing byte is rejected.
        if (r.BaseStream.Position != r.BaseStream.Length)
            throw new InvalidDataException("unexpected planetary input bytes");
        return input;
    }

    /// <summary>
    /// Field order: edition, region text, seed, baseline, primary rocket, pilot, optional fleet,
    /// occupants with seats, actors, edit batch, town stories.
    /// </summary>
    internal static void WritePlanetarySnapshot(BinaryWriter w, NetPlanetarySnapshot s)
    {
        if (s.Actors.Count > MaxSnapshotPlayers || s.Occupants.Count > MaxSnapshotPlayers || s.Edits.Count > 4096)
            throw new InvalidDataException("planet snapshot limit");
        WriteWorldEdition(w, PlanetarySnapshotEditionMarker, s.Edition, s.PartsLayoutVersion);
        // A null SpaceRegions is written as the fixed default text. Anything longer than 256
        // throws.
        if ((s.SpaceRegions?.Length ?? 0) > 256)
            throw new InvalidDataException("planet region profile limit");
        WriteRocketSpaceText(w, s.SpaceRegions ?? "v1|", 256);
        w.Write(s.Seed); w.Write(s.Baseline);
        WritePlanetVector(w, s.Rocket.Position); WritePlanetVector(w, s.Rocket.Velocity);
        WritePlanetQuaternion(w, s.Rocket.Orientation);
        w.Write(s.Rocket.Landed); WritePlanetBody(w, s.Rocket.LandedBody); w.Write(s.Rocket.Time);
        WritePlanetId(w, s.Pilot);
        int fleet = s.Fleet?.Length ?? 0;
        // The fleet is either absent (0) or exactly 3 rockets with exactly 3 pilots.
        if (fleet != 0 && (fleet != 3 || s.Pilots?.Length != 3))
            throw new InvalidDataException("planet fleet size");
        w.Write((byte)fleet);
        for (int i = 0; i < fleet; ++i)
        {
            PlanetFlightSnapshot rocket = s.Fleet![i];
            WritePlanetVector(w, rocket.Position); WritePlanetVector(w, rocket.Velocity);
            WritePlanetQuaternion(w, rocket.Orientation);
            w.Write(rocket.Landed); WritePlanetBody(w, rocket.LandedBody); w.Write(rocket.Time);
            WritePlanetId(w, s.Pilots![i]);
        }
        w.Write((ushort)s.Occupants.Count);
        foreach (var occupant in s.Occupants)
        {
            WritePlanetId(w, occupant);
            // An occupant with no entry in Seats is written with seat 0.
            byte seat = 0;
            foreach (var entry in s.Seats)
                if (entry.Actor == occupant) { seat = entry.RocketIndex; break; }
            w.Write(seat);
        }
        w.Write((ushort)s.Actors.Count);
        foreach (var actor in s.Actors) WritePlanetActor(w, actor);
        // ResetEdits, EditAck, EditRemaining and the edit count come before the edits, in this
        // order.
        w.Write(s.ResetEdits); w.Write(s.EditAck); w.Write(s.EditRemaining); w.Write(s.Edits.Count);
        foreach (var edit in s.Edits) { WritePlanetCell(w, edit.Cell); w.Write((byte)edit.Block); }
        WriteTownStories(w, s.TownStories);
    }

    /// <summary>
    /// Checks each field in write order, then checks cross-references between the fleet, seats and
    /// actors before reading the edits.
    /// </summary>
    internal static NetPlanetarySnapshot ReadPlanetarySnapshot(BinaryReader r)
    {
        var edition = ReadPlanetaryEdition(r, PlanetarySnapshotEditionMarker, out int partsLayoutVersion);
        string spaceRegions = ReadRocketSpaceText(r, 256);
        var s = new NetPlanetarySnapshot
        {
            SpaceRegions = spaceRegions,
            Edition = edition,
            PartsLayoutVersion = partsLayoutVersion,
            Seed = r.ReadInt32(),
            Baseline = r.ReadUInt64()
        };
        var rocketPos = ReadPlanetVector(r); var rocketVel = ReadPlanetVelocity(r);
        var rocketOrientation = ReadPlanetQuaternion(r);
        bool landed = r.ReadBoolean(); SpaceBody rocketWorld = (SpaceBody)r.ReadByte(); double rocketTime = r.ReadDouble();
        if (!SpaceWorlds.IsBodyValid(rocketWorld) || !double.IsFinite(rocketTime) || rocketTime < 0)
            throw new InvalidDataException("invalid planet rocket state");
        s.Rocket = new(rocketPos, rocketVel, rocketOrientation, landed, rocketWorld, rocketTime);
        // The pilot may be the default id.
        s.Pilot = ReadPlanetId(r, true);
        int fleet = r.ReadByte();
        if (fleet is not 0 and not 3) throw new InvalidDataException("planet fleet size");
        s.Fleet = new PlanetFlightSnapshot[fleet]; s.Pilots = new PlanetaryPeerActor[fleet];
        for (int i = 0; i < fleet; ++i)
        {
            var position = ReadPlanetVector(r); var velocity = ReadPlanetVelocity(r);
            var orientation = ReadPlanetQuaternion(r);
            bool isLanded = r.ReadBoolean(); SpaceBody world = (SpaceBody)r.ReadByte(); double time = r.ReadDouble();
            if (!SpaceWorlds.IsBodyValid(world) || !double.IsFinite(time) || time < 0)
                throw new InvalidDataException("invalid planet fleet state");
            s.Fleet[i] = new(position, velocity, orientation, isLanded, world, time);
            s.Pilots[i] = ReadPlanetId(r, true);
        }
        // When a fleet is present, its first rocket and pilot must equal the primary Rocket and
        // Pilot read earlier.
        if (fleet > 0 && (s.Fleet[0] != s.Rocket || s.Pilots[0] != s.Pilot))
            throw new InvalidDataException("inconsistent primary rocket");
        int occupants = r.ReadUInt16(); if (occupants > MaxSnapshotPlayers) throw new InvalidDataException("planet occupant limit");
        HashSet<PlanetaryPeerActor> seen = [];
        for (int i = 0; i < occupants; ++i)
        {
            var occupant = ReadPlanetId(r);
            byte seat = r.ReadByte();
            // The seat must be 0..2 and each occupant may appear only once.
            if (seat > 2 || !seen.Add(occupant)) throw new InvalidDataException("invalid planet occupant");
            s.Occupants.Add(occupant); s.Seats.Add(new(occupant, seat));
        }
        int actors = r.ReadUInt16();
        if (actors > MaxSnapshotPlayers) throw new InvalidDataException("planet actor limit");
        // The set is cleared and reused, now to reject duplicate actor ids.
        seen.Clear();
        for (int i = 0; i < actors; ++i)
        {
            var actor = ReadPlanetActor(r);
            if (!seen.Add(actor.Id)) throw new InvalidDataException("duplicate planet actor");
            s.Actors.Add(actor);
        }
        // Only checked when a fleet exists. Every non-default pilot must be unique and seated at
        // its own index, so Pilots[1] needs seat 1. Each actor's Mounted must match whether it has
        // a seat, and its RocketIndex must equal that seat, or -1 when it is not mounted.
        if (fleet > 0)
        {
            Dictionary<PlanetaryPeerActor, int> seats = [];
            // Dictionary.Add cannot hit a duplicate key here because occupants were already
            // checked for uniqueness.
            foreach (var entry in s.Seats) seats.Add(entry.Actor, entry.RocketIndex);
            HashSet<PlanetaryPeerActor> pilots = [];
            for (int i = 0; i < 3; ++i)
                if (s.Pilots[i] != default &&
                    (!pilots.Add(s.Pilots[i]) || !seats.TryGetValue(s.Pilots[i], out int seat) || seat != i))
                    throw new InvalidDataException("invalid planet pilot seat");
            foreach (var actor in s.Actors)
                if (actor.Mounted != seats.TryGetValue(actor.Id, out int seat) ||
                    actor.RocketIndex != (actor.Mounted ? seat : -1))
                    throw new InvalidDataException("inconsistent planet actor seat");
        }
        s.ResetEdits = r.ReadBoolean(); s.EditAck = r.ReadInt32(); s.EditRemaining = r.ReadInt32();
        int edits = r.ReadInt32();
        // Negative counters or more than 4096 edits are rejected before any edit is read.
        if (s.EditAck < 0 || s.EditRemaining < 0 || edits < 0 || edits > 4096)
            throw new InvalidDataException("planet edit batch limit");
        for (int i = 0; i < edits; ++i) s.Edits.Add(new(ReadPlanetCell(r), ReadPlanetBlock(r)));
        s.TownStories = ReadTownStories(r);
        // As with planetary input, the snapshot must be the last content in the stream.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("unexpected planetary snapshot bytes");
        return s;
    }

    /// <summary>
    /// Action must be 0..3. Action 0 needs no block coordinates, while any other action needs a
    /// positive sequence and valid coordinates. The pose must always be finite.
    /// </summary>
    internal static bool ValidSeatInput(NetSeatInput command) =>
        command.LocalSlot is >= 1 and <= 4 && command.ActionSequence >= 0 &&
        command.Action is >= 0 and <= 3 &&
        (command.Action == 0 || (command.ActionSequence > 0 && ValidSeatCoordinates(command.X, command.Y, command.Z))) &&
        IsFinitePose(command.Pos, command.Yaw, command.Pitch);

    /// <summary>
    /// X and Z must be in 0..16383 and Y in 1..599.
    /// </summary>
    internal static bool ValidSeatCoordinates(int x, int y, int z) =>
        x >= 0 && x < 16384 && z >= 0 && z < 16384 &&
        y >= 1 && y < 600;

    /// <summary>
    /// The position must match the pose from Simulation.TryGetSeatPose within a squared distance of
    /// 1e-5. Yaw must match within 1e-4 radians, with the difference wrapped by IEEERemainder so
    /// that 2π plus 0.00005 still passes.
    /// </summary>
    internal static bool ValidSeatState(NetSeatState state) =>
        state.Peer is >= 1 and <= MaxSnapshotPlayers && state.Local is >= 1 and <= 4 &&
        ValidSeatCoordinates(state.X, state.Y, state.Z) &&
        Simulation.TryGetSeatPose(state.X, state.Y, state.Z, state.Type, state.Place,
            out Vector3 pose, out float poseYaw) &&
        IsFinitePose(state.Pos, state.Yaw, 0f) && Vector3.DistanceSquared(state.Pos, pose) < .00001f &&
        MathF.Abs(MathF.IEEERemainder(state.Yaw - poseYaw, MathF.Tau)) < .0001f;

    /// <summary>
    /// Peer must be at least 2, the sequence positive and the position finite.
    /// </summary>
    internal static bool ValidSeatReply(NetSeatReply reply) =>
        reply.Peer is >= 2 and <= MaxSnapshotPlayers && reply.Local is >= 1 and <= 4 &&
        reply.Sequence > 0 && IsFinitePose(reply.Pos, 0f, 0f);

    /// <summary>
    /// Peer falls back to Slot when PeerSlot is not set, and local falls back to 1. Crouching and
    /// sitting at once is rejected. A player who is not sitting passes once the pose is finite. A
    /// sitting player needs a seat state with the same peer and local, and a matching position and
    /// wrapped yaw within the same tolerances as ValidSeatState.
    /// </summary>
    internal static bool ValidSeatPosture(NetRemotePlayer player, IReadOnlyList<NetSeatState> seats)
    {
        int peer = player.PeerSlot > 0 ? player.PeerSlot : player.Slot, local = player.LocalSlot > 0 ? player.LocalSlot : 1;
        if (peer is < 1 or > MaxSnapshotPlayers || local is < 1 or > 4 ||
            player.Slot <= 0 || (player.Crouching && player.Sitting) ||
            !IsFinitePose(player.Pos, player.Yaw, player.Pitch)) return false;
        if (!player.Sitting) return true;
        foreach (NetSeatState state in seats)
            if (state.Peer == peer && state.Local == local && Vector3.DistanceSquared(state.Pos, player.Pos) < .00001f &&
                MathF.Abs(MathF.IEEERemainder(state.Yaw - player.Yaw, MathF.Tau)) < .0001f) return true;
        return false;
    }

    /// <summary>
    /// Uses the same marker probe as ReadMiniGameSnapshot. It consumes the 4-byte marker and
    /// returns true on a match, and otherwise restores the position and returns false.
    /// </summary>
    private static bool FindSeatingSection(BinaryReader reader, int marker)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4L) return false;
        if (reader.ReadInt32() == marker) return true;
        reader.BaseStream.Position = start;
        return false;
    }
}
