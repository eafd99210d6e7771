/*
 * Builds 3D geometry for fruit, fruit plants, the fruit bakery, the train's fruit chest and game
 * venues, mostly by appending triangles to the shared _entScratch buffer through ellipsoid, prism
 * and box helpers. EmitFruit3D assembles a fruit from FruitEllipsoid, FruitBranch and FruitBox
 * calls, then turns whatever it appended about the vertical axis through the fruit. The bakery and
 * the train chest call EmitFruit3D to show stored cargo. When BrickEdition is set, the fruit, site
 * and bakery emitters hand off to EmitBrickScene instead. Legacy game venues are drawn from board
 * boxes and discs, while garden venues are emitted as brick parts using per-venue caches of static
 * scenery and idle rounds.
 */
namespace ValteTor.Render;

using System.Numerics;
using ValteTor.Core;
public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// Tessellates an ellipsoid as a latitude/longitude grid and appends its triangles to
    /// _entScratch, with the whole tile's UV rectangle stretched over each quad.
    /// </summary>
    public void FruitEllipsoid(Vector3 center, Vector3 radius, Tile tile, bool distant = false,
        bool melonStripes = false, float phase = 0f)
    {
        // Distant fruit gets 4 rings by 8 slices (48 triangles); near fruit gets 7 by 12 (144
        // triangles).
        int rings = distant ? 4 : 7, slices = distant ? 8 : 12;
        Vector3 Point(int ring, int slice)
        {
            // Latitude runs from -π/2 at the bottom pole to π/2 at the top. Longitude is offset by
            // phase, and slice == slices wraps back onto slice 0.
            float lat = -MathF.PI / 2 + MathF.PI * ring / rings, lon = 2 * MathF.PI * slice / slices + phase;
            return center + new Vector3(MathF.Cos(lat) * MathF.Cos(lon) * radius.X, MathF.Sin(lat) * radius.Y,
                MathF.Cos(lat) * MathF.Sin(lon) * radius.Z);
        }
        _atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        for (int ring = 0; ring < rings; ring++) for (int slice = 0; slice < slices; slice++)
        {
            var p00 = Point(ring, slice); var p10 = Point(ring + 1, slice);
            var p11 = Point(ring + 1, slice + 1); var p01 = Point(ring, slice + 1);
            // Shading brightens with height: with 7 rings, ring 0 gets 0.65 + 0.3 * 0.5 / 7 ≈ 0.67
            // and ring 6 gets ≈ 0.93.
            float shade = 0.65f + 0.3f * ((ring + 0.5f) / rings);
            // Every third slice is darkened to 48 % of its shade, which produces the stripes.
            if (melonStripes && slice % 3 == 0) shade *= 0.48f;
            // On the top ring, p10 and p11 both sit on the pole (cos(lat) is 0), so this triangle
            // would have no area. Likewise on ring 0 the second triangle's p00 and p01 share the
            // bottom pole, so each pole row keeps only one triangle per slice.
            if (ring < rings - 1) { _entScratch.Add(new Vertex(p00, new(u0, v1), shade)); _entScratch.Add(new Vertex(p10, new(u0, v0), shade)); _entScratch.Add(new Vertex(p11, new(u1, v0), shade)); }
            if (ring > 0) { _entScratch.Add(new Vertex(p00, new(u0, v1), shade)); _entScratch.Add(new Vertex(p11, new(u1, v0), shade)); _entScratch.Add(new Vertex(p01, new(u1, v1), shade)); }
        }
    }
    public void FruitBranch(Vector3 start, Vector3 end, float width, Tile tile)
    {
        // A segment shorter than 0.01 emits nothing, so Normalize never sees a near-zero vector.
        var axis = end - start; if (axis.LengthSquared() < 0.0001f) return; axis = Vector3.Normalize(axis);
        // For near-vertical axes, crossing with UnitY would give an almost-zero vector, so UnitX
        // is used there instead.
        var side = Vector3.Cross(axis, MathF.Abs(axis.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY);
        // side and depth are perpendicular to the axis and to each other, each half the width
        // long, giving a square cross-section.
        side = Vector3.Normalize(side) * width * 0.5f; var depth = Vector3.Normalize(Vector3.Cross(side, axis)) * width * 0.5f;
        // The shared _corner scratch holds the four start corners in slots 0–3 and the matching
        // end corners in 4–7. EmitBoxFromCorners consumes them right away, before any other call
        // refills the array.
        _corner[0] = start - side - depth; _corner[1] = start - side + depth; _corner[2] = start + side + depth; _corner[3] = start + side - depth;
        _corner[4] = end - side - depth; _corner[5] = end - side + depth; _corner[6] = end + side + depth; _corner[7] = end + side - depth;
        EmitBoxFromCorners(_entScratch, tile);
    }
    /// <summary>
    /// Appends one fruit model for the given item id. The geometry can come from the brick scene,
    /// from the FruitInstance callback, or from the procedural shapes below.
    /// </summary>
    public void EmitFruit3D(int item, Vector3 pos, float scale, bool ripe, bool grounded, bool distant, float phase = 0f)
    {
        if (BrickEdition)
        {
            EmitBrickScene(BrickSceneKind.Fruit, pos, phase, 0f, 0f, (Tile)(ripe ? 20 : 23));
            return;
        }
        // scale and phase are remapped before the FruitInstance hand-off, so the callback receives
        // the adjusted values.
        scale = FruitModelScale(scale); phase = FruitModelYaw(phase);
        if (FruitInstance != null)
        {
            FruitInstance(item, pos, scale, ripe, grounded, distant, phase);
            return;
        }
        // Recording where _entScratch and _boxes ended lets the turn step below touch only the
        // geometry this call appended.
        int vertexStart = _entScratch.Count, boxStart = _boxes?.Count ?? 0; var tile = (Tile)(ripe ? 20 : 23);
        // S scales a local offset or radius by the fruit's scale, so the case shapes are written
        // at unit size.
        Vector3 S(float x, float y, float z) => new(x * scale, y * scale, z * scale);
        // Ids 21, 22 and 23 have their own shapes, and every other id takes the default. Ripeness
        // picks tile 20 (ripe) or 23 (unripe), and distant drops stems, leaves and seeds.
        switch (item)
        {
            case 21:
                FruitEllipsoid(pos, S(0.49f, 0.38f, 0.42f), (Tile)23, distant, melonStripes: true);
                if (!distant) FruitBranch(pos + S(-0.47f, 0.04f, 0f), pos + S(-0.57f, 0.13f, 0.07f), 0.045f * scale, (Tile)13);
                break;
            case 22:
                FruitEllipsoid(pos, S(0.23f, 0.23f, 0.23f), ripe ? (Tile)128 : (Tile)23, distant);
                if (!distant) FruitBox(pos + S(0f, 0.23f, 0f), S(0.07f, 0.06f, 0.07f), (Tile)13);
                break;
            case 23:
                FruitEllipsoid(pos + S(0f, 0.055f, 0f), S(0.15f, 0.14f, 0.15f), tile, distant);
                FruitEllipsoid(pos + S(0f, -0.065f, 0f), S(0.1f, 0.1f, 0.1f), tile, distant);
                if (!distant)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * MathF.PI * 0.5f;
                        FruitBox(pos + S(MathF.Cos(a) * 0.055f, 0.19f, MathF.Sin(a) * 0.055f), S(0.12f, 0.026f, 0.1f), (Tile)13);
                    }
                    // Ripe fruit of id 23 gets eight small boxes spaced 45° around a 0.143 radius,
                    // with even ones at height 0.08 and odd ones at -0.015.
                    if (ripe) for (int i = 0; i < 8; i++)
                        {
                            float a = i * MathF.PI * 2 / 8;
                            FruitBox(pos + S(MathF.Cos(a) * 0.143f, i % 2 == 0 ? 0.08f : -0.015f, MathF.Sin(a) * 0.143f), S(0.02f, 0.035f, 0.02f), (Tile)22);
                        }
                }
                break;
            default:
                FruitEllipsoid(pos + S(-0.055f, 0f, 0f), S(0.17f, 0.23f, 0.2f), tile, distant);
                FruitEllipsoid(pos + S(0.065f, 0f, 0f), S(0.17f, 0.23f, 0.2f), tile, distant);
                if (!distant)
                {
                    FruitBranch(pos + S(0f, 0.2f, 0f), pos + S(0.025f, 0.34f, 0.015f), 0.034f * scale, (Tile)11);
                    FruitBox(pos + S(0.09f, 0.3f, 0.025f), S(0.14f, 0.035f, 0.07f), (Tile)13);
                }
                break;
        }
        // Turns the appended geometry about the vertical axis through pos: x' = x·cos − z·sin and
        // z' = x·sin + z·cos, relative to pos.
        if (phase != 0f)
        {
            float cos = MathF.Cos(phase), sin = MathF.Sin(phase);
            // With uniformScale, the height above pos.Y is also multiplied by scale. Otherwise Y
            // is left as is.
            Vector3 Turn(Vector3 point, bool uniformScale) => new(
                pos.X + (point.X - pos.X) * cos - (point.Z - pos.Z) * sin,
                uniformScale ? pos.Y + (point.Y - pos.Y) * scale : point.Y,
                pos.Z + (point.X - pos.X) * sin + (point.Z - pos.Z) * cos);
            for (int i = vertexStart; i < _entScratch.Count; i++)
            {
                var v = _entScratch[i]; v.Pos = Turn(v.Pos, false); _entScratch[i] = v;
            }
            // Each box record is BoxComponents floats long. Its first four xyz triples are turned,
            // and only the first three also get their height scaled.
            if (_boxes != null) for (int i = boxStart; i < _boxes.Count; i += BoxComponents)
                    for (int c = 0; c < 4; c++)
                    {
                        int o = i + c * 3; var p = Turn(new Vector3(_boxes[o], _boxes[o + 1], _boxes[o + 2]), c < 3);
                        _boxes[o] = p.X; _boxes[o + 1] = p.Y; _boxes[o + 2] = p.Z;
                    }
        }
    }
    /// <summary>
    /// Item ids 20 and 22 get a tall tree. Every other id gets a low plant on a flat slab.
    /// </summary>
    public void EmitFruitSite3D(FruitSiteView site, bool distant)
    {
        if (BrickEdition)
        {
            EmitBrickScene(BrickSceneKind.Tree, site.Position, 0f, 0f, 0f, (Tile)20);
            return;
        }
        var center = site.Position; int item = site.ItemId;
        // The tree has a 3.5-high trunk and four limbs from height 1.5 out to radius 0.85, set 0.4
        // rad off the axes, each capped with foliage, plus a crown at 4.15.
        if (item is 20 or 22)
        {
            FruitBranch(center, center + new Vector3(0, 3.5f, 0), 0.32f, (Tile)11);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * MathF.PI / 2 + 0.4f;
                var end = center + new Vector3(MathF.Cos(angle) * 0.85f, 3.35f, MathF.Sin(angle) * 0.85f);
                FruitBranch(center + new Vector3(0, 1.5f, 0), end, 0.14f, (Tile)11);
                FruitEllipsoid(end + new Vector3(0, 0.45f, 0), new(0.7f, 0.48f, 0.7f), (Tile)13, distant);
            }
            FruitEllipsoid(center + new Vector3(0, 4.15f, 0), new(0.75f, 0.57f, 0.75f), (Tile)13, distant);
            if (!distant)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Near trees add thin stalks from the crown down to 0.28 above each of the
                    // four points given by FruitLogistics.HangingOffset for this block, and four
                    // root flares at the base.
                    var a = center + FruitLogistics.HangingOffset(site.Block, i);
                    FruitBranch(center + new Vector3(0, 3.3f, 0), a + new Vector3(0, 0.28f, 0), 0.045f, (Tile)11);
                }
                for (int i = 0; i < 4; i++)
                {
                    float a = i * MathF.PI / 2;
                    FruitBranch(center + new Vector3(0, 0.14f, 0), center + new Vector3(MathF.Cos(a) * 0.4f, 0.035f, MathF.Sin(a) * 0.4f), 0.11f, (Tile)11);
                }
            }
            return;
        }
        // Low layout: a 1.18-square slab 0.09 thick, with four runners reaching out to radius
        // 0.49, each ending in a flat leaf.
        FruitBox(center + new Vector3(0, 0.045f, 0), new(1.18f, 0.09f, 1.18f), (Tile)2);
        for (int i = 0; i < 4; i++)
        {
            float a = i * MathF.PI / 2 + 0.3f;
            var end = center + new Vector3(MathF.Cos(a) * 0.49f, 0.12f, MathF.Sin(a) * 0.49f);
            FruitBranch(center + new Vector3(0, 0.09f, 0), end, 0.055f, (Tile)13);
            FruitEllipsoid(end + new Vector3(0, 0.07f, 0), new(0.18f, 0.055f, 0.18f), (Tile)13, distant);
        }
    }
    /// <summary>
    /// Builds the bakery from boxes centred relative to its position. Running and Blocked change
    /// the tile colours, and Progress drives the progress bar and the smoke.
    /// </summary>
    public void EmitFruitBakery3D(FruitBakeryView bakery, bool distant)
    {
        if (BrickEdition)
        {
            EmitBrickScene(BrickSceneKind.Factory, bakery.Position, 0f, 0f, 0f, (Tile)20);
            return;
        }
        var origin = bakery.Position;
        // Box takes a centre offset and a full size, both in world axes.
        void Box(float x, float y, float z, float sx, float sy, float sz, Tile tile)
            => FruitBox(origin + new Vector3(x, y, z), new Vector3(sx, sy, sz), tile);
        Box(0, 0.9f, 0, 1.5f, 1.8f, 1, (Tile)15); Box(0, 0.04f, 0.16f, 1.7f, 0.08f, 1.55f, (Tile)3); Box(0, 0.49f, 0.51f, 0.66f, 0.7f, 0.055f, (Tile)106); Box(0, 0.36f, 0.55f, 0.45f, 0.26f, 0.055f, bakery.Running ? (Tile)21 : (Tile)3); Box(0, 0.85f, 0.55f, 0.64f, 0.055f, 0.1f, (Tile)114);
        // The roof is four stacked slabs, each 0.3 narrower than the one below: widths 1.8, 1.5,
        // 1.2 and 0.9.
        for (int i = 0; i < 4; i++) Box(0, 1.85f + i * 0.11f, 0, 1.8f - i * 0.3f, 0.12f, 1.25f, (Tile)109);
        Box(-0.49f, 1.97f, -0.22f, 0.29f, 0.81f, 0.29f, (Tile)15); Box(-0.49f, 2.4f, -0.22f, 0.43f, 0.1f, 0.43f, (Tile)3);
        Box(0.68f, 1.02f, 0.88f, 0.17f, 2.04f, 0.17f, (Tile)11); Box(-0.68f, 1.02f, 0.88f, 0.17f, 2.04f, 0.17f, (Tile)11);
        Box(0, 2.1f, 0.74f, 1.65f, 0.11f, 0.7f, (Tile)19); Box(0, 0.94f, 1, 1.15f, 0.12f, 1.05f, (Tile)12);
        for (int i = 0; i < 5; i++) Box(-0.66f + i * 0.33f, 2.08f, 1.08f, 0.17f, 0.18f, 0.08f, (Tile)20);
        Box(0, 1.58f, 0.61f, 1.05f, 0.29f, 0.05f, (Tile)19);
        if (!distant)
        {
            // Each string holds 15 characters read as 5 rows of 3 columns. Every '1' becomes a
            // small cube on the sign, with successive strings placed 0.18 apart.
            string[] glyphs = ["111010010010010", "010101111101101", "010101111101101", "110101110101101", "111010010010010"];
            for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) for (int p = 0; p < 3; p++)
                        if (glyphs[y][x * 3 + p] == '1') FruitBox(origin + new Vector3(-0.435f + y * 0.18f + p * 0.043f, 1.675f - x * 0.043f, 0.642f), new(0.038f, 0.038f, 0.018f), (Tile)20);
            // Blocked takes precedence over Running when picking the status lamp tile.
            Box(0.52f, 0.65f, 0.54f, 0.13f, 0.13f, 0.055f, bakery.Blocked ? (Tile)21 : bakery.Running ? (Tile)23 : (Tile)20);
            // NaN or infinite progress counts as 0, and other values are clamped to 0..1.
            float progress = float.IsFinite(bakery.Progress) ? Math.Clamp(bakery.Progress, 0f, 1f) : 0f;
            Box(0.52f, 0.34f, 0.56f, 0.13f, 0.36f, 0.03f, (Tile)106);
            // The fill's centre and height both grow with progress, so its bottom stays at 0.18.
            // At progress 0.5 it is 0.17 tall and centred at 0.265.
            if (progress > 0.001f) Box(0.52f, 0.18f + progress * 0.17f, 0.58f, 0.075f, progress * 0.34f, 0.02f, (Tile)22);
            // At most four stored fruits are shown, cycling through ids 20–23 in their low-detail
            // form. A zero or negative StoredFruit shows none.
            for (int i = 0; i < Math.Min(4, bakery.StoredFruit); i++) EmitFruit3D(20 + i % 4, origin + new Vector3(-0.43f + i * 0.27f, 0.17f, 0.9f), 0.55f, true, false, true);
            if (bakery.Running) for (int i = 0; i < 3; i++)
                {
                    // The three puffs are a third of a cycle apart and run four cycles per full
                    // progress. At progress 0.1 they sit at p = 0.4, 0.733 and 0.067, rising up to
                    // 0.65 and widening as p grows.
                    float p = (progress * 4f + i / 3f) % 1f;
                    FruitEllipsoid(origin + new Vector3(-0.49f + MathF.Sin(p * 5) * 0.1f, 2.52f + p * 0.65f, -0.22f), new Vector3(0.085f + p * 0.08f, 0.085f + p * 0.08f, 0.085f + p * 0.08f), (Tile)19, true);
                }
        }
    }
    /// <summary>
    /// Draws the cargo chest on the train cart in cart-local coordinates, then fills it with up to
    /// 12 fruits from the cargo.
    /// </summary>
    public void EmitTrainFruitChest(Simulation sim)
    {
        float yaw = sim.TrainCartYaw, cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
        // World turns a cart-local point by the cart's yaw and moves it to the cart position, so
        // every box follows the cart's heading.
        Vector3 World(float x, float y, float z) => sim.TrainCartPos + new Vector3(z * sin + x * cos, y, z * cos - x * sin);
        // Fills the bottom corners (0–3) and then the top corners (4–7) of a box through World, so
        // the box is yawed with the cart.
        void Box(float x, float y, float z, float width, float height, float depth, Tile tile)
        {
            float hx = width * 0.5f, hy = height * 0.5f, hz = depth * 0.5f;
            _corner[0] = World(x - hx, y - hy, z - hz); _corner[1] = World(x - hx, y - hy, z + hz);
            _corner[2] = World(x + hx, y - hy, z + hz); _corner[3] = World(x + hx, y - hy, z - hz);
            _corner[4] = World(x - hx, y + hy, z - hz); _corner[5] = World(x - hx, y + hy, z + hz);
            _corner[6] = World(x + hx, y + hy, z + hz); _corner[7] = World(x + hx, y + hy, z - hz);
            EmitBoxFromCorners(_entScratch, tile);
        }
        Box(0, 0.04f, -0.95f, 0.12f, 0.12f, 0.55f, (Tile)3);
        Box(0, 0.09f, -1.52f, 0.88f, 0.14f, 1.12f, (Tile)20);
        for (int side = -1; side <= 1; side += 2) { Box(side * 0.4f, -0.1f, -1.84f, 0.14f, 0.19f, 0.2f, (Tile)3); Box(side * 0.4f, -0.1f, -1.2f, 0.14f, 0.19f, 0.2f, (Tile)3); Box(side * 0.35f, 0.35f, -1.52f, 0.08f, 0.44f, 0.86f, (Tile)12); }
        Box(0, 0.16f, -1.52f, 0.72f, 0.08f, 0.86f, (Tile)12); Box(0, 0.35f, -1.95f, 0.72f, 0.44f, 0.07f, (Tile)12); Box(0, 0.35f, -1.09f, 0.72f, 0.44f, 0.07f, (Tile)12);
        for (int side = -1; side <= 1; side += 2) { Box(side * 0.23f, 0.35f, -1.993f, 0.07f, 0.45f, 0.025f, (Tile)114); Box(side * 0.23f, 0.35f, -1.0469999f, 0.07f, 0.45f, 0.025f, (Tile)114); }
        Box(0f, 0.43f, -1.03f, 0.14f, 0.12f, 0.06f, (Tile)27);
        int count = 0, displayed = 0;
        foreach (var pair in sim.TrainFruitCargo)
        {
            // Each cargo amount adds at most 4096 to the total, and negative amounts add nothing.
            count += Math.Clamp(pair.Value, 0, 4096);
            // Up to 6 fruits per kind and 12 in total are shown. Once 12 are placed, later kinds
            // still count toward the total but draw nothing.
            for (int i = 0; i < Math.Min(pair.Value, 6) && displayed < 12; i++, displayed++)
            {
                // Fruits fill a 3 × 3 grid per layer, with layers 0.21 apart. Slot 10, for
                // example, lands at x 0, z −1.75, y 0.57.
                float x = (displayed % 3 - 1) * 0.2f, z = -1.52f + (displayed / 3 % 3 - 1) * 0.23f, y = 0.36f + displayed / 9 * 0.21f;
                EmitFruit3D(pair.Key, World(x, y, z), 0.48f, true, false, false);
            }
        }
        // An empty chest gets a closed lid lying flat on top. Otherwise the lid stands open at the
        // back.
        if (count == 0) Box(0f, 0.6f, -1.52f, 0.78f, 0.09f, 0.94f, (Tile)12);
        else Box(0f, 0.71f, -1.99f, 0.78f, 0.35f, 0.075f, (Tile)12);
    }
    /// <summary>
    /// Returns true for ids outside the five named games that GardenVenuePlan does not treat as
    /// garden ids.
    /// </summary>
    public static bool IsLegacyGameVenue(string id) => id is not ("draughts" or "four-in-row"
        or "lane-runner" or "kart-time-trial" or "chess") && !GardenVenuePlan.IsGardenId(id);

    /// <summary>
    /// secondary depends on whether the atlas edition uses brick parts. Venues that need a partner
    /// use it for the ridges, the board and the partner pads.
    /// </summary>
    public void EmitGameVenue(GameVenue venue)
    {
        var secondary = (Tile)(WorldEditions.UsesBrickParts(_atlas.Edition) ? 172 : 21);
        var origin = venue.Position; var ridge = venue.PartnerNeeded ? secondary : (Tile)24;
        BoardBox(origin + new Vector3(0f, 0.016f, 0f), new(2.6f, 0.032f, 2.6f), (Tile)12);
        for (int side = -1; side <= 1; side += 2)
        {
            BoardBox(origin + new Vector3(side * 1.15f, 0.025f, 0f), new(0.1f, 0.05f, 2.5f), ridge);
            BoardBox(origin + new Vector3(side * 1.05f, 0.35f, 1.02f), new(0.35f, 0.7f, 0.35f), (Tile)12);
            BoardBox(origin + new Vector3(side * 1.05f, 0.8f, 1.02f), new(0.55f, 0.45f, 0.55f), (Tile)23);
        }
        var board = origin + new Vector3(0f, 1.25f, 0.75f);
        BoardBox(origin + new Vector3(0f, 0.54f, 0.9f), new(0.14f, 1.08f, 0.14f), (Tile)106);
        BoardBox(board, new(1.7f, 0.85f, 0.16f), ridge);
        // Emblems are placed 0.17 toward −Z from the board's centre so they sit on that face. Ids
        // not matched by the switch get no emblem.
        board.Z -= 0.17f;
        switch (venue.Id)
        {
            // Six squares form a 3 × 2 checker: (column + row) is even for tile 19 and odd for
            // tile 106.
            case "parcours" or "race": for (int i = 0; i < 6; i++) BoardBox(board + new Vector3((i % 3 - 1) * 0.3f, (i / 3 - 0.5f) * 0.3f, -0.02f), new(0.29f, 0.29f, 0.12f), (Tile)(((i % 3 + i / 3) % 2) == 0 ? 19 : 106)); break;
            case "top": for (int i = 0; i < 3; i++) BoardBox(board + new Vector3((i - 1) * 0.4f, -0.2f + i * 0.18f, 0f), new(0.35f, 0.18f + i * 0.18f, 0.3f), (Tile)(i == 2 ? 27 : 19)); break;
            case "coop" or "collect" or "firefly":
                for (int i = 0; i < 3; i++) BoardBox(board + new Vector3((i - 1) * 0.4f, (i % 2) * 0.2f - 0.1f, 0f), new(0.23f, 0.3f, 0.25f), (Tile)(i % 2 == 0 ? 28 : 29), 0.65f);
                break;
            case "king": BoardBox(board + new Vector3(0f, -0.17f, 0f), new(1.1f, 0.22f, 0.25f), (Tile)27); for (int p = -1; p <= 1; p++) BoardBox(board + new Vector3(p * 0.4f, 0.08f + (p == 0 ? 0.1f : 0f), 0f), new(0.18f, 0.4f, 0.25f), (Tile)27); break;
            case "sprint": ArcadeStar(board, 0f, 0.65f); break;
            case "leaf": BoardBox(board, new(0.55f, 0.55f, 0.18f), (Tile)23, 0.6f); break;
            case "balloon": for (int i = -1; i <= 1; i++) { BoardDisc(board + new Vector3(i * 0.42f, 0.1f, 0f), 0.17f, 0.18f, (Tile)(i == 0 ? 22 : 20)); BoardBox(board + new Vector3(i * 0.42f, -0.23f, 0f), new(0.025f, 0.38f, 0.025f), (Tile)19); } break;
            // Panel i carries i + 1 dots centred across its face.
            case "switches" or "hop" or "simon": for (int i = 0; i < 3; i++) { var point = board + new Vector3((i - 1) * 0.45f, 0f, 0f); BoardBox(point, new(0.38f, 0.52f, 0.18f), i == 0 ? secondary : i == 1 ? (Tile)23 : (Tile)24); for (int b = 0; b <= i; b++) BoardDisc(point + new Vector3((b - i * 0.5f) * 0.09f, 0f, -0.11f), 0.035f, 0.035f, (Tile)19); } break;
            case "build": for (int i = 0; i < 4; i++) { var p = board + new Vector3((i % 2 - 0.5f) * 0.6f, (i / 2 - 0.5f) * 0.32f, 0f); BoardBox(p, new(0.55f, 0.28f, 0.3f), (Tile)(i % 2 == 0 ? 20 : 22)); BoardDisc(p + Vector3.UnitY * 0.14f, 0.09f, 0.07f, (Tile)19, false); } break;
            case "hide" or "tag":
                for (int s = -1; s <= 1; s += 2)
                {
                    BoardDisc(board + new Vector3(s * 0.3f, 0.1f, -0.1f), 0.15f, 0.14f, (Tile)19);
                    BoardDisc(board + new Vector3(s * 0.3f, 0.1f, -0.25f), 0.065f, 0.03f, (Tile)106);
                }
                break;
            case "treasure": BoardBox(board, new(1f, 0.5f, 0.4f), (Tile)12); BoardBox(board + new Vector3(0f, 0.1f, -0.23f), new(0.16f, 0.35f, 0.06f), (Tile)27); break;
        }
        // Two pads in front of the venue mark the spots for both players.
        if (venue.PartnerNeeded)
            for (int side = -1; side <= 1; side += 2)
                BoardBox(origin + new Vector3(side * 0.22f, 0.045f, -0.75f), new(0.28f, 0.06f, 0.42f), secondary);
    }
    /// <summary>
    /// Venues are skipped if they are not legacy, if their mini-game is the active one, or if they
    /// lie beyond min(far, 65) from the eye. The squared distance is compared, so no square root is
    /// taken.
    /// </summary>
    public void EmitGameVenues(Simulation sim, Vector3 eye, float far)
    {
        float range = MathF.Min(far, 65f);
        foreach (var venue in sim.GetGameVenues())
            if (IsLegacyGameVenue(venue.Id) && sim.ActiveMiniGameId != venue.Id
                && Vector3.DistanceSquared(eye, venue.Position) < range * range) EmitGameVenue(venue);
    }
    /// <summary>
    /// Measures the distance from the eye to the venue's rectangle in the XZ plane, where the
    /// venue's Min/Max Y is world Z. The check is strict, so a venue exactly at range counts as
    /// far.
    /// </summary>
    public static bool GardenVenueNear(GardenVenue venue, Vector3 eye, float range)
    {
        // Inside the X span both terms are negative, so dx is 0. With Min.X 10, Max.X 20 and eye.X
        // 25, dx is 5.
        float dx = MathF.Max(0f, MathF.Max(venue.Min.X - eye.X, eye.X - venue.Max.X));
        float dz = MathF.Max(0f, MathF.Max(venue.Min.Y - eye.Z, eye.Z - venue.Max.Y));
        return dx * dx + dz * dz < range * range;
    }
    public static List<GardenPart> GardenStaticParts(GardenVenue venue, bool withIdlePieces = true)
    {
        var parts = new GardenPartList(venue);
        GardenScenery.Emit(venue, parts);
        // With idle pieces, round pieces created with argument 1 and marked Idle are added after
        // the scenery.
        if (withIdlePieces) { var round = GardenRounds.Create(venue, 1); round.Idle = true; round.Pieces(parts); }
        return parts.Parts;
    }
    /// <summary>
    /// Emits brick parts for every garden venue within min(far, 55). Static scenery is cached per
    /// venue, and the moving pieces are rebuilt on every call.
    /// </summary>
    public void EmitGardenGames(Simulation sim, Vector3 eye, float far)
    {
        if (!sim.HasGardenVenues) return; float range = MathF.Min(far, 55f);
        foreach (var venue in GardenVenuePlan.All)
        {
            // Leaving range drops the venue's cached scenery, which is rebuilt when it comes back
            // into range. Idle rounds stay cached.
            if (!GardenVenueNear(venue, eye, range)) { _gardenStatic.Remove(venue); continue; }
            bool active = sim.GardenRound?.Venue == venue;
            // The cached scenery is built without idle pieces, because pieces are emitted
            // separately below.
            if (!_gardenStatic.TryGetValue(venue, out var staticParts) || staticParts == null)
                _gardenStatic[venue] = staticParts = GardenStaticParts(venue, false);
            foreach (var p in staticParts)
                EmitBrickPart(new BrickScenePart(p.PartId, p.Colour, p.Pose));
            // A single reusable part list is kept and is only replaced when it belongs to a
            // different venue. It is cleared before each fill.
            if (_gardenDynamic[0]?.Venue != venue) _gardenDynamic[0] = new GardenPartList(venue);
            var dynamic = _gardenDynamic[0]; dynamic.Clear();
            // The venue of the running round draws the live round's pieces. The others draw their
            // cached idle round.
            if (active) sim.GardenRound!.Pieces(dynamic); else IdleRound(venue).Pieces(dynamic);
            foreach (var p in dynamic.Parts)
                EmitBrickPart(new BrickScenePart(p.PartId, p.Colour, p.Pose));
        }
    }
    /// <summary>
    /// Lazily creates an idle round for the venue, created with argument 1, and reuses it on later
    /// calls.
    /// </summary>
    private GardenRound IdleRound(GardenVenue venue)
    {
        if (!_gardenIdle.TryGetValue(venue, out var round))
        {
            round = GardenRounds.Create(venue, 1); round.Idle = true; _gardenIdle[venue] = round;
        }
        return round;
    }
}
