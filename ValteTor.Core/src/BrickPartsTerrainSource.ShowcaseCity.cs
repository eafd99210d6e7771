/*
 * Builds brick-part layouts for several attraction sites and for a showcase city, placing each
 * part against a WorldAttractionSite through Part or IconPart. BuildShowcaseCity checks the
 * world's PartsLayoutVersion and does different work by range: below 5 it builds nothing, from 5
 * to 7 it adds paving and street furniture, and from 8 up it builds only the shop lots.
 * ShowcasePaving first reads and rewrites placements already stored in _sites, then fills the
 * studs that are still free. Small helpers such as Floor, Strip and Pillar make up the slabs and
 * walls that Room, Controls and SiteGate reuse.
 */
namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Each character of the 11 by 9 grid becomes a 2 by 2 stud cell centred on the site:
    /// bx=(x-5)*2 runs from -10 to 10 and bz=(z-4)*2 from -8 to 8. Every cell gets floor tiles, and
    /// a '#' cell adds two brick courses topped by 2423 parts in colour 28.
    /// </summary>
    private void SetHedgeMaze(WorldAttractionSite s)
    { string[] m={"###########","#   #     #","# # # ### #","# #   #   #","# ##### ###","#       # #","##### ### #","#         #","##### #####"}; for(int z=0;z<m.Length;z++)for(int x=0;x<m[z].Length;x++){int bx=(x-5)*2,bz=(z-4)*2;for(int a=0;a<2;a++)for(int b=0;b<2;b++)Part(s,"3068b",194,bx+a,.8,bz+b);if(m[z][x]=='#'){foreach(int a in new[]{0,1})foreach(int b in new[]{0,1}){Part(s,"3003",28,bx+a,1,bz+b);Part(s,"3003",28,bx+a,1.6,bz+b);Part(s,"2423",28,bx+a,2.2,bz+b);}}}
      // Grid cell x=1, z=4 is open and maps to (-8, 0), so this brick and its 4032a stand on bare
      // floor.
      Part(s,"3003",24,-8,1,0);Part(s,"4032a",1,-8.25,1.6,-.25);}
    /// <summary>
    /// Each ridge tuple is (centre X, base Z, half-length, layers), and each layer is built
    /// narrower. rd=Math.Max(3,Item3-i/2) uses integer division, so the first ridge shrinks from 15
    /// at i=0 to 12 at i=7. Layer colours repeat 21, 192, 5, 5.
    /// </summary>
    private void SetWesternCanyon()
    { var s=new WorldAttractionSite("western-canyon","Westernrotsen",default,7890,40,8037,0); foreach(var r in new[]{(-46,-12,15,8),(-15,-19,21,11),(22,-17,19,10),(49,-5,11,7)}) for(int i=0;i<r.Item4;i++){int rd=Math.Max(3,r.Item3-i/2),c=i%4==0?21:i%4==1?192:5;
        // x holds a Z coordinate: the far edge sits six studs past Item2 and wobbles by up to two
        // through the sine term, while y is a fixed near edge seven studs before Item2.
        for(int l=-rd;l<=rd;l++){int x=r.Item2+6+(int)Math.Round(Math.Sin((l+r.Item1)*.4)*2),y=r.Item2-7;Part(s,"3003",c,r.Item1+l,1+i*.6,x);
          // The near edge gets only even columns. On the top layer, each even column is capped
          // with 3031 parts from y to x in steps of two.
          if((l&1)==0)Part(s,"3003",c,r.Item1+l,1+i*.6,y);if(i==r.Item4-1&&(l&1)==0)for(int k=y;k<=x;k+=2)Part(s,"3031",5,r.Item1+l,1.6+i*.6,k);}
        // Both end columns, r.Item1-rd and r.Item1+rd, get a solid run of twelve bricks from
        // Item2-6 to Item2+5 on every layer.
        foreach(int day in new[]{r.Item1-rd,r.Item1+rd})for(int x=r.Item2-6;x<r.Item2+6;x++)Part(s,"3003",c,day,1+i*.6,x);}
      // Each tuple (x, z, height) gives a column that is colour 192 on every fifth course, beside
      // a second column three courses shorter. The column is topped by a 3039 at 1+height*.6.
      foreach(var t in new[]{(-59,3,12),(-35,5,17),(7,-2,20),(41,9,14),(61,7,9)}){for(int i=0;i<t.Item3;i++){int c=i%5==0?192:5;Part(s,"3003",c,t.Item1,1+i*.6,t.Item2);if(i<t.Item3-3)Part(s,"3003",c,t.Item1+1,1+i*.6,t.Item2);}Part(s,"3039",21,t.Item1,1+t.Item3*.6,t.Item2);}
      // A six-brick trunk gets one arm on each side: a plate at ±1 and height 2.2, three bricks at
      // ±2 reaching 3.4, and an 11477 cap at 4.
      foreach(var c in new[]{(-54,17),(-25,14),(15,13),(46,20)}){for(int i=0;i<6;i++)Part(s,"3003",28,c.Item1,1+i*.6,c.Item2);foreach(int d in new[]{-1,1}){Part(s,"3022",28,c.Item1+d,2.2,c.Item2);for(int i=0;i<3;i++)Part(s,"3003",28,c.Item1+d*2,2.2+i*.6,c.Item2);Part(s,"11477",28,c.Item1+d*2,4,c.Item2);}} }
    /// <summary>
    /// Version 5 to 7 worlds also get paving, trees, cafés and posts, while version 8 and later
    /// return after the shop lots.
    /// </summary>
    private void BuildShowcaseCity(){if(_world.PartsLayoutVersion<5)return;if(_world.PartsLayoutVersion<8)ShowcasePaving();foreach(var p in BrickShowcaseCityPlan.LotsForLayout(_world.PartsLayoutVersion))ShowcaseShop(p);if(_world.PartsLayoutVersion>=8)return;var s=new WorldAttractionSite("showcase-street","Boulevard",default,Centre,40,Centre,0);foreach(var t in BrickShowcaseCityPlan.Trees)ShowcaseStreetTree(s,t);
      // Each café pairs with a bench 27 studs further along Z, and only the cafés at -32 and 20
      // get umbrellas.
      foreach(int x in new[]{-32,-6,20,46}){ShowcaseCafe(s,x,-444,x==-32||x==20);ShowcaseBench(s,x,-417);}
      foreach(int x in new[]{-64,-18,35,63}){IconPart(s,"3003",192,x,1.2,-442);IconPart(s,"3022",28,x,1.8,-442);for(int i=0;i<3;i++)IconPart(s,"6141",i==1?1:21,x+.25+i*.25,2,-441.75);}}
    /// <summary>
    /// This runs in two passes that share used, a set of absolute stud coordinates. The first pass
    /// recolours ground-level plates and tiles (PlateY 205) and records the studs they cover. The
    /// second pass lays new paving only where used shows room.
    /// </summary>
    private void ShowcasePaving()
    { var used=new HashSet<(int,int)>();
      foreach(var placements in _sites.Values)for(int i=0;i<placements.Count;i++)
      { var p=placements[i];var d=p.Definition;if(p.PlateY!=205||p.SubPlateY!=0||d.HeightPlates!=1||d.Shape is not (BrickPartShape.Plate or BrickPartShape.Tile))continue;
        // The part's centre is halved into a two-stud cell: StudX=10 with WidthStuds=4 gives
        // Math.Floor(12*.5)=6.
        int x=(int)Math.Floor((p.StudX+p.WidthStuds*.5)*.5),z=(int)Math.Floor((p.StudZ+p.DepthStuds*.5)*.5);
        if(!BrickShowcaseCityPlan.TryPavingColour(x,z,out int colour))continue;
        // A colour the part's definition cannot take falls back to colour 1.
        placements[i]=p with{Colour=d.SupportsColour(colour)?colour:1};
        for(int a=0;a<p.WidthStuds;a++)for(int b=0;b<p.DepthStuds;b++)used.Add((p.StudX+a,p.StudZ+b));
      }
      var s=new WorldAttractionSite("showcase-paving","Stoep",default,Centre,40,Centre,0);
      // The offsets are relative to Centre, so the IconPart calls below use x and z unchanged
      // while the stud keys are doubled.
      for(int x=-67;x<=67;x++)for(int z=-447;z<=-412;z++)
        if(BrickShowcaseCityPlan.TryPavingColour(Centre+x,Centre+z,out int colour))
        {int px=(Centre+x)*2,pz=(Centre+z)*2;int occupied=0;for(int a=0;a<2;a++)for(int b=0;b<2;b++)if(used.Contains((px+a,pz+b)))occupied++;
          // A fully free cell gets one two-by-two tile. A cell with one to three taken studs has
          // each remaining stud filled by a single colour-1 3070b at half-cell offsets. A fully
          // covered cell is skipped.
          if(occupied==0)
          {
            // Free cells of colour 28 stay unpaved, but partly covered ones still get colour-1
            // filler.
            if(colour==28)continue;
            IconPart(s,BrickPartCatalog.GetPart("3068b").SupportsColour(colour)?"3068b":"3022",colour,x,1,z);
            for(int a=0;a<2;a++)for(int b=0;b<2;b++)used.Add((px+a,pz+b));
          }
          else if(occupied<4)for(int a=0;a<2;a++)for(int b=0;b<2;b++)if(used.Add((px+a,pz+b)))IconPart(s,"3070b",1,x+a*.5,1,z+b*.5);
        }}
    /// <summary>
    /// Storeys are stacked 3.2 apart from 1.2. Upper storeys take the lot colour on the walls and
    /// get a hole for the stair that rises from the storey below. The front posts and window rows
    /// are then laid across all storeys.
    /// </summary>
    private void ShowcaseShop(BrickShowcaseLot p)
    { var s=new WorldAttractionSite(p.Id,p.Name,default,Centre+p.X,40,Centre+p.Z,p.QuarterTurns);var r=p.Room;
      for(int level=0;level<p.Storeys;level++)
      { double y=1.2+level*3.2;ShowcaseShopFloor(s,p,y,level>0);
        IconRoomWalls(s,r,y,level==0?1:p.Colour,level==0,false);
        if(level<p.Storeys-1)ShowcaseStraightStair(s,r,y);
        // The counter shifts half a unit left on lots narrower than five. The ground floor adds a
        // lot-coloured brick in front with two small parts on it.
        double tx=p.Width>=5?0:-.5;IconPart(s,"3003",192,tx,y,-5);IconPart(s,p.Width>=5?"3020":"3022",1,tx,y+.6,-5);IconPart(s,"3005",p.Style==0?21:24,tx+.5,y+.8,-4.75);
        if(level==0){IconPart(s,"3003",p.Colour,tx,y,-6);IconPart(s,"6141",21,tx+.25,y+.6,-5.75);IconPart(s,"4032a",1,tx+(p.Width>=5?.75:.25),y+.6,-5.75);}
      }
      // With two storeys, the top is 1.2+2*3.2=7.6.
      double top=1.2+p.Storeys*3.2;ShowcaseShopFloor(s,p,top,false);
      // Style 0 gets a gable roof in colour 21 and style 3 one in colour 26. All other styles get
      // the flat finish.
      if(p.Style is 0 or 3)ShowcaseGableRoof(s,top,p.Style==0?21:26);else
      { // Flat lot: a cornice and parapet.
        // Each lip narrows by one at both ends, giving rows of five, three and one plates.
        for(int lip=0;lip<3;lip++)for(int x=-2+lip;x<3-lip;x++)IconPart(s,"3022",1,x,top+lip*.4,7);
        foreach(int x in new[]{-2,2})IconPart(s,"3062b",194,x,top,7);IconPart(s,"3003",p.Colour,1,top,-5);IconPart(s,"3022",1,1,top+.6,-5);
      }
      // Front windows and mullions at every storey.
      for(int x=-2;x<3;x++){IconPart(s,"3004",26,x,3.6,8);IconPart(s,"3022",p.Style is 0 or 3?21:23,x,3.4,8);}
      IconPart(s,"3003",1,-.5,3.8,8.5);IconPart(s,"3005",21,0,4.4,8.5);
      foreach(int x in new[]{-2,2})for(int i=0;i<4;i++)IconPart(s,"3005",1,x,1.2+i*.6,8);
      // Above the ground floor, each storey repeats the two corner posts and caps them with a row
      // of 3004 at 2.4.
      for(int level=1;level<p.Storeys;level++)
      { double y=1.2+level*3.2;foreach(double x in new[]{-2,2})for(int i=0;i<4;i++)IconPart(s,"3005",1,x,y+i*.6,8);for(int x=-2;x<3;x++)IconPart(s,"3004",1,x,y+2.4,8);}
    }
    /// <summary>
    /// Tiles are laid in half steps, inset one unit from the room edges. The hole leaves out x
    /// below X+2.5 over the eight units before StairFront, which is exactly the run that
    /// ShowcaseStraightStair climbs.
    /// </summary>
    private void ShowcaseShopFloor(WorldAttractionSite s,BrickShowcaseLot p,double top,bool stairHole)
    { var r=p.Room;for(double x=r.X+1;x<r.X+r.Width-1;x+=.5)for(double z=r.Z+1;z<r.Z+r.Depth-1;z+=.5)if(!stairHole||x>=r.X+2.5||z+.25<=r.StairFront-8||z+.25>=r.StairFront)IconPart(s,"3024",1,x,top-.2,z);}
    /// <summary>
    /// Sixteen steps, each 0.2 up and 0.5 back, rise 3.2, which is one storey, over 8 units of Z.
    /// </summary>
    private void ShowcaseStraightStair(WorldAttractionSite s,BrickIconicRoom r,double bottom)
    { for(int i=0;i<16;i++){double y=bottom+(i+1)*.2,z=r.StairFront-(i+1)*.5;IconPart(s,"3023",1,r.X+1,y-.2,z);IconPart(s,"3024",1,r.X+2,y-.2,z);}}
    /// <summary>
    /// The two slopes face each other with turns 1 and 3. Each course steps one unit inward and 0.6
    /// up, with eight parts per slope from z=-7 to 7.
    /// </summary>
    private void ShowcaseGableRoof(WorldAttractionSite s,double bottom,int colour)
    { for(int lip=0;lip<3;lip++)for(int z=-7;z<8;z+=2){IconPart(s,"3037",colour,-2.5+lip,bottom+lip*.6,z,1);IconPart(s,"3037",colour,2.5-lip,bottom+lip*.6,z,3);} }
    /// <summary>
    /// Eight plates ring the tree base, skipping the centre stud. From version 9, PlantTree
    /// receives a seed hashed from site and tree position, so the same tree comes out on every
    /// build.
    /// </summary>
    private void ShowcaseStreetTree(WorldAttractionSite s,BrickShowcaseTree tree)
    { int x=tree.X,z=tree.Z;for(int a=-1;a<=1;a++)for(int b=-1;b<=1;b++)if(Math.Abs(a)+Math.Abs(b)>0)IconPart(s,"3022",28,x+a,1,z+b);
      if(_world.PartsLayoutVersion>=9)
      { PlantTree(s,x,1.2,z,new(tree.Style==1?TreeKind.Poplar:tree.Style==2?TreeKind.Fruit:TreeKind.Round,Hash(s.X+x*3,s.Z+z*5),1,true,0,-1));
        if(tree.Style==2)for(int i=0;i<3;i++)IconPart(s,"6141",i==1?1:21,x-1+i,1.4,z+1);
        foreach(int b in new[]{-2,2})IconPart(s,"3023",1,x+b,1.2,z-1);
        return; }
      // Pre-v9 city trees remain a stable historical shape.
      for(int i=0;i<8+(tree.Style==1?2:0);i++)IconPart(s,"3062b",192,x,1.2+i*.6,z);
      if(tree.Style==0){NatureLeafCluster(s,x-1.5,5.4,z-.5);NatureLeafCluster(s,x+1.5,5.8,z+.5);NatureLeafCluster(s,x,6.6,z);}
      else if(tree.Style==1){NatureLeafCluster(s,x,5.8,z);NatureLeafCluster(s,x,7,z);}
      else {NatureLeafCluster(s,x-1,4.8,z);NatureLeafCluster(s,x+1,5.2,z+.5);for(int i=0;i<3;i++)IconPart(s,"6141",i==1?1:21,x-1+i,1.4,z+1);}
      foreach(int b in new[]{-2,2})IconPart(s,"3023",1,x+b,1.2,z-1);
    }
    /// <summary>
    /// The table's corner sits at (x-1, z-1), with seats at x-2 and x+1. The umbrella adds a
    /// four-brick pole up to 3.8 and a canopy at 4.4 to 4.6.
    /// </summary>
    private void ShowcaseCafe(WorldAttractionSite s,int x,int z,bool umbrella)
    { IconTable(s,x-1,1.2,z-1,192);foreach(int a in new[]{-2,1}){IconPart(s,"3003",21,x+a,1.2,z-.5);IconPart(s,"3004",21,x+a,1.8,z);}IconPart(s,"6141",1,x-.25,2,z-.25);
      if(umbrella)for(int i=0;i<4;i++)IconPart(s,"3062b",194,x-.25,2+i*.6,z-.25);if(umbrella){IconPart(s,"3031",1,x-1,4.4,z-1);foreach(double yy in new[]{-1,0})IconPart(s,"3020",21,x-1,4.6,z+yy);}}
    /// <summary>
    /// Each of three segments is a brick leg, a seat plate and a back brick half a unit behind.
    /// </summary>
    private void ShowcaseBench(WorldAttractionSite s,int x,int z){for(int i=0;i<3;i++){IconPart(s,"3003",194,x+i,1.2,z);IconPart(s,"3022",192,x+i,1.8,z);IconPart(s,"3003",192,x+i,1.8,z+.5);}}
    /// <summary>
    /// Upper bounds are exclusive. With RichArchitecture on, cells that RichFloorOpening reports
    /// are left open.
    /// </summary>
    private void Floor(WorldAttractionSite s,int x0,int z0,int x1,int z1,int colour=5,double top=1){for(int x=x0;x<x1;x++)for(int z=z0;z<z1;z++)if(!RichArchitecture||!RichFloorOpening(s,x,z,top))Part(s,"3022",colour,x,top-.2,z);}
    private void Strip(WorldAttractionSite s,int x0,int z0,int x1,int z1,int colour,double y){for(int x=x0;x<x1;x++)for(int z=z0;z<z1;z++)Part(s,"3022",colour,x,y,z);}
    private void Pillar(WorldAttractionSite s,int x,int z,int height,int colour=1,double bottom=1){for(int i=0;i<height;i++)Part(s,"3003",colour,x,bottom+i*.6,z);}
    /// <summary>
    /// Without CityArchitecture, walls are built from 3001 courses 0.6 high. The roof slab
    /// overhangs by one on each side, and because Floor subtracts 0.2, eight courses on bottom 1
    /// put it at 5.8.
    /// </summary>
    private void Room(WorldAttractionSite s,int x0,int z0,int x1,int z1,int colour=1,bool roof=true,int courses=8,double bottom=1,int stairDoorX=int.MinValue)
    { if(CityArchitecture){CityRoom(s,x0,z0,x1,z1,colour,roof,courses,bottom,stairDoorX);return;}
      for(int i=0;i<courses;i++){
      for(int x=x0;x<x1;x+=2)
      { Part(s,"3001",colour,x,bottom+i*.6,z0);
        // A door and a level window.
        bool door=i<5&&Math.Abs(x-(x0+x1)*.5)<2||i<8&&stairDoorX!=int.MinValue&&Math.Abs(x-stairDoorX)<2; bool window=i is >=2 and <=4&&(x/2&1)==0&&Math.Abs(x-(x0+x1)*.5)>=3;
        // Only the z1-1 wall has openings. The door spans the first five courses within two of the
        // middle, a stair door spans eight courses near stairDoorX, and windows fill courses 2 to
        // 4 at least three from the middle.
        if(!(door||window))Part(s,"3001",colour,x,bottom+i*.6,z1-1);
      }
      // Side walls use turn 1 and leave window gaps in courses 2 to 4 where z/2 is even.
      for(int z=z0+1;z<z1-1;z+=2)
        if(!(i>=2&&i<=4&&(z/2&1)==0)) {Part(s,"3001",colour,x0,bottom+i*.6,z,1);Part(s,"3001",colour,x1-1,bottom+i*.6,z,1);}
      }
      // `roof` adds the flat slab itself.
      if(roof)Floor(s,x0-1,z0-1,x1+1,z1+1,1,bottom+courses*.6+.2);
    }
    /// <summary>
    /// Before version 9, a six-brick trunk carries four leaf parts alternating between 2417 and
    /// 2423, at heights 4 and 4.6.
    /// </summary>
    private void Tree(WorldAttractionSite s,int x,int z){if(_world.PartsLayoutVersion>=9){PlantTree(s,x,1,z,new(TreeKind.Round,Hash(s.X+x*3,s.Z+z*5),0,true,0,-1));return;}for(int i=0;i<6;i++)Part(s,"3062b",192,x,1+i*.6,z);for(int i=0;i<4;i++)Part(s,i%2==0?"2417":"2423",28,x-1,4+i%2*.6,z-1,i);}
    private void Controls(WorldAttractionSite s)
    {
      // Sites without a set entry get no controls. The Strip rows below form four steps that drop
      // 0.2 each, from 0.8 at f+5 to 0.2 at f+2.
      var set=BrickWorldSets.Find(s.Id);if(set==null)return;int f=set.Front;
      Part(s,"3003",21,0,1,f,0,BlockType.WoolWhite);Part(s,"3003",1,1,1,f,0,BlockType.Stone);
      foreach(int x in new[]{-3,3}){Pillar(s,x,f,2);Part(s,"3003",26,x,2,f,0,BlockType.Glass);}
      for(int z=0;z<4;z++)Strip(s,-3,f+5-z,4,f+6-z,5,.8-z*.2);
    }
    private void Button(WorldAttractionSite s, int x, int y, int z) =>
      Part(s, "3003", 24, x, y, z, 0, BlockType.Knop);
    /// <summary>
    /// Pillars stand at x±1, with a 3659 spanning them at height 4. Every brick and plate in the
    /// gap is marked BlockType.Deur.
    /// </summary>
    private void SiteGate(WorldAttractionSite s,int x,int z,int colour=1){foreach(int d in new[]{-1,1})Pillar(s,x+d,z,5,colour);Part(s,"3659",1,x-1,4,z);for(int y=1;y<=3;y++){Part(s,"3003",23,x,y,z,0,BlockType.Deur);Part(s,"3022",23,x,y+.6,z,0,BlockType.Deur);Part(s,"3022",23,x,y+.8,z,0,BlockType.Deur);}}
    /// <summary>
    /// Unlisted ids fall back to (22, 23).
    /// </summary>
    private static (int X, int Z) SiteRadius(string id)=>id switch{"brickrace"=>(34,29),"brickski"=>(25,27),"brickbowling"=>(22,23),"brickarchery"=>(24,21),"brickpark"=>(24,25),"brickairport"=>(26,23),_=>(22,23)};
}
