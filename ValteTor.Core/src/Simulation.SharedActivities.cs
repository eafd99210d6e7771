/*
 * Runs cooperative LAN mini-game rounds in which the host owns all round state and clients only
 * keep local timers and hints. On the host, StartSharedActivity starts the matching single-player
 * mini-game under a start guard, then records a new round id, goal count, timer, per-object floor
 * and ceiling heights, and the first set of participants. Each tick, UpdateSharedActivity collects
 * valid participants, bumps the revision and pauses while fewer than two are present. Otherwise it
 * ticks the round timer and hands off to the Simon, treasure, hop or moving-object logic, which
 * ends the round through FinishSharedActivity. FinishSharedActivity clears visuals and grants the
 * reward at most once per round id; EndSharedActivity and ResetNetworkSharedActivitySession tear
 * the state down, and ClearSeatingState releases seat state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Releases any furniture a player sits in and discards every
    /// participant's sitting pose.
    /// </summary>
    public void ClearSeatingState(bool resetNetworkSession = false)
    {
        // Shared state is kept only by a host that is not also a client and is not resetting its
        // session; in that case peer replies and samples survive and the state sequence moves
        // forward instead of returning to zero.
        var preserveSharedActivity = LanHostActive && !LanClientActive && !resetNetworkSession;
        // Captured before any seat is released, so the preserved sequence below ends at least one
        // above the value held on entry.
        var previousStateSequence = _seatStateSequence;
        // On a client, each of the four local player slots that is seated is moved to its seat's
        // exit point, or to a spawn position when no exit is found, before the seat bookkeeping is
        // dropped.
        if (LanClientActive)
        {
            for (var id = 1; id <= 4; id++)
                if (TryLocalSeat(id, out var seat) && PlayerByIndex(id).Sitting)
                    PlayerByIndex(id).Position = TrySeatExit(seat, out var exit) ? exit : Gen.Spawn();
        }
        // Iterates a snapshot of the occupants, so changes to _seatOccupants during a release
        // cannot break the enumeration.
        foreach (var occupant in _seatOccupants.Values.ToArray())
            ReleaseSeat(
                occupant.State.Peer,
                occupant.State.Local,
                snapTo: true,
                out _);
        // All four player slots lose their seated pose, whether or not they held a seat.
        for (var id = 1; id <= 4; id++)
            PlayerByIndex(id).ClearSeatedPose();
        _seatOccupants.Clear();
        _receivedSeats.Clear();
        if (!preserveSharedActivity)
        {
            _seatReplies.Clear();
            _seatPeerSamples.Clear();
        }
        // Buffered local inputs and received replies are always wiped, even when the host
        // preserves its shared state.
        Array.Clear(_localSeatInputs);
        Array.Clear(_seatReceivedReplies);
        _seatReceivedSequence = _seatInputSequence = 0;
        // A preserving host keeps a sequence that only grows: with 7 on entry and still 7 after
        // the releases, the result is Math.Max(7, 8) = 8. In every other case the sequence
        // restarts at 0.
        _seatStateSequence = preserveSharedActivity ? Math.Max(_seatStateSequence, previousStateSequence + 1) : 0;
        _receivedSeating = false;
        RestingTime = 0f;
    }

    /// <summary>
    /// Authoritative identity of the cooperative activity, decided by the host.
    /// </summary>
    public NetMiniGameKind SharedActivityKind { get; private set; } = NetMiniGameKind.None;

    public int SharedActivityRoundId { get; private set; }
    public int SharedActivityProgress { get; private set; }
    public int SharedActivityTotal { get; private set; }
    public float SharedActivityTimer { get; private set; }
    public bool SharedActivityActive { get; private set; }
    public bool SharedActivityWon { get; private set; }
    public bool SharedActivityWaitingForPartner { get; private set; }
    /// <summary>
    /// Reads false while a start is in progress, even when SharedActivityKind still holds the
    /// previous round's kind.
    /// </summary>
    public bool SharedActivityControlled =>
        !_startingSharedActivity && SharedActivityKind != NetMiniGameKind.None;

    /// <summary>
    /// Local timer of the shared reward banner. The reward itself is granted
    /// at most once per round.
    /// </summary>
    public float SharedActivityResultTimer { get; private set; }
    /// <summary>
    /// The banner stays visible while this timer is positive; RewardSharedActivity sets it to 7
    /// seconds.
    /// </summary>
    public bool SharedActivityResultVisible => SharedActivityResultTimer > 0f;
    public string SharedActivityResultText => "Samen gehaald! +5 sterren voor het team";
    public string SharedActivityResultInstruction =>
        "Iedereen hielp hetzelfde doel · F1: kies een nieuwe ronde";
    public int SharedSimonFlashSerial { get; private set; }
    public float SharedSimonFlashTimer { get; private set; }
    public int SharedSimonInputIndex => _simonInputIdx;
    public IReadOnlyCollection<int> SharedActivityParticipatingPeers => _sharedActivityPeers;

    /// <summary>
    /// Treasure counts as shared even though it has no size; its goal is a single find.
    /// </summary>
    internal static bool IsSharedActivityKind(NetMiniGameKind kind) =>
        kind is NetMiniGameKind.Sprint or NetMiniGameKind.Leaf or NetMiniGameKind.Balloon
            or NetMiniGameKind.Hop or NetMiniGameKind.Firefly or NetMiniGameKind.Treasure
            or NetMiniGameKind.Simon;

    /// <summary>
    /// Refuses a nested start made while another start is running, and refuses any start outside a
    /// LAN role. It returns true even when StartSharedActivity ends without beginning a round.
    /// </summary>
    private bool TryStartSharedActivity(NetMiniGameKind kind, int count = 0)
    {
        if (_startingSharedActivity || (!LanHostActive && !LanClientActive))
            return false;
        StartSharedActivity(kind, count);
        return true;
    }

    public void StartSharedActivity(NetMiniGameKind kind, int count = 0)
    {
        if (!IsSharedActivityKind(kind)) return;
        // A client only forwards the request to the host and leaves its own round state untouched.
        if (LanClientActive)
        {
            RequestNetworkMiniGame(kind);
            return;
        }
        if (!LanHostActive) return;

        // A positive caller count is kept. Otherwise the kind's own size generator decides, and
        // Treasure falls through to 1.
        count = count > 0 ? count : kind switch
        {
            NetMiniGameKind.Sprint => NextSprintSize(),
            NetMiniGameKind.Leaf => NextLeafSize(),
            NetMiniGameKind.Balloon => NextBalloonSize(),
            NetMiniGameKind.Hop => NextHopSize(),
            NetMiniGameKind.Firefly => NextFireflySize(),
            NetMiniGameKind.Simon => NextSimonSize(),
            _ => 1
        };
        // Simon is clamped to 2–16 steps and every other kind to 1–32 objects, so a sprint request
        // of 40 becomes 32 and a Simon request of 1 becomes 2.
        count = Math.Clamp(count, kind == NetMiniGameKind.Simon ? 2 : 1, kind == NetMiniGameKind.Simon ? 16 : 32);
        // The guard is held while the underlying mini-game starts, and the finally block lowers it
        // even if that start throws.
        _startingSharedActivity = true;
        try
        {
            switch (kind)
            {
                case NetMiniGameKind.Sprint:
                    StartStarSprint(count);
                    break;
                case NetMiniGameKind.Leaf:
                    StartLeafCatch(count);
                    break;
                case NetMiniGameKind.Balloon:
                    StartBalloonPop(count);
                    break;
                case NetMiniGameKind.Hop:
                    StartHopPath(count);
                    break;
                case NetMiniGameKind.Firefly:
                    StartFireflyHunt(count);
                    break;
                case NetMiniGameKind.Treasure:
                    StartTreasureHunt();
                    break;
                case NetMiniGameKind.Simon:
                    PlaceSharedSimon(count);
                    break;
            }
        }
        finally { _startingSharedActivity = false; }

        // Success is read from the mini-game's own active flag, because placement can be refused.
        // PlaceSharedSimon, for example, returns early without setting SimonActive.
        var started = kind switch
        {
            NetMiniGameKind.Sprint => SprintActive,
            NetMiniGameKind.Leaf => LeafActive,
            NetMiniGameKind.Balloon => BalloonPopActive,
            NetMiniGameKind.Hop => HopPathActive,
            NetMiniGameKind.Firefly => FireflyHuntActive,
            NetMiniGameKind.Treasure => TreasureHuntActive,
            NetMiniGameKind.Simon => SimonActive,
            _ => false
        };
        // A refused start leaves all shared round state exactly as it was.
        if (!started) return;

        // The id wraps from int.MaxValue back to 1, never to 0. Zero is the value reset stores in
        // _sharedActivityRewardedRound, so a fresh round never looks as if it was already
        // rewarded.
        SharedActivityRoundId = SharedActivityRoundId == int.MaxValue
            ? 1 : SharedActivityRoundId + 1;
        _sharedActivityRevision = 1;
        SharedActivityKind = kind;
        SharedActivityActive = true;
        SharedActivityWon = false;
        SharedActivityProgress = 0;
        SharedActivityTotal = kind == NetMiniGameKind.Treasure ? 1 : count;
        // Only Sprint, Simon and Treasure are timed; the other kinds keep 0 and are never counted
        // down.
        SharedActivityTimer = kind switch
        {
            NetMiniGameKind.Sprint => 120f,
            NetMiniGameKind.Simon => 120f,
            NetMiniGameKind.Treasure => 240f,
            _ => 0f
        };
        SharedActivityResultTimer = 0f;
        SharedActivityWaitingForPartner = false;
        // The starting player's position is the centre of the ±6 box that keeps fireflies in
        // bounds.
        _sharedActivityCenter = Player.Position;
        _sharedActivityFloors.Clear();
        _sharedActivityCeilings.Clear();
        // Floors and ceilings are kept index-aligned with the kind's position list; Simon and
        // Treasure map to an empty list, so nothing is added for them.
        foreach (var position in SharedActivityPositions())
        {
            // The surface is searched in the object's column starting from the player's height,
            // and falls back to the player's height when no surface is found.
            var floor = TryMiniGameSurfaceAt(
                (int)MathF.Floor(position.X),
                (int)MathF.Floor(position.Z),
                Player.Position.Y,
                out var surface)
                ? surface
                : Player.Position.Y;
            _sharedActivityFloors.Add(floor);
            // The ceiling is searched between 0.4 and 13 units above that floor.
            _sharedActivityCeilings.Add(MiniGameCeilingAt(position.X, position.Z, floor + 0.4f, floor + 13f));
        }
        _sharedActivityPeers.Clear();
        _sharedSimonPreviousPad.Clear();
        _sharedTreasurePreviousDistance.Clear();
        _sharedTreasureDirections.Clear();
        _sharedTreasureBands.Clear();
        _sharedTreasureHintClock = 0f;
        _sharedSimonCooldown = 0f;
        SharedSimonFlashPad = -1;
        SharedSimonFlashSerial = 0;
        SharedSimonFlashTimer = 0f;
        // Participants are gathered right away, so the peers present at the start are remembered
        // even before the first update.
        GatherSharedActivityPeople();
        RememberSharedActivityPeers();
        LastCraft = "Samen gestart! " + SharedActivityInstructionForLocal(1);
        // Treasure skips ChooseAdventure and instead drops a waypoint that was following the
        // mini-game target.
        if (kind != NetMiniGameKind.Treasure)
            ChooseAdventure(2);
        else if (WaypointFollowMiniGameTarget)
        {
            Waypoint = null;
            WaypointFollowMiniGameTarget = false;
        }
    }

    /// <summary>
    /// Ends any running mini-game first, then needs three walkable pads laid out along the camera's
    /// facing direction; if they cannot be placed, it refuses and leaves SimonActive false.
    /// </summary>
    private void PlaceSharedSimon(int count)
    {
        EndActiveMiniGames();
        var pads = new List<System.Numerics.Vector3>();
        var forward = new System.Numerics.Vector3(MathF.Sin(Camera.Yaw), 0f, MathF.Cos(Camera.Yaw));
        if (!TryWalkableSimonPads(forward, pads))
        {
            RefuseMiniGamePlacement();
            return;
        }
        for (var p = 0; p < 3; p++) _simonPad[p] = pads[p];
        SimonSeq.Clear();
        var previous = -1;
        for (var i = 0; i < count; i++)
        {
            // Rnd() is scaled by 3 and truncated, and the modulo keeps a draw of exactly 1.0 from
            // producing pad 3. A repeat of the previous pad is shifted to the next one, so with
            // previous 2 a draw of 2 becomes 0 and no pad appears twice in a row.
            var next = (int)(Rnd() * 3f) % 3;
            if (next == previous) next = (next + 1) % 3;
            SimonSeq.Add(next);
            previous = next;
        }
        SimonActive = true;
        SimonInInput = false;
        _simonInputIdx = _simonPlayIdx = 0;
        // A 0.7 second pause comes before the first flash of the playback.
        _simonTimer = 0.7f;
        _simonOverall = 120f;
        FanfareEvents++;
    }
    /// <summary>
    /// Returns the mini-game's own list rather than a copy, so moves and removals in
    /// UpdateSharedActivity change the displayed objects directly.
    /// </summary>
    private List<System.Numerics.Vector3> SharedActivityPositions() => SharedActivityKind switch
    {
        NetMiniGameKind.Sprint => SprintStars,
        NetMiniGameKind.Leaf => FallingLeaves,
        NetMiniGameKind.Balloon => PopBalloons,
        NetMiniGameKind.Hop => HopPads,
        NetMiniGameKind.Firefly => Fireflies,
        _ => _sharedEmptyPositions
    };

    /// <summary>
    /// Sprint, Hop and every other kind without velocities get the empty list, so their objects
    /// never move.
    /// </summary>
    private List<System.Numerics.Vector3> SharedActivityVelocities() => SharedActivityKind switch
    {
        NetMiniGameKind.Leaf => _leafVel,
        NetMiniGameKind.Balloon => _balloonVel,
        NetMiniGameKind.Firefly => _fireflyVel,
        _ => _sharedEmptyPositions
    };

    /// <summary>
    /// Deduplicates by Id and skips anyone whose position is invalid or whose truncated block
    /// coordinates fall outside the world.
    /// </summary>
    private void GatherSharedActivityPeople()
    {
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        _sharedActivityPeople.Clear();
        var seen = new HashSet<int>();
        foreach (var person in _miniGameParticipantScratch)
        {
            if (!seen.Add(person.Id)) continue;
            if (!NetSharedActivityState.ValidPosition(person.Pos) ||
                !World.InBounds((int)person.Pos.X, (int)person.Pos.Y, (int)person.Pos.Z))
                continue;
            _sharedActivityPeople.Add(person);
        }
    }

    /// <summary>
    /// Ids below 1008 map to peer 1. From 1008 up, each block of four ids maps to one peer:
    /// 1008–1011 give 2, and 1012 gives 3.
    /// </summary>
    private static int SharedActivityPeer(int id)
    {
        if (id < 1008) return 1;
        return (id - 1000) / 4;
    }

    /// <summary>
    /// Peers are only added during a round, so someone who left mid-round stays listed until the
    /// set is cleared at the next start or at EndSharedActivity.
    /// </summary>
    private void RememberSharedActivityPeers()
    {
        foreach (var person in _sharedActivityPeople)
            _sharedActivityPeers.Add(SharedActivityPeer(person.Player));
    }
    private void UpdateSharedActivity(float dt)
    {
        // Clients only tick local timers and hints; the host runs the round.
        if (!float.IsFinite(dt) || dt <= 0f) return;
        // The banner and flash timers tick in every role, clamped at zero.
        SharedActivityResultTimer = MathF.Max(0f, SharedActivityResultTimer - dt);
        SharedSimonFlashTimer = MathF.Max(0f, SharedSimonFlashTimer - dt);
        if (SharedActivityActive && LanClientActive &&
            SharedActivityKind == NetMiniGameKind.Treasure)
            UpdateSharedTreasureLocalHints(dt);
        // Past this point only a host with an active round does any work.
        if (!SharedActivityActive || LanClientActive) return;

        GatherSharedActivityPeople();
        RememberSharedActivityPeers();
        // The revision saturates at int.MaxValue rather than wrapping.
        _sharedActivityRevision = _sharedActivityRevision == int.MaxValue
            ? int.MaxValue : _sharedActivityRevision + 1;

        // With fewer than two valid participants the round is paused, including its timer, so time
        // runs out only while players are together.
        SharedActivityWaitingForPartner = _sharedActivityPeople.Count < 2;
        if (SharedActivityWaitingForPartner)
        {
            // Clearing edges prevents a stale foot from hitting immediately
            // when the second player returns to a shared pad.
            _sharedSimonPreviousPad.Clear();
            return;
        }

        // A timed round that reaches zero ends as a loss before any progress is checked for that
        // tick.
        if (SharedActivityKind is NetMiniGameKind.Sprint or NetMiniGameKind.Simon
            or NetMiniGameKind.Treasure)
        {
            SharedActivityTimer = MathF.Max(0f, SharedActivityTimer - dt);
            if (SharedActivityTimer <= 0f)
            {
                FinishSharedActivity(false);
                return;
            }
        }
        if (SharedActivityKind == NetMiniGameKind.Simon)
        {
            UpdateSharedSimon(dt);
            return;
        }
        if (SharedActivityKind == NetMiniGameKind.Treasure)
        {
            UpdateSharedTreasure(dt);
            return;
        }

        var positions = SharedActivityPositions();
        var velocities = SharedActivityVelocities();
        // Hop pads must be reached in order, and at most one pad advances per tick; the touch test
        // uses a tight 1.1 horizontal and 0.8 vertical reach.
        if (SharedActivityKind == NetMiniGameKind.Hop)
        {
            // Hop pads remain ordered; any one player can advance the shared trail.
            if (SharedActivityProgress < positions.Count &&
                SharedActivityTouch(positions[SharedActivityProgress], 1.1f, 0.8f))
            {
                SharedActivityProgress++;
                HopIndex = SharedActivityProgress;
                SharedActivityBlip(positions[SharedActivityProgress - 1]);
            }
            if (SharedActivityProgress >= SharedActivityTotal)
                FinishSharedActivity(true);
            return;
        }

        // Iterates backwards so RemoveAt never shifts an entry that has not been visited yet.
        for (var i = positions.Count - 1; i >= 0; i--)
        {
            var position = positions[i];
            // Only objects that have a velocity entry move.
            if (i < velocities.Count)
            {
                position += velocities[i] * dt;
                // Moved objects are kept at least half a block inside the world edges.
                position.X = Math.Clamp(position.X, 0.5f, World.SizeX - 0.5f);
                position.Z = Math.Clamp(position.Z, 0.5f, World.SizeZ - 0.5f);
                // The new surface is searched from the object's stored floor; if none is found,
                // the old floor and ceiling remain.
                if (TryMiniGameSurfaceAt((int)position.X, (int)position.Z, _sharedActivityFloors[i], out var movedFloor))
                {
                    _sharedActivityFloors[i] = movedFloor;
                    _sharedActivityCeilings[i] = MiniGameCeilingAt(position.X, position.Z, movedFloor + 0.4f, movedFloor + 13f);
                    // Mirrors the new height into the leaf or balloon game's own lists, which are
                    // kept index-aligned with the positions.
                    if (SharedActivityKind == NetMiniGameKind.Leaf) _leafFloor[i] = movedFloor;
                    if (SharedActivityKind == NetMiniGameKind.Balloon) _balloonCeilings[i] = _sharedActivityCeilings[i];
                }
                // Fireflies bounce off the ±6 box around the centre and between 0.4 above the
                // floor and the lower of the ceiling and floor + 3.8; with a floor at 10 they stay
                // between 10.4 and at most 13.8.
                if (SharedActivityKind == NetMiniGameKind.Firefly)
                {
                    var velocity = velocities[i];
                    var floor = _sharedActivityFloors[i] + 0.4f;
                    var ceiling = MathF.Min(
                        _sharedActivityCeilings[i],
                        floor + 3.4f);
                    if (position.X < _sharedActivityCenter.X - 6f || position.X > _sharedActivityCenter.X + 6f) velocity.X = -velocity.X;
                    if (position.Z < _sharedActivityCenter.Z - 6f || position.Z > _sharedActivityCenter.Z + 6f) velocity.Z = -velocity.Z;
                    position.X = Math.Clamp(position.X, _sharedActivityCenter.X - 6f, _sharedActivityCenter.X + 6f);
                    position.Z = Math.Clamp(position.Z, _sharedActivityCenter.Z - 6f, _sharedActivityCenter.Z + 6f);
                    if (position.Y < floor) { position.Y = floor; velocity.Y = MathF.Abs(velocity.Y); }
                    if (position.Y > ceiling) { position.Y = ceiling; velocity.Y = -MathF.Abs(velocity.Y); }
                    velocities[i] = velocity;
                }
                positions[i] = position;
            }
            // Collection uses a 2.5 horizontal radius and a 2.6 vertical reach.
            var touched = SharedActivityTouch(position, 2.5f, 2.6f);
            // A leaf that lands or a balloon that reaches its ceiling is removed without counting,
            // which is why those kinds finish on a partial goal.
            var reachedBoundary =
                (SharedActivityKind == NetMiniGameKind.Leaf && position.Y <= _sharedActivityFloors[i]) ||
                (SharedActivityKind == NetMiniGameKind.Balloon && position.Y >= _sharedActivityCeilings[i]);
            if (!touched && !reachedBoundary) continue;
            if (touched)
            {
                SharedActivityProgress++;
                SharedActivityBlip(position);
            }
            positions.RemoveAt(i);
            if (i < velocities.Count) velocities.RemoveAt(i);
            _sharedActivityFloors.RemoveAt(i);
            _sharedActivityCeilings.RemoveAt(i);
            if (SharedActivityKind == NetMiniGameKind.Leaf && i < _leafFloor.Count)
                _leafFloor.RemoveAt(i);
            if (SharedActivityKind == NetMiniGameKind.Balloon && i < _balloonCeilings.Count)
                _balloonCeilings.RemoveAt(i);
        }
        // Copies shared progress and timers into the underlying game's own counters.
        SynchronizeSharedActivityCounters();
        // When every object is gone, Leaf and Balloon win with half the total rounded up (4 of 7),
        // and the other kinds need all of it.
        if (positions.Count == 0)
            FinishSharedActivity(SharedActivityKind is NetMiniGameKind.Leaf or NetMiniGameKind.Balloon
                ? SharedActivityProgress >= (SharedActivityTotal + 1) / 2
                : SharedActivityProgress >= SharedActivityTotal);
    }

    /// <summary>
    /// A single participant is enough. The vertical gap and horizontal distance must both be
    /// strictly inside their limits, and the contact must be visible.
    /// </summary>
    private bool SharedActivityTouch(System.Numerics.Vector3 point, float radius, float vertical)
    {
        foreach (var person in _sharedActivityPeople)
        {
            if (MathF.Abs(person.Position.Y - point.Y) >= vertical) continue;
            var horizontal = new System.Numerics.Vector2(
                person.Position.X - point.X, person.Position.Z - point.Z);
            if (horizontal.LengthSquared() < radius * radius &&
                MiniGameContactVisible(person.Position, point)) return true;
        }
        return false;
    }

    /// <summary>
    /// The pitch rises 40 Hz per progress step and repeats every 8 steps, so progress 3 gives
    /// 643.25 Hz; six star particles burst upward around the point.
    /// </summary>
    private void SharedActivityBlip(System.Numerics.Vector3 point)
    {
        LastNoteHz = 523.25f + (SharedActivityProgress % 8) * 40;
        NoteHits++;
        for (var p = 0; p < 6; p++)
        {
            var angle = Rnd() * MathF.PI * 2f;
            Spawn(point + System.Numerics.Vector3.UnitY * 0.2f,
                new System.Numerics.Vector3(MathF.Cos(angle), 1.2f, MathF.Sin(angle)),
                0.6f, 0.12f, Tile.Star);
        }
    }

    /// <summary>
    /// Each participant is matched to the first pad, in index order, within a 0.9 horizontal radius
    /// (0.81 squared) and a 2.6 vertical reach, or to -1 when on no pad.
    /// </summary>
    private void UpdateSharedSimon(float dt)
    {
        _sharedSimonCooldown = MathF.Max(0f, _sharedSimonCooldown - dt);
        var current = new Dictionary<int, int>();
        foreach (var person in _sharedActivityPeople)
        {
            var hit = -1;
            for (var p = 0; p < 3; p++)
            {
                if (MathF.Abs(person.Position.Y - _simonPad[p].Y) >= 2.6f) continue;
                var horizontal = new System.Numerics.Vector2(
                    person.Position.X - _simonPad[p].X, person.Position.Z - _simonPad[p].Z);
                if (horizontal.LengthSquared() < 0.81f) { hit = p; break; }
            }
            current[person.Player] = hit;
        }

        // In playback, one step flashes every 0.65 seconds; after the last step, input begins
        // behind a 0.3 second cooldown.
        if (!SimonInInput)
        {
            _simonTimer -= dt;
            if (_simonTimer <= 0f)
            {
                if (_simonPlayIdx < SimonSeq.Count)
                {
                    FlashSharedSimon(SimonSeq[_simonPlayIdx++]);
                    _simonTimer = 0.65f;
                }
                else { SimonInInput = true; _simonInputIdx = 0; _sharedSimonCooldown = 0.3f; }
            }
        }
        else if (_sharedSimonCooldown <= 0f)
        {
            // Participants are checked in player order, and a break after any pad entry means at
            // most one step is judged per tick.
            foreach (var person in _sharedActivityPeople.OrderBy(person => person.Player))
            {
                var pad = current[person.Player];
                // A pad only counts when it is newly entered, so standing on it, or still being on
                // it from the last tick, does nothing.
                if (pad < 0 || _sharedSimonPreviousPad.GetValueOrDefault(person.Player, -1) == pad) continue;
                FlashSharedSimon(pad);
                _sharedSimonCooldown = 0.3f;
                // A correct pad advances progress and the full sequence wins. A wrong pad restarts
                // playback from the first step after a 0.9 second pause and resets progress to 0.
                if (pad == SimonSeq[_simonInputIdx])
                {
                    _simonInputIdx++;
                    SharedActivityProgress = _simonInputIdx;
                    if (_simonInputIdx == SimonSeq.Count) FinishSharedActivity(true);
                    break;
                }

                SimonInInput = false;
                _simonPlayIdx = _simonInputIdx = 0;
                SharedActivityProgress = 0;
                _simonTimer = 0.9f;
                LastCraft = "Oeps! Luister samen opnieuw en stap daarna het deuntje na.";
                break;
            }
        }

        // The pad record is refreshed every tick, including during playback and cooldown, so
        // someone already standing on a pad when input opens must step off and back on.
        _sharedSimonPreviousPad.Clear();
        foreach (var entry in current) _sharedSimonPreviousPad[entry.Key] = entry.Value;
    }

    private void FlashSharedSimon(int pad)
    {
        SimonFlash(pad, false);
    }

    /// <summary>
    /// Bands are refreshed every tick, but direction hints only every 0.6 seconds, each compared
    /// with the distance at that player's previous hint.
    /// </summary>
    private void UpdateSharedTreasure(float dt)
    {
        _sharedTreasureHintClock -= dt;
        var emitHints = _sharedTreasureHintClock <= 0f;
        if (emitHints) _sharedTreasureHintClock = 0.6f;
        foreach (var person in _sharedActivityPeople)
        {
            var distance = Vector3.Distance(person.Position, TreasureHuntPos);
            _sharedTreasureBands[person.Player] = SharedTreasureBand(distance);
            if (emitHints)
            {
                // A first sample defaults to the current distance, so it always yields the steady
                // hint; a change of more than 0.15 toward or away is needed to say warmer or
                // colder.
                var previous = _sharedTreasurePreviousDistance.GetValueOrDefault(person.Player, distance);
                _sharedTreasureDirections[person.Player] = previous - distance > 0.15f
                    ? "Warmer!"
                    : (distance - previous > 0.15f ? "Kouder…" : "Zoek rustig rond");
                _sharedTreasurePreviousDistance[person.Player] = distance;
            }
            // Any participant within 2.5 with a visible contact wins at once; later participants
            // are not checked.
            if (distance < 2.5f &&
                MiniGameContactVisible(person.Position, TreasureHuntPos))
            {
                SharedActivityProgress = 1;
                FinishSharedActivity(true);
                return;
            }
        }

        TreasureHuntProximity = SharedTreasureBand(
            Vector3.Distance(Player.Position, TreasureHuntPos));
        _treasureSparkleCd -= dt;
        // Sparkles appear every 0.35 seconds while any participant is within 14 units of the
        // treasure (196 is 14 squared).
        if (_treasureSparkleCd <= 0f && _sharedActivityPeople.Any(person =>
            Vector3.DistanceSquared(person.Position, TreasureHuntPos) < 196f))
        {
            _treasureSparkleCd = 0.35f;
            Spawn(TreasureHuntPos + Vector3.UnitY * 0.4f,
                Vector3.UnitY, 0.8f, 0.1f, Tile.Gold);
        }
    }

    /// <summary>
    /// Thresholds step down at 24, 15, 8 and 4; a distance of 10, for example, falls in the third
    /// band.
    /// </summary>
    private static string SharedTreasureBand(float distance) => distance > 24f
        ? "ijskoud"
        : (distance > 15f ? "koud" : (distance > 8f ? "lauw" : (distance > 4f ? "warm" : "heet! Zoek de glinstering")));

    /// <summary>
    /// Clients never run the authoritative find test. They only turn each
    /// local player's position into a client-local hot/cold hint.
    /// </summary>
    private void UpdateSharedTreasureLocalHints(float dt)
    {
        // Shares the hint clock with the host path and keys hints by each local player's network
        // id, for 1 to 4 local players.
        _sharedTreasureHintClock -= dt;
        if (_sharedTreasureHintClock > 0f) return;
        _sharedTreasureHintClock = 0.6f;
        for (var id = 1; id <= Math.Clamp(LocalPlayers, 1, 4); id++)
        {
            var network = MiniGameLocalId(id);
            var distance = Vector3.Distance(PlayerByIndex(id).Position, TreasureHuntPos);
            var previous = _sharedTreasurePreviousDistance
                .GetValueOrDefault(network, distance);
            _sharedTreasureDirections[network] = previous - distance > 0.15f
                ? "Warmer!" : (distance - previous > 0.15f
                    ? "Kouder…" : "Zoek rustig rond");
            _sharedTreasurePreviousDistance[network] = distance;
        }
        TreasureHuntProximity = SharedTreasureBand(
            Vector3.Distance(Player.Position, TreasureHuntPos));
    }

    /// <summary>
    /// Shared values overwrite the underlying game's counters, including Simon's input index, so
    /// the shared round stays the single source of progress.
    /// </summary>
    private void SynchronizeSharedActivityCounters()
    {
        switch (SharedActivityKind)
        {
            case NetMiniGameKind.Sprint:
                SprintStarsCollected = SharedActivityProgress;
                _sprintDespawn = SharedActivityTimer;
                break;
            case NetMiniGameKind.Leaf:
                LeafCaught = SharedActivityProgress;
                LeafTotal = SharedActivityTotal;
                break;
            case NetMiniGameKind.Balloon:
                BalloonsPopped = SharedActivityProgress;
                BalloonPopTotal = SharedActivityTotal;
                break;
            case NetMiniGameKind.Hop:
                HopIndex = SharedActivityProgress;
                HopTotal = SharedActivityTotal;
                break;
            case NetMiniGameKind.Firefly:
                FirefliesCaught = SharedActivityProgress;
                FireflyTotal = SharedActivityTotal;
                break;
            case NetMiniGameKind.Treasure:
                _treasureTimeout = SharedActivityTimer;
                break;
            case NetMiniGameKind.Simon:
                _simonOverall = SharedActivityTimer;
                _simonInputIdx = SharedActivityProgress;
                break;
        }
    }

    /// <summary>
    /// Clears all visuals before rewarding, then stores the final LastCraft text, either the reward
    /// message or the retry message, as the game's result.
    /// </summary>
    private void FinishSharedActivity(bool won)
    {
        SharedActivityActive = false;
        SharedActivityWon = won;
        SharedActivityWaitingForPartner = false;
        ClearSharedActivityVisuals();
        if (won)
            RewardSharedActivity();
        else
        {
            LastCraft = "Deze gezamenlijke ronde is afgelopen. F1: probeer samen opnieuw.";
            ShowPlayAgainHint();
        }
        RememberLegacyMiniGameResult(SharedActivityGameId(SharedActivityKind), LastCraft);
    }

    /// <summary>
    /// Gives an empty id for None or for any kind that is not shared.
    /// </summary>
    private static string SharedActivityGameId(NetMiniGameKind kind) => kind switch
    {
        NetMiniGameKind.Sprint => "sprint",
        NetMiniGameKind.Leaf => "leaf",
        NetMiniGameKind.Balloon => "balloon",
        NetMiniGameKind.Hop => "hop",
        NetMiniGameKind.Firefly => "firefly",
        NetMiniGameKind.Treasure => "treasure",
        NetMiniGameKind.Simon => "simon",
        _ => ""
    };

    private void RewardSharedActivity()
    {
        // A second finish in the same round grants nothing, even if it is a win.
        if (_sharedActivityRewardedRound == SharedActivityRoundId) return;
        _sharedActivityRewardedRound = SharedActivityRoundId;
        SharedActivityResultTimer = 7f;
        // Only the finished kind's completion count and best score change, and Treasure and Simon
        // record no best.
        switch (SharedActivityKind)
        {
            case NetMiniGameKind.Sprint:
                SprintCompletions++;
                SprintBest = Math.Max(SprintBest, SharedActivityProgress);
                break;
            case NetMiniGameKind.Leaf:
                LeafCompletions++;
                LeafBest = Math.Max(LeafBest, SharedActivityProgress);
                break;
            case NetMiniGameKind.Balloon:
                BalloonPopCompletions++;
                BalloonPopBest = Math.Max(BalloonPopBest, SharedActivityProgress);
                break;
            case NetMiniGameKind.Hop:
                HopCompletions++;
                HopBest = Math.Max(HopBest, SharedActivityProgress);
                break;
            case NetMiniGameKind.Firefly:
                FireflyCompletions++;
                FireflyBest = Math.Max(FireflyBest, SharedActivityProgress);
                break;
            case NetMiniGameKind.Treasure:
                TreasureHuntFinds++;
                break;
            case NetMiniGameKind.Simon:
                SimonRoundsWon++;
                break;
        }
        Stars += 5;
        GameWinBurst(youWon: true);
        LastCraft = SharedActivityResultText;
    }

    /// <summary>
    /// Clears every kind's lists, not just the current one's.
    /// </summary>
    private void ClearSharedActivityVisuals()
    {
        SprintStars.Clear();
        FallingLeaves.Clear(); _leafVel.Clear(); _leafFloor.Clear();
        PopBalloons.Clear(); _balloonVel.Clear(); _balloonCeilings.Clear();
        HopPads.Clear();
        Fireflies.Clear(); _fireflyVel.Clear();
        TreasureHuntActive = false; SimonActive = SimonInInput = false;
        TreasureHuntProximity = "";
        SharedSimonFlashPad = -1;
        SharedSimonFlashTimer = 0f;
        _sharedActivityFloors.Clear(); _sharedActivityCeilings.Clear();
    }

    /// <summary>
    /// Keeps the round id, so rewards already granted stay recorded. The revision still moves
    /// forward unless it has saturated.
    /// </summary>
    private void EndSharedActivity()
    {
        if (SharedActivityKind != NetMiniGameKind.None)
            ClearSharedActivityVisuals();
        SharedActivityKind = NetMiniGameKind.None;
        SharedActivityActive = SharedActivityWon = SharedActivityWaitingForPartner = false;
        SharedActivityResultTimer = SharedActivityTimer = 0f;
        SharedActivityProgress = SharedActivityTotal = 0;
        _sharedActivityPeers.Clear();
        _sharedSimonPreviousPad.Clear();
        _sharedTreasureBands.Clear();
        _sharedTreasureDirections.Clear();
        _sharedTreasurePreviousDistance.Clear();
        if (_sharedActivityRevision < int.MaxValue) _sharedActivityRevision++;
    }

    /// <summary>
    /// Zeroing the round id makes the next start use id 1, which differs from the zeroed rewarded
    /// round, so that round can be rewarded.
    /// </summary>
    private void ResetNetworkSharedActivitySession()
    {
        EndSharedActivity();
        SharedActivityRoundId = _sharedActivityRevision = _sharedActivityRewardedRound = 0;
        _sharedActivityObservedRound = 0;
    }
}
