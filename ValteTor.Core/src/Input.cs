using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The grab on the board: who holds which figure, the glides moves leave behind, and each slot's
/// edge-triggered read of its keys.
///
/// Nobody holds a figure to start with.
/// </summary>
public sealed class BoardHands
{
    /// <summary>How far a slot reaches from its own feet to lift whatever it is looking at.</summary>
    public const float Reach = 3.4f;
    /// <summary>How far down a slot's own view the focus is traced before it gives up.</summary>
    public const float AimRange = 7f;

    /// <summary>
    /// Index 0 is never a slot: slots run 1 to 4, and a focus of -1 means nothing is aimed at.
    /// </summary>
    private readonly int[] _focus = { -1, -1, -1, -1, -1 };
    private readonly bool[] _actHeld = new bool[5];
    private readonly bool[] _jumpHeld = new bool[5];
    private readonly List<BoardGlide> _glides = new(2);

    /// <summary>0 when nobody holds a figure.</summary>
    public int HeldBy { get; private set; }
    /// <summary>The cell a lifted figure stands on, -1 while none does.</summary>
    public int HeldFrom { get; private set; } = -1;

    public IReadOnlyList<BoardGlide> Glides => _glides;
    public bool Moving => _glides.Count > 0;
    /// <summary>
    /// Out-of-range slots read as no focus rather than throwing; ReadSlot has no such guard and
    /// indexes the arrays directly.
    /// </summary>
    public int FocusFor(int slot) => slot is < 1 or > 4 ? -1 : _focus[slot];

    /// <summary>Take a figure off its cell.</summary>
    public void Lift(int cell, int by)
    {
        HeldFrom = cell;
        HeldBy = by;
    }

    /// <summary>Set down whatever is held. An empty hand stops just the same.</summary>
    public void Release()
    {
        HeldFrom = -1;
        HeldBy = 0;
    }

    public void Reset()
    {
        Release();
        _glides.Clear();
    }

    /// <summary>Restore a carried figure without replaying a glide from where it used to live.</summary>
    public void SetHeld(int cell, int by)
    {
        HeldFrom = cell;
        HeldBy = by;
    }

    public void Glide(BoardGlide glide) => _glides.Add(glide);
    public void ClearGlides() => _glides.Clear();

    /// <summary>Run every glide forward by <paramref name="dt"/>; <c>true</c> once any has landed.</summary>
    public bool AdvanceGlides(float dt)
    {
        var landed = false;
        for (var i = 0; i < _glides.Count; i++)
        {
            var g = _glides[i];
            var time = g.Time + dt;
            _glides[i] = g with { Time = time };
            // A glide landed once its clock reaches its duration, so a zero-duration glide lands
            // on the first advance.
            landed |= time >= g.Duration;
        }
        // All glides are dropped together as soon as any one lands, even ones still short of their
        // duration.
        if (landed) _glides.Clear();
        return landed;
    }

    /// <summary>
    /// Clear the slot's own input and say what its person pressed. A stand press is an edge, not
    /// a level: holding the key must not mean two figures change hands in a second.
    /// </summary>
    public BoardPresses ReadSlot(int slot, bool onBoard, bool blocked, int focus, ref FrameInput input, out bool focusChanged)
    {
        // The focus is recorded even when the slot is off the board or blocked, so the change is
        // not reported twice.
        focusChanged = focus != _focus[slot];
        _focus[slot] = focus;
        // Non-short-circuit or: both sides are plain bools, so the result equals ||.
        if (!onBoard | blocked)
        {
            // Forgetting the held keys here means a key still down when the slot comes back counts
            // as a fresh press.
            _actHeld[slot] = _jumpHeld[slot] = false;
            return default;
        }
        // Mount and click share one edge: with both keys down on the same rising frame both
        // presses are reported, and holding either key blocks a new press of the other.
        var act = input.MountToggle || input.Break;
        var actRising = act && !_actHeld[slot];
        var jumpRising = input.Jump && !_jumpHeld[slot];
        var presses = new BoardPresses(
            Mount: input.MountToggle && actRising,
            Click: input.Break && actRising,
            Jump: jumpRising,
            Place: input.Place);
        _actHeld[slot] = act;
        _jumpHeld[slot] = input.Jump;
        // The keys are consumed so the same frame's input does nothing else in the world; Jump is
        // left for movement to read.
        input.MountToggle = input.Break = input.Place = input.Pick = false;
        return presses;
    }

    public void ClearSlots()
    {
        Array.Fill(_focus, -1);
        Array.Clear(_actHeld);
        Array.Clear(_jumpHeld);
    }

    /// <summary>Where the held figure rides: beside and just in front of the body, a little above the feet.</summary>
    public static Vector3 CarriedAt(Vector3 feet, Vector3 forward, out float yaw)
    {
        var flat = new Vector2(forward.X, forward.Z);
        // A view pointing straight up or down has no flat heading, so it falls back to +Z.
        flat = flat.LengthSquared() > 0.0001f ? Vector2.Normalize(flat) : Vector2.UnitY;
        yaw = MathF.Atan2(flat.X, flat.Y);
        // For forward (0,0,1) and feet at the origin this gives (1.15, 0.3, 0.55): 1.15 to the
        // side, 0.55 ahead, 0.3 up.
        return feet + new Vector3(flat.Y, 0f, -flat.X) * 1.15f + new Vector3(flat.X, 0f, flat.Y) * 0.55f + Vector3.UnitY * 0.3f;
    }
}

/// <summary>One player's clicks on the board for a frame. Clicks are edges, not levels.</summary>
public readonly record struct BoardPresses(bool Mount, bool Click, bool Jump, bool Place);
