/*
 * Holds one part's placement before and after a change, tagged with a revision number; either side
 * may be null.
 */
namespace ValteTor.Core;

public readonly record struct BrickPartChange(
    long Id,
    BrickPartPlacement? Before,
    BrickPartPlacement? After,
    long Revision);
