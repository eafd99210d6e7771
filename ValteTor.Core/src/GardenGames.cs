/*
 * Shared machinery for the garden games. A part list records placed bricks and tiles a venue's
 * ground without overlap. An abstract round turns each seat's input into tap, hold or charge
 * actions and tracks turn, winner and messages. A small 2D solver moves, collides and bounces
 * discs. Each frame a caller feeds input through SeatInput and advances the round with Tick, which
 * runs the subclass's Advance. The round then describes its pieces into a GardenPartList, where
 * every Part is placed through Venue.Pose. GardenScenery dispatches a venue's kind to the matching
 * static scenery builder.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Core
{
    public sealed class GardenPartList
    {
        public readonly GardenVenue Venue;
        /// <summary>
        /// Parts are appended in call order and only emptied by Clear, so a caller rebuilding a
        /// frame must call Clear first.
        /// </summary>
        public readonly List<GardenPart> Parts = new();

        private readonly int _halfX;
        private readonly int _halfZ;
        /// <summary>
        /// One cell per unit square of the ground. Index (a, b) stands for venue cell (a - _halfX,
        /// b - _halfZ), so the grid is centred on the venue origin.
        /// </summary>
        private readonly bool[,] _covered;

        public GardenPartList(GardenVenue venue)
        {
            Venue = venue;
            // Half sizes are rounded up so the grid covers the whole venue. For example, HalfX 7.5
            // gives _halfX 8 and 16 columns for cells x = -8 through 7.
            _halfX = (int)MathF.Ceiling(venue.HalfX);
            _halfZ = (int)MathF.Ceiling(venue.HalfZ);
            _covered = new bool[_halfX * 2, _halfZ * 2];
        }

        public void Clear()
        {
            Parts.Clear();
            // Resets the coverage grid together with the parts, so the next Tiles or Lawn call can
            // fill cells that earlier calls had claimed.
            Array.Clear(_covered, 0, _covered.Length);
        }

        public void Part(string id, int colour, float x, float y, float z, float yaw = 0, float rx = 0, float rz = 0)
        {
            // Coordinates are venue-local; Venue.Pose turns them and the three rotations into the
            // stored matrix.
            Matrix4x4 pose = Venue.Pose(x, y, z, yaw, rx, rz);
            Parts.Add(new GardenPart(id, colour, pose));
        }

        /// <summary>
        /// Marks a width by depth block of cells, starting at cell (x0, z0), as taken so later
        /// tiling leaves it alone. Cells outside the grid are skipped silently, so a block may hang
        /// over the edge.
        /// </summary>
        public void Cover(int x0, int z0, int width, int depth)
        {
            for (int x = x0; x < x0 + width; x++)
            {
                for (int z = z0; z < z0 + depth; z++)
                {
                    int a = x + _halfX;
                    int b = z + _halfZ;
                    if (a >= 0 && b >= 0 && a < _covered.GetLength(0) && b < _covered.GetLength(1))
                    {
                        _covered[a, b] = true;
                    }
                }
            }
        }

        // Het gras met de grootste steen die nog past, van 8×4 noppen naar 1×1.
        public const float TileY = -0.2f;
        /// <summary>
        /// Scans the area row by row, z outer and x inner, and at each still-open cell lays the
        /// first piece that fits, trying 8×4, 4×8, 2×2, 2×1, 1×2 and then 1×1. Each piece is
        /// centred on its footprint; the rotated variants turn by a quarter turn about Y. A piece
        /// never crosses the area's own far edges or any covered cell, and the 1×1 fallback
        /// guarantees every open cell inside the grid gets filled.
        /// </summary>
        public void Tiles(int x0, int z0, int width, int depth, int colour)
        {
            for (int z = z0; z < z0 + depth; z++)
            {
                for (int x = x0; x < x0 + width; x++)
                {
                    // Already covered cells and cells outside the grid are passed over. An area
                    // reaching past the venue is therefore clipped rather than failing.
                    if (Done(x, z))
                    {
                        continue;
                    }
                    if (Free(x, z, 8, 4, x0, z0, width, depth))
                    {
                        Lay(x, z, 8, 4);
                        Part("48288", colour, x + 4, TileY, z + 2);
                    }
                    else if (Free(x, z, 4, 8, x0, z0, width, depth))
                    {
                        Lay(x, z, 4, 8);
                        Part("48288", colour, x + 2, TileY, z + 4, MathF.PI / 2);
                    }
                    else if (Free(x, z, 2, 2, x0, z0, width, depth))
                    {
                        Lay(x, z, 2, 2);
                        Part("1751", colour, x + 1, TileY, z + 1);
                    }
                    else if (Free(x, z, 2, 1, x0, z0, width, depth))
                    {
                        Lay(x, z, 2, 1);
                        Part("87079", colour, x + 1, TileY, z + 0.5f);
                    }
                    else if (Free(x, z, 1, 2, x0, z0, width, depth))
                    {
                        Lay(x, z, 1, 2);
                        Part("87079", colour, x + 0.5f, TileY, z + 1, MathF.PI / 2);
                    }
                    else
                    {
                        Lay(x, z, 1, 1);
                        Part("3022", colour, x + 0.5f, TileY, z + 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Tiles the whole grid, so only cells not already claimed by Cover or earlier Tiles calls
        /// get a piece.
        /// </summary>
        public void Lawn(int colour) => Tiles(-_halfX, -_halfZ, _halfX * 2, _halfZ * 2, colour);

        /// <summary>
        /// Counts any cell outside the grid as done, which keeps Tiles and Free from indexing past
        /// the array.
        /// </summary>
        private bool Done(int x, int z)
        {
            int a = x + _halfX;
            int b = z + _halfZ;
            return a < 0 || b < 0 || a >= _covered.GetLength(0) || b >= _covered.GetLength(1) ||
                _covered[a, b];
        }

        /// <summary>
        /// Fits only if the footprint stays within the requested area's far edges and every cell it
        /// covers is open. For example, at x = 5 in an area x0 = 0, width 10, an 8-wide piece fails
        /// because 13 &gt; 10.
        /// </summary>
        private bool Free(int x, int z, int w, int d, int x0, int z0, int width, int depth)
        {
            if (x + w > x0 + width || z + d > z0 + depth)
            {
                return false;
            }
            for (int a = x; a < x + w; a++)
            {
                for (int b = z; b < z + d; b++)
                {
                    if (Done(a, b))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Claims the footprint immediately, so later cells in the same scan see it as done.
        /// </summary>
        private void Lay(int x, int z, int w, int d) => Cover(x, z, w, d);

        // Een parasol: voet met stok, daarboven de kap in de gevraagde kleur.
        public void Parasol(float x, float z, int colour)
        {
            // The two stacked posts use a fixed colour; only the top piece takes the requested
            // colour.
            Part("14716", 194, x, 0, z);
            Part("14716", 194, x, 1.8f, z);
            Part("3943b", colour, x, 3.6f, z);
        }

        // Een bloempot met groen en twee bloemen in de gevraagde kleur.
        public void Planter(float x, float z, int flower)
        {
            Part("3941", 192, x, 0, z);
            Part("2417", 28, x, 0.6f, z);
            // The two flowers sit on opposite corners, offset by ±0.3 in X and ±0.2 in Z.
            Part("6141", flower, x + 0.3f, 0.8f, z + 0.2f);
            Part("6141", flower, x - 0.3f, 0.8f, z - 0.2f);
        }

        // De paal bij de start: twee stokken met bovenaan een plaatje in de gevraagde kleur.
        public void StartPost(float x, float z, int colour)
        {
            Part("14716", 194, x, 0, z);
            Part("14716", 194, x, 1.8f, z);
            // The top plate is rotated a quarter turn about X so it stands upright at SignY.
            Part("1751", colour, x, SignY, z, 0, MathF.PI / 2, 0);
        }

        public const float SignY = 3.4f;
        public const float SignFront = 0.2f;
    }

    /// <summary>
    /// Base for every garden game round. It owns turn, winner, on-screen message and a change
    /// counter. It routes per-seat input to the subclass through the virtual hooks at the bottom,
    /// according to Style. Side 0 is always a human; side 1 is a human only when SeatSlots[1] is
    /// non-zero, and otherwise the computer plays it.
    /// </summary>
    public abstract class GardenRound
    {
        public GardenVenue Venue { get; }
        protected readonly Random Rng;

        protected GardenRound(GardenVenue venue, int seed)
        {
            Venue = venue;
            // A seeded Random, so the same seed yields the same sequence for Noise and any other
            // use by the subclass.
            Rng = new Random(seed);
        }

        public GardenGameKind Kind => Venue.Kind;
        public int Turn { get; protected set; }
        /// <summary>
        /// Zero means no winner yet; Finish stores the first non-zero value and ignores later
        /// calls.
        /// </summary>
        public int Winner { get; protected set; }
        public bool Finished => Winner != 0;

        public bool SecondHuman => SeatSlots[1] != 0;
        /// <summary>
        /// Maps side to input slot. Side 0 starts on slot 1, and side 1 starts at 0, which means no
        /// second human.
        /// </summary>
        public readonly int[] SeatSlots = { 1, 0 };

        public string Message { get; private set; } = "";
        public int Revision { get; protected set; }

        public int MotionRevision { get; protected set; }

        /// <summary>
        /// Bumped on every visible state change. It wraps from int.MaxValue to 1, never 0, so a
        /// stored value 0 always differs from the current one.
        /// </summary>
        protected void Touch() => Revision = Revision == int.MaxValue ? 1 : Revision + 1;

        /// <summary>
        /// Revision only moves when the text changes, but the timer restarts on every call, so
        /// repeating the same text keeps it on screen longer.
        /// </summary>
        public void Say(string text, float seconds = 3.5f)
        {
            if (Message != text)
            {
                Touch();
            }
            Message = text;
            _messageSeconds = seconds;
        }

        public virtual GardenActionStyle Style => GardenActionStyle.Charge;
        public virtual float PowerPeriod => 1.8f;
        public float Power { get; private set; }
        public bool Charging { get; private set; }
        public int ChargingSeat { get; private set; } = -1;

        public abstract string Score { get; }
        public abstract string Hint(int side, bool touch);
        public abstract string ResultText { get; }
        public abstract void Pieces(GardenPartList parts);

        /// <summary>
        /// Counts the message down and clears it once when the timer crosses zero. It accumulates
        /// the time since the round finished, for RestartAllowed, and always calls Advance
        /// afterwards, even once finished.
        /// </summary>
        public void Tick(float dt)
        {
            if (_messageSeconds > 0)
            {
                _messageSeconds -= dt;
                if (_messageSeconds <= 0)
                {
                    Message = "";
                    Touch();
                }
            }
            if (Finished)
            {
                _endedFor += dt;
            }
            else
            {
                _endedFor = 0;
            }
            Advance(dt);
        }
        protected abstract void Advance(float dt);

        public virtual bool IsAgainstComputer => true;
        /// <summary>
        /// True while the computer's side is on turn; ShowAim uses it to hide the aim dots then.
        /// </summary>
        public bool ComputerThinking => !Finished && !SecondHuman && Turn == 1;

        public Vector2 AimDirection { get; private set; } = new Vector2(0, -1);
        public Vector3 AimForward { get; private set; } = new Vector3(0, 0, -1);
        public Vector3 FeetLocal { get; private set; }

        // De laatste richting blijft staan als de invoer even geen richting geeft.
        public Vector2 LastAim(int side) => _aims[side];

        public string Name => Venue.Name;

        public virtual string ActionLabel(int side) => Style != GardenActionStyle.Charge ? "Pak" : "Gooi";

        public virtual bool CanAct(int side) => OnTurn(side) && !Busy;

        public virtual Vector3? Goal(int side) => null;
        public virtual void Spots(List<Vector3> spots) { }

        public virtual int[] BoardCells => null;
        public virtual int[] BoardTargets => null;
        public virtual int BoardSelected => -1;

        public int StarsWon { get; protected set; } = 3;

        public bool Idle { get; set; }

        /// <summary>
        /// Requires 0.8 s after the round ended, so a press that ends a round cannot also restart
        /// it.
        /// </summary>
        public bool RestartAllowed => Finished && _endedFor > 0.8f;

        protected void Finish(int winner)
        {
            if (Winner != 0)
            {
                return;
            }
            Winner = winner;
            // Ending the round drops any running charge, so no throw can fire after the winner is
            // set.
            CancelCharge();
            Touch();
        }

        protected void CancelCharge()
        {
            if (Charging)
            {
                Touch();
            }
            Charging = false;
            ChargingSeat = -1;
            Power = 0;
            // Clears every charge field and touches Revision only if a charge was really running,
            // so calling it idle is cheap.
            ChargeSeconds = 0;
        }

        protected float ChargeSeconds;

        protected void SetMeter(float value) => Power = value;

        protected string SideName(int side) =>
            side == 0 ? (SecondHuman ? "Speler 1" : "Jij") : (SecondHuman ? "Speler 2" : "De computer");
        protected string TurnWord(int side) => Turn == side ? "jouw beurt" : "wacht even";

        /// <summary>
        /// Lays up to 9 flat markers along direction from `from`, the first at distance 1.8 and the
        /// last at `length`. For example, length 6 gives start 4.2 and (int)(4.2 / 1.3) + 1 = 4
        /// dots at 1.8, 3.2, 4.6 and 6.0. With length 1.8 or less a single dot sits at 1.8.
        /// </summary>
        protected void AimDots(GardenPartList parts, Vector2 from, Vector2 direction, float length, int colour = 24, float y = 0)
        {
            float start = MathF.Max(0, length - 1.8f);
            int dots = Math.Clamp((int)(start / 1.3f) + 1, 1, 9);
            for (int i = 0; i < dots; i++)
            {
                float d = 1.8f + (dots == 1 ? start : i * start / (dots - 1));
                Vector2 point = from + direction * d;
                parts.Part("3070b", colour, point.X, y - 0.1f, point.Y);
            }
        }

        /// <summary>
        /// Uniform value between -size and +size drawn from the seeded Rng.
        /// </summary>
        protected float Noise(float size) => (float)(Rng.NextDouble() * 2 - 1) * size;

        protected virtual bool Busy => false;
        protected virtual bool StandsInPlace => true;
        /// <summary>
        /// Aim is shown only to a human on turn while the round is running, nothing is in progress,
        /// and the subclass reports the player stands in place.
        /// </summary>
        protected bool ShowAim => !Idle && !Finished && !ComputerThinking && !Busy && StandsInPlace;

        float _messageSeconds;
        float _endedFor;
        readonly Vector2[] _aims = { new(0, -1), new(0, -1) };
        readonly bool[] _held = new bool[2];
        readonly float[] _sinceEnd = new float[2];

        /// <summary>
        /// Returns -1 for slot 0 or below. Because of that, the empty second seat (slot 0) can
        /// never be matched as side 1.
        /// </summary>
        public int SideOf(int slot)
        {
            if (slot <= 0)
            {
                return -1;
            }
            if (SeatSlots[0] == slot)
            {
                return 0;
            }
            return SeatSlots[1] == slot ? 1 : -1;
        }

        public void SeatSecondHuman(int slot)
        {
            // Seats a human on side 1; from then on SecondHuman is true and that side is no longer
            // played by the computer.
            SeatSlots[1] = slot;
            OnSeated();
        }

        protected virtual void OnSeated() { }

        /// <summary>
        /// Drops a leaving seat's held state and charge, and ends any hold action, so the round
        /// does not wait for a release that will never come.
        /// </summary>
        public void SeatLost(int slot)
        {
            int side = SideOf(slot);
            if (side < 0)
            {
                return;
            }
            _held[side] = false;
            if (ChargingSeat == side)
            {
                CancelCharge();
            }
            if (Style == GardenActionStyle.Hold)
            {
                HoldEnd(side);
            }
        }

        /// <summary>
        /// Side 1 only counts as on turn when a second human is seated; otherwise the computer's
        /// turn is not reachable through seat input.
        /// </summary>
        private bool OnTurn(int side) => side >= 0 && side == Turn && !Finished && (side == 0 || SecondHuman);

        // De invoer van een speler: waar hij staat, waar hij naar kijkt en of de actieknop is ingedrukt.
        public bool SeatInput(int slot, Vector3 feetWorld, Vector3 forwardWorld, bool held, float dt)
        {
            int side = SideOf(slot);
            if (side < 0)
            {
                return false;
            }
            // Input arrives in world space and is converted to venue-local coordinates before
            // anything else.
            Vector3 feet = Venue.ToLocal(feetWorld);
            Vector3 forward = Venue.DirectionToLocal(forwardWorld);
            Vector2 aim = new Vector2(forward.X, forward.Z);
            // Looking nearly straight up or down leaves almost no horizontal component, so the
            // previous aim is kept instead of normalising a near-zero vector.
            aim = aim.LengthSquared() > 0.0001f ? Vector2.Normalize(aim) : _aims[side];
            _aims[side] = aim;
            bool pressed = held && !_held[side];
            bool released = !held && _held[side];
            // Press and release are edges between calls. The held state is stored before the turn
            // check, so a button already held when the turn arrives does not count as a fresh
            // press.
            _held[side] = held;

            // Off-turn input still updates aim and held state, but it cancels that side's charge
            // and triggers no action.
            if (!OnTurn(side))
            {
                if (ChargingSeat == side)
                {
                    CancelCharge();
                }
                return false;
            }
            FeetLocal = feet;
            AimDirection = aim;
            AimForward = forward;

            // Tap acts once per press and ignores holding. It returns false, so only charging and
            // HoldTick ever report true.
            if (Style == GardenActionStyle.Tap)
            {
                if (pressed && !Busy)
                {
                    Tap(side, feet, aim);
                }
                return false;
            }

            // In hold style, a press starts the action, every held frame ticks it, and the release
            // ends it. All of this is blocked while Busy.
            if (Style == GardenActionStyle.Hold)
            {
                if (Busy)
                {
                    return false;
                }
                if (pressed)
                {
                    HoldBegin(side, feet, aim);
                }
                if (held)
                {
                    return HoldTick(side, feet, aim, dt);
                }
                if (released)
                {
                    HoldEnd(side);
                }
                return false;
            }

            if (Charging && ChargingSeat == side)
            {
                if (held)
                {
                    ChargeSeconds += dt;
                    // Power runs as a triangle wave between 0 and 1 with period PowerPeriod. With
                    // 1.8 s, holding 0.45 s gives phase 0.25 and power 0.5, 0.9 s gives 1, and
                    // 1.35 s gives 0.5 again.
                    float phase = ChargeSeconds / PowerPeriod;
                    phase -= MathF.Floor(phase);
                    Power = phase < 0.5f ? phase * 2 : 2 - phase * 2;
                    return true;
                }
                // Power and time are copied before CancelCharge zeroes them.
                float power = Power;
                float seconds = ChargeSeconds;
                CancelCharge();
                // A charge shorter than 0.12 s is treated as a mis-tap: the player sees
                // TooShortText and nothing is released.
                if (seconds < 0.12f)
                {
                    Say(TooShortText);
                    return false;
                }
                if (!Busy && CanRelease(side, feet, aim))
                {
                    Release(side, power, feet, aim);
                }
                return false;
            }

            // A new charge starts only on a fresh press while nothing is in motion and the
            // subclass allows it.
            if (!pressed || Busy || !CanCharge(side, feet, aim))
            {
                return false;
            }
            Charging = true;
            ChargingSeat = side;
            ChargeSeconds = 0;
            Power = 0;
            Touch();
            return true;
        }

        protected virtual string TooShortText => "Houd de actieknop langer vast: zo bouw je kracht op.";

        protected virtual bool CanCharge(int side, Vector3 feet, Vector2 aim) => true;
        protected virtual bool CanRelease(int side, Vector3 feet, Vector2 aim) => true;
        protected virtual void Tap(int side, Vector3 feet, Vector2 aim) { }
        protected virtual void Release(int side, float power, Vector3 feet, Vector2 aim) { }
        protected virtual void HoldBegin(int side, Vector3 feet, Vector2 aim) { }
        protected virtual bool HoldTick(int side, Vector3 feet, Vector2 aim, float dt) => false;
        protected virtual void HoldEnd(int side) { }
    }

    /// <summary>
    /// A round body on the ground plane. P and V are horizontal positions and velocities, Y and Vy
    /// the height while airborne. Fixed discs never move and act as near-infinite mass in
    /// collisions. Discs with Alive false are skipped by every physics pass.
    /// </summary>
    public sealed class GardenDisc
    {
        public Vector2 P;
        public Vector2 V;       // per seconde
        public float Y;         // hoogte, alleen als hij vliegt
        public float Vy;
        public int Tag;
        public int Owner;       // wie hem heeft geworpen
        public bool Airborne;   // is hij in de lucht
        public bool Fixed;      // staat vast
        /// <summary>
        /// Dead discs never count as moving. A grounded disc counts only above a speed of 0.03, the
        /// square root of 0.0009, so slow creeping ends a shot.
        /// </summary>
        public bool Moving => Alive && (Airborne || V.LengthSquared() > 0.0009f);

        public float R = 0.25f;
        public float Mass = 1f;
        public float Friction = 2.2f;
        public bool Alive = true;
    }

    // Een muur: een lijnstuk van A naar B dat een schijf terugkaatst.
    public readonly record struct GardenWall(Vector2 A, Vector2 B, float Bounce = 0.75f);

    /// <summary>
    /// A 2D disc solver. Each Step integrates flight or rolling, then resolves disc pairs, then
    /// walls, and reports contacts through OnHit and OnWall. Airborne discs are left out of
    /// contacts until they land.
    /// </summary>
    public sealed class GardenPhysics
    {
        public readonly List<GardenDisc> Discs = new();
        public readonly List<GardenWall> Walls = new();

        public float DiscBounce = 0.82f;
        public float Gravity = 14f;

        /// <summary>
        /// Optional acceleration per position, added to grounded discs each sub-step, for sloped
        /// ground.
        /// </summary>
        public Func<Vector2, Vector2> Slope;

        public Action<GardenDisc, GardenDisc, float> OnHit;
        public Action<GardenDisc, GardenWall> OnWall;

        public bool AnyMoving
        {
            get
            {
                foreach (GardenDisc disc in Discs)
                {
                    if (disc.Moving)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void Step(float dt)
        {
            if (dt <= 0)
            {
                return;
            }

            // Snelle schijven krijgen meer tussenstappen, zodat ze niet door elkaar heen schieten.
            float fastest = 0;
            foreach (GardenDisc disc in Discs)
            {
                if (disc.Alive)
                {
                    fastest = MathF.Max(fastest, disc.V.LengthSquared());
                }
            }
            // The number of sub-steps follows the fastest live disc, about one per 0.12 units
            // travelled, clamped to 1–8. For example, speed 10 at dt 1/60 moves about 0.167, which
            // gives 2 sub-steps of dt/2.
            int steps = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(fastest) * dt / 0.12f), 1, 8);
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                SubStep(h);
            }
        }

        private void SubStep(float h)
        {
            foreach (GardenDisc disc in Discs)
            {
                if (!disc.Alive || disc.Fixed)
                {
                    continue;
                }
                if (disc.Airborne)
                {
                    // Flight is ballistic. Gravity pulls only Vy, and position moves before
                    // velocity changes; landing clamps Y to 0.
                    disc.P += disc.V * h;
                    disc.Y += disc.Vy * h;
                    disc.Vy -= Gravity * h;
                    if (disc.Y <= 0)
                    {
                        disc.Y = 0;
                        disc.Airborne = false;
                        disc.Vy = 0;
                        // Neergekomen loopt hij nog wat verder, minder vlug dan in de lucht.
                        disc.V *= 0.55f;
                    }
                    continue;
                }
                if (Slope != null)
                {
                    disc.V += Slope(disc.P) * h;
                }
                // Friction lowers speed by a fixed Friction × h per sub-step, keeping direction,
                // and stops the disc rather than reversing it. For example, speed 2, Friction 2.2
                // and h 0.01 give 1.978.
                float speedNow = disc.V.Length();
                if (speedNow > 0)
                {
                    float drop = disc.Friction * h;
                    disc.V = speedNow <= drop ? Vector2.Zero : disc.V * ((speedNow - drop) / speedNow);
                }
                disc.P += disc.V * h;
            }

            // Schijven tegen elkaar.
            for (int i = 0; i < Discs.Count; i++)
            {
                GardenDisc a = Discs[i];
                if (!a.Alive || a.Airborne)
                {
                    continue;
                }
                for (int j = i + 1; j < Discs.Count; j++)
                {
                    GardenDisc b = Discs[j];
                    if (!b.Alive || b.Airborne)
                    {
                        continue;
                    }
                    Vector2 d = b.P - a.P;
                    float sum = a.R + b.R;
                    float dist = d.LengthSquared();
                    // Pairs that do not overlap are skipped, and so are pairs with coincident
                    // centres, which have no usable normal.
                    if (dist >= sum * sum || dist < 1e-8f)
                    {
                        continue;
                    }
                    float length = MathF.Sqrt(dist);
                    Vector2 normal = d / length;
                    float ma = a.Fixed ? 1e6f : a.Mass;
                    float mb = b.Fixed ? 1e6f : b.Mass;
                    // Uit elkaar duwen naar verhouding van de massa.
                    float pull = (sum - length) / (ma + mb);
                    if (!a.Fixed)
                    {
                        a.P -= normal * (pull * mb);
                    }
                    if (!b.Fixed)
                    {
                        b.P += normal * (pull * ma);
                    }

                    float relative = Vector2.Dot(a.V - b.V, normal);
                    // The normal points from a to b, so a positive value means they are
                    // approaching. Separating pairs get the positional push but no impulse and no
                    // OnHit.
                    if (relative <= 0)
                    {
                        continue;
                    }
                    // Standard impulse for restitution DiscBounce along the normal; with equal
                    // masses and DiscBounce 1 the normal velocities would swap. OnHit receives the
                    // approach speed from before the impulse.
                    float impulse = (1 + DiscBounce) * relative / (1 / ma + 1 / mb);
                    if (!a.Fixed)
                    {
                        a.V -= normal * (impulse / ma);
                    }
                    if (!b.Fixed)
                    {
                        b.V += normal * (impulse / mb);
                    }
                    OnHit?.Invoke(a, b, relative);
                }
            }

            // De muren: een schijf kaatst terug, nooit erdoor.
            foreach (GardenWall wall in Walls)
            {
                Vector2 edge = wall.B - wall.A;
                float edgeLength = edge.LengthSquared();
                // Walls shorter than 0.001 have no usable direction and are ignored.
                if (edgeLength < 1e-6f)
                {
                    continue;
                }
                foreach (GardenDisc disc in Discs)
                {
                    if (!disc.Alive || disc.Airborne || disc.Fixed)
                    {
                        continue;
                    }
                    // The projection onto the wall is clamped to the segment, so the ends act as
                    // round corners.
                    float along = Math.Clamp(Vector2.Dot(disc.P - wall.A, edge) / edgeLength, 0, 1);
                    Vector2 near = wall.A + edge * along;
                    Vector2 away = disc.P - near;
                    float distAway = away.LengthSquared();
                    if (distAway >= disc.R * disc.R || distAway < 1e-8f)
                    {
                        continue;
                    }
                    float length = MathF.Sqrt(distAway);
                    Vector2 normal = away / length;
                    // The disc is set back to exactly its radius from the closest point. Only
                    // inward motion is reflected, scaled by the wall's Bounce, and only that fires
                    // OnWall.
                    disc.P = near + normal * disc.R;
                    float speed = Vector2.Dot(disc.V, normal);
                    if (speed < 0)
                    {
                        disc.V -= normal * ((1 + wall.Bounce) * speed);
                        OnWall?.Invoke(disc, wall);
                    }
                }
            }
        }
    }

    public static class GardenScenery
    {
        /// <summary>
        /// Kinds without a case emit no scenery.
        /// </summary>
        public static void Emit(GardenVenue venue, GardenPartList parts)
        {
            switch (venue.Kind)
            {
                case GardenGameKind.GiantDraughts:
                    GiantDraughtsRound.Scenery(parts);
                    break;
                case GardenGameKind.GiantFourInRow:
                    GiantFourRound.Scenery(parts);
                    break;
                case GardenGameKind.Tower:
                    TowerRound.Scenery(parts);
                    break;
                case GardenGameKind.Boules:
                    BoulesRound.Scenery(parts);
                    break;
                case GardenGameKind.Bowling:
                    BowlingRound.Scenery(parts);
                    break;
                case GardenGameKind.MiniGolf:
                    MiniGolfRound.Scenery(parts);
                    break;
                case GardenGameKind.RingToss:
                    RingTossRound.Scenery(parts);
                    break;
                case GardenGameKind.Sjoelen:
                    SjoelenRound.Scenery(parts);
                    break;
                case GardenGameKind.Cornhole:
                    CornholeRound.Scenery(parts);
                    break;
                case GardenGameKind.Croquet:
                    CroquetRound.Scenery(parts);
                    break;
            }
        }
    }
}
