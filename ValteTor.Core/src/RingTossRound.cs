/*
 * Plays ring toss between side 0 and side 1, either two players or a player against the computer,
 * with six rings each. Release, or the computer branch of Advance, calls Throw to add a flying
 * ring. Advance moves every flying ring under gravity and tests it against each peg top as it
 * falls, then either stacks it through Ringer or drops it on the ground. Both outcomes start a
 * settle timer, after which Next passes the turn to whoever still has rings, and it finishes on
 * the higher points once both sides run out.
 */
namespace ValteTor.Core;

/// <summary>
/// The third sport: ring toss on a court per garden. Each player steps
/// behind a line and throws rings at posts marked with points; six rings
/// a side. Highest total wins. Computer and two-player, like the rest of
/// the park.
/// </summary>
public sealed class RingTossRound : GardenRound
{
    public const int RingsPerSide = 6;
    /// <summary>
    /// Throwing line on Z. The standing box runs from LineZ - 0.3 to LineZ + 4 and 5 to either side
    /// of X = 0, and is checked in CanCharge, StandsInPlace and Goal.
    /// </summary>
    public const float LineZ = 8f;
    public const float RingRadius = 0.7f;
    /// <summary>
    /// A ring crossing the peg top within RingRadius - PegRadius = 0.45 of the peg's center drops
    /// on cleanly; between 0.45 and 0.95 it meets the rim.
    /// </summary>
    public const float PegRadius = 0.25f;
    public const float Gravity = 14f;
    /// <summary>
    /// Five pegs: the nearer pairs score 1 and 2, the far middle one 5. Top is the height a falling
    /// ring must pass through to be tested.
    /// </summary>
    public static readonly Peg[] Pegs =
    {
        new(-3.5f, 0f, 1.2f, 1), new(3.5f, 0f, 1.2f, 1),
        new(-2f, -4f, 1.6f, 2), new(2f, -4f, 1.6f, 2),
        new(0f, -8f, 2f, 5),
    };

    // The court sits along +Z: the child stands behind the line at LineZ, the
    // far post is out at (0, -8). X runs along the garden.
    public readonly record struct Peg(float X, float Z, float Top, int Value);

    /// <summary>
    /// Every ring thrown this round, whether flying, on the ground or stacked; all of them are
    /// drawn.
    /// </summary>
    private readonly List<Ring> _rings = new();
    private readonly int[] _left = { RingsPerSide, RingsPerSide };
    private readonly int[] _points = new int[2];
    /// <summary>
    /// Rings already on each peg, used to raise the next one stacked there.
    /// </summary>
    private readonly int[] _stacked = new int[Pegs.Length];
    /// <summary>
    /// Countdown after a ring lands before the turn moves on; a negative value means none is
    /// running.
    /// </summary>
    private float _settle = -1f;
    /// <summary>
    /// Wait before the computer throws; it starts at 1 and Next resets it to 0.8.
    /// </summary>
    private float _computerDelay = 1f;

    public RingTossRound(GardenVenue venue, int seed) : base(venue, seed)
    {
    }

    protected override bool Busy => _settle >= 0f || AnyFlying;

