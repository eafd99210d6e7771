/*
 * Advances a simplified fixed-wing aircraft by one frame, updating attitude, throttle lever,
 * engine level, angular rates and velocity in place through `ref` parameters. Each input is first
 * sanitized, then the frame is split into fixed substeps of about 1/120 s. In each substep the
 * lever and engine are updated, then either ground-roll handling or airborne pitch, bank and
 * coordinated turn. Next come thrust, lift, drag, gravity and sideslip damping, and finally ground
 * and speed limits are applied. `Follow` supplies the exponential smoothing used throughout.
 */
using System.Numerics;
namespace ValteTor.Core;

internal static class FixedWingDynamics
{
    /// <summary>
    /// Gravity in the model's own units; lift and the ground checks are tuned against this value
    /// rather than 9.81.
    /// </summary>
    private const float Gravity = 6f;
    /// <summary>
    /// Pitch and bank limits in radians (roughly 35° and 37°).
    /// </summary>
    private const float MaximumPitch = 0.62f;
    private const float MaximumBank = 0.65f;

    internal static void Advance(
        ref float yaw, ref float pitch, ref float roll, ref Vector3 velocity,
        ref float lever, ref float engine, ref float pitchRate,
        ref float rollRate, float throttleInput, float pitchInput,
        float steerInput, bool grounded, float dt, float maxSpeed,
        float liftReferenceSpeed = 0f)
    {
        // A non-finite or zero `dt` returns before any state is touched; long frames are capped at
        // 0.1 s.
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.1f) : 0f;
        if (dt == 0f) return;
        // Inputs are limited to [-1, 1], and NaN or infinity becomes 0, so corrupt input cannot
        // spread into the `ref` state.
        throttleInput = Input(throttleInput);
        pitchInput = Input(pitchInput);
        steerInput = Input(steerInput);
        yaw = Finite(yaw);
        pitch = Math.Clamp(Finite(pitch), -MaximumPitch, MaximumPitch);
        roll = Math.Clamp(Finite(roll), -MaximumBank, MaximumBank);
        lever = Math.Clamp(Finite(lever), 0, 1); engine = Math.Clamp(Finite(engine), 0, 1);
        pitchRate = Finite(pitchRate); rollRate = Finite(rollRate);
        // A single non-finite velocity component resets the whole vector.
        if (!float.IsFinite(velocity.X) || !float.IsFinite(velocity.Y)
            || !float.IsFinite(velocity.Z))
            velocity = Vector3.Zero;
        // NaN max speed falls back to 27. The lift reference defaults to `maxSpeed` when it is
        // missing or not positive.
        maxSpeed = float.IsFinite(maxSpeed) ? Math.Clamp(maxSpeed, 8f, 120f) : 27f;
        float liftSpeed = float.IsFinite(liftReferenceSpeed) && liftReferenceSpeed > 0f
            ? Math.Clamp(liftReferenceSpeed, 8f, 120f) : maxSpeed;
        // Per-component clamp to ±1.12 × `maxSpeed`; the true vector length is limited again at
        // the end of each substep.
        velocity = Vector3.Clamp(velocity, new Vector3(-maxSpeed * 1.12f),
            new Vector3(maxSpeed * 1.12f));
        // The epsilon stops float rounding from adding a step: `dt` = 1/60 gives 2 substeps of
        // 1/120 s rather than 3, and `dt` = 0.1 gives 12.
        int steps = Math.Max(1, (int)MathF.Ceiling(dt * 120f - 0.00001f));
        float h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            // The lever moves at 0.32 per second at full throttle input and stays in [0, 1].
            lever = Math.Clamp(lever + throttleInput * 0.32f * h, 0, 1);
            // Pulling up on the ground with neutral or forward throttle raises the lever
            // automatically, at 0.24 per second, up to 0.72.
            if (grounded && pitchInput > 0 && throttleInput >= 0 && lever < 0.72f)
                lever = MathF.Min(0.72f, lever + 0.24f * h);
            // The engine lags the lever with a time constant of about 0.45 s.
            engine = Follow(engine, lever, 2.2f, h);
            float groundSpeed = new Vector2(velocity.X, velocity.Z).Length();
            if (grounded)
            {
                // Rotation authority grows with speed up to 36% of the lift speed. With a lift
                // speed of 27 that is 9.72, so at 4.86 m/s full pull aims for 0.125 rad of
                // nose-up.
                float ratio = Math.Clamp(groundSpeed / (liftSpeed * 0.36f), 0f, 1f);
                float take = MathF.Max(0f, pitchInput) * 0.25f * ratio;
                pitchRate = Follow(pitchRate, (take - pitch) * 4f, 7f, h);
                // On the ground the nose can only rise, to at most 0.25 rad, and the wings are
                // levelled with roll rate cleared.
                pitch = Math.Clamp(pitch + pitchRate * h, 0f, 0.25f);
                roll = Follow(roll, 0f, 10f, h);
                rollRate = 0f;
                // Steering turns the aircraft like a wheeled vehicle, reaching full effect at a
                // ground speed of 6.
                yaw += steerInput * 0.9f * Math.Clamp(groundSpeed / 6f, 0f, 1f) * h;
            }
            else
            {
                // Control effectiveness runs from 25% when slow to 100% at 45% of the lift speed.
                float speedRatio = 0.25f + 0.75f * Math.Clamp(groundSpeed
                    / (liftSpeed * 0.45f), 0f, 1f);
                float targetPitch = (pitchInput * MaximumPitch
                    - pitch * 0.16f) * speedRatio;
                pitchRate = Follow(pitchRate, targetPitch, 4f, h);
                pitch = Math.Clamp(pitch + pitchRate * h, -MaximumPitch, MaximumPitch);
                // At the pitch limit, a rate that keeps pushing outward is zeroed so it does not
                // build up against the clamp.
                if (MathF.Abs(pitch) >= MaximumPitch
                    && MathF.Sign(pitchRate) == MathF.Sign(pitch))
                    pitchRate = 0f;
                // Positive steer banks to negative roll. The bank error times 3 becomes the target
                // roll rate, limited to ±1 rad/s.
                float targetRate = Math.Clamp((-steerInput * MaximumBank - roll) * 3f,
                    -1f, 1f) * speedRatio;
                rollRate = Follow(rollRate, targetRate, 5f, h);
                roll = Math.Clamp(roll + rollRate * h, -MaximumBank, MaximumBank);
                // A banked aircraft reaches its coordinated turn instead of a
                // visual banking that the heading ignores.
                float turnRate = -Gravity * MathF.Tan(roll)
                    / MathF.Max(groundSpeed, 6f);
                yaw += Math.Clamp(turnRate, -0.8f, 0.8f) * speedRatio * h;
            }
            float sinY = MathF.Sin(yaw), cosY = MathF.Cos(yaw);
            float sinP = MathF.Sin(pitch), cosP = MathF.Cos(pitch);
            var heading = new Vector3(sinY * cosP, sinP, cosY * cosP);
            var right = new Vector3(cosY, 0, -sinY);
            float speed = velocity.Length();
            // At a standstill the heading stands in for the flow direction, which avoids dividing
            // by zero.
            var velocityDirection = speed > 0.001f ? velocity / speed : heading;
            // Flight-path angle; the angle of attack is pitch minus this angle.
            float alpha = MathF.Atan2(velocity.Y, MathF.Max(groundSpeed, 0.01f));
            float angleOfAttack = pitch - alpha;
            // At zero angle of attack this factor is 0.75, so `liftAttitude / 0.75` is 1. Beyond
            // 0.35 rad the stall term cuts lift; at 0.5 rad it is 1 / 2.2 ≈ 0.45.
            float liftAttitude = Math.Clamp(0.75f + 3.5f * angleOfAttack, -0.6f, 1.75f);
            float stall = 1f / (1f + 8f * MathF.Max(0f, MathF.Abs(angleOfAttack) - 0.35f));
            float forward = MathF.Max(0f, Vector3.Dot(velocity, heading));
            // Flying forward at 65% of the lift speed with zero angle of attack and no stall gives
            // `airflow` = 1 and lift = 6, which exactly balances `Gravity`.
            float airflow = forward / (liftSpeed * 0.65f);
            float lift = Math.Clamp(6f * airflow * airflow
                * (liftAttitude / 0.75f) * stall, -12f, 18f);
            var bankedUp = right * MathF.Cos(roll) + Vector3.UnitY * MathF.Sin(roll);
            // Lift acts perpendicular to both the flow and the banked up-axis, and tilts with
            // roll. It falls back to straight up when those two are parallel.
            var liftDirection = Vector3.Cross(velocityDirection, bankedUp);
            float directionLength = liftDirection.Length();
            liftDirection = directionLength > 0.001f ? liftDirection / directionLength
                : Vector3.UnitY;
            // Quadratic drag equals the full thrust of 8 at `maxSpeed`, plus a small induced part
            // proportional to lift.
            float drag = 8f * speed * speed / (maxSpeed * maxSpeed)
                + MathF.Abs(lift) * 0.035f;
            var acceleration = heading * (engine * 8f) - velocityDirection * drag
                + liftDirection * lift - Vector3.UnitY * Gravity;
            float lateralSpeed = Vector3.Dot(velocity, right);
            // Sideslip is damped harder the faster the aircraft moves forward.
            acceleration -= right * (lateralSpeed * (0.35f + forward / maxSpeed));
            if (grounded && groundSpeed > 0.001f)
            {
                // Rolling friction is 1.1, and braking with negative throttle is 8. Limiting to
                // `groundSpeed / h` means one substep can stop the aircraft but never reverse it.
                float brake = throttleInput < 0f ? 8f : 1.1f;
                acceleration -= new Vector3(velocity.X, 0, velocity.Z)
                    * (MathF.Min(brake, groundSpeed / h) / groundSpeed);
            }
            velocity += acceleration * h;
            if (grounded)
            {
                // On the ground the aircraft cannot sink. Any movement opposite the nose direction
                // is cancelled, so it never rolls backwards.
                velocity.Y = MathF.Max(0, velocity.Y);
                bool forwardReverse = velocity.X * sinY + velocity.Z * cosY < 0;
                if (forwardReverse) velocity.X = velocity.Z = 0;
                // Near standstill, with thrust below the friction that applies, the aircraft is
                // snapped to rest instead of creeping.
                if (groundSpeed < 0.025f
                    && velocity.X * velocity.X + velocity.Z * velocity.Z < 0.025f * 0.025f
                    && engine * 8f < (throttleInput < 0f ? 8f : 1.1f))
                    velocity.X = velocity.Z = 0;
            }
            // Vertical speed is limited to -10..12, and the full speed to 1.12 × `maxSpeed`,
            // keeping the direction of travel.
            velocity.Y = Math.Clamp(velocity.Y, -10f, 12f);
            float alongSpeed = velocity.Length();
            if (alongSpeed > maxSpeed * 1.12f)
                velocity *= maxSpeed * 1.12f / alongSpeed;
        }
    }

    private static float Input(float value) => float.IsFinite(value)
        ? Math.Clamp(value, -1f, 1f) : 0f;

    private static float Finite(float value) => float.IsFinite(value) ? value : 0f;

    /// <summary>
    /// Exact exponential approach toward the target, independent of step size. A rate of 0 or `dt`
    /// of 0 returns `current` unchanged.
    /// </summary>
    private static float Follow(float current, float target, float rate, float dt)
        => target + (current - target) * MathF.Exp(-rate * dt);
}
