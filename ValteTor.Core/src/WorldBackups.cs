/*
 * Creates, lists, prunes and restores world backups, each a ZIP beside the live save holding
 * exactly world.save and metadata.json. TryCreate writes a temporary save, hashes it, zips it
 * under a staging name, re-validates that archive and only then moves it to its final name before
 * pruning. List and TryRestore accept only names that ParseName recognises, then run
 * ValidateArchive, which checks the name, the metadata, the SHA-256 and the save's own checksum
 * lines against each other. TryRestore extracts and fully loads a candidate simulation, makes a
 * BeforeRestore backup of the current world, and only then replaces the live file. All public
 * operations run under one shared lock.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteTor.Core;

/// <summary>
/// Stored as a byte; ReasonToken maps each reason to the name token that ParseName reads back, and
/// metadata must repeat the same value.
/// </summary>
public enum WorldBackupReason : byte { Automatic = 0, Manual = 1, BeforeRestore = 2, SessionStart = 3,
    /// <summary>
    /// These aliases share the values above, so Timer and Ordinary produce "auto" names and Session
    /// and AppStart produce "session" names.
    /// </summary>
    Timer = Automatic, Ordinary = Automatic, Session = SessionStart, AppStart = SessionStart }
/// <summary>
/// IsValid stays false and ValidationError holds the message when an archive fails validation;
/// SizeBytes is the ZIP file's length, not the save's.
/// </summary>
public sealed class WorldBackupInfo { public string Id { get; set; } = ""; public DateTimeOffset CreatedUtc { get; set; } public long SizeBytes { get; set; } public int Seed { get; set; } public int WorldHeight { get; set; } public WorldBackupReason Reason { get; set; } public bool IsValid { get; set; } public string? ValidationError { get; set; } }

/// <summary>
/// Safe world backups: every backup is a custom ZIP with one verified save and a
/// checksum. Restore validates, migrates and only then atomically replaces the
/// live save, keeping a pre-restore safety copy.
/// </summary>
public static class WorldBackups
{
    /// <summary>
    /// Applies to Automatic backups only; Prune keeps this many of them, counting the newest first.
    /// </summary>
    public const int AutomaticRetention = 48;
    /// <summary>
    /// Shared by every non-automatic reason (Manual, BeforeRestore and SessionStart), so these all
    /// compete for the same twelve places.
    /// </summary>
    public const int SafetyRetention = 12;
    public const int AutomaticIntervalMinutes = 15;
    /// <summary>
    /// 512 MiB, or 536,870,912 bytes; bounds the raw save, the declared metadata size and the bytes
    /// extracted during restore.
    /// </summary>
    private const long MaxSaveBytes = 512L * 1024 * 1024; // hard cap against zip bombs
    /// <summary>
    /// Seven fractional digits give thirteen digits after the T, which the stamp group in OwnedName
    /// requires.
    /// </summary>
    private const string StampFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";
    /// <summary>
    /// Serialises every operation in this process. C# locks are re-entrant, so TryRestore can call
    /// TryCreate while it already holds this lock.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The folder sits beside the save and is named after its full path, for example
    /// "saves/world.sav" becomes "&lt;full path&gt;/saves/world.sav.backups".
    /// </summary>
    public static string DirectoryPath(string savePath)
        => Path.GetFullPath(savePath) + ".backups";

    /// <summary>Lists correctly owned backups, newest first.</summary>
    public static IReadOnlyList<WorldBackupInfo> List(string savePath, out string? error)
    {
        // A missing folder returns an empty list with a null error. Any failure outside the
        // per-file check returns an empty list and sets error.
        lock (Gate)
        {
            error = null;
            try
            {
                var directory = DirectoryPath(savePath);
                if (!Directory.Exists(directory))
                    return Array.Empty<WorldBackupInfo>();
                // Rejects a folder that is a reparse point before any file inside it is opened.
                RejectLink(directory);
                var result = new List<WorldBackupInfo>();
                foreach (var file in Directory.EnumerateFiles(directory, "world-*.zip", SearchOption.TopDirectoryOnly))
                {
                    // Files that match the wildcard but not the strict name pattern are skipped
                    // silently. Files whose names parse but whose contents fail are still
                    // returned, marked invalid.
                    var info = ParseName(Path.GetFileName(file));
                    if (info == null) continue;
                    try
                    {
                        info.SizeBytes = new FileInfo(file).Length;
                        ValidateArchive(file, info);
                        info.IsValid = true;
                    }
                    catch (Exception ex) { info.ValidationError = FriendlyError(ex); }
                    result.Add(info);
                }
                return Sort(result).ToArray();
            }
            catch (Exception ex) { error = FriendlyError(ex); return Array.Empty<WorldBackupInfo>(); }
        }
    }

    /// <summary>
    /// createdUtc lets the caller fix the stamp; otherwise the current UTC time is used. Errors are
    /// returned as messages and not thrown.
    /// </summary>
    public static bool TryCreate(Simulation simulation, string savePath, WorldBackupReason reason, out WorldBackupInfo? backup, out string? error, DateTimeOffset? createdUtc = null)
    {
        lock (Gate)
        {
            backup = null; error = null;
            string? snapshot = null, stage = null;
            try
            {
                if (simulation == null) throw new ArgumentNullException(nameof(simulation));
                // A LAN client holds no authoritative world, so only a host or a single-player
                // session can be backed up.
                if (simulation.LanClientActive) throw new InvalidOperationException("Alleen de host bewaart de multiplayerwereld.");
                // Casting any byte other than 0 to 3 to the enum fails here before ReasonToken
                // would throw.
                if (!Enum.IsDefined(typeof(WorldBackupReason), reason)) throw new ArgumentOutOfRangeException(nameof(reason));
                // Keeps to the same 16–512 range that ParseName accepts, so the generated id
                // always parses back at the ParseName call below.
                if (simulation.World.Height < 16 || simulation.World.Height > 512)
                    throw new InvalidDataException("Deze wereldhoogte wordt niet ondersteund.");

                var directory = DirectoryPath(savePath);
                Directory.CreateDirectory(directory);
                RejectLink(directory);
                var timestamp = (createdUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
                // The name has the shape world-<stamp>-<seed>-<height>-<token>-<32 hex>.zip, for
                // example seed -5, height 128 and Manual give "…--5-128-manual-…". The random GUID
                // keeps two backups made in the same tick apart.
                var id = $"world-{timestamp.ToString(StampFormat, CultureInfo.InvariantCulture)}-{simulation.World.Seed.ToString(CultureInfo.InvariantCulture)}-{simulation.World.Height}-{ReasonToken(reason)}-{Guid.NewGuid():N}.zip";
                var final = ConfinedPath(directory, id);
                // The temporary names start with ".snapshot-", so the "world-*.zip" patterns in
                // List and Prune never pick them up.
                snapshot = Path.Combine(directory, ".snapshot-" + Guid.NewGuid().ToString("N") + ".save");
                stage = Path.Combine(directory, ".snapshot-" + Guid.NewGuid().ToString("N") + ".zip.tmp");

                // The world is saved through the normal save path to a temporary file, so the
                // archive holds exactly what a regular save would write.
                if (!SaveGame.TrySave(simulation, snapshot, out var snapshotError))
                    throw new IOException(snapshotError ?? "De wereld kon niet worden opgeslagen.");
                var length = new FileInfo(snapshot).Length;
                if (length <= 0 || length > MaxSaveBytes)
                    throw new InvalidDataException("De wereldbackup is te groot of leeg.");
                if (!SaveGame.HasUsableSave(snapshot))
                    throw new InvalidDataException("De opgeslagen wereld is niet compleet.");
                string hash;
                // This hex digest becomes SaveSha256 and is checked again by HashBounded whenever
                // the archive is validated.
                using (var stream = File.OpenRead(snapshot)) hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                var metadata = new Metadata
                {
                    FormatVersion = 1,
                    Id = id,
                    CreatedUtc = timestamp,
                    Reason = reason,
                    Seed = simulation.World.Seed,
                    WorldHeight = simulation.World.Height,
                    SaveBytes = length,
                    SaveSha256 = hash,
                };
                // CreateNew fails if the staging file already exists and does not overwrite it.
                using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // leaveOpen is true so that disposing the archive writes the central directory
                    // into output while output stays open for the durable flush below.
                    using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    {
                        using (var entry = zip.CreateEntry("world.save", CompressionLevel.Optimal).Open())
                        using (var saved = File.OpenRead(snapshot))
                            saved.CopyTo(entry);
                        using (var entry = zip.CreateEntry("metadata.json", CompressionLevel.Optimal).Open())
                            JsonSerializer.Serialize(entry, metadata);
                    }
                    // Flush(true) forces the completed ZIP to disk before it is validated and
                    // moved into place.
                    output.Flush(true);
                }

                var info = ParseName(id)!;
                // The staged file gets the same checks that List and TryRestore use, so a broken
                // archive never appears under a world-*.zip name.
                ValidateArchive(stage, info);
                // File.Move without overwrite; the GUID in the id makes a clash with an existing
                // backup unlikely.
                File.Move(stage, final);
                info.SizeBytes = new FileInfo(final).Length;
                info.IsValid = true;
                backup = info;
                // Runs only after the new backup is in place. The new id is protected so that
                // pruning cannot delete it, even if its timestamp is older than the kept ones.
                Prune(directory, id);
                return true;
            }
            catch (Exception ex) { error = FriendlyError(ex); return false; }
            finally { DeleteStage(snapshot); DeleteStage(stage); }
        }
    }

    /// <summary>
    /// Loads a backup into a new simulation and atomically replaces the live save.
    /// A safety backup of the previously saved world is created first.
    /// </summary>
    public static bool TryRestore(Simulation currentSimulation, string savePath, string backupId, int viewChunks, out Simulation? restored, out WorldBackupInfo? beforeRestore, out string? error)
    {
        // Errors are returned as messages. restored is set only after the live file has been
        // replaced.
        lock (Gate)
        {
            restored = null; beforeRestore = null; error = null;
            string? tempSave = null;
            try
            {
                if (currentSimulation == null) throw new ArgumentNullException(nameof(currentSimulation));
                // Stricter than TryCreate: restoring is also refused while hosting.
                if (currentSimulation.LanClientActive || currentSimulation.LanHostActive)
                    throw new InvalidOperationException("Stop eerst multiplayer voordat je een wereldbackup terugzet.");

                var directory = DirectoryPath(savePath);
                RejectLink(directory);
                // The id must satisfy the same name rules as created backups, which also stops
                // path separators and stray names before any file access.
                var expected = ParseName(backupId) ?? throw new InvalidDataException("Ongeldige backupnaam.");
                // If the backup folder does not exist, RejectLink above has already thrown,
                // because File.GetAttributes fails on a missing path.
                var archivePath = ConfinedPath(directory, backupId);
                var live = Path.GetFullPath(savePath);
                var parent = Path.GetDirectoryName(live)!;
                Directory.CreateDirectory(parent);
                if (File.Exists(live)) RejectLink(live);
                // The extracted save is written beside the live file, so the later File.Replace or
                // File.Move stays within one directory.
                tempSave = Path.Combine(parent, ".restore-" + Guid.NewGuid().ToString("N") + ".save");

                // The archive stays open with FileShare.Read from validation to extraction, and
                // the link check runs on the file that was actually opened.
                using (var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    RejectLink(archivePath);
                    using var archive = new ZipArchive(file, ZipArchiveMode.Read, true);
                    // ValidateArchive guarantees that a world.save entry exists, which is why
                    // GetEntry is dereferenced without a check.
                    ValidateArchive(archive, expected);
                    using var entry = archive.GetEntry("world.save")!.Open();
                    using var output = new FileStream(tempSave, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    // The extracted stream is limited separately from the entry's declared length;
                    // anything over MaxSaveBytes stops the copy.
                    CopyBounded(entry, output, MaxSaveBytes);
                    output.Flush(true);
                }
                // The save's own seed must match the seed in the backup name, on top of the checks
                // ValidateArchive has already made.
                if (!SaveGame.HasUsableSave(tempSave) || SaveGame.PeekSeed(tempSave) != expected.Seed)
                    throw new InvalidDataException("De wereldbackup is beschadigd of heeft een andere seed.");
                // The edition and the parts layout come from the save and not from the current
                // world, so a backup made under another edition restores with its own settings.
                var restoredEdition = SaveGame.PeekWorldEdition(tempSave)
                    ?? throw new InvalidDataException("De wereldeditie in deze backup is onbekend of beschadigd.");
                var restoredPartsLayout = SaveGame.PeekPartsLayoutVersion(tempSave)
                    ?? throw new InvalidDataException("De stadsindeling in deze backup is onbekend of beschadigd.");

                // Load and fully validate before touching current files or state.
                var candidate = new Simulation(expected.Seed, expected.WorldHeight, Math.Clamp(viewChunks, 1, 40), edition: restoredEdition,
                    partsLayoutVersion: restoredPartsLayout)
                {
                    FigureVisitorIdentity = currentSimulation.FigureVisitorIdentity,
                };
                // The candidate is loaded in full before anything current is touched. On failure
                // the live save and the running simulation stay as they were.
                if (!SaveGame.TryLoad(candidate, tempSave!, out var loadError))
                    throw new InvalidDataException(loadError ?? "De wereldbackup kon niet worden geladen.");

                // This re-enters the lock and writes a BeforeRestore backup of the current
                // simulation. If that fails, the restore stops before the live file is replaced.
                if (!TryCreate(currentSimulation, savePath, WorldBackupReason.BeforeRestore, out beforeRestore, out var safetyError))
                    throw new IOException("De veiligheidsbackup kon niet worden gemaakt: " + safetyError);

                // destinationBackupFileName is null, so File.Replace keeps no copy of the file it
                // replaces; the BeforeRestore archive is the recovery path.
                if (File.Exists(live)) File.Replace(tempSave!, live, destinationBackupFileName: null);
                else File.Move(tempSave!, live);
                restored = candidate;
                return true;
            }
            catch (Exception ex) { error = FriendlyError(ex); return false; }
            finally { DeleteStage(tempSave); }
        }
    }

    /// <summary>
    /// Newest first; entries with the same timestamp are ordered by id in descending ordinal order,
    /// which keeps the order stable.
    /// </summary>
    private static IEnumerable<WorldBackupInfo> Sort(IEnumerable<WorldBackupInfo> entries)
        => entries.OrderByDescending(x => x.CreatedUtc).ThenByDescending(x => x.Id, StringComparer.Ordinal);

    /// <summary>
    /// Automatic backups and all other backups are pruned as two separate groups. Any exception
    /// stops pruning silently, which can leave more files than the retention allows.
    /// </summary>
    private static void Prune(string directory, string protectedId)
    {
        try
        {
            var entries = Directory.EnumerateFiles(directory, "world-*.zip")
                .Select(file => ParseName(Path.GetFileName(file)))
                .Where(info => info != null)
                .Cast<WorldBackupInfo>()
                .ToArray();
            foreach (var automatic in new[] { true, false })
            {
                var retention = automatic ? AutomaticRetention : SafetyRetention;
                // Reads as (Reason == Automatic) == automatic, which selects one group per pass.
                // The protected id sorts first, then the newest, and Skip drops the first
                // retention entries, so 50 automatic backups lose their 2 oldest.
                foreach (var old in entries.Where(x => x.Reason == WorldBackupReason.Automatic == automatic)
                    .OrderByDescending(x => x.Id == protectedId)
                    .ThenByDescending(x => x.CreatedUtc)
                    .ThenByDescending(x => x.Id, StringComparer.Ordinal)
                    .ToArray()
                    .Skip(retention))
                {
                    // Each deletion goes through the name and directory confinement and the link
                    // check again.
                    var path = ConfinedPath(directory, old.Id);
                    RejectLink(path);
                    File.Delete(path);
                }
            }
        }
        catch { /* pruning must never fail after a valid backup */ }
    }

    /// <summary>
    /// The stamp uses 8+13 digits, the seed is an optional minus plus up to ten digits, the height
    /// up to four digits, the reason one of four tokens, and the ending 32 lowercase hex digits.
    /// </summary>
    private static readonly Regex OwnedName = new("^world-(?<stamp>\\d{8}T\\d{13}Z)-(?<seed>-?\\d{1,10})-(?<height>\\d{1,4})-(?<reason>auto|manual|before|session)-[a-f0-9]{32}\\.zip$", RegexOptions.CultureInvariant);

    private static WorldBackupInfo? ParseName(string? id)
    {
        // Names of 160 characters or more are refused, as are names with a directory part, which
        // GetFileName would strip. The longest name the pattern allows is 89 characters.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 160 || Path.GetFileName(id) != id) return null;
        var match = OwnedName.Match(id);
        // The regex admits ten-digit seeds such as 9999999999; int.TryParse rejects those that
        // overflow. The height must also fall in 16–512.
        if (!match.Success || !DateTimeOffset.TryParseExact(match.Groups["stamp"].Value, StampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created) ||
            !int.TryParse(match.Groups["seed"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed) ||
            !int.TryParse(match.Groups["height"].Value, out var height) || height < 16 || height > 512) return null;
        // The regex admits only four tokens, so the default branch here means "session".
        var reason = match.Groups["reason"].Value switch { "auto" => WorldBackupReason.Automatic, "manual" => WorldBackupReason.Manual, "before" => WorldBackupReason.BeforeRestore, _ => WorldBackupReason.SessionStart };
        return new WorldBackupInfo { Id = id, CreatedUtc = created, Seed = seed, WorldHeight = height, Reason = reason };
    }

    private static string ReasonToken(WorldBackupReason reason) => reason switch
    {
        WorldBackupReason.Automatic => "auto",
        WorldBackupReason.Manual => "manual",
        WorldBackupReason.BeforeRestore => "before",
        WorldBackupReason.SessionStart => "session",
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };

    /// <summary>
    /// Checks the name first and then checks that the resolved full path's parent is the backup
    /// folder, compared case-insensitively.
    /// </summary>
    private static string ConfinedPath(string directory, string id)
    {
        if (ParseName(id) == null) throw new InvalidDataException("Ongeldige backupnaam.");
        var path = Path.GetFullPath(Path.Combine(directory, id));
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("De backup staat buiten de backupmap.");
        return path;
    }

    /// <summary>
    /// Files and folders marked as reparse points, such as symbolic links or junctions, are
    /// refused. A missing path throws from GetAttributes.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Een gekoppelde backupmap of backupbestand wordt niet gebruikt.");
    }

    /// <summary>
    /// Checks for a link on the path, then opens it read-only and delegates to the archive
    /// overload.
    /// </summary>
    private static void ValidateArchive(string path, WorldBackupInfo info)
    {
        RejectLink(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(file, ZipArchiveMode.Read, true);
        ValidateArchive(archive, info);
    }

    private static void ValidateArchive(ZipArchive archive, WorldBackupInfo info)
    {
        // The archive must contain exactly two entries with these exact full names, so extra or
        // nested files fail.
        if (archive.Entries.Count != 2 || archive.Entries.Count(x => x.FullName == "metadata.json") != 1 || archive.Entries.Count(x => x.FullName == "world.save") != 1)
            throw new InvalidDataException("De backup heeft geen geldig wereldformaat.");
        var metadataEntry = archive.GetEntry("metadata.json")!;
        // The declared length is checked first, and CopyBounded then enforces the same 8192-byte
        // limit on the bytes actually decompressed.
        if (metadataEntry.Length <= 0 || metadataEntry.Length > 8192) throw new InvalidDataException("De backupgegevens zijn beschadigd.");
        Metadata? metadata;
        using (var reader = metadataEntry.Open())
        using (var buffer = new MemoryStream())
        {
            CopyBounded(reader, buffer, 8192);
            buffer.Position = 0;
            metadata = JsonSerializer.Deserialize<Metadata>(buffer);
        }
        var saveEntry = archive.GetEntry("world.save")!;
        // Every metadata field must agree with what was parsed from the file name, and the
        // declared save size must equal the entry's length. DateTimeOffset equality compares the
        // UTC instant.
        if (metadata == null || metadata.FormatVersion != 1 || metadata.Id != info.Id || metadata.CreatedUtc != info.CreatedUtc ||
            metadata.Reason != info.Reason || metadata.Seed != info.Seed || metadata.WorldHeight != info.WorldHeight ||
            metadata.SaveBytes <= 0 || metadata.SaveBytes > MaxSaveBytes || saveEntry.Length != metadata.SaveBytes ||
            metadata.SaveSha256?.Length != 64)
            throw new InvalidDataException("De backupgegevens horen niet bij deze wereld.");
        using (var stream = saveEntry.Open())
        {
            // HashBounded also requires exactly SaveBytes decompressed bytes; the hex comparison
            // ignores case.
            if (!string.Equals(HashBounded(stream, metadata.SaveBytes), metadata.SaveSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("De inhoud van deze backup is beschadigd.");
        }
        // A valid checksum is necessary but not sufficient: its seed and player
        // fields must describe the backup before it is shown or restored.
        using var checkedStream = saveEntry.Open();
        // The entry is opened again because the hash pass read the first stream to its end.
        ValidateSaveChecksum(checkedStream, info.Seed, info.WorldHeight);
    }

    /// <summary>
    /// Reproduces the subset of the save checksum we can verify without
    /// generating terrain: exact key set, seed, and finite player position.
    /// </summary>
    private static void ValidateSaveChecksum(Stream stream, int expectedSeed, int expectedHeight)
    {
        // Invalid UTF-8 makes reading throw instead of substituting characters.
        using var reader = new StreamReader(stream, StrictUtf8, false, 4096, leaveOpen: true);
        using var checksum = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        bool first = true, checksumSeen = false, heightSeen = false;
        string? expectedChecksum = null;
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.Trim();
            // The check uses the trimmed line, so an indented checksum line counts. The checksum
            // line itself is not hashed.
            if (trimmed.StartsWith("checksum=", StringComparison.OrdinalIgnoreCase))
            {
                if (checksumSeen) throw new InvalidDataException("De backup heeft meerdere controlecodes.");
                checksumSeen = true;
                expectedChecksum = trimmed[9..].Trim();
                continue;
            }
            // Only blank lines may follow the checksum line.
            if (checksumSeen)
            {
                if (trimmed.Length != 0) throw new InvalidDataException("De backup heeft onverwachte inhoud na de controlecode.");
                continue;
            }
            // Each untrimmed line before the checksum is hashed, joined by a single \n with no
            // trailing newline, so "saveVersion=4" and "seed=7" hash as "saveVersion=4\nseed=7".
            // ReadLine strips CR and LF, so both line endings give the same digest.
            if (!first) checksum.AppendData("\n"u8);
            first = false;
            checksum.AppendData(StrictUtf8.GetBytes(line));

            int equal = trimmed.IndexOf('=');
            // Lines without '=' or starting with '=' are still hashed but not interpreted; unknown
            // keys are allowed too.
            if (equal <= 0) continue;
            var key = trimmed[..equal].Trim();
            var value = trimmed[(equal + 1)..].Trim();
            if (key.Equals("saveVersion", StringComparison.OrdinalIgnoreCase))
            {
                // Recorded under the key "version"; a duplicate line or any value other than "4"
                // fails.
                if (!keys.Add("version") || value != "4") throw new InvalidDataException("De backupversie wordt niet ondersteund.");
            }
            else if (key.Equals("seed", StringComparison.OrdinalIgnoreCase))
            {
                if (!keys.Add("seed") || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed != expectedSeed)
                    throw new InvalidDataException("De wereldseed in deze backup is ongeldig.");
            }
            else if (key.Equals("worldHeight", StringComparison.OrdinalIgnoreCase))
            {
                // Tracked with its own flag rather than in keys, so it does not count towards the
                // required five keys.
                if (heightSeen || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed != expectedHeight)
                    throw new InvalidDataException("De wereldhoogte in deze backup is ongeldig.");
                heightSeen = true;
            }
            else if (key.Equals("posX", StringComparison.OrdinalIgnoreCase) || key.Equals("posY", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("posZ", StringComparison.OrdinalIgnoreCase))
            {
                // Keys are compared case-insensitively, so "posx" and "posX" count as duplicates.
                // NaN and infinity are refused.
                if (!keys.Add(key) || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !float.IsFinite(parsed))
                    throw new InvalidDataException("De spelerpositie in deze backup is ongeldig.");
            }
        }
        // The five keys are version, seed, posX, posY and posZ. The recomputed hash of the
        // preceding lines must equal the 64-hex checksum, ignoring case.
        if (keys.Count != 5 || !checksumSeen || expectedChecksum?.Length != 64 ||
            !string.Equals(expectedChecksum, Convert.ToHexString(checksum.GetHashAndReset()), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("De wereldbackup is onvolledig of heeft een ongeldige controlecode.");
    }

    /// <summary>
    /// Encodes without a BOM and throws on invalid bytes. It also re-encodes each line for hashing,
    /// so the hashed bytes match the decoded text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// The JSON shape of metadata.json. Reason is written with the serializer's default enum
    /// handling, and each field is compared against the parsed file name.
    /// </summary>
    private sealed class Metadata
    {
        public int FormatVersion { get; set; }
        public string? Id { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public WorldBackupReason Reason { get; set; }
        public int Seed { get; set; }
        public int WorldHeight { get; set; }
        public long SaveBytes { get; set; }
        public string? SaveSha256 { get; set; }
    }

    /// <summary>
    /// The total is checked before each write, so a stream of exactly maximum bytes passes and the
    /// chunk that crosses the limit is never written.
    /// </summary>
    private static void CopyBounded(Stream source, Stream destination, long maximum)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > maximum) throw new InvalidDataException("De uitgepakte wereldbackup is te groot.");
            destination.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Fails both when the stream runs past expectedBytes or the global cap and when it ends short,
    /// so the digest always covers exactly expectedBytes.
    /// </summary>
    private static string HashBounded(Stream source, long expectedBytes)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > expectedBytes || total > MaxSaveBytes) throw new InvalidDataException("De uitgepakte backup is groter dan de backupgegevens vermelden.");
            hash.AppendData(buffer.AsSpan(0, read));
        }
        if (total != expectedBytes) throw new InvalidDataException("De wereldbackup is niet compleet.");
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Removes the path and its .tmp and .bak siblings. Errors are ignored, so cleanup never hides
    /// the operation's own result.
    /// </summary>
    private static void DeleteStage(string? path)
    {
        if (path == null) return;
        foreach (var file in new[] { path, path + ".tmp", path + ".bak" })
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch { /* best-effort cleanup */ }
        }
    }

    /// <summary>
    /// Access-denied errors get a fixed message, other IOExceptions get a prefix, and all remaining
    /// messages, including validation messages, pass through unchanged.
    /// </summary>
    private static string FriendlyError(Exception ex)
        => ex is UnauthorizedAccessException ? "Geen schrijfrechten voor de wereldbackup."
            : ex is IOException && ex is not InvalidDataException ? "De wereldbackup kon niet worden gelezen of opgeslagen: " + ex.Message
            : ex.Message;
}
