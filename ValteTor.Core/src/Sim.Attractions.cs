/*
 * Places landmark attractions in the world and keeps them as a list of sites. Each site has an
 * entrance position, a base corner and a quarter-turn rotation. EnsureWorldAttractions fills in
 * missing sites in one of two ways: it searches candidate spots near the spawn (or along the train
 * track for the station), or, in Parts layouts 2 and up, it uses a fixed city plan. Every change
 * to the list goes through WorldAttractionsChanged, which bumps a version counter and republishes
 * the footprints to the world as stamped edit areas. Sites round-trip through "worldAttraction"
 * save lines, waypoint arrival and hint text find sites by position or name, and figure-collection
 * progress is reported as bit counts over a found mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
namespace ValteTor.Core;
public sealed partial class Simulation
{
    /// <summary>
    /// Throws when the id has no definition. The local entrance offset is chosen per id; ids not
    /// listed use the brick set's Front plus 2, or 11 when the set is not found. Each quarter turn
    /// maps (lx,lz) to (-lz,lx), so eiffel's (0,11) becomes (-11,0) at turn 1 and (0,-11) at turn
    /// 2. The entrance is the block centre (+.5), one block above the base, except for the station,
    /// which sits at base height.
    /// </summary>
    internal static WorldAttractionSite MakeWorldAttractionSite(string id,int x,int y,int z,int turn)
    {var d=AttractionDefinitions.First(d=>d.id==id);var(lx,lz)=id switch{"eiffel"=>(0,11),"ski"=>(9,19),"park"=>(0,20),"pool"=>(0,15),"station"=>(3,0),"lighthouse"=>(0,7),"observatory"=>(0,9),"pavilion"=>(0,9),"mushroom"=>(0,8),"archhall"=>(0,13),"workshop"=>(-6,10),"brickhome"=>(0,15),"brickpark"=>(0,23),"brickice"=>(0,19),"brickairport"=>(0,21),"brickfire"=>(0,17),"brickpolice"=>(0,17),"bricktrain"=>(0,19),"brickspace"=>(0,21),"brickheli"=>(0,21),"brickski"=>(0,25),"brickrace"=>(0,27),"brickshops"=>(0,21),"brickdisco"=>(0,21),"brickbowling"=>(0,23),"brickarchery"=>(0,21),_=>(0,(BrickWorldSets.Find(id)?.Front??9)+2)};for(int q=turn&3;q!=0;q--){(lx,lz)=(-lz,lx);}return new(id,d.name,new Vector3(x+lx+.5f,y+(id=="station"?0:1),z+lz+.5f),x,y,z,turn&3);}
    internal void ReplaceWorldAttractions(IReadOnlyList<WorldAttractionSite> sites){_worldAttractions.Clear();_worldAttractions.AddRange(sites);WorldAttractionsChanged();}
    /// <summary>
    /// Publishes the emptied list before raising the flag. While the flag is on,
    /// EnsureBrickCityAttractions skips lots that cover saved edits.
    /// </summary>
    internal void BeginWorldAttractionsLoad(){_worldAttractions.Clear();WorldAttractionsChanged();_loadingWorldAttractions=true;}
    private void WorldAttractionsChanged()
    {
        _worldAttractionsVersion++;
        // Only x/z footprints are published. Each one uses the shape for that site's own rotation,
        // so the protected area turns with the building.
        World.SetStampedEditAreas(_worldAttractions.Select(site =>
        {
            var s=GetAttractionShape(site.Id,site.QuarterTurns);
            return(site.X+s.MinX,site.Z+s.MinZ,site.X+s.MaxX,site.Z+s.MaxZ);
        }).ToArray());
    }
    /// <summary>
    /// Writes the base corner (BaseY), not the entrance. On reload, MakeWorldAttractionSite
    /// rebuilds the entrance from these five fields.
    /// </summary>
    public IEnumerable<KeyValuePair<string,string>> SaveWorldAttractionLines(){foreach(var s in _worldAttractions)yield return new("worldAttraction",FormattableString.Invariant($"{s.Id}|{s.X}|{s.BaseY}|{s.Z}|{s.QuarterTurns}"));}
    /// <summary>
    /// Returns false for any of these: another key (compared case-insensitively), a null value,
    /// more than 100 characters, other than five fields, an unknown id or one outside this edition,
    /// an id already loaded, a non-integer field, a turn outside 0–3, or a rotated footprint with
    /// either corner outside the world. Each accepted line republishes the edit areas right away.
    /// </summary>
    public bool ReadWorldAttractionLine(string key,string? value){if(!string.Equals(key,"worldAttraction",StringComparison.OrdinalIgnoreCase)||value is null||value.Length>100)return false;var p=value.Split('|');if(p.Length!=5||!IsKnownWorldAttractionId(p[0])||!AttractionBelongsToEdition(p[0])||_worldAttractions.Any(s=>s.Id==p[0]))return false;if(!int.TryParse(p[1],out int x)||!int.TryParse(p[2],out int y)||!int.TryParse(p[3],out int z)||!int.TryParse(p[4],out int q)||q is<0 or>3)return false;var shape=GetAttractionShape(p[0],q);if(!World.InBounds(x+shape.MinX,y+shape.MinY,z+shape.MinZ)||!World.InBounds(x+shape.MaxX,y+shape.MaxY,z+shape.MaxZ))return false;_worldAttractions.Add(MakeWorldAttractionSite(p[0],x,y,z,q));WorldAttractionsChanged();return true;}
    /// <summary>
    /// Yields offsets in search order. In the first 64 candidates, each group of four shares radius
    /// candidate/4 (0–15), which steps 64 blocks along z away from the origin; a preferredZ of 0
    /// counts as positive. Within a group, the four slots shift x by 0, +72 or −72, or shift z by
    /// +72. Example: preferred (10,−20), candidate 5 gives radius 1, slot 1, so (82,−84).
    /// </summary>
    private static IEnumerable<(int x,int z)> AttractionCandidateOffsets(int preferredX,int preferredZ)
    {
        for(int candidate=0;candidate<64;candidate++)
        {
            int radius=candidate/4;
            int offsetX=(candidate%4)switch{1=>72,2=>-72,_=>0};
            yield return(preferredX+offsetX,preferredZ+(candidate%4==3?72:0)+(preferredZ<0?-1:1)*radius*64);
        }
        // Square rings of radius 1–12 at 64-block spacing give 8·radius points each. Some of these
        // repeat points from the first phase.
        for(int radius=1;radius<=12;radius++)
        {
            // Top and bottom rows include the corners, so the next loop adds only the side columns
            // between them.
            for(int dx=-radius;dx<=radius;dx++)
            {
                yield return(preferredX+dx*64,preferredZ-radius*64);
                yield return(preferredX+dx*64,preferredZ+radius*64);
            }
            for(int dx=-radius+1;dx<radius;dx++)
            {
                yield return(preferredX-radius*64,preferredZ+dx*64);
                yield return(preferredX+radius*64,preferredZ+dx*64);
            }
        }
    }
    /// <summary>
    /// For the listed raised ids, a column gets foundation only when the rotated shape has a solid
    /// block at local (x,0,z). Every other id fills every column of its footprint.
    /// </summary>
    private static bool AttractionFoundationCoversColumn(string id,AttractionShape shape,int localX,int localZ)
    {
        bool floatingRaisedFoundation=id is "lighthouse"or"observatory"or"pavilion"or"mushroom"or"archhall"or"workshop";
        if(!floatingRaisedFoundation)return true;
        return shape.Cells.TryGetValue((localX,0,localZ),out var floor)&&BlockRegistry.IsSolid(floor);
    }
    public void EnsureWorldAttractions()
    {
        // Returns early on a LAN client, or when every definition of this edition already has a
        // site.
        if(LanClientActive||_worldAttractions.Count==AttractionDefinitions.Count(d=>AttractionBelongsToEdition(d.id)))return;
        // Current edits are collected once and act as protected positions for every placement
        // below.
        var edits=new List<(int x,int y,int z,byte type)>();World.CollectEdits(edits);
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=2){EnsureBrickCityAttractions(edits);return;}
        foreach(var definition in AttractionDefinitions)
        {
            if(!AttractionBelongsToEdition(definition.id)||_worldAttractions.Any(site=>site.Id==definition.id))continue;
            // The station is built beside the track. All track points are tried at forward 0
            // before any are tried at forward 1, and so on up to 3. The first success ends the
            // search; if none succeeds, the station stays missing until the next call.
            if(definition.id=="station")
            {
                bool found=false;
                for(int forward=0;forward<=3 && !found;forward++)
                {
                    for(int i=0;i<TrainTrack.Count;i++)
                    {
                        var p=TrainTrack[i];
                        var distance=p-SpawnPos;
                        // The turn follows the dominant axis of the vector from spawn to track
                        // point: 0 for +X, 2 for −X, 1 for +Z, 3 for −Z. Ties go to X.
                        int turn=Math.Abs(distance.X)>=Math.Abs(distance.Z)?(distance.X>=0?0:2):(distance.Z>=0?1:3);
                        var(offsetX,offsetZ)=turn switch{0=>(forward,0),1=>(0,forward),2=>(-forward,0),_=>(0,-forward)};
                        if(TryPlaceAttraction(definition.id,(int)p.X+offsetX,(int)MathF.Round(p.Y),(int)p.Z+offsetZ,turn,edits)){ found=true;break;}
                    }
                }
                continue;
            }
            foreach(var(dx,dz) in AttractionCandidateOffsets(definition.x,definition.z))
            {
                // Candidate offsets are relative to the spawn.
                int x=(int)SpawnPos.X+dx,z=(int)SpawnPos.Z+dz;
                var shape=GetAttractionShape(definition.id,0);
                // Uses the unrotated shape and keeps the footprint at least one block inside the
                // world edges.
                if(x+shape.MinX<1||z+shape.MinZ<1||x+shape.MaxX>=World.SizeX-1||z+shape.MaxZ>=World.SizeZ-1)continue;
                int minHeight=int.MaxValue,maxHeight=0;
                bool allDry=true;
                // Samples terrain on a grid with step span/4 (at least 1). A span of 10 steps by 2
                // and samples 0,2,…,10. The far edge is sampled only when the step divides the
                // span.
                for(int ox=shape.MinX;ox<=shape.MaxX;ox+=Math.Max(1,(shape.MaxX-shape.MinX)/4))
                for(int oz=shape.MinZ;oz<=shape.MaxZ;oz+=Math.Max(1,(shape.MaxZ-shape.MinZ)/4))
                {
                    int h=Gen.GroundAt(x+ox,z+oz);
                    minHeight=Math.Min(minHeight,h);
                    maxHeight=Math.Max(maxHeight,h);
                    // A site is rejected as soon as any sample is at or below height 35. The land
                    // must also vary by no more than 8 blocks.
                    if(h<=35)allDry=false;
                }
                // The base is set at the highest sampled height, so the foundation only has to
                // fill downward.
                if(allDry&&maxHeight-minHeight<=8)
                {
                    var site=MakeWorldAttractionSite(definition.id,x,maxHeight,z,0);
                    // The ground one block past the far z edge, at the entrance x, must be within
                    // 1 of the base height. A failed check or a failed placement moves on to the
                    // next candidate.
                    if(Math.Abs(maxHeight-Gen.GroundAt((int)site.Position.X,z+shape.MaxZ+1))<=1&&TryPlaceAttraction(definition.id,x,maxHeight,z,0,edits))break;
                }
            }
        }
    }
    /// <summary>
    /// Computes the same lots and coordinates as EnsureBrickCityAttractions, keeping those in
    /// bounds, but changes no world blocks. Returns empty unless the world is Parts edition with
    /// layout 2 or higher.
    /// </summary>
    private IReadOnlyList<WorldAttractionSite> ExpectedBrickCityAttractionSites()
    {
        if(Edition!=WorldEdition.Parts||PartsLayoutVersion<2)return Array.Empty<WorldAttractionSite>();
        var sites=new List<WorldAttractionSite>();
        foreach(var lot in BrickCityPlan.LotsForLayout(PartsLayoutVersion))
        {
            // Lots are shifted by the city plan's centre on x and z and placed at its ground
            // level.
            int x=BrickCityPlan.Centre+lot.X,z=BrickCityPlan.Centre+lot.Z,y=BrickCityPlan.GroundLevel;
            var shape=GetAttractionShape(lot.Id,lot.QuarterTurns);
            if(World.InBounds(x+shape.MinX,y+shape.MinY,z+shape.MinZ)&&World.InBounds(x+shape.MaxX,y+shape.MaxY,z+shape.MaxZ))
                sites.Add(MakeWorldAttractionSite(lot.Id,x,y,z,lot.QuarterTurns));
        }
        return sites;
    }
    /// <summary>
    /// Lots are stamped at fixed plan positions. Unlike TryPlaceAttraction, this path runs no
    /// terrain, gap, player, vehicle or track checks and builds no dirt foundation. Skipped lots
    /// are tried again on the next call.
    /// </summary>
    private void EnsureBrickCityAttractions(List<(int x,int y,int z,byte type)> protectedEdits)
    {
        foreach(var lot in BrickCityPlan.LotsForLayout(PartsLayoutVersion))
        {
            if(_worldAttractions.Any(site=>site.Id==lot.Id))continue;
            int x=BrickCityPlan.Centre+lot.X,z=BrickCityPlan.Centre+lot.Z,y=BrickCityPlan.GroundLevel;
            var shape=GetAttractionShape(lot.Id,lot.QuarterTurns);
            int minX=x+shape.MinX,maxX=x+shape.MaxX,minZ=z+shape.MinZ,maxZ=z+shape.MaxZ;
            // During loading, any saved edit inside the footprint (with no margin) skips the lot,
            // so blocks changed there are not overwritten.
            if(_loadingWorldAttractions&&protectedEdits.Any(edit=>edit.x>=minX&&edit.x<=maxX&&edit.z>=minZ&&edit.z<=maxZ))continue;
            if(!World.InBounds(minX,y+shape.MinY,minZ)||!World.InBounds(maxX,y+shape.MaxY,maxZ))continue;
            World.EnsureArea(minX,minZ,maxX,maxZ);
            foreach(var cell in shape.Cells)World.Set(x+cell.Key.x,y+cell.Key.y,z+cell.Key.z,cell.Value);
            _worldAttractions.Add(MakeWorldAttractionSite(lot.Id,x,y,z,lot.QuarterTurns));
            WorldAttractionsChanged();
        }
    }
    /// <summary>
    /// Checks run in order, and the first failure returns false before any block changes. The
    /// checks are: world bounds, generated baseline in the area, protected edits within 2 blocks,
    /// other sites within 8, any of the four players or animated entities within 3, flying vehicles
    /// within 4, and track within a margin.
    /// </summary>
    private bool TryPlaceAttraction(string id,int x,int y,int z,int turn,List<(int x,int y,int z,byte type)> protectedEdits)
    {
        var shape=GetAttractionShape(id,turn);
        int minX=x+shape.MinX,maxX=x+shape.MaxX,minZ=z+shape.MinZ,maxZ=z+shape.MaxZ;
        if(!World.InBounds(minX,y+shape.MinY,minZ)||!World.InBounds(maxX,y+shape.MaxY,maxZ))return false;
        if(World.HasGeneratedBaselineInArea(minX,minZ,maxX,maxZ))return false;
        if(protectedEdits.Any(e=>e.x>=minX-2&&e.x<=maxX+2&&e.z>=minZ-2&&e.z<=maxZ+2))return false;
        foreach(var existing in _worldAttractions)
        {
            var s=GetAttractionShape(existing.Id,existing.QuarterTurns);
            if(minX<=existing.X+s.MaxX+8&&maxX>=existing.X+s.MinX-8&&minZ<=existing.Z+s.MaxZ+8&&maxZ>=existing.Z+s.MinZ-8)return false;
        }
        foreach(var p in new[]{Player,Player2,Player3,Player4})if(p.Position.X>=minX-3&&p.Position.X<=maxX+3&&p.Position.Z>=minZ-3&&p.Position.Z<=maxZ+3)return false;
        if(Entities.Any(actor=>(actor.Model?.Animated??false)&&actor.Pos.X>=minX-3&&actor.Pos.X<=maxX+3&&actor.Pos.Z>=minZ-3&&actor.Pos.Z<=maxZ+3))return false;
        foreach(var flying in new Vector3[]{AirplanePos,AirplaneTier2Pos,HelicopterPos,RocketPos,BalloonPos})if(flying.X>=minX-4&&flying.X<=maxX+4&&flying.Z>=minZ-4&&flying.Z<=maxZ+4)return false;
        // The station gets a smaller track margin (2 instead of 3) because it is meant to stand
        // beside the track.
        int trackMargin=id=="station"?2:3;
        if(TrainTrack.Any(t=>t.X>=minX-trackMargin&&t.X<=maxX+trackMargin&&t.Z>=minZ-trackMargin&&t.Z<=maxZ+trackMargin))return false;
        World.EnsureArea(minX,minZ,maxX,maxZ);
        int ground=y+(id=="station"?-1:0);
        for(int wx=minX;wx<=maxX;wx++)for(int wz=minZ;wz<=maxZ;wz++)
        {
            if(!AttractionFoundationCoversColumn(id,shape,wx-x,wz-z))continue;
            // Each covered column gets dirt from ground−1 down to max(1, min(ground−6,
            // terrain−1)). With ground 50 and terrain 40, the dirt runs from 49 down to 39, just
            // below the terrain. With terrain 60, it runs from 49 to 44, six blocks. The Max keeps
            // y=0 untouched.
            int lowest=Math.Max(1,Math.Min(ground-6,Gen.GroundAt(wx,wz)-1));
            for(int wy=ground-1;wy>=lowest;wy--)World.Set(wx,wy,wz,BlockType.Dirt);
        }
        // Cells are stamped after the foundation, so shape blocks replace dirt wherever they
        // overlap.
        foreach(var cell in shape.Cells)World.Set(x+cell.Key.x,y+cell.Key.y,z+cell.Key.z,cell.Value);
        _worldAttractions.Add(MakeWorldAttractionSite(id,x,y,z,turn));WorldAttractionsChanged();return true;
    }
    /// <summary>
    /// Returns text when the point is within 1 block (squared distance &lt; 1) of an entrance,
    /// otherwise null. The first match wins, in this order: compact towers and canyon (layout ≥8),
    /// placed sites, quality city buildings and set destinations (≥7), recent sets (≥6), iconic
    /// sets (≥5), then spectacle buildings (≥4).
    /// </summary>
    private string? WorldAttractionWaypointArrival(Vector3 point)
    {
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=8)
        {
            foreach(var tower in BrickCompactCityPlan.Towers)
                if(Vector3.DistanceSquared(tower.Entrance,point)<1f)return $"{tower.Name} · {tower.Description}";
            if(Vector3.DistanceSquared(BrickCompactCityPlan.CanyonEntrance,point)<1f)return "Grand Canyon gevonden · Volg het zandpad naar de getrapte rotslagen en de voetbrug.";
        }
        var site=_worldAttractions.FirstOrDefault(s=>Vector3.DistanceSquared(s.Position,point)<1f);
        // A miss is detected by a null Id on the returned site.
        if(site.Id is not null)return $"{site.Name} · {WorldAttractionHint(site.Name)}";
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=7)
        {
            foreach(var building in BrickQualityCityPlan.ForLayout(PartsLayoutVersion))
                if(Vector3.DistanceSquared(building.Entrance,point)<1f)return $"Stadsset gevonden: {building.Name} · {building.Description}";
            // Destination entrances are derived from each placed parent site. A destination can
            // only match if its parent has been placed.
            foreach(var destination in BrickSetDestinationPlan.All)
                foreach(var parent in _worldAttractions)
                    if(parent.Id==destination.ParentId&&Vector3.DistanceSquared(destination.EntranceFor(parent),point)<1f)
                        return $"{destination.Name} · {destination.Hint}";
        }
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=6)
        {
            foreach(var set in BrickRecentSetPlan.ForLayout(PartsLayoutVersion))
                if(Vector3.DistanceSquared(set.Entrance,point)<1f)return $"Set gevonden: {set.Name} · {set.Description}";
        }
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=5)
        {
            foreach(var set in BrickIconicSetPlan.ForLayout(PartsLayoutVersion))
                if(Vector3.DistanceSquared(set.Entrance,point)<1f)return $"Iconische set gevonden: {set.Name} · {set.Description}";
        }
        if(Edition==WorldEdition.Parts&&PartsLayoutVersion>=4)
        {
            foreach(var building in BrickSpectacleBuildingPlan.ForLayout(PartsLayoutVersion))
                if(Vector3.DistanceSquared(building.Entrance,point)<1f)return $"{building.Name} · {WorldAttractionHint(building.Name)}";
        }
        return null;
    }
    /// <summary>
    /// Fixed names are matched first. Other names fall back to the guide sets for this edition and
    /// layout, then to destination hints for the layout, then to all brick sets. The result is null
    /// if nothing matches.
    /// </summary>
    public string WorldAttractionHint(string name)=>name switch
    {
        "Eiffeltoren"=>"Beklim de trappen naar het uitzichtplatform; kijk uit over jouw wereld.",
        "Skigebied"=>"Beklim de zijtrap en volg de sneeuw- en ijshelling naar beneden.",
        "Pretpark"=>"Zoek het achtbaanstation: X instappen, samen rijden. Stap uit tijdens de stationstop. Probeer ook de springpads.",
        "Achtbaanstation"=>"X instappen tijdens de stationstop. Vier zitplaatsen; de kar wacht even op jullie. C wisselt de camera.",
        "Avonturenzwembad"=>"Loop via de ondiepe trap het water in. Spatie omhoog zwemmen, Ctrl omlaag.",
        "Avonturenstation"=>"Dit perron ligt aan de treinroute. Zoek het treintje op de kaart en stap in met X.",
        "Picknickpark"=>"Neem taart mee, zoek een tafel en ga met X op een bankje zitten.",
        "Ronde vuurtoren"=>"Ga door de ronde ingang en beklim de trap naar het uitzichtplatform bovenin.",
        "Sterrenkoepel"=>"Loop door de ingang en bekijk de ronde sterrenkoepel van binnen en buiten.",
        "Achthoekig paviljoen"=>"Ontdek de acht zijden, open doorgangen en het puntige dak. Neem samen even pauze.",
        "Paddenstoelenhuis"=>"Zoek de deur onder de grote paddenstoelhoed en verken het huisje van binnen.",
        "Booghal"=>"Loop onder de hoge gebogen dakspanten door en kijk hoe de hal is opgebouwd.",
        "L-vormige werkplaats"=>"Loop de werkplaats binnen en ontdek de twee vleugels en de open binnenhoek.",
        _=>BrickWorldSets.ForGuide(Edition,PartsLayoutVersion).FirstOrDefault(s=>s.Name==name)?.Instruction??BrickSetDestinationPlan.ForLayout(PartsLayoutVersion).FirstOrDefault(s=>s.Name==name)?.Hint??BrickWorldSets.All.FirstOrDefault(s=>s.Name==name)?.Instruction,
    };
    public int FiguresTotal=>Models.WorldFigureNames.Length;
    /// <summary>
    /// Each found figure is one set bit in the mask.
    /// </summary>
    public int FiguresFound=>BitOperations.PopCount(FigureFoundMask);
    /// <summary>
    /// The overall collection status and bonus refer to the Disney series only.
    /// </summary>
    public bool FigureCollectionComplete=>FigureSeriesComplete(FigureSeries.Disney);
    public int FigureCollectionBonusStars=>10;
    public bool FigureCollectionBonusGranted=>FigureSeriesBonusGranted(FigureSeries.Disney);
    public string FigureCollectionBonusTitle=>"Figurenkampioen";
    public ulong FigureFoundMask{get;private set;}
    public FigureSeries SelectedFigureSeries{get;private set;}
    public int SelectedFigureSeriesFound=>FigureSeriesFound(SelectedFigureSeries);

    public int SelectedFigureSeriesTotal=>FigureSeriesTotal(SelectedFigureSeries);
    public bool SelectedFigureSeriesComplete=>FigureSeriesComplete(SelectedFigureSeries);
    public bool SelectedFigureSeriesBonusGranted=>FigureSeriesBonusGranted(SelectedFigureSeries);
    public string SelectedFigureSeriesBonusTitle=>FigureSeriesBonusTitle(SelectedFigureSeries);
    /// <summary>
    /// Counts the found bits inside the series mask. For example, found 0b1011 and series 0b0110
    /// give 0b0010, which counts 1.
    /// </summary>
    public int FigureSeriesFound(FigureSeries series)=>BitOperations.PopCount(FigureFoundMask&FigureCatalog.GetSeries(series).Mask);
    public int FigureSeriesTotal(FigureSeries series)=>FigureCatalog.GetSeries(series).Count;
    public bool FigureSeriesComplete(FigureSeries series)=>FigureSeriesFound(series)==FigureSeriesTotal(series);
    /// <summary>
    /// Reads the bonus bit at the position given by the series' enum value.
    /// </summary>
    public bool FigureSeriesBonusGranted(FigureSeries series)=>((_figureSeriesBonusMask>>(int)series)&1UL)!=0;
    public string FigureSeriesBonusTitle(FigureSeries series)=>series switch
    {
        FigureSeries.Nijntje=>"Vriend van Nijntje",
        FigureSeries.Cars=>"Radiator Springs kampioen",
        _=>FigureCollectionBonusTitle
    };
    public void SelectFigureSeries(FigureSeries series)
    {
        // Undefined values and reselecting the current series are ignored. The running hunt stops
        // before the switch, and both collection dirty flags are set.
        if(!Enum.IsDefined(series)||SelectedFigureSeries==series)return;
        StopFigureHunt();
        SelectedFigureSeries=series;
        FigureCollectionDirty=CollectionDirty=true;
    }
    public float LastFigureFoundTimer{get;private set;}
    /// <summary>
    /// Empty when no figure has been recorded. The completion banner comes first, using the default
    /// series value when no completed series is stored. Otherwise it shows a first find or the
    /// encounter count.
    /// </summary>
    public string LastFigureFoundTitle=>string.IsNullOrEmpty(LastFigureFound)?"":
        _lastFoundGrantedCompletionBonus?$"Spaarkaart compleet! {FigureSeriesBonusTitle(_lastCompletedFigureSeries.GetValueOrDefault())} · +{FigureCollectionBonusStars} ⭐":
        _lastFigureEncounterCount<=1?$"{LastFigureFound} gevonden!":$"{LastFigureFound} · voor de {_lastFigureEncounterCount}e keer ontmoet!";
    public int FigureLastFinderSlot{get;private set;}public int FigureFoundEventSequence{get;private set;}
    public List<NetFigureFinder> CaptureLocalFigureFinders()
    {
        // Only local slots 2–4 are added, and only when active. Capacity is LocalPlayers−1 clamped
        // to 0–3. Each entry records the slot number, position, and camera yaw and pitch.
        var finders=new List<NetFigureFinder>(Math.Clamp(LocalPlayers-1,0,3));
        if(IsLocalPlayerActive(2))finders.Add(new((byte)2,Player2.Position,Camera2.Yaw,Camera2.Pitch));
        if(IsLocalPlayerActive(3))finders.Add(new((byte)3,Player3.Position,Camera3.Yaw,Camera3.Pitch));
        if(IsLocalPlayerActive(4))finders.Add(new((byte)4,Player4.Position,Camera4.Yaw,Camera4.Pitch));
        return finders;
    }
}
