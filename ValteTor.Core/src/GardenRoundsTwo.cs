/*
 * Two garden mini-games are built on GardenRound. The first is sjoelen: stones slide through a
 * disc-physics simulation and score by which of four gates they ended up behind. The second is a
 * block-pulling tower, where a wobble meter and a balance margin decide when it falls. Each class
 * has a static Scenery method for fixed parts and a constructor that builds play state. Advance
 * moves the state forward by a time step. Pieces, Spots, Score, Hint and ResultText read that
 * state to draw and describe it. Sjoelen gives each player up to three goes and hands back stones
 * still in front of the barrier. The tower alternates turns between the player and a second human
 * or the computer, and whoever topples it loses.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Sjoelen: schuif twaalf stenen in hooguit drie beurten door de vier poorten
/// achter in de bak. Eén steen in elke poort is samen twintig punten waard; wat
/// een poort daarboven heeft, telt de waarde van die poort per steen.
/// </summary>
public sealed class SjoelenRound : GardenRound
{
    /// <summary>
    /// Twelve stones per player, at most three goes, and in solo play GoalPoints decides both the
    /// win and the three stars.
    /// </summary>
    public const int Stones = 12, Goes = 3, GoalPoints = 30;
    /// <summary>
    /// Local board geometry: stones travel from the throw line at BaseZ toward the back wall at
    /// BackZ (smaller z), passing the gate barrier at BarrierZ; four gates of GateWidth 1.6 exactly
    /// span the width 2 × 3.2 = 6.4.
    /// </summary>
    public const float HalfWidth = 3.2f, BaseZ = 8f, BarrierZ = -6f, BackZ = -11.5f;
    public const float GateWidth = 1.6f, Post = 0.1f;
    public const float StoneRadius = .5f, Friction = 1.6f;

    public static void Scenery(GardenPartList parts)
    {
        parts.Tiles(-4, -12, 8, 22, 1);
        parts.Tiles(-7, 10, 14, 7, 194);
        parts.Lawn(28);
        // Side rail parts are laid every 2 units from the back wall to just past the throw line.
        for (float z = BackZ; z < BaseZ + 2; z += 2)
        {
            parts.Part("2653", 192, -HalfWidth - .25f, 0, z + 1, MathF.PI / 2, 0, 0);
            parts.Part("2653", 192, HalfWidth + .25f, 0, z + 1, MathF.PI / 2, 0, 0);
        }
        parts.Part("2465", 192, 0, 0, BackZ - .25f, 0, 0, 0);
        // g runs 0..4 to place five posts around four gates; the last pass only places its post
        // and skips the gate decoration.
        for (int g = 0; g <= 4; g++)
        {
            float x = -HalfWidth + g * GateWidth;
            parts.Part("3005", 26, x, 0, BarrierZ, 0, 0, 0);
            parts.Part("3005", 26, x, .6f, BarrierZ, 0, 0, 0);
            if (g == 4) continue;
            int value = GateValues[g];
            float mid = x + GateWidth / 2;
            // The gate's value is shown as that many studs centred on the gate: offset (i -
            // (value-1)/2) × 0.3, so value 4 gives -0.45, -0.15, 0.15, 0.45.
            for (int i = 0; i < value; i++)
                parts.Part("6141", 24, mid + (i - (value - 1) / 2f) * .3f, 0, BarrierZ + 1.2f, 0, 0, 0);
            parts.Part("3623", 192, mid, 1.2f, BarrierZ, 0, 0, 0);
            // Divider parts behind the barrier are drawn only at the inner posts g = 1..3.
            if (g <= 0) continue;
            for (float z = BackZ; z < BarrierZ - .5f; z += 3)
                parts.Part("3666", 192, x, 0, z + 1.5f, MathF.PI / 2, 0, 0);
        }
        parts.Part("4162", 21, 0, 0, BaseZ, 0, 0, 0);
        parts.StartPost(4.5f, 14.5f, 192);
        parts.Part("4032a", 1, 4.5f, 3.4f, 14.7f, 0, MathF.PI / 2, 0);
        parts.Parasol(-5.5f, 13, 1);
        parts.Planter(5.5f, -12, 222);
        parts.Planter(-5.5f, -12, 222);
    }

    private readonly GardenPhysics _physics = new();
    private readonly List<GardenDisc> _stones = new();
    /// <summary>
    /// Per player, the gate counts and final score are captured when that player's last go ends; -1
    /// in _final means no score has been recorded yet.
    /// </summary>
    private readonly int[][] _gateCount = { new int[4], new int[4] };
    private readonly int[] _final = { -1, -1 };
    private int _inHand = Stones;
    private int _go = 1;
    /// <summary>
    /// _sinceSlide starts high so Busy is false before the first slide; _settle at -1 means no
    /// settling countdown is running.
    /// </summary>
    private float _sinceSlide = 9f, _settle = -1f;

    public SjoelenRound(GardenVenue venue, int seed): base(venue, seed)
    {
        // Walls: two side walls reaching 3 units behind the throw line, a back wall, and for each
        // post a short barrier segment. For g = 0..3 there is also a divider from just behind the
        // barrier to the back wall.
        _physics.DiscBounce = .72f;
        Wall(-HalfWidth, BaseZ + 3, -HalfWidth, BackZ);
        Wall(HalfWidth, BaseZ + 3, HalfWidth, BackZ);
        Wall(-HalfWidth, BackZ, HalfWidth, BackZ);
        for (int g = 0; g <= 4; g++)
        {
            float x = -HalfWidth + g * GateWidth;
            // The barrier exists only as thin post segments 2 × Post wide, so the space between
            // posts is the open gate.
            Wall(x - Post, BarrierZ, x + Post, BarrierZ);
            if (g < 4) Wall(x, BarrierZ - .1f, x, BackZ);
        }
    }
    public override bool IsAgainstComputer => false;
    private void Wall(float x0, float z0, float x1, float z1) => _physics.Walls.Add(new GardenWall(new Vector2(x0, z0), new Vector2(x1, z1), .6f));

    /// <summary>
    /// Input waits 0.45 s after a release and throughout the settling countdown.
    /// </summary>
    protected override bool Busy => _sinceSlide < .45f || _settle >= 0;
    public override string ActionLabel(int side) => "Schuif";
    public override float PowerPeriod => 1.6f;
    public static float SpeedOfPower(float power) => 2 + power * 10;

    /// <summary>
    /// Same standing area that CanCharge enforces: z from 7.5 to 12 and |x| up to HalfWidth + 0.8.
    /// </summary>
    protected override bool StandsInPlace => FeetLocal.Z >= 7.5f && FeetLocal.Z <= 12f && MathF.Abs(FeetLocal.X) <= HalfWidth + .8f;

    protected override bool CanCharge(int side, Vector3 feet, Vector2 aim)
    {
        // Checks run in order: stones left, then stepping over the line, then standing outside the
        // area; each refusal shows a message and blocks charging.
        if (_inHand <= 0) { Say("Alle stenen zijn gespeeld. Even wachten tot ze stilliggen.", 3.5f); return false; }
        if (feet.Z < 7.5f) { Say("Niet over de lijn: schuif van achter de lijn.", 3.5f); return false; }
        if (feet.Z > 12f || MathF.Abs(feet.X) > HalfWidth + .8f)
        { Say("Ga achter de lijn voor de bak staan: de pijl wijst de plek aan.", 3.5f); return false; }
        return true;
    }
    protected override bool CanRelease(int side, Vector3 feet, Vector2 aim) => _inHand > 0;

    protected override void Release(int side, float power, Vector3 feet, Vector2 aim)
    {
        // De steen vertrekt op de lijn recht voor je; wie te ver opzij of terug
        // richt, schuift toch naar voren.
        Vector2 at = new(Math.Clamp(feet.X, -HalfWidth + .55f, HalfWidth - .55f), BaseZ + .2f);
        // Forward is negative Y. An aim with Y ≥ -0.2 keeps only its sideways part and gets a
        // forward pull of -0.3: aim (1, 0) becomes normalize(1, -0.3) ≈ (0.96, -0.29).
        Vector2 dir = aim.Y < -.2f ? aim : Vector2.Normalize(new Vector2(aim.X, -.3f));
        // Speed is 2 + 10 × power, so power 0.5 gives 7 units per second.
        var stone = new GardenDisc { P = at, V = dir * SpeedOfPower(power), R = StoneRadius, Mass = 1f, Friction = Friction, Owner = side };
        _stones.Add(stone); _physics.Discs.Add(stone);
        // Resetting _sinceSlide starts the 0.45 s Busy window and delays the settle check below.
        _inHand--; _sinceSlide = 0; Touch();
    }

    protected override void Advance(float dt)
    {
        _sinceSlide += dt;
        // Physics steps even when finished or idle, so stones keep coasting to rest.
        _physics.Step(dt);
        if (Finished || Idle) return;
        // While the settle countdown runs nothing else happens; when it reaches zero it resets to
        // -1 and NextGo scores or hands stones back.
        if (_settle >= 0)
        {
            _settle -= dt;
            if (_settle <= 0) { _settle = -1; NextGo(); }
            return;
        }
        // Settling begins only when no stones are in hand, nothing moves and more than 0.5 s has
        // passed since the last slide; it then waits a further 0.9 s.
        if (_inHand == 0 && !_physics.AnyMoving && _sinceSlide > .5f) _settle = .9f;
    }

    /// <summary>
    /// Counts stones per gate from their current positions; only stones whose z is below BarrierZ -
    /// 0.25 count as through.
    /// </summary>
    private int[] Count()
    {
        var count = new int[4];
        foreach (var s in _stones)
        {
            if (s.P.Y >= BarrierZ - .25f) continue;
            // Gate index from x: x = 0.5 gives floor(3.7 / 1.6) = 2. The clamp puts stones lying
            // on the outer edges into gate 0 or 3.
            int gate = (int)MathF.Floor((s.P.X + HalfWidth) / GateWidth);
            count[Math.Clamp(gate, 0, 3)]++;
        }
        return count;
    }
    /// <summary>Twintig punten voor elke volle reeks (één steen in elke poort);
    /// wat een poort daarboven heeft, telt per steen de waarde van die poort.</summary>
    public static int ScoreOf(int[] counts, int[] values)
    {
        // least is the number of full sets (one stone in each gate). For counts {2,3,1,4} and
        // values {1,4,3,2}: 1 set gives 20, extras give 1×1 + 2×4 + 0×3 + 3×2 = 15, so the total
        // is 35.
        int least = int.MaxValue;
        foreach (int c in counts) least = Math.Min(least, c);
        int total = least * 20;
        for (int g = 0; g < 4; g++)
            total += (counts[g] - least) * values[g];
        return total;
    }
    /// <summary>
    /// Recomputed from stone positions on every read, so it changes while stones are still sliding.
    /// </summary>
    public int LiveScore => ScoreOf(Count(), GateValues);

    private void NextGo()
    {
        // Stenen die niet door een poort zijn gegaan gaan terug naar de speler,
        // precies zoals bij echt sjoelen.
        int back = 0;
        // Walks backwards so RemoveAt does not skip elements. A stone goes back to the player by
        // the same BarrierZ - 0.25 test that Count uses to exclude it.
        for (int i = _stones.Count - 1; i >= 0; i--)
            if (_stones[i].P.Y >= BarrierZ - .25f)
            { _physics.Discs.Remove(_stones[i]); _stones.RemoveAt(i); back++; }

        // Another go happens only while goes remain and at least one stone came back. Otherwise
        // the player's round ends, even on go 1 if every stone went through.
        if (_go < Goes && back > 0) { _go++; _inHand = back; Say($"Beurt {_go} van {Goes}: je krijgt {back} {(back == 1 ? "steen" : "stenen")} terug.", 3.5f); Touch(); return; }

        int side = Turn;
        _final[side] = LiveScore;
        _gateCount[side] = Count();
        // With two humans, player 1's result is stored and the board, go and stones in hand are
        // reset for player 2.
        if (SecondHuman && side == 0)
        {
            Say($"Speler 1 haalde {_final[0]} punten. Nu speler 2.", 4);
            foreach (var s in _stones) _physics.Discs.Remove(s);
            _stones.Clear(); Turn = 1; _go = 1; _inHand = Stones;
            Touch();
            return;
        }
        if (SecondHuman)
        {
            // Finish code 1 means player 1 scored more, 2 means player 2 scored more and 3 means
            // equal; ResultText reads Winner with the same meaning.
            Finish(_final[0] > _final[1] ? 1 : _final[1] > _final[0] ? 2 : 3);
            return;
        }
        // Solo: reaching GoalPoints gives three stars and code 1; otherwise zero stars and code 4.
        StarsWon = _final[0] >= GoalPoints ? 3 : 0;
        Finish(_final[0] >= GoalPoints ? 1 : 4);
    }

    /// <summary>
    /// Player 1's recorded score is prefixed only after their round has ended.
    /// </summary>
    public override string Score => (SecondHuman && _final[0] >= 0 ? $"Speler 1: {_final[0]} · " : "") +
        $"Beurt {_go}/{Goes} · nog {_inHand} stenen · {LiveScore} punten" + (SecondHuman ? "" : $" (doel {GoalPoints})");
    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        if (side != Turn) return "Je medespeler schuift nu.";
        if (_inHand == 0) return "Kijk waar de stenen blijven liggen…";
        string field = touch ? "de knop Schuif" : "Spatie of de muisknop";
        string aim = touch ? "Schuif met de stick opzij en veeg om te richten" : "Loop opzij met A en D en richt met de muis";
        return $"{aim}, houd {field} vast en laat los. Van alle vier de poorten één steen is 20 punten waard.";
    }
    public override void Pieces(GardenPartList parts)
    {
        // Elke steen houdt de kleur van de speler die hem schoof, ook nadat de
        // beurt naar je medespeler is gegaan.
        int colour = Turn == 0 ? 1 : 26;
        foreach (var s in _stones)
            parts.Part("4032a", s.Owner == 0 ? 1 : 26, s.P.X, 0, s.P.Y, 0, 0, 0);
        if (Idle) return;
        // Stones in hand are stacked beside the board at x = HalfWidth + 1.1, 0.2 apart in height.
        for (int i = 0; i < _inHand; i++)
            parts.Part("4032a", colour, HalfWidth + 1.1f, i * .2f, BaseZ + .5f, 0, 0, 0);
        if (ShowAim && _inHand > 0)
        {
            // De werpplaats en de baan die de steen ongeveer aflegt.
            float x = Math.Clamp(FeetLocal.X, -HalfWidth + .55f, HalfWidth - .55f);
            parts.Part("4032a", colour, x, 0, BaseZ + .2f, 0, 0, 0);
            // When not charging, the preview uses speed 7, the speed of power 0.5.
            float speed = Charging ? SpeedOfPower(Power) : 7f;
            Vector2 dir = AimDirection.Y < -.2f ? AimDirection : Vector2.Normalize(new Vector2(AimDirection.X, -.3f));
            // Path length is speed² / (2 × Friction), capped at 18; speed 7 gives 49 / 3.2 ≈ 15.3.
            // The dot colour switches from 23 to 24 while charging.
            AimDots(parts, new Vector2(x, BaseZ + .2f), dir, MathF.Min(speed * speed / (2 * Friction), 18f), Charging ? 24 : 23, 0f);
        }
    }
    public override void Spots(List<Vector3> spots)
    {
        // One spot per gate centre on the barrier line, converted to world coordinates by the
        // venue.
        for (int g = 0; g < 4; g++)
            spots.Add(Venue.ToWorld(new Vector3(-HalfWidth + (g + .5f) * GateWidth, 0, BarrierZ)));
    }
    /// <summary>
    /// Seven cells in fixed order: stones in gates 0–3, stones in hand, current go and live score.
    /// </summary>
    public override int[] BoardCells { get { var c = Count(); return [c[0], c[1], c[2], c[3], _inHand, _go, LiveScore]; } }
    public override string ResultText => SecondHuman
        ? Winner == 1 ? $"Speler 1 wint: {_final[0]} tegen {_final[1]}!" : Winner == 2 ? $"Speler 2 wint: {_final[1]} tegen {_final[0]}!" : $"Gelijkspel met {_final[0]} punten."
        : _final[0] >= GoalPoints ? $"{_final[0]} punten: doel gehaald!" : $"{_final[0]} punten. Haal er {GoalPoints} om te winnen.";
    public override Vector3? Goal(int side)
    {
        // No guide arrow once finished, for the side not playing, or when already inside the
        // standing area that StandsInPlace checks.
        if (Finished || side != Turn || FeetLocal.Z >= 7.5f && FeetLocal.Z <= 12f && MathF.Abs(FeetLocal.X) <= HalfWidth + .8f) return null;
        return new Vector3(0, 0, BaseZ + 1.5f);
    }

    /// <summary>
    /// Values of the gates from left (most negative x) to right; ScoreOf and the stud decoration
    /// both index this array by gate.
    /// </summary>
    public static readonly int[] GateValues = { 1, 4, 3, 2 };
}

/// <summary>Toren: trek om de beurt een blok uit de toren; het blok gaat vanzelf
/// bovenop. Hoe langer en strakker je trekt, hoe meer de toren wiebelt. Wie de
/// toren omgooit, verliest.</summary>
public sealed class TowerRound : GardenRound
{
    /// <summary>
    /// Block sizes make a layer square: three widths of 0.5 equal one length of 1.5.
    /// </summary>
    public const int StartLayers = 12;
    public const float BlockLength = 1.5f, BlockWidth = .5f, BlockHeight = .2f, BaseY = .2f;

    public static void Scenery(GardenPartList parts)
    {
        parts.Lawn(194);
        parts.Part("3958", 192, 0, 0, 0, 0, 0, 0);
        parts.StartPost(3.5f, 6.5f, 192);
        parts.Part("63864", 1, 3.5f, 3.4f, 6.7f, 0, MathF.PI / 2, 0);
        // Plantenbakken in de vier hoeken.
        parts.Planter(-6.5f, -6.5f, 222);
        parts.Planter(6.5f, -6.5f, 222);
        parts.Planter(-6.5f, 6.5f, 222);
        parts.Planter(6.5f, 6.5f, 222);
    }

    /// <summary>Een blok in de toren en de plek waar het ligt.</summary>
    private sealed class Block
    {
        /// <summary>
        /// Layer and Slot are rewritten when a block moves to the top, so they always match its
        /// entry in _layers.
        /// </summary>
        public int Layer;
        public int Slot;
        /// <summary>Hoe strak het blok zit: 0 is los, 1 helemaal vast.</summary>
        public float Tight;
        public int Colour = 192;
    }

    /// <summary>
    /// Index 0 is the bottom layer; a null entry is an empty slot left by a pulled block.
    /// </summary>
    private readonly List<Block?[]> _layers = new();
    /// <summary>
    /// Block currently being pulled by either side, with pull progress from 0 to 1 and whether the
    /// hold is active; a released hold keeps _pulled and _pull so the pull can resume.
    /// </summary>
    private Block? _pulled;
    private float _pull;
    private bool _holding;
    /// <summary>De wiebelmeter: loopt op tijdens het trekken en zakt weer als je
    /// loslaat.</summary>
    private float _wobble;
    /// <summary>
    /// Block highlighted under the player's gaze; -1 means none.
    /// </summary>
    private int _aimLayer = -1, _aimSlot = -1;
    private float _clock;
    /// <summary>Wachttijd voordat de computer een blok kiest.</summary>
    private float _computerDelay;
    /// <summary>
    /// -1 when the computer is not pulling; otherwise progress from 0 to 1 over 1.1 s.
    /// </summary>
    private float _computerPull = -1;
    private float _riskPerTurn;
    private int _computerTurns;
    /// <summary>
    /// Position, velocity, spin, rotation and colour per block for the collapse animation, which
    /// runs while _fallClock is 0 or more.
    /// </summary>
    private readonly List<(Vector3 at, Vector3 vel, Vector3 spin, float rx, float ry, float rz, int colour)> _falling = new();
    private float _fallClock = -1;
    private int _fallLoser;

    public TowerRound(GardenVenue venue, int seed): base(venue, seed)
    {
        for (int layer = 0; layer < StartLayers; layer++)
        {
            var blocks = new Block?[3];
            for (int slot = 0; slot < 3; slot++)
                blocks[slot] = new Block { Layer = layer, Slot = slot, Tight = (float)Rng.NextDouble(), Colour = (layer + slot) % 3 == 0 ? 28 : 192 };
            _layers.Add(blocks);
        }
    }
    public override GardenActionStyle Style => GardenActionStyle.Hold;
    /// <summary>
    /// Player input is held off during the collapse and while the computer is pulling.
    /// </summary>
    protected override bool Busy => _fallClock >= 0 || _computerPull >= 0;

    // Per laag liggen de blokken om en om langs en dwars.
    private static bool AlongZ(int layer) => layer % 2 == 0;
    /// <summary>
    /// Slot 1 is centred; slots 0 and 2 sit one block width away, along x in even layers and along
    /// z in odd layers.
    /// </summary>
    private static Vector2 SlotOffset(int layer, int slot)
        => AlongZ(layer) ? new Vector2((slot - 1) * TowerRound.BlockWidth, 0) : new Vector2(0, (slot - 1) * TowerRound.BlockWidth);
    /// <summary>
    /// Height of the bottom face of a layer.
    /// </summary>
    public static float LayerY(int layer) => TowerRound.BaseY + layer * TowerRound.BlockHeight;

    private int TopLayer => _layers.Count - 1;
    /// <summary>Een laag is pas vol bezet als alle drie de blokken erop liggen.</summary>
    private bool TopComplete
    {
        // A null slot in the top layer makes it incomplete.
        get { foreach (var block in _layers[TopLayer]) if (block == null) return false; return true; }
    }
    /// <summary>De bovenste laag, en zolang die niet vol is ook de laag eronder,
    /// blijft liggen.</summary>
    private int HighestPullable => TopComplete ? TopLayer - 1 : TopLayer - 2;

    public bool Allowed(int layer, int slot, out string reason)
    {
        reason = "";
        // Only the layer index is range-checked; slot must already be 0, 1 or 2.
        if (layer < 0 || layer >= _layers.Count || _layers[layer][slot] == null) { reason = "Hier zit geen blok meer."; return false; }
        if (layer > HighestPullable) { reason = "Uit de bovenste laag mag je niet trekken: kies een lagere laag."; return false; }
        return true;
    }

    /// <summary>De kleinste afstand waarmee het zwaartepunt van alles boven een
    /// laag nog binnen de steun van die laag ligt. Het blok
    /// <paramref name="without"/> telt niet mee; een lege laag onder gewicht
    /// geeft -1.</summary>
    private float Margin(Block? without = null)
    {
        // Walks from the top layer down, building the summed offsets and block count of everything
        // above. Each block weighs the same, and a layer's own blocks are added only after that
        // layer has been checked. With nothing above any layer, the result stays float.MaxValue.
        float support = float.MaxValue;
        Vector2 sum = Vector2.Zero;
        float mass = 0;
        for (int upper = _layers.Count - 1; upper >= 0; upper--)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            Vector2 here = Vector2.Zero;
            int count = 0;
            for (int slot = 0; slot < 3; slot++)
            {
                var block = _layers[upper][slot];
                if (block == null || block == without) continue;
                count++;
                var at = SlotOffset(upper, slot);
                here += at;
                float along = AlongZ(upper) ? at.X : at.Y;
                lo = Math.Min(lo, along - BlockWidth / 2);
                hi = Math.Max(hi, along + BlockWidth / 2);
            }
            if (mass > 0)
            {
                // An empty layer carrying weight ends the search at -1, which callers treat as
                // falling.
                if (count == 0) return -1;
                var c = sum / mass;
                float centre = AlongZ(upper) ? c.X : c.Y;
                float cross = AlongZ(upper) ? c.Y : c.X;
                // Example for an even layer under one full odd layer (centre 0): with only the
                // middle block left, lo = -0.25 and hi = 0.25, so the margin is 0.25. With only
                // slot 0 left, lo = -0.75 and hi = -0.25, so the margin is -0.25.
                support = Math.Min(support, Math.Min(centre - lo, hi - centre));
                // Dwars op de laag mag het zwaartepunt niet buiten de bloklengte liggen.
                support = Math.Min(support, TowerRound.BlockLength / 2 - Math.Abs(cross));
            }
            sum += here; mass += count;
        }
        return support;
    }
    private float Limit(Block block)
    {
        // Hoeveel wiebel de toren verdraagt terwijl dit blok eruit gaat; zonder
        // marge niets.
        float room = Margin(block);
        // A margin of 0.25 gives a tolerance of 0.32 + 0.225 = 0.545.
        return room > 0 ? .32f + room * .9f : 0;
    }
    private float LoadOn(Block block)
    {
        // Fraction of the remaining blocks that lie in higher layers; a bottom block in a full
        // 12-layer tower gets 33/36 ≈ 0.92.
        int above = 0, total = 0;
        for (int layer = 0; layer < _layers.Count; layer++)
            for (int slot = 0; slot < 3; slot++)
                if (_layers[layer][slot] != null) { total++; if (layer > block.Layer) above++; }
        return total == 0 ? 0 : (float)above / total;
    }

    protected override void HoldBegin(int side, Vector3 feet, Vector2 aim)
    {
        // A new hold is ignored while a block is already being pulled, so releasing and holding
        // again continues the same block.
        if (_pulled != null) return;
        // The gaze starts 1.74 above the feet, and must hit a block within the distance limit in
        // Aimed.
        var eye = feet + Vector3.UnitY * 1.74f;
        if (!Aimed(eye, AimForward, out int layer, out int slot))
        { Say("Kijk naar een blok in de toren en kom dichterbij.", 3.5f); return; }
        if (!Allowed(layer, slot, out string reason)) { Say(reason, 3.5f); return; }
        _pulled = _layers[layer][slot];
        _pull = 0; Touch();
    }

    protected override bool HoldTick(int side, Vector3 feet, Vector2 aim, float dt)
    {
        if (_pulled == null) return false;
        _holding = true;
        // A full pull takes 1.5 s of holding.
        _pull += dt / 1.5f;
        // Een strak blok onder veel gewicht laat de toren sneller wiebelen; elke
        // beurt van de computer maakt het iets erger.
        _wobble += dt * (.1f + .75f * _pulled.Tight * LoadOn(_pulled) + .12f * _computerTurns * .1f);
        float limit = Limit(_pulled);
        // The meter shows wobble as a share of the tolerance and reads full when there is no
        // margin.
        SetMeter(limit <= 0 ? 1 : Math.Min(1, _wobble / limit));
        // With no margin, the tower falls once the pull passes 0.55 even without wobble; when the
        // pull completes, the block moves to the top.
        if (_wobble > limit || _pull > .55f && limit <= 0) { Topple(side); return false; }
        if (_pull >= 1) FinishPull(side);
        return true;
    }

    protected override void HoldEnd(int side)
    {
        _holding = false;
        // Releasing only stops the hold; Advance then lets the wobble decay while the block stays
        // half pulled.
        if (_pulled != null) Say("Rustig aan: de toren komt tot rust. Houd vast om verder te trekken.", 1.6f);
    }

    private void FinishPull(int side)
    {
        var block = _pulled!;
        _pulled = null; _pull = 0; _holding = false;
        // The slot is emptied before TopComplete is checked, so pulling from a full top layer's
        // neighbour still opens a new layer only when the top is full.
        _layers[block.Layer][block.Slot] = null;
        if (TopComplete) _layers.Add(new Block?[3]);
        // Het blok komt in het eerste vrije vak van de bovenste laag.
        var top = _layers[TopLayer];
        for (int slot = 0; slot < 3; slot++)
            if (top[slot] == null)
            {
                block.Layer = TopLayer; block.Slot = slot;
                top[slot] = block;
                break;
            }
        // Bovenop krijgt het blok een nieuwe strakheid.
        block.Tight = (float)Rng.NextDouble();
        // Na het trekken zakt de wiebel een beetje.
        _wobble = Math.Max(0, _wobble - .1f);
        SetMeter(0);
        // Balance is checked again with the block in its new place; a tower without margin falls
        // and the puller loses.
        if (Margin() <= 0) { Topple(side); return; }

        Turn = 1 - side;
        // The turn passes with a 1 s delay before the computer picks.
        _computerDelay = 1; Touch();
    }

    private void Topple(int loser)
    {
        // A collapse already running is never restarted, so a later call cannot change the loser.
        if (_fallClock >= 0) return;
        _pulled = null; _computerPull = -1; SetMeter(0);
        _fallClock = 0; _fallLoser = loser;
        for (int layer = 0; layer < _layers.Count; layer++)
            for (int slot = 0; slot < 3; slot++)
            {
                var block = _layers[layer][slot];
                if (block == null) continue;
                // Elk blok vliegt een willekeurige kant op, hoger in de toren harder.
                var at = SlotOffset(layer, slot);
                float y = LayerY(layer) + TowerRound.BlockHeight * .5f;
                // Outward speed grows with height: 0.6 + 0.9 × y.
                float push = .6f + y * .9f;
                var side = new Vector2(Noise(1), Noise(1));
                // A near-zero random direction falls back to +x so Normalize gets a non-zero
                // vector.
                if (side.LengthSquared() < .01f) side = Vector2.UnitX;
                side = Vector2.Normalize(side);
                _falling.Add((new Vector3(at.X, y, at.Y), new Vector3(side.X * push, Noise(1.2f), side.Y * push), new Vector3(Noise(3), Noise(3), Noise(3)),
                    AlongZ(layer) ? MathF.PI / 2 : 0, 0, 0, block.Colour));
            }
        // The solo player losing gets the first text; every other case gets the second.
        Say(!SecondHuman && loser == 0 ? "Boem! De toren valt om." : "Boem! De toren is om!", 8);
        Touch();
    }

    private bool Aimed(Vector3 eye, Vector3 forward, out int layer, out int slot)
    {
        // Keeps the nearest block hit within distance 7 along the forward vector; layer stays -1
        // on a miss.
        layer = slot = -1; float best = 7f;
        for (int l = 0; l < _layers.Count; l++)
            for (int s = 0; s < 3; s++)
            {
                if (_layers[l][s] == null) continue;
                var at = SlotOffset(l, s);
                // Halve maten van het blok.
                var extent = AlongZ(l) ? new Vector3(BlockWidth / 2, BlockHeight / 2, BlockLength / 2) : new Vector3(BlockLength / 2, BlockHeight / 2, BlockWidth / 2);
                var center = new Vector3(at.X, LayerY(l) + TowerRound.BlockHeight / 2, at.Y);
                if (RayBox(eye, forward, center - extent, center + extent, out float t) && t < best) { best = t; layer = l; slot = s; }
            }
        return layer >= 0;
    }

    private static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
    {
        // Slab test: near starts at 0 so boxes behind the eye are ignored, and far is capped at
        // 100.
        float near = 0, far = 100; t = 0;
        for (int a = 0; a < 3; a++)
        {
            float origin = a == 0 ? o.X : a == 1 ? o.Y : o.Z, dir = a == 0 ? d.X : a == 1 ? d.Y : d.Z;
            float lo = a == 0 ? min.X : a == 1 ? min.Y : min.Z, hi = a == 0 ? max.X : a == 1 ? max.Y : max.Z;
            // A ray parallel to an axis hits only when its origin lies within that slab.
            if (MathF.Abs(dir) < 1e-5f) { if (origin < lo || origin > hi) return false; continue; }
            float t1 = (lo - origin) / dir, t2 = (hi - origin) / dir;
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = Math.Max(near, t1); far = Math.Min(far, t2);
            if (near > far) return false;
        }
        t = near; return true;
    }

    protected override void Advance(float dt)
    {
        _clock += dt;
        if (_fallClock >= 0)
        {
            _fallClock += dt;
            for (int i = 0; i < _falling.Count; i++)
            {
                var f = _falling[i];
                // Gravity is 9. At the floor height 0.1, blocks bounce with 0.6 of their
                // horizontal speed and -0.2 of their vertical speed, and lose half their spin.
                f.vel.Y -= 9 * dt; f.at += f.vel * dt;
                f.rx += f.spin.Y * dt; f.ry += f.spin.X * dt; f.rz += f.spin.Z * dt;
                if (f.at.Y < .1f) { f.at.Y = .1f; f.vel *= new Vector3(.6f, -.2f, .6f); f.spin *= .5f; }
                _falling[i] = f;
            }
            // After 2.2 s the result is set: side 0 toppling gives code 2, otherwise code 1.
            if (_fallClock > 2.2f && !Finished) Finish(_fallLoser == 0 ? 2 : 1);
            return;
        }
        // Loslaten laat alles weer bedaren.
        if (_pulled == null || !_holding) _wobble = Math.Max(0, _wobble - .28f * dt);
        if (!Idle && ShowAim && !Finished)
        {
            var eye = FeetLocal + Vector3.UnitY * 1.74f;
            // The highlight is updated only when no pull is under way, so it stays on the target
            // while pulling.
            if (_pulled == null)
            {
                if (Aimed(eye, AimForward, out int layer, out int slot)) { _aimLayer = layer; _aimSlot = slot; }
                else _aimLayer = _aimSlot = -1;
            }
        }
        if (!ComputerThinking || Finished) return;
        if (_computerPull >= 0)
        {
            _computerPull += dt / 1.1f;
            if (_computerPull >= 1)
            {
                _computerPull = -1;
                _computerTurns++;
                // De kans dat de computer de toren omgooit groeit per beurt, bij
                // weinig marge en bij een strak blok onder veel gewicht.
                float fall = .03f + _computerTurns * _riskPerTurn + .5f * Math.Max(0, .2f - Margin(_pulled)) + .1f * _pulled!.Tight * LoadOn(_pulled);
                // A failed computer pull counts as side 1 toppling, which makes the player the
                // winner.
                if (Margin(_pulled) <= 0 || Rng.NextDouble() < fall) Topple(1);
                else FinishPull(1);
            }
            return;
        }
        _computerDelay -= dt;
        if (_computerDelay > 0) return;
        // Kies het blok met de meeste marge, liefst een los blok, met wat toeval.
        Block? pick = null; float best = float.MinValue;
        for (int layer = 0; layer <= HighestPullable; layer++)
            for (int slot = 0; slot < 3; slot++)
            {
                var b = _layers[layer][slot];
                if (b == null) continue;
                // Margin counts double, tightness is a penalty and noise adds variety; the highest
                // value wins.
                float value = Margin(b) * 2 - b.Tight * .25f + Noise(.15f);
                if (value > best) { best = value; pick = b; }
            }
        // With no block left to pull, the computer gives up and the game ends with code 1.
        if (pick == null) { Finish(1); return; }
        _riskPerTurn = .022f;
        _pulled = pick; _computerPull = 0; Touch();
    }

    /// <summary>
    /// The solo player (side 0) gets the second-person verb form.
    /// </summary>
    public override string Score => $"{_layers.Count} lagen hoog · {SideName(Turn)} {(Turn == 0 && !SecondHuman ? "bent" : "is")} aan de beurt";
    public override string Hint(int side, bool touch)
    {
        if (Finished) return ResultText;
        if (_fallClock >= 0) return "De toren valt om…";
        if (side != Turn) return SecondHuman ? "Je medespeler trekt nu een blok." : "De computer zoekt een los blok…";
        string field = touch ? "de knop Trek" : "Spatie of de muisknop";
        return _pulled != null
            ? $"Houd {field} vast om verder te trekken. Laat los als de wiebelmeter hoog staat, dan komt de toren tot rust."
            : $"Kijk naar een blok, kom dichterbij en houd {field} vast om het eruit te trekken. Het blok gaat vanzelf bovenop. Wie de toren omgooit, verliest.";
    }
    public override string ActionLabel(int side) => "Trek";
    /// <summary>
    /// Winner 1 means side 1 toppled the tower and Winner 2 means side 0 did, matching the codes
    /// set in Advance.
    /// </summary>
    public override string ResultText => Winner switch
    {
        1 => SecondHuman ? "Speler 2 gooide de toren om: speler 1 wint!" : "De computer gooide de toren om. Jij wint!",
        2 => SecondHuman ? "Speler 1 gooide de toren om: speler 2 wint!" : "Jij gooide de toren om. Volgende keer rustiger trekken!",
        _ => ""
    };
    public override void Pieces(GardenPartList parts)
    {
        if (_fallClock >= 0)
        {
            foreach (var f in _falling)
                parts.Part("63864", f.colour, f.at.X, f.at.Y, f.at.Z, f.rx, f.ry, f.rz);
            return;
        }
        // De toren wiebelt mee met de meter, bovenin het meest.
        float shake = MathF.Sin(_clock * 17) * _wobble * .25f * .18f;
        for (int l = 0; l < _layers.Count; l++)
        {
            float y = LayerY(l);
            float along = shake * (y - BaseY);
            for (int s = 0; s < 3; s++)
            {
                var block = _layers[l][s];
                if (block == null) continue;
                var at = SlotOffset(l, s);
                bool alongZ = AlongZ(l);
                int colour = block.Colour;
                if (block == _pulled)
                {
                    // The pulled block slides out up to 1.7 units as pull progress goes from 0 to
                    // 1, using the computer's progress when it is pulling.
                    float rise = (_computerPull >= 0 ? _computerPull : _pull) * 1.7f;
                    // The player pulls the block out toward the side they stand on; the computer
                    // always pulls toward positive x or z.
                    var dir = alongZ ? new Vector2(0, FeetLocal.Z < 0 && _computerPull < 0 ? -1 : 1) : new Vector2(FeetLocal.X < 0 && _computerPull < 0 ? -1 : 1, 0);
                    at += dir * rise;
                    colour = 24;
                }
                else if (!Idle && l == _aimLayer && s == _aimSlot && ShowAim && _pulled == null)
                    colour = 1;
                parts.Part("63864", colour, at.X + along, y, at.Y, alongZ ? MathF.PI / 2 : 0, 0, 0);
            }
        }
    }
    public override void Spots(List<Vector3> spots)
    {
        if (_fallClock >= 0) return;
        // Only blocks in pullable layers become spots, at the centre of each block.
        for (int l = 0; l <= HighestPullable; l++)
            for (int s = 0; s < 3; s++)
                if (_layers[l][s] != null)
                {
                    var at = SlotOffset(l, s);
                    spots.Add(Venue.ToWorld(new Vector3(at.X, LayerY(l) + TowerRound.BlockHeight / 2, at.Y)));
                }
    }
    /// <summary>Los is een blok dat minder dan half strak zit.</summary>
    public bool IsLoose(int layer, int slot) => _layers[layer][slot] != null && _layers[layer][slot]!.Tight < .5f;
    public int LayerCount => _layers.Count;
    public float WobbleMeter => Power;
}
