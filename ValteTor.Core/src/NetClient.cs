/*
 * Connects to a host over TCP and runs a handshake: the host sends a welcome with a slot and
 * protocol version, and the client replies with its name and version. After that, a read thread
 * keeps the newest snapshot and a send thread drains a bounded frame queue. Game code polls
 * ConsumeLatest and calls SendInput. Shared state sits behind three locks: _connectionLock for the
 * socket, threads and reconnect flags, _sendLock for the queue, and _lock for received snapshots.
 * An optional watchdog thread reconnects with growing back-off whenever _running drops, until the
 * client is disposed, stopped permanently or found protocol-incompatible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;

namespace ValteTor.Core {
public sealed partial class NetClient : IDisposable {
    /// <summary>
    /// Reaching this many unsent frames counts as a link that is too slow, so EnqueueFrame drops
    /// the connection rather than grow the queue.
    /// </summary>
    private const int MaxQueuedInputs = 24;
    /// <summary>
    /// Cap on block deltas that may pile up in merged, unconsumed snapshots; ReadLoop closes the
    /// connection when a merge would pass it.
    /// </summary>
    public const int MaxPendingSnapshotBlockDeltas = 640000;
    /// <summary>
    /// Bounds both the TCP connect and the read of the welcome message during the handshake.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 6000;
    private TcpClient _tcp; private BinaryReader _reader; private BinaryWriter _writer;
    /// <summary>
    /// _running is the one liveness flag both worker loops poll, so clearing it from any thread
    /// stops them.
    /// </summary>
    private Thread _readThread; private Thread _sendThread; private Thread _connectThread; private volatile bool _running; private volatile bool _disposed; private volatile bool _protocolIncompatible;
    /// <summary>
    /// Once DisconnectPermanently sets this, the loops show it on exit instead of the generic
    /// disconnect status.
    /// </summary>
    private volatile string _terminalStatus;
    /// <summary>
    /// _latest holds only the newest unconsumed snapshot, and _lastSnapshotTick stays 0 until the
    /// first snapshot arrives.
    /// </summary>
    private readonly object _lock = new(); private NetSnapshot _latest; private long _snapshotsReceived; private long _lastSnapshotTick;
    private readonly Queue<byte[]> _sendQueue = new();
    private readonly object _sendLock = new();
    /// <summary>
    /// Wakes SendLoop as soon as a frame is queued or shutdown begins, so it does not sit out its
    /// 250 ms wait.
    /// </summary>
    private readonly AutoResetEvent _sendSignal = new(false);
    public string Status { get => _status; private set => _status = value; }
    private volatile string _status = "niet verbonden";
    public bool Connected => _running;
    public long SnapshotsReceived => Interlocked.Read(ref _snapshotsReceived);
    /// <summary>Tijd in ms sinds de laatste snapshot van de host ontvangen is. Puur diagnostisch.</summary>
    public double LastSnapshotAgeMilliseconds {
        // Before any snapshot the tick is 0, so this reports infinity; Max keeps the age from
        // going negative.
        get { long tick = Interlocked.Read(ref _lastSnapshotTick); return tick == 0 ? double.PositiveInfinity : Math.Max(0, Environment.TickCount64 - tick); }
    }
    /// <summary>
    /// -1 means no slot, and ReadWelcome only accepts slots of 2 or higher.
    /// </summary>
    public int MySlot { get; private set; } = -1;

    /// <summary>Automatisch opnieuw verbinden met dezelfde host/poort zolang de verbinding niet permanent verbroken
    /// of protocol-incompatibel is.</summary>
    private volatile bool _autoReconnect; private volatile bool _everConnected; private string _reconnectHost; private int _reconnectPort; private string _reconnectName; private Thread _watchdogThread; private long _reconnects;
    private readonly object _connectionLock = new();
    /// <summary>
    /// Goes up once per successful handshake, so callers can tell that a new session began.
    /// </summary>
    private long _connectionGeneration;
    public long Reconnects => Interlocked.Read(ref _reconnects);
    public long ConnectionGeneration => Interlocked.Read(ref _connectionGeneration);
    public bool AutoReconnecting => _autoReconnect;
    /// <summary>
    /// Returns false when the client is disposed or a watchdog is already running. Otherwise it
    /// stores the target, clears an earlier incompatibility, and leaves all connecting to the
    /// watchdog thread.
    /// </summary>
    public bool ConnectWithReconnect(string host, int port, string name) {
        lock (_connectionLock) {
            if (_disposed || _autoReconnect)
                return false;
            _reconnectHost = host; _reconnectPort = port; _reconnectName = name ?? "speler";
            _protocolIncompatible = false; _terminalStatus = null; _autoReconnect = true;
            var watchdog = new Thread(ReconnectWatchdog) { IsBackground = true, Name = "EC-NetClient-Reconnect" };
            _watchdogThread = watchdog;
            watchdog.Start();
        }
        return true;
    }
    private void ReconnectWatchdog() {
        int attempt = 0;
        while (!_disposed && _autoReconnect && !_protocolIncompatible) {
            // While connected, the watchdog only polls every 200 ms and keeps the attempt counter
            // at zero.
            if (_running) { attempt = 0; Thread.Sleep(200); continue; }
            // Connect refuses to run while _tcp is set, so the stale socket is closed and its
            // queued frames and snapshot are dropped first.
            TeardownForReconnect();
            bool rejoin = _everConnected;
            Status = rejoin ? "verbinding kwijt — opnieuw verbinden..." : $"verbinden met {_reconnectHost}:{_reconnectPort}...";
            Connect(_reconnectHost, _reconnectPort, _reconnectName);
            // Counts only rejoins after an earlier success, not the first connect.
            if (_running) { if (rejoin) Interlocked.Increment(ref _reconnects); attempt = 0; continue; }
            attempt++;
            // Attempt 1 waits 500 ms and attempt 4 waits 2000 ms; from attempt 10 on the wait is
            // capped at 5000 ms. The wait runs in 100 ms steps so dispose, a stop or a connect
            // from elsewhere ends it early.
            int waitMs = Math.Min(5000, 500 * attempt);                  // 0.5s→5s
            for (int w = 0; w < waitMs && !_disposed && _autoReconnect && !_running; w += 100)
                Thread.Sleep(100);
        }
    }
    private void TeardownForReconnect() {
        lock (_connectionLock) { try { _tcp?.Close(); } catch { } _tcp = null; }
        lock (_sendLock) { _sendQueue.Clear(); }
        lock (_lock) { _latest = null; }
        MySlot = -1;
    }

    /// <summary>
    /// Runs Connect on a background thread and refuses while a session, a socket or a connect
    /// attempt exists. True means the thread started, not that a connection was made.
    /// </summary>
    public bool ConnectInBackground(string host, int port, string name) {
        lock (_connectionLock) {
            if (_disposed || _running || _tcp != null || (_connectThread?.IsAlive ?? false))
                return false;
            Status = $"verbinden met {host}:{port}...";
            var thread = new Thread(() => Connect(host, port, name)) { IsBackground = true, Name = "EC-NetClient-Connect" };
            _connectThread = thread;
            thread.Start();
        }
        return true;
    }

    /// <summary>
    /// Blocks the caller. It claims _tcp under the lock so a second connect backs out, and later
    /// checks ReferenceEquals(_tcp, tcp) to notice a teardown or dispose that happened meanwhile.
    /// </summary>
    public void Connect(string host, int port, string name) {
        TcpClient tcp = null;
        try {
            tcp = new TcpClient();
            lock (_connectionLock) {
                if (_disposed || _running || _tcp != null) {
                    tcp.Dispose();
                    return;
                }
                _terminalStatus = null;
                _tcp = tcp;
            }
            tcp.NoDelay = true; tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // After 6 s WaitAsync throws a TimeoutException, which the general catch turns into
            // the time-out status.
            tcp.ConnectAsync(host, port).WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeoutMilliseconds)).GetAwaiter().GetResult();
            if (_disposed) { tcp.Close(); return; }
            var ns = tcp.GetStream(); var r = new BinaryReader(ns); var w = new BinaryWriter(ns);
            // Only the handshake read is bounded, so a silent host cannot hang Connect; the read
            // loop later waits without a limit.
            ns.ReadTimeout = ConnectTimeoutMilliseconds;
            var (msg, welcome) = NetIO.ReadMsg(r);
            if (msg != NetMsg.Welcome) throw new ProtocolMismatchException("host stuurde geen geldige welkomsthandshake");
            int slot = ReadWelcome(welcome);
            ns.ReadTimeout = Timeout.Infinite;
            // Hello goes out only after the host's welcome has been checked.
            NetIO.WriteMsg(w, NetMsg.Hello, bw => { bw.Write(name ?? "speler"); bw.Write(NetProtocol.CurrentVersion); });
            lock (_connectionLock) {
                if (_disposed || !ReferenceEquals(_tcp, tcp)) { tcp.Close(); return; }
                _reader = r; _writer = w; MySlot = slot;
                Interlocked.Increment(ref _connectionGeneration);
                _running = true; _everConnected = true;
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "EC-NetClient-Read" };
                _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "EC-NetClient-Send" };
                Status = $"verbonden met {host}:{port}";
                // The threads start inside the lock, after the reader, writer and slot are set.
                _sendThread.Start(); _readThread.Start();
            }
        } catch (ProtocolMismatchException ex) {
            lock (_connectionLock) {
                // A different or cleared _tcp means another path already tore this attempt down,
                // so its state is left alone.
                if (!ReferenceEquals(_tcp, tcp)) return;
                _running = false;
                _protocolIncompatible = true;
                _autoReconnect = false;
                try { _tcp?.Close(); } catch { }
                _tcp = null;
                Status = "niet compatibel: " + ex.Message;
            }
        } catch (Exception ex) {
            lock (_connectionLock) {
                if (!ReferenceEquals(_tcp, tcp)) return;
                _running = false;
                try { _tcp?.Close(); } catch { }
                _tcp = null;
                // A status set by DisconnectPermanently is kept rather than overwritten by the
                // connect error.
                if (!_disposed && string.IsNullOrWhiteSpace(_terminalStatus))
                    Status = ex is TimeoutException ? "kon niet verbinden: time-out na 6 seconden" : "kon niet verbinden: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Planetary snapshots are queued separately, Bye ends the session, and any other non-snapshot
    /// type raises a protocol error.
    /// </summary>
    private void ReadLoop(){
        try{
            while(_running) {
                var (msg, r) = NetIO.ReadMsg(_reader);
                if (msg == NetMsg.PlanetarySnapshot) { ReceivePlanetary(NetIO.ReadPlanetarySnapshot(r)); continue; }
                if (msg != NetMsg.Snapshot) {
                    if (msg != NetMsg.Bye) throw new InvalidDataException($"onverwacht hostbericht {(byte)msg}");
                    Status = string.IsNullOrWhiteSpace(_terminalStatus) ? "verbinding verbroken" : _terminalStatus;
                    _running = false; try { _tcp?.Close(); } catch { }
                    _sendSignal.Set();
                    break;
                }
                var s=NetIO.ReadSnapshot(r);
                Interlocked.Exchange(ref _lastSnapshotTick, Environment.TickCount64);
                Interlocked.Increment(ref _snapshotsReceived);
                lock(_lock) {
                    // Nog niet verwerkte blokwijzigingen van de vorige snapshot gaan niet verloren:
                    // ze worden samengevoegd met die van de nieuwe snapshot.
                    if (_latest != null && _latest.BlockDeltas.Count > 0) {
                        // The check compares against the cap minus the new count instead of adding
                        // the counts. For example, 639,000 pending and 2,000 new gives 639,000 >
                        // 638,000, so the connection drops.
                        if (_latest.BlockDeltas.Count > MaxPendingSnapshotBlockDeltas - s.BlockDeltas.Count) {
                            _latest = null;
                            Status = "wereldsync te groot; opnieuw verbinden";
                            _running = false; try { _tcp?.Close(); } catch { }
                            return;
                        }
                        // Older deltas come first, so they keep their order when applied.
                        var merged = new List<NetBlockDelta>(_latest.BlockDeltas.Count + s.BlockDeltas.Count);
                        merged.AddRange(_latest.BlockDeltas); merged.AddRange(s.BlockDeltas);
                        s.BlockDeltas = merged;
                    }
                    _latest = s;
                }
            }
        } catch (InvalidDataException ex){    // foutief hostbericht = onherstelbare protocolfout
            _protocolIncompatible = true;
            DisconnectPermanently("niet compatibel: ongeldig netwerkbericht van host (" + ex.Message + ")");
        } catch (ProtocolMismatchException ex) { Status = "niet compatibel: " + ex.Message; _protocolIncompatible = true; _autoReconnect = false; _running = false; }
        catch { Status = string.IsNullOrWhiteSpace(_terminalStatus) ? "verbinding verbroken" : _terminalStatus; _running = false; }
    }
    /// <summary>
    /// The payload must be exactly two Int32 values, slot then protocol version. A shorter or
    /// longer payload, a slot below 2 or another version each throw ProtocolMismatchException.
    /// </summary>
    private int ReadWelcome(BinaryReader reader) {
        if (reader.BaseStream.Position + sizeof(int) + sizeof(int) > reader.BaseStream.Length)
            throw new ProtocolMismatchException("host mist protocolversie; gebruik op beide laptops dezelfde FunCraft.exe");
        int slot = reader.ReadInt32();
        int protocol = reader.ReadInt32();
        if (slot < 2) throw new ProtocolMismatchException("host gaf een ongeldig spelersnummer");
        if (protocol != NetProtocol.CurrentVersion)
            throw new ProtocolMismatchException($"host gebruikt protocol {protocol}, deze build protocol {NetProtocol.CurrentVersion}; gebruik dezelfde FunCraft.exe");
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new ProtocolMismatchException("host stuurde ongeldige extra handshakegegevens");
        return slot;
    }
    /// <summary>
    /// Takes one frame per pass under _sendLock and writes it outside the lock, so slow socket I/O
    /// never blocks callers that enqueue. An empty queue waits up to 250 ms for the signal.
    /// </summary>
    private void SendLoop() {
        try {
            while(_running) {
                byte[] frame = null;
                lock(_sendLock) {
                    if (_sendQueue.Count > 0) frame = _sendQueue.Dequeue();
                }
                if (frame == null) _sendSignal.WaitOne(250);
                else { _writer.Write(frame); _writer.Flush(); }
            }
        } catch { Status = string.IsNullOrWhiteSpace(_terminalStatus) ? "verbinding verbroken" : _terminalStatus; _running=false; }
    }

    public bool SendInput(NetInput input) {
        // The frame is encoded on the caller's thread, and any failure marks the connection dead.
        if(!Connected||!_running)return false;try{var frame=NetIO.EncodeMsg(NetMsg.Input,w=>NetIO.WriteInput(w,input));return EnqueueFrame(frame);}catch{_running=false;Status="verzendfout";return false;}}
    public bool SendPlayerName(string name) {
        if (!Connected || !_running) return false;
        try { var frame = NetIO.EncodeMsg(NetMsg.PlayerName, w => w.Write(NetworkPlayerName.Normalize(name, "speler"))); return EnqueueFrame(frame); }
        catch { _running = false; Status = "verzendfout"; return false; }
    }
    /// <summary>
    /// A full queue closes the socket instead of silently losing a frame; the watchdog, if active,
    /// then reconnects.
    /// </summary>
    private bool EnqueueFrame(byte[] frame){
        lock(_sendLock){
            if(_sendQueue.Count>=MaxQueuedInputs){Status="verbinding te traag";_running=false;try{_tcp?.Close();}catch{}return false;}
            _sendQueue.Enqueue(frame);
        }
        _sendSignal.Set();
        return true;
    }
    /// <summary>
    /// Hands the snapshot to the caller and clears it, so the next call returns null until a new
    /// one arrives. Its BlockDeltas may hold several merged snapshots.
    /// </summary>
    public NetSnapshot ConsumeLatest() { lock(_lock){ var s=_latest; _latest=null; return s; } }
    /// <summary>Expliciete testhook: verbreekt alleen de live TCP-sessie, zonder AutoReconnect te veranderen.</summary>
    public void SimulateConnectionDropForTest() {
        // _tcp stays set here; the watchdog's TeardownForReconnect clears it before reconnecting.
        _running = false;
        lock (_connectionLock) { try { _tcp?.Close(); } catch { } }
        _sendSignal.Set();
    }
    /// <summary>
    /// State is cleared under the lock, SendLoop is woken, and each worker is then joined for up to
    /// 1 s outside the lock.
    /// </summary>
    public void DisconnectPermanently(string reason) {
        string terminalStatus = string.IsNullOrWhiteSpace(reason) ? "verbinding gestopt" : reason.Trim();
        Thread readThread, sendThread;
        lock (_connectionLock) {
            readThread = _readThread;
            sendThread = _sendThread;
            _terminalStatus = terminalStatus;
            _autoReconnect = false;
            _running = false;
            try { _tcp?.Close(); } catch { }
            _tcp = null;
            lock (_sendLock) _sendQueue.Clear();
            lock (_lock) _latest = null;
            MySlot = -1;
            Status = terminalStatus;
        }
        _sendSignal.Set();           // wekt een SendLoop die op het verzendsignaal wacht zodat hij kan stoppen
        JoinStartedWorker(readThread);
        JoinStartedWorker(sendThread);
    }
    /// <summary>
    /// Skips null threads, unstarted threads and the calling thread, because Join throws on an
    /// unstarted thread and would deadlock on itself.
    /// </summary>
    private static void JoinStartedWorker(Thread thread) {
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread) && (thread.ThreadState & System.Threading.ThreadState.Unstarted) == 0)
            thread.Join(1000);
    }
    /// <summary>
    /// Threads are not joined here; they exit once they see _running cleared or the closed socket.
    /// </summary>
    public void Dispose() {
        lock (_connectionLock) { _running = false; _disposed = true; _autoReconnect = false; try { _tcp?.Close(); } catch { } _tcp = null; }
        _sendSignal.Set();
    }

    private sealed class ProtocolMismatchException : Exception {
        public ProtocolMismatchException(string message) : base(message) { }
    }
}
}
