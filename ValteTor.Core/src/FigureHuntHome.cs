/*
 * Immutable pairing of a figure index with its 3D position.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct FigureHuntHome(int FigureIndex, Vector3 Position);
