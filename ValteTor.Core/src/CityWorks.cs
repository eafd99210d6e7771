/*
 * Keeps the player's bridges, rail lines and the trains that run on those lines, with bridges and
 * lines drawing ids from one shared counter. Adding, removing and clearing calls bump Revision,
 * but Advance moves trains without bumping it. Whenever a line or train is stored, the train's
 * position is clamped between LowLimit and HighLimit. The game then calls Advance each frame to
 * move the trains and TrainCars to read where their cars are. PlanTrack is a separate static
 * helper that turns a start point and a target into a list of piece kinds.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The bridges, rail lines and trains the player laid down, saved with the planet.
/// </summary>
public sealed class CityWorks
{
    public const int MostBridgeRows = 256;

    public const int MostArchRows = 128;

    public const int FewestBridgeRows = 8;

    public const int MostBridges = 64;
    public const int MostLinePieces = 512;
    public const int MostPieces = 2048;
    public const int MostLines = 64;
    public const int SegmentPieces = 8;

    /// <summary>
    /// Advance treats dt as seconds, so these are distance per second, distance per second squared,
    /// seconds of wait at each end, and distance kept clear at each end of the line.
    /// </summary>
    private const float TrainCruise = 4.5f;
    private const float TrainAccel = 0.9f;
    private const float TrainDwell = 6f;
    private const float TrainEndRoom = 1f;
    /// <summary>
    /// PlanTrack accepts a plan only when its end lands within this distance of the target.
    /// </summary>
    public const float MostMiss = 7f;

    private readonly List<CityBridge> _bridges = new List<CityBridge>();
    /// <summary>
    /// A sorted map makes Lines, LineNear and RailIn walk the lines in ascending id order.
    /// </summary>
    private readonly SortedDictionary<int, CityRailLine> _lines = new SortedDictionary<int, CityRailLine>();
    /// <summary>
    /// Keyed by line id. PutTrain may store a train whose line is absent, and Advance and TrainCars
    /// skip such a train.
    /// </summary>
    private readonly Dictionary<int, CityTrain> _trains = new Dictionary<int, CityTrain>();
    private readonly List<CityTrainCarPose> _poses = new List<CityTrainCarPose>();
    private int _nextId = 1;

    public IReadOnlyList<CityBridge> Bridges => _bridges;
    public IReadOnlyCollection<CityRailLine> Lines => _lines.Values;
    /// <summary>Line id → its running train.</summary>
    public IReadOnlyDictionary<int, CityTrain> Trains => _trains;
    public int NextId => _nextId;

    /// <summary>Bumped on every change.</summary>
    public int Revision { get; private set; }

    public int Pieces
    {
        get
        {
            int n = 0;
            foreach (CityRailLine line in _lines.Values) n += line.Count;
            return n;
        }
    }

    public int BridgeParts
    {
        get
        {
            int n = 0;
            foreach (CityBridge bridge in _bridges) n += bridge.PartCount;
            return n;
        }
    }

    /// <summary>
    /// Trains are not counted, because a train without a line is not shown.
    /// </summary>
    public bool Empty => _bridges.Count == 0 && _lines.Count == 0;

    /// <summary>Ids are shared by bridges and lines—one namespace.</summary>
    public int TakeId() => _nextId++;

    public void Add(CityBridge bridge)
    {
        _bridges.Add(bridge);
        _nextId = Math.Max(_nextId, bridge.Id + 1);
        Revision++;
    }

    /// <summary>
    /// Removes from the chunk's parts every part that overlaps the tunnel
    /// box of a tunnel bridge near the chunk.
    /// </summary>
    internal void CutOutTunnels(int chunkX, int chunkZ, List<BrickPartPlacement> parts)
    {
        foreach (CityBridge bridge in _bridges)
        {
            if (!bridge.IsTunnel) continue;
            var (min, max) = bridge.TunnelBox;
            // Chunk X covers world X from chunkX*16 to chunkX*16+16, and the test widens that by 2
            // on each side. With chunkX = 3 that gives 46 to 66; Z works the same way.
            if (max.X < chunkX * 16 - 2 || min.X > chunkX * 16 + 16 + 2
                || max.Z < chunkZ * 16 - 2 || min.Z > chunkZ * 16 + 16 + 2) continue;
            parts.RemoveAll(part =>
            {
                var (pmin, pmax) = part.Bounds;
                // The inequalities are strict, so a part that only shares a face with the tunnel
                // box is kept.
                return pmin.X < max.X && pmax.X > min.X
                    && pmin.Y < max.Y && pmax.Y > min.Y
                    && pmin.Z < max.Z && pmax.Z > min.Z;
            });
        }
    }

    public void Remove(CityBridge bridge)
    {
        // Matches by id rather than by reference, and drops every bridge with that id.
        _bridges.RemoveAll(b => b.Id == bridge.Id);
        Revision++;
    }

    public CityBridge? BridgeAt(float x, float z)
    {
        // Where bridges overlap, the earliest added one wins.
        foreach (CityBridge bridge in _bridges) if (bridge.Holds(x, z)) return bridge;
        return null;
    }

    public CityBridge? FindBridge(int id) => _bridges.Find(b => b.Id == id);

    public float? DeckAt(float x, float z)
    {
        foreach (CityBridge bridge in _bridges)
        {
            float? deck = bridge.DeckAt(x, z);
            if (deck != null) return deck;
        }
        return null;
    }

    public void Put(CityRailLine line)
    {
        // Replaces any line with the same id but keeps its train. FitTrain then pulls the train
        // back if the new line is shorter.
        _lines[line.Id] = line;
        _nextId = Math.Max(_nextId, line.Id + 1);
        FitTrain(line);
        Revision++;
    }

    public void RemoveLine(int id)
    {
        _lines.Remove(id);
        // The train goes with its line.
        _trains.Remove(id);
        Revision++;
    }

    public bool TryGetLine(int id, out CityRailLine line) => _lines.TryGetValue(id, out line!);

    public void PutTrain(int line, CityTrain? train)
    {
        if (train == null) _trains.Remove(line);
        else _trains[line] = train;
        // A train stored before its line stays unclamped until Put brings the line in.
        if (train != null && _lines.TryGetValue(line, out CityRailLine? l)) FitTrain(l);
        Revision++;
    }

    public CityRailLine? LineNear(float x, float z, float radius)
    {
        CityRailLine? best = null;
        float bestMiss = float.MaxValue;
        foreach (CityRailLine line in _lines.Values)
        {
            // The strict comparison keeps the lower-id line on ties and also rejects a NaN miss.
            if (!line.Near(x, z, radius, out float miss) || !(miss < bestMiss)) continue;
            best = line;
            bestMiss = miss;
        }
        return best;
    }

    public bool RailNear(float x, float z, float radius) => LineNear(x, z, radius) != null;

    /// <summary>
    /// True when an end or the middle of some laid piece falls inside a
    /// footprint, widened on every side by <paramref name="reach"/>.
    /// </summary>
    public bool RailIn(Vector3 min, Vector3 max, float reach = 2.0f)
    {
        foreach (CityRailLine line in _lines.Values)
        {
            var (lo, hi) = line.Box;
            // A cheap test on the line's box against the footprint comes first. The vector's Y
            // holds world Z.
            if (lo.X > max.X || hi.X < min.X || lo.Z > max.Z || hi.Z < min.Z) continue;
            foreach (CityRailPiece piece in line.Pieces)
            {
                // Only the two ends and the midpoint of each piece are tested.
                Vector2[] marks = [piece.A, (piece.A + piece.B) * 0.5f, piece.B];
                foreach (Vector2 m in marks)
                    if (m.X > min.X - reach && m.X < max.X + reach
                        && m.Y > min.Z - reach && m.Y < max.Z + reach) return true;
            }
        }
        return false;
    }

    public void Clear()
    {
        _bridges.Clear();
        _lines.Clear();
        _trains.Clear();
        _poses.Clear();
        _nextId = 1;
        Revision++;
    }

    /// <summary>
    /// Keeps the bridges, drops the track and the trains that ran on it.
    /// </summary>
    public void ForgetLines()
    {
        // _nextId is left as it is, so new lines cannot reuse a bridge's id.
        _lines.Clear();
        _trains.Clear();
        _poses.Clear();
        Revision++;
    }

    private void FitTrain(CityRailLine line)
    {
        if (!_trains.TryGetValue(line.Id, out CityTrain? train)) return;
        // The clamp keeps both ends of the train at least TrainEndRoom inside the line.
        train.At = Math.Clamp(train.At, LowLimit(train), HighLimit(line, train));
    }

    private static float LowLimit(CityTrain train)
    {
        // The last car's rear end is At minus Behind[^1] minus Reach[^1], and this keeps it at or
        // beyond TrainEndRoom. For example, Behind[^1] = 10 and Reach[^1] = 2 give a low of 13.
        float[] behind = train.Behind;
        return behind[^1] + train.Reach[^1] + TrainEndRoom;
    }

    /// <summary>
    /// This keeps At + Reach[0] at least TrainEndRoom short of the line's end, so a length of 40
    /// with Reach[0] = 2 gives 37. The Max makes high equal low on a short line, and Advance then
    /// leaves the train standing.
    /// </summary>
    private static float HighLimit(CityRailLine line, CityTrain train) =>
        MathF.Max(LowLimit(train), line.Length - train.Reach[0] - TrainEndRoom);

    /// <summary>
    /// True when the line is long enough for the train, with room left over
    /// at its ends.
    /// </summary>
    public static bool Fits(CityRailLine line, CityTrain train) =>
        line.Length >= train.Length + 2f + 8f;

    /// <summary>
    /// Where a train starts on a line: the lowest point it may stand at.
    /// </summary>
    public static float StartOf(CityRailLine line, CityTrain train) => LowLimit(train);

    /// <summary>
    /// Runs every train, accelerating toward its cruise and braking for the
    /// end of its line, where it waits and then turns back. The game calls
    /// this with its own seconds.
    /// </summary>
    public void Advance(float dt)
    {
        // A capped step of 0.1 s moves a train at most 0.45 units, even after a long frame.
        if (_trains.Count == 0 || !float.IsFinite(dt) || dt <= 0f) return;
        dt = MathF.Min(dt, 0.1f);
        foreach ((int id, CityTrain train) in _trains)
        {
            if (!_lines.TryGetValue(id, out CityRailLine? line)) continue;
            // If the wait runs out partway through this step, the train starts moving in the same
            // step.
            if (train.Wait > 0f)
            {
                train.Wait = MathF.Max(0f, train.Wait - dt);
                train.Speed = 0f;
                if (train.Wait > 0f) continue;
            }
            float low = LowLimit(train), high = HighLimit(line, train);
            if (high <= low) continue;
            // This is the distance left to the end the train is heading for.
            float to = train.Direction > 0 ? high - train.At : train.At - low;
            // At a speed of sqrt(2·a·d) the train can stop in the remaining distance d at the same
            // rate it accelerates. The extra 0.05 keeps it creeping up to the end. With 2 units
            // left this gives about 1.95 rather than 4.5.
            float cruise = MathF.Min(TrainCruise, MathF.Sqrt(2.0f * TrainAccel * MathF.Max(0f, to)) + 0.05f);
            // Speed rises by at most TrainAccel·dt per step but drops straight down to the braking
            // cap.
            train.Speed = MathF.Min(cruise, train.Speed + TrainAccel * dt);
            float move = train.Speed * dt;
            // A step that would reach or pass the end snaps the train to the limit, turns it
            // around and starts the dwell.
            if (move >= to)
            {
                train.At = train.Direction > 0 ? high : low;
                train.Direction = -train.Direction;
                train.Speed = 0f;
                train.Wait = TrainDwell;
            }
            else train.At += train.Direction * move;
        }
    }

    /// <summary>
    /// Where every running train's cars are now. The list is reused by the
    /// next call.
    /// </summary>
    public IReadOnlyList<CityTrainCarPose> TrainCars()
    {
        _poses.Clear();
        foreach ((int id, CityTrain train) in _trains)
        {
            if (!_lines.TryGetValue(id, out CityRailLine? line)) continue;
            for (int c = 0; c < train.Behind.Length; c++)
            {
                // This is the distance along the line of car c's centre.
                float through = train.At - train.Behind[c];
                float reach = train.Reach[c];
                // Sampling each car's two ends places it on their midpoint and aims it along the
                // chord, so on a curve the car sits between the rails it spans.
                Vector3 ahead = line.Sample(through + reach, out _);
                Vector3 astern = line.Sample(through - reach, out _);
                Vector3 at = (ahead + astern) * 0.5f;
                Vector3 forward = ahead - astern;
                // When the chord is nearly zero, the direction that Sample reports at the centre
                // is used instead.
                if (forward.LengthSquared() < 0.0001f) line.Sample(through, out forward);
                forward = Vector3.Normalize(forward);
                // Subtracting the forward part of world up leaves an up vector square to the car,
                // which tilts it with a sloped track.
                Vector3 up = Vector3.Normalize(Vector3.UnitY - forward * Vector3.Dot(Vector3.UnitY, forward));
                // Against flips a car that faces backward along the train.
                _poses.Add(new CityTrainCarPose(id, c, at + Vector3.UnitY * CityRailLine.CarBottom,
                    train.Against[c] ? -forward : forward, up));
            }
        }
        // The same list instance is refilled on the next call, so a caller that keeps poses must
        // copy them.
        return _poses;
    }

    /// <summary>
    /// Plans track from a point toward a target: some turns, a straight run,
    /// then at most one bend and a second run. With no heading every facing
    /// is tried. True when a plan was found that misses by no more than
    /// <see cref="MostMiss"/>.
    /// </summary>
    public static bool PlanTrack(Vector2 from, int heading, Vector2 target, List<byte> kinds,
        out int startHeading, out float error)
    {
        kinds.Clear();
        float missed = float.MaxValue, best = float.MaxValue;
        int chosen = heading;
        void Take(int h0, float miss, float length, byte turn, int turns,
            int first, byte bend, int second)
        {
            // Length costs 0.04 per unit, so a miss of 3 over 50 units scores 5. Plans shorter
            // than 1 unit are dropped, and on equal cost the earlier plan stays.
            float cost = miss + length * 0.04f;
            if (cost >= best || length < 1f) return;
            best = cost;
            missed = miss;
            chosen = h0;
            kinds.Clear();
            // Each turn is written as its turn kind, each straight as 0, and then the bend kind
            // followed by its straights.
            for (int k = 0; k < turns; k++) kinds.Add(turn);
            for (int k = 0; k < first; k++) kinds.Add(0);
            if (bend != 0)
            {
                kinds.Add(bend);
                for (int k = 0; k < second; k++) kinds.Add(0);
            }
        }
        void Consider(int h0, Vector2 start, int t, byte turn, int turns)
        {
            Vector2 along = CityRailLine.Direction(CityRailLine.Angle(t));
            Vector2 to = target - start;
            // This counts how many straights project nearest to the target along this heading,
            // never fewer than zero. A projection of 4.6 straight lengths gives 5.
            int straight = Math.Max(0, (int)MathF.Round(Vector2.Dot(to, along)
                / CityRailLine.StraightLength));
            float runs = turns * CityRailLine.CurveLength;
            Take(h0, Vector2.Distance(target, start + along * (straight * CityRailLine.StraightLength)),
                runs + straight * CityRailLine.StraightLength, turn, turns, straight,
                0, 0);
            foreach (byte bend in new byte[] { 1, 2 })
            {
                // Bend 1 steps the heading up by one and bend 2 steps it down, wrapped into 0 to
                // 15. For example, t = 15 with spin +1 gives 0.
                int spin = bend == 1 ? 1 : -1;
                int away = ((t + spin) % 16 + 16)
                    % 16;
                Vector2 awayFrom = CityRailLine.Direction(CityRailLine.Angle(away));
                // The bend curve is taken as a chord of CurveChord along the heading turned PI/16
                // radians toward the bend.
                Vector2 reach = CityRailLine.Direction(CityRailLine.Angle(t)
                    + spin * System.Math.PI / 16) * CityRailLine.CurveChord;
                Vector2 rest = to - reach;
                // Cramer's rule splits what is left into k1 runs along the old heading and k2
                // along the new one. Parallel headings have no solution.
                float cross = along.X * awayFrom.Y - along.Y * awayFrom.X;
                if (MathF.Abs(cross) < 0.0001f) continue;
                float k1 = (rest.X * awayFrom.Y - rest.Y * awayFrom.X) / cross;
                float k2 = (along.X * rest.Y - along.Y * rest.X) / cross;
                // Slightly negative runs, down to −4, are still let through and clamp to zero
                // straights.
                if (k1 < -4f || k2 < -4f) continue;
                int first = Math.Max(0, (int)MathF.Round(k1 / CityRailLine.StraightLength));
                int second = Math.Max(0, (int)MathF.Round(k2 / CityRailLine.StraightLength));
                Vector2 turned = start + along * (first * CityRailLine.StraightLength)
                    + reach + awayFrom * (second * CityRailLine.StraightLength);
                Take(h0, Vector2.Distance(target, turned),
                    runs + (first + second) * CityRailLine.StraightLength + CityRailLine.CurveLength,
                    turn, turns, first, bend, second);
            }
        }

        // With no heading given, each of the 16 facings is tried with no lead-in turns.
        if (heading < 0)
            for (int h0 = 0; h0 < 16; h0++) Consider(h0, from, h0, 0, 0);
        else
        {
            // This wraps any heading into 0 to 15, so −1 becomes 15 and 17 becomes 1.
            int h0 = ((heading % 16) + 16)
                % 16;
            Consider(h0, from, h0, 0, 0);
            foreach (byte turn in new byte[] { 1, 2 })
            {
                Vector2 start = from;
                int t = h0;
                // Up to 12 equal curves come before the straight run, and Next moves the start
                // point and heading past each one.
                for (int turns = 1; turns <= 12; turns++)
                {
                    CityRailLine.Next(start, t, turn, out start, out t);
                    Consider(h0, start, t, turn, turns);
                }
            }
        }
        startHeading = chosen;
        error = missed;
        // When the best miss exceeds MostMiss, kinds still holds that plan and error reports its
        // miss. When no plan was taken, error is float.MaxValue and startHeading is the unwrapped
        // heading.
        return kinds.Count > 0 && missed <= MostMiss;
    }
}
