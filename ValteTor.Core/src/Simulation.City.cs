/*
 * Generates and places city bridges and tunnels as brick parts. The emit helpers append placements
 * to a shared list, working in plate units along and across a line, and CityPartOn maps those to
 * world X/Z with the right rotation. CityPlaceBridge commits a ready plan: it clears greenery,
 * digs cuttings for tunnels, places the batch, undoes every step if placement fails, and records
 * one undoable action. Other members remove bridges, spawn a boat under a new bridge, answer
 * boat-collision and foot-occupancy queries, build a ghost for a ready-made bridge model, and fold
 * world revisions into one change stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // A portal frame of four layers, its opening rounded at the top.
    private static void CityEmitPortal(List<BrickPartPlacement> parts, bool alongX, int line, int along, int plate)
    {
        // Each layer moves one unit along, so the frame is four units thick. Across runs from -9
        // to 7 in steps of 2, which gives nine columns two units wide, centred on the line.
        for (var layer = 0; layer < 4; layer++)
        {
            for (var across = -9; across < 9; across += 2)
            {
                var centre = across + 1;
                var bottom = plate + 1;
                // Only the seven inner columns (centre -6 to 6) start above the opening, with
                // their bottom on a circular profile. Traced: centre 0, 2 and 4 round to 2 and
                // give plate+22, while centre 6 gives sqrt(1-0.73)*2≈1.03, which rounds to 1 and
                // gives plate+19. The two outer columns start just above the deck plate.
                if (Math.Abs(centre) < 7)
                {
                    var t = Math.Abs(centre) / 7f;
                    bottom = plate + 16 + (int)MathF.Round(MathF.Sqrt(1f - t * t) * 2f) * 3;
                }
                // Plates still needed to reach the common top at plate + CityPortalPlates.
                var left = plate + CityPortalPlates - bottom;
                var at = bottom;
                // The local function advances the captured at and left, so each stacked part sits
                // directly on the previous one.
                void Put(string id, int height)
                {
                    parts.Add(CityPartOn(alongX, id, CityPierColour, along + layer, line + across, at, 0, false));
                    at += height;
                    left -= height;
                }
                // The stack is filled greedily in heights 15, 6 and 3. A leftover of 1 or 2 plates
                // is not filled.
                while (left >= 15)
                {
                    Put("88393", 15);
                }
                while (left >= 6)
                {
                    Put("3245a", 6);
                }
                while (left >= 3)
                {
                    Put("3004", 3);
                }
            }
        }
    }

    /// <summary>
    /// Forces regeneration of every 16-unit chunk the tunnel box touches, plus a one-chunk margin
    /// on each side. Example: X from 20 to 40 gives chunks cx 0 through 3.
    /// </summary>
    internal void CityTunnelChanged(CityBridge bridge)
    {
        if (!bridge.IsTunnel)
        {
            return;
        }
        var (min, max) = bridge.TunnelBox;
        var chunks = new List<(int, int)>();
        for (var cx = (int)MathF.Floor(min.X / 16f) - 1; cx <= (int)MathF.Floor(max.X / 16f) + 1; cx++)
        {
            for (var cz = (int)MathF.Floor(min.Z / 16f) - 1; cz <= (int)MathF.Floor(max.Z / 16f) + 1; cz++)
            {
                chunks.Add((cx, cz));
            }
        }
        World.PartWorld.InvalidateGeneratedChunks(chunks);
    }

    // True when no two parts of the list overlap.
    internal static bool CityPartsApart(List<BrickPartPlacement> parts)
    {
        // A broad phase on a grid of 2-unit cells. Each part is tested only against earlier parts
        // already registered in the cells its bounds cover, and is then registered itself.
        var cells = new Dictionary<(int, int), List<int>>();
        for (var i = 0; i < parts.Count; i++)
        {
            // Each copy gets a distinct nonzero Id (i + 1) before it is compared.
            var part = parts[i] with { Id = i + 1 };
            var (min, max) = part.Bounds;
            for (var x = (int)MathF.Floor(min.X / 2f); x <= (int)MathF.Floor(max.X / 2f); x++)
            {
                for (var z = (int)MathF.Floor(min.Z / 2f); z <= (int)MathF.Floor(max.Z / 2f); z++)
                {
                    if (!cells.TryGetValue((x, z), out var others))
                    {
                        cells[(x, z)] = others = new List<int>();
                    }
                    // A pair that shares several cells is tested again in each shared cell. The
                    // first overlap found ends the search with false, and an empty list yields
                    // true.
                    foreach (var j in others)
                    {
                        if (j == i)
                        {
                            continue;
                        }
                        var other = parts[j] with { Id = j + 1 };
                        if (BrickPartCollision.PartsOverlap(part, other))
                        {
                            return false;
                        }
                    }
                    others.Add(i);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// With alongX, along becomes world X and across becomes Z; otherwise they swap. The part gets
    /// one quarter turn when alongX and longAlong differ. The same part with the same flag
    /// therefore keeps the same orientation relative to the line in either direction. Plate becomes
    /// the Y cell, and the Id is left at 0.
    /// </summary>
    private static BrickPartPlacement CityPartOn(bool alongX, string id, int colour, int along, int across, int plate, byte sub, bool longAlong)
    {
        var turns = alongX != longAlong ? 1 : 0;
        if (!alongX)
        {
            return new BrickPartPlacement(0, id, colour, across, plate, along, turns, 0) { SubPlateY = sub };
        }
        return new BrickPartPlacement(0, id, colour, along, plate, across, turns, 0) { SubPlateY = sub };
    }

    // Deck plates with rails on both sides; level runs of eight rows get long plates.
    private static void CityEmitDeck(List<BrickPartPlacement> parts, bool alongX, int line, int from, int[] plates, byte sub, float[] land, float offset, bool girders = true)
    {
        void Put(string id, int colour, int along, int across, int plate, bool longAlong)
        {
            parts.Add(CityPartOn(alongX, id, colour, along, across, plate, sub, longAlong));
        }
        // World height of a plate index: 0.2 per plate, shifted by offset.
        float PlateY(int plate) => plate * 0.2f + offset;

        // The deck is 16 units across, from near = line-8 to far = line+7. Each entry of plates is
        // one row that is two units along.
        var near = line - 8;
        var far = near + 16 - 1;
        var row = 0;
        while (row < plates.Length)
        {
            var run = 1;
            // Counts consecutive rows at the same plate height, starting at this row.
            while (row + run < plates.Length && plates[row + run] == plates[row])
            {
                run++;
            }
            var along = from + row * 2;
            var plate = plates[row];
            // A level run of eight or more rows takes one long-piece block of 8 rows (16 units):
            // two deck pieces side by side and rails at plate+1 and plate+4. The rest of the run
            // is handled on the next pass. Example: nine rows at 5 then one at 6 gives one long
            // block, then two short rows.
            if (run >= 8)
            {
                Put("48288", CityDeckColour, along, near, plate, true);
                Put("48288", CityDeckColour, along, near + 8, plate, true);
                foreach (var side in new[] { near, far })
                {
                    Put("2465", CityPierColour, along, side, plate + 1, true);
                    Put("2465", CityPierColour, along, side, plate + 4, true);
                    // A girder goes three plates below the deck, but only if it still clears the
                    // higher land of the block's first and last rows by 0.1. land[row + 7] exists
                    // because the run has at least 8 rows.
                    if (girders && PlateY(plate - 3) >= MathF.Max(land[row], land[row + 7]) + 0.1f)
                    {
                        Put("2465", CityPierColour, along, side, plate - 3, true);
                    }
                }
                row += 8;
            }
            else
            {
                // A short row is three deck pieces across at near, near+6 and near+12, with one
                // rail course and an optional girder checked against this row's land.
                Put("69729", CityDeckColour, along, near, plate, false);
                Put("69729", CityDeckColour, along, near + 6, plate, false);
                Put("87079", CityDeckColour, along, near + 12, plate, false);
                foreach (var side in new[] { near, far })
                {
                    Put("3245a", CityPierColour, along, side, plate + 1, true);
                    if (girders && PlateY(plate - 3) >= land[row] + 0.1f)
                    {
                        Put("3004", CityPierColour, along, side, plate - 3, true);
                    }
                }
                row++;
            }
        }
    }

    /// <summary>
    /// Stacks parts of 9, 3 and 1 plates greedily from plate upward until plates is used up.
    /// Example: 14 plates gives 9+3+1+1. A count of zero or less adds nothing. Put advances the
    /// captured plate and plates parameters.
    /// </summary>
    private static void CityFillColumn(List<BrickPartPlacement> parts, bool alongX, string nine, string three, string one, int colour, int along, int across, int plate, int plates, byte sub, bool longAlong)
    {
        void Put(string id, int height)
        {
            parts.Add(CityPartOn(alongX, id, colour, along, across, plate, sub, longAlong));
            plate += height;
            plates -= height;
        }
        while (plates >= 9)
        {
            Put(nine, 9);
        }
        while (plates >= 3)
        {
            Put(three, 3);
        }
        while (plates >= 1)
        {
            Put(one, 1);
        }
    }

    // A pier every sixteen rows, moved aside where a road or track runs beneath.
    private static void CityEmitPiers(List<BrickPartPlacement> parts, List<int> feet, bool alongX, int line, int from, int[] plates, byte sub, float[] land, float[] bed, bool[] under, float offset)
    {
        // Gives the lowest plate index whose height is at or above y. The 0.02 slack keeps a
        // height lying exactly on a plate from rounding up through float error. Example with
        // offset 0: y=1.0 gives 5, and y=1.01 gives 6.
        int PlateOver(float y) => (int)MathF.Ceiling((y - offset) / 0.2f - 0.02f);

        var rows = plates.Length;
        for (var centre = 8; centre < rows - 2; centre += CityPierEveryRows)
        {
            var at = -1;
            // Searches outward up to six rows from the nominal centre, trying the later row first
            // at each step. The pier needs two adjacent rows inside the span with nothing running
            // under either.
            for (var step = 0; step <= 6 && at < 0; step++)
            {
                foreach (var row in new[] { centre + step, centre - step })
                {
                    if (row >= 1 && row + 1 < rows && !under[row] && !under[row + 1])
                    {
                        at = row;
                        break;
                    }
                }
            }
            // If no free pair is found within six rows, this pier is dropped.
            if (at < 0)
            {
                continue;
            }
            var top = Math.Min(plates[at], plates[at + 1]);
            // The pier is skipped when fewer than 6 plates separate the lower deck of the pair
            // from the higher of land and bed below it.
            if (top - PlateOver(MathF.Max(MathF.Max(land[at], bed[at]), MathF.Max(land[at + 1], bed[at + 1]))) < 6)
            {
                continue;
            }
            var along = from + at * 2;
            var side = line - 6;
            // Four columns: two rows along (along and along+2) times two across (line-6 and line),
            // each starting on its own row's ground.
            for (var r = 0; r < 2; r++)
            {
                var bottom = PlateOver(MathF.Max(land[at + r], bed[at + r]));
                for (var s = 0; s < 2; s++)
                {
                    CityFillColumn(parts, alongX, "6213", "2456", "3795", CityPierColour, along + r * 2, side + s * 6, bottom, top - bottom, sub, false);
                }
            }
            // Records the pier's along position in feet.
            feet.Add(along);
        }
    }

    // One arch under the whole span; returns why it cannot be built, or null.
    private string? CityEmitArches(List<BrickPartPlacement> parts, List<int> feet, bool alongX, int line, int from, int[] plates, byte sub, float[] land, float[] bed, bool[] under, float offset)
    {
        int PlateOver(float y) => (int)MathF.Ceiling((y - offset) / 0.2f - 0.02f);

        // Lays one course over count rows (count*2 units) with the longest piece that fits: 16,
        // 12, 4, then 2. Since the length is even, the 2-unit piece always finishes it. A second
        // course three plates lower is added where it stays above the land of the run's first row.
        void Run(int side, int row, int count, int plate)
        {
            var along = from + row * 2;
            var left = count * 2;
            while (left > 0)
            {
                string id;
                int length;
                if (left >= 16)
                {
                    id = "2465";
                    length = 16;
                }
                else if (left >= 12)
                {
                    id = "6112";
                    length = 12;
                }
                else if (left >= 4)
                {
                    id = "3010";
                    length = 4;
                }
                else
                {
                    id = "3004";
                    length = 2;
                }
                parts.Add(CityPartOn(alongX, id, CityArchColour, along, side, plate, sub, true));
                if (plate - 3 >= PlateOver(land[row]))
                {
                    parts.Add(CityPartOn(alongX, id, CityArchColour, along, side, plate - 3, sub, true));
                }
                along += length;
                left -= length;
            }
        }

        var rows = plates.Length;
        var near = line - 8;
        var far = near + 16 - 1;
        var first = 1;
        var last = rows - 2;
        // The crown sits 6 plates below the deck at the middle row. The arch springs from the
        // second and second-to-last rows.
        var crown = plates[rows / 2] - 6;
        var footFirst = PlateOver(land[first]);
        var footLast = PlateOver(land[last]);
        // Refuses before adding any part if the crown is less than 6 plates above the higher foot,
        // so parts stays unchanged.
        if (crown - Math.Max(footFirst, footLast) < 6)
        {
            return "Te laag voor een boog: maak de brug langer of kies een rijbrug.";
        }
        var arch = new int[rows];
        for (var row = 0; row < rows; row++)
        {
            if (row < first || row > last)
            {
                arch[row] = -1;
                continue;
            }
            // t runs from 0 at the first row to 1 at the last. 4t(1-t) is a parabola that reaches
            // 1 at mid-span, so y rises from the interpolated foot to the crown. It is capped 6
            // plates below the local deck.
            var t = (float)(row - first) / (last - first);
            var foot = footFirst + (footLast - footFirst) * t;
            var rise = 4f * t * (1f - t);
            var y = Math.Min((int)MathF.Floor(foot + (crown - foot) * rise), plates[row] - 6);
            // Snaps y down to the crown minus a multiple of 3 plates. Example: crown 30, y 25
            // gives (5+2)/3*3 = 6, so 24; y 30 stays 30.
            arch[row] = crown - (Math.Max(0, crown - y) + 2) / 3 * 3;
        }
        foreach (var side in new[] { near, far })
        {
            var row = first;
            // On each side, rows with equal arch height are merged into one run. Runs whose height
            // is below the ground are left out.
            while (row <= last)
            {
                var run = 1;
                while (row + run <= last && arch[row + run] == arch[row])
                {
                    run++;
                }
                if (arch[row] >= PlateOver(land[row]))
                {
                    Run(side, row, run, arch[row]);
                }
                row += run;
            }
        }
        // Posts every eight rows, starting four rows in, fill from the top of the arch course to 3
        // plates under the deck. Their height is trimmed to a multiple of 3 and stacked as 15, 6,
        // 3.
        for (var row = first + 4; row < last - 2; row += 8)
        {
            var bottom = arch[row] + 3;
            var height = plates[row] - bottom - 3;
            if (height < 3 || arch[row] < PlateOver(land[row]))
            {
                continue;
            }
            height -= height % 3;
            var along = from + row * 2;
            foreach (var side in new[] { near, far })
            {
                var at = bottom;
                var left = height;
                for (; left >= 15; left -= 15)
                {
                    parts.Add(CityPartOn(alongX, "88393", CityArchColour, along, side, at, sub, true));
                    at += 15;
                }
                for (; left >= 6; left -= 6)
                {
                    parts.Add(CityPartOn(alongX, "3245a", CityArchColour, along, side, at, sub, true));
                    at += 6;
                }
                for (; left >= 3; left -= 3)
                {
                    parts.Add(CityPartOn(alongX, "3004", CityArchColour, along, side, at, sub, true));
                    at += 3;
                }
            }
        }
        // Feet are recorded at the first spring row and the row before the last.
        feet.Add(from + first * 2);
        feet.Add(from + (last - 1) * 2);
        return null;
    }

    // Stone walls with round arches between piers; returns why it cannot be built, or null.
    private string? CityEmitStoneArches(List<BrickPartPlacement> parts, List<int> feet, bool alongX, int line, int from, int[] plates, byte sub, float[] land, float[] bed, bool[] under, float offset)
    {
        int PlateOver(float y) => (int)MathF.Ceiling((y - offset) / 0.2f - 0.02f);

        // Fills from bottom to top with 15-, 6- and 3-plate pier pieces, then 1-plate
        // deck-coloured pieces, so any height is filled exactly.
        void Wall(int side, int row, int bottom, int top)
        {
            var along = from + row * 2;
            var left = top - bottom;
            var at = bottom;
            void Put(string id, int colour, int height)
            {
                parts.Add(CityPartOn(alongX, id, colour, along, side, at, sub, true));
                at += height;
                left -= height;
            }
            while (left >= 15)
            {
                Put("88393", CityPierColour, 15);
            }
            while (left >= 6)
            {
                Put("3245a", CityPierColour, 6);
            }
            while (left >= 3)
            {
                Put("3004", CityPierColour, 3);
            }
            while (left >= 1)
            {
                Put("3023", CityDeckColour, 1);
            }
        }

        var rows = plates.Length;
        var near = line - 8;
        var far = near + 16 - 1;
        // Number of arch spans, one per about sixteen inner rows and at least one. Example: 50
        // rows gives round(48/16) = 3 spans, with piers sought near rows 16 and 32.
        var spans = Math.Max(1, (int)MathF.Round((rows - 2) / 16f));
        var pier = new bool[rows];
        for (var i = 1; i < spans; i++)
        {
            var centre = (rows - 2) * i / spans;
            var at = -1;
            for (var step = 0; step <= 6 && at < 0; step++)
            {
                foreach (var row in new[] { centre + step, centre - step })
                {
                    // A pier needs two rows clear of anything passing under, with at least two
                    // rows left on each side.
                    if (row >= 2 && row + 2 < rows && !under[row] && !under[row + 1])
                    {
                        at = row;
                        break;
                    }
                }
            }
            if (at >= 0)
            {
                pier[at] = pier[at + 1] = true;
            }
        }
        var bottom = new int[rows];
        var ground = new int[rows];
        for (var row = 0; row < rows; row++)
        {
            ground[row] = PlateOver(MathF.Max(land[row], bed[row]));
        }
        // Pier rows reach down to the ground. Each maximal run of non-pier rows between them
        // becomes one arch.
        var start = 0;
        while (start < rows)
        {
            if (pier[start])
            {
                bottom[start] = ground[start];
                start++;
                continue;
            }
            var end = start;
            while (end + 1 < rows && !pier[end + 1])
            {
                end++;
            }
            var width = end - start + 1;
            var lowest = int.MaxValue;
            for (var row = start; row <= end; row++)
            {
                lowest = Math.Min(lowest, plates[row]);
            }
            // The crown is 3 plates below the lowest deck in the span. The rise is width*2.5
            // plates, truncated, so a 16-row span rises 40.
            var crown = lowest - 3;
            var rise = (int)(width * 0.5f * 5f);
            for (var row = start; row <= end; row++)
            {
                var t = (row + 0.5f - start) / width;
                // A semicircle profile taken at each row's centre. For width 16, the first row has
                // t=0.03125 and curve≈0.348, so its soffit is round(crown - 40*0.652), which is
                // crown-26.
                var curve = MathF.Sqrt(MathF.Max(0f, 1f - (2f * t - 1f) * (2f * t - 1f)));
                var soffit = (int)MathF.Round(crown - rise * (1f - curve));
                // Depth from the deck to the soffit, rounded up to a multiple of 3 and at least 3.
                // The bottom never goes below ground.
                var depth = Math.Max(3, (plates[row] - soffit + 2) / 3 * 3);
                bottom[row] = Math.Max(ground[row], plates[row] - depth);
                // Over a road or track, the opening must leave CityUnderRoom between the wall's
                // bottom and the land. This check runs before any part is added, so a refusal
                // leaves parts untouched.
                if (under[row] && bottom[row] * 0.2f + offset - land[row] < CityUnderRoom)
                {
                    return "Te laag om over deze weg of dit spoor heen te gaan: maak de brug langer of hoger.";
                }
            }
            start = end + 1;
        }
        foreach (var side in new[] { near, far })
        {
            for (var row = 0; row < rows; row++)
            {
                if (bottom[row] < plates[row])
                {
                    Wall(side, row, bottom[row], plates[row]);
                }
            }
        }
        // Under each arched row, pieces at near+1 mark the soffit. Toward each non-pier neighbour,
        // pieces are stacked in 3-plate steps up to that neighbour's bottom, capped at this row's
        // deck. This steps the underside between rows of different depth.
        for (var row = 0; row < rows; row++)
        {
            if (pier[row] || bottom[row] <= ground[row] || bottom[row] >= plates[row])
            {
                continue;
            }
            var along = from + row * 2;
            parts.Add(CityPartOn(alongX, "4217", CityPierColour, along, near + 1, bottom[row], sub, false));
            parts.Add(CityPartOn(alongX, "4217", CityPierColour, along + 1, near + 1, bottom[row], sub, false));
            for (var dir = -1; dir <= 1; dir += 2)
            {
                var next = row + dir;
                if (next < 0 || next >= rows || pier[next])
                {
                    continue;
                }
                for (var plate = bottom[row] + 3; plate + 3 <= Math.Min(bottom[next], plates[row]); plate += 3)
                {
                    parts.Add(CityPartOn(alongX, "4217", CityPierColour, dir < 0 ? along : along + 1, near + 1, plate, sub, false));
                }
            }
        }
        // Each pier pair becomes solid: three columns across (near+1, near+7, near+13) for both
        // rows, from ground to the lower deck. The third column uses a different set of three
        // pieces.
        for (var row = 0; row + 1 < rows; row++)
        {
            if (!pier[row] || !pier[row + 1])
            {
                continue;
            }
            var top = Math.Min(plates[row], plates[row + 1]);
            var along = from + row * 2;
            if (top - Math.Max(ground[row], ground[row + 1]) >= 3)
            {
                for (var half = 0; half < 2; half++)
                {
                    var foot = ground[row + half];
                    var height = top - foot;
                    CityFillColumn(parts, alongX, "6213", "2456", "3795", CityPierColour, along + half * 2, near + 1, foot, height, sub, false);
                    CityFillColumn(parts, alongX, "6213", "2456", "3795", CityPierColour, along + half * 2, near + 7, foot, height, sub, false);
                    CityFillColumn(parts, alongX, "30145", "3003", "3022", CityPierColour, along + half * 2, near + 13, foot, height, sub, false);
                }
                feet.Add(along);
            }
            // Skips the second row of the pair.
            row++;
        }
        return null;
    }

    private void CityPlaceBridge()
    {
        var city = _city;
        var hand = CityHand;
        // Works only when the ghost is a bridge ghost and the hand holds a plan.
        if (city.Ghost is not { } ghost || ghost.Kind != "bridge" || hand.Plan is not { } plan)
        {
            return;
        }
        if (!ghost.Valid || plan.Bridge is null || plan.Reason != null)
        {
            city.Message = ghost.Reason;
            return;
        }
        // Clears greenery inside every part's bounds. What was cleared is kept so it can be
        // planted back if placement fails.
        var cleared = new List<CityProp>();
        foreach (var part in plan.Parts)
        {
            var (min, max) = part.Bounds;
            cleared.AddRange(CityClearGreen(min, max));
        }
        var green = cleared.ToArray();
        var works = CityEnsureWorks();
        CityLandscapeUndo? dug = null;
        // For a tunnel, the cuttings are dug and the bridge is registered in works with its chunks
        // invalidated before the batch is placed. The failure branch undoes these steps.
        if (plan.Bridge.IsTunnel)
        {
            dug = CityDigCuttings(plan);
            works.Add(plan.Bridge);
            CityTunnelChanged(plan.Bridge);
        }
        if (!World.PartWorld.TryPlaceBatch(plan.Parts, out var placed, out var error, false))
        {
            if (plan.Bridge.IsTunnel)
            {
                works.Remove(plan.Bridge);
                CityTunnelChanged(plan.Bridge);
                if (dug != null)
                {
                    World.UndoLandscape(dug);
                }
            }
            CityPlantBack(green);
            city.Message = error;
            return;
        }
        // The temporary tunnel entry is replaced by a copy with a fresh id and the placed batch's
        // first part id and count. CityRemoveBridge finds the parts again by walking ids from
        // FirstPart for PartCount ids.
        if (plan.Bridge.IsTunnel)
        {
            works.Remove(plan.Bridge);
        }
        var bridge = plan.Bridge with { Id = works.TakeId(), FirstPart = placed[0].Id, PartCount = placed.Length };
        works.Add(bridge);
        // Bridge, landscape edit and greenery are pushed as one undoable action.
        CityPush(CityWithGreen(green, CityWithLand(dug, new CityBridgeAction(bridge, placed, true) { Label = bridge.IsTunnel ? "tunnel gebouwd" : "brug gebouwd" })));
        // A note from the plan takes precedence over the per-kind message.
        city.Message = plan.Note.Length > 0
            ? plan.Note
            : bridge.Kind switch
            {
                CityBridgeKind.Arch => "Boogbrug gebouwd. Loop of rijd eroverheen met Lopen.",
                CityBridgeKind.Stone => "Stenen brug gebouwd. Loop of rijd eroverheen met Lopen.",
                CityBridgeKind.Tunnel => "Tunnel gebouwd. Loop of rijd erdoorheen met Lopen.",
                _ => "Brug gebouwd. Loop of rijd eroverheen met Lopen.",
            };
        PlaceCount += placed.Length;
        BlockBookDirty = AdventureBookDirty = true;
        CityEnsureBoatUnder(bridge);
        // Placement done: the start, plan, path and ghost are cleared for the next bridge.
        hand.BridgeStart = null;
        hand.Plan = null;
        hand.Path.Clear();
        city.Ghost = null;
    }

    private CityLandscapeUndo? CityDigCuttings(CityBridgePlan plan)
    {
        var landscape = World.Landscape;
        if (landscape == null)
        {
            return null;
        }
        var bridge = plan.Bridge;
        // start is in half-metre units, while first and last are row offsets in metres. Example:
        // start 20, first 2, last 5 levels along from 12 to 18.
        var start = plan.Key.Item3;
        var edit = landscape.BeginEdit();
        var across = bridge.Line * 0.5f;
        foreach (var (first, last, plate) in plan.Cuttings)
        {
            if (last < first)
            {
                continue;
            }
            var a0 = start * 0.5f + first;
            var a1 = start * 0.5f + last + 1f;
            // Target height is the plate height in metres, rounded, minus one. Plate 30 gives 5.
            var height = (int)MathF.Round(plate * 0.2f) - 1;
            void Rect(float half, CityGround? ground)
            {
                if (bridge.AlongX)
                {
                    edit.LevelRect(a0, across - half, a1, across + half, height, ground);
                    return;
                }
                edit.LevelRect(across - half, a0, across + half, a1, height, ground);
            }
            // A 10-wide strip is levelled first, then a 6-wide gravel strip down the middle.
            Rect(5f, null);
            Rect(3f, CityGround.Gravel);
        }
        // Regions are applied to the world before the edit is committed into an undo record.
        World.ApplyLandscape(edit.DirtyRegions);
        var undo = edit.Commit();
        return undo.Regions.Count > 0 ? undo : null;
    }

    private void CityRemoveBridge(int id)
    {
        var works = World.Works;
        var bridge = works?.FindBridge(id);
        if (works == null || bridge is null)
        {
            return;
        }
        // Refuses removal while any track joint lies on the deck within 0.9 of its height. Each
        // line has Count+1 joints: its start and the end of every piece.
        foreach (var line in works.Lines)
        {
            for (var joint = 0; joint <= line.Count; joint++)
            {
                var at = joint == 0 ? line.Start : line.Pieces[joint - 1].B;
                if (bridge.DeckAt(at.X, at.Y) is { } deck && MathF.Abs(deck - line.JointY[joint]) < 0.9f)
                {
                    _city.Message = "Er ligt spoor op deze brug. Haal eerst het spoor weg.";
                    return;
                }
            }
        }
        var parts = new List<BrickPartPlacement>(bridge.PartCount);
        // Gathers the bridge's parts by their consecutive ids, skipping ids no longer present.
        for (long partId = bridge.FirstPart; partId < bridge.FirstPart + bridge.PartCount; partId++)
        {
            if (World.PartWorld.TryGet(partId, out var part))
            {
                parts.Add(part);
            }
        }
        var action = new CityBridgeAction(bridge, parts.ToArray(), false) { Label = "brug weggehaald" };
        // Redo of a removal action performs the removal. The action is pushed only if it succeeds.
        if (!action.Redo(this, out var error))
        {
            _city.Message = error;
            return;
        }
        CityPush(action);
        BreakCount += parts.Count;
        BlockBookDirty = AdventureBookDirty = true;
        if (_city.Selection is { } selection && selection.Kind == "bridge" && selection.Id == id)
        {
            _city.Selection = null;
        }
    }

    // Puts a boat on the water beside a new bridge, trying rows outward from its middle.
    private void CityEnsureBoatUnder(CityBridge bridge)
    {
        // Only on a custom landscape, and only when no boat exists yet.
        if (!World.CustomLandscape || BoatAlive)
        {
            return;
        }
        var terrain = World.PartsTerrainSource;
        var across = bridge.Line * 0.5f;
        var rows = bridge.Rows.Length;
        var row = rows / 2;
        var tried = 0;
        while (tried < rows)
        {
            // Probes the middle of the row, at 14 and 22 units to each side of the line.
            var along = bridge.From * 0.5f + row + 0.5f;
            foreach (var offset in new[] { -14f, 14f, -22f, 22f })
            {
                var wx = bridge.AlongX ? along : across + offset;
                var wz = bridge.AlongX ? across + offset : along;
                var x = (int)MathF.Floor(wx);
                var z = (int)MathF.Floor(wz);
                if (!terrain.HasWater(x, z))
                {
                    continue;
                }
                World.EnsureArea(x - 4, z - 4, x + 4, z + 4);
                var spot = new Vector3(x + 0.5f, terrain.WaterLayer(x, z) + 0.5f, z + 0.5f);
                var yaw = bridge.AlongX ? 0f : MathF.PI / 2f;
                if (BoatSpawnSiteIsClear(spot, yaw, BoatKind))
                {
                    BoatPos = spot;
                    BoatYaw = yaw;
                    BoatAlive = true;
                    // Previous and current position start equal at the spawn spot.
                    _boatPrevPos = BoatPos;
                    return;
                }
            }
            tried++;
            // Rows alternate outward from the middle. With 10 rows the order is 5, 4, 6, 3, 7, 2,
            // 8, 1, 9, 0, so each row is tried once.
            row = (row + tried * (tried % 2 == 0 ? 1 : -1) + rows) % rows;
        }
    }

    internal bool CityBoatFits(Vector3 at, float yaw, int kind)
    {
        return BoatSpawnSiteIsClear(at, yaw, kind);
    }

    private bool CityBridgeBlocksBoat(int x, int z, int fromY, int toY)
    {
        var works = World.Works;
        if (works?.Bridges is not { Count: > 0 })
        {
            return false;
        }
        foreach (var bridge in works.Bridges)
        {
            var (min, max) = bridge.Box;
            if (x + 1 < min.X || x > max.X || z + 1 < min.Z || z > max.Z)
            {
                continue;
            }
            var low = new Vector3(x, fromY, z);
            var high = new Vector3(x + 1, toY + 1, z + 1);
            foreach (var part in World.PartWorld.QueryParts(low, high))
            {
                if (part.Id > 0 && part.Collidable && BrickPartCollision.Overlaps(part, low, high, false))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool CityBridgeFootAt(int x, int z)
    {
        var works = World.Works;
        if (works?.Bridges is not { Count: > 0 })
        {
            return false;
        }
        foreach (var bridge in works.Bridges)
        {
            float across = (bridge.AlongX ? z : x) * 2;
            float along = (bridge.AlongX ? x : z) * 2;
            if (across + 4f < bridge.Line - 8f || across > bridge.Line + 8f)
            {
                continue;
            }
            if (bridge.IsTunnel)
            {
                if (along + 4f > bridge.From && along < bridge.To)
                {
                    return true;
                }
                continue;
            }
            foreach (var foot in bridge.Feet)
            {
                if (along + 4f > foot && along < foot + 4)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // A ready-made bridge model: its deck rests on the higher of its two ends, and both ends must be on dry land.
    private CityGhost CityReadyBridgeGhost(string model, int turns, Vector3 point)
    {
        // A refused ghost uses a one-unit box at the pointer.
        CityGhost Invalid(string reason) => new("building", model, false, reason, turns & 3, point, point, point + Vector3.One);

        if (string.IsNullOrEmpty(model) || !ValteTor.Core.World.TryGetRealTownModelBounds(model, out var low, out var high))
        {
            return Invalid("Dit model is niet beschikbaar.");
        }
        var turn = turns & 3;
        // Both corners are rotated, then min and max are taken again, because a turn can swap
        // their order.
        var turnedLow = BrickPartPlacement.Rotate(low, turn);
        var turnedHigh = BrickPartPlacement.Rotate(high, turn);
        var min = Vector3.Min(turnedLow, turnedHigh);
        var max = Vector3.Max(turnedLow, turnedHigh);
        var centre = (min + max) * 0.5f;
        var step = CityGridStep;
        // Snaps so the model's centre lands on the grid step nearest the pointer.
        var x = CitySnap(point.X - centre.X, step);
        var z = CitySnap(point.Z - centre.Z, step);
        var longX = max.X - min.X >= max.Z - min.Z;
        var midX = x + centre.X;
        var midZ = z + centre.Z;
        var half = longX ? (max.X - min.X) * 0.5f : (max.Z - min.Z) * 0.5f;

        // Probes a point one unit inside each end along the model's longer axis.
        Vector2 EndAt(float sign) => longX
            ? new Vector2(midX + sign * (half - 1f), midZ)
            : new Vector2(midX, midZ + sign * (half - 1f));
        float Top(float sign)
        {
            var end = EndAt(sign);
            return CityLandTop(end.X, end.Y);
        }
        bool Wet(float sign)
        {
            var end = EndAt(sign);
            return World.PartsTerrainSource.HasWater((int)MathF.Floor(end.X), (int)MathF.Floor(end.Y));
        }

        var top = MathF.Max(Top(-1f), Top(1f));
        // Lifts the model so its lowest point rests on the higher of the two end land heights.
        var offset = new Vector3(x, top - min.Y, z);
        var from = min + offset;
        var to = max + offset;
        string? reason = null;
        var landscape = World.Landscape;
        // Both footprint corners must be inside the build area. Then neither end may be on water.
        // The town-set check runs only if neither of these refuses.
        if (landscape != null && (!landscape.InBuildArea(from.X, from.Z) || !landscape.InBuildArea(to.X, to.Z)))
        {
            reason = "Dit ligt buiten je bouwgebied.";
        }
        else if (Wet(-1f) || Wet(1f))
        {
            reason = "Leg de uiteinden van de brug op de oever.";
        }
        reason ??= World.PlacedTownSetBlocked(model, offset, turn, true, null);
        return new CityGhost("building", model, reason == null, reason ?? "", turn, offset, from, to);
    }

    private long CityFreeStamp()
    {
        // Sums the world revisions and puts the two settings in high bits: road snap at bit 40,
        // grid half-metres from bit 44. The settings do not mix with the revision sum while that
        // sum stays below 2^40.
        return World.PartWorld.Revision + World.PlacedTownSetRevision + (World.Scenery?.Revision ?? 0L) + (World.Landscape?.Revision ?? 0L)
            + (_city.RoadSnap ? 1L << 40 : 0L) + ((long)_city.GridHalfMetres << 44);
    }
}
