// Knock down the kegels with the ball
// Five frames each, highest score wins.

using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Kids' bowling: ten kegels, five frames each, scored the standard way.
/// Rolling takes one press and one release.
/// </summary>
public sealed class BowlingRound : GardenRound
{
    public const int Frames = 5;
    public const float LaneHalf = 2f;
    /// <summary>
    /// Standing spot runs from FoulZ to FoulZ + 4; smaller z is toward the kegels.
    /// </summary>
    public const float FoulZ = 8f;       // where you stand to roll: beyond it is the lane
    public const float PinsZ = -8f;      // kegels stand up at the far end
    public const float PinSpacing = 0.9f;
    public const float BallRestX = 3.6f; // where the ball waits between rolls

    private readonly GardenPhysics _physics = new();
    private readonly GardenDisc[] _pins = new GardenDisc[10];
    private readonly bool[] _down = new bool[10];
    /// <summary>
    /// Every roll is stored one after another per player; ScoreOf splits them back into frames, so
    /// a strike adds one entry and other frames add two.
    /// </summary>
    private readonly List<int>[] _rolls = { new(), new() }; // kegels down per roll, per player
    private GardenDisc _ball;
    private int _frame;
    private int _rollInFrame;
    /// <summary>
    /// -1 means no countdown. After the ball is removed it runs 1.1 seconds, so falling kegels can
    /// still be counted by Hit.
    /// </summary>
    private float _settle = -1f;
    private float _computerDelay = 1f;
    private bool _inGutter;
    private string _last = "";

    // Lane, gutters, run-up and a stripe at the foul line.
    public static void Scenery(GardenPartList parts)
    {
        parts.Tiles(-2, -14, 4, 24, 192);                                   // lane
        parts.Tiles(-3, -14, 1, 24, 26);                                    // soft gutters
        parts.Tiles(2, -14, 1, 24, 26);
        parts.Tiles(-3, 10, 6, 7, 194);                                     // run-up
        parts.Lawn(28);
        parts.Part("4162", 21, 0, 0, FoulZ, 0, 0, 0);                           // stripe across the lane
        for (int i = 0; i < 3; i++)                                         // stacked at the far end
            parts.Part("4217", i == 1 ? 21 : 26, 0, i * 0.6f, -14.5f, 0, 0, 0);
        parts.StartPost(3.5f, 15f, 21);
        parts.Part("3062b", 1, 3.5f, 3.4f, 15.2f, 0, MathF.PI / 2, 0);
        parts.Planter(-4.5f, 14.5f, 222);
        parts.Planter(-4.5f, -13f, 222);
        parts.Planter(4.5f, -13f, 222);
    }

    public BowlingRound(GardenVenue venue, int seed) : base(venue, seed)
    {
        // OnHit must be set before SetPins so that every collision can mark kegels down.
        _physics.DiscBounce = 0.7f;
        _physics.OnHit = Hit;
        SetPins();
    }

    // Ten kegels in a triangle.
    private void SetPins()
    {
        _physics.Discs.Clear();
        int n = 0;
        for (int row = 0; row < 4; row++)
            for (int i = 0; i <= row; i++)
            {
                // Rows step back 0.87 × spacing, about sin 60°, giving an equilateral triangle.
                // Tag carries the kegel index.
                var pin = new GardenDisc { P = new Vector2((i - row * 0.5f) * PinSpacing, PinsZ - row * PinSpacing * 0.87f), R = 0.22f, Mass = 1.5f, Friction = 7f, Tag = n };
                _pins[n] = pin;
                _down[n] = false;
                _physics.Discs.Add(pin);
                n++;
            }
    }

    private void Hit(GardenDisc a, GardenDisc b, float speed)
    {
        for (int i = 0; i < 10; i++)
            if ((ReferenceEquals(_pins[i], a) || ReferenceEquals(_pins[i], b)) && !_down[i] && speed > 0.7f)
            { _down[i] = true; _pins[i].Friction = 4f; }
    }

