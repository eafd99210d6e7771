using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World
{
    private static void PoseMovers(RideState ride, float u)
    {
        ride.PosePending = false;
        // eased phase: the run starts and ends at rest
        float phase = u - MathF.Sin(MathF.Tau * u) / MathF.Tau;
        int r = 0;
        foreach (RealTownRideCar[] train in ride.Ride.Trains)
        {
            foreach (RealTownRideCar car in train)
            {
                RealTownRideMotion? motion = car.Motion;
                // A chained mover is carried by its parent's pose, which sits at a lower index and is posed first;
                // the `motion.Parent < r` guard keeps a malformed chain from reading a body not yet posed.
                Matrix4x4 placed = motion is not null && motion.Parent >= 0 && motion.Parent < r
                    ? ride.Movers[motion.Parent] : Matrix4x4.Identity;
                // The mover's local motion is applied inside its parent's placement.
                ride.Movers[r++] = motion == null
                    ? placed
                    : MoverLocal(motion, u, phase, placed) * placed;
            }
        }
    }
}
