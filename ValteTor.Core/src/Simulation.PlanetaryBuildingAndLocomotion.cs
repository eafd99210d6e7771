/*
 * Lets players act on planets: take, carry, bite and set down cake, place single blocks or crafted
 * items, build whole structures, and undo builds. Every placement first checks the target box
 * against local players, remote network actors and rockets. Builds are undone through per-slot
 * stacks in _planetUndo for local slots 1–4, which are filled by PushPlanetaryBuildUndo and
 * emptied by UndoPlanetaryBuild. The same partial class also writes rocket and planet hint
 * strings, keeps figure style and walk animation state for local and remote players, and saves
 * active quest progress as Base64-encoded JSON, with vector checks for loading it back.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Tries three branches in order, and each one returns: take a cake when takeCake is set and
    /// the aimed block is cake; bite an edible cake when none is carried; otherwise place into the
    /// neighbouring cell along the hit normal.
    /// </summary>
    private void PlacePlanetary(int slot, PlanetRayHit aim, bool takeCake)
    {
        var planet = Planetary!.Universe;
        // The cake moves into the hand only if clearing its cell to Air succeeds, so a failed
        // write leaves both the world and the hand as they were.
        if (takeCake && CakeEating.IsCake(aim.Block))
        {
            if (HasCarriedCake(slot))
            {
                LastCraft = "Zet eerst de taart die je draagt neer.";
                return;
            }
            if (planet.SetCell(aim.Cell, BlockType.Air))
            {
                SetCakeCarryBlockForLocal(slot, aim.Block);
                PlanetarySwing(slot);
                LastCraft = "Taart meegenomen · rechtsklik op een vrije ondergrond om neer te zetten.";
            }
            return;
        }
        if (!HasCarriedCake(slot) && CakeEating.IsEdible(aim.Block))
        {
            // The per-slot cooldown is set only after the bitten state is written, so a rejected
            // write does not use up a bite.
            if (_cakeCooldowns[slot] > 0f) return;
            BlockType bitten = CakeEating.NextBite(aim.Block);
            if (!planet.SetCell(aim.Cell, bitten)) return;
            _cakeCooldowns[slot] = CakeBiteCooldown;
            // The counter stops at int.MaxValue instead of wrapping to a negative value.
            if (CakeBites < int.MaxValue) CakeBites++;
            PlanetarySwing(slot);
            LastNoteHz = 523.25f;
            NoteHits++;
            // Portions of the new bitten state decides the message, and 0 means this bite took the
            // last piece.
            int left = CakeEating.Portions(bitten);
            LastCraft = left == 0 ? "Mmm, het laatste stukje taart!" : $"Mmm, een stukje taart! Nog {left} stukjes.";
            return;
        }
        if (EmptyHandsForLocal(slot)) return;
        PlanetVector n = aim.Normal;
        // The target is the hit cell moved by the normal, rounded per axis. A normal of (0.02,
        // 0.99, 0) gives an offset of (0, 1, 0), so the cell above is used; the body stays the
        // same.
        PlanetCell target = aim.Cell with { X = aim.Cell.X + (int)Math.Round(n.X), Y = aim.Cell.Y + (int)Math.Round(n.Y), Z = aim.Cell.Z + (int)Math.Round(n.Z) };
        BlockType occupant = planet.SampleCell(target);
        // Only air or water can be replaced, and this occupant is kept as the undo "before" value.
        if (occupant is not (BlockType.Air or BlockType.Water)) return;
        bool handCake = HasCarriedCake(slot);
        // Slots 2–4 have their own selection, and every other slot, including 1, uses Selected.
        Placeable selected = slot switch { 2 => Selected2, 3 => Selected3, 4 => Selected4, _ => Selected };
        // A carried cake wins over a crafted item, and a crafted item is used only while
        // SelectedCraftedId is non-negative.
        bool craftedItem = !handCake && SelectedCraftedId >= 0;
        BlockType block;
        if (handCake) block = CakeCarryBlockForLocal(slot);
        else if (craftedItem)
        {
            BlockType? customBlock = CraftedPlaceBlock(SelectedCraftedId);
            // A crafted item needs both a block it places as and a positive inventory count; if
            // either is missing, nothing is placed.
            if (!customBlock.HasValue || !Inventory.TryGetValue(SelectedCraftedId, out int craftedCount) || craftedCount <= 0) { LastCraft = "Maak dit voorwerp eerst aan de werkbank."; return; }
            block = customBlock.Value;
        }
        else
        {
            // Structures leave this method here, and TryBuildPlanetaryStructure writes LastCraft
            // itself using the current BuildRotation.
            if (selected.IsStructure) { TryBuildPlanetaryStructure(slot, selected.StructIndex, target, BuildRotation); return; }
            if (selected.IsDevice)
            {
                // Devices are never placed on planets; the message changes with whether the target
                // body has a surface chart.
                LastCraft = World.TryGetSurfaceChart(target.Body, out _) ? "Bouw apparaten in je lokale werkplek bij de eerste landing (64 × 64 meter). Daar werken schakelaars en machines." : "Land eerst en stap uit voor een lokale werkplek met schakelaars en machines.";
                return;
            }
            if (!selected.IsBlock || selected.IsDevice) { LastCraft = "Kies hier een los bouwblok uit het grondstoffenboek."; return; }
            block = selected.Block;
        }
        // Overlap is checked before any write, so a solid block is never set inside a player or a
        // rocket.
        if (PlanetaryPlacementOverlaps(block, target)) { LastCraft = "Hier staat iemand. Kies een vrije plek."; return; }
        // A false result from SetCell is reported as the world edge being reached.
        if (!planet.SetCell(target, block)) { LastCraft = "Hier past geen nieuw blok meer: de grens van deze wereld is bereikt."; return; }
        // After a successful write, a carried cake leaves the hand, and a crafted item takes one
        // from inventory, removing the entry and clearing the hand when it reaches zero. Only
        // plain blocks push a one-cell undo action here.
        if (handCake) SetCakeCarryBlockForLocal(slot, BlockType.Air);
        else if (craftedItem) { int remaining = Inventory[SelectedCraftedId] - 1; if (remaining > 0) Inventory[SelectedCraftedId] = remaining; else { Inventory.Remove(SelectedCraftedId); ClearCraftedHand(); } CraftedItemsPlaced++; }
        else PushPlanetaryBuildUndo(slot, BlockRegistry.Get(block).Name, new[] { new PlanetBuildUndo(target, occupant, block) });
        PlaceCount++;
        PlanetarySwing(slot);
        LastCraft = handCake ? "Taart neergezet · rechtsklik: één stukje eten." : "Geplaatst: " + BlockRegistry.Get(block).Name + " (Ctrl+Z = ongedaan maken)";
    }

    /// <summary>
    /// Pops the newest action for the slot and restores each cell only if it still holds the value
    /// the build wrote and restoring it would not overlap anyone. The other cells are counted as
    /// skipped, and the rest are written in a single TrySetCells. The action leaves the stack even
    /// when nothing is restored.
    /// </summary>
    public bool UndoPlanetaryBuild(int slot = 1)
    {
        // Returns false when there is no planetary session, the slot is outside 1–4, or the slot's
        // stack is null or empty.
        if (Planetary == null || slot is < 1 or > 4 || _planetUndo[slot] is not { Count: > 0 } actions) { LastCraft = "Bouw-undo: niets om terug te zetten"; return false; }
        PlanetBuildAction action = actions[^1]; actions.RemoveAt(actions.Count - 1);
        var edits = new List<PlanetEdit>(action.Cells.Length);
        int skipped = 0;
        foreach (PlanetBuildUndo cell in action.Cells)
        {
            if (Planetary.Universe.SampleCell(cell.Cell) != cell.After || PlanetaryPlacementOverlaps(cell.Before, cell.Cell)) skipped++;
            else edits.Add(new PlanetEdit(cell.Cell, cell.Before));
        }
        // ok is false both when every cell was skipped and when the batch write fails.
        bool ok = edits.Count > 0 && Planetary.Universe.TrySetCells(edits.ToArray());
        // The message picks among four outcomes. For example, with 5 cells where 2 were changed
        // later, 3 are restored, ok is true, and the message reports 2 kept blocks.
        LastCraft = ok ? skipped == 0 ? "Ongedaan gemaakt: " + action.Label + "." : $"Ongedaan: {action.Label}. {skipped} gewijzigde of bezette blokken behouden." : skipped > 0 ? "Deze plek is ondertussen veranderd. De gewijzigde of bezette blokken blijven behouden." : "Dit bouwwerk kon niet worden teruggezet.";
        return ok;
    }

    /// <summary>
    /// Returns 0 for an invalid slot or a slot with no stack yet.
    /// </summary>
    public int PlanetaryBuildUndoAvailable(int slot = 1) => slot is >= 1 and <= 4 ? _planetUndo[slot]?.Count ?? 0 : 0;

    public string? PlanetaryBuildUndoLastLabel(int slot = 1) => slot is >= 1 and <= 4 && _planetUndo[slot] is { Count: > 0 } actions ? actions[^1].Label : null;

    /// <summary>
    /// Adds one undo action, creating the slot's list on first use and stamping it with the next
    /// _buildingOrder value. Empty cell arrays are ignored.
    /// </summary>
    private void PushPlanetaryBuildUndo(int slot, string label, PlanetBuildUndo[] cells)
    {
        if (cells.Length == 0) return;
        List<PlanetBuildAction> actions = _planetUndo[slot] ??= new List<PlanetBuildAction>();
        actions.Add(new PlanetBuildAction(label, cells, ++_buildingOrder));
        int total = 0; foreach (PlanetBuildAction action in actions) total += action.Cells.Length;
        // Drops the oldest actions until at most 12 remain and the total cell count is at most
        // 8,388,608. A thirteenth action pushes out the first. A single action larger than the
        // cell limit is itself removed, leaving the list empty.
        while (actions.Count > 12 || total > 8_388_608) { total -= actions[0].Cells.Length; actions.RemoveAt(0); }
    }

    /// <summary>
    /// Non-solid blocks never overlap. The box of a solid block is the unit cube at body centre
    /// plus cell coordinates, or for edible cake its bounds turned into the cell's face frame.
    /// Players are tested at three points along their up axis, and rockets at their position.
    /// </summary>
    private bool PlanetaryPlacementOverlaps(BlockType block, PlanetCell cell)
    {
        if (!BlockRegistry.IsSolid(block)) return false;
        PlanetBody body = PlanetaryUniverse.Body(cell.Body);
        PlanetVector min = body.Center + new PlanetVector(cell.X, cell.Y, cell.Z), max = min + new PlanetVector(1, 1, 1);
        // Strict comparisons mean a point exactly at the expanded edge does not count as inside.
        bool InsideExpanded(PlanetVector point, double radius) => point.X > min.X - radius && point.X < max.X + radius && point.Y > min.Y - radius && point.Y < max.Y + radius && point.Z > min.Z - radius && point.Z < max.Z + radius;
        if (CakeEating.IsEdible(block) && CakeEating.TryBounds(block, out Vector3 cakeMin, out Vector3 cakeMax))
        {
            PlanetaryCellFrame frame = Planetary!.Universe.CellFrame(cell);
            frame.TransformBounds(ref cakeMin, ref cakeMax);
            // max is built from the unshifted min before min moves, so changing the order of these
            // two lines would move max by the cake offset twice.
            max = min + PlanetVector.From(cakeMax);
            min += PlanetVector.From(cakeMin);
        }
        foreach (PlanetaryActor actor in Planetary!.Actors)
        {
            if (!IsLocalPlayerActive(actor.Slot) || actor.Mounted) continue;
            // Points at heights 0.35, 0.90 and 1.45 along up, each padded by 0.32, stand in for a
            // standing body; mounted and inactive players are ignored.
            for (int i = 0; i < 3; i++) if (InsideExpanded(actor.Position + actor.Walker.Up * (0.35 + i * 0.55), 0.32)) return true;
        }
        var lan = Planetary.NativeLan;
        if (lan != null)
        {
            foreach (NetPlanetaryActor actor in lan.RemoteActors)
            {
                // Actors of this peer are skipped because local actors were already tested above.
                if (actor.Id.Peer == lan.OwnPeer || actor.Mounted) continue;
                // Remote actors carry no walker, so their up axis comes from the nearest body at
                // their position.
                PlanetVector up = Planetary.Universe.NearestBody(actor.Position).Up(actor.Position);
                for (int i = 0; i < 3; i++) if (InsideExpanded(actor.Position + up * (0.35 + i * 0.55), 0.32)) return true;
            }
        }
        // Rockets are tested as one point with a wider 1.05 margin.
        foreach (ContinuousPlanetaryFlight flight in Planetary.Rockets) if (InsideExpanded(flight.Position, 1.05)) return true;
        return false;
    }

    private void SetPlanetaryHotbar(int slot, int index)
    {
        // Building resumes before the hotbar index changes for the slot.
        ResumeBuilding(slot);
        switch (slot) { case 2: HotbarIndex2 = index; break; case 3: HotbarIndex3 = index; break; case 4: HotbarIndex4 = index; break; default: HotbarIndex = index; break; }
    }

    private void PlanetarySwing(int slot)
    {
        switch (slot) { case 2: HandSwing2 = 1f; break; case 3: HandSwing3 = 1f; break; case 4: HandSwing4 = 1f; break; default: HandSwing = 1f; break; }
    }

    /// <summary>
    /// Checks in order for a passenger seat, the universe boundary, blocked thrust, and then the
    /// normal flight line with the destination distance. A distance of 850 shows as "850 m", and
    /// 12,345 shows as 12.3 km.
    /// </summary>
    public string PhysicalRocketHint(int local)
    {
        if (Planetary is null || local is < 1 or > 4) return "";
        PlanetaryActor actor = Planetary.Actor(local); var rocket = Planetary.ShipForActor(local);
        string seat = actor.Cockpit ? "cockpit" : "achter de raket";
        // A negative RocketIndex is clamped to seat 0.
        int seatSlot = Math.Max(0, actor.RocketIndex);
        var lan = Planetary.NativeLan;
        // Over LAN the pilot is matched by own peer and local slot byte; offline it is matched by
        // slot number alone.
        bool drivingPlanet = lan != null ? lan.GetPilot(seatSlot) == new PlanetaryPeerActor(lan.OwnPeer, (byte)local) : Planetary.GetPilot(seatSlot) == local;
        if (actor.Mounted && !drivingPlanet) return $"🚀 Passagier · {rocket.NearestBody.Name} · {rocket.Velocity.Length:0} m/s\nC camera ({seat}) · muis rondkijken · X uitstappen na de landing";
        if (rocket.AtUniverseBoundary) return "Je bent bij de uiterste grens van het heelal.\nKeer om met Spatie/Ctrl en A/D · W/R gas · C camera";
        if (rocket.ThrustBlocked) return "Er zit een blok of wolk in de weg. Kantel met Spatie/Ctrl en stuur met A/D erlangs.\nC camera wisselen · S/F remmen";
        var destination = PlanetaryUniverse.Body(actor.SelectedDestination);
        double distance = Planetary.DestinationDistance(actor.SelectedDestination, rocket.Position);
        string distanceText = distance < 1000 ? $"{distance:0} m" : $"{distance / 1000:0.0} km";
        return $"🚀 {rocket.NearestBody.Name} · doel {destination.Name} ({distanceText}) · {rocket.Velocity.Length:0} m/s\n" +
            (rocket.Landed ? "Geland · W/R opstijgen · X uitstappen" : "W/R gas · S/F remmen en landen · Spatie/Ctrl kantelen · A/D sturen") + $" · C camera ({seat})";
    }

    private void ApplyPlanetaryHints(int local, ref string hint)
    {
        // Leaves the hint unchanged while any overlay, mini game or pointer mode is active.
        if (Planetary is null || AnyOverlayOpen || AnyMiniGameActive || PointerMode) return;
        // A theme park ride sets both the hint and ControlsHint, and overrides everything below.
        if (IsThemeParkRider(local)) { hint = ControlsHint = ThemeParkRideHint(local); return; }
        PlanetaryActor actor = Planetary.Actor(local);
        if (actor.Mounted)
        {
            var lan = Planetary.NativeLan;
            bool drivingPlanet = lan != null ? lan.GetPilot(actor.RocketIndex) == new PlanetaryPeerActor(lan.OwnPeer, (byte)local) : Planetary.GetPilot(actor.RocketIndex) == local;
            ControlsHint = drivingPlanet ? "🚀 W/R gas · S/F remmen/landen · Spatie/Ctrl kantelen · A/D sturen · 1–9 doel · 0 Graafplaneet · C camera · X na landing" : "🚀 Passagier · C camera wisselen · muis rondkijken · X uitstappen na de landing";
            hint = PhysicalRocketHint(local); return;
        }
        // Offers boarding for a rocket within 5.5 of the actor; a negative result means none is
        // near.
        int nearest = Planetary.NearestBoardableRocket(actor.Position, 5.5);
        if (nearest >= 0) { hint = $"🚀 Raket {nearest + 1} · X instappen · bezoek alle planeten · 0 kiest de kleine Graafplaneet"; return; }
        // The dig planet text is used only when no other hint is present, and its width is twice
        // the body radius.
        if (Planetary.Universe.NearestBody(actor.Position).Id == SpaceBody.DigPlanet) hint = string.IsNullOrWhiteSpace(hint) ? $"🪐 Graafplaneet · ongeveer {PlanetaryUniverse.Body(SpaceBody.DigPlanet).Radius * 2:0} blokken breed · graaf naar het midden en vlieg aan de overkant omhoog" : hint;
    }

    private void RefreshPlanetaryHint(int local)
    {
        // InteractHintVersion goes up only when the text really changes, so readers can notice
        // updates by comparing the number.
        string updated = InteractHint; ApplyPlanetaryHints(local, ref updated);
        if (updated != InteractHint) { InteractHint = updated; InteractHintVersion++; }
    }

    private void TryBuildPlanetaryStructure(int slot, int structureIndex, PlanetCell origin, int quarterTurns)
    {
        // Reads the name before building, so the message names the structure whether or not the
        // build succeeds.
        string name = StructureRegistry.All[structureIndex].Name;
        LastCraft = TryBuildPlanetaryStructure(slot, structureIndex, origin, quarterTurns, out string error)
            ? $"Geplaatst: {name} · Ctrl+Z = het hele bouwwerk ongedaan maken."
            : name + " niet gebouwd: " + error;
    }

    /// <summary>
    /// Builds a structure into the planetary universe as one edit. The structure is laid out in the
    /// origin cell's face frame, so its up axis follows the planet surface there. Nothing is
    /// written unless every cell can be set; the whole build becomes one undo step.
    /// </summary>
    private bool TryBuildPlanetaryStructure(int slot, int structureIndex, PlanetCell origin, int quarterTurns, out string error)
    {
        error = "";
        if (Planetary is null) { error = "er is hier geen planeet om op te bouwen."; return false; }
        if (structureIndex < 0 || structureIndex >= StructureRegistry.All.Count) { error = "onbekend bouwwerk."; return false; }
        Structure structure = StructureRegistry.All[structureIndex];
        var plan = new FruitHallPlan();
        try { StructureRegistry.BuildRotated(structure, plan, 0, 0, 0, quarterTurns); }
        catch { error = "het bouwwerk kon niet worden uitgerekend."; return false; }
        PlanetaryUniverse universe = Planetary.Universe;
        PlanetaryCellFrame frame = universe.CellFrame(origin);
        var edits = new List<PlanetEdit>(plan.Cells.Count);
        var undo = new List<PlanetBuildUndo>(plan.Cells.Count);
        foreach (KeyValuePair<(int X, int Y, int Z), BlockType> pair in plan.Cells)
        {
            // Face frames are exact quarter turns, so rounding the rotated offset gives whole cells.
            Vector3 offset = frame.ToWorldDirection(new Vector3(pair.Key.X, pair.Key.Y, pair.Key.Z));
            PlanetCell cell = origin with
            {
                X = origin.X + (int)MathF.Round(offset.X),
                Y = origin.Y + (int)MathF.Round(offset.Y),
                Z = origin.Z + (int)MathF.Round(offset.Z),
            };
            if (!PlanetaryUniverse.CanEditCell(cell) || (byte)pair.Value >= 251) { error = "een deel valt buiten de bouwgrens van deze planeet."; return false; }
            BlockType before = universe.SampleCell(cell);
            if (before == pair.Value) continue;
            if (PlanetaryPlacementOverlaps(pair.Value, cell)) { error = "hier staat iemand in de weg. Kies een vrije plek."; return false; }
            edits.Add(new PlanetEdit(cell, pair.Value));
            undo.Add(new PlanetBuildUndo(cell, before, pair.Value));
        }
        if (edits.Count == 0) { error = "dit bouwwerk staat hier al."; return false; }
        if (!universe.TrySetCells(edits.ToArray())) { error = "de grens van deze wereld is bereikt."; return false; }
        PushPlanetaryBuildUndo(slot, structure.Name, undo.ToArray());
        PlaceCount++;
        PlanetarySwing(slot);
        return true;
    }

    /// <summary>
    /// Returns true when there is no surface chart at x, z. Otherwise the plan is built at the real
    /// position, so its keys are world cells, and each one must lie inside the chart and in 0 ≤ y
    /// &lt; World.Height.
    /// </summary>
    private bool StructureFitsSurfaceChart(int structureIndex, int x, int y, int z, int quarterTurns)
    {
        if (!World.TryGetSurfaceChart(x, z, out PlanetarySurfaceChart chart)) return true;
        var plan = new FruitHallPlan();
        StructureRegistry.BuildRotated(StructureRegistry.All[structureIndex], plan, x, y, z, quarterTurns);
        foreach ((int px, int py, int pz) in plan.Cells.Keys)
            if (!chart.Contains(px, pz) || py < 0 || py >= World.Height) return false;
        return true;
    }

    /// <summary>
    /// An invalid slot falls back to Minifigure.
    /// </summary>
    public PlayerFigureStyle FigureStyleFor(int local = 1) => local is >= 1 and <= 4 ? _playerFigureStyles[local - 1] : PlayerFigureStyle.Minifigure;
    public bool SetPlayerFigureStyle(int local, PlayerFigureStyle style)
    {
        // Only the Minifigure and Friends styles are accepted.
        if (local is < 1 or > 4 || style is not (PlayerFigureStyle.Minifigure or PlayerFigureStyle.Friends)) return false;
        // The dirty flags are raised only when the style really changes.
        if (_playerFigureStyles[local - 1] != style) { _playerFigureStyles[local - 1] = style; SettingsDirty = CharacterEditorDirty = true; }
        return true;
    }
    internal void ResetPlayerFigureStylesForLoad() => Array.Clear(_playerFigureStyles);
    private bool CanWalkLocomotion(int slot)
    {
        var player = LocalPlayer(slot);
        // Walking animation runs only on the ground, and not while flying, swimming, sitting,
        // crouching or in a view-bob vehicle.
        return player.OnGround && !player.Flying && !player.Swimming && !player.Sitting && !player.Crouching && !ViewBobVehicle(slot);
    }
    private void UpdatePlayerLocomotion(int slot, float dt)
    {
        // Friends figures pass 2 as the last argument instead of the 1.4 used elsewhere.
        _playerLocomotion[slot].Update(LocalPlayer(slot).Position, dt, CanWalkLocomotion(slot), FigureStyleFor(slot) == PlayerFigureStyle.Friends ? 2f : 1.4f);
        // Remote players are updated only during slot 1's update, so the work is not repeated for
        // each local slot.
        if (slot != 1 || RemotePlayers == null) return;
        if (RemotePlayers.Count == 0) { _remoteLocomotion.Clear(); return; }
        foreach (var other in RemotePlayers)
        {
            if (!_remoteLocomotion.TryGetValue(other.Slot, out var remote)) _remoteLocomotion.Add(other.Slot, remote = new());
            remote.Update(other.Pos, dt, !other.Sitting && !other.Crouching, 1.4f);
        }
        // Stale remote entries are pruned only when there are more states than remote players.
        if (_remoteLocomotion.Count > RemotePlayers.Count)
        {
            var remove = new List<int>();
            foreach (int key in _remoteLocomotion.Keys) if (!RemotePlayers.Exists(p => p.Slot == key)) remove.Add(key);
            foreach (int key in remove) _remoteLocomotion.Remove(key);
        }
    }
    public PlayerLocomotionPose LocalPlayerLocomotion(int slot = 1)
    {
        // In the lane runner, the phase comes from the distance run (Distance / 1.4 × Tau), and
        // speed is 0 outside the Playing phase.
        if (ArcadeActive && slot == 1 && Arcade.Kind == ArcadeGameKind.LaneRunner)
            return new PlayerLocomotionPose(Arcade.Distance / 1.4f * MathF.Tau, Arcade.Phase == ArcadeRoundPhase.Playing ? Arcade.Speed : 0f, new Vector2(0, 1));
        // Returns the default pose when the slot is invalid or cannot walk.
        return slot is >= 1 and <= 4 && CanWalkLocomotion(slot) ? _playerLocomotion[slot].Pose : default;
    }
    /// <summary>
    /// Sitting or crouching remote players, or ones with no tracked state, get the default pose.
    /// </summary>
    public PlayerLocomotionPose RemotePlayerLocomotion(NetRemotePlayer player) =>
        player.Sitting || player.Crouching || !_remoteLocomotion.TryGetValue(player.Slot, out var state) ? default : state.Pose;

    private static float[] SaveQuestVector(Vector3 position) => new[] { position.X, position.Y, position.Z };

    public string? CaptureActiveQuestState()
    {
        // Saves nothing when there are no quests or more than three.
        if (Quests.Count == 0 || Quests.Count > 3) return null;
        var state = new ActiveQuestSave
        {
            Focused = HasActiveQuest(_focusedQuestTitle) ? _focusedQuestTitle : null,
            StoryCompleted = _storyMissionCompleted,
            Stories = CaptureStoryMissionState(),
            Trail = TrailWaypoints == null ? null : Array.ConvertAll(TrailWaypoints, SaveQuestVector),
            TrailNext = TrailNextIndex,
            TrailComplete = TrailCompleted,
            Cave = CaveRescuePet != null ? SaveQuestVector(CaveRescuePet.Pos) : CaveRescuePos.HasValue ? SaveQuestVector(CaveRescuePos.Value) : null,
            CavePetId = CaveRescuePet?.NetworkId ?? 0,
            CaveComplete = CaveRescueCompleted,
            Rainbow = RainbowFlowerPos.HasValue ? SaveQuestVector(RainbowFlowerPos.Value) : null,
            RainbowFound = RainbowFlowerFound,
            Chest = TreasureChestPos.HasValue ? SaveQuestVector(TreasureChestPos.Value) : null,
            ChestFound = TreasureChestFound,
            Sleep = SleepQuestPos.HasValue ? SaveQuestVector(SleepQuestPos.Value) : null,
            Fishing = FishingQuestPos.HasValue ? SaveQuestVector(FishingQuestPos.Value) : null,
            SaplingBase = SaplingQuestBaseCount,
            TowerBase = TowerBaseY,
            TowerHeight = MaxTowerHeight
        };
        foreach (var quest in Quests)
        {
            // One malformed quest cancels the whole save.
            if (quest == null || quest.Title == null || quest.Read == null) return null;
            // Relative progress subtracts Start. With Start 10, a read of 17 and Target 5,
            // progress is 7 and is clamped to 5; a done quest always saves Target.
            int progress = quest.AbsoluteProgress ? quest.Read(this) : quest.Read(this) - quest.Start;
            state.Quests.Add(new QuestProgressSave
            {
                Title = quest.Title,
                Progress = quest.Done ? quest.Target : Math.Clamp(progress, 0, quest.Target),
                Done = quest.Done
            });
        }
        // Enum keys are stored as ints in the save dictionaries.
        foreach (var kv in FlowerQuestPositions) state.Flowers[(int)kv.Key] = SaveQuestVector(kv.Value);
        foreach (var kv in GemQuestPositions) state.Gems[(int)kv.Key] = SaveQuestVector(kv.Value);
        foreach (var position in SaplingQuestPositions) state.SaplingSpots.Add(SaveQuestVector(position));

        // Serializes through the generated QuestSaveJsonContext, then encodes the UTF-8 bytes as
        // Base64.
        string json = JsonSerializer.Serialize(state, QuestSaveJsonContext.Default.ActiveQuestSave);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Accepts exactly three finite floats whose floored cell lies inside the world. pos is already
    /// set when only the bounds check fails.
    /// </summary>
    private bool ValidQuestVector(float[]? raw, out Vector3 pos)
    {
        pos = default;
        if (raw == null || raw.Length != 3) return false;
        if (!float.IsFinite(raw[0]) || !float.IsFinite(raw[1]) || !float.IsFinite(raw[2])) return false;
        pos = new Vector3(raw[0], raw[1], raw[2]);
        return World.InBounds((int)MathF.Floor(pos.X), (int)MathF.Floor(pos.Y), (int)MathF.Floor(pos.Z));
    }

    /// <summary>
    /// A missing vector counts as valid, since it stands for an absent position.
    /// </summary>
    private bool ValidOptionalQuestVector(float[]? raw) => raw == null || ValidQuestVector(raw, out _);
}
