using System.Diagnostics;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private const int VK_RETURN = 0x0D, VK_END = 0x23, VK_LSHIFT = 0xA0, VK_LCTRL = 0xA2, VK_LALT = 0xA4, VK_RALT = 0xA5;
    private const int VK_MULTIPLY = 0x6A, VK_DIVIDE = 0x6F, VK_OEM_PLUS = 0xBB, VK_OEM_COMMA = 0xBC, VK_OEM_MINUS = 0xBD, VK_OEM_PERIOD = 0xBE;

    /// <summary>Mouse sensitivity (radians per pixel) of the three sensitivity choices.</summary>
    private static readonly float[] SensitivitySteps = { 0.0016f, 0.0024f, 0.0040f };

    /// <summary>View distance (chunks) of the three view-distance choices.</summary>
    private static readonly int[] ViewDistanceSteps = { 6, 12, 20 };

    /// <summary>
    /// --demo: four friends that wander around the player, wave and dance. Their looks come from
    /// the fixed demo random stream, so every run shows the same four.
    /// </summary>
    private static List<DemoPoppetje> BuildDemoPoppetjes()
    {
        string[] names = { "Anna", "Bram", "Chloé", "Daan" };
        var friends = new List<DemoPoppetje>();
        for (int i = 0; i < names.Length; i++)
        {
            friends.Add(new DemoPoppetje
            {
                Name = names[i],
                SpawnAngle = i * MathF.PI * 0.5f,
                Radius = 3.5f + DemoRandom() * 2.5f,
                Color = (byte)(DemoRandom() * 16),
                Hat = (byte)(DemoRandom() * 8),
                Skin = (byte)(DemoRandom() * 4),
                Hair = (byte)(DemoRandom() * 6),
                Eyes = (byte)(DemoRandom() * 4),
                Accessory = (byte)(DemoRandom() * 4),
                Cape = (byte)(DemoRandom() * 4),
                EmoteIndex = 1 + i % 3,
                EmoteTimer = 1f + i,
            });
        }
        return friends;
    }

    /// <summary>The next value in [0, 1) of the fixed demo random stream.</summary>
    private static float DemoRandom()
    {
        _demoRng = unchecked(_demoRng * 1103515245 + 12345) & 0x7FFFFFFF;
        return (_demoRng >> 8) / (float)(1 << 23);
    }

    private sealed partial class GameLoop
    {
        /// <summary>A photo was taken this frame; the simulation hears it with the next input.</summary>
        private bool photoTaken;
        private bool settingsWereOpen;

        /// <summary>
        /// One frame of the game: input, the simulation, the network, the requests made through
        /// menus, sound, the HUD images and drawing.
        /// </summary>
        internal void RunFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            float dt = (float)Math.Clamp(now - last, 0.0, 0.1);
            last = now;
            totalElapsed += dt;
            frame++;

            if (form.PollResize(out int clientW, out int clientH)) ResizeSurface(clientW, clientH);
            WorldRenderer.SetUiViewportContext(form.ClientSize.Width, form.ClientSize.Height, surf.Width, surf.Height, form.DeviceDpi);

            UiRouter.EnforceExclusive(sim);
            bool lanActive = netServer != null || netClient != null;
            bool hidden = form.WindowState == FormWindowState.Minimized || !form.Visible;
            // A minimised game waits, unless other players depend on it.
            if (!GameFramePolicy.ShouldRun(hidden, lanActive)) return;
            bool foreground = form.IsForeground && !hidden;
            form.SetCaptureSuppressed(RequiresFreeMouse(sim));
            var (mouseDx, mouseDy) = form.TakeMouseDelta();
            int wheel = form.TakeWheel();

            FrameInput input = foreground ? ReadPrimaryInput(mouseDx, mouseDy, wheel) : new FrameInput { HotbarSet = -1 };
            FrameInput second = foreground && sim.LocalPlayers >= 2 ? ReadLaneInput(2) : new FrameInput { HotbarSet = -1 };
            FrameInput third = foreground && sim.LocalPlayers >= 3 ? ReadLaneInput(3) : new FrameInput { HotbarSet = -1 };
            FrameInput fourth = foreground && sim.LocalPlayers >= 4 ? ReadLaneInput(4) : new FrameInput { HotbarSet = -1 };
            ApplyActionRequests(ref input);
            if (photoTaken) { input.PhotoTaken = true; photoTaken = false; }
            int clickedDestination = foreground ? HandlePointer(ref input) : 0;
            if (UiRouter.Active(sim) != ScreenId.None)
            {
                if (foreground) HandleMenuKeys();
                UiRouter.SuppressGameplayKeys(ref input);
            }
            else if (sim.PointerMode)
                LocalPlayerInput.SuppressGameplayForFreePointer(ref input, clickedDestination);
            AskChosenChatOption();
            LocalPlayerInput.RouteRocketNavigation(ref input, ref second, ref third, ref fourth, LocalPlayerInput.RocketNavigationPilot(sim));

            // An open screen holds the world still (a LAN session keeps running); the oven behind
            // the storage panel keeps baking unless the game is paused.
            float simDt = GameFramePolicy.SimulationDelta(dt, UiRouter.Active(sim) != ScreenId.None, lanActive);
            long simStart = Stopwatch.GetTimestamp();
            sim.Update(input, simDt);
            if (sim.LocalPlayers >= 2) sim.UpdatePlayer2(in second, simDt);
            if (sim.LocalPlayers >= 3) sim.UpdatePlayer3(in third, simDt);
            if (sim.LocalPlayers >= 4) sim.UpdatePlayer4(in fourth, simDt);
            sim.AdvancePausedFruitStorage(GameFramePolicy.BakeryMenuDelta(dt, foreground, sim.PauseOpen, sim.FruitStorageOpen, lanActive));
            perfSimMs += (Stopwatch.GetTimestamp() - simStart) * 1000.0 / Stopwatch.Frequency;

            UpdateDemoPoppetjes(dt);
            if (netServer != null) HostNetwork(dt);
            else if (netClient != null) ClientNetwork(dt, input);
            // The round world's own LAN session: made for the host or a connected client, dropped
            // with the connection, and run each frame.
            EnsurePlanetaryLan(sim, netServer, netClient);
            sim.Planetary?.NativeLan?.Tick(dt);
            HandleLanRequests();
            if (input.QuickSave) QuickSave();
            if (input.QuickLoad) QuickLoad();
            HandleSimRequests();
            if (form.IsDisposed) return;
            // The Updates page's install: once the world is saved and the installer has started,
            // the window closes.
            if (PumpInAppUpdates(sim, args)) { form.Close(); return; }
            HandleWorldBackups(dt);
            liveCityLife?.Update(sim, rend, simDt);
            PlaySounds(dt);
            UpdateHud(dt);

            long renderStart = Stopwatch.GetTimestamp();
            rend.SoftEdgesEnabled = settings.SoftEdgesEnabled;
            RenderFrame();
            // A new version started by the installer says that it shows its first frame.
            SignalInAppUpdateReady(args);
            PerformanceTitle(form, rend, renderStart);
            Autosave();
            StepAutoViewDistance(dt);
        }

        /// <summary>Auto view distance: the nearest the view has been stepped in (MaxView: not stepped in).</summary>
        private int autoViewCap = Settings.MaxView;

        /// <summary>
        /// While auto view distance is on, the frame rate measured each second steps the view one
        /// chunk in below 45 fps and one back out, up to the chosen distance, from 55 fps; after a
        /// step the cooldown gives the new distance three seconds. Off, the chosen distance holds.
        /// </summary>
        private void StepAutoViewDistance(float dt)
        {
            fpsFrames++;
            if ((fpsClock += dt) >= 1) { fps = (int)Math.Round(fpsFrames / fpsClock); fpsFrames = 0; fpsClock = 0; }
            if ((avdCooldown -= dt) > 0) return;
            int chosen = settings.ViewDistance, view = Math.Min(autoViewCap, chosen);
            int next = !settings.AutoViewDistance ? chosen : fps < 45 ? Math.Max(Settings.MinView, view - 1) : fps >= 55 ? view + 1 : view;
            autoViewCap = next >= chosen ? Settings.MaxView : next;
            if (Math.Min(next, chosen) == view) return;
            sim.SetViewDistance(Math.Min(next, chosen));
            avdCooldown = 3;
        }

        // ---------------------------------------------------------------- input

        private bool Down(int vk) => Key(vk);

        private bool Edge(int vk, ref bool previous)
        {
            bool down = Key(vk);
            bool pressed = down && !previous;
            previous = down;
            return pressed;
        }

        /// <summary>Player 1: keyboard and mouse.</summary>
        private FrameInput ReadPrimaryInput(int mouseDx, int mouseDy, int wheel)
        {
            var input = new FrameInput { HotbarSet = -1 };
            int players = sim.LocalPlayers;
            bool Mine(int vk) => !SplitControls.IsKeyReservedForOtherPlayer(vk, players) && Down(vk);
            bool menu = UiRouter.Active(sim) != ScreenId.None;
            bool control = Down(VK_CTRL), leftShift = Down(VK_LSHIFT);

            input.MoveF = (Mine(W) ? 1f : 0f) - (Mine(S) ? 1f : 0f);
            input.MoveS = (Mine(D) ? 1f : 0f) - (Mine(A) ? 1f : 0f);
            input.Jump = Down(VK_SPACE);
            input.Sprint = leftShift;
            input.Crouch = Down(VK_LCTRL);
            if (form.MouseCaptured)
            {
                float sensitivity = settings.Sensitivity;
                input.LookYaw = mouseDx * sensitivity;
                input.LookPitch = -mouseDy * sensitivity;
            }

            bool lb = Down(VK_LB), rb = Down(VK_RB), mb = Down(VK_MB);
            bool world = form.MouseCaptured && !menu;
            if (world)
            {
                input.Break = lb;
                // A right click that the world uses (a door, a switch, a cake) is not also a
                // placement.
                if (rb && !rbEdge && TryHandleWorldUseClick(sim, leftShift, leftShift)) { }
                else input.Place = rb && (!rbEdge || ++rbHold > 12);
                input.Pick = mb && !mbEdge;
            }
            if (!rb) rbHold = 0;
            if (lb) lbHold++; else lbHold = 0;
            rbEdge = rb; mbEdge = mb;

            LocalPlayerInput.ApplyBuildingWheel(ref input, -wheel, control, leftShift, sim.Edition == WorldEdition.Parts);
            LocalPlayerInput.ApplyGardenMouseHold(ref input, sim.GardenGameActive, lb && world);

            // Number keys pick a hotbar slot; with '+' held they play an emote instead, and 1 to 3
            // belong to a found figure in view. In the rocket they also choose the destination.
            bool emoteKey = Down(VK_OEM_PLUS);
            for (int digit = 0; digit <= 9; digit++)
            {
                bool down = Down('0' + digit);
                if (down && !prevDigit[digit])
                {
                    if (emoteKey && !menu) sim.DoEmote((Simulation.Emote)(digit == 0 ? 10 : digit));
                    else if (sim.ChatOpen && digit is >= 1 and <= 4) { if (!sim.ChatWaitingForLlm) sim.ChatPendingAction = "select:" + (digit - 1); }
                    else if (TryHandleNearbyFigureActionKey(sim, digit, 1)) { }
                    else if (digit > 0) input.HotbarNumberKey = digit;
                }
                prevDigit[digit] = down;
                if (Edge('0' + digit, ref rocketDestinationPrev[digit]))
                    input.RocketDestinationSelect = LocalPlayerInput.RocketDestinationFromDigit(digit);
            }
            emotePlusPrev = emoteKey;

            // Escape first frees the mouse; pressed again (or with a free mouse) it opens the menu.
            if (!menu && Edge(VK_ESC, ref escPrevOverlay))
            {
                if (form.MouseCaptured && EscFirstReleasesMouse) { sim.PointerMode = true; sim.PointerVisible = true; }
                else input.TogglePause = true;
            }

            // Single-press keys. Each reads the press edge, so holding a key acts once.
            if (Edge(F, ref flyEdge) && Mine(F)) input.ToggleFly = true;
            if (Edge(I, ref iPrev) && Mine(I)) input.ToggleHelp = true;
            if (Edge(O, ref oPrev) && Mine(O)) input.ToggleOpts = true;
            if (Edge(R, ref rPrev) && Mine(R)) input.ToggleRecipes = true;
            if (Edge(H, ref hPrev) && Mine(H)) input.ToggleStats = true;
            if (Edge(M, ref mPrev) && Mine(M)) input.ToggleMinimap = true;
            if (Edge(K, ref colKeyPrev) && Mine(K)) { sim.CollectionOpen = !sim.CollectionOpen; sim.CollectionDirty = true; }
            if (Edge(VK_OEM_3, ref backtickPrev)) input.ToggleBlockBook = true;
            if (Edge(VK_OEM_5, ref backslashPrev)) input.TreasureMap = true;
            // [ and ] zoom the mini-map, and on the games screen they step through its filters.
            if (Edge(VK_OEM_4, ref obracketPrev) && (!menu || sim.GamesOpen)) input.MinimapZoom = 1;
            if (Edge(VK_OEM_6, ref cbracketPrev) && (!menu || sim.GamesOpen)) input.MinimapZoom = -1;
            if (Edge(VK_F7, ref f7Prev)) input.ToggleBestiary = true;
            if (Edge(VK_F8, ref f8Prev)) input.ToggleAchievements = true;
            if (Edge(VK_F11, ref f11Prev)) input.TogglePhotoGallery = true;
            if (Edge(VK_F12, ref f12Prev)) input.ToggleAdventureBook = true;
            if (Edge(VK_F4, ref f4Prev)) { sim.DiaryOpen = !sim.DiaryOpen; sim.DiaryDirty = true; }
            if (Edge(VK_F2, ref f2Prev)) input.ToggleBuildAssist = true;
            if (Edge(VK_F3, ref f3Prev)) input.BuildRotate = true;
            if (Edge(VK_F6, ref f6Prev)) input.TimeCycle = 1;
            if (Edge(VK_F10, ref f10Prev)) perfTitle = !perfTitle;
            if (Edge(T, ref tPrev) && Mine(T)) input.Tame = true;
            tHeld = Mine(T) ? tHeld + 1 : 0;
            // Holding T for two seconds lets the tamed friend go.
            if (tHeld == 120) input.Untame = true;
            if (Edge(X, ref xPrev) && Mine(X) && mountCdFrames == 0) { input.MountToggle = true; mountCdFrames = 12; }
            if (mountCdFrames > 0) mountCdFrames--;
            if (Edge(B, ref bPrev) && Mine(B)) input.Waypoint = true;
            if (Edge(N, ref nPrev) && Mine(N)) input.Sleep = true;
            if (Edge(J, ref jPrev) && Mine(J)) input.TimeShift = leftShift ? 1 : -1;
            if (Edge(U, ref uPrev) && Mine(U)) input.TimeSpeed = true;
            if (Edge(L, ref lPrev) && Mine(L)) input.Fish = true;
            if (Edge(P, ref pPrev) && Mine(P)) sim.ActionPhoto++;
            if (Edge(Y, ref yPrev) && Mine(Y)) input.CycleCameraView = true;
            if (Edge(C, ref cPrev) && Mine(C)) input.Craft = true;
            if (Edge(VK_HOME, ref homePrev)) input.WarpHome = true;
            if (Edge(VK_F5, ref f5Prev)) input.QuickSave = true;
            if (Edge(VK_F9, ref f9Prev)) input.QuickLoad = true;
            if (Edge(VK_OEM_PERIOD, ref periodPaintPrev)) input.Paint = true;
            bool zPressed = Edge(Z, ref zPrev) && Mine(Z);
            LocalPlayerInput.ApplyBuildUndoShortcut(ref input, zPressed, control);
            // G throws a snowball at once, then one every quarter second while it is held.
            if (Mine(G) && gUpFrames >= 15) { input.ThrowSnowball = true; gUpFrames = 0; }
            gUpFrames++;
            bool eDown = Mine(E);
            eHold = eDown ? eHold + 1 : 0;
            if (eHold == 1)
            {
                if (LocalPlayerInput.PartyDown(eDown, leftShift)) input.Party = true;
                else if (LocalPlayerInput.NextItemDown(eDown, leftShift, menu)) input.HotbarScroll += 1;
            }
            if (Edge(V, ref vfKeyPrev) && Mine(V)) sim.VehicleFinderOpen = !sim.VehicleFinderOpen;
            if (Edge(Q, ref qPrev) && Mine(Q) && !menu) input.HotbarScroll -= 1;
            if (Edge(VK_PGUP, ref pgUpPrev) && sim.SettingsOpen) input.GraphicsPresetCycle = 1;
            if (Edge(VK_PGDN, ref pgDnPrev) && sim.SettingsOpen) input.SettingsPageCycle = 1;
            // Tab frees the mouse (to click a prompt) and takes it back.
            sim.PointerMode = GameFramePolicy.PointerModeAfterTab(sim.PointerMode, Edge(VK_TAB, ref tabPrev), menu);
            if (Edge(VK_INSERT, ref insertPrev))
            {
                sim.SetLocalPlayers(sim.LocalPlayers % 4 + 1);
                sim.LastCraft = SplitControls.ToggleMessage(sim.LocalPlayers);
            }
            if (sim.GamesOpen)
            {
                if (Edge(A, ref gamesRecommendedPrev)) input.GamesChooseRecommended = true;
                if (Edge(D, ref gamesNearestPrev)) input.GamesChooseNearest = true;
                if (Edge(W, ref gamesCyclePrev)) input.GamesCycleTarget = true;
                if (Edge('0', ref gamesClearPrev)) input.GamesClearTarget = true;
            }
            if (Edge(VK_F1, ref f1Prev)) input.ToggleGames = true;
            LocalPlayerInput.ApplyAirplaneThrottle(ref input, sim.InAirplane, 1, players, Down);
            return input;
        }

        /// <summary>Players 2 to 4: their own lane of keys, as listed on the help page.</summary>
        private FrameInput ReadLaneInput(int player)
        {
            var input = new FrameInput { HotbarSet = -1 };
            const float turn = 0.045f;
            switch (player)
            {
                case 2:
                    input.MoveF = (Down(VK_UP) ? 1f : 0f) - (Down(VK_DOWN) ? 1f : 0f);
                    input.MoveS = (Down(VK_RIGHT) ? 1f : 0f) - (Down(VK_LEFT) ? 1f : 0f);
                    input.LookYaw = ((Down(VK_NUMPAD6) ? 1f : 0f) - (Down(VK_NUMPAD4) ? 1f : 0f)) * turn;
                    input.LookPitch = ((Down(VK_NUMPAD8) ? 1f : 0f) - (Down(VK_NUMPAD2) ? 1f : 0f)) * turn;
                    input.Jump = Down(VK_RSHIFT);
                    LocalPlayerInput.ApplyPlayerTwoModifier(ref input, Down(VK_RCTRL), sim.Player2.Swimming, sim.Player2.Flying);
                    input.Break = Down(VK_NUMPAD0) && !p2BreakPrev; p2BreakPrev = Down(VK_NUMPAD0);
                    input.Place = Edge(VK_DECIMAL, ref p2PlacePrev);
                    input.Pick = Edge(VK_NUMPAD7, ref p2PickPrev);
                    input.ToggleFly = Edge(VK_NUMPAD5, ref p2FlyPrev);
                    input.MountToggle = Edge(VK_NUMPAD9, ref p2MountPrev);
                    bool plus = Edge(VK_NUMPAD_PLUS, ref p2PlusPrev), minus = Edge(VK_NUMPAD_MINUS, ref p2MinusPrev);
                    int step = (plus ? 1 : 0) - (minus ? 1 : 0);
                    if (Down(VK_RCTRL)) input.HotbarCategoryScroll = step; else input.HotbarScroll = step;
                    // Day and night also switch from player 2's side of the keyboard.
                    if (Edge(VK_F6, ref f6Prev2)) input.TimeCycle = 1;
                    break;
                case 3:
                    input.MoveF = (Down(I) ? 1f : 0f) - (Down(K) ? 1f : 0f);
                    input.LookYaw = ((Down(L) ? 1f : 0f) - (Down(J) ? 1f : 0f)) * turn;
                    input.Jump = Down(U);
                    input.Crouch = Down(O);
                    input.MountToggle = Edge(M, ref p3MountPrev);
                    input.Place = Edge(P, ref p3PlacePrev);
                    ApplyLaneHotbar(ref input, 3, ref p3HotbarPreviousPrev, ref p3HotbarNextPrev);
                    break;
                default:
                    input.MoveF = (Down(T) ? 1f : 0f) - (Down(G) ? 1f : 0f);
                    input.LookYaw = ((Down(H) ? 1f : 0f) - (Down(F) ? 1f : 0f)) * turn;
                    input.Jump = Down(R);
                    input.Crouch = Down(Y);
                    input.MountToggle = Edge(V, ref p4MountPrev);
                    input.Place = Edge(B, ref p4PlacePrev);
                    ApplyLaneHotbar(ref input, 4, ref p4HotbarPreviousPrev, ref p4HotbarNextPrev);
                    break;
            }
            LocalPlayerInput.ApplyAirplaneThrottle(ref input, sim.PlaneSplitDriver == player, player, sim.LocalPlayers, Down);
            return input;
        }

        private void ApplyLaneHotbar(ref FrameInput input, int player, ref bool previousWasDown, ref bool nextWasDown)
        {
            var (previous, next, modifier) = SplitControls.HotbarKeysFor(player);
            bool previousDown = Down(previous), nextDown = Down(next);
            var (items, categories) = SplitControls.HotbarStep(previousDown, nextDown, previousWasDown, nextWasDown, Down(modifier));
            previousWasDown = previousDown;
            nextWasDown = nextDown;
            input.HotbarScroll = items;
            input.HotbarCategoryScroll = categories;
        }

        /// <summary>
        /// Menu buttons and action cards raise counters on the simulation; each counter that moved
        /// since the last frame becomes that action in this frame's input.
        /// </summary>
        private void ApplyActionRequests(ref FrameInput input)
        {
            bool Moved(int now, ref int previous) { bool moved = now != previous; previous = now; return moved; }
            if (Moved(sim.ActionSnowball, ref pSnow)) input.ThrowSnowball = true;
            if (Moved(sim.ActionParty, ref pParty)) input.Party = true;
            if (Moved(sim.ActionTame, ref pTame)) input.Tame = true;
            if (Moved(sim.ActionMount, ref pMount)) input.MountToggle = true;
            if (Moved(sim.ActionWaypoint, ref pWay)) input.Waypoint = true;
            if (Moved(sim.ActionSleep, ref pSleep)) input.Sleep = true;
            if (Moved(sim.ActionFish, ref pFish)) input.Fish = true;
            if (Moved(sim.ActionHunt, ref pHunt)) input.StartHunt = true;
            if (Moved(sim.ActionHouse, ref pHouse)) input.QuickBuildHouse = true;
            if (Moved(sim.ActionPhoto, ref pPhoto)) TakePhoto();
            if (Moved(sim.ActionMagicWand, ref pWand)) input.ToggleMagicWand = true;
            if (Moved(sim.ActionCraft, ref pCraft)) input.Craft = true;
            if (Moved(sim.ActionMinimap, ref pMini)) input.ToggleMinimap = true;
            if (Moved(sim.ActionBlockBook, ref pBook)) input.ToggleBlockBook = true;
            if (Moved(sim.ActionFly, ref pFly)) input.ToggleFly = true;
            if (Moved(sim.ActionRecipes, ref pRec)) input.ToggleRecipes = true;
            if (Moved(sim.ActionQuickSave, ref pSave)) input.QuickSave = true;
            if (Moved(sim.ActionQuickLoad, ref pLoad)) input.QuickLoad = true;
            if (Moved(sim.ActionShooAnimals, ref pShooAnimals)) input.ShooAnimals = true;
            if (Moved(sim.ActionMinimapZoomIn, ref pZoomIn)) input.MinimapZoom = 1;
            if (Moved(sim.ActionMinimapZoomOut, ref pZoomOut)) input.MinimapZoom = -1;
            if (Moved(sim.ActionResetProgress, ref pReset)) input.ResetProgress = true;
            if (Moved(sim.ActionWeatherStrength, ref pWStrength)) input.WeatherStrengthCycle = 1;
            if (Moved(sim.ActionDayLength, ref pDayLen)) input.DayLengthCycle = 1;
            if (Moved(sim.ActionTimeShiftFwd, ref pTShiftF)) input.TimeShift = 1;
            if (Moved(sim.ActionTimeShiftBack, ref pTShiftB)) input.TimeShift = -1;
            if (Moved(sim.HomeWarpRequest, ref prevHomeReq)) input.WarpHome = true;
        }

        /// <summary>
        /// The mouse as a pointer: clicks on an open screen press its buttons, clicks on the HUD
        /// press its buttons. Returns the rocket destination clicked, if any.
        /// </summary>
        private int HandlePointer(ref FrameInput input)
        {
            if (form.MouseCaptured) { menuPointerKnown = false; return 0; }
            var client = form.PointerClient;
            var (px, py) = UiRouter.ClientToSurfacePointer(client.X, client.Y, form.ClientSize.Width, form.ClientSize.Height, surf.Width, surf.Height);
            int x = (int)px, y = (int)py;
            bool moved = !menuPointerKnown || x != menuPointer.X || y != menuPointer.Y;
            menuPointer = new Point(x, y);
            menuPointerKnown = true;
            // A held button clicks once.
            bool click = Down(VK_LB) && !lbEdge;
            lbEdge = Down(VK_LB);
            if (UiRouter.Active(sim) != ScreenId.None)
            {
                if (!PickActiveScreenButtons(sim, out var buttons, out int imgW, out int imgH)) return 0;
                int hovered = -1;
                if (MenuPointToOverlay(sim, x, y, imgW, imgH, surf.Width, surf.Height, out int ox, out int oy))
                    hovered = buttons.FindIndex(b => b.Rect.Contains(ox, oy));
                menuButtonBounds = buttons.Select(b => new MenuBounds(b.Rect.X, b.Rect.Y, b.Rect.Width, b.Rect.Height, b.OnClick != null, b.DefaultFocus)).ToList();
                if (moved && hovered >= 0) menuNavigation.FocusPointer(hovered);
                if (click && hovered >= 0) UiRouter.InvokeButton(sim, settings, buttons[hovered]);
                return 0;
            }
            if (!click) return 0;
            // Outside a menu: the HUD buttons, then a click in the world takes the mouse back.
            var (ndcX, ndcY, _) = UiRouter.MapPointer(sim, px, py, surf.Width, surf.Height);
            if (KitHudClick(rend, sim, settings, ndcX, ndcY)) return 0;
            if (TryOpenUpdatesFromHud(sim, ndcX, ndcY)) return 0;
            var menuRect = sim.HudMenuRectNdc;
            if (menuRect.Item3 > menuRect.Item1 && ndcX >= menuRect.Item1 && ndcX <= menuRect.Item3
                && ndcY >= Math.Min(menuRect.Item2, menuRect.Item4) && ndcY <= Math.Max(menuRect.Item2, menuRect.Item4))
            {
                sim.PausePage = 0;
                sim.PauseOpen = true;
                sim.PauseDirty = true;
                return 0;
            }
            var finder = WorldRenderer.VehicleFinderToggleHudRect(surf.Width, surf.Height, sim.PointerMode);
            if (ndcX >= finder.Left && ndcX <= finder.Right
                && ndcY >= Math.Min(finder.Top, finder.Bottom) && ndcY <= Math.Max(finder.Top, finder.Bottom))
            {
                sim.VehicleFinderOpen = !sim.VehicleFinderOpen;
                return 0;
            }
            // A visible prompt (cake, fruit, switch settings) answers its own click.
            if (TryHandleWorldContextPromptClick(sim, x, y, surf.Width, surf.Height, surf.Width, surf.Height, rend.LastInteractHintRectNdc, Down(VK_LSHIFT)))
                return 0;
            if (sim.CanBoardBoatNow && HitBoatBoardPrompt(x, y, surf.Width, surf.Height, surf.Width, surf.Height, rend.LastInteractHintRectNdc))
            {
                input.MountToggle = true;
                return 0;
            }
            if (sim.InRocket && TryHitRocketDestination(x, y, surf.Width, surf.Height, rend.LastInteractHintRectNdc, sim.InteractHint, out int destination))
                return destination;
            UiRouter.ResumeGameplay(sim);
            form.CaptureMouse();
            return 0;
        }

        /// <summary>Arrows, Tab, Enter and Escape on an open screen, and its own page keys.</summary>
        private void HandleMenuKeys()
        {
            bool escape = Down(VK_ESC);
            if (escape && !escPrevOverlay) UiRouter.BackActive(sim);
            escPrevOverlay = escape;
            if (!PickActiveScreenButtons(sim, out var buttons, out _, out _)) return;
            menuButtonBounds = buttons.Select(b => new MenuBounds(b.Rect.X, b.Rect.Y, b.Rect.Width, b.Rect.Height, b.OnClick != null, b.DefaultFocus)).ToList();
            var keys = new MenuNavigationInput(Down(VK_UP), Down(VK_DOWN), Down(VK_LEFT), Down(VK_RIGHT), Down(VK_TAB), Down(VK_SHIFT),
                Down(VK_HOME), Down(VK_END), Down(VK_RETURN) || Down(VK_SPACE), Down(VK_OEM_4), Down(VK_OEM_6));
            int activated = menuNavigation.Update(UiRouter.NavigationContext(sim), menuButtonBounds, keys);
            if (menuNavigation.PageDelta != 0) UiRouter.NavigatePage(sim, settings, buttons, menuNavigation.PageDelta);
            else if (activated >= 0 && activated < buttons.Count) UiRouter.InvokeButton(sim, settings, buttons[activated]);
        }

        /// <summary>
        /// The chat option chosen (clicked, or its key 1 to 4) becomes the player's line; the chat
        /// waits while an <see cref="NpcChatRequest"/> asks the NPC for its reply.
        /// </summary>
        private void AskChosenChatOption()
        {
            if (sim.ChatPendingAction is not { } pending || !pending.StartsWith("select:")) return;
            sim.ChatPendingAction = null;
            string line = sim.ChatOptions.ElementAtOrDefault(int.TryParse(pending.AsSpan(7), out int index) ? index : -1);
            if (!sim.ChatOpen || string.IsNullOrWhiteSpace(line)) return;
            sim.ChatLastPlayerLine = line;
            sim.ChatWaitingForLlm = sim.ChatDirty = true;
            _ = new NpcChatRequest { capturedSim = sim, npcName = sim.ChatNpcName, playerLine = line, reqToken = ++sim.ChatRequestToken }.AskAsync();
        }

        // ---------------------------------------------------------------- requests

        /// <summary>
        /// Choices made in the settings screen and the requests the simulation raises for the
        /// window or the world: they are carried out here and written to the settings file.
        /// </summary>
        private void HandleSimRequests()
        {
            bool save = false;
            if (sim.SensitivitySel != prevSensSel)
            {
                prevSensSel = sim.SensitivitySel;
                settings.Sensitivity = SensitivitySteps[Math.Clamp(prevSensSel, 0, 2)];
                save = true;
            }
            if (sim.ViewDistanceSel != prevVdSel)
            {
                prevVdSel = sim.ViewDistanceSel;
                settings.ViewDistance = ViewDistanceSteps[Math.Clamp(prevVdSel, 0, 2)];
                settings.ClampView();
                sim.SetViewDistance(settings.ViewDistance);
                save = true;
            }
            if (sim.GraphicsPresetSel != prevPreset)
            {
                prevPreset = sim.GraphicsPresetSel;
                settings.ApplyGraphicsPreset(prevPreset);
                sim.SetViewDistance(settings.ViewDistance);
                sim.RenderScaleSel = prevRenderScale = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct));
                sim.TextureQualitySel = prevTexQual = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality));
                ResizeSurface(form.ClientSize.Width, form.ClientSize.Height);
                save = true;
            }
            if (sim.RenderScaleSel != prevRenderScale)
            {
                prevRenderScale = sim.RenderScaleSel;
                settings.RenderScalePct = Settings.RenderScaleSteps[Math.Clamp(prevRenderScale, 0, Settings.RenderScaleSteps.Length - 1)];
                ResizeSurface(form.ClientSize.Width, form.ClientSize.Height);
                save = true;
            }
            if (sim.TextureQualitySel != prevTexQual)
            {
                // The texture atlas is built once; the new quality is used from the next start.
                prevTexQual = sim.TextureQualitySel;
                settings.TextureQuality = Settings.TextureQualitySteps[Math.Clamp(prevTexQual, 0, Settings.TextureQualitySteps.Length - 1)];
                save = true;
            }
            if (sim.WindowResolutionSel != prevResSel)
            {
                prevResSel = sim.WindowResolutionSel;
                var (w, h, label) = resPresets[Math.Clamp(prevResSel, 0, resPresets.Length - 1)];
                form.WindowState = FormWindowState.Normal;
                form.ClientSize = new Size(w, h);
                Log("resolution " + label);
            }
            if (sim.MaximizeRequests != prevMaxReq)
            {
                prevMaxReq = sim.MaximizeRequests;
                form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            }
            if (sim.WorldReseedRequest != prevReseedReq)
            {
                prevReseedReq = sim.WorldReseedRequest;
                StartNewWorld(Environment.TickCount & 0x7FFFFFFF, "nieuwe wereld", sim.NewWorldEditionRequested);
            }
            if (sim.ResetRequested)
            {
                sim.ResetRequested = false;
                StartNewWorld(sim.WorldSeed, "voortgang gewist", sim.Edition);
            }
            // Leaving the settings screen keeps whatever was changed there, the rows that it sets
            // on the simulation too.
            if (settingsWereOpen && !sim.SettingsOpen) { save = true; KeepSettingsRows(sim, settings); }
            settingsWereOpen = sim.SettingsOpen;
            if (save) settings.Save(Settings.DefaultPath);
            if (sim.QuitRequested)
            {
                sim.QuitRequested = false;
                Log("quit requested");
                form.Close();
            }
        }

        /// <summary>
        /// Throws the current world away and builds a fresh one: a new seed (and the edition picked
        /// for it) for "new world", the same seed when the progress is reset. The old save is kept
        /// as a backup first.
        /// </summary>
        private void StartNewWorld(int newSeed, string reason, WorldEdition edition)
        {
            Log($"{reason}: seed {newSeed}");
            SaveGame.BackupIfExists(SaveGame.DefaultPath, "voor-nieuwe-wereld");
            try { if (File.Exists(SaveGame.DefaultPath)) File.Delete(SaveGame.DefaultPath); }
            catch (Exception ex) { Log("save delete failed: " + ex.Message); }
            form.Text = "FunCraft - een nieuwe wereld wordt gemaakt, even geduld...";
            sim = NewWorld(newSeed, edition);
            settings.Seed = currentSeed = sim.WorldSeed;
            settings.Save(Settings.DefaultPath);
            ResetCounters(sim);
            sim.RenderScaleSel = prevRenderScale;
            sim.TextureQualitySel = prevTexQual;
            sim.GraphicsPresetSel = prevPreset;
            previousActivityHud = new string[5];
            selectedHudIndices = new[] { -1, -1, -1, -1, -1 };
            lastScoreShown = lastCraftFxVersion = lastInteractHintVersion = -1;
            form.Text = "FunCraft";
            sim.LastCraft = $"🌈 Een nieuwe wereld! Veel plezier {sim.PlayerName}!";
        }

        /// <summary>
        /// The fresh world for the same player, built as WorldLoad.BuildWorld builds the start
        /// world: round, with the saved settings.
        /// </summary>
        private Simulation NewWorld(int newSeed, WorldEdition edition)
        {
            var next = new Simulation(newSeed, sim.World.Height, 6, null, edition) { PlayerName = sim.PlayerName, LanPort = sim.LanPort };
            next.EnablePlanetaryRoundWorld();
            ApplyPersistentSettingsToSim(next, settings);
            next.SetViewDistance(settings.ViewDistance);
            return next;
        }

        /// <summary>
        /// The automatic world backups (every quarter of an hour while the world runs) and the
        /// backup page's requests: a manual backup, or putting a backup back as the world.
        /// </summary>
        private void HandleWorldBackups(float dt)
        {
            var backups = WorldBackupSessionFor(sim);
            backups.Tick(sim, dt, !sim.PauseOpen, netClient == null);
            if (!backups.ProcessRequests(sim, settings.ViewDistance, out Simulation restored, netServer != null || netClient != null, netClient == null))
                return;
            sim.PauseDirty = true;
            if (restored == null) return;
            Log("world backup restored");
            ApplyPersistentSettingsToSim(restored, settings);
            restored.PlayerName = sim.PlayerName;
            restored.LanPort = sim.LanPort;
            sim = restored;
            currentSeed = sim.WorldSeed;
            ResetCounters(sim);
            sim.RenderScaleSel = prevRenderScale;
            sim.TextureQualitySel = prevTexQual;
            sim.GraphicsPresetSel = prevPreset;
            previousActivityHud = new string[5];
            selectedHudIndices = new[] { -1, -1, -1, -1, -1 };
            WorldBackupSessionFor(sim).MarkRestoreComplete(backups.Status);
        }

        private void QuickSave()
        {
            // A client plays the host's world; only the host keeps it.
            if (netClient != null) { sim.LastCraft = "Opslaan doet de host tijdens samen spelen"; return; }
            if (SaveGame.TrySave(sim, SaveGame.DefaultPath, out string error))
            {
                sim.LastCraft = "💾 Opgeslagen!";
                lastSave = totalElapsed;
            }
            else
            {
                sim.LastCraft = "⚠ Opslaan mislukt";
                Log("quicksave failed: " + error);
            }
        }

        private void QuickLoad()
        {
            // A client plays the host's world; loading a local save would split the two.
            if (netClient != null) { sim.LastCraft = "Herladen kan niet tijdens samen spelen"; return; }
            if (SaveGame.TryLoad(sim, SaveGame.DefaultPath, out string error))
            {
                ApplyPersistentSettingsToSim(sim, settings);
                sim.LastCraft = "📂 Herladen!";
            }
            else
            {
                sim.LastCraft = "⚠ Herladen mislukt";
                Log("quickload failed: " + error);
            }
        }

        /// <summary>Saves the world every two minutes while it is being played.</summary>
        private void Autosave()
        {
            // Two minutes after the last save, quick or automatic; a failed try waits as long.
            if (totalElapsed - lastSave < 120 || netClient != null) return;
            lastSave = totalElapsed;
            if (!SaveGame.TrySave(sim, SaveGame.DefaultPath, out string error)) Log("autosave failed: " + error);
        }

        /// <summary>Renders the current view off screen and keeps it as a photo in the photo book.</summary>
        private void TakePhoto()
        {
            try
            {
                int w = Math.Max(64, surf.Width), h = Math.Max(64, surf.Height);
                if (photoSurf == null || photoSurf.Width != w || photoSurf.Height != h)
                {
                    photoSurf?.Dispose();
                    photoSurf = new OffscreenSurface(gd, w, h);
                }
                rend.RenderPass(photoSurf, sim, false, 0, 0, w, h, true);
                Directory.CreateDirectory(PhotoDirectory);
                string file = Path.Combine(PhotoDirectory, $"foto-{DateTime.Now:yyyyMMdd-HHmmss}-{++photoCount}.png");
                SaveRgbaAsPng(photoSurf.Capture(), w, h, file);
                photoTaken = true;
                sim.PhotoGalleryDirty = true;
                sim.LastCraft = "📸 Foto gemaakt!";
            }
            catch (Exception ex)
            {
                Log("photo failed: " + ex.Message);
                sim.LastCraft = "⚠ Foto mislukt";
            }
        }

        // ---------------------------------------------------------------- demo friends

        private void UpdateDemoPoppetjes(float dt)
        {
            if (demoConfig == null) return;
            var centre = sim.Player.Position;
            sim.RemotePlayers.RemoveAll(p => p.Slot >= 90);
            for (int i = 0; i < demoConfig.Count; i++)
            {
                var friend = demoConfig[i];
                friend.Pos ??= centre + new Vector3(MathF.Cos(friend.SpawnAngle), 0, MathF.Sin(friend.SpawnAngle)) * friend.Radius;
                friend.WaypointTimer -= dt;
                if (friend.WaypointTimer <= 0)
                {
                    // A new spot somewhere on the friend's own ring around the player.
                    float angle = friend.SpawnAngle + (DemoRandom() - 0.5f) * 1.6f;
                    friend.Target = centre + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * friend.Radius;
                    friend.WaypointTimer = 2f + DemoRandom() * 3f;
                }
                var pos = friend.Pos.Value;
                var to = new Vector2(friend.Target.X - pos.X, friend.Target.Z - pos.Z);
                friend.IsMoving = to.Length() > 0.2f;
                if (friend.IsMoving)
                {
                    var step = Vector2.Normalize(to) * MathF.Min(to.Length(), 2.2f * dt);
                    pos += new Vector3(step.X, 0, step.Y);
                    friend.Yaw = MathF.Atan2(to.X, to.Y);
                }
                int gx = (int)MathF.Floor(pos.X), gz = (int)MathF.Floor(pos.Z);
                if (sim.World.InBounds(gx, 0, gz)) pos.Y = sim.World.GroundHeight(gx, gz) + 1;
                friend.Pos = pos;
                friend.EmoteTimer -= dt;
                if (friend.EmoteTimer <= 0)
                {
                    // Wave, dance or a heart, in turn.
                    friend.EmoteIndex = friend.EmoteIndex % 3 + 1;
                    friend.EmoteTimer = 3f + DemoRandom() * 4f;
                }
                sim.RemotePlayers.Add(new NetRemotePlayer
                {
                    Slot = 90 + i, PeerSlot = 90 + i, LocalSlot = 1, Name = friend.Name, Pos = pos, Yaw = friend.Yaw,
                    ColorTile = friend.Color, HatTile = friend.Hat, SkinTile = friend.Skin, HairTile = friend.Hair,
                    EyeTile = friend.Eyes, AccessoryTile = friend.Accessory, CapeTile = friend.Cape,
                    EmoteId = friend.EmoteTimer > 1.5f ? (byte)friend.EmoteIndex : (byte)0,
                });
            }
        }

        // ---------------------------------------------------------------- drawing

        private void ResizeSurface(int clientW, int clientH)
        {
            int rw = Math.Max(64, clientW * settings.RenderScalePct / 100);
            int rh = Math.Max(64, clientH * settings.RenderScalePct / 100);
            if (rw == surf.Width && rh == surf.Height) return;
            surf.Resize(rw, rh);
            Log($"resize {clientW}×{clientH} → {rw}×{rh}");
        }

        /// <summary>One view, or two to four split-screen views, then the window is shown.</summary>
        private void RenderFrame()
        {
            int sw = surf.Width, sh = surf.Height;
            int players = UiRouter.Active(sim) == ScreenId.None ? sim.LocalPlayers : 1;
            if (players <= 1)
            {
                rend.Render(surf, sim, true);
                return;
            }
            int halfX = sw / 2, halfY = sh / 2;
            // The bottom and right views take the odd pixel, so the whole window is covered.
            if (players == 2)
            {
                RenderPlayerPass(sim.Camera, sim.Target, 0, 0, sw, halfY, true, 1);
                RenderPlayerPass(sim.Camera2, sim.Target2, 0, halfY, sw, sh - halfY, false, 2);
            }
            else if (players == 3)
            {
                RenderPlayerPass(sim.Camera, sim.Target, 0, 0, sw, halfY, true, 1);
                RenderPlayerPass(sim.Camera2, sim.Target2, 0, halfY, halfX, sh - halfY, false, 2);
                RenderPlayerPass(sim.Camera3, sim.Target3, halfX, halfY, sw - halfX, sh - halfY, false, 3);
            }
            else
            {
                RenderPlayerPass(sim.Camera, sim.Target, 0, 0, halfX, halfY, true, 1);
                RenderPlayerPass(sim.Camera2, sim.Target2, halfX, 0, sw - halfX, halfY, false, 2);
                RenderPlayerPass(sim.Camera3, sim.Target3, 0, halfY, halfX, sh - halfY, false, 3);
                RenderPlayerPass(sim.Camera4, sim.Target4, halfX, halfY, sw - halfX, sh - halfY, false, 4);
            }
            rend.RenderModalOverlay(surf, sim);
            surf.Present();
        }
    }
}
