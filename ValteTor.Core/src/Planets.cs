/*
 * Immutable value records describing planets, integer block cells on a body, block edits, ray and
 * sweep hit results, and query counters.
 */
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public readonly record struct PlanetBody(SpaceBody Id, PlanetVector Center, double Radius, double SurfaceGravity, double AtmosphereHeight)
{
    public string Name => SpaceWorlds.Name(Id);
    /// <summary>
    /// Subtracts Center from the given point and normalizes it, so the result points from the
    /// planet's center toward that point; for example, center (0,0,0) and point (0,3,4) give
    /// (0,0.6,0.8).
    /// </summary>
    public PlanetVector Up(PlanetVector global) => (global - Center).Normalized;
}

public readonly record struct PlanetCell(SpaceBody Body, int X, int Y, int Z);
public readonly record struct PlanetEdit(PlanetCell Cell, BlockType Block);

public readonly record struct PlanetRayHit(bool Hit, PlanetCell Cell, BlockType Block, PlanetVector Point, PlanetVector Normal, double Distance);

public readonly record struct PlanetSweepHit(bool Hit, SpaceBody Body, PlanetVector Point, PlanetVector Normal, double Fraction);

public readonly record struct PlanetQueryCounters(long Samples, long RayCells, long SweepCells, int StoredEdits);
