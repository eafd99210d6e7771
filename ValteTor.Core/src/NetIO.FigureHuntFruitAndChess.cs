/*
 * Encodes and decodes optional tagged blocks appended to NetInput and NetSnapshot binary messages:
 * figure-hunt visitor identity, encounter counts, finder facing and layout, fruit requests and
 * state, chess moves and state, and mini-game requests. Each block opens with an Int32 marker. A
 * writer skips its block when the data is absent and throws on values the matching reader would
 * reject. A reader peeks four bytes, rewinds when the marker differs, and otherwise applies the
 * same checks, throwing InvalidDataException on bad data. Because a reader only accepts its own
 * marker at the current position, blocks must be read in the order they were written. Some readers
 * also depend on fields that an earlier block set.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// Appends the optional visitor-identity block to an input message. Nothing is written when the
    /// identity is null; otherwise the marker is followed by the 16 bytes of the Guid.
    /// Simulation.TryFigureVisitorIdentity must accept the string and supply a normalized form that
    /// the Guid constructor parses. A rejected identity throws before any byte is written.
    /// </summary>
    public static void WriteFigureVisitorIdentity(BinaryWriter writer, NetInput input)
    {
        if (input.FigureVisitorIdentity == null)
        {
            return;
        }

        if (!Simulation.TryFigureVisitorIdentity(input.FigureVisitorIdentity, out string normalized))
        {
            throw new InvalidDataException("bad figure visitor identity");
        }
        writer.Write(FigureVisitorInputMarker);
        // The Guid travels in its ToByteArray form, which ReadFigureVisitorIdentity turns back
        // with the Guid(byte[]) constructor, so both ends agree on byte order.
        writer.Write(new Guid(normalized).ToByteArray());
    }

    /// <summary>
    /// Reads the block written by WriteFigureVisitorIdentity. With fewer than four bytes left, or
    /// with a different marker, the stream stays at its starting position and input is unchanged,
    /// so the next reader can try its own marker at the same spot.
    /// </summary>
    public static void ReadFigureVisitorIdentity(BinaryReader reader, ref NetInput input)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4)
        {
            return;
        }
        if (reader.ReadInt32() != FigureVisitorInputMarker)
        {
            // Rewinding keeps the four bytes just read available to whichever block follows.
            reader.BaseStream.Position = start;
            return;
        }
        // Once the marker has matched, the block is no longer optional: a short tail is an error
        // rather than a silent skip.
        if (reader.BaseStream.Length - reader.BaseStream.Position < 16)
        {
            throw new InvalidDataException("truncated figure visitor identity");
        }
        Guid identity = new(reader.ReadBytes(16));
        if (identity == Guid.Empty)
        {
            throw new InvalidDataException("empty figure visitor identity");
        }
        // The identity is stored in the "N" format: 32 hex digits without hyphens.
        input.FigureVisitorIdentity = identity.ToString("N");
    }

    /// <summary>
    /// Writes the world encounter counters and the per-visitor breakdown, but only when
    /// HasFigureEncounterState is set. Everything is validated before the marker, so a bad snapshot
    /// throws before any byte of the block is written. Collection state is required because both
    /// the world check and the visitor checks use snapshot.FigureFoundMask.
    /// </summary>
    public static void WriteFigureEncounterSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        if (!snapshot.HasFigureEncounterState)
        {
            return;
        }

        if (!snapshot.HasFigureCollectionState
            || !Simulation.ValidFigureEncounterState(
                snapshot.FigureEncounterCounts,
                snapshot.FigureEncounterEventSequence,
                snapshot.FigureEncounterLastIndex,
                snapshot.FigureEncounterLastFinderSlot,
                snapshot.FigureFoundMask))
        {
            throw new InvalidDataException("bad figure encounter snapshot");
        }
        // This cap keeps the count within the ushort written below and matches the limit the
        // reader enforces.
        if (snapshot.FigureVisitorEncounters.Count > 1024)
        {
            throw new InvalidDataException("too many figure visitors");
        }
        // A visitor is identified by its (peer, local slot) pair, and a repeated pair is rejected
        // as bad state.
        HashSet<(int peer, int slot)> seen = new();
        // Per-type running totals across visitors use long, so summing many int counts cannot
        // overflow before the comparison. Example: the world count for a type is 3, visitor A has
        // 2 and visitor B has 2. After B the total is 4 > 3, and the write throws.
        long[] summed = new long[Simulation.FindableFigureCount];
        foreach (NetFigureVisitorEncounterState visitor in snapshot.FigureVisitorEncounters)
        {
            if (!seen.Add((visitor.Peer, visitor.LocalSlot))
                || !Simulation.ValidFigureVisitorState(
                    visitor,
                    snapshot.FigureEncounterCounts,
                    snapshot.FigureEncounterEventSequence,
                    snapshot.FigureFoundMask))
            {
                throw new InvalidDataException("bad figure visitor state");
            }
            for (int type = 0; type < Simulation.FindableFigureCount; type++)
            {
                summed[type] += visitor.Counts[type];
                if (summed[type] > snapshot.FigureEncounterCounts[type])
                {
                    throw new InvalidDataException("figure visitors exceed world encounters");
                }
            }
        }

        writer.Write(FigureEncounterSnapshotMarker);
        // A format version byte comes first, then the type count, so the reader can reject data
        // built for a different number of findable figures.
        writer.Write((byte)1);
        writer.Write((byte)Simulation.FindableFigureCount);
        writer.Write(snapshot.FigureEncounterEventSequence);
        writer.Write(snapshot.FigureEncounterLastIndex);
        writer.Write(snapshot.FigureEncounterLastFinderSlot);
        foreach (int count in snapshot.FigureEncounterCounts)
        {
            writer.Write(count);
        }
        writer.Write((ushort)snapshot.FigureVisitorEncounters.Count);
        foreach (NetFigureVisitorEncounterState visitor in snapshot.FigureVisitorEncounters)
        {
            // The per-visitor field order must match ReadFigureEncounterSnapshot: peer (2 bytes),
            // slot (1), found mask (8), event sequence, last index, last world sequence, then the
            // per-type counts.
            writer.Write((ushort)visitor.Peer);
            writer.Write((byte)visitor.LocalSlot);
            writer.Write(visitor.FoundMask);
            writer.Write(visitor.EventSequence);
            writer.Write(visitor.LastIndex);
            writer.Write(visitor.LastWorldSequence);
            foreach (int count in visitor.Counts)
            {
                writer.Write(count);
            }
        }
    }

    /// <summary>
    /// Mirrors WriteFigureEncounterSnapshot. It needs HasFigureCollectionState and FigureFoundMask
    /// already filled in on the snapshot, so the collection block must be read before this one.
    /// Counts and visitors are parsed into locals, and the snapshot is only assigned after every
    /// check succeeds.
    /// </summary>
    public static void ReadFigureEncounterSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4)
        {
            return;
        }
        if (reader.ReadInt32() != FigureEncounterSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        // The header is a version byte, a type-count byte, then event sequence, last index and
        // finder slot as Int32s: 14 bytes in all.
        const int headerBytes = 1 + 1 + 4 + 4 + 4;
        if (reader.BaseStream.Length - reader.BaseStream.Position < headerBytes)
        {
            throw new InvalidDataException("truncated figure encounter snapshot");
        }
        byte version = reader.ReadByte();
        int typeCount = reader.ReadByte();
        int eventSequence = reader.ReadInt32();
        int lastIndex = reader.ReadInt32();
        int finderSlot = reader.ReadInt32();
        // The remaining-length check covers the world counts plus the ushort visitor count after
        // them. For example, with typeCount 10 it asks for 42 bytes.
        if (version != 1
            || typeCount != Simulation.FindableFigureCount
            || reader.BaseStream.Length - reader.BaseStream.Position < typeCount * 4 + 2)
        {
            throw new InvalidDataException("bad figure encounter count");
        }
        int[] counts = new int[typeCount];
        for (int i = 0; i < typeCount; i++)
        {
            counts[i] = reader.ReadInt32();
        }
        if (!snapshot.HasFigureCollectionState
            || !Simulation.ValidFigureEncounterState(counts, eventSequence, lastIndex, finderSlot, snapshot.FigureFoundMask))
        {
            throw new InvalidDataException("bad figure encounter state");
        }
        int visitorCount = reader.ReadUInt16();
        // Bytes per visitor record: peer ushort 2, slot byte 1, found mask 8, one Int32 per figure
        // type, plus the sequence, index and world-sequence Int32s. Checking the whole visitor
        // section up front means the loop below cannot run off the end of the stream.
        const int visitorPayload = 2 + 1 + 8 + Simulation.FindableFigureCount * 4 + 4 + 4 + 4;
        if (visitorCount > 1024 || reader.BaseStream.Length - reader.BaseStream.Position < visitorCount * visitorPayload)
        {
            throw new InvalidDataException("bad figure visitor count");
        }
        HashSet<(int, int)> seen = new();
        long[] summed = new long[Simulation.FindableFigureCount];
        List<NetFigureVisitorEncounterState> visitors = new(visitorCount);
        for (int i = 0; i < visitorCount; i++)
        {
            int peer = reader.ReadUInt16();
            int slot = reader.ReadByte();
            ulong found = reader.ReadUInt64();
            int sequence = reader.ReadInt32();
            int index = reader.ReadInt32();
            int worldSequence = reader.ReadInt32();
            int[] visitorCountsForI = new int[Simulation.FindableFigureCount];
            for (int type = 0; type < Simulation.FindableFigureCount; type++)
            {
                visitorCountsForI[type] = reader.ReadInt32();
            }
            var visitor = new NetFigureVisitorEncounterState(peer, slot, found, visitorCountsForI, sequence, index, worldSequence);
            // Visitors are validated against the counts and eventSequence just read, not against
            // values already on the snapshot.
            if (!seen.Add((peer, slot))
                || !Simulation.ValidFigureVisitorState(visitor, counts, eventSequence, snapshot.FigureFoundMask))
            {
                throw new InvalidDataException("bad figure visitor state");
            }
            for (int type = 0; type < Simulation.FindableFigureCount; type++)
            {
                summed[type] += visitorCountsForI[type];
                if (summed[type] > counts[type])
                {
                    throw new InvalidDataException("figure visitors exceed world encounters");
                }
            }
            visitors.Add(visitor);
        }
        // This point is reached only when every visitor has passed. Visitors are appended to the
        // existing list rather than replacing it.
        snapshot.FigureEncounterCounts = counts;
        snapshot.FigureEncounterEventSequence = eventSequence;
        snapshot.FigureEncounterLastIndex = lastIndex;
        snapshot.FigureEncounterLastFinderSlot = finderSlot;
        snapshot.FigureVisitorEncounters.AddRange(visitors);
        snapshot.HasFigureEncounterState = true;
    }

    /// <summary>
    /// Sends the facing of up to three local figure finders. Slots must lie in 2..4 and be
    /// distinct, which a bitmask tracks. Finders without facing are checked for their slot only and
    /// are left out of the block. When no finder has facing, no block is written at all.
    /// </summary>
    public static void WriteFigureFinderFacing(BinaryWriter writer, NetInput input)
    {
        if (input.LocalFigureFinders == null)
        {
            return;
        }
        if (input.LocalFigureFinders.Count > 3)
        {
            throw new InvalidDataException("too many figure finder directions");
        }
        int mask = 0;
        int count = 0;
        foreach (NetFigureFinder finder in input.LocalFigureFinders)
        {
            if (finder.LocalSlot is < 2 or > 4 || (mask & (1 << finder.LocalSlot)) != 0)
            {
                throw new InvalidDataException("bad figure finder slot");
            }
            mask |= 1 << finder.LocalSlot;
            if (finder.HasFacing)
            {
                // Yaw only needs to be finite and below 1e7 in magnitude, because the reader wraps
                // it. Pitch must stay within ±π/2.
                if (!float.IsFinite(finder.Yaw) || MathF.Abs(finder.Yaw) > 1.0e7f
                    || !float.IsFinite(finder.Pitch) || MathF.Abs(finder.Pitch) > MathF.PI / 2.0f)
                {
                    throw new InvalidDataException("bad figure finder direction");
                }
                count++;
            }
        }
        if (count == 0)
        {
            return;
        }

        writer.Write(FigureFinderFacingMarker);
        // count is the number of finders with facing, not LocalFigureFinders.Count, and the loop
        // below writes exactly those finders.
        writer.Write((byte)count);
        foreach (NetFigureFinder finder in input.LocalFigureFinders)
        {
            if (!finder.HasFacing)
            {
                continue;
            }
            writer.Write(finder.LocalSlot);
            writer.Write(finder.Yaw);
            writer.Write(finder.Pitch);
        }
    }

    /// <summary>
    /// Applies received facing to finders already present in input.LocalFigureFinders, so that list
    /// must be filled before this block is read; without it the block is rejected. Each record is 9
    /// bytes: a slot byte and two floats.
    /// </summary>
    public static void ReadFigureFinderFacing(BinaryReader reader, ref NetInput input)
    {
        long start = reader.BaseStream.Position;
        if (start + 4 > reader.BaseStream.Length)
        {
            return;
        }
        if (reader.ReadInt32() != FigureFinderFacingMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        if (reader.BaseStream.Length - reader.BaseStream.Position < 1)
        {
            throw new InvalidDataException("truncated figure finder directions");
        }
        int count = reader.ReadByte();
        if (count > 3
            || input.LocalFigureFinders == null
            || reader.BaseStream.Length - reader.BaseStream.Position < count * 9)
        {
            throw new InvalidDataException("bad figure finder direction count");
        }
        int seen = 0;
        for (int i = 0; i < count; i++)
        {
            byte slot = reader.ReadByte();
            float yaw = reader.ReadSingle();
            float pitch = reader.ReadSingle();
            // The slot must match an existing finder. Only that finder's facing is replaced; its
            // Pos is kept.
            int localIndex = input.LocalFigureFinders.FindIndex(finder => finder.LocalSlot == slot);
            if (slot is < 2 or > 4 || (seen & (1 << slot)) != 0
                || localIndex < 0
                || !float.IsFinite(yaw) || MathF.Abs(yaw) > 1.0e7f
                || !float.IsFinite(pitch) || MathF.Abs(pitch) > MathF.PI / 2.0f)
            {
                throw new InvalidDataException("bad figure finder direction");
            }
            seen |= 1 << slot;
            NetFigureFinder local = input.LocalFigureFinders[localIndex];
            // Yaw is wrapped into [-π, π] with IEEERemainder, so 7.0 becomes about 0.717. Pitch
            // has already passed the ±π/2 check and is then clamped to ±1.55, so 1.57 is stored as
            // 1.55.
            input.LocalFigureFinders[localIndex] = new NetFigureFinder(
                slot,
                local.Pos,
                MathF.IEEERemainder(yaw, MathF.Tau),
                Math.Clamp(pitch, -1.55f, 1.55f));
        }
    }

    /// <summary>
    /// X and Z must lie in [0, 16384). Y must be below the world height when one is known,
    /// otherwise below 4096. Any non-finite component fails.
    /// </summary>
    private static bool ValidFigureHuntPosition(Vector3 position, int height)
    {
        return float.IsFinite(position.X) && float.IsFinite(position.Y)
            && float.IsFinite(position.Z)
            && position.X >= 0 && position.X < 16384
            && position.Z >= 0 && position.Z < 16384
            && position.Y >= 0 && position.Y < (height > 0 ? height : 4096);
    }

    /// <summary>
    /// Shared by the writer and the reader. Version 1 allows up to OfficialFigureHomeCount homes
    /// and indices; version 2 allows up to FindableFigureCount. Each home index may occur once,
    /// tracked in a 64-bit mask, and every bit of PlacedMask must belong to some home. With homes 0
    /// and 2 the mask is 0b101, so PlacedMask 0b001 passes and 0b010 throws.
    /// </summary>
    private static void ValidateFigureHuntLayout(FigureHuntLayoutState? state, int height)
    {
        if (state == null || state.Version is not 1 and not 2
            || state.Homes == null
            || state.Homes.Count > (state.Version == 1 ? Simulation.OfficialFigureHomeCount : Simulation.FindableFigureCount)
            || !ValidFigureHuntPosition(state.Origin, height))
        {
            throw new InvalidDataException("bad figure hunt layout");
        }
        ulong homeMask = 0;
        foreach (FigureHuntHome home in state.Homes)
        {
            if (home.FigureIndex < 0 || home.FigureIndex >= (state.Version == 1 ? Simulation.OfficialFigureHomeCount : Simulation.FindableFigureCount)
                || (homeMask & (1UL << home.FigureIndex)) != 0 || !ValidFigureHuntPosition(home.Position, height))
            {
                throw new InvalidDataException("bad figure hunt home");
            }
            homeMask |= 1UL << home.FigureIndex;
        }
        if ((state.PlacedMask & homeMask) != state.PlacedMask)
        {
            throw new InvalidDataException("bad figure hunt placed mask");
        }
    }

    /// <summary>
    /// Writes the hunt layout after validating it against the world height, or against the 4096
    /// fallback when the snapshot carries no world identity.
    /// </summary>
    public static void WriteFigureHuntSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    { 
        if (!snapshot.HasFigureHuntLayout)
        {
            return;
        }
        FigureHuntLayoutState layout = snapshot.FigureHuntLayout;
        ValidateFigureHuntLayout(layout, snapshot.HasWorldIdentity ? snapshot.WorldHeight : 0);
        writer.Write(FigureHuntSnapshotMarker);
        writer.Write((byte)layout.Version);
        WriteVector(writer, layout.Origin);
        // Version 1 writes the placed mask as two bytes and version 2 as eight.
        // ReadFigureHuntSnapshot picks the same width from the version byte.
        if (layout.Version == 1)
        {
            writer.Write((ushort)layout.PlacedMask);
        }
        else
        {
            writer.Write(layout.PlacedMask);
        }
        writer.Write((byte)layout.Homes.Count);
        foreach (FigureHuntHome home in layout.Homes)
        {
            writer.Write((byte)home.FigureIndex);
            WriteVector(writer, home.Position);
        }
    }

    /// <summary>
    /// Reads the layout written by WriteFigureHuntSnapshot and runs the same validation before
    /// storing it, so snapshot.FigureHuntLayout is only replaced by a layout that passes.
    /// WorldHeight is consulted here, so world identity must already be on the snapshot for the
    /// height bound to apply.
    /// </summary>
    public static void ReadFigureHuntSnapshot(BinaryReader reader, NetSnapshot snapshot)
    { 
        long start = reader.BaseStream.Position;
        if (start + 4 > reader.BaseStream.Length)
        {
            return;
        }
        if (reader.ReadInt32() != FigureHuntSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        if (reader.BaseStream.Length - reader.BaseStream.Position < 16)
        {
            throw new InvalidDataException("truncated figure hunt layout");
        }
        int version = reader.ReadByte();
        Vector3 origin = ReadVector(reader);
        if (version is not 1 and not 2
            || reader.BaseStream.Length - reader.BaseStream.Position < (version == 1 ? 3 : 9))
        {
            throw new InvalidDataException("bad figure hunt layout version");
        }
        ulong placedMask = version == 1 ? reader.ReadUInt16() : reader.ReadUInt64();
        int count = reader.ReadByte();
        if (count > (version == 1 ? Simulation.OfficialFigureHomeCount : Simulation.FindableFigureCount)
            || reader.BaseStream.Length - reader.BaseStream.Position < count * 13)
        {
            throw new InvalidDataException("bad figure hunt home count");
        }
        List<FigureHuntHome> homes = new(count);
        for (int i = 0; i < count; i++)
        {
            homes.Add(new FigureHuntHome(reader.ReadByte(), ReadVector(reader)));
        }
        var layout = new FigureHuntLayoutState(version, origin, placedMask, homes);
        ValidateFigureHuntLayout(layout, snapshot.HasWorldIdentity ? snapshot.WorldHeight : 0);
            snapshot.FigureHuntLayout = layout;
    }

    /// <summary>
    /// Reads a string written by BinaryWriter.Write(string): a 7-bit encoded byte length, then
    /// UTF-8 bytes. The byte length is capped at max * 4 and at the bytes left before anything is
    /// read; for example, max 24 allows up to 96 bytes. After decoding, the UTF-16 length must not
    /// exceed max. The decoder throws on malformed UTF-8 instead of substituting replacement
    /// characters.
    /// </summary>
    private static string ReadBoundedUtf8(BinaryReader reader, int max, string label)
    {
        int encodedLength = reader.Read7BitEncodedInt();
        if (encodedLength < 0 || encodedLength > max * 4 || encodedLength > reader.BaseStream.Length - reader.BaseStream.Position)
        {
            throw new InvalidDataException($"invalid {label}");
        }
        string value = new UTF8Encoding(false, true).GetString(reader.ReadBytes(encodedLength));
        if (value.Length > max)
        { 
            throw new InvalidDataException($"oversized {label}");
        }
        return value;
    }

    /// <summary>
    /// Collect needs a positive ItemId. Other actions need a fruit item id, except SelectCargo and
    /// TakeCargo, which accept any id. Action must lie in Collect..TakeCargo and Count in 0..9999.
    /// X and Z must lie in [0, 16384) and Y in [0, 600).
    /// </summary>
    private static bool ValidFruitRequest(NetFruitRequest r)
    {
        return r.Sequence > 0 && r.LocalSlot is >= 1 and <= 4
            && r.Action is >= FruitAction.Collect and <= FruitAction.TakeCargo
            && (r.Action == FruitAction.Collect
                ? r.ItemId > 0
                : FruitLogistics.IsFruit(r.ItemId) || r.Action is FruitAction.SelectCargo or FruitAction.TakeCargo)
            && r.Count is >= 0 and <= 9999
            && r.X is >= 0 and < 16384
            && r.Y is >= 0 and < 600
            && r.Z is >= 0 and < 16384;
    }

    /// <summary>
    /// A null or empty list writes nothing, which matches the reader rejecting a count of zero.
    /// </summary>
    private static void WriteFruitInput(BinaryWriter w, NetInput n)
    {
        if (n.FruitRequests == null || n.FruitRequests.Count == 0)
        {
            return;
        }
        if (n.FruitRequests.Count > 32)
        {
            throw new InvalidDataException("too many fruit requests");
        }
        w.Write(FruitInputMarker);
        w.Write((byte)n.FruitRequests.Count);
        // Each record as read back is an Int32 sequence, a slot byte, an action byte, then item
        // id, count and three coordinates as Int32s: 26 bytes.
        foreach (NetFruitRequest r in n.FruitRequests)
        {
            if (!ValidFruitRequest(r))
            {
                throw new InvalidDataException("invalid fruit request");
            }
            w.Write(r.Sequence);
            w.Write(r.LocalSlot);
            w.Write((byte)r.Action);
            w.Write(r.ItemId);
            w.Write(r.Count);
            w.Write(r.X);
            w.Write(r.Y);
            w.Write(r.Z);
        }
    }

    /// <summary>
    /// Reads up to 32 fruit requests into a new list, replacing any previous n.FruitRequests. The
    /// whole batch length is checked before reading, and each request is validated with the
    /// writer's rules.
    /// </summary>
    private static void ReadFruitInput(BinaryReader r, ref NetInput n)
    {
        if (r.BaseStream.Position == r.BaseStream.Length)
        {
            return;
        }
        long start = r.BaseStream.Position;
        if (r.BaseStream.Length - start < 4)
        {
            return;
        }
        if (r.ReadInt32() != FruitInputMarker)
        {
            r.BaseStream.Position = start;
            return;
        }
        int count = r.ReadByte();
        if (count is < 1 or > 32 || r.BaseStream.Length - r.BaseStream.Position < count * 26)
        {
            throw new InvalidDataException("invalid fruit request length");
        }
        n.FruitRequests = new(count);
        for (int i = 0; i < count; i++)
        {
            // Arguments are evaluated left to right, so the reads follow the wire order.
            NetFruitRequest request = new(r.ReadInt32(), r.ReadByte(), (FruitAction)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            if (!ValidFruitRequest(request))
            {
                throw new InvalidDataException("invalid fruit request");
            }
            n.FruitRequests.Add(request);
        }
    }

    /// <summary>
    /// Only the listed keys are accepted, with values of up to 600 characters.
    /// </summary>
    private static bool ValidFruitLine(string key, string value)
    {
        return key != null && key.Length <= 24 && value != null && value.Length <= 600
            && key is "fruitMeta" or "fruitSite" or "fruitDrop" or "fruitBake" or "fruitStation"
                or "fruitFactory" or "fruitCargo" or "fruitChest";
    }

    /// <summary>
    /// Identity must be a Guid in "N" form (32 hex digits), which is why the reader caps it at 32
    /// characters. Each fruit total must lie in 0..9999, and the message may have up to 300
    /// characters.
    /// </summary>
    private static bool ValidFruitBag(NetFruitBag b)
    {
        return Guid.TryParseExact(b.Identity, "N", out _)
            && b.Sequence >= 0 && b.Message != null && b.Message.Length <= 300
            && b.Apples is >= 0 and <= 9999 && b.Melons is >= 0 and <= 9999
            && b.Oranges is >= 0 and <= 9999 && b.Strawberries is >= 0 and <= 9999;
    }

    /// <summary>
    /// Writes key/value state lines and then fruit bags, each group preceded by an Int32 count.
    /// Strings use BinaryWriter's length-prefixed format so ReadBoundedUtf8 can read them back. Bag
    /// identities must be unique within the snapshot.
    /// </summary>
    private static void WriteFruitSnapshot(BinaryWriter w, NetSnapshot n)
    {
        if (!n.HasFruitState)
        {
            return;
        }
        if (n.FruitState.Count > 2800 || n.FruitBags.Count > 128)
        {
            throw new InvalidDataException("too much fruit state");
        }
        w.Write(FruitSnapshotMarker);
        w.Write(n.FruitState.Count);
        foreach (KeyValuePair<string, string> line in n.FruitState)
        {
            if (!ValidFruitLine(line.Key, line.Value))
            {
                throw new InvalidDataException("invalid fruit state");
            }
            w.Write(line.Key);
            w.Write(line.Value);
        }
        w.Write(n.FruitBags.Count);
        HashSet<string> ids = new();
        foreach (NetFruitBag b in n.FruitBags)
        {
            if (!ValidFruitBag(b) || !ids.Add(b.Identity))
            {
                throw new InvalidDataException("invalid fruit bag");
            }
            w.Write(b.Identity);
            w.Write(b.Apples);
            w.Write(b.Melons);
            w.Write(b.Oranges);
            w.Write(b.Strawberries);
            w.Write(b.Sequence);
            w.Write(b.Message);
        }
    }

    /// <summary>
    /// Appends to n.FruitState and n.FruitBags rather than replacing them. HasFruitState is set
    /// only once both sections have been read. Counts are capped at 2800 lines and 128 bags, the
    /// same limits the writer enforces.
    /// </summary>
    private static void ReadFruitSnapshot(BinaryReader r, NetSnapshot n)
    {
        if (r.BaseStream.Position == r.BaseStream.Length)
        {
            return;
        }
        long start = r.BaseStream.Position;
        if (r.BaseStream.Length - start < 4)
        {
            return;
        }
        if (r.ReadInt32() != FruitSnapshotMarker)
        {
            r.BaseStream.Position = start;
            return;
        }
        int count = r.ReadInt32();
        if (count < 0 || count > 2800)
        {
            throw new InvalidDataException("invalid fruit state count");
        }
        for (int i = 0; i < count; i++)
        {
            string key = ReadBoundedUtf8(r, 24, "fruit key");
            string value = ReadBoundedUtf8(r, 600, "fruit state");
            if (!ValidFruitLine(key, value))
            {
                throw new InvalidDataException("invalid fruit state");
            }
            n.FruitState.Add(new KeyValuePair<string, string>(key, value));
        }
        count = r.ReadInt32();
        if (count < 0 || count > 128)
        {
            throw new InvalidDataException("invalid fruit bag count");
        }
        HashSet<string> ids = new();
        for (int i = 0; i < count; i++)
        {
            // Arguments are evaluated left to right, so the stream is consumed in the writer's
            // order: identity, five Int32s, then the message.
            NetFruitBag b = new(ReadBoundedUtf8(r, 32, "fruit identity"), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), ReadBoundedUtf8(r, 300, "fruit message"));
            if (!ValidFruitBag(b) || !ids.Add(b.Identity))
            {
                throw new InvalidDataException("invalid fruit bag");
            }
            n.FruitBags.Add(b);
        }
        n.HasFruitState = true;
    }

    /// <summary>
    /// These internal wrappers expose the private chess codecs without widening their access.
    /// </summary>
    internal static void WriteChessInputForTests(BinaryWriter writer, NetInput input) => WriteChessInput(writer, input);
    internal static void ReadChessInputForTests(BinaryReader reader, ref NetInput input) => ReadChessInput(reader, ref input);
    internal static void WriteChessSnapshotForTests(BinaryWriter writer, NetSnapshot snapshot) => WriteChessSnapshot(writer, snapshot);
    internal static void ReadChessSnapshotForTests(BinaryReader reader, NetSnapshot snapshot) => ReadChessSnapshot(reader, snapshot);

    /// <summary>
    /// The chess input block is the marker, an Int32 sequence, an sbyte cell and a kind byte.
    /// Sequence must be positive and Kind must lie within Act..PutBack.
    /// </summary>
    private static void WriteChessInput(BinaryWriter writer, NetInput input)
    {
        if (input.ChessInput is not { } chess)
        {
            return;
        }
        // Cell -1 is allowed and travels as a signed byte. The upper bound is 64.
        if (chess.Sequence <= 0 || chess.Cell is < -1 or >= 64
            || chess.Kind is < ChessInputKind.Act or > ChessInputKind.PutBack)
        {
            throw new InvalidDataException("invalid chess input");
        }
        writer.Write(ChessInputMarker);
        writer.Write(chess.Sequence);
        writer.Write((sbyte)chess.Cell);
        writer.Write((byte)chess.Kind);
    }

    /// <summary>
    /// There is no length check after the marker: the payload is read directly, so a truncated
    /// block ends in BinaryReader's EndOfStreamException. The writer's bounds apply before
    /// input.ChessInput is set.
    /// </summary>
    private static void ReadChessInput(BinaryReader reader, ref NetInput input)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4)
        {
            return;
        }
        if (reader.ReadInt32() != ChessInputMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        var chess = new NetChessInput(reader.ReadInt32(), reader.ReadSByte(), (ChessInputKind)reader.ReadByte());
        if (chess.Sequence <= 0 || chess.Cell is < -1 or >= 64
            || chess.Kind is < ChessInputKind.Act or > ChessInputKind.PutBack)
        {
            throw new InvalidDataException("invalid chess input");
        }
        input.ChessInput = chess;
    }

    /// <summary>
    /// Writes the chess state only after NetChessState.IsValid accepts it. Player ids and holder
    /// are sent as ushort, and squares as sbyte so that -1 survives. The position string has a
    /// length prefix, and ReadBoundedUtf8 caps it at 100 characters when it is read back.
    /// </summary>
    private static void WriteChessSnapshot(BinaryWriter writer, NetSnapshot snapshot)
    {
        NetChessState? state = snapshot.Chess;
        if (state == null)
        {
            return;
        }
        if (!state.IsValid())
        {
            throw new InvalidDataException("invalid chess state");
        }
        writer.Write(ChessSnapshotMarker);
        writer.Write(state.RoundId);
        writer.Write(state.Active);
        writer.Write(state.Fen);
        writer.Write((ushort)state.WhiteId);
        writer.Write((ushort)state.BlackId);
        writer.Write((ushort)state.HeldBy);
        writer.Write((sbyte)state.HeldFrom);
        writer.Write((sbyte)state.PromotionFrom);
        writer.Write((sbyte)state.PromotionTo);
        writer.Write((byte)state.PromotionIndex);
        writer.Write((byte)state.Winner);
        writer.Write((byte)state.Ending);
        writer.Write((sbyte)state.LastMoveFrom);
        writer.Write((sbyte)state.LastMoveTo);
        writer.Write(state.LastPromotion);
        // Captured pieces and acknowledgements are each preceded by their count. The reader bounds
        // these counts by ChessPieceCount - 2 and MaxSnapshotPlayers.
        writer.Write((byte)state.Captured.Count);
        foreach (int piece in state.Captured)
        {
            writer.Write((sbyte)piece);
        }
        writer.Write((ushort)state.Acks.Count);
        foreach (var ack in state.Acks)
        {
            writer.Write((ushort)ack.Peer);
            writer.Write(ack.Sequence);
        }
    }

    /// <summary>
    /// Builds a fresh NetChessState and assigns snapshot.Chess only after IsValid passes on the
    /// complete state, so a rejected block leaves snapshot.Chess untouched.
    /// </summary>
    private static void ReadChessSnapshot(BinaryReader reader, NetSnapshot snapshot)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4)
        {
            return;
        }
        if (reader.ReadInt32() != ChessSnapshotMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        // Object initializer assignments run in textual order, so this list is the wire order and
        // must match WriteChessSnapshot field for field.
        var state = new NetChessState
        {
            RoundId = reader.ReadInt32(),
            Active = reader.ReadBoolean(),
            Fen = ReadBoundedUtf8(reader, 100, "chess position"),
            WhiteId = reader.ReadUInt16(),
            BlackId = reader.ReadUInt16(),
            HeldBy = reader.ReadUInt16(),
            HeldFrom = reader.ReadSByte(),
            PromotionFrom = reader.ReadSByte(),
            PromotionTo = reader.ReadSByte(),
            PromotionIndex = reader.ReadByte(),
            Winner = reader.ReadByte(),
            Ending = (ChessEnding)reader.ReadByte(),
            LastMoveFrom = reader.ReadSByte(),
            LastMoveTo = reader.ReadSByte(),
            LastPromotion = reader.ReadSByte()
        };
        int taken = reader.ReadByte();
        if (taken > Simulation.ChessPieceCount - 2)
        {
            throw new InvalidDataException("too many taken chess pieces");
        }
        for (int i = 0; i < taken; i++)
        {
            state.Captured.Add(reader.ReadSByte());
        }
        int acknowledgements = reader.ReadUInt16();
        if (acknowledgements > MaxSnapshotPlayers)
        {
            throw new InvalidDataException("too many chess acknowledgements");
        }
        for (int i = 0; i < acknowledgements; i++)
        {
            state.Acks.Add(new NetChessAck(reader.ReadUInt16(), reader.ReadInt32()));
        }
        if (!state.IsValid())
        {
            throw new InvalidDataException("invalid chess state");
        }
        snapshot.Chess = state;
    }

    /// <summary>
    /// WriteMiniGameInput and ReadMiniGameInput both pass request as true.
    /// </summary>
    internal static bool ValidMiniGameKind(NetMiniGameKind kind, bool request)
    {
        // Requests may name any game from Tag to CityStop, while other uses accept values up to 6
        // or Build.
        return request
            ? kind >= NetMiniGameKind.Tag && kind <= NetMiniGameKind.CityStop
            : (byte)kind <= 6 || kind == NetMiniGameKind.Build;
    }

    /// <summary>
    /// The mini-game request block is the marker, a positive Int32 sequence and a kind byte that
    /// must be a valid request kind.
    /// </summary>
    private static void WriteMiniGameInput(BinaryWriter writer, NetInput input)
    {
        if (input.MiniGameRequest is not { } request)
        {
            return;
        }
        if (request.Sequence <= 0 || !ValidMiniGameKind(request.Kind, true))
        {
            throw new InvalidDataException("invalid multiplayer game request");
        }
        writer.Write(MiniGameInputMarker);
        writer.Write(request.Sequence);
        writer.Write((byte)request.Kind);
    }

    /// <summary>
    /// Uses the same optional-marker pattern as the other readers. The request is stored only when
    /// its sequence and kind pass the writer's checks.
    /// </summary>
    private static void ReadMiniGameInput(BinaryReader reader, ref NetInput input)
    {
        long start = reader.BaseStream.Position;
        if (reader.BaseStream.Length - start < 4)
        {
            return;
        }
        if (reader.ReadInt32() != MiniGameInputMarker)
        {
            reader.BaseStream.Position = start;
            return;
        }
        var request = new NetMiniGameRequest(reader.ReadInt32(), (NetMiniGameKind)reader.ReadByte());
        if (request.Sequence <= 0 || !ValidMiniGameKind(request.Kind, true))
        {
            throw new InvalidDataException("invalid multiplayer game request");
        }
        input.MiniGameRequest = request;
    }
}
