/*
 * Builds the brick layouts of attraction sites and decides which placed parts belong to the
 * authored skyline. BuildSite lays a floor sized by SiteRadius, dispatches on the site id to a
 * per-venue builder, then adds shared extras; the builders place parts in site-local coordinates
 * through Part, Room, Strip, Floor, Pillar and Tower. The skyline members generate chunks on
 * demand through BrickPartWorld so that each site chunk has a recorded start index. They keep a
 * part only if its top reaches the cached ground height and, for generated parts, its index falls
 * inside that chunk's site range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
namespace ValteTor.Core;
public sealed partial class BrickPartsTerrainSource{
/// <summary>
/// FacadeDetail swaps the flat floor for an apron floor; the floor reaches two studs past r and d
/// on the positive sides. All fifteen "friends" ids share FriendsSite.
/// </summary>
void BuildSite(WorldAttractionSite s){var ex=SiteRadius(s.Id);var r=ex.Item1;var d=ex.Item2;if(FacadeDetail)ApronFloor(s,-r,-d,r+2,d+2);else Floor(s,-r,-d,r+2,d+2,CityArchitecture?194:5);switch(s.Id){case "friendscafe":case "friendspool":case "friendscamp":case "friendsanimals":case "friendslibrary":case "friendsbeach":case "friendsmusic":case "friendshotel":case "friendsvet":case "friendsbakery":case "friendsgarden":case "friendsmarina":case "friendsmarket":case "friendscinema":case "friendsworkshop":FriendsSite(s);break;
case "brickhome":Room(s,-12,-12,13,10,21,false,10);Floor(s,-12,-12,7,10,5,7.2);Floor(s,7,-12,14,-6,5,7.2);
// The roof steps one stud inward from each side per layer and 0.6 up: layer holds a 3037 slope at
// height 12+layer*.6 with layer 3001 bricks stacked under it. The far slope uses rotation 2 so it
// faces the opposite way. At layer 10 the slopes sit at z -2 and 0 with height 18, so the ridge
// goes at 18.6 and z -1.
Floor(s,4,10,13,13,5,7.2);Room(s,-10,-10,11,8,1,false,8,7.2,9);int c=CityArchitecture?26:21;for(int layer=0;layer<11;layer++){for(int x=-12;x<13;x+=2){for(int y=0;y<layer;y++){Part(s,"3001",c,x,12+y*.6,-12+layer,0);Part(s,"3001",c,x,12+y*.6,10-layer,0);}Part(s,"3037",c,x,12+layer*.6,-12+layer,0);Part(s,"3037",c,x,12+layer*.6,10-layer,2);}}
for(int x=-12;x<13;x+=2)Part(s,"3020",c,x,18.6,-1);for(int i=0;i<31;i++)Strip(s,8,-6+i/2,11,-5+i/2,1,1+i*.2);Tree(s,-18,-14);Tree(s,18,-14);SiteGate(s,5,11,21);break;
case "brickbowling":Bowling(s);break;case "brickarchery":Archery(s);break;case "brickshops":Shops(s);break;case "brickdisco":Disco(s);break;case "brickski":case "brickice":SkiOrIce(s);break;case "brickrace":Race(s);break;case "brickheli":Heliport(s);break;case "brickairport":if(RichArchitecture)RichAirport(s);else{Room(s,-23,-18,-7,8,1,true,8);Room(s,7,-18,23,8,1,true,8);Strip(s,-6,-22,7,18,194,.8);for(int n=-21;n<15;n+=4)Strip(s,0,n,1,n+2,24,.8);Tower(s,18,-12,4,18);}break;
case "brickpolice":case "brickfire":Room(s,-17,-13,18,11,s.Id=="brickfire"?21:1,false,9);
Floor(s,-18,-14,20,12,1,6.6);Tower(s,-14,-10,3,20);SiteGate(s,5,13,s.Id=="brickfire"?21:1);break;case "bricktrain":Room(s,-18,-12,0,6,21,true,8);Strip(s,1,-21,6,17,194,.8);for(int n=-20;n<18;n+=4){Pillar(s,8,n,8,1,1);Part(s,"3036",1,5,5.8,n);}break;case "brickspace":Tower(s,-12,-6,7,10);Strip(s,6,-18,17,-7,194,.8);for(int p=5;p<19;p+=3)Pillar(s,p,-19,15);Room(s,-19,5,1,14,1,true,8);SiteGate(s,5,17,1);break;
// Layout version 6 and later build ExpandedPartsPark and leave before the older park below.
case "brickpark":if(_world.PartsLayoutVersion>=6){ExpandedPartsPark(s);break;}
Room(s,-16,-12,0,3,21,true,8);Tower(s,-19,8,3,14);Floor(s,4,-15,14,-5,21,4);foreach(int x in new[]{4,13})foreach(int z in new[]{-15,-6})Pillar(s,x,z,5);for(int i=0;i<15;i++)Strip(s,8,9-i,11,10-i,1,1+i*.2);for(int x=-19;x<21;x+=4){Pillar(s,x,14,7);Part(s,"3036",1,x,5.2,12);}CoasterRails(s);Tree(s,-20,-16);Tree(s,19,-17);break;}
 // Ids that match no case still get the floor, Controls and WelcomeGarden.
 if(CityArchitecture)CityVenueArchitecture(s);Controls(s);WelcomeGarden(s); if(RichArchitecture)RichSite(s);}
/// <summary>
/// The front row comes from BrickWorldSets, or 19 when the id is not found. Each of the two
/// planters gets a 2x2 top of 6141 parts, coloured 21 where x equals z.
/// </summary>
void WelcomeGarden(WorldAttractionSite s){int front=BrickWorldSets.Find(s.Id)?.Front??19;foreach(int w in new[]{-9,9}){Part(s,"3003",222,w,1,front-1);Part(s,"2423",28,w-.25,1.6,front-1.5);foreach(double x in new[]{0,.5})foreach(double z in new[]{0,.5})Part(s,"6141",x==z?21:1,w+x,1.8,front-1+z);}
}void CoasterRails(WorldAttractionSite s){var supports=new HashSet<(int,int,int)>();
for(double u=0;u<ThemeParkRideTrack.Length;u+=.2){ThemeParkRideTrack.Sample(u,out var p,out var t);var len=Math.Sqrt(t.X*t.X+t.Z*t.Z);double nx=t.Z/len,nz=-t.X/len;foreach(int side in new[]{-1,1}){int x=(int)Math.Floor((p.X+.5+nx*side*.65)*2),z=(int)Math.Floor((p.Z+.5+nz*side*.65)*2),y=(int)Math.Round((p.Y+.8)*5);if(supports.Add((x,y,z)))Part(s,"3070b",24,x*.5,y*.2,z*.5);}} 
// Supports are placed every 4 units, once per rounded column, stacking bricks while the next
// brick's top stays at or below p.Y+.8. Example: p.Y=2 allows tops 1.6, 2.2 and 2.8, so three
// bricks.
var grounded=new HashSet<(int,int)>();for(double u=0;u<ThemeParkRideTrack.Length;u+=4){ThemeParkRideTrack.Sample(u,out var p,out var t);int x=(int)Math.Round(p.X),z=(int)Math.Round(p.Z);if(!grounded.Add((x,z)))continue;for(int y=0;1+y*.6+.6<=p.Y+.8;y++)Part(s,"3003",194,x,1+y*.6,z);} }
/// <summary>
/// Three lanes at x -8, 0 and 8 get gutters, a button and a four-row triangle of ten pins. Each pin
/// is a Gloeiblok stack capped by a Water-typed brick.
/// </summary>
void Bowling(WorldAttractionSite s){Room(s,-21,-20,22,18,1,true,12);foreach(int c in new[]{-8,0,8}){Strip(s,c-3,-19,c+4,11,5,.8);for(int x=-19;x<11;x++){Part(s,"3022",23,c-4,1,x);Part(s,"3022",23,c+4,1,x);}Button(s,c,1,12);for(int row=0;row<4;row++)for(int right=0;right<=row;right++){int x=c-row+right*2,z=-11-row*2;Part(s,"3003",1,x,1,z,0,BlockType.Gloeiblok);Part(s,"3022",1,x,1.6,z,0,BlockType.Gloeiblok);Part(s,"3022",1,x,1.8,z,0,BlockType.Gloeiblok);Part(s,"3003",21,x,2,z,0,BlockType.Water);}}}
/// <summary>
/// Target bricks fill a disc of radius 3.5 centred at z 3.5, coloured 24 within 1 of the centre, 21
/// within 2, and 1 beyond.
/// </summary>
void Archery(WorldAttractionSite s){foreach(int c in new[]{-10,0,10}){Button(s,c,1,9);Pillar(s,c-3,-12,8,192);Pillar(s,c+3,-12,8,192);for(int x=-3;x<=3;x++)for(int z=1;z<=6;z++){float d=MathF.Sqrt(x*x+(z-3.5f)*(z-3.5f));if(d<=3.5)Part(s,"3003",d<1?24:d<2?21:1,c+x,z,-11);}for(int z=1;z<6;z++)Part(s,"3022",23,c,1,z);}Tree(s,-22,-16);Tree(s,21,-16);}
void Shops(WorldAttractionSite s){foreach(int base0 in new[]{-8,8})foreach(int front in new[]{4,-12}){Room(s,base0-6,front-8,base0+7,front+3,base0<0?222:324,true,8);for(int x=-4;x<=4;x++)Part(s,"3020",x%2==0?23:24,base0+x,4.8,front+2,1);Strip(s,base0-4,front-3,base0+5,front-2,192,1.8);Button(s,base0,1,front);for(int y=0;y<3;y++)Part(s,y==2?"4150":"3022",1,base0,2+y*.2,front-3,0,default(BlockType));}}
/// <summary>
/// C# keeps the sign of %, so negative x+z gives remainders -1 or -2, which both fall to colour 21.
/// Glow tiles sit where x is a multiple of 4 and z is one of the four listed rows.
/// </summary>
void Disco(WorldAttractionSite s){Room(s,-15,-17,16,17,1,true,11);foreach(int x in new[]{-12,-8,8,12})for(int y=0;y<5;y++)Part(s,"3003",x<0?222:322,x,1+y*.6,17);for(int x=-14;x<15;x++)Part(s,"3022",x%2==0?23:24,x,7.6,17);for(int x=-10;x<=10;x++)for(int z=-12;z<=6;z++)Part(s,"3022",(x+z)%3==0?24:(x+z)%3==1?23:21,x,.8,z,0,(x%4==0&&(z is -10 or -6 or -2 or 2)?(BlockType?)BlockType.Gloeiblok:null));Button(s,0,1,9);foreach(int x in new[]{-10,-5,5,10}){Pillar(s,x,-14,7);Part(s,"3003",24,x,5.2,-14);}foreach(int x in new[]{-4,0,4})Part(s,"3022",24,x,.8,8);}
/// <summary>
/// The ice rink returns early. On the ski slope height is 1+(16-z)/3 with integer division, so z=16
/// gives 1 and z=-20 gives 13. Columns -8 to -2 are the piste, and side pillars every third row use
/// ceil(height/.6) courses.
/// </summary>
void SkiOrIce(WorldAttractionSite s){if(s.Id=="brickice"){for(int x=-15;x<15;x++)for(int z=-15;z<12;z++)Part(s,"3068b",23,x,.8,z);for(int x=-16;x<=16;x+=4){Pillar(s,x,-17,2);Pillar(s,x,13,2);}Tree(s,-19,-18);Tree(s,18,-18);return;}for(int z=-20;z<=16;z++){int height=1+((16-z)/3);for(int x=-13;x<=3;x++)Part(s,x>=-8&&x<=-2?"3068b":"3022",x>=-8&&x<=-2&&!RichArchitecture?23:1,x,height+.8,z);if(z%3==0)foreach(int x in new[]{-13,3})Pillar(s,x,z,(int)Math.Ceiling(height/.6));if(z is -10 or 0 or 10){foreach(int x in new[]{-13,3}){Pillar(s,x,z,5,21,height+1);Part(s,"3022",24,x+(x<0?1:-1),height+3.8,z);}}}Floor(s,-13,-24,12,-18,23,14);for(int i=0;i<65;i++)Strip(s,8,17-i/2,11,18-i/2,1,1+i*.2);Button(s,5,14,-19);Tree(s,-22,-14);Tree(s,20,-14);}
/// <summary>
/// Both ellipses are centred on (-10,-5), outer radii 19 by 20 and inner 11 by 12. The kept band is
/// outer value at most 1.12 and inner at least .84; its core, inside 1 on both, is 3022 road in
/// colour 26, and the rims are 3003 bricks alternating 21 and 1 by x+z parity.
/// </summary>
void Race(WorldAttractionSite s){for(int x=-30;x<=10;x++)for(int z=-26;z<=17;z++){if(CityArchitecture&&x>=-20&&x<2&&z>=10&&z<19)continue;double longitude=(x+10)/19.0,latitude=(z+5)/20.0,innerLongitude=(x+10)/11.0,innerLatitude=(z+5)/12.0;if(longitude*longitude+latitude*latitude<=1.12&&innerLongitude*innerLongitude+innerLatitude*innerLatitude>=.84)Part(s,longitude*longitude+latitude*latitude<=1&&innerLongitude*innerLongitude+innerLatitude*innerLatitude>=1?"3022":"3003",longitude*longitude+latitude*latitude<=1&&innerLongitude*innerLongitude+innerLatitude*innerLatitude>=1?26:(x+z&1)==0?21:1,x,.8,z);}if(CityArchitecture)Strip(s,-20,10,2,19,26,.8);else Strip(s,-18,12,-1,18,26,.8);Strip(s,14,-15,29,10,26,.8);foreach(int x in new[]{13,29})foreach(int z in new[]{-16,10})Pillar(s,x,z,13);Floor(s,13,-16,31,12,1,9);}
/// <summary>
/// The pad is the square |x|,|z|≤11 clipped at |x|+|z|≤16 and shifted 6 toward -z. Edges are colour
/// 1, two bars at |x|=3 with a crossbar at z=0 form an H in 24, and the rest is 26.
/// </summary>
void Heliport(WorldAttractionSite s){for(int x=-11;x<=11;x++)for(int z=-11;z<=11;z++){int d=Math.Abs(x)+Math.Abs(z);if(d>16)continue;Part(s,"3022",Math.Abs(x)==11||Math.Abs(z)==11||d==16?1:Math.Abs(x)==3&&Math.Abs(z)<=5||z==0&&Math.Abs(x)<=3?24:26,x,.8,z-6);}Room(s,-21,-14,-14,4,1,true,8);Tower(s,16,-15,2,14);}
/// <summary>
/// Forty angles round to ring cells and the set removes duplicates; sorting fixes the placement
/// order. The first five courses skip the three cells at the front edge, leaving a doorway, every
/// fifth course uses colour 23, and a floor caps the top.
/// </summary>
void Tower(WorldAttractionSite s,int cx,int cz,int radius,int courses){var ring=new HashSet<(int,int)>();for(int i=0;i<40;i++){double a=i*Math.PI/20;ring.Add((cx+(int)Math.Round(Math.Cos(a)*radius),cz+(int)Math.Round(Math.Sin(a)*radius)));}for(int y=0;y<courses;y++)foreach(var p in ring.OrderBy(p=>p.Item1).ThenBy(p=>p.Item2))if(y>=5||p.Item2<cz+radius-1||Math.Abs(p.Item1-cx)>1)Part(s,"3003",y%5==4?23:1,p.Item1,1+y*.6,p.Item2);Floor(s,cx-radius,cz-radius,cx+radius+2,cz+radius+2,1,1+courses*.6+.2);}
public IReadOnlyList<BrickAuthoredSkylineRegion> AuthoredSkylineRegions{get{EnsureSkylineIndex();return _skylineRegions;}} public IReadOnlyList<BrickAuthoredSkylineBuilding> AuthoredSkylineBuildings{get{EnsureSkylineIndex();return _skylineBuildings;}}
/// <summary>
/// When the ground-top dictionary exists, heights are computed once per column and reused.
/// </summary>
void InvalidateSkylineIndex(){_skylineRegions=null;_skylineBuildings=null;_skylineGeneratedStarts.Clear();} float SkylineGroundTop(int x,int z)=>_skylineGroundTops==null?GroundTop(x,z):_skylineGroundTops.TryGetValue((x,z),out var top)?top:_skylineGroundTops[(x,z)]=GroundTop(x,z);
/// <summary>
/// A part counts only if its top is more than 0.301 above the ground top of its origin's column.
/// </summary>
bool AboveSkylineGround(BrickPartPlacement part)=>part.Bounds.Item2.Y>SkylineGroundTop((int)MathF.Floor(part.ModelOrigin.X),(int)MathF.Floor(part.ModelOrigin.Z))+.301f;
/// <summary>
/// Origin and bounds are recomputed from the definition; the top may sit up to 0.001 below ground
/// and still count.
/// </summary>
bool ExposedSkylineHeight(BrickPartPlacement part){var d=part.Definition;var o=part.OriginFor(d);var b=part.BoundsFor(d,o);return b.Item2.Y>=SkylineGroundTop((int)MathF.Floor(o.X),(int)MathF.Floor(o.Z))-.001f;}
/// <summary>
/// For each chunk the callback returns that chunk's part range; an ungenerated chunk is generated
/// first and the lookup after it relies on that having stored the entry.
/// </summary>
public List<BrickPartPlacement> QueryAuthoredSkylineParts(BrickPartWorld parts,Vector3 min,Vector3 max,List<BrickPartPlacement> into=null)=>parts.QueryPartList(min,max,(x,z)=>{if(_toyStoryLandscape.ContainsKey((x,z))){if(!_toyStoryLandscapeSuffix.TryGetValue((x,z),out var ending)){parts.GeneratedChunk(x,z);ending=_toyStoryLandscapeSuffix[(x,z)];}return ending;}
    // Chunks that are neither toy landscape nor site return null.
    if(!_sites.TryGetValue((x,z),out var list))return null;if(!_skylineGeneratedStarts.TryGetValue((x,z),out var start)){parts.GeneratedChunk(x,z);start=_skylineGeneratedStarts[(x,z)];}return (start,list);},part=>IsAuthoredSkylinePart(parts,part),into);
/// <summary>
/// One value is yielded per chunk that had to be generated, so a caller can spread the work over
/// steps; the 0 itself carries nothing.
/// </summary>
public System.Collections.Generic.IEnumerable<int> WarmAuthoredSkylineChunks(BrickPartWorld parts,Vector3 min,Vector3 max){var region=parts.QueryChunkRange(min,max);for(int x=region.Item1;x<=region.Item3;x++)for(int z=region.Item2;z<=region.Item4;z++)if((_toyStoryLandscape.ContainsKey((x,z))?!_toyStoryLandscapeSuffix.ContainsKey((x,z)):(_sites.ContainsKey((x,z))&&!_skylineGeneratedStarts.ContainsKey((x,z))))){parts.GeneratedChunk(x,z);yield return 0;}}
/// <summary>
/// Positive ids pass once the height check holds; other ids must decode to a generated chunk
/// address whose index lies in that chunk's toy-landscape or site range.
/// </summary>
public bool IsAuthoredSkylinePart(BrickPartWorld parts,BrickPartPlacement part){if(!ExposedSkylineHeight(part))return false;if(part.Id>0)return true;if(!BrickPartWorld.TryGeneratedAddress(part.Id,out var x,out var z,out var index))return false;if(_toyStoryLandscape.TryGetValue((x,z),out var toySource)&&_toyStoryLandscapeStarts.TryGetValue((x,z),out var toyStart)&&index>=toyStart&&index<toyStart+toySource.Count)return true;if(!_sites.TryGetValue((x,z),out var source))return false;
// The site range is half-open: start up to, not including, start plus the site's part count.
if(!_skylineGeneratedStarts.TryGetValue((x,z),out var start)){parts.GeneratedChunk(x,z);start=_skylineGeneratedStarts[(x,z)];}return index>=start&&index<start+source.Count;}}
