/*
 * Builds the iconic brick sets and the street lamps beside them by placing catalogue parts into
 * WorldAttractionSite objects, all through IconPart, which rejects an unsupported part and colour
 * pair before it calls Part. BuildIconicSets makes one site per planned set, lays its base plates
 * and path, and passes control to a per-style builder. Each builder combines shared helpers:
 * IconStoreys stacks IconRoomFloor, IconRoomWalls and IconStairs at 3.2 per storey, and
 * IconRoomFloor leaves a hole wherever IconStairOpening marks the stair footprint. Positions are
 * local to the site, bricks rise in steps of .6 and plates in steps of .2, and IconTree also
 * depends on the world's parts layout version.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    void IconCinema(WorldAttractionSite s,BrickIconicSet p)
    {
        var r=p.MainRoom; IconStoreys(s,r,5,5);LandmarksCinemaRoof(s);
        // Rear wall of the second storey, eleven bricks wide and four high; 4.4 is the first
        // storey height plus 3.2.
        for(int x=-5;x<6;x++)for(int y=0;y<4;y++)IconPart(s,"3003",1,x,4.4+y*.6,-9);
        // Three rows at z -5, -2 and 1, each with three columns, a 3003 capped by a 3004 set .5
        // further along z.
        for(int i=0;i<3;i++)foreach(int x in (int[])[-2,1,4]){IconPart(s,"3003",Apple,x,4.4,-5+i*3);IconPart(s,"3004",Apple,x,5,-4.5+i*3);}
        IconTable(s,5,4.4,4,Bark);IconPart(s,"3062b",26,5.75,5.2,4.75);
        IconTable(s,4,1.2,-3,1);for(int i=0;i<3;i++)IconPart(s,"6141",Apple,4.25+i*.5,2,-2.25);
        foreach(double x in (double[])[-8,7.5])for(int y=0;y<4;y++)IconPart(s,"3005",1,x,1.2+y*.6,10.5);
        for(int x=-8;x<8;x+=2)for(int z=8;z<12;z+=2)IconPart(s,"3031",1,x,3.6,z);
        for(int x=-8;x<8;x++){IconPart(s,"3004",Apple,x,3.8,11.5);IconPart(s,"3022",24,x,4.4,11);IconPart(s,"3005",1,x,3.8,12);}
        LandmarksCinemaLetters(s);
        // Vertical sign pillar: fifteen layers from 4.4 up to 12.8 (4.4 + 14 × .6), with a brick
        // on each side of it.
        for(int i=0;i<15;i++){double y=4.4+i*.6;IconPart(s,"3003",26,8,y,8);IconPart(s,"3005",Apple,7.5,y,8.5);IconPart(s,"3005",Apple,9,y,8.5);}
        // Writes PALACE down the pillar: each SetLetters glyph is five rows of three cells,
        // letters sit 1.4 apart and rows .2 apart, so the first letter's top row is at 12.8 and
        // the sixth letter's top row is at 5.8. A character that has no glyph is skipped and
        // leaves a gap.
        for(int l=0;l<6;l++)if(SetLetters.TryGetValue("PALACE"[l],out var rows))
            for(int y=0;y<5;y++)for(int i=0;i<3;i++)if(rows[y][i]=='1')IconPart(s,"3070b",24,7.75+i*.5,12.8-l*1.4-y*.2,9);
        IconPart(s,"3037",Apple,7.5,13.4,7.5,2);
        for(int i=0;i<3;i++)IconPart(s,"3062b",1,8.25,14+i*.6,8);
        IconPart(s,"3005",24,8.25,15.8,8);
        foreach(double x in (double[])[-9.5,-6.5,5.5,9])for(int y=0;y<5;y++)IconPart(s,"3005",1,x,4.4+y*.6,8);
        foreach(int x in (int[])[-9,-6,5,8])IconPart(s,"3039",Apple,x,7.2,8,2);
    }

    /// <summary>
    /// Builds ten rings of slopes, each inset one unit on every side and .4 higher than the one
    /// below; the loop variables named y are z positions. Ring 0 spans x -11..10 and z -11..8 at
    /// 7.6, and ring 9 spans x -2..1 at 11.2, which the two plates at 11.8 then cap.
    /// </summary>
    void LandmarksCinemaRoof(WorldAttractionSite s)
    {
        for(int c=0;c<10;c++)
        {
            int x0=-11+c,x1=11-c,y0=-11+c,centre=9-c; double top=7.6+c*.4;
            for(int x=x0;x<x1;x+=2){IconPart(s,"3037",Apple,x,top,y0);IconPart(s,"3037",Apple,x,top,centre-1,2);}
            // Side slopes fill the z gap between the front and back rows; the left side gets turn
            // 1 and the right side turn 3, so both face outward.
            foreach(int x in new[]{x0,x1-1})for(int y=y0+1;y<centre-1;y+=2)IconPart(s,"3037",Apple,x,top,y,x==x0?1:3);
        }
        for(int x=-2;x<2;x+=2)IconPart(s,"3020",Apple,x,11.8,-2);
    }

    void LandmarksCinemaLetters(WorldAttractionSite s)
    {
        // Twelve-wide, five-high backing wall at z 10.5; the letters go half a unit in front of it
        // at z 11.
        for(int i=-6;i<6;i++)for(int y=0;y<5;y++)IconPart(s,"3004",26,i,4.4+y*.6,10.5);
        for(int l=0;l<6;l++)if(SetLetters.TryGetValue("PALACE"[l],out var rows))
            for(int y=0;y<5;y++)for(int i=0;i<3;i++)if(rows[y][i]=='1')IconPart(s,"3005",24,-5.75+l*2+i*.5,6.8-y*.6,11);
        for(int i=-6;i<6;i++)IconPart(s,"3004",Apple,i,7.4,10.5);
    }

    void IconLighthouse(WorldAttractionSite s,BrickIconicSet p)
    {
        var r=p.MainRoom; IconFloor(s,-8,-12,18,12,1.2,194);
        // Three walled storeys with stairs, then a fourth level at 10.8 that has only a floor,
        // with a stair hole, for the lantern to stand on. Clipped walls drop the four corner
        // cells.
        for(int st=0;st<4;st++){double y=1.2+st*3.2;IconRoomFloor(s,r,y,st>0);if(st<3)IconRoomWalls(s,r,y,1,st==0,true);if(st<3)IconStairs(s,r,y);}LandmarksLantern(s);
        var house=new BrickIconicRoom(8,-9,9,9); IconRoomFloor(s,house,1.2,false); IconRoomWalls(s,house,1.2,1,true);
        IconRoof(s,7,-10,12,11,4.4,Apple);IconTable(s,10,1.2,-6,Bark);IconBed(s,14,1.2,-7);
        // A plate rail along z 9 from x -7 to 17, with three-high posts at each end.
        for(int x=-7;x<18;x++)IconPart(s,"3022",Bark,x,1,9);for(int y=0;y<3;y++){IconPart(s,"3062b",Bark,-7,1.2+y*.6,9);IconPart(s,"3062b",Bark,17,1.2+y*.6,9);}
    }

    void LandmarksLantern(WorldAttractionSite s)
    {
        (double,double)[] posts=[(-3.75,-10),(3.25,-10),(-5,-8.75),(4.5,-8.75),(-5,-1.75),(4.5,-1.75),(-3.75,-.5),(3.25,-.5)];
        // The bottom and top segments of each post use colour 1 and the middle three use 26.
        foreach(var(x,z)in posts)for(int y=0;y<5;y++)IconPart(s,"3062b",y==0||y==4?1:26,x,10.8+y*.6,z);
        for(int i=-4;i<4;i++)foreach(double z in (double[])[-10,-.5]){IconPart(s,"3004",Apple,i,10.8,z);IconPart(s,"3023",1,i,13.6,z);}
        foreach(double x in (double[])[-5,4.5])for(int z=-9;z<-1;z++){IconPart(s,"3004",Apple,x,10.8,z,1);IconPart(s,"3023",1,x,13.6,z,1);}
        IconPart(s,"3003",1,-.5,10.8,-5.5);IconPart(s,"4032a",1,-.5,11.2,-5.5);
        for(int l=0;l<2;l++)IconPart(s,"3003",24,-.5,11.4+l*.6,-5.5);
        foreach(var(x,z)in new[]{(-1d,-5.25),(.5,-5.25),(-.25,-6.0),(-.25,-4.5)})IconPart(s,"3005",24,x,11.8,z);
        IconPart(s,"4032a",1,-.5,12.6,-5.5);IconPart(s,"3062b",26,-.25,12.8,-5.25);
        // Dome of six plate layers whose radius shrinks from 6 to 1.5. A cell is kept only inside
        // both a square and a diamond of 1.45 × r, which gives an octagonal outline. On layer 0
        // the corner cell x -6, z -11 has dx = dz = 5.5, which passes the square test but fails
        // the diamond (11 > 8.7).
        for(int y=0;y<6;y++){double r=6-y*.9;for(int x=-6;x<6;x++)for(int z=-11;z<1;z++){double dx=Math.Abs(x+.5),dz=Math.Abs(z+5.5);if(Math.Max(dx,dz)<=r&&dx+dz<=r*1.45)IconPart(s,"3022",Apple,x,13.8+y*.2,z);}}
        IconPart(s,"4032a",1,-.5,15,-5.5);IconPart(s,"3062b",26,-.25,15.2,-5.25);
        IconPart(s,"3024",24,-.25,15.8,-5.25);
    }
    void BuildIconicStreetLights()
    {
        var lamps=new WorldAttractionSite("iconiclights","Iconische setroute",Vector3.Zero,Centre,40,Centre);
        // Lamps in pairs 18 apart along z, around the rows at z -550 and -620 and at four x
        // positions each.
        foreach(int south in (int[])[-550,-620])foreach(int x in (int[])[-97,-32,33,98]){CompactCityLamp(lamps,x,south-9);CompactCityLamp(lamps,x,south+9);}
        // Two columns of lamps at z -600, -572, … , -460, six pairs in all.
        for(int z=-600;z<=-460;z+=28){CompactCityLamp(lamps,-173,z);CompactCityLamp(lamps,-155,z);}
    }

    void IconTreeHouse(WorldAttractionSite s,BrickIconicSet p)
    {
        var r=p.MainRoom;
        // Decks at 1.2, 4.4 and 7.6, with stairs only from the lower two, so the top deck is
        // reached from the middle one.
        for(int i=0;i<3;i++){NatureTreeDeck(s,r,1.2+i*3.2,i);if(i<2)IconStairs(s,r,1.2+i*3.2);}
        // Trunk three wide and two deep, 31 layers from 1.2 up to 19.2.
        for(int i=0;i<31;i++)foreach(double x in (double[])[-1,0,1])foreach(int z in (int[])[-6,-5])
            IconPart(s,"3941",Bark,x,1.2+i*.6,z);
        NatureBranch(s,0,1.2,-4,5,2.4,3,10); NatureBranch(s,-1,1.2,-5,-5,2.4,-1,8);
        NatureBranch(s,-1,5.6,-5,-6,7,-4,10); NatureBranch(s,1,5.6,-5,6,7,-4,10);
        NatureBranch(s,-1,13.2,-5,-7,17.4,-5,12); NatureBranch(s,1,13.2,-5,7,17.4,-5,12);
        NatureBranch(s,0,14.4,-5,0,18.6,-10,10); NatureBranch(s,0,14.4,-4,0,18,3,14);
        // Three huts on the top deck; their footprints are the firstDepth areas that
        // NatureTreeDeck keeps on floor 2.
        foreach(var house in new[]{new BrickIconicRoom(-8,-7,5,5),new BrickIconicRoom(3,-7,5,5),new BrickIconicRoom(-3,0,6,5)})
        {
            IconRoomWalls(s,house,7.6,Bark,true);IconRoof(s,house.X-1,house.Z-1,house.Width+2,house.Depth+2,10.8,26);IconBed(s,house.X+1,7.6,house.Z+.5);
        }
        NatureLeafCluster(s,-7,17,-5);NatureLeafCluster(s,7,17,-5);NatureLeafCluster(s,-5,17.4,3);
        NatureLeafCluster(s,5,17.4,3);NatureLeafCluster(s,0,17.6,-10);NatureLeafCluster(s,-5,18.2,-5);
        NatureLeafCluster(s,5,18.2,-5);NatureLeafCluster(s,0,18.4,-3);NatureLeafCluster(s,0,18.6,3);
        NatureLeafCluster(s,-3,19.2,-4);NatureLeafCluster(s,3,19.2,-4);NatureLeafCluster(s,0,19.4,-8);NatureLeafCluster(s,0,20,-4);
        foreach(int vertical in (int[])[-10,9])for(int z=-7;z<7;z+=3)IconPart(s,"3062b",Bark,vertical,6.8,z);
        IconFence(s,-8,-3,7.6,7);IconFence(s,3,9,7.6,7);IconTable(s,3,1.2,10);IconTree(s,12,10,1.2,7);
    }

    void NatureTreeDeck(WorldAttractionSite s,BrickIconicRoom r,double top,int floor)
    {
        // Covers the room interior and leaves the wall ring free.
        for(int x=r.X+1;x<r.X+r.Width-1;x++)for(int z=r.Z+1;z<r.Z+r.Depth-1;z++)
        {
            if(floor>0&&IconStairOpening(r,x,z))continue;
            bool firstDepth=(x>=-8&&x<-3&&z>=-7&&z<-2)||(x>=3&&x<8&&z>=-7&&z<-2)||(x>=-3&&x<3&&z>=0&&z<5);
            bool secondDepth=z>=5||(x>=4&&x<7&&z>=-3)||(x>=-7&&x<-4&&z>=-3)||(x>=-1&&x<1&&z>=4);
            // && binds tighter than ||, so floor 1 keeps only z ≥ 5 and floor 2 keeps only the hut
            // footprints and the secondDepth walkways; floor 0 is full apart from the stair rule.
            if(floor==1&&z<5||floor==2&&!firstDepth&&!secondDepth)continue;
            IconPart(s,"3022",floor==0?28:Bark,x,top-.2,z);
        }
    }

    void NatureBranch(WorldAttractionSite s,double ax,double ay,double az,double bx,double by,double bz,int steps)
    {
        for(int i=0;i<=steps;i++)
        {
            // Linear interpolation snapped to the grid: x and z to .5, y to .2. For the branch
            // from (0, 1.2, -4) to (5, 2.4, 3) with 10 steps, step 1 gives x .5, y 1.32 → 1.4, z
            // -3.3 → -3.5.
            double t=i/(double)steps,x=Math.Round((ax+(bx-ax)*t)*2)*.5,y=Math.Round((ay+(by-ay)*t)*5)*.2,z=Math.Round((az+(bz-az)*t)*2)*.5;
            IconPart(s,"3003",Bark,x,y,z);
        }
    }

    void NatureLeafCluster(WorldAttractionSite s,double x,double y,double z)
    {
        // Four quarter-turned leaf pairs, one at each corner offset ((-.5,-.5), (.5,-.5), (.5,.5),
        // (-.5,.5)), each .2 above the last; the upper 2423 layer sits .8 higher, offset the
        // opposite way.
        for(int i=0;i<4;i++){double ox=i==0||i==3?-.5:.5,oz=i<2?-.5:.5;IconPart(s,"2417",28,x-1+ox,y+i*.2,z-1+oz,i);IconPart(s,"2423",28,x-.5-ox,y+.8+i*.2,z-.5-oz,i);}
    }

    void IconTemple(WorldAttractionSite s,BrickIconicSet p)
    {
        var hall=p.MainRoom; IconStoreys(s,hall,Apple,Apple);
        // Open two-tier eaves at the first and second storey lines, and a closed six-tier roof at
        // 10.2.
        NaturePagodaEaves(s,-7,-12,14,16,3.4,2,false);NaturePagodaEaves(s,-7,-12,14,16,6.6,2,false);
        NaturePagodaEaves(s,-7,-12,14,16,10.2,6,true);
        for(int y=0;y<15;y++)foreach(int x in (int[])[-4,3])IconPart(s,"3005",Apple,x,1.2+y*.6,2);
        for(int floor=0;floor<3;floor++)for(int x=-5;x<5;x+=4)IconPart(s,"3008",26,x,3.6+floor*3.2,2);
        for(int i=0;i<4;i++)IconPart(s,"3062b",26,-.25,13.8+i*.6,-4.25);
        foreach(int x0 in (int[])[-17,10])
        {
            var side=new BrickIconicRoom(x0,-7,7,8);IconRoomFloor(s,side,1.2,false);IconRoomWalls(s,side,1.2,1,true);
            NaturePagodaEaves(s,x0-1,-8,10,10,4.4,4,true);
        }
        // Courtyard plates in colour 23 on both sides of a five-wide gap, x -2..2; the IconFloor
        // call below fills that gap with a Bark walkway.
        for(int x=-8;x<9;x++)for(int z=8;z<16;z++)
            if(x<-2||x>2)IconPart(s,"3022",23,x,1,z);
        IconFloor(s,-2,8,3,16,1.2,Bark);for(int z=8;z<16;z+=2)foreach(int x in (int[])[-3,3]){IconPart(s,"3005",Apple,x,1.2,z);IconPart(s,"3010",1,x,1.8,z,1);}
        foreach(int x in (int[])[-13,12])IconTree(s,x,11,1.2,7);IconTable(s,1,1.2,-7,Bark);IconTable(s,1,4.4,-7,Bark);
        IconPart(s,"3031",1,1,7.6,-7);
        // Gate at z 17: two four-high pillars, a lintel at 3.6, and slopes turned 2 on top.
        foreach(int x in (int[])[-4,3])for(int y=0;y<4;y++)IconPart(s,"3003",Apple,x,1.2+y*.6,17);
        for(int x=-4;x<4;x+=2)IconPart(s,"3010",Apple,x,3.6,17);
        for(int x=-5;x<5;x+=2)IconPart(s,"3037",26,x,4.2,16,2);
    }

    void NaturePagodaEaves(WorldAttractionSite s,int x0,int z0,int width,int depth,double bottom,int tiers,bool closed)
    {
        // Each tier insets one unit on every side and rises .6; the loop stops once a side has
        // collapsed, so very high tier counts on small footprints end early.
        for(int t=0;t<tiers;t++)
        {
            int x1=x0+t,x2=x0+width-1-t,z1=z0+t,z2=z0+depth-1-t;
            if(x2<=x1||z2<=z1)break;double y=bottom+t*.6;
            for(int x=x1;x<x2;x+=2){IconPart(s,"3037",26,x,y,z1);IconPart(s,"3037",26,x,y,z2,2);}
            for(int z=z1+1;z<z2;z+=2){IconPart(s,"3037",26,x1,y,z,1);IconPart(s,"3037",26,x2,y,z,3);}
        }
        // IconFloor ends are exclusive, so the cap covers exactly the area left inside the last
        // inset.
        if(closed)IconFloor(s,x0+tiers,z0+tiers,x0+width-tiers,z0+depth-tiers,bottom+tiers*.6,26);
        // Corner pieces at all four corners; their turns depend on whether the corner is on the
        // low or high x side and the low or high z side.
        foreach(int x in (int[])[x0,x0+width-1])foreach(int z in (int[])[z0,z0+depth-1]){IconPart(s,"50950",1,x,bottom+.8,z,x==x0?1:3);IconPart(s,"50950",1,x,bottom+1,z,z==z0?0:2);}
    }
    void BuildIconicSets()
    {
        // Layouts before version 5 get no iconic sets.
        if(_world.PartsLayoutVersion<5)return;
        foreach(var set in BrickIconicSetPlan.ForLayout(_world.PartsLayoutVersion))
        {
            var s=new WorldAttractionSite(set.Id,set.Name,Vector3.Zero,Centre+set.X,40,Centre+set.Z);
            IconFloor(s,-set.HalfWidth,set.Back,set.HalfWidth,28,1.2,28);
            // Styles 5, 6, 7 and 9 also get colour 23 plates from Back to z 14, at the same height
            // as the base plates.
            if(set.Style is 5 or 6 or 7 or 9)IconFloor(s,-set.HalfWidth,set.Back,set.HalfWidth,14,1.2,23);
            // A style without a case gets only the base plates and the path.
            switch(set.Style)
            {
                case 0:IconCastle(s,set);break;
                case 1:IconTreeHouse(s,set);break;
                case 2:IconBlacksmith(s,set);break;
                case 3:IconHaunted(s,set);break;
                case 4:IconCinema(s,set);break;
                case 5:IconLighthouse(s,set);break;
                case 6:IconBarracuda(s,set);break;
                case 7:IconEldorado(s,set);break;
                case 8:IconTemple(s,set);break;
                case 9:IconFishing(s,set);break;
            }
            // A three-wide tile path from z 14 to 27 down the middle of every set.
            for(int x=-1;x<=1;x++)for(int z=14;z<28;z++)
                IconPart(s,"3068b",194,x,1,z);
        }
    }

    void IconPart(WorldAttractionSite s,string id,int colour,double x,double y,double z,int turn=0)
    {
        // An unsupported pair throws, which stops the whole BuildIconicSets run; the message names
        // the part, the colour and the site.
        if(!BrickPartCatalog.GetPart(id).SupportsColour(colour))throw new InvalidOperationException($"Unsupported iconic component {id}/{colour} in {s.Id}.");
        Part(s,id,colour,x,y,z,turn);
    }

    /// <summary>
    /// Half-open ranges: IconFloor(-8,-12,18,12,…) lays 26 × 24 plates. The plate goes at top - .2
    /// so that its upper face is at top.
    /// </summary>
    void IconFloor(WorldAttractionSite s,int x0,int z0,int x1,int z1,double top,int colour)
    {for(int x=x0;x<x1;x++)for(int z=z0;z<z1;z++)IconPart(s,"3022",colour,x,top-.2,z);}

    /// <summary>
    /// Three columns from StairX. Rows are tested by their centre z + .5, strictly between
    /// StairFront - 6 and StairFront, so a whole-number StairFront gives rows StairFront - 6
    /// through StairFront - 1.
    /// </summary>
    static bool IconStairOpening(BrickIconicRoom r,int x,int z)=>x>=r.StairX&&x<r.StairX+3&&z+.5f>r.StairFront-6&&z+.5f<r.StairFront;

    /// <summary>
    /// Interior only; the outer ring belongs to the walls.
    /// </summary>
    void IconRoomFloor(WorldAttractionSite s,BrickIconicRoom r,double top,bool hole,int colour=5)
    {
        for(int x=r.X+1;x<r.X+r.Width-1;x++)for(int z=r.Z+1;z<r.Z+r.Depth-1;z++)
            if(!hole||!IconStairOpening(r,x,z))IconPart(s,"3022",colour,x,top-.2,z);
    }

    void IconStairs(WorldAttractionSite s,BrickIconicRoom r,double bottom)
    {
        // join is the z where the first flight ends, four units (eight half steps) behind front.
        double x=r.StairX,front=r.StairFront,join=front-4;
        // First flight: eight treads, each .5 toward -z and .2 higher, reaching bottom + 1.6.
        for(int i=0;i<8;i++)IconTread(s,x,front-(i+1)*.5,bottom+(i+1)*.2);
        // Landing two treads wide (x and x + 1.5) and three rows deep, just behind join.
        for(int i=0;i<2;i++)for(int z=0;z<3;z++)IconTread(s,x+i*1.5,join-1.5+z*.5,bottom+1.6);
        // Second flight runs back toward +z, shifted 1.5 in x, and ends at bottom + 3.2, the next
        // storey height.
        for(int i=0;i<8;i++)IconTread(s,x+1.5,join+i*.5,bottom+1.6+(i+1)*.2);
        for(int i=0;i<8;i++)
        {
            double y=bottom+(i+1)*.2;
            // Railing beside the first flight only: a post at each tread with a plate .6 above it.
            IconPart(s,"3062b",Bark,x-.5,y,front-(i+1)*.5);
            IconPart(s,"3024",1,x-.5,y+.6,front-(i+1)*.5);
        }
    }
    void IconTread(WorldAttractionSite s,double x,double z,double top)
    {
        IconPart(s,"3023",1,x,top-.2,z);
        IconPart(s,"3024",1,x+1,top-.2,z);
    }

    void IconRoomWalls(WorldAttractionSite s,BrickIconicRoom r,double bottom,int colour,bool door,bool clipped=false)
    {
        bool Inside(int x,int z)
        {
            if(x<0||x>=r.Width||z<0||z>=r.Depth)return false;
            // With clipping, the four corner cells count as outside, so their neighbours become
            // edge cells and the walls bevel the corners.
            return !clipped||Math.Min(x,r.Width-1-x)+Math.Min(z,r.Depth-1-z)>=1;
        }
        for(int x=0;x<r.Width;x++)for(int z=0;z<r.Depth;z++)
        {
            // Skips every cell whose four neighbours are all inside, which leaves only the
            // perimeter.
            if(!Inside(x,z)||Inside(x-1,z)&&Inside(x+1,z)&&Inside(x,z-1)&&Inside(x,z+1))continue;
            // The door takes two south cells, Width/2 - 1 and Width/2; for Width 10 that is x 4
            // and 5.
            bool south=z==r.Depth-1,opening=door&&south&&x>=r.Width/2-1&&x<r.Width/2+1;
            // Windows go on the south side where the cell is at least 2 from the centre and x is
            // not a multiple of 3, on the side walls where z % 4 == 2, and on the back where x % 4
            // == 2. South takes precedence at its two corners.
            bool window=!opening&&(south?(Math.Abs(x-r.Width/2)>=2&&x%3!=0):(x==0||x==r.Width-1?z%4==2:x%4==2));
            // Doors keep only the top brick (y = 4); windows keep the bottom and top bricks and
            // leave y 1..3 open.
            for(int y=0;y<5;y++)if((!opening||y>=4)&&(!window||y<1||y>3))
                IconPart(s,"3003",colour,r.X+x,bottom+y*.6,r.Z+z);
            IconPart(s,"3022",1,r.X+x,bottom+3,r.Z+z);
            if(window)
            {
                // Moves the sill and lintel bricks outward from the wall face, by +1 in x on the
                // east side and by .5 elsewhere.
                double wx=r.X+x,wz=r.Z+z;if(south)wz+=.5;else if(z==0)wz-=.5;else if(x==0)wx-=.5;else if(x==r.Width-1)wx+=1;
                IconPart(s,"3004",1,wx,bottom+.6,wz,south||z==0?0:1);
                IconPart(s,"3004",1,wx,bottom+2.4,wz,south||z==0?0:1);
            }
        }
        if(door)IconPart(s,"3659",1,r.CentreX-1,bottom+2.4,r.Z+r.Depth-.5);
    }

    void IconStoreys(WorldAttractionSite s,BrickIconicRoom r,int ground,int upper,bool clipped=false)
    {
        // Storeys are 3.2 apart from 1.2; only the first storey gets the ground colour and the
        // door, upper floors get stair holes, and the top storey has no stairs.
        for(int i=0;i<r.Storeys;i++)
        {
            double y=1.2+i*3.2;
            IconRoomFloor(s,r,y,i>0);
            IconRoomWalls(s,r,y,i==0?ground:upper,i==0,clipped);
            if(i<r.Storeys-1)IconStairs(s,r,y);
        }
        // Solid top deck in colour 194; with three storeys it sits at 10.8.
        IconRoomFloor(s,r,1.2+r.Storeys*3.2,false,194);
    }

    void IconRoof(WorldAttractionSite s,int x0,int z0,int width,int depth,double bottom,int colour)
    {
        // At least two rows. Depth 14 gives 7 rows, so the last front and back rows are z0 + 6 and
        // z0 + 7. Depth 7 gives 4 rows, and in its last row the back index equals the front, so
        // only one slope is placed there.
        int slopes=Math.Max(2,(depth+1)/2);
        for(int i=0;i<slopes;i++)
        {
            for(int x=x0;x<x0+width;x+=2)
            {
                IconPart(s,"3037",colour,x,bottom+i*.6,z0+i);
                // Back rows are turned 2 to face the other way; this is skipped once the back
                // index reaches the front one, so the middle row is not doubled.
                if(z0+depth-1-i>z0+i)IconPart(s,"3037",colour,x,bottom+i*.6,z0+depth-1-i,2);
            }
        }
    }
    void IconTable(WorldAttractionSite s,double x,double y,double z,int top=Bark)
    {foreach(double dx in (double[])[0,1.5])foreach(double dz in (double[])[0,1.5])IconPart(s,"3062b",Bark,x+dx,y,z+dz);IconPart(s,"3031",top,x,y+.6,z);}

    void IconBed(WorldAttractionSite s,double x,double y,double z)
    {IconPart(s,"3031",1,x,y,z);IconPart(s,"3020",Apple,x,y+.2,z);IconPart(s,"3004",1,x,y+.2,z+1.5);}

    void IconTree(WorldAttractionSite s,double x,double z,double bottom,int height=7)
    {
        if(_world.PartsLayoutVersion>=9)
        {
            // The tree seed comes from the site position and the doubled, rounded local position;
            // one hash in three gives a willow, and a height of 8 or more passes 1 instead of 0.
            uint h=Hash(s.X*3+(int)Math.Round(x*2),s.Z*5+(int)Math.Round(z*2));
            PlantTree(s,x,bottom,z,new TreeSpec(h%3==0?TreeKind.Willow:TreeKind.LeafOak,h,height>=8?1:0,true));
            return;
        }
        // Older layouts: a brick trunk of the given height with four quarter-turned leaf pairs at
        // its top.
        for(int i=0;i<height;i++)IconPart(s,"3062b",Bark,x,bottom+i*.6,z);
        for(int c=0;c<4;c++){IconPart(s,"2417",28,x-1,bottom+height*.6-1,z-1,c);IconPart(s,"2423",28,x-.5,bottom+height*.6-.4,z-.5,c);}
    }
    void IconFence(WorldAttractionSite s,int x0,int x1,double top,double z,int colour=1)
    {for(int x=x0;x<x1;x+=2){IconPart(s,"3005",colour,x,top,z);IconPart(s,"3010",1,x,top+.6,z);}}

    void IconBlacksmith(WorldAttractionSite s,BrickIconicSet p)
    {
        IconStoreys(s,p.MainRoom,194,5);
        IconRoof(s,-7,-8,14,14,10.8,26);
        // Storeys 1 and 2 get a timber frame at z 5: a beam 2.8 above the floor, posts at x -6,
        // -3, 2 and 5, and a diagonal of plates rising .4 per step.
        for(int floor=1;floor<3;floor++)
        {
            double f=1.2+floor*3.2;
            for(int x=-6;x<6;x++)IconPart(s,"3022",Bark,x,f+2.8,5);
            foreach(int x in (int[])[-6,-3,2,5])for(int i=0;i<5;i++)IconPart(s,"3003",Bark,x,f+i*.6,5);
            for(int i=0;i<5;i++)IconPart(s,"3022",Bark,-2+i,f+.4+i*.4,5);
        }
        // Lean-to beside the main building: two seven-high posts at x 7 and 11 and its own roof at
        // 5.6.
        for(int z=0;z<7;z++)foreach(int x in (int[])[7,11]){IconPart(s,"3062b",Bark,x,1.2+z*.6,-5);}
        IconRoof(s,7,-6,6,7,5.6,26);
        // Forge block at z -7 between two four-high pillars, with a furnace piece in colour 24 and
        // a 3070b tile in front of it.
        for(int y=0;y<4;y++)foreach(int x in (int[])[7,10]){IconPart(s,"3003",194,x,1.2+y*.6,-7);}
        IconPart(s,"3003",24,8,1.2,-7);IconPart(s,"3070b",Apple,8.25,1.8,-6.75);
        IconPart(s,"3003",194,8,1.2,-2);IconPart(s,"3020",26,7.5,1.8,-2);
        IconTable(s,1,1.2,-4);IconTable(s,1,4.4,-4);IconBed(s,1,7.6,-5);IconTree(s,9,10,1.2,7);
        // Row of plates along x at z -5, at 12.6 on the roof.
        for(int x=-6;x<6;x+=2)IconPart(s,"3020",23,x,12.6,-5);
    }
}
