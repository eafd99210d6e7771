/*
 * Schedules world backups for the interactive session and turns menu requests into backup or
 * restore actions. Tick is called with elapsed time: the first eligible call takes a session
 * backup, and later calls count down to timer backups. ProcessRequests handles a confirmed restore
 * before any manual backup. A restore needs two RequestRestore calls, and Refresh, Select,
 * failures and leaving pause page 7 clear that confirmation. Both paths share the countdown, the
 * selection and the Status and Error texts that the menu shows.
 */
using ValteTor.Core;

namespace ValteTor.Game;

// The interactive session owns the clock and menu request; persistence remains in
// the WorldBackups facility.
public sealed class WorldBackupSession
{
    public const double IntervalSeconds = 15d * 60d;
    /// <summary>
    /// After a failed timed capture, the next try comes after this delay instead of the full
    /// interval.
    /// </summary>
    public const double RetrySeconds = 60d;
    private readonly string _savePath;
    /// <summary>
    /// Until _started is set, the next eligible Tick takes a session backup instead of counting
    /// down.
    /// </summary>
    private bool _started, _manualRequested;
    private string _restoreRequestedId;
    private double _remaining = IntervalSeconds;

    public WorldBackupSession(string savePath) => _savePath = savePath;
    /// <summary>
    /// Empty until Refresh or a capture on pause page 7 loads the list.
    /// </summary>
    public IReadOnlyList<WorldBackupInfo> Entries { get; private set; } =
        Array.Empty<WorldBackupInfo>();
    public string SelectedId { get; private set; }
    public bool ConfirmRestore { get; private set; }
    public string Status { get; private set; } =
        "Elke 15 minuten spelen wordt een wereldback-up gemaakt.";
    public string Error { get; private set; } = "";
    public double SecondsUntilNextBackup => _remaining;
    public bool HasPendingRequests => _manualRequested || _restoreRequestedId != null;
    /// <summary>
    /// Null when SelectedId is missing from Entries.
    /// </summary>
    public WorldBackupInfo SelectedBackup =>
        Entries.FirstOrDefault(entry => entry.Id == SelectedId);

    /// <summary>
    /// Keeps the selection if it still exists. Otherwise it picks the first entry, or null when the
    /// list is empty.
    /// </summary>
    public void Refresh()
    {
        CancelRestore();
        Entries = WorldBackups.List(_savePath, out string error);
        Error = error ?? "";
        if (SelectedBackup == null) SelectedId = Entries.FirstOrDefault()?.Id;
    }
    public void Select(string id)
    {
        CancelRestore();
        if (Entries.Any(entry => entry.Id == id)) SelectedId = id;
    }
    public void RequestManualBackup() => _manualRequested = true;
    /// <summary>
    /// The first valid call only arms ConfirmRestore. The second queues the restore for
    /// ProcessRequests.
    /// </summary>
    public void RequestRestore()
    {
        var entry = SelectedBackup;
        if (entry == null || !entry.IsValid)
        {
            Error = "Kies eerst een bruikbare wereldback-up.";
            CancelRestore();
            return;
        }
        if (!ConfirmRestore) ConfirmRestore = true;
        else _restoreRequestedId = entry.Id;
    }
    public void CancelRestore()
    {
        ConfirmRestore = false;
        _restoreRequestedId = null;
    }
    public void MarkRestoreComplete(string message)
    {
        // The restored world already contains a fresh safety backup; starting its
        // normal timer prevents an immediate second menu freeze.
        _started = true;
        _remaining = IntervalSeconds;
        Error = "";
        Status = message;
    }

    /// <summary>
    /// Returns true whenever a capture was attempted, even if it failed. Skipped calls, including
    /// NaN or negative elapsed time, leave the countdown unchanged.
    /// </summary>
    public bool Tick(Simulation sim, double elapsedSeconds, bool worldRunning,
        bool authorityAvailable = true)
    {
        if (!worldRunning || !authorityAvailable || sim.LanClientActive ||
            !double.IsFinite(elapsedSeconds) || elapsedSeconds < 0d) return false;
        if (!_started)
        {
            _started = true;
            return Capture(sim, WorldBackupReason.Session);
        }
        // Example: 10 s remaining and 25 s elapsed clamps to 0 and captures. Success resets the
        // countdown to 900 s, failure to 60 s.
        _remaining = Math.Max(0d, _remaining - elapsedSeconds);
        return _remaining <= 0d && Capture(sim, WorldBackupReason.Timer);
    }

    /// <summary>
    /// Returns true when a request was consumed, successful or not. Restored is non-null only after
    /// a successful restore.
    /// </summary>
    public bool ProcessRequests(Simulation sim, int viewChunks,
        out Simulation restored, bool lanSessionActive = false,
        bool authorityAvailable = true)
    {
        restored = null;
        if (!sim.PauseOpen || sim.PausePage != 7)
            CancelRestore();
        if (_restoreRequestedId != null)
        {
            // The id is copied because CancelRestore clears the field.
            var id = _restoreRequestedId;
            CancelRestore();
            if (lanSessionActive || sim.LanHostActive || sim.LanClientActive ||
                !authorityAvailable)
            {
                Error = "Stop eerst LAN om een wereldback-up terug te zetten.";
                return true;
            }
            if (!WorldBackups.TryRestore(sim, _savePath, id, viewChunks,
                out restored, out _, out string message))
            {
                Error = message;
                Status = "Terugzetten mislukt. Je huidige wereld blijft behouden.";
                return true;
            }
            // A manual request still pending is dropped after a successful restore.
            _manualRequested = false;
            Error = "";
            Status = "Wereldback-up teruggezet. De vorige stand is ook als back-up bewaard.";
            Refresh();
            return true;
        }
        if (!_manualRequested) return false;
        // Manual requests are consumed even when they are refused.
        _manualRequested = false;
        if (!authorityAvailable || sim.LanClientActive)
        {
            Error = "De host maakt de back-ups van jullie gezamenlijke wereld.";
            return true;
        }
        // Manual backups leave the automatic countdown untouched.
        return Capture(sim, WorldBackupReason.Manual, resetTimer: false);
    }

    /// <summary>
    /// Always returns true. On failure the message goes to Error.
    /// </summary>
    private bool Capture(Simulation sim, WorldBackupReason reason,
        bool resetTimer = true)
    {
        bool created = WorldBackups.TryCreate(sim, _savePath, reason,
            out var entry, out string message);
        if (resetTimer) _remaining = created ? IntervalSeconds : RetrySeconds;
        if (!created)
        {
            Error = message;
            Status = "Wereldback-up niet gemaakt. Controleer de vrije schijfruimte.";
            return true;
        }
        Error = "";
        Status = $"Back-up gemaakt om {entry.CreatedUtc.ToLocalTime():HH:mm}.";
        // Entries is reloaded only while pause page 7 is open, so SelectedBackup can be null until
        // the next Refresh.
        if (sim.PauseOpen && sim.PausePage == 7)
        {
            Entries = WorldBackups.List(_savePath, out string error);
            if (!string.IsNullOrEmpty(error)) Error = error;
        }
        SelectedId = entry.Id;
        ConfirmRestore = false;
        _restoreRequestedId = null;
        return true;
    }
}
