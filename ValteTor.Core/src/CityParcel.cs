/*
 * Immutable records for city parcel preparation: a state snapshot and a result report whose counts
 * default to zero.
 */
namespace ValteTor.Core;

public sealed record CityParcelPrepState(
    bool Ok,
    string Message,
    string WorldToken,
    long TerrainRevision,
    string SceneSnapshot);

public sealed record CityParcelPrepReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string Message,
    int Cells = 0,
    int RemovedProps = 0,
    int ForestRegions = 0);
