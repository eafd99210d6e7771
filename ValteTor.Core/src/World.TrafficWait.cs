namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>How long a bus stands at a stop, in seconds.</summary>
    private const float StopHoldSeconds = 8f;

    /// <summary>
    /// How far the traffic car at <paramref name="index"/> of <see cref="RealTownCars"/> is through
    /// its wait at a stop: 0 on arrival, rising to 1 once it may drive on; 0 for no such car.
    /// </summary>
    public float RealTownCarWait01(int index)
    {
        EnsureRealTownTraffic();
        if (index < 0 || index >= _traffic.Count) return 0f;
        return Math.Clamp(1f - _traffic[index].Hold / StopHoldSeconds, 0f, 1f);
    }
}
