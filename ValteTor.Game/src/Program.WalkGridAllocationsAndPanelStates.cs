/*
 * Nested helpers of Program: an EventListener that totals runtime allocation samples by type, a
 * lazily evaluated walk grid with A* search and path shortening, and small state holders and
 * record structs for menus and panels. WalkGrid works in town-local coordinates: world positions
 * are BrickRealTownPlan.OriginX/OriginZ plus the local value. A caller snaps points to cells with
 * Nearest, searches with Path, shortens the result with Pull and turns cells into world positions
 * with Point. Walkable caches each cell's standing height, cost and blocked state the first time
 * the cell is touched, so the grid fills in only around the areas that are searched.
 */
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    internal sealed partial class TownAccessAudit
    {
    }

    /// <summary>
    /// Each property is set from the positional parameter of the same name, and the generated
    /// equality compares all three; Instances is an array, so it compares by reference, not by
    /// contents.
    /// </summary>
    private readonly record struct ImportedTrainSmokeFixedSource(string Model, int Building, int[] Instances) : IEquatable<Program.ImportedTrainSmokeFixedSource>
    {
        public string Model { get; init; } = Model;

        public int Building { get; init; } = Building;

        public int[] Instances { get; init; } = Instances;
    }

    private sealed class AllocationListener : EventListener
    {
        /// <summary>
        /// Sums reported allocation amounts per type name, and is also the lock that guards _big.
        /// </summary>
        private readonly Dictionary<string, long> _bytes = new Dictionary<string, long>();

        /// <summary>
        /// Individual samples whose ObjectSize is at least 524288 bytes (512 KiB), stored as type
        /// name and size.
        /// </summary>
        private readonly List<(string, long)> _big = new List<(string, long)>();

        /// <summary>
        /// Returns the n types with the largest totals and prints the large samples grouped by type
        /// and whole megabytes, then clears both collections, so each call covers only the events
        /// since the previous call.
        /// </summary>
        public List<(string Type, long Bytes)> Take(int n)
        {
            lock (_bytes)
            {
                List<(string, long)> list = _bytes.OrderByDescending((KeyValuePair<string, long> p) => p.Value).Take(n).Select((KeyValuePair<string, long> p) => (p.Key, p.Value))
                    .ToList();
                _bytes.Clear();
                // Size buckets use integer division by 1048576, so a 600 KB and a 900 KB sample of
                // the same type both fall in bucket 0 and print as one line with count 2.
                foreach (IGrouping<(string, long), (string, long)> item in from b in _big
                         group b by (b.Item1, b.Item2 / 1048576L) into g
                         orderby g.Key.Item2 descending
                         select g)
                {
                    Console.WriteLine($"    big {item.Key.Item2,4} MB x{item.Count(),-3} {item.Key.Item1}");
                }
                _big.Clear();
                return list;
            }
        }
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
            {
                // Subscribes to the runtime provider with keyword mask 1 at Verbose level;
                // OnEventWritten then discards everything except GCAllocationTick events.
                EnableEvents(source, EventLevel.Verbose, (EventKeywords)1L);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // A prefix match, so any event whose name begins with GCAllocationTick is accepted.
            if (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick", StringComparison.Ordinal) || e.PayloadNames == null)
            {
                return;
            }
            int num = e.PayloadNames.IndexOf("TypeName");
            // The 64-bit amount field is used when present, otherwise AllocationAmount; if either
            // the amount or TypeName is absent the event is ignored.
            int num2 = e.PayloadNames.IndexOf("AllocationAmount64");
            if (num2 < 0)
            {
                num2 = e.PayloadNames.IndexOf("AllocationAmount");
            }
            if (num < 0 || num2 < 0)
            {
                return;
            }
            // A null or non-string type name is counted under "?".
            string key = e.Payload[num] as string ?? "?";
            long value = Convert.ToInt64(e.Payload[num2]);
            lock (_bytes)
            {
                // GetValueOrDefault yields 0 for a type seen for the first time, so the first
                // sample starts the total.
                _bytes[key] = CollectionExtensions.GetValueOrDefault((IReadOnlyDictionary<string, long>)_bytes, key) + value;
                int num3 = e.PayloadNames.IndexOf("ObjectSize");
                if (num3 >= 0)
                {
                    long num4 = Convert.ToInt64(e.Payload[num3]);
                    if (num4 >= 524288)
                    {
                        _big.Add((key, num4));
                    }
                }
            }
        }

        public AllocationListener()
        {
        }
    }

    private sealed class StoryMissionMenuState
    {
        public bool Open;

        public int Page;

        public string Message;
    }

    /// <summary>
    /// Walkability grid of 0.5-unit square cells covering a rectangle in town-local coordinates,
    /// indexed row-major as row * _w + column.
    /// </summary>
    private sealed class WalkGrid
    {
        private const float Cell = 0.5f;

        private readonly World _world;

        private readonly BrickPartsTerrainSource _source;

        private readonly float _x0;

        private readonly float _z0;

        private readonly int _w;

        private readonly int _h;

        /// <summary>
        /// Per-cell cache: 0 not yet evaluated, 1 walkable, -1 blocked; written only by Walkable.
        /// </summary>
        private readonly sbyte[] _state;

        /// <summary>
        /// Standing height per cell, written by Walkable once a floor height has been found for the
        /// cell.
        /// </summary>
        private readonly float[] _feet;

        /// <summary>
        /// Cost multiplier per cell: 1 by default, 4 on a car lane, 0.75 on footpaths, paved ground
        /// or park paths.
        /// </summary>
        private readonly float[] _cost;

        public WalkGrid(World world, BrickPartsTerrainSource source, float minX, float minZ, float maxX, float maxZ)
        {
            _world = world;
            _source = source;
            _x0 = minX;
            _z0 = minZ;
            // Ceiling keeps a partial cell at the edge; a span from 0 to 10.2 gives 10.2 / 0.5 =
            // 20.4, so 21 columns.
            _w = (int)Math.Ceiling((maxX - minX) / Cell);
            _h = (int)Math.Ceiling((maxZ - minZ) / Cell);
            _state = new sbyte[_w * _h];
            _feet = new float[_w * _h];
            _cost = new float[_w * _h];
        }

        /// <summary>
        /// Cell centre: with _w = 21, cell 44 is column 2, so X = _x0 + 2.5 * 0.5 = _x0 + 1.25.
        /// </summary>
        public float X(int c) => _x0 + (c % _w + 0.5f) * Cell;

        public float Z(int c) => _z0 + (c / _w + 0.5f) * Cell;

        public Vector3 Point(int c)
        {
            // Called only so that _feet[c] is filled; the walkable result is ignored, so a blocked
            // cell still yields a point.
            Walkable(c);
            return new Vector3(BrickRealTownPlan.OriginX + X(c), _feet[c], BrickRealTownPlan.OriginZ + Z(c));
        }

        /// <summary>
        /// Computes a standing position for any local point by the same steps as Walkable's
        /// dry-ground branch, without caching, water handling or blocking checks; 41 is used as the
        /// base height when there is no terrain source.
        /// </summary>
        public Vector3 Ground(Vector2 local)
        {
            float num = BrickRealTownPlan.OriginX + local.X;
            float num2 = BrickRealTownPlan.OriginZ + local.Y;
            int num3 = (int)Math.Floor(num);
            int num4 = (int)Math.Floor(num2);
            float y = _source?.SurfaceBlock(num3, num4) + 1 ?? 41f;
            // Looks for support under a 0.4-unit square, from 0.9 above down to 0.6 below the top
            // of the surface block.
            float? num5 = _world.PartWorld?.SupportHeight(new Vector2(num - 0.2f, num2 - 0.2f), new Vector2(num + 0.2f, num2 + 0.2f), y + 0.9f, y - 0.6f);
            float num6 = num5.GetValueOrDefault(y);
            // A town-life floor within 0.3 below to 0.65 above the support height is used only if
            // it is higher.
            num5 = _world.TownLifeSetFloor(num, num2, num6 - 0.3f, num6 + 0.65f);
            if (num5.HasValue)
            {
                float valueOrDefault = num5.GetValueOrDefault();
                if (valueOrDefault > num6)
                {
                    num6 = valueOrDefault;
                }
            }
            return new Vector3(num, num6, num2);
        }

        /// <summary>
        /// Both axes are clamped, so a point outside the grid maps to the nearest border cell
        /// instead of failing.
        /// </summary>
        private int CellAt(Vector2 local) => Math.Clamp((int)Math.Floor((local.X - _x0) / Cell), 0, _w - 1) + Math.Clamp((int)Math.Floor((local.Y - _z0) / Cell), 0, _h - 1) * _w;

        public bool Stands(int c) => Walkable(c);

        private bool Walkable(int c)
        {
            if (_state[c] != 0)
            {
                return _state[c] > 0;
            }
            float num = X(c);
            float num2 = Z(c);
            float num3 = BrickRealTownPlan.OriginX + num;
            float num4 = BrickRealTownPlan.OriginZ + num2;
            int num5 = (int)Math.Floor(num3);
            int num6 = (int)Math.Floor(num4);
            // The cell is marked blocked before any check, so every early return leaves it cached
            // as blocked; only a fully passed cell becomes 1.
            _state[c] = -1;
            if (_source == null)
            {
                return false;
            }
            float y = _source.SurfaceBlock(num5, num6) + 1;
            float num7;
            // Water cells are walkable only where a town-life floor lies between 0.3 below and 8
            // above the surface, and that floor becomes the standing height.
            if (_source.HasWater(num5, num6))
            {
                float? num8 = _world.TownLifeSetFloor(num3, num4, y - 0.3f, y + 8f);
                if (!num8.HasValue)
                {
                    return false;
                }
                num7 = num8.GetValueOrDefault();
            }
            else
            {
                float? num9 = _world.PartWorld?.SupportHeight(new Vector2(num3 - 0.2f, num4 - 0.2f), new Vector2(num3 + 0.2f, num4 + 0.2f), y + 0.9f, y - 0.6f);
                num7 = num9.GetValueOrDefault(y);
                num9 = _world.TownLifeSetFloor(num3, num4, num7 - 0.3f, num7 + 0.65f);
                if (num9.HasValue)
                {
                    float valueOrDefault = num9.GetValueOrDefault();
                    if (valueOrDefault > num7)
                    {
                        num7 = valueOrDefault;
                    }
                }
            }
            _feet[c] = num7;
            // Requires a clear column of radius 0.32 at the standing height.
            if (!_world.TownLifeColumnClear(new Vector3(num3, num7, num4), 0.32f))
            {
                return false;
            }
            // Rejects the cell if a 0.44-wide box from 0.45 to 1.9 above the feet touches any
            // part.
            if (_world.PartWorld != null && _world.PartWorld.OverlapsAabb(new Vector3(num3 - 0.22f, num7 + 0.45f, num4 - 0.22f), new Vector3(num3 + 0.22f, num7 + 1.9f, num4 + 0.22f), 0L, true))
            {
                return false;
            }
            float num10 = 1f;
            if (World.OnTownCarLane(num, num2))
            {
                num10 = 4f;
            }
            else if (BrickRealTownPlan.FootpathAtWorld(num5, num6) > 0 || BrickRealTownPlan.PavedAtWorld(num5, num6) || BrickRealTownPlan.ParkPathAtWorld(num5, num6))
            {
                num10 = 0.75f;
            }
            _cost[c] = num10;
            _state[c] = 1;
            return true;
        }

        /// <summary>
        /// Returns the cell's cost, multiplied once by 1.6 if any in-bounds cell of the surrounding
        /// 3 × 3 block (the cell itself included) is blocked; a footpath cell next to a wall costs
        /// 0.75 * 1.6 = 1.2. Checking neighbours evaluates and caches them.
        /// </summary>
        private float CostOf(int c)
        {
            float num = _cost[c];
            int num2 = c % _w;
            int num3 = c / _w;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    int num4 = num2 + j;
                    int num5 = num3 + i;
                    if (num4 >= 0 && num5 >= 0 && num4 < _w && num5 < _h && !Walkable(num5 * _w + num4))
                    {
                        num *= 1.6f;
                        return num;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Returns the cell under the point if walkable; otherwise searches square rings of radius
        /// 1 to 10 and picks, within the first ring that holds a walkable cell, the one with the
        /// smallest squared offset. moved is true whenever the start cell was not walkable, even if
        /// nothing is found and the start cell is returned.
        /// </summary>
        public int Nearest(Vector2 local, out bool moved)
        {
            int c = CellAt(local);
            moved = false;
            if (Walkable(c))
            {
                return c;
            }
            int num = c % _w;
            int num2 = c / _w;
            int num3 = -1;
            float num4 = float.MaxValue;
            for (int i = 1; i <= 10 && num3 < 0; i++)
            {
                for (int j = -i; j <= i; j++)
                {
                    for (int k = -i; k <= i; k++)
                    {
                        // Keeps only cells on the ring's edge, so inner cells checked in earlier
                        // rings are not revisited.
                        if (Math.Max(Math.Abs(k), Math.Abs(j)) != i)
                        {
                            continue;
                        }
                        int num5 = num + k;
                        int num6 = num2 + j;
                        if (num5 >= 0 && num6 >= 0 && num5 < _w && num6 < _h)
                        {
                            int num7 = num6 * _w + num5;
                            if (Walkable(num7))
                            {
                                float num8 = k * k + j * j;
                                if (num8 < num4)
                                {
                                    num4 = num8;
                                    num3 = num7;
                                }
                            }
                        }
                    }
                }
            }
            moved = true;
            if (num3 < 0)
            {
                return c;
            }
            return num3;
        }

        public List<int> Path(int from, int to)
        {
            // Octile distance scaled by 0.75, the lowest cell cost; every step costs at least its
            // length times 0.75, so the estimate never exceeds the true remaining cost.
            float H(int z)
            {
                float num8 = Math.Abs(X(z) - X(to));
                float num9 = Math.Abs(Z(z) - Z(to));
                return 0.75f * (Math.Max(num8, num9) + 0.4142f * Math.Min(num8, num9));
            }
            if (from == to)
            {
                return new List<int> { from };
            }
            // dictionary holds the best known cost to each cell, dictionary2 the cell each one was
            // reached from.
            Dictionary<int, float> dictionary = new Dictionary<int, float> { [from] = 0f };
            Dictionary<int, int> dictionary2 = new Dictionary<int, int>();
            PriorityQueue<int, float> priorityQueue = new PriorityQueue<int, float>();
            priorityQueue.Enqueue(from, H(from));
            int num = 0;
            while (priorityQueue.TryDequeue(out var element, out var priority))
            {
                if (element == to)
                {
                    List<int> list = new List<int> { element };
                    // Follows parent links back to the start, which has no parent, then reverses,
                    // so the list runs from start to goal inclusive.
                    while (dictionary2.TryGetValue(element, out var value))
                    {
                        list.Add(value);
                        element = value;
                    }
                    list.Reverse();
                    return list;
                }
                float num2 = dictionary[element];
                // PriorityQueue cannot lower a priority, so improved cells are enqueued again;
                // outdated entries whose priority exceeds the current best by more than 0.001 are
                // skipped.
                if (priority > num2 + H(element) + 0.001f)
                {
                    continue;
                }
                // The search gives up with null after 600000 expansions.
                if (++num > 600000)
                {
                    return null;
                }
                int num3 = element % _w;
                int num4 = element / _w;
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        if (j == 0 && i == 0)
                        {
                            continue;
                        }
                        int num5 = num3 + j;
                        int num6 = num4 + i;
                        if (num5 >= 0 && num6 >= 0 && num5 < _w && num6 < _h)
                        {
                            int num7 = num6 * _w + num5;
                            // A diagonal move needs both orthogonal neighbours walkable, so paths
                            // never cut corners; any step whose height change exceeds 1.05 is not
                            // allowed.
                            if (Walkable(num7) && (j == 0 || i == 0 || (Walkable(num4 * _w + num5) && Walkable(num6 * _w + num3))) && !(Math.Abs(_feet[num7] - _feet[element]) > 1.05f))
                            {
                                // A diagonal step between cells of cost 1 and 0.75 with a small
                                // height change costs 1.4142 * 0.5 * 0.875 ≈ 0.619.
                                float num10 = (j != 0 && i != 0) ? 1.4142f : 1f;
                                // Step cost is length in cells times the cell size times the mean of
                                // the two cell costs, plus a flat 3 for steps higher than 0.65.
                                float num11 = num2 + (num10 * Cell * 0.5f * (CostOf(element) + CostOf(num7)) + ((!(Math.Abs(_feet[num7] - _feet[element]) > 0.65f)) ? 0 : 3));
                                if (!dictionary.TryGetValue(num7, out var value2) || value2 > num11)
                                {
                                    dictionary[num7] = num11;
                                    dictionary2[num7] = element;
                                    priorityQueue.Enqueue(num7, num11 + H(num7));
                                }
                            }
                        }
                    }
                }
            }
            // The queue ran dry without reaching the goal, so no path exists between the two
            // cells.
            return null;
        }

        /// <summary>
        /// Tests whether a straight walk from cell a to cell b is acceptable by sampling interior
        /// points every 0.2 units: each must be walkable, have a clear column of radius 0.3, lie
        /// within 0.18 of the height linearly interpolated between the ends, and avoid car lanes
        /// unless an end is on one. A distance of 1.2 gives 6 steps and checks i = 1 to 5.
        /// </summary>
        private bool Clear(int a, int b)
        {
            Vector2 vector = new Vector2(X(a), Z(a));
            Vector2 vector2 = new Vector2(X(b), Z(b));
            float num = Vector2.Distance(vector, vector2);
            int num2 = Math.Max(1, (int)Math.Ceiling(num / 0.2f));
            // True when either end is on a car lane (cost 4 or more), which lets the segment cross
            // lane cells.
            bool num3 = _cost[a] >= 4f || _cost[b] >= 4f;
            for (int i = 1; i < num2; i++)
            {
                float num4 = (float)i / num2;
                Vector2 local = Vector2.Lerp(vector, vector2, num4);
                int num5 = CellAt(local);
                if (!Walkable(num5))
                {
                    return false;
                }
                if (!_world.TownLifeColumnClear(new Vector3(BrickRealTownPlan.OriginX + local.X, _feet[num5], BrickRealTownPlan.OriginZ + local.Y), 0.3f))
                {
                    return false;
                }
                if (Math.Abs(_feet[num5] - (_feet[a] + (_feet[b] - _feet[a]) * num4)) > 0.18f)
                {
                    return false;
                }
                if (!num3 && _cost[num5] >= 4f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shortens a grid path: from each kept cell it scans ahead and keeps the furthest index
        /// with a clear straight line, continuing past failures until more than 12 indices separate
        /// the scan from the last success. The last cell is always added; the path must hold at
        /// least one cell.
        /// </summary>
        public List<int> Pull(List<int> path)
        {
            List<int> list = new List<int> { path[0] };
            int num2;
            for (int num = 0; num < path.Count - 1; num = num2)
            {
                num2 = num + 1;
                for (int j = num + 2; j < path.Count; j++)
                {
                    if (Clear(path[num], path[j]))
                    {
                        num2 = j;
                        continue;
                    }
                    if (j - num2 > 12)
                    {
                        break;
                    }
                }
                list.Add(path[num2]);
            }
            return list;
        }
    }

    private sealed class GameCatalogState
    {
        public string StartFailure;

        /// <summary>
        /// Both selections start at -1, outside any zero-based index.
        /// </summary>
        public int Selected = -1;

        public int FailureSelected = -1;
    }

    private sealed class BuildBookViewState
    {
        public bool Models;

        public int ModelPage;

        public int ColourPage;

        public string Query = "";

        public string ModelGroup = "Alles";
    }

    private sealed class FigureActionUiState
    {
        /// <summary>
        /// Starts at -1, like Encounters, outside any zero-based index.
        /// </summary>
        public int Selection = -1;
        public int Encounters = -1;
        public string Reason;
    }

    private sealed class HelpPanelState
    {
        public int ControlsSection;
        public int ActivitiesSection;
    }

    private sealed class LanPanelState
    {
        public int Tab;
        public int PlayersPage;
    }

    private sealed class MemoryPanelState
    {
        /// <summary>
        /// Starts at -1, outside any zero-based index.
        /// </summary>
        public int SelectedDiary = -1;

        public string SelectedPhoto;

        public int DiaryPage;

        public int DiaryTextPage;

        public string DiaryText;

        public int ChatReplyPage;

        public string ChatReply;

        public int ChatOptionsPage;
    }

    /// <summary>
    /// Positional record struct; each property is set from the parameter of the same name, and
    /// equality compares all three values.
    /// </summary>
    private readonly record struct SettingsReturnSection(int Page, int Section, int ActionsPage) : IEquatable<Program.SettingsReturnSection>
    {
        public int Page { get; init; } = Page;

        public int Section { get; init; } = Section;

        public int ActionsPage { get; init; } = ActionsPage;
    }

    private readonly record struct GamesReturnSelection(int Selected) : IEquatable<Program.GamesReturnSelection>
    {
        public int Selected { get; init; } = Selected;
    }

    private readonly partial record struct AlbumReturnSelection(bool Figures, int Treasure, int Figure, FigureSeries Series, int SeriesPage) : IEquatable<Program.AlbumReturnSelection>
    {
        /// <summary>
        /// Each property is set from the positional parameter of the same name, and equality
        /// compares all five values.
        /// </summary>
        public bool Figures { get; init; } = Figures;

        public int Treasure { get; init; } = Treasure;

        public int Figure { get; init; } = Figure;

        public FigureSeries Series { get; init; } = Series;

        public int SeriesPage { get; init; } = SeriesPage;
    }
}
