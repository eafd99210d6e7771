using System;
using ValteTor.Core;

namespace ValteTor.Render
{
    /// <summary>
    /// Axes are built from the given forward and up, so up need not be perpendicular to forward but
    /// must not be parallel to it.
    /// </summary>
    public sealed class PlanetarySurfaceView(GroundPresentationSettings settings, PlanetVector eye, PlanetVector forward, PlanetVector up, double terrainHeightRange = 256.0, bool protectOverestimatedSurface = false, bool refineShores = false)
    {
        /// <summary>
        /// Rejects invalid settings, non-finite vectors, a zero forward, or up parallel to forward,
        /// since each would yield NaN axes.
        /// </summary>
        public readonly GroundPresentationSettings Settings = settings.IsValid && eye.IsFinite && forward.IsFinite && up.IsFinite && forward.LengthSquared >= 1e-12 && PlanetVector.Cross(forward, up).LengthSquared >= 1e-12 ? settings : throw new ArgumentOutOfRangeException(nameof(settings));
        public readonly PlanetVector Eye = eye;
        public readonly PlanetVector Forward = forward.Normalized;
        /// <summary>
        /// Re-derives up as right × forward so the three axes are orthonormal even when the given
        /// up leans.
        /// </summary>
        public readonly PlanetVector Up = PlanetVector.Cross(PlanetVector.Cross(forward.Normalized, up).Normalized, forward.Normalized).Normalized;
        public readonly bool ProtectOverestimatedSurface = protectOverestimatedSurface;
        public readonly bool RefineShores = refineShores;
        private readonly PlanetVector right = PlanetVector.Cross(forward.Normalized, up).Normalized;
        private readonly double tanY = Math.Tan(settings.VerticalFovDegrees * Math.PI / 360.0);
        private readonly double tanX = Math.Tan(settings.VerticalFovDegrees * Math.PI / 360.0) * settings.AspectRatio;
        /// <summary>
        /// Pixels per unit of tangent; e.g. height 1080 at 90° vertical FOV gives 1080 / (2 × 1) =
        /// 540.
        /// </summary>
        private readonly double projection = settings.ViewportHeight / (2.0 * Math.Tan(settings.VerticalFovDegrees * Math.PI / 360.0));
        /// <summary>
        /// Negative ranges clamp to zero; NaN or infinity fall back to 256.
        /// </summary>
        private readonly double heightRange = double.IsFinite(terrainHeightRange) ? Math.Max(0.0, terrainHeightRange) : 256.0;

        /// <summary>
        /// Identity of this view for mesh caching: the eye on a 32-unit grid, the forward in steps
        /// of 1/16, the two refinement switches, and the viewport height with the field of view in
        /// tenths of a degree. Views with equal keys refine the surface alike.
        /// </summary>
        public (long, long, long, int, int, int, int, (int, int)) Key =>
            ((long)Math.Floor(Eye.X / 32.0), (long)Math.Floor(Eye.Y / 32.0), (long)Math.Floor(Eye.Z / 32.0),
                (int)Math.Round(Forward.X * 16.0), (int)Math.Round(Forward.Y * 16.0), (int)Math.Round(Forward.Z * 16.0),
                (ProtectOverestimatedSurface ? 1 : 0) | (RefineShores ? 2 : 0),
                (Settings.ViewportHeight, (int)Math.Round(Settings.VerticalFovDegrees * 10.0)));

        /// <summary>
        /// Whether a patch of the given width around a surface point can be on screen: its bounding
        /// sphere, widened by the terrain height range, must not lie wholly behind the eye or
        /// outside the side or top planes of the view.
        /// </summary>
        public bool Sees(PlanetVector point, double width)
        {
            var offset = point - Eye;
            double radius = width * 0.75 + heightRange;
            double depth = PlanetVector.Dot(offset, Forward);
            if (depth < -radius) return false;
            double across = Math.Abs(PlanetVector.Dot(offset, right));
            double along = Math.Abs(PlanetVector.Dot(offset, Up));
            double ahead = Math.Max(depth, 0.0);
            return across <= ahead * tanX + radius * Math.Sqrt(1.0 + tanX * tanX)
                && along <= ahead * tanY + radius * Math.Sqrt(1.0 + tanY * tanY);
        }

        /// <summary>
        /// How strongly a patch with this much relief asks to be split: its relief in screen pixels
        /// over the allowed pixel error, so a patch at the error limit scores 1. Relief beyond the
        /// relief range scores nothing, and points behind the eye count at the width as distance.
        /// </summary>
        public double ReliefImportance(double relief, PlanetVector point, double width)
        {
            double distance = PlanetVector.Distance(point, Eye);
            if (distance > Settings.ReliefRangeMetres + width) return 0.0;
            double pixels = relief * projection / Math.Max(distance, Math.Max(width, 1.0));
            return pixels / Settings.ReliefErrorPixels;
        }
    }
}
