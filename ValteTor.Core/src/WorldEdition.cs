namespace ValteTor.Core;

/// <summary>
/// The world's construction system, chosen when the world is created.
/// </summary>
public enum WorldEdition : byte
{
    /// <summary>Blocks / Levels.</summary>
    Classic = 0,

    /// <summary>Bricks / Points.</summary>
    Brick = 1,

    /// <summary>Brick parts.</summary>
    Parts = 2,
}

/// <summary>
/// Safe, bounded helpers for world editions.
/// </summary>
public static class WorldEditions
{
    /// <summary>Valid wire values (the three editions).</summary>
    public static bool IsValid(WorldEdition edition) => edition is WorldEdition.Classic or WorldEdition.Brick or WorldEdition.Parts;

    /// <summary>True for the brick and parts editions.</summary>
    public static bool UsesBrickParts(WorldEdition edition) => edition is WorldEdition.Brick or WorldEdition.Parts;

    /// <summary>
    /// Lowercase names are the forms TryParse accepts back.
    /// </summary>
    public static string Name(WorldEdition edition) => edition switch
    {
        WorldEdition.Classic => "classic",
        WorldEdition.Brick => "brick",
        WorldEdition.Parts => "parts",
        _ => throw new ArgumentOutOfRangeException(nameof(edition)),
    };

    /// <summary>Parses an edition name (case-insensitive); false if unknown.</summary>
    public static bool TryParse(string? value, out WorldEdition edition)
    {
        // Classic is the out value on failure too, so callers must check the return value.
        edition = WorldEdition.Classic;
        // Length is checked before trimming, so padded input over 16 characters is rejected even
        // if the name inside is valid.
        if (value is null || value.Length > 16) return false;
        var trimmed = value.Trim();
        if (trimmed.Equals("classic", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.Equals("brick", StringComparison.OrdinalIgnoreCase)) { edition = WorldEdition.Brick; return true; }
        if (trimmed.Equals("parts", StringComparison.OrdinalIgnoreCase)) { edition = WorldEdition.Parts; return true; }
        return false;
    }

    public static WorldEdition Parse(string? value)
        => TryParse(value, out var edition)
            ? edition
            : throw new ArgumentException("Onbekende wereldeditie. Kies classic, brick of parts.", nameof(value));
}
