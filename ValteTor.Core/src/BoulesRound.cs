// Jeu-de-boules on the quiet little court

using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Jeu de boules, kid version: three boules each, and the side closest to the jack scores.
/// Five points take the day. A player stands in the circle and aims; the power meter decides
/// how far the boule travels.
/// </summary>
public sealed class BoulesRound : GardenRound
{
    /// <summary>
    /// The numeric order of these values is published through BoardCells as (int)_phase, so Jack is
    /// 0, Throwing 1, Settling 2 and Between 3; reordering them changes what the board shows.
    /// </summary>
    private enum Phase { Jack, Throwing, Settling, Between }

    public const int BoulesPerSide = 3;
    public const int TargetPoints = 5;
    public const float HalfWidth = 3.0f;
    public const float FarEnd = -10f;
    public const float NearEnd = 10f;
    public const float CircleZ = 8.5f;
    public const float CircleRadius = 1.5f;
    // Every boule takes a fixed time to land, whatever the distance.
    public const float FlightTime = 0.8f;
    public const float Friction = 2.2f;

    private readonly GardenPhysics _physics = new();
    private readonly List<GardenDisc> _boules = new();
    private GardenDisc _jack;
    private Phase _phase;
    /// <summary>
    /// Boules still in hand, indexed by side 0 or 1. Release and ComputerTurn decrement it, NewEnd
    /// refills it, and AfterThrow scores the end once both entries reach zero.
    /// </summary>
    private readonly int[] _left = { BoulesPerSide, BoulesPerSide };
    private readonly int[] _points = new int[2];
    /// <summary>
    /// Side that throws the jack and the first boule of an end. It starts at 0 and EndWith hands it
    /// to the side that scored the last end; an end with no winner leaves it unchanged.
    /// </summary>
    private int _starter;
    /// <summary>
    /// One countdown shared by the Settling pause (0.5 s after a throw) and the Between pause (2.8
    /// s before the next end). Advance only counts it down once every disc has stopped.
    /// </summary>
    private float _timer = -1f;
    private float _computerDelay = 1f;
    private string _last = "";

    public static void Scenery(GardenPartList parts)
    {
        parts.Tiles(-3, -10, 6, 20, 194);
        parts.Tiles(-4, -11, 1, 21, 192);                      // low mat border
        parts.Tiles(3, -11, 1, 21, 192);
        parts.Tiles(-3, -11, 6, 1, 192);
        parts.Tiles(-7, 10, 14, 7, 192);                        // pocket
        parts.Lawn(28);
        // Throwing circle
        for (int i = 0; i < 14; i++)
        {
            // The circle is drawn as 14 evenly spaced parts, so the angle step is 2π/14 and each
            // part sits 1.5 from the circle centre at z 8.5.
            float s = i * MathF.PI * 2f / 14;
            parts.Part("6141", 1, MathF.Cos(s) * CircleRadius, 0,
                       CircleZ + MathF.Sin(s) * CircleRadius, 0, 0, 0);
        }
        parts.StartPost(4f, 14f, 194);
        parts.Part("3062b", 26, 4f, 3.4f, 14.2f, 0, MathF.PI / 2, 0);
        parts.Parasol(-5.5f, 13f, 1);
        parts.Planter(-5.5f, -8f, 222);
        parts.Planter(5.5f, -8f, 222);
    }

    public BoulesRound(GardenVenue venue, int seed) : base(venue, seed) { StarsWon = 3; }

    /// <summary>
    /// Settling and Between count as busy even after all discs have stopped, because the pause
    /// timers are still running.
    /// </summary>
    protected override bool Busy => _physics.AnyMoving || _phase == Phase.Settling || _phase == Phase.Between;

    public override string ActionLabel(int side) => _phase == Phase.Jack ? "Gooi het but" : "Gooi";

    /// <summary>
    /// Range grows linearly with power. For example, power 0 gives 2.5, power 0.5 gives 11 and
    /// power 1 gives 19.5.
    /// </summary>
    private static float ThrowRange(float power) => 2.5f + power * 17f;

