/*
 * Declares immutable records: a parcel-prep request holding a flat area and a corridor between two
 * heights, plus the landscape-ops report with counts and skipped items.
 */
using System.Text.Json;

namespace ValteTor.Core;

public sealed record CityLandscapeOpsSkip(string Id, string Reason);

/// <summary>
/// Counts default to zero and Skipped to null, so readers must null-check Skipped before iterating
/// it.
/// </summary>
public sealed record CityLandscapeOpsReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string Message,
    int Cells = 0,
    int Ops = 0,
    int Props = 0,
    CityLandscapeOpsSkip[] Skipped = null);

public sealed record CityParcelArea(int X0, int Z0, int X1, int Z1, int Height);

public sealed record CityParcelCorridor(int X0, int Z0, int X1, int Z1, int StartHeight, int EndHeight, float Width);

public sealed record CityParcelPrepRequest(
    string Key,
    string WorldToken,
    long ExpectedTerrainRevision,
    string ExpectedScene,
    CityParcelArea Area,
    CityParcelCorridor Corridor);
