/*
 * Runs a mini-golf round over the holes in MiniGolfCourse. There is one ball, or two balls taking
 * turns when SecondHuman is set. LoadHole rebuilds the physics walls and tees the balls, and
 * Release gives the turn's ball a velocity and counts a stroke. Advance steps the physics each
 * frame, moves the mill wall on hole index 2, drops slow balls into the cup and passes the turn on
 * through AfterStroke. Once every playing ball is holed or conceded, a 1.6-second pause runs
 * before NextHole loads the next hole or EndRound totals the strokes. The static Scenery and Wall
 * draw the course from the same coordinates that LoadHole feeds to the physics.
 */
namespace ValteTor.Core;

/// <summary>
/// The fourth sport: mini-golf on a course per garden. Strokes add up and
/// the lower score wins, alone against par or against a second child.
///
/// The obstacles are the point: a blade mill that opens for a few seconds,
/// walls to play over or around, and a slope that pulls the ball down by itself.
/// </summary>
public sealed class MiniGolfRound : GardenRound
{
    /// <summary>
    /// A ball still out after this many strokes is conceded in AfterStroke and scored as MaxStrokes
    /// + 1.
    /// </summary>
    public const int MaxStrokes = 6;
    /// <summary>
    /// Farthest the feet may be from the player's ball, measured on the ground plane, to start a
    /// stroke; Hint and Pieces test the same distance.
    /// </summary>
    public const float Reach = 3f;
    /// <summary>
    /// Given to each ball, and used in Pieces to estimate roll length as speed squared over twice
    /// this value.
    /// </summary>
    public const float Friction = 1.8f;

    private readonly GardenPhysics _physics = new();
    private readonly GardenDisc[] _balls = new GardenDisc[2];
    /// <summary>
    /// Strokes per hole index and side; Total sums one side's column, and holes not yet played stay
    /// zero.
    /// </summary>
    private readonly int[,] _strokes = new int[MiniGolfCourse.Holes.Length, 2];
    /// <summary>
    /// Set when a side's ball drops or is conceded on the current hole; LoadHole clears both.
    /// </summary>
    private readonly bool[] _holed = new bool[2];
    private int _hole;
    /// <summary>
    /// Countdown before the next hole; a negative value means no pause is running, which Busy, Hint
    /// and Goal test with &gt;= 0.
    /// </summary>
    private float _between = -1f;
    /// <summary>
    /// Seconds of play, only ever increased; it drives both BladeBlocks and the drawn BladeAngle,
    /// so the wall and the picture stay in step.
    /// </summary>
    private float _clock;
    private GardenWall[] _blades = new GardenWall[1];
    /// <summary>
    /// Each ball's Moving flag from the previous Advance, so the end of a roll is noticed on
    /// exactly one step.
    /// </summary>
    private readonly bool[] _wasMoving = new bool[2];
    /// <summary>
    /// Slot of the mill wall in the physics wall list, or -1 while not on hole index 2.
    /// </summary>
    private int _bladeIndex = -1;

    public MiniGolfRound(GardenVenue venue, int seed) : base(venue, seed)
    {
        // The physics asks the course which way the ground falls here
        _physics.Slope = SlopeAt;
        _physics.OnWall = (ball, wall) => { };
        // Two children can each play a ball; against par alone the
        // second ball stays off the course
        for (int i = 0; i < 2; i++)
        {
            // Both balls exist from the start; LoadHole decides per hole which of them go into the
            // physics.
            _balls[i] = new GardenDisc { R = 0.22f, Mass = 0.3f, Friction = Friction, Owner = i };
        }
        LoadHole();
    }

    public override bool IsAgainstComputer => false;
    /// <summary>
    /// Sets the hole up again, which re-decides from SecondHuman whether the second ball plays and
    /// hands the turn back to side 0.
    /// </summary>
    protected override void OnSeated() => LoadHole();