    // The launch speed is the positive root of a quadratic in the wanted range.
    private GardenDisc Throw(Vector2 from, Vector2 direction, float range, float radius, int owner, float mass)
    {
        const float k = 0.107421875f;
        // v0 solves k·v0² + v0 = range. For a range of 10: 1 + 4k·10 ≈ 5.297, its root ≈ 2.301, so
        // v0 ≈ 1.301 / 0.2148 ≈ 6.06. Dividing by FlightTime gives a horizontal speed of about
        // 7.57.
        float v0 = (-1f + MathF.Sqrt(1f + 4f * k * range)) / (2f * k);
        // The disc starts airborne at height 1.2 with an upward speed. Advance skips airborne
        // discs in its boundary check, so only where a disc lands and rolls decides whether it
        // leaves the court.
        var disc = new GardenDisc { P = from, V = direction * (v0 / FlightTime), R = radius, Mass = mass, Friction = BoulesRound.Friction, Owner = owner, Airborne = true, Y = 1.2f, Vy = 4.1f };
        _physics.Discs.Add(disc);
        return disc;
    }

    protected override bool StandsInPlace
    {
        get
        {
            float dx = FeetLocal.X;
            float dz = FeetLocal.Z - CircleZ;
            // The 0.3 slack lets a player stand slightly outside the drawn rim: 2.25 + 0.3 allows
            // a distance of up to about 1.6 from the centre.
            return dx * dx + dz * dz <= BoulesRound.CircleRadius * BoulesRound.CircleRadius + 0.3f;
        }
    }

    protected override bool CanCharge(int side, Vector3 feet, Vector2 aim)
    {
        float dx = feet.X, dz = feet.Z - CircleZ;
        if (dx * dx + dz * dz > BoulesRound.CircleRadius * BoulesRound.CircleRadius + 0.3f)
        {
            Say("Ga eerst in de werpcirkel staan: de pijl wijst hem aan.", 3.5f);
            return false;
        }
        return true;
    }

    protected override void Release(int side, float power, Vector3 feet, Vector2 aim)
    {
        // The disc is spawned 0.6 ahead along the aim so it does not start at the thrower's feet.
        // Note that disc positions are Vector2 values whose Y holds the court's Z.
        var from = new Vector2(feet.X, feet.Z) + aim * 0.6f;
        if (_phase == Phase.Jack)
        {
            // The jack has owner -1 and is never added to _boules, so Holder and ScoreEnd never
            // count it and no boule is used up.
            _jack = Throw(from, aim, ThrowRange(power), 0.25f, -1, 0.3f);
            _jack.Tag = 1;
            _phase = Phase.Settling;
            _timer = 0.5f;
            Touch();
            return;
        }
        _boules.Add(Throw(from, aim, ThrowRange(power), 0.27f, side, 1f));
        _left[side]--;
        _phase = Phase.Settling;
        _timer = 0.5f;
        Touch();
    }

    protected override void Advance(float dt)
    {
        _physics.Step(dt);
        // The court runs from -10 to 10 along P.Y and ±3 across, each edge shrunk by the disc
        // radius. A landed disc past an edge is killed and stopped in place.
        foreach (var disc in _physics.Discs)
            if (disc.Alive && !disc.Airborne && (MathF.Abs(disc.P.X) > HalfWidth - disc.R || disc.P.Y < FarEnd + disc.R || disc.P.Y > NearEnd - disc.R))
            {
                disc.Alive = false;
                disc.V = Vector2.Zero;
                if (!ReferenceEquals(disc, _jack)) Say("Buiten de baan: die boule telt niet meer mee.", 3.5f);
            }
        // Physics and the boundary check above still run when the round is finished or idle, so
        // rolling discs come to rest; only the turn logic stops here.
        if (Finished || Idle) return;

        if (_physics.AnyMoving) return;
        if (_phase == Phase.Settling)
        {
            _timer -= dt;
            if (_timer <= 0f) AfterThrow();
            return;
        }
        if (_phase == Phase.Between)
        {
            _timer -= dt;
            if (_timer <= 0f) NewEnd();
            return;
        }
        if (!ComputerThinking) return;
        _computerDelay -= dt;
        if (_computerDelay <= 0f) ComputerTurn();
    }

