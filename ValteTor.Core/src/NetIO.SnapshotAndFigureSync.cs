/*
 * Decodes the binary world snapshot, and encodes and decodes the figure-action and figure-car
 * sections of the input and snapshot streams. ReadSnapshot reads a fixed environment header, the
 * block deltas and the players, then walks a chain of optional sections in a fixed order. Each
 * section read in this file opens with an Int32 marker; if too few bytes remain or the marker does
 * not match, the stream position is rewound so the next section can look for its own marker. Every
 * section checks counts, ranges and finite floats and throws InvalidDataException on bad data, and
 * the whole read fails if any bytes remain after the last section. Each writer emits the same
 * layout its reader consumes, and both sides share the same validation helpers and limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;
internal static partial class NetIO
{
    /// <summary>
    /// Consumes the whole stream and returns one populated snapshot, or throws
    /// InvalidDataException. The optional sections must appear in the order they are tried below.
    /// Each reader only checks for its marker at the current position, so a section placed out of
    /// order is not found. Its bytes then stay unread and trip the trailing-bytes check at the end.
    /// </summary>
    public static NetSnapshot ReadSnapshot(BinaryReader br)
    {
        NetSnapshot s = new NetSnapshot { TimeDay = br.ReadSingle(), DayNumber = br.ReadInt32(), WeatherState = br.ReadByte(), WeatherStrength = br.ReadSingle() };
        // Only the floats and the weather state are range-checked here; DayNumber is accepted as
        // read.
        if (!float.IsFinite(s.TimeDay) || s.WeatherState > 3 || !float.IsFinite(s.WeatherStrength)) throw new InvalidDataException("bad snapshot environment");
        Int32 deltaCount = br.ReadInt32();
        // The count is checked against both a hard cap and the bytes left, using fixed-size
        // deltas, before any delta is read. The multiply is done in Int64 so a large count cannot
        // wrap.
        if (deltaCount < 0 || deltaCount > MaxSnapshotBlockDeltas || br.BaseStream.Position + (Int64)deltaCount * SnapshotBlockDeltaBytes > br.BaseStream.Length) throw new InvalidDataException($"bad snapshot block-delta count {deltaCount}");
        for (Int32 i = 0; i < deltaCount; i++) s.BlockDeltas.Add(new NetBlockDelta(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), ReadBlockType(br)));
        Int32 n = br.ReadInt32();
        Int64 remaining = br.BaseStream.Length - br.BaseStream.Position;
        // Players are checked against the base per-player size. The count is capped by
        // MaxSnapshotPlayers, so the product stays small.
        if (n < 0 || n > MaxSnapshotPlayers || remaining < n * SnapshotPlayerBaseBytes) throw new InvalidDataException($"bad snapshot player count {n}");
        // Whether the appearance and emote bytes are present is judged once for all players. The
        // test is whether the bytes still left in the stream, including any later sections, cover
        // n extended records.
        Boolean extended = remaining >= n * SnapshotPlayerExtendedBytes;
        for (Int32 i = 0; i < n; i++)
        {
            NetRemotePlayer p = new NetRemotePlayer
            {
                Slot = br.ReadInt32(), Pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                Yaw = br.ReadSingle(), Pitch = br.ReadSingle(), ColorTile = br.ReadByte(), HatTile = br.ReadByte()
            };
            if (extended)
            {
                p.SkinTile = br.ReadByte(); p.HairTile = br.ReadByte(); p.EyeTile = br.ReadByte();
                p.AccessoryTile = br.ReadByte(); p.CapeTile = br.ReadByte();
                p.EmoteId = NetProtocol.NormalizeEmoteId(br.ReadByte());
            }
            else
            {
                // When the extended bytes are absent, every appearance field gets a fixed default
                // so the player still has a complete value.
                p.SkinTile = 5; p.HairTile = 35; p.EyeTile = 3;
                p.AccessoryTile = 255; p.CapeTile = 255; p.EmoteId = 0;
            }
            // Slot must be positive. The pose must be finite before it is normalised, because
            // wrapping or clamping a NaN would not remove it.
            if (p.Slot <= 0 || !IsFinitePose(p.Pos, p.Yaw, p.Pitch)) throw new InvalidDataException("bad remote-player pose");
            // IEEERemainder wraps yaw into [-π, π]. For example, 7.0 becomes 7 − 2π ≈ 0.717, and
            // −4.0 becomes about 2.283.
            p.Yaw = MathF.IEEERemainder(p.Yaw, MathF.PI * 2f);
            // Pitch is clamped to ±1.55 rad rather than rejected, so an out-of-range value is kept
            // at the limit.
            p.Pitch = Math.Clamp(p.Pitch, -1.55f, 1.55f);
            s.Players.Add(p);
        }
        Int64 extraStart = br.BaseStream.Position;
        // Eight bytes means the marker plus the name count. If the peeked Int32 is some other
        // value, the else branch rewinds so that value can be read as the next marker.
        if (extraStart + 8 <= br.BaseStream.Length && br.ReadInt32() == SnapshotNamesMarker)
        {
            Int32 names = br.ReadInt32();
            // There can be no more name entries than players. An entry whose slot matches no
            // player is still read, then dropped.
            if (names < 0 || names > n) throw new InvalidDataException($"bad snapshot name count {names}");
            for (Int32 i = 0; i < names; i++)
            {
                Int32 slot = br.ReadInt32();
                // The name is normalised with an empty fallback before it is matched to a slot. If
                // two entries use the same slot, the later one wins.
                String name = NetworkPlayerName.Normalize(br.ReadString(), "");
                for (Int32 p = 0; p < s.Players.Count; p++)
                    if (s.Players[p].Slot == slot)
                    {
                        // The element is read out, changed and stored back into the list. This way
                        // the new name lands in the list even if the element is a value type.
                        NetRemotePlayer remote = s.Players[p];
                        remote.Name = name;
                        s.Players[p] = remote;
                        break;
                    }
            }
        }
        else br.BaseStream.Position = extraStart;
        Int64 extrasStart = br.BaseStream.Position;
        // The extras section mirrors the names section: a count no larger than the player count,
        // then a slot, kind and tile per entry. Unmatched slots are skipped.
        if (extrasStart + 8 <= br.BaseStream.Length && br.ReadInt32() == SnapshotExtrasMarker)
        {
            Int32 extras = br.ReadInt32();
            if (extras < 0 || extras > n) throw new InvalidDataException($"bad snapshot extra count {extras}");
            for (Int32 i = 0; i < extras; i++)
            {
                Int32 slot = br.ReadInt32();
                Byte kind = br.ReadByte(), tile = br.ReadByte();
                for (Int32 p = 0; p < s.Players.Count; p++)
                    if (s.Players[p].Slot == slot)
                    {
                        NetRemotePlayer remote = s.Players[p];
                        remote.ExtraKind = kind;
                        remote.ExtraTile = tile;
                        s.Players[p] = remote;
                        break;
                    }
            }
        }
        else br.BaseStream.Position = extrasStart;
        Int64 environmentStart = br.BaseStream.Position;
        // Twelve bytes covers the marker and both floats, so no further length check is needed in
        // this branch.
        if (environmentStart + 12 <= br.BaseStream.Length && br.ReadInt32() == SnapshotEnvironmentMarker)
        {
            s.SeasonClock = br.ReadSingle();
            s.WeatherRainbowFade = br.ReadSingle();
            if (!float.IsFinite(s.SeasonClock) || !float.IsFinite(s.WeatherRainbowFade))
                throw new InvalidDataException("bad snapshot environment extension");
            // Rainbow fade is clamped to [0, 1] after the finite check, while SeasonClock is kept
            // as read.
            s.WeatherRainbowFade = Math.Clamp(s.WeatherRainbowFade, 0f, 1f);
            s.HasEnvironmentState = true;
        }
        else br.BaseStream.Position = environmentStart;
        Int64 worldStart = br.BaseStream.Position;
        // Twenty-four bytes covers the marker and the five Int32 fields. Any fingerprint after
        // them needs its own length check.
        if (worldStart + 24 <= br.BaseStream.Length && br.ReadInt32() == SnapshotWorldMarker)
        {
            s.ProtocolVersion = br.ReadInt32(); s.WorldSeed = br.ReadInt32(); s.WorldHeight = br.ReadInt32();
            s.WorldEditSyncTotal = br.ReadInt32(); s.WorldEditSyncRemaining = br.ReadInt32();
            // Only protocol version 10 and above carries the 8-byte baseline fingerprint. Older
            // versions leave the field unset.
            if (s.ProtocolVersion >= 10)
            {
                if (br.BaseStream.Position + 8 > br.BaseStream.Length) throw new InvalidDataException("truncated snapshot world fingerprint");
                s.WorldBaselineFingerprint = br.ReadUInt64();
            }
            // Height must be in 1..4096, and the remaining edit-sync count can never exceed the
            // total. For example, total 5 and remaining 7 is rejected.
            if (s.ProtocolVersion <= 0 || s.WorldHeight <= 0 || s.WorldHeight > 4096 || s.WorldEditSyncTotal < 0 || s.WorldEditSyncRemaining < 0 || s.WorldEditSyncRemaining > s.WorldEditSyncTotal)
                throw new InvalidDataException("bad snapshot world identity");
            s.HasWorldIdentity = true;
        }
        else br.BaseStream.Position = worldStart;

        // Race/countdown and portal-pair recovery are independent optional
        // extensions.
        Int64 competitionStart = br.BaseStream.Position;
        // Forty-five bytes is the full fixed section: marker 4, round 4, flag 1, two vectors 24,
        // countdown 4, elapsed 4, winner 4.
        if (competitionStart + 45 <= br.BaseStream.Length && br.ReadInt32() == SnapshotCompetitionMarker)
        {
            s.RaceRoundId = br.ReadInt32();
            s.RaceActive = br.ReadBoolean();
            s.RaceStart = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            s.RaceFinish = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            s.RaceCountdown = br.ReadSingle(); s.RaceElapsed = br.ReadSingle();
            s.RaceWinner = br.ReadInt32();
            Boolean finiteRace = float.IsFinite(s.RaceStart.X) && float.IsFinite(s.RaceStart.Y) && float.IsFinite(s.RaceStart.Z)
                && float.IsFinite(s.RaceFinish.X) && float.IsFinite(s.RaceFinish.Y) && float.IsFinite(s.RaceFinish.Z)
                && float.IsFinite(s.RaceCountdown) && float.IsFinite(s.RaceElapsed);
            // Countdown must lie in [−1, 10] and elapsed in [0, 100]. An active race must have a
            // nonzero round id and no winner yet (winner 0).
            if (s.RaceRoundId < 0 || !Simulation.ValidRaceParticipantId(s.RaceWinner) || !finiteRace
                || s.RaceCountdown < -1f || s.RaceCountdown > 10f || s.RaceElapsed < 0f || s.RaceElapsed > 100f
                || ((s.RaceActive) && (s.RaceRoundId == 0 || s.RaceWinner != 0)))
                throw new InvalidDataException("bad snapshot competition state");
            s.HasCompetitionState = true;
        }
        else br.BaseStream.Position = competitionStart;

        Int64 effectsStart = br.BaseStream.Position;
        // Five bytes is only the marker and the rainbow flag. Each optional payload after that
        // checks its own length before reading.
        if (effectsStart + 5 <= br.BaseStream.Length && br.ReadInt32() == SnapshotWorldEffectsMarker)
        {
            s.HasRainbowAnchor = br.ReadBoolean();
            if (s.HasRainbowAnchor)
            {
                if (br.BaseStream.Position + 12 > br.BaseStream.Length) throw new InvalidDataException("truncated world-effects snapshot");
                s.RainbowAnchor = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                if (!IsFinitePose(s.RainbowAnchor, 0f, 0f)) throw new InvalidDataException("bad rainbow anchor");
            }
            // The portal flag needs its own check because the 5-byte test above did not include
            // it.
            if (br.BaseStream.Position + 1 > br.BaseStream.Length) throw new InvalidDataException("truncated portal-pair snapshot");
            s.HasPortalPair = br.ReadBoolean();
            if (s.HasPortalPair)
            {
                if (br.BaseStream.Position + 24 > br.BaseStream.Length) throw new InvalidDataException("truncated portal-pair snapshot");
                s.PortalA = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                s.PortalB = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                if (!IsFinitePose(s.PortalA, 0f, 0f) || !IsFinitePose(s.PortalB, 0f, 0f)) throw new InvalidDataException("bad portal pair");
            }
            s.HasWorldEffectsState = true;
        }
        else br.BaseStream.Position = effectsStart;

        Int64 entityStart = br.BaseStream.Position;
        // The entity count is capped and each entity is checked as it is read. Strings are
        // length-prefixed, so the total size cannot be checked in advance.
        if (entityStart + 8 <= br.BaseStream.Length && br.ReadInt32() == SnapshotEntitiesMarker)
        {
            Int32 entityCount = br.ReadInt32();
            if (entityCount < 0 || entityCount > MaxSnapshotEntities) throw new InvalidDataException($"bad snapshot entity count {entityCount}");
            // Entity ids must be unique within a snapshot; Add returns false on a repeat and the
            // read throws.
            HashSet<Int32> seenEntities = new HashSet<Int32>();
            for (Int32 i = 0; i < entityCount; i++)
            {
                NetEntityState entity = new NetEntityState
                {
                    Id = br.ReadInt32(),
                    ModelName = br.ReadString(),
                    AppearanceSeed = br.ReadInt32(),
                    Stationary = br.ReadBoolean(),
                    Pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                    Yaw = br.ReadSingle(),
                    Phase = br.ReadSingle(),
                    Moving = br.ReadBoolean(),
                    Tamed = br.ReadBoolean(),
                    DanceTimer = br.ReadSingle(),
                    WorkTimer = br.ReadSingle(),
                    BubbleTile = br.ReadInt32(),
                    BubbleTimer = br.ReadSingle(),
                    PetName = br.ReadString(),
                    FriendshipSeconds = br.ReadSingle()
                };
                // Model and pet name lengths are checked before trimming. A 64-character model
                // name padded with spaces is still accepted and then shortened.
                if (entity.Id <= 0 || !seenEntities.Add(entity.Id) || string.IsNullOrWhiteSpace(entity.ModelName)
                    || entity.ModelName.Length > 64 || !IsFinitePose(entity.Pos, entity.Yaw, 0f)
                    || !float.IsFinite(entity.Phase) || !float.IsFinite(entity.DanceTimer) || entity.DanceTimer < 0f || entity.DanceTimer > 60f
                    || !float.IsFinite(entity.WorkTimer) || entity.WorkTimer < 0f || entity.WorkTimer > 60f
                    || entity.BubbleTile < -1 || entity.BubbleTile >= 250
                    || !float.IsFinite(entity.BubbleTimer) || entity.BubbleTimer < 0f || entity.BubbleTimer > 30f
                    || entity.PetName.Length > 32 || !float.IsFinite(entity.FriendshipSeconds) || entity.FriendshipSeconds < 0f
                    || entity.FriendshipSeconds > 10_000_000f)
                    throw new InvalidDataException("bad snapshot entity state");
                // Trimming happens only after validation, so the stored names may be shorter than
                // the lengths just checked.
                entity.ModelName = entity.ModelName.Trim();
                entity.PetName = entity.PetName.Trim();
                s.EntityStates.Add(entity);
            }
            s.HasEntityState = true;
        }
        else br.BaseStream.Position = entityStart;

        Int64 coopStart = br.BaseStream.Position;
        if (coopStart + 8 <= br.BaseStream.Length && br.ReadInt32() == SnapshotCoopMarker)
        {
            s.CoopActive = br.ReadBoolean();
            s.CoopGoal = br.ReadInt32();
            s.CoopCollected = br.ReadInt32();
            s.CoopTimer = br.ReadSingle();
            s.CoopWon = br.ReadBoolean();
            Int32 gemCount = br.ReadInt32();
            // Goal, collected and timer are checked together with the gem count before any gem is
            // read. Each gem is then checked for finite coordinates one at a time.
            if (gemCount < 0 || gemCount > MaxSnapshotCoopGems || s.CoopGoal < 0 || s.CoopGoal > 100
                || s.CoopCollected < 0 || s.CoopCollected > 10_000 || !float.IsFinite(s.CoopTimer))
                throw new InvalidDataException("bad snapshot coop state");
            for (Int32 i = 0; i < gemCount; i++)
            {
                Vector3 gem = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                if (!IsFinitePose(gem, 0f, 0f)) throw new InvalidDataException("bad coop gem");
                s.CoopGems.Add(gem);
            }
            s.HasCoopState = true;
        }
        else br.BaseStream.Position = coopStart;

        Int64 figuresStart = br.BaseStream.Position;
        // The figure section accepts either of two markers. A stream with fewer than 4 bytes left
        // yields 0, which falls through to the rewind.
        Int32 figureMarker = figuresStart + 4 <= br.BaseStream.Length ? br.ReadInt32() : 0;
        if (figureMarker == SnapshotFiguresMarker || figureMarker == SnapshotLegacyFiguresMarker)
        {
            // The current marker carries a 64-bit mask (8 bytes) and the legacy marker a 16-bit
            // one (2 bytes). Both are followed by three Int32 fields, for 20 or 14 bytes.
            if (br.BaseStream.Length - br.BaseStream.Position < (figureMarker == SnapshotFiguresMarker ? 8 + 4 + 4 + 4 : 2 + 4 + 4 + 4))
                throw new InvalidDataException("truncated figure collection snapshot");
            // The legacy 16-bit mask is widened into the same 64-bit field, so later checks treat
            // both forms alike.
            s.FigureFoundMask = figureMarker == SnapshotFiguresMarker ? br.ReadUInt64() : br.ReadUInt16();
            s.FigureFoundEventSequence = br.ReadInt32();
            s.FigureLastFoundIndex = br.ReadInt32();
            s.FigureLastFinderSlot = br.ReadInt32();
            // Only bits 0–37 may be set, and the event sequence must equal the number of set bits.
            // For example, mask 0b101 needs sequence 2. The last-found index may be −1, or a set
            // bit: 0 or 2 pass here, 1 fails.
            if ((s.FigureFoundMask & ~((1UL << 38) - 1)) != 0 || s.FigureFoundEventSequence != System.Numerics.BitOperations.PopCount(s.FigureFoundMask)
                || s.FigureLastFoundIndex < -1 || s.FigureLastFoundIndex >= 38 || s.FigureLastFinderSlot < 0
                || s.FigureLastFinderSlot > MaxSnapshotPlayers || (s.FigureLastFoundIndex >= 0 && (s.FigureFoundMask & (1UL << s.FigureLastFoundIndex)) == 0))
                throw new InvalidDataException("bad figure collection snapshot");
            s.HasFigureCollectionState = true;
        }
        else br.BaseStream.Position = figuresStart;
        // The remaining sections are tried in this fixed order after the inline ones.
        ReadVehicleSnapshot(br, s);
        ReadAnimalBuildSnapshot(br, s);
        ReadFigureActionSnapshot(br, s);
        ReadFigureHuntSnapshot(br, s);
        ReadFigureCarSnapshot(br, s);
        ReadFigureEncounterSnapshot(br, s);
        ReadSeatingSnapshot(br, s);
        ReadCircuitSnapshot(br, s);
        ReadFruitSnapshot(br, s);
        ReadMiniGameSnapshot(br, s);
        ReadCoopSwitchSnapshot(br, s);
        ReadSharedActivitySnapshot(br, s);
        ReadChessSnapshot(br, s);
        ReadCakeCarrySnapshot(br, s);
        ReadWorldAttractionsSnapshot(br, s);
        ReadThemeParkRideSnapshot(br, s);
        ReadWorldEditionSnapshot(br, s);
        ReadBrickActivitySnapshot(br, s);
        ReadPartWorldSnapshot(br, s);
        s.TownStories = ReadTownStories(br);
        // Any byte left after the last known section means an unrecognised trailer, and the whole
        // snapshot is rejected.
        if (br.BaseStream.Position != br.BaseStream.Length) throw new InvalidDataException("unknown snapshot footer");
        return s;
    }

    /// <summary>
    /// Shared by the input writer and reader so both enforce the same request limits. Sequence must
    /// be positive, figure index in 0..37, action in 0..2 and local slot in 1..4.
    /// </summary>
    private static Boolean ValidFigureActionRequest(FigureActionRequest request)
        => request.Sequence > 0 && request.FigureIndex >= 0 && request.FigureIndex < 38
            && request.ActionIndex is >= 0 and < 3
            && request.LocalSlot is >= 1 and <= 4
            && IsFinitePose(request.ActorPosition, 0f, 0f);

    public static void WriteFigureActionInput(BinaryWriter writer, NetInput input)
    {
        // A missing request writes nothing, not even the marker. The reader then finds no marker
        // and leaves the input's request unset.
        if (input.FigureActionRequest is not { } request) return;
        if (!ValidFigureActionRequest(request)) throw new InvalidDataException("bad figure action request");
        writer.Write(FigureActionInputMarker);
        writer.Write(request.Sequence);
        // The single-byte casts cannot truncate, because validation has already limited each value
        // to below 256.
        writer.Write((Byte)request.FigureIndex);
        writer.Write((Byte)request.ActionIndex);
        writer.Write((Byte)request.LocalSlot);
        WriteVector(writer, request.ActorPosition);
    }

    public static void ReadFigureActionInput(BinaryReader reader, ref NetInput input)
    {
        Int64 start = reader.BaseStream.Position;
        // With fewer than 4 bytes left, there is no marker to test, so the section is treated as
        // absent.
        if (start + 4 > reader.BaseStream.Length) return;
        if (reader.ReadInt32() != FigureActionInputMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        // Nineteen bytes is the full request: 4-byte sequence, three single-byte indexes and a
        // 12-byte vector.
        if (reader.BaseStream.Length - reader.BaseStream.Position < 4 + 3 + 12)
            throw new InvalidDataException("truncated figure action request");
        FigureActionRequest request = new FigureActionRequest(reader.ReadInt32(),
            reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), ReadVector(reader));
        // Values read as bytes still go through the same validation as on write. For example, a
        // figure byte of 40 is rejected here.
        if (!ValidFigureActionRequest(request)) throw new InvalidDataException("bad figure action request");
        input.FigureActionRequest = request;
    }

    public static void WriteFigureActionSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasFigureActionState) return;
        // Counts are checked before the marker is written, because each must fit its one-byte
        // length field. Results are held to 255 here, and actions are further held to 38.
        if (snapshot.FigureActionSequence < 0 || snapshot.FigureActions.Count > 38
            || snapshot.FigureActionResults.Count > 255)
            throw new InvalidDataException("bad figure action counts");
        writer.Write(FigureActionSnapshotMarker);
        writer.Write(snapshot.FigureActionSequence);
        writer.Write((Byte)snapshot.FigureActions.Count);
        // Tracks figure indexes so that no figure has two active actions in one snapshot.
        HashSet<Int32> seenActions = new HashSet<Int32>();
        foreach (FigureActionState state in snapshot.FigureActions)
        {
            ValidateFigureActionState(state, snapshot.FigureActionSequence, seenActions);
            writer.Write((Byte)state.FigureIndex);
            writer.Write((Byte)state.ActionIndex);
            writer.Write(state.Sequence);
            writer.Write((UInt16)state.InvokerSlot);
            writer.Write(state.Duration);
            writer.Write(state.Remaining);
        }
        // Each result is written as peer, sequence and flag, followed by its message as a UInt16
        // byte count and raw UTF-8 bytes. This is not BinaryWriter's own string format, and the
        // reader decodes it the same way.
        writer.Write((Byte)snapshot.FigureActionResults.Count);
        HashSet<Int32> seenPeers = new HashSet<Int32>();
        foreach (NetFigureActionResult result in snapshot.FigureActionResults)
        {
            ValidateFigureActionResult(result, seenPeers);
            writer.Write((UInt16)result.PeerSlot);
            writer.Write(result.Sequence);
            writer.Write(result.Accepted);
            Byte[] encoded = Encoding.UTF8.GetBytes(result.Message);
            writer.Write((UInt16)encoded.Length);
            writer.Write(encoded);
        }
    }

    public static void ReadFigureActionSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        Int64 start = reader.BaseStream.Position;
        if (start + 4 > reader.BaseStream.Length) return;
        if (reader.ReadInt32() != FigureActionSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        // Six bytes is the sequence (4), the action count (1) and the result count byte that must
        // follow the actions (1).
        if (reader.BaseStream.Length - reader.BaseStream.Position < 5 + 1)
            throw new InvalidDataException("truncated figure action state");
        Int32 sequence = reader.ReadInt32();
        Int32 actionCount = reader.ReadByte();
        if (sequence < 0 || actionCount > 38
            || reader.BaseStream.Length - reader.BaseStream.Position < actionCount * 16 + 1)
            throw new InvalidDataException("bad figure action count");
        HashSet<Int32> seenActions = new HashSet<Int32>();
        for (Int32 i = 0; i < actionCount; i++)
        {
            FigureActionState state = new FigureActionState(reader.ReadByte(), reader.ReadByte(),
                reader.ReadInt32(), reader.ReadUInt16(), reader.ReadSingle(), reader.ReadSingle());
            // Each action is validated against the section sequence read above, before that
            // sequence is stored on the snapshot.
            ValidateFigureActionState(state, sequence, seenActions);
            snapshot.FigureActions.Add(state);
        }
        Int32 resultCount = reader.ReadByte();
        // Nine bytes is each result's fixed part: peer 2, sequence 4, flag 1, length 2. Message
        // bytes are checked one result at a time.
        if (reader.BaseStream.Length - reader.BaseStream.Position < resultCount * (2 + 4 + 1 + 2))
            throw new InvalidDataException("bad figure action result count");
        HashSet<Int32> seenPeers = new HashSet<Int32>();
        for (Int32 i = 0; i < resultCount; i++)
        {
            Int32 peer = reader.ReadUInt16();
            Int32 resultSequence = reader.ReadInt32();
            Byte accepted = reader.ReadByte();
            if (accepted > 1) throw new InvalidDataException("bad figure action result flag");
            Int32 messageBytes = reader.ReadUInt16();
            // The 640-byte cap is four times the 160-character limit that
            // ValidateFigureActionResult applies to the decoded text.
            if (messageBytes > 640 || reader.BaseStream.Length - reader.BaseStream.Position < messageBytes)
                throw new InvalidDataException("bad figure action result message");
            String message;
            // A strict decoder throws on invalid UTF-8. That error is turned into
            // InvalidDataException so callers only see one failure type.
            try { message = new UTF8Encoding(false, true).GetString(reader.ReadBytes(messageBytes)); }
            catch (DecoderFallbackException) { throw new InvalidDataException("bad figure action result text"); }
            NetFigureActionResult result = new NetFigureActionResult(peer, resultSequence, accepted != 0, message);
            ValidateFigureActionResult(result, seenPeers);
            snapshot.FigureActionResults.Add(result);
        }
        // The sequence and presence flag are set only after every action and result has passed.
        snapshot.FigureActionSequence = sequence;
        snapshot.HasFigureActionState = true;
    }

    private static void ValidateFigureActionState(FigureActionState state, Int32 sequence, HashSet<Int32> figures)
    {
        // The figure index must be 0..37 and unique in the set, and the action index 0..2. The
        // action's sequence must be positive and no greater than the section sequence. Duration
        // must be in [3, 9], and remaining must be in (0, duration].
        if (state.FigureIndex < 0 || state.FigureIndex >= 38
            || state.ActionIndex is < 0 or >= 3 || !figures.Add(state.FigureIndex)
            || state.Sequence <= 0 || state.Sequence > sequence || state.InvokerSlot is < 1 or > MaxSnapshotPlayers
            || !float.IsFinite(state.Duration) || state.Duration is < 3f or > 9f
            || !float.IsFinite(state.Remaining) || state.Remaining <= 0f || state.Remaining > state.Duration)
            throw new InvalidDataException("bad figure action state");
    }

    private static void ValidateFigureActionResult(NetFigureActionResult result, HashSet<Int32> peers)
    {
        // Peer slots start at 2 and must be unique. Messages may be empty but not null, and at
        // most 160 characters.
        if (result.PeerSlot < 2 || result.PeerSlot > MaxSnapshotPlayers || !peers.Add(result.PeerSlot)
            || result.Sequence <= 0 || result.Message is null || result.Message.Length > 160)
            throw new InvalidDataException("bad figure action result");
    }

    /// <summary>
    /// Action 0 passes with any non-negative sequence and any figure index. Every other action
    /// needs a positive sequence and a figure that CityTransportCatalog reports as driveable.
    /// Movement axes must be finite and within [−1, 1].
    /// </summary>
    internal static Boolean ValidFigureCarInput(NetFigureCarInput input)
        => input.LocalSlot is >= 1 and <= 4 && input.ActionSequence >= 0
            && input.Action is >= 0 and <= 3
            && (input.Action == 0 || (input.ActionSequence > 0
                && CityTransportCatalog.IsDriveable(input.FigureIndex)))
            && IsFinitePose(input.Pos, 0f, 0f)
            && float.IsFinite(input.MoveF) && MathF.Abs(input.MoveF) <= 1f
            && float.IsFinite(input.MoveS) && MathF.Abs(input.MoveS) <= 1f;

    /// <summary>
    /// OwnerPeer 0 means an unowned car and must pair with OwnerLocal 0. Any other peer needs a
    /// local slot in 1..4. Speed must be finite with magnitude at most 12.01.
    /// </summary>
    internal static Boolean ValidFigureCarState(NetFigureCarState state)
        => CityTransportCatalog.IsDriveable(state.FigureIndex)
            && state.OwnerPeer is >= 0 and <= MaxSnapshotPlayers
            && state.OwnerLocal is >= 0 and <= 4
            && ((state.OwnerPeer == 0 ? state.OwnerLocal == 0
                : state.OwnerLocal > 0)) && IsFinitePose(state.Pos, state.Yaw, 0f)
            && float.IsFinite(state.Speed) && MathF.Abs(state.Speed) <= 12.01f;

    /// <summary>
    /// Peeks for the marker. It consumes it on a match, and otherwise restores the position so the
    /// caller's stream is unchanged.
    /// </summary>
    private static Boolean FindCarSection(BinaryReader reader, Int32 marker)
    {
        Int64 start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4) return false;
        if (reader.ReadInt32() == marker) return true;
        reader.BaseStream.Position = start;
        return false;
    }

    public static void WriteFigureCarInput(BinaryWriter writer, NetInput input)
    {
        if (input.FigureCarInputs is null) return;
        // A null list means no section at all. A present list needs a positive sequence and at
        // most four commands, one per local slot.
        if (input.FigureCarInputSequence <= 0 || input.FigureCarInputs.Count > 4)
            throw new InvalidDataException("bad car inputs");
        writer.Write(FigureCarInputMarker);
        writer.Write(input.FigureCarInputSequence);
        writer.Write((Byte)input.FigureCarInputs.Count);
        HashSet<Int32> locals = new HashSet<Int32>();
        foreach (NetFigureCarInput value in input.FigureCarInputs)
        {
            // Local slots must be unique across the commands in one input; a repeat throws.
            if (!ValidFigureCarInput(value) || !locals.Add(value.LocalSlot)) throw new InvalidDataException("bad car command");
            writer.Write((Byte)value.LocalSlot);
            writer.Write(value.ActionSequence);
            writer.Write((Byte)value.Action);
            writer.Write(value.FigureIndex);
            WriteVector(writer, value.Pos);
            writer.Write(value.MoveF);
            writer.Write(value.MoveS);
        }
    }

    public static void ReadFigureCarInput(BinaryReader reader, ref NetInput input)
    {
        if (!FindCarSection(reader, FigureCarInputMarker)) return;
        Int32 sequence = reader.ReadInt32();
        Int32 count = reader.ReadByte();
        // Each command is 30 bytes: slot 1, sequence 4, action 1, figure 4, position 12, two axes
        // 8. The multiply is done in long.
        if (sequence <= 0 || count > 4 || reader.BaseStream.Length - reader.BaseStream.Position < count * 30L)
            throw new InvalidDataException("bad car input count");
        List<NetFigureCarInput> values = new List<NetFigureCarInput>();
        HashSet<Int32> locals = new HashSet<Int32>();
        for (Int32 i = 0; i < count; i++)
        {
            NetFigureCarInput value = new NetFigureCarInput
            {
                LocalSlot = reader.ReadByte(), ActionSequence = reader.ReadInt32(), Action = reader.ReadByte(),
                FigureIndex = reader.ReadInt32(), Pos = ReadVector(reader), MoveF = reader.ReadSingle(), MoveS = reader.ReadSingle()
            };
            if (!ValidFigureCarInput(value) || !locals.Add(value.LocalSlot)) throw new InvalidDataException("bad car command");
            values.Add(value);
        }
        // The input is changed only after every command has passed. A throw inside the loop leaves
        // its car fields as they were.
        input.FigureCarInputSequence = sequence;
        input.FigureCarInputs = values;
    }

    public static void WriteFigureCarSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasFigureCars) return;
        // Up to 15 car states fit the one-byte count, and up to 1024 replies fit the UInt16 count.
        if (snapshot.FigureCars.Count > 15 || snapshot.FigureCarReplies.Count > 1024)
            throw new InvalidDataException("bad car snapshot counts");
        writer.Write(FigureCarSnapshotMarker);
        writer.Write((Byte)snapshot.FigureCars.Count);
        HashSet<Int32> figures = new HashSet<Int32>();
        // Each owning (peer, local) pair may hold at most one car. Unowned cars (peer 0) are
        // exempt.
        HashSet<(Int32 Peer, Int32 Local)> owners = new HashSet<(Int32, Int32)>();
        foreach (NetFigureCarState state in snapshot.FigureCars)
        {
            if (!ValidFigureCarState(state) || !figures.Add(state.FigureIndex)
                || (state.OwnerPeer > 0 && !owners.Add((state.OwnerPeer, state.OwnerLocal))))
                throw new InvalidDataException("bad car state");
            // The figure index is written as a single byte. Only indexes CityTransportCatalog
            // reports as driveable reach this point.
            writer.Write((Byte)state.FigureIndex);
            writer.Write((UInt16)state.OwnerPeer);
            writer.Write((Byte)state.OwnerLocal);
            WriteVector(writer, state.Pos);
            writer.Write(state.Yaw);
            writer.Write(state.Speed);
        }
        writer.Write((UInt16)snapshot.FigureCarReplies.Count);
        foreach (NetFigureCarReply reply in snapshot.FigureCarReplies)
        {
            // Reply peers start at 2 and locals are 1..4. Each reply carries a positive sequence
            // and a finite position.
            if (reply.Peer is < 2 or > MaxSnapshotPlayers || reply.Local is < 1 or > 4
                || reply.Sequence <= 0 || !IsFinitePose(reply.Pos, 0f, 0f)) throw new InvalidDataException("bad car reply");
            writer.Write((UInt16)reply.Peer);
            writer.Write((Byte)reply.Local);
            writer.Write(reply.Sequence);
            WriteVector(writer, reply.Pos);
            writer.Write(reply.Accepted);
        }
    }

    public static void ReadFigureCarSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        if (!FindCarSection(reader, FigureCarSnapshotMarker)) return;
        Int32 stateCount = reader.ReadByte();
        // Each car state is 24 bytes: figure 1, peer 2, local 1, position 12, yaw 4, speed 4. The
        // extra 2 is the reply count that follows.
        if (stateCount > 15 || reader.BaseStream.Length - reader.BaseStream.Position < stateCount * 24L + 2L)
            throw new InvalidDataException("bad car snapshot count");
        HashSet<Int32> figures = new HashSet<Int32>();
        HashSet<(Int32 Peer, Int32 Local)> owners = new HashSet<(Int32, Int32)>();
        for (Int32 i = 0; i < stateCount; i++)
        {
            // The fields are read in the same order the writer emits them, and passed straight to
            // the state's constructor.
            NetFigureCarState state = new NetFigureCarState(reader.ReadByte(), reader.ReadUInt16(), reader.ReadByte(), ReadVector(reader), reader.ReadSingle(), reader.ReadSingle());
            if (!ValidFigureCarState(state) || !figures.Add(state.FigureIndex)
                || (state.OwnerPeer > 0 && !owners.Add((state.OwnerPeer, state.OwnerLocal))))
                throw new InvalidDataException("bad car state");
            snapshot.FigureCars.Add(state);
        }
        Int32 replyCount = reader.ReadUInt16();
        // Each reply is 20 bytes: peer 2, local 1, sequence 4, position 12, flag 1.
        if (replyCount > 1024 || reader.BaseStream.Length - reader.BaseStream.Position < replyCount * 20L)
            throw new InvalidDataException("bad car reply count");
        HashSet<(Int32 Peer, Int32 Local)> replies = new HashSet<(Int32, Int32)>();
        for (Int32 i = 0; i < replyCount; i++)
        {
            Int32 peer = reader.ReadUInt16(), local = reader.ReadByte(), sequence = reader.ReadInt32();
            Vector3 pos = ReadVector(reader);
            Byte accepted = reader.ReadByte();
            // The reader also rejects a flag byte above 1 and a repeated (peer, local) pair within
            // one snapshot.
            if (peer is < 2 or > MaxSnapshotPlayers || local is < 1 or > 4
                || sequence <= 0 || !IsFinitePose(pos, 0f, 0f) || accepted > 1 || !replies.Add((peer, local)))
                throw new InvalidDataException("bad car reply");
            snapshot.FigureCarReplies.Add(new NetFigureCarReply(peer, local, sequence, pos, accepted != 0));
        }
        // The presence flag is set last, only after all states and replies have been read and
        // accepted.
        snapshot.HasFigureCars = true;
    }
}
