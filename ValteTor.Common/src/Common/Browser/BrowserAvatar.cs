namespace ValteTor.Common.Browser;

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public sealed record BrowserAvatar(
    string Name,
    BrowserAvatarPart[] Parts,
    BrowserAvatarOption[] Emotes,
    float[] BoxTransforms)
{
    /// <summary>
    /// Defaults to an empty array when no initializer sets it.
    /// </summary>
    public BrowserVisualMeshPose[] Minifigures { get; init; } = Array.Empty<BrowserVisualMeshPose>();
}
