using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Croquet on the lawn: push your ball through six hoops and then against the post, in order.
/// A roquet (hitting the other ball) earns two extra strokes, and running a hoop earns one.
/// The first ball through all hoops and against the post wins.
/// </summary>
public sealed class CroquetRound : GardenRound
{
    /// <summary>Half the length and width of the court, in metres.</summary>
    public const float HalfX = 13, HalfZ = 13;

    /// <summary>How close to your ball you may stand to strike it – further away, you are told to walk up.</summary>
    public const float Reach = 3;

    /// <summary>Size of a ball, how quickly it slows, size of a hoop leg and half the hoop width.</summary>
    public const float BallRadius = 0.25f, Friction = 2.1f, PostRadius = 0.2f, HoopHalf = 0.75f;

    /// <summary>A hoop: where it stands, and the direction a ball must pass through it.</summary>
    public readonly record struct Hoop(Vector2 At, Vector2 Through);

    /// <summary>
    /// The six hoops, in the order they are run. <see cref="Hoop.Through"/> is the way across.
    /// </summary>
    public static readonly Hoop[] Hoops =
    {
        new(new Vector2(-7, 5), new Vector2(0, -1)), new(new Vector2(7, 5), new Vector2(0, 1)),
        new(new Vector2(7, -1), new Vector2(0, -1)), new(new Vector2(-7, -1), new Vector2(0, 1)),
        new(new Vector2(-7, -8), new Vector2(0, -1)), new(new Vector2(7, -8), new Vector2(0, 1)),
    };

    /// <summary>The post, to be hit after the last hoop.</summary>
    public static readonly Vector2 PegAt = new(0, -2);

    /// <summary>
    /// The lawn, the hoops, the post, the start post and a planter at each corner.
    /// </summary>
    public static void Scenery(GardenPartList parts)
    {
        parts.Lawn(28);
        foreach (var hoop in Hoops)
        {
            var across = new Vector2(hoop.Through.Y, -hoop.Through.X);
            for (int side = -1; side <= 1; side += 2)
            {
                var leg = hoop.At + across * side * HoopHalf;
                parts.Part("3062b", 1, leg.X, 0, leg.Y, 0, 0, 0);          // feet
                parts.Part("3062b", 1, leg.X, 0.6f, leg.Y, 0, 0, 0);        // head
            }
            var stripe = MathF.Abs(across.X) > 0.5f ? 0 : MathF.PI / 2;      // top bar runs from leg to leg
            parts.Part("3623", 1, hoop.At.X, 1.2f, hoop.At.Y, stripe, 0, 0);
        }
        parts.Part("3062b", 1, PegAt.X, 0, PegAt.Y, 0, 0, 0);
        parts.Part("3005", 21, PegAt.X, 0.6f, PegAt.Y, 0, 0, 0);
        parts.Part("3062b", 26, PegAt.X, 1.2f, PegAt.Y, 0, 0, 0);
        parts.StartPost(3.5f, 13.5f, 28);
        parts.Part("3623", 1, 3.5f, 3.4f, 13.7f, 0, MathF.PI / 2, 0);
        parts.Planter(-14, -14, 222);
        parts.Planter(14, -14, 222);
        parts.Planter(-14, 14, 222);
        parts.Planter(14, 14, 222);
    }

    private readonly GardenPhysics _physics = new();
    private readonly GardenDisc[] _balls = new GardenDisc[2];
    private readonly GardenDisc _peg;
    private readonly int[] _next = new int[2];
    private readonly Vector2[] _before = new Vector2[2];

    /// <summary>Extra strokes earned: two from a roquet, one from each hoop.</summary>
    private int _extra;
    private bool _roquetUsed, _struck;

    /// <summary>Seconds to wait after the balls stop, so you see what you earned.</summary>
    private float _settle = -1;

    /// <summary>Seconds before the computer strikes; it looks as if it is thinking.</summary>
    private float _computerDelay = 1;

