/*
 * Declares the built-in structure shapes of the StructureRegistry class inside its static
 * constructor, which the runtime runs once before the class is first used. Each shape goes to Add
 * as three things: a display name, a BlockType, and a lambda over w, x, y and z. Inside each
 * lambda every coordinate is an offset from the anchor x, y, z, so a shape can be placed anywhere.
 * The lambdas are built only from calls to S, Quad, Col, Box, Plate, Walls and Spike, issued
 * strictly in source order. The larger buildings follow one order: prepare the ground and an Air
 * volume, raise the shell, then carve openings and add interiors and details. As a result, later
 * calls often address cells that earlier calls already covered.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Core;

/// <summary>
/// De bouwwerken van de pixelstad als simpele voxel-vormen.
/// Elke bouwvorm schrijft zijn blokken via IBlockSink.
/// </summary>
public static partial class StructureRegistry
{
    // Vaste plekken om structuren in te planten.
    private static readonly (int X, int Z)[] AttractionSpiral = {
        (-2,-2),(-1,-2),(0,-2),(1,-2),(2,-2),(2,-1),(2,0),(2,1),(2,2),
        (1,2),(0,2),(-1,2),(-2,2),(-2,1),(-2,0),(-2,-1)
    };

    /// <summary>
    /// Runs once, before the first access to any StructureRegistry member, and issues every Add
    /// call below in source order. An exception escaping this constructor surfaces as a
    /// TypeInitializationException and leaves the type unusable for the rest of the process, so
    /// every Add call and every call after the list has to complete.
    /// </summary>
    static StructureRegistry()
    {
        Add("Paard", BlockType.OakLog, (w,x,y,z) => {
            // Paard pairs one Quad call with a Col of length 3 that starts at y+5 on x+2. It then
            // makes one S call at y+8 on the same x+2, z, which is the column start plus its
            // length argument (5 + 3).
            Quad(w,x,y,z,3,4,2,2,BlockType.OakLog,BlockType.OakLog); Col(w,x+2,y+5,z,3,BlockType.OakLog); S(w,x+2,y+8,z,BlockType.OakLog);
        });
        // Koe is the only animal here that passes two different BlockTypes to Quad (WoolWhite,
        // then OakLog). It adds a 2x2 Box at x+2..x+3, y+4..y+5 in the z plane, then places two
        // Dirt cells at (x, y+5, z) and (x+1, y+4, z+1).
        Add("Koe", BlockType.WoolWhite, (w,x,y,z) => { Quad(w,x,y,z,3,4,2,2,BlockType.WoolWhite,BlockType.OakLog); Box(w,x+2,y+4,z,x+3,y+5,z,BlockType.WoolWhite); S(w,x,y+5,z,BlockType.Dirt); S(w,x+1,y+4,z+1,BlockType.Dirt); });
        // Varken, Schaap and Grote Hond use the same Box at x+2..x+3, y+3..y+4 in the z plane.
        // Varken and Grote Hond pass 2,4,2,2 to Quad; Schaap passes 2,4,3,3 and gives Stone as the
        // second BlockType.
        Add("Varken", BlockType.WoolPink, (w,x,y,z) => { Quad(w,x,y,z,2,4,2,2,BlockType.WoolPink,BlockType.WoolPink); Box(w,x+2,y+3,z,x+3,y+4,z,BlockType.WoolPink); });
        Add("Schaap", BlockType.WoolWhite, (w,x,y,z) => { Quad(w,x,y,z,2,4,3,3,BlockType.WoolWhite,BlockType.Stone); Box(w,x+2,y+3,z,x+3,y+4,z,BlockType.WoolWhite); });
        // Eend uses no Quad. Its base is a Box three wide on x and z (x-1..x+1, z-1..z+1) and two
        // layers high (y..y+1). A Col of 2 starts at (x, y+2, z+1), and WoolOrange sits one step
        // further along +z at (x, y+2, z+2).
        Add("Eend", BlockType.WoolYellow, (w,x,y,z) => { Box(w,x-1,y,z-1,x+1,y+1,z+1,BlockType.WoolYellow); Col(w,x,y+2,z+1,2,BlockType.WoolYellow); S(w,x,y+2,z+2,BlockType.WoolOrange); });
        // Grote Kat's Box has equal x bounds, so it is a single column at x+2 covering y+3..y+4.
        // The extra Col of 3 sits at x-2, on the opposite side of the anchor, starting at the same
        // height y+3.
        Add("Grote Kat", BlockType.WoolOrange, (w,x,y,z) => { Quad(w,x,y,z,2,4,2,2,BlockType.WoolOrange,BlockType.WoolOrange); Box(w,x+2,y+3,z,x+2,y+4,z,BlockType.WoolOrange); Col(w,x-2,y+3,z,3,BlockType.WoolOrange); });
        Add("Grote Hond", BlockType.Dirt, (w,x,y,z) => { Quad(w,x,y,z,2,4,2,2,BlockType.Dirt,BlockType.Dirt); Box(w,x+2,y+3,z,x+3,y+4,z,BlockType.Dirt); });
        Add("Draak", BlockType.WoolGreen, (w,x,y,z) => {
            // Draak's Box spans x+3..x+4 and y+4..y+6. The Ruby call lands one above its top layer
            // at (x+4, y+7, z), on the Box's outer column.
            Quad(w,x,y,z,3,6,2,3,BlockType.WoolGreen,BlockType.WoolGreen); Box(w,x+3,y+4,z,x+4,y+6,z,BlockType.WoolGreen); S(w,x+4,y+7,z,BlockType.Ruby);
            // A flat Box one layer thick at y+7, spanning x-1..x+1 and z-2..z+2: 3 × 5 = 15 cells,
            // wider on z than on x.
            Box(w,x-1,y+7,z-2,x+1,y+7,z+2,BlockType.WoolGreen);
        });
        // Walvis's body Box covers x-3..x+3, y..y+2 and z-1..z+1, which is 7 × 3 × 3 = 63 cells.
        // The WoolBlue cell at (x-3, y+3, z) sits one above the body at the x-3 end. The Diamond
        // at (x+3, y+1, z) addresses a cell the Box already spans, in the middle of the x+3 face.
        Add("Walvis", BlockType.WoolBlue, (w,x,y,z) => { Box(w,x-3,y,z-1,x+3,y+2,z+1,BlockType.WoolBlue); S(w,x-3,y+3,z,BlockType.WoolBlue); S(w,x+3,y+1,z,BlockType.Diamond); });
        // Dolfijn's Box has equal z bounds, so it is one cell thick: x-2..x+2 at y+1..y+2. Extra
        // cells sit at the top centre (y+3) and under the x-2 end at y.
        Add("Dolfijn", BlockType.Diamond, (w,x,y,z) => { Box(w,x-2,y+1,z,x+2,y+2,z,BlockType.Diamond); S(w,x,y+3,z,BlockType.Diamond); S(w,x-2,y,z,BlockType.Diamond); });
        // Schildpad puts a Plate of size 2 at y and a 3x3x2 StoneBricks Box on it (y+1..y+2). The
        // WoolGreen at (x+2, y+1, z) sits beside that Box at its lower layer, on the Plate's x+2
        // edge.
        Add("Schildpad", BlockType.WoolGreen, (w,x,y,z) => { Plate(w,x,y,z,2,BlockType.WoolGreen); Box(w,x-1,y+1,z-1,x+1,y+2,z+1,BlockType.StoneBricks); S(w,x+2,y+1,z,BlockType.WoolGreen); });
        // Beer repeats the Varken layout with Quad arguments 2,4,3,3 and raises the Box one level,
        // to y+4..y+5.
        Add("Beer", BlockType.Chocolate, (w,x,y,z) => { Quad(w,x,y,z,2,4,3,3,BlockType.Chocolate,BlockType.Chocolate); Box(w,x+2,y+4,z,x+3,y+5,z,BlockType.Chocolate); });
        // Olifant's Col of 3 starts at (x+4, y+4, z), which is inside the x+3..x+4, y+4..y+6 range
        // of the Box issued just before it.
        Add("Olifant", BlockType.Stone, (w,x,y,z) => { Quad(w,x,y,z,4,5,3,3,BlockType.Stone,BlockType.Stone); Box(w,x+3,y+4,z,x+4,y+6,z,BlockType.Stone); Col(w,x+4,y+4,z,3,BlockType.Stone); });
        // Giraf's Col of 5 starts at (x+1, y+6, z) and the last S call is at y+11, which is again
        // the start plus the length argument (6 + 5).
        Add("Giraf", BlockType.WoolYellow, (w,x,y,z) => { Quad(w,x,y,z,4,3,2,2,BlockType.WoolYellow,BlockType.WoolYellow); Col(w,x+1,y+6,z,5,BlockType.WoolYellow); S(w,x+1,y+11,z,BlockType.WoolYellow); });
        // Konijn (groot) is a 3x3x3 Box (y..y+2) with two Cols of 3 starting at y+3, at x and x+1
        // on the same z.
        Add("Konijn (groot)", BlockType.WoolWhite, (w,x,y,z) => { Box(w,x-1,y,z-1,x+1,y+2,z+1,BlockType.WoolWhite); Col(w,x,y+3,z,3,BlockType.WoolWhite); Col(w,x+1,y+3,z,3,BlockType.WoolWhite); });

        // -------- gebouwen --------
        Add("Huisje", BlockType.OakPlanks, (w,x,y,z) => {
            // Prepares a 9x9 site (dx and dz from -4 to 4). Each column gets one Grass call at
            // y-1, Dirt for y-2 down to y-7, and Air from y up to y+7. That is 1 + 6 + 8 = 15
            // calls per column, or 81 × 15 = 1215 calls before any wall. Every later call in
            // Huisje stays inside this footprint and within y-1..y+6.
            for (int dx=-4;dx<=4;dx++) for (int dz=-4;dz<=4;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=7;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The Walls span is 7x7 (±3), from y to y+3. The two Air calls at (x, y, z+3) and (x,
            // y+1, z+3) come after it, leaving an opening one wide and two high in the z+3 side.
            // The three Glass calls sit at y+1 in the x-3, x+3 and z-3 sides.
            Walls(w,x-3,y,z-3,x+3,y+3,z+3,BlockType.OakPlanks);
            // This Plate at y-1 uses size 3, the same ±3 as the walls, and is issued after the
            // Grass calls for that layer, so the inner footprint ends with OakPlanks as its last
            // call.
            Plate(w,x,y-1,z,3,BlockType.OakPlanks);
            S(w,x,y,z+3,BlockType.Air); S(w,x,y+1,z+3,BlockType.Air);
            S(w,x-3,y+1,z,BlockType.Glass); S(w,x+3,y+1,z,BlockType.Glass); S(w,x,y+1,z-3,BlockType.Glass);
            // Furniture at floor level y in the x-2, z-2 corner: two WoolRed cells along x and one
            // WoolWhite cell toward the centre on z.
            S(w,x-2,y,z-2,BlockType.WoolRed); S(w,x-1,y,z-2,BlockType.WoolRed); S(w,x-2,y,z-1,BlockType.WoolWhite);
            // Each of these lines stacks two cells at y and y+1 in one interior spot. The only one
            // inside the ±2 interior on the z-2 side is the Bookshelf pair at x+2.
            S(w,x+1,y,z,BlockType.OakLog); S(w,x+1,y+1,z,BlockType.OakPlanks);
            S(w,x+2,y,z-2,BlockType.Bookshelf); S(w,x+2,y+1,z-2,BlockType.Bookshelf);
            S(w,x-2,y,z+2,BlockType.Bricks); S(w,x-2,y+1,z+2,BlockType.Lantern);
            // Three roof layers whose Plate size shrinks by one per level: size 3 at y+4 (one
            // above the y+3 wall top), then 2 at y+5 and 1 at y+6.
            Plate(w,x,y+4,z,3,BlockType.WoolRed); Plate(w,x,y+5,z,2,BlockType.WoolRed); Plate(w,x,y+6,z,1,BlockType.WoolRed);
            // Repeats the Bricks-and-Lantern pair at (x-2, z+2), one storey higher at y+4 and y+5.
            // Both offsets lie within the size 3 and size 2 roof Plates issued just before, so
            // these calls come after the Plate calls for the same cells.
            S(w,x-2,y+4,z+2,BlockType.Bricks); S(w,x-2,y+5,z+2,BlockType.Lantern);
            // Both cells are at z+4, one step outside the z+3 side, flanking the two-high opening
            // at x: the flower at x-1 and the Sign at x+1.
            S(w,x-1,y,z+4,BlockType.FlowerRed); S(w,x+1,y,z+4,BlockType.Sign);
        });
        Add("Toren", BlockType.StoneBricks, (w,x,y,z) => {
            // Toren's shell is a 5x5 Walls span (±2) from y to y+9; unlike Huisje it gets no site
            // preparation first.
            Walls(w,x-2,y,z-2,x+2,y+9,z+2,BlockType.StoneBricks);
            // dx takes -2, 0 and 2, and each pass places two cells at y+10, one on the z-2 side
            // and one on the z+2 side. That gives six cells on those two sides only, with none on
            // the x sides.
            for(int dx=-2;dx<=2;dx+=2){S(w,x+dx,y+10,z-2,BlockType.StoneBricks);S(w,x+dx,y+10,z+2,BlockType.StoneBricks);}
            // Opening one wide and two high in the z-2 side, at y and y+1.
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
            S(w,x+2,y+5,z,BlockType.Glass); S(w,x-2,y+7,z,BlockType.Glass);
            // Plate of size 1 under the anchor at y-1, covering the 3x3 inside the ±2 shell.
            Plate(w,x,y-1,z,1,BlockType.OakPlanks);
            // The nine StoneBricks calls across this line and the next climb one level per call,
            // from y to y+8, while walking the ring of cells around (x, z): (-1,-1), (0,-1),
            // (1,-1), (1,0), (1,1), (0,1), (-1,1), (-1,0), then back at (-1,-1) on y+8. The centre
            // column (x, z) is never given a step.
            S(w,x-1,y,z-1,BlockType.StoneBricks); S(w,x,y+1,z-1,BlockType.StoneBricks); S(w,x+1,y+2,z-1,BlockType.StoneBricks); S(w,x+1,y+3,z,BlockType.StoneBricks);
            S(w,x+1,y+4,z+1,BlockType.StoneBricks); S(w,x,y+5,z+1,BlockType.StoneBricks); S(w,x-1,y+6,z+1,BlockType.StoneBricks); S(w,x-1,y+7,z,BlockType.StoneBricks); S(w,x-1,y+8,z-1,BlockType.StoneBricks);
            // The Lantern at (x, y+11, z) is one level above the y+10 row of battlement cells; the
            // other Lantern stands at floor level in the x+1, z+1 corner.
            S(w,x+1,y,z+1,BlockType.Lantern); S(w,x,y+11,z,BlockType.Lantern);
        });
        Add("Kasteel", BlockType.StoneBricks, (w,x,y,z) => {
            // A 15x15 site (±7). Each column gets Grass at y-1, Dirt for y-2..y-7 and Air for
            // y..y+13: 225 columns × 21 calls = 4725 calls.
            for(int dx=-7;dx<=7;dx++) for(int dz=-7;dz<=7;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=13;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The outer shell spans ±6 and runs from y to y+6, one cell inside the ±7 site edge.
            Walls(w,x-6,y,z-6,x+6,y+6,z+6,BlockType.StoneBricks);
            // Air over the 11x11 interior (±5), from y to y+10. It is issued after the outer Walls
            // and stops one short of the ±6 ring, and it reaches four levels above the y+6 wall
            // top.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++)for(int h=0;h<=10;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Each corner gets a 3x3 Walls span centred on (±6, ±6), from y to y+9 (written
            // y+6+3). Each tower therefore straddles one corner of the outer ring and rises three
            // levels above it.
            foreach(var (cx,cz) in new[]{(-6,-6),(6,-6),(-6,6),(6,6)})Walls(w,x+cx-1,y,z+cz-1,x+cx+1,y+6+3,z+cz+1,BlockType.StoneBricks);
            // The gate is an opening in the z+6 side, three wide (dx -1..1) and four high
            // (y..y+3).
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+6,BlockType.Air);
            S(w,x,y+2,z-6,BlockType.Glass); S(w,x-6,y+2,z,BlockType.Glass); S(w,x+6,y+2,z,BlockType.Glass);
            // dx steps by 2 from -6 to 6, so each of the four sides gets seven cells at y+7. The
            // four corners (±6, ±6) are reached by two of the four calls each.
            for(int dx=-6;dx<=6;dx+=2){S(w,x+dx,y+6+1,z-6,BlockType.StoneBricks);S(w,x+dx,y+6+1,z+6,BlockType.StoneBricks);S(w,x-6,y+6+1,z+dx,BlockType.StoneBricks);S(w,x+6,y+6+1,z+dx,BlockType.StoneBricks);}
            // The walkway is one cell inside the wall, at ±5, on y+6, the same level as the wall
            // top. The offsets run only from -4 to 4, so the four (±5, ±5) corner cells are not
            // part of it.
            for(int dx=-4;dx<=4;dx++){S(w,x+dx,y+6,z-5,BlockType.OakPlanks);S(w,x+dx,y+6,z+5,BlockType.OakPlanks);S(w,x-5,y+6,z+dx,BlockType.OakPlanks);S(w,x+5,y+6,z+dx,BlockType.OakPlanks);}
            // The stair runs through S(x-5+i, y+i, z+h) for i from 0 to 5 and h from 2 to 4. That
            // makes a flight three cells wide on z that starts at (x-5, y) and ends at (x, y+5),
            // one level below the y+6 walkway.
            for(int i=0;i<6;i++)for(int h=2;h<=4;h++)S(w,x-5+i,y+i,z+h,BlockType.StoneBricks);
            // A GiftBox on an OakLog in the x+3, z-3 corner. The Kist sits in the diagonally
            // opposite x-3, z+3 corner.
            S(w,x+3,y,z-3,BlockType.OakLog); S(w,x+3,y+1,z-3,BlockType.GiftBox);
            S(w,x-3,y,z+3,BlockType.Kist);
            // The 3x3 WoolRed around the anchor at y-1 comes after the Grass calls for those same
            // cells from the site loop.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y-1,z+dz,BlockType.WoolRed);
            S(w,x-4,y,z-4,BlockType.FlowerYellow); S(w,x+4,y,z-4,BlockType.FlowerBlue);
            S(w,x-3,y+1,z-3,BlockType.Lantern); S(w,x+3,y+1,z+3,BlockType.Lantern);
            // On the (6, 6) tower, a Col of 2 from y+10 is followed by WoolRed at y+12, again the
            // column start plus its length.
            Col(w,x+6,y+6+4,z+6,2,BlockType.OakLog); S(w,x+6,y+6+6,z+6,BlockType.WoolRed);
        });
        Add("Molen", BlockType.OakPlanks, (w,x,y,z) => {
            // The Molen shell is a 5x5 Walls span (±2) from y to y+7, and Plate of size 2 caps it
            // at y+8.
            Walls(w,x-2,y,z-2,x+2,y+7,z+2,BlockType.OakPlanks);
            Plate(w,x,y+8,z,2,BlockType.WoolRed);
            // Both OakLog Boxes lie in the z+3 plane, one step beyond the z+2 wall. One is a
            // horizontal bar from x-4 to x+4 at y+5; the other is a vertical bar from y+1 to y+9
            // at x. The two bars cross at (x, y+5, z+3).
            Box(w,x-4,y+5,z+3,x+4,y+5,z+3,BlockType.OakLog);
            Box(w,x,y+1,z+3,x,y+9,z+3,BlockType.OakLog);
            // The opening is in the z-2 side, the side facing away from the z+3 bars.
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
            S(w,x-2,y+2,z,BlockType.Glass); S(w,x+2,y+2,z,BlockType.Glass);
            // The floor Plate at y-1 has size 1, covering only the 3x3 inside the ±2 shell.
            Plate(w,x,y-1,z,1,BlockType.OakPlanks);
            S(w,x+1,y,z+1,BlockType.Lantern);
        });
        Add("Vuurtoren", BlockType.WoolWhite, (w,x,y,z) => {
            // A 7x7 site (±3) with Stone instead of Grass at y-1, Dirt for y-2..y-7 and Air for
            // y..y+20. That is 49 columns × 28 calls = 1372 calls, tall enough for the cap at
            // y+18.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y-1,z+dz,BlockType.Stone);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=20;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // One Walls call per layer, where the value of h selects the BlockType. h/2 is integer
            // division, so h = 0 and 1 give 0 (even, WoolWhite), h = 2 and 3 give 1 (odd,
            // WoolRed), and h = 12 and 13 give 6 (WoolWhite). The fourteen layers therefore form
            // seven bands, each two levels high, starting and ending with WoolWhite.
            for(int h=0;h<14;h++)Walls(w,x-2,y+h,z-2,x+2,y+h,z+2,(h/2)%2==0?BlockType.WoolWhite:BlockType.WoolRed);
            // Air through the 3x3 core from y to y+13, the same height as the striped shell,
            // issued after all fourteen Walls calls.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)for(int h=0;h<=13;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Two-high opening in the z+2 side. The Lift sits inside the core at (x+1, y, z+1).
            S(w,x,y,z+2,BlockType.Air); S(w,x,y+1,z+2,BlockType.Air); S(w,x+1,y,z+1,BlockType.Lift);
            S(w,x+2,y+4,z,BlockType.Glass); S(w,x-2,y+8,z,BlockType.Glass); S(w,x,y+6,z+2,BlockType.Glass);
            // The Marble Plate of size 2 at y+14 caps the fourteen striped layers (y..y+13). The
            // Air call that follows at (x+1, y+14, z+1) lies directly above the Lift cell.
            Plate(w,x,y+14,z,2,BlockType.Marble); S(w,x+1,y+14,z+1,BlockType.Air);
            // A two-level ring of Glass (y+15..y+16) on the same ±2 outline as the tower.
            Walls(w,x-2,y+15,z-2,x+2,y+16,z+2,BlockType.Glass);
            // The Lantern sits in the middle of the glass ring at y+15. A WoolRed Plate at y+17
            // covers the ring, and Gold at y+18 sits on top of it.
            S(w,x,y+15,z,BlockType.Lantern); Plate(w,x,y+17,z,2,BlockType.WoolRed); S(w,x,y+18,z,BlockType.Gold);
        });
        Add("Tent", BlockType.WoolBlue, (w,x,y,z) => {
            // A 7x7 site whose Dirt reaches only to y-6 (d = 2..6) and whose Air reaches y+6: 49
            // columns × (1 + 5 + 7) = 637 calls.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=6;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A 5x5 WoolBlue Walls span from y to y+2. The Air loop then covers the 3x3 inside
            // from y to y+3, one level above the wall top.
            Walls(w,x-2,y,z-2,x+2,y+2,z+2,BlockType.WoolBlue);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            S(w,x,y,z+2,BlockType.Air); S(w,x,y+1,z+2,BlockType.Air);
            // The loop variable r starts at 1 and the condition is r < 2, so the body runs exactly
            // once. It makes a Walls call at y+3 with half-width 2 - r = 1, which is the 3x3
            // outline above the wall. The single WoolBlue at y+4 then sits over its centre.
            for(int r=1;r<2;r++)Walls(w,x-(2-r),y+2+r,z-(2-r),x+(2-r),y+2+r,z+(2-r),BlockType.WoolBlue);
            S(w,x,y+4,z,BlockType.WoolBlue);
            S(w,x-1,y,z-1,BlockType.WoolPink); S(w,x+1,y+1,z+1,BlockType.Lantern);
        });
        Add("Iglo", BlockType.Snow, (w,x,y,z) => {
            // An 11x11 site with Snow at y-1, Dirt for y-2..y-6 and Air for y..y+7: 121 columns ×
            // 14 calls = 1694 calls.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Snow);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=7;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The floor disc keeps the offsets with dx² + dz² ≤ 16, a radius-4 circle. (±4, 0) is
            // inside because 16 ≤ 16; (±3, ±3) is outside because 18 > 16.
            for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++)if(dx*dx+dz*dz<=16)S(w,x+dx,y,z+dz,BlockType.Snow);
            // The ellipsoid test has a horizontal semi-axis of 4 (divisor 16) and a vertical one
            // of 5 (divisor 25). At h = 3 the limit is dx² + dz² ≤ 16 × (1 − 9/25) = 10.24, so (3,
            // 1) passes with 10 and (3, 2) fails with 13. At h = 5 only (0, 0) passes.
            for(int h=0;h<=5;h++)for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++)
                if((dx*dx+dz*dz)/16.0+(h*h)/25.0<=1.0)S(w,x+dx,y+h,z+dz,BlockType.Snow);
            // The hollow uses smaller semi-axes, 3 across and 4 up, and starts at h = 1, so the y
            // layer keeps its Snow. At h = 4 only (0, 0) passes (16/16 = 1). At h = 1, (±3, 0)
            // fails (1 + 1/16 > 1), which leaves a shell about one cell thick at its base.
            for(int h=1;h<=4;h++)for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)
                if((dx*dx+dz*dz)/9.0+(h*h)/16.0<=1.0)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Air at y+1 and y+2 for z+3 to z+5 along x, cutting a passage outward through the
            // dome wall. At z+3, for example, the dome test gives 9/16 + 1/25 ≤ 1 at h = 1, but
            // the hollow test fails, so that cell holds Snow until this Air call.
            for(int h=3;h<=5;h++){S(w,x,y+1,z+h,BlockType.Air);S(w,x,y+2,z+h,BlockType.Air);}
            // For z+4 and z+5 only, this surrounds the passage: Snow at y below and y+3 above it,
            // and at x-1 and x+1 beside it on y+1 and y+2. The z+3 cells need no sides because the
            // dome wall already surrounds them.
            for(int h=4;h<=5;h++){S(w,x,y,z+h,BlockType.Snow);S(w,x,y+3,z+h,BlockType.Snow);S(w,x-1,y+1,z+h,BlockType.Snow);S(w,x-1,y+2,z+h,BlockType.Snow);S(w,x+1,y+1,z+h,BlockType.Snow);S(w,x+1,y+2,z+h,BlockType.Snow);}
            // (x, y+5, z) is the only cell the dome loop reaches at h = 5, because 0/16 + 25/25 =
            // 1. This Ice call is issued after that Snow call.
            S(w,x,y+5,z,BlockType.Ice);
            // The Lantern stands at (x, y+1, z-1), inside the hollow, on the side away from the z+
            // passage.
            S(w,x,y+1,z-1,BlockType.Lantern);
        });
        Add("Schuur", BlockType.WoolRed, (w,x,y,z) => {
            // The Schuur site is rectangular, 9 wide on x (±4) and 7 on z (±3), with Air up to
            // y+7: 63 columns × 14 calls = 882 calls.
            for(int dx=-4;dx<=4;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=7;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The OakPlanks floor takes the y layer of the 7x5 footprint, so the WoolRed Walls
            // start one level higher, at y+1, and reach y+3.
            Box(w,x-3,y,z-2,x+3,y,z+2,BlockType.OakPlanks);
            Walls(w,x-3,y+1,z-2,x+3,y+3,z+2,BlockType.WoolRed);
            // The inner Air is 5 wide on x and 3 on z (±2, ±1), from y+1 to y+3, matching the
            // inside of the 7x5 Walls span.
            for(int dx=-2;dx<=2;dx++)for(int dz=-1;dz<=1;dz++)for(int h=1;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Opening three wide (x-1..x+1) and two high (y+1..y+2) in the z+2 side, above the
            // floor layer.
            for(int dx=-1;dx<=1;dx++)for(int h=1;h<=2;h++)S(w,x+dx,y+h,z+2,BlockType.Air);
            S(w,x-3,y+2,z,BlockType.Glass); S(w,x+3,y+2,z,BlockType.Glass);
            // Plate of size 3 at y+4, one above the y+3 wall top; its ±3 matches the walls on x
            // and overhangs the ±2 walls on z.
            Plate(w,x,y+4,z,3,BlockType.WoolRed);
            S(w,x-2,y+1,z,BlockType.Hay); S(w,x+2,y+2,z-1,BlockType.Lantern);
        });
        Add("Boomhut", BlockType.OakLog, (w,x,y,z) => {
            // A trunk Col of 5 starting at y, under a 5x5 OakPlanks platform at y+5. The walls at
            // y+6..y+7 and a Leaves Plate of size 3 at y+8 sit on that platform.
            Col(w,x,y,z,5,BlockType.OakLog);
            Box(w,x-2,y+5,z-2,x+2,y+5,z+2,BlockType.OakPlanks);
            Walls(w,x-2,y+6,z-2,x+2,y+7,z+2,BlockType.OakPlanks);
            Plate(w,x,y+8,z,3,BlockType.Leaves);
            // These three lines form a shaft at (x+1, z+1): Air from y+1 to y+4, the Lift at y,
            // and Air at y+5 through the platform. This leaves one open column from the Lift up to
            // the room floor.
            for(int h=1;h<=4;h++)S(w,x+1,y+h,z+1,BlockType.Air);
            S(w,x+1,y,z+1,BlockType.Lift);
            S(w,x+1,y+5,z+1,BlockType.Air);
            // Opening in the z-2 side of the room at y+6 and y+7, the two levels of the Walls
            // span.
            S(w,x,y+6,z-2,BlockType.Air); S(w,x,y+7,z-2,BlockType.Air);
            S(w,x-2,y+7,z,BlockType.Glass); S(w,x+2,y+7,z,BlockType.Glass);
            S(w,x-1,y+7,z-1,BlockType.Lantern);
        });
        Add("Winkeltje", BlockType.OakPlanks, (w,x,y,z) => {
            // The 7x7 site uses OakPlanks instead of Grass at y-1, with Dirt for y-2..y-6 and Air
            // to y+7: 49 columns × 14 calls = 686 calls.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y-1,z+dz,BlockType.OakPlanks);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=7;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A one-layer OakPlanks floor at y, so the Walls run from y+1 to y+3 and the inner Air
            // from y+1 to y+3 leaves the floor in place.
            Box(w,x-2,y,z-2,x+2,y,z+2,BlockType.OakPlanks);
            Walls(w,x-2,y+1,z-2,x+2,y+3,z+2,BlockType.OakPlanks);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)for(int h=1;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // The opening in the z+2 side is at y+1 and y+2, starting one level above the floor
            // layer at y.
            S(w,x,y+1,z+2,BlockType.Air); S(w,x,y+2,z+2,BlockType.Air);
            // All five cells of the z-2 side at y+2 get Glass, including its two corner columns at
            // x-2 and x+2.
            for(int dx=-2;dx<=2;dx++)S(w,x+dx,y+2,z-2,BlockType.Glass);
            Plate(w,x,y+4,z,2,BlockType.WoolOrange);
            S(w,x-1,y+1,z-1,BlockType.Kist); S(w,x+1,y+2,z+1,BlockType.Lantern);
            // The Sign at (x+2, y+1, z+3) is one step outside the z+2 side, beside the opening at
            // x.
            S(w,x+2,y+1,z+3,BlockType.Sign);
        });
        Add("Kerkje", BlockType.StoneBricks, (w,x,y,z) => {
            // The Kerkje shell is 5 wide on x (±2) and 7 long on z (±3), from y to y+4. Plate of
            // size 2 at y+5 covers it on x.
            Walls(w,x-2,y,z-3,x+2,y+4,z+3,BlockType.StoneBricks);
            Plate(w,x,y+5,z,2,BlockType.StoneBricks);
            // The tower Col of 4 stands on the z-3 front side and starts at y+5. The Gold at y+9
            // is the start plus the length (5 + 4).
            Col(w,x,y+5,z-3,4,BlockType.StoneBricks); S(w,x,y+9,z-3,BlockType.Gold);
            // The floor Box at y-1 covers the same 5x7 footprint as the walls, x-2..x+2 by
            // z-3..z+3.
            Box(w,x-2,y-1,z-3,x+2,y-1,z+3,BlockType.OakPlanks);
            // The opening at z-3 is under the Col and Gold placed on that same side.
            S(w,x,y,z-3,BlockType.Air); S(w,x,y+1,z-3,BlockType.Air);
            // Four Glass calls at y+2, two on each long side (x-2 and x+2), at z-1 and z+1.
            S(w,x-2,y+2,z-1,BlockType.Glass); S(w,x-2,y+2,z+1,BlockType.Glass); S(w,x+2,y+2,z-1,BlockType.Glass); S(w,x+2,y+2,z+1,BlockType.Glass);
            S(w,x,y,z+2,BlockType.Gold); S(w,x+1,y,z+2,BlockType.Lantern);
        });
        Add("Brug", BlockType.OakPlanks, (w,x,y,z) => {
            // Brug's deck is one row of nine cells along x at y. The posts below stand at dx -4,
            // -2, 0, 2 and 4 (five of them), each two high at y+1..y+2 on the deck line.
            Box(w,x-4,y,z,x+4,y,z,BlockType.OakPlanks);
            for(int dx=-4;dx<=4;dx+=2){S(w,x+dx,y+1,z,BlockType.OakLog);S(w,x+dx,y+2,z,BlockType.OakLog);}
        });
        Add("Piramide", BlockType.Sand, (w,x,y,z) => {
            // A 15x15 site with Sand at y-1, Dirt for y-2..y-7 and Air for y..y+11: 225 columns ×
            // 19 calls = 4275 calls.
            for(int dx=-7;dx<=7;dx++)for(int dz=-7;dz<=7;dz++){S(w,x+dx,y-1,z+dz,BlockType.Sand);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=11;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The base is a 13x13 Sand Walls span (±6), three layers high (y..y+2).
            Walls(w,x-6,y,z-6,x+6,y+2,z+6,BlockType.Sand);
            // Each step i places a Plate at y+3+i with size 6-i. The sizes go 6, 5, …, 0 from y+3
            // up to y+9, one smaller per level.
            for(int i=0;i<=6;i++)Plate(w,x,y+3+i,z,6-i,BlockType.Sand);
            // The Gold call targets (x, y+9, z), the same cell as the size-0 Plate issued at i =
            // 6, and comes after it.
            S(w,x,y+9,z,BlockType.Gold);
            // Entrance one wide and three high (y..y+2) in the z+6 side.
            for(int h=0;h<=2;h++)S(w,x,y+h,z+6,BlockType.Air);
            S(w,x-5,y+1,z,BlockType.Lantern); S(w,x+5,y+1,z,BlockType.Lantern); S(w,x-4,y+1,z+4,BlockType.Lantern);
            // binnenmuren met deur + hendel
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-5,BlockType.StoneBricks);S(w,x-1,y+h,z-4,BlockType.StoneBricks);S(w,x+1,y+h,z-4,BlockType.StoneBricks);S(w,x-1,y+h,z-3,BlockType.StoneBricks);S(w,x+1,y+h,z-3,BlockType.StoneBricks);}
            // The chamber loop just above places StoneBricks at y..y+2 in a back row at z-5 and in
            // side cells at x±1 for z-4 and z-3. That leaves (x, z-4) enclosed. Deur fills (x,
            // z-3) at y and y+1 with StoneBricks above it, so the chamber is entered from the +z
            // side. No ceiling call at y+3 is made here; the size-6 Plate at y+3 spans that
            // position.
            S(w,x,y,z-3,BlockType.Deur); S(w,x,y+1,z-3,BlockType.Deur); S(w,x,y+2,z-3,BlockType.StoneBricks);
            // The Schakelaar at (x+1, y, z-2) is one row on the +z side of the Deur row,
            // diagonally next to the Deur.
            S(w,x+1,y,z-2,BlockType.Schakelaar);
            // The Diamond and the Lantern two levels above it are both at (x, z-4), the cell the
            // chamber walls enclose.
            S(w,x,y,z-4,BlockType.Diamond); S(w,x,y+2,z-4,BlockType.Lantern);
        });
        Add("Waterput", BlockType.Cobblestone, (w,x,y,z) => {
            // The well rim is a 5x5 Cobblestone Walls span two high (y..y+1). The Mos calls then
            // take the middle cell of each rim side at y.
            Walls(w,x-2,y,z-2,x+2,y+1,z+2,BlockType.Cobblestone);
            S(w,x-2,y,z,BlockType.Mos); S(w,x+2,y,z,BlockType.Mos); S(w,x,y,z-2,BlockType.Mos); S(w,x,y,z+2,BlockType.Mos);
            // For each of the nine inner cells there are two calls: Cobblestone at y-1 and Water
            // at y.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){S(w,x+dx,y-1,z+dz,BlockType.Cobblestone);S(w,x+dx,y,z+dz,BlockType.Water);}
            // Three of the nine bottom cells at y-1, two opposite corners and the centre, get
            // Gold, Diamond and Emerald after their Cobblestone calls.
            S(w,x-1,y-1,z-1,BlockType.Gold); S(w,x+1,y-1,z+1,BlockType.Diamond); S(w,x,y-1,z,BlockType.Emerald);
            // Two Col of 3 from y+1 at x-2 and x+2, standing on the rim, plus a bar across at y+4
            // from x-2 to x+2. Stone at y+3 and Chocolate at y+2 hang under the centre of that
            // bar.
            Col(w,x-2,y+1,z,3,BlockType.OakLog); Col(w,x+2,y+1,z,3,BlockType.OakLog);
            Box(w,x-2,y+4,z,x+2,y+4,z,BlockType.OakLog);
            S(w,x,y+3,z,BlockType.Stone); S(w,x,y+2,z,BlockType.Chocolate);
            // A roof of two Plates over the bar: size 2 at y+5, then size 1 at y+6.
            Plate(w,x,y+5,z,2,BlockType.OakPlanks); Plate(w,x,y+6,z,1,BlockType.WoolRed);
            S(w,x+3,y,z,BlockType.Sign);
        });
        Add("Glijbaan", BlockType.Ice, (w,x,y,z) => {
            Col(w,x,y,z,5,BlockType.OakLog);
            // i from 0 to 4 moves one step along +x and one step down per call. The run starts at
            // (x, y+4, z) beside the top of the OakLog column and ends at (x+4, y, z).
            for(int i=0;i<5;i++)S(w,x+i,y+4-i,z,BlockType.Ice);
        });
        Add("Schommel", BlockType.OakLog, (w,x,y,z) => {
            // Two Col of 4 at x-2 and x+2 carry a bar at y+4. The WoolRed at (x, y+2, z) hangs
            // centred under it.
            Col(w,x-2,y,z,4,BlockType.OakLog); Col(w,x+2,y,z,4,BlockType.OakLog); Box(w,x-2,y+4,z,x+2,y+4,z,BlockType.OakLog);
            S(w,x,y+2,z,BlockType.WoolRed);
        });
        Add("Wip", BlockType.OakPlanks, (w,x,y,z) => {
            // The plank is five long at y+1, resting on one OakLog at the anchor. WoolRed sits
            // above the x-2 end (y+2) and WoolBlue at ground level under the x+2 end (y).
            S(w,x,y,z,BlockType.OakLog); Box(w,x-2,y+1,z,x+2,y+1,z,BlockType.OakPlanks);
            S(w,x-2,y+2,z,BlockType.WoolRed); S(w,x+2,y,z,BlockType.WoolBlue);
        });
        Add("Trampoline", BlockType.WoolPurple, (w,x,y,z) => {
            // A two-high OakLog Walls span (±2), then a WoolPurple Plate of size 1 at y+1 inside
            // it.
            Walls(w,x-2,y,z-2,x+2,y+1,z+2,BlockType.OakLog);
            Plate(w,x,y+1,z,1,BlockType.WoolPurple);
        });
        Add("Zandbak", BlockType.Sand, (w,x,y,z) => {
            // A one-high plank Walls span (±2) at y, then a Sand Plate of size 1 at the same level
            // inside it.
            Walls(w,x-2,y,z-2,x+2,y,z+2,BlockType.OakPlanks);
            Plate(w,x,y,z,1,BlockType.Sand);
        });
        Add("Fontein", BlockType.Marble, (w,x,y,z) => {
            // A Marble Walls span two high, with a Water Plate of size 1 on its inner layer at y.
            // A Water Col of 3 starts at y+1, and a second Water Plate of size 1 sits at y+3.
            Walls(w,x-2,y,z-2,x+2,y+1,z+2,BlockType.Marble); Plate(w,x,y,z,1,BlockType.Water);
            Col(w,x,y+1,z,3,BlockType.Water); Plate(w,x,y+3,z,1,BlockType.Water);
        });
        Add("Kampvuur", BlockType.OakLog, (w,x,y,z) => {
            // Four OakLog cells on the axis neighbours of the anchor, then two Ruby cells stacked
            // above the anchor at y+1 and y+2; the anchor cell itself gets no call.
            S(w,x-1,y,z,BlockType.OakLog); S(w,x+1,y,z,BlockType.OakLog); S(w,x,y,z-1,BlockType.OakLog); S(w,x,y,z+1,BlockType.OakLog);
            S(w,x,y+1,z,BlockType.Ruby); S(w,x,y+2,z,BlockType.Ruby);
        });
        Add("Picknick", BlockType.WoolRed, (w,x,y,z) => {
            // A WoolRed Plate of size 1 at y, with Cake on its centre one level up.
            Plate(w,x,y,z,1,BlockType.WoolRed); S(w,x,y+1,z,BlockType.Cake);
        });
        Add("Zwembad", BlockType.Glass, (w,x,y,z) => {
            // A Glass Walls span of ±3, two high, with two Water Plates of size 2 at y and y+1
            // filling the 5x5 inside both layers.
            Walls(w,x-3,y,z-3,x+3,y+1,z+3,BlockType.Glass); Plate(w,x,y,z,2,BlockType.Water); Plate(w,x,y+1,z,2,BlockType.Water);
        });
        Add("Regenboogbrug", BlockType.Rainbow, (w,x,y,z) => {
            // hh = (int)(Math.Sin(i/8.0 · π) · 4), and the cast truncates toward zero. For i =
            // 0..8 that gives 0, 1 (1.53), 2 (2.83), 3 (3.70), 4, 3, 2, 1, 0. At i = 8,
            // Math.Sin(π) is a tiny positive double, which truncates to 0. The arc therefore runs
            // from x-4 to x+4, both ends level with y and the peak at y+4 over x.
            for(int i=0;i<=8;i++){int hh=(int)(Math.Sin(i/8.0*Math.PI)*4); S(w,x-4+i,y+hh,z,BlockType.Rainbow);}
        });
        // Wolkenplateau is a Cloud Col of 5 from y, under a Cloud Plate of size 3 at y+5, the
        // column start plus its length.
        Add("Wolkenplateau", BlockType.Cloud, (w,x,y,z) => { Plate(w,x,y+5,z,3,BlockType.Cloud); Col(w,x,y,z,5,BlockType.Cloud); });
        // The Spike starts at y+7, the column start plus its length of 7. The Ruby sits one level
        // below the anchor, at y-1.
        Add("Raket", BlockType.WoolWhite, (w,x,y,z) => { Col(w,x,y,z,7,BlockType.WoolWhite); S(w,x,y+3,z,BlockType.Glass); Spike(w,x,y+7,z,3,BlockType.WoolRed); S(w,x,y-1,z,BlockType.Ruby); });
        // A 5x3 body two layers high at y+1..y+2 with a 3x3 Glass layer at y+3. The four Chocolate
        // cells at (±2, ±1) sit at y, under the body's corners.
        Add("Autootje", BlockType.WoolRed, (w,x,y,z) => { Box(w,x-2,y+1,z-1,x+2,y+2,z+1,BlockType.WoolRed); Box(w,x-1,y+3,z-1,x+1,y+3,z+1,BlockType.Glass); foreach(var (dx,dz)in new[]{(-2,-1),(2,-1),(-2,1),(2,1)})S(w,x+dx,y,z+dz,BlockType.Chocolate); });
        // A 5x3 hull two layers high, a Col of 4 from y+2 at the centre, and a WoolWhite Box
        // spanning x..x+2 at y+3..y+5, one cell thick on z.
        Add("Bootje", BlockType.OakPlanks, (w,x,y,z) => { Box(w,x-2,y,z-1,x+2,y+1,z+1,BlockType.OakPlanks); Col(w,x,y+2,z,4,BlockType.OakLog); Box(w,x,y+3,z,x+2,y+5,z,BlockType.WoolWhite); });
        // Grote Boom starts its Spike at y+5 on a Col of 6 from y. Palmboom instead places a Plate
        // at y+6, the column start plus its length, with one more Leaves cell at y+7.
        Add("Grote Boom", BlockType.OakLog, (w,x,y,z) => { Col(w,x,y,z,6,BlockType.OakLog); Spike(w,x,y+5,z,5,BlockType.Leaves); });
        Add("Palmboom", BlockType.OakLog, (w,x,y,z) => { Col(w,x,y,z,6,BlockType.OakLog); Plate(w,x,y+6,z,2,BlockType.Leaves); S(w,x,y+7,z,BlockType.Leaves); });
        // The size expression 3-i/1%3 is read as 3 - ((i/1) % 3), because / and % bind tighter
        // than - and group left to right. For i = 0..4 it gives 3, 2, 1, 3, 2, so the Plates at
        // y+3..y+7 narrow, widen again at y+6 and narrow at y+7.
        Add("Den", BlockType.Leaves, (w,x,y,z) => { Col(w,x,y,z,4,BlockType.OakLog); for(int i=0;i<5;i++)Plate(w,x,y+3+i,z,3-i/1%3,BlockType.Leaves); });
        Add("Paddenstoelhuis", BlockType.CandyRed, (w,x,y,z) => {
            // An 11x11 site with Air up to y+10, tall enough for the cap at y+5..y+7: 121 columns
            // × (1 + 5 + 11) = 2057 calls.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=10;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A WoolWhite floor at y under a 5x5 Walls span from y+1 to y+4. The inner Air covers
            // the 3x3 at y+1..y+4, and the opening in the z+2 side is two high at y+1..y+2.
            Box(w,x-2,y,z-2,x+2,y,z+2,BlockType.WoolWhite);
            Walls(w,x-2,y+1,z-2,x+2,y+4,z+2,BlockType.WoolWhite);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)for(int h=1;h<=4;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            S(w,x,y+1,z+2,BlockType.Air); S(w,x,y+2,z+2,BlockType.Air);
            S(w,x+2,y+2,z,BlockType.Glass); S(w,x-2,y+2,z,BlockType.Glass);
            // Three cap layers at y+5, y+6 and y+7 with r = 4, 3, 2 respectively, each a disc dx²
            // + dz² ≤ r². A cell gets WoolWhite when dx·7 + dz·13 + h·5 is a multiple of 11. For
            // example, (1, 2) at h = 0 gives 7 + 26 = 33. In C#, the remainder of a negative
            // multiple is 0, so (-1, -2) gives -33 % 11 = 0 and is selected too. Every other cell
            // gets CandyRed.
            for(int h=0;h<=2;h++){int r=4-h;int yy=y+4+1+h;for(int dx=-r;dx<=r;dx++)for(int dz=-r;dz<=r;dz++)if(dx*dx+dz*dz<=r*r){bool spot=((dx*7+dz*13+h*5)%11==0);S(w,x+dx,yy,z+dz,spot?BlockType.WoolWhite:BlockType.CandyRed);}}
            // The Lantern stands inside the room at y+1, in the x-1, z-1 corner.
            S(w,x-1,y+1,z-1,BlockType.Lantern);
        });
        Add("Bloemenveld", BlockType.FlowerRed, (w,x,y,z) => {
            // The 5x5 bed alternates on the parity of dx + dz. &1 keeps the low bit even for
            // negative sums, so dx = -1, dz = 0 gives -1 & 1 = 1 (FlowerYellow) and the anchor
            // gives 0 (FlowerRed).
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++) S(w,x+dx,y,z+dz,((dx+dz)&1)==0?BlockType.FlowerRed:BlockType.FlowerYellow);
        });
        // Heg is a single 7x1 Box two high along x. Grote Rots is a 5x5x3 Stone Box with one extra
        // cell on top at y+3.
        Add("Heg", BlockType.Leaves, (w,x,y,z) => { Box(w,x-3,y,z,x+3,y+1,z,BlockType.Leaves); });
        Add("Grote Rots", BlockType.Stone, (w,x,y,z) => { Box(w,x-2,y,z-2,x+2,y+2,z+2,BlockType.Stone); S(w,x,y+3,z,BlockType.Stone); });
        Add("Vijver", BlockType.Water, (w,x,y,z) => {
            // All 49 cells are at y-1. Cells with |dx| = 3 or |dz| = 3 form the 24-cell outer ring
            // and get Sand; the inner 5x5 (25 cells) gets Water.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){bool edge=Math.Abs(dx)==3||Math.Abs(dz)==3;S(w,x+dx,y-1,z+dz,edge?BlockType.Sand:BlockType.Water);}
            // These three offsets all fall inside the Water area, so their Mos calls follow Water
            // calls for the same cells.
            foreach(var (dx,dz)in new[]{(-1,0),(1,1),(0,-2)})S(w,x+dx,y-1,z+dz,BlockType.Mos);
            // The tuples pair an offset with a BlockType. The four flowers stand at y on the
            // middle of each Sand ring side, one level above it.
            foreach(var(dx,dz,col)in new[]{(3,0,BlockType.FlowerBlue),(-3,0,BlockType.FlowerPink),(0,3,BlockType.FlowerYellow),(0,-3,BlockType.FlowerBlue)})S(w,x+dx,y,z+dz,col);
            // Two Bamboe columns of 2 stand on opposite ring sides, at (x+2, z+3) and (x-2, z-3).
            Col(w,x+2,y,z+3,2,BlockType.Bamboe); Col(w,x-2,y,z-3,2,BlockType.Bamboe);
        });
        Add("Picknickkleed", BlockType.WoolRed, (w,x,y,z) => {
            // The cloth uses the same dx + dz parity test as Bloemenveld, but at y-1, alternating
            // WoolRed and WoolWhite.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++) S(w,x+dx,y-1,z+dz,((dx+dz)&1)==0?BlockType.WoolRed:BlockType.WoolWhite);
            // Four items on the four diagonal neighbours of the anchor, at y, resting on the
            // cloth.
            S(w,x+1,y,z+1,BlockType.Appel); S(w,x-1,y,z-1,BlockType.Limoen); S(w,x+1,y,z-1,BlockType.Cake); S(w,x-1,y,z+1,BlockType.GiftBox);
            foreach(var(dx,dz,col)in new[]{(3,0,BlockType.FlowerYellow),(-3,0,BlockType.FlowerPink),(0,3,BlockType.FlowerBlue),(0,-3,BlockType.FlowerRed)})S(w,x+dx,y,z+dz,col);
        });
        Add("Zonnealtaar", BlockType.Zon, (w,x,y,z) => {
            // A Marble Plate of size 1 at y, with Gold Cols of 2 at the four diagonal offsets from
            // y+1. Marble and then Zon are stacked at the centre (y+1, y+2).
            Plate(w,x,y,z,1,BlockType.Marble);
            foreach(var(dx,dz)in new[]{(-1,-1),(1,-1),(-1,1),(1,1)})Col(w,x+dx,y+1,z+dz,2,BlockType.Gold);
            S(w,x,y+1,z,BlockType.Marble); S(w,x,y+2,z,BlockType.Zon);
            // Star cells at distance 2 on each axis, at y, just outside the Plate's 3x3. Two
            // Lanterns sit at y+3 on two opposite corners.
            foreach(var(dx,dz)in new[]{(2,0),(-2,0),(0,2),(0,-2)})S(w,x+dx,y,z+dz,BlockType.Star);
            S(w,x-1,y+3,z-1,BlockType.Lantern); S(w,x+1,y+3,z+1,BlockType.Lantern);
        });
        Add("Goudmijn", BlockType.Gouderts, (w,x,y,z) => {
            // A 3x3 Cobblestone face at z+1 (x-1..x+1, y..y+2). The next line then replaces four
            // of its cells: Gouderts at the two middle-side cells and the bottom centre, and a
            // Lantern at the top centre.
            for(int dx=-1;dx<=1;dx++)for(int dy=0;dy<=2;dy++)S(w,x+dx,y+dy,z+1,BlockType.Cobblestone);
            S(w,x-1,y+1,z+1,BlockType.Gouderts); S(w,x+1,y+1,z+1,BlockType.Gouderts); S(w,x,y,z+1,BlockType.Gouderts); S(w,x,y+2,z+1,BlockType.Lantern);
            // Two OakLog Cols of 3 at x±2 on the anchor row, with an OakPlanks lintel five long at
            // y+3 resting on them.
            Col(w,x-2,y,z,3,BlockType.OakLog); Col(w,x+2,y,z,3,BlockType.OakLog);
            for(int dx=-2;dx<=2;dx++)S(w,x+dx,y+3,z,BlockType.OakPlanks);
            // At z-2: a Kist at x+1, and at x-1 two Gouderts stacked at y and y+1.
            S(w,x+1,y,z-2,BlockType.Kist); S(w,x-1,y,z-2,BlockType.Gouderts); S(w,x-1,y+1,z-2,BlockType.Gouderts);
        });
        Add("Fruitkraam", BlockType.Ananas, (w,x,y,z) => {
            // The counter is two OakPlanks layers (y, y+1) three wide. The poles are Cols of 4 at
            // x±2.
            for(int dx=-1;dx<=1;dx++){S(w,x+dx,y,z,BlockType.OakPlanks);S(w,x+dx,y+1,z,BlockType.OakPlanks);}
            Col(w,x-2,y,z,4,BlockType.OakLog); Col(w,x+2,y,z,4,BlockType.OakLog);
            // (dx & 1) == 0 selects WoolRed for even dx and WoolWhite for odd dx. The awning at
            // y+4 reads red, white, red, white, red from x-2 to x+2, and is two rows deep (z and
            // z-1).
            for(int dx=-2;dx<=2;dx++){BlockType c=(dx&1)==0?BlockType.WoolRed:BlockType.WoolWhite;S(w,x+dx,y+4,z,c);S(w,x+dx,y+4,z-1,c);}
            // Three fruit cells stand on the counter at y+2. Two more items sit at ground level
            // one row in front, at z-1.
            S(w,x-1,y+2,z,BlockType.Ananas); S(w,x,y+2,z,BlockType.Watermelon); S(w,x+1,y+2,z,BlockType.Appel);
            S(w,x-1,y,z-1,BlockType.Aardbei); S(w,x+1,y,z-1,BlockType.FlowerYellow);
        });
        Add("Saffierfontein", BlockType.Saffier, (w,x,y,z) => {
            // A 5x5 Marble base at y, then a rim at y+1 built from two full z rows and the x±2
            // side cells for dz -1..1, so the 16 ring cells are covered once each.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.Marble);
            for(int dx=-2;dx<=2;dx++){S(w,x+dx,y+1,z-2,BlockType.Marble);S(w,x+dx,y+1,z+2,BlockType.Marble);}
            for(int dz=-1;dz<=1;dz++){S(w,x-2,y+1,z+dz,BlockType.Marble);S(w,x+2,y+1,z+dz,BlockType.Marble);}
            // Water fills the 3x3 inside the rim at y+1. The centre cell then gets Marble, which
            // begins the column; Saffier tops it at y+3.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+1,z+dz,BlockType.Water);
            S(w,x,y+1,z,BlockType.Marble); S(w,x,y+2,z,BlockType.Marble); S(w,x,y+3,z,BlockType.Saffier);
            S(w,x+3,y,z,BlockType.FlowerBlue);
        });
        Add("Geode", BlockType.Amethyst, (w,x,y,z) => {
            // Cobblestone fills the 3x3 at y, and at y+1 only where |dx| + |dz| < 2: the centre
            // and its four axis neighbours. The five Amethyst calls on the next line then target
            // exactly those five y+1 cells again, after the Cobblestone calls.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++) { S(w,x+dx,y,z+dz,BlockType.Cobblestone); if (Math.Abs(dx)+Math.Abs(dz)<2) S(w,x+dx,y+1,z+dz,BlockType.Cobblestone); }
            S(w,x,y+1,z,BlockType.Amethyst); S(w,x+1,y+1,z,BlockType.Amethyst); S(w,x-1,y+1,z,BlockType.Amethyst); S(w,x,y+1,z+1,BlockType.Amethyst); S(w,x,y+1,z-1,BlockType.Amethyst);
            // The cluster tapers: three cells at y+2 (centre, x+1, z+1), then one at y+3.
            S(w,x,y+2,z,BlockType.Amethyst); S(w,x+1,y+2,z,BlockType.Amethyst); S(w,x,y+2,z+1,BlockType.Amethyst);
            S(w,x,y+3,z,BlockType.Amethyst);
        });
        Add("Theehuis", BlockType.Honingraat, (w,x,y,z) => {
            // Four OakLog Cols of 3 at the (±2, ±2) corners carry a 5x5 OakPlanks layer at y+3. On
            // top sit a 3x3 WoolRed at y+4 and one WoolRed at y+5.
            Col(w,x-2,y,z-2,3,BlockType.OakLog); Col(w,x+2,y,z-2,3,BlockType.OakLog); Col(w,x-2,y,z+2,3,BlockType.OakLog); Col(w,x+2,y,z+2,3,BlockType.OakLog);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+3,z+dz,BlockType.OakPlanks);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+4,z+dz,BlockType.WoolRed);
            S(w,x,y+5,z,BlockType.WoolRed);
            // A stack at the anchor (OakLog, Marble, Honingraat from y to y+2), with Cake beside
            // it at x-1.
            S(w,x,y,z,BlockType.OakLog); S(w,x,y+1,z,BlockType.Marble); S(w,x,y+2,z,BlockType.Honingraat); S(w,x-1,y,z,BlockType.Cake);
        });
        Add("Parelschelp", BlockType.Parel, (w,x,y,z) => {
            // A Sand Plate of size 2 at y-1 and a WoolPink Plate at y, then a Marble Walls span
            // (±2) over y..y+1. The Walls call comes after the WoolPink Plate, so the border cells
            // at y are addressed twice.
            Plate(w,x,y-1,z,2,BlockType.Sand); Plate(w,x,y,z,2,BlockType.WoolPink);
            Walls(w,x-2,y,z-2,x+2,y+1,z+2,BlockType.Marble);
            // A Marble row at y+2 along the z+2 side only, one level above the rest of the rim.
            // The centre stack is Marble at y+1 with Parel on it at y+2.
            for(int dx=-2;dx<=2;dx++)S(w,x+dx,y+2,z+2,BlockType.Marble);
            S(w,x,y+1,z,BlockType.Marble); S(w,x,y+2,z,BlockType.Parel);
        });
        Add("Visvijver", BlockType.Koraal, (w,x,y,z) => {
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y-1,z+dz,BlockType.Sand);
            // The Cobblestone Plate of size 2 at y is followed by Water on its inner 3x3, leaving
            // a 16-cell rim. Sand under the water sits at y-1.
            Plate(w,x,y,z,2,BlockType.Cobblestone);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y,z+dz,BlockType.Water);
            // Decorations at y+1 on the four rim corners and one Koraal on the centre, above the
            // water.
            S(w,x-2,y+1,z-2,BlockType.Koraal); S(w,x+2,y+1,z+2,BlockType.Koraal); S(w,x,y+1,z,BlockType.Koraal);
            S(w,x+2,y+1,z-2,BlockType.FlowerPink); S(w,x-2,y+1,z+2,BlockType.FlowerBlue);
        });
        Add("Houtmijt", BlockType.Boomschijf, (w,x,y,z) => {
            for(int dx=-2;dx<=2;dx++)for(int dy=0;dy<=2;dy++){S(w,x+dx,y+dy,z,BlockType.Boomschijf);S(w,x+dx,y+dy,z+1,BlockType.OakLog);}
            S(w,x-1,y+3,z,BlockType.Boomschijf); S(w,x+1,y+3,z,BlockType.Boomschijf); S(w,x-1,y+3,z+1,BlockType.OakLog); S(w,x+1,y+3,z+1,BlockType.OakLog);
            // The Mos at (x, y+3, z) fills the middle of that fourth-layer row, between the two
            // Boomschijf cells.
            S(w,x,y+3,z,BlockType.Mos);
        });
        Add("Circustent", BlockType.Harlekijn, (w,x,y,z) => {
            // A Harlekijn Walls span (±2) two high with an opening at z-2. The roof steps in: 5x5
            // at y+2, 3x3 at y+3, one cell at y+4, then a pole cell and a WoolRed cell at y+5 and
            // y+6.
            Walls(w,x-2,y,z-2,x+2,y+1,z+2,BlockType.Harlekijn);
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+2,z+dz,BlockType.Harlekijn);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+3,z+dz,BlockType.Harlekijn);
            S(w,x,y+4,z,BlockType.Harlekijn); S(w,x,y+5,z,BlockType.OakLog); S(w,x,y+6,z,BlockType.WoolRed);
        });
        Add("Kristallen", BlockType.Diamond, (w,x,y,z) => {
            // Three Spikes all start at y, with heights 4, 3 and 3, at the anchor and at (2, 1)
            // and (-1, -2).
            Spike(w,x,y,z,4,BlockType.Diamond); Spike(w,x+2,y,z+1,3,BlockType.Emerald); Spike(w,x-1,y,z-2,3,BlockType.Ruby);
        });
        Add("Heuveltje", BlockType.Grass, (w,x,y,z) => {
            // A mound of three Plates, sizes 3, 2 and 1, at y-1, y and y+1.
            Plate(w,x,y-1,z,3,BlockType.Grass); Plate(w,x,y,z,2,BlockType.Grass); Plate(w,x,y+1,z,1,BlockType.Grass);
            // Each flower ring sits one step outside a mound layer: distance 3 at y (above the
            // size-3 Plate edge), then distance 2 at y+1 (above the size-2 Plate edge).
            foreach(var(dx,dz,col)in new[]{(3,0,BlockType.FlowerRed),(-3,0,BlockType.FlowerYellow),(0,3,BlockType.FlowerBlue),(0,-3,BlockType.FlowerPink)})S(w,x+dx,y,z+dz,col);
            foreach(var(dx,dz,col)in new[]{(2,0,BlockType.FlowerYellow),(-2,0,BlockType.FlowerPink),(0,2,BlockType.FlowerRed),(0,-2,BlockType.FlowerBlue)})S(w,x+dx,y+1,z+dz,col);
            // A Col of 2 from y+2 carries a Leaves Plate of size 1 at y+4. Four axis Leaves at y+3
            // and one at y+5 round off the crown.
            Col(w,x,y+2,z,2,BlockType.OakLog); Plate(w,x,y+4,z,1,BlockType.Leaves);
            foreach(var(dx,dz)in new[]{(1,0),(-1,0),(0,1),(0,-1)})S(w,x+dx,y+3,z+dz,BlockType.Leaves); S(w,x,y+5,z,BlockType.Leaves);
        });
        Add("Sterrentoren", BlockType.Gold, (w,x,y,z) => {
            Plate(w,x,y,z,2,BlockType.Marble);
            // The size is 1 for h = 1..4 and 0 for h = 5..10, so a 3x3 Gold block four levels high
            // is followed by six calls with size 0 up to y+10.
            for(int h=1;h<=10;h++)Plate(w,x,y+h,z,h<=4?1:0,BlockType.Gold);
            // The Lanterns at the four diagonal offsets at y+4 address corner cells that the h = 4
            // Plate of size 1 also spans.
            foreach(var(dx,dz)in new[]{(1,1),(1,-1),(-1,1),(-1,-1)})S(w,x+dx,y+4,z+dz,BlockType.Lantern);
            // Four Star cells on the axis neighbours at y+10 plus one at y+11 over the centre.
            foreach(var(dx,dz)in new[]{(1,0),(-1,0),(0,1),(0,-1)})S(w,x+dx,y+10,z+dz,BlockType.Star); S(w,x,y+11,z,BlockType.Star);
        });
        Add("Cadeaustapel", BlockType.GiftBox, (w,x,y,z) => {
            // A 3x3 GiftBox block two high (y..y+1). The ribbon loop places WoolRed along x at z
            // and along z at x on the y+1 layer, which gives five distinct cells with the centre
            // written twice.
            Box(w,x-1,y,z-1,x+1,y+1,z+1,BlockType.GiftBox);
            for(int i=-1;i<=1;i++){S(w,x+i,y+1,z,BlockType.WoolRed);S(w,x,y+1,z+i,BlockType.WoolRed);}
            // A three-cell stack over the centre (WoolGreen, WoolYellow, Star at y+2..y+4), plus
            // two loose boxes at ground level beside the block.
            S(w,x,y+2,z,BlockType.WoolGreen); S(w,x,y+3,z,BlockType.WoolYellow); S(w,x,y+4,z,BlockType.Star);
            S(w,x+2,y,z,BlockType.WoolBlue); S(w,x-2,y,z+1,BlockType.WoolPink);
        });
        Add("Sneeuwpop", BlockType.Snow, (w,x,y,z) => {
            // A Snow Col of 3 from y plus one more Snow at y+3. The Lantern is at (x, y+1, z+1),
            // on the +z face.
            Col(w,x,y,z,3,BlockType.Snow); S(w,x,y+3,z,BlockType.Snow);
            S(w,x,y+1,z+1,BlockType.Lantern);
        });
        Add("Snoephuisje", BlockType.CandyBlue, (w,x,y,z) => {
            // A 9x9 site with Air up to y+7: 81 columns × 14 calls = 1134 calls.
            for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=7;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A WoolPink floor at y; the CandyBlue Walls (±3) run from y+1 to y+4. The inner Air
            // (±2, y+1..y+4) and a two-high opening at z+3 follow.
            Box(w,x-3,y,z-3,x+3,y,z+3,BlockType.WoolPink);
            Walls(w,x-3,y+1,z-3,x+3,y+4,z+3,BlockType.CandyBlue);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)for(int h=1;h<=4;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            S(w,x,y+1,z+3,BlockType.Air); S(w,x,y+2,z+3,BlockType.Air);
            S(w,x+3,y+2,z,BlockType.Glass); S(w,x-3,y+2,z,BlockType.Glass);
            // The CandyRed Plate of size 4 at y+5 reaches one cell past the ±3 walls.
            Plate(w,x,y+5,z,4,BlockType.CandyRed);
            // A WoolWhite ring at ±4, one outside the walls at y+4, directly under the edge of the
            // size-4 roof Plate.
            for(int dx=-4;dx<=4;dx++){S(w,x+dx,y+4,z-4,BlockType.WoolWhite);S(w,x+dx,y+4,z+4,BlockType.WoolWhite);S(w,x-4,y+4,z+dx,BlockType.WoolWhite);S(w,x+4,y+4,z+dx,BlockType.WoolWhite);}
            // The four (±3, ±3) corner columns of the Walls span get CandyCane from y+1 to y+4,
            // issued after the Walls call for those cells.
            foreach(var(dx,dz)in new[]{(-3,-3),(3,-3),(-3,3),(3,3)})for(int h=1;h<=4;h++)S(w,x+dx,y+h,z+dz,BlockType.CandyCane);
            // The Lollipop at (x+2, y, z+4) stands one row beyond the wall on the opening side.
            S(w,x+2,y,z+4,BlockType.Lollipop); S(w,x-1,y+1,z-1,BlockType.Lantern);
        });
        Add("Eenhoorn-altaar", BlockType.Marble, (w,x,y,z) => {
            // A Marble Plate of size 2 at y, with a single-cell Marble Col at y+1 and the Unicorn
            // at y+2. Four Rainbow cells stand on the Plate's (±2, ±2) corners at y+1.
            Plate(w,x,y,z,2,BlockType.Marble); Col(w,x,y+1,z,1,BlockType.Marble); S(w,x,y+2,z,BlockType.Unicorn);
            foreach(var(dx,dz)in new[]{(-2,-2),(2,-2),(-2,2),(2,2)})S(w,x+dx,y+1,z+dz,BlockType.Rainbow);
        });
        Add("Boerderij", BlockType.Hay, (w,x,y,z) => {
            // An 11x11 site with Air up to y+9: 121 columns × 17 calls = 2057 calls.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A 9x9 WoolRed Walls span (±4) from y to y+4. The plank Plate at y-1 (size 3) comes
            // after the Grass calls for that layer.
            Walls(w,x-4,y,z-4,x+4,y+4,z+4,BlockType.WoolRed);
            Plate(w,x,y-1,z,3,BlockType.OakPlanks);
            // The inner Air covers the 7x7 at y..y+3, leaving the y+4 wall layer above it.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Opening three wide and three high (y..y+2) in the z+4 side.
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=2;h++)S(w,x+dx,y+h,z+4,BlockType.Air);
            S(w,x-4,y+2,z,BlockType.Glass); S(w,x+4,y+2,z,BlockType.Glass); S(w,x,y+3,z+4,BlockType.Glass);
            // Hay at x+3, z-2 (two high) and at x+3, z+2, plus two OakPlanks at x-3 on z-1 and z.
            // All of them lie inside the 7x7 interior.
            S(w,x+3,y,z-2,BlockType.Hay); S(w,x+3,y+1,z-2,BlockType.Hay); S(w,x+3,y,z+2,BlockType.Hay);
            S(w,x-3,y,z-1,BlockType.OakPlanks); S(w,x-3,y,z,BlockType.OakPlanks); S(w,x-3,y+2,z+2,BlockType.Lantern);
            // werkkamer met deur
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-3,BlockType.OakPlanks);S(w,x-1,y+h,z-2,BlockType.OakPlanks);S(w,x+1,y+h,z-2,BlockType.OakPlanks);S(w,x-1,y+h,z-1,BlockType.OakPlanks);S(w,x+1,y+h,z-1,BlockType.OakPlanks);}
            // The room has a 3x3 OakPlanks ceiling at y+3 over x-1..x+1, z-3..z-1. The loop just
            // above built its walls at y..y+2: a back row at z-3 and the x±1 cells at z-2 and z-1.
            for(int dx=-1;dx<=1;dx++)for(int dz=-3;dz<=-1;dz++)S(w,x+dx,y+3,z+dz,BlockType.OakPlanks);
            // Deur takes (x, z-1) at y and y+1, with OakPlanks above it at y+2, so the room's only
            // gap faces +z into the main hall. (x, z-2) is the one cell the room encloses.
            S(w,x,y,z-1,BlockType.Deur); S(w,x,y+1,z-1,BlockType.Deur); S(w,x,y+2,z-1,BlockType.OakPlanks);
            // The Schakelaar at (x+1, y, z) is one row in front of the Deur row, beside the
            // opening.
            S(w,x+1,y,z,BlockType.Schakelaar);
            // Hay at (x, y, z-3) replaces the middle of the room's back row, which received
            // OakPlanks in the loop above.
            S(w,x,y,z-2,BlockType.Diamond); S(w,x,y+2,z-2,BlockType.Lantern); S(w,x,y,z-3,BlockType.Hay);
            // The roof steps up: size 4 at y+5 (one above the y+4 wall top), size 2 at y+6, and
            // WoolWhite at y+7.
            Plate(w,x,y+5,z,4,BlockType.WoolRed); Plate(w,x,y+6,z,2,BlockType.WoolRed); S(w,x,y+7,z,BlockType.WoolWhite);
            // hut achter + hooi buiten
            Col(w,x+5,y,z+5,2,BlockType.OakLog); S(w,x+4,y+1,z+5,BlockType.Hay); S(w,x+6,y+1,z+5,BlockType.Hay); S(w,x+5,y+2,z+5,BlockType.Pumpkin);
            // Both Hay cells are at z+5, one beyond the z+4 side, flanking the three-wide opening.
            S(w,x-2,y,z+5,BlockType.Hay); S(w,x+2,y,z+5,BlockType.Hay);
            // dx steps by 2 from -5 to 5, giving six OakPlanks cells along the z-5 edge of the
            // site at y.
            for(int dx=-5;dx<=5;dx+=2)S(w,x+dx,y,z-5,BlockType.OakPlanks);
            // These two cells at y-1 got Grass from the site loop (z+5 is inside ±5), so these
            // Water calls come after it.
            S(w,x-3,y-1,z+5,BlockType.Water); S(w,x-4,y-1,z+5,BlockType.Water);
        });
        Add("Groot Kasteel", BlockType.StoneBricks, (w,x,y,z) => {
            // ctx bundles the four lambda arguments so that PlaceTableCloth, PlaceGardenTree and
            // BuildStoneHut, which receive it by ref, get the same target and anchor.
            var ctx = new BuildContext { w = w, x = x, y = y, z = z };
            // Floor levels as offsets from y: the first upper floor is at L1 = 7 and the second at
            // L2 = 14. The stairs, window loop and lanterns all derive from these two values.
            int L1=7, L2=14;
            // A 27x27 site (±13) with Dirt down to y-8 and Air up to y+27: 729 columns × (1 + 7 +
            // 28) = 26,244 calls.
            for(int dx=-13;dx<=13;dx++)for(int dz=-13;dz<=13;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=8;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=27;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The outer shell spans ±12 from y to y+20, which is twenty levels above the ground
            // floor.
            Walls(w,x-12,y,z-12,x+12,y+20,z+12,BlockType.StoneBricks);
            // Air over the 23x23 interior (±11) from y to y+19: 23 × 23 × 20 = 10,580 calls,
            // issued after the shell and before anything inside.
            for(int dx=-11;dx<=11;dx++)for(int dz=-11;dz<=11;dz++)for(int h=0;h<=19;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Gate three wide and four high (y..y+3) in the z+12 side.
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+12,BlockType.Air);
            // One pass over the 23x23 interior places both upper floors. Each floor skips the
            // cells where its incoming stair arrives.
            for(int dx=-11;dx<=11;dx++)for(int dz=-11;dz<=11;dz++)
            {
                // The L1 floor leaves out dx -10..-8 with dz 2..9, where the first flight arrives,
                // and the single cell (0, 4), which lies directly above the Lift placed at (x, y,
                // z+4).
                if (!(dx>=-10 && dx<=-8 && dz>=2 && dz<=9) && !(dx==0 && dz==4))
                    S(w,x+dx,y+L1,z+dz,BlockType.OakPlanks);
                // The L2 floor leaves out dx 8..10 with dz -9..-2, where the second flight
                // arrives.
                if (!(dx>=8 && dx<=10 && dz>=-9 && dz<=-2))
                    S(w,x+dx,y+L2,z+dz,BlockType.OakPlanks);
            }
            // The first flight, i from 0 to 7: three cells wide at x-10..x-8, each step one higher
            // and one closer to -z. It starts at (z+9, y) and ends at (z+2, y+7), which spans
            // exactly the dz 2..9 gap left in the L1 floor.
            for(int i=0;i<=L1;i++)for(int dx=-10;dx<=-8;dx++)
            {
                S(w,x+dx,y+i,z+9-i,BlockType.StoneBricks);
                // Air for the three levels above each step, so the flight keeps head room. It
                // comes after the floor pass, so it also addresses cells under the L1 and L2
                // layers.
                for (int h=1;h<=3;h++) S(w,x+dx,y+i+h,z+9-i,BlockType.Air);
            }
            // The second flight, i from 0 to L2 - L1 = 7. The loop variable dz is added to x,
            // which places the flight at x+8..x+10. Its z offset runs from -9 to -2 while y rises
            // from L1 to L2, matching the gap left in the L2 floor.
            for(int i=0;i<=L2-L1;i++)for(int dz=8;dz<=10;dz++)
            {
                S(w,x+dz,y+L1+i,z-9+i,BlockType.StoneBricks);
                for (int h=1;h<=3;h++) S(w,x+dz,y+L1+i+h,z-9+i,BlockType.Air);
            }
            // On each of the three floors, windows sit two levels above the floor at offsets ±4 on
            // every side: eight Glass calls per floor, 24 in total.
            foreach(var h in new[]{0,L1,L2})
            {
                S(w,x-12,y+h+2,z-4,BlockType.Glass); S(w,x-12,y+h+2,z+4,BlockType.Glass);
                S(w,x+12,y+h+2,z-4,BlockType.Glass); S(w,x+12,y+h+2,z+4,BlockType.Glass);
                S(w,x-4,y+h+2,z-12,BlockType.Glass); S(w,x+4,y+h+2,z-12,BlockType.Glass); S(w,x-4,y+h+2,z+12,BlockType.Glass); S(w,x+4,y+h+2,z+12,BlockType.Glass);
            }
            // The loop variable dx is added to z here, so this ground-floor partition runs along z
            // at x, from z-11 to z-2, at y..y+5. Offsets -6 and -5 are skipped, leaving a two-wide
            // gap: 8 columns × 6 levels = 48 calls.
            for(int dx=-11;dx<=-2;dx++)for(int dy=0;dy<=5;dy++)if(!(dx>=-6 && dx<=-5))S(w,x,y+dy,z+dx,BlockType.StoneBricks);
            // The partition on the L1 floor runs along x at z, from x-11 to x-2, with the same
            // two-wide gap at -6 and -5 and the same six levels above L1.
            for(int dx=-11;dx<=-2;dx++)for(int dy=L1;dy<=L1+5;dy++)if(!(dx>=-6 && dx<=-5))S(w,x+dx,y+dy,z,BlockType.StoneBricks);
            // The partition on the L2 floor runs along x at z on the +x side (x+2..x+11), with the
            // gap at 5 and 6.
            for(int dx=2;dx<=11;dx++)for(int dy=L2;dy<=L2+5;dy++)if(!(dx>=5 && dx<=6))S(w,x+dx,y+dy,z,BlockType.StoneBricks);
            // The bookshelf wall at z-11 (written z-12+1), one row inside the shell, spans
            // x+2..x+10 at y+1 and y+2. A later loop adds a third layer at y+3.
            for(int dx=2;dx<=10;dx++){S(w,x+dx,y+1,z-12+1,BlockType.Bookshelf);S(w,x+dx,y+2,z-12+1,BlockType.Bookshelf);}
            // Three flowers at y+1 along z-9, two apart on x.
            S(w,x-9,y+1,z-9,BlockType.FlowerRed); S(w,x-7,y+1,z-9,BlockType.FlowerYellow); S(w,x-5,y+1,z-9,BlockType.FlowerBlue);
            // koninklijke kamer
            Box(w,x-2,y+L1,z-12+2,x+2,y+L1,z-12+4,BlockType.Marble);
            // Two Gold cells stacked at (x, z-9) on top of the Marble slab at y+L1, which spans
            // x-2..x+2, z-10..z-8.
            S(w,x,y+L1+1,z-12+3,BlockType.Gold);S(w,x,y+L1+2,z-12+3,BlockType.Gold);
            // Three items at y+L1+1 near (7, 7), on the first upper floor.
            S(w,x+6,y+L1+1,z+6,BlockType.CandyRed);S(w,x+8,y+L1+1,z+6,BlockType.CandyBlue);S(w,x+7,y+L1+1,z+8,BlockType.Chocolate);
            // logeerkamer
            Box(w,x-8,y+L2+1,z+6,x-7,y+L2+1,z+8,BlockType.WoolRed); S(w,x-8,y+L2+2,z+8,BlockType.WoolWhite);
            // A third Bookshelf layer at y+3 over the same x+2..x+10 span at z-11.
            for(int dx=2;dx<=10;dx++)S(w,x+dx,y+3,z-12+1,BlockType.Bookshelf);
            // begane grond
            PlaceTableCloth(5,-6,0,BlockType.WoolRed, ref ctx);PlaceGardenTree(8,-8,0,BlockType.Lantern, ref ctx);
            // Two Kist cells at y+1 on z+9, two apart on x.
            S(w,x+3,y+1,z+9,BlockType.Kist);S(w,x+5,y+1,z+9,BlockType.Kist);
            // The purple strip is at y+L1+1, so it lies on the first upper floor. It runs along z
            // from z-7 to z-1 at x.
            PlaceGardenTree(-7,-7,0,BlockType.FlowerPink, ref ctx);for(int pz=-7;pz<=-1;pz++)S(w,x,y+L1+1,z+pz,BlockType.WoolPurple);
            // eerste verdieping
            PlaceTableCloth(-6,5,L1,BlockType.WoolBlue, ref ctx);PlaceGardenTree(-6,5,L1,BlockType.Cake, ref ctx);
            // A Donut and a CandyBlue at y+L1+1 at x+5, on z+6 and z+8.
            S(w,x+5,y+L1+1,z+6,BlockType.Donut);S(w,x+5,y+L1+1,z+8,BlockType.CandyBlue);PlaceGardenTree(9,9,L1,BlockType.FlowerYellow, ref ctx);
            // tweede verdieping
            PlaceTableCloth(5,6,L2,BlockType.WoolPink, ref ctx);PlaceGardenTree(-6,8,L2,BlockType.Lantern, ref ctx);
            // A Bookshelf row along the x+11 wall (written x+12-1) at y+L2+1, for z+3..z+8.
            // Further items follow on the same floor.
            for(int pz=3;pz<=8;pz++)S(w,x+12-1,y+L2+1,z+pz,BlockType.Bookshelf);PlaceGardenTree(-4,-6,L2,BlockType.Lantern, ref ctx);S(w,x+4,y+L2+1,z-8,BlockType.Kist);
            foreach(var h in new[]{0,L1,L2})
            {
                // Two Lanterns per floor, three levels above each floor, on opposite diagonals
                // (-3, 3) and (3, -3).
                S(w,x-3,y+h+3,z+3,BlockType.Lantern); S(w,x+3,y+h+3,z-3,BlockType.Lantern);
            }
            // The Lift sits at (x, y, z+4), under the (0, 4) cell left out of the L1 floor.
            S(w,x,y,z+4,BlockType.Lift);
            // BuildStoneHut gets x and z already offset (x+7, z+7 and x-7, z-7), while its second
            // argument is a floor offset (0 or L2) that is not added to y here.
            BuildStoneHut(x+7,0,z+7, ref ctx); BuildStoneHut(x-7,L2,z-7, ref ctx);
            // torens
            Plate(w,x,y+20,z,11,BlockType.StoneBricks);
            foreach(var(dx,dz)in new[]{(-12,-12),(12,-12),(-12,12),(12,12)})
            {
                // Each corner tower is a 3x3 Walls span around (±12, ±12) from y to y+24, rising
                // four levels above the roof.
                Walls(w,x+dx-1,y,z+dz-1,x+dx+1,y+20+4,z+dz+1,BlockType.StoneBricks);
                // A Col of 2 from y+25 with WoolRed at y+27, the column start plus its length.
                Col(w,x+dx,y+20+5,z+dz,2,BlockType.OakLog); S(w,x+dx,y+20+7,z+dz,BlockType.WoolRed);
            }
            // dx steps by 2 from -12 to 12, placing 13 cells on each side at y+21, one level above
            // the roof.
            for(int dx=-12;dx<=12;dx+=2){S(w,x+dx,y+20+1,z-12,BlockType.StoneBricks);S(w,x+dx,y+20+1,z+12,BlockType.StoneBricks);
                S(w,x-12,y+20+1,z+dx,BlockType.StoneBricks);S(w,x+12,y+20+1,z+dx,BlockType.StoneBricks);}
        });
        Add("Eenhoornpaleis", BlockType.Marble, (w,x,y,z) => {
            // plateau 39x39 met marmeren muren en gouden hoekzuilen
            for(int dx=-19;dx<=19;dx++)for(int dz=-19;dz<=19;dz++){S(w,x+dx,y-1,z+dz,BlockType.Marble);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=26;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // The shell spans ±18 from y to y+16.
            Walls(w,x-18,y,z-18,x+18,y+16,z+18,BlockType.Marble);
            // Air over the 35x35 interior (±17) from y to y+20, four levels above the y+16 shell
            // top: 35 × 35 × 21 = 25,725 calls.
            for(int dx=-17;dx<=17;dx++)for(int dz=-17;dz<=17;dz++)for(int h=0;h<=20;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Gold Cols of 19 at the four (±18, ±18) shell corners, issued after the Walls call
            // for those cells.
            foreach(var(dx,dz)in new[]{(-18,-18),(18,-18),(-18,18),(18,18)})Col(w,x+dx,y,z+dz,19,BlockType.Gold);
            // Opening three wide and four high in the z+18 side, plus one more Air cell at (x,
            // y+4, z+18) that makes the middle five high.
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+18,BlockType.Air);
            S(w,x,y+4,z+18,BlockType.Air);
            S(w,x,y+2,z-18,BlockType.Rainbow); S(w,x-18,y+2,z,BlockType.Rainbow); S(w,x+18,y+2,z,BlockType.Rainbow);
            // A Gold ring at y+17 on the outer ±18 line, at every offset from -18 to 18; the four
            // corners are addressed by two calls each.
            for(int dx=-18;dx<=18;dx++){S(w,x+dx,y+16+1,z-18,BlockType.Gold);S(w,x+dx,y+16+1,z+18,BlockType.Gold);S(w,x-18,y+16+1,z+dx,BlockType.Gold);S(w,x+18,y+16+1,z+dx,BlockType.Gold);}
            // A Marble walkway at y+16, one cell inside the shell at ±17, for offsets -16..16. It
            // leaves the (±17, ±17) corners out.
            for(int dx=-16;dx<=16;dx++){S(w,x+dx,y+16,z-17,BlockType.Marble);S(w,x+dx,y+16,z+17,BlockType.Marble);S(w,x-17,y+16,z+dx,BlockType.Marble);S(w,x+17,y+16,z+dx,BlockType.Marble);}
            // The stair S(x-17+i, y+i, z+h), for i from 0 to 15 and h from 14 to 16, climbs three
            // wide along the z+14..z+16 band. It goes from (x-17, y) to (x-2, y+15), one level
            // below the y+16 walkway that runs along z+17 beside it.
            for(int i=0;i<16;i++)for(int h=14;h<=16;h++)S(w,x-17+i,y+i,z+h,BlockType.Marble);
            // The Spike starts at y+19 on the (18, 18) Gold column, and the Star is three levels
            // above it at y+22.
            Spike(w,x+18,y+16+3,z+18,3,BlockType.Gold); S(w,x+18,y+16+6,z+18,BlockType.Star);
            // lift = (int)(Math.Sin((dx+3)/6.0 · π) · 3). For dx = -3..3 this gives 0, 1 (1.5), 2
            // (2.60), 3, 2, 1 and 0, so seven Rainbow cells arch over the gate at y+17..y+20. At
            // dx = ±3 the lift is 0, so those calls target the same cells as the Gold ring at y+17
            // and come after it.
            for(int dx=-3;dx<=3;dx++){int lift=(int)(Math.Sin((dx+3)/6.0*Math.PI)*3);S(w,x+dx,y+16+1+lift,z+18,BlockType.Rainbow);}
            S(w,x,y,z,BlockType.Marble); S(w,x,y+1,z,BlockType.Unicorn);
            foreach(var(dx,dz)in new[]{(-3,-3),(3,-3),(-3,3),(3,3)})S(w,x+dx,y,z+dz,BlockType.FlowerPink);
            S(w,x-3,y+1,z-3,BlockType.Lantern); S(w,x+3,y+1,z+3,BlockType.Lantern);
            // A purple strip at y-1 from z+3 to z+16, running from in front of the centre toward
            // the gate. It comes after the Marble calls of the site loop for those cells.
            for(int dz=3;dz<=16;dz++)S(w,x,y-1,z+dz,BlockType.WoolPurple);
            // Six Marble posts of height 6, each with a Lantern at y+6, the post start plus its
            // length.
            foreach(var(dx,dz)in new[]{(-10,-10),(10,-10),(-10,6),(10,6),(-10,12),(10,12)}){Col(w,x+dx,y,z+dz,6,BlockType.Marble);S(w,x+dx,y+6,z+dz,BlockType.Lantern);}
            // 3x3 flower beds checkered on (i + j) & 1 at three corners. (-15, 15) is left out;
            // that corner lies under the stair band at z+14..z+16.
            foreach(var(dx,dz)in new[]{(-15,-15),(15,-15),(15,15)})for(int i=-1;i<=1;i++)for(int j=-1;j<=1;j++)S(w,x+dx+i,y,z+dz+j,((i+j)&1)==0?BlockType.FlowerPink:BlockType.FlowerBlue);
            // A Marble block two rows deep at z-16..z-15. Gold on its front row at y+1, and a Gold
            // Col of 3 from y+1 at z-16 with the Star at y+4, the column start plus its length.
            Box(w,x-1,y,z-16,x+1,y,z-15,BlockType.Marble);
            S(w,x,y+1,z-15,BlockType.Gold); S(w,x-1,y+1,z-15,BlockType.Gold); S(w,x+1,y+1,z-15,BlockType.Gold);
            Col(w,x,y+1,z-16,3,BlockType.Gold); S(w,x,y+4,z-16,BlockType.Star);
            // Two Kist cells at y on the (±13, -13) diagonals, the two corners on the side away
            // from the gate.
            S(w,x-13,y,z-13,BlockType.Kist); S(w,x+13,y,z-13,BlockType.Kist);
        });
        Add("Snoepkasteel", BlockType.CandyRed, (w,x,y,z) => {
            // Uses the same 39x39 site, ±18 shell from y to y+16 and 35x35 Air interior as
            // Eenhoornpaleis. Here the ground is Grass, the walls are CandyRed and the call count
            // is again 51,714.
            for(int dx=-19;dx<=19;dx++)for(int dz=-19;dz<=19;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=26;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Walls(w,x-18,y,z-18,x+18,y+16,z+18,BlockType.CandyRed);
            for(int dx=-17;dx<=17;dx++)for(int dz=-17;dz<=17;dz++)for(int h=0;h<=20;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Each corner gets a CandyBlue Col of 19 plus a WoolPink Spike of size 2 starting at
            // y+19.
            foreach(var(dx,dz)in new[]{(-18,-18),(18,-18),(-18,18),(18,18)}){Col(w,x+dx,y,z+dz,19,BlockType.CandyBlue);Spike(w,x+dx,y+16+3,z+dz,2,BlockType.WoolPink);}
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+18,BlockType.Air);
            S(w,x,y+4,z+18,BlockType.Air);
            S(w,x,y+2,z-18,BlockType.Glass); S(w,x-18,y+2,z,BlockType.Glass); S(w,x+18,y+2,z,BlockType.Glass);
            // The battlement ring steps by 2 from -18 to 18, giving 19 CandyBlue cells per side at
            // y+17. Eenhoornpaleis instead fills every offset on that line.
            for(int dx=-18;dx<=18;dx+=2){S(w,x+dx,y+16+1,z-18,BlockType.CandyBlue);S(w,x+dx,y+16+1,z+18,BlockType.CandyBlue);S(w,x-18,y+16+1,z+dx,BlockType.CandyBlue);S(w,x+18,y+16+1,z+dx,BlockType.CandyBlue);}
            for(int dx=-16;dx<=16;dx++){S(w,x+dx,y+16,z-17,BlockType.Chocolate);S(w,x+dx,y+16,z+17,BlockType.Chocolate);S(w,x-17,y+16,z+dx,BlockType.Chocolate);S(w,x+17,y+16,z+dx,BlockType.Chocolate);}
            // The Chocolate walkway and stair use the same offsets as the Marble ones in
            // Eenhoornpaleis: the walkway at ±17 on y+16, and the stair from (x-17, y) to (x-2,
            // y+15) across z+14..z+16.
            for(int i=0;i<16;i++)for(int h=14;h<=16;h++)S(w,x-17+i,y+i,z+h,BlockType.Chocolate);
            // Two Cake cells stacked at the centre, with GiftBoxes at y on the (-3, -3) and (3, 3)
            // diagonals.
            S(w,x,y,z,BlockType.Cake); S(w,x,y+1,z,BlockType.Cake);
            S(w,x-3,y,z-3,BlockType.GiftBox); S(w,x+3,y,z+3,BlockType.GiftBox);
            // The strip runs from z+3 to z+16, as in Eenhoornpaleis, but uses WoolPink.
            for(int dz=3;dz<=16;dz++)S(w,x,y-1,z+dz,BlockType.WoolPink);
            foreach(var(dx,dz)in new[]{(-10,-10),(10,-10),(-10,6),(10,6),(-10,12),(10,12)}){Col(w,x+dx,y,z+dz,6,BlockType.CandyBlue);S(w,x+dx,y+6,z+dz,BlockType.WoolPink);}
            // At each of three corners a Lollipop stands with CandyCane on its +x and +z
            // neighbours. (-15, 15) is skipped, the corner under the stair band.
            foreach(var(dx,dz)in new[]{(-15,-15),(15,-15),(15,15)}){S(w,x+dx,y,z+dz,BlockType.Lollipop);S(w,x+dx+1,y,z+dz,BlockType.CandyCane);S(w,x+dx,y,z+dz+1,BlockType.CandyCane);}
            // The same two-row block at z-16..z-15 as in Eenhoornpaleis, with a Chocolate Col of 3
            // from y+1 and the Star at y+4.
            Box(w,x-1,y,z-16,x+1,y,z-15,BlockType.CandyRed); S(w,x,y+1,z-15,BlockType.WoolPink);
            Col(w,x,y+1,z-16,3,BlockType.Chocolate); S(w,x,y+4,z-16,BlockType.Star);
            Col(w,x-13,y,z-13,2,BlockType.GiftBox); S(w,x-13,y+1,z-13,BlockType.GiftBox); S(w,x+13,y,z-13,BlockType.Kist);
        });
        Add("Bibliotheek", BlockType.Bookshelf, (w,x,y,z) => {
            // The same 39x39 site with OakPlanks at y-1, a Bricks shell of ±18 up to y+16, and the
            // 35x35 Air interior up to y+20.
            for(int dx=-19;dx<=19;dx++)for(int dz=-19;dz<=19;dz++){S(w,x+dx,y-1,z+dz,BlockType.OakPlanks);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=26;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Walls(w,x-18,y,z-18,x+18,y+16,z+18,BlockType.Bricks);
            for(int dx=-17;dx<=17;dx++)for(int dz=-17;dz<=17;dz++)for(int h=0;h<=20;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // The Bookshelf lining runs five levels high (y..y+4) on the ±17 line, just inside the
            // shell. The offsets run -17..17, so each (±17, ±17) corner is addressed by two calls.
            for(int dx=-17;dx<=17;dx++)for(int dy=0;dy<=4;dy++)
            {
                S(w,x+dx,y+dy,z-17,BlockType.Bookshelf); S(w,x+dx,y+dy,z+17,BlockType.Bookshelf);
                S(w,x-17,y+dy,z+dx,BlockType.Bookshelf); S(w,x+17,y+dy,z+dx,BlockType.Bookshelf);
            }
            // The opening is cleared through both the shell layer at z+18 and the shelf layer at
            // z+17, three wide and four high. One more cell at (x, y+4, z+18) extends the middle.
            for(int dx=-1;dx<=1;dx++)for(int dy=0;dy<=3;dy++){S(w,x+dx,y+dy,z+18,BlockType.Air);S(w,x+dx,y+dy,z+17,BlockType.Air);}
            S(w,x,y+4,z+18,BlockType.Air);
            S(w,x,y+2,z-18,BlockType.Glass); S(w,x-18,y+2,z,BlockType.Glass); S(w,x+18,y+2,z,BlockType.Glass);
            // The battlements step by 2 along the outer ±18 line at y+17, giving 19 cells per
            // side.
            for(int dx=-18;dx<=18;dx+=2){S(w,x+dx,y+16+1,z-18,BlockType.Bricks);S(w,x+dx,y+16+1,z+18,BlockType.Bricks);S(w,x-18,y+16+1,z+dx,BlockType.Bricks);S(w,x+18,y+16+1,z+dx,BlockType.Bricks);}
            for(int dx=-16;dx<=16;dx++){S(w,x+dx,y+16,z-17,BlockType.OakPlanks);S(w,x+dx,y+16,z+17,BlockType.OakPlanks);S(w,x-17,y+16,z+dx,BlockType.OakPlanks);S(w,x+17,y+16,z+dx,BlockType.OakPlanks);}
            // The stair is one cell wide at z+16 and climbs from (x-17, y) to (x-2, y+15). It ends
            // beside the plank walkway at y+16, which runs along z+17.
            for(int i=0;i<16;i++)S(w,x-17+i,y+i,z+16,BlockType.OakPlanks);
            S(w,x-3,y+1,z-3,BlockType.Lantern); S(w,x+3,y+1,z+3,BlockType.Lantern);
            // A Marble cell at the anchor, with a Star on it at y+1.
            S(w,x,y,z,BlockType.Marble); S(w,x,y+1,z,BlockType.Star);
        });
        Add("Speeltuin", BlockType.WoolYellow, (w,x,y,z) => {
            // A 15x15 site with Dirt only to y-6 and Air to y+9: 225 columns × 16 calls = 3600
            // calls.
            for(int dx=-7;dx<=7;dx++)for(int dz=-7;dz<=7;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A 4x4 sand area over x-6..x-3 and z-5..z-2 at y-1. Its border cells (12 of the 16)
            // also get OakPlanks at y.
            for(int dx=-6;dx<=-3;dx++)for(int dz=-5;dz<=-2;dz++){S(w,x+dx,y-1,z+dz,BlockType.Sand);if(dx==-6||dx==-3||dz==-5||dz==-2)S(w,x+dx,y,z+dz,BlockType.OakPlanks);}
            // An OakLog Col of 5 at (x-1, z+3), then Ice from (x, y+5) stepping down one per +x to
            // (x+5, y). That is six cells, starting one step beside the column.
            Col(w,x-1,y,z+3,5,BlockType.OakLog); for(int i=0;i<=5;i++)S(w,x+i,y+5-i,z+3,BlockType.Ice);
            // Two OakLog Cols of 4 at x+3 and x+6 on z-5, with a bar at y+4 between them. Two
            // seats hang at y+2 at x+4 and x+5.
            Col(w,x+3,y,z-5,4,BlockType.OakLog); Col(w,x+6,y,z-5,4,BlockType.OakLog); Box(w,x+3,y+4,z-5,x+6,y+4,z-5,BlockType.OakLog);
            S(w,x+4,y+2,z-5,BlockType.WoolRed); S(w,x+5,y+2,z-5,BlockType.WoolBlue);
            // A Springpad at (x+5, y, z+5) with WoolPurple on its four axis neighbours.
            S(w,x+5,y,z+5,BlockType.Springpad);
            foreach(var(dx,dz)in new[]{(-1,0),(1,0),(0,-1),(0,1)})S(w,x+5+dx,y,z+5+dz,BlockType.WoolPurple);
            // A seesaw at z+5: a pivot at (x-5, y), a three-long plank at y+1, and seats at y+2 on
            // both ends.
            S(w,x-5,y,z+5,BlockType.OakLog); Box(w,x-6,y+1,z+5,x-4,y+1,z+5,BlockType.OakPlanks);
            S(w,x-6,y+2,z+5,BlockType.WoolGreen); S(w,x-4,y+2,z+5,BlockType.WoolOrange);
            S(w,x-2,y,z+6,BlockType.Kist);
            var towels=new[] {BlockType.WoolRed,BlockType.WoolBlue,BlockType.WoolGreen,BlockType.WoolPink};
            // ti++ % towels.Length walks the four-entry array in order. The four posts at (-6,
            // -6), (6, -6), (-6, 6) and (6, 6) get WoolRed, WoolBlue, WoolGreen and WoolPink at
            // y+3, the column start plus its length.
            int ti=0;foreach(var(dx,dz)in new[]{(-6,-6),(6,-6),(-6,6),(6,6)}){Col(w,x+dx,y,z+dz,3,BlockType.OakLog);S(w,x+dx,y+3,z+dz,towels[ti++%towels.Length]);}
        });
        Add("Markt", BlockType.WoolOrange, (w,x,y,z) => {
            // A 13x13 site with Air to y+9: 169 columns × 17 calls = 2873 calls.
            for(int dx=-6;dx<=6;dx++)for(int dz=-6;dz<=6;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // An 11x11 StoneBricks Walls span (±5) from y to y+4. A plank Plate of size 4 covers
            // y-1 inside it.
            Walls(w,x-5,y,z-5,x+5,y+4,z+5,BlockType.StoneBricks);
            Plate(w,x,y-1,z,4,BlockType.OakPlanks);
            // The inner Air covers the 9x9 at y..y+3.
            for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++)for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            // Opening five wide and three high in the z+5 side.
            for(int dx=-2;dx<=2;dx++)for(int dy=0;dy<=2;dy++)S(w,x+dx,y+dy,z+5,BlockType.Air);
            // A three-wide Path at y-1 for z+6 to z+8. Only z+6 lies within the ±6 prepared site;
            // z+7 and z+8 lie beyond it.
            for(int i=1;i<=3;i++)Box(w,x-1,y-1,z+5+i,x+1,y-1,z+5+i,BlockType.Path);
            S(w,x-5,y+2,z-2,BlockType.Glass); S(w,x-5,y+2,z+2,BlockType.Glass); S(w,x+5,y+2,z-2,BlockType.Glass); S(w,x+5,y+2,z+2,BlockType.Glass);
            var treats=new[] {BlockType.Watermelon,BlockType.Cake,BlockType.Aardbei,BlockType.GiftBox};
            // The four stalls are two apart on z (gz = z-3, z-1, z+1, z+3) at x-4. Each places an
            // OakPlanks counter at y and treats[i] on it at y+1, which takes Watermelon, Cake,
            // Aardbei and GiftBox in that order.
            for(int i=0;i<4;i++){int gz=z-3+i*2;S(w,x-5+1,y,gz,BlockType.OakPlanks);S(w,x-5+1,y+1,gz,treats[i]);} // kramen links
            S(w,x+5-1,y,z-1,BlockType.OakPlanks); S(w,x+5-1,y+1,z-1,BlockType.FlowerRed);
            S(w,x+5-1,y,z+1,BlockType.OakPlanks); S(w,x+5-1,y+1,z+1,BlockType.FlowerYellow);
            // Two Lanterns at y+3 at (x-4, z+4) and (x+4, z+4), just inside the corners of the
            // opening side.
            S(w,x-5+1,y+3,z+5-1,BlockType.Lantern); S(w,x+5-1,y+3,z+5-1,BlockType.Lantern);
            // werkplaats met deur + hendel
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-3,BlockType.OakPlanks);S(w,x-1,y+h,z-2,BlockType.OakPlanks);S(w,x+1,y+h,z-2,BlockType.OakPlanks);S(w,x-1,y+h,z-1,BlockType.OakPlanks);S(w,x+1,y+h,z-1,BlockType.OakPlanks);}
            // The 3x3 room follows the same pattern as in Boerderij: a back row at z-3, sides at
            // x±1, a ceiling at y+3, Deur at (x, z-1) facing +z, and the Schakelaar at (x+1, y,
            // z).
            for(int dx=-1;dx<=1;dx++)for(int dz=-3;dz<=-1;dz++)S(w,x+dx,y+3,z+dz,BlockType.OakPlanks);
            S(w,x,y,z-1,BlockType.Deur); S(w,x,y+1,z-1,BlockType.Deur); S(w,x,y+2,z-1,BlockType.OakPlanks);
            S(w,x+1,y,z,BlockType.Schakelaar);
            S(w,x,y,z-2,BlockType.Diamond); S(w,x,y+2,z-2,BlockType.Lantern);
            // The roof layer at y+5 covers the 11x11. dx+5 is never negative, so % 2 gives
            // WoolOrange for even dx+5 (dx = -5, -3, …, 5, six columns) and WoolWhite for the five
            // columns in between, as stripes along z.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++)S(w,x+dx,y+4+1,z+dz,((dx+5)%2)==0?BlockType.WoolOrange:BlockType.WoolWhite);
            // Two OakLog Cols of 3 at x-3 and x+3 on z+6, just outside the opening, with WoolBlue
            // and WoolGreen at y+3.
            Col(w,x-3,y,z+5+1,3,BlockType.OakLog); S(w,x-3,y+3,z+5+1,BlockType.WoolBlue);
            Col(w,x+3,y,z+5+1,3,BlockType.OakLog); S(w,x+3,y+3,z+5+1,BlockType.WoolGreen);
        });
        // -------- meer gebouwen --------
        Add("Wolkenpaleis", BlockType.Cloud, (w,x,y,z) => {
            // floor is the absolute height of the palace floor. Every hall call below is relative
            // to it, so moving the hall only needs this one value changed.
            int floor=y+7;
            // The Lift at the anchor with Air from y+1 to y+9, which passes through the floor and
            // reaches floor+2.
            S(w,x,y,z,BlockType.Lift); for(int h=1;h<=9;h++)S(w,x,y+h,z,BlockType.Air);
            // Four Cloud pillars at the diagonal neighbours, from y to y+6, ending one level below
            // floor.
            foreach(var(dx,dz)in new[]{(-1,-1),(1,-1),(-1,1),(1,1)}) for(int h=0;h<7;h++)S(w,x+dx,y+h,z+dz,BlockType.Cloud);
            // The Marble floor Plate of size 5 at floor is followed by Air at its centre, (x,
            // floor, z), which opens it over the Lift shaft.
            Plate(w,x,floor,z,5,BlockType.Marble); S(w,x,floor,z,BlockType.Air);
            // The hall walls span ±5 from floor+1 to floor+6, with Air over the inner 9x9 for
            // those six levels.
            Walls(w,x-5,floor+1,z-5,x+5,floor+6,z+5,BlockType.Cloud);
            for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++)for(int h=1;h<=6;h++)S(w,x+dx,floor+h,z+dz,BlockType.Air);
            S(w,x-5,floor+2,z,BlockType.Glass); S(w,x+5,floor+2,z,BlockType.Glass); S(w,x,floor+2,z-5,BlockType.Glass); S(w,x,floor+2,z+5,BlockType.Glass);
            // The same 3x3 room pattern as in Boerderij, built on the floor layer itself
            // (floor..floor+2), in Marble.
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,floor+h,z-4,BlockType.Marble);S(w,x-1,floor+h,z-3,BlockType.Marble);S(w,x+1,floor+h,z-3,BlockType.Marble);S(w,x-1,floor+h,z-2,BlockType.Marble);S(w,x+1,floor+h,z-2,BlockType.Marble);}
            for(int dx=-1;dx<=1;dx++)for(int dz=-4;dz<=-2;dz++)S(w,x+dx,floor+3,z+dz,BlockType.Marble);
            // Marble at (x, floor, z-2) first, so the Deur pair sits one level higher, at floor+1
            // and floor+2.
            S(w,x,floor,z-2,BlockType.Marble); S(w,x,floor+1,z-2,BlockType.Deur); S(w,x,floor+2,z-2,BlockType.Deur);
            // The Schakelaar is one level up at (x+1, floor+1, z-1), following the Deur's raised
            // level.
            S(w,x+1,floor+1,z-1,BlockType.Schakelaar);
            S(w,x,floor,z-3,BlockType.Marble); S(w,x,floor+1,z-3,BlockType.Diamond); S(w,x,floor+2,z-3,BlockType.Lantern);
            S(w,x+3,floor+2,z+3,BlockType.Lantern);
            // The roof: a Cloud Plate at floor+7, Gold at floor+8, a Rainbow Spike from floor+9,
            // and the Star at floor+12, three levels above the Spike start.
            Plate(w,x,floor+7,z,5,BlockType.Cloud); Plate(w,x,floor+8,z,2,BlockType.Gold); Spike(w,x,floor+9,z,3,BlockType.Rainbow); S(w,x,floor+12,z,BlockType.Star);
        });
        Add("Sterrenwacht", BlockType.Marble, (w,x,y,z) => {
            // A 15x15 site with Air to y+17, above the dome top at y+13: 225 columns × 25 calls =
            // 5625 calls.
            for(int dx=-7;dx<=7;dx++)for(int dz=-7;dz<=7;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=17;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // A 13x13 Marble shell (±6) from y to y+10, with Air over the inner 11x11 from y to
            // y+9 and a three-wide, three-high opening in the z+6 side.
            Walls(w,x-6,y,z-6,x+6,y+10,z+6,BlockType.Marble);
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++)for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            for(int dx=-1;dx<=1;dx++)for(int h=0;h<=2;h++)S(w,x+dx,y+h,z+6,BlockType.Air);
            // The mezzanine at y+5 covers only the z-5..z-1 half of the interior, across the full
            // x-5..x+5.
            Box(w,x-5,y+5,z-5,x+5,y+5,z-1,BlockType.OakPlanks);
            // The stair runs S(x+dx, y+i, z+4-i) for i from 0 to 5 at x-5..x-3. It climbs toward
            // -z from (z+4, y) to (z-1, y+5), reaching the mezzanine's z-1 edge at its height.
            for(int i=0;i<=5;i++)for(int dx=-5;dx<=-3;dx++)S(w,x+dx,y+i,z+4-i,BlockType.Marble);
            S(w,x-6,y+2,z,BlockType.Glass); S(w,x+6,y+2,z,BlockType.Glass); S(w,x-6,y+7,z,BlockType.Glass); S(w,x+6,y+7,z,BlockType.Glass); S(w,x,y+7,z-6,BlockType.Glass);
            // i counts down from 3 to 0, placing a Plate at y+10+(3-i) with size i. That gives
            // Glass at size 3 on y+10, 2 on y+11 and 1 on y+12, then the size-0 call with Star at
            // y+13.
            for(int i=3;i>=0;i--)Plate(w,x,y+10+(3-i),z,i,i==0?BlockType.Star:BlockType.Glass);
            // A bookshelf room on the ground floor in the -z, +x corner: a shelf wall at x+2 for
            // z-5..z-3 and another along z-2 for x+3..x+5, both five high. The shell closes the
            // other two sides.
            for(int dz=-5;dz<=-3;dz++)for(int dy=0;dy<=4;dy++)S(w,x+2,y+dy,z+dz,BlockType.Bookshelf);
            for(int dx=3;dx<=5;dx++)for(int dy=0;dy<=4;dy++)S(w,x+dx,y+dy,z-2,BlockType.Bookshelf);
            // Deur replaces two shelf cells at (x+4, z-2) at y and y+1. The Schakelaar is outside
            // at (x+5, y, z-1), and the Diamond is inside the room at (x+5, z-3).
            S(w,x+4,y,z-2,BlockType.Deur); S(w,x+4,y+1,z-2,BlockType.Deur); S(w,x+5,y,z-1,BlockType.Schakelaar);
            S(w,x+5,y,z-3,BlockType.Diamond); S(w,x+3,y+2,z-4,BlockType.Lantern); S(w,x-3,y+1,z+3,BlockType.Lantern); S(w,x-3,y+6,z-3,BlockType.Lantern);
            S(w,x,y,z,BlockType.Lift);
            // A 3x3 WoolBlue patch at y-1 around (x+3, z+3), issued after the site Grass, with a
            // post and a Star on its centre.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+3+dx,y-1,z+3+dz,BlockType.WoolBlue);
            S(w,x+3,y,z+3,BlockType.OakLog); S(w,x+3,y+1,z+3,BlockType.Star);
        });
        Add("Treinstation", BlockType.StoneBricks, (w,x,y,z) => {
            // An 11x11 site with Air to y+9: 121 columns × 17 calls = 2057 calls.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Walls(w,x-4,y,z-4,x+4,y+4,z+4,BlockType.StoneBricks);
            // Every column of the 7x7 interior (±3) gets Air from y to y+3, one level below the
            // y+4 top of the ±4 shell.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){Plate(w,x,y-1,z,3,BlockType.OakPlanks);for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // Opening three wide and three high in the z+4 side.
            for(int dx=-1;dx<=1;dx++)for(int dy=0;dy<=2;dy++)S(w,x+dx,y+dy,z+4,BlockType.Air);
            S(w,x-4,y+2,z,BlockType.Glass); S(w,x+4,y+2,z,BlockType.Glass); S(w,x-4,y+2,z+1,BlockType.Glass);
            S(w,x-3,y+1,z+1,BlockType.OakPlanks); S(w,x+3,y+1,z-1,BlockType.OakPlanks); S(w,x+3,y+1,z,BlockType.OakPlanks); S(w,x-3,y+2,z-2,BlockType.Lantern);
            // The same 3x3 room pattern as in Boerderij, in StoneBricks, with its ceiling at y+3
            // on the next line.
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-3,BlockType.StoneBricks);S(w,x-1,y+h,z-2,BlockType.StoneBricks);S(w,x+1,y+h,z-2,BlockType.StoneBricks);S(w,x-1,y+h,z-1,BlockType.StoneBricks);S(w,x+1,y+h,z-1,BlockType.StoneBricks);}
            for(int dx=-1;dx<=1;dx++)for(int dz=-3;dz<=-1;dz++)S(w,x+dx,y+3,z+dz,BlockType.StoneBricks);
            S(w,x,y,z-1,BlockType.Deur); S(w,x,y+1,z-1,BlockType.Deur); S(w,x,y+2,z-1,BlockType.StoneBricks);
            S(w,x+1,y,z,BlockType.Schakelaar);
            S(w,x,y,z-2,BlockType.Diamond); S(w,x,y+2,z-2,BlockType.Lantern);
            // The roof Plate of size 4 at y+5 sits over the ±4 shell, with Gold and then a Sign
            // stacked on the centre.
            Plate(w,x,y+5,z,4,BlockType.WoolRed); S(w,x,y+6,z,BlockType.Gold); S(w,x,y+7,z,BlockType.Sign);
            // perron
            Box(w,x-3,y-1,z+5,x+3,y-1,z+5,BlockType.StoneBricks);
            // OakLog Cols of 3 at both ends of the platform carry a WoolRed bar at y+3.
            Col(w,x-3,y,z+5,3,BlockType.OakLog); Col(w,x+3,y,z+5,3,BlockType.OakLog);
            Box(w,x-3,y+3,z+5,x+3,y+3,z+5,BlockType.WoolRed);
            // The Sign targets (x-3, y, z+5), the base cell of the x-3 OakLog column, and comes
            // after that Col call.
            S(w,x-3,y,z+5,BlockType.Sign);
        });
        Add("Bakkerij", BlockType.Cake, (w,x,y,z) => {
            // An 11x11 site with Air to y+9: 121 columns × 17 calls = 2057 calls, the same
            // footprint as Treinstation.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Grass);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Walls(w,x-4,y,z-4,x+4,y+4,z+4,BlockType.Bricks);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){Plate(w,x,y-1,z,3,BlockType.OakPlanks);for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            // Unlike Treinstation, the opening in the z+4 side is one wide, three high.
            for(int h=0;h<=2;h++)S(w,x,y+h,z+4,BlockType.Air);
            S(w,x-4,y+2,z,BlockType.Glass); S(w,x+4,y+2,z,BlockType.Glass); S(w,x+2,y+2,z+4,BlockType.Glass);
            // A two-high Bricks stack with a Lantern beside it in the x+3, z-3 corner.
            S(w,x+3,y,z-3,BlockType.Bricks); S(w,x+3,y+1,z-3,BlockType.Bricks); S(w,x+3,y,z-2,BlockType.Lantern);
            // The counter is three OakPlanks at y along z+2 from x-3 to x-1, with Cake, Chocolate
            // and CandyRed on it at y+1.
            for(int dx=-3;dx<=-1;dx++)S(w,x+dx,y,z+2,BlockType.OakPlanks); S(w,x-3,y+1,z+2,BlockType.Cake); S(w,x-2,y+1,z+2,BlockType.Chocolate); S(w,x-1,y+1,z+2,BlockType.CandyRed);
            // The same 3x3 room pattern as in Boerderij, in Bricks.
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-3,BlockType.Bricks);S(w,x-1,y+h,z-2,BlockType.Bricks);S(w,x+1,y+h,z-2,BlockType.Bricks);S(w,x-1,y+h,z-1,BlockType.Bricks);S(w,x+1,y+h,z-1,BlockType.Bricks);}
            for(int dx=-1;dx<=1;dx++)for(int dz=-3;dz<=-1;dz++)S(w,x+dx,y+3,z+dz,BlockType.Bricks);
            S(w,x,y,z-1,BlockType.Deur); S(w,x,y+1,z-1,BlockType.Deur); S(w,x,y+2,z-1,BlockType.Bricks);
            S(w,x+1,y,z,BlockType.Schakelaar);
            S(w,x,y,z-2,BlockType.Diamond); S(w,x,y+2,z-2,BlockType.Lantern);
            // The roof is a WoolPink Plate of size 4 at y+5 with Cake on its centre. The Sign sits
            // at (x-3, y, z+5), one beyond the opening side.
            Plate(w,x,y+5,z,4,BlockType.WoolPink); S(w,x,y+6,z,BlockType.Cake); S(w,x-3,y,z+5,BlockType.Sign);
        });
        Add("Strandhuis", BlockType.Sand, (w,x,y,z) => {
            // An 11x11 site with Sand at y-1 and Air to y+9: 2057 calls.
            for(int dx=-5;dx<=5;dx++)for(int dz=-5;dz<=5;dz++){S(w,x+dx,y-1,z+dz,BlockType.Sand);for(int d=2;d<=7;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=9;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Walls(w,x-4,y,z-4,x+4,y+4,z+4,BlockType.OakPlanks);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){Plate(w,x,y-1,z,3,BlockType.OakPlanks);for(int h=0;h<=3;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            for(int dx=-1;dx<=1;dx++)for(int dy=0;dy<=2;dy++)S(w,x+dx,y+dy,z+4,BlockType.Air);
            // A window three wide and two high on the x-4 side: Glass at y+1 and y+2 for z-1..z+1.
            for(int dz=-1;dz<=1;dz++){S(w,x-4,y+1,z+dz,BlockType.Glass);S(w,x-4,y+2,z+dz,BlockType.Glass);}
            S(w,x+4,y+2,z,BlockType.Glass); S(w,x+3,y+1,z-1,BlockType.OakPlanks); S(w,x+3,y+1,z,BlockType.OakPlanks); S(w,x-3,y+2,z-2,BlockType.Lantern);
            // The same 3x3 room pattern as in Boerderij, in OakPlanks.
            for(int h=0;h<=2;h++){for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+h,z-3,BlockType.OakPlanks);S(w,x-1,y+h,z-2,BlockType.OakPlanks);S(w,x+1,y+h,z-2,BlockType.OakPlanks);S(w,x-1,y+h,z-1,BlockType.OakPlanks);S(w,x+1,y+h,z-1,BlockType.OakPlanks);}
            for(int dx=-1;dx<=1;dx++)for(int dz=-3;dz<=-1;dz++)S(w,x+dx,y+3,z+dz,BlockType.OakPlanks);
            S(w,x,y,z-1,BlockType.Deur); S(w,x,y+1,z-1,BlockType.Deur); S(w,x,y+2,z-1,BlockType.OakPlanks);
            S(w,x+1,y,z,BlockType.Schakelaar);
            S(w,x,y,z-2,BlockType.Diamond); S(w,x,y+2,z-2,BlockType.Lantern);
            Plate(w,x,y+5,z,4,BlockType.WoolYellow); S(w,x,y+6,z,BlockType.WoolOrange);
            // Two trees at the (±5, 5) corners of the prepared site: an OakLog Col of 4 with a
            // Leaves Plate of size 1 at y+4, the column start plus its length.
            Col(w,x-5,y,z+5,4,BlockType.OakLog); Plate(w,x-5,y+4,z+5,1,BlockType.Leaves);
            Col(w,x+5,y,z+5,4,BlockType.OakLog); Plate(w,x+5,y+4,z+5,1,BlockType.Leaves);
            // These two cells at y-1 received Sand from the site loop, and the Water calls come
            // after it.
            S(w,x-3,y-1,z+5,BlockType.Water); S(w,x-2,y-1,z+5,BlockType.Water);
        });
        Add("Hooiveld", BlockType.Hay, (w,x,y,z) => {
            // The offsets step by 2 from -4 to 4 on both axes, giving 5 × 5 = 25 two-high Hay
            // stacks with one-cell gaps between them. The Pumpkin tops the centre stack at y+2.
            for(int dx=-4;dx<=4;dx+=2)for(int dz=-4;dz<=4;dz+=2){S(w,x+dx,y,z+dz,BlockType.Hay);S(w,x+dx,y+1,z+dz,BlockType.Hay);}
            S(w,x,y+2,z,BlockType.Pumpkin);
        });
        Add("Brandweerwagen", BlockType.WoolRed, (w,x,y,z) => {
            // The body spans x-1..x+1 and z-3..z+3 over y..y+1, with an upper layer at y+2 from
            // z-3 to z+1 and Glass at y+3 for z-2..z.
            Box(w,x-1,y,z-3,x+1,y+1,z+3,BlockType.WoolRed); Box(w,x-1,y+2,z-3,x+1,y+2,z+1,BlockType.WoolRed);
            // The WoolWhite row at (y+1, z-3) targets cells the body Box already spans and comes
            // after it.
            Box(w,x-1,y+3,z-2,x+1,y+3,z,BlockType.Glass); Box(w,x-1,y+1,z-3,x+1,y+1,z-3,BlockType.WoolWhite);
            S(w,x,y+4,z,BlockType.WoolBlue);
            // The four Stone wheels take the body's bottom corners at y, again after the Box call.
            S(w,x-1,y,z-3,BlockType.Stone); S(w,x+1,y,z-3,BlockType.Stone); S(w,x-1,y,z+3,BlockType.Stone); S(w,x+1,y,z+3,BlockType.Stone);
        });
        Add("Schoolbus", BlockType.WoolYellow, (w,x,y,z) => {
            // A 3x9x3 WoolYellow Box. dz takes -3, -1, 1 and 3, so each side at y+2 gets four
            // Glass cells.
            Box(w,x-1,y,z-4,x+1,y+2,z+4,BlockType.WoolYellow);
            for(int dz=-3;dz<=3;dz+=2){S(w,x-1,y+2,z+dz,BlockType.Glass);S(w,x+1,y+2,z+dz,BlockType.Glass);}
            // With a step of 6, dz takes only -3 and 3, so four Stone cells in total go on the y
            // layer.
            for(int dz=-3;dz<=3;dz+=6){S(w,x-1,y,z+dz,BlockType.Stone);S(w,x+1,y,z+dz,BlockType.Stone);}
            // WoolWhite at the middle of the z+4 end and WoolRed at the middle of the z-4 end,
            // both at y+1.
            S(w,x,y+1,z+4,BlockType.WoolWhite); S(w,x,y+1,z-4,BlockType.WoolRed);
        });
        Add("Trein-locomotief", BlockType.WoolBlue, (w,x,y,z) => {
            // A Stone chassis seven long (z-3..z+3) at y, a main WoolBlue block over z-1..z+2 from
            // y+1 to y+3, and a lower front block over z-3..z-2 for y+1..y+2.
            Box(w,x-1,y,z-3,x+1,y,z+3,BlockType.Stone);
            Box(w,x-1,y+1,z-1,x+1,y+3,z+2,BlockType.WoolBlue); Box(w,x-1,y+1,z-3,x+1,y+2,z-2,BlockType.WoolBlue);
            // A Stone Col of 2 from y+3 at z-2, with WoolWhite at y+4. The Glass layer at y+3
            // overlays the top of the main block.
            Col(w,x,y+3,z-2,2,BlockType.Stone); S(w,x,y+4,z-2,BlockType.WoolWhite);
            Box(w,x-1,y+3,z-1,x+1,y+3,z+1,BlockType.Glass);
            // Stone at dz = -3, -1, 1, 3 on both sides at y, after the chassis Box for those
            // cells.
            for(int dz=-3;dz<=3;dz+=2){S(w,x-1,y,z+dz,BlockType.Stone);S(w,x+1,y,z+dz,BlockType.Stone);}
        });
        Add("Trein-wagon", BlockType.WoolPurple, (w,x,y,z) => {
            // The same chassis as the locomotive with a full WoolPurple box over y+1..y+3. Glass
            // runs along both sides at y+2 for z-2..z+2.
            Box(w,x-1,y,z-3,x+1,y,z+3,BlockType.Stone);
            Box(w,x-1,y+1,z-3,x+1,y+3,z+3,BlockType.WoolPurple);
            for(int dz=-2;dz<=2;dz++){S(w,x-1,y+2,z+dz,BlockType.Glass);S(w,x+1,y+2,z+dz,BlockType.Glass);}
            for(int dz=-3;dz<=3;dz+=2){S(w,x-1,y,z+dz,BlockType.Stone);S(w,x+1,y,z+dz,BlockType.Stone);}
        });
        Add("Rails", BlockType.Stone, (w,x,y,z) => {
            // Two Stone rails at x±1 along z-5..z+5. dz+5 is never negative, so (dz + 5) % 2 == 0
            // picks dz = -5, -3, -1, 1, 3, 5: six OakLog sleepers on the centre line.
            for(int dz=-5;dz<=5;dz++){S(w,x-1,y,z+dz,BlockType.Stone);S(w,x+1,y,z+dz,BlockType.Stone);if((dz+5)%2==0)S(w,x,y,z+dz,BlockType.OakLog);}
        });
        Add("Vliegtuig", BlockType.WoolWhite, (w,x,y,z) => {
            // A fuselage along z from z-4 to z+2 at y+4..y+5, in the x plane, and a wing two deep
            // (z..z+1) from x-3 to x+3 at y+5.
            Box(w,x,y+4,z-4,x,y+5,z+2,BlockType.WoolWhite); Box(w,x-3,y+5,z,x+3,y+5,z+1,BlockType.WoolWhite);
            // At the z+2 end, a three-wide cross-piece at y+5 and a Col of 2 from y+6. Glass caps
            // the z-4 end, and WoolRed and WoolBlue mark the wing tips.
            Box(w,x-1,y+5,z+2,x+1,y+5,z+2,BlockType.WoolWhite); Col(w,x,y+6,z+2,2,BlockType.WoolWhite);
            S(w,x,y+5,z-4,BlockType.Glass); S(w,x-3,y+5,z,BlockType.WoolRed); S(w,x+3,y+5,z,BlockType.WoolBlue);
        });
        Add("Boot", BlockType.OakLog, (w,x,y,z) => {
            // An OakLog hull floor seven long at y, with side walls at y+1 at both ends. The
            // middle (z-1..z) holds an OakPlanks block two high with WoolWhite on it at y+3.
            Box(w,x-1,y,z-3,x+1,y,z+3,BlockType.OakLog);
            Box(w,x-1,y+1,z-3,x+1,y+1,z-2,BlockType.OakLog); Box(w,x-1,y+1,z+1,x+1,y+1,z+3,BlockType.OakLog);
            Box(w,x-1,y+1,z-1,x+1,y+2,z,BlockType.OakPlanks); S(w,x,y+3,z,BlockType.WoolWhite);
            // A mast Col of 3 from y+2 at z+3, with WoolRed at y+4, a cell the Col's range also
            // reaches.
            Col(w,x,y+2,z+3,3,BlockType.OakLog); S(w,x,y+4,z+3,BlockType.WoolRed);
        });
        Add("Helikopter", BlockType.WoolBlue, (w,x,y,z) => {
            // A 3x3 WoolBlue cabin from y+2 to y+3 with a one-cell beam along z at y+2, then a
            // Stone hub at (x, y+3, z) in the cabin's top layer.
            Box(w,x-1,y+2,z-1,x+1,y+3,z+1,BlockType.WoolBlue); Box(w,x,y+2,z-2,x,y+2,z+2,BlockType.WoolBlue);
            S(w,x,y+3,z,BlockType.Stone);
            // Two crossing Stone bars at y+4, each seven long, one along x and one along z. The
            // cabin's Glass sits at y+1, with two Stone skids at y on x±1.
            Box(w,x-3,y+4,z,x+3,y+4,z,BlockType.Stone); Box(w,x,y+4,z-3,x,y+4,z+3,BlockType.Stone);
            S(w,x,y+1,z,BlockType.Glass); S(w,x-1,y,z,BlockType.Stone); S(w,x+1,y,z,BlockType.Stone);
        });
        // Single-purpose furniture. Each entry passes its main BlockType to both Add and the S
        // call at the anchor, and adds at most a few neighbouring cells.
        Add("Bed", BlockType.BedHoofd, (w,x,y,z) => { S(w,x,y,z,BlockType.BedHoofd); S(w,x,y,z+1,BlockType.BedVoet); });
        Add("Eettafel", BlockType.Tafel, (w,x,y,z) => { S(w,x,y,z,BlockType.Tafel); S(w,x-1,y,z,BlockType.Stoel); S(w,x+1,y,z,BlockType.Stoel); S(w,x,y+1,z,BlockType.FlowerYellow); });
        Add("Bank", BlockType.Bank, (w,x,y,z) => { S(w,x,y,z,BlockType.Bank); S(w,x-1,y,z,BlockType.Bank); S(w,x+1,y,z,BlockType.Bank); });
        Add("Kast", BlockType.Kast, (w,x,y,z) => { S(w,x,y,z,BlockType.Kast); });
        // Knusse-kamer packs six furniture cells into a 3x3 footprint at y, with a Gloeiblok on
        // the Tafel at (x, y+1, z+1).
        Add("Knusse-kamer", BlockType.BedHoofd, (w,x,y,z) => {
            S(w,x-1,y,z-1,BlockType.BedHoofd); S(w,x-1,y,z,BlockType.BedVoet); S(w,x+1,y,z-1,BlockType.Kast);
            S(w,x+1,y,z+1,BlockType.Stoel); S(w,x,y,z+1,BlockType.Tafel); S(w,x,y+1,z+1,BlockType.Gloeiblok);
        });
        Add("Keuken", BlockType.Oven, (w,x,y,z) => {
            // Two Kast cells flank the Oven along x, and a Tafel stands in front of it at z+1. A
            // Gloeiblok sits on each Kast at y+1.
            S(w,x-1,y,z,BlockType.Kast); S(w,x,y,z,BlockType.Oven); S(w,x+1,y,z,BlockType.Kast); S(w,x,y,z+1,BlockType.Tafel);
            S(w,x-1,y+1,z,BlockType.Gloeiblok); S(w,x+1,y+1,z,BlockType.Gloeiblok);
        });
        Add("Muziekhoek", BlockType.Muziekdoos, (w,x,y,z) => {
            // The Muziekdoos sits between two Stoel cells. The row at z+1 holds NotepadC, NotepadE
            // and NotepadG in that order along x.
            S(w,x,y,z,BlockType.Muziekdoos); S(w,x-1,y,z,BlockType.Stoel); S(w,x+1,y,z,BlockType.Stoel);
            S(w,x-1,y,z+1,BlockType.NotepadC); S(w,x,y,z+1,BlockType.NotepadE); S(w,x+1,y,z+1,BlockType.NotepadG);
        });
        Add("Slimme-deur", BlockType.Deur, (w,x,y,z) => {
            // A StoneBricks frame: Cols of 3 at x±1 and a lintel at y+3. A Deur pair fills x at y
            // and y+1; a Knop sits at x-2 and a Lamp at x+2, both at y+1.
            Col(w,x-1,y,z,3,BlockType.StoneBricks); Col(w,x+1,y,z,3,BlockType.StoneBricks); Box(w,x-1,y+3,z,x+1,y+3,z,BlockType.StoneBricks);
            S(w,x,y,z,BlockType.Deur); S(w,x,y+1,z,BlockType.Deur); S(w,x-2,y+1,z,BlockType.Knop); S(w,x+2,y+1,z,BlockType.Lamp);
        });
        Add("Tafellamp", BlockType.Lantern, (w,x,y,z) => { S(w,x,y,z,BlockType.OakLog); S(w,x,y+1,z,BlockType.OakPlanks); S(w,x,y+2,z,BlockType.Lantern); });
        // A plus shape of WoolWhite around a Gold centre at y+2: left and right on x, above at y+3
        // and below at y+1, all on the anchor's z plane.
        Add("Wandklok", BlockType.Gold, (w,x,y,z) => {
            S(w,x,y+2,z,BlockType.Gold); S(w,x-1,y+2,z,BlockType.WoolWhite); S(w,x+1,y+2,z,BlockType.WoolWhite); S(w,x,y+1,z,BlockType.WoolWhite); S(w,x,y+3,z,BlockType.WoolWhite);
        });
        Add("Open-haard", BlockType.Bricks, (w,x,y,z) => {
            // A 3x4 Bricks wall one cell thick. The Air at (x, y+1, z) and the Ruby at (x, y, z)
            // replace two cells of its middle column after the Box call.
            Box(w,x-1,y,z,x+1,y+3,z,BlockType.Bricks); S(w,x,y+1,z,BlockType.Air); S(w,x,y,z,BlockType.Ruby);
            // A second Box at y+4..y+5 on the same x range, with a Col of 2 from y+6 over the
            // centre.
            Box(w,x-1,y+4,z,x+1,y+5,z,BlockType.Bricks); Col(w,x,y+6,z,2,BlockType.Bricks);
        });
        Add("Boekenkast-wand", BlockType.Bookshelf, (w,x,y,z) => {
            // A 5x3 Bookshelf wall with an OakPlanks row on top at y+3. That row uses two S calls
            // for its ends plus a Box for the middle three, which together cover x-2..x+2.
            Box(w,x-2,y,z,x+2,y+2,z,BlockType.Bookshelf); S(w,x-2,y+3,z,BlockType.OakPlanks); S(w,x+2,y+3,z,BlockType.OakPlanks); Box(w,x-1,y+3,z,x+1,y+3,z,BlockType.OakPlanks);
        });
        Add("Schilderij", BlockType.Rainbow, (w,x,y,z) => {
            // A 3x3 OakPlanks frame from y+1 to y+3, with its middle row at y+2 replaced by
            // WoolBlue, Rainbow and WoolGreen.
            Box(w,x-1,y+1,z,x+1,y+3,z,BlockType.OakPlanks); S(w,x,y+2,z,BlockType.Rainbow); S(w,x-1,y+2,z,BlockType.WoolBlue); S(w,x+1,y+2,z,BlockType.WoolGreen);
        });
        Add("Vuurwerk-bom", BlockType.GiftBox, (w,x,y,z) => { S(w,x,y,z,BlockType.GiftBox); S(w,x,y+1,z,BlockType.WoolYellow); });
        Add("Vuurwerktoren", BlockType.Cake, (w,x,y,z) => {
            // h runs from 0 to 4. The test h < 4 picks Cake for the four Plates at y..y+3 and Star
            // for the Plate at y+4; one more Star follows at y+5.
            for(int h=0;h<5;h++)Plate(w,x,y+h,z,1,h<4?BlockType.Cake:BlockType.Star);
            S(w,x,y+5,z,BlockType.Star);
        });
        Add("Deur", BlockType.Deur, (w,x,y,z) => {
            // Like Slimme-deur, but with an OakLog frame and only the Knop at x-2, with no Lamp.
            Col(w,x-1,y,z,3,BlockType.OakLog); Col(w,x+1,y,z,3,BlockType.OakLog); Box(w,x-1,y+3,z,x+1,y+3,z,BlockType.OakLog);
            S(w,x,y,z,BlockType.Deur); S(w,x,y+1,z,BlockType.Deur); S(w,x-2,y+1,z,BlockType.Knop);
        });
        Add("Hek", BlockType.OakLog, (w,x,y,z) => {
            // Five fence posts along z (z-2..z+2) with OakPlanks on each at y+1, and WoolRed caps
            // at y+2 on the two end posts.
            for(int dz=-2;dz<=2;dz++){S(w,x,y,z+dz,BlockType.OakLog);S(w,x,y+1,z+dz,BlockType.OakPlanks);}
            S(w,x,y+2,z-2,BlockType.WoolRed); S(w,x,y+2,z+2,BlockType.WoolRed);
        });
        Add("Picknicktafel", BlockType.OakPlanks, (w,x,y,z) => {
            // A three-long plank top at y+1 on OakLog legs at x±1. The benches at x±2 are an
            // OakLog at y with OakPlanks on it.
            Box(w,x-1,y+1,z,x+1,y+1,z,BlockType.OakPlanks); S(w,x-1,y,z,BlockType.OakLog); S(w,x+1,y,z,BlockType.OakLog);
            S(w,x-2,y,z,BlockType.OakLog); S(w,x-2,y+1,z,BlockType.OakPlanks); S(w,x+2,y,z,BlockType.OakLog); S(w,x+2,y+1,z,BlockType.OakPlanks);
            // A parasol pole Col of 2 from y+2, a WoolRed Plate of size 1 at y+4 (the column start
            // plus its length), and WoolYellow on top at y+5.
            Col(w,x,y+2,z,2,BlockType.OakLog); Plate(w,x,y+4,z,1,BlockType.WoolRed); S(w,x,y+5,z,BlockType.WoolYellow);
        });
        Add("Totempaal", BlockType.OakLog, (w,x,y,z) => {
            // A Col of 8 from y with four coloured bands at the odd offsets 1, 3, 5 and 7. A
            // Rainbow cell sits at y+8 with WoolPink wings on both x sides.
            Col(w,x,y,z,8,BlockType.OakLog);
            S(w,x,y+1,z,BlockType.WoolRed); S(w,x,y+3,z,BlockType.WoolBlue); S(w,x,y+5,z,BlockType.WoolYellow); S(w,x,y+7,z,BlockType.WoolGreen);
            S(w,x,y+8,z,BlockType.Rainbow); S(w,x-1,y+8,z,BlockType.WoolPink); S(w,x+1,y+8,z,BlockType.WoolPink);
        });
        Add("Wensput", BlockType.Stone, (w,x,y,z) => {
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){if(dx==0&&dz==0)S(w,x,y,z,BlockType.Water);else{S(w,x+dx,y,z+dz,BlockType.Stone);S(w,x+dx,y+1,z+dz,BlockType.Stone);}}
            S(w,x,y,z,BlockType.Water);
            // Two OakLog Cols of 3 from y+2 at x±1 carry a 3x3 WoolRed roof at y+5, with Gold on
            // top at y+6.
            Col(w,x-1,y+2,z,3,BlockType.OakLog); Col(w,x+1,y+2,z,3,BlockType.OakLog);
            Box(w,x-1,y+5,z-1,x+1,y+5,z+1,BlockType.WoolRed); S(w,x,y+6,z,BlockType.Gold);
        });
        Add("Taart-stapel", BlockType.Cake, (w,x,y,z) => {
            // r = 3 - h is clamped to 0, so the layers at y..y+4 are 7x7, 5x5, 3x3, 1 and 1 cells.
            // For h = 4 the raw value -1 also becomes 0, giving 49 + 25 + 9 + 1 + 1 = 85 Cake
            // calls.
            for(int h=0;h<5;h++){int r=3-h;if(r<0)r=0;for(int dx=-r;dx<=r;dx++)for(int dz=-r;dz<=r;dz++)S(w,x+dx,y+h,z+dz,BlockType.Cake);}
            // Decorations on the single-cell top at y+5 (WoolWhite at x±1, Star at x) and two Ruby
            // cells at y+6 over the WoolWhite ones.
            S(w,x-1,y+5,z,BlockType.WoolWhite); S(w,x+1,y+5,z,BlockType.WoolWhite); S(w,x,y+5,z,BlockType.Star);
            S(w,x-1,y+6,z,BlockType.Ruby); S(w,x+1,y+6,z,BlockType.Ruby);
        });
        Add("Pompoenveld", BlockType.Pumpkin, (w,x,y,z) => {
            // The offsets step by 2 from -2 to 2, giving a 3x3 grid of nine Pumpkins at y, each
            // over a Dirt call at y-1. The centre Pumpkin at (x, y, z) is followed by the Col
            // below, which starts at the same cell.
            for(int dx=-2;dx<=2;dx+=2)for(int dz=-2;dz<=2;dz+=2){S(w,x+dx,y-1,z+dz,BlockType.Dirt);S(w,x+dx,y,z+dz,BlockType.Pumpkin);}
            // A Col of 2 from the centre with a Pumpkin at y+2 and OakLog arms at y+1 on x±1.
            Col(w,x,y,z,2,BlockType.OakLog); S(w,x,y+2,z,BlockType.Pumpkin); S(w,x-1,y+1,z,BlockType.OakLog); S(w,x+1,y+1,z,BlockType.OakLog);
        });
        Add("Hangmat", BlockType.WoolPink, (w,x,y,z) => {
            // Two OakLog Cols of 3 at x±2. The hammock is three cells at y+1 between them
            // (WoolPink, WoolWhite, WoolPink), and the WoolWhite cells at y+2 sit on the two
            // posts.
            Col(w,x-2,y,z,3,BlockType.OakLog); Col(w,x+2,y,z,3,BlockType.OakLog);
            S(w,x-1,y+1,z,BlockType.WoolPink); S(w,x,y+1,z,BlockType.WoolWhite); S(w,x+1,y+1,z,BlockType.WoolPink);
            S(w,x-2,y+2,z,BlockType.WoolWhite); S(w,x+2,y+2,z,BlockType.WoolWhite);
        });
        Add("Klimrek", BlockType.OakLog, (w,x,y,z) => {
            // Four OakLog Cols of 4 at (±1, ±1), with rungs at x on z-1 and z+1 from y+1 to y+3. A
            // 3x3 WoolYellow top at y+4 and WoolRed at y+5 finish it.
            Col(w,x-1,y,z-1,4,BlockType.OakLog); Col(w,x+1,y,z-1,4,BlockType.OakLog); Col(w,x-1,y,z+1,4,BlockType.OakLog); Col(w,x+1,y,z+1,4,BlockType.OakLog);
            for(int h=1;h<=3;h++){S(w,x,y+h,z-1,BlockType.OakLog);S(w,x,y+h,z+1,BlockType.OakLog);}
            Box(w,x-1,y+4,z-1,x+1,y+4,z+1,BlockType.WoolYellow); S(w,x,y+5,z,BlockType.WoolRed);
        });
        Add("Pizza-tent", BlockType.WoolRed, (w,x,y,z) => {
            // Four OakLog Cols of 3 at (±2, ±1), and a Chocolate counter along z+1 at y+1 from x-2
            // to x+2.
            Col(w,x-2,y,z-1,3,BlockType.OakLog); Col(w,x+2,y,z-1,3,BlockType.OakLog); Col(w,x-2,y,z+1,3,BlockType.OakLog); Col(w,x+2,y,z+1,3,BlockType.OakLog);
            Box(w,x-2,y+1,z+1,x+2,y+1,z+1,BlockType.Chocolate);
            // dx+10 is never negative, so % 2 gives WoolRed for even dx (-2, 0, 2) and WoolWhite
            // for odd dx. The roof at y+4 is three rows deep on z.
            for(int dx=-2;dx<=2;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+4,z+dz,((dx+10)%2)==0?BlockType.WoolRed:BlockType.WoolWhite);
            // Items stand on the counter line z+1: WoolYellow at y+3, Cake and CandyRed at y+2.
            S(w,x,y+3,z+1,BlockType.WoolYellow); S(w,x-1,y+2,z+1,BlockType.Cake); S(w,x+1,y+2,z+1,BlockType.CandyRed);
        });
        Add("Vissershaventje", BlockType.Water, (w,x,y,z) => {
            // Water at y, not y-1, for z+1..z+4 across x-2..x+2, and an OakPlanks dock at y for
            // z-2..z.
            for(int dx=-2;dx<=2;dx++)for(int dz=1;dz<=4;dz++)S(w,x+dx,y,z+dz,BlockType.Water);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=0;dz++)S(w,x+dx,y,z+dz,BlockType.OakPlanks);
            // The boat sits on the water rows: an OakLog hull at y+1 for z+2..z+3 with an
            // OakPlanks deck at y+2 on z+2. A mast Col of 2 from y+3 carries a WoolRed flag at
            // y+5.
            Box(w,x-1,y+1,z+2,x+1,y+1,z+3,BlockType.OakLog); Box(w,x-1,y+2,z+2,x+1,y+2,z+2,BlockType.OakPlanks);
            Col(w,x,y+3,z+2,2,BlockType.OakLog); S(w,x,y+5,z+2,BlockType.WoolRed);
            // A lamp post Col of 3 from y+1 at the dock corner (x-2, z-2), with its Lantern at
            // y+4.
            Col(w,x-2,y+1,z-2,3,BlockType.OakLog); S(w,x-2,y+4,z-2,BlockType.Lantern);
            S(w,x,y+1,z+1,BlockType.Chocolate);
        });
        Add("Sportveld", BlockType.Grass, (w,x,y,z) => {
            // A 9x9 Grass field at y. The WoolWhite lines follow on its edges at ±4 and across the
            // middle at z, all on the same layer.
            for(int dx=-4;dx<=4;dx++)for(int dz=-4;dz<=4;dz++)S(w,x+dx,y,z+dz,BlockType.Grass);
            for(int dx=-4;dx<=4;dx++){S(w,x+dx,y,z-4,BlockType.WoolWhite);S(w,x+dx,y,z+4,BlockType.WoolWhite);}
            for(int dz=-4;dz<=4;dz++){S(w,x-4,y,z+dz,BlockType.WoolWhite);S(w,x+4,y,z+dz,BlockType.WoolWhite);}
            for(int dx=-4;dx<=4;dx++)S(w,x+dx,y,z,BlockType.WoolWhite);
            // The WoolYellow at (x, y+1, z) stands on the centre line.
            S(w,x,y+1,z,BlockType.WoolYellow);
            // A goal at each of z-4 and z+4: OakLog posts at x±1 on y+1, with a three-wide
            // OakPlanks bar at y+2 across them.
            foreach(var gz in new[]{-4,4}){S(w,x-1,y+1,z+gz,BlockType.OakLog);S(w,x+1,y+1,z+gz,BlockType.OakLog);S(w,x-1,y+2,z+gz,BlockType.OakPlanks);S(w,x+1,y+2,z+gz,BlockType.OakPlanks);S(w,x,y+2,z+gz,BlockType.OakPlanks);}
        });
        Add("Pinguinkolonie", BlockType.Snow, (w,x,y,z) => {
            // A 7x7 Snow layer at y. Six two-cell figures stand in two rows at z-2 and z+2, dx -2,
            // 0 and 2, with WoolWhite at y+1 and Stone at y+2.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y,z+dz,BlockType.Snow);
            foreach(var(dx,dz)in new[]{(-2,-2),(0,-2),(2,-2),(-2,2),(0,2),(2,2)}){S(w,x+dx,y+1,z+dz,BlockType.WoolWhite);S(w,x+dx,y+2,z+dz,BlockType.Stone);}
            // Two Ice cells stacked at the centre, between the two rows.
            S(w,x,y+1,z,BlockType.Ice); S(w,x,y+2,z,BlockType.Ice);
        });
        Add("Berg-tempel", BlockType.Stone, (w,x,y,z) => {
            // A two-layer 7x7 StoneBricks base at y..y+1.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y,z+dz,BlockType.StoneBricks);S(w,x+dx,y+1,z+dz,BlockType.StoneBricks);}
            // Six Marble Cols of 4 from y+2 at the same six offsets as in Pinguinkolonie. They
            // carry a 7x7 Marble roof at y+6, the column start plus its length.
            foreach(var(dx,dz)in new[]{(-2,-2),(0,-2),(2,-2),(-2,2),(0,2),(2,2)})Col(w,x+dx,y+2,z+dz,4,BlockType.Marble);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y+6,z+dz,BlockType.Marble);
            // Gold, then Diamond at y+2 and y+3 at the centre, between the columns. The Star at
            // y+7 sits on the roof.
            S(w,x,y+2,z,BlockType.Gold); S(w,x,y+3,z,BlockType.Diamond); S(w,x,y+7,z,BlockType.Star);
        });
        Add("Reuzen-paddenstoel", BlockType.MushroomRed, (w,x,y,z) => {
            // The stem is five levels high (y..y+4). Each level places five cells in a plus shape:
            // the anchor column and its four axis neighbours.
            for(int h=0;h<5;h++){S(w,x,y+h,z,BlockType.WoolWhite);S(w,x-1,y+h,z,BlockType.WoolWhite);S(w,x+1,y+h,z,BlockType.WoolWhite);S(w,x,y+h,z-1,BlockType.WoolWhite);S(w,x,y+h,z+1,BlockType.WoolWhite);}
            // The cap at y+5 keeps dx² + dz² ≤ 9, which is 29 of the 49 cells in the 7x7 (7 on the
            // dx = 0 row, 5 on each dx = ±1 and ±2 row, 1 on each dx = ±3 row).
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)if(dx*dx+dz*dz<=9)S(w,x+dx,y+5,z+dz,BlockType.MushroomRed);
            // The cap continues with a Plate of size 2 at y+6 and one cell at y+7.
            Plate(w,x,y+6,z,2,BlockType.MushroomRed); S(w,x,y+7,z,BlockType.MushroomRed);
            // Four WoolWhite spots replace cells of the cap, two on the y+5 disc and two on the
            // y+6 Plate.
            S(w,x-2,y+5,z-1,BlockType.WoolWhite); S(w,x+2,y+5,z+1,BlockType.WoolWhite); S(w,x-1,y+6,z+1,BlockType.WoolWhite); S(w,x+1,y+6,z-1,BlockType.WoolWhite);
        });
        Add("Tovenaars-laboratorium", BlockType.WoolPurple, (w,x,y,z) => {
            // A 7x5 WoolPurple Walls span (x±3, z±2) four high (y..y+3), with a 7x5 Glass layer
            // over it at y+4.
            Walls(w,x-3,y,z-2,x+3,y+3,z+2,BlockType.WoolPurple);
            for(int dx=-3;dx<=3;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+4,z+dz,BlockType.Glass);
            // A Diamond on an OakPlanks block at the centre, at y+1 and y+2.
            S(w,x,y+1,z,BlockType.OakPlanks); S(w,x,y+2,z,BlockType.Diamond);
            // Four coloured cells across the z+2 wall at y+2, at x-2, x-1, x+1 and x+2.
            S(w,x-2,y+2,z+2,BlockType.Ruby); S(w,x-1,y+2,z+2,BlockType.Emerald); S(w,x+1,y+2,z+2,BlockType.Gold); S(w,x+2,y+2,z+2,BlockType.WoolGreen);
            // A five-long Bookshelf row at y+1 along z-1, one row inside the z-2 wall.
            Box(w,x-2,y+1,z-1,x+2,y+1,z-1,BlockType.Bookshelf);
            // Opening one wide and two high in the z-2 side, behind the Bookshelf row.
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
        });
        Add("Vlinderhuis", BlockType.Glass, (w,x,y,z) => {
            // A 7x7 Glass Walls span four high, with a full 7x7 Glass layer at y+4.
            Walls(w,x-3,y,z-3,x+3,y+3,z+3,BlockType.Glass);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y+4,z+dz,BlockType.Glass);
            // The tuples pair offsets with BlockTypes. All five plants sit at y+1, one level above
            // the y layer of the Walls span.
            foreach(var(dx,dz,col)in new[]{(-1,0,BlockType.FlowerRed),(1,0,BlockType.FlowerYellow),(-2,2,BlockType.FlowerBlue),(2,-2,BlockType.FlowerPink),(0,1,BlockType.ButterflyBush)})S(w,x+dx,y+1,z+dz,col);
            // Opening one wide and two high in the z-3 side.
            S(w,x,y,z-3,BlockType.Air); S(w,x,y+1,z-3,BlockType.Air);
        });
        Add("Cup-cake-toren", BlockType.Cake, (w,x,y,z) => {
            // A 3x3 Cake base at y, a three-cell Cake row at y+1 along x, then WoolPink and Cake
            // stacked at the centre.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y,z+dz,BlockType.Cake);
            S(w,x,y+1,z,BlockType.Cake); S(w,x+1,y+1,z,BlockType.Cake); S(w,x-1,y+1,z,BlockType.Cake);
            S(w,x,y+2,z,BlockType.WoolPink); S(w,x,y+3,z,BlockType.Cake);
            // Two Lollipops at x±2 at y+1 and two CandyCanes at z±2 at y frame the stack. The Star
            // is at y+4.
            S(w,x-2,y+1,z,BlockType.Lollipop); S(w,x+2,y+1,z,BlockType.Lollipop); S(w,x,y,z-2,BlockType.CandyCane); S(w,x,y,z+2,BlockType.CandyCane);
            S(w,x,y+4,z,BlockType.Star);
        });
        Add("Politiebureau", BlockType.WoolBlue, (w,x,y,z) => {
            // A 7x5 WoolBlue Walls span four high with a StoneBricks roof layer at y+4. The
            // WoolRed and WoolBlue at y+5 sit on the roof at x-1 and x+1.
            Walls(w,x-3,y,z-2,x+3,y+3,z+2,BlockType.WoolBlue);
            for(int dx=-3;dx<=3;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+4,z+dz,BlockType.StoneBricks);
            S(w,x-1,y+5,z,BlockType.WoolRed); S(w,x+1,y+5,z,BlockType.WoolBlue);
            S(w,x-2,y+2,z+2,BlockType.Glass); S(w,x+2,y+2,z+2,BlockType.Glass);
            // The loop counts dz down from 1 to -1. The visiting order does not change which cells
            // are reached: Stone at y+1 and y+2 across the x-3 side for z-1..z+1.
            for(int dz=1;dz>=-1;dz--){S(w,x-3,y+1,z+dz,BlockType.Stone);S(w,x-3,y+2,z+dz,BlockType.Stone);}
            // Opening in the z-2 side. The WoolWhite at (x, y+3, z-3) hangs one cell in front of
            // that side, above the opening.
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
            S(w,x,y+3,z-3,BlockType.WoolWhite);
        });
        Add("Ziekenhuis", BlockType.WoolWhite, (w,x,y,z) => {
            // A 7x7 WoolWhite Walls span five high (y..y+4) with a WoolWhite roof layer at y+5.
            Walls(w,x-3,y,z-3,x+3,y+4,z+3,BlockType.WoolWhite);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y+5,z+dz,BlockType.WoolWhite);
            // A WoolRed cross on the z+3 side: a vertical bar at x for y+1..y+4 and a horizontal
            // bar at y+3 for x-1..x+1, crossing at (x, y+3, z+3).
            for(int h=1;h<=4;h++)S(w,x,y+h,z+3,BlockType.WoolRed);
            for(int dx=-1;dx<=1;dx++)S(w,x+dx,y+3,z+3,BlockType.WoolRed);
            S(w,x-2,y+2,z+3,BlockType.Glass); S(w,x+2,y+2,z+3,BlockType.Glass);
            // Opening three wide and two high in the z-3 side, opposite the cross.
            for(int dx=-1;dx<=1;dx++){S(w,x+dx,y,z-3,BlockType.Air);S(w,x+dx,y+1,z-3,BlockType.Air);}
            S(w,x,y+6,z,BlockType.WoolYellow);
        });
        Add("Schatkist", BlockType.Gold, (w,x,y,z) => {
            // A 3x3 Chocolate base at y and a Chocolate ring at y+1 that leaves (x, y+1, z) empty
            // of calls.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y,z+dz,BlockType.Chocolate);
            for(int dx=-1;dx<=1;dx++){S(w,x+dx,y+1,z-1,BlockType.Chocolate);S(w,x+dx,y+1,z+1,BlockType.Chocolate);}
            S(w,x-1,y+1,z,BlockType.Chocolate); S(w,x+1,y+1,z,BlockType.Chocolate);
            // Gold at the four corners at y+2, and Diamond, Emerald and Ruby along the z line at
            // y+2.
            foreach(var(dx,dz)in new[]{(-1,-1),(1,-1),(-1,1),(1,1)})S(w,x+dx,y+2,z+dz,BlockType.Gold);
            S(w,x,y+2,z,BlockType.Diamond); S(w,x,y+2,z-1,BlockType.Emerald); S(w,x,y+2,z+1,BlockType.Ruby);
        });
        Add("Brug-met-wachters", BlockType.Stone, (w,x,y,z) => {
            // For each of the seven z offsets, a three-wide OakPlanks deck at y and OakLog rails
            // at x±2 on y+1.
            for(int dz=-3;dz<=3;dz++){S(w,x-1,y,z+dz,BlockType.OakPlanks);S(w,x,y,z+dz,BlockType.OakPlanks);S(w,x+1,y,z+dz,BlockType.OakPlanks);S(w,x-2,y+1,z+dz,BlockType.OakLog);S(w,x+2,y+1,z+dz,BlockType.OakLog);}
            // Stone pillars three high (y+1..y+3) at the four deck corners (±2, ±3), which first
            // target the rail cells at y+1 after the rail calls.
            for(int h=0;h<3;h++){S(w,x-2,y+1+h,z-3,BlockType.Stone);S(w,x+2,y+1+h,z-3,BlockType.Stone);S(w,x-2,y+1+h,z+3,BlockType.Stone);S(w,x+2,y+1+h,z+3,BlockType.Stone);}
            // A coloured cap at y+4 on each pillar, one level above its top.
            S(w,x-2,y+4,z-3,BlockType.WoolRed); S(w,x+2,y+4,z-3,BlockType.WoolBlue); S(w,x-2,y+4,z+3,BlockType.WoolYellow); S(w,x+2,y+4,z+3,BlockType.WoolGreen);
        });
        Add("Tovenaarstoren", BlockType.WoolPurple, (w,x,y,z) => {
            // One Walls call per level, with equal lower and upper y, for eight levels y..y+7 on a
            // 3x3 outline.
            for(int h=0;h<8;h++)Walls(w,x-1,y+h,z-1,x+1,y+h,z+1,BlockType.WoolPurple);
            // A stepped roof: Plate size 2 at y+8, size 1 at y+9, one cell at y+10, and the Star
            // at y+11.
            Plate(w,x,y+8,z,2,BlockType.WoolPurple); Plate(w,x,y+9,z,1,BlockType.WoolPurple); S(w,x,y+10,z,BlockType.WoolPurple); S(w,x,y+11,z,BlockType.Star);
            // Four gems at y+9 at the (±2, ±2) corners, on the size-2 Plate's corners.
            S(w,x-2,y+9,z-2,BlockType.Diamond); S(w,x+2,y+9,z-2,BlockType.Emerald); S(w,x-2,y+9,z+2,BlockType.Ruby); S(w,x+2,y+9,z+2,BlockType.Gold);
            // Glass at (x, y+3, z+1) and (x, y+5, z-1), on opposite sides at different heights.
            // Opening in the z-1 side at y and y+1.
            S(w,x,y+3,z+1,BlockType.Glass); S(w,x,y+5,z-1,BlockType.Glass);
            S(w,x,y,z-1,BlockType.Air); S(w,x,y+1,z-1,BlockType.Air);
        });
        Add("Kasteelpoort", BlockType.StoneBricks, (w,x,y,z) => {
            // Each level h = 0..5 gets two Walls calls: one for a pier at x-4..x-3 and one for a
            // pier at x+3..x+4, both 3 deep on z.
            for(int h=0;h<6;h++){Walls(w,x-4,y+h,z-1,x-3,y+h,z+1,BlockType.StoneBricks);Walls(w,x+3,y+h,z-1,x+4,y+h,z+1,BlockType.StoneBricks);}
            // At y+6, each pier gets two cells, on its z-1 and z+1 rows, for each of its two x
            // columns.
            for(int dx=-4;dx<=-3;dx++)for(int dz=-1;dz<=1;dz+=2)S(w,x+dx,y+6,z+dz,BlockType.StoneBricks);
            for(int dx=3;dx<=4;dx++)for(int dz=-1;dz<=1;dz+=2)S(w,x+dx,y+6,z+dz,BlockType.StoneBricks);
            // The arch over the passage spans x-3..x+3: rows on z-1 and z+1 at y+4, and a centre
            // row on z at y+5.
            for(int dx=-3;dx<=3;dx++){S(w,x+dx,y+4,z-1,BlockType.StoneBricks);S(w,x+dx,y+4,z+1,BlockType.StoneBricks);S(w,x+dx,y+5,z,BlockType.StoneBricks);}
            // Air at z for x-2..x+2 and y..y+2: the passage through the gate's middle row.
            for(int h=0;h<3;h++)for(int dx=-2;dx<=2;dx++)S(w,x+dx,y+h,z,BlockType.Air);
            // WoolRed caps at y+7 over the centre of each pier column, at x-4 and x+4.
            S(w,x-4,y+7,z,BlockType.WoolRed); S(w,x+4,y+7,z,BlockType.WoolRed);
        });
        Add("Ruimteschip", BlockType.WoolWhite, (w,x,y,z) => {
            // A 5x5 Stone pad at y. OakLog legs (Cols of 3 from y+1) stand at the four (±2, ±2)
            // corners.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.Stone);
            foreach(var(dx,dz)in new[]{(-2,-2),(2,-2),(-2,2),(2,2)})Col(w,x+dx,y+1,z+dz,3,BlockType.OakLog);
            // A 3x3 WoolWhite Walls span from y+1 to y+5, with Glass on the z+1 side at y+3.
            Walls(w,x-1,y+1,z-1,x+1,y+5,z+1,BlockType.WoolWhite);
            S(w,x,y+3,z+1,BlockType.Glass);
            // A WoolRed Plate of size 1 at y+6 and a tip at y+7. Four WoolRed fins sit at distance
            // 2 on each axis at y+1, between the legs.
            Plate(w,x,y+6,z,1,BlockType.WoolRed); S(w,x,y+7,z,BlockType.WoolRed);
            S(w,x-2,y+1,z,BlockType.WoolRed); S(w,x+2,y+1,z,BlockType.WoolRed); S(w,x,y+1,z-2,BlockType.WoolRed); S(w,x,y+1,z+2,BlockType.WoolRed);
        });
        Add("Maan-basis", BlockType.Glass, (w,x,y,z) => {
            // The base disc keeps dx² + dz² ≤ 9: 29 Stone cells at y.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)if(dx*dx+dz*dz<=9)S(w,x+dx,y,z+dz,BlockType.Stone);
            // The dome keeps r ≤ 4 at y+1 (13 Glass cells) and r ≤ 1 at y+2 (5 cells: the centre
            // and its axis neighbours).
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++){int r=dx*dx+dz*dz;if(r<=4){S(w,x+dx,y+1,z+dz,BlockType.Glass);if(r<=1)S(w,x+dx,y+2,z+dz,BlockType.Glass);}}
            // A WoolBlue corridor at y+1 for x+3..x+5, three wide on z, starting one cell beyond
            // the dome's (2, 0) edge.
            for(int dx=3;dx<=5;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+1,z+dz,BlockType.WoolBlue);
            // A Col of length 1 at (x+4, y, z), under the corridor's middle.
            Col(w,x+4,y,z,1,BlockType.OakLog);
            // A mast Col of 3 from y+3 over the dome, with WoolRed at y+6, the column start plus
            // its length.
            Col(w,x,y+3,z,3,BlockType.OakLog); S(w,x,y+6,z,BlockType.WoolRed);
        });
        Add("Onderwater-tempel", BlockType.Glass, (w,x,y,z) => {
            // A 7x7 Marble floor at y, WoolBlue Cols of 4 from y+1 at (±2, ±2), and a 7x7 Glass
            // roof at y+5, the column start plus its length.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y,z+dz,BlockType.Marble);
            foreach(var(dx,dz)in new[]{(-2,-2),(2,-2),(-2,2),(2,2)})Col(w,x+dx,y+1,z+dz,4,BlockType.WoolBlue);
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y+5,z+dz,BlockType.Glass);
            // Gold at y+1 and Diamond at y+2 at the centre.
            S(w,x,y+1,z,BlockType.Gold); S(w,x,y+2,z,BlockType.Diamond);
            // dx = ±4 with dz -3..3 gives 14 Water cells at y on the two x sides of the floor.
            for(int dx=-4;dx<=4;dx++)if(dx<-3||dx>3)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y,z+dz,BlockType.Water);
            // dz = ±4 with dx -3..3 adds 14 cells on the z sides. The (±4, ±4) corners are in
            // neither loop.
            for(int dz=-4;dz<=4;dz++)if(dz<-3||dz>3)for(int dx=-3;dx<=3;dx++)S(w,x+dx,y,z+dz,BlockType.Water);
        });
        Add("Hotelkamer", BlockType.OakPlanks, (w,x,y,z) => {
            // A 5x5 OakPlanks Walls span four high (y..y+3). The WoolBlue 5x5 layer at y follows
            // it, so the wall cells at y come after the Walls call.
            Walls(w,x-2,y,z-2,x+2,y+3,z+2,BlockType.OakPlanks);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.WoolBlue);
            // A WoolPink pair and a WoolWhite cell at y+1 in the x-1/z+1 area, an OakPlanks stack
            // two high at (x+1, z-1), and a Lantern at (x-1, y+1, z-1).
            S(w,x-1,y+1,z+1,BlockType.WoolPink); S(w,x,y+1,z+1,BlockType.WoolPink); S(w,x-1,y+1,z,BlockType.WoolWhite);
            S(w,x+1,y+1,z-1,BlockType.OakPlanks); S(w,x+1,y+2,z-1,BlockType.OakPlanks); S(w,x-1,y+1,z-1,BlockType.Lantern);
            // Glass at y+1 and y+2 in the middle of the x+2 side. Opening in the z-2 side, and a
            // WoolRed roof at y+4.
            S(w,x+2,y+1,z,BlockType.Glass); S(w,x+2,y+2,z,BlockType.Glass);
            S(w,x,y,z-2,BlockType.Air); S(w,x,y+1,z-2,BlockType.Air);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+4,z+dz,BlockType.WoolRed);
        });
        Add("Vulkaan", BlockType.Stone, (w,x,y,z) => {
            // r = 4 - h gives square layers of 9x9, 7x7, 5x5, 3x3 and 1 for y..y+4: 81 + 49 + 25 +
            // 9 + 1 = 165 Stone calls.
            for(int h=0;h<5;h++){int r=4-h;for(int dx=-r;dx<=r;dx++)for(int dz=-r;dz<=r;dz++)S(w,x+dx,y+h,z+dz,BlockType.Stone);}
            // The Ruby at the centre of y+4 replaces the single-cell top layer. The four Ruby
            // neighbours at y+4 lie outside the Stone, since that layer holds only the centre
            // cell.
            S(w,x,y+4,z,BlockType.Ruby); S(w,x-1,y+4,z,BlockType.Ruby); S(w,x+1,y+4,z,BlockType.Ruby); S(w,x,y+4,z-1,BlockType.Ruby); S(w,x,y+4,z+1,BlockType.Ruby);
            // Two Cloud cells stacked over the Ruby centre, at y+5 and y+6.
            S(w,x,y+5,z,BlockType.Cloud); S(w,x,y+6,z,BlockType.Cloud);
        });
        Add("Windmolen", BlockType.OakLog, (w,x,y,z) => {
            // A 3x3 OakLog Walls span five high (y..y+4), with a WoolRed Plate of size 1 at y+5
            // and one cell at y+6.
            Walls(w,x-1,y,z-1,x+1,y+4,z+1,BlockType.OakLog);
            Plate(w,x,y+5,z,1,BlockType.WoolRed); S(w,x,y+6,z,BlockType.WoolRed);
            // The blades are in the z+2 plane, one beyond the z+1 wall: a horizontal bar at y+4
            // from x-3 to x+3 and a vertical bar at x from y+1 to y+7, crossing at (x, y+4, z+2).
            for(int dx=-3;dx<=3;dx++)S(w,x+dx,y+4,z+2,BlockType.OakPlanks);
            for(int h=1;h<=7;h++)S(w,x,y+h,z+2,BlockType.OakPlanks);
            // Opening in the z-1 side, the side opposite the blades.
            S(w,x,y,z-1,BlockType.Air); S(w,x,y+1,z-1,BlockType.Air);
        });
        Add("Iglo-dorp", BlockType.Snow, (w,x,y,z) => {
            // Three small domes centred at (-4, 0), (4, 0) and (0, 4) from the anchor.
            foreach(var(ox,oz)in new[]{(-4,0),(4,0),(0,4)})
            {
                int cx=x+ox, cz=z+oz;
                // Each dome has r ≤ 4 (13 cells) at y and y+1, and r ≤ 1 (5 cells) at y+2. r is
                // dx² + dz², so (±2, 0) passes with 4 and (±1, ±1) with 2.
                for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++){int r=dx*dx+dz*dz;if(r<=4){S(w,cx+dx,y,cz+dz,BlockType.Snow);S(w,cx+dx,y+1,cz+dz,BlockType.Snow);if(r<=1)S(w,cx+dx,y+2,cz+dz,BlockType.Snow);}}
                // Each dome gets its opening at cz-2, toward -z. For the (0, 4) dome this is z+2,
                // and for the side domes it is z-2.
                S(w,cx,y,cz-2,BlockType.Air); S(w,cx,y+1,cz-2,BlockType.Air);
            }
            // A three-level figure at the anchor, between the domes: two Snow cells, WoolWhite at
            // y+3 and WoolOrange at y+4.
            S(w,x,y+1,z,BlockType.Snow); S(w,x,y+2,z,BlockType.Snow); S(w,x,y+3,z,BlockType.WoolWhite); S(w,x,y+4,z,BlockType.WoolOrange);
        });
        Add("Boerderij-complex", BlockType.WoolRed, (w,x,y,z) => {
            // A 5x5 WoolRed Walls span four high with an OakPlanks roof at y+4 and an OakLog at
            // y+5 on top.
            Walls(w,x-2,y,z-2,x+2,y+3,z+2,BlockType.WoolRed);
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y+4,z+dz,BlockType.OakPlanks);
            S(w,x,y+5,z,BlockType.OakLog);
            // Opening one wide and three high (y..y+2) in the z-2 side.
            for(int h=0;h<=2;h++)S(w,x,y+h,z-2,BlockType.Air);
            // The pen covers x+3..x+6 and z-2..z+1: 16 Hay cells at y.
            for(int dx=3;dx<=6;dx++)for(int dz=-2;dz<=1;dz++)S(w,x+dx,y,z+dz,BlockType.Hay);
            // Fence rails at y+1 along z-2 and z+1 from x+3 to x+6, plus one at (x+6, y+1, z).
            // (x+6, z-1) stays without a rail call.
            for(int dx=3;dx<=6;dx++){S(w,x+dx,y+1,z-2,BlockType.OakLog);S(w,x+dx,y+1,z+1,BlockType.OakLog);}
            S(w,x+6,y+1,z,BlockType.OakLog);
            // A Pumpkin at (x+4, y+1, z) inside the pen and two flowers at x-4 on the far side of
            // the barn.
            S(w,x+4,y+1,z,BlockType.Pumpkin); S(w,x-4,y,z+2,BlockType.FlowerRed); S(w,x-4,y,z,BlockType.FlowerYellow);
        });
        Add("Mini-stad", BlockType.Bricks, (w,x,y,z) => {
            // A 3x3 StoneBricks plaza at y with a Lantern on its centre.
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y,z+dz,BlockType.StoneBricks);
            S(w,x,y+1,z,BlockType.Lantern);
            // Four 3x3 houses, each a Walls span three high centred at (±4, ±4), with an OakPlanks
            // Plate of size 1 at y+3 and an OakLog at y+4. Math.Sign(-dz) is +1 for dz = -4 and -1
            // for dz = 4, so each opening at z+dz+Math.Sign(-dz) is on the house's side facing the
            // anchor's row.
            foreach(var(dx,dz,col)in new[]{(-4,-4,BlockType.WoolRed),(4,-4,BlockType.WoolBlue),(-4,4,BlockType.WoolYellow),(4,4,BlockType.WoolGreen)})
            { Walls(w,x+dx-1,y,z+dz-1,x+dx+1,y+2,z+dz+1,col); Plate(w,x+dx,y+3,z+dz,1,BlockType.OakPlanks); S(w,x+dx,y+4,z+dz,BlockType.OakLog); S(w,x+dx,y,z+dz+Math.Sign(-dz),BlockType.Air); }
            // A Path cross at y: seven cells along x at z and seven along z at x. Both lines pass
            // over the anchor and the plaza's axis cells.
            for(int dx=-3;dx<=3;dx++)S(w,x+dx,y,z,BlockType.Path);
            for(int dz=-3;dz<=3;dz++)S(w,x,y,z+dz,BlockType.Path);
        });
        Add("Toren-van-Pisa", BlockType.Marble, (w,x,y,z) => {
            // tilt = h/3 with integer division is 0 for h = 0..2, 1 for h = 3..5 and 2 for h =
            // 6..7. Each level's 3x3 Walls span shifts that far along +x. Glass on the z+1 side
            // goes on the odd levels 1, 3, 5 and 7.
            for(int h=0;h<8;h++){int tilt=h/3;Walls(w,x+tilt-1,y+h,z-1,x+tilt+1,y+h,z+1,BlockType.Marble);if(h%2==1)S(w,x+tilt,y+h,z+1,BlockType.Glass);}
            // neig is 2, the tilt of the top levels (h = 6, 7), so the cap Plate and Lantern line
            // up with the last shifted layer.
            int neig=2; // scheef naar x+
            Plate(w,x+neig,y+8,z,1,BlockType.Marble); S(w,x+neig,y+9,z,BlockType.Lantern);
        });
        Add("Drijvend-eiland", BlockType.Grass, (w,x,y,z) => {
            // yt is the absolute height of the island's top, ten levels above the anchor.
            // Everything except the support column is placed relative to it.
            int yt=y+10;
            // The grass disc at yt and the dirt under it at yt-1 keep r ≤ 9 (29 cells). The Stone
            // at yt-2 keeps r ≤ 4 (13 cells), which narrows the underside.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){int r=dx*dx+dz*dz;if(r<=9){S(w,x+dx,yt,z+dz,BlockType.Grass);S(w,x+dx,yt-1,z+dz,BlockType.Dirt);if(r<=4)S(w,x+dx,yt-2,z+dz,BlockType.Stone);}}
            // A 3x3 OakLog Walls span at yt+1..yt+2 with a WoolRed Plate of size 1 at yt+3, and
            // two flowers beside it at yt+1.
            Walls(w,x-1,yt+1,z-1,x+1,yt+2,z+1,BlockType.OakLog);
            Plate(w,x,yt+3,z,1,BlockType.WoolRed);
            S(w,x+2,yt+1,z,BlockType.FlowerYellow); S(w,x-2,yt+1,z+1,BlockType.FlowerBlue);
            // The for body is only the first S call, so the column at (x, z+3) covers y..y+9. y+9
            // is yt-1, the Dirt cell of the disc's (0, 3) rim, and the OakLog call comes after it.
            // The Star call after the semicolon runs once, at yt+4.
            for(int h=0;h<10;h++)S(w,x,y+h,z+3,BlockType.OakLog); S(w,x,yt+4,z,BlockType.Star);
        });
        Add("Paddenstoelen-kring", BlockType.MushroomRed, (w,x,y,z) => {
            // rx and rz are read in pairs by index, giving eight points around the anchor: (-3,
            // 0), (-2, 2), (0, 3), (2, 2), (3, 0), (2, -2), (0, -3), (-2, -2).
            int[] rx={-3,-2,0,2,3,2,0,-2}, rz={0,2,3,2,0,-2,-3,-2};
            // Each of the eight points gets two MushroomRed cells, at y and y+1.
            for(int i=0;i<8;i++){S(w,x+rx[i],y,z+rz[i],BlockType.MushroomRed);S(w,x+rx[i],y+1,z+rz[i],BlockType.MushroomRed);}
            // A Star at the anchor with a flower on each of its four axis neighbours, all at y.
            S(w,x,y,z,BlockType.Star); S(w,x+1,y,z,BlockType.FlowerPink); S(w,x-1,y,z,BlockType.FlowerYellow); S(w,x,y,z+1,BlockType.FlowerBlue); S(w,x,y,z-1,BlockType.FlowerRed);
        });
        Add("Wachttoren", BlockType.Stone, (w,x,y,z) => {
            // A 7x7 site with Stone at y-1 and Air to y+14: 49 columns × (1 + 5 + 15) = 1029
            // calls.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y-1,z+dz,BlockType.Stone);for(int d=2;d<=6;d++)S(w,x+dx,y-d,z+dz,BlockType.Dirt);for(int h=0;h<=14;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);}
            Box(w,x-2,y,z-2,x+2,y,z+2,BlockType.Stone);
            // A Stone floor Box at y, then one Walls call per level for y+1..y+8 on the 5x5
            // outline. The inner Air clears the 3x3 over the same eight levels.
            for(int h=1;h<=8;h++)Walls(w,x-2,y+h,z-2,x+2,y+h,z+2,BlockType.Stone);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)for(int h=1;h<=8;h++)S(w,x+dx,y+h,z+dz,BlockType.Air);
            S(w,x,y+1,z+2,BlockType.Air); S(w,x,y+2,z+2,BlockType.Air);
            S(w,x,y+4,z-2,BlockType.Glass); S(w,x,y+4,z+2,BlockType.Glass); S(w,x-2,y+4,z,BlockType.Glass); S(w,x+2,y+4,z,BlockType.Glass);
            // The Lift at (x-1, y, z-1). The Air at (x-1, y+8, z-1) opens the OakPlanks platform
            // at y+8 directly above it.
            S(w,x-1,y,z-1,BlockType.Lift);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+8,z+dz,BlockType.OakPlanks);
            S(w,x-1,y+8,z-1,BlockType.Air);
            // On the 5x5 border at y+9, (dx + dz) % 2 == 0 keeps the even sums. In C# an odd
            // negative sum gives -1, so (-2, -1) is rejected correctly. The kept cells are the
            // four corners and the four side middles: eight Stone merlons.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)if(dx==-2||dx==2||dz==-2||dz==2)if((dx+dz)%2==0)S(w,x+dx,y+9,z+dz,BlockType.Stone);
            // A Lantern inside at y+1 and another at y+9 in the (1, 1) corner, beside the
            // battlements.
            S(w,x+1,y+1,z+1,BlockType.Lantern); S(w,x+1,y+9,z+1,BlockType.Lantern);
            // A flag pole Col of 3 from y+9 at the centre, with WoolBlue at x+1 on y+10 and y+11,
            // and the Star at y+12, the column start plus its length.
            Col(w,x,y+9,z,3,BlockType.OakLog); S(w,x+1,y+10,z,BlockType.WoolBlue); S(w,x+1,y+11,z,BlockType.WoolBlue); S(w,x,y+12,z,BlockType.Star);
        });
        Add("Bijenkorf", BlockType.WoolYellow, (w,x,y,z) => {
            // The WoolYellow Plate of size 1 at y is followed by OakPlanks at its centre. Two more
            // Plates at y+1 and y+2 and two single cells at y+3 and y+4 taper the hive.
            Plate(w,x,y,z,1,BlockType.WoolYellow); S(w,x,y,z,BlockType.OakPlanks);
            Plate(w,x,y+1,z,1,BlockType.WoolYellow); Plate(w,x,y+2,z,1,BlockType.WoolYellow); S(w,x,y+3,z,BlockType.WoolYellow); S(w,x,y+4,z,BlockType.WoolOrange);
            // An OakLog cell at (x, y+1, z+1) in the hive's +z face, and four flowers at distance
            // 2 on the axes at y+1.
            S(w,x,y+1,z+1,BlockType.OakLog); S(w,x+2,y+1,z,BlockType.FlowerYellow); S(w,x-2,y+1,z,BlockType.FlowerPink); S(w,x,y+1,z-2,BlockType.FlowerRed); S(w,x,y+1,z+2,BlockType.FlowerBlue);
        });
        Add("Stoplicht", BlockType.Lantern, (w,x,y,z) => {
            // A Col of 3 from y, then Stone, WoolRed, WoolYellow, WoolGreen and Stone stacked from
            // y+3 to y+7.
            Col(w,x,y,z,3,BlockType.OakLog); S(w,x,y+3,z,BlockType.Stone); S(w,x,y+4,z,BlockType.WoolRed); S(w,x,y+5,z,BlockType.WoolYellow); S(w,x,y+6,z,BlockType.WoolGreen); S(w,x,y+7,z,BlockType.Stone);
        });
        Add("Speeltuin-combo", BlockType.Sand, (w,x,y,z) => {
            // A 5x5 Sand patch at y.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.Sand);
            // Only the first S call is inside the for loop, so the OakLog pole at x+5 covers
            // y..y+2. The WoolBlue calls that follow run once each: three of them step down from
            // (x+5, y+3) to (x+3, y+1), and one more sits at (x+2, y, z+3).
            for(int i=0;i<3;i++)S(w,x+5,y+i,z,BlockType.OakLog); S(w,x+5,y+3,z,BlockType.WoolBlue); S(w,x+4,y+2,z,BlockType.WoolBlue); S(w,x+3,y+1,z,BlockType.WoolBlue); S(w,x+2,y,z+3,BlockType.WoolBlue);
            // Two OakLog Cols of 3 at x-4 on z-1 and z+1, a bar at y+3 between them, and OakPlanks
            // at (x-4, y+2, z) under the bar's middle.
            Col(w,x-4,y,z-1,3,BlockType.OakLog); Col(w,x-4,y,z+1,3,BlockType.OakLog); Box(w,x-4,y+3,z-1,x-4,y+3,z+1,BlockType.OakLog); S(w,x-4,y+2,z,BlockType.OakPlanks);
            // Two Cols of 3 at x±1 on z-4, with OakLog rungs at x on y+1 and y+2 between them.
            Col(w,x-1,y,z-4,3,BlockType.OakLog); Col(w,x+1,y,z-4,3,BlockType.OakLog); S(w,x,y+1,z-4,BlockType.OakLog); S(w,x,y+2,z-4,BlockType.OakLog);
            S(w,x,y+1,z+3,BlockType.WoolYellow);
        });
        Add("Stadspark", BlockType.Grass, (w,x,y,z) => {
            // A 7x7 Grass layer at y, then two Path lines at the same level, along x at z and
            // along z at x, issued after the Grass calls for those cells.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++){S(w,x+dx,y,z+dz,BlockType.Grass);}
            for(int dx=-3;dx<=3;dx++)S(w,x+dx,y,z,BlockType.Path);
            for(int dz=-3;dz<=3;dz++)S(w,x,y,z+dz,BlockType.Path);
            // A 2x2 OakPlanks block at y+1..y+2 in the x-2..x-1, z-2 corner.
            S(w,x-2,y+1,z-2,BlockType.OakPlanks); S(w,x-1,y+1,z-2,BlockType.OakPlanks); S(w,x-2,y+2,z-2,BlockType.OakPlanks); S(w,x-1,y+2,z-2,BlockType.OakPlanks);
            // A lamp post at (x+2, z+2) and a tree at (x-2, z+2): each is a Col of 3 from y+1 with
            // its top at y+4, the column start plus its length.
            Col(w,x+2,y+1,z+2,3,BlockType.OakLog); S(w,x+2,y+4,z+2,BlockType.Lantern);
            Col(w,x-2,y+1,z+2,3,BlockType.OakLog); Plate(w,x-2,y+4,z+2,1,BlockType.Leaves); S(w,x-2,y+5,z+2,BlockType.Leaves);
            S(w,x+2,y+1,z-2,BlockType.FlowerRed); S(w,x+3,y+1,z-2,BlockType.FlowerYellow); S(w,x-3,y+1,z+1,BlockType.FlowerBlue);
        });
        Add("Strand-tafereel", BlockType.Sand, (w,x,y,z) => {
            // A 7x5 Sand patch at y. Two chairs at x-2 and x+2 are each a two-cell seat along z at
            // y+1 with a back at y+2.
            for(int dx=-3;dx<=3;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.Sand);
            Box(w,x-2,y+1,z,x-2,y+1,z+1,BlockType.WoolRed); S(w,x-2,y+2,z,BlockType.WoolRed);
            Box(w,x+2,y+1,z,x+2,y+1,z+1,BlockType.WoolBlue); S(w,x+2,y+2,z,BlockType.WoolBlue);
            // A Col of 3 from y+1 carries a WoolYellow Plate of size 2 at y+4, whose centre is
            // then set to WoolRed.
            Col(w,x,y+1,z,3,BlockType.OakLog); Plate(w,x,y+4,z,2,BlockType.WoolYellow); S(w,x,y+4,z,BlockType.WoolRed);
            S(w,x,y+1,z-2,BlockType.WoolWhite); S(w,x,y+2,z-2,BlockType.WoolRed);
            // Sand at (x+3, y+1, z+2) with the Star on it at y+2.
            S(w,x+3,y+1,z+2,BlockType.Sand); S(w,x+3,y+2,z+2,BlockType.Star);
        });
        Add("Park-bank", BlockType.OakPlanks, (w,x,y,z) => {
            // Four OakLog legs at x±2 on z and z+1, a two-deep OakPlanks seat at y+1, and a
            // backrest on z+1 at y+2 and y+3.
            S(w,x-2,y,z,BlockType.OakLog); S(w,x+2,y,z,BlockType.OakLog); S(w,x-2,y,z+1,BlockType.OakLog); S(w,x+2,y,z+1,BlockType.OakLog);
            Box(w,x-2,y+1,z,x+2,y+1,z+1,BlockType.OakPlanks);
            Box(w,x-2,y+2,z+1,x+2,y+2,z+1,BlockType.OakPlanks);
            Box(w,x-2,y+3,z+1,x+2,y+3,z+1,BlockType.OakPlanks);
            // OakLog at (x±2, y+2, z) sets armrests on the seat's front row at both ends.
            S(w,x-2,y+2,z,BlockType.OakLog); S(w,x+2,y+2,z,BlockType.OakLog);
        });
        Add("Bushalte", BlockType.Glass, (w,x,y,z) => {
            // A Glass back wall at z-1 from x-2 to x+2, three high, under a 5x3 Stone roof at y+3.
            for(int dx=-2;dx<=2;dx++)for(int h=0;h<3;h++)S(w,x+dx,y+h,z-1,BlockType.Glass);
            for(int dx=-2;dx<=2;dx++)for(int dz=-1;dz<=1;dz++)S(w,x+dx,y+3,z+dz,BlockType.Stone);
            // A bench on z: OakLog at y and OakPlanks at y+1 for x-1..x+1.
            for(int dx=-1;dx<=1;dx++){S(w,x+dx,y,z,BlockType.OakLog);S(w,x+dx,y+1,z,BlockType.OakPlanks);}
            S(w,x-2,y+2,z+1,BlockType.WoolYellow); S(w,x+2,y+2,z+1,BlockType.WoolYellow);
        });
        Add("Sneeuwbal-piramide", BlockType.Snow, (w,x,y,z) => {
            // r = 3 - h gives square layers of 7x7, 5x5, 3x3 and 1 at y..y+3 (84 Snow calls), with
            // the Star at y+4.
            for(int h=0;h<4;h++){int r=3-h;for(int dx=-r;dx<=r;dx++)for(int dz=-r;dz<=r;dz++)S(w,x+dx,y+h,z+dz,BlockType.Snow);}
            S(w,x,y+4,z,BlockType.Star);
            // Lanterns at (±3, ±3) on y+1. That layer is 5x5, so each Lantern sits on a corner of
            // the 7x7 base beside it.
            foreach(var(dx,dz)in new[]{(-3,-3),(3,-3),(-3,3),(3,3)})S(w,x+dx,y+1,z+dz,BlockType.Lantern);
        });
        Add("Klok-toren", BlockType.StoneBricks, (w,x,y,z) => {
            // One Walls call per level for ten levels on a 3x3 outline.
            for(int h=0;h<10;h++)Walls(w,x-1,y+h,z-1,x+1,y+h,z+1,BlockType.StoneBricks);
            // A clock face on the z+1 side: Gold at y+7 with WoolWhite left and right on x and
            // above and below at y+8 and y+6.
            S(w,x,y+7,z+1,BlockType.Gold); S(w,x-1,y+7,z+1,BlockType.WoolWhite); S(w,x+1,y+7,z+1,BlockType.WoolWhite); S(w,x,y+8,z+1,BlockType.WoolWhite); S(w,x,y+6,z+1,BlockType.WoolWhite);
            // A StoneBricks Plate of size 1 at y+10, WoolRed at y+11 and the Star at y+12. Opening
            // in the z-1 side.
            Plate(w,x,y+10,z,1,BlockType.StoneBricks); S(w,x,y+11,z,BlockType.WoolRed); S(w,x,y+12,z,BlockType.Star);
            S(w,x,y,z-1,BlockType.Air); S(w,x,y+1,z-1,BlockType.Air);
        });
        Add("Trampoline-park", BlockType.WoolPink, (w,x,y,z) => {
            var cols=new[] {BlockType.WoolPink,BlockType.WoolYellow,BlockType.WoolBlue,BlockType.WoolGreen};
            // Four nested 0..1 loops cover a 4x4 area from x-2 to x+1 and z-2 to z+1. Each 2x2
            // quadrant takes cols[i*2+j]. For example, i = 1, j = 0 gives WoolBlue on x..x+1,
            // z-2..z-1.
            for(int i=0;i<2;i++)for(int j=0;j<2;j++)for(int a=0;a<2;a++)for(int b=0;b<2;b++)S(w,x+i*2+a-2,y,z+j*2+b-2,cols[i*2+j]);
            // The posts at y+1 come from two loops: dx = ±3 with dz stepping -3, -1, 1, 3, then dz
            // = ±3 with the same dx steps. The four (±3, ±3) corners are reached twice, giving 12
            // distinct posts.
            for(int dx=-3;dx<=3;dx+=6)for(int dz=-3;dz<=3;dz+=2)S(w,x+dx,y+1,z+dz,BlockType.OakLog);
            for(int dx=-3;dx<=3;dx+=2)for(int dz=-3;dz<=3;dz+=6)S(w,x+dx,y+1,z+dz,BlockType.OakLog);
        });
        Add("Aquarium", BlockType.Glass, (w,x,y,z) => {
            // In the 5x3x3 box, dy == 0 always gives Sand. Above that, shell is true on the x or z
            // border or at dy == 2, so Water falls only on the three cells x-1..x+1, z, at y+1.
            for(int dx=-2;dx<=2;dx++)for(int dy=0;dy<=2;dy++)for(int dz=-1;dz<=1;dz++)
            { bool shell=(dx==-2||dx==2||dz==-1||dz==1||dy==2); if(dy==0)S(w,x+dx,y,z+dz,BlockType.Sand); else if(shell)S(w,x+dx,y+dy,z+dz,BlockType.Glass); else S(w,x+dx,y+dy,z+dz,BlockType.Water); }
            // These three calls target the same three y+1 cells that received Water, and come
            // after those Water calls.
            S(w,x-1,y+1,z,BlockType.WoolGreen); S(w,x+1,y+1,z,BlockType.WoolPink); S(w,x,y+1,z,BlockType.Gold);
            // A WoolBlue bar five long at y+3, over the box's middle row.
            Box(w,x-2,y+3,z,x+2,y+3,z,BlockType.WoolBlue);
        });
        Add("Schaatsbaan", BlockType.Ice, (w,x,y,z) => {
            // A 7x7 Ice layer at y. Lamp posts (Cols of 3 with a Lantern at y+3) stand at the (±4,
            // ±4) corners, one step outside the ice.
            for(int dx=-3;dx<=3;dx++)for(int dz=-3;dz<=3;dz++)S(w,x+dx,y,z+dz,BlockType.Ice);
            foreach(var(dx,dz)in new[]{(-4,-4),(4,-4),(-4,4),(4,4)}){Col(w,x+dx,y,z+dz,3,BlockType.OakLog);S(w,x+dx,y+3,z+dz,BlockType.Lantern);}
            // Two Snow cells and WoolWhite stacked at the centre, y+1..y+3.
            S(w,x,y+1,z,BlockType.Snow); S(w,x,y+2,z,BlockType.Snow); S(w,x,y+3,z,BlockType.WoolWhite);
        });
        Add("Lichtmast", BlockType.Lantern, (w,x,y,z) => {
            // A Col of 6 from y, OakLog arms at x±1 on y+6, Lanterns under the arms at y+5, and
            // the Star at y+7.
            Col(w,x,y,z,6,BlockType.OakLog);
            S(w,x-1,y+6,z,BlockType.OakLog); S(w,x+1,y+6,z,BlockType.OakLog); S(w,x-1,y+5,z,BlockType.Lantern); S(w,x+1,y+5,z,BlockType.Lantern); S(w,x,y+7,z,BlockType.Star);
        });
        Add("Kerstboom", BlockType.Leaves, (w,x,y,z) => {
            // A trunk Col of 2. The Leaves Plates have sizes 3, 2, 2, 1, 1 and 0 from y+2 to y+7,
            // with the Star at y+8.
            Col(w,x,y,z,2,BlockType.OakLog);
            Plate(w,x,y+2,z,3,BlockType.Leaves); Plate(w,x,y+3,z,2,BlockType.Leaves); Plate(w,x,y+4,z,2,BlockType.Leaves);
            Plate(w,x,y+5,z,1,BlockType.Leaves); Plate(w,x,y+6,z,1,BlockType.Leaves); Plate(w,x,y+7,z,0,BlockType.Leaves);
            // The ornaments sit on Plate edges: three at distance 2 on y+2 (inside the size-3
            // Plate), two diagonals on y+3, and Gold at (x, y+4, z+1).
            S(w,x-2,y+2,z,BlockType.WoolRed); S(w,x+2,y+2,z,BlockType.WoolBlue); S(w,x,y+2,z+2,BlockType.WoolYellow);
            S(w,x-1,y+3,z+1,BlockType.WoolPink); S(w,x+1,y+3,z-1,BlockType.WoolPurple);
            S(w,x,y+4,z+1,BlockType.Gold); S(w,x,y+8,z,BlockType.Star);
            // Two GiftBoxes at y on the (-1, -1) and (1, 1) diagonals beside the trunk.
            S(w,x-1,y,z-1,BlockType.GiftBox); S(w,x+1,y,z+1,BlockType.GiftBox);
        });
        Add("Kampeertent", BlockType.WoolRed, (w,x,y,z) => {
            // A 3x3 OakPlanks floor at y.
            Box(w,x-1,y,z-1,x+1,y,z+1,BlockType.OakPlanks);
            // r = 1 - h gives 1, 0 and -1. The x range -1-r..1+r is therefore five cells at y+1,
            // three at y+2 and one at y+3. That range is placed on both the z-1 and z+1 ends.
            for(int h=0;h<3;h++){int r=1-h;for(int dx=-1-r;dx<=1+r;dx++){S(w,x+dx,y+1+h,z-1,BlockType.WoolRed);S(w,x+dx,y+1+h,z+1,BlockType.WoolRed);}}
            // The OakLog ridge at y+3 spans z-1..z+1 over the apex cells of the two ends.
            Box(w,x,y+3,z-1,x,y+3,z+1,BlockType.OakLog);
            // OakLog at (x+3, y, z) and (x+3, y, z+1), with a Ruby at y+1 over the first.
            S(w,x+3,y,z,BlockType.OakLog); S(w,x+3,y,z+1,BlockType.OakLog); S(w,x+3,y+1,z,BlockType.Ruby);
        });
        Add("Carrousel", BlockType.Rainbow, (w,x,y,z) => {
            // An OakPlanks Plate of size 3 at y and a centre Col of 5 from y+1.
            Plate(w,x,y,z,3,BlockType.OakPlanks); Col(w,x,y+1,z,5,BlockType.OakLog);
            // ox and oz are read in pairs by index, giving the four axis offsets at distance 2.
            int[] ox={-2,2,0,0}, oz={0,0,-2,2};
            // At each point a Col of 2 from y+1, then WoolYellow at y+2 and Chocolate at y+3, with
            // the WoolYellow call coming after the Col call.
            for(int i=0;i<4;i++){Col(w,x+ox[i],y+1,z+oz[i],2,BlockType.OakLog);S(w,x+ox[i],y+2,z+oz[i],BlockType.WoolYellow);S(w,x+ox[i],y+3,z+oz[i],BlockType.Chocolate);}
            // A Rainbow Plate of size 3 at y+6 with the Star at y+7, both over the centre column.
            Plate(w,x,y+6,z,3,BlockType.Rainbow); S(w,x,y+7,z,BlockType.Star);
        });
        Add("Magisch-portaal", BlockType.Rainbow, (w,x,y,z) => {
            // Rainbow side posts at x±1 from y to y+4, a bottom bar at y and a top bar at y+4. The
            // Air calls at x for y+1..y+3 open the middle.
            for(int h=0;h<=4;h++){S(w,x-1,y+h,z,BlockType.Rainbow);S(w,x+1,y+h,z,BlockType.Rainbow);}
            for(int dx=-1;dx<=1;dx++){S(w,x+dx,y,z,BlockType.Rainbow);S(w,x+dx,y+4,z,BlockType.Rainbow);}
            for(int h=1;h<=3;h++)S(w,x,y+h,z,BlockType.Air);
            // Two Star cells at y+5, one over each side post.
            S(w,x-1,y+5,z,BlockType.Star); S(w,x+1,y+5,z,BlockType.Star);
        });
        Add("Kristal-grot", BlockType.Stone, (w,x,y,z) => {
            // A Stone lintel at y+3 from x-2 to x+2 on pillars at x±2 for y..y+2. Three gems and a
            // Stone cell sit one row back at z+1.
            for(int dx=-2;dx<=2;dx++)S(w,x+dx,y+3,z,BlockType.Stone);
            S(w,x-2,y,z,BlockType.Stone); S(w,x+2,y,z,BlockType.Stone); S(w,x-2,y+1,z,BlockType.Stone); S(w,x+2,y+1,z,BlockType.Stone); S(w,x-2,y+2,z,BlockType.Stone); S(w,x+2,y+2,z,BlockType.Stone);
            S(w,x-1,y,z+1,BlockType.Diamond); S(w,x+1,y,z+1,BlockType.Emerald); S(w,x,y+1,z+1,BlockType.Ruby); S(w,x,y,z+1,BlockType.Stone);
        });
        Add("IJskasteel", BlockType.Ice, (w,x,y,z) => {
            // A 7x7 Ice Walls span five high (y..y+4), with Glass in the middle of each side at
            // y+2.
            Walls(w,x-3,y,z-3,x+3,y+4,z+3,BlockType.Ice);
            S(w,x-3,y+2,z,BlockType.Glass); S(w,x+3,y+2,z,BlockType.Glass); S(w,x,y+2,z-3,BlockType.Glass); S(w,x,y+2,z+3,BlockType.Glass);
            // Each (±3, ±3) corner gets an Ice Col of 4 from y+5 and a WoolBlue Spike from y+9,
            // the column start plus its length.
            Col(w,x-3,y+5,z-3,4,BlockType.Ice); Spike(w,x-3,y+9,z-3,3,BlockType.WoolBlue);
            Col(w,x+3,y+5,z-3,4,BlockType.Ice); Spike(w,x+3,y+9,z-3,3,BlockType.WoolBlue);
            Col(w,x-3,y+5,z+3,4,BlockType.Ice); Spike(w,x-3,y+9,z+3,3,BlockType.WoolBlue);
            Col(w,x+3,y+5,z+3,4,BlockType.Ice); Spike(w,x+3,y+9,z+3,3,BlockType.WoolBlue);
            // Opening in the z-3 side at y and y+1.
            S(w,x,y,z-3,BlockType.Air); S(w,x,y+1,z-3,BlockType.Air);
        });
        Add("Muziek-trampoline", BlockType.Springpad, (w,x,y,z) => {
            // A 5x5 Marble pad at y. The Springpad sits at its centre on y+1, with three Notepad
            // cells around it.
            for(int dx=-2;dx<=2;dx++)for(int dz=-2;dz<=2;dz++)S(w,x+dx,y,z+dz,BlockType.Marble);
            S(w,x,y+1,z,BlockType.Springpad);
            S(w,x-1,y+1,z-1,BlockType.NotepadC); S(w,x+1,y+1,z-1,BlockType.NotepadE); S(w,x,y+1,z+1,BlockType.NotepadG);
            // Lanterns at the four (±2, ±2) corners at y+1 and Rainbow cells at the four axis
            // offsets (±2) at y+2.
            S(w,x-2,y+1,z-2,BlockType.Lantern); S(w,x+2,y+1,z-2,BlockType.Lantern); S(w,x-2,y+1,z+2,BlockType.Lantern); S(w,x+2,y+1,z+2,BlockType.Lantern);
            S(w,x-2,y+2,z,BlockType.Rainbow); S(w,x+2,y+2,z,BlockType.Rainbow); S(w,x,y+2,z-2,BlockType.Rainbow); S(w,x,y+2,z+2,BlockType.Rainbow);
            // The Star at y+3 is directly over the Springpad.
            S(w,x,y+3,z,BlockType.Star);
        });
        Add("Lichtslinger", BlockType.Gloeiblok, (w,x,y,z) => {
            // Two OakLog Cols of 5 at x±3 carry an OakPlanks bar at y+4. Three Gloeiblok cells
            // hang under it at y+3, two apart.
            Col(w,x-3,y,z,5,BlockType.OakLog); Col(w,x+3,y,z,5,BlockType.OakLog);
            for(int dx=-3;dx<=3;dx++)S(w,x+dx,y+4,z,BlockType.OakPlanks);
            S(w,x-2,y+3,z,BlockType.Gloeiblok); S(w,x,y+3,z,BlockType.Gloeiblok); S(w,x+2,y+3,z,BlockType.Gloeiblok);
            // WoolPink and WoolBlue tops at y+5 over the two posts.
            S(w,x-3,y+5,z,BlockType.WoolPink); S(w,x+3,y+5,z,BlockType.WoolBlue);
        });
        // The whole shape is built by FruitFactoryHall.Build, which receives the same four
        // arguments as the lambda.
        Add("Fruitfabriekhal", BlockType.FruitBakkerij, (w,x,y,z) => FruitFactoryHall.Build(w,x,y,z));

        // Runs after every Add call above, in this order, so each of these three methods runs with
        // all built-in shapes already passed to Add.
        RegisterWorldAttractions();
        RegisterCurvedBuildings();
        RegisterBrickEditionStructures();
    }
}
