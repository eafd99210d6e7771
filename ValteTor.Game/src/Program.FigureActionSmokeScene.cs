using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Reflection;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// The scene of the figure-actions self-test: one figure on a flat stage, a camera framing it,
    /// the renderer and its surface, and what the album checks compare (the player's own counts,
    /// the album picture, where it is drawn and the frame that shows it).
    /// </summary>
    private sealed class FigureActionSmokeScene
    {
        public Simulation sim = null!;
        public WorldRenderer renderer = null!;
        public OffscreenSurface surface = null!;
        public (string, int, int, int) profile;
        public Vector3 stage;
        public MethodInfo advance = null!;
        public FieldInfo meshField = null!;
        public Entity buzz = null!;
        public int[] wingBoxes = Array.Empty<int>();
        public (byte[] image, Vector3[] vertices) frame;
        public FigureActionPose pose;
        public int[] ownCounts = Array.Empty<int>();
        public int albumWidth, albumHeight;
        public byte[] ownBook = Array.Empty<byte>();
        public byte[] nativeBook = Array.Empty<byte>();
        public RectangleF rect;

        /// <summary>A figure on the stage; its seed and network id follow from its index.</summary>
        public Entity CreateFigure(Model model, int index) =>
            new(stage, model, 20261012 + index * 997, false) { NetworkId = 200 + index, Moving = false };

        /// <summary>Advances the figure-action clock in steps of at most one second.</summary>
        public void Advance(float seconds)
        {
            while (seconds > 0.00001f)
            {
                float step = Math.Min(1f, seconds);
                advance.Invoke(sim, new object[] { step });
                seconds -= step;
            }
        }

        /// <summary>Lets every running action end and its cooldown pass, so a new request is accepted.</summary>
        public void ResetActions() =>
            Advance(sim.CaptureFigureActionStates().Select(action => action.Remaining).DefaultIfEmpty(0f).Max() + 1f);

        /// <summary>
        /// Every figure counts as found; the world and the local player get these encounter counts.
        /// Both restores are checks of the tally.
        /// </summary>
        public void SeedEncounters(int[] worldCounts, int[] localCounts, int localSlot, ref SmokeTally tally)
        {
            sim.RestoreFigureCollectionSave(FigureCatalog.AllMask.ToString(System.Globalization.CultureInfo.InvariantCulture));
            check(sim.RestoreFigureEncounterSave("1|" + worldCounts.Sum() + "|" + SaveCounts(worldCounts)), "fixture/world-encounter-counts", ref tally);
            check(sim.RestoreLocalFigureEncounterSave(SaveCounts(localCounts), localSlot), "fixture/p" + localSlot + "-encounter-counts", ref tally);
        }

        /// <summary>
        /// Puts the figure on the stage facing +Z and frames it from a front three-quarter view:
        /// further away for taller or wider models and for a flight, which needs room above. The
        /// player stands 3.5 in front of the stage.
        /// </summary>
        public void PlaceFigure(Entity figure, bool flight)
        {
            figure.Pos = stage; figure.Yaw = 0f; figure.Moving = false;
            var min = figure.Model.Boxes.Aggregate(new Vector3(float.MaxValue), (p, box) => Vector3.Min(p, box.Min)) * figure.Scale;
            var max = figure.Model.Boxes.Aggregate(new Vector3(float.MinValue), (p, box) => Vector3.Max(p, box.Max)) * figure.Scale;
            float distance = flight ? 9f : Math.Max(4f, Math.Max(max.Y * 2.1f, Math.Max((max.X - min.X) * 2.4f, (max.Z - min.Z) * 2.1f)));
            var focus = stage + Vector3.UnitY * (flight ? 2.8f : max.Y * 0.55f);
            var eye = focus + new Vector3(distance * 0.38f, distance * 0.26f, distance);
            var look = focus - eye;
            sim.Camera = Camera.Default;
            sim.Camera.Eye = eye;
            sim.Camera.Far = 64f;
            sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
            sim.Camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
            sim.Player.Spawn(stage + Vector3.UnitZ * 3.5f);
            renderer.Prewarm(sim.World, eye, sim.Camera.Far);
        }

        /// <summary>
        /// Renders the full frame twice with the cloud time pinned and returns the second frame
        /// with the world positions of the entity box vertices the renderer drew (36 per box).
        /// An open screen of a split game is drawn over the whole frame.
        /// </summary>
        public (byte[] image, Vector3[] vertices) Render(string? path, bool hud)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                renderer.SetCloudTimeForHarness(40f);
                renderer.RenderPass(surface, sim, hud, 0, 0, profile.Item2, profile.Item3, true, true, 0);
                if (hud && sim.LocalPlayers >= 2) renderer.RenderModalOverlay(surface, sim);
            }
            var image = surface.Capture();
            var vertices = ((List<Vertex>)meshField.GetValue(renderer)!)
                .Take(renderer.EntityBoxVertexCount)
                .Select(vertex => vertex.Pos)
                .ToArray();
            if (path != null) SaveRgbaAsPng(image, profile.Item2, profile.Item3, path);
            return (image, vertices);
        }

        /// <summary>The frame without any entity (the simulation's entities are cleared).</summary>
        public byte[] RenderEmpty()
        {
            sim.Entities.Clear();
            return Render(null, false).image;
        }

        /// <summary>The pixel rectangle around the projected vertices, with a margin of a 35th of the height (at least 15 px).</summary>
        public Rectangle ScreenBounds(Vector3[] vertices)
        {
            if (vertices.Length == 0) return Rectangle.Empty;
            var viewProjection = sim.Camera.View * sim.Camera.Proj((float)profile.Item2 / profile.Item3);
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            foreach (var point in vertices)
            {
                var clip = Vector4.Transform(new Vector4(point, 1f), viewProjection);
                float x = (1f + clip.X / clip.W) * profile.Item2 * 0.5f, y = (1f - clip.Y / clip.W) * profile.Item3 * 0.5f;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            int margin = Math.Max(15, profile.Item3 / 35);
            return Rectangle.FromLTRB((int)MathF.Floor(minX) - margin, (int)MathF.Floor(minY) - margin,
                (int)MathF.Ceiling(maxX) + margin, (int)MathF.Ceiling(maxY) + margin);
        }

        public bool IsOnScreen(Rectangle crop) =>
            crop.Width > 0 && crop.Height > 0 && crop.Left >= 0 && crop.Top >= 0 && crop.Right <= profile.Item2 && crop.Bottom <= profile.Item3;

        public bool IsWingBox(int box) => buzz.Model.Boxes[box].Joint is ModelJoint.LeftWing or ModelJoint.RightWing;

        /// <summary>Width across X of the drawn wing boxes, 0 when none were drawn.</summary>
        public float WingSpan(Vector3[] vertices)
        {
            var wings = wingBoxes.SelectMany(box => vertices.Skip(box * 36).Take(36)).ToArray();
            return wings.Length == 0 ? 0f : wings.Max(p => p.X) - wings.Min(p => p.X);
        }

        /// <summary>
        /// The drawn wing box follows the pose's hinge: every one of its 36 vertices lies (within
        /// 0.001) on a corner of the box as the current pose places it in the world.
        /// </summary>
        public bool IsWingBoxHinged(int box)
        {
            var modelBox = buzz.Model.Boxes[box];
            var corners = Enumerable.Range(0, 8).Select(corner => pose.WorldPoint(buzz, modelBox, FigureActionPose.Corner(modelBox, corner))).ToArray();
            var drawn = frame.vertices.Skip(box * 36).Take(36).ToArray();
            return drawn.Length == 36 && drawn.All(vertex => corners.Any(corner => Vector3.DistanceSquared(corner, vertex) < 1e-6f));
        }

        /// <summary>
        /// Bright album pixels (every channel 160 or more) of the area, sampled every second pixel,
        /// reach the frame where the album is drawn: at least 16 of them, 75% matched within 55 per
        /// channel in a 5x5 neighbourhood.
        /// </summary>
        public bool HasReadableGlyphs(Rectangle area)
        {
            int width = profile.Item2, height = profile.Item3, bright = 0, matched = 0;
            for (int y = area.Top; y < area.Bottom; y += 2)
                for (int x = area.Left; x < area.Right; x += 2)
                {
                    int p = (y * albumWidth + x) * 4;
                    if (Math.Min(ownBook[p], Math.Min(ownBook[p + 1], ownBook[p + 2])) < 160) continue;
                    bright++;
                    int screenX = (int)((rect.Left + 1f) * width / 2f + (x + 0.5f) * rect.Width * width / (2f * albumWidth));
                    int screenY = (int)((1f - rect.Bottom) * height / 2f + (y + 0.5f) * rect.Height * height / (2f * albumHeight));
                    bool found = false;
                    for (int dy = -2; dy <= 2 && !found; dy++)
                        for (int dx = -2; dx <= 2 && !found; dx++)
                        {
                            int sx = screenX + dx, sy = screenY + dy;
                            if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                            int q = (sy * width + sx) * 4;
                            found = Math.Abs(nativeBook[q] - ownBook[p]) <= 55 && Math.Abs(nativeBook[q + 1] - ownBook[p + 1]) <= 55 && Math.Abs(nativeBook[q + 2] - ownBook[p + 2]) <= 55;
                        }
                    if (found) matched++;
                }
            return bright > 15 && matched >= bright * 0.75f;
        }

        /// <summary>Player 1's card for the figure still says it has to be found.</summary>
        public bool IsFigureUnmarked(int figure) => FigureEncounterCardText(sim, figure) == "Nog zoeken";

        /// <summary>Player 1's card for the figure shows exactly the player's own encounter count.</summary>
        public bool ShowsOwnCount(int figure) => FigureEncounterCardText(sim, figure) == $"✓ Gevonden · {ownCounts[figure]}×";

        /// <summary>The count line of the card in this cell reached the frame.</summary>
        public bool ShowsEncounterCount(int cell) =>
            HasReadableGlyphs(new Rectangle(94 + cell % 4 * 239, 257 + cell / 4 * 80, 155, 27));
    }

    /// <summary>Encounter counts as a save stores them: comma separated, one per figure.</summary>
    private static string SaveCounts(IEnumerable<int> counts) => string.Join(",", counts);

    /// <summary>
    /// A contact sheet of captured frames: four tiles of 320x300 per row, each the capture's
    /// rectangle cropped from its PNG and fitted into 292x252 under its title. A flight timeline
    /// titles each tile with its phase, an action sheet with the figure and action name.
    /// </summary>
    private static void WriteCollectionSheet(IReadOnlyList<(int figure, int action, string title, string file, Rectangle rect)> tiles, string path, bool flightTimeline)
    {
        const int across = 4, tileW = 320, tileH = 300;
        int rows = Math.Max(1, (tiles.Count + across - 1) / across);
        using var sheet = new Bitmap(across * tileW, rows * tileH);
        using var graphics = Graphics.FromImage(sheet);
        using var brush = new SolidBrush(Color.White);
        using var font = new Font("Segoe UI", 13f, FontStyle.Bold);
        graphics.Clear(Color.FromArgb(22, 28, 44));
        for (int i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            int left = i % across * tileW, top = i / across * tileH;
            string title = flightTimeline
                ? $"{tile.action}% · {tile.title}"
                : $"{Models.WorldFigureNames[tile.figure]} · {tile.title}";
            graphics.DrawString(SafeUiText(title), font, brush, new RectangleF(left + 12, top + 4, tileW - 24, 26));
            if (!System.IO.File.Exists(tile.file)) continue;
            using var shot = Image.FromFile(tile.file);
            var crop = Rectangle.Intersect(tile.rect, new Rectangle(0, 0, shot.Width, shot.Height));
            if (crop.Width <= 0 || crop.Height <= 0) crop = new Rectangle(0, 0, shot.Width, shot.Height);
            float scale = Math.Min(292f / crop.Width, 252f / crop.Height);
            int w = Math.Max(1, (int)(crop.Width * scale)), h = Math.Max(1, (int)(crop.Height * scale));
            graphics.DrawImage(shot, new Rectangle(left + 14 + (292 - w) / 2, top + 36 + (252 - h) / 2, w, h), crop, GraphicsUnit.Pixel);
        }
        sheet.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
