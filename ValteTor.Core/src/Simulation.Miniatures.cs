/*
 * Scores the multiplayer build contest: each newly built block cell or brick-part cell earns its
 * builder one point, once. Local edits, host-accepted LAN edits and brick parts pass checks for an
 * active round, a finished countdown, a participant builder, reach and no overlap with the
 * builder's body before AddBuildContestPoint adds the point, caps it and copies it to local
 * BuildScore slots. UpdateMultiplayerBuildContest runs the timer down and names a single winner
 * when it reaches zero.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private bool CanScoreContestCell(int id, int x, int y, int z, BlockType previous, BlockType next, Vector3 feet)
    {
        // Scores only a change from Air or Water to a different contest block that the world still
        // holds, made by a round participant whose feet are finite, on a non-client while the
        // timer runs.
        if (LanClientActive || !BuildContestActive || GameCountdown > 0f || BuildContestTimer <= 0f ||
            _multiplayerRoundKind != NetMiniGameKind.Build || !_miniGameParticipants.Contains(id) ||
            (previous is not BlockType.Air and not BlockType.Water) || previous == next ||
            !ContestBlocks.Contains(next) || !World.InBounds(x, y, z) || World.Get(x, y, z) != next ||
            !float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z))
            return false;
        var eye = feet + Vector3.UnitY * Player.EyeH;
        // Reach is measured to the nearest point of the cell's box, so an eye inside the cell is
        // at distance 0.
        var closest = Vector3.Clamp(eye, new Vector3(x, y, z), new Vector3(x + 1f, y + 1f, z + 1f));
        // The builder's body box runs from 0.02 to 1.78 above the feet; a block placed inside it
        // doesn't score.
        return Vector3.DistanceSquared(eye, closest) <= Reach * Reach &&
               !CakeEating.Overlaps(next, x, y, z,
                   feet + new Vector3(-Player.HalfW, 0.02f, -Player.HalfW),
                   feet + new Vector3(Player.HalfW, 1.78f, Player.HalfW));
    }

    private void AddContestCell(int id, int x, int y, int z)
    {
        // HashSet.Add returns false for a cell that has already scored, so removing a block and
        // building it again earns nothing.
        if (!_buildContestScoredCells.Add(PackPos(x, y, z))) return;
        AddBuildContestPoint(id);
    }

    private void AddBuildContestPoint(int id)
    {
        // Scores are capped at 10000 and copied into BuildScore for every local slot whose id
        // matches.
        _buildContestScores[id] = Math.Min(10_000, _buildContestScores.GetValueOrDefault(id) + 1);
        for (int local = 1; local <= LocalPlayers; local++)
            if (MiniGameLocalId(local) == id) BuildScore[local] = _buildContestScores[id];
    }

    /// <summary>Records a committed local block edit while the build contest is running; each
    /// cell earns a point only once.</summary>
    public void RecordLocalBuildContestPlacement(int localSlot, BuildUndoHistory.Snapshot snapshot)
    {
        // Snapshots from another world are ignored; a snapshot with a null world is accepted.
        if (LanClientActive || localSlot < 1 || localSlot > LocalPlayers ||
            (snapshot.World != null && !ReferenceEquals(snapshot.World, World)) || snapshot.Cells == null)
            return;
        int id = MiniGameLocalId(localSlot); var feet = PlayerByIndex(localSlot).Position;
        // The current world block is used as the new block, and the builder's position at the time
        // of this call is used for reach.
        foreach (var cell in snapshot.Cells)
            if (CanScoreContestCell(id, cell.X, cell.Y, cell.Z, cell.Before,
                    World.Get(cell.X, cell.Y, cell.Z), feet))
                AddContestCell(id, cell.X, cell.Y, cell.Z);
    }

    /// <summary>Records one accepted LAN block change on the host while the build contest is
    /// active. Call after the change has been accepted and committed.</summary>
    /// <param name="peerSlot">Peer slot 2-256; other values are ignored.</param>
    public void RecordAcceptedNetworkBuildContestPlacement(NetBlockDelta requested, BlockType previous,
        Vector3 actor, int peerSlot, IReadOnlyList<NetFigureFinder>? localActors = null)
    {
        // Host only: the delta must be unconditional, no cake bite, made in this round, and from
        // local slot 1-4.
        if (!LanHostActive || LanClientActive || peerSlot is < 2 or > 256 || requested.IsConditional ||
            requested.CakeLocalSlot != 0 || requested.BuildRoundId != _multiplayerRoundId ||
            (requested.BuildLocalSlot is < 1 or > 4))
            return;
        int local = requested.BuildLocalSlot;
        int id = MiniGameParticipantId(peerSlot, local);
        if (_hasFigureInputBatch)
        {
            // The pending input batch binds this remote local to exactly one reported position.
            // A mismatch means the change is not attributable to this report.
            var bound = _validatedFigureSeekers.FirstOrDefault(player =>
                player.Peer == peerSlot && player.LocalSlot == local);
            // Without a validated entry for this peer and local the change isn't scored; with one,
            // that entry's position replaces the reported actor.
            if (bound.Peer != peerSlot) return;
            actor = bound.Pos;
        }
        else if (local > 1)
        {
            // Without an input batch, local 1 keeps the given actor, while locals 2-4 need a
            // matching position in localActors or are skipped.
            bool found = false;
            if (localActors != null)
                foreach (var known in localActors)
                    if (known.LocalSlot == local)
                    {
                        actor = known.Pos;
                        found = true;
                        break;
                    }
            if (!found) return;
        }
        if (CanScoreContestCell(id, requested.X, requested.Y, requested.Z, previous,
                requested.Block, actor))
            AddContestCell(id, requested.X, requested.Y, requested.Z);
    }

    private void UpdateMultiplayerBuildContest(float dt)
    {
        // While the countdown runs, the contest timer doesn't move.
        if (!BuildContestActive || LanClientActive || CountingDown(dt)) return;
        BuildContestTimer -= dt;
        CheckGameTimeWarning(BuildContestTimer);
        if (BuildContestTimer > 0f) return;
        BuildContestActive = false; BuildContestWinnerId = BuildContestWinner = 0;
        // Highest score among participants, or 0 when there are none; with 0 the round ends
        // without a winner.
        int best = (_miniGameParticipants.Select(BuildContestScoreForParticipant)).DefaultIfEmpty(0).Max();
        if (best == 0) { LastCraft = "🏗️ Tijd om! Niemand heeft blokken geplaatst; deze ronde heeft geen winnaar."; ShowPlayAgainHint(); return; }
        // A tie ends the round without a winner or stars.
        int[] winners = _miniGameParticipants.Where(id => BuildContestScoreForParticipant(id) == best).ToArray();
        if (winners.Length != 1) { LastCraft = $"🏗️ Gelijkspel! {winners.Length} spelers bouwden elk {best} blokken. Speel nog een ronde!"; ShowPlayAgainHint(); return; }
        BuildContestWinnerId = winners[0];
        // Off a LAN host, ids 102-104 are shown as players 2-4 (103 becomes 3); other ids stay as
        // they are.
        BuildContestWinner = !LanHostActive && winners[0] is >= 102 and <= 104
            ? winners[0] - 100 : winners[0];
        string name = LanHostActive ? MiniGamePlayerName(winners[0]) : "Speler " + BuildContestWinner;
        LastCraft = $"🏗️ Tijd om! {name} wint met {best} blokken! 🎉 (+3 ⭐)";
        // Stars go only to a winner this simulation owns; the burst is told whether it did.
        bool owned = OwnsMiniGameParticipant(winners[0]);
        if (owned) Stars += 3;
        GameWinBurst(owned);
    }

    private void RecordLocalBuildContestPart(int local, BrickPartPlacement part)
    {
        // Inactive or out-of-range local slots are ignored.
        if (local < 1 || local > LocalPlayers || !IsLocalPlayerActive(local)) return;
        RecordBuildContestPart(MiniGameLocalId(local), part, PlayerByIndex(local).Position, _multiplayerRoundId);
    }
    private void RecordBuildContestPart(int participant, BrickPartPlacement part, Vector3 feet, int round)
    {
        // The part must still be stored in the part world exactly as given, with the same round
        // and a participant builder.
        if (LanClientActive || !BuildContestActive || GameCountdown > 0f || BuildContestTimer <= 0f ||
            round != _multiplayerRoundId || _multiplayerRoundKind != NetMiniGameKind.Build ||
            !_miniGameParticipants.Contains(participant) || World.PartWorld == null || part.Id <= 0 ||
            !World.PartWorld.TryGet(part.Id, out var stored) || stored != part ||
            !float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z)) return;
        var eye = feet + Vector3.UnitY * Player.EyeH; var (min, max) = part.Bounds;
        // Reach is measured to the part's bounds, and a part overlapping the builder's body box
        // doesn't score.
        if (Vector3.DistanceSquared(eye, Vector3.Clamp(eye, min, max)) > Reach * Reach ||
            BrickPartCollision.Overlaps(part, feet + new Vector3(-Player.HalfW, 0.02f, -Player.HalfW),
                feet + new Vector3(Player.HalfW, 1.78f, Player.HalfW), true)) return;
        // Each part cell earns a point only once.
        if (_buildContestScoredPartCells.Add((part.StudX, part.PlateY, part.StudZ, part.SubPlateY)))
            AddBuildContestPoint(participant);
    }
}
