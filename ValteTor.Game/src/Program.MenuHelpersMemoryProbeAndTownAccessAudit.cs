/*
 * Supplies helpers for the kit UI, menu screenshot and report checks, a headless memory probe and
 * a town-access audit. HandleKitLayoutClick turns a normalised click into layout pixels and runs
 * the first button hit, while the Draw helpers paint text and rounded boxes through a shared paint
 * scope. The Record helpers append OK or FAIL lines to a report in their scope and count failures
 * there. HeadlessMemoryProbe keeps one memory sample per whole second and compares a warm-up
 * window with the tail. TownAccessAudit flattens every building's collision boxes once, then
 * BuildGrid rasterises nearby boxes and terrain into a quarter-stud grid for each building
 * audited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ValteTor;
using ValteTor.Core;
using ValteTor.Render;
using ValteTor.Ui;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// X starts at int.MinValue while Y, Z and Page start at zero.
    /// </summary>
    private sealed class CircuitDevicePanelState
    {
        public bool Catalog;
        public int Page;
        public int X = int.MinValue;
        public int Y;
        public int Z;
    }

    /// <summary>
    /// Returns false when there is no layout, the rectangle has no width, or the click lies outside
    /// it. Otherwise the click counts as handled even if no button is under it. Only the first
    /// button containing the point runs.
    /// </summary>
    private static bool HandleKitLayoutClick(UiLayoutResult layout, (float L, float T, float R, float B) rect, List<UiButton> buttons, ref KitClickScope scope)
    {
        if (layout is null || rect.R <= rect.L || scope.ndcX < rect.L || scope.ndcX > rect.R ||
            scope.ndcY < rect.T || scope.ndcY > rect.B) return false;
        // The rectangle is mapped linearly onto the layout canvas. For example, with L=-0.5, R=0.5
        // and a width of 1000, ndcX=0 gives canvasX=500. Y is measured down from B, so ndcY=B
        // lands on canvas row 0.
        var canvasX = (int)((scope.ndcX - rect.L) / (rect.R - rect.L) * layout.Width);
        var canvasY = (int)((rect.B - scope.ndcY) / (rect.B - rect.T) * layout.Height);
        foreach (var box in layout.Buttons)
        {
            if (!box.Rect.Contains(canvasX, canvasY)) continue;
            KitRun(scope.sim, scope.st, box);
            return true;
        }
        // A click inside the rectangle that hits no button is still consumed.
        return true;
    }

    /// <summary>
    /// Text passes through SafeUiText before drawing, and the brush is disposed after each call.
    /// </summary>
    private static void DrawKitText(string value, Font font, Color colour, UiRect rect, StringFormat format, ref KitPaintScope scope)
    {
        using var brush = new SolidBrush(colour);
        scope.g.DrawString(SafeUiText(value), font, brush, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), format);
    }

    /// <summary>
    /// A filled box uses the accent colour at alpha 40 with a 2-pixel border. Otherwise it uses the
    /// tile colour with a 1-pixel border. A disabled box halves the fill alpha, so a filled
    /// disabled box drops from 40 to 20.
    /// </summary>
    private static void DrawKitBox(UiBox box, Color border, bool filled, ref KitPaintScope scope)
    {
        var fill = filled ? KitWithAlpha(scope.accent, 40) : scope.tile;
        if (!box.Enabled) fill = KitWithAlpha(fill, fill.A / 2);
        FillRoundedRect(scope.g, fill, box.Rect.X, box.Rect.Y, box.Rect.Width, box.Rect.Height, scope.radius);
        DrawRoundedRect(scope.g, border, filled ? 2 : 1, box.Rect.X, box.Rect.Y, box.Rect.Width, box.Rect.Height, scope.radius);
    }

    /// <summary>
    /// Writes "label=OK" or "label=FAIL" and counts failures only, not total checks.
    /// </summary>
    private static void RecordMenuCheck(bool success, string label, ref MenuShotScope scope)
    {
        scope.report.AppendLine(label + "=" + (success ? "OK" : "FAIL"));
        if (!success) scope.failures++;
    }

    /// <summary>
    /// True only when every info button lies inside the 1000x760 menu canvas, has a click handler,
    /// and overlaps no other button. Each pair is compared once. An empty button list passes.
    /// </summary>
    internal static bool InfoButtonsFit()
    {
        var ok = _infoButtons.All(b => b.Rect.X >= 0 && b.Rect.Y >= 0 && b.Rect.Right <= 1000 &&
            b.Rect.Bottom <= 760 && b.OnClick != null);
        for (var i = 0; i < _infoButtons.Count; i++)
            for (var j = i + 1; j < _infoButtons.Count; j++)
                ok &= !_infoButtons[i].Rect.IntersectsWith(_infoButtons[j].Rect);
        return ok;
    }

    /// <summary>
    /// The PNG is written first and then read back, so the 1000x760 file must exist before scaling.
    /// Each preview size gets a solid background with the shot drawn into the bounds that
    /// MenuScreenBounds gives for the active menu.
    /// </summary>
    private static void SaveMenuShot(string name, byte[] rgba, ref MenuShotScope scope)
    {
        SaveRgbaAsPng(rgba, 1000, 760, Path.Combine(scope.directory, name + ".png"));
        using var source = Image.FromFile(Path.Combine(scope.directory, name + ".png"));
        foreach (var (width, height) in new[] { (1280, 720), (960, 540) })
        {
            using var visual = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(visual);
            graphics.Clear(Color.FromArgb(65, 112, 140));
            var scaledBounds = MenuScreenBounds(UiRouter.Active(scope.sim), 1000, 760, width, height);
            graphics.DrawImage(source, scaledBounds);
            visual.Save(Path.Combine(scope.directory, $"{name}-{width}x{height}.png"), ImageFormat.Png);
        }
    }

    /// <summary>
    /// The click handler moves the page by delta within the card count of the adventure book and
    /// marks the book dirty so it is rebuilt.
    /// </summary>
    private static void AdventurePageButton(int x, string label, int delta, ref AdventurePagerScope scope)
    {
        DrawButton(scope.g, x, 610, 192, 48, label, false, (s, _) =>
        {
            var state = AdventurePanels.GetOrCreateValue(s);
            state.Page = UiPagination.Move(state.Page, delta, AdventureBook.Build(s).Count, AdventureCardsPerPage);
            s.AdventureBookDirty = true;
        }, 18f);
        // Treats the last entry of _infoButtons as the button just drawn, so nothing may be
        // appended between DrawButton and this line.
        _infoButtons[^1].PageDelta = delta;
    }

    /// <summary>
    /// The prefix test is ordinal, so it is case-sensitive. Two further set ids are matched
    /// exactly.
    /// </summary>
    internal static bool IsFriendsSet(BrickWorldSet set)
    {
        return set.Id.StartsWith("friends", StringComparison.Ordinal) ||
               set.Id is "set42687" or "set42689";
    }

    /// <summary>
    /// Cards fill a two-column grid, and each call advances cardIndex. For example, with index 3,
    /// width 300 and height 80, x = 32 + 1*312 = 344 and y = 146 + 1*92 = 238.
    /// </summary>
    private static void ActionCard(string name, string detail, Action<Simulation, Settings> action,
        [Optional, DefaultParameterValue(false)] bool selected, [Optional, DefaultParameterValue(false)] bool preferred, ref ActionCardGrid scope)
    {
        var x = 32 + scope.cardIndex % 2 * (scope.cardWidth + 12);
        var y = 146 + scope.cardIndex / 2 * (scope.cardHeight + 12);
        scope.cardIndex++;
        PauseActionCard(scope.g, x, y, scope.cardWidth, scope.cardHeight, name, detail, action, selected, preferred);
    }

    /// <summary>
    /// Maps a point in the selected element's own pixel space to viewport pixels. Adding 1 shifts
    /// the normalised range to 0..2 before halving. Vertically, 1-B is the distance from the top
    /// edge. For example, with L=-1, R=0, selectedW=500, viewportW=1000 and x=250, ndcX is 0.5 and
    /// the result is pixel 250.
    /// </summary>
    private static (int X, int Y) SelectedToScreen(float x, float y, ref UiAuditHud scope)
    {
        var ndcX = 1f + scope.selectedRect.L + x / scope.selectedW * (scope.selectedRect.R - scope.selectedRect.L);
        var ndcY = 1f - scope.selectedRect.B + y / scope.selectedH * (scope.selectedRect.B - scope.selectedRect.T);
        return ((int)MathF.Round(ndcX * scope.viewportW / 2f), (int)MathF.Round(ndcY * scope.viewportH / 2f));
    }

    /// <summary>
    /// Counts every check, not only failures, and writes "name: OK" or "name: FAIL".
    /// </summary>
    private static void RecordCheck(bool ok, string name, ref CheckResults scope)
    {
        scope.checks++;
        if (!ok) scope.failures++;
        scope.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }

    /// <summary>
    /// Summing the four edges rejects any NaN or infinite edge in one test. Rectangles with zero or
    /// negative width or height are also rejected.
    /// </summary>
    internal static bool RectInsideViewport((float Left, float Top, float Right, float Bottom) r) =>
        float.IsFinite(r.Left + r.Top + r.Right + r.Bottom) && r.Left >= -1f && r.Top >= -1f &&
        r.Right <= 1f && r.Bottom <= 1f && r.Right > r.Left && r.Bottom > r.Top;

    /// <summary>
    /// Same counting as RecordCheck, but with a fixed prefix and each line echoed to the console.
    /// </summary>
    private static void RecordBackupCheck(string name, bool ok, ref BackupCheckResults scope)
    {
        scope.checks++;
        if (!ok) scope.failures++;
        var line = "worldBackupsUi " + name + ": " + (ok ? "OK" : "FAIL");
        scope.report.AppendLine(line);
        Console.WriteLine(line);
    }

    internal static string VisualCheckValue(string key, string fallback = "MISSING")
    {
        return ReportValueOr(VisualCheckReportPath, key, fallback);
    }

    /// <summary>
    /// The value found in the in-memory widget lines, or the fallback, becomes the fallback passed
    /// to ReportValueOr for the widget-status report file.
    /// </summary>
    private static string WidgetStatusValue(string key, [Optional, DefaultParameterValue("unknown")] string fallback, ref AccessibilityReportLines scope)
    {
        var value = ReportValueFromLines(scope.widgetLines, key, fallback);
        return ReportValueOr(AccessibilityWidgetStatusReportPath, key, value);
    }

    /// <summary>
    /// Same two-stage lookup as WidgetStatusValue, using the action lines and the action-target
    /// report.
    /// </summary>
    private static string ActionTargetValue(string key, [Optional, DefaultParameterValue("unknown")] string fallback, ref AccessibilityReportLines scope)
    {
        var value = ReportValueFromLines(scope.actionLines, key, fallback);
        return ReportValueOr(ActionTargetReportPath, key, value);
    }

    /// <summary>
    /// Pos is nullable while Target is not.
    /// </summary>
    private sealed class DemoPoppetje
    {
        public string Name;
        public float SpawnAngle;
        public float Radius;
        public Vector3? Pos;
        public Vector3 Target;
        public float WaypointTimer;
        public float Yaw;
        public byte Color;
        public byte Hat;
        public byte Skin;
        public byte Hair;
        public byte Eyes;
        public byte Accessory;
        public byte Cape;
        public int EmoteIndex;
        public float EmoteTimer;
        public bool IsMoving;
    }

    /// <summary>
    /// Memory is sampled from the process working set and GC.GetTotalMemory without forcing a
    /// collection.
    /// </summary>
    private sealed class HeadlessMemoryProbe
    {
        private readonly List<(double Second, long Working, long Managed)> samples = new();
        /// <summary>
        /// Starts at -1, so the first Sample call records even in second 0, beside the
        /// constructor's own zero sample.
        /// </summary>
        private long lastSecond = -1;

        public long StartWorking { get; } = Environment.WorkingSet;
        public long PeakWorking { get; private set; }

        public HeadlessMemoryProbe()
        {
            PeakWorking = StartWorking;
            // This initial sample keeps the list non-empty, so Average's fallback to samples[^1]
            // always has an element.
            samples.Add((0, StartWorking, GC.GetTotalMemory(false)));
        }

        public void Sample(double elapsedSeconds)
        {
            // Elapsed time is truncated to whole seconds. Calls at 3.2 s and 3.9 s both map to 3,
            // so only the first is kept.
            var second = (long)elapsedSeconds;
            if (second == lastSecond) return;
            lastSecond = second;

            var working = Environment.WorkingSet;
            var managed = GC.GetTotalMemory(false);
            PeakWorking = Math.Max(PeakWorking, working);
            samples.Add((elapsedSeconds, working, managed));
        }

        /// <summary>
        /// Windows scale with the run length. For 60 s, warm covers 15–19.8 s and tail covers 48 s
        /// onward. For 10 s, warm covers 5–7 s and tail covers 7 s onward. A run passes with a peak
        /// of at most 600 MiB, working-set growth of at most 128 MiB, and managed growth of at most
        /// 96 MiB.
        /// </summary>
        public bool Report(string role, double durationSeconds)
        {
            Sample(durationSeconds);
            var warmFrom = Math.Min(15, Math.Max(5, durationSeconds * 0.25));
            var warmTo = warmFrom + Math.Max(2, durationSeconds * 0.08);
            var tailFrom = Math.Max(warmTo, durationSeconds - Math.Max(5, durationSeconds * 0.20));
            var warm = Average(warmFrom, warmTo);
            var tail = Average(tailFrom, double.MaxValue);
            var workingGrowth = tail.Working - warm.Working;
            var managedGrowth = tail.Managed - warm.Managed;
            // Read fresh and printed only; it does not affect the verdict.
            var finalWorking = Environment.WorkingSet;
            var ok = PeakWorking <= 600L * 1024 * 1024 &&
                     workingGrowth <= 128L * 1024 * 1024 &&
                     managedGrowth <= 96L * 1024 * 1024;
            Console.WriteLine(
                $"[lan-{role}] memory-mb start={Mb(StartWorking)}, final={Mb(finalWorking)}, peak={Mb(PeakWorking)}, " +
                $"warm={Mb(warm.Working)}, tail={Mb(tail.Working)}, growth={Mb(workingGrowth)}, managed-growth={Mb(managedGrowth)}, " +
                $"samples={samples.Count}, memory-stable={ok}");
            return ok;
        }

        /// <summary>
        /// Both window ends are inclusive. An empty window returns the latest sample instead of
        /// zero, which would fake a large drop or rise.
        /// </summary>
        private (long Working, long Managed) Average(double from, double until)
        {
            long working = 0, managed = 0;
            var count = 0;
            foreach (var sample in samples)
            {
                if (sample.Second < from || sample.Second > until) continue;
                working += sample.Working;
                managed += sample.Managed;
                count++;
            }
            if (count == 0)
            {
                var last = samples[^1];
                return (last.Working, last.Managed);
            }
            return (working / count, managed / count);
        }

        /// <summary>
        /// Converts bytes to binary megabytes with one decimal. The invariant culture keeps '.' as
        /// the separator.
        /// </summary>
        private static string Mb(long bytes) => (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>One building from the town-access audit.</summary>
    internal sealed class TownAccessRow
    {
        public int Building, Rooms, RoomsReached, Doors, SmallDoors, DeadDoors, SetDoors, Entrances, EntrancesOk, DoorProblems, Straight, StraightOk;
        public float MainArea, MainFloor;
        public bool MainReached, MainViaDoor, WalkTried, Walked, Failed;
        public string Model = "", Verdict = "";
        public string Note = "";
        public readonly List<string> DoorNotes = new();
    }

    /// <summary>Proves that every enterable building contains one connected
    /// ground-level walking area and can pass through its own entrance.</summary>
    internal sealed partial class TownAccessAudit
    {
        // One column every quarter stud.
        private const float Cell = 0.25f;
        // A player's body.
        private const float Radius = 0.25f;
        private const float BodyLow = 0.001f;
        private const float BodyHigh = 2.20f;
        private const float CrouchHigh = 0.95f;
        private const float StepUp = 1.05f;
        private const float MinimumRoom = 4f;
        private const float CeilingReach = 12f;

        private readonly Simulation _sim;
        // Every building's collision boxes, grouped per building up front.
        private readonly List<(Vector3 Lo, Vector3 Hi, int Building, int Door, int Owner)> _boxes = new();
        /// <summary>
        /// Holds the box extent of each building. A building without boxes keeps inverted
        /// MaxValue/MinValue bounds and a count of 0.
        /// </summary>
        private readonly (Vector3 Lo, Vector3 Hi)[] _bounds;
        /// <summary>
        /// _first and _count mark each building's contiguous slice of _boxes.
        /// </summary>
        private readonly int[] _first, _count;
        /// <summary>
        /// Padding in studs around a building's bounds when the grid is built. Run resets it per
        /// building.
        /// </summary>
        private float Margin = 6f;
        private RealTownPack _pack;
        private bool _yawProbed;
        private float _yawSign = 1f;

        public string MapDirectory;
        public bool Walk = true;
        /// <summary>Remember each terrain column's answer instead of asking the
        /// terrain source again; off, every cell asks again.</summary>
        internal bool CacheTerrainColumns = true;
        /// <summary>
        /// A no-op by default, so Run can log unconditionally.
        /// </summary>
        public Action<string> Log = _ => { };

        public List<Vector2> Probe;
        public List<(Vector2 At, float Yaw, float Rise)> Walks;
        public bool Trace;

        private Vector3 _traceOrigin;

        /// <summary>
        /// For each building in plan order, every model box is rotated by the building's quarter
        /// turns and moved to its world position. Each box is tagged with its door index and owner,
        /// or -1 for either.
        /// </summary>
        public TownAccessAudit(Simulation sim)
        {
            _sim = sim;
            var buildings = BrickRealTownPlan.Buildings;
            _bounds = new (Vector3, Vector3)[buildings.Length];
            _first = new int[buildings.Length];
            _count = new int[buildings.Length];
            for (var b = 0; b < buildings.Length; b++)
            {
                _first[b] = _boxes.Count;
                var lo = new Vector3(float.MaxValue);
                var hi = new Vector3(float.MinValue);
                if (World.RealTownModelBoxes != null && World.RealTownModelBoxes.TryGetValue(buildings[b].Model, out var boxes))
                {
                    var origin = BrickRealTownPlan.WorldPosition(buildings[b]);
                    var turns = buildings[b].QuarterTurns;
                    // Maps a model box index to its door. If a box appears under several doors,
                    // the later door wins.
                    var doorOf = new Dictionary<int, int>();
                    if (World.RealTownModelDoors != null && World.RealTownModelDoors.TryGetValue(buildings[b].Model, out var doors))
                    {
                        for (var d = 0; d < doors.Length; d++)
                            foreach (var box in doors[d].Boxes)
                                doorOf[box] = d;
                    }
                    // Owners are used only when there is one per box, which keeps owners[i] in
                    // range.
                    var owners = World.RealTownModelBoxOwners != null &&
                                 World.RealTownModelBoxOwners.TryGetValue(buildings[b].Model, out var found) &&
                                 found.Length == boxes.Length ? found : null;
                    for (var i = 0; i < boxes.Length; i++)
                    {
                        var p = BrickPartPlacement.Rotate(boxes[i].Item1, turns);
                        var q = BrickPartPlacement.Rotate(boxes[i].Item2, turns);
                        // Rotation can swap which corner is smaller, so min and max are taken
                        // again after rotating.
                        var min = Vector3.Min(p, q) + origin;
                        var max = Vector3.Max(p, q) + origin;
                        _boxes.Add((min, max, b, doorOf.TryGetValue(i, out var door) ? door : -1, owners != null ? owners[i] : -1));
                        lo = Vector3.Min(lo, min);
                        hi = Vector3.Max(hi, max);
                    }
                }
                _count[b] = _boxes.Count - _first[b];
                _bounds[b] = (lo, hi);
            }
        }

        /// <summary>
        /// Looks for a 3–5 digit group bounded by the start, the end or hyphens. "library-71006-1"
        /// matches through "-71006-", but "house-123456" does not.
        /// </summary>
        private static bool LegoSet(string model)
        {
            return Regex.IsMatch(model, "(^|-)\\d{3,5}(-|$)");
        }

        /// <summary>
        /// Matches one exact door by model, single instance and size, each within 0.002. Any other
        /// door, or any NaN size, returns null.
        /// </summary>
        internal static string FurnitureDoorReason(string model, World.RealTownDoor door)
        {
            if (model != "library-71006-1" || door.Instances.Length != 1 || door.Instances[0] != 2063) return null;
            var size = door.Max - door.Min;
            if (!(MathF.Abs(door.Min.Y - 2.2371883f) < 0.002f) || !(MathF.Abs(size.Y - 1.7767801f) < 0.002f) ||
                !(MathF.Abs(size.Z - 3.342f) < 0.002f) || !(MathF.Abs(size.X - 0.192f) < 0.002f)) return null;
            return "a lattice cupboard leaf turned sideways in the source storage rack; not a house entrance";
        }

        public List<TownAccessRow> Run(Func<int, bool> include)
        {
            var rows = new List<TownAccessRow>();
            var buildings = BrickRealTownPlan.Buildings;
            for (var b = 0; b < buildings.Length; b++)
            {
                if (!include(b)) continue;
                TownAccessRow row;
                try
                {
                    // A previous building's retry may have left Margin at 30, so it is reset
                    // first.
                    Margin = 6f;
                    row = Audit(b);
                    if (row.Verdict == "NO WAY IN")
                    {
                        // The retry widens the grid so a way in through neighbouring ground can be
                        // found. The wider result is kept only if it reached the main area.
                        Margin = 30f;
                        var wider = Audit(b);
                        if (wider.MainReached)
                        {
                            row = wider;
                            row.Note += "; the way in leads through a neighbouring building";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception becomes an ERROR row, so one building cannot stop the whole
                    // audit.
                    row = new TownAccessRow
                    {
                        Building = b, Model = buildings[b].Model, Verdict = "ERROR", Failed = true,
                        Note = ex.GetType().Name + ": " + ex.Message
                    };
                }
                rows.Add(row);
                Log($"[{b,3}] {row.Model,-26} {row.Verdict,-10} {row.Note}");
            }
            return rows;
        }

        /// <summary>
        /// Uses the current Margin. Next.Length reports the number of cell slots and Spans.Length
        /// the number of boxes.
        /// </summary>
        internal TerrainGridSnapshot CaptureTerrainGrid(int building)
        {
            var grid = BuildGrid(building);
            return new TerrainGridSnapshot(grid.X0, grid.Z0, grid.NX, grid.NZ, grid.Terrain, grid.Water,
                grid.TerrainSamples, grid.Next.Length, grid.Spans.Length);
        }

        private Grid BuildGrid(int building)
        {
            GridArea area = default;
            var buildings = BrickRealTownPlan.Buildings;
            var (lo, hi) = _bounds[building];
            area.g = new Grid { Building = building, Base = BrickRealTownPlan.WorldPosition(buildings[building]).Y };
            // The origin snaps down to a quarter-stud multiple. For example, lo.X = 10.1 with
            // margin 6 gives 4.1/0.25 = 16.4, floored to 16, so X0 = 4.0.
            area.g.X0 = MathF.Floor((lo.X - Margin) / Cell) * Cell;
            area.g.Z0 = MathF.Floor((lo.Z - Margin) / Cell) * Cell;
            area.g.NX = (int)MathF.Ceiling((hi.X + Margin - area.g.X0) / Cell);
            area.g.NZ = (int)MathF.Ceiling((hi.Z + Margin - area.g.Z0) / Cell);
            area.g.YLow = MathF.Min(area.g.Base, lo.Y) - 6f;
            area.g.YHigh = hi.Y + 3f;
            var cells = area.g.NX * area.g.NZ;
            area.g.Head = new int[cells];
            // -1 marks an empty per-cell list.
            Array.Fill(area.g.Head, -1);
            area.x1 = area.g.X0 + area.g.NX * Cell;
            area.z1 = area.g.Z0 + area.g.NZ * Cell;

            var boxes = new List<(Vector3 Lo, Vector3 Hi, int Ref)>();
            // Boxes from any building, this one included, are gathered when its bounds, widened by
            // the body radius, touch the grid. Ref stores the global box index, which is never
            // negative.
            for (var other = 0; other < buildings.Length; other++)
            {
                var (otherLo, otherHi) = _bounds[other];
                if (_count[other] == 0 || otherLo.X - Radius >= area.x1 || otherHi.X + Radius <= area.g.X0 ||
                    otherLo.Z - Radius >= area.z1 || otherHi.Z + Radius <= area.g.Z0) continue;
                for (var s = _first[other]; s < _first[other] + _count[other]; s++)
                    boxes.Add((_boxes[s].Lo, _boxes[s].Hi, s));
            }

            area.g.Terrain = new float[cells];
            Array.Fill(area.g.Terrain, float.NegativeInfinity);
            var parts = _sim.World.PartWorld?.QueryParts(new Vector3(area.g.X0, area.g.YLow - 2f, area.g.Z0),
                new Vector3(area.x1, area.g.YHigh, area.z1));
            if (parts != null)
            {
                foreach (var part in parts)
                {
                    if (!part.Collidable) continue;
                    var (partLo, partHi) = part.Bounds;
                    area.g.PartNames.Add(part.PartId);
                    // World parts get Refs of -1, -2 and so on, so part -k's name is
                    // PartNames[k-1] and a negative Ref always means a world part.
                    boxes.Add((partLo, partHi, -area.g.PartNames.Count));
                }
            }
            parts = null;

            // The first pass only counts cell slots so Span and Next can be sized once; both
            // passes must use the same CoveredCells call, or the second pass writes past the arrays.
            var slots = 0;
            foreach (var box in boxes)
            {
                // checked makes a slot count that overflows throw instead of wrapping to a wrong
                // array size.
                if (CoveredCells(box, out var fromX, out var toX, out var fromZ, out var toZ, ref area) && toX >= fromX && toZ >= fromZ)
                    slots = checked(slots + (toX - fromX + 1) * (toZ - fromZ + 1));
            }

            // Spans has one entry per box, including boxes that cover no cell, so slot indices
            // stay aligned with box indices.
            area.g.Spans = new (float, float, int)[boxes.Count];
            area.g.Span = new int[slots];
            area.g.Next = new int[slots];
            var slot = 0;
            for (var s = 0; s < boxes.Count; s++)
            {
                var box = boxes[s];
                area.g.Spans[s] = (box.Lo.Y, box.Hi.Y, box.Ref);
                if (!CoveredCells(box, out var fromX, out var toX, out var fromZ, out var toZ, ref area)) continue;
                for (var z = fromZ; z <= toZ; z++)
                {
                    for (var x = fromX; x <= toX; x++)
                    {
                        // Each cell's list is built push-front, so the most recently added box
                        // comes first.
                        var cell = z * area.g.NX + x;
                        area.g.Span[slot] = s;
                        area.g.Next[slot] = area.g.Head[cell];
                        area.g.Head[cell] = slot++;
                    }
                }
            }
            boxes = null;

            area.g.Water = new float[cells];
            Array.Fill(area.g.Water, float.NaN);
            area.g.Ring = new bool[cells];
            // The ring is four cells, one stud, wide along every grid edge.
            var ring = (int)MathF.Round(1f / Cell);
            var source = _sim.World.PartsTerrainSource;
            // Terrain is cached per whole-stud column, so the sixteen quarter cells in one stud
            // share a single query.
            var columns = source is not null && CacheTerrainColumns
                ? new Dictionary<(int, int), (float Ground, float Water)>()
                : null;
            for (var i = 0; i < cells; i++)
            {
                var cx = i % area.g.NX;
                var cz = i / area.g.NX;
                area.g.Ring[i] = cx < ring || cz < ring || cx >= area.g.NX - ring || cz >= area.g.NZ - ring;
                var centre = area.g.Centre(i, 0f);
                var bx = (int)MathF.Floor(centre.X);
                var bz = (int)MathF.Floor(centre.Z);
                if (source is not null)
                {
                    if (columns == null || !columns.TryGetValue((bx, bz), out var column))
                    {
                        area.g.TerrainSamples++;
                        var ground = source.GroundTop(bx, bz);
                        var water = float.NaN;
                        if (source.HasWater(bx, bz))
                        {
                            // Scans down from the grid top for a water block, and the level is the
                            // top of that block. If the terrain reports water but no block is
                            // found, a fixed level of 35 is used.
                            for (var y = (int)area.g.YHigh; y >= (int)area.g.YLow; y--)
                            {
                                if (_sim.World.Get(bx, y, bz) == BlockType.Water)
                                {
                                    water = y + 1;
                                    break;
                                }
                            }
                            if (float.IsNaN(water)) water = 35f;
                        }
                        column = (ground, water);
                        columns?.Add((bx, bz), column);
                    }
                    area.g.Terrain[i] = column.Ground;
                    area.g.Water[i] = column.Water;
                }
                else
                {
                    // Without a terrain source, a cell's terrain is the highest world-part top no
                    // more than 3 above Base. Cells without such a part stay at negative infinity.
                    for (var s = area.g.Head[i]; s >= 0; s = area.g.Next[s])
                    {
                        if (area.g.Ref(s) < 0 && area.g.Hi(s) <= area.g.Base + 3f)
                            area.g.Terrain[i] = MathF.Max(area.g.Terrain[i], area.g.Hi(s));
                    }
                }
            }

            var heights = new List<float>();
            for (var i = 0; i < cells; i++)
            {
                var centre = area.g.Centre(i, 0f);
                if (centre.X >= lo.X && centre.X <= hi.X && centre.Z >= lo.Z && centre.Z <= hi.Z &&
                    float.IsFinite(area.g.Terrain[i]))
                    heights.Add(area.g.Terrain[i]);
            }
            heights.Sort();
            // Ground is the upper median of finite heights inside the footprint, so [1,2,3,4]
            // gives 3. When the grid's middle cell has water, Base is a floor; with Base 5 that
            // yields 5. With no heights, Base is used.
            area.g.Ground = heights.Count > 0
                ? MathF.Max(heights[heights.Count / 2], float.IsNaN(area.g.Water[cells / 2]) ? float.MinValue : area.g.Base)
                : area.g.Base;
            return area.g;

            // The cells whose centres a box covers once it is widened by the body's radius,
            // clamped to the grid; false when the widened box misses the grid.
            static bool CoveredCells((Vector3 Lo, Vector3 Hi, int Ref) box, out int fromX, out int toX, out int fromZ, out int toZ, ref GridArea area)
            {
                // Cell i's centre is X0 + (i+0.5)*Cell. For example, with X0=0 and Lo.X=1.0,
                // (0.75/0.25) - 0.5 = 2.5 rounds up to cell 3, whose centre 0.875 lies inside
                // while cell 2's centre 0.625 does not.
                fromX = Math.Max(0, (int)MathF.Ceiling((box.Lo.X - Radius - area.g.X0) / Cell - 0.5f));
                toX = Math.Min(area.g.NX - 1, (int)MathF.Floor((box.Hi.X + Radius - area.g.X0) / Cell - 0.5f));
                fromZ = Math.Max(0, (int)MathF.Ceiling((box.Lo.Z - Radius - area.g.Z0) / Cell - 0.5f));
                toZ = Math.Min(area.g.NZ - 1, (int)MathF.Floor((box.Hi.Z + Radius - area.g.Z0) / Cell - 0.5f));
                // A box can touch the grid yet cover no centre, which leaves toX below fromX. The
                // counting pass checks for this, and the filling loops simply run zero times.
                return box.Lo.X - Radius < area.x1 && box.Hi.X + Radius > area.g.X0 &&
                    box.Lo.Z - Radius < area.z1 && box.Hi.Z + Radius > area.g.Z0;
            }
        }

        /// <summary>The grid being built and its far edges, shared with the box rasteriser.</summary>
        private struct GridArea
        {
            public Grid g;
            public float x1, z1;
        }
    }
}
