/*
 * Builds a walkability model of a town grid and searches it. BuildPass merges each cell's solid
 * spans into sorted intervals and derives the standing, crouching and swimming floors on them.
 * These are stored as flat arrays, with per-cell start and count pairs pointing into them. Move
 * uses Free, TopWithin and the floor lookups to decide whether a body can cross from one floor
 * into a neighbouring cell. Reach runs a breadth-first search of those crossings from outdoor
 * start floors, and FindRooms groups indoor floors into connected rooms. Describe and Blockers
 * turn box references into readable text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Numerics;
using System.Threading.Channels;
using System.Text.Json;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using SixLabors.ImageSharp;
using Vortice.Direct3D11;

namespace ValteTor.Game;

internal static partial class Program
{
    internal sealed partial class TownAccessAudit
    {
        /// Merged solid spans of each cell and the floors a body can stand,
        /// crouch or swim on there; door boxes are dropped when doors are open.
        Pass BuildPass(Grid g, bool doorsOpen)
        {
            int n = g.NX * g.NZ;
            // Each cell owns one contiguous range in the merged-span lists and one in the floor
            // lists. This holds because cells are handled in order and the lists are only ever
            // appended to.
            var p = new Pass { MStart = new int[n], MCount = new int[n], FStart = new int[n], FCount = new int[n] };
            var mLo = new List<float>();
            var mHi = new List<float>();
            var mOwn = new List<bool>();
            var mRef = new List<int>();
            var fy = new List<float>();
            var fClear = new List<float>();
            var fOwn = new List<bool>();
            var fSwim = new List<bool>();
            var fCrouch = new List<bool>();
            var fCell = new List<int>();
            var spans = new List<(float Lo, float Hi, int Ref)>();
            for (int cell = 0; cell < n; cell++)
            {
                spans.Clear();
                for (int i = g.Head[cell]; i >= 0; i = g.Next[i])
                {
                    (float lo, float hi, int r) = g.Spans[g.Span[i]];
                    // Item4 of a box is its door index, so with doors open every door box is left
                    // out. Negative references are part-world spans and are always kept.
                    if (doorsOpen && r >= 0 && _boxes[r].Item4 >= 0) continue;
                    spans.Add((lo, hi, r));
                }
                // Sorting by bottom lets the merge below compare each span only with the last
                // merged one.
                spans.Sort((a, b) => a.Lo.CompareTo(b.Lo));
                p.MStart[cell] = mLo.Count;
                foreach ((float lo, float hi, int r) in spans)
                {
                    bool own = r >= 0 && _boxes[r].Item3 == g.Building;
                    // The count check keeps merging inside this cell. A span whose bottom lies no
                    // more than BodyLow above the current top is joined to it, because the gap is
                    // too thin to matter.
                    if (mLo.Count > p.MStart[cell] && lo <= mHi[mHi.Count - 1] + BodyLow)
                    {
                        // The merged span keeps the reference of whichever span supplies its top.
                        // The own flag is true if any joined part belongs to the building.
                        if (hi > mHi[mHi.Count - 1]) { mHi[mHi.Count - 1] = hi; mRef[mRef.Count - 1] = r; }
                        mOwn[mOwn.Count - 1] |= own;
                        continue;
                    }
                    mLo.Add(lo); mHi.Add(hi); mOwn.Add(own); mRef.Add(r);
                }
                p.MCount[cell] = mLo.Count - p.MStart[cell];
                p.FStart[cell] = fy.Count;
                float water = g.Water[cell];
                // NaN water means the cell has no water. Otherwise a swimming body's feet sit 0.75
                // below the surface; for example, water at 2.0 puts the feet at 1.25.
                float swimFeet = water - 0.75f;
                for (int gi = p.MStart[cell]; gi < p.MStart[cell] + p.MCount[cell]; gi++)
                {
                    float top = mHi[gi];
                    if (top < g.YLow || top > g.YHigh) continue;
                    if (!float.IsNaN(water) && top < swimFeet) continue;
                    // Headroom runs up to the bottom of the next merged span, or is infinite for
                    // the topmost one.
                    float hi = gi + 1 < p.MStart[cell] + p.MCount[cell] ? mLo[gi + 1] : float.PositiveInfinity;
                    // A floor needs at least crouch clearance to count. Clearance below full body
                    // height marks it as crouch-only.
                    if (hi - top < CrouchHigh - BodyLow) continue;
                    fy.Add(top);
                    fClear.Add(hi - top);
                    // The ceiling-ownership flag comes from the span above this floor, so the
                    // topmost floor never has an own ceiling.
                    fOwn.Add(gi + 1 < p.MStart[cell] + p.MCount[cell] && mOwn[gi + 1]);
                    fSwim.Add(false);
                    fCrouch.Add(hi - top < BodyHigh - BodyLow);
                    fCell.Add(cell);
                }
                // A swim floor is added only when no standing floor lies within 0.3 of the swim
                // height. With feet at 1.25, a floor at 1.4 suppresses it.
                if (!float.IsNaN(water) && !fy.Skip(p.FStart[cell])
                    .Any(y => MathF.Abs(y - swimFeet) < 0.3f))
                {
                    bool free = true;
                    float ceiling = float.PositiveInfinity;
                    bool ownCeiling = false;
                    for (int gi = p.MStart[cell]; gi < p.MStart[cell] + p.MCount[cell]; gi++)
                    {
                        // The whole body band above the swim height must be clear of solid spans.
                        // The nearest span starting above the head sets the ceiling and its
                        // ownership.
                        if (mLo[gi] < swimFeet + BodyHigh && mHi[gi] > swimFeet + BodyLow) { free = false; break; }
                        if (mLo[gi] >= swimFeet + BodyHigh && mLo[gi] - swimFeet < ceiling)
                        {
                            ceiling = mLo[gi] - swimFeet;
                            ownCeiling = mOwn[gi];
                        }
                    }
                    if (free)
                    {
                        fy.Add(swimFeet);
                        fClear.Add(ceiling);
                        fOwn.Add(ownCeiling);
                        fSwim.Add(true);
                        fCrouch.Add(false);
                        fCell.Add(cell);
                    }
                }
                p.FCount[cell] = fy.Count - p.FStart[cell];
            }
            // The lists become the pass arrays; floor indices from here on are the states used by
            // Move, Reach and FindRooms.
            p.MLo = mLo.ToArray(); p.MHi = mHi.ToArray(); p.MOwn = mOwn.ToArray(); p.MRef = mRef.ToArray();
            p.FY = fy.ToArray(); p.FCeiling = fClear.ToArray(); p.FOwnCeiling = fOwn.ToArray();
            p.FSwim = fSwim.ToArray(); p.FCrouch = fCrouch.ToArray(); p.FCell = fCell.ToArray();
            return p;
        }

        /// True when nothing blocks a body standing at `y` in `cell`.
        static bool Free(Pass p, int cell, float y, float high = BodyHigh)
        {
            // A span blocks only if it overlaps the band from y + BodyLow to y + high. Spans that
            // merely touch the band do not block.
            for (int gi = p.MStart[cell]; gi < p.MStart[cell] + p.MCount[cell]; gi++)
                if (p.MLo[gi] < y + high && p.MHi[gi] > y + BodyLow) return false;
            return true;
        }

        /// The highest floor in `cell` at or below `y`.
        static int FloorAtOrBelow(Pass p, int cell, float y)
        {
            int best = -1;
            for (int i = p.FStart[cell]; i < p.FStart[cell] + p.FCount[cell]; i++)
                if (p.FY[i] <= y + BodyLow && (best < 0 || p.FY[i] > p.FY[best])) best = i;
            return best;
        }

        /// Top of the highest box in `cell` whose top lies above `low` and at
        /// most at `high`; NaN when there is none.
        static float TopWithin(Pass p, int cell, float low, float high)
        {
            float best = float.NaN;
            for (int gi = p.MStart[cell]; gi < p.MStart[cell] + p.MCount[cell]; gi++)
                if (p.MHi[gi] > low && p.MHi[gi] <= high && !(p.MHi[gi] <= best)) best = p.MHi[gi];
            return best;
        }

        static int FloorAt(Pass p, int cell, float y)
        {
            // Returns the first floor within BodyLow of y, or -1.
            for (int i = p.FStart[cell]; i < p.FStart[cell] + p.FCount[cell]; i++)
                if (MathF.Abs(p.FY[i] - y) < BodyLow) return i;
            return -1;
        }

        /// <summary>One crossing: the feet leave `state` at its own floor and
        /// arrive in `next` on the floor there — at the same height or lower,
        /// or on top of a step within reach.</summary>
        static int Move(Pass p, int state, int next)
        {
            float y = p.FY[state];
            int from = p.FCell[state];
            bool inCrouch = p.FCrouch[state];
            float high = inCrouch ? CrouchHigh : BodyHigh;
            // Checks run in order: a level or downward move, then a step up within StepUp, then
            // stooping under a low obstacle. The step needs headroom at its height in both cells.
            // FloorAt can still return -1 if the step top was never recorded as a floor.
            if (Free(p, next, y, high)) return FloorAtOrBelow(p, next, y);
            float top = TopWithin(p, next, y + BodyLow, y + StepUp);
            if (!float.IsNaN(top))
            {
                if (Free(p, from, top, high) && Free(p, next, top, high)) return FloorAt(p, next, top);
                // A body that cannot stand up straight on the step it
                // climbs stoops instead.
                if (!inCrouch && Free(p, from, top, CrouchHigh) && Free(p, next, top, CrouchHigh)) return FloorAt(p, next, top);
            }
            // A standing body that is not swimming may stoop under something at its own height.
            if (!inCrouch && !p.FSwim[state] && Free(p, next, y, CrouchHigh)) return FloorAtOrBelow(p, next, y);
            return -1;
        }

        static IEnumerable<int> Neighbours(Grid g, int cell)
        {
            // Cells are numbered i + j * NX; this yields the four side neighbours and skips any
            // outside the grid.
            int i = cell % g.NX, j = cell / g.NX;
            if (i > 0) yield return cell - 1;
            if (i < g.NX - 1) yield return cell + 1;
            if (j > 0) yield return cell - g.NX;
            if (j < g.NZ - 1) yield return cell + g.NX;
        }

        /// States a walk can begin at: standing floors under open sky in the
        /// surrounding ring, near the ground level or the terrain.
        bool IsStart(Grid g, Pass p, int s)
        {
            int cell = p.FCell[s];
            // A start must be in the ring, have no span anywhere above it, and allow full height.
            if (!g.Ring[cell] || !float.IsPositiveInfinity(p.FCeiling[s]) || p.FCrouch[s]) return false;
            // Accepts floors up to 2.5 above ground level or 1.5 above the cell's terrain.
            return p.FY[s] <= g.Ground + 2.5f || p.FY[s] - g.Terrain[cell] <= 1.5f;
        }

        void Reach(Grid g, Pass p)
        {
            // Reached is 0 when unvisited, -1 for a start, and otherwise the predecessor state
            // plus one, so a path can be traced back. Because the search is breadth-first, that
            // path uses the fewest crossings.
            p.Reached = new int[p.FY.Length];
            var queue = new Queue<int>();
            for (int s = 0; s < p.FY.Length; s++)
                if (IsStart(g, p, s)) { p.Reached[s] = -1; queue.Enqueue(s); }
            while (queue.Count > 0)
            {
                int state = queue.Dequeue();
                foreach (int n in Neighbours(g, p.FCell[state]))
                {
                    int next = Move(p, state, n);
                    if (next >= 0 && p.Reached[next] == 0) { p.Reached[next] = state + 1; queue.Enqueue(next); }
                }
            }
        }

        /// Maximal sets of indoor states: own ceiling within reach, not
        /// swimming, and full height. Adjacent cells share a room when their
        /// floors agree to within a step.
        static (int[] Room, List<(int States, float Floor, int State)> Rooms) FindRooms(Grid g, Pass p)
        {
            // Indoor floors lie under the building's own ceiling within CeilingReach, allow full
            // height, and are not swim floors.
            bool Indoor(int s) => p.FOwnCeiling[s] && p.FCeiling[s] <= CeilingReach && !p.FSwim[s] && !p.FCrouch[s];
            var room = new int[p.FY.Length];
            Array.Fill(room, -1);
            var rooms = new List<(int States, float Floor, int State)>();
            // Despite its name this is a stack, so the flood fill runs depth-first; the grouping
            // is the same either way.
            var queue = new Stack<int>();
            for (int s = 0; s < p.FY.Length; s++)
            {
                if (room[s] >= 0 || !Indoor(s)) continue;
                int r = rooms.Count, count = 0;
                float solid = p.FY[s];
                room[s] = r; queue.Push(s);
                while (queue.Count > 0)
                {
                    int st = queue.Pop();
                    count++;
                    // A room records its size, its lowest floor height and the state that seeded
                    // it.
                    solid = MathF.Min(solid, p.FY[st]);
                    foreach (int cell in Neighbours(g, p.FCell[st]))
                        for (int i = p.FStart[cell]; i < p.FStart[cell] + p.FCount[cell]; i++)
                            if (room[i] < 0 && Indoor(i) && MathF.Abs(p.FY[i] - p.FY[st]) <= 0.55f)
                            { room[i] = r; queue.Push(i); }
                }
                rooms.Add((count, solid, s));
            }
            return (room, rooms);
        }

        string Describe(Grid g, int reference, float relativeTo)
        {
            if (reference < 0)
                return "part-world " + g.PartNames[~reference];
            (Vector3 minimum, Vector3 maximum, int model, int door, int part) = _boxes[reference];
            var buildings = BrickRealTownPlan.Buildings;
            string piece = "";
            if (part >= 0)
            {
                try
                {
                    // The pack is fetched lazily. On any exception it is reset to null and the
                    // piece name stays empty, so the next call tries again.
                    _pack ??= RealTownPack.Shared;
                    if (_pack is not null && _pack.Models.TryGetValue(buildings[model].Model, out RealTownPack.Model md)
                        && part < md.Instances.Length)
                        piece = " " + _pack.Parts[md.Instances[part].Part].Name + "#" + part;
                }
                catch { _pack = null; }
            }
            // Heights are printed relative to relativeTo with one decimal. A box spanning 12.3 to
            // 15.0 with relativeTo 10 reads "2.3..5.0 m".
            return (model == g.Building ? "own" : buildings[model].Model) + piece + (door >= 0 ? " (door " + door + ")" : "")
                + $" {minimum.Y - relativeTo:0.0}..{maximum.Y - relativeTo:0.0} m";
        }

        string Blockers(Grid g, int cell, float y)
        {
            var names = new List<string>();
            // Raw grid spans are used, not merged ones, and the loop stops once three distinct
            // names are gathered.
            for (int i = g.Head[cell]; i >= 0 && names.Count < 3; i = g.Next[i])
            {
                if (g.Lo(i) >= y + BodyHigh || g.Hi(i) <= y + BodyLow) continue;
                // Doors are not where a body stops.
                if (g.Ref(i) >= 0 && _boxes[g.Ref(i)].Item4 >= 0) continue;
                // Heights are reported relative to the grid's ground level.
                string text = Describe(g, g.Ref(i), g.Ground);
                if (!names.Contains(text)) names.Add(text);
            }
            return names.Count == 0 ? "nothing" : string.Join(" | ", names);
        }
    }
}
