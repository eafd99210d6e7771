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
public readonly record struct CityPlaza(int Id, CityPlazaKind Kind, int X0, int Z0, int X1, int Z1);
