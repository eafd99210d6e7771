using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>
    /// The ride rail's geometry: one deterministic closed Catmull-Rom loop,
    /// its cumulative arc lengths, and <see cref="Sample(double, out
    /// Vector3, out Vector3)"/>.
    /// </summary>
    public static class PartsThemeParkRideTrack
    {
        /// <summary>Cars on the loop.</summary>
        public const int CarCount = 2;
        /// <summary>Arc-length gap between cars.</summary>
        public const float CarSpacing = 3.2f;
        /// <summary>The boarding point of the ride.</summary>
        public static readonly Vector3 Boarding = new Vector3(0f, 1.3f, 14f);

        // Control points of the closed loop.
        static readonly Vector3[] Points =
        {
            new Vector3(  0f, 0.3f, 10f), new Vector3(  6f, 0.3f, 10f),
            new Vector3( 14f, 2f,    7f), new Vector3( 20f, 8f,    0f),
            new Vector3( 20f, 17f, -11f), new Vector3( 13f, 21f, -20f),
            new Vector3(  3f, 17f, -22f), new Vector3( -8f, 11f, -18f),
            new Vector3(-19f, 6f,  -9f), new Vector3(-20f, 3f,    2f),
            new Vector3(-14f, 0.3f,  10f), new Vector3( -7f, 0.3f,  10f)
        };

        static readonly Vector3[] Samples;   // closed: last sample equals the first
        static readonly double[] Distances;  // cumulative length at each sample

        /// <summary>The loop's samples in ride-local blocks.</summary>
        public static IReadOnlyList<Vector3> LocalSamples { get; }

        /// <summary>Length in blocks of one full lap.</summary>
        public static double Length => Distances[Distances.Length - 1];

        static PartsThemeParkRideTrack()
        {
            // 24 samples per Catmull-Rom segment of the closed loop.
            const int PerSeg = 24;
            // Twelve points times 24 gives 288 samples, plus one extra slot that closes the loop.
            var raw = new Vector3[Points.Length * PerSeg + 1];
            for (int pi = 0; pi < Points.Length; pi++)
            {
                for (int k = 0; k < PerSeg; k++)
                {
                    float t = k / (float)PerSeg, t2 = t * t, t3 = t2 * t;
                    // Neighbour indices wrap modulo the point count so the curve through the last
                    // point joins the first smoothly.
                    Vector3 p0 = Points[(pi + Points.Length - 1) % Points.Length];
                    Vector3 p1 = Points[pi];
                    Vector3 p2 = Points[(pi + 1) % Points.Length];
                    Vector3 p3 = Points[(pi + 2) % Points.Length];
                    raw[pi * PerSeg + k] = 0.5f * (
                        2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                        (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
                }
            }
            // Repeating the first sample makes the final cumulative distance the full lap length.
            raw[raw.Length - 1] = raw[0];

            Samples = raw;
            Distances = new double[Samples.Length];
            // Distances rise monotonically from 0, which the binary search in Sample relies on.
            for (int i = 1; i < Samples.Length; i++)
                Distances[i] = Distances[i - 1] + Vector3.Distance(Samples[i - 1], Samples[i]);
            LocalSamples = Array.AsReadOnly(Samples);
        }

        /// <summary>Rail point and forward direction at <paramref name="distance"/>
        /// blocks around the loop, which must be finite; values outside one
        /// period wrap by floored modulo.</summary>
        public static void Sample(double distance, out Vector3 rail, out Vector3 forward)
        {
            if (!double.IsFinite(distance)) throw new ArgumentOutOfRangeException(nameof(distance));

            // Floored modulo maps negatives into [0, Length); one block before the start becomes
            // Length - 1.
            distance = (distance % Length + Length) % Length;

            int lo = Mathx.BinarySearch(Distances, distance);
            // An absent distance gives the complement of the next larger index; stepping back one
            // selects the sample at or before it.
            if (lo < 0) lo = ~lo - 1;
            // The clamp keeps lo + 1 inside the array, so the final segment is the last one used.
            lo = Math.Clamp(lo, 0, Samples.Length - 2);

            // Fraction along the segment between two samples; segments are straight, so this is
            // linear in distance.
            float t = (float)((distance - Distances[lo]) / (Distances[lo + 1] - Distances[lo]));
            rail = Vector3.Lerp(Samples[lo], Samples[lo + 1], t);

            int n = Samples.Length - 1;
            // Central differences over the n distinct samples, wrapping across the seam so the
            // duplicate last sample never counts twice.
            var tan0 = Vector3.Normalize(Samples[(lo + 1) % n] - Samples[(lo + n - 1) % n]);
            var tan1 = Vector3.Normalize(Samples[(lo + 2) % n] - Samples[(lo + 0) % n]);
            // Blending neighbouring tangents turns the heading smoothly instead of snapping at
            // each sample.
            forward = Vector3.Normalize(Vector3.Lerp(tan0, tan1, t));
            // At exactly zero distance the heading is fixed to +X rather than taken from the
            // tangents.
            if (distance == 0) forward = Vector3.UnitX;
        }
    }
}
