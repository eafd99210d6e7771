/*
 * Builds, on first use, a cached index of skyline regions and named skyline buildings from placed
 * brick parts, and lays out multi-storey spectacle buildings part by part. EnsureSkylineIndex
 * folds placements into 2x2-cell regions, then claims the regions under each named site or plan
 * rectangle, and leftover regions become one-region buildings. BuildSpectacleBuildings turns each
 * plan into a site; unless the plan is a space base, SpectacleBuilding stacks a floor, walls,
 * interior and stairs for each storey and then adds the exterior pieces. All geometry goes through
 * SetPart, which rejects any part/colour pair the catalog does not support before calling Part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    private void EnsureSkylineIndex()
    {
        // Built once: later calls return at once, and the rest of the method fills _skylineRegions
        // and _skylineBuildings together.
        if(_skylineRegions!=null)return;
        var regions=new Dictionary<(int X,int Z),BrickAuthoredSkylineRegion>();
        var foundations=new Dictionary<(int X,int Z),BrickAuthoredSkylineRegion>();
        // _skylineGroundTops exists only while the placement loop runs and is set back to null
        // right after it.
        _skylineGroundTops=new Dictionary<(int X,int Z),float>(CellComparer.Instance);
        // Cell keys are halved with Math.Floor so negative keys group consistently: cells 2 and 3
        // map to region 1, and cells -1 and -2 map to region -1.
        foreach(var p in _sites.Concat(_toyStoryLandscape))foreach(var placement in p.Value)
        {
            (int X,int Z) region=((int)Math.Floor(p.Key.Item1/2d),(int)Math.Floor(p.Key.Item2/2d));
            var b=placement.Bounds;
            // Foundations and regions are separate unions, so a placement can count toward one,
            // both or neither; only foundations are matched against building rectangles later.
            if(ExposedSkylineHeight(placement))
            {
                if(foundations.TryGetValue(region,out var existing))
                    foundations[region]=existing with
                    {
                        Min=Vector3.Min(existing.Min,b.Min),
                        Max=Vector3.Max(existing.Max,b.Max)
                    };
                else
                    foundations[region]=new BrickAuthoredSkylineRegion(region.X,region.Z,b.Min,b.Max);
            }
            if(!AboveSkylineGround(placement))continue;
            if(regions.TryGetValue(region,out var current))
                regions[region]=current with
                {
                    Min=Vector3.Min(current.Min,b.Min),
                    Max=Vector3.Max(current.Max,b.Max)
                };
            else
                regions[region]=new BrickAuthoredSkylineRegion(region.X,region.Z,b.Min,b.Max);
        }
        _skylineGroundTops=null;
        // Sorted by X and then Z so the index order does not depend on dictionary order.
        _skylineRegions=Array.AsReadOnly(regions.Values.OrderBy(r=>r.X).ThenBy(r=>r.Z).ToArray());
        var buildings=new List<BrickAuthoredSkylineBuilding>();
        var assigned=new HashSet<(int X,int Z)>();
        // Claims every foundation whose box strictly overlaps the XZ rectangle (touching edges do
        // not count), merges their 3D bounds and records their coordinates in assigned. A
        // rectangle that touches no foundation adds no building, and a foundation can be claimed
        // by more than one rectangle.
        void AddBuilding(string id,string name,float minX,float minZ,float maxX,float maxZ)
        {
            var cluster=foundations.Values.Where(r=>r.Max.X>minX&&r.Min.X<maxX&&
                r.Max.Z>minZ&&r.Min.Z<maxZ).OrderBy(r=>r.X).ThenBy(r=>r.Z).ToArray();
            if(cluster.Length==0)return;
            var min=cluster[0].Min;var max=cluster[0].Max;
            foreach(var region in cluster)
            {
                min=Vector3.Min(min,region.Min);
                max=Vector3.Max(max,region.Max);
                assigned.Add((region.X,region.Z));
            }
            buildings.Add(new BrickAuthoredSkylineBuilding(id,name,min,max,Array.AsReadOnly(cluster)));
        }
        foreach(var site in _platforms.Values.SelectMany(p=>p).Select(p=>p.Site).DistinctBy(s=>s.Id))
        {
            // The rectangle is the footprint grown by 3 on the negative sides and 4 on the
            // positive ones, with the front reaching at least front+7. For example, w=d=5 and the
            // default front of 19 give local x -8..9 and z -8..26 before rotation and translation.
            var (w,d)=SiteRadius(site.Id);
            var front=BrickWorldSets.Find(site.Id)?.Front??
                19;
            var min=new Vector3(float.PositiveInfinity);var max=new Vector3(float.NegativeInfinity);
            // Each side index picks one corner: bit 0 chooses the x edge and side<2 the back z
            // edge. Min and max over the rotated corners give the axis-aligned box.
            for(int side=0;side<4;side++)
            {
                var local=new Vector3((side&1)==0?-w-3:w+4,0,(side<2?-d-3:Math.Max(d+4,
                    front+7)));var p=BrickPartPlacement.Rotate(local,site.QuarterTurns)+
                    new Vector3(site.X,0,site.Z);min=Vector3.Min(min,p);max=Vector3.Max(max,p);
            }
            AddBuilding(site.Id,site.Name,min.X,min.Z,max.X,max.Z);
        }
        // Each plan family is gated by layout version; the order of these blocks only fixes the
        // order of the buildings list.
        if(_world.PartsLayoutVersion>=4)
        {
            var masters=BrickSpectacleBuildingPlan.ForLayout(_world.PartsLayoutVersion);
            foreach(var b in masters)
            {
                var r=b.RelativeBounds;
                AddBuilding(b.Id,b.Name,Centre+r.MinX,Centre+r.MinZ,Centre+r.MaxX,Centre+r.MaxZ);
            }
        }
        if(_world.PartsLayoutVersion>=5)
        {
            var themes=BrickIconicSetPlan.ForLayout(_world.PartsLayoutVersion);
            foreach(var theme in themes)
            {
                var r=theme.RelativeBounds;
                AddBuilding(theme.Id,theme.Name,Centre+r.MinX,Centre+r.MinZ,
                    Centre+r.MaxX,Centre+r.MaxZ);
            }
        }
        if(_world.PartsLayoutVersion>=6)
        {
            var themes=BrickRecentSetPlan.ForLayout(_world.PartsLayoutVersion);
            foreach(var theme in themes)
            {
                var r=theme.RelativeBounds;
                AddBuilding(theme.Id,theme.Name,Centre+r.MinX,Centre+r.MinZ,
                    Centre+r.MaxX,Centre+r.MaxZ);
            }
        }
        if(_world.PartsLayoutVersion>=7)
        {
            foreach(var tower in BrickQualityCityPlan.ForLayout(_world.PartsLayoutVersion))
            {
                var r=tower.RelativeBounds;
                AddBuilding(tower.Id,tower.Name,Centre+r.MinX,Centre+r.MinZ,
                    Centre+r.MaxX,Centre+r.MaxZ);
            }
        }
        if(_world.PartsLayoutVersion>=8)
        {
            foreach(var tower in BrickCompactCityPlan.Towers)
            {
                var r=tower.RelativeBounds;
                AddBuilding(tower.Id,tower.Name,Centre+r.MinX,Centre+r.MinZ,
                    Centre+r.MaxX,Centre+r.MaxZ);
            }
        }
        if(_world.PartsLayoutVersion>=5)
        {
            foreach(var lot in BrickShowcaseCityPlan.LotsForLayout(_world.PartsLayoutVersion))
            {
                // The room is widened by one unit on every side. ToWorld may rotate, so min and
                // max are taken per axis.
                var r=lot.Room;
                var a=lot.ToWorld(r.X-1,0,r.Z-1);
                var b=lot.ToWorld(r.X+r.Width+1,0,r.Z+r.Depth+1);
                AddBuilding(lot.Id,lot.Name,Math.Min(a.X,b.X),Math.Min(a.Z,b.Z),
                    Math.Max(a.X,b.X),Math.Max(a.Z,b.Z));
            }
        }
        // Every region whose coordinates no rectangle claimed becomes its own building, with an id
        // made from its region coordinates.
        foreach(var region in _skylineRegions.Where(r=>!assigned.Contains((r.X,r.Z))))
            buildings.Add(new BrickAuthoredSkylineBuilding($"authored:{region.X}:{region.Z}",
                "Bebouwing",region.Min,region.Max,new[]{region}));
        _skylineBuildings=Array.AsReadOnly(buildings.ToArray());
    }
    private void BuildSpectacleBuildings()
    {
        // Spectacle buildings exist only from layout version 4 onward.
        if(_world.PartsLayoutVersion<4)return;
        foreach(var p in BrickSpectacleBuildingPlan.ForLayout(_world.PartsLayoutVersion))
        {
            var s=new WorldAttractionSite(p.Id,p.Name,Vector3.Zero,Centre+p.X,40,Centre+p.Z,p.QuarterTurns);
            if(p.IsSpaceBase)SpectacleSpaceBase(s,p);else SpectacleBuilding(s,p);
        }
    }
    private void SetPart(WorldAttractionSite s,string id,int colour,double x,double y,double z,int turn=0)
    {
        // A bad part/colour combination throws here, naming the site id, before it reaches Part.
        if(!BrickPartCatalog.GetPart(id).SupportsColour(colour))
        throw new InvalidOperationException($"Unsupported spectacle component {id}/{colour} in {s.Id}.");
        Part(s,id,colour,x,y,z,turn);
    }
    /// <summary>
    /// Styles 7 and 10 cut off the front-right corner along the diagonal x+z =
    /// HalfWidth+HalfDepth-4. With 8 and 6, the point (7.5, 5.5) sums to 13 ≥ 10 and lies outside.
    /// For all other styles, every point is inside.
    /// </summary>
    private static bool SetInside(BrickSpectacleBuilding p,double x,double z)
        =>p.Style!=7&&p.Style!=10||x+z<p.HalfWidth+p.HalfDepth-4;
    /// <summary>
    /// The opening is three units wide from StairX and covers the six units behind StairFront, with
    /// both z ends exclusive.
    /// </summary>
    private static bool SetStairOpening(BrickSpectacleBuilding p,double x,double z)
        => x>=p.StairX && x<p.StairX+3 && z>p.StairFront-6 && z<p.StairFront;
    private void SetFloor(WorldAttractionSite s,BrickSpectacleBuilding p,double top,bool stairHole,bool atrium=false)
    {
        // Fills only the cells inside the wall ring, from -HalfWidth+1 to HalfWidth-2, testing
        // each cell at its centre.
        for(int x=-(int)p.HalfWidth+1;x<p.HalfWidth-1;x++)for(int z=-(int)p.HalfDepth+1;z<p.HalfDepth-1;z++)
        {
            // Upper floors leave the stair hole open, and the museum atrium also leaves a 5x5 gap
            // at x -2..2, z -4..0.
            if(!SetInside(p,x+.5,z+.5)||(stairHole&&SetStairOpening(p,x+.5,z+.5))||
                (atrium&&x>=-2&&x<3&&z>=-4&&z<1))continue;
            // The ground storey (top below 1.3) of styles 1, 3 and 4 gets a checkerboard of tiles
            // in colours 1 and 26, chosen by x+z parity; every other floor gets plates.
            if(top<1.3&&(p.Style==1||p.Style==3||p.Style==4))
                SetPart(s,"3068b",(x+z&1)==0?1:26,x,top-.2,z);
            else SetPart(s,"3022",p.Style==3||p.Style==10?194:5,x,top-.2,z);
        }
    }
    private void SetWalls(WorldAttractionSite s,BrickSpectacleBuilding p,double bottom,bool ground)
    {
        int hw=(int)p.HalfWidth,hd=(int)p.HalfDepth;
        // Five courses of 0.6 make a wall 3.0 high, which the trim plate at bottom+3 caps.
        for(int r=0;r<5;r++)
        {
            double y=bottom+r*.6;
            for(int x=-hw;x<hw;x++)
            {
                // The front door gap is x -1..0 in the bottom four courses. Windows fill courses
                // 1-3 except where |x|<2 or (x+hw) is a multiple of 3, so with hw=8 the columns
                // x=-8, -5, -2, 4 and 7 stay solid as piers.
                bool door=ground&&x>=-1&&x<1&&r<4,window=r>=1&&r<=3&&Math.Abs(x)>=2&&(x+hw)%3!=0;
                // Styles 2, 6 and 9 paint the part with x>1 of both the front and back walls in a
                // second colour.
                int wallColour=(p.Style==2||p.Style==6||p.Style==9)&&x>1?
                    p.Style==9?Apple:5:p.Colour;
                if(!door&&!window&&SetInside(p,x+.5,hd-.5))SetPart(s,"3003",wallColour,x,y,hd-1);
                // The back wall at z=-hd leaves window gaps in courses 1-3 wherever (x+hw)%4 is 1.
                if(!(r>=1&&r<=3&&(x+hw)%4==1))SetPart(s,"3003",wallColour,x,y,-hd);
            }
            for(int z=-hd+1;z<hd-1;z++)
            {
                bool window=r>=1&&r<=3&&(z+hd)%4==1;
                if(!window)SetPart(s,"3003",p.Colour,-hw,y,z);
                // Space bases leave a three-unit gap, z -8..-6, in the ground-floor right wall.
                bool stairwell=p.IsSpaceBase&&ground&&r<4&&z>=-8&&z<-5;
                if(!window&&!stairwell&&SetInside(p,hw-.5,z+.5))SetPart(s,"3003",p.Colour,hw-1,y,z);
            }
            // The diagonal wall along the cut corner is four bricks, each stepping one unit in x
            // and z; in courses 1-3 only its two end bricks are laid.
            if(p.Style==7||p.Style==10)for(int i=0;i<4;i++)
            {
                if(r!=0&&r!=4&&i!=0&&i!=3)continue;
                SetPart(s,"3003",p.Colour,hw-4+i,y,hd-1-i);
            }
        }
        // Front trim: a plate at bottom+3 on every inside column, and a sill at bottom+.6 under
        // each window column.
        for(int x=-hw;x<hw;x++)if(SetInside(p,x+.5,hd-.5))
        {
            SetPart(s,"3022",1,x,bottom+3,hd-1);
            if(Math.Abs(x)>=2&&(x+hw)%3!=0)SetPart(s,"3022",1,x,bottom+.6,hd-1);
        }
        if(ground)
        {
            // The door frame is two four-high columns at x -1.5 and x 1, with an arch piece across
            // them at bottom+2.4.
            foreach(double d in new[]{-1.5,1})for(int k=0;k<4;k++)SetPart(s,"3005",1,d,bottom+k*.6,hd-.5);
            SetPart(s,"3659",1,-1,bottom+2.4,hd-.5);
        }
    }
    private void SetTread(WorldAttractionSite s,double x,double z,double top)
    {
        SetPart(s,"3023",1,x,top-.2,z);
        SetPart(s,"3024",1,x+1,top-.2,z);
    }
    private void SetStairs(WorldAttractionSite s,BrickSpectacleBuilding p,double bottom)
    {
        // The first flight climbs eight 0.2 steps, each 0.5 further toward -z, and reaches
        // landing=bottom+1.6 at hallZ=StairFront-4. The landing spans both columns, and the second
        // flight at x+1.5 turns back toward +z and rises another 1.6, ending at bottom+3.2, the
        // next storey.
        double x=p.StairX,frontZ=p.StairFront,hallZ=frontZ-4,landing=bottom+1.6;
        for(int i=0;i<8;i++)SetTread(s,x,frontZ-(i+1)*.5,bottom+(i+1)*.2);
        for(int side=0;side<2;side++)for(int step=0;step<3;step++)
            SetTread(s,x+side*1.5,hallZ-1.5+step*.5,landing);
        for(int i=0;i<8;i++)SetTread(s,x+1.5,hallZ+i*.5,landing+(i+1)*.2);
        // Each side rail plate sits 0.2 below the height of the matching first-flight tread.
        foreach(double railX in new[]{x-.5,x+3})for(int i=0;i<8;i++)
            SetPart(s,"3024",1,railX,bottom+(i+1)*.2-.2,frontZ-(i+1)*.5);
    }
    private void SetApproach(WorldAttractionSite s,BrickSpectacleBuilding p)
    {
        // Lays a path three units wide (x -1.5, -.5 and .5) from the front wall out to z 15.
        for(double x=-1.5;x<1.5;x++)for(int z=(int)p.HalfDepth-1;z<16;z++)
            SetPart(s,"3068b",194,x,1,z);
        // A bark planter topped with foliage and a round flanks each side of the building's front.
        foreach(int side in new[]{-1,1})
        {
            double x=side*(p.HalfWidth-1.5),z=p.HalfDepth+1;
            SetPart(s,"3003",Bark,x,1,z);
            SetPart(s,"2423",28,x-.25,1.6,z-.5);
            SetPart(s,"6141",Apple,x,1.8,z);
        }
    }
    private void SpectacleBuilding(WorldAttractionSite s,BrickSpectacleBuilding p)
    {
        for(int f=0;f<3;f++)
        {
            // Storeys sit 3.2 apart, at 1.2, 4.4 and 7.6. Only the upper two cut a stair hole,
            // matching the stairs laid from the two floors below.
            double y=1.2+f*3.2;
            SetFloor(s,p,y,f>0,p.Style==8&&f>0);
            // The museum's top storey has no outer walls, and SetMuseumCurator builds a smaller
            // room there instead of the 10.8 roof floor.
            if(p.Style!=8||f!=2)SetWalls(s,p,y,f==0);
            SetInterior(s,p,y,f);
            if(f<2)SetStairs(s,p,y);
        }
        if(p.Style==8)SetMuseumCurator(s);else SetFloor(s,p,10.8,false);
        SetApproach(s,p);
        SetFacade(s,p);
        SetRoof(s,p);
        SetWindowFrames(s,p);
        SetGarden(s,p);
        // Rails are added at the two stair bottoms used above, 1.2 and 4.4.
        SetStairRails(s,p,1.2);
        SetStairRails(s,p,4.4);
        // Style 9 and any other style not listed get PETS.
        SetSign(s,p,p.Style switch{0=>"TOWN",1=>"PARIS",2=>"CLUES",3=>"BANK",4=>"DINER",5=>"GARAGE",6=>"BOOKS",7=>"HOTEL",8=>"MUSEUM",_=>"PETS"});
    }
    private void SetTable(WorldAttractionSite s,double x,double y,double z,int colour=Bark)
    {
        // Places four legs at the corners of a 1.5 square, with the top 0.6 above y.
        foreach(double lx in new[]{0,1.5})foreach(double lz in new[]{0,1.5})
            SetPart(s,"3062b",Bark,x+lx,y,z+lz);
        SetPart(s,"3031",colour,x,y+.6,z);
    }
    private void SetWindowFrame(WorldAttractionSite s,double x,double y,double z,bool side,bool wide)
    {
        // When side is set, the frame is turned a quarter so its piers run along z; the centre
        // mullion of a wide frame is offset along x only.
        double width=wide?2:1;
        for(int r=0;r<3;r++)foreach(double pier in new[]{-.25,width-.25})
            SetPart(s,"3005",1,x+(side?0:pier),y+.8+r*.6,z+(side?pier:0));
        SetPart(s,wide?"3010":"3004",1,x,y+2.4,z,side?1:0);
        SetPart(s,wide?"3010":"3004",1,x,y+.6,z,side?1:0);
        if(wide)for(int r=0;r<3;r++)SetPart(s,"3005",1,x+.75,y+.8+r*.6,z);
    }
    private void SetWindowFrames(WorldAttractionSite s,BrickSpectacleBuilding p)
    {
        int hw=(int)p.HalfWidth,hd=(int)p.HalfDepth;
        // Museums and space bases get frames on two storeys; all others get three.
        int upper=p.Style==8||p.IsSpaceBase?2:3;
        for(int floor=0;floor<upper;floor++)
        {
            double y=1.2+floor*3.2;
            for(int x=-hw+1;x<hw-1;x+=3)
            {
                // Front frames are placed every three columns, skipping x -3..1 so that no frame
                // overlaps the door.
                if(x+2>-2&&x<2)continue;
                if(SetInside(p,x+2,hd))SetWindowFrame(s,x,y,hd,false,true);
            }
            for(int x=-hw+1;x<hw-1;x+=4)SetWindowFrame(s,x,y,-hd-.5,false,false);
            for(int z=-hd+1;z<hd-1;z+=4)
            {
                SetWindowFrame(s,-hw-.5,y,z,true,false);
                // The right side skips the space-base stairwell (z -8..-5) on the ground floor,
                // and any point beyond the cut corner.
                if((!p.IsSpaceBase||floor!=0||z<-8||z>-5)&&SetInside(p,hw,z+1))
                    SetWindowFrame(s,hw,y,z,true,false);
            }
            // Two stacked plates, at y+2.8 and y+3, cap each storey around the perimeter.
            foreach(double cap in new[]{y+2.8,y+3})
            {
                for(int x=-hw;x<hw;x++)if(SetInside(p,x+.5,hd))SetPart(s,"3022",1,x,cap,hd-.5);
                for(int z=-hd;z<hd;z++){SetPart(s,"3022",1,-hw-.5,cap,z);if(SetInside(p,hw,z+.5))SetPart(s,"3022",1,hw-.5,cap,z);}
            }
        }
    }
    private void SetGarden(WorldAttractionSite s,BrickSpectacleBuilding p)
    {
        int hw=(int)p.HalfWidth,hd=(int)p.HalfDepth;
        // Grass runs from three units in front of the building to z 14, leaving x -2..2 clear for
        // the path.
        for(int x=-hw+1;x<hw-1;x++)for(int z=hd+3;z<15;z++)if(x<-2||x>=3)SetPart(s,"3022",28,x,1,z);
        foreach(int i in new[]{-hw+1,hw-2}) for(int z=hd+3;z<15;z++) SetPart(s,"3023",1,i,1.2,z);
        // Builds a tree at the front-left: seven trunk rounds, four leaf pieces turned a quarter
        // each, then a top piece at 5.2.
        double tx=-hw+2,tz=13;
        for(int i=0;i<7;i++)SetPart(s,"3062b",Bark,tx,1.2+i*.6,tz);
        for(int r=0;r<4;r++){SetPart(s,"2417",28,tx-1,4.2,tz-1,r);SetPart(s,"2423",28,tx-.5,4.8,tz-.5,r);}
        SetPart(s,"4032a",28,tx,5.2,tz,0);
        // Lays a three-long row of brick, plate and backing brick at x 3..5, z 14, plus three
        // rounds stepping along z near the right edge.
        for(int i=0;i<3;i++){SetPart(s,"3003",1,3+i,1.2,14);SetPart(s,"3022",Bark,3+i,1.8,14);SetPart(s,"3004",1,3+i,1.8,14.5);SetPart(s,"6141",Apple,hw-2.5,1.4,hd+3+i);}
    }
    private void SetStairRails(WorldAttractionSite s,BrickSpectacleBuilding p,double bottom)
    {
        // Balusters follow the first flight's tread heights, each with a plate 0.6 above it; the
        // landing gets a three-post rail at hallZ-2.
        double x=p.StairX,frontZ=p.StairFront,hallZ=frontZ-4;
        for(int i=0;i<8;i++)
        {
            double top=bottom+(i+1)*.2,z=frontZ-(i+1)*.5;
            SetPart(s,"3062b",Bark,x-.5,top,z);
            SetPart(s,"3024",1,x-.5,top+.6,z);
        }
        for(int i=0;i<3;i++){SetPart(s,"3062b",Bark,x+i,bottom+1.6,hallZ-2);SetPart(s,"3010",1,x+i,bottom+2.2,hallZ-2);}
    }
    private void SetMuseumCurator(WorldAttractionSite s)
    {
        // The room spans x 4..9, z -6..-1 on the 7.6 storey and is five courses high. Its front
        // wall at z -1 leaves a doorway at x 6..7 in the lower four courses, and the roof plates
        // sit at 10.6, the top of the walls.
        for(int i=0;i<5;i++)for(int x=4;x<10;x++)
        {
            SetPart(s,"3003",5,x,7.6+i*.6,-6);
            if(x<6||x>=8||i>=4)SetPart(s,"3003",5,x,7.6+i*.6,-1);
        }
        for(int i=0;i<5;i++)for(int z=-5;z<-1;z++)
        {
            SetPart(s,"3003",5,4,7.6+i*.6,z);
            SetPart(s,"3003",5,9,7.6+i*.6,z);
        }
        for(int x=4;x<10;x++)for(int z=-6;z<0;z++)SetPart(s,"3022",1,x,10.6,z);
        SetTable(s,4.5,7.6,-5);
        // The museum columns stand 10 rounds tall at 0.6 each, starting on the ground
        // floor.
        foreach(int column in new[]{-10,-6,-3,2,5,9})for(int i=0;i<10;i++)
            SetPart(s,"3062b",1,column,1.2+i*.6,8);
    }
    private void SetShelf(WorldAttractionSite s,double x,double y,double z)
    {
        // Builds three tiers 0.6 apart, each a plate with three 1x1 bricks in alternating colours
        // set half a unit apart.
        for(int r=0;r<3;r++)
        {
            SetPart(s,"3020",1,x,y+r*.6,z);
            for(int i=0;i<3;i++)SetPart(s,"3005",i%2==0?Apple:24,x+i*.5,y+.2+r*.6,z);
        }
    }
    private void SetDiningChair(WorldAttractionSite s,double x,double y,double z)
    {
        SetPart(s,"3003",Apple,x,y,z);
        // The backrest sits 0.6 up and 0.5 further along z than the seat.
        SetPart(s,"3004",Apple,x,y+.6,z+.5);
    }
    private void SetRestaurantInterior(WorldAttractionSite s,BrickSpectacleBuilding p,double y,int floor)
    {
        // Positions are measured from the back wall (two units in) and the right wall (three units
        // in).
        double back=-p.HalfDepth+2,side=p.HalfWidth-3;
        SetTable(s,-2.5,y,back+1,1);
        SetTable(s,1,y,0,1);
        SetDiningChair(s,-2.5,y,back+3.5);
        SetDiningChair(s,1,y,2.5);
        SetPart(s,"6141",Apple,-1.75,y+.8,back+1.75);
        SetPart(s,"6141",Apple,1.75,y+.8,.75);
        // The ground floor gets a four-long counter at the back right, with an arch and a brick
        // above it and a shelf at x 0. Floor 1 gets only a shelf, and any other floor gets a brick
        // with a row of four alternating tiles.
        if(floor==0)
        {
            for(int i=0;i<4;i++)
            {
                SetPart(s,"3003",1,side,y,back+i);
                SetPart(s,"3068b",26,side,y+.6,back+i);
                SetPart(s,"35381",26,side+.25,y+.8,back+i+.25);
            }
            SetPart(s,"3659",1,side-1,y+1.2,back);
            SetPart(s,"3001",1,side-1,y+2.4,back);
            SetShelf(s,0,y,back);
            return;
        }
        if(floor==1){SetShelf(s,side-1,y,back);return;}
        SetPart(s,"3003",26,side-1,y,back);
        for(int i=0;i<4;i++)SetPart(s,"3070b",i%2==0?1:26,side-1+i*.5,y+.6,back);
    }
}
