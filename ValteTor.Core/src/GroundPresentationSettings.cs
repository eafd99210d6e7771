/*
 * Holds the on/off switch, pixel error tolerance, range in metres and viewport shape used to draw
 * relief for distant terrain, with a default instance and a range check.
 */
namespace ValteTor.Core;

/// <summary>
/// Immutable render description for terrain beyond authored/exact space.
/// </summary>
public readonly record struct GroundPresentationSettings(
    bool Enabled, double ReliefErrorPixels, double ReliefRangeMetres,
    int ViewportHeight, double VerticalFovDegrees, double AspectRatio)
{
    public static GroundPresentationSettings Default => new(
        false, 2.0, 6000.0, 1080, 40.0, 1920.0 / 1080.0);

    /// <summary>
    /// Every bound is inclusive, and the Default values (2 px, 6000 m, 1080 rows, 40°, 1920/1080 ≈
    /// 1.78) pass each one; ViewportHeight is an int, so it needs only the range test.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(ReliefErrorPixels) && ReliefErrorPixels >= 0.5
        && ReliefErrorPixels <= 16.0 && double.IsFinite(ReliefRangeMetres)
        && ReliefRangeMetres is >= 1500.0 and <= 12000.0 && ViewportHeight is >= 64
        and <= 8192 && double.IsFinite(VerticalFovDegrees) && VerticalFovDegrees is
        >= 10.0 and <= 120.0 && double.IsFinite(AspectRatio) && AspectRatio is >= 0.25
        and <= 4.0;
}