    public CroquetRound(GardenVenue venue, int seed) : base(venue, seed)
    {
        _physics.DiscBounce = 0.78f; // proper croquet balls – a hard knock sends the roquetted ball well on
        // The four edges of the court, each with a bounce of 0.75.
        _physics.Walls.Add(new GardenWall(new Vector2(-HalfX, -HalfZ), new Vector2(HalfX, -HalfZ), 0.75f));
        _physics.Walls.Add(new GardenWall(new Vector2(-HalfX, HalfZ), new Vector2(HalfX, HalfZ), 0.75f));
        _physics.Walls.Add(new GardenWall(new Vector2(-HalfX, -HalfZ), new Vector2(-HalfX, HalfZ), 0.75f));
        _physics.Walls.Add(new GardenWall(new Vector2(HalfX, -HalfZ), new Vector2(HalfX, HalfZ), 0.75f));

        _balls[0] = new GardenDisc { P = new Vector2(-1.2f, HalfZ - 2), R = BallRadius, Mass = 1, Friction = Friction, Owner = 0 };
        _balls[1] = new GardenDisc { P = new Vector2(1.2f, HalfZ - 2), R = BallRadius, Mass = 1, Friction = Friction, Owner = 1 };
        _physics.Discs.Add(_balls[0]);
        _physics.Discs.Add(_balls[1]);
        // Tag 7 marks the post and 8 the hoop legs.
        _peg = new GardenDisc { P = PegAt, R = BallRadius, Fixed = true, Tag = 7 };
        _physics.Discs.Add(_peg);
        foreach (var hoop in Hoops)
            for (int side = -1; side <= 1; side += 2)
            {
                var leg = new Vector2(hoop.Through.Y, -hoop.Through.X) * side * HoopHalf;
                _physics.Discs.Add(new GardenDisc { P = hoop.At + leg, R = PostRadius, Fixed = true, Tag = 8 });
            }

        _physics.OnHit = Hit;
    }

    private void Hit(GardenDisc a, GardenDisc b, float speed)
    {
        // Collisions count only after a stroke, so balls still rolling from the previous stroke
        // score nothing until the next strike.
        if (!_struck) return;
        var mine = _balls[Turn];
        var other = _balls[1 - Turn];
        if ((a == mine && b == other) || (a == other && b == mine))
        {
            // _roquetUsed is reset by each Strike, so at most one roquet bonus per stroke.
            if (!_roquetUsed) { _roquetUsed = true; _extra += 2; Say("Roquet! Twee extra slagen."); Touch(); }
        }
        if ((a == mine && b == _peg) || (b == mine && a == _peg))
        {
            // the post only counts after the last hoop
            if (_next[Turn] >= Hoops.Length) { Say("Tegen de paal!"); Finish(Turn + 1); }
        }
    }

    protected override bool Busy => _settle >= 0 || _physics.AnyMoving;

    public override string ActionLabel(int side) => "Sla";

    /// <summary>
    /// The strike speed for a held <paramref name="power"/>, 0–1: the slowest rolls a hoop, the
    /// fastest crosses the court.
    /// </summary>
    public static float SpeedOfPower(float power) => 1.5f + power * 11f;

    protected override bool CanCharge(int side, Vector3 feet, Vector2 aim)
    {
        if (Vector2.Distance(new Vector2(feet.X, feet.Z), _balls[side].P) > Reach)
        { Say("Loop eerst naar je bal: de pijl wijst hem aan."); return false; }
        return true;
    }

    protected override void Release(int side, float power, Vector3 feet, Vector2 aim)
        => Strike(side, aim, SpeedOfPower(power));

    private void Strike(int side, Vector2 direction, float speed)
    {
        _balls[side].V = direction * speed;
        _before[side] = _balls[side].P;
        _struck = true;
        _roquetUsed = false;
        Touch();
    }

