/*
 * Converts network traffic to and from bytes: it frames messages with a length and a type, and it
 * encodes per-tick player input and world snapshots, including the circuit and cooperative-switch
 * records. Each writer emits a fixed core first, then optional records that each begin with an int
 * marker. The readers accept shorter, older payloads by checking how many bytes remain, or by
 * rewinding when a marker does not match, and they throw InvalidDataException on malformed data.
 * EncodeMsg builds the frame that ReadMsg consumes; ReadMsg returns an in-memory reader positioned
 * at the body, which ReadInput or a snapshot reader then parses. The per-section write calls and
 * read calls are listed in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// Reads the settings, conveyors and devices lists in that order. Each count is checked against
    /// a cap and against the bytes still in the stream before its loop runs, so an oversized count
    /// is rejected before any record is read.
    /// </summary>
    private static void ReadCircuitSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        // When TryReadCircuitMarker reports no marker, the section counts as absent and
        // HasCircuitSettings is left untouched.
        if (!TryReadCircuitMarker(reader, CircuitSnapshotMarker)) return;
        if (reader.BaseStream.Length - reader.BaseStream.Position < sizeof(int))
            throw new InvalidDataException("truncated circuit setting count");
        int settingCount = reader.ReadInt32();
        // The length check also reserves four bytes for the conveyor count, so reading that count
        // needs no check of its own.
        if (settingCount is < 0 or > 32768 ||
            reader.BaseStream.Length - reader.BaseStream.Position < settingCount * CircuitSettingBytes + sizeof(int))
            throw new InvalidDataException("bad circuit setting count or length");
        // One set is reused and cleared between the three lists, so duplicates are caught only
        // within a list; a conveyor may share a position with a setting.
        var occupied = new HashSet<long>();
        for (int i = 0; i < settingCount; i++)
        {
            // C# evaluates arguments left to right, so the wire order is three ints, a block type
            // byte, then one more int.
            var setting = new NetCircuitSetting(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), ReadBlockType(reader), reader.ReadInt32());
            if (!ValidCircuitSetting(setting) || !occupied.Add(Simulation.PackPos(setting.X, setting.Y, setting.Z)))
                throw new InvalidDataException("bad or duplicate circuit setting");
            snapshot.CircuitSettings.Add(setting);
        }

        int conveyorCount = reader.ReadInt32();
        // Each conveyor takes 13 bytes (three ints and one byte), plus four more bytes for the
        // device count. For example, 100 conveyors need 1,304 bytes left.
        if (conveyorCount is < 0 or > 32768 ||
            reader.BaseStream.Length - reader.BaseStream.Position < conveyorCount * (sizeof(int) * 3 + sizeof(byte)) + sizeof(int))
            throw new InvalidDataException("bad circuit conveyor count or length");
        occupied.Clear();
        for (int i = 0; i < conveyorCount; i++)
        {
            int x = reader.ReadInt32(), y = reader.ReadInt32(), z = reader.ReadInt32();
            byte reverse = reader.ReadByte();
            // Only 0 and 1 are accepted for the reverse byte; any other value throws instead of
            // being read as true.
            if (!ValidCircuitCoordinates(x, y, z) || reverse > 1 ||
                !occupied.Add(Simulation.PackPos(x, y, z)))
                throw new InvalidDataException("bad circuit conveyor");
            snapshot.CircuitConveyors.Add(new NetCircuitConveyor(x, y, z, reverse == 1));
        }

        int deviceCount = reader.ReadInt32();
        // No trailing int is reserved here because no further count follows in this section.
        if (deviceCount is < 0 or > 2048 ||
            reader.BaseStream.Length - reader.BaseStream.Position < deviceCount * CircuitDeviceBytes)
            throw new InvalidDataException("bad circuit device count or length");
        occupied.Clear();
        for (int i = 0; i < deviceCount; i++)
        {
            int x = reader.ReadInt32(), y = reader.ReadInt32(), z = reader.ReadInt32();
            // This cast from a raw byte is unchecked; ValidCircuitDevice bounds the kind
            // afterwards.
            var kind = (CircuitDeviceKind)reader.ReadByte();
            int rotation = reader.ReadByte();
            int span = reader.ReadByte();
            // The flags stay raw bytes until validation, so values above 1 can be rejected even
            // though the view stores only whether each equals 1.
            byte firstFlag = reader.ReadByte();
            byte secondFlag = reader.ReadByte();
            // The progress float and phase int are read inside the argument list, after the flags.
            // The view is built first so that every rule can be checked in one place.
            var device = new CircuitDeviceView(
                x, y, z, kind, rotation, span,
                firstFlag == 1, secondFlag == 1, reader.ReadSingle(), reader.ReadInt32());
            if (firstFlag > 1 || secondFlag > 1 || !ValidCircuitDevice(device) ||
                !occupied.Add(Simulation.PackPos(x, y, z)))
                throw new InvalidDataException("bad circuit device");
            snapshot.CircuitDevices.Add(device);
        }
        // Set only after all three lists have parsed without throwing.
        snapshot.HasCircuitSettings = true;
    }

    /// <summary>
    /// Requires valid coordinates, a kind byte below 38, a rotation of 0 to 3, a span of 2, 4 or 6,
    /// a finite progress in [0, 1], and a phase of 0 to 4.
    /// </summary>
    private static bool ValidCircuitDevice(CircuitDeviceView device) =>
        ValidCircuitCoordinates(device.X, device.Y, device.Z) &&
        (byte)device.Kind < 38 &&
        device.Rotation is >= 0 and < 4 && device.Span is 2 or 4 or 6 &&
        float.IsFinite(device.Progress) && device.Progress is >= 0 and <= 1 &&
        device.Phase is >= 0 and <= 4;

    /// <summary>
    /// Writes nothing when CoopSwitches is null. The state is checked with IsValid before the
    /// marker is written, so an invalid state throws instead of producing a record that
    /// ReadCoopSwitchSnapshot would reject.
    /// </summary>
    private static void WriteCoopSwitchSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        NetCoopSwitchState? state = snapshot.CoopSwitches;
        if (state is null) return;
        if (!state.IsValid()) throw new InvalidDataException("bad cooperative switch state");
        writer.Write(CoopSwitchSnapshotMarker);
        writer.Write(state.RoundId);
        writer.Write((byte)state.Stage);
        writer.Write((ushort)state.Participants);
        writer.Write(state.Active);
        writer.Write(state.Won);
        writer.Write(state.Waiting);
        writer.Write(state.OrangeOccupied);
        writer.Write(state.BlueOccupied);
        writer.Write(state.Hold);
        writer.Write(state.FinishHold);
        writer.Write(state.Timer);
        WriteCoopSwitchPosition(writer, state.Finish);
        // The pad count is written as one byte. The reader accepts only 0 or 6 pads.
        writer.Write((byte)state.Pads.Count);
        foreach (System.Numerics.Vector3 pad in state.Pads) WriteCoopSwitchPosition(writer, pad);
    }

    /// <summary>
    /// Returns with no state at end of stream. If the next int is not CoopSwitchSnapshotMarker, it
    /// rewinds to the start so the following reader sees those bytes. A partial int (one to three
    /// bytes) throws.
    /// </summary>
    private static void ReadCoopSwitchSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        long start = reader.BaseStream.Position;
        long remaining = reader.BaseStream.Length - start;
        if (remaining == 0) return;
        if (remaining < sizeof(int)) throw new InvalidDataException("truncated cooperative switch marker");
        if (reader.ReadInt32() != CoopSwitchSnapshotMarker) { reader.BaseStream.Position = start; return; }
        // 4 + 1 + 2 + 5 + 12 + 12 + 1 = 37 bytes: round id, stage, participants, five booleans,
        // three floats, the finish position and the pad count byte.
        const int minimumBody = sizeof(int) + 1 + sizeof(ushort) + 5 + sizeof(float) * 3 + 12 + 1;
        if (reader.BaseStream.Length - reader.BaseStream.Position < minimumBody)
            throw new InvalidDataException("truncated cooperative switch state");
        // Object initializers run in source order, which matches the order in which
        // WriteCoopSwitchSnapshot writes the fields.
        var state = new NetCoopSwitchState
        {
            RoundId = reader.ReadInt32(), Stage = reader.ReadByte(), Participants = reader.ReadUInt16(),
            Active = reader.ReadBoolean(), Won = reader.ReadBoolean(), Waiting = reader.ReadBoolean(),
            OrangeOccupied = reader.ReadBoolean(), BlueOccupied = reader.ReadBoolean(),
            Hold = reader.ReadSingle(), FinishHold = reader.ReadSingle(), Timer = reader.ReadSingle(),
            Finish = ReadCoopSwitchPosition(reader),
        };
        int padCount = reader.ReadByte();
        // The count must be exactly 0 or 6. Six pads need 72 bytes left, at 12 bytes per position.
        if (padCount is not 0 and not 6 || reader.BaseStream.Length - reader.BaseStream.Position < padCount * 12)
            throw new InvalidDataException("bad cooperative switch pad count");
        for (int pad = 0; pad < padCount; pad++) state.Pads.Add(ReadCoopSwitchPosition(reader));
        // The whole state is validated only once the pads are read, and only then is it stored on
        // the snapshot.
        if (!state.IsValid()) throw new InvalidDataException("bad cooperative switch state");
        snapshot.CoopSwitches = state;
    }

    /// <summary>
    /// Three floats in X, Y, Z order, 12 bytes, which ReadCoopSwitchPosition reads back in the same
    /// order.
    /// </summary>
    private static void WriteCoopSwitchPosition(BinaryWriter writer, System.Numerics.Vector3 position)
    {
        writer.Write(position.X); writer.Write(position.Y); writer.Write(position.Z);
    }

    private static System.Numerics.Vector3 ReadCoopSwitchPosition(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    private static BlockType ReadBlockType(BinaryReader br)
    {
        byte raw = br.ReadByte();
        // Bytes 251 to 255 are rejected; any lower value is cast without further checks.
        if (raw >= 251)
            throw new InvalidDataException($"bad block type {raw}");
        return (BlockType)raw;
    }

    /// <summary>
    /// All five values must be finite, and each position coordinate must lie within ±10,000,000.
    /// Yaw and pitch have no range limit here. Callers pass 0, 0 when they want to check only a
    /// position.
    /// </summary>
    private static bool IsFinitePose(System.Numerics.Vector3 pos, float yaw, float pitch)
        => float.IsFinite(pos.X) && float.IsFinite(pos.Y) && float.IsFinite(pos.Z) &&
           float.IsFinite(yaw) && float.IsFinite(pitch) &&
           MathF.Abs(pos.X) <= 10_000_000f && MathF.Abs(pos.Y) <= 10_000_000f && MathF.Abs(pos.Z) <= 10_000_000f;

    /// <summary>
    /// The complete frame is built in memory before anything is written, so a body that throws or
    /// exceeds its limit leaves nothing on the stream.
    /// </summary>
    public static void WriteMsg(BinaryWriter bw, NetMsg type, Action<BinaryWriter> body)
    {
        var bytes = EncodeMsg(type, body);
        bw.Write(bytes);
        bw.Flush();
    }

    /// <summary>
    /// The frame is an int length followed by the payload, and the payload begins with the type
    /// byte. Because the length counts the type byte, it matches what ReadMsg expects.
    /// </summary>
    public static byte[] EncodeMsg(NetMsg type, Action<BinaryWriter> body)
    {
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            bw.Write((byte)type);
            body(bw);
            bw.Flush();
            byte[] payload = ms.ToArray();
            // Input and PartEditor payloads may reach 8 MiB; every other type may reach 4 MiB. For
            // example, a 5,000,000-byte Input payload passes, while a Snapshot payload of that
            // size throws.
            int bodyLimit = type is NetMsg.Input or NetMsg.PartEditor
                ? 8_388_608
                : 4_194_304;
            if (payload.Length > bodyLimit)
                throw new InvalidDataException("message exceeded its byte limit");
            // The capacity is preset to the payload size plus the four-byte length prefix.
            using var framed = new MemoryStream(payload.Length + sizeof(int));
            using (var framedWriter = new BinaryWriter(framed, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                framedWriter.Write(payload.Length);
                framedWriter.Write(payload);
                framedWriter.Flush();
            }
            return framed.ToArray();
        }
    }

    /// <summary>
    /// Checks the length against the larger cap first. It then reads the type byte and applies the
    /// 4 MiB cap to every type other than Input and PartEditor, before allocating the buffer and
    /// reading the rest.
    /// </summary>
    public static (NetMsg type, BinaryReader br) ReadMsg(BinaryReader src)
    {
        int len = src.ReadInt32();
        // The length includes the type byte, so it is at least 1.
        if (len < 1 || len > 8_388_608)
            throw new InvalidDataException($"bad msg len {len}");
        var type = (NetMsg)src.ReadByte();
        bool inputLike = type == NetMsg.Input || type == NetMsg.PartEditor;
        if (len > 4_194_304 && !inputLike)
            throw new InvalidDataException("input message exceeded its byte limit");
        var buf = new byte[len];
        // The type byte has already been consumed from src, so it is copied into buf[0] and only
        // len - 1 further bytes are read. ReadExactly throws if the stream ends early.
        buf[0] = (byte)type;
        src.BaseStream.ReadExactly(buf.AsSpan(1));
        var br = new BinaryReader(new MemoryStream(buf));
        // Reading the type byte again leaves the returned reader positioned at the first body
        // byte.
        return ((NetMsg)br.ReadByte(), br);
    }

    /// <summary>
    /// Writes the fixed movement and camera core, the outfit bytes, the block deltas, then the
    /// optional world-identity and figure-seeker records behind their markers, then each section
    /// writer in the order ReadInput reads them.
    /// </summary>
    public static void WriteInput(BinaryWriter bw, NetInput ni)
    {
        bw.Write(ni.MoveF);
        bw.Write(ni.MoveS);
        bw.Write(ni.LookYaw);
        bw.Write(ni.LookPitch);
        // The bits are Jump 1, Sprint 2, Crouch 4, ToggleFly 8, Break 16, Place 32 and Pick 64, so
        // Jump with Sprint gives 3. Bit 128 is never set.
        byte flags = 0;
        if (ni.Jump) flags |= 1;
        if (ni.Sprint) flags |= 2;
        if (ni.Crouch) flags |= 4;
        if (ni.ToggleFly) flags |= 8;
        if (ni.Break) flags |= 16;
        if (ni.Place) flags |= 32;
        if (ni.Pick) flags |= 64;
        bw.Write(flags);
        // The value is clamped into [-1, 32767] to fit a short; for example, -5 becomes -1.
        bw.Write((short)Math.Clamp(ni.HotbarSet, -1, short.MaxValue));
        bw.Write(ni.Pos.X);
        bw.Write(ni.Pos.Y);
        bw.Write(ni.Pos.Z);
        bw.Write(ni.CamYaw);
        bw.Write(ni.CamPitch);
        bw.Write(ni.ColorTile);
        bw.Write(ni.HatTile);
        bw.Write(ni.SkinTile);
        bw.Write(ni.HairTile);
        bw.Write(ni.EyeTile);
        bw.Write(ni.AccessoryTile);
        bw.Write(ni.CapeTile);
        bw.Write(NetProtocol.NormalizeEmoteId(ni.EmoteId));
        bw.Write(ni.ExtraKind);
        bw.Write(ni.ExtraTile);
        // Deltas beyond MaxInputBlockDeltas are dropped. The count is written even when it is
        // zero, and the same capped count is passed on to WriteBuildUndoInput and
        // WriteCakeEatingInput.
        int blockCount = Math.Min(ni.BlockDeltas?.Count ?? 0, MaxInputBlockDeltas);
        bw.Write(blockCount);
        if (ni.BlockDeltas is not null)
            for (int i = 0; i < blockCount; i++)
            {
                NetBlockDelta d = ni.BlockDeltas[i];
                bw.Write(d.X); bw.Write(d.Y); bw.Write(d.Z); bw.Write((byte)d.Block);
            }
        if (ni.HasWorldIdentity)
        {
            bw.Write(InputWorldMarker);
            // The version is always 45, so the reader expects the fingerprint, which needs version
            // 10 or higher, and the value byte, which needs version 6 or higher.
            bw.Write(45);
            bw.Write(ni.WorldSeed);
            bw.Write(ni.WorldBaselineFingerprint);
            bw.Write(ni.EntityActionSequence);
            bw.Write(ni.EntityActionId);
            // The kind is masked to its low five bits and the value is capped at 3, matching the
            // range checks in ReadInput.
            bw.Write((byte)(ni.EntityActionKind & 31));
            bw.Write(Math.Min(ni.EntityActionValue, (byte)3));
        }
        if (ni.LocalFigureFinders is not null)
        {
            // More than three seekers throws rather than being truncated, because ReadInput
            // rejects any count above 3.
            if (ni.LocalFigureFinders.Count > 3)
                throw new InvalidDataException("too many local figure seekers");
            bw.Write(InputFiguresMarker);
            bw.Write((byte)ni.LocalFigureFinders.Count);
            foreach (NetFigureFinder f in ni.LocalFigureFinders)
            {
                NetFigureFinder finder = f;
                bw.Write(finder.LocalSlot);
                bw.Write(finder.Pos.X);
                bw.Write(finder.Pos.Y);
                bw.Write(finder.Pos.Z);
            }
        }
        // These calls must stay in the same order as the matching Read calls in ReadInput.
        WriteVehicleInput(bw, ni);
        WriteAnimalBuildInput(bw, ni);
        WriteFigureActionInput(bw, ni);
        WriteFigureFinderFacing(bw, ni);
        WriteFigureCarInput(bw, ni);
        WriteFigureVisitorIdentity(bw, ni);
        WriteSeatingInput(bw, ni);
        WriteBuildUndoInput(bw, ni, blockCount);
        WriteCircuitInput(bw, ni);
        WriteCakeEatingInput(bw, ni, blockCount);
        WriteFruitInput(bw, ni);
        WriteMiniGameInput(bw, ni);
        WriteChessInput(bw, ni);
        WriteBuildContestInput(bw, ni);
        WriteCakeCarryInput(bw, ni);
        WriteThemeParkRideInput(bw, ni);
        WriteWorldEditionInput(bw, ni);
        WriteBrickActivityInput(bw, ni);
        WritePartEditorInput(bw, ni);
    }

    /// <summary>
    /// Parses the fixed core, then optional groups whose presence is judged from the bytes
    /// remaining or from a marker, with defaults for groups that are missing. Any byte left after
    /// the last section throws. Movement and camera values are then validated and normalized.
    /// </summary>
    public static NetInput ReadInput(BinaryReader br)
    {
        var input = new NetInput
        {
            MoveF = br.ReadSingle(),
            MoveS = br.ReadSingle(),
            LookYaw = br.ReadSingle(),
            LookPitch = br.ReadSingle()
        };
        byte flags = br.ReadByte();
        input.Jump = (flags & 1) != 0;
        input.Sprint = (flags & 2) != 0;
        input.Crouch = (flags & 4) != 0;
        input.ToggleFly = (flags & 8) != 0;
        input.Break = (flags & 16) != 0;
        input.Place = (flags & 32) != 0;
        input.Pick = (flags & 64) != 0;
        input.HotbarSet = br.ReadInt16();
        input.Pos = new System.Numerics.Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        input.CamYaw = br.ReadSingle();
        input.CamPitch = br.ReadSingle();
        // Preserve older client compatibility: optional outfit tiles append after pitch.
        input.ColorTile = 26;
        input.HatTile = 255;
        input.SkinTile = 5;
        input.HairTile = 35;
        input.EyeTile = 3;
        input.AccessoryTile = 255;
        input.CapeTile = 255;
        input.EmoteId = 0;
        input.ExtraKind = 0;
        input.ExtraTile = 20;
        // Each group is read only if all of its bytes are present: 2 for color and hat, 6 for the
        // next group, 2 for the extra pair. A single stray byte is not consumed here, so the
        // footer check below throws.
        if (br.BaseStream.Position + 2 <= br.BaseStream.Length)
        {
            input.ColorTile = br.ReadByte();
            input.HatTile = br.ReadByte();
        }
        if (br.BaseStream.Position + 6 <= br.BaseStream.Length)
        {
            input.SkinTile = br.ReadByte();
            input.HairTile = br.ReadByte();
            input.EyeTile = br.ReadByte();
            input.AccessoryTile = br.ReadByte();
            input.CapeTile = br.ReadByte();
            input.EmoteId = NetProtocol.NormalizeEmoteId(br.ReadByte());
        }
        if (br.BaseStream.Position + 2 <= br.BaseStream.Length)
        {
            input.ExtraKind = br.ReadByte();
            input.ExtraTile = br.ReadByte();
        }
        // Optional build deltas; omitting them preserves movement compatibility.
        if (br.BaseStream.Position + sizeof(int) <= br.BaseStream.Length)
        {
            // A count of zero leaves BlockDeltas unassigned.
            int count = br.ReadInt32();
            if (count < 0 || count > MaxInputBlockDeltas)
                throw new InvalidDataException($"bad input block-delta count {count}");
            if (count > 0)
            {
                input.BlockDeltas = new List<NetBlockDelta>(count);
                for (int i = 0; i < count; i++)
                {
                    input.BlockDeltas.Add(new NetBlockDelta(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), ReadBlockType(br)));
                }
            }
        }
        // Legacy inputs simply omit this independent world marker.
        long cursor = br.BaseStream.Position;
        // At least 12 bytes (marker, protocol and seed) must remain before the marker is read. If
        // too few remain, the marker is never read; if the marker does not match, the position
        // returns to cursor.
        if (cursor + sizeof(int) * 3 <= br.BaseStream.Length && br.ReadInt32() == InputWorldMarker)
        {
            int protocol = br.ReadInt32();
            // Versions from 1 to 45 are accepted. Each newer threshold below adds fields to the
            // record.
            if (protocol <= 0 || protocol > 45)
                throw new InvalidDataException($"bad input protocol version {protocol}");
            input.ProtocolVersion = protocol;
            input.WorldSeed = br.ReadInt32();
            if (protocol >= 10)
            {
                if (br.BaseStream.Position + sizeof(ulong) > br.BaseStream.Length)
                    throw new InvalidDataException("truncated input world fingerprint");
                input.WorldBaselineFingerprint = br.ReadUInt64();
            }
            input.HasWorldIdentity = true;
            if (protocol >= 4)
            {
                // From version 6 the record is 10 bytes (two ints, kind and value); versions 4 and
                // 5 use 9 bytes and leave EntityActionValue at its default.
                int actionRecordBytes = protocol >= 6
                    ? sizeof(int) + sizeof(int) + sizeof(byte) + sizeof(byte)
                    : sizeof(int) + sizeof(int) + sizeof(byte);
                if (br.BaseStream.Position + actionRecordBytes > br.BaseStream.Length)
                    throw new InvalidDataException("truncated entity action input");
                input.EntityActionSequence = br.ReadInt32();
                input.EntityActionId = br.ReadInt32();
                input.EntityActionKind = br.ReadByte();
                if (protocol >= 6) input.EntityActionValue = br.ReadByte();
                // Sequence and id must be non-negative, and kind may use only its low five bits.
                // Value must be at most 3, and a nonzero value requires kind bit 4. A nonzero kind
                // requires a nonzero sequence, and kind bit 1 requires a nonzero id. For example,
                // kind 5 with id 0 is rejected.
                if (input.EntityActionSequence < 0 || input.EntityActionId < 0 ||
                    (input.EntityActionKind & ~31) != 0 ||
                    input.EntityActionValue > 3 ||
                    (input.EntityActionValue != 0 &&
                     (input.EntityActionKind & 4) == 0) ||
                    (input.EntityActionKind != 0 && input.EntityActionSequence == 0) ||
                    ((input.EntityActionKind & 1) != 0 && input.EntityActionId == 0))
                    throw new InvalidDataException("bad entity action input");
            }
        }
        else br.BaseStream.Position = cursor;
        cursor = br.BaseStream.Position;
        // Only the four marker bytes are needed to probe. Once the marker matches, at least the
        // count byte must follow.
        if (cursor + sizeof(int) <= br.BaseStream.Length && br.ReadInt32() == InputFiguresMarker)
        {
            if (br.BaseStream.Position >= br.BaseStream.Length)
                throw new InvalidDataException("truncated local figure seekers");
            int count = br.ReadByte();
            // Each seeker is 13 bytes, so the largest valid count of 3 needs 39 bytes.
            if (count > 3 || br.BaseStream.Length - br.BaseStream.Position < count * (1 + 3 * sizeof(float)))
                throw new InvalidDataException("bad local figure seeker count");
            input.LocalFigureFinders = new List<NetFigureFinder>(count);
            int seen = 0;
            for (int i = 0; i < count; i++)
            {
                byte localSlot = br.ReadByte();
                System.Numerics.Vector3 pos = new(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Slots must lie from 2 to 4 and appear once each; the seen bitmask tracks them. A
                // second slot 2 finds bit 4 already set and is rejected.
                if (localSlot is < 2 or > 4 ||
                    (seen & (1 << localSlot)) != 0 || !IsFinitePose(pos, 0, 0))
                    throw new InvalidDataException("bad local figure seeker position");
                seen |= 1 << localSlot;
                input.LocalFigureFinders.Add(new NetFigureFinder(localSlot, pos));
            }
        }
        else br.BaseStream.Position = cursor;
        // Each section reader receives the input by ref and reads in the same order as
        // WriteInput's section writers.
        ReadVehicleInput(br, ref input);
        ReadAnimalBuildInput(br, ref input);
        ReadFigureActionInput(br, ref input);
        ReadFigureFinderFacing(br, ref input);
        ReadFigureCarInput(br, ref input);
        ReadFigureVisitorIdentity(br, ref input);
        ReadSeatingInput(br, ref input);
        ReadBuildUndoInput(br, ref input);
        ReadCircuitInput(br, ref input);
        ReadCakeEatingInput(br, ref input);
        ReadFruitInput(br, ref input);
        ReadMiniGameInput(br, ref input);
        ReadChessInput(br, ref input);
        ReadBuildContestInput(br, ref input);
        ReadCakeCarryInput(br, ref input);
        ReadThemeParkRideInput(br, ref input);
        ReadWorldEditionInput(br, ref input);
        ReadBrickActivityInput(br, ref input);
        ReadPartEditorInput(br, ref input);
        // Every byte must be consumed, so trailing data of an unknown kind is rejected instead of
        // ignored.
        if (br.BaseStream.Position != br.BaseStream.Length)
            throw new InvalidDataException("unknown input footer");
        // LookYaw and LookPitch are only required to be finite. The position and camera angles go
        // through IsFinitePose.
        if (!float.IsFinite(input.MoveF) || !float.IsFinite(input.MoveS) ||
            !float.IsFinite(input.LookYaw) || !float.IsFinite(input.LookPitch) ||
            !IsFinitePose(input.Pos, input.CamYaw, input.CamPitch))
            throw new InvalidDataException("non-finite or out-of-range player input");
        // Movement is clamped to [-1, 1], and camera yaw is wrapped into [-π, π], so 7.0 becomes
        // about 0.717. Camera pitch is clamped to ±1.55 radians.
        input.MoveF = Math.Clamp(input.MoveF, -1, 1);
        input.MoveS = Math.Clamp(input.MoveS, -1, 1);
        input.CamYaw = MathF.IEEERemainder(input.CamYaw, MathF.PI * 2);
        input.CamPitch = Math.Clamp(input.CamPitch, -1.55f, 1.55f);
        return input;
    }

    /// <summary>
    /// Writes time, weather, every block delta and the player list. The name, extra and environment
    /// records follow, each after its marker and always present. Optional records gated by Has
    /// flags come next, then each section writer, and TownStories last.
    /// </summary>
    public static void WriteSnapshot(BinaryWriter bw, NetSnapshot s)
    {
        bw.Write(s.TimeDay);
        bw.Write(s.DayNumber);
        bw.Write(s.WeatherState);
        bw.Write(s.WeatherStrength);
        // Unlike input, snapshot block deltas are written without a cap.
        bw.Write(s.BlockDeltas.Count);
        foreach (NetBlockDelta d in s.BlockDeltas)
        {
            bw.Write(d.X);
            bw.Write(d.Y);
            bw.Write(d.Z);
            bw.Write((byte)d.Block);
        }

        bw.Write(s.Players.Count);
        foreach (NetRemotePlayer p in s.Players)
        {
            NetRemotePlayer player = p;
            bw.Write(player.Slot);
            bw.Write(player.Pos.X);
            bw.Write(player.Pos.Y);
            bw.Write(player.Pos.Z);
            bw.Write(player.Yaw);
            bw.Write(player.Pitch);
            bw.Write(player.ColorTile);
            bw.Write(player.HatTile);
            bw.Write(player.SkinTile);
            bw.Write(player.HairTile);
            bw.Write(player.EyeTile);
            bw.Write(player.AccessoryTile);
            bw.Write(player.CapeTile);
            bw.Write(NetProtocol.NormalizeEmoteId(player.EmoteId));
        }
        // Player names travel in a separate record after the player list.
        bw.Write(SnapshotNamesMarker);
        // The name and extra records each repeat the player count and write the slot before each
        // entry, so entries are matched by slot.
        bw.Write(s.Players.Count);
        foreach (NetRemotePlayer player in s.Players)
        {
            bw.Write(player.Slot);
            bw.Write(NetworkPlayerName.Normalize(player.Name, ""));
        }
        bw.Write(SnapshotExtrasMarker);
        bw.Write(s.Players.Count);
        foreach (NetRemotePlayer player in s.Players)
        {
            bw.Write(player.Slot);
            bw.Write(player.ExtraKind);
            bw.Write(player.ExtraTile);
        }
        bw.Write(SnapshotEnvironmentMarker);
        bw.Write(s.SeasonClock);
        bw.Write(s.WeatherRainbowFade);
        if (s.HasWorldIdentity)
        {
            bw.Write(SnapshotWorldMarker);
            // The same fixed version, 45, that WriteInput writes.
            bw.Write(45);
            bw.Write(s.WorldSeed);
            bw.Write(s.WorldHeight);
            bw.Write(s.WorldEditSyncTotal);
            bw.Write(s.WorldEditSyncRemaining);
            bw.Write(s.WorldBaselineFingerprint);
        }

        if (s.HasCompetitionState)
        {
            bw.Write(SnapshotCompetitionMarker);
            bw.Write(s.RaceRoundId);
            bw.Write(s.RaceActive);
            bw.Write(s.RaceStart.X);
            bw.Write(s.RaceStart.Y);
            bw.Write(s.RaceStart.Z);
            bw.Write(s.RaceFinish.X);
            bw.Write(s.RaceFinish.Y);
            bw.Write(s.RaceFinish.Z);
            bw.Write(s.RaceCountdown);
            bw.Write(s.RaceElapsed);
            bw.Write(s.RaceWinner);
        }

        if (s.HasWorldEffectsState)
        {
            bw.Write(SnapshotWorldEffectsMarker);
            // A boolean written before each optional vector tells the reader whether that vector
            // follows.
            bw.Write(s.HasRainbowAnchor);
            if (s.HasRainbowAnchor)
            {
                bw.Write(s.RainbowAnchor.X);
                bw.Write(s.RainbowAnchor.Y);
                bw.Write(s.RainbowAnchor.Z);
            }
            bw.Write(s.HasPortalPair);
            if (s.HasPortalPair)
            {
                bw.Write(s.PortalA.X);
                bw.Write(s.PortalA.Y);
                bw.Write(s.PortalA.Z);
                bw.Write(s.PortalB.X);
                bw.Write(s.PortalB.Y);
                bw.Write(s.PortalB.Z);
            }
        }

        if (s.HasEntityState)
        {
            bw.Write(SnapshotEntitiesMarker);
            bw.Write(s.EntityStates.Count);
            foreach (NetEntityState e in s.EntityStates)
            {
                NetEntityState entity = e;
                bw.Write(entity.Id);
                // Null strings are written as empty strings so that BinaryWriter always gets a
                // value to length-prefix.
                bw.Write(entity.ModelName ?? "");
                bw.Write(entity.AppearanceSeed);
                bw.Write(entity.Stationary);
                bw.Write(entity.Pos.X);
                bw.Write(entity.Pos.Y);
                bw.Write(entity.Pos.Z);
                bw.Write(entity.Yaw);
                bw.Write(entity.Phase);
                bw.Write(entity.Moving);
                bw.Write(entity.Tamed);
                bw.Write(entity.DanceTimer);
                bw.Write(entity.WorkTimer);
                bw.Write(entity.BubbleTile);
                bw.Write(entity.BubbleTimer);
                bw.Write(entity.PetName ?? "");
                bw.Write(entity.FriendshipSeconds);
            }
        }

        if (s.HasCoopState)
        {
            bw.Write(SnapshotCoopMarker);
            bw.Write(s.CoopActive);
            bw.Write(s.CoopGoal);
            bw.Write(s.CoopCollected);
            bw.Write(s.CoopTimer);
            bw.Write(s.CoopWon);
            // Gems beyond MaxSnapshotCoopGems are dropped, and the written count reflects the
            // capped number.
            int gemCount = Math.Min(s.CoopGems.Count, MaxSnapshotCoopGems);
            bw.Write(gemCount);
            for (int i = 0; i < gemCount; i++)
            {
                System.Numerics.Vector3 gem = s.CoopGems[i];
                bw.Write(gem.X);
                bw.Write(gem.Y);
                bw.Write(gem.Z);
            }
        }
        if (s.HasFigureCollectionState)
        {
            bw.Write(SnapshotFiguresMarker);
            bw.Write(s.FigureFoundMask);
            bw.Write(s.FigureFoundEventSequence);
            bw.Write(s.FigureLastFoundIndex);
            bw.Write(s.FigureLastFinderSlot);
        }
        // Each section writer decides for itself whether its record appears, and they run in this
        // fixed order.
        WriteVehicleSnapshot(bw, s);
        WriteAnimalBuildSnapshot(bw, s);
        WriteFigureActionSnapshot(bw, s);
        WriteFigureHuntSnapshot(bw, s);
        WriteFigureCarSnapshot(bw, s);
        WriteFigureEncounterSnapshot(bw, s);
        WriteSeatingSnapshot(bw, s);
        WriteCircuitSnapshot(bw, s);
        WriteFruitSnapshot(bw, s);
        WriteMiniGameSnapshot(bw, s);
        WriteCoopSwitchSnapshot(bw, s);
        WriteSharedActivitySnapshot(bw, s);
        WriteChessSnapshot(bw, s);
        WriteCakeCarrySnapshot(bw, s);
        WriteWorldAttractionsSnapshot(bw, s);
        WriteThemeParkRideSnapshot(bw, s);
        WriteWorldEditionSnapshot(bw, s);
        WriteBrickActivitySnapshot(bw, s);
        WritePartWorldSnapshot(bw, s);
        WriteTownStories(bw, s.TownStories);
    }
}
