/*
 * Sets up, saves, restores and presents the solo story missions of the simulation.
 * SetupStoryMission checks that the edition, solo mode and the loaded town are ready. It then lays
 * the mission's anchor points onto free floor near its venue and stores a StoryMissionState in
 * _storyMissions, which holds at most three entries. StoryTarget maps a state's Stage, Held, Mask
 * and related fields to one of those anchors. CaptureStoryMissionState copies states into
 * StoryMissionSave records, and ValidateStoryMissionState with ValidStoryPhase checks a snapshot
 * field by field, and against its quest list, before rebuilding them. The carry methods build
 * world matrices for an object held in a player's palm, plus a separate camera-relative frame for
 * first-person view.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Every refusal returns before anything is stored, so a failed setup leaves no partial mission
    /// behind. Most refusals send feedback; a finished or already active mission returns silently.
    /// </summary>
    private void SetupStoryMission(int id)
    {
        if (!StoryMissionEditionEnabled || !StoryMissionSolo || World.PartWorld is null ||
            World.RealTownModelBoxes is null || !World.RealTownResidentsInstalled)
        {
            StoryFeedback("Deze stadsverhalen speel je solo in de geladen LEGO-stad. Open een onderdelenwereld en wacht tot de stad geladen is.");
            return;
        }
        // Progress that already reached the definition's Target means the mission is finished, so
        // nothing is placed.
        var completedNow = StoryMissionProgress(id);
        if (completedNow >= StoryMissionBook.All[id].Target) return;
        if (_storyMissions?.ContainsKey(id) == true) return;
        // Finished missions still in the dictionary are dropped first, so they do not count toward
        // the limit of three. Bits 0 to 9 of _storyMissionCompleted match mission ids 0 to 9.
        if (_storyMissions is not null)
            for (var completedMission = 0; completedMission < 10; completedMission++)
                if ((_storyMissionCompleted & (1 << completedMission)) != 0) _storyMissions.Remove(completedMission);
        if ((_storyMissions?.Count ?? 0) >= 3)
        {
            StoryFeedback("Er zijn al drie stadsverhalen actief.");
            return;
        }
        var def = StoryMissionBook.All[id];
        // A negative venue index, or a venue model whose boxes are not loaded yet, stops the
        // setup.
        var building = StoryVenue(def);
        if (building < 0 || !World.RealTownModelBoxes.ContainsKey(BrickRealTownPlan.Buildings[building].Model))
        {
            StoryFeedback("De echte stadsplek voor dit verhaal is nog niet beschikbaar.");
            return;
        }
        // The venue front plus the right and stepDir axes form the local frame in which
        // StoryObjectOffsets are laid out.
        var front = StoryVenueFront(def, out var right, out var stepDir);
        // Mission 3 moves to the building with model "town-life-folk". Its front is set 3 units
        // along X and Z from the first town-life entry there with Vehicle 39; if none is found,
        // the venue front is kept. Its axes become fixed world axes.
        if (id == 3)
        {
            building = Array.FindIndex(
                BrickRealTownPlan.Buildings,
                b => b.Model == "town-life-folk");
            foreach (var p in World.RealTownLife)
                if (p.Building == building && p.Vehicle == 39)
                {
                    front = p.Position + new Vector3(3f, 0, 3f);
                    break;
                }
            right = Vector3.UnitZ;
            stepDir = Vector3.UnitX;
        }
        var anchors = new Vector3[def.Anchors];
        var floors = new List<Vector3>();
        // Mission 9 floor-tests only anchor 0, because its other anchors are later taken from
        // ledges on neighbouring buildings.
        var objectCount = id == 9 ? 1 : anchors.Length;
        for (var i = 0; i < objectCount; i++)
        {
            var offset = StoryObjectOffsets[i];
            // For example, an offset of (2, -1) gives front + 2·stepDir − right.
            var designed = front + stepDir * offset.X + right * offset.Y;
            // The floor points found so far are passed along. A single failed anchor aborts the
            // whole setup.
            if (!TryStoryFloor(designed, floors, out anchors[i]))
            {
                StoryFeedback("Voor dit verhaal is hier geen vrije, beloopbare werkplek. Er zijn geen voorwerpen geplaatst.");
                return;
            }
            floors.Add(anchors[i]);
        }
        // The state holds the same anchors array, so the per-mission rewrites below still reach
        // it.
        var state = new StoryMissionState
        {
            Definition = def,
            Anchors = anchors,
            Buildings = [building],
            Keys = StoryVisualKeys(id)
        };
        // Mission 1 rebuilds anchors 4 to 6 as a row centred on anchor 5, at offsets −0.65, 0 and
        // +0.65 along stepDir.
        if (id == 1)
        {
            var liftBase = anchors[5];
            for (var i = 0; i < 3; i++) anchors[4 + i] = liftBase + stepDir * ((i - 1) * 0.65f);
        }
        // Mission 8 rebuilds anchors 4 to 6 as a row around anchor 8, spaced 0.45 along stepDir
        // and shifted 0.65 along right.
        if (id == 8)
        {
            for (var i = 0; i < 3; i++) anchors[4 + i] = anchors[8] + stepDir * ((i - 1) * 0.45f) + right * 0.65f;
        }
        // Mission 9 uses three neighbouring buildings, found by model. On each, it takes the box
        // with the lowest Min.Z that is taller than 0.6 and starts below 6.
        if (id == 9)
        {
            state.Buildings = new int[3];
            string[] models = ["10224", "10232", "10197"];
            for (var i = 0; i < 3; i++)
            {
                var neighbour = Array.FindIndex(
                    BrickRealTownPlan.Buildings, x => x.Model == models[i]);
                // A missing neighbour or unloaded model ends setup without feedback and without
                // storing the mission.
                if (neighbour < 0 || !World.RealTownModelBoxes.TryGetValue(models[i], out var boxes)) return;
                var plan = BrickRealTownPlan.Buildings[neighbour];
                var ledge = boxes.Where(x => x.Max.Y - x.Min.Y > 0.6f && x.Min.Y < 6f)
                    .OrderBy(x => x.Min.Z).FirstOrDefault();
                // A box with equal Min and Max, as an empty search yields, counts as no ledge.
                if (ledge.Min == ledge.Max) return;
                state.Buildings[i] = neighbour;
                // The anchor sits at the ledge's X and Y centre, 0.02 in front of its Min.Z face.
                // It is rotated by the plan's quarter turns and then moved to the building's world
                // position.
                anchors[i + 1] = BrickPartPlacement.Rotate(new Vector3(
                    (ledge.Min.X + ledge.Max.X) * 0.5f,
                    (ledge.Min.Y + ledge.Max.Y) * 0.5f,
                    ledge.Min.Z - 0.02f), plan.QuarterTurns) + BrickRealTownPlan.WorldPosition(plan);
            }
        }
        // This check runs after layout, so it uses the final anchor 8. A hit within 26 units
        // straight up from 1 unit above it, in either the town or the part world, aborts the
        // setup.
        if (id == 8)
        {
            if (World.RaycastRealTown(anchors[8] + Vector3.UnitY, Vector3.UnitY, 26).Hit ||
                World.PartWorld.Raycast(anchors[8] + Vector3.UnitY, Vector3.UnitY, 26).Hit)
            {
                StoryFeedback("De raket heeft boven deze werkplek geen vrije lucht. Er is niets gestart.");
                return;
            }
        }
        (_storyMissions ??= new Dictionary<int, StoryMissionState>(3)).Add(id, state);
        QuestsDirty = GamesDirty = true;
    }

    /// <summary>
    /// Produces 24 keys per mission, such as quest:4:0 through quest:4:23 for id 4. Loading
    /// rebuilds them, so they are not saved.
    /// </summary>
    private static string[] StoryVisualKeys(int id) =>
        Enumerable.Range(0, 24).Select(i => $"quest:{id}:{i}").ToArray();

    /// <summary>
    /// Returns the target of the first active mission whose title matches, or null when none
    /// matches.
    /// </summary>
    private Vector3? StoryMissionTarget(string title)
    {
        if (_storyMissions is null) return null;
        foreach (var s in _storyMissions.Values)
            if (s.Definition.Title == title) return StoryTarget(s);
        return null;
    }

    /// <summary>
    /// Picks the anchor the player should go to next. nextOrder is clamped to at least 0 wherever
    /// it indexes.
    /// </summary>
    private Vector3 StoryTarget(StoryMissionState s)
    {
        var a = s.Anchors;
        var nextOrder = FirstStoryMissing(s.Mask);
        // For ids 1 and 2 in stage 1, holding item 1 points to a[5]. In mission 7 stage 2,
        // Sequence 0, 1 and 2 point to a[3], a[2] and a[4].
        return s.Definition.Id switch
        {
            0 => a[s.Stage == 0 ? 0 : s.Stage == 1 ? 1 : 2],
            1 or 2 => s.Stage == 1 ? a[s.Held >= 0 ? 4 + s.Held : 1 + Math.Max(0, nextOrder)] : a[0],
            3 => a[s.Stage is 0 or 4 ? 0 : s.Stage == 1 ? 1 : 2],
            4 => s.Stage == 1 ? a[s.Held >= 0 ? 2 + s.Held : 1] : a[0],
            5 => a[s.Stage == 0 || s.Stage >= 5 ? 0 : s.Stage is 1 or 4 ? 1 :
                s.Stage == 2 || s.Fluid <= 0.001f ? 2 : 3],
            6 => a[s.Stage == 0 || s.Stage >= 5 ? 0 : s.Stage is 1 or 4 ? 1 :
                s.Stage == 2 || s.Fluid <= 0.001f ? 2 : 3 + Math.Max(0, nextOrder)],
            7 => a[s.Stage == 0 ? 0 : s.Stage == 1 ? 1 : s.Stage == 2 ? 2 + new[] { 1, 0, 2 }[Math.Clamp(s.Sequence, 0, 2)] : s.Stage <= 4 ? 5 : 6],
            8 => s.Stage == 1 ? a[s.Held >= 0 ? 4 + s.Held : 1 + Math.Max(0, nextOrder)] : a[s.Stage == 2 ? 7 : s.Stage == 3 ? 8 : 0],
            9 => s.Stage == 1 ? a[1 + Math.Max(0, nextOrder)] : a[0],
            _ => a[0]
        };
    }

    /// <summary>
    /// A band plays when an entry of the mission's first building has Vehicle 39, flag bit 8 set,
    /// and Y above −100.
    /// </summary>
    private bool StoryBandPlaying(StoryMissionState s)
    {
        foreach (var life in World.RealTownLife)
            if (life.Building == s.Buildings[0] && life.Vehicle == 39 && (life.Flags & 8) != 0 && life.Position.Y > -100)
                return true;
        return false;
    }

    private void StartStoryConcert()
    {
        World.PlayTownMusic(7f);
        // The melody only plays when PlayTownMusic actually started town music.
        if (World.TownMusicPlaying) PlayMelody([392, 440, 493.88f, 523.25f, 587.33f, 523.25f, 493.88f, 440]);
    }

    /// <summary>
    /// Water and Buildings are cloned, so later changes to a live state do not alter the captured
    /// save.
    /// </summary>
    private List<StoryMissionSave> CaptureStoryMissionState()
    {
        var result = new List<StoryMissionSave>();
        if (_storyMissions is not null)
            foreach (var s in _storyMissions.Values)
                result.Add(new StoryMissionSave
                {
                    Id = s.Definition.Id, Stage = s.Stage, Progress = s.Progress,
                    Held = s.Held, Mask = s.Mask, Sequence = s.Sequence,
                    Fluid = s.Fluid, Heat = s.Heat, Flight = s.Flight, Lid = s.Lid,
                    Water = (float[])s.Water.Clone(), Launched = s.Launched,
                    Anchors = Array.ConvertAll(s.Anchors, SaveQuestVector),
                    Buildings = (int[])s.Buildings.Clone()
                });
        return result;
    }

    /// <summary>
    /// Returns false on the first inconsistency. states is only filled on success, and is null when
    /// no mission is active.
    /// </summary>
    private bool ValidateStoryMissionState(ActiveQuestSave snapshot, out Dictionary<int, StoryMissionState>? states)
    {
        states = null;
        // StoryCompleted is a 10-bit mask, one bit per mission id, and at most three stories may
        // be active.
        if (snapshot.StoryCompleted is < 0 or > 1023 ||
            snapshot.Stories is null || snapshot.Stories.Count > 3)
            return false;
        // Any story data requires both the story edition and solo play.
        if ((snapshot.Stories.Count > 0 || snapshot.StoryCompleted != 0) &&
            (!StoryMissionEditionEnabled || !StoryMissionSolo))
            return false;
        var loaded = new Dictionary<int, StoryMissionState>();
        var heldCount = 0;
        foreach (var save in snapshot.Stories)
        {
            if (save is null || save.Id is < 0 or > 9 || loaded.ContainsKey(save.Id))
                return false;
            var def = StoryMissionBook.All[save.Id];
            // Each save needs a quest with the same title. Its Progress must match, and its Done
            // must agree with the completed bit.
            var quest = snapshot.Quests.Find(q => q.Title == def.Title);
            if (quest is null || save.Anchors?.Length != def.Anchors ||
                save.Buildings?.Length != (save.Id == 9 ? 3 : 1) || save.Water?.Length != 3 ||
                save.Held is < -1 or > 2 || save.Mask is < 0 or > 7 || save.Sequence is < 0 or > 3 ||
                save.Progress != quest.Progress ||
                quest.Done != ((snapshot.StoryCompleted & (1 << save.Id)) != 0))
                return false;
            // Across the whole snapshot, at most one mission may hold an item.
            if (save.Held >= 0 && ++heldCount > 1) return false;
            // Only missions 1, 2, 4 and 8 may hold an item index above 0.
            if (save.Id is not (1 or 2 or 4 or 8) && save.Held > 0) return false;
            // Fluid may reach 6 in mission 5 and 3 in mission 6, and must be 0 elsewhere. Heat and
            // Lid lie within 0 to 1, and Flight within 0 to 24.
            if (!float.IsFinite(save.Fluid) || save.Fluid < 0 ||
                save.Fluid > (save.Id == 5 ? 6 : save.Id == 6 ? 3 : 0) ||
                !float.IsFinite(save.Heat) || save.Heat is < 0 or > 1 ||
                !float.IsFinite(save.Flight) || save.Flight is < 0 or > 24f ||
                !float.IsFinite(save.Lid) || save.Lid is < 0 or > 1)
                return false;
            foreach (var water in save.Water)
                if (!float.IsFinite(water) || water is < 0 or > 1) return false;
            var anchors = new Vector3[def.Anchors];
            for (var i = 0; i < anchors.Length; i++)
                if (!ValidQuestVector(save.Anchors[i], out anchors[i])) return false;
            foreach (var building in save.Buildings)
                if (building < 0 || building >= BrickRealTownPlan.Buildings.Length) return false;
            if (save.Id == 9)
            {
                string[] models = ["10224", "10232", "10197"];
                for (var i = 0; i < 3; i++)
                    if (BrickRealTownPlan.Buildings[save.Buildings[i]].Model != models[i]) return false;
            }
            else if (save.Buildings[0] != StoryVenue(def)) return false;
            // Anchor 0 must lie within 40 units of the venue front (1600 = 40²). Mission 3 is
            // instead bounded to a box from −100 to +1200 around the town origin, because its
            // front comes from a town-life entry.
            var front = StoryVenueFront(def, out _, out _);
            if (save.Id == 3
                ? anchors[0].X < BrickRealTownPlan.OriginX - 100 || anchors[0].X > BrickRealTownPlan.OriginX + 1200 ||
                    anchors[0].Z < BrickRealTownPlan.OriginZ - 100 || anchors[0].Z > BrickRealTownPlan.OriginZ + 1200
                : Vector3.DistanceSquared(anchors[0], front) > 1600f)
                return false;
            // Other anchors must lie within 55 units of anchor 0 (3025 = 55²). Mission 9 is
            // exempt, because its anchors sit on separate buildings.
            for (var i = 1; i < anchors.Length; i++)
                if (save.Id != 9 && Vector3.DistanceSquared(anchors[0], anchors[i]) > 3025f)
                    return false;
            if (!ValidStoryPhase(save, quest.Done)) return false;
            var state = new StoryMissionState
            {
                Definition = def,
                Anchors = anchors,
                Buildings = (int[])save.Buildings.Clone(),
                Stage = save.Stage, Progress = save.Progress, Held = save.Held,
                Mask = save.Mask, Sequence = save.Sequence, Fluid = save.Fluid,
                Heat = save.Heat, Flight = save.Flight, Lid = save.Lid,
                Launched = save.Launched, Keys = StoryVisualKeys(save.Id)
            };
            Array.Copy(save.Water, state.Water, 3);
            loaded.Add(save.Id, state);
        }
        // This is the reverse check: every story quest must either be done with its bit set or
        // have a loaded state.
        foreach (var q in snapshot.Quests)
            if (IsStoryMissionTitle(q.Title))
            {
                var id = StoryDefinition(q.Title).Id;
                if (q.Done) { if ((snapshot.StoryCompleted & (1 << id)) == 0) return false; }
                else if (!loaded.ContainsKey(id)) return false;
            }
        states = loaded.Count > 0 ? loaded : null;
        return true;
    }

    /// <summary>
    /// Fields that belong to a single mission must stay zero elsewhere: launch and flight belong to
    /// 8, sequence and lid to 7, and water to 6.
    /// </summary>
    private static bool ValidStoryPhase(StoryMissionSave s, bool done)
    {
        if (s.Id != 8 && (s.Launched || s.Flight != 0)) return false;
        if (s.Id != 7 && (s.Sequence != 0 || s.Lid != 0)) return false;
        if (s.Id != 6 && s.Water.Any(w => w != 0)) return false;
        // A finished mission needs its final stage and full Target progress, with nothing held.
        // Mission 5 ends at stage 5 with Heat 0, for example.
        if (done)
            return s.Progress == StoryMissionBook.All[s.Id].Target &&
                   s.Held < 0 && s.Stage == (s.Id switch { 0 => 3, 1 or 2 or 4 or 9 => 2, 3 => 4, 5 or 6 => 5, 7 => 6, 8 => 4, _ => -1 }) &&
                   s.Id switch
                   {
                       0 or 3 => s.Mask == 1,
                       1 or 2 or 4 or 9 => s.Mask == 7,
                       5 => s.Heat == 0,
                       6 => s.Mask == 7 && s.Water.All(w => w >= 0.999f),
                       7 => s.Mask == 7 && s.Sequence == 3 && s.Lid >= 0.95f,
                       8 => s.Mask == 7 && s.Launched && s.Flight >= 12,
                       _ => false
                   };
        // Stage 0 must look untouched, with Heat at its starting value of 1.
        if (s.Stage == 0)
            return s.Progress == 0 && s.Held < 0 && s.Mask == 0 && !s.Launched &&
                   s.Fluid == 0 && s.Heat == 1 && s.Sequence == 0 && s.Lid == 0 &&
                   s.Water.All(w => w == 0);
        // The cases below tie Progress to Stage and to the value StoryBits returns. For example,
        // mission 0 at stage 2 requires Progress 2, Mask 0 and Held 0.
        var bits = StoryBits(s.Mask);
        return s.Id switch
        {
            0 => s.Stage is >= 1 and <= 3 && s.Progress == s.Stage && s.Mask == (s.Stage == 3 ? 1 : 0) &&
                 s.Held == (s.Stage == 2 ? 0 : -1),
            1 or 2 => s.Stage is 1 or 2 && s.Progress == 1 + bits && (s.Stage == 2) == (s.Mask == 7) &&
                      (s.Held < 0 || (s.Mask & (1 << s.Held)) == 0),
            3 => s.Stage is >= 1 and <= 4 && s.Progress == s.Stage && s.Mask == (s.Stage >= 3 ? 1 : 0) &&
                 s.Held == (s.Stage == 2 ? 0 : -1),
            4 => s.Stage is 1 or 2 && s.Progress == 1 + bits && (s.Stage == 2) == (s.Mask == 7) &&
                 (s.Held < 0 || (s.Mask & (1 << s.Held)) == 0),
            5 => s.Stage is >= 1 and <= 5 && s.Progress == s.Stage && s.Held == (s.Stage is >= 2 and <= 4 ? 0 : -1) &&
                 (s.Stage < 4 || s.Heat == 0),
            6 => s.Stage is >= 1 and <= 5 &&
                 s.Progress == (s.Stage < 3 ? s.Stage : s.Stage == 3 ? 3 + bits : s.Stage == 4 ? 6 : 7) &&
                 s.Held == (s.Stage is >= 2 and <= 4 ? 0 : -1) &&
                 (s.Stage < 4 || s.Mask == 7) &&
                 Enumerable.Range(0, 3).All(i => ((s.Mask & (1 << i)) != 0) == (s.Water[i] >= 0.999f)),
            7 => s.Stage is >= 1 and <= 6 && s.Sequence == bits &&
                 (s.Stage == 1 ? s.Progress == 1 && s.Sequence == 0 :
                  s.Stage == 2 ? s.Progress == 2 + s.Sequence && s.Sequence < 3 :
                  s.Progress == (s.Stage == 3 ? 5 : s.Stage == 4 ? 6 : 7) && s.Sequence == 3) &&
                 s.Held == (s.Stage == 5 ? 0 : -1),
            8 => s.Stage is >= 1 and <= 4 &&
                 (s.Stage == 1 ? s.Progress == 1 + bits && s.Mask < 7 : s.Mask == 7 && s.Progress == s.Stage + 2) &&
                 s.Launched == (s.Stage >= 3) &&
                 (s.Held < 0 || (s.Mask & (1 << s.Held)) == 0),
            9 => s.Stage is 1 or 2 && s.Progress == 1 + bits && (s.Stage == 2) == (s.Mask == 7) && s.Held == 0,
            _ => false
        };
    }

    /// <summary>
    /// Only local slots 1 to 4 that are on foot show cargo.
    /// </summary>
    public bool StoryMissionCargoVisible(int slot = 1)
        => slot is >= 1 and <= 4 && OnFootFor(slot);

    /// <summary>
    /// The palm point lies in figure space and differs by figure style.
    /// </summary>
    public static Vector3 StoryMissionPalmAnchor(PlayerFigureStyle style) => style == PlayerFigureStyle.Friends
        ? new(0, 1.112158f, 0.292494f)
        : new(0, 1.280674f, 0.42394f);

    /// <summary>
    /// Cargo rests one tray thickness above the palm; Friends figures also push it 0.27 forward.
    /// </summary>
    public static Vector3 StoryMissionCargoOffset(PlayerFigureStyle style)
        => new(0, StoryMissionCarryTrayThickness, style == PlayerFigureStyle.Friends ? 0.27f : 0);

    // Positive support height below a feet-plane point after foot/leg pitch
    // and inward roll.
    public static float StoryMissionCarryFootLift(PlayerFigureStyle style,
        PlayerLocomotionPose motion, float yaw)
    {
        // Friends figures use their own leg parameters; the other style scales them by the shared
        // factor 0.714.
        var friends = style == PlayerFigureStyle.Friends;
        const float shared = 0.714f;
        var joints = PlayerLocomotion.Joints(motion, yaw,
            friends ? 0.711f : 0.7f * shared, friends ? 0.009f : 0.5f / 16f * shared,
            friends ? 2f : 1.4f, friends ? -0.01925f : 0f, friends ? 0.01925f : 0f);
        var lift = float.NegativeInfinity;

        // side −1 is the left leg and +1 the right; lift keeps the larger value of the two.
        for (var side = -1; side <= 1; side += 2)
        {
            var pitch = side < 0 ? joints.LeftLegPitch : joints.RightLegPitch;
            var roll = side < 0 ? joints.LeftLegRoll : joints.RightLegRoll;
            if (friends)
            {
                // Each leg is pitched about X and rolled about Z around its hip pivot. The sole's
                // four corners are then transformed, and the lowest one, as −Y, sets the lift.
                var pivot = new Vector3(side * 0.13f, 0.711f, -0.0405f);
                var transform = Matrix4x4.CreateTranslation(-pivot) *
                    Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateRotationZ(roll) *
                    Matrix4x4.CreateTranslation(pivot);
                for (var outer = 0; outer < 2; outer++)
                    for (var forward = 0; forward < 2; forward++)
                    {
                        var inwardEdge = side < 0 ? outer == 0 ? -0.2835f : -0.015f :
                            outer == 0 ? 0.015f : 0.2835f;
                        var point = Vector3.Transform(new Vector3(inwardEdge, 0,
                            forward == 0 ? -0.2085f : 0.1455f), transform);
                        lift = MathF.Max(lift, -point.Y);
                    }
            }
            else
            {
                // The analytic form uses the longer sole length when pitch is at least 0. With
                // pitch and roll both 0, every term is 0, so the lift is 0.
                var sole = pitch >= 0
                    ? 0.28125f * shared
                    : 0.21875f * shared;
                lift = MathF.Max(lift, sole * MathF.Abs(MathF.Sin(pitch)) * MathF.Cos(roll) +
                    0.225f * shared * MathF.Abs(MathF.Sin(roll)) - 0.7f * shared *
                    (1 - MathF.Cos(pitch) * MathF.Cos(roll)));
            }
        }

        // A non-finite result falls back to no lift.
        return float.IsFinite(lift) ? lift : 0;
    }

    /// <summary>
    /// Transforms apply in order: palm anchor, sitting or crouching pose, foot lift, yaw, then
    /// player position.
    /// </summary>
    public Matrix4x4 StoryMissionCarryFrame(int slot = 1)
    {
        var player = LocalPlayer(slot);
        var camera = LocalCamera(slot);
        var figureStyle = FigureStyleFor(slot);
        var seated = player.Sitting
            ? Matrix4x4.CreateTranslation(0, figureStyle == PlayerFigureStyle.Friends ? -0.32f : -0.3f, 0)
            : player.Crouching
            ? Matrix4x4.CreateTranslation(new Vector3(0, -0.85f, 0)) *
                Matrix4x4.CreateRotationX(0.45f) *
                Matrix4x4.CreateTranslation(new Vector3(0, 0.2f, 0))
            : Matrix4x4.Identity;
        // Sitting and crouching skip the foot lift, because the seated matrix already sets the
        // height.
        var footLift = player.Sitting || player.Crouching ? 0 :
            StoryMissionCarryFootLift(figureStyle, LocalPlayerLocomotion(slot), camera.Yaw);
        var frame = Matrix4x4.CreateTranslation(StoryMissionPalmAnchor(figureStyle)) *
            seated * Matrix4x4.CreateTranslation(0, footLift, 0) *
            Matrix4x4.CreateRotationY(camera.Yaw) *
            Matrix4x4.CreateTranslation(player.Position);
        var airPose = LocalPlayerAirPose(slot);
        // When airborne, the frame is tilted by airPose.Angle around a point 0.9 above the feet.
        // The tilt uses a horizontal axis derived from the yaw plus the air heading.
        if (!player.Sitting && !player.Crouching && float.IsFinite(airPose.Angle) && airPose.Angle != 0 &&
            float.IsFinite(airPose.Heading))
        {
            var center = player.Position + Vector3.UnitY * 0.9f;
            var a = camera.Yaw + airPose.Heading;
            frame *= Matrix4x4.CreateTranslation(-center) *
                Matrix4x4.CreateFromAxisAngle(new Vector3(MathF.Cos(a), 0, -MathF.Sin(a)), airPose.Angle) *
                Matrix4x4.CreateTranslation(center);
        }
        return frame;
    }

    // Hand-held presentation for a first-person viewer.
    public Matrix4x4 StoryMissionCarryPresentationFrame(int viewerSlot = 1)
    {
        // Any viewer other than slot 1, or one who sees their own figure, gets slot 1's world
        // carry frame.
        if (viewerSlot != 1 || SeesOwnFigure(viewerSlot))
            return StoryMissionCarryFrame();
        // The object is placed 1 unit ahead of the eye, 0.18 right and 0.32 down, then scaled to
        // 0.68 and turned by yaw only.
        var t = Camera.Eye + Camera.Forward * 1f + Camera.Right * 0.18f - Vector3.UnitY * 0.32f;
        return Matrix4x4.CreateScale(0.68f) * Matrix4x4.CreateRotationY(Camera.Yaw) * Matrix4x4.CreateTranslation(t);
    }
}
