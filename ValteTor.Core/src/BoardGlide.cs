using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// One figure's journey across the board, as arithmetic of its clock.
///
/// A glide is a position over time and nothing else: the ease is recomputed on every tick from
/// that one number.
/// </summary>
public readonly record struct BoardGlide(int Piece, Vector3 From, int To, float Time, float Duration)
{
    /// <summary>Settling into a cell under the speaker: short enough to read as a confirmation.</summary>
    public const float Settle = 0.22f;
    /// <summary>Across the board for someone who was not watching: long enough to follow.</summary>
    public const float Across = 1.3f;

    /// <summary>0 at the moment of the move, 1 once the figure is where it is going.</summary>
    public float Progress => Duration > 0f ? Math.Clamp(Time / Duration, 0f, 1f) : 1f;

    /// <summary>The point between the two cells this tick, easing in and out and rising in its middle.</summary>
    /// <remarks>
    /// The rise is where the figure is picked up and set down: a low hop for a short glide,
    /// a higher one for a long glide.
    /// </remarks>
    public Vector3 Position(Vector3 to)
    {
        var p = Progress;
        // Smoothstep: 0 and 1 at the ends with zero slope; p = 0.5 gives 0.5.
        var eased = p * p * (3f - 2f * p);
        var at = Vector3.Lerp(From, to, eased);
        // The hop peaks at mid-glide and is 0 at both ends; only glides longer than 0.5 s, such as
        // Across, get the 1.6 rise, while Settle gets 0.1.
        at.Y += MathF.Sin(p * MathF.PI) * (Duration > 0.5f ? 1.6f : 0.1f);
        return at;
    }
}
