using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Cornhole: eight bean bags, thrown from behind the line by two players (or one player and the
/// computer). A bag in the hole is 3 points, on the board 1; cancelling opposite bags tells you who
/// scores the difference. First to 7 wins.
/// </summary>
public sealed class CornholeRound : GardenRound
{
    /// <summary>Bags per player before the round is tallied.</summary>
    public const int BagsPerSide = 4;

    /// <summary>First player to this many points wins.</summary>
    public const int Target = 7;

    /// <summary>Where you stand to throw, far end of the board.</summary>
    public const float LineZ = 9f;

    /// <summary>Middle of the board along the garden.</summary>
    public const float BoardCentreZ = -3f;

    /// <summary>Half width, half length and height of the board.</summary>
    public const float BoardHalfX = 2f, BoardHalfZ = 4f, BoardTop = 0.8f;

    /// <summary>Where the hole is, how wide it is, and the pull on a bag in flight.</summary>
    public const float HoleZ = -5.2f, HoleRadius = 0.55f, Gravity = 14f;

    /// <summary>A bag thrown at <paramref name="power"/> lands this far, along its direction.</summary>
    public static float RangeOfPower(float power) => 3f + power * 17f;

    /// <summary>
    /// The board on its legs, the hole, the throwing line, the start post and two parasols.
    /// </summary>
    public static void Scenery(GardenPartList parts)
    {
        parts.Lawn(192);
        // The board lies 0.2 below its playing surface, turned a quarter turn so it runs along the
        // garden.
        parts.Part("48288", 1, 0, BoardTop - 0.2f, BoardCentreZ, MathF.PI / 2, 0, 0);
        for (int side = -1; side <= 1; side += 2)
            for (int end = -1; end <= 1; end += 2)
                parts.Part("2653", 21, end * 1.5f, 0, BoardCentreZ + side * 3, MathF.PI / 2, 0, 0);
        parts.Part("4150", 26, 0, BoardTop, HoleZ, 0, 0, 0);
        parts.Part("4162", 1, 0, 0, LineZ, 0, 0, 0);
        parts.StartPost(4.5f, 14f, 23);
        parts.Part("3024", 21, 4.5f, 3.4f, 14.2f, 0, MathF.PI / 2, 0);
        parts.Parasol(-5.5f, 12f, 1);
        parts.Parasol(5.5f, 6f, 1);
    }

    /// <summary>One bean bag, with a position, a velocity and whether it has come to rest.</summary>
    private sealed class Bag
    {
        public Vector3 P, V;
        public int Owner;
        public bool OnBoard, Flying = true, Sliding, InHole;
        /// <summary>Turn of the bag, which grows while it flies.</summary>
        public float Spin;
    }

    private readonly List<Bag> _bags = new();
    private readonly int[] _left = { BagsPerSide, BagsPerSide };
    private readonly int[] _total = new int[2];

    /// <summary>Seconds to wait after the bags settle, so you see what you scored.</summary>
    private float _settle = -1;

    private float _computerDelay = 1;

    /// <summary>Seconds until the next round is set out, or -1.</summary>
    private float _between = -1;
    private string _last = "";

    /// <summary>Who throws first; the side that scored last starts.</summary>
    private int _starter;

    public CornholeRound(GardenVenue venue, int seed) : base(venue, seed) { }

    protected override bool Busy => _settle >= 0 || _between >= 0 || _justThrown || AnyMoving;

    private bool AnyMoving
    {
        get { foreach (var b in _bags) if (b.Flying || b.Sliding) return true; return false; }
    }

    public override string ActionLabel(int side) => "Gooi";

    /// <summary>Whether the player stands in the throwing area behind the line.</summary>
    protected override bool StandsInPlace => FeetLocal.Z >= 8.7f && FeetLocal.Z <= 13f && MathF.Abs(FeetLocal.X) <= 5f;

    protected override bool CanCharge(int side, Vector3 feet, Vector2 aim)
    {
        if (feet.Z < 8.7f) { Say("Niet over de lijn: gooi van achter de lijn.", 3.5f); return false; }
        if (feet.Z > 13f || MathF.Abs(feet.X) > 5f) { Say("Ga achter de lijn staan: de pijl wijst de plek aan.", 3.5f); return false; }
        return true;
    }

    /// <summary>True for the one bag thrown this very input; it may come to rest in a single tick.</summary>
    private bool _justThrown;

    /// <summary>
    /// Launches a bag from shoulder height, with its forward speed set from the time an arc of the
    /// given peak speed takes to come down to board height.
    /// </summary>
    private void Throw(int side, Vector2 from, Vector2 direction, float range)
    {
        const float gravity = 7, peak = 9.5f;
        // Positive root of 0.5·g·t² − peak·t − (1.3 − BoardTop) = 0: the time for a bag launched
        // upward at peak speed from 1.3 high to come down to board height. With g 7 and peak 9.5
        // that is about 2.77 s, so dividing range by it lands the bag range ahead. This g differs
        // from Gravity used in Advance, so real flights come down sooner and shorter than range.
        float t = (peak + MathF.Sqrt(peak * peak + 4 * gravity * (1.3f - BoardTop))) / (2 * gravity);
        _bags.Add(new Bag { P = new Vector3(from.X, 1.3f, from.Y), V = new Vector3(direction.X * range / t, peak, direction.Y * range / t), Owner = side });
        // No guard against zero here; CanCharge and the turn order in Next keep a side with no
        // bags from throwing.
        _left[side]--;
        // Keeps Busy true until Advance has seen this bag, even if it stops within the same tick.
        _justThrown = true;
        Touch();
    }

    protected override void Release(int side, float power, Vector3 feet, Vector2 aim)
        => Throw(side, new Vector2(feet.X, feet.Z) + aim * 0.7f, aim, RangeOfPower(power));

    private static bool OverBoard(Vector3 p)
        => MathF.Abs(p.X) < BoardHalfX && MathF.Abs(p.Z - BoardCentreZ) < BoardHalfZ;

    protected override void Advance(float dt)
    {
        foreach (var b in _bags)
        {
            if (b.InHole) continue;
            if (b.Flying)
            {
                b.V.Y -= Gravity * dt;
                b.P += b.V * dt;
                b.Spin += dt * 6;
                // The board is tested before the grass, so a bag over the board stops at its top
                // instead of dropping through to the ground.
                if (OverBoard(b.P) && b.P.Y <= BoardTop)
                {
                    b.P.Y = BoardTop; b.Flying = false; b.Sliding = true; b.OnBoard = true;
                    // Landing keeps 32% of the horizontal speed on the board and only 15% on
                    // grass, so board bags slide further.
                    b.V = new Vector3(b.V.X * 0.32f, 0, b.V.Z * 0.32f);
                }
                else if (b.P.Y <= 0)
                {
                    b.P.Y = 0; b.Flying = false; b.Sliding = true; b.OnBoard = false;
                    b.V = new Vector3(b.V.X * 0.15f, 0, b.V.Z * 0.15f);
                }
            }
            else if (b.Sliding)
            {
                // the grass stops a bag sooner than the board
                float rubber = b.OnBoard ? 3.4f : 9f;
                float speed = new Vector2(b.V.X, b.V.Z).Length();
                float slow = rubber * dt;
                // Friction is a fixed deceleration; once it would reverse the bag, the bag stops
                // dead instead.
                if (speed <= slow) { b.V = Vector3.Zero; b.Sliding = false; }
                else
                {
                    float scale = (speed - slow) / speed;
                    b.V.X *= scale; b.V.Z *= scale;
                    b.P += b.V * dt;
                }
                if (b.OnBoard)
                {
                    float hx = b.P.X, hz = b.P.Z - HoleZ;
                    // Uses the speed from before this tick's friction; a bag over the hole faster
                    // than 4.5 slides across it.
                    if (hx * hx + hz * hz < HoleRadius * HoleRadius && speed < 4.5f)
                    { b.InHole = true; b.Sliding = false; b.P = new Vector3(0, 0.5f, HoleZ); Say("In het gat! 3 punten!", 3.5f); Touch(); continue; }
                    if (!OverBoard(b.P))
                    { b.OnBoard = false; b.P.Y = 0; b.Sliding = false; b.V = Vector3.Zero; Say("Van het bord af…", 2f); }
                }
                foreach (var other in _bags)
                    if (other != b && other.OnBoard && !other.InHole && !other.Flying && b.OnBoard)
                    {
                        var d = new Vector2(other.P.X - b.P.X, other.P.Z - b.P.Z);
                        // The lower bound avoids normalising a zero vector when two bags sit on
                        // the same spot.
                        if (d.LengthSquared() < 0.45f * 0.45f && d.LengthSquared() >= 1e-5f)
                        {
                            var n = Vector2.Normalize(d);
                            float hitMomentum = Vector2.Dot(new Vector2(b.V.X, b.V.Z), n);
                            // Only a bag moving toward the other pushes it; one moving away passes
                            // by.
                            if (hitMomentum > 0)
                            {
                                // 0.8 of the hitting speed is passed on along the contact line.
                                other.V = new Vector3(n.X * hitMomentum * 0.8f, 0, n.Y * hitMomentum * 0.8f);
                                other.Sliding = true;
                                b.V *= 0.4f;
                            }
                        }
                    }
            }
        }

        // Bags keep moving after the game ends or goes idle, but no turns or rounds advance.
        if (Finished || Idle) return;

        if (_between >= 0)
        {
            _between -= dt;
            if (_between <= 0)
            { _between = -1; _bags.Clear(); _left[0] = _left[1] = BagsPerSide; Turn = _starter; _computerDelay = 1; Touch(); }
            return;
        }

        // A round is only tallied or the turn passed once every bag has come to rest.
        if (AnyMoving) return;

        if (_settle >= 0)
        {
            _settle -= dt;
            if (_settle <= 0) { _settle = -1; Next(); }
            return;
        }

        // The pause is started here rather than in Throw, so it only counts down after the thrown
        // bag has stopped.
        if (_justThrown) { _justThrown = false; _settle = 0.7f; return; }

        if (ComputerThinking)
        {
            _computerDelay -= dt;
            if (_computerDelay <= 0)
            {
                // the computer stands a little off the line and aims just short of the hole
                var position = new Vector2(Noise(1.5f), LineZ + 0.3f);
                var target = new Vector2(0, HoleZ + 0.8f);
                var toward = target - position;
                float angle = MathF.Atan2(toward.X, toward.Y) + Noise(0.05f);
                // Range is the straight distance with up to about 8% noise, so the computer
                // overthrows or falls short at random.
                Throw(1, position, new Vector2(MathF.Sin(angle), MathF.Cos(angle)), toward.Length() * (1 + Noise(0.08f)));
            }
        }
    }

    /// <summary>Counts one side's points from its bags that have landed.</summary>
    private int Tally(int side)
    {
        int sum = 0;
        foreach (var b in _bags)
            if (b.Owner == side && !b.Flying)
                sum += b.InHole ? 3 : b.OnBoard ? 1 : 0;
        return sum;
    }

    private void Next()
    {
        if (_left[0] == 0 && _left[1] == 0)
        {
            // Cancellation scoring: only the difference counts. Example: 5 against 2 gives the
            // first side 3 points.
            int mine = Tally(0), theirs = Tally(1), diff = Math.Abs(mine - theirs);
            int scorer = mine > theirs ? 0 : theirs > mine ? 1 : -1;
            _last = scorer >= 0 ? $"{mine} tegen {theirs}: {SideName(scorer).ToLowerInvariant()} {(scorer == 0 && !SecondHuman ? "krijgt" : "krijgt")} {diff} {(diff == 1 ? "punt" : "punten")}." : $"Deze ronde {mine} tegen {theirs}: niemand scoort.";
            Say(_last, 4f);
            if (scorer >= 0)
            {
                _total[scorer] += diff;
                _starter = scorer;
            }
            // The game ends only on reaching Target after a scoring round; a tie round always goes
            // on to a new one.
            if (scorer >= 0 && _total[scorer] >= Target) Finish(scorer + 1);
            else { _between = 2.4f; Touch(); }
        }
        else
        {
            int next = 1 - Turn;
            // When the other side has no bags left, the same side throws again, so each throws out
            // all four.
            if (_left[next] == 0) next = Turn;
            Turn = next;
            _computerDelay = 0.9f;
            Touch();
        }
    }

    public override string Score => $"{SideName(0)} {_total[0]} · {SideName(1).ToLowerInvariant()} {_total[1]} · tot {Target} · nog {_left[Turn]} zakjes";

    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        if (_between >= 0) return $"{_last} Nieuwe ronde komt eraan.";
        if (side != Turn) return SecondHuman ? "Je medespeler gooit nu." : "De computer gooit nu…";
        if (Busy) return "Blijft het op het bord liggen?";
        string key = touch ? "de knop Gooi" : "Spatie of de muisknop";
        string rich = touch ? "Veeg om te richten" : "Richt met de muis";
        return $"Sta achter de lijn. {rich}, houd {key} vast en laat los. In het gat 3, op het bord 1. Per ronde telt alleen het verschil.";
    }

    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? $"Speler 1 wint met {_total[0]} punten!" : $"Gewonnen met {_total[0]} tegen {_total[1]}!",
        2 => SecondHuman ? $"Speler 2 wint met {_total[1]} punten!" : $"De computer wint met {_total[1]} tegen {_total[0]}.",
        _ => ""
    };

    public override Vector3? Goal(int side)
    {
        if (Finished || side != Turn) return null;
        // Outside the throwing area, point to a spot just behind the line.
        if (FeetLocal.Z < 8.7f || FeetLocal.Z > 13f || MathF.Abs(FeetLocal.X) > 5f)
            return new Vector3(0, 0, LineZ + 1);
        return null;
    }

    public override void Pieces(GardenPartList parts)
    {
        foreach (var b in _bags)
        {
            if (b.InHole) continue;
            int cloth = b.Owner == 0 ? 21 : 23;
            parts.Part("3024", cloth, b.P.X, b.P.Y, b.P.Z, b.Spin, 0, 0);
            parts.Part("3024", cloth, b.P.X, b.P.Y + 0.2f, b.P.Z, b.Spin, 0, 0);
        }
        // The bags still to throw lie in a row beside the line, so you can see how many are left.
        for (int side = 0; side < 2; side++)
            for (int i = 0; i < _left[side]; i++)
                parts.Part("3024", side == 0 ? 21 : 23, side == 0 ? -4.2f : 4.2f, 0, LineZ + i * 0.8f, 0, 0, 0);
        if (ShowAim && !Idle)
            AimDots(parts, new Vector2(FeetLocal.X, FeetLocal.Z), AimDirection, Charging ? RangeOfPower(Power) : 10, colour: Charging ? 24 : 1);
    }

    public override void Spots(List<Vector3> spots)
    {
        spots.Add(Venue.ToWorld(new Vector3(0, BoardTop, HoleZ)));
        foreach (var b in _bags)
            spots.Add(Venue.ToWorld(b.P));
    }

    /// <summary>
    /// Tallies are live, so they include bags on the board mid-round.
    /// </summary>
    public override int[] BoardCells => new[] { _total[0], _total[1], _left[0], _left[1], Tally(0), Tally(1) };
}
