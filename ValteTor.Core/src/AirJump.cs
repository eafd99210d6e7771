using System.Numerics;

namespace ValteTor.Core;

/// <summary>Jump sequencing for wind jumping, double jump, flying toggle and bounces.</summary>
public sealed class AirJump
{
    public const double TapMin = 0.07;
    public const double TapMax = 0.45;
    public const double HoldToFly = 0.4;
    public const float DoubleJumpSpeed = 7.4f;

    public enum Gesture : byte
    {
        None,
        DoubleJump,
        StartFlying,
        StopFlying,
    }

    private int _stage;
    private bool _held;
    private bool _bounced;
    private double _clock;
    private double _lastTap = -1;
    private double _holdStart = -1;
    // -inf until the first jump, so no tuck shows before it.
    private double _jumpClock = double.NegativeInfinity;

    // backflip: a quick double tap of movement spins the body a full somersault while
    // launching. Cosmetic - only the model is tilted; collision and physics stay upright.
    private double _flipTime = 0;
    private double _flipDuration = 0;
    public float FlipAngle { get; private set; }
    /// <summary>Heading the flip spins around, captured when it starts, so it cannot hijack controls.</summary>
    public float FlipHeading { get; private set; }
    public bool Flipping => _flipDuration > 0;

    /// <summary>Only the first jump lifts you, and only a little. After that it is
    /// double-jump height, so chaining is not rewarding.</summary>
    public const float LightLift = 0.35f;

    public int Stage => _stage;
    /// <summary>Double jumps made so far.</summary>
    public int DoubleJumps { get; private set; } = 0;

    /// <summary>A jump is launching. Starts the takeoff window without fovering a
    /// double-jump off the jump's own tap.</summary>
    public void Jumped()
    {
        _stage = 1;
        // Clearing the last tap keeps the tap that launched this jump from pairing with a later
        // tap into a double-tap.
        _lastTap = -1;
        _jumpClock = _clock;
    }

    /// <summary>Current somersault amount: a double-tap flip done partway through
    /// jumping. It peaks while climbing. Cosmetic, so collision and physics never see it.</summary>
    public float Tuck
    {
        get
        {
            static double Ease(double x) { x = Math.Clamp(x, 0.0, 1.0); return x * x * (3 - 2 * x); }
            if (Flipping)
            {
                double f = _flipTime / _flipDuration;
                // The flip tuck eases in over the first 20% of the flip and eases out between 65%
                // and 90%, so it is back to zero before the flip ends.
                return (float)(Ease(f / 0.2) * (1 - Ease((f - 0.65) / 0.25)));
            }
            if (_stage != 1) return 0;
            double t = _clock - _jumpClock;
            // Without a flip, the tuck rises to 0.35 within 0.12 s of takeoff and fades between
            // 0.2 s and 0.45 s, but only while still in stage 1.
            return (float)(0.35f * Ease(t / 0.12) * (1 - Ease((t - 0.2) / 0.25)));
        }
    }

    public void Bounced()
    {
        _bounced = true;
        Jumped();
    }

    /// <summary>Back on the ground, so the whole takeoff window and pending
    /// hold-to-fly hold are over.</summary>
    public void Landed()
    {
        _stage = 0;
        _lastTap = _holdStart = -1;
        EndFlip();
    }

    /// <summary>Clears all jump state and ends an in-progress somersault, for example on a terrain reset.</summary>
    public void Reset()
    {
        _stage = 0;
        _held = _bounced = false;
        _lastTap = _holdStart = -1;
        EndFlip();
    }

