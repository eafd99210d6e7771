/*
 * Runs the block-based circuit simulation and the city-builder mode for a simulation. On the host,
 * UpdateCircuitEngine rebuilds a snapshot of circuit cells at most every 0.15 seconds. It buckets
 * the cells on X/Z, finds which emitters are active, and spreads power breadth-first to receivers,
 * relays and delays. It then writes lights, doors and machines back into the world. Conveyor state
 * is either computed locally or taken from the host's network list on a LAN client. The
 * city-builder half opens an overhead camera, feeds it per-frame input, and lands the player
 * figure under the camera focus when building ends.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Lazily yields one running/stopped entry per conveyor in the last snapshot. A conveyor
        /// runs unless a source controls it, and it also runs when it is controlled and powered.
        /// LAN clients and a missing world yield nothing.
        /// </summary>
        public IEnumerable<NetCircuitConveyor> CaptureCircuitConveyors()
        {
            if (LanClientActive) yield break;
            World world = World;
            if (world == null) yield break;
            // The staleness check runs only when enumeration starts, because this is an iterator.
            // A changed circuit revision or changed machine settings asks for a refresh before the
            // cached sets are read.
            if (_circuitSnapshotRevision != world.CircuitRevision
                || _circuitSettingsFingerprint != CircuitSettingsFingerprint())
                RequestCircuitRefresh();
            foreach (World.CircuitCell cell in _circuitCells)
            {
                if (!IsConveyor(cell.Block)) continue;
                long key = PackPos(cell.X, cell.Y, cell.Z);
                yield return new NetCircuitConveyor(
                    cell.X, cell.Y, cell.Z,
                    !_controlledCircuitCells.Contains(key)
                    || _poweredCircuitCells.Contains(key));
            }
        }

        /// <summary>
        /// Replaces the client's conveyor states with the host's list, all or nothing. It returns
        /// false on the host, on null, on more than 32768 entries, or on any bad entry.
        /// </summary>
        public bool ApplyNetworkCircuitConveyors(
            IReadOnlyList<NetCircuitConveyor> states)
        {
            if (!LanClientActive || states == null || states.Count > 32768)
                return false;
            // The list is first staged in a separate dictionary. An out-of-bounds position or a
            // duplicate position (TryAdd fails) rejects the whole list and leaves the previously
            // received states untouched.
            _incomingCircuitConveyors.Clear();
            foreach (NetCircuitConveyor state in states)
            {
                if (!World.InBounds(state.X, state.Y, state.Z)
                    || !_incomingCircuitConveyors.TryAdd(
                        PackPos(state.X, state.Y, state.Z), state.Running))
                    return false;
            }
            _receivedCircuitConveyors.Clear();
            foreach (KeyValuePair<long, bool> state in _incomingCircuitConveyors)
                _receivedCircuitConveyors[state.Key] = state.Value;
            return true;
        }

        /// <summary>
        /// Counts down the hold time of pressed buttons and releases each one whose time has run
        /// out. A timer is dropped without effect when its block is gone, unknown, or no longer
        /// pressed.
        /// </summary>
        private void UpdateKnownMomentaryButtons(float dt)
        {
            if (LanClientActive || _buttonTimers.Count == 0) return;
            _expiredButtons.Clear();
            _buttonScanKeys.Clear();
            // The keys are copied first so the timer dictionary can be written inside the loop.
            // Removals are deferred to the end for the same reason.
            _buttonScanKeys.AddRange(_buttonTimers.Keys);
            foreach (long key in _buttonScanKeys)
            {
                UnpackPos(key, out int x, out int y, out int z);
                if (!World.InBounds(x, y, z)
                    || !World.TryGetKnownBlock(x, y, z, out BlockType block)
                    || block != BlockType.KnopIngedrukt)
                {
                    _expiredButtons.Add(key);
                    continue;
                }
                // A negative dt is treated as zero, so a bad frame time never lengthens a press.
                float remaining = _buttonTimers[key] - MathF.Max(0f, dt);
                if (remaining <= 0f)
                {
                    SetCircuitState(x, y, z, BlockType.Knop);
                    _expiredButtons.Add(key);
                }
                else _buttonTimers[key] = remaining;
            }
            foreach (long key in _expiredButtons) _buttonTimers.Remove(key);
            _expiredButtons.Clear();
            _buttonScanKeys.Clear();
        }

        /// <summary>
        /// Hashes every machine setting with 64-bit FNV-1a style mixing. Callers compare the result
        /// with the value saved after the last scan to spot setting changes. The result depends on
        /// the order in which MachineSettings enumerates, and negative values wrap through the uint
        /// cast.
        /// </summary>
        private ulong CircuitSettingsFingerprint()
        {
            ulong hash = 14695981039346656037UL;
            foreach (var item in MachineSettings)
            {
                hash ^= unchecked((ulong)item.Key);
                hash *= 1099511628211UL;
                hash ^= unchecked((uint)item.Value);
                hash *= 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Returns a source's reach in blocks. Blocks with an adjustable range use their stored
        /// setting; all others, and adjustable blocks without a setting, use index 1. The index is
        /// clamped, so a stored 9 against a 4-entry SignalRanges reads entry 3.
        /// </summary>
        private int CircuitSourceRange(World.CircuitCell cell)
        {
            int setting = HasAdjustableRange(cell.Block)
                && MachineSettings.TryGetValue(
                    PackPos(cell.X, cell.Y, cell.Z), out int value)
                    ? value : 1;
            return SignalRanges[Math.Clamp(setting, 0, SignalRanges.Length - 1)];
        }

        // Bucket positions on X/Z once per full refresh so each
        // wire/source lookup touches only nearby buckets.
        private void IndexCircuitCells()
        {
            // Buckets from the previous refresh are emptied and returned to the pool, so repeated
            // refreshes reuse the lists instead of allocating new ones.
            foreach (List<int> bucket in _circuitBins.Values)
            {
                bucket.Clear();
                _circuitBinPool.Add(bucket);
            }
            _circuitBins.Clear();
            for (int i = 0; i < _circuitCells.Count; i++)
            {
                World.CircuitCell cell = _circuitCells[i];
                long key = CircuitBinKey(cell.X, cell.Z);
                if (!_circuitBins.TryGetValue(key, out List<int> bucket))
                {
                    int pooled = _circuitBinPool.Count - 1;
                    if (pooled >= 0)
                    {
                        bucket = _circuitBinPool[pooled];
                        _circuitBinPool.RemoveAt(pooled);
                    }
                    else bucket = new List<int>();
                    _circuitBins[key] = bucket;
                }
                // Buckets hold indices into _circuitCells, so they are only valid until the next
                // CollectCircuitCells call refills that list.
                bucket.Add(i);
            }
        }

        /// <summary>
        /// Fills _circuitNeighbors with the indices of every cell within the source's range as a
        /// sphere, boundary included. The source itself is in the result because its distance is 0.
        /// </summary>
        private void CollectCircuitNeighbors(World.CircuitCell source)
        {
            _circuitNeighbors.Clear();
            int range = CircuitSourceRange(source);
            int rangeSquared = range * range;
            // Bins are 16 blocks wide. A source at X=100 with range 10 covers X 90..110, which is
            // bins 90>>4=5 through 110>>4=6. The 0..16383 clamp keeps the bin numbers
            // non-negative.
            int minBinX = Math.Max(0, source.X - range) >> 4;
            int maxBinX = Math.Min(16383,
                source.X + range) >> 4;
            int minBinZ = Math.Max(0, source.Z - range) >> 4;
            int maxBinZ = Math.Min(16383,
                source.Z + range) >> 4;
            for (int binX = minBinX; binX <= maxBinX; binX++)
                for (int binZ = minBinZ; binZ <= maxBinZ; binZ++)
                {
                    // This key is built inline and must match the CircuitBinKey formula used by
                    // IndexCircuitCells, or the lookups miss every bucket.
                    if (!_circuitBins.TryGetValue(
                        ((long)binX << 32) ^ (uint)binZ,
                        out List<int> bucket)) continue;
                    foreach (int candidateIndex in bucket)
                    {
                        World.CircuitCell candidate =
                            _circuitCells[candidateIndex];
                        int dx = candidate.X - source.X;
                        int dy = candidate.Y - source.Y;
                        int dz = candidate.Z - source.Z;
                        // Y is only checked here, because bins are flat columns over X/Z.
                        if (dx * dx + dy * dy + dz * dz <= rangeSquared)
                            _circuitNeighbors.Add(candidateIndex);
                    }
                }
        }

        /// <summary>
        /// Gathers the positions that can press plates and trip motion sensors. The local player
        /// count is clamped to 1..4 and slots are 1-based. A remote player counts only with a
        /// positive slot and a fully finite position.
        /// </summary>
        private void CollectCircuitVisitors()
        {
            _circuitVisitors.Clear();
            int players = Math.Clamp(LocalPlayers, 1, 4);
            for (int slot = 1; slot <= players; slot++)
                _circuitVisitors.Add(PlayerByIndex(slot).Position);
            var remote = RemotePlayers;
            if (remote != null) foreach (NetRemotePlayer player in remote)
                    if (player.Slot > 0 && float.IsFinite(player.Pos.X)
                        && float.IsFinite(player.Pos.Y)
                        && float.IsFinite(player.Pos.Z))
                        _circuitVisitors.Add(player.Pos);
        }

        /// <summary>
        /// A visitor presses a plate when its floored foot cell is the plate's cell or the cell
        /// directly above it. A position of (3.7, 5.0, 8.2) floors to (3,5,8), which presses plates
        /// at (3,4,8) and (3,5,8).
        /// </summary>
        private bool StandingOnCircuitPlate(World.CircuitCell plate)
        {
            foreach (Vector3 position in _circuitVisitors)
            {
                int footX = (int)MathF.Floor(position.X);
                int footY = (int)MathF.Floor(position.Y);
                int footZ = (int)MathF.Floor(position.Z);
                if (footX == plate.X && footZ == plate.Z
                    && (footY == plate.Y || footY == plate.Y + 1)) return true;
            }
            return false;
        }

        /// <summary>
        /// Measures from the centre of the sensor block in X/Z and from its bottom in Y. It is true
        /// for any visitor within 4 blocks, since 16 is 4 squared.
        /// </summary>
        private bool VisitorNearCircuitSensor(World.CircuitCell sensor)
        {
            foreach (Vector3 position in _circuitVisitors)
            {
                float dx = position.X - sensor.X - 0.5f;
                float dy = position.Y - sensor.Y;
                float dz = position.Z - sensor.Z - 0.5f;
                if (dx * dx + dy * dy + dz * dz
                    <= 16f) return true;
            }
            return false;
        }

        private static bool IsCircuitSource(BlockType block)
        {
            // Sources are the blocks whose receivers in range become controlled. Vertrager counts
            // as a source even though it has no adjustable range.
            return HasAdjustableRange(block) || block == BlockType.Vertrager;
        }

        /// <summary>
        /// Adding to the _circuitEmitters set first means a cell enters the frontier at most once
        /// per scan. This stops relays that feed each other from looping forever.
        /// </summary>
        private void QueueCircuitEmitter(int index)
        {
            World.CircuitCell cell = _circuitCells[index];
            if (_circuitEmitters.Add(PackPos(cell.X, cell.Y, cell.Z)))
                _circuitFrontier.Enqueue(index);
        }

        /// <summary>
        /// Per-frame circuit step, run on the host only. Every call ticks the timers with dt; a
        /// full scan and propagation runs only when the scan timer has expired.
        /// </summary>
        private void UpdateCircuitEngine(float dt)
        {
            if (LanClientActive) return;
            World world = World;
            if (world == null) return;

            // dt is limited to 0..1 seconds, and non-finite values become 0. One long stall
            // therefore cannot skip more than a second of timers.
            dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 1f) : 0f;
            if (dt > 0f)
            {
                _machineTickKeys.Clear();
                _machineTickKeys.AddRange(_machineCooldown.Keys);
                foreach (long key in _machineTickKeys)
                {
                    // Machine cooldowns are removed once they expire. The apply pass treats a
                    // missing entry as ready.
                    float remaining = _machineCooldown[key] - dt;
                    if (remaining <= 0f) _machineCooldown.Remove(key);
                    else _machineCooldown[key] = remaining;
                }
                _machineTickKeys.Clear();

                _machineTickKeys.AddRange(_delayTimers.Keys);
                foreach (long key in _machineTickKeys)
                    _delayTimers[key] = MathF.Max(0f, _delayTimers[key] - dt);

                _circuitPulseClock += dt;
                float pulsePeriod = 0.8f;
                // The blink clock flips every 0.8 seconds, so a Knippertimer is on for 0.8 s and
                // off for 0.8 s. Subtracting whole periods keeps the leftover time, so frames up
                // to 1 s can cause one or two flips.
                while (_circuitPulseClock >= pulsePeriod)
                {
                    _circuitPulseClock -= pulsePeriod;
                    _circuitPulseOn = !_circuitPulseOn;
                }
            }

            // With dt of 0 the timer is not advanced. A scan still runs if something has set the
            // timer to 0, as OnCircuitIdentityChanged does.
            _circuitScanTimer -= dt;
            if (_circuitScanTimer > 0f) return;
            _circuitScanTimer = 0.15f;
            // Refills the cell snapshot from the world. The bins and visitor positions are then
            // rebuilt to match it before any neighbour query.
            world.CollectCircuitCells(_circuitCells);
            CircuitVisitedCells = _circuitCells.Count;
            IndexCircuitCells();
            CollectCircuitVisitors();

            _circuitFrontier.Clear();
            _circuitEmitters.Clear();
            _poweredCircuitCells.Clear();
            _controlledCircuitCells.Clear();
            _currentControlledLights.Clear();
            _triggeredDelays.Clear();
            // Counts as dark for the first tenth of the Time.Day cycle and after 0.65 of it. Night
            // sensors emit only then.
            bool dark = Time.Day < 0.10f || Time.Day > 0.65f;

            for (int i = 0; i < _circuitCells.Count; i++)
            {
                World.CircuitCell cell = _circuitCells[i];
                BlockType block = cell.Block;
                long key = PackPos(cell.X, cell.Y, cell.Z);
                // Plates are resolved first, from who is standing on them. The world block and the
                // cached cell are both updated, so the emitter test and the later passes see the
                // new state in this same scan.
                if (block == BlockType.Drukplaat
                    || block == BlockType.DrukplaatIngedrukt)
                {
                    BlockType desired = StandingOnCircuitPlate(cell)
                        ? BlockType.DrukplaatIngedrukt
                        : BlockType.Drukplaat;
                    block = desired;
                    if (cell.Block != desired)
                        SetCircuitState(cell.X, cell.Y, cell.Z, desired);
                    cell = new World.CircuitCell(
                        cell.X, cell.Y, cell.Z, desired);
                    _circuitCells[i] = cell;
                }
                // A pressed button seen without a timer, for example one pressed elsewhere or
                // loaded pressed, gets 1.25 s before UpdateKnownMomentaryButtons releases it.
                if (block == BlockType.KnopIngedrukt
                    && !_buttonTimers.ContainsKey(key))
                    _buttonTimers[key] = 1.25f;
                bool emitter = block == BlockType.SchakelaarAan ||
                    block == BlockType.DrukplaatIngedrukt ||
                    block == BlockType.KnopIngedrukt ||
                    (block == BlockType.Nachtsensor && dark) ||
                    (block == BlockType.Knippertimer && _circuitPulseOn) ||
                    (block == BlockType.Regensensor
                        && Weather.State == Weather.Kind.Rain) ||
                    (block == BlockType.Bewegingsmelder
                        && VisitorNearCircuitSensor(cell));
                if (emitter) QueueCircuitEmitter(i);
                // Every source marks the receivers within its range as controlled, whether or not
                // it is emitting. That is what lets a switched-off source turn its lights off
                // instead of leaving them as they were.
                if (IsCircuitSource(block))
                {
                    CollectCircuitNeighbors(cell);
                    foreach (int neighborIndex in _circuitNeighbors)
                    {
                        World.CircuitCell neighbor = _circuitCells[neighborIndex];
                        if (CircuitBlocks.IsReceiver(neighbor.Block))
                            _controlledCircuitCells.Add(PackPos(
                                neighbor.X, neighbor.Y, neighbor.Z));
                    }
                }
            }

            // Breadth-first spread of power. Every emitter powers all receivers within its own
            // range. Signaalblok cells pass power on straight away. Vertrager cells pass it on
            // only once their delay timer exists and has counted down to zero.
            while (_circuitFrontier.Count > 0)
            {
                int index = _circuitFrontier.Dequeue();
                World.CircuitCell cell = _circuitCells[index];
                CollectCircuitNeighbors(cell);
                foreach (int neighborIndex in _circuitNeighbors)
                {
                    // The emitter finds itself among its neighbours at distance 0, so it is
                    // skipped to avoid powering or queuing itself.
                    if (neighborIndex == index) continue;
                    World.CircuitCell neighbor = _circuitCells[neighborIndex];
                    long key = PackPos(neighbor.X, neighbor.Y, neighbor.Z);
                    if (CircuitBlocks.IsReceiver(neighbor.Block))
                        _poweredCircuitCells.Add(key);
                    if (neighbor.Block == BlockType.Signaalblok)
                        QueueCircuitEmitter(neighborIndex);
                    else if (neighbor.Block == BlockType.Vertrager)
                    {
                        // A Vertrager reached for the first time has no timer, so it does not
                        // relay this scan. Its timer is created below and counts down over the
                        // following frames.
                        _triggeredDelays.Add(key);
                        if (_delayTimers.TryGetValue(key, out float wait)
                            && wait <= 0f)
                            QueueCircuitEmitter(neighborIndex);
                    }
                }
            }

            _machineTickKeys.Clear();
            _machineTickKeys.AddRange(_delayTimers.Keys);
            // Delays that lost their input this scan lose their timer. When input returns they
            // start the full wait again.
            foreach (long key in _machineTickKeys)
                if (!_triggeredDelays.Contains(key))
                    _delayTimers.Remove(key);
            foreach (long key in _triggeredDelays)
            {
                if (_delayTimers.ContainsKey(key)) continue;
                // A newly triggered delay waits the DelaySeconds entry for its setting. It uses
                // index 0 when it has no setting, and out-of-range settings are clamped to the
                // last entry.
                int setting = MachineSettings.TryGetValue(key, out int value)
                    ? value : 0;
                _delayTimers[key] = DelaySeconds[
                    Math.Clamp(setting, 0, DelaySeconds.Length - 1)];
            }

            foreach (World.CircuitCell cell in _circuitCells)
            {
                // Cells whose live block is unknown or has changed since the snapshot are skipped.
                // This way the apply pass never overwrites a block edited after the scan.
                if (!World.TryGetKnownBlock(cell.X, cell.Y, cell.Z, out BlockType active)
                    || active != cell.Block) continue;
                long key = PackPos(cell.X, cell.Y, cell.Z);
                bool on = _poweredCircuitCells.Contains(key);

                if (CircuitBlocks.TryGetLightState(cell.Block, out bool currentlyOn))
                {
                    bool controlled = _controlledCircuitCells.Contains(key);
                    if (controlled) _currentControlledLights.Add(key);
                    // A controlled light follows power. A light that was controlled on the last
                    // scan but no longer is gets turned off. An uncontrolled light keeps its
                    // current state.
                    bool desiredOn = controlled ? on
                        : _lastControlledLights.Contains(key) ? false
                        : currentlyOn;
                    if (CircuitBlocks.TrySetLightState(
                        cell.Block, desiredOn, out BlockType desired)
                        && desired != cell.Block)
                        SetCircuitState(cell.X, cell.Y, cell.Z, desired);
                }
                else if (cell.Block == BlockType.Deur ||
                    cell.Block == BlockType.DeurOpen)
                {
                    BlockType desired = on ? BlockType.DeurOpen : BlockType.Deur;
                    // Opening a door is always applied. Closing happens only when
                    // CanRestoreBuildUndoBlock allows Deur to replace the open door at that spot.
                    if (desired != cell.Block
                        && (desired == BlockType.DeurOpen
                        || CanRestoreBuildUndoBlock(
                        desired, cell.Block, cell.X, cell.Y, cell.Z)))
                        SetCircuitState(cell.X, cell.Y, cell.Z, desired);
                }
                else if (cell.Block == BlockType.Vertrager
                    || cell.Block == BlockType.Bouwer)
                {
                    // Losing power clears the cooldown, so the next powered scan runs the machine
                    // at once. While powered, it runs at most once per 0.6 s, and never on a
                    // zero-dt call.
                    if (!on) { _machineCooldown.Remove(key); continue; }
                    if (dt == 0f) continue;
                    if (_machineCooldown.TryGetValue(key, out float cooldown)
                        && cooldown > 0f) continue;
                    // The chunk under the machine (block coordinates >>4) is loaded before
                    // RunMachine acts at that position.
                    world.Load(cell.X >> 4, cell.Z >> 4);
                    _machineCooldown[key] = 0.6f;
                    RunMachine(cell.X, cell.Y, cell.Z, cell.Block, key);
                }
            }
            // Saves this scan's controlled lights for the next scan's rule on lights that have
            // just lost control. It also saves the revision and settings hash that the staleness
            // checks compare against.
            _lastControlledLights.Clear();
            _lastControlledLights.UnionWith(_currentControlledLights);
            _circuitSnapshotRevision = world.CircuitRevision;
            _circuitSettingsFingerprint = CircuitSettingsFingerprint();
        }

        /// <summary>
        /// Tells a conveyor whether to move. With no world, it always moves. On a LAN client a
        /// position missing from the host's list counts as running. On the host, the rule is the
        /// same as in CaptureCircuitConveyors.
        /// </summary>
        private bool CircuitConveyorRunning(int x, int y, int z)
        {
            if (World == null) return true;
            if (!LanClientActive)
            {
                if (_circuitSnapshotRevision != World.CircuitRevision
                    || _circuitSettingsFingerprint
                        != CircuitSettingsFingerprint())
                    RequestCircuitRefresh();
            }
            long key = PackPos(x, y, z);
            return LanClientActive
                ? !_receivedCircuitConveyors.TryGetValue(
                    key, out bool received) || received
                : !_controlledCircuitCells.Contains(key)
                    || _poweredCircuitCells.Contains(key);
        }

        /// <summary>
        /// Called when the block at a position changes identity. It drops every piece of
        /// per-position circuit state so a new block does not inherit old settings or timers. It
        /// also zeroes the scan timer so the next engine step rescans.
        /// </summary>
        private void OnCircuitIdentityChanged(int x, int y, int z)
        {
            long key = PackPos(x, y, z);
            RemoveCircuitDevice(x, y, z);
            MachineSettings.Remove(key);
            _delayTimers.Remove(key);
            _buttonTimers.Remove(key);
            _machineCooldown.Remove(key);
            ClearPendingCircuitSettingsAt(x, y, z);
            CircuitSettingsDirty = true;
            _circuitScanTimer = 0f;
        }

        /// <summary>
        /// True while the position chosen for the settings panel is in bounds and still holds a
        /// circuit block.
        /// </summary>
        public bool IsCircuitSettingsTargetValid
        {
            get
            {
                World world = World;
                return world.InBounds(
                        CircuitSettingsX, CircuitSettingsY, CircuitSettingsZ)
                    && CircuitBlocks.IsCircuit(world.Get(
                        CircuitSettingsX, CircuitSettingsY, CircuitSettingsZ));
            }
        }

        /// <summary>
        /// Records the chosen position for the settings panel and marks it open and dirty. It does
        /// nothing for positions without a circuit block.
        /// </summary>
        public bool TryOpenCircuitSettings(int x, int y, int z)
        {
            World world = World;
            if (!world.InBounds(x, y, z)
                || !CircuitBlocks.IsCircuit(world.Get(x, y, z))) return false;
            CircuitSettingsX = x;
            CircuitSettingsY = y;
            CircuitSettingsZ = z;
            CircuitSettingsOpen = CircuitSettingsDirty = true;
            return true;
        }

        /// <summary>
        /// Only metre values that exactly equal an entry of SignalRanges are accepted. The entry's
        /// index is what gets stored and queued, so a value between two entries is rejected rather
        /// than rounded.
        /// </summary>
        public bool TrySetCircuitRange(int x, int y, int z, int meters)
        {
            World world = World;
            if (!world.InBounds(x, y, z)
                || !HasAdjustableRange(world.Get(x, y, z))) return false;
            int setting = Array.IndexOf(SignalRanges, meters);
            if (setting < 0) return false;
            MachineSettings[PackPos(x, y, z)] = setting;
            QueueCircuitSettingChange(x, y, z, setting);
            CircuitSettingsDirty = true;
            LastCraft = $"Bereik ingesteld op {meters} meter, ook naar boven en beneden.";
            RequestCircuitRefresh();
            return true;
        }

        public bool TrySetCircuitMachineSetting(int x, int y, int z, int index)
        {
            World world = World;
            if (!world.InBounds(x, y, z)) return false;
            BlockType block = world.Get(x, y, z);
            // The valid index range depends on the block: BuilderBlocks for Bouwer, DelaySeconds
            // for Vertrager. Any other block gets a limit of 0, so every index is rejected.
            int limit = block == BlockType.Bouwer ? BuilderBlocks.Length
                : block == BlockType.Vertrager ? DelaySeconds.Length : 0;
            if (index < 0 || index >= limit) return false;
            MachineSettings[PackPos(x, y, z)] = index;
            QueueCircuitSettingChange(x, y, z, index);
            CircuitSettingsDirty = true;
            LastCraft = block == BlockType.Bouwer
                ? "Bouwer maakt: " + BlockRegistry.Get(BuilderBlocks[index]).Name
                : $"Vertrager wacht {DelaySeconds[index]} seconden.";
            // The running delay at this position is cleared, so a new Vertrager wait takes effect
            // from a fresh start on its next trigger.
            ResetCircuitDelay(x, y, z);
            RequestCircuitRefresh();
            return true;
        }

        /// <summary>Sets a new range in metres on the source at a position; see TrySetCircuitRange.</summary>
        public bool SetSourceRange(int x, int y, int z, int meters) => TrySetCircuitRange(x, y, z, meters);

        /// <summary>Picks a machine's choice by index; see TrySetCircuitMachineSetting.</summary>
        public bool SetMachineSetting(int x, int y, int z, int index) => TrySetCircuitMachineSetting(x, y, z, index);

        /// <summary>Turns a lamp on or off by hand; see TryToggleCircuitLight.</summary>
        public bool TryToggleCircuitControl(int x, int y, int z) => TryToggleCircuitLight(x, y, z);

        /// <summary>Flips a switch; see ToggleSwitch.</summary>
        public bool TryToggleSwitchState(int x, int y, int z) => ToggleSwitch(x, y, z);

        /// <summary>
        /// Turns the device whose settings are open to a new direction, keeping its kind and
        /// length. The message says what changed or why it could not.
        /// </summary>
        public bool TrySetDeviceRotation(int rotation, out string message)
        {
            // Works on the device at the open settings position. Its current span is turned back
            // into an index so that only the rotation changes.
            if (!TryGetCircuitDevice(CircuitSettingsX, CircuitSettingsY, CircuitSettingsZ, out CircuitDeviceView view))
            {
                message = "Kies eerst een apparaat.";
                return false;
            }
            bool done = TrySetCircuitDeviceSettings(view.Kind, rotation, Array.IndexOf(CircuitDevices.Spans, view.Span));
            // On failure the message is whatever TrySetCircuitDeviceSettings left in LastCraft.
            message = done ? "Richting aangepast." : LastCraft;
            return done;
        }

        /// <summary>
        /// Gives the device whose settings are open a new length by index into CircuitDevices.Spans,
        /// keeping its kind and direction.
        /// </summary>
        public bool TrySetDeviceSpan(int spanIndex, out string message)
        {
            if (!TryGetCircuitDevice(CircuitSettingsX, CircuitSettingsY, CircuitSettingsZ, out CircuitDeviceView view))
            {
                message = "Kies eerst een apparaat.";
                return false;
            }
            bool done = TrySetCircuitDeviceSettings(view.Kind, view.Rotation, spanIndex);
            // The unsigned cast makes a negative index fail the bounds test as well, so the span
            // text is only built for a valid index.
            message = done && (uint)spanIndex < (uint)CircuitDevices.Spans.Length
                ? $"Lengte ingesteld op {CircuitDevices.Spans[spanIndex]}." : LastCraft;
            return done;
        }

        public bool TrySetCircuitDeviceSettings(
            CircuitDeviceKind kind, int rotation, int spanIndex)
        {
            return TrySetCircuitDeviceSettings(
                CircuitSettingsX, CircuitSettingsY, CircuitSettingsZ,
                kind, rotation, spanIndex);
        }

        /// <summary>
        /// TryConfigureCircuitDevice validates the change and reports why it failed. On success,
        /// kind, rotation and span index are packed into one setting value by CircuitDevices.Encode
        /// and queued.
        /// </summary>
        public bool TrySetCircuitDeviceSettings(
            int x, int y, int z, CircuitDeviceKind kind,
            int rotation, int spanIndex)
        {
            if (!TryConfigureCircuitDevice(
                x, y, z, kind, rotation, spanIndex, out string message))
            {
                LastCraft = message;
                return false;
            }
            QueueCircuitSettingChange(
                x, y, z, CircuitDevices.Encode(kind, rotation, spanIndex));
            CircuitSettingsDirty = true;
            RequestCircuitRefresh();
            return true;
        }

        private void ResetCircuitDelay(int x, int y, int z)
        {
            _delayTimers.Remove(PackPos(x, y, z));
        }

        /// <summary>
        /// Writes the on or off switch block directly and asks for a refresh, so receivers follow
        /// on the next scan.
        /// </summary>
        public bool TrySetSwitchPower(int x, int y, int z, bool on)
        {
            World world = World;
            if (!world.InBounds(x, y, z)
                || !CircuitBlocks.IsSwitch(world.Get(x, y, z))) return false;
            world.Set(x, y, z, on ? BlockType.SchakelaarAan : BlockType.Schakelaar);
            CircuitSettingsDirty = true;
            RequestCircuitRefresh();
            LastCraft = on ? "Schakelaar AAN" : "Schakelaar UIT";
            return true;
        }

        /// <summary>
        /// Flips a light by hand. After the refresh request it reads the block back. If the block
        /// no longer holds the flipped state, the message says a nearby switch or sensor controls
        /// this light.
        /// </summary>
        public bool TryToggleCircuitLight(int x, int y, int z)
        {
            World world = World;
            if (!world.InBounds(x, y, z)) return false;
            if (!CircuitBlocks.TryGetLightState(world.Get(x, y, z), out bool tracked))
                return false;
            if (!CircuitBlocks.TrySetLightState(
                world.Get(x, y, z), !tracked, out BlockType changed)) return false;
            world.Set(x, y, z, changed);
            CircuitSettingsDirty = true;
            FurnitureInteractions++;
            RequestCircuitRefresh();
            bool afterToggle = CircuitBlocks.IsLightOn(world.Get(x, y, z));
            LastCraft = afterToggle == !tracked
                ? (afterToggle ? "Lamp AAN" : "Lamp UIT")
                : "Deze lamp volgt een schakelaar of sensor in de buurt. Stel die in om het licht te wijzigen.";
            return true;
        }

        /// <summary>
        /// Turns an always-on light into its switchable off form so circuits can control it. It
        /// fails for any other block.
        /// </summary>
        public bool TryConvertAlwaysOnLight(int x, int y, int z)
        {
            World world = World;
            if (!world.InBounds(x, y, z)
                || !CircuitBlocks.IsAlwaysOnLight(world.Get(x, y, z))) return false;
            if (!CircuitBlocks.TrySetLightState(
                world.Get(x, y, z), false, out BlockType off)) return false;
            world.Set(x, y, z, off);
            CircuitSettingsDirty = true;
            RequestCircuitRefresh();
            LastCraft = "Ook dit licht kan uit. Een schakelaar of sensor in de buurt kan het bedienen.";
            return true;
        }

        /// <summary>
        /// Counts the receivers within SourceRange of a position as a sphere, boundary included. It
        /// reads a fresh capture of world cells rather than the engine's cached snapshot, and a
        /// receiver at the position itself is counted.
        /// </summary>
        public int GetCircuitControlledCount(int x, int y, int z)
        {
            World world = World;
            int range = SourceRange(x, y, z);
            int count = 0;
            foreach (World.CircuitCell cell in world.CaptureCircuitCells())
            {
                int dx = cell.X - x, dy = cell.Y - y, dz = cell.Z - z;
                if (CircuitBlocks.IsReceiver(cell.Block)
                    && dx * dx + dy * dy + dz * dz <= range * range) count++;
            }
            return count;
        }

        public CityBuilderState CityBuilder => _city;
        public bool CityEngaged => _city != null && _city.Engaged;
        public bool CityOpen => _city != null && _city.Open;

        /// Why this simulation cannot host the city builder, or null when it
        /// is available. Only the local, single-player LEGO world can.
        public string CityUnavailableReason()
        {
            // The checks run in order and the first one that fails gives the reason. A player who
            // is both in multiplayer and riding is therefore told about multiplayer.
            if (World.PartWorld == null || Edition != WorldEdition.Parts)
                return "De bouwmodus werkt in de LEGO-werelden.";
            if (LanClientActive || Planetary?.NativeLan != null)
                return "De bouwmodus werkt alleen als je alleen speelt.";
            if (LocalPlayers > 1)
                return "De bouwmodus werkt met één speler op dit scherm.";
            if (AnyMiniGameActive || SharedActivityActive
                || ArcadeActive || BoardGameActive)
                return "Rond eerst het spelletje af. Daarna kun je bouwen.";
            if (LocalPlayerIsAttached(1) || LocalVehicleIndex(1) >= 0
                || FigureCarForLocal(1) >= 0 || InTownVehicleFor(1)
                || IsThemeParkRider(1)
                || World.IsRidingRealTownRide(1)
                || (Planetary?.Actor(1).Mounted ?? false))
                return "Stap eerst uit. Daarna kun je bouwen.";
            if (World.SpaceBodyAt(
                Player.Position.X, Player.Position.Z) != SpaceBody.Earth)
                return "Bouw je stad op aarde.";
            return null;
        }

        private float CityGroundTop(float x, float z)
        {
            // Gives the parts-terrain ground height at the floored column. Without a terrain
            // source it falls back to the player's current height.
            BrickPartsTerrainSource terrain = World.PartsTerrainSource;
            return terrain?.GroundTop(
                (int)MathF.Floor(x), (int)MathF.Floor(z))
                ?? Player.Position.Y;
        }

        /// Opens the builder, or reopens an engaged one.
        public bool CityOpenBuilder()
        {
            // On failure the reason is also shown through LastCraft.
            string reason = CityUnavailableReason();
            if (reason != null)
            {
                LastCraft = reason;
                return false;
            }
            _city ??= new CityBuilderState();
            // The landscape lock callback is attached only if none is set yet.
            if (World.Landscape is CityLandscape landscape
                && landscape.IsLocked == null)
                landscape.IsLocked = CityCellLocked;
            // Only a fresh session starts the camera at the player's position and heading.
            // Reopening an engaged builder keeps the camera where it was.
            if (!_city.Engaged)
            {
                Vector3 from = Player.Position;
                float yaw = LocalCamera(1).Yaw;
                _city.Camera.Begin(from, yaw, CityGroundTop(from.X, from.Z));
                _city.Engaged = true;
                _city.Message = "";
                // The walker is held as long as the builder is engaged.
                PlanetaryRuntime runtime = Planetary;
                if (runtime != null) runtime.Actor(1).Walker.Held = true;
            }
            _city.Open = true;
            // A camera that is zoomed almost all the way in is pushed back out to the opening
            // zoom. Without this, a reopen during the settle-down would close again at once when
            // CityUpdate sees a zoom target of 0.004 or less.
            if (_city.Camera.ZoomTarget < 0.05f)
                _city.Camera.SetZoomTarget(CityOpeningZoom);
            return true;
        }

        /// Back to walking: the figure lands under the camera's focus.
        public void CityWalk()
        {
            // Ends the tools and aims the zoom at 0. The builder stays engaged, and the walker
            // stays held, until CityUpdate sees the camera reach the ground.
            if (_city == null || !_city.Engaged) return;
            CityCancelHand();
            _city.GoHere = false;
            _city.Open = false;
            _city.Camera.SetZoomTarget(0f);
            _city.Pinned = null;
            _city.Ghost = null;
            _city.Selection = null;
            CityLandPlayer();
        }

        /// Where walking stops: the point under the camera's eye, so the
        /// figure is looking at the part of town it ends up standing beside.
        private void CityLandPlayer()
        {
            CityCamera camera = _city.Camera;
            // If no safe landing spot exists under the focus, the player keeps its old position
            // and only a message is shown.
            if (!CityLandingSpot(
                camera.Focus.X, camera.Focus.Z, out Vector3 landing))
            {
                _city.Message =
                    "Hier is geen veilige plek om te staan. Je loopt verder waar je stond.";
                LastCraft = _city.Message;
                return;
            }
            Player player = Player;
            player.Spawn(landing);
            player.Flying = player.Gliding = false;
            player.OnGround = true;
            Camera walking = LocalCamera(1);
            walking.Eye = player.Eye;
            walking.Roll = 0f;
            walking.UseExplicitBasis = false;
            walking.Yaw = camera.Yaw;
            walking.Pitch = -0.12f;
            SetWorldMapTravelCamera(1, walking);
            ResetViewBob(1);
            PlanetaryRuntime runtime = Planetary;
            if (runtime != null)
            {
                // The walker is released briefly so PlaceWorldMapTraveler can move it. It is then
                // held again because the builder is still engaged while the camera settles.
                runtime.Actor(1).Walker.Held = false;
                runtime.PlaceWorldMapTraveler(
                    1, landing, SpaceBody.Earth);
                runtime.Actor(1).Walker.Held = true;
            }
            SyncCameraAfterBuildRescue(1);
            // The rescue may turn the camera; face the builder camera's
            // bearing again.
            walking = LocalCamera(1);
            walking.Yaw = camera.Yaw;
            walking.Pitch = -0.12f;
            SetWorldMapTravelCamera(1, walking);
            // The world is streamed around the new position, which may be far from where the
            // player stood before.
            StreamLocalPlayerWorld(true);
        }

        /// Runs one frame of the builder: the camera, the water, and the
        /// tool under the cursor.
        public void CityUpdate(in CityFrameInput input, float seconds)
        {
            if (_city == null || !_city.Engaged) return;
            CityBuilderState state = _city;
            CityCamera camera = state.Camera;
            if (state.Open)
            {
                // An absolute zoom target is applied before the relative zoom step. Every input
                // value is checked to be finite before use.
                if (input.ZoomTarget is float target
                    && float.IsFinite(target)) camera.SetZoomTarget(target);
                if (float.IsFinite(input.ZoomDelta) && input.ZoomDelta != 0f)
                {
                    // The target before zooming is kept, so ZoomTowards can shift the focus in
                    // proportion to how far the zoom moved.
                    float before = camera.ZoomTarget;
                    camera.AddZoom(Math.Clamp(input.ZoomDelta, -1f, 1f));
                    // A two-finger pinch zooms where it is held; the wheel and
                    // Q/E zoom about the view's middle.
                    if (input.HasZoomAt)
                    {
                        // A pinch is applied only with usable screen coordinates, aspect and field
                        // of view, and only when its ray hits ground within CityPointerReach.
                        if (float.IsFinite(input.ZoomAtX)
                            && float.IsFinite(input.ZoomAtY)
                            && float.IsFinite(input.ZoomAtAspect)
                            && input.ZoomAtAspect > 0f
                            && float.IsFinite(input.ZoomAtFov)
                            && input.ZoomAtFov > 1f)
                        {
                            Vector3 pinch, pinchDir;
                            camera.PointerRay(
                                Math.Clamp(input.ZoomAtX, -1f, 1f),
                                Math.Clamp(input.ZoomAtY, -1f, 1f),
                                input.ZoomAtAspect, input.ZoomAtFov,
                                out pinch, out pinchDir);
                            if (World.CityGroundRay(pinch, pinchDir,
                                CityPointerReach, out Vector3 pinched))
                                camera.ZoomTowards(pinched, before);
                        }
                    }
                    else if (state.Hovering
                        && CityPointerGround(out Vector3 anchor))
                        camera.ZoomTowards(anchor, before);
                }
                // Pan is clamped to ±400 and orbit and tilt to ±3 per frame, so one huge input
                // cannot throw the camera away.
                if (float.IsFinite(input.PanRight)
                    && float.IsFinite(input.PanForward))
                    camera.Pan(
                        Math.Clamp(input.PanRight, -400f,
                            400f),
                        Math.Clamp(input.PanForward, -400f,
                            400f));
                if (float.IsFinite(input.Orbit) && float.IsFinite(input.Tilt))
                    camera.Orbit(
                        Math.Clamp(input.Orbit, -3f, 3f),
                        Math.Clamp(input.Tilt, -3f, 3f));
                // Zooming almost all the way in hands control back to walking. Otherwise the focus
                // is kept inside the build area.
                if (camera.ZoomTarget <= 0.004f)
                    CityWalk();
                else CityClampFocus();
            }
            // The eye position is clamped inside the world before its ground height is read. This
            // way camera.Step gets a valid floor under both the focus and the eye.
            Vector3 eye = camera.Focus - camera.Forward * camera.EyeDistance;
            camera.Step(seconds,
                CityGroundTop(camera.Focus.X, camera.Focus.Z),
                CityGroundTop(
                    Math.Clamp(eye.X, 0f, World.SizeX - 1f),
                    Math.Clamp(eye.Z, 0f, World.SizeZ - 1f)));
            CityStepWater();
            World.TownStoryFocus = camera.Focus;
            if (!state.Open)
            {
                // The camera is still settling back down after the builder
                // closed. Release the figure once it is back on the ground.
                if (camera.Zoom <= 0.001f)
                {
                    state.Engaged = false;
                    World.TownStoryFocus = null;
                    PlanetaryRuntime runtime = Planetary;
                    if (runtime != null) runtime.Actor(1).Walker.Held = false;
                }
                return;
            }
            // Pointer coordinates are clamped to the -1..1 screen range. A tap sets the pointer
            // without marking hover.
            if (input.HasPointer
                && float.IsFinite(input.PointerX)
                && float.IsFinite(input.PointerY))
            {
                state.HasPointer = true;
                if (!input.Tap) state.Hovering = true;
                state.PointerX = Math.Clamp(input.PointerX, -1f, 1f);
                state.PointerY = Math.Clamp(input.PointerY, -1f, 1f);
                if (float.IsFinite(input.PointerAspect) && input.PointerAspect > 0f)
                    state.PointerAspect = input.PointerAspect;
                if (float.IsFinite(input.PointerFov) && input.PointerFov > 1f)
                    state.PointerFov = input.PointerFov;
            }
            if (input.PointerUp)
            {
                state.HasPointer = false;
                state.Hovering = false;
            }
            // Tools run only while the builder is open; the closed case returned above.
            CityUpdateTool(in input, seconds);
        }

        private void CityClampFocus()
        {
            CityCamera camera = _city.Camera;
            if (World.Landscape != null)
            {
                // Keep the focus inside the landscape's build radius.
                int outer = CityLandscape.Centre
                    - World.Landscape.BuildRadius;
                // The focus is kept in a square of 2 × BuildRadius centred on
                // CityLandscape.Centre, minus an 8-block margin.
                int far = CityLandscape.Centre
                    + World.Landscape.BuildRadius;
                camera.ClampFocus(outer + 8f, outer + 8f,
                    far - 8f, far - 8f);
                return;
            }
            // Without a landscape, the focus is kept 8 blocks inside the world edges. If the
            // unclamped focus was over a body other than Earth, the camera jumps back to the
            // ground under the player and a message explains the limit.
            float wasX = camera.Focus.X, wasZ = camera.Focus.Z;
            camera.ClampFocus(8f, 8f, World.SizeX - 8f, World.SizeZ - 8f);
            if (World.SpaceBodyAt(wasX, wasZ) != SpaceBody.Earth)
            {
                Vector3 p = Player.Position;
                camera.JumpFocus(new Vector3(p.X, CityGroundTop(p.X, p.Z), p.Z));
                _city.Message = "Verder reikt je bouwgebied niet.";
            }
        }

        /// Where the cursor falls on the ground, if it falls inside the reach
        /// of the camera and on ground rather than in the sky.
        private bool CityPointerGround(out Vector3 point)
        {
            CityBuilderState state = _city;
            point = default;
            // Without a pointer, this returns false with a default point.
            if (!state.HasPointer) return false;
            state.Camera.PointerRay(state.PointerX, state.PointerY,
                state.PointerAspect, state.PointerFov,
                out Vector3 origin, out Vector3 dir);
            return World.CityGroundRay(origin, dir, CityPointerReach,
                out point);
        }
    }
}
