/*
 * Immutable result holding success flags, a message and counts that default to zero; Skipped
 * defaults to null.
 */
namespace ValteTor.Core;

public sealed record CityDressingReport(bool Ok, bool Changed, bool AlreadyApplied,
    string Message, int Cells = 0, int Patches = 0, int Props = 0, int Landmarks = 0,
    CityDressingSkip[]? Skipped = null, int Replaced = 0, int Buildings = 0,
    int Verge = 0);
