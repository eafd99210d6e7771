/*
 * Advances a helicopter's heading, attitude and velocity by one time step from stick-style inputs,
 * with all state held by the caller and passed by ref between frames. Inputs and state are cleaned
 * first. Yaw rate then eases toward a steering target under an acceleration cap, and pitch and
 * roll ease toward targets that fade with ground clearance. The average pitch over the step pushes
 * horizontal velocity along the mid-step heading. Horizontal speed is then capped by travel
 * direction, and vertical speed eases toward lift times climbSpeed.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

static class HelicopterDynamics
{
    const float MaximumPitch = 0.3f;
    const float AttitudeRate = 4f;
    const float HorizontalDrag = 0.8f;
    const float MaximumYawRate = 1.1f;
    const float YawResponse = 3f;
    const float YawAcceleration = 2.4f;
    const float RollRate = 2.2f;
    const float MaximumRoll = 0.18f;
    const float HoverLean = 0.04f;
    const float TurnLean = 0.02f;

    internal static void Advance(
        ref float yaw, ref float pitch, ref float roll, ref float yawRate, ref Vector3 velocity,
        float forward, float steering, float lift, float clearance, float dt, float topSpeed = 10f,
        float reverseSpeed = 10f, float climbSpeed = 5.703599f)
    {
        // A non-finite dt becomes zero and large steps are capped at 0.1 s, so a stall never
        // integrates one huge stride; a zero step leaves every value untouched.
        if (!float.IsFinite(dt))
            dt = 0f;
        else
            dt = Math.Clamp(dt, 0f, 0.1f);
        if (dt == 0f)
            return;
        forward = Input(forward);
        steering = Input(steering);
        lift = Input(lift);
        // Bad state values are reset one by one rather than spread into later frames; yaw itself
        // is not checked.
        if (!float.IsFinite(yawRate))
            yawRate = 0f;
        if (!float.IsFinite(pitch))
            pitch = 0f;
        if (!float.IsFinite(roll))
            roll = 0f;
        if (!float.IsFinite(velocity.X) || !float.IsFinite(velocity.Y) || !float.IsFinite(velocity.Z))
            velocity = Vector3.Zero;

        float targetYawRate = steering * MaximumYawRate;
        float decay = MathF.Exp(-YawResponse * dt);
        // yawStep is the exact integral of the exponentially easing yaw rate, so heading does not
        // depend on frame rate; from rest with full steering and dt 0.1 this gives 0.015 rad.
        float yawStep = targetYawRate * dt + (yawRate - targetYawRate) * (1f - decay) / YawResponse;
        float nextYawRate = targetYawRate + (yawRate - targetYawRate) * decay;
        float yawAcceleration = YawAcceleration * dt;
        // When easing would change the rate by more than YawAcceleration·dt, the change is clamped
        // and the step becomes a trapezoid; in the dt 0.1 case above, 0.285 clamps to 0.24, giving
        // a step of 0.012.
        if (MathF.Abs(nextYawRate - yawRate) > yawAcceleration)
        {
            nextYawRate = yawRate + Math.Clamp(nextYawRate - yawRate, -yawAcceleration, yawAcceleration);
            yawStep = (yawRate + nextYawRate) * 0.5f * dt;
        }
        yawRate = nextYawRate;
        yaw += yawStep;

        // close ramps from 0 to 1 as clearance goes from 0 to 0.9, so pitch and roll targets
        // shrink near the ground; a clearance of 0.45 halves them.
        float close = Math.Clamp(clearance / 0.9f, 0f, 1f);
        float targetPitch = -forward * MaximumPitch * close;
        float pitchDecay = MathF.Exp(-AttitudeRate * dt);
        // pitchStep is the mean pitch over the step, the integral divided by dt, which drives
        // thrust below.
        float pitchStep = targetPitch + (pitch - targetPitch) * (1f - pitchDecay) / (AttitudeRate * dt);
        pitch = targetPitch + (pitch - targetPitch) * pitchDecay;

        float horizontal = new Vector2(velocity.X, velocity.Z).Length();
        // Roll leans against the yaw rate, more strongly with horizontal speed up to 8, and is
        // capped at ±MaximumRoll before the clearance scale.
        float targetRoll = -Math.Clamp(yawRate * (HoverLean + TurnLean * MathF.Min(horizontal, 8f)), -MaximumRoll, MaximumRoll) * close;
        float rollDecay = MathF.Exp(-RollRate * dt);
        roll = targetRoll + (roll - targetRoll) * rollDecay;

        // The nose leads the yaw during the stride, so intent is projected across the
        // mean heading rather than being converted from body to world in one matrix.
        float meanYaw = yaw - yawStep * 0.5f;
        float drag = MathF.Exp(-HorizontalDrag * dt);
        // Forward input gives negative pitch, so a mean pitch of −MaximumPitch yields an intended
        // acceleration of 8 along the heading.
        Vector3 intended = new Vector3(MathF.Sin(meanYaw), 0, MathF.Cos(meanYaw)) * (-pitchStep / MaximumPitch * 8f);
        // Exact solution of v' = a − k·v over dt, so drag and push stay consistent at any step
        // size.
        velocity.X = velocity.X * drag + intended.X * (1f - drag) / HorizontalDrag;
        velocity.Z = velocity.Z * drag + intended.Z * (1f - drag) / HorizontalDrag;

        float speed = new Vector2(velocity.X, velocity.Z).Length();
        // The sign of velocity along the current heading chooses the reverse or the forward speed
        // limit.
        float horizontalLimit = velocity.X * MathF.Sin(yaw) + velocity.Z * MathF.Cos(yaw) < 0
            ? reverseSpeed
            : topSpeed;
        if (speed > horizontalLimit)
        {
            velocity.X *= horizontalLimit / speed;
            velocity.Z *= horizontalLimit / speed;
        }
        if (forward == 0 && speed < 0.04f)
            velocity.X = velocity.Z = 0;

        float verticalDrag = MathF.Exp(-3.506558f * dt);
        // Vertical speed eases toward lift·climbSpeed at its own rate, is clamped to ±8, and snaps
        // to zero below 0.25 when there is no lift input.
        velocity.Y = lift * climbSpeed + (velocity.Y - lift * climbSpeed) * verticalDrag;
        velocity.Y = Math.Clamp(velocity.Y, -8f, 8f);
        if (lift == 0 && MathF.Abs(velocity.Y) < .25f)
            velocity.Y = 0;
    }

    /// <summary>
    /// Non-finite input counts as no input; other input is clamped to [−1, 1].
    /// </summary>
    static float Input(float value) => float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
}
