/*
 * Runs one frame for each split-screen local player (two, three and four) and also rebuilds the
 * set of active quests. Each legacy entry first filters the frame input through the race countdown
 * and then the hide-and-seek preparation step. It then runs that player's frame: brick and
 * activity handlers, seats and pet mounts, vehicles (which can take over the whole frame), walking
 * and looking, the aim ray, hotbar changes, mining, placing, and hand-swing decay. Camera
 * collision runs last. Players three and four share one frame method, which reaches their separate
 * fields through index-based ref accessors; player two has its own copy of the same steps. The
 * quest code clears mission state, shuffles a pool seeded from `_rng` and keeps up to three quests
 * that can start.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private void UpdatePlayer3Legacy(in FrameInput inp, float dt)
    {
        UpdateSplitPlayer(3, in inp, dt);
        // Camera collision runs after the frame, so it corrects the eye position that the frame's
        // movement or vehicle code just set.
        ProtectLocalCamera(3);
    }

    private void UpdatePlayer4Legacy(in FrameInput inp, float dt)
    {
        UpdateSplitPlayer(4, in inp, dt);
        ProtectLocalCamera(4);
    }

    private void UpdateSplitPlayer(int idx, in FrameInput inp, float dt)
    {
        // A player index above the number of local players leaves that player's state untouched
        // for the frame.
        if (LocalPlayers < idx) return;

        // The countdown filter is applied first and its result goes to the hide-and-seek filter,
        // so both can mask input for the same frame.
        FrameInput prepared = HideSeekPreparationInput(
            RaceCountdownInput(in inp, PlayerByIndex(idx)), idx);
        UpdateSplitPlayerFrame(idx, prepared, dt);
    }

    /// <summary>
    /// Keeps a split-screen player's own camera out of the blocks between its eye and the player,
    /// as player one's camera is kept; an aircraft chase camera solves its own collision.
    /// </summary>
    private void ProtectLocalCamera(int local)
    {
        // Only players two to four are handled here, and only while that many local players exist.
        // An aircraft chase camera is skipped because it resolves its own collision.
        if (local is < 2 or > 4 || LocalPlayers < local || HasAircraftChaseCamera(local)) return;
        ref Camera camera = ref TownDriveCamera(local);
        // Collision is resolved along the segment from the player's own eye to the current camera
        // eye, and the result replaces the camera eye in place through the ref.
        camera.Eye = CameraCollision.Resolve(World, PlayerByIndex(local).Eye, camera.Eye);
    }

    private ref RayHit SplitTarget(int idx)
    {
        // Any index other than 3 returns player four's field, and the same holds for the four
        // accessors below. Callers must pass only 3 or 4.
        if (idx == 3) return ref Target3;
        return ref Target4;
    }

    private ref int SplitHotbarIndex(int idx)
    {
        if (idx == 3) return ref HotbarIndex3;
        return ref HotbarIndex4;
    }

    private ref float SplitHandSwing(int idx)
    {
        if (idx == 3) return ref HandSwing3;
        return ref HandSwing4;
    }

    private ref long SplitMiningKey(int idx)
    {
        if (idx == 3) return ref _miningKey3;
        return ref _miningKey4;
    }

    private ref int SplitMiningHits(int idx)
    {
        if (idx == 3) return ref _miningHits3;
        return ref _miningHits4;
    }

    /// <summary>
    /// One frame of split-screen player three or four: the same steps as player two's frame,
    /// on that player's own body, camera, aim, hotbar and mining state.
    /// </summary>
    private void UpdateSplitPlayerFrame(int idx, FrameInput inp, float dt)
    {
        // The cake cooldown advances before the index and player-count guard, so it keeps ticking
        // even for an index the rest of the frame ignores.
        AdvanceCakeCooldown(idx, dt);
        if (idx is < 3 or > 4 || LocalPlayers < idx) return;
        Player player = PlayerByIndex(idx);
        ref Camera camera = ref TownDriveCamera(idx);
        // These refs alias the per-player fields, so every assignment below writes straight into
        // player three's or four's stored state.
        ref RayHit target = ref SplitTarget(idx);
        ref int hotbar = ref SplitHotbarIndex(idx);
        ref float swing = ref SplitHandSwing(idx);

        StreamLocalPlayerWorld(false);
        HandleBrickPartBuilding(idx, ref inp, dt, false);
        HandleBrickEditionFrame(idx, ref inp, dt);
        HandleBrickActivityFrame(idx, ref inp, dt);
        // While brick skiing, the frame ends here and skips movement, aim, hotbar, mining, placing
        // and the hand-swing decay at the end.
        if (IsBrickSkiing(idx)) return;
        UseRealTownDoorForX(idx, ref inp);
        HandleSeatFrame(idx, ref inp, dt);
        bool localPetReady = HandleLocalPetMountFrame(idx, ref inp, dt);
        // When a ride or vehicle owns the player this frame, SplitVehicleUpdate has already set
        // the camera and aim, so the rest of the frame is skipped. A pet that is ready to ride
        // bypasses vehicles altogether.
        if (!localPetReady && SplitVehicleUpdate(idx, in inp, dt)) return;
        // A fly-toggle press that opens or closes a door is consumed here, so it does not also
        // switch flying on or off further down.
        if (!localPetReady && inp.ToggleFly && ToggleRealTownDoorByPlayer(idx))
            inp.ToggleFly = false;
        if (!localPetReady)
        {
            Vector3 flatF = camera.FlatForward;
            Vector3 wish = camera.Right * inp.MoveS + flatF * inp.MoveF;
            // Normalising only above a tiny squared length keeps zero input at zero instead of
            // normalising a zero vector. Diagonal input such as MoveS 1 and MoveF 1 (length about
            // 1.41) is scaled down to length 1, so diagonal walking is not faster.
            if (wish.LengthSquared() > 0.0001f) wish = Vector3.Normalize(wish);
            // The position before moving is passed to the boat-deck support, which can then
            // compare it with where the player ended up.
            Vector3 beforeMove = player.Position;
            if (!_planetaryOwnsMotion)
                player.Update(World, wish, inp.Jump && !player.Flying, inp.Sprint, player.Flying && inp.Jump, inp.Crouch, dt, 1f, 1f, flatF);
            SupportPlayerOnBoatDeck(player, beforeMove, inp.Jump && !inp.Crouch);
            camera.AddLook(inp.LookYaw, inp.LookPitch);
            // Toggling flight also zeroes velocity, so the player does not carry momentum into or
            // out of flight.
            if (inp.ToggleFly) { player.Flying = !player.Flying; player.Velocity = Vector3.Zero; }
            camera.Eye = player.Eye;
            PushRealTownDoor(idx, inp, dt);
        }
        // The chart-aim camera is restored before the ray cast so that the aim target comes from
        // the restored view.
        RestorePlanetaryChartAimCamera(idx, ref camera);
        // The target is cast once here and reused by picking, mining and placing below. Reach caps
        // how far the ray goes.
        target = VoxelRay.Cast(World, camera.Eye, camera.Forward, Reach);

        int hotbarLen = PlaceableRegistry.All.Count;
        if (!WorldEditions.UsesBrickParts(Edition))
        {
            // In editions without brick parts, any hotbar change resumes building. A HotbarSet
            // outside 0..count-1 counts as no change.
            bool switchedHotbar = (inp.HotbarSet >= 0 && inp.HotbarSet < hotbarLen)
                               || inp.HotbarCategoryScroll != 0 || inp.HotbarScroll != 0;
            if (switchedHotbar) ResumeBuilding(idx);
        }
        // Direct selection, then category scroll, then in-category scroll: all three can apply in
        // the same frame, each starting from the previous result.
        if (inp.HotbarSet >= 0 && inp.HotbarSet < hotbarLen) hotbar = inp.HotbarSet;
        if (inp.HotbarCategoryScroll != 0)
            hotbar = PlaceableRegistry.StepHotbarCategory(hotbar, inp.HotbarCategoryScroll);
        if (inp.HotbarScroll != 0)
            hotbar = PlaceableRegistry.StepWithinHotbarCategory(hotbar, inp.HotbarScroll);
        if (inp.Pick && target.Hit)
        {
            // A negative index means the targeted block has no hotbar entry, and then the
            // selection is left unchanged.
            int index = IndexOfTargetBlock(target);
            if (index >= 0)
            {
                hotbar = index;
                ResumeBuilding(idx);
            }
        }

        ref long miningKey = ref SplitMiningKey(idx);
        ref int miningHits = ref SplitMiningHits(idx);
        // Mining progress belongs to a single packed cell. Aiming at nothing or at another cell
        // resets the key to -1 and the hit count to 0, so progress starts over.
        if (miningKey != -1L && (!target.Hit || PackPos(target.X, target.Y, target.Z) != miningKey))
        { miningKey = -1L; miningHits = 0; }
        // Each frame the break input is held over a removable target counts as a swing. MineGate
        // decides from the key and hit count whether this swing finally breaks the block.
        if (inp.Break && target.Hit && TransportRemovalAllowed(target.X, target.Y, target.Z))
        {
            swing = 1f;
            if (MineGate(ref miningKey, ref miningHits, target.X, target.Y, target.Z, target.Block))
            {
                // The block type is kept before the cell is cleared, so the drop, shatter and
                // treasure steps still know what was broken.
                BlockType broken = target.Block;
                BreakBurst(target.X, target.Y, target.Z, broken);
                World.Set(target.X, target.Y, target.Z, BlockType.Air);
                BreakCount++;
                Item? mined = CraftingDb.FromBlock(broken);
                if (mined.HasValue) AddItem((int)mined.Value);
                if (broken == BlockType.Glass || broken == BlockType.Ice)
                    ShatterBurst(broken, new Vector3(target.X + 0.5f, target.Y + 0.5f, target.Z + 0.5f));
                CollectAlbumTreasureAtBrokenBlock(target.X, target.Y, target.Z);
            }
        }

        // Placement handlers run in priority order: carrying or picking up cake (sprint or crouch
        // picks up), cake, fruit, empty hands, crafted items. Each one that takes the press clears
        // Place so later handlers do not act on it too. EmptyHandsForLocal clears it whether or
        // not it was set.
        if (inp.Place && HandleCakeCarryPlace(target, idx, pickUp: inp.Sprint || inp.Crouch)) inp.Place = false;
        if (inp.Place && HandleCakePlace(target, idx)) inp.Place = false;
        if (inp.Place && HandleFruitPlace(target, idx)) inp.Place = false;
        if (EmptyHandsForLocal(idx)) inp.Place = false;
        if (inp.Place && PlaceCraftedForLocal(idx, target)) inp.Place = false;
        if (inp.Place)
        {
            // Any index other than 3 reads player four's selection.
            Placeable sel = idx == 3 ? Selected3 : Selected4;
            if (sel.IsDevice)
            {
                if (TryBuildHotbarDevice(sel, target, idx)) swing = 1f;
            }
            else if (sel.IsAnimal)
            {
                // On failure the builder's message goes to the shared status text.
                if (TryBuildHotbarAnimal(sel, target, player, camera, out _, out string animalMessage)) swing = 1f;
                else LastCraft = animalMessage;
            }
            else if (sel.IsStructure)
            {
                if (TryBuildHotbarStructure(sel, target)) swing = 1f;
            }
            else if (target.Hit && sel.IsBlock &&
                     World.InBounds(target.NX, target.NY, target.NZ) &&
                     (byte)World.Get(target.NX, target.NY, target.NZ) == 0 &&
                     !BlockOverlapsLocalPlayers(sel.Block, target.NX, target.NY, target.NZ))
            {
                // The build-contest scope stays open until the end of this block, so it covers the
                // snapshot, the write and the recording of the placement.
                using var buildScope = BeginBuildContestEdit(idx);
                // The snapshot is captured before World.Set, so the undo history holds the cell's
                // contents from before the placement.
                BuildUndoHistory.Snapshot buildSnapshot = CaptureBlockUndoSnapshot(
                    BlockRegistry.Get(sel.Block).Name, target.NX, target.NY, target.NZ);
                World.Set(target.NX, target.NY, target.NZ, sel.Block);
                PushBuildUndoChanges(buildSnapshot);
                swing = 1f;
                PlaceCount++;
                RecordLocalBuildContestPlacement(idx, buildSnapshot);
            }
        }
        // The swing fades at 5 per second: from 1, with dt 0.05, it drops to 0.75 and reaches 0
        // after 0.2 seconds. It never goes below zero.
        swing = MathF.Max(0f, swing - dt * 5f);
    }

    /// <summary>
    /// Whether a solid block in a cell would overlap the body of any active local player.
    /// </summary>
    private bool BlockOverlapsLocalPlayers(BlockType b, int x, int y, int z)
    {
        // Non-solid blocks can always be placed, even inside a player.
        if (!BlockRegistry.IsSolid(b)) return false;
        // Local player indices run from 1 up to LocalPlayers, so player one's body is checked as
        // well.
        for (int local = 1; local <= LocalPlayers; local++)
        {
            if (!IsLocalPlayerActive(local)) continue;
            Vector3 p = PlayerByIndex(local).Position;
            // Box test: the body spans HalfW on each side in X and Z and Height up from the feet,
            // and the cell spans one unit from its integer corner. Strict comparisons mean that
            // merely touching a face is not an overlap.
            if (p.X + Player.HalfW > x && p.X - Player.HalfW < x + 1 &&
                p.Z + Player.HalfW > z && p.Z - Player.HalfW < z + 1 &&
                p.Y + Player.Height > y && p.Y < y + 1) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when a ride or vehicle took over the player this frame, and by then it has
    /// already set that player's camera and aim. It returns false only when the player is on foot.
    /// Rides are checked first, then the figure car, town ride, town vehicle, town life and
    /// interaction, and finally mounting and driving the shared vehicles.
    /// </summary>
    private bool SplitVehicleUpdate(int idx, in FrameInput inp, float dt)
    {
        // Theme-park rides are handled before boarding and town vehicles.
        if (HandleThemeParkRideFrame(idx, in inp, dt))
        {
            // Index 2 and 3 get their own cameras; any other index uses Camera4. The same mapping
            // is used throughout this method.
            ref Camera rideCamera =
                ref idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4;
            rideCamera.AddLook(inp.LookYaw, inp.LookPitch);
            SetThemeParkRideCamera(idx, ThemeParkRideCockpitView(idx));
            return true;
        }

        if (HandleFigureCarFrame(idx, in inp, dt)) return true;

        // The town handlers get a copy of the input. Changes they make to that copy do not reach
        // the vehicle capture or mount logic below, which read the original inp.
        FrameInput local = inp;
        if (HandleTownRideFrame(idx, ref local, dt))
        {
            ref Camera rideCamera =
                ref idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4;
            rideCamera.AddLook(inp.LookYaw, inp.LookPitch);
            FollowTownRide(idx, false, 0f, 0f);
            return true;
        }

        if (HandleTownVehicleFrame(idx, ref local, dt))
        {
            ref Camera driveCamera =
                ref idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4;
            driveCamera.AddLook(inp.LookYaw, inp.LookPitch);
            FollowTownVehicle(idx);
            return true;
        }
        if (HandleTownLifeFrame(idx, ref local, dt)) return true;
        if (HandleTownInteractionFrame(idx, ref local, dt)) return true;

        Player p = idx switch { 2 => Player2, 3 => Player3, _ => Player4 };
        float camYaw = idx switch { 2 => Camera2.Yaw, 3 => Camera3.Yaw, _ => Camera4.Yaw };

        // The frame's vehicle input is captured before a LAN client follows the network pilot.
        CaptureLocalVehicleFrame(idx, in inp);
        if (LanClientActive) FollowNetworkVehiclePilot(idx);

        Vector3 riderPos;
        float riderYaw, eyeF, eyeUp;

        // LAN clients cannot board or leave vehicles here. Each vehicle type has one split driver
        // field, which holds the player index or 0 when no split player drives it.
        if (inp.MountToggle && !LanClientActive)
        {
            bool aboard = PlaneSplitDriver == idx || HeliSplitDriver == idx || BoatSplitDriver == idx
                       || TrainSplitDriver == idx || RocketSplitDriver == idx || BalloonSplitDriver == idx;
            // Leaving is refused while the vehicle cannot be exited safely, and an instruction is
            // shown instead.
            if (aboard && !VehicleCanExitSafely(LocalVehicleIndex(idx)))
            {
                LastCraft = VehicleExitInstruction(LocalVehicleIndex(idx));
            }
            else if (aboard)
            {
                Vector3 standAt;
                if (PlaneSplitDriver == idx)
                {
                    PlaneSplitDriver = 0;
                    AirplaneVelocity = Vector3.Zero;
                    ResetAircraftControls(AircraftKind.Airplane);
                    AirplanePitch = 0f;
                    standAt = SafeAirplaneDismountSpot();
                }
                else if (HeliSplitDriver == idx)
                {
                    HeliSplitDriver = 0;
                    HelicopterVelocity = Vector3.Zero;
                    ResetAircraftControls(AircraftKind.Helicopter);
                    standAt = SafeFlyingVehicleDismountSpot(0);   // 0 = helicopter footprint
                }
                else if (BoatSplitDriver == idx)
                {
                    BoatSplitDriver = 0;
                    BoatVelocity = Vector3.Zero;
                    standAt = SafeBoatDismountSpot();
                }
                else if (TrainSplitDriver == idx)
                {
                    TrainSplitDriver = 0;
                    TrainCartSpeed = 0f;
                    standAt = SafeDismountSpot(TrainCartPos, 1);
                }
                else if (RocketSplitDriver == idx)
                {
                    RocketSplitDriver = 0;
                    RocketVelocity = Vector3.Zero;
                    RocketPitch = 0f;
                    RocketFiring = false;
                    standAt = SafeFlyingVehicleDismountSpot(1);// 1 = rocket footprint
                }
                else // BalloonSplitDriver == idx
                {
                    BalloonSplitDriver = 0;
                    BalloonVelocity = Vector3.Zero;
                    standAt = SafeFlyingVehicleDismountSpot(2);// 2 = balloon footprint
                }

                // Roll is cleared so the on-foot camera is level again after leaving a vehicle.
                switch (idx) { case 2: Camera2.Roll = 0f; break; case 3: Camera3.Roll = 0f; break; default: Camera4.Roll = 0f; break; }
                // The player is moved to the chosen dismount spot with no velocity and not flying,
                // so they land standing rather than keeping the vehicle's motion.
                p.Position  = standAt;
                p.Velocity  = Vector3.Zero;
                p.Flying    = false;
                LastCraft   = $"🛬 Speler {idx} is uitgestapt!";
                SparkleBurst(standAt + new Vector3(0, 0.8f, 0));
            }
            else
            {
                // The returned code picks the vehicle: 5 airplane, 0 helicopter, 3 boat, 4 train,
                // 1 rocket, 2 balloon. Any other value means nothing is in range, and a hint to
                // walk closer is shown.
                int nearest = NearestBoardableVehicle(p.Position, out _);

                if (nearest == 5)
                {
                    SwitchToNearestAirplane(p.Position);
                    PlaneSplitDriver = idx;
                    AdoptAircraftControls(AircraftKind.Airplane);
                    _planeFlewHigh   = false;
                    AirplaneFlights++;
                    // The camera is turned to face the way the airplane is heading, so the first
                    // frame aboard looks forward.
                    ref var cam = ref (idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4);
                    cam.Yaw = AirplaneYaw;
                    LastCraft = idx == 2
                        ? "✈️ Speler 2 aan boord! Pijltjes = sturen · RShift = omhoog · RCtrl = omlaag"
                        : $"✈️ Speler {idx} aan boord! Zijwaarts-toetsen = sturen · spring = omhoog · buk = omlaag";
                    SparkleBurst(AirplanePos + new Vector3(0, 1f, 0));
                    FanfareEvents++;
                }
                else if (nearest == 0)
                {
                    AdoptAircraftControls(AircraftKind.Helicopter);
                    HeliSplitDriver  = idx;
                    HelicopterTrips++;
                    // In the Parts edition the camera takes the helicopter's heading; in other
                    // editions the helicopter instead turns to the camera's heading.
                    if (Edition == WorldEdition.Parts)
                    {
                        switch (idx)
                        {
                            case 2: Camera2.Yaw = HelicopterYaw; break;
                            case 3: Camera3.Yaw = HelicopterYaw; break;
                            default: Camera4.Yaw = HelicopterYaw; break;
                        }
                    }
                    else HelicopterYaw = camYaw;
                    LastCraft = idx == 2
                        ? "🚁 Speler 2 in de helikopter! Pijltjes ↑↓ = gas · ←→ = draaien · RShift = omhoog · RCtrl = omlaag"
                        : $"🚁 Speler {idx} in de helikopter! Voor/achter = gas · zijwaarts = draaien · spring = omhoog · buk = omlaag";
                    SparkleBurst(HelicopterPos + new Vector3(0, 1f, 0));
                    FanfareEvents++;
                }
                else if (nearest == 3)
                {
                    SwitchToNearestBoat(p.Position);
                    BoatSplitDriver = idx;
                    BoatTrips++;
                    ref var cam = ref (idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4);
                    // The boat camera takes the boat's heading and is given a fixed pitch of
                    // -0.18.
                    cam.Yaw = BoatYaw; cam.Pitch = -0.18f;
                    LastCraft = $"⛵ Speler {idx} in de boot! Voor/achter = varen · zijwaarts = sturen";
                    SparkleBurst(BoatPos + new Vector3(0, 0.8f, 0));
                    FanfareEvents++;
                }
                else if (nearest == 4)
                {
                    TrainSplitDriver = idx;
                    TrainTrips++;
                    LastCraft = $"🚂 Speler {idx} in het treintje! Voor/achter = rijden";
                    SparkleBurst(TrainCartPos + new Vector3(0, 0.8f, 0));
                    FanfareEvents++;
                }
                else if (nearest == 1)
                {
                    RocketSplitDriver = idx;
                    RocketTrips++;
                    // The rocket and the balloon both start facing the camera's heading when
                    // boarded.
                    RocketYaw = camYaw;
                    LastCraft = idx == 2
                        ? "🚀 Speler 2 in de raket! Pijltje ↑ = GAS · ←→ = draaien"
                        : $"🚀 Speler {idx} in de raket! Vooruit = GAS · zijwaarts = draaien";
                    SparkleBurst(RocketPos + new Vector3(0, 1f, 0));
                    FanfareEvents++;
                }
                else if (nearest == 2)
                {
                    BalloonSplitDriver = idx;
                    BalloonTrips++;
                    BalloonYaw = camYaw;
                    LastCraft = idx == 2
                        ? "🎈 Speler 2 in de luchtballon! RShift = stijg · RCtrl = daal · pijltjes = drift"
                        : $"🎈 Speler {idx} in de luchtballon! Spring = stijg · buk = daal · lopen = drift";
                    SparkleBurst(BalloonPos + new Vector3(0, 1f, 0));
                    FanfareEvents++;
                }
                else
                    LastCraft = $"Speler {idx}: loop naar een voertuig en druk nog eens";
            }
        }

        // This driving block runs after the mount toggle, so a player who just boarded is already
        // driven in the same frame. Physics updates run only on the host side, not on a LAN
        // client.
        if (PlaneSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateAirplane(inp, dt, idx);
            }
            if (inp.MountToggle && !AirplaneCanExitSafely)
            {
                LastCraft = AirplaneExitInstruction;
            }
            riderPos = AirplanePos;
            riderYaw = AirplaneYaw;
            // Airplane eye offset: 0.35 forward along the flat heading and 0.72 up from the
            // airplane position.
            eyeF = 0.35f;
            eyeUp = 0.72f;
        }
        else if (HeliSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateHelicopter(inp, dt, idx);
            }
            riderPos = HelicopterPos;
            riderYaw = HelicopterYaw;
            eyeF     = 0.35f;
            eyeUp    = 0.72f;
        }
        else if (BoatSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateBoat(inp, dt, idx);
            }
            // The boat sets its own chase camera and aim target and returns early, skipping the
            // shared rider-eye code below.
            ref var boatCam = ref (idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4);
            boatCam.AddLook(inp.LookYaw, inp.LookPitch);
            if (idx == 2)
            {
                boatCam.Eye = BoatChaseCameraEye(ref boatCam);
                Target2 = VoxelRay.Cast(World, boatCam.Eye, boatCam.Forward, Reach);
            }
            else if (idx == 3)
            {
                boatCam.Eye = BoatChaseCameraEye(ref boatCam);
                Target3 = VoxelRay.Cast(World, boatCam.Eye, boatCam.Forward, Reach);
            }
            else
            {
                boatCam.Eye = BoatChaseCameraEye(ref boatCam);
                Target4 = VoxelRay.Cast(World, boatCam.Eye, boatCam.Forward, Reach);
            }
            return true; // boat handles its own camera
        }
        else if (TrainSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateTrainCart(inp, dt, idx);
            }
            riderPos = TrainCartPos;
            riderYaw = TrainCartYaw;
            eyeF     = 0.15f;
            eyeUp    = 0.8f;
        }
        else if (RocketSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateRocket(inp, dt, idx);
            }
            // The rocket also uses its own camera routine and returns before the shared rider-eye
            // code.
            UpdateSecondaryRocketCamera(idx, in inp);
            return true;
        }
        else if (BalloonSplitDriver == idx)
        {
            if (!LanClientActive)
            {
                UpdateBalloon(inp, dt, idx);
            }
            riderPos = BalloonPilotPosition;
            riderYaw = BalloonYaw;
            eyeF     = 0.1f;
            // The balloon eye sits 1.5 up when expanded city transport is enabled, otherwise 0.7.
            eyeUp    = ExpandedCityTransportEnabled ? 1.5f : 0.7f;
        }
        else
            return false;

        // Only the airplane, helicopter, train and balloon reach this point. The seated pose is
        // cleared because the player is placed by the vehicle instead.
        p.ClearSeatedPose();

        ref var cam2 = ref (idx == 2 ? ref Camera2 : ref idx == 3 ? ref Camera3 : ref Camera4);
        // Player two keeps free look while driving; players three and four have their yaw locked
        // to the vehicle's heading.
        if (idx == 2)
            cam2.AddLook(inp.LookYaw, inp.LookPitch);
        else
            cam2.Yaw = riderYaw;
        AircraftPilotAnchor splitAircraftPilot;
        // An aircraft pilot anchor, when present, gives the exact cockpit eye. Otherwise the eye
        // is offset along the flat forward and up; for the train that is 0.15 forward plus
        // 0.8 upward.
        cam2.Eye = TryGetLocalAircraftPilot(idx, out splitAircraftPilot)
            ? splitAircraftPilot.Eye
            : riderPos + cam2.FlatForward * eyeF + new Vector3(0, eyeUp, 0);
        // The aim is cast from the rider's eye so that targeting matches the vehicle view.
        if (idx == 2)
            Target2 = VoxelRay.Cast(World, cam2.Eye, cam2.Forward, Reach);
        else if (idx == 3)
            Target3 = VoxelRay.Cast(World, cam2.Eye, cam2.Forward, Reach);
        else
            Target4 = VoxelRay.Cast(World, cam2.Eye, cam2.Forward, Reach);
        return true;
    }

    private void UpdatePlayer2Legacy(in FrameInput inp, float dt)
    {
        // Player two is skipped entirely in single-player games.
        if (LocalPlayers < 2) return;

        FrameInput prepared = HideSeekPreparationInput(
            RaceCountdownInput(in inp, Player2), 2);
        UpdatePlayer2Frame(prepared, dt);
        ProtectLocalCamera(2);
    }

    private void UpdatePlayer2Frame(FrameInput inp, float dt)
    {
        AdvanceCakeCooldown(2, dt);

        // As in the shared split frame, the cake cooldown ticks before the player-count guard.
        if (LocalPlayers < 2) return;

        StreamLocalPlayerWorld(false);
        HandleBrickPartBuilding(2, ref inp, dt, false);
        HandleBrickEditionFrame(2, ref inp, dt);
        HandleBrickActivityFrame(2, ref inp, dt);
        if (IsBrickSkiing(2)) return;
        UseRealTownDoorForX(2, ref inp);
        HandleSeatFrame(2, ref inp, dt);
        bool localPetReady = HandleLocalPetMountFrame(2, ref inp, dt);
        // Voertuigen nemen de beweging even over: rijden, lopen en deuren mogen
        // niet tegelijk dezelfde besturing verwerken.
        if (!localPetReady && SplitVehicleUpdate(2, in inp, dt)) return;
        // A fly toggle used to operate a door is consumed so it does not also change flying.
        if (!localPetReady && inp.ToggleFly && ToggleRealTownDoorByPlayer(2))
            inp.ToggleFly = false;
        if (!localPetReady)
        {
            Vector3 flatF = Camera2.FlatForward;
            Vector3 wish = Camera2.Right * inp.MoveS + flatF * inp.MoveF;
            // Same normalisation as the split frame: tiny input stays zero, and diagonal input is
            // scaled to unit length.
            if (wish.LengthSquared() > 0.0001f) wish = Vector3.Normalize(wish);
            Vector3 player2BeforeMove = Player2.Position;
            // Skipped while planetary motion owns the player; deck support, look and eye update
            // still run.
            if (!_planetaryOwnsMotion)
                Player2.Update(World, wish, inp.Jump && !Player2.Flying, inp.Sprint, Player2.Flying && inp.Jump, inp.Crouch, dt, 1f, 1f, flatF);
            SupportPlayerOnBoatDeck(Player2, player2BeforeMove, inp.Jump && !inp.Crouch);

            Camera2.AddLook(inp.LookYaw, inp.LookPitch);
            if (inp.ToggleFly) { Player2.Flying = !Player2.Flying; Player2.Velocity = Vector3.Zero; }
            Camera2.Eye = Player2.Eye;
            PushRealTownDoor(2, inp, dt);
        }
        RestorePlanetaryChartAimCamera(2, ref Camera2);
        // Player two's aim ray, used below for picking, mining and placing.
        Target2 = VoxelRay.Cast(World, Camera2.Eye, Camera2.Forward, Reach);

        int hotbarLen = PlaceableRegistry.All.Count;
        if (!WorldEditions.UsesBrickParts(Edition))
        {
            bool switchedHotbar = (inp.HotbarSet >= 0 && inp.HotbarSet < hotbarLen)
                               || inp.HotbarCategoryScroll != 0 || inp.HotbarScroll != 0;
            if (switchedHotbar) ResumeBuilding(2);
        }

        // Direct selection, category scroll and in-category scroll apply in this order, and each
        // can build on the one before in the same frame.
        if (inp.HotbarSet >= 0 && inp.HotbarSet < hotbarLen) HotbarIndex2 = inp.HotbarSet;
        if (inp.HotbarCategoryScroll != 0)
            HotbarIndex2 = PlaceableRegistry.StepHotbarCategory(
                HotbarIndex2, inp.HotbarCategoryScroll);
        if (inp.HotbarScroll != 0)
            HotbarIndex2 = PlaceableRegistry.StepWithinHotbarCategory(
                HotbarIndex2, inp.HotbarScroll);

        if (inp.Pick && Target2.Hit)
        {
            int idx = IndexOfTargetBlock(Target2);
            if (idx >= 0)
            {
                HotbarIndex2 = idx;
                ResumeBuilding(2);
            }
        }

        // ── MINING ──
        if (_miningKey2 != -1L)
        {
            // Moving the aim off the cell being mined resets both the mining key and the hit
            // count, so partial progress never carries over to another block.
            if (!Target2.Hit || PackPos(Target2.X, Target2.Y, Target2.Z) != _miningKey2)
            { _miningKey2 = -1L; _miningHits2 = 0; }
        }
        if (inp.Break && Target2.Hit && TransportRemovalAllowed(Target2.X, Target2.Y, Target2.Z))
        {
            HandSwing2 = 1f;
            // MineGate receives the key and hit count by ref, so it can advance or reset them as
            // it decides whether this hit breaks the block.
            if (MineGate(ref _miningKey2, ref _miningHits2,
                             Target2.X, Target2.Y, Target2.Z, Target2.Block))
            {
                BlockType broken = Target2.Block;
                BreakBurst(Target2.X, Target2.Y, Target2.Z, broken);
                World.Set(Target2.X, Target2.Y, Target2.Z, BlockType.Air);
                BreakCount++;
                Item? mined = CraftingDb.FromBlock(broken);
                if (mined.HasValue) AddItem((int)mined.Value);
                if (broken == BlockType.Glass || broken == BlockType.Ice)
                    ShatterBurst(broken, new Vector3(Target2.X + 0.5f, Target2.Y + 0.5f, Target2.Z + 0.5f));
                CollectAlbumTreasureAtBrokenBlock(Target2.X, Target2.Y, Target2.Z);
            }
        }

        // ── PLACE ──
        if (inp.Place)
        {
            // Handlers are tried in a fixed order, and each consumed press clears Place so that
            // only one of them acts.
            if (HandleCakeCarryPlace(Target2, 2,
                    pickUp: inp.Sprint || inp.Crouch))
                inp.Place = false;
        }
        if (inp.Place && HandleCakePlace(Target2, 2)) inp.Place = false;
        if (inp.Place && HandleFruitPlace(Target2, 2)) inp.Place = false;
        // Clears the press whether or not an earlier handler already did.
        if (EmptyHandsForLocal(2)) inp.Place = false;
        if (inp.Place && PlaceCraftedForLocal(2, Target2)) inp.Place = false;
        if (inp.Place)
        {
            Placeable sel = Selected2;
            if (sel.IsDevice)
            {
                if (TryBuildHotbarDevice(sel, Target2, 2)) HandSwing2 = 1f;
            }
            else if (sel.IsAnimal)
            {
                if (TryBuildHotbarAnimal(sel, Target2, Player2, Camera2,
                        out _, out string animalMessage))
                    HandSwing2 = 1f;
                else LastCraft = animalMessage;
            }
            else if (sel.IsStructure)
            {
                if (TryBuildHotbarStructure(sel, Target2)) HandSwing2 = 1f;
            }
            else if (Target2.Hit && sel.IsBlock &&
                     World.InBounds(Target2.NX, Target2.NY, Target2.NZ) &&
                     (byte)World.Get(Target2.NX, Target2.NY, Target2.NZ) == 0 &&
                     !BlockOverlapsPlayer(sel.Block, Target2.NX, Target2.NY, Target2.NZ) &&
                     !BlockOverlapsP2(sel.Block, Target2.NX, Target2.NY, Target2.NZ))
            {
                using var buildScope = BeginBuildContestEdit(2);
                BuildUndoHistory.Snapshot buildSnapshot = CaptureBlockUndoSnapshot(
                    BlockRegistry.Get(sel.Block).Name,
                    Target2.NX,
                    Target2.NY,
                    Target2.NZ);
                // Written only after the undo snapshot, so the snapshot holds the cell's prior
                // contents.
                World.Set(Target2.NX, Target2.NY, Target2.NZ, sel.Block);
                PushBuildUndoChanges(buildSnapshot);
                HandSwing2 = 1f;
                PlaceCount++;
                RecordLocalBuildContestPlacement(2, buildSnapshot);
            }
        }

        // Decays at 5 per second to a floor of zero, so a full swing fades out over 0.2 seconds.
        HandSwing2 = MathF.Max(0f, HandSwing2 - dt * 5f);
    }

    /// <summary>
    /// The same box overlap as BlockOverlapsLocalPlayers, but only for player two and without an
    /// active check. Each axis exits early once the body and the cell are separated: with a cell at
    /// x 5 the cell spans 5 to 6, so a body whose right edge is at 5.0 or less does not overlap.
    /// </summary>
    private bool BlockOverlapsP2(BlockType b, int x, int y, int z)
    {
        if (!BlockRegistry.IsSolid(b)) return false;
        Vector3 p = Player2.Position;
        if (p.X + Player.HalfW <= x || p.X - Player.HalfW >= x + 1) return false;
        if (p.Z + Player.HalfW <= z || p.Z - Player.HalfW >= z + 1) return false;
        if (p.Y + Player.Height <= y || p.Y >= y + 1) return false;
        return true;
    }

    public void RerollQuests()
    {
        // Mission props and tracking from the old quests are cleared first, so the Setup calls of
        // the new quests start from a clean state.
        ResetQuestMissionState();
        Quests.Clear();
        // Clearing the built flag is what lets BuildQuestsIfNeeded actually rebuild rather than
        // return at once.
        _questsBuilt = false;            // bouw een verse set bij de volgende build
        BuildQuestsIfNeeded();            // ...en doe dat nu meteen
        LastCraft    = "🎲 3 nieuwe missies klaar! Zie Z om ze te bekijken.";
        QuestsDirty  = true;
    }

    /// <summary>
    /// Clear active mission state while loading an older or unrelated save.
    /// </summary>
    public void ClearActiveQuestStateForLoad()
    {
        // Unlike a reroll, this also resets story progress and waypoint following, and it does not
        // rebuild. The next BuildQuestsIfNeeded call builds a new set.
        _storyMissionCompleted = 0;
        ResetQuestMissionState();
        Quests.Clear();
        _questsBuilt = false;
        QuestsDirty = true;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        // -1 marks that there is no current quest target distance.
        QuestTargetDist = -1f;
    }

    private void ResetQuestMissionState()
    {
        // Story missions are reset alongside the side-mission props below.
        ResetStoryMissions();
        _focusedQuestTitle = null;

        // Temporary mission props and tracking lists may not survive in a
        // new generation or a save with different quest flags.
        TrailWaypoints = null;
        // The trail index, completion count and recovery retry all go back to zero along with the
        // cleared waypoints.
        TrailNextIndex = 0;
        TrailCompleted = 0;
        _trailNeedsRecovery = false;
        _trailRecoveryRetry = 0f;
        CaveRescuePet = null;
        CaveRescuePos = null;
        CaveRescueCompleted = 0;
        RainbowFlowerPos = null;
        RainbowFlowerFound = 0;
        TreasureChestPos = null;
        TreasureChestFound = 0;
        SleepQuestPos = null;
        FishingQuestPos = null;
        // The position lists are emptied in place rather than replaced.
        FlowerQuestPositions.Clear();
        GemQuestPositions.Clear();
        SaplingQuestPositions.Clear();
        // The sapling baseline is set to the current planted count, so a later sapling mission can
        // measure from this point.
        SaplingQuestBaseCount = SaplingsPlanted;
    }

    private void BuildQuestsIfNeeded()
    {
        // Once built, the set stays until something clears this flag, as a reroll or a load does.
        if (_questsBuilt) return;
        _questsBuilt = true;                 // meteen — zodat missie-bouw niet oneindig recurseert

        // Pool van missie-definities: game events + een paar leuke extra’s.
        int seed = _rng;                     // deterministische "daily quests" per wereld-seed
        // Quests whose titles are flagged as story missions are removed, so the three picks come
        // only from the rest of the edition-filtered pool.
        var pool = CreateQuestPool()
            .Where(q => !IsStoryMissionTitle(q.Title))
            .ToArray();
        // shuffle
        for (int i = 0; i < pool.Length; i++)
        {
            // Each step advances the seed with a fixed multiply-and-add, so the same starting
            // `_rng` always yields the same order.
            seed = seed * 1103515245 + 12345;
            // Shifting right by 8 drops the low bits, and the uint cast keeps j inside 0..Length-1
            // even when seed is negative. An empty pool never reaches this line, so there is no
            // modulo by zero.
            int j = (int)((uint)(seed >> 8) % (uint)pool.Length);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        // pak de eerste 3 (of minder als er < 3 zijn) die niet af zijn
        int taken = 0;
        // Stops after three quests, or earlier when the pool runs out.
        for (int i = 0; i < pool.Length && taken < 3; i++)
        {
            var q = pool[i];
            // Latched or absolute quests whose reading has already reached the target are skipped,
            // since they would start already finished.
            if ((q.Latched || q.AbsoluteProgress) && q.Read(this) >= q.Target) continue;
            // Setup runs before the readiness check, because the check looks at whatever Setup
            // prepared. A quest that is not ready is skipped even though its Setup has already
            // run.
            q.Setup?.Invoke(this);           // alleen missies kiezen die ook echt startbaar zijn
            if (!QuestSetupReady(q.Title)) continue;
            // Absolute quests count from 0; the others record the current reading, so progress is
            // measured from the moment they were picked. For example, with PlaceCount at 40 when
            // the block quest is chosen, Start becomes 40.
            q.Start = q.AbsoluteProgress ? 0 : q.Read(this);
            Quests.Add(q);
            taken++;
        }
        QuestsDirty = true;
    }

    /// <summary>The complete finite story-plus-side-mission catalogue.  The
    /// public quest command still chooses only three of these at a time.</summary>
    private Quest[] CreateQuestPool(bool includeDisallowed = false)
        => CreateMixedQuestPool(SideMissions(), includeDisallowed);

    /// <summary>
    /// Side missions, also read without a world to build <see cref="QuestCatalog"/>.
    /// </summary>
    private static Quest[] SideMissions()
    {
        // Each entry gives title, target, reward, reader and optional setup. The tower quest's
        // setup records the player's height as the base and resets the maximum height, so its
        // reader returns 1 once a height of 25 is reached.
        var sideMissions = new[]
        {
            MakeQuest("Plaats 10 blokken", 10, 3, s => s.PlaceCount),
            MakeQuest("Verzamel 5 sterren", 5, 5, s => s.Stars),
            MakeQuest("Combineer 3 grondstoffen", 3, 3, s => s.CraftCount),
            MakeQuest("Gooi 5 sneeuwballen", 5, 3, s => s.SnowballsThrown),
            MakeQuest("Loop 50 meter", 50, 3, s => (int)s.DistanceWalked),
            MakeQuest("Tem 1 dier", 1, 5, s => s.TamedPetCount, s => s.SetupAnimalTamingMission(1)),
            MakeQuest("Maak 1 foto", 1, 2, s => s.PhotosTaken),
            MakeQuest("Vis 1 keer", 1, 3, s => s.FishCaught, s => s.SetupFishingMission()),
            MakeQuest("Ontdek 5 recepten", 5, 5, s => s.Discovered.Count, late: true),
            MakeQuest("Bouw een toren tot de wolken", 1, 8,
                s => s.MaxTowerHeight >= 25 ? 1 : 0,
                s => { s.TowerBaseY = s.Player.Position.Y; s.MaxTowerHeight = 0; }),
            MakeQuest("Volg de glittersporen", 1, 6, s => s.TrailCompleted,
                s => s.SetupTrailMission()),
            MakeQuest("Red het diertje uit de grot", 1, 10, s => s.CaveRescueCompleted,
                s => s.SetupCaveRescueMission()),
            MakeQuest("Vind de regenboog-bloem", 1, 7, s => s.RainbowFlowerFound,
                s => s.SetupRainbowFlowerMission()),
            MakeQuest("Vind de verstopte schatkist", 1, 12, s => s.TreasureChestFound,
                s => s.SetupTreasureChestMission()),
            MakeQuest("Vang 5 vlinders", 5, 6, s => s.ButterfliesCaught,
                s => s.SetupButterflyMission()),
            MakeQuest("Plant 5 boompjes", 5, 5, s => s.SaplingsPlanted,
                s => s.SetupPlantSaplingsMission()),
            MakeQuest("Verzamel 4 bloem-kleuren", 4, 5, s => s.FlowerColorsCollected,
                s => s.SetupFlowerColorsMission(), late: true),
            MakeQuest("Tem 3 verschillende dieren", 3, 8, s => s._uniqueTamedSpecies.Count,
                s => s.SetupAnimalTamingMission(3, true), late: true),
            MakeQuest("Slaap 3 nachten", 3, 5, s => s.NightsSlept,
                s => s.SetupSleepMission()),
            MakeQuest("Verzamel alle 4 edelstenen", 4, 8, s => s.GemsCollectedCount,
                s => s.SetupGemCollectionMission(), late: true),
            MakeQuest("Vang een vallende ster", 1, 9, s => s.FallingStarsCaught,
                s => s.SetupFallingStarMission()),
            MakeQuest("Richt je kamer in (3 meubels)", 3, 8,
                s => s.NearbyFurnitureKinds(), s => { }, late: true)
        };
        return sideMissions;
    }

    /// <summary>
    /// Late missions read a total that the world already holds (recipes found, colours, species,
    /// gems, furniture), so they count from zero instead of from the moment they are chosen.
    /// </summary>
    private static Quest MakeQuest(string title, int target, int reward, Func<Simulation, int> read,
        Action<Simulation> setup = null, bool late = false)
        => new() { Title = title, Target = target, Reward = reward, Read = read, Setup = setup, AbsoluteProgress = late };

    /// <summary>
    /// Side missions followed by the story missions; quests the edition does not allow are left
    /// out unless includeDisallowed is set.
    /// </summary>
    private Quest[] CreateMixedQuestPool(Quest[] sideMissions, bool includeDisallowed)
        => sideMissions.Concat(StoryMissionQuests())
            .Where(q => includeDisallowed || GameEditionRules.QuestAllowed(Edition, q.Title))
            .ToArray();

    /// <summary>
    /// Every quest title with its target and reward: the side missions and then the story
    /// missions.
    /// </summary>
    public static readonly QuestCatalogEntry[] QuestCatalog =
        SideMissions().Select(q => new QuestCatalogEntry(q.Title, q.Target, q.Reward))
            .Concat(StoryMissionBook.Entries).ToArray();

    private string CurrentQuestTitle()
    {
        // Returns the first unfinished quest in list order, or an empty string when the list is
        // empty or every quest is done.
        foreach (var q in Quests)
            if (!q.Done) return q.Title;
        return "";
    }

    /// <summary>
    /// Return the grounded top of the voxel column at a quest's horizontal
    /// destination. Rescue, hike and collectible markers must render where a
    /// player can walk, not at the raw mission foot point.
    /// </summary>
    private Vector3 GroundedQuestGuide(float dx, float dz)
    {
        // The destination is an offset from spawn, kept 4 units inside each world edge. For
        // example, with spawn X 10 and dx -20 the raw value -10 is clamped to 4.
        float x = Math.Clamp(SpawnPos.X + dx, 4f, World.SizeX - 4f);
        float z = Math.Clamp(SpawnPos.Z + dz, 4f, World.SizeZ - 4f);
        int bx = (int)MathF.Floor(x);
        int bz = (int)MathF.Floor(z);
        // Uses the ground height of the floored column when it is in bounds, and falls back to the
        // spawn height otherwise.
        float y = World.InBounds(bx, 0, bz) ? World.GroundHeight(bx, bz) : SpawnPos.Y;
        return new Vector3(x, y, z);
    }
}