    /// <summary>
    /// Busy lasts from the roll until EndThrow, covering both the rolling ball and the settle
    /// countdown.
    /// </summary>
    protected override bool Busy => _ball != null || _settle >= 0f;

    public override string ActionLabel(int side) => "Rol";

    protected override bool CanCharge(int side, Vector3 feet, Vector2 aim)
    {
        if (feet.Z < BowlingRound.FoulZ)
        {
            Say("Je staat over de lijn. Loop terug achter de rode lijn.", 3.5f);
            return false;
        }
        if (feet.Z > BowlingRound.FoulZ + 4f || MathF.Abs(feet.X) > LaneHalf + 0.2f)
        {
            Say("Ga achter de rode lijn op de baan staan.", 3.5f);
            return false;
        }
        return true;
    }

    protected override bool StandsInPlace
        => FeetLocal.Z >= BowlingRound.FoulZ && FeetLocal.Z <= BowlingRound.FoulZ + 4f &&
           MathF.Abs(FeetLocal.X) <= BowlingRound.LaneHalf + 0.2f;

    protected override void Release(int side, float power, Vector3 feet, Vector2 aim)
    {
        // Roll speed runs from 8 to 24 with the power.
        Roll(new Vector2(System.Math.Clamp(feet.X, -1.5f, 1.5f), BowlingRound.FoulZ - 0.4f), aim, 8f + power * 16f);
    }

    private void Roll(Vector2 from, Vector2 direction, float speed)
    {
        _ball = new GardenDisc { P = from, V = direction * speed, R = 0.5f, Mass = 7f, Friction = 0.5f, Tag = 99 };
        _physics.Discs.Add(_ball);
        _inGutter = false;
        Touch();
    }

    protected override void Advance(float dt)
    {
        _physics.Step(dt);

        // A ball that drifts too far to the side falls into a gutter for good.
        if (_ball != null)
        {
            if (!_inGutter && MathF.Abs(_ball.P.X) > LaneHalf - 0.15f)
            {
                _inGutter = true;
                // The gutter ball keeps moving in y but is pinned at x = ±2.5, off the lane, until
                // the removal check below.
                _ball.R = 0.01f; // a ball in a gutter can't touch a kegel
                Say("Goot! Die telt niet.", 2.2f);
            }
            if (_inGutter)
                _ball.P = new Vector2(MathF.CopySign(2.5f, _ball.P.X), _ball.P.Y);
            // Spent (stopped) or sailed past the kegels: take it off the lane.
            if (_ball.P.Y < PinsZ - 5f || _ball.P.Y > FoulZ + 1f || _ball.V.LengthSquared() < 0.05f)
            {
                _physics.Discs.Remove(_ball);
                _ball = null;
                _settle = 1.1f;
                Touch();
            }
        }

        // A kegel that leaves the lane stops where it is.
        foreach (var pin in _pins)
            if (pin.Alive && (MathF.Abs(pin.P.X) > LaneHalf + 1f || pin.P.Y < PinsZ - 6f))
                pin.V = Vector2.Zero;
        if (Finished || Idle) return;

        if (_settle >= 0f)
        {
            _settle -= dt;
            if (_settle <= 0f) { _settle = -1f; EndThrow(); }
            return;
        }
        if (_ball == null && ComputerThinking)
        {
            _computerDelay -= dt;
            if (_computerDelay <= 0f)
            {
                // Aims at the middle of the kegels that are still standing this turn.
                int left = 0;
                var centre = Vector2.Zero;
                for (int i = 0; i < 10; i++)
                    if (!_down[i] && _pins[i].Alive) { left++; centre += _pins[i].P; }
                var from = new Vector2(Noise(0.8f), FoulZ - 0.4f);
                var target = left > 0 ? centre / left : new Vector2(0f, PinsZ);
                float a = MathF.Atan2(target.X - from.X, target.Y - from.Y) + Noise(0.045f);
                Roll(from, new Vector2(MathF.Sin(a), MathF.Cos(a)), 12f + (float)Rng.NextDouble() * 8f);
            }
        }
    }

