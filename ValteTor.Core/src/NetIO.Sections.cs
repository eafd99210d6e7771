/*
 * Writes and reads the optional sections that follow the block deltas in client input and follow
 * the host snapshot. Every Write method returns without output when it has nothing to send and
 * otherwise writes its marker, a count and fixed-order fields. Every Read method uses
 * TryReadCircuitMarker, so it returns untouched when its marker is absent. Entries are checked on
 * both ends and any breach throws InvalidDataException. The block-delta extras write one entry per
 * delta and are checked against the deltas already read, so they can only be read after the block
 * deltas themselves.
 */
using System.IO;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The optional input and snapshot sections of the block-delta extras, circuits, cake carrying,
/// the build contest and the part world. Each section starts with its own marker and is left out
/// when it has nothing to say; a reader that finds another marker rewinds and lets the next
/// section try.
/// </summary>
internal static partial class NetIO
{
    /// <summary>
    /// Caps on list sizes. They are checked before a count is written or looped over, so a count
    /// read off the wire cannot drive a read loop past them.
    /// </summary>
    private const int MaxCircuitConveyors = 32_768;
    private const int MaxCircuitDevices = 2048;
    private const int MaxCakeCarryStates = 1024;
    private const int MaxPartEditorReplies = 1024;

    /// <summary>Reads a section marker; false (and the position restored) when another section or nothing follows.</summary>
    private static bool TryReadCircuitMarker(BinaryReader reader, int marker)
    {
        // The position is saved before reading so a mismatched marker can be undone. This relies
        // on a seekable stream.
        long start = reader.BaseStream.Position;
        // Fewer than four bytes left (for example at Length - 3) means no marker can follow, so it
        // returns false without reading anything.
        if (reader.BaseStream.Length - start < sizeof(int)) return false;
        if (reader.ReadInt32() == marker) return true;
        reader.BaseStream.Position = start;
        return false;
    }

    /// <summary>X and Z inside the 16384-block world, Y inside the tallest world (1024 layers).</summary>
    private static bool ValidCircuitCoordinates(int x, int y, int z) =>
        x is >= 0 and < 16384 && z is >= 0 and < 16384 && y is >= 0 and < 1024;

    /// <summary>
    /// Besides the bounds, the block byte must be below 251, as for block deltas, and
    /// CircuitSettingPolicy decides whether the setting suits that block.
    /// </summary>
    private static bool ValidCircuitSetting(NetCircuitSetting setting) =>
        ValidCircuitCoordinates(setting.X, setting.Y, setting.Z) && (byte)setting.Block < 251 &&
        CircuitSettingPolicy.IsValid(setting.Block, setting.Setting);

    /// <summary>
    /// The writer sends the count it was given, and a null delta list counts as 0 here. Writer and
    /// reader therefore agree only when the caller passes the number of deltas actually written.
    /// </summary>
    private static void ReadDeltaCount(BinaryReader reader, NetInput input, string what)
    {
        int count = reader.ReadInt32();
        if (count != (input.BlockDeltas?.Count ?? 0))
            throw new InvalidDataException($"{what} does not match the block deltas");
    }

    // ----- block-delta extras -----

    /// <summary>
    /// The conditions of the sent deltas: per delta whether it is conditional, the block it
    /// expects and the circuit settings it expects and restores (undo of a build, a cake bite).
    /// </summary>
    private static void WriteBuildUndoInput(BinaryWriter writer, NetInput input, int blockCount)
    {
        // A section is written only if at least one delta carries a condition. The loop stops at
        // the first such delta.
        if (input.BlockDeltas is null || blockCount == 0) return;
        bool any = false;
        for (int i = 0; i < blockCount && !any; i++)
        {
            var d = input.BlockDeltas[i];
            any = d.IsConditional || d.ExpectedCircuitSetting.HasValue || d.RestoreCircuitSetting.HasValue;
        }
        if (!any) return;
        writer.Write(InputBuildUndoMarker);
        writer.Write(blockCount);
        for (int i = 0; i < blockCount; i++)
        {
            var d = input.BlockDeltas[i];
            // Bit 1 means conditional, bit 2 means an expected setting follows and bit 4 means a
            // restore setting follows. A conditional delta with only a restore gives 1 | 4 = 5,
            // followed by the expected block byte and one 4-byte setting.
            byte flags = (byte)((d.IsConditional ? 1 : 0) | (d.ExpectedCircuitSetting.HasValue ? 2 : 0) | (d.RestoreCircuitSetting.HasValue ? 4 : 0));
            writer.Write(flags);
            writer.Write((byte)d.ExpectedBlock);
            if (d.ExpectedCircuitSetting is { } expected) writer.Write(expected);
            if (d.RestoreCircuitSetting is { } restore) writer.Write(restore);
        }
    }

