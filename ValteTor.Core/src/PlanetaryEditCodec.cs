/*
 * Serializes an array of planet edits into a Base64 string and restores them into a
 * PlanetaryUniverse, returning false instead of throwing for malformed input. Encode writes a
 * 4-byte little-endian edit count, then a gzip stream of records: a body byte, three zigzag varint
 * coordinate deltas, and a block byte. TryRestore reads that format, or a fixed 14-byte-per-record
 * layout when version is below 3. DeltaReader decodes the varints and keeps a CRC-32 and a byte
 * count, which are checked against the gzip trailer after the last record.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ValteTor.Core {
    internal static class PlanetaryEditCodec {
        /// <summary>
        /// RecordBytes is the largest encoded record: one body byte, three deltas of at most five
        /// bytes each, and one block byte, so 1 + 15 + 1 = 17.
        /// </summary>
        private const int LegacyRecordBytes = 14, BufferBytes = 65536, RecordBytes = 17;
        private const int MaximumDecodedBytes = 4718592, MaximumEncodedBytes = 6291456, MaximumEditCount = 8388608;
        public static string Encode(PlanetEdit[] edits) {
            using var output = new MemoryStream();
            // The count prefix stays outside the gzip data, and leaveOpen is true so output can
            // still be read after the GZipStream is disposed.
            Span<byte> prefix = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(prefix, edits.Length); output.Write(prefix);
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true)) {
                var buffer = new byte[BufferBytes]; var used = 0;
                // Zigzag maps small magnitudes of either sign to small unsigned values, then emits
                // 7 bits per byte with the high bit marking continuation; for example 300 becomes
                // 600, written as 0xD8 0x04.
                void WriteDelta(int value) { var zigzag = unchecked((uint)((value << 1) ^ (value >> 31))); while (zigzag >= 128) { buffer[used++] = (byte)(zigzag | 128); zigzag >>= 7; } buffer[used++] = (byte)zigzag; }
                // CheckSize runs after every flush, so the compressed length is checked as it
                // grows rather than only at the end.
                void Flush() { if (used > 0) { gzip.Write(buffer, 0, used); used = 0; } CheckSize(output.Length); }
                // The body starts at 255 so the first record resets the deltas; coordinates
                // already start at zero, so a real body of 255 gives the same result.
                int ex = 0, ey = 0, ez = 0; var body = (SpaceBody)255;
                foreach (var edit in edits) {
                    // A flush happens before the buffer has less than one worst-case record of
                    // space left, so a record never overruns the buffer.
                    if (used > buffer.Length - RecordBytes) Flush();
                    // Deltas restart from the origin when the body changes, and the decoder does
                    // the same, so records grouped by body encode smaller deltas.
                    if (body != edit.Cell.Body) { body = edit.Cell.Body; ex = ey = ez = 0; }
                    // A difference that does not fit in an int throws OverflowException out of
                    // Encode.
                    buffer[used++] = (byte)body; WriteDelta(checked(edit.Cell.X - ex)); WriteDelta(checked(edit.Cell.Y - ey)); WriteDelta(checked(edit.Cell.Z - ez)); buffer[used++] = (byte)edit.Block;
                    ex = edit.Cell.X; ey = edit.Cell.Y; ez = edit.Cell.Z;
                }
                Flush();
            } CheckSize(output.Length);
            // GetBuffer returns the whole backing array, so only the first Length bytes are
            // encoded.
            return Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length);
        }
        private static void CheckSize(long bytes) { if (bytes > MaximumDecodedBytes) throw new InvalidOperationException("De bolwereldopslag overschrijdt 6 MB."); }
        /// <summary>
        /// Builds the byte lookup table for the reflected CRC-32 polynomial 0xEDB88320 used in gzip
        /// trailers.
        /// </summary>
        private static uint[] MakeCrcTable() { var table = new uint[256]; for (uint i = 0; i < table.Length; i++) { var c = i; for (var k = 0; k < 8; k++) c = (c >> 1) ^ (uint)((c & 1) == 0 ? 0 : 0xedb88320u); table[i] = c; } return table; }
        private static readonly uint[] CrcTable = MakeCrcTable();
        private sealed class DeltaReader {
            private readonly byte[] _buffer = new byte[BufferBytes]; private uint _crc = uint.MaxValue; private int _offset, _length; private Stream _stream;
            public DeltaReader(Stream stream) { _stream = stream; }
            public uint BytesRead { get; private set; }
            public uint Checksum => ~_crc;
            /// <summary>
            /// The CRC and byte count cover decompressed bytes only and are updated one byte at a
            /// time.
            /// </summary>
            public int ReadByte() { if (_offset == _length) { _length = _stream.Read(_buffer, 0, _buffer.Length); _offset = 0; if (_length == 0) return -1; } var value = _buffer[_offset++]; BytesRead++; _crc = CrcTable[(_crc ^ value) & 255] ^ (_crc >> 8); return value; }
            public byte RequiredByte() { var value = ReadByte(); if (value < 0) throw new InvalidDataException("Truncated planet edit."); return (byte)value; }
            /// <summary>
            /// The fifth byte may carry only 4 bits, which limits the result to 32 bits. A zero
            /// last byte after the first one is rejected, so each value has exactly one encoding.
            /// Decoding undoes the zigzag: z = 3 gives 1 ^ -1 = -2.
            /// </summary>
            public int Delta() { uint z = 0; for (var shift = 0; shift <= 28; shift += 7) { var value = RequiredByte(); if (shift == 28 && value > 15) throw new InvalidDataException("Planet coordinate delta overflows."); z |= (uint)(value & 127) << shift; if ((value & 128) == 0) { if (shift != 0 && value == 0) throw new InvalidDataException("Noncanonical planet coordinate delta."); return (int)(z >> 1) ^ -(int)(z & 1); } } throw new InvalidDataException("Planet coordinate delta overflows."); }
        }
        public static bool TryRestore(string data, int version, PlanetaryUniverse staging) {
            // The string length is checked before Base64 decoding so that oversized input is never
            // decoded.
            if (data is null || data.Length > MaximumEncodedBytes) return false;
            try {
                var bytes = Convert.FromBase64String(data);
                if (version < 3) {
                    // The legacy layout is a body byte, X, Y and Z as little-endian int32 at
                    // offsets 1, 5 and 9, and a block byte at offset 13.
                    if (bytes.Length % LegacyRecordBytes != 0 || bytes.Length / LegacyRecordBytes > MaximumEditCount) return false;
                    IEnumerable<PlanetEdit> LegacyRecords() { for (var offset = 0; offset < bytes.Length; offset += LegacyRecordBytes) yield return new PlanetEdit(new(
                        (SpaceBody)bytes[offset], BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 1, 4)),
                        BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 5, 4)), BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 9, 4))), (BlockType)bytes[offset + 13]); }
                    return staging.RestoreEdits(LegacyRecords(), bytes.Length / LegacyRecordBytes);
                }
                // A bare zero count with no gzip data is accepted as an empty edit set.
                if (bytes.Length == 4 && BinaryPrimitives.ReadInt32LittleEndian(bytes) == 0) return staging.RestoreEdits(Array.Empty<PlanetEdit>(), 0);
                // Needs at least 4 prefix bytes plus an 18-byte minimal gzip member, with the gzip
                // magic bytes, deflate method and no header flags.
                if (bytes.Length < 22 || bytes[4] != 0x1f || bytes[5] != 0x8b || bytes[6] != 8 || bytes[7] != 0) return false;
                var count = BinaryPrimitives.ReadInt32LittleEndian(bytes);
                if (count < 0 || count > MaximumEditCount) return false;
                using var input = new MemoryStream(bytes, 4, bytes.Length - 4, false);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                var reader = new DeltaReader(gzip);
                // The iterator runs lazily, so its reads and checks happen while RestoreEdits
                // enumerates it inside this try. The trailing checks run only after the last
                // record has been read.
                IEnumerable<PlanetEdit> DeltaRecords() {
                    int x = 0, y = 0, z = 0; var body = (SpaceBody)255;
                    for (var i = 0; i < count; i++) {
                        var nextBody = (SpaceBody)reader.RequiredByte();
                        if (nextBody != body) { body = nextBody; x = y = z = 0; }
                        x = checked(x + reader.Delta()); y = checked(y + reader.Delta()); z = checked(z + reader.Delta());
                        yield return new PlanetEdit(new(body, x, y, z), (BlockType)reader.RequiredByte());
                    }
                    // Rejects extra bytes and streams longer than count times 17 bytes. It then
                    // compares the CRC-32 and the byte count with the last 8 bytes of the gzip
                    // member.
                    if (reader.ReadByte() != -1 || (long)reader.BytesRead > count * (long)RecordBytes ||
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(bytes.Length - 8, 4)) != reader.Checksum ||
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(bytes.Length - 4, 4)) != reader.BytesRead) throw new InvalidDataException("Invalid compressed planet edits.");
                }
                return staging.RestoreEdits(DeltaRecords(), count);
            } catch (Exception exception) when (exception is FormatException || exception is InvalidDataException || exception is IOException || exception is OverflowException) { return false; }
        }
    }
}
