/*
 * Maps a square local grid onto one cube face of Earth or the Moon. In the local grid, x and z sit
 * around CenterX/CenterZ and y runs up from 0. The face's signed axis swap turns local vectors
 * into body-relative ones, and an integer Origin, 16-aligned relative to the body centre, places
 * the grid. TryCreate picks the face from a surface position, snaps the origin and then validates
 * the chart. Every conversion goes through ToGlobalDirection and its inverse ToLocalDirection.
 * ToGlobal and ToOriginal add or remove the body centre, while the cell and bounds methods stay
 * body-relative.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// An explicit generated sheet over exactly one celestial body: its local +Y axis points
/// away from the center and its finite, 16-cell-aligned chart occupies one cube face.
/// </summary>
public readonly record struct PlanetarySurfaceChart(
    SpaceBody Body, int CenterX, int CenterZ,
    int OriginX, int OriginY, int OriginZ,
    int Side)
{
    /// <summary>
    /// The positional constructor leaves Half at 0, so Extent falls back to this value and the
    /// chart spans 64 cells per axis.
    /// </summary>
    public const int HalfSize = 32;
    public int Half { get; init; }
    public int Extent => Half <= 0 ? HalfSize : Half;
    /// <summary>
    /// Min bounds are inclusive and max bounds exclusive in Contains; with CenterX 64, x covers
    /// [32, 96).
    /// </summary>
    public int MinX => CenterX - Extent;
    public int MaxX => CenterX + Extent;
    public int MinZ => CenterZ - Extent;
    public int MaxZ => CenterZ + Extent;
    public PlanetVector Origin => new(OriginX, OriginY, OriginZ);
    public PlanetVector Up => ToGlobalDirection(PlanetVector.UnitY);

    /// <summary>A valid chart is 16-aligned on one face and its origin stays
    /// near the body's surface.</summary>
    public bool IsValid(int height)
    {
        if(Body is not (SpaceBody.Earth or SpaceBody.Moon)
           || Side is < 0 or > 5 || height is < 32 or > 1024
           || CenterX < Extent || CenterX > 16384 - Extent
           || CenterZ < Extent || CenterZ > 16384 - Extent
           || CenterX % 16 != 0 || CenterZ % 16 != 0 || OriginX % 16 != 0 || OriginY % 16 != 0 || OriginZ % 16 != 0) return false;
        double r = PlanetaryUniverse.Body(Body).Radius, length = Origin.Length;
        // Origin must lie between r − 576 − height and r + 768 from the centre and within 60° of
        // the face normal (dot > 0.5); for height 256 the lower limit is r − 832.
        return length >= r - 512.0 - height - 64.0 && length <= r + 768.0 && PlanetVector.Dot(Origin / length, Up) > .5;
    }

    public static bool TryCreate(
        SpaceBody body, PlanetVector global, int height, int centerX, int centerZ, out PlanetarySurfaceChart chart)
    {
        // On rejection the out value stays default, but once construction starts it keeps the
        // built chart even when IsValid fails.
        chart = default;
        if (body is not (SpaceBody.Earth or SpaceBody.Moon) || !global.IsFinite
            || height is < 32 or > 1024) return false;
        PlanetVector relative = global - PlanetaryUniverse.Body(body).Center;
        if (Math.Abs(relative.Length - PlanetaryUniverse.Body(body).Radius) > 512.0 + height) return false;
        double x = relative.X, y = relative.Y, z = relative.Z;
        // The dominant axis picks the face, and ties prefer Y, then X. For example, relative (10,
        // −3, 40) has |z| largest with z ≥ 0, giving side 4.
        int side = Math.Abs(y) >= Math.Abs(x) && Math.Abs(y) >= Math.Abs(z) ? y < 0 ? 1 : 0 :
            Math.Abs(x) >= Math.Abs(z) ? x >= 0 ? 2 : 3 : z >= 0 ? 4 : 5;
        // Direction mapping depends only on Side, so a chart with a zero origin is enough to
        // express the position in face axes.
        var unpositioned = new PlanetarySurfaceChart(body, centerX, centerZ, 0, 0, 0, side);
        PlanetVector faceSpace = unpositioned.ToLocalDirection(relative);
        // Integer division sets the inset: height 256 gives 256/32·16 = 128, and height 32 gives
        // 16, clamped to [16, 16].
        int floorInset = Math.Clamp(height / 32 * 16, 16, height - 16);
        // X and Z round to the nearest multiple of 16 and Y floors to one, then drops by
        // floorInset so local y = 0 lies below the position. Signed axis swaps keep every
        // component a multiple of 16.
        PlanetVector origin = unpositioned.ToGlobalDirection(new PlanetVector(
            Math.Round(faceSpace.X / 16.0) * 16.0, Math.Floor(faceSpace.Y / 16.0) * 16.0 - floorInset,
            Math.Round(faceSpace.Z / 16.0) * 16.0));
        // The checked casts throw OverflowException instead of wrapping silently.
        chart = new PlanetarySurfaceChart(body, centerX, centerZ,
            checked((int)origin.X), checked((int)origin.Y),
            checked((int)origin.Z), side);
        return chart.IsValid(height);
    }

    public bool Contains(float x, float z)
        => float.IsFinite(x) && float.IsFinite(z) && x >= MinX && x < MaxX && z >= MinZ && z < MaxZ;
    public bool Contains(int x, int z) => x >= MinX && x < MaxX && z >= MinZ && z < MaxZ;
    /// <summary>
    /// Unlike the point overloads, box maxima may touch MaxX, MaxZ and height.
    /// </summary>
    public bool Contains(Vector3 minimum, Vector3 maximum, int height)
        => minimum.X >= MinX && maximum.X <= MaxX && minimum.Z >= MinZ && maximum.Z <= MaxZ
        && minimum.Y >= 0 && maximum.Y <= height;

    /// <summary>
    /// CenterX and CenterZ map onto Origin, and y passes unchanged, so local y = 0 sits at Origin's
    /// height.
    /// </summary>
    public PlanetVector ToGlobal(Vector3 original) => PlanetaryUniverse.Body(Body).Center + Origin
        + ToGlobalDirection(new PlanetVector(original.X - CenterX, original.Y, original.Z - CenterZ));

    public Vector3 ToOriginal(PlanetVector global)
    {
        PlanetVector chartVector = ToLocalDirection(
            global - PlanetaryUniverse.Body(Body).Center - Origin);
        return new(CenterX + (float)chartVector.X, (float)chartVector.Y, CenterZ + (float)chartVector.Z);
    }
    /// <summary>Maps one original cell to the planet cell that holds its centre.</summary>
    public PlanetCell ToCell(int x, int y, int z)
    {
        // Sampling the cell centre keeps the result off cell borders. On side 1 the local (.5, .5,
        // .5) becomes (.5, −.5, −.5), which floors to the cell at Origin + (0, −1, −1).
        PlanetVector p = Origin + ToGlobalDirection(new PlanetVector(x - CenterX + .5, y + .5, z - CenterZ + .5));
        return new PlanetCell(Body, (int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
    }
    public bool TryToOriginal(PlanetCell cell, int height, out int x, out int y, out int z)
    {
        x = y = z = default;
        if (cell.Body != Body) return false;
        PlanetVector v = ToLocalDirection(new PlanetVector(cell.X + .5, cell.Y + .5, cell.Z + .5) - Origin);
        x = CenterX + (int)Math.Floor(v.X); y = (int)Math.Floor(v.Y); z = CenterZ + (int)Math.Floor(v.Z);
        // The cell converts back only if it lands inside the chart's x/z square and y falls in [0,
        // height).
        return Contains(x, z) && y >= 0 && y < height;
    }

    /// <summary>Chart-local +X/+Z transform to global. Chart local +Y is always its normal.</summary>
    public PlanetVector ToGlobalDirection(PlanetVector p) => Side switch
    {
        1 => new(p.X, -p.Y, -p.Z),
        2 => new(p.Y, -p.X, p.Z),
        3 => new(-p.Y, p.X, p.Z),
        4 => new(p.X, -p.Z, p.Y),
        5 => new(p.X, p.Z, -p.Y),
        _ => p,
    };
    /// <summary>
    /// Each case undoes the matching ToGlobalDirection case; side 2, for example, sends global g to
    /// (−g.Y, g.X, g.Z).
    /// </summary>
    public PlanetVector ToLocalDirection(PlanetVector p) => Side switch
    {
        1 => new(p.X, -p.Y, -p.Z),
        2 => new(-p.Y, p.X, p.Z),
        3 => new(p.Y, -p.X, p.Z),
        4 => new(p.X, p.Z, -p.Y),
        5 => new(p.X, -p.Z, p.Y),
        _ => p,
    };
    public Vector3 ToGlobalDirection(Vector3 p) => ToGlobalDirection(PlanetVector.From(p)).ToVector3();
    public Vector3 ToLocalDirection(Vector3 p) => ToLocalDirection(PlanetVector.From(p)).ToVector3();
    public Quaternion Rotation
    {
        get
        {
            // The rows are the images of the local axes. Every face gives a signed permutation
            // with determinant +1, so the matrix is a proper rotation.
            Vector3 x = ToGlobalDirection(Vector3.UnitX), y = ToGlobalDirection(Vector3.UnitY), z = ToGlobalDirection(Vector3.UnitZ);
            return Quaternion.CreateFromRotationMatrix(new(
                x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1));
        }
    }
    public (PlanetVector Min, PlanetVector Max) Bounds(int height)
    {
        // Signed axis swaps keep the box axis-aligned, so two opposite corners are enough to give
        // its body-relative extent.
        PlanetVector a = Origin + ToGlobalDirection(new PlanetVector(-Extent, 0, -Extent)),
            b = Origin + ToGlobalDirection(new PlanetVector(Extent, height, Extent));
        return (new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
            new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
    }
    /// <summary>Whether one 16-block native chunk lies inside the chart's global bounds.</summary>
    public bool ContainsNativeChunk(int x, int y, int z, int height)
    {
        (PlanetVector lo, PlanetVector hi) = Bounds(height);
        // Chunk indices scale by 16 to cell coordinates, and the whole 16-cell cube must fit
        // inside Bounds.
        double px = x * 16.0, py = y * 16.0, pz = z * 16.0;
        return px >= lo.X && px + 16 <= hi.X && py >= lo.Y && py + 16 <= hi.Y && pz >= lo.Z && pz + 16 <= hi.Z;
    }
}
