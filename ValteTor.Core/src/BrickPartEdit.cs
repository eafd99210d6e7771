/*
 * Pairs a part id with an optional placement.
 */
namespace ValteTor.Core;

public readonly record struct BrickPartEdit(long Id, BrickPartPlacement? Part);
