/*
 * Reads and writes the game's save format, a plain-text list of key=value lines, and protects
 * those files with a SHA-256 trailer, backups and atomic replacement. TrySave collects the
 * simulation state into a list of lines, appends a checksum computed over them, and passes the
 * list to WriteAtomic, which writes a temporary file and swaps it in while keeping a .bak copy.
 * Every reader goes through ResolveReadableSavePath first, which picks a verified main file, then
 * a verified .bak, then an unverified legacy file. TryLoadCore checks edition, layout and
 * optionally seed and height against the target simulation, resets that simulation, applies each
 * line through a key switch and then runs post-load fix-ups in a fixed order. The Peek helpers and
 * PeekHeader read only header keys, so saves can be listed without building a simulation.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

/// <summary>
/// Has no fields of its own: all persistent state lives in files whose names are built by appending
/// suffixes to the save path. A save at "w.txt" can therefore have siblings such as "w.txt.bak",
/// "w.txt.tmp", "w.txt.recovered.bak", "w.txt.pre-recover-save.bak", checkpoint files, and
/// hash-named original copies in the same folder.
/// </summary>
public static class SaveGame
{
    /// <summary>
    /// Built through AppPaths.DataFile on every read, so it follows whatever data folder that
    /// helper resolves at the time of the call.
    /// </summary>
    public static string DefaultPath => AppPaths.DataFile("valtetor-save.txt");
    /// <summary>
    /// Names the same file that WriteAtomic passes to File.Replace as its destination backup. After
    /// a successful replace it holds the save that was current before the write, and
    /// ResolveReadableSavePath falls back to it when the main file fails verification.
    /// </summary>
    private static string AutomaticBackupPath(string path) => path + ".bak";
    /// <summary>
    /// Written only by PreserveReadableBackupBeforeReplace, which copies a verified .bak here when
    /// the main file is unusable. RestoreAutomaticBackup uses it as a second choice after the .bak.
    /// </summary>
    public static string RecoveredBackupPath(string path) => path + ".recovered.bak";
    /// <summary>
    /// Holds the file that RestoreAutomaticBackup found at the main path just before overwriting
    /// it. Each restore overwrites the previous copy at this name.
    /// </summary>
    public static string PreRecoverBackupPath(string path) => path + ".pre-recover-save.bak";

    /// <summary>
    /// Checks only the given path and never its .bak. It applies the full content and checksum
    /// test, so a legacy file without a trailer still counts as usable when its saveVersion is
    /// below 4 or missing.
    /// </summary>
    public static bool HasUsableSave(string path) => LooksLikeUsableSave(path);

    /// <summary>
    /// The world a headless LAN host keeps in the data folder when it autosaves without a save
    /// file of its own. While it (or its backup) exists, that host's world is the authority here,
    /// so the game leaves the local save unloaded at start.
    /// </summary>
    public static string LanHostSnapshotBundlePath => AppPaths.DataFile("valtetor-lan-host.txt");
    /// <summary>
    /// Tests only whether the bundle or its .bak exists; the content is not validated, so an empty
    /// or damaged file still makes this return true.
    /// </summary>
    public static bool HasLanHostSnapshotBundle() =>
        File.Exists(LanHostSnapshotBundlePath) || File.Exists(AutomaticBackupPath(LanHostSnapshotBundlePath));

    // Conservative save content check. It intentionally validates only the
    // minimum identity needed for a normal world load, without discarding old
    // optional keys.
    private static bool LooksLikeUsableSave(string path)
    {
        // Any exception, whether I/O, access or encoding, makes the file count as unusable, so
        // callers cannot tell an unreadable file from an invalid one.
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // recognized counts key=value lines before the trailer, and version stays 0 when no
            // saveVersion line parses, which puts such a file on the legacy path at the end.
            int recognized = 0;
            bool hasSeed = false;
            int positionParts = 0;
            int version = 0;

            // Trailer state: checksumRead marks that a checksum line was seen, and
            // contentAfterChecksum records any non-blank line after it.
            bool checksumRead = false;
            bool contentAfterChecksum = false;
            string? checksum = null;
            using IncrementalHash incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Tells AppendChecksumLine that no separator goes in front of the first hashed line.
            bool firstHashLine = true;
            // Streams the file line by line, so large saves are hashed and scanned without being
            // loaded whole into memory.
            foreach (string rawHashLine in File.ReadLines(path))
            {
                string hashLine = rawHashLine.Trim();
                // The trailer line itself is never hashed. A second checksum line rejects the file
                // at once, so a save cannot carry two competing trailers.
                if (hashLine.StartsWith("checksum=", StringComparison.OrdinalIgnoreCase))
                {
                    if (checksumRead) return false;
                    checksumRead = true;
                    checksum = hashLine["checksum=".Length..].Trim();
                    continue;
                }
                // After the trailer only blank lines are tolerated; anything else is recorded here
                // and makes a checksummed save fail further down.
                if (checksumRead)
                {
                    if (hashLine.Length > 0) contentAfterChecksum = true;
                    continue;
                }

                // Hashes the raw, untrimmed line, including blank and comment lines, while the key
                // parsing below works on the trimmed copy. Added or removed spaces therefore break
                // the checksum even though the loader would read the same values.
                AppendChecksumLine(incremental, rawHashLine, ref firstHashLine);
                // Blank and '#' comment lines are part of the hash but do not count toward the
                // recognized total.
                if (hashLine.Length == 0 || hashLine.StartsWith("#", StringComparison.Ordinal)) continue;
                int hashEquals = hashLine.IndexOf('=');
                // A line with no '=' or with '=' as its first character has no key and is not
                // counted.
                if (hashEquals <= 0) continue;
                recognized++;
                ReadOnlySpan<char> key = hashLine.AsSpan(0, hashEquals).Trim();
                // When saveVersion does not parse, TryParse leaves version at 0; a later
                // saveVersion line overwrites the earlier result.
                if (key.Equals("saveVersion", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(hashLine.AsSpan(hashEquals + 1).Trim(), out version);
                else if (key.Equals("seed", StringComparison.OrdinalIgnoreCase)) hasSeed = true;
                else if (key.Equals("posX", StringComparison.OrdinalIgnoreCase) ||
                         key.Equals("posY", StringComparison.OrdinalIgnoreCase) ||
                         key.Equals("posZ", StringComparison.OrdinalIgnoreCase)) positionParts++;
            }
            // Needs at least four key=value lines and either a seed or three position lines.
            // positionParts counts lines rather than distinct axes. For example, saveVersion,
            // seed, posX and posY give recognized 4 with hasSeed true, which passes.
            if (recognized < 4 || (!hasSeed && positionParts < 3)) return false;
            // Legacy pre-v4 saves have no trailer. New saves must match exactly;
            // malformed, empty, duplicated, or tampered checksums are unusable.
            if (version < 4 && !checksumRead) return true;
            // From here the save must have exactly one trailer, no content after it, and 64
            // characters, the hex length of a 32-byte SHA-256 digest. A pre-v4 file that does
            // carry a trailer takes this route as well, so it must verify too.
            if (!checksumRead || contentAfterChecksum || checksum?.Length != 64) return false;
            // Convert.ToHexString produces uppercase hex, and the comparison ignores case, so a
            // lowercase trailer written by another tool still matches.
            string actual = Convert.ToHexString(incremental.GetHashAndReset());
            return string.Equals(checksum, actual, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Exact byte representation of one text line including its terminator.
    // This avoids allocating a normalized string for every line of a large save.
    private static void AppendChecksumLine(IncrementalHash checksum, string line, ref bool first)
    {
        // File.ReadLines yields no final empty item for a final newline. Represent
        // that as one final "\n" only. Do not append "\r\n": ReadLines has already
        // removed the original terminator, so that would change every CRLF save's
        // checksum after the first reload-save cycle.
        if (!first) checksum.AppendData("\n"u8);
        // Puts "\n" in front of every line except the first, so the digest covers the lines joined
        // by single LF bytes with nothing after the last one. For example, lines "a" and "b" hash
        // as the bytes a, 0x0A, b. Both ComputeChecksum, over the list before writing, and
        // LooksLikeUsableSave, over File.ReadLines output, feed this method. Because WriteAllLines
        // adds a terminator that ReadLines strips again, both sides see the same sequence
        // regardless of the platform newline.
        first = false;
        // A null line hashes as empty text, exactly like a blank line.
        ReadOnlySpan<char> chars = (line ?? "").AsSpan();
        // The exact UTF-8 size decides the path: lines of up to 512 bytes are encoded into a stack
        // buffer, and longer ones, such as big entity or diary values, go to a pooled array.
        int byteCount = Encoding.UTF8.GetByteCount(chars);
        Span<byte> stack = stackalloc byte[512];
        if (byteCount <= stack.Length)
        {
            int count = Encoding.UTF8.GetBytes(chars, stack);
            checksum.AppendData(stack[..count]);
            return;
        }

        // Rent can return an array longer than byteCount, so only the first count bytes are
        // appended to the hash.
        byte[] rented = System.Buffers.ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            int count = Encoding.UTF8.GetBytes(chars, rented);
            checksum.AppendData(rented.AsSpan(0, count));
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(rented, clearArray: true); }
    }

    /// <summary>
    /// Uses the same line joining as the verifier. TrySave calls it before adding the trailer, so
    /// the digest covers exactly the lines that come before "checksum=". The result is 64 uppercase
    /// hex characters.
    /// </summary>
    private static string ComputeChecksum(IEnumerable<string> lines)
    {
        using IncrementalHash checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        bool first = true;
        foreach (string line in lines) AppendChecksumLine(checksum, line, ref first);
        return Convert.ToHexString(checksum.GetHashAndReset());
    }

    /// <summary>
    /// Order of preference: the main file if it verifies, then its .bak if that verifies, then the
    /// main file unverified but only when it declares no trailer and no saveVersion of 4 or more. A
    /// checksummed main file that fails verification, with no good .bak, yields null.
    /// </summary>
    internal static string? ResolveReadableSavePath(string path)
    {
        try
        {
            // A verified main file always wins, even when a newer-looking .bak exists.
            if (LooksLikeUsableSave(path)) return path;
            string backup = AutomaticBackupPath(path);
            if (LooksLikeUsableSave(backup)) return backup;
            // Pre-v4 files have no trailer and are tolerated as they are.
            // Checksummed v4+ saves must verify.
            if (File.Exists(path) && !RequiresIntegrityChecksum(path)) return path;
        }
        catch { }
        // Reached when nothing qualifies or any exception occurred, because the catch swallows
        // every error.
        return null;
    }

    /// <summary>
    /// Decides at the first line that settles the question: a checksum line means true, and the
    /// first parsable saveVersion line means true only for 4 or higher. For example,
    /// "saveVersion=3" before any trailer gives false and "saveVersion=4" gives true. Unparsable
    /// version lines are skipped, and a file with neither line, or one that throws while reading,
    /// gives false.
    /// </summary>
    private static bool RequiresIntegrityChecksum(string path)
    {
        try
        {
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("checksum=", StringComparison.OrdinalIgnoreCase)) return true;
                if (line.StartsWith("saveVersion=", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line["saveVersion=".Length..].Trim(), out int version))
                    return version >= 4;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Called by WriteAtomic just before File.Replace turns the current save into the new .bak.
    /// When the current file is unusable but the .bak verifies, that replace would overwrite the
    /// only good copy, so the .bak is first copied to .recovered.bak. Errors are swallowed so that
    /// a write can still proceed.
    /// </summary>
    private static void PreserveReadableBackupBeforeReplace(string path)
    {
        try
        {
            string backup = AutomaticBackupPath(path);
            // Returns early when the main file is fine, since its replacement then becomes a valid
            // .bak, or when the .bak itself is not worth keeping.
            if (LooksLikeUsableSave(path) || !LooksLikeUsableSave(backup)) return;
            string recovery = RecoveredBackupPath(path);
            File.Copy(backup, recovery, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Reads from whichever file ResolveReadableSavePath picks, which may be the .bak. The first
    /// seed line that parses wins and later seed lines are ignored. Null means there was no
    /// readable save or no parsable seed.
    /// </summary>
    public static int? PeekSeed(string path)
    {
        try
        {
            string? readable = ResolveReadableSavePath(path);
            if (string.IsNullOrWhiteSpace(readable) || !File.Exists(readable)) return null;
            foreach (string raw in File.ReadLines(readable))
            {
                string line = raw.Trim();
                if (line.StartsWith("seed=", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line[5..], out int seed)) return seed;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Accepts the first worldHeight value that parses and lies in 16 to 512. Lines outside that
    /// range are skipped and the scan goes on, so "worldHeight=600" alone gives null.
    /// </summary>
    public static int? PeekWorldHeight(string path)
    {
        try
        {
            string? readable = ResolveReadableSavePath(path);
            if (string.IsNullOrWhiteSpace(readable) || !File.Exists(readable)) return null;
            foreach (string raw in File.ReadLines(readable))
            {
                string line = raw.Trim();
                if (line.StartsWith("worldHeight=", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line["worldHeight=".Length..], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int height) && height is >= 16 and <= 512)
                    return height;
            }
        }
        catch { }
        return null;
    }

    // Keep an immutable current copy beside a world before a destructive action.
    // Best effort by design: a backup failure must not erase the original error.
    public static string? BackupIfExists(string path, string suffix)
    {
        try
        {
            // Returns null when there is nothing to copy, so callers can tell "no file" from a
            // made backup only by the null result.
            if (!File.Exists(path)) return null;
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // An empty or blank suffix becomes "bak", which gives a name ending in ".bak.bak" and
            // not the automatic ".bak". Characters invalid in file names become '-', for example
            // "pre/reset" gives "w.txt.pre-reset.bak". A repeated suffix overwrites the earlier
            // backup.
            string safeSuffix = string.IsNullOrWhiteSpace(suffix) ? "bak" : suffix.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) safeSuffix = safeSuffix.Replace(invalid, '-');
            string backup = path + "." + safeSuffix + ".bak";
            File.Copy(path, backup, overwrite: true);
            return backup;
        }
        catch { return null; }
    }

    /// <summary>
    /// Prefers the .bak over .recovered.bak, and either must pass the full checksum test. Any
    /// existing main file is copied to the pre-recover name first, then the chosen source is copied
    /// over the main path. Sources are copied, not moved, so the backups stay in place for a later
    /// attempt.
    /// </summary>
    public static bool RestoreAutomaticBackup(string path, out string? restoredFrom, out string? preRecoverBackup, out string? error)
    {
        restoredFrom = null;
        preRecoverBackup = null;
        error = null;
        try
        {
            string backup = AutomaticBackupPath(path);
            string recovery = RecoveredBackupPath(path);
            string source;
            // The .bak is tried first; .recovered.bak is used only when the .bak is missing or
            // fails verification.
            if (LooksLikeUsableSave(backup))
                source = backup;
            else if (LooksLikeUsableSave(recovery))
                source = recovery;
            else
            {
                // A fixed user-facing message returned when neither backup verifies; no file has
                // been touched at this point.
                error = "geen bruikbare automatische save-backup gevonden";
                return false;
            }

            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The current file is kept only when it exists, so preRecoverBackup stays null for a
            // missing save.
            if (File.Exists(path))
            {
                preRecoverBackup = PreRecoverBackupPath(path);
                File.Copy(path, preRecoverBackup, overwrite: true);
            }
            File.Copy(source, path, overwrite: true);
            restoredFrom = source;
            return true;
        }
        catch (Exception ex)
        {
            // Reports the exception type name and message, the same "Type: message" format used by
            // the other Try methods here.
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes every line to path + ".tmp", protects a usable .bak, and then tries three ways to put
    /// the temp file in place: File.Replace keeping the old file as .bak, an overwriting File.Move,
    /// and finally File.Copy followed by deleting the temp file. Exceptions from WriteAllLines or
    /// from the final copy propagate to TrySave, which reports them as its error.
    /// </summary>
    private static void WriteAtomic(string path, List<string> lines)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The temp name is fixed, so WriteAllLines overwrites any leftover from an earlier
        // interrupted write.
        string temp = path + ".tmp";
        // WriteAllLines ends every line, the trailer included, with the platform newline; the
        // checksum ignores those terminators as explained in AppendChecksumLine.
        File.WriteAllLines(temp, lines);
        // Must run before File.Replace, because the replace is what overwrites the existing .bak.
        PreserveReadableBackupBeforeReplace(path);
        if (File.Exists(path))
        {
            try
            {
                // The backup name here is written out literally but is the same string as
                // AutomaticBackupPath(path).
                File.Replace(temp, path, destinationBackupFileName: path + ".bak");
                return;
            }
            catch
            {
                // Some platforms/permissions refuse replacement; fall back to an
                // overwriting move below.
            }
        }
        // Reached when no current file exists or when File.Replace threw. In the second case the
        // old save is overwritten without a .bak being refreshed.
        try { File.Move(temp, path, overwrite: true); }
        catch
        {
            // Last resort when even the move fails; deleting the temp afterwards is best effort
            // and may leave a .tmp behind.
            File.Copy(temp, path, overwrite: true);
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Base64 keeps '|', ',', '=' and newlines out of entity fields. Null encodes as an empty
    /// string.
    /// </summary>
    private static string EncodeText(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
    /// <summary>
    /// An invalid Base64 value throws FormatException; TryParseEntityState catches it and drops the
    /// entity line.
    /// </summary>
    private static string DecodeText(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
    /// <summary>
    /// Joins the three components with commas in invariant round-trip format, for example (1.5, 2,
    /// -3) becomes "1.5,2,-3", so a portal position is read back with no rounding.
    /// </summary>
    private static string FormatVector(System.Numerics.Vector3 value) => string.Join(",",
        value.X.ToString("R", CultureInfo.InvariantCulture),
        value.Y.ToString("R", CultureInfo.InvariantCulture),
        value.Z.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Requires exactly three comma-separated finite floats. For example "1,2" fails on the count,
    /// and "NaN,0,0" parses but fails the finite check. On failure the result stays default.
    /// </summary>
    private static bool TryParseVector(string value, out System.Numerics.Vector3 result)
    {
        result = default;
        string[] parts = value.Split(',');
        if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
            !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;
        result = new(x, y, z);
        return true;
    }

    // One entity is stored as a single pipe-separated text line of 17 fields;
    // the model and pet names are Base64-encoded.
    private static string SerializeEntityState(NetEntityState state) => string.Join("|",
        state.Id.ToString(CultureInfo.InvariantCulture),
        EncodeText(state.ModelName),
        state.AppearanceSeed.ToString(CultureInfo.InvariantCulture),
        state.Stationary ? "1" : "0",
        state.Pos.X.ToString("R", CultureInfo.InvariantCulture),
        state.Pos.Y.ToString("R", CultureInfo.InvariantCulture),
        state.Pos.Z.ToString("R", CultureInfo.InvariantCulture),
        state.Yaw.ToString("R", CultureInfo.InvariantCulture),
        state.Phase.ToString("R", CultureInfo.InvariantCulture),
        state.Moving ? "1" : "0",
        state.Tamed ? "1" : "0",
        state.DanceTimer.ToString("R", CultureInfo.InvariantCulture),
        state.WorkTimer.ToString("R", CultureInfo.InvariantCulture),
        state.BubbleTile.ToString(CultureInfo.InvariantCulture),
        state.BubbleTimer.ToString("R", CultureInfo.InvariantCulture),
        EncodeText(state.PetName),
        state.FriendshipSeconds.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Requires exactly 17 '|'-separated fields in the order SerializeEntityState writes them.
    /// Numbers use the invariant culture, and booleans are true for any nonzero integer. The two
    /// Base64 fields, the model name at index 1 and the pet name at index 15, are decoded only
    /// while the state is built, and a decoding error ends in the catch. Because both names are
    /// Base64, no field can contain '|' and shift the count.
    /// </summary>
    private static bool TryParseEntityState(string value, out NetEntityState state)
    {
        state = default;
        try
        {
            string[] parts = value.Split('|');
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Every numeric field must parse or the entity line is rejected whole; no range or
            // finiteness check is made on the floats here.
            if (parts.Length != 17 ||
                !int.TryParse(parts[0], NumberStyles.Integer, inv, out int id) ||
                !int.TryParse(parts[2], NumberStyles.Integer, inv, out int appearance) ||
                !int.TryParse(parts[3], NumberStyles.Integer, inv, out int stationary) ||
                !float.TryParse(parts[4], NumberStyles.Float, inv, out float x) ||
                !float.TryParse(parts[5], NumberStyles.Float, inv, out float y) ||
                !float.TryParse(parts[6], NumberStyles.Float, inv, out float z) ||
                !float.TryParse(parts[7], NumberStyles.Float, inv, out float yaw) ||
                !float.TryParse(parts[8], NumberStyles.Float, inv, out float phase) ||
                !int.TryParse(parts[9], NumberStyles.Integer, inv, out int moving) ||
                !int.TryParse(parts[10], NumberStyles.Integer, inv, out int tamed) ||
                !float.TryParse(parts[11], NumberStyles.Float, inv, out float dance) ||
                !float.TryParse(parts[12], NumberStyles.Float, inv, out float work) ||
                !int.TryParse(parts[13], NumberStyles.Integer, inv, out int bubbleTile) ||
                !float.TryParse(parts[14], NumberStyles.Float, inv, out float bubbleTime) ||
                !float.TryParse(parts[16], NumberStyles.Float, inv, out float friendship))
                return false;
            state = new()
            {
                Id = id,
                ModelName = DecodeText(parts[1]),
                AppearanceSeed = appearance,
                Stationary = stationary != 0,
                Pos = new(x, y, z),
                Yaw = yaw,
                Phase = phase,
                Moving = moving != 0,
                Tamed = tamed != 0,
                DanceTimer = dance,
                WorkTimer = work,
                BubbleTile = bubbleTile,
                BubbleTimer = bubbleTime,
                PetName = DecodeText(parts[15]),
                FriendshipSeconds = friendship
            };
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes four lines, playerFigureStyle and player2FigureStyle to player4FigureStyle. The value
    /// is the style's byte value widened to int.
    /// </summary>
    private static void WritePlayerFigureStyles(Simulation sim, ICollection<string> lines)
    {
        // Player 1 is deliberately unsuffixed for save-file compatibility;
        // old saves naturally load as Minifigure.
        for (int player = 1; player <= 4; player++)
        {
            // An empty suffix for player 1 gives the bare key "playerFigureStyle".
            string suffix = player == 1 ? "" : player.ToString(CultureInfo.InvariantCulture);
            lines.Add($"player{suffix}FigureStyle={(int)(byte)sim.FigureStyleFor(player)}");
        }
    }

    /// <summary>
    /// Expects the key already lowercased by TryLoadCore, hence the lowercase patterns. Only the
    /// value 1 selects Friends; any other value, including one that does not parse, selects
    /// Minifigure. Returning true tells the caller the line was consumed.
    /// </summary>
    private static bool ReadPlayerFigureStyle(Simulation sim, string key, string value)
    {
        int player = key switch
        {
            "playerfigurestyle" => 1,
            "player2figurestyle" => 2,
            "player3figurestyle" => 3,
            "player4figurestyle" => 4,
            _ => 0
        };
        // 0 marks a key that is not a figure-style key, so the loader goes on to its other
        // readers.
        if (player == 0) return false;
        PlayerFigureStyle style = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed == 1
            ? PlayerFigureStyle.Friends
            : PlayerFigureStyle.Minifigure;
        sim.SetPlayerFigureStyle(player, style);
        return true;
    }

    // A save that holds the café but no café revision yet gets a hash-named,
    // immutable copy of its original bytes plus a small JSON descriptor.
    public static void PreserveUnicornCafeOriginal(string sourcePath)
    {
        // Reads the whole file into memory and uses the folder of its full path as the place for
        // the preserved copy.
        if (File.Exists(sourcePath))
            PreserveUnicornCafeOriginal(Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, File.ReadAllBytes(sourcePath));
    }

    /// <summary>
    /// Decides from the save text whether a copy is needed, and then writes the original bytes plus
    /// a JSON descriptor, both under names derived from the SHA-256 of those bytes. Either write
    /// throws IOException when a file with that name already exists with different content, which
    /// aborts a load that calls this.
    /// </summary>
    public static void PreserveUnicornCafeOriginal(string directory, byte[] originalBytes)
    {
        using StreamReader reader = new(new MemoryStream(originalBytes, false), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // -1 when no building in the plan uses that model; the early return further down then
        // skips all work.
        int cafeIndex = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "vrienden-eenhoorncafe");
        bool hasCafe = false, alreadyMigrated = false;
        // Scans every line without checking the trailer; only the townCafeRevision and townPart
        // keys matter.
        while (reader.ReadLine() is { } rawLine)
        {
            string line = rawLine.Trim();
            int split = line.IndexOf('=');
            if (split <= 0) continue;
            string key = line[..split].Trim(), value = line[(split + 1)..].Trim();
            // Any townCafeRevision line, whatever its value, marks the save as already migrated.
            if (key.Equals("townCafeRevision", StringComparison.OrdinalIgnoreCase)) alreadyMigrated = true;
            else if (key.Equals("townPart", StringComparison.OrdinalIgnoreCase) &&
                     long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long packed) &&
                     packed >= 0 && (packed >> 24) == cafeIndex) hasCafe = true;
        }
        // Nothing is written for migrated saves, saves without the café, or when the plan has no
        // café building.
        if (alreadyMigrated || !hasCafe || cafeIndex < 0) return;
        // Putting the hash in the file name lets different originals coexist, while repeated runs
        // on the same bytes map to the same file.
        string hash = Convert.ToHexString(SHA256.HashData(originalBytes));
        string fileName = "before-unicorn-42684.v1-" + hash + ".save";
        string path = Path.Combine(directory, fileName);
        // The copy is never replaced after it exists; a later byte difference is a hard error.
        WriteImmutableCafeOriginal(path, originalBytes);
        // The descriptor records the name, hash and byte length of the copy. For the same input it
        // serializes to the same bytes, so the immutability check passes on later runs.
        byte[] descriptor = JsonSerializer.SerializeToUtf8Bytes(new
        {
            revision = "unicorn-42684.v1",
            fileName,
            sha256 = hash,
            originalBytes = originalBytes.LongLength
        });
        WriteImmutableCafeOriginal(path + ".json", descriptor);
    }

    /// <summary>
    /// An existing file at the target must match byte for byte, otherwise IOException is thrown. A
    /// new file is written under a unique temp name with CreateNew, flushed to disk, and then moved
    /// without overwrite, so a file created at the target in the meantime makes the move throw. The
    /// finally block removes the temp file whenever it was not moved.
    /// </summary>
    private static void WriteImmutableCafeOriginal(string path, byte[] bytes)
    {
        if (File.Exists(path))
        {
            if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
                throw new IOException("De oorspronkelijke caféwereldkopie komt niet overeen.");
            return;
        }
        // The random suffix gives every attempt its own temp name, so CreateNew does not collide
        // with a leftover from another attempt.
        string temp = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // flushToDisk forces the bytes out of the OS cache before the rename makes the
                // copy visible under its final name.
                output.Flush(flushToDisk: true);
            }
            File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    // Returns the saved parts layout (1 when the save has no layout line), or
    // null when the file is missing, unreadable, or has a duplicate or invalid line.
    public static int? PeekPartsLayoutVersion(string path)
    {
        // Only IOException, UnauthorizedAccessException and ArgumentException are mapped to null
        // below; other exception types propagate to the caller.
        try
        {
            string? readable = ResolveReadableSavePath(path);
            if (string.IsNullOrWhiteSpace(readable) || !File.Exists(readable)) return null;
            // 1 is the result when the file has no partsLayoutVersion line at all.
            int layout = 1;
            bool found = false;
            foreach (string raw in File.ReadLines(readable))
            {
                // Works on the raw line and trims only the key and value, so an indented key still
                // matches, and lines without '=' are skipped.
                int split = raw.IndexOf('=');
                if (split < 0 || !raw[..split].Trim().Equals("partsLayoutVersion", StringComparison.OrdinalIgnoreCase)) continue;
                // NumberStyles.None allows digits only, so "+1" or "-1" fail. A second layout line
                // gives null even when it repeats the same value, and so does any value that
                // BrickCityPlan.IsValidLayout rejects.
                if (found || !int.TryParse(raw[(split + 1)..].Trim(), NumberStyles.None,
                        CultureInfo.InvariantCulture, out layout) || !BrickCityPlan.IsValidLayout(layout)) return null;
                found = true;
            }
            return layout;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Layout 0 in the Parts edition marks an own city, and this throws IOException with a
    /// user-facing message for it. Each of the two peeks resolves the readable path on its own.
    /// </summary>
    public static int? PeekLanHostPartsLayoutVersion(string path)
    {
        int? layout = PeekPartsLayoutVersion(path);
        if (layout == 0 && PeekWorldEdition(path) == WorldEdition.Parts)
            throw new IOException("Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.");
        return layout;
    }

    /// <summary>
    /// Works on text already in memory and does not verify any trailer. Any partsLayoutVersion line
    /// with value 0 makes the result true, and duplicates are not rejected, unlike in
    /// PeekPartsLayoutVersion. Null or empty text gives false.
    /// </summary>
    public static bool IsOwnCitySaveText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        using StringReader reader = new(text);
        bool sawLayout = false;
        while (reader.ReadLine() is { } raw)
        {
            int split = raw.IndexOf('=');
            if (split >= 0 && raw[..split].Trim().Equals("partsLayoutVersion", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(raw[(split + 1)..].Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int layout) && layout == 0)
                sawLayout = true;
        }
        return sawLayout;
    }

    /// <summary>
    /// Gives Classic when the file has no worldEdition line, and null on a duplicate line, an
    /// unparsable value or a read error. The value is passed to WorldEditions.TryParse without
    /// trimming.
    /// </summary>
    public static WorldEdition? PeekWorldEdition(string path)
    {
        try
        {
            string? readable = ResolveReadableSavePath(path);
            if (string.IsNullOrWhiteSpace(readable) || !File.Exists(readable)) return null;
            WorldEdition edition = WorldEdition.Classic;
            bool found = false;
            foreach (string raw in File.ReadLines(readable))
            {
                int split = raw.IndexOf('=');
                if (split < 0 || !raw[..split].Trim().Equals("worldEdition", StringComparison.OrdinalIgnoreCase)) continue;
                if (found || !WorldEditions.TryParse(raw[(split + 1)..], out edition)) return null;
                found = true;
            }
            return edition;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Discards the error text, so a failed save is silent for callers of this overload.
    /// </summary>
    public static void Save(Simulation sim, string path) => TrySave(sim, path, out _);

    /// <summary>
    /// Builds every line in memory first, adds the checksum trailer, optionally preserves the
    /// original flat world, and only then writes through WriteAtomic. Any exception before the
    /// write therefore leaves the existing save untouched and returns false with "Type: message".
    /// </summary>
    public static bool TrySave(Simulation sim, string path, out string? error)
    {
        error = null;
        try
        {
            // A mini-game pose overrides both the position and the camera, and it also forces the
            // flying and crouching flags to 0 below.
            bool miniGamePose = sim.TryGetMiniGameSavePose(out Vector3 minigamePos, out Camera minigameCam);
            // Picks the saved position for player 1 in priority order: mini-game pose, theme park
            // ride, seating, imported vehicle, and otherwise FigureCarSavePosition.
            Vector3 savePos = miniGamePose
                ? minigamePos
                : (sim.IsThemeParkRider(1) ? sim.ThemeParkRideSavePosition
                   : (sim.IsLocalPlayerSeated(1) ? sim.SeatingSavePosition
                   : (sim.TryGetImportedVehicleSavePosition(out Vector3 vehiclePos) ? vehiclePos
                   : sim.FigureCarSavePosition)));
            Camera cam = miniGamePose ? minigameCam : sim.Camera;
            // The capacity is the edit count plus 256, so block-edit lines and the fixed lines fit
            // mostly without regrowth. saveVersion=4 commits the file to checksum verification on
            // load. Coordinates use three decimals, for example 12.34567 becomes "12.346".
            // buildRotation is normalized into 0 to 3, for example -1 gives ((-1 % 4) + 4) % 4 =
            // 3.
            List<string> lines = new(sim.World.EditCount + 256)
            {
                "# ValteTor opgeslagen voortgang",
                "saveVersion=4",
                $"seed={sim.World.Seed}",
                "worldEdition=" + WorldEditions.Name(sim.Edition),
                $"worldHeight={sim.World.Height}",
                "posX=" + savePos.X.ToString("0.000", CultureInfo.InvariantCulture),
                "posY=" + savePos.Y.ToString("0.000", CultureInfo.InvariantCulture),
                "posZ=" + savePos.Z.ToString("0.000", CultureInfo.InvariantCulture),
                "yaw=" + cam.Yaw.ToString("0.000", CultureInfo.InvariantCulture),
                "pitch=" + cam.Pitch.ToString("0.000", CultureInfo.InvariantCulture),
                "flying=" + (miniGamePose || !sim.Player.Flying ? 0 : 1),
                "playerCrouching=" + (miniGamePose || !sim.Player.Crouching || sim.IsLocalPlayerSeated(1) ? 0 : 1),
                "hotbar=" + sim.HotbarIndex,
                "stars=" + sim.Stars,
                "tier2found=" + (sim.AirplaneTier2Found ? 1 : 0),
                "day=" + sim.Time.Day.ToString("0.000", CultureInfo.InvariantCulture),
                "seasonClock=" + sim.Time.SeasonClock.ToString("0.000", CultureInfo.InvariantCulture),
                $"dayNumber={sim.DayNumber}",
                $"questsCompleted={sim.QuestsCompleted}",
                $"danceParties={sim.DanceParties}",
                $"throneSits={sim.ThroneSits}",
                $"surprisesOpened={sim.SurprisesOpened}",
                $"worldUpgrade={sim.WorldUpgradeLevel}",
                $"placeCount={sim.PlaceCount}",
                $"breakCount={sim.BreakCount}",
                $"cakeBites={sim.CakeBites}",
                $"housesBuilt={sim.HousesBuilt}",
                $"treasureChestsFound={sim.TreasureChestsFound}",
                $"treasureHunts={sim.TreasureHunts}",
                $"buildAssist={(sim.BuildAssistEnabled ? 1 : 0)}",
                $"buildRotation={((sim.BuildRotation % 4) + 4) % 4}"
            };
            // The follow flags are written only together with a waypoint; without one, the
            // loader's reset values apply.
            if (sim.Waypoint is Vector3 wp)
            {
                lines.Add("wpX=" + wp.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("wpY=" + wp.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("wpZ=" + wp.Z.ToString("0.000", CultureInfo.InvariantCulture));
                if (sim.WaypointFollowVehicle >= 0) lines.Add("wpFollowVehicle=" + sim.WaypointFollowVehicle);
                if (sim.WaypointFollowQuestTarget) lines.Add("wpFollowQuest=1");
                if (sim.WaypointFollowMiniGameTarget) lines.Add("wpFollowMiniGame=1");
                if (sim.WaypointFollowAlbumTreasure)
                {
                    lines.Add("wpFollowAlbumTreasure=1");
                    // The album treasure index goes with its flag; the loader revalidates it
                    // against the collected treasures.
                    lines.Add("wpFollowAlbumTreasureIndex=" + sim.WaypointFollowAlbumTreasureIndex);
                }
            }
            if (sim.TreasureMapTarget is Vector3 map)
            {
                lines.Add("tmX=" + map.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("tmY=" + map.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("tmZ=" + map.Z.ToString("0.000", CultureInfo.InvariantCulture));
            }
            // Portals are saved only as a complete pair; with one end missing neither line is
            // written.
            if (sim.MagicPortalA is Vector3 portalA && sim.MagicPortalB is Vector3 portalB)
            {
                lines.Add("portalA=" + FormatVector(portalA));
                lines.Add("portalB=" + FormatVector(portalB));
            }
            // The figure strings come from the simulation unchanged, but the loader ignores values
            // longer than its caps: 20 characters for figureCollection and figureSeriesBonuses,
            // 1024 for figureEncounters, 524288 for figurePersonalEncounters, 8192 for figureHunt
            // and 24 for figureHuntTarget.
            lines.Add("figureCollection=" + sim.CaptureFigureCollectionSave());
            lines.Add("figureEncounters=" + sim.CaptureFigureEncounterSave());
            lines.Add("figurePersonalEncounters=" + sim.CaptureFigurePersonalSave());
            lines.Add("figureCollectionBonus=" + (sim.FigureCollectionBonusGranted ? "1" : "0"));
            lines.Add("figureSeriesBonuses=" + sim.CaptureFigureSeriesBonusSave());
            lines.Add("figureSeries=" + (int)sim.SelectedFigureSeries);
            lines.Add("figureHunt=" + sim.CaptureFigureHuntSave());
            lines.Add("figureHuntTarget=" + sim.CaptureFigureHuntSelection());
            // The marker tells the loader that the entity list is complete. With it present, even
            // zero entity lines replace the live entities with an empty set.
            lines.Add("entitiesSaved=1");
            foreach (NetEntityState entity in sim.CaptureSaveEntityStates())
                lines.Add("entity=" + SerializeEntityState(entity));
            // Persist the order board and its collected progress.
            if (sim.CaptureActiveQuestState() is { } activeQuests)
                lines.Add("activeQuests=" + activeQuests);
            // Sorting gives a stable line order, so unchanged state yields an unchanged file and
            // checksum. The loader keeps at most 128 positive ids.
            if (sim.PersistentAnimalIdsForSave.Any())
            {
                List<int> animalIds = new(sim.PersistentAnimalIdsForSave);
                animalIds.Sort();
                lines.Add("persistentAnimals=" + string.Join(',', animalIds));
            }
            // Always written; the loader accepts it only with exactly three comma-separated
            // entries.
            lines.Add("headlineGuideAnimals=" + string.Join(',', sim.HeadlineGuideAnimalIds));
            // Only slots with a positive count are written; the loader also accepts only ids 0 to
            // 9999 and caps counts at 9999.
            foreach (var kv in sim.Inventory)
                if (kv.Value > 0) lines.Add($"inv={kv.Key}:{kv.Value}");
            if (sim.Discovered.Count > 0) lines.Add("discovered=" + string.Join(',', sim.Discovered));
            WritePlayerFigureStyles(sim, lines);
            sim.WriteArcadeScores(lines);
            // Optional appearance parts are written as -1 when null; the loader maps any value
            // below 0 or at 250 and above back to null.
            lines.Add("playerColor=" + (int)sim.PlayerColor);
            lines.Add("playerHat=" + (sim.PlayerHat == null ? -1 : (int)sim.PlayerHat));
            lines.Add("playerSkin=" + (int)sim.PlayerSkin);
            lines.Add("playerHair=" + (sim.PlayerHair == null ? -1 : (int)sim.PlayerHair));
            lines.Add("playerEyes=" + (int)sim.PlayerEyes);
            lines.Add("playerAccessory=" + (sim.PlayerAccessory == null ? -1 : (int)sim.PlayerAccessory));
            lines.Add("playerCape=" + (sim.PlayerCape == null ? -1 : (int)sim.PlayerCape));
            lines.Add("playerExtraKind=" + (byte)sim.PlayerExtraKind);
            lines.Add("playerExtraTile=" + (int)sim.PlayerExtraTile);
            lines.Add("player2Color=" + (int)sim.Player2Color);
            lines.Add("player2Hat=" + (sim.Player2Hat == null ? -1 : (int)sim.Player2Hat));
            lines.Add("player2Skin=" + (int)sim.Player2Skin);
            lines.Add("player2Hair=" + (sim.Player2Hair == null ? -1 : (int)sim.Player2Hair));
            lines.Add("player2Eyes=" + (int)sim.Player2Eyes);
            lines.Add("player2Accessory=" + (sim.Player2Accessory == null ? -1 : (int)sim.Player2Accessory));
            lines.Add("player2Cape=" + (sim.Player2Cape == null ? -1 : (int)sim.Player2Cape));
            lines.Add("player3Color=" + (int)sim.Player3Color);
            lines.Add("player3Hat=" + (sim.Player3Hat == null ? -1 : (int)sim.Player3Hat));
            lines.Add("player3Skin=" + (int)sim.Player3Skin);
            lines.Add("player3Hair=" + (sim.Player3Hair == null ? -1 : (int)sim.Player3Hair));
            lines.Add("player3Eyes=" + (int)sim.Player3Eyes);
            lines.Add("player3Accessory=" + (sim.Player3Accessory == null ? -1 : (int)sim.Player3Accessory));
            lines.Add("player3Cape=" + (sim.Player3Cape == null ? -1 : (int)sim.Player3Cape));
            lines.Add("player4Color=" + (int)sim.Player4Color);
            lines.Add("player4Hat=" + (sim.Player4Hat == null ? -1 : (int)sim.Player4Hat));
            lines.Add("player4Skin=" + (int)sim.Player4Skin);
            lines.Add("player4Hair=" + (sim.Player4Hair == null ? -1 : (int)sim.Player4Hair));
            lines.Add("player4Eyes=" + (int)sim.Player4Eyes);
            lines.Add("player4Accessory=" + (sim.Player4Accessory == null ? -1 : (int)sim.Player4Accessory));
            lines.Add("player4Cape=" + (sim.Player4Cape == null ? -1 : (int)sim.Player4Cape));
            // The name is normalized with the same default the loader uses, so a blank name
            // survives a save-load cycle as that default.
            string displayName = NetworkPlayerName.Normalize(sim.PlayerName, "Telvatec");
            lines.Add("playerName=" + displayName);
            lines.Add("tinkerEnabled=" + (sim.DiscoveryHelperEnabled ? 1 : 0));
            lines.Add("compassEnabled=" + (sim.CompassEnabled ? 1 : 0));
            lines.Add("storyStage=" + sim.StoryStage);
            // One flag covers all six vehicle kinds; the loader only uses it to recover a boat
            // ride next to the boat and to park airborne vehicles.
            bool inVehicle = sim.InAirplane || sim.InBoat || sim.InTrain || sim.InHelicopter || sim.InRocket || sim.InBalloon;
            lines.Add("inVehicle=" + (inVehicle ? 1 : 0));
            if (sim.InBoat) lines.Add("inBoat=1");
            // Airplane
            if (sim.AirplaneAlive)
            {
                // The airplane block is written only while it exists. On load, parsing airX marks
                // it alive, and a save without it gets a new airplane next to the player.
                lines.Add("airX=" + sim.AirplanePos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("airY=" + sim.AirplanePos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("airZ=" + sim.AirplanePos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("airYaw=" + sim.AirplaneYaw.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"airFlights={sim.AirplaneFlights}");
                lines.Add("airDist=" + sim.AirplaneDistance.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"airLandings={sim.AirplaneLandings}");
            }
            // Boat
            if (sim.BoatAlive)
            {
                lines.Add("boatX=" + sim.BoatPos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("boatY=" + sim.BoatPos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("boatZ=" + sim.BoatPos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("boatYaw=" + sim.BoatYaw.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"boatKind={sim.BoatKind}");
                // Boarded sea boat keys are long values written in invariant form and joined with
                // commas.
                if (sim.BoardedAmbientBoatKeys.Count > 0)
                {
                    var f = new List<string>();
                    foreach (long pos in sim.BoardedAmbientBoatKeys) f.Add(pos.ToString(CultureInfo.InvariantCulture));
                    lines.Add("boardedSeaBoats=" + string.Join(",", f));
                }
                // Each docked boat becomes five comma-separated fields, x, y and z with two
                // decimals, then yaw and kind, and boats are separated by ';'. The loader accepts
                // an entry only with exactly five fields and all four floats finite.
                if (sim.DockedBoats.Count > 0)
                {
                    var f = new List<string>();
                    foreach (var b in sim.DockedBoats)
                        f.Add(string.Join(",",
                            b.Pos.X.ToString("0.00", CultureInfo.InvariantCulture),
                            b.Pos.Y.ToString("0.00", CultureInfo.InvariantCulture),
                            b.Pos.Z.ToString("0.00", CultureInfo.InvariantCulture),
                            b.Yaw.ToString("0.000", CultureInfo.InvariantCulture),
                            b.Kind.ToString(CultureInfo.InvariantCulture)));
                    lines.Add("boatFleet=" + string.Join(";", f));
                }
                lines.Add($"boatTrips={sim.BoatTrips}");
                lines.Add("boatDist=" + sim.BoatDistance.ToString("0.000", CultureInfo.InvariantCulture));
            }
            // Trein
            if (sim.TrainCartAlive)
            {
                // trainCustom comes before the position; the loader sets HasBuildableTrain only
                // for the exact value "1".
                lines.Add($"trainCustom={(sim.HasBuildableTrain ? 1 : 0)}");
                lines.Add("trainX=" + sim.TrainCartPos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("trainY=" + sim.TrainCartPos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("trainZ=" + sim.TrainCartPos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("trainYaw=" + sim.TrainCartYaw.ToString("0.000", CultureInfo.InvariantCulture));
                // Train progress keeps four decimals, one more than the positions.
                lines.Add("trainProg=" + sim.TrainCartProgress.ToString("0.0000", CultureInfo.InvariantCulture));
                lines.Add($"trainTrips={sim.TrainTrips}");
            }
            if (sim.HelicopterAlive)
            {
                lines.Add("heliX=" + sim.HelicopterPos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("heliY=" + sim.HelicopterPos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("heliZ=" + sim.HelicopterPos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("heliYaw=" + sim.HelicopterYaw.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"heliTrips={sim.HelicopterTrips}");
                lines.Add("heliDist=" + sim.HelicopterDistance.ToString("0.000", CultureInfo.InvariantCulture));
            }
            if (sim.RocketAlive)
            {
                lines.Add("rocX=" + sim.RocketPos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("rocY=" + sim.RocketPos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("rocZ=" + sim.RocketPos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("rocYaw=" + sim.RocketYaw.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"rocTrips={sim.RocketTrips}");
                lines.Add("rocDist=" + sim.RocketDistance.ToString("0.000", CultureInfo.InvariantCulture));
            }
            if (sim.BalloonAlive)
            {
                lines.Add("balX=" + sim.BalloonPos.X.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("balY=" + sim.BalloonPos.Y.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("balZ=" + sim.BalloonPos.Z.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add("balYaw=" + sim.BalloonYaw.ToString("0.000", CultureInfo.InvariantCulture));
                lines.Add($"balTrips={sim.BalloonTrips}");
                lines.Add("balDist=" + sim.BalloonDistance.ToString("0.000", CultureInfo.InvariantCulture));
            }
            // Reisdagboek
            foreach (string e in sim.Diary)
            {
                // Newlines become spaces so an entry stays on one save line, and '|' becomes '/'.
                // Only '\n' is replaced. The loader trims each line and keeps the last 12 entries.
                string safe = e.Replace('\n', ' ').Replace('|', '/');
                lines.Add("diary=" + safe);
            }
            lines.Add($"diaryEntries={sim.DiaryEntries}");
            // Vlindervanger
            lines.Add($"butterflies={sim.ButterfliesCaught}");
            lines.Add($"nightsSlept={sim.NightsSlept}");
            lines.Add($"saplings={sim.SaplingsPlanted}");
            // Growing saplings, crops and armed bombs are written only when their serialized text
            // is not empty.
            string growingSaplings = sim.SerializeGrowingSaplings();
            if (growingSaplings.Length > 0) lines.Add("growsap=" + growingSaplings);
            string growingCrops = sim.SerializeGrowingCrops();
            if (growingCrops.Length > 0) lines.Add("growcrop=" + growingCrops);
            string armedBombs = sim.SerializeArmedBombs();
            if (armedBombs.Length > 0) lines.Add("armedbomb=" + armedBombs);
            lines.Add($"fallingStars={sim.FallingStarsCaught}");
            lines.Add($"bombs={sim.BombExplosions}");
            lines.Add($"machineKicks={sim.MachineKicks}");
            lines.Add($"sprintBest={sim.SprintBest}");
            lines.Add($"sprintWins={sim.SprintCompletions}");
            lines.Add($"simonWins={sim.SimonRoundsWon}");
            lines.Add($"coopWins={sim.CoopCompletions}");
            lines.Add($"leafBest={sim.LeafBest}");
            lines.Add($"collectRaceBest={sim.CollectRaceBest}");
            // Each machine setting is a packed position and a config joined by ':', with entries
            // separated by commas.
            if (sim.MachineSettings.Count > 0)
            {
                var pairs = new List<string>();
                foreach (var kv in sim.MachineSettings)
                    pairs.Add(kv.Key + ":" + kv.Value);
                lines.Add("machines=" + string.Join(',', pairs));
            }
            // Each device entry is packed position, encoded kind, rotation and span index, and
            // progress in round-trip format, joined by ':'. Array.IndexOf gives -1 when the
            // device's span is not among CircuitDevices.Spans.
            var circuitProgress = new List<string>();
            foreach (CircuitDeviceView device in sim.CaptureCircuitDevices())
                circuitProgress.Add(
                    Simulation.PackPos(device.X, device.Y, device.Z).ToString(CultureInfo.InvariantCulture) + ":" +
                    CircuitDevices.Encode(device.Kind, device.Rotation,
                        Array.IndexOf(CircuitDevices.Spans, device.Span)).ToString(CultureInfo.InvariantCulture) + ":" +
                    device.Progress.ToString("R", CultureInfo.InvariantCulture));
            if (circuitProgress.Count > 0)
                lines.Add("deviceProgress=" + string.Join(',', circuitProgress));
            lines.Add("kingBestTime=" + sim.KingBestTime.ToString(CultureInfo.InvariantCulture));
            lines.Add($"leafWins={sim.LeafCompletions}");
            lines.Add($"balloonBest={sim.BalloonPopBest}");
            lines.Add($"balloonWins={sim.BalloonPopCompletions}");
            lines.Add($"hopBest={sim.HopBest}");
            lines.Add($"hopWins={sim.HopCompletions}");
            lines.Add($"fireflyBest={sim.FireflyBest}");
            lines.Add($"fireflyWins={sim.FireflyCompletions}");
            if (sim.UniqueAnimalsTamedCount > 0) lines.Add("uniqueTamed=" + string.Join(',', sim.UniqueTamedSpeciesNames));
            if (sim.Achieved.Count > 0) lines.Add("achieved=" + string.Join(',', sim.Achieved));
            if (sim.Encountered.Count > 0) lines.Add("encountered=" + string.Join(',', sim.Encountered));
            lines.Add($"fishCaught={sim.FishCaught}");
            lines.Add($"photosTaken={sim.PhotosTaken}");
            // Treasure ids are sorted ordinally so the line does not depend on set order.
            if (sim.TreasuresCollected.Count > 0)
            {
                var treasureIds = new List<string>(sim.TreasuresCollected);
                treasureIds.Sort(StringComparer.Ordinal);
                lines.Add("treasures=" + string.Join(',', treasureIds));
            }
            lines.Add($"treasurePickups={sim.TreasurePickups}");
            // Grote bewaarkisten (inhoud behouden)
            foreach (var kv in sim.ChestInventories)
            {
                // The train's fruit chest (key -24) and empty chests are never written.
                if (kv.Key == Simulation.TrainFruitChestKey || kv.Value.Count == 0) continue;
                sim.UnpackPos(kv.Key, out int cx, out int cy, out int cz);
                var parts = new List<string> { $"{cx},{cy},{cz}" };
                foreach (var it in kv.Value)
                    if (it.Value > 0) parts.Add($"{it.Key}:{it.Value}");
                if (parts.Count > 1) lines.Add("chest=" + string.Join('|', parts));
            }
            // These sections produce their own key=value pairs. The loader hands unknown keys to
            // the matching Read methods in its default branch.
            foreach (KeyValuePair<string, string> fruit in sim.SaveFruitLogisticsLines())
                lines.Add($"{fruit.Key}={fruit.Value}");
            foreach (KeyValuePair<string, string> shared in sim.SaveNetworkFruitLines())
                lines.Add($"{shared.Key}={shared.Value}");
            foreach (KeyValuePair<string, string> attraction in sim.SaveWorldAttractionLines())
                lines.Add($"{attraction.Key}={attraction.Value}");
            sim.WriteThemeParkRideLines(lines);
            sim.WriteWorldEditionLines(lines);
            foreach (KeyValuePair<string, string> cake in sim.SaveCakeCarryLines())
                lines.Add($"{cake.Key}={cake.Value}");
            foreach (KeyValuePair<string, string> cake in sim.SaveNetworkCakeCarryLines())
                lines.Add($"{cake.Key}={cake.Value}");
            sim.WriteSpaceTravelLines(lines);
            sim.WritePlanetaryLines(lines);
            // Eigen bouwwerk (block edits)
            var edits = new List<(int x, int y, int z, byte type)>(sim.World.EditCount);
            sim.World.CollectEdits(edits);
            foreach (var e in edits)
            {
                // Where a Simon block replaced an original block, the original type is written, so
                // a save taken during that game keeps the world without it.
                byte savedType = sim.TryGetOriginalSimonBlock(e.x, e.y, e.z, out BlockType original)
                    ? (byte)original
                    : e.type;
                lines.Add($"b={e.x},{e.y},{e.z},{savedType}");
            }
            // The checksum covers every line added so far and must remain the final line: anything
            // appended after it would fail verification as content after the trailer.
            lines.Add("checksum=" + ComputeChecksum(lines));
            // Runs before the write, so a mismatch in the preserved copy throws and aborts the
            // whole save without touching the existing file.
            if (sim.Planetary != null) PreserveOriginalFlatWorld(path);
            WriteAtomic(path, lines);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Keeps a byte-exact, hash-named copy of the current save before it is overwritten by a world
    /// with planetary data. A file that already contains a planetaryUniverse line gets no copy. An
    /// existing copy with different bytes throws IOException, which makes TrySave fail.
    /// </summary>
    private static void PreserveOriginalFlatWorld(string path)
    {
        if (!File.Exists(path)) return;
        byte[] original = File.ReadAllBytes(path);
        using StreamReader reader = new(new MemoryStream(original, writable: false), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        // A save that already holds a planetary universe is not an original
        // flat world and gets no copy.
        string content = reader.ReadToEnd();
        // The two tests match the key at the start of any line. The "\n" test also covers CRLF
        // files, because '\r' comes before '\n'. An indented key is not matched.
        if (content.Contains("\nplanetaryUniverse=", StringComparison.Ordinal) ||
            content.StartsWith("planetaryUniverse=", StringComparison.Ordinal)) return;

        string hash = Convert.ToHexString(SHA256.HashData(original));
        // The name is the save path plus ".before-round-" and the uppercase hash, so each distinct
        // original gets its own file.
        string bundle = path + ".before-round-" + hash + ".save";
        if (File.Exists(bundle))
        {
            if (!File.ReadAllBytes(bundle).AsSpan().SequenceEqual(original))
                throw new IOException("De oorspronkelijke wereldkopie komt niet overeen.");
            return;
        }

        // Same unique-temp, flush and non-overwriting move pattern as WriteImmutableCafeOriginal.
        string temp = bundle + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(original);
                output.Flush(flushToDisk: true);
            }
            File.Move(temp, bundle);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    // Replace the current save only after a complete next save exists. The
    // previous save and its backup are kept under a unique checkpoint name.
    public static bool TryReplaceCurrentWorld(Simulation next, string path, out string? error)
    {
        // The next world is saved completely to a unique temporary path first; if that fails,
        // nothing about the current save or its backup has changed.
        string temporary = path + ".next-" + Guid.NewGuid().ToString("N");
        if (!TrySave(next, temporary, out error)) return false;
        // The checkpoint name joins the UTC time in yyyyMMdd-HHmmss form with six hex characters
        // of a new GUID, so two replacements in the same second still get different names.
        string checkpoint = path + ".previous-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                            "-" + Guid.NewGuid().ToString("N")[..6];
        string backup = AutomaticBackupPath(path);
        bool movedBackup = false;
        bool createdCurrent = false;
        try
        {
            // With a current save: the .bak moves to the checkpoint name plus ".bak", then
            // File.Replace installs the new save and keeps the old one as the checkpoint plus
            // ".save".
            if (File.Exists(path))
            {
                // Move the automatic backup aside; the previous save stays
                // available for rollback.
                if (File.Exists(backup)) { File.Move(backup, checkpoint + ".bak"); movedBackup = true; }
                File.Replace(temporary, path, checkpoint + ".save");
            }
            else
            {
                // Without a current save: the new file is moved in, and a stray .bak is still
                // moved aside so it cannot be taken as a backup of the new world.
                File.Move(temporary, path);
                createdCurrent = true;
                if (File.Exists(backup)) File.Move(backup, checkpoint + ".bak");
            }
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Rollback deletes a current file only when this call created it, and returns the
            // backup only when it was moved and nothing has since taken its name. Rollback errors
            // are appended to the original error.
            error = ex.GetType().Name + ": " + ex.Message;
            try
            {
                if (createdCurrent && File.Exists(path)) File.Delete(path);
                if (movedBackup && !File.Exists(backup) && File.Exists(checkpoint + ".bak")) File.Move(checkpoint + ".bak", backup);
            }
            catch (Exception rollbackEx) { error += "; rollback: " + rollbackEx.GetType().Name + ": " + rollbackEx.Message; }
            return false;
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }

    /// <summary>
    /// Discards the error; TryLoad reports why a load was refused.
    /// </summary>
    public static void Load(Simulation sim, string path) => TryLoad(sim, path, out _);

    // Returns false when the save is missing, unreadable, or belongs to another
    // world edition or layout.
    public static bool TryLoad(Simulation sim, string path, out string? error)
        => TryLoadCore(sim, path, out error, retainFreshTerrain: false, preserveMigrationOriginal: true);

    // Loads a save into a freshly generated world with the same seed and height,
    // keeping its untouched constructor terrain.
    public static bool TryLoadFreshSimulation(Simulation sim, string path, out string? error, bool preserveMigrationOriginal = true)
        => TryLoadCore(sim, path, out error, retainFreshTerrain: true, preserveMigrationOriginal);

    // Loads a fresh world in steps; each yielded text describes the step that
    // follows. A failing step reports through 'fail' and ends the sequence.
    public static IEnumerable<string> LoadFreshSimulationSteps(
        Simulation sim, string path, Action<string> fail, bool preserveMigrationOriginal = true, SaveHeader? header = null)
    {
        // As an iterator, nothing runs until the caller starts enumerating; the whole TryLoadCore
        // pass then runs during the first MoveNext, before any text is yielded.
        string? error;
        if (!TryLoadCore(sim, path, out error, retainFreshTerrain: true, preserveMigrationOriginal, finish: false, header))
        {
            // A failed core load ends the sequence without yielding anything, so the caller learns
            // of the failure only through fail.
            fail(error!);
            yield break;
        }
        // FinishPartAndBrickLoad runs before the first yield. When no town stories are pending,
        // the first text the caller sees is the one for the final step.
        if (!Piece(sim.FinishPartAndBrickLoad)) yield break;
        if (sim.TownStoriesPending)
        {
            yield return "De mensen in de straten zetten…";
            // Only reads the property and discards the value; the step consists of whatever
            // reading it does.
            if (!Piece(() => _ = sim.World.RealTownLife)) yield break;
            yield return "De bewoners van de stad wakker maken…";
            if (!Piece(() => _ = sim.World.TownStorySourceRevision)) yield break;
        }
        yield return "Je verhalen en ritten terugzetten…";
        // The final step's success is not checked, since the sequence ends either way; a failure
        // still reaches the caller through fail.
        Piece(() =>
        {
            sim.FinishTownStoryLoad();
            FinishAfterEditionLoad(sim);
        });
        yield break;

        // Runs one step, and on any exception cancels the pending fruit logistics load, reports
        // "Type: message" and stops the sequence.
        bool Piece(Action step)
        {
            try { step(); return true; }
            catch (Exception ex) { sim.CancelFruitLogisticsLoad(); fail(ex.GetType().Name + ": " + ex.Message); return false; }
        }
    }

    /// <summary>
    /// The fixed order of final load steps shared by TryLoadCore, when finish is true, and by the
    /// last step of LoadFreshSimulationSteps.
    /// </summary>
    private static void FinishAfterEditionLoad(Simulation sim)
    {
        sim.FinishEditionScenario();
        sim.FinishPlanetaryLoad();
        sim.FinishImportedTrainLoad();
        sim.FinishThemeParkRideLoad();
        sim.RecoverLivingDistrictLoadPositions();
    }

    // Shared load path. A still-valid header spares a second scan of the file;
    // with 'finish' false the caller completes the edition load itself.
    private static bool TryLoadCore(Simulation sim, string path, out string? error, bool retainFreshTerrain, bool preserveMigrationOriginal, bool finish = true, SaveHeader? header = null)
    {
        error = null;
        try
        {
            // A supplied header is trusted only when its file still exists with the same byte
            // length. A same-length edit is not detected, and any mismatch falls back to a full
            // resolve and the peek calls.
            SaveHeader? known = header is { } given && given.ReadPath != null && File.Exists(given.ReadPath) &&
                                new FileInfo(given.ReadPath).Length == given.Length ? header : null;
            // The source can be the .bak when the main file fails verification, and every later
            // read uses that same file.
            string? source = known?.ReadPath ?? ResolveReadableSavePath(path);
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            { error = "geen leesbare save gevonden"; return false; }
            // A null edition, which means duplicate, invalid or unreadable, never equals the
            // simulation's edition, so such a save is refused.
            WorldEdition? savedEdition = known.HasValue ? known.Value.Edition : PeekWorldEdition(source);
            if (savedEdition != sim.Edition) { error = "De wereldeditie past niet bij deze wereld. Open de save als een eigen wereld; bestaande werelden worden niet omgezet."; return false; }
            if (sim.Edition == WorldEdition.Parts)
            {
                // Only Parts worlds compare layouts; a missing layout line counts as layout 1.
                int? savedLayout = known.HasValue ? known.Value.Layout : PeekPartsLayoutVersion(source);
                if (savedLayout != sim.PartsLayoutVersion)
                {
                    error = "Deze onderdelenwereld gebruikt een andere stadsindeling. Open het bestand als een eigen wereld; bestaande onderdelen blijven dan behouden.";
                    return false;
                }
            }
            // Runs before anything is reset, so an IOException from a mismatched café copy refuses
            // the load while the simulation is still unchanged.
            if (preserveMigrationOriginal) PreserveUnicornCafeOriginal(source);
            // Fresh-terrain loading needs the save's seed and height to match the newly built
            // world exactly, and the world itself must not have been edited yet.
            if (retainFreshTerrain)
            {
                int? savedSeed = known.HasValue ? known.Value.Seed : PeekSeed(source);
                int? savedHeight = known.HasValue ? known.Value.Height : PeekWorldHeight(source);
                if (savedSeed != sim.World.Seed || savedHeight != sim.World.Height)
                { error = "De seed of hoogte past niet bij deze verse wereld."; return false; }
                if (!sim.TryRetainFreshSaveLoadWorld())
                { error = "De wereld is niet meer ongewijzigd. Gebruik de gewone laadroute."; return false; }
            }
            sim.EndActiveMiniGames();
            // Captured before any line is applied, so a non-finite position from the file can fall
            // back to where the player stood.
            Vector3 startPos = sim.Player.Position;
            // From here every piece of state the save can set is reset first, so keys missing from
            // the file do not carry values over from the previously played world.
            sim.PrepareBuildableTransportLoad();
            sim.BeginEditionEntitiesLoad();
            sim.MachineSettings.Clear();
            sim.ResetCircuitRuntime();
            // Cake state is local; never leak it from another world into this load.
            sim.ResetCakeEating();
            sim.RestoreCakeBiteCount(0);
            sim.ResetCakeCarry();
            sim.ResetNetworkCakeCarryStorage();
            sim.ClearNetworkCircuitState();
            sim.CircuitSettingsOpen = false;
            sim.CircuitSettingsDirty = true;
            sim.ClearBuildUndoHistory();
            sim.ClearSeatingState();
            sim.Player.ClearSeatedPose();
            sim.ResetPlayerFigureStylesForLoad();
            // Clear before restoring so a save without arcade scores never
            // inherits those of a previously played world.
            sim.ResetArcadeScoresForLoad();
            sim.Diary.Clear();
            sim.Inventory.Clear();
            sim.Discovered.Clear();
            sim.Achieved.Clear();
            sim.ClearUniqueTamed();
            sim.Encountered.Clear();
            sim.TreasuresCollected.Clear();
            sim.FishCaught = 0; sim.TreasurePickups = 0;
            sim.PlaceCount = 0; sim.BreakCount = 0; sim.HousesBuilt = 0;
            sim.TreasureChestsFound = 0; sim.TreasureHunts = 0; sim.QuestsCompleted = 0;
            sim.PhotosTaken = 0; sim.DiaryEntries = 0;
            sim.BuildAssistEnabled = false; sim.BuildRotation = 0;
            // Chests from a previous world must not leak into this one.
            sim.ChestInventories.Clear();
            sim.BeginFruitLogisticsLoad();
            sim.BeginWorldAttractionsLoad();
            sim.BeginThemeParkRideLoad();
            sim.BeginWorldEditionLoad();
            sim.ResetNetworkFruitStorage();
            sim.ResetRocketSpaceTravel();
            sim.BeginPlanetaryLoad();
            sim.Bombs.Clear();
            // Streaming must rebuild every loaded chunk from this exact file.
            if (retainFreshTerrain) sim.World.ClearFreshSaveLoadConstructorEdits();
            else sim.World.ClearEditsAndReloadLoadedChunks();
            // Waypoint and follow flags are cleared, and the lines below only turn back on what
            // the file contains.
            sim.Waypoint = null;
            sim.WaypointFollowVehicle = -1;
            sim.WaypointFollowQuestTarget = false;
            sim.WaypointFollowMiniGameTarget = false;
            sim.WaypointFollowAlbumTreasure = false; sim.WaypointFollowAlbumTreasureIndex = -1;
            sim.TreasureMapTarget = null;
            // A save can be loaded while another round is still timed locally.
            sim.EndActiveMiniGames();
            sim.ClearActiveQuestStateForLoad();
            // Vehicle occupancy and split-screen drivers are cleared; only a boat ride can be
            // recovered after the loop.
            sim.InAirplane = sim.InBoat = sim.InTrain = sim.InHelicopter = sim.InRocket = sim.InBalloon = false;
            sim.PlaneSplitDriver = sim.HeliSplitDriver = sim.TrainSplitDriver = sim.BoatSplitDriver = sim.RocketSplitDriver = sim.BalloonSplitDriver = 0;
            sim.BoardedAmbientBoatKeys.Clear();
            // NaN sentinels: a waypoint or treasure map target is set after the loop only when all
            // three of its axes end up finite.
            float wpx = float.NaN, wpy = float.NaN, wpz = float.NaN;
            float tmx = float.NaN, tmy = float.NaN, tmz = float.NaN;
            bool invehicle = false, savedBoating = false, playerCrouching = false;
            // Parsed values that depend on other state are collected here and applied after
            // streaming and upgrades, in a fixed order.
            bool entitiesSaved = false;
            var entities = new List<NetEntityState>();
            var persistentAnimalIds = new HashSet<int>();
            // Slots stay 0 when the line is missing or an entry is invalid; all three are copied
            // into the simulation later anyway.
            var headlineAnimalIds = new int[3];
            string? activeQuests = null;
            // "0" is the default passed to RestoreFigureCollectionSave when the file has no
            // figureCollection line.
            string figureCollection = "0";
            string? magicCollection = null;
            string? personalCollection = null;
            bool figureBonus = false;
            string? figureSeries = null;
            int figureSeriesIndex = 0;
            string? figureHunt = null;
            string? figureHuntTarget = null;
            bool sawAirplane = false;
            Vector3? magicPortalA = null, magicPortalB = null;
            // Lines are applied in file order, so for scalar keys a later duplicate overwrites an
            // earlier one. The trailer line has no switch case and ends up in the default branch
            // like any other unknown key.
            foreach (string readLine in File.ReadLines(source))
            {
                string line = readLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                // Keys are lowercased with the invariant culture, which is why every case label is
                // lowercase; values keep their case and are only trimmed.
                string key = line[..eq].Trim().ToLowerInvariant();
                string val = line[(eq + 1)..].Trim();
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Figure style and arcade score lines are consumed before the switch and never
                // reach it.
                if (ReadPlayerFigureStyle(sim, key, val)) continue;
                if (sim.ReadArcadeScore(key, val)) continue;
                switch (key)
                {
                    // Header keys are checked before loading and not applied here.
                    case "saveversion": case "seed": case "worldedition": break;
                    // Any nonzero integer enables entity restore; "0" or an unparsable value
                    // leaves the live entities alone.
                    case "entitiessaved": if (int.TryParse(val, out int haveEntities)) entitiesSaved = haveEntities != 0; break;
                    // Entity lines that fail parsing are dropped one by one, and the rest are
                    // still restored.
                    case "entity": if (TryParseEntityState(val, out NetEntityState es)) entities.Add(es); break;
                    // Each length cap leaves the previous value in place when exceeded, which for
                    // the figure strings is the default set above.
                    case "activequests": if (val.Length <= 16384) activeQuests = val; break;
                    case "figurecollection": if (val.Length <= 20) figureCollection = val; break;
                    case "figureencounters": if (val.Length <= 1024) magicCollection = val; break;
                    case "figurepersonalencounters": if (val.Length <= 524288) personalCollection = val; break;
                    case "figurecollectionbonus": figureBonus = val == "1"; break;
                    case "figureseriesbonuses": if (val.Length <= 20) figureSeries = val; break;
                    case "figureseries": int.TryParse(val, out figureSeriesIndex); break;
                    case "figurehunt": if (val.Length <= 8192) figureHunt = val; break;
                    case "figurehunttarget": if (val.Length <= 24) figureHuntTarget = val; break;
                    case "persistentanimals":
                        // Only positive ids are kept, at most 128 of them; once the set is full,
                        // any further ids are ignored.
                        foreach (string part in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            if (int.TryParse(part, inv, out int persistentId) && persistentId > 0 && persistentAnimalIds.Count < 128)
                                persistentAnimalIds.Add(persistentId);
                        break;
                    case "headlineguideanimals":
                        string[] guideParts = val.Split(',');
                        // Anything other than exactly three comma-separated parts is ignored
                        // whole; inside a valid line, a bad or non-positive entry leaves its slot
                        // at 0.
                        if (guideParts.Length != 3) break;
                        for (int i = 0; i < 3; i++)
                            if (int.TryParse(guideParts[i], inv, out int guideId) && guideId > 0) headlineAnimalIds[i] = guideId;
                        break;
                    // Both portal ends are restored as a pair after streaming.
                    case "portala":
                        if (TryParseVector(val, out Vector3 parsedPortalA))
                            magicPortalA = parsedPortalA;
                        break;
                    case "portalb":
                        if (TryParseVector(val, out Vector3 parsedPortalB))
                            magicPortalB = parsedPortalB;
                        break;
                    case "invehicle": if (int.TryParse(val, out int parsedInVehicle)) invehicle = parsedInVehicle != 0; break;
                    case "inboat": if (int.TryParse(val, out int parsedInBoat)) savedBoating = parsedInBoat != 0; break;
                    // Needs exactly four integers, and the type must fit a byte, so 0 to 255;
                    // coordinates are passed to LoadEdit as they are.
                    case "b":
                        string[] b = val.Split(',');
                        if (b.Length == 4 && int.TryParse(b[0], out int bx) && int.TryParse(b[1], out int by) &&
                            int.TryParse(b[2], out int bz) && int.TryParse(b[3], out int bt))
                        {
                            if (bt is < 0 or >= 256) break;
                            sim.World.LoadEdit(bx, by, bz, (BlockType)(byte)bt, retainExistingValue: true);
                        }
                        break;
                    // Position axes may be parsed as non-finite here; that is repaired after the
                    // loop by falling back to the start position.
                    case "posx": if (float.TryParse(val, NumberStyles.Float, inv, out float x)) sim.Player.Position.X = x; break;
                    case "posy": if (float.TryParse(val, NumberStyles.Float, inv, out float y)) sim.Player.Position.Y = y; break;
                    case "posz": if (float.TryParse(val, NumberStyles.Float, inv, out float z)) sim.Player.Position.Z = z; break;
                    case "yaw": if (float.TryParse(val, NumberStyles.Float, inv, out float yaw)) sim.Camera.Yaw = yaw; break;
                    // The pitch is limited to just inside straight up and straight down, about
                    // ±1.5508 radians, or π/2 − 0.02.
                    case "pitch": if (float.TryParse(val, NumberStyles.Float, inv, out float pitch) && float.IsFinite(pitch)) sim.Camera.Pitch = Mathx.Clamp(pitch, -MathF.PI / 2 + 0.02f, MathF.PI / 2 - 0.02f); break;
                    case "flying": if (int.TryParse(val, out int fl)) sim.Player.Flying = fl != 0; break;
                    case "playercrouching": playerCrouching = val == "1"; break;
                    // The hotbar index is clamped into the registry's range, so a save from a
                    // larger registry lands on the last slot.
                    case "hotbar": if (int.TryParse(val, out int hb)) sim.HotbarIndex = Math.Clamp(hb, 0, PlaceableRegistry.All.Count - 1); break;
                    case "stars": if (int.TryParse(val, out int st)) sim.Stars = Math.Clamp(st, 0, 999_999); break;
                    case "tier2found": if (int.TryParse(val, out int t2)) sim.AirplaneTier2Found = t2 != 0; break;
                    // Only the fractional part of the day is kept. For example 2.25 becomes 0.25,
                    // and -0.25 becomes -0.25 − (−1) = 0.75.
                    case "day": if (float.TryParse(val, NumberStyles.Float, inv, out float day) && float.IsFinite(day)) sim.Time.Day = day - MathF.Floor(day); break;
                    case "seasonclock": if (float.TryParse(val, NumberStyles.Float, inv, out float clock) && float.IsFinite(clock)) sim.Time.SeasonClock = clock; break;
                    // The day number is at least 1, while most counters below are at least 0.
                    case "daynumber": if (int.TryParse(val, out int dayNumber)) sim.DayNumber = Math.Max(1, dayNumber); break;
                    case "questscompleted": if (int.TryParse(val, out int qd)) sim.QuestsCompleted = Math.Max(0, qd); break;
                    case "danceparties": if (int.TryParse(val, out int dp)) sim.DanceParties = Math.Max(0, dp); break;
                    case "thronesits": if (int.TryParse(val, out int ts)) sim.ThroneSits = Math.Max(0, ts); break;
                    case "surprisesopened": if (int.TryParse(val, out int so)) sim.SurprisesOpened = Math.Max(0, so); break;
                    case "worldupgrade": if (int.TryParse(val, out int wu)) sim.WorldUpgradeLevel = Math.Max(0, wu); break;
                    case "placecount": if (int.TryParse(val, out int pc)) sim.PlaceCount = Math.Max(0, pc); break;
                    case "breakcount": if (int.TryParse(val, out int bc)) sim.BreakCount = Math.Max(0, bc); break;
                    case "cakebites": if (int.TryParse(val, out int cb)) sim.RestoreCakeBiteCount(cb); break;
                    case "housesbuilt": if (int.TryParse(val, out int hb2)) sim.HousesBuilt = Math.Max(0, hb2); break;
                    case "treasurechestsfound": if (int.TryParse(val, out int tc)) sim.TreasureChestsFound = Math.Max(0, tc); break;
                    case "treasurehunts": if (int.TryParse(val, out int th)) sim.TreasureHunts = Math.Max(0, th); break;
                    case "buildassist": if (int.TryParse(val, out int ba)) sim.BuildAssistEnabled = ba != 0; break;
                    // A negative rotation wraps into 0 to 3, for example -5 gives ((-1) + 4) % 4 =
                    // 3.
                    case "buildrotation": if (int.TryParse(val, out int br)) sim.BuildRotation = ((br % 4) + 4) % 4; break;
                    // Optional waypoint; the follow flags are restored separately.
                    case "wpx": float.TryParse(val, NumberStyles.Float, inv, out wpx); break;
                    case "wpy": float.TryParse(val, NumberStyles.Float, inv, out wpy); break;
                    case "wpz": float.TryParse(val, NumberStyles.Float, inv, out wpz); break;
                    // A vehicle index outside 0 to 5 is ignored, leaving the reset value of -1.
                    case "wpfollowvehicle": if (int.TryParse(val, out int wfv) && wfv is >= 0 and <= 5) sim.WaypointFollowVehicle = wfv; break;
                    case "wpfollowquest": if (int.TryParse(val, out int wfq)) sim.WaypointFollowQuestTarget = wfq != 0; break;
                    case "wpfollowminigame": if (int.TryParse(val, out int wfmg)) sim.WaypointFollowMiniGameTarget = wfmg != 0; break;
                    case "wpfollowalbumtreasure": if (int.TryParse(val, out int wfrt)) sim.WaypointFollowAlbumTreasure = wfrt != 0; break;
                    case "wpfollowalbumtreasureindex": if (int.TryParse(val, out int wfri)) sim.WaypointFollowAlbumTreasureIndex = wfri; break;
                    // Schatkaartdoel
                    case "tmx": float.TryParse(val, NumberStyles.Float, inv, out tmx); break;
                    case "tmy": float.TryParse(val, NumberStyles.Float, inv, out tmy); break;
                    case "tmz": float.TryParse(val, NumberStyles.Float, inv, out tmz); break;
                    // Needs "id:count" with id 0 to 9999 and a positive count; the count is
                    // capped, so "12:15000" stores 9999 in slot 12.
                    case "inv":
                        int ci = val.IndexOf(':');
                        if (ci <= 0) break;
                        if (!int.TryParse(val[..ci], out int slotId) ||
                            !int.TryParse(val[(ci + 1)..], out int slotCount) || slotId is < 0 or >= 10000 || slotCount <= 0) break;
                        sim.Inventory[slotId] = Math.Min(slotCount, 9999);
                        break;
                    // Only ids 0 to 209 are kept; bad parts are skipped one at a time.
                    case "discovered":
                        foreach (string part in val.Split(','))
                            if (int.TryParse(part, out int did) && did >= 0 && did < 210) sim.Discovered.Add(did);
                        break;
                    // Required appearance tiles ignore out-of-range values and keep what they had,
                    // while optional ones turn any value outside 0 to 249 into null, for example
                    // -1 removes the hat.
                    case "playercolor": if (int.TryParse(val, out int pc2) && pc2 >= 0 && pc2 < 250) sim.PlayerColor = (Tile)pc2; break;
                    case "playerhat": if (int.TryParse(val, out int ph2)) sim.PlayerHat = (ph2 < 0 || ph2 >= 250) ? null : (Tile)ph2; break;
                    case "playerskin": if (int.TryParse(val, out int ps2) && ps2 >= 0 && ps2 < 250) sim.PlayerSkin = (Tile)ps2; break;
                    case "playerhair": if (int.TryParse(val, out int phr2)) sim.PlayerHair = (phr2 < 0 || phr2 >= 250) ? null : (Tile)phr2; break;
                    case "playereyes": if (int.TryParse(val, out int pe2) && pe2 >= 0 && pe2 < 250) sim.PlayerEyes = (Tile)pe2; break;
                    case "playeraccessory": if (int.TryParse(val, out int pa2)) sim.PlayerAccessory = (pa2 < 0 || pa2 >= 250) ? null : (Tile)pa2; break;
                    case "playercape": if (int.TryParse(val, out int pca2)) sim.PlayerCape = (pca2 < 0 || pca2 >= 250) ? null : (Tile)pca2; break;
                    // The extra kind is accepted only in 0 to 10 and is cast through byte into the
                    // enum.
                    case "playerextrakind": if (int.TryParse(val, out int pek2) && pek2 is >= 0 and <= 10) sim.PlayerExtraKind = (Simulation.PlayerExtra)(byte)pek2; break;
                    case "playerextratile": if (int.TryParse(val, out int pet2) && pet2 is >= 0 and < 250) sim.PlayerExtraTile = (Tile)pet2; break;
                    case "player2color": if (int.TryParse(val, out int p2c) && p2c >= 0 && p2c < 250) sim.Player2Color = (Tile)p2c; break;
                    case "player2hat": if (int.TryParse(val, out int p2h)) sim.Player2Hat = p2h is < 0 or >= 250 ? null : (Tile)p2h; break;
                    case "player2skin": if (int.TryParse(val, out int p2s) && p2s is >= 0 and < 250) sim.Player2Skin = (Tile)p2s; break;
                    case "player2hair": if (int.TryParse(val, out int p2hr)) sim.Player2Hair = p2hr is < 0 or >= 250 ? null : (Tile)p2hr; break;
                    case "player2eyes": if (int.TryParse(val, out int p2e) && p2e is >= 0 and < 250) sim.Player2Eyes = (Tile)p2e; break;
                    case "player2accessory": if (int.TryParse(val, out int p2a)) sim.Player2Accessory = p2a is < 0 or >= 250 ? null : (Tile)p2a; break;
                    case "player2cape": if (int.TryParse(val, out int p2ca)) sim.Player2Cape = p2ca is < 0 or >= 250 ? null : (Tile)p2ca; break;
                    case "player3color": if (int.TryParse(val, out int p3c) && p3c is >= 0 and < 250) sim.Player3Color = (Tile)p3c; break;
                    case "player3hat": if (int.TryParse(val, out int p3h)) sim.Player3Hat = p3h is < 0 or >= 250 ? null : (Tile)p3h; break;
                    case "player3skin": if (int.TryParse(val, out int p3s) && p3s is >= 0 and < 250) sim.Player3Skin = (Tile)p3s; break;
                    case "player3hair": if (int.TryParse(val, out int p3hr)) sim.Player3Hair = p3hr is < 0 or >= 250 ? null : (Tile)p3hr; break;
                    case "player3eyes": if (int.TryParse(val, out int p3e) && p3e is >= 0 and < 250) sim.Player3Eyes = (Tile)p3e; break;
                    case "player3accessory": if (int.TryParse(val, out int p3a)) sim.Player3Accessory = p3a is < 0 or >= 250 ? null : (Tile)p3a; break;
                    case "player3cape": if (int.TryParse(val, out int p3ca)) sim.Player3Cape = p3ca is < 0 or >= 250 ? null : (Tile)p3ca; break;
                    case "player4color": if (int.TryParse(val, out int p4c) && p4c is >= 0 and < 250) sim.Player4Color = (Tile)p4c; break;
                    case "player4hat": if (int.TryParse(val, out int p4h)) sim.Player4Hat = p4h is < 0 or >= 250 ? null : (Tile)p4h; break;
                    case "player4skin": if (int.TryParse(val, out int p4s) && p4s is >= 0 and < 250) sim.Player4Skin = (Tile)p4s; break;
                    case "player4hair": if (int.TryParse(val, out int p4hr)) sim.Player4Hair = p4hr is < 0 or >= 250 ? null : (Tile)p4hr; break;
                    case "player4eyes": if (int.TryParse(val, out int p4e) && p4e is >= 0 and < 250) sim.Player4Eyes = (Tile)p4e; break;
                    case "player4accessory": if (int.TryParse(val, out int p4a)) sim.Player4Accessory = p4a is < 0 or >= 250 ? null : (Tile)p4a; break;
                    case "player4cape": if (int.TryParse(val, out int p4ca)) sim.Player4Cape = p4ca is < 0 or >= 250 ? null : (Tile)p4ca; break;
                    // Blank or corrupt saved names use the same default as a fresh world.
                    case "playername": sim.PlayerName = NetworkPlayerName.Normalize(val, "Telvatec"); break;
                    case "tinkerenabled": if (int.TryParse(val, out int tk)) sim.DiscoveryHelperEnabled = tk != 0; break;
                    case "compassenabled": if (int.TryParse(val, out int ce)) sim.CompassEnabled = ce != 0; break;
                    // The story stage is clamped into 0 to 5.
                    case "storystage": if (int.TryParse(val, out int ss)) sim.StoryStage = Math.Clamp(ss, 0, 5); break;
                    // Logboekregels worden als platte tekst bewaard.
                    case "diary": if (!string.IsNullOrEmpty(val)) sim.Diary.Add(val); break;
                    case "diaryentries": if (int.TryParse(val, out int de)) sim.DiaryEntries = Math.Max(0, de); break;
                    // Only the X line of each vehicle marks it alive; airX also records that the
                    // save had an airplane, which stops a new one being placed next to the player.
                    case "airx": if (float.TryParse(val, NumberStyles.Float, inv, out float ax)) { sim.AirplanePos.X = ax; sim.AirplaneAlive = true; sawAirplane = true; } break;
                    case "airy": if (float.TryParse(val, NumberStyles.Float, inv, out float ay)) sim.AirplanePos.Y = ay; break;
                    case "airz": if (float.TryParse(val, NumberStyles.Float, inv, out float az)) sim.AirplanePos.Z = az; break;
                    case "airyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float ayw)) sim.AirplaneYaw = ayw; break;
                    case "airflights": if (int.TryParse(val, out int afl)) sim.AirplaneFlights = afl; break;
                    case "airdist": if (float.TryParse(val, NumberStyles.Float, inv, out float adist)) sim.AirplaneDistance = adist; break;
                    case "airlandings": if (int.TryParse(val, out int alan)) sim.AirplaneLandings = alan; break;
                    case "boatx": if (float.TryParse(val, NumberStyles.Float, inv, out float bx2)) { sim.BoatPos.X = bx2; sim.BoatAlive = true; } break;
                    case "boaty": if (float.TryParse(val, NumberStyles.Float, inv, out float by2)) sim.BoatPos.Y = by2; break;
                    case "boatz": if (float.TryParse(val, NumberStyles.Float, inv, out float bz2)) sim.BoatPos.Z = bz2; break;
                    case "boatyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float byw)) sim.BoatYaw = byw; break;
                    // The boat kind is clamped into 0 to 4, the same range used for docked boats.
                    case "boatkind": if (int.TryParse(val, out int bkd)) sim.BoatKind = Math.Clamp(bkd, 0, 4); break;
                    case "boardedseaboats":
                        foreach (string part in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            if (long.TryParse(part, NumberStyles.Integer, inv, out long boardedKey))
                                sim.BoardedAmbientBoatKeys.Add(boardedKey);
                        break;
                    // The docked fleet is cleared only when a boatFleet line is present; entries
                    // that fail the five-field or finite checks are skipped.
                    case "boatfleet":
                        sim.DockedBoats.Clear();
                        foreach (string part in val.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] f = part.Split(',');
                            if (f.Length == 5 &&
                                float.TryParse(f[0], NumberStyles.Float, inv, out float dx) &&
                                float.TryParse(f[1], NumberStyles.Float, inv, out float dy) &&
                                float.TryParse(f[2], NumberStyles.Float, inv, out float dz) &&
                                float.TryParse(f[3], NumberStyles.Float, inv, out float dyw) &&
                                int.TryParse(f[4], out int dk) && float.IsFinite(dx) && float.IsFinite(dy) && float.IsFinite(dz) && float.IsFinite(dyw))
                                sim.DockedBoats.Add(new Simulation.DockedBoat { Pos = new(dx, dy, dz), Yaw = dyw, Kind = Math.Clamp(dk, 0, 4) });
                        }
                        break;
                    case "boattrips": if (int.TryParse(val, out int btr)) sim.BoatTrips = btr; break;
                    case "boatdist": if (float.TryParse(val, NumberStyles.Float, inv, out float bdst)) sim.BoatDistance = bdst; break;
                    case "traincustom": sim.HasBuildableTrain = val == "1"; break;
                    case "trainx": if (float.TryParse(val, NumberStyles.Float, inv, out float trx)) { sim.TrainCartPos.X = trx; sim.TrainCartAlive = true; } break;
                    case "trainy": if (float.TryParse(val, NumberStyles.Float, inv, out float tru)) sim.TrainCartPos.Y = tru; break;
                    case "trainz": if (float.TryParse(val, NumberStyles.Float, inv, out float trz)) sim.TrainCartPos.Z = trz; break;
                    case "trainyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float tryw)) sim.TrainCartYaw = tryw; break;
                    case "trainprog": if (float.TryParse(val, NumberStyles.Float, inv, out float trp)) sim.TrainCartProgress = trp; break;
                    case "traintrips": if (int.TryParse(val, out int trt)) sim.TrainTrips = trt; break;
                    case "helix": if (float.TryParse(val, NumberStyles.Float, inv, out float hlx)) { sim.HelicopterPos.X = hlx; sim.HelicopterAlive = true; } break;
                    case "heliy": if (float.TryParse(val, NumberStyles.Float, inv, out float hly)) sim.HelicopterPos.Y = hly; break;
                    case "heliz": if (float.TryParse(val, NumberStyles.Float, inv, out float hlz)) sim.HelicopterPos.Z = hlz; break;
                    case "heliyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float hlyw)) sim.HelicopterYaw = hlyw; break;
                    case "helitrips": if (int.TryParse(val, out int hltr)) sim.HelicopterTrips = hltr; break;
                    case "helidist": if (float.TryParse(val, NumberStyles.Float, inv, out float hldst)) sim.HelicopterDistance = hldst; break;
                    case "rocx": if (float.TryParse(val, NumberStyles.Float, inv, out float rkx)) { sim.RocketPos.X = rkx; sim.RocketAlive = true; } break;
                    case "rocy": if (float.TryParse(val, NumberStyles.Float, inv, out float rky)) sim.RocketPos.Y = rky; break;
                    case "rocz": if (float.TryParse(val, NumberStyles.Float, inv, out float rkz)) sim.RocketPos.Z = rkz; break;
                    case "rocyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float rkyw)) sim.RocketYaw = rkyw; break;
                    case "roctrips": if (int.TryParse(val, out int rktr)) sim.RocketTrips = rktr; break;
                    case "rocdist": if (float.TryParse(val, NumberStyles.Float, inv, out float rkdst)) sim.RocketDistance = rkdst; break;
                    case "balx": if (float.TryParse(val, NumberStyles.Float, inv, out float blx)) { sim.BalloonPos.X = blx; sim.BalloonAlive = true; } break;
                    case "baly": if (float.TryParse(val, NumberStyles.Float, inv, out float bly)) sim.BalloonPos.Y = bly; break;
                    case "balz": if (float.TryParse(val, NumberStyles.Float, inv, out float blz)) sim.BalloonPos.Z = blz; break;
                    case "balyaw": if (float.TryParse(val, NumberStyles.Float, inv, out float blyw)) sim.BalloonYaw = blyw; break;
                    case "baltrips": if (int.TryParse(val, out int bltr)) sim.BalloonTrips = bltr; break;
                    case "baldist": if (float.TryParse(val, NumberStyles.Float, inv, out float bldst)) sim.BalloonDistance = bldst; break;
                    case "butterflies": if (int.TryParse(val, out int btf)) sim.ButterfliesCaught = btf; break;
                    case "nightsslept": if (int.TryParse(val, out int ns)) sim.NightsSlept = ns; break;
                    case "saplings": if (int.TryParse(val, out int spl)) sim.SaplingsPlanted = spl; break;
                    case "growsap": sim.DeserializeGrowingSaplings(val); break;
                    case "growcrop": sim.DeserializeGrowingCrops(val); break;
                    case "armedbomb": sim.DeserializeArmedBombs(val); break;
                    case "fallingstars": if (int.TryParse(val, out int fs)) sim.FallingStarsCaught = fs; break;
                    case "bombs": if (int.TryParse(val, out int bo)) sim.BombExplosions = bo; break;
                    case "machinekicks": if (int.TryParse(val, out int mk)) sim.MachineKicks = mk; break;
                    case "sprintbest": if (int.TryParse(val, out int spb)) sim.SprintBest = Math.Max(0, spb); break;
                    case "sprintwins": if (int.TryParse(val, out int spw)) sim.SprintCompletions = Math.Max(0, spw); break;
                    case "simonwins": if (int.TryParse(val, out int smw)) sim.SimonRoundsWon = Math.Max(0, smw); break;
                    case "coopwins": if (int.TryParse(val, out int cow)) sim.CoopCompletions = Math.Max(0, cow); break;
                    case "leafbest": if (int.TryParse(val, out int lfb)) sim.LeafBest = Math.Max(0, lfb); break;
                    case "collectracebest": if (int.TryParse(val, out int crb)) sim.CollectRaceBest = Math.Max(0, crb); break;
                    // The settings are cleared again when the line appears. Configs below 64 are
                    // stored directly, while higher ones must decode as a circuit device, so 10 is
                    // kept as it is and 100 only when CircuitDevices.Decode accepts it. Negative
                    // configs are dropped.
                    case "machines":
                        sim.MachineSettings.Clear();
                        foreach (string part in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] pair = part.Split(':');
                            if (pair.Length == 2 && long.TryParse(pair[0], out long pos) &&
                                int.TryParse(pair[1], out int cfg) && cfg >= 0)
                            {
                                if (cfg < 64 || CircuitDevices.Decode(cfg, out _, out _, out _))
                                    sim.MachineSettings[pos] = cfg;
                            }
                        }
                        break;
                    // Each entry needs exactly three ':'-separated fields; valid ones go to
                    // RestoreCircuitDeviceProgress and bad ones are skipped.
                    case "deviceprogress":
                        foreach (string part in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] device = part.Split(':');
                            if (device.Length != 3 ||
                                !long.TryParse(device[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long pos) ||
                                !int.TryParse(device[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cfg) ||
                                !float.TryParse(device[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float progress))
                                continue;
                            sim.RestoreCircuitDeviceProgress(pos, cfg, progress);
                        }
                        break;
                    // A non-finite time is ignored, and a negative one becomes 0.
                    case "kingbesttime":
                        if (float.TryParse(val,
                            NumberStyles.Float, CultureInfo.InvariantCulture, out float kingTime) &&
                            float.IsFinite(kingTime))
                            sim.KingBestTime = Math.Max(0f, kingTime);
                        break;
                    case "leafwins": if (int.TryParse(val, out int lfw)) sim.LeafCompletions = Math.Max(0, lfw); break;
                    case "balloonbest": if (int.TryParse(val, out int bpb)) sim.BalloonPopBest = Math.Max(0, bpb); break;
                    case "balloonwins": if (int.TryParse(val, out int bpw)) sim.BalloonPopCompletions = Math.Max(0, bpw); break;
                    case "hopbest": if (int.TryParse(val, out int ghb)) sim.HopBest = Math.Max(0, ghb); break;
                    case "hopwins": if (int.TryParse(val, out int ghw)) sim.HopCompletions = Math.Max(0, ghw); break;
                    case "fireflybest": if (int.TryParse(val, out int fbb)) sim.FireflyBest = Math.Max(0, fbb); break;
                    case "fireflywins": if (int.TryParse(val, out int fbw)) sim.FireflyCompletions = Math.Max(0, fbw); break;
                    case "uniquetamed": foreach (string part in val.Split(',')) if (!string.IsNullOrEmpty(part)) sim.AddUniqueTamed(part); break;
                    case "achieved": foreach (string part in val.Split(',')) if (!string.IsNullOrEmpty(part)) sim.Achieved.Add(part); break;
                    // BestiaryDirty is set after the loop even when the value adds nothing.
                    case "encountered": foreach (string part in val.Split(',')) if (!string.IsNullOrEmpty(part)) sim.Encountered.Add(part); sim.BestiaryDirty = true; break;
                    case "fishcaught": if (int.TryParse(val, out int fc)) { sim.FishCaught = Math.Max(0, fc); } break;
                    case "photostaken": if (int.TryParse(val, out int pt)) sim.PhotosTaken = Math.Max(0, pt); break;
                    // Only ids listed in Simulation.Treasures are kept, so ids from another
                    // content set are dropped.
                    case "treasures":
                        foreach (string part in val.Split(','))
                        {
                            string tid = part;
                            if (Array.Exists(Simulation.Treasures, t => t.Id == tid)) sim.TreasuresCollected.Add(tid);
                        }
                        sim.CollectionDirty = true;
                        break;
                    case "treasurepickups": if (int.TryParse(val, out int tp)) sim.TreasurePickups = Math.Max(0, tp); break;
                    // The first field is the position; a chest line with a bad position is
                    // skipped. The item dictionary replaces any chest already stored at that
                    // packed position, and only positive counts are kept.
                    case "chest":
                        var cparts = val.Split('|');
                        if (cparts.Length < 1) break;
                        var cpos = cparts[0].Split(',');
                        if (cpos.Length != 3 || !int.TryParse(cpos[0], out int cx) ||
                            !int.TryParse(cpos[1], out int cy) || !int.TryParse(cpos[2], out int cz)) break;
                        long chestPos = Simulation.PackPos(cx, cy, cz);
                        var chestItems = new Dictionary<int, int>();
                        for (int i = 1; i < cparts.Length; i++)
                        {
                            string[] kv = cparts[i].Split(':');
                            if (kv.Length == 2 && int.TryParse(kv[0], out int id) && int.TryParse(kv[1], out int n)
                                && n > 0) chestItems[id] = n;
                        }
                        sim.ChestInventories[chestPos] = chestItems;
                        break;
                    // The section readers are tried in this order, and the first that returns true
                    // owns the line; whatever none of them claims goes to ReadNetworkFruitLine.
                    default:
                        // Lines owned by other save sections.
                        if (sim.ReadSpaceTravelLine(key, val) || sim.ReadPlanetaryLine(key, val) || sim.ReadCakeCarryLine(key, val) ||
                            sim.ReadNetworkCakeCarryLine(key, val) || sim.ReadFruitLogisticsLine(key, val) ||
                            sim.ReadWorldAttractionLine(key, val) ||
                            sim.ReadThemeParkRideLine(key, val) ||
                            sim.ReadWorldEditionLine(key, val))
                            break;
                        sim.ReadNetworkFruitLine(key, val);
                        break;
                }
            }
            // Called once after every line has been read.
            sim.FinishCityLandLoad();
            if (float.IsFinite(wpx) && float.IsFinite(wpy) && float.IsFinite(wpz))
                sim.Waypoint = new Vector3(wpx, wpy, wpz);
            // Optioneel schatkaartdoel
            if (float.IsFinite(tmx) && float.IsFinite(tmy) && float.IsFinite(tmz))
                sim.TreasureMapTarget = new Vector3(tmx, tmy, tmz);
            // A mini-game follow flag is dropped when no mini-game target exists after the load.
            if (sim.WaypointFollowMiniGameTarget && sim.MiniGameTarget == null)
                sim.WaypointFollowMiniGameTarget = false;
            // A saved album index that is out of range or already collected is replaced by the
            // nearest uncollected treasure. When none is left, -1 clears both the waypoint and the
            // flag.
            if (sim.WaypointFollowAlbumTreasure)
            {
                int restoredSceneTreasure = sim.WaypointFollowAlbumTreasureIndex;
                if (restoredSceneTreasure < 0 || restoredSceneTreasure >= Simulation.Treasures.Length ||
                    sim.TreasuresCollected.Contains(Simulation.Treasures[restoredSceneTreasure].Id))
                    restoredSceneTreasure = sim.NearestUncollectedTreasureIndex();
                sim.WaypointFollowAlbumTreasureIndex = restoredSceneTreasure;
                sim.Waypoint = restoredSceneTreasure < 0 ? null : sim.TreasureWorldPos(restoredSceneTreasure);
                if (restoredSceneTreasure < 0) sim.WaypointFollowAlbumTreasure = false;
            }
            // Een beschadigde save kan een ongeldige positie bevatten; dan blijft
            // de speler op de positie van voor het laden.
            Vector3 loadedPos = sim.Player.Position;
            // Each axis is checked, and one bad axis restores the whole start position.
            if (!float.IsFinite(loadedPos.X) || !float.IsFinite(loadedPos.Y) || !float.IsFinite(loadedPos.Z))
                sim.Player.Position = startPos;
            // Velocity is cleared so the player does not keep motion from before the load.
            sim.Player.Velocity = Vector3.Zero;
            sim.EnsureSafeParkedFlyingVehiclePlacements();
            // Renderers must not interpolate over a restore.
            sim.SyncVehiclePrevPositions();
            // Chunks around the final position are streamed before the portals, the upgrade step
            // and the entities, which all come after it.
            sim.World.Stream(sim.Player.Position.X, sim.Player.Position.Z);
            sim.RestoreMagicPortalPair(magicPortalA, magicPortalB);
            sim.UpgradeExistingWorld();
            // Entity restore runs only when the save has the marker; a rejected set throws
            // InvalidDataException, which the outer catch turns into a failed load.
            if (entitiesSaved)
            {
                sim.PersistentAnimalIds.Clear();
                foreach (int id in persistentAnimalIds) sim.PersistentAnimalIds.Add(id);
                // Restore before any automatic refill.
                if (!sim.RestoreEntityStates(entities))
                    throw new InvalidDataException("De opgeslagen figuren zijn ongeldig.");
            }
            // All three slots are copied, zeros included, before animals are ensured near the
            // player.
            for (int i = 0; i < 3; i++) sim.HeadlineGuideAnimalIds[i] = headlineAnimalIds[i];
            sim.EnsureHeadlineAnimalsNear(sim.Player.Position);
            sim.EnsureWaterWildlifeNear(sim.Player.Position);
            sim.RestoreFigureCollectionSave(figureCollection);
            if (magicCollection != null) sim.RestoreFigureEncounterSave(magicCollection);
            if (personalCollection != null) sim.RestoreFigurePersonalSave(personalCollection);
            sim.RestoreFigureCollectionBonus(figureBonus);
            if (figureSeries != null) sim.RestoreFigureSeriesBonusSave(figureSeries);
            // A series index not defined in FigureSeries leaves the current selection unchanged.
            if (Enum.IsDefined((FigureSeries)figureSeriesIndex))
                sim.SelectFigureSeries((FigureSeries)figureSeriesIndex);
            sim.RestoreFigureHuntSave(figureHunt);
            // World figures are ensured between restoring the hunt and restoring its selection.
            sim.EnsureWorldFiguresNear(sim.Player.Position);
            sim.RestoreFigureHuntSelection(figureHuntTarget);
            if (activeQuests != null) sim.TryRestoreActiveQuestState(activeQuests);
            // The quest waypoint takes the restored quest target, and the flag is dropped when no
            // target exists.
            if (sim.WaypointFollowQuestTarget)
            {
                if (sim.QuestTarget is Vector3 target) sim.Waypoint = target;
                else sim.WaypointFollowQuestTarget = false;
            }
            // A save without an airplane gets one on dry ground next to the
            // player, unless the world has a custom landscape.
            if (!sawAirplane && !sim.World.CustomLandscape)
            {
                // The candidate spot is eight blocks along +X from the player, with the plane
                // centred on the block above ground height and facing yaw π. When
                // PlaceAirplaneOnSafeGround returns false, the earlier position and yaw are put
                // back. The message is set whenever the spot is in bounds.
                int px0 = (int)sim.Player.Position.X + 8;
                int pz0 = (int)sim.Player.Position.Z;
                if (sim.World.InBounds(px0, 0, pz0))
                {
                    Vector3 previousPos = sim.AirplanePos; float previousYaw = sim.AirplaneYaw;
                    int ground = sim.World.GroundHeight(px0, pz0);
                    sim.AirplanePos = new Vector3(px0 + 0.5f, ground + 0.5f, pz0 + 0.5f);
                    sim.AirplaneYaw = MathF.PI;
                    sim.AirplaneAlive = true;
                    if (!sim.PlaceAirplaneOnSafeGround(second: false))
                    { sim.AirplanePos = previousPos; sim.AirplaneYaw = previousYaw; }
                    sim.LastCraft = "✈️ Je vliegtuig staat op een droge startplek. Zoek het op de kaart en stap in met X!";
                }
            }
            // A player saved in a vehicle right at the boat is restored aboard.
            bool recoverAsBoat = invehicle &&
                Vector3.DistanceSquared(sim.Player.Position, sim.BoatPos) < 1.0f;
            // Circuit devices are refreshed before boat and ground placement, which checks whether
            // devices occupy the space under the player.
            sim.RequestCircuitRefresh(); sim.UpdateCircuitDevices(0f);
            sim.RestoreBoatDeckStanding(sim.Player);
            sim.RefreshBoatWaterAnchors();
            // The boat ride comes back when the save said so, or when the player was in a vehicle
            // within 1 unit of the boat, as long as the boat exists and stands on a water surface.
            bool restoreBoat = (savedBoating || recoverAsBoat) && sim.BoatAlive &&
                sim.TryBoatWaterSurface(sim.BoatPos, out _);
            if (restoreBoat)
            {
                // Boarding puts the player on the boat's position, clears flying and swimming, and
                // aims the camera along the boat.
                sim.InBoat = true;
                sim.Player.Position = sim.BoatPos;
                sim.Player.Velocity = Vector3.Zero;
                sim.Player.Flying = false;
                sim.Player.Swimming = false;
                sim.CockpitView = false;
                sim.Camera.Yaw = sim.BoatYaw;
                sim.Camera.Pitch = -0.18f;
            }
            // Na het laden zwemt de speler in water, of staat hij op de grond.
            else if (!sim.Player.Flying)
            {
                // Not flying and not aboard: the player either swims or is snapped down to the
                // ground.
                Vector3 safePosition = sim.Player.Position;
                int safeWX = (int)MathF.Floor(safePosition.X), safeWZ = (int)MathF.Floor(safePosition.Z);
                sim.Player.Swimming = Player.TryWaterSurface(sim.World, safePosition, out _);
                if (sim.Player.Swimming) sim.Player.OnGround = false;
                else if (!sim.RestoreBoatDeckStanding(sim.Player) && sim.World.InBounds(safeWX, 0, safeWZ) &&
                    !sim.World.IntersectsCircuitDevices(
                        safePosition - new Vector3(0.3f, 0.08f, 0.3f),
                        safePosition + new Vector3(0.3f, -0.001f, 0.3f),
                        long.MinValue))
                {
                    // The player is snapped only when standing more than 1.5 above positive ground
                    // height; with ground 20 a Y of 25 becomes 20.05, while a Y of 21 stays. The
                    // step is skipped when a boat deck holds the player or a circuit device sits
                    // in the 0.6 by 0.6 box just below the feet.
                    int ground = sim.World.GroundHeight(safeWX, safeWZ);
                    if (ground > 0 && safePosition.Y > ground + 1.5f)
                        sim.Player.Position = new Vector3(safePosition.X, ground + 0.05f, safePosition.Z);
                }
            }
            // A saved crouch is restored as a pose only.
            if (playerCrouching && !restoreBoat && !sim.Player.Flying)
                sim.Player.TryRestoreCrouchedPose(sim.World, sim.Player.Position);
            // Runs when the save recorded any vehicle, including when the boat ride was restored.
            if (invehicle) sim.ParkAirborneVehiclesNear(sim.Player.Position);
            sim.FinishSpaceTravelLoad();
            // The recent list is rebuilt from inventory ids below 20 with a positive count. Each
            // one is inserted at the front, so the order is the reverse of dictionary enumeration,
            // and the list is cut to 6.
            sim.Recent.Clear();
            foreach (var kv in sim.Inventory)
                if (kv.Key < 20 && kv.Value > 0 && !sim.Recent.Contains(kv.Key)) sim.Recent.Insert(0, kv.Key);
            if (sim.Recent.Count > 6) sim.Recent.RemoveRange(6, sim.Recent.Count - 6);
            // Only the last 12 diary entries are kept, so the oldest are dropped.
            if (sim.Diary.Count > 12) sim.Diary.RemoveRange(0, sim.Diary.Count - 12);
            // A second circuit refresh runs after the player, boat and vehicles have their final
            // positions.
            sim.RequestCircuitRefresh(); sim.UpdateCircuitDevices(0f);
            sim.FinishFruitLogisticsLoad();
            sim.RecoverSavedFruitAnchors();
            sim.EnsureFruitStarterWorld();
            sim.EnsureWorldAttractions();
            // With finish false, FinishWorldEditionLoad and FinishAfterEditionLoad are left to the
            // caller; LoadFreshSimulationSteps runs its own steps and then FinishAfterEditionLoad.
            if (!finish) return true;
            sim.FinishWorldEditionLoad();
            FinishAfterEditionLoad(sim);
            return true;
        }
        catch (Exception ex) { sim.CancelFruitLogisticsLoad(); error = ex.GetType().Name + ": " + ex.Message; return false; }
    }

    /// <summary>
    /// ReadPath is the file actually read, possibly the .bak, and Length is the size TryLoadCore
    /// compares to decide whether the header is still current. A null field means missing or
    /// invalid, except that a missing edition reads as Classic and a missing layout as 1.
    /// </summary>
    public readonly record struct SaveHeader(string? ReadPath, long Length, int? Seed, int? Height, WorldEdition? Edition, int? Layout);

    // Lightweight listing helper: reads seed, height, edition and layout lines
    // without building a simulation.
    public static SaveHeader PeekHeader(string path, bool pathIsUsable = false)
    {
        // pathIsUsable skips resolution and verification for callers that have already checked the
        // path.
        string? readPath = pathIsUsable ? path : ResolveReadableSavePath(path);
        // A missing file gives length 0 and every value null, which makes TryLoadCore fall back to
        // its own checks.
        if (string.IsNullOrWhiteSpace(readPath) || !File.Exists(readPath)) return new(readPath, 0L, null, null, null, null);
        int? seed = null, height = null;
        // Classic and layout 1 are the defaults for saves that have no such lines.
        WorldEdition? edition = WorldEdition.Classic;
        bool sawEdition = false, invalidEdition = false;
        int layout = 1;
        bool sawLayout = false, invalidLayout = false;
        long length = 0;
        try
        {
            // The length is taken before the scan, and TryLoadCore uses it later to detect a file
            // that changed.
            length = new FileInfo(readPath).Length;
            foreach (string rawLine in File.ReadLines(readPath))
            {
                // Seed and height are searched only until both are found, and only the first valid
                // value of each counts; heights outside 16 to 512 are skipped.
                if (seed == null || height == null)
                {
                    ReadOnlySpan<char> line = rawLine.Trim();
                    if (seed == null && line.StartsWith("seed=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(line["seed=".Length..], out int value))
                        seed = value;
                    if (height == null && line.StartsWith("worldHeight=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(line["worldHeight=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int saved) &&
                        saved is >= 16 and <= 512)
                        height = saved;
                }
                // Edition and layout keys are checked across the whole file, so a duplicate
                // anywhere can still mark the header invalid.
                int split = rawLine.IndexOf('=');
                if (split < 0) continue;
                ReadOnlySpan<char> key = rawLine.AsSpan(0, split).Trim();
                if (key.Equals("worldEdition", StringComparison.OrdinalIgnoreCase))
                {
                    // A second worldEdition line, or one that does not parse, marks the edition
                    // invalid even when an earlier line was valid.
                    if (!sawEdition && WorldEditions.TryParse(rawLine[(split + 1)..], out WorldEdition parsed)) edition = parsed;
                    else invalidEdition = true;
                    sawEdition = true;
                }
                else if (key.Equals("partsLayoutVersion", StringComparison.OrdinalIgnoreCase))
                {
                    // Duplicates, non-digit values and layouts that BrickCityPlan.IsValidLayout
                    // rejects all mark the layout invalid.
                    if (sawLayout || !int.TryParse(rawLine.AsSpan(split + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedLayout) || !BrickCityPlan.IsValidLayout(parsedLayout)) invalidLayout = true;
                    else { layout = parsedLayout; sawLayout = true; }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { invalidEdition = true; invalidLayout = true; }
        // Invalid edition or layout become null here, which TryLoadCore treats as a mismatch and
        // refuses.
        return new(readPath, length, seed, height, invalidEdition ? null : edition, invalidLayout ? null : (int?)layout);
    }
}