    protected override void Advance(float dt)
    {
        var mine = _balls[Turn];
        // The position before this step is kept so the hoop test can see a crossing between two
        // ticks.
        var before = mine.P;
        _physics.Step(dt);
        if (Finished || Idle) return;

        // through the hoop: the ball must cross the hoop line in the way it is meant to go, between the legs
        if (_struck && _next[Turn] < Hoops.Length)
        {
            var hoop = Hoops[_next[Turn]];
            float past = Vector2.Dot(before - hoop.At, hoop.Through);
            float now = Vector2.Dot(mine.P - hoop.At, hoop.Through);
            var across = new Vector2(hoop.Through.Y, -hoop.Through.X);
            // The midpoint of the step is checked against the hoop width, so a ball crossing fast
            // at an angle still counts by where it passed the line.
            float sideways = Vector2.Dot((before + mine.P) * 0.5f - hoop.At, across);
            // Crossing requires past < 0 and now >= 0, so running a hoop backwards or from beyond
            // it never counts.
            if (past < 0 && now >= 0 && MathF.Abs(sideways) < HoopHalf)
            {
                _next[Turn]++;
                _extra++;
                Say(_next[Turn] >= Hoops.Length ? "Door de laatste hoepel! Nu tegen de paal." : $"Door hoepel {_next[Turn]}! Extra slag.");
                Touch();
            }
        }

        if (_settle >= 0)
        {
            _settle -= dt;
            if (_settle <= 0) { _settle = -1; EndStroke(); }
            return;
        }

        // Once the balls stop, a short pause shows what was earned before EndStroke gives a bonus
        // stroke or passes the turn.
        if (_struck && !_physics.AnyMoving) { _settle = 0.45f; return; }

        if (!_struck && ComputerThinking && !_physics.AnyMoving)
        {
            _computerDelay -= dt;
            if (_computerDelay <= 0) ComputerStroke();
        }
    }

    private void EndStroke()
    {
        _struck = false;
        // Each bonus stroke used takes one from _extra; the same side plays again while any
        // remain.
        if (_extra > 0) { _extra--; _computerDelay = 0.8f; Touch(); }
        else { Turn = 1 - Turn; _computerDelay = 0.9f; Touch(); }
    }

    /// <summary>
    /// Runs the next hoop when lined up in front of it, otherwise rolls to a spot in front of it,
    /// or aims at the post after the last hoop; and plays roughly.
    /// </summary>
    private void ComputerStroke()
    {
        var mine = _balls[1];
        Vector2 target;
        float wish = 2.4f;
        if (_next[1] >= Hoops.Length) target = PegAt;
        else
        {
            var hoop = Hoops[_next[1]];
            float past = Vector2.Dot(mine.P - hoop.At, hoop.Through);
            float off = Vector2.Dot(mine.P - hoop.At, new Vector2(hoop.Through.Y, -hoop.Through.X));
            // Lined up means at least 0.4 in front and within a cone of about 24 degrees around
            // the hoop's line.
            if (past < -0.4f && MathF.Abs(off) < MathF.Abs(past) * 0.45f)
                target = hoop.At + hoop.Through * 1.2f;            // already lined up: just get it through
            else
            {
                target = hoop.At - hoop.Through * 2.2f;            // in front of the hoop, into a straight line
                wish = 0.3f;
            }
        }
        var toward = target - mine.P;
        float distance = toward.Length();
        float angle = MathF.Atan2(toward.X, toward.Y) + Noise(0.05f);
        // From v² = 2·a·d under constant friction: the speed that stops the ball distance + wish
        // away, so 2.4 rolls past the target and 0.3 stops near it. The distance is floored at
        // 0.5, and the speed is capped at 12.5, just under the fastest human strike of 12.5.
        float speed = MathF.Sqrt(2 * Friction * Math.Max(0.5f, distance + wish)) * (1 + Noise(0.08f));
        Strike(1, new Vector2(MathF.Sin(angle), MathF.Cos(angle)), MathF.Min(speed, 12.5f));
    }

