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
    }
}
