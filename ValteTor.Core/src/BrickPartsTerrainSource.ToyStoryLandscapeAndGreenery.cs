/*
 * Builds decorative brick-part scenery and recolours terrain plates for a discovery landscape, and
 * plants country and town trees chunk by chunk. BuildToyStoryLandscape clears three per-chunk
 * maps, raises _collectToyStoryLandscape and calls the prop builders, all of which place parts
 * through Centred. CollectToyStoryLandscape buckets parts by chunk. AppendToyStoryLandscape copies
 * a chunk's bucket into its result list and records where that bucket starts.
 * ToyStoryHillsidePresentation reads those recorded starts to leave fixed-site and landscape parts
 * unrecoloured, so its result for a chunk depends on the append having run first. AddCountryTrees
 * and AddTownGreenery pick TreeSpec values from noise, hashes and plan rules.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    void ToyStoryGardenShrub(WorldAttractionSite site, int x, int z)
    {
        for (int i=0;i<4;i++)
        {
            // Quadrant signs per corner: i=0 gives (-1,-1), i=1 gives (-1,+1), i=2 gives (+1,-1)
            // and i=3 gives (+1,+1).
            int xs=i<2?-1:1, zs=(i & 1)==0?-1:1;
            Centred(site,"30145",28,x+xs*.8,1,z+zs*.8);
            Centred(site,"87079",28,x+xs*.8,2.8,z+zs*.8,i & 1);
            double a=i*Math.PI*.5;
            // Ring pieces sit at radius 1.5 on the four axes, each turned a further quarter from
            // the previous one.
            Centred(site,"11477",28,x+Math.Cos(a)*1.5,2.8,z+Math.Sin(a)*1.5,0,i*90+90);
        }
        // Centred folds the 35° yaw: floor(35/90)=0, so the turn stays 0 and 35° remains as fine
        // yaw.
        Centred(site,"2423",141,x,3,z,yawDegrees:35);
    }

    void ToyStoryGardenCactus(WorldAttractionSite site, int x, int z)
    {
        Centred(site,"30145",28,x,1,z);
        Centred(site,"30145",28,x,2.8,z);
        // The arms are uneven: the left one is two bricks high and capped at 3.4, the right one is
        // one brick high and capped at 2.8.
        foreach (int side in new[]{-1,1}) Centred(site,"3003",28,x+side*.75,2.2,z);
        Centred(site,"3003",28,x-1.5,2.2,z); Centred(site,"3003",28,x-1.5,2.8,z);
        Centred(site,"3003",28,x+1.5,2.2,z);
        Centred(site,"1751",28,x-1.5,3.4,z);
        Centred(site,"1751",28,x+1.5,2.8,z);
        Centred(site,"1751",28,x,4.6,z);
    }

    void ToyStoryGardenBank(WorldAttractionSite site, BrickRealTownPlan.ToyStoryGardenFeature f)
    {
        // Local offsets are rotated by the feature's Turns about its anchor, and the same Turns is
        // added to each part's turn modulo 4, because + binds tighter than &.
        void Put(string id,int colour,double cx,double y,double cz,int turn)
        { var o=BrickPartPlacement.Rotate(new Vector3((float)cx,0,(float)cz),f.Turns); Centred(site,id,colour,f.X+o.X,y,f.Z+o.Z,turn+f.Turns & 3); }
        // The cap height is just above the top course; for example, Courses=2 gives 1+2*0.6=2.2.
        double top=f.Courses==3?2.8:1+f.Courses*.6;
        // Four segments run along local x at 0, 3, 6 and 9, and the last two are shifted one unit
        // along z. Each course's colour depends on the kind and on whether it is the bottom
        // course.
        for(int side=0;side<4;side++){int z=side<2?0:1;for(int c=0;c<f.Courses;c++){int colour=f.Kind==BrickRealTownPlan.ToyStoryGardenKind.RockBank?c==0?Bark:194:
            (f.Kind==BrickRealTownPlan.ToyStoryGardenKind.ServiceBank?c==0?194:28:c==0?Bark:28); Put("3007",colour,side*3,1+c*.6,z,0);}
        // Rock banks get paired slopes whose right half is turned 2. Other kinds get two offset
        // pieces with a 0.2 step between them.
        if(f.Kind==BrickRealTownPlan.ToyStoryGardenKind.RockBank){Put("3040b",106,side*3-.5,top,z,0);Put("3040b",Bark,side*3+.5,top,z,2);}
        else {Put("1751",28,side*3-.55,top,z-.15,0);Put("1751",28,side*3+.55,top+.2,z+.15,0);}}
        // End pieces at local x -1.5 and 10.5 have turns 1 and 3, so they face opposite ways
        // around the 0–9 run.
        if(f.Kind!=BrickRealTownPlan.ToyStoryGardenKind.RockBank){Put("11477",28,-1.5,top,0,1);Put("11477",28,10.5,top,1,3);Put("2423",141,4.5,top+.4,.5,0);}
    }

    // Recolours generated hillside plates green where the Toy Story hillside lies on the
    // surface; placements of fixed sites and of the landscape itself keep their colour.
    BrickPartPlacement ToyStoryHillsidePresentation(BrickPartPlacement part)
    {
        // Only generated parts (negative Id) are candidates. Each must be an unturned plate of the
        // given colour whose PlateY+1 is a multiple of five.
        if (_world.PartsLayoutVersion < 9 || part.Id >= 0 || part.PartId!="3031" || part.Colour!=Bark ||
            part.SubPlateY!=0 || part.QuarterTurns!=0 || part.FineTurns!=0 || (part.PlateY+1)%5!=0)
            return part;
        // Stud coordinates are halved to block coordinates. s is the block level; for example,
        // PlateY 224 gives 225/5-1=44.
        int x=part.StudX/2, z=part.StudZ/2, s=(part.PlateY+1)/5-1;
        if (!BrickRealTownPlan.ToyStoryGreenHillsideAtWorld(x,z,s)) return part;
        if (!BrickPartWorld.TryGeneratedAddress(part.Id,out int cx,out int cz,out int slot)) return part;
        // The check skips parts whose slot falls inside this chunk's fixed-site range. If no start
        // has been recorded for the chunk, the test fails and the part can still be recoloured.
        if (_sites.TryGetValue((cx,cz),out var fixedParts) && _skylineGeneratedStarts.TryGetValue((cx,cz),out int fixedStart)
            && slot>=fixedStart && slot<fixedStart+fixedParts.Count) return part;
        if (_toyStoryLandscape.TryGetValue((cx,cz),out var anchored) && _toyStoryLandscapeStarts.TryGetValue((cx,cz),out int start) &&
            slot>=start && slot<start+anchored.Count) return part;
        // The part is recoloured only on Earth, and only when the plate lies on the terrain
        // surface at that column.
        if (_world.SpaceBodyAt(x,z)!=SpaceBody.Earth || SurfaceBlock(x,z)!=s) return part;
        return part with { Colour = 28 };
    }

    void CollectToyStoryLandscape(BrickPartPlacement part)
    {
        // Buckets are keyed by the chunk of the part's stud position and keep insertion order,
        // which AppendToyStoryLandscape preserves.
        var c=(BrickPartWorld.ChunkOfStud(part.StudX),BrickPartWorld.ChunkOfStud(part.StudZ));
        if(!_toyStoryLandscape.TryGetValue(c,out var l)) _toyStoryLandscape[c]=l=new();
        l.Add(part);
    }

    void AppendToyStoryLandscape(List<BrickPartPlacement> result,int cx,int cz)
    {
        if(!_toyStoryLandscape.TryGetValue((cx,cz),out var extra)) return;
        int start=result.Count;
        // Each chunk has a 4096-slot budget; for example, 4000 existing parts plus 100 scenery
        // parts throws instead of appending.
        if(start+extra.Count>4096) throw new InvalidOperationException($"Toy Story scenery exceeds generated slot budget in {cx},{cz}.");
        result.AddRange(extra); _toyStoryLandscapeStarts[(cx,cz)]=start;
        // When skyline parts were appended earlier, the recorded suffix runs from the skyline
        // start to the end, covering both groups. Otherwise it begins at the landscape start.
        if(_skylineGeneratedStarts.TryGetValue((cx,cz),out int skylineStart))
            _toyStoryLandscapeSuffix[(cx,cz)]=(skylineStart,result.Skip(skylineStart).ToArray());
        else _toyStoryLandscapeSuffix[(cx,cz)]=(start,extra);
    }

    BrickPartPlacement ToyStorySurfacePresentation(BrickPartPlacement part)
    {
        // Only plates at PlateY 224 with colour 28 are considered.
        if (_world.PartsLayoutVersion < 9 || part.PartId!="3031" || part.PlateY!=224 || part.SubPlateY!=0 || part.Colour!=28)
            return part;
        int x=part.StudX/2-BrickRealTownPlan.OriginX, z=part.StudZ/2-BrickRealTownPlan.OriginZ;

        int colour=BrickRealTownPlan.ToyStoryLandscapeColour(x,z);
        // A plan colour of 0 or 28 leaves the part unchanged, so 0 acts as "no override".
        if (colour is 0 or 28)
            return part;
        return part with { Colour = colour };
    }

    void BuildToyStoryLandscape()
    {
        // Clearing first means a rebuild, including one that returns early below layout 9, leaves
        // no stale buckets or starts behind.
        _toyStoryLandscape.Clear(); _toyStoryLandscapeSuffix.Clear(); _toyStoryLandscapeStarts.Clear();
        if (_world.PartsLayoutVersion < 9) return;
        var s=new WorldAttractionSite("toystory-landscape","Toy Story-ontdekroute",default,
            BrickRealTownPlan.OriginX,44,BrickRealTownPlan.OriginZ,0);

        // The flag is reset in finally, so an exception during building still leaves it false.
        _collectToyStoryLandscape=true;
        try
        {
            // Every third tree (n = 0, 3, 6, …) is pale.
            int n=0; foreach (var (x,z,tall) in BrickRealTownPlan.ToyStoryForestTrees)
                ToyStoryTree(s,x,z,n++%3==0,tall);
            foreach (var (x,z) in BrickRealTownPlan.ToyStoryForestShrubs) ToyStoryShrub(s,x,z);

            // Arguments are centre x, centre z, x radius, z radius and course count; the trailing
            // true selects moss colouring.
            ToyStoryMesa(s,2285,365,8,7,12); ToyStoryMesa(s,2300,399,6,5,8);
            ToyStoryMesa(s,2491,291,6,5,13);
            ToyStoryMesa(s,1928,458,5,12,6,true); ToyStoryMesa(s,2508,526,5,12,5,true);
            foreach (var (x,z,h) in new[]{(2266,387,5),(2303,350,7),(2479,313,6),(2502,366,5),(2410,296,4)})
                ToyStoryCactus(s,x,z,h);

            ToyStoryCrates(s,2316,398,Bark); ToyStoryCrates(s,2473,312,5);
            ToyStoryPicnic(s,2373,394); ToyStoryPicnic(s,2380,394);
            // The column is seven bricks from 1 to 4.6; the cap at 5.2 sits one step above it.
            for (int i=0;i<7;i++) Centred(s,"3941",i<2?Apple:1,2376,1+i*.6,401);
            Centred(s,"3942c",Apple,2376,5.2,401);
            foreach (int side in new[]{-1,1}) Centred(s,"3040b",Apple,2376+side*.75,1,401,side<0?1:3);

            ToyStoryPicnic(s,2434,612); ToyStoryCrates(s,2440,615,5);
            Centred(s,"3960",199,2437,1,619);
            // Both pieces share one position and differ only in turn: 0 for side -1, and 1 for
            // side +1.
            foreach (int side in new[]{-1,1}) Centred(s,"3010",Bark,2437,1.4,619,side>=0?1:0);
            Centred(s,"3942c",106,2437,2,619);
            ToyStoryBunting(s,2080,695); ToyStoryBunting(s,2150,608);
            ToyStoryPicnic(s,2076,687); ToyStoryCrates(s,2142,609,Apple);
            ToyStoryBeacon(s,2394,690); ToyStoryCrates(s,2403,697,194);
            for (int i=0;i<3;i++) Centred(s,"3001",194,2383+i*2,1,694);
            for (int i=0;i<3;i++) Centred(s,"3068b",i==1?37:1,2383+i*2,1.6,694);

            ToyStoryDomino(s,2200,747,0); ToyStoryDomino(s,2207,750,1);
            ToyStoryDomino(s,2262,760,0);
            foreach (int side in new[]{-1,1}) for (int i=0;i<9;i++)
                Centred(s,"3007",side<0?Apple:23,2245+side*4,1+i*.6,746,1);
            for (int x=2240;x<=2248;x+=4) Centred(s,"3007",24,x,6.4,746);
            ToyStoryCrates(s,2245,758,37);

            ToyStoryTree(s,2028,250,true,false); ToyStoryTree(s,2055,229,false,false); ToyStoryTree(s,2050,269,true,false);
            foreach (var (x,z) in new[]{(2028,253),(2032,256),(2051,224),(2059,233)}) ToyStoryShrub(s,x,z);
            ToyStoryPicnic(s,2033,265);

            // These appenders run while the collection flag is still set.
            AppendToyStoryDiscoveryGardens(s);
            AppendTownLandmarks(s);
            AppendTownTrails(s);
            AppendChessGarden(s);
        }
        finally { _collectToyStoryLandscape=false; }
    }

    void ToyStoryTree(WorldAttractionSite s,double x,double z,bool pale,bool tall)
    {
        // For example, height 11 puts trunk bricks at 1 to 7.0 and top at 5.8, so the crown starts
        // at the third brick from the top.
        int height=tall?14:11; double top=1+(height-3)*.6;
        for (int i=0;i<height;i++) Centred(s,"3941",Bark,x,1+i*.6,z);
        Centred(s,"3007",Bark,x,top,z); Centred(s,"3007",Bark,x,top+.6,z,1);
        // Eight leaves sit at radius 2.75, every 45°, with odd ones raised 0.2. Centred splits a
        // yaw like 135° into turn 1 plus 45°.
        for (int i=0;i<8;i++){double a=i*Math.PI/4;Centred(s,"2417",pale?37:28,x+Math.Cos(a)*2.75,top+.6+(i & 1)*.2,z+Math.Sin(a)*2.75,yawDegrees:i*45);}
        for (int i=0;i<6;i++){double a=i*Math.PI/3+.25;Centred(s,"2423",pale?119:141,x+Math.Cos(a)*1.5,top+1.2+(i & 1)*.2,z+Math.Sin(a)*1.5,yawDegrees:i*60+15);}
        Centred(s,"3960",pale?37:28,x,top+1.8,z); Centred(s,"3960",pale?37:28,x-.8,top+1.4,z+.5); Centred(s,"3960",pale?37:28,x+.8,top+1.4,z-.5);
    }

    void ToyStoryShrub(WorldAttractionSite s,double x,double z)
    {
        // There are three layers of four posts at ±0.5; the bottom layer uses colour 141 and the
        // two above use 28.
        for (int y=0;y<3;y++) foreach (int xs in new[]{-1,1}) foreach(int zs in new[]{-1,1})
          Centred(s,"3941",y==0?141:28,x+xs*.5,1+y*.6,z+zs*.5);
        Centred(s,"3960",37,x,2.8,z); Centred(s,"3960",28,x-.5,2.4,z+.5); Centred(s,"3960",28,x+.5,2.4,z-.5);
    }

    void ToyStoryMesa(WorldAttractionSite s,int cx,int cz,int rx,int rz,int courses,bool moss=false)
    {
        for (int y=0;y<courses;y++)
        {
            // The inset grows by one every three courses, so the mesa steps inward as it rises.
            int inset=y/3;
            for (int x=-rx+inset;x<=rx-inset;x+=3)
                for (int z=-rz+inset;z<=rz-inset;z+=2)
                {
                    // The elliptical test skips corners. For example, rx=6, x=-6 gives
                    // ex=-5.5/7≈-0.79, and rz=5, z=4 gives ez≈0.67; the sum of squares is about
                    // 1.06, so that cell is skipped.
                    double ex=(x+.5)/(rx+1.0), ez=z/(rz+1.0);
                    if (ex*ex+ez*ez>1) continue;
                    // Moss mesas use colour 28 for the top two courses. Other mesas cycle colours
                    // every four courses.
                    int colour=moss ? (y>=courses-2 ? 28 : y%3==0?194:199)
                        : y%4==0?106:y%4==1?154:Bark;
                    Centred(s,"2356",colour,cx+x,1+y*.6,cz+z);
                }
        }
    }

    void ToyStoryCactus(WorldAttractionSite s,int x,int z,int height)
    {
        for (int i=0;i<height;i++) Centred(s,"3941",141,x,1+i*.6,z);
        foreach (int side in new[]{-1,1})
        {
            Centred(s,"3010",141,x+side*.75,2.2,z);
            // (side+1)/2 is 0 for the left arm and 1 for the right, so the arms are 2 and 3 bricks
            // tall, with caps at 3.4 and 4.0.
            for (int i=0;i<2+(side+1)/2;i++) Centred(s,"3941",141,x+side*1.5,2.2+i*.6,z);
            Centred(s,"3960",141,x+side*1.5,3.4+(side+1)*.3,z);
        }
        Centred(s,"3960",141,x,1+height*.6,z);
    }

    void ToyStoryCrates(WorldAttractionSite s,int x,int z,int colour)
    {
        // Crate 0 is at x, crate 1 is at x+1.5, and crate 2 is stacked on crate 0. Each gets a
        // plate 0.6 above it.
        for (int i=0;i<3;i++) { Centred(s,"3003",colour,x+(i==1?1.5:0),1+(i==2?.6:0),z); Centred(s,"3022",colour,x+(i==1?1.5:0),1.6+(i==2?.6:0),z); }
    }

    void ToyStoryPicnic(WorldAttractionSite s,int x,int z)
    {
        foreach (int i in new[]{-1,1}) Centred(s,"3003",Bark,x+i,1,z);
        Centred(s,"3029",Bark,x,1.6,z);
        foreach (int i in new[]{-1,1})
        {
            Centred(s,"3001",Bark,x,1,z+i*2); Centred(s,"3795",Bark,x,1.6,z+i*2);
            // The two top pieces sit at x±0.75, one in colour 1 and one in Apple.
            Centred(s,"3062b",i<0?1:Apple,x+i*.75,1.8,z);
        }
    }

    void ToyStoryBunting(WorldAttractionSite s,int x,int z)
    {
        for (int y=0;y<14;y++) foreach(int side in new[]{-1,1}) Centred(s,"3941",1,x+side*6,1+y*.6,z);
        // Seven pennants hang under the line at 8.8, alternating Apple and 24 as (i+6)/2 runs from
        // 0 to 6.
        for (int i=-6;i<=6;i+=2)
        { Centred(s,"3010",1,x+i,9.4,z); Centred(s,"3040b",(i+6)/2%2==0?Apple:24,x+i,8.8,z); }
    }

    void ToyStoryBeacon(WorldAttractionSite s,int x,int z)
    {
        for (int y=0;y<14;y++)
        {
            Centred(s,"3941",y==2||y==9?37:1,x,1+y*.6,z);
            // Only the lowest three levels get side blocks at x±1.
            if (y<3) foreach (int side in new[]{-1,1}) Centred(s,"3001",140,x+side,1+y*.6,z);
        }
        Centred(s,"3943b",1,x,9.4,z); Centred(s,"3942c",Apple,x,10.6,z);
        for (int i=0;i<4;i++) Centred(s,"3040b",37,x,2.2,z,i);
    }

    void ToyStoryDomino(WorldAttractionSite s,int x,int z,int turn)
    {
        Centred(s,"3029",1,x,1,z,turn);
        // Turn 0 lays the 3×2 studs along x. Any other turn swaps the axes, so values other than 0
        // and 1 are treated like 1.
        for (int i=0;i<3;i++) foreach(int side in new[]{-1,1})
            Centred(s,"4032a",26,x+(turn==0?i*1.5-1.5:side*.5),1.2,z+(turn==0?side*.5:i*1.5-1.5));
    }

    // Places a part centred on (cx, cz); whole quarter turns of the yaw are folded into the turn.
    void Centred(WorldAttractionSite s,string id,int colour,double cx,double y,double cz,
        int turn=0,double yawDegrees=0)
    {
        // Yaw is floored to whole quarter turns, for example -30° becomes turn 3 with 60° of fine
        // yaw left when turn was 0.
        var d=BrickPartCatalog.GetPart(id); double rot=Math.Floor(yawDegrees/90); turn=turn+(int)rot & 3;yawDegrees-=rot*90;
        // Odd turns swap the footprint axes. For example, a 4×2 part at cx=10 has its corner at
        // 9.5 with turn 0, and at 10.0 with turn 1.
        double footX=(((turn & 1)==0?d.StudX:d.StudZ)*.25), footZ=(((turn & 1)==0?d.StudZ:d.StudX)*.25);
        Part(s,id,colour,cx+.5-footX,y,cz+.5-footZ,turn,yawDegrees:yawDegrees);
    }

    // A layered crown with two side branches; returns its height.
    double BroadCrown(WorldAttractionSite s,double cx,double y,double cz,int variation)
    {
        int leaf=141, twig=28;
        Centred(s,"3960",leaf,cx,y,cz); Centred(s,"44375a",leaf,cx,y+.4,cz);
        Centred(s,"44375a",twig,cx,y+.8,cz); Centred(s,"44375a",twig,cx,y+1.2,cz);
        Centred(s,"3960",twig,cx,y+1.6,cz); Centred(s,"3960",twig,cx,y+2.0,cz);
        Centred(s,"3942c",twig,cx,y+2.4,cz);
        // Bit 0 of variation chooses the branch side. Bits 1 and 2 shift the branches in z by 0.6
        // and -0.8.
        double side=(variation & 1)==0?1.4:-1.4;
        Centred(s,"3960",leaf,cx+side,y+.5,cz+(variation & 2)*.3); Centred(s,"3960",twig,cx+side,y+.9,cz+(variation & 2)*.3);
        Centred(s,"3960",leaf,cx-side*.9,y+.7,cz-(variation & 4)*.2); Centred(s,"3960",twig,cx-side*.9,y+1.1,cz-(variation & 4)*.2);
        // The returned height is 3.6 whatever the variation.
        return 3.6;
    }

    void AddCountryTrees(List<BrickPartPlacement> result, int chunkX, int chunkZ)
    {
        bool Barred(int wx,int wz)
        {
            if (_world.SpaceBodyAt(wx,wz)!=SpaceBody.Earth || CityContainsWorld(wx,wz) || PublishedHasWater(wx,wz) ||
                BrickRealTownPlan.PublishedTerrainContainsWorld(wx,wz) || InGrandCanyonWorld(wx,wz))
                return true;
            if (ReferenceScenes && ReferenceGround(wx,wz).HasValue) return true;
            if (NewAreasClearOfTrees(wx,wz) || LakeMoreClearOfTrees(wx,wz) || VolcanoClearOfTrees(wx,wz) ||
                ConnectionsClearOfTrees(wx,wz) || StrandClearOfTrees(wx,wz) || OvergangenClearOfTrees(wx,wz) ||
                _world.PartsLayoutVersion>=9 && BrickRealTownPlan.OnRoadsMoreWorld(wx,wz)) return true;
            return false;
        }

        int ox=chunkX*32, oz=chunkZ*32;
        float grove=_noise.Fractal(ox+4111,oz-2903,3,.0065f,2,.5f);
        // Stronger grove noise gives 6, 3 or 1 trees. Otherwise the chunk gets one tree only when
        // the hash's low three bits are zero.
        int count=grove>.60f?6:grove>.50f?3:grove>.42f?1:0;
        if (count==0 && (Hash(chunkX*5+17,chunkZ*3-29) & 7)==0) count=1;
        // This second noise sample is what CountryTree receives as its grove parameter.
        float density=_noise.Fractal(ox-1777,oz+913,2,.004f,2,.5f);
        var occupied=new List<(int x,int z)>(count);
        // Each wanted tree gets up to two attempts, and the loop stops once enough positions are
        // occupied.
        for (int attempt=0;attempt<count*2 && occupied.Count<count;attempt++)
        {
            uint h=Hash(chunkX*131+attempt*977+7,chunkZ*71-attempt*389+3);
            // Candidates fall between 5 and 26 studs into the 32-stud chunk, and are halved to
            // block coordinates.
            int x=ox+5+(int)(h%22), z=oz+5+(int)((h>>8)%22), wx=x/2, wz=z/2;
            if (Barred(wx,wz)) continue;
            int relief=PublishedSurfaceBlock(wx,wz)-40;
            if (relief>=86 || PlatformDistance(wx,wz)<6) continue;
            var spec=CountryTree(h,relief,density,wx,wz);
            var fit=FitTree(chunkX,chunkZ,x,z,spec);
            if (fit==null) continue;
            var (fx,fz)=fit.Value; bool near=false;
            foreach (var o in occupied) if (Math.Abs(o.x-fx)<8 && Math.Abs(o.z-fz)<8) near=true;
            // Barred is checked again only when FitTree moved the tree.
            if (near) continue; wx=fx/2; wz=fz/2; if ((fx!=x || fz!=z) && Barred(wx,wz)) continue;
            int plate=PublishedSurfaceBlock(wx,wz);
            // The tree is skipped unless all four neighbouring columns share its surface level.
            if (PublishedSurfaceBlock(wx+1,wz)!=plate || PublishedSurfaceBlock(wx-1,wz)!=plate ||
                PublishedSurfaceBlock(wx,wz+1)!=plate || PublishedSurfaceBlock(wx,wz-1)!=plate) continue;
            occupied.Add((fx,fz)); GrowTree(result,chunkX,chunkZ,fx,(plate+1)*5,fz,spec);
        }
    }

    // Relief selects native conifer/palm species instead of repainting rockwork into foliage.
    static TreeSpec CountryTree(uint h,int relief,float grove,int x,int z)
    {
        // A digit 0–2 maps to variant 0, 3–7 to variant 1, and 8–9 to variant 2.
        int kind=(int)((h>>16)%100),variant=(int)((h>>12)%10);variant=variant<3?0:variant<8?1:2;
        if (relief>=50) return new TreeSpec(TreeKind.Fir,h,variant,Defer:relief>=65?2:1);
        if (BrickRealTownPlan.CountryBeachAtWorld(x,z)) return new TreeSpec(TreeKind.Palm,h,variant);
        if (kind<45 && BrickRealTownPlan.CountryWaterDistance(x-BrickRealTownPlan.OriginX+.5f,z-BrickRealTownPlan.OriginZ+.5f)<36)
            return new TreeSpec(TreeKind.Willow,h,Math.Min(variant,1));
        bool rocky = relief>=24;
        int kindCut = grove<.38f?35:10, bushCut=grove>.62f?40:8;
        // The kind is spent against successive cuts. With grove 0.5 and no rocks, kind 10 gives
        // index 5, kind 30 gives 3, kind 47 gives 2 and kind 60 gives 0. Rocky ground that passes
        // every cut always gives 0.
        int index=(kind-=(rocky?50:18))<0?5:(kind-=kindCut)<0?1:(kind-=bushCut)<0?3:
            rocky||(kind-=8)>=0?(rocky||(kind-=4)>=0?0:2):4;
        return new TreeSpec((TreeKind)index,h,variant);
    }

    // Town pockets are anchored outside the block interiors: traffic, squares, yards and pool sides.
    void AddTownGreenery(List<BrickPartPlacement> result, int chunkX, int chunkZ)
    {
        foreach (var (x,z,kind) in BrickRealTownPlan.TownGreenery)
        {
            // Plan coordinates are offset by the origin and doubled, then rounded to studs. Only
            // entries in this chunk are planted.
            int sx=(int)MathF.Round((BrickRealTownPlan.OriginX+x)*2f);
            int sz=(int)MathF.Round((BrickRealTownPlan.OriginZ+z)*2f);
            if (BrickPartWorld.ChunkOfStud(sx)!=chunkX || BrickPartWorld.ChunkOfStud(sz)!=chunkZ) continue;
            int start=result.Count;
            PlantTree(result,chunkX,chunkZ,sx,sz,TownTree(x,z,kind,Hash(sx*7+3,sz*13-5)));
            // The recorded slot range runs from start to the count after planting.
            RecordArcadeGreenery(chunkX,chunkZ,start,result.Count,x,z);
        }
    }

    static TreeSpec TownTree(float x,float z,int kind,uint seed)
    {
        int style=(int)((seed>>8)%100);
        // Any non-zero kind becomes a bush with variant 0 or 1.
        if (kind!=0) return new TreeSpec(TreeKind.Bush,seed,style%2,HardSurface:true);
        // Below z=-60, plan positions pick fixed kinds at the listed x values, and a style mix for
        // x ≥ 280 with z > -110.
        if (z < -60)
        {
            if (MathF.Abs(x-136)<1 || MathF.Abs(x-152)<1) return new TreeSpec(TreeKind.Round,seed,1,HardSurface:true,Upright:1);
            if (MathF.Abs(x-75)<1 || MathF.Abs(x-325)<1) return new TreeSpec(TreeKind.Poplar,seed,1,HardSurface:true);
            if (x>=280 && z>-110) return new TreeSpec(style<35?TreeKind.Round:style<55?TreeKind.Hero:style<75?TreeKind.Weeping:TreeKind.Acacia,seed,1+style%2,HardSurface:true);
            return new TreeSpec(style<80?TreeKind.Round:TreeKind.Maple,seed,1+style%2,HardSurface:true);
        }
        return new TreeSpec(style<25?TreeKind.Stilted:style<50?TreeKind.Maple:style<65?TreeKind.Hero:TreeKind.Round,seed,1+style%2,HardSurface:true);
    }

    static void TownBush(List<BrickPartPlacement> result,int sx,int plate,int sz,uint kind)
    {
        // Only the upper pieces follow the kind's parity; the base is always colour 141.
        int leaf=kind%2==0?28:141;
        PlaceCentred(result,"44375a",141,sx,plate,sz);
        PlaceCentred(result,"3960",leaf,sx,plate+2,sz); PlaceCentred(result,"3942c",leaf,sx,plate+4,sz);
    }

    static void PlaceCentred(List<BrickPartPlacement> result,string id,int colour,int studX,int plate,int studZ)
    {
        var d=BrickPartCatalog.GetPart(id);
        // Integer halving centres the part, so a 3-stud side shifts by 1. Unlike Centred, this
        // works in stud and plate units and sets Id 0.
        result.Add(new BrickPartPlacement(0,id,BrickPalette.ResolveColour(d,colour),
            studX-d.StudX / 2,plate,studZ-d.StudZ / 2));
    }

}
