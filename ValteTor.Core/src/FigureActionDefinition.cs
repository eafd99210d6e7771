/*
 * Immutable record struct bundling a label string, a FigureActionMotion and a float duration.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct FigureActionDefinition(string Label, FigureActionMotion Motion, float Duration);
