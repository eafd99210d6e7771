namespace ValteTor.Core;

public enum CityPlazaKind
{
    Paving = 0,

    Grass = 1,

    Parking = 2
}

/// <summary>
/// The rectangle corners are stored as given; nothing here requires X0 &lt;= X1 or Z0 &lt;= Z1.
/// </summary>
public readonly record struct CityPlaza(int Id, CityPlazaKind Kind, int X0, int Z0, int X1, int Z1)
{
    /// <summary>
    /// Whether a ground point, in metres, lies on the plaza; the corners are in half-metre studs
    /// and may be given in either order.
    /// </summary>
    public bool Contains(System.Numerics.Vector2 point)
    {
        float x = point.X * 2f, z = point.Y * 2f;
        return x >= Math.Min(X0, X1) && x < Math.Max(X0, X1) && z >= Math.Min(Z0, Z1) && z < Math.Max(Z0, Z1);
    }
}
