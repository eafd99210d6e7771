/*
 * Turns authored figures and vehicles from a RealTownPack into flat, serializable actor data for
 * films. Every actor passes through Data, which packs parts as 14-float rows and joints as 8-float
 * rows and also builds and validates a NativeCinematicModel that travels beside them. FilmFigure
 * re-bases a figure onto a frame taken from its foot and feeds both FilmSpectators, which collects
 * up to eight upright figures, and FilmMotionContext. FilmMotionContext picks up to five vehicles
 * with wheel joints, places the figures of each placed town set into the world (mirroring variant
 * sets), and returns it all as one MotionData.
 */
using ValteTor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace ValteTor.Render;

/// <summary>Curates native cast/pose data from the town pack.</summary>
public static class NativeCityLifeCatalog
{
    static float[] Vector(Vector3 v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Each row holds 14 floats: part, colour, then the matrix's M11, M21, M31, M12, M22, M32, M13,
    /// M23, M33, then the translation M41 to M43. FilmMotionContext's mirroring relies on offsets 2
    /// to 4 and 11 being M11, M21, M31 and M41.
    /// </summary>
    static float[] FilmRow(RealTownPack.Instance p)
    {
        var m = p.Transform;
        return [p.Part, p.Colour, m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, m.M13, m.M23, m.M33, m.M41, m.M42, m.M43];
    }

    /// <summary>
    /// The joints array must hold 8 floats per part (kind, pivot xyz, axis xyz, one extra value),
    /// in the same order as parts. An empty walking array means no walking rig; otherwise walking
    /// needs at least 8 values.
    /// </summary>
    static FilmActorModelData Data(string id, string source, RealTownPack.Instance[] parts, float[] joints, float[] walking)
    {
        var animatedParts = new NativeCinematicJoint[parts.Length];
        for (var i = 0; i < animatedParts.Length; i++)
        {
            var o = i * 8;
            animatedParts[i] = new NativeCinematicJoint((int)joints[o], new(joints[o + 1], joints[o + 2], joints[o + 3]), new(joints[o + 4], joints[o + 5], joints[o + 6]), joints[o + 7]);
        }
        var walkingRig = walking.Length != 0
            ? new RealTownPack.FigureWalkingRig(walking[0], walking[1], walking[2])
            { MinForward = walking[3], MaxForward = walking[4], PitchSign = walking[5], RestLeftArm = walking[6], RestRightArm = walking[7] }
            : default(RealTownPack.FigureWalkingRig?);
        var nativeModel = new NativeCinematicModel(id, parts) { Joints = animatedParts, WalkingRig = walkingRig };
        NativeCinematicAnimation.Validate(nativeModel);
        // The model is validated before the record is built, so anything
        // NativeCinematicAnimation.Validate rejects never reaches a caller.
        return new(id, source, parts.Length, [.. parts.SelectMany(FilmRow)], joints, walking) { Native = nativeModel };
    }

    /// <summary>
    /// This is the union of all joint instances, the rest instances and the torso, without
    /// duplicates. Indices outside model.Instances are dropped, so the result can be shorter than
    /// the figure's own lists.
    /// </summary>
    static int[] FigureIndices(RealTownPack.Model model, RealTownPack.Figure figure) =>
        figure.Joints.SelectMany(j => j.Instances).Concat(figure.Rest).Append(figure.Torso).Distinct().Where(i => i >= 0 && i < model.Instances.Length).ToArray();

    /// <summary>
    /// The foot and forward outputs are in model space, before normalization. The caller has to
    /// move them into the world itself.
    /// </summary>
    static FilmActorModelData? FilmFigure(RealTownPack pack, RealTownPack.Model model, RealTownPack.Figure figure, string id, out Vector3 foot, out Vector3 forward, bool standingOnly = false)
    {
        foot = default;
        forward = Vector3.UnitZ;
        if (figure.Rides || figure.Doll) return null;
        var indices = FigureIndices(model, figure);
        // A figure qualifies only with 5 to 80 usable instances and at least five joint groups.
        // The later uses of Joints[3] and Joints[4] depend on this check.
        if (indices.Length is < 5 or > 80 || figure.Joints.Length < 5) return null;
        var torsoTransform = model.Instances[figure.Torso].Transform;
        var up = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, torsoTransform));
        // The figure's forward is the torso's -Z direction, and up is its +Y.
        forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, torsoTransform));
        var low = float.MaxValue;
        // The lowest world Y is taken over all eight bounding-box corners of every part in joint
        // groups 3 and 4. This value becomes the ground height of the foot.
        foreach (var instanceIndex in figure.Joints[3].Instances.Concat(figure.Joints[4].Instances))
        {
            var part = model.Instances[instanceIndex];
            var source = pack.Parts[part.Part];
            for (var corner = 0; corner < 8; corner++)
            {
                var local = new Vector3((corner & 1) == 0 ? source.Min.X : source.Max.X, (corner & 2) == 0 ? source.Min.Y : source.Max.Y, (corner & 4) == 0 ? source.Min.Z : source.Max.Z);
                low = MathF.Min(low, Vector3.Transform(local, part.Transform).Y);
            }
        }
        // If groups 3 and 4 hold no instances, no ground height exists, so the figure is rejected.
        if (low == float.MaxValue) return null;
        var pivot = figure.Joints[3].Instances.Length > 0 ? figure.Joints[3].Pivot : figure.Joints[4].Pivot;
        // An upright spectator needs up.Y of at least .95 and a pivot .5 to 1.1 units above the
        // ground. For example, a pivot at Y 1.0 with the ground at 0.2 gives 0.8, which passes.
        if (standingOnly && (up.Y < .95f || pivot.Y - low is < .5f or > 1.1f)) return null;
        foot = new(pivot.X, low, pivot.Z);
        // StoryMove is given the foot frame and the origin frame. Parts, pivots and axes below are
        // all transformed by this same matrix.
        var normalize = RealTownPack.StoryMove(foot, forward, up, Vector3.Zero, Vector3.UnitZ, Vector3.UnitY);
        var right = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, torsoTransform));
        var joints = new Dictionary<int, (int Kind, Vector3 Pivot, Vector3 Axis)>();
        // Group 0 turns about the up axis and the other groups about the right axis. An instance
        // listed in several groups keeps the entry of the highest kind, because later assignments
        // overwrite earlier ones.
        for (var kind = 0; kind < 5; kind++)
            foreach (var index in figure.Joints[kind].Instances)
                joints[index] = (kind, Vector3.Transform(figure.Joints[kind].Pivot, normalize), Vector3.Normalize(Vector3.TransformNormal(kind == 0 ? up : right, normalize)));
        var rig = pack.WalkingRig(model, figure);
        // Joint rows follow the order of indices. Instances without a joint get kind -1 with
        // zeros, so the 8-per-part layout that Data expects still holds.
        return Data(id, model.Id, [.. indices.Select(i => { var p = model.Instances[i]; return p with { Transform = p.Transform * normalize }; })], [.. indices.SelectMany(i => joints.TryGetValue(i, out var r) ? (float[])[r.Kind, r.Pivot.X, r.Pivot.Y, r.Pivot.Z, r.Axis.X, r.Axis.Y, r.Axis.Z, 0] : (float[])[-1, 0, 0, 0, 0, 0, 0, 0])], [rig.Height, rig.SoleForward, rig.Stride, rig.MinForward, rig.MaxForward, rig.PitchSign, rig.RestLeftArm, rig.RestRightArm]);
    }

    /// <summary>Genuine native people standing upright for the spectator crowd.</summary>
    public static FilmActorModelData[] FilmSpectators(RealTownPack pack)
    {
        // Figures are taken in the order the Models dictionary yields them. The second break is
        // needed because the first one only leaves the figure loop.
        var result = new List<FilmActorModelData>();
        foreach (var model in pack.Models.Values)
        {
            foreach (var figure in model.Figures)
            {
                var spectator = FilmFigure(pack, model, figure, $"spectator-{result.Count}", out _, out _, standingOnly: true);
                if (spectator is null) continue;
                result.Add(spectator);
                if (result.Count == 8) break;
            }
            if (result.Count == 8) break;
        }
        return result.ToArray();
    }

    /// <summary>Real authored cars, inhabitants, and their lots.</summary>
    public static MotionData FilmMotionContext(Simulation sim, RealTownPack pack, Vector3 origin, Vector3? near = null)
    {
        var cars = new List<CarData>();
        var residents = new List<ResidentData>();
        var meta = new Dictionary<string, object[]>();
        var vehicles = World.RealTownModelVehicles;
        if (vehicles is not null)
        {
            foreach (var kv in vehicles)
                meta[kv.Key] = [.. kv.Value.Where(v => (v.Kind is 0 or 4)).Select(v => (object)new { k = v.Kind, c = Vector(v.Centre), f = new[] { v.Forward.X, v.Forward.Y }, s = Vector(v.Size) })];

            // Candidates are kind 0 with a driver seat of style 1, or kind 4, within the size
            // limits and present in the pack. They are ranked by Rider descending, then by fewest
            // instances, so simpler models win ties.
            var cruisers = vehicles.SelectMany(kv => kv.Value.Select((v, i) => (kv.Key, v, i)))
                .Where(c => (c.v.Kind == 0 && c.v.DriverSeat?.Style == 1) || c.v.Kind == 4)
                .Where(c => c.v.Size.X > 2.8f && c.v.Size.X < 12 && c.v.Size.Z >= 1.4f && c.v.Size.Z <= 3.3f && c.v.Size.Y < 4.4f && c.v.Instances.Length < 500)
                .Where(c => pack.Models.ContainsKey(c.Key))
                .OrderByDescending(c => c.v.Rider)
                .ThenBy(c => c.v.Instances.Length)
                .ToArray();
            var transitBuses = 0;
            foreach (var candidate in cruisers)
            {
                // At most one kind-4 vehicle (a bus) is taken. The bus check comes first, so extra
                // buses are skipped without ending the loop.
                if (candidate.v.Kind == 4 && transitBuses >= 1) continue;
                if (cars.Count >= 5) break;
                var model = pack.Models[candidate.Key];
                var v = candidate.v;
                var move = v.Move(Vector3.Zero, 0f);
                // Wheel Model values must be distinct, since ToDictionary throws on a repeated
                // key.
                var wheel = v.Wheels.ToDictionary(w => w.Model);
                var indices = v.Instances.Where(i => i >= 0 && i < model.Instances.Length).ToArray();
                var data = Data($"traffic-{cars.Count}", candidate.Key, [.. indices.Select(i => { var p = model.Instances[i]; return p with { Transform = p.Transform * move }; })], [.. indices.SelectMany(i =>
                {
                    // A wheel with a radius of .01 or less is treated as a fixed part. Real wheels
                    // get kind 5, with their radius in the eighth slot.
                    if (!wheel.TryGetValue(i, out var w) || w.Radius <= .01f) return (float[])[-1, 0, 0, 0, 0, 0, 0, 0];
                    var pivot = Vector3.Transform(w.Offset, move);
                    var axle = Vector3.Normalize(Vector3.TransformNormal(v.HomeAxle, move));
                    return (float[])[5, pivot.X, pivot.Y, pivot.Z, axle.X, axle.Y, axle.Z, w.Radius];
                })], []);
                // Half is half of Size.X and Width is Size.Z. For example, Size.X 4.2 gives a Half
                // of 2.1. Cruise is 3.4 for a bus and 4.6 for any other vehicle.
                cars.Add(new(data, v.Kind == 4, v.Size.X * .5f, v.Size.Z, v.Kind == 4 ? 3.4f : 4.6f));
                if (v.Kind == 4) transitBuses++;
            }
        }

        var sets = new List<object>();
        var recipe = default(CityModelVariants.Recipe);
        foreach (var set in sim.World.PlacedTownSets)
        {
            var source = CityModelVariants.SourceOf(set.Model);
            var off = set.Position - origin;
            sets.Add(new { m = set.Model, q = set.QuarterTurns, c = Vector(off) });
            // A variant model name gets the same vehicle metadata as its source model.
            if (meta.TryGetValue(source, out var m)) meta[set.Model] = m;
            // The set is still recorded in sets once the 128-resident cap is reached.
            if (residents.Count >= 128 || !pack.Models.TryGetValue(source, out var model)) continue;
            var mirrored = CityModelVariants.TryParse(set.Model, out recipe) && recipe.Mirrored;
            // The order is mirror on X, then turn about Y by -90° per quarter turn, then
            // translate. For example, QuarterTurns 1 rotates by -π/2 before the move to
            // set.Position.
            var move = (mirrored ? Matrix4x4.CreateScale(-1, 1, 1) : Matrix4x4.Identity) * Matrix4x4.CreateRotationY(-set.QuarterTurns * MathF.PI * .5f) * Matrix4x4.CreateTranslation(set.Position);
            for (var i = 0; i < model.Figures.Length && residents.Count < 128; i++)
            {
                var figure = model.Figures[i];
                var indices = FigureIndices(model, figure);
                // A figure is skipped if any one of its parts has been removed from this building.
                if (indices.Any(p => sim.World.IsRealTownPartRemoved(set.Building, p))) continue;
                if (near is { } center)
                {
                    var localAnchor = Vector3.Transform(model.Instances[figure.Torso].Transform.Translation, move) - origin;
                    // The near point is compared in origin-relative space on X and Z only, within
                    // 155 units of the torso anchor.
                    if (Vector2.Distance(new(localAnchor.X, localAnchor.Z), new(center.X, center.Z)) > 155) continue;
                }
                var actor = FilmFigure(pack, model, figure, $"resident-{set.Slot}-{i}", out var foot, out var forward);
                if (actor is null) continue;
                // The foot becomes origin-relative, matching the offsets stored in sets.
                foot = Vector3.Transform(foot, move) - origin;
                forward = Vector3.TransformNormal(forward, move);
                if (mirrored)
                {
                    // The arrays are cloned first so the mirrored copies do not change the
                    // unmirrored actor's arrays.
                    var instances = (float[])actor.Instances.Clone();
                    var joints = (float[])actor.Joints.Clone();
                    for (var p = 0; p < actor.Count; p++)
                    {
                        var o = p * 14;
                        // Negating M11, M21, M31 and M41 in the flat rows equals Transform *
                        // CreateScale(-1, 1, 1), the same change that is applied to Native.Parts
                        // below.
                        for (var k = 2; k <= 4; k++) instances[o + k] = -instances[o + k];
                        instances[o + 11] = -instances[o + 11];
                        var j = p * 8;
                        // The pivot X is negated. For the axis, Y and Z are negated because a
                        // rotation axis is a pseudovector, so a mirror in X maps (x, y, z) to (x,
                        // -y, -z) and the joint still turns the mirrored way.
                        joints[j + 1] = -joints[j + 1];
                        joints[j + 5] = -joints[j + 5];
                        joints[j + 6] = -joints[j + 6];
                    }
                    actor = actor with
                    {
                        Instances = instances,
                        Joints = joints,
                        Native = actor.Native with
                        {
                            Parts = [.. actor.Native.Parts.Select(p => p with { Transform = p.Transform * Matrix4x4.CreateScale(-1, 1, 1) })],
                            Joints = [.. actor.Native.Joints.Select(j => j with { Pivot = new(-j.Pivot.X, j.Pivot.Y, j.Pivot.Z), Axis = new(j.Axis.X, -j.Axis.Y, -j.Axis.Z) })]
                        }
                    };
                }
                // Yaw is Atan2(forward.X, forward.Z). Facing +Z gives 0 and facing +X gives π/2.
                residents.Add(new(actor, set.Slot, indices, Vector(foot), MathF.Atan2(forward.X, forward.Z)));
            }
        }
        return new("funcraft-native-motion-v1", cars, residents, sets, meta);
    }

    public sealed record CarData(FilmActorModelData Model, bool Bus, float Half, float Width, float Cruise);

    public sealed record ResidentData(FilmActorModelData Model, int Slot, int[] Indices, float[] Position, float Yaw);

    public sealed record MotionData(string Format, List<CarData> Vehicles, List<ResidentData> Residents, List<object> Sets, Dictionary<string, object[]> VehicleMeta);

    /// <summary>A native-space model, animation, and cast.</summary>
    public sealed record FilmActorModelData(string Id, string SourceModel, int Count, float[] Instances, float[] Joints, float[] WalkingRig)
    {
        /// <summary>
        /// Only the flat arrays are serialized. Native is set by Data and is ignored by JSON.
        /// </summary>
        [JsonIgnore]
        public NativeCinematicModel Native { get; init; } = null!;
    }
}
