namespace ValteTor.Core;

public static partial class CityStreetWall
{
    /// <summary>
    /// The colour a building of the wall is drawn in: now and then its own colours, else a palette
    /// from the run's range (warm for a low run, cool otherwise, or the options' own range) that
    /// differs from the neighbour's, and from the palette to avoid when the same model stands twice
    /// in a row. Null means the model keeps its own colours.
    /// </summary>
    private static string? ChoosePalette(string? avoid, string? previous, bool lowerRow, Options options, Random random)
    {
        if (avoid is null && random.NextSingle() < options.OwnColours) return null;
        IReadOnlyList<string> range = options.Palettes ?? (lowerRow ? WarmPalettes : CoolPalettes);
        if (range.Count == 0) return null;
        var choices = new List<string>(range.Count);
        foreach (var palette in range)
            if (palette != previous && palette != avoid) choices.Add(palette);
        return choices.Count == 0 ? range[random.Next(range.Count)] : choices[random.Next(choices.Count)];
    }
}
