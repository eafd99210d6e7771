/*
 * Holds one immutable snapshot of timing, mesh, cache, column and memory counters as a sealed
 * record with value equality. The thirteen positional values are required at construction; the
 * later properties are init-only and default to zero or null unless set in an initializer or with
 * expression.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserPerformanceDiagnostics(
    double AdvanceMilliseconds,
    double CaptureMilliseconds,
    double AdvanceColumnLoadMilliseconds,
    double CaptureColumnLoadMilliseconds,
    double NearMeshMilliseconds,
    double FarMeshMilliseconds,
    int NewNearMeshes,
    int PendingNearMeshes,
    long CachedNearBytes,
    long CachedInactiveNearBytes,
    int ResidentSourceColumns,
    long GeneratedSourceColumns,
    long CellSamples)
{
    /// <summary>
    /// Adding these as init-only properties leaves the positional constructor unchanged, so callers
    /// that omit them get zero.
    /// </summary>
    public double SerializationMilliseconds { get; init; }
    public long TownBoxPagesMade { get; init; }
    public int TownBoxPagesHeld { get; init; }
    public double UiMilliseconds { get; init; }
    public double LegacyVisualMilliseconds { get; init; }
    public double PlanetaryMilliseconds { get; init; }
    public double StreamMilliseconds { get; init; }
    public double StreamColumnLoadMilliseconds { get; init; }
    public long StreamGeneratedColumns { get; init; }
    public uint StreamPlayerLoadMask { get; init; }
    /// <summary>
    /// These memory and collection figures are nullable, so a snapshot can leave them absent rather
    /// than zero; readers must check for null.
    /// </summary>
    public long? ManagedMemoryBytes { get; init; }
    public long? TotalManagedAllocatedBytes { get; init; }
    public int? ManagedMaxGeneration { get; init; }
    public int? Gen0Collections { get; init; }
    public int? Gen1Collections { get; init; }
    public int? Gen2Collections { get; init; }
    public long? GcHeapSizeBytes { get; init; }
    public long? GcFragmentedBytes { get; init; }
    public long? GcCommittedBytes { get; init; }
}
