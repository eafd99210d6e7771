/*
 * Immutable layout snapshot: version, origin, 64-bit mask and the homes list.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed record FigureHuntLayoutState(int Version, Vector3 Origin, ulong PlacedMask, IReadOnlyList<FigureHuntHome> Homes);
