/*
 * Declares the town plan's imported train car, seat, way, building and region records, plus
 * helpers that map landmark-local (u, v) points into world (X, Z) routes and check living-district
 * slots against published buildings, with each helper's list or set carried in a ref state struct.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    public sealed partial record ImportedTrainDefinition;
    public sealed record ImportedTrainCar(string SourceReference, int[] Instances, Vector3 Centre, Vector3 Forward, ImportedTrainSeat[] Seats)
    {
        public float Radius { get; init; }
        public bool HasBogies { get; init; }
        public Vector3 FrontBogie { get; init; }
        public Vector3 RearBogie { get; init; }
    }
    public sealed record ImportedTrainSeat(Vector3 At, Vector3 Facing, float EyeUp, float RoofClearance, int SourcePart, bool Occupied);
    public readonly record struct Way(string Id, (float X, float Y, float Z)[] Line, float Half, int Colour);
    public readonly record struct Building(string Model, float X, float Z, int QuarterTurns = 0)
    {
        public float Level { get; init; }
        /// <summary>What the placement is for, read from its model.</summary>
        public Role Role => RoleOf(Model);
    }
    public readonly record struct Region(string Id, BrickCityPlan.Bounds Bounds, int Ground, int Colour);
    /// <summary>
    /// Appends one two-point segment, with both ends mapped through ToWorld.
    /// </summary>
    static void AddRoute(double u0, double v0, double u1, double v1, ref LandmarkRoutes state) { state.routes.Add([ToWorld(u0, v0, ref state), ToWorld(u1, v1, ref state)]); }
    /// <summary>
    /// Turns are masked to 0–3, so 5 acts as 1; one turn maps (u 2, v 1) to (-1, 2) before adding
    /// the landmark's X and Z.
    /// </summary>
    static (float, float) ToWorld(double u, double v, ref LandmarkRoutes state) { var (x, z) = (state.l.Turns & 3) switch { 1 => (-v, u), 2 => (-u, -v), 3 => (v, -u), _ => (u, v) }; return ((float)(state.l.X + x), (float)(state.l.Z + z)); }
    /// <summary>
    /// Throws unless the slot is in range, unused, published with the expected model, a
    /// living-district slot and not protected; the slot is recorded as used even when a later check
    /// fails.
    /// </summary>
    static void CheckSlot(int slot, string expected, ref LivingDistrictSlots state) { if (slot < 0 || slot >= state.published.Length || !state.used.Add(slot) || state.published[slot].Model != expected || !IsLivingDistrictSlot(slot) ||
        IsProtectedToyStoryModel(expected)) throw new InvalidOperationException($"Living district layout does not match published placement {slot} ({expected})."); }
    private struct LandmarkRoutes { public TownLandmark l; public List<IReadOnlyList<(float X, float Z)>> routes; }
    private struct LivingDistrictSlots { public Building[] published; public HashSet<int> used; }
}
