/*
 * Encodes, decodes and checks optional sections of a network snapshot or input: shared vehicle
 * state with an optional block of two texts, world attraction sites, and the world edition. Each
 * section begins with an int marker. Readers peek at the marker and, when it is absent or fewer
 * than four bytes remain, rewind the stream so the next reader sees the same position. Writers run
 * the same validity checks as readers before emitting anything, so a bad snapshot throws instead
 * of producing bytes the other side would reject. Malformed content that follows a marker always
 * throws InvalidDataException.
 */
using System.IO;
using System.Numerics;

namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// Reads a length-prefixed UTF-8 string and limits it twice. The byte count may be at most four
    /// times max, allowing up to four bytes per character; with max 256 that is 1024 bytes. The
    /// decoded string may then hold at most max UTF-16 characters.
    /// </summary>
    private static string ReadRocketSpaceText(BinaryReader reader, int max)
    {
        var count = reader.ReadUInt16();
        // The count is checked against the bytes left because ReadBytes returns a shorter array at
        // end of stream rather than throwing, which would decode a cut-off string.
        if (count > max * 4 || count > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("bad rocket space text length");
        // The second constructor argument makes invalid byte sequences throw rather than being
        // replaced with substitute characters; no byte order mark is expected.
        var text = new System.Text.UTF8Encoding(false, true).GetString(
            reader.ReadBytes(count));
        if (text.Length > max)
            throw new InvalidDataException("bad rocket space text");
        return text;
    }

    /// <summary>The shared vehicles every snapshot carries, by network index 0..5.</summary>
    private const int SharedVehicles = 6;

    /// <summary>
    /// Writer and reader share this predicate. Null texts pass because a lifted comparison with
    /// null is false, and their limits of 256 and 512 match the ones passed to the text reader.
    /// Exactly six vehicles are required, and every list must stay within its maximum.
    /// </summary>
    internal static bool ValidVehicleSnapshot(NetSnapshot snapshot)
    {
        if (snapshot.SpaceRegions?.Length > 256 ||
            snapshot.RocketSpaceFlight?.Length > 512)
            return false;
        if (snapshot.Vehicles is null || snapshot.Vehicles.Count != SharedVehicles ||
            snapshot.DockedVehicles.Count > MaxDockedVehicleStates ||
            snapshot.ClaimedBoatKeys.Count > MaxClaimedBoatKeys ||
            snapshot.VehicleTrainTrack.Count > MaxVehicleTrackPoints ||
            snapshot.VehicleReplies.Count > MaxVehicleReplies || !IsFinitePose(snapshot.VehiclePlane2Pos,
                snapshot.VehiclePlane2Yaw, 0f))
            return false;
        // A bitmask of indexes already met: index 3 sets bit 8, so a second vehicle with index 3
        // fails. With six entries and no repeats, indexes 0 to 5 each appear exactly once.
        var seen = 0;
        // Each owned vehicle needs a distinct (OwnerSlot, OwnerLocalSlot) pair, so no local player
        // owns two vehicles.
        var ownerLocals = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var vehicle in snapshot.Vehicles)
        {
            // OwnerSlot 0 means unowned and must come with local slot 0; any owner needs a local
            // slot from 1 to 4, and a dead vehicle must be unowned. Variant may range up to 4 for
            // index 3, up to 2 for index 5, and must be 0 for every other index.
            if (vehicle.Index < 0 || vehicle.Index > SharedVehicles - 1 || (seen & 1 << vehicle.Index) != 0 ||
                !IsFinitePose(vehicle.Pos, vehicle.Yaw, vehicle.Pitch) ||
                !IsFinitePose(vehicle.Velocity, vehicle.Roll, 0f) || !VehicleFloat(vehicle.Progress) ||
                !VehicleFloat(vehicle.Speed) || vehicle.OwnerSlot < 0 || vehicle.OwnerSlot > MaxSnapshotPlayers ||
                vehicle.OwnerLocalSlot < 0 || vehicle.OwnerLocalSlot > 4 ||
                (vehicle.OwnerSlot == 0) != (vehicle.OwnerLocalSlot == 0) ||
                (!vehicle.Alive && vehicle.OwnerSlot != 0) ||
                vehicle.Variant < 0 || vehicle.Variant > (vehicle.Index == 3
                    ? 4 : vehicle.Index == 5 ? 2 : 0) ||
                (vehicle.OwnerSlot != 0 && !ownerLocals.Add((vehicle.OwnerSlot, vehicle.OwnerLocalSlot))))
                return false;
            seen |= 1 << vehicle.Index;
        }
        foreach (var boat in snapshot.DockedVehicles)
            if (!ValidDockedVehicle(boat))
                return false;
        foreach (var point in snapshot.VehicleTrainTrack)
            if (!IsFinitePose(point, 0f, 0f))
                return false;
        // A reply needs a slot from 2 to MaxSnapshotPlayers and a local slot from 1 to 4.
        // VehicleIndex -1 is allowed alongside 0 to 5, and each (Slot, LocalSlot) pair may send
        // only one reply.
        var replyActors = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var reply in snapshot.VehicleReplies)
        {
            if (reply.Slot < 2 || reply.Slot > MaxSnapshotPlayers || reply.LocalSlot < 1 || reply.LocalSlot > 4 ||
                reply.ActionSequence < 0 || reply.VehicleIndex is < -1 or > SharedVehicles - 1 ||
                !IsFinitePose(reply.Pos, 0f, 0f) || !replyActors.Add((reply.Slot, reply.LocalSlot)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Writes nothing when HasVehicleState is false, so the reader finds no marker and leaves the
    /// state unset. Validation runs before the marker is written, which keeps the byte casts below
    /// lossless: Index is at most 5, local slots at most 4, Variant at most 4.
    /// </summary>
    private static void WriteVehicleSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasVehicleState) return;
        if (!ValidVehicleSnapshot(snapshot))
            throw new InvalidDataException("bad vehicle snapshot");
        writer.Write(SnapshotVehiclesMarker);
        // Vehicles are written in list order without a count; the reader always reads exactly six
        // records, and the field order here must match the reader's initializer.
        foreach (var vehicle in snapshot.Vehicles)
        {
            writer.Write((byte)vehicle.Index);
            writer.Write(vehicle.Alive);
            WriteVector(writer, vehicle.Pos);
            WriteVector(writer, vehicle.Velocity);
            writer.Write(vehicle.Yaw);
            writer.Write(vehicle.Pitch);
            writer.Write(vehicle.Roll);
            writer.Write(vehicle.Progress);
            writer.Write(vehicle.Speed);
            writer.Write(vehicle.OwnerSlot);
            writer.Write((byte)vehicle.OwnerLocalSlot);
            writer.Write((byte)vehicle.Variant);
            writer.Write(vehicle.Firing);
        }
        writer.Write(snapshot.VehiclePlane2Alive);
        writer.Write(snapshot.VehiclePlane2Found);
        WriteVector(writer, snapshot.VehiclePlane2Pos);
        writer.Write(snapshot.VehiclePlane2Yaw);
        writer.Write(snapshot.DockedVehicles.Count);
        foreach (var boat in snapshot.DockedVehicles)
        {
            WriteVector(writer, boat.Pos);
            writer.Write(boat.Yaw);
            writer.Write((byte)boat.Kind);
        }
        writer.Write(snapshot.ClaimedBoatKeys.Count);
        foreach (var key in snapshot.ClaimedBoatKeys)
            writer.Write(key);
        writer.Write(snapshot.VehicleTrainTrack.Count);
        foreach (var point in snapshot.VehicleTrainTrack)
            WriteVector(writer, point);
        writer.Write(snapshot.VehicleTrainTrackClosed);
        writer.Write(snapshot.VehicleHasBuildableTrain);
        writer.Write(snapshot.VehicleReplies.Count);
        foreach (var reply in snapshot.VehicleReplies)
        {
            writer.Write(reply.Slot);
            writer.Write((byte)reply.LocalSlot);
            writer.Write(reply.ActionSequence);
            // The signed byte cast keeps -1 intact on the wire.
            writer.Write((sbyte)reply.VehicleIndex);
            WriteVector(writer, reply.Pos);
        }
        // The text block is written only when at least one text exists. Bit 1 marks regions and
        // bit 2 marks flight, so the flags byte is 1, 2 or 3; the reader rejects 0.
        if (snapshot.SpaceRegions is not null || snapshot.RocketSpaceFlight is not null)
        {
            writer.Write(SnapshotRocketSpaceMarker);
            var fields = (byte)((snapshot.SpaceRegions is null ? 0 : 1) |
                (snapshot.RocketSpaceFlight is null ? 0 : 2));
            writer.Write(fields);
            if (snapshot.SpaceRegions is not null)
                WriteRocketSpaceText(writer, snapshot.SpaceRegions, 256);
            if (snapshot.RocketSpaceFlight is not null)
                WriteRocketSpaceText(writer, snapshot.RocketSpaceFlight, 512);
        }
    }

    /// <summary>
    /// A missing marker restores the position and returns with HasVehicleState unchanged. Raw
    /// values go straight into the snapshot and are only checked at the end, so a bad index or
    /// owner read here is caught by the final validation.
    /// </summary>
    private static void ReadVehicleSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        var start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4 || reader.ReadInt32() != SnapshotVehiclesMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        for (var i = 0; i < SharedVehicles; i++)
        {
            snapshot.Vehicles.Add(new()
            {
                Index = reader.ReadByte(), Alive = reader.ReadBoolean(), Pos = ReadVector(reader),
                Velocity = ReadVector(reader), Yaw = reader.ReadSingle(), Pitch = reader.ReadSingle(),
                Roll = reader.ReadSingle(), Progress = reader.ReadSingle(), Speed = reader.ReadSingle(),
                OwnerSlot = reader.ReadInt32(), OwnerLocalSlot = reader.ReadByte(),
                Variant = reader.ReadByte(), Firing = reader.ReadBoolean()
            });
        }
        snapshot.VehiclePlane2Alive = reader.ReadBoolean();
        snapshot.VehiclePlane2Found = reader.ReadBoolean();
        snapshot.VehiclePlane2Pos = ReadVector(reader);
        snapshot.VehiclePlane2Yaw = reader.ReadSingle();
        // Each list is preceded by a count that is checked against its maximum before the loop
        // runs.
        var docked = ReadVehicleCount(reader, MaxDockedVehicleStates);
        for (var i = 0; i < docked; i++)
            snapshot.DockedVehicles.Add(new()
            {
                Pos = ReadVector(reader), Yaw = reader.ReadSingle(), Kind = reader.ReadByte()
            });
        var claimed = ReadVehicleCount(reader, MaxClaimedBoatKeys);
        for (var i = 0; i < claimed; i++) snapshot.ClaimedBoatKeys.Add(reader.ReadInt64());
        var track = ReadVehicleCount(reader, MaxVehicleTrackPoints);
        for (var i = 0; i < track; i++) snapshot.VehicleTrainTrack.Add(ReadVector(reader));
        // These flags are read as bytes and must be exactly 0 or 1, which is stricter than
        // ReadBoolean.
        var closed = reader.ReadByte();
        var buildable = reader.ReadByte();
        if (closed > 1 || buildable > 1) throw new InvalidDataException("bad train track flags");
        snapshot.VehicleTrainTrackClosed = closed != 0;
        snapshot.VehicleHasBuildableTrain = buildable != 0;
        var replies = ReadVehicleCount(reader, MaxVehicleReplies);
        for (var i = 0; i < replies; i++)
            snapshot.VehicleReplies.Add(new()
            {
                Slot = reader.ReadInt32(), LocalSlot = reader.ReadByte(),
                ActionSequence = reader.ReadInt32(), VehicleIndex = reader.ReadSByte(),
                Pos = ReadVector(reader)
            });
        // The text block is optional and may trail the replies; if its marker is missing, the
        // position is restored.
        var rocketStart = reader.BaseStream.Position;
        if (reader.BaseStream.Length - rocketStart >= 4 &&
            reader.ReadInt32() == SnapshotRocketSpaceMarker)
        {
            var fields = reader.ReadByte();
            if (fields is < 1 or > 3) throw new InvalidDataException("bad rocket space snapshot fields");
            if ((fields & 1) != 0)
                snapshot.SpaceRegions = ReadRocketSpaceText(reader, 256);
            if ((fields & 2) != 0)
                snapshot.RocketSpaceFlight = ReadRocketSpaceText(reader, 512);
        }
        else reader.BaseStream.Position = rocketStart;
        // HasVehicleState is set only after the whole section passes the writer's own checks.
        if (!ValidVehicleSnapshot(snapshot)) throw new InvalidDataException("bad vehicle snapshot");
        snapshot.HasVehicleState = true;
    }

    /// <summary>
    /// Maps an attraction id to its wire byte, 1 to 42. Any unknown id, including null, falls to
    /// the discard arm and gives 0, which ValidWorldAttractionSite rejects. This table and
    /// AttractionId must stay exact inverses.
    /// </summary>
    private static byte AttractionWireId(string id) => id switch
    {
        "eiffel" => 1, "ski" => 2, "park" => 3,
        "pool" => 4, "station" => 5, "picnic" => 6,
        "lighthouse" => 7, "observatory" => 8,
        "pavilion" => 9, "mushroom" => 10,
        "archhall" => 11, "workshop" => 12,
        "brickhome" => 13, "brickpark" => 14,
        "brickice" => 15, "brickairport" => 16,
        "brickfire" => 17, "brickpolice" => 18,
        "bricktrain" => 19, "brickspace" => 20,
        "brickheli" => 21, "brickski" => 22,
        "brickrace" => 23, "brickshops" => 24,
        "brickdisco" => 25, "brickbowling" => 26,
        "brickarchery" => 27, "friendscafe" => 28,
        "friendsanimals" => 29, "friendsbeach" => 30,
        "friendsmusic" => 31, "friendspool" => 32,
        "friendsvet" => 33, "friendscamp" => 34,
        "friendsbakery" => 35, "friendsgarden" => 36,
        "friendsmarina" => 37, "friendslibrary" => 38,
        "friendscinema" => 39, "friendshotel" => 40,
        "friendsmarket" => 41, "friendsworkshop" => 42, _ => 0
    };

    /// <summary>
    /// Inverse of AttractionWireId. Byte 0 or anything above 42 gives null, and that null id then
    /// maps back to 0 and fails validation.
    /// </summary>
    private static string? AttractionId(byte id) => id switch
    {
        1 => "eiffel", 2 => "ski", 3 => "park",
        4 => "pool", 5 => "station", 6 => "picnic",
        7 => "lighthouse", 8 => "observatory",
        9 => "pavilion", 10 => "mushroom",
        11 => "archhall", 12 => "workshop",
        13 => "brickhome", 14 => "brickpark",
        15 => "brickice", 16 => "brickairport",
        17 => "brickfire", 18 => "brickpolice",
        19 => "bricktrain", 20 => "brickspace",
        21 => "brickheli", 22 => "brickski",
        23 => "brickrace", 24 => "brickshops",
        25 => "brickdisco", 26 => "brickbowling",
        27 => "brickarchery", 28 => "friendscafe",
        29 => "friendsanimals", 30 => "friendsbeach",
        31 => "friendsmusic", 32 => "friendspool",
        33 => "friendsvet", 34 => "friendscamp",
        35 => "friendsbakery", 36 => "friendsgarden",
        37 => "friendsmarina", 38 => "friendslibrary",
        39 => "friendscinema", 40 => "friendshotel",
        41 => "friendsmarket", 42 => "friendsworkshop", _ => null
    };

    /// <summary>
    /// The unsigned casts fold each lower bound into one comparison. X and Z must be 0 to 16383,
    /// since a negative value wraps to a huge number. BaseY must be 1 to 599: BaseY 0 becomes -1,
    /// which wraps and fails. QuarterTurns must be 0 to 3.
    /// </summary>
    internal static bool ValidWorldAttractionSite(NetWorldAttractionSite site) =>
        AttractionWireId(site.Id) != 0 && (uint)site.X < 16384 &&
        (uint)site.Z < 16384 && (uint)(site.BaseY - 1) < 599 &&
        (uint)site.QuarterTurns <= 3;

    /// <summary>
    /// Checks every site and rejects repeated ids before writing the marker, so a throw leaves the
    /// writer untouched. The count is written as a single byte.
    /// </summary>
    private static void WriteWorldAttractionsSnapshot(
        BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasWorldAttractionState) return;
        if (snapshot.WorldAttractionSites.Count > MaximumWorldAttractions)
            throw new InvalidDataException("too many world attraction sites");
        var ids = new System.Collections.Generic.HashSet<string>();
        foreach (var site in snapshot.WorldAttractionSites)
            if (!ValidWorldAttractionSite(site) || !ids.Add(site.Id))
                throw new InvalidDataException("invalid world attraction site");
        writer.Write(WorldAttractionsSnapshotMarker);
        writer.Write(WorldAttractionsLayout);
        writer.Write((byte)snapshot.WorldAttractionSites.Count);
        foreach (var site in snapshot.WorldAttractionSites)
        {
            writer.Write(AttractionWireId(site.Id));
            writer.Write(site.X);
            writer.Write(site.BaseY);
            writer.Write(site.Z);
            writer.Write(site.QuarterTurns);
        }
    }

    private static void ReadWorldAttractionsSnapshot(
        BinaryReader reader, NetSnapshot snapshot)
    {
        var start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4) return;
        if (reader.ReadInt32() != WorldAttractionsSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        if (reader.BaseStream.Length - reader.BaseStream.Position < 2)
            throw new InvalidDataException("truncated world attraction header");
        var layout = reader.ReadByte();
        var count = reader.ReadByte();
        // Each site takes 17 bytes: one id byte and four 32-bit ints. Three sites therefore need
        // 51 bytes, checked up front before any site is read.
        if (layout != WorldAttractionsLayout || count > MaximumWorldAttractions ||
            reader.BaseStream.Length - reader.BaseStream.Position < count * 17)
            throw new InvalidDataException("invalid world attraction layout or count");
        // Sites are gathered in a local list and replace the snapshot's list only after all pass,
        // so a throw leaves the existing sites as they were.
        var sites = new System.Collections.Generic.List<NetWorldAttractionSite>(count);
        var ids = new System.Collections.Generic.HashSet<string>();
        for (var i = 0; i < count; i++)
        {
            var id = AttractionId(reader.ReadByte());
            // C# evaluates arguments left to right, so the four ints are taken in the order the
            // writer emitted them: X, BaseY, Z, QuarterTurns.
            var site = new NetWorldAttractionSite(id, reader.ReadInt32(), reader.ReadInt32(),
                reader.ReadInt32(), reader.ReadInt32());
            if (!ValidWorldAttractionSite(site) || !ids.Add(site.Id))
                throw new InvalidDataException("invalid world attraction site");
            sites.Add(site);
        }
        snapshot.WorldAttractionSites.Clear();
        snapshot.WorldAttractionSites.AddRange(sites);
        snapshot.HasWorldAttractionState = true;
    }

    /// <summary>
    /// Writes the marker, a layout byte, the edition byte, and a parts-layout byte that is 0 unless
    /// the edition is Parts.
    /// </summary>
    private static void WriteWorldEdition(BinaryWriter writer, int marker,
        WorldEdition edition, int partsLayoutVersion)
    {
        if (!WorldEditions.IsValid(edition))
            throw new InvalidDataException("unknown world edition");
        if (edition == WorldEdition.Parts && !BrickCityPlan.IsNetworkLayout(partsLayoutVersion))
            throw new InvalidDataException("unknown component world layout");
        writer.Write(marker);
        // New clients retain layout-1-only component snapshots too, so all
        // versioned editions can be compatibly distinguished after travel.
        writer.Write(WorldEditionLayout);
        writer.Write((byte)edition);
        writer.Write((byte)(edition == WorldEdition.Parts ? partsLayoutVersion : 0));
    }

    /// <summary>
    /// Returns false with Classic and 0 when the marker is absent, rewinding if four bytes were
    /// read. Layout 1 has no third byte: Parts implies parts layout 1, and any other edition
    /// implies 0. Layout 2 carries that byte explicitly; for Parts it must be a known network
    /// layout, and otherwise it must be 0.
    /// </summary>
    private static bool ReadWorldEdition(BinaryReader reader, int marker,
        out WorldEdition edition, out int partsLayoutVersion)
    {
        edition = WorldEdition.Classic;
        partsLayoutVersion = 0;
        var start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4) return false;
        if (reader.ReadInt32() != marker)
        {
            reader.BaseStream.Position = start;
            return false;
        }
        if (reader.BaseStream.Length - reader.BaseStream.Position < 2)
            throw new InvalidDataException("truncated world edition");
        var layout = reader.ReadByte();
        edition = (WorldEdition)reader.ReadByte();
        if ((layout is < 1 or > 2) ||
            !WorldEditions.IsValid(edition))
            throw new InvalidDataException("unknown world edition layout");

        if (layout == 1)
        {
            partsLayoutVersion = edition == WorldEdition.Parts ? 1 : 0;
        }
        else
        {
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                throw new InvalidDataException("truncated component world layout");
            partsLayoutVersion = reader.ReadByte();
            if (edition == WorldEdition.Parts ?
                    !BrickCityPlan.IsNetworkLayout(partsLayoutVersion) :
                    partsLayoutVersion != 0)
                throw new InvalidDataException("unknown component world layout");
        }
        return true;
    }

    /// <summary>
    /// Emits the section whenever the input has a world identity or an edition, so identity-bearing
    /// inputs always carry one.
    /// </summary>
    private static void WriteWorldEditionInput(BinaryWriter writer, NetInput input)
    {
        if (input.HasWorldIdentity || input.HasWorldEdition)
            WriteWorldEdition(writer, WorldEditionInputMarker, input.Edition,
                input.PartsLayoutVersion);
    }

    /// <summary>
    /// Relies on HasWorldIdentity and ProtocolVersion already being set on input. From protocol 37
    /// on, an input with a world identity but no edition section is rejected.
    /// </summary>
    private static void ReadWorldEditionInput(BinaryReader reader, ref NetInput input)
    {
        input.HasWorldEdition = ReadWorldEdition(reader, WorldEditionInputMarker,
            out var edition, out var parts);
        input.Edition = edition;
        input.PartsLayoutVersion = parts;
        if (input.HasWorldIdentity && input.ProtocolVersion >= 37 && !input.HasWorldEdition)
            throw new InvalidDataException("world edition is required by LAN protocol 37");
    }

    private static void WriteWorldEditionSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (snapshot.HasWorldIdentity || snapshot.HasWorldEdition)
            WriteWorldEdition(writer, WorldEditionSnapshotMarker, snapshot.Edition,
                snapshot.PartsLayoutVersion);
    }

    /// <summary>
    /// Same rule as ReadWorldEditionInput, applied to a snapshot.
    /// </summary>
    private static void ReadWorldEditionSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        snapshot.HasWorldEdition = ReadWorldEdition(reader, WorldEditionSnapshotMarker,
            out var edition, out var parts);
        snapshot.Edition = edition;
        snapshot.PartsLayoutVersion = parts;
        if (snapshot.HasWorldIdentity && snapshot.ProtocolVersion >= 37 && !snapshot.HasWorldEdition)
            throw new InvalidDataException("world edition is required by LAN protocol 37");
    }
}

/// <summary>
/// A positional record struct, so two values compare equal when all six fields match.
/// </summary>
public readonly record struct NetBrickActivityInput(
    byte Local, int Sequence, byte Station, System.Numerics.Vector3 Position,
    float Yaw, float Pitch);
