/*
 * Smoke checks for the brick town that run against a live Simulation and report each result
 * through the check delegate, using a slash-prefixed label. The tests move the player with the
 * place delegate and advance the game in 1/30 s frames. A frame with MountToggle set acts as the
 * use key, and the game's answer is read from InteractHint, TownInteractionHint and LastCraft. One
 * method covers a district's models, canal terrain, street life, a chat and a gong. Others cover
 * countryside transition pieces and their signs, residents' purposes and loose pack parts, and
 * three bank robberies ending in a cell. Each method leaves the simulation changed (time of day,
 * player position, driven vehicle, actors), and later checks in the same run see that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// place moves the player to a position with a yaw, and check records a pass or fail with its
    /// message.
    /// </summary>
    private static void RealTownNinjagoSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        // Every building of the Ninjago City set is a rebuilt model that stands on the terrain
        // and collides; the canals between them hold water below dry quays.
        var world = sim.World;
        var plan = BrickRealTownPlan.Buildings;
        string[] ninjago =
        {
            "ninjago-poort", "ninjago-markten", "ninjago-noedelbar", "ninjago-theehuis", "ninjago-plein",
            "ninjago-markttoren", "ninjago-winkels", "ninjago-dojo", "ninjago-stad", "ninjago-tuinen",
            "ninjago-woontorens", "ninjago-tempel", "ninjago-pakhuis", "ninjago-haven", "ninjago-bounty",
            "ninjago-bruggen", "ninjago-10315",
        };
        // A model counts only if it has collision boxes in RealTownModelBoxes and at least one
        // plan building uses it.
        int ninjagoBuilt = ninjago.Count(id => World.RealTownModelBoxes!.ContainsKey(id) && plan.Any(b => b.Model == id));
        check(ninjagoBuilt == ninjago.Length, $"ninjago/{ninjagoBuilt} of {ninjago.Length} Ninjago City models stand and collide");
        var ninjagoSand = world.PartsTerrainSource;
        // Town plan coordinates to the world column they fall in.
        static int RealTownX(float x) => BrickRealTownPlan.OriginX + (int)MathF.Floor(x);
        // Floor rather than a cast keeps negative plan coordinates in the right column: -0.5 maps
        // to column -1, where (int) would give 0.
        static int RealTownZ(float z) => BrickRealTownPlan.OriginZ + (int)MathF.Floor(z);
        // Both canal sample points must have the same surface block id, and the first must also
        // hold water.
        bool canals = ninjagoSand.SurfaceBlock(RealTownX(330f), RealTownZ(601f)) == 31
                      && ninjagoSand.HasWater(RealTownX(330f), RealTownZ(601f))
                      && ninjagoSand.SurfaceBlock(RealTownX(409f), RealTownZ(560f)) == 31;
        // The quay point must have a different block id and be dry, so either a flooded quay or a
        // dry canal fails the check.
        bool quays = ninjagoSand.SurfaceBlock(RealTownX(330f), RealTownZ(590f)) == 37
                     && !ninjagoSand.HasWater(RealTownX(330f), RealTownZ(590f));
        check(canals && quays, $"ninjago/the canals hold water below the quays (canal {ninjagoSand.SurfaceBlock(RealTownX(330f), RealTownZ(601f))}, quay {ninjagoSand.SurfaceBlock(RealTownX(330f), RealTownZ(590f))})");

        // Ninjago City's street life: ninja and townsfolk walk the district's lanes.
        sim.Time.Day = 0.45f;
        int ninjagoActors = world.TownLifeActorCount;
        // An actor counts if its purpose destination starts with the district's "bij ninjago"
        // prefix or its job starts with "ninja-". One match is enough, so an actor with no purpose
        // can still count through its job.
        int[] folk = Enumerable.Range(0, ninjagoActors).Where(a =>
            (world.TryGetTownLifePurpose(a, out var p) && p.Destination.StartsWith("bij ninjago", StringComparison.Ordinal))
            || (world.TryGetTownLifeActor(a, out var actor) && actor.Job.StartsWith("ninja-", StringComparison.Ordinal))).ToArray();
        check(folk.Length >= 20, $"ninjago/{folk.Length} ninja and townsfolk in Ninjago City's street life");
        // The summary is split on "; ", and only ninja- entries with something after ": " are
        // kept. The first space-separated word is taken as the lane name and then de-duplicated,
        // so several entries for one lane count once.
        var ninjagoLanes = world.TownLifeLaneSummary().Split("; ")
            .Where(l => l.StartsWith("ninja-", StringComparison.Ordinal) && l.Split(": ").Length > 1 && l.Split(": ")[1].Length > 0)
            .Select(l => l.Split(' ')[0])
            .Distinct().ToArray();
        check(ninjagoLanes.Length >= 6, $"ninjago/Ninjago City's lanes are laid out ({string.Join(", ", ninjagoLanes)})");
        // Only children and plain walkers are measured for travel; other roles in the district are
        // left out of this test.
        var ninjagoWalker = folk.Where(a => world.TryGetTownLifeActor(a, out var z) && z.Role is TownLifeRole.Child or TownLifeRole.Walker).ToArray();
        // last holds each walker's previous position, and ninjagoTravel adds up the distance
        // between successive positions.
        var last = ninjagoWalker.Select(a => world.TownLifeActorState(a).At).ToArray();
        var ninjagoTravel = new float[ninjagoWalker.Length];
        int ninjagoSteps = 300;
        // 300 steps of 0.1 s make the 30 s named in the check message.
        for (int step = 0; step < ninjagoSteps; step++)
        {
            // Only the town life is advanced here, not the whole simulation; no people are passed
            // in, and the day stays fixed at 0.45.
            world.UpdateRealTownLife(0.1f, ReadOnlySpan<World.TownLifePerson>.Empty, 0.45f);
            for (int index = 0; index < ninjagoWalker.Length; index++)
            {
                var position = world.TownLifeActorState(ninjagoWalker[index]).At;
                // Only X and Z are compared, so climbing or falling adds nothing to the distance
                // walked.
                ninjagoTravel[index] += Vector2.Distance(new Vector2(position.X, position.Z), new Vector2(last[index].X, last[index].Z));
                last[index] = position;
            }
        }
        int ninjagoLong = ninjagoTravel.Count(m => m > 12);
        // Integer arithmetic sets the threshold: with 10 walkers, 10 * 3 / 4 = 7 must each have
        // gone more than 12 m.
        check(ninjagoLong >= ninjagoWalker.Length * 3 / 4, $"ninjago/{ninjagoLong} of {ninjagoWalker.Length} walkers went 12 m or more in 30 s");

        // The first of the district's folk with this name who is out in the street; -1 when none is.
        int StandingAbout(string name, int[] among) => among.FirstOrDefault(a => world.TownLifeActorState(a) is var state && !state.Hidden && state.Info.Name == name, -1);
        // Puts the player 1.2 m beside an actor, facing it, and lets the hint settle.
        void PlaceTownLifeActorBeside(int index)
        {
            var at = world.TownLifeActorState(index).At;
            var stand = at + new Vector3(1.2f, 0.05f, 0f);
            // Atan2(dx, dz) gives the yaw from the stand toward the actor. The stand is 1.2 m
            // along +X, so dx = -1.2 and dz = 0 give -π/2.
            place(stand, MathF.Atan2(at.X - stand.X, at.Z - stand.Z));
            // Three frames let the interaction hint catch up with the new position before it is
            // read.
            for (int step = 0; step < 3; step++) sim.Update(new FrameInput(), 1f / 30);
        }
        // X standing beside a ninja opens a chat with him.
        int ninjagoTalker = StandingAbout("Kai", folk);
        // When no actor with that name is out in the street, the chat is skipped and no check is
        // recorded for it.
        if (ninjagoTalker >= 0)
        {
            PlaceTownLifeActorBeside(ninjagoTalker);
            string chatHint = sim.InteractHint;
            // The actor within 2.4 m of the player is taken as the chat partner. The return value
            // is ignored, and the check rests on that actor's name and job.
            world.TryFindTownLifeActor(sim.Player.Position, 2.4f, out _, out var companion);
            // The chat line is written to LastCraft, prefixed with a speech bubble and the
            // speaker's name.
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            check(chatHint.Contains("Praten") && sim.LastCraft.StartsWith($"💬 {companion.Name}:") && companion.Job.StartsWith("ninja-", StringComparison.Ordinal), $"ninjago/X has a chat with {companion.Name} ('{sim.LastCraft}')");
        }

        // One hit on the gong raises the town's ninja, who gather by it.
        var ninjagoGongStand = new Vector3(
            BrickRealTownPlan.OriginX + 366f,
            38.3f,
            BrickRealTownPlan.OriginZ + 566f - 2.6f);
        // The gong stand is the plan point (366, 566) moved 2.6 m toward -Z, at a fixed height of
        // 38.3.
        place(ninjagoGongStand, 0f);
        for (int step = 0; step < 3; step++) sim.Update(new FrameInput(), 1f / 30);
        // ?? "" keeps the Contains call in the check from running on null when no hint is shown.
        var ninjagoGongHint = sim.TownInteractionHint(local: 1) ?? "";
        sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
        // Six more frames give the ninja time to take the gong as their destination before they
        // are counted.
        for (int step = 0; step < 6; step++) sim.Update(new FrameInput(), 1f / 30);
        // Only the district folk gathered earlier are counted, and they must be ninja whose
        // destination is exactly "bij de gong".
        int ninjagoCheering = folk.Count(a => world.TryGetTownLifeActor(a, out var z) && z.Job.StartsWith("ninja-", StringComparison.Ordinal) && world.TryGetTownLifePurpose(a, out var p) && p.Destination == "bij de gong");
        check(ninjagoGongHint.Contains("Gong") && sim.LastCraft.Contains("BOOONG") && ninjagoCheering >= 1,
            $"ninjago/X rings the gong and {ninjagoCheering} ninja do spinjitzu ({ninjagoGongHint}: {sim.LastCraft})");
    }

    private static void RealTownOvergangenSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        var plan = BrickRealTownPlan.Buildings;
        // The countryside transitions between the towns: their pieces stand, collide, and none
        // of them lies inside a district.
        var overgang = plan.Where((_, index) => BrickRealTownPlan.IsCountrysideTransitionPlacement(index)).ToArray();
        // A model shared by many pieces is checked once.
        var overgangModels = overgang.Select(b => b.Model).Distinct().ToArray();
        // Unlike the district check, this one tests for a null box table; with no table, no model
        // counts as ready.
        int overgangReady = overgangModels.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
        // At least 150 transition pieces must be placed, and every model they use must have
        // collision boxes.
        check(overgang.Length >= 150 && overgangReady == overgangModels.Length,
            $"overgang/{overgang.Length} pieces of {overgangModels.Length} models, {overgangReady} stand and collide");
        // Each piece's plan position is mapped to its world column, and a region index of 0 or
        // more counts as lying inside a district.
        int overgangFree = overgang.Count(b => BrickRealTownPlan.RegionAtWorld(
            BrickRealTownPlan.OriginX + (int)MathF.Floor(b.X),
            BrickRealTownPlan.OriginZ + (int)MathF.Floor(b.Z)) >= 0);
        check(overgangFree == 0, $"overgang/none stands in a district ({overgangFree})");

        var sand = sim.World.PartsTerrainSource;
        var spots = sim.World.RealTownSpots;
        // A vehicle the player still drives is brought to a stop and left.
        if (sim.World.TryGetDrivenRealTownVehicle(1, out _, out _, out _, out _))
        {
            // Repeated drive calls give the vehicle time to come to rest before the player gets
            // out at the given offset.
            for (int step = 0; step < 60; step++) sim.World.DriveRealTownVehicle(1, 0f, 0f, 0.1f, 0f);
            sim.World.LeaveRealTownVehicle(1, new Vector3(0.3f, 0.9f, 0.3f), out _, out _);
        }
        // Every surprise and every roadsign has a sign that answers X when he uses it.
        foreach (var (prefix, purpose) in new[] { ("verrassing-", "surprises"), ("wegwijzer-", "wegwijzers") })
        {
            // The kit holds every plan entry whose model id starts with the prefix.
            var kit = plan.Where(b => b.Model.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            int committed = 0, obliging = 0;
            var missed = new List<string>();
            foreach (var building in kit)
            {
                // Sign spots refer to buildings by their plan index, so the entry's index is
                // looked up again in the full plan.
                int index = Array.IndexOf(plan, building);
                // The building's first sign spot that carries a town sign word.
                int signSpot = -1;
                for (int i = 0; i < spots.Count; i++)
                {
                    // The first sign spot on this building whose text is a town sign word is used;
                    // other spot kinds and texts are skipped.
                    if (spots[i].Building == index && spots[i].Kind == "sign" && Simulation.IsTownSignWord(spots[i].Text)) { signSpot = i; break; }
                }
                // A piece with no usable sign is listed as missed but not counted as committed, so
                // it does not fail the obliging == committed test.
                if (signSpot < 0) { missed.Add($"{building.Model} (no sign)"); continue; }
                committed++;
                var spot = spots[signSpot];
                var stand = World.TownSpotStand(spot);
                // Terrain is loaded 24 blocks around the stand so the surface lookup and the
                // interaction have ground to work on.
                sim.World.EnsureArea((int)stand.X - 24, (int)stand.Z - 24, (int)stand.X + 24, (int)stand.Z + 24);
                bool found = false;
                string saidHint = "";
                // The stand is tried first, then its mirror through the sign, 2·At − stand. For a
                // sign at (10, 0, 10) and a stand at (12, 0, 10), the mirror is (8, 0, 10) on the
                // far side.
                foreach (var candidate in new[] { stand, 2f * spot.At - stand })
                {
                    int groundY = sand.SurfaceBlock(
                        (int)MathF.Floor(candidate.X),
                        (int)MathF.Floor(candidate.Z));
                    // The player is put 1.3 above the surface value at the candidate's column,
                    // facing the sign.
                    place(new Vector3(candidate.X, groundY + 1.3f, candidate.Z), MathF.Atan2(spot.At.X - candidate.X, spot.At.Z - candidate.Z));
                    for (int step = 0; step < 120; step++)
                    {
                        sim.Update(new FrameInput(), 1f / 30);
                        // The loop waits at least 20 frames and at most 120 (4 s) until the shown
                        // hint matches the town hint.
                        if (step >= 20 && sim.TownInteractionHint(local: 1) is { } hint && sim.InteractHint == hint) break;
                    }
                    saidHint = sim.InteractHint ?? "";
                    // If the town hint still differs from what is shown, using it would hit
                    // something else, so the next candidate is tried.
                    if (sim.TownInteractionHint(local: 1) != saidHint) continue;
                    string before = sim.LastCraft;
                    // LastCraft is cleared so that any text after the use frame is new. When
                    // nothing was said, the earlier text is restored for later checks.
                    sim.LastCraft = "";
                    sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
                    string said = sim.LastCraft ?? "";
                    if (said.Length == 0) sim.LastCraft = before;
                    for (int step = 0; step < 5; step++) sim.Update(new FrameInput(), 1f / 30);
                    // An empty answer sends the walk on to the next candidate; an answer from
                    // either one counts the piece as obliging.
                    if (said.Length <= 0) continue;
                    found = true;
                    break;
                }
                if (found) obliging++;
                else missed.Add($"{building.Model} (hint '{saidHint}')");
            }
            // A vehicle the walk ended up in is left again.
            if (sim.World.TryGetDrivenRealTownVehicle(1, out _, out var parked, out var parkedYaw, out var lever))
                sim.World.LeaveRealTownVehicle(1, new Vector3(0.3f, 0.9f, 0.3f), out _, out _);
            // At least 25 pieces per kind must have a sign, and every one of them must answer.
            check(committed >= 25 && obliging == committed,
                $"overgang/{obliging} of {committed} {purpose} answer X{(missed.Count > 0 ? $": not {string.Join(", ", missed)}" : "")}");
        }
    }

    private static void RealTownResidentsSmoke(Simulation sim, Action<bool, string> check)
    {
        check(World.RealTownResidentsInstalled, "residents/the published exe installed its figure metadata into the simulation");
        int residentCount = sim.World.RealTownResidentCount;
        check(residentCount > 4000, $"residents/{residentCount} placed set figures have a station or real route");
        int authored = 0, purposeful = 0;
        // Every town-life actor is inspected, with vehicles and cyclists skipped.
        for (int index = 0; index < sim.World.TownLifeActorCount; index++)
        {
            var actor = sim.World.TownLifeActorState(index).Info;
            // Vehicles (cars and buses) and cyclists are not authored characters and are left out of both counts.
            if (actor.Role is TownLifeRole.Vehicle or TownLifeRole.Cyclist)
            {
                continue;
            }

            authored++;
            // A purpose counts only if both its destination and its reason have visible text.
            if (sim.World.TryGetTownLifePurpose(index, out var purpose)
                && !string.IsNullOrWhiteSpace(purpose.Destination)
                && !string.IsNullOrWhiteSpace(purpose.Why))
            {
                purposeful++;
            }
        }
        // purposeful must equal authored, so a single authored character without a full purpose
        // fails the check.
        check(authored > 200 && purposeful == authored, $"residents/{purposeful} of {authored} authored characters have a purpose and destination");
        var placements = BrickRealTownPlan.Buildings;
        int caffeIndex = Array.FindIndex(placements, b => b.Model == "vrienden-eenhoorncafe");
        // Residents are addressed by the café's plan index and a slot number; slots 0, 1 and 2 are
        // checked with fixed expectations.
        check(sim.World.TryGetTownResidentPurpose(caffeIndex, 0, out var owner)
            && owner.Name == "Iza"
            && owner.Role == "café-eigenaar"
            && owner.Doing == "werkt achter de toonbank"
            && !owner.Moving,
            "residents/Iza owns set42684 and works behind the counter");
        check(sim.World.TryGetTownResidentPurpose(caffeIndex, 1, out var cupcakes)
            && cupcakes.Name == "Paisley"
            && cupcakes.Doing.Contains("vitrine")
            && cupcakes.Reason.Contains("cupcake"),
            "residents/Paisley looks at the real cake display with a cupcake");
        check(sim.World.TryGetTownResidentPurpose(caffeIndex, 2, out var cup)
            && cup.Name == "Aliya"
            && cup.Doing.Contains("wolkentafel")
            && cup.Doing.Contains("beker"),
            "residents/Aliya sits at the cloud table with her cup");
        var pack = RealTownPack.Shared;
        // How many instances of a part file stand loose in a published model: not one of its
        // figures' torsos, rest markers or limbs.
        static int CountLoosePart(RealTownPack pack, string model, string part)
        {
            var source = pack.Models[model];
            // figures collects the indices of every instance that belongs to a figure: its torso,
            // its rest markers and the instances of its joints.
            var figures = new HashSet<int>();
            foreach (var figure in source.Figures)
            {
                figures.Add(figure.Torso);
                foreach (var marker in figure.Rest) figures.Add(marker);
                foreach (var joint in figure.Joints) foreach (var marker in joint.Instances) figures.Add(marker);
            }
            int count = 0;
            for (int i = 0; i < source.Instances.Length; i++)
                if (!figures.Contains(i) && string.Equals(pack.Parts[source.Instances[i].Part].Name, part, StringComparison.OrdinalIgnoreCase)) count++;
            return count;
        }
        // Each case names a model and the expected loose count for each of the two part files.
        foreach (var case_ in new[] { new { id = "vrienden-eenhoorncafe", mugs = 2, glasses = 6 }, new { id = "vrienden-plein", mugs = 4, glasses = 4 } })
        {
            // exists guards the call: the && chain stops before CountLoosePart when the pack is
            // null or lacks the model.
            bool exists = pack != null && pack.Models.TryGetValue(case_.id, out _);
            check(exists && CountLoosePart(pack!, case_.id, "3899.dat") == case_.mugs && CountLoosePart(pack!, case_.id, "33061.dat") == case_.glasses,
                $"residents/{case_.id} carries {case_.mugs} mugs and {case_.glasses} glasses in the actual published pack");
        }
    }

    // A robber robs the bank three times over: he runs from the player, X beside him catches
    // him, and he then stands in a shut prison cell clear of every placed set.
    private static void RealTownRobberSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        var world = sim.World;
        // The prison's plan index is later compared with the building part of the cell door's id.
        int prisonIndex = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "cultuur-gevangenis");
        check(world.TownPrisonCells >= 6, $"robbers/the prison has {world.TownPrisonCells} cells");
        // The running total of caught robbers is the baseline for the per-round increase.
        int caught = world.RealTownRobbersCaught;
        for (int repeat = 0; repeat < 3; repeat++)
        {
            // An uncaught robbery already in progress is reused; only otherwise is a new one
            // started, thanks to the short-circuit ||.
            check(world.CurrentTownRobbery is { Caught: false } || world.StartTownRobbery(), "robbers/a robber robs the bank");
            // Without a robbery there is nothing left to chase, so the remaining rounds are
            // skipped.
            if (world.CurrentTownRobbery is not { } bank) break;
            int robber = bank.Robber;
            // The player stands off to the side while the robber runs away.
            place(bank.At + new Vector3(9f, 0.05f, 0), MathF.PI / 2);
            for (int step = 0; step < 30; step++) sim.Update(new FrameInput(), 1f / 30);
            // The robbery's position is read again after one second. It must lie more than 9.5 m
            // away, farther than the 9 m start.
            var bankAt = world.CurrentTownRobbery!.Value.At;
            check(Vector2.Distance(new Vector2(bankAt.X, bankAt.Z), new Vector2(sim.Player.Position.X, sim.Player.Position.Z)) > 9.5f, "robbers/he runs off from the player");
            // The player is placed 1.2 m along +X from the robber, facing -X toward him, as worked
            // out at the actor-beside helper.
            place(bankAt + new Vector3(1.2f, 0.05f, 0), -MathF.PI / 2);
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            // The caught count must rise by exactly one each round: the baseline plus repeat + 1.
            check(world.RealTownRobbersCaught == caught + repeat + 1 && sim.LastCraft.Contains("Hebbes"), $"robbers/X beside him catches him ({sim.LastCraft})");
            // 240 frames (8 s) give the robber time to end up in a cell.
            for (int step = 0; step < 240; step++) sim.Update(new FrameInput(), 1f / 30);
            bool behindBars = world.TownRobberInCell(robber, out var cell, out _);
            bool inCell = world.TryFindRealTownDoor(cell, 2.2f, out int prison, out bool open);
            // The door found within 2.2 m of the cell must belong to the prison: its id divided by
            // 1024 gives the plan index, so 37·1024 + 5 = 37893 maps to 37. The door must also be
            // shut.
            check(behindBars && world.TownLifeClearOfSets(cell) && inCell && prison / 1024 == prisonIndex && !open, $"robbers/he stands in a shut cell clear of the sets ({behindBars}, door {inCell} {prison / 1024 == prisonIndex}, open {open}, at {cell})");
        }
    }
}
