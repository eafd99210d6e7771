using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Where a parked real-town vehicle waits when nobody drives it: its building and vehicle
    /// index, footprint centre and heading, floor height, half sizes, crane rig if any and the
    /// extra reach allowed for stepping aboard.
    /// </summary>
    private readonly record struct ParkedHome(int Building, int Vehicle, Vector2 Centre, Vector2 Forward, float Y,
        float HalfLength, float HalfWidth, ImportedCrane? Crane, float BoardingStep);
}
