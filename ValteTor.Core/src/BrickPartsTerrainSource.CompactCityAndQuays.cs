/*
 * Places bricks for a theme-park ride area and for a compact city made of streets, towers, a
 * western street, a canyon, a polar station, train rails and harbour steps. It also works out
 * per-column terrain height and colour overrides for the real-town region. BuildCompactCity
 * creates one street site and passes it to the Compact* helpers in turn. Each tower, western
 * block, canyon pillar and the polar station gets its own site instead. CompactFree keeps lamps
 * and trees off lots, buildings, roads and the canyon. ConnectionsLandscape, ConnectionsGround and
 * ConnectionsColour return null for columns they leave alone, and QuayAt feeds the ground, colour
 * and tree-clearance checks.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    void ExpandedPartsPark(WorldAttractionSite s)
    {
        Floor(s,-7,12,7,18,194,1.2);
        foreach(int cx in new[] {-7,6})foreach(int cz in new[] {12,17})Pillar(s,cx,cz,6,Apple,1.2);
        for(int cx=-8;cx<8;cx+=2)for(int cz=11;cz<19;cz++)Part(s,"3020",Apple,cx,4.8,cz);
        RichFence(s,-8,13,-8,19,Apple);
        RichFence(s,8,13,8,19,Apple);
        foreach(var corner in new[] {(-5,-2,17,25),(3,6,17,25)})Floor(s,corner.Item1,corner.Item3,corner.Item2,corner.Item4,194,1.2);
        foreach(int wallX in new[] {-4,4})for(int bz=18;bz<25;bz+=2)Part(s,"3070b",24,wallX+.25,1.2,bz+.25);
        var cells=new HashSet<(int,int,int)>();
        // Walks the ride track in steps of 0.2 and lays a rail on each side, 0.8 out along the
        // horizontal normal (f.Z, -f.X). Positions snap to a half-unit grid in x and z and to 0.2
        // in height. The cells set stops overlapping samples from placing the same part twice.
        for(double t=0;t<PartsThemeParkRideTrack.Length;t+=.2)
        {
            PartsThemeParkRideTrack.Sample(t,out var p,out var f);
            double h=Math.Sqrt(f.X*f.X+f.Z*f.Z);
            double nx=f.Z/h,nz=-f.X/h;
            foreach(int side in new[] {-1,1})
            {
                // Example: p.X=3.0, nx=1, side=1 gives floor((3+.5+.8)*2)=8, so the part sits at x
                // 4.0.
                int cx=(int)Math.Floor((p.X+.5+nx*side*.8)*2), cz=(int)Math.Floor((p.Z+.5+nz*side*.8)*2);
                // Example: p.Y=2.0 gives round(2.8*5)=14, so the part sits at height 2.8.
                int cy=(int)Math.Round((p.Y+.8)*5);
                if(cells.Add((cx,cy,cz)))Part(s,"3070b",24,cx*.5,cy*.2,cz*.5);
            }
        }
        var posted=new HashSet<(int,int)>();
        // Puts a support every 3 track units at the rounded column; posted skips columns already
        // supported.
        for(double t=0;t<PartsThemeParkRideTrack.Length;t+=3)
        {
            PartsThemeParkRideTrack.Sample(t,out var p,out _);
            int cx=(int)Math.Round(p.X),cz=(int)Math.Round(p.Z);
            if(posted.Add((cx,cz)))
            {
                // Stacks 0.6-high bricks from 1.0 while each brick's top stays at or below
                // p.Y+0.8. Example: p.Y=2.2 gives a limit of 3.0, so bricks at 1.0, 1.6 and 2.2
                // (tops 1.6, 2.2, 2.8); the next top, 3.4, would exceed it.
                for(int k=0;1.0+k*.6+.6<=p.Y+.8;k++)Part(s,"3003",194,cx,1.0+k*.6,cz);
                if(p.Y>3)Part(s,"3020",1,cx-.5,p.Y+.4,cz-.5);
            }
        }
        RichKiosk(s,-23,19,21,false);
        RichKiosk(s,18,19,24,false);
        foreach(int cx in new[] {-5,5})Pillar(s,cx,25,7,Apple,1.0);
        for(int x=-5;x<=5;x+=2)Part(s,"3020",24,x,5.2,25);
    }
    void BuildCompactCity()
    {
        // Parts added to this site are placed relative to Centre at height 40.
        var s=new WorldAttractionSite("compact-streets","Doorlopende stadsstraten",default,Centre,40,Centre);
        for(int x=-5;x<=5;x++)for(int z=-23;z<=-16;z++)
        {
            // The rim of the 11 by 8 block (x = ±5, z = -23 or -16) gets colour-1 bricks, and the
            // inside gets colour-23 tiles.
            bool front=Math.Abs(x)==5||z==-23||z==-16;
            IconPart(s,front?"3003":"3068b",front?1:23,x,1,z);
        }
        // A column of six 3062b parts from 1.2 to 4.2, capped by the 4032a at 4.8.
        for(int i=0;i<6;i++)IconPart(s,"3062b",1,0,1.2+i*.6,-20);
        IconPart(s,"4032a",194,-.25,4.8,-20.25);
        foreach(int x in new[] {-17,15})foreach(int z in new[] {-20,20})
        {
            CityBench(s,x-1,z); QualitySquareLantern(s,x+1,z+6);
        }
        foreach(int x in new[] {-12,12})foreach(int z in new[] {-9,9}) CompactCityLamp(s,x,z);
        var trees=new HashSet<(int,int)>();
        var exits=new HashSet<(int,int)>();
        foreach(var road in BrickCompactCityPlan.Roads)
        {
            // Candidate lamp spots start 14 in from the road start and repeat every 28 while still
            // more than 10 short of the end, on both sides. Example: Start 0, End 100 gives a =
            // 14, 42, 70; 98 fails because it is not below 90.
            for(int a=road.Start+14;a<road.End-10;a+=28)foreach(int sign in new[] {-1,1})
            {
                // A road along x has its spots offset 9 in z from the axis, and a road along z has
                // them offset 9 in x.
                int x=road.AlongX?a:road.Axis+sign*9,z=road.AlongX?road.Axis+sign*9:a;
                // The trees set records lamp positions, so a spot shared by two roads gets one
                // lamp.
                if(CompactFree(x,z,2)&&trees.Add((x,z)))
                {
                    CompactCityLamp(s,x,z);
                    // The tree goes 5 further along the road and 3 further outward, needs a wider
                    // margin of 3, and is deduplicated through exits.
                    int tx=x+(road.AlongX?5:sign*3),tz=z+(road.AlongX?sign*3:5);
                    if(CompactFree(tx,tz,3)&&exits.Add((tx,tz)))RichCityTree(s,tx,tz,(x+z)%3==0);
                }
            }
        }
        foreach(var b in BrickCompactCityPlan.Towers)
        {
            // Each tower has its own site offset from Centre and rotated by its quarter turns.
            var qs=new WorldAttractionSite(b.Id,b.Name,default,Centre+b.X,40,Centre+b.Z,b.QuarterTurns);
            QualityBuilding(qs,b);
            // Levels 0 and 1 get no balconies. Each level is 3.2 high above a base of 1.2, so
            // level 2 sits at 7.6, and parts go at x -3 and 2 on the Depth/2 face.
            for(int level=2;level<b.Storeys;level++)
            {
                double top=1.2+level*3.2;
                foreach(int at in new[] {-3,2})
                {
                    IconPart(qs,"3020",1,at,top-.2,b.Depth/2);
                    IconPart(qs,"60581",40,at,top,b.Depth/2+.5);
                    IconPart(qs,"2423",28,at,top+.2,b.Depth/2+1);
                }
                if(b.Style==4||b.Style==9)IconBed(qs,0,top,-b.Depth/2+3);
            }
            IconTree(qs,b.Width/2+2,-b.Depth/2,1.2,7);
        }
        CompactWestern(s);
        CompactCanyon(s);
        CompactPolar(s);
        CompactTrainRails(s);
        CompactHarbourSteps(s);
        // Street detail is added only when the parts layout version is 9 or higher.
        if(_world.PartsLayoutVersion>=9)BuildCompactStreetDetail(s);
        // Sixteen candidate edge trees with margin 4. Of the x values, only 185 and 255 are odd,
        // and only those get false as the last argument.
        foreach(int x in new[] {-190,-160,-90,-20,50,120,185,255})foreach(int z in new[] {-210,210})
            if(CompactFree(x,z,4))RichCityTree(s,x,z,(x&1)==0);
    }
    /// <summary>
    /// Returns false when (x,z) lies inside any plan bound widened by margin, with both ends
    /// inclusive. Example: a lot with MinX 10 and margin 2 blocks x 8. Roads always use their own
    /// margin of 1, and the canyon uses none.
    /// </summary>
    static bool CompactFree(int x,int z,int margin)
    {
        foreach(var l in BrickCompactCityPlan.ActivityLots)
        {
            var b=BrickCityPlan.LotBounds(l);
            if(x>=b.MinX-margin&&x<=b.MaxX+margin&&z>=b.MinZ-margin&&z<=b.MaxZ+margin)return false;
        }
        foreach(var b in BrickCompactCityPlan.QualityBuildings)
        {
            var r=b.RelativeBounds;
            if(x>=r.MinX-margin&&x<=r.MaxX+margin&&z>=r.MinZ-margin&&z<=r.MaxZ+margin)return false;
        }
        foreach(var b in BrickCompactCityPlan.Towers)
        {
            var r=b.RelativeBounds;
            if(x>=r.MinX-margin&&x<=r.MaxX+margin&&z>=r.MinZ-margin&&z<=r.MaxZ+margin)return false;
        }
        foreach(var b in BrickCompactCityPlan.SpectacleBuildings)
        {
            var r=b.RelativeBounds;
            if(x>=r.MinX-margin&&x<=r.MaxX+margin&&z>=r.MinZ-margin&&z<=r.MaxZ+margin)return false;
        }
        foreach(var b in BrickCompactCityPlan.IconicSets)
        {
            var r=b.RelativeBounds;
            if(x>=r.MinX-margin&&x<=r.MaxX+margin&&z>=r.MinZ-margin&&z<=r.MaxZ+margin)return false;
        }
        foreach(var b in BrickCompactCityPlan.RecentSets)
        {
            var r=b.RelativeBounds;
            if(x>=r.MinX-margin&&x<=r.MaxX+margin&&z>=r.MinZ-margin&&z<=r.MaxZ+margin)return false;
        }
        foreach(var r in BrickCompactCityPlan.RoadArray)if(r.Contains(x,z,1))return false;
        return !BrickCompactCityPlan.CanyonBounds.Contains(x,z);
    }
    void CompactWestern(WorldAttractionSite town)
    {
        for(int g=0;g<3;g++)
        {
            // Blocks sit at x -289, -260 and -231, each with its own site at world z 8147 and
            // height 40.
            int sx=-289+g*29;
            var s=new WorldAttractionSite("compact-western-"+g,"Westernstraat",default,Centre+sx,40,8147);
            Floor(s,-10,-10,10,10,5,1);
            CityWalls(s,-10,-10,10,9,Bark,7,1,true);
            CityCornice(s,-10,-10,10,9,5.2,true);
            // Four stepped rows above the cornice, each one part shorter at both ends: row 0 spans
            // x -8 to 7 and row 3 spans x -5 to 4.
            for(int i=0;i<4;i++)for(int x=-8+i;x<8-i;x++)IconPart(s,"3003",5,x,5.4+i*.6,8);
            // Porch plates in front of the wall, z 9 to 13.
            for(int x=-10;x<10;x++)for(int z=9;z<14;z++)IconPart(s,"3022",Bark,x,.8,z);
            foreach(int x in new[] {-9,8})Pillar(s,x,12,6,Bark,1);
            for(int x=-10;x<10;x+=2)IconPart(s,"3020",1,x,4.6,11);
            // Only the middle block (g=1) gets the two posts.
            if(g==1)foreach(int x in new[] {-6,5})for(int i=0;i<7;i++)IconPart(s,"3062b",1,x,1+i*.6,9);
        }
        // Two lines of plates every 3 in z on the shared town site.
        for(int z=-28;z<105;z+=3)foreach(int x in new[] {-266,-258})IconPart(town,"3022",5,x,1,z);
        foreach(int x in new[] {-308,-235})foreach(int z in new[] {-12,28,76})CompactCactus(town,x,z);
    }
    /// <summary>
    /// A trunk six bricks high from 1 to 4.0. The left arm leaves at 2.2, reaches x-2 and rises to
    /// 2.8; the right arm leaves at 1.6, reaches x+2 and rises to 2.2.
    /// </summary>
    void CompactCactus(WorldAttractionSite s,int x,int z)
    {
        for(int i=0;i<6;i++)IconPart(s,"3003",28,x,1+i*.6,z);
        IconPart(s,"3003",28,x-1,2.2,z);IconPart(s,"3003",28,x-2,2.2,z);IconPart(s,"3003",28,x-2,2.8,z);
        IconPart(s,"3003",28,x+1,1.6,z);IconPart(s,"3003",28,x+2,1.6,z);IconPart(s,"3003",28,x+2,2.2,z);
    }
    void CompactCanyon(WorldAttractionSite town)
    {
        for(int z=104;z<=164;z++)
        {
            for(int x=-260;x<=-259;x++)
            {
                // Ground is sampled in world coordinates; subtracting 40 makes the height relative
                // to the town site's base.
                double top=BrickCompactCityPlan.GroundAt(Centre+x,Centre+z)+1;
                IconPart(town,"3022",Bark,x,top-40-.2,z);
            }
        }
        // A second two-wide strip along z 164–165, from x -293 to the end of the first strip.
        for(int x=-293;x<=-259;x++)for(int z=164;z<=165;z++)
        {
            double top=BrickCompactCityPlan.GroundAt(Centre+x,Centre+z)+1;
            IconPart(town,"3022",Bark,x,top-40-.2,z);
        }
        for(int x=-352;x<=-293;x++)
        {
            double top=BrickCompactCityPlan.GroundAt(Centre+x,Centre+164)+1;
            // The bridge deck never drops below absolute 39, even where the ground falls away.
            double standing=Math.Max(39,top);
            IconPart(town,"3022",Bark,x,standing-40-.2,164);
            IconPart(town,"3022",Bark,x,standing-40-.2,165);
            // Every sixth x, stacks bricks from the ground up to just below the deck, on both deck
            // rows; none are placed where the ground already reaches the deck.
            if(x%6==0)foreach(int side in new[] {164,165})for(double b=top;b<standing-.2;b+=.6)IconPart(town,"3003",Bark,x,b-40,side);
            // Every third x gets a post and cap on each outer edge, at z 163 and 166.
            if(x%3==0)
            {
                IconPart(town,"3005",1,x,standing-40,163);IconPart(town,"3010",1,x,standing-40+.6,163);
                IconPart(town,"3005",1,x,standing-40,166);IconPart(town,"3010",1,x,standing-40+.6,166);
            }
        }
        foreach(var p in new[] {(-377,140),(-365,203),(-270,190),(-275,126)})
        {
            int ground=BrickCompactCityPlan.GroundAt(Centre+p.Item1,Centre+p.Item2);
            // Each pillar site is anchored at its own ground height, so y counts up from the
            // terrain there.
            var qs=new WorldAttractionSite("canyon-pillar","Rotszuil",default,Centre+p.Item1,ground,Centre+p.Item2);
            for(int y=0;y<10;y++)for(int a=0;a<2;a++)for(int b=0;b<2;b++)
                IconPart(qs,"3003",y%3==0?Bark:5,a,1+y*.6,b);
            foreach(int x in new[] {0,1})IconPart(qs,"3037",Apple,x,7,0);
        }
    }
    void CompactPolar(WorldAttractionSite town)
    {
        // A standalone site at fixed world coordinates rather than offset from Centre.
        var qs=new WorldAttractionSite("compact-polar","Poolstation",default,7967,40,7957);
        var room=new BrickIconicRoom(-7,-7,14,14,1);
        IconRoomFloor(qs,room,1.2,false,1);IconRoomWalls(qs,room,1.2,1,true,false);
        // The roof is one unit larger than the 14 by 14 room on each side.
        IconRoof(qs,-8,-8,16,16,4.4,Apple);
        IconTable(qs,0,1.2,-3,1);
        foreach(int x in new[] {-12,12})for(int i=0;i<6;i++)IconPart(qs,"3062b",26,x,1+i*.6,2);
        foreach(int x in new[] {-12,12})for(int i=0;i<4;i++)IconPart(qs,"2417",28,x-1,4.6,1,i);
        // A line of 3031 parts on the town site, every 2 in z.
        for(int z=-220;z<=-175;z+=2)foreach(int x in new[] {-226,-224}) IconPart(town,"3031",1,x,.8,z);
    }
    void CompactTrainRails(WorldAttractionSite town)
    {
        // The rails ring the "bricktrain" plan entry's position.
        var p=BrickCityPlan.Find("bricktrain",8);
        var seen=new HashSet<(int,int)>();
        // 720 steps of π/360 cover one full circle in half-degree steps.
        for(int i=0;i<720;i++)
        {
            double a=i*Math.PI/360;
            foreach(double r in new[] {29.5,30.5})
            {
                // Two rails at radii 29.5 and 30.5, doubled onto a half-unit grid; seen drops
                // repeat cells.
                int x=(int)Math.Round((p.X+.5+Math.Cos(a)*r)*2),z=(int)Math.Round((p.Z+.5+Math.Sin(a)*r)*2);
                // Added directly in doubled world coordinates, not through a site.
                if(seen.Add((x,z)))Add(new(0,"3070b",26,Centre*2+x,206,Centre*2+z,0,0));
            }
            // Every twelfth step (6°, 60 in all), a sleeper plate at radius 30 rounded to whole
            // units.
            if(i%12==0)IconPart(town,"3022",Bark,p.X+Math.Round(Math.Cos(a)*30),1,p.Z+Math.Round(Math.Sin(a)*30));
        }
    }
    void CompactHarbourSteps(WorldAttractionSite town)
    {
        for(int z=0;z<=34;z++)for(int xOff=-2;xOff<=2;xOff++)
        {
            // Heights count in 0.2 steps: the top falls one step per row, and x spans -34 to -30.
            int x=-32+xOff,top=204-z;
            int sand=SurfaceBlock(Centre+x,8421+z);
            // Filling starts one 0.2 step above the surface block.
            int from=(sand+1)*5;
            // Fills with 0.6 bricks while a whole brick fits, then 0.2 plates, then tops with a
            // tile. Example: sand 38 gives from=195. At z=0 (top 204) bricks go at 195, 198 and
            // 201. At z=1 (top 203) bricks go at 195 and 198, then plates at 201 and 202.
            for(;from+3<=top;from+=3)IconPart(town,"3003",194,x,from*.2-40,229+z);
            for(;from<top;from++)IconPart(town,"3022",194,x,from*.2-40,229+z);
            IconPart(town,"3068b",194,x,top*.2-40,229+z);
        }
    }
    int? ConnectionsLandscape(int x,int z,int ground)
    {
        if(ground==40)return null;
        // Ramps from 0 to 1 as distance from published terrain goes from 4 to 52; at or below 4
        // the column is left alone.
        float oceanNow=Math.Clamp((BrickRealTownPlan.PublishedTerrainDistanceWorld(x,z)-4)/48,0,1);
        if(oceanNow<=0)return null;
        float bx=x-BrickRealTownPlan.OriginX,bz=z-BrickRealTownPlan.OriginZ;
        float distance=oceanNow,noiseHook=0;bool noiseLoaded=false;
        foreach(var r in GentleRegions)
        {
            // Per-axis distance outside the region rectangle, zero inside it.
            float dx=MathF.Max(MathF.Max(r.MinX-bx,0),bx-r.MaxX),dz=MathF.Max(MathF.Max(r.MinZ-bz,0),bz-r.MaxZ);
            if(dx>=240||dz>=240)continue;
            // The noise is computed once, and only when some region is within 240 on both axes.
            if(!noiseLoaded){noiseHook=(_noise.Fractal(x+3301,z-917,2,.006f)-.5f)*70;noiseLoaded=true;}
            distance=MathF.Min(distance,Math.Clamp((MathF.Sqrt(dx*dx+dz*dz)+noiseHook-4)/HillsideFade,0,1));
        }
        if(distance>=oceanNow)return null;
        foreach(var r in RaisedRegions)
        {
            float dx=MathF.Max(MathF.Max(r.MinX-bx,0),bx-r.MaxX),dz=MathF.Max(MathF.Max(r.MinZ-bz,0),bz-r.MaxZ);
            // Full weight within 52 of a raised region, fading to none at 112. Example: distance
            // 82 gives .5, which moves distance halfway back toward oceanNow.
            float near=1-Math.Clamp((MathF.Sqrt(dx*dx+dz*dz)-52)/60,0,1);
            if(near>0)distance+=(oceanNow-distance)*near;
        }
        if(distance>=oceanNow)return null;
        // Scales the drop below 40 by distance/oceanNow; e.g. ground 30, ratio .5 gives
        // 35.
        return (int)MathF.Round(40f+(ground-40)*distance/oceanNow);
    }

    /// <summary>
    /// The bank line's z is 190 minus the country-water distance at lx.
    /// </summary>
    static float QuayBank(float lx)=>190-BrickRealTownPlan.CountryWaterDistance(lx,190);
    /// <summary>
    /// Steps start at 180 at lx 330, rise 0.6 per unit to 186 at lx 340, then stay at 186.
    /// </summary>
    static float QuayStepsFrom(float lx)=>lx<340?180+(lx-330)*.6f:186;

    /// <summary>
    /// Inside x 330–522 and z 140–196, on the land side of the bank. Keep is 0 when steps and bank
    /// are 6 or less apart and 1 at 12 or more. Within 4 of the bank the first item runs 34 to 37
    /// (jetty); up to the steps it is 37; beyond them it rises to 40 at z 196. Example: lz=bank+2
    /// gives 34+round(1.5)=36.
    /// </summary>
    static (int ColourId,float Keep,bool Jetty)? QuayAt(float lx,float lz)
    {
        const float east=522,top=196,margin=4;
        if(lx<330||lx>=east||lz<140||lz>=top)return null;
        float bank=QuayBank(lx),steps=QuayStepsFrom(lx);
        if(lz<bank)return null;
        float keep=Math.Clamp((steps-bank-margin-2)/6,0,1);
        if(keep<=0)return null;
        if(lz<bank+margin)return (34+(int)MathF.Round((lz-bank)*.75f),keep,true);
        if(lz<steps)return (37,keep,false);
        return (37+(int)MathF.Round((lz-steps)/(top-steps)*3),keep,false);
    }

    static int? ConnectionsGround(int x,int z,int ground)
    {
        float lx=x-BrickRealTownPlan.OriginX+.5f,lz=z-BrickRealTownPlan.OriginZ+.5f;
        float target=ground;bool work=false;
        // Each nearby way pulls target fully to its height py within Half+1, fading out at Half+9.
        // Ways apply one after another, so later ones blend onto earlier results. NearWay avoids
        // the distance call for far ways.
        for(int i=0;i<BrickRealTownPlan.AllWays.Length;i++)
        {
            var w=BrickRealTownPlan.AllWays[i];
            if(!BrickRealTownPlan.NearWay(i,lx,lz,w.Half+9))continue;
            var d=BrickRealTownPlan.WayDistance(w,lx,lz,out var py);
            if(d>=w.Half+9)continue;
            target+=(py-target)*(1-Smooth(w.Half+1,w.Half+9,d));work=true;
        }
        // Within the harbour band, only heights above 40 are lowered to 40.
        if(lx>=330&&lx<805&&lz>=50&&lz<BrickRealTownPlan.HarbourRoadZ(lx)&&target>40f)
            {target=40f;work=true;}
        if(lx>=798&&lx<822&&lz>=-70&&lz<52)
        {
            // Keep is 1 from z -40 and eases in from -70.
            float keep=lz>=-40?1:Smooth(-70,-40,lz);
            target+=(40f-target)*keep;work=true;
        }
        var quay=QuayAt(lx,lz);
        if(quay!=null){target+=(quay.Value.ColourId-target)*quay.Value.Keep;work=true;}
        if(lx>=508&&lx<542&&lz>=QuayTop&&lz<230)
        {
            float keep=Smooth(QuayTop,206,lz)*(1-Smooth(536,542,lx));
            if(keep>0){target+=(40f-target)*keep;work=true;}
        }
        // Forces 37 here, whatever earlier blending gave.
        if(lx>=261&&lx<275&&lz>=736&&lz<746){target=37;work=true;}

        if(lx>=-110&&lx<-96&&lz>=104&&lz<192)
        {
            int g=BrickRealTownPlan.GroundAt(-95.5f,lz);
            // Ramps from 40 at lx -110 to the ground at lx -96 sampled just east, and
            // eases in over the first 8 units of z from 104.
            if(g<40){target=40f+(g-40)*(lx+110)/14*Math.Clamp((lz-104)/8,0,1);work=true;}
        }
        // work records whether any rule applied, so untouched columns return null.
        if(!work)return null;
        return (int)MathF.Round(target);
    }

    /// <summary>
    /// Below 34 is left alone. Checks run in priority order and return the first colour found:
    /// ways, connection paving, join paving, business lawn, quay, beach strip, sandy regions.
    /// </summary>
    static int? ConnectionsColour(int wx,int wz,int ground)
    {
        if(ground<34)return null;
        float lx=wx-BrickRealTownPlan.OriginX+1,lz=wz-BrickRealTownPlan.OriginZ+1;
        for(int i=0;i<BrickRealTownPlan.AllWays.Length;i++)
            if(BrickRealTownPlan.NearWay(i,lx,lz,BrickRealTownPlan.AllWays[i].Half)&&
                BrickRealTownPlan.WayDistance(BrickRealTownPlan.AllWays[i],lx,lz,out _)<BrickRealTownPlan.AllWays[i].Half)return BrickRealTownPlan.AllWays[i].Colour;
        foreach(var (x0,z0,x1,z1,colour) in BrickRealTownPlan.ConnectionPaving)
            if(lx>=x0&&lx<x1&&lz>=z0&&lz<z1)return colour;
        // The bounds check skips scanning join paving rectangles outside it.
        if(BrickRealTownPlan.JoinPavingBounds.Contains((int)MathF.Floor(lx),(int)MathF.Floor(lz)))
            foreach(var (x0,z0,x1,z1,colour) in BrickRealTownPlan.JoinPaving)
                if(lx>=x0&&lx<x1&&lz>=z0&&lz<z1)return colour;
        if(BrickRealTownPlan.BusinessLawn.Contains((int)MathF.Floor(lx),(int)MathF.Floor(lz)))
        {
            foreach(var (x0,z0,x1,z1) in BrickRealTownPlan.BusinessFootprints)
                if(lx>=x0-2&&lx<x1+2&&lz>=z0-2&&lz<z1+2)return null;
            return 28;
        }
        var quay=QuayAt(lx,lz);
        // Only quay cells that are more than half kept get colour: jetty 5, otherwise 194.
        if(quay!=null&&quay.Value.Keep>.5f)return quay.Value.Jetty?5:194;
        if(lx>=-110&&lx<-96&&lz>=104&&lz<192&&ground<40)
        {
            int bx=BrickRealTownPlan.OriginX-96,bz=(int)MathF.Floor(BrickRealTownPlan.OriginZ+lz);
            if(BrickRealTownPlan.BeachAtWorld(bx,bz))return 5;
            return BrickRealTownPlan.PavedAtWorld(bx,bz)?194:null;
        }
        foreach(var r in SandyRegions)
        {
            float dx=MathF.Max(MathF.Max(r.MinX-lx,0),lx-r.MaxX),dz=MathF.Max(MathF.Max(r.MinZ-lz,0),lz-r.MaxZ);
            // Skips cells inside the region or more than 12 out on either axis.
            if(dx+dz<=0||dx>12||dz>12)continue;
            // The hash mixes world coordinates to add 0 to 3 to reach, so the edge reach runs from
            // 3 to 11.
            uint hash=(uint)(wx*73856093^wz*19349663);
            hash^=hash>>13;
            hash*=1274126177u;
            hash^=hash>>16;
            float reach=3+5*MathF.Abs(MathF.Sin(lx*.13f+lz*.07f))+(hash&3u);
            // Sand only on ground within 2 of 40.
            if(MathF.Sqrt(dx*dx+dz*dz)<reach&&MathF.Abs(ground-40)<=2)return 5;
        }
        return null;
    }

    public static bool ConnectionsClearOfTrees(int x,int z)
    {
        float lx=x-BrickRealTownPlan.OriginX+.5f,lz=z-BrickRealTownPlan.OriginZ+.5f;
        for(int i=0;i<BrickRealTownPlan.AllWays.Length;i++)
            if(BrickRealTownPlan.NearWay(i,lx,lz,BrickRealTownPlan.AllWays[i].Half+3)&&
                BrickRealTownPlan.WayDistance(BrickRealTownPlan.AllWays[i],lx,lz,out _)<BrickRealTownPlan.AllWays[i].Half+3)return true;
        // lz is raised to the bank so cells seaward of it still count as quay.
        if(lx>=328&&lx<522&&lz>=140&&lz<198&&QuayAt(lx,Math.Max(lz,QuayBank(lx)))!=null)return true;
        if(BrickRealTownPlan.PetrolStation.Contains((int)MathF.Floor(lx),(int)MathF.Floor(lz)))return true;
        // This strip is 2 units wider than the ramp strip on every side.
        return lx>=-112&&lx<-96&&lz>=102&&lz<194;
    }
    /// <summary>
    /// Chunks keyed in either map, each listed once, evaluated on every enumeration.
    /// </summary>
    public IEnumerable<(int X,int Z)> AuthoredChunks=>_sites.Keys.Concat(_toyStoryLandscape.Keys).Distinct();
}
