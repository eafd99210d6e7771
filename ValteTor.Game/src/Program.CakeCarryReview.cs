/*
 * Runs a scripted cake-carry review: it builds a flat stone-and-grass patch, bakes a fruit cake
 * from apples at a chest bakery, eats two bites, picks up the rest with the pickup modifier,
 * walks, sets it on another table and eats more, then has players 2 to 4 each pick up their own
 * cake. Each step reports a pass or fail with a label through `check`, and `Shot` renders the
 * chosen player's view to a PNG in `folder`. `Focus` aims a player's camera and target ray at a
 * point. `Shot` swaps that player's camera and target into the primary slots while rendering and
 * restores them afterwards.
 */
global using ValteTor.Core;
global using ValteTor.Render;
using System;
using System.Linq;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Bakes a fruit cake in a real bakery, eats two bites, picks the rest up with
    /// Shift+right-click, walks with it, puts it down on another table and checks
    /// that every further local player picks up a cake with their own modifier input.
    /// </summary>
    private static void ReviewCakeCarry(GraphicsDevice device, WorldRenderer renderer, OffscreenSurface surface, int width, int height, string folder, string profile, Action<bool, string> check)
    {
        var sim = new Simulation(20261026, 0x60, 1);
        // Saved so the first-person hand setting can be put back after the last review step.
        bool oldHand = renderer.ShowFirstPersonHand;
        renderer.ShowFirstPersonHand = true;
        AuditAllesDicht(sim);
        sim.CircuitSettingsOpen = false;
        sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
        // Removes entities, particles, rings, boats and remote players so only the cake, players
        // and placed blocks take part in the checks and frames.
        sim.Entities.Clear(); sim.Particles.Clear(); sim.SkyRings.Clear(); sim.ChallengeRings.Clear(); sim.DockedBoats.Clear(); sim.RemotePlayers.Clear();
        sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
        // Clear locked weather and a fixed time of day keep the screenshots comparable.
        sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false; sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.77f; sim.ResetFruitLogisticsForLoad();
        sim.Inventory.Clear();
        int cx = 208, cy = 41, cz = 208;
        // These bounds match the fill loop below: x from cx-12 to cx+14 and z from cz-12 to cz+14.
        sim.World.EnsureArea(cx - 12, cz - 12, cx + 14, cz + 12);
        // Every column gets stone below y 37, grass at 37 and air above, so nothing remains from
        // terrain generation.
        for (int z = cz - 12; z <= cz + 12; z++) for (int x = cx - 12; x <= cx + 14; x++) for (int y = 0; y < sim.World.Height; y++) sim.World.Set(x, y, z, y < 37 ? BlockType.Stone : y == 37 ? BlockType.Grass : BlockType.Air);
        // The cake is expected at (cx, cy, cz), on top of this stone. The Kist behind it acts as
        // the bakery, and the Tafel five blocks east is the second table.
        sim.World.Set(cx, cy - 1, cz, BlockType.Stone);
        sim.World.Set(cx + 5, cy - 1, cz, BlockType.Tafel);
        sim.World.Set(cx, cy - 1, cz - 1, BlockType.Kist);
        sim.Player.Spawn(new System.Numerics.Vector3(cx + 0.5f, 40f, cz - 2.5f)); sim.Player.Flying = false;
        // Selecting gold makes a stray placement visible as a wrong block, so the checks can tell
        // a cake action from building.
        sim.HotbarIndex = PlaceableRegistry.IndexOfBlock(BlockType.Gold); sim.Inventory[(int)Item.Appel] = 3;
        // Player 1 opens the bakery. The deposit then moves the three apples into it before the
        // bake starts.
        check(sim.TryOpenFruitBakery(cx, cy - 1, cz - 1, 1), "real-factory-opens");
        sim.ChestDepositAll();
        check(sim.TryStartFruitBake(cx, cy - 1, cz - 1, 1), "three-fruits-start-real-bake");
        sim.ChestOpen = false;
        // One 8-second logistics step, after which the next check requires the cake block to
        // exist.
        sim.UpdateFruitLogistics(8.0f);
        check(sim.World.Get(cx, cy, cz) == BlockType.FruitCake, "factory-produces-carryable-fruit-cake");

        check(sim.TryEatCake(cx, cy, cz, 1), "first-real-bite");
        // A 0.31 s frame runs between bites, and the pickup check below expects four points left
        // after two bites.
        sim.Update(new FrameInput { HotbarSet = -1 }, 0.31f);
        check(sim.TryEatCake(cx, cy, cz, 1), "second-real-bite");
        sim.Update(new FrameInput { HotbarSet = -1 }, 0.31f);
        // Aims at the bite point of a four-point cake so that the hint and the click both address
        // this cake.
        Focus(new System.Numerics.Vector3(cx, cy, cz) + CakeEating.BiteTarget(BlockType.FruitCake4), 1);
        check(CakeContextHintLabel(sim, 1)?.Contains("Shift+rechtsklik: meenemen", StringComparison.Ordinal) == true, "factory-cake-explains-real-pickup-gesture");
        // With cakePickupModifier true this is the Shift route. The cake cell must become air, and
        // the carried block must still be FruitCake4.
        check(TryHandleWorldUseClick(sim, adjusting: false, cakePickupModifier: true) && sim.World.Get(cx, cy, cz) == BlockType.Air && sim.CakeCarryBlockForLocal(1) == BlockType.FruitCake4,
            "actual-Shift-rightclick-picks-up-exact-four-point-cake");
        Shot("01-vier-punten-in-je-hand", 1, false);

        var before = sim.Player.Position;
        Focus(sim.Player.Eye + System.Numerics.Vector3.UnitZ * 10f, 1);
        // 45 frames at 1/60 s give 0.75 s of walking. The check requires more than 2 units of
        // movement and the same four-point cake in hand.
        for (int i = 0; i < 45; i++) sim.Update(new FrameInput { HotbarSet = -1, MoveS = 1f }, 1 / 60f);
        check(System.Numerics.Vector3.Distance(before, sim.Player.Position) > 2f && sim.CakeCarryBlockForLocal(1) == BlockType.FruitCake4,
            "ordinary-walking-carries-same-cake-without-regrowing-it");
        Shot("02-lopen-met-de-taart", 1, false);

        // Aiming 0.01 below the table's top edge makes the ray hit its top face, so the cell
        // beside the hit is (cx+5, cy, cz).
        Focus(new(cx + 5.5f, cy - 0.01f, cz + 0.5f), 1);
        check(sim.Target.Hit && sim.Target.NX == cx + 5 && sim.Target.NY == cy && sim.Target.NZ == cz, "ordinary-ray-selects-free-tabletop");
        // With gold selected, a plain right-click must place the carried cake in that cell rather
        // than build, and must leave the hand empty.
        check(TryHandleWorldUseClick(sim, adjusting: false, cakePickupModifier: false) && sim.World.Get(cx + 5, cy, cz) == BlockType.FruitCake4 && !sim.HasCarriedCake(1), "ordinary-rightclick-places-carried-four-point-cake-before-building");
        var tableMesh = ChunkMesher.BuildItemPreview(BlockType.Tafel, device.Atlas); var placedMesh = ChunkMesher.BuildItemPreview(BlockType.FruitCake4, device.Atlas);
        // The table preview's highest vertex must sit at 1.0 and the cake preview's lowest at
        // 0.01, which leaves a 0.01 gap.
        check(MathF.Abs(tableMesh.Opaque.Max(v => v.Pos.Y) - 1.0f) < 1e-5f && MathF.Abs(placedMesh.Opaque.Min(v => v.Pos.Y) - 0.01f) < 1e-5f,
            "real-tabletop-meets-cake-plate-with-only-one-centimetre-render-clearance");
        Focus(new System.Numerics.Vector3(cx + 5, cy, cz) + CakeEating.BiteTarget(BlockType.FruitCake4), 1);
        Shot("03-neergezet-op-andere-tafel", 1, false);
        // A plain click on the placed cake now eats from it, so FruitCake4 becomes FruitCake3.
        check(TryHandleWorldUseClick(sim, adjusting: false, cakePickupModifier: false) && sim.World.Get(cx + 5, cy, cz) == BlockType.FruitCake3,
            "placed-cake-still-eats-one-point-at-a-time");
        Focus(new System.Numerics.Vector3(cx + 5, cy, cz) + CakeEating.BiteTarget(BlockType.FruitCake3), 1); Shot("04-na-volgende-hap", 1, false);
        sim.Update(new FrameInput { HotbarSet = -1 }, 0.31f);
        Focus(new System.Numerics.Vector3(cx + 5, cy, cz) + CakeEating.BiteTarget(BlockType.FruitCake3), 1);
        // The adjusting route without the modifier must eat again, taking the cake from 3 to 2
        // points, and must not pick the cake up.
        check(TryHandleWorldUseClick(sim, adjusting: true, cakePickupModifier: false) && !sim.HasCarriedCake(1) && sim.World.Get(cx + 5, cy, cz) == BlockType.FruitCake2,
            "Ctrl-adjusting-route-does-not-become-Shift-pickup");

        // Each further local player picks up a cake with their own input.
        sim.LocalPlayers = 4; sim.HudEssentialsMode = false; sim.HudControlsHintEnabled = true;
        // Each further player gets their own column, at x 212, 214 or 216.
        foreach (var (id, px) in new[] { (2, 212), (3, 214), (4, 216) })
        {
            var p = id == 2 ? sim.Player2 : id == 3 ? sim.Player3 : sim.Player4;
            p.Spawn(new(px + 0.5f, 40f, cz - 2.5f)); p.Flying = false;
            // Each player gets a different remaining size (5, 3 or 1 points), and the carried
            // block must match that size exactly.
            var freshCake = id == 3 ? BlockType.FruitCake3 : id == 4 ? BlockType.FruitCake1 : BlockType.FruitCake5;
            sim.World.Set(px, cy - 1, cz, BlockType.Stone); sim.World.Set(px, cy, cz, freshCake);
            // Crouch is held by every player and Sprint only by player 2. This frame runs without
            // Place, before the aim and the hint check.
            var hold = new FrameInput { HotbarSet = -1, Sprint = id == 2, Crouch = true };
            switch (id)
            {
                case 2: sim.UpdatePlayer2(ref hold, 1 / 60f); break;
                case 3: sim.UpdatePlayer3(ref hold, 1 / 60f); break;
                case 4: sim.UpdatePlayer4(ref hold, 1 / 60f); break;
            }
            Focus(new System.Numerics.Vector3(px, cy, cz) + CakeEating.BiteTarget(freshCake), id);
            // The hint must name the key returned by CakePickupKeyFor for this player.
            check(CakeContextHintLabel(sim, id)?.Contains(CakePickupKeyFor(id) + ": meenemen", StringComparison.Ordinal) == true, $"p{id}/own-pickup-modifier-is-visible");
            // Same modifier inputs plus Place; this frame must move the cake from the world into
            // the player's hand.
            var use = new FrameInput { HotbarSet = -1, Place = true, Sprint = id == 2, Crouch = true };
            switch (id)
            {
                case 2: sim.UpdatePlayer2(ref use, 1 / 60f); break;
                case 3: sim.UpdatePlayer3(ref use, 1 / 60f); break;
                case 4: sim.UpdatePlayer4(ref use, 1 / 60f); break;
            }
            check(sim.CakeCarryBlockForLocal(id) == freshCake && sim.World.Get(px, cy, cz) == BlockType.Air,
                $"p{id}/ordinary-own-modifier-input-picks-up-exact-rest");
            // Builds the player's split-screen label so the HUD screenshot shows it.
            int lw, lh; var label = BuildSplitLabelImage(id, out lw, out lh, sim); renderer.SetSplitLabelImage(id, label, lw, lh);
            Shot($"05-p{id}-eigen-hand-en-toets", id, true);
        }
        // The next review continues with this same simulation and its four local players.
        ReviewSelectedItemsInHand(device, renderer, surface, sim, width, height, folder, profile, check);
        renderer.ShowFirstPersonHand = oldHand;

        // The local player looks from their eyes at the point; their aim (target) follows the
        // same ray, reaching at least the point.
        void Focus(System.Numerics.Vector3 point, int player)
        {
            var body = player switch { 2 => sim.Player2, 3 => sim.Player3, 4 => sim.Player4, _ => sim.Player };
            var camera = player switch { 2 => sim.Camera2, 3 => sim.Camera3, 4 => sim.Camera4, _ => sim.Camera };
            var eye = body.Eye;
            var look = point - eye;
            camera.Eye = eye;
            camera.Yaw = MathF.Atan2(look.X, look.Z);
            // The horizontal length is at least 0.25, so pitch stays short of vertical: looking
            // straight down (0, -1, 0) gives atan2(-1, 0.25), about -76°.
            camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.25f, new System.Numerics.Vector2(look.X, look.Z).Length()));
            // The ray reaches at least the player's reach, or one unit past the point if that is
            // farther, so the target cannot fall short of the point.
            var hit = VoxelRay.Cast(sim.World, camera.Eye, camera.Forward, MathF.Max(sim.Reach, look.Length() + 1f));
            // The aimed camera and the ray hit are written back into that player's own slots.
            switch (player)
            {
                case 2: sim.Camera2 = camera; sim.Target2 = hit; break;
                case 3: sim.Camera3 = camera; sim.Target3 = hit; break;
                case 4: sim.Camera4 = camera; sim.Target4 = hit; break;
                default: sim.Camera = camera; sim.Target = hit; break;
            }
        }

        // The local player's own view over the whole surface (twice, cloud time pinned), with or
        // without the HUD, saved as profile-taart-dragen-name.png.
        void Shot(string name, int player, bool hud)
        {
            var camera = player switch { 2 => sim.Camera2, 3 => sim.Camera3, 4 => sim.Camera4, _ => sim.Camera };
            // The primary camera and target are saved because the renderer reads them. The chosen
            // player's camera and target replace them until the finally block.
            var savedCamera = sim.Camera;
            var savedTarget = sim.Target;
            sim.Camera = camera;
            if (player != 1) sim.Target = player switch { 2 => sim.Target2, 3 => sim.Target3, _ => sim.Target4 };
            try
            {
                renderer.Prewarm(sim.World, camera.Eye, camera.Far);
                // Two passes, with cloud time pinned to 40 before each, so cloud state does not
                // vary between runs.
                for (int pass = 0; pass < 2; pass++)
                {
                    renderer.SetCloudTimeForHarness(40f);
                    // Player 1 is passed as 0 and every other player by their id.
                    renderer.RenderPass(surface, sim, hud, 0, 0, width, height, true, true, player == 1 ? 0 : player);
                }
            }
            finally
            {
                // Restores the primary camera and target even if rendering throws.
                sim.Camera = savedCamera;
                sim.Target = savedTarget;
            }
            // The capture holds the second pass, saved as profile-taart-dragen-name.png.
            SaveRgbaAsPng(surface.Capture(), width, height, System.IO.Path.Combine(folder, profile + "-taart-dragen-" + name + ".png"));
        }
    }
}
