/*
 * Decides when to force a garbage collection, based on heap growth above a floor. Due limits
 * checks to once per CheckMilliseconds. ShouldCollect resets the floor whenever the
 * full-collection count changes and asks for a collection once the heap exceeds the floor by
 * MarginBytes and GapMilliseconds have passed. Collected records a forced collection. A margin of
 * 0 turns collection off.
 */
namespace ValteTor.Common.Browser;

public sealed class HeapGovernor
{
    public const int DefaultMarginMegabytes = 64;
    public const int DefaultGapMilliseconds = 1500;
    public const int DefaultCheckMilliseconds = 500;
    public const int MinimumMarginMegabytes = 16;
    public const int MaximumMarginMegabytes = 2048;
    public const int MaximumGapMilliseconds = 60_000;
    public const int MinimumCheckMilliseconds = 50;
    public const int MaximumCheckMilliseconds = 10_000;

    public int Collections { get; private set; }
    public long FloorBytes => _floor;

    public bool Configure(int marginMegabytes, int gapMilliseconds, int checkMilliseconds = DefaultCheckMilliseconds)
    {
        // A margin of 0 is allowed and turns collection off; otherwise it must be 16–2048 MiB. The
        // gap must be 0–60000 ms and the check 50–10000 ms. Rejected input leaves every setting
        // unchanged.
        if (marginMegabytes is not 0 and (< MinimumMarginMegabytes or > MaximumMarginMegabytes)
            || gapMilliseconds is < 0 or > MaximumGapMilliseconds
            || checkMilliseconds is < MinimumCheckMilliseconds or > MaximumCheckMilliseconds) return false;
        MarginBytes = marginMegabytes * 1024L * 1024L;
        GapMilliseconds = gapMilliseconds;
        CheckMilliseconds = checkMilliseconds;
        // Clearing the next check time makes the next Due call return true at once.
        _nextCheck = double.NegativeInfinity;
        return true;
    }

    public bool Due(double nowMilliseconds)
    {
        // Example: with a 500 ms check, a call at 1000 returns true and sets the next check to
        // 1500, so a call at 1200 returns false.
        if (MarginBytes <= 0 || nowMilliseconds < _nextCheck) return false;
        _nextCheck = nowMilliseconds + CheckMilliseconds;
        return true;
    }

    public bool ShouldCollect(long heapBytes, int fullCollections, double nowMilliseconds)
    {
        // The first call (floor still -1) only records a floor and returns false.
        if (fullCollections != _majors || _floor < 0)
        {
            // A full collection happened since the last check; adopt the current heap as the new floor.
            _majors = fullCollections;
            _floor = heapBytes;
            return false;
        }
        // Example: with a 200 MiB floor and a 64 MiB margin, collection is due from 264 MiB,
        // provided at least GapMilliseconds have passed since the last forced collection.
        if (MarginBytes <= 0 || heapBytes < _floor + MarginBytes) return false;
        return nowMilliseconds - _lastCollect >= GapMilliseconds;
    }

    /// <summary>Record the collection so the next decision compares against the post-collection floor.</summary>
    public void Collected(long heapBytes, int fullCollections, double nowMilliseconds)
    {
        // Passing the count read after the forced collection keeps ShouldCollect from treating
        // that collection as an unseen one.
        _floor = heapBytes;
        _majors = fullCollections;
        _lastCollect = nowMilliseconds;
        Collections++;
    }

    /// <summary>
    /// -1 means no floor has been recorded yet.
    /// </summary>
    private long _floor = -1;
    private int _majors = -1;
    private double _lastCollect = double.NegativeInfinity;
    private double _nextCheck = double.NegativeInfinity;

    public long MarginBytes { get; private set; } = DefaultMarginMegabytes * 1024L * 1024L;
    public double GapMilliseconds { get; private set; } = DefaultGapMilliseconds;
    public double CheckMilliseconds { get; private set; } = DefaultCheckMilliseconds;
}
