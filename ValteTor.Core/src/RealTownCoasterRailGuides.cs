/*
 * Holds fixed tables of guide entries for two model keys and hands them out by model string. Each
 * Guide pairs an origin with two horizontal unit axes, a Min..Max range, a LowY..HighY height band
 * and an Arc flag. Straight entries use ranges such as -0.25..7.75, -4..4 or -2..2, while every
 * arc entry uses 0..1.5707964 (π/2). A per-model 32-bit fingerprint constant is looked up by the
 * same keys, and any other model gets an empty table and 0.
 */
using System.Numerics;

namespace ValteTor.Core;

internal static class RealTownCoasterRailGuides
{
    /// <summary>
    /// Returns the shared static array itself, so every caller asking for a model gets the same
    /// instance. The match is exact and case-sensitive, and a null or unrecognised model falls to
    /// the discard arm and yields an empty array rather than null.
    /// </summary>
    internal static Guide[] For(string model) => model switch
    {
        "10261" => Model10261,
        "31084" => Model31084,
        _ => []
    };

    /// <summary>
    /// Uses the same keys as For, so a model with guides always gets a nonzero value here, and an
    /// unknown or null model gets 0. The constants are opaque, and nothing in this class derives
    /// them from the tables.
    /// </summary>
    internal static uint PathFingerprint(string model) => model switch
    {
        "10261" => 3711855568u,
        "31084" => 4265559770u,
        _ => 0u
    };

