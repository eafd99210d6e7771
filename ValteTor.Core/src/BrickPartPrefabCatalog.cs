/*
 * Builds a fixed catalogue of prefab models and looks them up by id, where each model is a list of
 * individual part placements on a stud grid. Create runs once during static initialisation. It
 * assembles each model with a Recipe helper that validates colours and offsets positions. The
 * finished definitions fill All and then the ById index that Find uses. Later models can embed
 * earlier ones, as the house embeds the chair.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ValteTor.Core;

/// <summary>
/// Gebruiksklare, echt op-de-grid opgebouwde bouwmodellen. Het zijn losse LEGO-
/// onderdelen: na plaatsing kan elk onderdeel met dezelfde delen-tool worden
/// verplaatst, gedraaid, verwijderd of aangepast. Er wordt geen object met
/// labels of holle vorm voorgespiegeld.
/// </summary>
public static class BrickPartPrefabCatalog
{
    /// <summary>
    /// Returns null for a null or unknown id; matching is ordinal, so case must match exactly.
    /// </summary>
    public static BrickPartPrefabDefinition? Find(string? id)=>id!=null&&ById.TryGetValue(id,out var d)?d:null;

    private sealed class Recipe
    {
        public readonly List<BrickPartPlacement> Parts=new();
        /// <summary>
        /// Throws before adding if the part rejects the colour, so one bad colour in any model
        /// makes the whole type initialisation fail.
        /// </summary>
        public void P(string id,int colour,int x,int y,int z,int q=0){if(!BrickPartCatalog.GetPart(id).SupportsColour(colour))throw new System.InvalidOperationException($"Prefab part {id} does not support requested colour {colour}.");Parts.Add(new BrickPartPlacement(0,id,colour,x,y,z,q,0));}
        /// <summary>
        /// Places one "3024" part per cell of a w by d rectangle at height y; a cell is skipped
        /// only when skip returns true, so a null skip fills every cell.
        /// </summary>
        public void Floor(int x,int z,int w,int d,int y,int colour,System.Func<int,int,bool>? skip=null)
        {for(int ix=x;ix<x+w;ix++)for(int iz=z;iz<z+d;iz++)if(skip?.Invoke(ix,iz)!=true)P("3024",colour,ix,y,iz);}
        /// <summary>
        /// Step s occupies row z+s, stacked from bottom to bottom+2(s+1)-1, so each step is two
        /// layers above the previous; with bottom 1 and 7 steps the last step reaches layer 14.
        /// </summary>
        public void Stairs(int x,int z,int width,int steps,int bottom=1)
        {for(int s=0;s<steps;s++)for(int y=bottom;y<bottom+(s+1)*2;y++)Floor(x,z+s,width,1,y,194);}
        /// <summary>
        /// Copies each part of the prefab shifted by the offsets; other fields, such as rotation,
        /// keep their values.
        /// </summary>
        public void Add(BrickPartPrefabDefinition prefab,int x,int y,int z)
        {foreach(var p in prefab.LocalParts)Parts.Add(p with{StudX=p.StudX+x,StudZ=p.StudZ+z,PlateY=p.PlateY+y});}
        public BrickPartPrefabDefinition Done(string id,string name,string group,string description)=>new(id,name,group,description,Parts);
    }

    /// <summary>
    /// Must stay declared before ById: static initialisers run in textual order, and ById reads
    /// All.
    /// </summary>
    public static IReadOnlyList<BrickPartPrefabDefinition> All{get;} = Create();

    /// <summary>
    /// Duplicate prefab ids would make ToDictionary throw during type initialisation.
    /// </summary>
    private static readonly Dictionary<string,BrickPartPrefabDefinition> ById =
        All.ToDictionary(p=>p.Id,StringComparer.Ordinal);

    private static IReadOnlyList<BrickPartPrefabDefinition> Create()
    {
        var list=new List<BrickPartPrefabDefinition>();
        var c=new Recipe();
        foreach(int sx in new[]{0,1})foreach(int sz in new[]{0,1}) c.P("3005",192,sx,0,sz);
        c.P("3022",192,0,3,0);
        c.P("3004",192,0,4,1);
        // Kept in a variable because the house model embeds it.
        var chair=c.Done("chair","Stoel","Meubels","Een stoel van echte losse onderdelen. Na plaatsing kun je elk onderdeel bewerken.");
        list.Add(chair);

        var t=new Recipe();
        foreach(int sx in new[]{0,3})foreach(int sz in new[]{0,3})
        {t.P("3062b",192,sx,0,sz);t.P("3062b",192,sx,3,sz);}
        t.P("3031",192,0,6,0);
        list.Add(t.Done("table","Tafel","Meubels","Vier poten en een breed tafelblad; een compleet bewerkbaar bouwmodel."));

        var bb=new Recipe();
        foreach(int sx in new[]{0,5})foreach(int sz in new[]{0,1}) bb.P("3005",192,sx,0,sz);
        bb.P("3034",1,0,3,0);
        // x takes 0, 2 and 4, giving three backrest parts along the back row.
        for(int x=0;x<6;x+=2) bb.P("3004",1,x,4,1);
        list.Add(bb.Done("bench","Bank","Meubels","Een lange bank met rugleuning, opgebouwd uit echte onderdelen."));

        var bed=new Recipe();
        bed.Floor(0,0,4,7,0,1);foreach(int x in new[]{0,3})foreach(int z in new[]{0,6}) bed.P("3005",1,x,1,z);
        bed.Floor(0,0,4,7,4,23);
        for(int x=0;x<4;x++) bed.P("3005",1,x,5,6);
        list.Add(bed.Done("bed","Bed","Meubels","Een bed met vier poten, blauw dek en een wit hoofdeinde; bouwmodel."));

        var cab=new Recipe();
        cab.Floor(0,0,4,2,0,192);cab.Floor(0,0,4,2,9,192);
        // The cell at layer 5, z 0 is left out on both sides because the shelf laid next covers z
        // 0 across the full width at that layer, side columns included.
        for(int y=1;y<9;y++) foreach(int z in new[]{0,1}) if(y!=5||z!=0){cab.P("3024",192,0,y,z);cab.P("3024",192,3,y,z);}
        cab.Floor(0,0,4,1,5,192);
        list.Add(cab.Done("cabinet","Open kast","Meubels","Een open kast met twee vakken en echte plankjes."));

        var lamp=new Recipe();
        // Three "3941" parts at layers 1, 4 and 7 form the stem between the base plate at 0 and
        // the top plates at 10 and 11; the tree uses the same layout.
        lamp.P("3031",26,0,0,0);for(int y=1;y<10;y+=3)lamp.P("3941",26,1,y,1);lamp.P("3031",1,0,10,0);lamp.P("3022",24,1,11,1);
        list.Add(lamp.Done("lamp","Lantaarn","Meubels","Een decoratief lantaarn-bouwmodel; geen elektrisch apparaat."));
        var tree=new Recipe();
        tree.P("3031",28,0,0,0);for(int y=1;y<10;y+=3)tree.P("3941",192,1,y,1);tree.P("3031",28,0,10,0);tree.P("3022",28,1,11,1);
        list.Add(tree.Done("tree","Boom","Natuur","Een compacte boom met stam en groene kroon van echte onderdelen."));

        var house=new Recipe();
        // The door gap is in the front wall (z 0), x 6 to 9, and only for ground-floor courses (cy
        // below 13).
        bool HouseDoor(int x,int z,int cy)=>z==0&&x is>=6 and<=9 && cy<13;
        // Cuts x 2 to 4 in front and back walls and z 5 to 8 in side walls, for courses 4 and 7
        // downstairs and 18 and 21 upstairs.
        bool Window(int x,int z,int cy)=>((z==0||z==13)&&(x is>=2 and<=4)||(x is 0 or 15)&&(z is>=5 and<=8))&&(cy is>=4 and<10 or>=18 and<24);
        house.Floor(0,0,16,14,0,1);
        // Each storey has four perimeter courses three layers apart: 1, 4, 7, 10 and 15, 18, 21,
        // 24.
        foreach(int y0 in new[]{1,15})for(int cy=y0;cy<y0+12;cy+=3)for(int x=0;x<16;x++)for(int z=0;z<14;z++){
            bool shell=x==0||x==15||z==0||z==13;if(!shell||HouseDoor(x,z,cy)||Window(x,z,cy))continue;house.P("3005",1,x,cy,z);
        }
        foreach(int edgeY in new[]{13,27})for(int x=0;x<16;x++)for(int z=0;z<14;z++)if(x==0||x==15||z==0||z==13)house.P("3024",1,x,edgeY,z);
        // The skipped block x 11 to 13, z 2 to 9 is the stairwell; the stairs run z 3 to 9 and
        // their top step reaches layer 14, level with this floor.
        house.Floor(0,0,16,14,14,1,(x,z)=>x is>=11 and<14 && z is>=2 and<10);
        house.Stairs(11,3,3,7);
        house.Floor(0,0,16,14,28,21);
        // Puts the chair at stud (3, 8), one layer above the ground-floor plates.
        house.Add(chair,3,1,8);
        list.Add(house.Done("house","Huis met verdieping","Gebouwen","Een compleet huis met open voordeur, ramen, echte trap en bovenverdieping. Alle onderdelen blijven los bewerkbaar."));

        var castle=new Recipe();
        castle.Floor(0,0,24,24,0,194);
        for(int cy=1;cy<13;cy+=3)for(int x=0;x<24;x++)for(int z=0;z<24;z++){
            // Front and back walls leave x 10 to 13 open as the two gates.
            bool shell=x==0||x==23||z==0||z==23;if(!shell)continue;bool gate=(z==0||z==23)&&x is>=10 and<=13;if(!gate)castle.P("3005",194,x,cy,z);
        }
        for(int x=0;x<24;x++)for(int z=0;z<24;z++) if(x==0||x==23||z==0||z==23)castle.P("3024",194,x,13,z);
        // Skips the courtyard centre but keeps a three-stud ring along the walls plus 2 by 2 pads
        // at the inner corners (x and z each in 3, 4, 19 or 20).
        castle.Floor(0,0,24,24,14,194,(x,z)=>x>=3&&x<21&&z>=3&&z<21&&(x>=5&&x<19||z>=5&&z<19));
        // These stairs (x 8 to 10, z 14 to 20) lie inside the skipped area, and the last step at z
        // 20 reaches layer 14.
        castle.Stairs(8,14,3,7);
        // One 5 by 5 tower per corner, with origins at 0 and 19.
        foreach(int ox in new[]{0,19}) foreach(int oz in new[]{0,19}) {
        for(int cy=15;cy<27;cy+=3)for(int lx=0;lx<5;lx++)for(int lz=0;lz<5;lz++){
            // wall marks the middle three cells of the two tower sides facing the castle interior,
            // and those cells get no bricks.
            bool edge=lx==0||lx==4||lz==0||lz==4,wall=edge&&(ox==0?lx==4&&lz is>=1 and<=3:lx==0&&lz is>=1 and<=3)||(oz==0?lz==4&&lx is>=1 and<=3:lz==0&&lx is>=1 and<=3);if(edge&&(!wall||cy>=27))castle.P("3005",194,ox+lx,cy,oz+lz);
        }
        for(int lx=0;lx<5;lx++)for(int lz=0;lz<5;lz++){if(lx==0||lx==4||lz==0||lz==4)castle.P("3024",194,ox+lx,27,oz+lz);}
        castle.Floor(ox,oz,5,5,28,194);
        // Battlement bricks go only on edge cells where lx+lz is even, leaving alternating gaps.
        for(int lx=0;lx<5;lx++)for(int lz=0;lz<5;lz++){if(lx==0||lx==4||lz==0||lz==4)if((lx+lz&1)==0)castle.P("3005",194,ox+lx,29,oz+lz);}
        }
        // Wall crenellations at layer 15, every second stud from 6 to 18 between the towers.
        for(int x=6;x<19;x+=2){castle.P("3005",194,x,15,0);castle.P("3005",194,x,15,23);}
        for(int z=6;z<19;z+=2){castle.P("3005",194,0,15,z);castle.P("3005",194,23,15,z);}
        list.Add(castle.Done("castle","Kasteel met vier torens","Gebouwen","Een compleet kasteel met twee open poorten, binnenplaats, trap en beloopbare weergang. Bewerkbaar per onderdeel."));

        return list.AsReadOnly();
    }
}