    /// <summary>
    /// Only hole index 3 has a slope: inside MiniGolfCourse.OnSlope the push is SlopePush along +X,
    /// and everywhere else it is zero.
    /// </summary>
    private System.Numerics.Vector2 SlopeAt(System.Numerics.Vector2 p)
        => _hole == 3 && MiniGolfCourse.OnSlope(p)
            ? new System.Numerics.Vector2(MiniGolfCourse.SlopePush, 0f)
            : System.Numerics.Vector2.Zero;

    /// <summary>
    /// Only the ball whose turn it is blocks input; the other ball still rolling does not.
    /// </summary>
    protected override bool Busy => _balls[Turn].Moving || _between >= 0f;

    private int CurrentSide => Turn;
    private MiniGolfCourse.Hole Current => MiniGolfCourse.Holes[_hole];

    // ------------------------------------------------------------------
    // Grounds
    // ------------------------------------------------------------------

    public override string ActionLabel(int side) => "Sla";

    /// <summary>
    /// Both physics lists are emptied first so walls and balls from the previous hole don't carry
    /// over.
    /// </summary>
    private void LoadHole()
    {
        _physics.Discs.Clear();
        _physics.Walls.Clear();
        MiniGolfCourse.Hole hole = Current;
        // The course perimeter keeps every ball on the green
        AddWall(hole.X0, MiniGolfCourse.LaneBottom, hole.X1, MiniGolfCourse.LaneBottom);
        AddWall(hole.X0, MiniGolfCourse.LaneTop, hole.X1, MiniGolfCourse.LaneTop);
        AddWall(hole.X0, MiniGolfCourse.LaneBottom, hole.X0, MiniGolfCourse.LaneTop);
        AddWall(hole.X1, MiniGolfCourse.LaneBottom, hole.X1, MiniGolfCourse.LaneTop);
        foreach ((float ax, float az, float bx, float bz) in hole.Walls)
        {
            AddWall(ax, az, bx, bz);
        }
        _holed[0] = _holed[1] = false;
        for (int i = 0; i < 2; i++)
        {
            GardenDisc ball = _balls[i];
            // Balls tee 0.5 to either side of the tee, 1 apart, so two balls of radius 0.22 don't
            // start overlapping.
            ball.P = hole.Tee + new System.Numerics.Vector2(i == 0 ? -0.5f : 0.5f, 0f);
            ball.V = System.Numerics.Vector2.Zero;
            // Ball 0 always plays and ball 1 only in two-player; a ball that is not alive stays
            // out of the physics list.
            ball.Alive = i == 0 || SecondHuman;
            if (ball.Alive)
            {
                _physics.Discs.Add(ball);
            }
        }
        Turn = 0;
        Touch();
    }

    private void AddWall(float x0, float z0, float x1, float z1)
        => _physics.Walls.Add(new GardenWall(new System.Numerics.Vector2(x0, z0), new System.Numerics.Vector2(x1, z1), 0.72f));

    // ------------------------------------------------------------------
    // Strokes
    // ------------------------------------------------------------------

