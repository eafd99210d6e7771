/*
 * Adjusts world-map presentation around the brick town districts. It tests whether a point lies
 * near the jungle or toy-story scenic paths, filters the district walks' floor sheet out of model
 * boxes, and swaps one terrain colour on toy-story hillsides. ModelBoxes reads the box and owner
 * tables from World and uses IsPresentationFloorBox to decide which boxes to skip.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static class WebWorldMapPresentation
{
    /// <summary>
    /// True only inside the jungle envelope and within 3 units of its path.
    /// </summary>
    internal static bool OnJungleScenicPath(float x, float z)
    {
        return BrickRealTownPlan.JungleEnvelope(x, z)
            && BrickRealTownPlan.JunglePathDistance(x, z, out var distance) < 3f;
    }

    /// <summary>
    /// Owners maps each box index to a part instance of the model. Any null or mismatched owner
    /// table, or any other model, filters nothing.
    /// </summary>
    internal static bool IsPresentationFloorBox(string model, int boxIndex,
        int boxCount, int[] owners)
    {
        // The unsigned cast rejects negative and too-large indexes in one comparison.
        return model == "toystory-district-walks" &&
            owners != null && owners.Length == boxCount &&
            (uint)boxIndex < (uint)owners.Length &&
            IsToyStoryPresentationFloor(model,
                owners[boxIndex]);
    }

    /// <summary>
    /// Whether a part instance of the district walks is the sand-coloured floor sheet that the
    /// renderer paints with the landscape (LDraw direct colour 0x2D7BA8C).
    /// </summary>
    static bool IsToyStoryPresentationFloor(string model, int instance) =>
        ValteTor.Render.RealTownPack.Shared is { } pack && pack.Models.TryGetValue(model, out var definition)
            && (uint)instance < (uint)definition.Instances.Length && definition.Instances[instance].Colour == 0x02d7ba8cu;

    /// <summary>
    /// Yields lazily, and yields nothing when World has no box table or no entry for the model.
    /// </summary>
    internal static IEnumerable<(Vector3 Min, Vector3 Max)> ModelBoxes(
        string model)
    {
        var boxes = World.RealTownModelBoxes;
        if (boxes == null || !boxes.TryGetValue(model, out var modelBoxes)) yield break;
        // A missing owner entry leaves owners null, so every box is yielded.
        int[] owners = World.RealTownModelBoxOwners != null &&
            World.RealTownModelBoxOwners.TryGetValue(model, out var value)
                ? value : null;
        for (int i = 0; i < modelBoxes.Length; i++)
        {
            if (IsPresentationFloorBox(model, i, modelBoxes.Length, owners))
                continue;
            yield return modelBoxes[i];
        }
    }

    /// <summary>
    /// Returns whether a point is within 4 units of any segment of the toy-story scenic paths.
    /// </summary>
    internal static bool OnToyStoryScenicPath(float x, float z)
    {
        var b = BrickRealTownPlan.ToyStoryBounds;
        const float clearance = 4f;
        // Cheap rejection when the point is outside the district bounds grown by the clearance.
        if (x < b.MinX - clearance || x > b.MaxX + clearance ||
            z < b.MinZ - clearance || z > b.MaxZ + clearance) return false;
        foreach (var path in BrickRealTownPlan.ToyStoryScenicPaths)
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var c = path[i];
                // Skips segments whose grown bounding box cannot contain the point.
                if (x < MathF.Min(a.Item1, c.Item1) - clearance ||
                    x > MathF.Max(a.Item1, c.Item1) + clearance ||
                    z < MathF.Min(a.Item2, c.Item2) - clearance ||
                    z > MathF.Max(a.Item2, c.Item2) + clearance) continue;
                float dx = c.Item1 - a.Item1, dz = c.Item2 - a.Item2;
                float length2 = dx * dx + dz * dz;
                // Projects the point onto the segment and clamps it to the ends. For a segment
                // (0,0) to (10,0), point (5,3) gives u 0.5 and offset 3, and 9 <= 16 is a hit.
                // Point (12,0) clamps u to 1 for an offset of 2. A zero-length segment uses its
                // start point.
                float u = length2 == 0f ? 0f : System.Math.Clamp((
                    (x - a.Item1) * dx + (z - a.Item2) * dz) / length2, 0f, 1f);
                float ox = x - a.Item1 - u * dx;
                float oz = z - a.Item2 - u * dz;
                if (ox * ox + oz * oz <= clearance * clearance) return true;
            }
        return false;
    }

    /// <summary>
    /// Replaces colour 192 with 28 where the toy-story green hillside test holds. Every other
    /// colour passes through.
    /// </summary>
    internal static int TerrainColour(int worldX, int worldZ, int ground,
        int colour)
    {
        return colour == 192 && BrickRealTownPlan.ToyStoryGreenHillsideAtWorld(
            worldX, worldZ, ground) ? 28 : colour;
    }
}
