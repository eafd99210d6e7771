using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>The moving layer of the real town: residents, riders and vehicles, posed every frame.</summary>
public sealed partial class WorldRenderer
{
    /// <summary>
    /// Per figure, the body move computed by TownFigureJoint this frame: a stroll rotation and
    /// translation, or only the walking lift. Every slot of that figure reuses it.
    /// </summary>
    Matrix4x4[] _townFigureMoves = Array.Empty<Matrix4x4>();
    /// <summary>
    /// Per figure, whether the camera stands inside it this frame. It is computed once under
    /// _townPoseStamp so that a figure is dropped whole rather than part by part.
    /// </summary>
    bool[] _townFigureCleared = Array.Empty<bool>();
    int _townStandInCount;

    /// <summary>
    /// Lists the parts of every figure and vehicle of the town as figure slots, and marks them as
    /// moving so the static layer leaves them out. Each actor's first slot carries the cube that
    /// stands in for it from afar.
    /// </summary>
    void PrepareRealTownFigures(Simulation sim, RealTownPack pack, RealTownPack.Model?[] models, Matrix4x4[] places,
        HashSet<long> moving, List<TownFigureSlot> slots)
    {
        var modelVehicles = World.RealTownModelVehicles;
        // These three lists get exactly one entry per kept figure, so figureIndex below indexes
        // them and every per-figure array sized at the end.
        var strolls = new List<(Vector3 Centre, Vector2[] Offsets, float Amp, int Channel)?>();
        var dolls = new List<bool>();
        var rigs = new List<RealTownPack.FigureWalkingRig>();
        int actors = 0;
        for (int b = 0; b < models.Length; b++)
        {
            var model = models[b];
            if (model is null) continue;
            // Vehicles are looked up by model id; a model without vehicles gets an empty array.
            World.RealTownVehicle[] vehicles = modelVehicles is not null && modelVehicles.TryGetValue(model.Id, out var list) ? list : [];
            // Maps each instance to the first vehicle that lists it; TryAdd keeps the earliest one
            // when a part appears in several vehicles.
            var vehicleOf = new Dictionary<int, int>();
            for (int v = 0; v < vehicles.Length; v++)
                foreach (int instance in vehicles[v].Instances) vehicleOf.TryAdd(instance, v);
            for (int f = 0; f < model.Figures.Length; f++)
            {
                var figure = model.Figures[f];
                // The uint cast rejects both negative and too-large torso indices in one
                // comparison.
                if ((uint)figure.Torso >= model.Instances.Length) continue;
                // Joint -1 means the part has no swing of its own and only follows the body move.
                var parts = new Dictionary<int, int> { [figure.Torso] = -1 };
                // Only five joints are read, matching the five pose floats stored per figure,
                // which are indexed as figure * 5 + joint.
                for (int j = 0; j < figure.Joints.Length && j < 5; j++)
                    foreach (int instance in figure.Joints[j].Instances) parts.TryAdd(instance, j);
                foreach (int instance in figure.StrollBody ?? []) parts.TryAdd(instance, -1);
                // The torso's axes in model space: up becomes the head's swing axis and right the
                // limbs' axis, and forward is taken from -Z.
                var torso = model.Instances[figure.Torso].Transform;
                var up = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, torso));
                var right = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, torso));
                var forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, torso));
                int figureIndex = strolls.Count;
                bool story = PrepareTownStoryFigure(b, f, figureIndex, model, figure, torso, places[b]);
                // Amp holds the torso's rest heading. For an untransformed torso, forward is
                // (0,0,-1) and Atan2(0,-1) = π. TownFigureJoint rotates by yaw - Amp, so the
                // stroll yaw is applied relative to that heading.
                strolls.Add(figure.StrollCorners is { Length: > 0 } corners
                    ? (figure.StrollFeet, corners, MathF.Atan2(forward.X, forward.Z), World.RealTownResidentPhase(b, f))
                    : null);
                dolls.Add(figure.Doll);
                rigs.Add(pack.WalkingRig(model, figure));
                // A figure rides a vehicle when its torso instance is one of that vehicle's parts.
                int vehicle = vehicleOf.TryGetValue(figure.Torso, out int rides) ? rides : -1;
                AddTownActorSlots(pack, model, b, f, places[b], parts, moving, slots, figureIndex, figure.Rides, figure.Sweeps, story,
                    up, right, vehicle, null);
                actors++;
            }
            // Vehicles are handled after the model's figures, so parts already claimed by a rider
            // stay with the rider and the vehicle takes only what is left.
            for (int v = 0; v < vehicles.Length; v++)
            {
                var parts = new Dictionary<int, int>();
                foreach (int instance in vehicles[v].Instances)
                    if ((uint)instance < model.Instances.Length && !moving.Contains(World.TownPartKey(b, instance))) parts.TryAdd(instance, -1);
                // A vehicle whose parts were all claimed by figures adds no slots and is not
                // counted as an actor.
                if (parts.Count == 0) continue;
                // building * 1024 + v is the same vehicle key used for the per-frame vehicle poses
                // and gaits.
                AddTownActorSlots(pack, model, b, v, places[b], parts, moving, slots, -1, false, false,
                    _townStoryAssignedVehicles.Contains(b * 1024 + v), Vector3.UnitY, Vector3.UnitX, v, vehicles[v]);
                actors++;
            }
        }
        // Story props move as actors of their own, unless a figure or vehicle already carries them.
        foreach (var prop in _townStoryPropParts.GroupBy(entry => entry.Value))
        {
            // Prop keys pack the building above bit 24 and the instance in the low 24 bits; the
            // building is read from the group's first entry.
            int building = (int)(prop.First().Key >> 24);
            // A building index past the model list yields null, and the prop is skipped.
            var model = building < models.Length ? models[building] : null;
            if (model is null) continue;
            var parts = new Dictionary<int, int>();
            foreach (var entry in prop)
            {
                int instance = (int)(entry.Key & 0xFFFFFF);
                // Parts already taken by a figure or vehicle are left out, so those carry the prop
                // instead.
                if ((uint)instance < model.Instances.Length && !moving.Contains(entry.Key)) parts.TryAdd(instance, -1);
            }
            if (parts.Count == 0) continue;
            // For a prop actor the ordinal is the prop id rather than a figure or vehicle index.
            AddTownActorSlots(pack, model, building, prop.Key, places[building], parts, moving, slots, -1, false, false, false,
                Vector3.UnitY, Vector3.UnitX, -1, null);
            actors++;
        }
        // The per-figure arrays are rebuilt here, so their stamps start at zero and are recomputed
        // on the first update.
        _townStrolls = [.. strolls];
        _townDolls = [.. dolls];
        _townWalkingRigs = [.. rigs];
        _townStrollDistances = new float[strolls.Count];
        _townWalkingLifts = new float[strolls.Count];
        _townFigureStamp = new int[strolls.Count];
        // Five floats per figure: yaw, left arm, right arm, left leg, right leg.
        _townFigurePoses = new float[strolls.Count * 5];
        _townStrollPoses = new (Vector2, float, bool)[strolls.Count];
        _townFigureMoves = new Matrix4x4[strolls.Count];
        _townFigureCleared = new bool[strolls.Count];
        _townPoseStamp = new int[strolls.Count];
        _townStandInCount = actors;
    }

    void AddTownActorSlots(RealTownPack pack, RealTownPack.Model model, int building, int ordinal, Matrix4x4 place,
        Dictionary<int, int> parts, HashSet<long> moving, List<TownFigureSlot> slots, int figure, bool rides, bool sweeps,
        bool story, Vector3 up, Vector3 right, int vehicle, World.RealTownVehicle? carried)
    {
        // The bounds start inverted so that the first part sets them; the loop unions the bounds
        // of all the actor's parts in model space.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (int instance in parts.Keys)
        {
            var (low, high) = PlacedPartBounds(pack.Parts[model.Instances[instance].Part], model.Instances[instance].Transform);
            min = Vector3.Min(min, low);
            max = Vector3.Max(max, high);
        }
        // The centre stays in model space as Anchor; its placed copy is given to the slot as the
        // actor's home position.
        var centre = (min + max) * 0.5f;
        // For figures the ordinal is the figure's index within the model, which gives access to
        // the joint pivots.
        var figureParts = figure >= 0 ? model.Figures[ordinal] : null;
        // Wheel offsets and radii keyed by model instance, taken only when a vehicle is carried;
        // the first entry per instance wins.
        var wheels = new Dictionary<int, (Vector3 Centre, float Radius)>();
        if (carried is not null)
            foreach (var wheel in carried.Wheels)
                wheels.TryAdd(wheel.Model, (wheel.Offset, wheel.Radius));
        bool first = true;
        foreach ((int instance, int joint) in parts)
        {
            // moving.Add fails when another actor already owns the part, which keeps every part in
            // exactly one slot. The static layer also uses this set to skip moving parts.
            if (!moving.Add(World.TownPartKey(building, instance))) continue;
            var part = model.Instances[instance];
            bool lamp = RealTownPack.IsLamp(pack.Parts[part.Part].Name, part.Colour);
            var swatch = TownSwatch(part.Colour);
            var slot = new TownFigureSlot(building, ordinal, part.Transform, place, swatch, model.ShadeOf(instance), figure, rides, joint,
                joint >= 0 && figureParts is not null ? figureParts.Joints[joint].Pivot : default, up, right,
                Vector3.Transform(centre, place), vehicle)
            {
                Sweeps = sweeps,
                StoryAssigned = story,
                Instance = instance,
                Glow = lamp ? 1 : 0,
                Anchor = centre,
                Reach = (max - min).Length() * 0.5f,
            };
            // A wheel slot gets its centre, normalized axle and radius, so it can spin by distance
            // rolled over radius.
            if (wheels.TryGetValue(instance, out var spin) && carried is not null)
                slot = slot with { WheelCentre = spin.Centre, WheelAxle = Vector3.Normalize(carried.HomeAxle), WheelRadius = spin.Radius };
            // A part that is a story prop records its prop id, letting TownActorPlace move it with
            // the prop's story.
            if (_townStoryPropParts.TryGetValue(((long)building << 24) | (uint)instance, out int prop))
                slot = slot with { StoryProp = prop };
            if (first)
            {
                // The cube is scaled to the bounds size with each axis at least 0.05, so flat
                // parts still give a visible cube. For example, size (2,0,1) becomes (2,0.05,1).
                slot = slot with { Box = Matrix4x4.CreateScale(Vector3.Max(max - min, new Vector3(0.05f))) * Matrix4x4.CreateTranslation(centre), BoxSwatch = swatch };
                first = false;
            }
            slots.Add(slot);
        }
    }

    /// <summary>
    /// Poses every moving part near the eye for this frame: story figures follow their story,
    /// strollers walk their loop, riders and walkers move with their vehicle, and the rest idle in
    /// place. Actors beyond their detail distance are drawn as their stand-in cube.
    /// </summary>
    void UpdateRealTownFigures(Simulation sim, PlanetVector eye, int localViewer)
    {
        _townStandIn.DrawCount = 0;
        if (_townFigureSlots.Length == 0 || _townFigureInstances is null || sim.Planetary?.Legacy is not { } legacy) return;
        World world = sim.World;
        var local = eye.RelativeTo(_townAnchor);
        double clock = RealTownFigureClock ?? world.RealTownResidentClock;
        // Joint animation uses the native animation time when it is finite, and otherwise
        // milliseconds since the scene epoch converted to seconds.
        double seconds = double.IsFinite(NativeAnimationSeconds) ? NativeAnimationSeconds
            : (Environment.TickCount64 - _sceneAnimationEpoch) / 1000.0;
        // Advancing the frame invalidates every per-figure stamp, so pose and clearance work runs
        // once per figure this frame.
        _townFigureFrame++;
        SetTownClearance(sim, localViewer);
        // Converts a position from the legacy body's frame into town-anchor space, the space that
        // place matrices use.
        Vector3 ToTown(Vector3 original) => legacy.ToGlobal(_townBody, original).RelativeTo(_townAnchor);

        // Story figures and the loose props they move.
        Span<Vector3> viewers = [local + _townCentre];
        _townStoryCapture.Clear();
        _townStoryFigures.Clear();
        // Story moves keyed by pose identity, so props held by a figure can follow its move.
        var owners = new Dictionary<long, Matrix4x4>();
        world.CaptureTownStoryPoses(viewers, _townStoryCapture);
        foreach (var pose in _townStoryCapture)
        {
            if (!_townStorySources.TryGetValue(pose.Identity.Key, out var source)) continue;
            var from = Vector3.Transform(source.Foot, source.Place);
            // The move carries the figure's home foot and axes, placed in the town, onto the
            // story's foot and axes.
            var move = RealTownPack.StoryMove(from, Vector3.TransformNormal(source.Forward, source.Place),
                Vector3.TransformNormal(source.Up, source.Place), ToTown(pose.WorldFoot), pose.Forward, pose.Up);
            _townStoryFigures[source.Figure] = (pose, move, ToTown(pose.WorldFoot));
            owners[pose.Identity.Key] = move;
        }
        // Clearing marks every prop inactive, so a prop not captured this frame falls back to its
        // home or vehicle placement.
        Array.Clear(_townStoryPropRenders);
        _townStoryPropCapture.Clear();
        world.CaptureTownStoryProps(viewers, _townStoryPropCapture);
        foreach (var prop in _townStoryPropCapture)
        {
            if (!_townStoryPropIds.TryGetValue((prop.OwnerKey, prop.PropIndex), out int id) || id >= _townStoryPropRenders.Length) continue;
            var source = _townStoryPropSources[id];
            var home = Vector3.Transform(source.Foot, source.Place);
            var facing = Vector3.TransformNormal(Vector3.UnitZ, source.Place);
            // A prop forward near zero length is replaced by the home facing so the move keeps a
            // defined heading.
            var placed = RealTownPack.StoryMove(home, facing, Vector3.UnitY, ToTown(prop.WorldAnchor),
                prop.Forward.LengthSquared() > 1e-6f ? prop.Forward : facing, prop.Up);
            // Without a captured owner, the held move equals the placed one, so the blend has both
            // ends on the prop's own placement.
            var held = owners.TryGetValue(prop.OwnerKey, out var owner) ? owner : placed;
            _townStoryPropRenders[id] = new StoryPropRender { Active = true, Move = StoryPropBlend(held, placed, prop.Phase, prop.Progress) };
        }

        // Where every driven car and every passer-by is now.
        _townVehiclePoses.Clear();
        var modelVehicles = World.RealTownModelVehicles;
        foreach (var car in world.RealTownCars)
            if (VehicleOf(modelVehicles, car.Building, car.Vehicle) is { } vehicle)
                _townVehiclePoses[car.Building * 1024 + car.Vehicle] = (vehicle.Move(ToTown(car.Position), car.Yaw, car.Pitch, car.Roll),
                    ToTown(car.Position), car.Yaw, car.Rolled, false);
        // Walkers share the vehicle key and tuple with cars; Distance stands in for the rolled
        // amount.
        foreach (var walker in world.RealTownLife)
            if (VehicleOf(modelVehicles, walker.Building, walker.Vehicle) is { } vehicle)
            {
                // A Y below -500 marks the walker as hidden. Its Fade flag makes TownActorPlace
                // return false and skip its slots.
                bool hidden = walker.Position.Y < -500f;
                _townVehiclePoses[walker.Building * 1024 + walker.Vehicle] = (hidden ? default : vehicle.Move(ToTown(walker.Position), walker.Yaw),
                    ToTown(walker.Position), walker.Yaw, walker.Distance, hidden);
                // Gaits are not cleared each frame; TownFigureJoint uses one only when the vehicle
                // also has a pose this frame.
                _townLifeGaits[walker.Building * 1024 + walker.Vehicle] = (walker.Distance, walker.Speed);
            }

        int total = _townFigureSlots.Length;
        if (_townLodScratch.Length < total) _townLodScratch = new TownInstance[total];
        if (_townFigureData.Length < total + _townStandInCount) _townFigureData = new TownInstance[total + _townStandInCount];
        if (_townStandInData.Length < _townStandInCount) _townStandInData = new TownInstance[Math.Max(1, _townStandInCount)];
        int count = 0, standIns = 0;
        float figureDetail = MathF.Min(RealTownLifeDistance, RealTownFigureDetail) * _townLodBias;
        float drawDistance = RealTownDrawDistance * _townLodBias;
        // Each batch fills a contiguous range: full-detail instances first, then its LOD instances
        // copied behind them.
        for (int b = 0; b < _townFigureBatches.Length; b++)
        {
            ref var batch = ref _townFigureBatches[b];
            batch.DrawStart = count;
            int lod = 0;
            for (int s = batch.StartInstance; s < batch.StartInstance + batch.Count; s++)
            {
                var slot = _townFigureSlots[s];
                if (_townFigureState[s] == TownPartHidden) continue;
                if (!TownActorPlace(slot, modelVehicles, out var place, out float rolled, out bool home)) continue;
                // An actor at home goes with its building's culling; one on the move is drawn wherever it is.
                if (home && _townLevels.Length > slot.Building
                    && (_townLevels[slot.Building] == (byte)RealTownDetail.Culled || _townOccluded[slot.Building])) continue;
                var anchor = Vector3.Transform(slot.Anchor, place);
                // A figure the camera stands inside is left out whole for this frame.
                if (slot.Figure >= 0 && slot.Vehicle < 0)
                {
                    if (_townPoseStamp[slot.Figure] != _townFigureFrame)
                    {
                        _townPoseStamp[slot.Figure] = _townFigureFrame;
                        _townFigureCleared[slot.Figure] = TownClearedByCamera(anchor, slot.Reach);
                    }
                    if (_townFigureCleared[slot.Figure]) continue;
                }
                // Distance is measured from the placed anchor, so a moving actor is culled where
                // it stands now.
                float distance = Vector3.Distance(anchor, local);
                if (distance > drawDistance) continue;
                var vehicle = slot.Vehicle >= 0 ? VehicleOf(modelVehicles, slot.Building, slot.Vehicle) : null;
                // Standalone figures use the figure distance. Vehicles, riders and props use the
                // flyer distance for flying vehicles and the vehicle distance otherwise.
                float detail = slot.Figure >= 0 && slot.Vehicle < 0 ? figureDetail
                    : (vehicle?.Flies == true ? RealTownFlyerDistance : MathF.Min(RealTownVehicleDistance, RealTownVehicleDetail)) * _townLodBias;
                // Past the detail distance only the box slot emits a cube, and the actor's other
                // parts are dropped.
                if (distance > detail)
                {
                    if (slot.Box != default) _townStandInData[standIns++] = TownInstance.From(slot.Box * place, slot.BoxSwatch, slot.Shade);
                    continue;
                }
                // Transforms compose left to right: the part's local matrix, then the joint swing
                // and body move, then the wheel spin, then the placement. A wheel of radius 0.5
                // that has rolled 3 turns by 6 radians.
                var matrix = slot.Local;
                if (slot.Figure >= 0) matrix *= TownFigureJoint(slot, world, clock, seconds);
                if (slot.WheelRadius > 0.01f)
                    matrix *= Matrix4x4.CreateTranslation(-slot.WheelCentre) * Matrix4x4.CreateFromAxisAngle(slot.WheelAxle, rolled / slot.WheelRadius)
                        * Matrix4x4.CreateTranslation(slot.WheelCentre);
                matrix *= place;
                var instance = TownInstance.From(matrix, slot.Swatch, slot.Shade, slot.Glow);
                // Instances past the LOD distance in a batch with a LOD variant are held in
                // scratch, so they can follow the batch's full-detail run.
                if (batch.HasLod && distance >= RealTownLodDistance * _townLodBias) _townLodScratch[lod++] = instance;
                else _townFigureData[count++] = instance;
            }
            // DrawCount is taken before the LOD copy, so it counts only the full-detail instances.
            batch.DrawCount = count - batch.DrawStart;
            batch.DrawLod = lod;
            if (lod > 0) { Array.Copy(_townLodScratch, 0, _townFigureData, count, lod); count += lod; }
        }
        _townStandIn.DrawStart = count;
        _townStandIn.DrawCount = standIns;
        Array.Copy(_townStandInData, 0, _townFigureData, count, standIns);
        UploadTownInstances(_townFigureInstances, _townFigureData, count + standIns);
    }

    static World.RealTownVehicle? VehicleOf(IReadOnlyDictionary<string, World.RealTownVehicle[]>? vehicles, int building, int vehicle)
    {
        // A building index leads to the model name in the plan, and the name leads to the vehicle
        // array; an index out of range on either step gives null.
        var plan = BrickRealTownPlan.Buildings;
        return vehicles is not null && (uint)building < plan.Length && vehicles.TryGetValue(plan[building].Model, out var list)
            && (uint)vehicle < list.Length ? list[vehicle] : null;
    }

    /// <summary>
    /// Where an actor's model space lies in the town this frame: with its vehicle when that moves,
    /// with its story when one holds it, or with its building; false when it is hidden.
    /// </summary>
    bool TownActorPlace(in TownFigureSlot slot, IReadOnlyDictionary<string, World.RealTownVehicle[]>? vehicles,
        out Matrix4x4 place, out float rolled, out bool home)
    {
        // The checks run in priority order: active story prop, posed vehicle, visible story
        // figure, home. Only home sets the flag used for building culling.
        place = slot.Place;
        rolled = 0;
        home = false;
        if (slot.StoryProp >= 0 && slot.StoryProp < _townStoryPropRenders.Length && _townStoryPropRenders[slot.StoryProp].Active)
        {
            // The prop's move is applied after its home placement because it is expressed in
            // town-anchor space.
            place = slot.Place * _townStoryPropRenders[slot.StoryProp].Move;
            return true;
        }
        if (slot.Vehicle >= 0 && _townVehiclePoses.TryGetValue(slot.Building * 1024 + slot.Vehicle, out var pose))
        {
            if (pose.Fade) return false;
            place = pose.World;
            // Only vehicle poses supply a rolled amount; every other case leaves it at zero and
            // its wheels unturned.
            rolled = pose.Phase;
            return true;
        }
        if (slot.Figure >= 0 && slot.StoryAssigned && _townStoryFigures.TryGetValue(slot.Figure, out var story))
        {
            if (!story.Pose.Visible) return false;
            place = slot.Place * story.World;
            return true;
        }
        home = true;
        return true;
    }

    /// <summary>The joint swing of one figure part, and the figure's stroll, in model space.</summary>
    Matrix4x4 TownFigureJoint(in TownFigureSlot slot, World world, double clock, double seconds)
    {
        int figure = slot.Figure;
        // The first slot of a figure seen this frame computes the pose; later slots of that figure
        // reuse the cached arrays.
        if (_townFigureStamp[figure] != _townFigureFrame)
        {
            _townFigureStamp[figure] = _townFigureFrame;
            var rig = _townWalkingRigs[figure];
            bool doll = _townDolls[figure];
            (float Yaw, float LeftArm, float RightArm, float LeftLeg, float RightLeg) pose;
            var move = Matrix4x4.Identity;
            float lift = 0;
            if (slot.StoryAssigned && _townStoryFigures.TryGetValue(figure, out var story))
            {
                var p = story.Pose;
                var joints = RealTownPack.StoryJoints(p.Action, p.ActionSeconds, figure, doll, p.WalkingDistance, p.WalkingSpeed, rig);
                pose = (joints.Torso, joints.LeftArm, joints.RightArm, joints.LeftLeg, joints.RightLeg);
            }
            else if (slot.Vehicle >= 0 && _townLifeGaits.TryGetValue(slot.Building * 1024 + slot.Vehicle, out var gait)
                     && _townVehiclePoses.ContainsKey(slot.Building * 1024 + slot.Vehicle))
            {
                // A walker counts as walking when its gait speed exceeds 0.08; only walking adds
                // the leg lift.
                bool walking = gait.Z > .08f;
                pose = RealTownPack.FigurePose(figure, slot.Rides, seconds, slot.Sweeps, walking, 0, doll, gait.X, gait.Z, rig);
                if (walking) lift = RealTownPack.WalkingLift(pose.LeftLeg, pose.RightLeg, rig);
            }
            else if (slot.Vehicle < 0 && _townStrolls[figure] is { } stroll)
            {
                // Strollers follow the resident clock, which may be overridden, rather than the
                // animation seconds, so their loop position follows the world.
                var (offset, yaw, walking) = World.RealTownResidentStrollPose(stroll.Channel, stroll.Offsets, stroll.Amp, clock);
                float distance = RealTownPack.StrollDistance(stroll.Channel, stroll.Offsets, clock);
                // While walking, a fixed speed of 0.75 drives the gait.
                pose = RealTownPack.FigurePose(figure, slot.Rides, seconds, slot.Sweeps, walking, 0, doll, distance, walking ? .75f : 0, rig);
                if (walking) lift = RealTownPack.WalkingLift(pose.LeftLeg, pose.RightLeg, rig);
                _townStrollDistances[figure] = distance;
                _townStrollPoses[figure] = (offset, yaw, walking);
                // The figure turns about the stroll centre by its yaw relative to the rest
                // heading, then moves to centre plus offset, lifted on Y.
                move = Matrix4x4.CreateTranslation(-stroll.Centre) * Matrix4x4.CreateRotationY(yaw - stroll.Amp)
                    * Matrix4x4.CreateTranslation(stroll.Centre + new Vector3(offset.X, lift, offset.Y));
            }
            else
                pose = RealTownPack.FigurePose(figure, slot.Rides, seconds, slot.Sweeps, false, 0, doll);
            _townWalkingLifts[figure] = lift;
            // Walkers on a vehicle have no stroll move, so their lift becomes a pure vertical
            // translation.
            if (move.IsIdentity && lift != 0) move = Matrix4x4.CreateTranslation(0, lift, 0);
            _townFigureMoves[figure] = move;
            int at = figure * 5;
            _townFigurePoses[at] = pose.Yaw;
            _townFigurePoses[at + 1] = pose.LeftArm;
            _townFigurePoses[at + 2] = pose.RightArm;
            _townFigurePoses[at + 3] = pose.LeftLeg;
            _townFigurePoses[at + 4] = pose.RightLeg;
        }
        var result = _townFigureMoves[figure];
        // A jointed part swings about its pivot before the body move is applied, so the swing
        // stays in the figure's own frame.
        if (slot.Joint >= 0)
        {
            float angle = _townFigurePoses[figure * 5 + slot.Joint];
            // The head turns about the torso's up axis, and the other joints about its right axis.
            var axis = slot.Joint == RealTownPack.Figure.Head ? slot.Up : slot.Right;
            // A zero angle or a near-zero axis leaves only the body move.
            if (angle != 0 && axis.LengthSquared() > 1e-6f)
                result = Matrix4x4.CreateTranslation(-slot.Pivot) * Matrix4x4.CreateFromAxisAngle(axis, angle)
                    * Matrix4x4.CreateTranslation(slot.Pivot) * result;
        }
        return result;
    }
}
