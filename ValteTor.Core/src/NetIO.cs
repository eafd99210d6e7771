using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace ValteTor.Core
{
    internal static partial class NetIO
    {
        /// <summary>
        /// Each marker is written as the first int of its section; readers compare the next int
        /// against it to decide whether that section is present.
        /// </summary>
        private const int AnimalBuildInputMarker = 1162035522;
        private const int AnimalBuildSnapshotMarker = 1162035538;
        /// <summary>
        /// Cap in UTF-16 characters; the reader allows up to four UTF-8 bytes per character, so 640
        /// bytes on the wire.
        /// </summary>
        internal const int MaxAnimalBuildResultMessage = 160;
        private const int BrickActivityInputMarker = 1162035777;
        private const int BrickActivitySnapshotMarker = 1162035798;
        private const int PartInputMarker = 1162039369;
        private const int PartSnapshotMarker = 1162039379;
        private const int PartBuildClaimMarker = 1162039362;
        private const int BuildContestInputMarker = 1162035779;
        private const int InputBuildUndoMarker = 1162035797;
        private const int CakeCarryInputMarker = 1162036049;
        private const int CakeCarrySnapshotMarker = 1162036040;
        private const int InputCakeEatingMarker = 1162036037;
        private const int CircuitInputMarker = 1162040393;
        private const int CircuitSnapshotMarker = 1162040403;
        private const int CircuitSettingBytes = 17;
        private const int CircuitRequestBytes = 21;
        private const int CircuitConveyorBytes = 13;
        private const int CircuitDeviceBytes = 25;
        private const int CoopSwitchSnapshotMarker = 1162041427;
        private const int MaxInputBlockDeltas = 8192;
        private const int MaxSnapshotBlockDeltas = 320000;
        /// <summary>
        /// Upper bound for peer slots in results and replies; together with the lower bound of 2
        /// used below, valid slots are 2 to 256.
        /// </summary>
        private const int MaxSnapshotPlayers = 256;
        private const int MaxSnapshotEntities = 128;
        private const int SnapshotBlockDeltaBytes = 13;
        private const int SnapshotPlayerBaseBytes = 26;
        private const int SnapshotPlayerExtendedBytes = 32;
        private const int SnapshotNamesMarker = 1162038861;
        private const int SnapshotEnvironmentMarker = 1162038853;
        private const int SnapshotWorldMarker = 1162038871;
        private const int SnapshotExtrasMarker = 1162038872;
        private const int SnapshotCompetitionMarker = 1162038851;
        private const int SnapshotWorldEffectsMarker = 1162038854;
        private const int SnapshotEntitiesMarker = 1162038849;
        private const int SnapshotCoopMarker = 1162038863;
        private const int SnapshotLegacyFiguresMarker = 1162036807;
        private const int SnapshotFiguresMarker = 1162036819;
        private const int MaxSnapshotCoopGems = 64;
        private const int InputFiguresMarker = 1162036809;
        private const int InputWorldMarker = 1162038857;
        private const int FigureActionInputMarker = 1162036817;
        private const int FigureActionSnapshotMarker = 1162036801;
        internal const int MaxFigureActionResultMessage = 160;
        private const int FigureCarInputMarker = 1162036041;
        private const int FigureCarSnapshotMarker = 1162036051;
        private const int FigureEncounterSnapshotMarker = 1162036805;
        private const int FigureVisitorInputMarker = 1162036810;
        private const int FigureHuntSnapshotMarker = 1162036808;
        private const int FigureFinderFacingMarker = 1162036804;
        private const int FruitInputMarker = 1162036818;
        private const int FruitSnapshotMarker = 1162036820;
        private const int ChessInputMarker = 1162037321;
        private const int ChessSnapshotMarker = 1162037331;
        private const int MiniGameInputMarker = 1162038601;
        private const int MiniGameSnapshotMarker = 1162038611;
        private const int PlanetaryInputEditionMarker = 1163350089;
        private const int PlanetarySnapshotEditionMarker = 1163350099;
        private const int SeatingInputMarker = 1162040137;
        private const int SeatingSnapshotMarker = 1162040147;
        private const int SharedActivitySnapshotMarker = 1162040129;
        private const int ThemeParkRideInputMarker = 1163153481;
        private const int ThemeParkRideSnapshotMarker = 1163153491;
        private const byte ThemeParkRideLayout = 1;
        private const int MaximumThemeParkRideReplies = 1024;
        private const int TownStoriesMarker = 827937620;
        internal const int MaxDockedVehicleStates = 4096;
        internal const int MaxClaimedBoatKeys = 32768;
        internal const int MaxVehicleTrackPoints = 2048;
        internal const int MaxVehicleReplies = 1024;
        private const int InputVehiclesMarker = 1162040905;
        private const int InputRocketTravelMarker = 1163022921;
        private const int SnapshotVehiclesMarker = 1162040915;
        private const int SnapshotRocketSpaceMarker = 1163023187;
        private const int WorldAttractionsSnapshotMarker = 1162041153;
        private const byte WorldAttractionsLayout = 1;
        private const int MaximumWorldAttractions = 42;
        private const int WorldEditionInputMarker = 1163347273;
        private const int WorldEditionSnapshotMarker = 1163347283;
        private const byte WorldEditionLayout = 2;

        /// <summary>
        /// Rejects non-positive sequences, out-of-range species and non-finite vectors.
        /// IsFinitePose is passed zero yaw and pitch so it only checks the vector. The species
        /// index is carried in one byte, so only its upper bound needs checking here.
        /// </summary>
        private static bool ValidAnimalBuildRequest(NetAnimalBuildRequest request)
        {
            if (request.Sequence <= 0 ||
                request.SpeciesIndex >= Models.BuildableAnimals.Count ||
                !IsFinitePose(request.Desired, 0f, 0f) ||
                !IsFinitePose(request.ActorPosition, 0f, 0f) ||
                !float.IsFinite(request.Facing.X) ||
                !float.IsFinite(request.Facing.Y) ||
                !float.IsFinite(request.Facing.Z))
            {
                return false;
            }
            // Facing must have a squared length between 0.001 and 4, a magnitude of roughly 0.032
            // to 2: (1,0,0) gives 1 and passes, (0.01,0,0) gives 0.0001 and fails.
            float length = request.Facing.LengthSquared();
            return length >= 0.001f && length <= 4f;
        }

        /// <summary>
        /// Validation runs before the first write, so a bad request throws without leaving a
        /// partial section. The layout is marker, 4-byte sequence, 1-byte species, then three
        /// 12-byte vectors.
        /// </summary>
        public static void WriteAnimalBuildInput(BinaryWriter writer, NetInput input)
        {
            if (!input.AnimalBuildRequest.HasValue)
                return;
            var request = input.AnimalBuildRequest.Value;
            if (!ValidAnimalBuildRequest(request))
                throw new InvalidDataException("bad animal build request");
            writer.Write(AnimalBuildInputMarker);
            writer.Write(request.Sequence);
            writer.Write(request.SpeciesIndex);
            WriteAnimalBuildVector(writer, request.Desired);
            WriteAnimalBuildVector(writer, request.ActorPosition);
            WriteAnimalBuildVector(writer, request.Facing);
        }

        /// <summary>
        /// Fills input.AnimalBuildRequest only when the next int is the marker; otherwise the
        /// stream is put back where it was so the next section reader can try.
        /// </summary>
        public static void ReadAnimalBuildInput(BinaryReader reader, ref NetInput input)
        {
            long start = reader.BaseStream.Position;
            // Fewer than 4 bytes left means no marker can follow, so nothing is read and no rewind
            // is needed.
            if (start + 4L > reader.BaseStream.Length)
                return;
            if (reader.ReadInt32() != AnimalBuildInputMarker)
            {
                reader.BaseStream.Position = start;
                return;
            }
            // 41 bytes is the whole payload: 4 sequence + 1 species + 3 × 12 for the vectors.
            if (reader.BaseStream.Length - reader.BaseStream.Position < 41L)
                throw new InvalidDataException("truncated animal build request");
            // C# evaluates arguments left to right, so the reads happen in exactly the order the
            // writer emitted them.
            var request = new NetAnimalBuildRequest(reader.ReadInt32(), reader.ReadByte(),
                ReadAnimalBuildVector(reader), ReadAnimalBuildVector(reader),
                ReadAnimalBuildVector(reader));
            if (!ValidAnimalBuildRequest(request))
                throw new InvalidDataException("bad animal build request");
            input.AnimalBuildRequest = request;
        }

        /// <summary>
        /// Results are counted in a single byte, so more than 255 is rejected before the marker is
        /// written. Each entry is peer slot (ushort), sequence, accepted flag, entity id, then a
        /// ushort-prefixed UTF-8 message.
        /// </summary>
        public static void WriteAnimalBuildSnapshot(BinaryWriter writer, NetSnapshot snapshot)
        {
            if (!snapshot.HasAnimalBuildResults)
                return;
            if (snapshot.AnimalBuildResults.Count > byte.MaxValue)
                throw new InvalidDataException("too many animal build results");
            writer.Write(AnimalBuildSnapshotMarker);
            writer.Write((byte)snapshot.AnimalBuildResults.Count);
            // The slot set is shared across the loop so ValidateAnimalBuildResult can reject a
            // second result for the same peer.
            var slots = new HashSet<int>();
            foreach (NetAnimalBuildResult result in snapshot.AnimalBuildResults)
            {
                ValidateAnimalBuildResult(result, slots);
                writer.Write((ushort)result.PeerSlot);
                writer.Write(result.Sequence);
                writer.Write(result.Accepted);
                writer.Write(result.EntityId);
                // Validation has already capped the message at 160 characters, so its UTF-8 length
                // fits the ushort prefix.
                byte[] message = Encoding.UTF8.GetBytes(result.Message);
                writer.Write((ushort)message.Length);
                writer.Write(message);
            }
        }

        public static void ReadAnimalBuildSnapshot(BinaryReader reader, NetSnapshot snapshot)
        {
            long start = reader.BaseStream.Position;
            if (start + 4L > reader.BaseStream.Length)
                return;
            if (reader.ReadInt32() != AnimalBuildSnapshotMarker)
            {
                reader.BaseStream.Position = start;
                return;
            }
            // The count byte itself must be present after the marker.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                throw new InvalidDataException("truncated animal build results");
            int count = reader.ReadByte();
            // 13 bytes is the smallest possible entry (2 + 4 + 1 + 4 + 2, empty message), so this
            // is a lower bound. For example, a count of 3 needs at least 39 bytes left; message
            // bodies are checked one by one below.
            if (reader.BaseStream.Length - reader.BaseStream.Position < count * 13)
                throw new InvalidDataException("bad animal build result count");
            var slots = new HashSet<int>();
            for (int index = 0; index < count; ++index)
            {
                int peerSlot = reader.ReadUInt16();
                int sequence = reader.ReadInt32();
                byte accepted = reader.ReadByte();
                // The flag was written from a bool, so only 0 and 1 are meaningful.
                if (accepted > 1)
                    throw new InvalidDataException("bad animal build result flag");
                int entityId = reader.ReadInt32();
                int messageBytes = reader.ReadUInt16();
                if (messageBytes > MaxAnimalBuildResultMessage * 4 ||
                    reader.BaseStream.Length - reader.BaseStream.Position < messageBytes)
                    throw new InvalidDataException("bad animal build result message");
                string message;
                try
                {
                    // The decoder is built with throwOnInvalidBytes set, so malformed UTF-8 throws
                    // instead of being replaced. It is rethrown as InvalidDataException so callers
                    // handle one exception type.
                    message = new UTF8Encoding(false, true).GetString(reader.ReadBytes(messageBytes));
                }
                catch (DecoderFallbackException)
                {
                    throw new InvalidDataException("bad animal build result text");
                }
                var result = new NetAnimalBuildResult(peerSlot, sequence, accepted != 0, entityId, message);
                // The decoded text is checked here against the 160-character limit and for
                // duplicate slots, after the byte-level cap above.
                ValidateAnimalBuildResult(result, slots);
                // Results are appended as they are parsed, so a throw on a later entry leaves
                // earlier ones in the list while HasAnimalBuildResults stays false.
                snapshot.AnimalBuildResults.Add(result);
            }
            snapshot.HasAnimalBuildResults = true;
        }

        /// <summary>
        /// Enforces slot 2..256, unique per snapshot, positive sequence, non-negative entity id,
        /// and Accepted exactly when EntityId &gt; 0. For example, accepted with entity 0 throws,
        /// and rejected with entity 7 also throws.
        /// </summary>
        private static void ValidateAnimalBuildResult(NetAnimalBuildResult result, HashSet<int> slots)
        {
            if (result.PeerSlot < 2 || result.PeerSlot > MaxSnapshotPlayers ||
                !slots.Add(result.PeerSlot) || result.Sequence <= 0 || result.EntityId < 0 ||
                result.Accepted != (result.EntityId > 0) || result.Message is null ||
                result.Message.Length > MaxAnimalBuildResultMessage)
                throw new InvalidDataException("bad animal build result");
        }

        /// <summary>
        /// Writes 12 bytes in X, Y, Z order; ReadAnimalBuildVector must read in the same order.
        /// </summary>
        private static void WriteAnimalBuildVector(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        private static Vector3 ReadAnimalBuildVector(BinaryReader reader) =>
            new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        /// <summary>
        /// Local player 1..4, station 0..28, pitch within ±1.57 (about ±π/2). A nonzero station
        /// needs a positive sequence, while station 0 also allows sequence 0.
        /// </summary>
        internal static bool ValidBrickActivityInput(NetBrickActivityInput input) =>
            input.Local >= 1 && input.Local <= 4 && input.Sequence >= 0 && input.Station <= 28 &&
            (input.Station == 0 || input.Sequence > 0) &&
            IsFinitePose(input.Position, input.Yaw, input.Pitch) && MathF.Abs(input.Pitch) <= 1.57f;

        /// <summary>
        /// Kind 1 must use lanes 1–3 and kind 2 lanes 4–6, so kind 2 in lane 2 fails. The
        /// squared-velocity bound keeps speed below 100.
        /// </summary>
        internal static bool ValidBrickProjectile(BrickActivityProjectile p) =>
            p.Id > 0 && (p.Kind == 1 || p.Kind == 2) && p.Lane >= 1 && p.Lane <= 6 &&
            (p.Kind == 1 ? p.Lane <= 3 : p.Lane >= 4) &&
            IsFinitePose(p.Position, 0f, 0f) && IsFinitePose(p.Velocity, 0f, 0f) &&
            p.Velocity.LengthSquared() < 10000f;

        /// <summary>
        /// Station 13 is excluded from 1..28, leaving 27 usable stations. Best must be at least
        /// Score and both stay within 0..10; for example, score 7 with best 5 fails.
        /// </summary>
        internal static bool ValidBrickResult(BrickActivityResult r) =>
            r.Station >= 1 && r.Station <= 28 && r.Station != 13 &&
            r.Attempts >= 0 && r.Attempts <= 999999 && r.Score >= 0 && r.Score <= 10 &&
            r.Best >= r.Score && r.Best <= 10 && r.Message is not null && r.Message.Length <= 160;

        /// <summary>
        /// Replies use the same 2..256 peer range as animal build results and require a positive
        /// sequence.
        /// </summary>
        internal static bool ValidBrickReply(NetBrickActivityReply r) =>
            r.Peer >= 2 && r.Peer <= MaxSnapshotPlayers && r.Local >= 1 && r.Local <= 4 &&
            r.Sequence > 0 && r.Station >= 1 && r.Station <= 28;

        /// <summary>
        /// Reads the 7-bit-encoded byte length that BinaryWriter.Write(string) produces for result
        /// messages. Bytes are capped at 640 and decoded text at 160 characters, and the strict
        /// decoder throws on malformed UTF-8.
        /// </summary>
        private static string ReadBrickActivityMessage(BinaryReader reader)
        {
            int bytes = reader.Read7BitEncodedInt();
            if (bytes < 0 || bytes > 640 || reader.BaseStream.Length - reader.BaseStream.Position < bytes)
                throw new InvalidDataException("bad activity message length");
            var text = new UTF8Encoding(false, true).GetString(reader.ReadBytes(bytes));
            if (text.Length > 160)
                throw new InvalidDataException("bad activity message length");
            return text;
        }

        /// <summary>
        /// A null list means the section is absent. A non-null list is written even when empty, but
        /// it needs a positive batch sequence and at most one entry per local player.
        /// </summary>
        private static void WriteBrickActivityInput(BinaryWriter writer, NetInput input)
        {
            if (input.BrickActivityInputs is null)
                return;
            if (input.BrickActivityInputSequence <= 0 || input.BrickActivityInputs.Count > 4)
                throw new InvalidDataException("bad activity input count");
            writer.Write(BrickActivityInputMarker);
            writer.Write(input.BrickActivityInputSequence);
            writer.Write((byte)input.BrickActivityInputs.Count);
            int locals = 0;
            foreach (var activity in input.BrickActivityInputs)
            {
                // Local is validated as 1..4 first, and || short-circuits, so the shift only uses
                // bits 1–4. A second entry for the same local finds its bit set and throws.
                if (!ValidBrickActivityInput(activity) || (locals & (1 << activity.Local)) != 0)
                    throw new InvalidDataException("bad activity input");
                locals |= 1 << activity.Local;
                writer.Write(activity.Local); writer.Write(activity.Sequence);
                writer.Write(activity.Station); WriteVector(writer, activity.Position);
                writer.Write(activity.Yaw); writer.Write(activity.Pitch);
            }
        }

        /// <summary>
        /// When FindCarSection returns false the section is treated as absent and input is left
        /// unchanged.
        /// </summary>
        private static void ReadBrickActivityInput(BinaryReader reader, ref NetInput input)
        {
            if (!FindCarSection(reader, BrickActivityInputMarker))
                return;
            int sequence = reader.ReadInt32();
            int count = reader.ReadByte();
            // One activity entry is 26 bytes: 1 local, 4 sequence, 1 station, a 12-byte position,
            // and 4 each for yaw and pitch.
            if (sequence <= 0 || count > 4 ||
                reader.BaseStream.Length - reader.BaseStream.Position < count * 26)
                throw new InvalidDataException("bad activity input count");
            // Entries are collected locally and assigned only after all pass validation, so a
            // throw leaves input untouched.
            var inputs = new List<NetBrickActivityInput>(count);
            int locals = 0;
            for (int index = 0; index < count; ++index)
            {
                var activity = new NetBrickActivityInput(reader.ReadByte(), reader.ReadInt32(),
                    reader.ReadByte(), ReadVector(reader), reader.ReadSingle(), reader.ReadSingle());
                if (!ValidBrickActivityInput(activity) || (locals & (1 << activity.Local)) != 0)
                    throw new InvalidDataException("bad activity input");
                locals |= 1 << activity.Local;
                inputs.Add(activity);
            }
            input.BrickActivityInputSequence = sequence;
            input.BrickActivityInputs = inputs;
        }

        /// <summary>
        /// All header fields and list sizes are checked before the marker is written. The limits
        /// follow the wire widths: skiers is a ushort, projectiles and results are bytes, and
        /// replies a ushort. The 27-result cap equals the number of distinct valid stations.
        /// </summary>
        private static void WriteBrickActivitySnapshot(BinaryWriter writer, NetSnapshot snapshot)
        {
            if (!snapshot.HasBrickActivities)
                return;
            float disco = snapshot.BrickDiscoRemaining;
            if (snapshot.BrickActivityRevision <= 0L || !float.IsFinite(disco) ||
                disco < 0f || disco > 24f ||
                snapshot.BrickBumperHits < 0 || snapshot.BrickBumperHits > 999999 ||
                snapshot.BrickRaceLaps < 0 || snapshot.BrickRaceLaps > 999999 ||
                snapshot.BrickSkiersActive < 0 || snapshot.BrickSkiersActive > 1024 ||
                snapshot.BrickActivityProjectiles.Count > 12 ||
                snapshot.BrickActivityResults.Count > 27 ||
                snapshot.BrickActivityReplies.Count > 1024)
                throw new InvalidDataException("bad activity state");
            writer.Write(BrickActivitySnapshotMarker);
            writer.Write(snapshot.BrickActivityRevision);
            writer.Write(snapshot.BrickDiscoRemaining);
            writer.Write(snapshot.BrickBumperHits);
            writer.Write(snapshot.BrickRaceLaps);
            writer.Write((ushort)snapshot.BrickSkiersActive);
            writer.Write((byte)snapshot.BrickActivityProjectiles.Count);
            var ids = new HashSet<int>();
            foreach (var projectile in snapshot.BrickActivityProjectiles)
            {
                if (!ValidBrickProjectile(projectile) || !ids.Add(projectile.Id))
                    throw new InvalidDataException("bad activity projectile");
                writer.Write(projectile.Id); writer.Write(projectile.Kind);
                writer.Write(projectile.Lane); WriteVector(writer, projectile.Position);
                WriteVector(writer, projectile.Velocity);
            }
            writer.Write((byte)snapshot.BrickActivityResults.Count);
            // Stations reach 28, so 1 << 28 still fits in an int bitmask; a repeated station
            // throws.
            int stations = 0;
            foreach (var result in snapshot.BrickActivityResults)
            {
                if (!ValidBrickResult(result) || (stations & (1 << result.Station)) != 0)
                    throw new InvalidDataException("bad activity result");
                stations |= 1 << result.Station;
                writer.Write(result.Station); writer.Write(result.Attempts);
                writer.Write(result.Score); writer.Write(result.Best);
                writer.Write(result.Message);
            }
            writer.Write((ushort)snapshot.BrickActivityReplies.Count);
            // A reply is keyed by (peer, local), so each local player of each peer gets at most
            // one reply per snapshot.
            var replies = new HashSet<(int, byte)>();
            foreach (var reply in snapshot.BrickActivityReplies)
            {
                if (!ValidBrickReply(reply) || !replies.Add((reply.Peer, reply.Local)))
                    throw new InvalidDataException("bad activity reply");
                writer.Write((ushort)reply.Peer); writer.Write(reply.Local);
                writer.Write(reply.Sequence); writer.Write(reply.Station);
                writer.Write(reply.Accepted);
            }
        }

        /// <summary>
        /// Header fields are read first and validated together. Skiers comes from a ushort, so only
        /// its upper bound matters. All lists are parsed into locals and only applied to the
        /// snapshot at the end, so a throw partway leaves the snapshot unchanged.
        /// </summary>
        private static void ReadBrickActivitySnapshot(BinaryReader reader, NetSnapshot snapshot)
        {
            if (!FindCarSection(reader, BrickActivitySnapshotMarker))
                return;
            long revision = reader.ReadInt64();
            float disco = reader.ReadSingle();
            int bumperHits = reader.ReadInt32();
            int raceLaps = reader.ReadInt32();
            int skiers = reader.ReadUInt16();
            int projectileCount = reader.ReadByte();
            if (revision <= 0L || !float.IsFinite(disco) || disco < 0f || disco > 24f ||
                projectileCount > 12 ||
                bumperHits < 0 || bumperHits > 999999 ||
                raceLaps < 0 || raceLaps > 999999 ||
                skiers > 1024)
                throw new InvalidDataException("bad activity state");
            var projectiles = new List<BrickActivityProjectile>(projectileCount);
            var ids = new HashSet<int>();
            for (int index = 0; index < projectileCount; ++index)
            {
                var projectile = new BrickActivityProjectile(reader.ReadInt32(), reader.ReadByte(),
                    reader.ReadByte(), ReadVector(reader), ReadVector(reader));
                if (!ValidBrickProjectile(projectile) || !ids.Add(projectile.Id))
                    throw new InvalidDataException("bad activity projectile");
                projectiles.Add(projectile);
            }
            // The result count is checked against 27 before any result is read.
            int resultCount = reader.ReadByte();
            int stations = 0;
            if (resultCount > 27)
                throw new InvalidDataException("bad activity results");
            var results = new List<BrickActivityResult>(resultCount);
            for (int index = 0; index < resultCount; ++index)
            {
                var result = new BrickActivityResult(reader.ReadByte(), reader.ReadInt32(),
                    reader.ReadInt32(), reader.ReadInt32(), ReadBrickActivityMessage(reader));
                if (!ValidBrickResult(result) || (stations & (1 << result.Station)) != 0)
                    throw new InvalidDataException("bad activity result");
                stations |= 1 << result.Station;
                results.Add(result);
            }
            int replyCount = reader.ReadUInt16();
            if (replyCount > 1024)
                throw new InvalidDataException("bad activity replies");
            var replies = new List<NetBrickActivityReply>(replyCount);
            var replyKeys = new HashSet<(int, byte)>();
            for (int index = 0; index < replyCount; ++index)
            {
                int peer = reader.ReadUInt16();
                byte local = reader.ReadByte();
                int sequence = reader.ReadInt32();
                byte station = reader.ReadByte();
                byte accepted = reader.ReadByte();
                // The reply is built before the flag check, but the same condition rejects flag
                // values above 1, so a bad byte never reaches the list.
                var reply = new NetBrickActivityReply(peer, local, sequence, station, accepted == 1);
                if (accepted > 1 || !ValidBrickReply(reply) || !replyKeys.Add((peer, local)))
                    throw new InvalidDataException("bad activity reply");
                replies.Add(reply);
            }
            snapshot.HasBrickActivities = true;
            snapshot.BrickActivityRevision = revision;
            snapshot.BrickDiscoRemaining = disco;
            snapshot.BrickBumperHits = bumperHits;
            snapshot.BrickRaceLaps = raceLaps;
            snapshot.BrickSkiersActive = skiers;
            snapshot.BrickActivityProjectiles.AddRange(projectiles);
            snapshot.BrickActivityResults.AddRange(results);
            snapshot.BrickActivityReplies.AddRange(replies);
        }

        /// <summary>
        /// Coordinates are widened to long before Math.Abs, so int.MinValue cannot overflow and
        /// slip past the ±4,000,000 bound. With positiveId false the id is not checked at all,
        /// which editor placements rely on. The part must be collidable, its id 1–12 characters and
        /// known to the catalog, and its colour and collision supported.
        /// </summary>
        internal static bool ValidPartPlacement(BrickPartPlacement p, bool positiveId = true)
        {
            if (positiveId && p.Id <= 0L || !p.Collidable ||
                p.QuarterTurns < 0 || p.QuarterTurns > 3 ||
                p.SubPlateY > 7 ||
                p.PlateY < 0 || p.PlateY > 3000 ||
                Math.Abs((long)p.StudX) > 4000000 ||
                Math.Abs((long)p.StudZ) > 4000000 ||
                p.PartId is null || p.PartId.Length <= 0 || p.PartId.Length > 12 ||
                !BrickPartCatalog.TryGetPart(p.PartId, out var definition) ||
                !definition.SupportsColour(p.Colour) ||
                !BrickPartCollision.Supports(definition))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Action 0..4, local 1..4. A nonzero BuildRoundId is only allowed with Place, and a zero
        /// sequence only with action 0. A Place entry must also pass ValidPartPlacement without the
        /// id check.
        /// </summary>
        internal static bool ValidPartEditorInput(NetPartEditorInput c)
        {
            if (c.Local < 1 || c.Local > 4 || c.Sequence < 0 || c.Action > 4 ||
                c.BuildRoundId < 0 || c.BuildRoundId != 0 && c.Action != (byte)PartEditAction.Place ||
                c.Sequence == 0 && c.Action != 0 ||
                !IsFinitePose(c.Position, c.Yaw, c.Pitch) || Math.Abs(c.Pitch) > 1.57f ||
                c.Action == (byte)PartEditAction.Place &&
                    !ValidPartPlacement(c.Part, positiveId: false))
                return false;
            // SpawnPrefab has its own rule: id and colour must be 0, the same rotation and
            // coordinate ranges apply, and PartId must name a prefab rather than a catalog part.
            // Every other action passes once the checks above succeed.
            return c.Action != (byte)PartEditAction.SpawnPrefab ||
                c.Part.Id == 0L && c.Part.Colour == 0 && c.Part.QuarterTurns >= 0 &&
                c.Part.QuarterTurns <= 3 && c.Part.SubPlateY <= 7 && c.Part.PlateY >= 0 &&
                c.Part.PlateY <= 3000 && Math.Abs((long)c.Part.StudX) <= 4000000 &&
                Math.Abs((long)c.Part.StudZ) <= 4000000 &&
                BrickPartPrefabCatalog.Find(c.Part.PartId) != null;
        }
        /// <summary>
        /// Like brick replies, but also caps UndoCount at 32 and the message at 160 characters.
        /// </summary>
        internal static bool ValidPartReply(NetPartEditorReply r) =>
            r.Peer >= 2 && r.Peer <= MaxSnapshotPlayers && r.Local >= 1 && r.Local <= 4 &&
            r.Sequence > 0 && r.UndoCount <= 32 &&
            r.Message is not null && r.Message.Length <= 160;
        /// <summary>
        /// Accepts only version 1, a positive NextId and at most MaximumEdits edits with unique
        /// nonzero ids. A negative id must carry no part and decode as a generated address. A
        /// positive id must be below NextId and carry a valid part with the same id: with NextId
        /// 10, id 10 fails and id 4 carrying part id 4 passes.
        /// </summary>
        internal static bool ValidPartSave(BrickPartWorldSave? state)
        {
            if (state is null || state.Version != 1 || state.NextId <= 0L ||
                state.Edits is null || state.Edits.Length > BrickPartWorld.MaximumEdits)
                return false;
            var ids = new HashSet<long>();
            foreach (var edit in state.Edits)
            {
                if (!ids.Add(edit.Id) || edit.Id == 0L)
                    return false;
                if (edit.Id < 0L)
                {
                    if (edit.Part is not null ||
                        !BrickPartWorld.TryGeneratedAddress(edit.Id, out _, out _, out _))
                        return false;
                }
                else if (edit.Id >= state.NextId || edit.Part is not { } part ||
                    part.Id != edit.Id || !ValidPartPlacement(part))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same scheme as brick messages, with the character cap passed in and the byte cap set to
        /// four times it.
        /// </summary>
        private static string ReadPartText(BinaryReader r, int maxCharacters)
        {
            int bytes = r.Read7BitEncodedInt();
            if (bytes < 0 || bytes > maxCharacters * 4 || r.BaseStream.Length - r.BaseStream.Position < bytes)
                throw new InvalidDataException("bad part text length");
            var text = new UTF8Encoding(false, true).GetString(r.ReadBytes(bytes));
            if (text.Length > maxCharacters)
                throw new InvalidDataException("bad part text length");
            return text;
        }
        /// <summary>
        /// Layout is 8-byte id, length-prefixed part id string, then colour, StudX, PlateY and
        /// StudZ as ints, then quarter turns and sub-plate as single bytes. Quarter turns fit a
        /// byte because validation keeps them 0..3.
        /// </summary>
        private static void WritePart(BinaryWriter w, BrickPartPlacement p)
        {
            w.Write(p.Id); w.Write(p.PartId); w.Write(p.Colour); w.Write(p.StudX);
            w.Write(p.PlateY); w.Write(p.StudZ); w.Write((byte)p.QuarterTurns);
            w.Write(p.SubPlateY);
        }
        /// <summary>
        /// Argument order must mirror WritePart field by field. No validation happens here, so
        /// callers must run ValidPartPlacement or ValidPartEditorInput on the result.
        /// </summary>
        private static BrickPartPlacement ReadPart(BinaryReader r) => new(
            r.ReadInt64(), ReadPartText(r, 12), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
            r.ReadInt32(), r.ReadByte(), r.ReadByte());
        /// <summary>
        /// Every entry is validated before the marker is written, so a bad entry throws with
        /// nothing emitted. The acknowledged revision may be -1 but no lower.
        /// </summary>
        private static void WritePartEditorInput(BinaryWriter w, NetInput input)
        {
            if (input.PartEditorInputs is null)
                return;
            if (input.PartEditorInputSequence <= 0 || input.PartWorldAckRevision < -1L ||
                input.PartEditorInputs.Count > 4)
                throw new InvalidDataException("bad part input");
            int locals = 0;
            bool claims = false;
            foreach (var entry in input.PartEditorInputs)
            {
                if (!ValidPartEditorInput(entry) || (locals & (1 << entry.Local)) != 0)
                    throw new InvalidDataException("bad part input");
                locals |= 1 << entry.Local;
                // If any entry carries a positive build round id, a separate claim section follows
                // the entries.
                claims |= entry.BuildRoundId > 0;
            }
            w.Write(PartInputMarker); w.Write(input.PartEditorInputSequence);
            w.Write(input.PartWorldAckRevision); w.Write((byte)input.PartEditorInputs.Count);
            foreach (var entry in input.PartEditorInputs)
            {
                w.Write(entry.Local); w.Write(entry.Sequence); w.Write(entry.Action);
                w.Write(entry.SupportId); WriteVector(w, entry.Position);
                w.Write(entry.Yaw); w.Write(entry.Pitch); w.Write(entry.Crouching);
                // Only Place and SpawnPrefab carry a part, so a reader has to look at Action to
                // know whether part bytes follow.
                if (entry.Action == (byte)PartEditAction.Place ||
                    entry.Action == (byte)PartEditAction.SpawnPrefab)
                    WritePart(w, entry.Part);
            }
            if (claims)
            {
                // The claim section repeats the entry count and lists one BuildRoundId per entry,
                // in the same order, so the two can be paired by index.
                w.Write(PartBuildClaimMarker); w.Write((byte)input.PartEditorInputs.Count);
                foreach (var entry in input.PartEditorInputs)
                    w.Write(entry.BuildRoundId);
            }
        }
    }
}
