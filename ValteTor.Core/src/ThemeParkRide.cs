/*
 * Precomputes a closed ride loop by sampling a uniform Catmull-Rom spline through fixed control
 * points. It stores the cumulative arc length at each sample and the grid cells that riders sweep
 * through. Sample maps any finite distance to a rail point and a unit heading by wrapping the
 * distance onto the loop and interpolating between samples found by binary search.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct ThemeParkRideOwner(int Peer, int Local);

public sealed record ThemeParkRideState(double Distance, double DwellRemaining, int Laps, ThemeParkRideOwner[] Seats);

public static class ThemeParkRideTrack
{
    static readonly Vector3[] Points = [new(7,3,-16), new(11,3,-16), new(16,4,-15), new(20,8,-11), new(21,12,-5), new(20,13,0), new(17,11,5), new(13,8,9), new(9,5,11), new(5,3,8), new(3,3,2), new(3,5,-5), new(3,4,-10), new(3,3,-14), new(3,3,-16)];
    static readonly Vector3[] Samples;
    static readonly double[] Distances;
    static readonly HashSet<(int X, int Y, int Z)> PassengerClearance = [];
    public static IReadOnlyList<Vector3> LocalSamples { get; }
    public static double Length => Distances[^1];
    static ThemeParkRideTrack()
    {
        // Twenty samples per control point gives 15 × 20 = 300 spline points, plus one closing
        // slot that repeats the first.
        Samples = new Vector3[Points.Length * 20 + 1];
        for (var segment = 0; segment < Points.Length; segment++)
            for (var step = 0; step < 20; step++) {
                var t = step / 20f;
                var t2 = t * t;
                var t3 = t2 * t;
                // Neighbour indices wrap, so the last segment curves back into the first without a
                // seam.
                var p0 = Points[(segment + Points.Length - 1) % Points.Length];
                var p1 = Points[segment];
                var p2 = Points[(segment + 1) % Points.Length];
                var p3 = Points[(segment + 2) % Points.Length];
                Samples[segment * 20 + step] = 0.5f * ((2f * p1) + (-p0 + p2) * t + ((2f * p0) - (5f * p1) + (4f * p2) - p3) * t2 + (-p0 + (3f * p1) - (3f * p2) + p3) * t3);
            }
        Samples[^1] = Samples[0];
        Distances = new double[Samples.Length];
        // Distances[i] is the arc length from sample 0 to sample i, so the final entry is Length.
        for (var i = 1; i < Samples.Length; i++) Distances[i] = Distances[i - 1] + Vector3.Distance(Samples[i - 1], Samples[i]);
        LocalSamples = Array.AsReadOnly(Samples);
        // Marks every cell within 1.6 horizontally of a sample and 1 to 4 units above it; a sample
        // at Y = 3 marks heights 4 through 7.
        foreach (var sample in Samples) for (var x = (int)MathF.Floor(sample.X - 1.6f); x <= (int)MathF.Ceiling(sample.X + 1.6f); x++) for (var z = (int)MathF.Floor(sample.Z - 1.6f); z <= (int)MathF.Ceiling(sample.Z + 1.6f); z++) if (((x - sample.X) * (x - sample.X)) + ((z - sample.Z) * (z - sample.Z)) <= 1.6f * 1.6f) for (var y = (int)MathF.Floor(sample.Y + 1f); y <= (int)MathF.Ceiling(sample.Y + 4f); y++) PassengerClearance.Add((x, y, z));
    }
    public static bool IntersectsPassengerClearance(int x, int y, int z) => PassengerClearance.Contains((x, y, z));
    public static void Sample(double distance, out Vector3 rail, out Vector3 forward)
    {
        if (!double.IsFinite(distance)) throw new ArgumentOutOfRangeException(nameof(distance));
        // Negative distances fold onto the loop too: -1 becomes Length - 1.
        distance = ((distance % Length) + Length) % Length;
        var sample = Mathx.BinarySearch(Distances, distance);
        // A negative result is treated as the complement of the insertion point, which selects the
        // sample just before the distance.
        if (sample < 0) sample = ~sample - 1;
        sample = Math.Clamp(sample, 0, Samples.Length - 2);
        var t = (float)((distance - Distances[sample]) / (Distances[sample + 1] - Distances[sample]));
        rail = Vector3.Lerp(Samples[sample], Samples[sample + 1], t);
        var count = Samples.Length - 1;
        // Central-difference tangents wrap modulo 300 to skip the duplicated closing sample, and t
        // blends them into a smooth heading.
        var before = Vector3.Normalize(Samples[(sample + 1) % count] - Samples[((sample + count) - 1) % count]);
        var after = Vector3.Normalize(Samples[(sample + 2) % count] - Samples[sample]);
        forward = Vector3.Normalize(Vector3.Lerp(before, after, t));
        if (distance == 0) forward = Vector3.UnitX;
    }
}
