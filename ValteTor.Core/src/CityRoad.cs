/*
 * Immutable records for city road building: a current state, a request carrying expected roads,
 * terrain revision and roads, and a result report.
 */
namespace ValteTor.Core;

public sealed record CityRoadBuildState(
    bool Ok,
    string Message,
    string WorldToken,
    string RoadSnapshot,
    long TerrainRevision,
    int RoadCount);

public sealed record CityRoadBuildRequest(
    string Key,
    string WorldToken,
    string ExpectedRoads,
    long ExpectedTerrainRevision,
    CityRoad[] Roads,
    bool ClearStarterProps = false);

public sealed record CityRoadBuildReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string Message,
    int Roads = 0,
    int RemovedProps = 0);
