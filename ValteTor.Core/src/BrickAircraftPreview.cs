/*
 * Supplies fixed dimensions for aircraft ids 0 and 5 and for boats. BrickAircraftProfile gives
 * seat, pilot and eye offsets, plus bounds that widen to fit a pitched or rolled body.
 * AircraftPilotAnchor turns those offsets into world positions through a roll, pitch, yaw and
 * translation frame. BrickBoatProfile derives quarter-unit cell sizes from a boat kind's scale.
 */
namespace ValteTor.Core;

/// <summary>Aircraft proportions, seat and eye offsets, and rotated bounds.</summary>
public static class BrickAircraftProfile
{
    public const float PlaneTyreHalfWidth = 0.1f, PlaneTyreHalfLength = 0.25f;
    private static readonly System.Numerics.Vector2[] WheelContacts = [new(-1.1f, .65f), new(1.1f, .65f), new(.1f, -1.8f)];
    /// <summary>
    /// Only ids 0 and 5 count. SeatTop throws for any other id, so PilotOffset and EyeOffset throw
    /// too.
    /// </summary>
    public static bool IsAircraft(int vehicle) => vehicle is 0 or 5;
    public static float SeatTop(int vehicle) => IsAircraft(vehicle) ? 0.5f : throw new ArgumentOutOfRangeException(nameof(vehicle));
    /// <summary>
    /// For vehicle 0 the pilot sits at (0, -0.05, 0.5), and for vehicle 5 at (0, -0.05, 0).
    /// </summary>
    public static System.Numerics.Vector3 PilotOffset(int vehicle) => new(0, SeatTop(vehicle) - .55f, vehicle == 0 ? .5f : 0);
    public static System.Numerics.Vector3 EyeOffset(int vehicle) => PilotOffset(vehicle) + new System.Numerics.Vector3(0, 1.285f, .23f);
    public static System.ReadOnlySpan<System.Numerics.Vector2> PlaneWheelContacts => WheelContacts;

    public static BrickAircraftBounds Bounds(int vehicle, float pitch = 0, float roll = 0)
    {
        var local = vehicle switch
        {
            0 => new BrickAircraftBounds(new(-3.3f, -.29f, -4.15f), new(3.3f, 2.65f, 2.7f)),
            5 => new BrickAircraftBounds(new(-3.35f, -.50f, -2.65f), new(3.35f, 1.95f, 3.0f)),
            _ => throw new ArgumentOutOfRangeException(nameof(vehicle)),
        };
        // Zero angles return the stored box unchanged and skip the corner loop.
        if (pitch == 0 && roll == 0) return local;
        // The body is rolled about Z first, then pitched about X with the sign flipped, the same
        // order Frame uses before yaw.
        var m = System.Numerics.Matrix4x4.CreateRotationZ(roll) * System.Numerics.Matrix4x4.CreateRotationX(-pitch);
        var min = new System.Numerics.Vector3(float.PositiveInfinity);
        var max = new System.Numerics.Vector3(float.NegativeInfinity);
        // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, which visits all eight corners.
        // Their rotated extremes form an axis-aligned box around the tilted one.
        for (var i = 0; i < 8; i++)
        {
            var corner = new System.Numerics.Vector3(
                (i & 1) == 0 ? local.Min.X : local.Max.X,
                (i & 2) == 0 ? local.Min.Y : local.Max.Y,
                (i & 4) == 0 ? local.Min.Z : local.Max.Z);
            var p = System.Numerics.Vector3.Transform(corner, m);
            min = System.Numerics.Vector3.Min(min, p);
            max = System.Numerics.Vector3.Max(max, p);
        }
        return new(min, max);
    }
}

public readonly record struct BrickAircraftBounds(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max);

/// <summary>Pitch-aware eye and seat transform of a pilot in an aircraft.</summary>
public readonly record struct AircraftPilotAnchor(int Vehicle, System.Numerics.Vector3 Origin,
    float Yaw, float Pitch, float Roll)
{
    public System.Numerics.Vector3? PilotOffsetOverride { get; init; }
    public System.Numerics.Vector3? EyeOffsetOverride { get; init; }

    private System.Numerics.Vector3 PilotOffset =>
        PilotOffsetOverride ?? BrickAircraftProfile.PilotOffset(Vehicle);

    /// <summary>
    /// System.Numerics multiplies row vectors, so a point is rolled, then pitched, yawed and
    /// finally moved to Origin.
    /// </summary>
    public System.Numerics.Matrix4x4 Frame =>
        System.Numerics.Matrix4x4.CreateRotationZ(Roll) *
        System.Numerics.Matrix4x4.CreateRotationX(-Pitch) *
        System.Numerics.Matrix4x4.CreateRotationY(Yaw) *
        System.Numerics.Matrix4x4.CreateTranslation(Origin);
    /// <summary>
    /// TransformNormal drops the translation, so the offset is only rotated, and Position adds
    /// Origin back.
    /// </summary>
    public System.Numerics.Vector3 RelativePilotOffset =>
        System.Numerics.Vector3.TransformNormal(PilotOffset, Frame);
    public System.Numerics.Vector3 Position => Origin + RelativePilotOffset;
    /// <summary>
    /// This uses a full Transform, so the result is already a world point.
    /// </summary>
    public System.Numerics.Vector3 Eye => System.Numerics.Vector3.Transform(
        EyeOffsetOverride ?? BrickAircraftProfile.EyeOffset(Vehicle), Frame);
    /// <summary>
    /// The translation by the offset is applied in local space, before the body rotation.
    /// </summary>
    public System.Numerics.Matrix4x4 PilotFrame =>
        System.Numerics.Matrix4x4.CreateTranslation(PilotOffset) * Frame;
}

/// <summary>Boat dimensions derived from the hull and deck proportions of a boat kind.</summary>
public readonly record struct BrickBoatProfile(int WidthCells, int LengthCells, float DeckBodyTop)
{
    public float HalfWidth => WidthCells * 0.25f;
    public float HalfLength => LengthCells * 0.25f;
    public float DeckContact => DeckBodyTop + 0.1f;

    public static BrickBoatProfile ForKind(int kind)
    {
        var scale = Simulation.BoatKindScale(kind);
        // With a scale of 1, width is floor(2.6) = 2 and length is floor(4.56) = 4. The deck top
        // becomes 0.2, giving half sizes of 0.5 and 1.0. The floors stop at 2 cells, 3 cells and
        // 0.2.
        var width = System.Math.Max(2, (int)System.MathF.Floor((0.61f * scale + 0.04f) * 4));
        var length = System.Math.Max(3, (int)System.MathF.Floor((1.1f * scale + 0.04f) * 4));
        var deckTop = System.MathF.Max(0.2f,
            System.MathF.Floor((0.255f * scale + 0.02f) / 0.2f) * 0.2f);
        return new(width, length, deckTop);
    }
}