    private bool AnyFlying
    {
        get
        {
            foreach (Ring r in _rings)
            {
                if (r.Flying)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public override string ActionLabel(int side) => "Werp";

    protected override bool CanCharge(int side, System.Numerics.Vector3 feet, System.Numerics.Vector2 aim)
    {
        // Standing more than 0.3 in front of the line is refused with a message not to cross it;
        // too far back or to the side gets a directions message instead.
        if (feet.Z < LineZ - 0.3f)
        {
            Say("Niet over de lijn! Loop terug achter de witte lijn.", 3.5f);
            return false;
        }
        if (feet.Z > LineZ + 4f || MathF.Abs(feet.X) > 5f)
        {
            Say("Ga achter de witte lijn staan: de pijl wijst de plek aan.", 3.5f);
            return false;
        }
        return true;
    }

    // Stand behind the line anywhere along it to throw
    protected override bool StandsInPlace =>
        FeetLocal.Z >= LineZ - 0.3f && FeetLocal.Z <= LineZ + 4f && MathF.Abs(FeetLocal.X) <= 5f;

    /// <summary>
    /// Power 0 throws 2 units, 0.5 throws 11, and 1 throws 20.
    /// </summary>
    public static float RangeOfPower(float power) => 2f + power * 18f;

    private void Throw(int side, System.Numerics.Vector2 from, System.Numerics.Vector2 direction, float range)
    {
        // A parabola that lands at `range` ahead, rising from 1.5 on the way
        const float peak = 7.5f;
        const float Fall = 7f;
        float flight = (peak + MathF.Sqrt(peak * peak + 4f * Fall * (1.4f - 1.5f))) / (2f * Fall);
        _rings.Add(new Ring
        {
            P = new System.Numerics.Vector3(from.X, 1.5f, from.Y),
            V = new System.Numerics.Vector3(direction.X * range / flight, peak,
                direction.Y * range / flight),
            Owner = side,
            Flying = true,
        });
        _left[side]--;
        Touch();
    }

    protected override void Release(int side, float power, System.Numerics.Vector3 feet, System.Numerics.Vector2 aim)
    {
        // The ring starts 0.8 ahead of the feet along aim.
        Throw(side, new System.Numerics.Vector2(feet.X, feet.Z) + aim * 0.8f, aim,
            RangeOfPower(power));
    }

    protected override void Advance(float dt)
    {
        // Rings fly on their own until they land on a post or on the court
        foreach (Ring r in _rings)
        {
            if (!r.Flying)
            {
                continue;
            }
            // Position before the step, needed to tell whether the ring crossed a peg top during
            // it.
            System.Numerics.Vector3 was = r.P;
            r.V.Y -= Gravity * dt;
            r.P += r.V * dt;
            r.Spin += dt * 9f;
            // Pegs are tested only while the ring is falling, so a ring rising past a peg top is
            // not caught.
            if (r.V.Y < 0f)
            {
                for (int p = 0; p < Pegs.Length && r.Flying; p++)
                {
                    Peg peg = Pegs[p];
                    // Skips a peg unless the ring went from at or above its Top to at or below it
                    // in this step.
                    if (was.Y < peg.Top || r.P.Y > peg.Top)
                    {
                        continue;
                    }
                    float to = new System.Numerics.Vector2(r.P.X - peg.X, r.P.Z - peg.Z).Length();
                    if (to < RingRadius - PegRadius)
                    {
                        Ringer(r, p, rim: false);
                    }
                    else if (to < PegRadius + RingRadius)
                    {
                        float chance = (float)Rng.NextDouble();
                        // Around the post counts too, commoner the closer to the pole
                        if (chance < 0.5f * (PegRadius + RingRadius - to) / (2f * PegRadius))
                        {
                            Ringer(r, p, rim: true);
                        }
                        else
                        {
                            // A ring bouncing off the rim goes up at 1.2 with random sideways
                            // speed. It keeps flying and may still meet another peg in this loop.
                            r.V = new System.Numerics.Vector3(Noise(1.5f), 1.2f, Noise(1.5f));
                            Say("Op de rand… en eraf!", 2f);
                        }
                    }
                }
            }
            // Touching the ground at 0.05 ends the flight and starts a 0.8 s settle.
            if (r.Flying && r.P.Y <= 0.05f)
            {
                r.P.Y = 0.05f;
                r.Flying = false;
                r.V = System.Numerics.Vector3.Zero;
                _settle = 0.8f;
                Touch();
            }
        }
        // Rings keep moving after the round ends; only the turns and the computer stop.
        if (Finished || Idle)
        {
            return;
        }
        if (_settle >= 0f)
        {
            _settle -= dt;
            if (_settle <= 0f)
            {
                _settle = -1f;
                Next();
            }
            return;
        }
        if (ComputerThinking && !AnyFlying)
        {
            _computerDelay -= dt;
            if (_computerDelay <= 0f)
            {
                // The mate aims at a random post with a careless arm
                Peg peg = Pegs[Rng.Next(Pegs.Length)];
                // Throws from a random X near the middle, just behind the line, always as side 1.
                System.Numerics.Vector2 from = new(Noise(1.5f), LineZ + 0.3f);
                System.Numerics.Vector2 at = new System.Numerics.Vector2(peg.X, peg.Z) - from;
                // Atan2(x, z) paired with (sin, cos) recovers the direction to the peg. From (0,
                // 8.3) to the far peg at (0, −8), the angle is π, the direction (0, −1) and the
                // range 16.3 before noise.
                float angle = MathF.Atan2(at.X, at.Y) + Noise(0.03f);
                Throw(1, from, new System.Numerics.Vector2(MathF.Sin(angle), MathF.Cos(angle)),
                    at.Length() * (1f + Noise(0.05f)));
            }
        }
    }

    private void Ringer(Ring r, int peg, bool rim)
    {
        r.Flying = false;
        r.OnPeg = peg;
        // Points go to the ring's owner, by the peg's Value.
        _points[r.Owner] += Pegs[peg].Value;
        // Each ring stacks a little higher on the post
        r.P = new System.Numerics.Vector3(Pegs[peg].X, 0.3f + _stacked[peg] * 0.25f,
            Pegs[peg].Z);
        _stacked[peg]++;
        Say(rim ? $"Van de rand erin! +{Pegs[peg].Value}" : $"Raak! +{Pegs[peg].Value}",
            3.5f);
        _settle = 0.9f;
        Touch();
    }

    private void Next()
    {
        // The round ends only when neither side has rings left; the result is 1, 2, or 3 for a
        // draw.
        if (_left[0] == 0 && _left[1] == 0)
        {
            Finish(_points[0] > _points[1] ? 1 : _points[1] > _points[0] ? 2 : 3);
            return;
        }
        // Turns alternate while the other side has rings; otherwise the same side throws again.
        int next = _left[1 - Turn] > 0 ? 1 - Turn : Turn;
        Turn = next;
        _computerDelay = 0.8f;
        Touch();
    }

    public override string Score => $"{SideName(0)} {_points[0]} · {SideName(1).ToLowerInvariant()} {_points[1]} · nog {_left[0]}/{_left[1]} ringen";

    public override string Hint(int side, bool touch)
    {
        if (Finished)
        {
            return ResultText;
        }
        if (side != Turn)
        {
            return SecondHuman ? "Je medespeler werpt nu." : "De computer werpt nu…";
        }
        if (Busy)
        {
            return "Daar gaat de ring…";
        }
        string button = touch ? "de knop Werp" : "Spatie of de muisknop";
        string steer = touch ? "Veeg om te richten" : "Richt met de muis";
        return $"Sta achter de witte lijn. {steer}, houd {button} vast en laat los: de meter is hoe ver de ring vliegt. De verste paal telt 5.";
    }

    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? $"Speler 1 wint met {_points[0]} punten!" : $"Gewonnen met {_points[0]} tegen {_points[1]}!",
        2 => SecondHuman ? $"Speler 2 wint met {_points[1]} punten!" : $"De computer wint met {_points[1]} tegen {_points[0]}.",
        3 => $"Gelijkspel: {_points[0]} tegen {_points[1]}.",
        _ => "",
    };

    public override System.Nullable<System.Numerics.Vector3> Goal(int side)
    {
        if (Finished || side != Turn)
        {
            return null;
        }
        // The arrow points to (0, 0, LineZ + 1) only while the player stands outside the throwing
        // box.
        return FeetLocal.Z < LineZ - 0.3f || FeetLocal.Z > LineZ + 4f
            || MathF.Abs(FeetLocal.X) > 5f
            ? new System.Nullable<System.Numerics.Vector3>(new System.Numerics.Vector3(0f, 0f, LineZ + 1f))
            : null;
    }

    // ------------------------------------------------------------------
    // Sketch
    // ------------------------------------------------------------------

    private static void EmitRing(GardenPartList parts, System.Numerics.Vector3 at, int colour, float spin)
    {
        // Ten parts on a circle of RingRadius around the ring's position, turned by Spin so a
        // flying ring appears to rotate.
        const int segments = 10;
        for (int i = 0; i < segments; i++)
        {
            float a = spin + i * MathF.PI * 2f / segments;
            parts.Part("6141", colour, at.X + MathF.Cos(a) * RingRadius, at.Y,
                at.Z + MathF.Sin(a) * RingRadius, 0f, 0f, 0f);
        }
    }

    public override void Pieces(GardenPartList parts)
    {
        foreach (Ring r in _rings)
        {
            // Each ring carries its thrower's colour
            EmitRing(parts, r.P, r.Owner == 0 ? 21 : 24, r.Spin);
        }
        if (ShowAim && !Idle)
        {
            System.Numerics.Vector2 from = new(FeetLocal.X, FeetLocal.Z);
            // The measure shows what the throw is: how far the ring will fly
            AimDots(parts, from, AimDirection,
                Charging ? RangeOfPower(Power) : 9f, Charging ? 24 : 1, 0f);
        }
    }

    public override void Spots(System.Collections.Generic.List<System.Numerics.Vector3> spots)
    {
        foreach (Peg peg in Pegs)
        {
            spots.Add(Venue.ToWorld(new System.Numerics.Vector3(peg.X, peg.Top, peg.Z)));
        }
    }

    public override int[] BoardCells => new[] { _points[0], _points[1], _left[0], _left[1] };

    // ------------------------------------------------------------------
    // The court
    // ------------------------------------------------------------------

    public static void Scenery(GardenPartList parts)
    {
        parts.Tiles(-7, 8, 14, 9, 194);
        parts.Lawn(28);
        // The throwing line
        parts.Part("4162", 1, 0f, 0f, LineZ, 0f, 0f, 0f);
        // Each post stands on a base and is stacked up to its top, coloured by its points
        foreach (Peg peg in Pegs)
        {
            int baseColour = peg.Value switch { 2 => 26, 5 => 24, _ => 1 };
            int stackColour = peg.Value switch { 2 => 194, 5 => 106, _ => 1 };
            parts.Part("3941", baseColour, peg.X, 0f, peg.Z, 0f, 0f, 0f);
            // Stack parts go every 0.6 below Top − 0.05, so pegs of height 1.2 get one, 1.6 two,
            // and 2.0 three.
            for (float h = 0.6f; h < peg.Top - 0.05f; h += 0.6f)
            {
                parts.Part("3062b", stackColour, peg.X, h, peg.Z, 0f, 0f, 0f);
            }
        }
        // A back wall behind the far post
        parts.Part("2465", 21, 0f, 0f, -12f, 0f, 0f, 0f);
        parts.Part("2465", 1, 0f, 0.6f, -12f, 0f, 0f, 0f);
        parts.Part("2465", 21, 0f, 1.2f, -12f, 0f, 0f, 0f);
        parts.Parasol(-5f, -12f, 1);
        parts.Parasol(5f, -12f, 1);
        parts.StartPost(4.5f, 14f, 21);
        parts.Part("3062b", 1, 4.5f, 3.4f, 14.2f, 0f, MathF.PI / 2f, 0f);
        parts.Planter(-6f, -9f, 222);
        parts.Planter(6f, -9f, 222);
    }

    private sealed class Ring
    {
        public System.Numerics.Vector3 P;
        public System.Numerics.Vector3 V;
        public int Owner;
        public bool Flying;
        public float Spin;
        /// <summary>
        /// Stays −1 until Ringer sets the index of the peg the ring landed on.
        /// </summary>
        public int OnPeg = -1;
    }
}
