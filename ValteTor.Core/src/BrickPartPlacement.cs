using System.Numerics;
using System.Text.Json.Serialization;

namespace ValteTor.Core;

/// <summary>One placed LDraw part.</summary>
public readonly record struct BrickPartPlacement(
    long Id,
    string PartId,
    int Colour,
    int StudX,
    int PlateY,
    int StudZ,
    int QuarterTurns = 0,
    byte SubPlateY = 0)
{
    /// <summary>
    /// Defaults to true when not set.
    /// </summary>
    public bool Collidable { get; init; } = true;

    /// <summary>
    /// Kept out of JSON, so road paint does not round-trip through serialisation.
    /// </summary>
    [JsonIgnore]
    public byte RoadPaintStyle { get; init; }

    /// <summary>Bit set when a road centre-line texture sits on this part's curved face.</summary>
    public const byte RoadPaintPresent = 0b1000_0000;
    /// <summary>Bit set for the country yellow marker (clear otherwise).</summary>
    public const byte RoadPaintCountry = 0b0000_0001;
    /// <summary>Bit set for the zebra marker (clear for solid/double-solid).</summary>
    public const byte RoadPaintZebra = 0b0000_0010;
    /// <summary>Bit set when the lane flow runs along +Z in local space.</summary>
    public const byte RoadPaintForward = 0b0000_0100;
    public const byte RoadPaintBackward = 0b0000_1000;
    public const byte RoadPaintAcrossX = 0b0001_0000;

    /// <summary>Render colour of the road paint: 0 without paint, 199 for country paint,
    /// 26 otherwise.</summary>
    [JsonIgnore]
    public byte RoadPaintBaseColour => (RoadPaintStyle & RoadPaintPresent) == 0
        ? (byte)0
        : (RoadPaintStyle & RoadPaintCountry) == 0 ? (byte)26 : (byte)199;

    /// <summary>
    /// Added to QuarterTurns in TotalTurns; one unit is a quarter turn.
    /// </summary>
    public float FineTurns { get; init; }
    public sbyte FineX { get; init; }
    public sbyte FineZ { get; init; }

    /// <summary>World offset of one fine X/Z step.</summary>
    public const float FineStep = 1f / 256f;

    public float TotalTurns => QuarterTurns + FineTurns;

    public BrickPartDefinition Definition => BrickPartCatalog.GetPart(PartId);

    /// <summary>Footprint in world studs along X.</summary>
    public int WidthStuds => (QuarterTurns & 1) == 0 ? Definition.StudX : Definition.StudZ;

    /// <summary>Footprint in world studs along Z.</summary>
    public int DepthStuds => (QuarterTurns & 1) == 0 ? Definition.StudZ : Definition.StudX;

    /// <summary>World origin of local model coordinates: the centre of this part's
    /// footprint, raised to its plate height and shifted by the fine offsets.</summary>
    public Vector3 ModelOrigin => OriginFor(Definition);

    /// <summary>
    /// Takes the definition as a parameter so Bounds looks up the catalog once and reuses it for
    /// both origin and box.
    /// </summary>
    internal Vector3 OriginFor(BrickPartDefinition definition)
    {
        // Odd quarter turns swap the footprint's X and Z extents.
        int width = (QuarterTurns & 1) == 0 ? definition.StudX : definition.StudZ;
        int depth = (QuarterTurns & 1) == 0 ? definition.StudZ : definition.StudX;
        // One stud is 0.5 world units, one plate 0.2 and one sub-plate step 0.025. For StudX 2 and
        // width 4, X is (2 + 4 * 0.5) * 0.5 = 2.0.
        return new Vector3(
            (float)((StudX + width * 0.5) * BrickPartCatalog.WorldUnitsPerStud) + FineX * FineStep,
            (float)(PlateY * BrickPartCatalog.WorldUnitsPerPlate + SubPlateY * 0.025),
            (float)((StudZ + depth * 0.5) * BrickPartCatalog.WorldUnitsPerStud) + FineZ * FineStep);
    }

    public Vector3 ToWorld(Vector3 local)
        => ModelOrigin + RotateToWorld(local);

    public Vector3 ToLocal(Vector3 world)
        => RotateToLocal(world - ModelOrigin);

    /// <summary>
    /// A zero fine turn keeps the integer path, matching the quarter-turn bounds below.
    /// </summary>
    public Vector3 RotateToWorld(Vector3 p)
        => FineTurns == 0f ? Rotate(p, QuarterTurns) : Rotate(p, TotalTurns);

    public Vector3 RotateToLocal(Vector3 p)
        => FineTurns == 0f ? Rotate(p, -QuarterTurns) : Rotate(p, -TotalTurns);

    /// <summary>
    /// Masking with 3 maps negative counts onto the same four cases, so -1 rotates like 3 and
    /// -QuarterTurns inverts any QuarterTurns.
    /// </summary>
    public static Vector3 Rotate(Vector3 p, int turns) => (turns & 3) switch
    {
        1 => new(-p.Z, p.Y, p.X),
        2 => new(-p.X, p.Y, -p.Z),
        3 => new(p.Z, p.Y, -p.X),
        _ => p
    };
    public static Vector3 Rotate(Vector3 p, float turns)
    {
        float n = MathF.Round(turns);
        // Whole turns take the exact integer path, so sine and cosine rounding never disturbs
        // axis-aligned parts.
        if (turns == n) return Rotate(p, (int)n);
        float r = turns * (MathF.PI / 2f), c = MathF.Cos(r), s = MathF.Sin(r);
        return new(p.X * c - p.Z * s, p.Y, p.X * s + p.Z * c);
    }
    public (Vector3 Min, Vector3 Max) Bounds
    {
        get { var d = Definition; return BoundsFor(d, OriginFor(d)); }
    }

    /// <summary>The selection-cube corners: local box rotated about the model origin, then
    /// offset to world.</summary>
    internal (Vector3 Min, Vector3 Max) BoundsFor(BrickPartDefinition definition, Vector3 origin)
    {
        var (min, max) = BrickPartCollision.Bounds(definition);
        // A fine turn leaves the box tilted, so all eight corners are rotated and re-boxed; the
        // result can be larger than the part.
        if (FineTurns != 0)
        {
            var rotatedMin = new Vector3(float.MaxValue);
            var rotatedMax = new Vector3(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var c = RotateToWorld(new(
                    (i & 1) == 0 ? min.X : max.X,
                    (i & 2) == 0 ? min.Y : max.Y,
                    (i & 4) == 0 ? min.Z : max.Z));
                rotatedMin = Vector3.Min(rotatedMin, c);
                rotatedMax = Vector3.Max(rotatedMax, c);
            }
            return (rotatedMin + origin, rotatedMax + origin);
        }
        // Negating an axis swaps which corner is smaller, so each case pairs -max with the new min
        // and -min with the new max.
        var local = (QuarterTurns & 3) switch
        {
            1 => (new Vector3(-max.Z, min.Y, min.X), new Vector3(-min.Z, max.Y, max.X)),
            2 => (new Vector3(-max.X, min.Y, -max.Z), new Vector3(-min.X, max.Y, -min.Z)),
            3 => (new Vector3(min.Z, min.Y, -max.X), new Vector3(max.Z, max.Y, -min.X)),
            _ => (min, max)
        };
        return (local.Item1 + origin, local.Item2 + origin);
    }
}
