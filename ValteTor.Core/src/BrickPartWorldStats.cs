/*
 * Snapshot of world counters: cached and generated chunks, placed and removed parts, revision.
 */
namespace ValteTor.Core;

public readonly record struct BrickPartWorldStats(
    int CachedChunks,
    int PlacedParts,
    int RemovedGeneratedParts,
    long GeneratedChunks,
    long Revision);
