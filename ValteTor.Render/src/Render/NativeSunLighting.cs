/*
 * Works out sun shadow-map settings and geometry. Budget picks the map size, coverage radius,
 * caster and triangle limits and scatter steps from quality and view count. The small helpers
 * clean up input vectors, turn daylight into a sun strength and pack a material vector. PhotoFrame
 * and FocusEye size and place the shadowed area for photo mode. Projection uses a budget's Radius
 * and Size to build a light view times orthographic matrix.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using ValteTor.Core;
using Vortice.DXGI;

namespace ValteTor.Render;

internal readonly record struct NativeSunBudget(int Size, float Radius, int MaximumCasters, int MaximumTriangles, int ScatterSteps)
{
    /// <summary>
    /// Size squared times 4 bytes per texel, so 2048 gives exactly 16 MiB.
    /// </summary>
    public long TextureBytes => (long)Size * Size * sizeof(float);
}

internal static class NativeSunLighting
{
    public const long MaximumTextureBytes = 16L * 1024 * 1024;
    public const double MinimumUpdateSeconds = .1;

    public static NativeSunBudget Budget(int quality, int activeViews, bool enabled)
    {
        // Returns an all-zero budget.
        if (!enabled || quality <= 0) return default;
        activeViews = Math.Clamp(activeViews, 1, 4);
        quality = Math.Clamp(quality, 1, 3);
        // Halves the size until all views together fit the cap. With quality 2 and two views, 2048
        // needs 32 MiB, so the size drops to 1024 (8 MiB). With one view, 2048 exactly meets the
        // cap and is kept.
        int size = quality == 1 ? 1024 : 2048;
        while ((long)size * size * sizeof(float) * activeViews > MaximumTextureBytes) size /= 2;
        // Quality 3 matches quality 2 except for six scatter steps.
        return new(size, quality == 1 ? 48 : 64, quality == 1 ? 32 : 48, quality == 1 ? 1_000_000 : 1_500_000, quality switch { 1 => 0, 2 => 4, _ => 6 });
    }

    /// <summary>
    /// A non-finite or near-zero vector falls back to UnitY, so callers always get a unit vector.
    /// </summary>
    public static Vector3 Direction(Vector3 direction)
        => float.IsFinite(direction.X) && float.IsFinite(direction.Y) && float.IsFinite(direction.Z) && direction.LengthSquared() > 1e-8f ? Vector3.Normalize(direction) : Vector3.UnitY;

    public static float SolarAmount(Vector3 sun, Vector3 up, float daylight)
    {
        // Ramps from 0 to 1 as the sun-up cosine rises from 0 to .15, then smoothsteps. A cosine
        // of .075 gives h = .5 and a result of .5 times daylight.
        float height = Math.Clamp(Vector3.Dot(Direction(sun), Direction(up)) / .15f, 0, 1);
        return Math.Clamp(daylight, 0, 1) * height * height * (3 - 2 * height);
    }

    /// <summary>
    /// Packs daylight in x, the enabled flag in y and overcast in z. Non-finite values become 0.
    /// </summary>
    public static Vector4 Material(float daylight, bool enabled, float overcast = 0) => new(float.IsFinite(daylight) ? Math.Clamp(daylight, 0, 1) : 0, enabled ? 1 : 0, float.IsFinite(overcast) ? Math.Clamp(overcast, 0, 1) : 0, 0);
    public static Vector3 SurfaceUp(PlanetaryUniverse universe, PlanetVector position) => Direction(universe.NearestBody(position).Up(position).ToVector3());
    public static float DistanceSquared(Vector3 point, Vector3 minimum, Vector3 maximum) => Vector3.DistanceSquared(point, Vector3.Clamp(point, minimum, maximum));

    public static (float Distance, float Shift) PhotoFrame(float distance, float pitch, float fovRadians, float aspect, int quality)
    {
        // Invalid input returns (0, 0).
        if (!(float.IsFinite(distance) && float.IsFinite(pitch) && float.IsFinite(fovRadians) && float.IsFinite(aspect) && distance > 0 && fovRadians > 0 && aspect > 0)) return default;
        distance = Math.Clamp(distance, .5f, 4_000);
        // Pitch is floored at .2 rad. height is the camera's height above the focus plane and
        // floor is the ground distance to the focus.
        float half = fovRadians * .5f, below = MathF.Max(.2f, pitch), height = distance * MathF.Sin(below), floor = height / MathF.Tan(below);
        float gaze = MathF.Max(.12f, below - half), horizon = MathF.Min(MathF.PI - .12f, below + half);
        float upper = MathF.Min(height / MathF.Tan(gaze) - floor, distance * 3.2f);
        float lower = floor - height / MathF.Tan(horizon);
        float width = MathF.Min(height / MathF.Sin(gaze), distance * 3.2f) * MathF.Tan(half) * aspect;
        // Half the ground reach ahead plus behind, or 85% of the view width, whichever is larger.
        // This gets 6% margin and is capped at 800, or 1100 for quality 2 and up.
        float requested = MathF.Min(quality >= 2 ? 1_100 : 800, MathF.Max((upper + lower) * .5f, MathF.Min(width, distance * 2.2f) * .85f) * 1.06f);
        // Snaps the distance to log steps of 1/8.82, so small changes reuse one value. 800 becomes
        // about 804. The shift is half the ahead-behind imbalance.
        return (MathF.Exp(MathF.Round(MathF.Log(MathF.Max(1, requested)) * 8.82f) / 8.82f), Math.Clamp((upper - lower) * .5f, -requested * .5f, requested * .5f));
    }

    /// <summary>
    /// In photo mode the eye moves forward by up to 4000. It also slides along forward's horizontal
    /// part by a shift clamped to ±550.
    /// </summary>
    public static PlanetVector FocusEye(PlanetVector eye, Vector3 forward, float distance, bool photo, Vector3 up = default, float shift = 0)
        => photo && eye.IsFinite && float.IsFinite(distance) && distance > 0 && float.IsFinite(forward.X) && float.IsFinite(forward.Y) && float.IsFinite(forward.Z) && forward.LengthSquared() >= 1e-8f
            ? eye + PlanetVector.From(Direction(forward)) * Math.Min(distance, 4_000)
              + PlanetVector.From(Direction(up) is var vertical && Vector3.Dot(forward = Direction(forward), vertical) is var slope && forward - vertical * slope is var onto && onto.LengthSquared() > 1e-6f && float.IsFinite(shift) ? Vector3.Normalize(onto) * Math.Clamp(shift, -550, 550) : Vector3.Zero)
            : eye;

    public static Matrix4x4 Projection(Vector3 sun, Vector3 up, Vector3 forward, NativeSunBudget budget, Vector3 eyeOffset = default, PlanetVector frameOrigin = default)
    {
        sun = Direction(sun);
        up = Direction(up);
        // Leans the shadow area ahead along the horizontal forward by min(12, Radius/4).
        Vector3 side = forward - up * Vector3.Dot(forward, up), eye = eyeOffset + (side.LengthSquared() > 1e-6f ? Vector3.Normalize(side) * MathF.Min(12, budget.Radius * .25f) : Vector3.Zero), source = -sun;
        // Chooses a helper axis that is not nearly parallel to the light, so the cross product
        // stays valid.
        Vector3 helper = MathF.Abs(Vector3.Dot(source, up)) > .95f ? Vector3.UnitZ : up;
        if (MathF.Abs(Vector3.Dot(source, helper)) > .95f) helper = Vector3.UnitX;
        Vector3 right = Vector3.Normalize(Vector3.Cross(helper, source)), down = Vector3.Cross(source, right);
        float step = budget.Radius * 2 / budget.Size;
        // Measures the eye's offset in the light plane in double, including frameOrigin.
        double lateral = Vector3.Dot(eye, right) + frameOrigin.X * right.X + frameOrigin.Y * right.Y + frameOrigin.Z * right.Z;
        double rise = Vector3.Dot(eye, down) + frameOrigin.X * down.X + frameOrigin.Y * down.Y + frameOrigin.Z * down.Z;
        // Snaps that offset to whole texels to stop shadow shimmer. Radius 64 at size 2048 gives a
        // step of .0625. The eye is then pulled back three radii toward the sun.
        eye += right * (float)(Math.Round(lateral / step) * step - lateral) + down * (float)(Math.Round(rise / step) * step - rise) + sun * (budget.Radius * 3);
        Matrix4x4 view = new(right.X, down.X, source.X, 0, right.Y, down.Y, source.Y, 0, right.Z, down.Z, source.Z, 0, -Vector3.Dot(right, eye), -Vector3.Dot(down, eye), -Vector3.Dot(source, eye), 1);
        // The x and y axes map ±Radius to ±1. The z axis maps six radii of depth from the
        // pulled-back eye to 0..1.
        float depth = budget.Radius * 6;
        return view * new Matrix4x4(1 / budget.Radius, 0, 0, 0, 0, 1 / budget.Radius, 0, 0, 0, 0, 1 / depth, 0, 0, 0, 0, 1);
    }
}