    protected override bool CanCharge(int side, System.Numerics.Vector3 feet, System.Numerics.Vector2 aim)
    {
        GardenDisc ball = _balls[side];
        float near = System.Numerics.Vector2.Distance(new System.Numerics.Vector2(feet.X, feet.Z), ball.P);
        if (near > Reach)
        {
            Say("Loop eerst naar je bal: de pijl wijst hem aan.", 3.5f);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Maps charge power to launch speed: power 0 gives 1.5, 0.3 gives 4.65, and 1 gives 12.
    /// </summary>
    private static float SpeedOf(float power) => 1.5f + power * 10.5f;

    protected override void Release(int side, float power, System.Numerics.Vector3 feet, System.Numerics.Vector2 aim)
    {
        _balls[side].V = aim * SpeedOf(power);
        // Counted on release, so when the ball drops the stroke count in the message already
        // includes this stroke.
        _strokes[_hole, side]++;
        Touch();
    }

    protected override void Advance(float dt)
    {
        _clock += dt;
        // The mill blade comes and goes: rebuild the one moving wall per step
        if (_hole == 2)
        {
            if (_physics.Walls.Count > 0 && _bladeIndex < 0) { _bladeIndex = _physics.Walls.Count; _physics.Walls.Add(default); }
            bool blocking = MiniGolfCourse.BladeBlocks(_clock);
            const float pivotZ = MiniGolfCourse.MillZ;
            // While blocking, the blade is a wall from X 1.7 to 3.3 at MillZ; while open it is a
            // zero-length wall parked at (-99, -99), so the slot stays in place and no index
            // shifts.
            _physics.Walls[_bladeIndex] = blocking
                ? new GardenWall(new System.Numerics.Vector2(1.7f,
                        pivotZ),
                    new System.Numerics.Vector2(3.3f,
                        pivotZ), 0.6f)
                // Up somewhere far away: no ball is out there to meet it
                : new GardenWall(new System.Numerics.Vector2(-99f, -99f), new System.Numerics.Vector2(-99f, -99f), 0.75f);
        }
        else
        {
            // Cleared on other holes so the slot is appended anew after the next LoadHole empties
            // the list.
            _bladeIndex = -1;
        }
        // The physics steps even when the round is finished or idle; only the scoring below stops.
        _physics.Step(dt);
        if (Finished || Idle)
        {
            return;
        }
        if (_between >= 0f)
        {
            _between -= dt;
            if (_between <= 0f)
            {
                _between = -1f;
                NextHole();
            }
            return;
        }
        // Any ball that rolls slowly enough over the cup is holed
        for (int i = 0; i < 2; i++)
        {
            GardenDisc ball = _balls[i];
            if (!ball.Alive || _holed[i])
            {
                continue;
            }
            float to = System.Numerics.Vector2.Distance(ball.P, Current.Cup);
            float speed = ball.V.Length();
            // Dropping needs both conditions: the center within CupRadius of the cup and a speed
            // under 6. A ball crossing the cup at speed 7 rolls on.
            if (to < MiniGolfCourse.CupRadius && speed < 6f)
            {
                _holed[i] = true;
                ball.V = System.Numerics.Vector2.Zero;
                // Taken out of play, which also hides it in Pieces and skips it in this loop from
                // now on.
                ball.Alive = false;
                string words = _strokes[_hole, i] == 1 ? "Hole-in-one!" : $"In de hole in {_strokes[_hole, i]} {(_strokes[_hole, i] == 1 ? "slag" : "slagen")}!";
                Say(words, 3.5f);
                Touch();
                AfterStroke(i);
            }
        }
        // A stroke ends when the turn's ball was moving last step and has stopped now, has not
        // dropped, and at least one stroke was played on this hole.
        if (!_balls[Turn].Moving && !_holed[Turn] && _strokes[_hole, Turn] > 0 && _wasMoving[Turn])
        {
            AfterStroke(Turn);
        }
        _wasMoving[0] = _balls[0].Moving;
        _wasMoving[1] = _balls[1].Moving;
    }

    /// <summary>
    /// Decides what follows a finished roll of side: concede at the limit, pass the turn, or start
    /// the pause before the next hole.
    /// </summary>
    private void AfterStroke(int side)
    {
        // For example, a sixth stroke that stops short reaches MaxStrokes, so the ball leaves play
        // and 7 is written for the hole.
        if (!_holed[side] && _strokes[_hole, side] >= MaxStrokes)
        {
            _holed[side] = true;
            _balls[side].Alive = false;
            _strokes[_hole, side] = MaxStrokes + 1; // a conceded ball counts as the limit plus one
            Say($"Zes slagen: je noteert er zeven en gaat door.", 3.5f);
            Touch();
        }
        int other = 1 - side;
        // In two-player the turn passes whenever the other ball is still out, whether or not this
        // side just finished.
        if (SecondHuman && !_holed[other])
        {
            Turn = other;
            Touch();
            return;
        }
        // Reached when the other side is done or absent. The pause starts only once every playing
        // ball is finished; otherwise the same side keeps the turn.
        if (_holed[side])
        {
            if (!SecondHuman || _holed[other])
            {
                _between = 1.6f; // time to celebrate before the next tee
            }
        }
        else
        {
            Touch();
        }
    }

    private void NextHole()
    {
        // The last hole ends the round instead of loading another.
        if (_hole == MiniGolfCourse.Holes.Length - 1)
        {
            EndRound();
            return;
        }
        _hole++;
        LoadHole();
    }

    /// <summary>
    /// Sums side's strokes over all holes, with a conceded hole counting 7.
    /// </summary>
    public int Total(int side)
    {
        int sum = 0;
        for (int i = 0; i < MiniGolfCourse.Holes.Length; i++)
        {
            sum += _strokes[i, side];
        }
        return sum;
    }

    private void EndRound()
    {
        // Two-player: the lower total wins, 1 for side 0 and 2 for side 1, with 3 for equal
        // totals.
        if (SecondHuman)
        {
            int first = Total(0);
            int second = Total(1);
            Finish(first < second ? 1 : second < first ? 2 : 3);
        }
        else
        {
            int total = Total(0);
            // Alone: with a TotalPar of 20, 20 strokes give 3 stars, 24 give 1 and 25 give 0;
            // Finish gets 1 up to par + 4 and 4 beyond that.
            StarsWon = total <= MiniGolfCourse.TotalPar ? 3 : total <= MiniGolfCourse.TotalPar + 4 ? 1 : 0;
            Finish(total <= MiniGolfCourse.TotalPar + 4 ? 1 : 4);
        }
    }

    public override string Score
    {
        get
        {
            // The stroke count shown is the turn side's on this hole, while the total is always
            // side 0's; side 1's total or the course par is appended after.
            string line = $"Hole {_hole + 1}/{MiniGolfCourse.Holes.Length} · par {Current.Par} · slagen {_strokes[_hole, Turn]} · totaal {Total(0)}";
            return line + (SecondHuman ? $" tegen {Total(1)}" : $" (par {MiniGolfCourse.TotalPar})");
        }
    }

    public override string Hint(int side, bool touch)
    {
        if (Finished)
        {
            return ResultText;
        }
        if (side != Turn)
        {
            return "Je medespeler slaat nu.";
        }
        if (_balls[side].Moving)
        {
            return "De bal rolt…";
        }
        if (_between >= 0f)
        {
            return "Op naar de volgende hole!";
        }
        string button = touch ? "de knop Sla" : "Spatie of de muisknop";
        string steer = touch ? "Veeg om te richten" : "Richt met de muis";
        // Adds a walk hint when the player is farther than Reach from the ball, matching the
        // refusal in CanCharge.
        string walkTo = System.Numerics.Vector2.Distance(new System.Numerics.Vector2(FeetLocal.X, FeetLocal.Z), _balls[side].P) > Reach
            ? "Volg de pijl naar je bal. " : "";
        // Tips go by hole index; index 3 and any later hole get the slope tip.
        string tip = _hole switch
        {
            0 => "Sla langs het blok.",
            1 => "Speel over de muur of in twee slagen om de schotten heen.",
            2 => "Wacht op de molen en mik op het gat in de muur.",
            _ => "De grond helt: mik een stuk de helling op.",
        };
        return $"{walkTo}{steer}, houd {button} vast en laat los. {tip}";
    }

    public override string ResultText
    {
        get
        {
            if (SecondHuman)
            {
                int a = Total(0);
                int b = Total(1);
                return Winner == 1 ? $"Speler 1 wint: {a} tegen {b} slagen!"
                    : Winner == 2 ? $"Speler 2 wint: {b} tegen {a} slagen!"
                    : $"Gelijkspel met {a} slagen.";
            }
            int total = Total(0);
            int par = MiniGolfCourse.TotalPar;
            if (total <= par)
            {
                return $"Klaar in {total} slagen, op of onder par {par}: geweldig!";
            }
            return total <= par + 4
                ? $"Klaar in {total} slagen, par is {par}. Goed gespeeld!"
                : $"Klaar in {total} slagen, par is {par}. Oefen nog een rondje!";
        }
    }

    public override System.Nullable<System.Numerics.Vector3> Goal(int side)
    {
        // No arrow once finished, off turn or between holes.
        if (Finished || side != Turn || _between >= 0f)
        {
            return null;
        }
        GardenDisc ball = _balls[side];
        float near = System.Numerics.Vector2.Distance(new System.Numerics.Vector2(FeetLocal.X, FeetLocal.Z), ball.P);
        // The arrow points at the player's ball when the feet are more than 2.7 from it, otherwise
        // at the cup.
        return near > 2.7f
            ? new System.Nullable<System.Numerics.Vector3>(new System.Numerics.Vector3(ball.P.X, 0f, ball.P.Y))
            : new System.Nullable<System.Numerics.Vector3>(new System.Numerics.Vector3(Current.Cup.X, 0f, Current.Cup.Y));
    }

    public override void Pieces(GardenPartList parts)
    {
        // The mill blade hangs under its shaft and turns; it opens a gap
        var (bx, bz, ba) = (MiniGolfCourse.MillX, MiniGolfCourse.MillZ, MiniGolfCourse.BladeAngle(_clock));
        // The blade is drawn at BladeAngle of the same clock on every hole, not only on the mill
        // hole.
        parts.Part("3460", 1, bx, MiniGolfCourse.MillHubY, bz, 0f, 0f, ba);
        for (int i = 0; i < 2; i++)
        {
            GardenDisc ball = _balls[i];
            if (ball.Alive && !Idle)
            {
                parts.Part("3062b", i == 0 ? 1 : 26, ball.P.X, 0f, ball.P.Y, 0f, 0f, 0f);
            }
        }
        if (ShowAim && !Idle)
        {
            GardenDisc ball = _balls[Turn];
            float near = System.Numerics.Vector2.Distance(new System.Numerics.Vector2(FeetLocal.X, FeetLocal.Z), ball.P);
            if (near <= Reach)
            {
                // The aim marks walk the shot the ball would roll, capped at ten
                float speed = Charging ? SpeedOf(Power) : SpeedOf(0.3f);
                AimDots(parts, ball.P, AimDirection, MathF.Min(speed * speed / (2f * Friction), 10f),
                    Charging ? 24 : 1, 0f);
            }
        }
    }

    public override void Spots(System.Collections.Generic.List<System.Numerics.Vector3> spots)
    {
        // Two spots, the turn's ball and the cup, converted to world space by the venue.
        spots.Add(Venue.ToWorld(new System.Numerics.Vector3(_balls[Turn].P.X, 0f, _balls[Turn].P.Y)));
        spots.Add(Venue.ToWorld(new System.Numerics.Vector3(Current.Cup.X, 0f, Current.Cup.Y)));
    }

    /// <summary>
    /// Cells: the zero-based hole index, the turn side's strokes on it, then both totals.
    /// </summary>
    public override int[] BoardCells => new[] { _hole, _strokes[_hole, Turn], Total(0), Total(1) };

    // ------------------------------------------------------------------
    // The parcel
    // ------------------------------------------------------------------

    public static void Scenery(GardenPartList parts)
    {
        // Each hole's green is paved; borders and holes are authored in the course
        foreach (MiniGolfCourse.Hole h in MiniGolfCourse.Holes)
        {
            // Each hole gets one tile strip from X0 across the hole's width and from Z -12 over 24
            // units; the coordinates are cut to whole numbers.
            parts.Tiles((int)h.X0, -12, (int)(h.X1 - h.X0), 24, 28);
        }
        parts.Lawn(194);
        foreach (MiniGolfCourse.Hole h in MiniGolfCourse.Holes)
        {
            Wall(parts, h.X0, MiniGolfCourse.LaneBottom, h.X1, MiniGolfCourse.LaneBottom);
            Wall(parts, h.X0, MiniGolfCourse.LaneTop, h.X1, MiniGolfCourse.LaneTop);
            Wall(parts, h.X0, MiniGolfCourse.LaneBottom, h.X0, MiniGolfCourse.LaneTop);
            Wall(parts, h.X1, MiniGolfCourse.LaneBottom, h.X1, MiniGolfCourse.LaneTop);
            foreach ((float ax, float az, float bx, float bz) in h.Walls)
            {
                Wall(parts, ax, az, bx, bz);
            }
            // The cup: a coned hole with a flag
            parts.Part("4150", 26, h.Cup.X, 0f, h.Cup.Y, 0f, 0f, 0f);
            parts.Part("14716", 1, h.Cup.X + 0.45f, 0f, h.Cup.Y, 0f, 0f, 0f);
            parts.Part("3069b", 21, h.Cup.X + 0.95f, 1.6f, h.Cup.Y, 0f, 0f, 0f);
            parts.Part("6141", 1, h.Tee.X, 0f, h.Tee.Y, 0f, 0f, 0f);
        }
        // The mill: a post either side of the blade and a shaft over the middle
        float mx = MiniGolfCourse.MillX;
        float mz = MiniGolfCourse.MillZ;
        // s takes -1 and 1, setting a post 1.1 to either side of MillX, 0.5 back from MillZ.
        for (int s = -1; s <= 1; s += 2)
        {
            parts.Part("14716", 1, mx + s * 1.1f, 0f, mz - 0.5f, 0f, 0f, 0f);
            parts.Part("3005", 21, mx + s * 1.1f, 1.8f, mz - 0.5f, 0f, 0f, 0f);
        }
        parts.Part("3710", 192, mx, 2.4f, mz - 0.5f, 0f, 0f, 0f);
        // The start post on the edge, with a part laid across its top
        parts.StartPost(-2f, 13.5f, 28);
        parts.Part("4150", 1, -2f, 3.4f, 13.7f, 0f, MathF.PI / 2f, 0f);
        parts.Parasol(-14f, 14f, 1);
        parts.Parasol(14f, 14f, 1);
    }

    // Lays a wall as a run of bricks, the longest that still fit first
    private static void Wall(GardenPartList parts, float x0, float z0, float x1, float z1)
    {
        // The wall runs along whichever axis it spans more; the other coordinate comes from the
        // start point.
        bool horizontal = MathF.Abs(x1 - x0) > MathF.Abs(z1 - z0);
        float length = horizontal ? MathF.Abs(x1 - x0) : MathF.Abs(z1 - z0);
        float from = horizontal ? MathF.Min(x0, x1) : MathF.Min(z0, z1);
        // Stubs shorter than 0.5 draw nothing.
        if (length < 0.5f)
        {
            return;
        }
        float at = from;
        float end = from + length;
        // Greedy fill: a length of 11 takes pieces of 8, then 2, then 1, ending at 11. The loop
        // stops once less than 0.2 remains.
        while (at < end - 0.2f)
        {
            float left = end - at;
            (string part, float run) = left >= 7.8f ? ("2465", 8f)
                : left >= 5.8f ? ("6112", 6f)
                : left >= 1.8f ? ("2653", 2f)
                : left >= 0.8f ? ("4216", 1f)
                : ("3005", 0.5f);
            // Each piece is placed by its middle, half its run past the current position.
            float mid = at + run * 0.5f;
            if (horizontal)
            {
                parts.Part(part, 1, mid, 0f, z0, 0f, 0f, 0f);
            }
            else
            {
                // Side walls are turned a quarter; the small filler is not
                parts.Part(part, 1, x0, 0f, mid, part == "3005" ? 0f : MathF.PI / 2f, 0f, 0f);
            }
            at += run;
        }
    }
}
