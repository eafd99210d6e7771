/*
 * Builds a per-actor pose from an authored override or a walking rig, then turns each part's base
 * transform into a posed one by rotating it about its joint pivot, leaning it about a leg pivot
 * and lifting it. Transform indexes Joints by part, so Validate's one-joint-per-part rule and
 * bounded pivots, axes and radii are what it relies on. Signature folds the resulting matrices
 * into a running hash. NativeCinematicDetail records detail levels per owner array: requests raise
 * levels until Freeze, after which levels are read-only and unknown owners throw.
 */
using System.Numerics; namespace ValteTor.Render;
/// <summary>Animation and joint math for the native cinematic engine.</summary>
public static class NativeCinematicAnimation
{
    /// <summary>A valid pose has only finite, bounded limb angles and body offsets.</summary>
    public static bool IsValid(Pose p)
    {
        // Limb values must lie within ±6 and Lift and Lean within ±2; NaN and infinity fail every
        // check.
        return Enumerable.All(new[] { p.Head, p.LeftArm, p.RightArm, p.LeftLeg, p.RightLeg }, v => float.IsFinite(v) && MathF.Abs(v) <= 6f) && float.IsFinite(p.Lift) && MathF.Abs(p.Lift) <= 2f && float.IsFinite(p.Lean) && MathF.Abs(p.Lean) <= 2f;
    }
    /// <summary>Every authored joint must name an engine joint, a legal axis, radius, and a model part.</summary>
    public static void Validate(NativeCinematicModel model)
    {
        // An empty joint array leaves parts unposed; otherwise Transform reads Joints[part], so
        // lengths must match.
        if (model.Joints == null || model.Joints.Length != 0 && model.Joints.Length != model.Parts.Length) throw new ArgumentException("Cinematic rig does not match its part addresses.");
        foreach (var j in model.Joints)
        {
            // Joint -1 is accepted and maps to angle 0 in Transform; driven joints need a unit
            // axis, and wheels (5) divide by radius, hence the floor above .01.
            if (j.Joint < -1 || j.Joint > 5 || !float.IsFinite(j.Radius) || j.Radius < 0 || j.Radius > 4 || Enumerable.Any(new[] { j.Pivot.X, j.Pivot.Y, j.Pivot.Z, j.Axis.X, j.Axis.Y, j.Axis.Z }, v => !float.IsFinite(v) || MathF.Abs(v) > 500) || j.Joint >= 0 && MathF.Abs(j.Axis.Length() - 1) > .001f || j.Joint == 5 && j.Radius <= .01f) throw new ArgumentException("Invalid cinematic joint or wheel.");
        }
        if (model.WalkingRig is { } w && Enumerable.Any(new[] { w.Height, w.SoleForward, w.Stride, w.MinForward, w.MaxForward, w.PitchSign, w.RestLeftArm, w.RestRightArm }, v => !float.IsFinite(v) || MathF.Abs(v) > 10)) throw new ArgumentException("Invalid cinematic walking rig.");
    }
    /// <summary>Animates joints from the current action and locomotion speed.</summary>
    public static Pose Sample(NativeCinematicModel m, NativeCinematicActor a, float time)
    {
        if (a.Explicit is { } authored) return authored;
        if (m.WalkingRig is null) return default;
        var r = m.WalkingRig.Value; float p = time + a.Phase;
        // Travelled distance is wrapped to 128 strides so the float stays small, e.g. stride 0.5
        // wraps every 64 units; stride is floored at .001 so the modulus is never zero.
        float w = a.Travelled is { } travelled ? (float)(travelled % (Math.Max(.001f, r.Stride) * 128)) : a.Walked;
        // Actions 0, 11 and 21 use the figure pose; every other action goes through the story
        // joints.
        var fp = a.Action is 0 or 11 or 21 ? RealTownPack.FigurePose(a.Id, false, p, false, false, 0, false, null, 0, null) : RealTownPack.StoryJoints((Core.TownStoryAction)(byte)a.Action, p, a.Id, false, w, a.Speed, r);
        // When moving above .08 and not in action 7, only the leg angles are replaced by the walk
        // cycle; head and arms keep the action pose.
        if (a.Speed > .08f && a.Action != 7) { var walk = RealTownPack.WalkingJoints(w, a.Speed, r); fp = (fp.Item1, fp.Item2, fp.Item3, walk.Item3, walk.Item4); }
        // Lift comes from the final leg angles; Sample always returns Lean 0.
        float lift = a.Speed > .08f && a.Action != 7 ? RealTownPack.WalkingLift(fp.Item4, fp.Item5, r) : 0;
        return new(fp.Item1, fp.Item2, fp.Item3, fp.Item4, fp.Item5, lift, 0);
    }
    /// <summary>Returns a stable model-local transform for one sampled part.</summary>
    public static Matrix4x4 Transform(NativeCinematicModel m, int part, NativeCinematicActor a, Pose p)
    {
        var x = m.Parts[part].Transform;
        if (m.Joints.Length != 0)
        {
            // A wheel turns by distance over radius, wrapped to a full turn: radius 0.5 after 3
            // units gives 6 radians.
            var j = m.Joints[part]; var angle = j.Joint switch { 0 => p.Head, 1 => p.LeftArm, 2 => p.RightArm, 3 => p.LeftLeg, 4 => p.RightLeg, 5 => a.Travelled is { } t ? (float)(t / j.Radius % (Math.PI * 2)) : a.Walked / j.Radius % MathF.Tau, _ => 0 };
            // System.Numerics uses row vectors, so this moves the pivot to the origin, rotates,
            // then moves it back, after the base transform.
            if (angle != 0) x = x * Matrix4x4.CreateTranslation(-j.Pivot) * Matrix4x4.CreateFromAxisAngle(j.Axis, angle) * Matrix4x4.CreateTranslation(j.Pivot);
        }
        // Lean needs both a joint numbered 1 to 4, whose axis is used, and a leg joint, whose
        // pivot is the centre; without either, no lean is applied.
        if (p.Lean != 0 && m.Joints.Length != 0 && m.Joints.Where(j => j.Joint is >= 1 and <= 4).Select(j => (NativeCinematicJoint?)j).FirstOrDefault() is { } arm && m.Joints.Where(j => j.Joint is 3 or 4).Select(j => (NativeCinematicJoint?)j).FirstOrDefault() is { } hip) x = x * Matrix4x4.CreateTranslation(-hip.Pivot) * Matrix4x4.CreateFromAxisAngle(arm.Axis, -p.Lean) * Matrix4x4.CreateTranslation(hip.Pivot);
        if (p.Lift != 0) x *= Matrix4x4.CreateTranslation(0, p.Lift, 0);
        return x;
    }
    /// <summary>Folds a matrix's twelve affine entries into a deterministic capture signature.</summary>
    public static unsafe uint Signature(uint signature, Matrix4x4 m)
    {
        Span<float> values = stackalloc[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43 };
        // FNV-1a step on raw float bits, so 0 and -0 hash differently; the product wraps modulo
        // 2^32.
        foreach (float value in values) signature = (signature ^ BitConverter.SingleToUInt32Bits(value)) * 16777619;
        return signature;
    }
    /// <summary>Checked finite limbs and body transform for one native cinematic frame.</summary>
    public readonly record struct Pose(float Head, float LeftArm, float RightArm, float LeftLeg, float RightLeg, float Lift, float Lean = 0);
}
/// <summary>Shared model instances can need different part detail on different actors.</summary>
sealed class NativeCinematicDetail
{
    /// <summary>
    /// Keys compare by array identity, so equal-content arrays are separate owners.
    /// </summary>
    readonly Dictionary<byte[], byte[]> _levels = new(ReferenceEqualityComparer.Instance);
    internal bool Frozen { get; private set; }
    internal void Begin()
    {
        _levels.Clear();
        Frozen = false;
    }
    internal void Freeze() => Frozen = true;
    internal byte Resolve(byte[] owner, int index, byte requested)
    {
        if (!_levels.TryGetValue(owner, out var detail))
        {
            if (Frozen) throw new InvalidOperationException("De modelcollectie veranderde tijdens de filmopname.");
            // One level per owner entry, all starting at 0.
            _levels.Add(owner, detail = new byte[owner.Length]);
        }
        // Before Freeze the highest request wins: requests 2 then 1 both return 2; afterwards
        // requests only read.
        if (!Frozen) detail[index] = Math.Max(detail[index], requested);
        return detail[index];
    }
    /// <summary>
    /// Non-finite requests become 1; otherwise 4 clamps to 2, or stays 4 for photos.
    /// </summary>
    internal static float Bias(float requested, bool photo) => !float.IsFinite(requested) ? 1 : Math.Clamp(requested, .5f, photo ? 6 : 2);
}
