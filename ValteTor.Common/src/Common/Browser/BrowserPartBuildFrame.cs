/*
 * Immutable record pairing a float-array position with a float-array rotation.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserPartBuildFrame(float[] Position, float[] Rotation);
