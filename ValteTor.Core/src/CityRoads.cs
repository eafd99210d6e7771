/*
 * Gives city roads a kind and a shape, tests whether a ground point lies on a road, and converts
 * road kinds, road shapes and plaza kinds to and from lowercase names. Contains walks the chain of
 * points that CityRoadNetwork.Flatten returns for the road and compares distances against
 * CityRoadNetwork.HalfWidth plus the caller's margin. Normalized clears the fields that a road's
 * shape does not use.
 */
namespace ValteTor.Core;

public enum CityRoadKind
{
    Avenue = 0,

    Street = 1,

    Country = 2,

    Alley = 3,

    Track = 4
}

public enum CityRoadShape
{
    Line = 0,

    Curve = 1,

    Ring = 2,

    SignalArm = 3,

    Straight = Line
}

public readonly record struct CityRoad(
    int Id,
    CityRoadKind Kind,
    CityRoadShape Shape,
    int X0,
    int Z0,
    int X1,
    int Z1,
    int BendX = 0,
    int BendZ = 0,
    bool Green = false)
{
    /// <summary>
    /// The road in its stored form: a line keeps no bend, and a ring (centre and radius) keeps
    /// neither a bend, a second coordinate nor a green verge.
    /// </summary>
    public CityRoad Normalized() => Shape switch
    {
        CityRoadShape.Line => this with { BendX = 0, BendZ = 0 },
        CityRoadShape.Ring => this with { Z1 = 0, BendX = 0, BendZ = 0, Green = false },
        _ => this,
    };

    /// <summary>
    /// Whether a ground point, in metres, lies on the road or within a margin of its edge.
    /// </summary>
    public bool Contains(System.Numerics.Vector2 point, float margin = 0f)
    {
        var line = CityRoadNetwork.Flatten(in this);
        float reach = CityRoadNetwork.HalfWidth(in this) + margin;
        // A point is on the road as soon as any segment of the chain lies within reach of it, so
        // later segments are skipped.
        for (int i = 1; i < line.Length; i++)
        {
            var d = line[i] - line[i - 1];
            float length = d.LengthSquared();
            // The point is projected onto the segment and the fraction is clamped to 0..1. For a
            // segment (0,0)–(10,0) and a point (4,3), the fraction is 0.4, the closest point is
            // (4,0) and the distance is 3. A zero-length segment uses its start point.
            var closest = line[i - 1] + d * (length > 0f ? Math.Clamp(System.Numerics.Vector2.Dot(point - line[i - 1], d) / length, 0f, 1f) : 0f);
            if (System.Numerics.Vector2.DistanceSquared(point, closest) <= reach * reach) return true;
        }
        // A chain of a single point is tested as a disc around it. An empty chain is never on the
        // road.
        return line.Length == 1 && System.Numerics.Vector2.DistanceSquared(point, line[0]) <= reach * reach;
    }
}

public static class CityRoadNames
{
    /// <summary>
    /// Alley, Track and any other unnamed kind are written as "street".
    /// </summary>
    public static string Name(CityRoadKind kind) => kind switch
    {
        CityRoadKind.Avenue => "avenue",
        CityRoadKind.Country => "country",
        _ => "street"
    };

    public static bool TryParse(string name, out CityRoadKind kind)
    {
        // An unknown name still sets Street but returns false, so callers must check the result.
        kind = name switch
        {
            "avenue" => CityRoadKind.Avenue,
            "country" => CityRoadKind.Country,
            _ => CityRoadKind.Street
        };
        return name == "street" || name == "avenue" || name == "country";
    }

    /// <summary>
    /// Straight shares its value with Line, and both it and SignalArm are written as "line".
    /// </summary>
    public static string Name(CityRoadShape shape) => shape switch
    {
        CityRoadShape.Curve => "curve",
        CityRoadShape.Ring => "ring",
        _ => "line"
    };

    public static bool TryParse(string name, out CityRoadShape shape)
    {
        shape = name switch
        {
            "curve" => CityRoadShape.Curve,
            "ring" => CityRoadShape.Ring,
            _ => CityRoadShape.Line
        };
        return name == "line" || name == "curve" || name == "ring";
    }

    public static string Name(CityPlazaKind kind) => kind switch
    {
        CityPlazaKind.Grass => "grass",
        CityPlazaKind.Parking => "parking",
        _ => "paving"
    };

    public static bool TryParse(string name, out CityPlazaKind kind)
    {
        kind = name switch
        {
            "grass" => CityPlazaKind.Grass,
            "parking" => CityPlazaKind.Parking,
            _ => CityPlazaKind.Paving
        };
        return name == "paving" || name == "grass" || name == "parking";
    }
}
