namespace ValteTor.Core;

/// <summary>
/// Immutable snapshot of a timed figure action; Remaining counts down from Duration, so Progress
/// rises toward 1.
/// </summary>
public readonly record struct FigureActionState(int FigureIndex, int ActionIndex, int Sequence, int InvokerSlot, float Duration, float Remaining)
{
    /// <summary>Fraction of the action already played, from 0 to 1; a non-positive duration counts as done.</summary>
    public float Progress => Duration > 0f ? Math.Clamp(1f - Remaining / Duration, 0f, 1f) : 1f;
}
