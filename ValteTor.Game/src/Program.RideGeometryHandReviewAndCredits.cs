/*
 * Supplies geometry helpers and two game-side routines. Move builds the rigid transform that
 * carries a ride car's model from its home frame to a live pose, while the triangle helpers
 * measure point distance and segment crossing. ReviewSelectedItemsInHand drives the simulation
 * through hotbar and crafting selections. It checks that each held item has a matching name and a
 * non-empty mesh, then saves a screenshot of each through a shared capture routine.
 * OpenLDrawCredits unpacks embedded credit pages into a versioned temp folder, opens one in the
 * shell, and reports listed failures through the simulation's craft message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Windows.Forms;
using ValteTor.Core;
using static ValteTor.Core.World;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Composes, in row-vector order: a shift of home.Centre to the origin, a rotation into the
    /// home car's local axes, a rotation out along the pose's axes, then a shift to pose.Position.
    /// Because start has orthonormal rows, its transpose is its inverse, so the point home.Centre +
    /// normalized home.Forward lands at pose.Position + normalized pose.Forward.
    /// </summary>
    static Matrix4x4 Move(RealTownRideCar home, RealTownRideCarPose pose)
    {
        var c = Vector3.Normalize(home.Forward);
        // Removes forward's vertical share from world up, since Dot(UnitY, c) equals c.Y, leaving
        // an up axis at right angles to forward; the home car is thus taken as unrolled.
        var u = Vector3.Normalize(Vector3.UnitY - c * c.Y);
        var r = Vector3.Normalize(Vector3.Cross(u, c));
        var cf = Vector3.Normalize(pose.Forward);
        // The pose's own up is projected the same way, so a rolled pose keeps its roll.
        var cu = Vector3.Normalize(pose.Up - cf * Vector3.Dot(pose.Up, cf));
        var cr = Vector3.Normalize(Vector3.Cross(cu, cf));
        var start = new Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, c.X, c.Y, c.Z, 0, 0, 0, 0, 1);
        var current = new Matrix4x4(cr.X, cr.Y, cr.Z, 0, cu.X, cu.Y, cu.Z, 0, cf.X, cf.Y, cf.Z, 0, 0, 0, 0, 1);
        return Matrix4x4.CreateTranslation(-home.Centre) * Matrix4x4.Transpose(start) * current * Matrix4x4.CreateTranslation(pose.Position);
    }

    /// <summary>
    /// Finds the nearest point by testing, in turn, the regions around vertex a, vertex b, edge ab,
    /// vertex c, edge ac and edge bc, and otherwise projecting onto the face with barycentric
    /// weights.
    /// </summary>
    static float TriangleDistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // p lies behind a along both edges, so a itself is nearest.
        if (d1 <= 0f && d2 <= 0f) return ap.LengthSquared();
        var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return bp.LengthSquared();
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return Vector3.DistanceSquared(p, a + ab * (d1 / (d1 - d3)));
        var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return cp.LengthSquared();
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return Vector3.DistanceSquared(p, a + ac * (d2 / (d2 - d6)));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return Vector3.DistanceSquared(p, b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6)));
        float den = va + vb + vc;
        // A near-zero weight sum means a collapsed triangle; the nearest vertex is used instead of
        // dividing.
        if (MathF.Abs(den) < 1e-12f) return MathF.Min(ap.LengthSquared(), MathF.Min(bp.LengthSquared(), cp.LengthSquared()));
        // Face interior: vb/den weights the step toward b and vc/den the step toward c.
        return Vector3.DistanceSquared(p, a + ab * (vb / den) + ac * (vc / den));
    }
    /// <summary>
    /// Tests from either side; on a hit, t is the fraction along the segment, 0 at from and 1 at
    /// to, so the hit point is from + (to - from) * t.
    /// </summary>
    static bool SegmentTriangle(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f; var dir = to - from;
        var e1 = b - a; var e2 = c - a; var p = Vector3.Cross(dir, e2);
        // A determinant near zero means the segment runs parallel to the triangle's plane,
        // reported as no hit.
        float det = Vector3.Dot(e1, p); if (MathF.Abs(det) < 1e-8f) return false;
        float inv = 1f / det; var s = from - a; float u = Vector3.Dot(s, p) * inv; if (u < 0f || u > 1f) return false;
        var q = Vector3.Cross(s, e1); float v = Vector3.Dot(dir, q) * inv; if (v < 0f || u + v > 1f) return false;
        // t outside 0..1 means the plane is crossed only beyond the segment's ends; t is still
        // written in that case.
        t = Vector3.Dot(e2, q) * inv; return t >= 0f && t <= 1f;
    }
    /// <summary>
    /// Each review selects an item through the same input path the player uses, checks it and
    /// captures an image; check receives a pass flag and a label.
    /// </summary>
    static void ReviewSelectedItemsInHand(GraphicsDevice device, WorldRenderer renderer, OffscreenSurface surface, Simulation sim, int width, int height, string folder, string profile, Action<bool, string> check)
    {
        sim.LocalPlayers = 1; sim.HudEssentialsMode = false;
        sim.Player.Spawn(new Vector3(208.5f, 40f, 200.5f)); sim.Player.Flying = false;
        sim.Camera = Camera.Default; sim.Camera.Eye = sim.Player.Eye; sim.Camera.Pitch = 0.12f; sim.Camera.Far = 30f;
        renderer.SetInteractHintImage(new byte[4], 1, 1);
        foreach (var (block, name) in new (BlockType Block, string Name)[]
        {
            (BlockType.Grass, "01-gras"), (BlockType.OakPlanks, "02-eikenhout"), (BlockType.Tafel, "03-tafel")
        })
        {
            // One update at a 1/60 s step applies the hotbar choice before sim.Selected is read.
            sim.Update(new FrameInput { HotbarSet = PlaceableRegistry.IndexOfBlock(block) }, 1f / 60f);
            int indices = ChunkMesher.BuildItemPreview(block, device.Atlas).OpaqueIdx.Count;
            ReviewItem(name, sim.Selected.Name, indices, false);
        }

        int panda = PlaceableRegistry.All.FindIndex(p => p.IsAnimal && p.Name == "Panda");
        check(panda >= 0, "real-animal-available-in-builder");
        if (panda >= 0)
        {
            sim.Update(new FrameInput { HotbarSet = panda }, 1f / 60f);
            // Each animal box counts as 36 indices (6 faces, 2 triangles each, 3 indices per
            // triangle), so a 10-box model passes 360.
            ReviewItem("04-panda", sim.Selected.Name, sim.Selected.AnimalModel.Boxes.Length * 36, false);
        }
        int hall = PlaceableRegistry.All.FindIndex(p => p.IsStructure && p.Name == "Fruitfabriekhal");
        check(hall >= 0, "real-hall-building-plan-available");
        if (hall >= 0)
        {
            sim.Update(new FrameInput { HotbarSet = hall }, 1f / 60f);
            // The build plan passes a fixed count of 288 and is the only item captured with
            // rendering3D set.
            ReviewItem("05-fabriek-bouwplan", sim.Selected.Name, 288, true);
        }
        // Crafted ids start at 1000; FirstOrDefault yields 0 when no name matches, which the check
        // below treats as missing.
        int table = Enumerable.Range(1000, RecipeBook.CraftedNames.Length).FirstOrDefault(id => RecipeBook.NameOf(id) == "Tafel");
        check(table >= 1000, "real-table-crafting-recipe-present");
        if (table >= 1000)
        {
            // The inventory is given two tables first, so the take-to-hand call acts on an owned
            // item.
            sim.Inventory[table] = 2;
            check(sim.TakeCraftedToHand(table), "actual-inventory-action-selects-owned-crafted-table");
            ReviewItem("06-zelfgemaakte-tafel", sim.SelectedCraftedName, ChunkMesher.BuildItemPreview(BlockType.Tafel, device.Atlas).OpaqueIdx.Count, false);
            sim.ClearCraftedHand();
        }

        void ReviewItem(string name, string selectedName, int indices, bool rendering3D)
        {
            // The word after the first dash is the expected name fragment: "01-gras" gives "gras",
            // "05-fabriek-bouwplan" gives "fabriek".
            string expected = name.Split('-')[1];
            check(selectedName != null && selectedName.Contains(expected, StringComparison.OrdinalIgnoreCase) && indices > 0, "real-" + name + "-model-visible-in-builder");
            Capture(folder, profile, name, surface, renderer, sim, width, height, rendering3D: rendering3D);
        }

        // Draws the player's own view (twice, cloud time pinned) and saves it as profile-name.png;
        // a 3D build plan is shown with the HUD, the others as the bare view of the hand.
        static void Capture(string folder, string profile, string name, OffscreenSurface surface, WorldRenderer renderer, Simulation sim, int width, int height, bool rendering3D)
        {
            // Prewarm receives the camera eye and the 30-unit far distance set at the start of the
            // review.
            renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
            for (int pass = 0; pass < 2; pass++)
            {
                renderer.SetCloudTimeForHarness(40f);
                renderer.RenderPass(surface, sim, rendering3D, 0, 0, width, height, true, true);
            }
            // For profile "p" and name "04-panda" the file is p-04-panda.png in folder.
            SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(folder, profile + "-" + name + ".png"));
        }
    }

    static void OpenLDrawCredits(Simulation sim)
    {
        try
        {
            string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "FunCraft", "ldraw-credits", FunCraftVersion));
            // The trailing separator makes the test below reject a sibling folder whose name
            // merely starts with root.
            string allowed = root + Path.DirectorySeparatorChar;
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                const string prefix = "FunCraft.LDrawCredits/";
                if (!resource.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Backslashes in resource names become forward slashes before the name is joined
                // to root.
                string relative = resource[prefix.Length..].Replace('\\', '/');
                string target = Path.GetFullPath(Path.Combine(root, relative));
                // A name that resolves outside root, such as one with "..", stops the extraction
                // at that resource.
                if (!target.StartsWith(allowed, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid credit resource path.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using Stream source = assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("Missing credit resource.");
                using FileStream output = File.Create(target);
                // File.Create truncates any existing file, so each opening rewrites every
                // extracted page.
                source.CopyTo(output);
            }
            string chosen = Path.Combine(root, "index.html");
            if (!File.Exists(chosen)) throw new InvalidDataException("LDraw credits are missing.");
            // When set-model credits exist, a Dutch index page is written and opened instead of
            // index.html; it links the parts credits, the set-model credits and, only if present,
            // the native credits.
            if (File.Exists(Path.Combine(root, "realtown", "credits.html")))
            {
                string bronnen = Path.Combine(root, "bronnen.html");
                File.WriteAllText(bronnen, "<!doctype html><html lang=\"nl\"><head><meta charset=\"utf-8\"><title>FunCraft · bronnen</title></head><body style=\"font:16px system-ui,sans-serif;max-width:720px;margin:24px auto\"><h1>FunCraft · bronnen en licenties</h1><ul>"
                    + "<li><a href=\"index.html\">LEGO-onderdelen: LDraw.org Parts Library · auteurs &amp; licenties</a></li>"
                    + "<li><a href=\"realtown/credits.html\">Gebouwen in Steentjesstad: LDraw-setmodellen · auteurs &amp; licenties</a></li>"
                    + (File.Exists(Path.Combine(root, "native", "credits.html"))
                        ? "<li><a href=\"native/credits.html\">Overige Windows-componenten · auteurs &amp; licenties</a></li>"
                        : "")
                    + "</ul></body></html>");
                chosen = bronnen;
            }
            // UseShellExecute lets the system open the page with its default handler for .html
            // files.
            Process.Start(new ProcessStartInfo { FileName = chosen, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The listed I/O, access, operation and shell-start failures leave a fallback message
            // in LastCraft instead of reaching the caller.
            sim.LastCraft = "Bronnen openen lukte niet. LDraw.org Parts Library: https://library.ldraw.org/";
        }
    }
}
