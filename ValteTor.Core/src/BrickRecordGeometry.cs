/*
 * Defines catalog records for brick parts and colours. Each part definition checks its stud
 * footprint and plate height, and derives world and millimetre sizes from the catalog constants.
 * It takes its top studs from a supplied array, or otherwise builds a grid that depends on its
 * shape. A cell part places a definition at a plate offset, which gives it a base height and a top
 * height.
 */
using System.Runtime.CompilerServices;
namespace ValteTor.Core;
public sealed record BrickCatalogSource(
    string Url,
    string Revision,
    string Sha256,
    DateOnly VerifiedOn);
public sealed record BrickColourDefinition(
    int LegoColourId,
    string Name,
    string RgbHex,
    int Rgb24,
    BrickCatalogSource Source);
public sealed record BrickPartColour(
    int LegoColourId,
    string ElementId,
    BrickCatalogSource Source)
{
    public bool Scenery { get; init; }
}
public readonly record struct BrickStudPosition(double X, double Z);
public readonly record struct BrickPartDimensions
{
    public int StudX { get; }
    public int StudZ { get; }
    public int HeightPlates { get; }

    /// <summary>
    /// Each axis allows 1 to 32 studs and the height allows 1 to 96 plates. A value outside these
    /// ranges throws ArgumentOutOfRangeException naming that argument.
    /// </summary>
    public BrickPartDimensions(int studX, int studZ, int heightPlates)
    {
        if (studX is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(studX));
        }

        if (studZ is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(studZ));
        }

        if (heightPlates is < 1 or > 96)
        {
            throw new ArgumentOutOfRangeException(nameof(heightPlates));
        }

        StudX = studX;
        StudZ = studZ;
        HeightPlates = heightPlates;
    }
}
public sealed class BrickPartDefinition
{
    /// <summary>
    /// Holds the boxed minimum and maximum corners. The constructor never sets it, so it stays null
    /// until other code assigns it.
    /// </summary>
    internal StrongBox<(
        System.Numerics.Vector3 Minimum,
        System.Numerics.Vector3 Maximum)>? CollisionBounds;
    private readonly BrickStudPosition[] _topStuds;

    public string PartId { get; }
    public int DesignId { get; }
    public string Name { get; }
    public BrickPartShape Shape { get; }
    public BrickPartDimensions Dimensions { get; }
    public int StudX => Dimensions.StudX;
    public int StudZ => Dimensions.StudZ;
    public int HeightPlates => Dimensions.HeightPlates;
    public double BodyWidthWorld => StudX * BrickPartCatalog.WorldUnitsPerStud;
    public double BodyDepthWorld => StudZ * BrickPartCatalog.WorldUnitsPerStud;
    /// <summary>
    /// Uses the geometry's body height when geometry exists, and otherwise the plate count times
    /// the world height of one plate.
    /// </summary>
    public double BodyHeightWorld => Geometry?.BodyHeightWorld ?? HeightPlates * BrickPartCatalog.WorldUnitsPerPlate;
    public double NominalWidthMillimetres => StudX * BrickPartCatalog.StudPitchMillimetres;
    public double NominalDepthMillimetres => StudZ * BrickPartCatalog.StudPitchMillimetres;
    public double NominalHeightMillimetres => HeightPlates * BrickPartCatalog.PlateHeightMillimetres;
    public BrickCatalogSource Source { get; }
    public IReadOnlyList<BrickPartColour> AllowedColours { get; }
    public IReadOnlyList<BrickStudPosition> TopStuds { get; }
    /// <summary>
    /// Exposes the stored stud array as a read-only span, without copying it or wrapping it in a
    /// list.
    /// </summary>
    public ReadOnlySpan<BrickStudPosition> TopStudSpan =>
        _topStuds;
    public BrickPartGeometry? Geometry { get; }
    public int TopStudCount => TopStuds.Count;

    internal BrickPartDefinition(
        string partId,
        int designId,
        string name,
        BrickPartShape shape,
        BrickPartDimensions dimensions,
        BrickCatalogSource source,
        BrickPartColour[] colours,
        BrickPartGeometry? geometry = null,
        BrickStudPosition[]? topStuds = null)
    {
        PartId = partId;
        DesignId = designId;
        Name = name;
        Shape = shape;
        Dimensions = dimensions;
        Source = source;
        // The colour array is cloned, so later changes to the caller's array don't reach this
        // definition.
        AllowedColours = Array.AsReadOnly((BrickPartColour[])colours.Clone());
        Geometry = geometry;
        // A supplied stud layout takes precedence, and the shape is not used to generate studs.
        if (topStuds is not null)
        {
            _topStuds = (BrickStudPosition[])topStuds.Clone();
            TopStuds = Array.AsReadOnly(_topStuds);
            return;
        }

        var studs = new List<BrickStudPosition>();
        // For a Tile the first row equals StudZ, so the loop runs zero times and there are no top
        // studs. A Slope gets only the last row, and every other shape gets all rows.
        int firstTopStudRow = shape switch
        {
            BrickPartShape.Tile => StudZ,
            BrickPartShape.Slope => StudZ - 1,
            _ => 0
        };
        for (int z = firstTopStudRow; z < StudZ; z++)
        {
            for (int x = 0; x < StudX; x++)
            {
                // Places studs at cell centres around the origin. With StudX 2, x=0 gives -0.5
                // studs and x=1 gives +0.5 studs, each scaled to world units.
                studs.Add(new BrickStudPosition(
                    (x + 0.5 - StudX / 2.0) * BrickPartCatalog.WorldUnitsPerStud,
                    (z + 0.5 - StudZ / 2.0) * BrickPartCatalog.WorldUnitsPerStud));
            }
        }

        _topStuds = studs.ToArray();
        TopStuds = Array.AsReadOnly(_topStuds);
    }

    /// <summary>
    /// Searches the list in order and returns true on the first id match. Scenery entries also
    /// count as matches.
    /// </summary>
    public bool SupportsColour(int legoColourId)
    {
        for (int index = 0; index < AllowedColours.Count; index++)
        {
            if (AllowedColours[index].LegoColourId == legoColourId)
            {
                return true;
            }
        }

        return false;
    }
}
public sealed record BrickCellPart(
    BrickPartDefinition Part,
    BrickColourDefinition Colour,
    int BasePlate)
{
    public double BaseHeightWorld => BasePlate * BrickPartCatalog.WorldUnitsPerPlate;
    /// <summary>
    /// With BasePlate 3 and a one-plate part, the top sits at 4 plates in world units.
    /// </summary>
    public double TopHeightWorld => (BasePlate + Part.HeightPlates) * BrickPartCatalog.WorldUnitsPerPlate;
}
