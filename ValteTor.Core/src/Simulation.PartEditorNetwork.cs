/*
 * Runs networked brick-part editing. On a client, each local player keeps one latest request, sent
 * with every input until a reply with an equal or higher sequence arrives. On the host,
 * SyncClientPartEditor validates each peer's input and applies new actions through
 * ApplyRemotePartAction. That method re-aims from the client's reported pose and requires the
 * host's own target to match what the client claimed, then stores a reply and a per-player undo
 * stack. Action codes as used here are: 0 none, 2 remove, 3 undo, 4 place a prefab, and any other
 * value places a single part. CapturePartWorld attaches a full part-world save only while some
 * peer lags behind, and ApplyNetworkPartWorld restores that save and shows replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private void QueuePartEditorRequest(int local, byte action, BrickPartPlacement part,
        long supportId, Camera camera)
    {
        var previous = _partEditorInputs[local - 1];
        // Once the sequence reaches int.MaxValue, new requests are silently dropped rather than
        // overflowing.
        if (previous.Sequence == int.MaxValue) return;
        // The request stores the player's position, crouch state and camera angles at request
        // time, so the host can rebuild the same eye and aim.
        _partEditorInputs[local - 1] = new NetPartEditorInput((byte)local, previous.Sequence + 1,
            action, part, supportId, LocalPlayer(local).Position, camera.Yaw, camera.Pitch)
        { Crouching = LocalPlayer(local).Crouching,
            BuildRoundId = action == 1 && BuildContestActive && GameCountdown <= 0 ? _multiplayerRoundId : 0 };
        LastCraft = "Onderdeelbouw aangevraagd…";
    }

    public void CapturePartEditorInput(ref NetInput input)
    {
        if (!LanClientActive || World.PartWorld is null) return;
        // The sample counter rises on every capture. The host skips lower samples and runs actions
        // only for strictly higher ones.
        input.PartEditorInputSequence = ++_partEditorInputSample;
        input.PartWorldAckRevision = _partWorldReceivedRevision;
        input.PartEditorInputs = [];
        for (int local = 1; local <= LocalPlayers && local <= 4; ++local)
        {
            var pending = _partEditorInputs[local - 1];
            // After a reply covers the pending sequence, the player is still listed but with
            // Action 0 and the current pose. The host therefore keeps the player active without
            // repeating the action.
            bool active = pending.Sequence > _partEditorRepliesReceived[local - 1];
            input.PartEditorInputs.Add(pending with
            {
                Local = (byte)local,
                Action = active ? pending.Action : (byte)0,
                BuildRoundId = active && pending.Action == 1 ? pending.BuildRoundId : 0,
                Position = active ? pending.Position : LocalPlayer(local).Position,
                Yaw = active ? pending.Yaw : LocalCamera(local).Yaw,
                Pitch = active ? pending.Pitch : LocalCamera(local).Pitch
            });
        }
    }

    private static void PushRemotePartUndo(Stack<BrickPartEdit[]> stack, BrickPartEdit edit)
        => PushRemotePartUndoBatch(stack, [edit]);

    private static void PushRemotePartUndoBatch(Stack<BrickPartEdit[]> stack, BrickPartEdit[] edits)
    {
        // At 32 entries the stack is rebuilt with only the newest 31 batches; Take
        // reads top first, so Reverse restores push order.
        if (stack.Count >= 32)
        {
            // With 32 batches stored, the newest 31 are kept, and pushing the new batch brings the
            // count back to 32.
            var newest = stack.Take(31).Reverse().ToArray();
            stack.Clear();
            foreach (var item in newest) stack.Push(item);
        }
        stack.Push(edits);
    }

    private bool ApplyRemotePartAction(int peer, NetPartEditorInput c, out string message)
    {
        message = "Richt dichtbij op een vrij onderdeel en probeer opnieuw.";
        // Players who are in a vehicle, a figure car, a seat or a ride seat cannot edit parts.
        if (TryGetNetworkVehiclePlayerPosition(peer, c.Local, out _)
            || TryGetNetworkFigureCarPlayerPosition(peer, c.Local, out _)
            || TryGetNetworkSeatedPlayerPosition(peer, c.Local, out _)
            || ThemeParkRideSeatForOwner(new ThemeParkRideOwner(peer, c.Local)) >= 0)
            return false;
        var key = (peer, (int)c.Local);
        if (!_remotePartUndo.TryGetValue(key, out var undo))
            _remotePartUndo[key] = undo = [];
        if (c.Action == 3)
        {
            // Undo is refused if any part it would restore overlaps a player.
            if (!undo.TryPeek(out var edits)) { message = "Nog geen eigen onderdeelbouw om ongedaan te maken."; return false; }
            foreach (var edit in edits)
                if (edit.Part is { } restored && PartTrapsPlayer(restored)) { message = "Hier staat iemand. Loop eerst opzij."; return false; }
            if (!World.PartWorld!.TryUndoBatch(edits, out message))
            {
                // If the undo fails but every edit was a placement whose part is already gone, the
                // entry is popped anyway so it cannot block later undos.
                if (edits.All(edit => edit.Part is null && !World.PartWorld.TryGet(edit.Id, out _)))
                    undo.Pop();
                return false;
            }
            undo.Pop();
            message = "Je onderdeelbouw is ongedaan gemaakt.";
            return true;
        }
        // The eye sits 1.35 above the feet when crouching and 1.74 when standing.
        var eye = c.Position + new Vector3(0, c.Crouching ? 1.35f : 1.74f, 0);
        var partCamera = Camera.Default;
        partCamera.Eye = eye;
        partCamera.Yaw = c.Yaw;
        partCamera.Pitch = c.Pitch;
        if (c.Action == 4)
        {
            var prefab = BrickPartPrefabCatalog.Find(c.Part.PartId);
            if (prefab is null) return false;
            // The prefab target is recomputed on the host. The supporting part, stud, plate and
            // sub-plate must all equal the client's claim.
            var target = PrefabTargetFromCamera(0, prefab.Id, c.Part.QuarterTurns, partCamera);
            if (!target.Valid || target.HitPartId != c.SupportId
                || target.StudX != c.Part.StudX || target.StudZ != c.Part.StudZ
                || target.PlateY != c.Part.PlateY || target.SubPlateY != c.Part.SubPlateY)
                return false;
            var models = prefab.PlaceAt(target.StudX, target.PlateY, target.StudZ,
                target.QuarterTurns, target.SubPlateY);
            // The player's box is 0.56 wide and 1.8 tall around the reported feet position.
            foreach (var model in models)
                if (BrickPartCollision.Overlaps(model, c.Position - new Vector3(0.28f, 0, 0.28f),
                    c.Position + new Vector3(0.28f, 1.8f, 0.28f)))
                { message = "Hier staat iemand. Kies een vrije bouwplek."; return false; }
            if (!World.PartWorld!.TryPlaceBatch(models, out var placedBatch, out message)) return false;
            // The whole prefab is one undo entry of removals (null part), so a single undo takes
            // away the full model.
            PushRemotePartUndoBatch(undo, placedBatch.Select(p =>
                new BrickPartEdit(p.Id, null)).ToArray());
            message = $"{prefab.Name} geplaatst · Ctrl+Z: heel bouwmodel ongedaan";
            return true;
        }
        // The host's raycast must hit the exact support part the client named.
        var hit = World.PartWorld!.Raycast(partCamera.Eye, partCamera.Forward, Reach);
        if (!hit.Hit || hit.PartId != c.SupportId) return false;
        if (c.Action == 2)
        {
            if (!World.PartWorld.TryRemove(hit.PartId, out var removed)) return false;
            // A removal stores the removed part so that undo can put it back.
            PushRemotePartUndo(undo, new BrickPartEdit(removed.Id, removed));
            message = $"{removed.Definition.Name} weggehaald · Ctrl+Z ongedaan";
            return true;
        }
        var definition = c.Part.Definition;
        var target2 = PartTarget(new BrickPartSelection(definition.PartId, c.Part.Colour,
            c.Part.QuarterTurns, definition.Name, c.Part.WidthStuds, c.Part.DepthStuds,
            definition.HeightPlates), hit);
        if (!target2.Valid) { message = target2.Reason; return false; }
        var model2 = c.Part with { Id = 1 };
        var pos = c.Position;
        if (BrickPartCollision.Overlaps(model2, new Vector3(pos.X - 0.28f, pos.Y, pos.Z - 0.28f),
            new Vector3(pos.X + 0.28f, pos.Y + 1.8f, pos.Z + 0.28f)))
            return false;
        // The single-part target must also land on the coordinates the client claimed, otherwise
        // nothing is placed.
        if (target2.StudX != c.Part.StudX || target2.StudZ != c.Part.StudZ
            || target2.PlateY != c.Part.PlateY || target2.SubPlateY != c.Part.SubPlateY) return false;
        if (!World.PartWorld.TryPlace(definition.PartId, c.Part.Colour, target2.StudX,
            target2.PlateY, target2.StudZ, target2.QuarterTurns, out var placed, out message,
            subPlateY: target2.SubPlateY)) return false;
        RecordBuildContestPart(MiniGameParticipantId(peer, c.Local), placed, c.Position, c.BuildRoundId);
        PushRemotePartUndo(undo, new BrickPartEdit(placed.Id, null));
        message = $"{definition.Name} geplaatst · Ctrl+Z ongedaan";
        return true;
    }

    public void SyncClientPartEditor(IReadOnlyList<(int Peer, string Password, NetInput Input)> inputs)
    {
        if (!LanHostActive || LanClientActive || World.PartWorld is null) return;
        var seen = new HashSet<int>();
        var active = new HashSet<(int, int)>();
        foreach (var (peer, password, input) in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            // A peer is skipped when its number is outside 2–256, when it appears twice in one
            // call, or when its ack revision lies outside −1 to the current revision.
            if (peer is < 2 or > 256
                || !seen.Add(peer) || !input.MatchesWorld(World)
                || input.PartEditorInputs is null || input.PartEditorInputs.Count > 4
                || input.PartEditorInputSequence <= 0
                || input.PartWorldAckRevision < -1
                || input.PartWorldAckRevision > World.PartWorld!.Revision) continue;
            int previousSample = _partEditorSamples.GetValueOrDefault(peer);
            // Older samples are ignored. An equal sample still updates acks and keeps players
            // active but runs no actions.
            if (input.PartEditorInputSequence < previousSample) continue;
            bool freshSample = input.PartEditorInputSequence > previousSample;
            _partEditorSamples[peer] = input.PartEditorInputSequence;
            _partWorldPeerAcks[peer] = input.PartWorldAckRevision;
            int handled = 0;
            foreach (var request in input.PartEditorInputs)
            {
                // A bit mask lets each local slot act at most once per input.
                if (!NetIO.ValidPartEditorInput(request) || (handled & (1 << request.Local)) != 0) continue;
                // The reported position is checked with the vehicle-actor validator, using vehicle
                // index −1.
                if (!ValidRemoteVehicleActor(input, new NetVehicleInput
                {
                    LocalSlot = request.Local,
                    VehicleIndex = -1,
                    Pos = request.Position
                })) continue;
                handled |= 1 << request.Local;
                var key = (peer, (int)request.Local);
                active.Add(key);
                if (!freshSample || request.Action == 0) continue;
                // Only sequences newer than the last stored reply for that player are applied.
                if (request.Sequence <= (_partEditorReplies.TryGetValue(key, out var known)
                    ? known.Sequence : 0)) continue;
                bool ok = ApplyRemotePartAction(peer, request, out var message);
                int undoCount = _remotePartUndo.TryGetValue(key, out var stack) ? stack.Count : 0;
                // The undo count fits in a byte because stacks are capped at 32.
                _partEditorReplies[key] = new NetPartEditorReply(peer,
                    request.Local, request.Sequence, ok, message)
                { UndoCount = (byte)undoCount };
            }
        }
        // Players missing from this call lose their reply and undo history. Peers missing from it
        // lose their ack and sample records.
        foreach (var key in _partEditorReplies.Keys.ToArray())
            if (!active.Contains(key)) { _partEditorReplies.Remove(key); _remotePartUndo.Remove(key); }
        foreach (int peer in _partWorldPeerAcks.Keys.ToArray())
            if (!seen.Contains(peer)) { _partWorldPeerAcks.Remove(peer); _partEditorSamples.Remove(peer); }
    }

    public void CapturePartWorld(NetSnapshot snapshot)
    {
        if (snapshot is null) return;
        snapshot.PartEditorReplies.Clear();
        snapshot.PartWorldState = null;
        snapshot.HasPartWorld = World.PartWorld is not null;
        if (!snapshot.HasPartWorld) return;
        snapshot.PartWorldRevision = World.PartWorld!.Revision;
        // The full save is sent when no peer has acked yet or any peer is behind. For example, at
        // revision 7 with one peer acked at 6, the save is included.
        if (_partWorldPeerAcks.Count == 0 || _partWorldPeerAcks.Values.Any(revision => revision < snapshot.PartWorldRevision))
            snapshot.PartWorldState = World.PartWorld.CaptureSave();
        snapshot.PartEditorReplies.AddRange(_partEditorReplies.Values);
    }

    public bool ApplyNetworkPartWorld(NetSnapshot? snapshot)
    {
        // A snapshot at the same revision is accepted so its replies are still processed; older
        // revisions are rejected.
        if (!LanClientActive || World.PartWorld is null || snapshot is null
            || !snapshot.HasPartWorld || !snapshot.MatchesWorld(World)
            || snapshot.PartWorldRevision < _partWorldReceivedRevision
            || snapshot.PartWorldRevision < 0
            || snapshot.PartEditorReplies.Count > 1024) return false;
        var replyUsers = new HashSet<(int, byte)>();
        foreach (var reply in snapshot.PartEditorReplies)
            if (!NetIO.ValidPartReply(reply) || !replyUsers.Add((reply.Peer, reply.Local))) return false;
        var save = snapshot.PartWorldState;
        if (save is not null)
        {
            if (save.Seed != World.PartWorld.Seed || !NetIO.ValidPartSave(save)
                || (snapshot.PartWorldRevision > _partWorldReceivedRevision
                    && !World.PartWorld.TryRestore(save, out _)))
                return false;
            _partWorldReceivedRevision = snapshot.PartWorldRevision;
        }
        else if (snapshot.PartWorldRevision > _partWorldReceivedRevision) return false;
        foreach (var reply in snapshot.PartEditorReplies)
        {
            // Each reply updates the message and undo count once, when its sequence is first seen.
            if (reply.Peer != LanLocalSlot || reply.Sequence <= _partEditorRepliesReceived[reply.Local - 1])
                continue;
            _partEditorRepliesReceived[reply.Local - 1] = reply.Sequence;
            _partRemoteUndoCounts[reply.Local - 1] = reply.UndoCount;
            LastCraft = reply.Message;
        }
        return true;
    }

    public void ResetPartEditorNetwork()
    {
        foreach (var stack in _partUndo) stack?.Clear();
        Array.Clear(_partToolCooldown);
        Array.Clear(_partEditorInputs);
        Array.Clear(_partEditorRepliesReceived);
        Array.Clear(_partRemoteUndoCounts);
        _partEditorReplies.Clear();
        _remotePartUndo.Clear();
        _partEditorSamples.Clear();
        _partWorldPeerAcks.Clear();
        _partEditorInputSample = 0;
        // −1 lets revision 0 be applied first, and it is also the ack sent while nothing has been
        // received.
        _partWorldReceivedRevision = -1;
    }
}
