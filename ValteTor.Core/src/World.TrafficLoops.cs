namespace ValteTor.Core;

/// <summary>The loops the town's traffic drives round its streets, and the circles its aircraft fly.</summary>
public sealed partial class World : IBlockSink
{
    /// <summary>How far the driving lane lies from a street's middle line (also its turning radius at the ends).</summary>
    private const float StreetDriveLane = 3f;
    /// <summary>How far the walking lane lies from a street's middle line.</summary>
    private const float StreetWalkLane = 5.5f;

    /// <summary>A street line runs along z when it goes further in z than in x.</summary>
    private static bool StreetLineAlongZ((float X0, float Z0, float X1, float Z1, float Heading) line) =>
        MathF.Abs(line.X1 - line.X0) < MathF.Abs(line.Z1 - line.Z0);

    /// <summary>
    /// A street line as a loop: its extent along the street, the middle line across it, and the
    /// lanes. A street along z keeps its z extent and its x middle, and is turned when driven.
    /// </summary>
    private static (float West, float East, float SouthZ, float SouthLane, float WalkLane) StreetLoop(
        (float X0, float Z0, float X1, float Z1, float Heading) line)
    {
        bool alongZ = StreetLineAlongZ(line);
        float a = alongZ ? line.Z0 : line.X0, b = alongZ ? line.Z1 : line.X1;
        float middle = alongZ ? (line.X0 + line.X1) * 0.5f : (line.Z0 + line.Z1) * 0.5f;
        return (MathF.Min(a, b), MathF.Max(a, b), middle, StreetDriveLane, StreetWalkLane);
    }

    /// <summary>
    /// An air route drawn from one point to another as the circle on that line: centred between
    /// the two, with half their distance as radius, flown at the route's height above the town;
    /// every other route turns the other way round.
    /// </summary>
    private static (float CentreX, float CentreZ, float Radius, float Height, float Speed) AirRouteCircle(
        (float X0, float Z0, float X1, float Z1, float Transit) line, int index)
    {
        float radius = MathF.Max(8f, 0.5f * MathF.Sqrt((line.X1 - line.X0) * (line.X1 - line.X0) + (line.Z1 - line.Z0) * (line.Z1 - line.Z0)));
        return ((line.X0 + line.X1) * 0.5f, (line.Z0 + line.Z1) * 0.5f, radius, line.Transit, index % 2 == 0 ? 1f : -1f);
    }
}
