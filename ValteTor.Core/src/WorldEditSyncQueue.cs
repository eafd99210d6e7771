using System;
using System.Collections.Generic;

namespace ValteTor.Core;

/// <summary>
/// Bounded sequential source for delta-based clients. It preserves the complete
/// captured edit set while letting a host/client send it over several ticks.
/// </summary>
public sealed class WorldEditSyncQueue
{
    public const int DefaultBatchSize = 16_384;
    private int _offset;
    private int _total;
    /// <summary>
    /// Sent is derived from Total minus Remaining, so after the last batch clears the list Sent
    /// equals Total.
    /// </summary>
    public int Remaining => Math.Max(0, _pending.Count - _offset);
    public int Total => _total;
    public int Sent => Math.Max(0, _total - Remaining);

    /// <summary>
    /// Replaces pending work with a complete ordered capture of the world's edits.
    /// </summary>
    public int Capture(World world)
    {
        // All counters are reset before the capture so a capture that throws leaves an empty queue
        // rather than a mix of old and new edits.
        _pending.Clear();
        _offset = 0;
        _total = 0;
        _pending.AddRange(CaptureSnapshot(world));
        _total = _pending.Count;
        return _pending.Count;
    }

    /// <summary>Captures the world's exact ordered edit set.</summary>
    public static List<NetBlockDelta> CaptureSnapshot(World world)
    {
        // A null world yields an empty list, so Capture then reports zero.
        var deltas = new List<NetBlockDelta>(world?.EditCount ?? 0);
        if (world is null) return deltas;

        var edits = new List<(int X, int Y, int Z, byte Block)>(world.EditCount);
        world.CollectEdits(edits);
        foreach (var (x, y, z, blockIndex) in edits)
            deltas.Add(new NetBlockDelta(x, y, z, (BlockType)blockIndex));
        return deltas;
    }

    /// <summary>Appends at most one bounded batch; empty world/limit resolves to zero delta.</summary>
    public int AppendNextBatch(NetSnapshot snapshot, int maxDeltas = DefaultBatchSize)
    {
        // A null snapshot, a non-positive limit or nothing pending sends nothing and leaves the
        // offset unchanged.
        if (snapshot is null || maxDeltas <= 0 || Remaining == 0) return 0;

        var count = Math.Min(maxDeltas, Remaining);
        for (var i = 0; i < count; i++) snapshot.BlockDeltas.Add(_pending[_offset + i]);

        _offset += count;
        // Once the whole capture has been handed out, the buffer is released; Total keeps the
        // captured count.
        if (_offset >= _pending.Count)
        {
            _pending.Clear();
            _offset = 0;
        }
        return count;
    }

    public void Clear()
    {
        _pending.Clear();
        _offset = 0;
        _total = 0;
    }

    private readonly List<NetBlockDelta> _pending = [];
}

/// <summary>
/// Bounded FIFO of block deltas handed off in batches, without growing an unbounded
/// managed array.
/// </summary>
public sealed class PendingBlockDeltaQueue
{
    /// <summary>
    /// Caps pending deltas; TryEnqueue returns false when full instead of growing.
    /// </summary>
    public const int DefaultMaxPending = 640_000;
    /// <summary>
    /// Above this capacity the backing list is dropped rather than cleared, so one large burst does
    /// not keep its memory alive.
    /// </summary>
    private const int RetainedCapacity = 64 * 1024;
    private readonly int _maxPending;
    private int _offset;
    private List<NetBlockDelta> _pending = [];

    public PendingBlockDeltaQueue(int maxPending = DefaultMaxPending)
    {
        if (maxPending <= 0) throw new ArgumentOutOfRangeException(nameof(maxPending));
        _maxPending = maxPending;
    }

    public int Count => _pending.Count - _offset;
    public int MaxPending => _maxPending;

    public bool TryEnqueue(NetBlockDelta delta)
    {
        if (Count >= _maxPending) return false;
        _pending.Add(delta);
        return true;
    }

    public List<NetBlockDelta> PeekNextBatch(int maxDeltas)
    {
        var count = Math.Min(Math.Max(0, maxDeltas), Count);
        // Copies without consuming; callers must call RemoveFirst with the count they actually
        // sent. Returns null, not an empty list, when there is nothing to send.
        return count == 0 ? null : _pending.GetRange(_offset, count);
    }

    /// <summary>
    /// Appends a bounded, in-order batch to the destination and removes it from the queue.
    /// </summary>
    public int AppendNextBatch(ICollection<NetBlockDelta> destination, int maxDeltas)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        // Negative limits act as zero, so the call then removes nothing.
        var count = Math.Min(Math.Max(0, maxDeltas), Count);
        for (var i = 0; i < count; i++) destination.Add(_pending[_offset + i]);
        RemoveFirst(count);
        return count;
    }

    public void RemoveFirst(int count)
    {
        // Counts past the pending items throw rather than clamp.
        if (count < 0 || count > Count) throw new ArgumentOutOfRangeException(nameof(count));
        _offset += count;
        if (_offset == _pending.Count)
        {
            if (_pending.Capacity > RetainedCapacity) _pending = [];
            else _pending.Clear();
            _offset = 0;
        }
        else if (_offset >= RetainedCapacity && _offset >= _pending.Count / 2)
        {
            _pending.RemoveRange(0, _offset);
            _offset = 0;
        }
    }

    public void Clear()
    {
        if (_pending.Capacity > RetainedCapacity) _pending = [];
        else _pending.Clear();
        _offset = 0;
    }
}
