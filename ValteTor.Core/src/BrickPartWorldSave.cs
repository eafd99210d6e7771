/*
 * Saved world state: format version, seed, next identifier and recorded part edits.
 */
namespace ValteTor.Core;

public sealed record BrickPartWorldSave(
    int Version,
    int Seed,
    long NextId,
    BrickPartEdit[] Edits);
