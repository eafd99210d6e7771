/*
 * Builds brick-part scenes for a run of recent-set attractions and for a strip of reference
 * scenes, emitting every placement through the IconPart, IconFloor, Part and related helpers into
 * a WorldAttractionSite. BuildRecentSets walks the layout plan for the world's parts layout
 * version and creates one site per plan. It lays two floors, hands the site to a builder chosen by
 * plan.Style, then adds a path strip and two lamps. For the reference scenes, ReferenceGround
 * answers terrain height near the strip, RegisterReferencePads files each pad's bounds under every
 * chunk it overlaps in _compactPads, and BuildReferenceScenes creates six sites that the Ref
 * helpers fill with repeated shapes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource {
    void RecentMuseumFossil(WorldAttractionSite s) {
        IconFloor(s,2,-6,6,1,1.4,194);
        // Four posts sit on a 2×2 grid of x and z, each two layers high at y 1.4 and 2.0, so the
        // loop makes eight placements.
        foreach(double x in new[]{2.5,4.5}) foreach(double z in new[]{-4.5,-1.5}) for(int y=0;y<2;y++) IconPart(s,"3062b",1,x,1.4+y*.6,z,0);
        for(int i=0;i<4;i++) {
            IconPart(s,"3004",1,3.25,2.6,-4.5+i,1);
            IconPart(s,"3023",1,2.5,2.6,-4.5+i,0);
            IconPart(s,"3023",1,4d,2.6,-4.5+i,0);
        }
        IconPart(s,"3020",1,2.75,2.8,-.5,0);
        IconPart(s,"3003",1,3.25,2.6,.5,0);
        foreach(double x in new[]{2.75,4.25}) IconPart(s,"3040b",1,x,3d,-.25,2);
        IconPart(s,"3005",1,3.5,3.2,1d,0);
        // The three parts step 0.2 lower and 0.5 further back each time: y 2.6, 2.4, 2.2 at z
        // -5.5, -6, -6.5.
        for(int i=0;i<3;i++) IconPart(s,"3023",1,3.25,2.6-i*.2,-5.5-i*.5,1);
    }
    void RecentWonka(WorldAttractionSite s,BrickIconicSet p) {
        IconStoreys(s,p.MainRoom,Bark,Apple,false);
        // z takes -11, -5 and 1, so three roof sections six deep cover z -11 to 7.
        for(int z=-11;z<7;z+=6) IconRoof(s,-11,z,22,6,10.8,26);
        foreach(int x in new[]{-9,7}) {
            // For x -9 and x 7, a 2×2 column rises eleven layers from 10.8 to 16.8, and the next
            // line caps it at 10.8+11×0.6 = 17.4.
            for(int y=0;y<11;y++) for(int dx=0;dx<2;dx++) for(int dz=0;dz<2;dz++) IconPart(s,"3003",Bark,x+dx,10.8+y*.6,-9+dz,0);
            for(int dx=0;dx<2;dx++) for(int dz=0;dz<2;dz++) IconPart(s,"3022",26,x+dx,17.4,-9+dz,0);
            foreach(int z in new[]{-9,-8}) IconPart(s,"3010",1,x,16.8,z,0);
        }
        foreach(int x in new[]{-3,1}) for(int y=0;y<7;y++) IconPart(s,"3001",324,x,1.2+y*.6,6.5,0);
        IconPart(s,"3659",1,-1d,3.6,7d,0);
        for(int y=0;y<5;y++) for(int x=-5;x<5;x+=2) IconPart(s,"3001",324,x,5.2+y*.6,6.5,0);
        string sign="WONKA";
        for(int i=0;i<sign.Length;i++) {
            // Each letter maps to five strings of three characters, and a '1' places a part. A
            // letter missing from SetLetters is skipped, but i still advances, so it leaves a gap.
            if(!SetLetters.TryGetValue(sign[i],out var rows)) continue;
            // Letter i starts at x -4.75+2i with 0.5 per column, and rows run downward from y 7.6.
            // For example, letter 4, column 2 lands at -4.75+8+1 = 4.25.
            for(int row=0;row<5;row++) for(int col=0;col<3;col++) if(rows[row][col]=='1') IconPart(s,"3005",24,-4.75+i*2+col*.5,7.6-row*.6,7.5,0);
        }
        for(int x=-10;x<10;x+=2) IconPart(s,"3001",324,x,10.2,5.5,0);
        foreach(int x in new[]{-8,-5,4,7}) for(int y=0;y<14;y++) IconPart(s,"3003",Bark,x,1.2+y*.6,5.75,0);
        foreach(int z in new[]{-8,-5}) foreach(int x in new[]{2,5}) {
            for(int y=0;y<3;y++) IconPart(s,"3941",Bark,x,4.4+y*.6,z,0);
            IconPart(s,"4032a",1,x,6.2,z,0);
        }
        IconTable(s,3d,7.6,-7d,Bark);
        IconPart(s,"3022",26,3.5,8.4,-6.5,0);
        IconPart(s,"3062b",26,3.75,8.6,-6.25,0);
        IconPart(s,"3070b",24,4.75,8.4,-6.25,0);
        for(int y=0;y<3;y++) IconPart(s,"3003",Bark,6d,7.6+y*.6,-8d,0);
        for(int z=12;z<24;z++) {
            // mid swings between 8 and 12 along a sine wave. At z 12 it is 10; at z 14, sin(1.3)×2
            // ≈ 1.93 rounds to 2, giving 12. Each row is five wide, from mid-2 to mid+2.
            int mid=10+(int)Math.Round(Math.Sin((z-12)*.65)*2d);
            for(int x=mid-2;x<mid+3;x++) IconPart(s,"3022",Bark,x,1.2,z,0);
        }
        for(int x=8;x<12;x++) for(int y=0;y<7;y++) IconPart(s,"3003",Bark,x,1.2+y*.6,10.5,0);
        for(int y=0;y<6;y++) {
            IconPart(s,"3003",23,7d,1.2+y*.6,9.5,0);
            IconPart(s,"3005",24,12d,1.2+y*.6,9.5,0);
        }
        for(int x=7;x<13;x++) IconPart(s,"3022",Apple,x,4.8,9.5,0);
        for(int z=18;z<22;z++) {
            IconPart(s,"3001",324,8.5,1.4,z,0);
            foreach(double x in new[]{8.5,10d}) IconPart(s,"3005",24,x,2d,z,0);
        }
        IconPart(s,"3037",1,8.5,1.6,17d,0);
        IconPart(s,"3037",1,8.5,1.6,22d,2);
        for(int x=7;x<15;x+=2) IconPart(s,"3020",1,x,1.6,15.5,0);
        foreach(int x in new[]{6,15}) IconPart(s,"3022",1,x,1.4,15.5,0);
        foreach(var (x,z) in new[]{(-13,13),(-7,20)}) {
            // Layer parity alternates the colour between Apple and 1 up the six-layer post.
            for(int y=0;y<6;y++) IconPart(s,"3005",y%2==0 ? Apple : 1,x,1.2+y*.6,z,0);
            IconPart(s,"3659",1,x,4.8,z,0);
            IconPart(s,"3005",Apple,x+1.5,4.2,z,0);
        }
        foreach(var (x,z) in new[]{(-12,19),(-7,12),(16,17),(15,23)}) RecentWonkaCup(s,x,z);
        IconTree(s,-17d,12d,1.2,5);
        IconTree(s,17d,11d,1.2,5);
        for(int i=0;i<5;i++) {
            IconPart(s,"3062b",1,-16+i*2,1.2,23d,0);
            IconPart(s,"3003",222,-16.25+i*2,1.8,22.75,0);
            IconPart(s,"3070b",24,-16d,2.4,23d,0);
        }
    }
    void RecentWonkaCup(WorldAttractionSite s,double x,double z) {
        // A three-layer stem is offset by 0.25 to centre it under the cup. A 2×2 ring of parts at
        // offsets 0 and 0.5 follows at y 3.2, with a single top piece at 3.8.
        for(int y=0;y<3;y++) IconPart(s,"3062b",1,x+.25,1.2+y*.6,z+.25,0);
        IconPart(s,"4032a",1,x,3d,z,0);
        foreach(var (dx,dz) in new[]{(0d,0d),(.5,0d),(0d,.5),(.5,.5)}) IconPart(s,"3005",1,x+dx,3.2,z+dz,0);
        IconPart(s,"6141",Apple,x+.25,3.8,z+.25,0);
        IconPart(s,"2423",28,x-.25,2.6,z-.5,0);
    }
    void BuildRecentSets() {
        foreach(BrickIconicSet plan in BrickRecentSetPlan.ForLayout(_world.PartsLayoutVersion)) {
            // The plan's X and Z are offsets from Centre, and every recent site sits at height 40.
            WorldAttractionSite s=new WorldAttractionSite(plan.Id,plan.Name,default(Vector3),Centre+plan.X,40,Centre+plan.Z,0);
            // The back floor runs from plan.Back to 28. Only Style 17 gets colour 23; every other
            // style gets 28.
            IconFloor(s,-plan.HalfWidth,plan.Back,plan.HalfWidth,28,1.2,plan.Style==17 ? 23 : 28);
            // A second floor, placed after the first, covers the front band from z 20 to 28 in
            // colour 194.
            IconFloor(s,-plan.HalfWidth,20,plan.HalfWidth,28,1.2,194);
            // A style without a case gets only the floors, path strip and lamps.
            switch(plan.Style) {
                case 10: RecentLiann(s,plan); break;
                case 11: RecentClubHouse(s,plan); break;
                case 12: RecentStitch(s,plan); break;
                case 13: RecentBeastCastle(s,plan); break;
                case 14: RecentLuna(s,plan); break;
                case 15: RecentMalfoy(s,plan); break;
                case 16: RecentKrusty(s,plan); break;
                case 17: RecentBaratie(s,plan); break;
                case 18: RecentMuseum(s,plan); break;
                case 19: RecentWonka(s,plan); break;
            }
            // The path strip is three studs wide (x -1 to 1) and runs from z 14 to 27.
            for(int x=-1;x<=1;x++) for(int z=14;z<28;z++) IconPart(s,"3068b",194,x,1d,z,0);
            CompactCityLamp(s,-17,24);
            CompactCityLamp(s,16,24);
        }
        // Layout versions 8 and above stop here. Older versions also get a separate lamp site with
        // five lamps at z -780, -752, -724, -696 and -668.
        if(_world.PartsLayoutVersion>=8) return;
        WorldAttractionSite lights=new WorldAttractionSite("recentlights","Nieuwe setwerelden",default(Vector3),Centre,40,Centre,0);
        for(int z=-780;z<=-668;z+=28) CompactCityLamp(lights,-173,z);
    }
    void RecentLiann(WorldAttractionSite s,BrickIconicSet p) {
        BrickIconicRoom room=p.MainRoom;
        for(int floor=0;floor<2;floor++) {
            // Storeys are 3.2 apart, so the floors sit at 1.2 and 4.4. The upper floor passes true
            // to IconRoomFloor, and only the ground floor gets stairs.
            double y=1.2+floor*3.2;
            IconRoomFloor(s,room,y,floor>0,5);
            IconRoomWalls(s,room,y,floor==0 ? 5 : 222,true,false);
            if(floor==0) IconStairs(s,room,y);
        }
        // 7.6 is the top of the second storey (1.2+2×3.2), and the roof starts there.
        IconRoomFloor(s,room,7.6,false,194);
        RecentFriendsRoof(s,-9,-9,18,16,7.6);
        BrickIconicRoom annex=new BrickIconicRoom(8,-6,6,11,1);
        IconRoomFloor(s,annex,1.2,false,5);
        IconRoomWalls(s,annex,1.2,1,true,false);
        IconRoomFloor(s,annex,4.4,false,1);
        IconFloor(s,-4,6,8,10,4.4,1);
        IconFence(s,-4,8,4.4,9.5,1);
        foreach(int x in new[]{-4,7}) for(int y=0;y<5;y++) IconPart(s,"3062b",1,x,1.2+y*.6,9d,0);
        for(int x=8;x<14;x++) IconPart(s,"3004",1,x,4.4,4d,0);
        for(int floor=0;floor<2;floor++) {
            double y=1.2+floor*3.2;
            // A divider at x 0 fills z -7, -6, -1 and 0 with three layers on each storey.
            for(int row=0;row<3;row++) foreach(int z in new[]{-7,-6,-1,0}) IconPart(s,"3003",1,0d,y+row*.6,z,0);
        }
        for(int x=2;x<7;x++) {
            IconPart(s,"3003",1,x,1.2,-7d,0);
            IconPart(s,"3068b",26,x,1.8,-7d,0);
        }
        IconPart(s,"4032a",194,3d,2d,-7d,0);
        IconPart(s,"3070b",Apple,5.25,2d,-6.75,0);
        IconTable(s,2d,1.2,-3d,1);
        IconTable(s,2d,4.4,-2d,1);
        IconBed(s,2d,4.4,-6d);
        IconBed(s,4d,4.4,-6d);
        foreach(int x in new[]{3,5}) {
            IconPart(s,"3003",222,x,1.2,0d,0);
            IconPart(s,"3022",1,x,1.8,0d,0);
        }
        // The colour index (x+y)%5 cycles through the five-colour palette along diagonals. For
        // example, (0,0) gives 322 and (1,0) gives 222.
        for(int x=0;x<5;x++) for(int y=0;y<4;y++) IconPart(s,"3003",new[]{322,222,24,28,1}[(x+y)%5],9+x,1.2+y*.6,5d,0);
        IconPart(s,"3031",1,9d,1.2,-4d,0);
        IconPart(s,"3020",23,9d,1.4,-4d,0);
        IconPart(s,"2417",28,9d,1.6,-4d,0);
        // Eight steps, each three wide, rise 0.2 and move one stud forward in z.
        for(int i=0;i<8;i++) for(int x=0;x<3;x++) IconPart(s,"3022",Apple,11+x,1.2+i*.2,14+i,0);
        IconTree(s,-13d,9d,1.2,9);
        IconTree(s,-13d,-10d,1.2,7);
        for(int x=-13;x<-7;x+=2) {
            IconPart(s,"4032a",194,x,1.2,17d,0);
            IconPart(s,"2423",28,x,1.4,17d,0);
            IconPart(s,"6141",Apple,x+.25,1.8,17.25,0);
        }
    }
    void RecentFriendsRoof(WorldAttractionSite s,int x0,int z0,int width,int depth,double bottom) {
        // The roof has (depth+1)/2 rows. Each row places a front course at z0+row and a mirrored
        // back course at z0+depth-1-row, both 0.6 higher than the row before, with x stepping by
        // 2.
        for(int row=0;row<(depth+1)/2;row++) for(int x=x0;x<x0+width;x+=2) {
            IconPart(s,"3001",324,x,bottom+row*.6,z0+row,0);
            // The check stops the two courses from overlapping. For depth 16, the last row puts
            // the fronts at z0+7 and backs at z0+8; for depth 5, row 2 would double up at z0+2, so
            // only one course is placed.
            if(depth-1-row>row) IconPart(s,"3001",324,x,bottom+row*.6,z0+depth-1-row,0);
        }
    }
    void RecentClubHouse(WorldAttractionSite s,BrickIconicSet p) {
        BrickIconicRoom room=p.MainRoom;
        IconStoreys(s,room,322,222,false);
        BrickIconicRoom annex=new BrickIconicRoom(6,-7,8,10,1);
        IconRoomFloor(s,annex,1.2,false,5);
        IconRoomWalls(s,annex,1.2,322,true,false);
        IconRoomFloor(s,annex,4.4,false,1);
        IconRoof(s,5,-8,10,12,4.4,1);
        IconRoof(s,-7,-9,14,16,10.8,1);
        for(int x=-5;x<5;x+=2) IconPart(s,"3020",26,x,12d,-5d,0);
        for(int floor=0;floor<3;floor++) {
            double y=1.2+floor*3.2;
            // On each of the three storeys, posts at x -6 and 5 rise five layers, with a band of
            // parts across the front 2.8 above the storey floor.
            foreach(int x in new[]{-6,5}) for(int row=0;row<5;row++) IconPart(s,"3003",322,x,y+row*.6,5d,0);
            for(int x=-5;x<5;x++) IconPart(s,"3022",24,x,y+2.8,5d,0);
        }
        IconTable(s,0d,1.2,-6d,1);
        IconTable(s,0d,4.4,-6d,1);
        IconTable(s,0d,7.6,-6d,1);
        for(int z=-6;z<0;z++) {
            IconPart(s,"3003",1,12d,1.2,z,0);
            IconPart(s,"3068b",194,12d,1.8,z,0);
        }
        IconPart(s,"3001",26,1d,5d,-6d,0);
        IconPart(s,"3070b",1,1.5,5.6,-5d,0);
        IconPart(s,"3003",1,3d,1.2,-3d,0);
        IconPart(s,"3004",26,3d,1.8,-2.5,0);
        for(int y=0;y<3;y++) {
            IconPart(s,"3005",1,1d,7.6+y*.6,-3d,0);
            IconPart(s,"3005",1,3d,7.6+y*.6,-3d,0);
        }
        IconPart(s,"3001",222,1d,8.8,-3d,0);
        IconPart(s,"3070b",24,1.5,9.2,-2d,0);
        // This two-wide ramp descends 0.2 per step and advances 0.5 in z, running from y 4.4 at z
        // 5 down to y 1.4 at z 12.5.
        for(int i=0;i<16;i++) for(int x=0;x<2;x++) IconPart(s,"3022",24,9+x,4.4-i*.2,5d+i*.5,0);
        for(int y=0;y<12;y++) for(int z=-6;z<0;z++) IconPart(s,"3003",322,-10d,1.2+y*.6,z,0);
        // i%4 cycles z through -5 to -2 while each part climbs 0.6.
        for(int i=0;i<10;i++) IconPart(s,"3024",24,-10.5,1.6+i*.6,-5+i%4,0);
        foreach(int z in new[]{-12,12}) for(int y=0;y<10;y++) IconPart(s,"3003",194,17d,1.2+y*.6,z,0);
        for(int z=-12;z<12;z+=2) IconPart(s,"3001",26,17d,7.2,z,1);
        IconTree(s,-14d,-10d,1.2,7);
        IconTree(s,15d,12d,1.2,7);
        for(int x=-5;x<5;x+=2) IconPart(s,"3001",324,x,11.2,6d,0);
    }
    internal static int? ReferenceGround(int x,int z) {
        // The result is null when reference scenes are off, or when the point lies outside dx 550
        // to 1600 and |dz| ≤ 700 relative to Centre.
        if(!ReferenceScenes) return null;
        int dx=x-Centre, dz=z-Centre;
        if(dx<550 || dx>1600 || Math.Abs(dz)>700) return null;
        // A band 121 wide and 33 deep around the bridge drops to 30. For example,
        // Centre+ReferenceBridgeX+10 at z Centre returns 30.
        if(Math.Abs(dx-ReferenceBridgeX)<=60 && Math.Abs(dz)<=16) return 30;
        return 40;
    }
    void RegisterReferencePads() {
        foreach(int x in new[]{ReferenceSquareX,ReferenceForestX,ReferenceBridgeX,ReferenceVillageX,ReferenceStreetX}) {
            // Each pad spans 120 by 140 around its scene's x offset.
            BrickCityPlan.Bounds pad=new BrickCityPlan.Bounds(x-60,-70,x+60,70);
            // Centre plus the offset gives the world coordinate, and doubling converts it to studs
            // before ChunkOfStud turns it into a chunk index. The four results give an inclusive
            // chunk range.
            int cx0=BrickPartWorld.ChunkOfStud((Centre+pad.MinX)*2);
            int cx1=BrickPartWorld.ChunkOfStud((Centre+pad.MaxX)*2);
            int cz0=BrickPartWorld.ChunkOfStud((Centre+pad.MinZ)*2);
            int cz1=BrickPartWorld.ChunkOfStud((Centre+pad.MaxZ)*2);
            for(int cx=cx0;cx<=cx1;cx++) for(int cz=cz0;cz<=cz1;cz++) {
                // A chunk's list is created on first use, and the same pad is added to every chunk
                // it overlaps.
                if(!_compactPads.TryGetValue((cx,cz),out var pads)) _compactPads[(cx,cz)]=pads=new List<BrickCityPlan.Bounds>();
                pads.Add(pad);
            }
        }
    }
    void BuildReferenceScenes() {
        // Each scene sits at Centre plus its x offset, height 40, on the Centre z line. The tree
        // scene is the exception: it uses fixed offsets 1450 and 600.
        ReferenceSquare(new WorldAttractionSite("ref-square","Referentie plein",default(Vector3),Centre+ReferenceSquareX,40,Centre,0));
        ReferenceForest(new WorldAttractionSite("ref-forest","Referentie bos",default(Vector3),Centre+ReferenceForestX,40,Centre,0));
        ReferenceBridge(new WorldAttractionSite("ref-bridge","Referentie brug",default(Vector3),Centre+ReferenceBridgeX,40,Centre,0));
        ReferenceVillage(new WorldAttractionSite("ref-village","Referentie dorp",default(Vector3),Centre+ReferenceVillageX,40,Centre,0));
        ReferenceStreet(new WorldAttractionSite("ref-street","Referentie winkelstraat",default(Vector3),Centre+ReferenceStreetX,40,Centre,0));
        ReferenceTrees(new WorldAttractionSite("ref-trees","Referentie bomen",default(Vector3),Centre+1450,40,Centre+600,0));
    }
    void ReferenceTrees(WorldAttractionSite s) {
        // Seed returns the smallest value, counting up from 1, for which the condition on TreeMix
        // holds.
        uint Seed(Func<uint, bool> wanted) { uint i=1; while(!wanted(i)) i++; return i; }
        uint blossom=Seed(n => TreeMix(n,1)%3!=0), star=Seed(n => TreeMix(n,1)%3==0), fruit=Seed(n => TreeMix(n,5)%3!=2);
        (int z, TreeSpec[] row)[] arcs= [
            (44, [new(TreeKind.Round,11,0,true),new(TreeKind.Round,12,1,true,Z:1),new(TreeKind.Round,13,2,true,Z:2),new(TreeKind.Fruit,fruit,1,true,Z:-1),new(TreeKind.Blossom,blossom,1,true,Z:-1),new(TreeKind.Blossom,star,1,true,Z:-1),new(TreeKind.Round,14,1,true,Z:4)]),
            (4, [new(TreeKind.Round,21,0,false,Z:3),new(TreeKind.Round,22,1,false,Z:-1),new(TreeKind.Round,23,2,false),new(TreeKind.Autumn,24,1,false,Z:-1),new(TreeKind.Birch,25,1,false,Z:-1),new(TreeKind.Poplar,26,1,false,Z:-1),new(TreeKind.Fruit,fruit,1,false,Z:-1)]),
            (-36, [new(TreeKind.Fir,31,0,false,Z:-1),new(TreeKind.Fir,32,1,false,Z:-1),new(TreeKind.Fir,33,2,false,2,-1),new(TreeKind.Palm,34,1,false,Z:-1),new(TreeKind.Willow,35,1,true,Z:-1),new(TreeKind.Bush,36,0,false,Z:-1),new(TreeKind.Bush,37,1,false,Z:-1),new(TreeKind.Bush,38,2,false,Z:-1)])];
        // Trees in a row are centred on x with 8 between them. Seven trees span -24 to 24, and
        // eight span -28 to 28.
        foreach (var (z, row) in arcs) for (int i = 0; i < row.Length; i++) PlantTree(s, (i - (row.Length - 1) * .5) * 8, 1, z, row[i]);
    }
    void RefTiles(WorldAttractionSite s,int x0,int z0,int x1,int z1,Func<int,int,int> colour,double y=1) {
        // Both ranges are half-open, so x1 and z1 themselves get no tile. The callback picks each
        // tile's colour from its cell.
        for (int x=x0;x<x1;x++) for (int z=z0;z<z1;z++) Part(s,"3068b",colour(x,z),x,y,z,0);
    }
    void RefLamp(WorldAttractionSite s,int x,int z,int height=8) {
        // The top two layers take colour 1 and the rest take 26. The cap goes at 1+height×0.6,
        // which is 5.8 for the default height of 8.
        for(int y=0;y<height;y++) Centred(s,"3941",y>=height-2 ? 1 : 26,x,1+y*.6,z);
        double top=1+height*.6;
        Centred(s,"3942c",26,x,top,z);
    }
    void RefTree(WorldAttractionSite s,int x,int z,bool blossom,int height=6) {
        // The seed comes from the position, so a given cell always gets the same tree. With the
        // default unchecked cast, negative products wrap to large unsigned values. Heights of 7
        // and above select size 2.
        PlantTree(s,x+.5,1,z+.5,new(blossom ? TreeKind.Blossom : TreeKind.Round,(uint)(x*7919+z*104729),height>=7 ? 2 : 1,true,0,0));
    }
    void RefFir(WorldAttractionSite s,int x,int z,int layers,bool snow) {
        // The seed is built the same way as in RefTree. Twelve or more layers select size 2, and
        // snow sets that argument to 2 instead of 0.
        PlantTree(s,x+.5,1,z+.5,new(TreeKind.Fir,(uint)(x*7919+z*104729),layers>=12 ? 2 : 1,true,snow ? 2 : 0,-1));
    }
    void RefTower(WorldAttractionSite s,int x0,int z0,int w,int d,int floors,int wall) {
        for(int floor=0;floor<floors;floor++) {
            // Floors are 3 apart from y 1, and each has five rows 0.6 apart. Rows 1 to 3 form the
            // shell that takes windows and colour 26, while the other rows use the wall colour.
            double y=1+floor*3;
            for(int row=0;row<5;row++) {
                bool shell=row is>=1 and<=3;
                for(int x=x0;x<x0+w;x++) foreach(int z in new[]{z0,z0+d-1}) {
                    // On the x-facing walls, windows go at odd offsets but never in the end
                    // columns. For w = 6, they fall at offsets 1 and 3, since 5 is the last
                    // column.
                    bool window=shell && (x-x0)%2==1 && x>x0 && x<x0+w-1;
                    if(window) Part(s,"60581",40,x,y+row*.6,z);
                    else Part(s,"3003",shell ? 26 : wall,x,y+row*.6,z);
                }
                // The side walls run from z0+1 to z0+d-2 so the corners are not placed twice, and
                // their windows pass 1 as the final argument.
                for(int z=z0+1;z<z0+d-1;z++) foreach(int x in new[]{x0,x0+w-1}) {
                    bool window=shell && (z-z0)%2==1;
                    if(window) Part(s,"60581",40,x,y+row*.6,z,1);
                    else Part(s,"3003",shell ? 26 : wall,x,y+row*.6,z);
                }
            }
            Part(s,"3022",194,x0+w/2,y+3,z0+d/2);
        }
        // The flat roof covers the whole footprint at 1+floors×3, just above the last floor's
        // rows.
        for(int x=x0;x<x0+w;x++) for(int z=z0;z<z0+d;z++) Part(s,"3022",26,x,1+floors*3,z);
    }
}
