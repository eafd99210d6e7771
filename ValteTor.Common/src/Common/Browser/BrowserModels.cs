using ValteTor.Core;

namespace ValteTor.Common.Browser;

/// <summary>Browser geometry for one LEGO design.</summary>
public sealed record BrowserBrickPart(
    string PartId,
    int DesignId,
    string Name,
    int StudX,
    int StudZ,
    int HeightPlates,
    int[] Colours,
    string Source)
{
    /// <summary>
    /// Parts built without an initializer for Shape get "Brick".
    /// </summary>
    public string Shape { get; init; } = "Brick";

    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string GroupId { get; init; } = "";

    public string GroupName { get; init; } = "";

    /// <summary>
    /// Stays 0 unless set in an initializer, since the constructor does not take it.
    /// </summary>
    public double BodyHeightWorld { get; init; }

    /// <summary>
    /// Stays 0 unless set in an initializer.
    /// </summary>
    public int TopStudCount { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null. Record equality compares arrays by reference,
    /// so two parts holding equal colour lists in separate arrays are not equal.
    /// </summary>
    public BrowserBrickColour[] ColourOptions { get; init; } = [];
}

/// <summary>One colour choice for a LEGO part.</summary>
public sealed record BrowserBrickColour(int Id, string Name, string RgbHex);

/// <summary>Browser data for the served edition.</summary>
public sealed record BrowserAssets(int AtlasWidth, int AtlasHeight, byte[] AtlasRgba,
    BrowserTile[] Tiles, BrowserCatalogueItem[] Catalogue, BrowserModel[] Models, string[] Groups)
{
    /// <summary>Edition being served.</summary>
    public string Edition { get; init; } = "classic";

    /// <summary>Visual metadata outside the model arrays.</summary>
    public BrowserVisualAssets Visuals { get; init; }

    /// <summary>LEGO part geometry.</summary>
    public BrowserBrickPart[] BrickParts { get; init; } = [];

    /// <summary>Named part prefabs.</summary>
    public BrowserBrickPrefab[] PartPrefabs { get; init; } = [];

    /// <summary>Town-kit templates by set.</summary>
    public BrowserTownSet[] TownSets { get; init; } = [];

    /// <summary>Overworld water tile index.</summary>
    public int WaterTile { get; init; } = (int)Tile.Water;
}