    /// <summary>
    /// In every entry, X and Z are horizontal unit axes at right angles with the same turning
    /// sense: X (1,0,0) pairs with Z (0,0,1), and X (0,0,1) pairs with Z (-1,0,0). LowY is always
    /// below HighY. Two arc entries share the origin (-22, 20.196, -0.9875) with different axes, so
    /// one origin can carry several guides and entries cannot be keyed by origin alone.
    /// </summary>
    private static readonly Guide[] Model10261 =
    [
        new(new(-10.25f, 5.796f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 2f, 6.6331253f, false),
        new(new(-18f, 2.196f, 3.0125f), new(0f, 0f, 1f), new(-1f, 0f, 0f), 0f, 1.5707964f, 2f, 2.6420002f, true),
        new(new(-24f, 3.996f, -4.7375f), new(0f, 0f, 1f), new(-1f, 0f, 0f), -0.25f, 7.75f, 2f, 4.442f, false),
        new(new(-18f, 3.996f, -4.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), 0f, 1.5707964f, 3.8f, 4.442f, true),
        new(new(-14f, 3.996f, -10.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -4f, 4f, 3.8f, 4.442f, false),
        new(new(-8f, 3.996f, -10.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -2f, 2f, 3.8f, 4.442f, false),
        new(new(-6.25f, 9.396f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 5.6f, 10.233115f, false),
        new(new(-2.25f, 12.996f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 9.200001f, 13.833116f, false),
        new(new(1.75f, 16.596f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 12.800001f, 17.433115f, false),
        new(new(-21.75f, 20.196f, -6.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 16.4f, 20.641998f, false),
        new(new(-21.75f, 20.196f, 5.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 16.4f, 20.641998f, false),
        new(new(-22f, 20.196f, -0.9875f), new(0f, 0f, 1f), new(-1f, 0f, 0f), 0f, 1.5707964f, 20f, 20.641998f, true),
        new(new(-22f, 20.196f, -0.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), 0f, 1.5707964f, 20f, 20.641998f, true),
        new(new(-13.75f, 16.596f, -6.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 12.800001f, 17.433126f, false),
        new(new(-13.75f, 16.596f, 5.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 12.800001f, 17.433126f, false),
        new(new(1.75f, 16.596f, -6.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 12.800001f, 17.433126f, false),
        new(new(1.75f, 14.796f, 5.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 12.799999f, 15.242f, false),
        new(new(13.75f, 5.796f, -10.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 3.8f, 6.242f, false),
        new(new(14f, 5.796f, -4.9875f), new(0f, 0f, -1f), new(1f, 0f, 0f), 0f, 1.5707964f, 5.6f, 6.242f, true),
        new(new(20f, 7.596f, 2.7625f), new(0f, 0f, -1f), new(1f, 0f, 0f), -0.25f, 7.75f, 5.6000004f, 8.042f, false),
        new(new(14f, 7.596f, 3.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), 0f, 1.5707964f, 7.4f, 8.042f, true),
        new(new(6.25f, 9.396f, 9.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 7.3999996f, 9.842f, false),
        new(new(14f, 12.996f, -4.9875f), new(0f, 0f, -1f), new(1f, 0f, 0f), 0f, 1.5707964f, 12.8f, 13.442f, true),
        new(new(13.75f, 12.996f, -10.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 11f, 13.442f, false),
        new(new(20f, 12.996f, -2.9875f), new(0f, 0f, -1f), new(1f, 0f, 0f), -2f, 2f, 12.8f, 13.442f, false),
        new(new(14f, 12.996f, -0.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), 0f, 1.5707964f, 12.8f, 13.442f, true),
        new(new(18f, 27.396f, -0.9875f), new(0f, 0f, -1f), new(1f, 0f, 0f), 0f, 1.5707964f, 27.2f, 27.842f, true),
        new(new(24f, 27.396f, 1.0125f), new(0f, 0f, -1f), new(1f, 0f, 0f), -2f, 2f, 27.2f, 27.842f, false),
        new(new(18f, 27.396f, 3.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), 0f, 1.5707964f, 27.2f, 27.842f, true),
        new(new(17.75f, 27.396f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 23.6f, 27.842f, false),
        new(new(9.75f, 23.796f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 20f, 24.633114f, false),
        new(new(-2f, 3.996f, -8.4875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -4f, 4f, 3.8f, 4.442f, false),
        new(new(-2f, 3.996f, -10.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -4f, 4f, 3.8f, 4.442f, false),
        new(new(4f, 3.996f, -8.4875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -2f, 2f, 3.8f, 4.442f, false),
        new(new(4f, 3.996f, -10.9875f), new(1f, 0f, 0f), new(0f, 0f, 1f), -2f, 2f, 3.8f, 4.442f, false),
        new(new(6f, 11.196f, -4.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), 0f, 1.5707964f, 11f, 11.642f, true),
        new(new(6f, 9.396f, 3.0125f), new(0f, 0f, 1f), new(-1f, 0f, 0f), 0f, 1.5707964f, 9.2f, 9.842f, true),
        new(new(0f, 11.196f, -4.7375f), new(0f, 0f, 1f), new(-1f, 0f, 0f), -0.25f, 7.75f, 9.2f, 11.642f, false),
        new(new(2.25f, 14.796f, 5.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 12.799999f, 15.242f, false),
        new(new(12f, 12.996f, 5.0125f), new(1f, 0f, 0f), new(0f, 0f, 1f), -2f, 2f, 12.8f, 13.442f, false),
        new(new(5.75f, 20.196f, 9.0125f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 16.4f, 21.033113f, false),
        new(new(5.75f, 20.196f, -6.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 16.4f, 21.033113f, false),
        new(new(17.75f, 27.396f, -6.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 23.6f, 27.842f, false),
        new(new(9.75f, 23.796f, -6.9875f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 3.75f, 20f, 24.633114f, false)
    ];

    /// <summary>
    /// Uses the same layout as Model10261 but has ten entries. The first and last arcs sit at the
    /// same origin with different X axes, and the fifth and sixth arcs also share an origin.
    /// </summary>
    private static readonly Guide[] Model31084 =
    [
        new(new(8.917315f, 2.4124448f, 2.0791621f), new(0f, 0f, -1f), new(1f, 0f, 0f), 0f, 1.5707964f, 2.2164447f, 2.858445f, true),
        new(new(8.667315f, 2.4124448f, -3.9208379f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 0.41644478f, 2.858445f, false),
        new(new(-6.832686f, 4.212445f, -3.9208379f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 0.41644478f, 5.04957f, false),
        new(new(-14.832685f, 7.8124447f, -3.9208379f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 4.0164447f, 8.258445f, false),
        new(new(-15.082685f, 7.8124447f, 2.0791621f), new(-1f, 0f, 0f), new(0f, 0f, -1f), 0f, 1.5707964f, 7.6164446f, 8.258445f, true),
        new(new(-15.082685f, 7.8124447f, 2.0791621f), new(0f, 0f, 1f), new(-1f, 0f, 0f), 0f, 1.5707964f, 7.6164446f, 8.258445f, true),
        new(new(-7.332686f, 9.612445f, 8.079162f), new(-1f, 0f, 0f), new(0f, 0f, -1f), -0.25f, 7.75f, 7.6164446f, 10.058445f, false),
        new(new(-6.832686f, 9.612445f, 8.079162f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 5.816445f, 10.058445f, false),
        new(new(1.1673143f, 6.0124445f, 8.079162f), new(1f, 0f, 0f), new(0f, 0f, 1f), -0.25f, 7.75f, 2.2164445f, 6.84957f, false),
        new(new(8.917315f, 2.4124448f, 2.0791621f), new(1f, 0f, 0f), new(0f, 0f, 1f), 0f, 1.5707964f, 2.2164447f, 2.858445f, true)
    ];

    /// <summary>
    /// Immutable value record. Origin anchors the entry and X and Z give its local horizontal axes.
    /// Min and Max give its range, which is 0..1.5707964 for every Arc entry in the tables above.
    /// LowY and HighY bound its height.
    /// </summary>
    internal readonly record struct Guide(
        Vector3 Origin,
        Vector3 X,
        Vector3 Z,
        float Min,
        float Max,
        float LowY,
        float HighY,
        bool Arc);
}
