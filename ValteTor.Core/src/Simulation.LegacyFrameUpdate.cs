/*
 * Runs one frame of the legacy update for the shared world, driven by one FrameInput and a time
 * step dt. Everything runs in a fixed order that other steps depend on. World systems tick first:
 * the clock, sleep, day and season changes, weather and vehicles. The input then passes through a
 * chain of mode handlers, and any of them can clear a flag so later steps ignore it. Next come
 * player motion, camera placement and the block ray, then breaking and placing, panel and settings
 * toggles, getting in and out of vehicles, and finally a long run of timer-driven rewards, ambient
 * events and particles.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValteTor.Core;
    public sealed partial class Simulation
    {
        /// <summary>
        /// Advances the whole simulation by dt seconds; the timers below count in the same unit, so
        /// a value of 60 means once a minute. Local UI contexts other than the first may only call
        /// this with a dt of zero.
        /// </summary>
        void UpdateLegacy(FrameInput inp, float dt)
        {
            // A _localUiSlot above 1 means this pass runs inside another local player's UI
            // context. Only that player's UI input is dispatched and the method returns at once. A
            // positive dt throws, so a secondary UI pass can never advance the shared world clock
            // or any timer. Only slot 1 or lower continues into the full frame.
            if (_localUiSlot > 1)
            {
                if (dt > 0f)
                    throw new InvalidOperationException("Een actor-UI-context mag de wereldklok niet bijwerken.");
                DispatchLocalUiInput(inp);
                return;
            }
            AdvanceCakeCooldown(1, dt);
            // Recorded once, early in the frame, so later steps can ask whether the race start
            // countdown is holding players. It is true only while a race is active and its
            // countdown still has time left.
            _raceCountdownHeldThisFrame = RaceActive && RaceCountdown > 0f;
            UpdateScorePulse(dt);
            UpdateTreasures(dt);
            StreamLocalPlayerWorld();
            LiftPlayersOffWorldFloor();
            // Boat water anchors are refreshed only when this instance is not a LAN client. On a
            // client this step is skipped.
            if (!LanClientActive)
                RefreshBoatWaterAnchors();
            AdvanceNetworkAnimalBuildRequests(dt);
            UpdateClientVehiclePoses(dt);
            UpdateRemoteVehicles(dt);
            UpdateRemoteFigureCars(dt);
            UpdateSeating(dt);
            // Gaan slapen: verblijf de nacht
            if (_sleeping)
            {
                // Sleeping runs in three phases: fade to black up to 0.7, hold from
                // there to 0.8, then fade back in up to 1.6.
                _sleepClock += dt;
                // Fade-out phase. With dt = 0.1 the clock passes 0.7 after seven frames, and
                // SleepFade climbs by about 0.14 per frame up to 1. _sleepDayBumped is cleared
                // during this phase so the morning jump in the next phase runs exactly once per
                // sleep.
                if (_sleepClock < 0.7f)
                {
                    SleepFade = MathF.Min(1f, _sleepClock / 0.7f);
                    _sleepDayBumped = false;
                }
                else if (_sleepClock < 0.8f)
                {
                    SleepFade = 1f;
                    // The morning jump is guarded by _sleepDayBumped, so it runs on only one frame
                    // of the hold phase. Setting Time.Day straight to 0.3 lands outside the 0.85
                    // to 0.15 wrap that the rollover test below watches. DayNumber is therefore
                    // raised here and not a second time by the rollover.
                    if (!_sleepDayBumped) { Time.Day = 0.3f; DayNumber++; _sleepDayBumped = true; }
                }
                else if (_sleepClock < 1.6f)
                    SleepFade = MathF.Max(0f, 1f - (_sleepClock - 0.8f) / 0.8f);
                else
                { _sleeping = false; SleepFade = 0f; _sleepClock = 0; NightsSlept++; }
            }
            // The clock advances after the sleep block, so a morning set while sleeping is the
            // value that moves on. _prevDay still holds last frame's time of day for the wrap test
            // that follows.
            Time.Update(dt);

            // A new day is detected as Time.Day wrapping from above 0.85 last frame to below 0.15
            // now. A change that lands between those windows, such as the sleep jump to 0.3, is
            // not counted here.
            if (_prevDay > 0.85f && Time.Day < 0.15f)
            {
                // The season is captured before DayNumber is raised and compared after the rest of
                // the rollover. A difference marks the first day of a new season, which switches
                // both the message and the extra particle burst.
                var startSeason = CurrentSeason;
                DayNumber++;
                Stars++;  // daily extra star just for living through a day
                // Season indices 0, 1 and 2 each get their own emoji, and any other value falls
                // through to the last one. The season tile switch a few steps below follows the
                // same mapping.
                string seasonEmoji = CurrentSeason switch { 0 => "🌸", 1 => "☀️", 2 => "🍂", _ => "❄️" };
                string seasonLabel = seasonEmoji + " " + CurrentSeasonName;
                bool newSeason = CurrentSeason != startSeason;
                LastAchievement = newSeason ? $"{seasonLabel} begint! Dag {DayNumber} · +1 ⭐" : $"🌅 Nieuwe dag {DayNumber} · {seasonLabel} · +1 ⭐";
                SparkleBurst(Player.Position + new Vector3(0, 1f, 0));
                if (newSeason)
                {
                    Tile seasonTile = CurrentSeason switch { 0 => Tile.WoolPink, 1 => Tile.Gold, 2 => Tile.WoolOrange, _ => Tile.WoolWhite };
                    // Thirty particles in the season's tile fly out at a horizontal speed of 2.6
                    // in random directions, with an upward speed between 2 and 3.5. They start 1.4
                    // above the player's feet.
                    for (int i = 0; i < 30; i++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(Player.Position + new Vector3(0, 1.4f, 0), new Vector3(MathF.Cos(a) * 2.6f, 2f + Rnd() * 1.5f, MathF.Sin(a) * 2.6f), 2f, 0.16f, seasonTile);
                    }
                    FanfareEvents++;
                }
                // A new world day brings a flock of birds overhead.
                if (_vogelModel != null && World.SpaceBodyAt(Player.Position.X, Player.Position.Z) == (byte)SpaceBody.Earth)
                {
                    // Birds appear only when a bird model is loaded and the world marks the
                    // player's column as Earth. The flock leader is placed 28 away in a random
                    // direction and 12 to 16 above the player.
                    float fa = Rnd() * MathF.PI * 2f;
                    var flockTop = Player.Position + new Vector3(MathF.Cos(fa) * 28f, 12f + Rnd() * 4f, MathF.Sin(fa) * 28f);
                    for (int fi = 0; fi < 5; fi++)
                    {
                        // Five birds form a V. fi 0 is the tip at row 0. fi 1 and 3 go to the -X
                        // side and fi 2 and 4 to the +X side, at rows 1, 1, 2 and 2. For example,
                        // fi 3 sits at offset (-2.8, 1.2, -3.6). Each bird gets its own seed, _rng
                        // + fi * 23.
                        int side = fi % 2 == 0 ? 1 : -1;
                        int row = (fi + 1) / 2;
                        var off = new Vector3(side * row * 1.4f, row * 0.6f, -row * 1.8f);
                        Entities.Add(new Entity(flockTop + off, _vogelModel, _rng + fi * 23, false));
                    }
                    BirdFlocks++;
                }
                // Every seventh day (DayNumber 7, 14, 21 and so on) is a birthday. It adds five
                // stars on top of the daily star already given above, plus a stronger camera shake
                // and 120 particles.
                if (DayNumber % 7 == 0)
                {
                    Stars += 5;
                    LastCraft = $"🎂🎉 VERJAARDAG van dag {DayNumber}! +5 ⭐ extra!";
                    CamShake = MathF.Max(CamShake, 0.8f);
                    FanfareEvents++;
                    var birthdayTile = BirthdayPalette;
                    var bFollow = Player.Position + new Vector3(0, 1.4f, 0);
                    for (int bi = 0; bi < 120; bi++)
                    {
                        float ba = Rnd() * MathF.PI * 2f, bv = Rnd();
                        var bv3 = new Vector3(MathF.Cos(ba) * 4.0f, 3f + Rnd() * 4f, MathF.Sin(ba) * 4.0f);
                        // The modulo wraps an index equal to the palette length back to 0, so the
                        // pick always stays inside BirthdayPalette. The same pattern is used for
                        // every palette pick in this method.
                        Spawn(bFollow, bv3, 1.6f + Rnd() * 0.8f, 0.2f, birthdayTile[(int)(Rnd()*birthdayTile.Length) % birthdayTile.Length]);
                    }
                }
            }
            // _prevDay is stored after both the sleep jump and the rollover, so next frame's wrap
            // test compares against this frame's final time of day.
            _prevDay = Time.Day;
            // Dagdelen — alleen begroeting bij écht wisselen
            int _dayPart = Time.Day < 0.10f ? 0 : Time.Day < 0.40f ? 1 : Time.Day < 0.65f ? 2 : 3;
            // Day parts split at 0.10, 0.40 and 0.65. A negative _lastDayPart counts as unset, so
            // on that frame the part is only recorded and no greeting fires.
            if (_lastDayPart >= 0 && _dayPart != _lastDayPart)
            {
                // Part 1 has no greeting; the switch returns null for it, and the null check below
                // skips it.
                string greeting = _dayPart switch
                {
                    0 => "🌅 Goedemorgen! Een frisse dag om te bouwen.",
                    2 => "🌇 De zon zakt — kijk eens, wat een mooie avondlucht!",
                    3 => "🌙 Welterusten... de sterren komen tevoorschijn.",
                    _ => null
                };
                // A greeting is dropped, not queued, when another message appeared less than 4
                // seconds ago, so it cannot cover a fresher message. DayGreetings counts only
                // greetings that were passed on.
                if (greeting != null && LastCraftAge >= 4f)
                {
                    RecordAmbientMessage(greeting);
                    DayGreetings++;
                }
            }
            _lastDayPart = _dayPart;
            Weather.Update(dt, Time.SeasonNow);
            UpdateRainbowWorldAnchor();
            // LastCraftAge grows by dt each frame. The many "at least 4 seconds" checks in this
            // method read it to decide whether an ambient message may replace the current one.
            LastCraftAge += dt;
            UpdateLanProximityGreetings();
            // While the games panel is open, movement, throttle, jump, crouch and sprint are
            // zeroed before any handler sees them, so the player stands still while browsing. Look
            // input is left untouched.
            if (GamesOpen)
            {
                inp.MoveF = inp.MoveS = inp.Throttle = 0f;
                inp.Jump = inp.Crouch = inp.Sprint = false;
            }
            // Circuits are simulated only when this instance is not a LAN client.
            if (!LanClientActive) UpdateCircuits(dt);
            // These three systems receive dt clamped to the range 0 to 0.25, and a NaN or infinite
            // dt becomes 0. A one-second hitch is therefore fed to them as 0.25. The neighbouring
            // updates receive dt unchanged.
            UpdateBrickEdition(float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.25f) : 0f);
            UpdateBrickActivities(float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.25f) : 0f);
            UpdateThemeParkRide(float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.25f) : 0f);
            UpdateFruitLogistics(dt);
            AdvanceFruitStorageUi(dt);
            UpdateCircuitDevices(dt);
            // The race countdown filter runs first and the hide-and-seek preparation filter
            // second, each returning a changed copy. From here on, inp is passed by ref, so each
            // handler can consume flags that the later ones should not act on.
            inp = HideSeekPreparationInput(RaceCountdownInput(in inp, Player), 1);
            HandleStoryMissionFrame(ref inp, dt);
            UseRealTownDoorForX(1, ref inp);
            HandleBrickPartBuilding(1, ref inp, dt);
            HandleBrickEditionFrame(1, ref inp, dt);
            HandleBrickActivityFrame(1, ref inp, dt);
            // Look input is applied to the main camera after the brick handlers and before the
            // ride, seat and vehicle handlers. That way those handlers work with this frame's yaw
            // and pitch.
            Camera.AddLook(inp.LookYaw, inp.LookPitch);
            // A true result means the player is on a theme park ride. Mount, fly, pick, place and
            // break are then cleared so none of them can act later this frame.
            if (HandleThemeParkRideFrame(1, inp, dt))
            {
                inp.MountToggle = inp.ToggleFly = inp.Pick = inp.Place = inp.Break = false;
            }
            HandleSeatFrame(1, ref inp, dt);
            // Each handler that reports it handled the frame clears MountToggle, so one press of
            // the mount key is used by the first handler that claims it and the later ones never
            // see it.
            if (HandleFigureCarFrame(1, inp, dt)) inp.MountToggle = false;
            // In a vehicle that is not a city-transport figure car, a town vehicle or a town ride,
            // the seated pose is dropped. Those three keep whatever pose their own handlers set.
            if (InAnyVehicle && !IsCityTransport(FigureCarForLocal(1)) && !InTownVehicle && !OnTownRide)
                Player.ClearSeatedPose();
            if (HandleTownRideFrame(1, ref inp, dt)) inp.MountToggle = false;
            if (HandleTownVehicleFrame(1, ref inp, dt)) inp.MountToggle = false;
            if (HandleTownLifeFrame(1, ref inp, dt))
                inp.MountToggle = false;
            if (HandleTownInteractionFrame(1, ref inp, dt))
                inp.MountToggle = false;
            // Vehicle input is captured only after every handler above has cleared what it
            // consumed, so a press used by a ride or door is not also recorded for the vehicle.
            CaptureLocalVehicleFrame(1, inp);
            // Roll is reset to zero every frame; only code running after this point can tilt the
            // camera.
            Camera.Roll = 0;
            PushRealTownDoor(inp, dt);
            // A fly toggle on foot is first offered to a nearby real-town door. If the door takes
            // it, the flag is cleared so the same press does not also toggle flying.
            if (inp.ToggleFly && !InAnyVehicle && ToggleRealTownDoorByPlayer()) inp.ToggleFly = false;
            // Toggle flying (walking only)
            if (inp.ToggleFly && !InAnyVehicle) { Player.Flying = !Player.Flying; Player.Velocity = Vector3.Zero; }
            // hotbarCount bounds direct slot selection. With 3 registered placeables, a HotbarSet
            // of 3 is ignored, while 0 to 2 select a slot.
            int hotbarCount = PlaceableRegistry.All.Count;
            // With the games panel open, the hotbar and scroll inputs pick targets in the games
            // list (page size 6) instead of changing the hotbar. The else-if chain stops at the
            // first matching action. Outside the panel, a valid slot clears the crafted item in
            // hand and resumes building unless the edition uses brick parts.
            if (GamesOpen && inp.GamesChooseRecommended)
                ChooseRecommendedActionTargetInGames(6);
            else if (GamesOpen && inp.GamesChooseNearest)
                ChooseNearestActionTargetInGames(6);
            else if (GamesOpen && inp.GamesCycleTarget)
                CycleActionTarget(GamesFilter, 1, 6);
            else if (GamesOpen && inp.GamesClearTarget)
                ClearActionTargetInGames();
            else if (GamesOpen && GamesTab == 0 && inp.HotbarSet >= 0)
                ChooseVisibleActionTargetInGames(inp.HotbarSet, 6);
            else if (!GamesOpen && inp.HotbarSet >= 0 && inp.HotbarSet < hotbarCount)
            { HotbarIndex = inp.HotbarSet; ClearCraftedHand(); if (!WorldEditions.UsesBrickParts(Edition)) ResumeBuilding(1); }
            // Number-row hotbar slots 1..9.
            if (!GamesOpen && inp.HotbarNumberKey is >= 1 and <= 9)
                SelectHotbarSlot(inp.HotbarNumberKey - 1);
            // Category scroll is handled only outside the games panel. Item scroll instead pages
            // the games list when its first tab is open.
            if (!GamesOpen && inp.HotbarCategoryScroll != 0) CycleHotbarCategory(inp.HotbarCategoryScroll);
            if (GamesOpen && GamesTab == 0 && inp.HotbarScroll != 0) CycleGamesPage(inp.HotbarScroll, 6);
            else if (!GamesOpen && inp.HotbarScroll != 0) CycleHotbarItem(inp.HotbarScroll);

            // wish is the requested horizontal move, built from the camera's flat forward and
            // right axes. It is not normalised here, so full forward plus full strafe gives a
            // longer, diagonal input.
            Vector3 wish = Camera.FlatForward * inp.MoveF + Camera.Right * inp.MoveS;
            // An inactive local player is held still. Theme park riders, figure car drivers, town
            // vehicle and town ride passengers, and brick skiers skip this whole block, so none of
            // the vehicle or walking updates below move them.
            if (!IsLocalPlayerActive(1))
            {
                Player.Velocity = Vector3.Zero;
            }
            else if (!IsThemeParkRider(1) && !InFigureCar && !InTownVehicle && !OnTownRide
                && !IsBrickSkiing(1))
            {
            // A LAN client in a vehicle copies the networked pilot instead of simulating.
            // Otherwise exactly one vehicle update runs, checked in the order airplane, boat,
            // train, helicopter, rocket, balloon; on foot, the player's own physics step runs.
            if (LanClientActive && InAnyVehicle)
            {
                FollowNetworkVehiclePilot(1);
            }
            else if (InAirplane) UpdateAirplane(inp, dt, 0);
            else if (InBoat) UpdateBoat(inp, dt, 0);
            else if (InTrain) UpdateTrainCart(inp, dt, 0);
            else if (InHelicopter) UpdateHelicopter(inp, dt, 0);
            else if (InRocket) UpdateRocket(inp, dt, 0);
            else if (InBalloon) UpdateBalloon(inp, dt, 0);
            else
            {
                // Flying high above ground → faster horizontal and vertical flight.
                float flySpeed = 1f, flyVert = 1f;
                if (Player.Flying)
                {
                    // Height above ground uses the ground column under the player's feet. It falls
                    // back to 0 outside the world, and fel is clamped at 0 so being below ground
                    // level never slows flight.
                    int fpx = (int)MathF.Floor(Player.Position.X), fpz = (int)MathF.Floor(Player.Position.Z);
                    float fground = World.InBounds(fpx, 0, fpz) ? World.GroundHeight(fpx, fpz) : 0f;
                    float fel = MathF.Max(0f, Player.Position.Y - fground);
                    // Fly speed grows with height above ground and is capped: horizontal speed is
                    // 2 + min(10, h / 18) and vertical speed is 1 + min(4, h / 25).
                    flySpeed = 2f + MathF.Min(10f, fel / 18f);
                    // Worked example: 90 above ground gives flySpeed 2 + 5 = 7 and flyVert 1 + 3.6
                    // = 4.6. The horizontal cap of 12 is reached at 180 above ground and the
                    // vertical cap of 5 at 100.
                    flyVert  = 1f + MathF.Min(4f, fel / 25f);
                }
                // The boost multiplies speed by 1.6 while SpeedBoostTimer is positive. Once it
                // runs out the timer is pinned at 0, so it does not drift further below zero each
                // frame.
                if (SpeedBoostTimer > 0f) { SpeedBoostTimer -= dt; Player.SpeedBoost = 1.6f; }
                else { SpeedBoostTimer = 0; Player.SpeedBoost = 1f; }
                // The start position is saved before the move so the boat deck support can compare
                // where the player began and ended this frame.
                var _playerPrimeStart = Player.Position;
                // When planetary code owns motion, the player's physics step is skipped, but deck
                // support below still runs. Jump counts as a jump only while walking; while
                // flying, the same key is passed as the ascend input.
                if (!_planetaryOwnsMotion)
                    Player.Update(World, wish, inp.Jump && !Player.Flying, inp.Sprint, Player.Flying && inp.Jump, inp.Crouch, dt, flySpeed, flyVert, Camera.FlatForward);
                SupportPlayerOnBoatDeck(Player, _playerPrimeStart, inp.Jump && !inp.Crouch);
            }
            }
            UpdateMagicPortals(dt);
            // Switch camera view (C): on foot or in a vehicle.
            if (inp.CycleCameraView && !InAnyVehicle && OnFootFor(1)) ToggleFootCamera(1);
            else if (inp.CycleCameraView && InAnyVehicle && !IsThemeParkRider(1)) { CockpitView = !CockpitView; CameraViewToggles++; bool realFlyingView = InTownVehicle && World.IsFlyingRealTownVehicle(1, out _); LastCraft = InBoat ? "🎥 " + BoatCameraViewName + " · " + BoatCameraSwitchHint : realFlyingView ? (CockpitView ? "🎥 Cockpit · C: camera achter je" : "🎥 Camera achter je · C: cockpit") : InTownVehicle ? TownVehicleCameraHint(1) : OnTownRide ? (CockpitView ? "🎥 Vanaf je stoeltje · C: bekijk jezelf van buiten" : "🎥 Van buiten · C: weer vanaf je stoeltje") : (CockpitView ? "🎥 Zitplaats-camera" : "🎥 Achtervolgcamera"); if (InBoat || InAirplane || InHelicopter || InTownVehicle || OnTownRide) _camBlendT = 0f; }

            // Landing puff: feel the ground when we touch down
            if (!Player.Sitting && !_prevOnGround && Player.OnGround)
            {
                // Runs only on the first frame the player touches ground after being airborne, and
                // not while sitting. The block inspected is the one under the feet; ly below 0
                // means under the world and is skipped.
                int lx = (int)MathF.Floor(Player.Position.X), lz = (int)MathF.Floor(Player.Position.Z);
                int ly = (int)MathF.Floor(Player.Position.Y) - 1;
                if (ly >= 0)
                {
                    var under = World.Get(lx, ly, lz);
                    LandPuff(Player.Position, under);
                    // The wool bounce needs a plain block world (PartWorld null). The wool test
                    // relies on every wool colour lying between WoolWhite and WoolPink in the
                    // BlockType order.
                    bool woollenBounce = World.PartWorld == null && under >= BlockType.WoolWhite && under <= BlockType.WoolPink;
                    // Extra bounce on snow — Earth only
                    bool snowBounceFloor = under == BlockType.Snow && World.SpaceBodyAt(Player.Position.X, Player.Position.Z) == (byte)SpaceBody.Earth;
                    // Snow bounces only when the world map marks the column as Earth and, when
                    // planetary state exists, local actor 1's nearest body is also Earth.
                    bool snowBounce = snowBounceFloor && (Planetary == null || Planetary.Universe.NearestBody(Planetary.Actor(1).Position).Id == SpaceBody.Earth);
                    // Hoogste sprong van het spel op een wolk-blok — op alle werelden
                    bool cloudBounce = under == BlockType.Cloud;
                    // Cloud is checked first, then snow, then wool, giving an upward speed of
                    // 13.5, 7.5 or 9.6. A landing on any other block clears TrampolineCharged.
                    if (woollenBounce | snowBounce | cloudBounce)
                    {
                        float bounceVel = cloudBounce ? 13.5f : snowBounce ? 7.5f : 9.6f;
                        Player.Velocity.Y = bounceVel;
                        Player.Air.Bounced();
                        TrampolineCharged = true;
                        if (cloudBounce) CloudBounces++;
                        int bounceParticles = cloudBounce ? 16 : 8;
                        for (int i = 0; i < bounceParticles; i++)
                        {
                            float a = Rnd() * MathF.PI * 2;
                            // Cloud bounces alternate cloud and white wool tiles across 16
                            // particles. Wool and snow bounces use 8 particles in the top tile of
                            // the landed block.
                            var bounceTile = cloudBounce ? (i % 2 == 0 ? Tile.Cloud : Tile.WoolWhite) : BlockRegistry.Get(under).Top;
                            Spawn(Player.Position + new Vector3(0, 0.05f, 0), new Vector3(MathF.Cos(a) * (cloudBounce ? 3f : 2f), cloudBounce ? 2.4f : 1.6f, MathF.Sin(a) * (cloudBounce ? 3f : 2f)), cloudBounce ? 0.8f : 0.5f, 0.14f, bounceTile);
                        }
                        if (cloudBounce) { LastCraft = "☁️ MEGA-bounce op een wolk!"; FanfareEvents++; }
                    }
                    else TrampolineCharged = false;
                }
            }
            // _prevOnGround is refreshed right after the landing test. The jump sparkle check
            // further down reads it again, and by then it already holds this frame's ground state.
            _prevOnGround = Player.OnGround;

            // Smooth camera blend when boarding/dismounting a vehicle
            if (InAnyVehicle != _wasInVehicle)
            { _camBlendFrom = Camera.Eye;
              // Getting in or out starts a blend from the current eye. The blend is skipped (t =
              // 0) for theme park riders, figure cars, town vehicles and rides, leaving a town
              // seat, and for boats, airplanes and helicopters when the camera key was pressed the
              // same frame. Other changes blend over 0.35 s.
              _camBlendT = IsThemeParkRider(1) || InFigureCar ||
                  ((InBoat || InAirplane || InHelicopter) && inp.CycleCameraView) ||
                  InTownVehicle || OnTownRide || _wasInTownSeat ? 0 : 1f; }
            _wasInVehicle = InAnyVehicle;
            // Town seating is remembered so that leaving a town seat next frame also skips the
            // blend.
            _wasInTownSeat = InTownVehicle || OnTownRide;
            // Vehicle cameras, else first person
            if (IsThemeParkRider(1))
            {
                // Theme park riders get the ride camera, and no other camera placement below runs
                // for them.
                SetThemeParkRideCamera(1, ThemeParkRideCockpitView(1));
            }
            else
            {
            // A figure car camera is used only when the car's entity is found. If FigureEntity
            // returns null, placement falls through to the town vehicle, town ride and other
            // branches.
            var figCar = InFigureCar ? FigureEntity(FigureCarForLocal(1)) : null;
            if (figCar != null)
            {
                SetFigureCarCamera(1, figCar);
            }
            else if (InTownVehicle)
            {
                FollowTownVehicle(1);
            }
            else if (OnTownRide) FollowTownRide(1);
            else if (InAirplane)
            {
                if (CockpitView)
                {
                    var f = Camera.FlatForward;
                    // In the cockpit, the eye goes to the local pilot's eye when one is found.
                    // Otherwise it uses a fixed spot 0.35 ahead of and 0.72 above the plane. The
                    // chase camera takes aircraft index 5, the same index that
                    // ResetAircraftControls uses for the airplane.
                    Camera.Eye = TryGetLocalAircraftPilot(1, out var pilot) ? pilot.Eye : AirplanePos + f * 0.35f + new Vector3(0, 0.72f, 0);
                }
                else Camera.Eye = AircraftChaseCameraEye(ref Camera, 5);
            }
            else if (InBoat)
            {
                // The boat uses its own deck and chase eye helpers in place of the fixed offsets
                // used by the train, rocket and balloon.
                if (CockpitView) Camera.Eye = BoatDeckCameraEye();
                else Camera.Eye = BoatChaseCameraEye(ref Camera);
            }
            else if (InTrain)
            {
                // Train cockpit eye: 0.15 ahead and 0.8 up. Chase eye: 3 behind along the flat
                // view and 1.8 up.
                if (CockpitView) { var f = Camera.FlatForward; Camera.Eye = TrainCartPos + f * 0.15f + new Vector3(0, 0.8f, 0); }
                else { var f = -Camera.FlatForward; Camera.Eye = TrainCartPos + f * 3f + new Vector3(0, 1.8f, 0); }
            }
            else if (InHelicopter)
            {
                if (CockpitView)
                {
                    var f = Camera.FlatForward;
                    // Helicopter cockpit fallback: 0.75 ahead and 0.42 up. The chase camera takes
                    // index 0, the same one its controls reset uses.
                    Camera.Eye = TryGetLocalAircraftPilot(1, out var pilot) ? pilot.Eye : HelicopterPos + f * 0.75f + new Vector3(0, 0.42f, 0);
                }
                else Camera.Eye = AircraftChaseCameraEye(ref Camera, 0);
            }
            else if (InRocket)
            {
                // Rocket cockpit: 0.2 ahead and 0.8 up. Chase: 6 behind and 2.5 up, further back
                // than the other vehicles.
                if (CockpitView) { var f = Camera.FlatForward; Camera.Eye = RocketPos + f * 0.2f + new Vector3(0, 0.8f, 0); }
                else { var f = -Camera.FlatForward; Camera.Eye = RocketPos + f * 6f + new Vector3(0, 2.5f, 0); }
            }
            else if (InBalloon)
            {
                // The balloon eye height is 1.8 when expanded city transport is enabled and 0.7
                // otherwise, in both views.
                if (CockpitView) { var f = Camera.FlatForward; Camera.Eye = BalloonPos + f * 0.1f + new Vector3(0, ExpandedCityTransportEnabled ? 1.8f : 0.7f, 0); }
                else { var f = -Camera.FlatForward; Camera.Eye = BalloonPos + f * 3.5f + new Vector3(0, ExpandedCityTransportEnabled ? 1.8f : 0.7f, 0); }
            }
            else Camera.Eye = Player.Eye;
            }
            // Smooth-camera blending between first-person and boarding views
            if (_camBlendT > 0f)
            {
                // The blend fraction falls by dt / 0.35 per frame, so it lasts 0.35 s. For
                // example, after 0.175 s it is 0.5. The eye is pulled back toward the position
                // saved at boarding by SmoothStep of what remains, and the block stops running at
                // 0.
                _camBlendT = MathF.Max(0f, _camBlendT - dt / 0.35f);
                Camera.Eye = Vector3.Lerp(Camera.Eye, _camBlendFrom, Mathx.SmoothStep(_camBlendT));
            }
            // Camera collision is resolved from the player's eye toward the chosen eye so the view
            // does not pass through blocks. The aircraft chase camera is exempt.
            if (!HasAircraftChaseCamera(1))
                Camera.Eye = CameraCollision.Resolve(World, Player.Eye, Camera.Eye);
            RestorePlanetaryChartAimCamera(1, ref Camera);
            // The block target is cast from the final camera eye along its forward vector up to
            // Reach. Every break, place, pick and look-at step below uses this Target.
            Target = VoxelRay.Cast(World, Camera.Eye, Camera.Forward, Reach);
            UpdateInteractHint();
            // Player 2 shares the same world; its block target follows its own camera
            Camera2.Eye = Player2.Eye;
            RestorePlanetaryChartAimCamera(2, ref Camera2);
            Target2 = VoxelRay.Cast(World, Camera2.Eye, Camera2.Forward, Reach);
            ManageEntities(dt);
            UpdateWorldFigures(dt);
            UpdateRealTownTraffic(dt);
            UpdateRealTownLifts(dt);
            // Otherwise the first active split-screen player drives the shared features.
            if (IsLocalPlayerActive(1)) UpdateFeatures(dt);
            else for (int slot = 2; slot <= LocalPlayers; slot++)
                if (IsLocalPlayerActive(slot)) { RunForLocalUi(slot, () => { UpdateFeatures(dt); return true; }); break; }
            UpdateParticles(dt);
            // Stars are collected once for every active local UI, so each split-screen player can
            // pick them up.
            ForEachActiveLocalUi(() => CollectStars());
            // Ster-mijlpaal: iedere 25 sterren een fanfare
            if (_lastStarMilestone < 0) _lastStarMilestone = Stars;
            else if (Stars / 25 > _lastStarMilestone / 25)
            {
                _lastStarMilestone = Stars;
                StarMilestones++;
                FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.5f);
                LastCraft = $"🎉 {(Stars/25)*25} sterren! Geweldig gedaan!";
                TriggerFireworks(4);
                var sparkTile = PartyPalette;
                for (int i = 0; i < 40; i++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    Spawn(Player.Position + new Vector3(0, 1.6f, 0), new Vector3(MathF.Cos(a) * 3f, 3f + Rnd() * 3f, MathF.Sin(a) * 3f), 2.2f, 0.2f, sparkTile[(int)(Rnd() * sparkTile.Length) % sparkTile.Length]);
                }
            }
            // Pick the targeted block into the hotbar.
            if (inp.Pick && Target.Hit) { int slot = IndexOfTargetBlock(Target); if (slot >= 0) { HotbarIndex = slot; ResumeBuilding(1); } }
            // Reset mining progress when the target changes.
            if (_miningKey != -1L)
            {
                // _miningKey of -1 means no block is being mined. Losing the target or aiming at a
                // different packed position resets progress, so hits on two blocks never add
                // together.
                if (!Target.Hit || PackPos(Target.X, Target.Y, Target.Z) != _miningKey)
                    ResetMining();
            }

            // A block breaks only when the target is hit, transport rules allow removing that
            // cell, and TryMineHit returns true. Everything in this block runs once per broken
            // block.
            if (inp.Break && Target.Hit && TransportRemovalAllowed(Target.X, Target.Y, Target.Z)
                && TryMineHit(Target.X, Target.Y, Target.Z, Target.Block))
            {
                var broken = Target.Block;
                BreakBurst(Target.X, Target.Y, Target.Z, broken);
                // The burst runs before the cell becomes air so it can use the broken type. A
                // chest or cupboard's stored inventory is dropped, keyed by packed position, so a
                // new one placed there starts empty.
                World.Set(Target.X, Target.Y, Target.Z, BlockType.Air);
                if (broken == BlockType.Kist || broken == BlockType.Kast) ChestInventories.Remove(PackPos(Target.X, Target.Y, Target.Z));
                if (broken == BlockType.Verrassingssteen)
                    OpenSurpriseRock(Target.X, Target.Y, Target.Z);
                HandSwing = 1f; BreakCount++;
                PokeWaterFlow();
                _lastBrokenBlock = broken;
                // Opens a 2-second window in which placing the same block type earns the matching
                // star in the placement code below.
                _matchPlaceWindow = 2f;
                // Combo: every fifth break in a row earns a star
                _comboCount++;
                // Each break restarts the 10 s combo window. The decay near the end of the frame
                // zeros the count when it runs out, so breaks less than 10 s apart earn a star at
                // counts 5, 10, 15 and so on.
                _comboTimer = 10f;
                if (_comboCount > ComboHighest) ComboHighest = _comboCount;
                if (_comboCount % 5 == 0)
                {
                    Stars++; ComboBonuses++;
                    LastCraft = $"🏆 Combo {_comboCount}! +1 ⭐";
                    SparkleBurst(Player.Position + new Vector3(0, 1.4f, 0));
                }
                // Splash: a small fountain when mining a water block
                if (broken == BlockType.Water)
                {
                    var wp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    for (int i = 0; i < 18; i++)
                    {
                        float a = Rnd() * MathF.PI * 2;
                        // The pitch ranges from 0.15π to 0.5π, so droplets fly from fairly shallow
                        // up to straight up. The speed of 3 to 5 is split into horizontal and
                        // vertical parts by the cosine and sine of the pitch.
                        float pitch = MathF.PI * (0.15f + Rnd() * 0.35f);  // mostly upward, some shallow
                        float sp = 3.0f + Rnd() * 2.0f;
                        var v = new Vector3(MathF.Cos(a) * MathF.Cos(pitch) * sp, MathF.Sin(pitch) * sp, MathF.Sin(a) * MathF.Cos(pitch) * sp);
                        Spawn(wp, v, 0.9f, 0.12f, Tile.WoolBlue);
                    }
                }
                if (broken == BlockType.Cake)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    var cpParticle = CakeFwPalette;
                    for (int i = 0; i < 36; i++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        // Cake fireworks use a wider pitch range (0.1π to 0.55π), a faster speed
                        // of 5.5 to 9, and an extra 1.5 upward, with colours picked at random from
                        // CakeFwPalette.
                        float pitch = MathF.PI * (0.1f + Rnd() * 0.45f);  // ronde regenboog-vuurwerk 🎆
                        float sp = 5.5f + Rnd() * 3.5f;
                        var v = new Vector3(MathF.Cos(a) * MathF.Cos(pitch) * sp, MathF.Sin(pitch) * sp + 1.5f, MathF.Sin(a) * MathF.Cos(pitch) * sp);
                        Spawn(cp, v, 1.4f + Rnd() * 0.7f, 0.18f, cpParticle[(int)(Rnd()*cpParticle.Length) % cpParticle.Length]);
                    }
                    LastCraft = "🎆 Taart-vuurwerk!"; CamShake = MathF.Max(CamShake, 0.4f);
                }
                // Het afgebroken blok gaat als grondstof in de rugzak.
                if (CraftingDb.FromBlock(broken) is { } blockMatId)
                {
                    AddItem((int)blockMatId);
                }
                // Mystery treats: a gift box pops open with a handful of goodies!
                if (broken == BlockType.GiftBox)
                {
                    // A gift box gives 2 to 5 items. Each item is a random id from 0 to 19 and
                    // gets its own sparkle burst at the box.
                    int nice = 2 + (int)(Rnd() * 4);
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    for (int i = 0; i < nice; i++)
                    {
                        int giftItem = (int)(Rnd() * 20) % 20;
                        AddItem(giftItem);
                        SparkleBurst(cp);
                    }
                    LastCraft = "🎁 Cadeau! " + nice.ToString() + " grondstoffen erbij";
                }
                // Gems reward extra stars + glittery bursts
                if (broken == BlockType.Gold || broken == BlockType.Diamond || broken == BlockType.Emerald || broken == BlockType.Ruby)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    // Each gem sprays its own tile alternating with star tiles. This +1 star is
                    // separate from the 12% geode roll further down, so one gem can give 4 stars.
                    var tw = broken switch { BlockType.Gold=>Tile.Gold, BlockType.Diamond=>Tile.Diamond, BlockType.Emerald=>Tile.Emerald, _=>Tile.Ruby };
                    for (int i = 0; i < 24; i++)
                    {
                        float a = Rnd() * MathF.PI * 2f, pitch = MathF.PI*(0.1f+Rnd()*0.4f), sp = 3.0f + Rnd() * 2.5f;
                        var v = new Vector3(MathF.Cos(a) * MathF.Cos(pitch) * sp, MathF.Sin(pitch) * sp, MathF.Sin(a) * MathF.Cos(pitch) * sp);
                        Spawn(cp, v, 1.0f + Rnd() * 0.4f, 0.16f, i % 2 == 0 ? tw : Tile.Star);
                    }
                    OreSparkles++; Stars += 1;
                    LastCraft = "💎 Edelsteen! +1 ⭐";
                }
                // Appel uit de boom (25%): vallend fruit + ster
                if (broken == BlockType.OakLog && Rnd() < 0.25f)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    for (int i = 0; i < 8; i++)
                    {
                        float a = Rnd() * MathF.PI * 2;
                        var v = new Vector3(MathF.Cos(a) * 1.5f, 1.5f + Rnd() * 0.6f, MathF.Sin(a) * 1.5f);
                        Spawn(cp, v, 0.9f, 0.14f, Tile.FlowerRed);
                    }
                    LogBonuses++; Stars++;
                    LastCraft = "🍎 Appel uit de boom! +1 ⭐";
                }
                // Leaves burst into soft cheerful bits
                if (broken == BlockType.Leaves)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    var leaf = new[]{Tile.WoolGreen, Tile.WoolYellow, Tile.WoolOrange};
                    for (int i = 0; i < 6; i++)
                    {
                        var v = new Vector3((Rnd()-0.5f)*1.2f, 0.2f + Rnd()*0.4f, (Rnd()-0.5f)*1.2f);
                        // Leaf bits start scattered up to 0.25 around the block centre and drift
                        // slowly, using one of three leaf colours.
                        Spawn(cp + new Vector3((Rnd()-0.5f)*0.5f,0,(Rnd()-0.5f)*0.5f), v, 1.6f, 0.12f, leaf[(int)(Rnd()*leaf.Length)%leaf.Length]);
                    }
                }
                // Glas/ijs splinteren
                if (broken == BlockType.Glass || broken == BlockType.Ice)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    ShatterBurst(broken, cp);
                    CamShake = MathF.Max(CamShake, 0.22f);
                    LastCraft = broken == BlockType.Ice ? "🧊 Knisper! IJs versplintert" : "🔨 Kling! Glas versplintert";
                }
                // Rare surprise on any break: pop out an extra goody!
                if (broken != BlockType.Air && Rnd() < 0.05f)
                {
                    var cp = new Vector3(Target.X+0.5f, Target.Y+0.7f, Target.Z+0.5f);
                    for (int i = 0; i < 10; i++)
                    {
                        float a = Rnd() * MathF.PI * 2;
                        var v = new Vector3(MathF.Cos(a) * 2f, 2.5f + Rnd() * 1.5f, MathF.Sin(a) * 2f);
                        Spawn(cp, v, 0.8f, 0.14f, Tile.Star);
                    }
                    AddItem((int)(Rnd() * 20) % 20);
                    MineSurprises++; LastCraft = "✨ Verrassing! Er ploft iets uit het blok!";
                }
                // Strandvondst: schelp! (alleen zand naast water — zeldzaam)
                if (broken == BlockType.Sand)
                {
                    // A shell needs water in the 3 by 3 ring at the broken block's own layer. The
                    // loops stop at the first water found, and then an 8% roll decides. Sand also
                    // rolls separately for a coin and a flower below, so one sand block can give
                    // all three.
                    bool nearWater = false;
                    for (int sx=-1;sx<=1&&!nearWater;sx++) for (int sz=-1;sz<=1&&!nearWater;sz++)
                        if (World.InBounds(Target.X+sx,Target.Y,Target.Z+sz) && World.Get(Target.X+sx,Target.Y,Target.Z+sz)==BlockType.Water) nearWater=true;
                    if (nearWater && Rnd() < 0.08f)
                    {
                        Stars += 2; ShellsFound++;
                        var sp = new Vector3(Target.X+0.5f, Target.Y+0.7f, Target.Z+0.5f);
                        for (int i=0;i<12;i++){ var a=Rnd()*MathF.PI*2; Spawn(sp, new Vector3(MathF.Cos(a)*1.2f, 1.4f+Rnd()*0.4f, MathF.Sin(a)*1.2f), 1.0f, 0.13f, i%2==0?Tile.WoolPink:Tile.WoolWhite); }
                        LastCraft = "🐚 Een schelp gevonden! +2 ⭐";
                    }
                }
                // 🦴 Fossielen: dino-bot in steen (heel zeldzaam!)
                if (broken == BlockType.Stone && Rnd() < 0.005f)
                {
                    // Stone has a 0.5% chance of a fossil worth 2 stars, rolled before the streak
                    // check below.
                    FossilsFound++; Stars += 2;
                    var sp = new Vector3(Target.X+0.5f, Target.Y+0.7f, Target.Z+0.5f);
                    var FossilPalette = new[]{Tile.WoolWhite, Tile.Sand, Tile.WoolWhite};
                    for (int i=0;i<14;i++){ var a=Rnd()*MathF.PI*2; Spawn(sp, new Vector3(MathF.Cos(a)*1.4f, 1.2f+Rnd()*0.6f, MathF.Sin(a)*1.4f), 1.4f, 0.15f, FossilPalette[i%FossilPalette.Length]); }
                    LastCraft = "🦴 Dino-bot gevonden! +2 ⭐";
                }
                // 🪙 Geluksmuntje in aarde/zand
                if (broken == BlockType.Dirt || broken == BlockType.Sand)
                {
                    // Dirt and sand share a 0.7% lucky-coin roll worth one star.
                    if (Rnd() < 0.007f)
                    {
                        LuckyPennyFinds++; Stars++;
                        var sp = new Vector3(Target.X+0.5f, Target.Y+0.6f, Target.Z+0.5f);
                        for (int i=0;i<8;i++){ var a=Rnd()*MathF.PI*2; Spawn(sp, new Vector3(MathF.Cos(a)*0.8f, 1.5f+Rnd()*0.4f, MathF.Sin(a)*0.8f), 0.9f, 0.12f, Tile.Gold); }
                        LastCraft = "🪙 Geluksmuntje! +1 ⭐";
                    }
                }
                // Edelsteen: soms extra geode-glitter
                if (broken == BlockType.Gold || broken == BlockType.Diamond || broken == BlockType.Emerald || broken == BlockType.Ruby)
                {
                    // Geode roll for gems: 12% chance of 3 more stars and 40 particles cycling
                    // through five tiles.
                    if (Rnd() < 0.12f)
                    {
                        CrystalGeodeBursts++; Stars += 3;
                        var sp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                        var all = new[]{Tile.Diamond,Tile.Emerald,Tile.Ruby,Tile.Gold,Tile.Star};
                        for (int i=0;i<40;i++)
                        {
                            float a=Rnd()*MathF.PI*2;
                            Rnd();
                            var v=new Vector3(MathF.Cos(a)*4f, 3f+Rnd()*3f, MathF.Sin(a)*4f);
                            Spawn(sp, v, 1.8f+Rnd()*0.8f, 0.18f, all[i%all.Length]);
                        }
                        LastCraft = "💎✨ EPIC Edelsteen-geode! +3 ⭐"; CamShake = MathF.Max(CamShake, 0.6f);
                    }
                }
                // 🌟 Geluksvondst: rare rainbow flash (1.5% chance)
                if (Rnd() < 0.015f)
                {
                    LuckyMineFlashes++;
                    var sp = new Vector3(Target.X+0.5f, Target.Y+0.5f, Target.Z+0.5f);
                    for (int i = 0; i < 16; i++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(sp, new Vector3(MathF.Cos(a)*2f, 1.5f+Rnd()*0.8f, MathF.Sin(a)*2f), 1.0f, 0.13f, i%2==0?Tile.Gold:Tile.Star);
                    }
                    var rainbow = new[]{Tile.WoolRed,Tile.WoolOrange,Tile.WoolYellow,Tile.WoolGreen,Tile.WoolBlue,Tile.WoolPurple,Tile.WoolPink,Tile.Gold};
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i / 8f * MathF.PI * 2;
                        Spawn(sp, new Vector3(MathF.Cos(a)*3f, 1.0f, MathF.Sin(a)*3f), 1.8f, 0.18f, rainbow[i]);
                    }
                    for (int i=0; i<12; i++)
                    {
                        Spawn(sp+new Vector3((Rnd()-0.5f)*0.4f,0.2f+i*0.25f,(Rnd()-0.5f)*0.4f), new Vector3(0,1.2f,0), 1.6f, 0.12f, rainbow[i%rainbow.Length]);
                    }
                    Stars++; CamShake = MathF.Max(CamShake, 0.35f);
                    LastCraft = "🌟✨ EPIC Geluksvondst! +1 ⭐";
                }
                // Steenhouwer-streak (stones in a row)
                if (broken == BlockType.Stone)
                {
                    // The streak grows only on stone and resets on any other broken block. The
                    // bonus fires on the tenth stone and then starts over from zero.
                    _miningStreakStone++;
                    // A streak of 10 stones in a row earns the bonus and then
                    // starts over. Breaking any other block resets the streak.
                    if (_miningStreakStone >= 10)
                    {
                        Stars += 2; MiningStreaks++;
                        SparkleBurst(Player.Position + new Vector3(0, 1.4f, 0));
                        LastCraft = "🪨 Steenhouwer! 10 stenen op rij +2 ⭐";
                        _miningStreakStone = 0;
                    }
                }
                else _miningStreakStone = 0;
                // Zand-boeket (5% op zand mijnen)
                if (broken == BlockType.Sand && Rnd() < 0.05f)
                {
                    // Sand's 5% bouquet roll is independent of the shell and coin rolls above.
                    Stars++; SandFlowers++;
                    var sp = new Vector3(Target.X+0.5f, Target.Y+0.7f, Target.Z+0.5f);
                    var sandBouquet = new[]{Tile.FlowerYellow, Tile.FlowerRed, Tile.FlowerPink};
                    for (int i=0; i<10; i++)
                    {
                        float a = Rnd() * MathF.PI * 2;
                        var v = new Vector3(MathF.Cos(a) * 1.4f, 1.4f + Rnd() * 0.5f, MathF.Sin(a) * 1.4f);
                        Spawn(sp, v, 0.9f, 0.13f, sandBouquet[i%sandBouquet.Length]);
                    }
                    LastCraft = "🏵️ Verstopte bloem in het zand! +1 ⭐";
                }
                // All-flowers achievement
                if (broken==BlockType.FlowerRed) Achieved.Add("flower-red");
                // Each flower colour adds its own fixed key to Achieved.
                if (broken==BlockType.FlowerYellow) Achieved.Add("flower-yellow");
                if (broken==BlockType.FlowerBlue) Achieved.Add("flower-blue");
                if (broken==BlockType.FlowerPink) Achieved.Add("flower-pink");
                // Lekkere verrassing in de bloem (10%)
                if (broken==BlockType.FlowerRed || broken==BlockType.FlowerYellow || broken==BlockType.FlowerBlue || broken==BlockType.FlowerPink || broken==BlockType.MushroomRed)
                {
                    // Flowers and red mushrooms share a 10% surprise: one star, a sparkle and one
                    // of four random messages.
                    if (Rnd() < 0.10f)
                    {
                        Stars++; FlowerBonuses++;
                        var sp = new Vector3(Target.X+0.5f, Target.Y+0.7f, Target.Z+0.5f);
                        SparkleBurst(sp);
                        string[] surprises = {"🍓 Lekker fruitje gevonden! +1 ⭐","🍯 Honing in de bloem! +1 ⭐","🌷 Zaadje van de bloem! +1 ⭐","🦋 Een verstopte verrassing! +1 ⭐"};
                        LastCraft = surprises[(int)(Rnd()*surprises.Length) % surprises.Length];
                    }
                }
                // Album treasure collection runs last, after every reward roll for this break.
                CollectAlbumTreasureAtBrokenBlock(Target.X, Target.Y, Target.Z);
            }

            // Panel toggles
            if (inp.ToggleHelp) HelpOpen = !HelpOpen;
            // Each panel toggle flips its open flag and marks it dirty so its view is rebuilt.
            if (inp.ToggleOpts) { SettingsOpen = !SettingsOpen; SettingsDirty = true; }
            if (inp.ToggleRecipes) { RecipesOpen = !RecipesOpen; RecipesDirty = true; }
            if (inp.ToggleAdventureBook) { AdventureBookOpen = !AdventureBookOpen; AdventureBookDirty = true; }
            if (inp.ToggleBuildAssist) ToggleBuildAssistMode();
            if (inp.BuildRotate) RotateBuildAssistMarker();
            if (inp.BuildUndo) UndoLastBuild();
            UpdateNearWerkbank();
            UpdateLitBombs(dt);
            if (!LanClientActive) UpdateMomentaryButtons(dt);
            UpdateWater(dt);
            UpdateMachinesUnderPlayer(dt);
            // missionDelta is handed to the first active local UI and then set to 0. Mission
            // timers therefore advance by dt only once per frame even when several local UIs run.
            float missionDelta = dt;
            ForEachActiveLocalUi(() => { UpdateMissions(missionDelta); missionDelta = 0f; });

            bool crafted = false;
            // The craft result is kept and applied near the end of the frame, after quests, so its
            // workbench hint replaces any message set in between.
            crafted = DispatchUiCraft(inp);

            if (CraftFxTime > 0) CraftFxTime -= dt;
            // Each player's emote timer counts down and clears that player's emote when it reaches
            // zero.
            if (EmoteTimer > 0) { EmoteTimer -= dt; if (EmoteTimer <= 0) ActiveEmote = Emote.None; }
            if (Player2EmoteTimer > 0) { Player2EmoteTimer -= dt; if (Player2EmoteTimer <= 0) Player2ActiveEmote = Emote.None; }
            if (Player3EmoteTimer > 0) { Player3EmoteTimer -= dt; if (Player3EmoteTimer <= 0) Player3ActiveEmote = Emote.None; }
            if (Player4EmoteTimer > 0) { Player4EmoteTimer -= dt; if (Player4EmoteTimer <= 0) Player4ActiveEmote = Emote.None; }
            DispatchUiWaypoint(inp);
            DispatchUiSleep(inp);
            DispatchUiTimeShift(inp);
            DispatchUiWeatherCycle(inp);
            DispatchUiTimeCycle(inp);
            DispatchUiWeatherLockToggle(inp);
            DispatchUiWeatherStrengthCycle(inp);
            DispatchUiDayLengthCycle(inp);
            // Settings cycles step forward by one whatever the sign of the input and wrap around.
            // For example, sensitivity 2 goes back to 0. Each marks settings dirty.
            if (SettingsOpen && inp.SensitivityCycle != 0)
            {
                SensitivitySel = (SensitivitySel + 1) % 3;
                LastCraft = SensitivitySel switch { 0 => "🐢 Muis-gevoeligheid: traag", 1 => "🙂 Muis-gevoeligheid: normaal", _ => "⚡ Muis-gevoeligheid: snel"};
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.ViewDistanceCycle != 0)
            {
                ViewDistanceSel = (ViewDistanceSel + 1) % 3;
                LastCraft = ViewDistanceSel switch { 0 => "👀 Zicht: dichtbij (sneller)", 1 => "👁 Zicht: normaal", _ => "🔭 Zicht: ver (mooier, zwaarder)"};
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.RenderScaleCycle != 0)
            {
                RenderScaleSel = (RenderScaleSel + 1) % 5;
                // Render scale cycles through five steps; the index picks the percentage shown
                // from Settings.RenderScaleSteps.
                LastCraft = $"🖼 Render-schaal: {Settings.RenderScaleSteps[RenderScaleSel]}%";
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.TextureQualityCycle != 0)
            {
                TextureQualitySel = (TextureQualitySel + 1) % 3;
                LastCraft = TextureQualitySel switch { 0 => "🎨 Textures: standaard (16×16)", 1 => "🎨 Textures: scherp (32×32) — herstart nodig", _ => "🎨 Textures: ultra (64×64) — herstart nodig"};
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.GraphicsPresetCycle != 0)
            {
                GraphicsPresetSel = (GraphicsPresetSel + 1) % 4;
                LastCraft = GraphicsPresetSel switch { 0 => "⚙ Beeld-preset: LAAG (snel)", 1 => "⚙ Beeld-preset: NORMAAL", 2 => "⚙ Beeld-preset: HOOG", _ => "⚙ Beeld-preset: ULTRA"};
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.SettingsPageCycle != 0)
            {
                // The settings page moves by the signed input. Adding 4 before the modulo keeps it
                // non-negative: page 0 with an input of -1 gives (0 - 1 + 4) % 4 = 3.
                SettingsPage = (SettingsPage + inp.SettingsPageCycle + 4) % 4;
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.WindowResolutionCycle != 0)
            {
                WindowResolutionSel = (WindowResolutionSel + 1) % 5;
                LastCraft = WindowResolutionSel switch { 0 => "📺 Resolutie: 1280×720 (HD)", 1 => "📺 Resolutie: 1920×1080 (Full HD)", 2 => "📺 Resolutie: 2560×1440 (2K)", 3 => "📺 Resolutie: 3840×2160 (4K)", _ => "📺 Resolutie: 1024×640 (klein)"};
                SettingsDirty = true;
            }
            if (SettingsOpen && inp.MaximizeToggle != 0)
            {
                // A maximize request is only counted here, for code elsewhere to act on.
                MaximizeRequests++;
                LastCraft = "🪟 Volledig venster wisselen...";
                SettingsDirty = true;
            }
            if (HelpOpen && inp.HelpPageCycle != 0)
            {
                // Help has three pages and wraps the same way: from page 0, an input of -1 gives
                // (0 - 1 + 3) % 3 = 2.
                HelpPage = (HelpPage + inp.HelpPageCycle + 3) % 3;
                HelpDirty = true;
            }
            DispatchUiTimeSpeed(inp);
            DispatchUiTame(inp);
            DispatchUiUntame(inp);
            // Gezaaide boompjes groeien na hun wachttijd uit tot een boom
            for (int si = _saplings.Count - 1; si >= 0; si--)
            {
                // Saplings are walked backwards so RemoveAt does not skip an entry. The tuple is a
                // copy, so the decremented time is written back unless the tree has grown.
                var (spos, t) = _saplings[si];
                t -= dt;
                if (t <= 0f)
                {
                    GrowTree((int)spos.X, (int)spos.Y, (int)spos.Z);
                    float dx = spos.X - Player.Position.X, dz = spos.Z - Player.Position.Z;
                    // The tree always grows when its time is up, but the celebration plays only
                    // when the player is within 18 horizontally (squared distance below 324).
                    if (dx*dx+dz*dz < 18f*18f)  // alleen vieren als je dichtbij staat
                    {
                        var center = spos + new Vector3(0.5f, 1.0f, 0.5f);
                        for (int sj = 0; sj < 10; sj++)
                        {
                            float a = sj/ 10f * MathF.PI * 2f;
                            Spawn(center, new Vector3(MathF.Cos(a)*1.2f, 1.4f + Rnd()*0.6f, MathF.Sin(a)*1.2f), 1.1f, 0.16f, sj%2==0?Tile.Leaves:Tile.WoolOrange);
                        }
                        LastNoteHz = 659.25f; NoteHits++; LastCraft = "🌳 Je boompje is gegroeid!";
                        TreeGrowCheers++;
                    }
                    _saplings.RemoveAt(si);
                }
                else _saplings[si] = (spos, t);
            }
            // High fliers see further: widen the view ring with height above ground.
            if (World != null)
            {
                int px = (int)MathF.Floor(Player.Position.X), pz = (int)MathF.Floor(Player.Position.Z);
                // The gap is measured from the ground column under the player, treated as 0
                // outside the world.
                int gy = World.InBounds(px, 0, pz) ? World.GroundHeight(px, pz) : 0;
                float gap = Player.Position.Y - gy;
                // Extra view chunks start above 16 of height, one per 24, up to 3.
                int bonus = (int)MathF.Max(0, MathF.Min(3, (gap - 16f) / 24f));
                // Worked example: a gap of 70 gives (70 - 16) / 24 = 2.25, which truncates to 2
                // extra chunks. Gaps of 16 or less add none, and 88 or more add the cap of 3.
                // ApplyViewChunks runs only when the wanted count changes.
                int desired = Math.Clamp(_baseViewChunks + bonus, _baseViewChunks, _baseViewChunks + 3);
                if (desired != _viewChunks) ApplyViewChunks(desired);
            }

            // FOV smoothing + subtle sprint FOV kick
            float targetFov = !ReducedMotion && inp.Sprint && !Player.Flying ? (BaseFovRad + 0.10f) : BaseFovRad;
            // The FOV eases toward its target by the fraction min(1, dt * 5) each frame. At dt =
            // 0.02 it closes 10% of the gap per frame. Sprinting on foot widens it by 0.10 radians
            // unless reduced motion is on.
            Camera.FovY += (targetFov - Camera.FovY) * MathF.Min(1f, dt * 5f);
            // Cake carrying, cake placing and fruit placing each get the first chance at a place
            // press. A handler that takes it clears Place so nothing below also places.
            if (inp.Place && HandleCakeCarryPlace(Target, 1, inp.Sprint)) inp.Place = false;
            if (inp.Place && HandleCakePlace(Target, 1)) inp.Place = false;
            if (inp.Place && HandleFruitPlace(Target, 1)) inp.Place = false;
            // Empty hands cancel any placement for this frame.
            if (EmptyHandsForLocal(1)) inp.Place = false;
            // Crafted items go into the neighbour cell of the hit face (NX, NY, NZ), not the hit
            // block itself.
            if (inp.Place && Target.Hit && SelectedCraftedId >= 0) PlaceSelectedCrafted(Target.NX, Target.NY, Target.NZ);
            // Animals from the hotbar can be built without a block hit; on failure, the returned
            // text becomes the message.
            if (inp.Place && SelectedCraftedId < 0 && Selected.IsAnimal)
            {
                if (TryBuildHotbarAnimal(Selected, Target, Player, Camera, out _, out string result)) HandSwing = 1f;
                else LastCraft = result;
            }
            else if (inp.Place && Target.Hit && SelectedCraftedId < 0)
            {
                var selected = Selected;
                if (selected.IsDevice)
                {
                    if (TryBuildHotbarDevice(selected, Target, 1)) HandSwing = 1f;
                }
                else if (selected.IsStructure)
                {
                    if (TryBuildHotbarStructure(selected, Target)) HandSwing = 1f;
                }
                else if (selected.IsBlock && World.InBounds(Target.NX, Target.NY, Target.NZ) &&
                    (World.Get(Target.NX, Target.NY, Target.NZ) == BlockType.Air || World.Get(Target.NX, Target.NY, Target.NZ) == BlockType.Water))
                {
                    // Blocks go only into an in-bounds neighbour cell that is air or water, and
                    // never into a cell the player occupies.
                    if (!BlockOverlapsPlayer(selected.Block, Target.NX, Target.NY, Target.NZ))
                    {
                        // The build contest edit lasts to the end of this block, so the placement
                        // and any wand extensions below fall inside it.
                        using var buildContestEdit = BeginBuildContestEdit(1);
                        // Every cell set in this block goes through one PlacementTransaction, so
                        // the snapshot below records the main block and any wand extras together.
                        var placement = new PlacementTransaction(World);
                        placement.Set(Target.NX, Target.NY, Target.NZ, selected.Block);
                        HandSwing = 1f; PlaceCount++; LastCraft = "Geplaatst: " + BlockRegistry.Get(selected.Block).Name + " (Ctrl+Z = ongedaan maken)";
                        // Placing the same type that was broken within the last 2 seconds earns a
                        // star. Both the window and the remembered block are then cleared so one
                        // break pays out once.
                        if (_matchPlaceWindow>0f && selected.Block==_lastBrokenBlock && selected.Block!=BlockType.Air)
                        {
                            Stars++; MatchPlaces++;
                            SparkleBurst(new Vector3(Target.NX+0.5f, Target.NY+0.5f, Target.NZ+0.5f));
                            LastCraft = "🎨 Snelle hand! +1 ⭐";
                            _matchPlaceWindow=0; _lastBrokenBlock=BlockType.Air;
                        }
                        var tileBurstFrom = new Vector3(Target.NX + 0.5f, Target.NY + 0.5f, Target.NZ + 0.5f);
                        var placedTopTile = BlockRegistry.Get(selected.Block).Top;
                        // Four small puffs in the placed block's top tile mark every successful
                        // block placement.
                        for (int placePuffIndex = 0; placePuffIndex < 4; placePuffIndex++)
                        {
                            float puffAngle = Rnd() * MathF.PI * 2;
                            Spawn(tileBurstFrom, new Vector3(MathF.Cos(puffAngle) * 0.5f, 0.3f, MathF.Sin(puffAngle) * 0.5f), 0.4f, 0.08f, placedTopTile);
                        }
                        BlockPlacePuffs++;
                        // Dyed-wool rainbow bonus: place wool next to at least two other wool colours 🌈
                        if (selected.Block >= BlockType.WoolWhite && selected.Block <= BlockType.WoolPink)
                        {
                            // The set starts with the placed colour and adds wool neighbours on
                            // all six sides. Repeats of a colour count once, so three distinct
                            // colours means at least two different ones touch the new block.
                            var colours = new HashSet<BlockType> { selected.Block };
                            int px = Target.NX, py = Target.NY, pz = Target.NZ;
                            var dirs = new[]{(1,0,0),(-1,0,0),(0,1,0),(0,-1,0),(0,0,1),(0,0,-1)};
                            foreach (var (dx,dy,dz) in dirs)
                            {
                                if (World.InBounds(px+dx,py+dy,pz+dz))
                                {
                                    var n = World.Get(px+dx,py+dy,pz+dz);
                                    if (n >= BlockType.WoolWhite && n <= BlockType.WoolPink) colours.Add(n);
                                }
                            }
                            if (colours.Count >= 3)
                            {
                                WoolRainbowBursts++; Stars += 1;
                                var rainbow = RainbowPalette;
                                var cp = new Vector3(px+0.5f, py+0.5f, pz+0.5f);
                                for (int i=0;i<20;i++){ var a=Rnd()*MathF.PI*2; Spawn(cp, new Vector3(MathF.Cos(a)*2f, 1.5f+Rnd()*0.5f, MathF.Sin(a)*2f), 1.0f, 0.13f, rainbow[i%rainbow.Length]); }
                                LastCraft = "🌈 Wol-regenboog! +1 ⭐";
                            }
                        }
                        // Saplings are queued with a growth time of 22 to 44 seconds; the sapling
                        // loop above grows them.
                        if (selected.Block == BlockType.Sapling) { _saplings.Add((new Vector3(Target.NX,Target.NY,Target.NZ), 22f + Rnd()*22f)); SaplingsPlanted++; }
                        // Pumpkins become crops only when placed on dirt. They start with 8
                        // seconds and stage 0 in the crop list that the growth loop below
                        // advances.
                        if (selected.Block == BlockType.Pumpkin && Target.NY>0 && World.Get(Target.NX,Target.NY-1,Target.NZ)==BlockType.Dirt) { _crops.Add((new Vector3(Target.NX,Target.NY,Target.NZ), 8f, 0)); LastCraft = "🎃 Pompoen geplant — wacht en zie!"; }
                        // 🪄 Magic wand: when equipped, also place 4 more of the same block ahead (smooth bridge)
                        if (MagicWand)
                        {
                            // The flat forward is rounded per axis, so looking mostly along X
                            // steps along X, and looking near 45° steps diagonally. Extension
                            // stops at the first cell that is out of bounds, not air, or overlaps
                            // the player, so at most 4 extra blocks are placed.
                            var fwd = Camera.FlatForward;
                            int wx = Target.NX, wy = Target.NY, wz = Target.NZ;
                            for (int k=1;k<=4;k++)
                            {
                                wx += (int)MathF.Round(fwd.X); wz += (int)MathF.Round(fwd.Z);
                                if (!World.InBounds(wx, wy, wz) || World.Get(wx,wy,wz) != BlockType.Air || BlockOverlapsPlayer(selected.Block,wx,wy,wz)) break;
                                placement.Set(wx, wy, wz, selected.Block);
                                PlaceCount++;
                                Spawn(new Vector3(wx+0.5f, wy+0.5f, wz+0.5f), new Vector3(0,0.6f,0), 0.4f, 0.16f, Tile.Star);
                            }
                        }
                        // The snapshot is taken after the wand extensions, so one undo removes the
                        // whole placement. The same snapshot feeds the build contest record.
                        var undo = placement.Snapshot(BlockRegistry.Get(selected.Block).Name);
                        PushBuildUndoChanges(undo);
                        RecordLocalBuildContestPlacement(1, undo);
                    }
                }
            }

            // M toggles the minimap; zoom cycles its scale (or the games filter).
            if (inp.ToggleMinimap)
            {
                MinimapOpen = !MinimapOpen;
            }
            // With the games panel open, the zoom input is negated and cycles the games filter.
            // Otherwise, with the minimap open, it changes zoom, clamped to levels 0 to 2.
            if (GamesOpen && inp.MinimapZoom != 0) CycleGamesFilter(-inp.MinimapZoom, 6);
            else if (MinimapOpen && inp.MinimapZoom != 0) { MinimapZoomLevel = Math.Clamp(MinimapZoomLevel + inp.MinimapZoom, 0, 2); LastCraft = MinimapZoomLevel switch { 0 => "🔍 Kaartje: dichtbij (1 cel = 1 blok)", 1 => "🔍 Kaartje: normaal (1 cel = 2 blokken)", _ => "🔍 Kaartje: ver (1 cel = 4 blokken)"}; }

            // Warp home: clear every local seat and vehicle, then respawn at the start point.
            if (inp.WarpHome)
            {
                // Warping home clears every local seat, every vehicle flag and every split-screen
                // driver slot, and zeros all vehicle speeds, before the respawn.
                for (int jumpSlot = 1; jumpSlot <= LocalPlayers; jumpSlot++)
                    ClearLocalSeat(jumpSlot, true);
                InAirplane = InBoat = InTrain = InHelicopter = InRocket = InBalloon = false;
                PlaneSplitDriver = HeliSplitDriver = BoatSplitDriver = TrainSplitDriver = RocketSplitDriver = BalloonSplitDriver = 0;
                AirplaneVelocity = Vector3.Zero; ResetAircraftControls(5);
                BoatVelocity = Vector3.Zero;
                HelicopterVelocity = Vector3.Zero; ResetAircraftControls(0); RocketVelocity = Vector3.Zero; BalloonVelocity = Vector3.Zero; TrainCartSpeed = 0;
                // The player respawns at the generator's spawn point with flying off and the
                // camera snapped to the eye. The world is then streamed with the true flag.
                Player.Spawn(Gen.Spawn()); Player.Flying = false; Camera.Eye = Player.Eye;
                StreamLocalPlayerWorld(true);
                LastCraft = "🏠 Terug naar het startpunt!";
                SparkleBurst(Player.Position + new Vector3(0, 1.0f, 0));
                // Figure cars are reset only when this instance is not a LAN client.
                MountedIndex = -1; if (!LanClientActive) ResetFigureCars();
            }
            if (inp.ShooFriends) ShooFriendsAway();
            DispatchUiShooAnimals(inp);

            // Get in / out of vehicles: near one you board it, inside one you step out beside it.
            if (inp.MountToggle && !LanClientActive) // a guest's pose comes from the host snapshot
            {
            // When the current vehicle reports it cannot be left safely, only its instruction text
            // is shown and no exit or boarding happens.
            if (InAnyVehicle && !VehicleCanExitSafely(LocalVehicleIndex(1)))
            {
                LastCraft = VehicleExitInstruction(LocalVehicleIndex(1));
            }
            else if (InHelicopter)
            {
                InHelicopter = false; HelicopterVelocity = Vector3.Zero; ResetAircraftControls(0);
                // Flying vehicles use a dedicated dismount helper with index 0 for the helicopter,
                // 1 for the rocket and 2 for the balloon. The player is placed there with zero
                // velocity and flying off.
                var _exitSpot = SafeFlyingVehicleDismountSpot(0);  // opzij, nooit in HelicopterPos zelf
                Player.Position = _exitSpot; Player.Velocity = Vector3.Zero;
                Player.Flying = false;
                LastCraft = "🚁 Uitgestapt uit helikopter!";
                SparkleBurst(_exitSpot + new Vector3(0, 0.8f, 0));
            }
            else if (InRocket)
            {
                InRocket = false; RocketVelocity = Vector3.Zero; RocketPitch = 0; RocketFiring = false;
                var _exitSpot = SafeFlyingVehicleDismountSpot(1);
                Player.Position = _exitSpot; Player.Velocity = Vector3.Zero;
                Player.Flying = false;
                LastCraft = "🚀 Uitgestapt uit raket!";
                SparkleBurst(_exitSpot + new Vector3(0, 0.8f, 0));
            }
            else if (InBalloon)
            {
                InBalloon = false; BalloonVelocity = Vector3.Zero;
                var _exitSpot = SafeFlyingVehicleDismountSpot(2);
                Player.Position = _exitSpot; Player.Velocity = Vector3.Zero;
                Player.Flying = false;
                LastCraft = "🎈 Uitgestapt uit luchtballon!";
                SparkleBurst(_exitSpot + new Vector3(0, 0.8f, 0));
            }
            else if (InTrain)
            {
                // The train uses the general dismount helper around the cart position and stops
                // the cart.
                InTrain = false; TrainCartSpeed = 0; Player.Position = SafeDismountSpot(TrainCartPos, 1); Player.Velocity = Vector3.Zero;
                LastCraft = "🚂 Uitgestapt uit treintje!";
                SparkleBurst(TrainCartPos + new Vector3(0, 0.8f, 0));
            }
            else if (InBoat)
            {
                // The boat has its own dismount spot helper, and the sparkle plays at that spot.
                InBoat = false; BoatVelocity = Vector3.Zero; var exitBoat = SafeBoatDismountSpot(); Player.Position = exitBoat; Player.Velocity = Vector3.Zero;
                LastCraft = "⛵ Uitgestapt uit de boot!";
                SparkleBurst(exitBoat + new Vector3(0, 0.8f, 0));
            }
            else if (InAirplane)
            {
                // The airplane exit also levels the pitch and resets its controls (index 5) before
                // moving the player beside the plane.
                InAirplane = false; AirplaneVelocity = Vector3.Zero; ResetAircraftControls(5); AirplanePitch = 0;
                var _exitSpot = SafeAirplaneDismountSpot();  // opzij, nooit in AirplanePos zelf
                Player.Position = _exitSpot; Player.Velocity = Vector3.Zero;
                Player.Flying = false;
                LastCraft = "🛬 Uitgestapt uit het vliegtuig!";
                SparkleBurst(_exitSpot + new Vector3(0, 0.8f, 0));
            }
            else
            {
                // Boarding codes used here: 0 helicopter, 1 rocket, 2 balloon, 3 boat, 4 train, 5
                // airplane, and a negative value for nothing nearby. The boat alone starts in the
                // third-person view.
                int kind = NearestBoardableVehicle(out _);
                if (kind >= 0) CockpitView = kind != 3;   // boat: third person by default
                if (kind == 0)
                {
                    AdoptAircraftControls(0);
                    InHelicopter = true; MountedIndex = -1; HelicopterTrips++;
                    // In the parts edition, the camera turns to the helicopter's heading; in other
                    // editions, the helicopter takes the camera's heading.
                    if (Edition == WorldEdition.Parts) Camera.Yaw = HelicopterYaw;
                    else HelicopterYaw = Camera.Yaw;
                    LastCraft = "🚁 W/S kantelt voor/achter · A/D draait · Spatie/R stijgen · Shift/F dalen · C camera · X na landen";
                    SparkleBurst(HelicopterPos + new Vector3(0, 1f, 0));
                }
                else if (kind == 1)
                {
                    // Boarding the rocket moves the player into it and clears ground and flying
                    // state.
                    InRocket = true; Player.Position = RocketPos; Player.Velocity = Vector3.Zero; Player.OnGround = Player.Flying = false;
                    MountedIndex = -1; RocketTrips++; RocketYaw = Camera.Yaw;
                    LastCraft = "🚀 W/R opstijgen · in de ruimte A/D sturen en Spatie/Ctrl kantelen · C camera";
                    SparkleBurst(RocketPos + new Vector3(0, 1f, 0));
                }
                else if (kind == 2)
                {
                    InBalloon = true; MountedIndex = -1; BalloonTrips++; BalloonYaw = Camera.Yaw;
                    LastCraft = "🎈 In de luchtballon! Space=stijg · Shift=daal · WASD=drift · X=uit";
                    SparkleBurst(BalloonPos + new Vector3(0, 1f, 0));
                    UpdateInteractHint();
                }
                else if (kind == 3)
                {
                    // Board the nearest placed boat.
                    SwitchToNearestBoat(Player.Position);
                    // Boarding a boat first switches to the nearest placed boat, then aligns the
                    // camera to its heading with a slight downward pitch.
                    InBoat = true; Camera.Yaw = BoatYaw; Camera.Pitch = -0.18f; MountedIndex = -1; BoatTrips++;
                    LastCraft = "⛵ In de " + BoatKindName(BoatKind) + "! WASD = varen · X = uitstappen";
                    SparkleBurst(BoatPos + new Vector3(0, 0.8f, 0));
                }
                else if (kind == 4)
                {
                    InTrain = true; MountedIndex = -1; TrainTrips++;
                    LastCraft = "🚂 In het treintje! W = vooruit · S = achteruit · X = uitstappen";
                    SparkleBurst(TrainCartPos + new Vector3(0, 0.8f, 0));
                }
                else if (kind == 5)
                {
                    // Board the nearest placed airplane.
                    SwitchToNearestAirplane(Player.Position);
                    // The tier is read after switching to the nearest airplane and compared after
                    // the boarding steps. A rise means this boarding upgraded the plane, worth 3
                    // stars and a party burst.
                    int tierBefore = AirplaneTier;
                    InAirplane = true; AdoptAircraftControls(5); _planeFlewHigh = false; MountedIndex = -1; AirplaneFlights++;
                    Camera.Yaw = AirplaneYaw;
                    LastCraft = "✈️ Aan boord! " + SplitControls.AirplaneThrottleHintFor(1, LocalPlayers) +
                        " · S omhoog · W omlaag · landen, remmen, dan X";
                    SparkleBurst(AirplanePos + new Vector3(0, 1f, 0));
                    FanfareEvents++;
                    if (AirplaneTier > tierBefore)
                    {
                        string name = AirplaneTier == 2 ? "Mega Regenboog-jet 🌈" : "Sport-vliegtuig (geel-streep, 25% sneller) 🟡";
                        LastCraft = "✨ UPGRADE! Je vliegtuig is nu een " + name + "!";
                        Stars += 3;
                        CamShake = MathF.Max(CamShake, 0.6f);
                        FanfareEvents++;
                        var airUpgradeTile = PartyPalette;
                        for (int i = 0; i < 30; i++)
                        {
                            float a = Rnd() * MathF.PI * 2f;
                            Spawn(AirplanePos + new Vector3(0, 0.5f, 0), new Vector3(MathF.Cos(a) * 3f, 2f + Rnd() * 2f, MathF.Sin(a) * 3f), 2f, 0.22f, airUpgradeTile[(int)(Rnd() * airUpgradeTile.Length) % airUpgradeTile.Length]);
                        }
                    }
                }
                else
                {
                    // X while riding your pet = hop off.
                    if (MountedIndex >= 0)
                        TryDismountLocalPet(1);
                    else
                    {
                        // With no vehicle nearby, riding a pet means dismounting it. Otherwise,
                        // being within 18 of a live airplane shoos friends aside or tells how far
                        // to walk. Anything else tries to mount a nearby pet.
                        float dx = AirplanePos.X - Player.Position.X, dz = AirplanePos.Z - Player.Position.Z;
                        float dAir = dx*dx+dz*dz;
                        if (AirplaneAlive && dAir < 18f*18f)
                        {
                            // Near the airplane but not close enough: move friends aside and point the way.
                            int shooed = ShooFriendsAway();
                            // The distance shown is the straight distance minus 9, at least 1. A
                            // squared distance of 225 (15 away) shows 6 m.
                            LastCraft = shooed <= 0
                                ? $"✈️ Nog {MathF.Max(1f, MathF.Sqrt(dAir) - 9f):0} m lopen naar het vliegtuig — druk daar nog een keer X"
                                : "✈️ Vriendjes opzij gezet — loop een stapje en druk X om in te stappen! (Q = zelf opzij sturen)";
                        }
                        else
                        {
                            int pet = NearbyLocalPet(1);
                            if (pet >= 0) BindLocalPetMount(1, Entities[pet]);
                            else LastCraft = "Loop naar een voertuig of een huisdier en druk X";
                        }
                    }
                }
            }
            }

            DispatchUiStartHunt(inp);
            // While a hunt is on, its spot sparkles on about 35% of frames. Any active local
            // player within 3 of it claims HuntStars and ends the hunt.
            if (HuntTarget.HasValue)
            {
                var hp = HuntTarget.Value;
                if (Rnd() < 0.35f) Spawn(hp, new Vector3((Rnd()-0.5f)*1.4f, 1f+Rnd()*1.5f, (Rnd()-0.5f)*1.4f), 0.9f, 0.18f, Tile.Star);
                if (AnyActiveLocalPlayerNear(hp, 3f))
                {
                    Stars += HuntStars; SparkleBurst(hp); LastCraft = $"🎉 Schat gevonden! +{HuntStars} ⭐"; HuntTarget = null;
                }
            }

            // Throw a party for nearby friends
            if (_partyCd > 0) _partyCd -= dt;
            // Each cooldown is counted down just before its dispatcher runs, so a dispatch can
            // read this frame's value.
            DispatchUiParty(inp);

            if (_whistleCd > 0) _whistleCd -= dt;
            DispatchUiPetWhistle(inp);

            // Snowballs
            if (_snowballCd > 0) _snowballCd -= dt;
            DispatchUiThrowSnowball(inp);
            UpdateSnowballs(dt);

            UpdateLocalPetRide(1, inp, dt);

            DispatchUiFish(inp);
            // The fish bites once, when the countdown first reaches zero. The bobber splash
            // switches to a smaller star-tile spray while biting.
            if (Fishing)
            {
                FishCountdown -= dt;
                if (!FishBiting && FishCountdown <= 0)
                {
                    FishBiting = true; LastNoteHz = 392f; NoteHits++;
                    LastCraft = "🐟 Beet! Haal binnen (L)!";
                }
                // bobber splash
                if (Rnd() < 0.18f) Spawn(BobberPos, new Vector3((Rnd()-0.5f)*0.4f, FishBiting ? 0.15f : 0.4f, (Rnd()-0.5f)*0.4f), 0.6f, 0.10f, FishBiting ? Tile.Star : Tile.WoolWhite);
            }

            DispatchUiPaint(inp);

            // World characters
            if (!WorldEditions.UsesBrickParts(Edition))
            {
                // Outside brick-part editions, a butterfly storm fires every 110 to 170 seconds.
                _butterflyClock -= dt;
                if (_butterflyClock <= 0f)
                {
                    _butterflyClock = 110f + Rnd() * 60f;
                    ButterflyStorm();
                }
                // Now and then gift boxes rain down while you stand under open sky.
                _treasureRainTimer -= dt;
                // Treasure rain waits for open sky. If the timer runs out while the player is
                // covered, it stays at or below zero and fires on the first frame under the sky.
                if (_treasureRainTimer <= 0f && IsPlayerUnderSky())
                {
                    _treasureRainTimer = 200f + Rnd() * 100f;
                    for (int i = 0; i < 3; i++)
                    {
                        float a = Rnd()*MathF.PI*2f, dist = 8f+Rnd()*22f;
                        var p = new Vector3(Player.Position.X + MathF.Cos(a)*dist, Player.Position.Y + 32f + Rnd()*6f, Player.Position.Z + MathF.Sin(a)*dist);
                        Spawn(p, new Vector3(0, -2.0f, 0), 1f, 0.3f, Tile.GiftBox);
                        int bx = (int)MathF.Floor(p.X), bz = (int)MathF.Floor(p.Z);
                        int gy = World.GroundHeight(bx, bz);
                        // The three gifts are added to the inventory right away as random ids from
                        // 0 to 19. The falling gift tiles are only particles.
                        int kind = (int)(Rnd() * 20) % 20;
                        AddItem(kind);
                        SparkleBurst(new Vector3(bx + 0.5f, gy + 1.0f, bz + 0.5f));
                    }
                    Stars += 2; LastCraft = "🎁🎁🎁 Schat-regen! Bonus +2 ⭐";
                    CamShake = MathF.Max(CamShake, 0.5f);
                }
                _paradeTimer -= dt;
                if (_paradeTimer <= 0f)
                {
                    _paradeTimer = 220f + Rnd() * 80f;
                    AnimalParade();
                }
                _candyRainTimer -= dt;
                // A new candy rain starts only when none is running. It then lasts 5 seconds at 4
                // to 7 particles per frame within 14 of the player.
                if (_candyRainTimer <= 0f && _candyRainDuration <= 0f)
                {
                    _candyRainTimer = 130f + Rnd() * 90f;
                    _candyRainDuration = 5f;
                    LastCraft = "🍭 Snoepregen! Vang ze!";
                }
                if (_candyRainDuration > 0f)
                {
                    _candyRainDuration -= dt;
                    var candyTile = CandyPalette;
                    int perFrame = 4 + (int)(Rnd()*4);
                    for (int c = 0; c < perFrame; c++)
                    {
                        float ang = Rnd() * MathF.PI * 2f, rad = Rnd() * 14f;
                        var p = new Vector3(Player.Position.X + MathF.Cos(ang)*rad, Player.Position.Y + 14f + Rnd()*4f, Player.Position.Z + MathF.Sin(ang)*rad);
                        Spawn(p, new Vector3((Rnd()-0.5f)*0.6f, -2.5f - Rnd()*1.5f, (Rnd()-0.5f)*0.6f), 2.5f, 0.18f, candyTile[(int)(Rnd()*candyTile.Length)%candyTile.Length]);
                    }
                }
                UpdateGiftDrop(dt);
            }
            else
            {
                // Brick-part editions stop candy rain, rainbow rain and any falling gift at once.
                _candyRainDuration = 0f;
                _rainbowRainTimer = 0f;
                _giftFall = null;
            }

            UpdateBombs(dt);
            // Shooting stars run only outside brick-part editions; otherwise their life and the
            // discovery helper marker and hint are cleared.
            if (!WorldEditions.UsesBrickParts(Edition)) UpdateShootingStar(dt);
            else
            {
                _shootingStarLife = 0f; DiscoveryHelperPos = null; DiscoveryHelperHint = null;
            }
            // Rainbow rain starts only on the frame the weather turns into a rainbow, and runs for
            // 4 seconds. _prevWeatherState is updated right after to detect that edge.
            if (!WorldEditions.UsesBrickParts(Edition) && Weather.State == Weather.Kind.Rainbow && _prevWeatherState != Weather.Kind.Rainbow) _rainbowRainTimer = 4f;
            _prevWeatherState = Weather.State;
            if (_rainbowRainTimer > 0f)
            {
                _rainbowRainTimer -= dt;
                var rp = RainbowPalette;
                int cfg = 5 + (int)(Rnd()*4);
                for (int ri=0;ri<cfg;ri++)
                {
                    float ra = Rnd()*MathF.PI*2f, rr = Rnd()*18f;
                    Spawn(new Vector3(Player.Position.X+MathF.Cos(ra)*rr, Player.Position.Y+16f+Rnd()*4f, Player.Position.Z+MathF.Sin(ra)*rr), new Vector3((Rnd()-0.5f)*0.6f,-2.4f,(Rnd()-0.5f)*0.6f), 2f, 0.16f, rp[(int)(Rnd()*rp.Length)%rp.Length]);
                }
            }
            // Rainbow weather: a soft rainbow footprint glow trails you as you walk while it is showing.
            if (!WorldEditions.UsesBrickParts(Edition) && Weather.State == Weather.Kind.Rainbow && !Player.Flying && Player.OnGround && (inp.MoveF != 0 || inp.MoveS != 0))
            {
                if (Rnd() < 0.5f)
                {
                    var rain = RainbowPalette;
                    // Footprint colours repeat every 7 units along X + Z. The double modulo keeps
                    // negative sums in range: x + z = -3.2 truncates to -3, and (-3 % 7 + 7) % 7 =
                    // 4.
                    int which = ((int)(Player.Position.X + Player.Position.Z) % 7 + 7) % 7;
                    Tile rt = rain[which];
                    Spawn(Player.Position + new Vector3(0, 0.1f, 0), new Vector3((Rnd() - 0.5f) * 0.5f, 0.4f, (Rnd() - 0.5f) * 0.5f), 0.6f, 0.16f, rt);
                }
            }
            // Read once and reused by the fantasy effects below.
            var fantasySky = EditionRules.AllowFantasySkyEffects;
            // Airborne high above ground → soft glittery trail from your feet
            if (fantasySky && !Player.Flying && !Player.OnGround && Player.Velocity.Y > -2f && Player.Position.Y >= 30f && Rnd() < 0.28f)
            {
                // Glitter trails only from an absolute height of 30 up, while airborne, not
                // flying, and not falling faster than 2.
                var ep = Player.Position + new Vector3((Rnd()-0.5f)*0.25f, 0.1f+Rnd()*0.2f, (Rnd()-0.5f)*0.25f);
                Spawn(ep, new Vector3((Rnd()-0.5f)*0.4f,-0.4f,(Rnd()-0.5f)*0.4f), 0.55f, 0.07f, Rnd()<0.5f ? Tile.Star : Tile.WoolYellow);
            }
            // Glide trail (wool gliders)
            if (Player.Gliding)
            {
                // GlideTicks counts every gliding frame, while the trail particle appears on about
                // 60% of them.
                GlideTicks++;
                if (Rnd() < 0.6f)
                {
                    float ga = Rnd() * MathF.PI * 2f;
                    float gr = 0.5f + Rnd() * 0.4f;
                    var gp = Player.Position + new Vector3(MathF.Cos(ga)*gr, -0.2f - Rnd()*0.15f, MathF.Sin(ga)*gr);
                    Spawn(gp, new Vector3(0, -0.2f, 0), 0.7f, 0.10f, Rnd()<0.5f ? Tile.WoolWhite : Tile.Cloud);
                }
            }
            // Walking on wool kicks up little tufts
            if (!Player.Flying && Player.OnGround)
            {
                if (inp.MoveF != 0 || inp.MoveS != 0)
                {
                    if (Rnd() < 0.2f)
                    {
                        // Wool tufts come from the block under the feet and only when it is wool,
                        // checked on 20% of moving frames.
                        int fx = (int)MathF.Floor(Player.Position.X), fy = (int)MathF.Floor(Player.Position.Y) - 1, fz = (int)MathF.Floor(Player.Position.Z);
                        if (fy >= 0 && World.InBounds(fx, fy, fz))
                        {
                            var fb = World.Get(fx, fy, fz);
                            if (fb >= BlockType.WoolWhite && fb <= BlockType.WoolPink)
                            {
                                Tile fTile = BlockRegistry.Get(fb).Top;
                                Spawn(Player.Position + new Vector3(0, 0.08f, 0), new Vector3((Rnd()-0.5f)*1.0f, 0.6f, (Rnd()-0.5f)*1.0f), 0.35f, 0.10f, fTile);
                            }
                        }
                    }
                }
            }
            // Tall grass rustle: walking through tall grass sends up a puff of color
            if (!Player.Flying && Player.OnGround && (inp.MoveF != 0f || inp.MoveS != 0f))
            {
                if (Rnd() < 0.35f)
                {
                    // Tall grass is tested in the player's own cell rather than the one below,
                    // since it occupies the space the player stands in.
                    int gx = (int)System.MathF.Floor(Player.Position.X);
                    int gy = (int)System.MathF.Floor(Player.Position.Y);
                    int gz = (int)System.MathF.Floor(Player.Position.Z);
                    if (World.InBounds(gx, gy, gz) && World.Get(gx, gy, gz) == BlockType.TallGrass)
                    {
                        TallGrassRustles++;
                        var tg = TallGrassPalette;
                        Spawn(Player.Position + new Vector3(0, 0.5f, 0), new Vector3((Rnd()-0.5f)*1.2f, 0.7f + Rnd()*0.4f, (Rnd()-0.5f)*1.2f), 0.45f, 0.10f, tg[(int)(Rnd()*tg.Length)%tg.Length]);
                    }
                }
            }
            // A burst of sparkle when you jump, trail when you sprint-jump
            if (fantasySky && inp.Jump && _prevOnGround && !Player.Flying)
            {
                // This test reads _prevOnGround, which by this point already holds this frame's
                // ground state. Sprint-jumps add a ten-tile star line ahead along the flat view.
                for (int i=0;i<5;i++){ float a=Rnd()*MathF.PI*2; Spawn(Player.Position+new Vector3(0,0.05f,0), new Vector3(MathF.Cos(a)*1.3f,0.6f+Rnd()*0.4f,MathF.Sin(a)*1.3f), 0.4f,0.10f, Rnd()<0.5f ? Tile.Star : Tile.Gold); }
                if (inp.Sprint) {
                    SprintJumpTrails++;
                    var fwd = Camera.FlatForward;
                    for (int i=0;i<10;i++){ Spawn(Player.Position + fwd*(i*0.25f) + new Vector3(0,0.2f+i*0.1f,0), new Vector3(0,0.4f,0), 0.7f, 0.10f, Tile.Star); }
                }
                // Stargazer: jump while a shooting star is visible → extra star bonus!
                if (_shootingStarLife > 0 && _stargazerLookSec >= 0)
                {
                    // A jump while a shooting star is alive and _stargazerLookSec is zero or more
                    // gives one star. Setting it to -30 blocks the bonus until other code brings
                    // it back to zero or above.
                    Stars++; ShootingStarJumpBonuses++;
                    SparkleBurst(Player.Position + new Vector3(0, 1.4f, 0));
                    LastCraft = "🌠 Wens-sprong! +1 ⭐";
                    _stargazerLookSec = -30;  // 1x per event
                }
            }
            // Rainbow glitter trail while flying
            if (fantasySky && Player.Flying && Rnd() < 0.45f)
            {
                // While flying, a rainbow tile drops behind the player on about 45% of frames.
                var jp = RainbowPalette;
                var back = Player.Position - Camera.FlatForward*0.7f + new Vector3(0,0.6f,0);
                Spawn(back + new Vector3((Rnd()-0.5f)*0.4f,0,(Rnd()-0.5f)*0.4f), new Vector3(0,-0.4f,0), 0.8f, 0.16f, jp[(int)(Rnd()*jp.Length)%jp.Length]);
            }
            // Night crystals need a night value above 0.45 and an absolute height of 30 or more.
            if (fantasySky && Time.Night() > 0.45f && Player.Position.Y >= 30f && Rnd() < 0.15f)
            {
                // floating crystals drifting near you in the night
                float ca = Rnd()*MathF.PI*2f, cr = 1.5f + Rnd()*1.5f;
                var cp = Player.Position + new Vector3(MathF.Cos(ca)*cr, 0.6f+Rnd()*1.4f, MathF.Sin(ca)*cr);
                Spawn(cp, new Vector3((Rnd()-0.5f)*0.4f,0.2f,(Rnd()-0.5f)*0.4f), 1.4f, 0.14f, CrystalPalette[(int)(Rnd()*CrystalPalette.Length)%CrystalPalette.Length]);
            }
            // Wizard wand: sparkles around your hands
            if (fantasySky && MagicWand && Rnd() < 0.5f)
            {
                // Wand sparkles sit at a spot ahead, to the right and below the camera eye, close
                // to where a held item would be.
                var wpos = Camera.Eye + Camera.Forward*0.6f + Camera.Right*0.3f - new Vector3(0,0.3f,0);
                Spawn(wpos + new Vector3((Rnd()-0.5f)*0.25f,(Rnd()-0.5f)*0.25f,(Rnd()-0.5f)*0.25f), new Vector3(0,0.3f,0), 0.6f, 0.14f, Tile.Star);
                if (Rnd()<0.4f) Spawn(wpos, new Vector3(0,0.2f,0), 0.5f, 0.10f, Tile.Gold);
            }
            // Sleeping: cozy ZZZ puffs drifting up from your head
            if (EditionRules.ShowThoughtBubbles && SleepFade > 0.2f && Rnd() < 0.3f)
            {
                // Sleep puffs start once the fade passes 0.2 and only in editions that show
                // thought bubbles.
                var head = Player.Position + new Vector3(0,1.8f,0);
                Spawn(head, new Vector3(0.4f+Rnd()*0.3f, 0.6f+Rnd()*0.3f, 0), 1.2f, 0.18f, Tile.WoolWhite);
                Spawn(head, new Vector3(0.4f+Rnd()*0.3f, 0.6f+Rnd()*0.3f, 0), 1.2f, 0.10f, Tile.WoolBlue);
            }
            // Sprint dust: puffs of the ground you just ran over
            if (inp.Sprint && !Player.Flying && Player.OnGround && (inp.MoveF != 0 || inp.MoveS != 0))
            {
                if (Rnd() < 0.4f)
                {
                    // Sprint dust uses the top tile of the block under the feet and spawns
                    // slightly behind the player.
                    int sx = (int)MathF.Floor(Player.Position.X), sy = (int)MathF.Floor(Player.Position.Y)-1, sz = (int)MathF.Floor(Player.Position.Z);
                    if (sy >= 0 && World.InBounds(sx,sy,sz))
                    {
                        Tile t = BlockRegistry.Get(World.Get(sx,sy,sz)).Top;
                        var sp = Player.Position - Camera.FlatForward*0.4f + new Vector3(0,0.05f,0);
                        Spawn(sp, new Vector3((Rnd()-0.5f)*1.2f,0.4f,(Rnd()-0.5f)*1.2f), 0.35f, 0.09f, t);
                        Spawn(sp, new Vector3((Rnd()-0.5f)*1.2f,0.5f,(Rnd()-0.5f)*1.2f), 0.35f, 0.09f, t);
                    }
                }
            }
            // Rainbow sprint: wool rainbow trail cycling colors while sprinting
            _sprintHoldClock = (inp.Sprint && !Player.Flying && Player.OnGround && (inp.MoveF != 0 || inp.MoveS != 0)) ? _sprintHoldClock + dt : 0f;
            // The hold clock grows while sprinting on foot and resets otherwise. After 3 seconds,
            // 70% of frames emit a particle, cycling through seven wool colours in order.
            if (_sprintHoldClock >= 3.0f && Rnd() < 0.7f)
            {
                var colors = new[]{Tile.WoolRed,Tile.WoolOrange,Tile.WoolYellow,Tile.WoolGreen,Tile.WoolBlue,Tile.WoolPurple,Tile.WoolPink};
                Tile col = colors[RainbowSprintIdx]; RainbowSprintIdx = (RainbowSprintIdx+1) % colors.Length;
                var sp = Player.Position + new Vector3((Rnd()-0.5f)*0.4f,0.6f+Rnd()*0.4f,(Rnd()-0.5f)*0.4f);
                Spawn(sp, new Vector3((Rnd()-0.5f)*0.6f,0.8f,(Rnd()-0.5f)*0.6f), 0.9f, 0.14f, col);
            }
            // Gravel path: crouch-walk on grass with a path block selected → turn it into PATH blocks
            if (inp.Crouch && !Player.Flying && Player.OnGround && Selected.Block == BlockType.Path && (inp.MoveF != 0 || inp.MoveS != 0))
            {
                // Horizontal distance accumulates while crouch-walking with a path block selected.
                // Every 1.8 units, the grass under the feet turns into a path block. The
                // accumulator resets whether or not grass was there, and whenever the conditions
                // stop holding.
                var cur = new Vector3(Player.Position.X, 0, Player.Position.Z);
                if (_lastPathDrop == default) _lastPathDrop = cur;
                _pathDistAccum += Vector3.Distance(cur, _lastPathDrop);
                _lastPathDrop = cur;
                if (_pathDistAccum >= 1.8f)
                {
                    int px = (int)MathF.Floor(Player.Position.X), pz = (int)MathF.Floor(Player.Position.Z);
                    int py = (int)MathF.Floor(Player.Position.Y) - 1;
                    if (py >= 0 && World.InBounds(px, py, pz) && World.Get(px, py, pz) == BlockType.Grass)
                    {
                        World.Set(px, py, pz, BlockType.Path);
                        _pathDistAccum = 0f; PlaceCount++;
                    }
                    else _pathDistAccum = 0f;
                }
            }
            else _pathDistAccum = 0f;

            DispatchUiPhotoTaken(inp);

            // Walking distance
            if (!Player.Flying && Player.OnGround)
            {
                // Only horizontal walking on the ground counts. A step of 5 or more in one frame
                // is treated as a teleport and skipped, and an unset (default) last position skips
                // the first sample.
                var nowPos = new Vector3(Player.Position.X, 0, Player.Position.Z);
                if (_lastWalkPos != default)
                {
                    float d = Vector3.Distance(nowPos, _lastWalkPos);
                    if (d < 5f) DistanceWalked += d;  // ignore teleports
                }
                _lastWalkPos = nowPos;
            }

            // Pet star trickle: tame animals generate a few stars every minute
            _petStarTimer += dt;
            // Every 60 seconds, tame animals give one star each, at most 3. With no tame animals
            // the timer still resets.
            if (_petStarTimer >= 60f)
            {
                int tameCount = 0;
                foreach (var e in Entities) if (e.Tamed) tameCount++;
                if (tameCount > 0) { int g = System.Math.Min(3, tameCount); Stars += g; SparkleBurst(Player.Position + new Vector3(0,1.2f,0)); }
                _petStarTimer = 0f;
            }

            BuildQuestsIfNeeded();
            TickQuests();
            // Applied after quests so this workbench hint wins over messages set earlier in the
            // frame when a craft was attempted.
            if (crafted) LastCraft = "🛠 Loop naar een WERKBANK om te combineren! (Plaats er een uit je inventaris)";

            if (inp.ToggleStats) { StatsOpen = !StatsOpen; StatsDirty = true; }
            if (inp.ToggleGames) ToggleGames();
            if (inp.ToggleQuests)
            {
                // Opening quests closes the games, adventure book and pause panels and marks each
                // dirty. Closing quests touches nothing else.
                if (QuestsOpen) { QuestsOpen = false; QuestsDirty = true; }
                else
                {
                    GamesOpen = false; GamesDirty = true;
                    AdventureBookOpen = false; AdventureBookDirty = true;
                    PauseOpen = false; PauseDirty = true;
                    QuestsOpen = true; QuestsDirty = true;
                    LastCraft = "Mijn opdrachten geopend.";
                }
            }
            if (inp.ToggleBestiary) { BestiaryOpen = !BestiaryOpen; BestiaryDirty = true; }
            if (inp.ToggleCompass) { CompassEnabled = !CompassEnabled; LastCraft = CompassEnabled? "🧭 Kompas aan" : "🧭 Kompas uit"; }
            if (inp.ToggleDiary) CycleDiary(1);
            DispatchUiTreasureMap(inp);
            if (inp.ToggleAchievements) { AchievementsOpen = !AchievementsOpen; AchievementsDirty = true; }
            if (inp.TogglePause) { PauseOpen = !PauseOpen; PauseDirty = true; }
            if (inp.TogglePhotoGallery) { PhotoGalleryOpen = !PhotoGalleryOpen; PhotoGalleryDirty = true; }
            if (inp.ToggleBlockBook) { BlockBookOpen = !BlockBookOpen; BlockBookDirty = true; }
            if (inp.ToggleMusic) { MusicEnabled = !MusicEnabled; LastCraft = MusicEnabled? "🎵 Muziek aan" : "🔇 Muziek uit"; }
            AdvanceWorldActionConfirmationTimers(dt);
            if (inp.ResetProgress)
            {
                // Reset is accepted only from the settings screen or pause page 3. It needs two
                // presses: the first arms a 5-second confirmation, and a second press while it is
                // still above zero requests the reset. Playing together over LAN cancels any
                // pending confirmation instead.
                bool requestedFromMenu = SettingsOpen || (PauseOpen && PausePage == 3);
                if (requestedFromMenu)
                {
                    if (LanHostActive || LanClientActive)
                    {
                        // No reset while playing together; drop any pending confirmation.
                        NewWorldConfirmTimer = 0f;
                        ResetConfirmTimer = 0f;
                        LastCraft = "Stop samen spelen eerst om deze wereld opnieuw te beginnen";
                    }
                    else if (ResetConfirmTimer > 0f)
                    { ResetRequested = true; ResetConfirmTimer = 0f; NewWorldConfirmTimer = 0f; LastCraft = "♻ Voortgang wordt gewist..."; }
                    else
                    { ResetConfirmTimer = 5f; NewWorldConfirmTimer = 0f; LastCraft = "⚠ Klik nog eens binnen 5 seconden om deze wereld opnieuw te beginnen"; }
                    SettingsDirty = true; PauseDirty = true;
                }
            }
            DispatchUiToggleMagicWand(inp);
            if (inp.QuickBuildHouse) QuickBuildHouse();

            // Camera shake fades at 2.4 per second and is held at zero with reduced motion on.
            // Lightning flashes fade at 4 per second, so a full flash lasts 0.25 s.
            CamShake = ReducedMotion ? 0f : MathF.Max(0, CamShake - dt * 2.4f);
            LightningFlash = MathF.Max(0, LightningFlash - dt * 4.0f);
            // Thunderstorm: while it rains, occasionally a lightning strike
            if (Weather.State == Weather.Kind.Rain && Weather.Strength > 0.7f)
            {
                // The lightning timer runs only during rain stronger than 0.7. After a strike it
                // rearms for 12 to 28 seconds.
                _lightningTimer -= dt;
                if (_lightningTimer <= 0f)
                {
                    _lightningTimer = 12f + Rnd() * 16f;
                    LightningFlash = 1.0f;
                    CamShake = MathF.Max(CamShake, 0.4f);
                    LastCraft = "⚡ Bliksem!";
                }
            }
            // Tame pets: age, paw prints and idle hops
            for (int ti = Entities.Count - 1; ti >= 0; ti--)
            {
                // Walked backwards over the entities. Untamed ones are dropped from the age and
                // paw print maps, so both maps hold only tame animals seen this frame.
                var e = Entities[ti];
                if (!e.Tamed) { _tameAge.Remove(e); _petPrintLastPos.Remove(e); continue; }
                // Laat de leeftijd tikken
                if (!_tameAge.ContainsKey(e)) _tameAge[e] = 0f;
                _tameAge[e] = _tameAge[e] + dt;
                // Pootafdrukken
                if (!_petPrintLastPos.TryGetValue(e, out var prevPos)) _petPrintLastPos[e] = e.Pos;
                else
                {
                    float ddx = e.Pos.X - prevPos.X, ddz = e.Pos.Z - prevPos.Z;
                    // A paw print is left each time a pet has moved more than 1.4 horizontally
                    // from its last print.
                    if (ddx*ddx+ddz*ddz > 1.4f*1.4f)
                    {
                        _petPrintLastPos[e] = e.Pos;
                        Spawn(e.Pos + new Vector3(0,0.05f,0), new Vector3((Rnd()-0.5f)*0.3f,0.1f,(Rnd()-0.5f)*0.3f), 0.6f, 0.07f, Tile.Chocolate);
                        PetPrints++;
                    }
                }
                // Sporadische kleine sprongetjes
                e.IdleHopTimer -= dt;
                // Idle hops come every 10 to 20 seconds per pet and make it dance for at least 1.2
                // seconds.
                if (e.IdleHopTimer <= 0f)
                {
                    e.IdleHopTimer = 10f + Rnd()*10f;
                    e.DanceTimer = MathF.Max(e.DanceTimer, 1.2f);
                    Spawn(e.Pos + new Vector3(0,1.2f,0), new Vector3((Rnd()-0.5f)*0.4f,0.6f,(Rnd()-0.5f)*0.4f), 0.5f, 0.10f, Tile.WoolPink);
                }
            }
            // Every 2 seconds, while the player walks, any tame non-swimming pet more than 40 away
            // (squared distance above 1600) is moved to a valid floor spot about 4 from the
            // player, if TryFindAnimalFloor finds one.
            _petRecallTimer -= dt;
            if (_petRecallTimer <= 0f)
            {
                _petRecallTimer = 2f;
                if (!Player.Flying && !InAnyVehicle) foreach (var e in Entities)
                {
                    if (!e.Tamed || e.Model.Behavior == Behavior.Swim) continue;  // water companions stay put
                    float ddx = e.Pos.X - Player.Position.X, ddz = e.Pos.Z - Player.Position.Z;
                    if (ddx*ddx+ddz*ddz <= 1600f) continue;
                    float ra = Rnd() * MathF.PI * 2f;
                    float rx = Player.Position.X + MathF.Cos(ra) * 4f, rz = Player.Position.Z + MathF.Sin(ra) * 4f;
                    if (TryFindAnimalFloor(e.Model, rx, rz, 3, out var rSpot, Player.Position, null, 8f, 3f, false, 3f, Player.Position.Y, null, 0f))
                    {
                        // The trail is eight star tiles placed evenly from the old position toward
                        // the new spot, each an eighth of the way further.
                        var rfrom = e.Pos; var rstep = (rSpot - rfrom) / 8;
                        for (int rq = 0; rq < 8; rq++) Spawn(rfrom + rstep*rq, System.Numerics.Vector3.Zero, 0.6f, 0.13f, Tile.Star);
                        e.Pos = rSpot;
                        PetRecalls++; LastCraft = "🐺 " + e.Model.Name + " kwam naar je toe!";
                    }
                }
            }

            // Bubbles rise while you swim
            int hsxI = (int)MathF.Floor(Player.Position.X), hpyI=(int)MathF.Floor(Player.Position.Y), hszI=(int)MathF.Floor(Player.Position.Z);
            // Bubbles rise every 0.18 seconds, 2 to 4 at a time, while the player's own cell is
            // water.
            if (hpyI >= 0 && World.InBounds(hsxI, hpyI, hszI) && World.Get(hsxI, hpyI, hszI) == BlockType.Water)
            {
                _bubbleTimer -= dt;
                if (_bubbleTimer <= 0f)
                {
                    _bubbleTimer = 0.18f;
                    int swimBubbles = 2 + (int)(Rnd()*3);
                    for (int i=0;i<swimBubbles;i++)
                        Spawn(Player.Position + new Vector3((Rnd()-0.5f)*0.5f,0.4f+Rnd()*0.4f,(Rnd()-0.5f)*0.5f), new Vector3((Rnd()-0.5f)*0.3f,1.4f,(Rnd()-0.5f)*0.3f), 1.2f, 0.10f, Tile.WoolBlue);
                }
            }

            // ⭐ Wens-ster: verschijnt 's nachts ergens bij je in de buurt
            if (!EditionRules.AllowFantasySkyEffects)
                _wishStarPos = null;
            else if (_wishStarPos.HasValue)
            {
                // While a wish star exists, its timer counts down as its lifetime, and it sparkles
                // on 60% of frames.
                _wishStarTimer -= dt;
                var sp = _wishStarPos.Value;
                if (Rnd() < 0.6f) Spawn(sp + new Vector3(0.5f,0.5f,0.5f), new Vector3((Rnd()-0.5f)*0.6f, 0.4f+Rnd()*0.4f, (Rnd()-0.5f)*0.6f), 0.9f, 0.20f, Tile.Star);
                // Gold sparkles stream from you toward the star
                if (Rnd() < 0.35f)
                {
                    var attractFrom = Player.Position + new Vector3(0f, 1.5f, 0f);
                    var toPlayer = sp + new Vector3(0.5f, 0.5f, 0.5f) - attractFrom;
                    float attractDist = toPlayer.Length();
                    if (attractDist > 0.5f)
                    {
                        var dir = toPlayer / attractDist;
                        // Gold sparkles start between 1 and 1 + min(8, distance / 2) along the
                        // line toward the star and fly that way. They are skipped within 0.5 of
                        // the star.
                        float strength = 1f + Rnd() * MathF.Min(8f, attractDist * 0.5f);
                        var spawnFrom = attractFrom + dir * strength + new Vector3(0f, 0.3f, 0f);
                        Spawn(spawnFrom, dir * 1.6f + new Vector3(0f, 0.4f, 0f), 0.55f, 0.12f, Tile.Gold);
                    }
                }
                // Reached it, or it timed out
                float fdx = sp.X + 0.5f - Player.Position.X, fdz = sp.Z + 0.5f - Player.Position.Z;
                // Reaching within 3 horizontally gives 3 stars and removes the star block. Either
                // outcome, reached or timed out, sets a 150 to 240 second wait before the next
                // star.
                if (fdx*fdx+fdz*fdz < 3f*3f)
                {
                    Stars += 3; SparkleBurst(sp + new Vector3(0.5f,1f,0.5f));
                    var snap = Player.Position + new Vector3(0,1.2f,0);
                    for (int i=0;i<16;i++){ float a=i/16f*MathF.PI*2; Spawn(snap + new Vector3(MathF.Cos(a)*1.5f,0,MathF.Sin(a)*1.5f), new Vector3(MathF.Cos(a)*0.3f,0.6f,MathF.Sin(a)*0.3f), 1.2f, 0.13f, i%2==0?Tile.Star:Tile.Gold); }
                    WishRingsFlashed++;
                    LastCraft = "⭐ Wens-ster gevonden! +3 ⭐";
                    World.Set((int)sp.X, (int)sp.Y, (int)sp.Z, BlockType.Air);
                    _wishStarPos = null; _wishStarTimer = 150f + Rnd()*90f;
                }
                else if (_wishStarTimer <= 0f)
                {
                    World.Set((int)sp.X, (int)sp.Y, (int)sp.Z, BlockType.Air);
                    _wishStarPos = null; _wishStarTimer = 150f + Rnd()*90f;
                }
            }
            else
            {
                // A new star is tried only at night (above 0.3). The timer is set to 80 first,
                // which acts as the new star's lifetime or, if no free air cell is found, as the
                // wait before the next try.
                _wishStarTimer -= dt;
                if (_wishStarTimer <= 0f && Time.Night() > 0.3f)
                {
                    _wishStarTimer = 80f;
                    float wa = Rnd() * MathF.PI * 2f, wd = 10f + Rnd() * 15f;
                    int wx = (int)(Player.Position.X + MathF.Cos(wa)*wd), wz = (int)(Player.Position.Z + MathF.Sin(wa)*wd);
                    int wy = World.GroundHeight(wx, wz);
                    // The star block goes into the ground-height cell 10 to 25 away, only if that
                    // cell is in bounds and air.
                    if (World.InBounds(wx,wy,wz) && World.Get(wx,wy,wz)==BlockType.Air)
                    {
                        World.Set(wx, wy, wz, BlockType.Star);
                        _wishStarPos = new Vector3(wx, wy, wz);
                        // Landed on water: a splash of droplets
                        if (wy > 0 && World.InBounds(wx, wy - 1, wz) && World.Get(wx, wy - 1, wz) == BlockType.Water)
                        {
                            WishWaterSplashes++;
                            var splashCenter = new Vector3(wx + 0.5f, wy + 0.2f, wz + 0.5f);
                            for (int i = 0; i < 16; i++)
                            {
                                float srAngle = Rnd() * MathF.PI * 2f;
                                Spawn(splashCenter, new Vector3(MathF.Cos(srAngle) * 2.4f, 2f + Rnd() * 1f, MathF.Sin(srAngle) * 2.4f), 0.8f, 0.13f, i % 2 == 0 ? Tile.WoolBlue : Tile.WoolWhite);
                            }
                            RecordAmbientMessage("🌊⭐ Wens-ster plonsde in het water!");
                        }
                        else RecordAmbientMessage("⭐ Een wens-ster verscheen! Vind hem snel!");
                    }
                }
            }

            // 🌺 Wensbloem: alleen een markering — plukken door ernaartoe te lopen
            if (_wishFlowerPos.HasValue)
            {
                // The wish flower places no block; only particles mark the spot. Walking within
                // 2.5 horizontally picks it for 2 stars, and picking or timing out waits 150 to
                // 270 seconds.
                _wishFlowerTimer -= dt;
                var f = _wishFlowerPos.Value;
                if (Rnd() < 0.7f)
                {
                    Spawn(f + new Vector3(0.5f, 0.6f + Rnd()*1.1f, 0.5f), new Vector3((Rnd()-0.5f)*0.3f, 0.3f + Rnd()*0.3f, (Rnd()-0.5f)*0.3f), 1f, 0.18f, Rnd() < 0.5f ? Tile.FlowerPink : Tile.WoolPink);
                }
                float fdx2 = f.X+0.5f-Player.Position.X, fdz2=f.Z+0.5f-Player.Position.Z;
                if (fdx2*fdx2+fdz2*fdz2<2.5f*2.5f)
                {
                    Stars += 2; WishFlowersPicked++;
                    SparkleBurst(f + new Vector3(0.5f,1f,0.5f));
                    LastCraft = "🌺 Wensbloem geplukt! +2 ⭐";
                    _wishFlowerPos = null; _wishFlowerTimer = 150f+Rnd()*120f;
                }
                else if (_wishFlowerTimer<=0f)
                {
                    _wishFlowerPos=null; _wishFlowerTimer=150f+Rnd()*120f;
                }
            }
            else
            {
                _wishFlowerTimer -= dt;
                // A new flower is tried only by day (night below 0.25). The timer becomes its
                // 90-second lifetime, or the retry wait when the ground 8 to 22 away is not grass.
                if (_wishFlowerTimer <= 0f && Time.Night() < 0.25f)
                {
                    _wishFlowerTimer = 90f;
                    float ba = Rnd()*MathF.PI*2f, bd = 8f+Rnd()*14f;
                    int bx = (int)(Player.Position.X+MathF.Cos(ba)*bd), bz = (int)(Player.Position.Z+MathF.Sin(ba)*bd);
                    int by = World.GroundHeight(bx, bz);
                    if (World.InBounds(bx,by-1,bz) && World.Get(bx,by-1,bz)==BlockType.Grass)
                    {
                        _wishFlowerPos = new Vector3(bx, by, bz);
                        RecordAmbientMessage("🌺 Een wensbloem bloeit ergens in de buurt...");
                    }
                }
            }

            // The story: a short sequence of guiding hints.
            _storyClock += dt;
            // Stage 0 moves to 1 at once; the welcome text is written only when no other message
            // is showing. Later stages wait for 30 seconds of story time or progress counts, and
            // always for a 4-second quiet period. Stages 3 to 5 need an edition that allows
            // ordinary animals.
            if (StoryStage == 0 && !_storyInitialMsgShown && string.IsNullOrEmpty(LastCraft))
                { LastCraft = "📖 Welkom Telvatec! Loop maar rond met WASD"; _storyInitialMsgShown = true; StoryTransitions++; StoryStage = 1; }
            else if (StoryStage == 0 && !_storyInitialMsgShown)
                { _storyInitialMsgShown = true; StoryTransitions++; StoryStage = 1; }
            else if (StoryStage == 1 && _storyClock >= 30f && LastCraftAge >= 4f)
                { LastCraft = EditionRules.AllowOrdinaryAnimals ? "📖 Druk T als je dichtbij een dier staat om vriendjes te maken" : "📖 Open het onderdelenboek om te bouwen. Kies op de kaart een gebied of speelplek om te ontdekken."; StoryStage = 2; StoryTransitions++; }
            else if (EditionRules.AllowOrdinaryAnimals && StoryStage == 2 && _uniqueTamedSpecies.Count >= 1 && LastCraftAge >= 4f)
                { LastCraft = "📖 Top! Probeer nu F3 voor je avonturenboek"; StoryStage = 3; StoryTransitions++; }
            else if (EditionRules.AllowOrdinaryAnimals && StoryStage == 3 && DiaryEntries >= 1 && LastCraftAge >= 4f)
                { LastCraft = "📖 Goed geslapen! Druk F4 om je dagboek te zien"; StoryStage = 4; StoryTransitions++; }
            else if (EditionRules.AllowOrdinaryAnimals && StoryStage == 4 && _uniqueTamedSpecies.Count >= 3 && LastCraftAge >= 4f)
                { LastCraft = "📖 Wauw! Drie verschillende vriendjes — je bent een ECHTE dieren-vriend! 🦄";
                  StoryStage = 5; StoryTransitions++; Stars += 2;
                  SparkleBurst(Player.Position + new Vector3(0, 1.8f, 0)); }

            if (TreasureMapTarget.HasValue)
            {
                var treasure = TreasureMapTarget.Value;
                // Any active local player within 2.5 collects the map treasure for 3 stars and a
                // 40-particle burst.
                if (AnyActiveLocalPlayerNear(treasure, 2.5f))
                {
                    Stars += 3; LastCraft = "🗺️✨ Schat gevonden! +3 ⭐";
                    var burstFrom = treasure + new Vector3(0, 1f, 0);
                    for (int i = 0; i < 40; i++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(burstFrom, new Vector3(MathF.Cos(a) * 3.2f, 2.5f + Rnd() * 1.5f, MathF.Sin(a) * 3.2f), 1.8f, 0.2f, i % 3 == 0 ? Tile.Gold : i % 3 == 1 ? Tile.Diamond : Tile.Star);
                    }
                    CamShake = MathF.Max(CamShake, 0.5f);
                    // Clear the waypoint only if it was the plain pin on this treasure.
                    bool clearWaypoint = Waypoint.HasValue && System.Numerics.Vector3.DistanceSquared(Waypoint.Value, treasure) < 0.01f
                        && !WaypointFollowAlbumTreasure && !WaypointFollowQuestTarget && !WaypointFollowMiniGameTarget
                        && WaypointFollowVehicle < 0 && WaypointFollowRemoteSlot < 0;
                    // The map target is cleared before the waypoint, which is removed only under
                    // the conditions computed just above.
                    TreasureMapTarget = null;
                    if (clearWaypoint) Waypoint = null;
                    FanfareEvents++;
                }
            }
            // The waypoint follows a vehicle, quest, minigame, album treasure or remote player when asked to.
            if (WaypointFollowVehicle >= 0)
            {
                // A vehicle-following waypoint stops following once the waypoint is cleared or the
                // vehicle index no longer resolves to a position.
                if (Waypoint == null) WaypointFollowVehicle = -1;
                else
                {
                    var p = VehiclePosByIndex(WaypointFollowVehicle);
                    if (p.HasValue) Waypoint = p.Value; else WaypointFollowVehicle = -1;
                }
            }
            // Quest and minigame following move the waypoint to the live target each frame and
            // clear both the waypoint and the follow flag once no target remains.
            if (WaypointFollowQuestTarget)
            {
                var target = QuestTarget;
                if (target.HasValue) Waypoint = target.Value;
                else { Waypoint = null; WaypointFollowQuestTarget = false; }
            }
            if (WaypointFollowMiniGameTarget)
            {
                var target = MiniGameTarget;
                if (target.HasValue) Waypoint = target.Value;
                else { Waypoint = null; WaypointFollowMiniGameTarget = false; }
            }
            if (WaypointFollowAlbumTreasure)
            {
                // An invalid index or an already collected treasure switches following to the
                // nearest uncollected one. When none is left, the waypoint and follow state are
                // cleared.
                int index = WaypointFollowAlbumTreasureIndex;
                if (index < 0 || index >= Treasures.Length || TreasuresCollected.Contains(Treasures[index].Id))
                {
                    index = NearestUncollectedTreasureIndex();
                    WaypointFollowAlbumTreasureIndex = index;
                }
                if (index >= 0)
                {
                    var target = TreasureWorldPos(index);
                    // The waypoint is moved only when the target changes by more than 0.1 (squared
                    // 0.01), and only then are the arrival flags reset, so arrival tracking is not
                    // restarted every frame.
                    if (Waypoint == null || System.Numerics.Vector3.DistanceSquared(Waypoint.Value, target) > 0.01f)
                    {
                        Waypoint = target;
                        _waypointArmed = false;
                        _waypointNearAnnounced = false;
                    }
                }
                else
                {
                    Waypoint = null;
                    WaypointFollowAlbumTreasure = false;
                    WaypointFollowAlbumTreasureIndex = -1;
                }
            }
            {
                if (WaypointFollowRemoteSlot > 0)
                {
                    var remote = RemotePlayers?.Find(player => player.Slot == WaypointFollowRemoteSlot);
                    // Following a remote player puts the waypoint at that player's position, or
                    // clears it when the slot is no longer listed.
                    Waypoint = remote is { } remotePlayer && remotePlayer.Slot == WaypointFollowRemoteSlot ? remotePlayer.Pos : null;
                }
                UpdateFigureWaypoint();
                // Figure targets handle their own arrival. When there is none or no waypoint, the
                // else branch clears the arming state and the vehicle, quest, minigame and album
                // follow flags.
                if (Waypoint.HasValue && !HasFigureTarget)
                {
                var w = Waypoint.Value;
                // Arrival uses hysteresis. Being more than 8 away arms it. Coming under 8
                // announces "almost there" once. Coming under 2.5 while armed counts as arrival.
                // Starting within 8 of a waypoint therefore never fires arrival until the player
                // has been further away.
                float wxd = w.X - Player.Position.X, wzd = w.Z - Player.Position.Z;
                float wd = wxd*wxd+wzd*wzd;
                // Arm when far away, then celebrate arrival once close
                if (wd > 8f*8f) { _waypointArmed = true; _waypointNearAnnounced = false; }
                else if (_waypointArmed && wd < 2.5f*2.5f)
                {
                    _waypointArmed = false; _waypointNearAnnounced = false;
                    if (WaypointFollowMiniGameTarget)
                    {
                        LastCraft = "Je bent bij het spelletje! Pak het volgende doel.";
                        SparkleBurst(Player.Position + new Vector3(0,1.2f,0));
                    }
                    else if (WaypointFollowQuestTarget)
                    {
                        LastCraft = "Je bent bij je opdracht! Maak de stap af.";
                        SparkleBurst(Player.Position + new Vector3(0,1.2f,0));
                    }
                    else if (WaypointFollowAlbumTreasure)
                    {
                        LastCraft = "💎 " + TreasureGuidance(WaypointFollowAlbumTreasureIndex);
                    }
                    else
                    {
                        // 📍 Arrived at a plain waypoint
                        Waypoint = null; WaypointFollowVehicle = -1; WaypointFollowQuestTarget = false; WaypointFollowMiniGameTarget = false; WaypointFollowRemoteSlot = -1;
                        // Only a plain waypoint is cleared on arrival, with 2 stars and a fanfare.
                        // Followed targets just show guidance and stay set.
                        Stars += 2; LastCraft = WorldAttractionWaypointArrival(w) ?? "Je bent er! Goed gedaan! +2 sterren";
                        var wv = w + new Vector3(0f,1f,0f);
                        for (int wi = 0; wi < 28; wi++)
                        {
                            float a = Rnd()*MathF.PI*2f;
                            Tile wt = wi%3==0?Tile.Star:wi%3==1?Tile.FlowerPink:Tile.Gold;
                            Spawn(wv, new Vector3(MathF.Cos(a)*2.6f, 2.2f+Rnd()*1.3f, MathF.Sin(a)*2.6f), 1.6f, 0.18f, wt);
                        }
                        CamShake = MathF.Max(CamShake, 0.35f);
                        FanfareEvents++;
                        WaypointArrivals++;
                    }
                }
                else if (_waypointArmed && !_waypointNearAnnounced && wd < 8f*8f)
                {
                    _waypointNearAnnounced = true;
                    LastCraft = "🎉 Bijna daar! Nog heel even volhouden!";
                    SparkleBurst(Player.Position + new Vector3(0,1.8f,0));
                    WaypointNearCount++;
                }
                }
                else { _waypointArmed = false; _waypointNearAnnounced = false; WaypointFollowVehicle = -1; WaypointFollowQuestTarget = false; WaypointFollowMiniGameTarget = false; WaypointFollowAlbumTreasure = false; }
            }

            // First-time find card: count down, dismiss.
            if (FirstTimeCardTimer > 0)
            {
                // The card's timer and species are both cleared when it runs out.
                FirstTimeCardTimer -= dt;
                if (FirstTimeCardTimer <= 0) { FirstTimeCardTimer = 0; FirstTimeCardSpecies = null; }
            }

            // Seasonal ambient particle stream (cherry-blossom petals / snowflakes / confetti).
            // Keep it close to the player so sky weather is easier to notice.
            _seasonalParticleTimer -= dt;
                // One seasonal particle every 6 to 12 seconds, by day, under open sky and with
                // fantasy sky effects. Its drift and life depend on the season.
                if (EditionRules.AllowFantasySkyEffects && _seasonalParticleTimer <= 0f && IsPlayerUnderSky() && Time.Night() < 0.3f)
            {
                _seasonalParticleTimer = 6f + Rnd() * 6f;
                var sparkleTile = SeasonalAmbientTile();
                Vector3 spawnVel;
                float life;
                switch (Time.SeasonNow)
                {
                    case Season.Spring:  // cherry blossoms drift down and sideways
                        spawnVel = new Vector3((Rnd()-0.5f)*0.4f, -0.3f, (Rnd()-0.5f)*0.4f);
                        life = 3.5f;
                        break;
                    case Season.Summer:  // warm sparkles drift up
                        spawnVel = new Vector3((Rnd()-0.5f)*0.2f, 0.4f, (Rnd()-0.5f)*0.2f);
                        life = 3f;
                        break;
                    case Season.Autumn:  // colored leaf flurries
                        spawnVel = new Vector3((Rnd()-0.5f)*0.8f, -0.5f, (Rnd()-0.5f)*0.8f);
                        life = 3.5f;
                        break;
                    default:  // Winter: slow white snowflakes
                        spawnVel = new Vector3((Rnd()-0.5f)*0.3f, -0.4f, (Rnd()-0.5f)*0.3f);
                        life = 4f;
                        break;
                }
                // Random spawn around the player
                float angle = Rnd() * MathF.PI * 2f;
                float radius = 4f + Rnd() * 6f;
                Vector3 spawnPos = Player.Position + new Vector3(MathF.Cos(angle)*radius, 5 + Rnd()*3, MathF.Sin(angle)*radius);
                Spawn(spawnPos, spawnVel, life, 0.1f, sparkleTile);
            }
            // Hartenglans bij aaien (2s stilstaan naast een tam dier)
            if (!Player.Flying && Player.OnGround && Math.Abs(Player.Velocity.X)+Math.Abs(Player.Velocity.Z) < 0.5f)
            {
                // Standing nearly still on the ground (|vx| + |vz| below 0.5) for 2 seconds
                // triggers cuddles for every tame pet within 1.5. Then the clock restarts, so it
                // repeats every 2 seconds.
                _cuddleClock += dt;
                if (_cuddleClock >= 2f)
                {
                    _cuddleClock = 0f;
                    foreach (var e in Entities)
                    { if (e == null || !e.Tamed) continue;     // tame animals only

                        float cdx = e.Pos.X - Player.Position.X, cdz = e.Pos.Z - Player.Position.Z;
                        if (cdx*cdx+cdz*cdz <= 1.5f*1.5f)
                        {
                            CuddleEvents++;
                            if (Rnd() < 0.35f) { LastNoteHz = 466.16f; NoteHits++; }
                            var petCuddlePos = e.Pos + new Vector3(0, e.Scale * 1.2f + 0.4f, 0);
                            for (int ci = 0; ci < 5; ci++)
                            {
                                float ca = ci/ 5f * MathF.PI * 2f;
                                Spawn(petCuddlePos, new Vector3(MathF.Cos(ca)*1.5f, 1.0f+Rnd()*0.3f, MathF.Sin(ca)*1.5f), 1.6f, 0.22f, Tile.WoolPink);
                            }
                            // Rozenpad: een hartje trekt van jou naar je knuffel toe
                            for (int h = 0; h < 3; h++)
                            {
                                // Three hearts sit at a quarter, half and three quarters of the
                                // way from the player's chest to the pet.
                                float t = (h + 1) / 4f;
                                var lpos = Vector3.Lerp(Player.Position + new Vector3(0,1.4f,0), petCuddlePos, t);
                                Spawn(lpos, new Vector3(0, 0.4f, 0), 1.4f, 0.16f, Tile.FlowerRed);
                            }
                        }
                    }
                }
            }
            else _cuddleClock = 0f;

            // Vriendschap — hartjes (1.2s) bij tamme dieren in de buurt
            _petHeartTimer -= dt;
            // Every 1.2 seconds, each tame pet within 5 gets hearts. Friendship levels 1, 2 and 3
            // each add more particles on top of the base pair.
            if (_petHeartTimer <= 0f)
            {
                _petHeartTimer = 1.2f;
                var ppos = Player.Position;
                foreach (var e in Entities)
                {
                    if (!e.Tamed) continue;
                    float ex = e.Pos.X - ppos.X, ez = e.Pos.Z - ppos.Z;
                    // Only pets within a radius of 5 get hearts: 25 is compared against the
                    // squared distance.
                    if (ex*ex+ez*ez > 25f) continue;
                    int lvl = PetFriendshipLevel(e);
                    // Vriendschapsniveaus
                    var petHeartPos = e.Pos + new Vector3(0, e.Scale*1.2f+0.2f, 0);
                    Spawn(petHeartPos, new Vector3((Rnd()-0.5f)*0.5f, 0.8f+Rnd()*0.4f, (Rnd()-0.5f)*0.5f), 1.0f, 0.16f, Tile.WoolPink);
                    Spawn(petHeartPos, new Vector3((Rnd()-0.5f)*0.5f, 0.8f+Rnd()*0.4f, (Rnd()-0.5f)*0.5f), 1.0f, 0.12f, Tile.FlowerRed);
                    if (lvl >= 1) Spawn(petHeartPos, new Vector3((Rnd()-0.5f)*0.8f, 1.0f+Rnd()*0.5f, (Rnd()-0.5f)*0.8f), 1.2f, 0.20f, Tile.WoolPink);
                    if (lvl >= 2) {
                        Spawn(petHeartPos, new Vector3((Rnd()-0.5f)*1.0f, 0.9f+Rnd()*0.6f, (Rnd()-0.5f)*1.0f), 1.4f, 0.14f, Tile.WoolYellow);
                        Spawn(petHeartPos, new Vector3((Rnd()-0.5f)*1.0f, 0.9f+Rnd()*0.6f, (Rnd()-0.5f)*1.0f), 1.4f, 0.14f, Tile.WoolBlue);
                    }
                    if (lvl >= 3) {
                        Spawn(petHeartPos + new Vector3(0, 0.5f, 0), new Vector3(0, 0.3f, 0), 1.8f, 0.32f, Tile.FlowerRed);
                        for (int h = 0; h < 4; h++) { float ha = h/ 4f * MathF.PI * 2f; Spawn(petHeartPos, new Vector3(MathF.Cos(ha)*1.2f, 1.1f, MathF.Sin(ha)*1.2f), 1.6f, 0.16f, Tile.Gold); }
                    }
                }
            }

            // This UpdateRocket overload takes only dt, unlike the input-driven one used while
            // riding.
            UpdateRocket(dt);

            // Dierenverjaardag — af en toe een feestje met je tamme vriendjes
            _birthdayTimer -= dt;
            // A pet birthday party fires every 1800 to 2400 seconds with fantasy sky effects. It
            // gives one star and makes every tame pet dance for 6 seconds.
            if (EditionRules.AllowFantasySkyEffects && _birthdayTimer <= 0f) {
                _birthdayTimer = 1800f + Rnd()*600f;
                Stars += 1; BirthdayParties++; FanfareEvents++;
                TriggerFireworks(5);
                var center = Player.Position + new Vector3(0,1.5f,0);
                var bdayTiles = PartyPalette;
                for (int b = 0; b < 80; b++)
                {
                    float a = Rnd()*MathF.PI*2f;
                    var partVel = new Vector3(MathF.Cos(a)*3.6f, 3f+Rnd()*3.6f, MathF.Sin(a)*3.6f);
                    Spawn(center, partVel, 1.6f+Rnd()*0.9f, 0.22f, bdayTiles[(int)(Rnd()*bdayTiles.Length)%bdayTiles.Length]);
                }
                int dancers = 0;
                foreach (var e in Entities) { if (e == null || !e.Tamed) continue;    // tame friends only

                    // Every tame friend dances with a sparkle above it.
                    {
                        e.DanceTimer = 6f;
                        SparkleBurst(e.Pos + new Vector3(0, 0.8f, 0));
                        dancers++;
                    }
                }
                // The message counts dancing pets and uses the plural suffix for any count other
                // than 1.
                LastCraft = dancers <= 0
                    ? "🎂 Verjaardagsfeestje! +1 ⭐"
                    : $"🎂 Verjaardagsfeestje! Jij + {dancers} vriendje{(dancers == 1 ? "" : "s")}  +1 ⭐";
                CamShake = MathF.Max(CamShake, 0.8f);
                var fwPalette = new[]{Tile.FlowerRed, Tile.FlowerYellow, Tile.FlowerBlue, Tile.FlowerPink};
                for (int i = 0; i < 40; i++)
                {
                    float a = Rnd()*MathF.PI*2f, dist = 1+Rnd()*5f;
                    var fp = Player.Position + new Vector3(MathF.Cos(a)*dist, 6+Rnd()*4, MathF.Sin(a)*dist);
                    Spawn(fp, new Vector3((Rnd()-0.5f)*0.6f, -0.8f-Rnd()*0.4f,(Rnd()-0.5f)*0.6f), 5f, 0.22f, fwPalette[i%fwPalette.Length]);
                }
            }

            UpdateLevendigeWereld(dt);

            UpdateMoreEffects(dt);
            // Noorderlicht — 's nachts boven je
            _auroraTimer -= dt;
            // An aurora appears at deep night (above 0.7) under open sky, every 25 to 60 seconds.
            if (EditionRules.AllowFantasySkyEffects && _auroraTimer <= 0f && Time.Night() > 0.7f && IsPlayerUnderSky())
            {
                _auroraTimer = 25f + Rnd()*35f;
                AuroraEvents++;
                var auroraTile = new[]{Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple, Tile.Emerald};
                float fwd = Rnd() * MathF.PI * 2f;
                var boreal = new Vector3(MathF.Cos(fwd), 0, MathF.Sin(fwd));
                var borealCurtain = Player.Position + new Vector3(0, 22, 0) + boreal * 4f;
                for (int i = 0; i < 32; i++)
                {
                    // lat runs from -1 to about 0.94 across 32 particles, spreading them up to 18
                    // along a line at right angles to the random direction, with a gentle sine
                    // wave in height.
                    float lat = (i/32f)*2f - 1f;
                    var arm = new Vector3(-boreal.Z, 0, boreal.X);
                    var borealWant = borealCurtain + arm * (lat * 18f) + new Vector3(0, MathF.Sin(lat*1.5f) * 1.6f, 0);
                    var borealPush = new Vector3((Rnd()-0.5f)*0.3f, 0.05f + Rnd()*0.15f, (Rnd()-0.5f)*0.3f);
                    Spawn(borealWant, borealPush, 4.5f, 0.3f, auroraTile[i%auroraTile.Length]);
                }
            }
            // UFO: alleen laat in de nacht
            _ufoTimer -= dt;
            // A UFO needs a non-brick edition, late night (above 0.55) and a loaded model. When
            // those fail after the timer expires, it retries after 30 seconds.
            if (!WorldEditions.UsesBrickParts(Edition) && _ufoTimer <= 0f && Time.Night() > 0.55f && _ufoModel!=null)
            {
                _ufoTimer = 360f + Rnd()*240f;
                float ua = Rnd()*MathF.PI*2f;
                var udir = new Vector3(MathF.Cos(ua),0,MathF.Sin(ua));
                // The UFO starts 18 back from the player along a random direction and 14 to 18 up,
                // and its 18-tile trail points the same way.
                var pos = Player.Position + new Vector3(0,14+Rnd()*4,0) - udir*18f;
                var ufoEnt = new Entity(pos, _ufoModel, _rng+777, false);
                Entities.Add(ufoEnt);
                UfoFlyovers++;
                RecordAmbientMessage("🛸 UFO! Wat is dat in de lucht?");
                // vliegend spoor
                for (int i=0;i<18;i++)
                {
                    var tp = pos + udir*(i*1.6f);
                    Spawn(tp, udir*1.2f, 1.8f, 0.18f, i%2==0?Tile.WoolPurple:Tile.WoolGreen);
                }
                // soms komt er een cadeau uit 🎁
                if (Rnd()<0.5f && !_giftFall.HasValue)
                {
                    // Half of the flyovers drop a gift, but only when none is already falling. It
                    // starts 6 from the player and 22 up, falling at 1.5.
                    float da = Rnd()*MathF.PI*2f;
                    _giftFall = new Vector3(Player.Position.X + MathF.Cos(da)*6f, Player.Position.Y + 22f, Player.Position.Z + MathF.Sin(da)*6f);
                    _giftFallVel = new Vector3(0, -1.5f, 0);
                    UfoGifts++;
                    RecordAmbientMessage("🛸🎁 De UFO dropt een cadeau!");
                }
            } else if (_ufoTimer<=0f) _ufoTimer = 30f; // overdag niet blijven proberen

            // ☄️ Komeet — 's nachts; vang hem voor sterren
            if (!EditionRules.AllowFantasySkyEffects)
            {
                _cometLife = 0f;
            }
            else if (_cometLife > 0f)
            {
                // The quest state is read before the comet moves, so a quest comet that ends this
                // frame, caught or expired, marks the quest and games panels dirty.
                bool cometQuestActive = HasActiveQuest("Vang een vallende ster");
                _cometLife -= dt; _cometPos += _cometVel * dt;
                for (int i=0;i<3;i++){ var off=new Vector3((Rnd()-0.5f)*0.4f,(Rnd()-0.5f)*0.4f,(Rnd()-0.5f)*0.4f); Spawn(_cometPos+off,Vector3.Zero,1f,0.45f,Tile.Star); Spawn(_cometPos+off,Vector3.Zero,1f,0.35f,Tile.Gold); Spawn(_cometPos+off,Vector3.Zero,0.8f,0.25f,Tile.WoolOrange); }
                float cdx = _cometPos.X - Player.Position.X, cdy = _cometPos.Y - Player.Position.Y, cdz = _cometPos.Z - Player.Position.Z;
                // Catching is a 3D distance below 3. It gives 2 stars and ends the comet at once.
                if (cdx*cdx+cdy*cdy+cdz*cdz < 3*3) { FallingStarsCaught++; Stars += 2; LastCraft = "⭐ Je hebt een vallende ster gevangen! +2 ⭐"; SparkleBurst(_cometPos); _cometLife = 0; }
                if (cometQuestActive && _cometLife <= 0f) { QuestsDirty = true; GamesDirty = true; }
            }
            else if (HasActiveQuest("Vang een vallende ster"))
            {
                // An active falling-star quest sets up its own comet, retrying until one appears.
                _questCometRetry -= dt;
                // During the falling-star quest, a comet is set up on demand. If none appears, the
                // setup is retried after 8 seconds.
                if (_questCometRetry <= 0f)
                {
                    SetupFallingStarMission();
                    if (_cometLife <= 0f) _questCometRetry = 8f;
                }
            }
            else
            {
                _cometTimer -= dt;
                if (_cometTimer <= 0f && Time.Night() > 0.4f)
                {
                    _cometTimer = 360f + Rnd()*240f;
                    _cometLife = 2.5f + Rnd()*0.8f;
                    float ca=Rnd()*MathF.PI*2f;
                    var cdir = new Vector3(MathF.Cos(ca), 0, MathF.Sin(ca));
                    // The comet starts 70 behind and 40 above the player and moves 55 per second
                    // forward and 8 down. Over 2.5 to 3.3 seconds it travels about 138 to 182
                    // units, passing overhead.
                    _cometPos = Player.Position + new Vector3(0, 40, 0) - cdir*70f;
                    _cometVel = cdir*55f + new Vector3(0,-8,0);
                    CometEvents++;
                    RecordAmbientMessage("☄️ Komeet! Een enorme staart in de lucht!");
                    CamShake = MathF.Max(CamShake, 0.35f);
                }
                else if (_cometTimer<=0f) _cometTimer = 30f; // overdag niet blijven proberen
            }
            // 🏠 Thuis-pijl: gouden spoor in de richting van het spawnpunt
            _homeArrowTimer -= dt;
                // Every 6 seconds, when more than 40 from the spawn point horizontally (squared
                // distance above 1600), five gold tiles point the way home.
                if (EditionRules.AllowFantasySkyEffects && _homeArrowTimer <= 0f)
            {
                _homeArrowTimer = 6f;
                var toHome = new Vector3(SpawnPos.X - Player.Position.X, 0, SpawnPos.Z - Player.Position.Z);
                if (toHome.LengthSquared() > 1600f)
                {
                    HomeTrailPulses++;
                    var nhome = Vector3.Normalize(toHome);
                    var from = Player.Position + new Vector3(0,1.4f,0);
                    for (int i=0;i<5;i++)
                        Spawn(from + nhome*(i*1.4f) + new Vector3(0,0.2f,0), nhome*1.6f + new Vector3(0,0.4f,0), 0.5f, 0.1f, Tile.Gold);
                }
            }
            // 🧭 Live waypoint arrow while a waypoint is set and still far away
            _waypointArrowTimer -= dt;
            // Every 4 seconds, a waypoint further than 10 away (squared distance above 100) gets a
            // five-tile rainbow arrow. When this cannot run after the timer expires, it retries
            // after 2 seconds.
            if (EditionRules.AllowFantasySkyEffects && _waypointArrowTimer <= 0f && Waypoint.HasValue)
            {
                _waypointArrowTimer = 4f;
                var wp = Waypoint.Value;
                var toWp = new Vector3(wp.X - Player.Position.X, 0, wp.Z - Player.Position.Z);
                if (toWp.LengthSquared() > 100f)
                {
                    var nwp = Vector3.Normalize(toWp);
                    var from = Player.Position + new Vector3(0,1.4f,0);
                    var rainbowTiles = RainbowPalette;
                    for (int i=0;i<5;i++)
                        Spawn(from + nwp*(i*1.4f) + new Vector3(0,0.25f,0), nwp*1.6f + new Vector3(0,0.4f,0), 0.55f, 0.11f, rainbowTiles[i%rainbowTiles.Length]);
                    WaypointTrails++;
                }
            }
            else if (_waypointArrowTimer<=0f) _waypointArrowTimer=2f;

            // Zomer-bijenzwerm op de Aarde: 6 bijen om de speler heen
        if ((int)World.SpaceBodyAt(Player.Position.X, Player.Position.Z)==(byte)SpaceBody.Earth)
            if (Time.SeasonNow==Season.Summer && Time.Night()<0.3f)
            {
                // The bee timer counts down only while on Earth, in summer and by day. Bees spawn
                // every 150 to 240 seconds when the model is loaded.
                _beeSwarmTimer -= dt;
                if (_beeSwarmTimer<=0f)
                {
                    _beeSwarmTimer=150f+Rnd()*90f;
                    if (_bijModel!=null)
                    {
                        for (int i=0;i<6;i++)
                        {
                            float a=Rnd()*MathF.PI*2f, dist=6f+Rnd()*8f;
                            var bee=new Vector3(Player.Position.X + MathF.Cos(a)*dist, Player.Position.Y + 4f + Rnd()*4f,Player.Position.Z + MathF.Sin(a)*dist);
                            Entities.Add(new Entity(bee,_bijModel,_rng+i*11));
                        }
                        RecordAmbientMessage("🐝 Bijenzwerm! Het zoemt in de zomer");
                    }
                }
            }

            // Vissen springen uit het water bij je in de buurt
            _fishJumpTimer -= dt;
            if (_fishJumpTimer <= 0f)
            {
                // Every 4 seconds, the first fish within 22 that is over a water surface jumps.
                // After a jump, the next check waits 25 to 55 seconds.
                _fishJumpTimer = 4f;
                foreach (var e in Entities)
                {
                    if (e.Model==null || e.Model.Name!="Vis") continue;
                    float ex=e.Pos.X - Player.Position.X, ez=e.Pos.Z - Player.Position.Z;
                    if (ex*ex+ez*ez>22f*22f) continue;
                    int ix=(int)MathF.Floor(e.Pos.X), iz=(int)MathF.Floor(e.Pos.Z);
                    // TryWaterSurface gives the surface height, and the splash is placed just
                    // above it rather than at the fish's own height.
                    if (TryWaterSurface(ix, iz, out int topY))
                    {
                        var fishPos = new Vector3(e.Pos.X, topY+1.05f, e.Pos.Z);
                        for (int fi=0;fi<10;fi++)
                        {
                            float a=Rnd()*MathF.PI*2f;
                            Spawn(fishPos, new Vector3(MathF.Cos(a)*1.2f,1.4f+Rnd()*0.4f,MathF.Sin(a)*1.2f), 0.6f,0.10f,fi%2==0?Tile.WoolBlue:Tile.WoolWhite);
                        }
                        Spawn(fishPos + new Vector3(0,0.4f,0), new Vector3(0,0.2f,0), 0.5f,0.10f,Tile.Star);
                        FishJumps++;
                        _fishJumpTimer = 25f + Rnd()*30f;
                        break;
                    }
                }
            }

            // Knuffel — kleine 'plop' als je naast je vriend komt
            for (int hi=Entities.Count-1; hi>=0; hi--)
            {
                // Each tame pet has its own 60-second hug cooldown. Coming within 1.5 in 3D while
                // no cooldown is pending gives a star.
                var e = Entities[hi];
                if (!e.Tamed) continue;
                if (_petHugCooldown.TryGetValue(e, out float hcd))
                {
                    hcd -= dt;
                    if (hcd > 0f) { _petHugCooldown[e] = hcd; continue; }
                    _petHugCooldown.Remove(e);
                }
                float hx = e.Pos.X - Player.Position.X, hz = e.Pos.Z - Player.Position.Z, hy = e.Pos.Y - Player.Position.Y;
                if (hx*hx+hz*hz+hy*hy < 1.5f*1.5f)
                {
                    Stars++;
                    PetHugs++;
                    var midp = (Player.Position + e.Pos)*0.5f + new Vector3(0,1f,0);
                    for (int ki=0; ki<12; ki++)
                    {
                        float a = Rnd()*MathF.PI*2f;
                        var v = new Vector3(MathF.Cos(a)*0.8f, 1.0f+Rnd()*0.6f, MathF.Sin(a)*0.8f);
                        Spawn(midp, v, 1.0f, 0.16f, ki%2==0?Tile.WoolPink:Tile.FlowerRed);
                    }
                    LastCraft = "💖 Knuffel met " + e.Model.Name + "! +1 ⭐";
                    LastNoteHz = 587.33f; NoteHits++;
                    _petHugCooldown[e] = 60f;
                }
            }

            // Ei-legging en eekhoorn-noten
            _eggTimer -= dt;
            // Every 4 seconds, the first chicken-model entity within 5 lays an egg for one star.
            // The next check then waits 100 to 160 seconds.
            if (_eggTimer <= 0f)
            {
                _eggTimer = 4f;
                foreach (var e in Entities)
                {
                    if (e.Model==null || e.Model.Name!="Kip") continue;
                    float ex=e.Pos.X - Player.Position.X, ez=e.Pos.Z - Player.Position.Z;
                    if (ex*ex+ez*ez>25f) continue;
                    Stars++;
                    EggsLaid++;
                    var eggTop = e.Pos + new Vector3(0,0.3f,0);
                    for (int ei=0;ei<8;ei++){ float a=Rnd()*MathF.PI*2f; Spawn(eggTop, new Vector3(MathF.Cos(a)*0.8f,0.8f+Rnd()*0.3f,MathF.Sin(a)*0.8f),0.7f,0.12f,Tile.WoolWhite); }
                    LastCraft = "🥚 Een ei van de kip! +1 ⭐";
                    _eggTimer = 100f + Rnd()*60f;
                    break;
                }
            }
            _acornTimer -= dt;
            // Acorns drop from the first squirrel-model entity within 7, checked every 6 seconds.
            // After a drop, the next check waits 60 to 120 seconds. No stars are given.
            if (_acornTimer <= 0f)
            {
                _acornTimer = 6f;
                foreach (var e in Entities)
                {
                    if (e.Model==null || e.Model.Name!="Eekhoorn") continue;
                    float ex=e.Pos.X - Player.Position.X, ez=e.Pos.Z - Player.Position.Z;
                    if (ex*ex+ez*ez>7f*7f) continue;
                    AcornDrops++;
                    var ap = e.Pos + new Vector3((Rnd()-0.5f)*1f, 0.8f, (Rnd()-0.5f)*1f);
                    for (int ai=0;ai<4;ai++) Spawn(ap, new Vector3((Rnd()-0.5f)*0.4f,0.2f,(Rnd()-0.5f)*0.4f),1.4f,0.10f,Tile.Chocolate);
                    _acornTimer = 60f + Rnd()*60f;
                    break;
                }
            }

            // 🦋 Vlinders komen af op een bloemblok in je hand
            _flowerButterflyTimer -= dt;
            // Every 8 seconds, holding a flower or butterfly bush on Earth attracts 2 or 3
            // butterflies. A swarm then sets a 28 to 52 second wait.
            if (_flowerButterflyTimer <= 0f)
            {
                _flowerButterflyTimer = 8f;
                var sb = Selected.Block;
                bool flowerBlock = sb==BlockType.FlowerRed || sb==BlockType.FlowerYellow || sb==BlockType.FlowerBlue || sb==BlockType.FlowerPink || sb==BlockType.ButterflyBush;
                if (flowerBlock && _vlinderModel!=null && (int)World.SpaceBodyAt(Player.Position.X, Player.Position.Z)==(byte)SpaceBody.Earth)
                {
                    int swarmCount = 2 + (int)(Rnd()*2);  // 2 or 3 butterflies this time
                    for (int i=0;i<swarmCount;i++)
                    {
                        float a=Rnd()*MathF.PI*2f;
                        var bp=Player.Position + new Vector3(MathF.Cos(a)*2f, 1.2f+Rnd()*0.6f, MathF.Sin(a)*2f);
                        Entities.Add(new Entity(bp,_vlinderModel,_rng+i*19));
                    }
                    BloemenVlinders++;
                    _flowerButterflyTimer = 28f + Rnd()*24f;
                }
            }

            // Honing van bijen dichtbij
            _honeyCooldown -= dt;
            // A bee-model entity within 3.5 in 3D gives honey and a star. After that, checks pause
            // for 25 seconds instead of the usual 3.
            if (_honeyCooldown <= 0f)
            {
                _honeyCooldown = 3f;
                foreach (var e in Entities)
                {
                    if (e.Model==null || e.Model.Name!="Bij") continue;
                    float ex=e.Pos.X - Player.Position.X, ez=e.Pos.Z - Player.Position.Z, ey=e.Pos.Y - Player.Position.Y;
                    if (ex*ex+ez*ez+ey*ey>3.5f*3.5f) continue;
                    Stars++;
                    HoneyDrops++;
                    var hp = Player.Position + new Vector3(0,1.4f,0);
                    for (int hi=0;hi<14;hi++){ float a=Rnd()*MathF.PI*2f; Spawn(hp, new Vector3(MathF.Cos(a)*1.4f,1.4f+Rnd()*0.5f,MathF.Sin(a)*1.4f),0.8f,0.13f,hi%3==0?Tile.WoolYellow:Tile.Gold); }
                    LastCraft = "🍯 Honingpot van de bijen! +1 ⭐";
                    _honeyCooldown = 25f;
                    break;
                }
            }

            // Visjes-school in het dichtstbijzijnde water
            _fishSchoolTimer -= dt;
            // Fish schools are tried on Earth every 40 to 65 seconds.
            if (_fishSchoolTimer <= 0f && (int)World.SpaceBodyAt(Player.Position.X, Player.Position.Z)==(byte)SpaceBody.Earth)
            {
                _fishSchoolTimer = 40f + Rnd()*25f;
                int px = (int)MathF.Floor(Player.Position.X), pz = (int)MathF.Floor(Player.Position.Z);
                bool fishFound = false;
                int bestFishX = px, bestFishZ = pz;
                float fishAngle = Rnd()*MathF.PI*2f;
                // The search walks rings of radius 2, 4 up to 24, testing 12 angles per ring from
                // a random start angle, and stops at the first water surface found.
                for (int fr = 2; fr <= 24 && !fishFound; fr+=2)
                {
                    for (int sa=0;sa<12;sa++)
                    {
                        float a = fishAngle + sa*MathF.PI*2f/12f;
                        int fx=px+(int)(MathF.Cos(a)*fr), fz=pz+(int)(MathF.Sin(a)*fr);
                        if (!TryWaterSurface(fx, fz, out _)) continue;
                        bestFishX=fx; bestFishZ=fz; fishFound=true; break;
                    }
                }
                if (fishFound && _visModel!=null)
                {
                    // Top up to at most 9 fish around the spot, 5 per school.
                    int swexisting=0;
                    foreach (var e in Entities){ if(e==null||e.Model?.Name!="Vis")continue; float dex=e.Pos.X-bestFishX,dez=e.Pos.Z-bestFishZ; if(dex*dex+dez*dez<24*24)swexisting++; }
                    int added=0;
                    // Fish are topped up to 9 within 24 of the spot, at most 5 per school. With 6
                    // already there, 3 are tried; with 9 or more, none.
                    int toAdd = Math.Min(5, 9 - swexisting);
                    for (int s=0;s<toAdd;s++)
                    {
                        int sx=bestFishX+(int)System.MathF.Round((Rnd()-.5f)*4),sz=bestFishZ+(int)System.MathF.Round((Rnd()-.5f)*4);
                        if (!TryWaterSurface(sx,sz,out int fish)) continue;
                        var schoolFish=new Entity(new Vector3(sx+0.5f,fish+0.72f,sz+0.5f),_visModel,_rng+(swexisting+s)*13);
                        // Each new fish gets its swim height from the surface and is kept only
                        // when the site is clear for a swimming animal.
                        schoolFish.Pos.Y = schoolFish.SwimYForSurface(World, sx, sz, fish);
                        if(!SwimmingAnimalSiteIsClear(schoolFish,schoolFish.Pos,fish))continue;
                        Entities.Add(schoolFish);added++;
                    }
                    if (added>0 && LastCraftAge>=4f) RecordAmbientMessage("🐠 Een visjes-school zwemt voorbij!");
                }
            }

            // 🎊 Confetti-show uit de lucht
            _confettiShowTimer -= dt;
            // Confetti shows come every 300 to 480 seconds with fantasy sky effects.
            if (EditionRules.AllowFantasySkyEffects && _confettiShowTimer <= 0f)
            {
                _confettiShowTimer = 300f+Rnd()*180f;
                var confetti = ConfettiPalette;
                for (int i=0;i<80;i++)
                {
                    float a=Rnd()*MathF.PI*2f;
                    float dist=2f+Rnd()*20f;
                    float height=Player.Position.Y + 18f + Rnd()*6f;
                    var cpos = new Vector3(Player.Position.X+MathF.Cos(a)*dist, height, Player.Position.Z+MathF.Sin(a)*dist);
                    float cvx=(Rnd()-0.5f)*0.8f, cvy=-1.6f-Rnd()*0.6f, cvz=(Rnd()-0.5f)*0.8f;
                    Tile ct = confetti[(int)(Rnd()*confetti.Length)%confetti.Length];
                    // Of the 80 iterations, only those with i divisible by 3 spawn a particle, 27
                    // in all.
                    if (i%3==0) Spawn(cpos, new Vector3(cvx,cvy,cvz), 2.6f, 0.18f, ct);
                }
                RecordAmbientMessage("🎊 Confetti-show! Kijk omhoog!");
                CamShake=MathF.Max(CamShake,0.25f);
            }

            // Meteoorregen 's nachts
            _meteorTimer -= dt;
            // A meteor shower starts only at night (above 0.4) when none is running. It then lasts
            // 4 seconds at 1 or 2 meteors per frame, and ends at once if fantasy effects are off.
            if (EditionRules.AllowFantasySkyEffects && _meteorTimer <= 0f && Time.Night()>0.4f && _meteorBurst<=0f)
            {
                _meteorTimer=240f+Rnd()*120f;
                _meteorBurst=4f;
                RecordAmbientMessage("🌠✨ Meteoorregen! Doe veel wensjes!");
            }
            if (!EditionRules.AllowFantasySkyEffects) _meteorBurst=0f;
            if (_meteorBurst>0f)
            {
                _meteorBurst-=dt;
                int si=(int)(Rnd()*2f)+1;
                for (int i=0;i<si;i++)
                {
                    float a=Rnd()*MathF.PI*2f;
                    var dir=new Vector3(MathF.Cos(a),0,MathF.Sin(a));
                    var p=Player.Position+new Vector3(0, 24f+Rnd()*8f, 0)-dir*30f;
                    Spawn(p,dir*22f+new Vector3(0,-6,0),1.6f,0.2f, Tile.Star);
                    Spawn(p+dir*1.5f,dir*22f+new Vector3(0,-6,0),1.4f,0.16f, Tile.Gold);
                }
            }

            // Pompoenen groeien in stappen en worden na de laatste stap geoogst
            for (int ci=_crops.Count-1;ci>=0;ci--)
            {
                // Crop stages: a pumpkin starts with 8 seconds, and each stage after that takes 7.
                // It is harvested when the stage reaches 4, which is 8 + 7 + 7 + 7 = 29 seconds
                // after planting, for 3 stars.
                var (cp, rem, st) = _crops[ci];
                rem-=dt;
                if (rem<=0)
                {
                    st++;
                    if (st>=4)
                    {
                        Stars+=3;
                        SparkleBurst(cp+new Vector3(0.5f,0.8f,0.5f));
                        LastCraft="🎃 Pompoen geoogst! +3 ⭐";
                        _crops.RemoveAt(ci);
                        continue;
                    }
                    SparkleBurst(cp+new Vector3(0.5f,0.5f,0.5f));
                    rem=7f;
                }
                _crops[ci]=(cp,rem,st);
            }

            // Werker-bubbels boven werkende figuren dichtbij
            _speechTimer -= dt;
            // Every 1.5 seconds, each working worker entity within 10 shows a two-particle bubble
            // above its head, scaled by its size.
            if (EditionRules.ShowThoughtBubbles && _speechTimer <= 0f)
            {
                _speechTimer = 1.5f;
                var pp = Player.Position;
                foreach (var e in Entities)
                {
                    if (!e.Model.Worker || !e.Working) continue;
                    float ex=e.Pos.X-pp.X,ez=e.Pos.Z-pp.Z;
                    if (ex*ex+ez*ez>100f) continue;
                    var bp=e.Pos+new Vector3(0,1.95f*e.Scale,0);
                    Spawn(bp,new Vector3((Rnd()-0.5f)*0.4f,0.7f,(Rnd()-0.5f)*0.4f),0.7f,0.13f,Tile.WoolPink);
                    Spawn(bp,new Vector3((Rnd()-0.5f)*0.4f,0.7f,(Rnd()-0.5f)*0.4f),0.7f,0.13f,Tile.WoolWhite);
                }
            }

            // Prestatie-popups
            _achievementsTimer -= dt;
            // Achievements are checked twice per second instead of every frame.
            if (_achievementsTimer <= 0f)
            {
                _achievementsTimer = 0.5f;
                CheckAchievements();
            }

            // Footstep counter
            if (!Player.Flying && Player.OnGround && (inp.MoveF != 0 || inp.MoveS != 0))
            {
                // A footstep tick is counted every 0.35 seconds of walking on the ground.
                _footstepTimer += dt;
                if (_footstepTimer >= 0.35f)
                {
                    _footstepTimer = 0f;
                    FootstepTicks++;
                }
            }
            else _footstepTimer = 0f;

            // Combo decay
            if (_comboTimer > 0)
            {
                // The combo count is zeroed once 10 seconds pass with no break.
                _comboTimer -= dt;
                if (_comboTimer <= 0) _comboCount = 0;
            }

            // Onder water — plons
            bool swplons = IsSubmerged;
            // Only a change in submersion counts. Going under splashes a ring of 14 particles and
            // posts a message; coming out just records the new state.
            if (swplons != _wasSubmerged)
            {
                WaterStateChanges++;
                if (swplons)
                {
                    for (int wpIndex = 0, wpCount = 14; wpIndex < wpCount; wpIndex++)
                    {
                        float wa = (float)wpIndex / wpCount * MathF.PI*2f;
                        var wd = new Vector3(MathF.Cos(wa)*2.4f, 2.2f+Rnd()*0.8f, MathF.Sin(wa)*2.4f);
                        Spawn(Player.Position + new Vector3(0,0.4f,0), wd, 0.55f, 0.12f, wpIndex%2==0?Tile.WoolBlue:Tile.WoolWhite);
                    }
                    RecordAmbientMessage("💦 Plons!");
                }
                _wasSubmerged = swplons;
            }

            // Look-at info — a hint about the block under the cursor after a short look.
            if (Target.Hit)
            {
                // The hint appears after looking at the same block type for 0.4 seconds, once per
                // change of type, and only after a 4-second quiet period.
                if (Target.Block == _lookAtBlock) _lookAtTimer += dt;
                else { _lookAtBlock = Target.Block; _lookAtTimer = 0f; _lookAtShown = false; }
                if (!_lookAtShown && _lookAtTimer >= 0.4f && LastCraftAge >= 4f)
                {
                    string name = BlockRegistry.Get(Target.Block).Name;
                    // FruitCake to FruitCake + 5 and Cake5 to Cake5 + 4 are ranges of cake stages,
                    // and both show the portions left from CakeEating.Portions.
                    string hint = Target.Block switch
                    {
                        >= BlockType.FruitCake and <= BlockType.FruitCake + 5 => " · rechtsklik: stukje fruittaart eten · " + CakeEating.Portions(Target.Block) + " van 6 stukjes over",
                        >= BlockType.Cake5 and <= BlockType.Cake5 + 4 => " · rechtsklik: stukje eten · " + CakeEating.Portions(Target.Block) + " stukjes over",
                        BlockType.Star => " · klik om sterren te verzamelen!",
                        BlockType.GiftBox => " · klik om het cadeau open te maken!",
                        BlockType.OakLog => " · klik om hout te krijgen",
                        BlockType.Leaves => " · klik voor blad-deeltjes",
                        BlockType.Water => " · spring erin voor een plons!",
                        BlockType.Cake => " · rechtsklik: stukje eten · linksklik: taart-vuurwerk!",
                        BlockType.Cupcake => " · rechtsklik: cupcake eten",
                        BlockType.Gold or BlockType.Diamond or BlockType.Emerald or BlockType.Ruby => " · edelsteen! klik voor +1 ⭐",
                        BlockType.Schakelaar or BlockType.SchakelaarAan => " · rechtsmuis = aan/uit · shift+rechts = bereik instellen",
                        BlockType.Kist or BlockType.Kast => " · rechtsmuis = openmaken (opslag!)",
                        BlockType.Knop or BlockType.KnopIngedrukt => " · rechtsmuis = kort signaal voor deuren en lampen",
                        BlockType.Luik or BlockType.LuikOpen => " · rechtsmuis = open/dicht",
                        BlockType.Oven or BlockType.OvenAan => " · rechtsmuis = warmte en licht aan/uit",
                        BlockType.Muziekdoos => " · rechtsmuis = noot voor noot het liedje — helemaal af = feest!",
                        BlockType.BedHoofd or BlockType.BedVoet => " · rechtsmuis = in bed liggen (of druk N)",
                        BlockType.Troon => " · X = op de troon zitten (dieren buigen!)",
                        BlockType.Stoel or BlockType.Bank or BlockType.Kruk or BlockType.Schommelstoel or BlockType.Hangmat or BlockType.Zitzak or BlockType.Picknicktafel => " · X = zitten · X, springen of lopen = opstaan",
                        BlockType.Werkbank => " · sta dichtbij en druk C om te combineren",
                        BlockType.Bom => " · rechtsmuis = lont aansteken… rennen!",
                        BlockType.Drukplaat or BlockType.DrukplaatIngedrukt => " · ga erop staan — opent deuren en lampen!",
                        BlockType.Springpad => " · spring erop voor een MEGA-sprong!",
                        BlockType.Lift => " · ga erop staan en zoef omhoog!",
                        BlockType.NotepadC or BlockType.NotepadE or BlockType.NotepadG => " · stap erop voor een muzieknoot!",
                        BlockType.Deur or BlockType.DeurOpen => " · gaat open met een schakelaar of drukplaat ernaast",
                        _ => " · linksmuis = weg, rechtsmuis = plaatsen"
                    };
                    RecordAmbientMessage("👀 " + name + hint);
                    _lookAtShown = true;
                }
            }
            else { _lookAtBlock = BlockType.Air; _lookAtTimer = 0f; _lookAtShown = false; }

            // Give entities stuck inside solid blocks a chance to recover.
        foreach (var autonomousMover in Entities) autonomousMover.RecoverFromSolidColumn(World);

        // The hand swing fades at 5 per second, so a full swing of 1 is gone after 0.2 seconds.
        HandSwing = MathF.Max(0, HandSwing - dt * 5f);
        }
}
