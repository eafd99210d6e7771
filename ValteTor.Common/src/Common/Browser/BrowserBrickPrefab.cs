/*
 * Immutable record for a brick prefab: stud and plate dimensions, part count, local parts.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserBrickPrefab(
    string Id,
    string Name,
    string Group,
    string Description,
    int WidthStuds,
    int DepthStuds,
    int HeightPlates,
    int PartCount,
    BrowserPrefabPart[] LocalParts);
