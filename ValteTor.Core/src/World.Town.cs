/*
 * Builds the Dutch placard text and target point that explain what one town NPC is doing at this
 * moment. TryGetTownLifePurpose reads one actor from _life and checks its sources in a fixed
 * order: a mini story it takes part in, then roles that get no placard, emergency watching, a dog
 * following its owner, the officer chase, the robber story, an active goal (bus trip or general),
 * a lane agenda, and finally a fixed-station fallback. The first source that matches fills the
 * purpose and returns. The static helpers turn an actor's lane, job and role into checkpoint
 * names, districts, stations and a task/reason/next-step profile for those branches. The two
 * Ensure calls run before any lookup.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Converts a mini-story stage into the destination phrase shown on the placard. Stages that
    /// share a place share a phrase: Entering and Inside both point to the actor's own door, and
    /// Boarding and Riding both point to the attraction. Any stage not listed falls back to the
    /// actor's usual spot.
    /// </summary>
    private static string MiniStageDestination(TownStoryStage stage)=>stage switch{TownStoryStage.Going=>"de volgende plek op mijn route",TownStoryStage.Entering or TownStoryStage.Inside=>"mijn eigen deur",TownStoryStage.Queue=>"de wachtrij",TownStoryStage.Boarding or TownStoryStage.Riding=>"de attractie",TownStoryStage.Exiting=>"de uitgang",TownStoryStage.Performance or TownStoryStage.Bow=>"het podium",_=>"mijn vaste plek"};

    // Read one NPC's current purpose without changing any actor state.
    public bool TryGetTownLifePurpose(int index,out TownLifePurpose purpose)
    {
        // Runs before the bounds check so that _life is populated when Count is read.
        EnsureRealTownLife();
        purpose=default;
        // An index outside _life returns false and leaves purpose at its default value.
        if(index<0||index>=_life.Count) return false;
        var life=_life[index]; var info=life.Info;
        // The mini-story table has to exist before the lookup below, which is keyed by the actor's
        // (Building, Vehicle) pair.
        EnsureTownMiniStories();
        // Story ownership is checked before the role exclusions, so any story-owned actor with a
        // matching entry gets a story placard. The boolean argument is true whenever the story
        // action is anything other than Walk, and the mini's Cycle is passed through as the final
        // count.
        if(life.StoryOwned&&_miniLifeStories.TryGetValue((life.Building,life.Vehicle),out var mini)){var story=BrickRealTownPlan.MiniStories[mini.Story];var labelMini=story.Title;var profileMini=LifePurposeProfile(info);var currentMini=CurrentMiniStep(mini);purpose=new(info.Name+" · "+labelMini,MiniStageDestination(mini.Stage),labelMini,profileMini.Why,profileMini.Next,MiniTarget(mini,currentMini.Target),mini.Action is not TownStoryAction.Walk,mini.Cycle);return true;}
        // Guards, traffic lights and balls that are not in a story get no placard, so the method
        // returns false for them.
        if(info.Role is TownLifeRole.Guard or TownLifeRole.TrafficLight or TownLifeRole.Ball)return false;
        var profile=LifePurposeProfile(info);
        var label=info.Name+" · "+profile.Task;
        // Watching an emergency takes precedence over the dog, officer, robber, goal and agenda
        // branches. WatchBack points the placard at WatchHome; every other watch state points it
        // at WatchSpot, and WatchCheer only changes the state text.
        if(life.Watch!=WatchNone){
            // Una persona que para y mira una emergencia tiene una intención
            // completa: primero observa, luego retoma su ronda.
            bool returning=life.Watch==WatchBack;
            // The boolean argument is false and the count is 0 because watching is a pause, not a
            // stay at a destination.
            purpose=new(label,returning?"het punt waar de ronde werd onderbroken":"de veilige kijkplek op de stoep",
                returning?"loopt terug naar zijn eigen ronde":life.Watch==WatchCheer?"juicht voor de brandweer":"blijft op veilige afstand bij de brand",
                "Bij een brand maken we ruimte voor de brandweer. Mijn gewone taak wacht even.",
                "Daarna pak ik mijn eigen ronde weer op.",returning?life.WatchHome:life.WatchSpot,false,0);
            return true;
        }
        // Only a dog with an owner (Owner >= 0) follows that owner's route. A dog without an owner
        // falls through to the later branches.
        if(info.Role==TownLifeRole.Dog&&life.Owner>=0){
            var owner=_life[life.Owner];var dest="de wandelroute van "+owner.Info.Name;var ownerAt=owner.At;
            // When the owner has a lane agenda, the owner's next checkpoint name and its lane
            // point replace the generic route text and the owner's current position.
            if(_lifeAgendas.TryGetValue(owner,out var ownerAgenda)){dest=LifeCheckpointName(owner,ownerAgenda);ownerAt=LanePoint(owner.Lane,ownerAgenda.Target,out _,out _);}
            purpose=new(label,dest,"blijft bij "+owner.Info.Name,
                "Mijn wandelmaatje is "+owner.Info.Name+". Samen lopen en snuffelen is mijn dagelijkse avontuur!",
                "Daarna volg ik mijn wandelmaatje weer langs hetzelfde pad terug.",ownerAt,false,0);return true;}
        // This branch applies only while a robbery is running (_robbing >= 0). The target is the
        // fleeing runner's current position, and the boolean argument is true once the thief is in
        // the RobberCaught stage.
        if(info.Role==TownLifeRole.Officer&&_robbing>=0){var thief=_robbers[_robbing];bool custody=thief.Stage==RobberCaught;
            purpose=new(label,thief.Runner.Info.Name,custody?"houdt de gevangen boef in het oog":"volgt het spoor van de boef",
                "Ik volg "+thief.Runner.Info.Name+" zodat de buit terug kan naar de eigenaar.",
                "Na de vangst wordt de boef naar een cel gebracht.",thief.Runner.At,custody,0);return true;}
        // The robber can be matched either as the runner or as the prisoner of a robber entry,
        // compared by reference. A robber with no matching entry falls through to the goal and
        // agenda branches.
        if(info.Role==TownLifeRole.Robber){foreach(var r in _robbers)if(ReferenceEquals(r.Runner,life)||ReferenceEquals(r.Prisoner,life)){
                // Stages other than Jailed, Caught and Fleeing are described as waiting outside
                // the robber story.
                string state=r.Stage==RobberJailed?"wacht in zijn cel":r.Stage==RobberCaught?"geeft zich over":r.Stage==RobberFleeing?"vlucht langs de stoep":"wacht buiten het boevenverhaal";
                purpose=new(label,(r.Stage is RobberCaught or RobberJailed)?"de gevangenis":"het einde van de vluchtroute",state,
                    "De buit moet terug naar de eigenaar. De politie probeert mij daarom te stoppen.",
                    "Na mijn tijd in de cel mag ik opnieuw beginnen.",life.At,r.Stage==RobberJailed,0);return true;}}
        // A registered goal outranks the lane agenda, so an actor that has both is described by
        // its goal.
        if(_lifeGoalOf.TryGetValue(life,out var goal)){
            // Bus goals need at least six points because the placard target reads Points[2] on the
            // way out and Points[5] on the way back.
            if(goal.Goal.Kind=="bus"&&goal.Points.Length>=6){
                // Leg 2 or higher counts as the return trip, so the place shown becomes home. For
                // example, Leg 2 shows home and targets Points[5], while Leg 1 shows the goal
                // place and targets Points[2].
                bool arrived=goal.Leg>=2;string place=arrived?"thuis":goal.Goal.Place;
                // Stage 3 is waiting for the bus, 1 is riding it and 4 is walking from the stop.
                // Any other stage reads as arrived, and only stage 0 sets the boolean argument.
                string fromHome=goal.Stage==3?"wacht op de bus naar "+place:goal.Stage==1?"reist met de bus naar "+place:goal.Stage==4?"loopt van de halte naar "+place:"is aangekomen bij "+place;
                purpose=new(info.Name+" · reist met de bus",place,fromHome,
                    "Ik neem de bus naar "+place+" en loop vanaf de halte verder.",
                    "Na mijn bezoek maak ik ook de terugreis met de bus.",goal.Points[arrived?5:2],goal.Stage==0,0);return true;}
            // GoalHome and GoalBack both count as being at or heading home, which changes both the
            // place text and the target point below.
            bool home=goal.Stage==GoalHome||goal.Stage==GoalBack;string goalPlace=home?"thuis":goal.Goal.Place;
            // A goal with a blank place is shown with the actor's district name instead.
            if(string.IsNullOrWhiteSpace(goalPlace))goalPlace=LifeDistrict(info);
            string task=GoalPurposeTask(goal.Goal.Activity);string state=goal.Stage==GoalHome?"rust thuis":goal.Stage==GoalBack?"gaat terug naar huis":
                goal.Stage==GoalThere?task+" bij "+goalPlace:goal.Stage==GoalStopped?"maakt een tussenstop op weg naar "+goalPlace:"is op weg naar "+goalPlace;
            // The target is chosen from the goal's points: an empty array uses the actor's current
            // position, home stages use the first point, and every other stage uses the last
            // point.
            var returnedAt=goal.Points.Length==0?life.At:home?goal.Points[0]:goal.Points[^1];
            // Queue goals always target their first point, overriding the home and away choice
            // above.
            if(goal.Goal.Kind=="queue")returnedAt=goal.Points[0];
            // Loop goals always show the activity at the place, whatever their stage is.
            if(goal.Goal.Kind=="loop")state=task+" bij "+goalPlace;
            string stop=goal.Goal.Kind switch{"spot"=>"Ik blijf hier op mijn eigen plek beschikbaar voor mijn taak.",
                "loop"=>"Daarna begint mijn volgende ronde over hetzelfde pad.",
                "queue"=>"Als ik aan de beurt ben, gaat mijn bezoek verder.",
                "dog"=>"Daarna wacht ik bij mijn speelmaatje op de volgende worp.", "ski"=>"Na deze afdaling begint mijn volgende ronde op de piste.",
                "exhibit"=>"Overdag sta ik stil; 's nachts volg ik mijn museumronde.",
                _=>goal.Stage==GoalHome?"Daarna begint mijn volgende ronde naar "+goal.Goal.Place+".":goal.Stage==GoalBack?"Thuis rust ik uit; daarna begint mijn volgende ronde.":"Ik maak mijn taak hier af en ga daarna terug langs mijn eigen route.",};
            // The "vriend-donuts" job gets its own reason text. It switches to the carrying-home
            // wording once the goal uses its alternate route or is in the GoalBack stage.
            string reason=info.Job=="vriend-donuts"?
                (goal.UsingAlt||goal.Stage==GoalBack?"Ik heb een doos donuts gehaald bij "+goal.Goal.Place+". Nu neem ik ze mee naar huis voor mijn vriendinnen!":"Ik haal donuts bij "+goal.Goal.Place+". Daarna neem ik de doos mee terug voor mijn vriendinnen.")
                :GoalPurposeReason(info,goal.Goal);
            // The boolean argument is true only while the actor is resting at home or doing the
            // activity at the place.
            purpose=new(info.Name+" · "+task,goalPlace,state,reason,stop,returnedAt,(goal.Stage==GoalHome||goal.Stage==GoalThere),0);return true;}
        // Actors without a goal but with a lane agenda are described by the checkpoint they are
        // heading for, and the target is that checkpoint's lane point.
        if(_lifeAgendas.TryGetValue(life,out var agenda)){
            var at=LanePoint(life.Lane,agenda.Target,out _,out _);
            string district=LifeDistrict(info);string destName=LifeCheckpointName(life,agenda);
            // A hidden actor outranks waiting, and waiting (Wait > 0) outranks arrival. For
            // example, a visible actor with Wait 0 that has reached its destination shows its
            // profile task at the checkpoint.
            string state=life.Hidden?"rust buiten zijn ronde":life.Wait>0?"wacht op een vrije doorgang naar "+destName
                :agenda.AtDestination?profile.Task+" bij "+destName:"op weg naar "+destName;
            string reason=profile.Why+" Mijn volgende halte is "+destName+", op mijn route door "+district+".";
            // Continuous agendas get a keep-going next line; other agendas describe pausing at the
            // stop and walking back. The visit count is passed as the final argument.
            purpose=new(label,destName,state,reason,
                LifeAgendaContinuous(life)?"Daarna oefen ik verder naar het volgende punt van mijn ronde.":
                    "Bij de halte neem ik even de tijd voor mijn taak. Daarna loop ik terug langs hetzelfde vrije pad.",at,agenda.AtDestination,agenda.Visits);
            return true;
        }
        // Rutas escénicas sin diligencia también lo representan los NPC:
        // una persona nunca debe quedar "sin función visible" por no tener profesión.
        string station=LifeStation(info),state2=life.Hidden?"rust buiten zijn dienst":profile.Task;
        // The fallback always succeeds, with the actor's current position as the target and the
        // boolean argument set to true.
        purpose=new(label,station,state2,profile.Why+" Je vindt mij bij "+station+".",profile.Next,life.At,true,0);
        return true;
    }
    // Human placards must explain the real leg being used right now.
    private static string LifeCheckpointName(LifeActor actor,LifeAgenda agenda){
        // A checkpoint counts as the second stop when the agenda target lies within 0.01 of point
        // B. For example, Target 12.004 against B 12.0 differs by 0.004, which selects the
        // second-stop name.
        var lane=actor.Lane.Name;bool second=MathF.Abs(agenda.Target-agenda.B)<.01f;
        string name=lane switch{
            "square"=>second?"de halte bij de fontein":"de andere kant van het marktplein",
            "high"=>second?"het einde van de winkelstraat":"het begin van de winkelstraat",
            "home"=>second?"het einde van de woonstraat":"het begin van de woonstraat",
            "heartlake"=>second?"de halte aan de Hartenlaan":"het begin van de Hartenlaan",
            "park"=>second?"het Cultuurpad":"de ingang van het park",
            "maan-plein"=>second?"het controlepunt op het maanplein":"de andere kant van het maanplein",
            "maan-noord"=>second?"het einde van de noordelijke maanweg":"het begin van de noordelijke maanweg",
            "maan-zijpaden"=>second?"het controlepunt bij de zijpaden":"de andere kant van de zijpaden",
            _=>"de "+(second?"tweede":"eerste")+" halte op de route door "+LifeDistrict(actor.Info)};
        // Lanes not in the table get a generic first or second stop name in the actor's district.
        return name;
    }
    /// <summary>
    /// A null Job or Lane is treated as an empty string, so neither prefix nor lane matching can
    /// throw on null. Job prefixes are tested before the lane, so a job prefix decides the district
    /// over the lane.
    /// </summary>
    private static string LifeDistrict(TownLifeActor actor)
    {string job=actor.Job??"",lane=actor.Lane??"";
        if(job.StartsWith("maan-",StringComparison.Ordinal))return "Maanbasis Beta";
        // Friends are split by lane: lanes starting with "vriend2" get one district and all other
        // lanes get the other.
        if(job.StartsWith("vriend-",StringComparison.Ordinal))return lane.StartsWith("vriend2",StringComparison.Ordinal)?"de Zonnelaan":"Heartlake City";
        if(job.StartsWith("tover-",StringComparison.Ordinal))return "de Toverwereld";
        if(job.StartsWith("ninja-",StringComparison.Ordinal))return "Ninjago City";
        if(job.StartsWith("indy-",StringComparison.Ordinal))return "de Avonturenkloof";
        if(job.StartsWith("strand-",StringComparison.Ordinal))return "het strandresort";
        // Lanes that are not named here fall back to the town's general name.
        return lane switch{"square"=>"het marktplein","home"=>"de woonstraat",
            "high"=>"de winkelstraat","heartlake"=>"de Hartenlaan","park"=>"het park",_=>"Steentjesstad"};}
    /// <summary>
    /// The role is tested first and the job only when the role is not one of those listed. A job
    /// that is not in the table ends in a fixed spot in the actor's district.
    /// </summary>
    private static string LifeStation(TownLifeActor actor)=>actor.Role switch{
        TownLifeRole.Musician=>"het muziekplekje op het marktplein",
        TownLifeRole.IceCream=>"de ijskar op het marktplein",
        TownLifeRole.BalloonSeller=>"de ballonnenkraam op het marktplein",
        TownLifeRole.SlideKid=>"de glijbaan",
        TownLifeRole.SpinKid=>"de draaimolen",
        TownLifeRole.Dog=>"zijn wandelmaatje",
        TownLifeRole.Pigeon=>"de fontein",
        TownLifeRole.Duck or TownLifeRole.Duckling=>"de eendenfamilie aan het water",
        TownLifeRole.Robber or TownLifeRole.Officer=>"de politie en gevangenis",
        _=>actor.Job switch{
            "vriend-cafe"=>"een tafel in het Eenhoorncafé",
            "vriend-zingen" or "vriend-dansen"=>"het podium in Heartlake City",
            "vriend-dierenarts" or "vriend-verpleegster"=>"de dierenkliniek",
            "vriend-kamperen"=>"de kampeerplek",
            "maan-commandant"=>"de missietafel van Maanbasis Beta",
            "maan-piloot"=>"het landingsplatform van Maanbasis Beta",
            "maan-radar"=>"de radarpost",
            "maan-geoloog"=>"de verzameling maanstenen",
            "maan-monteur"=>"het roverpark",
            "ninja-cook"=>"de keuken van Ninjago City",
            "ninja-tea"=>"het theehuis",
            "ninja-fisher"=>"de waterkant",
            "ninja-harbour"=>"de havenpost",
            "strand-badmeester"=>"de badmeesterspost",
            "strand-ijsverkoper"=>"de ijskraam",
            "strand-havenmeester"=>"de havenpost",
            "strand-surfles"=>"de surflesplek",
            _=>"de vaste plek in "+LifeDistrict(actor)},};

    /// <summary>
    /// Returns the task, reason and next-step texts that the purpose branches read as Task, Why and
    /// Next. The checks run in a fixed order (named jobless neighbours, animals, plaza roles,
    /// playground kids, robber story roles, dining tables, named ninjas, then the job table), so
    /// the first match decides the profile.
    /// </summary>
    private static LifePurposeProfileData LifePurposeProfile(TownLifeActor actor){
        // Named neighbours without a job use their own profile when one exists.
        string next="Daarna blijf ik beschikbaar voor de volgende bezoeker.";
        // This applies only to jobless post and garden people. When NamedLifePurpose returns null
        // for the name, they continue to the job table below.
        if(actor.Job.Length==0&&actor.Role is TownLifeRole.PostPerson or TownLifeRole.GardenPerson)if(NamedLifePurpose(actor.Name) is {} named)return named;
        if(actor.Role==TownLifeRole.Dog)return new("blijft bij zijn wandelmaatje","Samen lopen en snuffelen is mijn dagelijkse avontuur!","Daarna volg ik mijn wandelmaatje terug.");
        if(actor.Role is TownLifeRole.Pigeon or TownLifeRole.Duck or TownLifeRole.Duckling)return new("zoekt eten en blijft bij de groep","Ik zoek een veilig plekje en blijf bij de andere dieren.","Daarna zoek ik verder langs mijn eigen route.");
        if(actor.Role==TownLifeRole.Musician)return new("repeteert een feestlied","Ik oefen een feestlied voor de mensen op het plein. Vraag gerust een liedje aan!",next);
        if(actor.Role==TownLifeRole.IceCream)return new("verkoopt ijs voor het pleinfeest","Een feest is leuker met ijs! Ik zorg voor een hoorntje voor iedere bezoeker.",next);
        if(actor.Role==TownLifeRole.BalloonSeller)return new("verzorgt de feestballonnen","Met mijn ballonnen maken we het pleinfeest extra vrolijk.",next);
        if(actor.Role is TownLifeRole.SlideKid or TownLifeRole.SpinKid)return new("oefent een rondje in de speeltuin","Ik oefen op dit speeltoestel en wacht op mijn volgende beurt.","Daarna doe ik hetzelfde veilige rondje nog eens.");
        // Robbers and officers get one shared story profile, whatever their job is.
        if(actor.Role is TownLifeRole.Robber or TownLifeRole.Officer)return new("speelt mee in het boevenverhaal","De politie probeert de buit terug te brengen en de boeven veilig naar hun cel te krijgen.","Het verhaal gaat verder wanneer de politie en de boeven bewegen.");
        // Every job with the "tover-eten-" prefix shares one table-talk profile, matched by
        // ordinal prefix.
        if(actor.Job.StartsWith("tover-eten-",StringComparison.Ordinal))return new("praat aan de afdelingstafel","Aan onze tafel praten we over de toverles en de belevenissen van vandaag.","Ik blijf nog even aan tafel met mijn afdeling.");
        // Ninjas are told apart by name. An unknown name gets a generic training-round profile.
        if(actor.Job=="ninja-ninja")return actor.Name switch{
        "Kai"=>new LifePurposeProfileData("bekijkt de Marktstraat op zijn veiligheidsronde","Ik ben Kai, de vuurninja. Op de markt houd ik mijn ogen open zodat iedereen rustig kan oefenen.",next),
        "Jay"=>new LifePurposeProfileData("verkent de kade met zijn ninja-oefenronde","Jay, bliksemninja! Ik oefen opletten langs de kade. Een goede ninja herkent ieder hoekje van zijn route.",next),
        "Zane"=>new LifePurposeProfileData("onthoudt de herkenningspunten van de laan","Ik ben Zane, de ijsninja. Bij iedere halte onthoud ik wat er langs mijn route staat.",next),
        "Cole"=>new LifePurposeProfileData("bekijkt de dokken op zijn ronde","Cole hier, meester van de aarde. Mijn ronde voert langs de dokken; ik kijk waar de buurt hulp kan gebruiken.",next),
        "Lloyd"=>new LifePurposeProfileData("houdt een oogje op het plein","Ik ben Lloyd, de groene ninja. Vanaf mijn eigen ronde kijk ik of iedereen veilig over het plein kan lopen.",next),
        "Nya"=>new LifePurposeProfileData("bekijkt de waterkant","Nya, meester van het water! Langs de kade houd ik de waterkant in het oog.",next),
        "Pixal"=>new LifePurposeProfileData("controleert haar herkenningspunten in de tuin","Ik ben Pixal. Tijdens mijn ronde bekijk ik zorgvuldig de herkenningspunten van de stille tuin.",next),_=>new LifePurposeProfileData("loopt de ninja-oefenronde","Ik oefen mijn aandacht op de eigen route door Ninjago City.",next)};
        // Most entries reuse the shared next line. Jobs that are not listed are handed to
        // DefaultLifePurpose together with that next line.
        return actor.Job switch{
            "police"=>new("controleert de straat","Ik let erop dat de winkelstraat veilig en rustig blijft.",next),
            "post"=>new("controleert zijn bezorgronde","Ik kijk langs de brievenbussen waar mijn postronde verdergaat.",next),
            "chef"=>new("bekijkt het plein voor het feest","Ik verzamel ideeën voor het pleinfeest van oma Toos. Kokkerellen doen we straks bij de keuken.",next),
            "waiter"=>new("bekijkt de feestplekken","Ik bekijk de plekken rond het plein waar de bezoekers straks willen zitten.",next),
            "doctor"=>new("houdt een buurtronde","Ik kijk of de mensen in de buurt een handje hulp nodig hebben.",next),
            "mechanic"=>new("bekijkt zijn onderhoudsronde","Een goede monteur kijkt eerst rustig rond voor hij aan de slag gaat.",next),
            "gardener"=>new("bekijkt de bloemen langs de straat","Ik controleer welke bloemen en planten langs mijn ronde aandacht nodig hebben.",next),
            "fire"=>new("houdt een veiligheidsronde","Ik let op de bereikbaarheid van de straat en de plekken waar de brandweer nodig kan zijn.",next),
            "conductor"=>new("loopt zijn ronde voor de volgende dienst","Voor mijn volgende dienst maak ik een rondje en begroet ik de buurt.",next),
            "strand-jog" or "jogger"=>new("traint voor de stadsloop","Ik train voor de stadsloop. Ieder controlepunt telt mee voor mijn ronde.",next),
            "vriend-cafe"=>new("heeft een afspraak met vrienden","We hebben hier afgesproken om bij te praten en iets lekkers te drinken.","Daarna blijven we nog even gezellig aan onze tafel zitten."),
            "vriend-zingen"=>new("zingt voor haar vrienden","Ik oefen onze volgende voorstelling. Je mag om een liedje vragen!",next),
            "vriend-dansen"=>new("oefent de dans voor de voorstelling","Wij oefenen samen voor het volgende optreden op dit podium.",next),
            "vriend-dierenarts" or "vriend-verpleegster"=>new("houdt de dierenpost bezet","Zieke dieren hebben een rustige, vertrouwde verzorger nodig. Daarom blijf ik hier beschikbaar.",next),
            "vriend-pony" or "tover-bezem" or "vriend-fiets" or "vriend-skate" or "tover-zwerkbal"=>new("oefent zijn route","Ik oefen mijn eigen ronde. Bij ieder controlepunt kijk ik hoe ver ik ben.",next),
            "vriend-hond" or "vriend-puppy"=>new("maakt een dierenronde","Ik maak een rustige ronde door de buurt en let op onze dieren.",next),
            "vriend-boek"=>new("verzamelt ideeën voor een verhaal","Ik zoek onderweg ideeën voor een verhaal. Bij iedere halte kijk ik goed om me heen.",next),
            "vriend-bloemen"=>new("bekijkt de bloemen","Ik zoek mooie kleuren voor ons volgende bloemenproject.",next),
            "vriend-sport"=>new("verkent de trainingsronde","Ik bekijk de route voor onze volgende training. Zo kan iedereen veilig meedoen.",next),
            "tover-professor"=>new("houdt spreekuur voor leerlingen","Leerlingen mogen bij mijn vaste plek komen vertellen hoe hun toverles ging.",next),
            "tover-station"=>new("houdt de stationspost bezet","Reizigers weten mij hier op het perron te vinden voor hun volgende treinrit.",next),
            "tover-hagrid"=>new("houdt een oogje op het bos","Ik blijf bij mijn hut beschikbaar voor leerlingen die het bos willen leren kennen.",next),
            "maan-commandant"=>new("coördineert de maanmissie","Ik houd de missietafel bezet en vertel bezoekers wat er op de basis te doen is.",next),
            "maan-piloot"=>new("begeleidt de landingsplaats","Ik houd de landingsplaats in het oog voor de volgende raket.",next),
            "maan-radar"=>new("houdt de radarpost bezet","Ik blijf bij de radarpost zodat de basis iemand heeft om mee te praten over de vluchten.",next),
            "maan-geoloog"=>new("bestudeert de maanstenen","Ik bekijk onze verzameling maanstenen en vertel bezoekers wat we gevonden hebben.",next),
            "maan-monteur"=>new("houdt de roverpost bezet","Ik blijf bij de rovers beschikbaar voor de bemanning en bezoekers.",next),
            "maan-jip" or "maan-bram" or "maan-lieke"=>new("inspecteert de maanbasis","We inspecteren de paden van Maanbasis Beta. Iedere halte hoort bij onze gezamenlijke maanmissie.",next),
            "ninja-wu" or "ninja-ninja"=>new("loopt de ninja-oefenronde","Wij houden Ninjago City veilig door onze eigen ronde aandachtig te lopen.",next),
            "ninja-kid"=>new("oefent een ninja-speurtocht","Ik zoek herkenningspunten op mijn veilige pad. Zo leer ik Ninjago City steeds beter kennen.",next),
            "ninja-tourist"=>new("zoekt mooie fotohoeken","Ik zoek vanaf dit pad mooie fotohoeken van de torens en de grachten.",next),
            "ninja-dareth"=>new("oefent de ronde van de bruine ninja","Een goede ninja kent ieder hoekje van zijn route. Ik oefen extra goed!",next),
            "ninja-folk"=>new("bekijkt de buurt voor het lantaarnfeest","Ik zoek op mijn ronde mooie plekjes voor ons volgende lantaarnfeest.",next),
            "ninja-cook"=>new("houdt de keuken bezet","Na het oefenen hebben de ninja's eten nodig. Daarom blijf ik bij de keuken.",next),
            "ninja-tea"=>new("ontvangt gasten bij de thee","Een rustige kop thee hoort bij het leven in Ninjago City.",next),
            "ninja-harbour" or "strand-havenmeester"=>new("houdt de havenpost bezet","Ik ben het aanspreekpunt voor bezoekers aan de haven.",next),
            "strand-vissen" or "ninja-fisher"=>new("houdt zijn visplek in het oog","Ik blijf rustig bij de waterkant en wacht op een goede viskans.",next),
            "strand-badmeester"=>new("houdt de zwemplek in het oog","Ik blijf op mijn post zodat zwemmers weten waar ze hulp kunnen vragen.",next),
            "strand-ijsverkoper"=>new("houdt de ijskraam open","Na het spelen komen vakantiegangers hier voor iets kouds.",next),
            "strand-surfles"=>new("houdt de surflesplek bezet","Beginnende surfers kunnen hier terecht voor hun volgende les.",next),
            _=>DefaultLifePurpose(actor,next)};}
}
