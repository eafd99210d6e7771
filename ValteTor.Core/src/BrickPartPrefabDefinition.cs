/*
 * Builds a reusable group of parts from placements that each pass catalog, colour, collision and
 * range checks, and stores them in local stud and plate coordinates. Its footprint and height are
 * measured from the far edges of those parts. PlaceAt stamps out a fresh copy at a grid position,
 * turned in quarter turns within that footprint.
 */
using System.Collections.Concurrent;

namespace ValteTor.Core;

/// <summary>Persistent grid-local group of catalogued parts.</summary>
public sealed class BrickPartPrefabDefinition
{
    public string Id { get; }
    public string Name { get; }
    public string Group { get; }
    public string Description { get; }
    public int WidthStuds { get; }
    public int DepthStuds { get; }
    public int HeightPlates { get; }
    public int PartCount => LocalParts.Count;
    public IReadOnlyList<BrickPartPlacement> LocalParts { get; }

    public BrickPartPrefabDefinition(string id, string name, string group, string description,
                                     IReadOnlyList<BrickPartPlacement> parts)
    {
        // Ids of more than 12 characters, and part counts outside 1..4096, are rejected with an
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 12 || parts is null
            || parts.Count is < 1 or > 4096)
            throw new ArgumentException("Invalid prefab.");
        // The placements are snapshotted once, so validation and storage see the same list even if
        // the caller's list changes.
        BrickPartPlacement[] copy = [.. parts];
        foreach (BrickPartPlacement part in copy)
        {
            if (!BrickPartCatalog.TryGetPart(part.PartId, out BrickPartDefinition definition)
                || !definition.SupportsColour(part.Colour) || !BrickPartCollision.Supports(definition)
                || part.StudX < 0 || part.StudZ < 0 || part.PlateY < 0
                || part.SubPlateY > 7
                || part.QuarterTurns is < 0 or > 3)
                throw new ArgumentException("Invalid prefab part.");
            // Negative coordinates are rejected above, so the largest far edge is the full extent.
            WidthStuds = Math.Max(WidthStuds, part.StudX + part.WidthStuds);
            DepthStuds = Math.Max(DepthStuds, part.StudZ + part.DepthStuds);
            // A nonzero sub-plate offset pushes a part into the next plate, so one extra plate is
            // counted.
            HeightPlates = Math.Max(HeightPlates,
                part.PlateY + part.Definition.HeightPlates + (part.SubPlateY > 0 ? 1 : 0));
        }
        Id = id; Name = name; Group = group; Description = description;
        LocalParts = Array.AsReadOnly(copy);
    }

    public BrickPartPlacement[] PlaceAt(int studX, int plateY, int studZ, int quarterTurns,
                                        byte subPlateY = 0)
    {
        if (quarterTurns is < 0 or > 3 || subPlateY > 7)
            throw new ArgumentOutOfRangeException(nameof(quarterTurns));
        BrickPartPlacement[] result = new BrickPartPlacement[LocalParts.Count];
        for (int i = 0; i < result.Length; i++)
        {
            BrickPartPlacement part = LocalParts[i];
            // The position turns by quarter turns within the Width×Depth box. For Width 4, Depth 2
            // and a 1×1 part at (0,0), one turn gives (2−0−1, 0) = (1,0).
            int x = part.StudX, z = part.StudZ, w = part.WidthStuds, d = part.DepthStuds;
            (x, z) = quarterTurns switch
            {
                1 => (DepthStuds - z - d, x),
                2 => (WidthStuds - x - w, DepthStuds - z - d),
                3 => (z, WidthStuds - x - w),
                _ => (x, z)
            };
            // Levels are combined in eighths of a plate. For plateY 2, subPlateY 5 and a part at 1
            // and 4, the sum is 16+5+8+4 = 33, which gives PlateY 4 and SubPlateY 1. Overflow
            // throws.
            int localSubLevel = checked(plateY * 8 + subPlateY
                + part.PlateY * 8 + part.SubPlateY);
            // Each copy gets Id 0 instead of keeping the stored placement's id.
            result[i] = part with
            {
                Id = 0,
                StudX = checked(studX + x),
                StudZ = checked(studZ + z),
                PlateY = localSubLevel / 8,
                SubPlateY = (byte)(localSubLevel % 8),
                QuarterTurns = (quarterTurns + part.QuarterTurns) & 3
            };
        }
        return result;
    }
}