    private void AfterThrow()
    {
        // Jack must land four to seventeen metres away and stay on the court.
        bool badJack = _jack == null || !_jack.Alive ||
            _boules.Count == 0 && (CircleZ - _jack.P.Y < 4f || CircleZ - _jack.P.Y > 17f);
        if (badJack)
        {
            if (_boules.Count == 0)
            {
                // With no boules yet, clearing the discs removes only the bad jack, and the same
                // side throws again.
                _physics.Discs.Clear();
                _jack = null;
                _phase = Phase.Jack;
                Say("Het but moet 4 tot 17 meter ver en binnen de baan liggen. Gooi opnieuw.", 3.5f);
                _computerDelay = 1f;
                Touch();
                return;
            }
            _last = "Het but is van de baan: deze ronde telt niet.";
            Say(_last, 5f);
            // Once boules are in play, a lost jack voids the end: nobody scores and the starter
            // stays the same.
            EndWith(-1, 0);
            return;
        }
        if (_left[0] == 0 && _left[1] == 0)
        {
            ScoreEnd();
            return;
        }
        _phase = Phase.Throwing;
        int holder = Holder();
        // The side not holding point throws next, and the first boule goes to _starter.
        int next = _boules.Count == 0 ? _starter : 1 - holder;
        // If no boule is alive, the side other than the last thrower goes if it has boules left.
        // The following line then hands the turn over when the chosen side is out of boules; for
        // example, if side 1 has none left, side 0 keeps throwing.
        if (holder < 0 && _boules.Count > 0) next = _left[1 - Turn] > 0 ? 1 - Turn : Turn;
        if (_left[next] == 0) next = 1 - next;
        Turn = next;
        _computerDelay = 1f;
        Touch();
    }

    // Which side currently holds point: the boule closest to the jack.
    private int Holder()
    {
        float best = float.MaxValue;
        int side = -1;
        foreach (var disc in _boules)
            if (disc.Alive)
            {
                float dist = Vector2.Distance(disc.P, _jack.P);
                if (dist < best) { best = dist; side = disc.Owner; }
            }
        return side;
    }

    private void ScoreEnd()
    {
        // Each side's nearest alive boule distance. A side with no boule alive keeps
        // float.MaxValue, so if only one side has a boule alive, all of that side's live boules
        // score, and if neither does, the end is a tie.
        float[] nearest = { float.MaxValue, float.MaxValue };
        foreach (var disc in _boules)
            if (disc.Alive)
                nearest[disc.Owner] = MathF.Min(nearest[disc.Owner], Vector2.Distance(disc.P, _jack.P));
        int winner = nearest[0] < nearest[1] ? 0 : nearest[1] < nearest[0] ? 1 : -1;
        int points = 0;
        if (winner >= 0)
            foreach (var disc in _boules)
                if (disc.Alive && disc.Owner == winner && Vector2.Distance(disc.P, _jack.P) < nearest[1 - winner])
                    points++;
        _last = winner >= 0 ? $"{SideName(winner)} scoort {points} {(points == 1 ? "punt" : "punten")}!"
                            : "Geen van beide kanten scoort deze ronde.";
        Say(_last, 5f);
        EndWith(winner, points);
    }

    private void EndWith(int winner, int points)
    {
        if (winner >= 0) _points[winner] += points;
        // Sides 0 and 1 map to winners 1 and 2 in Finish, which ResultText reads back.
        if (winner >= 0 && _points[winner] >= TargetPoints) { Finish(winner + 1); return; }
        if (winner >= 0) _starter = winner;
        _phase = Phase.Between;
        _timer = 2.8f;
        Touch();
    }

    private void NewEnd()
    {
        _physics.Discs.Clear();
        _boules.Clear();
        _jack = null;
        _left[0] = _left[1] = BoulesPerSide;
        _phase = Phase.Jack;
        Turn = _starter;
        _computerDelay = 1.1f;
        Touch();
    }

    private void ComputerTurn()
    {
        // The computer always throws as side 1 from a fixed spot inside the circle, wherever a
        // figure actually stands.
        var from = new Vector2(-0.6f, CircleZ - 0.4f);
        if (_phase == Phase.Jack)
        {
            // NextDouble lies in [0, 1), so the jack aims for 7 to just under 13 units, well
            // inside the accepted 4 to 17.
            float distance = 7f + (float)Rng.NextDouble() * 6f;
            _jack = Throw(from, Vector2.Normalize(new Vector2(Noise(0.1f), -1f)), distance, 0.25f, -1, 0.3f);
            _phase = Phase.Settling;
            _timer = 0.5f;
            Touch();
            return;
        }
        var target = _jack.P - from;
        float dist = target.Length();
        // Atan2(x, y) measures the angle from the +Y axis, so (sin a, cos a) rebuilds the
        // direction after Noise shifts it. The range is the straight distance to the jack with
        // Noise applied.
        float a = MathF.Atan2(target.X, target.Y) + Noise(0.06f);
        var dir = new Vector2(MathF.Sin(a), MathF.Cos(a));
        _boules.Add(Throw(from, dir, dist * (1f + Noise(0.1f)), 0.27f, 1, 1f));
        _left[1]--;
        _phase = Phase.Settling;
        _timer = 0.5f;
        Touch();
    }

