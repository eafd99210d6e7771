/*
 * Describes every circuit device kind as static data and geometry. It holds a positional table of
 * names, Dutch help texts and icon blocks, a packed integer form of kind, quarter-turn rotation
 * and span choice, and functions that turn a CircuitDeviceView into world-space points and boxes.
 * Every shape is written in a local frame where the device faces +Z and the origin is the floor
 * centre of its block cell, and Box then rotates and translates it. Envelope gives one bounding
 * box per device, and Geometry yields the animated parts driven by Progress, Span, Phase and
 * Powered. RailPath and the factory, rocket and projectile helpers give points that follow the
 * same origin and rotation rules.
 */
using System;
using System.Collections.Generic;
using Numerics = System.Numerics;
namespace ValteTor.Core;
public static class CircuitDevices
{
    /// <summary>
    /// Equals the number of entries in Definitions (38). Encode, Decode and ValidView reject any
    /// kind whose byte value is Count or higher.
    /// </summary>
    public const int Count = 38;
    /// <summary>
    /// Rails are centred this far either side of the track centre line. The straight rails span x
    /// ±.345 to ±.455, centred on ±.4, and the corner rails use radii 2∓.4, which gives 1.6 and
    /// 2.4.
    /// </summary>
    public const float RailHalfGauge = .4f;
    public const int MaxDevices = 2048;
    /// <summary>
    /// Encoded values store an index 0–2 into this array, while a CircuitDeviceView carries the
    /// span value itself (2, 4 or 6). ValidView checks the value with Array.IndexOf.
    /// </summary>
    public static readonly int[] Spans = { 2, 4, 6 };
    /// <summary>
    /// Entries are positional, because Definition indexes this list by the kind's byte value. Entry
    /// n must therefore belong to the kind whose numeric value is n, and a new kind needs its entry
    /// at the matching position and a matching Count.
    /// </summary>
    public static IReadOnlyList<CircuitDeviceDefinition> Definitions { get; } = Array.AsReadOnly(new[]
    {
        D(CircuitDeviceKind.SecretBookshelf,"Geheime kast","De boekenkast schuift opzij en onthult een doorgang.","AAN opent de geheime doorgang. UIT schuift de kast terug.",BlockType.Bookshelf),
        D(CircuitDeviceKind.Portcullis,"Ophaalpoort","Een echte traliepoort schuift omhoog.","AAN hijst de poort. UIT sluit veilig; iemand in de doorgang houdt hem tegen.",BlockType.StoneBricks),
        D(CircuitDeviceKind.Door,"Schuifdeur","Twee deurhelften schuiven uit elkaar.","AAN opent. UIT sluit pas wanneer de doorgang vrij is.",BlockType.Deur),
        D(CircuitDeviceKind.Drawbridge,"Ophaalbrug","Een brug met losse dekdelen gaat echt omhoog.","AAN laat de brug zakken. UIT wacht tot iedereen van het dek is en haalt hem dan op.",BlockType.OakPlanks),
        D(CircuitDeviceKind.Conveyor,"Rolband","Een lange band vervoert iedereen die erop staat.","AAN rijdt de band in de richting van de pijlen. Draai bij het bouwen.",BlockType.BandNoord),
        D(CircuitDeviceKind.BombLauncher,"Bomkanon","Vuurt een bom af die na een korte vlucht blokken opblaast.","UIT en opnieuw AAN vuurt één bom. Houd de landingsplek vrij van je bouwwerken.",BlockType.Bom),
        D(CircuitDeviceKind.RocketPad,"Raketplatform","Telt af, lanceert een raket, laat hem landen en herlaadt.","UIT en AAN lanceert één vlucht. Geef de raket boven het platform ruimte.",BlockType.GiftBox),
        D(CircuitDeviceKind.Elevator,"Platformlift","Een echt liftdek neemt je mee omhoog en omlaag.","Stap op het dek. AAN omhoog, UIT omlaag. Een laag plafond stopt de lift.",BlockType.Lift),
        D(CircuitDeviceKind.MovingPlatform,"Veerpontdek","Een stevig dek vaart heen en terug boven grond of water.","Stap op het dek: AAN naar de overkant, UIT terug. Kies de afstand in instellingen.",BlockType.Berken),
        D(CircuitDeviceKind.RetractableBridge,"Uitschuifbrug","Een loopbrug schuift uit zijn steun naar de overkant.","AAN schuift de brug uit. UIT wacht tot iedereen van het dek is en trekt hem dan in.",BlockType.StoneBricks),
        D(CircuitDeviceKind.FloorHatch,"Vloerluik","Een vloerluik schuift opzij en opent een schacht.","AAN opent het luik. UIT sluit; niemand wordt in het luik opgesloten.",BlockType.Luik),
        D(CircuitDeviceKind.TrapFloor,"Valvloer","Twee vloerhelften openen een echte valkuil.","AAN trekt de vloer weg. Bouw zelf een veilige landing onder de valvloer.",BlockType.WoolRed),
        D(CircuitDeviceKind.RotatingPlatform,"Draaischijf","Een draaischijf neemt spelers langzaam mee rond.","Stap erop. AAN draait de schijf, UIT stopt hem.",BlockType.Schaakbord),
        D(CircuitDeviceKind.Piston,"Duwer","Een mechanische kop schuift naar voren en duwt spelers veilig.","AAN duwt. UIT trekt de kop terug. Een muur of speler zonder uitweg stopt hem.",BlockType.Koper),
        D(CircuitDeviceKind.Fan,"Ventilator","Een draaiende ventilator geeft een verticale luchtstroom.","AAN blaast je omhoog. Bouw geen vloer midden in de luchtstroom.",BlockType.Ventilator),
        D(CircuitDeviceKind.Springboard,"Springplank","Een ingeschakelde veer schiet spelers omhoog.","AAN zet de veer klaar. Stap erop voor een grote sprong.",BlockType.Springpad),
        D(CircuitDeviceKind.WaterPump,"Waterpomp","Pompt één waterblok per seconde uit zijn uitlaat.","AAN vult lege vakken voor de pomp. Bouw een bak; UIT stopt de toevoer.",BlockType.Water),
        D(CircuitDeviceKind.Drain,"Afvoerpomp","Verwijdert water in een korte strook voor de pomp.","AAN voert één waterblok per seconde af. Kies de lengte van de strook in instellingen.",BlockType.Koper),
        D(CircuitDeviceKind.BubbleLift,"Bellenlift","Een bellenkolom tilt zwemmers omhoog door water.","Plaats onder water. AAN tilt zwemmers omhoog; op land gebeurt niets.",BlockType.Badeend),
        D(CircuitDeviceKind.WindTunnel,"Windtunnel","Een horizontale luchtstroom duwt je door een parcours.","AAN blaast voorwaarts. Draai de tunnel om de richting te kiezen.",BlockType.Cloud),
        D(CircuitDeviceKind.Magnet,"Metaalmagneet","Verplaatst losse koperen en gouden blokken naar zijn opvangvak.","Leg koper of goud in de strook voor de magneet. AAN trekt één blok tegelijk naar de opvang.",BlockType.Koper),
        D(CircuitDeviceKind.Alarm,"Alarmbel","Een alarm geeft elke twee seconden een hoorbare waarschuwing.","AAN laat de bel klinken. Koppel een bewegingsmelder voor een deurbelalarm.",BlockType.Deurbel),
        D(CircuitDeviceKind.Beacon,"Lichtbaken","Een helder baken markeert een plek op je kompas.","AAN toont het baken. Gebruik het als bestemming of vuurtoren.",BlockType.Gloeiblok),
        D(CircuitDeviceKind.MusicBox,"Muziekmachine","Speelt stap voor stap een vrolijke melodie.","AAN speelt een melodie. UIT pauzeert. Probeer een knop of timer.",BlockType.Muziekdoos),
        D(CircuitDeviceKind.ConfettiCannon,"Confettikanon","Schiet elke paar seconden een kleurige confettiregen.","AAN start het feestje. UIT stopt. Confetti verandert je bouwwerken niet.",BlockType.Confetti),
        D(CircuitDeviceKind.FireworkLauncher,"Vuurwerkkanon","Lanceert één vuurwerkpijl met een kleurige knal.","UIT en AAN vuurt één pijl. Geef de pijl ruimte boven het kanon.",BlockType.Sterrentrofee),
        D(CircuitDeviceKind.Teleporter,"Teleportplaat","Verbindt twee ingeschakelde teleportplaten.","Bouw twee platen en zet ze AAN. Stap erop om naar de andere plaat te reizen.",BlockType.Rainbow),
        D(CircuitDeviceKind.FruitCollector,"Fruitvanger","Verzamelt gevallen fruit en voert het naar voren.","AAN raapt fruit op binnen de ingestelde afstand. Uitgang: twee vakken voor de pijl.",BlockType.Appelboom),
        D(CircuitDeviceKind.FruitFeeder,"Fruitinvoer","Haalt vruchten uit een kist en legt ze op de productielijn.","Kist twee vakken achter de pijl. AAN voert fruit naar de uitgang twee vakken vooruit.",BlockType.Kist),
        D(CircuitDeviceKind.FruitSorter,"Fruitsorteerder","Stuurt watermeloenen naar rechts en ander fruit rechtdoor.","Invoer twee vakken achter de pijl. Meloenen rechts; appels, sinaasappels en aardbeien vooruit.",BlockType.Meloenplant),
        D(CircuitDeviceKind.FruitLift,"Fruitlift","Tilt echte vruchten op en voert ze bovenaan af.","Invoer twee vakken achter. Uitgang twee vakken voor, 2/4/6 vakken hoger. AAN laat de lift werken.",BlockType.Lift),
        D(CircuitDeviceKind.FruitMixer,"Fruitmenger","Een draaiende mengarm voert vruchten door naar kist of bakkerij.","Invoer achter, uitgang voor: telkens twee vakken. Een bakkerij aan de uitgang bakt automatisch bij drie vruchten.",BlockType.FruitBakkerij),
        D(CircuitDeviceKind.FruitPress,"Fruitpers","Een bewegende pers verwerkt vruchten voor de volgende stap.","AAN beweegt de pers en voert fruit door. Invoer twee vakken achter, uitgang twee vakken voor.",BlockType.Koper),
        D(CircuitDeviceKind.FruitPacker,"Fruitverpakker","Pakt vruchten van de lijn en bergt ze netjes op.","Invoer twee vakken achter. Zet een kist of bakkerij twee vakken voor de pijl; een volle kist stopt veilig.",BlockType.Kist),
        D(CircuitDeviceKind.TrainLoader,"Treinlader","Laadt en lost fruit bij een stilstaande trein.","Trein binnen 4,5 meter. Kist achter laadt de trein; kist of bakkerij voor lost de trein. Kies één kant.",BlockType.Kist),
        D(CircuitDeviceKind.RailStraight,"Rijspoor recht","Bouw een echte rijroute voor je trein met kist.","Plaats spoorstukken op dezelfde hoogte, met hun midden vier vakken uit elkaar. Shift+rechtsklik toont de aansluitingen.",BlockType.Stone),
        D(CircuitDeviceKind.RailCorner,"Rijspoor bocht","Een echte spoorbocht van achter naar rechts.","Verbind de bocht met rechte stukken of andere bochten. Draai met Shift+rechtsklik; aansluitingen staan twee vakken van het midden.",BlockType.Koper),
        D(CircuitDeviceKind.FreightTrain,"Trein met kist","Bouw je eigen bestuurbare trein op een recht spoorstuk.","Sluit je eigen spoor aan op vier vakken afstand. X = instappen, W/S = rijden. De trein stopt aan een open spooreinde. Rechtsklik opent de laadkist.",BlockType.Kist),
    });
    private static CircuitDeviceDefinition D(CircuitDeviceKind k,string n,string d,string h,BlockType i)=>new(k,n,d,h,i);
    /// <summary>
    /// The kind is cast to byte and clamped, so an out-of-range value returns the last entry
    /// instead of throwing. For example, a byte value of 200 clamps to index 37.
    /// </summary>
    public static CircuitDeviceDefinition Definition(CircuitDeviceKind kind)=>Definitions[Math.Clamp((int)(byte)kind,0,Definitions.Count-1)];
    /// <summary>
    /// Packs the kind into bits 0–7, the rotation into bits 8–9 and the span index into bits 10–11.
    /// For example, kind byte 5, rotation 2 and span index 1 give 5 | 512 | 1024 = 1541. Values
    /// that Decode would reject are refused here with an exception.
    /// </summary>
    public static int Encode(CircuitDeviceKind kind,int rotation,int spanIndex){if((byte)kind>=Count||(uint)rotation>3||(uint)spanIndex>=(uint)Spans.Length)throw new ArgumentOutOfRangeException(nameof(kind));return (byte)kind|rotation<<8|spanIndex<<10;}
    /// <summary>
    /// The out values are always filled, even when the result is false, so callers must check the
    /// return value. For example, 1541 unpacks to kind 5, rotation 2 and span index 1. A negative
    /// value, any bit at 12 or higher, a kind ≥ Count or span index 3 all return false. Rotation
    /// needs no check because its two-bit mask always gives 0–3.
    /// </summary>
    public static bool Decode(int value,out CircuitDeviceKind kind,out int rotation,out int spanIndex){kind=(CircuitDeviceKind)(byte)(value&255);rotation=(value>>8)&3;spanIndex=(value>>10)&3;return value>=0&&(value&~0xFFF)==0&&(byte)kind<Count&&spanIndex<Spans.Length;}
    /// <summary>
    /// Checks each field against fixed ranges. X and Z must lie in [0,16384) and Y in [0,600).
    /// Rotation must be 0–3 and Span one of 2, 4 or 6. Progress must be finite and in [0,1], and
    /// Phase must be in [0,4].
    /// </summary>
    public static bool ValidView(CircuitDeviceView v)=>v.X>=0&&v.Z>=0&&v.X<16384&&v.Z<16384&&v.Y>=0&&v.Y<600&&(byte)v.Kind<Count&&(uint)v.Rotation<4&&Array.IndexOf(Spans,v.Span)>=0&&float.IsFinite(v.Progress)&&v.Progress>=0&&v.Progress<=1&&v.Phase>=0&&v.Phase<=4;
    /// <summary>
    /// Uses the horizontal centre of the block cell at its floor height, and every local shape is
    /// measured from this point.
    /// </summary>
    public static Numerics.Vector3 Origin(CircuitDeviceView v)=>new(v.X+.5f,v.Y,v.Z+.5f);
    /// <summary>
    /// Turns a point by quarter turns about the Y axis. Only the low two bits count, so rotation 5
    /// acts as 1. Unit Z goes to (1,0,0) with rotation 1, to (0,0,−1) with rotation 2 and to
    /// (−1,0,0) with rotation 3.
    /// </summary>
    public static Numerics.Vector3 Rotate(Numerics.Vector3 p,int rotation)=>(rotation&3) switch{1=>new(p.Z,p.Y,-p.X),2=>new(-p.X,p.Y,-p.Z),3=>new(-p.Z,p.Y,p.X),_=>p};
    /// <summary>
    /// Local +Z after rotation. The device's front, its factory output and its projectile paths all
    /// use this direction.
    /// </summary>
    public static Numerics.Vector3 Forward(CircuitDeviceView v)=>Rotate(Numerics.Vector3.UnitZ,v.Rotation);
    /// <summary>
    /// A numeric range test, so it covers every kind whose value lies between FruitCollector and
    /// TrainLoader. That includes FruitLift only while the enum keeps these kinds contiguous.
    /// </summary>
    public static bool IsFactory(CircuitDeviceKind kind)=>kind is >=CircuitDeviceKind.FruitCollector and<=CircuitDeviceKind.TrainLoader;
    public static bool IsTransport(CircuitDeviceKind kind)=>kind is CircuitDeviceKind.RailStraight or CircuitDeviceKind.RailCorner or CircuitDeviceKind.FreightTrain;
    /// <summary>
    /// Yields segments+1 points, including both ends, after clamping segments to 1–32. The points
    /// sit at rail-top height .12. A straight piece runs in local z from −2 to 2, so the default 12
    /// segments give 13 points 1/3 apart. A corner follows a radius-2 quarter circle centred at
    /// local (2,−2), from (0,−2) at t=0 to (2,0) at t=1. Both ends therefore lie two units from the
    /// origin, where the next piece joins.
    /// </summary>
    public static IEnumerable<Numerics.Vector3> RailPath(CircuitDeviceView v,int segments=12)
    {segments=Math.Clamp(segments,1,32);for(int i=0;i<=segments;i++){float t=i/(float)segments;Numerics.Vector3 local=v.Kind==CircuitDeviceKind.RailCorner?new(2-2*MathF.Cos(t*MathF.PI/2),.12f,-2+2*MathF.Sin(t*MathF.PI/2)):new(0,.12f,-2+4*t);yield return Origin(v)+Rotate(local,v.Rotation);}}
    /// <summary>
    /// Lies two units behind the origin and .3 up, which is the top of the .3-high slate base that
    /// Geometry gives every factory kind.
    /// </summary>
    public static Numerics.Vector3 FactoryInput(CircuitDeviceView v)=>Origin(v)-Forward(v)*2+new Numerics.Vector3(0,.3f,0);
    /// <summary>
    /// Usually lies two units in front. A FruitSorter given item 21 sends it two units along
    /// rotated local +X instead. A FruitLift raises the point by its Span. For example, a lift at
    /// cell (10,5,10) with rotation 0 and span 4 gives (10.5, 9.3, 12.5), level with the top of the
    /// slate rails at height span to span+.3.
    /// </summary>
    public static Numerics.Vector3 FactoryOutput(CircuitDeviceView v,int item=20){var side=v.Kind==CircuitDeviceKind.FruitSorter&&item==21?Rotate(Numerics.Vector3.UnitX,v.Rotation):Forward(v);return Origin(v)+side*2+new Numerics.Vector3(0,.3f+(v.Kind==CircuitDeviceKind.FruitLift?v.Span:0),0);}
    /// <summary>
    /// Phase 2 raises the point with Progress and phase 3 lowers it with 1−Progress. Any other
    /// phase leaves it resting one unit above the pad. For example, span 6 in phase 2 at progress
    /// .5 gives 1+.5·24 = 13 units up, and the RocketPad envelope reaches Span·4+4.
    /// </summary>
    public static Numerics.Vector3 RocketPosition(CircuitDeviceView v)=>Origin(v)+new Numerics.Vector3(0,1+(v.Phase==2?v.Progress:v.Phase==3?1-v.Progress:0)*v.Span*4,0);
    /// <summary>
    /// Progress counts only in phase 2, so in every other phase the point rests at the muzzle
    /// start. A firework rises straight up by p·(Span·2+4). Other kinds travel that far forward
    /// along an arc of height 1+sin(pπ)·3. For example, with span 4 and p=.5 the point is 6 forward
    /// and 4 up, and it lands 12 forward at height 1.
    /// </summary>
    public static Numerics.Vector3 ProjectilePosition(CircuitDeviceView v){float p=v.Phase==2?v.Progress:0;if(v.Kind==CircuitDeviceKind.FireworkLauncher)return Origin(v)+new Numerics.Vector3(0,1+p*(v.Span*2+4),0);return Origin(v)+Forward(v)*(p*(v.Span*2+4))+new Numerics.Vector3(0,1+MathF.Sin(p*MathF.PI)*3,0);}
    /// <summary>
    /// Rotating both corners can swap which one is smaller, so the component-wise Min and Max
    /// rebuild a valid box. For example, rotation 2 negates x and z. Quarter turns keep the box
    /// axis-aligned, so this result is exact rather than an outer bound.
    /// </summary>
    private static CircuitDeviceBox Box(CircuitDeviceView v,Numerics.Vector3 min,Numerics.Vector3 max,Tile tile,bool solid=true)
    {var a=Rotate(min,v.Rotation);var b=Rotate(max,v.Rotation);var origin=Origin(v);return new(Numerics.Vector3.Min(a,b)+origin,Numerics.Vector3.Max(a,b)+origin,tile,solid);}
    /// <summary>
    /// Gives one box that encloses every part the device can reach at any Progress. Span-dependent
    /// kinds grow with Span, and all envelopes use Tile.Stone.
    /// </summary>
    public static CircuitDeviceBox Envelope(CircuitDeviceView v)
    {
        // Kinds without a case below keep this default, which reaches further forward (z 1.6) than
        // back (−.75) so that front parts such as launcher barrels fit inside.
        var min=new Numerics.Vector3(-1.6f,0,-.75f);var max=new Numerics.Vector3(1.6f,2.4f,1.6f);
        // The cabinet slides up to 3.1 along +X, so the box extends to 4.75 on that side only.
        switch(v.Kind){case CircuitDeviceKind.SecretBookshelf:min=new(-1.65f,0,-.4f);max=new(4.75f,3.2f,.4f);break;
        case CircuitDeviceKind.Portcullis:min=new(-1.7f,0,-.4f);max=new(1.7f,6.3f,.4f);break;
        case CircuitDeviceKind.Door:min=new(-3.2f,0,-.4f);max=new(3.2f,3.2f,.4f);break;
        // The deck hinges at the front edge. It needs both Span of height while raised and Span of
        // depth while lowered.
        case CircuitDeviceKind.Drawbridge:min=new(-1.6f,0,-.5f);max=new(1.6f,v.Span+.5f,v.Span+.5f);break;
        case CircuitDeviceKind.Conveyor:min=new(-1.25f,0,-.95f);max=new(1.25f,.7f,v.Span+.95f);break;
        case CircuitDeviceKind.Elevator:min=new(-1.7f,0,-1.7f);max=new(1.7f,v.Span+2.8f,1.7f);break;
        case CircuitDeviceKind.MovingPlatform:min=new(-1.55f,0,-1.55f);max=new(1.55f,.6f,v.Span+1.55f);break;
        case CircuitDeviceKind.RetractableBridge:min=new(-1.3f,0,-.6f);max=new(1.3f,.7f,v.Span+.5f);break;
        case CircuitDeviceKind.FloorHatch:min=new(-1.5f,0,-1.5f);max=new(4.6f,.7f,1.5f);break;
        case CircuitDeviceKind.TrapFloor:min=new(-3.1f,0,-1.5f);max=new(3.1f,.7f,1.5f);break;
        case CircuitDeviceKind.RotatingPlatform:min=new(-1.5f,0,-1.5f);max=new(1.5f,.7f,1.5f);break;
        case CircuitDeviceKind.Piston:min=new(-.7f,0,-.6f);max=new(.7f,1.1f,v.Span+1);break;
        // Tall enough for RocketPosition's peak of Span·4+1 plus the rocket above it.
        case CircuitDeviceKind.RocketPad:min=new(-1.3f,0,-1.3f);max=new(1.3f,v.Span*4+4,1.3f);break;
        case CircuitDeviceKind.Teleporter:min=new(-1.25f,0,-1.25f);max=new(1.25f,.4f,1.25f);break;
        case CircuitDeviceKind.FruitCollector or CircuitDeviceKind.FruitFeeder or CircuitDeviceKind.FruitSorter or CircuitDeviceKind.FruitMixer or CircuitDeviceKind.FruitPress or CircuitDeviceKind.FruitPacker or CircuitDeviceKind.TrainLoader:min=new(-1.1f,0,-1.45f);max=new(1.1f,2.05f,1.45f);break;
        case CircuitDeviceKind.FruitLift:min=new(-1.1f,0,-1.45f);max=new(1.1f,v.Span+2.05f,1.45f);break;
        case CircuitDeviceKind.RailStraight:min=new(-.85f,0,-2);max=new(.85f,.13f,2);break;
        // Covers the quarter turn from the back joint at z −2 to the right joint at x 2, plus the
        // rail and sleeper width.
        case CircuitDeviceKind.RailCorner:min=new(-.85f,0,-2);max=new(2,.13f,.85f);break;
        case CircuitDeviceKind.FreightTrain:min=new(-.85f,0,-2);max=new(1.65f,1.25f,2);break;}
        return Box(v,min,max,Tile.Stone);
    }
    /// <summary>
    /// Yields boxes that are already in world space. Progress sets the movement, and Span sets
    /// lengths and travel distances. A kind outside these cases yields nothing. Boxes created with
    /// solid false are decoration only.
    /// </summary>
    public static IEnumerable<CircuitDeviceBox> Geometry(CircuitDeviceView v)
    {
        // Progress is clamped again here, so a view that bypasses ValidView cannot push parts
        // beyond the envelope.
        float p=Math.Clamp(v.Progress,0,1);float span=v.Span;
        CircuitDeviceBox B(Numerics.Vector3 a,Numerics.Vector3 b,Tile t,bool solid=true)=>Box(v,a,b,t,solid);
        switch (v.Kind)
        {
            // A freight train also draws its own straight track, which keeps it connectable to
            // rails like a RailStraight.
            case CircuitDeviceKind.RailStraight: case CircuitDeviceKind.FreightTrain:
                yield return B(new(-.455f,.07f,-2),new(-.345f,.12f,2),Tile.Koper);
                yield return B(new(.345f,.07f,-2),new(.455f,.12f,2),Tile.Koper);
                // Seven sleepers spaced .6 apart, centred at z −1.8 through 1.8.
                for (int i=0;i<7;i++){float z=-1.8f+i*.6f;yield return B(new(-.85f,0,z-.1f),new(.85f,.065f,z+.1f),Tile.Planks);}
                // Adds a deck on the right side (x .8–1.6) and an upright post to the track.
                if(v.Kind==CircuitDeviceKind.FreightTrain){yield return B(new(.8f,0,-.8f),new(1.6f,.14f,.8f),Tile.StoneBricks);yield return B(new(1.3f,.14f,-.35f),new(1.42f,1.2f,-.23f),Tile.Planks);}
                break;
            case CircuitDeviceKind.RailCorner:
                // Each rail is a quarter circle of 16 chords, each π/32 wide, with the inner rail
                // at radius 1.6 and the outer at 2.4. Each chord becomes an axis-aligned box
                // around its two endpoints, padded by .055 and clamped to the corner envelope.
                for(int line=0;line<2;line++){float radius=line==0?1.6f:2.4f;for(int i=0;i<16;i++){float a0=i*MathF.PI/32,a1=(i+1)*MathF.PI/32;float x0=2-radius*MathF.Cos(a0),z0=-2+radius*MathF.Sin(a0),x1=2-radius*MathF.Cos(a1),z1=-2+radius*MathF.Sin(a1);yield return B(new(MathF.Max(-.85f,MathF.Min(x0,x1)-.055f),.07f,MathF.Max(-2,MathF.Min(z0,z1)-.055f)),new(MathF.Min(2,MathF.Max(x0,x1)+.055f),.12f,MathF.Min(.85f,MathF.Max(z0,z1)+.055f)),Tile.Koper);}}
                // Six sleepers centred on radius 2 at angles (i+.5)·π/12. Each reaches .82 along
                // the radial direction, and its box covers that extent clamped to the envelope.
                for(int i=0;i<6;i++){float a=(i+.5f)*MathF.PI/12,x=2-2*MathF.Cos(a),z=-2+2*MathF.Sin(a),dx=.82f*MathF.Cos(a),dz=-.82f*MathF.Sin(a);yield return B(new(MathF.Max(-.85f,x-MathF.Abs(dx)-.05f),0,MathF.Max(-2,z-MathF.Abs(dz)-.05f)),new(MathF.Min(2,x+MathF.Abs(dx)+.05f),.065f,MathF.Min(.85f,z+MathF.Abs(dz)+.05f)),Tile.Planks);}
                break;
            case CircuitDeviceKind.SecretBookshelf:
                // At full Progress the cabinet slides 3.1 along +X, clear of the doorway.
                float cabinet=p*3.1f;yield return B(new(-1.5f+cabinet,0,-.25f),new(1.5f+cabinet,3,.25f),Tile.Planks);
                // Three rows of eight books on the front face, moving with the cabinet, with
                // colours cycling white, blue and red by book%3.
                for(int row=0;row<3;row++)for(int book=0;book<8;book++)yield return B(new(-1.37f+cabinet+book*.35f,.25f+row*.88f,.25f),new(-1.1f+cabinet+book*.35f,.83f+row*.88f,.31f),book%3==0?Tile.WoolWhite:book%3==1?Tile.WoolBlue:Tile.WoolRed,false);
                break;
            case CircuitDeviceKind.Portcullis:
                // The two posts and the lintel stay fixed. The lintel starts at height 6, so the
                // gate can rise with its top at most 6.1.
                yield return B(new(-1.7f,0,-.3f),new(-1.45f,6.2f,.3f),Tile.StoneBricks);yield return B(new(1.45f,0,-.3f),new(1.7f,6.2f,.3f),Tile.StoneBricks);yield return B(new(-1.7f,6,-.3f),new(1.7f,6.25f,.3f),Tile.StoneBricks);
                // The gate panel, seven bars and a crossbar all rise together by up to 3.1.
                float y=p*3.1f;yield return B(new(-1.45f,y,-.1f),new(1.45f,y+3,.1f),Tile.Glass);for(int i=0;i<7;i++)yield return B(new(-1.4f+i*.45f,y,-.13f),new(-1.3f+i*.45f,y+3,.13f),Tile.Koper);yield return B(new(-1.45f,y+1,-.14f),new(1.45f,y+1.13f,.14f),Tile.Koper);
                break;
            case CircuitDeviceKind.Door:
                // At p=0 the halves meet at x=0. At p=1 they span −3.1..−1.6 and 1.6..3.1, inside
                // the ±3.2 envelope.
                yield return B(new(-1.5f-p*1.6f,0,-.16f),new(-p*1.6f,3,.16f),Tile.Planks);yield return B(new(p*1.6f,0,-.16f),new(1.5f+p*1.6f,3,.16f),Tile.Planks);
                break;
            case CircuitDeviceKind.Drawbridge:
                // The lift angle is (1−p)·.47π, so at p=0 the deck stands almost upright (about
                // 85°) and at p=1 it lies flat. The deck is Span·3 segments of 1/3 each, so span 4
                // gives 12 segments and a deck 4 long.
                float lift=(1-p)*MathF.PI*.47f;for(int i=0;i<span*3;i++){float z0=i/3f,z1=(i+1)/3f;yield return B(new(-1.25f,.12f+z0*MathF.Sin(lift),z0*MathF.Cos(lift)),new(1.25f,.38f+z1*MathF.Sin(lift),z1*MathF.Cos(lift)+.03f),Tile.Planks);}yield return B(new(-1.5f,0,-.45f),new(1.5f,.45f,.1f),Tile.StoneBricks);
                break;
            case CircuitDeviceKind.Conveyor:
                // The bed is Span+1.88 long, with Span+1 non-solid stripes at whole-unit z
                // positions.
                yield return B(new(-1.2f,0,-.94f),new(1.2f,.3f,span+.94f),Tile.Slate);for(int i=0;i<=span;i++)yield return B(new(-1.12f,.3f,i-.15f),new(1.12f,.34f,i+.1f),Tile.Koper,false);
                break;
            case CircuitDeviceKind.Elevator:
                // The two posts stand at the back corners, and the deck starts at z −1.3 so it
                // clears them while rising to p·Span.
                yield return B(new(-1.55f,0,-1.55f),new(-1.35f,span+2.6f,-1.35f),Tile.Koper);yield return B(new(1.35f,0,-1.55f),new(1.55f,span+2.6f,-1.35f),Tile.Koper);yield return B(new(-1.5f,p*span,-1.3f),new(1.5f,p*span+.3f,1.5f),Tile.Planks);
                break;
            case CircuitDeviceKind.MovingPlatform:
                // The whole deck shifts forward by p·Span.
                yield return B(new(-1.5f,0,-1.5f+p*span),new(1.5f,.3f,1.5f+p*span),Tile.BerkenSide);
                break;
            case CircuitDeviceKind.RetractableBridge:
                // Only the far edge moves, so the walkway grows from .6 long to Span+.6.
                yield return B(new(-1.25f,0,-.5f),new(1.25f,.3f,.1f+p*span),Tile.StoneBricks);
                break;
            case CircuitDeviceKind.FloorHatch:
                // The hatch slides 3.1 along +X, which is why the FloorHatch envelope is
                // one-sided.
                yield return B(new(-1.45f+p*3.1f,0,-1.45f),new(1.45f+p*3.1f,.24f,1.45f),Tile.Planks);
                break;
            case CircuitDeviceKind.TrapFloor:
                // The two halves part like the door, 1.6 each way.
                yield return B(new(-1.45f-p*1.6f,0,-1.45f),new(-p*1.6f,.24f,1.45f),Tile.WoolRed);yield return B(new(p*1.6f,0,-1.45f),new(1.45f+p*1.6f,.24f,1.45f),Tile.WoolRed);
                break;
            case CircuitDeviceKind.RotatingPlatform:
                yield return B(new(-1.45f,0,-1.45f),new(1.45f,.3f,1.45f),Tile.Schaakbord);
                // The base does not move. Four gold markers at radius 1 show the turn and complete
                // one full circle as p goes from 0 to 1.
                for(int i=0;i<4;i++){float a=p*MathF.PI*2+i*MathF.PI/2;yield return B(new(MathF.Sin(a)-.13f,.3f,MathF.Cos(a)-.13f),new(MathF.Sin(a)+.13f,.34f,MathF.Cos(a)+.13f),Tile.Gold,false);}
                break;
            case CircuitDeviceKind.Piston:
                // The rod and head extend forward by p·Span. The head's front edge at Span+.6
                // stays inside the envelope's Span+1.
                yield return B(new(-.65f,0,-.5f),new(.65f,1,.25f),Tile.Slate);yield return B(new(-.18f,.32f,.2f),new(.18f,.68f,.3f+p*span),Tile.Koper);yield return B(new(-.6f,.05f,.25f+p*span),new(.6f,.95f,.6f+p*span),Tile.Planks);
                break;
            case CircuitDeviceKind.RocketPad:
                // Only the pad and two posts are drawn here. RocketPosition gives the rocket's
                // point.
                yield return B(new(-1.2f,0,-1.2f),new(1.2f,.2f,1.2f),Tile.Slate);yield return B(new(-1.15f,.2f,-1.15f),new(-.9f,2.7f,-.9f),Tile.Koper);yield return B(new(.9f,.2f,-1.15f),new(1.15f,2.7f,-.9f),Tile.Koper);
                break;
            case CircuitDeviceKind.Teleporter:
                // The top plate is non-solid and switches to the lit tile while Powered.
                yield return B(new(-1.15f,0,-1.15f),new(1.15f,.2f,1.15f),Tile.Rainbow);yield return B(new(-.95f,.2f,-.95f),new(.95f,.23f,.95f),v.Powered?Tile.LampAanTile:Tile.Stone,false);
                break;
            case CircuitDeviceKind.Fan: case CircuitDeviceKind.Springboard: case CircuitDeviceKind.BubbleLift:
                // These three kinds share one shape, and only the Springboard base tile differs.
                yield return B(new(-.8f,0,-.8f),new(.8f,.25f,.8f),v.Kind==CircuitDeviceKind.Springboard?Tile.SpringpadTile:Tile.WoolYellow);
                yield return B(new(-.55f,.25f,-.55f),new(.55f,.3f,.55f),Tile.Koper,false);
                break;
            case CircuitDeviceKind.WaterPump: case CircuitDeviceKind.Drain:
                // The spout reaches forward to z 1.25, in the device's facing direction.
                yield return B(new(-.55f,0,-.5f),new(.55f,1,.5f),Tile.Koper);yield return B(new(-.18f,.45f,.5f),new(.18f,.8f,1.25f),Tile.Slate);yield return B(new(-.2f,1,-.15f),new(.2f,1.45f,.15f),Tile.WoolBlue);
                break;
            case CircuitDeviceKind.WindTunnel:
                yield return B(new(-.85f,0,-.55f),new(.85f,.35f,.55f),Tile.Slate);yield return B(new(-.75f,.35f,-.35f),new(.75f,1.6f,.1f),Tile.Glass);
                break;
            case CircuitDeviceKind.Magnet:
                yield return B(new(-.7f,0,-.6f),new(.7f,.3f,.7f),Tile.Slate);
                // A red leg and a blue leg joined by a copper bridge.
                yield return B(new(-.6f,.3f,-.3f),new(-.3f,1.5f,.3f),Tile.WoolRed);yield return B(new(.3f,.3f,-.3f),new(.6f,1.5f,.3f),Tile.WoolBlue);yield return B(new(-.6f,.3f,-.3f),new(.6f,.6f,.3f),Tile.Koper);
                break;
            case CircuitDeviceKind.BombLauncher: case CircuitDeviceKind.ConfettiCannon: case CircuitDeviceKind.FireworkLauncher:
                yield return B(new(-.65f,0,-.65f),new(.65f,.3f,.65f),Tile.Planks);
                // The barrel and muzzle point forward along local +Z, the same direction that
                // ProjectilePosition uses for a bomb's flight.
                yield return B(new(-.36f,.3f,-.2f),new(.36f,.9f,1.25f),Tile.Slate);yield return B(new(-.45f,.9f,.7f),new(.45f,1.15f,1.4f),Tile.Koper);
                // ProjectilePosition already returns a world position, so this .3-wide cube is
                // built directly instead of through B. Passing it through B would rotate and
                // offset it a second time.
                if(v.Phase==2&&v.Kind!=CircuitDeviceKind.ConfettiCannon){var pr=ProjectilePosition(v);yield return new CircuitDeviceBox(pr-new Numerics.Vector3(.15f),pr+new Numerics.Vector3(.15f),v.Kind==CircuitDeviceKind.BombLauncher?Tile.WoolBlue:Tile.LampAanTile,false);}
                break;
            case CircuitDeviceKind.Alarm:
                // The bell is marked solid and changes tile with Powered.
                yield return B(new(-.5f,0,-.5f),new(.5f,.45f,.5f),Tile.Planks);yield return B(new(-.45f,.45f,-.45f),new(.45f,1.15f,.45f),v.Powered?Tile.WoolBlue:Tile.Gold,true);
                break;
            case CircuitDeviceKind.Beacon:
                // The top block shows the lit tile only while Powered.
                yield return B(new(-.5f,0,-.5f),new(.5f,1.7f,.5f),Tile.StoneBricks);yield return B(new(-.7f,1.7f,-.7f),new(.7f,2.2f,.7f),v.Powered?Tile.LampAanTile:Tile.Bookshelf);
                break;
            case CircuitDeviceKind.MusicBox:
                yield return B(new(-.65f,0,-.45f),new(.65f,1,.45f),Tile.Planks);
                // Five non-solid keys on the lid, spaced .23 apart.
                for(int i=0;i<5;i++)yield return B(new(-.55f+i*.23f,1,-.4f),new(-.35f+i*.23f,1.08f,.4f),Tile.WoolWhite,false);
                break;
            case CircuitDeviceKind.FruitCollector:case CircuitDeviceKind.FruitFeeder:case CircuitDeviceKind.FruitSorter:case CircuitDeviceKind.FruitLift:case CircuitDeviceKind.FruitMixer:case CircuitDeviceKind.FruitPress:case CircuitDeviceKind.FruitPacker:case CircuitDeviceKind.TrainLoader:
                yield return B(new(-1.05f,0,-1.4f),new(1.05f,.3f,1.4f),Tile.Slate);
                // Posts and the top plate sit at 1.8, or Span higher for a FruitLift so that its
                // frame matches its raised output.
                float top=v.Kind==CircuitDeviceKind.FruitLift?span+1.8f:1.8f;
                yield return B(new(-1.05f,.3f,-.8f),new(-.88f,top,-.62f),Tile.Koper);yield return B(new(-1.05f,.3f,.62f),new(-.88f,top,.8f),Tile.Koper);
                yield return B(new(.88f,.3f,-.8f),new(1.05f,top,-.62f),Tile.Koper);yield return B(new(.88f,.3f,.62f),new(1.05f,top,.8f),Tile.Koper);
                yield return B(new(-1.05f,top-.12f,-.75f),new(1.05f,top,.75f),Tile.Koper);
                // The two slate rails at height span to span+.3 line up with FactoryOutput's
                // raised point for a FruitLift.
                if(v.Kind==CircuitDeviceKind.FruitLift)yield return B(new(-.85f,span,-1.4f),new(-.5f,span+.3f,1.4f),Tile.Slate);
                if(v.Kind==CircuitDeviceKind.FruitLift)yield return B(new(.5f,span,-1.4f),new(.85f,span+.3f,1.4f),Tile.Slate);
                break;
        }
    }
}
