/*
 * Lays out an alpine lodge, fir trees and a fairground by making one Part call per piece at
 * site-local x, y and z, where one brick course is 0.6 high and one plate is 0.2. SetAlpineLodge
 * builds its storeys with SetChaletWalls, then adds the roof, gables, chimney, balcony and
 * furnishings at heights that depend on whether the lodge is tall. SetFir hands off to PlantTree
 * once the world's PartsLayoutVersion reaches 9, and otherwise stacks its own trunk and foliage.
 * SetFairground builds the ferris wheel, carousel and hedge maze on sites returned by
 * SetLocalSite, then adds kiosks, paths, lamp posts and trees on the parent site.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The footprint runs from x -7 to 7 and z -7 to 6. tall only adds the upper floor, stair and
    /// balcony and raises topBottom; accent colours the planters and the bricks above the door.
    /// </summary>
    private void SetAlpineLodge(WorldAttractionSite s, bool tall, int accent)
    {
        Floor(s, -7, -7, 8, 7, Bark);
        // The ground storey is seven courses from y 1, so its top plates sit at 1 + 7 × 0.6 = 5.2.
        SetChaletWalls(s, -7, -7, 8, 7, 5, 1, 7, true);
        // The roof starts one plate above the highest top plates: 5.2 + 0.2 = 5.4, or 9.6 + 0.2 =
        // 9.8 when a second storey starts at 5.4.
        double topBottom = tall ? 9.8 : 5.4;
        if (tall)
        {
            // The upper floor at y 5.2 leaves the stairwell at x 3 to 6, z -5 to 5 open. z >= 6
            // never holds in this loop, so over those columns only row z -6 is floored.
            for (int x = -6; x < 7; x++)
            for (int z = -6; z < 6; z++)
                if (x < 3 || z < -5 || z >= 6)
                    Part(s, "3022", Bark, x, 5.2, z);
            SetChaletWalls(s, -7, -7, 8, 7, Bark, 5.4, 7, true);
            // Each step rises one plate and moves half a stud back. Step 0 is at y 1, z 5.5 and
            // step 21 at y 5.2, z -5, level with the upper floor.
            for (int step = 0; step < 22; step++)
            for (int width = 3; width < 6; width++)
                Part(s, "3023", 1, width, 1 + step * 0.2, 5.5 - step * 0.5);
            // Posts stand on every third step on both sides of the stair. sy is one plate above
            // that step's tread: row 4 has its tread at 1.8 and its post base at 2.0.
            for (int row = 1; row < 21; row += 3)
            foreach (double x in new[] { 2.5, 6.5 })
            {
                double sy = 1.2 + row * 0.2, ty = 5.5 - row * 0.5;
                Part(s, "3005", 26, x, sy, ty);
                Part(s, "3005", 26, x, sy + 0.6, ty);
                Part(s, "3023", 26, x, sy + 1.2, ty, 1);
            }
            for (int x = -5; x < 4; x++)
            for (int z = 7; z < 10; z++)
                Part(s, "3022", Bark, x, 5.2, z);
            // The two posts at z 9 carry the balcony deck; their seven courses reach 4.6.
            foreach (int x in new[] { -6, 3 }) for (int row = 0; row < 7; row++)
                Part(s, "3062b", Bark, x, 1 + row * 0.6, 9);
            for (int x = -5; x < 4; x++)
                Part(s, "3003", Bark, x, 5.4, 9);
            for (int x = -5; x < 4; x += 2)
                Part(s, "3020", 1, x, 6, 9);
        }
        // Each course moves both slopes one stud inward and 0.6 up, from x -8 and 7 at course 0 to
        // x -1 and 0 at course 7. The ridge plate then sits at topBottom + 4.8, one course higher.
        for (int course = 0; course < 8; course++)
            for (int x = -8; x < 8; x += 2)
            {
                Part(s, "3037", course % 3 == 0 ? 1 : 26, -8 + course, topBottom + course * 0.6, x, 3);
                Part(s, "3037", course % 3 == 0 ? 1 : 26, 7 - course, topBottom + course * 0.6, x, 1);
            }
        for (int x = -8; x < 8; x += 2)
            Part(s, "3020", 1, -0.5, topBottom + 4.8, x, 1);
        // The gables at z -7 and 6 lose one stud at each end per level. On levels 1 and 2 the
        // cells with |x| < 2 are skipped, leaving a four-wide opening.
        for (int level = 0; level < 7; level++)
            foreach (int z in new[] { -7, 6 })
            for (int x = -6 + level; x <= 6 - level; x++)
                if ((level < 1 || level > 2 || Math.Abs(x) >= 2))
                    Part(s, "3003", Bark, x, topBottom + level * 0.6, z);
        // The eight-course chimney at x -5, z -3 gets its cap at the ridge height.
        for (int y = 0; y < 8; y++)
            Part(s, "3003", 194, -5, topBottom + y * 0.6, -3);
        Part(s, "3020", 1, -5.5, topBottom + 4.8, -3.5);
        for (int x = -8; x < 8; x += 2)
            Part(s, "3020", 1, x, 4.6, 7);
        foreach (int x in new[] { -7, 7 }) for (int y = 0; y < 6; y++)
            Part(s, "3062b", Bark, x, 1 + y * 0.6, 8);
        foreach (int x in new[] { -5, 4 })
        {
            Part(s, "3003", accent, x, 1, 7);
            Part(s, "2423", 28, x, 1.6, 7);
            foreach (double dx in new[] { 0.0, 0.5 }) Part(s, "6141", Apple, x + dx, 1.8, 7);
        }
        for (int x = -2; x < 2; x++)
            Part(s, "3003", accent, x, 4.2, 7);
        // The loop variable z supplies x here: two columns at x -6 and -3 on z -5, bridged at 3.4.
        foreach (int z in new[] { -6, -3 }) for (int y = 0; y < 4; y++)
            Part(s, "3003", 194, z, 1 + y * 0.6, -5);
        for (int z = -6; z <= -3; z++)
            Part(s, "3022", 194, z, 3.4, -5);
        Part(s, "3003", Apple, -5, 1, -5); Part(s, "6141", Apple, -4.5, 1.6, -5);
        // The table top at 1.8 rests on the bricks at x -5, z -3 and 0, and the seats at 2 face it
        // from x -3.75.
        for (int z = -4; z < 0; z++)
            Part(s, "3022", Bark, -4, 1.8, z);
        foreach (int z in new[] { -3, 0 })
            Part(s, "3003", Bark, -5, 1, z);
        // z supplies x again: two courses of round bricks at z -8.5, behind the back wall.
        for (int z = -6; z <= -3; z++)
        {
            Part(s, "3062b", Bark, z, 1, -8.5);
            Part(s, "3062b", Bark, z, 1.6, -8.5);
        }
        foreach (int z in new[] { -3, -1 })
        {
            Part(s, "35381", Bark, -3.75, 2, z + 0.25);
            Part(s, "6141", 1, -4.5, 2, z + 0.25);
            Part(s, "6141", 1, -4.5, 2.2, z + 0.25);
        }
        foreach (double x in new[] { -2.5, 2.5 })
        {
            Part(s, "3005", 26, x, 3.2, 7.5); Part(s, "6141", 1, x, 3.8, 7.5); Part(s, "3039", Apple, x - 0.25, 4, 7.25);
        }
        // This row is at y 0.8, the height of the fairground path tiles.
        for (int x = -8; x <= 8; x += 2)
            Part(s, "3031", 1, x, .8, 10);
    }
    /// <summary>
    /// The wall covers the half-open ranges [x0, x1) and [z0, z1). The openings are tested against
    /// fixed local coordinates, not against x0 and z0, so they only line up with the shutters
    /// placed below when the footprint sits around the origin.
    /// </summary>
    private void SetChaletWalls(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour, double bottom, int courses, bool entrance)
    {
        for (int course = 0; course < courses; course++)
        {
            foreach (int z in new[] { z0, z1-1 })
                for (int x = x0; x < x1; x++)
                {
                    // entryGap is a three-wide, five-course door at x -1 to 1 in the z1 - 1 wall,
                    // open only when entrance is set. roofGap opens courses 2 to 4 at x -5..-4 and
                    // 4..5 in both walls.
                    bool entryGap = z == z1-1 && course < 5 && Math.Abs(x) <= 1, roofGap = course >= 2 && course <= 4 && ((x >= -5 && x <= -4) || (x >= 4 && x <= 5));
                    if (!(entrance && entryGap) && !roofGap)
                        Part(s, "3003", colour, x, bottom + course * .6, z);
                }
            // The side walls skip z0 and z1 - 1, so no corner cell gets a second brick.
            foreach (int x in new[] { x0, x1-1 })
                for (int z = z0+1; z < z1-1; z++)
                {
                    bool windowGap = course >= 2 && course <= 4 && ((z >= -3 && z <= -2) || (z >= 2 && z <= 3));
                    if (!windowGap)
                        Part(s, "3003", colour, x, bottom + course * .6, z);
                }
        }
        foreach (int z in new[] { z0, z1-1 }) foreach (int x in new[] { -5, 4 })
        {
            // Front/back shutters.
            Part(s, "60581", 40, x, bottom + 1.2, z==z0?z:z+.5, z==z0?2:0);
            // The jambs start at bottom + 1.2, which is course 2, and rise three courses, so they
            // match the openings. The plates at bottom + 1.0 and 3.0 close the bottom and top.
            foreach (double dx in new[] { x-.5, x+2 }) for (int y = 0; y < 3; y++)
                Part(s, "3005", 1, dx, bottom+1.2+y*.6, z-.25);
            Part(s, "3020", 1, x, bottom+1.0, z-.25); Part(s, "3020", 1, x, bottom+3.0, z-.25);
            foreach (int dx in new[] { x-1, x+2 }) for (int y = 0; y < 3; y++)
                Part(s, "3005", 26, dx, bottom+1.2+y*.6, z+.25);
        }
        // The frame sits at x - 0.25 on the x0 wall and at x + 0.75 on the x1 - 1 wall. The panel
        // rotation switches between 1 and 3 to match.
        foreach (int x in new[] { x0, x1-1 }) foreach (int z in new[] { -3, 2 })
        {
            // Side shutters, with their frame on the exterior wall face.
            Part(s, "60581", 40, x==x0?x:x+.5, bottom+1.2, z, x==x0?1:3);
            foreach (double dz in new[] { z-.5, z+2 }) for (int y = 0; y < 3; y++)
                Part(s, "3005", 1, x==x0?x-.25:x+.75, bottom+1.2+y*.6, dz);
            Part(s, "3010", 1, x==x0?x-.25:x+.75, bottom+1.0, z, 1); Part(s, "3010", 1, x==x0?x-.25:x+.75, bottom+3.0, z, 1);
        }
        // Paired top plates sit half a stud apart at bottom + courses × 0.6, on the z walls only.
        for (int x = x0; x < x1; x += 2)
            foreach (int z in new[] { z0, z1-1 }) foreach (double dx in new[] { 0.0, .5 })
                Part(s, "3710", Bark, x, bottom+courses*.6, z+dx);
    }
    private void SetFir(WorldAttractionSite s, int x, int z, double bottom, int tiers)
    {
        // The seed mixes the site position with x × 3 and z × 5, so one spot keeps the same tree.
        // Five or more tiers pass 2 instead of 1.
        if (_world.PartsLayoutVersion >= 9)
        {
            PlantTree(s, x, bottom, z, new TreeSpec(TreeKind.Fir, Hash(s.X + x * 3, s.Z + z * 5),
                tiers >= 5 ? 2 : 1, true, 0, -1));
            return;
        }
        // The trunk has two courses per tier. With 4 tiers it tops out at bottom + 4.2, the tiers
        // sit at bottom + 1.2, 2.0, 2.8 and 3.6, and the top piece at bottom + 4.4.
        for (int course = 0; course < tiers * 2; course++)
            Part(s, "3062b", Bark, x, bottom + course * .6, z);
        for (var tier = 0; tier < tiers; tier++)
        {
            double y = bottom + 1.2 + tier * .8;
            // The top two tiers use "2423" and the rest use "2417", each laid in four rotations
            // around x - 1, z - 1.
            foreach (int dz in new[] { 0, 1, 2, 3 })
                Part(s, tier < tiers - 2 ? "2417" : "2423", 28, x - 1, y, z - 1, dz);
            // Slopes give the effect of foliage bending outwards.
            foreach (int dz in new[] { 0, 2 })
                Part(s, "3039", 1, x - .5, y + .2, z - .5, dz);
        }
        Part(s, "6141", 1, x, bottom + 1.2 + tiers * .8, z);
    }
    private void SetFairground(WorldAttractionSite s)
    {
        // Each attraction is built in the frame of the site returned for its offset: (38, -7),
        // (-38, -7) and (0, -43).
        SetFerrisWheel(SetLocalSite(s, "friends-wheel-41130", 38, -7));
        SetCarousel(SetLocalSite(s, "creator-carousel-10257", -38, -7));
        SetHedgeMaze(SetLocalSite(s, "garden-maze", 0, -43));
        foreach (int x in new[] { -39, 28 })
        {
            // Each kiosk stands at z 21 to 25, just behind its bench at z 26.
            SetTicketKiosk(s, x, 21, x<0 ? Apple : 23);
            RichBench(s, x, 26, Bark);
        }
        // Path tiles at 0.8 cover z 27 to 30, with side paths at x ±27 and an extension out to x
        // 80.
        for (int x = -48; x < 51; x++) for (int z = 27; z < 31; z++) Part(s, "3068b", 194, x, .8, z);
        for (int z = -18; z <= 27; z++)
            foreach (int x in new[] { -27, 27 }) Part(s, "3068b", 194, x, .8, z);
        for (int x = 50; x <= 80; x++)
            for (int z = 27; z < 31; z++) Part(s, "3068b", 194, x, .8, z);
        foreach (int x in new[] { -47, -26, 26, 48 })
        {
            for (int y = 0; y < 9; y++) Part(s,"3062b",26,x,1+y*.6,29);
            Part(s, "4032a", 1, x - .25, 6.4, 28.75);
            Part(s, "3003", 24, x - .5, 6.6, 28.5);
            Part(s, "3037", 26, x - 1, 7.2, 28.5);
        }
        foreach (int x in new[] { -49, 49 }) foreach (int z in new[] { -29, 10 })
        {
            CityTree(s, x, z, false);
            Part(s, "3003", 1, x - 1, 1, z + 2); Part(s, "2423", 28, x - 1, 1.6, z + 2); Part(s, "6141", Apple, x - .5, 1.8, z + 2.5);
        }
    }
    private void SetFerrisWheel(WorldAttractionSite s)
    {
        Floor(s, -13, -5, 14, 6, 194);
        foreach (int z in new[] { -3, 3 })
        {
            // Each A-frame leg moves 0.3 inward per course, from x ±8 at y 1 to ±0.8 at y 15.4,
            // just under the hub block at 16.
            for (int y = 0; y < 25; y++)
                foreach (int sx in new[] { -1, 1 })
                    Part(s, "3005", Apple, sx*(8-y*.3), 1+y*.6, z);
            Part(s, "3003", 194, -.5, 16, z-.5);
        }
        // The rim is a radius-11 circle around (0, 16), sampled 240 times on a grid of half studs
        // by courses. Rounding sends nearby angles to the same cell, and the set keeps only the
        // first. Angle 0 gives (0, 45), a brick at y 27; a quarter turn gives (22, 27), a brick at
        // x 11, y 16.2.
        var ring = new HashSet<(int X,int Y)>();
        for (int i = 0; i < 24*10; i++)
        {
            double angle = i*Math.PI*2/240;
            int dx = (int)Math.Round(Math.Sin(angle)*22), y=(int)Math.Round((16+Math.Cos(angle)*11)/.6);
            if (ring.Add((dx,y)))
                foreach (double z in new[] { -.5, .5 })
                    Part(s, "3005", 1, dx*.5, y*.6, z);
        }
        for (int spoke = 0; spoke < 8; spoke++)
        {
            double angle = spoke*Math.PI*2/8;
            var path = new HashSet<(int X,int Y)>();
            // Each spoke samples from the hub out to radius 10.8 on the same grid, with its own
            // set of cells, and lies at z 0 between the rim layers at z ±0.5.
            for (double r=0; r<10.8; r+=.35)
            {
                int ringX = (int)Math.Round(Math.Sin(angle)*r*2), h = (int)Math.Round((16+Math.Cos(angle)*r)/.6);
                if (path.Add((ringX,h))) Part(s, "3005", 1, ringX*.5, h*.6, 0);
            }

            // Gondola hanging from the wheel rim: seat, sides and canopy.
            double cx=Math.Round(Math.Sin(angle)*11*2)*.5, cy=Math.Round((16+Math.Cos(angle)*11)*5)*.2;
            // cx and cy are the rim point snapped to half studs and plates, so spoke 0 gives cx 0
            // and cy 27. Spokes 0, 3 and 6 are Apple, 1, 4 and 7 are colour 23, and 2 and 5 are
            // colour 24.
            int car = spoke%3==0 ? Apple : spoke%3==1 ? 23 : 24;
            // The gondola's seat layer sits 1.2 below cy, its posts are on the z 1 side and its
            // canopy slopes at cy + 2 are on the z -1 side.
            for (int col=0; col<3; col++)
                for (int z=-1; z<=1; z++)
                    Part(s, "3022", car, cx + col - 1, cy - 1.2, z);
            foreach (double sx in new[] { cx-1, cx+1 })
                foreach (int z in new[] { -1, 1 })
                    Part(s, "3003", car, sx, cy - 1, z);
            foreach (double sx in new[] { cx-1, cx+1 })
                for (int y = 0; y < 4; y++)
                    Part(s, "3005", 1, sx, cy - .4 + y * .6, 1);
            for (int x = -1; x <= 1; x++)
                Part(s, "3039", Apple, cx + x, cy + 2, -1);
        }
        Part(s, "4032a", 1, -.25, 16, 0);
        RichFence(s, -13, 5, 14, 5, Apple);
    }
    /// <summary>
    /// The kiosk spans x to x + 5 and z to z + 4, six courses from y 1.
    /// </summary>
    private void SetTicketKiosk(WorldAttractionSite s, int x, int z, int colour)
    {
        // Kiosk frame with a counter opening.
        for (int tier = 0; tier < 6; tier++)
        {
            for (int dx = 0; dx < 6; dx++)
            {
                // The front wall at z leaves a counter opening at dx 2 and 3 over courses 2 to 4.
                if (!(tier >= 2 && tier <= 4 && dx >= 2 && dx <= 3))
                    Part(s, "3003", colour, x + dx, 1+tier*.6, z);
                // Above course 0, the z + 4 wall has only its corners, so that side stays open.
                if (dx==0 || dx==5 || tier<1)
                    Part(s,"3003",colour,x+dx,1+tier*.6,z+4);
            }
            for (int dz=1; dz<4; dz++) foreach(int dx in new[]{0,5})
                Part(s,"3003",colour,x+dx,1+tier*.6,z+dz);
        }
        // The panel sits at 2.2, the bottom course of the counter opening.
        Part(s,"60581",40,x+2,2.2,z,2); // shop sign panel
        foreach(int dx in new[]{1,3})
        {
            Part(s,"60581",40,x+dx,2.8,z+4.5);
            Part(s,"3020",1,x+dx,2.0,z+4); Part(s,"3010",1,x+dx,4.6,z+4.5);
        }
        // The plate rows alternate between colour 1 and the kiosk colour along z.
        for (int dx=0; dx<6; dx+=2) for(int y=0;y<5;y++) Part(s,"3020",y%2==0?1:colour,x+dx,4.8,z+y);
        foreach(int dx in new[]{0,5})
        {
            Part(s,"3062b",26,x+dx,2.2,z+5.5); Part(s,"6141",1,x+dx,2.8,z+5.5);
        }
        // Wedge canopy over the ticket counter.
        foreach(double dx in new[]{x+1.5,x+3.5})
        {
            Part(s,"35381",Bark,dx,2.2,z+4.25); Part(s,"6141",1,dx+.5,2.2,z+4.25);
        }
    }
    /// <summary>
    /// The turntable keeps every cell with x² + z² ≤ 112, about radius 10.6. So (10, 3), at 109, is
    /// kept and (10, 4), at 116, is not. The colours alternate with the parity of |x| + |z|.
    /// </summary>
    private void SetCarousel(WorldAttractionSite s)
    {
        // Turntable, centre column and canopy poles.
        for (int x = -11; x <= 11; x++) for (int z = -11; z <= 11; z++)
            if (x*x+z*z<=112) Part(s, "3068b", (Math.Abs(x)+Math.Abs(z))%2==0 ? 1 : 23, x, 1, z);
        for (int y = 0; y < 12; y++) Part(s, "3003", 1, 0, 1.2+y*.6,0);
        // The nine-course poles reach 6.0, one course below the roof's first ring at 6.6.
        foreach (var p in new[] { (-7,-6), (7,-6), (-7,6), (7,6) })
            for (int y = 0; y < 9; y++) Part(s, "3062b", Bark, p.Item1, 1.2+y*.6, p.Item2);
        // Stepped roof of slopes.
        for (int ring = 0; ring < 9; ring++)
        {
            // Each ring is one stud narrower and one course higher, from span 11 at 6.6 to span 3
            // at 11.4. The x sides skip the corners the z sides already placed.
            int span = 11 - ring;
            for (int x = -span; x <= span; x++)
            foreach (int side in new[] { -span, span })
                Part(s, "3039", (x+ring)%3==0?Apple:1, x, 6.6+ring*.6, side, side<0?0:2);
            for (int z = -span+1; z < span; z++)
            foreach (int side in new[] { -span, span })
                Part(s, "3039", (z+ring)%3==0?Apple:1, side, 6.6+ring*.6, z, side<0?3:1);
        }
        // Four horses, each on its own pole.
        foreach (var h in new[] { (-5,-3), (5,-3), (-5,3), (5,3) })
        {
            // Horses on the negative-x side are colour 24 and the others are Apple; each pole runs
            // six courses from 2.2.
            int horse = h.Item1<0?24:Apple;
            Part(s,"3020",horse,h.Item1,1.4,h.Item2);
            foreach(int sx in new[]{0,1})Part(s,"3003",horse,h.Item1+sx,1.6,h.Item2);
            Part(s,"3039",Apple,h.Item1+1,2.2,h.Item2);
            Part(s,"3003",1,h.Item1+1,2.8,h.Item2);
            for (int y=0;y<6;y++) Part(s,"3062b",194,h.Item1+.5,2.2+y*.6,h.Item2);
        }
        // Entry steps and crown.
        for (int x = 0; x < 2; x++)
        for (int z = -3; z <= 3; z++)
            Part(s, "3022", 1, z, 0.8 + x * 0.2, 11 - x);
        // In the step loop above, x counts the two steps and z supplies x: step 0 is at y 0.8, z
        // 11. The crown rises above the top ring.
        for (int y = 0; y < 5; y++) Part(s, "3062b", Bark, 0, 12+y*.6,0);
        Part(s, "6141", Apple, 0, 15, 0);
    }
}