    private static void ReadBuildUndoInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, InputBuildUndoMarker)) return;
        ReadDeltaCount(reader, input, "build undo section");
        var deltas = input.BlockDeltas;
        for (int i = 0; i < (deltas?.Count ?? 0); i++)
        {
            byte flags = reader.ReadByte();
            // Any bit above the three known ones (flags & ~7) makes the whole input invalid.
            if ((flags & ~7) != 0) throw new InvalidDataException("bad build undo flags");
            // Each delta is copied out, updated and stored back at the same index so the list
            // holds the new values.
            var d = deltas![i];
            d.IsConditional = (flags & 1) != 0;
            d.ExpectedBlock = ReadBlockType(reader);
            d.ExpectedCircuitSetting = (flags & 2) != 0 ? reader.ReadInt32() : null;
            d.RestoreCircuitSetting = (flags & 4) != 0 ? reader.ReadInt32() : null;
            deltas[i] = d;
        }
    }

    /// <summary>Which local player took each bite of cake among the sent deltas.</summary>
    private static void WriteCakeEatingInput(BinaryWriter writer, NetInput input, int blockCount)
    {
        if (input.BlockDeltas is null || blockCount == 0) return;
        bool any = false;
        // Slot 0 means no bite. The section is left out when every delta has slot 0.
        for (int i = 0; i < blockCount && !any; i++) any = input.BlockDeltas[i].CakeLocalSlot != 0;
        if (!any) return;
        writer.Write(InputCakeEatingMarker);
        writer.Write(blockCount);
        for (int i = 0; i < blockCount; i++)
        {
            byte slot = input.BlockDeltas[i].CakeLocalSlot;
            // Slots above 4 are refused on writing as well as on reading, so a bad slot never
            // reaches the wire.
            if (slot > 4) throw new InvalidDataException("bad cake bite slot");
            writer.Write(slot);
        }
    }

    private static void ReadCakeEatingInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, InputCakeEatingMarker)) return;
        ReadDeltaCount(reader, input, "cake eating section");
        var deltas = input.BlockDeltas;
        for (int i = 0; i < (deltas?.Count ?? 0); i++)
        {
            byte slot = reader.ReadByte();
            if (slot > 4) throw new InvalidDataException("bad cake bite slot");
            var d = deltas![i];
            d.CakeLocalSlot = slot;
            deltas[i] = d;
        }
    }

    /// <summary>For each sent delta, the local builder and the contest round it was placed in.</summary>
    private static void WriteBuildContestInput(BinaryWriter writer, NetInput input)
    {
        // Unlike the other delta extras, this method works out its own count, capped at
        // MaxInputBlockDeltas. This must match the count used when the deltas were written, or
        // ReadDeltaCount throws.
        int blockCount = Math.Min(input.BlockDeltas?.Count ?? 0, MaxInputBlockDeltas);
        if (input.BlockDeltas is null || blockCount == 0) return;
        bool any = false;
        for (int i = 0; i < blockCount && !any; i++)
            any = input.BlockDeltas[i].BuildLocalSlot != 0 || input.BlockDeltas[i].BuildRoundId != 0;
        if (!any) return;
        writer.Write(BuildContestInputMarker);
        writer.Write(blockCount);
        for (int i = 0; i < blockCount; i++)
        {
            var d = input.BlockDeltas[i];
            // Each entry is the slot byte followed by a 4-byte round id, 5 bytes per delta.
            if (d.BuildLocalSlot > 4 || d.BuildRoundId < 0) throw new InvalidDataException("bad build contest delta");
            writer.Write(d.BuildLocalSlot);
            writer.Write(d.BuildRoundId);
        }
    }

    private static void ReadBuildContestInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, BuildContestInputMarker)) return;
        ReadDeltaCount(reader, input, "build contest section");
        var deltas = input.BlockDeltas;
        for (int i = 0; i < (deltas?.Count ?? 0); i++)
        {
            var d = deltas![i];
            d.BuildLocalSlot = reader.ReadByte();
            d.BuildRoundId = reader.ReadInt32();
            // Checked after both fields are read, so the stream is at the next entry even though
            // the error ends the read.
            if (d.BuildLocalSlot > 4 || d.BuildRoundId < 0) throw new InvalidDataException("bad build contest delta");
            deltas[i] = d;
        }
    }

    // ----- circuits -----

    private static void WriteCircuitInput(BinaryWriter writer, NetInput input)
    {
        var requests = input.CircuitSettingRequests;
        if (requests is null || requests.Count == 0) return;
        // The cap is checked before the count is narrowed to a single byte.
        if (requests.Count > NetCircuitSettingRequest.MaxRequestsPerMessage)
            throw new InvalidDataException("too many circuit setting requests");
        writer.Write(CircuitInputMarker);
        writer.Write((byte)requests.Count);
        foreach (var request in requests)
        {
            // The request is checked before any of its bytes are written, with a positive sequence
            // required on top of the setting rules.
            if (request.Sequence <= 0 || !ValidCircuitSetting(new NetCircuitSetting(request.X, request.Y, request.Z, request.Block, request.Setting)))
                throw new InvalidDataException("bad circuit setting request");
            writer.Write(request.Sequence);
            writer.Write(request.X);
            writer.Write(request.Y);
            writer.Write(request.Z);
            writer.Write((byte)request.Block);
            writer.Write(request.Setting);
        }
    }

    private static void ReadCircuitInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, CircuitInputMarker)) return;
        if (reader.BaseStream.Position >= reader.BaseStream.Length)
            throw new InvalidDataException("truncated circuit setting requests");
        // The writer leaves the section out when it is empty, so a count of 0 is refused along
        // with counts above the cap.
        int count = reader.ReadByte();
        // The remaining length is checked against count × CircuitRequestBytes before the list is
        // allocated, so a short message fails early.
        if (count is < 1 or > NetCircuitSettingRequest.MaxRequestsPerMessage ||
            reader.BaseStream.Length - reader.BaseStream.Position < count * CircuitRequestBytes)
            throw new InvalidDataException("bad circuit setting request count");
        input.CircuitSettingRequests = new List<NetCircuitSettingRequest>(count);
        for (int i = 0; i < count; i++)
        {
            var request = new NetCircuitSettingRequest(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                reader.ReadInt32(), ReadBlockType(reader), reader.ReadInt32());
            if (request.Sequence <= 0 || !ValidCircuitSetting(new NetCircuitSetting(request.X, request.Y, request.Z, request.Block, request.Setting)))
                throw new InvalidDataException("bad circuit setting request");
            input.CircuitSettingRequests.Add(request);
        }
    }

    /// <summary>The host's machine settings, conveyors and devices, in the layout ReadCircuitSnapshot reads.</summary>
    private static void WriteCircuitSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasCircuitSettings) return;
        // All three counts are checked before the marker, so an oversized snapshot writes nothing.
        if (snapshot.CircuitSettings.Count > NetSnapshot.MaxCircuitSettings ||
            snapshot.CircuitConveyors.Count > MaxCircuitConveyors || snapshot.CircuitDevices.Count > MaxCircuitDevices)
            throw new InvalidDataException("too much circuit state");
        writer.Write(CircuitSnapshotMarker);
        writer.Write(snapshot.CircuitSettings.Count);
        foreach (var setting in snapshot.CircuitSettings)
        {
            if (!ValidCircuitSetting(setting)) throw new InvalidDataException("bad circuit setting");
            writer.Write(setting.X);
            writer.Write(setting.Y);
            writer.Write(setting.Z);
            writer.Write((byte)setting.Block);
            writer.Write(setting.Setting);
        }
        writer.Write(snapshot.CircuitConveyors.Count);
        foreach (var conveyor in snapshot.CircuitConveyors)
        {
            if (!ValidCircuitCoordinates(conveyor.X, conveyor.Y, conveyor.Z)) throw new InvalidDataException("bad circuit conveyor");
            writer.Write(conveyor.X);
            writer.Write(conveyor.Y);
            writer.Write(conveyor.Z);
            writer.Write((byte)(conveyor.Running ? 1 : 0));
        }
        writer.Write(snapshot.CircuitDevices.Count);
        foreach (var device in snapshot.CircuitDevices)
        {
            // The five byte fields cast kind, rotation, span and the two flags to single bytes,
            // followed by progress and phase.
            if (!ValidCircuitDevice(device)) throw new InvalidDataException("bad circuit device");
            writer.Write(device.X);
            writer.Write(device.Y);
            writer.Write(device.Z);
            writer.Write((byte)device.Kind);
            writer.Write((byte)device.Rotation);
            writer.Write((byte)device.Span);
            writer.Write((byte)(device.Powered ? 1 : 0));
            writer.Write((byte)(device.Blocked ? 1 : 0));
            writer.Write(device.Progress);
            writer.Write(device.Phase);
        }
    }

    // ----- cake carrying -----

    private static void WriteCakeCarryInput(BinaryWriter writer, NetInput input)
    {
        var requests = input.CakeCarryRequests;
        if (requests is null || requests.Count == 0) return;
        if (requests.Count > NetCakeCarryRequest.MaxPerMessage) throw new InvalidDataException("too many cake carry requests");
        writer.Write(CakeCarryInputMarker);
        writer.Write((byte)requests.Count);
        foreach (var request in requests)
        {
            // The same check ValidCakeCarryRequest applies on reading, so both ends accept the
            // same requests.
            if (!ValidCakeCarryRequest(request)) throw new InvalidDataException("bad cake carry request");
            writer.Write(request.Sequence);
            writer.Write(request.LocalSlot);
            writer.Write((byte)request.Action);
            writer.Write(request.X);
            writer.Write(request.Y);
            writer.Write(request.Z);
            writer.Write((byte)request.ExpectedBlock);
        }
    }

    private static void ReadCakeCarryInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, CakeCarryInputMarker)) return;
        if (reader.BaseStream.Position >= reader.BaseStream.Length)
            throw new InvalidDataException("truncated cake carry requests");
        int count = reader.ReadByte();
        // Sequence 4, slot 1, action 1, three coordinates 12 and the expected block 1.
        if (count is < 1 or > NetCakeCarryRequest.MaxPerMessage ||
            reader.BaseStream.Length - reader.BaseStream.Position < count * 19)
            throw new InvalidDataException("bad cake carry request count");
        input.CakeCarryRequests = new List<NetCakeCarryRequest>(count);
        for (int i = 0; i < count; i++)
        {
            // The action byte is cast without a range check. ValidCakeCarryRequest then rejects
            // any value other than PickUp or Place.
            var request = new NetCakeCarryRequest(reader.ReadInt32(), reader.ReadByte(), (CakeCarryAction)reader.ReadByte(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), ReadBlockType(reader));
            if (!ValidCakeCarryRequest(request)) throw new InvalidDataException("bad cake carry request");
            input.CakeCarryRequests.Add(request);
        }
    }

    private static void WriteCakeCarrySnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasCakeCarryState) return;
        // The revision is a long, and it and the count are checked before the marker is written.
        if (snapshot.CakeCarryStates.Count > MaxCakeCarryStates || snapshot.CakeCarryRevision < 0)
            throw new InvalidDataException("bad cake carry state");
        writer.Write(CakeCarrySnapshotMarker);
        writer.Write(snapshot.CakeCarryRevision);
        writer.Write(snapshot.CakeCarryStates.Count);
        // Identities are compared by exact code units, and a repeated identity throws just as an
        // invalid state does.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var state in snapshot.CakeCarryStates)
        {
            if (!ValidCakeCarryState(state) || !identities.Add(state.Identity)) throw new InvalidDataException("bad cake carry state");
            writer.Write(state.Identity);
            writer.Write(state.Peer);
            writer.Write(state.Sequence);
            writer.Write((byte)state.Cake1);
            writer.Write((byte)state.Cake2);
            writer.Write((byte)state.Cake3);
            writer.Write((byte)state.Cake4);
            writer.Write(state.Message);
        }
    }

    private static void ReadCakeCarrySnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        if (!TryReadCircuitMarker(reader, CakeCarrySnapshotMarker)) return;
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();
        if (revision < 0 || count < 0 || count > MaxCakeCarryStates)
            throw new InvalidDataException("bad cake carry state count");
        var identities = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            // The limit of 32 for the identity matches the 32 hex digits ValidCakeCarryState
            // requires. Messages are capped at 256, the same as that check.
            var state = new NetCakeCarryState(ReadBoundedUtf8(reader, 32, "cake carry identity"), reader.ReadInt32(), reader.ReadInt32(),
                ReadBlockType(reader), ReadBlockType(reader), ReadBlockType(reader), ReadBlockType(reader),
                ReadBoundedUtf8(reader, 256, "cake carry message"));
            if (!ValidCakeCarryState(state) || !identities.Add(state.Identity)) throw new InvalidDataException("bad cake carry state");
            snapshot.CakeCarryStates.Add(state);
        }
        // The revision and the flag are set only after every state has passed, so a throw part way
        // leaves HasCakeCarryState unset.
        snapshot.CakeCarryRevision = revision;
        snapshot.HasCakeCarryState = true;
    }

    // ----- the part world -----

    /// <summary>Reads what <see cref="WritePartEditorInput"/> writes, claims included.</summary>
    private static void ReadPartEditorInput(BinaryReader reader, ref NetInput input)
    {
        if (!TryReadCircuitMarker(reader, PartInputMarker)) return;
        int sequence = reader.ReadInt32();
        long ack = reader.ReadInt64();
        int count = reader.ReadByte();
        // Up to four entries, one per local player. An ack of -1 is allowed, while lower values
        // and a non-positive sequence are refused.
        if (sequence <= 0 || ack < -1L || count > 4) throw new InvalidDataException("bad part input");
        var entries = new List<NetPartEditorInput>(count);
        int locals = 0;
        for (int i = 0; i < count; i++)
        {
            byte local = reader.ReadByte();
            int entrySequence = reader.ReadInt32();
            byte action = reader.ReadByte();
            long support = reader.ReadInt64();
            Vector3 position = ReadVector(reader);
            float yaw = reader.ReadSingle(), pitch = reader.ReadSingle();
            bool crouching = reader.ReadBoolean();
            // Only Place and SpawnPrefab carry a part on the wire; other actions get a default
            // part.
            BrickPartPlacement part = action == (byte)PartEditAction.Place || action == (byte)PartEditAction.SpawnPrefab
                ? ReadPart(reader) : default;
            entries.Add(new NetPartEditorInput(local, entrySequence, action, part, support, position, yaw, pitch) { Crouching = crouching });
        }
        // The claim section repeats the entry count and gives each entry its contest round.
        if (TryReadCircuitMarker(reader, PartBuildClaimMarker))
        {
            // The claim count must equal the entry count just read, and the round ids are applied
            // in entry order.
            if (reader.ReadByte() != count) throw new InvalidDataException("bad part build claims");
            for (int i = 0; i < count; i++) entries[i] = entries[i] with { BuildRoundId = reader.ReadInt32() };
        }
        // Validation runs after the claims are merged so the round ids are checked too. The bit
        // mask allows each local once: locals 1 and 3 give 0b1010, and a second 1 throws.
        foreach (var entry in entries)
        {
            // ValidPartEditorInput is evaluated before the shift, so an entry it rejects never
            // reaches 1 << entry.Local.
            if (!ValidPartEditorInput(entry) || (locals & (1 << entry.Local)) != 0)
                throw new InvalidDataException("bad part input");
            locals |= 1 << entry.Local;
        }
        // The input is changed only after every entry passes, so a bad message leaves its earlier
        // part fields as they were.
        input.PartEditorInputSequence = sequence;
        input.PartWorldAckRevision = ack;
        input.PartEditorInputs = entries;
    }

    /// <summary>The host's part world: its revision, the full save while a peer lags behind, and the replies to the editors.</summary>
    private static void WritePartWorldSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasPartWorld) return;
        // A missing save passes this check, because the pattern only tests a save that is present.
        if (snapshot.PartWorldRevision < 0 || snapshot.PartEditorReplies.Count > MaxPartEditorReplies ||
            snapshot.PartWorldState is { } state && !ValidPartSave(state))
            throw new InvalidDataException("bad part world state");
        writer.Write(PartSnapshotMarker);
        writer.Write(snapshot.PartWorldRevision);
        // A bool flag tells the reader whether the full save follows: version, seed, next id, edit
        // count, then per edit an 8-byte id, a part flag and the part if present.
        writer.Write(snapshot.PartWorldState is not null);
        if (snapshot.PartWorldState is { } save)
        {
            writer.Write(save.Version);
            writer.Write(save.Seed);
            writer.Write(save.NextId);
            writer.Write(save.Edits.Length);
            foreach (var edit in save.Edits)
            {
                writer.Write(edit.Id);
                writer.Write(edit.Part.HasValue);
                if (edit.Part is { } part) WritePart(writer, part);
            }
        }
        writer.Write(snapshot.PartEditorReplies.Count);
        foreach (var reply in snapshot.PartEditorReplies)
        {
            // Each reply is peer, local byte, sequence, accepted flag, message and undo count, in
            // the order ReadPartWorldSnapshot reads them.
            if (!ValidPartReply(reply)) throw new InvalidDataException("bad part editor reply");
            writer.Write(reply.Peer);
            writer.Write(reply.Local);
            writer.Write(reply.Sequence);
            writer.Write(reply.Accepted);
            writer.Write(reply.Message);
            writer.Write(reply.UndoCount);
        }
    }

    private static void ReadPartWorldSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        if (!TryReadCircuitMarker(reader, PartSnapshotMarker)) return;
        long revision = reader.ReadInt64();
        if (revision < 0) throw new InvalidDataException("bad part world revision");
        BrickPartWorldSave? save = null;
        if (reader.ReadBoolean())
        {
            int version = reader.ReadInt32(), seed = reader.ReadInt32();
            long nextId = reader.ReadInt64();
            int editCount = reader.ReadInt32();
            // Every edit takes at least its id and its part flag.
            if (editCount is < 0 or > BrickPartWorld.MaximumEdits ||
                reader.BaseStream.Length - reader.BaseStream.Position < editCount * 9L)
                throw new InvalidDataException("bad part world edit count");
            var edits = new BrickPartEdit[editCount];
            for (int i = 0; i < editCount; i++)
            {
                long id = reader.ReadInt64();
                edits[i] = new BrickPartEdit(id, reader.ReadBoolean() ? ReadPart(reader) : null);
            }
            save = new BrickPartWorldSave(version, seed, nextId, edits);
            // The rebuilt save goes through the same ValidPartSave check the writer applies.
            if (!ValidPartSave(save)) throw new InvalidDataException("bad part world save");
        }
        int replies = reader.ReadInt32();
        if (replies is < 0 or > MaxPartEditorReplies) throw new InvalidDataException("bad part editor reply count");
        for (int i = 0; i < replies; i++)
        {
            // The message is read with a 160-character limit before the undo count byte that
            // follows it.
            var reply = new NetPartEditorReply(reader.ReadInt32(), reader.ReadByte(), reader.ReadInt32(), reader.ReadBoolean(),
                ReadPartText(reader, 160)) { UndoCount = reader.ReadByte() };
            if (!ValidPartReply(reply)) throw new InvalidDataException("bad part editor reply");
            snapshot.PartEditorReplies.Add(reply);
        }
        // The revision, the save and the flag are set together only after the save and every reply
        // have passed.
        snapshot.PartWorldRevision = revision;
        snapshot.PartWorldState = save;
        snapshot.HasPartWorld = true;
    }
}