    public override string Score
        => $"{SideName(0)}: hoepel {Math.Min(_next[0] + 1, 6)}/6{(_next[0] >= 6 ? " · paal" : "")} · {SideName(1).ToLowerInvariant()}: hoepel {Math.Min(_next[1] + 1, 6)}/6{(_next[1] >= 6 ? " · paal" : "")}"
           + (_extra > 0 ? $" · {_extra} extra" : "");

    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        if (side != Turn) return SecondHuman ? "Je medespeler slaat nu." : "De computer slaat nu…";
        if (Busy) return "De bal rolt…";
        string key = touch ? "de knop Sla" : "Spatie of de muisknop";
        string rich = touch ? "Veeg om te richten" : "Richt met de muis";
        string goal = _next[side] >= Hoops.Length ? "Sla je bal nu tegen de paal." : $"Sla je bal door hoepel {_next[side] + 1}, de kant met de gele stip op.";
        string near = Vector2.Distance(new Vector2(FeetLocal.X, FeetLocal.Z), _balls[side].P) > Reach ? "Volg de pijl naar je bal. " : "";
        return $"{near}{goal} {rich}, houd {key} vast en laat los.";
    }

    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? "Speler 1 is als eerste rond!" : "Gewonnen! Jij bent als eerste rond en tegen de paal.",
        2 => SecondHuman ? "Speler 2 is als eerste rond!" : "De computer is als eerste rond.",
        _ => ""
    };

    public override Vector3? Goal(int side)
    {
        if (Finished || side != Turn) return null;
        var mine = _balls[side];
        if (Vector2.Distance(new Vector2(FeetLocal.X, FeetLocal.Z), mine.P) > Reach * 0.9f)
            return new Vector3(mine.P.X, 0, mine.P.Y);
        var far = _next[side] >= Hoops.Length ? PegAt : Hoops[_next[side]].At;
        return new Vector3(far.X, 0, far.Y);
    }

    public override void Pieces(GardenPartList parts)
    {
        for (int side = 0; side < 2; side++)
            parts.Part("3062b", side == 0 ? 1 : 26, _balls[side].P.X, 0, _balls[side].P.Y, 0, 0, 0);
        if (Idle) return;

        // Mark the next hoop of the side that is up, and a yellow dot on the side to run it towards.
        int goal = _next[Turn];
        if (goal < Hoops.Length)
        {
            var hoop = Hoops[goal];
            parts.Part("6141", 24, hoop.At.X, 1.42f, hoop.At.Y, 0, 0, 0);
            parts.Part("6141", 24, hoop.At.X + hoop.Through.X * 1.2f, 0.02f, hoop.At.Y + hoop.Through.Y * 1.2f, 0, 0, 0);
        }

        if (ShowAim && Vector2.Distance(new Vector2(FeetLocal.X, FeetLocal.Z), _balls[Turn].P) <= Reach)
        {
            float speed = Charging ? SpeedOfPower(Power) : SpeedOfPower(0.3f);
            // Same v²/(2·a) stopping distance as the computer uses, capped at 14 for the aim dots.
            AimDots(parts, _balls[Turn].P, AimDirection, MathF.Min(speed * speed / (2 * Friction), 14), colour: Charging ? 24 : 1);
        }
    }

    public override void Spots(List<Vector3> spots)
    {
        spots.Add(Venue.ToWorld(new Vector3(_balls[Turn].P.X, 0, _balls[Turn].P.Y)));
        var goal = _next[Turn] < Hoops.Length ? Hoops[_next[Turn]].At : PegAt;
        spots.Add(Venue.ToWorld(new Vector3(goal.X, 0, goal.Y)));
        spots.Add(Venue.ToWorld(new Vector3(_balls[1 - Turn].P.X, 0, _balls[1 - Turn].P.Y)));
    }

    public override int[] BoardCells => new[] { _next[0], _next[1], _extra, Turn };
}
