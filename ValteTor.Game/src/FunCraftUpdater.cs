/*
 * Checks a JSON manifest for a newer FunCraft version, downloads the named executable into a
 * staging folder under size and SHA-256 limits, and hands installation to a PowerShell helper that
 * swaps the file and restarts the game. The steps are meant to run in order: CheckAsync, then
 * DownloadAsync, then StartInstallAndRestartAsync. Each later step depends on the manifest,
 * candidate path and staging directory fields left by the earlier one, and one semaphore lets only
 * one step run at a time. Check and download report failures through published snapshots instead
 * of throwing, and the UI reads these through Snapshot. The helper reads a plan file and
 * coordinates with this process and with the restarted game through named wait handles.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Game;

/// <summary>Checks for and atomically installs one hash-verified, same-origin FunCraft executable.</summary>
public sealed class FunCraftUpdater : IDisposable
{
    /// <summary>
    /// Normalized at construction, so missing build or revision parts compare as zero against
    /// manifest versions.
    /// </summary>
    private readonly Version _currentVersion;
    private readonly string _executablePath;
    private readonly Uri _manifestUri;
    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    /// <summary>
    /// True only when the caller opted in and the manifest URI is loopback; it allows plain HTTP to
    /// loopback and skips the process-path check.
    /// </summary>
    private readonly bool _testTransport;
    /// <summary>
    /// Computed once in the constructor and used only to set CanAct in published snapshots;
    /// download and install call InstallUnavailableReason again instead of relying on this cached
    /// value.
    /// </summary>
    private readonly string _installReason;
    /// <summary>
    /// A count of one with zero-timeout waits means a second concurrent call does not queue: check
    /// and download return silently, and install throws.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Linked into every operation's token, so Dispose cancels whatever check, download or install
    /// wait is in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced as a whole object by Publish and read with Volatile, so UI threads see either the
    /// old snapshot or the new one.
    /// </summary>
    private FunCraftUpdateSnapshot _snapshot;
    /// <summary>
    /// Null until a check finds a newer version with a valid hash and URL; DownloadAsync refuses to
    /// run without it.
    /// </summary>
    private UpdateManifest? _manifest;
    private string _availableVersion = "";
    /// <summary>
    /// Set only while a downloaded file exists; DeleteCandidate clears it.
    /// </summary>
    private string? _candidatePath;
    private string? _stagingDirectory;
    private bool _disposed;

    /// <summary>
    /// 200 MiB, which is 209,715,200 bytes, checked against both the declared Content-Length and
    /// the bytes actually received.
    /// </summary>
    public const long MaximumDownloadBytes = 200L * 1024 * 1024;
    public static readonly Uri DefaultManifestUri = new("https://funcraft.example/version.json");
    /// <summary>
    /// Lock-free read of the latest state for UI polling.
    /// </summary>
    public FunCraftUpdateSnapshot Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>
    /// When no HttpClient is supplied, the updater creates and later disposes its own client with
    /// automatic redirects turned off and a 10-minute timeout; a supplied client keeps its own
    /// settings and is not disposed here.
    /// </summary>
    public FunCraftUpdater(
        Version currentVersion,
        string executablePath,
        Uri? manifestUri = null,
        HttpClient? httpClient = null,
        bool allowLoopbackForTests = false)
    {
        _currentVersion = Normalize(currentVersion ?? throw new ArgumentNullException(nameof(currentVersion)));
        _executablePath = Path.GetFullPath(executablePath ?? throw new ArgumentNullException(nameof(executablePath)));
        _manifestUri = manifestUri ?? DefaultManifestUri;
        // A non-loopback manifest keeps test transport off even if the flag is passed.
        _testTransport = allowLoopbackForTests && _manifestUri.IsAbsoluteUri && _manifestUri.IsLoopback;
        _ownsClient = httpClient is null;
        _client = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        // Must be assigned before the first Publish, because Publish reads _installReason to
        // decide CanAct.
        _installReason = InstallUnavailableReason();
        Publish(FunCraftUpdatePhase.Idle, "Klik op Zoek updates om te controleren.");
    }

    /// <summary>Saves durable world data before an installer is allowed to replace the executable.</summary>
    public static bool TryStartAfterSave(
        Func<string> saveFailure,
        Action install,
        out string error)
    {
        error = "";
        try
        {
            // An empty or null return means the save succeeded; any other text is treated as the
            // failure message and install is skipped.
            string failure = saveFailure();
            if (!string.IsNullOrEmpty(failure))
            {
                error = failure;
                return false;
            }
            install();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from either the save or the install delegate become the error text
            // instead of propagating.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Fetches and validates the manifest and publishes Current, Available or Error; only the
    /// Available outcome leaves _manifest set.
    /// </summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        // If the token is already cancelled, WaitAsync throws here, before the try, so that
        // cancellation reaches the caller instead of becoming an Error snapshot.
        if (!await _operation.WaitAsync(0, cancelled.Token).ConfigureAwait(false)) return;
        try
        {
            // Earlier results are cleared first, so a failed check cannot leave an old manifest or
            // candidate usable by DownloadAsync.
            _manifest = null;
            _availableVersion = "";
            DeleteCandidate();
            Publish(FunCraftUpdatePhase.Checking, "Updates zoeken...");
            ValidateUri(_manifestUri, sameOrigin: false);
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancelled.Token);
            // The 30-second limit covers the request, headers and body read, and is separate from
            // the client's own timeout.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using HttpResponseMessage response = await SendAsync(_manifestUri, timeout.Token).ConfigureAwait(false);
            // A declared length over 64 KiB is rejected early; the loop below also counts bytes,
            // because the header can be absent or wrong.
            if (response.Content.Headers.ContentLength is > 64 * 1024)
            {
                throw new InvalidDataException("Updatemanifest is te groot.");
            }
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using MemoryStream bytes = new();
            byte[] buffer = new byte[8192];
            int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                if (bytes.Length + read > 64 * 1024) throw new InvalidDataException("Updatemanifest is te groot.");
                bytes.Write(buffer, 0, read);
            }
            using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
            JsonElement root = document.RootElement;
            // A missing "version" property throws KeyNotFoundException from GetProperty, which
            // ends in the Error phase like every other parse failure.
            if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? parsedVersion))
            {
                throw new InvalidDataException("Ongeldige updateversie.");
            }
            Version availableVersion = Normalize(parsedVersion);
            _availableVersion = availableVersion.ToString();
            // An equal or older version ends the check with _manifest still null.
            if (availableVersion <= _currentVersion)
            {
                Publish(FunCraftUpdatePhase.Current, "Je hebt de nieuwste versie.");
                return;
            }
            var sha256 = root.GetProperty("sha256").GetString();
            // The hash must be exactly 64 hex digits; it is lowercased below so later ordinal
            // comparisons match the lowercase hex computed from the file.
            if (sha256 is null || sha256.Length != 64 || !Array.TrueForAll(sha256.ToCharArray(), Uri.IsHexDigit))
            {
                throw new InvalidDataException("Update mist een geldige SHA256-controle.");
            }
            // "url" takes precedence; "downloadUrl" is read only when "url" is absent, and if
            // neither exists GetProperty throws.
            var hasNewDownload = root.TryGetProperty("url", out JsonElement newDownload);
            var urlText = (hasNewDownload ? newDownload : root.GetProperty("downloadUrl")).GetString();
            if (!Uri.TryCreate(urlText, UriKind.Absolute, out Uri? url)) throw new InvalidDataException("Ongeldig downloadadres.");
            // The download URL must share scheme, host and port with the manifest URI.
            ValidateUri(url, sameOrigin: true);
            _manifest = new UpdateManifest(availableVersion, url, sha256.ToLowerInvariant());
            Publish(FunCraftUpdatePhase.Available, "Versie " + availableVersion + " is beschikbaar.");
        }
        catch (Exception ex)
        {
            Publish(FunCraftUpdatePhase.Error, "Controleren is niet gelukt: " + Friendly(ex));
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Streams the manifest's file to disk while hashing it, then checks length, SHA-256 and
    /// PE/version metadata before publishing Ready at 100 percent; any failure deletes the
    /// candidate file.
    /// </summary>
    public async Task DownloadAsync(CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        if (!await _operation.WaitAsync(0, cancelled.Token).ConfigureAwait(false)) return;
        try
        {
            // Throws into the catch below, so calling download before a successful check yields an
            // Error snapshot, not an exception.
            UpdateManifest manifest = _manifest ?? throw new InvalidOperationException("Zoek eerst updates.");
            DeleteCandidate();
            Publish(FunCraftUpdatePhase.Downloading, "Update downloaden...");
            // When install is possible, staging goes next to the executable, because the helper
            // script rejects a candidate outside the target's directory; otherwise the temp folder
            // is used so the download can still be verified.
            string parent = InstallUnavailableReason().Length == 0
                ? Path.GetDirectoryName(_executablePath)!
                : Path.GetTempPath();
            // A fresh GUID folder per download, combined with FileMode.CreateNew below, means an
            // existing file is never written into.
            _stagingDirectory = Path.Combine(parent, ".funcraft-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_stagingDirectory);
            _candidatePath = Path.Combine(_stagingDirectory, "FunCraft.new.exe");
            using HttpResponseMessage response = await SendAsync(manifest.Url, cancelled.Token).ConfigureAwait(false);
            long? length = response.Content.Headers.ContentLength;
            // A null length passes this check; the running count in the loop still enforces the
            // limit.
            if (length > MaximumDownloadBytes) throw new InvalidDataException("Update is groter dan 200 MB.");
            using Stream input = await response.Content.ReadAsStreamAsync(cancelled.Token).ConfigureAwait(false);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            byte[] buffer = new byte[64 * 1024];
            await using (var output = new FileStream(
                _candidatePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                buffer.Length,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, cancelled.Token).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // The limit is checked before the chunk is hashed or written, so at most one
                    // extra buffer beyond the limit is read.
                    if (received > MaximumDownloadBytes) throw new InvalidDataException("Update is groter dan 200 MB.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancelled.Token).ConfigureAwait(false);
                    // Clamped to 99 so only the verified Ready state shows 100; for example, 50
                    // MiB of a 200 MiB download gives 25. With no length the percent stays 0.
                    int percent = length is > 0 ? (int)Math.Min(99, received * 100 / length.Value) : 0;
                    Publish(FunCraftUpdatePhase.Downloading, "Update downloaden...", percent);
                }
            }
            // A body shorter or longer than the declared Content-Length is rejected even if the
            // server closed the stream normally.
            if (length is not null && received != length.Value) throw new InvalidDataException("Download is onvolledig.");
            string actualHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actualHash, manifest.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("SHA256 van de download klopt niet.");
            }
            // The file version must equal the manifest version, so a correctly hashed but
            // mislabelled build is still refused.
            ValidateExecutable(_candidatePath, manifest.Version);
            Publish(FunCraftUpdatePhase.Ready, "Update gecontroleerd. Klaar om te installeren en opnieuw te starten.", 100);
        }
        catch (Exception ex)
        {
            // Only the file is removed; the staging directory stays in place.
            DeleteCandidate();
            Publish(FunCraftUpdatePhase.Error, "Downloaden is niet gelukt: " + Friendly(ex));
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Re-verifies the downloaded candidate, writes a plan file and script into the staging
    /// directory, and starts a hidden PowerShell helper. It returns after the helper signals that
    /// its checks passed and it is waiting for this process to exit. The restart itself happens in
    /// the helper, not here.
    /// </summary>
    public async Task StartInstallAndRestartAsync(
        string[] restartArgs,
        string workingDirectory,
        string dataDirectory,
        CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        // Unlike check and download, a busy semaphore here throws so the caller learns the install
        // did not start.
        if (!await _operation.WaitAsync(0, cancelled.Token).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Er loopt nog een updateactie.");
        }
        try
        {
            // Runs on a worker thread because the hashing, PE parsing and wait-handle polling
            // below are blocking.
            await Task.Run(() =>
            {
                // Requires the Ready phase, so any check or download started after the last
                // successful download prevents install.
                if (Snapshot.Phase != FunCraftUpdatePhase.Ready || _manifest is null || _candidatePath is null)
                {
                    throw new InvalidOperationException("Download en controleer de update eerst.");
                }
                string reason = InstallUnavailableReason();
                if (reason.Length > 0) throw new InvalidOperationException(reason);
                ValidateExecutable(_candidatePath, _manifest.Version);
                // The candidate is hashed again because the file could have changed on disk since
                // the download was verified.
                if (FileHash(_candidatePath) != _manifest.Sha256)
                    throw new InvalidDataException("Het updatebestand is gewijzigd.");
                using Process original = Process.GetCurrentProcess();
                // Passed to the plan with a "Local\" prefix; the script strips those six
                // characters with Substring(6) before handing the name to the restarted game.
                var eventName = "FunCraftUpdate." + Guid.NewGuid().ToString("N");
                var helperReadyName = @"Local\FunCraftUpdate.Helper." + Guid.NewGuid().ToString("N");
                // Created before the helper starts, because the script opens it with OpenExisting
                // and fails if it does not exist yet.
                using var helperReady = new EventWaitHandle(false, EventResetMode.ManualReset, helperReadyName);
                // Drops null entries and any existing ready-event argument, because the script
                // appends its own and the restarted game should receive only that one.
                string[] scalarRestartArgs = Array.FindAll(
                    restartArgs ?? Array.Empty<string>(),
                    arg => arg is not null && !arg.StartsWith(
                        "--update-ready-event=",
                        StringComparison.OrdinalIgnoreCase));
                // ExpectedTargetHash records the current executable's hash so the helper can
                // refuse to act if the file changes before or after this process exits; BackupPath
                // must be the target plus ".bak" or the script rejects the plan.
                var plan = new
                {
                    TargetPath = _executablePath,
                    CandidatePath = _candidatePath,
                    BackupPath = _executablePath + ".bak",
                    ExpectedTargetHash = FileHash(_executablePath),
                    CandidateHash = _manifest.Sha256,
                    AvailableVersion = _manifest.Version.ToString(),
                    OriginalProcessId = original.Id,
                    OriginalStartTicks = original.StartTime.ToUniversalTime().Ticks,
                    WorkingDirectory = Path.GetFullPath(workingDirectory),
                    DataDirectory = Path.GetFullPath(dataDirectory),
                    RestartArguments = scalarRestartArgs,
                    ReadyEventName = @"Local\" + eventName,
                    ReadyTimeoutSeconds = 90,
                    HelperReadyEventName = helperReadyName,
                    LogPath = Path.Combine(_stagingDirectory!, "install-result.txt"),
                };
                if (!Directory.Exists(plan.WorkingDirectory))
                    throw new DirectoryNotFoundException("De startmap bestaat niet.");
                string planPath = Path.Combine(_stagingDirectory!, "install-plan.json");
                string script = Path.Combine(_stagingDirectory!, "install-update.ps1");
                // Both files are written as UTF-8 without a byte-order mark.
                File.WriteAllText(planPath, JsonSerializer.Serialize(plan), new UTF8Encoding(false));
                File.WriteAllText(script, InstallScript, new UTF8Encoding(false));
                // Launches Windows PowerShell from the system folder by full path instead of
                // searching PATH.
                var start = new ProcessStartInfo
                {
                    FileName = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "WindowsPowerShell",
                        "v1.0",
                        "powershell.exe"),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // ArgumentList passes each value as a separate argument, so paths with spaces need
                // no manual quoting.
                foreach (string argument in new[]
                {
                    "-NoProfile",
                    "-NonInteractive",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-File",
                    script,
                    "-PlanPath",
                    planPath,
                })
                {
                    start.ArgumentList.Add(argument);
                }
                using Process helper = Process.Start(start) ?? throw new InvalidOperationException("Installatieproces start niet.");
                bool signaled = false;
                try
                {
                    var wait = Stopwatch.StartNew();
                    // Polls in 100 ms slices for up to 15 seconds so that cancellation and an
                    // early helper exit are noticed quickly.
                    while (wait.Elapsed < TimeSpan.FromSeconds(15))
                    {
                        cancelled.Token.ThrowIfCancellationRequested();
                        if (helperReady.WaitOne(TimeSpan.FromMilliseconds(100)))
                        {
                            // A helper that signals and then exits has already failed after its
                            // checks, so this counts as a failed start.
                            if (helper.HasExited) throw new InvalidOperationException("Het installatieproces stopte te vroeg.");
                            signaled = true;
                            break;
                        }
                        if (helper.HasExited) throw new InvalidOperationException("Het installatieproces kon niet veilig starten.");
                    }
                    if (!signaled) throw new TimeoutException("Het installatieproces bevestigde niet dat het klaarstaat.");
                    Publish(
                        FunCraftUpdatePhase.Restarting,
                        "Je wereld is opgeslagen. FunCraft wordt opnieuw gestart.",
                        100);
                }
                finally
                {
                    // A helper that never confirmed within the wait is killed with its process
                    // tree, so no unconfirmed installer is left running.
                    if (!signaled && !helper.HasExited)
                    {
                        helper.Kill(entireProcessTree: true);
                        helper.WaitForExit(10_000);
                    }
                }
            }, cancelled.Token).ConfigureAwait(false);
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>
    /// Sends a no-cache GET and returns the response after headers arrive; on any failed check the
    /// response is disposed before the exception is rethrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Uri uri, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        HttpResponseMessage response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token).ConfigureAwait(false);
        try
        {
            int status = (int)response.StatusCode;
            // Any 3xx status is refused outright, which matters because the updater's own client
            // does not follow redirects.
            if (status is >= 300 and < 400)
                throw new InvalidDataException("Omleidingen zijn niet toegestaan bij updates.");
            response.EnsureSuccessStatusCode();
            // Checks the URI recorded on the response's request, so a supplied client that did
            // follow a redirect still has to end up at the manifest's origin.
            Uri final = response.RequestMessage?.RequestUri ?? uri;
            ValidateUri(final, sameOrigin: true);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    private void ValidateUri(Uri uri, bool sameOrigin)
    {
        // Rejects relative URIs, embedded user info and fragments; plain HTTP is accepted only for
        // loopback addresses in test transport mode.
        if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
            || (uri.Scheme != Uri.UriSchemeHttps && (!_testTransport || !uri.IsLoopback || uri.Scheme != Uri.UriSchemeHttp)))
        {
            throw new InvalidDataException("Updates vereisen een veilig HTTPS-adres.");
        }
        // Host comparison uses IdnHost, ignoring case, so internationalized host names compare in
        // their ASCII form.
        if (sameOrigin && (uri.Scheme != _manifestUri.Scheme
            || !string.Equals(uri.IdnHost, _manifestUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            || uri.Port != _manifestUri.Port))
        {
            throw new InvalidDataException("Downloadadres heeft een andere herkomst.");
        }
    }

    /// <summary>
    /// Returns an empty string when install can proceed and Dutch user-facing text otherwise; every
    /// exception, such as an unreadable executable, collapses into one generic reason.
    /// </summary>
    private string InstallUnavailableReason()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return "Installeren kan alleen in de Windows-versie van FunCraft.";
            if (!string.Equals(Path.GetFileName(_executablePath), "FunCraft.exe", StringComparison.OrdinalIgnoreCase))
                return "Start de echte FunCraft.exe om updates te installeren.";
            // Outside test transport, the configured path must be the running process's own
            // executable.
            if (!_testTransport && !string.Equals(_executablePath, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                return "Start de echte FunCraft.exe; een ontwikkelhost kan zichzelf niet vervangen.";
            // The executable on disk must carry the same normalized version the updater was
            // constructed with.
            ValidateExecutable(_executablePath, _currentVersion);
            return "";
        }
        catch (Exception)
        {
            return "De huidige FunCraft.exe heeft geen geldige versie of is niet beschikbaar.";
        }
    }

    /// <summary>
    /// Requires a PE image with at least one section that is marked executable, is not a DLL and
    /// uses the GUI or console subsystem, then compares the file's version resource with the
    /// normalized version.
    /// </summary>
    internal static void ValidateExecutable(string path, Version version)
    {
        using var input = File.OpenRead(path);
        using var pe = new PEReader(input);
        PEHeaders headers = pe.PEHeaders;
        if (headers.PEHeader is null || headers.SectionHeaders.Length == 0
            || (headers.CoffHeader.Characteristics & Characteristics.ExecutableImage) == 0
            || (headers.CoffHeader.Characteristics & Characteristics.Dll) != 0
            || headers.PEHeader.Subsystem is not (Subsystem.WindowsGui or Subsystem.WindowsCui))
        {
            throw new InvalidDataException("De update is geen uitvoerbare Windows-app.");
        }
        // The four numeric parts are compared, and the FileVersion string must also be non-blank,
        // so a file without a version resource does not pass as 0.0.0.0.
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        var actual = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (string.IsNullOrWhiteSpace(info.FileVersion) || actual != Normalize(version))
        {
            throw new InvalidDataException("Bestandsversie komt niet overeen met de updateversie.");
        }
    }

    /// <summary>
    /// Lowercase hex, so results compare ordinally with manifest hashes and with the script's
    /// Hash-File output.
    /// </summary>
    internal static string FileHash(string path)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>
    /// Cancellations and timeouts get one shared message; other exceptions show their own message.
    /// </summary>
    private static string Friendly(Exception ex) =>
        ex is OperationCanceledException ? "De actie is geannuleerd of duurde te lang." : ex.Message;

    private void Publish(FunCraftUpdatePhase phase, string status, int progress = 0)
    {
        string reason = _installReason;
        // Actions are offered only in the Available or Ready phases and only when the executable
        // was installable at construction.
        bool canAct = reason.Length == 0
            && (phase == FunCraftUpdatePhase.Available || phase == FunCraftUpdatePhase.Ready);
        Volatile.Write(ref _snapshot, new FunCraftUpdateSnapshot(
            phase,
            _currentVersion.ToString(),
            _availableVersion,
            status,
            progress,
            canAct,
            reason));
    }

    /// <summary>
    /// An IOException during deletion is ignored so cleanup cannot hide the error being reported;
    /// the path is cleared either way.
    /// </summary>
    private void DeleteCandidate()
    {
        if (_candidatePath is not null)
        {
            try { File.Delete(_candidatePath); }
            catch (IOException) { }
        }
        _candidatePath = null;
    }

    /// <summary>
    /// Helper script: it validates the plan paths, re-hashes target and candidate, and checks the
    /// candidate's headers and version before setting the helper-ready event. It then waits up to
    /// 120 s for the original process, checks everything again and swaps the files with
    /// File.Replace. It starts the game with FUNCRAFT_DATA_DIR set and waits ReadyTimeoutSeconds
    /// for the game's ready event. Quote-Arg doubles the backslashes before a quote or the end, so
    /// C:\dir\ becomes "C:\dir\\". On failure after the swap it restores the backup and relaunches
    /// the old build, then writes the outcome to LogPath.
    /// </summary>
    internal const string InstallScript = """
param([Parameter(Mandatory=$true)][string]$PlanPath)
$ErrorActionPreference = 'Stop'
$plan = $null; $replaced = $false; $child = $null; $ready = $null; $helperReady = $null
function Hash-File([string]$path) {
    $stream = [IO.File]::OpenRead($path); $hash = [Security.Cryptography.SHA256]::Create()
    try { return [BitConverter]::ToString($hash.ComputeHash($stream)).Replace('-','').ToLowerInvariant() }
    finally { $stream.Dispose(); $hash.Dispose() }
}
function Quote-Arg([string]$value) {
    $text = [Text.StringBuilder]::new(); [void]$text.Append([char]34); $slashes = 0
    foreach ($ch in $value.ToCharArray()) {
        if ($ch -eq [char]92) { $slashes++; continue }
        if ($ch -eq [char]34) { [void]$text.Append([char]92, $slashes * 2 + 1); [void]$text.Append($ch) }
        else { [void]$text.Append([char]92, $slashes); [void]$text.Append($ch) }
        $slashes = 0
    }
    [void]$text.Append([char]92, $slashes * 2); [void]$text.Append([char]34)
    return $text.ToString()
}
function Launch-Game([string[]]$arguments) {
    $start = [Diagnostics.ProcessStartInfo]::new([string]$plan.TargetPath)
    $start.UseShellExecute = $false; $start.WorkingDirectory = [string]$plan.WorkingDirectory
    $start.Arguments = (@($arguments | ForEach-Object { Quote-Arg $_ }) -join ' ')
    $start.EnvironmentVariables['FUNCRAFT_DATA_DIR'] = [string]$plan.DataDirectory
    return [Diagnostics.Process]::Start($start)
}
function Verify-Candidate {
    $stream = [IO.File]::OpenRead([string]$plan.CandidatePath); $reader = [IO.BinaryReader]::new($stream)
    try {
        if ($reader.ReadUInt16() -ne 0x5a4d) { throw 'Update mist een EXE-header.' }
        $stream.Position = 0x3c; $offset = $reader.ReadInt32()
        if ($offset -lt 64 -or $offset -gt $stream.Length - 24) { throw 'Ongeldige EXE-header.' }
        $stream.Position = $offset
        if ($reader.ReadUInt32() -ne 0x4550) { throw 'Update mist een PE-header.' }
        $stream.Position = $offset + 22; $flags = $reader.ReadUInt16()
        if (($flags -band 2) -eq 0 -or ($flags -band 0x2000) -ne 0) { throw 'Update is geen EXE.' }
    } finally { $reader.Dispose() }
    $v = [Diagnostics.FileVersionInfo]::GetVersionInfo([string]$plan.CandidatePath)
    $actual = [version]::new($v.FileMajorPart, $v.FileMinorPart, $v.FileBuildPart, $v.FilePrivatePart)
    if ($actual -ne [version]$plan.AvailableVersion) { throw 'Updateversie wijkt af.' }
}
function Original-IsRunning {
    $original = $null
    try {
        $original = [Diagnostics.Process]::GetProcessById([int]$plan.OriginalProcessId)
        return (-not $original.HasExited -and $original.StartTime.ToUniversalTime().Ticks -eq [long]$plan.OriginalStartTicks)
    } catch [ArgumentException] { return $false }
    catch { return $true }
    finally { if ($null -ne $original) { $original.Dispose() } }
}
try {
    $plan = Get-Content -LiteralPath $PlanPath -Raw | ConvertFrom-Json
    $target = [IO.Path]::GetFullPath([string]$plan.TargetPath)
    $candidate = [IO.Path]::GetFullPath([string]$plan.CandidatePath)
    $parent = [IO.Path]::GetDirectoryName($target) + [IO.Path]::DirectorySeparatorChar
    if ([IO.Path]::GetFileName($target) -ine 'FunCraft.exe' -or $candidate -eq $target -or
        -not $candidate.StartsWith($parent, [StringComparison]::OrdinalIgnoreCase) -or
        [IO.Path]::GetFullPath([string]$plan.BackupPath) -ine ($target + '.bak')) { throw 'Onveilig installatiepad.' }
    if ((Hash-File $target) -ne $plan.ExpectedTargetHash) { throw 'De huidige FunCraft.exe is gewijzigd.' }
    if ((Hash-File $candidate) -ne $plan.CandidateHash) { throw 'Het updatebestand is gewijzigd.' }
    Verify-Candidate
    $helperReady = [Threading.EventWaitHandle]::OpenExisting([string]$plan.HelperReadyEventName)
    [void]$helperReady.Set()
    $original = $null
    try { $original = [Diagnostics.Process]::GetProcessById([int]$plan.OriginalProcessId) } catch [ArgumentException] { }
    if ($null -ne $original) {
        try {
            if ($original.StartTime.ToUniversalTime().Ticks -eq [long]$plan.OriginalStartTicks -and
                -not $original.WaitForExit(120000)) { throw 'FunCraft is nog niet afgesloten.' }
        } finally { $original.Dispose() }
    }
    if ((Hash-File $target) -ne $plan.ExpectedTargetHash) { throw 'De huidige FunCraft.exe is gewijzigd.' }
    if ((Hash-File $candidate) -ne $plan.CandidateHash) { throw 'Het updatebestand is gewijzigd.' }
    Verify-Candidate
    $ready = [Threading.EventWaitHandle]::new($false, [Threading.EventResetMode]::ManualReset, [string]$plan.ReadyEventName)
    [void]$ready.Reset()
    [IO.File]::Replace($candidate, $target, [string]$plan.BackupPath, $true); $replaced = $true
    $restartArguments = @($plan.RestartArguments) + ('--update-ready-event=' + ([string]$plan.ReadyEventName).Substring(6))
    $child = Launch-Game $restartArguments
    $clock = [Diagnostics.Stopwatch]::StartNew(); $confirmed = $false
    while ($clock.Elapsed.TotalSeconds -lt [int]$plan.ReadyTimeoutSeconds) {
        if ($ready.WaitOne(200)) { $confirmed = $true; break }
        if ($child.HasExited) { throw 'De nieuwe versie stopte tijdens het starten.' }
    }
    if (-not $confirmed) { throw 'De nieuwe versie bevestigde geen getekend scherm.' }
    [IO.File]::WriteAllText([string]$plan.LogPath, 'updated=' + $plan.AvailableVersion)
} catch {
    $failure = $_.Exception.Message
    try {
        if ($null -ne $child -and -not $child.HasExited) { $child.Kill(); [void]$child.WaitForExit(10000) }
        if ($replaced) {
            if ((Hash-File ([string]$plan.BackupPath)) -ne $plan.ExpectedTargetHash -or
                (Hash-File ([string]$plan.TargetPath)) -ne $plan.CandidateHash) { throw 'Rollbackbestand is gewijzigd.' }
            [IO.File]::Replace([string]$plan.BackupPath, [string]$plan.TargetPath, $candidate + '.failed', $true)
            $old = Launch-Game @($plan.RestartArguments); $old.Dispose()
            $failure = 'rollback=' + $failure
        }
        elseif ($null -ne $plan -and -not (Original-IsRunning) -and
            (Hash-File ([string]$plan.TargetPath)) -eq $plan.ExpectedTargetHash) {
            $old = Launch-Game @($plan.RestartArguments); $old.Dispose()
            $failure = 'old-restarted=' + $failure
        }
    } catch { $failure += '; herstel=' + $_.Exception.Message }
    $log = if ($null -ne $plan -and $plan.LogPath) { [string]$plan.LogPath } else { $PlanPath + '.error' }
    [IO.File]::WriteAllText($log, $failure)
    exit 1
} finally {
    if ($null -ne $helperReady) { $helperReady.Dispose() }
    if ($null -ne $ready) { $ready.Dispose() }
    if ($null -ne $child) { $child.Dispose() }
}
""";
    /// <summary>
    /// Repeated calls do nothing after the first; the token cancellation reaches in-progress
    /// operations through their linked sources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        // An HttpClient supplied by the caller stays the caller's to dispose.
        if (_ownsClient) _client.Dispose();
    }

    /// <summary>
    /// Holds the normalized version, the origin-checked download URI and the lowercase hash from
    /// one successful check.
    /// </summary>
    private sealed record UpdateManifest(Version Version, Uri Url, string Sha256);
}
