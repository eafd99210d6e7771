/*
 * Keeps a planetary world in step between one host and its LAN clients, with the host deciding who
 * sits in which of three rockets, who pilots each, where remote walkers stand and which block
 * edits stand. Each Tick refreshes the local actors first. The host then reads client inputs
 * through ReceiveInput, while a client applies every queued host snapshot through ApplySnapshot.
 * All three rockets then advance on their pilots' controls, and seated actors are snapped to their
 * ship. Every 0.1 seconds the host sends snapshots and a client sends CaptureInput; block changes
 * enter through CellChanged, where the host journals them and a client queues them until a
 * snapshot acknowledges them.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class PlanetaryLanSession : IDisposable
{
    private readonly Simulation _simulation;
    private readonly PlanetaryRuntime _runtime;
    private readonly NetServer? _server;
    private readonly NetClient? _client;
    /// <summary>
    /// Every known actor, local slots included, mapped to its last network state; dormant occupants
    /// keep their entry here.
    /// </summary>
    private readonly Dictionary<PlanetaryPeerActor, NetPlanetaryActor> _actors = new();
    /// <summary>
    /// Actors seated in a rocket. The host changes this set itself, while a client replaces it
    /// wholesale from each snapshot.
    /// </summary>
    private readonly HashSet<PlanetaryPeerActor> _occupants = new();
    /// <summary>
    /// Rocket index per seated actor. ShipIndex falls back to 0 for actors missing here.
    /// </summary>
    private readonly Dictionary<PlanetaryPeerActor, int> _seatShips = new();
    /// <summary>
    /// One pilot per rocket, where the default value means no pilot; Tick feeds the pilot's
    /// Controls into that rocket.
    /// </summary>
    private readonly PlanetaryPeerActor[] _pilots = new PlanetaryPeerActor[3];
    /// <summary>
    /// Host-side placement counter per actor, raised whenever the host moves an actor by force, so
    /// the client's echo of an older value can be told apart.
    /// </summary>
    private readonly Dictionary<PlanetaryPeerActor, int> _placements = new();
    /// <summary>
    /// Client side: the highest placement sequence already applied, indexed by local slot 1–4
    /// (index 0 unused).
    /// </summary>
    private readonly int[] _appliedPlacements = new int[5];

    public PlanetaryPeerActor GetPilot(int rocketIndex) => _pilots[rocketIndex];

    /// <summary>
    /// An actor without a seat entry yields 0, so callers that care about seating check _occupants
    /// first.
    /// </summary>
    private int ShipIndex(PlanetaryPeerActor id) => _seatShips.TryGetValue(id, out int index) ? index : 0;

    private ContinuousPlanetaryFlight Ship(PlanetaryPeerActor id) => _runtime.Rockets[ShipIndex(id)];
    /// <summary>
    /// Seated actors whose player went inactive or missing; they keep their seat but are hidden
    /// from RemoteActors and never chosen by ActivePassenger.
    /// </summary>
    private readonly HashSet<PlanetaryPeerActor> _dormant = new();
    /// <summary>
    /// Host-side sync state per client peer slot, created on that peer's first accepted input and
    /// dropped when it disconnects.
    /// </summary>
    private readonly Dictionary<int, PeerSync> _peers = new();
    /// <summary>
    /// Host's rolling list of resulting cell states. _journalBase counts entries trimmed from its
    /// front, so _journalBase + index is a stable absolute position.
    /// </summary>
    private readonly List<PlanetEdit> _journal = new();
    /// <summary>
    /// Client edits not yet acknowledged by the host; they are resent with every input until
    /// snapshot.EditAck covers their sequence.
    /// </summary>
    private readonly List<NetPlanetaryEdit> _pendingEdits = new();
    /// <summary>
    /// Per-slot action counter, raised on each mount request so the host can see that a new action
    /// arrived.
    /// </summary>
    private readonly int[] _localActions = new int[5];
    private readonly bool[] _desiredMounted = new bool[5];
    /// <summary>
    /// Flight controls built from the last prepared input of each slot and sent inside that slot's
    /// actor state.
    /// </summary>
    private readonly PlanetFlightInput[] _localControls = new PlanetFlightInput[5];
    /// <summary>
    /// Collects the chunks of a full edit reset from the host until EditRemaining reaches 0.
    /// </summary>
    private readonly List<PlanetEdit> _clientReset = new();
    private long _journalBase;
    /// <summary>
    /// Last sequence number given to a client edit; the host only accepts these in unbroken order.
    /// </summary>
    private int _editSequence;
    /// <summary>
    /// Bit (slot - 1) is set once that slot has taken its first placement from the host; while it
    /// is clear, CaptureInput asks to join.
    /// </summary>
    private int _placedLocalMask;
    /// <summary>
    /// Set while ApplySnapshot writes cells, so CellChanged does not queue the host's own edits
    /// back as client edits.
    /// </summary>
    private bool _applying;
    private bool _resetting;
    /// <summary>
    /// Slot whose input was prepared last; CellChanged stamps client edits with it.
    /// </summary>
    private int _editingSlot = 1;
    private double _sendClock;

    /// <summary>
    /// Validates the arguments, adopts existing pilots (host only) and mounted local seats under
    /// peer-scoped ids, then registers itself as the runtime's NativeLan and subscribes to cell
    /// changes. Dispose undoes both.
    /// </summary>
    public PlanetaryLanSession(Simulation simulation, NetServer? server, NetClient? client = null)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _runtime = simulation.Planetary ?? throw new ArgumentException("Physical universe required", nameof(simulation));
        // Soorten of kunst die alleen op deze pc bestaan, horen niet stil op iemand anders.
        if (simulation.World.CustomLandscape)
            throw new InvalidOperationException(
                "Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.");
        // Comparing the two null tests rejects both the case where both roles are missing and the
        // case where both are given.
        if ((server is null) == (client is null)) throw new ArgumentException("Exactly one native LAN role is required");
        _server = server;
        _client = client;
        // The host is always peer 1. The checked cast throws OverflowException for a client slot
        // above 255, before the range check below runs.
        OwnPeer = server is not null ? (byte)1 : checked((byte)client!.MySlot);
        if (OwnPeer is < 1 or > 64) throw new ArgumentException("LAN handshake is incomplete");
        if (_runtime.NativeLan is not null) throw new InvalidOperationException("Native LAN already attached");
        // runtime.GetPilot returns a local slot number, with 0 meaning no pilot; only the host
        // turns these into peer-scoped pilots.
        for (int index = 0; index < 3; index++)
            if (Host && _runtime.GetPilot(index) > 0) _pilots[index] = new(OwnPeer, (byte)_runtime.GetPilot(index));
        // Each mounted local slot starts seated and wanting to stay mounted, so the first
        // LocalActor carries flag 32.
        for (int slot = 1; slot <= 4; slot++)
            if (_runtime.Actor(slot).Mounted)
            {
                PlanetaryPeerActor id = new(OwnPeer, (byte)slot);
                _occupants.Add(id); _seatShips[id] = _runtime.Actor(slot).RocketIndex; _desiredMounted[slot] = true;
            }
        _runtime.NativeLan = this;
        _runtime.Universe.CellChanged += CellChanged;
    }

    public byte OwnPeer { get; }
    public bool Host => _server is not null;
    public NetServer? Server => _server;
    public NetClient? Client => _client;
    /// <summary>
    /// Alias for rocket 0's pilot. ApplySnapshot sets it from snapshot.Pilot before the fleet
    /// pilots may overwrite it.
    /// </summary>
    public PlanetaryPeerActor Pilot { get => _pilots[0]; private set => _pilots[0] = value; }
    /// <summary>
    /// Yields every stored actor that isn't dormant. Own-peer entries are included, since
    /// RefreshLocalActors stores local slots in the same dictionary.
    /// </summary>
    public IEnumerable<NetPlanetaryActor> RemoteActors
        => _actors.Values.Where(a => !_dormant.Contains(a.Id));
    public int StoredActorCount => _actors.Count;
    public int PendingEditCount => _pendingEdits.Count;
    public int LastSentActorCount { get; private set; }

    /// <summary>
    /// For each rocket, hands piloting back to the runtime as a local slot. It uses this peer's
    /// pilot if that slot is active, otherwise the first active own occupant of that rocket,
    /// otherwise 0. Example: if a remote peer pilots rocket 1 and local slot 2 sits in it, slot 2
    /// becomes the pilot.
    /// </summary>
    public void Dispose()
    {
        _runtime.Universe.CellChanged -= CellChanged;
        if (ReferenceEquals(_runtime.NativeLan, this)) _runtime.NativeLan = null;
        for (int index = 0; index < 3; index++)
            // Verlaat alleen wie hier lokaal aan stuur zit — niet wie stilstaat (AFK/SLEEPT).
            _runtime.SetLanPilot(index, _pilots[index].Peer == OwnPeer && _simulation.IsLocalPlayerActive(_pilots[index].Local)
                                        ? _pilots[index].Local
                                        : _occupants.Where(a => a.Peer == OwnPeer && ShipIndex(a) == index
                                                                && _simulation.IsLocalPlayerActive(a.Local))
                                                    .Select(a => a.Local).DefaultIfEmpty((byte)0).First());
    }

    /// <summary>
    /// Converts frame input into flight controls for the slot. Forward is the larger of MoveF and
    /// Throttle, clamped to 0..1 (MoveF 0.3 with Throttle 0.8 gives 0.8). Reverse is set when
    /// either is below -0.05. Vertical is +1, 0 or -1 from Jump minus Crouch.
    /// </summary>
    public void PrepareLocalInput(int slot, ref FrameInput input)
    {
        _editingSlot = slot;
        _localControls[slot] = new(
            Math.Clamp(Math.Max(input.MoveF, input.Throttle), 0f, 1f),
            input.MoveF < -0.05f || input.Throttle < -0.05f,
            (input.Jump ? 1 : 0) - (input.Crouch ? 1 : 0),
            Math.Clamp(input.MoveS, -1f, 1f),
            0f);
        // A mount toggle becomes a network request and is cleared from the input, so the input
        // passed on no longer carries it.
        if (input.MountToggle)
        {
            RequestLocalMount(slot);
            input.MountToggle = false;
        }
    }

    /// <summary>
    /// Boarding is refused when the slot is on foot and cannot mount, while getting out is always
    /// requested. On the host the toggle runs at once; a client only raises its counter and flips
    /// the wish, which the host acts on in ReceiveInput.
    /// </summary>
    public bool RequestLocalMount(int slot)
    {
        if (!_runtime.Actor(slot).Mounted && !_runtime.CanMountRocket(slot)) return false;
        // Guards the counter against overflow, since the host compares action numbers with
        // greater-than.
        if (_localActions[slot] == int.MaxValue) throw new InvalidOperationException("Reconnect before the action counter expires");
        _localActions[slot]++;
        _desiredMounted[slot] = !_desiredMounted[slot];
        if (Host)
        {
            // ToggleMount returns when the actor is missing from _actors, so the local entry is
            // refreshed first.
            RefreshLocalActors();
            ToggleMount(new(OwnPeer, (byte)slot));
        }
        else _simulation.LastCraft = "🚀 Instappen/uitstappen aan de host gevraagd…";
        return true;
    }

    /// <summary>
    /// Builds the view rotation from a basis whose rows are right, up and forward, with right = up
    /// × forward. Forward and up must not be parallel, or the cross product is zero and normalizing
    /// it yields NaN.
    /// </summary>
    private static Quaternion View(PlanetaryActor actor)
    {
        Vector3 forward = actor.ViewForward.ToVector3();
        Vector3 up = actor.ViewUp.ToVector3();
        Vector3 right = Vector3.Normalize(Vector3.Cross(up, forward));
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new(
            right.X, right.Y, right.Z, 0,
            up.X, up.Y, up.Z, 0,
            forward.X, forward.Y, forward.Z, 0,
            0, 0, 0, 1)));
    }

    /// <summary>
    /// Packs one local slot into its network form, using flag bits 1 mounted, 2 crouching, 4
    /// flying, 8 swimming, 16 grounded and 32 wants-mounted. For example, a grounded, crouching
    /// walker asking to board gives 2 | 16 | 32 = 50.
    /// </summary>
    private NetPlanetaryActor LocalActor(int slot)
    {
        PlanetaryActor actor = _runtime.Actor(slot);
        Player player = _simulation.LocalPlayer(slot);
        byte flags = (byte)((actor.Mounted ? 1 : 0) | (player.Crouching ? 2 : 0)
                            | (actor.Walker.Flying ? 4 : 0) | (actor.Walker.Swimming ? 8 : 0)
                            | (actor.Walker.Grounded ? 16 : 0) | (_desiredMounted[slot] ? 32 : 0));
        // Slots 2–4 read their own look. Slot 1 and any other value read the primary player's
        // look.
        var visual = slot switch
        {
            2 => (_simulation.Player2Color, _simulation.Player2Hat, _simulation.Player2Skin,
                  _simulation.Player2Hair, _simulation.Player2Eyes, _simulation.Player2Accessory,
                  _simulation.Player2Cape, _simulation.Player2ActiveEmote),
            3 => (_simulation.Player3Color, _simulation.Player3Hat, _simulation.Player3Skin,
                  _simulation.Player3Hair, _simulation.Player3Eyes, _simulation.Player3Accessory,
                  _simulation.Player3Cape, _simulation.Player3ActiveEmote),
            4 => (_simulation.Player4Color, _simulation.Player4Hat, _simulation.Player4Skin,
                  _simulation.Player4Hair, _simulation.Player4Eyes, _simulation.Player4Accessory,
                  _simulation.Player4Cape, _simulation.Player4ActiveEmote),
            _ => (_simulation.PlayerColor, _simulation.PlayerHat, _simulation.PlayerSkin,
                  _simulation.PlayerHair, _simulation.PlayerEyes, _simulation.PlayerAccessory,
                  _simulation.PlayerCape, _simulation.ActiveEmote)
        };
        NetRemotePlayer remote = new()
        {
            Name = _simulation.PlayerName + (slot == 1 ? "" : $" P{slot}"),
            ColorTile = (byte)visual.Item1, HatTile = visual.Item2 is { } hat ? (byte)hat : byte.MaxValue,
            SkinTile = (byte)visual.Item3, HairTile = visual.Item4 is { } hair ? (byte)hair : byte.MaxValue,
            EyeTile = (byte)visual.Item5, AccessoryTile = visual.Item6 is { } accessory ? (byte)accessory : byte.MaxValue,
            CapeTile = visual.Item7 is { } cape ? (byte)cape : byte.MaxValue,
            EmoteId = (byte)visual.Item8, ExtraKind = (byte)_simulation.PlayerExtraKind,
            ExtraTile = (byte)_simulation.PlayerExtraTile
        };
        PlanetaryPeerActor id = new(OwnPeer, (byte)slot);
        // A mounted actor reports its ship's velocity instead of the walker's.
        NetPlanetaryActor walker = new(id, actor.Position, actor.Mounted ? _runtime.ShipForActor(slot).Velocity : actor.Walker.Velocity,
            View(actor), flags, _localActions[slot], _localControls[slot], remote) { RocketIndex = actor.RocketIndex };
        // The host stamps its own placement counter, while a client echoes the highest placement
        // it has applied, which lets the host detect stale client poses.
        walker = walker with { PlacementSequence = Host ? _placements.GetValueOrDefault(id) : _appliedPlacements[slot] };
        // Up is only sent for walkers; ActorUp derives it from the nearest body when it is null.
        walker = walker with { Up = actor.Mounted ? null : actor.Walker.Snapshot.Up };
        return walker;
    }

    /// <summary>
    /// Active local slots are rewritten into _actors and woken. On the host, mounted ones are also
    /// seated and take the pilot's seat if their rocket has none. An inactive but seated host slot
    /// becomes dormant and passes piloting to the next active passenger. Any other inactive slot is
    /// removed.
    /// </summary>
    private void RefreshLocalActors()
    {
        for (int slot = 1; slot <= 4; slot++)
        {
            PlanetaryPeerActor id = new(OwnPeer, (byte)slot);
            if (_simulation.IsLocalPlayerActive(slot))
            {
                _dormant.Remove(id);
                _actors[id] = LocalActor(slot);
                if (Host && _runtime.Actor(slot).Mounted)
                {
                    _occupants.Add(id);
                    _seatShips[id] = _runtime.Actor(slot).RocketIndex;
                    if (_pilots[ShipIndex(id)] == default) _pilots[ShipIndex(id)] = id;
                }
            }
            else if (Host && _occupants.Contains(id))
            {
                _dormant.Add(id);
                int index = ShipIndex(id);
                if (_pilots[index] == id) _pilots[index] = ActivePassenger(index);
            }
            else RemoveActor(id);
        }
    }

    /// <summary>
    /// Builds a client's message to the host. Seed, baseline, edition and layout let the host check
    /// through MatchesWorld that both sides run the same world.
    /// </summary>
    public NetPlanetaryInput CaptureInput()
    {
        NetPlanetaryInput input = new()
        {
            Seed = _simulation.WorldSeed,
            Baseline = _simulation.World.GeneratedBaselineFingerprint,
            Edition = _simulation.Edition,
            PartsLayoutVersion = _simulation.PartsLayoutVersion
        };
        for (int slot = 1; slot <= 4; slot++)
            if (_simulation.IsLocalPlayerActive(slot))
            {
                input.Actors.Add(LocalActor(slot));
                // Asks the host to place each active slot that has not yet received its first
                // placement.
                if ((_placedLocalMask & (1 << (slot - 1))) == 0) input.JoinMask |= (byte)(1 << (slot - 1));
            }
        // At most 4096 pending edits go out per message; the rest follow once earlier ones are
        // acknowledged and removed.
        input.Edits.AddRange(_pendingEdits.Take(4096));
        return input;
    }

    /// <summary>
    /// On the host a change is journaled as its resulting block. On a client it is queued with its
    /// before and after block, so the host can check it against its own cell.
    /// </summary>
    private void CellChanged(PlanetCell cell, BlockType before, BlockType after)
    {
        if (_applying) return;
        if (Host) { Journal(new(cell, after)); return; }
        // A client stops queuing at 16,384 unacknowledged edits and throws instead.
        if (_pendingEdits.Count >= 16_384) throw new InvalidOperationException("Planet edit queue is full; wait for the host");
        _pendingEdits.Add(new(++_editSequence, (byte)_editingSlot, cell, before, after));
    }

    private void Journal(PlanetEdit edit)
    {
        _journal.Add(edit);
        // Trims in blocks. At 262,145 entries the oldest 65,536 are dropped, 196,609 remain and
        // the base rises by 65,536, so kept entries keep their absolute positions.
        if (_journal.Count > 262_144) { _journal.RemoveRange(0, 65_536); _journalBase += 65_536; }
    }

    /// <summary>
    /// Host only; it accepts peers 2–64 and only inputs whose world matches. A peer seen for the
    /// first time gets a full capture of the current edits and a cursor at the journal's end.
    /// </summary>
    public void ReceiveInput(int peer, NetPlanetaryInput input)
    {
        if (!Host || peer is < 2 or > 64 || input?.MatchesWorld(_simulation.World) != true) return;
        if (!_peers.TryGetValue(peer, out PeerSync? sync))
            _peers[peer] = sync = new() { Initial = _runtime.Universe.CaptureEdits(), Cursor = _journalBase + _journal.Count };
        HashSet<PlanetaryPeerActor> present = new();
        foreach (NetPlanetaryActor actor in input.Actors)
        {
            // A peer may only update actors under its own peer number.
            if (actor.Id.Peer != peer) continue;
            PlanetaryPeerActor id = actor.Id;
            present.Add(id);
            _actors.TryGetValue(id, out NetPlanetaryActor? previous);
            _dormant.Remove(id);
            int previousAction = previous?.ActionSequence ?? 0;
            int previousPlacement = _placements.GetValueOrDefault(id);
            // A placement higher than the host ever issued drops the actor's update. A lower one
            // marks the client as not yet having seen the host's latest placement, so the host
            // keeps its own pose.
            if (actor.PlacementSequence <= previousPlacement)
            {
                bool fresh = actor.PlacementSequence < previousPlacement;
                // The mounted bit always comes from the host's seat state, and the action and
                // placement numbers stay the host's until checked below.
                NetPlanetaryActor accepted = actor with { Flags = (byte)(actor.Flags & ~1 | (_occupants.Contains(id) ? 1 : 0)), ActionSequence = previousAction, PlacementSequence = previousPlacement };
                // First arrival asking to join: it is placed next to the peer's own active slot-1
                // walker, or else next to the first active host actor. If that actor is seated,
                // the newcomer is seated in the same rocket.
                if (previous is null && (input.JoinMask & (1 << (id.Local - 1))) != 0)
                {
                    NetPlanetaryActor? ownedWalker = _actors.Values.FirstOrDefault(a => a.Id.Peer == peer && a.Id.Local == 1
                        && !_dormant.Contains(a.Id));
                    ownedWalker ??= _actors.Values.FirstOrDefault(a => a.Id.Peer == OwnPeer
                        && _simulation.IsLocalPlayerActive(a.Id.Local));
                    if (ownedWalker is not null)
                    {
                        bool seated = _occupants.Contains(ownedWalker.Id);
                        var ship = Ship(ownedWalker.Id);
                        PlanetVector position = seated ? ship.Position : JoinPosition(ownedWalker);
                        accepted = accepted with
                        {
                            Position = position,
                            Velocity = seated ? ship.Velocity : ownedWalker.Velocity,
                            View = ownedWalker.View,
                            Flags = (byte)((ownedWalker.Flags & 30) | (seated ? 1 : 0)),
                            RocketIndex = seated ? ShipIndex(ownedWalker.Id) : -1,
                            Up = seated ? null : ownedWalker.Up
                        };
                        if (seated)
                        {
                            _occupants.Add(id);
                            _seatShips[id] = ShipIndex(ownedWalker.Id);
                            if (_pilots[ShipIndex(id)] == default) _pilots[ShipIndex(id)] = id;
                        }
                    }
                }
                else if (previous is not null && (input.JoinMask & (1 << (id.Local - 1))) != 0)
                    accepted = accepted with { Position = previous.Position, Velocity = previous.Velocity, View = previous.View, Flags = previous.Flags, Up = previous.Up };
                if (fresh && previous is not null)
                    accepted = accepted with { Position = previous.Position, Velocity = previous.Velocity, View = previous.View,
                        Flags = previous.Flags, Controls = default, Up = previous.Up };
                // A seated actor's pose always follows its ship, whatever the client sent.
                if (_occupants.Contains(id))
                    accepted = accepted with { Position = Ship(id).Position, Velocity = Ship(id).Velocity, RocketIndex = ShipIndex(id) };
                else accepted = accepted with { RocketIndex = -1 };
                _actors[id] = accepted;
                if (!_occupants.Contains(id) && (accepted.Flags & 16) != 0) _runtime.EnsureLandingChartAt(accepted.Position);
                // A new action toggles the seat only when the placement is current and the wanted
                // state (flag 32) differs from the actual seat. The number is recorded either way,
                // so the same action is not replayed.
                if (actor.ActionSequence > previousAction)
                {
                    if (!fresh && ((actor.Flags & 32) != 0) != _occupants.Contains(id)) ToggleMount(id);
                    _actors[id] = _actors[id] with { ActionSequence = actor.ActionSequence };
                }
                if (_occupants.Contains(id))
                {
                    // Heroverweeg de autoritaire piloot pas NA de zitplaats.
                    if (_pilots[ShipIndex(id)] == default) _pilots[ShipIndex(id)] = id;
                }
            }
        }
        // This peer's actors missing from the input go dormant if seated (with pilot handover), or
        // are removed otherwise.
        foreach (PlanetaryPeerActor id in _actors.Keys.Where(id => id.Peer == peer && !present.Contains(id)).ToArray())
        {
            if (_occupants.Contains(id))
            {
                _dormant.Add(id);
                int index = ShipIndex(id);
                if (_pilots[index] == id) _pilots[index] = ActivePassenger(index);
            }
            else RemoveActor(id);
        }
        // Edits are applied in strict sequence. Already acknowledged ones are skipped, and a gap
        // ends the processing of the whole input.
        foreach (NetPlanetaryEdit edit in input.Edits)
        {
            if (edit.Sequence <= sync.EditAck) continue;
            if (edit.Sequence != sync.EditAck + 1) return; // Een ontbrekende voorganger volgt later.
            PlanetaryPeerActor editor = new((byte)peer, edit.Local);
            // Only known, unseated editors are checked. The eye is 1.05 above the feet when
            // crouching and 1.74 otherwise. The cell centre must lie within Reach + 1, and the ray
            // may hit that cell or a point within 1.8 of its centre.
            if (_actors.TryGetValue(editor, out NetPlanetaryActor? actor) && !_occupants.Contains(editor))
            {
                PlanetVector target = PlanetaryUniverse.Body(edit.Cell.Body).Center
                                      + new PlanetVector(edit.Cell.X + 0.5, edit.Cell.Y + 0.5, edit.Cell.Z + 0.5);
                PlanetVector up = ActorUp(actor);
                PlanetVector eye = actor.Position + up * ((actor.Flags & 2) != 0 ? 1.05 : 1.74f);
                PlanetRayHit beam = _runtime.Universe.Raycast(eye, target - eye, _simulation.Reach + 1, true);
                bool aimed = PlanetVector.Distance(eye, target) <= _simulation.Reach + 1
                             && (!beam.Hit || beam.Cell == edit.Cell || PlanetVector.Distance(beam.Point, target) < 1.8);
                // Allowed changes are clearing to air, placing into air or water, or taking
                // exactly one bite of cake. The cell must still hold the editor's Before block,
                // and a solid block may not overlap an actor or a rocket.
                bool legal = edit.After == BlockType.Air || edit.Before is BlockType.Air or BlockType.Water
                             || (CakeEating.IsCake(edit.Before) && CakeEating.NextBite(edit.Before) == edit.After);
                if (aimed && legal && _runtime.Universe.SampleCell(edit.Cell) == edit.Before && !OverlapsActor(edit.Cell, edit.After))
                    _runtime.Universe.SetCell(edit.Cell, edit.After);
            }
            // Neem de werkelijk geclampte terugstand op, zodat een overbelaste
            // vooruitstap geen permanente host/client-vork kan veroorzaken.
            Journal(new(edit.Cell, _runtime.Universe.SampleCell(edit.Cell)));
            // The edit is acknowledged even when it was rejected, and the journal then carries the
            // host's unchanged block back to the client.
            sync.EditAck = edit.Sequence;
            // Cells that map onto the original surface world also trigger its block refresh
            // callback, loading the area first if the block isn't known yet.
            if (!TrySurfaceChartCell(edit.Cell, out int chartX, out int chartY, out int chartZ)) continue;
            if (_simulation.World.OnBlockChanged is { } refresh)
            {
                if (!_simulation.World.TryGetKnownBlock(chartX, chartY, chartZ, out BlockType after))
                {
                    _simulation.World.EnsureArea(chartX, chartZ, chartX, chartZ);
                    after = _simulation.World.Get(chartX, chartY, chartZ);
                }
                refresh(chartX, chartY, chartZ, after);
            }
        }
    }

    /// <summary>
    /// Mounted actors carry no Up, so the nearest body's surface normal at their position is used
    /// instead.
    /// </summary>
    private PlanetVector ActorUp(NetPlanetaryActor actor)
        => actor.Up ?? _runtime.Universe.NearestBody(actor.Position).Up(actor.Position);

    /// <summary>
    /// Tries 8 spots on a ring of radius 2.5 around the owner, starting straight ahead in the
    /// owner's facing (flattened against up) and stepping 45° toward right = up × facing. Walkers
    /// that aren't flying are dropped onto ground found within 5 units below a point 2 above the
    /// spot. A spot counts as free when spheres of radius 0.32 at heights 0.35, 0.9 and 1.45 hit
    /// nothing; if none is free, the owner's own position is returned.
    /// </summary>
    private PlanetVector JoinPosition(NetPlanetaryActor owner)
    {
        PlanetVector center = owner.Position;
        PlanetVector upward = ActorUp(owner);
        PlanetVector facing = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, owner.View));
        facing = (facing - upward * PlanetVector.Dot(facing, upward)).Normalized;
        PlanetVector right = PlanetVector.Cross(upward, facing).Normalized;
        const int count = 8;
        for (int ring = 0; ring < count; ring++)
        {
            double angle = ring * Math.Tau / count;
            PlanetVector candidate = center + (facing * Math.Cos(angle) + right * Math.Sin(angle)) * 2.5;
            if (!PlanetaryRuntime.ValidGlobalPosition(candidate)) continue;
            if ((owner.Flags & 4) == 0)
            {
                PlanetRayHit ground = _runtime.Universe.Raycast(candidate + upward * 2,-upward, 5, false);
                if (!ground.Hit) continue;
                candidate = ground.Point + upward * 0.04;
            }
            bool spaceAvailable = true;
            for (int step = 0; step < 3; step++)
            {
                PlanetVector feet = candidate + upward * (0.35 + step * 0.55);
                if (_runtime.Universe.SweepSphere(feet, feet, 0.32).Hit) { spaceAvailable = false; break; }
            }
            if (spaceAvailable) return candidate;
        }
        return center;
    }

    /// <summary>
    /// Picks the next pilot in a fixed order, lowest peer first and then lowest local slot, among
    /// the rocket's non-dormant occupants; it returns default when none remain.
    /// </summary>
    private PlanetaryPeerActor ActivePassenger(int index)
        => _occupants.Where(a => ShipIndex(a) == index && !_dormant.Contains(a)).OrderBy(a => a.Peer).ThenBy(a => a.Local).FirstOrDefault();

    /// <summary>
    /// Only solid blocks can collide. Walkers are tested at their body centre, 0.9 above the feet,
    /// against a 1.3 distance, while every rocket, occupied or not, blocks within 2.05 of the cell
    /// centre.
    /// </summary>
    private bool OverlapsActor(PlanetCell cell, BlockType block)
    {
        if (!PlanetaryUniverse.Solid(block)) return false;
        PlanetVector target = PlanetaryUniverse.Body(cell.Body).Center + new PlanetVector(cell.X + .5, cell.Y + .5, cell.Z + .5);
        foreach (NetPlanetaryActor actor in _actors.Values)
        {
            PlanetVector up = ActorUp(actor);
            if (!_occupants.Contains(actor.Id) && PlanetVector.Distance(actor.Position + up * .9, target) < 1.3)
                return true;
        }
        return _runtime.Rockets.Any(ship => PlanetVector.Distance(ship.Position, target) < 2.05);
    }

    /// <summary>
    /// Exiting needs the ship to offer an exit point; when TryExit fails nothing changes. A local
    /// actor who exits is restored as a grounded walker at rest.
    /// </summary>
    private void ToggleMount(PlanetaryPeerActor id)
    {
        if (!_actors.TryGetValue(id, out NetPlanetaryActor? actor)) return;
        if (_occupants.Contains(id))
        {
            int previousIndex = ShipIndex(id);
            if (!Ship(id).TryExit(out PlanetVector exit, out _))
                return;
            exit = _runtime.ExitFeetOnParts(exit);
            _occupants.Remove(id);
            _seatShips.Remove(id);
            _actors[id] = actor with { Position = exit, Velocity = PlanetVector.Zero, Flags = (byte)(actor.Flags & ~1), RocketIndex = -1, Up = null };
            _runtime.EnsureLandingChartAt(exit);
            if (id.Peer == OwnPeer)
            {
                PlanetaryActor local = _runtime.Actor(id.Local);
                local.Mounted = false;
                local.Walker.Restore(new(exit, PlanetVector.Zero, false, false, true));
            }
            // The rocket index is read before the seat is removed, so the pilot handover goes to
            // the rocket that was left.
            if (_pilots[previousIndex] == id) _pilots[previousIndex] = ActivePassenger(previousIndex);
        }
        else
        {
            // Boarding picks the nearest boardable rocket within 5.5 and makes the actor its pilot
            // if the rocket has none.
            int joinIndex = _runtime.NearestBoardableRocket(actor.Position, 5.5);
            if (joinIndex < 0) return;
            ContinuousPlanetaryFlight ship = _runtime.Rockets[joinIndex];
            _occupants.Add(id);
            _seatShips[id] = joinIndex;
            if (_pilots[joinIndex] == default) _pilots[joinIndex] = id;
            _actors[id] = actor with { Position = ship.Position, Velocity = ship.Velocity, Flags = (byte)(actor.Flags | 1), RocketIndex = joinIndex, Up = null };
            if (id.Peer == OwnPeer) _runtime.Actor(id.Local).RocketIndex = joinIndex;
        }
        // Every toggle ends by pushing local pilot slots to the runtime and refreshing its views.
        SyncPilots(); _runtime.RefreshLanViews();
    }

    private void RemoveActor(PlanetaryPeerActor id)
    {
        // The rocket index is read before the seat entry is removed, so the handover looks at the
        // right rocket.
        int removedIndex = ShipIndex(id);
        _actors.Remove(id);
        _occupants.Remove(id);
        _dormant.Remove(id);
        _seatShips.Remove(id);
        if (_pilots[removedIndex] == id) _pilots[removedIndex] = ActivePassenger(removedIndex);
        SyncPilots();
    }

    /// <summary>
    /// The runtime only knows local slot numbers, so a rocket piloted by another peer shows as 0.
    /// </summary>
    private void SyncPilots()
    {
        for (int index = 0; index < 3; index++)
            _runtime.SetLanPilot(index, _pilots[index].Peer == OwnPeer ? _pilots[index].Local : 0);
    }

    /// <summary>
    /// Local gameplay has moved this slot on its own. The slot is unseated, its network state is
    /// taken from the local pose, and any pilot seat it held is handed on.
    /// </summary>
    internal void AdoptLocalGameplayPose(int slot)
    {
        PlanetaryPeerActor id = new(OwnPeer, (byte)slot);
        int removedIndex = ShipIndex(id);
        _occupants.Remove(id); _seatShips.Remove(id); _dormant.Remove(id); _desiredMounted[slot] = false;
        if (_pilots[removedIndex] == id) _pilots[removedIndex] = ActivePassenger(removedIndex);
        NetPlanetaryActor local = LocalActor(slot);
        // Alleen een genuine overname krijgt een nieuwe volgorde; iedere passende
        // klanttick blijft op dezelfde sequence terugsynchroniseren.
        if (Host && _actors.TryGetValue(id, out NetPlanetaryActor? remote)
            && (remote.Position != local.Position || remote.Velocity != local.Velocity || remote.Mounted))
            _placements[id] = checked(_placements.GetValueOrDefault(id) + 1);
        _actors[id] = local with { PlacementSequence = Host ? _placements.GetValueOrDefault(id) : _appliedPlacements[slot] };
        SyncPilots();
    }

    /// <summary>
    /// Host only. Active local slots take their compatibility action. Remote actors are unseated,
    /// set on foot and grounded (flags 16) at their race start, and given a new placement so their
    /// client accepts the move.
    /// </summary>
    internal void AdoptRaceStart(bool reposition = true)
    {
        if (!Host) return;
        RefreshLocalActors();
        foreach (PlanetaryPeerActor id in _actors.Keys.ToArray())
        {
            if (_dormant.Contains(id)) continue;
            if (id.Peer == OwnPeer)
            {
                if (_simulation.IsLocalPlayerActive(id.Local)) _runtime.AdoptCompatibilityAction(id.Local);
                continue;
            }
            NetPlanetaryActor old = _actors[id];
            PlanetVector next = reposition ? _runtime.Legacy.ToGlobal(_simulation.RaceStartForLocal(id.Peer, id.Local)) : old.Position;
            PlanetVector oldUp = _runtime.Universe.NearestBody(old.Position).Up(old.Position);
            PlanetVector nextUp = _runtime.Universe.NearestBody(next).Up(next);
            // Rotates the old view by the turn from the old surface normal to the new one, so the
            // heading relative to the ground is kept.
            Quaternion placedView = Quaternion.Normalize(PlanetaryRuntime.FromTo(oldUp, nextUp) * old.View);
            int startIndex = ShipIndex(id);
            _occupants.Remove(id); _seatShips.Remove(id);
            if (_pilots[startIndex] == id) _pilots[startIndex] = ActivePassenger(startIndex);
            int startedPlacement = checked(_placements.GetValueOrDefault(id) + 1);
            _placements[id] = startedPlacement;
            _actors[id] = old with { Position = next, Velocity = PlanetVector.Zero, View = placedView, Flags = 16, RocketIndex = -1, Controls = default, PlacementSequence = startedPlacement, Up = null };
        }
        SyncPilots(); _runtime.RefreshLanViews();
    }

    private bool SurfaceChartOwns(PlanetCell cell) => TrySurfaceChartCell(cell, out _, out _, out _);

    /// <summary>
    /// Maps a planet cell back to original world coordinates through the first address chart that
    /// accepts it; the outputs are zero when no chart does.
    /// </summary>
    private bool TrySurfaceChartCell(PlanetCell cell, out int x, out int y, out int z)
    {
        foreach (PlanetarySurfaceChart chart in _simulation.World.AddressCharts)
            if (chart.TryToOriginal(cell, _simulation.World.Height, out x, out y, out z)) return true;
        x = y = z = 0; return false;
    }

    /// <summary>
    /// Releases imported overrides on every edited cell that a surface chart maps.
    /// </summary>
    private void ReleaseReceivedChartOverrides()
    {
        if (_simulation.World.AddressCharts.Count == 0) return;
        foreach (PlanetEdit edit in _runtime.Universe.CaptureEdits())
            if (SurfaceChartOwns(edit.Cell)) _runtime.Universe.ReleaseImportedCellOverride(edit.Cell, edit.Block);
    }

    /// <summary>
    /// Client only, for snapshots of the matching world. Town stories and space regions must apply
    /// first, or the snapshot is dropped. If the chart revision changed, received overrides on
    /// chart cells are released. Fleet, seats and actors are then replaced wholesale from the host.
    /// </summary>
    public void ApplySnapshot(NetPlanetarySnapshot snapshot)
    {
        if (Host || snapshot?.MatchesWorld(_simulation.World) != true) return;
        if (snapshot.TownStories is { } storyState
            && !_simulation.World.ApplyTownStoryNetworkState(storyState)) return;
        long surfaceRevision = _simulation.World.SurfaceChartRevision;
        if (snapshot.SpaceRegions is not null && !_simulation.World.TryRestoreSpaceRegions(snapshot.SpaceRegions)) return;
        _runtime.UpdateImportedRevision();
        if (surfaceRevision != _simulation.World.SurfaceChartRevision) ReleaseReceivedChartOverrides();
        _runtime.SharedRocket.Restore(snapshot.Rocket);
        Pilot = snapshot.Pilot;
        // Oude host-snapshots zonder vloot bewaren dezelfde schepen als eerder.
        if (snapshot.Fleet is { Length: 3 } && snapshot.Pilots is { Length: 3 })
            for (int i = 0; i < 3; i++) { _runtime.Rockets[i].Restore(snapshot.Fleet[i]); _pilots[i] = snapshot.Pilots[i]; }
        _occupants.Clear();
        foreach (PlanetaryPeerActor occupant in snapshot.Occupants) _occupants.Add(occupant);
        _seatShips.Clear();
        foreach (NetPlanetarySeat seat in snapshot.Seats) _seatShips[seat.Actor] = seat.RocketIndex;
        _actors.Clear();
        foreach (NetPlanetaryActor actor in snapshot.Actors) _actors[actor.Id] = actor;
        for (int slot = 1; slot <= 4; slot++)
        {
            PlanetaryActor local = _runtime.Actor(slot);
            PlanetaryPeerActor localId = new(OwnPeer, (byte)slot);
            // Captured before RocketIndex is rewritten, so the test below can see that this
            // snapshot ended a ride.
            bool wasMounted = local.Mounted;
            local.RocketIndex = _occupants.Contains(localId) ? ShipIndex(localId) : -1;
            // Een ouder host-bericht mag geen pending mount terugzetten.
            if (_actors.TryGetValue(localId, out NetPlanetaryActor? acknowledged)
                && acknowledged.ActionSequence >= _localActions[slot]) _desiredMounted[slot] = local.Mounted;
            // The local walker is moved on its first placement, on a newer placement, or when it
            // just left a rocket. The view is only taken on the first or a newer placement.
            if (_actors.TryGetValue(localId, out NetPlanetaryActor? sharedActor))
            {
                bool firstPlacement = (_placedLocalMask & (1 << (slot - 1))) == 0;
                bool newerPlacement = sharedActor.PlacementSequence > _appliedPlacements[slot];
                if (firstPlacement || newerPlacement
                    || (wasMounted && !local.Mounted))
                {
                    local.Walker.Restore(new(sharedActor.Position, sharedActor.Velocity,
                        (sharedActor.Flags & 4) != 0, (sharedActor.Flags & 8) != 0, (sharedActor.Flags & 16) != 0)
                    { Up = sharedActor.Up });
                    if (firstPlacement || newerPlacement)
                    { local.ViewOrientation = sharedActor.View; local.PreviousUp = local.Walker.Up; _placedLocalMask |= 1 << (slot - 1); }
                }
                _appliedPlacements[slot] = Math.Max(_appliedPlacements[slot], sharedActor.PlacementSequence);
            }
        }
        SyncPilots();
        // Edits the host has acknowledged are no longer resent.
        _pendingEdits.RemoveAll(e => e.Sequence <= snapshot.EditAck);
        _applying = true;
        try
        {
            // A reset arrives in chunks. Cell states gather until EditRemaining is 0, the last
            // state per cell wins in the overlay, and that overlay replaces the world's edits.
            if (snapshot.ResetEdits)
            {
                _clientReset.Clear();
                _resetting = true;
            }
            if (_resetting)
            {
                _clientReset.AddRange(snapshot.Edits);
                // Bounds the buffer at 8,650,752 edits.
                if (_clientReset.Count > 8_650_752) throw new InvalidOperationException("Planet sync exceeds bounded storage");
                if (snapshot.EditRemaining == 0)
                {
                    Dictionary<PlanetCell, BlockType> overlay = new();
                    foreach (PlanetEdit edit in _clientReset) overlay[edit.Cell] = edit.Block;
                    if (!_runtime.Universe.RestoreEdits(overlay.Select(e => new PlanetEdit(e.Key, e.Value)).ToArray()))
                        throw new InvalidOperationException("Invalid authoritative planet sync");
                    ReleaseReceivedChartOverrides();
                    _clientReset.Clear();
                    _resetting = false;
                }
            }
            else foreach (PlanetEdit edit in snapshot.Edits) if (!SurfaceChartOwns(edit.Cell)) _runtime.Universe.SetCell(edit.Cell, edit.Block);
        }
        finally { _applying = false; }
        _runtime.RefreshLanViews();
        for (int slot = 1; slot <= 4; slot++) if (_simulation.IsLocalPlayerActive(slot)) _runtime.SyncCompatibility(slot);
    }

    /// <summary>
    /// Accepts steps from 0 to 0.25 seconds. On the host, actors and sync state of disconnected
    /// peers are dropped before inputs are read, and inputs from peers no longer connected are
    /// ignored.
    /// </summary>
    public void Tick(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds < 0 || seconds > .25f) throw new ArgumentOutOfRangeException(nameof(seconds));
        RefreshLocalActors();
        if (Host)
        {
            HashSet<int> connected = _server!.ConnectedPeerSlots().ToHashSet();
            foreach (PlanetaryPeerActor id in _actors.Keys.Where(a => a.Peer != OwnPeer && !connected.Contains(a.Peer)).ToArray()) RemoveActor(id);
            foreach (int peer in _peers.Keys.Where(p => !connected.Contains(p)).ToArray()) _peers.Remove(peer);
            foreach ((int peer, NetPlanetaryInput input) in _server.ReadPlanetaryInputs())
                if (connected.Contains(peer)) ReceiveInput(peer, input);
        }
        else
        {
            // Verwerk alle in deze tick aangekomen snapshots.
            while (_client!.ConsumePlanetarySnapshot() is { } delivered) ApplySnapshot(delivered);
        }

        // A rocket without a pilot, or whose pilot has no stored state, advances with default
        // controls.
        for (int index = 0; index < 3; index++)
        {
            PlanetFlightInput pilotInput = default;
            if (_pilots[index] != default && _actors.TryGetValue(_pilots[index], out NetPlanetaryActor? pilot))
                pilotInput = pilot.Controls;
            _runtime.Rockets[index].Advance(pilotInput, seconds);
        }
        foreach (PlanetaryPeerActor occupant in _occupants.ToArray())
            if (_actors.TryGetValue(occupant, out NetPlanetaryActor? actor)) _actors[occupant] = actor with { Position = Ship(occupant).Position, Velocity = Ship(occupant).Velocity, RocketIndex = ShipIndex(occupant) };
        SyncPilots();
        _runtime.RefreshLanViews();
        for (int slot = 1; slot <= 4; slot++) if (_simulation.IsLocalPlayerActive(slot)) _runtime.SyncCompatibility(slot);

        // Sends on a 0.1 second cadence while keeping the remainder. For example, a clock at 0.07
        // plus 0.05 reaches 0.12, a message goes out, and the clock becomes 0.02.
        _sendClock += seconds;
        if (_sendClock < .1) return;
        _sendClock %= .1;
        if (Host)
        {
            // If a snapshot can't be sent, that peer's sync restarts from a full capture at the
            // current journal end, keeping its EditAck.
            foreach (int peer in _server!.ConnectedPeerSlots())
                if (!_server.SendPlanetarySnapshot(peer, CaptureSnapshot(peer, 1024.0)) && _peers.TryGetValue(peer, out PeerSync? sync))
                    _peers[peer] = new() { Initial = _runtime.Universe.CaptureEdits(), Cursor = _journalBase + _journal.Count, EditAck = sync.EditAck };
        }
        else _client!.SendPlanetaryInput(CaptureInput());
    }

    /// <summary>
    /// Per-client sync state. Initial and Cursor are set together whenever sync (re)starts, and
    /// EditAck holds the client's last edit sequence the host has processed.
    /// </summary>
    private sealed class PeerSync { public PlanetEdit[]? Initial; public int Offset, EditAck; public long Cursor; public bool Reset = true; }
}
