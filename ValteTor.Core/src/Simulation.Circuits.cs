/*
 * Keeps a runtime registry of circuit devices, _circuitDevices, in step with the world's circuit
 * cells and the MachineSettings table, and places new devices. EnsureCircuitDeviceRuntime rebuilds
 * only when World.CircuitRevision or the settings hash has changed: it drops runtimes whose anchor
 * is no longer a device, discards restored progress that no longer matches, creates or replaces
 * runtimes from decoded settings, then refreshes colliders and buildable transport.
 * RestoreCircuitDeviceProgress and TryPlaceCircuitDevice set _deviceWorldRevision to -1 so the
 * next call rebuilds. LAN clients never rebuild.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public int CircuitDeviceActions { get; private set; }
    public int CircuitDeviceRocketsCompleted { get; private set; }
    public int CircuitDeviceBombsLaunched { get; private set; }
    public int CircuitDeviceWaterChanges { get; private set; }

    /// <summary>
    /// Adds up one term per entry, so the order of the dictionary doesn't matter. Multiplication
    /// binds tighter than XOR, so each term is (keyHash*397)^value, and unchecked lets the sum
    /// wrap.
    /// </summary>
    private int DeviceSettingsHash()
    {
        int stateHash = MachineSettings.Count;
        foreach (var kv in MachineSettings)
            unchecked { stateHash += kv.Key.GetHashCode() * 397 ^ kv.Value; }
        return stateHash;
    }

    private void EnsureCircuitDeviceRuntime(bool inspectSettings = false)
    {
        if (LanClientActive) return;
        // Without inspectSettings an unchanged world revision returns before hashing, so a
        // settings change alone is picked up only by an inspecting call or a revision reset to -1.
        if (!inspectSettings && _deviceWorldRevision == World.CircuitRevision) return;
        int stateHash = DeviceSettingsHash();
        if (_deviceWorldRevision == World.CircuitRevision && stateHash == _deviceSettingsHash) return;
        World.CollectCircuitCells(_deviceCircuitCells);
        // Keys are copied to a list first so entries can be removed from the dictionary inside the
        // loop.
        _deviceKeys.Clear();
        _deviceKeys.AddRange(_circuitDevices.Keys);
        foreach (var key in _deviceKeys)
        {
            var device = _circuitDevices[key].View;
            // A runtime is dropped when its anchor cell isn't known or no longer holds a
            // CircuitDevice.
            if (!World.TryGetKnownBlock(device.X, device.Y, device.Z, out var block) ||
                block != BlockType.CircuitDevice) _circuitDevices.Remove(key);
        }
        _deviceKeys.Clear(); _deviceKeys.AddRange(_restoredCircuitDeviceProgress.Keys);
        foreach (var key in _deviceKeys)
        {
            UnpackPos(key, out int x, out int y, out int z);
            // Restored progress is discarded once its anchor is gone, has no setting, or has a
            // setting that differs from the one stored with the progress.
            if (!World.TryGetKnownBlock(x, y, z, out var block) || block != BlockType.CircuitDevice ||
                !MachineSettings.TryGetValue(key, out int currentState) ||
                currentState != _restoredCircuitDeviceProgress[key].Setting)
                _restoredCircuitDeviceProgress.Remove(key);
        }
        foreach (var cell in _deviceCircuitCells)
        {
            if (cell.Block != BlockType.CircuitDevice) continue;
            long key = PackPos(cell.X, cell.Y, cell.Z);
            // A full registry keeps its already known machines but refuses new ones.
            if (_circuitDevices.Count >= 2048 && !_circuitDevices.ContainsKey(key)) continue;
            // A missing setting decodes as 0; settings that don't decode are skipped.
            int raw = MachineSettings.TryGetValue(key, out int setting) ? setting : 0;
            if (!CircuitDevices.Decode(raw, out var kind, out int rotation, out int span)) continue;
            int anchorSpan = CircuitDevices.Spans[span];
            // A runtime whose kind, rotation and span are unchanged is kept with its current
            // progress.
            if (_circuitDevices.TryGetValue(key, out var existing) &&
                existing.View.Kind == kind && existing.View.Rotation == rotation &&
                existing.View.Span == anchorSpan) continue;
            bool source = CircuitSignalAt(cell.X, cell.Y, cell.Z).Powered;
            // Powered linear mechanisms start fully extended and everything else starts at 0,
            // unless restored progress for the same raw setting and a restorable kind overrides
            // it.
            float progress = IsLinearMechanism(kind) && source ? 1f : 0f;
            if (_restoredCircuitDeviceProgress.TryGetValue(key, out var restored) &&
                restored.Setting == raw && DeviceProgressRestorable(kind))
                progress = restored.Progress;
            var view = new CircuitDeviceView(cell.X, cell.Y, cell.Z, kind, rotation,
                anchorSpan, source, false, progress, 0);
            // Only elevators that overlap players are adjusted: progress snaps to the nearer end
            // (0.3 goes to 0), and if players are still in the way the original progress is kept
            // and marked Blocked.
            if (!DevicePlayersClear(view) && kind == CircuitDeviceKind.Elevator)
            {
                var snapped = view with
                {
                    Progress = progress < 0.5f ? 0f : 1f
                };
                view = DevicePlayersClear(snapped) ? snapped : view with { Blocked = true };
            }
            _circuitDevices[key] = new DeviceRuntime(view, source);
            // Restored progress is applied once and then consumed.
            _restoredCircuitDeviceProgress.Remove(key);
        }
        // Recording the revision and hash lets the next call skip rebuilding until one of them
        // changes.
        _deviceWorldRevision = World.CircuitRevision;
        _deviceSettingsHash = stateHash;
        RefreshCircuitDeviceColliders();
        RefreshBuildableTransport();
    }

    /// <summary>Stores persisted mechanism progress for a device anchor; it is applied when the
    /// device with the same setting is rebuilt. Invalid requests are ignored.</summary>
    public bool RestoreCircuitDeviceProgress(long key, int setting, float progress)
    {
        // Progress must be finite and within 0-1, and the setting must decode to a kind whose
        // progress can be restored.
        if (!float.IsFinite(progress) || progress < 0f || progress > 1f ||
            !CircuitDevices.Decode(setting, out var kind, out _, out _) ||
            !DeviceProgressRestorable(kind)) return false;
        UnpackPos(key, out int x, out int y, out int z);
        // Rejects keys that don't come back unchanged after unpacking and packing again.
        if (!World.InBounds(x, y, z) || PackPos(x, y, z) != key) return false;
        // At most 2048 pending entries; existing keys can still be updated once the limit is
        // reached.
        if (_restoredCircuitDeviceProgress.Count >= 2048 &&
            !_restoredCircuitDeviceProgress.ContainsKey(key)) return false;
        _restoredCircuitDeviceProgress[key] = (setting, progress);
        // Forces the next EnsureCircuitDeviceRuntime to rebuild and pick up the stored progress.
        _deviceWorldRevision = -1;
        return true;
    }

    public bool TryPlaceCircuitDevice(CircuitDeviceKind kind, int x, int y, int z, int rotation,
        out string? error)
    {
        error = null;
        // The uint cast makes negative rotations huge, so only rotations 0-3 pass; kind values of
        // 38 or more are rejected.
        if ((int)kind >= 38 || (uint)rotation > 3 || !World.InBounds(x, y, z))
        {
            error = "ongeldig apparaat of bouwplek"; return false;
        }
        // The registry is brought up to date before the 2048-device limit is checked.
        EnsureCircuitDeviceRuntime();
        if (_circuitDevices.Count >= 2048)
        {
            error = "deze wereld heeft al veel apparaten"; return false;
        }
        // Loads a 17x17 block of columns around the anchor, clamped to 0-16383, for the clearance
        // check.
        World.EnsureArea(Math.Max(0, x - 8), Math.Max(0, z - 8), Math.Min(16383, x + 8),
            Math.Min(16383, z + 8));
        var occupant = World.Get(x, y, z);
        // Water may be replaced by the anchor; any other non-Air block makes the spot occupied.
        if (occupant != BlockType.Air && occupant != BlockType.Water)
        {
            error = "het ankervak is bezet"; return false;
        }
        // The clearance check uses span 2, while the saved setting encodes span index 0.
        const int requestedSpan = 2;
        var candidate = new CircuitDeviceView(x, y, z, kind, rotation, requestedSpan, false, false, 0f, 0);
        if (!DevicePlacementClear(candidate, long.MinValue, out error)) return false;
        World.Set(x, y, z, BlockType.CircuitDevice);
        MachineSettings[PackPos(x, y, z)] = CircuitDevices.Encode(kind, rotation, 0);
        // The runtime is inserted directly and any stale restored progress for the cell is
        // dropped.
        _restoredCircuitDeviceProgress.Remove(PackPos(x, y, z)); _circuitDevices[PackPos(x, y, z)] = new DeviceRuntime(candidate, false);
        // On a LAN client the device is also recorded in _receivedCircuitDevices.
        if (LanClientActive) _receivedCircuitDevices[PackPos(x, y, z)] = candidate;
        // -1 makes the next EnsureCircuitDeviceRuntime call rebuild from the world.
        _deviceWorldRevision = -1; RefreshCircuitDeviceColliders(); RefreshBuildableTransport();
        return true;
    }
}
