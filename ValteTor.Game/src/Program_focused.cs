/*
 * Builds the fruit-storage panel for an oven or train chest, the in-world fruit hint text, and a
 * scripted visual check of the whole bakery flow. FruitContextHintLabel reshapes the Simulation's
 * raw hint, and its null result also gates TryUseFruitContext. TryHandleWorldUseClick and
 * TryHandleWorldContextPromptClick route a use click through cake, fruit and then block or circuit
 * actions, stopping at the first that applies. BuildFruitStorageImage draws the panel into a
 * bitmap and refills the shared static _chestButtons list, whose click handlers later run against
 * the Simulation. ReviewFruitBakeryWorkflow drives a fresh Simulation through empty, baking,
 * blocked, pickup, table, second-player and LAN-guest steps, reporting each result through its
 * check callback and saving PNG frames.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
        /// <summary>
        /// Returns null while a mini-game runs or while player 1 sits in a non-train vehicle.
        /// Otherwise it keeps the headline before the first " · ", then the following parts up to
        /// the first one starting with "Rechtsklik:", and appends the player's own place key.
        /// Example: "Oven · Nog 4 seconden · Rechtsklik: openen" gives "Oven\nNog 4 seconden ·
        /// &lt;key&gt;: gebruiken · Tab: muis vrij" for player 1. Parts after the "Rechtsklik:"
        /// part are dropped as well.
        /// </summary>
        static string FruitContextHintLabel(Simulation sim, int player = 1)
        {
            // && binds tighter than ||, so the vehicle test applies only to player 1; other
            // players keep their hint while driving.
            if (sim.AnyMiniGameActive || player == 1 && sim.InAnyVehicle && !sim.InTrain) return null;
            string raw = sim.FruitInteractionHint(player);
            if (raw == null) return null;
            // The +3 further down skips exactly this three-character separator.
            int headlineEnd = raw.IndexOf(" · ", StringComparison.Ordinal);
            string prefix = headlineEnd < 0 ? raw : raw[..headlineEnd];
            // A train-stop message replaces all further actions, so no use key is offered while
            // the chest cannot be opened.
            if (raw.Contains("Stop de trein", StringComparison.Ordinal)) return prefix + "\nStop de trein om de kist te openen";
            string furtherActions = headlineEnd < 0 ? "" :
                string.Join(" · ", raw[(headlineEnd + 3)..].Split(" · ").TakeWhile(part => !part.StartsWith("Rechtsklik:", StringComparison.Ordinal)));
            string extraActions = furtherActions.Length == 0 ? "" : furtherActions + " · ";
            // The Tab hint only appears for player 1, the only player with a mouse pointer to
            // free.
            return $"{prefix}\n{extraActions}{SplitControls.PlaceKeyFor(player)}: gebruiken{(player == 1 ? " · Tab: muis vrij" : "")}";
        }
        /// <summary>
        /// The train variant names the slot's own interact key, so each split-screen player sees
        /// their own boarding key.
        /// </summary>
        static string FruitStorageHeaderHint(bool train, int slot) => train
            ? $"Speler {slot} · Fruit laden → {SplitControls.InteractKeyFor(slot)} instappen → rijden en stoppen → bij je oven lossen."
            : $"Speler {slot} · 3 vruchten = 1 taart. Bakken gaat hier door; neem de taart daarna mee naar je eigen tafel.";
        /// <summary>
        /// Fruit is used only when a hint would be shown, so the same mini-game and vehicle rules
        /// that hide the hint also block the action.
        /// </summary>
        static bool TryUseFruitContext(Simulation sim, int player = 1, bool requireLook = true) =>
            FruitContextHintLabel(sim, player) != null && sim.TryUseNearbyFruit(player, requireLook);
        /// <summary>
        /// Short-circuit order matters: a cake action wins over fruit, and a block interaction only
        /// happens when neither applied and the ray actually hit something.
        /// </summary>
        static bool TryHandleWorldUseClick(Simulation sim, bool adjusting = false, bool cakePickupModifier = false) =>
            TryHandleCakeUseClick(sim, cakePickupModifier) ||
            TryUseFruitContext(sim) ||
            (sim.Target.Hit && sim.TryInteractBlock(sim.Target.X, sim.Target.Y, sim.Target.Z, adjusting));
        /// <summary>
        /// Handles a pointer-mode click on the drawn prompt rectangle. It returns false when the
        /// pointer is captured, a UI screen is open, no prompt exists, or the click misses, so
        /// other handlers can take it. The prompt priority (cake, then fruit, then circuit
        /// settings) matches the order of the prompt labels read above.
        /// </summary>
        static bool TryHandleWorldContextPromptClick(Simulation sim, int mouseX, int mouseY,
            int viewportW, int viewportH, int surfaceW, int surfaceH,
            (float X, float Y, float W, float H) rect, bool cakePickupModifier = false)
        {
            if (!sim.PointerMode || UiRouter.Active(sim) != ScreenId.None) return false;
            string cakePrompt = CakeContextHintLabel(sim);
            string fruitPrompt = FruitContextHintLabel(sim);
            string circuitPrompt = CircuitSettingsHintLabel(sim);
            if (cakePrompt == null && fruitPrompt == null && circuitPrompt == null) return false;
            // The rectangle is compared in surface coordinates, so the hit test needs both
            // viewport and surface sizes.
            if (!HitBoatBoardPrompt(mouseX, mouseY, viewportW, viewportH, surfaceW, surfaceH, rect)) return false;
            bool handled = cakePrompt != null ? TryHandleCakeUseClick(sim, cakePickupModifier) :
                fruitPrompt != null ? TryUseFruitContext(sim) :
                sim.TryOpenCircuitSettings(sim.Target.X, sim.Target.Y, sim.Target.Z);
            // A visible world prompt click is itself the gameplay capture click.
            // It also avoids ordinary block actions while a hint is active.
            if (handled) sim.PointerMode = false;
            // Returns true even when the action failed, so a click that lands on the prompt is
            // always consumed.
            return true;
        }
        /// <summary>
        /// Before drawing, it resets the shared static button state: _chestButtons is cleared and
        /// set as the button target, so every button drawn here lands in that list. Callers then
        /// find buttons by label after each rebuild. outW and outH simply echo w and h, and the
        /// result is the bitmap's RGBA bytes.
        /// </summary>
        static byte[] BuildFruitStorageImage(
            Simulation sim, int w, int h, out int outW, out int outH)
        {
            outW = w; outH = h;
            _chestImgW = w; _chestImgH = h; _chestButtons.Clear();
            _knopDoel = _chestButtons; _uiHighContrast = sim.HighContrastUi;
            using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            PanelBackground(g, w, h);
            // The train flag switches the title, access rules, status text and the whole bottom
            // row of the panel.
            bool train = sim.ChestPosKey == -24L;
            Dictionary<int, int> chest = null;
            // Clamping keeps the slot in 1..4; a stray 0 becomes 1, so the switch below falls back
            // to the first player.
            int localSlot = Math.Clamp(sim.FruitStorageLocalSlot, 1, 4);
            InfoPanelHeader(g, sim, w, train ? "Treinkist · fruit vervoeren" : "Fruitfabriek · taart bakken",
                FruitStorageHeaderHint(train, localSlot));
            // Two equal columns with a 32 px outer margin and a 12 px gap: for w = 1280, half =
            // 602, the right column starts at 646 and ends at 1248.
            int half = (w - 76) / 2;
            PanelText(g, "Jouw fruit · klik om 1 op te slaan", 32, 140, half, 20f, true, false, 40);
            PanelText(g, train ? "Lading in de treinkist" : "Fruit in de fabriek", 44 + half, 140, half, 20f, true, false, 40);
            // chest stays null when no inventory exists for this key; later reads use ?. and ?? so
            // it counts as empty.
            sim.ChestInventories.TryGetValue(sim.ChestPosKey, out chest);
            var storage = new StorageButtons { g = g, sim = sim, chest = chest };
            void FruitBakeryButton(string label, int x, int y, int bw, int bh, bool available, string reason,
                Action<Simulation, Settings> action, bool primary = false) =>
                storage.DrawStorageButton(x, y, bw, bh, label, available, reason, action, primary);
            var workflow = sim.GetFruitBakeryWorkflow(
                sim.ChestPos.X, sim.ChestPos.Y, sim.ChestPos.Z,
                localSlot);
            // NaN or infinite speed counts as moving; only a live cart at or below 0.5 in absolute
            // speed counts as stopped.
            bool trainStopped = sim.TrainCartAlive && float.IsFinite(sim.TrainCartSpeed) && MathF.Abs(sim.TrainCartSpeed) <= 0.5f;
            var visitorPlayer = localSlot switch
            {
                2 => sim.Player2, 3 => sim.Player3, 4 => sim.Player4, _ => sim.Player
            };
            bool localAccess = workflow.CanAccess;
            // The squared distance limit 20.25 is a 4.5-unit radius, measured from a point 0.8
            // above the visiting player's position to the cart.
            bool atTrain = train &&
                trainStopped &&
                Vector3.DistanceSquared(visitorPlayer.Position + new Vector3(0f, 0.8f, 0f), sim.TrainCartPos) <= 20.25f;
            // The train chest can be managed only from beside a stopped cart, while the oven
            // relies on the workflow's own access rule.
            bool canManage = train ? atTrain : localAccess;
            // For the train, a moving cart is reported before distance, so the player is told to
            // stop first.
            string accessMessage = train
                ? (!trainStopped ? "Stop eerst de trein" : "Kom dichterbij")
                : workflow.AccessReason;
            for (int row = 0; row < 4; row++)
            {
                // The four fruit item ids start at Item.Appel. Rows are 78 px
                // apart, starting at y = 202.
                int item = (int)Item.Appel + row, y = 202 + row * 78;
                // Bag and storage counts for this fruit; a missing chest reads as 0.
                int player = sim.Inventory.GetValueOrDefault(item), store = chest?.GetValueOrDefault(item) ?? 0;
                // Deposit needs access, at least one fruit in the bag and storage below 9999. The
                // reason is the first failing condition in that order. Width half − 126 leaves a
                // 12 px gap before the 114 px Eat button.
                FruitBakeryButton($"{CraftingDb.ItemNames[item]} ×{player} →", 32, y, half - 126, 60,
                    canManage && player > 0 && store < 9999, !canManage ? accessMessage : player <= 0 ? "Je tas is leeg" : "Opslag is vol",
                    (s,_) => s.ChestDepositOne(item));
                // Eating needs no chest access, only fruit in the bag. It uses the slot current at
                // click time and marks the chest dirty so the panel is rebuilt.
                FruitBakeryButton("Eet 1", 32 + half - 114, y, 114, 60, player > 0, "Geen fruit",
                    (s,_) => { s.TryEatFruit(item, s.FruitStorageLocalSlot); s.ChestDirty = true; });
                // Withdraw mirrors deposit with the 9999 limit on the bag side.
                FruitBakeryButton($"← {CraftingDb.ItemNames[item]} ×{store}", 44 + half, y, half, 60,
                    canManage && store > 0 && player < 9999, !canManage ? accessMessage : store <= 0 ? "Opslag is leeg" : "Je tas is vol",
                    (s,_) => s.ChestWithdrawOne(item));
            }
            // Later assignments override earlier ones, so the priority is: waiting for host, then
            // already carrying a cake, then cake ready, then the workflow status. The host-wait
            // text applies to the train too.
            string status = train
                ? "Stop bij je oven of de losplaats naast de fabriekhal. De lading reist mee op de wagon."
                : workflow.Status;
            if (!train && CakeEating.IsFruitCake(workflow.OutputBlock))
                status = $"Taart klaar · {CakeEating.Portions(workflow.OutputBlock)} punten. Kies Taart meenemen; {SplitControls.PlaceKeyFor(localSlot)} op je eigen tafel zet hem neer.";
            if (!train && sim.HasCarriedCake(localSlot))
                status = "Je draagt al een taart. Zet die eerst neer op je eigen tafel.";
            if (sim.CakeCarryAwaitingHost(localSlot))
                status = "De host bevestigt je taartactie… even wachten.";
            PanelText(g, status, 34, 526, w - 68, 18f, false, true, 60);

            // hasStored treats a null chest as empty, because null > 0 is false.
            bool hasBackpack = Enumerable.Range((int)Item.Appel, 4).Any(item => sim.Inventory.GetValueOrDefault(item) > 0);
            bool hasStored = Enumerable.Range((int)Item.Appel, 4).Any(item =>
                chest?.GetValueOrDefault(item) > 0);
            FruitBakeryButton("Fruit uit mijn tas opslaan", 32, 596, half, 58, canManage && hasBackpack,
                !canManage ? accessMessage : "Geen fruit om op te slaan", (s,_) => s.ChestDepositAll());
            FruitBakeryButton("Fruit uit de opslag meenemen", 44 + half, 596, half, 58, canManage && hasStored,
                !canManage ? accessMessage : "Geen fruit om mee te nemen", (s,_) => s.ChestWithdrawAll());
            // Only the oven gets the delivery and bake or take buttons; the train panel shows a
            // building hint in that row instead.
            if (!train)
            {
                FruitBakeryButton("Lading uit trein lossen", 32, 676,
                    half, 60, workflow.CanDeliver, workflow.DeliverReason,
                    (s,_) => { s.TryDeliverTrainFruit(s.ChestPos.X, s.ChestPos.Y, s.ChestPos.Z, s.FruitStorageLocalSlot); s.ChestDirty = true; });
                bool cake = CakeEating.IsFruitCake(workflow.OutputBlock);
                // Taking needs a finished cake, oven access, an empty hand and no pending host
                // request. The reason text checks those conditions in the same order, ending with
                // the host wait.
                bool canTake = cake && localAccess && !sim.HasCarriedCake(localSlot) && !sim.CakeCarryAwaitingHost(localSlot);
                FruitBakeryButton(cake ? "Taart meenemen" : "Taart bakken · 3 fruit",
                    44 + half,
                    676,
                    half, 60, cake ? canTake : workflow.CanBake,
                    cake ? sim.HasCarriedCake(localSlot) ? "Zet je gedragen taart eerst neer" :
                        !localAccess ? "Kom dichterbij met vrij zicht" :
                        "Wacht op de host" : workflow.BakeReason,
                    cake ? (s,_) => { if (s.TryTakeCakeFromOpenBakery()) UiRouter.ResumeGameplay(s); s.ChestDirty = true; } : (s,_) => { s.TryStartFruitBake(s.ChestPos.X, s.ChestPos.Y, s.ChestPos.Z, s.FruitStorageLocalSlot); s.ChestDirty = true; }, true);
            }
            else
                PanelText(g, "Bouwboek → Fabriek: Fruitfabriekhal om binnen te lopen, fruitplanten, eigen rails en de Trein met kist.", 34,
                    684, w - 68, 17f, false, true, 54);
            return BitmapToRgba(bmp, w, h);
        }
        /// <summary>
        /// Maps a long workflow reason to a short label for a narrow button; the first match wins.
        /// "Nog " keeps the text up to the first period, e.g. "Nog 2 fruit. Leg meer" gives "Nog 2
        /// fruit". The order matters: "geen fruittrein" would also match the case-insensitive "geen
        /// fruit", and "Kom dichterbij met vrij zicht" would also match "dichter".
        /// </summary>
        static string FruitStorageShortReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "Niet beschikbaar";
            if (reason.Equals("Geen fruit", StringComparison.OrdinalIgnoreCase)) return "Geen fruit";
            if (reason.Contains("Nog ", StringComparison.Ordinal)) return reason.Split('.')[0];
            if (reason.Contains("oven bakt al", StringComparison.Ordinal)) return "Bakken loopt · wacht op de taart";
            if (reason.Contains("te ver", StringComparison.Ordinal)) return "Parkeer de trein binnen 7 meter";
            if (reason.Contains("Stop de trein", StringComparison.Ordinal)) return "Stop eerst de trein";
            if (reason.Contains("geen fruittrein", StringComparison.Ordinal)) return "Breng je fruittrein naar de oven";
            if (reason.Contains("geen fruit", StringComparison.OrdinalIgnoreCase)) return "Geen fruit om te verplaatsen";
            if (reason.Contains("ovenbalie", StringComparison.Ordinal)) return "Maak de ovenbalie eerst vrij";
            if (reason.Contains("vol voor", StringComparison.Ordinal)) return "Ovenopslag vol · neem fruit mee";
            if (reason.Contains("vrij zicht", StringComparison.Ordinal)) return "Kom dichterbij met vrij zicht";
            if (reason.Contains("dichter", StringComparison.Ordinal)) return "Kom dichter bij de oven";
            return reason;
        }
        /// <summary>
        /// Builds an isolated scene: vehicles, entities and remote players are cleared, weather is
        /// locked clear, and a flat area is laid out with grass at y = 40 over x 196..222 and z
        /// 196..220. The bakery stands at (208, 41, 208) and a table at (213, 41, 209). The
        /// first-person hand setting is restored at the end.
        /// </summary>
        static void ReviewFruitBakeryWorkflow(GraphicsDevice device, WorldRenderer renderer,
            OffscreenSurface surface, int width, int height, string folder, string profile,
            Action<bool, string> check)
        {
            // Looks up a button by exact label in the most recently built panel, so a Prepare or
            // Activate must come first.
            UiButton Button(string label) => _chestButtons.FirstOrDefault(b => b.Label == label);
            var sim = new Simulation(20261028, 96, 1);
            var settings = new Settings();
            bool priorHand = renderer.ShowFirstPersonHand;
            renderer.ShowFirstPersonHand = true;
            AuditAllesDicht(sim);
            sim.CircuitSettingsOpen = false;
            sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
            sim.Entities.Clear(); sim.Particles.Clear(); sim.SkyRings.Clear(); sim.ChallengeRings.Clear();
            sim.DockedBoats.Clear(); sim.RemotePlayers.Clear();
            sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.77f;
            sim.ResetFruitLogisticsForLoad(); sim.Inventory.Clear();
            sim.World.EnsureArea(196, 196, 222, 220);
            for (int z = 196; z <= 220; z++) for (int x = 196; x <= 222; x++) for (int y = 0; y < sim.World.Height; y++)
                    sim.World.Set(x, y, z, y < 40 ? BlockType.Dirt : y == 40 ? BlockType.Grass : BlockType.Air);
            sim.World.Set(208, 41, 208, BlockType.FruitBakkerij); sim.RegisterFruitSite(208, 41, 208);
            sim.World.Set(213, 41, 209, BlockType.Tafel); sim.Player.Spawn(new Vector3(210, 41, 211.5f)); sim.Player.Flying = false;
            sim.HotbarIndex = PlaceableRegistry.IndexOfBlock(BlockType.Lamp);
            // A 1×1 image replaces the renderer's interact hint so no earlier hint shows in the
            // frames.
            byte[] oldHint = new byte[4]; renderer.SetInteractHintImage(oldHint, 1, 1);
            // Player 1 is respawned at an offset from p before the aim is computed.
            void Aim(Vector3 p, int slot)
            {
                sim.Player.Spawn(p - new Vector3(8, 0.8f, 12.5f));
                // The slot looks from its own player's eye; the ray reaches at least the aim point.
                var eye = (slot == 2 ? sim.Player2 : sim.Player).Eye;
                var view = slot == 2 ? sim.Camera2 : sim.Camera;
                view.Eye = eye;
                // Yaw is atan2(dx, dz) from the eye to p.
                view.Yaw = MathF.Atan2(p.X - eye.X, p.Z - eye.Z);
                // Pitch is atan2 of height over horizontal distance; the 0.25 floor keeps the
                // angle finite when the eye is almost straight above p.
                view.Pitch = MathF.Atan2(p.Y - eye.Y, MathF.Max(0.25f, Vector2.Distance(new Vector2(eye.X, eye.Z), new Vector2(p.X, p.Z))));
                var hit = VoxelRay.Cast(sim.World, view.Eye, view.Forward, MathF.Max(sim.Reach, Vector3.Distance(eye, p) + 1f));
                // The adjusted view and ray hit become that slot's camera and target, which the
                // click and hint code read.
                if (slot == 2) { sim.Camera2 = view; sim.Target2 = hit; } else { sim.Camera = view; sim.Target = hit; }
            }
            Aim(new Vector3(208.5f, 41.5f, 208.5f), 1);
            check(TryHandleWorldUseClick(sim) && sim.FruitStorageOpen, "rightclick-opens-real-oven-menu");
            check(FruitStorageShortReason("Geen fruit") == "Geen fruit", "empty-eat-reason-stays-short-for-narrow-button");
            Review("01-leeg-met-duidelijke-redenen", true);
            check((Button("Eet 1")?.OnClick == null) && (Button("Fruit uit mijn tas opslaan")?.OnClick == null) && (Button("Fruit uit de opslag meenemen")?.OnClick == null) && (Button("Taart bakken · 3 fruit")?.OnClick == null), "empty-stock-actions-are-unavailable");
            // A disabled button has no OnClick, so Activate returns false and the eaten count must
            // stay the same.
            int eaten = sim.FruitEaten; Activate("Eet 1"); check(sim.FruitEaten == eaten, "disabled-hitbox-cannot-eat-missing-fruit");
            var chest = sim.ChestInventories[sim.ChestPosKey];
            // 9999 on both sides hits both transfer limits; only buttons whose label names the
            // apple are checked, so "Eet 1" is excluded.
            sim.Inventory[(int)Item.Appel] = 9999; chest[(int)Item.Appel] = 9999; Prepare();
            check(_chestButtons.Where(b => b.Label.Contains(CraftingDb.ItemNames[(int)Item.Appel], StringComparison.Ordinal)).All(b => b.OnClick == null), "full-bag-and-storage-disable-both-transfer-directions");
            sim.Inventory.Clear(); chest.Clear();
            // Speed 1 is above the 0.5 stop threshold, so delivery must report the stop reason.
            sim.TrainCartAlive = true; sim.TrainCartPos = new Vector3(205, 41.4f, 208); sim.TrainCartSpeed = 1f;
            sim.TrainFruitCargo[(int)Item.Appel] = 3; Prepare();
            check(Button("Lading uit trein lossen")?.OnClick == null && Model().DeliverReason.Contains("Stop de trein", StringComparison.Ordinal), "moving-train-delivery-is-disabled-with-stop-reason");
            // At x = 199 the cart is 9 blocks from the oven's x; at 205 further down it is 3.
            sim.TrainCartSpeed = 0f; sim.TrainCartPos = new Vector3(199, 41.4f, 208); Prepare();
            check(Button("Lading uit trein lossen")?.OnClick == null && Model().DeliverReason.Contains("te ver", StringComparison.Ordinal), "far-train-delivery-is-disabled-with-parking-reason");
            sim.TrainCartPos = new Vector3(205, 41.4f, 208); Prepare();
            check(Activate("Lading uit trein lossen") && Model().StoredFruit == 3 && sim.TrainFruitCargo.GetValueOrDefault((int)Item.Appel) == 0,
                "actual-enabled-delivery-button-loads-three-fruits-into-oven");
            Prepare(); check(Activate("Taart bakken · 3 fruit") && Model().Running && sim.FruitStorageOpen, "actual-bake-button-keeps-storage-open");
            // While any menu owns the frame, the player and all other world state remain
            // frozen, but the oven's real countdown is generic and continues. This keeps
            // kitchen and factory behavior consistent without giving up menu/input pause.
            Vector3 bakePlayer = sim.Player.Position;
            // 250 frames of 1/60 s are about 4.17 s of open-menu time; the check expects 4 seconds
            // left and the player not moved despite MoveS.
            int beforeSeconds = Model().SecondsRemaining;
            check(GameFramePolicy.SimulationDelta(1f / 60f, true, false) == 0f, "menu-keeps-world-movement-paused");
            Step(60, true); check(Model().SecondsRemaining == beforeSeconds, "explicit-pause-stops-oven-clock");
            sim.ChestDirty = false; Step(250, false);
            check(Model().SecondsRemaining == 4 && sim.ChestDirty && sim.Player.Position == bakePlayer, "open-menu-clock-counts-down-and-refreshes-status");
            Review("02-bakken-gaat-in-opslag-door", true);
            check(Button("Taart bakken · 3 fruit")?.OnClick == null, "running-oven-cannot-start-again");
            check(FruitContextHintLabel(sim)?.Contains("4 seconden", StringComparison.Ordinal) ?? false, "world-hint-keeps-fresh-countdown");
            // Filling (208, 42, 209) occupies the output spot, so a finished bake must stay
            // pending rather than be lost.
            sim.World.Set(208, 42, 209, BlockType.Dirt); Step(250, false);
            check(Model().Blocked && Model().Running && !Model().CanBake, "blocked-output-preserves-finished-cake");
            Review("03-balie-bezet-met-uitleg", true);
            check(Button("Taart bakken · 3 fruit")?.OnClick == null, "blocked-output-button-is-unavailable");
            // One frame after freeing the counter is enough for the cake to appear.
            sim.World.Set(208, 42, 209, BlockType.Air); Step(1, false);
            check(Model().OutputBlock == BlockType.FruitCake && !Model().Running, "freeing-counter-finishes-real-six-point-cake");
            Aim(new Vector3(208.5f, 41.5f, 208.5f), 1);
            check(FruitContextHintLabel(sim)?.Contains("6 punten", StringComparison.Ordinal) ?? false, "world-hint-explains-ready-cake");
            Review("04-klaar-taart-meenemen", true);
            // Taking must close the menu, release the pointer, put exactly a FruitCake in hand and
            // leave the counter empty.
            check(Activate("Taart meenemen") && UiRouter.Active(sim) == ScreenId.None && !sim.PointerMode &&
                sim.CakeCarryBlockForLocal() == BlockType.FruitCake && sim.World.Get(208, 42, 209) == BlockType.Air,
                "actual-ready-button-closes-menu-and-carries-exact-cake");
            Review("05-rechtstreeks-in-je-hand", false);
            Aim(sim.Player.Eye + Vector3.UnitZ * 10f, 1);
            // With no menu open, 45 frames of MoveS must move the player more than 2 units while
            // the cake stays in hand.
            for (int i = 0; i < 45; i++) sim.Update(new FrameInput { HotbarSet = -1, MoveS = 1 }, 1f / 60f);
            check(Vector3.Distance(bakePlayer, sim.Player.Position) > 2f && sim.CakeCarryBlockForLocal() == BlockType.FruitCake, "ordinary-walking-preserves-cake-in-hand");
            // Aiming just below the table top makes the hit face's neighbour cell (213, 42, 209)
            // the placement spot.
            Aim(new Vector3(213.5f, 41.99f, 209.5f), 1);
            check(sim.Target.Hit && sim.Target.NX == 213 && sim.Target.NY == 42 && sim.Target.NZ == 209,
                "ordinary-ray-selects-own-tabletop");
            check(TryHandleWorldUseClick(sim) && sim.World.Get(213, 42, 209) == BlockType.FruitCake && !sim.HasCarriedCake(),
                "ordinary-rightclick-places-cake-on-own-real-table");
            Aim(new Vector3(213, 42, 209) + CakeEating.BiteTarget(BlockType.FruitCake), 1);
            Review("06-op-je-eigen-tafel", false);
            // One click on the placed cake turns FruitCake into FruitCake5.
            check(TryHandleWorldUseClick(sim) && sim.World.Get(213, 42, 209) == BlockType.FruitCake5,
                "table-cake-eats-one-real-point-at-a-time");
            sim.LocalPlayers = 2; sim.Player2.Spawn(new Vector3(210, 41, 211.5f)); sim.Player2.Flying = false;
            Aim(new Vector3(208.5f, 41.5f, 208.5f), 2);
            string p2Hint = FruitContextHintLabel(sim, 2);
            check(p2Hint?.Contains(SplitControls.PlaceKeyFor(2) + ": gebruiken", StringComparison.Ordinal) == true &&
                !p2Hint.Contains("Rechtsklik", StringComparison.Ordinal), "p2-world-hint-uses-own-action-key");
            // The stopped cart is moved onto player 2's spawn so the train chest is within reach
            // for that slot.
            sim.TrainCartSpeed = 0f; sim.TrainCartPos = new Vector3(210, 41.4f, 211.5f);
            check(sim.TryOpenTrainFruitChest(2), "p2-opens-own-nearby-train-storage");
            check(FruitStorageHeaderHint(true, 2).Contains(SplitControls.InteractKeyFor(2) + " instappen", StringComparison.Ordinal),
                "p2-storage-instructions-use-own-boarding-key");
            Review("07-speler-twee-eigen-toetsen", true);
            UiRouter.ResumeGameplay(sim);
            sim.LocalPlayers = 1;

            // As a LAN guest, a cake pickup waits for the host's acknowledgement and
            // blocks eating or building until the host snapshot confirms it.
            sim.SetLanRaceRole(false, true, 2);
            // The snapshot matches this world's identity and carries one cake-carry state for this
            // visitor with every block Air, which reads as an empty hand.
            var empty = new NetSnapshot { HasWorldIdentity = true, ProtocolVersion = NetProtocol.CurrentVersion,
                WorldSeed = sim.World.Seed, WorldHeight = sim.World.Height,
                WorldBaselineFingerprint = sim.World.GeneratedBaselineFingerprint,
                HasCakeCarryState = true, CakeCarryRevision = 1 };
            empty.CakeCarryStates.Add(new NetCakeCarryState(sim.FigureVisitorIdentity, 2, 0,
                BlockType.Air, BlockType.Air, BlockType.Air, BlockType.Air, ""));
            check(sim.ApplyNetworkCakeCarrySnapshot(empty), "guest-receives-authoritative-empty-hand");
            Aim(new Vector3(213, 42, 209) + CakeEating.BiteTarget(BlockType.FruitCake5), 1);
            // The pickup modifier turns the click into a pickup request that waits for the host,
            // leaving the hand empty.
            check(TryHandleWorldUseClick(sim, false, cakePickupModifier: true) && sim.CakeCarryAwaitingHost(1) && !sim.HasCarriedCake(),
                "guest-pickup-awaits-host-with-empty-hand");
            int preEat = sim.CakeBites, preBuild = sim.PlaceCount;
            // A plain click is still consumed, but it must neither bite nor build, and exactly one
            // request stays pending.
            check(TryHandleWorldUseClick(sim) && sim.CakeBites == preEat && sim.PlaceCount == preBuild &&
                sim.World.Get(213, 42, 209) == BlockType.FruitCake5 && sim.PendingCakeCarryRequestCount == 1,
                "game-route-pending-click-cannot-eat-or-build-before-host-ack");
            check(CakeContextActionChip(CakeContextHintLabel(sim)) == "EVEN WACHTEN", "pending-hint-displays-wait-action");
            Review("08-gast-wacht-op-bevestiging", false);
            sim.SetLanRaceRole(false, false, 1);
            renderer.ShowFirstPersonHand = priorHand;

            // Rebuilding the panel refreshes _chestButtons so lookups reflect the current state.
            void Prepare()
            {
                BuildFruitStorageImage(sim, width, height, out _, out _);
            }
            void Review(string step, bool menu)
            {
                // The storage panel is the chest screen's picture; without a menu the frame is
                // the game alone.
                bool wasOpen = sim.ChestOpen;
                // Only menu steps upload a fresh panel image; ChestOpen is set for the render and
                // then put back, so taking a picture leaves the menu state unchanged.
                if (menu)
                {
                    var raw = BuildFruitStorageImage(sim, width, height, out int iw, out int ih);
                    renderer.SetChestImage(raw, iw, ih);
                }
                sim.ChestOpen = menu;
                for (int pass = 0; pass < 2; pass++)
                    renderer.RenderPass(surface, sim, true, 0, 0, width, height, true, true, 1);
                sim.ChestOpen = wasOpen;
                // Each frame is saved as "<profile>-<step>.png" in the folder.
                SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(folder, $"{profile}-{step}.png"));
            }
            // Returns false for a missing or disabled button. Otherwise it runs the handler with
            // the shared settings and rebuilds the panel, so later lookups see the new labels and
            // states.
            bool Activate(string label)
            {
                Prepare(); var b = Button(label); if (b == null || b.OnClick == null) return false;
                b.OnClick(sim, settings); sim.ChestDirty = true; Prepare(); return true;
            }
            // Always reads the workflow for slot 1 at the open chest's position.
            FruitBakeryWorkflow Model() => sim.GetFruitBakeryWorkflow(sim.ChestPos.X, sim.ChestPos.Y, sim.ChestPos.Z, 1);
            // Frames as the game loop runs them: the world holds still under the open storage
            // panel while the oven keeps baking, unless the game is explicitly paused.
            void Step(int count, bool paused)
            {
                for (int i = 0; i < count; i++)
                {
                    // MoveS is held on every frame, so any movement that leaks through the paused
                    // simulation delta would show up as a changed player position.
                    sim.Update(new FrameInput { HotbarSet = -1, MoveS = 1f }, GameFramePolicy.SimulationDelta(1f / 60f, sim.FruitStorageOpen, false));
                    sim.AdvancePausedFruitStorage(GameFramePolicy.BakeryMenuDelta(1f / 60f, true, paused, sim.FruitStorageOpen, false));
                }
            }
        }
}
