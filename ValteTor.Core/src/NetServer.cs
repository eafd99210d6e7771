/*
 * Hosts a LAN game over TCP. An accept thread gives each client a slot from 2 to 64 and writes a
 * Welcome. Each connection then gets a read thread, which enforces a Hello handshake and queues
 * the client's inputs and requests, and a send thread, which drains a bounded byte queue onto the
 * socket. The game loop pulls the drained input through ReadAllInputs and pushes snapshots with
 * Broadcast or BroadcastWithWorldSync; the latter also streams a captured world-edit history to
 * newly joined clients in capped chunks. Shared connection state sits under _lock, and each send
 * queue has its own SendLock. A UDP responder on the same port answers discovery requests; Start
 * must run before anything is accepted, and Dispose stops every loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ValteTor.Core
{

    /// <summary>
    /// Authoritative multiplayer host. The host machine runs the actual game
    /// simulation (world, mobs, block changes); clients only send inputs and
    /// receive snapshots.
    /// </summary>
    public sealed class NetServer : IDisposable
    {
        /// <summary>
        /// Highest remote slot number. Remote slots run from 2 up to this value, which gives 63 of
        /// them.
        /// </summary>
        private const int MaxClientSlot = 64;

        /// <summary>
        /// Per-client state. The read thread fills LastInput and the Pending lists under the
        /// server's _lock, the game loop drains them, and the send thread consumes SendQueue under
        /// SendLock. Disconnected and HandshakeComplete are volatile because several threads read
        /// them without a lock.
        /// </summary>
        private sealed class Conn
        {
            public TcpClient Tcp; public BinaryReader Reader; public BinaryWriter Writer;
            /// <summary>
            /// Cap on queued outgoing messages of any kind. A broadcast that finds 24 already
            /// queued closes the connection, while SendPlanetarySnapshot returns false instead.
            /// </summary>
            public const int MaxQueuedSnapshots = 24;
            public const int MaxPendingBlockDeltas = 32768;
            public int Slot; public NetInput LastInput; public bool HasInput;
            public readonly List<NetBlockDelta> PendingBlockDeltas = new List<NetBlockDelta>();
            public readonly List<NetCircuitSettingRequest> PendingCircuitSettings = new();
            public readonly List<NetFruitRequest> PendingFruitRequests = new();
            public readonly List<NetCakeCarryRequest> PendingCakeCarryRequests = new();
            public Thread SendThread;
            public readonly Queue<byte[]> SendQueue = new Queue<byte[]>();
            public readonly object SendLock = new object();
            public readonly AutoResetEvent SendSignal = new AutoResetEvent(false);
            public volatile bool Disconnected;
            public volatile bool HandshakeComplete;
            /// <summary>
            /// Set once this client has been given a captured world-edit history. Only
            /// ResetWorldSyncForAll clears it, so a client is captured at most once per world.
            /// </summary>
            public bool WorldSyncCaptured;
            /// <summary>
            /// The captured history, possibly shared by every client captured in the same call. It
            /// is only read through GetRange, with WorldSyncOffset as this client's cursor, and it
            /// is set to null once nothing remains.
            /// </summary>
            public List<NetBlockDelta> WorldSyncEdits;
            public int WorldSyncOffset;
            /// <summary>
            /// Live block deltas received while this client's sync was still pending, sent after
            /// the history in arrival order. WorldSyncTailOffset marks how far this list has been
            /// sent.
            /// </summary>
            public readonly List<NetBlockDelta> WorldSyncTail = new List<NetBlockDelta>();
            public int WorldSyncTailOffset;
            /// <summary>
            /// Deltas sent so far in this sync, used to report WorldEditSyncTotal as sent plus
            /// pending.
            /// </summary>
            public int WorldSyncSent;
            public string Name = "speler";
        }

        private readonly TcpListener _listener;
        private readonly List<Conn> _conns = new List<Conn>();
        private readonly object _lock = new object();
        /// <summary>
        /// Next slot to try. It advances round-robin, so a freed slot is not handed out again until
        /// the counter wraps.
        /// </summary>
        private int _nextSlot = 2;
        private Thread _acceptThread, _discoveryThread;
        private UdpClient _discoverySocket;
        private volatile bool _running;
        /// <summary>
        /// Incremented on each completed handshake, so a caller can detect joins by comparing
        /// successive values.
        /// </summary>
        private long _connectionGeneration;
        private long _worldSyncCaptures;
        private long _worldSyncDeltasSent;
        private long _rejectedConnections;
        private long _protocolViolations;

        public string Status { get; private set; } = "stopped";
        /// <summary>
        /// Interlocked.Read keeps these 64-bit counters atomic to read, even in 32-bit processes.
        /// </summary>
        public long ConnectionGeneration => Interlocked.Read(ref _connectionGeneration);
        public long WorldSyncCaptures => Interlocked.Read(ref _worldSyncCaptures);
        public long WorldSyncDeltasSent => Interlocked.Read(ref _worldSyncDeltasSent);
        public long RejectedConnections => Interlocked.Read(ref _rejectedConnections);
        public long ProtocolViolations => Interlocked.Read(ref _protocolViolations);
        /// <summary>
        /// Counts live, handshaken clients that are either still waiting for a capture or still
        /// hold a captured history list. That list is set to null when a client's sync finishes.
        /// </summary>
        public int PendingWorldSyncConnections
        {
            get
            {
                lock (_lock)
                {
                    int count = 0;
                    foreach (var conn in _conns)
                        if ((conn.HandshakeComplete && !conn.Disconnected && !conn.WorldSyncCaptured) || (conn.HandshakeComplete && !conn.Disconnected && conn.WorldSyncEdits != null))
                            count++;
                    return count;
                }
            }
        }
        public int ConnectedCount
        {
            get
            {
                lock (_lock)
                {
                    int n = 0;
                    foreach (var c in _conns) if (c.HandshakeComplete && !c.Disconnected) n++;
                    return n;
                }
            }
        }

        /// <summary>
        /// Also counts clients still in the handshake and closed ones that a broadcast has not yet
        /// removed, so it can exceed ConnectedCount.
        /// </summary>
        public int TrackedConnectionCount
        {
            get
            {
                lock (_lock)
                    return _conns.Count;
            }
        }

        /// <summary>
        /// Latest planetary input per slot. Each new message replaces the previous one, and reading
        /// does not clear it.
        /// </summary>
        private readonly Dictionary<int, NetPlanetaryInput> _planetInputs = new Dictionary<int, NetPlanetaryInput>();

        public int Port { get; }
        /// <summary>
        /// Equals Port until Start reads the listener's real endpoint. The two differ when port 0
        /// lets the system pick a port.
        /// </summary>
        public int BoundPort { get; private set; }

        public NetServer(int port = 7757)
        {
            Port = port;
            BoundPort = port;
            // Only creates the listener; nothing is bound or accepted until Start.
            _listener = new TcpListener(LanBinding.Address, port);
        }

        public void Start()
        {
            // A second call while already running is ignored.
            if (_running) return;
            try
            {
                _listener.Start();
                BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // _running is set before the threads start, because both loops exit as soon as it
                // is false.
                _running = true;
                Status = $"listening op poort {BoundPort}";
                // Discovery failures are swallowed inside this call, so TCP hosting continues
                // without discovery.
                StartDiscoveryResponder();
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "EC-NetServer-Accept" };
                _acceptThread.Start();
            }
            catch (Exception ex)
            {
                // A bind failure, such as a port already in use, leaves the server stopped with
                // the reason in Status.
                Status = "start-fout: " + ex.Message;
                _running = false;
            }
        }

        /// <summary>
        /// Runs on its own thread until Dispose. Each accepted socket gets a slot and a Welcome
        /// written synchronously, then a send thread and a read thread.
        /// </summary>
        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var tcp = _listener.AcceptTcpClient();
                    // NoDelay sends small input and snapshot messages immediately instead of
                    // batching them.
                    tcp.NoDelay = true;
                    tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    var stream = tcp.GetStream();
                    // The six-second timeout applies only until the handshake completes;
                    // ClientLoop then makes reads block indefinitely.
                    stream.ReadTimeout = 6000;
                    var conn = new Conn { Tcp = tcp, Reader = new BinaryReader(stream), Writer = new BinaryWriter(stream) };
                    // Choosing a slot and adding the connection share one lock, so two accepts
                    // cannot both see the same slot as free.
                    lock (_lock)
                    {
                        conn.Slot = AllocateSlotLocked();
                        if (conn.Slot >= 2)
                            _conns.Add(conn);
                    }
                    // A slot of -1 from AllocateSlotLocked means all 63 remote slots are held by
                    // live connections.
                    if (conn.Slot < 2)
                    {
                        Interlocked.Increment(ref _rejectedConnections);
                        Status = "client geweigerd: LAN is vol";
                        tcp.Close();
                        continue;
                    }
                    // The Welcome is written on this thread before the send thread exists, so it
                    // is always the first message and cannot interleave with queued data.
                    // Broadcasts skip this connection until its handshake completes.
                    try { NetIO.WriteMsg(conn.Writer, NetMsg.Welcome, w => { w.Write(conn.Slot); w.Write(NetProtocol.CurrentVersion); }); }
                    catch
                    {
                        conn.Disconnected = true;
                        try { tcp.Close(); } catch { }
                        lock (_lock) _conns.Remove(conn);
                        continue;
                    }
                    conn.SendThread = new Thread(() => SendLoop(conn)) { IsBackground = true, Name = $"EC-NetServer-Send{conn.Slot}" };
                    conn.SendThread.Start();
                    var readThread = new Thread(() => ClientLoop(conn)) { IsBackground = true, Name = $"EC-NetServer-Slot{conn.Slot}" };
                    readThread.Start();
                }
                catch (SocketException) { if (!_running) break; }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads messages for one client until it leaves, fails or the server stops. The first
        /// message must be a Hello carrying a name, a matching protocol version and no trailing
        /// bytes. After that only PlayerName, PlanetaryInput, Input and Bye are accepted, and any
        /// other message ends the connection.
        /// </summary>
        private void ClientLoop(Conn c)
        {
            try
            {
                while (_running && !c.Disconnected)
                {
                    var (msg, r) = NetIO.ReadMsg(c.Reader);
                    if (!c.HandshakeComplete)
                    {
                        if (msg != NetMsg.Hello) throw new InvalidDataException("eerste clientbericht is geen handshake");
                        string name = NetworkPlayerName.Normalize(r.ReadString(), "speler");
                        // Checks that four bytes remain for the version, so a short handshake is
                        // reported as missing the version rather than failing inside ReadInt32.
                        if (r.BaseStream.Position + sizeof(int) > r.BaseStream.Length)
                            throw new InvalidDataException("client mist protocolversie");
                        int version = r.ReadInt32();
                        if (version != NetProtocol.CurrentVersion)
                            throw new InvalidDataException($"clientprotocol {version}, hostprotocol {NetProtocol.CurrentVersion}; gebruik dezelfde FunCraft.exe op alle computers");
                        // The payload must end exactly after the version; any extra bytes reject
                        // the client.
                        if (r.BaseStream.Position != r.BaseStream.Length)
                            throw new InvalidDataException("ongeldige extra handshakegegevens");
                        // The name and the flag change together under _lock, so readers of the
                        // connection list see both at once.
                        lock (_lock) { c.Name = name; c.HandshakeComplete = true; }
                        // After the handshake a client may stay idle indefinitely without tripping
                        // the read timeout.
                        if (c.Reader.BaseStream is NetworkStream stream)
                            stream.ReadTimeout = Timeout.Infinite;
                        Interlocked.Increment(ref _connectionGeneration);
                        continue;
                    }

                    if (msg == NetMsg.PlayerName)
                    {
                        string name = NetworkPlayerName.Normalize(r.ReadString(), "speler");
                        lock (_lock) c.Name = name;
                        continue;
                    }
                    if (msg == NetMsg.PlanetaryInput)
                    {
                        ReceivePlanetary(c.Slot, NetIO.ReadPlanetaryInput(r));
                        continue;
                    }
                    if (msg == NetMsg.Input)
                    {
                        var inp = NetIO.ReadInput(r);
                        lock (_lock)
                        {
                            // Only the newest input is kept as the client's state, but the
                            // requests and deltas each input carries accumulate until
                            // ReadAllInputs drains them.
                            c.LastInput = inp; c.HasInput = true;
                            if (inp.CakeCarryRequests != null && inp.CakeCarryRequests.Count > 0)
                            {
                                // Each limit check is written as pending > Max - incoming, which
                                // is the same as pending + incoming > Max. If Max were 32, then 30
                                // pending and 5 incoming gives 30 > 27, which throws and closes
                                // the connection.
                                if (c.PendingCakeCarryRequests.Count > NetCakeCarryRequest.MaxPending - inp.CakeCarryRequests.Count)
                                    throw new System.IO.InvalidDataException("too many pending cake carry requests");
                                c.PendingCakeCarryRequests.AddRange(inp.CakeCarryRequests);
                            }
                            if (inp.FruitRequests != null && inp.FruitRequests.Count > 0)
                            {
                                if (c.PendingFruitRequests.Count > NetFruitRequest.MaxPending - inp.FruitRequests.Count)
                                    throw new System.IO.InvalidDataException("too many pending fruit requests");
                                c.PendingFruitRequests.AddRange(inp.FruitRequests);
                            }
                            if (inp.CircuitSettingRequests != null && inp.CircuitSettingRequests.Count > 0)
                            {
                                if (c.PendingCircuitSettings.Count > NetCircuitSettingRequest.MaxPendingRequests - inp.CircuitSettingRequests.Count)
                                    throw new System.IO.InvalidDataException("too many pending circuit settings");
                                c.PendingCircuitSettings.AddRange(inp.CircuitSettingRequests);
                            }
                            if (inp.BlockDeltas != null && inp.BlockDeltas.Count > 0)
                            {
                                // Any delta that would push the pending total past
                                // Conn.MaxPendingBlockDeltas (32768) ends the connection.
                                if (c.PendingBlockDeltas.Count > Conn.MaxPendingBlockDeltas - inp.BlockDeltas.Count)
                                    throw new System.IO.InvalidDataException("too many pending client block deltas");
                                c.PendingBlockDeltas.AddRange(inp.BlockDeltas);
                            }
                        }
                    }
                    else if (msg == NetMsg.Bye)
                    {
                        // Bye ends the loop normally, and the finally block still closes and
                        // removes the connection.
                        c.Disconnected = true;
                        break;
                    }
                    else
                    {
                        throw new InvalidDataException($"onverwacht clientbericht {(byte)msg}");
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // Protocol errors always count as violations, and they also count as rejections
                // when they happen before the handshake.
                Interlocked.Increment(ref _protocolViolations);
                if (!c.HandshakeComplete) Interlocked.Increment(ref _rejectedConnections);
                Status = "client geweigerd: " + ex.Message;
            }
            catch (IOException) when (!c.HandshakeComplete)
            {
                // Before the handshake, an IOException, which includes the six-second read
                // timeout, counts as a rejection.
                Interlocked.Increment(ref _rejectedConnections);
                Status = "client geweigerd: handshake niet op tijd afgerond";
            }
            catch { }
            finally
            {
                // Cleanup runs on every exit path. Setting SendSignal wakes the send thread at
                // once, so it sees Disconnected instead of waiting out its 250 ms poll.
                c.Disconnected = true;
                c.SendSignal.Set();
                try { c.Tcp.Close(); } catch { }
                lock (_lock) _conns.Remove(c);
            }
        }

        /// <summary>
        /// Must be called under _lock. It checks at most 63 candidates, starting at _nextSlot and
        /// wrapping from 64 back to 2, and connections already marked Disconnected do not hold
        /// their slot. For example, with _nextSlot at 64 and slot 64 free, it returns 64 and leaves
        /// _nextSlot at 2.
        /// </summary>
        private int AllocateSlotLocked()
        {
            int capacity = MaxClientSlot - 1; // remote slots range 2..64
            for (int attempt = 0; attempt < capacity; attempt++)
            {
                int slot = _nextSlot;
                _nextSlot = slot >= MaxClientSlot ? 2 : slot + 1;
                bool occupied = false;
                foreach (var conn in _conns)
                {
                    if (!conn.Disconnected && conn.Slot == slot) { occupied = true; break; }
                }
                if (!occupied) return slot;
            }
            return -1;
        }

        /// <summary>
        /// The UDP socket binds the same address and the port TCP actually bound, so discovery
        /// replies advertise a port that accepts connections.
        /// </summary>
        private void StartDiscoveryResponder()
        {
            try
            {
                _discoverySocket = new UdpClient(new IPEndPoint(LanBinding.Address, BoundPort));
                _discoveryThread = new Thread(DiscoveryLoop) { IsBackground = true, Name = "EC-NetServer-Discovery" };
                _discoveryThread.Start();
            }
            catch
            {
                try { _discoverySocket?.Dispose(); } catch { }
                _discoverySocket = null;
            }
        }

        /// <summary>
        /// Replies only to packets LanDiscovery recognizes as requests, sending the port and this
        /// machine's host name back to the sender. Dispose closes the socket, which unblocks
        /// Receive, and the resulting exception ends the loop because _running is false. Other
        /// errors are skipped while the server runs.
        /// </summary>
        private void DiscoveryLoop()
        {
            while (_running)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] packet = _discoverySocket.Receive(ref remote);
                    if (!LanDiscovery.IsRequest(packet)) continue;
                    byte[] reply = LanDiscovery.CreateResponse(BoundPort, Dns.GetHostName());
                    _discoverySocket.Send(reply, reply.Length, remote);
                }
                catch (SocketException)
                {
                    if (!_running) break;
                }
                catch
                {
                    if (!_running) break;
                }
            }
        }

        /// <summary>
        /// Sends one connection's queue in FIFO order. Each buffer is taken under SendLock but
        /// written outside it, so producers never wait on the network. The 250 ms wait bounds how
        /// long a missed signal or a shutdown goes unnoticed. A write failure marks the connection
        /// disconnected, and the next broadcast removes it from the list.
        /// </summary>
        private void SendLoop(Conn c)
        {
            try
            {
                while (_running && !c.Disconnected)
                {
                    byte[] buf = null;
                    lock (c.SendLock)
                        if (c.SendQueue.Count > 0) buf = c.SendQueue.Dequeue();
                    if (buf == null)
                    {
                        c.SendSignal.WaitOne(250);
                        continue;
                    }
                    c.Writer.Write(buf);
                    c.Writer.Flush();
                }
            }
            catch { c.Disconnected = true; }
            finally { try { c.Tcp.Close(); } catch { } }
        }

        /// <summary>Snapshot of the most recent client inputs, keyed by player slot.</summary>
        public List<(int slot, string name, NetInput input)> ReadAllInputs()
        {
            // Each pending list is moved into the returned input and cleared, so every delta and
            // request is handed out once. A client with nothing pending is still listed, with its
            // last input and null lists, while clients that have never sent input are left out.
            var list = new List<(int slot, string name, NetInput input)>();
            lock (_lock)
            {
                foreach (var c in _conns)
                {
                    if (c.HandshakeComplete && !c.Disconnected && c.HasInput)
                    {
                        var inp = c.LastInput;
                        if (c.PendingBlockDeltas.Count > 0)
                        {
                            // A copy is returned so the read thread can keep appending to the
                            // cleared list.
                            inp.BlockDeltas = new List<NetBlockDelta>(c.PendingBlockDeltas);
                            c.PendingBlockDeltas.Clear();
                        }
                        else inp.BlockDeltas = null;

                        if (c.PendingCircuitSettings.Count > 0)
                        {
                            inp.CircuitSettingRequests = new List<NetCircuitSettingRequest>(c.PendingCircuitSettings);
                            c.PendingCircuitSettings.Clear();
                        }
                        else inp.CircuitSettingRequests = null;

                        if (c.PendingFruitRequests.Count > 0)
                        {
                            inp.FruitRequests = new List<NetFruitRequest>(c.PendingFruitRequests);
                            c.PendingFruitRequests.Clear();
                        }
                        else inp.FruitRequests = null;
                        if (c.PendingCakeCarryRequests.Count > 0)
                        {
                            inp.CakeCarryRequests = new List<NetCakeCarryRequest>(c.PendingCakeCarryRequests);
                            c.PendingCakeCarryRequests.Clear();
                        }
                        else inp.CakeCarryRequests = null;

                        list.Add((c.Slot, c.Name, inp));
                    }
                }
            }
            return list;
        }

        /// <summary>Push an authoritative world snapshot (PlayerUpdates + MobUpdates filled by the caller) to every client.</summary>
        public void Broadcast(NetSnapshot snap)
        {
            // Encoded once, and the same byte array is queued to every client.
            var data = NetIO.EncodeMsg(NetMsg.Snapshot, w => NetIO.WriteSnapshot(w, snap));
            lock (_lock)
            {
                // Iterating backwards lets RemoveAt drop closed clients without skipping the next
                // entry.
                for (int i = _conns.Count - 1; i >= 0; i--)
                {
                    var c = _conns[i];
                    if (c.Disconnected) { _conns.RemoveAt(i); continue; }
                    if (!c.HandshakeComplete) continue;
                    bool enqueued = false;
                    lock (c.SendLock)
                    {
                        if (c.SendQueue.Count < Conn.MaxQueuedSnapshots)
                        {
                            c.SendQueue.Enqueue(data);
                            enqueued = true;
                        }
                    }
                    if (enqueued)
                    {
                        c.SendSignal.Set();
                        continue;
                    }

                    // A client that already holds 24 queued messages is closed and removed rather
                    // than left to fall further behind.
                    c.Disconnected = true;
                    try { c.Tcp.Close(); } catch { }
                    _conns.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Broadcast the host's authoritative telemetry and a bounded snapshot of the existing
        /// world-edit history. World edits are immutable once captured, so each joiner keeps one
        /// cursor into the captured history rather than receiving it again on every snapshot.
        /// Later clients join the next sync wave instead of rescanning every chunk a second time.
        /// </summary>
        public void BroadcastWithWorldSync(NetSnapshot snap, World world, int maxWorldDeltas = 16384)
        {
            // When a client still has sync pending, snap.BlockDeltas is read with Count, so it
            // must not be null then. The snapshot is changed for each client and restored before
            // the method returns.
            if (snap == null) throw new ArgumentNullException(nameof(snap));
            // Keeps the chunk size within 1..65536, so 0 becomes 1 and 100000 becomes 65536.
            maxWorldDeltas = Math.Clamp(maxWorldDeltas, 1, 65536);

            bool captureNow;
            // This first pass only decides whether a capture is needed, so the world scan below
            // runs without holding _lock.
            lock (_lock)
            {
                captureNow = false;
                foreach (var candidate in _conns)
                {
                    if (!candidate.HandshakeComplete || candidate.Disconnected || candidate.WorldSyncCaptured) continue;
                    captureNow = true;
                    break;
                }
            }
            // One capture is shared by every client that needs one in this call.
            var initialEdits = captureNow ? WorldEditSyncQueue.CaptureSnapshot(world) : null;

            var sentThisWave = new HashSet<Conn>();
            var liveDeltas = snap.BlockDeltas;
            int originalTotal = snap.WorldEditSyncTotal;
            int originalRemaining = snap.WorldEditSyncRemaining;
            byte[] messageWithoutWorldDeltas = null;

            lock (_lock)
            {
                // A client may finish its handshake between the two locks; in that case the
                // capture happens here, under the lock.
                if (initialEdits == null)
                {
                    foreach (var candidate in _conns)
                    {
                        if (candidate.HandshakeComplete && !candidate.Disconnected && !candidate.WorldSyncCaptured)
                        {
                            initialEdits = WorldEditSyncQueue.CaptureSnapshot(world);
                            break;
                        }
                    }
                }
                if (initialEdits != null)
                {
                    bool anyCaptured = false;
                    foreach (var conn in _conns)
                    {
                        // Each uncaptured client starts at offset 0 of the shared list with an
                        // empty tail, and is recorded in sentThisWave.
                        if (!conn.HandshakeComplete || conn.Disconnected || conn.WorldSyncCaptured) continue;
                        conn.WorldSyncCaptured = true;
                        conn.WorldSyncEdits = initialEdits;
                        conn.WorldSyncOffset = 0;
                        conn.WorldSyncTail.Clear();
                        conn.WorldSyncTailOffset = 0;
                        conn.WorldSyncSent = 0;
                        sentThisWave.Add(conn);
                        anyCaptured = true;
                    }
                    // The counter counts capture waves, not clients.
                    if (anyCaptured) Interlocked.Increment(ref _worldSyncCaptures);
                }

                for (int i = _conns.Count - 1; i >= 0; i--)
                {
                    var conn = _conns[i];
                    if (conn.Disconnected) { _conns.RemoveAt(i); continue; }
                    if (!conn.HandshakeComplete) continue;
                    bool hasHistory = conn.WorldSyncEdits != null && conn.WorldSyncOffset < conn.WorldSyncEdits.Count;
                    bool hasTail = conn.WorldSyncTailOffset < conn.WorldSyncTail.Count;
                    bool hasPending = hasHistory || hasTail;
                    // Clients with sync still pending, and not captured in this call, get this
                    // snapshot's live deltas appended to their tail, so those deltas arrive after
                    // the older history.
                    if (hasPending && !sentThisWave.Contains(conn) && liveDeltas.Count > 0)
                    {
                        int pendingAfterAppend = conn.WorldSyncTail.Count - conn.WorldSyncTailOffset;
                        // A client whose tail would hold more than 640000 unsent deltas after
                        // appending is closed and removed.
                        if (pendingAfterAppend > 640000 - liveDeltas.Count)
                        {
                            conn.Disconnected = true;
                            try { conn.Tcp.Close(); } catch { }
                            _conns.RemoveAt(i);
                            continue;
                        }
                        conn.WorldSyncTail.AddRange(liveDeltas);
                        hasTail = true;
                    }
                    byte[] data;
                    if (hasPending)
                    {
                        // History is sent before the tail, and a chunk holds at most
                        // maxWorldDeltas. For example, with maxWorldDeltas 16384, 20000 history
                        // and 500 tail left, this call sends 16384 history deltas and reports
                        // Remaining 4116 and Total 20500. The next call sends the last 3616
                        // history deltas, then the 500 tail deltas plus any new ones.
                        var worldChunk = new List<NetBlockDelta>(maxWorldDeltas);
                        int remainingCapacity = maxWorldDeltas;
                        if (hasHistory)
                        {
                            int historyTake = Math.Min(remainingCapacity, conn.WorldSyncEdits.Count - conn.WorldSyncOffset);
                            worldChunk.AddRange(conn.WorldSyncEdits.GetRange(conn.WorldSyncOffset, historyTake));
                            conn.WorldSyncOffset += historyTake;
                            remainingCapacity -= historyTake;
                        }
                        if (remainingCapacity > 0 && conn.WorldSyncTailOffset < conn.WorldSyncTail.Count)
                        {
                            int tailTake = Math.Min(remainingCapacity, conn.WorldSyncTail.Count - conn.WorldSyncTailOffset);
                            worldChunk.AddRange(conn.WorldSyncTail.GetRange(conn.WorldSyncTailOffset, tailTake));
                            conn.WorldSyncTailOffset += tailTake;
                        }
                        conn.WorldSyncSent += worldChunk.Count;
                        int historyRemaining = conn.WorldSyncEdits == null ? 0 : Math.Max(0, conn.WorldSyncEdits.Count - conn.WorldSyncOffset);
                        int tailRemaining = Math.Max(0, conn.WorldSyncTail.Count - conn.WorldSyncTailOffset);
                        int pending = historyRemaining + tailRemaining;
                        // This client's chunk replaces snap.BlockDeltas in its message, so live
                        // deltas reach it only if they were appended to its tail above.
                        snap.BlockDeltas = worldChunk;
                        snap.WorldEditSyncRemaining = pending;
                        snap.WorldEditSyncTotal = conn.WorldSyncSent + pending;
                        // Encoded immediately because snap is rewritten for the next client.
                        data = NetIO.EncodeMsg(NetMsg.Snapshot, w => NetIO.WriteSnapshot(w, snap));
                        Interlocked.Add(ref _worldSyncDeltasSent, worldChunk.Count);
                        // With nothing pending, the cursors reset and WorldSyncEdits becomes null,
                        // so later calls send this client the shared live message.
                        // WorldSyncCaptured stays true, so the client is not captured again.
                        if (pending == 0)
                        {
                            conn.WorldSyncEdits = null;
                            conn.WorldSyncOffset = 0;
                            conn.WorldSyncTail.Clear();
                            conn.WorldSyncTailOffset = 0;
                        }
                    }
                    else
                    {
                        // Every caught-up client shares one message, built on first need, that
                        // carries the live deltas and zero sync counts.
                        if (messageWithoutWorldDeltas == null)
                        {
                            snap.BlockDeltas = liveDeltas;
                            snap.WorldEditSyncTotal = 0;
                            snap.WorldEditSyncRemaining = 0;
                            messageWithoutWorldDeltas = NetIO.EncodeMsg(NetMsg.Snapshot, w => NetIO.WriteSnapshot(w, snap));
                        }
                        data = messageWithoutWorldDeltas;
                    }
                    bool enqueued = false;
                    lock (conn.SendLock)
                    {
                        if (conn.SendQueue.Count < Conn.MaxQueuedSnapshots)
                        {
                            conn.SendQueue.Enqueue(data);
                            enqueued = true;
                        }
                    }
                    if (enqueued) conn.SendSignal.Set();
                    else
                    {
                        // Same overflow handling as Broadcast: a full queue closes and removes the
                        // client.
                        conn.Disconnected = true;
                        try { conn.Tcp.Close(); } catch { }
                        _conns.RemoveAt(i);
                    }
                }
            }

            // Restores the snapshot fields the loop overwrote, leaving the caller's object as it
            // was passed in.
            snap.BlockDeltas = liveDeltas;
            snap.WorldEditSyncTotal = originalTotal;
            snap.WorldEditSyncRemaining = originalRemaining;
        }

        /// <summary>
        /// Reopening a world replaces its chunks with newly loaded objects, so the
        /// host must capture that world's existing edits again for every joiner.
        /// </summary>
        public void ResetWorldSyncForAll()
        {
            // Clearing WorldSyncCaptured makes the next BroadcastWithWorldSync capture the
            // reopened world for every live client. Any half-sent old history and tail are
            // dropped.
            lock (_lock)
            {
                foreach (var conn in _conns)
                {
                    if (!conn.HandshakeComplete || conn.Disconnected) continue;
                    conn.WorldSyncCaptured = false;
                    conn.WorldSyncEdits = null;
                    conn.WorldSyncOffset = 0;
                    conn.WorldSyncTail.Clear();
                    conn.WorldSyncTailOffset = 0;
                    conn.WorldSyncSent = 0;
                }
            }
        }

        public void Dispose()
        {
            // Clearing _running first lets each loop exit on the exceptions raised in its blocking
            // call when the listener, the UDP socket and the client sockets close. The signal
            // wakes each send thread.
            _running = false;
            try { _listener.Stop(); } catch { }
            try { _discoverySocket?.Close(); } catch { }
            lock (_lock)
            {
                foreach (var c in _conns) { c.Disconnected = true; c.SendSignal.Set(); try { c.Tcp.Close(); } catch { } }
                _conns.Clear();
            }
        }

        /// <summary>Best LAN-facing IPv4 addresses for the invite dialog.</summary>
        public static string[] GetLocalIPs()
        {
            var results = new List<(int rank, string ip)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                    var props = nic.GetIPProperties();
                    // APIPA link-local is not a valid join target, but an adapter may have
                    // multiple unicast addresses on the same subnet.  Keep every usable one.
                    bool gateway = false;
                    foreach (var gw in props.GatewayAddresses)
                    {
                        // Only a non-zero IPv4 gateway counts toward the gateway bonus.
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any))
                        {
                            gateway = true;
                            break;
                        }
                    }
                    foreach (var ua in props.UnicastAddresses)
                    {
                        var ip = ua.Address;
                        if (!IsUsableLanAddress(ip)) continue;
                        string text = ip.ToString();
                        // An address listed on more than one adapter is kept once, with the rank
                        // from the first adapter that listed it.
                        if (!seen.Add(text)) continue;
                        int rank = (IsPrivateLanAddress(ip) ? 100 : 0) + (gateway ? 40 : 0);
                        // Prefer real adapters over virtual/hotspot adapters on the same subnet.
                        if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
                            nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                            rank += 20;
                        results.Add((rank, text));
                    }
                }
            }
            catch { }
            results.Sort((a, b) =>
            {
                int c = b.rank.CompareTo(a.rank);
                return c != 0 ? c : string.Compare(a.ip, b.ip, StringComparison.OrdinalIgnoreCase);
            });
            // If enumeration fails or finds nothing usable, loopback is returned so the list is
            // never empty.
            if (results.Count == 0) return new[] { "127.0.0.1" };
            var arr = new string[results.Count];
            for (int i = 0; i < results.Count; i++) arr[i] = results[i].ip;
            return arr;
        }

        public static bool IsUsableLanAddress(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast)) return false;
            var b = ip.GetAddressBytes();
            return !(b[0] == 169 && b[1] == 254);
        }

        /// <summary>True for RFC1918 LAN addresses normally selected by joiners for the invite.</summary>
        public static bool IsPrivateLanAddress(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            var b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        private void ReceivePlanetary(int peer, NetPlanetaryInput input)
        {
            // Keyed by slot, so a new message replaces that slot's previous input.
            lock (_lock) _planetInputs[peer] = input;
        }

        public List<(int peer, NetPlanetaryInput input)> ReadPlanetaryInputs()
        {
            // Returns a copy taken under the lock. Entries stay until replaced, so repeated reads
            // return them again.
            lock (_lock)
            {
                var list = new List<(int peer, NetPlanetaryInput input)>();
                foreach (var kv in _planetInputs) list.Add((kv.Key, kv.Value));
                return list;
            }
        }

        public int[] ConnectedPeerSlots()
        {
            lock (_lock)
            {
                var slots = new List<int>();
                // Lists only live, handshaken clients, the same rule ConnectedCount uses.
                foreach (var c in _conns) if (c.HandshakeComplete && !c.Disconnected) slots.Add(c.Slot);
                return slots.ToArray();
            }
        }

        public bool SendPlanetarySnapshot(int peer, NetPlanetarySnapshot snapshot)
        {
            // Encoded before taking _lock, which keeps the time spent holding the lock short.
            var data = NetIO.EncodeMsg(NetMsg.PlanetarySnapshot, w => NetIO.WritePlanetarySnapshot(w, snapshot));
            lock (_lock)
            {
                foreach (var c in _conns)
                {
                    // Returns at the first live, handshaken client with this slot. It returns
                    // false when none matches or that client's queue already holds 24 messages,
                    // and unlike Broadcast a full queue does not close the client.
                    if (c.Slot != peer || !c.HandshakeComplete || c.Disconnected) continue;
                    lock (c.SendLock)
                    {
                        if (c.SendQueue.Count >= Conn.MaxQueuedSnapshots) return false;
                        c.SendQueue.Enqueue(data);
                    }
                    c.SendSignal.Set();
                    return true;
                }
            }
            return false;
        }

    }
}