    // Kegels knocked down by this throw, taken off the lane.
    private int KnockedThisThrow()
    {
        int knocked = 0;
        for (int i = 0; i < 10; i++)
            if (_down[i] && _pins[i].Alive) { knocked++; _pins[i].Alive = false; }
        return knocked;
    }

    private int PinsStanding()
    {
        int standing = 0;
        for (int i = 0; i < 10; i++)
            if (!_down[i]) standing++;
        return standing;
    }

    private void EndThrow()
    {
        int knocked = KnockedThisThrow();
        int side = Turn;
        _rolls[side].Add(knocked);
        _rollInFrame++;
        int standing = PinsStanding();

        bool endFrame;
        if (_frame < Frames - 1)
        {
            bool strike = _rollInFrame == 1 && knocked == 10;
            // In normal frames a spare message needs all ten down after roll two; the pins reset
            // at frame end or when all are down.
            endFrame = strike || _rollInFrame == 2;
            if (strike) _last = SideName(side) + ": STRIKE!";
            else if (_rollInFrame == 2 && standing == 0) _last = SideName(side) + ": spare!";
            else _last = $"{SideName(side)}: {knocked} {(knocked == 1 ? "kegel" : "kegels")}";
        }
        else
        {
            // Last frame: strike or spare earns a third roll to finish.
            int last = _rollInFrame >= 1 ? _rolls[side][^_rollInFrame] : 0, prev = _rollInFrame >= 2 ? _rolls[side][^(_rollInFrame - 1)] : 0;
            bool bonus = (last == 10) || (_rollInFrame >= 2 && (last + prev) == 10);
            // The last frame allows three rolls after a strike on the first roll or a spare over
            // the first two; otherwise it allows two.
            endFrame = _rollInFrame == (bonus ? 3 : 2);
            _last = $"{SideName(side)}: {knocked} {(knocked == 1 ? "kegel" : "kegels")}";
        }
        Say(_last, 3f);

        // Pins also reset mid-frame when all are down, for example after a strike in the last
        // frame.
        bool clearTable = endFrame || standing == 0;
        if (endFrame)
        {
            _rollInFrame = 0;
            // The frame count goes up only after side 1 finishes, so both players play each frame
            // number before it advances.
            if (side == 1) _frame++;
            if (_frame >= Frames) { EndGame(); return; }
            Turn = 1 - side;
        }
        if (clearTable) SetPins();
        _computerDelay = 1.2f;
        Touch();
    }

    private void EndGame()
    {
        int a = Total(0), b = Total(1);
        // Finish takes 1 or 2 for the winner and 3 for a draw; ResultText uses the same code.
        Finish(a > b ? 1 : b > a ? 2 : 3);
    }

    // A player's frame score: frames rolled so far, the standard way.
    public static int ScoreOf(IReadOnlyList<int> rolls, int frames)
    {
        // Missing future rolls count as 0, so an open strike or spare shows its bonus as far as it
        // is known.
        int At(IReadOnlyList<int> l, int i) => i < l.Count ? l[i] : 0;
        int score = 0, r = 0;
        for (int f = 0; f < frames && r < rolls.Count; f++)
        {
            int a = rolls[r];
            // Strike frame: 10 + 10 + 3 from the rolls [10, 10, 3] gives 23.
            if (a == 10) { score += 10 + At(rolls, r + 1) + At(rolls, r + 2); r += 1; }
            else
            {
                int b = At(rolls, r + 1);
                score += a + b == 10 ? 10 + At(rolls, r + 2) : a + b;
                r += 2;
            }
        }
        return score;
    }

    public int Total(int side) => ScoreOf(_rolls[side], Frames);