    public override string Score => $"{SideName(0)} {_points[0]} · {SideName(1).ToLowerInvariant()} {_points[1]} · tot {TargetPoints} punten";

    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        if (_phase == Phase.Between) return _last.Length > 0 ? _last + " Volgende ronde komt eraan." : "Volgende ronde komt eraan.";
        // The computer takes its own turn; the prompt waits for the human thrower.
        if (side != Turn) return SecondHuman ? "Je medespeler gooit nu." : "De computer gooit nu…";
        if (_physics.AnyMoving || _phase == Phase.Settling) return "Kijk waar hij blijft liggen…";
        string button = touch ? "de knop Gooi" : "Spatie of de muisknop";
        string what = _phase == Phase.Jack ? "het but (de kleine oranje bal)" : $"een boule, nog {_left[side]} over";
        string way = touch ? "Veeg om te richten" : "Richt met de muis";
        return $"Sta in de cirkel. {way}, houd {button} vast en laat los bij de juiste kracht: {what}. Wie het dichtst bij het but komt, scoort.";
    }

    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? "Speler 1 wint!" : $"Gewonnen met {_points[0]} tegen {_points[1]}!",
        2 => SecondHuman ? "Speler 2 wint!" : $"De computer wint met {_points[1]} tegen {_points[0]}.",
        _ => ""
    };

    // A path to the circle while standing outside it.
    public override Vector3? Goal(int side)
    {
        if (Finished || side != Turn) return null;
        float dx = FeetLocal.X, dz = FeetLocal.Z - CircleZ;
        // Unlike StandsInPlace, this check has no slack, so a player just outside the rim is still
        // given the circle as a goal even though CanCharge would accept them.
        return dx * dx + dz * dz <= BoulesRound.CircleRadius * BoulesRound.CircleRadius
            ? null : new Vector3(0f, 0f, BoulesRound.CircleZ);
    }

    public override void Pieces(GardenPartList parts)
    {
        foreach (var disc in _physics.Discs)
        {
            if (!disc.Alive) continue;
            if (ReferenceEquals(disc, _jack))
            {
                // The jack is drawn as two parts stacked 0.2 apart, at its current flight height
                // Y.
                parts.Part("6141", 106, disc.P.X, disc.Y, disc.P.Y, 0, 0, 0);
                parts.Part("6141", 106, disc.P.X, disc.Y + 0.2f, disc.P.Y, 0, 0, 0);
            }
            else parts.Part("3062b", disc.Owner == 0 ? 194 : 26, disc.P.X, disc.Y, disc.P.Y, 0, 0, 0);
        }
        // Each side's unused boules wait in a row beside the circle.
        for (int side = 0; side < 2; side++)
            for (int i = 0; i < _left[side]; i++)
                parts.Part("3062b", side == 0 ? 194 : 26, side == 0 ? 3.8f : -3.8f, 0, BoulesRound.CircleZ + i * 0.7f, 0, 0, 0);
        if (ShowAim && !Idle)
        {
            // While charging, the preview reach matches the range that Release would use for the
            // current power; otherwise it shows a fixed length of 7.
            float range = Charging ? ThrowRange(Power) : 7f;
            AimDots(parts, new Vector2(FeetLocal.X, FeetLocal.Z), AimDirection, range, Charging ? 24 : 1, 0f);
        }
    }

    public override void Spots(List<Vector3> spots)
    {
        // The jack comes first, then each live boule, with P.Y passed as the world Z coordinate.
        if (_jack is { Alive: true }) spots.Add(Venue.ToWorld(new Vector3(_jack.P.X, 0, _jack.P.Y)));
        foreach (var disc in _boules)
            if (disc.Alive) spots.Add(Venue.ToWorld(new Vector3(disc.P.X, 0, disc.P.Y)));
    }

    /// <summary>
    /// Order: points for side 0 and side 1, boules left for each side, then the phase number.
    /// </summary>
    public override int[] BoardCells => new int[] { _points[0], _points[1], _left[0], _left[1], (int)_phase };

    /// <summary>
    /// Public access to ThrowRange, so callers can show how far a given power would throw.
    /// </summary>
    public static float RangeOfPower(float power) => ThrowRange(power);
}
