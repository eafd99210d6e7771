/*
 * Places brick parts for the spectacle buildings and answers ground queries for the city and the
 * strand area. SetInterior, SetFacade, SetRoof and SetSign each branch on
 * BrickSpectacleBuilding.Style and add parts through SetPart, SetTable, SetShelf and
 * SetPitchedRoof, with x and z measured from the building's centre. SpectacleSpaceBase builds one
 * fixed base by calling the shared floor, wall, stair and sign helpers and then adding hard-coded
 * annexes. CityContainsWorld and CityPavingColour pick which district plans apply by comparing a
 * layout version with the BrickCityPlan thresholds. The Strand methods turn world cells into
 * cell-centre coordinates relative to BrickRealTownPlan's origin and return null where they set
 * nothing.
 */
using System;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Adds the furniture for one floor at height y. The style checks run in order, and several of
    /// them return early, so a style handled higher up never reaches the shared table-and-counter
    /// block at the end.
    /// </summary>
    private void SetInterior(WorldAttractionSite s, BrickSpectacleBuilding p, double y,
        int floor)
    {
        // back is an x position taken from the width, while front is a z position taken from the
        // depth. With HalfWidth 10 and HalfDepth 8, back is 6 and front is -6.
        double back = p.HalfWidth - 4d;
        double front = -p.HalfDepth + 2d;

        if (p.Style == 1)
        {
            SetRestaurantInterior(s, p, y, floor);
            return;
        }
        // Styles 6 and 9 get two shelves here but do not return, so they also receive the shared
        // block below.
        if (p.Style is 6 or 9)
        {
            SetShelf(s, 0, y, front);
            SetShelf(s, 3, y, front);
        }

        if (p.Style == 8)
        {
            if (floor == 0)
            {
                // Two columns of three parts at x = ±1.5 rise to y+1.2. A row at y+1.8 bridges
                // them, a seven-part column then climbs from y+2.4 to y+6.0, and a cap sits at
                // y+6.6.
                foreach (double x in new[] { -1.5, 1.5 })
                {
                    for (int i = 0; i < 3; i++)
                    {
                        SetPart(s, "3005", 1, x, y + i * 0.6, -2, 0);
                    }
                }
                for (int x = -2; x <= 1; x++)
                {
                    SetPart(s, "3004", 1, x, y + 1.8, -2, 0);
                }
                for (int i = 0; i < 7; i++)
                {
                    SetPart(s, "3062b", 1, 1.5, y + 2.4 + i * 0.6, -2,
                        0);
                }
                SetPart(s, "3004", 1, 1.5, y + 6.6, -2, 0);
                // Five parts step 0.5 left and 0.2 down each time, running from (-2.5, y+1.8) to
                // (-4.5, y+1.0).
                for (int i = 0; i < 5; i++)
                {
                    SetPart(s, "3023", 1, -2.5 - i * 0.5,
                        y + 1.8 - i * .2, -2, 0);
                }
            }
            else
            {
                SetTable(s, back - 1, y, front + 1, 5);
                // Three parts at back-0.5, back and back+0.5. Only the middle one gets colour 28.
                for (int i = 0; i < 3; i++)
                {
                    SetPart(s, "4032a",
                        i == 1 ? 28 : 194,
                        back - 0.5 + i * 0.5, y + 0.8, front + 1.5, 0);
                }
            }
            return;
        }

        if (p.Style == 3 && floor == 0)
        {
            // Columns at x 2 and 6 stand four parts high (y to y+1.8), and x 3 to 5 bridge them at
            // y+2.4. A second row sits one unit further toward -z.
            for (int i = 0; i < 4; i++)
            {
                foreach (int x in new[] { 2, 6 })
                {
                    SetPart(s, "3003", 194, x, y + i * 0.6, front, 0);
                }
            }
            for (int x = 3; x < 6; x++)
            {
                SetPart(s, "3003", 194, x, y + 2.4, front, 0);
            }
            for (int x = 3; x < 6; x++)
            {
                SetPart(s, "3003", 24, x, y, front - 1, 0);
            }
            SetTable(s, 0, y, 0, 5);
            // Two units at back and back+1, each topped by a part offset a quarter unit so it sits
            // centred on its cell.
            for (int i = 0; i < 2; i++)
            {
                SetPart(s, "3003", 1, back + i, y, front + 3, 0);
                SetPart(s, "35381", 26, back + i + 0.25, y + 0.6, front + 3.25, 0);
            }
            return;
        }

        if (p.Style == 4 && floor == 1)
        {
            // Four stacks, each three parts high, stand at the corners x 1 or 3 and z front or
            // front+2. Four parts at x 1 to 2.5 span them at y+1.2.
            foreach (int x in new[] { 1, 3 })
            {
                foreach (int z in new[] { 0, 2 })
                {
                    for (int i = 0; i < 3; i++)
                    {
                        SetPart(s, "3005", 1, x, y + i * .6,
                            front + z, 0);
                    }
                }
            }
            for (int i = 0; i < 4; i++)
            {
                SetPart(s, "3070b", Apple, 1 + i * 0.5, y + 1.2, front, 0);
            }
            return;
        }

        if (p.Style == 5 && floor == 0)
        {
            // Two parts stacked 0.2 apart, with two more on top at y+0.4 at x 1.5 and 3.
            SetPart(s, "3031", 1, 1, y, front + 2, 0);
            SetPart(s, "3031", 1, 1, y + .2, front + 2, 0);
            foreach (double x in new[] { 1.5, 3d })
            {
                SetPart(s, "4032a", 194, x, y + .4, front + 2.5, 0);
            }
            SetShelf(s, back, y, front);
            return;
        }

        // The shared block for floors that no earlier branch returned from. The table colour is 1
        // for styles 1 and 4 and Bark for every other style.
        SetTable(s, 1, y, front + 2, (p.Style is 1 or 4)
            ? 1 : Bark);
        SetPart(s, "3003", p.Style == 4 ? Apple : 5,
            1, y, front + 4.5, 0);
        SetPart(s, "3004", 1, 1, y + 0.6, front + 5, 0);

        if (p.Style is 1 or 4 && floor == 0)
        {
            for (int i = 0; i < 3; i++)
            {
                SetPart(s, "3003", 1, back, y, front + i, 0);
                SetPart(s, "3070b", 26, back + .25, y + .6, front + i + .25, 0);
            }
        }
        if (p.Style == 2 && floor == 0)
        {
            SetTable(s, back - 1, y, 0, 28);
        }
        if (p.Style is 2 or 6 && floor > 0)
        {
            SetShelf(s, back - 1, y, front);
        }
        if (p.Style == 7 && floor > 0)
        {
            SetPart(s, "3031", 1, back - 2, y + .2, 1, 0);
            SetPart(s, "3020", Apple, back - 2, y + .4, 1, 0);
        }
        // The four parts alternate between colours 1 and 26 along x, starting with 1.
        if (p.Style is 1 or 4 && floor == 2)
        {
            SetPart(s, "3003", 26, back - 1, y, 0, 0);
            for (int i = 0; i < 4; i++)
            {
                SetPart(s, "3070b",
                    i % 2 == 0 ? 1 : 26,
                    back - 1 + i * 0.5, y + .6, 0, 0);
            }
        }
    }

    /// <summary>
    /// Truncates the half sizes to whole units, so a HalfWidth of 9.5 gives 9. The facade sits on
    /// the z = halfDepth face, and some trim projects past it to halfDepth+1.
    /// </summary>
    private void SetFacade(WorldAttractionSite s, BrickSpectacleBuilding p)
    {
        int halfWidth = (int)p.HalfWidth;
        int halfDepth = (int)p.HalfDepth;
        if (p.Style is 0 or 3 or 8)
        {
            // Four columns at -halfWidth+2, -3, 2 and halfWidth-3. Each has a base at height 1,
            // four parts from 1.2 to 3.0, and a cap at 3.6.
            foreach (int x in new[] { -halfWidth + 2, -3, 2, halfWidth - 3 })
            {
                SetPart(s, "3022", 1, x, 1, halfDepth, 0);
                for (int i = 0; i < 4; i++)
                    SetPart(s, "3062b", 1, x + .25, 1.2 + i * .6,
                        halfDepth + .25, 0);
                SetPart(s, "3022", 1, x, 3.6, halfDepth, 0);
            }
        }
        if (p.Style is 1 or 4)
        {
            // A full row from -halfWidth+1 to halfWidth-2 uses rotation 2. Style 4 and style 1 use
            // different parts for it.
            for (int x = -halfWidth + 1; x < halfWidth - 1; x++)
                SetPart(s, p.Style == 4
                    ? "50950" : "3039", 1, x, 3.6, halfDepth, 2);
            for (int x = -halfWidth + 2; x < halfWidth - 2; x += 2)
                SetPart(s, "3020", Apple, x, 3.6, halfDepth + 1, 0);
            if (p.Style == 1)
            {
                SetTable(s, 3, 1.2, halfDepth + 1, 1);
                for (int x = -halfWidth + 1; x < -2; x++)
                    SetPart(s, "2423", 28, x, 4.4, halfDepth - .5, 0);
            }
        }
        if (p.Style == 2)
        {
            for (int i = 0; i < 5; i++)
                SetPart(s, "3005",
                    i % 2 == 0 ? Apple : 1,
                    halfWidth - 2, 1.2 + i * .6, halfDepth + .5, 0);
        }
        if (p.Style == 5)
        {
            for (int i = 0; i < 4; i++)
                SetPart(s, "3003", i < 2 ? Apple : 1,
                    halfWidth - 3, 1.2 + i * .6, halfDepth + 1, 0);
            SetPart(s, "3070b", 26, halfWidth - 2.75, 3.6,
                halfDepth + 1.25, 0);
        }
        if (p.Style is 6 or 9)
        {
            // A column 15 parts tall runs from 1.2 to 9.6. Parts every three units sit at 6.8.
            for (int i = 0; i < 15; i++)
                SetPart(s, "3005", 1, 1.5, 1.2 + i * .6,
                    halfDepth - .5, 0);
            for (int x = -halfWidth + 1; x < halfWidth - 1; x += 3)
                SetPart(s, "3659", 1, x, 6.8, halfDepth - .5, 0);
        }
        if (p.Style == 7)
        {
            for (int i = 0; i < 15; i++)
                SetPart(s, "3062b", 1, halfWidth - 3,
                    1.2 + i * .6, halfDepth - 3, 0);
        }
    }

    /// <summary>
    /// Builds a gable of four courses that spans depth 8 from front to front+7. Each course rises
    /// 0.6 and steps one unit inward from both ends, and the back slope uses rotation 2 so that it
    /// faces the front slope. The x positions start at centre - width/2 and step by 2, so centre 0
    /// with width 4 gives x = -2 and x = 0.
    /// </summary>
    private void SetPitchedRoof(WorldAttractionSite s, double centre, double front,
        double roof, int width, int colour)
    {
        for (int i = 0; i < 4; i++)
        {
            for (int x = 0; x < width; x += 2)
            {
                SetPart(s, "3037", colour, centre - width * .5 + x, roof + i * .6,
                    front + i, 0);
                SetPart(s, "3037", colour, centre - width * .5 + x, roof + i * .6,
                    front + 7 - i, 2);
            }
        }
    }

    private void SetRoof(WorldAttractionSite s, BrickSpectacleBuilding p)
    {
        int halfWidth = (int)p.HalfWidth, halfDepth = (int)p.HalfDepth;
        // Style 8 buildings have a lower roof deck at 7.6. Every other style uses 10.8.
        double roof = p.Style == 8 ? 7.6 : 10.8;
        // Adds an edge strip along the front only where SetInside accepts the cell centre (x+0.5,
        // halfDepth-0.5), so irregular footprints get no overhang.
        for (int x = -halfWidth; x < halfWidth; x++)
            if (SetInside(p, x + .5, halfDepth - .5))
                SetPart(s, "3022", 1, x, roof, halfDepth - 1, 0);
        switch (p.Style)
        {
            case 0:
                for (int i = 0; i < 7; i++)
                    foreach (int x in new[] { -2, 1 })
                        foreach (int z in new[] { -3, 0 })
                            SetPart(s, "3003", Apple, x, roof + i * .6, z, 0);
                for (int x = -2; x < 2; x++)
                    SetPart(s, "3022", 1, x, roof + 4.2, 0, 0);
                // Each string is one z row of a 3x3 panel. A '1' picks colour 1 and any other
                // character picks 26, with x at -0.5, 0 and 0.5 and rows from roof+2.4 to
                // roof+3.6.
                string[] checker = { "111", "101", "110" };
                for (int z = 0; z < 3; z++)
                    for (int x = 0; x < 3; x++)
                        SetPart(s, "3005", checker[z][x] == '1' ? 1 : 26,
                            x * .5 - .5, roof + 2.4 + z * .6, 1, 0);
                SetPitchedRoof(s, 0, -3, roof + 4.4, 4, Apple);
                break;
            case 1:
                // The gable spans the full width but only the eight units of depth that
                // SetPitchedRoof covers, starting at the front edge -halfDepth.
                SetPitchedRoof(s, 0, -halfDepth, roof, halfWidth * 2, 26);
                foreach (int x in new[] { -5, 4 })
                {
                    SetPart(s, "3659", 1, x, roof + .6, halfDepth - 2, 0);
                    SetPart(s, "3037", 1, x, roof + 1.2, halfDepth - 2, 2);
                }
                break;
            case 2:
                foreach (int x in new[] { 2, 4 })
                    foreach (int z in new[] { -5, -3 })
                        for (int i = 0; i < 3; i++)
                            SetPart(s, "3062b", 1, x, roof + i * .6, z, 0);
                for (int i = 0; i < 4; i++)
                    SetPart(s, "3941", Bark, 2.5, roof + 1.8 + i * 0.6, -4.5, 0);
                SetPart(s, "4032a", 1, 2.5, roof + 4.2, -4.5, 0);
                break;
            case 3:
                foreach (int x in new[] { -3, 2 })
                    for (int z = -3; z < 3; z++)
                        SetPart(s, "50950", 1, x, roof, z, 0);
                foreach (int x in new[] { -halfWidth, -halfWidth + 2,
                    halfWidth - 3, halfWidth - 1 })
                    for (int i = 0; i < 2; i++)
                        SetPart(s, "3005", 1, x, roof + i * .6,
                            halfDepth - 1, 0);
                break;
            case 4:
                for (int x = -halfWidth; x < halfWidth; x++)
                    SetPart(s, "50950", 1, x, roof, halfDepth - 1, 2);
                for (int i = 0; i < 5; i++)
                    SetPart(s, "3003", 222, halfWidth - 3,
                        roof + i * .6, -halfDepth + 2, 0);
                break;
            case 5:
                SetTable(s, 1, roof, -3, 1);
                for (int x = -halfWidth; x < halfWidth; x += 2)
                {
                    SetPart(s, "3005", 1, x, roof, halfDepth - 1, 0);
                    SetPart(s, "3010", 1, x, roof + .6, halfDepth - 1, 0);
                }
                break;
            case 6:
            case 9:
                // Two gables, each half the width, sit side by side and are centred at
                // ±halfWidth/2. Only the left one changes colour between styles 6 and 9.
                SetPitchedRoof(s, -halfWidth * .5, -3, roof, halfWidth,
                    p.Style == 6
                        ? 26 : Apple);
                SetPitchedRoof(s, halfWidth * .5, -3, roof, halfWidth, 26);
                // Three front steps rise 0.4 each. Step s covers x from -halfWidth+s to -s-1, so
                // each step narrows by one unit at both ends.
                for (int step = 1; step < 4; step++)
                    for (int x = -halfWidth + step; x < -step; x++)
                        SetPart(s, "3022", 1, x, roof + step * .4,
                            halfDepth - 1, 0);
                break;
            case 7:
                // Four discs shrink from radius 3 to 0, rising 0.4 per ring. A cell is kept when
                // dx²+dz² ≤ r²+1, so at r = 3 the cell (3,1) (sum 10) is in and (3,2) (sum 13) is
                // out, and at r = 0 the centre and its four neighbours are kept.
                for (int ring = 0; ring < 4; ring++)
                {
                    int r = 3 - ring;
                    for (int dx = -r; dx <= r; dx++)
                        for (int dz = -r; dz <= r; dz++)
                            if (dx * dx + dz * dz <= r * r + 1)
                                SetPart(s, "3022", 28,
                                    halfWidth - 4 + dx, roof + ring * .4,
                                    halfDepth - 4 + dz, 0);
                }
                foreach (int rotation in new[] { 0, 1, 2, 3 })
                    SetPart(s, "11477", 28, halfWidth - 4, roof + 1.6,
                        halfDepth - 4, rotation);
                SetPart(s, "4032a", 1, halfWidth - 4, roof + 1.6,
                    halfDepth - 4, 0);
                break;
            case 8:
                // Four steps above the deck. Step s covers x from -5+s to 4-s, so the top step is
                // only x = -1 and 0.
                for (int step = 1; step < 5; step++)
                    for (int x = -5 + step; x < 5 - step; x++)
                        SetPart(s, "3022", 1, x, roof + step * .4,
                            halfDepth - 1, 0);
                foreach (int x in new[] { -6, 5 })
                    for (int z = -5; z < 1; z++)
                        SetPart(s, "50950", 1, x, roof, z, 0);
                break;
        }
    }

    private void SetSign(WorldAttractionSite s, BrickSpectacleBuilding p, string text)
    {
        // w is the exact text width: each letter advances 2 units and is 1.5 wide, so w = 2·len -
        // 0.5. For "SPACE" w is 9.5, left is -4.75, and the backing runs from -5.25 to 4.75 in 11
        // parts, two rows high.
        double w = (text.Length * 4 - 1) * .5, left = -w * .5;
        double z = p.HalfDepth + .5;
        for (double x = left - .5; x < left + w + .5; x++)
            for (int row = 0; row < 2; row++)
                SetPart(s, "3004", 26, x, 3.6 + row * .6,
                    p.HalfDepth, 0);
        for (int letter = 0; letter < text.Length; letter++)
        {
            // A character missing from SetLetters draws nothing but still keeps its two-unit slot,
            // so the following letters do not shift.
            if (!SetLetters.TryGetValue(text[letter], out var rows)) continue;
            // Each glyph is five rows of three cells. Row 0 sits at 4.5 and each later row drops
            // 0.2, and the letters stand at HalfDepth+0.5, just in front of the backing.
            for (int row = 0; row < 5; row++)
                for (int col = 0; col < 3; col++)
                    if (rows[row][col] == '1')
                        SetPart(s, "3070b", 1,
                            left + letter * 2 + col * .5, 4.5 - row * .2, z, 0);
        }
    }

    private void SpectacleSpaceBase(WorldAttractionSite s, BrickSpectacleBuilding p)
    {
        // Two storeys 3.2 apart, at y 1.2 and 4.4. The upper walls use a copy of the building with
        // Colour 23, and only the ground storey passes true for the last SetWalls flag.
        for (int storey = 0; storey < 2; storey++)
        {
            double y = 1.2 + storey * 3.2;
            SetFloor(s, p, y, storey > 0, false);
            SetWalls(s, storey == 0 ? p : p with { Colour = 23 },
                y, storey == 0);
            SetTable(s, 2, y, -5, 1);
            SetPart(s, "3003", 23, 5, y, -5, 0);
            SetPart(s, "3020", 26, 5, y + .6, -5, 0);
            // Five stations at x -2, 0, 2, 4 and 6 along z = -10. Each is two units wide, topped
            // at y+0.6, with two small parts in front at z = -9.5.
            for (int x = -2; x < 7; x += 2)
            {
                SetPart(s, "3003", 23, x, y, -10, 0);
                SetPart(s, "3003", 23, x + 1, y, -10, 0);
                SetPart(s, "3020", 26, x, y + .6, -10, 0);
                SetPart(s, "3070b", 24, x + .5, y + .8, -9.5, 0);
                SetPart(s, "6141", Apple, x + 1.25, y + .8, -9.5, 0);
            }
        }
        SetStairs(s, p, 1.2);
        SetFloor(s, p, 7.6, false, false);
        SetApproach(s, p);
        SetSign(s, p, "SPACE");
        SetWindowFrames(s, p);
        SetStairRails(s, p, 1.2);

        // An annex on x 13 to 22 and z -12 to -4. Its walls are five rows (1.2 to 3.6), and its
        // roof at 4.2 is laid on a grid with step 2.
        for (int x = 13; x < 23; x++)
            for (int z = -12; z < -3; z++)
                SetPart(s, "3022", 194, x, 1, z, 0);
        for (int row = 0; row < 5; row++)
            for (int x = 13; x < 23; x++)
            {
                SetPart(s, "3003", 1, x, 1.2 + row * .6, -12, 0);
                // Leaves x 17 and 18 open in the z = -4 wall.
                if (x is < 17 or > 18)
                    SetPart(s, "3003", 1, x, 1.2 + row * .6, -4, 0);
            }
        for (int z = -11; z < -4; z++)
            for (int row = 0; row < 5; row++)
            {
                // Leaves z -8 to -6 open in the x = 13 wall. The path laid at x 11 to 14 over
                // those same z values leads through this gap.
                if (z is < -8 or > -6)
                    SetPart(s, "3003", 23, 13, 1.2 + row * .6, z, 0);
                SetPart(s, "3003", 1, 22, 1.2 + row * .6, z, 0);
            }
        for (int x = 13; x < 23; x += 2)
            for (int z = -12; z < -3; z += 2)
                SetPart(s, "3031", 1, x, 4.2, z, 0);
        for (int x = 11; x < 15; x++)
            for (int z = -8; z < -5; z++)
                SetPart(s, "3068b", 194, x, 1, z, 0);
        SetTable(s, 17, 1.2, -9, 1);
        for (int i = 0; i < 3; i++)
            SetPart(s, "4032a",
                i == 1 ? 28 : 194,
                18 + i * .5, 2, -8, 0);
        for (int x = -22; x < -14; x++)
            for (int z = -14; z < -4; z++)
            {
                // On the pad from x -22 to -15 and z -14 to -5, the two edge columns (except the
                // end rows) get a 2x2 grid of half-unit parts. The rest is laid with colour 1 on
                // the end rows z -14 and -5 and colour 194 between them.
                if (x is -22 or -15 && z > -14 && z < -5)
                {
                    for (int dx = 0; dx < 2; dx++)
                        for (int dz = 0; dz < 2; dz++)
                            SetPart(s, "3070b", 24, x + dx * .5, 1,
                                z + dz * .5, 0);
                }
                else
                    SetPart(s, "3068b",
                        z is -14 or -5 ? 1 : 194,
                        x, 1, z, 0);
            }
        // Two columns, each 15 rows tall (1.2 to 9.6), at x = -24. Their top at 10.2 spans x -24
        // to -16.
        for (int row = 0; row < 15; row++)
            foreach (int z in new[] { -15, -4 })
                SetPart(s, "3003", 1, -24, 1.2 + row * .6, z, 0);
        for (int x = -24; x < -14; x += 2)
            SetPart(s, "3001", 24, x, 10.2, -15, 0);

        foreach (int x in new[] { -3, 3 })
            for (int row = 0; row < 7; row++)
                SetPart(s, "3003", 194, x, 7.6 + row * .6, -2, 0);
        for (int x = -3; x < 8; x += 2)
            SetPart(s, "3001", 24, x, 11.8, -2, 0);
        SetPart(s, "3062b", 26, 7, 11.2, -1.5, 0);
        for (int row = 0; row < 3; row++)
            SetPart(s, "3062b", 194, -6, 7.6 + row * .6, -7, 0);
        // Four rotations at one spot give a fourfold part around (-6.5, -7.5) and (-7, -8).
        for (int step = 0; step < 4; step++)
        {
            SetPart(s, "50950", 1, -6.5, 9.4, -7.5, step);
            SetPart(s, "3039", 1, -7, 9.2, -8, step);
        }
        SetPart(s, "4032a", 1, -6, 9.8, -7, 0);
        SetPart(s, "3062b", 26, -5.75, 10, -6.75, 0);

        for (int row = 0; row < 3; row++)
        {
            foreach (int x in new[] { 6, 9 })
                SetPart(s, "3003", 23, x, 7.6 + row * .6, -10,
                    0);
        }
        for (int x = 6; x < 10; x++)
            SetPart(s, "3022", 1, x, 9.4, -10, 0);
    }

    /// <summary>
    /// Below the compact layout version, a cell counts as city if any plan whose version threshold
    /// has been reached contains it. Because &amp;&amp; binds tighter than ||, each threshold gates
    /// only its own plan. From the compact version on, only the compact plan is consulted.
    /// </summary>
    private bool CityContainsWorld(int x, int z) => _world.PartsLayoutVersion < BrickCityPlan.CompactLayoutVersion
        ? (BrickCityPlan.ContainsWorld(x, z)
            || BrickThemeDistricts.ContainsWorld(x, z)
            || _world.PartsLayoutVersion >= BrickCityPlan.SpectacleLayoutVersion && BrickSpectacleBuildingPlan.ContainsWorld(x, z)
            || _world.PartsLayoutVersion >= BrickCityPlan.IconicLayoutVersion && (BrickIconicSetPlan.ContainsWorld(x, z)
                || BrickShowcaseCityPlan.ContainsWorld(x, z))
            || _world.PartsLayoutVersion >= BrickCityPlan.RecentLayoutVersion && BrickRecentSetPlan.ContainsWorld(x, z)
            || _world.PartsLayoutVersion >= BrickCityPlan.QualityLayoutVersion && (BrickQualityCityPlan.ContainsWorld(x, z)
                || QualitySkiGround(x, z)))
        : BrickCompactCityPlan.ContainsWorld(x, z);

    /// <summary>
    /// An inclusive rectangle relative to Centre: x from -160 to -64 and z from -260 to -172.
    /// </summary>
    private static bool QualitySkiGround(int x, int z) =>
        x - Centre is >= -160 and <= -64
            && z - Centre is >= -260 and <= -172;

    /// <summary>
    /// Checks the newest layout versions first and returns at the first rule that applies, so a
    /// newer plan's colour wins over the older street logic for the same cell.
    /// </summary>
    public static int CityPavingColour(int x, int z, int layoutVersion)
    {
        if (layoutVersion >= BrickCityPlan.DetailLayoutVersion) return BrickCompactCityPlan.DetailPavingColour(x, z);
        if (layoutVersion >= BrickCityPlan.CompactLayoutVersion) return BrickCompactCityPlan.PavingColour(x, z);
        if (layoutVersion >= BrickCityPlan.QualityLayoutVersion && QualitySkiGround(x, z)) return 1;
        if (layoutVersion >= BrickCityPlan.QualityLayoutVersion
            && BrickQualityCityPlan.TryPavingColour(x, z, out int qualityPaving))
            return qualityPaving;
        if (layoutVersion >= BrickCityPlan.IconicLayoutVersion
            && BrickShowcaseCityPlan.TryPavingColour(x, z, out int showcasePaving))
            return showcasePaving;
        bool recent = layoutVersion >= BrickCityPlan.RecentLayoutVersion && BrickRecentSetPlan.ContainsWorld(x, z);
        bool iconic = layoutVersion >= BrickCityPlan.IconicLayoutVersion && BrickIconicSetPlan.ContainsWorld(x, z);
        // A cell in none of the recent, iconic or spectacle plans falls back to the two-argument
        // overload.
        if (!recent && !iconic && (layoutVersion < BrickCityPlan.SpectacleLayoutVersion
            || !BrickSpectacleBuildingPlan.ContainsWorld(x, z)))
            return CityPavingColour(x, z);
        // If several plans contain the cell, the street list is chosen by the priority recent,
        // then iconic, then spectacle.
        BrickCityPlan.Street[] streets = recent ? RecentStreets
            : iconic ? IconicStreets : SpectacleStreets;
        int relX = x - Centre, relZ = z - Centre;
        // The first street containing the cell decides its colour. If no street contains it, the
        // result is 194.
        foreach (var street in streets)
        {
            if (!street.Contains(relX, relZ, 0)) continue;
            int alongStreet = street.AlongX ? relX : relZ;
            int acrossStreet = street.AlongX ? relZ : relX;
            bool nearCrossingStreet = false, hasMidblockStuds = false;
            // Only perpendicular streets whose span covers this cell's across position count.
            // Within 10 units of such a crossing there are no centre dashes, and at 12 to 15 units
            // away the midblock stud pattern is enabled.
            foreach (var crossing in streets)
            {
                if (crossing.AlongX == street.AlongX
                    || acrossStreet < crossing.Start || acrossStreet > crossing.End)
                    continue;
                int distance = Math.Abs(alongStreet - crossing.Axis);
                nearCrossingStreet |= distance <= 10;
                hasMidblockStuds |= distance >= 12 && distance <= 15;
            }
            // Addition binds tighter than &, so this tests whether across - Axis is even. Across =
            // Axis+2 gives 8 & 1 = 0 and colour 1.
            if (hasMidblockStuds && (acrossStreet - street.Axis + 6 & 1) == 0)
                return 1;
            // Dashes run six on and six off along the centre line. The double modulo handles
            // negative values: along -5 gives (-5+12)%12 = 7, which is not below 6, so the cell is
            // 26, while along 3 gives colour 1.
            if (!nearCrossingStreet && acrossStreet == street.Axis
                && (alongStreet % 12 + 12) % 12 < 6)
                return 1;
            return 26;
        }
        return 194;
    }

    /// <summary>
    /// Returns an overriding ground height, or null to leave the ground alone. Adding 0.5 measures
    /// from the cell centre.
    /// </summary>
    private static int? StrandGround(int x, int z, int ground)
    {
        float relX = x - BrickRealTownPlan.OriginX + 0.5f,
            relZ = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (relX is < 510 or > 840 || relZ is < 60 or > 280) return null;
        float rampGround = BrickRealTownPlan.StrandRampDistance(relX, relZ,
            out float rampCorridor);
        // Within 4.5 of the ramp, the height is the rounded corridor height. From 4.5 to 14 it
        // blends linearly back to ground: with corridor 20, ground 30 and distance 9.25, the
        // result is 20 + 10·4.75/9.5 = 25.
        if (rampGround < 14 && relX >= 535)
        {
            int corridorGround = (int)MathF.Round(rampCorridor);
            return rampGround < 4.5f ? corridorGround
                : (int)MathF.Round(corridorGround
                    + (ground - corridorGround) * (rampGround - 4.5f) / 9.5f);
        }
        float distance = BrickRealTownPlan.StrandBayDistance(relX, relZ);
        // A negative distance lies inside the bay, where the height falls one unit per 3.3 of
        // depth from 33, never below 30 and never above ground. For example, -7 gives 33-2 = 31.
        if (distance < 0)
            return Math.Min(ground, Math.Max(30, 33
                - (int)(-distance / 3.3f)));
        // Within 24 outside the bay, the height rises 0.3 per unit from StrandGround, capped at
        // ground.
        return distance < 24
            ? Math.Min(ground, BrickRealTownPlan.StrandGround
                + (int)(distance * 0.3f)) : null;
    }

    private static int? StrandColour(int x, int z, int ground)
    {
        float relX = x - BrickRealTownPlan.OriginX + 0.5f,
            relZ = z - BrickRealTownPlan.OriginZ + 0.5f;
        // This rectangle reaches relZ 445, further than the 280 used by StrandGround.
        if (relX is < 510 or > 840 || relZ is < 60 or > 445) return null;
        // Outside the strand region, only the ramp (colour 199 within 4.5) and the bay margin
        // (colour 5 within 20) are coloured.
        if (BrickRealTownPlan.RegionAtWorld(x, z) !=
            BrickRealTownPlan.StrandRegion)
            return relX >= 535 && BrickRealTownPlan.StrandRampDistance(relX, relZ,
                out _) < 4.5f ? 199
                : BrickRealTownPlan.StrandBayDistance(relX, relZ) < 20
                    ? 5 : null;
        // Inside the region the checks run in priority order: pool floor, sand, waterpark, the
        // band below relZ 256, and then the three lines beyond relZ 338.
        if (BrickRealTownPlan.StrandPoolFloor(relX, relZ) is not null)
            return 322;
        if (BrickRealTownPlan.StrandSandAt(relX, relZ)) return 5;
        if (BrickRealTownPlan.StrandWaterpark.Contains(
            (int)MathF.Floor(relX), (int)MathF.Floor(relZ)))
            return 194;
        if (relZ < 256)
            return relZ is >= 245 and < 253
                && relX < 706 ? 199
                    : 194;
        if (relX < 704
            && relZ >= 338)
        {
            // Each line is four units wide: 2 either side of relZ 372, relZ 406 or relX 640.
            if (MathF.Abs(relZ - 372) < 2 || MathF.Abs(relZ - 406) < 2
                || MathF.Abs(relX - 640) < 2) return 5;
        }
        return null;
    }

    private static int? StrandRiser(int x, int z)
    {
        float relX = x - BrickRealTownPlan.OriginX + 0.5f,
            relZ = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (relX is < 630 or > 815 || relZ is < 275 or > 440) return null;
        if (BrickRealTownPlan.RegionAtWorld(x, z) != BrickRealTownPlan.StrandRegion)
            return null;
        // Returns 1 when the cell or any of its eight neighbours has a pool floor, so the pool
        // gets a one-cell ring around it.
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (BrickRealTownPlan.StrandPoolFloor(relX + dx, relZ + dz) is not null)
                    return 1;
        return null;
    }

    /// <summary>
    /// Keeps trees out of the same rectangle StrandGround shapes. It uses a ramp margin of 9,
    /// narrower than the 14-unit blend, and a bay margin of 26, wider than the 24-unit slope.
    /// </summary>
    public static bool StrandClearOfTrees(int x, int z) {
        float relX = x - BrickRealTownPlan.OriginX + 0.5f,
            relZ = z - BrickRealTownPlan.OriginZ + 0.5f;
        return relX is >= 510 and <= 840 && relZ is >= 60 and <= 280
            && ((relX >= 535 && BrickRealTownPlan.StrandRampDistance(relX, relZ,
                    out _) < 9)
                || BrickRealTownPlan.StrandBayDistance(relX, relZ) < 26);
    }
    /// <summary>
    /// Returns Sand only where StrandSandAt holds inside a smaller rectangle. Everywhere else it
    /// returns null.
    /// </summary>
    public static BlockType? StrandFarBlock(int x, int z) {
        float relX = x - BrickRealTownPlan.OriginX + 0.5f;
        float relZ = z - BrickRealTownPlan.OriginZ + 0.5f;
        return relX is >= 560 and <= 840 && relZ is >= 100 and <= 260
            && BrickRealTownPlan.StrandSandAt(relX, relZ)
                ? BlockType.Sand : null;
    }

    /// <summary>
    /// Sends each planned feature to its builder by kind. A tree is pale when its cluster is
    /// "garden" or "bedroom", and any kind not listed here goes to ToyStoryGardenBank with the
    /// whole feature.
    /// </summary>
    private void AppendToyStoryDiscoveryGardens(WorldAttractionSite site) {
        foreach (var feature in BrickRealTownPlan.ToyStoryDiscoveryGardens)
            switch (feature.Kind) {
                case BrickRealTownPlan.ToyStoryGardenKind.Tree:
                    ToyStoryGardenTree(site, feature.X, feature.Z, feature.Cluster
                        is "garden" or "bedroom"); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Shrub:
                    ToyStoryGardenShrub(site, feature.X, feature.Z); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Mesa:
                    ToyStoryMesa(site, feature.X, feature.Z, 4, 3, 4, false); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Cactus:
                    ToyStoryGardenCactus(site, feature.X, feature.Z); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Picnic:
                    ToyStoryPicnic(site, feature.X, feature.Z); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Crates:
                    ToyStoryCrates(site, feature.X, feature.Z, feature.Colour); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Bunting:
                    ToyStoryBunting(site, feature.X, feature.Z); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Beacon:
                    ToyStoryBeacon(site, feature.X, feature.Z); break;
                case BrickRealTownPlan.ToyStoryGardenKind.Domino:
                    ToyStoryDomino(site, feature.X, feature.Z, feature.Turns); break;
                default:
                    ToyStoryGardenBank(site, feature); break;
            }
    }

    // A compact plant-pot stem with 45-degree foliage.
    private void ToyStoryGardenTree(WorldAttractionSite site, int x, int z, bool pale) {
        // The trunk has three segments at heights 1, 2.8 and 4.6, then two parts at 6.4 and 7.0
        // with a pair of parts between them.
        for (int i = 0; i < 3; i++)
            Centred(site, "30145", Bark, x, 1 + i * 1.8, z);
        for (int i = 0; i < 2; i++)
            Centred(site, "3003", Bark, x, 6.4 + i * .6, z);
        Centred(site, "3007", Bark, x, 5.8, z);
        Centred(site, "3007", Bark, x, 6.4, z, 1);
        // The outer layer points along the four axes at radius 2.5 and height 6.2. The inner layer
        // is turned 45 degrees, at radius 1.7 and height 6.8. The last Centred argument rises by
        // 90 per direction and starts at 90 or 135, so each tip turns with its layer.
        for (int i = 0; i < 4; i++) {
            double outer = i * Math.PI / 2, inner = outer + Math.PI / 4;
            Centred(site, "1751", 28, x + Math.Cos(outer) * 2.5, 6.2,
                z + Math.Sin(outer) * 2.5);
            Centred(site, "1751", 28, x + Math.Cos(inner) * 1.7, 6.8,
                z + Math.Sin(inner) * 1.7);
            Centred(site, "11477", 28,
                x + Math.Cos(outer) * 3.25, 6.2, z + Math.Sin(outer) * 3.25, 0, i * 90 + 90);
            Centred(site, "11477", 28,
                x + Math.Cos(inner) * 2.55, 6.8, z + Math.Sin(inner) * 2.55, 0, i * 90 + 135);
        }
        Centred(site, "1751", 28, x - .9, 7.2, z + .35);
        Centred(site, "1751", 28, x + .9, 7.2, z - .35);
        Centred(site, "1751", 28, x, 7.6, z);
        // Only this part switches to colour 28 for pale trees. Its mirror partner across the trunk
        // is always 141.
        Centred(site, "2423", pale ? 28 : 141,
            x - 1.15, 7.4, z + .5, 0, 25);
        Centred(site, "2423", 141, x + 1.15, 7.4, z - .5, 0, 205);
    }
}
