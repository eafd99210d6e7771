namespace ValteTor.Core;

using System.Collections.Concurrent;
using System.Numerics;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>A chequered plaza of <paramref name="squares"/> x <paramref name="squares"/> 2x2 tiles with a low stepped wall on two sides.</summary>
    private void LandmarkChessPlaza(in LandmarkFrame f, int squares)
    {
        // Each 3031 tile covers 2 frame units, so the plaza is 2n by 2n with alternating colours.
        int n = squares;
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
        {
            LPart(f, "3031", (i + j) % 2 == 0 ? 1 : 26, i * 2, j * 2, 1.0);
        }
        for (int side = 0; side < 2; side++)
        {
            int c = side == 0 ? 1 : 26, x0 = side == 0 ? 0 : n - 1, cz = side == 0 ? 1 : n - 2;
            for (int i = 0; i < n; i++)
            {
                double x = i * 2 + .5, z = cz * 2 + .5;
                LBlock(f, x, z, x + 1, z + 1, 1.2, 1.2, c == 1 ? 24 : Apple, false);
                LBlock(f, x + 0, z, x + 1, z + 1, 2.4, 0.6, c, false);
            }
            for (int i = 0; i < n; i++)
            {
                double x = i * 2 + .5, zz = x0 * 2 + .5;
                // Block heights are r courses of 0.6. Blocks at indices 3 and 4 stand taller, and
                // those of 5 or more courses get a cap plate.
                int r = i == 0 || i == 7 ? 3 : i == 4 ? 6 : i == 3 ? 5 : 3;
                LBlock(f, x, zz, x + 1, zz + 1, 1.2, r * 0.6, c, false);
                if (r >= 5)
                {
                    LBlock(f, x, zz, x + 1, zz + 1, 1.2 + r * 0.6, 0.6, 24, false); // end-cap plate above the taller blocks
                }
            }
        }
    }

    /// <summary>A row of cottages: two storeys, a hipped roof with an apex cap, a chimney and a door step, joined by a front terrace path.</summary>
    private void LandmarkCottages(in LandmarkFrame f, int count)
    {
        var roof = new[] { (194, Apple), (1, 23), (194, 26), (1, Apple), (194, 28) };
        for (int i = 0; i < count; i++)
        {
            // Cottages are 14 apart. The terrace runs from 0 to the far edge of the last plot,
            // count * 14 - 4.
            double grup = i * 14;
            int w = 10 + i % 2 * 2, d = 8 + i % 3 * 2;
            LRoom(f, grup, 0, w, d, 1, roof[i % roof.Length].Item1, true);
            LBlock(f, grup, 0, grup + w, d, 4.6, .6, Bark, false);
            LRoom(f, grup, 0, w, d, 5.2, roof[i % roof.Length].Item1, false); // the room on the level above
            LPyramid(f, grup - .5, -.5, grup + w + .5, d + .5, 8.8, roof[i % roof.Length].Item2, 26, null, 1); // hip roof, apex cap
            LBlock(f, grup + w - 3, d - 3, grup + w - 2, d - 2, 8.8, 3.6, 26, false); // the chimney (black, tall)
            LPlates(f, grup + w / 2d - 1, -1, grup + w / 2d + 1, 0, 1, 1, 194); // front door step
        }
        LPlates(f, 0, -4, count * 14 - 4, -2, 1, 1, 194); // the shared terrace path across the cottage fronts
    }

    /// <summary>One catalogue part at stud position (u,v) of the frame, turned by <paramref name="pt"/> extra quarter turns.</summary>
    private void LPart(in LandmarkFrame f, string id, int colour, double u, double v, double y, int pt = 0)
    {
        var p = BrickPartCatalog.GetPart(id);
        if (!p.SupportsColour(colour))
            throw new InvalidOperationException($"Landmark part {id} does not exist in colour {colour}.");
        // An odd quarter turn swaps the part's stud width and depth.
        int w = (pt & 1) == 0 ? p.StudX : p.StudZ, d = (pt & 1) == 0 ? p.StudZ : p.StudX;
        (double ru, double rv) = f.Rot(u, v);
        (double su, double sv) = f.Rot(u + w * .5, v + d * .5);
        // Both the origin and the far corner are rotated, and the smaller of each pair is used, so
        // the placement is the footprint's minimum corner in any frame rotation.
        Part(f.Site, id, colour, f.X + Math.Min(ru, su), y, f.Z + Math.Min(rv, sv), (f.Turns + pt) & 3);
    }

    /// <summary>One part with its bounding box centred on (<paramref name="cu"/>,<paramref name="cv"/>).</summary>
    private void LCentred(in LandmarkFrame f, string id, int colour, double cu, double cv, double y, int pt = 0)
    {
        var p = BrickPartCatalog.GetPart(id);
        int w = (pt & 1) == 0 ? p.StudX : p.StudZ, d = (pt & 1) == 0 ? p.StudZ : p.StudX;
        // LPart's footprint spans u to u + w * 0.5, so its centre is u + w * 0.25. Subtracting
        // that centres the part on cu.
        LPart(f, id, colour, cu - w * .25, cv - d * .25, y, pt); // bbox centre = stud centre
    }

    private void LTile(in LandmarkFrame f, (string Id, int StudX, int StudZ)[] set, double u0, double v0, int w, int d, double y,
        int colour, bool reverse, Func<int, int, bool>? skip = null)
    {
        var covered = new bool[w, d];
        if (skip != null) for (int i = 0; i < w; i++) for (int j = 0; j < d; j++) if (skip(i, j)) covered[i, j] = true;
        // Greedy fill. Every cell is visited once, and the first part in set order that fits
        // (normal, then turned) covers it. Odd courses run in reverse so that seams do not line up
        // between layers.
        for (int cell = 0; cell < w * d; cell++)
        {
            // First free studs in row-major order (or, when <paramref name="reverse"/>, reverse-row-major); place the largest part that fits, either rotation.
            int c0 = reverse ? w - 1 - cell % w : cell % w, r0 = reverse ? d - 1 - cell / w : cell / w;
            if (covered[c0, r0]) continue;
            bool placed = false;
            foreach (var (id, sx, sz) in set)
            {
                if (!BrickPartCatalog.GetPart(id).SupportsColour(colour))
                    continue;
                for (int rot = 0; rot < 2 && !placed; rot++)
                {
                    int pw = rot == 0 ? sx : sz, pd = rot == 0 ? sz : sx;
                    // In reverse order the current cell is the part's far corner, so its origin is
                    // stepped back by its size.
                    int c = reverse ? c0 - pw + 1 : c0, r = reverse ? r0 - pd + 1 : r0;
                    if (c < 0 || r < 0 || c + pw > w || r + pd > d) continue;
                    bool free = true;
                    for (int a = c; a < c + pw && free; a++) for (int b = r; b < r + pd; b++) if (covered[a, b]) { free = false; break; }
                    if (!free) continue;
                    for (int a = c; a < c + pw; a++) for (int b = r; b < r + pd; b++) covered[a, b] = true;
                    LPart(f, id, colour, u0 + c * .5, v0 + r * .5, y, rot);
                    placed = true;
                }
                if (placed) break;
            }
            // A cell that no part can cover, for example because no small part exists in the
            // colour, stops the build instead of leaving a gap.
            if (!placed)
                throw new InvalidOperationException(
                    $"No catalogue part of this size supports colour {colour} at ({u0 + c0 * .5},{v0 + r0 * .5}); use a supported brick colour.");
        }
    }

    private void LBlock(in LandmarkFrame f, double u0, double v0, double u1, double v1, double y, double height, int colour,
        bool tall = true, Func<int, int, int, bool>? hole = null)
    {
        // Frame units are half a stud pitch apart: a span of 0.5 to 1.5 gives w = 2 studs. A
        // height of 1.2 gives 2 layers of 0.6.
        int w = (int)Math.Round((u1 - u0) * 2), d = (int)Math.Round((v1 - v0) * 2);
        int layers = (int)Math.Round(height / .6);
        for (int layer = 0; layer < layers; layer++)
        {
            // When at least three layers remain and the tall part exists in this colour, three
            // courses are filled at once. layer += 2 together with the loop's ++ advances by 3.
            // The stagger flips every three-course group.
            if (tall && hole == null && layers - layer >= 3 && BrickPartCatalog.GetPart("6213").SupportsColour(colour))
            {
                LTile(f, TallFill, u0, v0, w, d, y + layer * .6, colour, (layer / 3 & 1) == 1);
                layer += 2;
                continue;
            }
            // course is captured as its own local, so the hole lambda sees this layer's value and
            // not the loop variable.
            int course = layer;
            LTile(f, BrickFill, u0, v0, w, d, y + layer * .6, colour, (layer & 1) == 1,
                hole == null ? null : (i, j) => hole(i, j, course));
        }
    }

    private void LPlates(in LandmarkFrame f, double u0, double v0, double u1, double v1, double y, int layers, int colour)
    {
        int w = (int)Math.Round((u1 - u0) * 2), d = (int)Math.Round((v1 - v0) * 2);
        for (int layer = 0; layer < layers; layer++) LTile(f, PlateFill, u0, v0, w, d, y + layer * .2, colour, (layer & 1) == 1);
    }

    private void LRing(in LandmarkFrame f, double u0, double v0, double u1, double v1, double thick, double y, double height, int colour)
    {
        LBlock(f, u0, v0, u1, v0 + thick, y, height, colour); LBlock(f, u0, v1 - thick, u1, v1, y, height, colour);
        LBlock(f, u0, v0 + thick, u0 + thick, v1 - thick, y, height, colour); LBlock(f, u1 - thick, v0 + thick, u1, v1 - thick, y, height, colour);
    }

    /// <summary>Pyramid of receding rings, each course <paramref name="roofInset"/> narrower per side, solid once a course gets narrow,
    /// topped by a centred cap; returns the height above the cap.</summary>
    private double LPyramid(in LandmarkFrame f, double u0, double v0, double u1, double v1, double y, int colour, int capColour,
        Func<int, int>? layerColour = null, double roofInset = .5)
    {
        double inset = 0;
        int layer = 0;
        // Courses continue while both sides are wider than 1.5. With width 5 and inset 0.5 the
        // widths are 5, 4 and 3 (rings), then 2 (solid), and the loop stops at 1.
        while (u1 - u0 - 2 * inset > 1.5 && v1 - v0 - 2 * inset > 1.5)
        {
            double a0 = u0 + inset, b0 = v0 + inset, a1 = u1 - inset, b1 = v1 - inset;
            int c = layerColour != null ? layerColour(layer) : colour;
            // A ring 1 thick on each side leaves no hollow at a width of 2.5 or less, so the
            // course is filled solid.
            if (a1 - a0 <= 2.5 || b1 - b0 <= 2.5)
                LBlock(f, a0, b0, a1, b1, y + layer * .6, .6, c, false);
            else
                LRing(f, a0, b0, a1, b1, 1, y + layer * .6, .6, c);
            inset += roofInset;
            layer++;
        }
        double tail = y + layer * .6;
        LCentred(f, "3942c", capColour, (u0 + u1) / 2, (v0 + v1) / 2, tail);
        // The cap stands 1.2 above the last course. The return value is the top of the cap.
        return tail + 1.2;
    }

    private static int LAlign(double metres)
    {
        return (int)Math.Round(metres * 2);
    }

    /// <summary>Lays every town trail as 2x2 tiles: each cell whose centre lies within the trail's half-width takes the trail's colour
    /// (a later trail wins a shared cell), and the edge cells of wide trails are paved.</summary>
    private void AppendTownTrails(WorldAttractionSite s)
    {
        if (!TownLandmarksEnabled)
            return;
        // A sorted dictionary makes the order in which parts are emitted independent of the order
        // of the trails.
        var claimed = new SortedDictionary<(int, int), (int Colour, bool Pave)>(Comparer<(int, int)>.Create((a, b) =>
            a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2)));
        foreach (var trail in BrickRealTownPlan.TownTrails)
        {
            double half = trail.Width / 2d;
            var points = trail.Points;
            for (int i = 1; i < points.Count; i++)
            {
                double ax = points[i - 1].X, az = points[i - 1].Z, bx = points[i].X, bz = points[i].Z;
                double length = Math.Max(.5, Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)));
                // The step of 0.5 / length samples the segment every half unit. Segments are at
                // least 0.5 long, which keeps the step finite for repeated points.
                for (double progress = 0; progress <= 1.0001; progress += .5 / length)
                {
                    double px = ax + (bx - ax) * progress, pz = az + (bz - az) * progress;
                    // Cells are 2 units wide with centres at cx * 2 + 1. The search box is widened
                    // by 1 past the half-width so that every cell whose centre can fall inside is
                    // tested.
                    for (int cx = (int)Math.Floor((px - half - 1) / 2d); cx <= (int)Math.Floor((px + half + 1) / 2d); cx++)
                    for (int cz = (int)Math.Floor((pz - half - 1) / 2d); cz <= (int)Math.Floor((pz + half + 1) / 2d); cz++)
                    {
                        double dx = cx * 2 + 1 - px, dz = cz * 2 + 1 - pz;
                        // A later trail overwrites the colour and paving of a shared cell.
                        if (dx * dx + dz * dz <= half * half)
                            claimed[(cx, cz)] = (trail.Colour, trail.Width >= 6);
                    }
                }
            }
        }
        foreach (var ((cx, cz), (colour, pave)) in claimed)
        {
            // On a wide trail, a cell missing any of its four neighbours is an edge cell and is paved.
            bool tarmac = pave && (!claimed.ContainsKey((cx + 1, cz)) || !claimed.ContainsKey((cx - 1, cz))
                || !claimed.ContainsKey((cx, cz + 1)) || !claimed.ContainsKey((cx, cz - 1)));
            var ss = s with { BaseY = BrickRealTownPlan.LandmarkGround(cx * 2, cz * 2) }; // hill-roads ride the surface, not sea level
            Part(ss, "3031", tarmac ? 194 : colour, cx * 2, 1, cz * 2);
        }
    }

    /// <summary>The mountain face's height at world z: rising from the shelf height south of the face edge.</summary>
    private static float MountainFace(float z)
    {
        // roll is 0 at FaceZ0 and reaches 1 at 106 units south of it. At roll 0.5 the face stands
        // about 60 * 0.5^1.6 ≈ 19.8 above the shelf.
        float roll = Math.Clamp((FaceZ0 - z) / 106f, 0f, 1f);
        return 40f + 60f * MathF.Pow(roll, 1.6f);
    }

    /// <summary>How strongly an x coordinate belongs to the mountain landform (0 outside, 1 over the range), smoothed at both ends.</summary>
    private static float FaceWeight(float x)
    {
        float west = x < 40f ? Math.Clamp((x - 0f) / 40f, 0f, 1f) : Math.Clamp((290f - x) / 40f, 0f, 1f);
        // This is a smoothstep of the linear ramp, so the weight has no slope at either end of the
        // range.
        return west * west * (3f - 2f * west);
    }

    private static float Smooth(float edge0, float edge1, float v)
    {
        float t = Math.Clamp((v - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Ground height of the reshaped areas: the castle hill and its bridge, the mountain with its ski run and cable-car
    /// pads, the harbour road, the deck and cone pad, and the forest trail and creek. Null means untouched.</summary>
    private System.Nullable<int> NewAreasGround(int x, int z, int ground)
    {
        float rx = x - BrickRealTownPlan.OriginX + .5f, rz = z - BrickRealTownPlan.OriginZ + .5f;
        float s = ground;
        bool placed = false;
        if (rx > -140 && rx < 200f && rz > 250 && rz < 500) // castle hill: a moat ring cut around it, fading out to the north; the bridge deck caps the ground below it
        {
            float di = BrickRealTownPlan.CastleHillDistance(rx, rz);
            if (di > 0 && di < 62)
            {
                // The moat centre lies 30 from the hill. Within 5 of it the floor is 31, up to 8
                // it is 34, and beyond that it climbs 1.5 per unit.
                float fall = Math.Abs(di - 30);
                float floor = fall < 5 ? 31 : fall < 8 ? 34 : 34 + (fall - 8) * 1.5f;
                // The moat is at full depth for rz ≤ 460 and fades out by rz 480.
                float canyon = Math.Clamp((480 - rz) / 20f, 0f, 1f);
                // The moat and the bridge only lower the ground, and the cone pad only raises it.
                if (floor < s)
                {
                    s -= canyon * (s - floor);
                    placed = true;
                }
            }
            if (MathF.Abs(rx - 76.4f) <= 4.5f && rz >= 268 && rz <= 330)
            {
                float deck = MathF.Floor(BrickRealTownPlan.CastleBridgeDeck(rz) - .2f) - 1f;
                if (deck < s)
                {
                    s = deck;
                    placed = true;
                }
            }
        }

        // The mountain face, the ski run along it, the landing deck and the cable-car pylon pads.
        if (rx > -10 && rx < 300 && rz < -230 && rz > -342)
        {
            float w = FaceWeight(rx);
            if (w > 0) { s += (MountainFace(rz) - s) * w; placed = true; }
            float along;
            float skiDist = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.SkiRun, rx, rz, out along);
            if (skiDist < 13f)
            {
                // The ski run falls from 100 at the top by 60 over its length, feathered from 7 to 13 m each side.
                float diag = 100f - 60f * along / SkiRunLength;
                s += (diag - s) * (1f - Smooth(7f, 13f, skiDist)); placed = true;
            }
            if (MathF.Abs(rx - 144) <= 10 && rz >= -258) { s = 40f; placed = true; } // the landing deck
            foreach (var (pz, py) in BrickRealTownPlan.CableCarPylons)
                if (MathF.Abs(rx - 144) <= 3.5f && MathF.Abs(rz - pz) <= 3.5f) { s = py; placed = true; }
        }

        // The harbour road drapes to the shelf height, feathered from 5 to 12 m off its centreline.
        if (rx > 310 && rx < 990 && rz > 10 && rz < 115)
        {
            float dist = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.HarbourRoad, rx, rz, out _);
            if (dist < 12)
            {
                float blend = Smooth(5, 12, dist);
                s += (40f - s) * (1 - blend);
                placed = true;
            }
        }

        // A deck stepping down from 39 to 35, and the pad around the cone.
        if (rx >= 898 && rx < 968 && rz >= 48 && rz < 66) { s = rz < 56 ? 39 - MathF.Floor((rz - 48) / 2) : 35; placed = true; }
        if (rx > 890 && rx < 970 && rz > 96 && rz < 176)
        {
            // dx and dz are the distances outside the rectangle 908..952 by 114..158, and both are
            // 0 inside it.
            float dx = MathF.Max(MathF.Max(908 - rx, 0), rx - 952), dz = MathF.Max(MathF.Max(114 - rz, 0), rz - 158);
            float dist = MathF.Sqrt(dx * dx + dz * dz);
            float top = dist <= 6 ? 34 : dist <= 9 ? 33 : float.NegativeInfinity;
            if (top > s) { s = top; placed = true; }
        }

        // The forest trail rises along its length; the creek cuts a channel that fills up past its mouth.
        if (rx > 960 && rx < 1070 && rz > -30 && rz < 120)
        {
            float along, dist = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestTrail, rx, rz, out along);
            if (dist < 8) { s += (40f + 4 * along / TrailLength - s) * (1 - Smooth(1.8f, 8, dist)); placed = true; }
            float wdist = BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestCreek, rx, rz, out float creekAlong);
            if (wdist < 14)
            {
                float floor = wdist < 2.5f ? 33 : wdist < 4 ? 34 : 34 + (wdist - 4) * 1.6f;
                float canyon = Math.Clamp((20f - creekAlong) / 20f, 0f, 1f);
                floor += canyon * 12; if (floor < s) { s = floor; placed = true; }
            }
        }

        // Heights are rounded only when some area changed them, so untouched columns stay null.
        return placed ? (int)MathF.Round(s) : default(System.Nullable<int>);
    }

    /// <summary>Surface colour of the reshaped areas' ground; null keeps the default colour.</summary>
    private System.Nullable<int> NewAreasColour(int x, int z, int ground)
    {
        // Tests run in order and the first match wins. The street colour therefore beats the
        // square and the hill.
        if (ground < 34) return default(System.Nullable<int>); // low ground keeps its materials
        float rx = x - BrickRealTownPlan.OriginX + .5f, rz = z - BrickRealTownPlan.OriginZ + .5f;

        if (rx >= 73.5f && rx < 79.5f && rz >= 220f && rz < 268) { return new System.Nullable<int>(194); }

        // Castle quarter: the streets, a square and the low hill ground.
        if (rx > -140 && rx < 200f && rz > 250 && rz < 500)
        {
            foreach (var (a, b, c, d) in CastleStreets) if (rx >= a && rx < c && rz >= b && rz < d) return new System.Nullable<int>(194);
            if (rx >= 40f && rx < 76 && rz >= 390 && rz < 416) return new System.Nullable<int>(5);
            if (BrickRealTownPlan.CastleHillDistance(rx, rz) > 0 && ground <= 35) return new System.Nullable<int>(5);
        }
        // Mountain: the ski run, the landing deck, the high pad and the upper face.
        if (rx > -20 && rx < 300 && rz > -480 && rz < -232)
        {
            if (BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.SkiRun, rx, rz, out _) < 9) return new System.Nullable<int>(1);
            if (MathF.Abs(rx - 144) <= 10 && rz >= -258) return new System.Nullable<int>(194);
            float dx = MathF.Max(MathF.Max(100 - rx, 0), rx - 240), dz = MathF.Max(MathF.Max(-440 - rz, 0), rz + 340);
            if (MathF.Sqrt(dx * dx + dz * dz) < 60 && ground >= 66) return new System.Nullable<int>(1);
            if (rz < FaceZ0 && FaceWeight(rx) > .5f && ground >= 54) return new System.Nullable<int>(194);
        }
        if (rx >= 898 && rx < 968 && rz >= 48 && rz < 66) return new System.Nullable<int>(194);
        // The pad around the cone.
        if (rx > 890 && rx < 970 && rz > 96 && rz < 176)
        {
            float dx = MathF.Max(MathF.Max(908 - rx, 0), rx - 952), dz = MathF.Max(MathF.Max(114 - rz, 0), rz - 158);
            // 36.5 is just over 6², so the coloured pad matches the 34 shelf within 6 in the
            // ground pass.
            if (dx * dx + dz * dz <= 36.5f) return new System.Nullable<int>(5);
        }
        // Forest: the trail, the creek bank and the side paths.
        if (rx > 960 && rx < 1220 && rz > -30 && rz < 230)
        {
            if (BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestTrail, rx, rz, out _) < PathHalf) return new System.Nullable<int>(Bark);
            if (rx < 1050 && BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestCreek, rx, rz, out _) < 4.5f)
                return new System.Nullable<int>(5);
            foreach (var branch in ForestPaths)
                if (BrickRealTownPlan.PolylineDistance(branch, rx, rz, out _) < 1.6f)
                    return new System.Nullable<int>(5);
        }
        return default(System.Nullable<int>);
    }

    /// <summary>True where the reshaped areas keep a column clear of trees: near the castle hill, over the mountain's ski run and
    /// deck strip, along the harbour road, and by the forest trail and creek.</summary>
    public static bool NewAreasClearOfTrees(int x, int z)
    {
        float rx = x - BrickRealTownPlan.OriginX + .5f, rz = z - BrickRealTownPlan.OriginZ + .5f;
        float d;
        if (rx > -140 && rx < 200f && rz > 250 && rz < 500)
        {
            d = BrickRealTownPlan.CastleHillDistance(rx, rz);
            if (d > 0 && d < 50) return true;
        }
        if (rx > -10 && rx < 300 && rz < -230 && rz > -342)
            return BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.SkiRun, rx, rz, out _) < 12
                || MathF.Abs(rx - 144) <= 12;
        if (rx > 310 && rx < 990 && rz > 10 && rz < 115
            && BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.HarbourRoad, rx, rz, out _) < 11)
            return true;
        return rx > 960 && rx < 1070 && rz > -30 && rz < 120
            && (BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestTrail, rx, rz, out _) < 6
            || BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.ForestCreek, rx, rz, out _) < 10);
    }

    /// <summary>Closest distance from (x, z) to the new district regions (28 to 31), capped at 48.</summary>
    private static float NewDistrictDistance(float x, float z)
    {
        float best = 48f;
        for (int i = 28; i < 32; i++)
        {
            var q = BrickRealTownPlan.Regions[i].Bounds;
            float dx = Math.Max(Math.Max(q.MinX - x, 0f), x - q.MaxX);
            float dz = Math.Max(Math.Max(q.MinZ - z, 0f), z - q.MaxZ);
            // A single-axis gap at or beyond the current best cannot give a shorter distance, so
            // the square root is skipped.
            if (dx >= best || dz >= best) continue;
            best = Math.Min(best, MathF.Sqrt(dx * dx + dz * dz));
        }

        return best;
    }

    /// <summary>Ground for the new district: columns within 48 of it, outside space bodies and published terrain, blend from 40
    /// at the district to their original height; lagoons keep water depth.</summary>
    private int NewDistrictGround(int x, int z, int original)
    {
        if (_world.PartsLayoutVersion < 9) return original;
        float distance = NewDistrictDistance(x - BrickRealTownPlan.OriginX, z - BrickRealTownPlan.OriginZ);
        if (distance >= 48f || _world.SpaceBodyAt(x, z) != SpaceBody.Earth
            || BrickRealTownPlan.PublishedTerrainContainsWorld(x, z))
            return original;
        int lx = x - BrickRealTownPlan.OriginX, lz = z - BrickRealTownPlan.OriginZ; // lagoons keep their water depth (33)
        foreach (var (_, minX, minZ, maxX, maxZ) in BrickRealTownPlan.DisneySetLagoons)
            if (lx >= minX && lx < maxX && lz >= minZ && lz < maxZ) return 33;
        // Smoothstep on distance / 48: at a distance of 24 the blend is 0.5. At 48 the original
        // height is kept, with no step.
        float blend = distance / 48f;
        blend = blend * blend * (3f - 2f * blend);
        return (int)MathF.Round(40f + (original - 40) * blend);
    }

    /// <summary>True for chunks within 48 (plus a 2 margin) of the new district regions.</summary>
    private bool NearNewDistrictChunk(int cx, int cz)
    {
        if (_world.PartsLayoutVersion < 9) return false;
        float wx = cx * 16 - BrickRealTownPlan.OriginX, wz = cz * 16 - BrickRealTownPlan.OriginZ;
        for (int i = 28; i < 32; i++)
        {
            var q = BrickRealTownPlan.Regions[i].Bounds;
            // The 16-unit chunk span is tested for overlap against each region box grown by 48
            // plus a margin of 2.
            if (wx <= q.MaxX + 48f + 2 && wx + 16f >= q.MinX - 48f - 2
                && wz <= q.MaxZ + 48f + 2 && wz + 16f >= q.MinZ - 48f - 2)
                return true;
        }

        return false;
    }

    /// <summary>Whether a generated slot id has been retired by the new district terrain correction of its chunk.</summary>
    private bool IsRetiredNewDistrictSlot(long id)
    {
        // Ids that do not decode as generated addresses, and chunks with no retirement entry, are
        // never retired. Bit (item & 63) of word item / 64 marks the slot, so item 130 is bit 2 of
        // word 2.
        if (!BrickPartWorld.TryGeneratedAddress(id, out int cx, out int cz, out int item)) return false;
        if (!_newDistrictRetired.TryGetValue((cx, cz), out var retired)) return false;
        int serial = item / 64;
        return serial < retired.Length && ((retired[serial] >> (item & 63)) & 1UL) != 0;
    }

    /// <summary>Corrects one chunk's generated terrain for the new district: every column whose ground, or a neighbour's, changes is
    /// re-derived, reusing matching existing parts, adding the missing ones and retiring the rest. A touched chunk also retires its
    /// slots from <c>columns[64]</c> up to <paramref name="countryEnd"/>.</summary>
    private void CorrectNewDistrictTerrain(List<BrickPartPlacement> parts, int cx, int cz, int[]? columns, int countryEnd)
    {
        if (columns == null) return;
        int total = parts.Count;
        int sx0 = cx * 32, sz0 = cz * 32;
        // One bit per existing part. Parts appended below get indices at or past total, so they
        // never land in this set.
        var retired = new ulong[(total + 63) / 64];
        bool any = false;

        void Retire(int item) { retired[item / 64] |= 1UL << (item & 63); any = true; }

        bool touched = false;
        // The grids are 10x10 so that the 8x8 columns get a one-cell collar, and neighbour lookups
        // at i±1, j±1 stay in range for edge columns.
        int[,] oldDeck = new int[10, 10], nd = new int[10, 10];
        for (int i = 0; i < 10; i++) for (int j = 0; j < 10; j++) // collar cells sample the neighbour's ground
        {
            int wx = sx0 / 2 + (i - 1) * 2, wz = sz0 / 2 + (j - 1) * 2;
            oldDeck[i, j] = PublishedSurfaceBlock(wx, wz);
            nd[i, j] = NewDistrictGround(wx, wz, oldDeck[i, j]);
        }

        var sets = new List<BrickPartPlacement>(128);
        for (int gi = 0; gi < 8; gi++)
            for (int gj = 0; gj < 8; gj++)
            {
            int column = gi * 8 + gj;
            var cx0 = sx0 + gi * 4;
            var cz0 = sz0 + gj * 4;
            int wx2d = cx0 / 2, wz2d = cz0 / 2;
                int i = gi + 1, j = gj + 1;
                int original = oldDeck[i, j], t = nd[i, j];
                // Changed ground, or a column lying inside a district region (distance 0), marks
                // the chunk as touched, which later retires the country slots.
                touched |= original != t || NewDistrictDistance(wx2d - BrickRealTownPlan.OriginX, wz2d - BrickRealTownPlan.OriginZ) == 0;
                // A column is rebuilt when its own ground or any neighbour's ground changes,
                // because the depth of its exposed courses depends on the lowest neighbour.
                bool step = original != t;
                foreach (var (di, dj) in NeighbourColumns)
                    step |= oldDeck[i + di / 2, j + dj / 2] != nd[i + di / 2, j + dj / 2];
                if (step)
                {
                    int termOp = Math.Min(Math.Min(nd[i - 1, j], nd[i + 1, j]), Math.Min(nd[i, j - 1], nd[i, j + 1])); // lowest neighbouring ground
                    sets.Clear();
                    NewDistrictColumn(sets, cx0, cz0, t, termOp);
                    // Existing parts are grouped as a multiset keyed by placement. Each new
                    // placement consumes one matching old slot, so unchanged parts keep their ids,
                    // and duplicates are matched one for one.
                    var removed = new Dictionary<BrickPartPlacement, Queue<int>>();
                    for (int item = columns[column]; item < columns[column + 1]; item++)
                    {
                        var part = parts[item];
                        if (!removed.TryGetValue(part, out var queue)) removed.Add(part, queue = new());
                        queue.Enqueue(item);
                    }

                    foreach (var set in sets)
                        if (removed.TryGetValue(set, out var queue) && queue.Count > 0) queue.Dequeue();
                        else
                        {
                            // Appended parts take new slot indices. The count is held below 4096
                            // so that generated ids stay inside the chunk's slot range. The throw
                            // stops the whole chunk rather than dropping parts.
                            if (parts.Count >= 4096)
                                throw new InvalidOperationException($"New district terrain exceeds the stable generated slot budget in chunk {cx},{cz}.");
                            parts.Add(set);
                        }
                    // Old parts that no new placement matched are left unconsumed and are retired.
                    foreach (var queue in removed.Values)
                        foreach (int item in queue) Retire(item);
                }
            }

        if (touched)
        {
            for (int item = columns[64]; item < countryEnd; item++) Retire(item);
        }

        // A chunk with nothing retired removes its entry, so an earlier correction of the same
        // chunk does not keep hiding slots.
        if (any)
            _newDistrictRetired[(cx, cz)] = retired;
        else
            _newDistrictRetired.TryRemove((cx, cz), out _);
    }

    /// <summary>One 4x4-stud column of new district ground: a stack of courses down from the surface to below the lowest neighbouring
    /// ground (3 to 20 courses), its exposed upper courses in alternating colours, a top tile, and non-colliding water plates over low ground.</summary>
    private void NewDistrictColumn(List<BrickPartPlacement> parts, int sx, int sz, int ground, int neighbour)
    {
        // wayk is the top course height of the ground: (ground + 1) * 5 - 1, so ground 40 gives
        // 204. Each brick course below it is 3 high.
        int wx = sx / 2, wz = sz / 2; int wayk = (ground + 1) * 5 - 1;
        // Courses reach from the surface to below the lowest neighbour's top, clamped to 3..20.
        // For ground 40 next to 38: (204 - 186 + 2) / 3 = 6 courses.
        int rock = Math.Min(20, Math.Max(3, (wayk - ((neighbour + 1) * 5 - 9) + 2) / 3));
        bool mountain = ground - 40 >= RockRelief;
        int rockColour = LayoutColour(BrickPartCatalog.GetPart("3001"), mountain ? 194 : Bark);
        for (int k = 1; k <= rock; k++)
        {
            int y = wayk - k * 3;
            // Only the upper six courses that stand above the lowest neighbour's surface are
            // visible. These are built as four 2x2 bricks in alternating colours. Hidden courses
            // use two 2x4 bricks in one colour.
            if (k <= 6 && y + 3 > (neighbour + 1) * 5)
            {
                int colour = mountain ? ((k & 1) == 0 ? 194 : 1) : ((k & 1) == 0 ? 5 : Bark);
                for (int hiX = 0; hiX < 2; hiX++) for (int hiZ = 0; hiZ < 2; hiZ++)
                        parts.Add(new BrickPartPlacement(0L, "3003", colour, sx + hiX * 2, y, sz + hiZ * 2, 0, 0));
            }
            else
                for (int ld = 0; ld < 2; ld++)
                    parts.Add(new BrickPartPlacement(0L, "3001", rockColour, sx, y, sz + ld * 2, 0, 0));
        }

        parts.Add(new BrickPartPlacement(0L, "3031", TopColour(wx, wz, false, true, false, ground), sx, wayk, sz, 0, 0));
        // Height 174 equals the surface of ground 34, (34 + 1) * 5 - 1, so low columns get a water
        // layer at that level. These plates do not collide.
        if (ground < 34)
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
                {
                    var g = new BrickPartPlacement(0L, "3022", 23, sx + i * 2, 174, sz + j * 2, 0, 0) { Collidable = false };
                    parts.Add(g);
                }
    }

    /// <summary>Bed height of the canal under (x, z), or null outside every canal.</summary>
    private static System.Nullable<int> NinjagoCanalGround(int x, int z)
    {
        int rx = x - BrickRealTownPlan.OriginX, rz = z - BrickRealTownPlan.OriginZ;
        foreach (var (minX, minZ, maxX, maxZ, bed) in BrickRealTownPlan.NinjagoCanals)
            if (rx >= minX && rx < maxX && rz >= minZ && rz < maxZ) return bed;
        return default(System.Nullable<int>);
    }

    /// <summary>True for any cell inside the region with id "ninjago"; false outside every region.</summary>
    private static bool InNinjago(int wx, int wz)
    {
        // RegionAtWorld is negative outside every region, which is tested before indexing.
        int region = BrickRealTownPlan.RegionAtWorld(wx, wz);
        return region >= 0 && BrickRealTownPlan.Regions[region].Id == "ninjago";
    }
}
