/*
 * Immutable records for visual meshes, mesh poses, vertex groups and audio state, shaped for
 * System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace ValteTor.Common.Browser;

public sealed record BrowserVisualMesh(
    string Key,
    float[] Vertices,
    uint[] Indices)
{
    /// <summary>
    /// Left out of the JSON when zero, so meshes that never set these counts serialize without
    /// them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BodyVertexCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BodyIndexCount { get; init; }
}

public sealed record BrowserVisualMeshPose(
    string MeshKey,
    float[] Transform)
{
    /// <summary>
    /// Defaults to empty rather than null when not set.
    /// </summary>
    public string Key { get; init; } = "";
}

public sealed record BrowserVisualGroup(
    string Key,
    int Start,
    int Count,
    int TriangleStart,
    int TriangleCount)
{
    /// <summary>
    /// No initializer, so this stays null unless set.
    /// </summary>
    public float[] Anchor { get; init; }
}

public sealed record BrowserAudio(
    int WorldId,
    bool Enabled,
    bool MusicEnabled,
    bool Night,
    bool Flying,
    int[] Counters,
    float NoteHz)
{
    public float BoatEngine { get; init; }

    public float BoatWater { get; init; }
}
