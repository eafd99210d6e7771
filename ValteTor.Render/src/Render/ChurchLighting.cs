/*
 * Turns the tinted glass of the listed models into sunlit geometry inside the building. Panes
 * splits a model's instances into glass panes, with outward normals and cell keys, and world boxes
 * for every other non-lamp part. Those boxes go into an Occluders grid, and Light fires one ray
 * per pane patch through it to fill lists of patches and shafts. Beams then merges the shafts per
 * pane cell into beams and floor pools. Spill, Motes and Haze derive further beams, dust seeds and
 * haze blobs from panes or beams, while BeamBoost, Night and Strength give scale factors from the
 * sun's height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace ValteTor.Render;

/// <summary>
/// Stained glass for the church and the hall models: finds the tinted panes and casts the sun
/// through them onto the stone inside, as patches, beams, floor pools, dust motes and haze.
/// </summary>
internal static class ChurchLighting
{
    /// <summary>
    /// Model names this lighting applies to, matched ordinally, so case and spelling must be exact.
    /// </summary>
    public static readonly HashSet<string> Models =
        new(StringComparer.Ordinal) { "town-church", "tover-grotezaal" };

    /// <summary>
    /// Cosine of 0.3 degrees, about 0.99999; two unit directions whose dot product is at or above
    /// it lie within 0.3 degrees of each other.
    /// </summary>
    public static readonly float SunTurn = MathF.Cos(0.3f * MathF.PI / 180f);

    /// <summary>Panes whose tint strength falls below this are treated as clear glass.</summary>
    public const float PaneTint = 0.45f;

    /// <summary>Edge length of one light patch on a pane.</summary>
    public const float PaneStep = 0.5f;

    public static readonly Vector3 MoteColour = new(1.00f, 0.93f, 0.80f);
    /// <summary>
    /// Longest distance a patch ray travels before it counts as striking nothing; also the default
    /// reach of Occluders.Hit.
    /// </summary>
    public const float RayLength = 60;

    public static readonly Vector3 CandleColour = new(1.00f, 0.60f, 0.24f);
    /// <summary>
    /// Offset along the struck face's outward normal, so patches sit just in front of the stone
    /// rather than in its plane.
    /// </summary>
    public const float PatchLift = 0.015f;
    public const float Distance = 160;
    public const float LightMilliseconds = 3;

    /// <summary>
    /// Axis index 0 reads X and 1 reads Y; any other index reads Z. With follows the same mapping
    /// and returns a copy with that one component replaced.
    /// </summary>
    private static float Get(Vector3 v, int a) => a == 0 ? v.X : a == 1 ? v.Y : v.Z;
    private static Vector3 With(Vector3 v, int a, float value)
        => a == 0 ? v with { X = value } : a == 1 ? v with { Y = value } : v with { Z = value };

    // ---------------------------------------------------------------------------------------
    // Panes. A stained-glass window is a tinted part in the model; its plane is read off the
    // part's box at mid-depth, and panes sharing a wall, plane and bay share a cell.
    // ---------------------------------------------------------------------------------------
    public sealed record Pane(Vector3[] Corners, Vector3 Normal, Vector3 Centre,
                              Vector3 Colour, float Strength)
    { public string Cell { get; init; } = ""; }

    /// <summary>
    /// Cell sizes, in world units, along the wall and upward, used by PaneCell to bucket pane
    /// centres into bays.
    /// </summary>
    public const float CellAcross = 2.4f;
    public const float CellUp = 2.1f;
    /// <summary>
    /// Clamp range for beam widths in both Beams and Spill.
    /// </summary>
    public const float BeamWidthMin = 0.7f;
    public const float BeamWidthMax = 2.6f;
    public const float PoolLift = 0.022f;

    // ---------------------------------------------------------------------------------------
    // Dust. A few points per beam, each with its own random seed.
    // ---------------------------------------------------------------------------------------
    public const float PlaneCell = 3;
    /// <summary>
    /// At most five motes per beam and 260 in all; Motes stops adding as soon as the total is
    /// reached.
    /// </summary>
    public const int MotesPerBeam = 5;
    public const int MoteBudget = 260;
    /// <summary>
    /// Padding added on every side of a pool's rectangle beyond the patches it covers.
    /// </summary>
    public const float PoolMargin = 0.45f;

    /// <summary>
    /// Length of a spill beam out from the glass.
    /// </summary>
    public const float SpillLength = 9;
    public const float SpillDrop = 0.3f;

    public const float PoolStrength = 0.3f;
    public const float BeamStrength = 0.09f;
    public const float MoteStrength = 0.5f;
    public const float HazeStrength = 0.24f;
    public const float SpillStrength = 1.4f;
    public const float CandleStrength = 0.8f;
    /// <summary>
    /// Haze keeps only this many of its strongest blobs.
    /// </summary>
    public const int HazeBudget = 24;

    // ---------------------------------------------------------------------------------------
    // Haze. Beams are summed per cell, so where they cross the haze carries their mixed colour.
    // ---------------------------------------------------------------------------------------
    public const float HazeCell = 7;

    /// <summary>How strongly a colour is tinted: saturation plus darkness, from 0 to 1.</summary>
    public static float TintStrength(uint rgb)
    {
        // Measured in linear light, so mid grey comes out dark enough to count.
        var c = Linear(rgb);
        var max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        var min = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        // Saturation plus half the darkness. Pure red (255,0,0) gives 1 - 0 + 0 = 1. Mid grey 128
        // gives about 0.22 per channel, so 1 - 1 + 0.78 * 0.5 ≈ 0.39, which is below PaneTint and
        // so counts as clear glass. The 0.001 floor keeps black from dividing by zero: black gives
        // 1 + 0.5, clamped to 1.
        return Math.Clamp(1 - min / MathF.Max(max, 0.001f) + (1 - max) * 0.5f, 0, 1);
    }

    /// <summary>
    /// Approximates sRGB decoding with a 2.2 power. Red comes from bits 16–23, green from bits 8–15
    /// and blue from bits 0–7; the top byte is ignored.
    /// </summary>
    private static Vector3 Linear(uint rgb)
        => new(MathF.Pow((rgb >> 16 & 255) / 255f, 2.2f),
               MathF.Pow((rgb >> 8 & 255) / 255f, 2.2f),
               MathF.Pow((rgb & 255) / 255f, 2.2f));

    /// <summary>
    /// The tinted panes of a model, with their outward normals, plus the world boxes of every
    /// other non-lamp part (six floats each) to act as occluders.
    /// </summary>
    public static (Pane[] Panes, float[] Boxes) Panes(RealTownPack.Model model, IReadOnlyList<RealTownPack.Part> parts)
    {
        // Average of the four corners.
        static Vector3 Centre(Vector3[] c) => (c[0] + c[1] + c[2] + c[3]) / 4f;

        // Rounds to the nearest half and prints twice that value, so a normal component of 0.707
        // becomes "1" and -1 becomes "-2". Normals that are nearly equal then share a key.
        static string Halves(float x)
            => MathF.Round(x * 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

        // Cell key: rounded normal, depth band of the plane, bay along the wall and storey. For
        // normal (1,0,0) and centre (12.3, 5, 4.1), the key is "2,0,0|4|1|2": 12.3/3 → 4, Z
        // 4.1/2.4 → 1 and Y 5/2.1 → 2.
        static string PaneCell(Vector3 normal, Vector3 centre)
        {
            // A wall facing mostly along X runs along Z, so Z measures position along it;
            // otherwise X does.
            var at = MathF.Abs(normal.X) >= MathF.Abs(normal.Z) ? centre.Z : centre.X;
            return $"{Halves(normal.X)},{Halves(normal.Y)},{Halves(normal.Z)}|{(int)MathF.Floor(Vector3.Dot(centre, normal) / PlaneCell)}|{(int)MathF.Floor(at / CellAcross)}|{(int)MathF.Floor(centre.Y / CellUp)}";
        }

        // A zero-length vector is returned unchanged instead of being divided into NaN.
        static Vector3 SafeNormalize(Vector3 v)
        {
            var length = v.Length();
            return length > 0 ? v / length : v;
        }

        var glass = new List<(Vector3[] Corners, Vector3 Normal, Vector3 Colour, float Strength)>();
        var boxes = new List<float>();
        foreach (var inst in model.Instances)
        {
            // inst.Part indexes the parts list directly, so it must lie inside that list.
            var part = parts[inst.Part];
            var transform = inst.Transform;
            // Lamps are neither glass nor occluders; Candles collects them separately.
            if (RealTownPack.IsLamp(part.Name, inst.Colour)) continue;

            // Only instances whose colour has a top byte of 3 are treated as glass. Such parts
            // that are too weakly tinted are skipped entirely, so they neither become panes nor
            // block any rays.
            if (inst.Colour >> 24 == 3)
            {
                var strength = TintStrength(inst.Colour & 0xFFFFFF);
                if (strength < PaneTint) continue;
                // The pane lies at the part's mid-depth in local Z, and its normal is the
                // transformed local Z axis. The corner order is (min,min), (max,min), (max,max),
                // (min,max), which Light relies on: corner 1 minus corner 0 runs across and corner
                // 3 minus corner 0 runs up.
                var z = (part.Min.Z + part.Max.Z) * 0.5f;
                glass.Add((new[]
                {
                    Vector3.Transform(new Vector3(part.Min.X, part.Min.Y, z), transform),
                    Vector3.Transform(new Vector3(part.Max.X, part.Min.Y, z), transform),
                    Vector3.Transform(new Vector3(part.Max.X, part.Max.Y, z), transform),
                    Vector3.Transform(new Vector3(part.Min.X, part.Max.Y, z), transform),
                }, SafeNormalize(Vector3.TransformNormal(Vector3.UnitZ, transform)),
                Linear(inst.Colour & 0xFFFFFF), strength));
            }
            else
            {
                // Transforms all eight local corners and takes their bounds, so a rotated part
                // gets an axis-aligned world box that encloses it.
                var lo = new Vector3(float.MaxValue);
                var hi = new Vector3(float.MinValue);
                for (var n = 0; n < 8; n++)
                {
                    var corner = Vector3.Transform(new Vector3((n & 1) != 0 ? part.Max.X : part.Min.X,
                                                               (n & 2) != 0 ? part.Max.Y : part.Min.Y,
                                                               (n & 4) != 0 ? part.Max.Z : part.Min.Z), transform);
                    lo = Vector3.Min(lo, corner);
                    hi = Vector3.Max(hi, corner);
                }
                // Layout per box is min X, Y, Z, then max X, Y, Z; Occluders and Light index it as
                // box*6+axis and box*6+3+axis.
                boxes.Add(lo.X); boxes.Add(lo.Y); boxes.Add(lo.Z);
                boxes.Add(hi.X); boxes.Add(hi.Y); boxes.Add(hi.Z);
            }
        }

        // Normals point away from the middle of all the glass, i.e. out of the building.
        var middle = Vector3.Zero;
        foreach (var g in glass) middle += Centre(g.Corners);
        // The Max(1) guard prevents a division by zero when there is no glass; the loop below then
        // does no work.
        middle /= Math.Max(1, glass.Count);

        var panes = new Pane[glass.Count];
        for (var i = 0; i < glass.Count; i++)
        {
            var (corners, normal, colour, strength) = glass[i];
            var centre = Centre(corners);
            // A normal pointing toward the middle is flipped. A pane exactly level with the middle
            // (dot of 0) keeps its transformed normal.
            if (Vector3.Dot(centre - middle, normal) < 0) normal = -normal;
            // The cell key is computed after the flip, so panes on opposite walls differ in their
            // normal part of the key.
            panes[i] = new Pane(corners, normal, centre, colour, strength) { Cell = PaneCell(normal, centre) };
        }
        return (panes, boxes.ToArray());
    }

    /// <summary>Centres of the lamp parts, where the candle flames sit.</summary>
    public static Vector3[] Candles(RealTownPack.Model model, IReadOnlyList<RealTownPack.Part> parts)
    {
        var candles = new List<Vector3>();
        foreach (var inst in model.Instances)
        {
            var part = parts[inst.Part];
            // Uses the same lamp test as Panes and places each flame at the centre of the part's
            // local box, carried through the instance transform.
            if (RealTownPack.IsLamp(part.Name, inst.Colour))
                candles.Add(Vector3.Transform((part.Min + part.Max) * 0.5f, inst.Transform));
        }
        return candles.ToArray();
    }

    // ---------------------------------------------------------------------------------------
    // Casting. Each pane is cut into patches; every patch sends one ray away from the sun and
    // the quad it projects to lands on the face of the box that ray struck.
    // ---------------------------------------------------------------------------------------
    public static void Light(IReadOnlyList<Pane> panes, Occluders occluders, Vector3 sun,
                             List<Patch> patches, List<Shaft> shafts, int first = 0, int last = -1)
    {
        // A negative last means up to the end. first and last allow the panes to be cast in
        // batches, and pi stays the absolute index into panes.
        if (last < 0) last = panes.Count;
        // sun points toward the sun, so a non-positive Y means the sun is at or below the horizon.
        if (sun.Y <= 0) return; // below the horizon there is no ray to run

        // Rays leave the glass heading away from the sun, into the building.
        var dir = -sun;
        var boxes = occluders.Boxes;

        for (var pi = first; pi < last; pi++)
        {
            var pane = panes[pi];
            // Cosine of incidence when sun has unit length. Pane normals are unit, so this value
            // becomes the Facing of every patch and shaft cast from this pane.
            var cos = Vector3.Dot(sun, pane.Normal);
            // Also drops grazing sun below a dot of 0.02.
            if (cos <= 0.02f) continue; // outward face points away from the sun

            // Plane coordinates: origin at corner 0, U along the bottom edge, V up the side.
            var c0 = pane.Corners[0];
            var across = pane.Corners[1] - c0;
            var up = pane.Corners[3] - c0;
            var wAcross = across.Length();
            var wUp = up.Length();

            // Roughly PaneStep-sized cells: a pane 1.2 wide gives 2.4, which rounds to 2 columns
            // of 0.6. A pane 0.2 wide gives 0.4, which rounds to 0 and is then raised to 1.
            var n = Math.Max(1, (int)MathF.Round(wAcross / PaneStep, MidpointRounding.AwayFromZero));
            var m = Math.Max(1, (int)MathF.Round(wUp / PaneStep, MidpointRounding.AwayFromZero));

            // Every sample point is moved 0.3 inside, so rays start within the building and not on
            // the glass plane.
            var inward = -pane.Normal * 0.3f;           // back into the building

            // Maps (u, v) in [0,1]² on the pane to a world point behind the glass.
            Vector3 Point(float u, float v) => c0 + across * u + up * v + inward;

            var centroid = Vector3.Zero;
            var shaftW = 0;
            for (var i = 0; i < n; i++)
                for (var jj = 0; jj < m; jj++)
                {
                    var u0 = i / (float)n; var u1 = (i + 1) / (float)n;
                    var v0 = jj / (float)m; var v1 = (jj + 1) / (float)m;
                    // Only the patch centre is raycast. Its four corners are then projected along
                    // the same direction onto the face plane that the centre's ray struck.
                    var hit = occluders.Hit(Point((i + .5f) / n, (jj + .5f) / m), dir, RayLength);
                    if (hit == null) continue; // the ray strikes nothing within reach

                    var axis = hit.Value.Axis;
                    var box = hit.Value.Box;
                    // Hit sets an axis only where the ray's component is non-zero, so the division
                    // in Corner cannot be by zero.
                    var ray = Get(dir, axis);
                    // A ray moving toward +axis enters through the box's minimum face, and
                    // otherwise through its maximum face.
                    var face = ray > 0 ? boxes[box * 6 + axis] : boxes[box * 6 + 3 + axis]; // which side the ray entered
                    var side = ray > 0 ? -1f : 1f;                                         // outward normal on it

                    Vector3 Corner(float u, float v)
                    {
                        var p0 = Point(u, v);
                        // Distance along the ray from this corner to the struck face's plane. The
                        // other two coordinates are then clamped to the box, so a patch never
                        // overhangs the face's edges.
                        var dist = (face - Get(p0, axis)) / ray;
                        var c = p0 + dir * dist;
                        for (var k = 0; k < 3; k++)
                            if (k != axis)
                                c = With(c, k, Math.Clamp(Get(c, k), boxes[box * 6 + k], boxes[box * 6 + 3 + k]));
                        return With(c, axis, face + side * PatchLift);
                    }

                    var ca = Corner(u0, v0);
                    var cb = Corner(u1, v0);
                    var cc = Corner(u1, v1);
                    var cd = Corner(u0, v1);
                    // The patch normal is the signed unit axis of the face; Facing carries cos,
                    // and pi ties the patch back to its pane.
                    patches.Add(new Patch(ca, cb, cc, cd, With(Vector3.Zero, axis, side), pane.Colour, cos, pi));
                    centroid += (ca + cb + cc + cd) / 4f;
                    shaftW++;
                }

            // A shaft exists only if at least one patch landed, so its Weight is always at least
            // 1. Its width is min(across, 2·up)·0.9: a pane 1.0 wide and 3.0 tall gives 0.9.
            if (shaftW > 0)
            {
                // From just inside the glass to the centre of where its light landed.
                shafts.Add(new Shaft(pane.Centre + inward, centroid / shaftW,
                                     MathF.Min(wAcross, wUp * 2) * 0.9f,
                                     pane.Colour, cos, pi, shaftW));
            }
        }
    }

    /// <summary>
    /// One beam per pane cell, averaged over its shafts by weight, and one pool on the face that
    /// caught most of that cell's patches.
    /// </summary>
    public static (List<Beam> Beams, List<Pool> Pools) Beams(IReadOnlyList<Pane> panes, IReadOnlyList<Shaft> shafts,
                                          IReadOnlyList<Patch> patches)
    {
        // Sums per pane cell, each shaft weighted by its count of landed patches.
        var groups = new Dictionary<string, (Vector3 A, Vector3 B, Vector3 C, float S, int W, List<Patch> Patches)>();
        foreach (var s in shafts)
        {
            var key = panes[s.Pane].Cell;
            // The tuple is a value, so it is written back below. Its Patches list is shared by
            // reference, which lets the patch loop add to it without a write-back.
            if (!groups.TryGetValue(key, out var g)) g = (Vector3.Zero, Vector3.Zero, Vector3.Zero, 0, 0, new List<Patch>());
            g.A += s.From * s.Weight; g.B += s.To * s.Weight; g.C += s.Colour * s.Weight; g.S += s.Facing * s.Weight; g.W += s.Weight;
            groups[key] = g;
        }
        foreach (var p in patches)
        {
            // Patches whose cell has no shaft are left out.
            if (groups.TryGetValue(panes[p.Pane].Cell, out var g)) g.Patches.Add(p);
        }

        var beams = new List<Beam>(); var pools = new List<Pool>();
        foreach (var (cell, g) in groups)
        {
            // W is the total number of landed patches in the cell, so W > 0. With 12 patches the
            // area is 12·0.25 = 3 and its square root is 1.73. That gives a width of 1.73·1.1 ≈
            // 1.91 and a size factor of clamp(1.73/1.5, 0.35, 1.4) ≈ 1.15, times the square root
            // of the mean Facing.
            float count = g.W;
            var area = count * PaneStep * PaneStep;
            var colour = g.C / count;
            var width = Math.Min(BeamWidthMax, Math.Max(BeamWidthMin, MathF.Sqrt(area) * 1.1f));
            var principal = MathF.Sqrt(g.S / count) * Math.Min(1.4f, Math.Max(0.35f, MathF.Sqrt(area) / 1.5f));
            var beam = new Beam(g.A / count, g.B / count, width, colour, principal, cell);
            beams.Add(beam);

            // Patch normals are exact signed unit axes, so exact Vector3 equality groups patches
            // by face direction.
            var byFace = new Dictionary<Vector3, List<Patch>>();
            foreach (var p in g.Patches)
            {
                if (!byFace.TryGetValue(p.Normal, out var list)) byFace[p.Normal] = list = new List<Patch>();
                list.Add(p);
            }
            List<Patch> main = null;
            // The pool goes on the face direction that received the most patches; patches landing
            // on other faces add nothing to the pool.
            foreach (var list in byFace.Values)
                if (main == null || list.Count > main.Count) main = list;
            if (main == null) continue;

            var normal = main[0].Normal;
            var axis = normal.X != 0 ? 0 : normal.Y != 0 ? 1 : 2;
            var lo = new Vector3(float.PositiveInfinity);
            var hi = new Vector3(float.NegativeInfinity);
            var face = 0f;
            var corners = 0;
            foreach (var p in main)
                foreach (var c in new[] { p.A, p.B, p.C, p.D })
                {
                    lo = Vector3.Min(lo, c);
                    hi = Vector3.Max(hi, c);
                    face += Get(c, axis);
                    corners++;
                }
            // Mean face coordinate plus a further 0.007 outward. Patch corners already sit
            // PatchLift (0.015) off the face, so the pool ends about 0.022 off it, in front of the
            // patches.
            face = face / corners + Get(normal, axis) * 0.007f;
            // u and v are the two axes other than the face axis: axis 0 gives Y and Z, axis 1
            // gives X and Z, and axis 2 gives X and Y.
            var u = axis == 0 ? 1 : 0;
            var v = axis == 2 ? 1 : 2;

            Vector3 Corner(float a, float b) => With(With(With(Vector3.Zero, axis, face), u, a), v, b);

            // Bounding rectangle of all the chosen patches' corners, widened by PoolMargin on each
            // side.
            var u0 = Get(lo, u) - PoolMargin;
            var u1 = Get(hi, u) + PoolMargin;
            var v0 = Get(lo, v) - PoolMargin;
            var v1 = Get(hi, v) + PoolMargin;
            pools.Add(new Pool(Corner(u0, v0), Corner(u1, v0), Corner(u1, v1), Corner(u0, v1), normal, colour, beam.Light));
        }
        return (beams, pools);
    }

    /// <summary>
    /// Light that spills out of each pane cell regardless of the sun: a short beam from the glass
    /// outward and down.
    /// </summary>
    public static List<Beam> Spill(IReadOnlyList<Pane> panes)
    {
        // Groups panes by cell; each cell takes its normal from the first pane found in it.
        var groups = new Dictionary<string, (Vector3 Centre, Vector3 Colour, Vector3 Normal, int Count, Vector3 Lo, Vector3 Hi)>();
        foreach (var pane in panes)
        {
            if (!groups.TryGetValue(pane.Cell, out var g))
                g = (Vector3.Zero, Vector3.Zero, pane.Normal, 0, new Vector3(float.PositiveInfinity), new Vector3(float.NegativeInfinity));
            g.Centre += pane.Centre;
            g.Colour += pane.Colour;
            g.Count++;
            foreach (var c in pane.Corners)
            {
                g.Lo = Vector3.Min(g.Lo, c);
                g.Hi = Vector3.Max(g.Hi, c);
            }
            groups[pane.Cell] = g;
        }

        var beams = new List<Beam>();
        foreach (var (cell, g) in groups)
        {
            var centre = g.Centre / g.Count;
            var normal = g.Normal;
            var height = g.Hi.Y - g.Lo.Y;
            // Width is the larger of the horizontal extent along the wall and half the height,
            // then clamped. A cell 1.5 across and 5 tall gives max(1.5, 2.5) = 2.5.
            var across = MathF.Abs(normal.X) >= MathF.Abs(normal.Z) ? g.Hi.Z - g.Lo.Z : g.Hi.X - g.Lo.X;
            var width = Math.Min(BeamWidthMax, Math.Max(BeamWidthMin, Math.Max(across, height * 0.5f)));
            // Starts 0.3 outside the glass and ends SpillLength along the outward normal and 2.7
            // down, with light fixed at 1.
            beams.Add(new Beam(centre + normal * 0.3f, centre + normal * SpillLength - Vector3.UnitY * 2.7f,
                               width, g.Colour / g.Count, 1f, cell));
        }
        return beams;
    }

    /// <summary>A stable pseudo-random number in [0, 1) for the pair (i, k).</summary>
    public static float Hash(int i, int k)
    {
        // Integer mixing with unsigned shifts (>>>). The final uint divided by 2^32 lands in [0,
        // 1), and the same (i, k) always gives the same value.
        var h = (i * 7 + k * 131 + 1) * -1640531535;
        h = (h ^ (h >>> 15)) * -2048144789;
        return (float)((uint)(h ^ (h >>> 13)) / 4294967296.0);
    }

    public static List<Mote> Motes(IReadOnlyList<Beam> beams)
    {
        var motes = new List<Mote>();
        // Once the budget is reached, later beams get no motes at all.
        for (var b = 0; b < beams.Count && motes.Count < MoteBudget; b++)
        {
            var length = (beams[b].To - beams[b].From).Length();
            // Longer beams get more motes: length 10 gives 2 + 1 = 3, and 30 gives 2 + 5 = 7,
            // which is capped at 5.
            var count = Math.Min(MotesPerBeam, 2 + (int)MathF.Floor(length / 6));
            for (var f = 0; f < count && motes.Count < MoteBudget; f++)
            {
                // Since f < 5 < 8, the seeds of different beams never overlap. Each mote stores
                // four hashes of its seed.
                var seed = b * 8 + f;
                motes.Add(new Mote(b, new Vector4(Hash(seed, 0), Hash(seed, 1), Hash(seed, 2), Hash(seed, 3))));
            }
        }
        return motes;
    }

    public static List<(Vector3 Centre, float Radius, Vector3 Colour, float Strength)> Haze(IReadOnlyList<Beam> beams)
    {
        var cells = new Dictionary<(int, int, int), (Vector3 Centre, Vector3 Colour, float Weight)>();
        foreach (var beam in beams)
        {
            var mid = (beam.From + beam.To) * 0.5f;
            // Buckets beams by midpoint into cubes HazeCell units on a side.
            var key = ((int)MathF.Floor(mid.X / HazeCell), (int)MathF.Floor(mid.Y / HazeCell), (int)MathF.Floor(mid.Z / HazeCell));
            // A missing cell starts from the default, which is all zeros.
            cells.TryGetValue(key, out var c);
            // Brighter and wider beams pull the blob's centre and colour more strongly toward
            // themselves.
            var weight = beam.Light * beam.Width;
            c.Centre += mid * weight;
            c.Colour += beam.Colour * weight;
            c.Weight += weight;
            cells[key] = c;
        }

        var hazes = new List<(Vector3 Centre, float Radius, Vector3 Colour, float Strength)>();
        foreach (var c in cells.Values)
            hazes.Add((c.Centre / c.Weight, HazeCell * 0.6f, c.Colour / c.Weight, Math.Min(1.5f, c.Weight / 2.5f)));

        // Sorted strongest first, so the cut below keeps the strongest HazeBudget blobs.
        hazes.Sort((a, b) => b.Strength.CompareTo(a.Strength));
        return hazes.Count <= HazeBudget ? hazes : hazes.GetRange(0, HazeBudget);
    }

    /// <summary>The colour at full brightness, with its peak softened toward one.</summary>
    public static Vector3 GlowColour(Vector3 colour)
    {
        // Divides by the largest channel, then rescales to peak^0.4. (0.5, 0.25, 0) gives a level
        // of 0.5^0.4 ≈ 0.76 and a result of about (0.76, 0.38, 0). A peak above 1 is normalised to
        // 1, and the 0.001 floor keeps black from dividing by zero.
        var peak = MathF.Max(0.001f, MathF.Max(colour.X, MathF.Max(colour.Y, colour.Z)));
        var level = MathF.Pow(MathF.Min(1, peak), 0.4f);
        return colour / peak * level;
    }

    /// <summary>Beams brighten as the sun gets low.</summary>
    public static float BeamBoost(float sunUp)
    {
        // Smoothstep from sunUp 0.1 to 0.6: the result is 1.9 at or below 0.1, 1 at or above 0.6,
        // and 1.45 at 0.35.
        var t = Math.Clamp((sunUp - 0.1f) / 0.5f, 0, 1);
        return 1 + 0.9f * (1 - t * t * (3 - 2 * t));
    }

    public static float Night(float sunUp)
    {
        // Smoothstep that is 0 at or above sunUp 0.1 and 1 at or below -0.06.
        var t = Math.Clamp((0.1f - sunUp) / 0.16f, 0, 1);
        return t * t * (3 - 2 * t);
    }

    public static float Strength(float sunUp, float sunStrength)
    {
        static float Smooth(float a, float b, float x)
        {
            var t = Math.Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }
        // Fades in between sunUp 0.02 and 0.1, then eases from ×1.25 down to ×0.5 between 0.15 and
        // 0.8. At sunUp 0.1 with strength 1 the result is 1.25, and at sunUp 1 it is 0.5. A
        // negative sunStrength gives 0.
        return MathF.Max(0, sunStrength) * Smooth(0.02f, 0.1f, sunUp) * (1.25f - 0.75f * Smooth(0.15f, 0.8f, sunUp));
    }

    /// <summary>
    /// Corners follow the pane's corner order; Normal is the signed unit axis of the struck face;
    /// Pane indexes the list given to Light.
    /// </summary>
    public readonly record struct Patch(Vector3 A, Vector3 B, Vector3 C, Vector3 D, Vector3 Normal,
                                        Vector3 Colour, float Facing, int Pane);

    /// <summary>
    /// Runs from just inside the pane to the centroid of its patches; Weight is how many patches
    /// landed.
    /// </summary>
    public readonly record struct Shaft(Vector3 From, Vector3 To, float Width, Vector3 Colour,
                                        float Facing, int Pane, int Weight);

    /// <summary>
    /// Cell is the pane cell key the beam was built from, shared by Beams and Spill.
    /// </summary>
    public sealed record Beam(Vector3 From, Vector3 To, float Width, Vector3 Colour, float Light, string Cell);

    public readonly record struct Pool(Vector3 A, Vector3 B, Vector3 C, Vector3 D, Vector3 Normal,
                                       Vector3 Colour, float Light);

    /// <summary>
    /// Beam indexes the list passed to Motes; Seed holds four values in [0, 1).
    /// </summary>
    public readonly record struct Mote(int Beam, Vector4 Seed);

    /// <summary>Axis-aligned boxes (six floats each) in a uniform grid, for ray hits.</summary>
    public sealed class Occluders
    {
        private readonly float[] _boxes;
        private readonly float _cell;
        private readonly Vector3 _lo;
        private readonly int[] _size;
        /// <summary>
        /// Flattened grid index mapped to the boxes overlapping that cell; cells without boxes have
        /// no entry.
        /// </summary>
        private readonly Dictionary<int, List<int>> _cells = new();

        public float[] Boxes => _boxes;

        /// <summary>
        /// cell is the grid spacing in world units and defaults to 1; the grid spans the bounds of
        /// all boxes.
        /// </summary>
        public Occluders(float[] boxes, float cell = 1)
        {
            _boxes = boxes;
            _cell = cell;
            var count = boxes.Length / 6;
            var lo = new Vector3(float.PositiveInfinity);
            var hi = new Vector3(float.NegativeInfinity);
            for (var b = 0; b < count; b++)
            {
                lo = Vector3.Min(lo, new Vector3(boxes[b * 6], boxes[b * 6 + 1], boxes[b * 6 + 2]));
                hi = Vector3.Max(hi, new Vector3(boxes[b * 6 + 3], boxes[b * 6 + 4], boxes[b * 6 + 5]));
            }
            _lo = lo;
            _size = new int[3];
            for (var a = 0; a < 3; a++)
                _size[a] = Math.Max(1, (int)MathF.Ceiling((Get(hi, a) - Get(lo, a)) / cell));

            Span<int> from = stackalloc int[3];
            Span<int> to = stackalloc int[3];
            for (var b = 0; b < count; b++)
            {
                for (var a = 0; a < 3; a++)
                {
                    // A box is listed in every cell from the floor of its minimum to the floor of
                    // its maximum, clamped to the grid. With lo.X = 0 and a box from 2.5 to 4.0,
                    // that is cells 2 to 4, unless the grid ends sooner.
                    from[a] = Math.Max(0, (int)MathF.Floor((boxes[b * 6 + a] - Get(lo, a)) / cell));
                    to[a] = Math.Min(_size[a] - 1, (int)MathF.Floor((boxes[b * 6 + 3 + a] - Get(lo, a)) / cell));
                }
                for (var x = from[0]; x <= to[0]; x++)
                    for (var y = from[1]; y <= to[1]; y++)
                        for (var z = from[2]; z <= to[2]; z++)
                        {
                            // Same flattening as Hit uses: (x·sizeY + y)·sizeZ + z.
                            var index = (x * _size[1] + y) * _size[2] + z;
                            if (!_cells.TryGetValue(index, out var list)) _cells[index] = list = new List<int>();
                            list.Add(b);
                        }
            }
        }

        /// <summary>The nearest box the ray enters within <paramref name="length"/>: distance, entry axis and box index.</summary>
        public (float T, int Axis, int Box)? Hit(Vector3 o, Vector3 d, float length = RayLength)
        {
            // Steps through the grid cell by cell along the ray. Distances are in multiples of d,
            // and pos is the origin in cell units.
            Span<float> pos = stackalloc float[3];
            Span<float> next = stackalloc float[3];
            Span<float> step = stackalloc float[3];
            Span<int> cell = stackalloc int[3];
            Span<int> sign = stackalloc int[3];
            for (var a = 0; a < 3; a++)
            {
                var da = Get(d, a);
                pos[a] = (Get(o, a) - Get(_lo, a)) / _cell;
                cell[a] = (int)MathF.Floor(pos[a]);
                sign[a] = da > 0 ? 1 : da < 0 ? -1 : 0;
                // Ray distance to the first cell boundary on each axis. For pos 2.3, cell 2,
                // direction +0.5 and cell size 1, that is (3 − 2.3)/0.5 = 1.4. A zero component
                // never crosses a boundary.
                next[a] = da == 0 ? float.PositiveInfinity
                    : (sign[a] > 0 ? cell[a] + 1 - pos[a] : pos[a] - cell[a]) * _cell / MathF.Abs(da);
                step[a] = da == 0 ? float.PositiveInfinity : _cell / MathF.Abs(da);
            }

            (float T, int Axis, int Box)? best = null;
            // A box spanning several cells is tested only once.
            var tested = new HashSet<int>();
            // Caps the walk at 4096 steps; starting outside the grid is allowed, and empty or
            // outside cells are simply skipped.
            for (var n = 0; n < 4096; n++)
            {
                if (cell[0] >= 0 && cell[0] < _size[0] && cell[1] >= 0 && cell[1] < _size[1] && cell[2] >= 0 && cell[2] < _size[2]
                    && _cells.TryGetValue((cell[0] * _size[1] + cell[1]) * _size[2] + cell[2], out var list))
                {
                    foreach (var box in list)
                    {
                        if (!tested.Add(box)) continue;
                        var near = float.NegativeInfinity;
                        var far = float.PositiveInfinity;
                        var axis = -1;
                        // Slab test: the axis whose slab sets the latest entry is the face the ray
                        // enters through.
                        for (var a = 0; a < 3; a++)
                        {
                            var min = _boxes[box * 6 + a];
                            var max = _boxes[box * 6 + 3 + a];
                            var oa = Get(o, a);
                            var da = Get(d, a);
                            if (da == 0)
                            {
                                // A ray parallel to a slab but outside it misses the box.
                                if (oa < min || oa > max) { near = float.PositiveInfinity; break; }
                                continue;
                            }
                            var t0 = (min - oa) / da;
                            var t1 = (max - oa) / da;
                            if (t0 > t1) (t0, t1) = (t1, t0);
                            if (t0 > near) { near = t0; axis = a; }
                            far = MathF.Min(far, t1);
                        }
                        // Boxes that contain the origin or lie behind it give an entry of 0.0001
                        // or less and are ignored, as are entries beyond length.
                        if (near <= far && near > 0.0001f && near <= length && axis >= 0
                            && (best == null || near < best.Value.T))
                            best = (near, axis, box);
                    }
                }

                // m is the axis whose cell boundary is crossed next.
                var m = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
                // Each box is listed in every cell it overlaps, so any box entered before this
                // boundary has already been tested, and the current best cannot be beaten.
                if (best.HasValue && best.Value.T <= next[m]) return best;
                if (next[m] > length) return best;
                cell[m] += sign[m];
                next[m] += step[m];
                // One cell outside the grid on the stepping axis means the ray has passed every
                // box.
                if (cell[m] < -1 || cell[m] > _size[m]) return best;
            }
            return best;
        }
    }
}
