/*
 * Implements the fruit-and-bakery actions, the garden arcade round, the save format for imported
 * train passengers, race participant ids and the display state of the life-size chess board. Fruit
 * actions pick one nearby target, and the storage window moves fruit directly, through the train
 * cargo or, on a LAN client, as queued host requests. The bakery workflow turns oven, chest,
 * counter and train state into status and reason strings, where an empty reason means the action
 * is allowed. The garden round is created with a fresh seed, fed each seated player's frame input,
 * ticked only from slot 1's frame, and pays its stars once when finished. Imported train
 * passengers load in order: BeginImportedTrainLoad clears, ReadImportedTrainLine parses and holds
 * the list, and FinishImportedTrainLoad validates it and seats the passengers.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>Returns one action for the performer already chosen by the rules.</summary>
    private bool TryUseFruitTarget(NearbyFruitTarget target, int localSlot)
    {
        // Dispatches on the target kind. Any other kind, such as None, gives false without
        // touching the world.
        return target.Kind switch
        {
            NearbyFruitKind.Fruit => TryCollectFruit(target.FruitId, localSlot),
            NearbyFruitKind.Bakery => TryOpenFruitBakery(target.Bakery.X, target.Bakery.Y, target.Bakery.Z, localSlot),
            NearbyFruitKind.Train => TryOpenTrainFruitChest(localSlot),
            _ => false
        };
    }

    /// <summary>Uses the nearest fruit, bakery oven or train chest for a touch action button.</summary>
    public bool TryUseNearbyFruit(int localSlot = 1, bool requireLook = false)
    {
        // Selection and use happen in one step. With requireLook false the nearest target counts
        // even when the player is not looking at it.
        return TryUseFruitTarget(SelectNearbyFruitTarget(localSlot, requireLook), localSlot);
    }
    /// <summary>
    /// The place action requires the player to look at a target. The place counts as handled
    /// whenever a target was found, even if using it then fails.
    /// </summary>
    private bool HandleFruitPlace(RayHit target, int slot)
    {
        NearbyFruitTarget nearby = SelectNearbyFruitTarget(slot, true);
        if (nearby.Kind == NearbyFruitKind.None)
        {
            return false;
        }
        TryUseFruitTarget(nearby, slot);
        return true;
    }
    /// <summary>True when its inventory window is the open fruit storage.</summary>
    public bool FruitStorageOpen
    {
        get
        {
            // && binds tighter than ||, so this reads ChestOpen && (train chest key || (in bounds
            // && block is the bakery)). The bounds check runs before World.Get.
            return ChestOpen
                && (ChestPosKey == TrainFruitChestKey
                || World.InBounds(ChestPos.X, ChestPos.Y, ChestPos.Z)
                && World.Get(ChestPos.X, ChestPos.Y, ChestPos.Z)
                    == BlockType.FruitBakkerij);
        }
    }
    /// <summary>
    /// Rejects a closed chest, a non-fruit item or a count below 1. The train chest goes through
    /// the train cargo. A LAN client only queues a request to the host, so true there means queued,
    /// not moved. Otherwise the transfer runs directly, measured from the storage player's
    /// position.
    /// </summary>
    private bool TransferOpenChestFruit(int item, int count, bool deposit)
    {
        if (!ChestOpen || !FruitLogistics.IsFruit(item) || count < 1) return false;
        if (ChestPosKey == TrainFruitChestKey)
        {
            return deposit
                ? TryLoadFruitToTrain(item, count, FruitStorageLocalSlot)
                : TryUnloadFruitFromTrain(item, count, FruitStorageLocalSlot);
        }
        return LanClientActive
            ? QueueFruitRequest(deposit ? FruitAction.ChestDeposit : FruitAction.ChestWithdraw,
                item, count, ChestPos.X, ChestPos.Y, ChestPos.Z, FruitStorageLocalSlot)
            : TryChestFruitTransferFrom(ChestPos.X, ChestPos.Y, ChestPos.Z, item, count, deposit,
                PlayerByIndex(FruitStorageLocalSlot).Position, Inventory);
    }

    /// <summary>
    /// Works only on chests found in ChestInventories, returning 0 with no message when the key is
    /// missing. The deposit flag only swaps source and destination between the player inventory and
    /// that chest.
    /// </summary>
    private int TransferAllOpenChestFruit(bool deposit)
    {
        if (!ChestInventories.TryGetValue(ChestPosKey, out var chest)) return 0;
        Dictionary<int, int> from = deposit ? Inventory : chest;
        Dictionary<int, int> to = deposit ? chest : Inventory;
        int moved = 0;
        for (int item = 20; item <= 23; item++)
        {
            // Moves as much as the source has and the destination can still stack, with negative
            // counts treated as 0. Example: the source holds 30 and the destination holds 50 with
            // MaxStack 64, so min(30, 14) = 14 are moved.
            int count = Math.Min(Math.Max(0, from.GetValueOrDefault(item)),
                Math.Max(0, MaxStack - to.GetValueOrDefault(item)));
            if (count > 0 && TransferOpenChestFruit(item, count, deposit)) moved += count;
        }
        // Marked dirty even when nothing moved, so the storage view refreshes either way.
        ChestDirty = true;
        // On a LAN client, moved counts queued requests rather than finished transfers, so no
        // result message is written there.
        if (!LanClientActive) LastCraft = moved > 0 ? $"{moved} vruchten verplaatst." : "Geen fruit verplaatst. Kom dichterbij, stop de trein en controleer de voorraad.";
        return moved;
    }
    private static int FruitBakeSecondsRemaining(FruitBakeryState bakery)
    {
        // Baking takes 8 seconds of Elapsed. The tiny epsilon keeps float noise just above a whole
        // number from rounding up a full second. Example: Elapsed 2.5 gives ceil(5.4999) = 6.
        // Elapsed of 8 or more gives 0.
        return (int)MathF.Ceiling(MathF.Max(0f, 8f - bakery.Elapsed - 0.0001f));
    }
    /// <summary>
    /// Returns an empty string when the oven can be used. The positions must be finite and within
    /// Reach. Unless the eye sits on the oven centre, the first block hit by a ray from the eye
    /// must be the oven itself; the extra 0.02 lets the ray reach the block it aims at.
    /// </summary>
    private string FruitWorkflowReachReason(FruitBakeryState bakery, Vector3 feet, Vector3 eye)
    {
        if (!FruitFinite(feet) || !FruitFinite(eye) || !FruitActorWithin(feet, bakery.Center, Reach))
        {
            return "Kom dichter bij de taartoven.";
        }
        Vector3 direction = bakery.Center - eye;
        float length = direction.Length();
        if (length > 0.001f)
        {
            RayHit hit = VoxelRay.Cast(World, eye, direction, length + 0.02f);
            if (!hit.Hit || hit.X != bakery.X || hit.Y != bakery.Y || hit.Z != bakery.Z)
            {
                return "Zorg voor vrij zicht op de taartoven.";
            }
        }
        return "";
    }
    /// <summary>
    /// Checks apply in order: the train exists, the train is stopped (|speed| ≤ 0.5), the train is
    /// within 7 m (49 is 7 squared), it carries some fruit, and the oven has room for at least one
    /// carried kind. Example: the train carries only item 20 and the chest already holds MaxStack
    /// of item 20, so the result is the storage-full reason.
    /// </summary>
    private string FruitDeliverReason(FruitBakeryState bakery, Dictionary<int, int>? chest)
    {
        if (!TrainCartAlive || !FruitFinite(TrainCartPos))
        {
            return "Er staat geen fruittrein bij de oven. Breng je trein naar de losplaats.";
        }
        if (!float.IsFinite(TrainCartSpeed) || MathF.Abs(TrainCartSpeed) > 0.5f)
        {
            return "Stop de trein voordat je de fruitlading lost.";
        }
        if (Vector3.DistanceSquared(TrainCartPos, bakery.Center) > 49f)
        {
            return "De trein staat te ver weg. Parkeer binnen 7 meter van de oven.";
        }

        bool any = false;
        bool roomy = false;
        for (int item = 20; item <= 23; item++)
        {
            // Item ids 20 through 23 are scanned. Both counts are clamped to 0..MaxStack, so a
            // corrupt negative or oversized entry cannot decide the result.
            int loaded = TrainFruitCargo.TryGetValue(item, out int count)
                ? Math.Clamp(count, 0, MaxStack) : 0;
            int stored = chest != null && chest.TryGetValue(item, out int stockpiled)
                ? Math.Clamp(stockpiled, 0, MaxStack) : 0;
            if (loaded <= 0)
            {
                continue;
            }
            any = true;
            if (stored < MaxStack)
            {
                roomy = true;
            }
        }
        if (!any)
        {
            return "De treinkist heeft geen fruit om af te leveren.";
        }
        if (!roomy)
        {
            return "De ovenopslag is vol voor deze fruitlading. Neem eerst fruit uit de opslag mee.";
        }
        return "";
    }
    /// <summary>Prepares nearest-bakery automatics for one active local player and reports train deliveries.</summary>
    public FruitBakeryWorkflow GetFruitBakeryWorkflow(int x, int y, int z, int localSlot = 1)
    {
        // Any failed check, including an unknown block, a different block or no oven state at this
        // position, yields a workflow where everything is disabled and every reason is the same
        // unavailable text.
        if (!FruitLocalSlot(localSlot) || !World.InBounds(x, y, z)
            || !World.TryGetKnownBlock(x, y, z, out BlockType type)
            || type != BlockType.FruitBakkerij
            || !_fruitBakeries.TryGetValue(PackPos(x, y, z), out FruitBakeryState? bakery))
        {
            return new FruitBakeryWorkflow(false, 0, false, false, 0, BlockType.Air,
                false, false,
                "Deze taartoven is niet meer beschikbaar.",
                "Deze taartoven is niet meer beschikbaar.",
                "Deze taartoven is niet meer beschikbaar.")
            {
                AccessReason = "Deze taartoven is niet meer beschikbaar."
            };
        }
        Dictionary<int, int>? chest = ChestInventories.GetValueOrDefault(PackPos(x, y, z));
        int total = chest == null ? 0 : FruitTotal(chest);
        int remainingSeconds = FruitBakeSecondsRemaining(bakery);
        Player player = PlayerByIndex(localSlot);
        string accessReason = FruitWorkflowReachReason(bakery, player.Position, player.Eye);
        // The counter where the cake appears is the cell one up and one toward +Z from the oven.
        // TryTakeCakeFromOpenBakery uses the same offset.
        bool knownUnloadCell = World.TryGetKnownBlock(
            x, y + 1, z + 1, out BlockType unloadType);
        string bakeAutomatic;
        if (accessReason.Length == 0)
        {
            if (!bakery.Running)
            {
                // Nested conditionals choose the reason in this order: fewer than 3 fruit, counter
                // cell unknown, a cake on the counter, any other block on the counter, something
                // standing on the output. Example: total 2 gives "Nog 1 vrucht nodig", where a
                // count of exactly 1 selects the singular word.
                bakeAutomatic = total >= 3
                    ? !knownUnloadCell ? "Kom dichter bij de ovenbalie om de uitgifteplaats te bekijken."
                        : unloadType != BlockType.Air
                            ? CakeEating.IsCake(unloadType)
                                ? "Neem de taart op de ovenbalie eerst mee of eet haar op."
                                : "Maak de ovenbalie vrij voordat je opnieuw bakt."
                        : !FruitOutputFree(bakery)
                            ? "Er staat iemand of een apparaat op de ovenbalie. Maak de uitgifteplaats vrij."
                            : ""
                    : $"Nog {3 - total} {(3 - total == 1 ? "vrucht" : "vruchten")} nodig. Leg fruit in de oven of los de trein.";
            }
            else
            {
                bakeAutomatic = bakery.Blocked
                    ? "Deze taart is gebakken en wacht op een vrije ovenbalie."
                    : $"De oven bakt al. Nog {remainingSeconds} seconden.";
            }
        }
        else
        {
            bakeAutomatic = accessReason;
        }
        // A reach or sight problem also blocks train delivery, so that reason replaces the
        // delivery checks.
        string deliverReason = accessReason.Length > 0 ? accessReason : FruitDeliverReason(bakery, chest);
        string status;
        if (!bakery.Running)
        {
            if (CakeEating.IsFruitCake(unloadType))
            {
                status = $"Taart klaar · {CakeEating.Portions(unloadType)} punten over. Neem haar mee naar je eigen tafel.";
            }
            else
            {
                status = knownUnloadCell && unloadType != BlockType.Air
                    ? "Ovenbalie bezet · maak de uitgifteplaats vrij."
                    : total < 3
                        ? $"{total} van 3 vruchten in de oven · nog {3 - total} nodig."
                        : $"Klaar om te bakken · {total} vruchten in de oven.";
            }
        }
        else
        {
            status = bakery.Blocked
                ? CakeEating.IsCake(unloadType)
                    ? "Nieuwe taart wacht · neem de taart op de balie eerst mee."
                    : "Taart gebakken · maak de ovenbalie vrij. Je fruit blijft bewaard."
                : $"Taart wordt gebakken · nog {remainingSeconds} seconden.";
        }
        // An empty reason string turns into the matching allowed flag. The remaining seconds are
        // reported only while the oven runs.
        return new FruitBakeryWorkflow(true, total, bakery.Running, bakery.Blocked,
            bakery.Running ? remainingSeconds : 0, unloadType,
            bakeAutomatic.Length == 0, deliverReason.Length == 0,
            status, bakeAutomatic, deliverReason)
        {
            CanAccess = accessReason.Length == 0,
            AccessReason = accessReason
        };
    }
    /// <summary>Advances the fruit timers while the single local player browses the storage.</summary>
    public void AdvancePausedFruitStorage(float dt)
    {
        // Runs only in a game without a LAN host or client. The oven and cooldown timers then keep
        // running while the open storage window would otherwise pause the world.
        if (!FruitStorageOpen || LanHostActive || LanClientActive || !float.IsFinite(dt) || dt <= 0f)
        {
            return;
        }
        // Each step is capped at 0.05 s, so a long frame cannot skip a whole bake at once.
        dt = MathF.Min(0.05f, dt);
        AdvanceFruitEatCooldowns(dt); UpdateFruitBakeries(dt);
        AdvanceFruitStorageUi(dt);
        RefreshFruitViews();
    }
    /// <summary>Takes the goal cake from its own cell while its storage is open.</summary>
    public bool TryTakeCakeFromOpenBakery()
    {
        // The train chest has no counter, so only an open oven's storage can hand over a cake.
        if (!FruitStorageOpen || ChestPosKey == TrainFruitChestKey
            || !FruitLocalSlot(FruitStorageLocalSlot))
        {
            LastCraft = "Open de opslag van de taartoven om haar taart mee te nemen.";
            return false;
        }
        if (HasCarriedCake(FruitStorageLocalSlot))
        {
            LastCraft = "Je draagt al een taart. Zet die eerst neer op je eigen tafel.";
            return false;
        }
        int x = ChestPos.X, outputY = ChestPos.Y + 1, outputZ = ChestPos.Z + 1;
        if (!World.TryGetKnownBlock(x, outputY, outputZ, out BlockType output)
            || !CakeEating.IsFruitCake(output))
        {
            LastCraft = "Er staat nog geen gebakken fruittaart op de ovenbalie.";
            return false;
        }

        // Take only the oven's own cake.
        int revision = LastCraftVersion;
        // TryPickUpCake may write its own, more specific LastCraft. The version comparison keeps
        // that message and falls back to the generic one only when nothing new was written.
        if (!TryPickUpCake(x, outputY, outputZ, FruitStorageLocalSlot))
        {
            if (LastCraftVersion == revision)
            {
                LastCraft = "Taart niet meegenomen. Wacht op de host of kom dichter bij de ovenbalie. De taart blijft staan.";
            }
            return false;
        }
        // Closing the window after a successful pickup also stops AdvancePausedFruitStorage for
        // this storage.
        ChestOpen = false;
        ChestDirty = true;
        return true;
    }

    public GardenRound? GardenRound => _garden;
    public bool GardenGameActive => _garden != null;
    public bool HasGardenVenues => HasPermanentArcadeArenas;
    /// <summary>
    /// Needs at least one venue, no LAN client, no native planetary LAN and no remote players in
    /// the room.
    /// </summary>
    public bool CanStartGardenGame => HasGardenVenues && !LanClientActive && Planetary?.NativeLan == null && (RemotePlayers == null || RemotePlayers.Count == 0);
    private bool StartGardenGame(GardenVenue venue, int starter)
    {
        if (!CanStartGardenGame)
        {
            LastCraft = "Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN.";
            return false;
        }
        // Someone else already standing at the station is taken as player two.
        int second = 0;
        // Slots are scanned in order, so the first active, non-busy player within 12 m of the
        // station is seated; the distance is compared in squared form, 144.
        for (int slot = 1; slot <= LocalPlayers; slot++)
        {
            if (slot != starter && IsLocalPlayerActive(slot) && !GameVenueActorBusy(slot)
                && Vector3.DistanceSquared(LocalPlayer(slot).Position, venue.Station) <= 12f * 12f)
            {
                second = slot; break;
            }
        }
        return BeginGardenRound(venue, starter, second);
    }

    private bool BeginGardenRound(GardenVenue venue, int first, int second)
    {
        EndActiveMiniGames();
        // The round counter is pre-incremented, so every start, including a restart at the same
        // venue, gets a new seed. Example: world seed 10 on the first round gives 310 + 7919 =
        // 8229.
        _garden = GardenRounds.Create(venue,
            World.Seed * 31 + ++_gardenRoundsStarted * 7919);
        _garden.SeatSlots[0] = first;
        if (second != 0) _garden.SeatSecondHuman(second);
        _gardenRewarded = false;
        _gardenSaid = "";
        // The array is indexed by slot 1 to 4. Setting every entry to held means a button still
        // down from the start cannot restart a finished round at once.
        Array.Clear(_gardenRestartHeld);
        for (int slot = 1; slot <= 4; slot++) _gardenRestartHeld[slot] = true;  // already holding X at start
        GamesDirty = PauseDirty = true;
        LastCraft = venue.Name + " · " + (second != 0 ? "met z'n tweeën" : _garden.IsAgainstComputer ? "tegen de computer" : "je speelt alleen");
        return true;
    }
    private void EndGardenGame()
    {
        if (_garden == null) return;
        _garden = null; _gardenSaid = "";
        // The waypoint is cleared only when it points at the mini-game goal, so a waypoint the
        // player chose stays.
        if (WaypointFollowMiniGameTarget) { Waypoint = null; WaypointFollowMiniGameTarget = false; }
        GamesDirty = PauseDirty = true;
    }
    private bool RestartGardenGame()
    {
        if (_garden == null) return false;
        GardenRound garden = _garden;
        // Keeps the venue and both seats. A zero second seat restarts without a second human.
        return BeginGardenRound(garden.Venue, garden.SeatSlots[0], garden.SeatSlots[1]);
    }

    /// <summary>Gives one player's frame to the shared game; its goal is also their pathfinding target.</summary>
    private void GardenGameFrame(int slot, ref FrameInput input, float dt)
    {
        GardenRound? garden = _garden;
        if (garden == null) return;
        // A negative side means the slot is only watching. It skips all input handling but still
        // drives the round tick when it is slot 1.
        int side = garden.SideOf(slot);
        if (side >= 0)
        {
            bool shootPressed = input.Jump || input.Break;
            if (input.MountToggle)
            {
                input.MountToggle = false;
                // The result text is read before EndGardenGame clears _garden. The local garden
                // reference stays usable for the name.
                string finished = garden.Finished ? garden.ResultText : "";
                EndGardenGame();
                LastCraft = finished.Length > 0
                    ? finished + " · je kunt weer gewoon lopen."
                    : garden.Name + " gestopt. Je kunt weer gewoon lopen.";
                ClearGardenActionInput(ref input);
                return;
            }
            var player = LocalPlayer(slot);
            // The !(dt > 0f) form also treats a NaN step as lost input. Suspended input and open
            // overlays count as lost input too.
            if (input.InputSuspended || !(dt > 0f) || AnyOverlayOpen)
            {
                garden.SeatLost(slot);
            }
            else if (garden.Finished)
            {
                // Restart needs a fresh tap or keyboard press.
                if (shootPressed && !_gardenRestartHeld[slot] && garden.RestartAllowed)
                {
                    RestartGardenGame();
                    ClearGardenActionInput(ref input);
                    return;
                }
                // Remembers the press state so that only a new press, and not a held button,
                // triggers the restart.
                _gardenRestartHeld[slot] = shootPressed;
            }
            else
            {
                Camera camera = slot == 1 ? Camera : LocalCamera(slot);
                // While SeatInput reports the seat as busy, walking and sprinting are zeroed, so
                // aiming or charging does not also move the player.
                if (garden.SeatInput(slot, player.Position, camera.Forward, shootPressed, dt))
                {
                    input.MoveF = 0;
                    input.MoveS = 0;
                    input.Sprint = false;
                }
            }
            ClearGardenActionInput(ref input);
            // Beyond GardenLeaveDistance outside the court the game ends. The stop message is
            // shown only if the round was still running.
            if (GardenDistanceOutside(garden.Venue, player.Position) > GardenLeaveDistance)
            {
                bool wasFinished = garden.Finished;
                EndGardenGame();
                if (!wasFinished) LastCraft = garden.Name + " gestopt: je bent te ver weggelopen.";
                return;
            }
        }
        // The round is ticked only from slot 1's frame, so several local participants do not
        // advance it more than once per slot-1 frame.
        if (slot == 1) AdvanceGardenRound(garden, dt);
        if (side >= 0)
        {
            Vector3? goal = GardenGoalFor(slot);
            if (goal != null)
            {
                // Pointing the shared waypoint at the goal also gives the pathfinding arrow.
                // Clearing _waypointArmed stops the ordinary waypoint behaviour from taking over.
                Waypoint = goal;
                WaypointFollowMiniGameTarget = true;
                _waypointArmed = false;
            }
        }
    }
    private static void ClearGardenActionInput(ref FrameInput input)
    {
        // Clears every build, jump and vehicle input, so the game's buttons do not also act in the
        // world.
        input.Jump = input.Break = input.Place = input.Pick = input.ToggleFly = input.Crouch = false;
        input.BuildUndo = input.BuildRotate = false;
        input.Throttle = 0;
    }
    /// <summary>Keeps the seated round playing and awards its stars once at the end.</summary>
    private void AdvanceGardenRound(GardenRound round, float dt)
    {
        if (!(dt > 0f) || AnyOverlayOpen) return;
        // A seated slot that is no longer active ends the round for everyone; slot 0 means an
        // empty seat.
        foreach (int slot in round.SeatSlots)
        {
            if (slot != 0 && !IsLocalPlayerActive(slot))
            {
                EndGardenGame();
                LastCraft = round.Name + " gestopt: je medespeler is weg.";
                return;
            }
        }
        // Each tick is capped at 0.1 s.
        round.Tick(MathF.Min(dt, 0.1f));
        // The message is copied to LastCraft only when it changes, so one round message is not
        // rewritten every frame.
        if (round.Message != _gardenSaid)
        {
            _gardenSaid = round.Message;
            if (_gardenSaid.Length > 0) LastCraft = _gardenSaid;
        }
        if (round.Finished && !_gardenRewarded)
        {
            _gardenRewarded = true;
            // && binds tighter than ||. Seat 1 winning always counts, and seat 2 winning counts
            // only when seat 2 is a human, so a win by the computer pays nothing.
            bool firstWon = round.Winner == 1 || round.Winner == 2 && round.SecondHuman;
            if (firstWon && round.StarsWon > 0)
            {
                Stars += round.StarsWon;
                FanfareEvents++;
            }
            string prize = firstWon && round.StarsWon > 0 ? $" +{round.StarsWon} sterren" : "";
            LastCraft = round.ResultText + prize;
            GamesDirty = true;
        }
    }
    private static float GardenDistanceOutside(GardenVenue venue, Vector3 world)
    {
        // Returns how far the point lies outside the court rectangle in venue space, and 0
        // anywhere inside. Example: HalfX 5, local X 8 and local Z inside gives 3.
        Vector3 local = venue.ToLocal(world);
        float x = MathF.Max(0f, MathF.Abs(local.X) - venue.HalfX);
        float z = MathF.Max(0f, MathF.Abs(local.Z) - venue.HalfZ);
        return MathF.Sqrt(x * x + z * z);
    }
    /// <summary>The active game's own goal while its participant is seated.</summary>
    private Vector3? GardenGoalFor(int slot)
    {
        GardenRound? garden = _garden;
        if (garden == null || slot < 1 || slot > 4) return null;
        int side = garden.SideOf(slot);
        if (side < 0) return null;
        // More than 12 m outside the court, the goal becomes the station, so the arrow leads back
        // first.
        if (GardenDistanceOutside(garden.Venue, LocalPlayer(slot).Position) > 12f)
        {
            return garden.Venue.Station;
        }
        Vector3? local = garden.Goal(side);
        return local == null ? null : garden.Venue.ToWorld(local.Value);
    }
    /// <summary>Shared score and charge text for the screen.</summary>
    public string GardenProgressFor(int slot)
    {
        GardenRound? garden = _garden;
        if (garden == null) return "";
        if (garden.Finished) return garden.ResultText;
        // The "0" format rounds the percentage. Example: Power 0.456 shows 46%. Charge text is
        // shown only to the seat that is charging; hold-style games show their power to every
        // slot.
        string charge = garden.Charging && garden.SideOf(slot) == garden.ChargingSeat
            ? $" · kracht {garden.Power * 100f:0}%"
            : garden.Style == GardenActionStyle.Hold && garden.Power > 0
                ? $" · wiebel {garden.Power * 100f:0}%" : "";
        return garden.Name + " · " + garden.Score + charge;
    }
    /// <summary>One direct sentence for this participant's controls and aim.</summary>
    public string GardenInstructionFor(int slot, bool touch = false)
    {
        GardenRound? garden = _garden;
        if (garden == null) return "";
        int side = garden.SideOf(slot);
        if (side < 0) return "Je kijkt deze ronde mee · bij de volgende ronde doe je mee.";
        if (garden.Finished) return MiniGameResultGardenInstruction;
        // The 12 m threshold matches GardenGoalFor, so this warning appears exactly when the arrow
        // points back to the station.
        return GardenDistanceOutside(garden.Venue, LocalPlayer(slot).Position) > 12f
            ? "Je loopt weg van het spel: volg de pijl terug, of druk X om te stoppen."
            : garden.Hint(side, touch);
    }
    /// <summary>Starts following the way to one arcade court.</summary>
    private bool FollowGardenVenue(GardenVenue venue)
    {
        if (!CanStartGardenGame)
        {
            // Without a LAN block, the failure is explained either as LAN being unsupported or as
            // the venue not existing in this world.
            LastCraft = HasGardenVenues
                ? "Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN."
                : "Dit spel staat in de LEGO-stad. Begin een LEGO-wereld om het te spelen.";
            return false;
        }
        if (AnyMiniGameActive)
        {
            LastCraft = "Stop eerst het huidige spel. Daarna kun je naar een andere speelplek lopen.";
            return false;
        }
        if (!ChoosePointOfInterest(new PointOfInterest(venue.StationName, venue.Station, PoiKind.Nature)))
        {
            return false;
        }
        // Measured from the main player. Beyond 220 m the message adds a world-map hint, naming
        // the atlas area found from the venue origin relative to the town plan origin, or a
        // generic area word when no area is found.
        float distance = Vector3.Distance(Player.Position, venue.Station);
        LastCraft = "Volg de pijl naar " + venue.StationName + ". Druk daar op X om te spelen."
            + (distance > 220f ? " Ver weg? Reis met de wereldkaart (Shift+M) naar "
                + (BrickWorldAtlas.AreaAtLocal(venue.Origin.X - BrickRealTownPlan.OriginX, venue.Origin.Z - BrickRealTownPlan.OriginZ)?.Name ?? "dat gebied") + "." : "");
        GamesDirty = true; return true;
    }

    /// <summary>Total time spent streaming the local world, in milliseconds.</summary>
    public double TotalLocalWorldStreamMilliseconds =>
        _totalLocalWorldStreamTicks * 1000.0 / Stopwatch.Frequency;

    public double TotalLocalWorldStreamColumnLoadMilliseconds { get; private set; }

    public long TotalLocalWorldStreamGeneratedColumns { get; private set; }

    /// <summary>Actors whose compatibility footprints require readiness before handoff.</summary>
    public uint LocalWorldStreamPlayerLoadMask => _lastStreamPlayerLoadMask;

    /// <summary>
    /// Returns false only for a mounted, legacy-compatible actor whose finite Y lies more than 16
    /// above World.Height. Example: a height of 256 allows loading up to Y 272. Without Planetary
    /// it is always true.
    /// </summary>
    private bool LoadLocalPlayerGroundDisk(int slot)
    {
        if (Planetary == null) return true;
        var actor = Planetary.Actor(slot);
        return !actor.Mounted || !actor.IsLegacyCompatible || !float.IsFinite(actor.CompatibilityPosition.Y) ||
               actor.CompatibilityPosition.Y <= World.Height + 16f;
    }

    internal void BeginImportedTrainLoad()
    {
        // Clears any list left from an earlier load, so a save without the passenger line seats
        // nobody.
        _pendingImportedTrainPassengers = null;
    }

    internal void WriteImportedTrainLines(List<string> lines)
    {
        var passengers = World.CaptureImportedTrainPassengers();
        // No line is written for an empty list, so the reader never runs and nothing is pending.
        if (passengers.Count == 0) return;
        using var memory = new MemoryStream();
        // Layout is a fixed marker, a count byte, then per passenger a local byte, a model length
        // byte, the UTF-8 model, train, car and seat bytes, and the moved and outside flags. Every
        // count, index and length takes one byte. The writer is closed before ToArray reads the
        // stream.
        using (var binary = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            binary.Write(827348041u);
            binary.Write((byte)passengers.Count);
            foreach (var passenger in passengers)
            {
                byte[] model = Encoding.UTF8.GetBytes(passenger.Model);
                binary.Write((byte)passenger.Local);
                binary.Write((byte)model.Length);
                binary.Write(model);
                binary.Write((byte)passenger.Train);
                binary.Write((byte)passenger.Car);
                binary.Write((byte)passenger.Seat);
                binary.Write(passenger.Moved);
                binary.Write(TownRideOutsideFor(passenger.Local));
            }
        }
        lines.Add("importedTrainPassengers=" + Convert.ToBase64String(memory.ToArray()));
    }

    /// <summary>
    /// Reads the passenger line that WriteImportedTrainLines writes. The passengers are kept
    /// until FinishImportedTrainLoad seats them; a damaged line refuses the save.
    /// </summary>
    internal bool ReadImportedTrainLine(string key, string value)
    {
        // The writer emits mixed case, but this compares lower case, so it matches only keys
        // already lowercased before the call. False means the key belongs to another reader.
        if (key != "importedtrainpassengers") return false;
        var passengers = new List<World.ImportedTrainPassenger>();
        try
        {
            using var binary = new BinaryReader(new MemoryStream(Convert.FromBase64String(value)), Encoding.UTF8);
            if (binary.ReadUInt32() != 827348041u) throw new InvalidDataException("Unknown train passenger data");
            int count = binary.ReadByte();
            for (int i = 0; i < count; i++)
            {
                int local = binary.ReadByte();
                string model = Encoding.UTF8.GetString(binary.ReadBytes(binary.ReadByte()));
                int train = binary.ReadByte(), car = binary.ReadByte(), seat = binary.ReadByte();
                bool moved = binary.ReadBoolean(), outside = binary.ReadBoolean();
                // Locals must be 1 to 4 and models must be non-empty. Locals above the current
                // player count are checked later in FinishImportedTrainLoad.
                if (local is < 1 or > 4 || model.Length == 0) throw new InvalidDataException("Unknown local train passenger");
                passengers.Add(new World.ImportedTrainPassenger(local, model, train, car, seat, moved, outside));
            }
            // Leftover bytes after the last passenger also reject the line.
            if (binary.BaseStream.Position != binary.BaseStream.Length) throw new InvalidDataException("Trailing train passenger data");
        }
        catch (Exception e) when (e is FormatException or EndOfStreamException)
        {
            throw new InvalidDataException("De treinreizigers in de opslag zijn beschadigd.");
        }
        // The list is stored only after the whole line parsed, so a failed line leaves nothing
        // pending.
        _pendingImportedTrainPassengers = passengers;
        return true;
    }

    internal void FinishImportedTrainLoad()
    {
        if (_pendingImportedTrainPassengers == null) return;
        // All passengers are checked before any is restored, so a bad entry refuses the load
        // without seating part of the list.
        foreach (var passenger in _pendingImportedTrainPassengers)
        {
            if (passenger.Local > LocalPlayers) throw new InvalidDataException("Unknown local train passenger");
        }
        World.RestoreImportedTrainPassengers(_pendingImportedTrainPassengers);
        foreach (var passenger in _pendingImportedTrainPassengers)
        {
            // Slot 1 keeps the view choice in CockpitView, inverted from Outside. _townRideOutside
            // is indexed from zero, while _townRideWasOutside is indexed by local number.
            if (passenger.Local == 1)
            {
                CockpitView = !passenger.Outside;
            }
            else
            {
                _townRideOutside[passenger.Local - 1] = passenger.Outside;
            }
            _townRideWasOutside[passenger.Local] = false;
            FollowTownRide(passenger.Local, true);
            Planetary?.AdoptCompatibilityAction(passenger.Local);
        }
        _pendingImportedTrainPassengers = null;
    }

    /// <summary>
    /// Stable race id for one peer's local player.
    /// </summary>
    public static int RaceParticipantId(int peer, int local)
    {
        // Main players use their peer number, clamped to 1..256. Extra locals use 3000 + peer*4 +
        // local - 1. Example: peer 2, local 3 gives 3010. The extremes are 3005 and 4027.
        return local <= 1 ? Math.Clamp(peer, 1, 256) : 3000 + Math.Clamp(peer, 1, 256) * 4 + Math.Clamp(local, 2, 4) - 1;
    }

    internal static bool ValidRaceParticipantId(int id)
    {
        // Accepts 0..256 or the extra-local range, where (id - 3000) % 4 is 1 to 3. A remainder of
        // 0 would be local 1, which never gets an extra-local id.
        return id >= 0 && id <= 256 || id >= 3005 && id <= 4027 && (id - 3000) % 4 != 0;
    }

    private static int RaceIdFromMiniGameId(int id)
    {
        // Id 1 is the host, and 102..104 are the host's locals 2 to 4. Other ids are read as 1000
        // + peer*4 + local - 1. Example: 1009 gives peer 2, local 2, which is race id 3009.
        return id == 1 ? 1
            : id is >= 102 and <= 104 ? RaceParticipantId(1, id - 100)
            : RaceParticipantId((id - 1000) / 4, ((id - 1000) % 4) + 1);
    }

    private bool RaceWinnerOnComputer(int winner, int peer)
    {
        // Counts the peer's own id or any of its extra locals. Example: winner 3009 gives (9)/4 =
        // 2, so peer 2 wins.
        return winner == peer || winner > 3000 && (winner - 3000) / 4 == peer;
    }

    public Vector3 RaceStartForLocal(int peer, int local)
    {
        Vector3 start = RaceStartForSlot(peer);
        if (local <= 1) return start;
        // Each extra local starts 2 further toward -Z: local 2 at -2, local 4 at -6. The Y is
        // reset to one above the ground when that column is in bounds.
        start.Z -= 2 * (Math.Clamp(local, 2, 4) - 1);
        int x = (int)MathF.Floor(start.X), z = (int)MathF.Floor(start.Z);
        if (World.InBounds(x, 1, z)) start.Y = World.GroundHeight(x, z) + 1;
        return start;
    }

    private void BeginLanRaceParticipants()
    {
        // The list is cleared on every machine, but only the host records who started.
        _lanRaceParticipants.Clear();
        if (!LanHostActive) return;
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        foreach ((int id, _) in _miniGameParticipantScratch)
        {
            _lanRaceParticipants.Add(RaceIdFromMiniGameId(id));
        }
    }

    /// <summary>
    /// Returns true when the race ended this call. It stops if any starter has gone. Otherwise the
    /// first starter found at the finish, in gather order, wins.
    /// </summary>
    private bool UpdateLanRaceParticipants(bool canFinish)
    {
        if (!LanHostActive) return false;
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        HashSet<int> present = _miniGameParticipantScratch
            .Select(player => RaceIdFromMiniGameId(player.Id)).ToHashSet();
        if (_lanRaceParticipants.Any(id => !present.Contains(id)))
        {
            RaceActive = false;
            RaceWinner = 0;
            RaceWinnerName = "";
            LastCraft = "De LAN-race is gestopt: een speler is vertrokken. Start samen een nieuwe ronde.";
            return true;
        }
        if (!canFinish) return false;
        foreach ((int participant, Vector3 world) in _miniGameParticipantScratch)
        {
            int id = RaceIdFromMiniGameId(participant);
            if (_lanRaceParticipants.Contains(id) && IsAtRaceFinish(world))
            {
                FinishRace(id, MiniGamePlayerName(participant));
                return true;
            }
        }
        return false;
    }

    // ---------------------------------------------------------------------
    // Life-size chess
    // ---------------------------------------------------------------------
    public bool HasChessVenue => HasBoardGameVenues;
    public ChessGame? ChessBoard => _chess;
    public bool LifeSizeChessActive { get; private set; }
    /// <summary>Host-owned round number; clients use it only to reject older responses.</summary>
    public int ChessRoundId { get; private set; }
    /// <summary>Increases once for every accepted state sent to an online client.</summary>
    public int ChessRevision { get; private set; }
    /// <summary>Continuing person assigned to white; zero means locally controlled.</summary>
    public int ChessWhiteId { get; private set; }
    /// <summary>Continuing person assigned to black; zero means locally controlled.</summary>
    public int ChessBlackId { get; private set; }
    public int ChessHeldFrom => _chessHands.HeldFrom;
    public int ChessHeldBy => _chessHands.HeldBy;
    public IReadOnlyList<int> ChessLegalTargets => _chessTargets;
    public IReadOnlyList<BoardGlide> ChessGlides => _chessHands.Glides;
    public IReadOnlyList<int> ChessCapturedPieces => _chessCaptured;
    public bool ChessPromotionPending => _chessPromotionFrom >= 0;
    /// <summary>
    /// Reads the chosen piece from ChessPromotionPieces at the current promotion index, as an
    /// unsigned value.
    /// </summary>
    public int ChessPromotionPiece => ChessPromotionPieces[_chessPromotionIndex];
    /// <summary>
    /// True while the game is active, black's id is 0, nobody has won and it is black's turn.
    /// </summary>
    public bool ChessThinking => LifeSizeChessActive && ChessBlackId == 0 && _chess != null && _chess.Winner == 0 && !_chess.WhiteTurn;
    public int ChessFocusForLocal(int local) => _chessHands.FocusFor(local);

    /// <summary>The piece shown on one cell, hiding held, gliding and promoting pieces.</summary>
    public int ChessDisplayPiece(int cell)
    {
        // Cells outside 0..63 show nothing, and without a game the start layout is shown. The held
        // piece and the promotion source are hidden. The promotion target shows the chosen piece,
        // positive on white's turn and negative on black's. A glide destination stays empty until
        // its glide ends.
        if (cell is < 0 or >= 64) return 0;
        if (_chess == null) return ChessGame.StartPiece(cell);
        if (cell == ChessHeldFrom || cell == _chessPromotionFrom) return 0;
        if (cell == _chessPromotionTo) return _chess.WhiteTurn ? ChessPromotionPiece : -ChessPromotionPiece;
        foreach (var glide in _chessHands.Glides) if (glide.To == cell) return 0;
        return _chess.Cells[cell];
    }
    private float ChessDisplayHeight(int cell) => ChessVenuePlan.PieceHeight(ChessDisplayPiece(cell));
    public int ChessSideOf(int participant)
        => participant == 0 ? 0 : participant == ChessWhiteId ? 1 : participant == ChessBlackId ? 2 : 0;
    public bool ChessLocalToMove(int local)
        => LifeSizeChessActive && _chess is { Winner: 0 } && ChessSideOf(MiniGameLocalId(local)) is 1 && _chess.WhiteTurn
           || LifeSizeChessActive && _chess is { Winner: 0 } && ChessSideOf(MiniGameLocalId(local)) is 2 && !_chess.WhiteTurn;
    public bool FollowChessVenue()
    {
        // Each failure writes its own message to LastCraft before returning false.
        if (!HasChessVenue) { LastCraft = ChessPlayersOnly; return false; }
        if (AnyMiniGameActive) { LastCraft = "Stop eerst je huidige spel. Loop daarna naar de schaaktuin."; return false; }
        if (!ChoosePointOfInterest(new PointOfInterest("Levensgroot schaken · startplek", ChessVenuePlan.Station,
            PoiKind.Nature))) return false;
        LastCraft = "Volg de pijl naar de schaaktuin. Druk op het bord op X om te spelen. Neem iemand mee om samen te spelen.";
        GamesDirty = true;
        return true;
    }
}