    /// <summary>One tick of jump handling. <paramref name="held"/> is whether the key of
    /// whatever control is used is down: Space, or the vertical flight stick.</summary>
    public Gesture Step(bool held, bool grounded, bool swimming, bool flying, double dt)
    {
        // A tap is only the rising edge of held, so holding the key down counts once.
        bool tapped = held && !_held;
        _held = held;
        // Non-finite or non-positive dt does not advance the clock, so tap intervals and flip
        // timing cannot go backwards or turn into NaN.
        if (double.IsFinite(dt) && dt > 0) _clock += dt;

        AdvanceFlip(dt);
        // Releasing the key cancels any pending hold-to-fly timer.
        if (!held) _holdStart = -1;

        // While flying or swimming a double tap toggles flying, so sinking has an exit.
        if (flying || swimming)
        {
            _stage = 0;
            _bounced = false;
            if (!tapped || !Tap()) return Gesture.None;
            return flying ? Gesture.StopFlying : Gesture.StartFlying;
        }

        if (grounded)
        {
            if (_bounced)
            {
                // Skipping Landed here keeps the stage 1 set by Bounced, so a double jump is still
                // available right after a bounce.
                _bounced = false; // a bounce can still report grounded for a tick
                return Gesture.None;
            }
            Landed();
            return Gesture.None;
        }
        _bounced = false;

        if (tapped)
        {
            if (_stage == 1)
            {
                // Stage 2 starts the hold timer, and holding for HoldToFly (0.4 s) after the
                // double jump starts flying.
                _stage = 2;
                _holdStart = _clock;
                DoubleJumps++;
                return Gesture.DoubleJump; // second takeoff: the caller gives it more lift
            }

            // A tap after the double jump starts flying.
            if (_stage == 2) { _stage = 0; return Gesture.StartFlying; }
            // In the air after a walk-off (stage 0), flying starts only on a double tap.
            if (!Tap()) return Gesture.None;
            return Gesture.StartFlying;
        }

        if (_stage == 2 && held && _holdStart >= 0 && _clock - _holdStart >= HoldToFly)
        {
            _stage = 0;
            _holdStart = -1;
            return Gesture.StartFlying;
        }
        return Gesture.None;
    }

    /// <summary>Starts one full cosmetic flip around the movement heading, or backwards
    /// when standing still, lasting about as long as the jump's flight.</summary>
    public void StartFlip(float moveForward, float moveRight, float riseSpeed, float gravity)
    {
        bool moved = moveForward * moveForward + moveRight * moveRight > 0.01f;
        FlipHeading = moved ? MathF.Atan2(moveRight, moveForward) : MathF.PI;
        // The flight time of a ballistic jump is 2*v/g, for example 2*7.4/20 = 0.74 s. That is
        // scaled by 0.85 to 0.629 s and clamped to [0.45, 0.9].
        double seconds = gravity > 0.01f ? 2 * riseSpeed / gravity : 1;
        _flipDuration = Math.Clamp(seconds * 0.85, 0.45, 0.9);
        _flipTime = 0;
        FlipAngle = 0;
    }

    private void AdvanceFlip(double dt)
    {
        if (!Flipping || !double.IsFinite(dt) || dt <= 0) return;
        _flipTime += dt;
        if (_flipTime >= _flipDuration)
        {
            EndFlip();
            return;
        }
        double f = _flipTime / _flipDuration;
        // Smoothstep on the flip fraction turns it into a full 2π spin that starts and ends
        // slowly.
        FlipAngle = (float)(MathF.PI * 2 * f * f * (3 - 2 * f));
    }

    private void EndFlip()
    {
        _flipDuration = _flipTime = 0;
        FlipAngle = 0;
    }

    private bool Tap()
    {
        double interval = _clock - _lastTap;
        // A double tap needs a gap of at least 0.07 s and less than 0.45 s. A match consumes the
        // tap so a third tap starts a new pair.
        if (_lastTap >= 0 && interval >= TapMin && interval < TapMax)
        {
            _lastTap = -1;
            return true;
        }

        // A tap that comes too soon after the previous one keeps the old timestamp, so bounce
        // chatter does not restart the window.
        if (_lastTap < 0 || interval >= TapMin) _lastTap = _clock;
        return false;
    }
}