    /// <summary>
    /// The frame shown is capped at Frames, because _frame reaches Frames when the game ends.
    /// </summary>
    public override string Score => $"{SideName(0)} {Total(0)} · {SideName(1).ToLowerInvariant()} {Total(1)} · beurt {Math.Min(_frame + 1, Frames)}/{Frames}";

    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        // The computer takes its own turn; the prompt waits for the human roller.
        if (side != Turn) return SecondHuman ? "Je medespeler rolt nu." : "De computer rolt nu…";
        if (Busy) return "Kijk hoeveel kegels er vallen…";
        string button = touch ? "de knop Rol" : "Spatie of de muisknop";
        string way = touch ? "Veeg om te richten" : "Richt met de muis";
        return $"Sta achter de rode lijn. {way}, houd {button} vast en laat los: hoe meer kracht, hoe harder de bal. Worp {_rollInFrame + 1}.";
    }

    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? $"Speler 1 wint met {Total(0)} tegen {Total(1)}!" : $"Gewonnen met {Total(0)} tegen {Total(1)}!",
        2 => SecondHuman ? $"Speler 2 wint met {Total(1)} tegen {Total(0)}!" : $"De computer wint met {Total(1)} tegen {Total(0)}.",
        3 => $"Gelijkspel: {Total(0)} tegen {Total(1)}.",
        _ => ""
    };

    // Back behind the foul line while you are in front of it.
    public override Vector3? Goal(int side)
    {
        if (Finished || side != Turn) return null;
        // Unlike StandsInPlace, this uses LaneHalf without the 0.2 slack.
        if (FeetLocal.Z >= FoulZ && FeetLocal.Z <= FoulZ + 4f && MathF.Abs(FeetLocal.X) <= BowlingRound.LaneHalf)
            return null;
        return new Vector3(0, 0, BowlingRound.FoulZ + 1.5f);
    }

    // Knocked kegels lie on their side; the ball sits ready behind the foul line.
    public override void Pieces(GardenPartList parts)
    {
        for (int i = 0; i < 10; i++)
        {
            var pin = _pins[i];
            if (!pin.Alive) continue;
            if (_down[i])
            {
                var lean = pin.V.LengthSquared() > 0.01f
                    ? MathF.Atan2(pin.V.X, pin.V.Y) : i * 0.7f;
                parts.Part("3062b", 1, pin.P.X, 0.25f, pin.P.Y, lean, MathF.PI / 2, 0);
            }
            else
            {
                parts.Part("3062b", 1, pin.P.X, 0f, pin.P.Y, 0, 0, 0);
                parts.Part("6141", 21, pin.P.X, 0.6f, pin.P.Y, 0, 0, 0);
                parts.Part("3062b", 1, pin.P.X, 0.8f, pin.P.Y, 0, 0, 0);
            }
        }
        if (_ball != null)
        {
            parts.Part("3941", 26, _ball.P.X, 0, _ball.P.Y, 0, 0, 0);
            parts.Part("4150", 26, _ball.P.X, 0.6f, _ball.P.Y, 0, 0, 0);
        }
        else
        {
            parts.Part("3941", 26, BallRestX, 0, FoulZ + 1f, 0, 0, 0);
            parts.Part("4150", 26, BallRestX, 0.6f, FoulZ + 1f, 0, 0, 0);
            if (ShowAim)
            {
                var from = new Vector2(Math.Clamp(FeetLocal.X, -1.5f, 1.5f), FoulZ - 0.4f);
                AimDots(parts, from, AimDirection, 16f, Charging ? 24 : 1, 0f);
            }
        }
    }

    public override void Spots(List<Vector3> spots)
    {
        for (int i = 0; i < 10; i++)
            if (_pins[i].Alive && !_down[i])
                spots.Add(Venue.ToWorld(new Vector3(_pins[i].P.X, 0, _pins[i].P.Y)));
    }

    // Both scores, the frame, the roll in it, and kegels still standing.
    public override int[] BoardCells => new int[] { Total(0), Total(1), _frame, _rollInFrame, PinsStanding() };
}
